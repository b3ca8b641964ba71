using Avalonia.Controls;

namespace MisaVex.Packager.Desktop;

/// <summary>Main desktop batch workflow for MISAVEX Multi-DRM encoder, protector, and uploader.</summary>
public sealed partial class MainWindow : Window
{
}
