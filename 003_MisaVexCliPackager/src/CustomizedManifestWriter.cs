/*
 * Post-processes packaged DASH and HLS manifests, both in place and as extra files beside them.
 * Apply can insert a content-identifier entry into each existing manifest. When track-type
 * manifests are enabled, it then writes three copies of each manifest that drop video renditions
 * taller than the SD, HD and UHD height limits. The content step runs first, so the filtered
 * copies inherit its entry. Manifests that do not exist are skipped without error.
 */
using System.Globalization;
using System.Text;
using System.Xml.Linq;

namespace MisaVex.CliPackager;

public static partial class CustomizedManifestWriter
{
    public static void Apply(
        string outputRoot,
        string contentId,
        CustomizedPackagingConfiguration configuration,
        MediaInputPlan inputs)
    {
        var dash = Path.Combine(outputRoot, configuration.MpdFileName);
        var hls = Path.Combine(outputRoot, configuration.M3u8FileName);
        if (configuration.ShowContentInfo)
        {
            if (File.Exists(dash)) AddDashContentInfo(dash, contentId);
            if (File.Exists(hls)) AddHlsContentInfo(hls, contentId);
        }

        if (!configuration.GenerateTrackTypeManifests) return;

        // Each suffix names an output file beside its source: manifest.mpd with sd-hd becomes
        // manifest-sd-hd.mpd, and a later run overwrites that file.
        foreach (var variant in new[] { (Suffix: "sd-only", MaximumHeight: configuration.MaxSdHeight), (Suffix: "sd-hd", MaximumHeight: configuration.MaxHdHeight), (Suffix: "sd-uhd", MaximumHeight: configuration.MaxUhd1Height) })
        {
            if (File.Exists(dash)) WriteFilteredDash(dash, variant.Suffix, variant.MaximumHeight);
            if (File.Exists(hls)) WriteFilteredHls(hls, variant.Suffix, variant.MaximumHeight);
        }
    }

    private static void AddDashContentInfo(string path, string contentId)
    {
        var document = XDocument.Load(path, LoadOptions.PreserveWhitespace);
        var root = document.Root ?? throw new InvalidDataException("The customized DASH manifest is empty.");
        var ns = root.Name.Namespace;
        // Any entry with this marker left by an earlier run is removed first, so repeated runs
        // leave only one such element.
        foreach (var existing in root.Elements(ns + "ProgramInformation")
                     .Where(element => (string?)element.Attribute("moreInformationURL") == "https://content-info.example"))
            existing.Remove();

        // The new element is created in the root's namespace and placed as the root's first child.
        root.AddFirst(new XElement(
            ns + "ProgramInformation",
            new XAttribute("moreInformationURL", "https://content-info.example"),
            new XElement(ns + "Title", contentId),
            new XElement(ns + "Source", "Content Protection 6.0 Customized CLI Packager")));
        document.Save(path, SaveOptions.DisableFormatting);
    }

    private static void AddHlsContentInfo(string path, string contentId)
    {
        // Removing any earlier content-id line keeps repeated runs from stacking duplicate tags.
        var lines = File.ReadAllLines(path)
            .Where(line => !line.StartsWith("#EXT-X-SESSION-DATA:DATA-ID=\"com.misavex.content-id\"", StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Backslashes are escaped before quotes; the reverse order would double the backslashes
        // added for quotes. For example, a"b becomes a\"b.
        var escaped = contentId.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal);
        // Index 1 places the tag just after the first line, normally the playlist header; an empty
        // file gets the tag at index 0.
        lines.Insert(Math.Min(1, lines.Count), "#EXT-X-SESSION-DATA:DATA-ID=\"com.misavex.content-id\",VALUE=\"" + escaped + "\"");
        File.WriteAllLines(path, lines, new UTF8Encoding(false));
    }

    private static void WriteFilteredDash(string sourcePath, string suffix, int maximumHeight)
    {
        var document = XDocument.Load(sourcePath, LoadOptions.PreserveWhitespace);
        // ToArray takes a snapshot of the sets so that elements can be removed while iterating.
        foreach (var adaptation in document.Descendants().Where(element => element.Name.LocalName == "AdaptationSet").ToArray())
        {
            var representations = adaptation.Elements().Where(element => element.Name.LocalName == "Representation").ToArray();
            if (representations.Length == 0 || !IsVideo(adaptation, representations)) continue;

            foreach (var representation in representations)
            {
                // A rendition's own height takes precedence over its set's height; with neither,
                // the height is 0 and the rendition is kept for any non-negative limit.
                var height = (int?)representation.Attribute("height")
                    ?? (int?)adaptation.Attribute("height")
                    ?? 0;
                if (height > maximumHeight) representation.Remove();
            }

            // A video set whose renditions were all removed is dropped as well, so no empty set
            // remains.
            if (!adaptation.Elements().Any(element => element.Name.LocalName == "Representation")) adaptation.Remove();
        }

        var destination = Path.Combine(
            Path.GetDirectoryName(sourcePath)!,
            Path.GetFileNameWithoutExtension(sourcePath) + "-" + suffix + ".mpd");
        document.Save(destination, SaveOptions.DisableFormatting);
    }

    /// <summary>
    /// A set counts as video when contentType says so; otherwise the set's mimeType, or else the
    /// first non-blank rendition mimeType, must start with video/.
    /// </summary>
    private static bool IsVideo(XElement adaptation, IReadOnlyList<XElement> representations)
    {
        if (((string?)adaptation.Attribute("contentType"))?.Equals("video", StringComparison.OrdinalIgnoreCase) == true) return true;
        var mime = (string?)adaptation.Attribute("mimeType")
            ?? representations.Select(item => (string?)item.Attribute("mimeType")).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
        return mime?.StartsWith("video/", StringComparison.OrdinalIgnoreCase) == true;
    }

    private static void WriteFilteredHls(string sourcePath, string suffix, int maximumHeight)
    {
        var lines = File.ReadAllLines(sourcePath);
        var output = new List<string>(lines.Length);
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            // An I-frame stream names its URI in the tag itself, so it has no URI line to carry.
            var iFrame = line.StartsWith("#EXT-X-I-FRAME-STREAM-INF:", StringComparison.OrdinalIgnoreCase);
            if (!iFrame && !line.StartsWith("#EXT-X-STREAM-INF:", StringComparison.OrdinalIgnoreCase))
            {
                output.Add(line);
                continue;
            }

            // Streams whose tag lacks RESOLUTION are kept. With RESOLUTION=1920x1080 and a limit
            // of 720, group 2 is 1080, so the tag and the URI line after it are both dropped.
            var match = ResolutionRegex().Match(line);
            var height = match.Success
                ? int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture)
                : 0;
            if (!match.Success || height <= maximumHeight)
            {
                output.Add(line);
                // The URI line after the tag is copied with it, and advancing i keeps the loop
                // from handling that line again.
                if (!iFrame && i + 1 < lines.Length) output.Add(lines[++i]);
            }
            else if (!iFrame && i + 1 < lines.Length)
            {
                i++;
            }
        }

        File.WriteAllLines(Path.Combine(Path.GetDirectoryName(sourcePath)!, Path.GetFileNameWithoutExtension(sourcePath) + "-" + suffix + ".m3u8"), output, new UTF8Encoding(false));
    }

    [System.Text.RegularExpressions.GeneratedRegex(
        @"RESOLUTION=(\d+)x(\d+)",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex ResolutionRegex();
}
