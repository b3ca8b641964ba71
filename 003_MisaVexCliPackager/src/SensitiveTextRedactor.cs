/*
 * Applies masking in a fixed order (caller secrets, then key and bearer patterns, then the crash
 * log's own pass), so truncation only ever cuts text that is already masked.
 */
using System.Text.RegularExpressions;

namespace MisaVex.CliPackager;

public static partial class SensitiveTextRedactor
{
    public static string Redact(string? value, IEnumerable<string>? secrets = null, bool truncate = true)
    {
        var text = value ?? string.Empty;
        if (secrets != null)
        {
            // Blank entries are skipped because Replace throws on an empty search string.
            foreach (var secret in secrets.Where(item => !string.IsNullOrWhiteSpace(item)))
            {
                text = text.Replace(secret, "[REDACTED]", StringComparison.OrdinalIgnoreCase);
            }
        }

        text = KeyArgumentRegex().Replace(text, "key=[REDACTED]");
        text = BearerRegex().Replace(text, "Bearer [REDACTED]");
        var diagnosticLog = CrashDiagnostics.Log;
        if (diagnosticLog != null)
        {
            text = diagnosticLog.Redact(text);
        }

        // A 4500-character result becomes its first 4000 characters plus an ellipsis, 4001 in all.
        return truncate && text.Length > 4000 ? text[..4000] + "…" : text;
    }

    [GeneratedRegex("key=[0-9a-fA-F]{32}", RegexOptions.CultureInvariant)]
    private static partial Regex KeyArgumentRegex();

    [GeneratedRegex(@"Bearer\s+[A-Za-z0-9._~+/-]+=*", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex BearerRegex();
}
