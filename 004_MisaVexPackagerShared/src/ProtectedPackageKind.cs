/*
 * Names the two kinds of protected package: a single document, or a static web folder bundled
 * into one stream. Each kind has its own file signature, so one cannot be read as the other.
 */
namespace MisaVex.ProtectedContent.Core;

public enum ProtectedPackageKind
{
    Document,
    StaticWeb
}
