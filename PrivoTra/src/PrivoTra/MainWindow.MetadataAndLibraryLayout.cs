/*
 * Edits track metadata from the library window and sets up the library grid's columns. The
 * single-track save and the per-track batch step follow the same path: take the per-track lock
 * from TrackMutationCoordinator, re-read the file path from the database, release the playback
 * handle, write tags with TagLib, let RenameTrackFiles move the file, then copy the fields into a
 * fresh MusicDbContext. Copy, paste and batch edit all go through BatchEditDialog and
 * BatchUpdateMetadataAsync, which runs the tracks one after another under a progress dialog and
 * collects per-track error lines for a final summary. Column setup wires the header drag handlers,
 * applies localized headers, then restores saved width, visibility and order, falling back to
 * defaults when the saved layout is empty or judged suspicious.
 */
using PrivoTra.Core.Data;
using PrivoTra.ViewModels;
using PrivoTra.Core.Models;
using Microsoft.EntityFrameworkCore;
using NAudio.Wave;
using System;
using System.Windows;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Windows.Threading;
using TagLib;
using NAudio.CoreAudioApi;
using System.Net.Http;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using File = System.IO.File;

namespace PrivoTra
{
    public partial class MainWindow
    {
        /// <summary>
        /// Expects the edits to be on the view model already and writes them out. Returns false
        /// when the database row or the audio file is gone. Returns true once the tags, file name
        /// and row are handled. Any exception is logged, shown to the user and turned into false.
        /// </summary>
        private async Task<bool> SaveEditedTrackChanges(RecordedTrackViewModel track)
        {
            try
            {
                // The lock covers the tag write, the rename and the database update, so another
                // save or batch edit of the same track cannot interleave. Disposing it in the
                // using block also releases it on the early returns below.
                using (await TrackMutationCoordinator.EnterAsync(track.Id))
                {
                    await using (var latestDb = new MusicDbContext())
                    {
                        // The path is re-read because an earlier rename may have moved the file
                        // since the view model was loaded. A stale path would fail the existence
                        // check below or write tags to the wrong file.
                        var latestRow = await latestDb.Tracks.FindAsync(track.Id);
                        if (latestRow == null) return false;
                        track.FilePath = latestRow.FilePath;
                    }

                    if (!File.Exists(track.FilePath)) return false;

                    // For formats without tag-write support this block is skipped. The rename and
                    // the database update still run, so the library gets the new metadata even
                    // though the file is not touched.
                    if (_recordingService.IsTagWriteSupported(track.FilePath))
                    {
                        // The playing stream may hold the file open, so its handle is released
                        // before TagLib opens the file for writing. The string only labels the
                        // reason.
                        ReleasePlaybackHandleForTagWrite(track, "metadata save");

                        using (var file = TagLib.File.Create(track.FilePath))
                        {
                            file.Tag.Title = track.Title;
                            file.Tag.Performers = track.Model.Artists;
                            // A blank album artist leaves the existing tag as it is instead of
                            // clearing it.
                            if (!string.IsNullOrWhiteSpace(track.Model.AlbumArtist))
                            {
                                file.Tag.AlbumArtists = new[] { track.Model.AlbumArtist };
                            }
                            file.Tag.Album = track.Album;
                            // The year is written only when it parses as an unsigned number.
                            // "1999" sets 1999, while "" or "late 90s" keep the year already in
                            // the file.
                            if (uint.TryParse(track.Year, out var y)) file.Tag.Year = y;
                            file.Tag.Genres = string.IsNullOrWhiteSpace(track.Genre) ? Array.Empty<string>() : new[] { track.Genre };
                            // A null track or disc number is written as 0, and TagLib treats 0 as
                            // "not set".
                            file.Tag.Track = (uint)(track.TrackNumber ?? 0);
                            file.Tag.Disc = (uint)(track.DiscNumber ?? 0);
                            if (!string.IsNullOrEmpty(track.CoverArtUrl) && !track.CoverArtUrl.StartsWith("pack://") && File.Exists(track.CoverArtUrl))
                            {
                                var pic = new TagLib.Picture(track.CoverArtUrl) { Type = PictureType.FrontCover, Description = "Cover" };
                                file.Tag.Pictures = new IPicture[] { pic };
                            }
                            file.Save();
                        }
                    }

                    var oldPath = track.FilePath;
                    // Runs after the TagLib handle is disposed so the file can be moved.
                    // RenameTrackFiles returns the new path or null, and renamed is true only for
                    // a non-null path that differs from the old one.
                    var newPath = RenameTrackFiles(track.Model);
                    var renamed = newPath != null && newPath != oldPath;

                    // If the row was deleted between the lock check and here, nothing is saved,
                    // but the method still returns true.
                    using (var db = new MusicDbContext())
                    {
                        var dbTrack = db.Tracks.Find(track.Id);
                        if (dbTrack != null)
                        {
                            if (renamed) dbTrack.FilePath = newPath!;
                            dbTrack.Title = track.Title;
                            dbTrack.Artist = track.Artist;
                            dbTrack.Artists = track.Model.Artists;
                            dbTrack.Album = track.Album;
                            dbTrack.Year = track.Year;
                            dbTrack.Genre = track.Genre;
                            dbTrack.TrackNumber = track.TrackNumber;
                            dbTrack.DiscNumber = track.DiscNumber;
                            // The case-insensitive comparison marks the source as Manual only when
                            // the cover really changed. Saving again with the same cover keeps the
                            // earlier source label.
                            if (!string.Equals(dbTrack.CoverArtUrl, track.CoverArtUrl, StringComparison.OrdinalIgnoreCase))
                            {
                                dbTrack.CoverSource = "Manual";
                            }
                            dbTrack.CoverArtUrl = track.CoverArtUrl;
                            db.SaveChanges();
                        }
                    }

                    if (renamed)
                    {
                        track.FilePath = newPath!;
                        // The playing track can be a separate object with the same Id, so its path
                        // is updated too and playback follows the renamed file.
                        if (_currentTrack != null && _currentTrack.Id == track.Id)
                        {
                            _currentTrack.FilePath = newPath!;
                        }
                        LogService.Info($"[Edit] Track {track.Id} metadata and filename updated");
                    }
                    else
                    {
                        LogService.Info($"[Edit] Track {track.Id} metadata updated (filename unchanged)");
                    }

                    // After the in-place refresh the edited row is selected and scrolled to again
                    // so it stays in view.
                    RefreshCurrentLibraryViewInPlace();
                    LibraryGrid.SelectedItem = track;
                    LibraryGrid.ScrollIntoView(track);
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogService.Error("Tag Save Error", ex);
                ShowStyledMessage(RF("ErrTagSaveFmt", ex.Message), R("DlgError"), MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        // ==================== Metadata Clipboard ====================

        private void CopyMetadata_Click(object sender, RoutedEventArgs e)
        {
            // Only the focused SelectedItem is copied, even when several rows are selected.
            var track = LibraryGrid.SelectedItem as RecordedTrackViewModel;
            if (track == null)
            {
                ShowStyledMessage(R("SelectTrackFirst"), R("DlgError"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A true result means the track is not ready and the copy is abandoned.
            if (TryBlockContextActionIfTrackNotReady(track)) return;

            // Replaces any earlier snapshot. It stays in _metadataClipboard for any number of
            // later pastes.
            _metadataClipboard = MetadataClipboard.FromTrack(track);
            LogService.Info($"[Clipboard] Copied metadata from: {track.Title} (ID: {track.Id})");
            ShowToastByKey("MetadataCopied", StatusMessageType.Normal);
        }

        private async void PasteMetadata_Click(object sender, RoutedEventArgs e)
        {
            if (_metadataClipboard == null)
            {
                ShowStyledMessage(R("NoMetadataInClipboard"), R("DlgError"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The paste targets every selected row. The cast expects each selected item to be a
            // RecordedTrackViewModel.
            var selectedTracks = LibraryGrid.SelectedItems.Cast<RecordedTrackViewModel>().ToList();
            if (selectedTracks.Count == 0)
            {
                ShowStyledMessage(R("SelectTracksFirst"), R("DlgError"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Always show dialog for paste, pre-filled with clipboard data
            if (TryBlockContextActionIfTracksNotReady(selectedTracks)) return;

            // The dialog is pre-filled from the stored snapshot. What gets applied is the object
            // returned by GetMetadataClipboard after the user confirms.
            var dialog = new BatchEditDialog(_metadataClipboard)
            {
                Owner = this
            };

            // ShowDialog returns a nullable bool, so both false and null (window closed) cancel
            // the paste.
            if (dialog.ShowDialog() != true)
                return;

            var metadataClipboard = dialog.GetMetadataClipboard();

            await BatchUpdateMetadataAsync(selectedTracks, metadataClipboard);
        }

        private async void BatchEditMetadata_Click(object sender, RoutedEventArgs e)
        {
            var selectedTracks = LibraryGrid.SelectedItems.Cast<RecordedTrackViewModel>().ToList();
            if (selectedTracks.Count == 0)
            {
                ShowStyledMessage(R("SelectTracksFirst"), R("DlgError"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (TryBlockContextActionIfTracksNotReady(selectedTracks)) return;

            // Show batch edit dialog (empty, no pre-fill)
            var dialog = new BatchEditDialog(null)
            {
                Owner = this
            };

            if (dialog.ShowDialog() != true)
                return;

            var metadataClipboard = dialog.GetMetadataClipboard();

            await BatchUpdateMetadataAsync(selectedTracks, metadataClipboard);
        }

        /// <summary>
        /// Shared by paste and batch edit. It validates once, stops playback if needed, processes
        /// the tracks one by one, then refreshes the grid and shows a summary. It does nothing for
        /// an empty list or null metadata.
        /// </summary>
        private async Task BatchUpdateMetadataAsync(List<RecordedTrackViewModel> tracks, MetadataClipboard metadata)
        {
            if (tracks.Count == 0 || metadata == null) return;

            // Validate metadata before proceeding
            var (isValid, validationError) = metadata.Validate();
            if (!isValid)
            {
                ShowStyledMessage(validationError ?? R("MsgInvalidMetadata"), R("DlgError"), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Check if currently playing track is in the batch and stop playback to release file handle
            var playingTrack = tracks.FirstOrDefault(t => _currentTrack != null && t.Id == _currentTrack.Id);
            if (playingTrack != null)
            {
                // Stop playback to release file handle
                LogService.Info("[BatchEdit] Stopping playback to release file handle");
                SafeStopPlayer(true, false);
                // Wait 500ms for file handle to be released
                await Task.Delay(500);
            }

            // Show rather than ShowDialog keeps the dialog modeless, so the awaiting loop keeps
            // running on the UI thread while the dialog is up.
            var progressDialog = new ProgressDialog(R("BatchEditingMetadata"), tracks.Count, null) { Owner = this };
            progressDialog.Show();

            var successCount = 0;
            var failCount = 0;
            var errors = new List<string>();

            try
            {
                // Tracks run one at a time, and an exception from one track is counted and logged
                // without stopping the loop. ProcessSingleTrackAsync can also add cover warnings
                // to errors without throwing, so errors.Count can exceed failCount.
                for (var i = 0; i < tracks.Count; i++)
                {
                    var track = tracks[i];
                    progressDialog.UpdateProgress(i + 1, $"{R("Processing")}: {track.Title}");
                    try
                    {
                        await ProcessSingleTrackAsync(track, metadata, errors);
                        successCount++;
                        LogService.Info($"[BatchEdit] Track {track.Id} updated successfully");
                    }
                    catch (Exception ex)
                    {
                        failCount++;
                        errors.Add($"{track.Title}: {ex.Message}");
                        LogService.Error($"[BatchEdit] Failed to update track {track.Id}: {ex.Message}", ex);
                    }

                    // The short delay yields to the dispatcher so the progress dialog can repaint
                    // between tracks.
                    await Task.Delay(10);
                }

                progressDialog.ForceUpdateProgress(tracks.Count, R("BatchEditComplete"));
                // The pause keeps the completed state on screen briefly. The finally block closes
                // the dialog even if something throws outside the per-track catch.
                await Task.Delay(300);
            }
            finally
            {
                progressDialog.Close();
            }

            RefreshCurrentLibraryViewInPlace();

            var resultMessage = $"{R("BatchEditComplete")}\n\n{R("Success")}: {successCount}\n{R("Failed")}: {failCount}\n\n";
            // Up to five errors are listed in full; more are reduced to a count. For example, 3
            // errors add three lines, while 8 errors add only "8" with a pointer to the log.
            if (errors.Count > 0 && errors.Count <= 5)
            {
                resultMessage += $"\n\n{R("Errors")}:\n{string.Join("\n", errors)}";
            }
            else if (errors.Count > 5)
            {
                resultMessage += $"\n\n{R("Errors")}: {errors.Count} {R("TracksFailedSeeLog")}";
            }

            // The warning icon depends on failCount only, so a run that has cover warnings but no
            // thrown failures still shows the information icon.
            ShowStyledMessage(resultMessage, R("MenuBatchEdit"), MessageBoxButton.OK, failCount > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }

        /// <summary>
        /// Local paths are returned unchanged. An http or https URL is downloaded into the safe
        /// cover directory under a per-track, per-call file name. On any failure the method logs,
        /// adds an error line and returns "", which callers read as "no cover to apply".
        /// </summary>
        private async Task<string> PrepareBatchCoverAsync(RecordedTrackViewModel track, string? coverPath, List<string> errors)
        {
            if (!coverPath!.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !coverPath.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return coverPath;
            }

            try
            {
                using var http = new HttpClient();
                // One 10-second token covers both the request and the reading of the body.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                // ResponseHeadersRead lets CoverContentReader stream the body under a byte cap
                // instead of HttpClient buffering the whole response first.
                using var response = await http.GetAsync(coverPath, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
                response.EnsureSuccessStatusCode();
                var data = await CoverContentReader.ReadAsync(response.Content, timeout.Token, CoverUpgradePolicy.MaximumCoverFileByteLength);
                // The bytes are kept only if ImageHelper can read image dimensions from them.
                // Otherwise the throw lands in the catch below.
                if (!ImageHelper.TryGetImageDimensions(data, out _, out _))
                    throw new InvalidDataException("Invalid cover image.");
                // The Guid suffix makes every download a distinct file, even when the same track
                // is edited repeatedly.
                var tempPath = Path.Combine(MetadataClipboard.GetSafeCoverDirectory(), $"batch_{track.Id}_{Guid.NewGuid():N}.jpg");
                await File.WriteAllBytesAsync(tempPath, data);
                return tempPath;
            }
            catch (Exception ex)
            {
                LogService.Warning($"[BatchEdit] Failed to download cover for track {track.Id}: {ex.Message}");
                errors.Add($"{track.Title}: {R("FailedToCopyCover")} (URL)");
                return "";
            }
        }

        private async Task ProcessSingleTrackAsync(RecordedTrackViewModel track, MetadataClipboard metadata, List<string> errors)
        {
            // The cover is prepared before the per-track lock is taken, so a download of up to 10
            // seconds does not hold the lock. It is "" when no cover is applied.
            string? preparedCover = metadata.ApplyCover && !string.IsNullOrWhiteSpace(metadata.CoverArtUrl)
                ? await PrepareBatchCoverAsync(track, metadata.CoverArtUrl, errors)
                : "";
            using (await TrackMutationCoordinator.EnterAsync(track.Id))
            {
                await using (var latestDb = new MusicDbContext())
                {
                    var latest = await latestDb.Tracks.FindAsync(track.Id);
                    // If the row is gone the method returns without throwing, so the batch counts
                    // the track as a success.
                    if (latest != null) track.FilePath = latest.FilePath;
                    else return;
                }

                // needsUpdate records whether any field other than the cover was applied. oldPath
                // is kept for the rename comparison further down.
                bool needsUpdate = false;
                var oldPath = track.FilePath;

                // Update ViewModel
                if (metadata.ApplyArtist && !string.IsNullOrWhiteSpace(metadata.Artist))
                {
                    // Artist and album are applied only when non-blank, so a batch cannot clear
                    // them. Year, genre, track number and disc number can be cleared through their
                    // Clear flags.
                    track.Artist = metadata.Artist;
                    track.Model.Artists = metadata.Artists;
                    needsUpdate = true;
                }
                if (metadata.ApplyAlbum && !string.IsNullOrWhiteSpace(metadata.Album))
                {
                    track.Album = metadata.Album;
                    needsUpdate = true;
                }
                if (metadata.ApplyYear)
                {
                    // The Clear flag takes precedence over any value. With ClearYear set the year
                    // becomes "" whatever Year holds, and a null Year also becomes "".
                    track.Year = metadata.ClearYear ? string.Empty : (metadata.Year ?? string.Empty);
                    needsUpdate = true;
                }
                if (metadata.ApplyGenre)
                {
                    track.Genre = metadata.ClearGenre ? string.Empty : (metadata.Genre ?? string.Empty);
                    needsUpdate = true;
                }
                if (metadata.ApplyTrackNumber)
                {
                    // Clearing sets the number to null, which the tag write below turns into 0.
                    track.TrackNumber = metadata.ClearTrackNumber ? null : metadata.TrackNumber;
                    needsUpdate = true;
                }
                if (metadata.ApplyDiscNumber)
                {
                    track.DiscNumber = metadata.ClearDiscNumber ? null : metadata.DiscNumber;
                    needsUpdate = true;
                }

                // With nothing applied, neither the file nor the database is touched.
                if (!needsUpdate && !metadata.ApplyCover)
                {
                    LogService.Info($"[BatchEdit] No changes for track {track.Id}");
                    return;
                }

                // A missing file or unsupported format skips the tag write, but the cover step,
                // the rename and the database update below still run.
                if (File.Exists(track.FilePath) && _recordingService.IsTagWriteSupported(track.FilePath))
                {
                    ReleasePlaybackHandleForTagWrite(track, "batch metadata save");

                    // Update file tags
                    using (var file = TagLib.File.Create(track.FilePath))
                    {
                        // Each tag is written only when its Apply flag is set, so other tags in
                        // the file stay as they were. The title is never written by a batch.
                        if (metadata.ApplyArtist && !string.IsNullOrWhiteSpace(track.Artist))
                        {
                            file.Tag.Performers = track.Model.Artists;
                            if (!string.IsNullOrWhiteSpace(track.Model.AlbumArtist)) file.Tag.AlbumArtists = new[] { track.Model.AlbumArtist };
                        }
                        if (metadata.ApplyAlbum && !string.IsNullOrWhiteSpace(track.Album))
                        {
                            file.Tag.Album = track.Album;
                        }
                        if (metadata.ApplyYear)
                        {
                            // A cleared, blank or unparsable year writes 0. For example, "2004"
                            // writes 2004 and "" writes 0.
                            file.Tag.Year = !metadata.ClearYear && !string.IsNullOrWhiteSpace(track.Year) && uint.TryParse(track.Year, out var y) ? y : 0;
                        }
                        if (metadata.ApplyGenre)
                        {
                            file.Tag.Genres = metadata.ClearGenre || string.IsNullOrWhiteSpace(track.Genre) ? Array.Empty<string>() : new[] { track.Genre };
                        }
                        if (metadata.ApplyTrackNumber)
                        {
                            file.Tag.Track = (uint)(track.TrackNumber ?? 0);
                        }
                        if (metadata.ApplyDiscNumber)
                        {
                            file.Tag.Disc = (uint)(track.DiscNumber ?? 0);
                        }
                        file.Save();
                    }
                }

                // Update cover art (separate file handle after the previous one is closed)
                if (metadata.ApplyCover && !string.IsNullOrWhiteSpace(metadata.CoverArtUrl))
                {
                    // preparedCover holds a local path, a downloaded temp file, or "" after a
                    // failed download. The existence check below skips both the empty and the
                    // missing cases. The cover is written in its own TagLib session, opened only
                    // after the first one is saved and disposed.
                    string coverToApply = preparedCover!;
                    if (!string.IsNullOrEmpty(coverToApply) && File.Exists(coverToApply))
                    {
                        try
                        {
                            // For formats without tag support no picture is embedded, but
                            // CoverArtUrl is still set, so the library shows the cover.
                            if (_recordingService.IsTagWriteSupported(track.FilePath))
                            {
                                ReleasePlaybackHandleForTagWrite(track, "batch cover save");

                                // Reopen file to apply cover
                                using (var file = TagLib.File.Create(track.FilePath))
                                {
                                    var pic = new TagLib.Picture(coverToApply) { Type = PictureType.FrontCover, Description = "Cover" };
                                    file.Tag.Pictures = new IPicture[] { pic };
                                    file.Save();
                                }
                            }

                            track.CoverArtUrl = coverToApply;
                        }
                        catch (Exception ex)
                        {
                            LogService.Warning($"[BatchEdit] Failed to update cover for track {track.Id}: {ex.Message}");
                            // A cover failure is recorded here without throwing, so the track's
                            // other changes still go through.
                            errors.Add($"{track.Title}: {R("FailedToCopyCover")}");
                        }
                    }
                }

                // Handle renaming if filename pattern depends on changed fields
                if (needsUpdate && (_appSettings.FilenamePattern.Contains("%Artist%") && metadata.ApplyArtist ||
                                    _appSettings.FilenamePattern.Contains("%Album%") && metadata.ApplyAlbum ||
                                    _appSettings.FilenamePattern.Contains("%Year%") && metadata.ApplyYear ||
                                    _appSettings.FilenamePattern.Contains("%Genre%") && metadata.ApplyGenre ||
                                    _appSettings.FilenamePattern.Contains("%Track%") && metadata.ApplyTrackNumber ||
                                    _appSettings.FilenamePattern.Contains("%Disc%") && metadata.ApplyDiscNumber ||
                                    _appSettings.FilenamePattern.Contains("%Title%")))
                {
                    // A rename is attempted only when a changed field appears in FilenamePattern.
                    // A pattern containing %Title% triggers the attempt for any applied change.
                    // RenameTrackFiles decides whether the name actually differs.
                    var newPath = RenameTrackFiles(track.Model);
                    if (newPath != null && newPath != oldPath)
                    {
                        track.FilePath = newPath;
                        LogService.Info($"[BatchEdit] Track {track.Id} renamed: {Path.GetFileName(oldPath)} -> {Path.GetFileName(newPath)}");
                    }
                }

                // Update database
                await using (var latestDb = new MusicDbContext())
                {
                    // A fresh context is used, and only fields whose Apply flag is set are
                    // assigned. Columns the batch did not touch keep their stored values.
                    var trackToUpdate = await latestDb.Tracks.FindAsync(track.Id);
                    if (trackToUpdate != null)
                    {
                        if (metadata.ApplyArtist)
                        {
                            trackToUpdate.Artist = track.Artist;
                            trackToUpdate.Artists = track.Model.Artists;
                        }
                        if (metadata.ApplyAlbum) trackToUpdate.Album = track.Album;
                        if (metadata.ApplyYear) trackToUpdate.Year = track.Year;
                        if (metadata.ApplyGenre) trackToUpdate.Genre = track.Genre;
                        if (metadata.ApplyTrackNumber) trackToUpdate.TrackNumber = track.TrackNumber;
                        if (metadata.ApplyDiscNumber) trackToUpdate.DiscNumber = track.DiscNumber;
                        // Unlike the single-track save, CoverSource is set to Manual whenever a
                        // non-empty cover is applied, without comparing it to the old value.
                        if (metadata.ApplyCover && !string.IsNullOrWhiteSpace(track.CoverArtUrl))
                        {
                            trackToUpdate.CoverArtUrl = track.CoverArtUrl;
                            trackToUpdate.CoverSource = "Manual";
                        }
                        // FilePath is written whether or not a rename happened, keeping the row in
                        // line with the view model.
                        trackToUpdate.FilePath = track.FilePath;
                        await latestDb.SaveChangesAsync();
                    }
                }
            }
        }

        /// <summary>
        /// A selected row that is still recording is skipped, and the action falls back to the
        /// playing track.
        /// </summary>
        private void LyricsBtn_Click(object sender, RoutedEventArgs e)
        {
            RecordedTrackViewModel? targetTrack = null;
            
            // Priority 1: Selected track in library (if not recording)
            if (LibraryGrid.SelectedItem is RecordedTrackViewModel selectedTrack && !selectedTrack.IsRecording)
            {
                targetTrack = selectedTrack;
            }
            // Priority 2: Current playing track
            else if (_currentTrack != null)
            {
                targetTrack = _currentTrack;
            }

            if (targetTrack == null)
            {
                ShowStyledMessage(R("MsgSelectTrack"), R("TitleLyrics"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Prefer in-memory lyrics; fall back to the lyrics stored in the audio file's tags.
            var lyrics = targetTrack.Lyrics;
            // Errors from reading the file are only logged, and the flow then reaches the "no
            // lyrics" message.
            if (string.IsNullOrEmpty(lyrics) && !string.IsNullOrEmpty(targetTrack.FilePath) && File.Exists(targetTrack.FilePath))
            {
                try
                {
                    using var tfile = TagLib.File.Create(targetTrack.FilePath);
                    lyrics = tfile.Tag.Lyrics;
                }
                catch (Exception ex)
                {
                    LogService.Warning($"[Lyrics] Failed to read from file: {ex.Message}");
                }
            }

            if (string.IsNullOrEmpty(lyrics))
            {
                ShowStyledMessage(R("MsgNoLyrics"), R("TitleLyrics"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Null title or artist values are replaced with localized placeholders, and the window
            // opens modally.
            var win = new LyricsWindow(targetTrack.Title ?? R("TextUnknown"),
                                       targetTrack.Artist ?? R("PlaceholderUnknownArtist"),
                                       lyrics);
            win.Owner = this;
            win.ShowDialog();
        }

        /// <summary>
        /// Does nothing if the grid is not built yet. Each handler is removed before it is added,
        /// so repeated calls leave one registration.
        /// </summary>
        private void InitializeLibraryColumnCustomization()
        {
            if (LibraryGrid == null) return;

            LibraryGrid.ColumnReordered -= LibraryGrid_ColumnReordered;
            LibraryGrid.ColumnReordered += LibraryGrid_ColumnReordered;

            LibraryGrid.RemoveHandler(Thumb.DragDeltaEvent, new DragDeltaEventHandler(LibraryGrid_HeaderThumb_DragDelta));
            // Passing true to AddHandler delivers the header thumb drag events even after the
            // DataGrid marks them handled.
            LibraryGrid.AddHandler(Thumb.DragDeltaEvent, new DragDeltaEventHandler(LibraryGrid_HeaderThumb_DragDelta), true);
            LibraryGrid.RemoveHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler(LibraryGrid_HeaderThumb_DragCompleted));
            LibraryGrid.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler(LibraryGrid_HeaderThumb_DragCompleted), true);

            // Headers are set before the layout restore, which only touches width, visibility and
            // order.
            ApplyLibraryColumnHeadersFromResources();
            RestoreLibraryColumnLayoutFromSettings();
        }

        private void ApplyLibraryColumnHeadersFromResources()
        {
            SetLibraryColumnHeader("Title", "HeaderTitle");
            SetLibraryColumnHeader("Artist", "HeaderArtist");
            SetLibraryColumnHeader("Album", "HeaderAlbum");
            SetLibraryColumnHeader("TrackNumber", "HeaderTrackNumber");
            SetLibraryColumnHeader("DiscNumber", "HeaderDiscNumber");
            SetLibraryColumnHeader("Genre", "HeaderGenre");
            SetLibraryColumnHeader("Year", "HeaderYear");
            SetLibraryColumnHeader("Bitrate", "HeaderBitrate");
            SetLibraryColumnHeader("Format", "HeaderFormat");
            SetLibraryColumnHeader("Duration", "HeaderDuration");
            SetLibraryColumnHeader("DateAdded", "HeaderDate");
            SetLibraryColumnHeader("Status", "HeaderStatus");
        }

        /// <summary>
        /// Unknown column keys are skipped without error. The TrackNumber header is always
        /// overwritten with "#" and given a minimum width of 40, so its resource text never shows.
        /// </summary>
        private void SetLibraryColumnHeader(string columnKey, string resourceKey)
        {
            var column = GetLibraryColumnByKey(columnKey);
            if (column != null)
            {
                column.Header = R(resourceKey);
                
                if (columnKey == "TrackNumber")
                {
                    // Set a much smaller min width for # column
                    column.MinWidth = 40;
                    column.Header = "#";
                }
            }
        }

        /// <summary>
        /// Runs a one-time migration first. While the flag is unset, any saved TrackNumber entry is
        /// set to 60 px, then the flag is saved so later runs keep the user's own width.
        /// </summary>
        private void RestoreLibraryColumnLayoutFromSettings()
        {
            var configuredLayout = _appSettings.LibraryColumnLayout ?? new List<LibraryColumnLayoutSetting>();
            if (!_appSettings.CompactRecordingColumnWidthApplied)
            {
                foreach (var item in configuredLayout.Where(item => item.ColumnKey == "TrackNumber"))
                {
                    item.Width = 60;
                    item.WidthUnit = DataGridColumnWidthUnit.Pixel;
                }

                _appSettings.CompactRecordingColumnWidthApplied = true;
                _settingsService.SaveSettings(_appSettings);
            }
            LogPersistedLibraryLayout("load-settings", configuredLayout);
            // A suspicious layout is replaced with an empty list and saved, which sends the
            // restore into the defaults branch below.
            if (IsSuspiciousLibraryLayout(configuredLayout))
            {
                LogPersistedLibraryLayout("suspicious-before-reset", configuredLayout);
                LogService.Warning("[UI] Detected suspicious library column layout, resetting to defaults.");
                _appSettings.LibraryColumnLayout = new List<LibraryColumnLayoutSetting>();
                _settingsService.SaveSettings(_appSettings);
                configuredLayout = _appSettings.LibraryColumnLayout;
                LogPersistedLibraryLayout("after-suspicious-reset", configuredLayout);
            }
            // With nothing saved, no key is configured, so every default visibility applies even
            // without forceApply.
            if (configuredLayout.Count == 0)
            {
                ApplyDefaultLibraryColumnWidths();
                ApplyDefaultLibraryColumnVisibility(forceApply: false);
                ApplyCanonicalOrderToVisibleColumns();
                LogCurrentLibraryGridLayout("restore-defaults");
                return;
            }

            // Entries with a blank key or a key that matches no column are skipped.
            foreach (var entry in configuredLayout)
            {
                if (string.IsNullOrWhiteSpace(entry.ColumnKey)) continue;
                var column = GetLibraryColumnByKey(entry.ColumnKey);
                if (column == null) continue;
                column.Visibility = entry.IsVisible ? Visibility.Visible : Visibility.Collapsed;
                ApplyLibraryColumnWidthFromSetting(column, entry.ColumnKey, entry);
            }

            // Columns missing from the saved layout, such as newly added ones, get their default
            // visibility here. Saved columns are left alone because forceApply is false.
            ApplyDefaultLibraryColumnVisibility(forceApply: false);

            // Display indexes are applied in ascending order and clamped to the column range. For
            // example, a saved index of 20 with 12 columns becomes 11. A move the grid refuses is
            // ignored.
            foreach (var entry in configuredLayout.OrderBy(x => x.DisplayIndex))
            {
                var column = GetLibraryColumnByKey(entry.ColumnKey);
                if (column == null) continue;

                try
                {
                    var targetIndex = Math.Max(0, Math.Min(LibraryGrid.Columns.Count - 1, entry.DisplayIndex));
                    column.DisplayIndex = targetIndex;
                }
                catch
                {
                    // Ignore if column can't be moved now.
                }
            }

            LogCurrentLibraryGridLayout("restore-from-settings");
        }

        private void ApplyDefaultLibraryColumnVisibility(bool forceApply = false)
        {
            foreach (var key in DefaultVisibleLibraryColumnKeys)
                SetLibraryColumnDefaultVisibility(key, true, forceApply);

            foreach (var key in DefaultHiddenLibraryColumnKeys)
                SetLibraryColumnDefaultVisibility(key, false, forceApply);
        }

        /// <summary>
        /// Without forceApply, a column already named in the saved layout (compared
        /// case-insensitively) keeps its saved visibility.
        /// </summary>
        private void SetLibraryColumnDefaultVisibility(string columnKey, bool isVisible, bool forceApply)
        {
            if (!forceApply)
            {
                // This reads the settings list itself. After a suspicious reset, that list is the
                // same one the restore is working from.
                var configuredLayout = _appSettings.LibraryColumnLayout ?? new List<LibraryColumnLayoutSetting>();
                if (configuredLayout.Any(x => string.Equals(x.ColumnKey, columnKey, StringComparison.OrdinalIgnoreCase)))
                {
                    return;
                }
            }

            var column = GetLibraryColumnByKey(columnKey);
            if (column != null)
            {
                column.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }
}
