/*
 * Runs the command-line PDF mode. Run accepts only allow-listed argument names and resolves
 * credentials from the profile and server options. It then hands packaging, and optionally upload,
 * to PdfPackagingEngine inside a progress scope and prints the receipt status. Preflight checks
 * the input file, the chosen application and storage connection, and the availability of the
 * content ID and title without packaging anything. It prints the result as JSON.
 */
using System.Text.Json;
using MisaVex.ContentPackager;
using MisaVex.Packager.Shared;
using MisaVex.ProtectedContent.Core;

namespace MisaVex.CliPackager;

public static class PdfPackaging
{
    public const string FileName = "content.drxpdf";
    public const string ReceiptName = "pdf-release.json";

    /// <summary>
    /// Both profile and server are optional, and any missing value is left to
    /// PackagerCredentialProfileStore.Resolve.
    /// </summary>
    public static ResolvedPackagerCredentials Credentials(CliArguments args) => PackagerCredentialProfileStore.Resolve(
        args.Optional("profile"),
        args.Optional("server"));

    public static void ValidateInput(Stream input) => PdfPackagingEngine.ValidateInput(input);
    public static PdfPackagingReceipt ReadReceipt(string folder) => PdfPackagingEngine.ReadReceipt(folder);

    public static async Task<PdfPackagingReceipt> Package(
        ResolvedPackagerCredentials credentials, Guid app, string title, string contentId,
        string inputPath, string outputDirectory, bool upload, CancellationToken ct,
        Guid? connection = null)
    {
        // The progress scope is disposed only when the method ends, after the awaited engine call
        // finishes or throws, so it spans the whole operation.
        using var progress = ContentPackagingProgress.Begin(CliProgress.Phase);
        return await PdfPackagingEngine.Package(
            credentials, app, title, contentId, inputPath, outputDirectory, upload, ct, connection);
    }

    public static async Task<PdfPackagingReceipt> Publish(
        ResolvedPackagerCredentials credentials, string outputDirectory, CancellationToken ct)
    {
        using var progress = ContentPackagingProgress.Begin(CliProgress.Phase);
        return await PdfPackagingEngine.Publish(credentials, outputDirectory, ct);
    }

    public static async Task<int> Run(CliArguments args, CancellationToken ct)
    {
        // Any argument name outside this list, such as a key or media option, rejects the whole
        // command before credentials are resolved.
        var allowed = new HashSet<string>(StringComparer.Ordinal)
        {
            "content-kind", "profile", "server", "application-id", "storage-connection-id", "content-id",
            "content-title", "input-source", "output", "upload", "no-upload", "progress-format",
            "listen-for-cancel", "diagnostic-log",
        };
        if (args.Names.Any(n => !allowed.Contains(n)))
        {
            throw new ArgumentException("PDF mode does not accept media, key or secret parameters.");
        }
        var credentials = Credentials(args);
        var app = Guid.Parse(args.Require("application-id"));
        // Upload defaults to on. no-upload always turns it off, and an upload argument counts only
        // when Flag reads it as set. A malformed application or storage connection ID throws
        // FormatException from Guid.Parse.
        var receipt = await Package(credentials, app, args.Require("content-title"),
            ContentIdentifier.FromName(args.Require("content-id")), args.Require("input-source"),
            args.Require("output"), !args.Flag("no-upload") && (!args.Has("upload") || args.Flag("upload")), ct,
            args.Optional("storage-connection-id") is { } connection ? Guid.Parse(connection) : null);
        Console.WriteLine($"PDF {receipt.Status}; release {receipt.ReleaseId:D}.");
        return 0;
    }

    public static async Task<int> Preflight(CliArguments args, CancellationToken ct)
    {
        // The input file is opened and validated before any network call, and it stays open until
        // the method returns.
        using var input = File.OpenRead(args.Require("input-source"));
        ValidateInput(input);
        var credentials = Credentials(args);
        using var api = new PdfPackagingApiClient(credentials);
        var options = await api.Options(ct, includeWeb: false, includeProfiles: true);
        var app = Guid.Parse(args.Require("application-id"));
        if (!options.Applications.Any(a => a.Id == app))
        {
            throw new InvalidOperationException("The PDF application is unavailable in this environment.");
        }
        // A null StorageConnections list makes the ?. expression null, which is not true, so a
        // requested connection is then reported as unavailable.
        if (args.Optional("storage-connection-id") is { } storage &&
            options.StorageConnections?.Any(s => s.Id == Guid.Parse(storage)) != true)
        {
            throw new InvalidOperationException("The PDF cloud storage connection is unavailable in this environment.");
        }
        var availability = await PackagingApiClient.CheckContentAvailabilityAsync(
            credentials, ContentIdentifier.FromName(args.Require("content-id")), args.Require("content-title"), ct);
        // The web serializer defaults produce camelCase names such as contentIdAvailable.
        // durationSeconds and shortInput are fixed values for PDFs.
        Console.WriteLine(JsonSerializer.Serialize(new
        {
            availability.ContentIdAvailable,
            availability.TitleAvailable,
            mediaType = "pdf",
            durationSeconds = 0,
            shortInput = false,
            options.PublicationAvailable,
        }, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        return 0;
    }
}
