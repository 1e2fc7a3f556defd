using System;
using System.Windows;
using System.Windows.Input;

namespace PrivoTra
{
    /// <summary>
    /// Lyrics panel dialog - displays song lyrics in a modal window
    /// </summary>
    public partial class LyricsWindow : Window
    {
        /// <summary>
        /// Initializes a new instance of the LyricsWindow class, setting up the UI components and event handlers.
        /// </summary>
        public LyricsWindow(string title, string artist, string lyrics)
        {
            InitializeComponent();
            WindowScreenAdapter.Attach(this);

            // Set title and artist
            TitleText.Text = title;
            ArtistText.Text = artist;

            // Set lyrics content
            LyricsText.Text = LyricsResult.NormalizeLyricsForEmbedding(lyrics);
        }

        /// <summary>
        /// Close button click event handler.
        /// Handles the event triggered by user interaction.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Copy button click event handler.
        /// Handles the event triggered by user interaction.
        /// </summary>
        private void CopyButton_Click(object sender, RoutedEventArgs e)
        {
            // The clipboard can be held open by another process and throw; a failed copy leaves
            // the window open and shows no message.
            try
            {
                // This copies the normalized text on screen, not the raw lyrics passed to the
                // constructor.
                Clipboard.SetText(LyricsText.Text);
            }
            catch (Exception)
            {
                // Silently ignore clipboard errors
            }
        }

        /// <summary>
        /// TitleBar mouse left button down event handler.
        /// Handles the event triggered by user interaction.
        /// </summary>
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }
    }
}
