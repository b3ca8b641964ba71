/*
 * One supervised packaging, upload or PDF publishing run as the job history keeps it: what ran,
 * on what, where its diagnostic log is, and how far it got. The supervisor replaces the record
 * (with `with`) as the phase and status change and saves each version to PackagerJobHistory.
 */
namespace MisaVex.Packager.Shared;

/// <summary>
/// A job record. Status is Running, Completed, Failed or Cancelled; Phase is the last progress
/// phase; ExitCode and FinishedAt are set when the run ends; Error holds a redacted summary.
/// </summary>
public sealed record PackagerJob(
    string Id,
    string Version,
    string Command,
    string Source,
    string Output,
    string Status,
    string Phase,
    DateTimeOffset StartedAt,
    DateTimeOffset? FinishedAt,
    int ProcessId,
    string LogPath,
    string? SessionId = null,
    int? ExitCode = null,
    string? Error = null,
    string? ContentKind = null);
