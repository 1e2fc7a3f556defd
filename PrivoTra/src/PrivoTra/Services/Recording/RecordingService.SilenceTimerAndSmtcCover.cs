/*
 * Handles the seam between consecutive recorded segments, the silence-cut timer, and the player
 * artwork and metadata reported through SMTC. When a cut is planned, a frame inside the deferred
 * PCM tail is chosen and stored in _sharedBoundaryFrame. DetachDeferredTail then splits the tail
 * at that frame: the part before it goes to the old file, and the rest becomes
 * _sharedBoundaryCarry. FlushSharedBoundaryCarry writes that carry at the start of the next file,
 * or RecoverUnclaimedSharedBoundaryCarry saves it to its own WAV. The silence timer carries the
 * writer it was started for, so callbacks meant for an earlier file are dropped;
 * HandleSilenceDeadline then either discards a short segment or requests a Silence cut.
 * _writerIoLock guards the writer and tail, _timerLock the timer, _validatedSmtcCoverLock the
 * cached artwork, and _cutArbiterLock the metadata samples.
 */
using PrivoTra.Services;
using NAudio.Wave;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Runtime.Intrinsics.Arm;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Windows.Media.Control;
using Windows.Storage.Streams;
using PrivoTra.Core.Models;

namespace PrivoTra
{
    public partial class RecordingService : IDisposable
    {
        /// <summary>
        /// Segment size counts the bytes already on disk plus the bytes still held in the deferred
        /// tail, but the tail counts only if it belongs to this same writer. Example: 1,000,000
        /// bytes on disk plus a 48,000-byte tail gives 1,048,000.
        /// </summary>
        private long GetAcceptedSegmentBytes(IAudioFileWriter active)
        {
            long onDisk = active.Length;
            int buffered = ReferenceEquals(active, _deferredTailWriter)
                ? _deferredPcmTail?.BufferedBytes ?? 0 : 0;
            return onDisk + buffered;
        }

        /// <summary>
        /// Returns the UTC time the next segment starts from. The time moves earlier only when a
        /// quieter frame is found in the buffered tail; in every other case noticeUtc comes back
        /// unchanged.
        /// </summary>
        private DateTime PlanSharedAudioBoundary(
            DateTime noticeUtc,
            CutTriggerSource source,
            BoundarySignalTiming? signal)
        {
            // Cleared first so that any early return leaves no frame from an earlier plan, and
            // DetachDeferredTail then writes the whole tail to the old file.
            _sharedBoundaryFrame = null;

            // A transport boundary that is still completing takes priority over the source checks
            // below. It is resolved under _writerIoLock, which PlanPendingTransportBoundary
            // expects its caller to hold.
            if (_completingTransportBoundary)
            {
                var pending = _pendingTransportBoundary;
                if (pending != null)
                    lock (_writerIoLock)
                        return PlanPendingTransportBoundary(pending);
            }

            // Only SMTC segmentation triggered by MediaChange or Timeline searches for a boundary
            // frame; Silence and other sources cut at the notice time.
            if (!_currentSegmentationIsSmtc
                || source is not (CutTriggerSource.MediaChange or CutTriggerSource.Timeline))
                return noticeUtc;

            lock (_writerIoLock)
            {
                var deferred = _deferredPcmTail;
                // The search needs a tail that belongs to the current writer; otherwise the frame
                // offsets would refer to a different file.
                if (deferred == null || writer == null || !ReferenceEquals(writer, _deferredTailWriter))
                    return noticeUtc;

                // Conservative centered window for the audible Win10/fast path.
                var format = writer.WaveFormat;
                // Default window: search up to 300 ms back from the end of the buffer and 0 ms
                // forward.
                var maxRewindMs = 300;
                var forwardMs = 0;
                // For Timeline, the window comes from the delay between the signal and the notice.
                // Example: a 450 ms delay gives maxRewindMs = min(1000, 450+100) = 550 and
                // forwardMs = max(0, 450-100) = 350. A negative delay or one above 900 ms keeps
                // the notice time.
                if (source == CutTriggerSource.Timeline && signal != null)
                {
                    var noticeDelayMs = (noticeUtc - signal.SignalUtc).TotalMilliseconds;
                    if (noticeDelayMs < 0 || noticeDelayMs > 900)
                        return noticeUtc;
                    maxRewindMs = System.Math.Min(1000, (int)System.Math.Ceiling(noticeDelayMs) + 100);
                    forwardMs = System.Math.Max(0, (int)System.Math.Floor(noticeDelayMs) - 100);
                }

                var result = SharedBoundaryFinder.Find(
                    deferred.Snapshot(), format.SampleRate, format.Channels, maxRewindMs, forwardMs);
                // result.Frame is relative to the snapshot, so adding StartFrame makes it an
                // absolute frame. The rewind is measured back from EndFrame. Example: at 44100 Hz,
                // a gap of 13230 frames is 300 ms.
                var selectedFrame = deferred.StartFrame + result.Frame;
                var rewindMs = (deferred.EndFrame - selectedFrame) * 1000.0 / format.SampleRate;
                LogService.Info(FormattableString.Invariant(
                    $"[SharedBoundary] source={source}, strategy={result.Reason}, rewindMs={rewindMs:F3}, quietDb={result.QuietDb:F2}, contrastDb={result.ContrastDb:F2}, bufferedBytes={deferred.BufferedBytes}"));
                // A frame at or past the end of the buffered audio leaves nothing to move to the
                // next file, so the notice time is kept and no frame is recorded.
                if (selectedFrame >= deferred.EndFrame)
                    return noticeUtc;
                // DetachDeferredTail reads this frame to split the tail.
                _sharedBoundaryFrame = selectedFrame;
                return noticeUtc.AddMilliseconds(-rewindMs);
            }
        }

        /// <summary>
        /// Resolves the deferred boundary on the PCM retained around its notice and marks the
        /// frame where the old file ends. Returns the cut time the next file starts from.
        /// Caller holds _writerIoLock.
        /// </summary>
        private DateTime PlanPendingTransportBoundary(PendingTransportBoundary pending)
        {
            // Requires the tail, the active writer and the pending boundary to refer to the same
            // writer. The search plan from song evidence is preferred over the boundary's own
            // plan.
            var deferred = _deferredPcmTail;
            var active = writer;
            var plan = pending.SongEvidence?.Search ?? pending.Search;
            if (deferred == null || active == null || plan == null
                || !ReferenceEquals(active, pending.Writer) || !ReferenceEquals(active, _deferredTailWriter))
                return pending.Utc;

            var format = active.WaveFormat;
            // A cut that was already resolved is reused, so planning again returns the same frame.
            // The result is cached back on the pending boundary.
            var result = pending.ResolvedCut ?? SpytifyBoundaryFinder.Resolve(
                deferred.Snapshot(), format.SampleRate, format.Channels, deferred.StartFrame, plan.Value);
            pending.ResolvedCut = result;
            long selectedFrame = deferred.StartFrame + result.Frame;
            // The rewind is measured from the notice frame pending.Frame, not from EndFrame. A
            // selected frame after pending.Frame gives a negative rewindMs, which moves the
            // returned time later.
            double rewindMs = (pending.Frame - selectedFrame) * 1000.0 / format.SampleRate;
            LogService.Info(FormattableString.Invariant(
                $"[TransportBoundary] source={pending.Source}, strategy={result.Reason}, rewindMs={rewindMs:F3}, quietDb={result.QuietDb:F2}, contrastDb={result.ContrastDb:F2}, bufferedBytes={deferred.BufferedBytes}"));
            // Same rule as the shared path: a frame at or past the buffer end means there is no
            // carry, and the notice time is used.
            if (selectedFrame >= deferred.EndFrame)
                return pending.Utc;
            _sharedBoundaryFrame = selectedFrame;
            return pending.Utc.AddMilliseconds(-rewindMs);
        }

        /// <summary>
        /// Returns the tail bytes that belong in the old file, or a default segment when nothing is
        /// buffered. It throws when the writer differs from the tail's owner, because the tail
        /// would otherwise land in the wrong file.
        /// </summary>
        private ArraySegment<byte> DetachDeferredTail(
            IAudioFileWriter active,
            FinalizeReason reason)
        {
            var deferred = _deferredPcmTail;
            if (deferred == null) return default;
            if (!ReferenceEquals(active, _deferredTailWriter))
                throw new InvalidOperationException("Deferred audio writer identity changed.");
            var bytes = deferred.Snapshot();
            // The tail is split only for SMTC media change, timeline jump, or pause/stop
            // finalizes; any other reason writes the whole tail to the old file.
            if (_sharedBoundaryFrame is { } frame &&
                (reason == FinalizeReason.SmtcMediaChanged ||
                reason == FinalizeReason.TimelineJump ||
                reason == FinalizeReason.SmtcPauseStop))
            {
                // Frames convert to a byte offset through BlockAlign, and checked throws if the
                // offset overflows int. Example: 16-bit stereo has a BlockAlign of 4, so 1000
                // frames is 4000 bytes.
                var written = checked((int)((frame - deferred.StartFrame) * active.WaveFormat.BlockAlign));
                // 跨段边界碎块：不写入当前文件，留给下一段作为开头，避免两段音频重复。
                _sharedBoundaryCarry = bytes.AsSpan(written).ToArray();
                // The format is kept with the carry so recovery can write a valid WAV if no next
                // file ever claims it.
                _sharedBoundaryCarryFormat = active.WaveFormat;
                // Count only bytes that remain in the old file. Carry bytes are
                // moved into the next file by FlushSharedBoundaryCarry.
                Interlocked.Add(ref _captureHealthSegmentProcessedBytes, -_sharedBoundaryCarry.Length);
                return new ArraySegment<byte>(bytes, 0, written);
            }
            return new ArraySegment<byte>(bytes);
        }

        /// <summary>
        /// Writes the carry as the first audio of the writer that is now current, and returns true
        /// only when it wrote something. The carry is cleared only after WriteAudioBytes returns,
        /// so a write that throws leaves the carry in place for recovery.
        /// </summary>
        private bool FlushSharedBoundaryCarry()
        {
            // 写入的是前一段录制已经截下的边界碎块：下一次新建文件时用它
            // 作为第一段写入，不回填前一个 WAV。
            var carry = _sharedBoundaryCarry;
            if (carry == null || carry.Length <= 0 || writer == null) return false;
            WriteAudioBytes(carry, 0, carry.Length);
            // Adds back the bytes that DetachDeferredTail subtracted, and sets the per-second rate
            // from the new writer's format.
            Interlocked.Add(ref _captureHealthSegmentProcessedBytes, carry.Length);
            Volatile.Write(
                ref _captureHealthSegmentProcessedBytesPerSecond,
                writer.WaveFormat.AverageBytesPerSecond);
            _sharedBoundaryCarry = null;
            _sharedBoundaryCarryFormat = null;
            LogService.Info($"[SharedBoundary] Transferred prefix to next segment: bytes={carry.Length}, segId={_currentSegmentId}");
            return true;
        }

        /// <summary>
        /// When a carry is waiting and capture is running, a new file is opened right away instead
        /// of waiting for audible input. On success, the silent flag and the skip flag are cleared
        /// so the following callbacks keep writing.
        /// </summary>
        private void StartSharedBoundaryCarryIfNeeded()
        {
            var carry = _sharedBoundaryCarry;
            if (carry == null || carry.Length <= 0 || capture == null) return;
            if (TryStartNewFile())
            {
                isSilent = false;
                _skipCurrentCallbackAfterStart = false;
            }
        }

        /// <summary>
        /// Saves a carry that no segment claimed into its own WAV file, in the given directory or
        /// in the temp folder under PrivoTra. It throws if the carry has no stored format.
        /// </summary>
        private void RecoverUnclaimedSharedBoundaryCarry(string? directory = null)
        {
            var carry = _sharedBoundaryCarry;
            if (carry == null || carry.Length <= 0) return;
            var format = _sharedBoundaryCarryFormat
                ?? throw new InvalidOperationException("Missing carried audio format.");
            directory ??= Path.Combine(Path.GetTempPath(), "PrivoTra");
            Directory.CreateDirectory(directory);
            var path = Path.Combine(
                directory,
                $"boundary_recovery_{Guid.NewGuid():N}.wav");
            using (var recoveryWriter = new DirectAudioFileWriter(path, format))
            {
                recoveryWriter.Write(carry, 0, carry.Length);
                recoveryWriter.Flush();
            }
            LogService.Warning(
                $"[SharedBoundary] Unclaimed prefix retained for recovery: bytes={carry.Length}, wav='{path}'");
            _sharedBoundaryCarry = null;
            _sharedBoundaryCarryFormat = null;
        }

        #region 静音截断定时器管理

        /// <summary>
        /// 启动静音截断定时器
        /// </summary>
        private void StartSilenceDeadlineTimer()
        {
            // Any previous timer is disposed first; re-entering _timerLock inside
            // StopSilenceDeadlineTimer is allowed because Monitor locks are re-entrant. Nothing
            // starts without a writer or while automatic splitting is off.
            lock (_timerLock)
            {
                StopSilenceDeadlineTimer();

                var active = writer;
                if (active == null) return;
                if (!IsAutomaticSongSplittingEnabled()) return;

                var timeoutMs = ResolveSilenceTimeoutMs();

                // A one-shot timer, since its period is Infinite. Its state is the writer
                // instance, which lets OnSilenceDeadlineReached reject callbacks from an earlier
                // file.
                _silenceDeadlineTimer = new System.Threading.Timer(
                    OnSilenceDeadlineReached,
                    active, // Capture the exact writer generation.
                    (int)timeoutMs,
                    Timeout.Infinite);

                // Silence is measured from here until some other code updates _lastAudibleTime.
                _lastAudibleTime = DateTime.Now;
                LogService.Info($"[SilenceTimer] Timer started, timeout={timeoutMs}ms");
            }
        }

        /// <summary>
        /// 重置静音定时器
        /// </summary>
        private void ResetSilenceDeadlineTimer()
        {
            // Only moves the due time of a timer that already exists. It never creates a timer and
            // does not touch _lastAudibleTime.
            if (!IsAutomaticSongSplittingEnabled())
            {
                StopSilenceDeadlineTimer();
                return;
            }

            lock (_timerLock)
            {
                if (_silenceDeadlineTimer == null) return;

                var timeoutMs = ResolveSilenceTimeoutMs();
                _silenceDeadlineTimer.Change((int)timeoutMs, Timeout.Infinite);
            }
        }

        /// <summary>
        /// A profile that is missing, or whose SilenceDurationMs is zero or negative, gives 500 ms.
        /// </summary>
        private double ResolveSilenceTimeoutMs()
        {
            // 使用会话冻结的分段配置；未配置时使用 500ms。
            return _currentSegmentationProfile?.SilenceDurationMs > 0
                ? _currentSegmentationProfile.SilenceDurationMs
                : 500.0;
        }

        /// <summary>
        /// 停止静音定时器
        /// </summary>
        private void StopSilenceDeadlineTimer()
        {
            lock (_timerLock)
            {
                if (_silenceDeadlineTimer != null)
                {
                    _silenceDeadlineTimer.Dispose();
                    _silenceDeadlineTimer = null;
                    LogService.Info("[SilenceTimer] Timer stopped");
                }
            }
        }

        /// <summary>
        /// 获取 SMTC 模式的静音阈值
        /// </summary>
        private double GetSmtcSilenceThresholdMs()
        {
            // Unlike ResolveSilenceTimeoutMs, a profile value of 0 is used as it stands. 15000 ms
            // applies only when both the profile and the app settings value are null.
            return _currentSegmentationProfile?.SilenceDurationMs ?? _appSettings?.SmtcProfile?.SilenceDurationMs ?? 15000;
        }

        /// <summary>
        /// 静音定时器触发回调：仅处理仍属于当前写入器的定时器
        /// </summary>
        private void OnSilenceDeadlineReached(object? state)
        {
            // Serialised with the other audio events through _audioEventGate. A state that is not
            // the current writer means the timer belongs to a finished file, so the callback is
            // dropped.
            lock (_audioEventGate)
            {
                if (state == null || state != writer || IsStopInProgress)
                    return;
                HandleSilenceDeadline();
            }
        }

        /// <summary>
        /// 处理静音截断
        /// </summary>
        private void HandleSilenceDeadline()
        {
            try
            {
                // Uses local time, to match the DateTime.Now values stored in _lastAudibleTime.
                var silenceDurationMs = (DateTime.Now - _lastAudibleTime).TotalMilliseconds;
                LogService.Info($"[SilenceTimer] Timer fired! silence={silenceDurationMs:F0}ms");

                // 如果已经处于静音状态，不需要再处理
                if (writer == null || isSilent)
                    return;

                if (!IsAutomaticSongSplittingEnabled())
                {
                    StopSilenceDeadlineTimer();
                    return;
                }

                // The timer is only an observer. Never finalize when the
                // silence deadline is not yet materially reached.
                if (silenceDurationMs + 75 < ResolveSilenceTimeoutMs())
                {
                    ResetSilenceDeadlineTimer();
                    return;
                }

                double currentSeconds;
                // 防止在 Writer 已切换但 isSilent 尚未更新的竞态窗口被关闭
                lock (_writerIoLock)
                {
                    var activeWriter = writer;
                    if (activeWriter == null || isSilent)
                    {
                        return;
                    }
                    // Includes the buffered tail. Example: 1,764,000 bytes at 176,400 bytes per
                    // second is 10 seconds.
                    currentSeconds = (double)GetAcceptedSegmentBytes(activeWriter)
                        / activeWriter.WaveFormat.AverageBytesPerSecond;
                }
                // With no profile, segments shorter than 5 seconds are discarded.
                double minDuration = _currentSegmentationProfile?.MinSongDurationSeconds ?? 5;

                // 检查时长
                if (currentSeconds < minDuration)
                {
                    LogService.Info($"[SilenceTimer] Too short ({currentSeconds:F1}s < {minDuration}s), discarding");
                    isSilent = true;  // 防止 OnDataAvailable 继续写入
                    // If the forced discard fails, the silent flag is restored so recording
                    // continues into the same file; on success the timer stops and the state
                    // returns to Listening.
                    if (!FinalizeActiveSegment(
                        FinalizeReason.SilenceTimer,
                        forceDiscard: true))
                    {
                        isSilent = false;
                        return;
                    }
                    StopSilenceDeadlineTimer();
                    SetState(RecordingState.Listening);
                    StatusMessageChanged?.Invoke(this, new StatusMessageEventArgs(
                        R("StatusWaitingForAudio"), StatusMessageType.Normal));
                    return;
                }

                // In SMTC mode silence is only a fallback: cut only once the
                // SMTC silence threshold has been reached.
                if (_currentSegmentationIsSmtc)
                {
                    // With a profile, the threshold and the timeout are the same value, so this
                    // check passes. Without a profile, the timer re-arms every 500 ms until the
                    // app-settings threshold or 15000 ms is reached.
                    var silenceThreshold = GetSmtcSilenceThresholdMs();
                    if (silenceDurationMs + 75 < silenceThreshold)
                    {
                        LogService.Info($"[SilenceTimer] SMTC mode, silence={silenceDurationMs:F0}ms < {silenceThreshold:F0}ms. Not cutting yet.");
                        ResetSilenceDeadlineTimer();
                        return;
                    }
                    else
                    {
                        // 静音已超过阈值 -> 静音切分兜底
                        LogService.Info($"[SilenceTimer] SMTC mode + silence={silenceDurationMs:F0}ms >= {silenceThreshold:F0}ms. Cutting as fallback.");
                    }
                }

                LogService.Info($"[SilenceTimer] Cutting file: {currentSeconds:F1}s");
                // 只有在确认要切片时，才清空元数据
                if (_currentSegmentationIsSmtc)
                {
                    // MinValue marks that no SMTC update has been seen since this cut.
                    _latestSmtcMetadata = null;
                    _lastSmtcUpdateTime = DateTime.MinValue;
                }
                // Silence is not MediaChange or Timeline, so PlanSharedAudioBoundary keeps the
                // notice time for this cut.
                RequestCut(CutTriggerSource.Silence, null, null);
            }
            catch (Exception ex)
            {
                // Exceptions are logged here instead of escaping the thread-pool timer callback.
                LogService.Error($"[SilenceTimer] Error", ex);
            }
        }

        [SuppressMessage("Usage", "VSTHRD003:避免等待外部 Task", Justification = "<暂挂>")]
        private async Task<byte[]?> ReadSmtcThumbnailBytesWithDispatcherAsync(IRandomAccessStreamReference thumbnail)
        {
            // The thumbnail is read on the WPF dispatcher thread when one exists and the caller is
            // not already on it. InvokeAsync yields an operation wrapping the lambda's task, which
            // is why there are two awaits: the outer one gets the task and the inner one its
            // bytes.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                return await ReadSmtcThumbnailBytesCoreAsync(thumbnail);
            }
            return await await dispatcher.InvokeAsync(async () => await ReadSmtcThumbnailBytesCoreAsync(thumbnail));
        }

        private static async Task<byte[]?> ReadSmtcThumbnailBytesCoreAsync(IRandomAccessStreamReference thumbnail)
        {
            // Reads from position 0 for the stream's full reported size; when nothing loads, the
            // result is null.
            using var stream = await thumbnail.OpenReadAsync();
            using var reader = new DataReader(stream.GetInputStreamAt(0));
            uint loaded = await reader.LoadAsync((uint)stream.Size);
            if (loaded == 0) return null;
            var bytes = new byte[loaded];
            reader.ReadBytes(bytes);
            return bytes;
        }
        /// <summary>
        /// Always returns false; the method only logs which cover strategy applies.
        /// </summary>
        private bool ShouldSkipCoverDownload(bool hasSmtcCover, Core.Models.CoverGlobalOverride globalOverride)
        {
            if (globalOverride != Core.Models.CoverGlobalOverride.None)
            {
                // Old override settings remain loadable but are ignored.
                LogService.Info(
                    $"[CoverStrategy] Legacy override '{globalOverride}' ignored; " +
                    "player artwork is retained until a matching upgrade is verified");
            }
            else if (hasSmtcCover)
            {
                LogService.Info(
                    "[CoverStrategy] Player artwork first; matching online upgrades run in the background");
            }

            return false;
        }

        private string SaveSmtcCover(byte[] coverData, string trackFilePath)
        {
            try
            {
                // Returns an empty string for empty input or for any save error, so callers can
                // use the result directly as a cover URL. The saved file is named after the track
                // file's base name, inside the covers folder.
                if (coverData == null || coverData.Length == 0) return "";

                string filename = Path.GetFileNameWithoutExtension(trackFilePath);
                string coverPath = ImageHelper.SaveCoverToDisk(coverData, GetCoversPath(), filename, 2048);
                LogService.Info($"[SMTC] Cover saved to: {coverPath} ({coverData.Length} bytes)");
                return coverPath;
            }
            catch (Exception ex)
            {
                LogService.Error($"[SMTC] Failed to save cover", ex);
                return "";
            }
        }

        /// <summary>
        /// Reuse a very recent validated player artwork for the same track from
        /// the same source app; never match a different track.
        /// </summary>
        private MediaInfo WithValidatedSmtcCover(MediaInfo identity)
        {
            // Cached artwork is used only when the identity has no cover and SMTC cache writes are
            // on. The artwork must be 30 seconds old or less (a negative age from a clock change
            // is rejected), be the same track from the same source app (case ignored), and have a
            // compatible album. If MergeMissing returns null, the identity is returned unchanged.
            if (identity.HasCover || !IsSmtcCacheWriteEnabled) return identity;
            lock (_validatedSmtcCoverLock)
            {
                var artwork = _validatedSmtcCover;
                var age = DateTime.UtcNow - _validatedSmtcCoverReceivedUtc;
                if (artwork == null
                    || age < TimeSpan.Zero || age > TimeSpan.FromSeconds(30)
                    || !IsSameTrack(identity, artwork)
                    || !string.Equals(
                        identity.SourceAppId, artwork.SourceAppId, StringComparison.OrdinalIgnoreCase)
                    || !MetadataCandidatePolicy.CanMergeReleaseFields(
                        identity.Album, artwork.Album))
                    return identity;
                return SmtcMetadataRefresh.MergeMissing(identity, artwork) ?? identity;
            }
        }

        private void PreserveValidatedSmtcCover(MediaInfo artwork)
        {
            // Artwork is cached only when it has a usable track identity and a source app. Even
            // without caching, it still backfills the metadata below.
            if (!artwork.HasCover) return;
            if (HasUsableSmtcTrackIdentity(artwork)
                && !string.IsNullOrWhiteSpace(artwork.SourceAppId))
            {
                lock (_validatedSmtcCoverLock)
                {
                    _validatedSmtcCover = artwork;
                    _validatedSmtcCoverReceivedUtc = DateTime.UtcNow;
                }
            }

            // Returns null when there is nothing to merge: no entry, an entry that already has a
            // cover, a different track, a different app, or an incompatible album. In those cases
            // the entry is left as it is.
            var update = new Func<MediaInfo?, MediaInfo?>(existing =>
            {
                if (existing == null || existing.HasCover || !IsSameTrackForSegmentation(existing, artwork))
                    return null;
                if (!string.Equals(existing.SourceAppId, artwork.SourceAppId, StringComparison.OrdinalIgnoreCase)
                    || !MetadataCandidatePolicy.CanMergeReleaseFields(existing.Album, artwork.Album))
                    return null;
                return SmtcMetadataRefresh.MergeMissing(existing, artwork);
            });

            var merged = update(_latestSmtcMetadata);
            if (merged != null) _latestSmtcMetadata = merged;

            // Backfills the cover into each recorded metadata sample, keeping each sample's
            // timestamp, under the same lock that the cut logic uses for these samples.
            lock (_cutArbiterLock)
            {
                for (int i = 0; i < _smtcMetadataSamples.Count; i++)
                {
                    var sample = _smtcMetadataSamples[i];
                    var updated = update(sample.Item2);
                    if (updated != null) _smtcMetadataSamples[i] = (sample.Item1, updated);
                }
            }
        }

        private bool IsSameTrackForSegmentation(MediaInfo? a, MediaInfo? b)
        {
            return IsSameSmtcTrackKey(a, b);
        }

        private static bool CanUseSmtcInfoAsMediaChangeBoundary(
            MediaInfo info, MetadataStrength strength)
        {
            // A media change counts as a boundary only for Strong metadata that also has a usable
            // track identity.
            return strength == MetadataStrength.Strong
                && HasUsableSmtcTrackIdentity(info);
        }

        private async Task InitializeSmtcAsync()
        {
            try
            {
                _smtcMonitor = new SmtcMonitor(_appSettings)
                {
                    SourcePredicate = IsSessionMetadataSourceAllowed
                };
                _smtcMonitor.MediaChanged += OnSmtcMediaChanged;
                _smtcMonitor.PlaybackStatusChanged += OnSmtcPlaybackStatusChanged;

                // On success, timeline polling starts. On failure the handlers are detached, the
                // monitor is dropped and polling stops, so cuts then rely on silence detection
                // alone.
                if (await _smtcMonitor.InitializeAsync())
                {
                    _smtcInitialized = true;
                    LogService.Info($"[Recording] SMTC monitor initialized successfully");
                    LogService.Info($"[SMTC][Policy] {_smtcMonitor.SwitchPolicy.ToLogString()}");

                    StartTimelinePollTimer();
                }
                else
                {
                    LogService.Info($"[Recording] SMTC monitor initialization failed, will use silence detection");
                    _smtcMonitor.MediaChanged -= OnSmtcMediaChanged;
                    _smtcMonitor.PlaybackStatusChanged -= OnSmtcPlaybackStatusChanged;
                    _smtcMonitor = null;
                    StopTimelinePollTimer();
                }
            }
            catch (Exception ex)
            {
                LogService.Error($"[Recording] Failed to initialize SMTC monitor", ex);
                _smtcMonitor = null;
                StopTimelinePollTimer();
            }
        }

        #endregion

        #region 提前写入预览纠正

        /// <summary>
        /// 【提前写入预览纠正】录制启动后的很短窗口内，若系统播放器标题/艺人与当前预览不一致，
        /// 则对“录制占位符”复用切歌预览的揭示动画再显示一次，用户体验更一致。
        /// 
        /// 适用场景：本机软件运行前已在播放，导致启动时 SMTC 初始快照仍是旧曲。
        /// </summary>
        /// <param name="currentWavPath">当前输出 WAV 路径</param>
        /// <param name="info">最新 SMTC 元数据</param>
        /// <param name="currentSeconds">当前录制秒数（用于保证仅在极早期触发）</param>
        private void TryApplyEarlyRecordingPreviewCorrection(string currentWavPath, MediaInfo info, double currentSeconds, string reason, MediaInfo? previousOverride = null)
        {
            // Baseline priority is previousOverride, then the segment context identity, then the
            // recording metadata. Example: at 1.5 s, a baseline of track A and incoming track B
            // raises the preview event; at 2.1 s, or with the same track, nothing happens.
            try
            {
                if (writer == null || isSilent) return;
                if (string.IsNullOrWhiteSpace(currentWavPath)) return;
                if (info == null) return;

                // 仅在“极早期”触发（例如0~2秒），避免中途切片导致误刷新
                if (currentSeconds < 0) return;
                if (currentSeconds > 2.0) return;

                // 防止反复矫正导致闪烁：同一片段只矫正一次
                if (_currentSegmentId == _earlyRecordingPreviewCorrectionAppliedSegmentId) return;

                var prev = previousOverride ?? _currentSegmentContext?.Identity ?? _currentRecordingMetadata;
                if (prev == null) return;
                if (IsSameTrack(prev, info)) return;

                // The segment is marked before the cover is saved and the event raised, so a later
                // failure still counts as the one correction for this segment.
                _earlyRecordingPreviewCorrectionAppliedSegmentId = _currentSegmentId;

                // 写出最新封面，确保UI揭示与最终文件封面一致
                string correctionCoverUrl = "";
                if (info.CoverData != null && info.CoverData.Length > 0)
                {
                    correctionCoverUrl = SaveSmtcCover(info.CoverData, currentWavPath);
                }

                ConvertingMetadataPreview?.Invoke(this, new ConvertingMetadataEventArgs
                {
                    Title = info.Title ?? "",
                    Artist = info.Artist ?? "",
                    Album = info.Album ?? "",
                    CoverArtUrl = correctionCoverUrl,
                    Target = PlaceholderTarget.Recording,
                    CorrelationId = GetCorrelationIdForWavPath(currentWavPath),
                    CorrelationWavPath = currentWavPath,
                    Source = "SMTC",
                    RecognitionStatus = "Pending"
                });

                LogService.Info($"[PreviewFix] Early recording preview corrected. reason='{reason}', segId={_currentSegmentId}, t={currentSeconds:F2}s, prev='{prev.Summary}' -> now='{info.Summary}'");
            }
            catch (Exception ex)
            {
                LogService.Warning("[PreviewFix] Early recording preview correction failed: " + ex.Message);
            }
        }

        /// <summary>
        /// 获取当前片段已录制的毫秒数
        /// 使用 _currentSegmentStartUtc 防止封面更新时重置计时
        /// </summary>
        private double GetCurrentSegmentAgeMs()
        {
            // 未记录片段启动时间时返回大值
            if (!_currentSegmentStartUtc.HasValue)
                return double.MaxValue; // 未启动录音，返回大值允许快速替换
            
            // A segment with no start time returns double.MaxValue, so any age check against it
            // passes.
            return (DateTime.UtcNow - _currentSegmentStartUtc.Value).TotalMilliseconds;
        }

        private void HandleCoverUpdatedEvent(MediaInfo coverInfo)
        {
            if (coverInfo == null)
                return;

            // Covers are applied only while a writable segment exists. The baseline identity comes
            // from the segment context or the recording metadata, and falls back to the final
            // identity remembered for this WAV path.
            if (writer == null || isSilent || string.IsNullOrWhiteSpace(currentWavPath))
            {
                LogService.Info($"[Recording] CoverUpdated ignored (no active writable segment). incoming='{coverInfo.Summary}'");
                return;
            }

            var baselineInfo = _currentSegmentContext?.Identity ?? _currentRecordingMetadata;
            if (baselineInfo == null)
            {
                try
                {
                    // A read failure is swallowed; the baseline stays null and the event is
                    // ignored below.
                    if (TryGetFinalIdentityAsMediaInfo(currentWavPath, out var fallbackInfo))
                        baselineInfo = fallbackInfo;
                }
                catch
                {
                    // ignore file read failures
                }
            }

            if (baselineInfo == null)
            {
                LogService.Info($"[Recording] CoverUpdated ignored (no baseline identity). {GetCurrentSegmentDebugTag()}, incoming='{coverInfo.Summary}'");
                return;
            }

            // 只允许“同一首歌”的封面补全，绝对不能把下一首的封面贴到当前片段（会导致封面与歌名错位）
            if (!IsSameTrack(baselineInfo, coverInfo))
            {
                LogService.Info($"[Recording] CoverUpdated discarded (cross-track). baseline='{baselineInfo.Summary}', incoming='{coverInfo.Summary}'");
                return;
            }

            // Applies only when the current metadata has no cover and the incoming info has one.
            // If the current metadata already has a cover, the event is ignored even when the
            // images differ.
            bool hasNewCover = (_currentRecordingMetadata == null || !_currentRecordingMetadata.HasCover) && coverInfo.HasCover;
            if (!hasNewCover)
            {
                LogService.Info($"[Recording] CoverUpdated ignored (same track, no new cover)");
                return;
            }

            // The cover is merged into the segment first, then saved to disk, remembered as the
            // final identity, shown in the preview, and handed to enrichment, in that order.
            TrySetCurrentSegmentMetadata(coverInfo, "CoverUpdatedEvent", forceNew: false, allowCoverOnlyMerge: true, allowStrongMerge: true);

            // Stays empty when the incoming info has no cover bytes, and the preview then gets an
            // empty cover URL.
            string? coverPath = "";
            if (coverInfo.CoverData != null && coverInfo.CoverData.Length > 0)
            {
                coverPath = SaveSmtcCover(coverInfo.CoverData, currentWavPath);
            }

            TryRememberFinalIdentityFromSmtc(currentWavPath, coverInfo, coverPath, "CoverUpdatedEvent");

            ConvertingMetadataPreview?.Invoke(this, new ConvertingMetadataEventArgs
            {
                Title = coverInfo.Title ?? "",
                Artist = coverInfo.Artist ?? "",
                Album = coverInfo.Album ?? "",
                CoverArtUrl = coverPath,
                Target = PlaceholderTarget.Recording,
                CorrelationId = GetCorrelationIdForWavPath(currentWavPath),
                CorrelationWavPath = currentWavPath,
                Source = "SMTC",
                RecognitionStatus = "Pending"
            });

            TryStartSmtcEnrichmentForRecording(currentWavPath, coverInfo);

            LogService.Info($"[Recording] CoverUpdated applied to current segment. bytes={coverInfo.CoverData?.Length ?? 0}, title='{coverInfo.Title}'");
        }


        /// <summary>
        /// 处理SMTC的媒体变更事件：仅接受当前有效会话的事件
        /// </summary>
        private void OnSmtcMediaChanged(object? sender, MediaChangedEventArgs e)
        {
            lock (_audioEventGate)
            {
                // Events from a session that is not the effective one are dropped, while events
                // with no session go through. TryAwaitSmtcFirstIdentityObservation returning true
                // means the event has already been consumed.
                if (e.SourceSession != null && _smtcMonitor?.IsEffectiveSession(e.SourceSession) != true)
                    return;
                if (TryAwaitSmtcFirstIdentityObservation(e)) return;
                ProcessSmtcMediaChanged(e, true);
            }
        }
        #endregion
    }
}
