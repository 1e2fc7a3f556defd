/*
 * Runs two background paths for the monitor. The first re-reads one session's media properties
 * until its metadata is complete. The second watches playing sessions while the recording-locked
 * session is missing, and rebinds the lock to a single candidate once that candidate has stayed
 * the same long enough. Both paths check _disposed after every await. Rebind state is read and
 * written only under _sessionSelectionLock. An evaluation can start a probe that waits the stable
 * window and then evaluates again, so a candidate must be seen with the same key at least a window
 * apart before the rebind happens.
 */
#nullable enable
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Linq;
using Windows.Media.Control;

namespace PrivoTra
{
    public partial class SmtcMonitor
    {
        #region Background Monitoring — Async Polling Fallback

        /// <summary>
        /// Polling fallback for metadata completeness.
        /// 
        /// Waits retryDelayMs between attempts, up to maxRetries times, and checks
        /// whether the session reports complete metadata. Once it does, the
        /// metadata is processed and the method returns.
        /// 
        /// The method stops early when the monitor is disposed or the session is
        /// no longer the effective one. If no complete metadata is obtained, the
        /// method returns, falling back to the recognition service.
        /// </summary>
        public async Task HandleMetadataPollingAsync(
            GlobalSystemMediaTransportControlsSession session,
            int retryDelayMs = 1000, int maxRetries = 5)
        {
            // Any exception outside the property fetch is logged and swallowed here, so a caller
            // that does not await the task never sees it fault.
            try
            {
                // With the defaults there are up to five attempts, each after a 1000 ms delay, so
                // reads happen at about 1 s, 2 s and so on up to 5 s. If maxRetries is zero or
                // less, the loop body never runs and the method goes straight to the fallback log.
                for (int attempt = 0; attempt < maxRetries; attempt++)
                {
                    await Task.Delay(retryDelayMs);

                    // Checked after the delay, so a session that was replaced or disposed while
                    // waiting is dropped rather than processed.
                    if (_disposed || session != _effectiveSession)
                        return;

                    GlobalSystemMediaTransportControlsSessionMediaProperties? freshProps;
                    try
                    {
                        // A failed fetch ends polling entirely instead of moving on to the next
                        // attempt.
                        freshProps = await session.TryGetMediaPropertiesAsync();
                    }
                    catch (Exception ex)
                    {
                        LogService.Warning($"[SMTC] Polling aborted (TryGetMediaPropertiesAsync failed): {ex.Message}");
                        return;
                    }

                    // Checked again because the fetch await can span a session change or disposal.
                    if (_disposed || session != _effectiveSession)
                        return;

                    if (IsMetadataComplete(freshProps))
                    {
                        LogService.Info($"[SMTC] Polling succeeded (attempt {attempt + 1}): {freshProps.Artist} - {freshProps.Title}");
                        // Awaited inside the outer try, so exceptions from processing are logged
                        // by the outer catch.
                        await ProcessCompleteMetadataAsync(session, freshProps);
                        return;
                    }
                }

                // No complete metadata after max retries.
                LogService.Info("[SMTC] Polling failed (no complete metadata after 5s), falling back to recognition service");
            }
            catch (Exception ex)
            {
                LogService.Warning($"[SMTC] Polling task swallowed exception: {ex.Message}");
            }
        }

        #endregion

        #region Background Monitoring — Re-Evaluation

        /// <summary>
        /// Re-evaluates sessions while the recording lock's session is missing.
        /// Scans the playing sessions that pass the source filters and have complete
        /// metadata. If exactly one such session stays the same for the stable
        /// window after the missing threshold, the recording lock is rebound to it.
        /// </summary>
        private async Task EvaluateNonRecordingSessionsAsync(string? filter = null)
        {
            try
            {
                if (_sessionManager == null || _disposed)
                    return;

                GlobalSystemMediaTransportControlsSession? candidateSession = null;
                string? metadataKey = null;
                int validSessionCount = 0;

                GlobalSystemMediaTransportControlsSession[] sessions;
                try
                {
                    // Materialises the session list into an array before the loop. If getting the
                    // sessions throws, evaluation ends quietly and the finally still clears the
                    // probe flag.
                    sessions = (_sessionManager.GetSessions() ?? Array.Empty<GlobalSystemMediaTransportControlsSession>()).ToArray();
                }
                catch
                {
                    return;
                }

                foreach (var session in sessions)
                {
                    if (_disposed)
                        return;

                    // A session is skipped if its app id is blank, if SourcePredicate rejects it,
                    // or if a filter is given that the app id does not contain (compared without
                    // case).
                    var appId = session.SourceAppUserModelId ?? "";
                    if (string.IsNullOrWhiteSpace(appId)
                        || (SourcePredicate != null && !SourcePredicate(appId))
                        || (!string.IsNullOrEmpty(filter) && !appId.Contains(filter, StringComparison.OrdinalIgnoreCase)))
                        continue;
                    var playbackInfo = session.GetPlaybackInfo();
                    if (playbackInfo == null || playbackInfo.PlaybackStatus != GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing)
                        continue;

                    GlobalSystemMediaTransportControlsSessionMediaProperties? mediaProperties;
                    // A fetch failure skips only this session, not the whole scan.
                    try { mediaProperties = await session.TryGetMediaPropertiesAsync(); }
                    catch { continue; }

                    if (IsMetadataComplete(mediaProperties))
                    {
                        string title = mediaProperties?.Title ?? "";
                        string artist = mediaProperties?.Artist ?? "";
                        // A second session with complete metadata makes the choice ambiguous. The
                        // candidate is cleared and the scan stops, so the locked branch below
                        // resets any tracked candidate.
                        validSessionCount++;
                        if (validSessionCount > 1)
                        {
                            candidateSession = null;
                            metadataKey = null;
                            break;
                        }

                        candidateSession = session;
                        // The key joins app id, artist and title with the \x1F separator. If the
                        // track or app changes between evaluations, the key changes and the stable
                        // window starts over.
                        metadataKey = $"{appId}\x1F{artist}\x1F{title}";
                    }
                }

                bool shouldScheduleRebindProbe = false;
                bool shouldRebindRecordingLock = false;
                lock (_sessionSelectionLock)
                {
                    // A rebind is considered only while the lock is held, has not been rebound
                    // before, and its session has been missing for at least
                    // RecordingLockRebindMissingThreshold.
                    if (!_disposed
                        && _isRecordingSessionLocked
                        && !_recordingLockRebindUsed
                        && _recordingLockedSessionMissingSinceUtc.HasValue
                        && (DateTime.UtcNow - _recordingLockedSessionMissingSinceUtc.Value) >= RecordingLockRebindMissingThreshold)
                    {
                        if (candidateSession != null && !string.IsNullOrEmpty(metadataKey))
                        {
                            // A new key records the first-seen time and schedules a probe, so a
                            // later evaluation can confirm it.
                            if (!string.Equals(_recordingLockRebindCandidateKey, metadataKey, StringComparison.Ordinal))
                            {
                                _recordingLockRebindCandidateKey = metadataKey;
                                _recordingLockRebindCandidateFirstSeenUtc = DateTime.UtcNow;
                                shouldScheduleRebindProbe = true;
                            }
                            else if (_recordingLockRebindCandidateFirstSeenUtc.HasValue)
                            {
                                // The same key seen again is applied once the window has passed
                                // since it was first seen. For example, with a 3 s window, first
                                // seen at t=10 s and seen again at t=13 s, the rebind happens. If
                                // the window has not passed yet, another probe is scheduled.
                                if ((DateTime.UtcNow - _recordingLockRebindCandidateFirstSeenUtc.Value) >= RecordingLockRebindCandidateStableWindow)
                                {
                                    var rebindSource = candidateSession.SourceAppUserModelId;
                                    if (!string.IsNullOrWhiteSpace(rebindSource))
                                    {
                                        // Clearing the missing and candidate state ends tracking.
                                        // Setting _recordingLockRebindUsed blocks every later
                                        // rebind while that flag stays set.
                                        _recordingLockedSourceAppId = rebindSource;
                                        _recordingLockedSessionMissingSinceUtc = null;
                                        _recordingLockedSessionMissingGraceLogged = false;
                                        _recordingLockRebindUsed = true;
                                        _recordingLockRebindCandidateKey = null;
                                        _recordingLockRebindCandidateFirstSeenUtc = null;
                                        LogService.Info($"[SMTC] Recording lock rebind applied: '{rebindSource}'");
                                        shouldRebindRecordingLock = true;
                                    }
                                }
                                else
                                {
                                    shouldScheduleRebindProbe = true;
                                }
                            }
                        }
                        else
                        {
                            // With no single candidate, tracking is reset, so the next candidate
                            // must wait a full window.
                            _recordingLockRebindCandidateKey = null;
                            _recordingLockRebindCandidateFirstSeenUtc = null;
                        }
                    }
                }

                // The refresh runs after the lock is released, and any exception from it is
                // ignored.
                if (shouldRebindRecordingLock)
                {
                    try { RefreshEffectiveSession(); } catch { }
                    return;
                }

                if (shouldScheduleRebindProbe)
                {
                    // The probe runs without being awaited. Its own evaluation may schedule a
                    // further probe if the candidate is still not stable.
                    _ = Task.Run(RunRecordingLockRebindProbeAsync);
                }
            }
            catch { }
            finally
            {
                // Runs on every exit, early returns included, so the probe-running flag is always
                // cleared.
                lock (_sessionSelectionLock)
                {
                    _recordingLockRebindProbeRunning = false;
                }
            }
        }

        /// <summary>
        /// A rebind candidate was just seen (or is not yet stable): waits for the stable
        /// window and re-evaluates, which applies the recording lock rebind once it held.
        /// </summary>
        private async Task RunRecordingLockRebindProbeAsync()
        {
            // Delaying by the full window means the re-check comes at least a window after the key
            // was first seen, which is what the comparison at 157 needs.
            await Task.Delay(RecordingLockRebindCandidateStableWindow);
            if (_disposed) return;
            await EvaluateNonRecordingSessionsAsync(NormalizeFilter());
        }

        #endregion
    }
}
