/*
 * Wraps the packaging server's HTTP endpoints for the command-line packager. Static methods cover
 * steps that happen before a session exists: credential validation, content-name availability,
 * storage preflight and customized session creation. Each of these builds a short-lived HttpClient
 * that sends the client-id and secret headers. An instance holds one long-lived client with bearer
 * authorization and serves a known session: fetch, content-key exchange, upload grants and URLs,
 * completion and failure reports. Upload calls go through a retry policy, and every non-success
 * response becomes an InvalidOperationException whose message comes from the problem body,
 * redacted.
 */
namespace MisaVex.CliPackager;

using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using MisaVex.Packager.Shared;

public sealed class PackagingApiClient : IDisposable
{
    public sealed record ContentAvailability(bool ContentIdAvailable, bool TitleAvailable);

    public static async Task<ContentAvailability> CheckContentAvailabilityAsync(
        ResolvedPackagerCredentials credentials,
        string contentId,
        string title,
        CancellationToken cancellationToken)
    {
        // A disposable client is built for this one call and authenticates only with the id/secret
        // headers, so no instance or bearer token is needed.
        using var http = new HttpClient
        {
            BaseAddress = new(credentials.Server.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(30)
        };
        http.DefaultRequestHeaders.Add("X-MISAVEX-Client-Id", credentials.AccessKey);
        http.DefaultRequestHeaders.Add("X-MISAVEX-Client-Secret", credentials.KmsToken);

        using var response = await http.PostAsJsonAsync(
            "api/v1/local-packaging-sessions/content-availability",
            new { siteId = credentials.SiteId, contentId, contentTitle = title },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // When no options are passed, ReadFromJsonAsync uses web defaults, so camelCase server
        // fields bind to the record's properties. A JSON null body is turned into an exception
        // rather than returned.
        return await response.Content.ReadFromJsonAsync<ContentAvailability>(cancellationToken)
            ?? throw new InvalidOperationException("The server returned no content availability result.");
    }

    private readonly HttpClient _http;
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reads for every instance
    /// request and response body.
    /// </summary>
    private readonly JsonSerializerOptions _json =
        new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Held without its leading '?', so AppendKmsQuery can add exactly one separator; null means no
    /// query is appended.
    /// </summary>
    private readonly string? _kmsQueryParameters;
    /// <summary>
    /// When set, every upload-service request also carries the id, secret and site headers; when
    /// null, uploads rely on the bearer header alone.
    /// </summary>
    private readonly ResolvedPackagerCredentials? _uploadCredentials;
    private readonly UploadRetryPolicy _uploadRetry = new();
    public string ServerUrl => _http.BaseAddress!.GetLeftPart(UriPartial.Authority);

    public PackagingApiClient(
        string server,
        string token,
        string? kmsQueryParameters = null,
        ResolvedPackagerCredentials? uploadCredentials = null)
    {
        // Adding a trailing slash makes relative routes resolve under any path prefix instead of
        // replacing its last segment. A relative or malformed URL throws UriFormatException here,
        // before the scheme check.
        Uri baseAddress = new(server.TrimEnd('/') + "/", UriKind.Absolute);
        if (baseAddress.Scheme is not ("http" or "https"))
            throw new ArgumentException("--server must be an absolute HTTP or HTTPS URL.");
        // The long timeout covers the whole life of the client, including large content-key
        // exchanges and upload calls made during one packaging run.
        _http = new() { BaseAddress = baseAddress, Timeout = TimeSpan.FromMinutes(45) };
        // A blank token leaves Authorization unset rather than sending an empty bearer value.
        if (!string.IsNullOrWhiteSpace(token))
            _http.DefaultRequestHeaders.Authorization = new("Bearer", token);
        _uploadCredentials = uploadCredentials;
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("MISAVEX-CLI-Packager/" + VersionInfo.Version);
        // " ?a=1&b=2 " becomes "a=1&b=2"; blank input becomes null.
        _kmsQueryParameters = string.IsNullOrWhiteSpace(kmsQueryParameters) ? null : kmsQueryParameters.Trim().TrimStart('?');
    }

    /// <summary>
    /// Creates a customized session before any instance exists, using trimmed id/secret headers
    /// rather than a bearer token. A JSON null response throws.
    /// </summary>
    public static async Task<CustomizedPackagingSessionCreated> CreateCustomizedSessionAsync(
        string server,
        string accessKey,
        string packagerKmsToken,
        CreateCustomizedPackagingSessionRequest request,
        CancellationToken cancellationToken)
    {
        Uri baseAddress = new(server.TrimEnd('/') + "/", UriKind.Absolute);
        if (baseAddress.Scheme is not ("http" or "https"))
            throw new ArgumentException("--server must be an absolute HTTP or HTTPS URL.");

        using HttpClient http = new()
        {
            BaseAddress = baseAddress,
            Timeout = TimeSpan.FromMinutes(2)
        };
        http.DefaultRequestHeaders.Add("X-MISAVEX-Client-Id", accessKey.Trim());
        http.DefaultRequestHeaders.Add("X-MISAVEX-Client-Secret", packagerKmsToken.Trim());
        http.DefaultRequestHeaders.UserAgent.ParseAdd(
            "MISAVEX-CLI-Packager/" + VersionInfo.Version);
        using HttpResponseMessage response = await http.PostAsJsonAsync(
            "api/v1/local-packaging-sessions/customized",
            request,
            new JsonSerializerOptions(JsonSerializerDefaults.Web),
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<CustomizedPackagingSessionCreated>(
                   new JsonSerializerOptions(JsonSerializerDefaults.Web), cancellationToken)
               ?? throw new InvalidOperationException(
                   "The MISAVEX server returned an empty customized Packaging Session.");
    }

    /// <summary>
    /// Runs the Packaging Session storage preflight for the given connection
    /// and estimated package size.
    /// </summary>
    public static async Task<PackagingStorageCheck> CheckStorageAsync(
        ResolvedPackagerCredentials credentials,
        Guid? storageConnectionId,
        long estimatedBytes,
        CancellationToken ct)
    {
        using HttpClient http = new()
        {
            BaseAddress = new(credentials.Server.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(30)
        };
        // The credentials are sent as stored, untrimmed.
        http.DefaultRequestHeaders.Add("X-MISAVEX-Client-Id", credentials.AccessKey);
        http.DefaultRequestHeaders.Add("X-MISAVEX-Client-Secret", credentials.KmsToken);
        // The body sends prepare=true alongside the estimated size, and a null storageConnectionId
        // is serialized as JSON null.
        using var response = await http.PostAsJsonAsync(
            "api/v1/local-packaging-storage/preflight",
            new
            {
                siteId = credentials.SiteId,
                storageConnectionId,
                estimatedBytes,
                prepare = true
            }, ct);
        await EnsureSuccessAsync(response, ct);
        return await response.Content.ReadFromJsonAsync<PackagingStorageCheck>(ct)
               ?? throw new InvalidOperationException("The server returned no storage readiness result.");
    }

    /// <summary>
    /// Success means only that EnsureSuccessAsync did not throw; the response body is never read.
    /// </summary>
    public static async Task ValidateCustomizedCredentialsAsync(
        string server, Guid siteId, string accessKey, string packagerKmsToken, CancellationToken cancellationToken)
    {
        Uri baseAddress = new(server.TrimEnd('/') + "/", UriKind.Absolute);
        if (baseAddress.Scheme is not ("http" or "https"))
            throw new ArgumentException("--server must be an absolute HTTP or HTTPS URL.");
        using HttpClient http = new()
        {
            BaseAddress = baseAddress,
            Timeout = TimeSpan.FromSeconds(45)
        };
        http.DefaultRequestHeaders.Add("X-MISAVEX-Client-Id", accessKey.Trim());
        http.DefaultRequestHeaders.Add("X-MISAVEX-Client-Secret", packagerKmsToken.Trim());
        http.DefaultRequestHeaders.UserAgent.ParseAdd(
            "MISAVEX-CLI-Packager/" + VersionInfo.Version);

        using var response = await http.PostAsJsonAsync(
            "api/v1/local-packaging-credentials/validate",
            new { siteId },
            new JsonSerializerOptions(JsonSerializerDefaults.Web),
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task<PackagingSession> GetSessionAsync(Guid sessionId, CancellationToken cancellationToken)
    {
        using var response = await _http.GetAsync(
            $"api/v1/local-packaging-sessions/{sessionId}", cancellationToken);
        // Authorization failures get a dedicated feedback message instead of the generic
        // problem-detail text, and are checked before EnsureSuccessAsync would report them.
        if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
            throw new InvalidOperationException(PackagingSessionFeedback.AuthorizationFailed());
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<PackagingSession>(_json, cancellationToken)
               ?? throw new InvalidOperationException("The MISAVEX server returned an empty Packaging Session.");
    }

    /// <summary>
    /// The request bytes are posted as XML, and the raw response bytes are returned without
    /// parsing, so the caller owns interpreting the returned document.
    /// </summary>
    public async Task<byte[]> ExchangeCpixAsync(
        Guid sessionId,
        Guid outputId,
        byte[] requestBody,
        CancellationToken cancellationToken)
    {
        using var content = new ByteArrayContent(requestBody);
        content.Headers.ContentType = MediaTypeHeaderValue.Parse("application/xml");
        // Guid.Empty selects the session-wide route; any other id adds an output segment, so
        // per-output and whole-session exchanges share this method.
        string route = outputId == Guid.Empty
            ? $"api/v1/local-packaging-sessions/{sessionId}/cpix"
            : $"api/v1/local-packaging-sessions/{sessionId}/cpix/{outputId}";
        // Only content-key exchanges carry the configured query parameters.
        using var response = await _http.PostAsync(
            AppendKmsQuery(route), content, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadAsByteArrayAsync(cancellationToken);
    }

    /// <summary>
    /// Exchanges without an output id by passing Guid.Empty, which selects the session-wide route.
    /// </summary>
    public Task<byte[]> ExchangeCpixAsync(Guid sessionId, byte[] requestBody, CancellationToken cancellationToken)
        => ExchangeCpixAsync(sessionId, Guid.Empty, requestBody, cancellationToken);

    public async Task CompleteAsync(Guid sessionId, CompletionRequest request, CancellationToken cancellationToken)
    {
        using var response = await _http.PostAsJsonAsync(
            $"api/v1/local-packaging-sessions/{sessionId}/complete", request, _json, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// Sends no body. A transient status is retried by SendUploadAsync before EnsureSuccessAsync
    /// sees the final response.
    /// </summary>
    public async Task<UploadGrant> CreateUploadGrantAsync(Guid sessionId, CancellationToken cancellationToken)
    {
        using var response = await SendUploadAsync(
            $"api/v1/local-packaging-sessions/{sessionId}/upload-grant", body: null, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<UploadGrant>(_json, cancellationToken)
               ?? throw new InvalidOperationException("The MISAVEX server returned an empty upload grant.");
    }

    public async Task<PublishedPackageUpload> CompleteUploadAsync(
        Guid sessionId, CompleteUploadRequest request, CancellationToken cancellationToken)
    {
        using var response = await SendUploadAsync(
            $"api/v1/local-packaging-sessions/{sessionId}/upload-complete", request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<PublishedPackageUpload>(_json, cancellationToken)
               ?? throw new InvalidOperationException("The MISAVEX server returned an empty publication result.");
    }
    /// <summary>
    /// Requests an upload URL for an object of the given Packaging Session.
    /// </summary>
    public async Task<ObjectUploadUrl> CreateObjectUploadUrlAsync(
        Guid sessionId, CreateObjectUploadUrlRequest request, CancellationToken cancellationToken)
    {
        using var response = await SendUploadAsync(
            $"api/v1/local-packaging-sessions/{sessionId}/upload-url", request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<ObjectUploadUrl>(_json, cancellationToken)
               ?? throw new InvalidOperationException("The MISAVEX server returned an empty object upload URL.");
    }
    /// <summary>
    /// Reports never throw. Non-success responses and any exception, including cancellation, only
    /// print a warning to standard error.
    /// </summary>
    public async Task FailAsync(Guid sessionId, FailureRequest request, CancellationToken cancellationToken)
    {
        try
        {
            // The message is normalized before sending, so redaction and length bounding happen
            // even when the caller passes raw subprocess output.
            using var response = await _http.PostAsJsonAsync(
                $"api/v1/local-packaging-sessions/{sessionId}/fail",
                NormalizeFailureRequest(request), _json, cancellationToken);
            if (!response.IsSuccessStatusCode)
                await Console.Error.WriteLineAsync($"Warning: MISAVEX could not record the redacted packaging failure.");
        }
        catch
        {
            // A failure report must not mask the packager's primary exit code.
            await Console.Error.WriteLineAsync($"Warning: MISAVEX could not record the redacted packaging failure.");
        }
    }

    /// <summary>
    /// The server's error text is bounded. Keep the beginning and end of
    /// subprocess output after redacting credential-like material.
    /// </summary>
    internal static FailureRequest NormalizeFailureRequest(FailureRequest request)
    {
        // Redaction runs before trimming and truncation, so secrets cannot survive in the kept
        // head or tail. A message that is empty after redaction is replaced with a generic one.
        string message = SensitiveTextRedactor.Redact(request.ErrorMessage).Trim();
        if (string.IsNullOrWhiteSpace(message)) message = "Local packaging failed.";
        if (message.Length > 2000)
        {
            // The marker is 25 characters, so the tail is 1775. A 5000-character message keeps
            // characters 0–199, the marker and the last 1775, for exactly 2000. A message of 2000
            // or fewer characters is left unchanged.
            const string marker = "\n… diagnostics omitted …\n";
            int tailLength = 1800 - marker.Length;
            message = message[..200] + marker +
                      message[^tailLength..];
        }

        // A with-expression copies the record and changes only the message, so every other failure
        // field passes through as given.
        return request with { ErrorMessage = message };
    }

    private static async Task EnsureSuccessAsync(
        HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode) return;
        // The body is read only on failure, and the extracted message is redacted before it goes
        // into the exception text.
        string body = await response.Content.ReadAsStringAsync(cancellationToken);
        string message = ReadProblemMessage(body);
        throw new InvalidOperationException(
            $"MISAVEX returned HTTP {(int)response.StatusCode}: {SensitiveTextRedactor.Redact(message)}");
    }

    /// <summary>
    /// Prefers "title", then "detail", then the whole body. With
    /// {"title":"Bad","errors":{"a":["x","x"],"b":["y"]}} the result is "Bad: x y". Duplicates and
    /// blank or non-string entries are dropped, and entries whose value is not an array are
    /// skipped.
    /// </summary>
    internal static string ReadProblemMessage(string body)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(body);
            // A JSON null title or detail falls back to the raw body text.
            string message = document.RootElement.TryGetProperty("title", out var title)
                ? title.GetString() ?? body
                : document.RootElement.TryGetProperty("detail", out var detail)
                    ? detail.GetString() ?? body
                    : body;

            if (document.RootElement.TryGetProperty("errors", out JsonElement errors) &&
                errors.ValueKind == JsonValueKind.Object)
            {
                string[] details = errors.EnumerateObject()
                    .SelectMany(property => property.Value.ValueKind == JsonValueKind.Array
                        ? property.Value.EnumerateArray()
                            .Where(item => item.ValueKind == JsonValueKind.String)
                            .Select(item => item.GetString())
                        : Array.Empty<string?>())
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .Distinct(StringComparer.Ordinal)
                    .ToArray()!;
                if (details.Length > 0)
                    message += ": " + string.Join(" ", details);
            }

            return message;
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException)
        {
            // The body may be a reverse-proxy or CDN page, or JSON of another shape; keep its
            // text and let the caller redact credential-like material before display.
            return body;
        }
    }

    /// <summary>Sends an upload-service request through the upload retry
    /// policy. Transient responses are turned into retryable exceptions; all
    /// other responses return to the problem-detail path unchanged.</summary>
    private Task<HttpResponseMessage> SendUploadAsync(
        string route, object? body, CancellationToken token)
        => _uploadRetry.ExecuteAsync(async ct =>
        {
            // The request is built inside the lambda so each attempt gets a fresh message, because
            // HttpClient does not allow the same HttpRequestMessage to be sent twice.
            using var request = new HttpRequestMessage(HttpMethod.Post, route);
            if (body != null)
                request.Content = JsonContent.Create(body, options: _json);

            // Present the local-packaging key on every upload-service request.
            if (_uploadCredentials is { } up)
            {
                request.Headers.Add("X-MISAVEX-Client-Id", up.AccessKey);
                request.Headers.Add("X-MISAVEX-Client-Secret", up.KmsToken);
                request.Headers.Add("X-MISAVEX-Site-Id", up.SiteId.ToString("D"));
            }
            var response = await _http.SendAsync(request, ct);
            // The Retry-After delta is captured before disposing, so the policy can read the
            // server's wait hint after the response is gone.
            if (UploadRetryPolicy.IsTransientStatus(response.StatusCode))
            {
                var exception = new UploadHttpException(response.StatusCode, response.Headers.RetryAfter?.Delta);
                response.Dispose();
                throw exception;
            }
            // Non-transient responses, including non-success ones, go to the caller undisposed;
            // the caller disposes them and passes them to EnsureSuccessAsync.
            return response;
        }, token);

    /// <summary>
    /// Only the instance client is disposed here; the static methods dispose their own per-call
    /// clients.
    /// </summary>
    public void Dispose() => _http.Dispose();

    private string AppendKmsQuery(string route)
    {
        return string.IsNullOrWhiteSpace(_kmsQueryParameters)
            ? route
            : route + "?" + _kmsQueryParameters;
    }
}
