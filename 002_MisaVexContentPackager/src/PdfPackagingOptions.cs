/*
 * Declares the records that describe packaging choices: applications with their policy mode and
 * version, storage connections and license profiles. Storage connections and license profiles
 * default to null, and web packaging defaults to unavailable.
 */
using MisaVex.Packager.Shared;
using MisaVex.ProtectedContent.Core;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace MisaVex.ContentPackager;

public sealed record PdfPackagingApplication(Guid Id, string DisplayName,
    string PolicyMode, int PolicyVersion);

public sealed record PdfPackagingStorage(Guid Id, string DisplayName, string Provider);

public sealed record PdfPackagingOptions(
    bool PublicationAvailable,
    PdfPackagingApplication[] Applications,
    PdfPackagingStorage[]? StorageConnections = null,
    DocumentPackagingProfile[]? LicenseProfiles = null,
    bool WebPackagingAvailable = false);
