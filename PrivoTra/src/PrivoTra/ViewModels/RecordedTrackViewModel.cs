/*
 * Wraps a RecordedTrack for the library grid, and its properties read and write straight through
 * to the model. Setters that go through SetModel skip equal values and announce the change
 * themselves. Plain pass-through setters announce only through the model's PropertyChanged, which
 * the constructor forwards. Both paths reach OnModelPropertyChanged, which also raises
 * DisplayTitle for the properties it treats as its inputs. DisplayStatus and
 * IsConvertingPlaceholder are view-only state kept here, not on the model.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using PrivoTra.Core.Data;
using PrivoTra.Services;

namespace PrivoTra.ViewModels;

/// <summary>
/// Library row over a <see cref="RecordedTrack"/>: writes go to <see cref="Model"/>, and every change
/// (made here or on the model) is announced, as RecordedTrack announces its own.
/// </summary>
public class RecordedTrackViewModel : INotifyPropertyChanged
{
    private string _displayStatus = string.Empty;
    private bool _isConvertingPlaceholder;

    public RecordedTrackViewModel(RecordedTrack model)
    {
        Model = model;
        // Changes made to the model elsewhere come back through this handler, so bound cells and
        // DisplayTitle follow edits made by other code.
        Model.PropertyChanged += (_, e) => OnModelPropertyChanged(e.PropertyName);
    }

    public RecordedTrack Model { get; }

    public int Id => Model.Id;

    /// <summary>
    /// Title has no equality check or announcement here; it is announced only if the model's own
    /// event fires.
    /// </summary>
    public string Title { get => Model.Title; set => Model.Title = value; }
    public string Artist { get => Model.Artist; set => SetModel(Model.Artist, value, v => Model.Artist = v); }
    public string Album { get => Model.Album; set => SetModel(Model.Album, value, v => Model.Album = v); }
    public string Year { get => Model.Year; set => SetModel(Model.Year, value, v => Model.Year = v); }
    public string Genre { get => Model.Genre; set => SetModel(Model.Genre, value, v => Model.Genre = v); }
    public int? TrackNumber { get => Model.TrackNumber; set => Model.TrackNumber = value; }
    public int? DiscNumber { get => Model.DiscNumber; set => Model.DiscNumber = value; }
    public int? RecordingSequence { get => Model.RecordingSequence; set => Model.RecordingSequence = value; }
    public double DurationSeconds { get => Model.DurationSeconds; set => Model.DurationSeconds = value; }
    public int Bitrate { get => Model.Bitrate; set => SetModel(Model.Bitrate, value, v => Model.Bitrate = v); }
    public string Format { get => Model.Format; set => SetModel(Model.Format, value, v => Model.Format = v); }
    public long SizeBytes { get => Model.SizeBytes; set => SetModel(Model.SizeBytes, value, v => Model.SizeBytes = v); }
    public string FilePath { get => Model.FilePath; set => SetModel(Model.FilePath, value, v => Model.FilePath = v); }
    public string CoverArtUrl { get => Model.CoverArtUrl; set => Model.CoverArtUrl = value; }
    public string? Lyrics { get => Model.Lyrics; set => SetModel(Model.Lyrics, value, v => Model.Lyrics = v); }
    public DateTime DateAdded { get => Model.DateAdded; set => SetModel(Model.DateAdded, value, v => Model.DateAdded = v); }
    public DateTime? SegmentStartUtc { get => Model.SegmentStartUtc; set => SetModel(Model.SegmentStartUtc, value, v => Model.SegmentStartUtc = v); }
    public DateTime? SegmentEndUtc { get => Model.SegmentEndUtc; set => SetModel(Model.SegmentEndUtc, value, v => Model.SegmentEndUtc = v); }
    public string RecognitionStatus { get => Model.RecognitionStatus; set => Model.RecognitionStatus = value; }
    public bool IsRecording { get => Model.IsRecording; set => Model.IsRecording = value; }
    public bool IsPlaying { get => Model.IsPlaying; set => Model.IsPlaying = value; }
    public bool IsPlaybackActive { get => Model.IsPlaybackActive; set => Model.IsPlaybackActive = value; }

    /// <summary>Title as the grid shows it (file name for unidentified rows).</summary>
    public string DisplayTitle => LibraryTrackTitle.GetDisplayTitle(Model);

    /// <summary>Localized status text the window resolves for this row.</summary>
    public string DisplayStatus
    {
        get => _displayStatus;
        set
        {
            // An equal value raises nothing, which avoids redundant binding updates.
            if (_displayStatus == value) return;
            _displayStatus = value;
            OnPropertyChanged();
        }
    }

    public bool IsConvertingPlaceholder
    {
        get => _isConvertingPlaceholder;
        set
        {
            if (_isConvertingPlaceholder == value) return;
            _isConvertingPlaceholder = value;
            OnPropertyChanged();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName supplies the calling setter's name, for example "Artist" from the Artist
    /// setter. That name becomes the announced property.
    /// </summary>
    private void SetModel<T>(T current, T value, Action<T> assign, [CallerMemberName] string? propertyName = null)
    {
        // The default comparer compares strings by value and treats two null DateTime? values as
        // equal, so clearing an already empty segment time raises nothing.
        if (EqualityComparer<T>.Default.Equals(current, value)) return;
        assign(value);
        OnModelPropertyChanged(propertyName);
    }

    private void OnModelPropertyChanged(string? propertyName)
    {
        OnPropertyChanged(propertyName);
        // The grid rereads DisplayTitle only when it is announced. A property missing from this
        // list leaves the shown title stale when that property changes.
        if (propertyName is nameof(Title) or nameof(Artist) or nameof(FilePath) or nameof(TrackNumber)
            or nameof(RecognitionStatus) or nameof(IsRecording))
            OnPropertyChanged(nameof(DisplayTitle));
    }

    /// <summary>
    /// It is virtual, so a derived row can react to every announced change.
    /// </summary>
    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
