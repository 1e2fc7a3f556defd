/*
 * Attaches to the system media session manager, keeps one effective session, and turns its
 * metadata notifications into MediaChanged events that carry no cover at first. InitializeAsync
 * checks OS support, resets the duplicate-detection state, subscribes to session events, and sends
 * a first snapshot only when the effective session is playing. OnCurrentSessionChanged tracks the
 * reported current session, reselects the effective one and fetches its metadata on the thread
 * pool. OnMediaPropertiesChanged rereads the properties and deduplicates on an "artist|title"
 * identifier, then raises TrackChanged and starts a background cover download. Missing or partial
 * metadata goes to bounded polling and boundary pulses instead, and every await is followed by a
 * check of _disposed and the effective session.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Versioning;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Media.Control;
using Windows.Storage.Streams;

namespace PrivoTra;

/// <summary>
/// Monitors SMTC (GlobalSystemMediaTransportControlsSessionManager) for media info
/// </summary>
[SupportedOSPlatform("windows10.0.22621.0")]
public partial class SmtcMonitor
{
    /// <summary>
    /// Returns true once the event handlers are attached, even when there is no session or the
    /// snapshot read fails; it returns false for an unsupported OS, a null session manager, or an
    /// exception outside the inner try.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Interoperability", "CA1416:Validate platform compatibility", Justification = "Guarded by SmtcCapability.IsSupportedByCurrentOs()")]
    public async Task<bool> InitializeAsync()
    {
        try
        {
            // The OS check comes before any SMTC call, which is what the suppressed CA1416 warning
            // relies on.
            if (!SmtcCapability.IsSupportedByCurrentOs())
            {
                LogService.Warning($"[SMTC] Not supported on this Windows version. {SmtcCapability.GetUnsupportedReason()}");
                return false;
            }

            LogService.Info("[SMTC] Initializing SMTC monitor...");

            // Reset duplicate detection state for a fresh session
            _lastPlaybackStatus = GlobalSystemMediaTransportControlsSessionPlaybackStatus.Closed;
            // With an empty identifier, the first real track always differs from the stored one
            // and is sent.
            _lastTrackIdentifier = "";
            _lastTrackTitle = "";

            // A null manager counts as SMTC being unavailable, and no handlers are attached in
            // that case.
            _sessionManager = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
            if (_sessionManager == null)
            {
                LogService.Info("[SMTC] Session manager not available");
                return false;
            }

            // Subscribe to session events (one triggers on current session change, the other on session list change)
            _sessionManager.CurrentSessionChanged += OnCurrentSessionChanged;
            _sessionManager.SessionsChanged += OnSessionsChanged;

            // Store current session reference for PID fallback checks
            _currentSession = _sessionManager.GetCurrentSession();
            
            // Initial selection
            SelectEffectiveSession();
            // The effective session can be null when selection finds no usable session; then only
            // a log line is written and initialization still succeeds.
            if (_effectiveSession != null)
            {
                LogService.Info($"[SMTC] Attached to effective session: {_effectiveSession.SourceAppUserModelId} (Pinned: {_isPinned})");

                try
                {
                    var timeline = _effectiveSession.GetTimelineProperties();
                    // The timeline snapshot is reported whatever the playback status, with the
                    // capture time in UTC.
                    ReportTimelineSnapshot(_effectiveSession, timeline.Position, timeline.LastUpdatedTime, DateTime.UtcNow);

                    var playbackInfo = _effectiveSession.GetPlaybackInfo();
                    // A null playback info counts as Closed, so the snapshot below is skipped.
                    var status = playbackInfo?.PlaybackStatus
                        ?? GlobalSystemMediaTransportControlsSessionPlaybackStatus.Closed;

                    // Only emit initial snapshot if the session is actively playing.
                    // Already-paused sessions should not trigger an immediate MediaChanged,
                    // because it would fire a track boundary signal that may arrive before
                    // the recorder has started (e.g. media player paused before REC was enabled).
                    if (status != GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing)
                    {
                        LogService.Info($"[SMTC] Initial metadata snapshot skipped (status={status})");
                    }
                    else
                    {
                        var mediaProps = await _effectiveSession.TryGetMediaPropertiesAsync();

                        if (mediaProps != null)
                        {
                            var title = mediaProps.Title ?? "";
                            var artist = mediaProps.Artist ?? "";
                            var album = mediaProps.AlbumTitle ?? "";
                            var albumArtist = mediaProps.AlbumArtist ?? "";
                            var trackNumber = mediaProps.TrackNumber;

                            // Either a title or an artist is enough here, while the change handler
                            // needs a non-empty title; artist "X" with no title gives the
                            // identifier "X|".
                            if (!string.IsNullOrWhiteSpace(title) || !string.IsNullOrWhiteSpace(artist))
                            {
                                LogService.Info($"[SMTC] Current playing: {artist} - {title}");

                                // For initial snapshot: deliver metadata immediately without cover
                                // Cover will arrive via MediaChanged push when available
                                var initialInfo = new MediaInfo
                                {
                                    Title = title,
                                    Artist = artist,
                                    Album = album,
                                    AlbumArtist = albumArtist,
                                    TrackNumber = trackNumber,
                                    CoverData = null,  // No blocking cover download at startup
                                    SourceAppId = GetSessionSourceAppName()
                                };

                                _lastTrackTitle = title;
                                // Same "artist|title" format the change handler compares against;
                                // artist "A" and title "B" give "A|B", so a later notification for
                                // that track is not sent again.
                                _lastTrackIdentifier = $"{artist}|{title}";
                                _lastSentInfo = initialInfo;

                                // Raised on the calling thread before the cover download starts;
                                // the null argument is the cover, and the SourceSession lets
                                // receivers tell which session sent it.
                                MediaChanged?.Invoke(this,
                                    new MediaChangedEventArgs(initialInfo, null, MediaChangeKind.TrackChanged)
                                    {
                                        SourceSession = _effectiveSession
                                    });

                                LogService.Info("[SMTC] Initial metadata sent (cover pending)");

                                // Async cover download
                                StartCoverDownloadTask(_effectiveSession, title, artist);
                            }
                            else
                            {
                                // With neither title nor artist, the fetch on the thread pool
                                // clears the cached cover and falls back to polling for the
                                // incomplete metadata.
                                _ = Task.Run(() => FetchAndSendMediaInfo(clearCover: true));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Snapshot failures are logged only, so InitializeAsync still returns true
                    // after them.
                    LogService.Error("[SMTC] Failed to get current media properties", ex);
                }
            }
            else
            {
                LogService.Info("[SMTC] No active media session found");
            }

            LogService.Info("[SMTC] Initialization completed, monitoring started");
            return true;
        }
        catch (Exception ex)
        {
            LogService.Error("[SMTC] Failed to initialize", ex);
            return false;
        }
    }

    /// <summary>
    /// Called when the current session changes (e.g., different app starts playing)
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Interoperability", "CA1416:Validate platform compatibility", Justification = "Guarded by SmtcCapability.IsSupportedByCurrentOs()")]
    private void OnCurrentSessionChanged(GlobalSystemMediaTransportControlsSessionManager sender, CurrentSessionChangedEventArgs args)
    {
        try
        {
            if (_disposed) return;

            var newSession = sender.GetCurrentSession();
            var newSourceApp = newSession?.SourceAppUserModelId ?? "(null)";
            var oldEffectiveApp = _effectiveSession?.SourceAppUserModelId ?? "(null)";

            // 判断是否是真的会话改变（而不是重复通知）
            if (newSession == _currentSession) return;

            // Reached only when the reported session differs by reference from the stored one, so
            // repeated notifications for the same session return above without reselecting.
            LogService.Info($"[SMTC] Session changed. Current: {newSourceApp} | Effective: {oldEffectiveApp}");

            // Update our tracking handle
            _currentSession = newSession;
            // Stored in UTC together with the app id, which is null when no current session
            // exists.
            _lastCurrentSessionChangedUtc = DateTime.UtcNow;
            _lastCurrentSessionChangedAppId = newSession?.SourceAppUserModelId;

            // 重新选择有效会话（SMTC 受 SourcePredicate 过滤）
            SelectEffectiveSession();
            
            // Pull metadata when the effective session is the new current session
            if (_effectiveSession != null && _effectiveSession == _currentSession)
            {
                 // Fetches only when selection kept the new current session as effective; if
                 // another session stays effective, nothing is fetched here. clearCover drops the
                 // previous session's cached artwork.
                 _ = Task.Run(() => FetchAndSendMediaInfo(clearCover: true));
            }
        }
        catch (Exception ex)
        {
            LogService.Error("[SMTC] Error handling session change", ex);
        }
    }
    
    /// <summary>
    /// Fetches the effective session's media properties and sends them (TrackChanged when the identity is new).
    /// Incomplete metadata is handed to the polling fallback.
    /// clearCover: forget the cached cover of the previous session so it is not taken as stale artwork.
    /// </summary>
    private async Task FetchAndSendMediaInfo(bool clearCover)
    {
        // The session is captured once and compared again after the await, so a switch during the
        // fetch discards the stale result.
        var session = _effectiveSession;
        if (_disposed || session == null) return;

        if (clearCover)
        {
            // Resetting these before the fetch keeps the previous session's cover from being
            // matched to the new session's album.
            _lastCoverBytes = null;
            _lastCoverAlbum = "";
            _lastCoverAlbumArtist = "";
        }

        try
        {
            var mediaProps = await session.TryGetMediaPropertiesAsync();
            if (_disposed || session != _effectiveSession) return;

            // Complete metadata is processed right away; null or partial metadata goes to polling
            // with its default retry settings.
            if (mediaProps != null && IsMetadataComplete(mediaProps))
            {
                await ProcessCompleteMetadataAsync(session, mediaProps);
            }
            else
            {
                await HandleMetadataPollingAsync(session);
            }
        }
        catch (Exception ex)
        {
            // Caught here because the method runs fire-and-forget through Task.Run, where a thrown
            // exception would go unobserved.
            LogService.Warning($"[SMTC] FetchAndSendMediaInfo failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Called when media properties (track info) change
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Interoperability", "CA1416:Validate platform compatibility", Justification = "Guarded by SmtcCapability.IsSupportedByCurrentOs()")]
    private async void OnMediaPropertiesChanged(
        GlobalSystemMediaTransportControlsSession sender,
        MediaPropertiesChangedEventArgs args)
    {
        // As an async void handler, any exception escaping this method cannot be observed by the
        // event source, so every path is wrapped here.
        try
        {
            if (_disposed) return;

            // Only listen to effective session
            if (sender != _effectiveSession) return;

            // Times only the property fetch; fetches of 500 ms or more are logged at Info level.
            var fetchStopwatch = Stopwatch.StartNew();
            var mediaProps = await sender.TryGetMediaPropertiesAsync();
            // Re-checked after the await because the effective session may have changed or the
            // monitor may have been disposed in the meantime.
            if (_disposed || sender != _effectiveSession) return;

            if (fetchStopwatch.ElapsedMilliseconds >= 500)
            {
                LogService.Info($"[SMTC] Slow metadata fetch: elapsedMs={fetchStopwatch.ElapsedMilliseconds}, Source='{sender.SourceAppUserModelId}'");
            }

            if (mediaProps == null)
            {
                LogService.Debug("[SMTC] Metadata update: (none)");
                var sessionSourceApp = sender?.SourceAppUserModelId ?? "";
                if (sessionSourceApp.Contains("msedge", StringComparison.OrdinalIgnoreCase))
                {
                    var nowDiag = DateTime.Now;
                    // The Edge diagnostics share _lastBrowserDiagSnapshotTime across four
                    // branches, so a log from one branch also silences the others for the rest of
                    // the window.
                    if ((nowDiag - _lastBrowserDiagSnapshotTime).TotalSeconds >= 5)
                    {
                        _lastBrowserDiagSnapshotTime = nowDiag;
                        LogService.Info($"[SMTC][Diag] MediaPropertiesChanged but TryGetMediaPropertiesAsync returned null. Source='{sessionSourceApp}', LastId='{_lastTrackIdentifier}'");
                    }
                }

                // Playback may transiently report no media properties (e.g., ad break, source switch).
                // If the session still exists, schedule a bounded retry
                // to avoid wiping metadata for a brief transient read failure.
                if (sender != null)
                {
                    // Null properties do not clear the known metadata; polling retries up to 3
                    // times, 200 ms apart.
                    _ = Task.Run(() => HandleMetadataPollingAsync(sender, retryDelayMs: 200, maxRetries: 3));
                }
                // Nothing is emitted for a null read; any result comes from the polling task.
                return;
            }

            var title = mediaProps.Title ?? "";
            var artist = mediaProps.Artist ?? "";
            var source = sender?.SourceAppUserModelId ?? "";
            bool shouldReportMajorBoundary = false;
            if (string.IsNullOrEmpty(title))
            {
                // QQ/浏览器在切歌间隙会先清空标题/艺术家/专辑，稍后再补完整元数据。
                // 这种“清空标题”本身就是切歌边界信号；此时绝不能再把日志记成 "(none)"。
                bool hasDisplayIdentity =
                    !string.IsNullOrEmpty(artist) ||
                    !string.IsNullOrEmpty(mediaProps.AlbumTitle) ||
                    !string.IsNullOrEmpty(mediaProps.AlbumArtist);

                // True for any status other than Closed, Paused included, so an emptied title on a
                // paused session still counts as a boundary.
                shouldReportMajorBoundary =
                    !sender!.GetPlaybackInfo().PlaybackStatus.Equals(GlobalSystemMediaTransportControlsSessionPlaybackStatus.Closed);

                LogService.Debug(
                    $"[SMTC] Metadata update (boundary={shouldReportMajorBoundary}, identityEmpty={!hasDisplayIdentity}, storedTitle='{mediaProps.Title ?? "(null)"}', artist='{mediaProps.Artist ?? "(null)"}', album='{mediaProps.AlbumTitle ?? "(null)"}', albumArtist='{mediaProps.AlbumArtist ?? "(null)"}', trackNumber={mediaProps.TrackNumber}, source='{source}')");
            }
            else
            {
                LogService.Debug(
                    $"[SMTC] Metadata update: Title='{mediaProps.Title ?? "(null)"}', Artist='{mediaProps.Artist ?? "(null)"}', Album='{mediaProps.AlbumTitle ?? "(null)"}', AlbumArtist='{mediaProps.AlbumArtist ?? "(null)"}', TrackNumber={mediaProps.TrackNumber}, Source='{source}'");
            }

            // This branch does not return: after scheduling polling and the optional pulse,
            // execution continues, so a non-empty title with otherwise incomplete metadata can
            // still be sent as a new track below.
            if (!IsMetadataComplete(mediaProps))
            {
                // Some sources temporarily report partial metadata.
                // Keep the last known identity; emit a boundary marker so real pauses are not missed.
                LogService.Info($"[SMTC] MediaPropertiesChanged with incomplete song identity (Title='{title}', Artist='{artist}'); emitting MediaChange boundary signal only");
                // Uses TryPollMetadataAsync, unlike the null-properties path, with the same 200 ms
                // by 3 retry budget.
                _ = Task.Run(() => TryPollMetadataAsync(sender!, retryDelayMs: 200, maxRetries: 3));

                // An empty title may mean a delay, loading or a pause: emit an extra boundary pulse
                // (not for a closed session).
                if (shouldReportMajorBoundary)
                {
                    // Skipped for Closed sessions, where an emptied title is not treated as a
                    // track boundary.
                    EmitMetadataDelayedBoundaryPulse("metadata delayed");
                }
            }

            if (string.IsNullOrEmpty(title))
            {
                var sessionSourceApp = sender?.SourceAppUserModelId ?? "";
                if (sessionSourceApp.Contains("msedge", StringComparison.OrdinalIgnoreCase))
                {
                    var nowDiag = DateTime.Now;
                    if ((nowDiag - _lastBrowserDiagSnapshotTime).TotalSeconds >= 5)
                    {
                        _lastBrowserDiagSnapshotTime = nowDiag;
                        LogService.Info($"[SMTC][Diag] MediaPropertiesChanged with empty Title. Artist='{artist}', Source='{sessionSourceApp}', LastId='{_lastTrackIdentifier}'");
                    }
                }
            }

            // Empty artist and title give "|", but the empty-title check below keeps that from
            // being sent as a track.
            var trackId = $"{artist}|{title}";
            // Runs before the cover-request check, so optional-field updates still go out when the
            // same-track burst is suppressed below.
            PublishOptionalMetadataRefresh(mediaProps, title, artist);

            // A pending cover request is matched on both the session and the identifier.
            if (sender != null && _coverRequests.Contains(sender, trackId))
            {
                // Only the same identifier suppresses the update; a different track with a stale
                // cover request falls through to normal change detection.
                if (string.Equals(trackId, _lastTrackIdentifier, StringComparison.Ordinal))
                {
                    // Same track with a cover request in flight: skip the PropertiesChanged burst
                    // (Album/Thumbnail arriving) to avoid log spam.
                    var sessionSourceApp = sender?.SourceAppUserModelId ?? "";
                    if (sessionSourceApp.Contains("msedge", StringComparison.OrdinalIgnoreCase))
                    {
                        var nowDiag = DateTime.Now;
                        // This branch throttles at 10 seconds, unlike the 5-second window of the
                        // other diagnostic logs.
                        if ((nowDiag - _lastBrowserDiagSnapshotTime).TotalSeconds >= 10)
                        {
                            _lastBrowserDiagSnapshotTime = nowDiag;
                            LogService.Info($"[SMTC][Diag] MediaPropertiesChanged suppressed because cover task is running. TrackId='{trackId}', Source='{sessionSourceApp}'");
                        }
                    }
                    return;
                }
                // A different track: do not return,
                // fall through to track change detection below for immediate processing
            }
            
            // Check if this is actually new track info (to avoid duplicate/empty updates)
            if (!string.IsNullOrEmpty(title) && trackId != _lastTrackIdentifier)
            {
                // An empty title never starts a track here, even with an artist present; the
                // identity is stored before the event is raised.
                _lastTrackTitle = title;
                _lastTrackIdentifier = trackId;

                LogService.Info($"[SMTC] Track changed: {artist} - {title}");

                var mediaInfo = new MediaInfo
                {
                    Title = title,
                    Artist = artist,
                    Album = mediaProps.AlbumTitle ?? "",
                    AlbumArtist = mediaProps.AlbumArtist ?? "",
                    TrackNumber = mediaProps.TrackNumber,
                    CoverData = null,
                    SourceAppId = GetSessionSourceAppName()
                };

                // The cached info has no cover, matching what was sent; the cover arrives
                // separately.
                _lastSentInfo = mediaInfo;
                MediaChanged?.Invoke(this,
                    new MediaChangedEventArgs(mediaInfo, null, MediaChangeKind.TrackChanged)
                    {
                        SourceSession = sender
                    });

                LogService.Info($"[SMTC] Metadata sent (cover pending): {mediaInfo.Summary}");

                // Async cover download
                if (sender != null)
                {
                    // Starts the download keyed by this title and artist, which also registers the
                    // cover request checked above for later bursts.
                    StartCoverDownloadTask(sender, title, artist);
                }
            }
            else
            {
                 // Reached for an empty title or an unchanged identifier; only the throttled Edge
                 // diagnostic is written.
                 var sessionSourceApp = sender?.SourceAppUserModelId ?? "";
                 if (sessionSourceApp.Contains("msedge", StringComparison.OrdinalIgnoreCase))
                 {
                     var nowDiag = DateTime.Now;
                     if ((nowDiag - _lastBrowserDiagSnapshotTime).TotalSeconds >= 5)
                     {
                         _lastBrowserDiagSnapshotTime = nowDiag;
                         LogService.Info($"[SMTC][Diag] MediaPropertiesChanged but not treated as track change. Title='{title}', Artist='{artist}', NewId='{trackId}', LastId='{_lastTrackIdentifier}', Source='{sessionSourceApp}'");
                     }
                 }
            }
        }
        catch (COMException ex) when (IsTransientMediaPropertiesUnavailable(ex))
        {
            // Only COM errors that IsTransientMediaPropertiesUnavailable accepts land here; other
            // COM errors fall to the general handler below.
            if (_disposed || sender != _effectiveSession) return;

            LogService.Warning($"[SMTC] Media properties temporarily unavailable; boundary pulse emitted and polling scheduled. HResult=0x{ex.HResult:X8}, Message='{ex.Message}'");
            // The pulse is emitted whatever the playback status, unlike the empty-title path,
            // which skips Closed sessions.
            EmitMetadataDelayedBoundaryPulse("metadata temporarily unavailable");
            _ = Task.Run(() => TryPollMetadataAsync(sender!, retryDelayMs: 200, maxRetries: 3));
        }
        catch (Exception ex)
        {
            LogService.Error("[SMTC] Error in media properties change handler", ex);
        }
    }

    /// <summary>
    /// Reads the whole thumbnail stream into one array, returning null for a null or empty stream
    /// or one larger than 10 MB (10 × 1024 × 1024 = 10,485,760 bytes).
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Interoperability", "CA1416:Validate platform compatibility", Justification = "Guarded by SmtcCapability.IsSupportedByCurrentOs()")]
    private async Task<byte[]?> ExtractCoverDataAsync(IRandomAccessStreamReference thumbnail)
    {
        using var stream = await thumbnail.OpenReadAsync();
        if (stream == null || stream.Size == 0) return null;

        // The cap also keeps the later casts to uint and the array length within range.
        if (stream.Size > 10 * 1024 * 1024)
        {
            LogService.Warning($"[SMTC] Thumbnail too large: {stream.Size} bytes (max 10MB)");
            return null;
        }

        var buffer = new byte[stream.Size];

        // Read stream into buffer
        using var reader = new DataReader(stream);
        // Loads exactly Size bytes and copies them into a buffer of that length; the reader is
        // disposed before the stream, in reverse order of declaration.
        await reader.LoadAsync((uint)stream.Size);
        reader.ReadBytes(buffer);
        return buffer;
    }
}
