/*
 * Positional records whose JsonPropertyName attributes fix each property's camelCase wire name for
 * System.Text.Json, whatever the naming policy. The records hold no logic and do not enforce any
 * call order. They describe an upload-link request and its answer, an upload report made of
 * per-file entries, and the published result.
 */
using System.Text.Json.Serialization;

namespace MisaVex.CliPackager;

public sealed record CreateObjectUploadUrlRequest(
    [property: JsonPropertyName("relativePath")] string RelativePath,
    [property: JsonPropertyName("contentType")] string ContentType,
    [property: JsonPropertyName("byteLength")] long ByteLength,
    [property: JsonPropertyName("checksumSha256")] string ChecksumSha256);

/// <summary>
/// System.Text.Json reads ExpiresAt from an ISO 8601 date-time string. Headers holds string
/// name-value pairs.
/// </summary>
public sealed record ObjectUploadUrl(
    [property: JsonPropertyName("method")] string Method,
    [property: JsonPropertyName("uploadUrl")] string UploadUrl,
    [property: JsonPropertyName("headers")] IReadOnlyDictionary<string, string> Headers,
    [property: JsonPropertyName("objectPath")] string ObjectPath,
    [property: JsonPropertyName("publicUrl")] string PublicUrl,
    [property: JsonPropertyName("expiresAt")] DateTimeOffset ExpiresAt);

/// <summary>
/// ETag and ChecksumSha256 are nullable here, unlike the required checksum in the upload-link
/// request.
/// </summary>
public sealed record UploadedPackageObject(
    [property: JsonPropertyName("relativePath")] string RelativePath,
    [property: JsonPropertyName("byteLength")] long ByteLength,
    [property: JsonPropertyName("eTag")] string? ETag,
    [property: JsonPropertyName("checksumSha256")] string? ChecksumSha256);

public sealed record CompleteUploadRequest(
    [property: JsonPropertyName("objects")] IReadOnlyList<UploadedPackageObject> Objects);

/// <summary>
/// OutputId must arrive as a GUID string. EncryptionKeySetId may be null.
/// </summary>
public sealed record PublishedPackageOutput(
    [property: JsonPropertyName("outputId")] Guid OutputId,
    [property: JsonPropertyName("packagingFormat")] string PackagingFormat,
    [property: JsonPropertyName("encryptionKeySetId")] string? EncryptionKeySetId,
    [property: JsonPropertyName("drmSystems")] string[] DrmSystems,
    [property: JsonPropertyName("manifestUrls")] IReadOnlyDictionary<string, string> ManifestUrls);
