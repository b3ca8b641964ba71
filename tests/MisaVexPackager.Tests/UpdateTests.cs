/*
 * Updates of an installed CLI to the build the administrator selected on the platform stand-in.
 * An installed copy is the CLI's files copied out of the build tree; the selected build is a zip of
 * such a copy whose version text was changed, so `version` shows which build answered.
 */
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;

namespace MisaVexPackager.Tests;

/// <summary>
/// Checks that an installed copy of the CLI, run from the test's work folder, switches to the build
/// selected on the platform server before running a command. The constructor copies the build
/// output into _folder. SelectedBuild zips that copy with the version text inside the CLI assembly
/// swapped, and Select posts the zip with a version and an optional hash. Installed runs the copy,
/// and the version output shows which build answered. Dispose clears the selection for this
/// platform, so the next test starts without one.
/// </summary>
[Collection("platform")]
public sealed class UpdateTests : PlatformTest, IDisposable
{
    private const string Running = "1.0.0-beta.20";
    private const string Selected = "1.0.0-beta.77";
    private readonly Dictionary<string, string?> _environment;
    /// <summary>
    /// The platform key is the OS and architecture, for example linux-x64 on a 64-bit Linux host,
    /// and it names the release slot that Select and Dispose address.
    /// </summary>
    private readonly string _platform = (OperatingSystem.IsWindows() ? "win" : OperatingSystem.IsMacOS() ? "osx" : "linux")
                                        + "-" + RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();

    /// <summary>The installed copy is the CLI's files copied into the test's work folder.</summary>
    public UpdateTests(PlatformServer server) : base(server)
    {
        _environment = new() { ["MISAVEX_PACKAGER_SERVER"] = server.Url };
        foreach (var file in Directory.EnumerateFiles(AppContext.BaseDirectory))
            File.Copy(file, Path.Combine(_folder, Path.GetFileName(file)));
    }

    [Fact]
    public void InstalledCopyStartsTheSelectedBuildWithTheSameArguments()
    {
        Select(Selected, SelectedBuild());
        var run = Installed("version");
        Assert.True(run.ExitCode == 0, run.Error);
        Assert.Equal($"MISAVEX CLI Packager {Selected}", run.Output.Trim());
        Assert.Contains($"Switching to MISAVEX CLI Packager {Selected}", run.Error);
    }

    [Fact]
    public void RunningVersionSelectedBuildFolderOrCheckedVariableRunsAsUsual()
    {
        var build = SelectedBuild();
        Select(Running, build);
        Assert.Equal($"MISAVEX CLI Packager {Running}", Installed("version").Output.Trim());

        Select(Selected, build);
        // The same selection is ignored when the CLI runs from the build folder rather than the
        // installed copy, and again when MISAVEX_PACKAGER_UPDATE_CHECKED is set.
        Assert.Equal($"MISAVEX CLI Packager {Running}", Programs.Cli(["version"], _environment).Output.Trim());
        _environment["MISAVEX_PACKAGER_UPDATE_CHECKED"] = "1";
        Assert.Equal($"MISAVEX CLI Packager {Running}", Installed("version").Output.Trim());
    }

    [Fact]
    public void DownloadNotMatchingItsHashIsRefused()
    {
        // The hash sent with the selection is not the zip's, so the update stops with exit code 1
        // before the CLI prints its version.
        Select(Selected, SelectedBuild(), new string('0', 64));
        var run = Installed("version");
        Assert.Equal(1, run.ExitCode);
        Assert.Contains($"Update failed: The download of build {Selected} does not match its SHA-256", run.Error);
        Assert.DoesNotContain("MISAVEX CLI Packager", run.Output);
    }

    public void Dispose()
    {
        using var clear = new HttpRequestMessage(HttpMethod.Delete, $"{_server.Url}/stand-in/packager-releases/{_platform}");
        Send(clear);
    }

    private ProgramResult Installed(params string[] args)
        => Programs.Run(Path.Combine(_folder, "misavex-packager-cli.dll"), args, _environment, null);

    /// <summary>A zip of the installed files whose CLI reports <see cref="Selected"/> as its version.</summary>
    private byte[] SelectedBuild()
    {
        using var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create))
        {
            foreach (var file in Directory.EnumerateFiles(_folder))
            {
                var bytes = File.ReadAllBytes(file);
                if (Path.GetFileName(file) == "misavex-packager-cli.dll")
                    bytes = Replace(bytes, Encoding.Unicode.GetBytes(Running), Encoding.Unicode.GetBytes(Selected));
                using var entry = archive.CreateEntry(Path.GetFileName(file)).Open();
                entry.Write(bytes);
            }
        }
        // The array is taken after the archive block ends, because disposing the archive writes
        // the zip's central directory.
        return zip.ToArray();
    }

    private static byte[] Replace(byte[] data, byte[] from, byte[] to)
    {
        var count = 0;
        // Each pass searches again from the start; an overwritten match no longer equals from, so
        // the loop stops once none are left, and at least one match is required.
        for (var index = data.AsSpan().IndexOf(from); index >= 0; index = data.AsSpan().IndexOf(from))
        {
            to.CopyTo(data, index);
            count++;
        }
        Assert.True(count > 0, "The CLI holds no version text.");
        return data;
    }

    private void Select(string version, byte[] build, string? sha256 = null)
    {
        // The sha256 parameter is appended only when a hash is given.
        using var request = new HttpRequestMessage(HttpMethod.Post,
            $"{_server.Url}/stand-in/packager-releases/{_platform}?version={version}{(sha256 is null ? "" : "&sha256=" + sha256)}")
        {
            Content = new ByteArrayContent(build),
        };
        Send(request).EnsureSuccessStatusCode();
    }

    private static HttpResponseMessage Send(HttpRequestMessage request)
    {
        // Every request to the release routes carries the access key and KMS token as client
        // headers.
        request.Headers.Add("X-MISAVEX-Client-Id", PlatformServer.AccessKey);
        request.Headers.Add("X-MISAVEX-Client-Secret", PlatformServer.KmsToken);
        return Http.Send(request);
    }
}
