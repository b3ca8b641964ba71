/*
 * Describes one custom input file with optional track metadata, exchanged as JSON.
 */
namespace MisaVex.CliPackager;

using System.Text.Json.Serialization;

/// <summary>
/// Width and Height are plain ints, so an absent width or height reads as 0 under default
/// serializer options.
/// </summary>
public sealed record CustomizedPackagingInput(
    [property: JsonPropertyName("fileName")] string FileName,
    [property: JsonPropertyName("kind")] string? Kind,
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("language")] string? Language,
    [property: JsonPropertyName("videoBandwidth")] long? VideoBandwidth,
    [property: JsonPropertyName("width")] int Width,
    [property: JsonPropertyName("height")] int Height,
    [property: JsonPropertyName("trackType")] string? TrackType);
