/*
 * Shows a dialog for editing one recorded track's metadata and cover, and writes the form back to
 * the in-memory view model. On load, the model's values fill the text boxes, and empty track or
 * disc numbers are filled from the file's embedded tags. The form is then snapshot as a baseline.
 * The Save button is enabled only while the form differs from that baseline and no save is
 * running. Saving and previous/next navigation both follow the same path: TryApplyFormToTrack,
 * then the host's SaveTrackChanges delegate, then an optional cover refresh when title, artist or
 * album changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using System.Windows.Media;

using PrivoTra;
using System.Windows.Media.Imaging;

namespace PrivoTra
{
    public partial class EditTrackWindow : Window
    {
        /// <summary>
        /// While true, FormField_Changed ignores text changes so that filling the form from code
        /// does not hide the status or count as an edit.
        /// </summary>
        private bool _isLoadingTrack;
        /// <summary>
        /// Set for the whole async save or navigation; it disables Save and makes
        /// NavigateTrackAsync return at once, so a second click cannot start another save.
        /// </summary>
        private bool _isSaving;
        /// <summary>
        /// Set when the user picks or clears a cover; it stops the automatic cover refresh from
        /// replacing that choice until CaptureOriginalTrackState resets it.
        /// </summary>
        private bool _coverChangedManually;
        /// <summary>
        /// The _loaded fields are the baseline snapshot; HasPendingFormChanges and
        /// RequestCoverRefreshIfNeededAsync compare the current form or model against them.
        /// </summary>
        private string _loadedTitle = "";
        private string _loadedArtist = "";
        private string _loadedAlbum = "";
        private string _loadedYear = "";
        private string _loadedGenre = "";
        private string _loadedTrackNumberText = "";
        private string _loadedDiscNumberText = "";
        private string _loadedCoverArtUrl = "";
        /// <summary>
        /// The form writes straight into this instance on save; navigation replaces it with another
        /// element of NavigationTracks.
        /// </summary>
        public PrivoTra.ViewModels.RecordedTrackViewModel? TrackToEdit { get; set; }

        /// <summary>
        /// A false result aborts the save and leaves the form unchanged; when null, this step is
        /// skipped and the flow continues.
        /// </summary>
        public Func<PrivoTra.ViewModels.RecordedTrackViewModel, Task<bool>>? SaveTrackChanges { get; set; }
        /// <summary>
        /// The three bools are title, artist and album changed, in that order; the result decides
        /// which status message SaveButton_Click shows.
        /// </summary>
        public Func<PrivoTra.ViewModels.RecordedTrackViewModel, bool, bool, bool, Task<bool>>? RefreshCoverAfterMetadataEdit { get; set; }
        /// <summary>
        /// An empty list, the default, leaves both navigation buttons disabled.
        /// </summary>
        public IReadOnlyList<PrivoTra.ViewModels.RecordedTrackViewModel> NavigationTracks { get; set; } = Array.Empty<PrivoTra.ViewModels.RecordedTrackViewModel>();

        public EditTrackWindow()
        {
            InitializeComponent();
            WindowScreenAdapter.Attach(this, true, true, 0.96, 0.94);
            // The form is filled on Loaded rather than in the constructor because TrackToEdit and
            // the delegates are assigned through properties after construction.
            this.Loaded += EditTrackWindow_Loaded;
        }

        /// <summary>
        /// Looks up a string resource by key; a missing resource, a non-string value or an absent
        /// Application all return the key itself.
        /// </summary>
        private string R(string key) {
            try { return System.Windows.Application.Current?.TryFindResource(key) as string ?? key; } catch { return key; }
        }

        /// <summary>
        /// If the format string does not fit the arguments, the unformatted text is returned
        /// instead of throwing.
        /// </summary>
        private string FormatResource(string key, params object[] args)
        {
            var format = R(key);
            try { return string.Format(format, args); } catch { return format; }
        }

        private void EditTrackWindow_Loaded(object sender, RoutedEventArgs e)
        {
            _isLoadingTrack = true;
            if (TrackToEdit != null)
            {
                TitleTextBox.Text = TrackToEdit.Title;
                ArtistTextBox.Text = TrackToEdit.Artist;
                AlbumTextBox.Text = TrackToEdit.Album;
                YearTextBox.Text = TrackToEdit.Year;
                GenreTextBox.Text = TrackToEdit.Genre;
                TrackNumberTextBox.Text = TrackToEdit.TrackNumber.HasValue ? TrackToEdit.TrackNumber.Value.ToString() : string.Empty;
                RecordingSequenceTextBlock.Text = TrackToEdit.RecordingSequence.HasValue ? TrackToEdit.RecordingSequence.Value.ToString() : string.Empty;
                DiscNumberTextBox.Text = TrackToEdit.DiscNumber.HasValue ? TrackToEdit.DiscNumber.Value.ToString() : string.Empty;

                // A missing file, or an unreadable or unsupported one, is swallowed here, and the
                // number boxes keep whatever the model gave them.
                try
                {
                    // Try fallback read from embedded tags if missing in model
                    if (string.IsNullOrEmpty(TrackNumberTextBox.Text) || string.IsNullOrEmpty(DiscNumberTextBox.Text))
                    {
                        if (!string.IsNullOrEmpty(TrackToEdit.FilePath) && File.Exists(TrackToEdit.FilePath))
                        {
                            using var f = TagLib.File.Create(TrackToEdit.FilePath);
                            // Tag numbers are unsigned and 0 means unset, so only positive values
                            // fill a box, and a value already taken from the model always wins.
                            if (string.IsNullOrEmpty(TrackNumberTextBox.Text) && f.Tag.Track > 0) TrackNumberTextBox.Text = f.Tag.Track.ToString();
                            if (string.IsNullOrEmpty(DiscNumberTextBox.Text) && f.Tag.Disc > 0) DiscNumberTextBox.Text = f.Tag.Disc.ToString();
                        }
                    }
                }
                catch { }

                if (!string.IsNullOrEmpty(TrackToEdit.CoverArtUrl))
                {
                    CoverImage.Source = LoadBitmapImage(TrackToEdit.CoverArtUrl);
                }
                // The snapshot is taken after the tag backfill, so numbers read from the file
                // count as the baseline and do not count as a pending edit.
                CaptureOriginalTrackState(TrackToEdit);
            }
            // With no track or no matching Id, the index is -1 and both buttons end up disabled.
            UpdateNavigationButtons();
            _isLoadingTrack = false;
            // The form now equals the snapshot, so Save starts disabled.
            UpdateSaveButtonState();
        }

        private void ChangeCoverButton_Click(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new OpenFileDialog
            {
                Filter = R("FileDialogImageFilter")
            };
            if (openFileDialog.ShowDialog() == true)
            {
                string path = openFileDialog.FileName;
                try
                {
                    CoverImage.Source = LoadBitmapImage(path);
                    if (TrackToEdit != null)
                    {
                        // The new path differs from _loadedCoverArtUrl, which is what makes
                        // HasPendingFormChanges report a change for a cover-only edit.
                        TrackToEdit.CoverArtUrl = path;
                        _coverChangedManually = true;
                        UpdateSaveButtonState();
                    }
                }
                catch
                {
                    MessageDialog.Show(R("ErrLoadImageFailed"), R("DlgError"), MessageBoxButton.OK, MessageBoxImage.Error, this);
                }
            }
        }

        /// <summary>
        /// OnLoad reads the whole image during EndInit so the file is not held open;
        /// DecodePixelWidth decodes at 500 pixels wide and keeps the aspect ratio; Freeze makes the
        /// image immutable. Any failure, including a relative path that Uri rejects, returns null.
        /// </summary>
        private BitmapImage? LoadBitmapImage(string path)
        {
            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.UriSource = new Uri(path);
                bitmap.DecodePixelWidth = 500;
                bitmap.EndInit();
                bitmap.Freeze();
                return bitmap;
            }
            catch
            {
                return null;
            }
        }

        private async void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            HideSaveStatus();

            // An invalid number has already shown its error dialog inside TryParseOptionalNumber;
            // note that TryApplyFormToTrack updates the model before the host is asked to persist
            // it.
            if (TrackToEdit == null || !HasPendingFormChanges() || !TryApplyFormToTrack(TrackToEdit))
            {
                return;
            }

            _isSaving = true;
            UpdateSaveButtonState();

            try
            {
                // On a false result the finally block still clears _isSaving, and the baseline is
                // not retaken, so Save stays enabled for a retry.
                if (SaveTrackChanges != null && !await SaveTrackChanges.Invoke(TrackToEdit))
                {
                    return;
                }

                // null means no refresh was attempted; true or false is the refresh delegate's own
                // result.
                bool? coverRefreshed = await RequestCoverRefreshIfNeededAsync(TrackToEdit);

                // Recapturing with the default argument also clears _coverChangedManually, so
                // after an explicit save later edits may trigger automatic refreshes again.
                CaptureOriginalTrackState(TrackToEdit);

                if (coverRefreshed == true)
                {
                    ShowSaveStatus(FormatResource("MsgCoverUpdatedFmt", TrackToEdit.Title), isError: false);
                }
                else if (coverRefreshed == false)
                {
                    ShowSaveStatus(R("MsgNoCoverFound"), isError: true);
                }
                else
                {
                    ShowSaveStatus(R("MetadataSaved"), isError: false);
                }
            }
            finally
            {
                _isSaving = false;
                UpdateSaveButtonState();
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // This closes the dialog; anything already passed to SaveTrackChanges or written into
            // TrackToEdit stays changed.
            this.DialogResult = false;
        }

        /// <summary>
        /// The cover and numbers are cleared on the model at once, but title, artist, album, year
        /// and genre reach the model only on a later save or navigation.
        /// </summary>
        private void ClearAllButton_Click(object sender, RoutedEventArgs e)
        {
            HideSaveStatus();
            TitleTextBox.Text = "";
            ArtistTextBox.Text = "";
            AlbumTextBox.Text = "";
            YearTextBox.Text = "";
            GenreTextBox.Text = "";
            TrackNumberTextBox.Text = "";
            DiscNumberTextBox.Text = "";
            CoverImage.Source = null;
            if (TrackToEdit != null)
            {
                TrackToEdit.CoverArtUrl = string.Empty;
                TrackToEdit.TrackNumber = null;
                TrackToEdit.DiscNumber = null;
                // Marking the cleared cover as manual keeps an automatic refresh from filling it
                // back in.
                _coverChangedManually = true;
            }
            UpdateSaveButtonState();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private async void PreviousTrackButton_Click(object sender, RoutedEventArgs e)
        {
            await NavigateTrackAsync(-1);
        }

        private async void NextTrackButton_Click(object sender, RoutedEventArgs e)
        {
            await NavigateTrackAsync(1);
        }
        /// <summary>
        /// This saves the current track whether or not it has pending changes, so SaveTrackChanges
        /// runs on every move. The cover refresh result is ignored, and a failed save keeps the
        /// current track loaded.
        /// </summary>
        private async Task NavigateTrackAsync(int offset)
        {
            if (_isSaving || TrackToEdit == null || NavigationTracks.Count == 0)
            {
                return;
            }

            int currentIndex = GetCurrentNavigationIndex();
            int nextIndex = currentIndex + offset;
            // For example, at index 0 with offset -1, nextIndex is -1 and nothing is saved.
            if (currentIndex < 0 || nextIndex < 0 || nextIndex >= NavigationTracks.Count)
            {
                return;
            }

            if (!TryApplyFormToTrack(TrackToEdit))
            {
                return;
            }

            _isSaving = true;
            UpdateSaveButtonState();

            try
            {
                if (SaveTrackChanges != null && !await SaveTrackChanges.Invoke(TrackToEdit))
                {
                    return;
                }

                await RequestCoverRefreshIfNeededAsync(TrackToEdit);

                // The new track replaces the current one only after its predecessor is saved;
                // LoadTrackIntoForm then takes a fresh baseline for it.
                TrackToEdit = NavigationTracks[nextIndex];
                LoadTrackIntoForm(TrackToEdit);
                UpdateNavigationButtons();
            }
            finally
            {
                _isSaving = false;
                UpdateSaveButtonState();
            }
        }

        /// <summary>
        /// Tracks are matched by Id and the first match wins; -1 means the current track is not in
        /// the list.
        /// </summary>
        private int GetCurrentNavigationIndex()
        {
            if (TrackToEdit == null)
            {
                return -1;
            }

            return NavigationTracks
                .Select((track, index) => new { track, index })
                .FirstOrDefault(x => x.track.Id == TrackToEdit.Id)
                ?.index ?? -1;
        }

        private void UpdateNavigationButtons()
        {
            int currentIndex = GetCurrentNavigationIndex();
            // Navigation needs the current track in the list and at least two entries.
            bool hasNavigationSet = currentIndex >= 0 && NavigationTracks.Count > 1;
            PreviousTrackButton.IsEnabled = hasNavigationSet && currentIndex > 0;
            NextTrackButton.IsEnabled = hasNavigationSet && currentIndex < NavigationTracks.Count - 1;
        }

        /// <summary>
        /// This mirrors the Loaded handler, but it also blanks the cover when the track has none
        /// and hides the old status. The finally block makes sure an exception cannot leave change
        /// tracking switched off.
        /// </summary>
        private void LoadTrackIntoForm(PrivoTra.ViewModels.RecordedTrackViewModel track)
        {
            _isLoadingTrack = true;

            try
            {
                TitleTextBox.Text = track.Title;
                ArtistTextBox.Text = track.Artist;
                AlbumTextBox.Text = track.Album;
                YearTextBox.Text = track.Year;
                GenreTextBox.Text = track.Genre;
                TrackNumberTextBox.Text = track.TrackNumber.HasValue ? track.TrackNumber.Value.ToString() : string.Empty;
                RecordingSequenceTextBlock.Text = track.RecordingSequence.HasValue ? track.RecordingSequence.Value.ToString() : string.Empty;
                DiscNumberTextBox.Text = track.DiscNumber.HasValue ? track.DiscNumber.Value.ToString() : string.Empty;

                TryBackfillTrackNumbersFromFileTags(track);

                CoverImage.Source = !string.IsNullOrEmpty(track.CoverArtUrl)
                    ? LoadBitmapImage(track.CoverArtUrl)
                    : null;

                CaptureOriginalTrackState(track);
                HideSaveStatus();
            }
            finally
            {
                _isLoadingTrack = false;
            }

            // The title is focused and selected so the next track can be retyped at once.
            TitleTextBox.Focus();
            TitleTextBox.SelectAll();
            UpdateSaveButtonState();
        }

        /// <summary>
        /// Every edit re-evaluates Save and hides any status left from the previous save.
        /// </summary>
        private void FormField_Changed(object sender, TextChangedEventArgs e)
        {
            if (_isLoadingTrack)
            {
                return;
            }

            HideSaveStatus();
            UpdateSaveButtonState();
        }

        private void HideSaveStatus()
        {
            if (SaveStatusText != null)
            {
                SaveStatusText.Visibility = Visibility.Collapsed;
            }
        }

        private void ShowSaveStatus(string message, bool isError)
        {
            if (SaveStatusText == null)
            {
                return;
            }

            SaveStatusText.Text = message;
            // Brushes come from the window's resource lookup; fixed colours are used when the
            // theme does not define them.
            SaveStatusText.Foreground = TryFindResource(isError ? "ErrorBrush" : "SuccessBrush") as System.Windows.Media.Brush
                ?? (isError ? System.Windows.Media.Brushes.IndianRed : System.Windows.Media.Brushes.ForestGreen);
            SaveStatusText.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Only empty boxes are filled, so model values take precedence over tags, and a tag number
        /// of 0 is treated as unset.
        /// </summary>
        private void TryBackfillTrackNumbersFromFileTags(PrivoTra.ViewModels.RecordedTrackViewModel track)
        {
            try
            {
                if (!string.IsNullOrEmpty(TrackNumberTextBox.Text) && !string.IsNullOrEmpty(DiscNumberTextBox.Text))
                {
                    return;
                }

                if (string.IsNullOrEmpty(track.FilePath) || !File.Exists(track.FilePath))
                {
                    return;
                }

                using var file = TagLib.File.Create(track.FilePath);
                if (string.IsNullOrEmpty(TrackNumberTextBox.Text) && file.Tag.Track > 0)
                {
                    TrackNumberTextBox.Text = file.Tag.Track.ToString();
                }

                if (string.IsNullOrEmpty(DiscNumberTextBox.Text) && file.Tag.Disc > 0)
                {
                    DiscNumberTextBox.Text = file.Tag.Disc.ToString();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Both numbers are validated before anything is assigned, so an invalid entry leaves the
        /// model untouched. Text fields are copied exactly as typed, while numbers are trimmed and
        /// parsed.
        /// </summary>
        private bool TryApplyFormToTrack(PrivoTra.ViewModels.RecordedTrackViewModel track)
        {
            if (!TryParseOptionalNumber(TrackNumberTextBox.Text, "ErrInvalidTrackNumber", out var parsedTrackNumber))
            {
                return false;
            }

            if (!TryParseOptionalNumber(DiscNumberTextBox.Text, "ErrInvalidDiscNumber", out var parsedDiscNumber))
            {
                return false;
            }

            track.Title = TitleTextBox.Text;
            track.Artist = ArtistTextBox.Text;
            track.Album = AlbumTextBox.Text;
            track.Year = YearTextBox.Text;
            track.Genre = GenreTextBox.Text;
            track.TrackNumber = parsedTrackNumber;
            track.DiscNumber = parsedDiscNumber;

            return true;
        }

        /// <summary>
        /// For example, blank gives true with null, " 7 " gives 7, and "7a" shows the error and
        /// returns false; a leading sign is accepted, so "-3" parses.
        /// </summary>
        private bool TryParseOptionalNumber(string? text, string errorResourceKey, out int? value)
        {
            value = null;
            var trimmed = (text ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(trimmed))
            {
                return true;
            }

            if (int.TryParse(trimmed, out int parsedValue))
            {
                value = parsedValue;
                return true;
            }

            MessageDialog.Show(R(errorResourceKey), R("DlgError"), MessageBoxButton.OK, MessageBoxImage.Error, this);
            return false;
        }

        /// <summary>
        /// The baseline comes from the text boxes, and the model is used only when a box reference
        /// is null; the cover baseline always comes from the model.
        /// </summary>
        private void CaptureOriginalTrackState(PrivoTra.ViewModels.RecordedTrackViewModel track, bool resetManualCoverFlag = true)
        {
            _loadedTitle = TitleTextBox?.Text ?? track.Title ?? "";
            _loadedArtist = ArtistTextBox?.Text ?? track.Artist ?? "";
            _loadedAlbum = AlbumTextBox?.Text ?? track.Album ?? "";
            _loadedYear = YearTextBox?.Text ?? track.Year ?? "";
            _loadedGenre = GenreTextBox?.Text ?? track.Genre ?? "";
            _loadedTrackNumberText = TrackNumberTextBox?.Text ?? track.TrackNumber?.ToString() ?? string.Empty;
            _loadedDiscNumberText = DiscNumberTextBox?.Text ?? track.DiscNumber?.ToString() ?? string.Empty;
            _loadedCoverArtUrl = track.CoverArtUrl ?? "";
            if (resetManualCoverFlag)
            {
                _coverChangedManually = false;
            }
        }

        /// <summary>
        /// Text uses ordinal comparison, so case-only or whitespace edits count; the cover path is
        /// compared ignoring case.
        /// </summary>
        private bool HasPendingFormChanges()
        {
            if (TrackToEdit == null)
            {
                return false;
            }

            return !string.Equals(_loadedTitle, TitleTextBox?.Text ?? "", StringComparison.Ordinal)
                || !string.Equals(_loadedArtist, ArtistTextBox?.Text ?? "", StringComparison.Ordinal)
                || !string.Equals(_loadedAlbum, AlbumTextBox?.Text ?? "", StringComparison.Ordinal)
                || !string.Equals(_loadedYear, YearTextBox?.Text ?? "", StringComparison.Ordinal)
                || !string.Equals(_loadedGenre, GenreTextBox?.Text ?? "", StringComparison.Ordinal)
                || !string.Equals(_loadedTrackNumberText, TrackNumberTextBox?.Text ?? "", StringComparison.Ordinal)
                || !string.Equals(_loadedDiscNumberText, DiscNumberTextBox?.Text ?? "", StringComparison.Ordinal)
                || !string.Equals(_loadedCoverArtUrl, TrackToEdit.CoverArtUrl ?? "", StringComparison.OrdinalIgnoreCase);
        }

        private void UpdateSaveButtonState()
        {
            if (SaveButton != null)
            {
                // This stays disabled for the whole async save, even if the form changes
                // meanwhile.
                SaveButton.IsEnabled = !_isSaving && HasPendingFormChanges();
            }
        }

        /// <summary>
        /// The changed flags must be computed against the old baseline before it is re-captured
        /// here. The argument keeps _coverChangedManually set if it was set, and if it was clear it
        /// stays clear, so this call never changes the flag.
        /// </summary>
        private async Task<bool?> RequestCoverRefreshIfNeededAsync(PrivoTra.ViewModels.RecordedTrackViewModel track)
        {
            bool titleChanged = !string.Equals(_loadedTitle, track.Title ?? "", StringComparison.Ordinal);
            bool artistChanged = !string.Equals(_loadedArtist, track.Artist ?? "", StringComparison.Ordinal);
            bool albumChanged = !string.Equals(_loadedAlbum, track.Album ?? "", StringComparison.Ordinal);
            bool refreshEnabled = AutoRefreshCoverCheckBox?.IsChecked == true && !_coverChangedManually;
            bool shouldRefresh = refreshEnabled && (titleChanged || artistChanged || albumChanged);

            CaptureOriginalTrackState(track, resetManualCoverFlag: !_coverChangedManually);

            if (!shouldRefresh || RefreshCoverAfterMetadataEdit == null)
            {
                return null;
            }

            int trackId = track.Id;
            bool success = await RefreshCoverAfterMetadataEdit(track, titleChanged, artistChanged, albumChanged);

            // During the await the user may have navigated away or picked a cover, so the image is
            // updated only for the same track and when no manual cover exists; re-capturing makes
            // the refreshed cover URL the new baseline.
            if (success && TrackToEdit?.Id == trackId && !_coverChangedManually)
            {
                CoverImage.Source = !string.IsNullOrEmpty(track.CoverArtUrl)
                    ? LoadBitmapImage(track.CoverArtUrl)
                    : null;
                CaptureOriginalTrackState(track, resetManualCoverFlag: true);
            }

            // The delegate's result is returned even when the image was not updated because the
            // track changed.
            return success;
        }
    }
}
