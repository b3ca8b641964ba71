/*
 * The credentials a command uses against the MISAVEX platform once PackagerCredentialProfileStore
 * has resolved them from options, a saved profile and the environment: the server address, the
 * environment's Site ID, the Packager Access Key (client id) and the Packager KMS Token (secret).
 */
namespace MisaVex.Packager.Shared;

/// <summary>Resolved platform credentials: server, Site ID, Access Key and KMS Token.</summary>
public sealed record ResolvedPackagerCredentials(string Server, Guid SiteId, string AccessKey, string KmsToken);
