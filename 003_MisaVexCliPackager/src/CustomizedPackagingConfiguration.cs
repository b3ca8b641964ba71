/*
 * Holds the settings for one packaging run as an immutable positional record, filled by
 * System.Text.Json from a JSON object. Each constructor parameter binds to the camelCase key named
 * in its JsonPropertyName attribute. The deserializer builds the nested input and subtitle arrays
 * from their element types in the same pass.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MisaVex.CliPackager;

/// <summary>
/// Under default serializer options, a key missing from the JSON takes the default written here for
/// the last seven parameters, such as "custom-single" for packagingProfile. Any other missing key
/// takes its type's default: false, 0 or null, which makes PackagingType null. Nothing here checks
/// values, including the order of the height tiers or whether durations are positive. Record
/// equality compares the arrays by reference, so two configurations with the same array contents
/// are unequal. A with-expression copy shares the original's arrays.
/// </summary>
public sealed record CustomizedPackagingConfiguration(
    [property: JsonPropertyName("packagingType")] string PackagingType,
    [property: JsonPropertyName("upload")] bool Upload,
    [property: JsonPropertyName("multiKey")] bool MultiKey,
    [property: JsonPropertyName("encryptAudio")] bool EncryptAudio,
    [property: JsonPropertyName("wisePlayDrm")] bool WisePlayDrm,
    [property: JsonPropertyName("clearLead")] double ClearLead,
    [property: JsonPropertyName("segmentDuration")] double SegmentDuration,
    [property: JsonPropertyName("fragmentDuration")] double? FragmentDuration,
    [property: JsonPropertyName("maxSdHeight")] int MaxSdHeight,
    [property: JsonPropertyName("maxHdHeight")] int MaxHdHeight,
    [property: JsonPropertyName("maxUhd1Height")] int MaxUhd1Height,
    [property: JsonPropertyName("onDemand")] bool OnDemand,
    [property: JsonPropertyName("outputSingleFile")] bool OutputSingleFile,
    [property: JsonPropertyName("mpdFileName")] string? MpdFileName,
    [property: JsonPropertyName("m3u8FileName")] string? M3u8FileName,
    [property: JsonPropertyName("mp4Subtitle")] bool Mp4Subtitle,
    [property: JsonPropertyName("generateTrackTypeManifests")] bool GenerateTrackTypeManifests,
    [property: JsonPropertyName("enableAverageBandwidthMpd")] bool EnableAverageBandwidthMpd,
    [property: JsonPropertyName("showContentInfo")] bool ShowContentInfo,
    [property: JsonPropertyName("generatePssh")] bool GeneratePssh,
    [property: JsonPropertyName("ascendingTrackOrderInManifest")] bool AscendingTrackOrderInManifest,
    [property: JsonPropertyName("licenseUrl")] string? LicenseUrl,
    [property: JsonPropertyName("kmsQueryParams")] string? KmsQueryParams,
    [property: JsonPropertyName("stopIndicator")] bool StopIndicator,
    [property: JsonPropertyName("quiet")] bool Quiet,
    [property: JsonPropertyName("trackTypes")] string[]? TrackTypes,
    [property: JsonPropertyName("inputs")] CustomizedPackagingInput[]? Inputs,
    [property: JsonPropertyName("subtitles")] CustomizedPackagingSubtitle[]? Subtitles,
    [property: JsonPropertyName("packagingProfile")] string PackagingProfile = "custom-single",
    [property: JsonPropertyName("keyProtection")] string KeyProtection = "custom",
    [property: JsonPropertyName("maxFullHdHeight")] int MaxFullHdHeight = 0,
    [property: JsonPropertyName("drmSystems")] string[]? DrmSystems = null,
    [property: JsonPropertyName("rateControl")] string RateControl = "predictable-bitrate",
    [property: JsonPropertyName("storageConnectionId")] Guid? StorageConnectionId = null,
    [property: JsonPropertyName("supportsSeparateAudioKey")] bool SupportsSeparateAudioKey = false);
