/*
 * Turns parsed command-line arguments into a CustomizedPackagingPlan in one pass of CreateAsync.
 * That pass checks options in a fixed order, probes every input file, and stops at the first
 * problem: ArgumentException for a bad option and InvalidDataException for unusable media. There
 * are two input paths. Either one master source is encoded into a ladder of renditions trimmed to
 * the source size, or pre-encoded files are sorted into track types by height and given unique
 * output folders. Both paths add to one list of original inputs, and that list later decides
 * whether the package is audio-only, which sets key protection and audio encryption. The small
 * parsers at the end hold the range and format rules that every option shares.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace MisaVex.CliPackager;

public static partial class CustomizedPackagingPlanner
{
    /// <summary>
    /// Frame-rate ceiling for the maximum-compatibility profile. It is the default cap when that
    /// profile encodes a source, the upper bound an explicit --max_frame_rate may take with that
    /// profile, and the limit checked on pre-encoded inputs.
    /// </summary>
    private const int MaximumCompatibilityFrameRate = 24;
    /// <summary>
    /// Every accepted option, in hyphenated form with ordinal comparison. Any other name makes
    /// CreateAsync fail, and the error prints names back in the underscored form used in every
    /// message.
    /// </summary>
    private static readonly IReadOnlySet<string> SupportedArguments = new HashSet<string>(
    [
        "server", "output", "shaka", "ffmpeg", "ffprobe",
        "packager-kms-token", "enc-token", "profile", "progress-format", "listen-for-cancel",
        "diagnostic-log", "site-id", "access-key", "content-id", "content-title", "config-file",
        "dash", "hls", "cmaf", "input-file", "input", "audio", "subtitle", "multi-key",
        "packaging-profile", "key-protection",
        "input-source", "encoding-ladder", "source-audio-name", "source-audio-language",
        "video-codec", "audio-bitrate-kbps", "encoding-preset", "rate-control", "max-frame-rate",
        "allow-upscale", "drm-systems", "encrypt-audio", "skip-audio-encryption", "clear-lead",
        "segment-duration", "fragment-duration", "max-sd-height", "max-hd-height", "max-uhd1-height",
        "max-full-hd-height", "on-demand", "output-single-file", "mpd-filename", "m3u8-filename",
        "mp4-subtitle", "generate-tracktype-manifests", "enable-average-bandwidth-mpd",
        "show-content-info", "stop-indicator", "quiet", "license-url", "kms-query-params",
        "generate-pssh", "ascending-track-order-in-manifest", "wiseplay-drm", "upload", "no-upload",
        "upload-concurrency", "storage-connection-id", "force"
    ], StringComparer.Ordinal);

    /// <summary>
    /// Runs every check before anything is built, so a returned plan has passed all of them.
    /// Probing is asynchronous and takes the cancellation token. Steps that rely on earlier results
    /// keep their order: the duration of the first probed file becomes the reference for later
    /// files, the output folder set fills up as tracks are added, and the audio-only decision comes
    /// only after all inputs are known.
    /// </summary>
    public static async Task<CustomizedPackagingPlan> CreateAsync(CliArguments arguments, CancellationToken cancellationToken)
    {
        // This runs before the unknown-name check. The blocked modes are not in
        // SupportedArguments, so they would otherwise get only the generic unsupported-parameter
        // message instead of their specific one.
        RejectUnsupportedModes(arguments);
        string[] unknown = arguments.Names.Where(name => !SupportedArguments.Contains(name)).ToArray();
        if (unknown.Length > 0)
            throw new ArgumentException("Unsupported customized Packager parameter(s): " + string.Join(", ", unknown.Select(name => "--" + name.Replace('-', '_'))) + ".");
        if (arguments.Has("force"))
            throw new ArgumentException("MISAVEX does not overwrite an existing package with -f. Use a new empty output folder so verified history cannot be mixed with stale files.");

        // Keeps each protocol flag whose value parses as true. A flag given as false is dropped,
        // so "--dash false --hls true" counts as one protocol.
        string[] manifestProtocols = new[] { "dash", "hls", "cmaf" }.Where(name => ReadBoolean(arguments, name, false)).ToArray();
        string packagingProfile = (arguments.Optional("packaging-profile") ?? "custom-single").Trim().ToLowerInvariant();
        bool profileEncodes = packagingProfile is "modern-multi-drm" or "maximum-compatibility";
        if (packagingProfile is not "custom-single" and not "modern-multi-drm" and not "maximum-compatibility")
            throw new ArgumentException("--packaging_profile must be modern-multi-drm or maximum-compatibility.");
        // Custom-single needs exactly one protocol because manifestProtocols[0] becomes the output
        // protocol later on. Both profiles force cmaf and so forbid the protocol flags.
        if (packagingProfile == "custom-single" && manifestProtocols.Length != 1)
            throw new ArgumentException("Fully Customized Parameters mode requires exactly one of --dash, --hls, or --cmaf.");
        if (packagingProfile != "custom-single" && manifestProtocols.Length != 0)
            throw new ArgumentException("Do not combine --packaging_profile with --dash, --hls, or --cmaf; the profile defines every protected output.");

        string ffprobe = arguments.Require("ffprobe");
        MediaProbeRunner probeRunner = new(ffprobe);
        // The height thresholds form a strictly rising chain, since each minimum is the previous
        // maximum plus one. With the defaults 480 and 1080, --max_hd_height must lie in 481 to
        // 4320. When --max_full_hd_height is absent, maxFullHd equals maxHd, so the full-HD band
        // is empty and --max_uhd1_height must exceed maxHd.
        int maxSd = ReadInt(arguments, "max-sd-height", 480, 1, 4320);
        int maxHd = ReadInt(arguments, "max-hd-height", 1080, maxSd + 1, 4320);
        int maxFullHd = arguments.Has("max-full-hd-height")
            ? ReadInt(arguments, "max-full-hd-height", 1080, maxHd + 1, 4320)
            : maxHd;
        int maxUhd1 = ReadInt(arguments, "max-uhd1-height", 2160, maxFullHd + 1, 8640);
        bool generateBandwidth = ReadBoolean(arguments, "enable-average-bandwidth-mpd", false);
        double segmentDuration = ReadDouble(arguments, "segment-duration", 6.0, 1.0, 60.0);
        string rateControl = (arguments.Optional("rate-control") ?? "smart-quality-vbr").Trim().ToLowerInvariant();
        if (rateControl is not "smart-quality-vbr" and not "predictable-bitrate")
            throw new ArgumentException("--rate_control must be smart-quality-vbr or predictable-bitrate.");

        string? sourcePath = arguments.Optional("input-source")?.Trim();
        // The values of --input_file and --input are merged, so both spellings work together.
        InputDescriptor[] optionalVideoInputs = arguments.Many("input-file")
            .Concat(arguments.Many("input")).Select(ParseDescriptor).ToArray();
        InputDescriptor[] audioInputs = arguments.Many("audio").Select(ParseDescriptor).ToArray();
        // probedInputs holds the video descriptors followed by the --audio descriptors. The probing
        // loop handles them all alike and tells them apart through explicitAudio.
        InputDescriptor[] probedInputs = optionalVideoInputs.Concat(audioInputs).ToArray();
        // Full paths compared without case. A later check uses this set to find --audio files that
        // turn out to contain video, even when a path was written differently.
        HashSet<string> explicitAudio = audioInputs.Select(descriptor => Path.GetFullPath(descriptor.Path))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(sourcePath) && optionalVideoInputs.Length > 0)
            throw new ArgumentException("Use either --input_source for one master source or repeated --input_file values for pre-encoded video tracks, not both.");
        // In source mode no further file is needed, so the lower bound applies only without
        // --input_source. The cap of 32 covers files given with and without a source.
        if (probedInputs.Length > 32 || (string.IsNullOrWhiteSpace(sourcePath) && probedInputs.Length < 1))
            throw new ArgumentException("Use between one and 32 combined --input_file and --audio values.");

        List<MediaVideoInput> videoTracks = [];
        List<MediaAudioInput> audioTracks = [];
        List<CustomizedPackagingInput> originals = [];
        // One set shared by every UniqueFolder call in this method, so no two tracks get the same
        // output folder.
        HashSet<string> folders = new(StringComparer.OrdinalIgnoreCase);
        // The source audio name must be 1 to 160 characters with no line breaks. The language is
        // normalized by NormalizeLanguage, or stays null when not given.
        string sourceAudioName = arguments.Optional("source-audio-name") is { } sourceName ? RequiredMetadata(sourceName.Trim(), "source audio name", 160) : "Source audio";
        string? sourceAudioLanguage = arguments.Optional("source-audio-language") is { } sourceLanguage ? NormalizeLanguage(sourceLanguage) : null;
        PackagingEncodingConfiguration? encoding = null;
        double? firstDuration = null;

        if (!string.IsNullOrWhiteSpace(sourcePath))
        {
            // Source mode reserves "audio" for the source's own audio. Any extra --audio file then
            // gets audio-02, audio-03 and so on.
            folders.Add("audio");
            EnsureLocalInput(sourcePath, "source");
            // The returned path is not used, so this call matters only for the check it makes on
            // the ffmpeg option.
            arguments.Require("ffmpeg");
            MediaProbeResult sourceMedia = await probeRunner.ProbeAsync(sourcePath, cancellationToken).ConfigureAwait(false);
            // The source duration becomes the reference that every later input in the probing loop
            // is compared against.
            firstDuration = sourceMedia.DurationSeconds;
            WarnShortSource(sourceMedia);
            if (!sourceMedia.HasAudio)
                throw new InvalidDataException("Customized source encoding requires a master source containing audio, with optional video.");
            // The default ladder holds four tiers. Each tier name goes through
            // PackagingRenditionCatalog.NormalizeTier before the count and duplicate checks, so
            // two spellings that normalize to the same tier count as a duplicate.
            string[] requestedTiers = (arguments.Optional("encoding-ladder") ?? "sd,hd,full-hd,uhd").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(PackagingRenditionCatalog.NormalizeTier).ToArray();
            if (requestedTiers is not { Length: >= 1 and <= 5 } || requestedTiers.Distinct(StringComparer.Ordinal).Count() != requestedTiers.Length)
                throw new ArgumentException("--encoding_ladder must contain one to five unique tiers: sd,hd,full-hd,uhd,uhd2.");
            if (ReadBoolean(arguments, "allow-upscale", false))
                throw new ArgumentException("MISAVEX standard packaging does not upscale source video. Remove --allow_upscale; the encoder automatically keeps only selected renditions at or below the analyzed source.");
            // An explicit --max_frame_rate wins and must lie in 1 to 120. Without it,
            // maximum-compatibility caps at 24 and other profiles leave the cap null. A null cap
            // makes the comparison below false, so only an explicit value above 24 with that
            // profile is rejected.
            int? frameRateCap = arguments.Has("max-frame-rate")
                ? ReadInt(arguments, "max-frame-rate", MaximumCompatibilityFrameRate, 1, 120)
                : packagingProfile == "maximum-compatibility" ? MaximumCompatibilityFrameRate : null;
            if (packagingProfile == "maximum-compatibility" && frameRateCap > MaximumCompatibilityFrameRate)
                throw new ArgumentException("--packaging_profile maximum-compatibility requires --max_frame_rate 24 or lower. Choose modern-multi-drm when a higher frame rate is more important than the four-platform compatibility path.");
            // An audio-only source gets no renditions, and the empty ladder is accepted only
            // because HasVideo is false.
            PackagingEncodingRendition[] renditions = sourceMedia.HasVideo
                ? SelectSourceAwareRenditions(requestedTiers, sourceMedia.Width, sourceMedia.Height, frameRateCap)
                : [];
            if (sourceMedia.HasVideo && renditions.Length == 0)
                throw new InvalidDataException($"The source is {sourceMedia.Width}x{sourceMedia.Height}, below every selected rendition. Select a rendition at or below the source dimensions; MISAVEX never upscales standard packages.");
            string[] effectiveTiers = renditions.Select(item => item.Tier).ToArray();
            // The ladder is reported when it was trimmed. For example, a requested
            // "sd,hd,full-hd,uhd" on a source smaller than the uhd rendition comes back without
            // uhd, and the message lists the labels actually used.
            if (sourceMedia.HasVideo && !requestedTiers.SequenceEqual(effectiveTiers, StringComparer.Ordinal))
                Console.WriteLine($"Source-aware ladder: analyzed {sourceMedia.Width}x{sourceMedia.Height}; using {string.Join(", ", renditions.Select(item => item.Label))}. Renditions larger than the source were removed and upscaling is disabled.");
            string videoCodec = (arguments.Optional("video-codec") ?? "h264").Trim().ToLowerInvariant();
            // "hevc" is accepted as another spelling and stored as "h265" before validation, so
            // later code sees only h264, h265 or av1.
            if (videoCodec == "hevc")
                videoCodec = "h265";
            if (videoCodec is not ("h264" or "h265" or "av1"))
                throw new ArgumentException("--video_codec must be h264, h265, or av1.");
            if (packagingProfile == "maximum-compatibility" && videoCodec != "h264")
                throw new ArgumentException("--packaging_profile maximum-compatibility requires --video_codec h264. Choose modern-multi-drm for HEVC or AV1 output.");
            string preset = (arguments.Optional("encoding-preset") ?? "balanced").Trim().ToLowerInvariant();
            if (preset is not ("fast" or "balanced" or "high-quality" or "archival"))
                throw new ArgumentException("--encoding_preset must be fast, balanced, high-quality, or archival.");
            // The mode string depends on whether the source has video. Audio is encoded as AAC at
            // --audio_bitrate_kbps, which is 32 to 512 with a default of 128. The configuration is
            // checked again by PackagingRenditionCatalog.ValidateConfiguration before use.
            encoding = new PackagingEncodingConfiguration(
                sourceMedia.HasVideo ? "encode-source" : "encode-audio",
                videoCodec,
                "aac",
                ReadInt(arguments, "audio-bitrate-kbps", 128, 32, 512),
                preset,
                false,
                renditions,
                rateControl,
                segmentDuration);
            PackagingRenditionCatalog.ValidateConfiguration(encoding);
            string sourceFileName = Path.GetFileName(sourcePath);
            // The source appears once as the audio original and once per rendition as a video
            // original. With no video, only the audio entry remains, which later makes the package
            // audio-only.
            originals.Add(new CustomizedPackagingInput(sourceFileName, "audio", sourceAudioName, sourceAudioLanguage, null, 0, 0, null));
            originals.AddRange(renditions.Select(rendition => new CustomizedPackagingInput(sourceFileName, "video", rendition.Label,
                Language: null, VideoBandwidth: rateControl == "predictable-bitrate" ? rendition.TargetBitrateKbps * 1_000L : null,
                Width: rendition.Width, Height: rendition.Height, TrackType: rendition.TrackType)));
        }

        // Probes every pre-encoded or explicit audio file in order. The first file's probed
        // duration becomes the reference when there is no source.
        for (int index = 0; index < probedInputs.Length; index++)
        {
            InputDescriptor descriptor = probedInputs[index];
            EnsureLocalInput(descriptor.Path, "input");
            MediaProbeResult media = await probeRunner.ProbeAsync(descriptor.Path, cancellationToken).ConfigureAwait(false);
            // Every file after the reference is checked for matching duration by
            // FfmpegEncodingRunner.ValidateAudioDuration, using the descriptor name or the file
            // name in its message.
            if (firstDuration is { } duration)
                FfmpegEncodingRunner.ValidateAudioDuration(descriptor.Name ?? Path.GetFileName(descriptor.Path), duration, media.DurationSeconds);
            else
                firstDuration = media.DurationSeconds;
            WarnShortSource(media);
            // The AAC rule applies only without source encoding. A non-AAC audio-only file passes
            // when --ffmpeg is present, while a non-AAC file that has video is always rejected
            // here.
            if (encoding is null && media.HasAudio && media.AudioCodec != "aac")
            {
                if (media.HasVideo || !arguments.Has("ffmpeg"))
                    throw new InvalidDataException("Pre-encoded protected streaming requires AAC audio. Add --ffmpeg to convert audio-only MP3/WAV/FLAC tracks automatically, or use --input_source with --ffmpeg for a video source.");
            }
            if (explicitAudio.Contains(Path.GetFullPath(descriptor.Path)) && media.HasVideo)
                throw new InvalidDataException($"The explicit --audio input {Path.GetFileName(descriptor.Path)} contains video. Provide an audio-only file or use --input_file for a video rendition.");
            if (!media.HasAudio && !media.HasVideo)
                throw new InvalidDataException($"The customized input {Path.GetFileName(descriptor.Path)} has no audio or video stream.");
            // The strict profile checks cover pre-encoded files with video or AAC audio. A non-AAC
            // audio-only file allowed above skips them.
            if (packagingProfile == "maximum-compatibility" && encoding is null && (media.HasVideo || media.AudioCodec == "aac"))
                ValidateMaximumCompatibilityInput(media, Path.GetFileName(descriptor.Path));
            // A :format marker is parsed for every descriptor, but only ParseSubtitle accepts it.
            if (descriptor.SubtitleFormat is not null)
                throw new ArgumentException(":format is valid only on --subtitle values.");
            string? trackType = null;
            long? bandwidth = descriptor.VideoBandwidth;
            // An average bandwidth is derived only when requested, not given, and the duration is
            // known. It is file bytes times 8 divided by seconds, rounded half away from zero,
            // with a minimum of 1. For example, 12,000,000 bytes over 60 s gives 1,600,000 bps.
            if (media.HasVideo && generateBandwidth && bandwidth is null && media.DurationSeconds > 0)
                bandwidth = Math.Max(1, (long)Math.Round(new FileInfo(descriptor.Path).Length * 8.0 / media.DurationSeconds, MidpointRounding.AwayFromZero));
            if (media.HasVideo)
            {
                IReadOnlyList<double> keyFrames = await probeRunner.ProbeVideoKeyFrameTimesAsync(descriptor.Path, cancellationToken).ConfigureAwait(false);
                // Keyframe times are checked against the segment duration by
                // MediaInputPlanner.ValidateSegmentAlignment before the track is accepted.
                MediaInputPlanner.ValidateSegmentAlignment(descriptor.Name ?? Path.GetFileName(descriptor.Path), media.DurationSeconds, keyFrames, segmentDuration);
                trackType = ClassifyTrack(media.Height, maxSd, maxHd, maxFullHd, maxUhd1);
                string folder = UniqueFolder(TrackFolderPrefix(trackType), folders);
                videoTracks.Add(new MediaVideoInput(folder, descriptor.Name ?? Path.GetFileNameWithoutExtension(descriptor.Path),
                    trackType, media.Width, media.Height, Path.GetFullPath(descriptor.Path), folder, descriptor.Language, bandwidth));
            }

            // A file with both audio and video adds an audio track only while none exists. Only
            // the first such file's audio is used, but every audio-only file adds its own track.
            if (media.HasAudio && (!media.HasVideo || audioTracks.Count == 0))
            {
                string audioFolder = UniqueFolder("audio", folders);
                audioTracks.Add(new MediaAudioInput(descriptor.Name ?? Path.GetFileNameWithoutExtension(descriptor.Path), Path.GetFullPath(descriptor.Path), audioFolder, descriptor.Language));
            }

            // Kind is "audio-video", "video" or "audio". The later audio-only test looks for
            // "video" anywhere in this string.
            originals.Add(new CustomizedPackagingInput(Path.GetFileName(descriptor.Path), media.HasAudio && media.HasVideo ? "audio-video" : (media.HasVideo ? "video" : "audio"),
                descriptor.Name, descriptor.Language, bandwidth, media.Width, media.Height, trackType));
        }

        // This also guarantees that audioTracks[0] exists when the pre-encoded plan is built at
        // the end.
        if (encoding is null && audioTracks.Count == 0)
            throw new InvalidDataException("Customized packaging requires at least one audio stream, with optional video.");
        // The index numbers default labels and folders from one, so the first subtitle becomes
        // "Subtitle 1" in folder subtitle-01.
        MediaSubtitleInput[] subtitles = arguments.Many("subtitle").Select((value, index) => ParseSubtitle(value, index)).ToArray();
        string? keyProtectionOption = arguments.Optional("key-protection")?.Trim().ToLowerInvariant();
        if (keyProtectionOption is not null and not ("shaka-standard" or "basic" or "quality-tiered" or "studio"))
            throw new ArgumentException("--key_protection must be shaka-standard, basic, quality-tiered, or studio.");
        bool explicitMultiKey = ReadBoolean(arguments, "multi-key", false);
        // An explicit --key_protection wins. Otherwise custom-single picks studio when --multi_key
        // is true and basic when not, and the profiles use their standard value. Every value other
        // than basic means multi-key.
        string keyProtection = keyProtectionOption ?? (packagingProfile == "custom-single" ? (explicitMultiKey ? "studio" : "basic") : "shaka-standard");
        bool multiKey = keyProtection != "basic";
        // The check runs only when both options are given. For example, "--key_protection basic
        // --multi_key true" derives multiKey false against an explicit true and fails.
        if (keyProtectionOption is not null && arguments.Has("multi-key") && explicitMultiKey != multiKey)
            throw new ArgumentException("--multi_key conflicts with --key_protection. Prefer the explicit key-protection option.");
        // If no original carries video, audio encryption is forced on, because ResolveEncryptAudio
        // returns true for audio-only input. Key protection is then reset to basic with a single
        // key.
        bool audioOnly = !originals.Any(input => input.Kind.Contains("video", StringComparison.Ordinal));
        bool encryptAudio = ResolveEncryptAudio(arguments, keyProtection, multiKey, audioOnly);
        if (audioOnly)
        {
            keyProtection = "basic";
            multiKey = false;
        }
        string? fragmentOption = arguments.Optional("fragment-duration");
        // A fragment may be no shorter than 0.1 s and no longer than the chosen segment duration.
        double? fragmentDuration = fragmentOption is null ? null : ParseDouble(fragmentOption, "--fragment_duration", 0.1, segmentDuration);
        string protocol = packagingProfile == "custom-single" ? manifestProtocols[0] : "cmaf";
        bool onDemand = ReadBoolean(arguments, "on-demand", false);
        bool singleFile = ReadBoolean(arguments, "output-single-file", false);
        if (onDemand && protocol != "dash")
            throw new ArgumentException("--on_demand requires --dash.");
        if (singleFile && protocol != "hls")
            throw new ArgumentException("--output_single_file requires --hls.");
        bool wisePlayRequested = ReadBoolean(arguments, "wiseplay-drm", false);
        // WisePlay-only requests pass for dash in custom-single and for both profiles. The
        // compatibility check further down still has to accept the name.
        if (wisePlayRequested && protocol != "dash" && packagingProfile is not ("modern-multi-drm" or "maximum-compatibility"))
            throw new ArgumentException("--wiseplay_drm requires --dash, --packaging_profile modern-multi-drm, or --packaging_profile maximum-compatibility.");
        // The names are lowercased and duplicates removed, and the WisePlay flag appends its name.
        // The three-name default applies only when the list is still empty, so a request with only
        // the WisePlay flag yields just that one system.
        string[] drmSystems = (arguments.Optional("drm-systems") ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(value => value.ToLowerInvariant()).Concat(wisePlayRequested ? new[] { "wiseplay" } : Array.Empty<string>()).Distinct(StringComparer.Ordinal).ToArray();
        if (drmSystems.Length == 0)
            drmSystems = ["widevine", "playready", "fairplay"];
        HashSet<string> supportedDrmSystems = new(new[] { "widevine", "playready", "fairplay", "wiseplay" }, StringComparer.Ordinal);
        if (drmSystems.Any(value => !supportedDrmSystems.Contains(value)))
            throw new ArgumentException("--drm_systems accepts a comma-separated list of widevine, playready, fairplay, and wiseplay.");
        IReadOnlySet<string> compatibleDrmSystems = CompatibleDrmSystems(packagingProfile, protocol);
        if (drmSystems.Any(value => !compatibleDrmSystems.Contains(value)))
            throw new ArgumentException("The selected --drm_systems are not compatible with this packaging profile or format.");

        // Track types come from the encoding renditions when a source is encoded and from the
        // pre-encoded video tracks otherwise. "audio" is added only when audio is encrypted.
        string[] trackTypes = (encoding?.Renditions.Select(rendition => rendition.TrackType) ?? videoTracks.Select(video => video.TrackType))
            .Concat(encryptAudio ? new[] { "audio" } : Array.Empty<string>()).Distinct(StringComparer.Ordinal).ToArray();
        // Upload is on by default. The --no_upload flag turns it off, and a --upload value must
        // parse as a boolean.
        bool upload = !arguments.Flag("no-upload") && (arguments.Optional("upload") is not { } uploadOption || ParseBoolean(uploadOption, "--upload"));
        CustomizedPackagingConfiguration configuration = new(
            protocol, upload, multiKey, encryptAudio, wisePlayRequested,
            ReadDouble(arguments, "clear-lead", 0, 0, 600), segmentDuration, fragmentDuration,
            maxSd, maxHd, maxUhd1, onDemand, singleFile,
            ManifestName(arguments.Optional("mpd-filename") ?? "manifest.mpd", ".mpd"),
            ManifestName(arguments.Optional("m3u8-filename") ?? "master.m3u8", ".m3u8"),
            ReadBoolean(arguments, "mp4-subtitle", false),
            ReadBoolean(arguments, "generate-tracktype-manifests", false),
            generateBandwidth,
            ReadBoolean(arguments, "show-content-info", false),
            ReadBoolean(arguments, "generate-pssh", true),
            ReadBoolean(arguments, "ascending-track-order-in-manifest", false),
            OptionalHttpUrl(arguments.Optional("license-url"), "--license_url"),
            OptionalQuery(arguments.Optional("kms-query-params")),
            ReadBoolean(arguments, "stop-indicator", false),
            ReadBoolean(arguments, "quiet", false),
            trackTypes, originals.ToArray(),
            subtitles.Select(subtitle => new CustomizedPackagingSubtitle(Path.GetFileName(subtitle.Path), subtitle.Label, subtitle.Language, subtitle.Format)).ToArray(),
            packagingProfile,
            keyProtection,
            maxFullHd,
            drmSystems,
            rateControl,
            OptionalGuid(arguments.Optional("storage-connection-id"), "--storage_connection_id"),
            true);
        // The pre-encoded input plan is built only when nothing is encoded. Its first argument is
        // the path of the first audio track.
        MediaInputPlan? preEncoded = encoding is null ? new MediaInputPlan(audioTracks[0].Path, videoTracks, null, audioTracks, subtitles, true) : null;
        return new CustomizedPackagingPlan(configuration, preEncoded, string.IsNullOrWhiteSpace(sourcePath) ? null : Path.GetFullPath(sourcePath), encoding, subtitles, audioTracks, sourceAudioName, sourceAudioLanguage);
    }

    /// <summary>
    /// Rejects a pre-encoded file that does not meet the maximum-compatibility rules, stopping at
    /// the first failed rule in the order written: audio codec, then video codec, frame rate, pixel
    /// format and HDR, color metadata, H.264 profile, level and reference frames. Audio-only media
    /// leave after the audio check.
    /// </summary>
    public static void ValidateMaximumCompatibilityInput(MediaProbeResult media, string displayName)
    {
        if (media.HasAudio && !string.Equals(media.AudioCodec, "aac", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                $"The pre-encoded input {displayName} uses {media.AudioCodec ?? "an unknown audio codec"}. " +
                "Maximum Compatibility requires AAC audio; use --input_source to create a compatible rendition.");
        }
        if (!media.HasVideo)
            return;
        if (!string.Equals(media.VideoCodec, "h264", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                $"The pre-encoded input {displayName} uses {media.VideoCodec ?? "an unknown video codec"}. " +
                "Maximum Compatibility requires H.264/AVC video; use --input_source to create a compatible rendition.");
        }
        // An unknown frame rate of zero or less fails. The 0.01 tolerance lets a reported 24.005
        // fps pass while 24.1 fails.
        if (media.FrameRate <= 0 || media.FrameRate > MaximumCompatibilityFrameRate + 0.01)
        {
            throw new InvalidDataException(
                $"The pre-encoded input {displayName} reports {media.FrameRate:0.###} fps. " +
                "Maximum Compatibility requires a known frame rate no higher than 24 fps.");
        }
        if (!string.Equals(media.PixelFormat, "yuv420p", StringComparison.OrdinalIgnoreCase)
            || media.RequiresHdrToneMapping)
        {
            throw new InvalidDataException(
                $"The pre-encoded input {displayName} is not 8-bit 4:2:0 SDR video. " +
                "Maximum Compatibility requires yuv420p; genuinely tone-map or convert the source before packaging.");
        }
        if (!string.Equals(media.ColorPrimaries, "bt709", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(media.ColorTransfer, "bt709", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(media.ColorSpace, "bt709", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(media.ColorRange, "tv", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                $"The pre-encoded input {displayName} is missing explicit limited-range BT.709 SDR metadata. " +
                "Use --input_source to create compatible metadata instead of relabeling protected samples.");
        }
        string normalizedProfile = media.VideoProfile?.Trim().ToLowerInvariant() ?? string.Empty;
        if (normalizedProfile is not ("baseline" or "constrained baseline" or "main" or "high"))
        {
            throw new InvalidDataException(
                $"The pre-encoded input {displayName} uses unsupported H.264 profile {media.VideoProfile ?? "unknown"}. " +
                "Maximum Compatibility accepts 8-bit Baseline, Main, or High profile video.");
        }
        // VideoLevel is compared as ten times the H.264 level. For example, a 720-line file allows
        // at most 31 (level 3.1), so a level-4.0 file reporting 40 fails, and anything taller than
        // 1080 lines may reach 52.
        int maximumLevel = media.Height <= 576 ? 30
            : media.Height <= 720 ? 31
            : media.Height <= 1080 ? 41 : 52;
        if (media.VideoLevel <= 0 || media.VideoLevel > maximumLevel)
        {
            throw new InvalidDataException($"The pre-encoded input {displayName} uses H.264 level {media.VideoLevel / 10.0:0.0}. " +
                $"Maximum Compatibility allows at most level {maximumLevel / 10.0:0.0} at this rendition size.");
        }
        if (media.ReferenceFrames != 1)
        {
            throw new InvalidDataException(
                $"The pre-encoded input {displayName} reports {media.ReferenceFrames} H.264 reference frames. " +
                "Maximum Compatibility requires exactly one reference frame for the protected Apple and Windows decoder path.");
        }
    }

    private static void WarnShortSource(MediaProbeResult media)
    {
        // A duration of zero means unknown and does not warn. Any positive duration up to 10
        // seconds only prints a warning and never stops packaging.
        if (media.DurationSeconds > 0 && media.DurationSeconds <= 10.0)
            Console.WriteLine($"Warning: {Path.GetFileName(media.Path)} is only {media.DurationSeconds:0.###} seconds. Check that the input is complete; short clips are allowed.");
    }

    /// <summary>
    /// Any of these names stops planning before other options are read, each with its own message.
    /// </summary>
    private static void RejectUnsupportedModes(CliArguments arguments)
    {
        if (arguments.Has("ncg") || arguments.Has("hls-ncg"))
            throw new ArgumentException("NCG and HLS-NCG packaging are not supported by MISAVEX 6.0.");
        if (arguments.Has("enable-raw-key-encryption") || arguments.Has("keys") ||
            arguments.Has("ncg-cek") || arguments.Has("iv") || arguments.Has("pssh") ||
            arguments.Has("provider") || arguments.Has("disable-encryption"))
        {
            throw new ArgumentException("External clear-key parameters are blocked. Customized mode obtains wrapped MISAVEX keys through one-use CPIX.");
        }
    }

    /// <summary>
    /// One parsed input value: the path plus optional metadata markers. SubtitleFormat defaults to
    /// null, so only a :format marker sets it.
    /// </summary>
    private sealed record InputDescriptor(string Path, string? Name, string? Language, long? VideoBandwidth, string? SubtitleFormat = null);

    /// <summary>
    /// The path is everything before the first marker, and each marker's value runs up to the next
    /// marker. For example, "a.mp4:name='Main':lang=PT-br" gives path a.mp4, name Main and language
    /// pt-BR. Surrounding whitespace and single quotes are removed. A repeated marker keeps its
    /// last value.
    /// </summary>
    private static InputDescriptor ParseDescriptor(string value)
    {
        MatchCollection markers = DescriptorMarkerRegex().Matches(value);
        string path = markers.Count == 0 ? value.Trim() : value[..markers[0].Index].Trim();
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("Every -i/--input_file value requires a file path.");
        string? name = null;
        string? language = null;
        long? bandwidth = null;
        string? format = null;
        for (int index = 0; index < markers.Count; index++)
        {
            Match marker = markers[index];
            // The value begins right after "=" of this marker and ends at the start of the next
            // marker, or at the end of the string.
            int start = marker.Index + marker.Length;
            int end = index + 1 < markers.Count ? markers[index + 1].Index : value.Length;
            string parameterValue = value[start..end].Trim().Trim('\'');
            // Marker names match without case in the regex, so they are lowercased here to reach
            // these cases.
            switch (marker.Groups[1].Value.ToLowerInvariant())
            {
                case "name":
                    name = RequiredMetadata(parameterValue, "input name", 160);
                    break;
                case "lang":
                    language = Language(parameterValue);
                    break;
                case "video_bandwidth":
                    // NumberStyles.None accepts only digits, so signs, spaces and separators fail
                    // before the 1 to 1,000,000,000 bps range check.
                    if (!long.TryParse(parameterValue, NumberStyles.None, CultureInfo.InvariantCulture, out long parsedBandwidth) || parsedBandwidth is < 1 or > 1_000_000_000)
                        throw new ArgumentException(":video_bandwidth must be between 1 and 1000000000 bps.");
                    bandwidth = parsedBandwidth;
                    break;
                case "format":
                    format = RequiredMetadata(parameterValue, "subtitle format", 16).ToLowerInvariant();
                    break;
            }
        }
        return new InputDescriptor(path, name, language, bandwidth, format);
    }

    private static MediaSubtitleInput ParseSubtitle(string value, int index)
    {
        InputDescriptor descriptor = ParseDescriptor(value);
        EnsureLocalInput(descriptor.Path, "subtitle");
        // The file itself must have a .vtt extension, whatever the :format marker says.
        if (Path.GetExtension(descriptor.Path).TrimStart('.').ToLowerInvariant() != "vtt")
            throw new ArgumentException("Customized subtitle inputs must use external VTT files.");
        string subtitleFormat = descriptor.SubtitleFormat ?? "vtt";
        if (subtitleFormat is not ("vtt" or "ttml"))
            throw new ArgumentException("Subtitle :format must be vtt or ttml.");
        return new MediaSubtitleInput(descriptor.Name ?? $"Subtitle {index + 1}", Path.GetFullPath(descriptor.Path), $"subtitle-{index + 1:00}", descriptor.Language, subtitleFormat);
    }

    /// <summary>
    /// Sorts a track by height alone, going up the thresholds in order. With the defaults of 480,
    /// 1080, 1080 and 2160, a height of 720 or 1080 gives video_hd, 1440 gives video_uhd1 and 4320
    /// gives video_uhd2. video_full_hd appears only when maxFullHd is raised above maxHd.
    /// </summary>
    internal static string ClassifyTrack(int height, int maxSd, int maxHd, int maxFullHd, int maxUhd1) => height <= maxSd ? "video_sd" : height <= maxHd ? "video_hd" : height <= maxFullHd ? "video_full_hd" : height <= maxUhd1 ? "video_uhd1" : "video_uhd2";
    /// <summary>
    /// video_uhd1 maps to "video-uhd", and any type not listed falls through to the uhd2 prefix.
    /// </summary>
    private static string TrackFolderPrefix(string trackType) => trackType switch { "video_sd" => "video-sd", "video_hd" => "video-hd", "video_full_hd" => "video-full-hd", "video_uhd1" => "video-uhd", _ => "video-uhd2" };
    /// <summary>
    /// Hands out the bare prefix first, then two-digit suffixes from 02 to 99, so each prefix can
    /// serve at most 99 streams, for example video-hd and then video-hd-02. The set is changed as
    /// names are taken.
    /// </summary>
    private static string UniqueFolder(string prefix, ISet<string> used)
    {
        if (used.Add(prefix)) return prefix;
        for (int suffix = 2; suffix <= 99; suffix++) { string candidate = $"{prefix}-{suffix:00}"; if (used.Add(candidate)) return candidate; }
        throw new InvalidDataException("Too many customized streams use the output prefix " + prefix + ".");
    }
    private static void EnsureLocalInput(string path, string label)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("The customized " + label + " file was not found.", path);
    }
    private static int ReadInt(CliArguments arguments, string name, int fallback, int minimum, int maximum)
    {
        // NumberStyles.None allows only plain digits, so "-5", "+5" or " 5" fail with the same
        // range message as an out-of-range number.
        string? raw = arguments.Optional(name); if (raw is null) return fallback;
        if (!int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out int value) || value < minimum || value > maximum)
            throw new ArgumentException($"--{name.Replace('-', '_')} must be between {minimum} and {maximum}.");
        return value;
    }
    private static double ReadDouble(CliArguments arguments, string name, double fallback, double minimum, double maximum)
    {
        string? raw = arguments.Optional(name); if (raw is null) return fallback;
        return ParseDouble(raw, "--" + name.Replace('-', '_'), minimum, maximum);
    }
    private static double ParseDouble(string value, string name, double minimum, double maximum)
    {
        // The float style accepts signs, decimals and exponents, and the IsFinite check rejects
        // the NaN and infinity forms that parsing would otherwise return.
        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) || !double.IsFinite(parsed) || parsed < minimum || parsed > maximum)
            throw new ArgumentException($"{name} must be between {minimum} and {maximum}.");
        return parsed;
    }
    private static bool ReadBoolean(CliArguments arguments, string name, bool fallback)
    {
        string? raw = arguments.Optional(name); return raw is null ? fallback : ParseBoolean(raw, "--" + name.Replace('-', '_'));
    }
    /// <summary>
    /// Audio-only input forces encryption. Otherwise the skip flag wins over --encrypt_audio, and
    /// with neither given audio is encrypted for every key protection except basic.
    /// </summary>
    internal static bool ResolveEncryptAudio(CliArguments arguments, string keyProtection, bool multiKey, bool audioOnly = false) =>
        audioOnly || (!arguments.Flag("skip-audio-encryption") && ReadBoolean(arguments, "encrypt-audio", keyProtection != "basic"));

    /// <summary>
    /// Both profiles accept all four names. Custom-single narrows the list by protocol: dash allows
    /// three names without the HLS one, hls allows only that one, and cmaf allows the first three.
    /// </summary>
    internal static IReadOnlySet<string> CompatibleDrmSystems(string packagingProfile, string packagingType) => packagingProfile switch
    {
        "modern-multi-drm" => new HashSet<string>(["widevine", "playready", "fairplay", "wiseplay"], StringComparer.Ordinal),
        "maximum-compatibility" => new HashSet<string>(["widevine", "playready", "fairplay", "wiseplay"], StringComparer.Ordinal),
        _ => packagingType == "dash"
            ? new HashSet<string>(["widevine", "playready", "wiseplay"], StringComparer.Ordinal)
            : packagingType == "hls"
                ? new HashSet<string>(["fairplay"], StringComparer.Ordinal)
                : new HashSet<string>(["widevine", "playready", "fairplay"], StringComparer.Ordinal)
    };
    /// <summary>
    /// Matching ignores case and surrounding whitespace. Anything outside these eight words fails,
    /// including an empty string.
    /// </summary>
    private static bool ParseBoolean(string value, string name) => value.Trim().ToLowerInvariant() switch
    {
        "true" or "yes" or "on" or "1" => true,
        "false" or "no" or "off" or "0" => false,
        _ => throw new ArgumentException(name + " must be true or false.")
    };
    private static Guid? OptionalGuid(string? value, string name)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Guid.Empty is rejected along with values that do not parse.
        if (!Guid.TryParse(value.Trim(), out Guid parsed) || parsed == Guid.Empty)
            throw new ArgumentException(name + " must be a non-empty GUID from the MISAVEX Cloud Storage page.");
        return parsed;
    }
    private static string ManifestName(string value, string extension)
    {
        string normalized = value.Trim();
        // Only a bare file name with the expected extension and 1 to 180 characters passes. Rooted
        // paths, separators, colons, line breaks, and "." or ".." are rejected.
        if (normalized.Length is < 1 or > 180 || !normalized.EndsWith(extension, StringComparison.OrdinalIgnoreCase) ||
            Path.IsPathRooted(normalized) || normalized.IndexOfAny(['/', '\\', ':', '\r', '\n']) >= 0 ||
            normalized == "." || normalized == "..")
        {
            throw new ArgumentException("Manifest filename must be a simple relative " + extension + " filename.");
        }
        return normalized;
    }
    private static string? OptionalHttpUrl(string? value, string name)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out Uri? uri) || uri.Scheme is not ("http" or "https"))
            throw new ArgumentException(name + " must be an absolute HTTP or HTTPS URL.");
        // Returns the normalized form from Uri.ToString, not the raw input.
        return uri.ToString();
    }
    private static string? OptionalQuery(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // One or more leading "?" characters are removed, so "?a=1" and "a=1" are stored the same
        // way.
        string normalized = value.Trim().TrimStart('?');
        if (normalized.Length > 1000 || normalized.IndexOfAny(['\r', '\n']) >= 0)
            throw new ArgumentException("--kms_query_params must contain at most 1000 characters without line breaks.");
        return normalized;
    }
    private static string RequiredMetadata(string value, string label, int maximum)
    {
        // Shared by names, labels and formats. The value is returned untrimmed, so callers trim it
        // first when they need to.
        if (string.IsNullOrWhiteSpace(value) || value.Length > maximum || value.IndexOfAny(['\r', '\n']) >= 0)
            throw new ArgumentException($"The {label} must contain 1-{maximum} characters without line breaks.");
        return value;
    }
    /// <summary>
    /// Finds metadata markers anywhere in an input value, with any casing of the marker name. Group
    /// 1 holds the marker name used by ParseDescriptor.
    /// </summary>
    [GeneratedRegex(@":(name|lang|video_bandwidth|format)=", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex DescriptorMarkerRegex();
    /// <summary>
    /// Checks only the shape of a tag: a first part of 2 to 8 letters, then parts of 1 to 8 letters
    /// or digits joined by hyphens. It does not check the tag against any registry.
    /// </summary>
    [GeneratedRegex("^[A-Za-z]{2,8}(?:-[A-Za-z0-9]{1,8})*$", RegexOptions.CultureInvariant)]
    private static partial Regex Bcp47LanguageRegex();

    /// <summary>
    /// Standardizes case by part: the first part is lowercased, a four-letter part is title-cased,
    /// and a two-letter part is uppercased. For example, "ZH-hans" becomes "zh-Hans" and "PT-br"
    /// becomes "pt-BR". A three-digit part such as 419 is left as is.
    /// </summary>
    internal static string NormalizeLanguage(string value)
    {
        string normalized = value.Trim();
        if (normalized.Length is < 2 or > 35 || !Bcp47LanguageRegex().IsMatch(normalized))
            throw new ArgumentException(":lang must be a well-formed BCP 47 language tag such as en, pt-BR, or zh-Hans.");

        string[] parts = normalized.Split('-');
        parts[0] = parts[0].ToLowerInvariant();
        for (int index = 1; index < parts.Length; index++)
        {
            string part = parts[index];
            parts[index] = part.Length switch
            {
                4 when part.All(char.IsAsciiLetter) => char.ToUpperInvariant(part[0]) + part[1..].ToLowerInvariant(),
                2 when part.All(char.IsAsciiLetter) => part.ToUpperInvariant(),
                3 when part.All(char.IsAsciiDigit) => part.ToUpperInvariant(),
                _ => part.ToLowerInvariant()
            };
        }
        return string.Join('-', parts);
    }
    /// <summary>
    /// Keeps the requested tiers whose standard rendition fits within the source in both width and
    /// height. When none fit, it falls back to the single highest-ranked standard tier that does
    /// fit. If the source fits no tier at all, the empty result leads CreateAsync to throw. The
    /// frame-rate cap is applied to each rendition, and the result is sorted by quality rank,
    /// lowest first.
    /// </summary>
    public static PackagingEncodingRendition[] SelectSourceAwareRenditions(IEnumerable<string> requestedTiers, int sourceWidth, int sourceHeight, int? maximumFrameRate)
    {
        PackagingEncodingRendition[] requested = requestedTiers.Select(PackagingRenditionCatalog.StandardRendition).ToArray();
        PackagingEncodingRendition[] selected = requested.Where(rendition => rendition.Width <= sourceWidth && rendition.Height <= sourceHeight).ToArray();
        if (selected.Length == 0 && requested.Length != 0)
        {
            PackagingEncodingRendition? fallback = new[] { "sd", "hd", "full-hd", "uhd", "uhd2" }
                .Select(PackagingRenditionCatalog.StandardRendition)
                .Where(rendition => rendition.Width <= sourceWidth && rendition.Height <= sourceHeight)
                .OrderByDescending(rendition => PackagingRenditionCatalog.QualityRank(rendition.Tier)).FirstOrDefault();
            if (fallback is not null) selected = new[] { fallback };
        }
        return selected.Select(rendition => maximumFrameRate is null ? rendition : PackagingRenditionCatalog.WithMaximumFrameRate(rendition, maximumFrameRate.Value))
            .OrderBy(item => PackagingRenditionCatalog.QualityRank(item.Tier)).ToArray();
    }
    /// <summary>
    /// A thin wrapper, so descriptor :lang values follow the same rules as --source_audio_language.
    /// </summary>
    private static string Language(string value) => NormalizeLanguage(value);
}
