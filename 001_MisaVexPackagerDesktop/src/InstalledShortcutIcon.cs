/*
 * Keeps the Windows shortcuts of an installed copy tidy. A shortcut (.lnk) that points into the
 * app's folder at a program that no longer exists there is obsolete and is deleted; a shortcut to
 * the current program gets the program's own icon again when asked. Refresh runs on every start for
 * the user's Start-menu and desktop folders and writes what it changed to the diagnostic log; off
 * Windows there are no such shortcuts and it does nothing. Shortcuts are read and written through
 * the Windows Script Host shell object.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace MisaVex.Packager.Desktop;

/// <summary>Windows shortcut upkeep for an installed copy of the desktop app.</summary>
internal static class InstalledShortcutIcon
{
    /// <summary>Start-menu and desktop upkeep on every start; nothing to do off Windows.</summary>
    public static void Refresh(PackagerDiagnosticLog log)
    {
        if (!OperatingSystem.IsWindows()) return;
        foreach (var folder in new[] { Environment.SpecialFolder.Programs, Environment.SpecialFolder.DesktopDirectory })
        {
            try
            {
                var changed = RemoveObsoleteLinks(AppContext.BaseDirectory, Environment.GetFolderPath(folder), true);
                if (changed > 0) log.Write($"Updated {changed} shortcut(s) in {folder}.");
            }
            catch (Exception ex)
            {
                // A shortcut problem never stops the app from starting.
                log.Write("Shortcut upkeep skipped: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Deletes the shortcuts in linkFolder (and below) that point into appDir at a missing
    /// program; with refreshIcons, shortcuts to an existing program there get its icon. Returns
    /// how many shortcuts were deleted or rewritten.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static int RemoveObsoleteLinks(string appDir, string linkFolder, bool refreshIcons)
    {
        if (string.IsNullOrWhiteSpace(linkFolder) || !Directory.Exists(linkFolder)) return 0;
        var appFolder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(appDir)) + Path.DirectorySeparatorChar;
        var shellType = Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("Windows Script Host is unavailable.");
        dynamic shell = Activator.CreateInstance(shellType)!;
        var changed = 0;
        try
        {
            foreach (var linkPath in Directory.EnumerateFiles(linkFolder, "*.lnk", SearchOption.AllDirectories))
            {
                dynamic link = shell.CreateShortcut(linkPath);
                try
                {
                    string target = link.TargetPath ?? string.Empty;
                    if (target.Length == 0 || !Path.GetFullPath(target).StartsWith(appFolder, StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (!File.Exists(target))
                    {
                        File.Delete(linkPath);
                        changed++;
                    }
                    else if (refreshIcons && !string.Equals((string?)link.IconLocation, target + ",0", StringComparison.OrdinalIgnoreCase))
                    {
                        link.IconLocation = target + ",0";
                        link.Save();
                        changed++;
                    }
                }
                finally
                {
                    Marshal.FinalReleaseComObject(link);
                }
            }
        }
        finally
        {
            Marshal.FinalReleaseComObject(shell);
        }
        return changed;
    }
}
