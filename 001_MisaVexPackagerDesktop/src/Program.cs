/*
 * Starts the desktop app, or just tidies shortcut links and exits when called with the migration
 * arguments. A normal start marks the app as in use, opens a diagnostic log and hooks process-wide
 * error events into that log. It then hands control to Avalonia's desktop lifetime. Any startup
 * exception is logged before it is rethrown.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;

namespace MisaVex.Packager.Desktop;

/// <summary>Starts MISAVEX 6.0 Desktop and writes a private startup log.</summary>
internal static class Program
{
    public static PackagerDiagnosticLog? Log { get; private set; }
    /// <summary>
    /// Drops build metadata after '+', so "6.0.1+abc" becomes "6.0.1". It falls back to "unknown"
    /// when the attribute is missing.
    /// </summary>
    public static string ReleaseVersion => typeof(Program).Assembly
        .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
        .OfType<System.Reflection.AssemblyInformationalVersionAttribute>()
        .FirstOrDefault()?.InformationalVersion.Split('+')[0] ?? "unknown";

    [STAThread]
    public static void Main(string[] args)
    {
        // Only exactly four arguments with a known mode match; any other shape falls through to a
        // normal start. The start-menu call gets true only in keep-desktop mode, while the desktop
        // folder always gets true.
        if (OperatingSystem.IsWindows() && args is
            ["--migrate-installed-shortcuts", "keep-desktop" or "remove-desktop",
                var startMenuLocation, var desktopLocation])
        {
            // Icon-only migration must not start Avalonia or create another diagnostic log.
            InstalledShortcutIcon.RemoveObsoleteLinks(AppContext.BaseDirectory, startMenuLocation, args[1] != "remove-desktop");
            InstalledShortcutIcon.RemoveObsoleteLinks(AppContext.BaseDirectory, desktopLocation, true);
            return;
        }
        // The mutex is created without taking ownership, so it only has to exist while the app
        // runs. The using disposes it when Main returns. On other systems it is null.
        using var instance = OperatingSystem.IsWindows()
            ? new Mutex(false, @"Local\MISAVEX6.MediaPackager.InUse") : null;
        try
        {
            Log = new PackagerDiagnosticLog(
                PackagerDiagnosticLog.NewPath(),
                ReleaseVersion);
            InstalledShortcutIcon.Refresh(Log);
            Log.Write("Logs folder: " + PackagerLocalState.LogDirectory);
            // Log is assigned above, so these handlers never see it null.
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
                Log.Write("Unhandled Desktop error: " + e.ExceptionObject);
            TaskScheduler.UnobservedTaskException += (_, e) =>
                Log.Write("Unobserved Desktop task error: " + e.Exception);
            BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);
        }
        catch (Exception e)
        {
            // Log is still null if the log constructor itself threw. The bare throw keeps the
            // original stack trace.
            Log?.Write(e.ToString());
            throw;
        }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
