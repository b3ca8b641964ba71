/*
 * Drives the main packaging window. It saves and tests a credential profile, collects source files
 * with their extra audio and subtitle tracks, picks the output root, and turns the form's settings
 * into a command template and a copyable CLI line. The handlers share the _items batch list, the
 * _outputRoot folder and the _commandTemplate string. RegenerateTemplate rewrites the template
 * when the content kind or the credentials change. CopyCommand_Click needs both a batch item and
 * an output root before it builds arguments. Several handlers return early while _isRunning is
 * set, so a running batch is left untouched.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using MisaVex.Packager.Presentation;
using MisaVex.Packager.Shared;

namespace MisaVex.Packager.Desktop;

public sealed partial class MainWindow : Window
{
  /// <summary>
  /// Returns the profile to use for the current form, either an existing one reused as-is or a
  /// newly stored one that becomes the default. Every rejection is an InvalidOperationException
  /// whose message the caller shows to the user.
  /// </summary>
  private PackagerCredentialProfile SaveProfile()
  {
    var name = Required(ProfileName.Text, "Profile name");
    // Guid.Empty is rejected as well as unparsable text, so an all-zero Site ID never reaches the
    // store.
    if (!Guid.TryParse(SiteId.Text, out var siteId) || siteId == Guid.Empty)
      throw new InvalidOperationException("Enter a valid Site ID UUID.");
    // Profile names are matched case-insensitively, so "production" finds a stored "Production".
    var existing = PackagerCredentialProfileStore.List()
      .FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
    if (existing is not null)
    {
      // An existing profile is reused only when Site ID, server and access key match exactly and
      // no new token was typed. The server check here is case-sensitive, so a differently cased
      // URL also refuses reuse.
      if (existing.SiteId != siteId || existing.Server != ServerUrl.Text
        || existing.AccessKey != AccessKey.Text || !string.IsNullOrWhiteSpace(KmsToken.Text))
        throw new InvalidOperationException("Use browser sign-in to change this account or environment, or choose a new name for a manual profile.");
      return existing;
    }
    // A new profile normally takes the token typed into the box, trimmed.
    var token = KmsToken.Text?.Trim();
    if (string.IsNullOrWhiteSpace(token))
    {
      // With no typed token, the token is borrowed from the profile named AccountProfileName for
      // the same Site ID and server, with the server compared case-insensitively. If that profile
      // is missing, the save stops and asks for a token.
      var source = PackagerCredentialProfileStore.List()
        .FirstOrDefault(p => string.Equals(p.Name, AccountProfileName, StringComparison.OrdinalIgnoreCase)
          && p.SiteId == siteId && string.Equals(p.Server, ServerUrl.Text, StringComparison.OrdinalIgnoreCase));
      if (source is null)
        throw new InvalidOperationException("Enter the Packager KMS Token for this new profile.");
      token = PackagerCredentialProfileStore.ReadKmsToken(source);
    }
    try
    {
      // Server and access key are checked as required only here, after the token has been
      // resolved, and the saved profile is made the default.
      return PackagerCredentialProfileStore.Save(name, Required(ServerUrl.Text, "Server"), siteId,
        Required(AccessKey.Text, "Packager Access Key"), token, makeDefault: true);
    }
    finally
    {
      token = string.Empty;
    }
  }


  private async void TestCredentials_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
  {
    try
    {
      // Saving comes first, so the CLI test below runs against the stored profile by name and not
      // against unsaved text in the form.
      var profile = SaveProfile();
      // The token box is emptied once the profile holds the token, so a later SaveProfile with the
      // same name does not treat leftover text as a changed token.
      KmsToken.Text = string.Empty;
      InvalidateProfileIdentityChecks();
      CredentialState.Text = "Testing…";
      CredentialMessage.Text = string.Empty;
      // The test is delegated to the CLI's credentials test command. A non-zero exit code becomes
      // an exception carrying the CLI's error text, so success and failure share one display path.
      var (code, error) = await RunCliUtilityAsync(
        ["credentials", "test", "--profile", profile.Name, "--server", profile.Server, "--progress-format", "ndjson"]);
      if (code != 0) throw new InvalidOperationException(error);
      CredentialState.Text = "Connected";
      CredentialMessage.Text = "Profile authenticated successfully.";
      // The template is rebuilt only after a successful test, so it picks up the tested server and
      // profile name.
      RegenerateTemplate();
    }
    catch (Exception exception)
    {
      // The full exception goes to the diagnostic log, while the user sees only its message.
      _desktopDiagnostic?.Write(exception.ToString());
      CredentialState.Text = "Connection failed";
      CredentialMessage.Text = exception.Message;
    }
  }

  private async void AddFiles_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
  {
    // The first picker only decides the content kind. If any chosen file is a PDF, the batch
    // switches to PDF, and the files picked here are not added.
    var pdf = (await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
    {
      Title = "Add MISAVEX packages",
      AllowMultiple = true,
      FileTypeFilter =
      [
        new FilePickerFileType("Video and PDF files")
        {
          Patterns = ["*.mp4", "*.mov", "*.mkv", "*.m4v", "*.webm", "*.avi", "*.mxf", "*.ts", "*.pdf"]
        }
      ]
    })).Any(f => f.TryGetLocalPath() is { } path && MediaFileValidator.IsPdf(path));
    // When the detected kind differs from the combo, the combo is switched, and pdf is passed
    // explicitly so the template follows the new kind.
    if (SelectedValue(ContentKind) != (pdf ? "pdf" : "video"))
    {
      ContentKind.SelectedIndex = pdf ? 1 : 0;
      RegenerateTemplate(pdf);
    }
    else RegenerateTemplate();
    // The second picker is limited to the detected kind, and only its files are added to the
    // batch.
    var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
    {
      Title = PackagerUiLanguage.Text(pdf ? "Add PDF files" : "Add video files"),
      AllowMultiple = true,
      FileTypeFilter = [new FilePickerFileType(pdf ? PackagerUiLanguage.Text("PDF") : PackagerUiLanguage.Text("Video")) {
        Patterns = pdf ? ["*.pdf"] : ["*.mp4", "*.mov", "*.mkv", "*.m4v", "*.webm", "*.avi", "*.mxf", "*.ts"]
      }]
    });
    // Paths already in the batch are skipped, compared case-insensitively, and entries without a
    // local path are dropped.
    foreach (var path in files.Select(f => f.TryGetLocalPath()).Where(p => p is not null && !_items.Any(i => i.SourcePath.Equals(p, StringComparison.OrdinalIgnoreCase))))
    {
      var item = new BatchItem { SourcePath = path! };
      if (pdf)
      {
        // PDF items are prepared with the production options from EncodingOptionsDialog. A file
        // that fails preparation is logged with item.Problem and is not added.
        var options = EncodingOptionsDialog.ForPdf("Production");
        if (await item.PrepareContentAsync(SelectedValue(ContentKind), SelectedValue(SourceMode), options))
          _items.Add(item);
        else AppendLog(FilePathLabels.FileUnavailable(path!) + ": " + item.Problem);
      }
      else
      {
        try
        {
          // Video items skip metadata here, and an exception from preparation is logged instead of
          // ending the loop, so one bad file does not stop the rest.
          if (!await item.PrepareContentAsync(SelectedValue(ContentKind), SelectedValue(SourceMode),
            options: null, includeMetadata: false))
            AppendLog(FilePathLabels.FileUnavailable(path!) + ": " + item.Problem);
          else
            _items.Add(item);
        }
        catch (Exception exception) { AppendLog(FilePathLabels.FileUnavailable(path!) + ": " + exception.Message); }
      }
    }
    // When the batch holds exactly one item after adding, it is selected so the track and command
    // actions have a target.
    if (_items.Count == 1)
      BatchGrid.SelectedIndex = 0;
  }

  private void RemoveFiles_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
  {
    if (_isRunning) return;
    // The selection is copied with ToArray before removing, because each removal changes
    // BatchGrid.SelectedItems while it is being enumerated.
    foreach (var item in BatchGrid.SelectedItems?.Cast<BatchItem>().ToArray() ?? [])
      _items.Remove(item);
  }

  private async Task EditSourceAudioAsync()
  {
    // This applies only to a selected video item while nothing is running.
    if (_isRunning || BatchGrid.SelectedItem is not BatchItem item || item.IsPdf) return;
    var name = new TextBox { Name = "OriginalAudioName", Text = item.SourceAudioName };
    var language = new TrackLanguagePicker { Name = "OriginalAudioLanguage", Value = item.SourceAudioLanguage };
    AutomationProperties.SetName(name, PackagerLanguage.Text("Track name"));
    AutomationProperties.SetName(language, PackagerLanguage.Text("Language"));
    var message = new TextBlock
    {
      Text = "Use the original soundtrack language, or und if it is unknown. Added audio tracks are kept separately.",
      TextWrapping = TextWrapping.Wrap
    };
    var dialog = new Window
    {
      Name = "OriginalAudioDialog",
      Title = "Original audio",
      Width = 560,
      SizeToContent = SizeToContent.Height,
      WindowStartupLocation = WindowStartupLocation.CenterOwner
    };
    var save = new Button { Name = "SaveOriginalAudio", Content = "Save" };
    var cancel = new Button { Content = "Cancel" };
    save.Click += (_, _) =>
    {
      // A throwaway BatchItem carries the edited values through ValidateSourceAudio. The real item
      // changes only when validation passes; otherwise the error replaces the hint text and the
      // dialog stays open.
      var validation = new BatchItem
      {
        SourcePath = item.SourcePath,
        SourceAudioName = name.Text?.Trim() ?? "",
        SourceAudioLanguage = language.Value.Trim()
      };
      try { validation.ValidateSourceAudio(); }
      catch (InvalidOperationException exception) { message.Text = exception.Message; return; }
      item.SourceAudioName = validation.SourceAudioName;
      item.SourceAudioLanguage = validation.SourceAudioLanguage;
      dialog.Close();
    };
    cancel.Click += (_, _) => dialog.Close();
    dialog.Content = new Border
    {
      Background = Brush.Parse("#F5F7FC"),
      Padding = new Avalonia.Thickness(20),
      Child = new StackPanel
      {
        Spacing = 10,
        Children =
        {
          message,
          new TextBlock { Text = "Track name" }, name,
          new TextBlock { Text = "Language" }, language,
          new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 10, Children = { save, cancel } }
        }
      }
    };
    await dialog.Localized().ShowDialog(this);
  }

  /// <summary>The main grid's row-edit preflight that the last track dialog attached.</summary>
  private EventHandler<DataGridRowEditEndedEventArgs>? _preflightEditedRow;

  private async Task AddTracksAsync(bool subtitles)
  {
    // The PDF check comes before the _isRunning check, so selecting a PDF always logs why tracks
    // cannot be added.
    if (BatchGrid.SelectedItem is BatchItem { IsPdf: true })
    {
      AppendLog("PDF files do not have audio or subtitle tracks.");
      return;
    }
    if (_isRunning || BatchGrid.SelectedItem is not BatchItem item) return;
    var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
    {
      Title = PackagerLanguage.Text(subtitles ? "Add subtitle files" : "Add audio tracks"),
      AllowMultiple = true,
      FileTypeFilter = [new FilePickerFileType(PackagerLanguage.Text(subtitles ? "Subtitles" : "Audio")) {
        Patterns = subtitles ? ["*.vtt"] : ["*.m4a", "*.aac", "*.mp3", "*.wav", "*.flac", "*.ogg", "*.mp4"]
      }]
    });
    // Subtitles and audio go to separate collections on the item, and duplicate checks are made
    // only against the collection being added to.
    var target = subtitles ? item.Subtitles : item.AudioTracks;
    // Each new track starts with its file name without extension as its name; for example,
    // C:\media\dub-fr.m4a is named dub-fr.
    var tracks = files.Select(f => f.TryGetLocalPath()).Where(p => p is not null && !target.Any(t => t.Path.Equals(p, StringComparison.OrdinalIgnoreCase)))
      .Select(p => new BatchTrack { Path = p!, Name = Path.GetFileNameWithoutExtension(p!) }).ToArray();
    if (tracks.Length == 0) return;
    // Tracks are added only when the details dialog returns true, so cancelling adds none of them.
    if (await EditTrackDetailsAsync(tracks, subtitles))
      foreach (var track in tracks) target.Add(track);
  }

  /// <summary>
  /// Shows the given tracks for naming and language choice, edits them in place through bindings,
  /// and returns true only when every track passes validation and the user confirms.
  /// </summary>
  private async Task<bool> EditTrackDetailsAsync(BatchTrack[] tracks, bool subtitles)
  {
    var grid = new DataGrid
    {
      Name = "AddedTracksGrid",
      ItemsSource = tracks,
      AutoGenerateColumns = false,
      MinHeight = 180
    };
    grid.Columns.Add(new DataGridTextColumn { Header = "File", Binding = new Avalonia.Data.Binding(nameof(BatchTrack.FileName)), IsReadOnly = true, Width = new DataGridLength(2, DataGridLengthUnitType.Star) });
    grid.Columns.Add(new DataGridTextColumn { Header = "Track name", Binding = new Avalonia.Data.Binding(nameof(BatchTrack.Name)), Width = new DataGridLength(2, DataGridLengthUnitType.Star) });
    grid.Columns.Add(new DataGridTemplateColumn
    {
      Header = "Language",
      Width = new DataGridLength(2, DataGridLengthUnitType.Star),
      CellTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<BatchTrack>((track, _) => new TrackLanguagePicker
      {
        Margin = new Avalonia.Thickness(4),
        MinWidth = 200,
        [!TrackLanguagePicker.ValueProperty] = new Avalonia.Data.Binding(nameof(BatchTrack.Language)) { Source = track, Mode = Avalonia.Data.BindingMode.TwoWay }
      })
    });
    var dialog = new Window
    {
      Name = "TrackDetailsDialog",
      Title = subtitles ? "Subtitle files" : "Audio tracks",
      Width = 920,
      Height = 440,
      WindowStartupLocation = WindowStartupLocation.CenterOwner
    };
    var confirm = new Button { Name = "AddTracks", Content = "Add tracks" };
    var cancelButton = new Button { Content = "Cancel" };
    var message = new TextBlock
    {
      Text = "Choose a language from the list, or select Custom to enter a language tag. Use und when the language is unknown.",
      TextWrapping = TextWrapping.Wrap
    };
    confirm.Click += (_, _) =>
    {
      // CommitEdit pushes any cell still being edited into the tracks before they are checked.
      grid.CommitEdit();
      foreach (var track in tracks) track.Language = track.Language.Trim();
      // A name must be non-blank, at most 160 characters and free of colons. The language must be
      // 2–8 letters followed by optional hyphenated 1–8 character subtags, so "en", "und" and
      // "pt-BR" pass while "e" and "en_US" fail.
      if (tracks.Any(t => string.IsNullOrWhiteSpace(t.Name) || t.Name.Length > 160 || t.Name.Contains(':') || !Regex.IsMatch(t.Language, "^[A-Za-z]{2,8}(?:-[A-Za-z0-9]{1,8})*$")))
      { message.Text = "Enter a track name without colons and a valid language tag for every file."; return; }
      dialog.Close(true);
    };
    // After a row of the main batch grid finishes editing, and while no batch is running, the
    // edited item is preflighted again. The handler an earlier dialog attached is removed first,
    // so the grid keeps a single one.
    EventHandler<DataGridRowEditEndedEventArgs> preflightEditedRow = async (_, args) =>
    {
      if (!_isRunning && args.Row.DataContext is BatchItem edited)
        await PreflightItemAsync(edited, false, default, false);
    };
    BatchGrid.RowEditEnded -= _preflightEditedRow;
    BatchGrid.RowEditEnded += _preflightEditedRow = preflightEditedRow;
    cancelButton.Click += (_, _) => dialog.Close(false);
    dialog.Content = new Border
    {
      Background = Brush.Parse("#F5F7FC"),
      Padding = new Avalonia.Thickness(16),
      Child = new StackPanel
      {
        Spacing = 12,
        Children =
        {
          message,
          grid,
          new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 10, Children = { confirm, cancelButton } }
        }
      }
    };
    // The dialog result becomes the method's result: true from confirm, false from Cancel.
    return await dialog.Localized().ShowDialog<bool>(this);
  }

  private async void ChooseOutput_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
  {
    if (_isRunning) return;
    var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
    {
      Title = PackagerLanguage.Text("Choose protected-output root"),
      AllowMultiple = false
    });
    // The handler continues only when a folder was picked and it has a local path.
    if (folders.Count == 0 || !folders[0].TryGetLocalPath().HasValue(out var root)) return;
    _outputRoot = root;
    OutputPath.Text = root;
    // Items already marked Ready are preflighted again, because their output location depends on
    // the new root.
    UpdateOutputFolders();
    foreach (var readyItem in _items.Where(item => item.Status == "Ready"))
      await PreflightItemAsync(readyItem, false, default, false);
  }

  /// <summary>
  /// pdfOverride lets a caller set the kind before the combo's selection is read, as AddFiles_Click
  /// does right after switching it.
  /// </summary>
  private void RegenerateTemplate(bool? pdfOverride = null)
  {
    // For PDF the whole template comes from PdfDesktopTemplate, and the video options below are
    // skipped.
    if (pdfOverride ?? SelectedValue(ContentKind) == "pdf")
    {
      _commandTemplate = PdfDesktopTemplate.Build(
        ServerUrl.Text?.Trim() ?? "https://packaging.example",
        ProfileName.Text?.Trim() ?? "Production",
        PdfApplicationId.Text?.Trim() ?? "",
        PublishPdf.IsChecked == true,
        PdfStorageId.Text?.Trim());
      return;
    }
    var tiers = new List<string>();
    if (TierSd.IsChecked == true) tiers.Add("sd");
    if (TierHd.IsChecked == true) tiers.Add("hd");
    if (TierFullHd.IsChecked == true) tiers.Add("full-hd");
    if (TierUhd.IsChecked == true) tiers.Add("uhd");
    if (TierUhd2.IsChecked == true) tiers.Add("uhd2");
    // If no tier is checked, the ladder falls back to hd; ticking SD and UHD gives "sd,uhd".
    if (tiers.Count == 0) tiers.Add("hd");
    var drm = new List<string>();
    if (DrmWidevine.IsChecked == true) drm.Add("widevine");
    if (DrmPlayReady.IsChecked == true) drm.Add("playready");
    if (DrmFairPlay.IsChecked == true) drm.Add("fairplay");
    if (DrmWisePlay.IsChecked == true) drm.Add("wiseplay");
    var preEncoded = SelectedValue(SourceMode) == "pre-encoded";
    // Pre-encoded sources are passed with --input_file and all others with --input_source.
    var source = preEncoded ? "--input_file" : "--input_source";
    var upload = UploadEnabled.IsChecked == true ? "--upload true" : "--no-upload";
    var encryptAudio = EncryptAudio.IsChecked == true ? "--encrypt_audio" : "--skip_audio_encryption";
    // Placeholders such as {content_id}, {title}, {input}, {app} and {output} stay literal in the
    // template. The doubled braces in the interpolated input line produce a single {input}.
    var lines = new List<string>
    {
      "package",
      $"--server \"{ServerUrl.Text?.Trim() ?? "https://packaging.example"}\"",
      $"--profile \"{ProfileName.Text?.Trim() ?? "Production"}\"",
      "--content_id \"{content_id}\"",
      "--content_title \"{title}\"",
      $"--packaging_profile {SelectedValue(PackagingProfile)}",
      $"--key_protection {SelectedValue(KeyProtection)}",
      $"--drm_systems {string.Join(',', drm)}",
      $"{source} \"{{input}}\"",
      encryptAudio,
      $"--segment_duration {SelectedInt(SegmentDuration, 6)}",
      "--fragment_duration 2",
      "--max_sd_height 480",
      "--max_hd_height 720",
      "--max_full_hd_height 1080",
      "--max_uhd1_height 2160",
      "--mpd_filename manifest.mpd",
      "--m3u8_filename master.m3u8",
      "--generate_tracktype_manifests",
      upload,
      "--ffprobe \"{app}\\ffprobe.exe\"",
      "--shaka \"{app}\\packager-win-x64.exe\"",
      "--progress-format ndjson",
      "--listen-for-cancel",
      "-o \"{output}\""
    };
    // Transcoding options are added only for sources that still need encoding.
    if (!preEncoded)
    {
      var transcodeOptions = new[]
      {
        $"--encoding_ladder {string.Join(',', tiers)}", $"--video_codec {SelectedValue(VideoCodec)}",
        $"--audio_bitrate_kbps {SelectedInt(AudioBitrate, 128)}", $"--encoding_preset {SelectedValue(EncodingPreset)}",
        $"--rate_control {SelectedValue(RateControl)}", $"--max_frame_rate {SelectedInt(MaxFrameRate, 24)}"
      };
      // They are inserted just before the audio-encryption line, so they follow the input
      // argument.
      lines.InsertRange(lines.IndexOf(encryptAudio), transcodeOptions);
    }
    // The ffmpeg path is always placed immediately before the ffprobe line, whatever the source
    // mode.
    lines.Insert(lines.IndexOf("--ffprobe \"{app}\\ffprobe.exe\""), "--ffmpeg \"{app}\\ffmpeg.exe\"");
    _commandTemplate = string.Join(Environment.NewLine, lines);
  }

  private async void CopyCommand_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
  {
    // The selected item is used, or the first batch item when nothing is selected.
    var item = BatchGrid.SelectedItem as BatchItem ?? _items.FirstOrDefault();
    if (item is null) { AppendLog("Add and select a source file before copying a command."); return; }
    if (string.IsNullOrWhiteSpace(_outputRoot))
    { AppendLog("Choose an output folder before copying a command."); return; }
    try
    {
      // Output folders are refreshed first, so the arguments use the current output root.
      UpdateOutputFolders();
      var arguments = BuildArguments(item);
      // Each argument is quoted for PowerShell, and the CLI is invoked from the current directory.
      // The message below calls the command secret-free because it names the profile and not the
      // token.
      var command = ".\\misavex-packager-cli.exe " + string.Join(' ', arguments.Select(PowerShellQuote));
      var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
      if (clipboard is not null) await clipboard.SetTextAsync(command);
      AppendLog("Copied the selected secret-free CLI command.");
    }
    catch (Exception exception)
    { _desktopDiagnostic?.Write(exception.ToString()); AppendLog(exception.Message); }
  }
}
