/*
 * The main window's shell around the batch: the running state and which controls it locks, the
 * profile controls and the identity checks a profile change restarts, short CLI utility runs
 * (credentials test, PDF options, preflight) started beside the app, and the output log. Log lines
 * are queued from any thread and reach the screen on the progress timer; the view follows new
 * lines while the reader is at the bottom and keeps its place otherwise, and it can be expanded
 * over the workspace, copied, or opened as files in the Logs folder. A change of UI language
 * re-words the texts the window generates itself.
 */
using System.Diagnostics;
using System.Text;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MisaVex.Packager.Shared;

namespace MisaVex.Packager.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The account's own browser profile (the name sign-in gives a profile when the platform names
    /// no environment); a new manual profile for the same Site ID and server may borrow its token.
    /// </summary>
    private const string AccountProfileName = "misavex";

    /// <summary>The output view keeps about this many characters; the full history is in Logs.</summary>
    private const int RetainedLogCharacters = 200_000;

    private bool _closeAfterRun;

    /// <summary>Queues a line for the output log; safe from any thread.</summary>
    private void AppendLog(string message)
    {
        lock (_progressSync)
            _pendingLog.Enqueue(message);
    }

    /// <summary>
    /// Runs on the progress timer: shows the newest progress event and appends the queued log
    /// lines, translated, to the output view.
    /// </summary>
    private void FlushProgress()
    {
        string[] lines;
        PendingProgress? progress;
        lock (_progressSync)
        {
            lines = _pendingLog.ToArray();
            _pendingLog.Clear();
            progress = _pendingProgress;
            _pendingProgress = null;
        }
        if (progress is not null)
            ShowProgress(progress);
        if (lines.Length == 0)
            return;
        foreach (var line in lines)
            _desktopDiagnostic?.Write("Output: " + line);
        var following = IsLogAtBottom();
        _runLogTail += string.Join(Environment.NewLine, lines) + Environment.NewLine;
        if (_runLogTail.Length > RetainedLogCharacters)
        {
            RefreshLogView(true, following);
            return;
        }
        var added = string.Join(Environment.NewLine, lines.Select(TranslateLogLine)) + Environment.NewLine;
        if (following)
        {
            RunLog.Text += added;
            ScrollLogToEnd();
            LogViewState.Text = "Output follows new messages while you are at the bottom. Full history is saved in Logs.";
        }
        else
        {
            KeepLogPlace(() => RunLog.Text += added);
            LogViewState.Text = "New output below. Choose Latest output to follow it.";
        }
    }

    /// <summary>
    /// Redraws the output view from the retained log in the current language. replaceRetained first
    /// cuts the retained log to its newest part; preserveScroll keeps the view following the
    /// output (the newest line is shown), otherwise the reader's place is kept.
    /// </summary>
    private void RefreshLogView(bool replaceRetained, bool preserveScroll)
    {
        if (replaceRetained && _runLogTail.Length > RetainedLogCharacters)
        {
            var cut = _runLogTail.IndexOf('\n', _runLogTail.Length - RetainedLogCharacters);
            _runLogTail = cut < 0 ? string.Empty : _runLogTail[(cut + 1)..];
        }
        var text = string.Join(Environment.NewLine, _runLogTail
            .Split(Environment.NewLine)
            .Select(TranslateLogLine));
        if (preserveScroll)
        {
            RunLog.Text = text;
            ScrollLogToEnd();
            LogViewState.Text = "Output follows new messages while you are at the bottom. Full history is saved in Logs.";
        }
        else
        {
            KeepLogPlace(() => RunLog.Text = text);
        }
    }

    /// <summary>One log line in the current language, cached per language.</summary>
    private string TranslateLogLine(string line)
    {
        if (line.Length == 0) return line;
        var key = (PackagerLanguage.Current, line);
        if (!_translatedLogLines.TryGetValue(key, out var text))
        {
            if (_translatedLogLines.Count > 4096) _translatedLogLines.Clear();
            _translatedLogLines[key] = text = PackagerLanguage.Text(line);
        }
        return text;
    }

    private ScrollViewer? LogScroller => RunLog.FindDescendantOfType<ScrollViewer>();

    private bool IsLogAtBottom()
        => LogScroller is not { } scroller || scroller.Offset.Y + scroller.Viewport.Height >= scroller.Extent.Height - 4;

    /// <summary>
    /// Scrolls the view itself rather than moving the caret, so the workspace around it does not
    /// jump to the log.
    /// </summary>
    private void ScrollLogToEnd()
    {
        var update = ++_logUpdate;
        // After layout the extent includes the new text.
        Dispatcher.UIThread.Post(() =>
        {
            if (update == _logUpdate) LogScroller?.ScrollToEnd();
        }, DispatcherPriority.Background);
    }

    /// <summary>Changes the text and puts the scroll position back where the reader had it.</summary>
    private void KeepLogPlace(Action change)
    {
        var offset = LogScroller?.Offset;
        change();
        var update = ++_logUpdate;
        if (offset is { } place)
            Dispatcher.UIThread.Post(() =>
            {
                if (update == _logUpdate && LogScroller is { } scroller) scroller.Offset = place;
            }, DispatcherPriority.Background);
    }

    /// <summary>Copies the output shown in the view to the clipboard.</summary>
    private async Task CopyLogsAsync()
    {
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is null || string.IsNullOrEmpty(RunLog.Text))
        {
            LogViewState.Text = "There is no output to copy yet.";
            return;
        }
        await clipboard.SetTextAsync(RunLog.Text);
        LogViewState.Text = "Output copied to the clipboard.";
    }

    /// <summary>Moves the output panel over the whole workspace, or back into the batch panel.</summary>
    private void SetOutputExpanded(bool expanded)
    {
        _outputExpanded = expanded;
        var following = IsLogAtBottom();
        if (expanded && ReferenceEquals(OutputPanel.Parent, BatchPanel))
        {
            BatchPanel.Children.Remove(OutputPanel);
            OutputPanel.Height = double.NaN;
            ExpandedLogHost.Content = OutputPanel;
        }
        else if (!expanded && ReferenceEquals(ExpandedLogHost.Content, OutputPanel))
        {
            ExpandedLogHost.Content = null;
            OutputPanel.Height = 220;
            Grid.SetRow(OutputPanel, 3);
            BatchPanel.Children.Add(OutputPanel);
        }
        ExpandedLogHost.IsVisible = expanded;
        WorkspaceScroll.IsVisible = !expanded;
        ExpandOutput.Content = expanded ? "Collapse output" : "Expand output";
        ToolTip.SetTip(ExpandOutput, expanded ? "Press Escape to collapse the output." : null);
        if (following)
            ScrollLogToEnd();
    }

    /// <summary>Opens a local folder in the system's file manager, or logs where it is.</summary>
    private async void OpenLocalPath(string path)
    {
        try
        {
            Directory.CreateDirectory(path);
            if (await Launcher.LaunchDirectoryInfoAsync(new DirectoryInfo(path)))
                return;
        }
        catch (Exception ex)
        {
            _desktopDiagnostic?.Write(ex.ToString());
        }
        AppendLog("Open this folder in your file manager: " + path);
    }

    /// <summary>
    /// Locks every input that would change the batch while a run (or a sign-in) is active and
    /// frees them again afterwards.
    /// </summary>
    private void SetRunning(bool running)
    {
        _isRunning = running;
        StartBatch.IsEnabled = !running;
        CancelBatch.IsEnabled = running;
        foreach (var control in new Control[] { AddFiles, RemoveFiles, ChooseOutput, BrowserSignIn, SaveCredentials,
                     TestCredentials, CopyCommand, ProfileName, ServerUrl, SiteId, AccessKey, KmsToken, SettingsPanel })
            control.IsEnabled = !running;
        OutputPath.IsReadOnly = running;
        BatchGrid.IsReadOnly = running;
        UpdateProfileControls();
        if (!running)
            UpdateIdentitySummary();
    }

    /// <summary>
    /// A saved profile shown under its own name can reveal its token; a browser-issued one can
    /// sign out, and its server belongs to the sign-in, so the server box is read-only.
    /// </summary>
    private void UpdateProfileControls()
    {
        var shown = _displayedProfile is { } profile
            && string.Equals(profile.Name, ProfileName.Text?.Trim(), StringComparison.OrdinalIgnoreCase) ? profile : null;
        var browser = shown?.BrowserCredentialId is not null;
        BrowserSignOut.IsEnabled = !_isRunning && browser;
        RevealKmsToken.IsVisible = shown is not null;
        ServerUrl.IsReadOnly = browser;
        HideSavedToken();
    }

    /// <summary>Forgets every server answer and checks the batch again for the current profile and server.</summary>
    private void InvalidateProfileIdentityChecks()
    {
        CancelIdentityChecks();
        _identityCheckErrors.Clear();
        _identityFailureShown = false;
        foreach (var item in _items)
            item.ClearAvailability();
        RefreshIdentityValidation(null, true);
    }

    private void CancelIdentityChecks()
    {
        foreach (var (item, check) in _identityChecks.ToArray())
        {
            check.Cancel();
            item.IdentityCheckPending = false;
        }
        _identityChecks.Clear();
    }

    /// <summary>The CLI beside the app.</summary>
    private static string CliPath()
        => Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "misavex-packager-cli.exe" : "misavex-packager-cli");

    /// <summary>
    /// A CLI process, not yet started, with all three standard streams redirected: the batch
    /// writes "cancel" to its input, and its output and errors are read line by line.
    /// </summary>
    private static Process CreateCliProcess(string exe, IReadOnlyList<string> args)
    {
        var start = new ProcessStartInfo(exe, args)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            WorkingDirectory = AppContext.BaseDirectory
        };
        return new Process { StartInfo = start };
    }

    /// <summary>
    /// Runs a short CLI command and returns its exit code with its output on success, or with the
    /// error the user should read on failure: the message of the CLI's last error event when it
    /// writes NDJSON, else its error text.
    /// </summary>
    private async Task<(int ExitCode, string Json)> RunCliUtilityAsync(IReadOnlyList<string> args, CancellationToken ct = default)
    {
        using var process = CreateCliProcess(CliPath(), args);
        process.Start();
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
        var error = process.StandardError.ReadToEndAsync(CancellationToken.None);
        try
        {
            await process.WaitForExitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            try { process.Kill(true); }
            catch (InvalidOperationException) { }
            throw;
        }
        var standardOutput = await output;
        var standardError = await error;
        if (process.ExitCode == 0)
            return (0, standardOutput.Trim());
        _desktopDiagnostic?.Write($"CLI {args.FirstOrDefault()} exited {process.ExitCode}: {standardError.Trim()}");
        return (process.ExitCode, CliErrorText(standardError, process.ExitCode));
    }

    /// <summary>
    /// The CLI writes its errors to its error stream: the last error event's message, else the
    /// plain error text, else the exit code.
    /// </summary>
    private static string CliErrorText(string standardError, int exitCode)
    {
        var events = standardError.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(PackagerProgressEventParser.Parse).ToArray();
        if (events.LastOrDefault(e => e.IsStructured && e.Type == "error-message" && e.Message.Length > 0) is { } structured)
            return PackagerDiagnosticLog.Summary(structured.Message);
        var plain = string.Join(' ', events.Where(e => !e.IsStructured).Select(e => e.Message));
        return plain.Length > 0 ? PackagerDiagnosticLog.Summary(plain) : $"The MISAVEX CLI stopped with exit code {exitCode}.";
    }

    /// <summary>
    /// Closing during a run first cancels the running CLI; the window closes once the batch has
    /// ended.
    /// </summary>
    private void MainWindow_Closing(object? sender, WindowClosingEventArgs e)
    {
        if (!_isRunning || _currentProcess is null)
            return;
        e.Cancel = true;
        if (_closeAfterRun)
            return;
        _closeAfterRun = true;
        AppendLog("Cancelling the current job before closing…");
        CancelBatch_Click(this, new Avalonia.Interactivity.RoutedEventArgs());
    }

    /// <summary>Re-words what the window wrote itself after a change of UI language.</summary>
    private void LocalizeShellGeneratedText(object? sender, EventArgs e)
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (_closed) return;
            ApplyLanguageToLoadedControls();
            Title = $"{PackagerLanguage.Text("MISAVEX 6.0 Multi-DRM Packager for Media")} · {Program.ReleaseVersion}";
            var tokenLabel = PackagerLanguage.Text(_hideTokenTimer.IsEnabled ? "Hide token" : "Show token");
            ToolTip.SetTip(RevealKmsToken, tokenLabel);
            AutomationProperties.SetName(RevealKmsToken, tokenLabel);
        });
    }
}
