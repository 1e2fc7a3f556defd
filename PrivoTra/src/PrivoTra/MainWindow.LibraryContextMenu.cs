/*
 * Runs the library grid's context-menu and toolbar actions on recorded tracks: cleaning the
 * library, removing or deleting tracks, opening the file's folder, refreshing song info, cover art
 * and lyrics, making a ringtone and editing metadata. Removal and deletion hold
 * LibraryMutationCoordinator.Gate around database work done on a worker thread. Only after the
 * gate is released do they reconcile recording sequences, adjust session counters and drop rows
 * from the in-memory list, in that order. Per-track actions stop first when
 * TryBlockContextActionIfTrackNotReady reports the track isn't ready. Progress is shown through
 * RecognitionStatus and DisplayStatus strings, the last-track message and toasts.
 */
using Microsoft.Win32;
using PrivoTra.Core.Data;
using PrivoTra.Core.Models;
using PrivoTra.ViewModels;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Collections.Concurrent;
using PrivoTra.Core;
using PrivoTra.Services;

namespace PrivoTra
{
    public partial class MainWindow
    {
        private async void CleanShortAudioButton_Click(object sender, RoutedEventArgs e)
        {
            // The dialog starts from the configured short-track threshold; closing it without
            // confirming leaves the library untouched.
            var dialog = new CleanLibraryDialog(_appSettings.DiscardShortSeconds)
            {
                Owner = this
            };
            if (dialog.ShowDialog() != true) return;
            // Only these two actions are handled; any other SelectedAction value falls through the
            // switch and does nothing.
            switch (dialog.SelectedAction)
            {
                case CleanLibraryDialog.CleanAction.CleanShort:
                    string shortConfirmMsg = RF("DialogCleanConfirm", dialog.ThresholdSeconds);
                    // The test is strictly less than the threshold: with 30 seconds, a 29.9 s
                    // track is cleaned and a 30.0 s track is kept.
                    await PerformLibraryCleanAsync(
                        t => t.DurationSeconds < dialog.ThresholdSeconds,
                        shortConfirmMsg,
                        CleanMode.ShortAudio);
                    break;
                case CleanLibraryDialog.CleanAction.ClearAll:
                    // The predicate matches every track, so this removes the whole library in
                    // AllTracks mode.
                    await PerformLibraryCleanAsync(
                        _ => true,
                        R("MsgClearAllConfirm"),
                        CleanMode.AllTracks);
                    break;
            }
        }

        private void LibraryGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Only respond to left-button double-clicks; right-click should open the context menu.
            if (e.ChangedButton != MouseButton.Left) return;

            // A double-click with no single track selected does nothing.
            if (LibraryGrid.SelectedItem is RecordedTrackViewModel track)
            {
                PlayTrack(track);
            }
        }

        private async void RemoveFromListMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // The selection is copied into a list so that later changes to the grid during the
            // awaits don't alter which tracks are processed.
            var selectedItems = LibraryGrid.SelectedItems.Cast<RecordedTrackViewModel>().ToList();
            if (selectedItems.Count == 0) return;
            if (TryBlockContextActionIfTracksNotReady(selectedItems)) return;

            string qMsg = selectedItems.Count == 1
                ? R("AskRemoveFromListOne")
                : RF("AskRemoveFromListMany", selectedItems.Count);

            if (ShowStyledMessage(qMsg, R("DlgConfirm"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                try
                {
                    // Recording sequences are captured before the rows are deleted, because they
                    // are needed afterwards for reconciliation.
                    var removedRecordingSequences = selectedItems.Select(track => track.RecordingSequence).ToList();

                    // The gate serialises this with other library mutations, and the finally block
                    // releases it even when the database delete throws.
                    await LibraryMutationCoordinator.Gate.WaitAsync();
                    try
                    {
                        // The delete runs on the thread pool with its own short-lived context,
                        // which keeps the UI thread free.
                        await Task.Run(() =>
                        {
                            using var db = new MusicDbContext();
                            DeleteTracksByIds(db, selectedItems.Select(track => track.Id));
                        });

                        // This loop runs after the await, back on the UI thread, so stopping the
                        // player and clearing its UI are done there; only the track now playing
                        // causes a stop.
                        foreach (var track in selectedItems)
                        {
                            if (_currentTrack != null && _currentTrack.Id == track.Id)
                            {
                                SafeStopPlayer(true, false);
                                ClearPlayerUI();
                            }

                            // Only database rows are removed here; the audio file on disk is left
                            // in place, as the log line states.
                            LogService.Info($"[RemoveFromList] Track {track.Id} removed from library (file preserved): {System.IO.Path.GetFileName(track.FilePath)}");
                        }
                    }
                    finally
                    {
                        LibraryMutationCoordinator.Gate.Release();
                    }

                    // Runs after the gate is released; if the database delete threw, control skips
                    // to the catch and neither this nor the list update below happens.
                    _recordingService.ReconcileRecordingSequencesAfterLibraryRemoval(removedRecordingSequences);

                    // Adjust counters before reloading so queries reflect the correct state.
                    AdjustSessionCountersAfterLibraryRemoval(selectedItems.Select(track => track.Id));
                    RemoveTracksFromCurrentLibrary(selectedItems.Select(t => t.Id).ToList());
                }
                catch (Exception ex)
                {
                    // Any failure is logged and reported with the exception text; the grid keeps
                    // its rows because the UI removal was skipped.
                    LogService.Error("[RemoveFromList] Failed to remove tracks from database", ex);
                    ShowStyledMessage(RF("ErrDeleteTracksFmt", ex.Message), R("DlgError"), MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private async void DeleteMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Unlike removal, deletion refuses to start while another library operation is flagged
            // as running.
            if (_libraryOperationInProgress) return;

            var selectedItems = LibraryGrid.SelectedItems.Cast<RecordedTrackViewModel>().ToList();
            if (selectedItems.Count == 0) return;
            if (TryBlockContextActionIfTracksNotReady(selectedItems)) return;

            string qMsg = selectedItems.Count == 1
                ? RF("AskDeleteOneFmt", selectedItems[0].Title)
                : RF("AskDeleteManyFmt", selectedItems.Count);

            if (ShowStyledMessage(qMsg, R("DlgConfirmDelete"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                try
                {
                    // The models are captured up front so that the worker thread uses a fixed list
                    // rather than view-model objects bound to the grid.
                    var tracksToDeleteFiles = selectedItems.Select(t => t.Model).ToList();
                    var removedRecordingSequences = selectedItems.Select(track => track.RecordingSequence).ToList();

                    // The progress display appears before waiting on the gate, so the user sees
                    // activity even while another mutation still holds it.
                    ShowLibraryOperationProgress(R("MsgPreparingDelete"));
                    await LibraryMutationCoordinator.Gate.WaitAsync();
                    try
                    {
                        // Playback of a selected track is stopped before its files are moved, so
                        // the player is not using a file while it goes to the recycle bin.
                        foreach (var track in selectedItems)
                        {
                            if (_currentTrack != null && _currentTrack.Id == track.Id)
                            {
                                SafeStopPlayer(true, false);
                                ClearPlayerUI();
                            }
                        }

                        await Task.Run(() =>
                        {
                            using var db = new MusicDbContext();
                            int processedCount = 0;
                            // Files are moved track by track before any database row is deleted;
                            // if one move throws, no rows are deleted and the error is reported in
                            // the catch.
                            foreach (var track in tracksToDeleteFiles)
                            {
                                MovePhysicalFilesToRecycleBin(track);

                                // The count is copied to a local so each posted UI update sees its
                                // own value; with 3 tracks the progress reads 1/3, 2/3, then 3/3.
                                int progressCompleted = ++processedCount;
                                RunOnUiThread(() => UpdateLibraryOperationProgress(progressCompleted, tracksToDeleteFiles.Count));
                            }

                            // Rows are deleted in one pass after all file moves have finished,
                            // using the same context.
                            DeleteTracksByIds(db, selectedItems.Select(track => track.Id));
                        });
                    }
                    finally
                    {
                        LibraryMutationCoordinator.Gate.Release();
                    }

                    _recordingService.ReconcileRecordingSequencesAfterLibraryRemoval(removedRecordingSequences);

                    // Adjust counters before reloading so queries reflect the correct state,
                    // then drop only the removed rows from the current UI collection.
                    AdjustSessionCountersAfterLibraryRemoval(selectedItems.Select(track => track.Id));
                    RemoveTracksFromCurrentLibrary(selectedItems.Select(t => t.Id).ToList());
                }
                catch (Exception ex)
                {
                    LogService.Error("Failed to delete tracks from DB", ex);
                    ShowStyledMessage(RF("ErrDeleteTracksFmt", ex.Message), R("DlgError"), MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    // The progress overlay is hidden on both success and failure; it is never
                    // shown when the user answers No.
                    HideLibraryOperationProgress();
                }
            }
        }

        private void OpenFolder_Click(object sender, RoutedEventArgs e)
        {
            if (LibraryGrid.SelectedItem is RecordedTrackViewModel track)
            {
                if (TryBlockContextActionIfTrackNotReady(track)) return;
                // The file must still exist; otherwise an error message is shown instead of
                // opening Explorer.
                if (File.Exists(track.FilePath))
                {
                    // The /select switch with the quoted path opens the containing folder with the
                    // file highlighted.
                    Process.Start("explorer.exe", $"/select,\"{track.FilePath}\"");
                }
                else
                {
                    ShowStyledMessage(R("ErrFileNotFound"), R("DlgError"), MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private async void ReIdentify_Click(object sender, RoutedEventArgs e)
        {
            if (LibraryGrid.SelectedItem is not RecordedTrackViewModel track) return;
            if (TryBlockContextActionIfTrackNotReady(track)) return;

            try
            {
                // Marks this track as under manual re-identification; ClearPendingManualReIdentify
                // in the finally block clears the mark on every outcome.
                MarkManualReIdentifyInProgress(track.Id);
                SetLastTrackMessageByKey("MsgRefreshingInfoFmt", track.Title);
                ShowToastByKey("MsgRefreshingInfoFmt", StatusMessageType.Normal, track.Title);

                // Update UI to show processing state immediately
                track.RecognitionStatus = "Pending";
                // Where a resource string is missing, R returns null and the literal English
                // fallback is shown.
                track.DisplayStatus = R("StatusRefreshingSongInfo") ?? "Getting song info...";

                await _recordingService.ReIdentifyTrackAsync(track.Id);

                // After the short pause the view model's RecognitionStatus is read; a
                // case-insensitive prefix of "Identified" or "Failed" picks the toast, and any
                // other value shows none.
                await Task.Delay(500);

                if (track.RecognitionStatus?.StartsWith("Identified", StringComparison.OrdinalIgnoreCase) == true)
                {
                    track.DisplayStatus = R("StatusIdentified") ?? "Identified";
                    ShowToastByKey("StatusIdentified", StatusMessageType.Normal);
                }
                else if (track.RecognitionStatus?.StartsWith("Failed", StringComparison.OrdinalIgnoreCase) == true)
                {
                    track.DisplayStatus = R("StatusFailed") ?? "No match";
                    ShowToastByKey("StatusFailed", StatusMessageType.Normal);
                }
            }
            catch (Exception ex)
            {
                LogService.Error("ReIdentify_Click failed", ex);
                SetLastTrackMessageByKey("MsgRefreshFailed");
                ShowToastByKey("MsgRefreshFailed", StatusMessageType.Error);
                // On an exception the track is marked Failed, and the user gets a toast plus an
                // error dialog containing the exception text.
                track.RecognitionStatus = "Failed";
                track.DisplayStatus = R("StatusFailed") ?? "No match";
                ShowStyledMessage(RF("ErrReIdentifyFmt", ex.Message), R("DlgError"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                ClearPendingManualReIdentify();
                // Whatever status text the branches above set, DisplayStatus is finally recomputed
                // from the track's state by ResolveDisplayStatus.
                track.DisplayStatus = ResolveDisplayStatus(track);
            }
        }

        private async void ReCover_Click(object sender, RoutedEventArgs e)
        {
            if (LibraryGrid.SelectedItem is not RecordedTrackViewModel track) return;
            if (TryBlockContextActionIfTrackNotReady(track)) return;

            try
            {
                SetLastTrackMessageByKey("MsgRefreshingCoverFmt", track.Title);
                ShowToastByKey("MsgRefreshingCoverFmt", StatusMessageType.Normal, track.Title);
                track.RecognitionStatus = "Pending";

                // Playback of this track is stopped before the cover refresh, which writes tags
                // into the audio file.
                ReleasePlaybackHandleForTagWrite(track, "cover refresh");

                bool success = await _recordingService.RefreshCoverArtAsync(track.Id);

                // Both status fields get the same literal marker, with no localised text, for
                // success and for failure.
                track.RecognitionStatus = success ? "Cover ✓" : "Cover ✗";
                track.DisplayStatus = success ? "Cover ✓" : "Cover ✗";

                if (success)
                {
                    SetLastTrackMessageByKey("MsgCoverUpdatedFmt", track.Title);
                    ShowToastByKey("MsgCoverUpdatedFmt", StatusMessageType.Normal, track.Title);
                }
                else
                {
                    SetLastTrackMessageByKey("MsgCoverRefreshFailed");
                    ShowToastByKey("MsgCoverRefreshFailed", StatusMessageType.Error);
                }
            }
            catch (Exception ex)
            {
                // An exception gives the same visible result as an unsuccessful refresh, but it is
                // also logged.
                LogService.Error("ReCover_Click failed", ex);
                track.RecognitionStatus = "Cover ✗";
                track.DisplayStatus = "Cover ✗";
                SetLastTrackMessageByKey("MsgCoverRefreshFailed");
                ShowToastByKey("MsgCoverRefreshFailed", StatusMessageType.Error);
            }
        }

        private async void ReLyrics_Click(object sender, RoutedEventArgs e)
        {
            if (LibraryGrid.SelectedItem is not RecordedTrackViewModel track) return;
            if (TryBlockContextActionIfTrackNotReady(track)) return;
            // Lyrics lookup needs both artist and title; the album may be empty.
            if (string.IsNullOrEmpty(track.Artist) || string.IsNullOrEmpty(track.Title))
            {
                ShowStyledMessage(R("MsgNeedArtistTitleForLyrics"), R("DlgInfo"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                SetLastTrackMessageByKey("MsgRefreshingLyricsFmt", track.Title);
                ShowToastByKey("MsgRefreshingLyricsFmt", StatusMessageType.Normal, track.Title);
                track.RecognitionStatus = "Pending"; // Visual feedback
                // Artist, title and album are copied before the await so that the lookup and the
                // saved record use the same values even if the track is edited meanwhile.
                var lyricsArtist = track.Artist;
                var lyricsTitle = track.Title;
                var lyricsAlbum = track.Album;

                // 1. Fetch lyrics
                var (result, lyricsStatus) = await LyricsService.GetLyricsWithStatusAsync(lyricsArtist, lyricsTitle, lyricsAlbum);
                // A null result and a result with empty embedded lyrics are both treated as no
                // lyrics, and "Lyrics ✗" is saved to the database so the status survives a reload.
                if (result == null || string.IsNullOrEmpty(result.GetEmbeddedLyrics()))
                {
                    await using (var db = new MusicDbContext())
                    {
                        var dbTrack = await db.Tracks.FindAsync(track.Id);
                        if (dbTrack != null)
                        {
                            dbTrack.RecognitionStatus = "Lyrics ✗";
                            await db.SaveChangesAsync();
                        }
                    }

                    track.RecognitionStatus = "Lyrics ✗";
                    track.DisplayStatus = "Lyrics ✗";
                    // Request failures, a blocked provider and a failed ReplayGain handoff count
                    // as an online failure and show a warning; any other status counts as "no
                    // lyrics found".
                    bool lyricsRequestFailed = lyricsStatus == LyricsService.LyricsFetchStatus.RequestFailed ||
                        lyricsStatus == LyricsService.LyricsFetchStatus.ProviderBlocked ||
                        lyricsStatus == LyricsService.LyricsFetchStatus.ReplayGainHandoffFailed;
                    string lyricsMessageKey = lyricsRequestFailed ? "MsgOnlineRequestFailed" : "MsgNoLyricsFound";
                    SetLastTrackMessageByKey(lyricsMessageKey);
                    ShowToastByKey(lyricsMessageKey, lyricsRequestFailed ? StatusMessageType.Warning : StatusMessageType.Normal);
                    return;
                }

                var lyricsText = result.GetEmbeddedLyrics();

                // 2. Save to database
                if (!await TrackLyricsPersistence.ApplyAsync(track.Id, lyricsArtist, lyricsTitle, lyricsAlbum, lyricsText, overwrite: true))
                {
                    return;
                }

                // 3. Update UI
                track.Lyrics = lyricsText;
                track.RecognitionStatus = "Lyrics ✓";
                track.DisplayStatus = "Lyrics ✓";

                SetLastTrackMessageByKey("MsgLyricsUpdatedFmt", track.Title);
                ShowToastByKey("MsgLyricsUpdatedFmt", StatusMessageType.Normal, track.Title);
                LogService.Info($"[Lyrics] Manually refreshed: {track.Artist} - {track.Title}");
            }
            catch (Exception ex)
            {
                LogService.Error("ReLyrics_Click failed", ex);
                // Saving the failure status is best effort; its own exceptions are swallowed so
                // the UI is still updated and the toast is still shown.
                try
                {
                    await using (var db = new MusicDbContext())
                    {
                        var dbTrack = await db.Tracks.FindAsync(track.Id);
                        if (dbTrack != null)
                        {
                            dbTrack.RecognitionStatus = "Lyrics ✗";
                            await db.SaveChangesAsync();
                        }
                    }
                }
                catch { }
                track.RecognitionStatus = "Lyrics ✗";
                track.DisplayStatus = "Lyrics ✗";
                SetLastTrackMessageByKey("MsgLyricsRefreshFailed");
                ShowToastByKey("MsgLyricsRefreshFailed", StatusMessageType.Error);
            }
        }

        private void MakeRingtone_Click(object sender, RoutedEventArgs e)
        {
            var track = LibraryGrid.SelectedItem as RecordedTrackViewModel;
            if (track == null) return;
            if (TryBlockContextActionIfTrackNotReady(track)) return;

            // The ringtone window is modal and owned by the main window; its result is not used.
            var ringtoneWindow = new RingtoneWindow(track) { Owner = this };
            ringtoneWindow.ShowDialog();
        }

        private async void EditMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var track = LibraryGrid.SelectedItem as RecordedTrackViewModel;
            if (track == null) return;
            if (TryBlockContextActionIfTrackNotReady(track)) return;

            // The editor gets the tracks in the current view for navigation and two callbacks: one
            // saves changes, one refreshes the cover after metadata edits.
            var dialog = new EditTrackWindow
            {
                Owner = this,
                TrackToEdit = track,
                NavigationTracks = GetEditableTracksInCurrentView(),
                SaveTrackChanges = SaveEditedTrackChanges,
                RefreshCoverAfterMetadataEdit = RefreshCoverForEditedMetadataAsync
            };

            if (dialog.ShowDialog() == true)
            {
                // The editor may have moved to another track, so the track it ends on is saved,
                // and the originally selected one only if it returns none.
                await SaveEditedTrackChanges(dialog.TrackToEdit ?? track);
            }
        }

        private List<RecordedTrackViewModel> GetEditableTracksInCurrentView()
        {
            // Items follows the grid's current sorting and filtering, so navigation matches what
            // the user sees; tracks still being recorded are left out.
            return LibraryGrid.Items
                .OfType<RecordedTrackViewModel>()
                .Where(track => !track.IsRecording)
                .ToList();
        }

        /// <summary>
        /// Returns true only when the refresh succeeded and the stored cover actually changed; a
        /// refresh that finds the same image counts as "no cover found".
        /// </summary>
        private async Task<bool> RefreshCoverForEditedMetadataAsync(RecordedTrackViewModel track, bool titleChanged, bool artistChanged, bool albumChanged)
        {
            // Tracks still recording are refused at once with false.
            if (track == null || track.IsRecording) return false;

            try
            {
                SetLastTrackMessageByKey("MsgRefreshingCoverFmt", track.Title);
                ShowToastByKey("MsgRefreshingCoverFmt", StatusMessageType.Normal, track.Title);
                track.RecognitionStatus = "Pending";

                ReleasePlaybackHandleForTagWrite(track, "edited metadata cover refresh");

                string oldCoverArtUrl = track.CoverArtUrl ?? string.Empty;
                // The change flags tell the service which metadata changed; a strict identity
                // match is requested and the service's own completion status is suppressed, since
                // this method sets its own.
                bool success = await _recordingService.RefreshCoverArtAsync(
                    track.Id,
                    titleChanged,
                    artistChanged,
                    albumChanged,
                    suppressCompletionStatus: true,
                    strictIdentityMatch: true);

                string newCoverArtUrl = string.Empty;
                if (success)
                {
                    // The new cover location is read back from the database through a fresh
                    // context, because the service stores it there.
                    using var db = new MusicDbContext();
                    var refreshedTrack = await db.Tracks.FindAsync(track.Id);
                    if (refreshedTrack != null) newCoverArtUrl = refreshedTrack.CoverArtUrl ?? string.Empty;
                }

                bool refreshedCoverArt = success && CoverFilesDiffer(oldCoverArtUrl, newCoverArtUrl);
                track.RecognitionStatus = refreshedCoverArt ? "Cover ✓" : "Cover ✗";
                track.DisplayStatus = refreshedCoverArt ? "Cover ✓" : "Cover ✗";

                if (refreshedCoverArt)
                {
                    // The view model gets the new location and the view is refreshed in place, so
                    // the grid shows the new image without a full reload.
                    track.CoverArtUrl = newCoverArtUrl;
                    RefreshCurrentLibraryViewInPlace();

                    SetLastTrackMessageByKey("MsgCoverUpdatedFmt", track.Title);
                    ShowToastByKey("MsgCoverUpdatedFmt", StatusMessageType.Normal, track.Title);
                    return true;
                }

                SetLastTrackMessageByKey("MsgNoCoverFound");
                ShowToastByKey("MsgNoCoverFound", StatusMessageType.Error);
                return false;
            }
            catch (Exception ex)
            {
                LogService.Error($"[Edit] Auto cover refresh failed for Track {track.Id}", ex);
                track.RecognitionStatus = "Cover ✗";
                track.DisplayStatus = "Cover ✗";
                SetLastTrackMessageByKey("MsgCoverRefreshFailed");
                ShowToastByKey("MsgCoverRefreshFailed", StatusMessageType.Error);
                return false;
            }
        }

        private static bool CoverFilesDiffer(string oldCoverArtUrl, string newCoverArtUrl)
        {
            if (string.IsNullOrWhiteSpace(newCoverArtUrl)) return false;
            if (string.Equals(oldCoverArtUrl, newCoverArtUrl, StringComparison.OrdinalIgnoreCase)) return false;
            if (string.IsNullOrWhiteSpace(oldCoverArtUrl) ||
                oldCoverArtUrl.StartsWith("pack://", StringComparison.OrdinalIgnoreCase) ||
                newCoverArtUrl.StartsWith("pack://", StringComparison.OrdinalIgnoreCase) ||
                !File.Exists(oldCoverArtUrl) ||
                !File.Exists(newCoverArtUrl))
            {
                return true;
            }

            var oldInfo = new FileInfo(oldCoverArtUrl);
            var newInfo = new FileInfo(newCoverArtUrl);
            // Different lengths prove a change without reading the files; for example 10 240 bytes
            // against 10 300 bytes returns true at once.
            if (oldInfo.Length != newInfo.Length) return true;

            // Files of equal length are read whole and compared byte by byte; two identical 10
            // 240-byte files return false.
            var oldBytes = File.ReadAllBytes(oldCoverArtUrl);
            var newBytes = File.ReadAllBytes(newCoverArtUrl);
            return !oldBytes.SequenceEqual(newBytes);
        }

        private void ReleasePlaybackHandleForTagWrite(RecordedTrackViewModel track, string operation)
        {
            // Nothing is stopped unless a track is current and either a player or an open audio
            // file exists.
            if (track == null || _currentTrack == null || (_player == null && _audioFile == null)) return;
            // A match on file path, ignoring case, also counts, so a different row object pointing
            // at the same file still releases playback.
            bool isCurrentTrack = _currentTrack.Id == track.Id
                || string.Equals(_currentTrack.FilePath, track.FilePath, StringComparison.OrdinalIgnoreCase);
            if (!isCurrentTrack) return;

            LogService.Info($"[Edit] Releasing playback handle before {operation} for Track {track.Id}");
            SafeStopPlayer(true, false);
        }
    }
}
