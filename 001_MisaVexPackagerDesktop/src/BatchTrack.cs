/*
 * One added audio track or subtitle file of a batch item: its path, the display name and the
 * language tag the player shows. The track dialog edits Name and Language through bindings, so both
 * report their changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MisaVex.Packager.Desktop;

/// <summary>An extra audio track or subtitle file added to a batch item.</summary>
public sealed class BatchTrack : INotifyPropertyChanged
{
    private string _name = string.Empty;
    private string _language = "und";

    public event PropertyChangedEventHandler? PropertyChanged;

    public required string Path { get; init; }

    /// <summary>The file name without its folder, shown in the track dialog.</summary>
    public string FileName => System.IO.Path.GetFileName(Path);

    public string Name
    {
        get => _name;
        set => Set(ref _name, value ?? string.Empty);
    }

    /// <summary>BCP-47 language tag; "und" when the language is unknown.</summary>
    public string Language
    {
        get => _language;
        set => Set(ref _language, value ?? "und");
    }

    /// <summary>"name (lang)", the form the batch list shows.</summary>
    public override string ToString() => $"{Name} ({Language})";

    private void Set(ref string field, string value, [CallerMemberName] string? name = null)
    {
        if (field == value) return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
