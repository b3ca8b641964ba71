/*
 * Keeps a combo box of common language tags and a free-form tag box in step with one string Value.
 * Picking a listed language writes its code to Value. Picking the last entry switches to custom
 * mode, where typed text becomes Value. Each Value change runs Synchronize, which reselects the
 * match or falls back to custom mode. The _updating flag stops the control's own writes from
 * looping back through the handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using MisaVex.Packager.Presentation;
using MisaVex.Packager.Shared;

namespace MisaVex.Packager.Desktop;

/// <summary>Language input with common languages and a constrained custom tag.</summary>
public sealed class TrackLanguagePicker : StackPanel
{
    /// <summary>
    /// The null-coded entry must stay last, because Synchronize falls back to Choices[^1] when no
    /// code matches.
    /// </summary>
    public static IReadOnlyList<Choice> Choices { get; } = Array.AsReadOnly(new Choice[]
    {
        new("und", "Unspecified"), new("en", "English"), new("zh-Hans", "Simplified Chinese"),
        new("zh-Hant", "Traditional Chinese"), new("ja", "Japanese"), new("ko", "Korean"),
        new("es", "Spanish"), new("fr", "French"), new("de", "German"), new("pt", "Portuguese"),
        new("it", "Italian"), new("ru", "Russian"), new("ar", "Arabic"), new("hi", "Hindi"),
        new("bn", "Bengali"), new("id", "Indonesian"), new("ms", "Malay"), new("th", "Thai"),
        new("vi", "Vietnamese"), new("tr", "Turkish"), new("pl", "Polish"), new("nl", "Dutch"),
        new("uk", "Ukrainian"), new("he", "Hebrew"), new("fa", "Persian"), new("ta", "Tamil"),
        new("ur", "Urdu"), new("sw", "Swahili"), new(null, "Custom language tag…")
    });

    public sealed record Choice(string? Code, string Name)
    {
        /// <summary>
        /// A listed entry shows as "Japanese (ja)" if the localized name is unchanged; the custom
        /// entry shows its name alone.
        /// </summary>
        public override string ToString()
            => Code == null
                ? PackagerLanguage.Text(Name)
                : PackagerLanguage.Text(Name) + " (" + Code + ")";
    }

    /// <summary>
    /// The binding defaults to one-way, so a bound source receives picked or typed values only if
    /// its binding asks for two-way.
    /// </summary>
    public static readonly StyledProperty<string> ValueProperty =
        AvaloniaProperty.Register<TrackLanguagePicker, string>(
            nameof(Value), "und", defaultBindingMode: Avalonia.Data.BindingMode.OneWay);
    private readonly ComboBox _choices;
    private readonly TextBox _custom;
    private bool _updating;
    private bool _customMode;

    public string Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public TrackLanguagePicker()
    {
        Spacing = 5;
        _choices = new ComboBox
        {
            Name = "LanguageChoices",
            ItemsSource = Choices,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MaxDropDownHeight = 280
        };
        _custom = new TextBox
        {
            Name = "CustomLanguageTag",
            MaxLength = 35,
            PlaceholderText = "For example: zh-HK or en-GB",
            IsVisible = false
        };
        AutomationProperties.SetName(_choices, PackagerLanguage.Text("Language"));
        AutomationProperties.SetName(_custom, PackagerLanguage.Text("Custom language tag"));
        Children.Add(_choices);
        Children.Add(_custom);
        _choices.SelectionChanged += (_, _) =>
        {
            // Skips selections made by Synchronize itself.
            if (_updating || _choices.SelectedItem is not Choice choice) return;
            _customMode = choice.Code == null;
            // The custom entry leaves Value alone, so the current tag appears in the text box
            // ready to edit.
            if (choice.Code is { } code) Value = code;
            Synchronize();
            if (_customMode) _custom.Focus();
        };
        _custom.PropertyChanged += (_, change) =>
        {
            // Only user typing in custom mode counts; null text becomes an empty tag.
            if (!_updating && _customMode && change.Property == TextBox.TextProperty) Value = _custom.Text ?? "";
        };
        PropertyChanged += (_, change) =>
        {
            if (change.Property != ValueProperty) return;
            // A Value that the custom box did not type (a bound track switching, say) leaves
            // custom mode, so a listed code is selected again.
            if (!Equals(change.NewValue, _custom.Text ?? "")) _customMode = false;
            Synchronize();
        };
        Synchronize();
        PackagerUiLanguage.Localized(_custom);
    }

    private void Synchronize()
    {
        if (_updating) return;
        _updating = true;
        try
        {
            // Custom mode skips the lookup, so typing "en" does not jump back to English.
            // Otherwise the match ignores case: "ZH-hans" selects Simplified Chinese, and Value
            // keeps its casing. An unmatched tag such as "en-GB" turns custom mode on.
            var selected = _customMode ? null : Choices.FirstOrDefault(option =>
                option.Code != null && option.Code.Equals(Value, StringComparison.OrdinalIgnoreCase));
            _customMode = selected == null;
            _choices.SelectedItem = selected ?? Choices[^1];
            _custom.IsVisible = _customMode;
            // The box mirrors Value even while hidden, so switching to custom starts from the
            // current code.
            _custom.Text = Value;
        }
        finally
        {
            _updating = false;
        }
    }
}
