/*
 * The packager's UI language: en, zh-Hans or es. The choice is kept in ui-language.json in the
 * configuration directory; Current starts from that file (English when it is absent or unknown).
 * Text returns the current language's wording of an English UI string from the catalog that ships
 * inside this assembly (PackagerLanguage.catalog.json), or the English text itself when the
 * catalog has none. Select switches the language, saves it and raises Changed.
 */
using System.Text.Json;

namespace MisaVex.Packager.Shared;

/// <summary>The UI language preference and the shipped UI string catalog.</summary>
public static class PackagerLanguage
{
    public const string English = "en";
    /// <summary>The UI languages, English first.</summary>
    private static readonly string[] Languages = [English, "zh-Hans", "es"];

    private static readonly Lazy<Dictionary<string, Dictionary<string, string>>> Catalog = new(LoadCatalog);
    private static string? _current;

    /// <summary>Raised after Select changed the language.</summary>
    public static event EventHandler? Changed;

    /// <summary>The preference file in the current configuration directory.</summary>
    public static string PreferencePath => Path.Combine(PackagerLocalState.ConfigurationDirectory, "ui-language.json");

    /// <summary>The language in use: the saved preference, else English.</summary>
    public static string Current => _current ??= ReadPreference(PreferencePath) ?? English;

    /// <summary>The saved language code, or null when the file is absent, unreadable or unknown.</summary>
    public static string? ReadPreference(string path)
    {
        if (!File.Exists(path)) return null;
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            return document.RootElement.TryGetProperty("language", out var value) && value.ValueKind == JsonValueKind.String
                ? Known(value.GetString())
                : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>Saves languageCode (one of Languages) as the preference at path.</summary>
    public static void WritePreference(string path, string languageCode)
        => PackagerLocalState.ReplaceFile(path, JsonSerializer.Serialize(new { language = Supported(languageCode) }));

    /// <summary>Switches to languageCode, saves it and raises Changed when it differs.</summary>
    public static void Select(string languageCode)
    {
        var code = Supported(languageCode);
        var previous = Current;
        WritePreference(PreferencePath, code);
        _current = code;
        if (code == previous) return;
        Changed?.Invoke(null, EventArgs.Empty);
    }

    private static string Supported(string languageCode)
        => Known(languageCode) ?? throw new ArgumentException($"Unsupported UI language: {languageCode}");

    /// <summary>The UI language code matching code in any case, or null.</summary>
    private static string? Known(string? code)
        => Languages.FirstOrDefault(language => language.Equals(code, StringComparison.OrdinalIgnoreCase));

    /// <summary>The current language's wording of an English UI string; the English when none.</summary>
    public static string Text(string english)
    {
        if (string.IsNullOrEmpty(english) || Current == English) return english;
        return Catalog.Value.TryGetValue(Current, out var strings) && strings.TryGetValue(english, out var text) ? text : english;
    }

    /// <summary>The catalog maps each language code to English strings and their wording.</summary>
    private static Dictionary<string, Dictionary<string, string>> LoadCatalog()
    {
        using var stream = typeof(PackagerLanguage).Assembly.GetManifestResourceStream("PackagerLanguage.catalog.json")
            ?? throw new InvalidOperationException("The UI string catalog is missing from the build.");
        return JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(stream)!;
    }
}
