/*
 * Defines immutable records for upload receipts, media probe results and per-rendition video
 * inputs, plus a disposable holder for clear key bytes. The only logic is the probe record's
 * computed tone-mapping check and the key holder's zeroing on dispose. The key holder zeroes the
 * array passed to its constructor, so the caller's buffer and KeyBytes both read as zeros
 * afterwards.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using MisaVex.ContentPackager.Core;
using MisaVex.Packager.Shared;
using MisaVex.ProtectedContent.Core;
using static MisaVex.ContentPackager.Core.Mp4BoxCencConstants;

namespace MisaVex.CliPackager;

/// <summary>
/// Each property has a fixed JSON name, so serialized receipt keys stay camelCase whatever naming
/// policy the serializer options set.
/// </summary>
public sealed record PublishedPackageUpload(
    [property: System.Text.Json.Serialization.JsonPropertyName("status")] string Status,
    [property: System.Text.Json.Serialization.JsonPropertyName("provider")] string Provider,
    [property: System.Text.Json.Serialization.JsonPropertyName("bucketName")] string BucketName,
    [property: System.Text.Json.Serialization.JsonPropertyName("objectPrefix")] string ObjectPrefix,
    [property: System.Text.Json.Serialization.JsonPropertyName("objectCount")] int ObjectCount,
    [property: System.Text.Json.Serialization.JsonPropertyName("totalBytes")] long TotalBytes,
    [property: System.Text.Json.Serialization.JsonPropertyName("inventorySha256")] string InventorySha256,
    [property: System.Text.Json.Serialization.JsonPropertyName("publishedAt")] DateTimeOffset PublishedAt,
    [property: System.Text.Json.Serialization.JsonPropertyName("outputs")] PublishedPackageOutput[] Outputs);

/// <summary>
/// VideoProfile, VideoLevel and ReferenceFrames are optional; when omitted they default to null, 0
/// and 0.
/// </summary>
public sealed record MediaProbeResult(
    string Path,
    int Width,
    int Height,
    double DurationSeconds,
    bool HasVideo,
    bool HasAudio,
    string VideoCodec,
    string AudioCodec,
    double FrameRate,
    string ColorPrimaries,
    string ColorTransfer,
    string ColorSpace,
    string ColorRange,
    string PixelFormat,
    string? VideoProfile = null,
    int VideoLevel = 0,
    int ReferenceFrames = 0)
{
    public bool RequiresHdrToneMapping
    {
        get
        {
            var primaries = ColorPrimaries?.Trim().ToLowerInvariant();
            var transfer = ColorTransfer?.Trim().ToLowerInvariant();
            var pixel = PixelFormat?.Trim().ToLowerInvariant();
            // Any one match is enough. For example, primaries "bt709" with pixel format
            // "yuv420p10le" is true because of "p10", while "bt709" with "yuv420p" is false. Trim
            // and lowercase make " BT2020 " match, and a null field matches nothing.
            return primaries == "bt2020" ||
                   transfer is "smpte2084" or "arib-std-b67" ||
                   pixel is not null && (
                       pixel.Contains("p10", StringComparison.Ordinal) ||
                       pixel.Contains("p12", StringComparison.Ordinal) ||
                       pixel.Contains("10le", StringComparison.Ordinal) ||
                       pixel.Contains("12le", StringComparison.Ordinal));
        }
    }
}

/// <summary>
/// Carries a copy of the clear packaging key material. Every consumer must
/// dispose the instance as soon as packaging work has finished to zero it in memory.
/// </summary>
public sealed class ClearPackagingKey(string keyId, string trackType, byte[] keyBytes) : IDisposable
{
    public string KeyId { get; } = keyId;
    public string TrackType { get; } = trackType;
    public byte[] KeyBytes { get; } = keyBytes;

    /// <summary>
    /// Repeat calls are harmless, but nothing stops KeyBytes being read after disposal.
    /// </summary>
    public void Dispose()
    {
        CryptographicOperations.ZeroMemory(KeyBytes);
    }
}

/// <summary>
/// Width, Height and Bandwidth are not checked here, so zero or negative values pass through
/// unchanged.
/// </summary>
public sealed record MediaVideoInput(
    string Tier,
    string Label,
    string TrackType,
    int Width,
    int Height,
    string Path,
    string? OutputName = null,
    string? Language = null,
    long? Bandwidth = null);
