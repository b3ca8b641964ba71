/*
 * Defines the five video quality tiers and checks encoding profiles and input plans against them.
 * The Tiers table fixes each tier's resolution and key-track type. Both validators look tiers up
 * there after NormalizeTier, reject repeats and compare sizes and tracks, and full-hd additionally
 * accepts the video_full_hd track. StandardRendition supplies a default rendition per tier, and
 * WithMaximumFrameRate caps its frame rate. Rejections are InvalidDataException naming the
 * offending tier, except in StandardRendition, which throws ArgumentException.
 */
namespace MisaVex.CliPackager;

public static class PackagingRenditionCatalog
{
    /// <summary>
    /// Gives the reference resolution and key-track type for each normalized tier. Here full-hd
    /// shares video_hd with hd, so the validators explicitly allow video_full_hd as an alternative
    /// for it.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, (int Width, int Height, string TrackType)> Tiers =
        new Dictionary<string, (int, int, string)>(StringComparer.Ordinal)
        {
            ["sd"] = (854, 480, "video_sd"),
            ["hd"] = (1280, 720, "video_hd"),
            ["full-hd"] = (1920, 1080, "video_hd"),
            ["uhd"] = (3840, 2160, "video_uhd1"),
            ["uhd2"] = (7680, 4320, "video_uhd2"),
        };

    /// <summary>
    /// Trims, lowercases and turns underscores into hyphens, so 'Full_HD ' becomes 'full-hd'. Null
    /// becomes the empty string, which no tier lookup accepts.
    /// </summary>
    public static string NormalizeTier(string? value) =>
        (value ?? string.Empty).Trim().ToLowerInvariant().Replace('_', '-');

    /// <summary>
    /// Orders tiers from sd (0) to uhd2 (4). Any unknown or empty value ranks int.MaxValue, so it
    /// sorts after every known tier in ascending order.
    /// </summary>
    public static int QualityRank(string? value) => NormalizeTier(value) switch
    {
        "sd" => 0,
        "hd" => 1,
        "full-hd" => 2,
        "uhd" => 3,
        "uhd2" => 4,
        _ => int.MaxValue,
    };

    /// <summary>
    /// The folder name derives only from the normalized tier, so 'UHD' gives 'video-uhd'. Two
    /// renditions share a folder exactly when their tiers match.
    /// </summary>
    public static string OutputFolder(string? tier) => "video-" + NormalizeTier(tier);

    public static PackagingEncodingRendition StandardRendition(string? tier)
    {
        var normalized = NormalizeTier(tier);
        return normalized switch
        {
            "sd" => new("sd", "SD 480p", 854, 480, "video_sd", 1200, 1800, 30),
            "hd" => new("hd", "HD 720p", 1280, 720, "video_hd", 2500, 3500, 30),
            "full-hd" => new("full-hd", "Full HD 1080p", 1920, 1080, "video_hd", 5000, 7000, 30),
            "uhd" => new("uhd", "UHD 2160p", 3840, 2160, "video_uhd1", 15000, 22000, 60),
            "uhd2" => new("uhd2", "UHD2 8K 4320p", 7680, 4320, "video_uhd2", 50000, 75000, 60),
            _ => throw new ArgumentException($"Unsupported Encoding Profile tier: {normalized}.", nameof(tier)),
        };
    }

    /// <summary>
    /// Only ever lowers the frame rate: a 60 fps rendition capped at 30 becomes 30, while a cap of
    /// 120 leaves 60. The with expression returns a copy and leaves the argument unchanged.
    /// </summary>
    public static PackagingEncodingRendition WithMaximumFrameRate(
        PackagingEncodingRendition rendition,
        int maximumFrameRate) => rendition with
        {
            MaxFrameRate = Math.Min(rendition.MaxFrameRate, maximumFrameRate),
        };

    public static void ValidateConfiguration(PackagingEncodingConfiguration configuration)
    {
        // Rate-control names are matched exactly and case-sensitively.
        if (configuration.RateControl is not ("smart-quality-vbr" or "predictable-bitrate"))
        {
            throw new InvalidDataException("The Packaging Session rate control must be smart-quality-vbr or predictable-bitrate.");
        }
        if (configuration.SegmentDuration is < 1 or > 60)
        {
            throw new InvalidDataException("The Packaging Session segment duration must be between one and 60 seconds.");
        }
        // In encode-audio mode the profile must carry a non-null, empty rendition array, and in
        // every other mode it needs one to five renditions. Either way Renditions is non-null
        // before the loop below.
        if (configuration.InputMode == "encode-audio"
                ? configuration.Renditions is null || configuration.Renditions.Length != 0
                : configuration.Renditions is not { Length: 1 or 2 or 3 or 4 or 5 })
        {
            throw new InvalidDataException("The Packaging Session Encoding Profile must contain between one and five video renditions.");
        }

        var tiers = new HashSet<string>(StringComparer.Ordinal);
        var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var rendition in configuration.Renditions)
        {
            var tier = NormalizeTier(rendition.Tier);
            if (!Tiers.TryGetValue(tier, out var expected))
            {
                throw new InvalidDataException(
                    $"The Packaging Session contains an unsupported rendition tier: {rendition.Tier}.");
            }
            // Tiers are compared after normalization, so 'hd' and 'HD' in one profile count as the
            // same rendition.
            if (!tiers.Add(tier) || !folders.Add(OutputFolder(tier)))
            {
                throw new InvalidDataException(
                    $"The Packaging Session contains the {tier} rendition more than once. Generate a new packaging command after correcting the Encoding Profile.");
            }
            // A full-hd rendition may use video_full_hd as well as the table's video_hd. Every
            // other tier must use exactly its table track, and width and height must always match
            // the table.
            var expectedTrack = tier == "full-hd" && rendition.TrackType == "video_full_hd"
                ? rendition.TrackType
                : expected.TrackType;
            if (rendition.Width != expected.Width ||
                rendition.Height != expected.Height ||
                (!string.Equals(rendition.TrackType, expected.TrackType, StringComparison.Ordinal) &&
                    !string.Equals(rendition.TrackType, expectedTrack, StringComparison.Ordinal)))
            {
                throw new InvalidDataException(
                    $"The {tier} rendition must use {expected.Width}x{expected.Height} and {expected.TrackType}.");
            }
            // Limits are a target of 100 to 100000 kbps, a maximum between the target and 150000,
            // and a frame rate of 1 to 120. A target of 5000 with a maximum of 4000 fails.
            if (string.IsNullOrWhiteSpace(rendition.Label) ||
                rendition.TargetBitrateKbps is < 100 or > 100_000 ||
                rendition.MaxBitrateKbps < rendition.TargetBitrateKbps ||
                rendition.MaxBitrateKbps > 150_000 ||
                rendition.MaxFrameRate is < 1 or > 120)
            {
                throw new InvalidDataException(
                    $"The {tier} rendition contains invalid label, bitrate, or frame-rate limits.");
            }
        }
    }

    public static void ValidatePlan(MediaInputPlan plan)
    {
        // Zero video inputs pass only for a customized plan that has audio inputs, and more than
        // 32 always fails.
        if (plan.VideoInputs.Count > 32 ||
            (plan.VideoInputs.Count == 0 && (!plan.Customized || plan.AudioInputs.Count == 0)))
        {
            throw new InvalidDataException("The packaging plan must contain between one and 32 video renditions.");
        }

        // Customized plans skip the tier table and the guided rules below. Each input needs a
        // known video track type in exact case and a positive size. Its output name must be
        // non-blank, free of slashes, colons and line breaks, and unique ignoring case.
        if (plan.Customized)
        {
            var outputNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var input in plan.VideoInputs)
            {
                if (input.TrackType is not ("video_sd" or "video_hd" or "video_full_hd" or "video_uhd1" or "video_uhd2") ||
                    input.Width <= 0 ||
                    input.Height <= 0 ||
                    string.IsNullOrWhiteSpace(input.OutputName) ||
                    input.OutputName.IndexOfAny(['/', '\\', ':', '\r', '\n']) >= 0 ||
                    !outputNames.Add(input.OutputName))
                {
                    throw new InvalidDataException("A customized video input has an invalid quality track, resolution, or output identity.");
                }
            }
            return;
        }

        // Guided plans allow at most five inputs, one per tier.
        if (plan.VideoInputs.Count > 5)
        {
            throw new InvalidDataException("A guided packaging plan supports at most five video renditions.");
        }

        var tiers = new HashSet<string>(StringComparer.Ordinal);
        var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var input in plan.VideoInputs)
        {
            var tier = NormalizeTier(input.Tier);
            if (!Tiers.TryGetValue(tier, out var expected))
            {
                throw new InvalidDataException($"The packaging plan contains an unsupported rendition tier: {input.Tier}.");
            }
            if (!tiers.Add(tier) || !folders.Add(OutputFolder(tier)))
            {
                throw new InvalidDataException(
                    $"The packaging plan would write the Shaka output folder {OutputFolder(tier)} more than once.");
            }
            var expectedTrack = tier == "full-hd" && input.TrackType == "video_full_hd"
                ? input.TrackType
                : expected.TrackType;
            // && binds tighter than ||, so the track mismatch is one clause and each size mismatch
            // is another. A width or height of zero or less counts as unspecified and skips that
            // comparison, and the track rule matches ValidateConfiguration.
            if (!string.Equals(input.TrackType, expected.TrackType, StringComparison.Ordinal) &&
                !string.Equals(input.TrackType, expectedTrack, StringComparison.Ordinal) ||
                (input.Width > 0 && input.Width != expected.Width) ||
                (input.Height > 0 && input.Height != expected.Height))
            {
                throw new InvalidDataException(
                    $"The {tier} packaging input does not match {expected.Width}x{expected.Height}/{expected.TrackType}.");
            }
        }
    }
}
