/*
 * Application settings serialized with Newtonsoft.Json, with defaults for output, recording
 * profiles, SMTC, language, licensing and trial values, API timing and session counters. Members
 * marked JsonIgnore, including the license values, the pending trial count and the three
 * placeholder texts, are never written by that serializer, so they must be filled some other way
 * after a load. The placeholder getters fall back to fixed English text when a value is unset or
 * blank. ValidateAndCorrectProfiles should run after deserializing, because a JSON null can
 * replace either profile default.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace PrivoTra.Core.Models
{
    /// <summary>
    /// Global override for cover art source priority
    /// </summary>
    public enum CoverGlobalOverride
    {
        /// <summary>
        /// Zero, so settings that omit CoverOverride get None.
        /// </summary>
        None = 0,
        ForceSmtcFirst = 1,
        ForceNetworkFirst = 2
    }

    /// <summary>
    /// Base application settings
    /// </summary>
    public class AppSettingsBase
    {
        /// <summary>
        /// ConfigVersion below starts at 0 and is not tied to this constant here, so a fresh
        /// instance reports a version below the latest.
        /// </summary>
        public const int LatestConfigVersion = 1;

        [JsonIgnore]
        private string _placeholderUnknownAlbum;
        [JsonIgnore]
        private string _placeholderUnknownArtist;
        [JsonIgnore]
        private string _placeholderUnknownTitle;

        public string OutputPath { get; set; } = "";
        public int Bitrate { get; set; } = 320;
        public string OutputFormat { get; set; } = "MP3";
        /// <summary>
        /// Pattern with %Artist% and %Title% tokens; the default names files "Artist - Title".
        /// </summary>
        public string FilenamePattern { get; set; } = "%Artist% - %Title%";
        public bool SaveLosslessWav { get; set; }
        public bool OrganizeByArtistAlbum { get; set; }
        public bool OrganizeWavInSubfolder { get; set; }
        public bool ContinueTrackNumberingFromPreviousTrack { get; set; }
        public bool AutoMergeSplitFragments { get; set; }
        public int MinSongDurationSeconds { get; set; }
        public int DiscardShortSeconds { get; set; } = 5;
        public double SilenceThreshold { get; set; } = 0.001;
        public int SilenceDurationMs { get; set; } = 500;

        /// <summary>
        /// Two profiles are kept, one per recording mode, each built by its own factory.
        /// </summary>
        public RecordingProfile TraditionalProfile { get; set; } = RecordingProfile.CreateTraditionalDefault();
        public RecordingProfile SmtcProfile { get; set; } = RecordingProfile.CreateSmtcDefault();

        public bool EnableSmtc { get; set; } = true;
        public string SmtcSourceFilter { get; set; } = "";
        public bool EnableSmtcThumbnail { get; set; } = true;
        public CoverGlobalOverride CoverOverride { get; set; }

        public string Language { get; set; } = "en-US";
        public string LanguageMode { get; set; } = "System";
        /// <summary>
        /// No initializer, so this is null until set, unlike Language and LanguageMode.
        /// </summary>
        public string SelectedLanguage { get; set; }
        public string SelectedAudioDeviceId { get; set; } = string.Empty;
        public bool PreventSleepWhileRecording { get; set; }

        /// <summary>
        /// JsonIgnore keeps activation state and the license values out of the serialized settings.
        /// </summary>
        [JsonIgnore]
        public bool IsActivated { get; set; }
        [JsonIgnore]
        public string LicenseEmail { get; set; } = "";
        [JsonIgnore]
        public string LicenseKey { get; set; } = "";
        [JsonIgnore]
        public string ActivationFingerprint { get; set; } = "";
        [JsonIgnore]
        public int TotalRecordedCount { get; set; }
        /// <summary>
        /// Unlike the license fields above, these validation timestamps and flags are serialized.
        /// </summary>
        public bool InstallReported { get; set; }
        public DateTime? LastValidatedAt { get; set; }
        public DateTime? LastRevalidateAttemptAt { get; set; }
        public bool ProfileMigrated { get; set; }
        public int ConfigVersion { get; set; }

        /// <summary>
        /// Interval values, with the unit given in each name: hours, days, seconds or minutes.
        /// </summary>
        public int MinSecondsBetweenRecognitions { get; set; } = 1;
        public int OfflineGraceHours { get; set; } = 72;
        public int RevalidateEveryDays { get; set; } = 7;
        public int TrialLimit { get; set; } = 9;
        public string PurchaseUrl { get; set; } = "";
        /// <summary>
        /// Decimal literals (m suffix) keep these prices exact.
        /// </summary>
        public decimal UpsellPriceCurrent { get; set; } = 35.99m;
        public decimal UpsellPriceOriginal { get; set; } = 59.95m;
        public string UpsellPriceCurrency { get; set; } = "USD";
        public string UpsellCtaText { get; set; } = "";

        public int ApiRateLimitSeconds { get; set; } = 2;
        public int ApiTimeoutSeconds { get; set; } = 10;
        public int RateLimitInitialBackoffSeconds { get; set; } = 10;
        public int RateLimitMaxBackoffSeconds { get; set; } = 300;
        public int AcrKeyCacheHours { get; set; } = 24;
        public int Acr429CooldownMinutes { get; set; } = 5;
        public int TrialStatusCacheMinutes { get; set; } = 5;
        public int RevalidateCheckIntervalHours { get; set; } = 6;
        public string SkippedUpdateVersion { get; set; } = "";

        /// <summary>
        /// This list is serialized, while the pending consumption count below is not.
        /// </summary>
        public List<string> PendingTrialRequestIds { get; set; } = new List<string>();
        [JsonIgnore]
        public int PendingTrialConsumptions { get; set; }

        /// <summary>
        /// Counters for the current session; SessionStartTime stays null until it is set.
        /// </summary>
        public int SessionRecordings { get; set; }
        public int SessionRecognized { get; set; }
        public int SessionSpotify { get; set; }
        public int SessionBrowser { get; set; }
        public int SessionOtherApp { get; set; }
        public int SessionTotalDuration { get; set; }
        public DateTime? SessionStartTime { get; set; }

        [JsonIgnore]
        public string PlaceholderUnknownAlbum
        {
            // Null, empty or whitespace falls back to the default: setting "  " still returns
            // "Unknown Album". The backing field is not serialized, so after a JSON load this
            // returns the default.
            get => !string.IsNullOrWhiteSpace(_placeholderUnknownAlbum) ? _placeholderUnknownAlbum : "Unknown Album";
            set => _placeholderUnknownAlbum = value;
        }

        [JsonIgnore]
        public string PlaceholderUnknownArtist
        {
            get => !string.IsNullOrWhiteSpace(_placeholderUnknownArtist) ? _placeholderUnknownArtist : "Unknown Artist";
            set => _placeholderUnknownArtist = value;
        }

        [JsonIgnore]
        public string PlaceholderUnknownTitle
        {
            get => !string.IsNullOrWhiteSpace(_placeholderUnknownTitle) ? _placeholderUnknownTitle : "Unknown Title";
            set => _placeholderUnknownTitle = value;
        }

        /// <summary>
        /// Restores missing recording profiles and corrects their values
        /// </summary>
        public void ValidateAndCorrectProfiles()
        {
            // JSON containing "TraditionalProfile": null overwrites the initializer with null, so
            // the defaults are recreated before validation dereferences either profile.
            if (TraditionalProfile == null)
                TraditionalProfile = RecordingProfile.CreateTraditionalDefault();
            if (SmtcProfile == null)
                SmtcProfile = RecordingProfile.CreateSmtcDefault();

            TraditionalProfile.ValidateAndCorrect();
            SmtcProfile.ValidateAndCorrect();
        }
    }
}
