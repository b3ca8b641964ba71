/*
 * Watches a text reader on a background task and cancels the shared token source when a line
 * reading "cancel" arrives, ignoring case and surrounding spaces; any other line is skipped.
 */
namespace MisaVex.CliPackager;

/// <summary>Lets a companion application request cooperative cancellation without signalling the helper process.</summary>
internal static class StandardInputCancellationListener
{
	public static Task Start(TextReader reader, CancellationTokenSource cancellation)
	{
		ArgumentNullException.ThrowIfNull(reader);
		ArgumentNullException.ThrowIfNull(cancellation);
		return Task.Run(() => ListenAsync(reader, cancellation));
	}

	private static async Task ListenAsync(TextReader reader, CancellationTokenSource cancellation)
	{
		try
		{
			while (!cancellation.IsCancellationRequested)
			{
				var command = await reader.ReadLineAsync(cancellation.Token);
				// End of input stops listening without cancelling anything.
				if (command is null) return;
				if (command.Trim().Equals("cancel", StringComparison.OrdinalIgnoreCase))
				{
					cancellation.Cancel();
					return;
				}
			}
		}
		catch (OperationCanceledException)
		{
		}
	}
}
