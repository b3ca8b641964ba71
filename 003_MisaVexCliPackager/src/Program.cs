/*
 * Routes the packager's command line: local-data maintenance commands run first, with no update
 * check, then an installed copy may hand the whole run to a newer build. Packaging, upload and PDF
 * publishing then go through a crash-supervising wrapper, while other commands run directly
 * through ExecuteAsync. ExecuteAsync parses arguments, ties Ctrl+C and an optional standard-input
 * listener to one cancellation token, dispatches by command name, and maps failures to exit codes
 * 130 or 1. Uploads save a recovery checkpoint, hold a sibling lock file, report monotonic
 * progress, check the local inventory and only then complete publishing.
 */
using System.Text.Json;
using MisaVex.CliPackager;
using MisaVex.ContentPackager;
using MisaVex.Packager.Shared;
using MisaVex.ProtectedContent.Core;

internal partial class Program
{
    /// <summary>
    /// Returns the process exit code: 0 on success, 1 on a reported failure, or whatever a
    /// handed-off updated process returns.
    /// </summary>
    private static async Task<int> Main(string[] args)
    {
        // The user-data commands are matched on the exact argument array and return before the
        // named mutex, the update check and diagnostics setup. Any extra or reordered argument
        // makes the pattern fail, and the array falls through to the general command path.
        if (args is ["user-data", "reset", "--confirm-delete-configuration"])
        {
            try
            {
                PackagerLocalState.ResetConfiguration();
                return 0;
            }
            catch (Exception ex)
            {
                // Failures print only the exception message, passed through Summary with a limit
                // of 320, and exit with 1; no diagnostic log is written for these commands.
                await Console.Error.WriteLineAsync(PackagerDiagnosticLog.Summary(ex.Message, 320));
                return 1;
            }
        }
        else if (args is ["user-data", "import", { } importSource])
        {
            // The pattern binds the third element as the import source, so exactly three arguments
            // are needed. The source is handed to Import unchanged.
            try
            {
                PackagerLocalState.Import(importSource);
                return 0;
            }
            catch (Exception ex)
            {
                await Console.Error.WriteLineAsync(PackagerDiagnosticLog.Summary(ex.Message, 320));
                return 1;
            }
        }
        else if (args is ["user-data", "cleanup-cache"])
        {
            // Only the update cache is removed; the configuration itself is cleared only by the
            // reset form, which needs the explicit confirmation argument.
            try
            {
                PackagerLocalState.RemoveUpdateCache();
                return 0;
            }
            catch (Exception ex)
            {
                await Console.Error.WriteLineAsync(PackagerDiagnosticLog.Summary(ex.Message, 320));
                return 1;
            }
        }
        else if (args is ["user-data", "initialize-language", { } uiLanguage]
            && uiLanguage is "en" or "zh-Hans" or "es")
        {
            // Only the three listed language codes match this branch. Any other value, such as
            // "fr", skips it and continues to the general command path below.
            try
            {
                // Migration runs before the path is built, so the preference file lands in the
                // current configuration directory rather than a pre-migration location.
                PackagerLocalState.EnsureMigrated();
                var path = Path.Combine(PackagerLocalState.ConfigurationDirectory, "ui-language.json");
                // The preference is written only when the file is absent, so a language the user
                // already chose is never replaced by this initialization.
                if (!File.Exists(path)) PackagerLanguage.WritePreference(path, uiLanguage);
                return 0;
            }
            catch (Exception ex)
            {
                await Console.Error.WriteLineAsync(PackagerDiagnosticLog.Summary(ex.Message, 320));
                return 1;
            }
        }
        else if (args is ["user-data", "path"])
        {
            // Prints the data directory and exits without touching the file system or the network.
            Console.WriteLine(PackagerLocalState.DataDirectory);
            return 0;
        }
        // On Windows a named mutex in the session-local namespace is created or opened without
        // taking ownership. It stays open until the finally block, so the named object exists
        // while any command below runs.
        var installationGuard = OperatingSystem.IsWindows()
            ? new Mutex(false, @"Local\MISAVEX6.MediaPackager.InUse")
            : null;
        try
        {
            // The update check is skipped in a worker process, in a copy that is not installed,
            // and when the update-checked variable already holds "1". Setting that variable after
            // a check finds nothing means child processes started later inherit it and do not
            // check again.
            if (!CrashDiagnostics.IsWorker && PackagerUpdater.IsInstalled
                && Environment.GetEnvironmentVariable("MISAVEX_PACKAGER_UPDATE_CHECKED") != "1")
            {
                // The update log gets its own new path and the packager's version, separate from the
                // crash-diagnostics log used later.
                var updateLog = new PackagerDiagnosticLog(
                    PackagerDiagnosticLog.NewPath(), VersionInfo.Version);
                try
                {
                    // The same version is passed as the running version, so the resolver compares
                    // candidates against it.
                    var candidate = await PackagerUpdater.ResolveAsync(
                        VersionInfo.Version, updateLog,
                        Console.Error.WriteLine, CancellationToken.None);
                    if (candidate is not null)
                    {
                        // When a candidate exists, it is started with the original arguments and
                        // this process only waits. The candidate's exit code becomes this
                        // process's exit code, and no command is run here.
                        using var process = PackagerUpdater.Start(candidate, false, args);
                        await process.WaitForExitAsync();
                        return process.ExitCode;
                    }
                    Environment.SetEnvironmentVariable("MISAVEX_PACKAGER_UPDATE_CHECKED", "1");
                }
                catch (Exception updateEx)
                {
                    updateLog.Write(updateEx.ToString());
                    // An update failure is fatal: the full exception goes to the update log, a
                    // shortened message and the log path go to standard error, and the requested
                    // command never runs.
                    await Console.Error.WriteLineAsync($"Update failed: {PackagerDiagnosticLog.Summary(updateEx.Message, 320)} Logs: {updateLog.Path}");
                    return 1;
                }
            }
            var firstArgument = args.FirstOrDefault();
            // Only package, upload and pdf-publish are supervised, and only from the top-level
            // process. The worker runs the same arguments again and reaches the direct path,
            // because IsWorker is true there.
            if ((firstArgument == "package" || firstArgument == "upload" || firstArgument == "pdf-publish")
                && !CrashDiagnostics.IsWorker)
            {
                try
                {
                    return await CrashDiagnostics.SuperviseAsync(args);
                }
                catch (Exception exception)
                {
                    // Log may be null when supervision failed before creating it; the message is
                    // redacted before shortening, so secret text in the exception never reaches
                    // the console.
                    CrashDiagnostics.Log?.Write(exception.ToString());
                    await Console.Error.WriteLineAsync(PackagerDiagnosticLog.Summary(
                        SensitiveTextRedactor.Redact(exception.Message), 320));
                    var diagnosticLog = CrashDiagnostics.Log;
                    if (diagnosticLog is not null)
                        await Console.Error.WriteLineAsync(
                            $"Open the diagnostic log for details: {diagnosticLog.Path}");
                    return 1;
                }
            }
            // Diagnostics are initialized for every other command, worker runs too, except version and the
            // help spellings, which stay free of diagnostic files.
            var writesDiagnostics = firstArgument is not ("version" or "help" or "--help" or "-h");
            if (writesDiagnostics)
                CrashDiagnostics.Initialize(args);
            // Progress is started before dispatch and finished with the final exit code.
            // ExecuteAsync catches its own exceptions and returns a code, so Finish is reached for
            // every completed dispatch.
            CliProgress.Initialize(args);
            var exitCode = await ExecuteAsync(args);
            CliProgress.Finish(exitCode);
            return exitCode;
        }
        finally
        {
            // Disposing in finally releases the mutex handle on every return above, including the
            // update hand-off and the user-data paths that never created it.
            installationGuard?.Dispose();
        }
    }

    /// <summary>
    /// Dispatches one parsed command and turns every exception into an exit code, so callers get 0,
    /// 1 or 130 and never an exception.
    /// </summary>
    internal static async Task<int> ExecuteAsync(string[] args)
    {
        try
        {
            // Parsing sits inside the try, so malformed arguments become a shortened error message
            // and exit code 1 rather than an unhandled exception.
            var arguments = CliArguments.Parse(args);
            using var cancellation = new CancellationTokenSource();
            // Setting Cancel to true keeps the process running after Ctrl+C, so the token can stop
            // work cooperatively. The resulting OperationCanceledException is turned into exit
            // code 130 below.
            Console.CancelKeyPress += (_, eventArgs) =>
            {
                eventArgs.Cancel = true;
                cancellation.Cancel();
            };
            // With this flag, a second source of cancellation reads standard input and cancels the
            // same token source, for callers that drive the tool through a pipe.
            if (arguments.Flag("listen-for-cancel"))
                StandardInputCancellationListener.Start(Console.In, cancellation);

            // The package command picks its path from content-kind: "pdf" goes to
            // PdfPackaging.Run, any other present value except "media" throws, and an absent value
            // or "media" packages media. Preflight only separates pdf from everything else. An
            // unknown command throws an ArgumentException and so exits with 1.
            return arguments.Command switch
            {
                "version" => ShowVersion(),
                "inspect" => await InspectMediaAsync(arguments, cancellation.Token),
                "preflight" => arguments.Optional("content-kind") == "pdf" ? await PdfPackaging.Preflight(arguments, cancellation.Token) : await RunPreflightAsync(arguments, cancellation.Token),
                "storage-check" => await RunStorageCheckAsync(arguments, cancellation.Token),
                "verify" => VerifyOutput(arguments),
                "package" => arguments.Optional("content-kind") == "pdf" ? await PdfPackaging.Run(arguments, cancellation.Token) : arguments.Has("content-kind") && arguments.Optional("content-kind") != "media" ? throw new ArgumentException("Unknown content kind.") : await PackageMediaAsync(arguments, cancellation.Token),
                "pdf-publish" => await PublishPdfAsync(arguments, cancellation.Token),
                "pdf-bootstrap" => await CreatePdfBootstrapAsync(arguments, cancellation.Token),
                "pdf-options" => await ShowPdfOptionsAsync(arguments, cancellation.Token),
                "upload" => await UploadPackageAsync(arguments, cancellation.Token),
                "credentials" => await RunCredentialsAsync(arguments, cancellation.Token),
                "--help" or "help" or "-h" => ShowHelp(),
                _ => throw new ArgumentException($"Unknown command: {arguments.Command}")
            };
        }
        catch (OperationCanceledException)
        {
            // Exit code 130 follows the shell convention for a run stopped by an interrupt,
            // separating cancellation from ordinary failure (1).
            await Console.Error.WriteLineAsync("Operation cancelled.");
            return 130;
        }
        catch (Exception exception)
        {
            // The full exception text goes to the diagnostic log when one exists, while the
            // console only receives the redacted message.
            CrashDiagnostics.Log?.Write(exception.ToString());
            var message = SensitiveTextRedactor.Redact(exception.Message);
            // A service message about expired hosting is matched case-insensitively and replaced
            // with renewal guidance telling the user to keep the protected output and resume the
            // upload rather than encrypt again.
            if (message.Contains("TELBEVO Hosting service has expired", StringComparison.OrdinalIgnoreCase))
                message = "TELBEVO Hosting has expired. Renew or extend it in Console > Usage & Billing: https://console.mediapack.example/console/usage-billing?upgradeHosting=1. Keep the protected output and resume upload; do not encrypt again.";
            await Console.Error.WriteLineAsync(PackagerDiagnosticLog.Summary(message, 320));
            return 1;
        }
    }

    internal static int ShowVersion()
    {
        Console.WriteLine($"MISAVEX CLI Packager {VersionInfo.Version}");
        return 0;
    }

    /// <summary>
    /// Publishes an existing PDF output folder with credentials built from the arguments. The
    /// receipt's release id is printed in the hyphenated "D" GUID format.
    /// </summary>
    internal static async Task<int> PublishPdfAsync(CliArguments args, CancellationToken ct)
    {
        var receipt = await PdfPackaging.Publish(PdfPackaging.Credentials(args), args.Require("input"), ct);
        Console.WriteLine($"PDF {receipt.Status}; release {receipt.ReleaseId:D}.");
        return 0;
    }

    internal static async Task<int> CreatePdfBootstrapAsync(CliArguments args, CancellationToken ct)
    {
        var publicKey = args.Require("device-public-key");
        // The key file's size is checked before its contents are read, so files over 8192 bytes
        // are rejected without loading them.
        if (new FileInfo(publicKey).Length > 8192)
            throw new InvalidDataException("Device public key exceeds limits.");
        using var api = new PdfPackagingApiClient(PdfPackaging.Credentials(args));
        // Both ids go through Guid.Parse, so a malformed value throws a FormatException, which
        // ExecuteAsync reports as exit code 1.
        var bootstrap = await api.Bootstrap(Guid.Parse(args.Require("application-id")), Guid.Parse(args.Require("release-id")), await File.ReadAllTextAsync(publicKey, ct), ct);
        // FileMode.CreateNew throws when the output file already exists, so an earlier bootstrap
        // file is never overwritten.
        await using var output = new FileStream(args.Require("output"), FileMode.CreateNew, FileAccess.Write, FileShare.None);
        await JsonSerializer.SerializeAsync(output, bootstrap, ContentLicenses.Json, ct);
        Console.WriteLine("Short-lived device-bound PDF test bootstrap created.");
        return 0;
    }

    internal static async Task<int> ShowPdfOptionsAsync(CliArguments args, CancellationToken ct)
    {
        using var api = new PdfPackagingApiClient(PdfPackaging.Credentials(args));
        // Web serializer defaults give camel-case property names in the printed JSON.
        Console.WriteLine(JsonSerializer.Serialize(await api.Options(ct, false, true),
            new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        return 0;
    }

    /// <summary>
    /// Resolves credentials from only the profile and server options, leaving every other override
    /// null, and prints the storage check result as JSON.
    /// </summary>
    internal static async Task<int> RunStorageCheckAsync(CliArguments arguments, CancellationToken ct)
    {
        var resolved = PackagerCredentialProfileStore.Resolve(
            arguments.Optional("profile"), arguments.Optional("server"),
            null, null, null, null, null, null);
        // A missing, non-numeric or negative estimate becomes 0. For example "5000" gives 5000,
        // while "-1" or "abc" give 0.
        var estimatedBytes = long.TryParse(arguments.Optional("estimated-bytes"), out var parsedBytes)
            && parsedBytes >= 0 ? parsedBytes : 0;
        // An unparsable or absent storage-connection-id is passed as null rather than failing the
        // command.
        Console.WriteLine(JsonSerializer.Serialize(await PackagingApiClient.CheckStorageAsync(
            resolved, Guid.TryParse(arguments.Optional("storage-connection-id"), out var id) ? id : null,
            estimatedBytes, ct), new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        return 0;
    }

    internal static async Task<int> RunPreflightAsync(CliArguments arguments, CancellationToken cancellationToken)
    {
        // The source is probed before any server call, so a file with no audio stream fails
        // locally and no availability request is sent.
        var media = await new MediaProbeRunner(arguments.Require("ffprobe")).ProbeAsync(arguments.Require("input-source"), cancellationToken);
        if (!media.HasAudio)
            throw new InvalidDataException("The source must contain a playable audio stream.");
        var availability = await PackagingApiClient.CheckContentAvailabilityAsync(
            PackagerCredentialProfileStore.Resolve(arguments.Optional("profile"), arguments.Optional("server"), null, null, null, null, null, null),
            ContentIdentifier.FromName(arguments.Require("content-id")),
            arguments.Require("content-title"), cancellationToken);
        // shortInput is true only for a known duration above zero and up to ten seconds. For
        // example 7.5 gives true, 12 gives false, and 0 (no duration) gives false. mediaType is
        // "video" whenever a video stream exists, else "audio".
        Console.WriteLine(JsonSerializer.Serialize(new
        {
            contentIdAvailable = availability.ContentIdAvailable, titleAvailable = availability.TitleAvailable,
            durationSeconds = media.DurationSeconds,
            mediaType = media.HasVideo ? "video" : "audio",
            shortInput = media.DurationSeconds > 0 && media.DurationSeconds <= 10
        }));
        return 0;
    }

    internal static int ShowHelp()
    {
        // Static help text; nothing in it is parsed or read back by the code.
        Console.WriteLine("""
            MISAVEX CLI Packager

            Commands:
              package --content-kind pdf --application-id <UUID> --profile <profile>
                      --input_source <PDF> --content_id <ID> --content_title <title> -o <empty-folder>
                      [--no-upload] [--server <development-platform-url>]
              pdf-publish --profile <profile> --input <existing-PDF-output-folder>
              pdf-options --profile <profile> [--server <development-platform-url>]
              version
              Packaging/upload diagnostics and job history are saved in Logs beside the executable.
              Automatic updates follow the version selected by the MISAVEX administrator, including downgrades.
              Use --diagnostic-log <path> to choose a diagnostic file. Read-only folders use local application data.
              inspect --input <media> --shaka <packager-binary>
              preflight --profile <saved-Windows-profile> --content_id <new-id>
                        --content_title <title> --input_source <audio-or-video> --ffprobe <ffprobe>
              verify --input <output-folder> [--format dash-cenc|hls-fairplay|cmaf-cbcs]

              upload --server <platform-url> --session <uuid> --input <protected-output>
                     [--profile <saved-Windows-profile>] [--upload-concurrency <1-32>] [--dry-run]

              package --server <platform-url> --session <uuid> --output <folder>
                      --shaka <packager-binary>
                      [--no-upload | --upload true|false]
                      [--storage_connection_id <verified-cloud-storage-id>]
                      [--upload-concurrency <1-32>]
                      [--config <misavex-packager.json>]

                Automatic encoding session:
                      --input <source-video> --ffmpeg <ffmpeg> --ffprobe <ffprobe>

                Pre-encoded session:
                      --input-audio <audio-file>
                      --input-rendition "sd=<video-file>"
                      --input-rendition "hd=<video-file>"
                      --input-rendition "full-hd=<video-file>"
                      --input-rendition "uhd=<video-file>"
                      [--ffprobe <ffprobe>]

                Fully Customized Parameters mode (NCG excluded):
                      [--profile <saved-Windows-profile> |
                       --site_id <environment-uuid> --access_key <client-id>]
                      --content_id <customer-content-id>
                      [--content_title <display-name>]
                      ((--dash | --hls | --cmaf) |
                       --packaging_profile <modern-multi-drm|maximum-compatibility>)
                      (--input_source <master-audio-or-video>
                        --encoding_ladder <sd,hd,full-hd,uhd>
                        [--source_audio_name <display-name>]
                        [--source_audio_language <BCP-47>]
                        [--video_codec <h264|h265|av1>]
                        [--audio_bitrate_kbps <32-512>]
                        [--encoding_preset <fast|balanced|high-quality|archival>]
                        [--rate_control <smart-quality-vbr|predictable-bitrate>]
                        [--max_frame_rate <1-120>]
                        [--allow_upscale false]
                        --ffmpeg <ffmpeg> |
                       -i <media[:name=...:lang=en:video_bandwidth=...]> [...])
                      [--key_protection <shaka-standard|basic|quality-tiered|studio>]
                      [--drm_systems <widevine,playready,fairplay,wiseplay>]
                      [--multi_key] [--encrypt_audio | --skip_audio_encryption]
                      [--clear_lead <seconds>] [--segment_duration <seconds; default 6>]
                      [--fragment_duration <seconds>] [--max_sd_height <pixels>]
                      [--max_hd_height <pixels>] [--max_full_hd_height <pixels>]
                      [--max_uhd1_height <pixels>]
                      [--audio <file[:name=...:lang=pt-BR]>]
                      [--subtitle <file[:name=...:lang=zh-Hans]>] [--mp4_subtitle]
                      [--on_demand] [--output_single_file]
                      [--mpd_filename <name.mpd>] [--m3u8_filename <name.m3u8>]
                      [--generate_tracktype_manifests] [--show_content_info]
                      [--enable_average_bandwidth_mpd] [--generate_pssh true|false]
                      [--license_url <url>] [--kms_query_params <query>]
                      [--config_file <credentials.json|credentials.xml>]
                      [--wiseplay_drm] [--ascending_track_order_in_manifest]
                      [--stop_indicator] [--quiet]
                      --ffprobe <ffprobe> --shaka <packager-binary> -o <folder>

              credentials list
              credentials login
              credentials logout [--profile <saved-Windows-profile>]
              credentials test [--profile <saved-Windows-profile>]
                               [--server <platform-url>]
              credentials remove --profile <saved-Windows-profile>

            Legacy session mode reads its one-time Packaging Access Token from
            MISAVEX_PACKAGING_TOKEN and removes it before starting FFprobe, FFmpeg, or
            Shaka Packager. Customers using saved Desktop profiles or the
            MISAVEX_PACKAGER_* environment variables do not supply this internal token.
            Automatic mode analyzes the source, encodes the selected
            rendition ladder once, packages CBCS and optional CENC outputs, verifies
            every manifest, removes the temporary clear renditions, and uploads the
            protected package to MISAVEX managed storage by default. Use --no-upload
            or MISAVEX_UPLOAD_ENABLED=false to retain the protected package locally.
            Audio-only MP3, AAC, M4A, WAV and FLAC sources use --input_source.
            Audio-only input is always encrypted automatically with a single audio key
            per output, even with --skip_audio_encryption. FFmpeg creates AAC streaming
            audio without a video track. Audio encryption options affect video content.
            Alternate audio must cover the source timeline (within two seconds).
            Sources ten seconds or shorter produce a warning; short ads remain valid.
            A JSON configuration file can set { "upload": { "enabled": false } }.
            Managed upload uses eight parallel object transfers by default, retries
            transient failures up to nine times with backoff, renews temporary upload
            authorization during long transfers, skips already uploaded objects whose
            byte length and SHA-256 metadata match, and verifies the final object
            count and byte total before publishing. The upload command's --dry-run
            option previews the local file count and size without requesting credentials.
            Customized mode authenticates once with a saved Windows profile or the
            MISAVEX_PACKAGER_SITE_ID, MISAVEX_PACKAGER_ACCESS_KEY, and
            MISAVEX_PACKAGER_KMS_TOKEN environment variables. That
            executed command creates content/package history in MISAVEX, then uses a short-lived one-use CPIX
            Packaging Access Token for the actual encryption run. Prefer the
            MISAVEX_PACKAGER_KMS_TOKEN environment variable in unattended scripts.
            """);
        return 0;
    }

    internal static async Task<int> InspectMediaAsync(CliArguments arguments, CancellationToken cancellationToken)
    {
        var inputPath = arguments.Require("input");
        // The Shaka Packager binary path is required, and the inspection output is printed exactly
        // as the runner returns it.
        var runner = new ShakaPackagerRunner(arguments.Require("shaka"));
        Console.WriteLine(await runner.InspectAsync(inputPath, cancellationToken));
        return 0;
    }

    internal static int VerifyOutput(CliArguments arguments)
    {
        var path = arguments.Require("input");
        // The format is trimmed and lower-cased, so " DASH-CENC " matches "dash-cenc". An absent
        // option is passed to Verify as null.
        var requested = arguments.Optional("format")?.Trim().ToLowerInvariant();
        var summary = OutputVerifier.Verify(path, requested);
        // This line is reached only when Verify returns without throwing; a failure surfaces as an
        // exception handled by ExecuteAsync.
        Console.WriteLine($"Output verification passed: {summary}");
        return 0;
    }

    /// <summary>
    /// Wraps a value in double quotes when it holds whitespace or a quote, escaping inner quotes.
    /// For example `my file.mp4` becomes `"my file.mp4"` and `a"b` becomes `"a\"b"`, while
    /// `input.mp4` stays as is.
    /// </summary>
    internal static string QuoteArgument(string value)
    {
        return value.Any(char.IsWhiteSpace) || value.Contains('"')
            ? "\"" + value.Replace("\"", "\\\"") + "\""
            : value;
    }

    /// <summary>
    /// True when any credential-style option is present, content-id included, or when the site-id
    /// environment variable holds a non-blank value.
    /// </summary>
    internal static bool HasCredentialArguments(CliArguments arguments)
    {
        return arguments.Has("packager-kms-token") || arguments.Has("enc-token") || arguments.Has("config-file") || arguments.Has("site-id")
            || arguments.Has("access-key") || arguments.Has("content-id") || arguments.Has("profile")
            || !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("MISAVEX_PACKAGER_SITE_ID"));
    }

    internal static async Task<int> RunCredentialsAsync(CliArguments arguments, CancellationToken cancellationToken)
    {
        // The action is trimmed and lower-cased, and defaults to "list" when no action is given.
        var action = arguments.Optional("action")?.Trim().ToLowerInvariant() ?? "list";
        if (action == "login")
        {
            var profile = await PackagerBrowserLogin.SignInAsync(Console.WriteLine, cancellationToken);
            Console.WriteLine($"Configuration saved. Use --profile {profile.Name} for this environment.");
            return 0;
        }
        if (action == "logout")
        {
            await PackagerBrowserLogin.SignOutAsync(
                PackagerCredentialProfileStore.Get(arguments.Optional("profile")),
                cancellationToken);
            Console.WriteLine("Signed out on this computer. Sign in again to reuse your Packager integration.");
            return 0;
        }
        if (action == "list")
        {
            // Outside Windows there are no saved profiles to list, so only the
            // environment-variable guidance is printed.
            if (!OperatingSystem.IsWindows())
            {
                Console.WriteLine("Linux uses MISAVEX_PACKAGER_SITE_ID, MISAVEX_PACKAGER_ACCESS_KEY, and MISAVEX_PACKAGER_KMS_TOKEN environment variables.");
                return 0;
            }
            var profiles = PackagerCredentialProfileStore.List();
            if (profiles.Count == 0)
            {
                Console.WriteLine("No saved MISAVEX Packager profiles.");
                return 0;
            }
            // The default profile is marked with an asterisk; the site id is printed in the
            // hyphenated "D" GUID format.
            foreach (var profile in profiles)
                Console.WriteLine($"{(profile.IsDefault ? "*" : " ")} {profile.Name}  {profile.SiteId:D}  {profile.Server}");
            return 0;
        }
        if (action == "remove")
        {
            PackagerCredentialProfileStore.Delete(arguments.Require("profile"));
            Console.WriteLine("The saved MISAVEX Packager profile was removed from Windows Credential Manager.");
            return 0;
        }
        // Anything other than the five known actions throws, and reaching the code below means the
        // action is "test".
        if (action != "test")
            throw new ArgumentException("Use credentials login, logout, list, test, or remove.");

        // Explicit options override profile values, and the token comes from packager-kms-token,
        // falling back to the enc-token spelling.
        var resolved = PackagerCredentialProfileStore.Resolve(
            arguments.Optional("profile"), arguments.Optional("server"),
            arguments.Optional("site-id"), arguments.Optional("access-key"),
            arguments.Optional("packager-kms-token") ?? arguments.Optional("enc-token"),
            null, null, null);
        try
        {
            // Progress is reported at 50 before the single validation request; an invalid
            // credential surfaces as an exception from that call.
            CliProgress.Phase("authorizing", 50, "Testing MISAVEX Packager credentials...");
            await PackagingApiClient.ValidateCustomizedCredentialsAsync(
                resolved.Server, resolved.SiteId, resolved.AccessKey,
                resolved.KmsToken, cancellationToken);
            Console.WriteLine($"MISAVEX Packager credentials are valid for Site ID {resolved.SiteId:D}.");
            return 0;
        }
        finally
        {
            // The token and access-key variables are cleared from this process's environment
            // whether validation passes or throws, so later code in the run cannot read them.
            Environment.SetEnvironmentVariable("MISAVEX_PACKAGER_KMS_TOKEN", null);
            Environment.SetEnvironmentVariable("MISAVEX_PACKAGER_ACCESS_KEY", null);
        }
    }

    /// <summary>
    /// Trims and lower-cases before matching, so " YES " gives true and "Off" gives false. Any
    /// other value throws, with the given option name in the message.
    /// </summary>
    internal static bool ParseBoolean(string value, string name)
    {
        return value.Trim().ToLowerInvariant() switch
        {
            "true" or "yes" or "on" or "1" => true,
            "false" or "no" or "off" or "0" => false,
            _ => throw new ArgumentException($"{name} must be true or false.")
        };
    }

    /// <summary>
    /// Builds the media inputs for a session: encode-source sessions probe and encode one source
    /// video, while every other mode plans from pre-encoded files. The FFmpeg version is handed to
    /// the callback before encoding starts.
    /// </summary>
    internal static async Task<MediaInputPlan> CreateMediaInputPlanAsync(
        CliArguments arguments, PackagingSession session,
        CancellationToken cancellationToken, Action<string> recordFfmpegVersion)
    {
        var configuration = session.EncodingConfiguration;
        // A missing configuration or a missing input mode is treated as "legacy", which takes the
        // pre-encoded path below.
        var inputMode = configuration?.InputMode?.Trim().ToLowerInvariant() ?? "legacy";

        if (inputMode == "encode-source")
        {
            var source = arguments.Require("input");
            var ffmpegPath = arguments.Require("ffmpeg");
            var ffprobePath = arguments.Require("ffprobe");
            // One probe runner is shared: it analyses the source here and is then handed to the
            // encoder for its own probing.
            var sourceProbeRunner = new MediaProbeRunner(ffprobePath);
            var probe = await sourceProbeRunner.ProbeAsync(source, cancellationToken);
            Console.WriteLine(
                $"Analyzed source: {probe.Width}x{probe.Height}, {probe.DurationSeconds:F1}s, video={probe.VideoCodec}, audio={probe.AudioCodec}.");

            var encoder = new FfmpegEncodingRunner(ffmpegPath, sourceProbeRunner);
            recordFfmpegVersion(await encoder.VersionAsync(cancellationToken));
            return await encoder.EncodeAsync(
                source,
                configuration ?? throw new InvalidOperationException(
                    "The automatic encoding session is missing its Encoding Profile snapshot."),
                cancellationToken);
        }

        MediaProbeRunner? probeRunner = null;
        // With an encoding configuration FFprobe is mandatory, while without one it is optional. A
        // blank path leaves the probe runner null and the planner runs without probing.
        var optionalFfprobePath = configuration is null
            ? arguments.Optional("ffprobe")
            : arguments.Require("ffprobe");
        if (!string.IsNullOrWhiteSpace(optionalFfprobePath))
            probeRunner = new MediaProbeRunner(optionalFfprobePath);

        return await MediaInputPlanner.CreatePreEncodedAsync(
            arguments, configuration, probeRunner, cancellationToken);
    }

    /// <summary>
    /// Reads the one-time packaging token and trims it. A missing or whitespace-only value throws
    /// before any packaging work begins.
    /// </summary>
    internal static string ReadPackagingToken()
    {
        var packagingToken = Environment.GetEnvironmentVariable("MISAVEX_PACKAGING_TOKEN")?.Trim();
        if (string.IsNullOrWhiteSpace(packagingToken))
            throw new InvalidOperationException(
                "Set MISAVEX_PACKAGING_TOKEN to the one-time Packaging Access Token before running package.");
        return packagingToken;
    }

    /// <summary>
    /// An existing folder with any entry is refused; a missing folder is created, and an existing
    /// empty one is kept, since CreateDirectory does nothing for it.
    /// </summary>
    internal static void EnsureEmptyOutput(string outputRoot)
    {
        if (Directory.Exists(outputRoot) && Directory.EnumerateFileSystemEntries(outputRoot).Any())
            throw new InvalidOperationException("The output folder must be empty to prevent accidental overwrite.");
        Directory.CreateDirectory(outputRoot);
    }

    /// <summary>
    /// Normalizes an output path supplied by the server into a relative, forward-slash path. For
    /// example "\\dash\\hd\\" becomes "dash/hd", and blank input or "/" alone becomes ".".
    /// </summary>
    internal static string NormalizeOutputPath(string value)
    {
        var normalized = string.IsNullOrWhiteSpace(value) ? "." : value.Trim().Replace('\\', '/').Trim('/');
        if (normalized.Length == 0) return ".";
        if (normalized == ".") return normalized;
        // Rooted paths, drive colons, line breaks, "." or ".." segments and empty segments are
        // refused. For example "a//b", "hd/../x" and "C:/out" all throw, so the result always
        // stays inside the output root.
        if (Path.IsPathRooted(normalized) || normalized.Contains(':') || normalized.Contains('\r')
            || normalized.Contains('\n') || normalized.Split('/').Any(segment => segment is ".." or "." ||
            segment.Length == 0))
        {
            throw new InvalidOperationException("The server returned an unsafe package-output path: " + value);
        }
        return normalized;
    }

    /// <summary>
    /// Maps an exception to an error code: exception types are tested first, in order, then message
    /// keywords, case-insensitively. ArgumentNullException counts as invalid arguments through
    /// inheritance, and a message naming both FFprobe and Shaka gives source_analysis_failed
    /// because that test comes first.
    /// </summary>
    internal static string ClassifyErrorCode(Exception exception)
    {
        return exception switch
        {
            FileNotFoundException => "required_tool_or_input_missing",
            ArgumentException => "invalid_cli_arguments",
            FormatException => "cpix_validation_failed",
            InvalidDataException => "invalid_packaging_profile",
            HttpRequestException => "platform_request_failed",
            OperationCanceledException => "packaging_cancelled",
            _ when exception.Message.Contains("FFprobe", StringComparison.OrdinalIgnoreCase) => "source_analysis_failed",
            _ when exception.Message.Contains("FFmpeg", StringComparison.OrdinalIgnoreCase) => "encoding_failed",
            _ when exception.Message.Contains("Shaka", StringComparison.OrdinalIgnoreCase) => "encryption_packaging_failed",
            _ when exception.Message.Contains("verification", StringComparison.OrdinalIgnoreCase) => "output_verification_failed",
            _ => "local_packaging_failed"
        };
    }

    internal static async Task<int> UploadPackageAsync(
        CliArguments arguments, CancellationToken cancellationToken)
    {
        // The server comes from the option, then the server environment variable, then the
        // built-in address. A resolved profile below replaces this value.
        var server = arguments.Optional("server")
            ?? Environment.GetEnvironmentVariable("MISAVEX_PACKAGER_SERVER")
            ?? "https://packaging.mediapack.example";
        // A session id that is not a GUID throws a FormatException before any file is read.
        var sessionId = Guid.Parse(arguments.Require("session"));
        var protectedOutputRoot = Path.GetFullPath(arguments.Require("input"));
        var uploadConcurrency = ResolveUploadConcurrency(arguments);
        // A dry run only lists local files and prints their count, total bytes and concurrency; no
        // credentials are resolved and no request is made.
        if (arguments.Flag("dry-run"))
        {
            var preview = R2PackageUploader.BuildFileList(protectedOutputRoot);
            Console.WriteLine(
                $"Dry run: {preview.Count:N0} protected files, {preview.Sum(file => file.ByteLength):N0} bytes, " +
                $"up to {uploadConcurrency} parallel transfers.");
            Console.WriteLine("No upload grant was requested and no remote object was changed.");
            return 0;
        }
        ResolvedPackagerCredentials? environmentCredentials = null;
        var packagingToken = Environment.GetEnvironmentVariable("MISAVEX_PACKAGING_TOKEN") ?? string.Empty;
        // A profile option or an empty packaging token switches to profile credentials. Their
        // secrets are registered with the diagnostic log, and the session token is dropped so the
        // client authenticates with the profile alone.
        if (arguments.Has("profile") || string.IsNullOrWhiteSpace(packagingToken))
        {
            environmentCredentials = PackagerCredentialProfileStore.Resolve(
                arguments.Optional("profile"), arguments.Optional("server"),
                arguments.Optional("site-id"), arguments.Optional("access-key"),
                arguments.Optional("packager-kms-token") ?? arguments.Optional("enc-token"),
                null, null, null);
            server = environmentCredentials.Server;
            CrashDiagnostics.Log?.RegisterSecrets([
                environmentCredentials.SiteId.ToString(),
                environmentCredentials.AccessKey,
                environmentCredentials.KmsToken
            ]);
            packagingToken = string.Empty;
        }
        // The packaging token is removed from the process environment once read, so it is not left
        // there for the rest of the run.
        Environment.SetEnvironmentVariable("MISAVEX_PACKAGING_TOKEN", null);

        try
        {
            using var api = new PackagingApiClient(server, packagingToken, null, environmentCredentials);
            // Only the session-token path confirms that the session has the status "completed"
            // before uploading; the profile path skips this check.
            if (environmentCredentials is null)
            {
                var detail = await api.GetSessionAsync(sessionId, cancellationToken);
                if (detail.Status != "completed")
                    throw new InvalidOperationException("The upload command requires a locally completed Packaging Session.");
            }
            await UploadFilesAsync(api, sessionId, protectedOutputRoot,
                uploadConcurrency, cancellationToken);
            return 0;
        }
        finally
        {
            packagingToken = string.Empty;
        }
    }

    /// <summary>
    /// Uploads a protected output folder and publishes it. The lock is held for the whole method,
    /// the checkpoint is saved unpublished before any network call and saved again as published
    /// only after the server completes the upload.
    /// </summary>
    internal static async Task UploadFilesAsync(
        PackagingApiClient api, Guid sessionId, string protectedOutputRoot, int uploadConcurrency,
        CancellationToken cancellationToken)
    {
        using var uploadLock = AcquireUploadLock(protectedOutputRoot);
        var checkpoint = new UploadRecoveryCheckpoint(api.ServerUrl, sessionId,
            Path.GetFullPath(protectedOutputRoot), false);
        checkpoint.Save();
        Console.WriteLine("Requesting a short-lived, package-prefix-scoped MISAVEX upload grant...");
        // The grant's object prefix and expiry drive the messages below; the package id is the
        // last segment of that prefix.
        var grant = await api.CreateUploadGrantAsync(sessionId, cancellationToken);
        Console.WriteLine($"Uploading protected files to {grant.PublicBaseUrl}/{grant.ObjectPrefix} " +
            $"(grant expires {grant.ExpiresAt:O})...");
        var localInventory = R2PackageUploader.BuildFileList(protectedOutputRoot);
        var estimatedBytes = localInventory.Sum(file => file.ByteLength);
        // Trailing slashes are removed before the split, so a prefix such as "packages/abc123/"
        // gives the package id "abc123".
        var packageId = grant.ObjectPrefix.TrimEnd('/').Split('/').Last();
        Console.WriteLine($"Package ID: {packageId}; files: {localInventory.Count:N0}; " +
            $"estimated upload: {estimatedBytes:N0} bytes; " +
            $"parallel transfers: {uploadConcurrency}; automatic retries: {UploadRetryPolicy.MaximumAttempts - 1} with backoff.");
        // Upload progress starts at 85 so the first report, at least 86, always wins. The
        // compare-exchange loop lets only a strictly higher percent replace the stored one, even
        // when reports arrive on several threads, so the shown progress never moves backwards.
        var lastUploadPercent = 85;
        void ReportUploadProgress(int completed, int total, string relativePath)
        {
            var uploadPercent = CalculateUploadPercent(completed, total);
            int observedPercent;
            do
            {
                observedPercent = Volatile.Read(ref lastUploadPercent);
                if (uploadPercent <= observedPercent) return;
            }
            while (Interlocked.CompareExchange(ref lastUploadPercent, uploadPercent, observedPercent) != observedPercent);

            CliProgress.Phase("uploading", uploadPercent,
                $"Uploaded {completed:N0} of {total:N0} protected files · {relativePath}");
        }
        // A "presigned-urls" grant uses the presigned uploader, which works through the API
        // client. Any other mode uses the R2 uploader with the grant, plus a callback that
        // requests a fresh grant for long transfers.
        var uploadedFiles = grant.UploadMode == "presigned-urls"
            ? await new PresignedPackageUploader()
                .UploadAsync(protectedOutputRoot, api, sessionId, uploadConcurrency,
                    cancellationToken, ReportUploadProgress)
            : await new R2PackageUploader()
                .UploadAsync(protectedOutputRoot, grant, uploadConcurrency, cancellationToken,
                    ReportUploadProgress,
                    ct => api.CreateUploadGrantAsync(sessionId, ct));
        // The uploaded inventory must match the local listing in both file count and total bytes;
        // any difference throws before the completion request, so nothing is published.
        if (uploadedFiles.Count != localInventory.Count ||
            uploadedFiles.Sum(file => file.ByteLength) != estimatedBytes)
            throw new InvalidDataException("The completed upload inventory does not match the local file count and byte total.");

        Console.WriteLine($"Local upload verification passed: {uploadedFiles.Count:N0} files, {uploadedFiles.Sum(file => file.ByteLength):N0} bytes.");
        Console.WriteLine("Upload complete. MISAVEX is verifying object sizes, manifest paths, and package KIDs...");
        // Progress moves to 99 only after the local check passes; the server's verification
        // happens in the completion call that follows.
        CliProgress.Phase("uploading", 99, "Upload complete · MISAVEX is verifying protected objects and package KIDs...");
        // The checkpoint is marked published only after CompleteUploadAsync returns, so a failure
        // during completion leaves it saved as unpublished.
        var result = await api.CompleteUploadAsync(
            sessionId, new CompleteUploadRequest(uploadedFiles), cancellationToken);
        (checkpoint with { Published = true }).Save();
        Console.WriteLine(
            $"MISAVEX published {result.ObjectCount} protected objects " +
            $"({result.TotalBytes:N0} bytes). Inventory SHA-256: {result.InventorySha256}");
        foreach (var output in result.Outputs)
        {
            foreach (var manifest in output.ManifestUrls)
                Console.WriteLine(
                    $"Published {output.PackagingFormat} {manifest.Key.ToUpperInvariant()}: {manifest.Value}");
        }
        Console.WriteLine("The published package is now available in Developer Tools → License Token Lab.");
    }

    /// <summary>
    /// Opens a lock file beside the output folder with FileShare.None, so a second upload of the
    /// same folder fails to open it. The caller's using statement releases it.
    /// </summary>
    internal static FileStream AcquireUploadLock(string outputRoot)
    {
        // Trailing separators are removed first, so "C:\out\pkg\" and "C:\out\pkg" both give
        // "C:\out\pkg.misavex-upload.lock".
        var lockPath = Path.GetFullPath(outputRoot).TrimEnd(
            Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + ".misavex-upload.lock";
        try
        {
            return new FileStream(lockPath, FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException exception)
        {
            // The sharing failure is rethrown with a readable message, keeping the original
            // exception as the inner exception.
            throw new IOException(
                "Another upload may be using this protected folder. Close that upload before resuming.",
                exception);
        }
    }

    /// <summary>
    /// Maps file progress onto the range 86 to 98. For example 5 of 10 gives 86 + floor(6) = 92, 10
    /// of 10 gives 98, and a total of 0 or less gives 86.
    /// </summary>
    internal static int CalculateUploadPercent(int completed, int total)
    {
        if (total <= 0) return 86;
        // Clamping keeps a count above the total from going past 98 and a negative count from
        // dropping below 86.
        var completedFiles = Math.Clamp(completed, 0, total);
        // The multiplication is done in double, so 12 times a large file count cannot overflow an
        // int.
        return 86 + (int)Math.Floor(12d * completedFiles / total);
    }

    /// <summary>
    /// Decides whether to upload in this order: --no-upload, then --upload, then the upload
    /// environment variable, then the config file, then defaultValue, then true. For example
    /// --upload false with the variable set to "true" gives false.
    /// </summary>
    internal static bool ResolveUploadEnabled(CliArguments arguments, bool? defaultValue = null)
    {
        if (arguments.Flag("no-upload"))
            return false;

        var commandValue = arguments.Optional("upload");
        if (commandValue != null)
            return ParseBoolean(commandValue, "--upload");

        var environmentValue = Environment.GetEnvironmentVariable("MISAVEX_UPLOAD_ENABLED");
        if (!string.IsNullOrWhiteSpace(environmentValue))
            return ParseBoolean(environmentValue, "MISAVEX_UPLOAD_ENABLED");

        var configurationPath = arguments.Optional("config");
        // When a config file is named, a missing upload setting in it gives true, and defaultValue
        // is not consulted.
        if (configurationPath != null)
            return CliFileConfigurationReader.ReadUploadEnabled(configurationPath) ?? true;

        return defaultValue ?? true;
    }

    /// <summary>
    /// Returns 4 when the option is absent; a non-integer value throws, and any integer is passed
    /// to the uploader's normalization.
    /// </summary>
    internal static int ResolveUploadConcurrency(CliArguments arguments)
    {
        var value = arguments.Optional("upload-concurrency");
        if (value == null)
            return 4;
        if (!int.TryParse(value, out var concurrency))
            throw new ArgumentException("--upload-concurrency must be an integer between 1 and 32.");
        return R2PackageUploader.NormalizeConcurrency(concurrency);
    }
}
