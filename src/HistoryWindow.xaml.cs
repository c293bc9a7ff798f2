/*
 * Binds the given play history to a grid, so the grid follows later changes. It shows the count at
 * the time the window opens and scrolls the first entry into view.
 */
using System.Collections.ObjectModel;
using System.Windows;
using BroadcasterPro.Models;

namespace BroadcasterPro
{
    public partial class HistoryWindow : Window
    {
        public HistoryWindow(ObservableCollection<PlayHistoryEntry> history)
        {
            InitializeComponent();
            HistoryGrid.ItemsSource = history;
            CountText.Text = $"{history.Count} tracks";
            if (history.Count > 0)
                HistoryGrid.ScrollIntoView(history[0]);
        }
    }
}
