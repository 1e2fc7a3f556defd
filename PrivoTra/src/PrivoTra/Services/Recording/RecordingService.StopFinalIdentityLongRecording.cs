/*
 * Stops and tears down audio capture, gates recording on a trial or licence entitlement, keeps the
 * best-known identity for each WAV segment, and turns long recordings into library tracks.
 * Capture-failure and entitlement stop requests each go through a one-shot guard and then call
 * StopRecording on the thread pool, and StopRecording itself lets only its first concurrent caller
 * run. Final identities live in a map keyed by WAV path, guarded by _finalIdentityLock: a source
 * rank decides whether a new identity replaces the old one, and missing fields are filled in from
 * later candidates. Long-recording chunks are queued under _longRecordingLock and taken as one
 * snapshot when recording stops. They are then exported in the background, either one track per
 * part or one joined track, and the chunk WAVs are deleted only after a successful export.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PrivoTra.Core.Models;
using PrivoTra.Core.Services;
using PrivoTra.Core.Data;
using Microsoft.EntityFrameworkCore;
using NAudio.Dsp;
using NAudio.MediaFoundation;
using NAudio.Wave;

namespace PrivoTra;

/// <summary>
/// 音频录制服务
/// </summary>
public partial class RecordingService : IDisposable
{
    #region 属性

    /// <summary>
    /// Returns the largest positive RecordingSequence stored in Tracks, or 0 when no track has one
    /// or the query throws. The query uses no tracking because rows are only read.
    /// </summary>
    private int GetHighestExistingRecordingSequence()
    {
        try
        {
            using var db = new MusicDbContext();
            // Null and non-positive sequences are filtered out, so ordering descending and taking
            // the first row gives the maximum. On an empty result FirstOrDefault yields null,
            // which ?? turns into 0.
            int maxSeq = db.Tracks
                .AsNoTracking()
                .Where(t => t.RecordingSequence.HasValue && t.RecordingSequence.Value > 0)
                .OrderByDescending(t => t.RecordingSequence)
                .Select(t => t.RecordingSequence)
                .FirstOrDefault() ?? 0;
            return maxSeq;
        }
        catch (Exception ex)
        {
            LogService.Warning($"[Recording] Failed to read highest RecordingSequence; falling back to sequence 1. {ex.Message}");
            return 0;
        }
    }

    private void RequestCaptureFailureStop(
        string reason,
        IAudioCaptureBackend? expected = null,
        Exception? error = null)
    {
        // The expected backend defaults to the current capture. A stale callback from an older,
        // already replaced backend is ignored, so it can never stop a newer capture.
        var failed = expected ?? capture;
        if (failed == null || !ReferenceEquals(capture, failed)) return;
        // _captureFailureStopRequested holds the backend that already got a stop request. A repeat
        // for the same backend returns here. Among concurrent callers only the one whose
        // CompareExchange succeeds goes on, so each backend is stopped at most once.
        var previous = Volatile.Read(ref _captureFailureStopRequested);
        if (ReferenceEquals(previous, failed) ||
            Interlocked.CompareExchange(ref _captureFailureStopRequested, failed, previous) != previous)
            return;

        LogService.Error($"[Recording] Stopping capture after failure: {reason}", error);
        // StopRecording runs on the thread pool, so the caller returns without waiting for the
        // stop. The check is repeated inside because capture may have been swapped before the task
        // runs.
        _ = Task.Run(() =>
        {
            if (ReferenceEquals(capture, failed)) StopRecording();
        });
    }

    /// <summary>
    /// 停止录制
    /// </summary>
    public void StopRecording()
    {
        // Re-entrancy guard：只允许第一次调用真正执行停止流程；
        // 后续调用直接返回，
        // 避免重复 StopWatchdog / capture.StopRecording / SMTC 释放。
        if (Interlocked.Exchange(ref _stopInProgress, 1) == 1)
        {
            return;
        }

        // The SMTC session lock flag, the forced new-file deadline and every timer are cleared
        // before capture is touched. This happens even when no capture exists.
        _recordingSmtcSourceLockActive = false;
        Interlocked.Exchange(ref _forceStartNewFileUntilTicks, 0);
        StopWatchdog();
        StopSilenceDeadlineTimer();
        StopTimelinePollTimer();
        StopAudibleProbeTimer();

        // Detaching both handlers stops SMTC media and playback changes from reaching this service
        // once recording ends.
        if (_smtcMonitor is not null)
        {
            _smtcMonitor.UnlockEffectiveSession();
            _smtcMonitor.MediaChanged -= OnSmtcMediaChanged;
            _smtcMonitor.PlaybackStatusChanged -= OnSmtcPlaybackStatusChanged;
        }

        var currentCapture = capture;
        // With no capture there is nothing to stop, so the re-entrancy guard is reset right here.
        // This is the only path in this method that resets it.
        if (currentCapture == null)
        {
            Interlocked.Exchange(ref _stopInProgress, 0);
            return;
        }

        // Only the capture path goes on to stop the backend and hand off the SMTC monitor. The
        // guard flag is left at 1 on this path.
        currentCapture.StopRecording();

        if (_smtcMonitor != null)
        {
            // Delay SMTC disposal by a few seconds so the media session can settle
            // before the monitor is torn down.
            var monitorToDispose = _smtcMonitor;
            // The field is cleared at once, so any code reading _smtcMonitor after this sees null.
            // The captured reference is disposed about 3000 ms later, and any error from that
            // disposal is logged rather than thrown.
            _smtcMonitor = null;
            _smtcInitialized = false;
            Task.Delay(3000).ContinueWith(_ =>
            {
                try
                {
                    monitorToDispose.Dispose();
                    LogService.Info("[Recording] SMTC monitor disposed (delayed)");
                }
                catch (Exception ex)
                {
                    LogService.Error("[Recording] Error disposing SMTC monitor", ex);
                }
            });
        }
    }

    #endregion

    #region IDisposable

    /// <summary>
    /// 释放资源
    /// </summary>
    public void Dispose()
    {
        // Standard dispose pattern: managed teardown, then no finalizer call for this instance.
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// 释放资源
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        // Repeat Dispose calls return at once. _disposed is set at the end even if a step below
        // threw, so teardown is never retried.
        if (_disposed)
        {
            return;
        }
        if (disposing)
        {
            try
            {
                LogService.Info("[Dispose] Releasing RecordingService resources...");
                // Ending the entitled session increments the session id first. An entitlement stop
                // task that is already queued then sees a different id and skips StopRecording.
                EndEntitledRecordingSession();
                StopWatchdog();
                StopAudibleProbeTimer();

                // 1. 取消所有后台任务
                try
                {
                    LogService.Info("[Dispose] Cancelling all background tasks...");
                    // Cancelling first gives background tasks a chance to stop before the bounded
                    // wait below.
                    _cancellationTokenSource.Cancel();
                    LogService.Info("[Dispose] Background tasks cancelled");
                }
                catch (Exception ex)
                {
                    LogService.Error("[Dispose] Error cancelling tasks", ex);
                }

                // 2. 等待后台任务结束（设置超时避免挂死）
                try
                {
                    // The wait covers at most 1500 ms for all snapshotted tasks together.
                    // Exceptions from cancelled or faulted tasks are swallowed, and tasks still
                    // running after the timeout are left behind.
                    var tasks = SnapshotBackgroundTasks();
                    if (tasks.Length > 0)
                    {
                        LogService.Info($"[Dispose] Waiting for {tasks.Length} background task(s) to finish...");
                        try
                        {
                            Task.WaitAll(tasks, millisecondsTimeout: 1500);
                        }
                        catch { }
                    }
                }
                catch (Exception ex)
                {
                    LogService.Error("[Dispose] Error waiting for background tasks", ex);
                }

                // 3. 标记未完成的 Pending 任务为 Failed（App 停止时后台任务已被取消）
                try
                {
                    // Every track whose status starts with "Pending", whatever follows, is set to
                    // "Failed" in a single SaveChanges. Nothing is written when none match.
                    using var db = new MusicDbContext();
                    var pendingTracks = db.Tracks
                        .Where(t => t.RecognitionStatus != null && t.RecognitionStatus.StartsWith("Pending"))
                        .ToList();
                    if (pendingTracks.Count > 0)
                    {
                        foreach (var t in pendingTracks) t.RecognitionStatus = "Failed";
                        db.SaveChanges();
                        LogService.Info($"[Shutdown] Marked {pendingTracks.Count} pending tracks as Failed (app closed during processing)");
                    }
                }
                catch (Exception ex)
                {
                    LogService.Error("[Shutdown] Failed to mark pending tracks as Failed", ex);
                }

                // 4. 释放音频流（设置超时）
                var stream = Interlocked.Exchange(ref _audioStream, null);
                if (stream != null)
                {
                    try
                    {
                        var disposeTask = stream.DisposeAsync().AsTask();
                        disposeTask.Wait(TimeSpan.FromSeconds(3));
                    }
                    catch (Exception ex)
                    {
                        LogService.Error("[Dispose] Audio stream disposal failed", ex);
                    }
                }

                // 5. 取消事件订阅并释放录制设备
                if (capture != null)
                {
                    try
                    {
                        // Handlers are removed before Dispose so this instance stops receiving
                        // DataAvailable and RecordingStopped from the backend.
                        capture.DataAvailable -= OnDataAvailable;
                        capture.RecordingStopped -= OnRecordingStopped;
                        capture.Dispose();
                        LogService.Info("[Dispose] WasapiLoopbackCapture disposed");
                    }
                    catch (Exception ex)
                    {
                        LogService.Error("[Dispose] Error disposing capture", ex);
                    }
                    // The field is cleared and the format pipeline reset even when the backend's
                    // Dispose threw.
                    capture = null;
                    ResetCaptureFormatPipeline();
                }

                // 6. 释放音频写入器
                try
                {
                    // The active segment is closed only after capture is gone, so no more audio
                    // can arrive. Its storage completion gets up to 3 seconds, and a timeout only
                    // logs a warning.
                    FinalizeActiveSegment(
                        FinalizeReason.StopRecording,
                        false);
                    if (!_segmentStorage.Completion.Wait(TimeSpan.FromSeconds(3)))
                        LogService.Warning("[Dispose] Pending WAV closure exceeded the shutdown wait.");
                }
                catch (Exception ex)
                {
                    LogService.Error("[Dispose] Audio writer shutdown failed", ex);
                }

                // 7. 释放 SMTC 监视器
                if (_smtcMonitor != null)
                {
                    try
                    {
                        // Here the monitor is disposed at once, unlike the delayed disposal in
                        // StopRecording.
                        _smtcMonitor.Dispose();
                        LogService.Info("[Dispose] SmtcMonitor disposed");
                    }
                    catch (Exception ex)
                    {
                        LogService.Error("[Dispose] Error disposing SMTC monitor", ex);
                    }
                    _smtcMonitor = null;
                }

                if (_audioSessionProbe != null)
                {
                    try
                    {
                        _audioSessionProbe.Dispose();
                        LogService.Info("[Dispose] AudioSessionProbe disposed");
                    }
                    catch (Exception ex)
                    {
                        LogService.Error("[Dispose] Error disposing AudioSessionProbe", ex);
                    }
                    _audioSessionProbe = null;
                }

                // 7. 强制清理信号量
                if (_recognitionLock != null)
                {
                    try
                    {
                        // The semaphore is disposed only after background tasks were cancelled and
                        // given their wait. The field itself is not cleared.
                        _recognitionLock.Dispose();
                        LogService.Info("[Dispose] SemaphoreSlim disposed");
                    }
                    catch (Exception ex)
                    {
                        LogService.Error("[Dispose] Error disposing semaphore", ex);
                    }
                }

                try
                {
                    // The debounce timer is disposed and cleared under its own lock. An error from
                    // the timer's own Dispose is ignored, and only errors around the lock get
                    // logged.
                    lock (_libraryRefreshDebounceLock)
                    {
                        if (_libraryRefreshDebounceTimer != null)
                        {
                            try { _libraryRefreshDebounceTimer.Dispose(); } catch { }
                            _libraryRefreshDebounceTimer = null;
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogService.Error("[Dispose] Error disposing library refresh debounce timer", ex);
                }

                // The recognition service is disposed only if it implements IDisposable.
                if (_acrService is IDisposable disposableService)
                {
                    try
                    {
                        disposableService.Dispose();
                        LogService.Info("[Dispose] A Service disposed");
                    }
                    catch (Exception ex)
                    {
                        LogService.Error("[Dispose] Error disposing ACR service", ex);
                    }
                }

                // 8. 强制清理取消令牌
                try
                {
                    // The token source is disposed last, after every step that cancels it or reads
                    // its token.
                    _cancellationTokenSource.Dispose();
                    LogService.Info("[Dispose] CancellationTokenSource disposed");
                }
                catch (Exception ex)
                {
                    LogService.Error("[Dispose] Error disposing cancellation token", ex);
                }

                LogService.Info("[Dispose] RecordingService resources released successfully");
            }
            catch (Exception ex)
            {
                LogService.Error("[Dispose] Error during RecordingService disposal", ex);
            }
        }
        _disposed = true;
    }

    #endregion

    /// <summary>
    /// 由商店版中间层注入；仅允许当场把可用试用额度预扣为正在识别的 Track。
    /// </summary>
    public Func<string, bool>? ReserveTrialTrack { get; set; }
    public event EventHandler? TrialTrackReserved;

    /// <summary>
    /// After the new entitlement state is applied, a stop is requested only while recording and
    /// only when neither a new segment nor continuing the current track is allowed.
    /// </summary>
    public void ApplyRecordingEntitlement(bool licensed, int? remaining)
    {
        _recordingEntitlement.Apply(licensed, remaining);
        if (!_recordingEntitlement.CanBeginSegment && !_recordingEntitlement.CanContinueTrack && IsRecording)
            RequestEntitlementStop("entitlement_changed");
    }

    /// <summary>
    /// TryBeginSession must succeed before anything changes. Then the stop-requested flag is
    /// cleared and the session id incremented, so stop requests tied to an earlier id are dropped.
    /// </summary>
    private bool BeginEntitledRecordingSession()
    {
        if (!_recordingEntitlement.TryBeginSession())
        {
            LogService.Warning("[Trial] Recording service denied session start.");
            return false;
        }
        Interlocked.Exchange(ref _entitlementStopRequested, 0);
        Interlocked.Increment(ref _entitlementSessionId);
        return true;
    }

    private void EndEntitledRecordingSession()
    {
        // The id is incremented before EndSession so any pending entitlement stop task finds a
        // mismatched id.
        Interlocked.Increment(ref _entitlementSessionId);
        _recordingEntitlement.EndSession();
    }

    private void RequestEntitlementStop(string reason, long? expectedSessionId = null)
    {
        // The session id defaults to the current one. A request carrying an older id returns, so a
        // stop meant for an ended session cannot hit a new one.
        var sessionId = expectedSessionId ?? Interlocked.Read(ref _entitlementSessionId);
        if (sessionId != Interlocked.Read(ref _entitlementSessionId))
            return;
        // _entitlementStopRequested allows one stop per session. BeginEntitledRecordingSession
        // resets it to 0.
        if (Interlocked.Exchange(ref _entitlementStopRequested, 1) != 0)
            return;
        LogService.Info("[Trial] Stopping capture: " + reason);
        _ = Task.Run(() =>
        {
            // The id is checked again because a new session may begin between the request and the
            // moment the task runs.
            if (sessionId == Interlocked.Read(ref _entitlementSessionId))
                StopRecording();
        });
    }

    private void PublishEntitledSongSaved(SongSavedEventArgs args)
    {
        // The track is counted against the entitlement before SongSaved subscribers see it.
        CompleteEntitledTrack();
        SongSaved?.Invoke(this, args);
    }

    private void CompleteEntitledTrack()
    {
        // After CompleteTrack, a stop named "trial_exhausted" is requested when no new segment may
        // begin and recording is still on.
        _recordingEntitlement.CompleteTrack();
        if (!_recordingEntitlement.CanBeginSegment && IsRecording)
            RequestEntitlementStop("trial_exhausted");
    }

    #region Helpers

    /// <summary>
    /// Orders identity sources by rank: Manual 5, SMTC 4, Shazam or ACR 3, Recognition 2, any other
    /// non-blank text 1, blank 0. Manual and SMTC must match exactly, ignoring case, while the
    /// others match as substrings. For example, "ShazamFallback" ranks 3.
    /// </summary>
    private int GetFinalIdentitySourceRank(string? source)
    {
        if (string.IsNullOrWhiteSpace(source))
        {
            return 0;
        }
        if (string.Equals(source, "Manual", StringComparison.OrdinalIgnoreCase))
        {
            return 5;
        }
        if (string.Equals(source, "SMTC", StringComparison.OrdinalIgnoreCase))
        {
            return 4;
        }

        if (source.Contains("Shazam", StringComparison.OrdinalIgnoreCase))
        {
            return 3;
        }
        if (source.Contains("ACR", StringComparison.OrdinalIgnoreCase))
        {
            return 3;
        }

        if (source.Contains("Recognition", StringComparison.OrdinalIgnoreCase))
        {
            return 2;
        }
        return 1;
    }

    private static bool IsHandoffReason(string? reason)
    {
        if (string.IsNullOrWhiteSpace(reason))
        {
            return false;
        }

        // Any reason containing "Handoff", in any case, counts as a handoff.
        return reason.Contains("Handoff", StringComparison.OrdinalIgnoreCase);
    }

    private bool TryGetFinalIdentityForWav(string? wavFilePath, out FinalIdentitySnapshot snapshot)
    {
        // The out value is set before the early return, so a blank path still leaves the method
        // with an assigned snapshot.
        snapshot = new FinalIdentitySnapshot();
        if (string.IsNullOrWhiteSpace(wavFilePath))
        {
            return false;
        }

        lock (_finalIdentityLock)
        {
            // Returns false for a missing entry and also for a found but stale entry, so stale
            // identities are never offered as current.
            return _finalIdentityByWavPath.TryGetValue(wavFilePath, out snapshot!) && !snapshot.IsStale;
        }
    }

    /// <summary>
    /// Marks the stored identity stale only when it came from SMTC, is not stale yet, and
    /// IsSameTrack says the current media is a different track. Identities from any other source
    /// are left alone.
    /// </summary>
    private void InvalidateSmtcFinalIdentityForWav(string wavFilePath, MediaInfo? currentInfo, string reason)
    {
        if (string.IsNullOrWhiteSpace(wavFilePath) || currentInfo == null)
        {
            return;
        }

        lock (_finalIdentityLock)
        {
            if (!_finalIdentityByWavPath.TryGetValue(wavFilePath, out var snapshot))
                return;
            if (!string.Equals(snapshot.Source, "SMTC", StringComparison.OrdinalIgnoreCase) || snapshot.IsStale)
                return;
            if (IsSameTrack(new MediaInfo { Title = snapshot.Title, Artist = snapshot.Artist, Album = snapshot.Album }, currentInfo))
                return;
            // A new snapshot is stored through a with-copy instead of changing the existing
            // snapshot object.
            _finalIdentityByWavPath[wavFilePath] = snapshot with { IsStale = true };
            LogService.Warning($"[FinalIdentity] Marked stale SMTC identity. wav='{wavFilePath}', old='{snapshot.Artist} - {snapshot.Title}', current='{currentInfo.Artist} - {currentInfo.Title}', reason='{reason}'");
        }
    }

    /// <summary>
    /// True only for a stale SMTC snapshot whose title and artist equal the given info, ignoring
    /// case. Album is not compared here.
    /// </summary>
    private bool IsRetiredSmtcIdentity(string wavFilePath, MediaInfo? info)
    {
        if (info == null)
            return false;
        lock (_finalIdentityLock)
        {
            return _finalIdentityByWavPath.TryGetValue(wavFilePath, out var snapshot) &&
                snapshot.IsStale &&
                string.Equals(snapshot.Source, "SMTC", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(snapshot.Title, info.Title, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(snapshot.Artist, info.Artist, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Merges a candidate identity into the WAV's entry under _finalIdentityLock. Candidates
    /// without both title and artist are ignored, and an empty slot simply takes the candidate.
    /// </summary>
    private void RememberFinalIdentityForWav(string? wavFilePath, FinalIdentitySnapshot? snapshot, string reason)
    {
        if (string.IsNullOrWhiteSpace(wavFilePath))
        {
            return;
        }

        if (snapshot == null)
        {
            return;
        }

        var candidate = snapshot;
        if (!candidate.HasTitleArtist)
        {
            return;
        }

        var isImproved = false;
        lock (_finalIdentityLock)
        {
            if (!_finalIdentityByWavPath.TryGetValue(wavFilePath, out var existing))
            {
                _finalIdentityByWavPath[wavFilePath] = candidate;
                isImproved = true;
            }
            else
            {
                // Album is compared as well, so a change of album alone also counts as a different
                // identity.
                var inferredTitleArtistChanged =
                    !string.Equals(existing.Title, candidate.Title, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(existing.Artist, candidate.Artist, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(existing.Album, candidate.Album, StringComparison.OrdinalIgnoreCase);
                if (inferredTitleArtistChanged || existing.IsStale)
                {
                    var isHandoff = IsHandoffReason(reason);
                    var shouldReplace = false;
                    // Handoff reasons replace the entry whatever the ranks are.
                    if (isHandoff)
                    {
                        shouldReplace = true;
                    }
                    else
                    {
                        // Otherwise the candidate needs a strictly higher rank, and a stale entry
                        // counts as 0. For example, existing ACR (3) against incoming SMTC (4)
                        // with another title is replaced. Existing SMTC (4) against incoming ACR
                        // (3) is suppressed and the method returns, skipping enrichment too.
                        var existingSourceRank = existing.IsStale ? 0 : GetFinalIdentitySourceRank(existing.Source);
                        var candidateSourceRank = GetFinalIdentitySourceRank(candidate.Source);
                        if (candidateSourceRank > existingSourceRank)
                        {
                            // A stale entry can be displaced only by a non-SMTC candidate, so SMTC
                            // cannot refill a slot after its own identity was invalidated. A stale
                            // SMTC entry against a new SMTC title is suppressed even though 4 > 0.
                            shouldReplace = !existing.IsStale ||
                                !string.Equals(candidate.Source, "SMTC", StringComparison.OrdinalIgnoreCase);
                        }
                    }

                    if (!shouldReplace)
                    {
                        LogService.Info($"[FinalIdentity] Suppressed override. existing='{existing.Artist} - {existing.Title}', incoming='{candidate.Artist} - {candidate.Title}', reason='{reason}'");
                        return;
                    }

                    _finalIdentityByWavPath[wavFilePath] = candidate;
                    isImproved = true;
                }

                // Same core identity: still enrich missing cover/metadata fields.
                var enrichCover = string.IsNullOrWhiteSpace(existing.CoverPath)
                    && !string.IsNullOrWhiteSpace(candidate.CoverPath);
                var enrichAcrCover = string.IsNullOrWhiteSpace(existing.RecognitionCoverUrl)
                    && !string.IsNullOrWhiteSpace(candidate.RecognitionCoverUrl);
                var enrichYear = string.IsNullOrWhiteSpace(existing.Year)
                    && !string.IsNullOrWhiteSpace(candidate.Year);
                var enrichGenre = string.IsNullOrWhiteSpace(existing.Genre)
                    && !string.IsNullOrWhiteSpace(candidate.Genre);
                var enrichTrackNumber = !MetadataMergePolicy.HasPositiveTrackNumber(existing.TrackNumber)
                    && MetadataMergePolicy.HasPositiveTrackNumber(candidate.TrackNumber);
                var enrichDiscNumber = !MetadataMergePolicy.HasPositiveDiscNumber(existing.DiscNumber)
                    && MetadataMergePolicy.HasPositiveDiscNumber(candidate.DiscNumber);
                var enrichArtists = candidate.Artists.Length > existing.Artists.Length;
                var enrichAlbumArtist = string.IsNullOrWhiteSpace(existing.AlbumArtist)
                    && !string.IsNullOrWhiteSpace(candidate.AlbumArtist)
                    && MetadataCandidatePolicy.CanMergeReleaseFields(existing.Album, candidate.Album);

                // The entry is read again, and enrichment is applied only if it still has the
                // existing title, artist and album. After a replacement by a different identity
                // this check fails, so the new entry is kept as the candidate gave it.
                if ((enrichCover || enrichAcrCover || enrichYear || enrichGenre || enrichTrackNumber || enrichDiscNumber || enrichArtists || enrichAlbumArtist)
                    && _finalIdentityByWavPath.TryGetValue(wavFilePath, out var updated)
                    && string.Equals(updated.Title, existing.Title, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(updated.Artist, existing.Artist, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(updated.Album, existing.Album, StringComparison.OrdinalIgnoreCase))
                {
                    _finalIdentityByWavPath[wavFilePath] = updated with
                    {
                        CoverPath = enrichCover ? candidate.CoverPath! : updated.CoverPath,
                        RecognitionCoverUrl = enrichAcrCover ? candidate.RecognitionCoverUrl! : updated.RecognitionCoverUrl,
                        Year = enrichYear ? candidate.Year! : updated.Year,
                        Genre = enrichGenre ? candidate.Genre! : updated.Genre,
                        AlbumArtist = enrichAlbumArtist
                            ? candidate.AlbumArtist!
                            : updated.AlbumArtist,
                        TrackNumber = enrichTrackNumber ? candidate.TrackNumber : updated.TrackNumber,
                        DiscNumber = enrichDiscNumber ? candidate.DiscNumber : updated.DiscNumber,
                        Artists = enrichArtists ? candidate.Artists : updated.Artists
                    };
                    isImproved = true;
                }
            }
        }

        if (isImproved)
        {
            // The log names the candidate even when only some fields were filled in.
            LogService.Info($"[FinalIdentity] Captured for segment. src='{candidate.Source}', reason='{reason}', wav='{wavFilePath}', id='{candidate.Artist} - {candidate.Title}'");
        }
    }

    private void TryRememberFinalIdentityFromSmtc(string wavFilePath, MediaInfo? info, string? coverPath, string reason)
    {
        if (info == null)
        {
            return;
        }

        // SMTC info without both title and artist is dropped before any snapshot is built.
        if (string.IsNullOrWhiteSpace(info.Title) || string.IsNullOrWhiteSpace(info.Artist))
        {
            return;
        }

        // SMTC gives no year or genre, so both stay blank. A track or disc number of 0 or less
        // becomes null so it cannot later count as a real value.
        var snapshot = new FinalIdentitySnapshot
        {
            Title = info.Title ?? "",
            Artist = info.Artist ?? "",
            Album = info.Album ?? "",
            AlbumArtist = info.AlbumArtist ?? "",
            Artists = ArtistMetadata.GetTagPerformers(info.Artist, null),
            TrackNumber = info.TrackNumber > 0 ? info.TrackNumber : null,
            Year = "",
            Genre = "",
            DiscNumber = info.DiscNumber > 0 ? info.DiscNumber : null,
            Source = "SMTC",
            CoverPath = coverPath ?? "",
            RecognitionCoverUrl = "",
            UtcCaptured = DateTime.UtcNow
        };
        RememberFinalIdentityForWav(wavFilePath, snapshot, reason);
    }

    private void TryRememberFinalIdentityFromRecognition(string wavFilePath, AcrRecognitionResult? r, string? coverPath, string reason)
    {
        if (r == null)
        {
            return;
        }

        // Failed recognition results never become identities.
        if (!r.Success)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(r.Title) || string.IsNullOrWhiteSpace(r.Artist))
        {
            return;
        }

        // When the result has no source of its own, Source defaults to "Recognition", which ranks
        // 2.
        var snapshot = new FinalIdentitySnapshot
        {
            Title = r.Title ?? "",
            Artist = r.Artist ?? "",
            Album = r.Album ?? "",
            AlbumArtist = r.AlbumArtist ?? "",
            Artists = ArtistMetadata.GetTagPerformers(r.Artist, r.Artists),
            TrackNumber = r.TrackNumber,
            Year = r.Year ?? "",
            Genre = r.Genre ?? "",
            DiscNumber = r.DiscNumber,
            Source = r.Source ?? "Recognition",
            CoverPath = coverPath ?? "",
            RecognitionCoverUrl = r.AcrCoverUrl ?? "",
            UtcCaptured = DateTime.UtcNow
        };
        RememberFinalIdentityForWav(wavFilePath, snapshot, reason);
    }

    private bool TryGetFinalIdentityAsMediaInfo(string? wavFilePath, out MediaInfo baseline)
    {
        baseline = new MediaInfo();
        if (string.IsNullOrWhiteSpace(wavFilePath))
        {
            return false;
        }

        // Stale or missing snapshots give false, since TryGetFinalIdentityForWav filters them.
        if (!TryGetFinalIdentityForWav(wavFilePath, out var snapshot))
        {
            return false;
        }

        if (!snapshot.HasTitleArtist)
        {
            return false;
        }

        baseline.Title = snapshot.Title ?? "";
        baseline.Artist = snapshot.Artist ?? "";
        baseline.Album = snapshot.Album ?? "";
        baseline.AlbumArtist = snapshot.AlbumArtist ?? "";
        // Null track and disc numbers become 0 on MediaInfo. SourceAppId comes from the live
        // monitor and is null when no monitor exists.
        baseline.TrackNumber = snapshot.TrackNumber ?? 0;
        baseline.DiscNumber = snapshot.DiscNumber ?? 0;
        baseline.SourceAppId = _smtcMonitor?.EffectiveSourceAppId;
        return true;
    }

    private bool IsLongRecordingSessionActive()
    {
        lock (_longRecordingLock)
        {
            return _longRecordingSessionActive;
        }
    }

    private bool IsAutomaticSongSplittingEnabled()
    {
        // Splitting counts as enabled while settings are not loaded.
        return _appSettings?.EnableAutomaticSongSplitting ?? true;
    }

    private bool ShouldUseMultipartLongRecordingOutput()
    {
        // _appSettings must be set here. Output is multipart when the format is WAV or when a
        // lossless WAV copy is saved as well.
        return string.Equals(_appSettings!.OutputFormat, "WAV", StringComparison.OrdinalIgnoreCase)
            || _appSettings.SaveLosslessWav;
    }

    /// <summary>
    /// Idempotent: the base recording sequence is allocated only once per session, under the same
    /// lock as the active flag.
    /// </summary>
    private void ActivateLongRecordingSessionIfNeeded()
    {
        lock (_longRecordingLock)
        {
            if (_longRecordingSessionActive)
            {
                return;
            }

            _longRecordingSessionActive = true;
            _longRecordingBaseRecordingSequence = AllocateNextRecordingSequence();
            LogService.Info($"[LongRecording] Session activated. BaseSequence={_longRecordingBaseRecordingSequence}, multipart={ShouldUseMultipartLongRecordingOutput()}");
        }
    }

    private void QueueLongRecordingChunk(string wavPath, TimeSpan duration, DateTime? segmentStartUtc, DateTime? segmentEndUtc, Task<bool> closed)
    {
        // The session is activated before the chunk is added, so every queued chunk belongs to a
        // session with a base sequence.
        ActivateLongRecordingSessionIfNeeded();

        lock (_longRecordingLock)
        {
            // Chunks keep their queue order, which later sets part numbers and concat order.
            // Closed reports whether that WAV was closed successfully.
            _longRecordingChunks.Add(new LongRecordingChunk
            {
                WavPath = wavPath,
                Duration = duration,
                SegmentStartUtc = segmentStartUtc,
                SegmentEndUtc = segmentEndUtc,
                Closed = closed
            });
        }
    }

    /// <summary>
    /// Takes the chunks and resets session state in one locked step. It still resets and returns
    /// null when the session is inactive or has no chunks, and allocates a base sequence if the
    /// stored one is 0.
    /// </summary>
    private (List<LongRecordingChunk> Chunks, int BaseRecordingSequence)? TakeLongRecordingSessionSnapshot()
    {
        lock (_longRecordingLock)
        {
            if (!_longRecordingSessionActive || _longRecordingChunks.Count == 0)
            {
                _longRecordingSessionActive = false;
                _longRecordingBaseRecordingSequence = 0;
                _longRecordingChunks.Clear();
                return null;
            }

            var chunks = _longRecordingChunks.ToList();
            var baseSequence = _longRecordingBaseRecordingSequence > 0
                ? _longRecordingBaseRecordingSequence
                : AllocateNextRecordingSequence();
            _longRecordingChunks.Clear();
            _longRecordingSessionActive = false;
            _longRecordingBaseRecordingSequence = 0;
            return (chunks, baseSequence);
        }
    }

    /// <summary>
    /// Under _writerIoLock, returns true when the bytes already accepted plus the incoming bytes
    /// would pass LongRecordingSafeWavBytes. For example, with 100 bytes of room left, a 200-byte
    /// block triggers a split. Non-positive input or a missing writer gives false.
    /// </summary>
    private bool NeedsLongRecordingSplit(int incomingBytes)
    {
        if (incomingBytes <= 0)
            return false;
        lock (_writerIoLock)
        {
            var currentWriter = writer;
            if (currentWriter == null)
                return false;

            return GetAcceptedSegmentBytes(currentWriter) + incomingBytes > LongRecordingSafeWavBytes;
        }
    }

    private bool RotateLongRecordingSegmentForSizeLimit()
    {
        if (writer == null)
        {
            return false;
        }

        ActivateLongRecordingSessionIfNeeded();
        LogService.Warning($"[LongRecording] WAV temp file reached safe limit ({LongRecordingSafeWavBytes} bytes). Rotating segment.");

        // isSilent is true while the file rotates. It is set back to false only after the new file
        // starts, so it stays true if either step fails.
        isSilent = true;
        if (!FinalizeCurrentFile(FinalizeReason.SizeLimit))
        {
            return false;
        }
        if (!TryStartNewFile())
        {
            LogService.Error("[LongRecording] Failed to start next segment after size-limit rotation");
            return false;
        }

        isSilent = false;
        return true;
    }

    private void ScheduleLongRecordingFinalizeAfterStop()
    {
        // A null snapshot means no chunks were queued, so there is nothing to export.
        var session = TakeLongRecordingSessionSnapshot();
        if (session == null)
        {
            return;
        }

        // The whole session counts as one song. The total duration is truncated: chunks of 100.6 s
        // and 200.7 s give 301.
        songCount++;
        var totalDurationSec = (int)session.Value.Chunks.Sum(chunk => chunk.Duration.TotalSeconds);
        var saved = new SongSavedEventArgs(songCount, false, null, totalDurationSec);
        // The entitlement track is completed right away, before the background export, and the
        // token is captured now for the task.
        CompleteEntitledTrack();
        var token = _cancellationTokenSource.Token;
        var chunks = session.Value.Chunks;
        var baseRecordingSequence = session.Value.BaseRecordingSequence;
        var multipart = ShouldUseMultipartLongRecordingOutput();

        var longRecordingTask = Task.Run(async () =>
        {
            var exported = false;
            try
            {
                // All chunk WAVs must have closed successfully. If any failed, the task returns
                // with exported still false, so no chunk file is deleted.
                var closed = (await Task.WhenAll(chunks.Select(chunk => chunk.Closed))).All(success => success);
                if (!closed)
                    return;
                // Cancellation is checked before export. An OperationCanceledException is
                // swallowed with no status message.
                token.ThrowIfCancellationRequested();
                RaiseStatusMessage(new StatusMessageEventArgs("Processing long recording...", StatusMessageType.Normal));
                if (multipart)
                {
                    await PersistMultipartLongRecordingAsync(chunks, baseRecordingSequence, token);
                }
                else
                {
                    await PersistCombinedLongRecordingAsync(chunks, baseRecordingSequence, token);
                }
                exported = true;

                // SongSaved is raised directly because the entitlement track was already completed
                // above.
                SongSaved?.Invoke(this, saved);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                LogService.Error("[LongRecording] Failed to finalize long recording session", ex);
                RaiseStatusMessage(new StatusMessageEventArgs($"{RF("MsgProcessFailedFmt", ex.Message)}", StatusMessageType.Normal));
            }
            finally
            {
                // Chunk WAVs are deleted only after a successful export, and errors during
                // deletion are ignored. After a failure the parts stay on disk.
                var filesToDelete = exported ? chunks : Enumerable.Empty<LongRecordingChunk>();
                foreach (var chunk in filesToDelete)
                {
                    try
                    {
                        if (System.IO.File.Exists(chunk.WavPath))
                        {
                            System.IO.File.Delete(chunk.WavPath);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }, token);
        // Registering the task lets Dispose include it in the cancel-and-wait step.
        RegisterBackgroundTask(longRecordingTask);
    }
    /// <summary>A long recording saved as one track per WAV part ("Track NN Part k").</summary>
    private async Task PersistMultipartLongRecordingAsync(List<LongRecordingChunk> chunks, int baseRecordingSequence, CancellationToken cancellationToken)
    {
        // Every part is saved under the same base sequence, named " Part 1", " Part 2" and so on
        // in queue order. A null conversion throws and stops the remaining parts, while parts
        // already saved stay in the library.
        ReserveRecordingSequenceAtLeast(baseRecordingSequence);
        var exportProfile = ResolveExportProfileSnapshot(null);
        for (int index = 0; index < chunks.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var chunk = chunks[index];
            string part = $" Part {index + 1}";
            string? converted = await ConvertWavToOutputFormatAsync(chunk.WavPath, chunk.Duration.TotalSeconds, exportProfile, cancellationToken);
            if (converted == null)
                throw new IOException($"Long recording part {index + 1} could not be converted.");

            await SaveLongRecordingTrackAsync(converted, chunk.WavPath, part, baseRecordingSequence,
                chunk.Duration.TotalSeconds, chunk.SegmentStartUtc, chunk.SegmentEndUtc);
        }
    }

    /// <summary>A long recording joined from its WAV parts into one track.</summary>
    private async Task PersistCombinedLongRecordingAsync(List<LongRecordingChunk> chunks, int baseRecordingSequence, CancellationToken cancellationToken)
    {
        ReserveRecordingSequenceAtLeast(baseRecordingSequence);
        // ffmpeg joins the parts through a concat list beside them (relative names keep the list "safe").
        string listPath = Path.Combine(Path.GetDirectoryName(chunks[0].WavPath)!, $"long_{Guid.NewGuid():N}.ffconcat");
        await File.WriteAllTextAsync(listPath, "ffconcat version 1.0\n"
            + string.Concat(chunks.Select(chunk => $"file '{Path.GetFileName(chunk.WavPath)}'\n")), cancellationToken);
        try
        {
            // The duration is the sum over all parts. The first WAV is passed as
            // formatSourceWavPath for its audio format, since the input path is the list file.
            double durationSeconds = chunks.Sum(chunk => chunk.Duration.TotalSeconds);
            string? converted = await ConvertWavToOutputFormatAsync(listPath, durationSeconds, ResolveExportProfileSnapshot(null),
                cancellationToken, formatSourceWavPath: chunks[0].WavPath);
            if (converted == null)
                throw new IOException("Long recording could not be converted.");

            // There is no single source WAV, so wavPath is null. The time span runs from the first
            // chunk's start to the last chunk's end, and the list file is deleted in finally
            // whether or not conversion succeeds.
            await SaveLongRecordingTrackAsync(converted, null, "", baseRecordingSequence,
                durationSeconds, chunks[0].SegmentStartUtc, chunks[^1].SegmentEndUtc);
        }
        finally
        {
            try { File.Delete(listPath); } catch (Exception) { }
        }
    }

    private async Task SaveLongRecordingTrackAsync(string convertedPath, string? wavPath, string part, int recordingSequence,
        double durationSeconds, DateTime? segmentStartUtc, DateTime? segmentEndUtc)
    {
        // A placeholder identity with Success false. D2 pads the sequence to two digits, so
        // sequence 7 with part " Part 2" gives "Track 07 Part 2", while 123 stays "123".
        var identity = new AcrRecognitionResult { Success = false, Title = $"Track {recordingSequence:D2}{part}", Artist = "", Album = "" };
        // Local time of the segment start drives the filename, or the current time when no start
        // is known.
        string baseName = GenerateFilename("", identity.Title, "", "", "", ResolveFilenameTrackNumber(identity.Title, null, false), null,
            segmentStartUtc?.ToLocalTime() ?? DateTime.Now, recordingSequence);
        // An empty part is always contained, so the combined export never gets a suffix here.
        if (!baseName.Contains(part))
            baseName += part; // the pattern did not take the title
        // The track is saved with status "Unidentified". A null result throws IOException, which
        // the export task logs, and the chunk WAVs are then kept.
        var track = await SaveTrackToLibraryAsync(convertedPath, wavPath, baseName, identity, false, "Unidentified", "",
            recordingSequence, durationSeconds, segmentStartUtc, segmentEndUtc, NewCorrelationId());
        if (track == null)
            throw new IOException("Long recording could not be saved.");
    }
    #endregion
}
