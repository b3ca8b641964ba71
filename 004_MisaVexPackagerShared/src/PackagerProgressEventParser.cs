/*
 * Reads one line of the CLI's output. A JSON object with the protocol's schemaVersion and a type
 * is a structured progress event (as written with --progress-format ndjson); anything else is a
 * plain-text message, carried unchanged in Message.
 */
using System.Text.Json;

namespace MisaVex.Packager.Shared;

/// <summary>One line of CLI output. Phase is null for plain text.</summary>
public sealed record PackagerProgressEvent(
    string Type,
    string? Phase,
    string Message,
    bool IsStructured,
    int? Percent = null,
    int? ExitCode = null);

public static class PackagerProgressEventParser
{
    public static PackagerProgressEvent Parse(string line)
    {
        var text = line ?? string.Empty;
        var plain = new PackagerProgressEvent(PackagerProtocol.MessageType, null, text, false);
        if (!text.TrimStart().StartsWith('{')) return plain;
        try
        {
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty(PackagerProtocol.SchemaVersionField, out var version)
                || version.ValueKind != JsonValueKind.Number || !version.TryGetInt32(out var number) || number != PackagerProtocol.SchemaVersion
                || String(root, PackagerProtocol.TypeField) is not { Length: > 0 } type)
                return plain;
            return new PackagerProgressEvent(
                type,
                String(root, PackagerProtocol.PhaseField),
                String(root, PackagerProtocol.MessageField) ?? string.Empty,
                true,
                Int(root, PackagerProtocol.PercentField),
                Int(root, PackagerProtocol.ExitCodeField));
        }
        catch (JsonException) { return plain; }
    }

    private static string? String(JsonElement root, string name)
        => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private static int? Int(JsonElement root, string name)
        => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number) ? number : null;
}
