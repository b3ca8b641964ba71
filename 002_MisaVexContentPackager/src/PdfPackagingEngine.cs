/*
 * Turns a document or a static web folder into an encrypted release in an empty output folder, and
 * can upload it. Package checks the inputs and the server options, then locks the folder. It
 * provisions a release against a fresh RSA public key and decrypts the returned release key. It
 * encrypts into a staging file, validates and hashes that file, renames it into place and writes a
 * receipt. Publish, run then or later, uploads only if the file still matches the receipt, and
 * marks the receipt published once the server echoes the same values.
 */
using System.Security.Cryptography;
using System.Text.Json;
using MisaVex.Packager.Shared;
using MisaVex.ProtectedContent.Core;

namespace MisaVex.ContentPackager;

public static class PdfPackagingEngine
{
    public const string FileName = "content.drxpdf";
    public const string ReceiptName = "pdf-release.json";
    public const string WebFileName = "content.drxweb";
    public const string WebReceiptName = "web-release.json";

    public static async Task<PdfPackagingReceipt> Package(ResolvedPackagerCredentials credentials, Guid app, string title,
        string contentId, string inputPath, string outputDirectory, bool upload, CancellationToken ct, Guid? connection = null, Guid? profile = null,
        ProtectedPackageKind kind = ProtectedPackageKind.Document)
    {
        var web = kind == ProtectedPackageKind.StaticWeb;
        var label = web ? "web bundle" : "PDF";
        // Uses the full path so the relative-path check and the lock-file comparison below work on
        // the same form.
        outputDirectory = Path.GetFullPath(outputDirectory);
        ContentPackagingProgress.Phase("analyzing", 2, $"Checking {label} input and environment application.");
        if (string.IsNullOrWhiteSpace(title) || title.Length > 300 || string.IsNullOrWhiteSpace(contentId) ||
            contentId.Length > 200 || app == Guid.Empty)
            throw new ArgumentException("Supply a title, Content ID and application ID.");
        if (web)
        {
            // The output must be neither the source folder nor inside it. Source C:\site with
            // output C:\site\out gives 'out' and is rejected. Output C:\pkg gives '..\pkg', and an
            // output on another drive gives a rooted path; both are accepted.
            var source = Path.TrimEndingDirectorySeparator(Path.GetFullPath(inputPath));
            var destination = Path.TrimEndingDirectorySeparator(Path.GetFullPath(outputDirectory));
            var relative = Path.GetRelativePath(source, destination);
            if (relative == "." || !(Path.IsPathRooted(relative) || relative == ".." ||
                relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)))
                throw new ArgumentException("Choose an output folder outside the web source folder.");
            if (profile is null || profile == Guid.Empty) throw new ArgumentException("Select a document license profile for the bundle.");
        }
        // Checked before any network call, so an occupied folder fails before a release exists.
        if (Directory.Exists(outputDirectory) && Directory.EnumerateFileSystemEntries(outputDirectory).Any())
            throw new InvalidOperationException("Output folder must be empty. Use publish to retry existing encrypted output.");
        await using var input = web ? StaticWebBundle.Build(inputPath, ct) : File.OpenRead(inputPath);
        if (!web) ValidateInput(input);
        using var api = new PdfPackagingApiClient(credentials);
        // Profiles are requested only when a web bundle or a profile is involved. Otherwise
        // LicenseProfiles may be missing, and the '!= true' test treats a missing list as no
        // match.
        var options = await api.Options(ct, includeWeb: web, includeProfiles: web || profile is not null);
        if (web && !options.WebPackagingAvailable)
            throw new InvalidOperationException("Encrypted web packaging is disabled on this server. Select an enabled development environment.");
        if (!options.Applications.Any(a => a.Id == app))
            throw new InvalidOperationException("Choose an application in this environment.");
        if (profile is { } selectedProfile && options.LicenseProfiles?.Any(p => p.Id == selectedProfile && p.ApplicationId == app) != true)
            throw new InvalidOperationException("Choose a document license profile belonging to this application. The server must support document profiles.");
        if (connection is { } selected && options.StorageConnections?.Any(s => s.Id == selected) != true)
            throw new InvalidOperationException("Choose a verified PDF storage connection in this environment.");
        // All server-side checks come before Provision, so a refusal here creates no release.
        if (upload && !options.PublicationAvailable)
            throw new InvalidOperationException("Private PDF publication is unavailable; no release was created.");
        Directory.CreateDirectory(outputDirectory);
        var target = Path.Combine(outputDirectory, web ? WebFileName : FileName);
        var stage = Path.Combine(outputDirectory, "." + Guid.NewGuid().ToString("N") + ".partial");
        var lockPath = Path.Combine(outputDirectory, ".packaging-in-progress");
        // CreateNew fails if the lock already exists, so two runs cannot write to one folder.
        // DeleteOnClose removes the lock when it is disposed at the end of this method, after any
        // upload.
        await using var outputLock = new FileStream(lockPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
        // Repeated once the lock is held, ignoring only the lock file, because entries may have
        // appeared since the first check.
        if (Directory.EnumerateFileSystemEntries(outputDirectory).Any(path => path != lockPath))
            throw new InvalidOperationException("Output folder must be empty.");
        // A new key pair for each run; only the public half is sent, and the private half decrypts
        // the returned release key with OAEP and SHA-256.
        using var device = RSA.Create(3072);
        var material = await api.Provision(app, title, contentId, device.ExportSubjectPublicKeyInfoPem(), ct, profile, web);
        var key = device.Decrypt(Convert.FromBase64String(material.EncryptedKeyBase64), RSAEncryptionPadding.OaepSHA256);
        try
        {
            await using var output = new FileStream(stage, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
            ContentPackagingProgress.Phase("encrypting", 35, $"Encrypting the {label} with a fresh release key.");
            PdfPackage.Encrypt(input, output, key, material.ContentId, material.ReleaseId, ct, kind);
            output.Flush(true);
            ContentPackagingProgress.Phase("verifying", 65, $"Authenticating the encrypted {label}.");
            output.Position = 0;
            // Rereads the staged file from the start and checks it against the server's content
            // and release IDs plus the plaintext length.
            PdfPackage.Validate(output, key, new PdfPackageIdentity(material.ContentId, material.ReleaseId, input.Length), kind);
            output.Position = 0;
            // Records the lowercase hex SHA-256 of the whole ciphertext, which Publish recomputes
            // and compares. The kind is 'web' or null, and the content ID is stored only for
            // documents.
            var receipt = new PdfPackagingReceipt(1, credentials.SiteId, app,
                material.ContentId, material.ReleaseId, input.Length, output.Length,
                Convert.ToHexString(await SHA256.HashDataAsync(output, ct)).ToLowerInvariant(), "encrypted", connection, profile,
                web ? "web" : null, web ? null : contentId);
            await output.DisposeAsync();
            File.Move(stage, target);
            // A target without a receipt could not be published, so the target is deleted if the
            // receipt cannot be written.
            try { SaveReceipt(outputDirectory, receipt); }
            catch { File.Delete(target); throw; }
        }
        finally { CryptographicOperations.ZeroMemory(key); if (File.Exists(stage)) File.Delete(stage); }
        ct.ThrowIfCancellationRequested();
        if (upload) return await Publish(credentials, outputDirectory, ct);
        ContentPackagingProgress.Phase("verifying", 100, label + " encrypted locally. License acquisition requires server file verification.");
        // Rereads the saved receipt, which also confirms that it parses and has the expected kind.
        return ReadReceipt(outputDirectory, web);
    }

    public static PdfPackagingReceipt ReadReceipt(string outputDirectory, bool web = false)
    {
        var receiptPath = Path.Combine(outputDirectory, web ? WebReceiptName : ReceiptName);
        // Caps the receipt at 8 KiB before reading it; FileInfo.Length throws if the file is
        // absent.
        if (new FileInfo(receiptPath).Length > 8 * 1024) throw new InvalidDataException("Content receipt exceeds limits.");
        var receipt = JsonSerializer.Deserialize<PdfPackagingReceipt>(File.ReadAllText(receiptPath), ContentLicenses.Json)
                      ?? throw new InvalidDataException("Missing content receipt.");
        // Web receipts must say 'web' and document receipts must have no kind, so neither can be
        // read as the other.
        if (receipt.ContentKind != (web ? "web" : null)) throw new InvalidDataException("Content receipt type mismatch.");
        return receipt;
    }

    public static async Task<PdfPackagingReceipt> Publish(ResolvedPackagerCredentials credentials, string outputDirectory, CancellationToken ct)
    {
        var web = File.Exists(Path.Combine(outputDirectory, WebReceiptName));
        if (web && File.Exists(Path.Combine(outputDirectory, ReceiptName)))
            throw new InvalidDataException("Select a folder with exactly one release receipt.");
        var receipt = ReadReceipt(outputDirectory, web);
        // Accepts 'published' as well as 'encrypted', so a folder that was already published can
        // be uploaded again.
        if (receipt.Version != 1 || receipt.SiteId != credentials.SiteId ||
            receipt.ApplicationId == Guid.Empty || receipt.CiphertextBytes > 134250560L ||
            receipt.Status is not ("encrypted" or "published"))
            throw new InvalidDataException("PDF receipt scope/version mismatch.");
        await using var file = new FileStream(Path.Combine(outputDirectory, web ? WebFileName : FileName), FileMode.Open, FileAccess.Read, FileShare.Read);
        var local = PdfPackage.ReadIdentity(file, web ? ProtectedPackageKind.StaticWeb : ProtectedPackageKind.Document);
        file.Position = 0;
        // The identity read from the file, its length and a fresh hash must all match the receipt.
        // Any change to the ciphertext after packaging stops the upload.
        if (local != new PdfPackageIdentity(receipt.ContentId, receipt.ReleaseId, receipt.PlaintextBytes) ||
            file.Length != receipt.CiphertextBytes ||
            Convert.ToHexString(await SHA256.HashDataAsync(file, ct)).ToLowerInvariant() != receipt.CiphertextSha256)
            throw new InvalidDataException("Encrypted output changed. Publication retry must use the original file.");
        // Rewound because hashing left the stream at its end and the upload reads from the current
        // position.
        file.Position = 0;
        ContentPackagingProgress.Phase("uploading", 75, "Uploading encrypted content for independent server verification.");
        using var api = new PdfPackagingApiClient(credentials);
        var verified = await api.Publish(receipt.ReleaseId, file, receipt.CiphertextSha256, ct, receipt.StorageConnectionId);
        // The server's verified values must equal the ones the receipt already holds.
        if (verified != new VerifiedPdfFile(receipt.ContentId, receipt.ReleaseId, receipt.PlaintextBytes, receipt.CiphertextBytes, receipt.CiphertextSha256))
            throw new InvalidDataException("PDF publication receipt does not match the encrypted output.");
        receipt = receipt with { Status = "published", ContentUrl = web ? null : api.PublishedContentUrl?.AbsoluteUri };
        SaveReceipt(outputDirectory, receipt);
        ContentPackagingProgress.Phase("uploading", 100, $"Release {receipt.ReleaseId:D} published after stored-file authentication.");
        return receipt;
    }

    /// <summary>
    /// Refuses, before any network call, an input that is empty, larger than a package may hold, or
    /// not a PDF: it must begin with the %PDF- header and carry the %%EOF marker in its last 1 KiB.
    /// The stream is left at the position it had.
    /// </summary>
    public static void ValidateInput(Stream input)
    {
        var start = input.Position;
        var length = input.Length - start;
        if (length > PdfPackage.MaximumPlaintextBytes)
            throw new InvalidDataException("PDF exceeds the 128 MiB limit.");
        var head = new byte[5];
        var tail = new byte[(int)Math.Min(1024, Math.Max(0, length))];
        try
        {
            if (length < head.Length || input.ReadAtLeast(head, head.Length, false) < head.Length ||
                !head.AsSpan().SequenceEqual("%PDF-"u8))
                throw new InvalidDataException("Select a PDF document; the input is not a PDF.");
            input.Position = start + length - tail.Length;
            input.ReadExactly(tail);
            if (tail.AsSpan().IndexOf("%%EOF"u8) < 0)
                throw new InvalidDataException("Select a complete PDF document; the input has no end-of-file marker.");
        }
        finally { input.Position = start; }
    }

    private static void SaveReceipt(string folder, PdfPackagingReceipt receipt)
    {
        var name = receipt.ContentKind == "web" ? WebReceiptName : ReceiptName;
        // Writes to a uniquely named temporary file and then replaces the receipt with one move,
        // so a failed write leaves the previous receipt in place. The finally removes the
        // temporary file if the move did not happen.
        var temporary = Path.Combine(folder, name + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try { File.WriteAllText(temporary, JsonSerializer.Serialize(receipt, ContentLicenses.Json)); File.Move(temporary, Path.Combine(folder, name), overwrite: true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
