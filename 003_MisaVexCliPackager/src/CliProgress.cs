/*
 * Reports progress either as plain lines or, when ndjson is requested, as one JSON event per line.
 * In that mode Initialize replaces Console.Out and Console.Error with writers that turn each
 * printed line into an event. Phase sets the shared current phase, which later events carry, and
 * Finish closes the stream with a final event.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using MisaVex.Packager.Shared;

namespace MisaVex.CliPackager;

public static class CliProgress
{
    private static readonly object Sync = new();
    private static TextWriter _originalOutput = Console.Out;
    private static TextWriter _originalError = Console.Error;
    public static bool IsStructured { get; private set; }
    private static string _phase = "starting";

    public static void Initialize(string[] args)
    {
        // Scans all arguments for the option. The value must be the very next argument and equal
        // ndjson in any case, so any other value keeps plain text.
        var formatIndex = Array.FindIndex(args, static value =>
            value.Equals("--progress-format", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("--progress_format", StringComparison.OrdinalIgnoreCase));
        if (formatIndex < 0 || formatIndex + 1 >= args.Length ||
            !args[formatIndex + 1].Equals("ndjson", StringComparison.OrdinalIgnoreCase)) return;

        IsStructured = true;
        // The real streams are captured before redirection so Emit never writes into an
        // EventTextWriter, which would feed straight back into Emit.
        _originalOutput = Console.Out;
        _originalError = Console.Error;
        Console.SetOut(new EventTextWriter(false));
        Console.SetError(new EventTextWriter(true));
        Emit("started", "starting", 0, "MISAVEX CLI Packager started.");
    }

    public static void Phase(string phase, int? percent, string message)
    {
        _phase = phase;
        CrashDiagnostics.Log?.Write("Step: " + phase + "; " + message);
        if (IsStructured) Emit("progress", phase, percent, message);
        else _originalOutput.WriteLine(message);
    }

    public static void Session(Guid sessionId)
    {
        if (IsStructured) Emit("session", _phase, null, "Packaging Session created.", sessionId.ToString("D"));
    }

    public static void Finish(int exitCode)
    {
        CrashDiagnostics.Log?.Write($"Last processing step: {_phase}; exit code: {exitCode} (0x{exitCode:X8})");
        if (!IsStructured) return;
        // Exit code 130 means cancelled, 0 means completed with percent 100, and anything else
        // means failed; e.g. exit code 2 yields a failed event tagged with the last phase.
        var type = exitCode == 130 ? "cancelled" : exitCode == 0 ? "completed" : "failed";
        Emit(type, exitCode == 0 ? "completed" : _phase, exitCode == 0 ? 100 : null,
            exitCode == 130 ? "Packaging cancelled." :
            exitCode == 0 ? "MISAVEX CLI command completed." : "MISAVEX CLI command failed.", null, exitCode);
    }

    private static void Emit(string type, string phase, int? percent, string message,
        string? sessionId = null, int? exitCode = null, bool error = false)
    {
        var safeMessage = SensitiveTextRedactor.Redact(message);
        var line = JsonSerializer.Serialize(new
        {
            schemaVersion = PackagerProtocol.SchemaVersion,
            timestamp = DateTimeOffset.UtcNow,
            type,
            phase,
            percent,
            message = safeMessage,
            sessionId,
            exitCode
        });
        // One lock serializes events from both writers and all threads so JSON lines never
        // interleave, and flushing makes each line visible at once.
        lock (Sync)
        {
            var writer = error ? _originalError : _originalOutput;
            writer.WriteLine(line);
            writer.Flush();
        }
    }

    /// <summary>
    /// Collects characters until a newline and drops carriage returns, so CRLF gives one event.
    /// Blank lines emit nothing because FlushBuffer skips an empty buffer.
    /// </summary>
    private sealed class EventTextWriter(bool isError) : TextWriter
    {
        private readonly StringBuilder _buffer = new();
        public override Encoding Encoding => Encoding.UTF8;
        public override void Write(char value)
        {
            if (value is '\n') FlushBuffer();
            else if (value is not '\r') _buffer.Append(value);
        }
        public override void WriteLine(string? value)
        {
            if (!string.IsNullOrEmpty(value)) _buffer.Append(value);
            FlushBuffer();
        }
        public override void Flush() => FlushBuffer();

        private void FlushBuffer()
        {
            if (_buffer.Length == 0) return;
            var message = _buffer.ToString();
            _buffer.Clear();
            Emit(isError ? "error-message" : "message", _phase, null, message, null, null, isError);
        }
    }
}
