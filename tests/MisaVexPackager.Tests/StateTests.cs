/*
 * Local state of the CLI, run from its start: the user-data commands (data folder, UI language
 * preference, reset, import, cache cleanup), and a supervised run's diagnostic log, job record and
 * NDJSON progress; plus the redaction and line-parsing rules those jobs rest on.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using MisaVex.Packager.Shared;

namespace MisaVexPackager.Tests;

/// <summary>
/// Runs the CLI's user-data commands and failing supervised runs as child processes, then inspects
/// what they leave on disk under the home folder that the PlatformTest base assigns to each test.
/// The supervised runs call pdf-publish on an empty work folder so that it fails. Each job record
/// is then found in PackagerJobHistory by its log path. The remaining tests call shared classes in
/// process: the progress line parser, the diagnostic log's redaction and the language catalog.
/// </summary>
[Collection("platform")]
public sealed class StateTests(PlatformServer server) : PlatformTest(server)
{
    /// <summary>
    /// Both paths hang off Programs.Home, which the base constructor points at a new folder for
    /// each test, so they start out absent.
    /// </summary>
    private static string Configuration => Path.Combine(Programs.Home, ".config", "MISAVEX", "Packager");
    private static string UpdateCache => Path.Combine(Programs.Home, ".local", "share", "MISAVEX", "Packager", "Updates");

    [Fact]
    public void UserDataPathPrintsTheWritableFolderBesideTheExecutable()
    {
        var result = Programs.Cli(["user-data", "path"]);
        Assert.Equal(0, result.ExitCode);
        // AppContext.BaseDirectory ends with a separator, so it is trimmed before comparing with
        // the printed path.
        Assert.Equal(AppContext.BaseDirectory.TrimEnd('/'), result.Output.Trim());
    }

    [Fact]
    public void InitializeLanguageWritesThePreferenceOnceAndRejectsOtherLanguages()
    {
        var preference = Path.Combine(Configuration, "ui-language.json");
        Assert.Equal(0, Programs.Cli(["user-data", "initialize-language", "es"]).ExitCode);
        Assert.Equal("es", PackagerLanguage.ReadPreference(preference));

        // A second initialize-language keeps the first saved choice instead of overwriting it.
        Assert.Equal(0, Programs.Cli(["user-data", "initialize-language", "zh-Hans"]).ExitCode);
        Assert.Equal("es", PackagerLanguage.ReadPreference(preference));

        // fr is not accepted, so the command form is not matched and the word is reported as an
        // unexpected argument; the exit code is 1 and the saved preference stays es.
        var french = Programs.Cli(["user-data", "initialize-language", "fr"]);
        Assert.Equal(1, french.ExitCode);
        Assert.Contains("Unexpected argument: initialize-language", french.Error);
        Assert.Equal("es", PackagerLanguage.ReadPreference(preference));
    }

    [Fact]
    public void ResetImportAndCleanupTouchOnlyTheirOwnFolders()
    {
        var source = Paths.NewFolder();
        Directory.CreateDirectory(Path.Combine(source, "profiles"));
        File.WriteAllText(Path.Combine(source, "profiles", "media.json"), "{}");
        File.WriteAllText(Path.Combine(source, "ui-language.json"), "{\"language\":\"zh-Hans\"}");
        Assert.Equal(0, Programs.Cli(["user-data", "import", source]).ExitCode);
        Assert.True(File.Exists(Path.Combine(Configuration, "profiles", "media.json")));
        Assert.Equal("zh-Hans", PackagerLanguage.ReadPreference(Path.Combine(Configuration, "ui-language.json")));

        var missing = Programs.Cli(["user-data", "import", Path.Combine(source, "absent")]);
        Assert.Equal(1, missing.ExitCode);
        Assert.Contains("Configuration to import was not found", missing.Error);

        // A cached file is placed so cleanup-cache has something to delete; the profiles check
        // afterwards shows that configuration survives the cleanup.
        Directory.CreateDirectory(UpdateCache);
        File.WriteAllText(Path.Combine(UpdateCache, "packager.zip"), "build");
        Assert.Equal(0, Programs.Cli(["user-data", "cleanup-cache"]).ExitCode);
        Assert.False(Directory.Exists(UpdateCache));
        Assert.True(File.Exists(Path.Combine(Configuration, "profiles", "media.json")));

        Assert.Equal(0, Programs.Cli(["user-data", "reset", "--confirm-delete-configuration"]).ExitCode);
        Assert.False(Directory.Exists(Configuration));
        // Without the confirmation the reset form is not matched, and nothing is deleted.
        Directory.CreateDirectory(Configuration);
        Assert.Equal(1, Programs.Cli(["user-data", "reset"]).ExitCode);
        Assert.True(Directory.Exists(Configuration));
    }

    [Fact]
    public void FailedSupervisedRunLeavesARedactedLogAndAJobRecord()
    {
        // _folder is new and empty, so pdf-publish has no pdf-release.json to read and fails;
        // stderr names the log after "Logs: ".
        var result = Programs.Cli(["pdf-publish", "--input", _folder], Credentials(_server.Url));
        Assert.Equal(1, result.ExitCode);
        var logPath = Regex.Match(result.Error, @"Logs: (\S+)").Groups[1].Value;
        // Without --diagnostic-log the log goes under Logs beside the executable, and the worker
        // writes a second file with the .worker.log suffix.
        Assert.StartsWith(Path.Combine(AppContext.BaseDirectory, "Logs"), logPath);
        Assert.Contains("pdf-release.json", File.ReadAllText(logPath));
        Assert.Contains("pdf-release.json", File.ReadAllText(logPath + ".worker.log"));

        var job = Assert.Single(new PackagerJobHistory().List(), j => j.LogPath == logPath);
        Assert.Equal(("pdf-publish", _folder, "Failed", 1, "pdf"), (job.Command, job.Output, job.Status, job.ExitCode, job.ContentKind));
        Assert.False(string.IsNullOrEmpty(job.Phase));
        Assert.False(string.IsNullOrEmpty(job.Error));
        Assert.NotNull(job.FinishedAt);

        // Both logs, both console streams and the job file named by the job id are joined so that
        // one check covers every text the run wrote, for both credentials passed in the
        // environment.
        var written = File.ReadAllText(logPath) + File.ReadAllText(logPath + ".worker.log") + result.Output + result.Error
            + File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Logs", "Jobs", $"job-{job.Id}.json"));
        Assert.DoesNotContain(PlatformServer.KmsToken, written);
        Assert.DoesNotContain(PlatformServer.AccessKey, written);
    }

    [Fact]
    public void RequestedLogPathAndNdjsonProgressAreHonoured()
    {
        var logPath = Path.Combine(Paths.NewFolder(), "run.log");
        // ndjson makes stdout one JSON event per line, and --diagnostic-log moves the log to the
        // given path with the worker log still beside it.
        var result = Programs.Cli(["pdf-publish", "--input", _folder, "--progress-format", "ndjson", "--diagnostic-log", logPath], Credentials(_server.Url));
        Assert.Equal(1, result.ExitCode);
        Assert.Contains("Processing worker PID", File.ReadAllText(logPath));
        Assert.True(File.Exists(logPath + ".worker.log"));

        var events = result.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(PackagerProgressEventParser.Parse).ToList();
        Assert.All(events, e => Assert.True(e.IsStructured));
        Assert.Equal("started", events[0].Type);
        Assert.Equal(("failed", 1), (events[^1].Type, events[^1].ExitCode));
        // The diagnostic event comes on stderr, not stdout, and names the log path; Single fails
        // if there is none or more than one.
        var diagnostic = result.Error.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(PackagerProgressEventParser.Parse).Single(e => e.Type == "diagnostic");
        Assert.Contains(logPath, diagnostic.Message);

        var job = Assert.Single(new PackagerJobHistory().List(), j => j.LogPath == logPath);
        // The job record keeps the phase of the last event, the failed one.
        Assert.Equal(events[^1].Phase, job.Phase);
    }

    [Fact]
    public void ParserSeparatesProtocolEventsFromPlainText()
    {
        var progress = PackagerProgressEventParser.Parse(JsonSerializer.Serialize(new { schemaVersion = 1, type = "progress", phase = "uploading", percent = 40, message = "Uploading" }));
        Assert.Equal(("progress", "uploading", "Uploading", true, (int?)40), (progress.Type, progress.Phase, progress.Message, progress.IsStructured, progress.Percent));
        // Each case falls back to type message with no phase, the raw line as message and
        // IsStructured false: plain text, an object holding only a type, broken JSON, and an
        // array.
        foreach (var line in new[] { "Packaging stopped.", "{\"type\":\"progress\"}", "{not json", "[1]" })
        {
            var plain = PackagerProgressEventParser.Parse(line);
            Assert.Equal(("message", null, line, false), (plain.Type, plain.Phase, plain.Message, plain.IsStructured));
        }
    }

    [Fact]
    public void RegisteredSecretsNeverReachTheLogFile()
    {
        var log = new PackagerDiagnosticLog(Path.Combine(Paths.NewFolder(), "diagnostic.log"), "test");
        // Matching ignores case, since the lowercase sup3r-secret is redacted too; the whitespace
        // entry must not be redacted, or the expected line would lose its spaces.
        log.RegisterSecrets(["Sup3r-Secret", null, " "]);
        log.Write("token=sup3r-secret and Sup3r-Secret");
        var text = File.ReadAllText(log.Path);
        Assert.DoesNotContain("secret", text.Replace("[REDACTED]", ""), StringComparison.OrdinalIgnoreCase);
        Assert.Contains("token=[REDACTED] and [REDACTED]", text);
        // Whitespace runs collapse to one space, giving "a b cdef"; its first four characters "a b
        // " lose the trailing space and gain an ellipsis, giving "a b…".
        Assert.Equal("a b…", PackagerDiagnosticLog.Summary("a\n  b   cdef", 4));
    }

    [Fact]
    public void SelectedLanguageWordsEveryVisibleDesktopString()
    {
        var home = Environment.GetEnvironmentVariable("HOME");
        // HOME is swapped to a new folder in this process for the test and restored in finally, so
        // the preference Select saves does not land in the real home.
        Environment.SetEnvironmentVariable("HOME", Paths.NewFolder());
        var changes = 0;
        EventHandler counted = (_, _) => changes++;
        PackagerLanguage.Changed += counted;
        try
        {
            PackagerLanguage.Select("es");
            Assert.Equal("Historial de trabajos", PackagerLanguage.Text("Job history"));
            PackagerLanguage.Select("zh-Hans");
            Assert.Equal("zh-Hans", PackagerLanguage.ReadPreference(PackagerLanguage.PreferencePath));
            var axaml = File.ReadAllText(Path.Combine(Paths.Repository, "001_MisaVexPackagerDesktop", "src", "MainWindow.axaml"));
            var unchanged = new[] { "UUID", "Video/Audio-movie1", "Google Widevine", "Microsoft PlayReady", "Apple FairPlay", "Huawei WisePlay" };
            // Takes quoted values of visible-text attributes in the window markup, skipping those
            // that start with a brace and keeping only those with a letter; each decoded value
            // outside the unchanged list must translate to something different in zh-Hans.
            foreach (Match visible in Regex.Matches(axaml, @"\b(?:Text|Content|Header|PlaceholderText|ToolTip\.Tip|Title|Watermark)=""([^""{]*[A-Za-z][^""]*)"""))
            {
                var english = System.Net.WebUtility.HtmlDecode(visible.Groups[1].Value);
                if (!unchanged.Contains(english)) Assert.NotEqual(english, PackagerLanguage.Text(english));
            }
            // Text missing from the catalog comes back as given.
            Assert.Equal("Not in the catalog", PackagerLanguage.Text("Not in the catalog"));
        }
        finally
        {
            PackagerLanguage.Select("en");
            PackagerLanguage.Changed -= counted;
            Environment.SetEnvironmentVariable("HOME", home);
        }
        // Changed fires once per Select (es, zh-Hans, then the reset to en), which makes three.
        Assert.Equal(3, changes);
    }
}
