/*
 * Lets the user pick one library clean-up action: removing tracks shorter than a number of
 * seconds, or clearing everything once a confirmation word has been typed. The caller reads
 * SelectedAction and ThresholdSeconds after the dialog closes. Only the two action buttons give
 * DialogResult true; the close button leaves None with false.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PrivoTra
{
    public partial class CleanLibraryDialog : Window
    {
        public enum CleanAction
        {
            None = 0,
            CleanShort = 1,
            ClearAll = 2
        }

        public CleanAction SelectedAction { get; private set; } = CleanAction.None;
        /// <summary>
        /// Changed only when CleanShort is accepted, so after ClearAll or close it stays 5 even if
        /// another defaultSeconds was passed in.
        /// </summary>
        public int ThresholdSeconds { get; private set; } = 5;
        /// <summary>
        /// Read from resources on every access, with a built-in fallback, and trimmed so stray
        /// spaces in the resource do not affect matching.
        /// </summary>
        private string ClearAllConfirmWord => (TryFindResource("DialogClearAllConfirmWord") as string ?? "DELETE").Trim();

        public CleanLibraryDialog(int defaultSeconds = 5)
        {
            InitializeComponent();
            WindowScreenAdapter.Attach(this, true, true, 0.96, 0.94);
            SecondsTextBox.Text = defaultSeconds.ToString();
            SecondsTextBox.Focus();
            // Selecting the prefilled number lets typing replace it directly.
            SecondsTextBox.SelectAll();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            SelectedAction = CleanAction.None;
            DialogResult = false;
            Close();
        }

        private void CleanShortButton_Click(object sender, RoutedEventArgs e)
        {
            // Accepts zero and above; "-3" or "abc" shows an error and keeps the dialog open.
            if (int.TryParse(SecondsTextBox.Text, out int seconds) && seconds >= 0)
            {
                ThresholdSeconds = seconds;
                SelectedAction = CleanAction.CleanShort;
                DialogResult = true;
                Close();
            }
            else
            {
                string title = TryFindResource("DialogInvalidInputTitle") as string ?? "Invalid input";
                string message = TryFindResource("DialogInvalidInputMsg") as string ?? "Please enter a valid positive number.";
                MessageDialog.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error, this);
            }
        }

        private void ShowClearAllOptionsButton_Click(object sender, RoutedEventArgs e)
        {
            ShowClearAllOptionsButton.Visibility = Visibility.Collapsed;
            ClearAllOptionsPanel.Visibility = Visibility.Visible;
            // The confirmation text is reset each time the panel is shown, and the button state is
            // recomputed to match.
            ConfirmClearAllTextBox.Text = string.Empty;
            ConfirmClearAllTextBox.Focus();
            UpdateClearAllButtonState();
        }

        private void ConfirmClearAllTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateClearAllButtonState();
        }

        private void ClearAllButton_Click(object sender, RoutedEventArgs e)
        {
            // Checked again here rather than relying on the button having been enabled.
            if (!IsClearAllConfirmed())
            {
                string title = TryFindResource("DialogInvalidInputTitle") as string ?? "Invalid input";
                string message = TryFindResource("DialogClearAllInputMismatch") as string ?? "Type DELETE to enable deleting all tracks.";
                MessageDialog.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Warning, this);
                return;
            }

            SelectedAction = CleanAction.ClearAll;
            DialogResult = true;
            Close();
        }

        private bool IsClearAllConfirmed()
        {
            // The input is trimmed and compared ignoring case, so " delete " matches "DELETE".
            return string.Equals(ConfirmClearAllTextBox.Text.Trim(), ClearAllConfirmWord, StringComparison.OrdinalIgnoreCase);
        }

        private void UpdateClearAllButtonState()
        {
            ClearAllButton.IsEnabled = IsClearAllConfirmed();
        }
    }
}
