/*
 * One saved MISAVEX Packager profile as kept in the configuration directory: the server, the
 * environment's Site ID and Access Key, whether it is the default, and for a profile issued by the
 * browser sign-in its credential id, account and environment names and expiry. The KMS Token is not
 * part of it: the store keeps it apart (Windows Credential Manager, or a file only the user reads).
 */
namespace MisaVex.Packager.Shared;

/// <summary>A saved profile; the KMS Token is read separately through the store.</summary>
public sealed record PackagerCredentialProfile(
    string Name,
    string Server,
    Guid SiteId,
    string AccessKey,
    bool IsDefault,
    string? BrowserCredentialId = null,
    string? DisplayName = null,
    string? EnvironmentName = null,
    DateTimeOffset? ExpiresAt = null);
