/*
 * Tests of the CLI's PDF mode run from its start against the platform stand-in: pdf-options,
 * package --content-kind pdf with and without upload, pdf-publish, pdf-bootstrap and
 * preflight --content-kind pdf.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MisaVexPackager.Tests;

/// <summary>
/// Drives the CLI's PDF commands as child processes against the shared platform server fixture,
/// with the environment that PdfFixtures builds from it. Most tests first read pdf-options to take
/// the first application id, then package a generated PDF into a fresh folder and run the next
/// step: pdf-publish on the out folder, or pdf-bootstrap with the release id parsed from the
/// package output. The preflight test checks one real PDF and one text file. Results are judged by
/// exit code, console text and JSON written to disk.
/// </summary>
[Collection("platform")]
public sealed class PdfCliTests(PlatformServer server)
{
    private ProgramResult Run(params string[] args) => Programs.Cli(args, PdfFixtures.Environment(server));

    /// <summary>
    /// Fails with the captured stdout and stderr as the message when the exit code is not zero, so
    /// a broken step shows why; otherwise it hands the result on for chaining.
    /// </summary>
    private static ProgramResult Succeeded(ProgramResult result)
    {
        Assert.True(result.ExitCode == 0, result.Output + result.Error);
        return result;
    }

    private string Application()
    {
        // An empty applications array makes the index throw, which fails the calling test before
        // any packaging starts.
        var options = JsonDocument.Parse(Succeeded(Run("pdf-options")).Output).RootElement;
        return options.GetProperty("applications")[0].GetProperty("id").GetString()!;
    }

    /// <summary>
    /// The input file comes from PdfFixtures.Write in folder, the title is derived from the id
    /// (cli-local gives "Title cli-local"), output goes to folder/out, and extra arguments are
    /// appended last.
    /// </summary>
    private string[] Package(string folder, string app, string contentId, params string[] extra) =>
    [
        "package", "--content-kind", "pdf", "--application-id", app, "--input_source", PdfFixtures.Write(folder),
        "--content_id", contentId, "--content_title", "Title " + contentId, "-o", Path.Combine(folder, "out"), .. extra,
    ];

    [Fact]
    public void PdfOptionsListDocumentApplicationsOnly()
    {
        var options = JsonDocument.Parse(Succeeded(Run("pdf-options")).Output).RootElement;
        Assert.True(options.GetProperty("publicationAvailable").GetBoolean());
        Assert.All(options.GetProperty("applications").EnumerateArray(),
            a => Assert.Equal("view-only", a.GetProperty("policyMode").GetString()));
        Assert.NotEmpty(options.GetProperty("storageConnections").EnumerateArray());
    }

    [Fact]
    public void PackageWithoutUploadThenPdfPublish()
    {
        var folder = Paths.NewFolder();
        // With --no-upload the package step only encrypts and leaves the release in out, which
        // pdf-publish then reads.
        Assert.Contains("PDF encrypted; release", Succeeded(Run(Package(folder, Application(), "cli-local", "--no-upload"))).Output);
        Assert.Contains("PDF published; release", Succeeded(Run("pdf-publish", "--input", Path.Combine(folder, "out"))).Output);
        Assert.Contains("\"published\"", File.ReadAllText(Path.Combine(folder, "out", "pdf-release.json")));
    }

    [Fact]
    public void PackageWithUploadThenPdfBootstrap()
    {
        var folder = Paths.NewFolder();
        var app = Application();
        var output = Succeeded(Run(Package(folder, app, "cli-uploaded"))).Output;
        // The release id is the 36-character hex-and-hyphen group after the published message; no
        // match yields an empty string, which the next assert rejects.
        var release = Regex.Match(output, "PDF published; release ([0-9a-f-]{36})").Groups[1].Value;
        Assert.NotEmpty(release);
        var bootstrap = Path.Combine(folder, "bootstrap.json");
        Succeeded(Run("pdf-bootstrap", "--application-id", app, "--release-id", release,
            "--device-public-key", PdfFixtures.PublicKey(folder), "--output", bootstrap));
        Assert.True(JsonDocument.Parse(File.ReadAllText(bootstrap)).RootElement.TryGetProperty("sessionToken", out _));
    }

    [Fact]
    public void PreflightChecksPdfApplicationAndAvailability()
    {
        var folder = Paths.NewFolder();
        var app = Application();
        var result = JsonDocument.Parse(Succeeded(Run("preflight", "--content-kind", "pdf", "--application-id", app,
            "--input_source", PdfFixtures.Write(folder), "--content_id", "preflight-new", "--content_title", "Preflight new")).Output).RootElement;
        Assert.Equal("pdf", result.GetProperty("mediaType").GetString());
        Assert.True(result.GetProperty("contentIdAvailable").GetBoolean());

        var notPdf = Path.Combine(folder, "notes.txt");
        File.WriteAllText(notPdf, "plain text, not a document");
        // Run is called directly because Succeeded would fail the test on the expected non-zero
        // exit.
        var refused = Run("preflight", "--content-kind", "pdf", "--application-id", app, "--input_source", notPdf,
            "--content_id", "x", "--content_title", "x");
        Assert.NotEqual(0, refused.ExitCode);
        Assert.Contains("not a PDF", refused.Error);
    }
}
