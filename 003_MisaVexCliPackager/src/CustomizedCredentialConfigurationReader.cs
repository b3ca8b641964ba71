/*
 * Loads the three packager credential values from a JSON or XML file of at most 64 KiB. Read
 * checks that the file exists and its size, then picks the parser by extension. Both parsers
 * flatten the file into a dictionary of normalized key names to strings, which Map turns into the
 * credentials record; absent or blank values become null.
 */
using System.Text.Json;
using System.Xml;

namespace MisaVex.CliPackager;

public static class CustomizedCredentialConfigurationReader
{
    private const int MaximumBytes = 64 * 1024;

    public static CustomizedPackagerCredentials Read(string path)
    {
        var fullPath = Path.GetFullPath(path);
        var file = new FileInfo(fullPath);
        if (!file.Exists) throw new FileNotFoundException("The customized packager configuration file was not found.", fullPath);
        // The size comes from file metadata before any bytes are read, so an oversized file fails
        // without being loaded.
        if (file.Length > MaximumBytes) throw new InvalidDataException("The customized packager configuration file must not exceed 64 KiB.");
        // Only a case-insensitive .xml extension selects XML; any other extension, including none,
        // is parsed as JSON.
        return file.Extension.Equals(".xml", StringComparison.OrdinalIgnoreCase)
            ? ReadXml(fullPath)
            : ReadJson(fullPath);
    }

    private static CustomizedPackagerCredentials ReadJson(string path)
    {
        using var document = JsonDocument.Parse(File.ReadAllBytes(path), new JsonDocumentOptions
        {
            AllowTrailingCommas = false,
            CommentHandling = JsonCommentHandling.Disallow,
            MaxDepth = 8
        });

        if (document.RootElement.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("The customized JSON configuration root must be an object.");

        // Only string-valued top-level properties are kept; a number, object or null value is
        // dropped, so its key reads as absent.
        var values = document.RootElement.EnumerateObject()
            .Where(property => property.Value.ValueKind == JsonValueKind.String)
            .ToDictionary(property => Normalize(property.Name), property => property.Value.GetString(), StringComparer.Ordinal);
        return Map(values);
    }

    private static CustomizedPackagerCredentials ReadXml(string path)
    {
        using var stream = File.OpenRead(path);
        // A DTD in the file makes the reader throw instead of being processed, and no external
        // resource is resolved.
        using var reader = XmlReader.Create(stream, new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = MaximumBytes,
            IgnoreComments = true,
            IgnoreWhitespace = true
        });
        var root = System.Xml.Linq.XDocument.Load(reader).Root ?? throw new InvalidDataException("The customized XML configuration is empty.");
        // Only leaf children of the root count; nested elements and attributes are ignored, and
        // when names repeat after normalizing, the last element wins.
        var values = root.Elements()
            .Where(element => !element.HasElements)
            .GroupBy(element => Normalize(element.Name.LocalName), StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.Last().Value, StringComparer.Ordinal);
        return Map(values);
    }

    /// <summary>
    /// The token comes from packager-kms-token and falls back to enc-token only when the first is
    /// absent or blank.
    /// </summary>
    private static CustomizedPackagerCredentials Map(IReadOnlyDictionary<string, string?> values) => new(
        Read(values, "site-id"),
        Read(values, "access-key"),
        Read(values, "packager-kms-token") ?? Read(values, "enc-token"));

    private static string? Read(IReadOnlyDictionary<string, string?> values, string key)
        => values.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value.Trim() : null;

    /// <summary>
    /// Makes key matching ignore case, surrounding spaces and underscore versus hyphen: " Site_ID "
    /// becomes "site-id".
    /// </summary>
    private static string Normalize(string value) => value.Trim().Replace('_', '-').ToLowerInvariant();
}
