/*
 * Uploads a protected output folder to S3-compatible object storage with the temporary credentials
 * of an upload grant. Files go up in parallel under the grant's object prefix, each with its
 * SHA-256 in user metadata. An object already stored with the same byte length and SHA-256
 * metadata is skipped. Every call goes through the upload retry policy and an upload storage
 * session, which renews the grant before it expires or after a transient failure. The uploaded
 * inventory is returned in the order of the local file list. The file list, the per-file parallel
 * loop and the media types also serve the presigned uploader.
 */
using System.Net;
using System.Security.Cryptography;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;

namespace MisaVex.CliPackager;

/// <summary>Parallel object uploads for a temporary-credentials upload grant.</summary>
internal sealed class R2PackageUploader
{
	private const string Sha256Metadata = "sha256";

	/// <summary>
	/// Lists every file under the root, ordered by its relative path with forward slashes. The
	/// entries carry the byte length only; ETag and checksum are filled in by the upload.
	/// </summary>
	internal static IReadOnlyList<UploadedPackageObject> BuildFileList(string root) =>
		new DirectoryInfo(root).EnumerateFiles("*", SearchOption.AllDirectories)
			.Select(file => new UploadedPackageObject(
				Path.GetRelativePath(root, file.FullName).Replace(Path.DirectorySeparatorChar, '/'),
				file.Length, null, null))
			.OrderBy(file => file.RelativePath, StringComparer.Ordinal)
			.ToList();

	/// <summary>Keeps the number of parallel transfers between 1 and 32.</summary>
	internal static int NormalizeConcurrency(int concurrency) => Math.Clamp(concurrency, 1, 32);

	/// <summary>
	/// Path-style requests to the grant's endpoint, signed for the "auto" region that
	/// S3-compatible stores accept. Checksums are only calculated or validated where an
	/// operation requires them, because not every compatible store supports the newer ones.
	/// </summary>
	internal static AmazonS3Config BuildConfiguration(Uri endpoint) => new()
	{
		ServiceURL = endpoint.AbsoluteUri,
		ForcePathStyle = true,
		AuthenticationRegion = "auto",
		RequestChecksumCalculation = RequestChecksumCalculation.WHEN_REQUIRED,
		ResponseChecksumValidation = ResponseChecksumValidation.WHEN_REQUIRED,
	};

	internal async Task<IReadOnlyList<UploadedPackageObject>> UploadAsync(
		string root,
		UploadGrant grant,
		int concurrency,
		CancellationToken cancellationToken,
		Action<int, int, string> progress,
		Func<CancellationToken, Task<UploadGrant>> refreshGrant)
	{
		var retry = new UploadRetryPolicy();
		using var storage = new UploadStorageSession(grant, refreshGrant);
		var prefix = grant.ObjectPrefix.Trim('/');
		var skipped = 0;
		var uploaded = await UploadEachAsync(root, concurrency, cancellationToken, progress, async (file, path, sha256, token) =>
		{
			var key = prefix.Length == 0 ? file.RelativePath : prefix + "/" + file.RelativePath;
			var stored = await retry.ExecuteAsync(
				ct => storage.ExecuteAsync((client, t) => FindStoredAsync(client, grant.BucketName, key, t), ct), token);
			if (stored is not null && stored.ContentLength == file.ByteLength && stored.Metadata[Sha256Metadata] == sha256)
			{
				Interlocked.Increment(ref skipped);
				return stored.ETag;
			}
			var response = await retry.ExecuteAsync(ct => storage.ExecuteAsync((client, t) =>
			{
				var request = new PutObjectRequest
				{
					BucketName = grant.BucketName,
					Key = key,
					FilePath = path,
					ContentType = ContentType(file.RelativePath),
				};
				request.Metadata[Sha256Metadata] = sha256;
				return client.PutObjectAsync(request, t);
			}, ct), token);
			return response.ETag;
		});
		if (skipped > 0)
		{
			Console.WriteLine($"Skipped {skipped:N0} objects already uploaded with matching byte length and SHA-256.");
		}
		return uploaded;
	}

	/// <summary>
	/// Runs upload for every local file, at most concurrency at a time, with its full path and
	/// SHA-256, and reports each finished file. Returns the inventory in the order of the local
	/// file list, with the ETag each upload returned and the checksum.
	/// </summary>
	internal static async Task<IReadOnlyList<UploadedPackageObject>> UploadEachAsync(
		string root,
		int concurrency,
		CancellationToken cancellationToken,
		Action<int, int, string> progress,
		Func<UploadedPackageObject, string, string, CancellationToken, Task<string?>> upload)
	{
		var files = BuildFileList(root);
		var uploaded = new UploadedPackageObject[files.Count];
		var completed = 0;
		await Parallel.ForEachAsync(
			Enumerable.Range(0, files.Count),
			new ParallelOptions { MaxDegreeOfParallelism = NormalizeConcurrency(concurrency), CancellationToken = cancellationToken },
			async (index, token) =>
			{
				var file = files[index];
				var path = Path.Combine(root, file.RelativePath);
				var sha256 = await ComputeSha256Async(path, token);
				uploaded[index] = file with { ETag = await upload(file, path, sha256, token), ChecksumSha256 = sha256 };
				progress(Interlocked.Increment(ref completed), files.Count, file.RelativePath);
			});
		return uploaded;
	}

	/// <summary>The stored object's metadata, or null when the key does not exist yet.</summary>
	private static async Task<GetObjectMetadataResponse?> FindStoredAsync(IAmazonS3 client, string bucket, string key, CancellationToken token)
	{
		try
		{
			return await client.GetObjectMetadataAsync(bucket, key, token);
		}
		catch (AmazonS3Exception exception) when (exception.StatusCode == HttpStatusCode.NotFound)
		{
			return null;
		}
	}

	/// <summary>Lowercase hexadecimal SHA-256 of a file.</summary>
	private static async Task<string> ComputeSha256Async(string path, CancellationToken token)
	{
		await using var stream = File.OpenRead(path);
		return Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, token));
	}

	/// <summary>The media type a player expects for a packaged file, by its extension.</summary>
	internal static string ContentType(string relativePath) => Path.GetExtension(relativePath).ToLowerInvariant() switch
	{
		".mpd" => "application/dash+xml",
		".m3u8" => "application/vnd.apple.mpegurl",
		".mp4" or ".m4s" or ".cmfv" => "video/mp4",
		".m4a" or ".cmfa" => "audio/mp4",
		".vtt" => "text/vtt",
		".ttml" or ".xml" => "application/xml",
		".json" => "application/json",
		_ => "application/octet-stream",
	};
}
