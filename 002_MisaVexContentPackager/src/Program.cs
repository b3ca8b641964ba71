/*
 * Starts the PDF and Web Content Packager. Main runs the command line through
 * ContentPackagerCommands.Run with a token that Ctrl+C cancels. A failure prints its message to
 * standard error and ends with exit code 1, or 130 when the run was cancelled.
 */
namespace MisaVex.ContentPackager;

internal static class Program
{
    public static async Task<int> Main(string[] args)
    {
        using var cancellation = new CancellationTokenSource();
        // Keeps the process alive after Ctrl+C so the token stops the work cooperatively.
        Console.CancelKeyPress += (_, eventArgs) =>
        {
            eventArgs.Cancel = true;
            cancellation.Cancel();
        };
        try
        {
            return await ContentPackagerCommands.Run(args, cancellation.Token);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            await Console.Error.WriteLineAsync("Operation cancelled.");
            return 130;
        }
        catch (Exception exception)
        {
            await Console.Error.WriteLineAsync(exception.Message);
            return 1;
        }
    }
}
