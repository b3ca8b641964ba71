/*
 * Writes the WisePlay entries that Apply asks for, in place. Each protected DASH adaptation set
 * gets a direct ContentProtection child for the WisePlay system ID holding a cenc:pssh box for
 * the set's key IDs. Each encrypted HLS media playlist gets a com.huawei.wiseplay key line after
 * its existing key lines, carrying the playlist's key ID, the same IV when one is given, and the
 * pssh box as a data URI. Earlier WisePlay entries are replaced, so a second run adds no copies.
 */
using System.Text;
using System.Xml.Linq;

namespace MisaVex.CliPackager;

public static partial class WisePlaySignaling
{
    private static void AddDashSignaling(string manifestPath, IReadOnlyList<string> knownKids, string contentId, string scheme)
    {
        var document = XDocument.Load(manifestPath, LoadOptions.PreserveWhitespace);
        var root = document.Root ?? throw new InvalidDataException("The DASH manifest is empty.");
        // Declaring the prefix once on the root keeps the pssh elements readable as cenc:pssh
        // instead of a generated prefix on every element.
        if (root.GetPrefixOfNamespace(Cenc) is null)
            root.SetAttributeValue(XNamespace.Xmlns + "cenc", Cenc.NamespaceName);

        foreach (var adaptation in document.Descendants().Where(element => element.Name.LocalName == "AdaptationSet").ToArray())
        {
            // Only sets already protected with one of this output's keys are signalled; a clear
            // set (text, or unencrypted audio) has no default_KID and is left alone.
            var kids = adaptation.Descendants()
                .Where(element => element.Name.LocalName == "ContentProtection")
                .SelectMany(element => element.Attributes())
                .Where(attribute => attribute.Name.LocalName.Equals("default_KID", StringComparison.OrdinalIgnoreCase))
                .Select(attribute => NormalizeKid(attribute.Value))
                .Where(knownKids.Contains)
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            if (kids.Length == 0)
                continue;

            foreach (var existing in adaptation.Elements().Where(IsWisePlayProtection).ToArray())
                existing.Remove();

            var ns = adaptation.Name.Namespace;
            var protection = new XElement(ns + "ContentProtection",
                new XAttribute("schemeIdUri", "urn:uuid:" + SystemId),
                new XAttribute("value", "WisePlay"),
                new XElement(Cenc + "pssh", Convert.ToBase64String(BuildPssh(kids, contentId, scheme))));
            // The entry joins the set's other ContentProtection children; without any it goes
            // before the first Representation, where DASH places descriptors.
            var lastProtection = adaptation.Elements().LastOrDefault(element => element.Name.LocalName == "ContentProtection");
            var firstRepresentation = adaptation.Elements().FirstOrDefault(element => element.Name.LocalName == "Representation");
            if (lastProtection is not null)
                lastProtection.AddAfterSelf(protection);
            else if (firstRepresentation is not null)
                firstRepresentation.AddBeforeSelf(protection);
            else
                adaptation.Add(protection);
        }
        document.Save(manifestPath, SaveOptions.DisableFormatting);
    }

    private static void AddHlsSignaling(string playlistPath, IReadOnlyList<string> knownKids, string? kid, string contentId, string scheme)
    {
        var text = File.ReadAllText(playlistPath);
        var newline = text.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        var lines = text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n')
            .Where(line => !line.Contains("com.huawei.wiseplay", StringComparison.OrdinalIgnoreCase))
            .ToList();
        var keyLines = lines.Where(IsKeyLine).ToArray();
        // A playlist without key lines is clear (for example unencrypted audio) and stays clear.
        if (keyLines.Length == 0)
            return;

        // The playlist's own key lines name its key, which matters when tiers use different keys;
        // the key ID read from the DASH manifest for the track kind is the fallback.
        var playlistKid = keyLines
            .SelectMany(line => KeyIdRegex().Matches(line).Select(match => match.Groups[1].Value)
                .Concat(SkdKidRegex().Matches(line).Select(match => match.Groups[1].Value)))
            .Where(value => value.Replace("-", string.Empty, StringComparison.Ordinal).Length == 32)
            .Select(NormalizeKid)
            .FirstOrDefault(knownKids.Contains)
            ?? (kid is null ? null : NormalizeKid(kid))
            ?? throw new InvalidDataException($"The HLS playlist {Path.GetFileName(playlistPath)} does not name a key of this output.");
        var iv = keyLines.Select(line => IvRegex().Match(line)).FirstOrDefault(match => match.Success)?.Groups[1].Value;

        var wisePlayLine = new StringBuilder("#EXT-X-KEY:METHOD=")
            .Append(scheme == "cbcs" ? "SAMPLE-AES" : "SAMPLE-AES-CTR")
            .Append(",URI=\"data:text/plain;base64,")
            .Append(Convert.ToBase64String(BuildPssh([playlistKid], contentId, scheme)))
            .Append("\",KEYID=0x").Append(playlistKid)
            .Append(iv is null ? string.Empty : ",IV=0x" + iv.ToLowerInvariant())
            .Append(",KEYFORMATVERSIONS=\"1\",KEYFORMAT=\"com.huawei.wiseplay\"")
            .ToString();
        // The line follows every run of key lines, so a playlist that changes keys part-way
        // signals WisePlay with each change.
        for (var index = lines.Count - 1; index >= 0; index--)
        {
            if (IsKeyLine(lines[index]) && (index + 1 == lines.Count || !IsKeyLine(lines[index + 1])))
                lines.Insert(index + 1, wisePlayLine);
        }
        File.WriteAllText(playlistPath, string.Join(newline, lines), new UTF8Encoding(false));
    }

    private static bool IsWisePlayProtection(XElement element) =>
        element.Name.LocalName == "ContentProtection" &&
        string.Equals((string?)element.Attribute("schemeIdUri"), "urn:uuid:" + SystemId, StringComparison.OrdinalIgnoreCase);

    private static bool IsKeyLine(string line) =>
        line.StartsWith("#EXT-X-KEY:", StringComparison.OrdinalIgnoreCase) &&
        !line.Contains("METHOD=NONE", StringComparison.OrdinalIgnoreCase);
}
