/*
 * Keeps the library grid in step with the track database while recordings are converted and
 * recognised. Database rows become view models through a cache keyed by track Id, and each refresh
 * prunes cache entries for tracks that have gone. A "converting" placeholder row stands in for a
 * newly finished recording until its real track is linked and leaves the pending state; while it
 * stands in, the linked track is hidden from the list. Merges from the database keep meaningful
 * titles, artists, albums and covers over generic ones. Grid updates run through RunOnUiThread and
 * end by re-sorting, refreshing the view and updating the count text and scroll bar style.
 */
using PrivoTra.Core.Data;
using PrivoTra.Services;
using PrivoTra.ViewModels;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Threading;

namespace PrivoTra
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns the Ids of the selected rows and the focused row, skipping recording rows and
        /// non-positive Ids, so a selection can be restored after a reload. If reading the grid
        /// throws, it returns whatever was captured before the failure, which is normally an empty
        /// list and a null active Id.
        /// </summary>
        private ValueTuple<List<int>, int?> CaptureLibrarySelectionSnapshot()
        {
            var selectedTrackIds = new List<int>();
            int? activeTrackId = null;
            try
            {
                // Distinct guards against the same Id appearing twice in the selection; the Id > 0
                // filter drops placeholder rows.
                selectedTrackIds = LibraryGrid.SelectedItems
                    .Cast<RecordedTrackViewModel>()
                    .Where(x => x != null && !x.IsRecording && x.Id > 0)
                    .Select(x => x.Id)
                    .Distinct()
                    .ToList();
                if (LibraryGrid.SelectedItem is RecordedTrackViewModel selected &&
                    !selected.IsRecording &&
                    selected.Id > 0)
                {
                    activeTrackId = selected.Id;
                }
            }
            catch
            {
                // ignore UI read failures and keep empty snapshot
            }
            return (selectedTrackIds, activeTrackId);
        }

        /// <summary>
        /// Returns the Id of the track to hide from the list because the converting placeholder row
        /// still stands in for it, or null when nothing should be hidden. A null result can mean
        /// that no placeholder exists, that no track is linked yet, that the linked track is
        /// missing from this load, or that the placeholder was just released.
        /// </summary>
        private int? ResolveConvertingPlaceholderSuppressedTrackId(List<RecordedTrack> tracks)
        {
            if (_convertingPlaceholder == null || !_convertingStartLocal.HasValue)
                return null;

            LinkConvertingPlaceholderToTrackIfNeeded(tracks);

            // Not linked yet: keep converting placeholder visible.
            if (!_convertingLinkedTrackId.HasValue)
                return null;

            var linkedId = _convertingLinkedTrackId.Value;
            var linkedTrack = tracks.FirstOrDefault(t => t.Id == linkedId);
            if (linkedTrack == null)
                return null;

            // Creates or refreshes the cached view model for the hidden track even though it is
            // not shown. BuildLibraryTrackViewModels keeps the suppressed Id when it prunes the
            // cache, so this entry is ready when the track reappears.
            if (!_trackVmCache.TryGetValue(linkedId, out var linkedVm))
            {
                linkedVm = new RecordedTrackViewModel(linkedTrack);
                _trackVmCache[linkedId] = linkedVm;
            }
            else
            {
                ApplyDbTrackToVm(linkedVm, linkedTrack);
            }

            var recognitionStatus = linkedTrack.RecognitionStatus ?? string.Empty;
            // Any status beginning with "Pending" counts, compared case-insensitively, so
            // "Pending" and "pending recognition" both keep the placeholder in place.
            bool isPendingStatus = recognitionStatus.StartsWith("Pending", StringComparison.OrdinalIgnoreCase);
            if (!isPendingStatus)
            {
                // Once recognition has moved past pending, the real track can be shown, so the
                // placeholder and its correlation links are released.
                ClearConvertingPlaceholderForCompletedTrack(linkedId);
                return null;
            }

            // Safety: avoid sticky placeholder when pending status is unexpectedly stale.
            if (_convertingStartLocal.HasValue)
            {
                // Elapsed time is measured in local time against the conversion start, so a track
                // stuck in pending cannot hide its row forever.
                var elapsedMsLinked = (DateTime.Now - _convertingStartLocal.Value).TotalMilliseconds;
                if (elapsedMsLinked >= ConvertingPlaceholderMaxWaitMs) // 3 min
                {
                    ClearConvertingPlaceholderState();
                    StopConvertingPlaceholderCleanupTimer();
                    LogService.Info($"[UI] Converting placeholder cleared (linked pending timeout). TrackId={linkedId}, ElapsedMs={elapsedMsLinked:0}");
                    return null;
                }
            }

            try
            {
                if (_convertingPlaceholder != null)
                {
                    // Relabels the placeholder on every pass so it keeps its converting text while
                    // the linked track is still pending.
                    _convertingPlaceholder.DisplayStatus = R("StatusConverting") ?? "Converting";
                }
            }
            catch
            {
                // ignore status refresh failures
            }

            return linkedId;
        }

        /// <summary>
        /// Tries to find the database track produced by the current conversion and stores its Id in
        /// _convertingLinkedTrackId. It tries four strategies in order and stops at the first hit:
        /// the correlation-Id map, the WAV-path correlation map, a match on file name or base name,
        /// and then the newest track added since the conversion started. Once an Id is linked,
        /// later calls return at once.
        /// </summary>
        private void LinkConvertingPlaceholderToTrackIfNeeded(List<RecordedTrack> tracks)
        {
            if (_convertingLinkedTrackId.HasValue)
                return;

            RecordedTrack? newTrack = null;

            // 1) Prefer deterministic mapping from pipeline correlation ID.
            if (!string.IsNullOrWhiteSpace(_convertingCorrelationId))
            {
                // A mapped Id is taken without checking that it is in this track list.
                // ResolveConvertingPlaceholderSuppressedTrackId then returns null when it is not.
                if (TryGetTrackIdByCorrelationId(_convertingCorrelationId, out var mappedById))
                {
                    _convertingLinkedTrackId = mappedById;
                }
                else
                {
                    // When the map has no entry, the loaded tracks are searched for a matching
                    // CorrelationId. A hit is registered below so later passes find it through the
                    // map.
                    newTrack = tracks.FirstOrDefault(t =>
                        !string.IsNullOrWhiteSpace(t.CorrelationId) &&
                        string.Equals(t.CorrelationId, _convertingCorrelationId, StringComparison.OrdinalIgnoreCase));
                }
            }

            // 2) Recognition path correlation map may already be ready.
            if (!_convertingLinkedTrackId.HasValue && newTrack == null && !string.IsNullOrWhiteSpace(_convertingWavPath))
            {
                try
                {
                    if (TryGetTrackIdByCorrelation(_convertingWavPath!, out var mappedId))
                        _convertingLinkedTrackId = mappedId;
                }
                catch
                {
                    // ignore correlation lookup failures
                }
            }

            // 3) Backup: exact / filename / basename match.
            if (!_convertingLinkedTrackId.HasValue && newTrack == null && !string.IsNullOrWhiteSpace(_convertingWavPath))
            {
                // Names are compared with the extension stripped as well, so "take1.wav" matches a
                // stored "take1.mp3". When several tracks match, the one with the highest Id wins.
                var wavName = Path.GetFileName(_convertingWavPath!);
                newTrack = tracks
                    .Where(t => t.Id > 0 && !string.IsNullOrWhiteSpace(t.FilePath))
                    .Where(t =>
                        (!string.IsNullOrWhiteSpace(_convertingCorrelationId) && string.Equals(t.CorrelationId, _convertingCorrelationId, StringComparison.OrdinalIgnoreCase)) ||
                        string.Equals(Path.GetFileName(t.FilePath), wavName, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(
                            Path.GetFileNameWithoutExtension(t.FilePath),
                            Path.GetFileNameWithoutExtension(wavName),
                            StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(t => t.Id)
                    .FirstOrDefault();
            }

            // 4) Fallback: nearest recent new track.
            if (!_convertingLinkedTrackId.HasValue && newTrack == null && _convertingStartLocal.HasValue)
            {
                // Tracks added from two seconds before the conversion started qualify. For a start
                // time T, a track added at T−1 s is a candidate and one added at T−3 s is not.
                // Tracks whose status is exactly "Pending" are excluded, and the latest DateAdded
                // wins, with ties broken by the higher Id.
                var startThreshold = _convertingStartLocal.Value.AddSeconds(-2);
                newTrack = tracks
                    .Where(t => t.Id > 0 && t.DateAdded >= startThreshold)
                    .Where(t => !string.Equals(t.RecognitionStatus, "Pending", StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(t => t.DateAdded)
                    .ThenByDescending(t => t.Id)
                    .FirstOrDefault();
            }

            // Only a track found by search, not one taken from a map, is registered. The links let
            // later passes and other lookups resolve this conversion without searching again.
            if (!_convertingLinkedTrackId.HasValue && newTrack != null && newTrack.Id > 0)
            {
                _convertingLinkedTrackId = newTrack.Id;
                try
                {
                    if (!string.IsNullOrWhiteSpace(_convertingCorrelationId))
                    {
                        RegisterCorrelationIdTrackLink(_convertingCorrelationId, newTrack.Id);
                    }
                }
                catch { /* ignore */ }
                try
                {
                    RegisterCorrelationTrackLink(_convertingWavPath!, newTrack.Id);
                }
                catch { /* ignore */ }
                LogService.Info($"[UI] Converting placeholder linked to new track. TrackId={newTrack.Id}, Title='{newTrack.Title}'");
            }
        }

        /// <summary>
        /// Called when the linked track is no longer pending. The correlation links go first, then
        /// the placeholder state, and the cleanup timer is stopped so it does not act on state that
        /// is already cleared.
        /// </summary>
        private void ClearConvertingPlaceholderForCompletedTrack(int linkedId)
        {
            try
            {
                ClearCorrelationTrackLink(linkedId);
                ClearCorrelationIdTrackLink(linkedId);
            }
            catch
            {
                // ignore mapping cleanup failures
            }

            ClearConvertingPlaceholderState();
            StopConvertingPlaceholderCleanupTimer();
            LogService.Info($"[UI] Converting placeholder released (track completed). TrackId={linkedId}");
        }

        /// <summary>
        /// Clearing IsConvertingPlaceholder on the row itself stops that view model from still
        /// being treated as a placeholder. The paths are reset to empty strings, so the
        /// IsNullOrWhiteSpace checks in the linking steps skip them until a new conversion begins.
        /// </summary>
        private void ClearConvertingPlaceholderState()
        {
            if (_convertingPlaceholder != null)
                _convertingPlaceholder.IsConvertingPlaceholder = false;

            _convertingPlaceholder = null;
            _convertingStartLocal = null;
            _convertingLinkedTrackId = null;
            _convertingWavPath = "";
            _convertingCorrelationId = "";
        }

        /// <summary>
        /// Maps database rows to view models in list order, reusing cached ones by Id so that bound
        /// rows and selection keep the same object. Tracks with non-positive Ids get a fresh,
        /// uncached view model on every call.
        /// </summary>
        private List<RecordedTrackViewModel> BuildLibraryTrackViewModels(
            List<RecordedTrack> tracks,
            int? suppressTrackId)
        {
            var effectiveTracks = suppressTrackId.HasValue
                ? tracks.Where(t => t.Id != suppressTrackId.Value).ToList()
                : tracks;

            var keepIds = new HashSet<int>();
            // The suppressed Id is kept even though it is filtered out of the list. Without this,
            // pruning would drop the view model prepared for the hidden track.
            if (suppressTrackId.HasValue && suppressTrackId.Value > 0)
                keepIds.Add(suppressTrackId.Value);

            var vms = new List<RecordedTrackViewModel>(effectiveTracks.Count);
            foreach (var db in effectiveTracks)
            {
                if (db.Id > 0)
                {
                    keepIds.Add(db.Id);

                    if (!_trackVmCache.TryGetValue(db.Id, out var vm))
                    {
                        vm = new RecordedTrackViewModel(db);
                        _trackVmCache[db.Id] = vm;
                    }
                    else
                    {
                        ApplyDbTrackToVm(vm, db);
                    }

                    vms.Add(vm);
                }
                else
                {
                    vms.Add(new RecordedTrackViewModel(db));
                }
            }

            // prune cache entries for removed tracks
            foreach (var id in _trackVmCache.Keys.ToList())
            {
                if (!keepIds.Contains(id))
                    _trackVmCache.Remove(id);
            }

            return vms;
        }

        /// <summary>
        /// Merges a database track into an existing view model. Recording rows and mismatched or
        /// non-positive Ids are skipped. Title, artist, album and cover follow one rule: the
        /// database value is written unless it is generic while the view model already holds a
        /// meaningful value, and an "Unidentified" status always overwrites. For example, a
        /// database title "Track 3" does not replace "Blue Moon", but "Blue Moon 2" does, and so
        /// does "Track 3" when the status is "Unidentified".
        /// </summary>
        private static void ApplyDbTrackToVm(RecordedTrackViewModel vm, RecordedTrack dbTrack)
        {
            if (vm.IsRecording)
                return;

            // normal update (finished recording etc.)
            // Avoid overwriting the currently in-progress converting placeholder.
            if (dbTrack.Id <= 0)
                return;

            // Only update if the IDs match (ignore placeholder negative IDs).
            if (vm.Id != dbTrack.Id)
                return;

            var dbTitle = dbTrack.Title ?? string.Empty;
            var dbArtist = dbTrack.Artist ?? string.Empty;
            var dbAlbum = dbTrack.Album ?? string.Empty;

            var isDbTitleGeneric = dbTitle.StartsWith("Track ", StringComparison.OrdinalIgnoreCase);
            var isVmTitleMeaningful = !string.IsNullOrWhiteSpace(vm.Title) &&
                                      !vm.Title.StartsWith("Track ", StringComparison.OrdinalIgnoreCase);
            if (dbTrack.RecognitionStatus == "Unidentified" || !isDbTitleGeneric || !isVmTitleMeaningful)
                vm.Title = dbTitle;

            var isDbArtistUnknown = string.IsNullOrWhiteSpace(dbArtist) || dbArtist.Equals("Unknown Artist", StringComparison.OrdinalIgnoreCase);
            var isVmArtistMeaningful = !string.IsNullOrWhiteSpace(vm.Artist) &&
                                       !vm.Artist.Equals("Unknown Artist", StringComparison.OrdinalIgnoreCase);
            if (dbTrack.RecognitionStatus == "Unidentified" || !isDbArtistUnknown || !isVmArtistMeaningful)
                vm.Artist = dbArtist;

            var isDbAlbumUnknown = string.IsNullOrWhiteSpace(dbAlbum) || dbAlbum.Equals("Unknown Album", StringComparison.OrdinalIgnoreCase);
            var isVmAlbumMeaningful = !string.IsNullOrWhiteSpace(vm.Album) &&
                                      !vm.Album.Equals("Unknown Album", StringComparison.OrdinalIgnoreCase);
            if (dbTrack.RecognitionStatus == "Unidentified" || !isDbAlbumUnknown || !isVmAlbumMeaningful)
                vm.Album = dbAlbum;
            // All other fields are copied from the database without condition.
            vm.Year = dbTrack.Year;
            vm.Genre = dbTrack.Genre;
            vm.RecordingSequence = dbTrack.RecordingSequence;
            vm.TrackNumber = dbTrack.TrackNumber;
            vm.DiscNumber = dbTrack.DiscNumber;
            vm.DurationSeconds = dbTrack.DurationSeconds;
            vm.DateAdded = dbTrack.DateAdded;
            vm.SegmentStartUtc = dbTrack.SegmentStartUtc;
            vm.SegmentEndUtc = dbTrack.SegmentEndUtc;

            vm.FilePath = dbTrack.FilePath;
            vm.Format = dbTrack.Format;
            vm.Bitrate = dbTrack.Bitrate;
            vm.SizeBytes = dbTrack.SizeBytes;

            vm.RecognitionStatus = dbTrack.RecognitionStatus;
            var dbCover = dbTrack.CoverArtUrl ?? string.Empty;
            var isDbCoverDefault = IsDefaultCoverUrl(dbCover);
            var isVmCoverMeaningful = !string.IsNullOrWhiteSpace(vm.CoverArtUrl) && !IsDefaultCoverUrl(vm.CoverArtUrl);
            if (dbTrack.RecognitionStatus == "Unidentified" || !isDbCoverDefault || !isVmCoverMeaningful)
                vm.CoverArtUrl = dbCover;
            vm.Lyrics = dbTrack.Lyrics;
        }

        /// <summary>
        /// Re-sorts and refreshes the current view without rebuilding the collection, so the
        /// existing row objects and their selection stay as they are. UpdatePlayButtonState runs
        /// after the UI callback is queued or run.
        /// </summary>
        private void RefreshCurrentLibraryViewInPlace()
        {
            RunOnUiThread(() =>
            {
                // Reapply current filter + sort in place to avoid altering selection semantics.
                if (LibraryGrid.ItemsSource is not ListCollectionView view)
                    return;

                ApplySortingToView(view);
                view.Refresh();
                ApplySortIndicator(null);
                UpdateLibraryCountText();
                ApplyLibraryScrollBarStyle();
            });

            UpdatePlayButtonState();
        }

        /// <summary>
        /// Removes the given Ids from the grid and from the view model cache. Null input, or input
        /// with no positive Ids, does nothing, and recording rows are never removed.
        /// </summary>
        private void RemoveTracksFromCurrentLibrary(IEnumerable<int> trackIds)
        {
            var ids = trackIds?.Where(id => id > 0).Distinct().ToHashSet() ?? new HashSet<int>();
            if (ids.Count == 0)
                return;

            RunOnUiThread(() =>
            {
                var toRemove = _uiTracks
                    .Where(vm => !vm.IsRecording && ids.Contains(vm.Id))
                    .ToList();

                foreach (var vm in toRemove)
                {
                    _uiTracks.Remove(vm);
                    _trackVmCache.Remove(vm.Id);
                }

                // If the current in-memory track was removed, clear local pointer (NotPlaying).
                if (_currentTrack != null && ids.Contains(_currentTrack.Id))
                    _currentTrack = null;

                if (LibraryGrid.ItemsSource is ListCollectionView view)
                {
                    ApplySortingToView(view);
                    view.Refresh();
                    ApplySortIndicator(null);
                    UpdateLibraryCountText();
                    ApplyLibraryScrollBarStyle();
                }
            });

            UpdatePlayButtonState();
        }

        /// <summary>
        /// Adds a new row for an unseen Id or merges the data into the cached view model. The view
        /// is then re-sorted, so a new row, which is appended at the end of _uiTracks, lands where
        /// the sort order places it.
        /// </summary>
        private void UpsertTrackInCurrentLibrary(RecordedTrack track)
        {
            if (track == null || track.Id <= 0)
                return;

            RunOnUiThread(() =>
            {
                if (!_trackVmCache.TryGetValue(track.Id, out var vm))
                {
                    vm = new RecordedTrackViewModel(track);
                    _trackVmCache[track.Id] = vm;
                    _uiTracks.Add(vm);
                }
                else
                {
                    ApplyDbTrackToVm(vm, track);
                }

                // The status is recomputed after the merge because it depends on the fields that
                // were just updated.
                vm.DisplayStatus = ResolveDisplayStatus(vm);

                if (LibraryGrid.ItemsSource is ListCollectionView view)
                {
                    ApplySortingToView(view);
                    view.Refresh();
                    ApplySortIndicator(null);
                    UpdateLibraryCountText();
                    ApplyLibraryScrollBarStyle();
                }
            });

            UpdatePlayButtonState();
        }

        /// <summary>
        /// Both the Loaded and SizeChanged handlers reapply the style, because the grid can rebuild
        /// its scroll bars when it is loaded or resized.
        /// </summary>
        private void LibraryGrid_Loaded(object sender, RoutedEventArgs e)
        {
            ApplyLibraryScrollBarStyle();
        }

        private void LibraryGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            ApplyLibraryScrollBarStyle();
        }

        /// <summary>
        /// Puts the MediaOverlayScrollBarStyle resource on the grid's vertical scroll bars. The
        /// work is queued at Loaded priority and UpdateLayout is forced first, so the template's
        /// scroll bars exist in the visual tree before they are searched. If the resource is not
        /// found, nothing changes.
        /// </summary>
        private void ApplyLibraryScrollBarStyle()
        {
            RunOnUiThread(() =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (LibraryGrid == null)
                        return;

                    LibraryGrid.UpdateLayout();

                    if (TryFindResource("MediaOverlayScrollBarStyle") is not Style scrollBarStyle)
                        return;

                    foreach (var bar in FindVisualChildren<ScrollBar>(LibraryGrid))
                    {
                        if (bar.Orientation != System.Windows.Controls.Orientation.Vertical)
                            continue;

                        bar.Style = scrollBarStyle;
                        bar.ApplyTemplate();
                    }
                }), DispatcherPriority.Loaded);
            });
        }

        /// <summary>
        /// Shows either the total count or "filtered of total", depending on whether the search box
        /// has text. For example, with 10 real tracks of which 3 pass the filter and a non-empty
        /// search, the filtered format gets 3 and 10. With an empty search, only 10 is shown, even
        /// if the view is filtered.
        /// </summary>
        private void UpdateLibraryCountText()
        {
            RunOnUiThread(() =>
            {
                if (LibraryCountText == null)
                    return;

                // Compute totals once.
                var totalCount = _uiTracks.Count(IsRealLibraryTrack);
                var filteredCount = totalCount;
                if (LibraryGrid?.ItemsSource is ListCollectionView filteredView)
                {
                    // Filtered view should reuse the same predicate (IsRealLibraryTrack).
                    filteredCount = filteredView.OfType<RecordedTrackViewModel>().Count(IsRealLibraryTrack);
                }

                var keyword = SearchBox?.Text?.Trim() ?? string.Empty;
                LibraryCountText.Text = string.IsNullOrWhiteSpace(keyword)
                    ? RF("LibraryCountTotalFmt", totalCount)
                    : RF("LibraryCountFilteredFmt", filteredCount, totalCount);
            });
        }

        /// <summary>
        /// This is the same rule CaptureLibrarySelectionSnapshot uses: recording rows and
        /// placeholder rows with non-positive Ids are not counted as library tracks.
        /// </summary>
        private static bool IsRealLibraryTrack(RecordedTrackViewModel track)
            => track != null && !track.IsRecording && track.Id > 0;

        /// <summary>
        /// Runs the query on a pool thread with its own short-lived, no-tracking context. A load
        /// error is logged and returns null, the same result as a missing row.
        /// </summary>
        private Task<RecordedTrack?> LoadSingleTrackFromDbAsync(int trackId)
        {
            return Task.Run(() =>
            {
                try
                {
                    using var db = new MusicDbContext();
                    return db.Tracks.AsNoTracking().FirstOrDefault(t => t.Id == trackId);
                }
                catch (Exception ex)
                {
                    LogService.Error($"[UI] Failed to load track from DB. TrackId={trackId}", ex);
                    return null;
                }
            });
        }

        /// <summary>
        /// Patches the visible row for one track from the database without reloading the list. The
        /// merge rules are the same as in ApplyDbTrackToVm, and DisplayStatus is recomputed as
        /// well. The result is false for a non-positive Id, a missing database row, no visible row
        /// or a recording row.
        /// </summary>
        private async Task<bool> TryRefreshSingleTrackInLibraryAsync(int trackId)
        {
            if (trackId <= 0)
                return false;

            // The await runs on the pool thread, and the grid is touched only inside RunOnUiThread
            // below.
            var dbTrack = await LoadSingleTrackFromDbAsync(trackId);
            if (dbTrack == null)
                return false;

            bool updated = false;

            RunOnUiThread(() =>
            {
                var existing = _uiTracks.FirstOrDefault(x => x.Id == trackId);
                if (existing == null)
                    return; // no visible row to patch

                if (existing.IsRecording)
                    return;

                var dbTitle = dbTrack.Title ?? string.Empty;
                var dbArtist = dbTrack.Artist ?? string.Empty;
                var dbAlbum = dbTrack.Album ?? string.Empty;

                var isDbTitleGeneric = dbTitle.StartsWith("Track ", StringComparison.OrdinalIgnoreCase);
                var isExistingMeaningful = !string.IsNullOrWhiteSpace(existing.Title) &&
                                           !existing.Title.StartsWith("Track ", StringComparison.OrdinalIgnoreCase);
                if (dbTrack.RecognitionStatus == "Unidentified" || !isDbTitleGeneric || !isExistingMeaningful)
                    existing.Title = dbTitle;

                var isDbArtistUnknown = string.IsNullOrWhiteSpace(dbArtist) || dbArtist.Equals("Unknown Artist", StringComparison.OrdinalIgnoreCase);
                var isExistingArtistMeaningful = !string.IsNullOrWhiteSpace(existing.Artist) &&
                                                  !existing.Artist.Equals("Unknown Artist", StringComparison.OrdinalIgnoreCase);
                if (dbTrack.RecognitionStatus == "Unidentified" || !isDbArtistUnknown || !isExistingArtistMeaningful)
                    existing.Artist = dbArtist;

                var isDbAlbumUnknown = string.IsNullOrWhiteSpace(dbAlbum) || dbAlbum.Equals("Unknown Album", StringComparison.OrdinalIgnoreCase);
                var isExistingAlbumMeaningful = !string.IsNullOrWhiteSpace(existing.Album) &&
                                                !existing.Album.Equals("Unknown Album", StringComparison.OrdinalIgnoreCase);
                if (dbTrack.RecognitionStatus == "Unidentified" || !isDbAlbumUnknown || !isExistingAlbumMeaningful)
                    existing.Album = dbAlbum;
                existing.Year = dbTrack.Year;
                existing.Genre = dbTrack.Genre;
                existing.RecordingSequence = dbTrack.RecordingSequence;
                existing.TrackNumber = dbTrack.TrackNumber;
                existing.DiscNumber = dbTrack.DiscNumber;
                existing.DurationSeconds = dbTrack.DurationSeconds;
                existing.DateAdded = dbTrack.DateAdded;
                existing.SegmentStartUtc = dbTrack.SegmentStartUtc;
                existing.SegmentEndUtc = dbTrack.SegmentEndUtc;
                existing.FilePath = dbTrack.FilePath;
                existing.Format = dbTrack.Format;
                existing.Bitrate = dbTrack.Bitrate;
                existing.SizeBytes = dbTrack.SizeBytes;
                existing.RecognitionStatus = dbTrack.RecognitionStatus;
                var dbCover = dbTrack.CoverArtUrl ?? string.Empty;
                var isDbCoverDefault = IsDefaultCoverUrl(dbCover);
                var isExistingCoverMeaningful = !string.IsNullOrWhiteSpace(existing.CoverArtUrl) && !IsDefaultCoverUrl(existing.CoverArtUrl);
                if (dbTrack.RecognitionStatus == "Unidentified" || !isDbCoverDefault || !isExistingCoverMeaningful)
                    existing.CoverArtUrl = dbCover;
                existing.Lyrics = dbTrack.Lyrics;
                existing.DisplayStatus = ResolveDisplayStatus(existing);

                updated = true;
            });

            return updated;
        }

        /// <summary>
        /// A convenience overload that passes null as the second argument to the two-argument load.
        /// </summary>
        private async Task LoadLibraryDataAsync(bool skipCleanup = false)
        {
            await LoadLibraryDataAsync(skipCleanup, null);
        }

        /// <summary>
        /// Maps a track to the text of its status column. The checks run in priority order, so a
        /// manual re-identify in progress overrides every recognition status.
        /// </summary>
        private string ResolveDisplayStatus(RecordedTrackViewModel track)
        {
            if (IsManualReIdentifyInProgress(track.Id))
                return R("StatusRefreshingSongInfo") ?? "Getting song info...";

            if (track.RecognitionStatus?.StartsWith("Recording", StringComparison.OrdinalIgnoreCase) == true)
                return R("StatusRecording") ?? "Recording";

            // Pending tracks show no status of their own; any "converting" text is shown on the
            // placeholder row.
            if (track.RecognitionStatus?.StartsWith("Pending", StringComparison.OrdinalIgnoreCase) == true)
                return string.Empty; // Showing the converting placeholder row only when a new ‘Converting’ row exists

            // The cover and lyrics markers are shown exactly as stored, with no localisation.
            if (track.RecognitionStatus == "Cover ✓" ||
                track.RecognitionStatus == "Cover ✗" ||
                track.RecognitionStatus == "Lyrics ✓" ||
                track.RecognitionStatus == "Lyrics ✗")
                return track.RecognitionStatus;

            if (track.RecognitionStatus?.StartsWith("Failed", StringComparison.OrdinalIgnoreCase) == true)
                return R("StatusFailed") ?? "No match";

            if (track.RecognitionStatus?.Equals("Unidentified", StringComparison.OrdinalIgnoreCase) == true)
                return R("StatusUnidentified") ?? "Not identified";

            var isIdentifiedByStatus = track.RecognitionStatus?.StartsWith("Identified", StringComparison.OrdinalIgnoreCase) == true;
            var hasMeaningfulArtistLocal = !string.IsNullOrWhiteSpace(track.Artist) &&
                                           !track.Artist.Equals("Unknown Artist", StringComparison.OrdinalIgnoreCase);
            var hasMeaningfulTitleLocal = !string.IsNullOrWhiteSpace(track.Title) &&
                                          !track.Title.StartsWith("Track ", StringComparison.OrdinalIgnoreCase);

            // A track counts as identified by its status, or by having both a real artist and a
            // non-generic title. For example, a null status with artist "Adele" and title "Hello"
            // shows Identified, while the title "Track 7" gives an empty status.
            if (isIdentifiedByStatus || (hasMeaningfulArtistLocal && hasMeaningfulTitleLocal))
                return R("StatusIdentified") ?? "Identified";

            return string.Empty;
        }
    }
}
