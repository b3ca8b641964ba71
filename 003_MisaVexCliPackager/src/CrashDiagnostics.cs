/*
 * Runs the packaging command in a child copy of this executable and watches it, keeping a job
 * record and a redacted diagnostic log up to date from the worker's output. SuperviseAsync starts
 * a worker per attempt, with one OutputPump per attempt feeding both output streams into a shared
 * JobRunState. Cancellation from Ctrl+C or a "cancel" line on stdin reaches the worker through its
 * stdin. After an abnormal exit it reads matching Windows Application crash events. If an upload
 * checkpoint shows unpublished output, it starts a single second attempt that resumes the upload.
 */
using MisaVex.Packager.Shared;
using System.Diagnostics;
using System.Text.Json;
using System.Xml.Linq;

namespace MisaVex.CliPackager;
public static partial class CrashDiagnostics
{
    private const string WorkerLog = "MISAVEX_PACKAGER_DIAGNOSTIC_WORKER";
    public static PackagerDiagnosticLog? Log { get; private set; }
    /// <summary>
    /// True inside a worker, because the supervisor sets this variable on every child it starts.
    /// </summary>
    public static bool IsWorker => !string.IsNullOrEmpty(Environment.GetEnvironmentVariable(WorkerLog));
    public static void Initialize(string[] args)
    {
        string? requested = null;
        // Underscore spellings are accepted and the last occurrence wins; a flag in the final
        // position has no value and is ignored.
        for (int i = 0; i + 1 < args.Length; i++) if (args[i].Replace('_', '-') == "--diagnostic-log") requested = args[i + 1];
        // The worker's environment variable takes precedence over --diagnostic-log, and a fresh
        // path is generated only when neither is given.
        Log = new PackagerDiagnosticLog(Environment.GetEnvironmentVariable(WorkerLog) ?? requested ?? PackagerDiagnosticLog.NewPath(), VersionInfo.Version);
        // The credential values from the environment and from the matching arguments below are
        // registered with the log before anything else is written to it.
        Log.RegisterSecrets(new[] { "MISAVEX_PACKAGING_TOKEN", "MISAVEX_PACKAGER_KMS_TOKEN", "MISAVEX_PACKAGER_ACCESS_KEY", "MISAVEX_PACKAGER_SITE_ID" }.Select(Environment.GetEnvironmentVariable));
        for (int i = 0; i + 1 < args.Length; i++)
            if (new[] { "--packager-kms-token", "--enc-token", "--access-key", "--site-id" }.Contains(args[i].Replace('_', '-')))
                Log.RegisterSecrets([args[i + 1]]);
    }
    public static async Task<int> SuperviseAsync(string[] args)
    {
        var runState = new JobRunState();
        CrashDiagnostics.Initialize(args);
        runState.log = CrashDiagnostics.Log!;
        var options = CliArguments.Parse(args);
        runState.history = new PackagerJobHistory();
        string jobId = Guid.NewGuid().ToString("N"), command = options.Command;
        string source = options.Optional("input-source") ?? options.Optional("input") ?? options.Optional("input-file") ?? string.Empty;
        // For upload and pdf-publish, a missing --output falls back to --input, and the result is
        // never null.
        string output = options.Optional("output") ?? ((options.Command is "upload" or "pdf-publish") ? options.Optional("input") : "") ?? "";
        string? contentKind = options.Optional("content-kind") ?? (options.Command == "pdf-publish" ? "pdf" : null);
        runState.job = new PackagerJob(jobId, VersionInfo.Version, command, source, output, "Running", "Starting", DateTimeOffset.UtcNow, null, Environment.ProcessId, runState.log.Path, ContentKind: contentKind);
        // The initial Running job is written before any worker is started.
        runState.sync = new object(); runState.WriteJob(); runState.active = null; runState.cancelled = false;
        Console.CancelKeyPress += runState.OnCancelKeyPress;
        // Not awaited: it keeps reading the supervisor's stdin for "cancel" lines while the
        // attempts run.
        _ = Task.Run(runState.ListenForCancelAsync);
        bool structured = options.Optional("progress-format") == "ndjson";
        string[] workerArgs = args;
        int result = 1;
        try
        {
            // At most two attempts; the second happens only through the resume branch below.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                var pump = new OutputPump { RunState = runState };
                // A cancellation that arrived between attempts ends with 130 and no worker is
                // started.
                if (pump.RunState.cancelled) { result = 130; break; }
                // With a log at L, attempt 0 writes L.worker.log and the resume attempt writes
                // L.recovery.log.
                string supervisorLogPath = pump.RunState.log.Path; string workerLogSuffix = attempt == 0 ? ".worker.log" : ".recovery.log";
                string logPath = supervisorLogPath + workerLogSuffix;
                var start = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true, CreateNoWindow = true };
                // Under the dotnet host, the application dll has to come before the forwarded
                // arguments.
                if (Path.GetFileNameWithoutExtension(Environment.ProcessPath!).Equals("dotnet", StringComparison.OrdinalIgnoreCase)) start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "misavex-packager-cli.dll"));
                foreach (var arg in workerArgs) start.ArgumentList.Add(arg);
                // The worker must listen on stdin, because CancelWorker delivers cancellation as a
                // "cancel" line there.
                if (!workerArgs.Any(a => a.Replace('_', '-') == "--listen-for-cancel")) start.ArgumentList.Add("--listen-for-cancel");
                // The worker's Initialize picks up this path as its own log.
                start.Environment[WorkerLog] = logPath;
                start.Environment["MISAVEX_PACKAGER_UPDATE_CHECKED"] = "1";
                using var process = new Process { StartInfo = start };
                DateTimeOffset began = DateTimeOffset.UtcNow;
                process.Start();
                pump.RunState.active = process;
                pump.RunState.log.Write($"Processing worker PID: {process.Id}; attempt {attempt + 1}; started {began:O}");
                pump.sawFinal = false; pump.lastError = null;
                // Both redirected streams are drained while waiting for exit, so a full pipe
                // cannot stall the worker.
                await Task.WhenAll(
                    pump.PumpStream(process.StandardOutput, false),
                    pump.PumpStream(process.StandardError, true),
                    process.WaitForExitAsync());
                pump.RunState.active = null; result = process.ExitCode;
                pump.RunState.log.Link("Detailed worker log", logPath);
                pump.RunState.log.Write($"Last processing step: {pump.RunState.job.Phase}; worker exit code: {result} (0x{result:X8}); normal completion event: {pump.sawFinal}");
                // A crash lookup is only made for a failure that is not a cancellation and
                // produced no final progress event.
                if (result != 0 && result != 130 && !pump.sawFinal)
                    await ReadWindowsCrashMetadataAsync(process.Id, began, pump.RunState.log);
                // The worker's upload checkpoint sits beside its log, at logPath plus
                // ".upload.json".
                var upload = UploadRecoveryCheckpoint.Read(logPath + ".upload.json");
                if (upload is not null) { pump.RunState.job = pump.RunState.job with { SessionId = upload.SessionId.ToString(), Output = upload.Output }; pump.RunState.WriteJob(); }
                // Resume only after the first attempt, with no cancellation and no final event, on
                // one of the exit codes listed in IsFatalExit, and when the checkpointed output
                // still exists and is unpublished.
                if (attempt == 0 && !pump.RunState.cancelled && !pump.sawFinal && IsFatalExit(result) &&
                    upload is not null && !upload.Published && Directory.Exists(upload.Output))
                {
                    workerArgs = upload.ResumeArguments(options, structured);
                    pump.RunState.log.Write("The upload worker stopped unexpectedly. Resuming protected output once with two transfers; encoding will not be repeated.");
                    Console.WriteLine(structured
                        ? JsonSerializer.Serialize(new { schemaVersion = PackagerProtocol.SchemaVersion, type = "progress", phase = "uploading", message = "The upload worker stopped unexpectedly. Resuming protected output once with two transfers; encoding will not be repeated." })
                        : "The upload worker stopped unexpectedly. Resuming protected output once with two transfers; encoding will not be repeated.");
                    continue;
                }
                // On success Error is cleared; otherwise the last stderr message is used, or the
                // exit code in hex.
                pump.RunState.job = pump.RunState.job with { Error = result != 0 ? pump.lastError ?? $"Worker exited 0x{result:X8}. See diagnostic log." : null };
                break;
            }
            if (result is not 0 and not 130) {
                var warning = $"Packaging stopped (exit 0x{result:X8}). Logs: {runState.log.Path}";
                Console.Error.WriteLine(structured ? JsonSerializer.Serialize(new { schemaVersion = PackagerProtocol.SchemaVersion, type = "diagnostic", message = warning, logPath = runState.log.Path }) : warning);
            }
            return result;
        }
        catch (Exception ex)
        {
            // Error is recorded and the exception rethrown; the finally block still stamps and
            // writes the job.
            runState.job = runState.job with { Error = PackagerDiagnosticLog.Summary(runState.log.Redact(ex.Message), 320) };
            runState.log.Write(ex.ToString()); throw;
        }
        finally
        {
            runState.active = null; Console.CancelKeyPress -= runState.OnCancelKeyPress;
            // 0 maps to Completed, 130 to Cancelled and anything else to Failed; result stays 1 if
            // an exception came before any worker exited.
            runState.job = runState.job with { Status = result == 0 ? "Completed" : result == 130 ? "Cancelled" : "Failed", FinishedAt = DateTimeOffset.UtcNow, ExitCode = result };
            runState.WriteJob();
            runState.log.Write($"Job {runState.job.Id}: {runState.job.Status}; history: {PackagerLocalState.LogDirectory}");
        }
    }
    /// <summary>
    /// Compared as unsigned, because these codes exceed int.MaxValue and arrive as negative ints.
    /// </summary>
    internal static bool IsFatalExit(int code) { uint c = (uint)code; return c is 0x80131506 or 0xc0000005 or 0xc0000409; }
    private static async Task ReadWindowsCrashMetadataAsync(int pid, DateTimeOffset began, PackagerDiagnosticLog log)
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            var start = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "wevtutil.exe")) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            // Newest first, at most 20 events created since the worker started; /e:Events wraps
            // them in one root element so the output parses as a single XML document.
            foreach (var value in new[] { "qe", "Application", $"/q:*[System[(EventID=1000 or EventID=1026 or EventID=1001) and TimeCreated[@SystemTime>='{began.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture)}']]]", "/f:xml", "/c:20", "/rd:true", "/e:Events" }) start.ArgumentList.Add(value);
            using var p = Process.Start(start)!;
            // Both streams are read before waiting, so the query cannot block on a full pipe.
            var output = p.StandardOutput.ReadToEndAsync();
            var error = p.StandardError.ReadToEndAsync();
            // The lookup is capped at five seconds and the query's process tree is killed on
            // timeout.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            try { await p.WaitForExitAsync(timeout.Token); }
            catch (OperationCanceledException)
            {
                p.Kill(entireProcessTree: true);
                log.Write("Windows event lookup timed out.");
                return;
            }
            await error;
            if (p.ExitCode != 0) { log.Write("Windows crash event metadata unavailable (event log permission or query error)."); return; }
            var doc = XDocument.Parse(await output);
            XNamespace ns = "http://schemas.microsoft.com/win/2004/08/events/event";
            int count = 0;
            foreach (var ev in doc.Descendants(ns + "Event"))
            {
                var data = ev.Descendants(ns + "Data").ToArray();
                string? eventPid = data.FirstOrDefault(d => (string?)d.Attribute("Name") == "ProcessId")?.Value;
                // An event matches when the pid appears as the System Execution ProcessID, as a
                // decimal ProcessId data field, or as hex; pid 4660 also matches "0x1234".
                if ((string?)ev.Element(ns + "System")?.Element(ns + "Execution")?.Attribute("ProcessID") != pid.ToString() && eventPid != pid.ToString() && !string.Equals(eventPid, $"0x{pid:x}", StringComparison.OrdinalIgnoreCase)) continue;
                count++;
                log.Write("Windows Application event " + ev.Element(ns + "System")?.Element(ns + "EventID")?.Value);
                foreach (var d in data.Where(d => new[] { "AppName", "AppVersion", "ModuleName", "ModuleVersion", "ExceptionCode", "ProcessId" }.Contains((string?)d.Attribute("Name"))))
                    log.Write(d.Attribute("Name")?.Value + ": " + d.Value);
            }
            // Zero matches is logged rather than treated as a failure.
            if (count == 0) log.Write("No matching Windows crash event is available yet. Windows may publish it after this log is closed.");
        }
        catch (Exception ex) { log.Write("Windows crash metadata unavailable (" + ex.GetType().Name + ")."); }
    }
    private sealed partial class JobRunState
    {
        /// <summary>
        /// sync serialises job updates from the two pump tasks, which run at the same time.
        /// </summary>
        public object sync = null!; public PackagerJobHistory history = null!; public PackagerJob job = null!;
        /// <summary>
        /// active is null whenever no worker is running, and the cancel paths use it to reach the
        /// current worker.
        /// </summary>
        public PackagerDiagnosticLog log = null!; public bool cancelled; public Process? active;
        internal void CancelWorker()
        {
            // The flag is set first, so a cancel with no live worker still stops the loop before
            // the next attempt.
            cancelled = true;
            try
            {
                var process = active;
                // A worker that exits between the HasExited check and the write surfaces as one of
                // the swallowed exceptions.
                if (process is not null && !process.HasExited) { process.StandardInput.WriteLine("cancel"); process.StandardInput.Flush(); }
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException) { }
        }
        /// <summary>
        /// Setting Cancel keeps the supervisor alive, so it can wait for the worker and record the
        /// job as Cancelled.
        /// </summary>
        internal void OnCancelKeyPress(object? sender, ConsoleCancelEventArgs e) { e.Cancel = true; CancelWorker(); }
        internal async Task ListenForCancelAsync()
        {
            try
            {
                while (await Console.In.ReadLineAsync() is { } l) if (l.Trim() == "cancel") CancelWorker();
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException) { }
        }
    }
    /// <summary>
    /// A fresh instance is made for each attempt, so the final-event flag and last error never
    /// carry over from the first worker.
    /// </summary>
    private sealed class OutputPump
    {
        public bool sawFinal; public string? lastError; public JobRunState RunState = null!;
        internal async Task PumpStream(StreamReader reader, bool error)
        { string? line;
          while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) is not null)
          { RunState.log.Write((error ? "stderr: " : "stdout: ") + line);
            // Each line is logged with its stream prefix, parsed, and then echoed to the matching
            // console stream.
            var ev = PackagerProgressEventParser.Parse(line);
            lock (RunState.sync)
            { if (!string.IsNullOrWhiteSpace(ev.Phase) && ev.Phase != RunState.job.Phase) { RunState.job = RunState.job with { Phase = ev.Phase }; RunState.WriteJob(); }
              if (ev.Type is "failed" or "completed" or "cancelled") sawFinal = true;
              // Any stderr event except a diagnostic replaces lastError with its redacted message,
              // cut to 320 characters.
              if (error && ev.Type != "diagnostic") lastError = PackagerDiagnosticLog.Summary(RunState.log.Redact(ev.Message), 320);
            }
            // Stderr lines that are not structured are redacted and shortened before being echoed;
            // stdout is echoed unchanged.
            if (error && !ev.IsStructured) line = PackagerDiagnosticLog.Summary(RunState.log.Redact(line), 320);
            (error ? Console.Error : Console.Out).WriteLine(line); } }
    }
}
