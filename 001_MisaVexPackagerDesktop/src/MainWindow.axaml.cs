/*
 * Wires the main window's controls to their handlers and manages the sign-in profile shown in the
 * credential panel. `WireEvents` connects several areas: content-kind switching, PDF option
 * loading, batch grid edits, the track context menu, token reveal, and the output and log buttons.
 * Most setting changes end in `RegenerateTemplate`. Title and ContentId edits in the grid pass
 * state through `_editingIdentity`, `_committedIdentity` and `_resumeIdentityCheck` across three
 * grid events, and identity validation resumes afterwards on the UI thread. Loading, browser
 * sign-in and saving all finish in `DisplayProfile`, while the saved token is shown only on
 * request and hidden again by `_hideTokenTimer`, focus loss or deactivation.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using System.Threading;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MisaVex.Packager.Presentation;
using MisaVex.Packager.Shared;

namespace MisaVex.Packager.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Every subscription here is additive, so calling this a second time would make each handler
    /// fire twice.
    /// </summary>
    private void WireEvents()
    {
        ContentKind.SelectionChanged += (_, _) =>
        {
            // The pdf flag picks the visible settings panel and is kept in `_currentPdf`.
            var pdf = SelectedValue(ContentKind) == "pdf";
            MediaSettings.IsVisible = !pdf;
            PdfSettings.IsVisible = pdf;
            _currentPdf = pdf;
            // The encode phase is redrawn only while no batch runs, so a running job's phase
            // display is left alone; for PDF it reads "Not required".
            if (!_isRunning)
            {
                SetPhase(PhaseEncode, PhaseEncodeState, pdf ? "Not required" : "Waiting", "#EEF2F8", "#D5DEEC", "#5E6E89");
            }
            ContentKindHint.Text = pdf
                ? "PDF beta · online license required."
                : "Existing Multi-DRM video and audio workflow.";
            RegenerateTemplate();
        };
        PdfApplicationId.TextChanged += (_, _) => RegenerateTemplate();
        PdfStorageId.TextChanged += (_, _) => RegenerateTemplate();
        // Choosing a storage connection copies its id into `PdfStorageId`, whose `TextChanged`
        // handler then regenerates the template.
        PdfStorageConnections.SelectionChanged += (_, _) =>
        {
            if (PdfStorageConnections.SelectedItem is PackagerOption option)
            {
                PdfStorageId.Text = option.Value;
            }
        };
        PublishPdf.IsCheckedChanged += (_, _) => RegenerateTemplate();
        LoadPdfApplications.Click += async (_, _) =>
        {
            // Profile and server are captured before the await so that a reply arriving after
            // either changed, or after a batch started, is dropped rather than shown against the
            // wrong identity.
            var identity = (ProfileName.Text, ServerUrl.Text);
            try
            {
                var result = await RunCliUtilityAsync(new[]
                {
                    "pdf-options",
                    "--profile", Required(ProfileName.Text, "Profile name"),
                    "--server", Required(ServerUrl.Text, "Server")
                }, CancellationToken.None);
                // On a non-zero exit the utility's output text becomes the exception message,
                // which the catch below shows in `PdfApplicationMessage`.
                if (result.ExitCode != 0)
                {
                    throw new InvalidOperationException(result.Json);
                }
                var currentIdentity = (ProfileName.Text, ServerUrl.Text);
                if (currentIdentity != identity || _isRunning)
                {
                    return;
                }
                using var document = JsonDocument.Parse(result.Json);
                // Each application becomes an option whose value is its id and whose label is
                // "displayName · policyMode"; a missing property makes `GetProperty` throw and
                // ends in the catch.
                PdfApplications.ItemsSource = document.RootElement
                    .GetProperty("applications")
                    .EnumerateArray()
                    .Select(value => new PackagerOption(
                        value.GetProperty("id").GetString()!,
                        $"{value.GetProperty("displayName").GetString()} · {value.GetProperty("policyMode").GetString()}"))
                    .ToArray();
                // The list always starts with an empty-id entry for private development storage;
                // when `storageConnections` is absent that entry is the only one.
                PdfStorageConnections.ItemsSource = new[] { new PackagerOption("", "Private development storage") }
                    .Concat(document.RootElement.TryGetProperty("storageConnections", out var connections)
                        ? connections.EnumerateArray().Select(storage => new PackagerOption(
                            storage.GetProperty("id").GetString()!,
                            storage.GetProperty("displayName").GetString()!))
                        : Array.Empty<PackagerOption>())
                    .ToArray();
                PdfApplicationMessage.Text = document.RootElement.GetProperty("publicationAvailable").GetBoolean()
                    ? "Select the application and a verified cloud connection, or use private development storage."
                    : "Publication storage is unavailable. Local encryption produces an unpublished draft.";
            }
            catch (Exception ex)
            {
                // Errors follow the same identity check as results, so a stale failure never
                // overwrites the message.
                var latestIdentity = (ProfileName.Text, ServerUrl.Text);
                if (latestIdentity == identity && !_isRunning)
                {
                    PdfApplicationMessage.Text = ex.Message;
                }
            }
        };
        PdfApplications.SelectionChanged += (_, _) =>
        {
            if (PdfApplications.SelectedItem is PackagerOption option)
            {
                PdfApplicationId.Text = option.Value;
            }
        };
        // Keeps per-item subscriptions in step with the collection. A removed item is unhooked,
        // its error entry dropped and any pending identity check cancelled, while an added item is
        // hooked. After any change, identity is revalidated with no specific item.
        _items.CollectionChanged += (_, change) =>
        {
            if (change.OldItems is not null)
            {
                foreach (BatchItem removedItem in change.OldItems)
                {
                    removedItem.PropertyChanged -= IdentityPropertyChanged;
                    _identityCheckErrors.Remove(removedItem);
                    if (_identityChecks.Remove(removedItem, out var removedCheck))
                    {
                        removedCheck.Cancel();
                    }
                }
            }
            if (change.NewItems is not null)
            {
                foreach (BatchItem addedItem in change.NewItems)
                {
                    addedItem.PropertyChanged += IdentityPropertyChanged;
                }
            }
            UpdateAudioEncryptionControl();
            RefreshIdentityValidation(null, true);
        };
        // `Localized` is applied to every editor, but identity tracking only starts for text
        // editors in the Title or ContentId columns.
        BatchGrid.PreparingCellForEdit += (_, change) =>
        {
            change.EditingElement.Localized();
            if (change.Row.DataContext is not BatchItem item ||
                change.EditingElement is not TextBox ||
                change.Column.SortMemberPath is not ("Title" or "ContentId"))
            {
                return;
            }
            _editingIdentity = item;
            _committedIdentity = null;
            // A running identity check is cancelled while the cell is edited;
            // `_resumeIdentityCheck` remembers that it was running so it can restart when editing
            // ends.
            _resumeIdentityCheck = _identityChecks.TryGetValue(item, out var activeCheck);
            activeCheck?.Cancel();
        };
        BatchGrid.CellEditEnding += (_, change) =>
        {
            if (ReferenceEquals(change.Row.DataContext, _editingIdentity) &&
                change.EditAction == DataGridEditAction.Commit &&
                change.EditingElement is TextBox editor)
            {
                // Only a committed edit on the tracked row keeps its text; `CellEditEnded` then
                // assigns that text to the item.
                _committedIdentity = editor.Text ?? string.Empty;
            }
        };
        BatchGrid.CellEditEnded += (_, change) =>
        {
            if (change.Row.DataContext is not BatchItem item || !ReferenceEquals(item, _editingIdentity))
            {
                return;
            }
            // The revision is read before the assignment, so the comparison below detects whether
            // setting Title or ContentId changed `IdentityRevision`.
            var revision = item.IdentityRevision;
            // A cancelled edit skips the assignment and leaves the item unchanged.
            if (change.EditAction == DataGridEditAction.Commit && _committedIdentity is not null)
            {
                if (change.Column.SortMemberPath == "Title")
                {
                    item.Title = _committedIdentity;
                }
                else
                {
                    item.ContentId = _committedIdentity;
                }
            }
            _committedIdentity = null;
            _editingIdentity = null;
            // Revalidation is queued only if a check was interrupted or the revision moved; an
            // unchanged commit with no prior check does nothing.
            if (_resumeIdentityCheck || revision != item.IdentityRevision)
            {
                // Posting defers the work until the grid has finished ending the edit. It is
                // skipped if the window has closed or the same item has gone back into editing.
                Dispatcher.UIThread.Post(() =>
                {
                    if (_closed || ReferenceEquals(item, _editingIdentity))
                    {
                        return;
                    }
                    UpdateOutputFolders();
                    RefreshIdentityValidation(item, false);
                });
            }
        };
        // A revealed token is hidden on click, on focus loss, when the timer ticks, or when the
        // window deactivates.
        RevealKmsToken.Click += (_, _) => ToggleSavedToken();
        RevealKmsToken.LostFocus += (_, _) => HideSavedToken();
        _hideTokenTimer.Tick += (_, _) => HideSavedToken();
        Deactivated += (_, _) => HideSavedToken();
        BrowserSignIn.Click += BrowserSignIn_Click;
        BrowserSignOut.Click += BrowserSignOut_Click;
        SaveCredentials.Click += SaveCredentials_Click;
        TestCredentials.Click += TestCredentials_Click;
        AddFiles.Click += BrowseSources;
        RemoveFiles.Click += RemoveFiles_Click;
        ChooseOutput.Click += ChooseOutput_Click;
        // If the help page cannot be launched, a log line tells the user to open it manually
        // instead.
        OpenHelp.Click += async (_, _) =>
        {
            try { await Launcher.LaunchUriAsync(new Uri("https://docs.vendor.example/packaging/desktop")); }
            catch { AppendLog("Open https://docs.vendor.example/packaging/desktop in your browser for help."); }
        };
        CopyCommand.Click += CopyCommand_Click;
        OpenDiagnosticLog.Click += (_, _) =>
        {
            if (_diagnosticPath is null) return;
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_diagnosticPath) { UseShellExecute = true })?.Dispose(); }
            catch { AppendLog("Open the diagnostic log: " + _diagnosticPath); }
        };
        OpenLogsFolder.Click += (_, _) => OpenLocalPath(PackagerLocalState.LogDirectory);
        JobHistory.Click += async (_, _) => await ShowHistoryAsync();
        CopyLogs.Click += async (_, _) => await CopyLogsAsync();
        LatestOutput.Click += (_, _) => RefreshLogView(false, true);
        ExpandOutput.Click += (_, _) => SetOutputExpanded(!_outputExpanded);
        // Tunnel routing sees Escape before child controls, so collapsing the expanded output
        // takes priority, and `Handled` stops the key from going further.
        AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Escape && _outputExpanded)
            {
                SetOutputExpanded(false);
                e.Handled = true;
            }
        }, RoutingStrategies.Tunnel);
        StartBatch.Click += StartBatch_Click;
        CancelBatch.Click += CancelBatch_Click;
        // Audio encryption is switched on for every key protection except "basic".
        KeyProtection.SelectionChanged += (_, _) =>
        {
            EncryptAudio.IsChecked = SelectedValue(KeyProtection) != "basic";
            RegenerateTemplate();
        };
        foreach (var control in new[] { SourceMode, VideoCodec, EncodingPreset, RateControl, MaxFrameRate,
            AudioBitrate, SegmentDuration, PackagingProfile })
        {
            control.SelectionChanged += (_, _) => RegenerateTemplate();
        }
        foreach (var control in new[] { EncryptAudio, TierSd, TierHd, TierFullHd, TierUhd, TierUhd2,
            UploadEnabled, DrmWidevine, DrmPlayReady, DrmFairPlay, DrmWisePlay })
        {
            control.IsCheckedChanged += (_, _) => RegenerateTemplate();
        }
        // Identity checks are invalidated whenever the server or the profile name changes.
        ServerUrl.TextChanged += (_, _) =>
        {
            RegenerateTemplate();
            InvalidateProfileIdentityChecks();
        };
        ProfileName.TextChanged += (_, _) =>
        {
            UpdateProfileControls();
            RegenerateTemplate();
            InvalidateProfileIdentityChecks();
        };
        OutputPath.TextChanged += (_, _) =>
        {
            // The output root is stored trimmed and may be null when the box has no text.
            _outputRoot = OutputPath.Text?.Trim();
            UpdateOutputFolders();
        };
        // Right-clicking selects the row under the pointer, so the context menu actions target
        // that row.
        BatchGrid.ContextRequested += (_, e) =>
        {
            if (e.Source is not Visual visual)
            {
                return;
            }
            var row = visual.FindAncestorOfType<DataGridRow>();
            if (row?.DataContext is BatchItem item)
            {
                BatchGrid.SelectedItem = item;
            }
        };
        var addAudio = new MenuItem { Header = "Add audio tracks…" };
        var sourceAudio = new MenuItem { Header = "Edit original audio…" };
        var addSubtitles = new MenuItem { Header = "Add subtitle files…" };
        var removeAudio = new MenuItem { Header = "Remove added audio tracks" };
        var removeSubtitles = new MenuItem { Header = "Remove added subtitles" };
        addAudio.Click += async (_, _) => await AddTracksAsync(false);
        sourceAudio.Click += async (_, _) => await EditSourceAudioAsync();
        addSubtitles.Click += async (_, _) => await AddTracksAsync(true);
        // Removal is ignored while a batch runs and only clears the item's added tracks and
        // subtitles.
        removeAudio.Click += (_, _) => { if (!_isRunning && BatchGrid.SelectedItem is BatchItem item) item.AudioTracks.Clear(); };
        removeSubtitles.Click += (_, _) => { if (!_isRunning && BatchGrid.SelectedItem is BatchItem item) item.Subtitles.Clear(); };
        BatchGrid.ContextMenu = new ContextMenu { ItemsSource = new[] { sourceAudio, addAudio, addSubtitles, removeAudio, removeSubtitles } };
        // Re-evaluated on each opening: original audio can be edited only when idle, when the
        // source mode is not "pre-encoded", and for a non-PDF item.
        BatchGrid.ContextMenu.Opening += (_, _) => sourceAudio.IsEnabled = !_isRunning &&
            SelectedValue(SourceMode) != "pre-encoded" && BatchGrid.SelectedItem is BatchItem item && !item.IsPdf;
    }

    private void LoadDefaultProfile()
    {
        // The default server is set first, so it remains when there is no saved profile or the
        // store fails.
        ServerUrl.Text = "https://packaging.vendor.example";
        try
        {
            var profiles = PackagerCredentialProfileStore.List();
            // A profile marked default is preferred; otherwise the first listed one is used.
            var profile = profiles.FirstOrDefault(item => item.IsDefault) ?? profiles.FirstOrDefault();
            if (profile is not null)
            {
                DisplayProfile(profile);
            }
        }
        catch (Exception ex)
        {
            // The full exception goes to the diagnostic log when one exists; the user sees only
            // the message.
            _desktopDiagnostic?.Write(ex.ToString());
            CredentialMessage.Text = ex.Message;
        }
    }

    private void DisplayProfile(PackagerCredentialProfile profile)
    {
        _displayedProfile = profile;
        ProfileName.Text = profile.Name;
        ServerUrl.Text = profile.Server;
        SiteId.Text = profile.SiteId.ToString("D");
        AccessKey.Text = profile.AccessKey;
        // The token box is always emptied, so a saved token is never placed in the editable field.
        KmsToken.Text = string.Empty;
        UpdateProfileControls();
        // Browser-issued profiles show their display and environment name; saved ones show the
        // profile name.
        CredentialState.Text = profile.BrowserCredentialId is null
            ? "Saved · " + profile.Name
            : $"{profile.DisplayName} · {profile.EnvironmentName}";
        // An expiry at or before the current UTC time shows the renew prompt; for example, one an
        // hour ago counts as expired, while a future one is printed in "u" format.
        CredentialMessage.Text = profile.ExpiresAt is { } expiresAt
            ? expiresAt <= DateTimeOffset.UtcNow
                ? "Browser sign-in expired. Choose Sign in / Renew."
                : $"Browser profile filled automatically. Expires {expiresAt:u}."
            : "Enter a new KMS Token only when rotating it.";
    }

    private void ToggleSavedToken()
    {
        // A running hide timer means the token is currently shown, so a second click hides it.
        if (_hideTokenTimer.IsEnabled)
        {
            HideSavedToken();
            return;
        }
        // Revealing needs a displayed profile and a visible reveal button.
        if (_displayedProfile is not { } profile || !RevealKmsToken.IsVisible)
        {
            return;
        }
        try
        {
            // The token is read only on demand, and the started timer later hides it without user
            // action.
            var token = PackagerCredentialProfileStore.ReadKmsToken(profile);
            SavedTokenText.Text = token;
            KmsToken.IsVisible = false;
            SavedTokenDisplay.IsVisible = true;
            var hideLabel = PackagerLanguage.Text("Hide token");
            ToolTip.SetTip(RevealKmsToken, hideLabel);
            AutomationProperties.SetName(RevealKmsToken, hideLabel);
            _hideTokenTimer.Start();
        }
        catch
        {
            // Any read failure restores the hidden state before reporting.
            HideSavedToken();
            CredentialMessage.Text = "The saved token could not be read. Check the profile or sign in again.";
        }
    }

    private void HideSavedToken()
    {
        _hideTokenTimer.Stop();
        // The placeholder replaces the real text. A read-only server shows the masked display,
        // while an editable one shows the input box instead.
        SavedTokenText.Text = "●●●●●●●●";
        KmsToken.IsVisible = !ServerUrl.IsReadOnly;
        SavedTokenDisplay.IsVisible = ServerUrl.IsReadOnly;
        var showLabel = PackagerLanguage.Text("Show token");
        ToolTip.SetTip(RevealKmsToken, showLabel);
        AutomationProperties.SetName(RevealKmsToken, showLabel);
    }

    /// <summary>
    /// As an async void handler it catches every exception so none escape the event. Cancel is
    /// disabled because sign-in runs with `CancellationToken.None`.
    /// </summary>
    private async void BrowserSignIn_Click(object? sender, RoutedEventArgs e)
    {
        if (_isRunning)
        {
            return;
        }
        SetRunning(true);
        CancelBatch.IsEnabled = false;
        try
        {
            var profile = await PackagerBrowserLogin.SignInAsync(message => { CredentialMessage.Text = message; AppendLog(message); }, CancellationToken.None);
            DisplayProfile(profile);
            RegenerateTemplate();
        }
        catch (OperationCanceledException)
        {
            // An `OperationCanceledException` from sign-in is reported as a timeout.
            CredentialMessage.Text = "Sign-in timed out. Start again when ready.";
        }
        catch (Exception ex)
        {
            CredentialMessage.Text = PackagerDiagnosticLog.Summary(ex.Message);
        }
        finally
        {
            // The finally block always releases the running state and invalidates identity checks,
            // whether sign-in succeeded or failed.
            SetRunning(false);
            InvalidateProfileIdentityChecks();
        }
    }

    private async void BrowserSignOut_Click(object? sender, RoutedEventArgs e)
    {
        if (_isRunning)
        {
            return;
        }
        SetRunning(true);
        CancelBatch.IsEnabled = false;
        try
        {
            // The profile is looked up by the current name, and the fields are cleared only after
            // sign-out completes.
            await PackagerBrowserLogin.SignOutAsync(PackagerCredentialProfileStore.Get(ProfileName.Text));
            _displayedProfile = null;
            // The chained assignment blanks all four credential fields at once.
            ProfileName.Text = SiteId.Text = AccessKey.Text = KmsToken.Text = string.Empty;
            UpdateProfileControls();
            CredentialState.Text = "Signed out";
            CredentialMessage.Text = "Signed out on this computer. Sign in again to reuse your Packager integration.";
            RegenerateTemplate();
        }
        catch (Exception ex)
        {
            CredentialMessage.Text = PackagerDiagnosticLog.Summary(ex.Message);
        }
        finally
        {
            SetRunning(false);
            InvalidateProfileIdentityChecks();
        }
    }

    private void SaveCredentials_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            // `SaveProfile` may throw; on failure the state reads "Needs attention" and the
            // exception is logged.
            var profile = SaveProfile();
            DisplayProfile(profile);
            CredentialMessage.Text = "KMS Token protected by Windows Credential Manager.";
            RegenerateTemplate();
            InvalidateProfileIdentityChecks();
        }
        catch (Exception ex)
        {
            _desktopDiagnostic?.Write(ex.ToString());
            CredentialState.Text = "Needs attention";
            CredentialMessage.Text = ex.Message;
        }
    }
}
