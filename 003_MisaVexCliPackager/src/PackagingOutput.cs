/*
 * Describes one encrypted output, with its key set ids, packaging format, protection systems,
 * track types and keys, as a JSON-bound immutable record.
 */
namespace MisaVex.CliPackager;

using System.Text.Json.Serialization;

/// <summary>
/// A missing encryptAudio key yields true. Record equality compares the arrays by reference, so
/// outputs holding equal keys in separate arrays are unequal.
/// </summary>
public sealed record PackagingOutput(
    [property: JsonPropertyName("outputId")]
    Guid OutputId,
    [property: JsonPropertyName("encryptionKeySetId")]
    Guid EncryptionKeySetId,
    [property: JsonPropertyName("externalKeySetId")]
    string ExternalKeySetId,
    [property: JsonPropertyName("packagingFormat")]
    string PackagingFormat,
    [property: JsonPropertyName("encryptionScheme")]
    string EncryptionScheme,
    [property: JsonPropertyName("drmSystems")]
    string[] DrmSystems,
    [property: JsonPropertyName("trackTypes")]
    string[] TrackTypes,
    [property: JsonPropertyName("keyTrackTypes")]
    string[] KeyTrackTypes,
    [property: JsonPropertyName("relativeOutputPath")]
    string RelativeOutputPath,
    [property: JsonPropertyName("keys")]
    PackagingKey[] Keys,
    [property: JsonPropertyName("encryptAudio")]
    bool EncryptAudio = true);
