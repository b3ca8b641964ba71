/*
 * The Fully Customized Parameters mode of the CLI's package command, run from the program's start
 * against the platform stand-in and the Shaka Packager stand-in on media made by ffmpeg: a master
 * source encoded into a ladder for the maximum-compatibility profile, pre-encoded inputs with an
 * extra audio track and a subtitle signalled for WisePlay in DASH, WisePlay in HLS with one key per
 * tier and an MP3 track converted to AAC, and credentials read from a file with the refusals of a
 * blocked option and a wrong secret.
 */
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace MisaVexPackager.Tests;

/// <summary>
/// These tests need ffmpeg and ffprobe on the PATH. They package with --no-upload against the
/// shared platform server, with Paths.Shaka as the Shaka Packager.
/// </summary>
[Collection("platform")]
public sealed class CustomizedTests(PlatformServer server) : PlatformTest(server)
{
    /// <summary>
    /// WisePlay ContentProtection elements in the MPD are found by this schemeIdUri.
    /// </summary>
    private const string WisePlaySystem = "urn:uuid:3d5e6d35-9b9a-41e8-b843-dd3c6e72c42c";

    [Fact]
    public void SourceLadderPackagesVerifiedCbcsAndCencOutputsWithTheCustomizedManifests()
    {
        // A 4-second 854x480 H.264 master with a 440 Hz AAC tone, which --encoding_ladder sd
        // encodes before packaging.
        var source = Media.Make(_folder, "master.mp4",
            "-f", "lavfi", "-i", "testsrc=size=854x480:rate=24:duration=4",
            "-f", "lavfi", "-i", "sine=frequency=440:duration=4",
            "-c:v", "libx264", "-pix_fmt", "yuv420p", "-c:a", "aac", "-shortest");
        var output = Path.Combine(_folder, "ladder");

        var result = Package(output, Credentials(), "--content_id", "Ladder Movie",
            "--packaging_profile", "maximum-compatibility", "--input_source", source, "--encoding_ladder", "sd",
            "--ffmpeg", "ffmpeg", "--drm_systems", "widevine,playready,fairplay",
            "--generate_tracktype_manifests", "--show_content_info");

        Assert.True(result.ExitCode == 0, result.Output + result.Error);
        // The maximum-compatibility profile writes both a cbcs and a cenc folder. Each must pass
        // the CLI's verify, carry the content ID as its title and include an SD-only track-type
        // manifest.
        foreach (var folder in new[] { "cbcs", "cenc" })
        {
            var verified = Programs.Cli(["verify", "--input", Path.Combine(output, folder)]);
            Assert.True(verified.ExitCode == 0, verified.Error);
            var mpd = File.ReadAllText(Path.Combine(output, folder, "manifest.mpd"));
            // "Ladder Movie" appears as "Ladder-Movie", so the title is the ID made from the name,
            // not the raw name.
            Assert.Contains("<Title>Ladder-Movie</Title>", mpd);
            Assert.True(File.Exists(Path.Combine(output, folder, "manifest-sd-only.mpd")));
        }
        // Only the cbcs folder is checked for the HLS master playlist, its content-id tag and the
        // SD/HD variant playlist.
        Assert.Contains("com.misavex.content-id", File.ReadAllText(Path.Combine(output, "cbcs", "master.m3u8")));
        Assert.True(File.Exists(Path.Combine(output, "cbcs", "master-sd-hd.m3u8")));
        Assert.True(File.Exists(Path.Combine(output, "cbcs", "video-sd", "init.mp4")));
    }

    [Fact]
    public void PreEncodedDashSplitsAndLabelsTheAudioAndSignalsWisePlayForEveryProtectedSet()
    {
        var video = Media.VideoWithAudio(_folder, "main.mp4");
        // A separate Spanish AAC track joins the main file's own audio, so the MPD must hold two
        // labelled audio sets.
        var spanish = Media.Make(_folder, "es.m4a", "-f", "lavfi", "-i", "sine=frequency=660:duration=4", "-c:a", "aac");
        var subtitle = Path.Combine(_folder, "en.vtt");
        File.WriteAllText(subtitle, "WEBVTT\n\n00:00:00.000 --> 00:00:02.000\nHello\n");
        var output = Path.Combine(_folder, "wiseplay-dash");

        var result = Package(output, Credentials(), "--content_id", "wise-dash", "--dash", "--wiseplay_drm",
            "--encrypt_audio", "-i", video + ":name=Main:lang=en", "--audio", spanish + ":name=Spanish:lang=es",
            "--subtitle", subtitle + ":lang=en");

        Assert.True(result.ExitCode == 0, result.Output + result.Error);
        Assert.True(Programs.Cli(["verify", "--input", output]).ExitCode == 0);
        var sets = XDocument.Load(Path.Combine(output, "manifest.mpd")).Descendants()
            .Where(element => element.Name.LocalName == "AdaptationSet").ToArray();
        // Pairs each audio set's Label with its lang attribute and sorts by language, so the check
        // does not depend on set order.
        var audio = sets.Where(set => (string?)set.Attribute("contentType") == "audio")
            .Select(set => (Label: set.Elements().First(element => element.Name.LocalName == "Label").Value, Language: (string?)set.Attribute("lang")))
            .OrderBy(item => item.Language).ToArray();
        Assert.Equal([("Main", "en"), ("Spanish", "es")], audio);
        Assert.Contains(sets, set => (string?)set.Attribute("contentType") == "text");

        var protectedSets = sets.Where(set => DefaultKid(set) is not null).ToArray();
        // Exactly three sets carry a default_KID, which rests on the text set carrying none.
        Assert.Equal(3, protectedSets.Length);
        foreach (var set in protectedSets)
        {
            // The WisePlay pssh box names the set's own key in its JSON payload.
            var pssh = Convert.FromBase64String(set.Elements()
                .Single(element => (string?)element.Attribute("schemeIdUri") == WisePlaySystem).Elements().Single().Value);
            var payload = JsonNode.Parse(Encoding.UTF8.GetString(pssh, 32, pssh.Length - 32))!;
            Assert.Equal("CENC", (string?)payload["enschema"]);
            // contentID is the base64 of the UTF-8 content ID, and kids[0] is the base64 of the
            // raw 16-byte key ID.
            Assert.Equal("wise-dash", Encoding.UTF8.GetString(Convert.FromBase64String((string)payload["contentID"]!)));
            var kid = Convert.ToHexString(Convert.FromBase64String((string)payload["kids"]![0]!));
            // default_KID is in dashed GUID form, so its dashes are removed before the hex
            // comparison, which ignores case.
            Assert.Equal(DefaultKid(set)!.Replace("-", ""), kid, ignoreCase: true);
        }
    }

    [Fact]
    public void CmafWisePlayGivesEveryHlsPlaylistItsOwnKeyAndConvertsAnMp3Track()
    {
        var sd = Media.VideoWithAudio(_folder, "sd.mp4");
        // A 720p rendition with a fixed 50-frame GOP, which is 2 seconds at 25 fps, packaged
        // alongside the SD file.
        var hd = Media.Make(_folder, "hd.mp4",
            "-f", "lavfi", "-i", "testsrc=size=1280x720:rate=25:duration=4",
            "-f", "lavfi", "-i", "sine=frequency=440:duration=4",
            "-c:v", "libx264", "-pix_fmt", "yuv420p", "-g", "50", "-keyint_min", "50", "-sc_threshold", "0",
            "-c:a", "aac", "-shortest");
        // An MP3 commentary track, which the CMAF output must hold as AAC.
        var commentary = Media.Make(_folder, "commentary.mp3", "-f", "lavfi", "-i", "sine=frequency=550:duration=4");
        var output = Path.Combine(_folder, "wiseplay-cmaf");

        var result = Package(output, Credentials(), "--content_id", "wise-cmaf",
            "--packaging_profile", "modern-multi-drm", "--drm_systems", "widevine,playready,fairplay,wiseplay",
            "-i", hd + ":name=HD", "-i", sd + ":name=SD", "--audio", commentary + ":name=Commentary:lang=fr",
            "--ffmpeg", "ffmpeg");

        Assert.True(result.ExitCode == 0, result.Output + result.Error);
        // Reads the media playlists of both video tiers and of both audio tracks.
        var playlists = new[] { "video-sd", "video-hd", "audio", "audio-02" }
            .Select(folder => File.ReadAllLines(Path.Combine(output, folder, "main.m3u8"))).ToArray();
        var wisePlayKids = playlists.Select(lines =>
        {
            var fairPlay = lines.Single(line => line.Contains("com.apple.streamingkeydelivery"));
            var wisePlay = lines.Single(line => line.Contains("com.huawei.wiseplay"));
            // The 32 hex digits after KEYID=0x are the 16-byte key ID.
            var kid = wisePlay.Split("KEYID=0x")[1][..32];
            // The WisePlay line follows the key lines and carries the FairPlay key and IV.
            Assert.Contains(Guid.ParseExact(kid, "N").ToString("D"), fairPlay);
            // The WisePlay line must carry the FairPlay key ID in dashed form on the FairPlay
            // line, and must use the key ID itself as its IV.
            Assert.Contains(",IV=0x" + kid + ",", wisePlay);
            return kid;
        }).ToArray();
        // Four playlists but three distinct key IDs, so exactly two of the playlists share a key.
        Assert.Equal(3, wisePlayKids.Distinct().Count());
        // ffprobe reads the first audio stream's codec from the second audio track's init segment.
        Assert.StartsWith("aac", Probe(Path.Combine(output, "audio-02", "init.mp4")));
    }

    [Fact]
    public void CredentialsFileAuthenticatesWhileABlockedOptionAndAWrongSecretEndWithAMessage()
    {
        var video = Media.VideoWithAudio(_folder);
        var credentials = Path.Combine(_folder, "credentials.json");
        // The $$ raw string treats single braces as JSON text, and only {{ }} interpolates.
        File.WriteAllText(credentials, $$"""{"site_id":"{{PlatformServer.SiteId}}","access_key":"{{PlatformServer.AccessKey}}","packager_kms_token":"{{PlatformServer.KmsToken}}"}""");
        var wrong = Path.Combine(_folder, "wrong.json");
        File.WriteAllText(wrong, $$"""{"site_id":"{{PlatformServer.SiteId}}","access_key":"{{PlatformServer.AccessKey}}","packager_kms_token":"not-the-secret"}""");
        string[] dash = ["--dash", "--drm_systems", "widevine", "-i", video];

        // A null environment means the credentials file is the only credential source.
        var packaged = Package(Path.Combine(_folder, "file"), null, ["--config_file", credentials, "--content_id", "from-file", .. dash]);
        Assert.True(packaged.ExitCode == 0, packaged.Output + packaged.Error);
        Assert.True(File.Exists(Path.Combine(_folder, "file", "manifest.mpd")));

        var blocked = Package(Path.Combine(_folder, "blocked"), null,
            ["--config_file", credentials, "--content_id", "blocked", "--keys", "label=video:key_id=00", .. dash]);
        Assert.Equal(1, blocked.ExitCode);
        Assert.Contains("External clear-key parameters are blocked.", blocked.Error);

        var refused = Package(Path.Combine(_folder, "refused"), null, ["--config_file", wrong, "--content_id", "refused", .. dash]);
        Assert.Equal(1, refused.ExitCode);
        Assert.Contains("MISAVEX returned HTTP 401", refused.Error);
        // The wrong token must not be echoed in either output stream.
        Assert.DoesNotContain("not-the-secret", refused.Output + refused.Error);
    }

    /// <summary>
    /// Every call packages against the test server with the Shaka executable and ffprobe, skips
    /// upload and writes to the given folder. The test's own options go between --server and these
    /// fixed ones.
    /// </summary>
    private ProgramResult Package(string output, IDictionary<string, string?>? environment, params string[] options) =>
        Programs.Cli(["package", "--server", _server.Url, .. options, "--ffprobe", "ffprobe", "--shaka", Paths.Shaka,
            "--no-upload", "-o", output], environment);

    /// <summary>
    /// Returns the first default_KID attribute under any ContentProtection element, matched by
    /// local name so the cenc namespace prefix does not matter. It returns null for an unprotected
    /// set.
    /// </summary>
    private static string? DefaultKid(XElement set) => set.Descendants()
        .Where(element => element.Name.LocalName == "ContentProtection")
        .SelectMany(element => element.Attributes())
        .FirstOrDefault(attribute => attribute.Name.LocalName == "default_KID")?.Value;

    /// <summary>
    /// Asks ffprobe for the first audio stream's codec name only. The csv=p=0 format prints the
    /// bare value, such as "aac".
    /// </summary>
    private static string Probe(string path)
    {
        var info = new System.Diagnostics.ProcessStartInfo("ffprobe") { RedirectStandardOutput = true };
        foreach (var argument in new[] { "-v", "error", "-select_streams", "a:0", "-show_entries", "stream=codec_name", "-of", "csv=p=0", path })
            info.ArgumentList.Add(argument);
        using var process = System.Diagnostics.Process.Start(info)!;
        var codec = process.StandardOutput.ReadToEnd().Trim();
        process.WaitForExit();
        return codec;
    }
}
