/*
 * Shared test plumbing: the platform stand-in server started once for the test run, the programs
 * started as child processes from the test output folder (where the build copies them), a private
 * home folder for each run so saved profiles and preferences stay apart, the base of the tests that
 * run against the stand-in (credentials, session token, guided sessions), and small media made by
 * ffmpeg at test time.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json.Nodes;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MisaVexPackager.Tests;

public sealed record ProgramResult(int ExitCode, string Output, string Error);

/// <summary>The stand-in platform server, one per test run, with fixed environment credentials.</summary>
public sealed class PlatformServer : IDisposable
{
    public const string AccessKey = "mvx_test_client";
    public const string KmsToken = "test-kms-token-0123456789";
    public static readonly Guid SiteId = Guid.Parse("6f9c3d2e-1b4a-4c7d-9e8f-0a1b2c3d4e5f");
    private readonly Process _process;

    public PlatformServer()
    {
        var port = FreePort();
        Url = $"http://127.0.0.1:{port}";
        var info = new ProcessStartInfo("python3")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var argument in new[]
                 {
                     Path.Combine(Paths.Repository, "stubs", "platform-server", "server.py"),
                     "--port", port.ToString(), "--site-id", SiteId.ToString(),
                     "--access-key", AccessKey, "--kms-token", KmsToken,
                 })
        {
            info.ArgumentList.Add(argument);
        }
        _process = Process.Start(info)!;
        _process.OutputDataReceived += (_, _) => { };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        using var client = new HttpClient();
        for (var attempt = 0; attempt < 150; attempt++)
        {
            try
            {
                client.GetAsync(Url + "/").GetAwaiter().GetResult();
                return;
            }
            catch (HttpRequestException)
            {
                Thread.Sleep(100);
            }
        }
        throw new InvalidOperationException("The platform stand-in did not start.");
    }

    public string Url { get; }

    public void Dispose()
    {
        if (!_process.HasExited)
        {
            _process.Kill(true);
        }
        _process.Dispose();
    }

    public static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}

[CollectionDefinition("platform")]
public sealed class PlatformCollection : ICollectionFixture<PlatformServer>;

/// <summary>
/// A test of the CLI against the platform stand-in: a work folder and a home folder of its own for
/// each test, the environments that authenticate, and guided sessions created on the stand-in.
/// </summary>
public abstract class PlatformTest
{
    protected static readonly HttpClient Http = new();
    protected readonly PlatformServer _server;
    protected readonly string _folder = Paths.NewFolder();

    protected PlatformTest(PlatformServer server)
    {
        _server = server;
        Programs.Home = Paths.NewFolder();
    }

    /// <summary>The environment's credentials and, when given, the server address.</summary>
    protected static Dictionary<string, string?> Credentials(string? server = null)
    {
        var environment = new Dictionary<string, string?>
        {
            ["MISAVEX_PACKAGER_SITE_ID"] = PlatformServer.SiteId.ToString(),
            ["MISAVEX_PACKAGER_ACCESS_KEY"] = PlatformServer.AccessKey,
            ["MISAVEX_PACKAGER_KMS_TOKEN"] = PlatformServer.KmsToken,
        };
        if (server is not null)
        {
            environment["MISAVEX_PACKAGER_SERVER"] = server;
        }
        return environment;
    }

    /// <summary>The environment of a guided run: the session's one-time token.</summary>
    protected static Dictionary<string, string?> Token(string token) => new() { ["MISAVEX_PACKAGING_TOKEN"] = token };

    /// <summary>Creates a guided session through the stand-in's console route; returns its id and one-time token.</summary>
    protected (string SessionId, string Token) CreateSession(JsonObject body)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, _server.Url + "/stand-in/packaging-sessions")
        {
            Content = JsonContent.Create(body),
        };
        request.Headers.Add("X-MISAVEX-Client-Id", PlatformServer.AccessKey);
        request.Headers.Add("X-MISAVEX-Client-Secret", PlatformServer.KmsToken);
        using var response = Http.Send(request);
        var answer = JsonNode.Parse(response.Content.ReadAsStringAsync().Result)!;
        Assert.True(response.IsSuccessStatusCode, answer.ToJsonString());
        return ((string)answer["sessionId"]!, (string)answer["packagingAccessToken"]!);
    }
}

public static class Paths
{
    public static string Repository { get; } = FindRepository();

    /// <summary>The Shaka Packager stand-in.</summary>
    public static string Shaka => Path.Combine(Repository, "stubs", "shaka-packager", "packager");

    public static string NewFolder()
    {
        var path = Path.Combine(Path.GetTempPath(), "misavex-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    private static string FindRepository()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (directory is not null && !File.Exists(Path.Combine(directory.FullName, "MisaVexPackager.sln")))
        {
            directory = directory.Parent;
        }
        return directory?.FullName ?? throw new InvalidOperationException("Repository root not found.");
    }
}

/// <summary>Starts the CLI or the Content Packager from the test output folder.</summary>
public static class Programs
{
    /// <summary>A home folder of its own, so saved profiles and preferences of one test stay apart.</summary>
    public static string Home { get; set; } = Paths.NewFolder();

    public static ProgramResult Cli(IEnumerable<string> args, IDictionary<string, string?>? environment = null, string? input = null)
        => Run("misavex-packager-cli.dll", args, environment, input);

    public static ProgramResult ContentPackager(IEnumerable<string> args, IDictionary<string, string?>? environment = null)
        => Run("misavex-content-packager.dll", args, environment, null);

    public static ProgramResult Run(string assembly, IEnumerable<string> args, IDictionary<string, string?>? environment, string? input)
    {
        var info = new ProcessStartInfo("dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
        };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, assembly));
        foreach (var argument in args)
        {
            info.ArgumentList.Add(argument);
        }
        foreach (var name in new[]
                 {
                     "MISAVEX_PACKAGER_SERVER", "MISAVEX_PACKAGER_SITE_ID", "MISAVEX_PACKAGER_ACCESS_KEY",
                     "MISAVEX_PACKAGER_KMS_TOKEN", "MISAVEX_PACKAGING_TOKEN", "MISAVEX_UPLOAD_ENABLED",
                     "MISAVEX_PACKAGER_UPDATE_CHECKED", "MISAVEX_PACKAGER_DIAGNOSTIC_WORKER",
                 })
        {
            info.Environment.Remove(name);
        }
        info.Environment["HOME"] = Home;
        info.Environment.Remove("XDG_CONFIG_HOME");
        info.Environment.Remove("XDG_DATA_HOME");
        foreach (var (name, value) in environment ?? new Dictionary<string, string?>())
        {
            info.Environment[name] = value;
        }
        using var process = Process.Start(info)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        if (input is not null)
        {
            process.StandardInput.Write(input);
        }
        process.StandardInput.Close();
        if (!process.WaitForExit(TimeSpan.FromMinutes(5)))
        {
            process.Kill(true);
            throw new TimeoutException("The program did not finish: " + string.Join(' ', info.ArgumentList));
        }
        return new ProgramResult(process.ExitCode, output.Result, error.Result);
    }
}

/// <summary>Small media made by ffmpeg at test time (lavfi test sources), never committed.</summary>
public static class Media
{
    public static string Make(string folder, string name, params string[] ffmpegArgs)
    {
        var path = Path.Combine(folder, name);
        var info = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var argument in new[] { "-y", "-v", "error" }.Concat(ffmpegArgs).Append(path))
        {
            info.ArgumentList.Add(argument);
        }
        using var process = Process.Start(info)!;
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, error);
        return path;
    }

    /// <summary>Four seconds of 640x360 H.264 video with AAC audio, a keyframe every two seconds.</summary>
    public static string VideoWithAudio(string folder, string name = "source.mp4", int seconds = 4) => Make(folder, name,
        "-f", "lavfi", "-i", $"testsrc=size=640x360:rate=25:duration={seconds}",
        "-f", "lavfi", "-i", $"sine=frequency=440:duration={seconds}",
        "-c:v", "libx264", "-pix_fmt", "yuv420p", "-g", "50", "-keyint_min", "50", "-sc_threshold", "0",
        "-c:a", "aac", "-b:a", "128k", "-shortest");
}
