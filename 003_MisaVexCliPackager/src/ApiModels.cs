/*
 * Holds the JSON contracts with the backend: an incoming upload grant with its bucket, prefix,
 * expiry and temporary credentials, and the outgoing completion and failure reports. Only the
 * grant records pin camelCase JSON names; the request records follow the caller's serializer
 * options.
 */
using System.Text.Json.Serialization;

namespace MisaVex.CliPackager;

/// <summary>
/// When the JSON omits uploadMode, deserialization falls back to the constructor default
/// "temporary-credentials".
/// </summary>
public sealed record UploadGrant(
    [property: JsonPropertyName("provider")] string Provider,
    [property: JsonPropertyName("bucketName")] string BucketName,
    [property: JsonPropertyName("endpointUrl")] string EndpointUrl,
    [property: JsonPropertyName("publicBaseUrl")] string PublicBaseUrl,
    [property: JsonPropertyName("objectPrefix")] string ObjectPrefix,
    [property: JsonPropertyName("expiresAt")] DateTimeOffset ExpiresAt,
    [property: JsonPropertyName("credentials")] UploadCredentials Credentials,
    [property: JsonPropertyName("uploadMode")] string UploadMode = "temporary-credentials");

public sealed record UploadCredentials(
    [property: JsonPropertyName("accessKeyId")] string AccessKeyId,
    [property: JsonPropertyName("secretAccessKey")] string SecretAccessKey,
    [property: JsonPropertyName("sessionToken")] string SessionToken);

public sealed record CompletedOutputRequest(
    Guid OutputId,
    string RelativeOutputPath,
    IReadOnlyDictionary<string, string> ManifestPaths);

/// <summary>
/// ManifestPaths and Outputs default to null, so a report may carry just ManifestPath.
/// </summary>
public sealed record CompletionRequest(
    string PackagerVersion,
    string ShakaVersion,
    string OperatingSystem,
    string ManifestPath,
    IReadOnlyDictionary<string, string>? ManifestPaths = null,
    IReadOnlyList<CompletedOutputRequest>? Outputs = null);

/// <summary>
/// Carries the same version and OS fields as a completion, with an error code and message instead
/// of manifests.
/// </summary>
public sealed record FailureRequest(
    string PackagerVersion,
    string ShakaVersion,
    string OperatingSystem,
    string ErrorCode,
    string ErrorMessage);
