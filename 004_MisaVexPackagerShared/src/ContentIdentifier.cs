/*
 * Turns any name into a stable ASCII content ID. ASCII letters, digits, dots and underscores are
 * kept, every other run of characters becomes one hyphen, and accented Latin letters lose their
 * accents. A name that held any non-ASCII character also gets a short hash of the whole name, so
 * two non-English names that reduce to the same ASCII text still receive different IDs, and the
 * same name always receives the same ID.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace MisaVex.ProtectedContent.Core;

public static class ContentIdentifier
{
    /// <summary>The longest content ID the packaging service accepts.</summary>
    private const int MaximumLength = 200;

    private const int HashLength = 12;

    /// <summary>The content ID derived from name; throws when nothing of it can be kept.</summary>
    public static string FromName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Supply a content ID or a name to derive it from.");
        // Composed form first, so the same visible name gives the same hash whichever way its
        // accents were stored.
        var composed = name.Trim().Normalize(NormalizationForm.FormC);
        var builder = new StringBuilder(composed.Length);
        var nonAscii = false;
        foreach (var character in composed.Normalize(NormalizationForm.FormKD))
        {
            if (character > '\u007f')
            {
                nonAscii = true;
                // Accents split off by the decomposition are dropped; any other character
                // separates words.
                if (CharUnicodeInfo.GetUnicodeCategory(character) == UnicodeCategory.NonSpacingMark) continue;
            }
            if (char.IsAsciiLetterOrDigit(character) || character is '.' or '_') builder.Append(character);
            else if (builder.Length > 0 && builder[^1] != '-') builder.Append('-');
        }
        var ascii = builder.ToString().Trim('-', '.');
        if (!nonAscii)
            return ascii.Length == 0
                ? throw new ArgumentException("The content ID needs at least one letter or digit.")
                : Shorten(ascii, MaximumLength);
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(composed)))[..HashLength].ToLowerInvariant();
        ascii = Shorten(ascii, MaximumLength - HashLength - 1);
        return ascii.Length == 0 ? hash : ascii + "-" + hash;
    }

    /// <summary>Cuts text to length, without a trailing hyphen or dot where it was cut.</summary>
    private static string Shorten(string text, int length) => text.Length > length ? text[..length].TrimEnd('-', '.') : text;
}
