/*
 * Resolves pre-encoded packaging inputs from command-line arguments: one audio file plus one video
 * file per requested quality tier, each checked to exist. When a probe runner is supplied, it runs
 * FFprobe to check stream presence, resolution, codec, frame rate, audio/video duration agreement
 * and keyframe alignment to segment boundaries. MediaInputPlanner.CreatePreEncodedAsync drives
 * these steps in order: configuration, argument parsing, file checks, then probing. The first
 * failure throws, so a plan is returned only when every check passes. MediaProbeRunner wraps
 * FFprobe runs and turns their JSON output into a MediaProbeResult or a sorted list of keyframe
 * times.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MisaVex.CliPackager;

/// <summary>
/// Builds and validates advanced pre-encoded packaging inputs. When a probe runner is supplied,
/// FFprobe validates the inputs as a final step.
/// </summary>
public static class MediaInputPlanner
{
    /// <summary>
    /// Returns the absolute audio path and the video inputs, ordered by quality rank. Throws
    /// ArgumentException for bad or missing arguments, FileNotFoundException for absent files, and
    /// InvalidOperationException when probing finds a mismatch.
    /// </summary>
    public static async Task<MediaInputPlan> CreatePreEncodedAsync(
        CliArguments arguments,
        PackagingEncodingConfiguration? configuration,
        MediaProbeRunner? probeRunner,
        CancellationToken cancellationToken)
    {
        // Configuration errors are reported before any argument is read.
        if (configuration is not null)
        {
            PackagingRenditionCatalog.ValidateConfiguration(configuration);
        }

        var legacyInput = arguments.Optional("input");
        // --input-audio wins when both are given; otherwise the legacy --input file serves as the
        // audio source and may also be the video source below.
        var audioPath = arguments.Optional("input-audio") ?? legacyInput;
        if (string.IsNullOrWhiteSpace(audioPath))
        {
            throw new ArgumentException("Pre-encoded mode requires --input-audio <audio-file> or the legacy --input <media-file>.");
        }
        EnsureFile(audioPath, "pre-encoded audio input");

        // Malformed, unsupported or duplicate --input-rendition values are rejected here, before
        // the unrequested-tier check runs.
        var renditionInputs = ParseRenditions(arguments.Many("input-rendition"));
        var expected = configuration?.Renditions ?? Array.Empty<PackagingEncodingRendition>();
        // The check runs only when the profile lists renditions; otherwise parsed rendition
        // arguments are silently unused. Extra tiers are sorted ordinally so the message is
        // stable, e.g. supplying uhd when only sd and hd are requested names "uhd".
        if (expected.Length != 0)
        {
            var expectedTiers = expected
                .Select(item => PackagingRenditionCatalog.NormalizeTier(item.Tier))
                .ToHashSet(StringComparer.Ordinal);
            var extra = renditionInputs.Keys.Where(tier => !expectedTiers.Contains(tier)).OrderBy(tier => tier, StringComparer.Ordinal).ToArray();
            if (extra.Length != 0)
            {
                throw new ArgumentException(
                    "The Packaging Session does not request these pre-encoded tiers: " +
                    string.Join(", ", extra) + ".");
            }
        }

        var videos = new List<MediaVideoInput>();
        // A legacy session has no renditions, so the single video gets tier full-hd and zero width
        // and height; zeros make the later resolution check skip it.
        if (expected.Length == 0)
        {
            if (string.IsNullOrWhiteSpace(legacyInput))
            {
                throw new ArgumentException("The legacy Packaging Session requires --input <media-file>.");
            }
            EnsureFile(legacyInput, "pre-encoded video input");
            videos.Add(new MediaVideoInput("full-hd", "Video", "video_full_hd", 0, 0,
                Path.GetFullPath(legacyInput)));
        }
        else
        {
            // Videos are added in QualityRank order, not configuration order, so the plan's list
            // order depends only on the tiers.
            foreach (var rendition in expected.OrderBy(item => PackagingRenditionCatalog.QualityRank(item.Tier)))
            {
                var tier = PackagingRenditionCatalog.NormalizeTier(rendition.Tier);
                var path = renditionInputs.GetValueOrDefault(tier);
                if (string.IsNullOrWhiteSpace(path))
                {
                    // The legacy --input stands in only when exactly one rendition is expected;
                    // with two or more, every tier needs its own --input-rendition.
                    if (expected.Length == 1 && !string.IsNullOrWhiteSpace(legacyInput))
                    {
                        path = legacyInput;
                    }
                    else
                    {
                        throw new ArgumentException($"Pre-encoded mode requires --input-rendition \"{tier}=<path>\" for {rendition.Label}.");
                    }
                }
                EnsureFile(path, rendition.Label + " input");
                videos.Add(new MediaVideoInput(tier, rendition.Label, rendition.TrackType,
                    rendition.Width, rendition.Height, Path.GetFullPath(path)));
            }
        }

        // Without a runner, the plan rests on file existence alone. The audio is probed once and
        // its duration is reused for every video comparison.
        if (probeRunner is not null)
        {
            var audioProbe = await probeRunner.ProbeAsync(audioPath, cancellationToken);
            if (!audioProbe.HasAudio)
            {
                throw new InvalidOperationException($"The pre-encoded audio input {Path.GetFileName(audioPath)} does not contain an audio stream.");
            }
            // With no configuration, only the presence of an audio stream is checked, not its
            // codec.
            if (configuration is not null && !CodecMatches(audioProbe.AudioCodec, configuration.AudioCodec))
            {
                throw new InvalidOperationException(
                    $"The pre-encoded audio input uses {audioProbe.AudioCodec ?? "an unknown codec"}; " +
                    $"the Encoding Profile requires {configuration.AudioCodec}.");
            }

            foreach (var video in videos)
            {
                var videoProbe = await probeRunner.ProbeAsync(video.Path, cancellationToken);
                if (!videoProbe.HasVideo)
                {
                    throw new InvalidOperationException($"The {video.Label} input {Path.GetFileName(video.Path)} does not contain a video stream.");
                }
                // Dimensions must match exactly, and are compared only when both expected values
                // are positive.
                if (video.Width > 0 && video.Height > 0 &&
                    (videoProbe.Width != video.Width || videoProbe.Height != video.Height))
                {
                    throw new InvalidOperationException(
                        $"The {video.Label} input is {videoProbe.Width}x{videoProbe.Height}; " +
                        $"the Encoding Profile requires {video.Width}x{video.Height}.");
                }
                if (configuration is not null && !CodecMatches(videoProbe.VideoCodec, configuration.VideoCodec))
                {
                    throw new InvalidOperationException(
                        $"The {video.Label} input uses {videoProbe.VideoCodec ?? "an unknown codec"}; " +
                        $"the Encoding Profile requires {configuration.VideoCodec}.");
                }

                // The tier's profile is looked up again to get its frame-rate cap; for the legacy
                // video, expected is empty, so profile is null and the check is skipped. A
                // tolerance of 0.5 fps applies: with a cap of 30, 29.97 and 30.4 pass, and 30.6
                // fails.
                var profile = expected.FirstOrDefault(item =>
                    PackagingRenditionCatalog.NormalizeTier(item.Tier) == video.Tier);
                if (profile is not null &&
                    profile.MaxFrameRate > 0 &&
                    videoProbe.FrameRate > profile.MaxFrameRate + 0.5)
                {
                    throw new InvalidOperationException(
                        $"The {video.Label} input is {videoProbe.FrameRate:F2} fps; " +
                        $"the Encoding Profile permits at most {profile.MaxFrameRate} fps.");
                }
                // A duration of 0 means FFprobe gave none, and it disables this check. For
                // example, audio at 120.0 s and video at 122.5 s differ by 2.5 s and fail.
                FfmpegEncodingRunner.ValidateAudioDuration(video.Label, audioProbe.DurationSeconds, videoProbe.DurationSeconds);
                // Alignment is checked for every video whenever probing runs; without
                // configuration, the segment length defaults to 6 seconds.
                var keyFrames = await probeRunner.ProbeVideoKeyFrameTimesAsync(video.Path, cancellationToken);
                ValidateSegmentAlignment(
                    video.Label,
                    videoProbe.DurationSeconds,
                    keyFrames,
                    configuration?.SegmentDuration ?? 6);
            }
        }

        return new MediaInputPlan(Path.GetFullPath(audioPath), videos);
    }

    /// <summary>
    /// Requires a keyframe within 0.25 s of time zero and within 0.25 s of every whole multiple of
    /// segmentDuration up to half a second before the end. keyFrameTimes must be sorted ascending,
    /// as ProbeVideoKeyFrameTimesAsync returns it.
    /// </summary>
    public static void ValidateSegmentAlignment(
        string renditionLabel,
        double durationSeconds,
        IReadOnlyList<double> keyFrameTimes,
        double segmentDuration)
    {
        if (segmentDuration is < 1 or > 60)
        {
            throw new ArgumentOutOfRangeException(nameof(segmentDuration), "Segment duration must be between one and 60 seconds.");
        }
        // Index 0 is the earliest keyframe only because the list is sorted. An empty list always
        // fails.
        if (keyFrameTimes.Count == 0 || Math.Abs(keyFrameTimes[0]) > 0.25)
        {
            throw SegmentAlignmentError(renditionLabel, segmentDuration);
        }
        // For segment 6 and duration 20, the boundaries checked are 6, 12 and 18 (18 < 19.5). For
        // duration 18.4, only 6 and 12 are checked, since 18 is not below 17.9. A duration of 0
        // checks no boundaries. Each boundary scans the whole list.
        for (var boundary = segmentDuration; boundary < durationSeconds - 0.5; boundary += segmentDuration)
        {
            if (!keyFrameTimes.Any(time => Math.Abs(time - boundary) <= 0.25))
            {
                throw SegmentAlignmentError(renditionLabel, segmentDuration);
            }
        }
    }

    /// <summary>
    /// The "0.###" format prints 6 rather than 6.000, and 2.5 as 2.5.
    /// </summary>
    private static InvalidOperationException SegmentAlignmentError(string renditionLabel, double segmentDuration) =>
        new(
            $"The {renditionLabel} input is not aligned to {segmentDuration:0.###}-second keyframes. " +
            $"Use Automatic FFmpeg encoding, or encode every rendition with synchronized " +
            $"{segmentDuration:0.###}-second IDR boundaries before using Advanced pre-encoded mode.");

    /// <summary>
    /// Splits at the first '=', so a path may itself contain '='. A leading or trailing '=' is
    /// rejected. The path is trimmed, so "hd=  " stores an empty path, which the caller then treats
    /// as not supplied. Tiers are normalized before the allowed-set and duplicate checks, so two
    /// spellings that normalize alike count as duplicates.
    /// </summary>
    private static Dictionary<string, string> ParseRenditions(IReadOnlyList<string> values)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var value in values)
        {
            var index = value.IndexOf('=');
            if (index <= 0 || index == value.Length - 1)
            {
                throw new ArgumentException("Use --input-rendition \"sd=<path>\", \"hd=<path>\", \"full-hd=<path>\", or \"uhd=<path>\".");
            }
            var tier = PackagingRenditionCatalog.NormalizeTier(value[..index]);
            if (tier is not ("sd" or "hd" or "full-hd" or "uhd"))
            {
                throw new ArgumentException("Unsupported pre-encoded rendition tier: " + tier + ".");
            }
            if (!result.TryAdd(tier, value[(index + 1)..].Trim()))
            {
                throw new ArgumentException("The " + tier + " rendition was supplied more than once.");
            }
        }
        return result;
    }

    /// <summary>
    /// Checks existence only; a relative path is resolved against the current directory.
    /// </summary>
    private static void EnsureFile(string path, string label)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("The " + label + " was not found.", path);
        }
    }

    /// <summary>
    /// Maps profile codec names to FFprobe codec_name values, case- and whitespace-insensitively.
    /// Expected " H265 " and actual "hevc" match, while a null actual never matches. Names not
    /// listed must match literally after lowercasing.
    /// </summary>
    private static bool CodecMatches(string? actual, string expected)
    {
        var actualValue = actual?.Trim().ToLowerInvariant();
        var expectedValue = expected.Trim().ToLowerInvariant();
        return expectedValue switch
        {
            "h264" => actualValue == "h264",
            "h265" or "hevc" => actualValue == "hevc",
            "av1" => actualValue == "av1",
            "aac" => actualValue == "aac",
            _ => actualValue == expectedValue
        };
    }
}

/// <summary>FFprobe validation for advanced packaging inputs.</summary>
public sealed class MediaProbeRunner
{
    /// <summary>
    /// FFprobe executable path, passed to ProcessRunner unchanged.
    /// </summary>
    private readonly string _executablePath;

    public MediaProbeRunner(string executablePath) => _executablePath = executablePath;

    /// <summary>
    /// Returns the first non-empty line of FFprobe's -version output, or "unknown" when the output
    /// has none.
    /// </summary>
    public async Task<string> VersionAsync(CancellationToken cancellationToken)
    {
        var result = await ProcessRunner.RunAsync(_executablePath, ["-version"], cancellationToken);
        if (result.ExitCode != 0)
        {
            throw new InvalidOperationException($"FFprobe exited with code {result.ExitCode}: {First(result.StandardError, result.StandardOutput)}");
        }
        return FirstLine(result.StandardOutput, "unknown");
    }

    /// <summary>
    /// Runs one FFprobe pass with JSON output, limited to the listed stream fields, the
    /// attached_pic disposition and the container duration. Fields missing from the output come
    /// back as null or 0 rather than throwing.
    /// </summary>
    public async Task<MediaProbeResult> ProbeAsync(string inputPath, CancellationToken cancellationToken)
    {
        if (!File.Exists(inputPath))
        {
            throw new FileNotFoundException("The input media file was not found.", inputPath);
        }
        var fullPath = Path.GetFullPath(inputPath);
        var result = await ProcessRunner.RunAsync(
            _executablePath,
            ["-v", "error", "-show_entries",
             "stream=codec_type,codec_name,profile,level,refs,width,height,avg_frame_rate,r_frame_rate,color_primaries,color_transfer,color_space,color_range,pix_fmt:stream_disposition=attached_pic:format=duration",
             "-of", "json", fullPath],
            cancellationToken,
            keepFullOutput: true);
        if (result.ExitCode != 0)
        {
            throw new InvalidOperationException($"FFprobe could not analyze {Path.GetFileName(inputPath)}: {First(result.StandardError, result.StandardOutput)}");
        }

        // Output that is not valid JSON makes Parse throw. A missing streams array yields no
        // streams, so both hasVideo and hasAudio end up false.
        using var document = JsonDocument.Parse(result.StandardOutput);
        var streams = document.RootElement.TryGetProperty("streams", out var streamArray) &&
            streamArray.ValueKind == JsonValueKind.Array
                ? streamArray.EnumerateArray().ToArray()
                : [];
        // Takes the first video stream not flagged as an attached picture, so embedded cover
        // images are not treated as the video track. Only the first audio stream is used.
        var video = streams.FirstOrDefault(stream =>
            String(stream, "codec_type") == "video" &&
            !(stream.TryGetProperty("disposition", out var disposition) &&
              Integer(disposition, "attached_pic") == 1));
        var audio = streams.FirstOrDefault(stream => String(stream, "codec_type") == "audio");

        // FirstOrDefault on the JsonElement struct yields a default element whose ValueKind is
        // Undefined, so the Object test tells whether a stream was found.
        var hasVideo = video.ValueKind == JsonValueKind.Object;
        var hasAudio = audio.ValueKind == JsonValueKind.Object;
        var duration = 0.0;
        if (document.RootElement.TryGetProperty("format", out var format) &&
            format.ValueKind == JsonValueKind.Object &&
            format.TryGetProperty("duration", out var durationValue))
        {
            // A duration that fails to parse leaves 0, which disables the planner's duration
            // comparison.
            _ = double.TryParse(
                durationValue.GetString(),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out duration);
        }
        return new MediaProbeResult(
            fullPath,
            hasVideo ? Integer(video, "width") : 0,
            hasVideo ? Integer(video, "height") : 0,
            duration,
            hasVideo,
            hasAudio,
            hasVideo ? String(video, "codec_name") : null,
            hasAudio ? String(audio, "codec_name") : null,
            hasVideo ? FrameRate(video) : 0,
            hasVideo ? String(video, "color_primaries") : null,
            hasVideo ? String(video, "color_transfer") : null,
            hasVideo ? String(video, "color_space") : null,
            hasVideo ? String(video, "color_range") : null,
            hasVideo ? String(video, "pix_fmt") : null,
            hasVideo ? String(video, "profile") : null,
            hasVideo ? Integer(video, "level") : 0,
            hasVideo ? Integer(video, "refs") : 0);
    }

    /// <summary>
    /// Decodes only the key frames of the first video stream and returns their timestamps sorted
    /// ascending. Frames without a parsable timestamp are dropped. A missing frames array returns
    /// an empty list, which fails the alignment check.
    /// </summary>
    public async Task<IReadOnlyList<double>> ProbeVideoKeyFrameTimesAsync(
        string inputPath,
        CancellationToken cancellationToken)
    {
        if (!File.Exists(inputPath))
        {
            throw new FileNotFoundException("The input media file was not found.", inputPath);
        }
        var result = await ProcessRunner.RunAsync(
            _executablePath,
            ["-v", "error", "-select_streams", "v:0", "-skip_frame", "nokey",
             "-show_entries", "frame=best_effort_timestamp_time", "-of", "json",
             Path.GetFullPath(inputPath)],
            cancellationToken,
            keepFullOutput: true);
        if (result.ExitCode != 0)
        {
            throw new InvalidOperationException(
                $"FFprobe could not inspect keyframes in {Path.GetFileName(inputPath)}: {First(result.StandardError, result.StandardOutput)}");
        }
        using var document = JsonDocument.Parse(result.StandardOutput);
        if (!document.RootElement.TryGetProperty("frames", out var frames) ||
            frames.ValueKind != JsonValueKind.Array)
        {
            return [];
        }
        return frames.EnumerateArray()
            .Select(frame => String(frame, "best_effort_timestamp_time"))
            .Where(value => double.TryParse(
                value,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out _))
            .Select(value => double.Parse(value, System.Globalization.CultureInfo.InvariantCulture))
            .OrderBy(value => value)
            .ToArray();
    }

    /// <summary>
    /// Returns null when the element is not an object, lacks the property, or holds a non-string
    /// value; numbers are not converted.
    /// </summary>
    private static string? String(JsonElement value, string name)
    {
        if (value.ValueKind != JsonValueKind.Object ||
            !value.TryGetProperty(name, out var result) ||
            result.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        return result.GetString();
    }

    /// <summary>
    /// Returns 0 when the element is not an object, lacks the property, or holds a number that does
    /// not fit a 32-bit integer.
    /// </summary>
    private static int Integer(JsonElement value, string name)
    {
        if (value.ValueKind != JsonValueKind.Object ||
            !value.TryGetProperty(name, out var result) ||
            !result.TryGetInt32(out var number))
        {
            return 0;
        }
        return number;
    }

    /// <summary>
    /// Prefers avg_frame_rate and falls back to r_frame_rate when the average is missing or "0/0".
    /// A fraction such as "30000/1001" gives about 29.97. A plain number such as "25" is parsed
    /// directly, and "24/0" fails both parses and gives 0.
    /// </summary>
    private static double FrameRate(JsonElement video)
    {
        var value = String(video, "avg_frame_rate");
        if (string.IsNullOrWhiteSpace(value) || value == "0/0")
        {
            value = String(video, "r_frame_rate");
        }
        if (string.IsNullOrWhiteSpace(value))
        {
            return 0;
        }
        var parts = value.Split('/', 2);
        if (parts.Length == 2 &&
            double.TryParse(parts[0], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var numerator) &&
            double.TryParse(parts[1], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var denominator) &&
            denominator != 0)
        {
            return numerator / denominator;
        }
        return double.TryParse(value, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var frameRate) ? frameRate : 0;
    }

    /// <summary>
    /// Prefers standard error, trimmed; falls back to standard output, then to fixed text when both
    /// are blank.
    /// </summary>
    private static string First(string first, string second)
    {
        if (string.IsNullOrWhiteSpace(first))
        {
            return string.IsNullOrWhiteSpace(second) ? "No diagnostic output." : second.Trim();
        }
        return first.Trim();
    }

    /// <summary>
    /// Splits on both CR and LF, dropping empty entries, so Windows and Unix line endings give the
    /// same first line.
    /// </summary>
    private static string FirstLine(string value, string fallback) =>
        value.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim() ?? fallback;
}

/// <summary>
/// Key identifier paired with its track type, serialized with camelCase JSON names.
/// </summary>
public sealed record PackagingKey(
    [property: JsonPropertyName("keyId")] string KeyId,
    [property: JsonPropertyName("trackType")] string TrackType);

/// <summary>
/// One requested rendition of the encoding profile. MaxFrameRate defaults to 30 when omitted from
/// the constructor call. The planner skips the frame-rate check when MaxFrameRate is zero or
/// negative, and skips the resolution check unless both Width and Height are positive.
/// </summary>
public sealed record PackagingEncodingRendition(
    [property: JsonPropertyName("tier")] string Tier,
    [property: JsonPropertyName("label")] string Label,
    [property: JsonPropertyName("width")] int Width,
    [property: JsonPropertyName("height")] int Height,
    [property: JsonPropertyName("trackType")] string TrackType,
    [property: JsonPropertyName("targetBitrateKbps")] int TargetBitrateKbps,
    [property: JsonPropertyName("maxBitrateKbps")] int MaxBitrateKbps,
    [property: JsonPropertyName("maxFrameRate")] int MaxFrameRate = 30);
