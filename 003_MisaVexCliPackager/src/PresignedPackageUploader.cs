/*
 * Uploads a protected output folder through presigned URLs. For each file the platform is asked
 * for an upload URL with the file's relative path, media type, byte length and SHA-256; the file is
 * then sent with the method and headers the platform returned. Files go up in parallel, transient
 * failures are retried with the upload retry policy, and a URL close to its expiry is replaced
 * before the next attempt. The uploaded inventory is returned in the order of the local file list.
 */
namespace MisaVex.CliPackager;

/// <summary>Parallel object uploads for a presigned-urls upload grant.</summary>
internal sealed class PresignedPackageUploader
{
	internal async Task<IReadOnlyList<UploadedPackageObject>> UploadAsync(
		string root,
		PackagingApiClient api,
		Guid sessionId,
		int concurrency,
		CancellationToken cancellationToken,
		Action<int, int, string> progress)
	{
		var retry = new UploadRetryPolicy();
		// Presigned URLs carry their own authorization, so no bearer or client headers are sent.
		using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(45) };
		return await R2PackageUploader.UploadEachAsync(root, concurrency, cancellationToken, progress, (file, path, sha256, token) =>
		{
			var urlRequest = new CreateObjectUploadUrlRequest(
				file.RelativePath, R2PackageUploader.ContentType(file.RelativePath), file.ByteLength, sha256);
			ObjectUploadUrl? target = null;
			return retry.ExecuteAsync(async ct =>
			{
				// A URL with a minute or less left is replaced rather than risked on a long transfer.
				if (target is null || target.ExpiresAt <= DateTimeOffset.UtcNow.AddMinutes(1))
				{
					target = await api.CreateObjectUploadUrlAsync(sessionId, urlRequest, ct);
				}
				await using var stream = File.OpenRead(path);
				using var request = new HttpRequestMessage(new HttpMethod(target.Method), target.UploadUrl)
				{
					Content = new StreamContent(stream),
				};
				request.Content.Headers.ContentLength = file.ByteLength;
				foreach (var (name, value) in target.Headers)
				{
					// Content-Type and the other content headers belong to the body.
					if (!request.Headers.TryAddWithoutValidation(name, value))
					{
						request.Content.Headers.Remove(name);
						request.Content.Headers.TryAddWithoutValidation(name, value);
					}
				}
				using var response = await http.SendAsync(request, ct);
				if (UploadRetryPolicy.IsTransientStatus(response.StatusCode))
				{
					throw new UploadHttpException(response.StatusCode, response.Headers.RetryAfter?.Delta);
				}
				if (!response.IsSuccessStatusCode)
				{
					throw new InvalidOperationException(
						$"Object storage returned HTTP {(int)response.StatusCode} for {file.RelativePath}.");
				}
				return response.Headers.ETag?.Tag;
			}, token);
		});
	}
}
