using PrivoTra.Core.Data;
using PrivoTra.Services;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Animation;
using System.Windows.Shell;
using System.Windows.Threading;
using Parallel = System.Threading.Tasks.Parallel;
using System.Security.Cryptography;
using PrivoTra.ViewModels;
using PrivoTra.Core.Models;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel;
using System.Windows.Documents;

namespace PrivoTra
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Loads tracks and binds them to the grid. On a database or bind failure it logs, shows an
        /// error toast and returns early, so no cleanup is scheduled and the transport buttons are
        /// not updated. A null searchTextSnapshot means the current search box text is read here.
        /// </summary>
        private async Task LoadLibraryDataAsync(bool skipCleanup = false, string? searchTextSnapshot = null)
        {
            // Taken before the first await, so overlapping calls get increasing numbers (for
            // example 1 and 2), and BindLibraryView receives the number of the call it belongs to.
            long requestId = Interlocked.Increment(ref _libraryLoadRequestId);
            if (searchTextSnapshot == null)
            {
                // SearchBox is a WPF control and must be read on its own thread. Off that thread,
                // Dispatcher.Invoke blocks until the UI thread returns the trimmed text.
                if (Dispatcher.CheckAccess())
                {
                    searchTextSnapshot = SearchBox.Text.Trim();
                }
                else
                {
                    searchTextSnapshot = Dispatcher.Invoke<string>(() => SearchBox.Text.Trim());
                }
            }

            List<RecordedTrack> tracks;
            try
            {
                tracks = await LoadTracksFromDbAsync();
            }
            catch (Exception ex)
            {
                LogService.Error("[UI] Failed to load library tracks from DB", ex);
                RunOnUiThread(() =>
                {
                    // The empty catch keeps a failing toast from throwing out of the UI callback
                    // after the load error has already been logged.
                    try { ShowToastByKey("ErrLibraryLoadFailed", StatusMessageType.Error); } catch { }
                });
                return;
            }

            try
            {
                BindLibraryView(requestId, tracks, searchTextSnapshot);
            }
            catch (Exception ex)
            {
                LogService.Error("[UI] Failed to bind library view", ex);
                RunOnUiThread(() =>
                {
                    try { ShowToastByKey("ErrLibraryLoadFailed", StatusMessageType.Error); } catch { }
                });
                return;
            }

            // Fire-and-forget cleanup 5 seconds after the load. CheckAndCleanLibraryAsync
            // refreshes with skipCleanup: true, so a reload caused by cleanup does not schedule
            // yet another cleanup.
            if (!skipCleanup)
            {
                _ = Task.Run(async () =>
                {
                    await Task.Delay(5000);
                    await CheckAndCleanLibraryAsync();
                });
            }
            UpdatePlayButtonState();
        }
        /// <summary>
        /// Enables controls from current state. Play needs at least one row that is not recording
        /// and has Id &gt; 0, so rows with Id 0 or below never enable it. Prev/Next need a playable
        /// neighbour of the current track in direction -1 or +1. Stop and the progress slider need
        /// a player.
        /// </summary>
        private void UpdatePlayButtonState()
        {
            RunOnUiThread(() =>
            {
                bool hasChoices = _uiTracks.Any(t => !t.IsRecording && t.Id > 0);
                if (PlayPauseBtn != null) PlayPauseBtn.IsEnabled = hasChoices;
                if (PrevBtn != null) PrevBtn.IsEnabled = _currentTrack != null && FindAdjacentPlayableTrack(_currentTrack, -1) != null;
                if (NextBtn != null) NextBtn.IsEnabled = _currentTrack != null && FindAdjacentPlayableTrack(_currentTrack, 1) != null;
                if (StopBtn != null) StopBtn.IsEnabled = _player != null;
                if (LyricsBtn != null) LyricsBtn.IsEnabled = _currentTrack != null; // Enabled if track selected
                if (ProgressSlider != null) ProgressSlider.IsEnabled = _player != null;
            });
        }
        /// <summary>
        /// Runs the store's check-and-clean under LibraryMutationCoordinator.Gate, so it never
        /// overlaps other code holding that gate. The work runs on the thread pool, and the finally
        /// block releases the gate even if the store throws. A refresh is requested only after the
        /// release, and only when the store reports that it changed something.
        /// </summary>
        private async Task CheckAndCleanLibraryAsync()
        {
            bool needsRefresh = false;
            await LibraryMutationCoordinator.Gate.WaitAsync();
            try
            {
                await Task.Run(() =>
                {
                    needsRefresh = AudioLibraryStore.CheckAndCleanLibrary();
                });
            }
            finally
            {
                LibraryMutationCoordinator.Gate.Release();
            }

            if (needsRefresh)
            {
                LogService.Info("[Cleanup] Data cleaned, refreshing UI...");
                await RequestLibraryRefreshAsync(LibraryRefreshReason.Cleanup, skipCleanup: true);
            }
        }

        /// <summary>
        /// Resolves the sort to show, in priority order: the last header-click choice (only when
        /// the preference flag is set and both parts are present), then the current sort
        /// column/direction, else false. On false the out values are an empty column and Ascending,
        /// which callers must not apply.
        /// </summary>
        private bool TryGetEffectiveUserSort(out string column, out System.ComponentModel.ListSortDirection direction)
        {
            if (_hasUserSortPreference &&
                !string.IsNullOrEmpty(_lastUserSortColumn) &&
                _lastUserSortDirection.HasValue)
            {
                column = _lastUserSortColumn;
                direction = _lastUserSortDirection.Value;
                return true;
            }

            if (!string.IsNullOrEmpty(_currentSortColumn) && _currentSortDirection.HasValue)
            {
                column = _currentSortColumn;
                direction = _currentSortDirection.Value;
                return true;
            }

            column = string.Empty;
            direction = System.ComponentModel.ListSortDirection.Ascending;
            return false;
        }

        /// <summary>
        /// Adopts a sort already on the view as the current sort, but only while the user has not
        /// clicked a header. Returns true whenever a usable sort description was found, even when
        /// the current sort is left unchanged.
        /// </summary>
        private bool TryCaptureUserSortingFromCurrentView()
        {
            if (_hasUserSortPreference)
            {
                return false;
            }

            if (!(LibraryGrid.ItemsSource is ListCollectionView view))
            {
                return false;
            }

            string? userColumn = null;
            System.ComponentModel.ListSortDirection? userDirection = null;

            // The first description that has a property name and is not the recording key wins.
            // The recording key is skipped because ApplySortingToView always puts it first, so it
            // is never a user choice.
            foreach (var sort in view.SortDescriptions)
            {
                if (string.IsNullOrEmpty(sort.PropertyName))
                {
                    continue;
                }

                if (sort.PropertyName.Equals(RecordingSortPropertyName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                userColumn = sort.PropertyName;
                userDirection = sort.Direction;
                break;
            }

            if (string.IsNullOrEmpty(userColumn) || !userDirection.HasValue)
            {
                return false;
            }

            // A captured default column does not replace a non-default current column. For
            // example, current "Artist" with captured default keeps Artist, while a current column
            // that is empty or the default takes the captured value.
            bool capturedColumnIsDefault = userColumn.Equals(DefaultSortPropertyName, StringComparison.OrdinalIgnoreCase);
            bool currentColumnIsDefault = string.IsNullOrEmpty(_currentSortColumn) || _currentSortColumn.Equals(DefaultSortPropertyName, StringComparison.OrdinalIgnoreCase);
            
            if (!capturedColumnIsDefault || currentColumnIsDefault)
            {
                _currentSortColumn = userColumn;
                _currentSortDirection = userDirection;
            }
            LogService.Info($"[UI] Captured existing sorting: {userColumn} {userDirection}");
            return true;
        }

        /// <summary>
        /// Builds the view's sort chain inside DeferRefresh, so the view re-sorts once when the
        /// block ends instead of after each change. The recording key, descending, always comes
        /// first, so the user's column orders rows only within each recording group.
        /// </summary>
        private void ApplySortingToView(ListCollectionView view)
        {
            using (view.DeferRefresh())
            {
                view.SortDescriptions.Clear();
                view.SortDescriptions.Add(new System.ComponentModel.SortDescription(RecordingSortPropertyName, System.ComponentModel.ListSortDirection.Descending));

                if (TryGetEffectiveUserSort(out string userColumn, out var userDirection))
                {
                    view.SortDescriptions.Add(new System.ComponentModel.SortDescription(userColumn, userDirection));
                    // The default column is added as a descending tie-breaker after any other user
                    // column. It is not added twice when the user column already is the default.
                    if (!userColumn.Equals(DefaultSortPropertyName, StringComparison.OrdinalIgnoreCase))
                    {
                        view.SortDescriptions.Add(new System.ComponentModel.SortDescription(DefaultSortPropertyName, System.ComponentModel.ListSortDirection.Descending));
                    }
                    LogService.Info($"[UI] Applied user sorting: {userColumn} {userDirection}");
                }
                else
                {
                    view.SortDescriptions.Add(new System.ComponentModel.SortDescription(DefaultSortPropertyName, System.ComponentModel.ListSortDirection.Descending));
                    LogService.Info($"[UI] Applied default sorting: {DefaultSortPropertyName} {System.ComponentModel.ListSortDirection.Descending}");
                }
            }
        }

        /// <summary>
        /// Clears every column's arrow, then marks at most one column. With no effective sort, all
        /// arrows stay cleared. A caller that already knows the clicked column passes it to skip
        /// the search.
        /// </summary>
        private void ApplySortIndicator(DataGridColumn? knownColumn = null)
        {
            foreach (var col in LibraryGrid.Columns)
            {
                col.SortDirection = null;
            }

            if (!TryGetEffectiveUserSort(out string sortPropertyName, out var sortDirection))
            {
                return;
            }

            if (knownColumn != null)
            {
                knownColumn.SortDirection = sortDirection;
                return;
            }

            // Text columns match on SortMemberPath or the binding path, and template columns match
            // on SortMemberPath only. The first match in column order gets the arrow, and a column
            // matching nothing leaves every arrow cleared.
            foreach (var column in LibraryGrid.Columns)
            {
                if (column is DataGridTextColumn textCol)
                {
                    if (!string.IsNullOrEmpty(textCol.SortMemberPath) && textCol.SortMemberPath == sortPropertyName)
                    {
                        column.SortDirection = sortDirection;
                        return;
                    }
                    if (textCol.Binding is System.Windows.Data.Binding binding && binding.Path != null && binding.Path.Path == sortPropertyName)
                    {
                        column.SortDirection = sortDirection;
                        return;
                    }
                }
                else if (column is DataGridTemplateColumn templateCol)
                {
                    if (!string.IsNullOrEmpty(templateCol.SortMemberPath) && templateCol.SortMemberPath == sortPropertyName)
                    {
                        column.SortDirection = sortDirection;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Maps a column to the property the view sorts on. A text column with a Binding prefers
        /// SortMemberPath over the binding path. A template column returns its SortMemberPath. Any
        /// other column returns null.
        /// </summary>
        private static string? GetSortPropertyNameFromColumn(DataGridColumn column)
        {
            if (column is DataGridTextColumn textCol && textCol.Binding is System.Windows.Data.Binding binding)
            {
                if (!string.IsNullOrEmpty(textCol.SortMemberPath))
                {
                    return textCol.SortMemberPath;
                }

                return binding.Path.Path;
            }

            if (column is DataGridTemplateColumn templateCol)
            {
                var sortPath = templateCol.SortMemberPath;

                // A template column with no SortMemberPath sorts on DisplayTitle only if its
                // header equals the HeaderTitle resource in the current language. Otherwise the
                // empty path is returned and the click sorts nothing.
                if (string.IsNullOrEmpty(sortPath))
                {
                    var headerString = column.Header?.ToString();
                    if (headerString == (string)Application.Current.Resources["HeaderTitle"])
                    {
                        return nameof(RecordedTrackViewModel.DisplayTitle);
                    }
                }

                return sortPath;
            }

            return null;
        }

        /// <summary>
        /// Setting Handled stops the DataGrid's built-in sort, so only ApplySortingToView changes
        /// the view's sort descriptions. A column whose property cannot be resolved therefore does
        /// nothing on click.
        /// </summary>
        private void LibraryGrid_Sorting(object sender, DataGridSortingEventArgs e)
        {
            e.Handled = true;

            var column = e.Column;
            // Toggles from the column's arrow: Ascending becomes Descending, and Descending or no
            // arrow becomes Ascending. A first click on an unsorted column always sorts ascending.
            var newDirection = column.SortDirection == System.ComponentModel.ListSortDirection.Ascending
                ? System.ComponentModel.ListSortDirection.Descending
                : System.ComponentModel.ListSortDirection.Ascending;

            var sortPropertyName = GetSortPropertyNameFromColumn(column);

            if (!string.IsNullOrEmpty(sortPropertyName))
            {
                // Writes both the current and the last-user sort and sets the preference flag.
                // From then on TryGetEffectiveUserSort returns this choice, and
                // TryCaptureUserSortingFromCurrentView leaves the current sort alone.
                _currentSortColumn = sortPropertyName;
                _currentSortDirection = newDirection;
                _hasUserSortPreference = true;
                _lastUserSortColumn = sortPropertyName;
                _lastUserSortDirection = newDirection;
                LogService.Info($"[UI] User sorting: {sortPropertyName} {newDirection}");

                var view = LibraryGrid.ItemsSource as ListCollectionView;
                if (view != null)
                {
                    ApplySortingToView(view);
                    ApplySortIndicator(column);
                    LogService.Info($"[UI] Sorting applied immediately: {sortPropertyName} {newDirection}");
                }
            }
        }

        /// <summary>
        /// Flushes pending settings and stops an active recording before the window closes. Errors
        /// are logged and swallowed, and base.OnClosing still runs, so this method never cancels
        /// the close.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                TryFlushPendingSettingsOnShutdown();
                if (_recordingService.IsRecording)
                {
                    LogService.Info("[Shutdown] Recording in progress, stopping before close...");
                    _recordingService.StopRecording();
                    LogService.Info("[Shutdown] Recording stop requested");
                }
            }
            catch (Exception ex)
            {
                LogService.Error("[Shutdown] Error stopping recording", ex);
            }

            base.OnClosing(e);
        }

        /// <summary>
        /// Releases resources once the window has closed. Each step has its own try/catch, so one
        /// failure does not skip the rest. The finally block shuts the application down even after
        /// a critical error.
        /// </summary>
        private void OnMainWindowClosed(object? sender, EventArgs e)
        {
            try
            {
                LogService.Info("[Shutdown] MainWindow closing, releasing resources...");
                // Column layout is saved first, while the grid columns still exist.
                PersistLibraryColumnLayoutOnClose();

            
                try { _revalidateTimer?.Stop(); _revalidateTimer = null; LogService.Info("[Shutdown] Revalidate timer stopped"); } catch (Exception ex) { LogService.Error("[Shutdown] Error stopping revalidate timer", ex); }
                try { _searchDebounceTimer?.Stop(); _searchDebounceTimer = null; LogService.Info("[Shutdown] Search debounce timer stopped"); } catch (Exception ex) { LogService.Error("[Shutdown] Error stopping search timer", ex); }
                try { StopAnimTimer(); _volumeNotificationTimer?.Stop(); _volumeNotificationTimer = null; LogService.Info("[Shutdown] Animation timer stopped"); } catch (Exception ex) { LogService.Error("[Shutdown] Error stopping anim timer", ex); }
                try { StopBreathingAnimation(); LogService.Info("[Shutdown] Breathing animation stopped"); } catch (Exception ex) { LogService.Error("[Shutdown] Error stopping breathing animation", ex); }

                
                try { _recordingService?.Dispose(); LogService.Info("[Shutdown] RecordingService disposed"); } catch (Exception ex) { LogService.Error("[Shutdown] Error disposing RecordingService", ex); }
                try { _masterVolume?.Dispose(); _defaultDevice?.Dispose(); _deviceEnumerator?.Dispose(); LogService.Info("[Shutdown] Audio devices disposed"); } catch (Exception ex) { LogService.Error("[Shutdown] Error disposing audio devices", ex); }
                try { SafeStopPlayer(true, false); LogService.Info("[Shutdown] Player stopped"); } catch (Exception ex) { LogService.Error("[Shutdown] Error stopping player", ex); }
                // The PersistenceFailed handler is removed before Dispose, so the scheduler cannot
                // call back into this window during or after disposal.
                try { if (_schedulerService != null) { _schedulerService.PersistenceFailed -= OnSchedulerPersistenceFailed; } _schedulerService?.Dispose(); LogService.Info("[Shutdown] Scheduler service disposed"); } catch (Exception ex) { LogService.Error("[Shutdown] Error disposing scheduler", ex); }

           
                try
                {
                    using (var db = new MusicDbContext()) { db.Dispose(); }
                    LogService.Info("[Shutdown] Database connections closed");
                }
                catch (Exception ex) { LogService.Error("[Shutdown] Error closing database", ex); }

             
                // Two collections around a finalizer wait, so objects that became unreachable
                // above have their finalizers run before Shutdown.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();

                LogService.Info("[Shutdown] All resources released, application exiting");
            }
            catch (Exception ex)
            {
                LogService.Error("[Shutdown] Critical error during cleanup", ex);
            }
            finally
            {
                System.Windows.Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Startup sequence after the window loads. Each await lets the UI keep rendering between
        /// steps, and the steps run in the order written.
        /// </summary>
        private async void OnMainWindowLoaded(object? sender, RoutedEventArgs e)
        {

            _lastPersistentStatus = R("StatusReady");
            _recordingSessionLedger.Clear();
            _recordingSessionStartedAtUtc = DateTime.MaxValue;
            UpdateSongCounters();

            UpdateLastTrackLabel();

            StatusLabel.Text = _lastPersistentStatus;

            // The notice is shown once: the flag is cleared and saved right away, so the next
            // start does not show it again.
            if (_appSettings.PendingProfileCorrectionNotice)
            {
                ShowToastByKey("MsgProfileValuesAutoCorrected", StatusMessageType.Normal);
                _appSettings.PendingProfileCorrectionNotice = false;
                _settingsService.SaveSettings(_appSettings);
            }

            // Filename placeholders come from the resources of the language active at startup.
            // RefreshLanguageDependentSettings writes the same three values after a language
            // switch.
            _appSettings.PlaceholderUnknownAlbum = R("PlaceholderUnknownAlbum");
            _appSettings.PlaceholderUnknownArtist = R("PlaceholderUnknownArtist");
            _appSettings.PlaceholderUnknownTitle = R("PlaceholderUnknownTitle");
            LogService.Info($"[Startup] Filename placeholders initialized: Album='{_appSettings.PlaceholderUnknownAlbum}', Artist='{_appSettings.PlaceholderUnknownArtist}', Title='{_appSettings.PlaceholderUnknownTitle}'");

       
            UpdateLanguageMenuCheckmarks(_appSettings.Language);

            InitializeLibraryColumnCustomization();

            // Ensure window is on a visible screen (handles disconnected monitors)
            await Task.Delay(100);
            EnsureWindowOnScreen();
            ApplyWindowCornerTreatment();

            // When the recording service reports a reset output path at startup, the text box and
            // the saved settings are synced to _appSettings.OutputPath before the warning names
            // the reset target.
            if (!string.IsNullOrWhiteSpace(_recordingService.StartupOutputPathWarningTarget))
            {
                OutputLocationTextBox.Text = _appSettings.OutputPath;
                _settingsService.SaveSettings(_appSettings);

                ShowStyledMessage(
                    RF("WarnOutputPathResetFmt", _recordingService.StartupOutputPathWarningTarget),
                    R("DlgWarning"),
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
            }
            
            if (!_appSettings.HasShownQuickTips)
            {
                try
                {
                    // Awaiting the dispatcher call holds the rest of startup until the modal Quick
                    // Tips dialog closes. The inner catch handles errors from the dialog, the
                    // outer one errors from the dispatch itself.
                    await Dispatcher.InvokeAsync(() =>
                    {
                        try { ShowQuickTips(); }
                        catch (Exception ex) { LogService.Error("[QuickTips] Failed to show Quick Tips", ex); }
                    });
                }
                catch (Exception ex)
                {
                    LogService.Error("[QuickTips] Failed to show Quick Tips on startup", ex);
                }
            }

            await Task.Delay(50);
            await FetchServerConfigAsync();
            ValidateOnStartupAsync();
            SetupRevalidationTimer();

            await ReportInstallOnceAsync();
            PrewarmUpsellWindow();

        
            // Not awaited: the update check starts 5 seconds later from the thread pool, is
            // marshalled back to the dispatcher, and the loaded handler carries on meanwhile.
            _ = Task.Run(async () =>
            {
                await Task.Delay(5000);
                await Dispatcher.InvokeAsync(async () =>
                {
                    await CheckForUpdatesAsync(isManual: false);
                });
            });

        
            InitializeAutoSaveSystem();

            // After the 500 ms wait, the dirty state left by the startup steps is cleared before
            // auto-save is switched on, so those steps are not saved as user edits.
            await Task.Delay(500);
           
            ResetSettingsDirty();
            _autoSaveActive = true;
        }

        private void QuickTipsButton_Click(object sender, RoutedEventArgs e)
        {
            try { ShowQuickTips(); }
            catch (Exception ex) { LogService.Error("[QuickTips] Failed to open Quick Tips (button)", ex); }
        }

        private void QuickTips_Click(object sender, RoutedEventArgs e)
        {
            try { ShowQuickTips(); }
            catch (Exception ex) { LogService.Error("[QuickTips] Failed to open Quick Tips (menu)", ex); }
        }

        private void ActivateLicense_Click(object sender, RoutedEventArgs e)
        {
            NavigateToLicenseActivation();
        }

        /// <summary>
        /// Modal Quick Tips dialog. It is owned by this window only when the window is visible and
        /// not minimized.
        /// </summary>
        private void ShowQuickTips()
        {
            var dlg = new QuickTipsWindow(_appSettings, _settingsService);
            if (this.IsVisible && this.WindowState != WindowState.Minimized)
                dlg.Owner = this;
            dlg.ShowDialog();
        }

        private void MenuLanguage_Click(object sender, RoutedEventArgs e)
        {
            // The menu item's Tag carries the language code, and items without a string Tag are
            // ignored. The app switches resources first, so the R lookups in the later refresh
            // steps return the new language's text.
            if (sender is MenuItem mi && mi.Tag is string code)
            {
                (System.Windows.Application.Current as App)?.SwitchLanguage(code);

             
                AppLanguageService.ApplyManualSelection(_appSettings, code);
                RefreshLanguageDependentSettings();
                _settingsService.SaveSettings(_appSettings);

                LogService.Info("[Menu] Language switched to: " + code);

   
                UpdateLanguageMenuCheckmarks(code);

             
                RefreshUILanguage();
                RefreshLanguageSelectionUi();
            }
        }

        /// <summary>
        /// Checks the menu item whose Tag equals the code, ignoring case, and unchecks the rest.
        /// Six items are looked up by name and may be null, in which case they are skipped. Errors
        /// are logged, not thrown.
        /// </summary>
        private void UpdateLanguageMenuCheckmarks(string currentLangCode)
        {
            try
            {
                var ja = FindName("MenuLanguageJapanese") as MenuItem;
                var fr = FindName("MenuLanguageFrench") as MenuItem;
                var de = FindName("MenuLanguageGerman") as MenuItem;
                var es = FindName("MenuLanguageSpanish") as MenuItem;
                var it = FindName("MenuLanguageItalian") as MenuItem;
                var pt = FindName("MenuLanguagePortuguese") as MenuItem;

                foreach (var mi in new[] { MenuLanguageEnglish, MenuLanguageChinese, ja, fr, de, es, it, pt })
                {
                    if (mi != null)
                        mi.IsChecked = string.Equals(mi.Tag as string, currentLangCode, StringComparison.OrdinalIgnoreCase);
                }

                LogService.Info("[UI] Language menu checkmark updated: " + currentLangCode);
            }
            catch (Exception ex)
            {
                LogService.Error("[UI] Error updating language menu checkmarks", ex);
            }
        }

        /// <summary>
        /// Reapplies localized text after a language switch. An exception stops the remaining steps
        /// and is logged, so later parts of the UI can keep the old language.
        /// </summary>
        private void RefreshUILanguage()
        {
            try
            {
                RefreshLanguageDependentSettings();
                string currentReady = R("StatusReady");
                // If no status key is stored but the shown status is a ready text in any language,
                // the key becomes "StatusReady". That lets
                // RefreshPersistentStatusForCurrentLanguage retranslate it instead of keeping the
                // old language's text.
                if (string.IsNullOrWhiteSpace(_lastPersistentStatusKey) &&
                    IsReadyStatusForLanguageRefresh(_lastPersistentStatus, currentReady))
                {
                    _lastPersistentStatusKey = "StatusReady";
                }
                RefreshPersistentStatusForCurrentLanguage();
                UpdateSongCounters();
                UpdateLastTrackLabel();

                RefreshAutoSourceStatusLabel();

                UpdateActiveProfileTextForRecording(_recordingService?.IsRecording ?? false, _recordingService?.CurrentActiveSegmentationIsSmtc);

                RegisterButton?.SetResourceReference(ContentControl.ContentProperty, "BtnActivate");
                DeactivateButton?.SetResourceReference(ContentControl.ContentProperty, "BtnDeactivate");

                if (MainTabs != null)
                {
                    // Tab headers are set by position, 0 to 3, each guarded by the item count, and
                    // use resource references so they follow later resource changes.
                    if (MainTabs.Items.Count > 0) ((System.Windows.Controls.TabItem)MainTabs.Items[0]).SetResourceReference(HeaderedContentControl.HeaderProperty, "TabRecord");
                    if (MainTabs.Items.Count > 1) ((System.Windows.Controls.TabItem)MainTabs.Items[1]).SetResourceReference(HeaderedContentControl.HeaderProperty, "TabLibrary");
                    if (MainTabs.Items.Count > 2) ((System.Windows.Controls.TabItem)MainTabs.Items[2]).SetResourceReference(HeaderedContentControl.HeaderProperty, "TabScheduled");
                    if (MainTabs.Items.Count > 3) ((System.Windows.Controls.TabItem)MainTabs.Items[3]).SetResourceReference(HeaderedContentControl.HeaderProperty, "TabSettings");
                }

       

                UpdateFilenamePreview();
                UpdateRecordSourceSelection();
                RefreshApplicationSourceNoticeHint();

                ApplyLibraryColumnHeadersFromResources();
                RefreshLibraryContextMenusForCurrentLanguage();
                RefreshLibraryDisplayStatusesForCurrentLanguage();
                UpdateLibraryCountText();

  
                UpdateActivationUI();
                RefreshActivationButtonLanguage();

                RefreshSaveButtonLanguage();
                RefreshVisibleToastForCurrentLanguage();


                // Schedule headers are replaced only when the grid has at least five columns, and
                // columns 0 to 4 get plain strings for the current language.
                if (ScheduleGrid != null && ScheduleGrid.Columns.Count >= 5)
                {
                    if (ScheduleGrid.Columns[0] != null) ScheduleGrid.Columns[0].Header = R("HeaderTaskName");
                    if (ScheduleGrid.Columns[1] != null) ScheduleGrid.Columns[1].Header = R("HeaderStartTime");
                    if (ScheduleGrid.Columns[2] != null) ScheduleGrid.Columns[2].Header = R("HeaderTaskDuration");
                    if (ScheduleGrid.Columns[3] != null) ScheduleGrid.Columns[3].Header = R("HeaderRecurrence");
                    if (ScheduleGrid.Columns[4] != null) ScheduleGrid.Columns[4].Header = R("HeaderStatus");
                }



                LogService.Info("[UI] Language refresh completed");
            }
            catch (Exception ex)
            {
                LogService.Error("[UI] Error refreshing UI language", ex);
            }
        }

        private void RefreshLanguageDependentSettings()
        {
            _appSettings.PlaceholderUnknownAlbum = R("PlaceholderUnknownAlbum");
            _appSettings.PlaceholderUnknownArtist = R("PlaceholderUnknownArtist");
            _appSettings.PlaceholderUnknownTitle = R("PlaceholderUnknownTitle");
        }

        /// <summary>
        /// Rewrites each row's status text in the current language. The converting placeholder row
        /// gets StatusConverting, or "Converting" when that resource is null. Every other row goes
        /// through ResolveDisplayStatus, and null rows are skipped.
        /// </summary>
        private void RefreshLibraryDisplayStatusesForCurrentLanguage()
        {
            try
            {
                if (_uiTracks == null || _uiTracks.Count == 0)
                {
                    return;
                }

                foreach (var track in _uiTracks)
                {
                    if (track == null)
                    {
                        continue;
                    }

                    if (track == _convertingPlaceholder)
                    {
                        track.DisplayStatus = R("StatusConverting") ?? "Converting";
                        continue;
                    }

                    track.DisplayStatus = ResolveDisplayStatus(track);
                }
            }
            catch (Exception ex)
            {
                LogService.Warning($"[UI] Failed to refresh library status texts for language switch: {ex.Message}");
            }
        }

        /// <summary>
        /// True when the text is empty or whitespace, exactly equals the current ready text, or
        /// matches a fixed list of literal ready texts in several languages. Latin-script entries
        /// ignore case, the others compare ordinally, so "ready" matches while an unlisted wording
        /// does not.
        /// </summary>
        private static bool IsReadyStatusForLanguageRefresh(string statusText, string currentReady)
        {
            if (string.IsNullOrWhiteSpace(statusText))
            {
                return true;
            }

            if (string.Equals(statusText, currentReady, StringComparison.Ordinal))
            {
                return true;
            }

            return string.Equals(statusText, "Ready", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(statusText, "Ready to Record", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(statusText, "准备就绪", StringComparison.Ordinal) ||
                   string.Equals(statusText, "録音待機中", StringComparison.Ordinal) ||
                   string.Equals(statusText, "Pronto per registrare", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(statusText, "Pret a enregistrer", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(statusText, "Prêt a enregistrer", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(statusText, "Prêt à enregistrer", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(statusText, "Bereit zur Aufnahme", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(statusText, "Listo para grabar", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(statusText, "Pronto para gravar", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Closing the menu and resetting PlacementTarget to null and back makes the menu
        /// reposition itself directly below the button on every click, with zero offsets.
        /// </summary>
        private void MainMenuButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.ContextMenu != null)
            {
                var menu = button.ContextMenu;
                menu.IsOpen = false;
                menu.PlacementTarget = null;
                menu.PlacementTarget = button;
                menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                menu.HorizontalOffset = 0;
                menu.VerticalOffset = 0;
                menu.IsOpen = true;
            }
        }

        private void Website_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute lets the operating system open the URL in its default handler; a
                // failure is only logged, and the user sees no message.
                Process.Start(new ProcessStartInfo(URL_WEBSITE) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                LogService.Error("Failed to open Website", ex);
            }
        }

        private void Purchase_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any exception from building or opening the purchase page is logged and not shown
                // to the user.
                OpenPurchasePageWithParams();
            }
            catch (Exception ex)
            {
                LogService.Error("Failed to open Purchase", ex);
            }
        }

        private void Support_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Opens through the shell like the website link; failures are only logged.
                Process.Start(new ProcessStartInfo(URL_SUPPORT) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                LogService.Error("Failed to open Support", ex);
            }
        }

        private void UserGuide_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Same shell-open pattern; an exception leaves the window unchanged apart from the
                // log entry.
                Process.Start(new ProcessStartInfo(URL_USER_GUIDE) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                LogService.Error("Failed to open User Guide", ex);
            }
        }
    }
}
