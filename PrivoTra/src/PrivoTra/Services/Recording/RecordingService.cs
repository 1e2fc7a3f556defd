/*
 * Runs a recording session: it opens an audio capture, moves a single RecordingState forward
 * through SetState and gives each saved segment a number from a per-session sequence counter. The
 * constructor applies settings, the entitlement gate and the output path, then starts the metadata
 * retry worker. StartRecording wraps StartRecordingCore in an entitlement session.
 * StartRecordingCore creates the capture, resets the per-session buffers and the sequence,
 * subscribes to the capture events and starts capture before it enters Listening and brings up
 * SMTC. A segment reserves its sequence number under its correlation id when it starts. The save
 * consumes that number, a commit records it, and a discard releases it. All of this sequence state
 * is guarded by _recordingSequenceLock.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using PrivoTra.Services;
using Windows.Media.Control;
using Application = System.Windows.Application;
using PrivoTra.Core.Models;

namespace PrivoTra;

public partial class RecordingService : IDisposable
{
    /// <summary>
    /// Shared cancellation source for the service's background work; it is created once per service
    /// instance rather than once per recording.
    /// </summary>
    private readonly CancellationTokenSource _cancellationTokenSource = new();
    /// <summary>
    /// Tasks that are still running, added by RegisterBackgroundTask and removed by their own
    /// continuations; read it only through SnapshotBackgroundTasks.
    /// </summary>
    private readonly List<Task> _backgroundTasks = new();
    private readonly object _backgroundTasksLock = new();

    /// <summary>
    /// Builds one compact log string from the arbiter counters, for example "stats(req
    /// T/M/S=3/1/0,win T/M/S=2/1/0,cdReject=1,loserComp=0)". T, M and S stand for the timeline,
    /// media-change and silence trigger sources.
    /// </summary>
    private static string FormatCutStats(CutArbiterStats stats)
    {
        return $"stats(req T/M/S={stats.ReqTimeline}/{stats.ReqMediaChange}/{stats.ReqSilence}," +
            $"win T/M/S={stats.WinTimeline}/{stats.WinMediaChange}/{stats.WinSilence}," +
            $"cdReject={stats.CooldownReject},loserComp={stats.LoserCompensation})";
    }

    /// <summary>
    /// Registers a background task so Dispose can await it instead of
    /// returning while work is still touching disposed SDK/service instances.
    /// </summary>
    private void RegisterBackgroundTask(Task task)
    {
        lock (_backgroundTasksLock)
        {
            _backgroundTasks.Add(task);
        }

        // The continuation runs on the default scheduler, not the caller's context, so the removal
        // does not depend on the UI thread. If the task has already finished, the continuation
        // still runs and removes it.
        task.ContinueWith(t =>
        {
            lock (_backgroundTasksLock)
            {
                _backgroundTasks.Remove(t);
            }
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// Returns a copy taken under the lock, so callers can wait on the tasks outside the lock while
    /// continuations keep removing finished entries from the live list.
    /// </summary>
    private Task[] SnapshotBackgroundTasks()
    {
        lock (_backgroundTasksLock)
        {
            return _backgroundTasks.ToArray();
        }
    }

    public event EventHandler<VolumeChangedEventArgs>? VolumePeakChanged;
    public event EventHandler<StatusMessageEventArgs>? StatusMessageChanged;
    public event EventHandler<SongSavedEventArgs>? SongSaved;
    public event EventHandler<SaveFailedEventArgs>? SaveFailed;
    public event EventHandler? RecordingStarted;
    public event EventHandler? RecordingStopped;
    public event EventHandler? LibraryShouldRefresh;
    public event EventHandler<TrackCoverUpdatedEventArgs>? TrackCoverUpdated;
    public event EventHandler<ConvertingMetadataEventArgs>? ConvertingMetadataPreview;

    public event EventHandler? ActualRecordingStarted;
    public event EventHandler? ActualRecordingPaused;
    public event EventHandler? RecordingSegmentCompleted;
    public event EventHandler? RecordingSegmentDiscarded;
    public event EventHandler<AutoFollowStatusEventArgs>? AutoFollowStatusChanged;
    public event EventHandler<ActiveSegmentationProfileChangedEventArgs>? ActiveSegmentationProfileChanged;

    /// <summary>
    /// Created in the constructor with the merge limits set there; the setter is private, so the
    /// instance can be read from outside but not swapped.
    /// </summary>
    public TrackMergeService TrackMergeService { get; private set; }

    /// <summary>
    /// Path of the WAV currently being written; an empty string means no file is assigned.
    /// </summary>
    private string currentWavPath = "";
    private readonly object _correlationLock = new();
    /// <summary>
    /// Keys ignore case, so two spellings of the same Windows path that differ only in case map to
    /// one correlation id.
    /// </summary>
    private readonly Dictionary<string, string> _wavPathToCorrelationId = new(StringComparer.OrdinalIgnoreCase);

    // ★ State: managed ONLY through SetState()
    private readonly object _stateLock = new();
    /// <summary>
    /// Changed only by SetState, which also drives the segment state machine and raises
    /// StateChanged.
    /// </summary>
    public RecordingState CurrentState { get; private set; }
    public event EventHandler<RecordingState>? StateChanged;

    /// <summary>When SMTC is the active segmentation mode, returns true so UI can
    /// prefer SMTC cover over waveform emblem.
    /// </summary>
    public bool CurrentActiveSegmentationIsSmtc => _currentSegmentationIsSmtc;

    /// <summary>Last SMTC playback status (Playing / Paused / …) for emblem + title color.
    /// Null before the first status read or when SMTC is off this session.
    /// </summary>
    public GlobalSystemMediaTransportControlsSessionPlaybackStatus? CurrentSmtcPlaybackStatus =>
        _smtcMonitor?.PlaybackStatus;

    /// <summary>True only while this app session has locked an effective SMTC source.
    /// </summary>
    public bool IsSmtcRecordingSessionLocked => _smtcMonitor?.IsRecordingSessionLocked == true;

    /// <summary>
    /// Raises ActiveSegmentationProfileChanged only when the SMTC flag differs from the last value
    /// sent. Because the stored value is nullable and StartRecordingCore resets it to null, the
    /// first call in a new session always notifies, even if the flag is unchanged.
    /// </summary>
    private void NotifyActiveSegmentationProfileIfChanged()
    {
        bool newIsSmtc = _currentSegmentationIsSmtc;
        if (_lastNotifiedActiveSegmentationIsSmtc == newIsSmtc)
            return;
        _lastNotifiedActiveSegmentationIsSmtc = newIsSmtc;
        ActiveSegmentationProfileChanged?.Invoke(this,
            new ActiveSegmentationProfileChangedEventArgs(_currentSegmentationIsSmtc));
    }

    /// <summary>
    /// ★ Single-point state transition. All state changes must go through this method.
    /// </summary>
    private void SetState(RecordingState newState)
    {
        // Guard only against duplicate state values.
        if (CurrentState == newState) return;

        // The old value is kept only for the log line. The segment state machine is told before
        // the event fires, so StateChanged handlers see it already updated.
        var oldState = CurrentState;
        CurrentState = newState;
        _segmentStateMachine.OnRecordingStateChanged(newState);

        LogService.Info($"[RecordingState] {oldState} → {newState} ({GetCurrentStartArchitectureTag()})");
        // Handlers run on the thread that called SetState.
        StateChanged?.Invoke(this, newState);
    }

    // ACRCloud Identification (raw)
    private readonly string _getActiveKeyUrlStatic = "https://licensing.example/wp-json/license/v1/active-key";
    private DateTime _acrKeyRetryAfterUtc = DateTime.MinValue;

    // ★ Audible Unified System
    private readonly object _audiblePollLock = new();

    private DateTime _lastAudibleReselectUtc = DateTime.MinValue;
    private DateTime _lastAudibleRebindUtc = DateTime.MinValue;
    private DateTime _audibleBurstUntilUtc = DateTime.MinValue;
    private DateTime _lastAudibleMissLogUtc = DateTime.MinValue;
    private DateTime _audibleAppHintCandidateSinceUtc = DateTime.MinValue;
    private readonly object _boundaryTimingLock = new();
    private readonly Dictionary<CutTriggerSource, BoundarySignalTiming> _lastBoundarySignals = new();

    // ★ AudioProcessing watchdog support.
    private string _audioProcessingStage = "idle";

    // ★ StartNewFile（新規WAVへ切替）連打防止。終了ドレン中は切替を抑制する。
    private DateTime _startNewFileWriterBusyUntilUtc = DateTime.MinValue;
    private DateTime _lastStartNewFileWriterBusyLogUtc = DateTime.MinValue;

    // ★ Reduce false start switches right after splits: keep show window a bit longer.
    private DateTime _startDebounceHoldSince = DateTime.MinValue;

    private DateTime _writerUnavailableSinceUtc = DateTime.MinValue;
    private DateTime _lastWriterUnavailableLogUtc = DateTime.MinValue;
    private long _earlyProbeSegmentId = -1L;
    private long _lateProbeSegmentId = -1L;
    /// <summary>
    /// Holds pending segment storage; StartRecordingCore refuses to start while it reports
    /// IsSaturated.
    /// </summary>
    private readonly SegmentStorageQueue _segmentStorage = new();

    private string _captureHealthDeviceName = "";
    private string _captureHealthSegmentWavPath = "";
    private string _captureHealthSegmentCorrelationId = "";
    private readonly CapturePcmConverter _pcmConverter = new();

    // ★ Thread safety
    private readonly SemaphoreSlim _recognitionLock = new SemaphoreSlim(1, 1);
    // ★ Thread safety: writer mutations are serialized independently from
    // segmentation state. Audio callbacks may read the local reference only inside this lock.
    private readonly object _writerIoLock = new();
    private readonly object _audioEventGate = new();
    private DateTime _lastListeningDiagLogAt = DateTime.MinValue;
    private DateTime _lastRecognitionUtc = DateTime.MinValue;

    // ★ Random instance for jitter/exponential backoff
    private readonly Random _rng = new Random();

    private readonly object _recordingSequenceLock = new();

    /// <summary>
    /// Reserved sequence number for each segment's correlation id, case-insensitive.
    /// IsRecordingSequenceReserved scans the values so that allocation skips numbers already held
    /// by segments that are not yet saved.
    /// </summary>
    private readonly Dictionary<string, int> _reservedRecordingSequencesByCorrelationId = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Sequence numbers that have actually been saved in this session; reconciliation and discard
    /// rollback use its maximum as a floor for the counter.
    /// </summary>
    private readonly HashSet<int> _committedSessionRecordingSequences = new();
    private PrivoTra.Core.Data.RecordedTrack? _lastSavedSessionTrack;

    private readonly PrivoTra.Core.Services.RecordingEntitlementGate _recordingEntitlement = new();

    private readonly object _finalIdentityLock = new();
    private readonly Dictionary<string, FinalIdentitySnapshot> _finalIdentityByWavPath = new(StringComparer.OrdinalIgnoreCase);

    private readonly object _longRecordingLock = new();
    private readonly List<LongRecordingChunk> _longRecordingChunks = new();

    private readonly object _pendingSplitLock = new();

    private readonly object _preReadyBufferLock = new();
    private readonly Queue<BufferedAudioChunk> _preReadyBuffer = new();
    private DateTime _preReadyBufferStartTime = DateTime.MinValue;
    private DateTime _preReadyAcceptAfterUtc = DateTime.MinValue;
    private DateTime _lastPreReadyDropLogUtc = DateTime.MinValue;
    /// <summary>
    /// Starts at 1, unlike the segment probe ids, which start at -1.
    /// </summary>
    private long _preReadyCaptureEpochId = 1L;

    private readonly object _libraryRefreshDebounceLock = new();

    private readonly object _earlyRecognitionResultLock = new();
    private readonly Dictionary<string, (AcrRecognitionResult Result, string CoverPath)> _earlyRecognitionByWavPath = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Starts at construction time, unlike the other timestamps that start at MinValue, so elapsed
    /// time measured from it begins at service creation.
    /// </summary>
    private DateTime _lastAudibleTime = DateTime.Now;
    private readonly object _timerLock = new();
    private readonly object _validatedSmtcCoverLock = new();
    private DateTime _pauseCooldownUntil = DateTime.MinValue;
    private DateTime _pauseStopStartGateUntil = DateTime.MinValue;

    private readonly object _cutArbiterLock = new();
    private readonly CutDecisionArbiter _cutDecisionArbiter = new();

    // ★ Cached SMTC display metadata history (timestamp, MediaInfo)
    private readonly List<(DateTime timestamp, MediaInfo meta)> _smtcMetadataSamples = new();

    // Compatibility diagnostics for the current dual-path trigger. The latch itself
    // is orchestrated by CutDecisionArbiter.
    private readonly object _boundaryLatchLock = new();
    private string _lastBoundarySourceLatched = "";
    private DateTime _lastBoundaryLatchedUtc = DateTime.MinValue;

    /// <summary>
    /// Informed of every state change by SetState before the StateChanged event is raised.
    /// </summary>
    private readonly SegmentStateMachine _segmentStateMachine = new();

    // Main-profile duplicate guard: keep tightened listening idle for a short window after finalize.
    private DateTime _lastFinalizeUtc = DateTime.MinValue;

    private string _currentSegmentBoundarySource = "";
    /// <summary>
    /// The active segmentation profile. UpdateSettings replaces it with a clone of
    /// TraditionalProfile, or with a default profile, depending on the SMTC state.
    /// </summary>
    private Core.Models.RecordingProfile _currentSegmentationProfile = new();

    private DateTime _lastSmtcUpdateTime = DateTime.MinValue;
    private DateTime _lastConsumedSmtcTime = DateTime.MinValue;

    private long _earlyRecordingPreviewCorrectionAppliedSegmentId = -1L;
    private readonly ConcurrentDictionary<string, int> _smtcEnrichmentTriggeredByWavPath = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, string> _smtcEnrichmentKeyByWavPath = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _earlySmtcEnrichmentLock = new();
    private readonly Dictionary<string, (AcrRecognitionResult, string)> _earlySmtcEnrichmentByWavPath = new(StringComparer.OrdinalIgnoreCase);
    private int _smtcCacheWriteEnabled = 1;

    private DateTime _lastSmtcIdentityUtc = DateTime.MinValue;
    private DateTime _lastStrongEvidenceUtc = DateTime.MinValue;
    private DateTime _lastNonStrongEvidenceUtc = DateTime.MinValue;
    private DateTime _lastSmtcKeepAliveUtc = DateTime.MinValue;

    private readonly object _timelinePollLock = new();
    private TimeSpan _lastTimelinePosition = TimeSpan.Zero;
    private DateTimeOffset _lastTimelineUpdatedTime = DateTimeOffset.MinValue;
    private TimeSpan _lastTimelineEndTime = TimeSpan.Zero;
    private TimeSpan _lastTimelineMaxSeekTime = TimeSpan.Zero;
    private DateTime _lastTimelineAdvancingUtc = DateTime.MinValue;
    private DateTime _lastTimelineReselectUtc = DateTime.MinValue;

    private DateTime _lastPrimarySplitUtc = DateTime.MinValue;
    private string _lastPrimarySplitSource = "";
    private long _segmentEpochSeed = 1L;
    private SegmentEpochContext _currentSegmentEpoch = SegmentEpochContext.Empty;
    private SegmentEpochContext _lastFinalizedSegmentEpoch = SegmentEpochContext.Empty;
    /// <summary>
    /// Holds Stopwatch ticks, not DateTime ticks, so it must be compared with other
    /// Stopwatch.GetTimestamp values and scaled by Stopwatch.Frequency.
    /// </summary>
    private long _lastDataArrivalTicks = Stopwatch.GetTimestamp();

    public RecordingService(AppSettings settings, IAudioDeviceManager deviceManager, IAudioRecordingFactory? audioFactory = null)
    {
        // These two settings are static on TagLib, so every ID3v2 tag written anywhere in the
        // process after construction is forced to version 3.
        TagLib.Id3v2.Tag.DefaultVersion = 3;
        TagLib.Id3v2.Tag.ForceDefaultVersion = true;

        // A null settings object is replaced with defaults, so _appSettings is never null after
        // construction.
        _appSettings = settings ?? new AppSettings();
        // The second argument is 9 minus TotalRecordedCount, floored at zero. For example, a count
        // of 4 gives 5, and a count of 12 gives 0 rather than -3.
        _recordingEntitlement.Apply(_appSettings.IsActivated, Math.Max(0, 9 - _appSettings.TotalRecordedCount));
        _deviceManager = deviceManager;
        // With no factory injected, a default AudioRecordingFactory is built with true as its
        // argument.
        _audioFactory = audioFactory ?? new AudioRecordingFactory(true);

        CheckAndFixProxySettings();
        if (_appSettings.IsActivated)
        {
            // Started without awaiting, so construction does not wait for the recognition service;
            // it is not started at all when the app is not activated.
            _ = InitializeAcrCloudServiceAsync();
        }

        // Ensure DB is initialized
        PrivoTra.Core.Data.MusicDbContext.EnsureInitialized();

        // Log OutputPath at startup
        ValidateOutputPath();
        // The merge limits are fixed here at 30 and 420 regardless of settings; only the settings
        // object itself is passed to the service.
        TrackMergeService = new PrivoTra.Services.TrackMergeService(_appSettings)
        {
            MaxMergeGapSeconds = 30,
            MaxMergePieceSeconds = 420
        };

        // ★ Start immediately on application boot so pending WAVs from the previous Stop/crash
        // do not wait for the next recording or full startup UI load.
        StartMetadataRetryWorker();
    }

    /// <summary>
    /// ★ Dynamic Localization Helper
    /// </summary>
    private string R(string key)
    {
        // Any failure, including a missing Application.Current, falls back to returning the key
        // itself, so callers always get a non-null string.
        try
        {
            var res = Application.Current?.TryFindResource(key);
            // A resource that is missing, is not a string, or is an empty string all return the
            // key. For example, an unknown "MsgX" yields "MsgX".
            return (res is string s && !string.IsNullOrEmpty(s)) ? s : key;
        }
        catch { return key; }
    }

    /// <summary>
    /// ★ Dynamic Localization + Format Helper
    /// </summary>
    private string RF(string key, params object[] args)
    {
        // If the translated template has placeholders that args cannot fill, string.Format throws,
        // and the catch returns the template without formatting it.
        try
        {
            var format = R(key);
            return string.Format(format, args);
        }
        catch
        {
            return R(key); // Fallback to raw key or translated string if format string crashes
        }
    }

    /// <summary>
    /// True as soon as capture is assigned, which happens before capture.StartRecording succeeds.
    /// The failure paths in StartRecordingCore set capture back to null, so a failed start reports
    /// false.
    /// </summary>
    public bool IsRecording => capture != null;

    /// <summary>
    /// CompareExchange with the same value on both sides is used as an atomic read of the stop
    /// flag; it never changes the flag.
    /// </summary>
    public bool IsStopInProgress => Interlocked.CompareExchange(ref _stopInProgress, 0, 0) == 1;

    public string? StartupOutputPathWarningTarget => _startupOutputPathWarningTarget;

    // Startup path validation
    private void ValidateOutputPath()
    {
        // The original value is kept so the log below can tell an auto-corrected path from an
        // unchanged one.
        string currentPath = _appSettings.OutputPath;
        _startupOutputPathWarningTarget = null;

        // On success the setting is overwritten with the resolved path. The warning target is set
        // only when a fallback location had to be chosen, and it stays null otherwise.
        if (OutputPathResolver.TryResolve(currentPath, out string? effectivePath, out bool wasFallback))
        {
            _appSettings.OutputPath = effectivePath;
            if (wasFallback)
                _startupOutputPathWarningTarget = effectivePath;
        }
        else
        {
            // On failure the configured path is left as it is, so the log line below reports it as
            // unchanged.
            LogService.Warning("[Startup] No writable output directory is available; output setting was preserved.");
        }

        if (currentPath != _appSettings.OutputPath)
            LogService.Info($"[Startup] Output path: {_appSettings.OutputPath} (auto-corrected)");
        else
            LogService.Info($"[Startup] Output path: {_appSettings.OutputPath}");
    }

    /// <summary>
    /// Swaps the settings and reconciles live state with them. The SMTC monitor is started only if
    /// recording is active, and it is torn down whenever SMTC becomes unsupported or disabled.
    /// While recording, the probe and silence timers are then started or stopped to match the new
    /// settings.
    /// </summary>
    public void UpdateSettings(AppSettings newSettings)
    {
        _appSettings = newSettings;
        // SMTC counts as supported only when the setting is on and the OS also supports it; either
        // one alone is not enough.
        bool smtcSupported = newSettings.EnableSmtc && SmtcCapability.IsSupportedByCurrentOs();
        if (newSettings.EnableSmtc && !smtcSupported)
            LogService.Warning($"[Settings] SMTC requested but unavailable. {SmtcCapability.GetUnsupportedReason()}");

        bool wasSmtcInitialized = _smtcMonitor != null;
        bool isRecordingActive = IsRecording;

        // Initialize or dispose SMTC based on new setting
        if (smtcSupported && !wasSmtcInitialized && isRecordingActive)
        {
            LogService.Info("[Settings] SMTC enabled mid-recording, initializing monitor...");
            _ = Task.Run(async () => await InitializeSmtcAsync());
        }
        else if (!smtcSupported && wasSmtcInitialized)
        {
            LogService.Info("[Settings] SMTC disabled, disposing monitor");
            if (_smtcMonitor != null)
            {
                // While recording, segmentation falls back to a copy of the traditional profile
                // before the monitor goes away, so the current segment keeps a valid non-SMTC
                // profile and listeners are notified of the switch.
                if (isRecordingActive)
                {
                    _currentSegmentationIsSmtc = false;
                    _currentSegmentationProfile = CloneRecordingProfile(_appSettings.TraditionalProfile);
                    ResetSilenceDeadlineTimer();
                    NotifyActiveSegmentationProfileIfChanged();
                    // The effective session is unlocked before the handlers are removed and the
                    // monitor is disposed, while the instance is still usable.
                    _smtcMonitor.UnlockEffectiveSession();
                }
                _smtcMonitor.MediaChanged -= OnSmtcMediaChanged;
                _smtcMonitor.PlaybackStatusChanged -= OnSmtcPlaybackStatusChanged;
                _smtcMonitor.Dispose();
                _smtcMonitor = null;
            }
            // SMTC timeline poll timer needs smtc monitor
            StopTimelinePollTimer();
            _smtcInitialized = false;
            _latestSmtcMetadata = null;
            _lastSmtcUpdateTime = DateTime.MinValue;
        }

        // Reconfigure Audible probe / automatic split timers while recording
        if (isRecordingActive)
        {
            if (smtcSupported)
                StartAudibleProbeTimer();
            else
                StopAudibleProbeTimer();

            // The silence deadline timer runs only while automatic splitting is enabled, so
            // turning splitting off mid-recording stops it at once.
            if (IsAutomaticSongSplittingEnabled())
                StartSilenceDeadlineTimer();
            else
                StopSilenceDeadlineTimer();
        }

        // While recording with no open writer and silent input, the profile is reset to a fresh
        // default and marked non-SMTC, so the next segment picks its profile again.
        if (isRecordingActive && writer == null && isSilent)
        {
            _currentSegmentationProfile = new Core.Models.RecordingProfile();
            _currentSegmentationIsSmtc = false;
            NotifyActiveSegmentationProfileIfChanged();
        }
    }

    /// <summary>
    /// Returns true at once if a capture already exists. Otherwise it opens an entitlement session,
    /// and that session is closed again if the core start returns false or throws; the exception is
    /// then rethrown to the caller.
    /// </summary>
    public bool StartRecording()
    {
        if (capture != null) return true;
        if (!BeginEntitledRecordingSession())
            return false;

        try
        {
            if (StartRecordingCore())
                return true;

            EndEntitledRecordingSession();
            return false;
        }
        catch
        {
            EndEntitledRecordingSession();
            throw;
        }
    }

    private bool StartRecordingCore()
    {
        // Starting is refused while pending segment storage is full; the user gets a status
        // message and no capture is created.
        if (_segmentStorage.IsSaturated)
        {
            LogService.Warning("[Recording] Pending WAV storage limit reached.");
            StatusMessageChanged?.Invoke(this, new StatusMessageEventArgs(R("MsgStorageBacklog"), StatusMessageType.Normal));
            return false;
        }

        bool smtcEffective = _appSettings.EnableSmtc && SmtcCapability.IsSupportedByCurrentOs();
        LogService.Info($"[Recording] StartRecording called. SMTC enabled: {_appSettings.EnableSmtc}, effective={smtcEffective}");
        if (_appSettings.EnableSmtc && !smtcEffective)
        {
            LogService.Warning($"[Recording] SMTC disabled for this session. {SmtcCapability.GetUnsupportedReason()}");
        }

        // ★ Reset stop guard at TOP of StartRecording so second recording can run
        Interlocked.Exchange(ref _stopInProgress, 0);
        // The stop flag is reset, the last-notified SMTC flag is cleared and cache writes are
        // enabled before the capture check, so a new start begins from a clean state even if an
        // earlier stop left these set.
        _lastNotifiedActiveSegmentationIsSmtc = null;
        EnableSmtcCacheWrites();
        _recordingSmtcSourceLockActive = true;

        if (capture != null)
        {
            LogService.Info("[Recording] Already recording, ignoring");
            return true;
        }

        string sourceTag = "";
        try
        {
            // The session audio source is chosen before the capture is created from it; sourceTag
            // gets the label that is logged below.
            SelectSessionAudioSource();
            capture = CreateSessionCapture(out sourceTag);
            var nativeFormat = capture.WaveFormat;
            string selectionTag = string.IsNullOrEmpty(_appSettings.SelectedAudioDeviceId) ? "Auto" : "Manual";
            var captureMode = _appSettings.CaptureFormatMode;
            ResetCaptureFormatPipeline();
            LogService.Info($"[Recording] Capture source: {sourceTag} " +
                $"native=({nativeFormat.Encoding}, {nativeFormat.SampleRate}Hz, {nativeFormat.Channels}ch, {nativeFormat.BitsPerSample}-bit) " +
                $"fallback=({InternalWaveFormat.Encoding}, {InternalWaveFormat.SampleRate}Hz, {InternalWaveFormat.Channels}ch, {InternalWaveFormat.BitsPerSample}-bit) " +
                $"captureMode={captureMode} selection={selectionTag}");

            // In the forced 48k mode, the internal PCM pipeline is built before capture starts
            // rather than on the first buffer.
            if (captureMode == CaptureFormatMode.ForceUnified48k)
                EnsureInternalPcmPipelineInitialized();
        }
        catch (Exception ex)
        {
            LogService.Error("Device Init Failed", ex);
            // A missing application source has its own status type carrying the exception message.
            // Any other failure gets a localized message chosen by whether an application or a
            // device was being recorded.
            var status = ex is ApplicationSourceUnavailableException
                ? new StatusMessageEventArgs(ex.Message, StatusMessageType.ApplicationSourceUnavailable)
                : new StatusMessageEventArgs(
                    RF(_appSettings.RecordSelectedApplication ? "ErrApplicationCapture" : "ErrDeviceInit", ex.Message),
                    StatusMessageType.Normal);
            StatusMessageChanged?.Invoke(this, status);
            capture = null; // ★ Ensure null on failure
            return false;
        }

        // Sequence and per-session buffers are reset only after the capture was created, so a
        // failed device setup leaves the previous counters untouched.
        InitializeRecordingSequence();
        _lastSavedSessionTrack = null;
        ClearPreReadyBuffer();
        ResetWriterUnavailableWatch();
        ResetCaptureHealthSession(capture.WaveFormat.AverageBytesPerSecond, sourceTag);
        // Handlers are attached before capture.StartRecording so that the first buffers and an
        // early stop are not missed.
        capture.DataAvailable += OnDataAvailable;
        capture.RecordingStopped += OnRecordingStopped;
        // The ordered stream is keyed by this capture's session id and passes events on to
        // ProcessOrderedAudioEvent.
        _audioStream = new OrderedAudioStream(capture.SessionId, ProcessOrderedAudioEvent, 512, 1048576);
        isSilent = true;
        songCount = 0;

        try
        {
            capture.StartRecording();
            LogService.Info("[Recording] Recording started successfully");
        }
        catch (Exception ex)
        {
            LogCaptureHealthSessionSummary("start_failed");
            LogService.Error("StartRecording Failed", ex);
            StatusMessageChanged?.Invoke(this, new StatusMessageEventArgs(
                RF(_sessionApplicationSource != null ? "ErrApplicationCapture" : "ErrStartFailed", ex.Message),
                StatusMessageType.Normal));
            // The capture that failed to start is disposed and set to null, but its handlers and
            // the new audio stream are left assigned.
            capture.Dispose();
            capture = null; // ★ Reset capture on start failure
            return false;
        }

        // Listening is entered only after capture has actually started; the RecordingStarted and
        // status events follow it.
        SetState(RecordingState.Listening);

        // ★ Notify UI that recording started
        RecordingStarted?.Invoke(this, EventArgs.Empty);
        StatusMessageChanged?.Invoke(this, new StatusMessageEventArgs(R("StatusListening"), StatusMessageType.Persistent));

        // ★ Initialize SMTC in background (non-blocking) only when effective
        if (smtcEffective && !_smtcInitialized)
        {
            LogService.Info("[Recording] Initializing SMTC monitor in background...");
            // Started without awaiting, so SMTC setup does not delay the return; it is skipped
            // when the monitor is already initialized.
            _ = Task.Run(async () => await InitializeSmtcAsync());
        }
        else if (smtcEffective && _smtcInitialized)
        {
            LogService.Info("[Recording] SMTC already initialized");
        }
        else
        {
            LogService.Info($"[Recording] SMTC initialization skipped (enabled: {_appSettings.EnableSmtc}, effective={smtcEffective})");
        }

        if (smtcEffective)
        {
            // The audible probe timer runs only when SMTC is effective, and a burst is triggered
            // right away to probe soon after start.
            StartAudibleProbeTimer();
            TriggerAudibleProbeBurst("start_recording");
        }
        else
        {
            StopAudibleProbeTimer();
        }

        // ★ Start watchdog to detect silent capture stop
        StartWatchdog();

        return true;
    }

    // Start the recording sequence for this application session. Normally [001] is the first track;
    // if enabled, new sessions continue after the highest valid sequence currently found on disk.
    private void InitializeRecordingSequence()
    {
        // In continue mode the highest existing sequence is read before the lock is taken, so the
        // lock is not held during that lookup.
        int highestExistingSequence = _appSettings.ContinueTrackNumberingFromPreviousTrack
            ? GetHighestExistingRecordingSequence()
            : 0;
        lock (_recordingSequenceLock)
        {
            if (!_appSettings.ContinueTrackNumberingFromPreviousTrack)
            {
                _sessionRecordingSequence = 0;
                LogService.Info("[Recording] Recording sequence initialized for new session: start=1 mode=session");
                return;
            }

            int inMemorySequence = Math.Max(0, _sessionRecordingSequence);
            // Continue mode takes the larger of the existing maximum and the in-memory counter.
            // For example, existing 12 and in-memory 7 give 12, so the next track is 13.
            _sessionRecordingSequence = Math.Max(highestExistingSequence, inMemorySequence);
            LogService.Info($"[Recording] Recording sequence initialized for new session: start={_sessionRecordingSequence + 1} mode=continue maxExisting={highestExistingSequence} inMemory={inMemorySequence}");
        }
    }

    /// <summary>
    /// A linear scan over all reservations; the caller must hold _recordingSequenceLock.
    /// </summary>
    private bool IsRecordingSequenceReserved(int recordingSequence)
        => _reservedRecordingSequencesByCorrelationId.Values.Any(v => v == recordingSequence);

    /// <summary>
    /// Advances the counter by one, with negative values treated as 0, then skips any number still
    /// reserved. For example, with counter 3 and 4 reserved, it returns 5. The counter is left at
    /// the value returned.
    /// </summary>
    private int AllocateNextRecordingSequenceCore()
    {
        // Must be called while _recordingSequenceLock is held.
        _sessionRecordingSequence = Math.Max(0, _sessionRecordingSequence) + 1;
        while (IsRecordingSequenceReserved(_sessionRecordingSequence))
        {
            _sessionRecordingSequence++;
        }
        return _sessionRecordingSequence;
    }

    private int AllocateNextRecordingSequence()
    {
        lock (_recordingSequenceLock)
        {
            return AllocateNextRecordingSequenceCore();
        }
    }

    /// <summary>
    /// Allocates the next number, marks it as the live segment's number and, when a correlation id
    /// is given, records it so the save uses the same number even if it finishes after a later
    /// segment has started.
    /// </summary>
    private int ReserveNextRecordingSequenceForSegment(string? correlationId)
    {
        lock (_recordingSequenceLock)
        {
            int seq = AllocateNextRecordingSequenceCore();
            _activeSegmentRecordingSequence = seq;

            // ★ ACR は保存中間まで 1-2 秒かかることがある。
            // 次の開始ボタンで connect/finalize が走る前に、このWAVの連番を
            // correlationId に紐づけて予約しておく。保存時はこの値をそのまま使う。
            if (!string.IsNullOrWhiteSpace(correlationId))
            {
                _reservedRecordingSequencesByCorrelationId[correlationId] = seq;
            }

            LogService.Info($"[Recording] Recording sequence reserved for segment: seq={seq}, corr='{correlationId}'");
            return seq;
        }
    }

    /// <summary>
    /// Returns the number reserved under the correlation id and removes that reservation. If none
    /// is found, seq stays 0, a warning is logged and a fresh number is allocated instead.
    /// </summary>
    private int ConsumeReservedRecordingSequenceForSave(string? correlationId)
    {
        int seq = 0;

        lock (_recordingSequenceLock)
        {
            if (!string.IsNullOrWhiteSpace(correlationId) &&
                _reservedRecordingSequencesByCorrelationId.TryGetValue(correlationId, out seq))
            {
                _reservedRecordingSequencesByCorrelationId.Remove(correlationId);
            }

            // The live segment number is cleared only when it equals the number consumed, so a
            // newer segment that has already started keeps its own number.
            if (_activeSegmentRecordingSequence == seq)
                _activeSegmentRecordingSequence = 0;
        }

        if (seq > 0)
        {
            LogService.Info($"[Recording] Recording sequence consumed for saved segment: seq={seq}, corr='{correlationId}'");
            return seq;
        }

        LogService.Warning($"[Recording] Recording sequence reservation missing at save; allocating a new sequence. corr='{correlationId}'");
        return AllocateNextRecordingSequence();
    }

    /// <summary>
    /// Ignores numbers of zero or below. Otherwise it records the number as saved and raises the
    /// counter if the number is higher, so a restored or out-of-order save cannot be handed out
    /// again.
    /// </summary>
    private void MarkRecordingSequenceCommitted(int recordingSequence)
    {
        if (recordingSequence <= 0) return;
        lock (_recordingSequenceLock)
        {
            _committedSessionRecordingSequences.Add(recordingSequence);
            if (recordingSequence > _sessionRecordingSequence)
                _sessionRecordingSequence = recordingSequence;
        }
    }

    /// <summary>
    /// Removes deleted numbers from the committed set. The counter is lowered only if its current
    /// value was among the removed numbers, and then only down to the highest number still
    /// reserved, committed or found as existing.
    /// </summary>
    public void ReconcileRecordingSequencesAfterLibraryRemoval(IEnumerable<int?>? removedRecordingSequences)
    {
        // Null, zero, negative and duplicate entries are dropped; a null sequence yields an empty
        // list and an early return.
        var removed = removedRecordingSequences?
            .Where(recordingSequence => recordingSequence.HasValue && recordingSequence.Value > 0)
            .Select(recordingSequence => recordingSequence!.Value)
            .Distinct()
            .ToList() ?? [];
        if (removed.Count == 0) return;

        int highestExistingSequence = _appSettings.ContinueTrackNumberingFromPreviousTrack
            ? GetHighestExistingRecordingSequence()
            : 0;
        lock (_recordingSequenceLock)
        {
            foreach (int seq in removed)
                _committedSessionRecordingSequences.Remove(seq);
            if (!removed.Contains(_sessionRecordingSequence))
                return;

            int maxReservedSequence = _reservedRecordingSequencesByCorrelationId.Count == 0
                ? 0 : _reservedRecordingSequencesByCorrelationId.Values.Max();
            int maxCommittedSequence = _committedSessionRecordingSequences.Count == 0
                ? 0 : _committedSessionRecordingSequences.Max();
            // Example: counter 8, 8 removed, highest reserved 6, committed 7, existing 5 gives 7,
            // so the next allocation is 8 again.
            int nextSequence = Math.Max(
                Math.Max(maxReservedSequence, maxCommittedSequence),
                highestExistingSequence);
            if (nextSequence < _sessionRecordingSequence)
            {
                LogService.Info($"[Recording] Recording sequence reconciled after library removal: previous={_sessionRecordingSequence}, next={nextSequence + 1}");
                _sessionRecordingSequence = nextSequence;
            }
        }
    }

    /// <summary>
    /// Frees the reservation of a discarded segment and rolls the counter back only if the
    /// discarded number was the newest allocated one. The highest existing sequence is read between
    /// the two locked sections, so the lock is not held during that lookup.
    /// </summary>
    private void ReleaseReservedRecordingSequenceForDiscard(string? wavPath)
    {
        string? correlationId = GetCorrelationIdForWavPath(wavPath);
        if (string.IsNullOrWhiteSpace(correlationId)) return;

        int releasedSeq;
        int maxRemainingReserved;
        lock (_recordingSequenceLock)
        {
            if (!_reservedRecordingSequencesByCorrelationId.TryGetValue(correlationId, out releasedSeq))
                return;
            _reservedRecordingSequencesByCorrelationId.Remove(correlationId);
            if (_activeSegmentRecordingSequence == releasedSeq)
                _activeSegmentRecordingSequence = 0;
            maxRemainingReserved = _reservedRecordingSequencesByCorrelationId.Count == 0
                ? 0
                : _reservedRecordingSequencesByCorrelationId.Values.Max();
        }

        int highestExistingSequence = _appSettings.ContinueTrackNumberingFromPreviousTrack
            ? GetHighestExistingRecordingSequence()
            : 0;

        lock (_recordingSequenceLock)
        {
            // ★ Only roll back the in-memory allocator if this was the last allocated item.
            // Otherwise the next segment may already have a higher reservation, so keep it.
            int maxCommittedSequence = _committedSessionRecordingSequences.Count == 0
                ? 0 : _committedSessionRecordingSequences.Max();
            // Example: reservations {5, 6} with counter 6; discarding 6 with existing 4 resets the
            // counter to max(5, committed, 4). Discarding 5 instead leaves the counter at 6,
            // because the rollback would reuse a number that is still reserved.
            if (releasedSeq == _sessionRecordingSequence && maxRemainingReserved < releasedSeq && highestExistingSequence < releasedSeq)
            {
                _sessionRecordingSequence = Math.Max(Math.Max(maxRemainingReserved, maxCommittedSequence), highestExistingSequence);
            }

            LogService.Info($"[Recording] Recording sequence reservation released for discarded segment: seq={releasedSeq}, corr='{correlationId}'");
        }
    }

    /// <summary>
    /// The counter plus one, floored at 1. For example, a counter of 0 shows 1, and a counter of 12
    /// shows 13.
    /// </summary>
    public int GetNextRecordingSequenceForDisplay()
    {
        lock (_recordingSequenceLock)
        {
            // This is only a UI hint. Keep it above both in-memory-assigned files and
            // pre-existing valid session recordings when the user enables continuation.
            return Math.Max(1, _sessionRecordingSequence + 1);
        }
    }

    /// <summary>
    /// Assigned sequence for the waveform emblem / session labels. While a file is still being
    /// captured, `_activeSegmentRecordingSequence` holds the live value; after stop it reverts to 0
    /// and we show the same next-slot hint as Settings.
    /// </summary>
    public int GetCurrentRecordingSequenceForDisplay()
    {
        lock (_recordingSequenceLock)
        {
            // Shows the live segment's number while one is assigned. Otherwise it shows the same
            // next-slot value as GetNextRecordingSequenceForDisplay, for example 5 when the
            // counter is 4.
            return _activeSegmentRecordingSequence > 0
                ? _activeSegmentRecordingSequence
                : Math.Max(1, _sessionRecordingSequence + 1);
        }
    }

    /// <summary>
    /// Restore/manual-split paths may save files out of order from finalize-in-flight. Reserving at
    /// least the restored sequence prevents a later fresh segment from taking that same number.
    /// </summary>
    private int ReserveRecordingSequenceAtLeast(int requestedRecordingSequence)
    {
        lock (_recordingSequenceLock)
        {
            // Never lowers the counter and treats requests below 1 as 1. For example, counter 7
            // with a request for 5 stays 7 and returns 7, while a request for 9 sets and returns
            // 9, so the result can be larger than the request.
            _sessionRecordingSequence = Math.Max(_sessionRecordingSequence, Math.Max(1, requestedRecordingSequence));
            return _sessionRecordingSequence;
        }
    }
}
