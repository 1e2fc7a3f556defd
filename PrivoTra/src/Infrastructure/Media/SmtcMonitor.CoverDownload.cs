/*
 * Watches playback status changes on system media sessions and fetches album artwork for the
 * current track. On a Playing status the handler may switch which session it follows, first by
 * AppId and then by title, moving its three event handlers onto the chosen session. It then logs a
 * background diagnostic snapshot and, for Playing, starts a resume task that re-publishes the
 * track metadata through MediaChanged and launches a cover download. Cover downloads pass through
 * _coverRequests, keyed by session and "artist|title", and poll the thumbnail through
 * GetThumbnailBytesAsync. A cover is published as CoverUpdated only while the session is still
 * _effectiveSession and still plays the same track, and _lastCoverBytes, _lastCoverAlbum and
 * _lastCoverAlbumArtist carry the previous cover between downloads for stale-cover detection.
 */
using Windows.Media.Control;

namespace PrivoTra;

/// <summary>
/// SMTC 监控器 - 获取当前播放的音乐 title/artist + 异步下载专辑封面
/// </summary>
public partial class SmtcMonitor
{
    /// <summary>
    /// Session re-selection and the resume fetch happen only for the Playing status; every other
    /// status only gets the diagnostic snapshot, and only when sender is not null.
    /// </summary>
    private void OnPlaybackStatusChanged(GlobalSystemMediaTransportControlsSession sender, GlobalSystemMediaTransportControlsSessionPlaybackInfo info)
    {
        // The status is turned into a string once, so the background snapshot task logs the value
        // seen by this call.
        var status = info.PlaybackStatus.ToString();
        // A fixed label that is used only in the diagnostic log lines.
        var source = "PlaybackStatusChanged";

        LogService.Info($"[SMTC] Playback status changed: {status}");

        // 检测 Playing 事件时更新会话 AppId（应对 PotPlayer 等启动后立即切换会话的情况）
        // 只在没有 target title 时更新（首次启动）；有 title 的会话由匹配逻辑单独管理
        if (info.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing && _sessionManager != null)
        {
            // The session list is read once, and every lookup below works on this snapshot.
            var sessions = _sessionManager.GetSessions();
            // A null sender gives an empty AppId, which makes the next check fail and skips
            // re-selection entirely.
            var sessionAppId = sender?.SourceAppUserModelId ?? "";
            // Re-selection needs both a known target AppId and a non-empty AppId from the sender;
            // otherwise the current session stays as it is.
            if (!string.IsNullOrEmpty(EffectiveSourceAppId) && !string.IsNullOrEmpty(sessionAppId))
            {
                if (string.Equals(EffectiveSourceAppId, sessionAppId, StringComparison.OrdinalIgnoreCase))
                {
                    // AppId 匹配，但 title 可能已变（如 NetEase 切歌后 AppId 不变）
                    // 需要检查 _lastTrackTitle 是否与 _lastSentInfo 一致
                    if (_lastSentInfo != null && !string.IsNullOrEmpty(_lastSentInfo.Title) && _lastSentInfo.Title != _lastTrackTitle)
                    {
                        // title 变化但 AppId 没变 → 新歌但同一应用（如 NetEase 切歌）
                        LogService.Info($"[SMTC] Playing: Same AppId but title changed: '{_lastSentInfo.Title}' → '{_lastTrackTitle}'. Updating session.");
                        // Handlers are removed before a session is reattached, because adding them
                        // again to the same session object would deliver each event twice.
                        // Failures while detaching are ignored so selection can continue.
                        if (_currentSession != null)
                        {
                            try
                            {
                                _currentSession.MediaPropertiesChanged -= OnMediaPropertiesChanged;
                                _currentSession.PlaybackInfoChanged -= OnPlaybackInfoChanged;
                                _currentSession.TimelinePropertiesChanged -= OnTimelinePropertiesChanged;
                            }
                            catch { }
                        }
                        // Here sessionAppId equals EffectiveSourceAppId apart from case, so this
                        // picks the first session in the snapshot that belongs to the same app.
                        var sessionForSameApp = sessions.FirstOrDefault(s => string.Equals(s.SourceAppUserModelId ?? "", sessionAppId, StringComparison.OrdinalIgnoreCase));
                        if (sessionForSameApp != null)
                        {
                            _currentSession = sessionForSameApp;
                            LogService.Info($"[SMTC] Playing: Selected session by same AppId: session AppId={sessionForSameApp.SourceAppUserModelId}");
                            try
                            {
                                LogService.Info($"[SMTC] Playing: Registering handlers for session AppId={sessionForSameApp.SourceAppUserModelId}");
                                sessionForSameApp.MediaPropertiesChanged += OnMediaPropertiesChanged;
                                sessionForSameApp.PlaybackInfoChanged += OnPlaybackInfoChanged;
                                sessionForSameApp.TimelinePropertiesChanged += OnTimelinePropertiesChanged;
                                LogService.Info("[SMTC] Playing: Session handlers registered successfully");
                            }
                            catch (Exception ex)
                            {
                                LogService.Error($"[SMTC] Playing: Error registering session handlers", ex);
                            }
                        }
                    }
                    else
                    {
                        // title 和 AppId 都匹配（如 pause→play 恢复同一首歌）
                        LogService.Info($"[SMTC] Playing: AppId and title both match, skipping session re-selection");
                    }
                }
                else
                {
                    // The sender belongs to another app than the one being tracked, so a better
                    // session is looked for.
                    LogService.Info($"[SMTC] Playing: Target AppId '{EffectiveSourceAppId}' != session AppId '{sessionAppId}', updating session");

                    // 更新 _currentSession 为正确的会话
                    if (_currentSession != null && _currentSession != sessions.FirstOrDefault())
                    {
                        // 取消旧会话监听器
                        try
                        {
                            _currentSession.MediaPropertiesChanged -= OnMediaPropertiesChanged;
                            _currentSession.PlaybackInfoChanged -= OnPlaybackInfoChanged;
                            _currentSession.TimelinePropertiesChanged -= OnTimelinePropertiesChanged;
                        }
                        catch { }
                    }

                    // 优先查找 AppId 匹配
                    var sessionByAppId = sessions.FirstOrDefault(s => string.Equals(s.SourceAppUserModelId ?? "", sessionAppId, StringComparison.OrdinalIgnoreCase));
                    // The flag separates a real AppId match from the fallback to the first session
                    // in the snapshot.
                    var foundSessionByAppId = sessionByAppId != null;
                    // Example: the snapshot holds sessions [A, B] and the sender's app matches
                    // neither, so newSession becomes A and foundSessionByAppId is false.
                    var newSession = sessionByAppId ?? sessions.FirstOrDefault();

                    if (newSession != null)
                    {
                        // 只有找到AppId匹配的会话时才更新AppId引用
                        if (foundSessionByAppId)
                        {
                            _currentSession = newSession;
                            LogService.Info($"[SMTC] Playing: Selected session via AppId: session AppId={newSession.SourceAppUserModelId}");
                        }
                        else
                        {
                            // AppId不匹配，继续寻找title匹配的正确会话
                            LogService.Info($"[SMTC] Playing: AppId mismatch, searching for title match '{_lastTrackTitle}'");

                            // Title search: a session matches when its title equals
                            // _lastTrackTitle ignoring case, or when either title contains the
                            // other. For example "Song" matches "Song (Live)". The first match
                            // wins.
                            GlobalSystemMediaTransportControlsSession? titleMatchedSession = null;
                            int sessionIdx = 0;
                            foreach (var s in sessions)
                            {
                                try
                                {
                                    // Each session's properties are awaited synchronously inside
                                    // the event handler, so a slow session delays the rest of this
                                    // handler.
                                    var props = s.TryGetMediaPropertiesAsync().GetAwaiter().GetResult();
                                    var title = props?.Title ?? "";
                                    var appId = s.SourceAppUserModelId ?? "";

                                    LogService.Info($"[SMTC]   Checking Session[{sessionIdx}] AppId={appId}, Title='{title}'");

                                    // The index is advanced before skipping, so the Session[n]
                                    // numbers in the log stay aligned with positions in the
                                    // snapshot.
                                    if (string.IsNullOrEmpty(title)) { sessionIdx++; continue; }

                                    bool exactMatch = string.Equals(title, _lastTrackTitle, StringComparison.OrdinalIgnoreCase);
                                    // If _lastTrackTitle is empty, Contains("") is true, so the
                                    // first session with a non-empty title matches.
                                    bool containsMatch = !exactMatch &&
                                        (title.Contains(_lastTrackTitle, StringComparison.OrdinalIgnoreCase) ||
                                         _lastTrackTitle.Contains(title, StringComparison.OrdinalIgnoreCase));

                                    if (exactMatch || containsMatch)
                                    {
                                        titleMatchedSession = s;
                                        LogService.Info($"[SMTC]   → Title match found! Session[{sessionIdx}]: '{title}'");
                                        break;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // An error on one session is logged, and the search moves on
                                    // to the next session.
                                    LogService.Warning($"[SMTC]   Session[{sessionIdx}] error: {ex.Message}");
                                }
                                sessionIdx++;
                            }

                            // Without a title match, _currentSession keeps the value it had before
                            // this branch.
                            if (titleMatchedSession != null)
                            {
                                _currentSession = titleMatchedSession;
                                LogService.Info($"[SMTC] Playing: Selected by title match, session AppId: {titleMatchedSession.SourceAppUserModelId}");
                            }
                            else
                            {
                                // title也不匹配，保持原始会话不变
                                LogService.Info($"[SMTC] Playing: AppId and title both fail to match, keeping original session");
                            }
                        }

                        // 只对新会话注册监听器
                        try
                        {
                            // Handlers go onto newSession, which is either the AppId match or the
                            // first session of the snapshot.
                            LogService.Info($"[SMTC] Playing: Registering handlers for session AppId={newSession.SourceAppUserModelId}");
                            newSession.MediaPropertiesChanged += OnMediaPropertiesChanged;
                            newSession.PlaybackInfoChanged += OnPlaybackInfoChanged;
                            newSession.TimelinePropertiesChanged += OnTimelinePropertiesChanged;
                            LogService.Info($"[SMTC] Playing: Session handlers registered successfully");
                        }
                        catch (Exception ex)
                        {
                            LogService.Error($"[SMTC] Playing: Error registering session handlers", ex);
                        }
                    }
                    else
                    {
                        // Reached only when the snapshot has no sessions at all.
                        LogService.Info($"[SMTC] Playing: WARNING no matching session found");
                    }
                }
            }
        }

        try
        {
            // The snapshot runs in the background and only logs; its own errors are caught inside,
            // so the outer catch sees only failures to start the task.
            _ = Task.Run(async () =>
            {
                try
                {
                    if (sender != null)
                    {
                        var props = await sender.TryGetMediaPropertiesAsync();
                        var title = props?.Title ?? "";
                        var artist = props?.Artist ?? "";
                        var currentId = $"{artist}|{title}";
                        // CurrentId uses the same "artist|title" form as the cover task key built
                        // in StartCoverDownloadTask.
                        LogService.Info($"[SMTC][Diag] PlaybackStatusChanged snapshot. Status='{status}', Source='{source}', Title='{title}', Artist='{artist}', CurrentId='{currentId}', LastId='{_lastTrackIdentifier}', CurrentSessionMatchesSender={ReferenceEquals(_currentSession, sender)}");
                    }
                }
                catch (Exception ex)
                {
                    LogService.Info($"[SMTC][Diag] PlaybackStatusChanged snapshot failed. Source='{source}', Error='{ex.Message}'");
                }
            });
        }
        catch (Exception ex)
        {
            LogService.Error($"[SMTC] Error handling playback status change", ex);
        }

        // This runs after the re-selection above, so it sees the session that was chosen there.
        if (info.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing)
        {
            // The session is captured before the task starts, so a later change of _currentSession
            // cannot send this fetch to another session.
            var sessionForResume = _currentSession;

            LogService.Info("[SMTC] Resume: Playing event, fetching metadata silently...");

            _ = Task.Run(async () =>
            {
                try
                {
                    // The task stops unless the captured session is the same object as
                    // _effectiveSession at the moment it runs.
                    if (!ReferenceEquals(sessionForResume, _effectiveSession))
                    {
                        LogService.Info("[SMTC] Resume task aborted: session is no longer effective");
                        return;
                    }

                    var props = await sessionForResume!.TryGetMediaPropertiesAsync();
                    if (props == null) return;

                    var title = props.Title ?? "";
                    var artist = props.Artist ?? "";

                    // At least one of title or artist must be present; a session that reports
                    // neither publishes nothing and starts no cover download.
                    if (string.IsNullOrEmpty(title) && string.IsNullOrEmpty(artist))
                    {
                        LogService.Info("[SMTC] Resume: No valid metadata available.");
                        return;
                    }

                    // CoverData is left null on purpose; the cover arrives later in a separate
                    // CoverUpdated event.
                    var resumeInfo = new MediaInfo
                    {
                        Title = title,
                        Artist = artist,
                        Album = props.AlbumTitle ?? "",
                        AlbumArtist = props.AlbumArtist ?? "",
                        TrackNumber = props.TrackNumber,
                        CoverData = null,
                        SourceAppId = sessionForResume.SourceAppUserModelId ?? ""
                    };

                    LogService.Info($"[SMTC] Resume metadata fetched: {resumeInfo.Summary}");
                    // Unlike the cover event below, this TrackChanged event carries the session it
                    // came from.
                    MediaChanged?.Invoke(this, new MediaChangedEventArgs(resumeInfo, null, MediaChangeKind.TrackChanged) { SourceSession = sessionForResume });
                    // The returned task is not awaited; the gate in StartCoverDownloadTask drops a
                    // second request for the same session and track.
                    StartCoverDownloadTask(sessionForResume, title, artist);
                }
                catch (Exception ex)
                {
                    LogService.Error("[SMTC] Error fetching metadata on resume", ex);
                }
            });
        }
    }

    /// <summary>
    /// Races the property fetch against a delay and returns null if the delay finishes first; the
    /// fetch itself keeps running. For example, with timeoutMs = 500 and a fetch that takes 800 ms,
    /// the result is null. If the fetch fails before the timeout, reading Result rethrows its error
    /// wrapped in an AggregateException.
    /// </summary>
    private async Task<GlobalSystemMediaTransportControlsSessionMediaProperties?> GetMediaPropertiesWithTimeoutAsync(
        GlobalSystemMediaTransportControlsSession session,
        int timeoutMs)
    {
        var mediaPropertiesTask = Task.Run(async () => await session.TryGetMediaPropertiesAsync());
        var timeoutTask = Task.Delay(timeoutMs);
        var completedTask = await Task.WhenAny(mediaPropertiesTask, timeoutTask);

        return ReferenceEquals(completedTask, mediaPropertiesTask)
            ? mediaPropertiesTask.Result
            : null;
    }

    /// <summary>
    /// Polls up to 10 times, 250 ms apart, for a thumbnail of the expected track. It returns null
    /// when the feature is off, when the monitor is disposed, when the session is no longer
    /// effective, when the session has moved to another track, or when every attempt fails.
    /// </summary>
    private async Task<byte[]?> GetThumbnailBytesAsync(
        GlobalSystemMediaTransportControlsSession session,
        string expectedTitle,
        string expectedArtist)
    {
        // The property pattern matches only a non-null settings object with the flag false, so
        // null settings leave thumbnail reading on.
        if (_appSettings is { EnableSmtcThumbnail: false })
        {
            LogService.Info($"[SMTC] Thumbnail reading disabled by config");
            return null;
        }

        // This flag only chooses which message is logged when all attempts are used up.
        var ignoredStaleCover = false;

        for (var attempt = 0; attempt < 10; attempt++)
        {
            // The first attempt runs at once; the other nine wait 250 ms each, so at most 2250 ms
            // is spent waiting.
            if (attempt > 0)
                await Task.Delay(250);

            var mediaProps = await session.TryGetMediaPropertiesAsync();
            // Disposal and session change are checked after every await, because either can happen
            // during the wait.
            if (_disposed || !ReferenceEquals(session, _effectiveSession))
                return null;

            // The identity check is skipped when properties are null; that case is retried just
            // below.
            if (mediaProps != null && !IsSameTrackIdentity(mediaProps.Title, mediaProps.Artist, expectedTitle, expectedArtist))
            {
                // 跨切歌防护：thumbnail 若属于另一首歌，必须丢弃，避免把旧封面回绑到新歌。
                LogService.Info($"[SMTC] Cover fetch aborted: thumbnail belongs to '{mediaProps.Title}/{mediaProps.Artist}', expected '{expectedTitle}/{expectedArtist}'. Dropping cover to prevent cross-track bleed.");
                return null;
            }

            if (mediaProps == null)
            {
                LogService.Info($"[SMTC] Session properties unavailable, attempt {attempt + 1}/{10}");
                continue;
            }

            var thumbnailRef = mediaProps.Thumbnail;
            if (thumbnailRef == null)
            {
                // Logs only on attempts 0, 3, 6 and 9, shown as 1, 4, 7 and 10, to keep the log
                // short.
                if (attempt == 0 || attempt % 3 == 0)
                    LogService.Info($"[SMTC] Thumbnail not ready yet (attempt {attempt + 1}/{10})");
                continue;
            }

            byte[]? data;
            try
            {
                data = await ReadThumbnailBytesWithDispatcherAsync(thumbnailRef);
                if (data == null || data.Length == 0)
                {
                    LogService.Info($"[SMTC] Thumbnail stream empty (attempt {attempt + 1}/{10})");
                    continue;
                }
            }
            catch (Exception ex)
            {
                LogService.Info($"[SMTC] Read failed (attempt {attempt + 1}): {ex.Message}");
                continue;
            }

            // ===== 关键检测：如果封面未变化说明 SMTC 缓存未更新，继续重试 =====
            if (_lastCoverBytes != null && data.Length == _lastCoverBytes.Length &&
                data.SequenceEqual(_lastCoverBytes))
            {
                // Only unchanged bytes are invalid when track metadata proves the track changed.
                // The same song can be listened to repeatedly and still legitimately reuse
                // the same artwork at an existing queue position.
                var currentAlbumArtist = string.IsNullOrWhiteSpace(mediaProps.AlbumArtist)
                    ? mediaProps.Artist
                    : mediaProps.AlbumArtist;

                // Bytes identical to the previous cover are rejected only when IsSameAlbumArtwork
                // reports a different album. The album artist falls back to Artist when it is
                // blank, the same way _lastCoverAlbumArtist is stored after a cover is accepted.
                if (!IsSameAlbumArtwork(
                    _lastCoverAlbum,
                    _lastCoverAlbumArtist,
                    mediaProps.AlbumTitle,
                    currentAlbumArtist))
                {
                    // The attempt is retried instead of returning, so the cache still has time to
                    // refresh within the 10 tries.
                    const string staleReason = "stale cover (same as previous track)";
                    ignoredStaleCover = true;
                    LogService.Info($"[SMTC] {staleReason} detected (attempt {attempt + 1}/{10}). " +
                        "Retrying without accepting stale artwork...");
                    continue;
                }
            }

            // Accepted bytes are returned without updating _lastCoverBytes; that happens only when
            // the caller publishes the cover.
            LogService.Info($"[SMTC] Thumbnail downloaded: {data.Length} bytes (attempt {attempt + 1})");
            return data;
        }

        // Both exhausted paths return null; they differ only in the log message.
        if (ignoredStaleCover)
        {
            LogService.Warning("[SMTC] Rejected stale cover after all attempts; network cover lookup will remain the fallback.");
            return null;
        }

        LogService.Info($"[SMTC] Thumbnail unavailable after {10} attempts for '{expectedArtist} - {expectedTitle}'; online artwork remains the fallback");
        return null;
    }

    /// <summary>
    /// 异步下载专辑封面，完成后触发 MediaChanged 事件（CoverUpdated）
    /// </summary>
    private Task StartCoverDownloadTask(
        GlobalSystemMediaTransportControlsSession session, string title, string artist)
    {
        // The gate key pairs the session with "artist|title"; for artist "A" and title "B" the key
        // is "A|B". A request already running for the same pair returns a completed task and does
        // nothing.
        var trackId = $"{artist}|{title}";
        if (!_coverRequests.TryEnter(session, trackId))
        {
            LogService.Info($"[SMTC] Duplicate cover task suppressed for '{title}'");
            return Task.CompletedTask;
        }

        return Task.Run(async () =>
        {
            try
            {
                try
                {
                    var coverBytes = await GetThumbnailBytesAsync(session, title, artist);
                    // A null or empty result publishes nothing, and the finally block still
                    // releases the gate key.
                    if (coverBytes is { Length: > 0 })
                    {
                        // ===== 第二次检测：防止封面返回时已是下一首歌 =====
                        if (_disposed || !ReferenceEquals(session, _effectiveSession))
                        {
                            LogService.Info($"[SMTC] Discarding stale cover task for '{title}' (session no longer effective)");
                            return;
                        }

                        // The properties are read again after the thumbnail wait, to confirm the
                        // track has not changed since the download started.
                        var latestProps = await session.TryGetMediaPropertiesAsync();
                        if (_disposed || !ReferenceEquals(session, _effectiveSession)) return;

                        // 只有当返回时当前播放的还是同一首歌才发送
                        if (latestProps != null && IsSameTrackIdentity(latestProps.Title, latestProps.Artist, title, artist))
                        {
                            var sourceAppId = session?.SourceAppUserModelId ?? "";

                            // Only published covers become the baseline for the stale-cover check
                            // in GetThumbnailBytesAsync.
                            _lastCoverBytes = coverBytes;
                            _lastCoverAlbum = latestProps.AlbumTitle ?? "";
                            _lastCoverAlbumArtist = !string.IsNullOrWhiteSpace(latestProps.AlbumArtist)
                                ? latestProps.AlbumArtist
                                : latestProps.Artist ?? "";

                            var info = new MediaInfo
                            {
                                Title = title,
                                Artist = artist,
                                Album = latestProps.AlbumTitle ?? "",
                                AlbumArtist = latestProps.AlbumArtist ?? "",
                                TrackNumber = latestProps.TrackNumber,
                                CoverData = coverBytes,
                                SourceAppId = sourceAppId
                            };
                            // CoverUpdated is raised with a full MediaInfo that includes the cover
                            // bytes, but without SourceSession.
                            MediaChanged?.Invoke(this, new MediaChangedEventArgs(info, null, MediaChangeKind.CoverUpdated));
                            LogService.Info($"[SMTC] Cover updated async: {coverBytes.Length} bytes");
                        }
                        else
                        {
                            LogService.Info($"[SMTC] Discarding stale cover for '{title}'. Current track: '{latestProps?.Artist ?? "Unknown"} - {latestProps?.Title ?? "Unknown"}', expectedId='{trackId}', monitorId='{_lastTrackIdentifier}'");
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogService.Error($"[SMTC] Cover download task failed for '{title}'", ex);
                }
            }
            finally
            {
                // The key stays held for 500 ms after the task ends, so repeated requests for the
                // same session and track in that window are also suppressed. It is released even
                // when the download fails.
                await Task.Delay(500);
                _coverRequests.Exit(session, trackId);
            }
        });
    }
}
