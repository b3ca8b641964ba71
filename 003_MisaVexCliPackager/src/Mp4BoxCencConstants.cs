/*
 * Names the Common Encryption scheme types that the protection scheme box (schm) of an encrypted
 * MP4 track carries, as Shaka Packager's --protection_scheme takes them. FairPlay content needs the
 * pattern-based cbcs scheme.
 */
namespace MisaVex.ContentPackager.Core;

public static class Mp4BoxCencConstants
{
    /// <summary>AES-CTR full-sample encryption, the scheme of DASH CENC outputs.</summary>
    public const string CencScheme = "cenc";

    /// <summary>AES-CBC pattern encryption, the scheme shared by FairPlay, CMAF and modern DASH.</summary>
    public const string CbcsScheme = "cbcs";
}
