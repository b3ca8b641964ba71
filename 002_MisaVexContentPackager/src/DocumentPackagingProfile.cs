/*
 * Immutable record for a packaging profile, including how many seconds a license lasts.
 */
namespace MisaVex.ContentPackager;

public sealed record DocumentPackagingProfile(
    Guid Id,
    Guid ProfileId,
    int Version,
    string Name,
    Guid ApplicationId,
    int LicenseSeconds,
    DateTimeOffset CreatedAt);
