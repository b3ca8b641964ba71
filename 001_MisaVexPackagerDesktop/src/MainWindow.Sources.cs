/*
 * Collects source media into the batch and checks each item's identity in the background. A file
 * picker gathers local paths, skips duplicates and PDFs, and builds one BatchItem per file with a
 * templated title and a generated content ID, then refreshes output folders and validation. Title
 * and content ID grid cells come from shared templates that bind to the item's value and error
 * properties, marking invalid cells and showing the error as a tooltip. Background checks are
 * debounced per item, limited by a shared semaphore, and tracked by item so only the newest
 * request clears the pending state.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MisaVex.Packager.Shared;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.Media;
using Avalonia.Threading;

namespace MisaVex.Packager.Desktop;

/// <summary>
/// Main desktop window.
/// </summary>
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The static templates are shared by every row, but each call builds new controls, so each
    /// binding resolves against that row's BatchItem.
    /// </summary>
    private static readonly FuncDataTemplate<BatchItem> TitleCellTemplate =
        new((_, _) => CreateIdentityCell("HasTitleError", "TitleError", "Title"));

    private static readonly FuncDataTemplate<BatchItem> TitleEditingTemplate =
        new((_, _) => CreateIdentityEditor("Title", "TitleError"));

    private static readonly FuncDataTemplate<BatchItem> ContentIdCellTemplate =
        new((_, _) => CreateIdentityCell("HasContentIdError", "ContentIdError", "ContentId"));

    private static readonly FuncDataTemplate<BatchItem> ContentIdEditingTemplate =
        new((_, _) => CreateIdentityEditor("ContentId", "ContentIdError"));

    private sealed record PendingProgress(BatchItem Item, string Message, int? Percent, string Phase, string Type, bool Error);

    private static Control CreateIdentityCell(string errorFlagPath, string errorPath, string valuePath)
    {
        var cell = new Border();
        cell.Classes.Add("identity-cell");
        // The "invalid" class follows the boolean error flag, so styles can highlight the cell
        // without code.
        cell.BindClass("invalid", new ReflectionBinding(errorFlagPath), null);
        cell.Bind(ToolTip.TipProperty, new ReflectionBinding(errorPath));
        var text = new TextBlock();
        cell.Child = text;
        text.Bind(TextBlock.TextProperty, new ReflectionBinding(valuePath));
        text.VerticalAlignment = VerticalAlignment.Center;
        return cell;
    }

    private static Control CreateIdentityEditor(string valuePath, string errorPath)
    {
        var editor = new TextBox();
        // OneWay means the editor shows the current value, but typing does not write back through
        // this binding.
        editor.Bind(TextBox.TextProperty, new ReflectionBinding(valuePath) { Mode = BindingMode.OneWay });
        editor.Bind(ToolTip.TipProperty, new ReflectionBinding(errorPath));
        return editor;
    }

    private async void BrowseSources(object? sender, RoutedEventArgs e)
    {
        // Picking is refused while a run is active, so the batch cannot change mid-run.
        if (_isRunning)
        {
            return;
        }

        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = PackagerLanguage.Text(SelectedValue(ContentKind) == "pdf"
                ? "Choose PDF source files"
                : "Choose source media"),
            AllowMultiple = true,
            FileTypeFilter = [
                new FilePickerFileType(PackagerLanguage.Text("Supported source media"))
                { Patterns = SelectedValue(ContentKind) == "pdf"
                    ? ["*.pdf"]
                    : ["*.mp4", "*.mov", "*.m4v", "*.mkv", "*.webm", "*.mp3", "*.aac", "*.m4a", "*.wav", "*.flac", "*.ogg"] }]
        });
        // Numbering continues after the existing items and only advances for files actually added.
        // For example, with 3 items already present, the first new file gets 4, and skipped files
        // leave no gaps.
        int next = _items.Count + 1;
        foreach (IStorageFile file in files)
        {
            // Files with no local path, or whose path is already in the batch (ignoring case), are
            // skipped silently.
            if (!file.TryGetLocalPath().HasValue(out string path) || _items.Any(item => item.SourcePath.Equals(path, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            string name = Path.GetFileNameWithoutExtension(path);
            // PDFs are turned away even when the PDF filter was chosen, and a log line points to
            // the separate tool.
            if (Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                AppendLog("Use MISAVEX 6.0 PDF and Web Content Packager for PDF documents.");
                continue;
            }
            var item = new BatchItem
            {
                SourcePath = path,
                Title = ApplyTemplate(TitleTemplate.Text, name, next),
                IsAudioOnly = new[] { ".mp3", ".aac", ".m4a", ".wav", ".flac", ".ogg" }.Contains(Path.GetExtension(path).ToLowerInvariant())
            };
            // The prefix is picked by kind before the template is filled with the file name and
            // number, and the result is then normalized.
            item.SetGeneratedContentId(NormalizeContentId(ApplyTemplate(
                             (item.IsPdf ? "pdf-" : item.IsAudioOnly ? "audio-" : "video-") +
                              "{file_name}-{number}", name, next)));
            _items.Add(item);
            next++;
        }
        // Output folders and validation are refreshed once after the whole selection.
        UpdateOutputFolders();
        RefreshIdentityValidation(null, true);
    }

    private async Task QueueIdentityCheckAsync(BatchItem item, CancellationTokenSource pending)
    {
        // Records whether the semaphore was acquired, so the finally block releases only what this
        // call took.
        bool slotTaken = false;
        try
        {
            // The 400 ms delay debounces requests: cancelling this token ends the wait before any
            // check starts.
            await Task.Delay(400, pending.Token);
            await _identityCheckSlots.WaitAsync(pending.Token);
            slotTaken = true;
            // These conditions are checked again after waiting, because the window may have
            // closed, a run started, or the item been removed or failed local validation.
            if (_closed || _isRunning || !_items.Contains(item) || item.HasLocalIdentityError)
                return;
            await PreflightItemAsync(item, false, pending.Token, true);
        }
        catch (OperationCanceledException) when (pending.IsCancellationRequested) { }
        catch (Exception ex) { _desktopDiagnostic?.Write(ex.ToString()); }
        finally
        {
            if (slotTaken)
                _identityCheckSlots.Release();
            // Only the request still registered for this item clears its pending state, so a
            // request that was replaced leaves the newer entry alone.
            if (_identityChecks.TryGetValue(item, out CancellationTokenSource? current)
                && current == pending)
            {
                _identityChecks.Remove(item);
                item.IdentityCheckPending = false;
                if (!_closed) UpdateIdentitySummary();
            }
            // Each call disposes its own token source on exit, whether the check ran, was skipped
            // or was cancelled.
            pending.Dispose();
        }
    }
}
