/*
 * The job history: one JSON file per job in the Jobs folder under Logs. Save replaces a job's
 * file through a temporary file (PackagerLocalState.ReplaceFile), so a reader never sees half a
 * record; List reads the records back, newest first.
 */
using System.Text.Json;

namespace MisaVex.Packager.Shared;

/// <summary>Job records kept in the Logs folder.</summary>
public sealed class PackagerJobHistory
{
    /// <summary>The folder holding one job-&lt;id&gt;.json per job.</summary>
    private readonly string _folder = Path.Combine(PackagerLocalState.LogDirectory, "Jobs");

    /// <summary>Writes the current state of a job, replacing its earlier state.</summary>
    public void Save(PackagerJob job)
        => PackagerLocalState.ReplaceFile(Path.Combine(_folder, $"job-{job.Id}.json"),
            JsonSerializer.Serialize(job, PackagerLocalState.Json));

    /// <summary>Every readable job record, newest first.</summary>
    public IReadOnlyList<PackagerJob> List()
    {
        if (!Directory.Exists(_folder)) return [];
        var jobs = new List<PackagerJob>();
        foreach (var path in Directory.EnumerateFiles(_folder, "job-*.json"))
        {
            try
            {
                if (JsonSerializer.Deserialize<PackagerJob>(File.ReadAllText(path), PackagerLocalState.Json) is { } job) jobs.Add(job);
            }
            // A record removed or being replaced by another process is skipped.
            catch (Exception ex) when (ex is IOException or JsonException) { }
        }
        return jobs.OrderByDescending(job => job.StartedAt).ToList();
    }
}
