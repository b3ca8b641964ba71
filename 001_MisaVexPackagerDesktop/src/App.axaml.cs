/*
 * The Avalonia application that Program configures: it loads App.axaml (themes and the shared style
 * classes) and, under the classic desktop lifetime, opens the main packaging window.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;

namespace MisaVex.Packager.Desktop;

/// <summary>MISAVEX 6.0 Desktop application: themes, styles and the main window.</summary>
public sealed partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new MainWindow();
        base.OnFrameworkInitializationCompleted();
    }
}
