/*
 * Collects metadata edits to apply to several tracks at once, prefilled from a MetadataClipboard
 * when one is passed in. Every field has an apply checkbox, and year, genre, track number and disc
 * number also have a clear checkbox. The change handlers keep each pair consistent and enable a
 * text box only when its field will be set rather than cleared. Apply_Click validates the ticked
 * fields, requires at least one action, checks the cover path (possibly copying a temp file
 * elsewhere) and closes with DialogResult true. GetMetadataClipboard then rebuilds the values and
 * the Apply/Clear flags from whatever the controls hold when it is called.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;

namespace PrivoTra
{
    public partial class BatchEditDialog : Window
    {
        /// <summary>
        /// Kept so GetMetadataClipboard can carry the source's Artists list over when the artist
        /// text is left unchanged.
        /// </summary>
        private MetadataClipboard _sourceMetadata;

        public BatchEditDialog(MetadataClipboard source)
        {
            InitializeComponent();
            WindowScreenAdapter.Attach(this, true, true, 0.96, 0.94);
            _sourceMetadata = source;
            
            // 如果有源元数据，预填充值
            if (source != null)
            {
                // Null properties become empty text, and the nullable track and disc numbers
                // become their decimal text, e.g. 3 becomes "3". No checkbox is ticked here, so a
                // prefilled value is applied only if the user ticks its field.
                TxtArtist.Text = source.Artist ?? "";
                TxtAlbum.Text = source.Album ?? "";
                TxtYear.Text = source.Year ?? "";
                TxtGenre.Text = source.Genre ?? "";
                TxtTrackNumber.Text = source.TrackNumber?.ToString() ?? "";
                TxtDiscNumber.Text = source.DiscNumber?.ToString() ?? "";
                TxtCoverPath.Text = source.CoverArtUrl ?? "";
            }
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws if the left button is not down, so it is only called while the
            // button is pressed.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void BrowseCover_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = GetLocalizedString("DlgSelectCoverImageTitle"),
                Filter = GetLocalizedString("FileDialogImageFilterWithWebp"),
                CheckFileExists = true
            };

            if (dlg.ShowDialog() == true)
            {
                // Only a confirmed selection replaces the path; cancelling keeps the previous
                // text.
                TxtCoverPath.Text = dlg.FileName;
            }
        }

        private void CoverPath_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // 点击封面路径文本框时打开文件选择器
            BrowseCover_Click(sender, e);
            // Marking the preview event handled keeps the click from reaching the text box, so the
            // click opens the picker instead of placing a caret.
            e.Handled = true;
        }

        /// <summary>
        /// Shared by the field and clear checkboxes. The pair is reconciled first, so the enable
        /// state computed afterwards sees the corrected pair.
        /// </summary>
        private void FieldCheckOrClear_Changed(object sender, RoutedEventArgs e)
        {
            SyncClearSelection(sender);
            UpdateFieldActionInputs();
        }

        private void SyncClearSelection(object sender)
        {
            // Only the pair that contains the sender reacts; for the other three pairs both tests
            // fail and nothing changes.
            SyncClearSelection(sender, ChkYear, ClearYearCheckBox);
            SyncClearSelection(sender, ChkTrackNumber, ClearTrackNumberCheckBox);
            SyncClearSelection(sender, ChkDiscNumber, ClearDiscNumberCheckBox);
            SyncClearSelection(sender, ChkGenre, ClearGenreCheckBox);
        }

        /// <summary>
        /// Ticking clear also ticks its field, because clearing counts as a field action. Unticking
        /// the field also unticks clear. Ticking the field or unticking clear changes nothing else.
        /// If the programmatic change raises the handler again, the re-entry fails both tests, so
        /// it cannot cycle.
        /// </summary>
        private static void SyncClearSelection(object sender, System.Windows.Controls.CheckBox fieldCheckBox, System.Windows.Controls.CheckBox clearCheckBox)
        {
            if (sender == clearCheckBox && clearCheckBox.IsChecked == true)
            {
                fieldCheckBox.IsChecked = true;
                return;
            }

            if (sender == fieldCheckBox && fieldCheckBox.IsChecked != true)
            {
                clearCheckBox.IsChecked = false;
            }
        }

        /// <summary>
        /// Artist, album and cover have no clear option, so their inputs are not toggled here.
        /// </summary>
        private void UpdateFieldActionInputs()
        {
            SyncFieldAction(ChkYear, ClearYearCheckBox, TxtYear);
            SyncFieldAction(ChkTrackNumber, ClearTrackNumberCheckBox, TxtTrackNumber);
            SyncFieldAction(ChkDiscNumber, ClearDiscNumberCheckBox, TxtDiscNumber);
            SyncFieldAction(ChkGenre, ClearGenreCheckBox, TxtGenre);
        }

        private static void SyncFieldAction(System.Windows.Controls.CheckBox fieldCheckBox, System.Windows.Controls.CheckBox clearCheckBox, System.Windows.Controls.TextBox input)
        {
            // A null text box is skipped rather than dereferenced.
            if (input != null)
            {
                input.IsEnabled = IsSetAction(fieldCheckBox, clearCheckBox);
            }
        }

        /// <summary>
        /// Field ticked and clear unticked means set, field and clear both ticked means clear, and
        /// field unticked means neither. A null clear box counts as unticked. HasFieldAction is
        /// true for both set and clear.
        /// </summary>
        private static bool IsSetAction(System.Windows.Controls.CheckBox fieldCheckBox, System.Windows.Controls.CheckBox clearCheckBox)
        {
            return fieldCheckBox?.IsChecked == true && (clearCheckBox == null || clearCheckBox.IsChecked != true);
        }

        private static bool IsClearAction(System.Windows.Controls.CheckBox fieldCheckBox, System.Windows.Controls.CheckBox clearCheckBox)
        {
            return fieldCheckBox?.IsChecked == true && clearCheckBox?.IsChecked == true;
        }

        private static bool HasFieldAction(System.Windows.Controls.CheckBox fieldCheckBox)
        {
            return fieldCheckBox?.IsChecked == true;
        }

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            // Text checks run only for a set action; a cleared field needs no text. Year and genre
            // only have to be non-blank, not numeric.
            if (IsSetAction(ChkYear, ClearYearCheckBox) && string.IsNullOrWhiteSpace(TxtYear.Text))
            {
                MessageDialog.Show(
                    GetLocalizedString("MetadataClipboardYearEmpty"),
                    GetLocalizedString("DlgError"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error,
                    this);
                return;
            }

            if (IsSetAction(ChkGenre, ClearGenreCheckBox) && string.IsNullOrWhiteSpace(TxtGenre.Text))
            {
                MessageDialog.Show(
                    GetLocalizedString("MetadataClipboardGenreEmpty"),
                    GetLocalizedString("DlgError"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error,
                    this);
                return;
            }

            if (IsSetAction(ChkTrackNumber, ClearTrackNumberCheckBox))
            {
                // The trimmed text must parse as an int: " 07 " passes as 7, while "" or "7a"
                // fails. A negative value such as "-1" also parses and passes.
                string trackText = TxtTrackNumber.Text?.Trim() ?? "";
                if (string.IsNullOrEmpty(trackText) || !int.TryParse(trackText, out _))
                {
                    MessageDialog.Show(
                        GetLocalizedString("ErrInvalidTrackNumber"),
                        GetLocalizedString("DlgError"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Error,
                        this);
                    return;
                }
            }

            if (IsSetAction(ChkDiscNumber, ClearDiscNumberCheckBox))
            {
                string discText = TxtDiscNumber.Text?.Trim() ?? "";
                if (string.IsNullOrEmpty(discText) || !int.TryParse(discText, out _))
                {
                    MessageDialog.Show(
                        GetLocalizedString("ErrInvalidDiscNumber"),
                        GetLocalizedString("DlgError"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Error,
                        this);
                    return;
                }
            }

            // 检查是否至少选择了一个字段
            bool hasSelection = (ChkArtist.IsChecked == true && !string.IsNullOrWhiteSpace(TxtArtist.Text)) ||
                                (ChkAlbum.IsChecked == true && !string.IsNullOrWhiteSpace(TxtAlbum.Text)) ||
                                HasFieldAction(ChkYear) ||
                                HasFieldAction(ChkGenre) ||
                                HasFieldAction(ChkTrackNumber) ||
                                HasFieldAction(ChkDiscNumber) ||
                                (ChkCover.IsChecked == true && !string.IsNullOrWhiteSpace(TxtCoverPath.Text));

            // Artist, album and cover count only with non-blank text. Year, genre, track and disc
            // count as soon as they are ticked: a blank set value was already rejected above, and
            // a clear needs no text.
            if (!hasSelection)
            {
                MessageDialog.Show(
                    GetLocalizedString("SelectAtLeastOneField"),
                    GetLocalizedString("DlgError"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning,
                    this);
                return;
            }

            // 检查封面路径类型
            if (ChkCover.IsChecked == true && !string.IsNullOrWhiteSpace(TxtCoverPath.Text))
            {
                string coverPath = TxtCoverPath.Text.Trim();
                // Invalid aborts with the path shown, NetworkUrl needs a Yes, TempFile offers a
                // copy, and any other type continues unchanged.
                var pathType = MetadataClipboard.DetectCoverPathType(coverPath);

                switch (pathType)
                {
                    case MetadataClipboard.CoverPathType.Invalid:
                        MessageDialog.Show(
                            GetLocalizedString("CoverFileNotFound") + "\n\n" + coverPath,
                            GetLocalizedString("DlgError"),
                            MessageBoxButton.OK,
                            MessageBoxImage.Error,
                            this);
                        return;

                    case MetadataClipboard.CoverPathType.NetworkUrl:
                        var urlResult = MessageDialog.Show(
                            GetLocalizedString("CoverIsUrlWillDownload"),
                            GetLocalizedString("DlgConfirm"),
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Question,
                            this);

                        if (urlResult != MessageBoxResult.Yes)
                            return;
                        break;

                    case MetadataClipboard.CoverPathType.TempFile:
                        var copyResult = MessageDialog.Show(
                            GetLocalizedString("CoverInTempDirWillCopy"),
                            GetLocalizedString("DlgConfirm"),
                            MessageBoxButton.YesNoCancel,
                            MessageBoxImage.Warning,
                            this);

                        // Cancel aborts and No keeps the temp path. Yes copies the file and writes
                        // the new path into the text box, so GetMetadataClipboard returns the
                        // copied path. A null copy result aborts instead.
                        if (copyResult == MessageBoxResult.Cancel)
                            return;

                        if (copyResult == MessageBoxResult.Yes)
                        {
                            var safePath = MetadataClipboard.CopyToSafeLocation(coverPath);
                            if (safePath != null)
                            {
                                TxtCoverPath.Text = safePath;
                                MessageDialog.Show(
                                    GetLocalizedString("CoverCopiedToSafeLocation") + "\n\n" + safePath,
                                    GetLocalizedString("DlgSuccess"),
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Information,
                                    this);
                            }
                            else
                            {
                                MessageDialog.Show(
                                    GetLocalizedString("FailedToCopyCover"),
                                    GetLocalizedString("DlgError"),
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Error,
                                    this);
                                return;
                            }
                        }
                        break;

                    default:
                        break;
                }
            }

            // Reached only once every validation and cover prompt has passed.
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Values are returned even for unticked fields, so the Apply and Clear flags, not the
        /// values, tell which fields are in use. Track and disc stay null unless set and parseable,
        /// so a cleared number is null.
        /// </summary>
        public MetadataClipboard GetMetadataClipboard()
        {
            int? trackNumber = null;
            if (IsSetAction(ChkTrackNumber, ClearTrackNumberCheckBox))
            {
                string trackText = TxtTrackNumber.Text?.Trim() ?? "";
                if (int.TryParse(trackText, out int parsedTrack))
                {
                    trackNumber = parsedTrack;
                }
            }

            int? discNumber = null;
            if (IsSetAction(ChkDiscNumber, ClearDiscNumberCheckBox))
            {
                string discText = TxtDiscNumber.Text?.Trim() ?? "";
                if (int.TryParse(discText, out int parsedDisc))
                {
                    discNumber = parsedDisc;
                }
            }

            // Artists is taken from the source (normalized) only when the trimmed artist text
            // equals the source Artist ignoring case: "abc" against "ABC" keeps the list, and any
            // other edit gives an empty array. A cleared year or genre becomes "".
            return new MetadataClipboard
            {
                Artist = TxtArtist.Text?.Trim(),
                Artists = string.Equals(TxtArtist.Text?.Trim(), _sourceMetadata?.Artist, StringComparison.OrdinalIgnoreCase)
                    ? ArtistMetadata.Normalize(_sourceMetadata?.Artists)
                    : Array.Empty<string>(),
                Album = TxtAlbum.Text?.Trim(),
                Year = IsClearAction(ChkYear, ClearYearCheckBox) ? "" : TxtYear.Text?.Trim(),
                Genre = IsClearAction(ChkGenre, ClearGenreCheckBox) ? "" : TxtGenre.Text?.Trim(),
                TrackNumber = trackNumber,
                DiscNumber = discNumber,
                CoverArtUrl = TxtCoverPath.Text?.Trim(),
                // 设置应用标志
                ApplyArtist = ChkArtist.IsChecked == true && !string.IsNullOrWhiteSpace(TxtArtist.Text),
                ApplyAlbum = ChkAlbum.IsChecked == true && !string.IsNullOrWhiteSpace(TxtAlbum.Text),
                ApplyYear = HasFieldAction(ChkYear),
                ClearYear = IsClearAction(ChkYear, ClearYearCheckBox),
                ApplyGenre = HasFieldAction(ChkGenre),
                ClearGenre = IsClearAction(ChkGenre, ClearGenreCheckBox),
                ApplyTrackNumber = HasFieldAction(ChkTrackNumber),
                ClearTrackNumber = IsClearAction(ChkTrackNumber, ClearTrackNumberCheckBox),
                ApplyDiscNumber = HasFieldAction(ChkDiscNumber),
                ClearDiscNumber = IsClearAction(ChkDiscNumber, ClearDiscNumberCheckBox),
                ApplyCover = ChkCover.IsChecked == true && !string.IsNullOrWhiteSpace(TxtCoverPath.Text)
            };
        }

        /// <summary>
        /// Looks the key up in application resources. A missing resource or any exception returns
        /// the key itself, so a message falls back to its key name.
        /// </summary>
        private string GetLocalizedString(string key)
        {
            try
            {
                var result = Application.Current.TryFindResource(key);
                return result?.ToString() ?? key;
            }
            catch
            {
                return key;
            }
        }
    }
}
