/*
 * Entity for one recorded audio file in the Tracks table, also used directly as a bindable UI
 * item. Properties the UI watches (title, numbering, duration, status, cover art and the playback
 * and recording flags) raise PropertyChanged through OnPropertyChanged. Plain auto-properties such
 * as Artist, Album and FilePath do not notify. The NotMapped members are not stored: Artists reads
 * and writes ArtistsJson, DurationFormatted is derived from DurationSeconds, and the playback and
 * recording flags live only in memory.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PrivoTra.Core.Data
{
    /// <summary>
    /// Represents a recorded audio track
    /// </summary>
    public class RecordedTrack : INotifyPropertyChanged
    {
        /// <summary>
        /// Default title for a new instance; it differs from the "Unknown Title" placeholder used
        /// elsewhere.
        /// </summary>
        private string _title = "Track";
        private int? _trackNumber;
        private int? _recordingSequence;
        private int? _discNumber;
        private double _durationSeconds;
        /// <summary>
        /// Same text as Known.Status.Pending.
        /// </summary>
        private string _recognitionStatus = "Pending";
        private string _coverArtUrl = "";
        private bool _isPlaying;
        private bool _isPlaybackActive;
        private bool _isRecording;

        // Database primary key
        [Key]
        public int Id { get; set; }

        // Title with INotifyPropertyChanged for UI updates
        public string Title
        {
            get => _title;
            set
            {
                // Unlike the numbering setters, this raises PropertyChanged even when the value is
                // unchanged.
                _title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        public string Artist { get; set; } = "Unknown Artist";
        public string AlbumArtist { get; set; } = "";
        public string ArtistsJson { get; set; } = "";
        [NotMapped]
        public string[] Artists
        {
            // Computed on each read from Artist and ArtistsJson; the list has no field of its own.
            get => ArtistMetadata.ReadStoredArtists(Artist, ArtistsJson);
            // Writing replaces ArtistsJson with the normalized list as JSON and leaves Artist
            // untouched.
            set => ArtistsJson = System.Text.Json.JsonSerializer.Serialize(ArtistMetadata.Normalize(value));
        }
        public string CoverSource { get; set; } = "";
        public string Album { get; set; } = "Unknown Album";
        public string Year { get; set; } = "";
        public string Genre { get; set; } = "";

        public int? TrackNumber
        {
            get => _trackNumber;
            set
            {
                // Equal values, including null to null, return early so bound views get no
                // redundant notifications.
                if (_trackNumber == value) return;
                _trackNumber = value;
                OnPropertyChanged(nameof(TrackNumber));
            }
        }
        public int? RecordingSequence
        {
            get => _recordingSequence;
            set
            {
                if (_recordingSequence == value) return;
                _recordingSequence = value;
                OnPropertyChanged(nameof(RecordingSequence));
            }
        }
        public int? DiscNumber
        {
            get => _discNumber;
            set
            {
                if (_discNumber == value) return;
                _discNumber = value;
                OnPropertyChanged(nameof(DiscNumber));
            }
        }
        public double DurationSeconds 
        { 
            get => _durationSeconds;
            set
            {
                // Changes of 0.01 s or less are ignored: going from 180 to 180.005 keeps 180 and
                // raises nothing.
                if (Math.Abs(_durationSeconds - value) > 0.01)
                {
                    _durationSeconds = value;
                    OnPropertyChanged(nameof(DurationSeconds));
                    // DurationFormatted is computed from this value, so its binding must be told
                    // to refresh too.
                    OnPropertyChanged(nameof(DurationFormatted));
                }
            }
        }
        public DateTime DateAdded { get; set; }
        /// <summary>
        /// Nullable, so rows from before these columns existed read as null.
        /// </summary>
        public DateTime? SegmentStartUtc { get; set; }
        public DateTime? SegmentEndUtc { get; set; }
        public long SizeBytes { get; set; }
        public string FilePath { get; set; } = "";  // Initialize with empty string to prevent CS8618
        public string Format { get; set; } = "MP3";  // Initialize with default value
        public int Bitrate { get; set; } = 320;  // Initialize with default value
        public string RecognitionStatus
        {
            get => _recognitionStatus;
            set
            {
                _recognitionStatus = value;
                OnPropertyChanged(nameof(RecognitionStatus));
            }
        }
        public string CoverArtUrl
        {
            get => _coverArtUrl;
            set
            {
                _coverArtUrl = value;
                OnPropertyChanged(nameof(CoverArtUrl));
            }
        }

        /// <summary>
        /// May be NULL in the database; OnModelCreating marks it optional and an index is created
        /// on it at startup.
        /// </summary>
        public string CorrelationId { get; set; } = "";

        public string? Lyrics { get; set; }

        // UI helpers
        [NotMapped]
        public string DurationFormatted
        {
            get
            {
                var duration = TimeSpan.FromSeconds(DurationSeconds);
                // Minutes are not wrapped into hours and both parts are zero-padded: 65 s gives
                // "01:05", and 3725 s gives "62:05".
                return $"{(int)duration.TotalMinutes:D2}:{duration.Seconds:D2}";
            }
        }

        [NotMapped]
        public bool IsPlaying
        {
            get => _isPlaying;
            set
            {
                _isPlaying = value;
                OnPropertyChanged(nameof(IsPlaying));
            }
        }

        [NotMapped]
        public bool IsPlaybackActive
        {
            get => _isPlaybackActive;
            set
            {
                _isPlaybackActive = value;
                OnPropertyChanged(nameof(IsPlaybackActive));
            }
        }

        [NotMapped]
        public bool IsRecording
        {
            get => _isRecording;
            set
            {
                _isRecording = value;
                OnPropertyChanged(nameof(IsRecording));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            // Every caller in this class passes nameof explicitly, so the CallerMemberName default
            // is unused here.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
