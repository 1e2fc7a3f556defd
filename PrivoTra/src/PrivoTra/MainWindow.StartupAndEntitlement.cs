/*
 * Handles the main window's startup wiring and its trial and license entitlement state. The
 * constructor loads and normalizes settings, creates the recording, activation and scheduler
 * services, and fills the settings controls from saved values. It then subscribes to recording
 * service events and hooks the default playback device's volume. Server entitlement answers go
 * through ApplyEntitlementStatus, which either marks the app licensed or hands trial counts to
 * ApplyServerTrialUsage, then pushes the result into the recording service, saves settings and
 * refreshes the activation UI. FetchServerConfigAsync copies server-tuned limits onto the same
 * shared settings object and skips the request within 24 hours of its last success.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.IO.Compression;
using PrivoTra.ViewModels;
using NAudio.CoreAudioApi;
using System.Windows.Controls.Primitives;

namespace PrivoTra
{
    public partial class MainWindow : Window
    {
        private ObservableCollection<RecordedTrackViewModel> _uiTracks = new();
        private readonly object _uiTracksLock = new object();
        private DateTime _lastVolumeUpdate = DateTime.MinValue;

        private readonly Random _rng = new Random();
        private string _lastPersistentStatus = "Ready";
        private readonly RecordingSessionLedger _recordingSessionLedger = new RecordingSessionLedger();
        private DateTime _recordingSessionStartedAtUtc = DateTime.MaxValue;
        private string _lastSavedTrackDisplay = string.Empty;
        private string _lastSavedTrackStatusSuffix = string.Empty;

        /// <summary>
        /// Starts true so control events raised while the constructor fills the settings controls
        /// can tell they are not user edits; the constructor clears it once population is done.
        /// </summary>
        private bool _isInitializing = true;
        /// <summary>
        /// Time the trial remaining count was last cached; reset to DateTime.MinValue whenever the
        /// app becomes licensed and the trial cache is dropped.
        /// </summary>
        private DateTime _trialCacheTime = DateTime.MinValue;
        /// <summary>
        /// Empty until FetchServerConfigAsync receives a non-blank endpoint;
        /// QueryEntitlementStatusAsync passes whatever value is here, empty included.
        /// </summary>
        private string _entitlementStatusEndpoint = string.Empty;
        private DateTime _lastTrialUpsellShownAt = DateTime.MinValue;
        /// <summary>
        /// DateTime.MinValue makes the first 24-hour age check in FetchServerConfigAsync fail, so
        /// the first call always reaches the server.
        /// </summary>
        private DateTime _lastConfigFetchTime = DateTime.MinValue;
        private readonly StartProfileService _startProfileService;

        /// <summary>
        /// Merges a server trial count into local settings under _trialUsageLock. Without a newer
        /// reset epoch, local usage can only go up: limit 9, remaining 4 gives server usage 5; with
        /// local usage 7 the result stays 7, a warning is logged and 2 remain. A newer epoch wipes
        /// local counters and takes the server count as-is. The limit is always stored as 9,
        /// whatever serverLimit is.
        /// </summary>
        private void ApplyServerTrialUsage(int serverLimit, int serverRemaining, string source, long resetEpoch = 0)
        {
            // Negative remaining is treated as zero and the result is floored at zero, so limit 9
            // with remaining -3 counts as 9 used.
            int serverRecorded = Math.Max(0, serverLimit - Math.Max(0, serverRemaining));

            lock (_trialUsageLock)
            {
                // Only a strictly newer epoch counts, so receiving the same reset again does not
                // wipe usage a second time.
                bool acceptedReset = resetEpoch > _appSettings.TrialResetEpoch;
                if (acceptedReset)
                {
                    _appSettings.TotalRecordedCount = 0;
                    _appSettings.PendingTrialConsumptions = 0;
                    _appSettings.PendingTrialRequestIds?.Clear();
                    _appSettings.TrialResetEpoch = resetEpoch;
                    LogService.Info($"[Trial] Applied authoritative server reset epoch {resetEpoch} from {source}.");
                }

                // Without a reset, the higher of local and server usage wins, capped at 9; with a
                // reset, the server figure is used directly.
                int effective = acceptedReset
                    ? serverRecorded
                    : Math.Min(9, Math.Max(_appSettings.TotalRecordedCount, serverRecorded));
                // Only true when local usage beat the server value, i.e. the server reported less
                // usage than this machine already recorded.
                if (effective > serverRecorded)
                {
                    LogService.Warning(
                        $"[Trial] Ignoring lower server usage from {source}: server={serverRecorded}/9, local={_appSettings.TotalRecordedCount}/9");
                }

                _appSettings.TrialLimit = 9;
                _appSettings.TotalRecordedCount = effective;
                _cachedTrialRemaining = Math.Max(0, 9 - effective);
                _trialCacheTime = DateTime.UtcNow;
            }

            // Activated installs keep their unlimited entitlement; only trial installs get the new
            // remaining count pushed to the recorder.
            if (!_appSettings.IsActivated)
            {
                _recordingService.ApplyRecordingEntitlement(false, _cachedTrialRemaining);
            }
        }

        /// <summary>
        /// Case-insensitive match; a null or any other state string returns false, as do the two
        /// helpers below.
        /// </summary>
        private static bool IsLicensedState(string? state)
        {
            return string.Equals(state, "licensed", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsTrialState(string? state)
        {
            return string.Equals(state, "trial", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Used only when the server sends no remaining count, to tell an expired trial from an
        /// unknown non-licensed state.
        /// </summary>
        private static bool IsTrialExpiredState(string? state)
        {
            return string.Equals(state, "trial_expired", StringComparison.OrdinalIgnoreCase);
        }

        private async System.Threading.Tasks.Task<EntitlementStatusResult> QueryEntitlementStatusAsync()
        {
            return await _activationService.GetEntitlementStatusAsync(_entitlementStatusEndpoint);
        }

        /// <summary>
        /// Sets IsActivated strictly from whether the state is "licensed". A licensed answer drops
        /// all trial caches and pending trial consumptions, then copies license details and the
        /// machine fingerprint. Any other state either merges the server's trial counts or, for
        /// trial_expired without counts, marks the trial as used up. The recording service, saved
        /// settings and activation UI are then updated in that order.
        /// </summary>
        private void ApplyEntitlementStatus(EntitlementStatusResult entitlement, string source, bool updateUi = true)
        {
            bool licensed = IsLicensedState(entitlement.State);
            _appSettings.IsActivated = licensed;
            // A non-licensed answer clears the last validation time as well as the activation
            // flag.
            _appSettings.LastValidatedAt = licensed ? DateTime.UtcNow : null;

            if (licensed)
            {
                // Clearing pending trial consumptions and request ids means nothing queued during
                // a trial is settled after the app becomes licensed.
                _cachedTrialRemaining = null;
                _trialCacheTime = DateTime.MinValue;
                _appSettings.PendingTrialConsumptions = 0;
                _appSettings.PendingTrialRequestIds.Clear();
                SyncLicenseDetailsFromEntitlement(entitlement);
                // A fingerprint failure is only logged so the rest of the licensed state is still
                // applied and saved.
                try
                {
                    var fingerprint = MachineInfo.GetFingerprint();
                    _appSettings.ActivationFingerprint = fingerprint.ToJson();
                }
                catch (Exception ex)
                {
                    LogService.Warning("[Entitlement] Failed to refresh activation fingerprint from " + source, ex);
                }
            }
            else
            {
                // Set before the branches below, so the TrialLimit check in the expired branch
                // always sees 9 and raises local usage to at least 9.
                _appSettings.TrialLimit = 9;
                if (entitlement.Remaining.HasValue)
                {
                    // A missing limit falls back to 9; ApplyServerTrialUsage stores 9 as the limit
                    // either way.
                    int limit = entitlement.Limit ?? 9;
                    ApplyServerTrialUsage(limit, entitlement.Remaining.Value, source, entitlement.ResetEpoch);
                }
                else if (IsTrialExpiredState(entitlement.State))
                {
                    if (_appSettings.TrialLimit > 0)
                    {
                        _appSettings.TotalRecordedCount = Math.Max(_appSettings.TotalRecordedCount, _appSettings.TrialLimit);
                    }
                    _cachedTrialRemaining = 0;
                    _trialCacheTime = DateTime.UtcNow;
                }
            }

            // Licensed passes null, meaning no cap. Only a "trial" state that carried a remaining
            // count passes the cached remaining value; trial_expired, unknown states and
            // counts-less answers pass 0. Example: state trial, limit 9, remaining 3, local usage
            // 2 gives effective usage 6 and passes 3.
            _recordingService.ApplyRecordingEntitlement(
                licensed,
                licensed ? null : (IsTrialState(entitlement.State) && entitlement.Remaining.HasValue ? _cachedTrialRemaining ?? 0 : 0));

            // Saved only after every field above is set, so the stored settings reflect one
            // complete entitlement answer.
            _settingsService.SaveSettings(_appSettings);

            if (updateUi)
            {
                // Runs the UI refresh inline when already on the dispatcher thread and marshals it
                // otherwise, since entitlement checks can finish on a background thread.
                if (Dispatcher.CheckAccess())
                    UpdateActivationUI();
                else
                    RunOnUiThread(UpdateActivationUI);
            }
        }

        /// <summary>
        /// Marks the app activated with unlimited recording when a validation succeeded but gave no
        /// paid entitlement to apply, so no license details are copied. Like the licensed path
        /// above, it clears pending trial consumptions and the trial cache, saves, then refreshes
        /// the UI.
        /// </summary>
        private void ApplyLegacyActivatedFallback(string source, bool updateUi = true)
        {
            _appSettings.IsActivated = true;
            _recordingService.ApplyRecordingEntitlement(true, null);
            _appSettings.LastValidatedAt = DateTime.UtcNow;
            _appSettings.PendingTrialConsumptions = 0;
            _appSettings.PendingTrialRequestIds.Clear();
            _cachedTrialRemaining = null;
            _trialCacheTime = DateTime.MinValue;
            try
            {
                var fingerprint = MachineInfo.GetFingerprint();
                _appSettings.ActivationFingerprint = fingerprint.ToJson();
            }
            catch (Exception ex)
            {
                LogService.Warning("[Activation] Failed to save fallback activation fingerprint from " + source, ex);
            }

            _settingsService.SaveSettings(_appSettings);

            if (updateUi)
            {
                if (Dispatcher.CheckAccess())
                    UpdateActivationUI();
                else
                    RunOnUiThread(UpdateActivationUI);
            }
        }

        /// <summary>
        /// Returns false without changing any state for a blank key or a failed validation. On
        /// success it prefers the paid entitlement built from the validation result and uses the
        /// activated fallback only when none could be built, then returns true.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> TryApplyLegacyValidationFallbackAsync(string? licenseKey, string source, string successLogMessage, bool updateUi = true)
        {
            if (string.IsNullOrWhiteSpace(licenseKey))
                return false;

            var validationResult = await _activationService.ValidateLicenseAsync(licenseKey);
            if (!validationResult.Success)
                return false;

            // The caller's success message is logged at warning level.
            LogService.Warning(successLogMessage);
            var paidEntitlement = validationResult.ToPaidEntitlement();
            if (paidEntitlement is not null)
            {
                ApplyEntitlementStatus(paidEntitlement, source, updateUi);
            }
            else
            {
                ApplyLegacyActivatedFallback(source, updateUi);
            }

            return true;
        }

        /// <summary>
        /// True only when the trial result converts to a paid entitlement; a null result gives
        /// false.
        /// </summary>
        private bool IsLicensedTrialCompatResult(TrialStatusResult? result)
        {
            return result?.ToPaidEntitlement() is not null;
        }

        /// <summary>
        /// InstallReported is set and saved only after a successful report, so a failed or throwing
        /// attempt is tried again on the next call. Exceptions are logged and not rethrown.
        /// </summary>
        private async System.Threading.Tasks.Task ReportInstallOnceAsync()
        {
            try
            {
                if (_appSettings.InstallReported)
                {
                    LogService.Info("Install report skipped (already reported)");
                    return;
                }

                LogService.Info("Install report attempt...");
                if (await _activationService.ReportInstallAsync())
                {
                    _appSettings.InstallReported = true;
                    _settingsService.SaveSettings(_appSettings);
                    LogService.Info("Install report success.");
                    return;
                }

                LogService.Info("Install report not successful.");
            }
            catch (Exception ex)
            {
                LogService.Error("Install report exception", ex);
            }
        }

        /// <summary>
        /// Overlays server-tuned values onto the shared settings object. The fetch time is stored
        /// only after a successful response, so failures and Success=false answers are retried on
        /// the next call.
        /// </summary>
        private async System.Threading.Tasks.Task FetchServerConfigAsync()
        {
            try
            {
                // Example: a success 10 hours ago returns here without a request and without the
                // UI refresh the other paths do.
                if ((DateTime.UtcNow - _lastConfigFetchTime).TotalHours < 24)
                {
                    LogService.Info("[CONFIG] Using cached server config (fetched < 24h ago)");
                    return;
                }

                LogService.Info("[CONFIG] Fetching server config...");
                var config = await _activationService.GetServerConfigAsync();
                LogService.Info($"[CONFIG] Success={config.Success}, TrialLimit={config.TrialLimit}, OfflineGraceHours={config.OfflineGraceHours?.ToString() ?? "null"}, RevalidateDays={config.RevalidateDays?.ToString() ?? "null"}");

                if (config.Success)
                {
                    // Each optional field below replaces the current value only when present and
                    // non-blank or positive, so an omitted field keeps the previous setting.
                    if (!string.IsNullOrWhiteSpace(config.EntitlementStatusEndpoint))
                    {
                        _entitlementStatusEndpoint = config.EntitlementStatusEndpoint.Trim();
                        LogService.Info("[CONFIG] Entitlement endpoint loaded: " + _entitlementStatusEndpoint);
                    }
                    if (config.OfflineGraceHours.HasValue)
                        _appSettings.OfflineGraceHours = config.OfflineGraceHours.Value;
                    if (config.RevalidateDays.HasValue)
                        _appSettings.RevalidateEveryDays = config.RevalidateDays.Value;
                    if (!string.IsNullOrWhiteSpace(config.PurchaseUrl))
                        _appSettings.PurchaseUrl = config.PurchaseUrl;
                    if (config.UpsellPriceCurrent.HasValue && config.UpsellPriceCurrent.Value > 0m)
                        _appSettings.UpsellPriceCurrent = config.UpsellPriceCurrent.Value;
                    if (config.UpsellPriceOriginal.HasValue && config.UpsellPriceOriginal.Value > 0m)
                        _appSettings.UpsellPriceOriginal = config.UpsellPriceOriginal.Value;
                    if (!string.IsNullOrWhiteSpace(config.UpsellPriceCurrency))
                        _appSettings.UpsellPriceCurrency = config.UpsellPriceCurrency.Trim();
                    if (!string.IsNullOrWhiteSpace(config.UpsellCtaText))
                        _appSettings.UpsellCtaText = config.UpsellCtaText.Trim();

                    // The trial limit stays fixed at 9; config.TrialLimit is only written to the
                    // log above.
                    _appSettings.TrialLimit = 9;

                    // Each numeric value has a floor: rate limit and cache hours and cooldown at
                    // least 1, timeout and initial backoff at least 5, max backoff at least 60. A
                    // lower value, such as a 3 second timeout, is ignored and the old setting
                    // stays.
                    if (config.ApiRateLimitSeconds.HasValue && config.ApiRateLimitSeconds.Value >= 1)
                    {
                        _appSettings.ApiRateLimitSeconds = config.ApiRateLimitSeconds.Value;
                        LogService.Info($"[CONFIG] API Rate Limit updated to {config.ApiRateLimitSeconds.Value}s");
                    }
                    if (config.ApiTimeoutSeconds.HasValue && config.ApiTimeoutSeconds.Value >= 5)
                    {
                        _appSettings.ApiTimeoutSeconds = config.ApiTimeoutSeconds.Value;
                        LogService.Info($"[CONFIG] API Timeout updated to {config.ApiTimeoutSeconds.Value}s");
                    }
                    if (config.RateLimitInitialBackoffSeconds.HasValue && config.RateLimitInitialBackoffSeconds.Value >= 5)
                        _appSettings.RateLimitInitialBackoffSeconds = config.RateLimitInitialBackoffSeconds.Value;
                    if (config.RateLimitMaxBackoffSeconds.HasValue && config.RateLimitMaxBackoffSeconds.Value >= 60)
                        _appSettings.RateLimitMaxBackoffSeconds = config.RateLimitMaxBackoffSeconds.Value;
                    if (config.AcrKeyCacheHours.HasValue && config.AcrKeyCacheHours.Value >= 1)
                    {
                        _appSettings.AcrKeyCacheHours = config.AcrKeyCacheHours.Value;
                        LogService.Info($"[CONFIG] ACR Key Cache updated to {config.AcrKeyCacheHours.Value}h");
                    }
                    if (config.Acr429CooldownMinutes.HasValue && config.Acr429CooldownMinutes.Value >= 1)
                        _appSettings.Acr429CooldownMinutes = config.Acr429CooldownMinutes.Value;

                    // Settings are saved before the fetch time is recorded, then the recording
                    // service receives the updated settings object.
                    _settingsService.SaveSettings(_appSettings);
                    _lastConfigFetchTime = DateTime.UtcNow;
                    LogService.Info("[CONFIG] Server config cached successfully");
                    _recordingService.UpdateSettings(_appSettings);
                    RunOnUiThread(() => UpdateActivationUI());
                    return;
                }

                // The Success=false and exception paths still refresh the activation UI through
                // the dispatcher.
                LogService.Info("[CONFIG] Server config returned Success=false");
                RunOnUiThread(() => UpdateActivationUI());
            }
            catch (Exception ex)
            {
                LogService.Error("[CONFIG] Failed to fetch server config", ex);
                RunOnUiThread(() => UpdateActivationUI());
            }
        }

        private string _animBaseTitle = "Track";

        private readonly Color _defaultColor = (Color)ColorConverter.ConvertFromString("#424242");
        private readonly Color _recordingColor = (Color)ColorConverter.ConvertFromString("#FF4444");

        private ApplicationAudioSource[] _applicationSources = [];
        private DateTime _lastSettingChangeTime = DateTime.MinValue;

        private readonly SolidColorBrush _activeColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF9800"));
        private readonly SolidColorBrush _savingColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF9800"));
        private readonly SolidColorBrush _savedColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#BF6F00"));
        private DateTime _lastTrackNotReadyPromptUtc = DateTime.MinValue;
        private readonly Dictionary<int, RecordedTrackViewModel> _trackVmCache = new();

        private readonly string URL_WEBSITE = "https://www.vendor.example/";
        private readonly string URL_PURCHASE = "https://www.vendor.example/buy/";
        private readonly string URL_SUPPORT = "https://www.vendor.example/support/";
        private readonly string URL_USER_GUIDE = "https://www.vendor.example/user-guide/";
        private double _leftIndicatorDisplay = 10;
        private double _rightIndicatorDisplay = 10;
        private readonly object _recordingUiStateLock = new object();
        private bool _editingSmtcProfileForUi = true;
        private object[] _currentLastTrackMessageArgs = Array.Empty<object>();
        private object[] _lastToastMessageArgs = Array.Empty<object>();
        private AutoFollowUiState _lastAutoFollowUiState = AutoFollowUiState.Waiting;
        /// <summary>
        /// A ConditionalWeakTable entry lasts only as long as its view model is referenced
        /// elsewhere, so rank state needs no manual removal.
        /// </summary>
        private readonly System.Runtime.CompilerServices.ConditionalWeakTable<RecordedTrackViewModel, PreviewRankState> _previewRankStates = new();
        /// <summary>
        /// A one-slot semaphore, so only one trial settlement runs at a time and waiting can be
        /// awaited instead of blocking like a lock.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim _trialSettlementLock = new(1, 1);
        /// <summary>
        /// Monitor lock that ApplyServerTrialUsage holds while it reads and writes trial counters
        /// and the remaining cache.
        /// </summary>
        private readonly object _trialUsageLock = new();
        private DateTime _lastAmbientVisualizerUpdate = DateTime.MinValue;
        private DateTime _lastRecordingLevelMeterUpdate = DateTime.MinValue;
        private DateTime _lastRecordingMuteStateProbe = DateTime.MinValue;
        private DateTime _recordingClipHoldUntil = DateTime.MinValue;
        private DateTime _recordingUnmutePeakGuardUntil = DateTime.MinValue;
        private readonly RecordingVolumeNotification _volumeNotification = new();

        // --- INIT & CLOSING ---

        private class FormatOption
        {
            public string Display { get; set; } = "";
            public string Value { get; set; } = "";
            /// <summary>
            /// Header rows carry an empty Value and IsGroupHeader true; selectable rows carry the
            /// format name in both Display and Value.
            /// </summary>
            public bool IsGroupHeader { get; set; }
            public string Group { get; set; } = "";
        }

        /// <summary>
        /// Order matters here: settings are loaded and normalized before any service is built,
        /// because the recording service and start profile service take the same settings object.
        /// Controls are filled while _isInitializing is true, then events and services are hooked
        /// up. The constructor does not await any network work.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            DataContext = this; // Enable Binding for IsRecording, TotalRecordedCount, etc.
            HookRecordViewEvents();
            if (PlayPauseBtn != null)
            {
                _playButtonGlowEffect = new DropShadowEffect
                {
                    Color = Color.FromRgb(198, 140, 63),
                    BlurRadius = 18,
                    ShadowDepth = 0,
                    Opacity = 0
                };
                PlayPauseBtn.Effect = _playButtonGlowEffect;
            }

            // 1. Load Settings
            _settingsService = new SettingsService();
            _appSettings = _settingsService.LoadSettings();
            // A saved SMTC source filter is cleared and saved at startup, so automatic source
            // choice is always used.
            if (!string.IsNullOrWhiteSpace(_appSettings.SmtcSourceFilter))
            {
                _appSettings.SmtcSourceFilter = string.Empty;
                _settingsService.SaveSettings(_appSettings);
                LogService.Info("[Settings][Startup] SMTC source filter reset to Auto because source selection is hidden.");
            }

            // On an OS without SMTC support the feature is turned off and the SMTC profile is no
            // longer marked as the last one edited, and this is saved before any UI reads it.
            if (_appSettings.EnableSmtc && !SmtcCapability.IsSupportedByCurrentOs())
            {
                _appSettings.EnableSmtc = false;
                _appSettings.LastEditedSmtcProfileInUi = false;
                _settingsService.SaveSettings(_appSettings);
                LogService.Warning("[Settings][Startup] SMTC disabled automatically. " + SmtcCapability.GetUnsupportedReason());
            }

            _startProfileService = new StartProfileService(_appSettings);

            LogService.Info($"[Settings][Startup] Loaded recording settings. OutputFormat='{_appSettings.OutputFormat}', Bitrate={_appSettings.Bitrate}k, Normalize={_appSettings.EnableLoudnessNormalization}, SaveLosslessWav={_appSettings.SaveLosslessWav}, OutputPath='{_appSettings.OutputPath}'");

            // 2. Init Services
            _audioDeviceManager = new AudioDeviceManager();
            _recordingService = new RecordingService(_appSettings, _audioDeviceManager);
            _activationService = new ActivationService("main", "YOUR_APP_ID");
            SubscribeRecordingStateChanges();

            // Populate ComboBox with available formats
            var formatItems = new List<FormatOption>
            {
                new FormatOption { Display = R("FormatGroupStandard"), Value = "", IsGroupHeader = true }
            };
            // The list reads standard header, standard formats, lossless header, lossless formats,
            // so each group header sits directly above its formats.
            formatItems.AddRange(AudioFormatCatalog.StandardOutputFormats.Select(format => new FormatOption
            {
                Group = R("FormatGroupStandard"),
                Display = format,
                Value = format
            }));
            formatItems.Add(new FormatOption { Display = R("FormatGroupLossless"), Value = "", IsGroupHeader = true });
            formatItems.AddRange(AudioFormatCatalog.LosslessOutputFormats.Select(format => new FormatOption
            {
                Group = R("FormatGroupLossless"),
                Display = format,
                Value = format
            }));

            FormatComboBox.ItemsSource = formatItems;
            // A saved format that matches no option value (case-insensitive) is replaced with MP3
            // and saved before selection.
            if (!formatItems.Any(x => string.Equals(x.Value, _appSettings.OutputFormat, StringComparison.OrdinalIgnoreCase)))
            {
                _appSettings.OutputFormat = "MP3";
                _settingsService.SaveSettings(_appSettings);
            }
            FormatComboBox.SelectedValue = _appSettings.OutputFormat;

            // 3. Setup UI from Settings
            InitializeAudioDeviceList();
            InitializeApplicationSources();
            InitializeLanguageSelectionUi();
            OutputLocationTextBox.Text = _appSettings.OutputPath;
            SaveWavCheckBox.IsChecked = _appSettings.SaveLosslessWav;
            OrganizeWavCheckBox.IsChecked = _appSettings.OrganizeWavInSubfolder;
            OrganizeWavCheckBox.IsEnabled = _appSettings.SaveLosslessWav;
            OrganizeWavCheckBox.Opacity = _appSettings.SaveLosslessWav ? 1.0 : 0.5;
            OrganizeFilesCheckBox.IsChecked = _appSettings.OrganizeByArtistAlbum;
            OrganizeByDateCheckBox.IsChecked = _appSettings.OrganizeByDate;
            ContinueTrackNumberingCheckBox.IsChecked = _appSettings.ContinueTrackNumberingFromPreviousTrack;
            AutoMergeSplitFragmentsCheckBox.IsChecked = _appSettings.AutoMergeSplitFragments;
            NormalizeLoudnessCheckBox.IsChecked = _appSettings.EnableLoudnessNormalization;

            // Set Bitrate
            foreach (ComboBoxItem item in BitrateComboBox.Items)
            {
                // Matched by comparing the item's Tag text with the saved bitrate; with no match
                // no bitrate item is selected.
                if (item.Tag.ToString() == _appSettings.Bitrate.ToString())
                {
                    item.IsSelected = true;
                    break;
                }
            }

            foreach (ComboBoxItem item in FlacCompressionComboBox.Items)
            {
                string? levelTag = item.Tag?.ToString();
                // The saved level is clamped to 0..8 before matching, so a saved 12 selects the
                // item tagged 8.
                if (levelTag == Math.Clamp(_appSettings.FlacCompressionLevel, 0, 8).ToString())
                {
                    item.IsSelected = true;
                    break;
                }
            }
            EnableSmtcCheckBox.IsChecked = _appSettings.EnableSmtc;
            AutoRecognizeSongsCheckBox.IsChecked = !_appSettings.DisableAutomaticSongRecognition;
            EnableAutomaticSongSplittingCheckBox.IsChecked = _appSettings.EnableAutomaticSongSplitting;

            // Cleared again in memory only, without a save.
            _appSettings.SmtcSourceFilter = string.Empty;

            // Initialize Segmentation fields
            _isInitializing = true; // Ensure ComboBox selection doesn't trigger save immediately and overwrite

            // The profile editor starts on the SMTC profile only when SMTC is enabled, and that
            // choice is written back to settings.
            _editingSmtcProfileForUi = _appSettings.EnableSmtc;
            _appSettings.LastEditedSmtcProfileInUi = _editingSmtcProfileForUi;
            EditSmtcProfileRadioButton.IsChecked = _editingSmtcProfileForUi;
            EditTraditionalProfileRadioButton.IsChecked = !_editingSmtcProfileForUi;
            LoadSegmentationUiFromProfile(GetProfileForUi(_editingSmtcProfileForUi));
            ApplySmtcCapabilityToSettingsUi();

            PreventSleepCheckBox.IsChecked = _appSettings.PreventSleepWhileRecording;

            // Load SMTC Filter
            foreach (var item in SmtcSourceComboBox.Items)
            {
                if (item is ComboBoxItem cbi)
                {
                    // The filter is empty here, so only an item whose Tag text is empty matches;
                    // otherwise the fallback below selects the first item.
                    if (cbi.Tag?.ToString() == _appSettings.SmtcSourceFilter)
                    {
                        cbi.IsSelected = true;
                        break;
                    }
                }
            }

            // Fallback if nothing selected (e.g. empty or unknown)
            if (SmtcSourceComboBox.SelectedItem == null && SmtcSourceComboBox.Items.Count > 0)
            {
                SmtcSourceComboBox.SelectedIndex = 0; // Default to "Auto"
            }

            // FilenamePattern - use Text (editable) and fallback if empty
            FilenamePatternComboBox.Text = _appSettings.FilenamePattern;
            // Default patterns are applied to the combo box text only; settings keep the blank
            // value until something saves them.
            if (string.IsNullOrWhiteSpace(FilenamePatternComboBox.Text))
            {
                FilenamePatternComboBox.Text = "%Artist% - %Title%";
            }
            UnidentifiedFilenamePatternComboBox.Text = _appSettings.UnidentifiedFilenamePattern;
            if (string.IsNullOrWhiteSpace(UnidentifiedFilenamePatternComboBox.Text))
            {
                UnidentifiedFilenamePatternComboBox.Text = "Recording%RecordingNumber%";
            }

            // Check Bitrate State initially
            CheckBitrateEnabled();

            // Cleared before the event subscriptions below, and cleared again after the scheduler
            // starts.
            _isInitializing = false; // Done initializing UI

            // Start Volume Notifications
            StartVolumeNotifications();

            // Service Events
            _recordingService.VolumePeakChanged += OnVolumePeakChanged;
            _recordingService.StatusMessageChanged += OnStatusMessageChanged;
            _recordingService.SongSaved += OnSongSaved;
            // The recording service calls back into the window to reserve a trial track; the
            // reserved event then refreshes the activation UI and starts a background trial sync
            // on the UI thread without awaiting it.
            _recordingService.ReserveTrialTrack = TryReserveLocalTrialTrack;
            _recordingService.TrialTrackReserved += (_, _) => RunOnUiThread(() =>
            {
                UpdateActivationUI();
                SyncTrialInBackgroundAsync();
            });
            _recordingService.SaveFailed += OnSaveFailed;
            _recordingService.RecordingStarted += OnRecordingStarted;
            _recordingService.RecordingStopped += OnRecordingStopped;
            _recordingService.ActiveSegmentationProfileChanged += OnActiveSegmentationProfileChanged;
            _recordingService.LibraryShouldRefresh += OnLibraryShouldRefresh;
            _recordingService.TrackCoverUpdated += OnTrackCoverUpdated;
            _recordingService.ConvertingMetadataPreview += OnConvertingMetadataPreview;
            _recordingService.TrackPersisted += OnTrackPersisted;
            _recordingService.ActualRecordingStarted += OnActualRecordingStarted;
            _recordingService.ActualRecordingPaused += OnActualRecordingPaused;
            _recordingService.RecordingSegmentCompleted += OnRecordingSegmentCompleted;
            _recordingService.RecordingSegmentDiscarded += OnRecordingSegmentDiscarded;
            _recordingService.AutoFollowStatusChanged += OnAutoFollowStatusChanged;
            // Requested after every recording service event is hooked, so refresh results reach
            // their handlers.
            RequestLibraryRefresh(LibraryRefreshReason.Startup);

            Closed += OnMainWindowClosed;
            Loaded += OnMainWindowLoaded;
            SourceInitialized += OnSourceInitialized;
            StateChanged += OnWindowStateChanged;
            SizeChanged += OnWindowSizeChanged;

            // Init System Volume Listener via Core Audio
            try
            {
                // Failure to open the default playback device is logged and shown in the status
                // label instead of aborting startup, leaving no system volume listener.
                _deviceEnumerator = new MMDeviceEnumerator();
                _defaultDevice = _deviceEnumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                _masterVolume = _defaultDevice.AudioEndpointVolume;

                // Hook to volume changes
                _masterVolume.OnVolumeNotification += OnSystemVolumeNotification;
            }
            catch (Exception ex)
            {
                if (StatusLabel != null) StatusLabel.Text = R("ErrAudioDevice");
                LogService.Error("Audio Device Init Error", ex);
            }

            _playbackTimer = new DispatcherTimer();
            // Created and given its tick handler here but not started.
            _playbackTimer.Interval = TimeSpan.FromMilliseconds(250); // Fast enough for smooth block updates
            _playbackTimer.Tick += OnPlaybackTimerTick;

            InitializeBreathingAnimation();
            UpdateActivationUI();
            CheckBitrateEnabled(); // Initial check

            // --- ScheduleTab & SchedulerService ---
            _schedulerService = new SchedulerService(_recordingService);
            _schedulerService.PersistenceFailed += OnSchedulerPersistenceFailed;
            ScheduleGrid.ItemsSource = _schedulerService.Tasks;
            // Started during construction, so scheduled tasks can run before the window has
            // loaded.
            _schedulerService.Start();
            _isInitializing = false;
            ResetSettingsDirty();

            ActiveProfileTextBlock.Text = R("TextActiveProfileNotRecording"); // Default message

            UpdateFilenamePreview();
        }

    }
}
