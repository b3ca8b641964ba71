/*
 * Adds DRM signaling to packaged DASH and HLS output, changing the files in place. Apply checks
 * the content ID and scheme and normalizes the key IDs. It reads which known key ID each audio or
 * video track uses from the first top-level manifest. It then signals the manifest and every media
 * playlist, giving each playlist its track's key ID. RemoveClearKeyHlsSignaling separately drops
 * identity key lines from all playlists.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace MisaVex.CliPackager;

public static partial class WisePlaySignaling
{
    private const string SystemId = "3d5e6d35-9b9a-41e8-b843-dd3c6e72c42c";
    private static readonly XNamespace Cenc = "urn:mpeg:cenc:2013";

    public static void Apply(
        string outputDirectory,
        IReadOnlyList<ClearPackagingKey> keys,
        string contentId,
        string encryptionScheme)
    {
        if (string.IsNullOrWhiteSpace(contentId))
            throw new ArgumentException("WisePlay content ID is required.", nameof(contentId));

        var normalizedScheme = NormalizeScheme(encryptionScheme);
        var root = Path.GetFullPath(outputDirectory);
        // Throws FormatException if a key ID isn't 32 hex digits once dashes are removed;
        // duplicate IDs collapse into one entry.
        var knownKids = keys.Select(key => NormalizeKid(key.KeyId)).Distinct(StringComparer.Ordinal).ToArray();
        var manifestPath = Directory.EnumerateFiles(root, "*.mpd", SearchOption.TopDirectoryOnly).FirstOrDefault();
        // Track key IDs are read before AddDashSignaling runs on the manifest; with no manifest
        // the map stays empty and every playlist gets a null key ID.
        var dashKids = manifestPath is null
            ? new Dictionary<string, string>(StringComparer.Ordinal)
            : ReadDashTrackKids(manifestPath, knownKids);
        if (manifestPath is not null)
            AddDashSignaling(manifestPath, knownKids, contentId, normalizedScheme);

        foreach (var playlistPath in Directory.EnumerateFiles(root, "*.m3u8", SearchOption.AllDirectories))
        {
            // Playlists with #EXT-X-STREAM-INF list variant streams rather than media segments, so
            // they are skipped.
            if (File.ReadLines(playlistPath).Any(line => line.StartsWith("#EXT-X-STREAM-INF:", StringComparison.OrdinalIgnoreCase)))
                continue;
            // The kind comes only from the path: any path containing "audio" in any case, folder
            // names included, counts as audio, and all others as video.
            var kind = playlistPath.Contains("audio", StringComparison.OrdinalIgnoreCase) ? "audio" : "video";
            dashKids.TryGetValue(kind, out var kid);
            AddHlsSignaling(playlistPath, knownKids, kid, contentId, normalizedScheme);
        }
    }

    public static void RemoveClearKeyHlsSignaling(string outputDirectory)
    {
        foreach (var playlistPath in Directory.EnumerateFiles(Path.GetFullPath(outputDirectory), "*.m3u8", SearchOption.AllDirectories))
        {
            var text = File.ReadAllText(playlistPath);
            if (!text.Contains("KEYFORMAT=\"identity\"", StringComparison.OrdinalIgnoreCase))
                continue;
            // Keeps the file's line-ending style; after CRLF is folded to LF, splitting leaves an
            // empty last element, so a trailing newline survives the join.
            var newline = text.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
            var lines = text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n')
                .Where(line => !line.Contains("KEYFORMAT=\"identity\"", StringComparison.OrdinalIgnoreCase));
            File.WriteAllText(playlistPath, string.Join(newline, lines), new UTF8Encoding(false));
        }
    }

    /// <summary>
    /// Maps "audio" or "video" to the first default_KID, in any namespace, under each
    /// AdaptationSet's ContentProtection elements. Only IDs among the known keys are kept, and only
    /// the first adaptation set of each kind.
    /// </summary>
    private static Dictionary<string, string> ReadDashTrackKids(string path, IReadOnlyList<string> knownKids)
    {
        var document = XDocument.Load(path, LoadOptions.None);
        return document.Descendants()
            .Where(element => element.Name.LocalName == "AdaptationSet")
            .Select(adaptation =>
            {
                var kind = adaptation.Attribute("contentType")?.Value;
                // Without contentType, an audio/ mimeType means audio; any other or missing
                // mimeType means video.
                if (kind is null)
                    kind = adaptation.Attribute("mimeType")?.Value.StartsWith("audio/", StringComparison.OrdinalIgnoreCase) == true ? "audio" : "video";
                var kid = adaptation.Descendants()
                    .Where(element => element.Name.LocalName == "ContentProtection")
                    .SelectMany(element => element.Attributes())
                    .FirstOrDefault(attribute => attribute.Name.LocalName.Equals("default_KID", StringComparison.OrdinalIgnoreCase))?
                    .Value;
                return (Kind: kind, Kid: kid);
            })
            .Where(item => !string.IsNullOrWhiteSpace(item.Kid))
            .Select(item => (item.Kind, Kid: NormalizeKid(item.Kid!)))
            .Where(item => knownKids.Contains(item.Kid))
            .GroupBy(item => item.Kind, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First().Kid, StringComparer.Ordinal);
    }

    /// <summary>
    /// Builds a version 0 pssh box: 4-byte big-endian total size, "pssh", zero version and flags,
    /// the 16-byte system ID, 4-byte payload size, then the JSON. A 150-byte payload gives a
    /// 182-byte box.
    /// </summary>
    private static byte[] BuildPssh(IReadOnlyList<string> compactKids, string contentId, string encryptionScheme)
    {
        var jlic = JsonSerializer.SerializeToUtf8Bytes(new
        {
            version = "V1.0",
            contentID = Convert.ToBase64String(Encoding.UTF8.GetBytes(contentId)),
            kids = compactKids.Select(kid => Convert.ToBase64String(Convert.FromHexString(NormalizeKid(kid)))).ToArray(),
            enschema = encryptionScheme.ToUpperInvariant()
        });
        var data = new byte[32 + jlic.Length];
        BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(0, 4), (uint)data.Length);
        Encoding.ASCII.GetBytes("pssh").CopyTo(data, 4);
        BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(8, 4), 0);
        Convert.FromHexString(NormalizeKid(SystemId)).CopyTo(data, 12);
        BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(28, 4), (uint)jlic.Length);
        jlic.CopyTo(data, 32);
        return data;
    }

    private static string NormalizeScheme(string value)
    {
        // " CBCS " passes as "cbcs"; the pssh payload upper-cases it again.
        var normalized = value.Trim().ToLowerInvariant();
        if (normalized is not ("cenc" or "cbcs"))
            throw new ArgumentException("WisePlay encryption scheme must be cenc or cbcs.", nameof(value));
        return normalized;
    }

    private static string NormalizeKid(string value)
    {
        // A dashed 36-character GUID becomes 32 lowercase hex digits.
        var normalized = value.Trim().Replace("-", string.Empty, StringComparison.Ordinal).ToLowerInvariant();
        if (normalized.Length != 32 || normalized.Any(character => !Uri.IsHexDigit(character)))
            throw new FormatException("Invalid content key ID: " + value);
        return normalized;
    }

    [GeneratedRegex("KEYID=0x([0-9a-fA-F]{32})", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex KeyIdRegex();

    [GeneratedRegex("skd://([0-9a-fA-F-]{36})", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex SkdKidRegex();

    [GeneratedRegex("IV=0x([0-9a-fA-F]{32})", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex IvRegex();
}
