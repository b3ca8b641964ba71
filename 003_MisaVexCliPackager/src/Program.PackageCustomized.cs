/*
 * The Fully Customized Parameters mode of the package command. The environment's credentials come
 * from the options, a credentials file, a saved profile or the MISAVEX_PACKAGER_* variables, and
 * leave the process environment before any tool starts. The options are planned and the inputs
 * probed, then a customized Packaging Session is created, which answers with the package outputs
 * and a short-lived one-use token for CPIX. The source is encoded when it needs to be, audio-only
 * tracks that are not AAC are converted, and every output gets its keys through CPIX, is packaged
 * by Shaka Packager, has its audio sets split and labelled, receives the customized manifest
 * entries and is verified. The clear files are removed, the completion is recorded and the package
 * is uploaded unless upload is off. A failure after the session exists is reported to the server.
 */
using MisaVex.CliPackager;
using MisaVex.Packager.Shared;
using MisaVex.ProtectedContent.Core;

internal partial class Program
{
    /// <summary>
    /// Returns 0 when the package is complete (and uploaded when upload is on); every failure
    /// throws to ExecuteAsync, which prints the redacted message and exits with 1.
    /// </summary>
    private static async Task<int> PackageCustomizedMediaAsync(CliArguments arguments, CancellationToken cancellationToken)
    {
        CliProgress.Phase("validating", 2, "Validating the Fully Customized Parameters...");
        // Options win over the credentials file, which wins over the profile and the environment.
        var file = arguments.Optional("config-file") is { } configurationFile
            ? CustomizedCredentialConfigurationReader.Read(configurationFile)
            : null;
        var credentials = PackagerCredentialProfileStore.Resolve(
            arguments.Optional("profile"), arguments.Optional("server"),
            arguments.Optional("site-id") ?? file?.SiteId,
            arguments.Optional("access-key") ?? file?.AccessKey,
            arguments.Optional("packager-kms-token") ?? arguments.Optional("enc-token") ?? file?.PackagerKmsToken,
            null, null, null);
        CrashDiagnostics.Log?.RegisterSecrets([credentials.SiteId.ToString(), credentials.AccessKey, credentials.KmsToken]);
        // FFprobe, FFmpeg and Shaka Packager never inherit the environment's secrets.
        foreach (var variable in new[] { "MISAVEX_PACKAGER_KMS_TOKEN", "MISAVEX_PACKAGER_ACCESS_KEY", "MISAVEX_PACKAGING_TOKEN" })
            Environment.SetEnvironmentVariable(variable, null);

        var contentName = arguments.Require("content-id");
        var contentId = ContentIdentifier.FromName(contentName);
        var outputRoot = Path.GetFullPath(arguments.Require("output"));
        var shaka = new ShakaPackagerRunner(arguments.Require("shaka"));
        EnsureEmptyOutput(outputRoot);

        CliProgress.Phase("analyzing", 5, "Analyzing the customized inputs...");
        var plan = await CustomizedPackagingPlanner.CreateAsync(arguments, cancellationToken);
        var upload = ResolveUploadEnabled(arguments);
        var configuration = plan.Configuration with { Upload = upload };
        // A missing Shaka Packager stops the run before a session is created for nothing.
        var shakaVersion = await shaka.VersionAsync(cancellationToken);

        CliProgress.Phase("authorizing", 10, "Creating the customized Packaging Session...");
        var created = await PackagingApiClient.CreateCustomizedSessionAsync(credentials.Server,
            credentials.AccessKey, credentials.KmsToken,
            new CreateCustomizedPackagingSessionRequest(credentials.SiteId, contentId,
                arguments.Optional("content-title") ?? contentName, configuration),
            cancellationToken);
        var session = created.Session;
        CrashDiagnostics.Log?.RegisterSecrets([created.PackagingAccessToken]);
        CliProgress.Session(session.Id);
        Console.WriteLine($"Customized Packaging Session {session.Id:D} for content ID {contentId}.");
        // The one-use token authorizes CPIX and the completion; uploads also carry the
        // environment's credentials, which a resumed upload uses on its own.
        using var api = new PackagingApiClient(credentials.Server, created.PackagingAccessToken,
            configuration.KmsQueryParams, credentials);

        MediaInputPlan? inputs = null;
        try
        {
            inputs = await PrepareCustomizedInputsAsync(arguments, plan, cancellationToken);
            PackagingRenditionCatalog.ValidatePlan(inputs);

            var settings = new OutputPackagingSettings(configuration.SegmentDuration, configuration.FragmentDuration,
                configuration.ClearLead, configuration.MpdFileName ?? "manifest.mpd",
                configuration.M3u8FileName ?? "master.m3u8", configuration.GeneratePssh,
                configuration.OnDemand || configuration.OutputSingleFile, configuration.Mp4Subtitle);
            await PackageVerifyAndCompleteAsync(api, session, inputs, shaka, outputRoot, settings, shakaVersion,
                directory =>
                {
                    DashAudioTrackWriter.Apply(Path.Combine(directory, settings.MpdFileName), inputs.AudioInputs);
                    CustomizedManifestWriter.Apply(directory, contentId, configuration, inputs);
                }, cancellationToken);
        }
        catch (Exception exception)
        {
            await ReportFailureAsync(api, session.Id, inputs, shakaVersion, exception);
            throw;
        }

        Console.WriteLine($"Protected package verified and recorded: {outputRoot}");
        await UploadUnlessOffAsync(api, session.Id, outputRoot, arguments, upload, cancellationToken);
        return 0;
    }

    /// <summary>
    /// Turns the plan into the inputs Shaka Packager reads. A master source is encoded once and its
    /// audio becomes the "audio" track under the source audio name, followed by the extra audio
    /// files; pre-encoded plans are used as planned. With --ffmpeg, audio-only files that are not
    /// AAC are converted to AAC beside the clear renditions. With
    /// --ascending_track_order_in_manifest the video tracks are ordered from the smallest up.
    /// </summary>
    private static async Task<MediaInputPlan> PrepareCustomizedInputsAsync(
        CliArguments arguments, CustomizedPackagingPlan plan, CancellationToken cancellationToken)
    {
        var probe = new MediaProbeRunner(arguments.Require("ffprobe"));
        var encoder = arguments.Optional("ffmpeg") is { } ffmpeg ? new FfmpegEncodingRunner(ffmpeg, probe) : null;
        MediaInputPlan? encoded = null;
        string? temporaryDirectory = null;
        try
        {
            IReadOnlyList<MediaAudioInput> audio;
            IReadOnlyList<MediaVideoInput> videos;
            if (plan.SourceEncoding is { } encoding)
            {
                // The planner required --ffmpeg for a source.
                RecordFfmpegVersion(await encoder!.VersionAsync(cancellationToken));
                encoded = await encoder.EncodeAsync(plan.SourcePath!, encoding, cancellationToken);
                temporaryDirectory = encoded.TemporaryDirectory;
                audio = [new MediaAudioInput(plan.SourceAudioLabel, encoded.AudioPath, "audio", plan.SourceAudioLanguage),
                    .. plan.AdditionalAudioInputs ?? Array.Empty<MediaAudioInput>()];
                videos = encoded.VideoInputs
                    .Select(video => video with { OutputName = PackagingRenditionCatalog.OutputFolder(video.Tier) })
                    .ToArray();
            }
            else
            {
                var planned = plan.Inputs ?? throw new InvalidOperationException("The customized plan has no inputs.");
                audio = planned.AudioInputs;
                videos = planned.VideoInputs;
            }

            var converted = new List<MediaAudioInput>(audio.Count);
            foreach (var track in audio)
            {
                if (encoder is null || (encoded is not null && track.Path == encoded.AudioPath) ||
                    (await probe.ProbeAsync(track.Path, cancellationToken)).AudioCodec == "aac")
                {
                    converted.Add(track);
                    continue;
                }
                temporaryDirectory ??= FfmpegEncodingRunner.CreateTemporaryDirectory();
                converted.Add(track with { Path = await encoder.ConvertAudioToAacAsync(track, temporaryDirectory,
                    plan.SourceEncoding?.AudioBitrateKbps ?? 128, cancellationToken) });
            }

            if (plan.Configuration.AscendingTrackOrderInManifest)
                videos = videos.OrderBy(video => video.Height).ThenBy(video => video.Bandwidth ?? 0).ToArray();
            return new MediaInputPlan(converted[0].Path, videos, temporaryDirectory, converted,
                plan.SubtitleInputs ?? [], true);
        }
        catch
        {
            if (temporaryDirectory is not null)
                new MediaInputPlan(string.Empty, [], temporaryDirectory).Cleanup();
            throw;
        }
    }
}
