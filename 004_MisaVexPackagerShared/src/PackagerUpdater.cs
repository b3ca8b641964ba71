/*
 * Follows the packager build the MISAVEX administrator selected, downgrades included. An installed
 * copy asks the platform server (MISAVEX_PACKAGER_SERVER, else the built-in address) for the build
 * selected for its platform; when that build is another version, its zip is downloaded into the
 * update cache of PackagerLocalState, checked against the published SHA-256 and unpacked, and Start
 * runs its misavex-packager-cli with the same arguments. A copy running from a build folder is not
 * an installed one and never updates.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace MisaVex.Packager.Shared;

/// <summary>A selected build, checked and unpacked in the update cache.</summary>
public sealed record PackagerUpdateCandidate(string Version, string Folder);

/// <summary>Finds, fetches and starts the build the administrator selected.</summary>
public static class PackagerUpdater
{
    private const string EntryAssembly = "misavex-packager-cli";

    private sealed record SelectedBuild(string Version, string DownloadUrl, string Sha256);

    /// <summary>
    /// False for a copy running from a build folder, that is a folder with a project file (*.csproj)
    /// in it or in a folder above it, as `dotnet build` writes to &lt;project&gt;/bin/&lt;Configuration&gt;/.
    /// Every other copy (published, unpacked or downloaded) is installed.
    /// </summary>
    public static bool IsInstalled { get; } = !IsBuildFolder(AppContext.BaseDirectory);

    /// <summary>The platform the selected build must run on, such as linux-x64 or win-arm64.</summary>
    internal static string Platform =>
        (OperatingSystem.IsWindows() ? "win" : OperatingSystem.IsMacOS() ? "osx" : "linux") + "-"
        + RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();

    /// <summary>
    /// Returns the selected build when it differs from <paramref name="currentVersion"/>, fetched
    /// and checked; null when nothing or the running version is selected. Any failure throws.
    /// </summary>
    public static async Task<PackagerUpdateCandidate?> ResolveAsync(string currentVersion, PackagerDiagnosticLog log,
        Action<string> report, CancellationToken ct)
    {
        var server = PackagerCredentialProfileStore.ConfiguredServer();
        log.Write($"Update check at {server} for {Platform}; running {currentVersion}.");
        using var http = PackagerBrowserLogin.CreateClient(server);
        http.Timeout = TimeSpan.FromMinutes(10);
        using var response = await http.GetAsync($"api/v1/packager-releases/selected?platform={Platform}", ct);
        if (response.StatusCode == HttpStatusCode.NoContent)
        {
            log.Write("No build is selected for this platform.");
            return null;
        }
        await PackagerBrowserLogin.EnsureSuccessAsync(response, ct);
        var selected = await response.Content.ReadFromJsonAsync<SelectedBuild>(ct);
        if (selected is null || string.IsNullOrWhiteSpace(selected.Version) || selected.Sha256 is not { Length: 64 } expected
            || !expected.All(char.IsAsciiHexDigit) || !Uri.TryCreate(http.BaseAddress, selected.DownloadUrl, out var download)
            || download.Scheme is not ("http" or "https"))
            throw new InvalidDataException("The MISAVEX server described the selected build incompletely.");
        if (string.Equals(selected.Version, currentVersion, StringComparison.Ordinal))
        {
            log.Write("The running version is the selected one.");
            return null;
        }

        // Unpacked builds are kept by hash, so a folder there was checked before it was unpacked.
        var hash = expected.ToLowerInvariant();
        var folder = Path.Combine(PackagerLocalState.UpdateCacheDirectory, hash);
        report($"Switching to MISAVEX CLI Packager {selected.Version}, selected by the MISAVEX administrator.");
        if (File.Exists(Path.Combine(folder, EntryAssembly + ".dll")))
        {
            log.Write($"Selected build {selected.Version} is already in the update cache: {folder}");
            return new PackagerUpdateCandidate(selected.Version, folder);
        }
        Directory.CreateDirectory(PackagerLocalState.UpdateCacheDirectory);
        var archive = folder + $".{Guid.NewGuid():N}.download";
        var unpacking = folder + $".{Guid.NewGuid():N}.unpacking";
        try
        {
            log.Write($"Downloading {selected.Version} from {download}.");
            using (var body = await http.GetAsync(download, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                await PackagerBrowserLogin.EnsureSuccessAsync(body, ct);
                await using var file = File.Create(archive);
                await body.Content.CopyToAsync(file, ct);
            }
            string actual;
            await using (var file = File.OpenRead(archive))
                actual = Convert.ToHexStringLower(await SHA256.HashDataAsync(file, ct));
            if (actual != hash)
                throw new InvalidDataException(
                    $"The download of build {selected.Version} does not match its SHA-256 (expected {hash}, got {actual}).");
            ZipFile.ExtractToDirectory(archive, unpacking);
            if (!File.Exists(Path.Combine(unpacking, EntryAssembly + ".dll")))
                throw new InvalidDataException($"The selected build {selected.Version} holds no {EntryAssembly}.dll.");
            Directory.Move(unpacking, folder);
            log.Write($"Build {selected.Version} checked and unpacked to {folder}.");
            return new PackagerUpdateCandidate(selected.Version, folder);
        }
        finally
        {
            File.Delete(archive);
            if (Directory.Exists(unpacking)) Directory.Delete(unpacking, true);
        }
    }

    /// <summary>
    /// Starts the candidate with the same arguments, the way this copy runs: through the same
    /// dotnet host when this copy runs through one, else through the candidate's own executable.
    /// The child is told the update check is done, so it runs the command itself.
    /// </summary>
    public static Process Start(PackagerUpdateCandidate candidate, bool redirectOutput, string[] args)
    {
        var host = Environment.ProcessPath;
        var dll = Path.Combine(candidate.Folder, EntryAssembly + ".dll");
        var executable = Path.Combine(candidate.Folder, EntryAssembly + (OperatingSystem.IsWindows() ? ".exe" : ""));
        var viaDotnet = host is not null && Path.GetFileNameWithoutExtension(host) == "dotnet";
        ProcessStartInfo info;
        if (viaDotnet || !File.Exists(executable))
        {
            info = new ProcessStartInfo(viaDotnet ? host! : "dotnet");
            info.ArgumentList.Add(dll);
        }
        else
        {
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(executable, File.GetUnixFileMode(executable) | UnixFileMode.UserExecute);
            info = new ProcessStartInfo(executable);
        }
        foreach (var argument in args) info.ArgumentList.Add(argument);
        info.UseShellExecute = false;
        info.RedirectStandardOutput = redirectOutput;
        info.RedirectStandardError = redirectOutput;
        info.Environment["MISAVEX_PACKAGER_UPDATE_CHECKED"] = "1";
        return Process.Start(info) ?? throw new InvalidOperationException($"MISAVEX CLI Packager {candidate.Version} did not start.");
    }

    private static bool IsBuildFolder(string folder)
    {
        for (var directory = new DirectoryInfo(folder); directory is not null; directory = directory.Parent)
        {
            try
            {
                if (directory.EnumerateFiles("*.csproj").Any()) return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // An unreadable folder holds no visible project file.
            }
        }
        return false;
    }
}
