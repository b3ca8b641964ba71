/*
 * A small progress window: a progress bar and its text, both bound to this window's own Progress
 * and ProgressText properties.
 */
using Avalonia;
using Avalonia.Controls;

namespace MisaVex.Packager.Desktop;

/// <summary>Compact window showing one packaging progress value and its label.</summary>
public sealed partial class PackagingProgressWindow : Window
{
    public static readonly StyledProperty<double> ProgressProperty =
        AvaloniaProperty.Register<PackagingProgressWindow, double>(nameof(Progress));

    public static readonly StyledProperty<string> ProgressTextProperty =
        AvaloniaProperty.Register<PackagingProgressWindow, string>(nameof(ProgressText), string.Empty);

    public PackagingProgressWindow()
    {
        InitializeComponent();
        DataContext = this;
    }

    /// <summary>Percent, 0 to 100.</summary>
    public double Progress
    {
        get => GetValue(ProgressProperty);
        set => SetValue(ProgressProperty, value);
    }

    public string ProgressText
    {
        get => GetValue(ProgressTextProperty);
        set => SetValue(ProgressTextProperty, value);
    }
}
