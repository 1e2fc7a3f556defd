/*
 * Holds the main window's state for recording, playback, library sorting, settings auto-save,
 * level meters and window chrome, and keeps the recording profile label in step with the
 * segmentation profile. Settings controls are not fields: each accessor property asks the hosted
 * SettingsView for a named control on every access. When the recording service reports a profile
 * change, the handler hands its work to RunOnUiThread. That work caches whether the active profile
 * is SMTC and rewrites the active-profile text. The text has three cases: not recording, the plain
 * profile name, or an audio profile marked as a fallback while a locked SMTC session is paused.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using PrivoTra.Controls;
using PrivoTra.ViewModels;
using NormalizationPhase = PrivoTra.Services.ConversionNormalizationPhase;

namespace PrivoTra;

public partial class MainWindow : Window
{
    /// <summary>
    /// Source of IsRecording, IsSmtcRecordingSessionLocked and CurrentSmtcPlaybackStatus below;
    /// every read here goes through ?. so a null service counts as not recording and not locked.
    /// </summary>
    private readonly RecordingService _recordingService;
    private readonly SettingsService _settingsService;
    /// <summary>
    /// Read with ?. and ?? false below, so a null settings object is treated as SMTC disabled.
    /// </summary>
    private readonly AppSettings _appSettings;
    private readonly ActivationService _activationService;
    private readonly IAudioDeviceManager _audioDeviceManager;
    /// <summary>
    /// Not readonly, unlike the other services, so it can be assigned after construction.
    /// </summary>
    private SchedulerService _schedulerService;
    /// <summary>
    /// NAudio Core Audio objects: the endpoint enumerator, the default device obtained from it, and
    /// that device's endpoint volume.
    /// </summary>
    private readonly MMDeviceEnumerator _deviceEnumerator;
    private readonly AudioEndpointVolume _masterVolume;
    private readonly MMDevice _defaultDevice;
    /// <summary>
    /// Player and file reader used together for playing back a recorded track.
    /// </summary>
    private IWavePlayer _player;
    private AudioFileReader _audioFile;
    private DispatcherTimer _playbackTimer;
    private bool _isDraggingProgress;
    private bool _isTimerUpdating;
    private bool _isUserStoppingPlayback;
    private RecordedTrackViewModel _currentTrack;
    /// <summary>
    /// A track the user asked to play while recording was active, held until recording stops.
    /// </summary>
    private RecordedTrackViewModel _pendingTrackToPlayAfterRecordingStops;
    private bool _isRecordingActive;
    private bool _isListening;
    private bool _didStalePendingCleanup;
    private MetadataClipboard _metadataClipboard;
    /// <summary>
    /// Placeholder rows in the library, one for the track being recorded and one for the track
    /// being converted.
    /// </summary>
    private RecordedTrackViewModel _recordingPlaceholder;
    private RecordedTrackViewModel _convertingPlaceholder;
    private DateTime? _convertingStartLocal;
    private int? _convertingLinkedTrackId;
    private DateTime? _lastSegmentPlaceholderPromotionLocal;
    private DateTime _uiRecordingStartTime;
    private DispatcherTimer _revalidateTimer;
    private string _currentSortColumn;
    private ListSortDirection? _currentSortDirection;
    private bool _hasUserSortPreference;
    private string _lastUserSortColumn;
    private ListSortDirection? _lastUserSortDirection;
    private DispatcherTimer _statusClearTimer;
    private DispatcherTimer _lastTrackSuffixClearTimer;
    private DropShadowEffect _playButtonGlowEffect;
    private DispatcherTimer _searchDebounceTimer;
    /// <summary>
    /// Delay in milliseconds between the last search keystroke and running the search.
    /// </summary>
    private const int SearchDebounceMs = 300;
    private int? _cachedTrialRemaining;
    private ActivationButtonVisualState _registerButtonVisualState;
    private ActivationButtonVisualState _deactivateButtonVisualState;
    private bool _isTrialUpsellOpen;
    private Storyboard _recordButtonPulseStoryboard;
    private DispatcherTimer _animTimer;
    private ColorAnimation _breathingAnimation;
    private bool _refreshingApplicationSources;
    private bool _recordSelectedApplication;
    private ApplicationAudioSource _selectedApplicationSource;
    private DispatcherTimer _autoSaveTimer;
    private FrameworkElement _lastChangedSectionIndicator;
    private bool _hasPendingAutoSave;
    /// <summary>
    /// Settings changes wait 1500 ms, which is 1.5 seconds, before an automatic save.
    /// </summary>
    private const int AUTO_SAVE_DELAY_MS = 1500;
    private bool _autoSaveActive;
    private bool _suppressAutoSave;
    private bool _settingsDirty;
    private SaveButtonVisualState _saveButtonVisualState;
    private const int TrackNotReadyPromptCooldownMs = 1200;
    /// <summary>
    /// Number of library items handled per delete batch.
    /// </summary>
    private const int LibraryDeleteBatchSize = 500;
    private bool _libraryOperationInProgress;
    private const double MinLayoutSaveGridWidth = 500.0;
    private bool _isConstrainingLibraryColumnResize;
    private long _libraryLoadRequestId;
    /// <summary>
    /// Sort property names: the recording flag and the default Id column.
    /// </summary>
    private const string RecordingSortPropertyName = "IsRecording";
    private const string DefaultSortPropertyName = "Id";
    /// <summary>
    /// A converting placeholder stays visible for at least 1200 ms and is waited on for at most
    /// 180000 ms, which is 3 minutes.
    /// </summary>
    private const int ConvertingPlaceholderMinVisibleMs = 1200;
    private const int ConvertingPlaceholderMaxWaitMs = 180000;
    private DispatcherTimer _convertingPlaceholderCleanupTimer;
    private const string ProductName = "PrivoTra Ultimate";
    private const int CopyrightStartYear = 2024;
    /// <summary>
    /// Playback within 0.35 seconds of the track's duration is within this completion tolerance.
    /// </summary>
    private const double PlaybackCompletionToleranceSeconds = 0.35;
    private double _currentPlaybackDurationSeconds;
    /// <summary>
    /// Request counter for playback cover loading.
    /// </summary>
    private int _playbackCoverRequestId;
    private bool _isRecordingStartInProgress;
    private float _lastRawPeak;
    private float _peakHistory;
    private float _lastLeftPeak;
    private float _leftPeakHistory;
    private float _lastRightPeak;
    private float _rightPeakHistory;
    /// <summary>
    /// Smoothing factor for the peak history fields above.
    /// </summary>
    private const float PEAK_SMOOTHING = 0.95f;
    private long _recordingUiStateSeq;
    private RecordingState _lastRecordingState;
    private string _lastPersistentStatusKey;
    private string _lastSavedTrackStatusSuffixKey;
    private string _currentLastTrackMessageKey;
    private string _currentLastTrackMessageRaw;
    private string _lastToastMessageKey;
    private string _lastAutoFollowSourceAppId;
    /// <summary>
    /// Null while not recording. Otherwise true for the SMTC profile and false for the audio
    /// profile, as set by UpdateActiveProfileTextForRecording.
    /// </summary>
    private bool? _lastSegmentationIsSmtc;
    private int? _pendingManualReIdentifyTrackId;
    private DateTime _pendingManualReIdentifyUtc;
    private DispatcherTimer _toastHideTimer;
    private ConvertingMetadataPreviewRouter _convertingMetadataPreviewRouter;
    private bool _isTrialSyncInProgress;
    /// <summary>
    /// Minimum intervals in milliseconds between visualizer and level-meter updates. The ambient
    /// visualizer uses the longer 320 ms.
    /// </summary>
    private const int VisualizerThrottleMs = 70;
    private const int AmbientVisualizerThrottleMs = 320;
    private const int RecordingLevelMeterThrottleMs = 70;
    private const int RecordingClipHoldMs = 800;
    private const int RecordingUnmutePeakGuardMs = 500;
    private const double RecordingClipThreshold = 1.0116;
    private const double ChannelStandbyOpacity = 0.55;
    private const double ChannelActiveOpacity = 1.0;
    private const double ChannelMinimumActiveOpacity = 0.72;
    private const double VisualizerBarLayoutHeight = 90.0;
    /// <summary>
    /// Width range, in device-independent pixels, for a channel indicator: 8 to 72.
    /// </summary>
    private const double ChannelIndicatorMinWidth = 8.0;
    private const double ChannelIndicatorMaxWidth = 72.0;
    /// <summary>
    /// Difference in decibels between the left and right channels at which the stereo imbalance
    /// warning applies.
    /// </summary>
    private const double StereoImbalanceWarningDb = 12.0;
    private const float StereoImbalanceActiveFloor = 0.01f;
    private float _currentSongPeakVolume;
    private float _currentSongClipPeakVolume;
    private bool _isRecordingLevelMuted;
    private DispatcherTimer _volumeNotificationTimer;
    // 播放/暂停按钮图标（PlayPauseIcon 的初始图形与 PlayIconGeometry 相同）
    private static readonly System.Windows.Media.Geometry PlayIconGeometry = System.Windows.Media.Geometry.Parse("M8,5 L19,12 L8,19 Z");
    /// <summary>
    /// Two 4-unit-wide bars, spanning x 6 to 10 and x 14 to 18, from y 5 to 19 on the same 24-unit
    /// grid as the play triangle.
    /// </summary>
    private static readonly System.Windows.Media.Geometry PauseIconGeometry = System.Windows.Media.Geometry.Parse("M6,5 L10,5 L10,19 L6,19 Z M14,5 L18,5 L18,19 L14,19 Z");

    /// <summary>
    /// Returns a handle to the monitor that a window is on. The dwFlags value chooses what to
    /// return when the window is on no monitor.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern nint MonitorFromWindow(nint hwnd, uint dwFlags);

    /// <summary>
    /// Fills a MONITORINFO with a monitor's full and work-area rectangles. The struct's size field
    /// must be set before the call.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(nint hMonitor, ref MONITORINFO lpmi);

    /// <summary>
    /// Windows sends WM_GETMINMAXINFO when it needs a window's maximized size and position and its
    /// tracking limits.
    /// </summary>
    private const int WM_GETMINMAXINFO = 0x0024;
    private const double WindowCornerRadius = 8.0;

    // DWM CornerPreference 值
    private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
    /// <summary>
    /// Returns an HRESULT rather than throwing. Attribute 33 is read through a ref int whose byte
    /// size is passed in cbAttribute.
    /// </summary>
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int dwAttribute, ref int pvAttribute, int cbAttribute);

    /// <summary>
    /// Alias for the SettingsViewHost element, so the accessors below read as if the controls
    /// belonged to this window.
    /// </summary>
    private PrivoTra.Controls.SettingsView SettingsView => SettingsViewHost;
    /// <summary>
    /// Each accessor below does a fresh GetNamedControl lookup by string name on every access. A
    /// name that differs from the one in the settings view's markup breaks only that accessor.
    /// </summary>
    private TextBox EmailTextBox => SettingsView.GetNamedControl<TextBox>("EmailTextBox");
    private TextBox LicenseKeyTextBox => SettingsView.GetNamedControl<TextBox>("LicenseKeyTextBox");
    private Button RegisterButton => SettingsView.GetNamedControl<Button>("RegisterButton");
    private Button DeactivateButton => SettingsView.GetNamedControl<Button>("DeactivateButton");
    private FrameworkElement RegisterPanel => SettingsView.GetNamedControl<FrameworkElement>("RegisterPanel");
    private FrameworkElement ActivatedPanel => SettingsView.GetNamedControl<FrameworkElement>("ActivatedPanel");
    private TextBlock LicenseInfoText => SettingsView.GetNamedControl<TextBlock>("LicenseInfoText");
    private Button SaveSettingsButton => SettingsView.GetNamedControl<Button>("SaveSettingsButton");
    private TextBlock SaveCheckMark => SettingsView.GetNamedControl<TextBlock>("SaveCheckMark");
    private FrameworkElement LanguageSavedIndicator => SettingsView.GetNamedControl<FrameworkElement>("LanguageSavedIndicator");
    private FrameworkElement RecordingSavedIndicator => SettingsView.GetNamedControl<FrameworkElement>("RecordingSavedIndicator");
    private FrameworkElement FileSavedIndicator => SettingsView.GetNamedControl<FrameworkElement>("FileSavedIndicator");
    private FrameworkElement OutputSavedIndicator => SettingsView.GetNamedControl<FrameworkElement>("OutputSavedIndicator");
    private FrameworkElement AudioSavedIndicator => SettingsView.GetNamedControl<FrameworkElement>("AudioSavedIndicator");
    private FrameworkElement ExpertSavedIndicator => SettingsView.GetNamedControl<FrameworkElement>("ExpertSavedIndicator");
    private FrameworkElement LicenseSavedIndicator => SettingsView.GetNamedControl<FrameworkElement>("LicenseSavedIndicator");
    private FrameworkElement LogsSavedIndicator => SettingsView.GetNamedControl<FrameworkElement>("LogsSavedIndicator");
    private TextBox OutputLocationTextBox => SettingsView.GetNamedControl<TextBox>("OutputLocationTextBox");
    private TextBox MinSongLengthTextBox => SettingsView.GetNamedControl<TextBox>("MinSongLengthTextBox");
    private TextBox MinDurationTextBox => SettingsView.GetNamedControl<TextBox>("MinDurationTextBox");
    private TextBox SilenceThresholdTextBox => SettingsView.GetNamedControl<TextBox>("SilenceThresholdTextBox");
    private TextBox SilenceDurationTextBox => SettingsView.GetNamedControl<TextBox>("SilenceDurationTextBox");
    private TextBox LeadingPaddingTextBox => SettingsView.GetNamedControl<TextBox>("LeadingPaddingTextBox");
    private TextBox TrailingPaddingTextBox => SettingsView.GetNamedControl<TextBox>("TrailingPaddingTextBox");
    private Slider RecordingGainSlider => SettingsView.GetNamedControl<Slider>("RecordingGainSlider");
    private TextBlock RecordingGainValueText => SettingsView.GetNamedControl<TextBlock>("RecordingGainValueText");
    private RadioButton EditSmtcProfileRadioButton => SettingsView.GetNamedControl<RadioButton>("EditSmtcProfileRadioButton");
    private RadioButton EditTraditionalProfileRadioButton => SettingsView.GetNamedControl<RadioButton>("EditTraditionalProfileRadioButton");
    private TextBlock ActiveProfileTextBlock => SettingsView.GetNamedControl<TextBlock>("ActiveProfileTextBlock");
    private FrameworkElement SmtcModePanel => SettingsView.GetNamedControl<FrameworkElement>("SmtcModePanel");
    private FrameworkElement SmtcUnavailableTextBlock => SettingsView.GetNamedControl<FrameworkElement>("SmtcUnavailableTextBlock");
    private CheckBox SaveWavCheckBox => SettingsView.GetNamedControl<CheckBox>("SaveWavCheckBox");
    private CheckBox OrganizeWavCheckBox => SettingsView.GetNamedControl<CheckBox>("OrganizeWavCheckBox");
    private CheckBox OrganizeFilesCheckBox => SettingsView.GetNamedControl<CheckBox>("OrganizeFilesCheckBox");
    private CheckBox OrganizeByDateCheckBox => SettingsView.GetNamedControl<CheckBox>("OrganizeByDateCheckBox");
    private CheckBox NormalizeLoudnessCheckBox => SettingsView.GetNamedControl<CheckBox>("NormalizeLoudnessCheckBox");
    private CheckBox EnableSmtcCheckBox => SettingsView.GetNamedControl<CheckBox>("EnableSmtcCheckBox");
    private CheckBox AutoRecognizeSongsCheckBox => SettingsView.GetNamedControl<CheckBox>("AutoRecognizeSongsCheckBox");
    private CheckBox EnableAutomaticSongSplittingCheckBox => SettingsView.GetNamedControl<CheckBox>("EnableAutomaticSongSplittingCheckBox");
    private CheckBox PreventSleepCheckBox => SettingsView.GetNamedControl<CheckBox>("PreventSleepCheckBox");
    private CheckBox ContinueTrackNumberingCheckBox => SettingsView.GetNamedControl<CheckBox>("ContinueTrackNumberingCheckBox");
    private CheckBox AutoMergeSplitFragmentsCheckBox => SettingsView.GetNamedControl<CheckBox>("AutoMergeSplitFragmentsCheckBox");
    private ComboBox BitrateComboBox => SettingsView.GetNamedControl<ComboBox>("BitrateComboBox");
    private ComboBox FormatComboBox => SettingsView.GetNamedControl<ComboBox>("FormatComboBox");
    private ComboBox FlacCompressionComboBox => SettingsView.GetNamedControl<ComboBox>("FlacCompressionComboBox");
    private ComboBox LanguageSelectionComboBox => SettingsView.GetNamedControl<ComboBox>("LanguageSelectionComboBox");
    private ComboBox RecordingDeviceComboBox => SettingsView.GetNamedControl<ComboBox>("RecordingDeviceComboBox");
    private ComboBox SmtcSourceComboBox => SettingsView.GetNamedControl<ComboBox>("SmtcSourceComboBox");
    private ComboBox FilenamePatternComboBox => SettingsView.GetNamedControl<ComboBox>("FilenamePatternComboBox");
    private ComboBox UnidentifiedFilenamePatternComboBox => SettingsView.GetNamedControl<ComboBox>("UnidentifiedFilenamePatternComboBox");
    private TextBlock FilenamePreviewText => SettingsView.GetNamedControl<TextBlock>("FilenamePreviewText");
    private TextBlock UnidentifiedFilenamePreviewText => SettingsView.GetNamedControl<TextBlock>("UnidentifiedFilenamePreviewText");
    private TextBlock OutputStructurePreviewText => SettingsView.GetNamedControl<TextBlock>("OutputStructurePreviewText");
    private FrameworkElement BitratePanel => SettingsView.GetNamedControl<FrameworkElement>("BitratePanel");
    private FrameworkElement FlacCompressionPanel => SettingsView.GetNamedControl<FrameworkElement>("FlacCompressionPanel");
    private FrameworkElement NoQualitySettingPanel => SettingsView.GetNamedControl<FrameworkElement>("NoQualitySettingPanel");

    /// <summary>
    /// Raised by the segmentation logic when the active profile switches between SMTC and
    /// audio-based.
    /// </summary>
    private void OnActiveSegmentationProfileChanged(
        object? sender, ActiveSegmentationProfileChangedEventArgs e)
    {
        // Field updates and control changes run inside the action passed to RunOnUiThread, since
        // the controls belong to the window.
        RunOnUiThread(() =>
        {
            // Cached before the two refresh calls, so RefreshAutoSourceStatusLabel already sees
            // the new profile.
            _lastSegmentationIsSmtc = e.IsSmtc;
            RefreshAutoSourceStatusLabel();
            // The == true comparison makes a null recording service count as not recording. In
            // that case the cache just set is cleared again and the label shows the not-recording
            // text.
            UpdateActiveProfileTextForRecording(_recordingService?.IsRecording == true, e.IsSmtc);
        });
    }

    /// <summary>
    /// A null isSmtc while recording takes the audio branch, because only isSmtc == true selects
    /// the SMTC profile name.
    /// </summary>
    private void UpdateActiveProfileTextForRecording(bool isRecording, bool? isSmtc)
    {
        // Returns without touching the cache or the status label when the settings control is not
        // available.
        if (ActiveProfileTextBlock == null) return;
        if (!isRecording)
        {
            // Clearing the cache here is what makes _lastSegmentationIsSmtc null whenever
            // recording is off.
            _lastSegmentationIsSmtc = null;
            ActiveProfileTextBlock.Text = R("TextActiveProfileNotRecording");
            RefreshAutoSourceStatusLabel();
            return;
        }
        _lastSegmentationIsSmtc = isSmtc;
        // For example, isSmtc false gives the ProfileAudio text unless the fallback check below
        // replaces it.
        var raw = isSmtc == true ? R("ProfileSmtc") : R("ProfileAudio");
        // The fallback applies only when all of these hold: the profile is not SMTC, SMTC is
        // enabled in settings, and the recording service reports the SMTC recording session as
        // locked.
        if (isSmtc != true && (_appSettings?.EnableSmtc ?? false) && _recordingService?.IsSmtcRecordingSessionLocked == true)
        {
            // Traditional source but SMTC session was paused — fallback detection
            var smtcStatus = _recordingService?.CurrentSmtcPlaybackStatus;
            // Only the Paused status switches the label to the fallback text. Any other status, or
            // a null status, keeps the plain audio profile name.
            if (smtcStatus == Windows.Media.Control.GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused)
                raw = R("ProfileAudioPausedFallback");
        }
        // The chosen profile name is inserted into the TextActiveProfileFmt format string, then
        // the source status label is refreshed.
        ActiveProfileTextBlock.Text = RF("TextActiveProfileFmt", raw);
        RefreshAutoSourceStatusLabel();
    }
}
