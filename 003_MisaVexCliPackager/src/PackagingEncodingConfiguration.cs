/*
 * Holds encoding settings exchanged as JSON, each camelCase key bound to a positional parameter so
 * System.Text.Json builds the immutable record through its constructor.
 */
namespace MisaVex.CliPackager;

using System.Text.Json.Serialization;

/// <summary>
/// An omitted rateControl or segmentDuration key takes the parameter default, so a missing
/// segmentDuration yields 4.0.
/// </summary>
public sealed record PackagingEncodingConfiguration(
    [property: JsonPropertyName("inputMode")] string InputMode,
    [property: JsonPropertyName("videoCodec")] string VideoCodec,
    [property: JsonPropertyName("audioCodec")] string AudioCodec,
    [property: JsonPropertyName("audioBitrateKbps")] int AudioBitrateKbps,
    [property: JsonPropertyName("encodingPreset")] string EncodingPreset,
    [property: JsonPropertyName("allowUpscale")] bool AllowUpscale,
    [property: JsonPropertyName("renditions")] PackagingEncodingRendition[] Renditions,
    [property: JsonPropertyName("rateControl")] string RateControl = "predictable-bitrate",
    [property: JsonPropertyName("segmentDuration")] double SegmentDuration = 4.0);
