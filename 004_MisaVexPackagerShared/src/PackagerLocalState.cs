/*
 * Decides where the packager keeps its local data. Logs and job history live in the data
 * directory, beside the executable when that folder is writable and under local application data
 * otherwise. The configuration (saved profiles, the UI language) lives under the user's
 * application data, and downloaded updates in a cache under local application data. The
 * user-data commands reset, import, migrate and clean up these folders. The state files in them
 * are written whole through ReplaceFile, as indented JSON.
 */
using System.Text.Json;

namespace MisaVex.Packager.Shared;

/// <summary>Folders of the packager's local data and the maintenance operations on them.</summary>
public static class PackagerLocalState
{
    private static readonly Lazy<string> Data = new(ResolveDataDirectory);

    /// <summary>The JSON of the state files (profiles, secrets, job records): web defaults, indented.</summary>
    internal static JsonSerializerOptions Json { get; } = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>
    /// The folder holding this user's local, machine-bound data (a fallback data directory, the
    /// update cache and the configuration of earlier builds).
    /// </summary>
    private static string LocalDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "MISAVEX", "Packager");

    /// <summary>
    /// The executable's folder when it can be written, else the local application data folder.
    /// Reading it creates nothing.
    /// </summary>
    public static string DataDirectory => Data.Value;

    /// <summary>Diagnostic logs and job history; created when first asked for.</summary>
    public static string LogDirectory => Directory.CreateDirectory(Path.Combine(DataDirectory, "Logs")).FullName;

    /// <summary>Saved profiles and preferences, under the user's application data.</summary>
    public static string ConfigurationDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "MISAVEX", "Packager");

    /// <summary>Downloaded packager builds kept by the updater.</summary>
    public static string UpdateCacheDirectory => Path.Combine(LocalDirectory, "Updates");

    /// <summary>Where earlier builds kept the configuration: with the local data.</summary>
    private static string LegacyConfigurationDirectory => Path.Combine(LocalDirectory, "Configuration");

    /// <summary>
    /// Moves a configuration left by an earlier build into ConfigurationDirectory, once: only when
    /// the current configuration does not exist yet.
    /// </summary>
    public static void EnsureMigrated()
    {
        var legacy = LegacyConfigurationDirectory;
        if (!Directory.Exists(legacy) || Directory.Exists(ConfigurationDirectory)) return;
        CopyDirectory(legacy, ConfigurationDirectory);
        Directory.Delete(legacy, true);
    }

    /// <summary>
    /// Copies a configuration folder (for example one kept from another computer) into
    /// ConfigurationDirectory; files of the same name are replaced.
    /// </summary>
    public static void Import(string source)
    {
        var from = Path.GetFullPath(source);
        if (!Directory.Exists(from)) throw new DirectoryNotFoundException($"Configuration to import was not found: {source}");
        CopyDirectory(from, ConfigurationDirectory);
    }

    /// <summary>Deletes the whole configuration (saved profiles and preferences).</summary>
    public static void ResetConfiguration()
    {
        if (Directory.Exists(ConfigurationDirectory)) Directory.Delete(ConfigurationDirectory, true);
    }

    /// <summary>Deletes the update cache only; configuration and logs stay.</summary>
    public static void RemoveUpdateCache()
    {
        if (Directory.Exists(UpdateCacheDirectory)) Directory.Delete(UpdateCacheDirectory, true);
    }

    /// <summary>
    /// Writes a whole file through a temporary one in the same folder moved into place, so a reader
    /// never sees half a file; off Windows a userOnly file is created readable and writable by the
    /// user only.
    /// </summary>
    internal static void ReplaceFile(string path, string text, bool userOnly = false)
    {
        var folder = Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!).FullName;
        var temporary = Path.Combine(folder, $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
        if (userOnly && !OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        using (var writer = new StreamWriter(temporary, options)) writer.Write(text);
        File.Move(temporary, path, true);
    }

    private static string ResolveDataDirectory()
    {
        var beside = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return IsWritable(beside) ? beside : LocalDirectory;
    }

    /// <summary>
    /// Opens a probe file that the system deletes on close, so the folder is left as it was.
    /// </summary>
    private static bool IsWritable(string folder)
    {
        try
        {
            using var probe = new FileStream(Path.Combine(folder, $".write-probe-{Guid.NewGuid():N}"), FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    private static void CopyDirectory(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var destination = Path.Combine(target, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(file, destination, true);
        }
    }
}
