/*
 * Desktop tests: the real main window under Avalonia's headless platform, driven through its own
 * buttons and boxes against the platform stand-in. Each test gets a private home folder (saved
 * profiles, UI language); the CLI the window starts is the one beside the test assembly. File and
 * folder pickers answer with the paths a test queues.
 */
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using MisaVex.Packager.Desktop;
using MisaVex.Packager.Shared;

namespace MisaVexPackager.Tests;

/// <summary>The desktop app on the headless platform, with pickers that return queued paths.</summary>
public static class DesktopTestApp
{
    /// <summary>
    /// Builds the real App on Avalonia's headless platform and registers QueuedPicker as the
    /// storage-provider factory. Every file or folder picker the window opens is then answered from
    /// QueuedPicker.Picks, with no dialog shown.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions())
        .With<IStorageProviderFactory>(new QueuedPicker());
}

/// <summary>
/// Answers each file or folder picker with the next queued set of paths. Avalonia's storage
/// interfaces are not for implementing in user code, so the picker and its items are proxies.
/// </summary>
public sealed class QueuedPicker : IStorageProviderFactory
{
    /// <summary>
    /// This queue is shared by all tests and Ui clears it before each one. Each picker call
    /// dequeues one array, so a test must enqueue one set of paths before each click that opens a
    /// picker. Without that, Dequeue throws on the empty queue.
    /// </summary>
    public static readonly Queue<string[]> Picks = new();

    /// <summary>
    /// Each call is answered by the member's name. The two capability getters report true, and each
    /// open call turns the next queued array into proxied files or folders. Any other member throws
    /// NotSupportedException, so an unexpected call by the window fails the test with the member's
    /// name. Example: enqueuing two paths and then clicking AddFiles yields two files from a single
    /// pick.
    /// </summary>
    public IStorageProvider CreateProvider(TopLevel topLevel) => Proxy<IStorageProvider>((method, _) => method.Name switch
    {
        "get_CanOpen" or "get_CanPickFolder" => true,
        "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<IStorageFile>>(Picks.Dequeue().Select(Item<IStorageFile>).ToArray()),
        "OpenFolderPickerAsync" => Task.FromResult<IReadOnlyList<IStorageFolder>>(Picks.Dequeue().Select(Item<IStorageFolder>).ToArray()),
        _ => throw new NotSupportedException(method.Name)
    });

    /// <summary>
    /// An item answers only its path, as a Uri, and its file name taken from that path. Dispose
    /// returns null, which suits a void method. Every other member throws NotSupportedException.
    /// </summary>
    private static T Item<T>(string path) where T : class => Proxy<T>((method, _) => method.Name switch
    {
        "get_Path" => new Uri(path),
        "get_Name" => Path.GetFileName(path),
        "Dispose" => null,
        _ => throw new NotSupportedException(method.Name)
    });

    /// <summary>
    /// DispatchProxy.Create makes a runtime type that derives from Answering and implements T. The
    /// cast through object reaches that base, so the answer is stored before the proxy is handed
    /// out.
    /// </summary>
    private static T Proxy<T>(Func<System.Reflection.MethodInfo, object?[]?, object?> answer) where T : class
    {
        var proxy = System.Reflection.DispatchProxy.Create<T, Answering>();
        ((Answering)(object)proxy).Answer = answer;
        return proxy;
    }

    public class Answering : System.Reflection.DispatchProxy
    {
        /// <summary>
        /// Proxy sets this right after creation. Every interface call on the proxy arrives in
        /// Invoke and is passed here with its MethodInfo and arguments.
        /// </summary>
        public Func<System.Reflection.MethodInfo, object?[]?, object?> Answer = null!;
        protected override object? Invoke(System.Reflection.MethodInfo? method, object?[]? args) => Answer(method!, args);
    }
}

/// <summary>
/// Tests in the same xUnit collection share one PlatformServer fixture and do not run in parallel
/// with one another. That matters here because Ui changes process-wide environment variables and
/// the static pick queue.
/// </summary>
[Collection("platform")]
public sealed class DesktopTests(PlatformServer server)
{
    /// <summary>
    /// One headless session is started for the whole assembly. Ui dispatches every test body onto
    /// its UI thread.
    /// </summary>
    private static readonly HeadlessUnitTestSession Session =
        HeadlessUnitTestSession.StartNew(typeof(DesktopTestApp), AvaloniaTestIsolationLevel.PerAssembly);

    /// <summary>Runs a test on the UI thread with a private home folder, pointed at the stand-in.</summary>
    private async Task Ui(Func<Task> test)
    {
        // Captures the three variables before they are overwritten, so the finally block can
        // restore them. A variable that was unset is recorded as null.
        var saved = new[] { "HOME", "XDG_CONFIG_HOME", "MISAVEX_PACKAGER_SERVER" }.ToDictionary(name => name, Environment.GetEnvironmentVariable);
        // A new folder as HOME gives each test its own saved profiles and language preference.
        // XDG_CONFIG_HOME is cleared so that HOME is the only one of the two that is set.
        Environment.SetEnvironmentVariable("HOME", Paths.NewFolder());
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        // Sends the window, and the CLI it starts, to the fixture server at its URL.
        Environment.SetEnvironmentVariable("MISAVEX_PACKAGER_SERVER", server.Url);
        // Drops picks that an earlier test queued but never used.
        QueuedPicker.Picks.Clear();
        try { await Run(); }
        finally
        {
            // Runs even when the test throws. Setting null removes a variable that was originally
            // absent.
            foreach (var (name, value) in saved) Environment.SetEnvironmentVariable(name, value);
        }

        // Session.Dispatch runs the body on the headless UI thread and awaits it. The returned
        // true only gives the delegate the result type that Dispatch expects.
        Task Run() => Session.Dispatch(async () =>
        {
            try { await test(); }
            finally
            {
                // Windows are closed and the language is reset inside the dispatched body, so the
                // next test starts with no open windows and in English. The window list and the
                // current language outlive a single test.
                foreach (var window in OpenWindows)
                    window.Close();
                OpenWindows.Clear();
                if (PackagerLanguage.Current != PackagerLanguage.English) PackagerLanguage.Select(PackagerLanguage.English);
            }
            return true;
        }, CancellationToken.None);
    }

    /// <summary>
    /// Holds every window opened through Open. Ui closes them after each test, and Until reads
    /// their RunLog text when it times out.
    /// </summary>
    private static readonly List<Window> OpenWindows = [];

    /// <summary>
    /// Passes loadSavedProfile to the MainWindow constructor and shows the window. It then drains
    /// the dispatcher, so the window's queued startup work has run before the test inspects it.
    /// </summary>
    private static MainWindow Open(bool loadSavedProfile = true)
    {
        var window = new MainWindow(loadSavedProfile);
        window.Show();
        OpenWindows.Add(window);
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    /// <summary>
    /// Walks the logical tree and returns the first control of type T with that name. First throws
    /// when there is none.
    /// </summary>
    private static T Find<T>(Window window, string name) where T : Control
        => Avalonia.LogicalTree.LogicalExtensions.GetLogicalDescendants(window).OfType<T>().First(control => control.Name == name);
    /// <summary>
    /// Reads the text of a TextBox or a TextBlock with this name, treating null as empty. Any other
    /// control type throws with its type name.
    /// </summary>
    private static string Text(Window window, string name) => Find<Control>(window, name) switch
    {
        TextBox box => box.Text ?? "",
        TextBlock block => block.Text ?? "",
        var other => throw new InvalidOperationException(other?.GetType().Name)
    };
    /// <summary>
    /// Sets Text directly rather than typing keystrokes. RunJobs then lets bindings and change
    /// handlers run before the next step.
    /// </summary>
    private static void Type(Window window, string name, string text)
    {
        Find<TextBox>(window, name).Text = text;
        Dispatcher.UIThread.RunJobs();
    }
    /// <summary>
    /// Raises the routed Click event on the button directly, with no pointer input. Async work
    /// started by the handler still needs Until to finish.
    /// </summary>
    private static void Click(Window window, string name) => Find<Button>(window, name).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>Lets the UI run until the condition holds.</summary>
    private static async Task Until(Func<bool> condition, int seconds = 60)
    {
        // Polls every 50 ms and runs dispatcher jobs between checks, so async UI work keeps
        // moving. The default 60 seconds allows about 1200 polls. On timeout the message joins the
        // RunLog text of every open window, with " | " between them.
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end)
                throw new TimeoutException("The desktop did not reach the expected state. Output: " + string.Join(" | ", OpenWindows.Select(window => Text(window, "RunLog"))));
            await Task.Delay(50);
            Dispatcher.UIThread.RunJobs();
        }
    }

    /// <summary>
    /// Takes a snapshot of the grid's rows. Later additions do not change the returned array; that
    /// is why AddSources compares lengths before and after a pick.
    /// </summary>
    private static BatchItem[] Items(Window window) => ((IEnumerable<BatchItem>)Find<DataGrid>(window, "BatchGrid").ItemsSource!).ToArray();

    /// <summary>
    /// Reads the text that the window last placed on its top level's clipboard.
    /// </summary>
    private static Task<string?> Clipboard(Window window) => TopLevel.GetTopLevel(window)!.Clipboard!.TryGetTextAsync();

    [Fact]
    public Task WindowOpensWithFilledListsLogsLineAndSavedDefaultProfile() => Ui(async () =>
    {
        // The profile is saved before Open, so the window finds it when it loads saved profiles at
        // startup.
        PackagerCredentialProfileStore.Save("studio", server.Url, PlatformServer.SiteId, PlatformServer.AccessKey, PlatformServer.KmsToken, true);
        var window = Open();
        // Every listed combo box must already have a selection right after the window opens.
        foreach (var list in new[] { "UiLanguage", "SourceMode", "VideoCodec", "EncodingPreset", "RateControl", "MaxFrameRate", "AudioBitrate", "SegmentDuration", "PackagingProfile", "KeyProtection" })
            Assert.NotNull(Find<ComboBox>(window, list).SelectedItem);
        Assert.Equal("studio", Text(window, "ProfileName"));
        Assert.Equal(server.Url, Text(window, "ServerUrl"));
        Assert.Equal("Saved · studio", Text(window, "CredentialState"));
        // The log-folder line is written asynchronously, so the test waits for it instead of
        // asserting at once.
        await Until(() => Text(window, "RunLog").Contains("Logs and job history: " + PackagerLocalState.LogDirectory));
    });

    [Fact]
    public Task BrowserSignInRevealTestAndSignOut() => Ui(async () =>
    {
        var window = Open();
        Click(window, "BrowserSignIn");
        var address = "";
        // The lambda assigns the latest match to address, so the sign-in URL read from the log is
        // still available after Until returns.
        await Until(() => (address = Regex.Match(Text(window, "RunLog"), @"http://\S+/sign-in/\S+").Value).Length > 0);
        // A plain GET on that URL completes sign-in, after which the window switches to the
        // signed-in state.
        using (var browser = new HttpClient())
            (await browser.GetAsync(address)).EnsureSuccessStatusCode();
        await Until(() => Text(window, "CredentialState") == "Local user · Local stand-in");
        Assert.True(Find<Button>(window, "BrowserSignOut").IsEnabled);
        Assert.True(Find<TextBox>(window, "ServerUrl").IsReadOnly);

        // The token is shown only while focus stays where it was. Moving focus to ProfileName
        // masks it again as eight dots.
        Find<Button>(window, "RevealKmsToken").Focus();
        Click(window, "RevealKmsToken");
        Assert.Equal(PlatformServer.KmsToken, Text(window, "SavedTokenText"));
        Find<TextBox>(window, "ProfileName").Focus();
        Assert.Equal("●●●●●●●●", Text(window, "SavedTokenText"));

        Click(window, "TestCredentials");
        await Until(() => Text(window, "CredentialState") == "Connected");

        Click(window, "BrowserSignOut");
        await Until(() => Text(window, "CredentialState") == "Signed out");
        // Signing out leaves the store with no saved profiles.
        Assert.Empty(PackagerCredentialProfileStore.List());
    });

    [Fact]
    public Task ManualProfileRefusesBadFieldsAndTestReportsTheServersRefusal() => Ui(async () =>
    {
        var window = Open();
        Type(window, "ProfileName", "manual");
        Type(window, "ServerUrl", server.Url);
        Type(window, "SiteId", "not-a-uuid");
        Type(window, "AccessKey", PlatformServer.AccessKey);
        Type(window, "KmsToken", "wrong-token");
        Click(window, "SaveCredentials");
        // The bad Site ID is the first thing reported. After it is fixed, an access key of a
        // single space is refused as if it were empty.
        Assert.Equal("Needs attention", Text(window, "CredentialState"));
        Assert.Equal("Enter a valid Site ID UUID.", Text(window, "CredentialMessage"));
        Type(window, "SiteId", PlatformServer.SiteId.ToString());
        Type(window, "AccessKey", " ");
        Click(window, "SaveCredentials");
        Assert.Equal("Enter Packager Access Key.", Text(window, "CredentialMessage"));

        Type(window, "AccessKey", PlatformServer.AccessKey);
        Click(window, "TestCredentials");
        // The wrong token passes the local checks, so the refusal comes from the server. The
        // message shown must be non-empty and must not contain the text schemaVersion.
        await Until(() => Text(window, "CredentialState") == "Connection failed");
        var refusal = Text(window, "CredentialMessage");
        Assert.NotEmpty(refusal);
        Assert.DoesNotContain("schemaVersion", refusal);

        Type(window, "ProfileName", "manual-2");
        Type(window, "KmsToken", PlatformServer.KmsToken);
        Click(window, "TestCredentials");
        await Until(() => Text(window, "CredentialState") == "Connected");
        // The successful test leaves the profile saved under the name typed last, and that profile
        // is what Get(null) returns.
        Assert.Equal("manual-2", PackagerCredentialProfileStore.Get(null).Name);
    });

    [Fact]
    public Task SettingChangesRegenerateTheCopiedSecretFreeCommand() => Ui(async () =>
    {
        var folder = Paths.NewFolder();
        // Opened without the saved profile, so the fields start from the window's defaults.
        var window = Open(false);
        // With talk.mp4 as the first row, the Content ID becomes video-talk-1, and the output
        // folder is OutputPath joined with that ID.
        QueuedPicker.Picks.Enqueue([Media.VideoWithAudio(folder, "talk.mp4", 1)]);
        Click(window, "AddFiles");
        await Until(() => Items(window).Length == 1);
        Type(window, "OutputPath", Path.Combine(folder, "out"));
        Type(window, "ProfileName", "studio");
        Find<CheckBox>(window, "UploadEnabled").IsChecked = false;
        // Index 1 of VideoCodec shows up in the copied command as h265.
        Find<ComboBox>(window, "VideoCodec").SelectedIndex = 1;
        Click(window, "CopyCommand");
        await Until(() => Text(window, "RunLog").Contains("Copied the selected secret-free CLI command."));
        var command = await Clipboard(window);
        Assert.StartsWith(".\\misavex-packager-cli.exe 'package'", command);
        foreach (var expected in new[] { "'--profile' 'studio'", "'--content_id' 'video-talk-1'", "'--video_codec' 'h265'", "'--no-upload'", "'-o' '" + Path.Combine(folder, "out", "video-talk-1") + "'" })
            Assert.Contains(expected, command);
        // The copied command must not carry the KMS token.
        Assert.DoesNotContain(PlatformServer.KmsToken, command);
        Find<CheckBox>(window, "UploadEnabled").IsChecked = true;
        Click(window, "CopyCommand");
        // With upload checked again, the command carries --upload true instead of --no-upload.
        Assert.Contains("'--upload' 'true'", await Clipboard(window));
    });

    [Fact]
    public Task LanguageSwitchRewordsTheWindowAndIsKeptForTheNextStart() => Ui(async () =>
    {
        const string heading = "Step 1 · Connect your MISAVEX Packager profile";
        var window = Open(false);
        // The heading block is found once by its English text and then followed by reference,
        // because its text changes with the language.
        var block = Avalonia.LogicalTree.LogicalExtensions.GetLogicalDescendants(window).OfType<TextBlock>().First(text => text.Text == heading);
        // Each pair gives the combo box index and the language code expected to follow from it:
        // index 2 leads to es, index 1 to zh-Hans.
        foreach (var (index, language) in new[] { (2, "es"), (1, "zh-Hans") })
        {
            Find<ComboBox>(window, "UiLanguage").SelectedIndex = index;
            // Rewording is asynchronous, so the test waits until both the current language and the
            // captured heading have changed.
            await Until(() => PackagerLanguage.Current == language && block.Text == PackagerLanguage.Text(heading));
            Assert.NotEqual(heading, block.Text);
            Assert.Equal(PackagerLanguage.Text("Start batch packaging"), Find<Button>(window, "StartBatch").Content);
            Assert.Equal(PackagerLanguage.Text("Content ID"), Find<DataGrid>(window, "BatchGrid").Columns[2].Header);
            // The choice is written to the preference file at once, not only when the window
            // closes.
            Assert.Equal(language, PackagerLanguage.ReadPreference(PackagerLanguage.PreferencePath));
        }
        window.Close();
        // A second window reads the saved preference and opens in the last language chosen. Ui's
        // finally later switches back to English for the next test.
        var next = Open(false);
        Assert.Equal(1, Find<ComboBox>(next, "UiLanguage").SelectedIndex);
        Assert.Equal(PackagerLanguage.Text("Start batch packaging"), Find<Button>(next, "StartBatch").Content);
    });

    [Fact]
    public Task OutputLogExpandsCollapsesCopiesAndPointsToTheLogs() => Ui(async () =>
    {
        var window = Open(false);
        // The startup log line must arrive before the log controls are exercised.
        await Until(() => Text(window, "RunLog").Contains("Logs and job history"));
        Click(window, "ExpandOutput");
        Assert.True(Find<ContentControl>(window, "ExpandedLogHost").IsVisible);
        Assert.False(Find<ScrollViewer>(window, "WorkspaceScroll").IsVisible);
        // Escape collapses the expanded log and brings the workspace back. The two clicks that
        // follow show that ExpandOutput toggles.
        window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        Assert.False(Find<ContentControl>(window, "ExpandedLogHost").IsVisible);
        Assert.True(Find<ScrollViewer>(window, "WorkspaceScroll").IsVisible);
        Click(window, "ExpandOutput");
        Click(window, "ExpandOutput");
        Assert.True(Find<ScrollViewer>(window, "WorkspaceScroll").IsVisible);

        Click(window, "CopyLogs");
        // CopyLogs puts the full RunLog text on the clipboard.
        Assert.Equal(Text(window, "RunLog"), await Clipboard(window));
        Click(window, "LatestOutput");
        Click(window, "OpenLogsFolder");
        // The window reports the logs folder in its own log.
        await Until(() => Text(window, "RunLog").Contains("Open this folder in your file manager: " + PackagerLocalState.LogDirectory));
        Click(window, "OpenDiagnosticLog");
        var diagnostic = "";
        // The diagnostic log path is taken from the log line. The file at that path must already
        // contain the startup message.
        await Until(() => (diagnostic = Regex.Match(Text(window, "RunLog"), "Open the diagnostic log: (.+)").Groups[1].Value.Trim()).Length > 0);
        Assert.Contains("Logs and job history", File.ReadAllText(diagnostic));
    });

    /// <summary>The tools the command template names, beside the app as the README places them.</summary>
    private static void PlaceTools()
    {
        // Finds the tool by its bare name in the first PATH folder that has it. First throws when
        // no folder does.
        string OnPath(string tool) => Environment.GetEnvironmentVariable("PATH")!.Split(Path.PathSeparator)
            .Select(folder => Path.Combine(folder, tool)).First(File.Exists);
        // Links the tools under the names the command template uses, beside the test assembly.
        // Links that already exist are kept, so later tests reuse them.
        foreach (var (name, target) in new[] { ("ffmpeg.exe", OnPath("ffmpeg")), ("ffprobe.exe", OnPath("ffprobe")), ("packager-win-x64.exe", Paths.Shaka) })
            if (!File.Exists(Path.Combine(AppContext.BaseDirectory, name)))
                File.CreateSymbolicLink(Path.Combine(AppContext.BaseDirectory, name), target);
    }

    /// <summary>Video at the SD rendition's size, so the default ladder keeps one rendition.</summary>
    private static string Video(string folder, string name, int seconds) => Media.Make(folder, name,
        "-f", "lavfi", "-i", $"testsrc=size=854x480:rate=24:duration={seconds}", "-f", "lavfi", "-i", $"sine=duration={seconds}",
        "-c:v", "libx264", "-preset", "ultrafast", "-pix_fmt", "yuv420p", "-g", "48", "-c:a", "aac", "-shortest");

    /// <summary>
    /// Two seconds of a 300 Hz sine tone with no video, which becomes an audio-only row.
    /// </summary>
    private static string Audio(string folder, string name) => Media.Make(folder, name, "-f", "lavfi", "-i", "sine=frequency=300:duration=2");

    /// <summary>
    /// Places the tools and saves a profile before the window opens, so the window starts with that
    /// profile and can run the CLI on real media.
    /// </summary>
    private MainWindow OpenWithProfile()
    {
        PlaceTools();
        PackagerCredentialProfileStore.Save("studio", server.Url, PlatformServer.SiteId, PlatformServer.AccessKey, PlatformServer.KmsToken, true);
        return Open();
    }

    private static async Task<BatchItem[]> AddSources(MainWindow window, params string[] paths)
    {
        // Returns only the rows added by this pick by slicing from the earlier count. Example:
        // with 2 rows before and 2 new ones, Items(window)[2..] returns the new pair.
        var before = Items(window).Length;
        QueuedPicker.Picks.Enqueue(paths);
        Click(window, "AddFiles");
        await Until(() => Items(window).Length > before);
        return Items(window)[before..];
    }

    /// <summary>Edits a Title or Content ID cell the way a double-click and Enter do.</summary>
    private static void EditCell(MainWindow window, BatchItem item, int column, string text)
    {
        // Selects the row and column and starts editing, which must succeed. The single TextBox in
        // the grid's visual tree is then the cell editor. Writing to it and calling CommitEdit
        // applies the edit as Enter would. In these tests, column 1 is Title and column 2 is
        // Content ID.
        var grid = Find<DataGrid>(window, "BatchGrid");
        grid.SelectedItem = item;
        grid.CurrentColumn = grid.Columns[column];
        Assert.True(grid.BeginEdit());
        Dispatcher.UIThread.RunJobs();
        Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(grid).OfType<TextBox>().Single().Text = text;
        grid.CommitEdit();
        Dispatcher.UIThread.RunJobs();
    }

    private static async Task<Window> Dialog(MainWindow window, MenuItem command)
    {
        // Clicks the menu item and waits for a window owned by the main window. The first owned
        // window is returned, so only one dialog should be open at a time.
        command.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        await Until(() => window.OwnedWindows.Count > 0);
        return window.OwnedWindows[0];
    }

    /// <summary>
    /// Reads a string property by reflection, because the history rows are used here only as
    /// object. A missing property or a null value throws.
    /// </summary>
    private static string Read(object row, string property) => (string)row.GetType().GetProperty(property)!.GetValue(row)!;

    [Fact]
    public Task SourcesAreAddedWithEditableFlaggedIdentitiesAndTracks() => Ui(async () =>
    {
        var folder = Paths.NewFolder();
        var window = OpenWithProfile();
        // A minimal PDF file. It becomes no row; the log answers it with a pointer to another
        // packager instead.
        File.WriteAllText(Path.Combine(folder, "guide.pdf"), "%PDF-1.4\n%%EOF\n");
        var items = await AddSources(window, Video(folder, "intro.mp4", 1), Video(folder, "outro.mp4", 1),
            Audio(folder, "song.mp3"), Path.Combine(folder, "guide.pdf"));
        await Until(() => Text(window, "RunLog").Contains("Use MISAVEX 6.0 PDF and Web Content Packager for PDF documents."));
        Assert.Equal(["intro", "outro", "song"], items.Select(item => item.Title));
        // Each Content ID is built from the media type, the file stem and the row number. intro is
        // row 1, giving video-intro-1, and song is row 3, giving audio-song-3.
        Assert.Equal(["video-intro-1", "video-outro-2", "audio-song-3"], items.Select(item => item.ContentId));
        Assert.Equal([false, false, true], items.Select(item => item.IsAudioOnly));
        // Waits until every row's identity check has caught up with its latest revision before
        // asserting that no row has errors.
        await Until(() => items.All(item => item.CheckedRevision == item.IdentityRevision));
        Assert.DoesNotContain(items, item => item.HasIdentityError);

        // Empty values are flagged: an empty title on row 0 and an empty Content ID on row 2.
        EditCell(window, items[0], 1, "");
        Assert.True(items[0].HasTitleError);
        EditCell(window, items[0], 1, "Intro cut");
        Assert.Equal("Intro cut", items[0].Title);
        EditCell(window, items[2], 2, "");
        Assert.True(items[2].HasContentIdError);

        // Creates a packaging session for video-taken-9 directly on the server, so that ID already
        // exists when the row is edited to use it.
        using (var platform = new HttpClient())
        {
            platform.DefaultRequestHeaders.Add("X-MISAVEX-Client-Id", PlatformServer.AccessKey);
            platform.DefaultRequestHeaders.Add("X-MISAVEX-Client-Secret", PlatformServer.KmsToken);
            (await platform.PostAsync(server.Url + "/stand-in/packaging-sessions", new StringContent(
                "{\"contentId\":\"video-taken-9\",\"contentTitle\":\"Taken title\"}", System.Text.Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();
        }
        EditCell(window, items[1], 2, "video-taken-9");
        // The duplicate is found asynchronously. The row keeps the typed ID and shows the error
        // beside it.
        await Until(() => items[1].HasContentIdError);
        Assert.Equal("This Content ID already exists in MISAVEX. Enter a new Content ID.", items[1].ContentIdError);
        Assert.Equal("video-taken-9", items[1].ContentId);

        var grid = Find<DataGrid>(window, "BatchGrid");
        // The context menu is used by position. Item 0 opens the original-audio dialog, item 1
        // adds audio tracks and item 2 adds subtitles. Each AddTracks click takes the pick queued
        // just before it.
        var menu = grid.ContextMenu!.ItemsSource!.Cast<MenuItem>().ToArray();
        grid.SelectedItem = items[0];
        QueuedPicker.Picks.Enqueue([Audio(folder, "dub-fr.m4a")]);
        Click(await Dialog(window, menu[1]), "AddTracks");
        QueuedPicker.Picks.Enqueue([Path.Combine(folder, "subs.vtt")]);
        // The subtitle file is written after its path is queued but before the click that reads
        // it.
        File.WriteAllText(Path.Combine(folder, "subs.vtt"), "WEBVTT\n\n00:00.000 --> 00:01.000\nHello\n");
        Click(await Dialog(window, menu[2]), "AddTracks");
        var original = await Dialog(window, menu[0]);
        Type(original, "OriginalAudioName", "Main mix");
        Find<TrackLanguagePicker>(original, "OriginalAudioLanguage").Value = "en";
        Click(original, "SaveOriginalAudio");
        await Until(() => window.OwnedWindows.Count == 0);
        // Tracks given no language are shown as und.
        Assert.Equal("Main mix (en) + dub-fr (und)", items[0].AudioTracksText);
        Assert.Equal("subs (und)", items[0].SubtitlesText);

        // After two track dialogs, one row edit preflights the row once.
        File.Delete(items[2].SourcePath);
        // The source was deleted first, so the preflight caused by this edit reports the file as
        // missing.
        EditCell(window, items[2], 1, "Song cut");
        await Until(() => Text(window, "RunLog").Contains("song.mp3: The source file is missing."));
        Assert.Single(Regex.Matches(Text(window, "RunLog"), "song.mp3: The source file is missing."));
    });

    [Fact]
    public Task BatchRunsWithoutAndWithUploadCancelsMidwayAndFillsTheHistory() => Ui(async () =>
    {
        var folder = Paths.NewFolder();
        var window = OpenWithProfile();
        var items = await AddSources(window, Video(folder, "scene.mp4", 2), Audio(folder, "theme.mp3"));
        Type(window, "OutputPath", Path.Combine(folder, "out"));
        // The first run packages without upload, so the upload phase is expected to show Skipped.
        Find<CheckBox>(window, "UploadEnabled").IsChecked = false;
        // Waits up to 300 seconds until each given row has reached an end state and Cancel is
        // disabled, meaning the batch has stopped.
        async Task Run(params BatchItem[] run)
        {
            Click(window, "StartBatch");
            await Until(() => run.All(item => item.Status is "Completed" or "Failed" or "Cancelled") && !Find<Button>(window, "CancelBatch").IsEnabled, 300);
        }
        await Run(items);
        // A row's Problem text is the failure message if it did not complete.
        Assert.All(items, item => Assert.True(item.Status == "Completed", item.Problem));
        // Each completed row has at least one DASH manifest somewhere under its output folder.
        Assert.All(items, item => Assert.NotEmpty(Directory.EnumerateFiles(item.OutputFolder, "*.mpd", SearchOption.AllDirectories)));
        Assert.Equal(("Done", "Skipped"), (Text(window, "PhaseEncryptState"), Text(window, "PhaseUploadState")));
        Assert.Equal("Completed · 100%", Text(window, "BatchState"));

        var uploaded = await AddSources(window, Video(folder, "credits.mp4", 2));
        Find<CheckBox>(window, "UploadEnabled").IsChecked = true;
        await Run(uploaded);
        Assert.True(uploaded[0].Status == "Completed", uploaded[0].Problem);
        Assert.Equal("Done", Text(window, "PhaseUploadState"));

        // A 90-second source keeps the batch busy long enough to cancel it while it is encoding or
        // encrypting.
        var cancelled = await AddSources(window, Video(folder, "feature.mp4", 90));
        Click(window, "StartBatch");
        await Until(() => cancelled[0].Phase is "Encoding" or "Encrypting", 120);
        Click(window, "CancelBatch");
        await Until(() => cancelled[0].Status == "Cancelled" && !Find<Button>(window, "CancelBatch").IsEnabled, 120);
        Assert.Equal("Cancelled", Text(window, "BatchState"));

        Click(window, "JobHistory");
        await Until(() => window.OwnedWindows.Count > 0);
        // History rows are limited to outputs under this test's folder. That leaves scene, theme
        // and credits completed and feature cancelled: four rows.
        var rows = ((System.Collections.IEnumerable)Find<DataGrid>(window.OwnedWindows[0], "JobHistoryGrid").ItemsSource!).Cast<object>()
            .Select(row => (Source: Read(row, "Source"), Status: Read(row, "Status"), Output: Read(row, "Output")))
            .Where(row => row.Output.StartsWith(folder, StringComparison.Ordinal)).ToArray();
        Assert.Equal(4, rows.Length);
        Assert.Equal("Cancelled", rows.Single(row => row.Source == "feature.mp4").Status);
        Assert.Equal(3, rows.Count(row => row.Status == "Completed"));
    });
}
