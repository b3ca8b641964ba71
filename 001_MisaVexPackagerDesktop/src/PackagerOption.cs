/*
 * Declares the main window's code-behind shell next to two small helpers. One is an option record
 * that displays as its label. The other is a string extension that reports whether a path holds
 * any non-blank text.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using MisaVex.Packager.Presentation;
using MisaVex.Packager.Shared;

namespace MisaVex.Packager.Desktop;

public sealed partial class MainWindow : Window
{
}

internal sealed record PackagerOption(string Value, string Label)
{
    public override string ToString() => Label;
}

internal static class StorageItemExtensions
{
    /// <summary>
    /// A null value becomes an empty path, so callers always get a non-null string. Whitespace-only
    /// text still returns false.
    /// </summary>
    public static bool HasValue(this string? value, out string path)
    {
        path = value ?? string.Empty;
        return !string.IsNullOrWhiteSpace(path);
    }
}
