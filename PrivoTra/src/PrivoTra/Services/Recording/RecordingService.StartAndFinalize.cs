/*
 * Starts and closes the WAV segments of a recording session as part of RecordingService.
 * TryStartNewFile checks the entitlement and consumes any pending cut boundary. It then picks the
 * metadata the new segment may inherit and, under _stateLock, installs a new writer and reserves a
 * track and a recording sequence, before publishing segment context, previews and the Recording
 * state. While no writer is installed, the data-callback helpers either keep a rolling pre-buffer
 * or write quiet SMTC audio. FinalizeActiveSegment detaches the writer and its deferred tail,
 * chooses between preserve, short discard, long-recording part and normal finalize, and queues
 * FinishClosingSegmentAsync on segment storage. That job closes the writer under
 * _writerPipelineGate and then emits the song event and the JSON sidecars; segment ids, WAV paths
 * and correlation ids link the two halves.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using PrivoTra.Core;
using PrivoTra.Core.Models;

namespace PrivoTra
{
    public partial class RecordingService : IDisposable
    {
        /// <summary>
        /// Returns false when the entitlement refuses a segment, during the writer-busy backoff,
        /// while a previous writer is still installed, when track reservation is refused, or on any
        /// exception, and the exception case also stops the whole recording. With no capture it
        /// still registers a path, leaves writer null and returns true.
        /// </summary>
        private bool TryStartNewFile()
        {
            // A long-recording session bypasses the per-segment entitlement check; outside one, a
            // refused segment asks for an entitlement stop tagged with the reason string and
            // starts nothing.
            if (!_recordingEntitlement.CanBeginSegment
                && !IsLongRecordingSessionActive())
            {
                RequestEntitlementStop("segment_start_denied");
                return false;
            }

            // Cleared on every attempt so an early return cannot leave the previous start's value
            // behind; it is set again only from FlushPreReadyBuffer near the end of a successful
            // start.
            _skipCurrentCallbackAfterStart = false;

            // 权限试用线（SMTC on）：新曲开始瞬间触发一次"可听见"的首帧证明。
            // 放在 _writerBusy 判断之前，确保下一轮降级路径挂起时也能补发（可靠投递）。
            if (_appSettings.EnableSmtc)
                TriggerAudibleProbeBurst("segment_start");

            DateTime now = DateTime.UtcNow;
            // Backoff gate armed below when a writer was still installed. Until
            // WRITER_BUSY_BACKOFF_MS has passed, every call returns false here, after the audible
            // probe has already been sent.
            if (now < _startNewFileWriterBusyUntilUtc) return false;

            try
            {
                // Never let segment start inherit previous-track metadata when pending
                // is missing; this prevents cross-track metadata carry-over.
                ClearCurrentSegmentMetadata("TryStartNewFileReset");

                // Taking the pending boundary here consumes it. Its epoch override, cut source,
                // boundary source, metadata boundary time and optional fresh identity drive
                // profile selection, metadata choice and the epoch context further down.
                var (segEpochBoundaryOverride, segPendingCutSource, segBoundarySource,
                    segMetadataBoundaryUtc, segFreshIdentity) = ConsumePendingCutBoundaryForNewFile(now);

                ResetEarlySmtcUpgradeStateForNewFile();

                // The profile chosen from the boundary source sets _currentSegmentationIsSmtc,
                // which the next line reads, so this call must come before the fresh-identity
                // decision.
                ApplySegmentationProfileForNewFile(segBoundarySource ?? "");

                // A fresh identity carried by the boundary counts only under SMTC segmentation;
                // when present it skips both the cache lookup and the age guard below, and it
                // never asks for a raw recognition prompt.
                MediaInfo? segmentFreshIdentity = _currentSegmentationIsSmtc ? segFreshIdentity : null;
                bool insufficientEvidence;
                MediaInfo? resolved;
                if (segmentFreshIdentity is not null)
                {
                    insufficientEvidence = false;
                    resolved = segmentFreshIdentity;
                }
                else
                {
                    (resolved, insufficientEvidence) = ResolveCachedSmtcMetadataForNewFileStart(
                        now,
                        segEpochBoundaryOverride,
                        segPendingCutSource,
                        segBoundarySource ?? "",
                        segMetadataBoundaryUtc);
                }

                // After this call the code reads _currentRecordingMetadata rather than resolved,
                // so whatever the setter accepted or rejected decides the rest of the start.
                TrySetCurrentSegmentMetadata(resolved, "StartNewFile");

                if (_currentRecordingMetadata != null)
                {
                    if (segmentFreshIdentity is null)
                    {
                        // The boundary falls back from the metadata boundary to the epoch override
                        // to now. Worked example: boundary 12:00:10.000 with a 3000 ms grace gives
                        // lowerBound 12:00:07.000; a last identity at 12:00:06.900 drops the
                        // cached metadata, one at 12:00:07.500 keeps it. 3000 ms applies only when
                        // there is no SMTC monitor.
                        DateTime boundaryForMetadata = segMetadataBoundaryUtc ?? segEpochBoundaryOverride ?? now;
                        int switchGraceMs = _smtcMonitor?.SwitchPolicy.TimelineActiveGraceMs ?? 3000;
                        DateTime lowerBound = boundaryForMetadata.AddMilliseconds(-switchGraceMs);
                        // DateTime.MinValue means no SMTC identity has been seen yet, which never
                        // triggers the drop.
                        if (_lastSmtcIdentityUtc != DateTime.MinValue && _lastSmtcIdentityUtc < lowerBound)
                        {
                            LogService.Info($"[Recording] Correctness guard: dropping cached SMTC metadata older than segment start. " +
                                            $"segmentStartUtc={boundaryForMetadata:O}, lastIdentityUtc={_lastSmtcIdentityUtc:O}, meta='{_currentRecordingMetadata.Summary}'");
                            ClearCurrentSegmentMetadata("StartNewFileCorrectnessDrop");
                        }
                    }

                    RememberLastBoundTrack(_currentRecordingMetadata, "StartNewFile");
                }

                // The segment start time is taken after metadata resolution, so it can be slightly
                // later than the now used for the boundary checks above.
                _currentRecordingStartTime = DateTime.UtcNow;
                _currentSegmentStartUtc = _currentRecordingStartTime;
                string correlationId = NewCorrelationId();

                // The local-time stamp keeps names readable and sortable, and the correlation id
                // keeps two segments started in the same second from colliding on one path.
                string fileName = $"recording_{DateTime.Now:yyyyMMdd_HHmmss}_{correlationId}.wav";
                // Segments are written under a PrivoTra folder in the user's temp directory;
                // RetainAmbiguousStartupAudio later moves some of them into a StartupRecovery
                // folder beside them.
                string tempDir = Path.Combine(Path.GetTempPath(), "PrivoTra");
                string newPath = Path.Combine(tempDir, fileName);

                IAudioFileWriter? newWriter = null;

                // _stateLock also guards TryDetachWriterForFinalize, so installing a writer here
                // and detaching one there cannot interleave on writer, currentWavPath or
                // _currentSegmentId.
                lock (_stateLock)
                {
                    // A writer still installed means the previous segment has not been detached
                    // yet; replacing it here would lose it, so the start is refused and the
                    // backoff armed.
                    if (writer != null)
                    {
                        _startNewFileWriterBusyUntilUtc = DateTime.UtcNow.AddMilliseconds(WRITER_BUSY_BACKOFF_MS);
                        // Only the warning is throttled, by WRITER_BUSY_LOG_THROTTLE_MS; the
                        // backoff time is pushed forward on every refused attempt.
                        if ((DateTime.UtcNow - _lastStartNewFileWriterBusyLogUtc).TotalMilliseconds >= WRITER_BUSY_LOG_THROTTLE_MS)
                        {
                            _lastStartNewFileWriterBusyLogUtc = DateTime.UtcNow;
                            LogService.Warning($"[Recording] StartNewFile aborted: writer still active (backoff {WRITER_BUSY_BACKOFF_MS}ms, avoiding race overwrite)");
                        }
                        return false;
                    }

                    // A track is reserved only while capturing and outside a long-recording
                    // session. The delegate lets the entitlement call ReserveTrialTrack with this
                    // correlation id, and having no subscriber counts as refused.
                    if (capture != null && !IsLongRecordingSessionActive()
                        && !_recordingEntitlement.TryReserveTrack(
                            () => ReserveTrialTrack?.Invoke(correlationId) ?? false))
                    {
                        RequestEntitlementStop("track_reservation_denied");
                        return false;
                    }

                    // Without capture no writer is created, yet the path and correlation are still
                    // registered below and writer is set to null.
                    if (capture != null)
                    {
                        newWriter = _audioFactory.CreateSegmentWriter(newPath, GetActiveWriterWaveFormat());
                    }

                    // Path, correlation and writer are published together inside the lock, so a
                    // finalize that takes the same lock sees either all of the old segment or all
                    // of the new one.
                    currentWavPath = newPath;
                    RegisterCorrelationForWavPath(newPath, correlationId);
                    writer = newWriter;

                    if (newWriter != null)
                    {
                        // The id grows only when a writer exists; TryDetachWriterForFinalize
                        // suppresses any finalize whose id is not above _lastFinalizedSegmentId,
                        // so this must strictly increase per writer.
                        _currentSegmentId++;
                        int segmentRecordingSequence = ReserveNextRecordingSequenceForSegment(correlationId);
                        BeginCaptureHealthSegment(_currentSegmentId, newPath, correlationId,
                            newWriter.WaveFormat.AverageBytesPerSecond);
                        LogService.Info($"[Recording] Segment recording sequence bound: segId={_currentSegmentId}, seq={segmentRecordingSequence}, corr='{correlationId}'");
                    }
                }

                // The rest of the writer setup runs outside _stateLock; values are copied to
                // locals first so the logged coordinates match the contexts being opened.
                if (newWriter != null)
                {
                    // Raised for each writer created here, whether or not a reservation was made
                    // above.
                    TrialTrackReserved?.Invoke(this, EventArgs.Empty);
                    long startEpochId = _preReadyCaptureEpochId;
                    // DateTime.MinValue stands for no backfill limit and is logged as "min" below.
                    DateTime startBackfillAfterUtc = segEpochBoundaryOverride ?? DateTime.MinValue;
                    long startSegmentId = _currentSegmentId;
                    DateTime startSegmentStartUtc = _currentSegmentStartUtc ?? _currentRecordingStartTime;
                    string startBoundarySource = _currentSegmentBoundarySource;
                    // Begin the segment context before the first frame can be scanned. If an
                    // eligible ready callback observes this writer a microsecond before this
                    // ordinary lifecycle publication, that callback must still have coherent
                    // segment coordinates and integrity policy rather than observing a gap.
                    BeginSegmentContext(
                        startSegmentId,
                        newPath,
                        correlationId,
                        startSegmentStartUtc,
                        startBoundarySource);
                    // The epoch keeps the metadata boundary for this segment id; the background
                    // preview pull reads it back from _currentSegmentEpoch when checking identity
                    // freshness.
                    SegmentEpochContext startEpoch = BeginSegmentEpochContext(
                        startEpochId,
                        _currentSegmentStartUtc ?? _currentRecordingStartTime,
                        segEpochBoundaryOverride,
                        startBackfillAfterUtc,
                        _currentSegmentBoundarySource,
                        _currentSegmentId,
                        correlationId,
                        newPath,
                        segMetadataBoundaryUtc);

                    if (_currentRecordingMetadata != null)
                        LogService.Info(FormattableString.Invariant($"[Recording] New file started with metadata: segId={_currentSegmentId}, corr='{correlationId}', wav='{newPath}', id='{_currentRecordingMetadata.Artist} - {_currentRecordingMetadata.Title}'"));
                    else
                        LogService.Info(FormattableString.Invariant($"[Recording] New file started without SMTC metadata (will use recognition): segId={_currentSegmentId}, corr='{correlationId}', wav='{newPath}'"));

                    LogStartArchitectureEvent("segment_started",
                        $"epochId={startEpoch.EpochId}, segId={startEpoch.SegmentId}, corr='{startEpoch.CorrelationId}', wav='{startEpoch.WavPath}', backfillAfterUtc={(startBackfillAfterUtc == DateTime.MinValue ? "min" : EnsureUtc(startBackfillAfterUtc).ToString("O"))}");
                }

                // Logged even when no writer was created, since the path was still registered.
                LogService.Info("[Recording] WAV file created in temp: " + newPath);

                // 录制文件开始时就发出元数据搬家事件，Miniplayer 可以预先显示当前曲目，不会等到本段落盘后才切换。
                // 不看 _appSettings.SmtcPreview：搬运策略由 MiniPlayerMetadataPreview 统一决定——
                // 录制保存开关关闭时，SMTC 变化在主页仍要能接管展示。
                ConvertingMetadataPreview?.Invoke(this, new ConvertingMetadataEventArgs
                {
                    Target = PlaceholderTarget.Recording,
                    CorrelationId = correlationId,
                    CorrelationWavPath = newPath,
                    Source = "Bind"
                });

                // Resetting the lock-loss tracking gives TryWriteSmtcQuietBufferOrDowngrade a
                // fresh grace window for the new segment instead of the previous segment's elapsed
                // time.
                _smtcLockLostSinceUtc = null;
                _smtcLockLostGraceLogged = false;

                // A prompt is needed when the cache gave insufficient evidence, or when a
                // PauseStop boundary left the segment without metadata; the source comparison
                // ignores case.
                bool needRawRecognitionPrompt = insufficientEvidence
                    || (_currentRecordingMetadata == null
                        && string.Equals(segBoundarySource, "PauseStop", StringComparison.OrdinalIgnoreCase));
                if (needRawRecognitionPrompt)
                {
                    // Without SMTC enabled or a monitor there is nothing to pull, and the segment
                    // continues without metadata.
                    if ((_appSettings?.EnableSmtc ?? false) && _smtcMonitor != null)
                    {
                        // Captured ids identify this segment; after the await the body compares
                        // them with live state, since the segment may have been finalized or
                        // replaced by then.
                        long segIdForPreview = _currentSegmentId;
                        string wavPathForPreview = newPath;
                        // Fire and forget: the task is discarded, and every exception inside is
                        // caught and logged as a warning.
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                SmtcSessionIdentity? currentIdentity = await ReadStartupIdentityObservationAsync(
                                    segIdForPreview,
                                    wavPathForPreview);
                                object? sessionAtPull = currentIdentity?.Session;
                                if (sessionAtPull == null) return;

                                MediaInfo pulledInfoForOwnership = currentIdentity!.Info;

                                // _audioEventGate is the lock FinalizeActiveSegment holds for its
                                // whole decision, so these checks and the bind cannot interleave
                                // with a finalize.
                                lock (_audioEventGate)
                                {
                                    // The preview pull is authorized only for a logically effective
                                    // session whose metadata has not already been bound to this file.
                                    // Publisher writers remain diagnostic unless the relation is truly shared.
                                    if (_smtcMonitor?.IsEffectiveSession(sessionAtPull) != true) return;

                                    // Any of these guards ending the pull means the segment was
                                    // detached, replaced, renumbered or already given metadata
                                    // while the read was in flight.
                                    if (writer == null) return;
                                    if (!string.Equals(currentWavPath, wavPathForPreview, StringComparison.OrdinalIgnoreCase)) return;
                                    if (_currentSegmentId != segIdForPreview) return;
                                    if (_currentRecordingMetadata != null) return;
                                    // A retired media aggregate, publisher alias, or
                                    // startup-pending identity must not become the current
                                    // recording's untagged fallback. Fresh boundaries carry that
                                    // authority in the transport evidence package.
                                    if (IsSmtcIdentityReservedOutsideCurrentSegment(pulledInfoForOwnership))
                                        return;

                                    string boundarySource = _currentSegmentContext?.BoundarySource ?? "";
                                    // For a named boundary other than MediaChange, the pulled
                                    // identity must be fresh relative to the boundary; an empty
                                    // source or MediaChange skips this test.
                                    if (!string.IsNullOrWhiteSpace(boundarySource)
                                        && !boundarySource.Equals("MediaChange", StringComparison.OrdinalIgnoreCase))
                                    {
                                        DateTime segmentStartUtcNow = _currentSegmentContext?.StartUtc ?? DateTime.UtcNow;
                                        DateTime boundaryUtcNow = segmentStartUtcNow;
                                        // The epoch's metadata boundary replaces the segment start
                                        // only when the epoch belongs to this same segment id and
                                        // its boundary has been set.
                                        if (!_currentSegmentEpoch.IsEmpty
                                            && _currentSegmentEpoch.SegmentId == segIdForPreview
                                            && _currentSegmentEpoch.MetadataBoundaryUtc != DateTime.MinValue)
                                        {
                                            boundaryUtcNow = _currentSegmentEpoch.MetadataBoundaryUtc;
                                        }

                                        if (!HasFreshSmtcIdentityForBoundary(pulledInfoForOwnership, boundaryUtcNow))
                                        {
                                            LogService.Info(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"[Recording] StartNewFilePull rejected (no fresh SMTC identity after boundary). " +
                                                            $"boundary='{boundarySource}', boundaryUtc={boundaryUtcNow:O}, segmentStartUtc={segmentStartUtcNow:O}, lastIdentityUtc={_lastSmtcIdentityUtc:O}, info='{pulledInfoForOwnership.Summary}'"));
                                            return;
                                        }
                                    }

                                    var lastFin = _lastFinalizedSegmentContext;
                                    // Matching the last finalized track is rejected unless the
                                    // boundary is MediaChange. For PauseStop it is rejected only
                                    // when ShouldDeferPreviousStartupIdentity says so; e.g. a
                                    // PauseStop resume of the same song with no deferral goes on
                                    // to bind.
                                    if (lastFin?.Identity is not null && IsSameTrack(pulledInfoForOwnership, lastFin.Identity)
                                        && !boundarySource.Equals("MediaChange", StringComparison.OrdinalIgnoreCase))
                                    {
                                        if (!boundarySource.Equals("PauseStop", StringComparison.OrdinalIgnoreCase)
                                            || ShouldDeferPreviousStartupIdentity(pulledInfoForOwnership, DateTime.UtcNow))
                                        {
                                            LogService.Info(FormattableString.Invariant($"[Recording] StartNewFilePull rejected (same track as last finalized segment, boundary='{boundarySource}'): '{pulledInfoForOwnership.Title}' by '{pulledInfoForOwnership.Artist}'"));
                                            return;
                                        }
                                    }

                                    // Reached only after every guard passed; the bind is tentative
                                    // and made while still holding _audioEventGate.
                                    BindTentativeStartupIdentity(pulledInfoForOwnership, sessionAtPull);
                                }
                            }
                            catch (Exception ex)
                            {
                                // Failures only cost the preview metadata; the segment keeps
                                // recording and can still rely on recognition.
                                LogService.Warning("[PreviewFix] Failed to pull SMTC metadata for new recording: " + ex.Message);
                            }
                        });
                    }
                }

                // Metadata bound at start lets the cover, final identity, converting preview and
                // enrichment begin now rather than at finalize.
                if (_currentRecordingMetadata != null)
                {
                    string previewCoverArtUrl = "";
                    if (_currentRecordingMetadata.CoverData != null && _currentRecordingMetadata.CoverData.Length > 0)
                    {
                        // The cover is saved next to the WAV only when bytes exist; otherwise the
                        // preview and final identity get an empty cover URL.
                        previewCoverArtUrl = SaveSmtcCover(_currentRecordingMetadata.CoverData, newPath);
                    }

                    TryRememberFinalIdentityFromSmtc(newPath, _currentRecordingMetadata, previewCoverArtUrl, "StartNewFile");

                    ConvertingMetadataPreview?.Invoke(this, new ConvertingMetadataEventArgs
                    {
                        Title = _currentRecordingMetadata.Title ?? "",
                        Artist = _currentRecordingMetadata.Artist ?? "",
                        Album = _currentRecordingMetadata.Album ?? "",
                        CoverArtUrl = previewCoverArtUrl,
                        Target = PlaceholderTarget.Recording,
                        CorrelationId = correlationId,
                        CorrelationWavPath = newPath,
                        Source = "SMTC",
                        RecognitionStatus = "Pending"
                    });

                    TryStartSmtcEnrichmentForRecording(newPath, _currentRecordingMetadata);
                }

                // Start the early probe now if it was requested but had to wait for
                // _currentRecordingStartTime / _currentRecordingMetadata (hybrid mode).
                // This runs before FlushPreReadyBuffer, so the new file path is captured here.
                InitEarlyRecognitionProbeForSegment(_currentSegmentId, newPath);

                // SMTC lock: a started segment with a positive effective session must
                // follow that logical audio timeline until media and playback stop. Per-callback
                // SMTC scoring would recreate flapping seams between same-source publisher nodes.
                if (_currentSegmentationIsSmtc)
                    _smtcMonitor?.LockEffectiveSession();

                // FlushPreReadyBuffer runs after the writer, contexts and probe exist; its result
                // is kept in _skipCurrentCallbackAfterStart, which was reset at the top.
                _skipCurrentCallbackAfterStart = FlushPreReadyBuffer();

                // The silence deadline starts only after buffered audio has been flushed into the
                // new file.
                StartSilenceDeadlineTimer();

                StatusMessageChanged?.Invoke(this, new StatusMessageEventArgs(R("StatusRecording"), StatusMessageType.Persistent));
                // State and ActualRecordingStarted come last, so listeners only see Recording once
                // writer, contexts and previews are in place.
                SetState(RecordingState.Recording);
                ActualRecordingStarted?.Invoke(this, EventArgs.Empty);
                return true;
            }
            catch (Exception ex)
            {
                // Any exception from the steps above shows a status message and stops the whole
                // recording, not just this segment.
                LogService.Error("StartNewFile Failed", ex);
                StatusMessageChanged?.Invoke(this, new StatusMessageEventArgs(RF("ErrFileGenericFmt", ex.Message), StatusMessageType.Normal));
                StopRecording();
                return false;
            }
        }


        /// <summary>
        /// Handles audio that arrives while no writer is installed. The first such callback stamps
        /// _writerUnavailableSinceUtc and nothing here resets it, so elapsed is measured from that
        /// first callback. Within WRITER_UNAVAILABLE_BUFFER_MS audio feeds the rolling pre-buffer;
        /// after that the buffer is dropped and the stream is marked silent.
        /// </summary>
        private void HandleWriterUnavailableDuringDataCallback(byte[] audioBuffer, int bytesRecorded)
        {
            DateTime now = DateTime.UtcNow;

            if (_writerUnavailableSinceUtc == DateTime.MinValue)
                _writerUnavailableSinceUtc = now;

            TimeSpan elapsed = now - _writerUnavailableSinceUtc;
            // Elapsed time is measured in UTC, while pre-buffer entries are stamped with local
            // time.
            if (elapsed.TotalMilliseconds <= WRITER_UNAVAILABLE_BUFFER_MS)
            {
                // Brief gap during boundary cut: keep the pre-buffer alive so the rolling
                // window retains recent audio for the next segment's prefix.
                EnqueuePreReadyBufferRolling(audioBuffer, bytesRecorded, DateTime.Now);
                return;
            }

            // Cut blocked for more than 3 seconds: open the circuit and clear the
            // pre-buffer to prevent indefinite audio accumulation.
            if (!_writerUnavailableCircuitOpen)
            {
                // The circuit flag makes the clear and the TRIGGERED warning happen once per
                // opening; later callbacks only hit the throttled warning below.
                _writerUnavailableCircuitOpen = true;
                ClearPreReadyBuffer(false);
                LogService.Warning(
                    $"[CircuitBreaker] TRIGGERED: writer unavailable for {elapsed.TotalMilliseconds:F0}ms, circuit opened, pre-buffer cleared, resetting to listening mode");
            }

            if ((now - _lastWriterUnavailableLogUtc).TotalMilliseconds >= WRITER_UNAVAILABLE_LOG_THROTTLE_MS)
            {
                _lastWriterUnavailableLogUtc = now;
                LogService.Warning($"[Recording] Writer still unavailable ({elapsed.TotalMilliseconds:F0}ms), buffering paused until writer recovers.");
            }
            // Marks the stream silent for every callback past the buffering window, whether or not
            // the warning was logged.
            isSilent = true;
        }

        /// <summary>
        /// Handles quiet buffers in SMTC segmentation: writes them to the current segment while the
        /// effective session counts as active, and downgrades to traditional segmentation after a
        /// lock-loss grace window when no source filter is set.
        /// </summary>
        private void TryWriteSmtcQuietBufferOrDowngrade(byte[] audioBuffer, int bytesRecorded)
        {
            // A transport boundary is a separate segment and epoch territory. If its
            // nominal start pre-roll reaches the buffered intersection mark, keep the old
            // segment's tail alive instead of escalating through the new segment's session
            // lock into a discard/downgrade path. The pending boundary still owns the gap
            // until the new writer exists, or its bounded restart maintenance resolves it.
            if (_pendingTransportBoundary is not null)
            {
                // A pending transport boundary takes priority; its quiet audio goes to the current
                // segment, and no lock-loss or downgrade checks run.
                TryWriteCurrentSegmentAudio(audioBuffer, 0, bytesRecorded,
                    "silence/pending-boundary");
                return;
            }

            DateTime now = DateTime.UtcNow;
            // Sampled before the lock checks; a downgrade below forces it false so the buffer is
            // not written.
            bool smtcActiveByGrace = _smtcMonitor?.IsEffectiveSessionActive(now) == true;

            if (_smtcMonitor?.IsRecordingSessionLocked == true)
            {
                // While the session stays locked, any earlier loss is forgotten, so the grace
                // window restarts the next time the lock is lost.
                _smtcLockLostSinceUtc = null;
                _smtcLockLostGraceLogged = false;
            }
            else
            {
                // When SourceFilter is empty, never require a single sticky process forever.
                if (_appSettings != null && string.IsNullOrWhiteSpace(_appSettings.SmtcSourceFilter))
                {
                    // ??= keeps the time of the first loss. Worked example: with a 3000 ms grace
                    // and a loss first seen at t, quiet buffers are still written until the first
                    // one at or after t+3000 ms forces the downgrade. With a non-empty source
                    // filter no timer runs here.
                    _smtcLockLostSinceUtc ??= now;
                    int switchGraceMs = _smtcMonitor?.SwitchPolicy.SwitchingGraceWindowMs ?? 3000;
                    double lostForMs = (now - _smtcLockLostSinceUtc.Value).TotalMilliseconds;
                    if (!_smtcLockLostGraceLogged)
                    {
                        _smtcLockLostGraceLogged = true;
                        LogService.Info($"[Recording] SMTC lock lost, entering grace window ({switchGraceMs}ms) before downgrade.");
                    }

                    if (lostForMs >= switchGraceMs)
                    {
                        ForceDowngradeToTraditional(now, "SmtcLockLost");
                        smtcActiveByGrace = false;
                    }
                }
            }

            // When the session is not active, the quiet buffer is not written anywhere by this
            // method.
            if (smtcActiveByGrace)
            {
                TryWriteCurrentSegmentAudio(audioBuffer, 0, bytesRecorded, "silence/SMTC");
            }
        }

        /// <summary>
        /// Ordinary finalize: never forced to discard, and uses the default recovery and prefix
        /// options.
        /// </summary>
        private bool FinalizeCurrentFile(FinalizeReason reason = FinalizeReason.Unknown)
        {
            return FinalizeActiveSegment(reason, false);
        }

        /// <summary>
        /// Makes the whole finalize decision under _audioEventGate and hands the closing work to
        /// segment storage. Returns false when storage is saturated outside stop or watchdog
        /// restart, when there is no writer, or on a duplicate or debounced finalize; otherwise
        /// true, including for discards and recovery preserves.
        /// </summary>
        private bool FinalizeActiveSegment(FinalizeReason reason,
            bool forceDiscard,
            bool preserveForRecovery = false,
            bool protectTentativePrefix = false)
        {
            ClosingSegment closingSegment;

            lock (_audioEventGate)
            {
                // Final stop may return short or unrecognized material so it cannot seal
                // a different track. A backlog at that point is a capture-time safety
                // issue; during normal operation it becomes a hard integrity stop when a
                // transition tries to reserve storage.
                if (reason != FinalizeReason.StopRecording
                    && reason != FinalizeReason.WatchdogRestart
                    && _segmentStorage.IsSaturated)
                {
                    // The storage backlog stops capture entirely instead of queueing another
                    // closing job.
                    RaiseStatusMessage(new StatusMessageEventArgs(
                        R("MsgStorageBacklog"),
                        StatusMessageType.Normal));
                    RequestCaptureFailureStop("segment storage backlog");
                    return false;
                }

                // Detach the slot first, then submit its already-frame-aligned tail before
                // the transport cut. Direct writer calls cannot be observed by the ready
                // callback: it always uses the same lifecycle and audio locks.
                if (!TryDetachWriterForFinalize(
                        reason,
                        forceDiscard,
                        out IAudioFileWriter? activeWriter,
                        out string wavPath,
                        out long segmentId,
                        out DateTime? segmentStartUtcSnapshot,
                        out ArraySegment<byte> finalPcm,
                        out Exception? tailError) ||
                    activeWriter == null)
                {
                    return false;
                }

                DateTime now = DateTime.UtcNow;

                // Snapshots are taken under the gate because the next segment start replaces the
                // health segment and the segmentation profile.
                CaptureHealthSegmentSnapshot captureHealthSnapshot =
                    CompleteCaptureHealthSegment(segmentId);
                Core.Models.RecordingProfile profileSnapshot = CloneRecordingProfile(_currentSegmentationProfile);

                // Duration counts the bytes already written plus the detached tail. Worked
                // example: Length 8,820,000 plus a 17,640-byte tail at 176,400 bytes per second
                // gives 8,837,640 / 176,400 = 50.1 s.
                TimeSpan effectiveDuration = TimeSpan.FromSeconds(
                    (double)(activeWriter.Length + finalPcm.Count) /
                    activeWriter.WaveFormat.AverageBytesPerSecond);
                // A submission failure is not a valid "0.0s" song.  Preserve the slot and
                // ask Recovery to replay the known prefix after the user has stopped feeding
                // the pipeline; only then are metadata selection and short-song discard safe.
                preserveForRecovery |= tailError != null;

                // Shared-boundary startup proof is deliberately existential rather than
                // duration-scoped.  A persistent queued tail rejection can keep the
                // first track "short" for several minutes; that normal classification
                // must not delete the bounded prefix needed to prove the successor was
                // a distinct track.  Genuinely identical restarts never populate this
                // pending authority and continue through ordinary discard rules.
                if (reason == FinalizeReason.SmtcPauseStop
                    || reason == FinalizeReason.StopRecording)
                {
                    // The pattern matches only when the pending boundary's writer is this exact
                    // writer; otherwise the protection flag stays as passed in.
                    switch (_pendingTransportBoundary)
                    {
                        case { Writer: not null } pending when pending.Writer == activeWriter:
                            protectTentativePrefix |= ShouldProtectStartupPrefix(
                                pending.Source, pending.GuardIdentity,
                                pending.Signal, pending.SongEvidence);
                            break;
                    }
                }

                // If it is a short file, discard directly, and recorder will enter the next listening and wait for new songs
                bool isShortDiscard = !preserveForRecovery
                    && (forceDiscard
                        || (IsAutomaticSongSplittingEnabled()
                            && effectiveDuration.TotalSeconds < Math.Max(0, profileSnapshot.DiscardShortSeconds)));

                // A short discard needs automatic splitting and a duration below
                // DiscardShortSeconds, clamped at 0; e.g. a 30 s threshold and a 12 s segment is
                // short, while a negative threshold makes nothing short unless forced. The prefix
                // is retained only for non-forced short discards with protection requested and a
                // positive duration.
                bool retainTentativePrefix = isShortDiscard && !forceDiscard
                    && protectTentativePrefix && effectiveDuration > TimeSpan.Zero;

                // Size-limited parts, and stops or watchdog restarts of a long-recording
                // session, hand the WAV to offline recognition as a detached part instead
                // of the normal per-song path.
                bool shouldRecognizeLongRecording =
                    reason == FinalizeReason.SizeLimit
                    || ((reason == FinalizeReason.StopRecording || reason == FinalizeReason.WatchdogRestart)
                        && IsLongRecordingSessionActive());
                // Short discards win over long-recording parts, so a short size-limit part is
                // discarded, not detached.
                bool shouldDetachLongRecordingPart =
                    !isShortDiscard && shouldRecognizeLongRecording;
                // Exactly one outcome applies: preserve for recovery, short discard, detached long
                // part, or a normal finalize that resolves metadata and builds a song event.
                bool finalize = !preserveForRecovery && !isShortDiscard && !shouldDetachLongRecordingPart;

                // Metadata is resolved only for a normal finalize. The second value is true
                // whenever FinalIdentity supplied title and artist from any source, so
                // NeedsLibraryRecognition is set only when no FinalIdentity was applied.
                var (metadata, smtcFinalMetadataConfirmed, finalMetadataSource, sidecarCover) = finalize
                    ? ResolveFinalizeMetadataForSegment(wavPath, segmentStartUtcSnapshot, effectiveDuration.TotalSeconds)
                    : (null, false, "", null);

                SongSavedEventArgs? song = finalize
                    ? CreateFinalizedSongEvent(metadata, smtcFinalMetadataConfirmed, finalMetadataSource, effectiveDuration, GetCorrelationIdForWavPath(wavPath))
                    : null;

                // The closing job carries every snapshot it needs, so the background work never
                // reads live segment fields; the token lets a later cancellation delete the WAV
                // before closing.
                closingSegment = new ClosingSegment(
                    activeWriter,
                    finalPcm,
                    wavPath,
                    GetCorrelationIdForWavPath(wavPath),
                    segmentStartUtcSnapshot,
                    now,
                    effectiveDuration,
                    reason,
                    captureHealthSnapshot,
                    profileSnapshot,
                    metadata,
                    sidecarCover,
                    song,
                    isShortDiscard,
                    shouldDetachLongRecordingPart,
                    preserveForRecovery,
                    retainTentativePrefix,
                    _cancellationTokenSource.Token)
                {
                    MetadataSource = finalMetadataSource,
                    NeedsLibraryRecognition = finalize && !smtcFinalMetadataConfirmed
                };

                // Probes are aborted while the WAV path still names this segment and before the
                // context is cleared.
                AbortRecognitionProbesForFinalizedWav(wavPath);

                // segStart belongs to the song being ended. Leaving it stale would let an
                // early re-dispatch label a newly detached long-recording part with the
                // finalized segment's recognition correlation when preroll is disabled.
                _currentSegmentStartUtc = null;
                // Context and metadata are cleared under the gate so a start that follows cannot
                // inherit this segment's identity.
                ClearCurrentSegmentContext();
                ClearCurrentSegmentMetadata($"Finalize:{reason}");

                _cutPendingFinalize = false;
                // The state machine learns of the completed finalize only after the slot and
                // metadata are cleared.
                _segmentStateMachine.CompleteFinalize(IsRecording);

                // Storage serializes the closing jobs; the returned task is registered so shutdown
                // can track it, and the long-recording part waits on it.
                Task<bool> storageOwnership = _segmentStorage.Enqueue(
                    () => FinishClosingSegmentAsync(closingSegment));
                RegisterBackgroundTask(storageOwnership);

                // The long part is handed over with the storage task, since the WAV is complete
                // only after FinishClosingSegmentAsync closes it.
                if (shouldDetachLongRecordingPart)
                {
                    QueueLongRecordingChunk(wavPath, effectiveDuration, segmentStartUtcSnapshot,
                        now, storageOwnership);
                }

                if (isShortDiscard)
                {
                    // The recording sequence reserved at start is given back, because a discarded
                    // segment yields no song.
                    ReleaseReservedRecordingSequenceForDiscard(wavPath);
                    // The discard message is shown only for automatic short discards whose prefix
                    // is not retained.
                    if (!forceDiscard && !retainTentativePrefix)
                        RaiseStatusMessage(new StatusMessageEventArgs(
                            RF("MsgDiscardedFmt", profileSnapshot.DiscardShortSeconds),
                            StatusMessageType.Normal));
                    RecordingSegmentDiscarded?.Invoke(this, EventArgs.Empty);

                    // 试用：时长不足而丢弃的只是一段转码，音轨权益仍必须消耗。
                    CompleteEntitledTrack();
                }
                else if (finalize)
                {
                    RecordingSegmentCompleted?.Invoke(this, EventArgs.Empty);

                    // The entitled track is consumed for a normal finalize too; preserved segments
                    // and long-recording parts consume none here.
                    CompleteEntitledTrack();
                }

                // The segment is already queued as preserved for recovery; capture is stopped only
                // after that hand-off.
                if (tailError != null)
                    RequestCaptureFailureStop("segment tail submission");

                return true;
            }
        }

        /// <summary>
        /// Slot ownership is already closed: its shared tail has been submitted, the
        /// WAV finalized and verified. Convert, recognize and write sidecars afterwards
        /// on a private metadata snapshot while the next song uses the microphone.
        /// </summary>
        private async Task<bool> FinishClosingSegmentAsync(ClosingSegment job)
        {
            // Runs on the storage queue after the cut. Returns false on cancellation (WAV
            // deleted), a close failure (WAV kept and capture stopped) or any other exception; a
            // missing file after close still returns true without a song event.
            try
            {
                // Returns before the close step and before any deletion, so the file stays in
                // place for Recovery.
                if (job.PreserveForRecovery)
                {
                    LogService.Info(FormattableString.Invariant(
                        $"[Finalize] Segment preserved for recovery. reason={job.Reason}, file={job.Path}"));
                    return true;
                }
                if (job.Token.IsCancellationRequested)
                {
                    // Up to 70 delete attempts 40 ms apart, about 2.8 s of blocking waits at most.
                    TryDeleteWavFileWithRetry(job.Path, 70, 40);
                    return false;
                }

                // The transport cut has already been committed and old-slot tail ownership
                // moved to this private context. Serialize only this completed file's
                // close/verify work with StopRecording; the virtual microphone is usable.
                await _writerPipelineGate.WaitAsync(job.Token).ConfigureAwait(false);
                // The gate was awaited with the job token: a cancellation while waiting throws
                // OperationCanceledException, caught below, which deletes the WAV. The finally
                // releases the gate even when closing throws.
                Exception? closeError;
                try
                {
                    closeError = await CloseDetachedWriterAsync(
                            job.Writer, job.FinalPcm, job.Profile.RecordingGainDb)
                        .ConfigureAwait(false);
                }
                finally
                {
                    _writerPipelineGate.Release();
                }

                // A failed close leaves the WAV on disk for recovery and stops capture; no song
                // event or metadata is published.
                if (closeError != null)
                {
                    LogService.Error("[Finalize] Segment close failed; preserving file for recovery", closeError);
                    RequestCaptureFailureStop("segment finalize");
                    return false;
                }

                LogCaptureHealthSegmentSummary(job.Health, job.Duration, job.Reason);
                // Published after the close, so the converting placeholder only appears for a file
                // that closed without error.
                PublishFinalizeMetadataSnapshot(job);

                // 启动时无法判定归属的短前缀：保留给恢复，不删除
                if (job.Discard && job.RecoverAmbiguousPrefix && File.Exists(job.Path))
                    RetainAmbiguousStartupAudio(job.Path);

                // Short discards complete the already-unlocked normal-recognition branch.
                // Preserved recovery candidates keep their sentinel so Recovery can examine them.
                if (job.Discard && !job.RecoverAmbiguousPrefix && File.Exists(job.Path))
                    CompleteNormalRecognitionServiceSession(job.Path);

                // Logged only for kept segments that had no FinalIdentity at finalize.
                if (!job.Discard && job.NeedsLibraryRecognition)
                    LogRecognitionGateDecision(job.Path, RecognitionGateDecisions.NoFinalIdentity,
                        metadata: null,
                        metadataSource: job.MetadataSource,
                        correlationId: job.CorrelationId);

                if (!job.Discard && job.SavedEvent != null)
                {
                    // A queued startup discard may have removed the file only after the
                    // submission read existed but before completion tasks touched it.
                    // Finish ownership cleanup without publishing a misleading latest-song.
                    if (!File.Exists(job.Path))
                    {
                        // Ownership is still cleaned up for the vanished file, but no song event
                        // or latest-song JSON is written.
                        CompleteNormalRecognitionServiceSession(job.Path);
                        return true;
                    }

                    // Order matters: the recent queue is updated before the sidecar is written, so
                    // recording_info.json already includes this song; conversion and recognition
                    // start last.
                    SongSaved?.Invoke(this, job.SavedEvent);
                    RememberRecentSong(job.SavedEvent);
                    await TryWriteLatestSongMetadataAsync(job.SavedEvent);
                    await TryWriteRecordingInfoSidecarAsync(job.SavedEvent);
                    LogService.Info(FormattableString.Invariant(
                        $"[Finalize] Song event emitted. correlationId='{job.CorrelationId}', wav='{job.Path}', duration={job.Duration.TotalSeconds:F1}s, title='{job.Metadata?.Title}', artist='{job.Metadata?.Artist}'"));

                    StartConvertAndRecognizeForFinalizedSegment(job);
                }

                return true;
            }
            catch (OperationCanceledException)
            {
                // Cancellation anywhere in the job, including while waiting on the gate, deletes
                // the WAV with the same retry policy.
                TryDeleteWavFileWithRetry(job.Path, 70, 40);
                return false;
            }
            catch (Exception ex)
            {
                LogService.Error("[Finalize] Segment postprocess failed", ex);
                return false;
            }
        }

        /// <summary>
        /// Moves the WAV into a StartupRecovery folder beside it, e.g. …\PrivoTra\recording_x.wav
        /// becomes …\PrivoTra\StartupRecovery\recording_x.wav. File.Move throws when the target
        /// already exists; that, like any other failure, is only logged and the WAV stays where it
        /// was.
        /// </summary>
        private static void RetainAmbiguousStartupAudio(string path)
        {
            try
            {
                string sidecarDirectory = Path.Combine(Path.GetDirectoryName(path)!, "StartupRecovery");
                Directory.CreateDirectory(sidecarDirectory);
                string retainedPath = Path.Combine(sidecarDirectory, Path.GetFileName(path));
                File.Move(path, retainedPath);
                LogService.Warning(
                    $"[Finalize] Ambiguous startup audio retained for recovery: '{retainedPath}'");
            }
            catch (Exception ex)
            {
                // Destroying a valid song is more damaging than a temporary stranded WAV.
                LogService.Warning($"[Finalize] Could not move ambiguous startup audio; original retained: '{path}'. {ex.Message}");
            }
        }

        /// <summary>
        /// Called under _audioEventGate; takes _stateLock and then _writerIoLock. Every out value
        /// is assigned on every path; on false the writer stays installed and no finalize
        /// bookkeeping changes, except for the no-writer case where there is nothing to detach.
        /// </summary>
        private bool TryDetachWriterForFinalize(FinalizeReason reason,
            bool forceDiscard,
            out IAudioFileWriter? activeWriter,
            out string wavPath,
            out long segmentId,
            out DateTime? segmentStartUtcSnapshot,
            out ArraySegment<byte> finalPcm,
            out Exception? tailError)
        {
            // Defaults let the early returns leave an empty tail and no error.
            finalPcm = default;
            tailError = null;
            lock (_stateLock)
            {
                activeWriter = writer;
                if (activeWriter == null)
                {
                    wavPath = "";
                    segmentId = 0;
                    segmentStartUtcSnapshot = null;
                    return false;
                }

                segmentId = _currentSegmentId;

                // Duplicate guard. Worked example: after segment 7 is finalized, a second finalize
                // while the id is still 7 is suppressed; the next writer gets id 8 and passes.
                if (segmentId <= _lastFinalizedSegmentId)
                {
                    LogService.Info($"[Finalize][Idempotent] Suppressed duplicate finalize. reason={reason}, segmentId={segmentId}, lastFinalized={_lastFinalizedSegmentId}");
                    wavPath = "";
                    segmentStartUtcSnapshot = null;
                    return false;
                }

                var now = DateTime.UtcNow;

                // Only a media-change finalize within 2500 ms of a silence-timer finalize is
                // suppressed. Worked example: silence cut at 10.0 s, media change at 11.2 s gives
                // 1200 ms and is suppressed; at 13.0 s it proceeds.
                if (reason != FinalizeReason.StopRecording &&
                    _lastFinalizeReason == FinalizeReason.SilenceTimer &&
                    reason == FinalizeReason.SmtcMediaChanged &&
                    _lastFinalizeUtc != DateTime.MinValue)
                {
                    var dt = now - _lastFinalizeUtc;
                    if (dt.TotalMilliseconds < 2500)
                    {
                        LogService.Info($"[Finalize][Debounce] Suppressed finalize. lastReason={_lastFinalizeReason}, reason={reason}, dtMs={dt.TotalMilliseconds:F0}, segmentId={segmentId}");
                        wavPath = "";
                        segmentStartUtcSnapshot = null;
                        return false;
                    }
                }

                // The final writer lifecycle monitor excludes OnDataAvailable and writes,
                // but the current segment's tail can remain in a retained pooled callback.
                // Submit that frame-aligned suffix before ownership leaves Slot 0.
                lock (_writerIoLock)
                {
                    // The finally detaches the slot even when the tail cannot be read: shared tail
                    // fields and writer are cleared in every case, and the error is returned
                    // through tailError.
                    try
                    {
                        finalPcm = DetachDeferredTail(activeWriter, reason);
                    }
                    catch (Exception ex)
                    {
                        // Preserve the WAV and allow the slot/storage to detach.  The
                        // caller triggers capture failure; Recovery deliberately replays
                        // this known valid prefix before attempting recognition.
                        tailError = ex;
                        LogService.Error("[Finalize] Could not submit the remaining segment audio", ex);
                    }
                    finally
                    {
                        _deferredPcmTail = null;
                        _deferredTailWriter = null;
                        _sharedBoundaryFrame = null;
                        _boundaryPlaybackTiming = null;
                        writer = null;
                    }
                }

                // The finalized id is recorded even for forced discards, but only a non-forced
                // finalize updates the debounce time and reason and commits the cut with the
                // arbiter.
                _lastFinalizedSegmentId = segmentId;
                if (!forceDiscard)
                {
                    _lastFinalizeUtc = now;
                    _lastFinalizeReason = reason;
                    _cutDecisionArbiter.MarkCutCommitted(now);
                }

                // Path and start time are snapshotted before currentWavPath is cleared, so the
                // caller works on this segment's values.
                wavPath = currentWavPath;
                segmentStartUtcSnapshot = _currentSegmentStartUtc;

                if (currentWavPath == wavPath)
                    currentWavPath = "";

                // No sequence stays active once the writer has left the slot; the sequence lock is
                // taken inside _stateLock.
                lock (_recordingSequenceLock)
                    _activeSegmentRecordingSequence = 0;

                return true;
            }
        }

        /// <summary>
        /// Called without _stateLock held; each probe is aborted only while unfinished and still
        /// aimed at this WAV, compared without regard to case, so probes for a newer segment keep
        /// running.
        /// </summary>
        private void AbortRecognitionProbesForFinalizedWav(string wavPath)
        {
            // Abort recognition pipeline for this segment: it has been cut, identity is decided, probing is no longer needed.
            // lock 外调用，AbortEarlyRecognitionProbe 会在函数内获取 _probeLock 记录日志。
            if (!_earlyProbeCompleted && !string.IsNullOrWhiteSpace(wavPath)
                && string.Equals(_earlyProbeTargetWavPath, wavPath, StringComparison.OrdinalIgnoreCase))
            {
                AbortEarlyRecognitionProbe();
            }
            // Late-recognition: if finalize reaches a new track before late probe resolved,
            // actively abort to prevent delayed mismatched metadata.
            if (!_lateProbeCompleted && !string.IsNullOrWhiteSpace(wavPath)
                && string.Equals(_lateProbeTargetWavPath, wavPath, StringComparison.OrdinalIgnoreCase))
            {
                AbortLateRecognitionProbe();
            }
        }

        /// <summary>
        /// Completes a writer that is no longer attached to RecordingService: applies the
        /// gain to the frame-aligned tail, writes it, then flushes and disposes the writer.
        /// Returns the first error instead of throwing.
        /// </summary>
        private static async Task<Exception?> CloseDetachedWriterAsync(
            IAudioFileWriter activeWriter, ArraySegment<byte> finalPcm, double gainDb)
        {
            // A buffered writer writes the tail and completes itself in CompleteWithTailAsync; any
            // exception is returned, and this branch does not call Dispose.
            if (activeWriter is BufferedAudioFileWriter buffered)
            {
                try
                {
                    ApplyDetachedTailGain(activeWriter, finalPcm, gainDb);
                    await buffered.CompleteWithTailAsync(finalPcm)
                        .ConfigureAwait(false);
                    return null;
                }
                catch (Exception ex)
                {
                    return ex;
                }
            }

            // Otherwise the tail is written and flushed, and Dispose is tried in every case; the
            // first error wins, e.g. if both Write and Dispose throw, the Write exception is
            // returned.
            Exception? firstError = null;
            try
            {
                ApplyDetachedTailGain(activeWriter, finalPcm, gainDb);
                if (finalPcm.Count != 0)
                    activeWriter.Write(finalPcm.Array!, finalPcm.Offset, finalPcm.Count);
                activeWriter.Flush();
            }
            catch (Exception ex)
            {
                firstError = ex;
            }

            try { activeWriter.Dispose(); }
            catch (Exception ex) { firstError ??= ex; }
            return firstError;
        }

        private static void ApplyDetachedTailGain(IAudioFileWriter writer,
            ArraySegment<byte> finalPcm, double gainDb)
        {
            // A default ArraySegment has a null Array and Count 0, so the count check also keeps
            // the null array away from ApplyRecordingGain, which changes the tail bytes in the
            // caller's buffer.
            if (finalPcm.Count != 0)
                ApplyRecordingGain(writer.WaveFormat, finalPcm.Array!, finalPcm.Offset, finalPcm.Count, gainDb);
        }

        private (MediaInfo? metadata, bool smtcFinalMetadataConfirmed,
                 string finalMetadataSource, string? sidecarCover) ResolveFinalizeMetadataForSegment(string wavPath, DateTime? segmentStartUtc, double effectiveDuration)
        {
            // The segment context's identity is preferred over the live field; both are read once,
            // so later changes by a new segment do not affect this finalize.
            MediaInfo? currentRecordingMetadataSnapshot = _currentSegmentContext?.Identity ?? _currentRecordingMetadata;
            MediaInfo? latestSmtcMetadataSnapshot = _latestSmtcMetadata;
            MediaInfo? metadata = currentRecordingMetadataSnapshot;
            bool finalIdentityApplied = false;
            string finalMetadataSource = "";
            string? finalIdentityCoverPath = null;

            // First-class path: consult FinalIdentity before the legacy cascade.
            // When FinalIdentity exists for this WAV, it is the authoritative metadata;
            // fall through to the existing resolver otherwise.
            try
            {
                // A FinalIdentity with title and artist is authoritative. Source SMTC builds
                // metadata from it and keeps its cover path; any other source leaves metadata null
                // and clears both SMTC snapshots, so recognition decides the tags.
                if (TryGetFinalIdentityForWav(wavPath, out FinalIdentitySnapshot finalIdentity)
                    && finalIdentity.HasTitleArtist)
                {
                    finalIdentityApplied = true;
                    finalMetadataSource = finalIdentity.Source ?? "";
                    if (string.Equals(finalMetadataSource, "SMTC",
                            StringComparison.OrdinalIgnoreCase))
                    {
                        metadata = BuildSmtcFinalIdentityMetadata(finalIdentity,
                            currentRecordingMetadataSnapshot, latestSmtcMetadataSnapshot);
                        finalIdentityCoverPath = finalIdentity.CoverPath;
                        LogService.Info(
                            $"[Finalize] Using FinalIdentity (SMTC) as primary: '{metadata.Title}' ({effectiveDuration:F1}s)");
                    }
                    else
                    {
                        // A non-SMTC final identity wins; the SMTC cache is not used for this segment.
                        metadata = null;
                        currentRecordingMetadataSnapshot = null;
                        latestSmtcMetadataSnapshot = null;
                        LogService.Info(
                            $"[Finalize] Using FinalIdentity (src='{finalMetadataSource}') as primary; suppressing SMTC cache for this segment ({effectiveDuration:F1}s)");
                    }
                }
            }
            catch (Exception ex)
            {
                // If the lookup throws before finalIdentityApplied is set, the SMTC cascade below
                // runs as if no FinalIdentity existed.
                LogService.Error(FormattableString.Invariant(
                    $"[Finalize] FinalIdentity resolution failed, falling back to default metadata: {ex.Message}"), ex);
            }

            if (!finalIdentityApplied)
            {
                // Snapshots that IsRetiredSmtcIdentity flags for this WAV are dropped before the
                // fallback cascade sees them.
                if (IsRetiredSmtcIdentity(wavPath, currentRecordingMetadataSnapshot))
                    currentRecordingMetadataSnapshot = null;

                if (IsRetiredSmtcIdentity(wavPath, latestSmtcMetadataSnapshot))
                    latestSmtcMetadataSnapshot = null;

                metadata = ResolveSmtcFallbackMetadataForFinalize(
                    currentRecordingMetadataSnapshot,
                    latestSmtcMetadataSnapshot,
                    segmentStartUtc,
                    effectiveDuration);
            }

            // A new MediaInfo with the listed fields is bound, so later edits to the cached object
            // do not change this segment's tags; the CoverData array reference is shared, not
            // copied.
            MediaInfo? boundMetadata = metadata != null
                ? new MediaInfo
                {
                    Title = metadata.Title,
                    Artist = metadata.Artist,
                    Album = metadata.Album,
                    AlbumArtist = metadata.AlbumArtist,
                    TrackNumber = metadata.TrackNumber,
                    DiscNumber = metadata.DiscNumber,
                    SourceAppId = metadata.SourceAppId,
                    CoverData = metadata.CoverData
                }
                : null;

            return (boundMetadata, finalIdentityApplied, finalMetadataSource, finalIdentityCoverPath);
        }

        /// <summary>Build the SMTC-claim FinalIdentity into a MediaInfo. The source app id
        /// falls back to the latest known SMTC source; cover data stays unset.</summary>
        private MediaInfo BuildSmtcFinalIdentityMetadata(FinalIdentitySnapshot finalIdentity,
            MediaInfo? currentRecordingMetadataSnapshot, MediaInfo? latestSmtcMetadataSnapshot)
        {
            // Missing text fields become empty and missing numbers 0; SourceAppId takes the first
            // non-null of the current snapshot, latest snapshot, last update source and monitor's
            // effective source.
            return new MediaInfo
            {
                Title = finalIdentity.Title ?? "",
                Artist = finalIdentity.Artist ?? "",
                Album = finalIdentity.Album ?? "",
                AlbumArtist = finalIdentity.AlbumArtist ?? "",
                TrackNumber = finalIdentity.TrackNumber ?? 0,
                DiscNumber = finalIdentity.DiscNumber ?? 0,
                SourceAppId = currentRecordingMetadataSnapshot?.SourceAppId
                    ?? latestSmtcMetadataSnapshot?.SourceAppId
                    ?? _lastSmtcUpdateSourceAppId
                    ?? _smtcMonitor?.EffectiveSourceAppId
            };
        }

        /// <summary>
        /// Safely read the cover file referenced by FinalIdentity.CoverPath into
        /// memory. Returns null when the path is missing or unreadable.
        /// </summary>
        private byte[]? TryReadFinalIdentityCover(string coverPath)
        {
            // A blank or missing path returns null without logging; a read failure is logged as a
            // warning and also returns null.
            if (string.IsNullOrWhiteSpace(coverPath) || !File.Exists(coverPath))
                return null;

            try
            {
                byte[] data = File.ReadAllBytes(coverPath);
                LogService.Info(FormattableString.Invariant(
                    $"[Finalize] Loaded cover from FinalIdentity: {data.Length} bytes from {coverPath}"));
                return data;
            }
            catch (Exception ex)
            {
                LogService.Warning(FormattableString.Invariant(
                    $"[Finalize] Failed to load cover from {coverPath}: {ex.Message}"));
                return null;
            }
        }

        private MediaInfo? ResolveSmtcFallbackMetadataForFinalize(MediaInfo? currentRecordingMetadataSnapshot,
            MediaInfo? latestSmtcMetadataSnapshot,
            DateTime? segmentStartUtc,
            double effectiveDuration)
        {
            // Cascade: with both snapshots a resolver chooses between them; with only the bound
            // one it is used as is; with only the latest one the unbound resolver checks it
            // against the segment's start and duration; with neither the result is null.
            if (latestSmtcMetadataSnapshot != null && currentRecordingMetadataSnapshot != null)
                return ResolveCurrentOrLatestSmtcMetadataForFinalize(
                    currentRecordingMetadataSnapshot,
                    latestSmtcMetadataSnapshot,
                    effectiveDuration);

            if (currentRecordingMetadataSnapshot != null)
                return currentRecordingMetadataSnapshot;

            if (latestSmtcMetadataSnapshot != null)
                return ResolveLatestSmtcMetadataForUnboundFinalize(
                    latestSmtcMetadataSnapshot,
                    segmentStartUtc,
                    effectiveDuration);

            return null;
        }

        // Serializes the close/verify of a detached segment writer with StopRecording.
        private readonly SemaphoreSlim _writerPipelineGate = new(1, 1);

        /// <summary>
        /// Capacity of the recent-songs list; RememberRecentSong drops the oldest entry once a 21st
        /// song is added.
        /// </summary>
        private const int RecentSongsCapacity = 20;
        private readonly Queue<SongSavedEventArgs> _recentSongs = new();

        /// <summary>
        /// Decision strings written to the RecognitionGate log line.
        /// </summary>
        private static class RecognitionGateDecisions
        {
            public const string NoFinalIdentity = "no_final_identity";
        }

        /// <summary>
        /// Metadata a new file may inherit from the SMTC cache. InsufficientEvidence asks the
        /// caller to pull the session once the file runs.
        /// </summary>
        private (MediaInfo? Metadata, bool InsufficientEvidence) ResolveCachedSmtcMetadataForNewFileStart(
            DateTime nowUtc,
            DateTime? pendingCutUtc,
            string pendingCutSource,
            string boundarySource,
            DateTime? metadataBoundaryUtc)
        {
            // The guard runs before the SMTC-mode check. The result is (null, false) outside SMTC
            // segmentation, so no pull is started, and (null, true) whenever SMTC mode has no
            // usable cached identity, which asks TryStartNewFile to pull one.
            GuardCachedSmtcMetadataBeforeNewFileStart(pendingCutUtc, pendingCutSource ?? "");
            if (!_currentSegmentationIsSmtc)
                return (null, false);

            MediaInfo? cached = _latestSmtcMetadata;
            // The cache is rejected when it is empty, lacks a usable track identity, comes from a
            // source app that is not allowed, or is reserved by another segment.
            if (cached == null
                || !HasUsableSmtcTrackIdentity(cached)
                || !IsSessionMetadataSourceAllowed(cached.SourceAppId ?? "")
                || IsSmtcIdentityReservedOutsideCurrentSegment(cached))
                return (null, true);

            // After an SMTC boundary the cache may still hold the song that just ended.
            DateTime? boundaryUtc = metadataBoundaryUtc ?? pendingCutUtc;
            MediaInfo? lastFinalized = _lastFinalizedSegmentContext?.Identity;
            // After a timeline or media-change boundary, a cache with the same track key as the
            // last finalized segment and no identity fresh after the boundary is treated as the
            // song that just ended.
            if (boundaryUtc.HasValue
                && IsTimelineOrMediaChange(boundarySource ?? "")
                && lastFinalized != null
                && IsSameSmtcTrackKey(lastFinalized, cached)
                && !HasFreshSmtcIdentityForBoundary(cached, boundaryUtc.Value))
            {
                LogService.Info($"[Recording] Cached SMTC metadata belongs to the finalized segment; not inherited. boundary='{boundarySource}', meta='{cached.Summary}'");
                return (null, true);
            }

            // Marks the cached update as consumed only when the cache is actually inherited.
            _lastConsumedSmtcTime = _lastSmtcUpdateTime;
            return (cached, false);
        }

        /// <summary>
        /// Returns true for a blank path or a file that is already gone. IOException and
        /// UnauthorizedAccessException are retried after a blocking Thread.Sleep; any other
        /// exception propagates. Worked example: 70 attempts at 40 ms sleep for up to 2800 ms.
        /// </summary>
        private static bool TryDeleteWavFileWithRetry(string? path, int attempts, int delayMs)
        {
            if (string.IsNullOrWhiteSpace(path))
                return true;

            for (int attempt = 0; attempt < attempts; attempt++)
            {
                try
                {
                    if (!File.Exists(path))
                        return true;
                    File.Delete(path);
                    return true;
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
                Thread.Sleep(delayMs);
            }

            LogService.Warning($"[Finalize] WAV could not be deleted after {attempts} attempts: '{path}'");
            return false;
        }

        /// <summary>The converting placeholder shows the identity chosen at finalize while the file converts.</summary>
        private void PublishFinalizeMetadataSnapshot(ClosingSegment job)
        {
            // Skipped for discards, segments without a song event, and metadata without a title;
            // an empty source is published as "SMTC".
            MediaInfo? metadata = job.Metadata;
            if (job.Discard || job.SavedEvent == null || metadata == null || string.IsNullOrWhiteSpace(metadata.Title))
                return;

            PublishConvertingPreview(
                metadata.Title,
                metadata.Artist,
                metadata.Album,
                job.CoverPath ?? "",
                job.CorrelationId,
                job.Path,
                string.IsNullOrWhiteSpace(job.MetadataSource) ? "SMTC" : job.MetadataSource);
        }

        /// <summary>Ends the per-WAV recognition state of a segment and removes its temporary WAV.</summary>
        private void CompleteNormalRecognitionServiceSession(string wavPath)
        {
            // Each per-WAV map is cleared under its own lock, or with TryRemove for the two
            // concurrent maps, and the WAV file is deleted last.
            if (string.IsNullOrWhiteSpace(wavPath))
                return;

            lock (_correlationLock)
                _wavPathToCorrelationId.Remove(wavPath);
            lock (_finalIdentityLock)
                _finalIdentityByWavPath.Remove(wavPath);
            lock (_earlyRecognitionResultLock)
                _earlyRecognitionByWavPath.Remove(wavPath);
            lock (_earlySmtcEnrichmentLock)
                _earlySmtcEnrichmentByWavPath.Remove(wavPath);
            _smtcEnrichmentTriggeredByWavPath.TryRemove(wavPath, out _);
            _smtcEnrichmentKeyByWavPath.TryRemove(wavPath, out _);
            TryDeleteWavFileWithRetry(wavPath, 70, 40);
        }

        private static void LogRecognitionGateDecision(string wavPath, string decision,
            MediaInfo? metadata, string? metadataSource, string? correlationId)
        {
            LogService.Info($"[RecognitionGate] decision={decision}, corr='{correlationId}', wav='{wavPath}', metadataSource='{metadataSource}', metadata='{metadata?.Summary ?? "(none)"}'");
        }

        private void RememberRecentSong(SongSavedEventArgs song)
        {
            // The queue itself is the lock, shared with TryWriteRecordingInfoSidecarAsync, so a
            // snapshot never sees a half-trimmed queue.
            lock (_recentSongs)
            {
                _recentSongs.Enqueue(song);
                while (_recentSongs.Count > RecentSongsCapacity)
                    _recentSongs.Dequeue();
            }
        }

        private static string FormatSongSavedJson(SongSavedEventArgs song)
        {
            // JSON is assembled by hand; text values go through QuoteJson, and a missing duration
            // is written as 0.
            return "{\"totalSongs\":" + song.TotalSongs
                + ",\"isRecognized\":" + (song.IsRecognized ? "true" : "false")
                + ",\"recognitionSource\":" + QuoteJson(song.RecognitionSource ?? "")
                + ",\"durationSeconds\":" + (song.DurationSeconds ?? 0)
                + ",\"sourceAppId\":" + QuoteJson(song.SourceAppId ?? "") + "}";
        }

        private async Task TryWriteLatestSongMetadataAsync(SongSavedEventArgs song)
        {
            try
            {
                // latest_song.json is overwritten with each new song; failures are only logged, so
                // the song event itself is unaffected.
                Directory.CreateDirectory(GetAcrKeyAppDataDir());
                await File.WriteAllTextAsync(Path.Combine(GetAcrKeyAppDataDir(), "latest_song.json"), FormatSongSavedJson(song));
            }
            catch (Exception ex)
            {
                LogService.Warning("[Finalize] Latest song metadata not written: " + ex.Message);
            }
        }

        private async Task TryWriteRecordingInfoSidecarAsync(SongSavedEventArgs song)
        {
            string[] recent;
            // The recent songs are formatted under the lock and the file is written outside it, so
            // slow disk I/O never holds up RememberRecentSong.
            lock (_recentSongs)
                recent = _recentSongs.Select(FormatSongSavedJson).ToArray();

            try
            {
                Directory.CreateDirectory(GetAcrKeyAppDataDir());
                // recording_info.json holds at most RecentSongsCapacity entries, oldest first, and
                // is rewritten whole on each saved song.
                await File.WriteAllTextAsync(Path.Combine(GetAcrKeyAppDataDir(), "recording_info.json"),
                    "{\"songs\":[" + string.Join(",", recent) + "]}");
            }
            catch (Exception ex)
            {
                LogService.Warning("[Finalize] Recording info sidecar not written: " + ex.Message);
            }
        }
    }
}
