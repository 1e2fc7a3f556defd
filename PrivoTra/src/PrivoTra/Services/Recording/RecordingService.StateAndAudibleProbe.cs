/*
 * Gets credentials for the recognition service and tracks which application is audibly playing, so
 * that SMTC-based track splitting follows the app that is really heard. For credentials, the
 * network is used only when no service exists and no retry gate is active, and a valid server
 * reply is written to a file in AppData so that later failures can fall back to it. For audible
 * tracking, a periodic timer and short 100 ms bursts both go through ScheduleAudibleProbe, which
 * starts UpdateAudibleSource on the thread pool unless an earlier probe is still running.
 * UpdateAudibleSource turns each WASAPI session snapshot into a debounced app hint for the SMTC
 * monitor. When the audible app keeps disagreeing with the SMTC session during non-silent SMTC
 * recording, it first tries a lock rebind and otherwise downgrades to traditional splitting.
 * StartAudibleProbeTimer must run before ticks can do any work, because it creates the session
 * probe; probe and burst state is shared under _audiblePollLock.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using PrivoTra.Core;
using NAudio.Wave;
using System.Windows.Threading;
using JsonIgnore = System.Text.Json.Serialization.JsonIgnoreAttribute;
using System.Linq;
using NAudio.CoreAudioApi;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using NAudio.MediaFoundation;
using System.Threading;
using Windows.Media.Control;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Net.Http;
using System.Net.NetworkInformation;


namespace PrivoTra
{
    public partial class RecordingService : IDisposable
    {
        private const int ACR_KEY_CACHE_HOURS = 24; // Cache hours for key stored in AppData

        /// <summary>
        /// Set after a failed key fetch. Together with _acrKeyRetryAfterUtc it keeps
        /// InitializeAcrCloudServiceAsync on the cache-only path until the retry time passes; a
        /// successful network or cache load clears it.
        /// </summary>
        private bool _isAcrKeyFetchFailed = false;

        /// <summary>
        /// Period of the steady probe timer; the first tick fires at once, then every 350 ms while
        /// the timer lives.
        /// </summary>
        private const int AUDIBLE_POLL_INTERVAL_MS = 350;
        /// <summary>
        /// Burst mode probes every 100 ms for up to 1000 ms after the latest trigger, to find a new
        /// audible app quickly.
        /// </summary>
        private const int AUDIBLE_BURST_INTERVAL_MS = 100;
        private const int AUDIBLE_BURST_DURATION_MS = 1000;
        /// <summary>
        /// Burst probes shorten the hint debounce to at most 300 ms, instead of the SMTC policy's
        /// CandidateStableMs or the 1500 ms default.
        /// </summary>
        private const int AUDIBLE_BURST_FAST_HINT_STABLE_MS = 300;
        /// <summary>
        /// Peak level a session must exceed to count as audible; snapshots at or below it are
        /// treated as silent.
        /// </summary>
        private const float AUDIBLE_MIN_PEAK = 0.001f;
        private System.Threading.Timer? _audiblePollTimer;
        /// <summary>
        /// Single-flight flag read and written only under _audiblePollLock; while it is true, new
        /// probe requests are dropped.
        /// </summary>
        private bool _audiblePollInProgress;
        private AudioSessionProbe? _audioSessionProbe;
        private AudibleSourceSnapshot? _latestAudibleSource;
        /// <summary>
        /// UTC time when the audible app first stopped matching the effective SMTC app. It is
        /// cleared on a match, on a missing snapshot and after a rebind, and compared against
        /// AUDIBLE_MISMATCH_GRACE.
        /// </summary>
        private DateTime? _audibleMismatchSinceUtc;
        /// <summary>
        /// Committed hint: a process name that has stayed the candidate for the debounce window,
        /// case-insensitively, and has been pushed to the SMTC monitor.
        /// </summary>
        private string? _audibleAppHint;
        private CancellationTokenSource? _audibleBurstCts;
        private string? _lastAudibleMissReason;
        /// <summary>
        /// Most recent candidate process name; it becomes the committed hint once it has stayed
        /// unchanged long enough.
        /// </summary>
        private string? _audibleAppHintCandidate;
        /// <summary>
        /// Start of the current run of probes with no audible process; the committed hint is
        /// dropped only after this run lasts the debounce window.
        /// </summary>
        private DateTime? _audibleAppHintNullSinceUtc;
        private ApplicationAudioSource? _sessionApplicationSource;
        private long _lastSlowAudioWriteLogTicks;

        private CaptureBoundaryObservation? _boundaryLastDelivered;
        private CaptureBoundaryObservation? _boundaryLastProcessed;
        private BoundaryPlaybackTiming? _boundaryPlaybackTiming;

        private const double ONLINE_RECOGNITION_CLIP_SECONDS = 12.0;
        private const double EARLY_RECOGNITION_PROBE_END_SECONDS = 15.0;
        private const double EARLY_RECOGNITION_PROBE_START_SECONDS = 3.0;
        private const double LATE_RECOGNITION_PROBE_END_SECONDS = 60.0;
        private const double LATE_RECOGNITION_PROBE_START_SECONDS = 48.0;
        private const int WRITER_BUSY_BACKOFF_MS = 500;
        private const int WRITER_BUSY_LOG_THROTTLE_MS = 2000;
        private bool _skipCurrentCallbackAfterStart;
        private const int START_DEBOUNCE_HOLD_MS_SMTC = 10;
        private const int START_DEBOUNCE_HOLD_MS_TRADITIONAL = 20;
        private const int START_DEBOUNCE_HOLD_MS_FORCE_WINDOW = 40;
        private float _startDebounceHoldMaxPeak;
        private bool _startDebounceHoldWasForceWindow;
        private const int WRITER_UNAVAILABLE_BUFFER_MS = 3000;
        private const int WRITER_UNAVAILABLE_LOG_THROTTLE_MS = 2000;
        private bool _writerUnavailableCircuitOpen;
        private IAudioFileWriter? _earlyProbeWriter;
        private string? _earlyProbeRawWavPath;
        private string? _earlyProbeTargetWavPath;
        private bool _earlyProbeCompleted = false;
        private IAudioFileWriter? _lateProbeWriter;
        private string? _lateProbeRawWavPath;
        private string? _lateProbeTargetWavPath;
        private bool _lateProbeCompleted = false;
        private int _earlyProbeWriteErrorCount;
        private int _lateProbeWriteErrorCount;

        private DateTime? _smtcLockLostSinceUtc = null;

        private bool _smtcLockLostGraceLogged = false;

        private const double CaptureHealthGapThresholdMs = 250.0;
        private int _captureHealthSessionActive;
        private long _captureHealthSessionStartedTicks;
        private long _captureHealthLastCallbackTicks;
        private long _captureHealthSessionRawBytes;
        private long _captureHealthSessionProcessedBytes;
        private long _captureHealthSessionCallbackCount;
        private long _captureHealthSessionZeroByteCallbacks;
        private long _captureHealthSessionGapCount;
        private long _captureHealthSessionGapTicks;
        private long _captureHealthSessionMaxGapTicks;
        private int _captureHealthRawBytesPerSecond;
        private int _captureHealthProcessedBytesPerSecond;

        private long _captureHealthSegmentId;
        private long _captureHealthSegmentFirstCallbackTicks;
        private long _captureHealthSegmentLastCallbackTicks;
        private long _captureHealthSegmentProcessedBytes;
        private long _captureHealthSegmentWrittenBytes;
        private long _captureHealthSegmentQuietFilteredBytes;
        private long _captureHealthSegmentWriterUnavailableBytes;
        private long _captureHealthSegmentCallbackCount;
        private long _captureHealthSegmentGapCount;
        private long _captureHealthSegmentGapTicks;
        private long _captureHealthSegmentMaxGapTicks;
        private int _captureHealthSegmentProcessedBytesPerSecond;
        private int _captureHealthSegmentWriterBytesPerSecond;

        private const int MinValidCoverDimensionPixels = 100;

        #region Fields

        private IAudioCaptureBackend? capture;
        private volatile IAudioFileWriter? writer;
        private RecordingSegmentAudioContext? _currentAudioContext;
        #endregion

        #region Fields

        private bool isSilent = true;
        private int songCount = 0;

        private OrderedAudioStream? _audioStream;
        private float _listeningMaxPeakSinceLastLog = 0f;
        private bool _wasWaitingForAudio = false;

        private int _sessionRecordingSequence = 0;

        private int _activeSegmentRecordingSequence = 0;

        private DateTime? _pendingCutUtcForNextFile = null;

        private DateTime? _pendingMetadataBoundaryUtcForNextFile = null;
        private SmtcSessionIdentity? _pendingSmtcSuccessor = null;

        private string? _pendingCutSourceForNextFile = null;

        private volatile bool _cutPendingFinalize = false;

        private int _stopInProgress = 0;

        private long _forceStartNewFileUntilTicks = 0;

        private const int SMTC_METADATA_SAMPLE_MAX = 50;

        private long _currentSegmentId = 0;

        private long _lastFinalizedSegmentId = 0;

        private FinalizeReason _lastFinalizeReason = FinalizeReason.Unknown;
        private AcrCloudService? _acrService;
        private AppSettings? _appSettings;
        private readonly IAudioDeviceManager _deviceManager;
        private readonly IAudioRecordingFactory _audioFactory;

        private string? _startupOutputPathWarningTarget = null;

        private bool? _lastNotifiedActiveSegmentationIsSmtc = null;
        private IAudioCaptureBackend? _captureFailureStopRequested;
        #endregion

        private bool _disposed = false;

        private int _entitlementStopRequested = 0;
        private long _entitlementSessionId = 0;

        private const long LongRecordingSafeWavBytes = 3_500_000_000L; // 3.5 GB safe cap (well below 4 GB RIFF cap)
        private bool _longRecordingSessionActive = false;
        private int _longRecordingBaseRecordingSequence = 0;

        private int _metadataRetryWorkerActive = 0;
        private const int MetadataRetryMaxAttempts = 5;

        private bool _forceNoProxy = false;

        private PendingSplit? _pendingSplit;
        private long _pendingSplitToken;
        private PendingTransportBoundary? _pendingTransportBoundary;
        private bool _completingTransportBoundary;
        private long _preReadyBufferedBytes;
        private const int PRE_READY_BUFFER_MAX_MS = 2500;
        private const int PRE_READY_MEDIA_CHANGE_GUARD_MS = 80;
        private const int PRE_READY_BUFFER_MAX_BYTES = 2500000;
        private const int LIBRARY_REFRESH_DEBOUNCE_MS = 200;
        private System.Threading.Timer? _libraryRefreshDebounceTimer;
        private SegmentContext? _currentSegmentContext;
        private SegmentContext? _lastFinalizedSegmentContext;
        private DeferredPcmTail? _deferredPcmTail;
        private IAudioFileWriter? _deferredTailWriter;
        private long? _sharedBoundaryFrame;
        private byte[]? _sharedBoundaryCarry;
        private WaveFormat? _sharedBoundaryCarryFormat;
        private System.Threading.Timer? _silenceDeadlineTimer;
        private MediaInfo? _validatedSmtcCover;
        private DateTime _validatedSmtcCoverReceivedUtc;
        private bool _recordingSmtcSourceLockActive;
        private const int PAUSE_COOLDOWN_MS = 200;
        private bool _currentSegmentationIsSmtc;
        private bool _keepSmtcSessionLock;
        private SmtcMonitor? _smtcMonitor;
        private bool _smtcInitialized;
        private MediaInfo? _latestSmtcMetadata;
        private MediaInfo? _currentRecordingMetadata;
        private DateTime _currentRecordingStartTime = DateTime.MinValue;
        private DateTime? _currentSegmentStartUtc = null;
        private string? _lastSmtcUpdateSourceAppId;
        private const double LegacyFirstBindingWindowSeconds = 10.0;
        private const double StartupIdentitySettleSeconds = 0.5;
        private string? _lastBoundSmtcTrackKey;
        private string? _lastSmtcIdentityTrackKey;
        private SmtcSegmentationEvidence? _segmentationEvidence;
        private DateTime _nextSegmentationEvidenceReadUtc;
        private IAudioFileWriter? _silenceFallbackWriter;
        private int _segmentationEvidenceReadInProgress;
        private const int PreviousTrackConfirmationMs = 2500;
        private bool _earlySmtcUpgradeAppliedForCurrentFile;
        private bool _earlySmtcDowngradeAppliedForCurrentFile;
        private DateTime? _earlySmtcUpgradedAtUtc;
        private string? _earlySmtcUpgradeCandidateId;
        private DateTime? _earlySmtcUpgradeCandidateFirstSeenUtc;
        private string? _strongCandidateKey;
        private DateTime? _strongCandidateFirstSeenUtc;
        private string? _smtcStrongKey;
        private DateTime? _nonStrongSinceUtc;
        private const double StrongHoldStaleSeconds = 5.0;
        private DateTime? _strongLossSuspectSinceUtc;
        private System.Threading.Timer? _timelinePollTimer;
        private bool _timelinePollInProgress;
        private object? _timelineSession;
        private const int SECONDARY_TRIGGER_SUPPRESS_MS = 3000;
        private AutoFollowUiState? _autoFollowLastUiState;
        private string? _autoFollowLastUiAppId;
        private bool _bufferClosedTransportAudio;
        private const int WATCHDOG_TIMEOUT_SECONDS = 15;
        private const int WATCHDOG_WARNING_SECONDS = 10;
        private const int DEVICE_RECOVERY_DELAY_MS = 200;
        private DispatcherTimer? _watchdogTimer;
        private bool _isAutoRecovering;

        /// <summary>
        /// Win32 hard-link creation; the Unicode charset binds the wide-character entry point, and
        /// SetLastError lets callers read the failure code through Marshal.GetLastWin32Error. The
        /// security-attributes argument is reserved and passed as zero.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "CreateHardLink", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CreateHardLink(string lpFileName, string lpExistingFileName, nint lpSecurityAttributes);

        /// <summary>
        /// The cache file sits in the roaming AppData folder, in the same directory that
        /// GetAcrKeyAppDataDir returns, so creating that directory first lets the write succeed.
        /// </summary>
        private static string GetAcrKeyCachePath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "PrivoTraUltimate",
                "acr_key_cache.json");
        }

        private static string GetAcrKeyAppDataDir()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "PrivoTraUltimate");
        }

        /// <summary>
        /// Cache freshness comes from the file's last write time, not from anything inside the
        /// JSON. With the 24-hour default, a file written 30 hours ago is rejected before it is
        /// read. A cached entry is used only if Success is true and Host, AccessKey and
        /// AccessSecret are all non-empty. Read or parse errors are logged and give false.
        /// </summary>
        private async Task<bool> TryLoadAcrKeyFromCacheAsync()
        {
            string cachePath = GetAcrKeyCachePath();
            if (!File.Exists(cachePath))
            {
                return false;
            }

            try
            {
                var fileAge = DateTime.UtcNow - File.GetLastWriteTimeUtc(cachePath);
                // A configured AcrKeyCacheHours overrides the constant; with no settings loaded,
                // the constant applies.
                int cacheHours = _appSettings?.AcrKeyCacheHours ?? ACR_KEY_CACHE_HOURS;
                if (fileAge > TimeSpan.FromHours(cacheHours))
                {
                    return false;
                }

                var cachedJson = await File.ReadAllTextAsync(cachePath);
                var cachedResult = JsonConvert.DeserializeObject<AcrKeyResult>(cachedJson);

                if (cachedResult != null && cachedResult.Success &&
                    !string.IsNullOrEmpty(cachedResult.Host) &&
                    !string.IsNullOrEmpty(cachedResult.AccessKey) &&
                    !string.IsNullOrEmpty(cachedResult.AccessSecret))
                {
                    _acrService = new AcrCloudService(cachedResult.Host, cachedResult.AccessKey, cachedResult.AccessSecret);
                    LogService.Info($"[ACR] Service initialized with cached key from host {cachedResult.Host}.");
                    // A working cached key clears the failure flag, so the next call that lacks a
                    // service may try the network again.
                    _isAcrKeyFetchFailed = false;
                    return true;
                }
            }
            catch (Exception cacheEx)
            {
                LogService.Warning($"[ACR] Failed to load ACR key from cache: {cacheEx.Message}");
            }

            return false;
        }

        /// <summary>
        /// Returns true as soon as a service exists, so repeated calls after success do no I/O.
        /// Otherwise it either uses the cache only (while a recent failure's retry gate is active)
        /// or fetches from the server, falling back to the cache on every failure path. Each path
        /// that ends in false leaves _isAcrKeyFetchFailed set; the 429, non-success HTTP and
        /// exception paths also push _acrKeyRetryAfterUtc forward.
        /// </summary>
        private async Task<bool> InitializeAcrCloudServiceAsync()
        {
            if (_acrService != null) return true;

            // Skip network fetch if a recent attempt already failed — rely on cache fallback.
            // Retry is blocked until the retry-after time has passed.
            if (_isAcrKeyFetchFailed && DateTime.UtcNow < _acrKeyRetryAfterUtc)
            {
                // The same freshness and field checks as TryLoadAcrKeyFromCacheAsync, written
                // inline; a missing, stale or invalid cache returns false without touching the
                // network.
                string cachePath = GetAcrKeyCachePath();
                if (File.Exists(cachePath))
                {
                    try
                    {
                        var fileAge = DateTime.UtcNow - File.GetLastWriteTimeUtc(cachePath);
                        int cacheHours = _appSettings?.AcrKeyCacheHours ?? ACR_KEY_CACHE_HOURS;
                        if (fileAge <= TimeSpan.FromHours(cacheHours))
                        {
                            var json = await File.ReadAllTextAsync(cachePath);
                            var cached = JsonConvert.DeserializeObject<AcrKeyResult>(json);
                            if (cached != null && cached.Success &&
                                !string.IsNullOrEmpty(cached.Host) &&
                                !string.IsNullOrEmpty(cached.AccessKey) &&
                                !string.IsNullOrEmpty(cached.AccessSecret))
                            {
                                _acrService = new AcrCloudService(cached.Host, cached.AccessKey, cached.AccessSecret);
                                LogService.Info($"[ACR] Service initialized with cached key from host {cached.Host}.");
                                return true;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        CoreLog.Warning("[ACR] Failed to load cached key", ex);
                    }
                }
                return false;
            }

            LogService.Info("[ACR] Fetching active key from server...");
            try
            {
                // The client's default headers persist across requests, so the User-Agent is added
                // only once; a parse failure is ignored and the request goes out without it.
                if (!_httpClient.DefaultRequestHeaders.UserAgent.Any())
                {
                    try { _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64)"); } catch { }
                }


                var requestMessage = new HttpRequestMessage(HttpMethod.Get, _getActiveKeyUrlStatic);

                var response = await _httpClient.SendAsync(requestMessage);

                // Handle 429 rate limit: honor Retry-After, block until server cooldown ends, fallback to cache
                if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
                {
                    // Default cooldown when the server gives no usable Retry-After. A delta value
                    // is taken as is, for example 120 seconds gives a 2-minute gate. An absolute
                    // date is used only if it lies between now and 6 hours ahead, so a date 10
                    // hours away keeps the 5-minute default.
                    TimeSpan retryAfter = TimeSpan.FromMinutes(5);
                    if (response.Headers.RetryAfter != null)
                    {
                        if (response.Headers.RetryAfter.Delta.HasValue)
                        {
                            retryAfter = response.Headers.RetryAfter.Delta.Value;
                        }
                        else if (response.Headers.RetryAfter.Date.HasValue)
                        {
                            TimeSpan until = response.Headers.RetryAfter.Date.Value.UtcDateTime - DateTime.UtcNow;
                            if (until > TimeSpan.Zero && until < TimeSpan.FromHours(6))
                            {
                                retryAfter = until;
                            }
                        }
                    }
                    // The gate is set before the cache fallback. If the cache works, the new
                    // service makes later calls return early at the top, so the gate only matters
                    // when the cache also fails.
                    _acrKeyRetryAfterUtc = DateTime.UtcNow.Add(retryAfter);
                    if (await TryLoadAcrKeyFromCacheAsync())
                    {
                        return true;
                    }
                    LogService.Error("[ACR] Failed to fetch key: 429 Too Many Requests");
                    _isAcrKeyFetchFailed = true;
                    return false;
                }

                // Other HTTP failures get a fixed 2-minute gate, but only after the cache fallback
                // has also failed.
                if (!response.IsSuccessStatusCode)
                {
                    if (await TryLoadAcrKeyFromCacheAsync())
                    {
                        return true;
                    }
                    LogService.Error($"[ACR] Failed to fetch key: HTTP {(int)response.StatusCode}");
                    _acrKeyRetryAfterUtc = DateTime.UtcNow.AddMinutes(2);
                    _isAcrKeyFetchFailed = true;
                    return false;
                }

                var jsonResponse = await response.Content.ReadAsStringAsync();
                var keyResult = JsonConvert.DeserializeObject<AcrKeyResult>(jsonResponse);

                // The reply must pass the same four checks used for cached entries, so only a
                // reply that a later cache load would accept is saved.
                if (keyResult != null && keyResult.Success &&
                    !string.IsNullOrEmpty(keyResult.Host) &&
                    !string.IsNullOrEmpty(keyResult.AccessKey) &&
                    !string.IsNullOrEmpty(keyResult.AccessSecret))
                {
                    _acrService = new AcrCloudService(keyResult.Host, keyResult.AccessKey, keyResult.AccessSecret);
                    // Persist to cache only on success
                    try
                    {
                        // The raw response text is saved verbatim, so the file holds exactly the
                        // JSON shape that TryLoadAcrKeyFromCacheAsync deserializes. A failed write
                        // leaves the new in-memory service working.
                        Directory.CreateDirectory(GetAcrKeyAppDataDir());
                        await File.WriteAllTextAsync(GetAcrKeyCachePath(), jsonResponse);
                    }
                    catch { /* cache failure is non-fatal */ }
                    LogService.Info($"A service initialized with key from host {keyResult.Host}.");
                    _isAcrKeyFetchFailed = false;
                    return true;
                }


                // Reached when the server answered with success but the payload failed validation.
                // The cache is tried, and on failure the call is marked as failed without setting
                // a new retry time.
                if (await TryLoadAcrKeyFromCacheAsync())
                {
                    return true;
                }

                LogService.Error($"Failed to get active key: {keyResult?.Message}");
                _isAcrKeyFetchFailed = true;
                return false;
            }
            catch (Exception ex)
            {
                // Covers transport errors, timeouts and JSON parse errors from any step above. The
                // cache is tried first, and the 2-minute gate is set only if it fails.
                if (await TryLoadAcrKeyFromCacheAsync())
                {
                    return true;
                }
                LogService.Error($"[ACR] Failed to fetch key", ex);
                _isAcrKeyFetchFailed = true;
                _acrKeyRetryAfterUtc = DateTime.UtcNow.AddMinutes(2);
                return false;
            }
        }

        #region Methods, Split Logic, Platform Initialization, Helpers

        /// <summary>
        /// Atomically claims the single probe slot under the shared lock. It returns false when a
        /// probe is already running, so callers drop their request instead of queueing it.
        /// </summary>
        private bool TryBeginAudibleProbeWork()
        {
            lock (_audiblePollLock)
            {
                if (_audiblePollInProgress) return false;
                _audiblePollInProgress = true;
                return true;
            }
        }

        /// <summary>
        /// Releases the slot claimed by TryBeginAudibleProbeWork; it is always reached through the
        /// finally in ScheduleAudibleProbe, so a throwing probe cannot block later ones.
        /// </summary>
        private void EndAudibleProbeWork()
        {
            lock (_audiblePollLock)
            {
                _audiblePollInProgress = false;
            }
        }

        /// <summary>
        /// Fire-and-forget: the calling timer or event thread never waits for WASAPI enumeration,
        /// and any exception from UpdateAudibleSource is swallowed. If the slot is taken, the
        /// request is lost; the next timer tick or burst iteration will try again.
        /// </summary>
        private void ScheduleAudibleProbe(bool allowFastHintCommit, string origin)
        {
            if (!TryBeginAudibleProbeWork()) return;

            _ = Task.Run(() =>
            {
                try
                {
                    UpdateAudibleSource(allowFastHintCommit, origin);
                }
                catch
                {
                    // Best-effort probing — never block recording.
                }
                finally
                {
                    EndAudibleProbeWork();
                }
            });
        }

        /// <summary>
        /// Each call pushes the burst deadline to now plus 1000 ms, but only the call that finds no
        /// CTS starts a loop. Triggers at t=0 and t=600 ms therefore share one loop that runs until
        /// about t=1600 ms. One immediate fast-commit probe is requested on every call, even when a
        /// loop already runs.
        /// </summary>
        private void TriggerAudibleProbeBurst(string reason)
        {
            if (!_appSettings.EnableSmtc) return;
            if (capture == null) return;

            var now = DateTime.UtcNow;
            bool startedLoop = false;
            lock (_audiblePollLock)
            {
                _audibleBurstUntilUtc = now.AddMilliseconds(AUDIBLE_BURST_DURATION_MS);
                if (_audibleBurstCts == null)
                {
                    _audibleBurstCts = new CancellationTokenSource();
                    startedLoop = true;
                }
            }

            ScheduleAudibleProbe(true, $"burst:{reason}:immediate");
            if (!startedLoop) return;

            // The CTS is read again outside the lock; if a stop cleared it in between, no loop is
            // started.
            var cts = _audibleBurstCts;
            if (cts == null) return;

            LogService.Info($"[Audible] Burst probe started ({AUDIBLE_BURST_INTERVAL_MS}ms x {AUDIBLE_BURST_DURATION_MS}ms). reason='{reason}'");
            _ = Task.Run(async () =>
            {
                try
                {
                    while (!cts.IsCancellationRequested)
                    {
                        DateTime until;
                        lock (_audiblePollLock)
                        {
                            until = _audibleBurstUntilUtc;
                        }
                        // The deadline is re-read on every pass, so triggers that arrive during
                        // the loop lengthen it.
                        if (DateTime.UtcNow >= until) break;

                        var snapshot = _latestAudibleSource;
                        // The loop ends early once a snapshot names a process above the peak
                        // threshold, because the audible app has been found. This snapshot may
                        // come from a probe started by the timer rather than by the burst.
                        if (snapshot != null &&
                            !string.IsNullOrWhiteSpace(snapshot.ProcessName) &&
                            snapshot.PeakValue > AUDIBLE_MIN_PEAK)
                        {
                            break;
                        }

                        ScheduleAudibleProbe(true, $"burst:{reason}");
                        // Cancelling through the token wakes the delay at once with
                        // TaskCanceledException.
                        await Task.Delay(AUDIBLE_BURST_INTERVAL_MS, cts.Token);
                    }
                }
                catch (TaskCanceledException)
                {
                    // Expected when the probe timer is stopped or restarted.
                }
                catch
                {
                    // Best-effort burst polling — never affect recording flow.
                }
                finally
                {
                    lock (_audiblePollLock)
                    {
                        // Cleanup happens only if the field still holds this loop's CTS. After a
                        // stop, a start or a newer burst installs a different one, and disposing
                        // or nulling that would end the newer loop.
                        if (ReferenceEquals(_audibleBurstCts, cts))
                        {
                            try { cts.Dispose(); } catch { }
                            _audibleBurstCts = null;
                            _audibleBurstUntilUtc = DateTime.MinValue;
                        }
                    }
                    LogService.Info($"[Audible] Burst probe ended. reason='{reason}'");
                }
            });
        }

        // ==========================================
        // [Audible probe] Timer that polls the audible WASAPI session while capture is active.
        // ==========================================

        private void StartAudibleProbeTimer()
        {
            lock (_audiblePollLock)
            {
                // Stop runs under the same lock; the lock is re-entrant on one thread, so the
                // nested acquire does not deadlock. The existing timer, burst loop and hint state
                // are cleared before a new timer is created.
                StopAudibleProbeTimer();
                // The session probe is created once and reused across restarts; only the timer is
                // rebuilt.
                if (_audioSessionProbe == null)
                {
                    _audioSessionProbe = new AudioSessionProbe(_deviceManager);
                }
                // The slot is forced free so that a probe abandoned by an earlier timer cannot
                // block the new timer's first tick.
                _audiblePollInProgress = false;
                try { _audibleBurstCts?.Cancel(); } catch { }
                try { _audibleBurstCts?.Dispose(); } catch { }
                _audibleBurstCts = null;
                _audibleBurstUntilUtc = DateTime.MinValue;

                _audiblePollTimer = new System.Threading.Timer(
                    OnAudibleProbeTick,
                    null,
                    dueTime: 0,
                    period: AUDIBLE_POLL_INTERVAL_MS);
                LogService.Info($"[Audible] Probe timer started ({AUDIBLE_POLL_INTERVAL_MS}ms)");
            }
        }

        /// <summary>
        /// Besides disposing the timer, clears the mismatch timer, the latest snapshot, the
        /// committed hint and the log and rebind throttles. It also tells the SMTC monitor that no
        /// hint exists, so a stopped capture leaves no stale preference behind.
        /// </summary>
        private void StopAudibleProbeTimer()
        {
            lock (_audiblePollLock)
            {
                if (_audiblePollTimer != null)
                {
                    try { _audiblePollTimer.Dispose(); } catch { }
                    _audiblePollTimer = null;
                    LogService.Info("[Audible] Probe timer stopped");
                }
                _audiblePollInProgress = false;
                try { _audibleBurstCts?.Cancel(); } catch { }
                try { _audibleBurstCts?.Dispose(); } catch { }
                _audibleBurstCts = null;
                _audibleBurstUntilUtc = DateTime.MinValue;
                _audibleMismatchSinceUtc = null;
                _latestAudibleSource = null;
                _audibleAppHint = null;
                _lastAudibleRebindUtc = DateTime.MinValue;
                _lastAudibleMissLogUtc = DateTime.MinValue;
                _lastAudibleMissReason = null;
                _smtcMonitor?.SetAudibleAppHint(null);
            }
        }

        /// <summary>
        /// Timer callback on a thread-pool thread; it does nothing while SMTC is disabled or no
        /// capture backend exists. Steady ticks use the normal debounce rather than the fast one.
        /// </summary>
        private void OnAudibleProbeTick(object? state)
        {
            if (!_appSettings.EnableSmtc) return;
            if (capture == null) return;

            ScheduleAudibleProbe(false, "timer");
        }

        /// <summary>
        /// Runs one probe and then, in order: saves the snapshot, logs misses, debounces the app
        /// hint, tracks mismatch against the effective SMTC session, asks the monitor to reselect,
        /// and finally may rebind or downgrade. The snapshot field is written without a lock, so
        /// readers such as HasAudiblePlayingLikeEvidence see whichever probe finished last.
        /// </summary>
        private void UpdateAudibleSource(bool allowFastHintCommit, string origin)
        {
            var probe = _audioSessionProbe;
            if (probe == null) return;

            var snapshot = probe.TryGetTopAudibleSessionWithFallback(
                _appSettings.SelectedAudioDeviceId,
                AUDIBLE_MIN_PEAK,
                out int sessionsCount,
                out bool usedFallback);

            _latestAudibleSource = snapshot;
            var utcNow = DateTime.UtcNow;
            if (snapshot == null)
            {
                var reason = sessionsCount <= 0 ? "no_sessions" : "no_audible_candidate";
                if (usedFallback) reason = $"fallback_{reason}";
                // Miss logs are throttled: one is written when the reason changes or when 2
                // seconds have passed. Repeated "no_sessions" misses at 350 ms ticks therefore log
                // about once every 2 seconds.
                var shouldLogMiss = !string.Equals(_lastAudibleMissReason, reason, StringComparison.OrdinalIgnoreCase)
                                    || (utcNow - _lastAudibleMissLogUtc) >= TimeSpan.FromSeconds(2);
                if (shouldLogMiss)
                {
                    _lastAudibleMissReason = reason;
                    _lastAudibleMissLogUtc = utcNow;
                    var currentDevice = usedFallback ? "fallback_to_default" : (_appSettings.SelectedAudioDeviceId ?? "(default)");
                    LogService.Info($"[Audible] Probe miss. reason='{reason}', sessions={sessionsCount}, origin='{origin}', device='{currentDevice}'");
                }
            }
            else
            {
                _lastAudibleMissReason = null;
                if (usedFallback)
                {
                    LogService.Info($"[Audible] Probe success via fallback. process='{snapshot.ProcessName}', peak={snapshot.PeakValue:F4}");
                }
            }

            var appHintCandidate = snapshot?.ProcessName;
            if (string.IsNullOrWhiteSpace(appHintCandidate))
            {
                appHintCandidate = null;
            }

            // Debounce window: the monitor's CandidateStableMs, or 1500 ms with no monitor, capped
            // at 300 ms for burst probes. For example, with 1500 ms and 350 ms ticks, a candidate
            // first seen at t=0 is committed at the t=1750 ms tick.
            var hintStableMs = _smtcMonitor?.SwitchPolicy.CandidateStableMs ?? 1500;
            if (allowFastHintCommit)
            {
                hintStableMs = Math.Min(hintStableMs, AUDIBLE_BURST_FAST_HINT_STABLE_MS);
            }
            if (appHintCandidate == null)
            {
                if (_audibleAppHintNullSinceUtc == null)
                {
                    _audibleAppHintNullSinceUtc = utcNow;
                }
            }
            else
            {
                _audibleAppHintNullSinceUtc = null;
            }

            // A new candidate (compared case-insensitively) restarts its stability clock; the same
            // name seen again keeps the original start time.
            if (!string.Equals(_audibleAppHintCandidate, appHintCandidate, StringComparison.OrdinalIgnoreCase))
            {
                _audibleAppHintCandidate = appHintCandidate;
                _audibleAppHintCandidateSinceUtc = utcNow;
            }

            bool appHintChanged = false;
            if (appHintCandidate == null)
            {
                // The committed hint is cleared only after silence or missing sessions have lasted
                // the whole window, so a short gap between tracks keeps it.
                if (_audibleAppHintNullSinceUtc != null &&
                    (utcNow - _audibleAppHintNullSinceUtc.Value).TotalMilliseconds >= hintStableMs &&
                    !string.IsNullOrWhiteSpace(_audibleAppHint))
                {
                    _audibleAppHint = null;
                    _smtcMonitor?.SetAudibleAppHint(null);
                    appHintChanged = true;
                }
            }
            else if ((utcNow - _audibleAppHintCandidateSinceUtc).TotalMilliseconds >= hintStableMs &&
                     !string.Equals(_audibleAppHint, appHintCandidate, StringComparison.OrdinalIgnoreCase))
            {
                _audibleAppHint = appHintCandidate;
                _smtcMonitor?.SetAudibleAppHint(appHintCandidate);
                appHintChanged = true;
            }

            // No audible snapshot resets the mismatch timer: silence is not counted as
            // disagreement, and the downgrade check below cannot run.
            if (snapshot == null)
            {
                _audibleMismatchSinceUtc = null;
                return;
            }

            // With no monitor or an empty effective app id, this is always false, so the mismatch
            // timer starts for any audible process.
            var isMatch = IsAudibleSourceMatchingEffectiveSession(snapshot);
            if (!isMatch)
            {
                if (_audibleMismatchSinceUtc == null)
                {
                    _audibleMismatchSinceUtc = utcNow;
                }
            }
            else
            {
                _audibleMismatchSinceUtc = null;
            }

            if (_smtcMonitor != null)
            {
                var mismatchActive = IsAudibleMismatchActive(utcNow);
                if (appHintChanged || mismatchActive)
                {
                    // Reselect is rate-limited by AUDIBLE_RESELECT_MIN_INTERVAL and needs a
                    // committed hint. A mismatch with no hint triggers no reselect.
                    if ((utcNow - _lastAudibleReselectUtc) >= AUDIBLE_RESELECT_MIN_INTERVAL)
                    {
                        if (!string.IsNullOrWhiteSpace(_audibleAppHint))
                        {
                            _lastAudibleReselectUtc = utcNow;
                            _smtcMonitor.RefreshEffectiveSession();
                        }
                    }
                }
            }

            // Downgrade only when currently recording with SMTC segmentation, audio is not
            // silent, and the mismatch persisted past the grace window.
            if (_currentSegmentationIsSmtc &&
                writer != null &&
                !isSilent &&
                _audibleMismatchSinceUtc != null &&
                (utcNow - _audibleMismatchSinceUtc.Value) >= AUDIBLE_MISMATCH_GRACE)
            {
                // Prefer a non-destructive SMTC lock rebind when audible app hint is stable.
                // Only downgrade if rebind fails or no target is currently resolvable.
                if (_smtcMonitor != null &&
                    _smtcMonitor.IsRecordingSessionLocked &&
                    (utcNow - _lastAudibleRebindUtc) >= AUDIBLE_REBIND_MIN_INTERVAL)
                {
                    var rebindTarget = _audibleAppHint;
                    if (!string.IsNullOrWhiteSpace(rebindTarget))
                    {
                        // The throttle stamp is set before the attempt, so a rebind that fails or
                        // throws is not retried until AUDIBLE_REBIND_MIN_INTERVAL has passed.
                        _lastAudibleRebindUtc = utcNow;
                        try
                        {
                            // A successful rebind clears the mismatch timer and returns, so this
                            // probe does not downgrade.
                            if (_smtcMonitor.TryApplyRecordingLockRebind(rebindTarget))
                            {
                                LogService.Info($"[Recording] 🔁 Audible rebind applied: lock -> '{rebindTarget}' (Ground Truth). Suppressing downgrade.");
                                _audibleMismatchSinceUtc = null;
                                return;
                            }
                        }
                        catch
                        {
                            // Best-effort rebind; fallback path below still protects recording continuity.
                        }
                    }
                }

                // Reached when the lock is not held, the rebind is throttled, no hint exists, or
                // the rebind returned false or threw.
                ForceDowngradeToTraditional(
                    utcNow,
                    "Audible source mismatch (rebind failed / no reliable SMTC)");
            }
        }

        /// <summary>
        /// True only after the mismatch has lasted at least AUDIBLE_MISMATCH_GRACE; a mismatch that
        /// started just now does not count.
        /// </summary>
        private bool IsAudibleMismatchActive(DateTime utcNow)
        {
            return _audibleMismatchSinceUtc.HasValue &&
                   (utcNow - _audibleMismatchSinceUtc.Value) >= AUDIBLE_MISMATCH_GRACE;
        }

        /// <summary>
        /// Evidence that the SMTC source is really playing: the latest snapshot must be within
        /// AUDIBLE_PLAYINGLIKE_FRESH_WINDOW of now, above the peak threshold and matching the
        /// effective session. Any failed check gives false.
        /// </summary>
        private bool HasAudiblePlayingLikeEvidence(DateTime utcNow)
        {
            var source = _latestAudibleSource;
            if (source == null) return false;
            if ((utcNow - source.UtcTimestamp) > AUDIBLE_PLAYINGLIKE_FRESH_WINDOW) return false;
            if (source.PeakValue <= AUDIBLE_MIN_PEAK) return false;
            return IsAudibleSourceMatchingEffectiveSession(source);
        }

        /// <summary>
        /// An empty effective app id never matches; process-to-app-id matching is left to
        /// AppIdMatcher.
        /// </summary>
        private bool IsAudibleSourceMatchingEffectiveSession(AudibleSourceSnapshot source)
        {
            var effectiveAppId = _smtcMonitor?.EffectiveSourceAppId ?? "";
            if (string.IsNullOrWhiteSpace(effectiveAppId)) return false;
            return AppIdMatcher.IsMatch(effectiveAppId, source.ProcessName);
        }

        /// <summary>
        /// Picks the app id used at a boundary. While a recording lock is held, the locked app
        /// comes first; otherwise, or if it is empty, the effective app is used. The metadata's own
        /// SourceAppId is the last resort. An exception from the monitor falls through to the
        /// metadata value.
        /// </summary>
        private string ResolveSmtcSourceForBoundary(MediaInfo? meta)
        {
            string resolved = string.Empty;
            try
            {
                resolved = (_smtcMonitor?.IsRecordingSessionLocked ?? false)
                    ? (_smtcMonitor?.RecordingLockedSourceAppId ?? string.Empty)
                    : (_smtcMonitor?.EffectiveSourceAppId ?? string.Empty);

                if (string.IsNullOrWhiteSpace(resolved))
                {
                    resolved = _smtcMonitor?.EffectiveSourceAppId ?? string.Empty;
                }
            }
            catch { resolved = string.Empty; }

            if (string.IsNullOrWhiteSpace(resolved))
            {
                resolved = meta?.SourceAppId ?? string.Empty;
            }
            return resolved;
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure sets the reason: snapshot missing,
        /// stale past AUDIBLE_SMTC_ALIGNMENT_FRESH_WINDOW, too quiet, SMTC source empty, source
        /// mismatch, then metadata mismatch. Mismatch reasons show both names, for example
        /// "source_mismatch:appA!=appB", and carry a "fallback_" prefix when the snapshot came from
        /// the fallback device.
        /// </summary>
        private bool IsSmtcSourceAlignedWithAudible(DateTime utcNow, MediaInfo? meta, out string reason)
        {
            reason = string.Empty;
            var audible = _latestAudibleSource;
            if (audible == null)
            {
                reason = "audible_missing";
                return false;
            }
            if ((utcNow - audible.UtcTimestamp) > AUDIBLE_SMTC_ALIGNMENT_FRESH_WINDOW)
            {
                reason = "audible_stale";
                return false;
            }
            if (audible.PeakValue <= AUDIBLE_MIN_PEAK)
            {
                reason = "audible_below_threshold";
                return false;
            }

            var smtcSource = ResolveSmtcSourceForBoundary(meta);
            if (string.IsNullOrWhiteSpace(smtcSource))
            {
                reason = "smtc_source_missing";
                return false;
            }
            if (!AppIdMatcher.IsMatch(smtcSource, audible.ProcessName))
            {
                reason = audible.UsedFallback
                    ? $"fallback_source_mismatch:{smtcSource}!={audible.ProcessName}"
                    : $"source_mismatch:{smtcSource}!={audible.ProcessName}";
                return false;
            }

            // The metadata source is checked only when present. Metadata with no SourceAppId
            // passes once the resolved source matches.
            var smtcMetaSource = meta?.SourceAppId ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(smtcMetaSource) && !AppIdMatcher.IsMatch(smtcMetaSource, audible.ProcessName))
            {
                reason = audible.UsedFallback
                    ? $"fallback_meta_mismatch:{smtcMetaSource}!={audible.ProcessName}"
                    : $"meta_mismatch:{smtcMetaSource}!={audible.ProcessName}";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Separates reasons where audible data was missing, stale or too quiet from reasons where
        /// the audible app and SMTC clearly disagree. Any mismatch reason, or an empty one, returns
        /// false.
        /// </summary>
        private static bool IsSoftAudibleUnavailableReason(string reason)
        {
            if (string.IsNullOrWhiteSpace(reason)) return false;
            return reason == "audible_missing" ||
                   reason == "audible_stale" ||
                   reason == "audible_below_threshold";
        }
        #endregion
    }
}
