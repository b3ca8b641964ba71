/*
 * Upload jobs of the CLI, run from the program's start against the platform stand-in and its
 * S3-compatible storage: a completed Packaging Session's protected folder is published with the
 * session token or the environment's credentials, with temporary storage credentials and with
 * presigned URLs; a second run skips the objects already stored; a guided package with upload on
 * ends published; the dry run, the concurrency option and the folder lock stop before any request.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace MisaVexPackager.Tests;

[Collection("platform")]
public sealed class UploadTests(PlatformServer server) : PlatformTest(server)
{
    [Fact]
    public void UploadPublishesTheFolderAndARerunSkipsTheStoredObjects()
    {
        var (sessionId, token, input) = CompletedSession("temporary-credentials");
        // The expected total is every file under the folder: 200,000 + 3,000 bytes of media plus
        // the manifest's text length. The :N0 format adds the digit group separators used in the
        // CLI's summary line.
        var bytes = Directory.GetFiles(input, "*", SearchOption.AllDirectories).Sum(file => new FileInfo(file).Length);
        string[] upload = ["upload", "--server", _server.Url, "--session", sessionId, "--input", input];

        // Nothing is stored yet on the first run, so no Skipped line may appear.
        var first = Programs.Cli(upload, Token(token));
        Assert.True(first.ExitCode == 0, first.Output + first.Error);
        Assert.Contains($"MISAVEX published 3 protected objects ({bytes:N0} bytes)", first.Output);
        Assert.DoesNotContain("Skipped", first.Output);
        Assert.Contains("/manifest.mpd", first.Output);

        // One segment changes with its length kept: only its SHA-256 tells it apart, so it is the
        // one object sent again.
        File.WriteAllBytes(Path.Combine(input, "video", "1.m4s"), RandomNumberGenerator.GetBytes(3000));
        // The rerun authorizes with credentials instead of the token. The manifest and init.mp4
        // are unchanged, giving the 2 skipped objects. The total still reports all 3 objects and
        // the same bytes, because the segment kept its 3,000-byte length.
        var again = Programs.Cli(upload, Credentials(_server.Url));
        Assert.True(again.ExitCode == 0, again.Output + again.Error);
        Assert.Contains("Skipped 2 objects already uploaded with matching byte length and SHA-256.", again.Output);
        Assert.Contains($"MISAVEX published 3 protected objects ({bytes:N0} bytes)", again.Output);
    }

    [Fact]
    public void PresignedUrlUploadPublishesTheFolder()
    {
        var (sessionId, token, input) = CompletedSession("presigned-urls");
        var result = Programs.Cli(["upload", "--server", _server.Url, "--session", sessionId, "--input", input,
            "--upload-concurrency", "2"], Token(token));
        Assert.True(result.ExitCode == 0, result.Output + result.Error);
        Assert.Contains("MISAVEX published 3 protected objects (", result.Output);
        // The concurrency passed on the command line is echoed back in the summary.
        Assert.Contains("parallel transfers: 2;", result.Output);
    }

    [Fact]
    public void PackageWithUploadOnEndsWithThePackagePublished()
    {
        var (sessionId, token) = CreateSession(new JsonObject());
        var result = Programs.Cli(["package", "--server", _server.Url, "--session", sessionId, "-o", Path.Combine(_folder, "out"),
            "--shaka", Paths.Shaka, "--input", Media.VideoWithAudio(_folder), "--ffprobe", "ffprobe"],
            Token(token));
        Assert.True(result.ExitCode == 0, result.Output + result.Error);
        Assert.Contains("MISAVEX published ", result.Output);
        Assert.Contains("/manifest.mpd", result.Output);
        Assert.Contains("/master.m3u8", result.Output);
    }

    [Fact]
    public void UploadOfASessionNotCompletedIsRefusedBeforeAnyGrant()
    {
        // This session is never given a CPIX or a complete call, so it stays uncompleted.
        var (sessionId, token) = CreateSession("temporary-credentials");
        var result = Programs.Cli(["upload", "--server", _server.Url, "--session", sessionId, "--input", ProtectedFolder(Guid.Empty)],
            Token(token));
        Assert.Equal(1, result.ExitCode);
        Assert.Contains("The upload command requires a locally completed Packaging Session.", result.Error);
        // No "Requesting" line shows the refusal came before any grant request.
        Assert.DoesNotContain("Requesting", result.Output);
    }

    [Fact]
    public void DryRunCountsLocalFilesAndConcurrencyIsNormalizedOrRefused()
    {
        var input = ProtectedFolder(Guid.NewGuid());
        var bytes = Directory.GetFiles(input, "*", SearchOption.AllDirectories).Sum(file => new FileInfo(file).Length);
        // The server address leads nowhere: a dry run makes no request.
        string[] dryRun = ["upload", "--dry-run", "--server", "http://127.0.0.1:9", "--session", Guid.NewGuid().ToString(), "--input", input];

        // Out-of-range counts are clamped rather than refused: 0 becomes 1 and 64 becomes 32. Only
        // a non-integer value fails with exit code 1.
        var zero = Programs.Cli([.. dryRun, "--upload-concurrency", "0"]);
        Assert.True(zero.ExitCode == 0, zero.Error);
        Assert.Contains($"Dry run: 3 protected files, {bytes:N0} bytes, up to 1 parallel transfers.", zero.Output);
        Assert.Contains("up to 32 parallel transfers.", Programs.Cli([.. dryRun, "--upload-concurrency", "64"]).Output);

        var text = Programs.Cli([.. dryRun, "--upload-concurrency", "two"]);
        Assert.Equal(1, text.ExitCode);
        Assert.Contains("--upload-concurrency must be an integer between 1 and 32.", text.Error);
    }

    [Fact]
    public void SecondUploadOfAFolderWhoseLockIsHeldIsRefused()
    {
        var input = ProtectedFolder(Guid.NewGuid());
        // The lock sits beside the folder, at its path plus ".misavex-upload.lock". FileShare.None
        // keeps the CLI from opening it, and the using declaration holds it until the test
        // returns.
        using var held = new FileStream(input + ".misavex-upload.lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var result = Programs.Cli(["upload", "--server", _server.Url, "--session", Guid.NewGuid().ToString(), "--input", input], Credentials(_server.Url));
        Assert.Equal(1, result.ExitCode);
        Assert.Contains("Another upload may be using this protected folder.", result.Error);
        Assert.DoesNotContain("Requesting", result.Output);
    }

    /// <summary>
    /// A session taken through its key exchange and completed as the packager does, with a
    /// protected folder whose manifest carries the session's key ID.
    /// </summary>
    private (string SessionId, string Token, string Input) CompletedSession(string uploadMode)
    {
        var (sessionId, token) = CreateSession(uploadMode);
        var route = $"{_server.Url}/api/v1/local-packaging-sessions/{sessionId}";
        var session = JsonNode.Parse(Send(HttpMethod.Get, route, token, null))!;
        // Only the first key's ID is used; it has to match both the CPIX and the folder's
        // manifest.
        var kid = Guid.Parse((string)session["keys"]![0]!["keyId"]!);
        var cpix = $"""<cpix:CPIX xmlns:cpix="urn:dashif:org:cpix" contentId="{session["contentId"]}"><cpix:ContentKeyList><cpix:ContentKey kid="{kid}"/></cpix:ContentKeyList></cpix:CPIX>""";
        // The CPIX is posted before the complete call, mirroring the key exchange that completion
        // follows in the packager.
        Send(HttpMethod.Post, route + "/cpix", token, new StringContent(cpix, Encoding.UTF8, "application/xml"));
        Send(HttpMethod.Post, route + "/complete", token, JsonContent.Create(new
        {
            packagerVersion = "1.0.0-beta.20", shakaVersion = "3.4.0", operatingSystem = "Linux",
            manifestPath = "manifest.mpd", manifestPaths = new { dash = "manifest.mpd" },
        }));
        return (sessionId, token, ProtectedFolder(kid));
    }

    private string ProtectedFolder(Guid kid)
    {
        // A fresh folder name under _folder keeps each test's files apart.
        var folder = Path.Combine(_folder, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(folder, "video"));
        File.WriteAllText(Path.Combine(folder, "manifest.mpd"),
            $"""<MPD><Period><AdaptationSet contentType="video"><ContentProtection cenc:default_KID="{kid}"/></AdaptationSet></Period></MPD>""");
        // Random bytes make each folder's segments differ in SHA-256, so matching lengths alone
        // never make them look stored.
        File.WriteAllBytes(Path.Combine(folder, "video", "init.mp4"), RandomNumberGenerator.GetBytes(200_000));
        File.WriteAllBytes(Path.Combine(folder, "video", "1.m4s"), RandomNumberGenerator.GetBytes(3000));
        return folder;
    }

    /// <summary>Creates a guided session through the stand-in's console route.</summary>
    private (string SessionId, string Token) CreateSession(string uploadMode) =>
        CreateSession(new JsonObject { ["packagingFormat"] = "dash-cenc", ["trackTypes"] = new JsonArray("video_sd"), ["uploadMode"] = uploadMode });

    private static string Send(HttpMethod method, string url, string token, HttpContent? content)
    {
        using var request = new HttpRequestMessage(method, url) { Content = content };
        // Every call carries the session token as a bearer credential.
        request.Headers.Authorization = new("Bearer", token);
        using var response = Http.Send(request);
        var body = response.Content.ReadAsStringAsync().Result;
        Assert.True(response.IsSuccessStatusCode, body);
        return body;
    }
}
