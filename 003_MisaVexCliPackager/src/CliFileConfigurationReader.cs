/*
 * Reads a small JSON settings file and returns its upload.enabled value, or null when the file
 * leaves it unset. Size, link and format problems all surface as InvalidDataException.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MisaVex.CliPackager;

internal sealed record CliFileConfiguration([property: JsonPropertyName("upload")] CliUploadConfiguration? Upload);

internal sealed record CliUploadConfiguration([property: JsonPropertyName("enabled")] bool? Enabled);

internal static class CliFileConfigurationReader
{
    private const long MaximumConfigurationBytes = 65_536;

    public static bool? ReadUploadEnabled(string path)
    {
        var fullPath = Path.GetFullPath(path);
        var file = new FileInfo(fullPath);
        if (!file.Exists)
            throw new FileNotFoundException("The CLI configuration file does not exist.", fullPath);
        // Files of 1 to 65,536 bytes pass. An empty file, one of 65,537 bytes, or a symbolic link
        // or junction is rejected before anything is read.
        if (file.Length <= 0 || file.Length > MaximumConfigurationBytes ||
            file.Attributes.HasFlag(FileAttributes.ReparsePoint))
            throw new InvalidDataException("The CLI configuration file is empty, too large, or linked.");

        try
        {
            var bytes = File.ReadAllBytes(fullPath);
            // Property names match in any case, but an unknown property such as "uploads" throws
            // and is reported as invalid JSON.
            var caseInsensitive = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
            };
            // A missing upload object or enabled value yields null, as does a file holding the
            // literal null.
            return JsonSerializer.Deserialize<CliFileConfiguration>(bytes, caseInsensitive)?.Upload?.Enabled;
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("The CLI configuration file is invalid JSON.", exception);
        }
    }
}
