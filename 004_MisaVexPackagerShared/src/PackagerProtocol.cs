/*
 * The packager's line protocol: with --progress-format ndjson the CLI writes one JSON event per
 * line (schemaVersion, timestamp, type, phase, percent, message, sessionId, exitCode). The
 * constants below name the fields of such a line that PackagerProgressEventParser reads.
 */
namespace MisaVex.Packager.Shared;

/// <summary>Shared constants of the NDJSON progress events.</summary>
public static class PackagerProtocol
{
    /// <summary>The schemaVersion every structured event carries.</summary>
    public const int SchemaVersion = 1;
    /// <summary>Type given to a plain-text line of output.</summary>
    public const string MessageType = "message";

    public const string SchemaVersionField = "schemaVersion";
    public const string TypeField = "type";
    public const string PhaseField = "phase";
    public const string PercentField = "percent";
    public const string MessageField = "message";
    public const string ExitCodeField = "exitCode";
}
