/*
 * Checks a key ID and converts it to 16 bytes, or to lowercase hex.
 */
namespace MisaVex.CliPackager;

public static class FairPlayContentIv
{
    public static byte[] FromKeyId(string keyId)
    {
        // For example, "{0011…-…}" loses its braces and hyphens, leaving 32 hex digits.
        var normalized = keyId.Trim().Trim('{', '}').Replace("-", string.Empty, StringComparison.Ordinal);
        if (normalized.Length != 32 || !normalized.All(Uri.IsHexDigit))
        {
            throw new InvalidDataException("FairPlay KIDs must be 128-bit hexadecimal values.");
        }
        return Convert.FromHexString(normalized);
    }

    public static string HexFromKeyId(string keyId) => Convert.ToHexString(FromKeyId(keyId)).ToLowerInvariant();
}
