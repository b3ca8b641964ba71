/*
 * Bundles one static web folder into a single seekable plaintext stream: a ZIP archive holding
 * every file under the folder by its relative path with forward slashes, in ordinal path order.
 * The folder must have an index.html at its root. Symbolic links are skipped, so nothing outside
 * the folder is bundled. The archive is written to a temporary file that is deleted when the
 * returned stream is disposed, and it must stay within the package plaintext limit.
 */
using System.IO.Compression;

namespace MisaVex.ProtectedContent.Core;

public static class StaticWebBundle
{
    private const string EntryPage = "index.html";

    /// <summary>
    /// Returns the bundle positioned at its start; the caller disposes it.
    /// </summary>
    public static Stream Build(string folder, CancellationToken ct)
    {
        var root = Path.GetFullPath(folder);
        if (!Directory.Exists(root))
            throw new DirectoryNotFoundException("Select an existing static web folder.");
        if (!File.Exists(Path.Combine(root, EntryPage)))
            throw new InvalidDataException("The web folder needs an index.html at its root.");
        var files = Directory.EnumerateFiles(root, "*", new EnumerationOptions
            {
                RecurseSubdirectories = true,
                AttributesToSkip = FileAttributes.ReparsePoint,
                IgnoreInaccessible = false,
            })
            .Select(path => (Path: path, Name: Path.GetRelativePath(root, path).Replace(Path.DirectorySeparatorChar, '/')))
            .OrderBy(file => file.Name, StringComparer.Ordinal)
            .ToList();

        var bundle = new FileStream(Path.Combine(Path.GetTempPath(), "misavex-web-" + Guid.NewGuid().ToString("N") + ".zip"),
            FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 81920, FileOptions.DeleteOnClose);
        try
        {
            using (var archive = new ZipArchive(bundle, ZipArchiveMode.Create, leaveOpen: true))
            {
                foreach (var file in files)
                {
                    ct.ThrowIfCancellationRequested();
                    archive.CreateEntryFromFile(file.Path, file.Name, CompressionLevel.Optimal);
                    CheckSize();
                }
            }
            // Closing the archive wrote its central directory, which counts as well.
            CheckSize();
            bundle.Position = 0;
            return bundle;
        }
        catch
        {
            bundle.Dispose();
            throw;
        }

        void CheckSize()
        {
            if (bundle.Length > PdfPackage.MaximumPlaintextBytes)
                throw new InvalidDataException("The web bundle exceeds the 128 MiB limit.");
        }
    }
}
