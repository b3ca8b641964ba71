/*
 * A plain-text diagnostic log: one timestamped line per entry, appended under a lock so
 * process-wide handlers and output pumps can write at the same time. Secret values registered with
 * the log are replaced before any text reaches the file, and Redact offers the same pass to text
 * bound for the console. Summary shortens a message to one line for display.
 */
using System.Runtime.InteropServices;

namespace MisaVex.Packager.Shared;

/// <summary>A redacting, thread-safe diagnostic log file.</summary>
public sealed class PackagerDiagnosticLog
{
    private const string Mask = "[REDACTED]";
    private readonly object _sync = new();
    private readonly HashSet<string> _secrets = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Opens (or continues) the log at path and writes its header line.</summary>
    public PackagerDiagnosticLog(string path, string version)
    {
        Path = System.IO.Path.GetFullPath(path);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        Write($"MISAVEX Packager {version}; process {Environment.ProcessId}; {RuntimeInformation.OSDescription}; {RuntimeInformation.FrameworkDescription}");
    }

    public string Path { get; }

    /// <summary>A new, unique log file name in the Logs folder.</summary>
    public static string NewPath() => System.IO.Path.Combine(PackagerLocalState.LogDirectory,
        $"misavex-packager-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Environment.ProcessId}-{Guid.NewGuid().ToString("N")[..8]}.log");

    /// <summary>
    /// One line for display: line breaks and runs of white space become single spaces, and text
    /// longer than maxLength ends with an ellipsis within that length.
    /// </summary>
    public static string Summary(string message, int maxLength = 320)
    {
        var text = string.Join(' ', (message ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return text.Length <= maxLength ? text : text[..Math.Max(0, maxLength - 1)] + "…";
    }

    /// <summary>Values to mask from now on; blank values are ignored.</summary>
    public void RegisterSecrets(IEnumerable<string?> secrets)
    {
        lock (_sync)
            foreach (var secret in secrets)
                if (!string.IsNullOrWhiteSpace(secret)) _secrets.Add(secret.Trim());
    }

    /// <summary>Replaces every registered secret, longest first, ignoring case.</summary>
    public string Redact(string text)
    {
        var result = text ?? string.Empty;
        string[] secrets;
        lock (_sync) secrets = _secrets.OrderByDescending(s => s.Length).ToArray();
        foreach (var secret in secrets) result = result.Replace(secret, Mask, StringComparison.OrdinalIgnoreCase);
        return result;
    }

    /// <summary>Appends one redacted, timestamped entry.</summary>
    public void Write(string message)
    {
        lock (_sync)
            File.AppendAllText(Path, $"{DateTimeOffset.UtcNow:O} {Redact(message)}{Environment.NewLine}");
    }

    /// <summary>Points the reader of this log to a related file.</summary>
    public void Link(string label, string path) => Write($"{label}: {System.IO.Path.GetFullPath(path)}");
}
