/*
 * Code-behind for a modal dialog that collects a start time and a duration in minutes and exposes
 * them through StartTimeText and SelectedDurationMinutes. OK closes with DialogResult true only
 * when both values parse. Otherwise it shows a localized warning and the dialog stays open; close
 * and cancel set DialogResult false.
 */
using System;
using System.Windows;
using System.Windows.Input;
using PrivoTra; // 确保引用了 MessageDialog 所在的命名空间

namespace PrivoTra
{
    public partial class AddTaskWindow : Window
    {
        /// <summary>
        /// Looks up a localized string in application resources and uses the fallback when there is
        /// no application, the key is missing, the value is not a string or is blank, or the lookup
        /// throws.
        /// </summary>
        private static string R(string key, string fallback)
        {
            try
            {
                var value = Application.Current?.TryFindResource(key) as string;
                return string.IsNullOrWhiteSpace(value) ? fallback : value;
            }
            catch
            {
                return fallback;
            }
        }
        public string StartTimeText { get => TimeTextBox.Text; set => TimeTextBox.Text = value; }
        public int SelectedDurationMinutes
        {
            // Blank, non-numeric, zero or negative text reads as 30: "abc" or "0" yields 30, while
            // "45" yields 45.
            get { return int.TryParse(DurationTextBox.Text, out int val) && val > 0 ? val : 30; }
            set { DurationTextBox.Text = value.ToString(); }
        }

        public AddTaskWindow()
        {
            InitializeComponent();
            WindowScreenAdapter.Attach(this, true, true, 0.96, 0.94);
        }

        /// <summary>
        /// DragMove runs only while the left button is pressed, because WPF throws otherwise.
        /// </summary>
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
        private void CloseButton_Click(object sender, RoutedEventArgs e) { this.DialogResult = false; this.Close(); }
        private void Ok_Click(object sender, RoutedEventArgs e) 
        { 
            // The parsed values are thrown away, since this only checks the text and the
            // properties read the text boxes again.
            if (TimeSpan.TryParse(TimeTextBox.Text, out _) && int.TryParse(DurationTextBox.Text, out int dur) && dur > 0)
            { 
                this.DialogResult = true; 
                this.Close(); 
            } 
            else
            {
                MessageDialog.Show(
                    R("AddTaskInvalidInputMsg", "Please enter a valid time (HH:mm) and duration in minutes (e.g., 30)."),
                    R("AddTaskInvalidInputTitle", "Invalid"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning,
                    this);
            }
        }
        private void Cancel_Click(object sender, RoutedEventArgs e) { this.DialogResult = false; this.Close(); }
    }
}
