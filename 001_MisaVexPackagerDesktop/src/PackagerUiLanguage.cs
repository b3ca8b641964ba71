/*
 * Puts the desktop's words into the chosen UI language. Localized walks a window, dialog or
 * control and replaces its English texts (text blocks, button and check box captions, headers,
 * placeholders, tool tips, automation names, titles and grid column headers) with the current
 * language's wording, remembering each English original. Texts the code sets later are caught as
 * they change and translated the same way, and a change of language re-words everything still
 * alive from the remembered originals. LocalizeOptions shows an option list's labels translated
 * while its values stay the same. Configure fills the language list (English, 简体中文, Español),
 * starts it on the saved preference and switches and saves the language when the user picks one.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using MisaVex.Packager.Desktop;
using MisaVex.Packager.Shared;

namespace MisaVex.Packager.Presentation;

/// <summary>Translation of the desktop's controls and the UI language choice.</summary>
public static class PackagerUiLanguage
{
    /// <summary>The UI languages, each under its own name.</summary>
    private static readonly PackagerOption[] Languages =
    [
        new(PackagerLanguage.English, "English"), new("zh-Hans", "简体中文"), new("es", "Español")
    ];

    /// <summary>Per control, the English original and the wording last shown of each property.</summary>
    private static readonly ConditionalWeakTable<AvaloniaObject, Dictionary<AvaloniaProperty, Shown>> Texts = new();

    /// <summary>Every localized object, so a language change can reach those still alive.</summary>
    private static readonly List<WeakReference<AvaloniaObject>> Tracked = [];

    private static readonly AvaloniaProperty[] ControlProperties =
    [
        Window.TitleProperty, TextBlock.TextProperty, ContentControl.ContentProperty,
        HeaderedContentControl.HeaderProperty, HeaderedItemsControl.HeaderProperty,
        HeaderedSelectingItemsControl.HeaderProperty, TextBox.PlaceholderTextProperty,
        ComboBox.PlaceholderTextProperty, ToolTip.TipProperty, AutomationProperties.NameProperty
    ];

    private static bool _writing;
    private static int _sinceCleanup;

    static PackagerUiLanguage()
    {
        PackagerLanguage.Changed += (_, _) => Dispatcher.UIThread.Post(Relocalize);
    }

    private sealed record Shown(string English, string Text);

    /// <summary>The current language's wording of an English UI string.</summary>
    public static string Text(string english) => PackagerLanguage.Text(english);

    /// <summary>Translates the control and everything inside it, now and after each change of language.</summary>
    public static T Localized<T>(this T control) where T : Control
    {
        Walk(control);
        return control;
    }

    /// <summary>Shows the option labels in the current language; the selected values stay as they are.</summary>
    public static void LocalizeOptions(ComboBox options)
    {
        options.ItemTemplate = new FuncDataTemplate<object>((option, _) =>
            new TextBlock { Text = option?.ToString() ?? string.Empty }.Localized());
    }

    /// <summary>
    /// Fills the language list, selects the saved preference and switches, saves and re-words
    /// when the user picks another language. The owner window is localized as well.
    /// </summary>
    public static void Configure(ComboBox uiLanguage, Window owner)
    {
        uiLanguage.ItemsSource = Languages;
        uiLanguage.SelectedItem = Languages.FirstOrDefault(option => option.Value == PackagerLanguage.Current) ?? Languages[0];
        AutomationProperties.SetName(uiLanguage, "Language");
        uiLanguage.SelectionChanged += (_, _) =>
        {
            if (uiLanguage.SelectedItem is not PackagerOption option || option.Value == PackagerLanguage.Current) return;
            try
            {
                PackagerLanguage.Select(option.Value);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The preference could not be saved, so the language stays as it was.
                uiLanguage.SelectedItem = Languages.First(item => item.Value == PackagerLanguage.Current);
                ToolTip.SetTip(uiLanguage, PackagerDiagnosticLog.Summary(ex.Message));
            }
        };
        owner.Localized();
    }

    /// <summary>Translates one object and its logical children, skipping the rows of data grids.</summary>
    private static void Walk(AvaloniaObject target)
    {
        Track(target);
        if (target is DataGrid grid)
        {
            foreach (var column in grid.Columns) Track(column);
            return;
        }
        if (target is Control { ContextMenu: { } menu }) Walk(menu);
        if (target is ILogical logical)
            foreach (var child in logical.GetLogicalChildren().OfType<AvaloniaObject>().ToArray())
                Walk(child);
    }

    private static void Track(AvaloniaObject target)
    {
        var properties = Properties(target);
        if (properties.Length == 0) return;
        if (!Texts.TryGetValue(target, out _))
        {
            Texts.Add(target, []);
            lock (Tracked)
            {
                if (++_sinceCleanup > 512)
                {
                    Tracked.RemoveAll(reference => !reference.TryGetTarget(out _));
                    _sinceCleanup = 0;
                }
                Tracked.Add(new WeakReference<AvaloniaObject>(target));
            }
            // Texts set later by code or bindings are translated as they arrive.
            target.PropertyChanged += (_, change) =>
            {
                if (!_writing && properties.Contains(change.Property)) Apply(target, change.Property);
            };
        }
        foreach (var property in properties) Apply(target, property);
    }

    private static AvaloniaProperty[] Properties(AvaloniaObject target) => target switch
    {
        // Editable text and selectable data text are the user's own; only their hints are translated.
        TextBox => [TextBox.PlaceholderTextProperty, ToolTip.TipProperty, AutomationProperties.NameProperty],
        SelectableTextBlock => [],
        DataGridColumn => [DataGridColumn.HeaderProperty],
        Control => ControlProperties,
        _ => []
    };

    /// <summary>
    /// Shows the translation of the property's English text. A value that is not the wording last
    /// shown was set since, and becomes the new English original.
    /// </summary>
    private static void Apply(AvaloniaObject target, AvaloniaProperty property)
    {
        if (target.GetValue(property) is not string { Length: > 0 } current || !Texts.TryGetValue(target, out var shown)) return;
        var english = shown.TryGetValue(property, out var last) && last.Text == current ? last.English : current;
        var text = Text(english);
        shown[property] = new Shown(english, text);
        if (text == current) return;
        _writing = true;
        try { target.SetValue(property, text); }
        finally { _writing = false; }
    }

    /// <summary>Re-words every localized object that is still alive in the current language.</summary>
    private static void Relocalize()
    {
        AvaloniaObject[] alive;
        lock (Tracked)
            alive = Tracked.Select(reference => reference.TryGetTarget(out var target) ? target : null)
                .OfType<AvaloniaObject>().ToArray();
        foreach (var target in alive)
            foreach (var property in Properties(target))
                Apply(target, property);
        // Children added since the first walk (for example, rebuilt panels) are picked up too.
        foreach (var window in alive.OfType<Window>()) Walk(window);
    }
}
