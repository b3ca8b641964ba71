/*
 * Holds the packager's version string as a compile-time constant.
 */
namespace MisaVex.CliPackager;

public static class VersionInfo
{
    public const string Version = "1.0.0-beta.20";
}
