/*
 * Immutable record pairing content and release identifiers with the encrypted key as Base64 text.
 */
namespace MisaVex.ContentPackager;

public sealed record PdfPackagingMaterial(
    Guid ContentId,
    Guid ReleaseId,
    string EncryptedKeyBase64);
