/*
 * Routes progress messages to a reporter installed for the current asynchronous flow and falls
 * back to printing only the message to the console. Begin stores the reporter in an AsyncLocal and
 * returns a scope whose disposal restores the previous reporter, so nested scopes must be disposed
 * innermost first.
 */
namespace MisaVex.ContentPackager;

/// <summary>
/// Shared packaging workflow can report progress to its host without depending
/// on console-specific formatting.
/// </summary>
public static class ContentPackagingProgress
{
    private static readonly AsyncLocal<Action<string, int?, string>?>
        Current = new();

    public static IDisposable Begin(Action<string, int?, string>? report)
    {
        var previous = Current.Value;
        Current.Value = report;
        return new Scope(previous);
    }

    public static void Phase(string phase, int? percent, string message)
    {
        if (Current.Value is { } report) report(phase, percent, message);
        else Console.WriteLine(message);
    }

    private sealed class Scope(Action<string, int?, string>? previous) : IDisposable
    {
        public void Dispose() => Current.Value = previous;
    }
}
