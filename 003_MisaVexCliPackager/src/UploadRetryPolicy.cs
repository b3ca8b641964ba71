/*
 * Runs an operation up to ten times, retrying only failures classified as transient, with
 * exponential backoff and jitter, raised to a Retry-After hint and capped at 300 seconds. A
 * cooldown deadline shared by all callers of one instance makes concurrent operations wait out the
 * latest backoff before their next attempt.
 */
using System.Net;
using System.Net.Http;
using Amazon.Runtime;
using Amazon.S3;

namespace MisaVex.CliPackager;

/// <summary>Bounded exponential-backoff retry for transient network and service failures.</summary>
internal sealed class UploadRetryPolicy(Func<TimeSpan, CancellationToken, Task>? delay = null)
{
	internal const int MaximumAttempts = 10;
	private readonly Func<TimeSpan, CancellationToken, Task> _delay = delay ?? Task.Delay;
	private long _cooldownUntil;

	internal async Task<T> ExecuteAsync<T>(Func<CancellationToken, Task<T>> operation, CancellationToken cancellationToken)
	{
		for (var attempt = 1; ; attempt++)
		{
			cancellationToken.ThrowIfCancellationRequested();
			// Subtracting the tick count gives the remaining cooldown in milliseconds; a zero or
			// past deadline means no wait.
			var pause = Volatile.Read(in _cooldownUntil) - Environment.TickCount64;
			if (pause > 0)
			{
				await _delay(TimeSpan.FromMilliseconds(pause), cancellationToken);
			}
			try
			{
				// Failures propagate once the caller cancels, on the tenth attempt, or when
				// IsTransient rejects them.
				return await operation(cancellationToken);
			}
			catch (Exception exception) when (!cancellationToken.IsCancellationRequested && attempt < MaximumAttempts && IsTransient(exception))
			{
				var delay = RetryDelay(attempt);
				CrashDiagnostics.Log?.Write($"Upload retry {attempt}/{MaximumAttempts - 1}: {exception}");
				if (exception is UploadHttpException { RetryAfter: { } retryAfter } && retryAfter > delay)
				{
					delay = retryAfter;
				}
				delay = TimeSpan.FromSeconds(Math.Clamp(delay.TotalSeconds, 0, 300));
				var candidate = Environment.TickCount64 + (long)delay.TotalMilliseconds;
				long observed;
				// The loop only ever moves the deadline later, so a longer backoff set by another
				// caller is never shortened.
				do
				{
					observed = Volatile.Read(in _cooldownUntil);
				}
				while (candidate > observed && Interlocked.CompareExchange(ref _cooldownUntil, candidate, observed) != observed);
				Console.WriteLine($"Upload temporarily busy or interrupted; retry {attempt}/{MaximumAttempts - 1} in {delay.TotalSeconds:N0}s. Completed files are retained.");
				await _delay(delay, cancellationToken);
				// The deadline is cleared only if it still holds this candidate, which keeps a
				// later one set meanwhile by another caller.
				Interlocked.CompareExchange(ref _cooldownUntil, 0, candidate);
			}
		}
	}

	internal static TimeSpan RetryDelay(int attempt)
	{
		// Attempt 1 waits 2 s and attempt 3 waits 8 s; from attempt 6 on, the exponent stays at 6,
		// and 64 is capped to 60 s. Up to one second of random jitter is added.
		var seconds = Math.Min(60, Math.Pow(2, Math.Clamp(attempt, 1, 6)));
		return TimeSpan.FromSeconds(seconds + Random.Shared.NextDouble());
	}

	/// <summary>
	/// Other exceptions count as transient whenever the caller has not cancelled, because the
	/// filter in ExecuteAsync checks that first. HTTP failures without a status code, such as
	/// connection errors, are retried.
	/// </summary>
	internal static bool IsTransient(Exception exception) => exception switch
	{
		AmazonS3Exception s3 => IsTransientStatus(s3.StatusCode) || s3.ErrorCode is "SlowDown" or "TooManyRequests" or "RequestTimeout" or "RequestExpired" or "InternalError" or "ServiceUnavailable" or "ExpiredToken",
		HttpRequestException http => http.StatusCode is null || IsTransientStatus(http.StatusCode.Value),
		IOException or TimeoutException or OperationCanceledException => true,
		_ => false,
	};

	/// <summary>
	/// Request timeout (408), too many requests (429) and every 5xx status count as transient.
	/// </summary>
	internal static bool IsTransientStatus(HttpStatusCode status) => status is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests || ((int)status >= 500 && (int)status < 600);
}

internal sealed class UploadHttpException(HttpStatusCode statusCode, TimeSpan? retryAfter)
	: HttpRequestException($"The upload service returned HTTP {(int)statusCode}.", null, statusCode)
{
	internal TimeSpan? RetryAfter { get; } = retryAfter;
}
