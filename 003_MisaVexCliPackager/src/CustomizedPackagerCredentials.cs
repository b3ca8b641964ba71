/*
 * Holds the site id, access key and KMS token as one record.
 */
namespace MisaVex.CliPackager;

public sealed record CustomizedPackagerCredentials(
    string SiteId,
    string AccessKey,
    string PackagerKmsToken);
