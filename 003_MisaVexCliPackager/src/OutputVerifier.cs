/*
 * Resolves the output folder, picks a package format (given or detected from top-level files),
 * then runs the DASH and/or HLS checks. Each check finds its primary manifest, tests the DRM
 * signaling text, matches key IDs against the expected keys per track, and finally scans MP4 files
 * for protection boxes. Any failed check throws InvalidOperationException with a message naming
 * the problem; success returns manifest paths keyed "dash" or "hls". No state is kept between
 * calls: every check re-reads files from disk. A null key list skips KID matching; a null DRM list
 * skips per-system checks, though HLS still requires FairPlay signaling.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace MisaVex.CliPackager;

/// <summary>
/// Verifies a generated DRM packaging output directory without assuming the legacy CLI output names.
/// </summary>
public static partial class OutputVerifier
{
    /// <summary>
    /// Backwards-compatible verification entry point.
    /// </summary>
    public static string Verify(
        string outputDirectory,
        string? format = null,
        IReadOnlyList<PackagingKey>? expectedKeys = null,
        IReadOnlyList<string>? expectedDrmSystems = null)
    {
        // VerifyManifests either throws or returns at least one entry, because every format case
        // adds a path and every other case throws.
        var verified = VerifyManifests(outputDirectory, format, expectedKeys, expectedDrmSystems);
        // The DASH path wins when both manifests were verified. Otherwise the single HLS entry is
        // returned.
        return verified.TryGetValue("dash", out var dash) ? dash : verified.Values.First();
    }

    /// <summary>
    /// Verifies the selected package format and returns manifest paths by output type.
    /// </summary>
    public static IReadOnlyDictionary<string, string> VerifyManifests(
        string outputDirectory,
        string? format = null,
        IReadOnlyList<PackagingKey>? expectedKeys = null,
        IReadOnlyList<string>? expectedDrmSystems = null)
    {
        // The full path is used from here on, so relative playlist names and error messages are
        // measured from the same absolute root.
        var root = Path.GetFullPath(outputDirectory);
        if (!Directory.Exists(root))
        {
            throw new DirectoryNotFoundException($"Output directory not found: {root}");
        }

        // An explicit format skips detection. An unknown format string or an undetectable folder
        // (detection returns an empty string) falls to the default branch and throws.
        var normalizedFormat = format ?? DetectFormat(root);
        switch (normalizedFormat)
        {
            case "dash-cenc":
                return new Dictionary<string, string>
                {
                    ["dash"] = VerifyDash(root, expectedKeys, expectedDrmSystems)
                };
            case "hls-fairplay":
                return new Dictionary<string, string>
                {
                    ["hls"] = VerifyHls(root, expectedKeys, expectedDrmSystems)
                };
            // Dual-manifest output runs the DASH check first, so a DASH failure throws before any
            // HLS file is read.
            case "cmaf-cbcs":
                return new Dictionary<string, string>
                {
                    ["dash"] = VerifyDash(root, expectedKeys, expectedDrmSystems),
                    ["hls"] = VerifyHls(root, expectedKeys, expectedDrmSystems)
                };
            default:
                throw new InvalidOperationException("Could not detect DASH, HLS, or dual-manifest CMAF output.");
        }
    }

    private static string VerifyDash(
        string root,
        IReadOnlyList<PackagingKey>? expectedKeys,
        IReadOnlyList<string>? expectedDrmSystems)
    {
        var manifest = FindDashManifest(root);
        var text = File.ReadAllText(manifest);
        // This is a quick case-insensitive text test on the raw manifest, run before any XML
        // parsing; a manifest lacking either word fails here.
        if (!text.Contains("ContentProtection", StringComparison.OrdinalIgnoreCase) ||
            !text.Contains("default_KID", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("The DASH manifest does not contain expected DRM signaling.");
        }

        if (expectedKeys is not null)
        {
            // ReadAdaptations yields only AdaptationSets carrying a default_KID and throws if
            // there are none, so an unprotected manifest fails even when keys are supplied.
            foreach (var adaptation in ReadAdaptations(text))
            {
                // Keys are grouped by kind: "audio" keys go to audio sets and every other track
                // type goes to video sets. An AdaptationSet whose kind could not be found gets no
                // keys and fails below.
                var keysForTrack = expectedKeys
                    .Where(key => MatchesTrack(adaptation, key.TrackType))
                    .ToArray();

                if (keysForTrack.Length == 0 && adaptation.Kind.Equals("audio", StringComparison.OrdinalIgnoreCase))
                {
                    // An audio set with no audio key borrows one video key: video_sd if present,
                    // else the first video_hd or video_full_hd in list order. For example, keys
                    // [video_hd, video_sd] give video_sd, and [video_full_hd, video_hd] give
                    // video_full_hd.
                    keysForTrack = expectedKeys
                        .Where(key => key.TrackType is "video_sd" or "video_hd" or "video_full_hd")
                        .OrderBy(key => key.TrackType == "video_sd" ? 0 : 1)
                        .Take(1)
                        .ToArray();
                }

                // One match is enough: the set passes if any of its default_KID values equals any
                // candidate key, ignoring hyphens and case.
                if (keysForTrack.Length == 0 || !adaptation.DefaultKids.Any(kid => keysForTrack.Any(key => SameKid(kid, key.KeyId))))
                {
                    throw new InvalidOperationException(
                        $"The DASH manifest contains an unexpected KID in its {adaptation.Kind} AdaptationSet.");
                }
            }
        }

        // The per-system scheme check runs only after KID matching, and the media scan runs last,
        // so signaling errors are reported before missing or unencrypted media.
        VerifyDashDrmSignaling(text, expectedDrmSystems);
        EnsureEncryptedMedia(root);
        return manifest;
    }

    private static string VerifyHls(
        string root,
        IReadOnlyList<PackagingKey>? expectedKeys,
        IReadOnlyList<string>? expectedDrmSystems)
    {
        var master = FindHlsMaster(root);
        // Every .m3u8 below the root, master included, is read and joined with newlines.
        // Whole-output token checks then search this one combined string.
        var playlists = Directory.EnumerateFiles(root, "*.m3u8", SearchOption.AllDirectories).ToArray();
        var playlistText = string.Join('\n', playlists.Select(File.ReadAllText));

        // FairPlay signaling is required when no DRM list is given, or when the list names
        // fairplay.
        if ((expectedDrmSystems is null || expectedDrmSystems.Contains("fairplay", StringComparer.OrdinalIgnoreCase)) &&
            !playlistText.Contains("com.apple.streamingkeydelivery", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("The HLS output does not contain FairPlay key signaling.");
        }

        // KIDs are checked only for FairPlay or WisePlay output, or when no DRM list is given. A
        // list holding only widevine or playready skips all HLS KID checks.
        var verifyKeyIds = expectedDrmSystems is null ||
            expectedDrmSystems.Any(drm => drm.Equals("fairplay", StringComparison.OrdinalIgnoreCase) ||
                                          drm.Equals("wiseplay", StringComparison.OrdinalIgnoreCase));

        if (expectedKeys is not null && verifyKeyIds)
        {
            // This loose first pass needs only one expected KID to appear anywhere in any
            // playlist; the stricter per-track check follows.
            if (!expectedKeys.Any(expectedKey => ContainsKid(playlistText, expectedKey.KeyId)))
            {
                throw new InvalidOperationException("The HLS playlists do not reference an expected packaging KID.");
            }
            VerifyHlsMediaPlaylistKids(root, playlists, expectedKeys, expectedDrmSystems);
        }
        VerifyHlsDrmSignaling(playlistText, expectedDrmSystems);
        EnsureEncryptedMedia(root);
        return master;
    }

    private static void VerifyHlsMediaPlaylistKids(
        string root,
        IEnumerable<string> playlists,
        IReadOnlyList<PackagingKey> expectedKeys,
        IReadOnlyList<string>? expectedDrmSystems)
    {
        foreach (var playlist in playlists)
        {
            // Playlists outside a recognised track folder, such as the master at the root, get no
            // track type and are skipped.
            var trackType = HlsTrackType(root, playlist);
            if (trackType is null)
            {
                continue;
            }

            var text = File.ReadAllText(playlist);
            var relative = Path.GetRelativePath(root, playlist).Replace('\\', '/');
            // An audio playlist is left alone when no audio key was supplied and the playlist has
            // no EXT-X-KEY tag, so unencrypted audio beside encrypted video is accepted.
            if (trackType == "audio" &&
                !expectedKeys.Any(key => key.TrackType == "audio") &&
                !text.Contains("#EXT-X-KEY:", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // The KID this track's media playlist must reference comes from
            // PackagingKeyCatalog.SelectDeclared for the folder-derived track type.
            var expected = PackagingKeyCatalog.SelectDeclared(expectedKeys, trackType);
            if (!ContainsKid(text, expected.KeyId))
            {
                throw new InvalidOperationException(
                    $"The HLS media playlist {relative} does not reference the KID assigned to {trackType}.");
            }

            // Unlike the combined-text check, FairPlay and WisePlay signaling are required in each
            // individual media playlist here, and only when a DRM list was given.
            if (expectedDrmSystems is not null &&
                (expectedDrmSystems.Contains("fairplay", StringComparer.OrdinalIgnoreCase) &&
                 !text.Contains("com.apple.streamingkeydelivery", StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException(
                    $"The HLS media playlist {relative} is missing fairplay signaling.");
            }

            if (expectedDrmSystems is not null &&
                (expectedDrmSystems.Contains("wiseplay", StringComparer.OrdinalIgnoreCase) &&
                 !text.Contains("com.huawei.wiseplay", StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException(
                    $"The HLS media playlist {relative} is missing wiseplay signaling.");
            }

            if (expectedDrmSystems is not null && expectedDrmSystems.Contains("wiseplay", StringComparer.OrdinalIgnoreCase))
            {
                // Line endings are normalised so each line can be tested on its own. Only lines
                // mentioning the WisePlay token are parsed, and from each the 32 hex digits after
                // KEYID=0x are taken.
                var wiseplayKeyIds = text
                    .Replace("\r\n", "\n", StringComparison.Ordinal)
                    .Split('\n')
                    .Where(line => line.Contains("com.huawei.wiseplay", StringComparison.OrdinalIgnoreCase))
                    .Select(line => HlsKeyIdRegex().Match(line))
                    .Where(match => match.Success)
                    .Select(match => match.Groups[1].Value)
                    .ToArray();

                // At least one WisePlay KEYID must be found, and every one found must equal the
                // track's expected KID. A single stray KID fails the playlist.
                if (wiseplayKeyIds.Length == 0 || wiseplayKeyIds.Any(kid => !SameKid(kid, expected.KeyId)))
                {
                    throw new InvalidOperationException(
                        $"The HLS media playlist {relative} contains WisePlay signaling for an unexpected KID.");
                }
            }
        }
    }

    private static string? HlsTrackType(string root, string playlist)
    {
        // Only the first folder under the root is inspected, lower-cased. A playlist directly in
        // the root yields its own file name, which normally matches no prefix.
        var first = Path.GetRelativePath(root, playlist)
            .Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault()?
            .ToLowerInvariant() ?? string.Empty;

        if (first.StartsWith("audio", StringComparison.Ordinal))
        {
            return "audio";
        }
        if (first.StartsWith("video-full-hd", StringComparison.Ordinal))
        {
            return "video_full_hd";
        }
        if (first.StartsWith("video-sd", StringComparison.Ordinal))
        {
            return "video_sd";
        }
        if (first.StartsWith("video-hd", StringComparison.Ordinal))
        {
            return "video_hd";
        }
        // video-uhd2 must be tested before video-uhd, because "video-uhd2-x" also starts with
        // "video-uhd". Reversed, it would map to video_uhd1.
        if (first.StartsWith("video-uhd2", StringComparison.Ordinal))
        {
            return "video_uhd2";
        }
        if (first.StartsWith("video-uhd", StringComparison.Ordinal))
        {
            return "video_uhd1";
        }

        return null;
    }

    private static void EnsureEncryptedMedia(string root)
    {
        // Files are searched recursively. Passing needs at least one .mp4 whose header carries
        // protection boxes, so a single encrypted init segment satisfies the whole folder.
        var mp4 = Directory.EnumerateFiles(root, "*.mp4", SearchOption.AllDirectories).ToArray();
        var fragments = Directory.EnumerateFiles(root, "*.m4s", SearchOption.AllDirectories).ToArray();
        if (mp4.Length == 0)
        {
            throw new InvalidOperationException("Encrypted MP4 output is missing.");
        }

        if (!mp4.Any(ContainsEncryptionBox))
        {
            throw new InvalidOperationException("Initialization segments do not contain expected CENC/CBCS protection boxes.");
        }
    }

    private static bool ContainsEncryptionBox(string path)
    {
        using var stream = File.OpenRead(path);
        // At most 4 MiB (4,194,304 bytes) is read, so the cast to int cannot overflow. Protection
        // boxes are expected near the start of an init segment.
        var buffer = new byte[(int)Math.Min(stream.Length, 4 * 1024 * 1024)];
        try
        {
            var read = stream.Read(buffer, 0, buffer.Length);
            // ASCII decoding keeps box type names as readable text, so a plain substring search
            // finds them. Other bytes only add noise characters.
            var text = Encoding.ASCII.GetString(buffer, 0, read);
            return text.Contains("sinf", StringComparison.Ordinal) &&
                   text.Contains("tenc", StringComparison.Ordinal);
        }
        finally
        {
            // The buffer is cleared before it is released, whether the search succeeds or throws.
            CryptographicOperations.ZeroMemory(buffer);
        }
    }

    /// <summary>
    /// Matches the KID in two spellings, as given (trimmed, lower-cased) and with hyphens removed.
    /// For example, "AB-CD" is found as "ab-cd" or "abcd" anywhere in the lower-cased text.
    /// </summary>
    private static bool ContainsKid(string text, string keyId)
    {
        var canonical = keyId.Trim().ToLowerInvariant();
        var withoutHyphens = canonical.Replace("-", string.Empty, StringComparison.Ordinal);
        var normalizedText = text.ToLowerInvariant();
        return normalizedText.Contains(canonical, StringComparison.Ordinal) ||
               normalizedText.Contains(withoutHyphens, StringComparison.Ordinal);
    }

    private static void VerifyDashDrmSignaling(string xml, IReadOnlyList<string>? expectedDrmSystems)
    {
        if (expectedDrmSystems is null)
        {
            return;
        }

        // Each DRM name maps to the system ID that a DASH ContentProtection schemeIdUri carries
        // after "urn:uuid:".
        var systemIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["widevine"] = "edef8ba9-79d6-4ace-a3c8-27dcd51d21ed",
            ["playready"] = "9a04f079-9840-4286-ab92-e65be0885f95",
            ["fairplay"] = "94ce86fb-07ff-4f43-adb8-93d2fa968ca2",
            ["wiseplay"] = "3d5e6d35-9b9a-41e8-b843-dd3c6e72c42c"
        };

        // The same protected-set filter as ReadAdaptations: a set qualifies if any nested
        // ContentProtection has a default_KID attribute, in any namespace.
        var protectedAdaptations = XDocument.Parse(xml).Descendants()
            .Where(element => element.Name.LocalName == "AdaptationSet")
            .Where(adaptation => adaptation.Descendants().Where(element => element.Name.LocalName == "ContentProtection")
                .SelectMany(element => element.Attributes())
                .Any(attribute => attribute.Name.LocalName.Equals("default_KID", StringComparison.OrdinalIgnoreCase)))
            .ToArray();

        // Duplicate names are checked once. FairPlay and names missing from the table are skipped,
        // since DASH signaling is required here only for the table's other systems.
        foreach (var drm in expectedDrmSystems.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (drm.Equals("fairplay", StringComparison.OrdinalIgnoreCase) ||
                !systemIds.TryGetValue(drm, out var systemId))
            {
                continue;
            }

            foreach (var adaptation in protectedAdaptations)
            {
                // ContentProtection anywhere in the AdaptationSet counts here, as in the filter
                // above, with a case-insensitive comparison of the full urn:uuid: value.
                var present = adaptation.Descendants().Any(element =>
                    element.Name.LocalName == "ContentProtection" &&
                    string.Equals((string?)element.Attribute("schemeIdUri"), "urn:uuid:" + systemId, StringComparison.OrdinalIgnoreCase));
                if (!present)
                {
                    throw new InvalidOperationException(
                        $"The DASH manifest is missing {drm} signaling in a protected {AdaptationKind(adaptation)} AdaptationSet.");
                }
            }
        }
    }

    private static void VerifyHlsDrmSignaling(string text, IReadOnlyList<string>? expectedDrmSystems)
    {
        if (expectedDrmSystems is null)
        {
            return;
        }

        // For HLS, FairPlay and WisePlay are detected by their key-format strings. The Widevine
        // and PlayReady entries are never used because the loop skips those names.
        var tokens = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["widevine"] = "edef8ba9-79d6-4ace-a3c8-27dcd51d21ed",
            ["playready"] = "9a04f079-9840-4286-ab92-e65be0885f95",
            ["fairplay"] = "com.apple.streamingkeydelivery",
            ["wiseplay"] = "com.huawei.wiseplay"
        };

        foreach (var drm in expectedDrmSystems.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (drm.Equals("widevine", StringComparison.OrdinalIgnoreCase) ||
                drm.Equals("playready", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Names absent from the table are ignored rather than rejected.
            if (tokens.TryGetValue(drm, out var token) &&
                !text.Contains(token, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"The HLS playlists are missing {drm} signaling.");
            }
        }
    }

    private static IReadOnlyList<DashAdaptation> ReadAdaptations(string xml)
    {
        // Each protected AdaptationSet becomes a kind plus every default_KID value found on its
        // nested ContentProtection elements, unnormalised.
        var protectedAdaptations = XDocument.Parse(xml).Descendants()
            .Where(element => element.Name.LocalName == "AdaptationSet")
            .Where(adaptation => adaptation.Descendants().Where(element => element.Name.LocalName == "ContentProtection")
                .SelectMany(element => element.Attributes())
                .Any(attribute => attribute.Name.LocalName.Equals("default_KID", StringComparison.OrdinalIgnoreCase)))
            .Select(adaptation => new DashAdaptation(
                AdaptationKind(adaptation),
                adaptation.Descendants().Where(element => element.Name.LocalName == "ContentProtection")
                    .SelectMany(element => element.Attributes())
                    .Where(attribute => attribute.Name.LocalName.Equals("default_KID", StringComparison.OrdinalIgnoreCase))
                    .Select(attribute => attribute.Value)
                    .ToArray()))
            .ToArray();

        if (protectedAdaptations.Length == 0)
        {
            throw new InvalidOperationException(
                "The DASH manifest does not contain AdaptationSets for expected DRM verification.");
        }

        return protectedAdaptations;
    }

    private static string AdaptationKind(XElement adaptation)
    {
        // Order of precedence: the contentType attribute, then the set's mimeType prefix, then the
        // first nested Representation's mimeType. If none gives audio or video, the result is an
        // empty string.
        var contentType = adaptation.Attribute("contentType")?.Value;
        if (!string.IsNullOrWhiteSpace(contentType))
        {
            return contentType;
        }

        var mimeType = adaptation.Attribute("mimeType")?.Value ?? string.Empty;
        if (mimeType.StartsWith("audio/", StringComparison.OrdinalIgnoreCase))
        {
            return "audio";
        }
        if (mimeType.StartsWith("video/", StringComparison.OrdinalIgnoreCase))
        {
            return "video";
        }

        var representativeMimeType = adaptation.Descendants()
            .FirstOrDefault(element => element.Name.LocalName == "Representation")?
            .Attribute("mimeType")?.Value ?? string.Empty;

        return representativeMimeType.StartsWith("audio/", StringComparison.OrdinalIgnoreCase)
            ? "audio"
            : representativeMimeType.StartsWith("video/", StringComparison.OrdinalIgnoreCase)
                ? "video"
                : string.Empty;
    }

    private static bool MatchesTrack(DashAdaptation adaptation, string trackType)
    {
        // Compares the set's kind with the track's kind. Kinds are only "audio" or "video", so a
        // set whose kind is empty or anything else never matches.
        return adaptation.Kind.Equals(TrackKind(trackType), StringComparison.OrdinalIgnoreCase);
    }

    private static string TrackKind(string trackType)
    {
        // Any track type other than "audio", for example "video_uhd1", counts as video.
        return trackType.Equals("audio", StringComparison.OrdinalIgnoreCase) ? "audio" : "video";
    }

    private static bool SameKid(string left, string right)
    {
        // Only hyphens are removed, without trimming, so surrounding spaces would make otherwise
        // equal KIDs differ.
        var canonicalLeft = left.Replace("-", string.Empty, StringComparison.Ordinal);
        var canonicalRight = right.Replace("-", string.Empty, StringComparison.Ordinal);
        return canonicalLeft.Equals(canonicalRight, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Captures exactly 32 hex digits after a case-insensitive "KEYID=0x". A shorter value fails
    /// the match, so that line is dropped from the WisePlay list.
    /// </summary>
    [GeneratedRegex("KEYID=0x([0-9a-fA-F]{32})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex HlsKeyIdRegex();

    private static string DetectFormat(string root)
    {
        // Only top-level files count. Any .mpd means DASH, while HLS requires a top-level playlist
        // containing a #EXT-X-STREAM-INF line, so media playlists alone do not qualify.
        var dash = Directory.EnumerateFiles(root, "*.mpd", SearchOption.TopDirectoryOnly).Any();
        var hls = Directory.EnumerateFiles(root, "*.m3u8", SearchOption.TopDirectoryOnly)
            .Any(path => File.ReadLines(path).Any(line => line.StartsWith("#EXT-X-STREAM-INF:", StringComparison.OrdinalIgnoreCase)));

        if (dash && hls)
        {
            return "cmaf-cbcs";
        }
        if (dash)
        {
            return "dash-cenc";
        }
        if (hls)
        {
            return "hls-fairplay";
        }

        // An empty result makes VerifyManifests throw its detection error.
        return string.Empty;
    }

    private static string FindDashManifest(string root)
    {
        // A file with this fixed name is accepted at once, even if other .mpd files exist.
        var legacy = Path.Combine(root, "manifest.mpd");
        if (File.Exists(legacy))
        {
            return legacy;
        }

        // Otherwise exactly one top-level .mpd must remain after removing the -sd-only, -sd-hd and
        // -sd-uhd variants. Zero or several remaining files throw.
        var matches = Directory.EnumerateFiles(root, "*.mpd", SearchOption.TopDirectoryOnly)
            .Where(path =>
                !Path.GetFileNameWithoutExtension(path).EndsWith("-sd-only", StringComparison.OrdinalIgnoreCase) &&
                !Path.GetFileNameWithoutExtension(path).EndsWith("-sd-hd", StringComparison.OrdinalIgnoreCase) &&
                !Path.GetFileNameWithoutExtension(path).EndsWith("-sd-uhd", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (matches.Length != 1)
        {
            throw new InvalidOperationException("A single primary DASH .mpd manifest was not generated.");
        }

        return matches[0];
    }

    private static string FindHlsMaster(string root)
    {
        // Same rule as the DASH lookup. Candidates must also contain a #EXT-X-STREAM-INF line, so
        // top-level media playlists are not counted as masters.
        var legacy = Path.Combine(root, "master.m3u8");
        if (File.Exists(legacy))
        {
            return legacy;
        }

        var matches = Directory.EnumerateFiles(root, "*.m3u8", SearchOption.TopDirectoryOnly)
            .Where(path => File.ReadLines(path).Any(line => line.StartsWith("#EXT-X-STREAM-INF:", StringComparison.OrdinalIgnoreCase)))
            .Where(path => !Path.GetFileNameWithoutExtension(path).EndsWith("-sd-only", StringComparison.OrdinalIgnoreCase) &&
                           !Path.GetFileNameWithoutExtension(path).EndsWith("-sd-hd", StringComparison.OrdinalIgnoreCase) &&
                           !Path.GetFileNameWithoutExtension(path).EndsWith("-sd-uhd", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (matches.Length != 1)
        {
            throw new InvalidOperationException("A single primary HLS master playlist was not generated.");
        }

        return matches[0];
    }

    /// <summary>
    /// Kind is "audio", "video", a raw contentType value, or empty. DefaultKids holds the raw
    /// default_KID attribute values, compared later through SameKid.
    /// </summary>
    private sealed record DashAdaptation(string Kind, IReadOnlyList<string> DefaultKids);
}
