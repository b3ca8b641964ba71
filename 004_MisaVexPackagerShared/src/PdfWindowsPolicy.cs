/*
 * The viewing policy the service attaches to a test session for the Windows viewer: the
 * application's policy mode and version and what the viewer allows while the document is open.
 */
namespace MisaVex.ProtectedContent.Core;

public sealed record PdfWindowsPolicy(
    string PolicyMode,
    int PolicyVersion,
    bool AllowPrint,
    bool AllowCopy,
    bool AllowScreenCapture,
    bool VisibleWatermark,
    int LicenseSeconds);
