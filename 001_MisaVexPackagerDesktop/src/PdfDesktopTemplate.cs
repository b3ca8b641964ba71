/*
 * Builds the CLI command template for a PDF batch, one option per line like the media template.
 * The item placeholders {content_id}, {title}, {input} and {output} stay literal and are filled
 * per file; publishing adds the optional storage connection, and a local-only run adds
 * --no-upload so the encrypted PDF stays an unpublished draft.
 */
namespace MisaVex.Packager.Desktop;

/// <summary>The `package --content-kind pdf` command template of the desktop.</summary>
internal static class PdfDesktopTemplate
{
    public static string Build(string server, string profile, string applicationId, bool publish, string? storageId)
    {
        var lines = new List<string>
        {
            "package",
            "--content-kind pdf",
            $"--server \"{server}\"",
            $"--profile \"{profile}\"",
            $"--application-id \"{applicationId}\"",
            "--content_id \"{content_id}\"",
            "--content_title \"{title}\"",
            "--input_source \"{input}\""
        };
        // A storage connection only matters when the document is published; blank means the
        // private development storage.
        if (!publish)
            lines.Add("--no-upload");
        else if (!string.IsNullOrWhiteSpace(storageId))
            lines.Add($"--storage_connection_id \"{storageId.Trim()}\"");
        lines.AddRange(["--progress-format ndjson", "--listen-for-cancel", "-o \"{output}\""]);
        return string.Join(Environment.NewLine, lines);
    }
}
