/*
 * Keeps the recording and converting placeholder rows, the status line, the last-track label and
 * the toast up to date, and moves a track's files to the Recycle Bin. Metadata previews arrive on
 * any thread and are sent to the UI thread, where a lazily created router handles them; the router
 * calls back into UpdatePlaceholder, which uses source ranks to decide which fields a preview may
 * overwrite. Status events are sorted by type and text into the persistent status, the saved-track
 * display with its short-lived suffix, a runtime message, or a toast. Toast, status and suffix
 * each have their own DispatcherTimer that is created once and restarted on every new message.
 * Deleting a track moves its main file and a matching WAV file to the Recycle Bin, then climbs up
 * through empty parent folders and stops below the recording root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading; // Added for DispatcherTimer
using Newtonsoft.Json;
using PrivoTra.ViewModels;
using PrivoTra.Core.Data;
using PrivoTra.Core.Services;
using PrivoTra.Services;
using PrivoTra.Core.Models;

namespace PrivoTra
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Re-renders a toast that is already on screen, for example after a language switch, by
        /// resolving the remembered key and arguments again. Toasts shown through ShowToast clear
        /// the key, so they keep their text, and an empty resolved string also leaves the current
        /// text in place.
        /// </summary>
        private void RefreshVisibleToastForCurrentLanguage()
        {
            if (ToastContainer == null || ToastText == null) return;
            if (ToastContainer.Visibility != Visibility.Visible) return;
            if (string.IsNullOrWhiteSpace(_lastToastMessageKey)) return;

            var localized = ResolveLocalizedText(_lastToastMessageKey, _lastToastMessageArgs);
            if (!string.IsNullOrWhiteSpace(localized))
            {
                ToastText.Text = localized;
            }
        }

        private void ClearCorrelationTrackLink(int trackId)
        {
            PreviewRouter.ClearCorrelationTrackLink(trackId);
        }

        private void ClearCorrelationIdTrackLink(int trackId)
        {
            PreviewRouter.ClearCorrelationIdTrackLink(trackId);
        }

        /// <summary>
        /// Ranks a preview's source so UpdatePlaceholder can refuse weaker overwrites. "Manual"
        /// ranks 3, any source containing "Shazam" or "ACR" in any case ranks 2, and "SMTC" ranks
        /// 1. Manual and SMTC must match the whole string ignoring case, so "smtc" ranks 1 but
        /// "SMTC-fallback" ranks 0, as do null, blank and unknown sources.
        /// </summary>
        private static int GetPreviewSourceRank(string? source)
        {
            if (string.IsNullOrWhiteSpace(source))
            {
                return 0;
            }

            if (string.Equals(source, "Manual", StringComparison.OrdinalIgnoreCase))
            {
                return 3;
            }

            if (source.Contains("Shazam", StringComparison.OrdinalIgnoreCase) ||
                source.Contains("ACR", StringComparison.OrdinalIgnoreCase))
            {
                return 2;
            }

            if (string.Equals(source, "SMTC", StringComparison.OrdinalIgnoreCase))
            {
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Treats null or blank, and either bundled placeholder image, as the default cover. The
        /// match is a case-insensitive substring test, so the pack URI that UpdatePlaceholder
        /// writes on an identity change also counts as default.
        /// </summary>
        private static bool IsDefaultCoverUrl(string? url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return true;
            }

            if (url.Contains("Resources/DefaultCover.png", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (url.Contains("/Images/default_cover.jpg", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Detects segment covers whose file name starts with "recording_", for example
        /// "C:\x\recording_12.jpg". If Path.GetFileName throws, the fallback accepts "recording_"
        /// anywhere in the URL, which is a looser test.
        /// </summary>
        private static bool IsSmtcSegmentCoverUrl(string? url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return false;
            }

            try
            {
                var name = Path.GetFileName(url);
                return !string.IsNullOrWhiteSpace(name) &&
                       name.StartsWith("recording_", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return url.Contains("recording_", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// A side counts as changed only when both the current and incoming values are non-blank
        /// and differ after trimming, ignoring case. "Song " against "song" is unchanged, and a
        /// blank value on either side never signals a change.
        /// </summary>
        private static bool PreviewIdentityChanged(string? title, string? artist, ConvertingMetadataEventArgs incoming)
        {
            return (!string.IsNullOrWhiteSpace(title) &&
                    !string.IsNullOrWhiteSpace(incoming.Title) &&
                    !string.Equals(title.Trim(), incoming.Title.Trim(), StringComparison.OrdinalIgnoreCase))
                   ||
                   (!string.IsNullOrWhiteSpace(artist) &&
                    !string.IsNullOrWhiteSpace(incoming.Artist) &&
                    !string.Equals(artist.Trim(), incoming.Artist.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Merges one preview into a placeholder row and returns true if any field changed. Ranks
        /// come from GetPreviewRankState, and frozen flags block every source except Manual. A
        /// blank field on the placeholder is always filled, whatever the rank. On success, the text
        /// and cover ranks are raised so later, weaker previews are refused. For the recording
        /// placeholder, the status stays "Recording" and the last-track label is redrawn.
        /// </summary>
        private bool UpdatePlaceholder(RecordedTrackViewModel placeholder, ConvertingMetadataEventArgs e)
        {
            var changed = false;
            // A row that is both the recording and the converting placeholder is treated as
            // converting, so it receives recognition status codes.
            var isRecordingPlaceholder = ReferenceEquals(placeholder, _recordingPlaceholder) &&
                                         !ReferenceEquals(placeholder, _convertingPlaceholder);
            var incomingRank = GetPreviewSourceRank(e.Source);
            var rankState = GetPreviewRankState(placeholder);
            var currentTextRank = rankState.TextRank;
            var currentCoverRank = rankState.CoverRank;
            var isManual = string.Equals(e.Source, "Manual", StringComparison.OrdinalIgnoreCase);
            // Equal ranks may overwrite each other. Two SMTC previews in a row (1 >= 1) both
            // apply, but an SMTC preview after a recognition result (1 < 2) cannot change text or
            // cover.
            var canApplyText = incomingRank >= currentTextRank;
            var canApplyCover = incomingRank >= currentCoverRank;

            // Frozen text/cover may only be overwritten by a Manual correction.
            if (rankState.FreezeText && !isManual)
            {
                canApplyText = false;
            }

            if (rankState.FreezeCover && !isManual)
            {
                canApplyCover = false;
            }

            // Reset cover to default before applying a stronger identity preview when
            // identity clearly changed, to avoid keeping stale SMTC/previous-track cover.
            if (canApplyText && PreviewIdentityChanged(placeholder.Title, placeholder.Artist, e))
            {
                // After this reset the placeholder cover is the default, so the incoming cover
                // below is accepted even if canApplyCover is false. Setting CoverRank to 0 only
                // affects later comparisons, because canApplyCover was already computed.
                placeholder.CoverArtUrl = "pack://application:,,,/Images/default_cover.jpg";
                placeholder.Album = string.Empty;
                rankState.CoverRank = 0;
                changed = true;
            }

            // The text comparisons are ordinal, so an incoming "hello" replaces "Hello" when text
            // may be applied, and the row counts as changed.
            if (!string.IsNullOrWhiteSpace(e.Title) &&
                (string.IsNullOrWhiteSpace(placeholder.Title) || canApplyText) &&
                !string.Equals(placeholder.Title, e.Title, StringComparison.Ordinal))
            {
                placeholder.Title = e.Title;
                changed = true;
            }

            if (!string.IsNullOrWhiteSpace(e.Artist) &&
                (string.IsNullOrWhiteSpace(placeholder.Artist) || canApplyText) &&
                !string.Equals(placeholder.Artist, e.Artist, StringComparison.Ordinal))
            {
                placeholder.Artist = e.Artist;
                changed = true;
            }

            if (!string.IsNullOrWhiteSpace(e.Album) &&
                (string.IsNullOrWhiteSpace(placeholder.Album) || canApplyText) &&
                !string.Equals(placeholder.Album, e.Album, StringComparison.Ordinal))
            {
                placeholder.Album = e.Album;
                changed = true;
            }

            if (!isManual)
            {
                // Do not replace a good non-default cover with a recording_* segment cover from previews.
                if (IsDefaultCoverUrl(placeholder.CoverArtUrl) == false &&
                    IsSmtcSegmentCoverUrl(placeholder.CoverArtUrl) == false &&
                    IsSmtcSegmentCoverUrl(e.CoverArtUrl))
                {
                    canApplyCover = false;
                }
            }

            // Unlike the text fields, covers are compared ignoring case, so a URL that differs
            // only in letter case is not rewritten.
            if (!string.IsNullOrWhiteSpace(e.CoverArtUrl) &&
                (IsDefaultCoverUrl(placeholder.CoverArtUrl) || canApplyCover) &&
                !string.Equals(placeholder.CoverArtUrl, e.CoverArtUrl, StringComparison.OrdinalIgnoreCase))
            {
                placeholder.CoverArtUrl = e.CoverArtUrl;
                changed = true;
            }

            // Recognition status is copied only onto a converting placeholder; the recording
            // placeholder is forced to "Recording" just below.
            if (!isRecordingPlaceholder &&
                !string.IsNullOrWhiteSpace(e.RecognitionStatus) &&
                !string.Equals(placeholder.RecognitionStatus, e.RecognitionStatus, StringComparison.Ordinal))
            {
                placeholder.RecognitionStatus = e.RecognitionStatus;
                changed = true;
            }

            if (isRecordingPlaceholder)
            {
                // Mid-track metadata refresh must stay in "Recording" phase.
                // Do not borrow recognition status codes while the song is still live.
                if (!string.Equals(placeholder.RecognitionStatus, "Recording", StringComparison.Ordinal))
                {
                    placeholder.RecognitionStatus = "Recording";
                }

                if (!string.IsNullOrWhiteSpace(placeholder.DisplayStatus))
                {
                    placeholder.DisplayStatus = string.Empty;
                }
            }

            if (changed)
            {
                // Preview rank is bumped as soon as any field is accepted for this
                // placeholder (canApply* still uses the pre-update rank in this method).
                // That prevents a later, weaker source from overwriting the accepted fields.
                if (!string.IsNullOrWhiteSpace(e.Title) ||
                    !string.IsNullOrWhiteSpace(e.Artist) ||
                    !string.IsNullOrWhiteSpace(e.Album))
                {
                    if (incomingRank > rankState.TextRank)
                    {
                        rankState.TextRank = incomingRank;
                    }
                }

                // Default cover URLs never raise CoverRank. An SMTC preview carrying only the
                // default image therefore leaves the rank at 0, and any later real cover can still
                // apply.
                if (!string.IsNullOrWhiteSpace(e.CoverArtUrl) && !IsDefaultCoverUrl(e.CoverArtUrl) &&
                    incomingRank > rankState.CoverRank)
                {
                    rankState.CoverRank = incomingRank;
                }
            }

            // Song row is rendered from LastTrackLabel; keep it in sync while recording.
            if (isRecordingPlaceholder)
            {
                UpdateLastTrackLabel();
            }

            return changed;
        }

        private static ConvertingMetadataEventArgs MergePendingRecordingMetadata(
            ConvertingMetadataEventArgs? existing,
            ConvertingMetadataEventArgs incoming,
            string? corr)
        {
            return ConvertingMetadataPreviewRouter.MergePendingRecordingMetadata(existing, incoming, corr);
        }

        private static ConvertingMetadataEventArgs MergePendingConvertingMetadata(
            ConvertingMetadataEventArgs? existing,
            ConvertingMetadataEventArgs incoming,
            string? corr)
        {
            return ConvertingMetadataPreviewRouter.MergePendingConvertingMetadata(existing, incoming, corr);
        }

        private bool TryApplyPendingRecordingPreview()
        {
            // The ??= creates the router the first time it is needed; this wrapper, the converting
            // one and OnConvertingMetadataPreview all share that single instance.
            _ = _convertingMetadataPreviewRouter ??= new ConvertingMetadataPreviewRouter(this);
            return _convertingMetadataPreviewRouter.TryApplyPendingRecordingPreview();
        }

        private bool TryApplyPendingConvertingPreview()
        {
            _ = _convertingMetadataPreviewRouter ??= new ConvertingMetadataPreviewRouter(this);
            return _convertingMetadataPreviewRouter.TryApplyPendingConvertingPreview();
        }

        private void OnConvertingMetadataPreview(object? sender, ConvertingMetadataEventArgs e)
        {
            // The settings check runs on the calling thread before marshalling, so disabled
            // recognition drops previews without touching the UI thread. Exceptions from the
            // router are logged as warnings and not rethrown.
            if (_appSettings.DisableAutomaticSongRecognition)
            {
                return;
            }

            RunOnUiThread(() =>
            {
                try
                {
                    _ = _convertingMetadataPreviewRouter ??= new ConvertingMetadataPreviewRouter(this);
                    _convertingMetadataPreviewRouter.Handle(e);
                }
                catch (Exception ex)
                {
                    LogService.Warning($"[UI] OnConvertingMetadataPreview failed: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Remembers which track is being re-identified by hand, together with the start time for
        /// the two-minute window. An id of zero or less is ignored and leaves any earlier pending
        /// id in place.
        /// </summary>
        private void MarkManualReIdentifyInProgress(int trackId)
        {
            if (trackId <= 0) return;
            _pendingManualReIdentifyTrackId = trackId;
            _pendingManualReIdentifyUtc = DateTime.UtcNow;
        }

        private bool TryGetPendingManualReIdentify(out int trackId)
        {
            // Returns the pending id while it is younger than two minutes. Expiry is checked only
            // here, when the value is read: a mark set at 10:00:00 and read at 10:02:01 is cleared
            // and reported as none.
            trackId = 0;
            if (!_pendingManualReIdentifyTrackId.HasValue)
            {
                return false;
            }

            // Safety window: avoid permanently sticking in manual mode if refresh signal is missed.
            if (DateTime.UtcNow - _pendingManualReIdentifyUtc > TimeSpan.FromMinutes(2))
            {
                // Clearing here means IsManualReIdentifyInProgress and OnLibraryShouldRefresh also
                // see no pending track from now on.
                _pendingManualReIdentifyTrackId = null;
                return false;
            }

            trackId = _pendingManualReIdentifyTrackId.Value;
            return trackId > 0;
        }

        private void ClearPendingManualReIdentify()
        {
            _pendingManualReIdentifyTrackId = null;
        }

        private bool IsManualReIdentifyInProgress(int trackId)
        {
            return TryGetPendingManualReIdentify(out var pendingTrackId) && pendingTrackId == trackId;
        }

        private async void OnLibraryShouldRefresh(object? sender, EventArgs? e)
        {
            LogService.Info("[UI] OnLibraryShouldRefresh called, loading library...");
            // All three branches force a reload; only the reason differs. It is
            // RecordingServiceRefresh while a manual re-identify is pending or while either
            // placeholder exists, and Silence otherwise.
            if (TryGetPendingManualReIdentify(out _))
            {
                await RequestLibraryRefreshAsync(LibraryRefreshReason.RecordingServiceRefresh, forceReload: true);
            }
            else
            {
                // With no recording/converting placeholder active, refresh as Silence.
                // Otherwise keep the RecordingServiceRefresh path so the
                // freshly-recognised row appears in the list.
                if (_recordingPlaceholder == null && _convertingPlaceholder == null)
                {
                    await RequestLibraryRefreshAsync(LibraryRefreshReason.Silence, forceReload: true);
                }
                else
                {
                    await RequestLibraryRefreshAsync(LibraryRefreshReason.RecordingServiceRefresh, forceReload: true);
                }
            }
            
            // Runs after the awaited refresh has finished, so the activation UI and the status
            // label reflect the reloaded library.
            RunOnUiThread(() =>
            {
                UpdateActivationUI();
                if (StatusLabel != null)
                {
                    // Recording may still be active after finalisation.
                    RestoreStatusLabelAfterTemporaryMessage();
                }
            });
            LogService.Info("[UI] Library loaded and UI updated");
        }

        private void OnTrackCoverUpdated(object? sender, TrackCoverUpdatedEventArgs e)
        {
            LogService.Info($"[UI] OnTrackCoverUpdated called for Track {e.TrackId}, cover: {e.CoverPath}");
            RunOnUiThread(() =>
            {
                try
                {
                    // The lookup is by id in the current UI collection; ids that are not loaded
                    // are logged and skipped, and no row is created.
                    var track = _uiTracks.FirstOrDefault(t => t.Id == e.TrackId);
                    if (track != null)
                    {
                        track.CoverArtUrl = e.CoverPath;
                        LogService.Info($"[UI] Track {e.TrackId} cover updated in UI collection");

                        // When the suffix is set, the five-second suffix timer is started so
                        // "cover updated" disappears and the plain saved-track line returns.
                        if (!ShouldShowCurrentRecordingSongInfo() && !string.IsNullOrEmpty(_lastSavedTrackDisplay))
                        {
                            // Only update suffix if we are NOT showing current recording info.
                            // If we are showing current recording info, the background cover update 
                            // is invisible to the user anyway, so updating the 'Last Track' status would be misleading.
                            // Also, strictly replaces 'Downloading cover...' with 'Cover updated'
                            SetLastSavedTrackSuffixByKey("SuffixCoverUpdated");
                            StartLastTrackSuffixClearTimer();
                        }
                    }
                    else
                    {
                        LogService.Info($"[UI] Track {e.TrackId} not found in current UI collection, skipping update");
                    }
                }
                catch (Exception ex)
                {
                    LogService.Error($"[UI] Failed to update cover for Track {e.TrackId}", ex);
                }
            });
        }

        /// <summary>
        /// The order of checks decides where a message goes: source-unavailable notice, persistent
        /// status, saved file, identifying text, cover download text, and finally the generic
        /// runtime message. Each branch that matches returns early, so a message is handled by only
        /// one of these paths.
        /// </summary>
        private void OnStatusMessageChanged(object? sender, StatusMessageEventArgs e)
        {
            RunOnUiThread(() =>
            {
                var message = e.Message ?? "";

                // This type only shows the notice; the message text is not used.
                if (e.Type == StatusMessageType.ApplicationSourceUnavailable)
                {
                    SetApplicationSourceNoticeVisible(true);
                    return;
                }

                if (e.Type == StatusMessageType.Persistent)
                {
                    // Persistent messages that map to a known key are stored by key so they can be
                    // re-localized; anything else is shown as raw text.
                    if (TryResolvePersistentStatusKey(message, out var persistentKey))
                    {
                        SetPersistentStatusByKey(persistentKey);
                        return;
                    }

                    // Dynamic persistent text (for example window info with dynamic content).
                    // Keep it raw instead of forcing initialization-only i18n keys.
                    SetPersistentStatusRaw(message);
                    return;
                }

                // Check if this is a "saved" message - should show in tooltip as last saved file
                if (message.StartsWith("SAVED", StringComparison.OrdinalIgnoreCase) || message.StartsWith("✓ Saved", StringComparison.Ordinal))
                {
                    if (ShouldShowCurrentRecordingSongInfo())
                    {
                        UpdateLastTrackLabel();
                        return;
                    }
                    // Extract filename after colon
                    var colonIndex = message.IndexOf(':');
                    // Takes the text after the first colon. "Saved: Artist - Song.mp3" gives
                    // "Artist - Song.mp3". If there is no colon, the colon is at index 0, or it is
                    // the last character, the whole message is kept.
                    var savedFileName = colonIndex > 0 && colonIndex < message.Length - 1 
                        ? message.Substring(colonIndex + 1).Trim() 
                        : message;
                    SetLastSavedTrackDisplay(savedFileName);
                    
                    // Don't set StatusLabel for saved messages - don't show them to user
                    // The saved info shows in tooltip only
                    return;
                }
                
                // IMPORTANT: Check if this is "Identifying Song..." or "Identifying Artist..." message - it belongs to last saved track log
                var identifyingSong = R("MsgIdentifyingS");
                // These are exact comparisons with the current localized texts, so a message with
                // extra text or in another language falls through to the generic path.
                var identifyingArtist = R("MsgIdentifyingA");
                // During active recording these must stay on LastTrackLabel, not append to the saved track-name text.
                if (ShouldShowCurrentRecordingSongInfo())
                {
                    if (message == identifyingSong || message == identifyingArtist)
                    {
                        UpdateLastTrackLabel();
                        return;
                    }
                }
                else if (!string.IsNullOrEmpty(_lastSavedTrackDisplay))
                {
                    if (message == identifyingSong || message == identifyingArtist)
                    {
                        SetLastSavedTrackSuffixByKey("SuffixTrackIdentifying");
                        StartLastTrackSuffixClearTimer();
                        return;
                    }
                }
                
                // Check if this is "Downloading cover..." message - it belongs to last saved track log ONLY IF not recording
                var downloadingCover = R("MsgDownloadingCover");
                // While the current recording song is shown, this message is dropped entirely
                // rather than reaching the generic path below.
                if (message == downloadingCover)
                {
                    if (!ShouldShowCurrentRecordingSongInfo() && !string.IsNullOrEmpty(_lastSavedTrackDisplay))
                    {
                        SetLastSavedTrackSuffixByKey("SuffixCoverDownloading");
                        StartLastTrackSuffixClearTimer();
                    }
                    // If recording, we ignore this status update entirely for LastTrackLabel.
                    return;
                }

                // Any message not matched above becomes the raw last-track message. It is cleared
                // after five seconds, unless it is an error.
                SetLastTrackMessageRaw(message);
                
                // Show critical errors as a toast immediately
                if (e.Type == StatusMessageType.Error)
                {
                    // Error messages use ShowToast and so carry no localization key; a later
                    // language switch will not re-render them.
                    ShowToast(message, e.Type);
                }

                // Clear suffix on error
                if (e.Type == StatusMessageType.Error)
                {
                    ClearLastSavedTrackSuffix();
                }
                else 
                {
                   // Timer to revert to saved track
                   var savedTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
                   // Each non-error message creates its own one-shot timer, which stops itself on
                   // its first tick before clearing the runtime message.
                   savedTimer.Tick += (s, args) => 
                   {
                       savedTimer.Stop();
                       ClearLastTrackRuntimeMessage();
                   };
                   savedTimer.Start();
                }
            });
        }

        private void ShowToast(string message, StatusMessageType type)
        {
            // Generic toast text without a localization key. Drop the
            // remembered key first so a subsequent language switch cannot replay
            // an unrelated key against this fallback text.
            _lastToastMessageKey = null;
            _lastToastMessageArgs = Array.Empty<object>();
            ShowToastCore(message, type);
        }

        /// <summary>
        /// When no key is given, this falls back to the plain toast. Otherwise it stores the key
        /// and arguments, with null arguments becoming an empty array, so
        /// RefreshVisibleToastForCurrentLanguage can resolve them again later.
        /// </summary>
        private void ShowKeyedToast(string? messageKey, object[]? messageArgs, string fallbackMessage, StatusMessageType type)
        {
            if (string.IsNullOrWhiteSpace(messageKey))
            {
                ShowToast(fallbackMessage, type);
                return;
            }

            var args = messageArgs ?? Array.Empty<object>();
            var resolved = ResolveLocalizedText(messageKey, args, fallbackMessage);

            _lastToastMessageKey = messageKey;
            _lastToastMessageArgs = args;
            ShowToastCore(resolved, type);
        }

        /// <summary>
        /// Shows the toast with a fade and a slide up of 8 pixels over 180 ms. The accent is the
        /// ErrorBrush resource for errors and AccentBrush otherwise, falling back to fixed colours
        /// if a resource is missing. A blank message, or a missing template element, returns
        /// without changing the current toast.
        /// </summary>
        private void ShowToastCore(string message, StatusMessageType type)
        {
            if (ToastContainer == null || ToastText == null || ToastAccent == null || ToastTranslate == null)
                return;

            if (string.IsNullOrWhiteSpace(message))
                return;

            var accentBrush = type == StatusMessageType.Error
                ? (TryFindResource("ErrorBrush") as Brush ?? Brushes.IndianRed)
                : (TryFindResource("AccentBrush") as Brush ?? Brushes.DodgerBlue);
            ToastAccent.Background = accentBrush;

            ToastText.Text = message;
            // In WPF a running animation overrides local values, so both animations are removed
            // before Opacity and Y are set to their start values.
            ToastContainer.BeginAnimation(UIElement.OpacityProperty, null);
            ToastTranslate.BeginAnimation(TranslateTransform.YProperty, null);
            ToastContainer.Opacity = 0;
            ToastTranslate.Y = 8;
            ToastContainer.Visibility = Visibility.Visible;

            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            var opacityUp = new DoubleAnimation(0.0, 1.0, TimeSpan.FromMilliseconds(180)) { EasingFunction = ease };
            var slideUp = new DoubleAnimation(8.0, 0.0, TimeSpan.FromMilliseconds(180)) { EasingFunction = ease };
            ToastContainer.BeginAnimation(UIElement.OpacityProperty, opacityUp);
            ToastTranslate.BeginAnimation(TranslateTransform.YProperty, slideUp);

            // One hide timer is shared by all toasts; stopping and restarting it means a new toast
            // restarts the countdown: 6 seconds for errors, 3 seconds otherwise.
            if (_toastHideTimer == null)
            {
                _toastHideTimer = new DispatcherTimer();
                _toastHideTimer.Tick += (s, args) =>
                {
                    _toastHideTimer.Stop();
                    HideToast();
                };
            }
            _toastHideTimer.Stop();
            _toastHideTimer.Interval = type == StatusMessageType.Error
                ? TimeSpan.FromSeconds(6)
                : TimeSpan.FromSeconds(3);
            _toastHideTimer.Start();
        }

        /// <summary>
        /// Fades the toast out over 160 ms while sliding it back down 8 pixels. The Completed
        /// handler hides the container and resets Y to 0. Hidden keeps the toast's layout space,
        /// unlike Collapsed.
        /// </summary>
        private void HideToast()
        {
            if (ToastContainer == null || ToastTranslate == null)
                return;
            if (ToastContainer.Visibility != Visibility.Visible)
                return;

            ToastContainer.BeginAnimation(UIElement.OpacityProperty, null);
            ToastTranslate.BeginAnimation(TranslateTransform.YProperty, null);

            var ease = new CubicEase { EasingMode = EasingMode.EaseIn };
            var opacityDown = new DoubleAnimation(ToastContainer.Opacity, 0.0, TimeSpan.FromMilliseconds(160)) { EasingFunction = ease };
            var slideDown = new DoubleAnimation(ToastTranslate.Y, 8.0, TimeSpan.FromMilliseconds(160)) { EasingFunction = ease };
            opacityDown.Completed += (s, e) =>
            {
                ToastContainer.Visibility = Visibility.Hidden;
                ToastTranslate.Y = 0;
            };
            ToastContainer.BeginAnimation(UIElement.OpacityProperty, opacityDown);
            ToastTranslate.BeginAnimation(TranslateTransform.YProperty, slideDown);
        }

        /// <summary>
        /// Any pending clear is stopped first, so a persistent message cancels an earlier temporary
        /// message's countdown. Errors stay for 10 seconds and other messages for 3 seconds before
        /// the status label is restored.
        /// </summary>
        private void StartStatusClearTimer(StatusMessageType type)
        {
            _statusClearTimer?.Stop();
            if (type == StatusMessageType.Persistent)
            {
                return;
            }

            if (_statusClearTimer == null)
            {
                _statusClearTimer = new DispatcherTimer();
                _statusClearTimer.Tick += (s, args) =>
                {
                    _statusClearTimer.Stop();
                    RestoreStatusLabelAfterTemporaryMessage();
                };
            }

            _statusClearTimer.Interval = type == StatusMessageType.Error
                ? TimeSpan.FromSeconds(10)
                : TimeSpan.FromSeconds(3);
            _statusClearTimer.Start();
        }

        // Update song counters from the recording session ledger
        private void UpdateSongCounters()
        {
            if (SessionAndTotalLabel == null) return;

            var songCount = _recordingSessionLedger.Count;
            var totalDuration = _recordingSessionLedger.TotalDuration;
            // Hours come from TotalHours so durations past a day keep counting: 26 h 5 min 3 s
            // shows as "26:05:03", not "02:05:03".
            var durationText = $"{(int)totalDuration.TotalHours:D2}:{totalDuration.Minutes:D2}:{totalDuration.Seconds:D2}";
            var sizeText = UpdateChecker.FormatFileSize(_recordingSessionLedger.TotalSizeBytes);
            SessionAndTotalLabel.Text = RF("FormatSongsSessionAndTotal", songCount, durationText, sizeText);
        }

        /// <summary>
        /// F5 / manual library reload drops rows from the in-memory <see cref="_uiTracks"/> list.
        /// Remove matching track ids from <see cref="_recordingSessionLedger"/> so the session counters stay in sync.
        /// </summary>
        private void AdjustSessionCountersAfterLibraryRemoval(IEnumerable<int> removedTrackIds)
        {
            // Remove returns how many ledger entries it dropped. With zero, the counters and log
            // are left alone, for example when the removed rows were not part of this session.
            var removed = _recordingSessionLedger.Remove(removedTrackIds);
            if (removed == 0)
                return;

            UpdateSongCounters();
            LogService.Info($"[UI] Recording session ledger reconciled after library removal: removed={removed}, current={_recordingSessionLedger.Count}");
        }

        /// <summary>
        /// Chooses the label text by priority: current recording info, then a keyed runtime
        /// message, then a raw runtime message, then the empty saved-track text, and last the saved
        /// track with its suffix. A suffix key, when present, is preferred over the raw suffix
        /// text.
        /// </summary>
        private void UpdateLastTrackLabel()
        {
            if (LastTrackLabel == null) return;

            if (ShouldShowCurrentRecordingSongInfo())
            {
                // Show current recording info
                LastTrackLabel.Text = ResolveCurrentRecordingSongInfoLine();
            }
            else if (!string.IsNullOrWhiteSpace(_currentLastTrackMessageKey))
            {
                LastTrackLabel.Text = ResolveLocalizedText(_currentLastTrackMessageKey, _currentLastTrackMessageArgs);
            }
            else if (!string.IsNullOrWhiteSpace(_currentLastTrackMessageRaw))
            {
                LastTrackLabel.Text = _currentLastTrackMessageRaw;
            }
            else if (string.IsNullOrEmpty(_lastSavedTrackDisplay))
            {
                LastTrackLabel.Text = R("FormatLastSavedTrackEmpty");
            }
            else
            {
                var mainText = RF("FormatLastSavedTrack", _lastSavedTrackDisplay);
                // Resolving the suffix from its key here, rather than storing translated text,
                // lets a language switch re-render the suffix on the next update.
                var localizedSuffix = string.IsNullOrWhiteSpace(_lastSavedTrackStatusSuffixKey)
                    ? _lastSavedTrackStatusSuffix ?? string.Empty
                    : ResolveLocalizedText(_lastSavedTrackStatusSuffixKey);
                LastTrackLabel.Text = mainText + localizedSuffix;
            }
        }

        // Timer to clear suffix after 5 seconds
        private void StartLastTrackSuffixClearTimer()
        {
             // Shared timer: each call restarts the five-second countdown, and the tick clears the
             // suffix and redraws the label once.
             _lastTrackSuffixClearTimer?.Stop();
             if (_lastTrackSuffixClearTimer == null)
             {
                 _lastTrackSuffixClearTimer = new DispatcherTimer();
                 _lastTrackSuffixClearTimer.Tick += (s, args) =>
                 {
                     _lastTrackSuffixClearTimer.Stop();
                     ClearLastSavedTrackSuffix();
                     
                     if (!string.IsNullOrEmpty(_lastSavedTrackDisplay))
                     {
                         UpdateLastTrackLabel();
                     }
                     else
                     {
                         UpdateLastTrackLabel();
                     }
                 };
             }
             _lastTrackSuffixClearTimer.Interval = TimeSpan.FromSeconds(5);
             _lastTrackSuffixClearTimer.Start();
        }

        // ==================== Delete Operations ====================

        /// <summary>
        /// Moves the track's main file and its WAV file to the Recycle Bin (Windows recycle).
        /// Best-effort: if one path is missing, the other is still attempted.
        /// </summary>
        private void MovePhysicalFilesToRecycleBin(RecordedTrack track)
        {
            // A track with no file path is skipped. Errors during the moves or the cleanup are
            // logged here and not rethrown, so one failure does not stop the caller.
            if (string.IsNullOrEmpty(track.FilePath)) return;
            
            try
            {
                var directory = Path.GetDirectoryName(track.FilePath)!;
                var filenameWithoutExt = Path.GetFileNameWithoutExtension(track.FilePath);
                
                // Move main file in its current location to the Recycle Bin
                if (File.Exists(track.FilePath))
                {
                    MoveFileToRecycleBin(track.FilePath, "main file");
                }
                
                // Also move WAV file if it exists in the same directory
                var wavPath = Path.Combine(directory, filenameWithoutExt + ".wav");
                // For "D:\Rec\Artist\Song.mp3" the WAV is looked for as "D:\Rec\Artist\Song.wav"
                // first. Only if that is absent is "D:\Rec\Artist\WAV\Song.wav" checked.
                if (File.Exists(wavPath))
                {
                    MoveFileToRecycleBin(wavPath, "WAV file (same dir)");
                }
                else
                {
                    // Check in WAV subdirectory
                    var wavSubDir = Path.Combine(directory, "WAV");
                    if (Directory.Exists(wavSubDir))
                    {
                        var subDirWavPath = Path.Combine(wavSubDir, filenameWithoutExt + ".wav");
                        if (File.Exists(subDirWavPath))
                        {
                            MoveFileToRecycleBin(subDirWavPath, "WAV file (WAV subdir)");
                        }
                    }
                }
                
                // Remove empty containing folders, but never the configured recording root.
                CleanupEmptyFolders(directory);
            }
            catch (Exception ex)
            {
                LogService.Error($"[Delete] Error moving files to Recycle Bin for track {track.Id}", ex);
            }
        }

        /// <summary>
        /// Moves parent directories to the Recycle Bin when each directory is empty.
        /// The configured recording root is intentionally never touched.
        /// </summary>
        private void CleanupEmptyFolders(string directory)
        {
            try
            {
                if (string.IsNullOrEmpty(directory)) return;

                // Without a configured output path, the root falls back to a fixed folder under
                // the user's Music folder, so the boundary still exists.
                var recordingRoot = _appSettings.OutputPath;
                if (string.IsNullOrEmpty(recordingRoot))
                {
                    // Keep the same fallback behavior as recording/dedup path calculation.
                    recordingRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), "Cinch Recordings");
                }

                // Both paths are made absolute and lose their trailing backslash, so "D:\Rec\" and
                // "D:\Rec" compare as equal in the loop below.
                recordingRoot = Path.GetFullPath(recordingRoot).TrimEnd('\\');
                var currentDirectory = Path.GetFullPath(directory).TrimEnd('\\');

                // Climbs one level per pass while the folder exists and is empty, and stops at the
                // recording root, at a missing folder, or at the first folder that still has
                // entries. Deleting "D:\Rec\A\B" when B and A become empty removes B, then A, and
                // stops at D:\Rec.
                while (!string.IsNullOrEmpty(currentDirectory)
                    && !currentDirectory.Equals(recordingRoot, StringComparison.OrdinalIgnoreCase))
                {
                    if (!Directory.Exists(currentDirectory)) break;
                    if (Directory.EnumerateFileSystemEntries(currentDirectory).Any()) break;

                    MoveDirectoryToRecycleBin(currentDirectory, "empty folder");

                    // Go to parent while respecting root boundary.
                    currentDirectory = Path.GetDirectoryName(currentDirectory) ?? "";
                }
            }
            catch (Exception ex)
            {
                LogService.Warning($"[Cleanup] Failed to cleanup empty folders: {ex.Message}");
            }
        }

        /// <summary>
        /// Generates filename from metadata using configurable FilenamePattern.
        /// Supported variables: %Artist%, %Title%, %Album%, %Year%, %Genre%, %Track%, %Disc%, %RecordingNumber%, %Date%, %Time%, %DateTime%
        /// </summary>
        private string GenerateFilenameFromMetadata(RecordedTrack track)
        {
            // Sanitize filename
            var artist = SanitizeFilename(track.Artist ?? _appSettings.PlaceholderUnknownArtist);
            // Each field is sanitized on its own before substitution; missing artist and title use
            // the placeholder texts from settings, while the other fields become empty.
            var title = SanitizeFilename(track.Title ?? _appSettings.PlaceholderUnknownTitle);
            var album = SanitizeFilename(track.Album ?? "");
            var year = SanitizeFilename(track.Year ?? "");
            var genre = SanitizeFilename(track.Genre ?? "");
            var usesUnidentifiedPattern = ShouldUseUnidentifiedFilenamePattern(track.Artist, track.Title);
            // The track number comes from TrackNumber, or, for unidentified recordings only, from
            // a number parsed from the generated title. It is padded to two digits, so 7 becomes
            // "07"; if there is none, the result is empty.
            var trackNum = (track.TrackNumber ?? (usesUnidentifiedPattern
                ? GeneratedTrackTitle.TryParseNumber(track.Title)
                : null))
                ?.ToString("D2") ?? "";
            var discNum = track.DiscNumber?.ToString() ?? "";
            var timestamp = ResolveTrackTimestamp(track);
            // Invariant culture keeps these digits and separators fixed whatever the user's
            // regional settings are.
            var recordDate = timestamp.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
            var recordTime = timestamp.ToString("HHmmss", System.Globalization.CultureInfo.InvariantCulture);
            var recordDateTime = timestamp.ToString("yyyyMMdd.HHmmss", System.Globalization.CultureInfo.InvariantCulture);
            
            // Get pattern from settings, use default if empty
            var pattern = usesUnidentifiedPattern
                ? _appSettings.UnidentifiedFilenamePattern
                : _appSettings.FilenamePattern;
            // A blank pattern in settings falls back to a built-in default:
            // "Recording%RecordingNumber%" for unidentified tracks and "%Artist% - %Title%"
            // otherwise.
            if (string.IsNullOrWhiteSpace(pattern))
            {
                pattern = usesUnidentifiedPattern ? "Recording%RecordingNumber%" : "%Artist% - %Title%";
            }
            
            // Replace variables
            var fileName = pattern
                .Replace("%Artist%", artist)
                .Replace("%Title%", title)
                .Replace("%Album%", album)
                .Replace("%Year%", year)
                .Replace("%Genre%", genre)
                .Replace("%Track%", trackNum)
                .Replace("%RecordingNumber%", track.RecordingSequence?.ToString("D2") ?? "")
                .Replace("%Disc%", discNum)
                .Replace("%Date%", recordDate)
                .Replace("%Time%", recordTime)
                .Replace("%DateTime%", recordDateTime);
            
            // Clean up empty parts: remove multiple spaces and orphan separators
            while (fileName.Contains("  "))
                fileName = fileName.Replace("  ", " ");
            // Empty fields leave stray separators that these loops collapse. "%Artist% - %Album% -
            // %Title%" with no album gives "A -  - T", then "A - - T", then "A - T".
            while (fileName.Contains(" - - "))
                fileName = fileName.Replace(" - - ", " - ");
            while (fileName.Contains("- -"))
                fileName = fileName.Replace("- -", "-");
            
            // Trim orphan separators at start/end
            fileName = fileName.Trim().TrimStart('-').TrimEnd('-').Trim();
            
            // Remove leading/trailing " - " if exists
            fileName = fileName.Trim();
            if (fileName.StartsWith("- "))
                fileName = fileName.Substring(2);
            if (fileName.EndsWith(" -"))
                fileName = fileName.Substring(0, fileName.Length - 2);
            
            fileName = fileName.Trim();
            
            // Sanitize entire filename
            fileName = SanitizeFilename(fileName);
            
            // If filename is now empty (no artist and no title), use placeholder
            if (string.IsNullOrWhiteSpace(fileName))
            {
                // When everything collapses to nothing, the name falls back to the sanitized
                // artist and title joined by " - ", which uses the placeholder texts if those were
                // missing.
                fileName = artist + " - " + title;
            }

            return fileName;
        }

        /// <summary>
        /// Decides between the identified and unidentified patterns, passing the configured
        /// unknown-title placeholder so titles that equal it can be recognised.
        /// </summary>
        private bool ShouldUseUnidentifiedFilenamePattern(string? artist, string? title)
        {
            return FilenamePatternRules.ShouldUseUnidentifiedPattern(
                artist,
                title,
                _appSettings.PlaceholderUnknownTitle);
        }

        /// <summary>
        /// Sends the file to the Recycle Bin and shows only error dialogs. A file or folder that is
        /// already gone is logged as info; other exceptions reach the caller, which logs them.
        /// </summary>
        private static void MoveFileToRecycleBin(string path, string label)
        {
            try
            {
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(
                    path,
                    Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                    Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                LogService.Info($"[Delete] Moved {label} to Recycle Bin: {path}");
            }
            catch (FileNotFoundException)
            {
                LogService.Info($"[Delete] {label} already absent: {path}");
            }
            catch (DirectoryNotFoundException)
            {
                LogService.Info($"[Delete] {label} already absent: {path}");
            }
        }

        /// <summary>
        /// Same pattern as MoveFileToRecycleBin, but only a missing folder is handled here; other
        /// errors reach CleanupEmptyFolders, which logs them and ends the climb.
        /// </summary>
        private static void MoveDirectoryToRecycleBin(string path, string label)
        {
            try
            {
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(
                    path,
                    Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                    Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                LogService.Info($"[Cleanup] Moved {label} to Recycle Bin: {path}");
            }
            catch (DirectoryNotFoundException)
            {
                LogService.Info($"[Cleanup] {label} already absent: {path}");
            }
        }

        /// <summary>
        /// Uses the segment start converted to local time when it is known. Otherwise it uses
        /// DateAdded, unless that still has its default value, in which case the current local time
        /// is used, so that track's name depends on when it is generated.
        /// </summary>
        private static DateTime ResolveTrackTimestamp(RecordedTrack track)
        {
            if (track.SegmentStartUtc.HasValue)
            {
                return track.SegmentStartUtc.Value.ToLocalTime();
            }

            return track.DateAdded == default
                ? DateTime.Now
                : track.DateAdded;
        }
    }
}
