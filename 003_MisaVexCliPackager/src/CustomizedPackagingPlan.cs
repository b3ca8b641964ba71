/*
 * Bundles what one packaging run needs: the configuration, the input plan, an optional source and
 * encoding, extra subtitle and audio inputs, and the source audio label and language.
 */
namespace MisaVex.CliPackager;

public sealed record CustomizedPackagingPlan(
    CustomizedPackagingConfiguration Configuration,
    MediaInputPlan Inputs,
    string? SourcePath = null,
    PackagingEncodingConfiguration? SourceEncoding = null,
    IReadOnlyList<MediaSubtitleInput>? SubtitleInputs = null,
    IReadOnlyList<MediaAudioInput>? AdditionalAudioInputs = null,
    string SourceAudioLabel = "Source audio",
    string? SourceAudioLanguage = null);
