/*
 * What the service verified in an uploaded protected file: its identity, both lengths and the
 * lowercase hex SHA-256 of the ciphertext.
 */
namespace MisaVex.ProtectedContent.Core;

public sealed record VerifiedPdfFile(
    Guid ContentId,
    Guid ReleaseId,
    long PlaintextBytes,
    long CiphertextBytes,
    string CiphertextSha256);
