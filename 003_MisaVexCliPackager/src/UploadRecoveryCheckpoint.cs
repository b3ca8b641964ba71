/*
 * Saves and reloads a small JSON record of the upload session, protected output path and publish
 * flag, kept beside the diagnostic log. It can rebuild command-line arguments for an upload run
 * that resumes that session.
 */
using System.Text.Json;
using MisaVex.Packager.Shared;

namespace MisaVex.CliPackager;
/// <summary>Persists the minimum crash-safe state needed to resume an encrypted upload.</summary>
public sealed record UploadRecoveryCheckpoint(
	string Server,
	Guid SessionId,
	string Output,
	bool Published = false)
{
	public void Save()
	{
		var log = CrashDiagnostics.Log;
		// Without a diagnostic log there is no place for the checkpoint, so nothing is saved.
		if (log is null) return;
		var path = log.Path + ".upload.json";
		// The checkpoint is written to a temporary file first and then moved over the target, so a
		// partly written file never replaces the previous checkpoint.
		File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(this));
		File.Move(path + ".tmp", path, true);
		log.Write("Upload recovery checkpoint: session " + SessionId + "; protected output " + Output + "; published " + Published);
	}
	/// <summary>
	/// Unreadable, inaccessible or malformed files yield null; other exception types still
	/// propagate.
	/// </summary>
	public static UploadRecoveryCheckpoint? Read(string path)
	{
		try { return JsonSerializer.Deserialize<UploadRecoveryCheckpoint>(File.ReadAllText(path)); }
		catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return null; }
	}
	internal string[] ResumeArguments(CliArguments original, bool structured)
	{
		// The saved output becomes the input, and concurrency is fixed at 2; only the listed
		// options that were given on the original command line are copied.
		var values = new List<string> { "upload", "--server", Server, "--session", SessionId.ToString(), "--input", Output, "--upload-concurrency", "2" };
		foreach (var name in new[] { "profile", "site-id", "access-key", "packager-kms-token", "enc-token" })
		{
			var value = original.Optional(name);
			if (value is not null)
			{
				values.Add("--" + name);
				values.Add(value);
			}
		}
		if (structured)
		{
			values.AddRange(["--progress-format", "ndjson"]);
		}
		return [.. values];
	}
}
