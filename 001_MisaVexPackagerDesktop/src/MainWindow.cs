/*
 * Sets up the packager's main window: the constructor fills every option list with value-and-label
 * pairs and picks their defaults, wires events, and can load a saved profile before the command
 * template is regenerated. A dispatcher timer calls FlushProgress every 150 ms, so progress and
 * log text gathered between ticks reach the screen in batches rather than one update per event.
 * Fields hold the running process, output and diagnostic paths, and per-item identity checks.
 * Closing the window stops the timer, cancels identity checks and detaches the static
 * language-change handler.
 */
using Avalonia.Controls;
using System.Diagnostics;
using System.Collections.ObjectModel;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using MisaVex.Packager.Presentation;
using MisaVex.Packager.Shared;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using System.Security.Cryptography;
using Avalonia.Threading;
namespace MisaVex.Packager.Desktop;

/// <summary>Main desktop batch workflow for MISAVEX Multi-DRM encoder, protector, and uploader.</summary>
public sealed partial class MainWindow : Window
{
    private Process? _currentProcess;
    private string? _outputRoot;
    private bool _isRunning;
    private bool _currentUploadSeen;
    private bool _currentPdf;
    private string? _lastCliError;
    private string? _diagnosticPath;
    private PackagerDiagnosticLog _desktopDiagnostic;
    private readonly ObservableCollection<BatchItem> _items = [];
    private string _commandTemplate = string.Empty;
    /// <summary>
    /// Lock object paired with _pendingLog and _pendingProgress, the buffers the progress timer
    /// drains.
    /// </summary>
    private readonly object _progressSync = new();
    private readonly Queue<string> _pendingLog = new();
    /// <summary>
    /// At 150 ms the timer fires about six to seven times a second.
    /// </summary>
    private readonly DispatcherTimer _progressTimer = new() { Interval = TimeSpan.FromMilliseconds(150) };
    private PendingProgress? _pendingProgress;
    private string _runLogTail = string.Empty;
    private bool _outputExpanded;
    private Guid? _batchStorageId;
    /// <summary>
    /// Fifteen-second interval; the constructor never starts this timer.
    /// </summary>
    private readonly DispatcherTimer _hideTokenTimer = new() { Interval = TimeSpan.FromSeconds(15) };
    private BatchItem? _editingIdentity;
    private string? _committedIdentity;
    private bool _resumeIdentityCheck;
    /// <summary>
    /// One cancellation source per batch item, so a single item's check can be cancelled without
    /// affecting the others.
    /// </summary>
    private readonly Dictionary<BatchItem, CancellationTokenSource> _identityChecks = [];
    private readonly Dictionary<BatchItem, string> _identityCheckErrors = [];
    /// <summary>
    /// Two slots, so at most two identity checks hold the semaphore at once.
    /// </summary>
    private readonly SemaphoreSlim _identityCheckSlots = new(2);
    private readonly bool _automaticPreflightEnabled;
    private PackagerCredentialProfile? _displayedProfile;
    private int _logUpdate;
    private bool _settingDetectedIdentity;
    private bool _identityFailureShown;
    private bool _closed;
    /// <summary>
    /// Cache keyed by the pair (language, line), so the same line keeps separate entries for
    /// different languages.
    /// </summary>
    private readonly Dictionary<(string Language, string Value), string> _translatedLogLines = new();
    /// <summary>
    /// The parameterless constructor always loads the saved profile.
    /// </summary>
    public MainWindow() : this(true)
    {
    }
    public MainWindow(bool loadSavedProfile)
    {
        // A window built with false neither loads a profile nor enables automatic preflight, since
        // both follow the same flag.
        _automaticPreflightEnabled = loadSavedProfile;
        InitializeComponent();
        Title = $"MISAVEX 6.0 Multi-DRM Packager for Media · {Program.ReleaseVersion}";
        BatchGrid.ItemsSource = _items;
        UseIdentityTemplates();
        PopulateChoices();
        WireEvents();
        Closing += MainWindow_Closing;
        // The default URL is set before LoadDefaultProfile runs, so any value the profile writes
        // here replaces it.
        ServerUrl.Text = "https://packaging.example";
        if (loadSavedProfile)
            LoadDefaultProfile();
        RegenerateTemplate();
        // Reuses Program.Log when it exists; otherwise it opens a new log at a fresh path tagged
        // with the release version.
        _desktopDiagnostic = Program.Log ?? new(PackagerDiagnosticLog.NewPath(), Program.ReleaseVersion);
        _diagnosticPath = _desktopDiagnostic.Path;
        OpenDiagnosticLog.IsEnabled = true;
        AppendLog($"Logs and job history: {PackagerLocalState.LogDirectory}");
        _progressTimer.Tick += (_, _) => FlushProgress();
        _progressTimer.Start();
        // Also sets _closed, so other handlers can check whether the window has already closed.
        Closed += (_, _) =>
        {
            _closed = true;
            _progressTimer.Stop();
            CancelIdentityChecks();
        };
        // This must run after PopulateChoices, because these lists only have options once they
        // have been filled.
        foreach (var choice in new[] { ContentKind, SourceMode, VideoCodec, EncodingPreset, RateControl, MaxFrameRate, AudioBitrate, SegmentDuration, PackagingProfile, KeyProtection })
            PackagerUiLanguage.LocalizeOptions(choice);
        PackagerUiLanguage.Configure(UiLanguage, this);
        PackagerLanguage.Changed += LocalizeShellGeneratedText;
        // The event is static, so it would keep a reference to this window after closing unless
        // the handler is removed here.
        Closed += (_, _) => PackagerLanguage.Changed -= LocalizeShellGeneratedText;
    }

    /// <summary>
    /// Each option pairs a value with a display label; most lists start on their first entry.
    /// </summary>
    private void PopulateChoices()
    {
        ContentKind.ItemsSource = new[] { new PackagerOption("media", "Video / audio · Multi-DRM") };
        ContentKind.SelectedIndex = 0;
        SourceMode.ItemsSource = new[] { new PackagerOption("encode-source", "Encode one master source — Recommended"), new PackagerOption("pre-encoded", "Use pre-encoded renditions — Advanced") };
        SourceMode.SelectedIndex = 0;
        VideoCodec.ItemsSource = new[] { new PackagerOption("h264", "H.264 / AVC"), new PackagerOption("h265", "H.265 / HEVC"), new PackagerOption("av1", "AV1") };
        VideoCodec.SelectedIndex = 0;
        EncodingPreset.ItemsSource = new[] { new PackagerOption("fast", "Fast — Maximum compatibility"), new PackagerOption("balanced", "Balanced"), new PackagerOption("high-quality", "High Quality"), new PackagerOption("archival", "Archival") };
        EncodingPreset.SelectedIndex = 0;
        RateControl.ItemsSource = new[] { new PackagerOption("smart-quality-vbr", "Smart Quality VBR — Recommended"), new PackagerOption("predictable-bitrate", "Predictable Bitrate") };
        RateControl.SelectedIndex = 0;
        MaxFrameRate.ItemsSource = new[] { new PackagerOption("24", "24 fps — Maximum compatibility"), new PackagerOption("25", "25 fps — PAL sources"), new PackagerOption("30", "30 fps"), new PackagerOption("60", "60 fps — High motion") };
        MaxFrameRate.SelectedIndex = 0;
        AudioBitrate.ItemsSource = new[] { new PackagerOption("96", "AAC · 96 Kbps"), new PackagerOption("128", "AAC · 128 Kbps"), new PackagerOption("192", "AAC · 192 Kbps"), new PackagerOption("256", "AAC · 256 Kbps") };
        // Index 1 makes 128 Kbps the default, not the first entry, 96 Kbps.
        AudioBitrate.SelectedIndex = 1;
        SegmentDuration.ItemsSource = new[] { new PackagerOption("6", "6 seconds — Recommended · fewer objects"), new PackagerOption("4", "4 seconds — Faster ABR switching") };
        SegmentDuration.SelectedIndex = 0;
        PackagingProfile.ItemsSource = new[] { new PackagerOption("maximum-compatibility", "Maximum Compatibility — Recommended"), new PackagerOption("modern-multi-drm", "Modern Multi-DRM") };
        PackagingProfile.SelectedIndex = 0;
        KeyProtection.ItemsSource = new[] { new PackagerOption("shaka-standard", "Multi-Key Protection(Shaka standard) — Recommended"), new PackagerOption("basic", "Single Video Key Protection") };
        KeyProtection.SelectedIndex = 0;
    }
}
