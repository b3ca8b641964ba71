/*
 * Media jobs of the CLI, run from the program's start against the platform stand-in and the Shaka
 * Packager stand-in on media made by ffmpeg: inspect, preflight, storage-check and verify, and the
 * guided Packaging Session modes (legacy, pre-encoded and automatic encoding) down to protected
 * DASH and HLS outputs that verify accepts, with the refusals and reported failures around them.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using MisaVex.CliPackager;

namespace MisaVexPackager.Tests;

/// <summary>
/// The base class provides _folder, _server and the CLI, session and HTTP helpers used below.
/// </summary>
[Collection("platform")]
public sealed class MediaTests(PlatformServer server) : PlatformTest(server)
{
    [Fact]
    public void InspectDescribesTheStreamsOfAFile()
    {
        var source = Media.VideoWithAudio(_folder);
        // Programs.Cli runs the CLI from its start and returns the exit code, output and error
        // text.
        var result = Programs.Cli(["inspect", "--input", source, "--shaka", Paths.Shaka]);
        // The error text becomes the failure message when the exit code is not zero.
        Assert.True(result.ExitCode == 0, result.Error);
        Assert.Contains("video", result.Output, StringComparison.OrdinalIgnoreCase);
        Assert.Contains("audio", result.Output, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public void PreflightAnalyzesTheSourceAndRefusesOneWithoutAudioBeforeAnyRequest()
    {
        var source = Media.VideoWithAudio(_folder);
        string[] preflight = ["preflight", "--content_id", "Preflight Title", "--content_title", "Preflight Title", "--ffprobe", "ffprobe"];
        var result = Programs.Cli([.. preflight, "--input_source", source], Credentials(_server.Url));
        Assert.True(result.ExitCode == 0, result.Error);
        var answer = JsonNode.Parse(result.Output)!;
        Assert.True((bool)answer["contentIdAvailable"]!);
        Assert.Equal("video", (string?)answer["mediaType"]);
        // The analysis reports the source as short input.
        Assert.True((bool)answer["shortInput"]!);

        // Video only, with no audio stream, for the refusal case.
        var silent = Media.Make(_folder, "silent.mp4", "-f", "lavfi", "-i", "testsrc=size=320x240:rate=25:duration=2", "-c:v", "libx264");
        // The server address leads nowhere: the refusal must come before any request.
        var refused = Programs.Cli([.. preflight, "--input_source", silent], Credentials("http://127.0.0.1:9"));
        // Exit code 1 together with the audio message shows the refusal happened during local
        // analysis.
        Assert.Equal(1, refused.ExitCode);
        Assert.Contains("The source must contain a playable audio stream.", refused.Error);
    }

    [Fact]
    public void StorageCheckPrintsTheServersReadiness()
    {
        var result = Programs.Cli(["storage-check", "--estimated-bytes", "5000"], Credentials(_server.Url));
        Assert.True(result.ExitCode == 0, result.Error);
        var answer = JsonNode.Parse(result.Output)!;
        Assert.NotNull(answer["canUpload"]);
        // The server's answer echoes back the estimated size that was passed in.
        Assert.Equal(5000, (long)answer["estimatedBytes"]!);
    }

    [Fact]
    public void LegacySessionPackagesProtectedDashAndHlsThatVerifyAcceptsOnce()
    {
        var source = Media.VideoWithAudio(_folder);
        // The session lists only track types. CreateSession returns its ID and the token the CLI
        // needs.
        var (sessionId, token) = CreateSession(new JsonObject { ["trackTypes"] = new JsonArray("audio", "video_full_hd") });
        var output = Path.Combine(_folder, "legacy");
        // Reused later by slicing. package[..5] keeps the command, --server, the URL, --session
        // and the ID; package[7..] drops -o and the first output folder and keeps the rest.
        string[] package = ["package", "--server", _server.Url, "--session", sessionId, "-o", output,
            "--shaka", Paths.Shaka, "--input", source, "--ffprobe", "ffprobe", "--no-upload"];

        // Token(token) builds the environment that carries the packaging token for the CLI.
        var result = Programs.Cli(package, Token(token));
        Assert.True(result.ExitCode == 0, result.Error);
        Assert.Contains("Output verification passed", Programs.Cli(["verify", "--input", output]).Output);
        // After the run, the server shows the session as completed.
        var session = ReadSession(sessionId, token);
        Assert.Equal("completed", (string?)session["status"]);

        // A one-time session cannot run again, even into a new folder.
        var again = Programs.Cli([.. package[..5], "-o", Path.Combine(_folder, "again"), .. package[7..]], Token(token));
        // The second run fails on the session's completed state, not on the output folder, because
        // the new folder is empty.
        Assert.Equal(1, again.ExitCode);
        Assert.Contains("This Packaging Session is already completed.", again.Error);

        // Clear keys keep the track types as the server wrote them; selection ignores case and padding.
        using var audio = new ClearPackagingKey(Guid.NewGuid().ToString(), "Audio", new byte[16]);
        using var video = new ClearPackagingKey(Guid.NewGuid().ToString(), " Video_HD ", new byte[16]);
        // Select returns the very key instances it was given.
        Assert.Same(audio, PackagingKeyCatalog.Select([audio, video], "audio"));
        Assert.Same(video, PackagingKeyCatalog.Select([audio, video], "video_hd"));

        // An output whose init segments lost their protection boxes no longer verifies.
        foreach (var mp4 in Directory.EnumerateFiles(output, "*.mp4", SearchOption.AllDirectories))
            File.WriteAllBytes(mp4, [0, 0, 0, 8, (byte)'f', (byte)'r', (byte)'e', (byte)'e']);
        // Each MP4 was replaced by a single empty 8-byte free box, so no protection boxes remain
        // for verify to find.
        var broken = Programs.Cli(["verify", "--input", output]);
        Assert.Equal(1, broken.ExitCode);
        Assert.Contains("protection boxes", broken.Error);
    }

    [Fact]
    public void PreEncodedSessionPackagesEveryOutputFromTheSuppliedRenditions()
    {
        // Eight seconds of audio, the same length as the renditions, so the duration check passes.
        var audio = Media.Make(_folder, "audio.m4a", "-f", "lavfi", "-i", "sine=frequency=440:duration=8", "-c:a", "aac");
        var sd = Rendition("sd.mp4", 854, 480);
        var hd = Rendition("hd.mp4", 1280, 720);
        // Two package outputs, each written to its own relativeOutputPath folder under -o. The
        // CBCS output lists three DRM systems and the CENC output lists two.
        var (sessionId, token) = CreateSession(new JsonObject
        {
            ["trackTypes"] = new JsonArray("audio", "video_sd", "video_hd"),
            ["encodingConfiguration"] = Encoding("pre-encoded"),
            ["packageOutputs"] = new JsonArray(
                Output("cmaf-cbcs", "cbcs", "cbcs", "widevine", "playready", "fairplay"),
                Output("dash-cenc", "cenc", "cenc", "widevine", "playready")),
        });
        var output = Path.Combine(_folder, "pre-encoded");

        // Each --input-rendition is tagged with its tier, sd or hd, which matches the tiers
        // defined in Encoding.
        var result = Programs.Cli(["package", "--server", _server.Url, "--session", sessionId, "-o", output,
            "--shaka", Paths.Shaka, "--ffprobe", "ffprobe", "--input-audio", audio,
            "--input-rendition", "sd=" + sd, "--input-rendition", "hd=" + hd, "--no-upload"], Token(token));
        Assert.True(result.ExitCode == 0, result.Error);
        // Each output folder is verified with the format it was packaged in.
        foreach (var (folder, format) in new[] { ("cbcs", "cmaf-cbcs"), ("cenc", "dash-cenc") })
        {
            var verify = Programs.Cli(["verify", "--input", Path.Combine(output, folder), "--format", format]);
            Assert.True(verify.ExitCode == 0, verify.Error);
        }
        Assert.True(Directory.Exists(Path.Combine(output, "cbcs", "video-hd")));
        var completion = ReadSession(sessionId, token);
        Assert.Equal("completed", (string?)completion["status"]);
    }

    [Fact]
    public void EncodeSourceSessionEncodesOnceReportsPhasesAndRemovesTheClearRenditions()
    {
        // A 1280x720 source with a keyframe every second, 25 frames at 25 fps, encoded to both
        // tiers.
        var source = Rendition("master.mp4", 1280, 720, keyframeSeconds: 1);
        var (sessionId, token) = CreateSession(new JsonObject
        {
            ["trackTypes"] = new JsonArray("audio", "video_sd", "video_hd"),
            ["encodingConfiguration"] = Encoding("encode-source"),
        });
        var temporary = Paths.NewFolder();
        var environment = Token(token);
        // On Unix, .NET takes the temporary folder from TMPDIR. Pointing it at an empty folder
        // lets the test check that the clear renditions are removed afterwards.
        environment["TMPDIR"] = temporary;
        var output = Path.Combine(_folder, "encoded");

        var result = Programs.Cli(["package", "--server", _server.Url, "--session", sessionId, "-o", output,
            "--shaka", Paths.Shaka, "--input", source, "--ffmpeg", "ffmpeg", "--ffprobe", "ffprobe",
            "--no-upload", "--progress-format", "ndjson"], environment);
        Assert.True(result.ExitCode == 0, result.Error + result.Output);
        foreach (var phase in new[] { "authorizing", "analyzing", "encoding", "packaging", "encrypting", "verifying", "completed" })
            Assert.Contains($"\"phase\":\"{phase}\"", result.Output);
        Assert.True(Programs.Cli(["verify", "--input", output]).ExitCode == 0);
        Assert.True(Directory.Exists(Path.Combine(output, "video-sd")) && Directory.Exists(Path.Combine(output, "video-hd")));
        // No misavex-clear-renditions-* folder may remain in the temporary folder.
        Assert.Empty(Directory.EnumerateDirectories(temporary, "misavex-clear-renditions-*"));
    }

    [Fact]
    public void FailuresEndWithAClearMessageAndAreReportedToTheServer()
    {
        var source = Media.VideoWithAudio(_folder);
        // An empty configuration object leaves the session to the server's own settings.
        var (sessionId, token) = CreateSession(new JsonObject());
        var output = Path.Combine(_folder, "used");
        string[] package = ["package", "--server", _server.Url, "--session", sessionId, "-o", output,
            "--shaka", Paths.Shaka, "--input", source, "--no-upload"];

        // No environment is passed, so the token is missing and the run stops with exit code 1.
        var missingToken = Programs.Cli(package);
        Assert.Equal(1, missingToken.ExitCode);
        Assert.Contains("Set MISAVEX_PACKAGING_TOKEN", missingToken.Error);

        // A file left in the output folder makes the run refuse. The server then records the
        // session as failed with local_packaging_failed.
        Directory.CreateDirectory(output);
        File.WriteAllText(Path.Combine(output, "old.txt"), "earlier package");
        var notEmpty = Programs.Cli(package, Token(token));
        Assert.Equal(1, notEmpty.ExitCode);
        Assert.Contains("The output folder must be empty", notEmpty.Error);
        var failed = ReadSession(sessionId, token);
        Assert.Equal("failed", (string?)failed["status"]);
        Assert.Equal("local_packaging_failed", (string?)failed["errorCode"]);

        (sessionId, token) = CreateSession(new JsonObject());
        // The packager path points at nothing, so the session is reported with a different error
        // code.
        var missingTool = Programs.Cli(["package", "--server", _server.Url, "--session", sessionId,
            "-o", Path.Combine(_folder, "fresh"), "--shaka", Path.Combine(_folder, "no-packager"),
            "--input", source, "--no-upload"], Token(token));
        Assert.Equal(1, missingTool.ExitCode);
        Assert.Contains("no-packager was not found", missingTool.Error);
        Assert.Equal("required_tool_or_input_missing", (string?)ReadSession(sessionId, token)["errorCode"]);
    }

    [Fact]
    public void AudioAndVideoDurationsMayDifferByTwoSecondsAtMost()
    {
        // 120 and 122 differ by exactly two seconds and pass. 120 and 122.5 differ by 2.5 and
        // throw, with the label at the start of the message.
        FfmpegEncodingRunner.ValidateAudioDuration("HD 720p", 120, 122);
        // A missing duration (0) cannot be compared and passes.
        FfmpegEncodingRunner.ValidateAudioDuration("HD 720p", 0, 300);
        var error = Assert.Throws<InvalidOperationException>(() =>
            FfmpegEncodingRunner.ValidateAudioDuration("HD 720p", 120, 122.5));
        Assert.Equal("The HD 720p and audio inputs differ in duration by more than two seconds.", error.Message);
    }

    /// <summary>Eight seconds of H.264 video at the given size with AAC audio and a keyframe every four seconds.</summary>
    private string Rendition(string name, int width, int height, int keyframeSeconds = 4) => Media.Make(_folder, name,
        "-f", "lavfi", "-i", $"testsrc=size={width}x{height}:rate=25:duration=8",
        "-f", "lavfi", "-i", "sine=frequency=440:duration=8",
        "-c:v", "libx264", "-preset", "ultrafast", "-pix_fmt", "yuv420p", "-g", (25 * keyframeSeconds).ToString(),
        "-keyint_min", (25 * keyframeSeconds).ToString(), "-sc_threshold", "0", "-c:a", "aac", "-shortest");

    /// <summary>
    /// The two renditions, sd and hd, carry the track types that the sessions list, and each caps
    /// the frame rate at 30.
    /// </summary>
    private static JsonObject Encoding(string inputMode) => new()
    {
        ["inputMode"] = inputMode, ["videoCodec"] = "h264", ["audioCodec"] = "aac", ["audioBitrateKbps"] = 96,
        ["encodingPreset"] = "fast", ["allowUpscale"] = false, ["rateControl"] = "predictable-bitrate",
        ["segmentDuration"] = 4,
        ["renditions"] = new JsonArray(
            new JsonObject { ["tier"] = "sd", ["label"] = "SD 480p", ["width"] = 854, ["height"] = 480, ["trackType"] = "video_sd", ["targetBitrateKbps"] = 600, ["maxBitrateKbps"] = 900, ["maxFrameRate"] = 30 },
            new JsonObject { ["tier"] = "hd", ["label"] = "HD 720p", ["width"] = 1280, ["height"] = 720, ["trackType"] = "video_hd", ["targetBitrateKbps"] = 1200, ["maxBitrateKbps"] = 1800, ["maxFrameRate"] = 30 }),
    };

    /// <summary>
    /// Builds one packageOutputs entry. relativeOutputPath names the folder under -o that verify is
    /// later pointed at.
    /// </summary>
    private static JsonObject Output(string format, string scheme, string folder, params string[] drmSystems) => new()
    {
        ["packagingFormat"] = format, ["encryptionScheme"] = scheme, ["relativeOutputPath"] = folder,
        ["drmSystems"] = new JsonArray(drmSystems.Select(system => (JsonNode)system).ToArray()),
        ["trackTypes"] = new JsonArray("audio", "video_sd", "video_hd"), ["encryptAudio"] = true,
    };

    private JsonNode ReadSession(string sessionId, string token)
    {
        // Reads the session's current state using the packaging token as a bearer token. .Result
        // blocks, because the test method is synchronous.
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{_server.Url}/api/v1/local-packaging-sessions/{sessionId}");
        request.Headers.Authorization = new("Bearer", token);
        using var response = Http.Send(request);
        return JsonNode.Parse(response.Content.ReadAsStringAsync().Result)!;
    }
}
