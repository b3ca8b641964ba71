/*
 * Tests of the PDF and Web Content Packager run from its start against the platform stand-in:
 * options, packaging a PDF locally and publishing it later, packaging and uploading a web folder,
 * a test bootstrap, the engine's refusals, and the protected file format and content IDs the jobs
 * rest on.
 */
using System.Text;
using System.Text.Json;
using MisaVex.ProtectedContent.Core;

namespace MisaVexPackager.Tests;

/// <summary>
/// All tests in the "platform" xUnit collection share one PlatformServer fixture, and xUnit runs
/// tests of one collection one after another. Each command runs from the Content Packager's start
/// with that server's address and keys.
/// </summary>
[Collection("platform")]
public sealed class ContentPackagerTests(PlatformServer server)
{
    /// <summary>
    /// Passes the four MISAVEX_PACKAGER_* variables from PdfFixtures.Environment, so each command
    /// resolves its credentials from the environment instead of from a saved profile.
    /// </summary>
    private ProgramResult Run(params string[] args) => Programs.ContentPackager(args, PdfFixtures.Environment(server));

    /// <summary>
    /// Reads the "options" JSON and returns the id of the first "view-only" application, the id of
    /// the first "web-view-only" application and the first license profile bound to that web
    /// application. First throws if the server offers none of them, which fails the calling test.
    /// </summary>
    private (string Document, string Web, string WebProfile) Applications()
    {
        var result = Run("options");
        Assert.True(result.ExitCode == 0, result.Error);
        var options = JsonDocument.Parse(result.Output).RootElement;
        // Matches on policyMode rather than on a fixed id, so the tests follow whatever ids the
        // server hands out.
        string App(string mode) => options.GetProperty("applications").EnumerateArray()
            .First(a => a.GetProperty("policyMode").GetString() == mode).GetProperty("id").GetString()!;
        var web = App("web-view-only");
        var profile = options.GetProperty("licenseProfiles").EnumerateArray()
            .First(p => p.GetProperty("applicationId").GetString() == web).GetProperty("id").GetString()!;
        return (App("view-only"), web, profile);
    }

    /// <summary>
    /// A command may print other lines before its JSON receipt, so only the last line of the
    /// trimmed output is parsed. The exit code is checked first so that a failure reports stderr
    /// instead of a JSON parse error.
    /// </summary>
    private static JsonElement LastJson(ProgramResult result)
    {
        Assert.True(result.ExitCode == 0, result.Error);
        return JsonDocument.Parse(result.Output.Trim().Split('\n')[^1]).RootElement;
    }

    /// <summary>
    /// With --no-upload the package command only encrypts, and its receipt says "encrypted". A
    /// later publish of the same output folder sends it and records the result in pdf-release.json.
    /// </summary>
    [Fact]
    public void PdfIsEncryptedLocallyThenPublished()
    {
        var folder = Paths.NewFolder();
        var output = Path.Combine(folder, "out");
        var receipt = LastJson(Run("package", "--input", PdfFixtures.Write(folder), "--output", output,
            "--application-id", Applications().Document, "--title", "Annual report", "--content-id", "report-2024", "--no-upload"));
        Assert.Equal("encrypted", receipt.GetProperty("status").GetString());
        // The receipt's ciphertextBytes must equal the size of content.drxpdf on disk.
        Assert.Equal(new FileInfo(Path.Combine(output, "content.drxpdf")).Length, receipt.GetProperty("ciphertextBytes").GetInt64());

        var published = LastJson(Run("publish", "--input", output));
        Assert.Equal("published", published.GetProperty("status").GetString());
        Assert.Contains("published", File.ReadAllText(Path.Combine(output, "pdf-release.json")));
    }

    /// <summary>
    /// The folder holds only index.html, which StaticWebBundle requires at the root. Without
    /// --no-upload one package call both encrypts and publishes. The content ID here is non-ASCII.
    /// </summary>
    [Fact]
    public void WebFolderIsPackagedWithLicenseProfileAndUploaded()
    {
        var folder = Paths.NewFolder();
        var site = Directory.CreateDirectory(Path.Combine(folder, "site")).FullName;
        File.WriteAllText(Path.Combine(site, "index.html"), "<html><body>Hello</body></html>");
        var (_, web, profile) = Applications();
        var receipt = LastJson(Run("package", "--content-kind", "web", "--input", site, "--output", Path.Combine(folder, "out"),
            "--application-id", web, "--license-profile-id", profile, "--title", "Site", "--content-id", "Guía rápida"));
        Assert.Equal("published", receipt.GetProperty("status").GetString());
        Assert.Equal("web", receipt.GetProperty("contentKind").GetString());
        Assert.True(File.Exists(Path.Combine(folder, "out", "content.drxweb")));
    }

    /// <summary>
    /// Only a published release can be bootstrapped, so the package call leaves out --no-upload and
    /// takes the releaseId from its receipt.
    /// </summary>
    [Fact]
    public void BootstrapIsCreatedForAPublishedRelease()
    {
        var folder = Paths.NewFolder();
        var app = Applications().Document;
        var receipt = LastJson(Run("package", "--input", PdfFixtures.Write(folder), "--output", Path.Combine(folder, "out"),
            "--application-id", app, "--title", "Handbook", "--content-id", "handbook"));
        var bootstrap = Path.Combine(folder, "bootstrap.json");
        // The device key is a fresh RSA public key. The session file must carry a non-empty
        // sessionToken and a safePolicy that asks for a visible watermark.
        var result = Run("bootstrap", "--application-id", app, "--release-id", receipt.GetProperty("releaseId").GetString()!,
            "--device-public-key", PdfFixtures.PublicKey(folder), "--output", bootstrap);
        Assert.True(result.ExitCode == 0, result.Error);
        var session = JsonDocument.Parse(File.ReadAllText(bootstrap)).RootElement;
        Assert.False(string.IsNullOrEmpty(session.GetProperty("sessionToken").GetString()));
        Assert.True(session.GetProperty("safePolicy").GetProperty("visibleWatermark").GetBoolean());
    }

    [Fact]
    public void EngineRefusesBadInputsAndChangedOutput()
    {
        var folder = Paths.NewFolder();
        var pdf = PdfFixtures.Write(folder);
        var (document, web, profile) = Applications();
        // A refusal must end with a non-zero exit code and must name its reason in stderr.
        void Refused(string message, params string[] args)
        {
            var result = Run(args);
            Assert.NotEqual(0, result.ExitCode);
            Assert.Contains(message, result.Error);
        }
        var occupied = Directory.CreateDirectory(Path.Combine(folder, "occupied")).FullName;
        File.WriteAllText(Path.Combine(occupied, "keep.txt"), "x");
        // An output folder that already holds a file is refused.
        Refused("Output folder must be empty", "package", "--input", pdf, "--output", occupied,
            "--application-id", document, "--title", "t", "--content-id", "c", "--no-upload");
        // The output folder lies inside the web input folder, so it is refused. The folder also
        // lacks index.html, yet the output-location message is the one reported.
        Refused("outside the web source folder", "package", "--content-kind", "web", "--input", occupied,
            "--output", Path.Combine(occupied, "out"), "--application-id", web, "--license-profile-id", profile, "--title", "t", "--content-id", "c");
        // keep.txt holds only "x", so the PDF check rejects it even though the other arguments are
        // valid.
        Refused("not a PDF", "package", "--input", Path.Combine(occupied, "keep.txt"), "--output", Path.Combine(folder, "a"),
            "--application-id", document, "--title", "t", "--content-id", "c", "--no-upload");
        // A random GUID matches none of the applications from "options".
        Refused("Choose an application", "package", "--input", pdf, "--output", Path.Combine(folder, "b"),
            "--application-id", Guid.NewGuid().ToString(), "--title", "t", "--content-id", "c", "--no-upload");

        var output = Path.Combine(folder, "c");
        LastJson(Run("package", "--input", pdf, "--output", output, "--application-id", document, "--title", "t", "--content-id", "c", "--no-upload"));
        var file = File.ReadAllBytes(Path.Combine(output, "content.drxpdf"));
        // Flips the lowest bit of the last byte after a clean package. Publish must notice that
        // the file no longer matches what package produced.
        file[^1] ^= 1;
        File.WriteAllBytes(Path.Combine(output, "content.drxpdf"), file);
        Refused("Encrypted output changed", "publish", "--input", output);
    }

    [Fact]
    public void InformationCommandsPrintAndBadCommandLinesFail()
    {
        // None of these calls passes an environment, so the information commands need no
        // credentials.
        Assert.Contains("PDF and Web Content Packager 0.1.0-preview.4", Programs.ContentPackager(["version"]).Output);
        Assert.Contains("publish --profile NAME", Programs.ContentPackager(["help"]).Output);
        Assert.Contains("\"encryptedWeb\":true", Programs.ContentPackager(["capabilities"]).Output);
        var unknown = Programs.ContentPackager(["frobnicate"]);
        Assert.True(unknown.ExitCode != 0 && unknown.Error.Contains("Unknown content Packager command"));
        // The parser rejects an option with no value before running the command, even for
        // "version", which takes no options.
        var malformed = Programs.ContentPackager(["version", "--title"]);
        Assert.True(malformed.ExitCode != 0 && malformed.Error.Contains("Missing --title value"));
    }

    [Fact]
    public void PackageIdentityReadsWithoutKeyAndAnyChangedByteFailsValidation()
    {
        // Thirty-two random bytes serve as the package key, and 70,000 zero bytes serve as the
        // plaintext.
        var key = new byte[32];
        Random.Shared.NextBytes(key);
        var identity = new PdfPackageIdentity(Guid.NewGuid(), Guid.NewGuid(), 70_000);
        var plain = new byte[identity.PlaintextBytes];
        using var cipher = new MemoryStream();
        PdfPackage.Encrypt(new MemoryStream(plain), cipher, key, identity.ContentId, identity.ReleaseId, default);
        var bytes = cipher.ToArray();
        // 64 + 70,000 + 32 = 70,096. A 64-byte clear header plus 16 bytes for each of the two
        // chunks that 70,000 bytes need.
        Assert.Equal(64 + 70_000 + 2 * 16, bytes.Length);
        // 134,217,728 + 64 + 2,048 × 16 = 134,250,560. This fits the same 16 bytes per 65,536-byte
        // chunk at the 128 MiB plaintext limit.
        Assert.Equal(134_250_560, PdfPackage.CiphertextLength(128L * 1024 * 1024));
        // ReadIdentity needs no key. Its record must equal the one used to encrypt.
        Assert.Equal(identity, PdfPackage.ReadIdentity(new MemoryStream(bytes)));
        // Reading the same bytes as a StaticWeb package must fail, because each kind has its own
        // signature.
        Assert.Throws<InvalidDataException>(() => PdfPackage.ReadIdentity(new MemoryStream(bytes), ProtectedPackageKind.StaticWeb));
        PdfPackage.Validate(new MemoryStream(bytes), key, identity);
        // The flipped offsets cover the header (5 to 63), the first byte after it (64), one byte
        // further in (65,600) and the last byte. Validate must reject each one.
        foreach (var index in new[] { 5, 20, 45, 56, 63, 64, 65_600, bytes.Length - 1 })
        {
            var changed = (byte[])bytes.Clone();
            changed[index] ^= 0x40;
            Assert.Throws<InvalidDataException>(() => PdfPackage.Validate(new MemoryStream(changed), key, identity));
        }
        // One extra trailing byte also fails validation, so the length is checked exactly.
        Assert.Throws<InvalidDataException>(() => PdfPackage.Validate(new MemoryStream([.. bytes, 0]), key, identity));
    }

    [Fact]
    public void ContentIdsAreStableAsciiAndKeepDistinctNamesApart()
    {
        // Leading and trailing spaces are trimmed and the inner space becomes a hyphen, while the
        // underscore and dots are kept.
        Assert.Equal("Annual-report_2024.v2", ContentIdentifier.FromName("  Annual report_2024.v2 "));
        var chinese = ContentIdentifier.FromName("年度报告");
        // A name with no Latin letters becomes 12 lowercase hex characters. The same name gives
        // the same ID and a different name gives a different one.
        Assert.Matches("^[a-f0-9]{12}$", chinese);
        Assert.Equal(chinese, ContentIdentifier.FromName("年度报告"));
        Assert.NotEqual(chinese, ContentIdentifier.FromName("季度报告"));
        Assert.StartsWith("resume-", ContentIdentifier.FromName("résumé"));
        // Accents are dropped and composed and decomposed spellings give one ID. "résumé" thus
        // starts with "resume-", with more characters after the hyphen.
        Assert.Equal(ContentIdentifier.FromName("re\u0301sume\u0301"), ContentIdentifier.FromName("résumé"));
        // 500 'é' characters take 1,000 UTF-8 bytes, and the resulting ID is held to at most 200
        // bytes.
        Assert.True(Encoding.UTF8.GetByteCount(ContentIdentifier.FromName(new string('é', 500))) <= 200);
    }
}

/// <summary>Inputs the PDF tests make at test time and the environment that points the programs at the stand-in.</summary>
internal static class PdfFixtures
{
    /// <summary>
    /// Points the programs at the test server with its Site ID, Access Key and KMS Token.
    /// </summary>
    public static Dictionary<string, string?> Environment(PlatformServer server) => new()
    {
        ["MISAVEX_PACKAGER_SERVER"] = server.Url,
        ["MISAVEX_PACKAGER_SITE_ID"] = PlatformServer.SiteId.ToString(),
        ["MISAVEX_PACKAGER_ACCESS_KEY"] = PlatformServer.AccessKey,
        ["MISAVEX_PACKAGER_KMS_TOKEN"] = PlatformServer.KmsToken,
    };

    /// <summary>A minimal valid one-page PDF with a correct cross-reference table.</summary>
    public static string Write(string folder, string name = "document.pdf")
    {
        // Three objects, numbered 1 to 3 by their position: the catalog, the page tree and one 200
        // × 200 page.
        var objects = new[]
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 200] >>",
        };
        // All of the text is ASCII, so StringBuilder.Length equals the byte offset in the written
        // file.
        var text = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var index = 0; index < objects.Length; index++)
        {
            // Records each object's offset before it is appended. The first object starts at 9,
            // just after "%PDF-1.4\n".
            offsets.Add(text.Length);
            text.Append($"{index + 1} 0 obj\n{objects[index]}\nendobj\n");
        }
        // startxref must point at the "xref" keyword, so its offset is taken before the table is
        // written.
        var xref = text.Length;
        // Entry 0 is the free-list head with generation 65535. Each entry is 20 bytes: a 10-digit
        // offset, a 5-digit generation, a type letter and a two-character end.
        text.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets) text.Append($"{offset:D10} 00000 n \n");
        text.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        var path = Path.Combine(folder, name);
        File.WriteAllText(path, text.ToString(), Encoding.ASCII);
        return path;
    }

    public static string PublicKey(string folder)
    {
        // A new 2048-bit key is made on each call, and only its public half is written, as
        // SubjectPublicKeyInfo PEM.
        using var rsa = System.Security.Cryptography.RSA.Create(2048);
        var path = Path.Combine(folder, "device.pub.pem");
        File.WriteAllText(path, rsa.ExportSubjectPublicKeyInfoPem());
        return path;
    }
}
