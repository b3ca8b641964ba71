/*
 * Holds the encoding choices a batch item is prepared with. PDF documents have no encoding step, so
 * ForPdf returns fixed options naming the content kind and the credential profile the document is
 * published with; media items are prepared without options and follow the main window's settings.
 */
namespace MisaVex.Packager.Desktop;

/// <summary>Options a source is prepared with: its content kind and publishing profile.</summary>
public sealed record EncodingOptions(string ContentKind, string ProfileName);

/// <summary>Builds the preparation options for kinds that need no encoding dialog.</summary>
internal static class EncodingOptionsDialog
{
    /// <summary>
    /// PDF options for the given profile name; a blank name falls back to "Production", the
    /// profile name the form suggests.
    /// </summary>
    public static EncodingOptions ForPdf(string profileName)
        => new("pdf", string.IsNullOrWhiteSpace(profileName) ? "Production" : profileName.Trim());
}
