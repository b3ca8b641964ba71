/*
 * Short labels for files named in the output log. The log names a file by its name and its folder,
 * so a message stays readable without the full path running across the line.
 */
namespace MisaVex.Packager.Desktop;

/// <summary>Log labels for source files.</summary>
internal static class FilePathLabels
{
    /// <summary>
    /// "Cannot add movie.mp4 (D:\media)": the file name first, then its folder when it has one.
    /// </summary>
    public static string FileUnavailable(string path)
    {
        var folder = Path.GetDirectoryName(path);
        return string.IsNullOrEmpty(folder)
            ? "Cannot add " + Path.GetFileName(path)
            : $"Cannot add {Path.GetFileName(path)} ({folder})";
    }
}
