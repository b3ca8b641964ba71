/*
 * Saves the supervised run's job record to the job history each time the supervisor or an output
 * pump changes it (start, phase changes, upload checkpoint, final status).
 */
namespace MisaVex.CliPackager;

public static partial class CrashDiagnostics
{
    private sealed partial class JobRunState
    {
        /// <summary>
        /// Writes the current job under sync, so the two pumps and the supervisor save one
        /// version at a time.
        /// </summary>
        internal void WriteJob()
        {
            lock (sync) history.Save(job);
        }
    }
}
