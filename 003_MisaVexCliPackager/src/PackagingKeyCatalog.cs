/*
 * Enforces that a packaging job's keys line up with its declared tracks and picks a key for each
 * media track. Validate cross-checks three views of the same job: the declared key-track list, the
 * declared track-to-KID bindings and the clear keys from the CPIX response. It throws
 * InvalidDataException on the first mismatch. SelectDeclared and Select map a media track to a key
 * by trying an exact track match first and then fixed fallbacks between tiers. Every track string
 * passes through NormalizeTrack, so only the six supported types ever reach the sets and lookups.
 */
namespace MisaVex.CliPackager;

public static class PackagingKeyCatalog
{
    /// <summary>
    /// Closed set of track types. NormalizeTrack rejects anything else after trimming and
    /// lowercasing, so ' Video_HD ' becomes 'video_hd' and passes, while 'video_4k' throws.
    /// </summary>
    private static readonly IReadOnlySet<string> SupportedTrackTypes = new HashSet<string>(StringComparer.Ordinal)
    {
        "audio",
        "video_sd",
        "video_hd",
        "video_full_hd",
        "video_uhd1",
        "video_uhd2",
    };

    public static void Validate(
        PackagingOutput output,
        IReadOnlyList<ClearPackagingKey> keys)
    {
        if (keys.Count == 0)
        {
            throw new InvalidDataException("The package output did not provide any encryption key.");
        }

        // Duplicates are judged after normalization, so 'audio' and 'AUDIO' in the list count as a
        // repeat.
        var trackTypes = NormalizeDistinct(
            output.KeyTrackTypes,
            "The package output contains a duplicate or unsupported key-track type.");
        if (trackTypes.Count == 0)
        {
            throw new InvalidDataException("The package output did not declare any key-track type.");
        }

        // The track-to-KID map and the KID set together require each track to carry one KID and
        // each KID to serve one track. KIDs are compared in canonical form, so a braced or
        // upper-case UUID equals its lower-case hyphenated form.
        var outputBindings = new Dictionary<string, string>(StringComparer.Ordinal);
        var outputKids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var declared in output.Keys)
        {
            var track = NormalizeTrack(declared.TrackType);
            var kid = NormalizeKid(declared.KeyId);
            if (!outputBindings.TryAdd(track, kid) || !outputKids.Add(kid))
            {
                throw new InvalidDataException("The package output declares a duplicate key track or KID.");
            }
        }
        if (outputBindings.Count == 0)
        {
            throw new InvalidDataException("The package output did not declare any packaging key.");
        }

        // Each clear key must be 16 bytes and unique by track and KID. It must also carry exactly
        // the KID that the output bound to its track, which makes the CPIX tracks a subset of the
        // output bindings.
        var cpixBindings = new Dictionary<string, ClearPackagingKey>(StringComparer.Ordinal);
        var cpixKids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var key in keys)
        {
            var track = NormalizeTrack(key.TrackType);
            var kid = NormalizeKid(key.KeyId);
            if (key.KeyBytes is not { Length: 16 })
            {
                throw new InvalidDataException("Every MISAVEX content key must contain exactly 16 bytes.");
            }
            if (!cpixBindings.TryAdd(track, key) || !cpixKids.Add(kid))
            {
                throw new InvalidDataException("The CPIX response contains a duplicate key track or KID.");
            }
            if (!outputBindings.TryGetValue(track, out var expectedKid) || !expectedKid.Equals(kid, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The CPIX response does not match the package-output key binding.");
            }
        }
        // Closes the gaps left above: the key-track list must equal both the bound tracks and the
        // CPIX tracks. A declared binding without a clear key, or a listed track without a
        // binding, fails here.
        if (!trackTypes.SetEquals(outputBindings.Keys) || !trackTypes.SetEquals(cpixBindings.Keys))
        {
            throw new InvalidDataException("The package-output key-track list, declared KIDs, and CPIX keys do not match.");
        }
    }

    /// <summary>
    /// Works on declared keys only. The requested media track is normalized before the single-key
    /// shortcut, so an unsupported track name throws even when one key would be returned.
    /// </summary>
    public static PackagingKey SelectDeclared(
        IReadOnlyList<PackagingKey> keys,
        string mediaTrackType)
    {
        var wanted = NormalizeTrack(mediaTrackType);
        if (keys.Count == 1)
        {
            return keys[0];
        }

        if (FindDeclared(keys, wanted) is { } direct)
        {
            return direct;
        }

        // Fallbacks apply only when no key has the exact track, and arms are tried top to bottom.
        // With keys exactly {audio, video_hd}, any video track such as video_uhd1 maps to
        // video_hd. Audio borrows video_sd, else video_hd. video_sd borrows video_hd only in an
        // HD/UHD-only layout. Full HD uses video_hd, and the two UHD tiers stand in for each
        // other.
        PackagingKey? fallback = wanted switch
        {
            _ when wanted.StartsWith("video_", StringComparison.Ordinal) &&
                IsSingleVideoWithAudioLayout(keys.Select(key => key.TrackType)) => FindDeclared(keys, "video_hd"),
            "audio" => FindDeclared(keys, "video_sd") ?? FindDeclared(keys, "video_hd"),
            "video_sd" when IsEnhancedLayout(keys.Select(key => key.TrackType)) => FindDeclared(keys, "video_hd"),
            "video_full_hd" => FindDeclared(keys, "video_hd"),
            "video_uhd1" => FindDeclared(keys, "video_uhd2"),
            "video_uhd2" => FindDeclared(keys, "video_uhd1"),
            _ => null,
        };

        return fallback ?? throw new InvalidDataException(
            $"The package output is missing the declared KID required for media track {wanted}.");
    }

    /// <summary>
    /// Applies the same selection rules as SelectDeclared to clear keys, through Find.
    /// </summary>
    public static ClearPackagingKey Select(
        IReadOnlyList<ClearPackagingKey> keys,
        string mediaTrackType)
    {
        var wanted = NormalizeTrack(mediaTrackType);
        if (keys.Count == 1)
        {
            return keys[0];
        }

        var direct = Find(keys, wanted);
        if (direct is not null)
        {
            return direct;
        }

        ClearPackagingKey? fallback = wanted switch
        {
            _ when wanted.StartsWith("video_", StringComparison.Ordinal) &&
                IsSingleVideoWithAudioLayout(keys.Select(key => key.TrackType)) => Find(keys, "video_hd"),
            "audio" => Find(keys, "video_sd") ?? Find(keys, "video_hd"),
            "video_sd" when IsEnhancedLayout(keys) => Find(keys, "video_hd"),
            "video_full_hd" => Find(keys, "video_hd"),
            "video_uhd1" => Find(keys, "video_uhd2"),
            "video_uhd2" => Find(keys, "video_uhd1"),
            _ => null,
        };

        return fallback ?? throw new InvalidDataException(
            $"The package output is missing the encryption key required for media track {wanted}.");
    }

    /// <summary>
    /// True only when the normalized track types form exactly {audio, video_hd}. Repeats don't
    /// matter because sets are compared.
    /// </summary>
    private static bool IsSingleVideoWithAudioLayout(IEnumerable<string> trackTypes) =>
        trackTypes.Select(NormalizeTrack).ToHashSet(StringComparer.Ordinal)
            .SetEquals(["audio", "video_hd"]);

    private static bool IsEnhancedLayout(IReadOnlyList<ClearPackagingKey> keys) =>
        IsEnhancedLayout(keys.Select(key => key.TrackType));

    /// <summary>
    /// Requires video_hd to be present and every other track to be video_uhd1 or video_uhd2. For
    /// example, {video_hd, video_uhd1} qualifies, but {video_hd, video_sd} does not.
    /// </summary>
    private static bool IsEnhancedLayout(IEnumerable<string> trackTypes)
    {
        var normalized = trackTypes.Select(NormalizeTrack).ToHashSet(StringComparer.Ordinal);
        return normalized.Contains("video_hd") &&
            !normalized.Contains("audio") &&
            !normalized.Contains("video_sd") &&
            !normalized.Contains("video_full_hd") &&
            normalized.All(track => track is "video_hd" or "video_uhd1" or "video_uhd2");
    }

    /// <summary>
    /// Normalizes each stored TrackType before the ordinal match, as FindDeclared does, so stored
    /// case or padding does not matter. Returns the first match or null.
    /// </summary>
    private static ClearPackagingKey? Find(
        IEnumerable<ClearPackagingKey> keys,
        string trackType) =>
        keys.FirstOrDefault(key => NormalizeTrack(key.TrackType).Equals(trackType, StringComparison.Ordinal));

    /// <summary>
    /// Normalizes each stored track before comparing, so stored case or padding does not matter. An
    /// unsupported stored type throws instead of being skipped.
    /// </summary>
    private static PackagingKey? FindDeclared(
        IEnumerable<PackagingKey> keys,
        string trackType) =>
        keys.FirstOrDefault(key => NormalizeTrack(key.TrackType).Equals(trackType, StringComparison.Ordinal));

    /// <summary>
    /// A null sequence is treated as empty and yields an empty set. An unsupported value throws
    /// NormalizeTrack's message rather than duplicateMessage.
    /// </summary>
    private static HashSet<string> NormalizeDistinct(
        IEnumerable<string> values,
        string duplicateMessage)
    {
        var result = new HashSet<string>(StringComparer.Ordinal);
        foreach (var value in values ?? [])
        {
            var normalized = NormalizeTrack(value);
            if (!result.Add(normalized))
            {
                throw new InvalidDataException(duplicateMessage);
            }
        }
        return result;
    }

    private static string NormalizeTrack(string? value)
    {
        var normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
        if (!SupportedTrackTypes.Contains(normalized))
        {
            throw new InvalidDataException($"Unsupported packaging key track type: {value}.");
        }
        return normalized;
    }

    /// <summary>
    /// Accepts any format Guid.TryParse reads and returns the lower-case hyphenated form, so
    /// differently written UUIDs compare equal. Null or malformed input throws.
    /// </summary>
    private static string NormalizeKid(string? value)
    {
        if (!Guid.TryParse(value, out var kid))
        {
            throw new InvalidDataException("A package-output KID is not a valid UUID.");
        }
        return kid.ToString("D").ToLowerInvariant();
    }
}
