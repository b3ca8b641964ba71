/*
 * Runs Shaka Packager: its version, a stream-information dump of one media file, and the packaging
 * of one protected output. Packaging builds Shaka's documented command line from a
 * ShakaPackagingRequest: one stream descriptor per stream (init segment and numbered segments, or a
 * single file, in the stream's own folder), raw-key encryption with one labelled key per track, the
 * protection scheme and systems, the segment settings and the manifest names. Shaka runs inside the
 * output folder, so every path it writes into a manifest is relative. Shaka takes a single FairPlay
 * key URI per run, so each HLS media playlist afterwards gets the URI of the key its stream uses.
 */
using System.Globalization;
using System.Text;
using MisaVex.ContentPackager.Core.Packaging;
using static MisaVex.ContentPackager.Core.Mp4BoxCencConstants;

namespace MisaVex.CliPackager;

public sealed class ShakaPackagerRunner(string executablePath)
{
    /// <summary>Playlist written for each stream inside its folder.</summary>
    private const string MediaPlaylistName = "main.m3u8";

    /// <summary>
    /// Shaka's names for the protection systems it signals itself; WisePlay is not among them.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> ShakaSystems =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["widevine"] = "Widevine",
            ["playready"] = "PlayReady",
            ["fairplay"] = "FairPlay",
        };

    /// <summary>
    /// Returns the first line Shaka prints for --version, such as "packager version v3.4.2-...".
    /// </summary>
    public Task<string> VersionAsync(CancellationToken cancellationToken) =>
        ProcessRunner.VersionAsync(executablePath, ["--version"], "Shaka Packager --version", cancellationToken);

    /// <summary>
    /// Prints the streams of one media file as Shaka describes them (--dump_stream_info).
    /// </summary>
    public async Task<string> InspectAsync(string inputPath, CancellationToken cancellationToken)
    {
        if (!File.Exists(inputPath))
            throw new FileNotFoundException("The input media file was not found.", inputPath);
        var result = await ProcessRunner.RunAsync(executablePath,
            ["in=" + DescriptorValue(Path.GetFullPath(inputPath)), "--dump_stream_info"], cancellationToken,
            keepFullOutput: true);
        if (result.ExitCode != 0)
            throw new InvalidOperationException($"Shaka Packager could not inspect {Path.GetFileName(inputPath)}: {result.Diagnostic}");
        return result.StandardOutput.TrimEnd();
    }

    /// <summary>
    /// Packages every stream of the request into its output directory, creating it and the stream
    /// folders. Throws InvalidDataException for a request Shaka cannot honour and
    /// InvalidOperationException when Shaka fails.
    /// </summary>
    public async Task PackageAsync(ShakaPackagingRequest request, CancellationToken cancellationToken)
    {
        var arguments = BuildArguments(request);
        Directory.CreateDirectory(request.OutputDirectory);
        foreach (var stream in request.Streams)
            Directory.CreateDirectory(Path.Combine(request.OutputDirectory, stream.OutputFolder));

        // Shaka's own log lines go to the diagnostic log as they arrive, so a long run that fails
        // leaves its whole account there.
        var result = await ProcessRunner.RunAsync(executablePath, arguments, cancellationToken,
            workingDirectory: request.OutputDirectory,
            standardErrorLine: line => CrashDiagnostics.Log?.Write("Shaka Packager: " + SensitiveTextRedactor.Redact(line)));
        if (result.ExitCode != 0)
            throw new InvalidOperationException($"Shaka Packager exited with code {result.ExitCode}: {result.Diagnostic}");
        if (request.HlsMasterPlaylistFileName is not null)
            ApplyFairPlayKeyUris(request);
    }

    /// <summary>
    /// Builds the command line. Key material appears only as key= values, which diagnostics
    /// redact.
    /// </summary>
    private static IReadOnlyList<string> BuildArguments(ShakaPackagingRequest request)
    {
        var scheme = request.ProtectionScheme.Trim().ToLowerInvariant();
        if (scheme is not (CencScheme or CbcsScheme))
            throw new InvalidDataException($"Shaka Packager protection scheme must be {CencScheme} or {CbcsScheme}: {request.ProtectionScheme}.");
        var systems = request.ProtectionSystems
            .Where(ShakaSystems.ContainsKey)
            .Select(name => ShakaSystems[name])
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        if (systems.Contains("FairPlay") && scheme != CbcsScheme)
            throw new InvalidDataException("FairPlay outputs must use the cbcs protection scheme.");

        var arguments = request.Streams.Select(stream => StreamDescriptor(stream, request)).ToList();
        arguments.Add("--enable_raw_key_encryption");
        arguments.Add("--keys");
        arguments.Add(string.Join(',', request.Keys.Select(KeyInfo)));
        arguments.Add("--protection_scheme");
        arguments.Add(scheme);
        if (systems.Length != 0)
        {
            arguments.Add("--protection_systems");
            arguments.Add(string.Join(',', systems));
        }
        arguments.Add(request.IncludePsshInStream ? "--mp4_include_pssh_in_stream=true" : "--mp4_include_pssh_in_stream=false");
        arguments.Add("--clear_lead");
        arguments.Add(Number(request.ClearLead));
        arguments.Add("--segment_duration");
        arguments.Add(Number(request.SegmentDuration));
        if (request.FragmentDuration is { } fragment)
        {
            arguments.Add("--fragment_duration");
            arguments.Add(Number(fragment));
        }
        if (request.MpdFileName is { } mpd)
        {
            arguments.Add("--mpd_output");
            arguments.Add(mpd);
            // Numbered segments make a dynamic MPD unless a static one is asked for.
            if (!request.SingleFile)
                arguments.Add("--generate_static_live_mpd");
        }
        if (request.HlsMasterPlaylistFileName is { } master)
        {
            arguments.Add("--hls_master_playlist_output");
            arguments.Add(master);
            arguments.Add("--hls_playlist_type");
            arguments.Add("VOD");
            if (systems.Contains("FairPlay") && request.Keys.FirstOrDefault(key => key.FairPlayKeyUri is not null) is { } first)
            {
                arguments.Add("--hls_key_uri");
                arguments.Add(first.FairPlayKeyUri!);
            }
        }
        return arguments;
    }

    /// <summary>
    /// For example "in=/media/hd.mp4,stream=video,init_segment=video-hd/init.mp4,
    /// segment_template=video-hd/$Number$.m4s,drm_label=video_hd,playlist_name=video-hd/main.m3u8".
    /// </summary>
    private static string StreamDescriptor(ShakaStream stream, ShakaPackagingRequest request)
    {
        var folder = stream.OutputFolder;
        var fields = new List<string>
        {
            "in=" + DescriptorValue(stream.InputPath),
            "stream=" + stream.StreamSelector,
        };
        if (stream.StreamSelector == "text" && !string.Equals(stream.Format, "mp4", StringComparison.OrdinalIgnoreCase))
        {
            fields.Add("output=" + DescriptorValue(folder + "/subtitle.vtt"));
        }
        else if (request.SingleFile)
        {
            fields.Add("output=" + DescriptorValue(folder + "/media.mp4"));
        }
        else
        {
            fields.Add("init_segment=" + DescriptorValue(folder + "/init.mp4"));
            fields.Add("segment_template=" + DescriptorValue(folder + "/$Number$.m4s"));
        }
        if (stream.DrmLabel is null)
            fields.Add("skip_encryption=1");
        else
            fields.Add("drm_label=" + DescriptorValue(stream.DrmLabel));
        if (request.HlsMasterPlaylistFileName is not null)
            fields.Add("playlist_name=" + DescriptorValue(folder + "/" + MediaPlaylistName));
        if (!string.IsNullOrWhiteSpace(stream.Language))
            fields.Add("language=" + DescriptorValue(stream.Language));
        if (!string.IsNullOrWhiteSpace(stream.Label))
        {
            fields.Add("dash_label=" + DescriptorValue(stream.Label));
            fields.Add("hls_name=" + DescriptorValue(stream.Label));
        }
        if (stream.Bandwidth is > 0)
            fields.Add("bandwidth=" + stream.Bandwidth.Value.ToString(CultureInfo.InvariantCulture));
        return string.Join(',', fields);
    }

    private static string KeyInfo(ShakaRawKey key)
    {
        var info = $"label={DescriptorValue(key.Label)}:key_id={Hex(key.KeyId)}:key={Hex(key.Key)}";
        return key.Iv is null ? info : info + ":iv=" + Hex(key.Iv);
    }

    /// <summary>
    /// Replaces the URI of every FairPlay EXT-X-KEY line in a stream's media playlist with the URI
    /// of the key that stream uses. Streams whose key has no FairPlay URI are left as written.
    /// </summary>
    private static void ApplyFairPlayKeyUris(ShakaPackagingRequest request)
    {
        foreach (var stream in request.Streams)
        {
            var uri = request.Keys.FirstOrDefault(key => key.Label == stream.DrmLabel)?.FairPlayKeyUri;
            var playlist = Path.Combine(request.OutputDirectory, stream.OutputFolder, MediaPlaylistName);
            if (uri is null || !File.Exists(playlist))
                continue;
            var text = File.ReadAllText(playlist);
            var newline = text.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
            var lines = text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n')
                .Select(line => line.StartsWith("#EXT-X-KEY:", StringComparison.Ordinal) &&
                                line.Contains("com.apple.streamingkeydelivery", StringComparison.OrdinalIgnoreCase)
                    ? ReplaceUri(line, uri)
                    : line);
            File.WriteAllText(playlist, string.Join(newline, lines), new UTF8Encoding(false));
        }
    }

    private static string ReplaceUri(string line, string uri)
    {
        var start = line.IndexOf("URI=\"", StringComparison.Ordinal);
        if (start < 0) return line;
        var end = line.IndexOf('"', start + 5);
        return end < 0 ? line : line[..(start + 5)] + uri + line[end..];
    }

    /// <summary>
    /// Stream descriptors and key lists are split on commas (and key fields on colons), so values
    /// holding those characters cannot be passed.
    /// </summary>
    private static string DescriptorValue(string value)
    {
        if (value.Contains(',') || value.Contains('\n'))
            throw new ArgumentException($"Shaka Packager cannot take a stream value containing a comma: {value}");
        return value;
    }

    private static string Hex(byte[] value) => Convert.ToHexString(value).ToLowerInvariant();

    private static string Number(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
}
