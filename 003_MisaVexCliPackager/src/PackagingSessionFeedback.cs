/*
 * Builds the user-facing text shown when a packaging session can't start or has failed, appending
 * a fixed retry instruction to most messages.
 */
namespace MisaVex.CliPackager;

public static class PackagingSessionFeedback
{
    private const string RetryInstruction =
        "Return to Package content in MISAVEX Console and click Generate new packaging command + token. "
        + "A one-time command cannot be reused after packaging starts.";

    public static string ForUnavailableSession(PackagingSession session)
    {
        // The status is matched after trimming and lowercasing, but an unrecognized status is
        // echoed as originally written, and a missing one is unrecognized. Only completed sessions
        // get no retry instruction.
        var status = session.Status?.Trim().ToLowerInvariant();
        return status switch
        {
            "failed" => "Packaging failed: " + PackagingFailureReason(session.ErrorMessage) + "\n" + RetryInstruction,
            "expired" or "revoked" => $"Packaging authorization {status}.\n{RetryInstruction}",
            "completed" => "This Packaging Session is already completed. Create a new packaging task if you need another encrypted output.",
            "cpix-pending" or "packaging" => "This one-time Packaging Session has already started and cannot be started again.\n" + RetryInstruction,
            _ => $"Packaging authorization is not available (session status: {session.Status}).\n{RetryInstruction}",
        };
    }

    public static string ForPackagingFailure(string? message) =>
        "Packaging failed: " + PackagingFailureReason(message) + "\n" + RetryInstruction;

    public static string AuthorizationFailed() => "Packaging authorization failed. The command or one-time token is invalid, expired, or has already been used.\n" + RetryInstruction;

    /// <summary>
    /// A null or blank message gets a fixed reason. Any other message is trimmed and passed through
    /// SensitiveTextRedactor.Redact before display.
    /// </summary>
    private static string PackagingFailureReason(string? message) =>
        string.IsNullOrWhiteSpace(message)
            ? "MISAVEX did not receive a detailed failure reason."
            : SensitiveTextRedactor.Redact(message.Trim());
}
