/*
 * Describes one Shaka Packager run that writes one protected output: the streams it reads with the
 * folder each one is written to, the raw content keys with their labels, the protection scheme and
 * systems, the manifests and the segment settings. ShakaPackagerRunner turns it into Shaka's
 * documented command line.
 */
namespace MisaVex.ContentPackager.Core.Packaging;

/// <summary>
/// One stream to package. StreamSelector is audio, video or text; OutputFolder is relative to the
/// output directory (for example video-hd, audio-02 or subtitle-01). DrmLabel names the raw key
/// that encrypts the stream and is null for clear streams; Label becomes the DASH label and the
/// HLS name. Format "mp4" packages a text stream as fragmented MP4 instead of WebVTT.
/// </summary>
public sealed record ShakaStream(
    string InputPath,
    string StreamSelector,
    string OutputFolder,
    string? DrmLabel,
    string? Language = null,
    string? Label = null,
    long? Bandwidth = null,
    string? Format = null);

/// <summary>
/// One raw content key: its label, 16-byte key ID and key, the optional 16-byte IV and the optional
/// FairPlay key URI that the HLS media playlists of the streams using this key carry.
/// </summary>
public sealed record ShakaRawKey(
    string Label,
    byte[] KeyId,
    byte[] Key,
    byte[]? Iv = null,
    string? FairPlayKeyUri = null);

/// <summary>
/// ProtectionScheme is cenc or cbcs. ProtectionSystems holds lowercase names (widevine, playready,
/// fairplay); names Shaka Packager does not sign, such as wiseplay, are left to later signaling.
/// A null manifest name skips that manifest. SingleFile writes one MP4 per stream instead of an
/// init segment and numbered segments (DASH on-demand, single-file HLS).
/// </summary>
public sealed record ShakaPackagingRequest(
    string OutputDirectory,
    IReadOnlyList<ShakaStream> Streams,
    IReadOnlyList<ShakaRawKey> Keys,
    string ProtectionScheme,
    IReadOnlyList<string> ProtectionSystems,
    string? MpdFileName,
    string? HlsMasterPlaylistFileName,
    double SegmentDuration,
    double? FragmentDuration = null,
    double ClearLead = 0,
    bool IncludePsshInStream = true,
    bool SingleFile = false);
