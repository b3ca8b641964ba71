/*
 * The batch run and the identity checks behind it. Each source runs through the CLI beside the app
 * as a child process, one after the other, with the command template filled in for that item; its
 * NDJSON progress moves the item's row, the five-step phase tracker and the batch bar, and its exit
 * code decides the row's end state (0 Completed, 130 Cancelled, anything else Failed). Cancel
 * writes "cancel" to the running CLI's input. Before and between runs, Titles and Content IDs are
 * checked locally (required, well-formed, unique in the batch) and with the CLI's preflight
 * against the profile's server, which flags a Content ID or title the platform already has. The
 * job history dialog lists the runs the CLI recorded and can resume an unpublished PDF.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using MisaVex.Packager.Presentation;
using MisaVex.Packager.Shared;

namespace MisaVex.Packager.Desktop;

public sealed partial class MainWindow : Window
{
    private bool _cancelRequested;
    private int _batchTotal;
    private int _batchDone;
    /// <summary>Completed by the first line the running CLI writes.</summary>
    private TaskCompletionSource? _cliResponded;

    private async void StartBatch_Click(object? sender, RoutedEventArgs e)
    {
        if (_isRunning)
            return;
        var queue = _items.Where(item => item.Status != "Completed").ToList();
        string? refusal = _items.Count == 0 ? "Add source files before starting the batch."
            : queue.Count == 0 ? "Every file in the batch has completed. Add more files to package."
            : string.IsNullOrWhiteSpace(_outputRoot) ? "Choose an output folder before starting the batch."
            : string.IsNullOrWhiteSpace(ProfileName.Text) ? "Sign in or save a profile before starting the batch."
            : null;
        RefreshIdentityValidation(null, true);
        if (refusal is null && queue.FirstOrDefault(item => item.HasIdentityError) is { } flagged)
            refusal = $"Correct the flagged Title or Content ID of {flagged.SourceFile} before starting the batch.";
        if (refusal is not null)
        {
            AppendLog(refusal);
            CliMessage.Text = refusal;
            return;
        }
        CancelIdentityChecks();
        SetRunning(true);
        _cancelRequested = false;
        _diagnosticPath = PackagerDiagnosticLog.NewPath();
        _desktopDiagnostic = new PackagerDiagnosticLog(_diagnosticPath, Program.ReleaseVersion);
        _batchTotal = queue.Count;
        _batchDone = 0;
        BatchProgress.Value = 0;
        foreach (var item in queue)
        {
            item.Status = "Queued";
            item.Phase = string.Empty;
            item.ProgressValue = 0;
            item.Problem = null;
        }
        int completed = 0, failed = 0;
        var cancelled = false;
        AppendLog($"Batch started: {queue.Count} file(s) into {_outputRoot}.");
        try
        {
            UpdateOutputFolders();
            for (var index = 0; index < queue.Count; index++)
            {
                var item = queue[index];
                if (_cancelRequested)
                {
                    item.Status = "Ready";
                    continue;
                }
                ResetPhaseTracker();
                CurrentPhase.Text = "Analyzing";
                BatchState.Text = $"{PackagerLanguage.Text("Analyzing")} · {index + 1}/{queue.Count}";
                item.Status = "Checking";
                var status = await PreflightItemAsync(item, true, CancellationToken.None, false)
                    ? await RunItemAsync(item, index + 1)
                    : "Failed";
                item.Status = status;
                if (status != "Cancelled") _batchDone++;
                BatchProgress.Value = 100.0 * _batchDone / _batchTotal;
                if (status == "Completed") completed++;
                else if (status == "Cancelled") cancelled = true;
                else failed++;
                AppendLog(status == "Failed" && item.Problem is { } problem
                    ? $"{item.SourceFile}: Failed · {problem}"
                    : $"{item.SourceFile}: {status}");
            }
        }
        catch (Exception ex)
        {
            _desktopDiagnostic?.Write(ex.ToString());
            AppendLog(ex.Message);
            failed++;
        }
        finally
        {
            _currentProcess = null;
            FlushProgress();
            SetRunning(false);
            var end = cancelled || _cancelRequested ? "Cancelled" : failed > 0 ? "Needs attention" : "Completed";
            CurrentPhase.Text = end;
            BatchState.Text = end == "Completed" ? $"{PackagerLanguage.Text("Completed")} · 100%"
                : end == "Cancelled" ? "Cancelled"
                : $"{PackagerLanguage.Text("Needs attention")} · {completed}/{queue.Count}";
            CliMessage.Text = $"{completed} completed, {failed} failed{(end == "Cancelled" ? ", cancelled" : "")}.";
            AppendLog($"Batch {end.ToLowerInvariant()}: {completed} completed, {failed} failed.");
            if (_closeAfterRun)
                Close();
        }
    }

    /// <summary>Runs one item through the CLI and returns its end state.</summary>
    private async Task<string> RunItemAsync(BatchItem item, int number)
    {
        var arguments = BuildArguments(item).ToList();
        arguments.AddRange(["--diagnostic-log", $"{_diagnosticPath}.{number}.cli.log"]);
        _lastCliError = null;
        using var process = CreateCliProcess(CliPath(), arguments);
        var userCancelled = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var responded = _cliResponded = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        item.Status = "Running";
        item.Phase = "Starting";
        AppendLog($"Packaging {item.SourceFile} into {item.OutputFolder}");
        process.Start();
        _currentProcess = process;
        var exited = process.WaitForExitAsync();
        var reads = new[]
        {
            ReadLinesAsync(process.StandardOutput, item, false, userCancelled),
            ReadLinesAsync(process.StandardError, item, true, userCancelled),
            exited
        };
        // A CLI that writes nothing at all soon after starting is stuck before its first step.
        await Task.WhenAny(responded.Task, exited, Task.Delay(CliStartupTimeout));
        if (!responded.Task.IsCompleted && !exited.IsCompleted)
        {
            _lastCliError = $"The MISAVEX CLI did not respond within {CliStartupTimeout.TotalSeconds:0} seconds.";
            try { process.Kill(true); }
            catch (InvalidOperationException) { }
        }
        await Task.WhenAll(reads);
        _currentProcess = null;
        FlushProgress();
        var code = process.ExitCode;
        if (code == 0)
        {
            item.ProgressValue = 100;
            item.Phase = "Completed";
            return "Completed";
        }
        if (code == 130 || (userCancelled.Task.IsCompleted && userCancelled.Task.Result))
        {
            _cancelRequested = true;
            item.Problem = "Cancelled by the user.";
            return "Cancelled";
        }
        item.Problem = _lastCliError ?? $"The MISAVEX CLI stopped with exit code {code}.";
        return "Failed";
    }

    private void CancelBatch_Click(object? sender, RoutedEventArgs e)
    {
        if (!_isRunning)
            return;
        _cancelRequested = true;
        CancelBatch.IsEnabled = false;
        BatchState.Text = "Cancelling…";
        var process = _currentProcess;
        try
        {
            if (process is not null && !process.HasExited)
            {
                process.StandardInput.WriteLine("cancel");
                process.StandardInput.Flush();
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException)
        {
            // The CLI ended between the check and the write; the batch loop sees its exit.
        }
    }

    /// <summary>
    /// Reads one output stream of the running CLI. Each NDJSON event becomes the pending progress
    /// for the timer and, when it carries a message, a log line; plain lines are logged as they
    /// are. Error lines are kept as the message a failed run shows, and the final event tells
    /// whether the run was cancelled.
    /// </summary>
    private async Task ReadLinesAsync(StreamReader reader, BatchItem item, bool isError, TaskCompletionSource<bool> userCancelled)
    {
        while (await reader.ReadLineAsync() is { } line)
        {
            _cliResponded?.TrySetResult();
            if (string.IsNullOrWhiteSpace(line))
                continue;
            var progress = PackagerProgressEventParser.Parse(line);
            if (!progress.IsStructured)
            {
                if (isError)
                    _lastCliError = PackagerDiagnosticLog.Summary(line);
                AppendLog(line);
                continue;
            }
            switch (progress.Type)
            {
                case "error-message":
                    _lastCliError = PackagerDiagnosticLog.Summary(progress.Message);
                    break;
                case "cancelled":
                    userCancelled.TrySetResult(true);
                    break;
                case "completed" or "failed":
                    userCancelled.TrySetResult(false);
                    break;
            }
            if (progress.Phase == "uploading")
                _currentUploadSeen = true;
            lock (_progressSync)
            {
                // A message without a percent keeps the last percent shown.
                var percent = progress.Percent ?? (_pendingProgress?.Item == item ? _pendingProgress.Percent : null);
                _pendingProgress = new PendingProgress(item, progress.Message, percent,
                    progress.Phase ?? _pendingProgress?.Phase ?? "starting", progress.Type, isError);
            }
            if (progress.Message.Length > 0)
                AppendLog(progress.Message);
        }
    }

    /// <summary>Shows one progress event in the item's row, the phase tracker and the batch bar.</summary>
    private void ShowProgress(PendingProgress progress)
    {
        var item = progress.Item;
        var phase = progress.Type == "completed" ? "completed" : progress.Phase;
        if (progress.Percent is { } percent)
            item.ProgressValue = percent;
        // A cancelled step is marked like a failed one: it stopped before it was done.
        var stopped = progress.Type is "failed" or "cancelled";
        if (progress.Type != "cancelled")
            item.Phase = FriendlyPhase(phase);
        CurrentPhase.Text = progress.Type == "failed" ? "Failed" : progress.Type == "cancelled" ? "Cancelled" : FriendlyPhase(phase);
        UpdatePhaseTracker(phase, stopped);
        if (!string.IsNullOrWhiteSpace(progress.Message))
            CliMessage.Text = progress.Message;
        if (!_isRunning || _batchTotal == 0)
            return;
        var overall = 100.0 * (_batchDone + item.ProgressValue / 100.0) / _batchTotal;
        BatchProgress.Value = overall;
        BatchState.Text = $"{PackagerLanguage.Text(FriendlyPhase(phase))} · {overall:0}%";
    }

    /// <summary>
    /// The command template filled in for one item: its Content ID, title, source and output
    /// folder, and {app} as the app's folder, with the template's paths written the platform's
    /// way; then the item's original audio and added tracks.
    /// </summary>
    private IEnumerable<string> BuildArguments(BatchItem item)
    {
        foreach (var token in TemplateTokens())
        {
            yield return token
                .Replace("{content_id}", item.ContentId.Trim(), StringComparison.Ordinal)
                .Replace("{title}", item.Title.Trim(), StringComparison.Ordinal)
                .Replace("{input}", item.SourcePath, StringComparison.Ordinal)
                .Replace("{output}", item.OutputFolder, StringComparison.Ordinal);
        }
        if (!item.IsPdf && SelectedValue(SourceMode) != "pre-encoded")
        {
            yield return "--source_audio_name";
            yield return item.SourceAudioName;
            yield return "--source_audio_language";
            yield return item.SourceAudioLanguage;
        }
        foreach (var track in item.AudioTracks)
        {
            yield return "--audio";
            yield return $"{track.Path}:name={track.Name}:lang={track.Language}";
        }
        foreach (var subtitle in item.Subtitles)
        {
            yield return "--subtitle";
            yield return $"{subtitle.Path}:name={subtitle.Name}:lang={subtitle.Language}";
        }
    }

    /// <summary>
    /// The command template's tokens with {app} as the app's folder, whose paths are written the
    /// platform's way.
    /// </summary>
    private IEnumerable<string> TemplateTokens()
    {
        var app = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
        return Split(_commandTemplate).Select(token => token.Contains("{app}", StringComparison.Ordinal)
            ? token.Replace('\\', Path.DirectorySeparatorChar).Replace("{app}", app, StringComparison.Ordinal)
            : token);
    }

    /// <summary>Splits the template at white space outside double quotes; the quotes are dropped.</summary>
    private static IEnumerable<string> Split(string template)
    {
        var token = new StringBuilder();
        var quoted = false;
        var started = false;
        foreach (var character in template)
        {
            if (character == '"')
            {
                quoted = !quoted;
                started = true;
            }
            else if (char.IsWhiteSpace(character) && !quoted)
            {
                if (started) yield return token.ToString();
                token.Clear();
                started = false;
            }
            else
            {
                token.Append(character);
                started = true;
            }
        }
        if (started) yield return token.ToString();
    }

    /// <summary>The value the template gives an option, with {app} filled in.</summary>
    private string? TemplateValue(string option)
    {
        var tokens = TemplateTokens().ToArray();
        var index = Array.IndexOf(tokens, option);
        return index < 0 || index + 1 >= tokens.Length ? null : tokens[index + 1];
    }

    /// <summary>Each item's folder under the output root, named after its Content ID; completed items keep theirs.</summary>
    private void UpdateOutputFolders()
    {
        foreach (var item in _items.Where(item => item.Status != "Completed"))
        {
            if (string.IsNullOrWhiteSpace(_outputRoot))
            {
                item.OutputFolder = string.Empty;
                continue;
            }
            string folder;
            try { folder = NormalizeContentId(item.ContentId); }
            catch (ArgumentException) { folder = NormalizeContentId(Path.GetFileNameWithoutExtension(item.SourcePath) + "-" + (_items.IndexOf(item) + 1)); }
            item.OutputFolder = Path.Combine(_outputRoot, folder);
        }
    }

    /// <summary>
    /// The Title and Content ID columns show each row's identity error (a flagged cell with the
    /// reason as its tip) and edit through a one-way editor whose text WireEvents commits.
    /// </summary>
    private void UseIdentityTemplates()
    {
        foreach (var column in BatchGrid.Columns.OfType<DataGridTemplateColumn>())
        {
            if (column.SortMemberPath == "Title")
                (column.CellTemplate, column.CellEditingTemplate) = (TitleCellTemplate, TitleEditingTemplate);
            else if (column.SortMemberPath == "ContentId")
                (column.CellTemplate, column.CellEditingTemplate) = (ContentIdCellTemplate, ContentIdEditingTemplate);
        }
    }

    /// <summary>Audio-only batches are always encrypted, so the choice is fixed for them.</summary>
    private void UpdateAudioEncryptionControl()
    {
        var audioOnly = _items.Count > 0 && _items.All(item => item.IsAudioOnly);
        if (audioOnly)
            EncryptAudio.IsChecked = true;
        EncryptAudio.IsEnabled = !audioOnly;
        ToolTip.SetTip(EncryptAudio, audioOnly ? "Audio-only files are always encrypted." : null);
    }

    private void IdentityPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not BatchItem item)
            return;
        if (e.PropertyName == nameof(BatchItem.IsAudioOnly))
        {
            UpdateAudioEncryptionControl();
            return;
        }
        // An edit in the grid is validated when the edit ends (see WireEvents); values the window
        // sets from a detected media type re-check on their own.
        if (e.PropertyName is not (nameof(BatchItem.Title) or nameof(BatchItem.ContentId))
            || _settingDetectedIdentity || ReferenceEquals(item, _editingIdentity))
            return;
        UpdateOutputFolders();
        RefreshIdentityValidation(item, false);
    }

    /// <summary>
    /// Checks Content IDs for duplicates in the batch, then queues the server check of the item (or
    /// of every item when null). keepCurrentChecks leaves alone an item whose check is running or
    /// already answered its current Title and Content ID.
    /// </summary>
    private void RefreshIdentityValidation(BatchItem? item, bool keepCurrentChecks)
    {
        var used = _items.Where(other => !string.IsNullOrWhiteSpace(other.ContentId))
            .GroupBy(other => other.ContentId.Trim(), StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1)
            .SelectMany(group => group)
            .ToHashSet();
        foreach (var other in _items)
            other.SetDuplicateContentId(used.Contains(other));
        var canCheck = _automaticPreflightEnabled && !_isRunning && !_closed
            && !string.IsNullOrWhiteSpace(ProfileName.Text) && !string.IsNullOrWhiteSpace(ServerUrl.Text);
        foreach (var target in item is null ? _items.ToList() : [item])
        {
            if (!_items.Contains(target) || target.Status == "Completed")
                continue;
            if (keepCurrentChecks && (_identityChecks.ContainsKey(target) || target.CheckedRevision == target.IdentityRevision))
                continue;
            if (_identityChecks.Remove(target, out var earlier))
                earlier.Cancel();
            _identityCheckErrors.Remove(target);
            if (!canCheck || target.HasLocalIdentityError)
            {
                target.IdentityCheckPending = false;
                continue;
            }
            var pending = new CancellationTokenSource();
            _identityChecks[target] = pending;
            target.IdentityCheckPending = true;
            _ = QueueIdentityCheckAsync(target, pending);
        }
        UpdateIdentitySummary();
    }

    /// <summary>Sums up the identity checks below the batch while no run is active.</summary>
    private void UpdateIdentitySummary()
    {
        if (_closed || _isRunning)
            return;
        var open = _items.Where(item => item.Status != "Completed").ToList();
        var pending = open.Count(item => item.IdentityCheckPending);
        var flagged = open.Count(item => item.HasIdentityError);
        CliMessage.Text = pending > 0 ? "Checking Titles and Content IDs with MISAVEX…"
            : flagged > 0 ? "Some Titles or Content IDs need attention. Point at a flagged cell for details."
            : _identityCheckErrors.Count > 0 ? "Titles and Content IDs could not be checked: " + _identityCheckErrors.Values.First()
            : open.Count > 0 ? "Titles and Content IDs are ready."
            : "CLI progress and messages will appear here.";
        if (pending == 0 && _identityCheckErrors.Count == 0)
            _identityFailureShown = false;
    }

    /// <summary>
    /// Checks one item before packaging. Unless identityOnly, the source, added tracks and an
    /// empty output folder are checked first. Then the CLI's preflight asks the profile's server
    /// whether the Content ID and title are still free and which media the source holds. beforeRun
    /// logs every refusal; a background check logs only its first failure. Returns whether the
    /// item may run.
    /// </summary>
    private async Task<bool> PreflightItemAsync(BatchItem item, bool beforeRun, CancellationToken ct, bool identityOnly)
    {
        if (!identityOnly)
        {
            var problem = !File.Exists(item.SourcePath) ? "The source file is missing."
                : item.AudioTracks.Concat(item.Subtitles).FirstOrDefault(track => !File.Exists(track.Path)) is { } missing
                    ? $"The added file {missing.FileName} is missing."
                : Directory.Exists(item.OutputFolder) && Directory.EnumerateFileSystemEntries(item.OutputFolder).Any()
                    ? $"The output folder {item.OutputFolder} already holds files. Choose another output root or Content ID."
                : null;
            if (problem is not null)
            {
                item.Problem = problem;
                if (item.Status == "Ready") item.Status = "Blocked";
                AppendLog($"{item.SourceFile}: {problem}");
                return false;
            }
            if (item.Status == "Blocked") item.Status = "Ready";
        }
        if (item.HasLocalIdentityError)
        {
            if (beforeRun) item.Problem = item.TitleError ?? item.ContentIdError;
            return false;
        }
        var profile = ProfileName.Text?.Trim();
        var server = ServerUrl.Text?.Trim();
        if (string.IsNullOrEmpty(profile) || string.IsNullOrEmpty(server))
            return !beforeRun;
        var revision = item.IdentityRevision;
        var (code, output) = await RunCliUtilityAsync(
        [
            "preflight", "--profile", profile, "--server", server,
            "--content_id", item.ContentId.Trim(), "--content_title", item.Title.Trim(),
            "--input_source", item.SourcePath, "--ffprobe", TemplateValue("--ffprobe") ?? "ffprobe"
        ], ct);
        // An answer for another profile, server or identity than the current one is dropped.
        if (_closed || revision != item.IdentityRevision || profile != ProfileName.Text?.Trim() || server != ServerUrl.Text?.Trim())
            return false;
        if (code != 0)
        {
            _identityCheckErrors[item] = output;
            if (beforeRun)
                item.Problem = output;
            else if (!_identityFailureShown)
            {
                _identityFailureShown = true;
                AppendLog($"{item.SourceFile}: {output}");
            }
            UpdateIdentitySummary();
            return false;
        }
        _identityCheckErrors.Remove(item);
        using (var answer = JsonDocument.Parse(output))
        {
            var root = answer.RootElement;
            item.ApplyAvailability(root.GetProperty("contentIdAvailable").GetBoolean(), root.GetProperty("titleAvailable").GetBoolean());
            if (root.TryGetProperty("mediaType", out var mediaType) && mediaType.GetString() == "audio" && !item.IsAudioOnly)
                UseDetectedAudioOnly(item, beforeRun);
        }
        if (beforeRun && item.HasIdentityError)
            item.Problem = item.ContentIdError ?? item.TitleError;
        UpdateIdentitySummary();
        return !item.HasIdentityError;
    }

    /// <summary>
    /// A source the preflight found to hold audio only is treated as such; a generated video
    /// Content ID becomes the audio one, and the new ID is checked again.
    /// </summary>
    private void UseDetectedAudioOnly(BatchItem item, bool beforeRun)
    {
        _settingDetectedIdentity = true;
        try
        {
            item.IsAudioOnly = true;
            if (!beforeRun && item.ContentIdGenerated && item.ContentId.StartsWith("video-", StringComparison.Ordinal))
                item.SetGeneratedContentId("audio-" + item.ContentId["video-".Length..]);
        }
        finally
        {
            _settingDetectedIdentity = false;
        }
        if (item.CheckedRevision != item.IdentityRevision)
        {
            UpdateOutputFolders();
            RefreshIdentityValidation(item, false);
        }
    }

    /// <summary>The CLI's job records, newest first, with a resume for an unpublished PDF.</summary>
    private async Task ShowHistoryAsync()
    {
        IReadOnlyList<PackagerJob> jobs;
        try
        {
            jobs = new PackagerJobHistory().List();
        }
        catch (Exception ex)
        {
            _desktopDiagnostic?.Write(ex.ToString());
            AppendLog(ex.Message);
            return;
        }
        var grid = new DataGrid
        {
            Name = "JobHistoryGrid",
            ItemsSource = jobs.Select(job => new JobHistoryRow(job)).ToArray(),
            AutoGenerateColumns = false,
            IsReadOnly = true,
            Height = 320
        };
        foreach (var (header, path, width) in new[]
                 {
                     ("Started", nameof(JobHistoryRow.Started), 170.0), ("Command", nameof(JobHistoryRow.Command), 120),
                     ("Source", nameof(JobHistoryRow.Source), 200), ("Status", nameof(JobHistoryRow.Status), 120),
                     ("Step", nameof(JobHistoryRow.Phase), 110), ("Output", nameof(JobHistoryRow.Output), 0)
                 })
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = header, Binding = new Binding(path),
                Width = width > 0 ? new DataGridLength(width) : new DataGridLength(1, DataGridLengthUnitType.Star)
            });
        var resume = new Button { Name = "ResumePdfPublication", Content = "Resume PDF publication", IsEnabled = false };
        var close = new Button { Content = "Close" };
        var dialog = new Window
        {
            Name = "JobHistoryDialog",
            Title = "Job history",
            Width = 1000,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        grid.SelectionChanged += (_, _) => resume.IsEnabled = !_isRunning && grid.SelectedItem is JobHistoryRow { CanResumePublication: true };
        resume.Click += async (_, _) =>
        {
            if (grid.SelectedItem is not JobHistoryRow row) return;
            dialog.Close();
            await ResumePdfPublicationAsync(row.Job);
        };
        close.Click += (_, _) => dialog.Close();
        dialog.Content = new Border
        {
            Background = Avalonia.Media.Brush.Parse("#F5F7FC"),
            Padding = new Avalonia.Thickness(16),
            Child = new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    new TextBlock
                    {
                        Text = jobs.Count == 0 ? "No packaging jobs have been recorded yet." : "Packaging, upload and PDF publishing jobs recorded in the Logs folder, newest first.",
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap
                    },
                    grid,
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { resume, close } }
                }
            }
        };
        await dialog.Localized().ShowDialog(this);
    }
}

/// <summary>One job of the history dialog, as the grid shows it.</summary>
internal sealed record JobHistoryRow(PackagerJob Job)
{
    public string Started => Job.StartedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
    public string Command => Job.ContentKind is { } kind ? $"{Job.Command} ({kind})" : Job.Command;
    public string Source => Path.GetFileName(Job.Source);
    public string Status => PackagerLanguage.Text(Job.Status);
    public string Phase => Job.Phase;
    public string Output => Job.Output;

    /// <summary>
    /// A PDF job whose output holds an encrypted but unpublished release (receipt status
    /// "encrypted") can be published again.
    /// </summary>
    public bool CanResumePublication
    {
        get
        {
            if (Job.ContentKind != "pdf" || Job.Status == "Running") return false;
            var receipt = Path.Combine(Job.Output, "pdf-release.json");
            try
            {
                if (!File.Exists(receipt)) return false;
                using var document = JsonDocument.Parse(File.ReadAllText(receipt));
                return document.RootElement.TryGetProperty("status", out var status)
                    && status.ValueKind == JsonValueKind.String && status.GetString() == "encrypted";
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            {
                return false;
            }
        }
    }
}
