/*
 * The job history: one JSON file per job in the Jobs folder under Logs. Save replaces a job's
 * file through a temporary file, so a reader never sees half a record; List reads the records
 * back, newest first.
 */
using System.Text.Json;

namespace MisaVex.Packager.Shared;

/// <summary>Job records kept in the Logs folder.</summary>
public sealed class PackagerJobHistory
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>The folder holding one job-&lt;id&gt;.json per job.</summary>
    public string Folder { get; } = Path.Combine(PackagerLocalState.LogDirectory, "Jobs");

    /// <summary>Writes the current state of a job, replacing its earlier state.</summary>
    public void Save(PackagerJob job)
    {
        Directory.CreateDirectory(Folder);
        var path = Path.Combine(Folder, $"job-{job.Id}.json");
        var temporary = path + $".{Environment.ProcessId}.tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(job, Json));
        File.Move(temporary, path, true);
    }

    /// <summary>Every readable job record, newest first.</summary>
    public IReadOnlyList<PackagerJob> List()
    {
        if (!Directory.Exists(Folder)) return [];
        var jobs = new List<PackagerJob>();
        foreach (var path in Directory.EnumerateFiles(Folder, "job-*.json"))
        {
            try
            {
                if (JsonSerializer.Deserialize<PackagerJob>(File.ReadAllText(path), Json) is { } job) jobs.Add(job);
            }
            // A record removed or being replaced by another process is skipped.
            catch (Exception ex) when (ex is IOException or JsonException) { }
        }
        return jobs.OrderByDescending(job => job.StartedAt).ToList();
    }
}
