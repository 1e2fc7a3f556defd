/*
 * Builds the per-row context menu for the library grid and rebuilds the library view whenever
 * track data changes. Rows get a freshly built menu when their container loads and again on a
 * language switch, and the merge item's handler is wired inline. A refresh request either takes a
 * light Silence path, which patches cached view models from the database, or goes through
 * LoadLibraryDataAsync. BindLibraryView then runs on the UI thread: it drops stale results by
 * request id, rebuilds _uiTracks, inserts the recording and converting placeholders, applies the
 * filter and sort, and restores the selection. A one-shot DispatcherTimer keeps re-requesting
 * refreshes until the converting placeholder's visibility window decides its removal.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shell;
using System.Windows.Threading;
using PrivoTra.Core;
using PrivoTra.Core.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using PrivoTra.ViewModels;
using NAudio.Wave;
using TagLib;

namespace PrivoTra;

public partial class MainWindow : Window
{
    /// <summary>
    /// Creates a brand-new menu on every call, so no menu or closure is shared between rows.
    /// Headers are resolved through R at build time, which is why a language switch has to rebuild
    /// menus on rows that already exist.
    /// </summary>
    private System.Windows.Controls.ContextMenu BuildLibraryRowContextMenu()
    {
        var menu = new System.Windows.Controls.ContextMenu();
        menu.Style = (Style)FindResource("AppContextMenuStyle");
        // Registering the item style under the MenuItem type key lets every MenuItem added below
        // pick it up implicitly. FindResource throws if a key is absent.
        menu.Resources.Add(typeof(MenuItem), (Style)FindResource("AppContextMenuItemStyle"));

        var sepStyle = (Style)FindResource("AppContextMenuSeparatorStyle");
        // Only the Delete item uses this brush, as its foreground colour.
        var errorBrush = (Brush)FindResource("ErrorBrush");

        var openFolderItem = new MenuItem { Header = R("MenuOpenFolder") };
        openFolderItem.Click += OpenFolder_Click;
        menu.Items.Add(openFolderItem);

        menu.Items.Add(new Separator { Style = sepStyle });

        var editMenuItem = new MenuItem { Header = R("MenuEdit") };
        editMenuItem.Click += EditMenuItem_Click;
        menu.Items.Add(editMenuItem);

        var copyItem = new MenuItem { Header = R("MenuCopyMetadata") };
        copyItem.Click += CopyMetadata_Click;
        menu.Items.Add(copyItem);

        var pasteItem = new MenuItem { Header = R("MenuPasteMetadata") };
        pasteItem.Click += PasteMetadata_Click;
        menu.Items.Add(pasteItem);

        var batchEditItem = new MenuItem { Header = R("MenuBatchEdit") };
        batchEditItem.Click += BatchEditMetadata_Click;
        menu.Items.Add(batchEditItem);

        menu.Items.Add(new Separator { Style = sepStyle });

        var reIdItem = new MenuItem { Header = R("MenuReID") };
        reIdItem.Click += ReIdentify_Click;
        menu.Items.Add(reIdItem);

        var reCoverItem = new MenuItem { Header = R("MenuReCover") };
        reCoverItem.Click += ReCover_Click;
        menu.Items.Add(reCoverItem);

        var reLyricsItem = new MenuItem { Header = R("MenuReLyrics") };
        reLyricsItem.Click += ReLyrics_Click;
        menu.Items.Add(reLyricsItem);

        menu.Items.Add(new Separator { Style = sepStyle });

        var makeRingtoneItem = new MenuItem { Header = R("MenuMakeRingtone") };
        makeRingtoneItem.Click += MakeRingtone_Click;
        menu.Items.Add(makeRingtoneItem);

        menu.Items.Add(new Separator { Style = sepStyle });

        // Merge Tracks
        var mergeItem = new MenuItem { Header = R("MenuMerge") };
        // Enablement is recomputed each time the menu opens, because the selection can change
        // between openings; if reading SelectedItems throws, the item is simply disabled.
        menu.Opened += (s, e) =>
        {
            try { mergeItem.IsEnabled = LibraryGrid.SelectedItems.Count >= 2; }
            catch { mergeItem.IsEnabled = false; }
        };
        mergeItem.Click += async (s, ev) =>
        {
            // The selection is snapshotted before any await, so selection changes during the merge
            // do not alter which tracks are merged or whose status is reset.
            var selectedTracks = LibraryGrid.SelectedItems.Cast<RecordedTrackViewModel>().ToList();
            // Repeats the Opened check because the selection may shrink between opening the menu
            // and clicking the item.
            if (selectedTracks.Count < 2) return;

            // When the helper reports that the tracks are not ready, the handler leaves before
            // touching any status.
            if (TryBlockContextActionIfTracksNotReady(selectedTracks))
                return;

            // Statuses are set before the await so the rows show progress, and the item is
            // disabled to prevent a second merge from this menu while one is running.
            foreach (var vm in selectedTracks)
                vm.DisplayStatus = R("StatusMerging");
            mergeItem.IsEnabled = false;
            try
            {
                // A missing service is turned into an exception so the catch block resets the
                // statuses and shows the error dialog.
                if (_recordingService.TrackMergeService == null)
                    throw new InvalidOperationException("TrackMergeService is not initialized.");

                // Passing CancellationToken.None means the merge cannot be cancelled from the UI
                // once it starts.
                var mergedId = await _recordingService.TrackMergeService.MergeTracksAsync(
                    selectedTracks.Select(t => t.Id).ToList(),
                    CancellationToken.None);

                // A null id means no merged track exists, so only the temporary statuses are
                // cleared.
                if (mergedId.HasValue)
                {
                    // The refresh is awaited, so the lookup below searches the list that the
                    // refresh rebuilds. If the merged id is not found there, the status and focus
                    // steps are skipped.
                    await RequestLibraryRefreshAsync(LibraryRefreshReason.UserAction, skipCleanup: true);

                    var mergedTrack = _uiTracks.FirstOrDefault(x => x.Id == mergedId.Value);
                    if (mergedTrack != null)
                    {
                        mergedTrack.DisplayStatus = R("StatusMerged");
                        FocusTrackInLibraryGrid(mergedTrack);
                    }
                }
                else
                {
                    // These are the view models captured before the merge; clearing them removes
                    // the "merging" text.
                    foreach (var vm in selectedTracks)
                        vm.DisplayStatus = string.Empty;
                }
            }
            catch (Exception ex)
            {
                foreach (var vm in selectedTracks)
                    vm.DisplayStatus = string.Empty;
                ShowStyledMessage(RF("MsgProcessFailedFmt", ex.Message),
                    R("DlgError"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Re-enabled on every outcome; the Opened handler recalculates it from the
                // selection the next time the menu opens.
                mergeItem.IsEnabled = true;
            }
        };
        menu.Items.Add(mergeItem);

        menu.Items.Add(new Separator { Style = sepStyle });

        var removeItem = new MenuItem { Header = R("MenuRemoveFromList") };
        removeItem.Click += RemoveFromListMenuItem_Click;
        menu.Items.Add(removeItem);

        var deleteItem = new MenuItem { Header = R("MenuDelete"), Foreground = errorBrush };
        deleteItem.Click += DeleteMenuItem_Click;
        menu.Items.Add(deleteItem);

        return menu;
    }

    /// <summary>
    /// language switch 시점에 이미 존재하는 행 컨텍스트 메뉴도 현재 언어로 즉시 다시 만듭니다.
    /// 이 메서드가 없으면 새로 생성되는 행만 새 언어를 사용하고 기존 행은 이전 언어 메뉴를 유지합니다.
    /// </summary>
    private void RefreshLibraryContextMenusForCurrentLanguage()
    {
        try
        {
            if (LibraryGrid == null)
                return;

            foreach (var item in LibraryGrid.Items)
            {
                // Only realized rows have a container. Rows not yet generated return null here and
                // receive a current-language menu through LibraryGrid_LoadingRow when they are
                // created.
                if (LibraryGrid.ItemContainerGenerator.ContainerFromItem(item) is DataGridRow row)
                    row.ContextMenu = BuildLibraryRowContextMenu();
            }
        }
        catch (Exception ex)
        {
            // A failure is only logged, so the rest of the language switch still proceeds.
            LogService.Warning($"[UI] Failed to refresh library context menus for language switch: {ex.Message}");
        }
    }

    private void LibraryGrid_LoadingRow(object sender, DataGridRowEventArgs e)
    {
        // LoadingRow also fires for recycled containers, so opacity and font style are reset to
        // defaults first. Otherwise a row that once showed a recording track would stay dimmed and
        // italic.
        e.Row.ContextMenu = BuildLibraryRowContextMenu();
        e.Row.Opacity = 1.0;
        e.Row.FontStyle = FontStyles.Normal;

        if (e.Row.DataContext is RecordedTrackViewModel vm)
        {
            // Apply opacity for in-progress tracks
            if (vm.IsRecording)
            {
                e.Row.Opacity = 0.6;
                e.Row.FontStyle = FontStyles.Italic;
            }
        }
    }

    /// <summary>
    /// Silence requests without forceReload take a patch-only path. Every other case is logged and
    /// handed to LoadLibraryDataAsync, which carries skipCleanup and the search snapshot.
    /// </summary>
    private Task RequestLibraryRefreshAsync(
        LibraryRefreshReason reason,
        bool skipCleanup = false,
        string? searchTextSnapshot = null,
        bool forceReload = false)
    {
        // Silence 이벤트는 최소 갱신 경로를 탑니다.
        if (reason == LibraryRefreshReason.Silence && !forceReload)
        {
            // The reload runs off the UI thread. Only view models already held in _trackVmCache
            // are updated, so new tracks are not added and removed tracks are not dropped on this
            // path. skipCleanup and searchTextSnapshot are ignored here.
            return Task.Run(async () =>
            {
                var tracks = await LoadTracksFromDbAsync();

                RunOnUiThread(() =>
                {
                    foreach (var t in tracks)
                    {
                        if (_trackVmCache.TryGetValue(t.Id, out var existingVm))
                        {
                            ApplyDbTrackToVm(existingVm, t);
                        }
                    }

                    // Refresh re-evaluates the sort and filter against the patched values, and the
                    // sort indicator is then re-applied to the columns.
                    var lcv = LibraryGrid.ItemsSource as System.Windows.Data.ListCollectionView;
                    if (lcv != null)
                    {
                        lcv.Refresh();
                        ApplySortIndicator(null);
                    }
                });
            });
        }

        LogService.Info($"[UI] LibraryRefresh requested: {reason}, skipCleanup={skipCleanup}");
        return LoadLibraryDataAsync(skipCleanup, searchTextSnapshot);
    }

    private void RequestLibraryRefresh(
        LibraryRefreshReason reason,
        bool skipCleanup = false,
        string? searchTextSnapshot = null)
    {
        // Fire-and-forget wrapper: the task is discarded, so its completion and any exception are
        // not observed by the caller.
        _ = RequestLibraryRefreshAsync(reason, skipCleanup, searchTextSnapshot);
    }

    private Task<List<RecordedTrack>> LoadTracksFromDbAsync()
    {
        return Task.Run(() =>
        {
            // Each call opens its own context and disposes it on return. Because of AsNoTracking,
            // the returned entities are detached and not tracked by it.
            using var db = new MusicDbContext();
            var tracks = db.Tracks
                .AsNoTracking()
                .OrderByDescending(t => t.Id)
                .ToList();

            // Null string columns are normalised to empty strings, so consumers downstream can
            // treat these fields as non-null.
            foreach (var t in tracks)
            {
                t.Title ??= string.Empty;
                t.Artist ??= string.Empty;
                t.Album ??= string.Empty;
                t.Year ??= string.Empty;
                t.Genre ??= string.Empty;
                t.CorrelationId ??= string.Empty;
                t.FilePath ??= string.Empty;
                t.Format ??= string.Empty;
                t.RecognitionStatus ??= string.Empty;
                t.CoverArtUrl ??= string.Empty;
            }

            return tracks;
        });
    }
    private void StartConvertingPlaceholderCleanupTimer(TimeSpan due)
    {
        // The due time is clamped to a floor, so a remaining time of 12 ms becomes 50 ms and
        // negative values also become 50 ms.
        if (due < TimeSpan.FromMilliseconds(50))
            due = TimeSpan.FromMilliseconds(50);

        // The timer is created lazily, and its Tick handler is attached only once.
        if (_convertingPlaceholderCleanupTimer == null)
        {
            _convertingPlaceholderCleanupTimer = new DispatcherTimer();
            _convertingPlaceholderCleanupTimer.Tick += ConvertingPlaceholderCleanupTimer_Tick;
        }

        _convertingPlaceholderCleanupTimer.Interval = due;
        // Stop followed by Start restarts the countdown with the new interval, so each call
        // replaces any earlier pending due time.
        _convertingPlaceholderCleanupTimer.Stop();
        _convertingPlaceholderCleanupTimer.Start();
    }

    private void StopConvertingPlaceholderCleanupTimer()
    {
        _convertingPlaceholderCleanupTimer?.Stop();
    }

    private void ConvertingPlaceholderCleanupTimer_Tick(object? sender, EventArgs e)
    {
        // Stopping first makes each arming fire only once. The refresh below re-runs the
        // placeholder checks in BindLibraryView, which may re-arm the timer.
        StopConvertingPlaceholderCleanupTimer();

        // placeholder가 아직 살아있는 경우만 정리 재시도
        if (_convertingPlaceholder != null && _convertingStartLocal.HasValue)
        {
            RequestLibraryRefresh(LibraryRefreshReason.RecordingServiceRefresh, skipCleanup: true);
        }
    }

    private void BindLibraryView(long requestId, List<RecordedTrack> tracks, string? searchTextSnapshot)
    {
        LogService.Info($"[UI] Library refreshed: {tracks.Count} tracks");

        RunOnUiThread(() =>
        {
            // Only the most recent load request may bind. A slower, older load that finishes late
            // sees a newer id and is dropped. Volatile.Read is used because the id is written from
            // outside this closure.
            if (requestId != Volatile.Read(ref _libraryLoadRequestId))
                return;

            // The selection is captured before _uiTracks is cleared, because clearing the
            // collection discards the grid's selection.
            var (selectedIdsSnapshot, selectedItemIdSnapshot) = CaptureLibrarySelectionSnapshot();
            LogService.Info($"[UI] Current sort preference before refresh: {_lastUserSortColumn ?? _currentSortColumn ?? "(null)"} {(_lastUserSortDirection ?? _currentSortDirection)?.ToString() ?? "(null)"}");

            var suppressedPlaceholderTrackId = ResolveConvertingPlaceholderSuppressedTrackId(tracks);
            var mappedTracks = BuildLibraryTrackViewModels(tracks, suppressedPlaceholderTrackId);

            // The collection is cleared and refilled in place rather than replaced, so an existing
            // ListCollectionView over _uiTracks stays valid; see the SourceCollection check below.
            _uiTracks.Clear();
            foreach (var t in mappedTracks)
                _uiTracks.Add(t);

            foreach (var t in _uiTracks)
                t.DisplayStatus = ResolveDisplayStatus(t);

            LogService.Info($"[UI] Placeholder snapshot: recordingActive={_isRecordingActive}, listening={_isListening}, recordingPlaceholderNull={_recordingPlaceholder == null}, convertingPlaceholderNull={_convertingPlaceholder == null}, convertingStart={_convertingStartLocal?.ToString("O") ?? "(null)"}");

            if (_convertingPlaceholder != null && _convertingStartLocal.HasValue)
            {
                // A new track counts as present if a linked id is already known, or if any loaded
                // row's CorrelationId matches the converting one, compared case-insensitively.
                bool hasNewTrack =
                    _convertingLinkedTrackId.HasValue ||
                    (!string.IsNullOrWhiteSpace(_convertingCorrelationId) &&
                     tracks.Any(t => !string.IsNullOrWhiteSpace(t.CorrelationId) &&
                                     string.Equals(t.CorrelationId, _convertingCorrelationId, StringComparison.OrdinalIgnoreCase)));

                var elapsedMs = (DateTime.Now - _convertingStartLocal.Value).TotalMilliseconds;
                const double minVisibleMs = ConvertingPlaceholderMinVisibleMs;
                const double maxVisibleMs = ConvertingPlaceholderMaxWaitMs;

                LogService.Info($"[UI] Converting placeholder check: hasNewTrack={hasNewTrack}, convertingStart={_convertingStartLocal.Value:O}");

                // The maximum wait is checked first and overrides everything else. Below it, a
                // linked track keeps the row until the maximum. A correlation-only match clears
                // the row once the minimum has elapsed. With no match, the row waits for the
                // maximum.
                if (elapsedMs >= maxVisibleMs)
                {
                    ClearConvertingPlaceholderState();
                    StopConvertingPlaceholderCleanupTimer();
                    LogService.Info($"[UI] Converting placeholder cleared (max wait exceeded). ElapsedMs={elapsedMs:0}");
                }
                else if (hasNewTrack)
                {
                    if (_convertingLinkedTrackId.HasValue)
                    {
                        // 최종 파일이 DB에 나타났더라도, 표시상 컨버팅 행은 3분 타임리밋까지 유지
                        var retainMs = Math.Max(50, maxVisibleMs - elapsedMs);
                        StartConvertingPlaceholderCleanupTimer(TimeSpan.FromMilliseconds(retainMs));
                        LogService.Info($"[UI] Converting placeholder linked, retained. TrackId={_convertingLinkedTrackId.Value}, ElapsedMs={elapsedMs:0}");
                    }
                    else if (elapsedMs >= minVisibleMs)
                    {
                        ClearConvertingPlaceholderState();
                        StopConvertingPlaceholderCleanupTimer();
                        LogService.Info("[UI] Converting placeholder cleared (min visible satisfied). ");
                    }
                    else
                    {
                        // Example with a 1500 ms minimum and 400 ms elapsed: the timer is armed
                        // for 1100 ms. The refresh after the tick reaches the clearing branch.
                        var remainMs = minVisibleMs - elapsedMs;
                        StartConvertingPlaceholderCleanupTimer(TimeSpan.FromMilliseconds(remainMs));
                        LogService.Info($"[UI] Converting placeholder retained (min visible pending). RemainingMs={remainMs:0}");
                    }
                }
                else
                {
                    // 새 파일이 아직 안 보였거나 계속 녹음 중이라 DB 반영이 늦는 경우는
                    // MaxVisible(180초)까지 placeholder를 붙잡아 두고 타임아웃 시 정리
                    var nextCleanupTimerMs = Math.Max(50, maxVisibleMs - elapsedMs);
                    StartConvertingPlaceholderCleanupTimer(TimeSpan.FromMilliseconds(nextCleanupTimerMs));
                    LogService.Info($"[UI] Converting placeholder pending (no new track yet). NextCheckMs={nextCleanupTimerMs:0}");
                }
            }
            else
            {
                // With no live converting placeholder, any pending cleanup timer is cancelled.
                StopConvertingPlaceholderCleanupTimer();
            }

            // The recording placeholder is shown at the top only while recording is active and not
            // in listening mode.
            if (_isRecordingActive && !_isListening && _recordingPlaceholder != null)
            {
                LogService.Info("[UI] Inserting Recording placeholder at position 0");
                _uiTracks.Insert(0, _recordingPlaceholder);
            }

            // The Contains check prevents a duplicate row. The converting row goes directly below
            // the recording placeholder when that placeholder is present, or at index 0 otherwise.
            if (_convertingPlaceholder != null && !_uiTracks.Contains(_convertingPlaceholder))
            {
                int insertIndex = 0;

                if (_isRecordingActive && !_isListening && _recordingPlaceholder != null && _uiTracks.Contains(_recordingPlaceholder))
                {
                    // The list already holds the recording placeholder, so Count is at least 1 and
                    // the index resolves to 1.
                    insertIndex = Math.Min(1, _uiTracks.Count);
                }

                LogService.Info($"[UI] Inserting Converting placeholder at position {insertIndex}");
                _uiTracks.Insert(insertIndex, _convertingPlaceholder);
            }

            System.Windows.Data.ListCollectionView? view = LibraryGrid.ItemsSource as System.Windows.Data.ListCollectionView;
            // The existing view is reused when it already wraps _uiTracks, which keeps its sort
            // descriptions. Otherwise a new view is built over the collection.
            if (view == null || view.SourceCollection != _uiTracks)
            {
                view = new System.Windows.Data.ListCollectionView(_uiTracks);
            }

            if (!string.IsNullOrEmpty(searchTextSnapshot))
            {
                // The filter captures this refresh's search snapshot. Recording rows always pass;
                // other rows match on a case-insensitive substring of the display title, title,
                // artist or album. Items that are not track view models are hidden.
                view.Filter = obj =>
                {
                    if (obj is RecordedTrackViewModel vm)
                    {
                        if (vm.IsRecording) return true;

                        return vm.DisplayTitle.Contains(searchTextSnapshot, StringComparison.OrdinalIgnoreCase)
                               || vm.Title.Contains(searchTextSnapshot, StringComparison.OrdinalIgnoreCase)
                               || vm.Artist.Contains(searchTextSnapshot, StringComparison.OrdinalIgnoreCase)
                               || vm.Album.Contains(searchTextSnapshot, StringComparison.OrdinalIgnoreCase);
                    }
                    return false;
                };
            }
            else
            {
                view.Filter = null;
            }

            foreach (var column in LibraryGrid.Columns)
            {
                // Column arrows are cleared here; ApplySortIndicator sets them again after sorting
                // has been applied.
                column.SortDirection = null;
            }

            // ItemsSource is only reassigned when the view object actually changed, which avoids
            // rebinding the grid on every refresh.
            if (LibraryGrid.ItemsSource != view)
            {
                LibraryGrid.ItemsSource = view;
            }

            ApplySortingToView(view);
            LogService.Info($"[UI] SortDescriptions after ApplySortingToView: {view.SortDescriptions.Count}");
            for (int i = 0; i < view.SortDescriptions.Count; i++)
            {
                var sd = view.SortDescriptions[i];
                LogService.Info($"[UI] ViewSort[{i}]: {sd.PropertyName} {sd.Direction}");
            }
            // The view is refreshed after the sort descriptions are applied, so the filter and the
            // sort take effect in one pass.
            view.Refresh();
            UpdateLibraryCountText();
            ApplyLibraryScrollBarStyle();

            try
            {
                var currentView = LibraryGrid.ItemsSource as System.Windows.Data.ListCollectionView;
                if (currentView != null)
                {
                    LogService.Info($"[UI] ItemsSource view match: {ReferenceEquals(currentView, view)}");
                    LogService.Info($"[UI] SortDescriptions count after refresh: {currentView.SortDescriptions.Count}");

                    for (int i = 0; i < currentView.SortDescriptions.Count; i++)
                    {
                        var sd = currentView.SortDescriptions[i];
                        LogService.Info($"[UI] SortDescriptions[{i}]: {sd.PropertyName} {sd.Direction}");
                    }

                    // Diagnostics only: logs the sort key of the first five non-recording rows in
                    // view order. The surrounding catch keeps a diagnostic failure from stopping
                    // the bind.
                    if (TryGetEffectiveUserSort(out var sortColumn, out var sortDir))
                    {
                        int previewCount = 0;
                        foreach (var item in currentView)
                        {
                            if (item is not RecordedTrackViewModel row) continue;
                            if (row.IsRecording) continue;

                            var key = sortColumn switch
                            {
                                nameof(RecordedTrackViewModel.DurationSeconds) => row.DurationSeconds.ToString("0.###"),
                                nameof(RecordedTrackViewModel.DateAdded) => row.DateAdded.ToString("O"),
                                nameof(RecordedTrackViewModel.Id) => row.Id.ToString(),
                                nameof(RecordedTrackViewModel.DisplayTitle) => row.DisplayTitle,
                                nameof(RecordedTrackViewModel.Artist) => row.Artist,
                                nameof(RecordedTrackViewModel.Album) => row.Album,
                                nameof(RecordedTrackViewModel.DisplayStatus) => row.DisplayStatus,
                                _ => ""
                            };

                            LogService.Info($"[UI] SortedRow[{previewCount}]: Id={row.Id}, Key({sortColumn})='{key}'");
                            previewCount++;
                            if (previewCount >= 5) break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogService.Warning($"[UI] Sort diagnostic failed: {ex.Message}");
            }

            ApplySortIndicator(null);

            // 새로고침 후 이전 다중 선택 상태나 마지막 선택 행을 복원합니다.
            try
            {
                // An empty snapshot clears any selection that the rebind left behind.
                if (selectedIdsSnapshot.Count == 0)
                {
                    LibraryGrid.SelectedItems.Clear();
                    LibraryGrid.SelectedItem = null;
                }
                else
                {
                    // Ids are matched against the rebuilt view models, excluding recording rows.
                    // This maps the selection onto the new instances, and placeholders are never
                    // reselected.
                    var candidates = _uiTracks
                        .Where(vm => !vm.IsRecording && selectedIdsSnapshot.Contains(vm.Id))
                        .ToList();

                    if (candidates.Count > 0)
                    {
                        LibraryGrid.SelectedItems.Clear();
                        foreach (var vm in candidates)
                        {
                            LibraryGrid.SelectedItems.Add(vm);
                        }

                        var active = selectedItemIdSnapshot.HasValue
                            ? candidates.FirstOrDefault(x => x.Id == selectedItemIdSnapshot.Value)
                            : null;

                        // The previously current item becomes SelectedItem again if it survived
                        // the refresh. Otherwise the first surviving candidate takes that role.
                        LibraryGrid.SelectedItem = active ?? candidates[0];
                    }
                    else
                    {
                        // None of the previously selected tracks remain, so the selection is
                        // cleared rather than left on unrelated rows.
                        LibraryGrid.SelectedItems.Clear();
                        LibraryGrid.SelectedItem = null;
                    }
                }
            }
            catch
            {
                // 선택 복원 중 예외는 무시합니다.
            }
        });
    }
}
