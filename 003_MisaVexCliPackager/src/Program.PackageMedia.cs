/*
 * The media package command. With credential options it hands over to the Fully Customized
 * Parameters mode; otherwise it runs a guided Packaging Session: the one-time token is taken from
 * the environment and removed from it before any tool starts, the session is read and refused
 * when it cannot start, the inputs are planned (legacy, pre-encoded or encoded once from a source),
 * and every package output gets its keys through CPIX, is packaged by Shaka Packager into its own
 * folder, signalled and verified. The clear renditions are then removed, the completion is reported
 * with the versions and manifest paths, and the package is uploaded unless upload is turned off.
 * A failure after the session was read is reported to the server with its error code and the
 * redacted message.
 */
using System.Runtime.InteropServices;
using MisaVex.CliPackager;
using MisaVex.ContentPackager.Core.Packaging;

internal partial class Program
{
    /// <summary>
    /// Segment and manifest settings shared by every output of one packaging run. Guided sessions
    /// use the defaults apart from the segment duration.
    /// </summary>
    internal sealed record OutputPackagingSettings(
        double SegmentDuration,
        double? FragmentDuration = null,
        double ClearLead = 0,
        string MpdFileName = "manifest.mpd",
        string M3u8FileName = "master.m3u8",
        bool IncludePsshInStream = true,
        bool SingleFile = false,
        bool Mp4Subtitles = false);

    /// <summary>
    /// Returns 0 when the package is complete (and uploaded when upload is on) and 1 after a
    /// reported packaging failure; refusals and argument errors throw to ExecuteAsync.
    /// </summary>
    internal static async Task<int> PackageMediaAsync(CliArguments arguments, CancellationToken cancellationToken)
    {
        if (HasCredentialArguments(arguments))
            return await PackageCustomizedMediaAsync(arguments, cancellationToken);

        CliProgress.Phase("validating", 2, "Validating the packaging command...");
        // The token leaves the process environment before any tool is started, so FFprobe, FFmpeg
        // and Shaka Packager never inherit it.
        var packagingToken = ReadPackagingToken();
        Environment.SetEnvironmentVariable("MISAVEX_PACKAGING_TOKEN", null);
        CrashDiagnostics.Log?.RegisterSecrets([packagingToken]);
        var server = arguments.Optional("server")
            ?? Environment.GetEnvironmentVariable("MISAVEX_PACKAGER_SERVER")
            ?? "https://packaging.mediapack.example";
        var sessionId = Guid.Parse(arguments.Require("session"));
        var outputRoot = Path.GetFullPath(arguments.Require("output"));
        var shaka = new ShakaPackagerRunner(arguments.Require("shaka"));

        using var api = new PackagingApiClient(server, packagingToken);
        CliProgress.Phase("authorizing", 5, "Reading the one-time Packaging Session...");
        var session = await api.GetSessionAsync(sessionId, cancellationToken);
        // Only a newly created session whose token is still valid may start; a session that has
        // started, finished, failed or lost its authorization is refused without a report, so its
        // recorded state stays as it is.
        if (session.TokenExpiresAt <= DateTimeOffset.UtcNow)
            throw new InvalidOperationException(PackagingSessionFeedback.ForUnavailableSession(session with { Status = "expired" }));
        if (session.Status?.Trim().ToLowerInvariant() != "created")
            throw new InvalidOperationException(PackagingSessionFeedback.ForUnavailableSession(session));
        CliProgress.Session(session.Id);
        Console.WriteLine($"Packaging Session {session.Id:D} for {session.ContentTitle ?? session.ContentId}.");

        var shakaVersion = "unknown";
        MediaInputPlan? plan = null;
        try
        {
            EnsureEmptyOutput(outputRoot);
            shakaVersion = await shaka.VersionAsync(cancellationToken);
            CliProgress.Phase("analyzing", 10, "Analyzing the media inputs...");
            plan = await CreateMediaInputPlanAsync(arguments, session, cancellationToken, RecordFfmpegVersion);
            PackagingRenditionCatalog.ValidatePlan(plan);

            var settings = new OutputPackagingSettings(session.EncodingConfiguration?.SegmentDuration ?? 6);
            await PackageVerifyAndCompleteAsync(api, session, plan, shaka, outputRoot, settings, shakaVersion,
                null, cancellationToken);
        }
        catch (Exception exception)
        {
            await ReportFailureAsync(api, session.Id, plan, shakaVersion, exception);
            if (exception is OperationCanceledException)
                throw;
            await Console.Error.WriteLineAsync(PackagingSessionFeedback.ForPackagingFailure(exception.Message));
            return 1;
        }

        Console.WriteLine($"Protected package verified and recorded: {outputRoot}");
        // Upload runs after completion, so an upload failure leaves a completed package that the
        // upload command can publish later.
        await UploadUnlessOffAsync(api, session.Id, outputRoot, arguments, ResolveUploadEnabled(arguments), cancellationToken);
        return 0;
    }

    /// <summary>
    /// Packages and verifies every output of the session in turn, removes the clear inputs and
    /// records the completion with the first output's manifests as the primary ones.
    /// afterPackaging, when given, runs on each output folder before it is verified.
    /// </summary>
    private static async Task PackageVerifyAndCompleteAsync(
        PackagingApiClient api,
        PackagingSession session,
        MediaInputPlan plan,
        ShakaPackagerRunner shaka,
        string outputRoot,
        OutputPackagingSettings settings,
        string shakaVersion,
        Action<string>? afterPackaging,
        CancellationToken cancellationToken)
    {
        var outputs = session.EffectiveOutputs;
        var completed = new List<CompletedOutputRequest>();
        for (var index = 0; index < outputs.Count; index++)
        {
            var directory = await PackageOutputAsync(api, session, outputs[index], plan, shaka, outputRoot,
                settings, index, outputs.Count, cancellationToken);
            afterPackaging?.Invoke(directory);
            CliProgress.Phase("verifying", 60 + 24 * (index + 1) / outputs.Count - 2,
                $"Verifying the manifests of output {index + 1} of {outputs.Count}...");
            completed.Add(VerifyPackagedOutput(outputRoot, directory, outputs[index]));
        }

        // The clear renditions go before completion is reported: a package is never marked
        // complete while unprotected copies remain.
        plan.CleanupOrThrow();
        CliProgress.Phase("recording", 84, "Recording the verified package with MISAVEX...");
        var primary = completed[0].ManifestPaths;
        await api.CompleteAsync(session.Id, new CompletionRequest(
            VersionInfo.Version, shakaVersion, OperatingSystemDescription(),
            primary.TryGetValue("dash", out var dash) ? dash : primary.Values.First(),
            primary, completed), cancellationToken);
    }

    /// <summary>
    /// Removes the clear inputs left by a failed run and reports the failure to the server with
    /// its error code and the redacted message. The report is sent even when the run was cancelled.
    /// </summary>
    private static async Task ReportFailureAsync(
        PackagingApiClient api, Guid sessionId, MediaInputPlan? plan, string shakaVersion, Exception exception)
    {
        plan?.Cleanup();
        CrashDiagnostics.Log?.Write(exception.ToString());
        CliProgress.Phase("failed", null, "Packaging failed; reporting the redacted failure to MISAVEX...");
        await api.FailAsync(sessionId, new FailureRequest(
            VersionInfo.Version, shakaVersion, OperatingSystemDescription(),
            ClassifyErrorCode(exception), SensitiveTextRedactor.Redact(exception.Message)), CancellationToken.None);
    }

    /// <summary>
    /// Uploads the recorded package when upload is on, or says where it stays when it is off.
    /// </summary>
    private static async Task UploadUnlessOffAsync(
        PackagingApiClient api, Guid sessionId, string outputRoot, CliArguments arguments, bool upload,
        CancellationToken cancellationToken)
    {
        if (upload)
        {
            CliProgress.Phase("uploading", 86, "Uploading the protected package to MISAVEX managed storage...");
            await UploadFilesAsync(api, sessionId, outputRoot, ResolveUploadConcurrency(arguments), cancellationToken);
        }
        else
        {
            Console.WriteLine("Upload is off; the protected package stays in the output folder. Publish it later with the upload command.");
        }
    }

    /// <summary>
    /// Packages one output of a session into its folder under outputRoot: exchanges CPIX for its
    /// keys, checks them against the output's declared bindings, runs Shaka Packager, adds WisePlay
    /// signaling when asked and drops clear-key HLS lines. The keys are zeroed before returning.
    /// Returns the output folder.
    /// </summary>
    internal static async Task<string> PackageOutputAsync(
        PackagingApiClient api,
        PackagingSession session,
        PackagingOutput output,
        MediaInputPlan plan,
        ShakaPackagerRunner shaka,
        string outputRoot,
        OutputPackagingSettings settings,
        int index,
        int count,
        CancellationToken cancellationToken)
    {
        var relative = NormalizeOutputPath(output.RelativeOutputPath);
        var directory = relative == "." ? outputRoot : Path.Combine(outputRoot, relative);
        var percent = 60 + 24 * index / count;
        CliProgress.Phase("packaging", percent,
            $"Requesting the content keys of output {index + 1} of {count} ({output.PackagingFormat}, {output.EncryptionScheme})...");
        var response = await api.ExchangeCpixAsync(session.Id, output.OutputId,
            CpixClient.BuildRequest(session, output), cancellationToken);
        var keys = CpixClient.ParseResponse(response, session, output);
        try
        {
            PackagingKeyCatalog.Validate(output, keys);
            CliProgress.Phase("encrypting", percent + 1,
                $"Encrypting output {index + 1} of {count} with Shaka Packager...");
            await shaka.PackageAsync(BuildShakaRequest(plan, output, keys, directory, settings), cancellationToken);
            if (output.DrmSystems.Contains("wiseplay", StringComparer.OrdinalIgnoreCase))
                WisePlaySignaling.Apply(directory, keys, session.ContentId ?? string.Empty, output.EncryptionScheme);
            WisePlaySignaling.RemoveClearKeyHlsSignaling(directory);
            return directory;
        }
        finally
        {
            foreach (var key in keys) key.Dispose();
        }
    }

    /// <summary>
    /// Verifies one packaged output against its declared keys and DRM systems and returns its
    /// completion entry, with manifest paths relative to outputRoot in forward-slash form.
    /// </summary>
    internal static CompletedOutputRequest VerifyPackagedOutput(string outputRoot, string directory, PackagingOutput output)
    {
        var manifests = OutputVerifier.VerifyManifests(directory, output.PackagingFormat, output.Keys, output.DrmSystems);
        return new CompletedOutputRequest(output.OutputId, NormalizeOutputPath(output.RelativeOutputPath),
            manifests.ToDictionary(pair => pair.Key,
                pair => Path.GetRelativePath(outputRoot, pair.Value).Replace('\\', '/')));
    }

    /// <summary>
    /// One stream per audio, video and subtitle input, each in its own folder, each encrypted with
    /// the key PackagingKeyCatalog selects for its track. dash-* formats write a DASH manifest,
    /// hls-* an HLS master playlist and cmaf-* both. With FairPlay every key carries its KID as IV
    /// and skd://KID as key URI.
    /// </summary>
    private static ShakaPackagingRequest BuildShakaRequest(
        MediaInputPlan plan,
        PackagingOutput output,
        IReadOnlyList<ClearPackagingKey> keys,
        string directory,
        OutputPackagingSettings settings)
    {
        var format = output.PackagingFormat.Trim().ToLowerInvariant();
        var dash = format.StartsWith("dash", StringComparison.Ordinal) || format.StartsWith("cmaf", StringComparison.Ordinal);
        var hls = format.StartsWith("hls", StringComparison.Ordinal) || format.StartsWith("cmaf", StringComparison.Ordinal);
        if (!dash && !hls)
            throw new InvalidDataException($"The package output uses an unsupported packaging format: {output.PackagingFormat}.");
        var fairPlay = output.DrmSystems.Contains("fairplay", StringComparer.OrdinalIgnoreCase);

        var streams = new List<ShakaStream>();
        foreach (var audio in plan.AudioInputs)
        {
            streams.Add(new ShakaStream(audio.Path, "audio", audio.OutputName,
                output.EncryptAudio ? PackagingKeyCatalog.Select(keys, "audio").TrackType : null,
                audio.Language, audio.Label, audio.Bandwidth));
        }
        foreach (var video in plan.VideoInputs)
        {
            streams.Add(new ShakaStream(video.Path, "video",
                video.OutputName ?? PackagingRenditionCatalog.OutputFolder(video.Tier),
                PackagingKeyCatalog.Select(keys, video.TrackType).TrackType,
                video.Language, video.Label, video.Bandwidth));
        }
        foreach (var subtitle in plan.SubtitleInputs)
        {
            streams.Add(new ShakaStream(subtitle.Path, "text", subtitle.OutputName, null,
                subtitle.Language, subtitle.Label, Format: settings.Mp4Subtitles ? "mp4" : subtitle.Format));
        }

        var rawKeys = keys.Select(key => new ShakaRawKey(
            key.TrackType,
            FairPlayContentIv.FromKeyId(key.KeyId),
            key.KeyBytes,
            fairPlay ? FairPlayContentIv.FromKeyId(key.KeyId) : null,
            fairPlay ? "skd://" + key.KeyId : null)).ToArray();
        return new ShakaPackagingRequest(directory, streams, rawKeys, output.EncryptionScheme, output.DrmSystems,
            dash ? settings.MpdFileName : null, hls ? settings.M3u8FileName : null,
            settings.SegmentDuration, settings.FragmentDuration, settings.ClearLead,
            settings.IncludePsshInStream, settings.SingleFile);
    }

    /// <summary>Shows the FFmpeg version line and keeps it in the diagnostic log.</summary>
    private static void RecordFfmpegVersion(string version)
    {
        CrashDiagnostics.Log?.Write("FFmpeg: " + version);
        Console.WriteLine($"Using {version}.");
    }

    private static string OperatingSystemDescription() =>
        $"{RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture})";
}
