/*
 * Implements the main window's About box, the audio playback transport and the UI side of starting
 * a recording. PlayTrack opens an NAudio AudioFileReader and WaveOutEvent into _audioFile and
 * _player. A timer tick then moves the progress slider, and OnPlaybackStopped either advances to
 * the next playable track or releases the player and clears the panel. SafeStopPlayer is the
 * shared teardown; it nulls the fields before disposing and bumps _playbackCoverRequestId so cover
 * loads still in flight are dropped. The flags _isUserStoppingPlayback, _isDraggingProgress and
 * _isTimerUpdating keep the stop, timer and slider handlers from acting on each other's changes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PrivoTra.ViewModels;
using NAudio.Wave;

namespace PrivoTra
{
    /// <summary>
    /// Action handlers, playback control, and lifecycle events for MainWindow.
    /// </summary>
    public partial class MainWindow
    {
        #region Action Handlers

        private void About_Click(object sender, RoutedEventArgs e)
        {
            // The title falls back through two resource keys and then a literal, so a missing
            // resource never leaves the dialog untitled.
            string title = R("MenuAbout") ?? R("AboutTitle") ?? "About";

            // 精确获取语义化版本号：优先读取程序集标记 (去除 + 后的构建元数据)，其后才去拆解 ProductVersion
            string? infoVer = System.Reflection.Assembly.GetExecutingAssembly()
                .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
                .OfType<System.Reflection.AssemblyInformationalVersionAttribute>()
                .FirstOrDefault()?.InformationalVersion;

            // Version source order: the assembly's informational version attribute, then the
            // ProductVersion of PrivoTra.dll in the application folder, then the localized
            // "unknown" text.
            string rawVersion = infoVer ?? FileVersionInfo.GetVersionInfo(Path.Combine(AppContext.BaseDirectory, "PrivoTra.dll")).ProductVersion ?? R("TextUnknown") ?? "Unknown";
            // Drops build metadata after '+', e.g. "1.4.2+abc123" becomes "1.4.2"; a string
            // without '+' passes through unchanged.
            string version = rawVersion.Split('+')[0];

            string activation = _appSettings.IsActivated
                ? (R("TextActivated") ?? "Activated")
                : (R("TextTrialMode") ?? "Trial Mode");

            // Stays empty unless the app is activated and has a non-blank email, so slot {3} then
            // renders as a blank line.
            string licenseLine = string.Empty;
            if (_appSettings.IsActivated && !string.IsNullOrWhiteSpace(_appSettings.LicenseEmail))
            {
                licenseLine = string.Format(R("FormatLicensedTo") ?? "Licensed to: {0}", _appSettings.LicenseEmail);
            }

            string aboutTemplate = NormalizeAboutTemplate(R("AboutText") ?? "{0}\n\nVersion: {1}\n\n{2}\n{3}\n\n{6}\n\nWebsite: {4}\nSupport: {5}");
            string copyrightLine = BuildCopyrightLine();
            // Any escaped "\n" text left in the template, including the one NormalizeAboutTemplate
            // may append, becomes a real line break here. A template with an index above 6 or
            // unbalanced braces makes string.Format throw.
            string message = string.Format(
                aboutTemplate.Replace("\\n", Environment.NewLine),
                ProductName,
                version,
                activation,
                licenseLine,
                URL_WEBSITE,
                URL_SUPPORT,
                copyrightLine);

            ShowStyledMessage(message, title, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private static string NormalizeAboutTemplate(string aboutTemplate)
        {
            if (string.IsNullOrWhiteSpace(aboutTemplate))
            {
                return "{0}\n\nVersion: {1}\n\n{2}\n{3}\n\n{6}\n\nWebsite: {4}\nSupport: {5}";
            }

            aboutTemplate = NormalizeAboutLineBreaks(aboutTemplate);

            if (aboutTemplate.Contains("{6}", StringComparison.Ordinal))
            {
                return aboutTemplate;
            }

            // Case-insensitive and multiline: matches a whole line that has an optional leading
            // mark, a four-digit year or year range, whitespace, then the owner name in the
            // pattern and a dot. For example "© 2023-2024 Name. All rights reserved." with that
            // name becomes "{6}".
            string normalized = System.Text.RegularExpressions.Regex.Replace(
                aboutTemplate,
                @"(?im)^(?:©|漏)?\s*\d{4}(?:-\d{4})?\s+NorteDor(?:s)?\..*$",
                "{6}");

            if (!string.Equals(normalized, aboutTemplate, StringComparison.Ordinal))
            {
                return normalized;
            }

            // Appended with escaped "\n" text rather than real breaks; About_Click's Replace turns
            // these into Environment.NewLine.
            return aboutTemplate + "\\n\\n{6}";
        }

        /// <summary>
        /// Turns escaped "\n" text from resources and CRLF pairs into plain LF, so later splitting
        /// and regex anchors treat both line-break forms alike.
        /// </summary>
        private static string NormalizeAboutLineBreaks(string value)
        {
            return value.Replace("\\n", "\n", StringComparison.Ordinal)
                        .Replace("\r\n", "\n", StringComparison.Ordinal);
        }

        /// <summary>
        /// For a start year of 2023 and a clock year of 2025 this yields "2023-2025"; when the
        /// clock year is not later than the start year only the start year is shown.
        /// </summary>
        private static string GetCopyrightYears()
        {
            int currentYear = DateTime.Now.Year;
            return currentYear > CopyrightStartYear ? $"{CopyrightStartYear}-{currentYear}" : CopyrightStartYear.ToString();
        }

        private string BuildCopyrightLine()
        {
            string aboutText = NormalizeAboutLineBreaks(R("AboutText") ?? string.Empty);
            string years = GetCopyrightYears();
            // The replacement ignores the captured prefix and always writes a fixed © mark, so any
            // earlier mark or spacing is normalized.
            string normalized = System.Text.RegularExpressions.Regex.Replace(
                aboutText,
                @"(?im)^((?:©|漏)?\s*)\d{4}(?:-\d{4})?\s+NorteDor(?:s)?",
                $"© {years} NorteDors");

            // The text is only scanned when the regex actually changed something; otherwise the
            // default line is used.
            if (!string.Equals(normalized, aboutText, StringComparison.Ordinal))
            {
                foreach (string line in normalized.Split('\n'))
                {
                    // Matching here is case-sensitive, which works because the replacement above
                    // wrote the name with this exact spelling.
                    string trimmedLine = line.Trim();
                    if (trimmedLine.Contains("NorteDors", StringComparison.Ordinal))
                    {
                        return trimmedLine;
                    }
                }
            }

            return $"© {years} NorteDors. All rights reserved.";
        }

        private void ResetWindowLayout_Click(object sender, RoutedEventArgs e)
        {
            ResetWindowLayout_Click_Impl(sender, e);
        }

        /// <summary>
        /// A grid selection only counts if it is a track view model that is not recording and is
        /// ready; anything else returns null.
        /// </summary>
        private RecordedTrackViewModel? GetSelectedPlayableTrack()
        {
            if (LibraryGrid.SelectedItem is RecordedTrackViewModel selectedTrack &&
                !selectedTrack.IsRecording &&
                !IsTrackNotReady(selectedTrack))
            {
                return selectedTrack;
            }

            return null;
        }

        /// <summary>
        /// Priority for where Play starts: the playable grid selection, then the current track if
        /// still playable, then the first playable track in _uiTracks. Returns null when nothing
        /// qualifies.
        /// </summary>
        private RecordedTrackViewModel? ResolvePlaybackStartTrack()
        {
            RecordedTrackViewModel? selectedTrack = GetSelectedPlayableTrack();
            if (selectedTrack != null)
            {
                return selectedTrack;
            }

            if (_currentTrack != null && !_currentTrack.IsRecording && !IsTrackNotReady(_currentTrack))
            {
                return _currentTrack;
            }

            return _uiTracks.FirstOrDefault(t => !t.IsRecording && !IsTrackNotReady(t));
        }

        /// <summary>
        /// Walks _uiTracks from the base track's position in the direction of step and returns the
        /// first playable track. There is no wrap-around, so null is returned past either end.
        /// Example: with [A, B recording, C], base A and step 1 skips B and returns C.
        /// </summary>
        private RecordedTrackViewModel? FindAdjacentPlayableTrack(RecordedTrackViewModel? baseTrack, int step)
        {
            if (baseTrack == null || step == 0 || _uiTracks.Count == 0)
            {
                return null;
            }

            // The base is found by Id, not by reference, so a reloaded view model with the same Id
            // still gives the right position.
            RecordedTrackViewModel? matchedTrack = _uiTracks.FirstOrDefault(t => t.Id == baseTrack.Id);
            if (matchedTrack == null)
            {
                return null;
            }

            int startIndex = _uiTracks.IndexOf(matchedTrack);
            if (startIndex < 0)
            {
                return null;
            }

            for (int index = startIndex + step; index >= 0 && index < _uiTracks.Count; index += step)
            {
                var track = _uiTracks[index];
                if (!track.IsRecording && !IsTrackNotReady(track))
                {
                    return track;
                }
            }

            return null;
        }

        /// <summary>
        /// If the grid already has this track selected it is only scrolled into view; otherwise
        /// FocusTrackInLibraryGrid handles selection. Both run on the UI thread.
        /// </summary>
        private void SyncSelectedTrackForPlayback(RecordedTrackViewModel track)
        {
            RunOnUiThread(() =>
            {
                if (LibraryGrid.SelectedItem is RecordedTrackViewModel selectedTrack &&
                    selectedTrack.Id == track.Id)
                {
                    LibraryGrid.ScrollIntoView(track);
                    return;
                }

                FocusTrackInLibraryGrid(track);
            });
        }

        /// <summary>
        /// Decides whether a stop counts as a natural end. It compares the reader position with the
        /// known duration minus PlaybackCompletionToleranceSeconds, falling back to the slider
        /// maximum when no duration was stored. Returns false when there is no reader or no
        /// positive duration.
        /// </summary>
        private bool DidPlaybackReachTrackEnd()
        {
            if (_audioFile == null)
            {
                return false;
            }

            double knownDuration = _currentPlaybackDurationSeconds > 0
                ? _currentPlaybackDurationSeconds
                : ProgressSlider.Maximum;

            if (knownDuration <= 0)
            {
                knownDuration = ProgressSlider.Maximum;
            }

            if (knownDuration <= 0)
            {
                return false;
            }

            double currentTime = _audioFile.CurrentTime.TotalSeconds;
            // Math.Max keeps the threshold at zero or above for tracks shorter than the tolerance.
            return currentTime >= Math.Max(0, knownDuration - PlaybackCompletionToleranceSeconds);
        }

        /// <summary>
        /// Prefers the reader's TotalTime; when the reader reports zero it falls back to the stored
        /// track duration, clamped to be non-negative.
        /// </summary>
        private static double ResolvePlaybackDurationSeconds(AudioFileReader audioFile, RecordedTrackViewModel track)
        {
            if (audioFile.TotalTime.TotalSeconds > 0)
            {
                return audioFile.TotalTime.TotalSeconds;
            }

            return Math.Max(0, track.DurationSeconds);
        }

        /// <summary>
        /// Walks the whole InnerException chain. It returns true for a COMException with that
        /// specific HResult, or for any message containing either of the two driver-related text
        /// fragments. Only these failures lead to the offer to open the file elsewhere.
        /// </summary>
        private static bool ShouldOfferExternalPlayerForPlaybackFailure(Exception exception)
        {
            for (Exception? current = exception; current != null; current = current.InnerException)
            {
                if (current is COMException comException && comException.HResult == unchecked((int)0xC00D36C4))
                {
                    return true;
                }

                string message = current.Message ?? string.Empty;
                if (message.Contains("acmFormatSuggest", StringComparison.OrdinalIgnoreCase) ||
                    message.Contains("No Driver calling", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        #endregion

        /// <summary>
        /// Updates the row in _uiTracks whose Id matches _currentTrack, plus the transport icon,
        /// its Tag, control enablement and glow, all on the UI thread.
        /// </summary>
        private void SetCurrentTrackPlaybackVisualState(bool isPlaybackActive, bool isPlaying)
        {
            RunOnUiThread(() =>
            {
                if (_currentTrack != null)
                {
                    var uiTrack = _uiTracks.FirstOrDefault(x => x.Id == _currentTrack.Id);
                    if (uiTrack != null)
                    {
                        uiTrack.IsPlaybackActive = isPlaybackActive;
                        uiTrack.IsPlaying = isPlaying;
                    }
                }

                PlayPauseIcon.Data = isPlaying ? PauseIconGeometry : PlayIconGeometry;
                PlayPauseIcon.RenderTransform = System.Windows.Media.Transform.Identity;
                PlayPauseBtn.Tag = isPlaying ? "Playing" : "Idle";
                UpdatePlayerControlAvailability();
                UpdatePlayButtonGlow(isPlaying);
            });
        }

        private void UpdatePlayerControlAvailability()
        {
            // Play/Pause needs at least one playable track with a positive Id. Prev and Next need
            // a neighbouring playable track, while Stop and the slider need a live player. The
            // null checks cover calls made before the controls exist.
            bool hasPlayableTrack = _uiTracks.Any(t => !t.IsRecording && t.Id > 0 && !IsTrackNotReady(t));
            bool hasCurrentTrack = _currentTrack != null;

            if (PlayPauseBtn != null)
            {
                PlayPauseBtn.IsEnabled = hasPlayableTrack;
            }

            if (PrevBtn != null)
            {
                PrevBtn.IsEnabled = hasCurrentTrack && FindAdjacentPlayableTrack(_currentTrack, -1) != null;
            }

            if (NextBtn != null)
            {
                NextBtn.IsEnabled = hasCurrentTrack && FindAdjacentPlayableTrack(_currentTrack, 1) != null;
            }

            if (StopBtn != null)
            {
                StopBtn.IsEnabled = _player != null;
            }

            if (LyricsBtn != null)
            {
                LyricsBtn.IsEnabled = hasCurrentTrack;
            }

            if (ProgressSlider != null)
            {
                ProgressSlider.IsEnabled = _player != null;
            }
        }

        private void SetPlayerPanelVisibility(bool isVisible)
        {
            RunOnUiThread(() =>
            {
                PlayerPanel.Visibility = Visibility.Visible;
            });
        }

        #region Playback Control
        /// <summary>
        /// Starts a track. It stops any current player without clearing the panel, builds a new
        /// reader and output device, sets up the slider and labels, starts playback and the timer,
        /// then loads the cover in the background.
        /// </summary>
        private void PlayTrack(RecordedTrackViewModel track)
        {
            // Tracks that are recording or not ready are ignored silently.
            if (track.IsRecording || IsTrackNotReady(track)) return;

            // 核心：如果正在录音且用户强行点击播放按钮，弹窗拦截要求先停止录音
            if (_isRecordingActive)
            {
                var result = ShowStyledMessage(R("AskStopRecordingToPlay"), R("DlgConfirm"), MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (result == MessageBoxResult.Yes)
                {
                    _pendingTrackToPlayAfterRecordingStops = track;
                    _recordingService.StopRecording(); // 触发录音停止回调后会自动打开曲目
                }
                return;
            }

            try
            {
                _isUserStoppingPlayback = false;
                SyncSelectedTrackForPlayback(track);

                // The previous row is cleared by its captured Id, because _currentTrack is
                // replaced further down.
                if (_currentTrack != null)
                {
                    int prevId = _currentTrack.Id;
                    RunOnUiThread(() =>
                    {
                        var uiTrack = _uiTracks.FirstOrDefault(x => x.Id == prevId);
                        if (uiTrack != null)
                        {
                            uiTrack.IsPlaybackActive = false;
                            uiTrack.IsPlaying = false;
                        }
                    });
                }

                // resetPlaybackUi false keeps the title and _currentTrack, so switching tracks
                // does not flash the "not playing" state.
                SafeStopPlayer(resetPlaybackUi: false);

                // A missing file does a full stop, which clears the panel, and then requests a
                // library refresh.
                if (!File.Exists(track.FilePath))
                {
                    SafeStopPlayer();
                    ShowStyledMessage(R("ErrFileNotFound"), R("DlgError"), MessageBoxButton.OK, MessageBoxImage.Error);
                    RequestLibraryRefresh(LibraryRefreshReason.FileNotFound, true);
                    return;
                }

                _audioFile = new AudioFileReader(track.FilePath);
                // The reader takes the slider's current volume, because
                // PlayerVolumeSlider_ValueChanged only reaches a reader that already exists.
                _audioFile.Volume = (float)PlayerVolumeSlider.Value;
                _currentPlaybackDurationSeconds = ResolvePlaybackDurationSeconds(_audioFile, track);

                _player = new WaveOutEvent();
                _player.Init(_audioFile);
                // SafeStopPlayer and ReleaseStoppedPlaybackResources detach this handler before
                // disposing the player.
                _player.PlaybackStopped += OnPlaybackStopped;

                ProgressSlider.Minimum = 0;
                ProgressSlider.Maximum = _currentPlaybackDurationSeconds;
                ProgressSlider.Value = 0; // 初始重置进度条为 0
                // The mm\:ss format shows only the minutes component, so 3725 seconds displays as
                // "02:05".
                TotalTimeText.Text = TimeSpan.FromSeconds(_currentPlaybackDurationSeconds).ToString(@"mm\:ss");
                CurrentTimeText.Text = "00:00";

                // Set before SetCurrentTrackPlaybackVisualState so the new row, not the old one,
                // gets the playing flags.
                _currentTrack = track;
                SetPlayerPanelVisibility(true);

                _player.Play();
                _playbackTimer?.Start();

                SetCurrentTrackPlaybackVisualState(isPlaybackActive: true, isPlaying: true);

                PlayerTitleText.Text = track.Title;
                PlayerArtistText.Text = track.Artist;
                PlayerCoverImage.Source = null;
                // Each start gets a new request id; LoadPlaybackCoverAsync drops its result if the
                // id has moved on. The load is not awaited.
                int playbackCoverRequestId = Interlocked.Increment(ref _playbackCoverRequestId);
                _ = LoadPlaybackCoverAsync(track, playbackCoverRequestId);
            }
            catch (Exception ex)
            {
                // Any failure first tears down the partly built player and reader.
                SafeStopPlayer();

                if (ShouldOfferExternalPlayerForPlaybackFailure(ex))
                {
                    // Normalizes the extension for the message, e.g. ".flac" becomes "FLAC".
                    string ext = Path.GetExtension(track.FilePath).ToLowerInvariant().TrimStart('.').ToUpperInvariant();
                    string msg = RF("MsgFormatUnsupportedFmt", ext);
                    string dlgTitle = R("DlgFormatUnsupported");
                    if (ShowStyledMessage(msg, dlgTitle, MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                    {
                        try
                        {
                            // Opens Explorer with the file selected, so the user can play it with
                            // another program.
                            Process.Start("explorer.exe", $"/select,\"{track.FilePath}\"");
                        }
                        catch (Exception openEx)
                        {
                            LogService.Error("Failed to open file location", openEx);
                        }
                    }
                }
                else
                {
                    LogService.Error($"Playback Error", ex);
                    ShowStyledMessage(RF("ErrPlaybackFmt", ex.Message), R("DlgError"), MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Loads the cover on the thread pool, passing 500 to the helper. The result is used only
        /// if the request id is still current, both after the load and again on the dispatcher, and
        /// the same track is still current. Failures leave the cover empty.
        /// </summary>
        private async Task LoadPlaybackCoverAsync(RecordedTrackViewModel track, int requestId)
        {
            if (string.IsNullOrWhiteSpace(track.CoverArtUrl))
            {
                return;
            }

            try
            {
                var bitmap = await Task.Run(() => ImageHelper.LoadBitmapSafe(track.CoverArtUrl, 500));
                if (bitmap == null || requestId != Volatile.Read(ref _playbackCoverRequestId))
                {
                    return;
                }

                await Dispatcher.InvokeAsync(() =>
                {
                    if (requestId == Volatile.Read(ref _playbackCoverRequestId) &&
                        _currentTrack?.Id == track.Id)
                    {
                        PlayerCoverImage.Source = bitmap;
                    }
                });
            }
            catch (Exception)
            {
                // The playback cover is optional; the title/artist metadata remains visible.
            }
        }

        /// <summary>
        /// Shared teardown for playback. It stops the timer, resets the progress display, releases
        /// the device and reader, then either keeps the current track shown or clears the panel.
        /// </summary>
        private void SafeStopPlayer(bool resetPlaybackUi = true, bool userInitiated = false)
        {
            _isUserStoppingPlayback = userInitiated;
            _playbackTimer?.Stop();
            RunOnUiThread(() =>
            {
                ProgressSlider.Value = 0; // 进度复位
                CurrentTimeText.Text = "00:00";
            });

            // Fields are copied to locals and nulled before disposal, so timer ticks, seeks and
            // handlers see no player while teardown runs.
            var player = _player;
            var audioFile = _audioFile;

            _player = null;
            _audioFile = null;
            _currentPlaybackDurationSeconds = 0;
            // Bumping the id makes any cover load still in flight discard its result.
            Interlocked.Increment(ref _playbackCoverRequestId);

            if (player != null)
            {
                // Detached before Stop so this stop does not reach OnPlaybackStopped and trigger
                // auto-advance.
                player.PlaybackStopped -= OnPlaybackStopped;

                // Each release step has its own try, so a failing Stop still lets Dispose and the
                // reader's Dispose run.
                try
                {
                    player.Stop();
                }
                catch (Exception ex)
                {
                    LogService.Error("SafeStopPlayer Stop Error", ex);
                }

                try
                {
                    player.Dispose();
                }
                catch (Exception ex)
                {
                    LogService.Error("SafeStopPlayer Dispose Error", ex);
                }
            }

            if (audioFile != null)
            {
                try
                {
                    audioFile.Dispose();
                }
                catch (Exception ex)
                {
                    LogService.Error("SafeStopPlayer AudioFile Dispose Error", ex);
                }
            }

            RunOnUiThread(() =>
            {
                PlayPauseIcon.Data = PlayIconGeometry;
                PlayPauseIcon.RenderTransform = System.Windows.Media.Transform.Identity;
                PlayPauseBtn.Tag = "Idle";
                UpdatePlayerControlAvailability();
                UpdatePlayButtonGlow(false);
            });

            // Row flags are cleared before ClearPlayerUI nulls _currentTrack, since they are found
            // through it. A user stop with a current track keeps its title and cover; any other
            // stop clears the panel.
            if (resetPlaybackUi)
            {
                SetCurrentTrackPlaybackVisualState(isPlaybackActive: false, isPlaying: false);

                if (userInitiated && _currentTrack != null)
                {
                    ResetPlayerToStoppedCurrentTrackState();
                }
                else
                {
                    ClearPlayerUI();
                }
            }

            _isUserStoppingPlayback = false;
        }

        /// <summary>
        /// Resets only position and transport; title, artist, cover and total time stay, so the
        /// stopped track can be played again.
        /// </summary>
        private void ResetPlayerToStoppedCurrentTrackState()
        {
            RunOnUiThread(() =>
            {
                ProgressSlider.Value = 0;
                CurrentTimeText.Text = "00:00";
                PlayPauseIcon.Data = PlayIconGeometry;
                PlayPauseIcon.RenderTransform = System.Windows.Media.Transform.Identity;
                PlayPauseBtn.Tag = "Idle";
                UpdatePlayerControlAvailability();
                PlayerPanel.Visibility = Visibility.Visible;
            });
        }

        private void ClearPlayerUI()
        {
            // _currentTrack is nulled at once on the calling thread, while the control resets are
            // queued to the UI thread.
            _currentTrack = null;
            RunOnUiThread(() =>
            {
                PlayerTitleText.Text = R("TextNotPlaying");
                PlayerArtistText.Text = "--";
                PlayerCoverImage.Source = null;
                ProgressSlider.Value = 0;
                CurrentTimeText.Text = "00:00";
                TotalTimeText.Text = "00:00";
                PlayPauseIcon.Data = PlayIconGeometry;
                PlayPauseIcon.RenderTransform = System.Windows.Media.Transform.Identity;
                PlayPauseBtn.Tag = "Idle";
                UpdatePlayerControlAvailability();
                PlayerPanel.Visibility = Visibility.Visible;
            });
        }

        private void OnPlaybackStopped(object? sender, StoppedEventArgs e)
        {
            // A user-driven stop only resets the progress display and row flags; it never advances
            // to another track.
            if (_isUserStoppingPlayback)
            {
                _isUserStoppingPlayback = false;
                RunOnUiThread(() =>
                {
                    _playbackTimer?.Stop();
                    ProgressSlider.Value = 0;
                    CurrentTimeText.Text = "00:00";
                    SetCurrentTrackPlaybackVisualState(isPlaybackActive: false, isPlaying: false);
                    UpdatePlayerControlAvailability();
                });
                return;
            }

            // Do not synchronously Dispose/null the stopped player inside its own
            // PlaybackStopped callback; only release the resources after this
            // callback has returned.
            bool didReachTrackEnd = e.Exception == null && DidPlaybackReachTrackEnd();
            // The next track is found while _currentTrack still points at the one that just
            // finished.
            var nextTrack = didReachTrackEnd ? FindAdjacentPlayableTrack(_currentTrack, 1) : null;

            RunOnUiThread(() =>
            {
                _playbackTimer?.Stop();
                ProgressSlider.Value = 0;
                CurrentTimeText.Text = "00:00";
            });
            SetCurrentTrackPlaybackVisualState(isPlaybackActive: false, isPlaying: false);

            if (nextTrack != null)
            {
                // Let WPF release the NAudio callback frame first, then switch tracks
                // and create the new player.
                Dispatcher.BeginInvoke(new Action(() => PlayTrack(nextTrack)));
                return;
            }

            ReleaseStoppedPlaybackResources();
            ClearPlayerUI();
        }

        /// <summary>
        /// Same release order as SafeStopPlayer but with no Stop call, since the player has already
        /// stopped, and with no UI or cover-id changes.
        /// </summary>
        private void ReleaseStoppedPlaybackResources()
        {
            var player = _player;
            var audioFile = _audioFile;

            _player = null;
            _audioFile = null;
            _currentPlaybackDurationSeconds = 0;

            if (player != null)
            {
                player.PlaybackStopped -= OnPlaybackStopped;
                try
                {
                    player.Dispose();
                }
                catch (Exception ex)
                {
                    LogService.Error("ReleaseStoppedPlaybackResources Player Dispose Error", ex);
                }
            }

            if (audioFile != null)
            {
                try
                {
                    audioFile.Dispose();
                }
                catch (Exception ex)
                {
                    LogService.Error("ReleaseStoppedPlaybackResources AudioFile Dispose Error", ex);
                }
            }
        }

        private void OnPlaybackTimerTick(object? sender, EventArgs e)
        {
            // Skipped while dragging, so the timer does not move the thumb under the user's
            // pointer.
            if (_audioFile == null || _isDraggingProgress) return;
            try
            {
                var currentTime = _audioFile.CurrentTime;
                double knownDuration = _currentPlaybackDurationSeconds > 0
                    ? _currentPlaybackDurationSeconds
                    : ProgressSlider.Maximum;

                // Reaching the known duration forces a Stop; the PlaybackStopped that follows sees
                // the end position and may advance.
                if (knownDuration > 0 && currentTime.TotalSeconds >= knownDuration)
                {
                    _player?.Stop();
                    return;
                }

                CurrentTimeText.Text = currentTime.ToString(@"mm\:ss");
                // Marks the slider change as coming from the timer, so ProgressSlider_ValueChanged
                // does not treat it as a seek.
                _isTimerUpdating = true;
                try
                {
                    ProgressSlider.Value = currentTime.TotalSeconds;
                }
                finally
                {
                    _isTimerUpdating = false;
                }
            }
            catch { }
        }

        /// <summary>
        /// The tooltip always follows the value. A seek happens only for user changes outside a
        /// drag, such as clicking on the track.
        /// </summary>
        private void ProgressSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            string timeStr = TimeSpan.FromSeconds(e.NewValue).ToString(@"mm\:ss");
            ProgressSlider.ToolTip = timeStr;

            if (_isTimerUpdating || _isDraggingProgress) return;
            if (_audioFile != null)
            {
                try
                {
                    _audioFile.CurrentTime = TimeSpan.FromSeconds(e.NewValue);
                    CurrentTimeText.Text = timeStr;
                }
                catch (Exception ex)
                {
                    LogService.Warning($"Seek failed: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// While this flag is set, timer ticks and ValueChanged seeks are suppressed until
        /// DragCompleted.
        /// </summary>
        private void ProgressSlider_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
        {
            _isDraggingProgress = true;
        }

        /// <summary>
        /// During a drag only the time label previews the position; the audio is not moved.
        /// </summary>
        private void ProgressSlider_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            if (_audioFile != null)
            {
                var previewTime = TimeSpan.FromSeconds(ProgressSlider.Value);
                CurrentTimeText.Text = previewTime.ToString(@"mm\:ss");
            }
        }

        /// <summary>
        /// The single seek for a drag happens here, to the slider's final value.
        /// </summary>
        private void ProgressSlider_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            _isDraggingProgress = false;
            if (_audioFile != null)
            {
                try
                {
                    _audioFile.CurrentTime = TimeSpan.FromSeconds(ProgressSlider.Value);
                }
                catch (Exception ex)
                {
                    LogService.Warning($"Seek failed: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// With no player it starts the resolved track. A playing player is paused with its row
        /// kept active; a paused or stopped one is resumed.
        /// </summary>
        private void PlayPauseBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_player == null)
            {
                // If playback has not started, start playback from the highlighted
                // track first and fall back to the first library track.
                var track = ResolvePlaybackStartTrack();
                if (track != null) PlayTrack(track);
                return;
            }

            if (_player.PlaybackState == PlaybackState.Playing)
            {
                _player.Pause();
                _playbackTimer?.Stop();

                SetCurrentTrackPlaybackVisualState(isPlaybackActive: true, isPlaying: false);
            }
            else
            {
                _player.Play();
                _playbackTimer?.Start();

                SetCurrentTrackPlaybackVisualState(isPlaybackActive: true, isPlaying: true);
            }
        }

        /// <summary>
        /// Does nothing at the end of the list or when there is no current track.
        /// </summary>
        private void NextBtn_Click(object sender, RoutedEventArgs e)
        {
            var nextTrack = FindAdjacentPlayableTrack(_currentTrack, 1);
            if (nextTrack != null) PlayTrack(nextTrack);
        }

        private void PrevBtn_Click(object sender, RoutedEventArgs e)
        {
            var prevTrack = FindAdjacentPlayableTrack(_currentTrack, -1);
            if (prevTrack != null) PlayTrack(prevTrack);
        }

        private void StopBtn_Click(object sender, RoutedEventArgs e)
        {
            // userInitiated true keeps the current track on the panel instead of clearing it.
            SafeStopPlayer(resetPlaybackUi: true, userInitiated: true);
        }

        private void PlayerVolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_audioFile != null) _audioFile.Volume = (float)e.NewValue;
            // The tooltip is truncated to a whole percent, e.g. 0.999 shows "99%".
            PlayerVolumeSlider.ToolTip = $"{(int)(e.NewValue * 100)}%";
        }
        #endregion

        #region Recording & Misc
        /// <summary>
        /// The flag blocks re-entry from repeated clicks during the await. Exceptions are caught
        /// here because one escaping an async void handler would be rethrown on the dispatcher.
        /// </summary>
        private async void StartButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isRecordingStartInProgress || _recordingService.IsRecording)
                return;

            _isRecordingStartInProgress = true;
            try
            {
                await StartRecordingFromUiAsync();
            }
            catch (Exception ex)
            {
                LogService.Error("[Trial] Recording start failed", ex);
                RestoreFailedRecordingStartUi();
            }
            finally
            {
                _isRecordingStartInProgress = false;
            }
        }

        /// <summary>
        /// Refreshes application sources and stops active playback if the user agrees. Unactivated
        /// use is checked against a count limit, then the service is started after a frame has been
        /// rendered.
        /// </summary>
        private async Task StartRecordingFromUiAsync()
        {
            RefreshApplicationSources();
            ReadApplicationSourceSettings();

            // Only a player in the Playing state prompts; declining cancels the recording start.
            if (_player != null && _player.PlaybackState == PlaybackState.Playing)
            {
                var result = ShowStyledMessage(
                    R("AskStopPlaybackStartRecording"),
                    R("DlgConfirm"),
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);
                if (result == MessageBoxResult.Yes)
                {
                    SafeStopPlayer(resetPlaybackUi: true);
                }
                else
                {
                    return;
                }
            }

            if (!_appSettings.IsActivated)
            {
                int staleTrialRemain;
                // Under the lock the count becomes the larger of recorded and pending uses,
                // clamped to 0..9, and remaining = 9 - count. Example: recorded 4 and pending 6
                // give count 6 and remaining 3.
                lock (_trialUsageLock)
                {
                    _appSettings.TrialLimit = 9;
                    _appSettings.TotalRecordedCount = Math.Clamp(
                        Math.Max(_appSettings.TotalRecordedCount, _appSettings.PendingTrialConsumptions), 0, 9);
                    staleTrialRemain = Math.Max(0, 9 - _appSettings.TotalRecordedCount);
                    _cachedTrialRemaining = staleTrialRemain;
                }

                // The service receives the remaining count before any start is attempted.
                _recordingService.ApplyRecordingEntitlement(false, staleTrialRemain);

                if (staleTrialRemain <= 0)
                {
                    ShowTrialUpsellAndHandle();
                    return;
                }

                // Called without waiting on its result, so the start does not wait for it.
                SyncTrialInBackgroundAsync();
            }

            _animBaseTitle = GetTrackPlaceholderTitle(_recordingService.GetCurrentRecordingSequenceForDisplay());

            ShowRecordingStartingUi();
            // Awaiting an empty operation at Render priority lets WPF draw the "starting" UI
            // before the StartRecording call.
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);

            var startStopwatch = Stopwatch.StartNew();
            // A rejected start puts the start UI back, and the pulse animation is never started.
            if (!_recordingService.StartRecording())
            {
                LogService.Warning(
                    $"[UI] Recording start rejected after {startStopwatch.ElapsedMilliseconds}ms");
                RestoreFailedRecordingStartUi();
                return;
            }

            LogService.Info($"[UI] Recording start accepted after {startStopwatch.ElapsedMilliseconds}ms");

            // The folder permission check runs on the thread pool and never blocks the start; a
            // failure is only logged and exceptions are discarded.
            _ = Task.Run(() =>
            {
                try
                {
                    if (!CheckOutputFolderPermission())
                    {
                        LogService.Warning("[UI] Background output permission check failed. Relying on fallback mechanism.");
                    }
                }
                catch (Exception)
                {
                }
            });

            StartRecordButtonPulseAnimation();
        }
        #endregion
    }
}
