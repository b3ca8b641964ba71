/*
 * Describes the audio, video and subtitle inputs of one packaging job and owns an optional scratch
 * directory of clear renditions. A directory must first be tagged with MarkTemporaryDirectory,
 * because cleanup deletes only directories that hold the marker file. Cleanup succeeds at most
 * once and is retried after a failed delete. Dispose uses the non-throwing variant.
 */
namespace MisaVex.CliPackager;

public sealed record MediaAudioInput(string Label, string Path, string OutputName = "audio", string? Language = null, long? Bandwidth = null);

public sealed record MediaSubtitleInput(string Label, string Path, string OutputName, string? Language = null, string? Format = null);

public sealed class MediaInputPlan(string audioPath, IReadOnlyList<MediaVideoInput> videoInputs, string? temporaryDirectory = null, IReadOnlyList<MediaAudioInput>? audioInputs = null, IReadOnlyList<MediaSubtitleInput>? subtitleInputs = null, bool customized = false) : IDisposable
{
    /// <summary>
    /// Cleanup deletes a directory only if this file is inside it, so an unmarked directory passed
    /// as TemporaryDirectory is left alone.
    /// </summary>
    private const string MarkerName = ".misavex-clear-renditions";
    /// <summary>
    /// Set after a successful delete or when there is nothing to delete. It stays false after a
    /// failure, so a later call tries again.
    /// </summary>
    private bool _cleaned;

    public string AudioPath { get; } = audioPath;
    /// <summary>
    /// With no audio list, this falls back to one input labelled "Audio" for audioPath, with
    /// OutputName "audio".
    /// </summary>
    public IReadOnlyList<MediaAudioInput> AudioInputs { get; } = audioInputs ??
        [new MediaAudioInput("Audio", audioPath)];
    public IReadOnlyList<MediaVideoInput> VideoInputs { get; } = videoInputs;
    public IReadOnlyList<MediaSubtitleInput> SubtitleInputs { get; } = subtitleInputs ?? [];
    public bool Customized { get; } = customized;
    public string? TemporaryDirectory { get; } = temporaryDirectory;

    public static void MarkTemporaryDirectory(string directory)
    {
        Directory.CreateDirectory(directory);
        File.WriteAllText(Path.Combine(directory, MarkerName), "MISAVEX temporary clear renditions.\n");
    }

    public void CleanupOrThrow() => Cleanup(throwOnFailure: true);

    public void Cleanup() => Cleanup(throwOnFailure: false);

    private void Cleanup(bool throwOnFailure)
    {
        if (_cleaned)
        {
            return;
        }

        // A blank, missing or unmarked directory counts as cleaned and nothing is removed.
        if (string.IsNullOrWhiteSpace(TemporaryDirectory) ||
            !Directory.Exists(TemporaryDirectory) ||
            !File.Exists(Path.Combine(TemporaryDirectory, MarkerName)))
        {
            _cleaned = true;
            return;
        }

        try
        {
            Directory.Delete(TemporaryDirectory, recursive: true);
            _cleaned = true;
        }
        catch (Exception exception)
        {
            // The non-throwing path only writes a warning and leaves _cleaned false.
            if (throwOnFailure)
            {
                throw new InvalidOperationException($"MISAVEX could not remove the marked temporary clear-rendition directory {TemporaryDirectory}. The package was not marked complete. Remove the directory securely, then generate a new packaging command.", exception);
            }

            Console.Error.WriteLine($"Warning: temporary clear renditions remain at {TemporaryDirectory}. Remove that marked directory securely after reviewing the failure.");
        }
    }

    /// <summary>
    /// Never throws on a failed delete. Call CleanupOrThrow first when a failure must stop the
    /// package from being marked complete.
    /// </summary>
    public void Dispose() => Cleanup();
}
