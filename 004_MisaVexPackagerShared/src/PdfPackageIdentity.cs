/*
 * The identity a protected package carries in its clear header: the content and release it belongs
 * to and the length of the protected plaintext.
 */
namespace MisaVex.ProtectedContent.Core;

public sealed record PdfPackageIdentity(Guid ContentId, Guid ReleaseId, long PlaintextBytes);
