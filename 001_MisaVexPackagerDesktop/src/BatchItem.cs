/*
 * One source file in the desktop batch: what the grid shows and edits (title, content ID, tracks,
 * status, progress), the output folder it is packaged into, and the identity state behind the
 * flags in its Title and Content ID cells. Local rules (a title and a well-formed content ID are
 * required, content IDs are unique within the batch) and the server's answer from the preflight
 * (content ID or title already used) end up in the same error texts. Each change of Title or
 * Content ID moves IdentityRevision, so a server answer for an older revision is recognised and
 * dropped. Texts are kept in English and translated when the grid reads them.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using MisaVex.Packager.Shared;

namespace MisaVex.Packager.Desktop;

/// <summary>A source file queued for packaging, with its identity, tracks and run state.</summary>
public sealed partial class BatchItem : INotifyPropertyChanged
{
    private static readonly string[] AudioExtensions = [".mp3", ".aac", ".m4a", ".wav", ".flac", ".ogg"];
    private static readonly string[] MediaExtensions = [".mp4", ".mov", ".m4v", ".mkv", ".webm", ".avi", ".mxf", ".ts", .. AudioExtensions];
    private string _sourcePath = string.Empty;
    private string _title = string.Empty;
    private string _contentId = string.Empty;
    private string _outputFolder = string.Empty;
    private string _sourceAudioName = "Source audio";
    private string _sourceAudioLanguage = "und";
    private string _status = "Ready";
    private string _phase = string.Empty;
    private string? _problem;
    private bool _isAudioOnly;
    private bool _identityCheckPending;
    private bool _contentIdTaken;
    private bool _titleTaken;
    private bool _duplicateContentId;
    private double _progressValue;

    public BatchItem()
    {
        AudioTracks.CollectionChanged += (_, _) => OnPropertyChanged(nameof(AudioTracksText));
        Subtitles.CollectionChanged += (_, _) => OnPropertyChanged(nameof(SubtitlesText));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string SourcePath
    {
        get => _sourcePath;
        set
        {
            if (Set(ref _sourcePath, value ?? string.Empty))
            {
                OnPropertyChanged(nameof(SourceFile));
                OnPropertyChanged(nameof(IsPdf));
            }
        }
    }

    /// <summary>The source's file name, the grid's Source column.</summary>
    public string SourceFile => Path.GetFileName(SourcePath);

    public bool IsPdf => SourcePath.Length > 0 && MediaFileValidator.IsPdf(SourcePath);

    public bool IsAudioOnly
    {
        get => _isAudioOnly;
        set => Set(ref _isAudioOnly, value);
    }

    public string Title
    {
        get => _title;
        set
        {
            if (!Set(ref _title, value ?? string.Empty)) return;
            // A new title makes the server's earlier answer about it meaningless.
            _titleTaken = false;
            IdentityChanged();
        }
    }

    public string ContentId
    {
        get => _contentId;
        set
        {
            if (!Set(ref _contentId, value ?? string.Empty)) return;
            ContentIdGenerated = false;
            _contentIdTaken = false;
            IdentityChanged();
        }
    }

    /// <summary>True while the content ID is the one the window generated from the template.</summary>
    public bool ContentIdGenerated { get; private set; }

    /// <summary>Counts Title and Content ID changes; a check answer for an older count is stale.</summary>
    public int IdentityRevision { get; private set; }

    /// <summary>Per-item folder under the output root; empty until a root is chosen.</summary>
    public string OutputFolder
    {
        get => _outputFolder;
        set => Set(ref _outputFolder, value ?? string.Empty);
    }

    public string SourceAudioName
    {
        get => _sourceAudioName;
        set
        {
            if (Set(ref _sourceAudioName, value ?? string.Empty)) OnPropertyChanged(nameof(AudioTracksText));
        }
    }

    public string SourceAudioLanguage
    {
        get => _sourceAudioLanguage;
        set
        {
            if (Set(ref _sourceAudioLanguage, value ?? "und")) OnPropertyChanged(nameof(AudioTracksText));
        }
    }

    public ObservableCollection<BatchTrack> AudioTracks { get; } = [];

    public ObservableCollection<BatchTrack> Subtitles { get; } = [];

    /// <summary>"Source audio (en) + dub-fr (fr)": the original audio first, then added tracks.</summary>
    public string AudioTracksText => string.Join(" + ",
        new[] { $"{PackagerLanguage.Text(SourceAudioName)} ({SourceAudioLanguage})" }
            .Concat(AudioTracks.Select(track => track.ToString())));

    public string SubtitlesText => Subtitles.Count == 0
        ? PackagerLanguage.Text("None")
        : string.Join(", ", Subtitles.Select(track => track.ToString()));

    /// <summary>Ready, Checking, Running, Completed, Failed, Cancelled or Blocked, in English.</summary>
    public string Status
    {
        get => _status;
        set
        {
            if (Set(ref _status, value ?? "Ready")) OnPropertyChanged(nameof(StatusText));
        }
    }

    /// <summary>The friendly name of the phase the CLI reports while the item runs.</summary>
    public string Phase
    {
        get => _phase;
        set
        {
            if (Set(ref _phase, value ?? string.Empty)) OnPropertyChanged(nameof(StatusText));
        }
    }

    /// <summary>"Encoding · 40%" while running, otherwise the translated status.</summary>
    public string StatusText => Status == "Running" && Phase.Length > 0
        ? $"{PackagerLanguage.Text(Phase)} · {ProgressValue:0}%"
        : PackagerLanguage.Text(Status);

    public double ProgressValue
    {
        get => _progressValue;
        set
        {
            if (Set(ref _progressValue, Math.Clamp(value, 0, 100))) OnPropertyChanged(nameof(StatusText));
        }
    }

    /// <summary>Why the item cannot be added or run; the last CLI error after a failed run.</summary>
    public string? Problem
    {
        get => _problem;
        set => Set(ref _problem, value);
    }

    public bool IdentityCheckPending
    {
        get => _identityCheckPending;
        set => Set(ref _identityCheckPending, value);
    }

    /// <summary>The revision the server last answered for; null before any answer.</summary>
    public int? CheckedRevision { get; private set; }

    public bool HasTitleError => TitleError is not null;

    public string? TitleError => LocalTitleError is { } local
        ? PackagerLanguage.Text(local)
        : _titleTaken ? PackagerLanguage.Text("This title is already used by other MISAVEX content.") : null;

    public bool HasContentIdError => ContentIdError is not null;

    public string? ContentIdError => LocalContentIdError is { } local
        ? PackagerLanguage.Text(local)
        : _duplicateContentId ? PackagerLanguage.Text("Another file in this batch uses the same Content ID.")
        : _contentIdTaken ? PackagerLanguage.Text("This Content ID already exists in MISAVEX. Enter a new Content ID.") : null;

    /// <summary>An error the window finds without asking the server.</summary>
    public bool HasLocalIdentityError => LocalTitleError is not null || LocalContentIdError is not null || _duplicateContentId;

    public bool HasIdentityError => HasTitleError || HasContentIdError;

    private string? LocalTitleError => string.IsNullOrWhiteSpace(Title)
        ? "Enter a title."
        : Title.Length > 1000 ? "Use a title of at most 1000 characters." : null;

    /// <summary>
    /// A well-formed content ID is already in the stable ASCII form the CLI derives from a name,
    /// so it reaches the platform unchanged.
    /// </summary>
    private string? LocalContentIdError
    {
        get
        {
            var id = ContentId.Trim();
            if (id.Length == 0)
                return "Enter a Content ID.";
            try
            {
                if (id.Length <= 180 && ContentIdentifier.FromName(id) == id)
                    return null;
            }
            catch (ArgumentException)
            {
            }
            return "Use up to 180 letters, digits, dots, hyphens or underscores for the Content ID.";
        }
    }

    /// <summary>
    /// Checks that the source can be packaged as the chosen kind. A PDF needs PDF options and a
    /// media source needs a media file; an unreadable file fails too. Problem says why when the
    /// result is false. With includeMetadata the title is filled from the file name when empty.
    /// </summary>
    public Task<bool> PrepareContentAsync(string contentKind, string sourceMode, EncodingOptions? options, bool includeMetadata = true)
    {
        Problem = null;
        if (!File.Exists(SourcePath))
            return Refuse("The file does not exist or cannot be opened.");
        try
        {
            using (File.OpenRead(SourcePath)) { }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Refuse("The file cannot be read: " + ex.Message);
        }
        var extension = Path.GetExtension(SourcePath).ToLowerInvariant();
        if (IsPdf)
        {
            if (contentKind != "pdf" || options?.ContentKind != "pdf")
                return Refuse("Use MISAVEX 6.0 PDF and Web Content Packager for PDF documents.");
        }
        else if (!MediaExtensions.Contains(extension))
        {
            return Refuse("Choose a video or audio source file.");
        }
        else
        {
            IsAudioOnly = AudioExtensions.Contains(extension);
            if (IsAudioOnly && sourceMode == "pre-encoded")
                return Refuse("Audio-only sources use the master source workflow.");
        }
        if (includeMetadata && string.IsNullOrWhiteSpace(Title))
            Title = Path.GetFileNameWithoutExtension(SourcePath);
        if (string.IsNullOrWhiteSpace(ContentId))
            SetGeneratedContentId(ContentIdentifier.FromName(
                (IsPdf ? "pdf-" : IsAudioOnly ? "audio-" : "video-") + Path.GetFileNameWithoutExtension(SourcePath)));
        return Task.FromResult(true);

        Task<bool> Refuse(string problem)
        {
            Problem = PackagerLanguage.Text(problem);
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// The original audio needs a 1-160 character name without colons or line breaks and a
    /// well-formed language tag ("und" when unknown).
    /// </summary>
    public void ValidateSourceAudio()
    {
        if (string.IsNullOrWhiteSpace(SourceAudioName) || SourceAudioName.Length > 160
            || SourceAudioName.IndexOfAny([':', '\r', '\n']) >= 0)
            throw new InvalidOperationException(PackagerLanguage.Text("Enter a track name of 1-160 characters without colons."));
        if (!LanguagePattern().IsMatch(SourceAudioLanguage))
            throw new InvalidOperationException(PackagerLanguage.Text("Enter a valid language tag, such as en, pt-BR or und."));
    }

    /// <summary>Sets a content ID made from the template; a later user edit clears the mark.</summary>
    public void SetGeneratedContentId(string contentId)
    {
        ContentId = contentId;
        ContentIdGenerated = true;
    }

    /// <summary>Records the server's answer for the current Title and Content ID.</summary>
    public void ApplyAvailability(bool contentIdAvailable, bool titleAvailable)
    {
        _contentIdTaken = !contentIdAvailable;
        _titleTaken = !titleAvailable;
        CheckedRevision = IdentityRevision;
        RaiseIdentityErrors();
    }

    /// <summary>Forgets the server's answer, as after a change of profile or server.</summary>
    public void ClearAvailability()
    {
        _contentIdTaken = _titleTaken = false;
        CheckedRevision = null;
        RaiseIdentityErrors();
    }

    /// <summary>Marks the content ID as used by another item of the batch.</summary>
    public void SetDuplicateContentId(bool duplicate)
    {
        if (_duplicateContentId == duplicate) return;
        _duplicateContentId = duplicate;
        RaiseIdentityErrors();
    }

    /// <summary>Re-reads every translated text after a change of UI language.</summary>
    public void RefreshLanguage()
    {
        foreach (var name in new[] { nameof(StatusText), nameof(AudioTracksText), nameof(SubtitlesText) })
            OnPropertyChanged(name);
        RaiseIdentityErrors();
    }

    private void IdentityChanged()
    {
        IdentityRevision++;
        OnPropertyChanged(nameof(IdentityRevision));
        RaiseIdentityErrors();
    }

    private void RaiseIdentityErrors()
    {
        foreach (var name in new[] { nameof(TitleError), nameof(HasTitleError), nameof(ContentIdError), nameof(HasContentIdError) })
            OnPropertyChanged(name);
    }

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }

    private void OnPropertyChanged(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    [GeneratedRegex("^[A-Za-z]{2,8}(?:-[A-Za-z0-9]{1,8})*$")]
    private static partial Regex LanguagePattern();
}
