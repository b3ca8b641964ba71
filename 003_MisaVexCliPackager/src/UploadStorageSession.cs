/*
 * Runs object-storage calls with a client built from a temporary upload grant. The grant is
 * renewed when it nears expiry or when a call fails transiently. A semaphore serializes renewal so
 * that concurrent callers share one replacement client, and every renewed grant must keep the
 * original package scope. Replaced clients stay alive until Dispose, because calls already running
 * may still hold them.
 */
using Amazon.Runtime;
using Amazon.S3;

namespace MisaVex.CliPackager;

internal sealed class UploadStorageSession : IDisposable
{
	private readonly UploadGrant _scope;
	private readonly SemaphoreSlim _gate = new(1, 1);
	private readonly Func<CancellationToken, Task<UploadGrant>>? _refresh;
	private readonly Func<UploadGrant, IAmazonS3> _factory;
	private UploadGrant _grant;
	private IAmazonS3 _client;
	private readonly List<IAmazonS3> _clients = [];

	internal UploadStorageSession(UploadGrant grant, Func<CancellationToken, Task<UploadGrant>>? refresh, Func<UploadGrant, IAmazonS3>? factory = null)
	{
		_scope = _grant = grant;
		_refresh = refresh;
		_factory = factory ?? (value => new AmazonS3Client(new SessionAWSCredentials(value.Credentials.AccessKeyId, value.Credentials.SecretAccessKey, value.Credentials.SessionToken), R2PackageUploader.BuildConfiguration(new Uri(value.EndpointUrl))));
		_client = _factory(grant);
		_clients.Add(_client);
	}

	internal async Task<T> ExecuteAsync<T>(
		Func<IAmazonS3, CancellationToken, Task<T>> action,
		CancellationToken cancellationToken)
	{
		// A null client never matches the current one, so here only the five-minute expiry check
		// can trigger renewal.
		var client = await GetClientAsync(null!, cancellationToken);
		try
		{
			return await action(client, cancellationToken);
		}
		catch (Exception exception) when (UploadRetryPolicy.IsTransient(exception) && _refresh is not null)
		{
			// Only one retry with the renewed client is made; a second failure propagates.
			var current = await GetClientAsync(client, cancellationToken);
			return await action(current, cancellationToken);
		}
	}
	private async Task<IAmazonS3> GetClientAsync(IAmazonS3 expiredClient, CancellationToken token)
	{
		await _gate.WaitAsync(token);
		try
		{
			// Renewal happens when the grant has five minutes or less left, for example four. It
			// also happens when the failing client is still the current one. A caller whose failed
			// client was already replaced simply receives the newer client.
			if (_refresh is not null && (_grant.ExpiresAt <= DateTimeOffset.UtcNow.AddMinutes(5) || ReferenceEquals(expiredClient, _client)))
			{
				var renewed = await _refresh(token);
				// Assignment happens only after validation, so a rejected renewal leaves the
				// current grant and client in place.
				ValidateRenewal(_scope, renewed);
				_grant = renewed;
				_client = _factory(renewed);
				_clients.Add(_client);
				Console.WriteLine("Renewed the temporary upload authorization; continuing the same package.");
			}
			return _client;
		}
		finally
		{
			_gate.Release();
		}
	}

	internal static void ValidateRenewal(UploadGrant original, UploadGrant renewed)
	{
		if (renewed.Provider != original.Provider || renewed.BucketName != original.BucketName || renewed.EndpointUrl != original.EndpointUrl || renewed.ObjectPrefix != original.ObjectPrefix || renewed.PublicBaseUrl != original.PublicBaseUrl || renewed.UploadMode != original.UploadMode || renewed.Credentials is null || renewed.ExpiresAt <= DateTimeOffset.UtcNow.AddMinutes(5))
		{
			throw new InvalidDataException("The renewed upload grant changed package scope or has insufficient lifetime.");
		}
	}
	public void Dispose()
	{
		foreach (var client in _clients)
		{
			client.Dispose();
		}
		_gate.Dispose();
	}
}
