/*
 * Calls the packaging service for one environment, with every request path under the environment
 * prefix built by a constructor. Each JSON reply goes through Read, which rejects non-success
 * statuses and oversized bodies. Options reports what the environment allows, and Provision
 * creates a release for a supplied public key. Publish uploads the encrypted file in up to four
 * attempts and keeps the Content-Location of the accepted upload.
 */
using System.Net.Http.Json;
using System.Text.Json;
using MisaVex.Packager.Shared;
using MisaVex.ProtectedContent.Core;

namespace MisaVex.ContentPackager;

public sealed class PdfPackagingApiClient : IDisposable
{
    private readonly HttpClient http;
    private readonly string path;
    internal Uri? PublishedContentUrl { get; private set; }

    /// <summary>
    /// Takes ownership of the given client, which Dispose will dispose.
    /// </summary>
    internal PdfPackagingApiClient(HttpClient client, Guid environment)
    {
        http = client;
        path = $"api/v1/safe-environment/environments/{environment:D}";
    }

    public PdfPackagingApiClient(ResolvedPackagerCredentials credentials)
    {
        // Trimming and then adding one slash makes the base end in '/', so relative paths such as
        // 'api/v1/...' are appended to it rather than replacing its last segment.
        var uri = new Uri(credentials.Server.TrimEnd('/') + "/", UriKind.Absolute);
        if (uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0 || uri.AbsolutePath != "/" ||
            uri.Scheme != Uri.UriSchemeHttps && !(uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback))
            throw new ArgumentException("PDF packaging needs HTTPS or a loopback development server.");
        // Redirects are not followed, so a 3xx reply reaches Read and fails there as a non-success
        // status.
        http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
        { BaseAddress = uri, Timeout = TimeSpan.FromMinutes(3) };
        http.DefaultRequestHeaders.Add("X-MISAVEX-Client-Id", credentials.AccessKey);
        http.DefaultRequestHeaders.Add("X-MISAVEX-Client-Secret", credentials.KmsToken);
        path = $"api/v1/safe-environment/environments/{credentials.SiteId:D}";
    }

    public async Task<PdfPackagingOptions> Options(CancellationToken ct, bool includeWeb = false, bool includeProfiles = true)
    {
        var request = path + "/packaging-options?includeStorage=true"; if (includeProfiles) request += "&includeProfiles=true";
        using var r = await http.GetAsync(includeWeb ? request + "&includeWeb=true" : request, ct);
        // Options replies may reach 128 KiB, four times the default limit Read uses for other
        // replies.
        return await Read<PdfPackagingOptions>(r, ct, 128 * 1024);
    }

    public async Task<PdfPackagingMaterial> Provision(Guid app, string title, string externalId, string publicKey, CancellationToken ct, Guid? profile = null, bool web = false)
    {
        var payload = new Dictionary<string, object?> { ["applicationId"] = app, ["title"] = title, ["contentId"] = externalId, ["devicePublicKeyPem"] = publicKey, ["licenseProfileId"] = profile };
        if (web) payload.Add("contentKind", "web");
        using var r = await http.PostAsJsonAsync(path + "/pdf-releases", payload, ct);
        return await Read<PdfPackagingMaterial>(r, ct);
    }

    public async Task<PdfTestBootstrap> Bootstrap(Guid app, Guid release, string publicKey, CancellationToken ct)
    {
        using var r = await http.PostAsJsonAsync(path + "/sessions",
            new { applicationId = app, releaseId = release, subject = "owner-pdf-beta-test", devicePublicKeyPem = publicKey }, ct);
        return await Read<PdfTestBootstrap>(r, ct);
    }

    public async Task<VerifiedPdfFile> Publish(Guid release, Stream file, string digest, CancellationToken ct, Guid? connection = null)
    {
        // Attempts run from 0 to 3. A transient status or a network failure on attempts 0–2 causes
        // a retry, while attempt 3 returns or throws whatever happens.
        for (var attempt = 0; ; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            // Rewinds because an earlier attempt may have consumed the stream, and the content
            // reports the whole stream length.
            file.Position = 0;
            using var request = new HttpRequestMessage(HttpMethod.Put, $"{path}/pdf-releases/{release:D}/file");
            request.Headers.Add("X-MISAVEX-PDF-SHA256", digest);
            if (connection is not null) request.Headers.Add("X-MISAVEX-Storage-Connection-Id", connection.Value.ToString("D"));
            request.Content = new BorrowedContent(file);
            request.Content.Headers.ContentType = new("application/octet-stream");
            try
            {
                using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
                // Statuses outside the transient list, including errors, go straight to Read,
                // which throws on failure.
                if (attempt >= 3 || !Transient((int)response.StatusCode))
                {
                    var result = await Read<VerifiedPdfFile>(response, ct);
                    PublishedContentUrl = response.Content.Headers.ContentLocation;
                    return result;
                }
            }
            catch (HttpRequestException) when (attempt < 3) { }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested && attempt < 3) { }
            ContentPackagingProgress.Phase("uploading", 80, $"Retrying unchanged encrypted content (attempt {attempt + 2}/4).");
            // The wait doubles from 500 ms and adds up to 249 ms of jitter: 500–749, 1000–1249 and
            // 2000–2249 ms before attempts 1, 2 and 3.
            await Task.Delay(TimeSpan.FromMilliseconds((500 << attempt) + Random.Shared.Next(250)), ct);
        }
    }

    internal static bool Transient(int status) => status is 408 or 429 or 500 or 502 or 503 or 504;

    /// <summary>
    /// Reads at most maximum + 1 bytes, so one extra byte proves the body is too large without
    /// reading all of it. With the 32 KiB default, a 32,768-byte body passes and a 32,769-byte body
    /// is rejected.
    /// </summary>
    private static async Task<T> Read<T>(HttpResponseMessage response, CancellationToken ct, int maximum = 32 * 1024)
    {
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"PDF service returned HTTP {(int)response.StatusCode}. Check PDF access, the application and publication configuration. Keep encrypted output for publication retry.");
        await using var input = await response.Content.ReadAsStreamAsync(ct);
        var bytes = new byte[maximum + 1]; var size = 0;
        while (size < bytes.Length)
        {
            var n = await input.ReadAsync(bytes.AsMemory(size), ct);
            if (n == 0) break;
            size += n;
        }
        if (size > maximum) throw new InvalidDataException("PDF response exceeds limits.");
        return JsonSerializer.Deserialize<T>(bytes.AsSpan(0, size), ContentLicenses.Json)
               ?? throw new InvalidDataException("Missing PDF service response.");
    }

    public void Dispose() => http.Dispose();

    /// <summary>
    /// Sends the caller's stream without disposing it, so Publish can rewind and resend the same
    /// stream.
    /// </summary>
    private sealed class BorrowedContent(Stream input) : HttpContent
    {
        protected override bool TryComputeLength(out long length) { length = input.Length; return true; }
        protected override Task SerializeToStreamAsync(Stream stream, System.Net.TransportContext? context) => input.CopyToAsync(stream);
        protected override Task SerializeToStreamAsync(Stream stream, System.Net.TransportContext? context, CancellationToken ct) => input.CopyToAsync(stream, ct);
    }
}
