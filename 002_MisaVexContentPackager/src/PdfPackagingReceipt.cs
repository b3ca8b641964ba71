/*
 * Immutable receipt for one packaging run, recording plaintext and ciphertext sizes, the
 * ciphertext SHA-256 text, a status and optional references.
 */
using System.Text.Json.Serialization;

namespace MisaVex.ContentPackager;

/// <summary>
/// The last four optional members are left out of the JSON when null; StorageConnectionId has no
/// such attribute and follows the serializer's own null handling.
/// </summary>
public sealed record PdfPackagingReceipt(
    int Version,
    Guid SiteId,
    Guid ApplicationId,
    Guid ContentId,
    Guid ReleaseId,
    long PlaintextBytes,
    long CiphertextBytes,
    string CiphertextSha256,
    string Status,
    Guid? StorageConnectionId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    Guid? LicenseProfileId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? ContentKind = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? ExternalContentId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? ContentUrl = null);
