/*
 * Describes one external subtitle file of a customized packaging run, exchanged as JSON with the
 * customized session request: the file name only, its display label, and the optional language and
 * subtitle format.
 */
using System.Text.Json.Serialization;

namespace MisaVex.CliPackager;

public sealed record CustomizedPackagingSubtitle(
    [property: JsonPropertyName("fileName")] string FileName,
    [property: JsonPropertyName("label")] string Label,
    [property: JsonPropertyName("language")] string? Language,
    [property: JsonPropertyName("format")] string? Format);
