/*
 * Dialog for editing a track's title and artist. It starts from the track's current values and
 * exposes the trimmed inputs through TrackTitle and Artist.
 */
using System.Windows;
using BroadcasterPro.Models;

namespace BroadcasterPro
{
    public partial class TrackMetadataWindow : Window
    {
        public string TrackTitle => TitleInput.Text.Trim();
        public string Artist => ArtistInput.Text.Trim();

        public TrackMetadataWindow(Track track)
        {
            InitializeComponent();
            TitleInput.Text = track.Title;
            ArtistInput.Text = track.Artist;
            Loaded += (_, _) =>
            {
                TitleInput.Focus();
                TitleInput.SelectAll();
            };
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // A blank or whitespace-only title keeps the dialog open; an empty artist is accepted.
            if (string.IsNullOrWhiteSpace(TrackTitle))
            {
                MessageBox.Show(this, "Enter a song title before saving.", "Track information",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                TitleInput.Focus();
                return;
            }

            // Setting DialogResult closes the dialog and makes ShowDialog return true.
            DialogResult = true;
        }
    }
}
