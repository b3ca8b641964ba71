/*
 * Browser sign-in against the MISAVEX platform. SignInAsync starts a sign-in on the server named by
 * MISAVEX_PACKAGER_SERVER (else the built-in address), prints the approval address and tries to
 * open it in the browser, then polls until the sign-in is approved, the request expires or the
 * caller cancels (both end in OperationCanceledException). The credentials the platform issues are
 * saved as a profile named after the environment, as the default unless told otherwise.
 * SignOutAsync revokes a browser-issued credential on the platform and removes the profile.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace MisaVex.Packager.Shared;

/// <summary>Browser sign-in and sign-out of MISAVEX Packager profiles.</summary>
public static class PackagerBrowserLogin
{
    private sealed record SignInStarted(Guid SignInId, string PollToken, string VerificationUrl,
        DateTimeOffset ExpiresAt, int IntervalSeconds);

    private sealed record IssuedCredential(string CredentialId, Guid SiteId, string AccessKey, string KmsToken,
        string? DisplayName, string? EnvironmentName, DateTimeOffset? ExpiresAt);

    /// <summary>
    /// Signs in through the browser and saves the issued profile; <paramref name="report"/> receives
    /// the address to open and the progress lines.
    /// </summary>
    public static async Task<PackagerCredentialProfile> SignInAsync(Action<string> report, CancellationToken ct, bool makeDefault = true)
    {
        var server = PackagerCredentialProfileStore.ConfiguredServer();
        using var http = CreateClient(server);
        using var started = await http.PostAsJsonAsync("api/v1/packager-sign-ins",
            new { client = "MISAVEX Packager", machineName = Environment.MachineName }, ct);
        await EnsureSuccessAsync(started, ct);
        var signIn = await started.Content.ReadFromJsonAsync<SignInStarted>(ct)
                     ?? throw new InvalidOperationException("The MISAVEX server returned an empty sign-in.");
        // Only a web address is handed to the browser.
        if (!Uri.TryCreate(signIn.VerificationUrl, UriKind.Absolute, out var page) || page.Scheme is not ("http" or "https"))
            throw new InvalidOperationException("The MISAVEX server returned an invalid sign-in address.");
        report($"Open this address in your browser to sign in: {page.AbsoluteUri}");
        TryOpenBrowser(page.AbsoluteUri);
        report("Waiting for the sign-in to be approved in the browser...");

        using var waiting = CancellationTokenSource.CreateLinkedTokenSource(ct);
        waiting.CancelAfter(signIn.ExpiresAt - DateTimeOffset.UtcNow is var left && left > TimeSpan.Zero ? left : TimeSpan.Zero);
        var interval = TimeSpan.FromSeconds(Math.Clamp(signIn.IntervalSeconds, 1, 30));
        while (true)
        {
            await Task.Delay(interval, waiting.Token);
            using var polled = await http.PostAsJsonAsync($"api/v1/packager-sign-ins/{signIn.SignInId:D}/complete",
                new { pollToken = signIn.PollToken }, waiting.Token);
            // 202 Accepted: not approved yet.
            if (polled.StatusCode == HttpStatusCode.Accepted) continue;
            await EnsureSuccessAsync(polled, ct);
            var issued = await polled.Content.ReadFromJsonAsync<IssuedCredential>(ct)
                         ?? throw new InvalidOperationException("The MISAVEX server returned an empty credential.");
            return PackagerCredentialProfileStore.Save(ProfileName(issued.EnvironmentName), server, issued.SiteId,
                issued.AccessKey, issued.KmsToken, makeDefault, issued.CredentialId, issued.DisplayName,
                issued.EnvironmentName, issued.ExpiresAt);
        }
    }

    /// <summary>
    /// Revokes the profile's browser-issued credential on its server (one already gone there is
    /// accepted), then removes the profile from this computer.
    /// </summary>
    public static async Task SignOutAsync(PackagerCredentialProfile profile, CancellationToken ct = default)
    {
        if (profile.BrowserCredentialId is { } credentialId)
        {
            using var http = CreateClient(profile.Server);
            http.DefaultRequestHeaders.Add("X-MISAVEX-Client-Id", profile.AccessKey);
            http.DefaultRequestHeaders.Add("X-MISAVEX-Client-Secret", PackagerCredentialProfileStore.ReadKmsToken(profile));
            using var response = await http.DeleteAsync(
                $"api/v1/packager-browser-credentials/{Uri.EscapeDataString(credentialId)}", ct);
            if (response.StatusCode is not (HttpStatusCode.NotFound or HttpStatusCode.Gone))
                await EnsureSuccessAsync(response, ct);
        }
        PackagerCredentialProfileStore.Delete(profile.Name);
    }

    /// <summary>
    /// A client for the platform server, with the server as the base address. Request and answer
    /// bodies use the web JSON defaults of System.Net.Http.Json.
    /// </summary>
    internal static HttpClient CreateClient(string server)
    {
        var baseAddress = new Uri(PackagerCredentialProfileStore.CheckServer(server).TrimEnd('/') + "/");
        var http = new HttpClient { BaseAddress = baseAddress, Timeout = TimeSpan.FromSeconds(45) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("MISAVEX-Packager");
        return http;
    }

    /// <summary>Throws with the server's problem title (else detail, else body) on a failed answer.</summary>
    internal static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode) return;
        var body = await response.Content.ReadAsStringAsync(ct);
        var message = body;
        try
        {
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.ValueKind == JsonValueKind.Object)
                message = (document.RootElement.TryGetProperty("title", out var title) ? title.GetString() : null)
                          ?? (document.RootElement.TryGetProperty("detail", out var detail) ? detail.GetString() : null)
                          ?? body;
        }
        catch (JsonException)
        {
        }
        throw new InvalidOperationException($"MISAVEX returned HTTP {(int)response.StatusCode}: {PackagerDiagnosticLog.Summary(message, 320)}");
    }

    /// <summary>A profile name from the environment name: lower-case letters and digits joined by hyphens.</summary>
    private static string ProfileName(string? environmentName)
    {
        var name = new StringBuilder();
        foreach (var c in (environmentName ?? string.Empty).ToLowerInvariant())
        {
            if (char.IsAsciiLetterOrDigit(c)) name.Append(c);
            else if (name.Length > 0 && name[^1] != '-') name.Append('-');
        }
        var text = name.ToString().Trim('-');
        return text.Length == 0 ? "misavex" : text;
    }

    /// <summary>Asks the system to open the address; any failure is ignored (the address was printed).</summary>
    private static void TryOpenBrowser(string url)
    {
        try
        {
            var info = OperatingSystem.IsWindows()
                ? new ProcessStartInfo(url) { UseShellExecute = true }
                : new ProcessStartInfo(OperatingSystem.IsMacOS() ? "open" : "xdg-open") { ArgumentList = { url } };
            Process.Start(info)?.Dispose();
        }
        catch
        {
            // No browser or opener is available; the printed address is enough.
        }
    }
}
