/*
 * Handles the library list and the eight cart buttons of the main window. An imported file is
 * first looked up by path, ignoring case. Only an unknown file is read, optionally analysed for
 * silence, and added to both track collections. Dragging selected tracks packs them under a
 * private "BP.Tracks" format, along with which list they came from. Cart_Drop reads that format
 * back, or takes a dropped audio file, then fills the cart slot, saves it and relabels the button.
 * Cart_Click plays a filled slot through the engine's cart deck.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BroadcasterPro.Models;
using BroadcasterPro.Services;

namespace BroadcasterPro;

public partial class MainWindow
{
    private Track? ImportFile(string path)
    {
        // A path already in the library returns the stored track unchanged, with no re-read or
        // re-analysis, so imports never duplicate a track.
        var known = _library.Tracks.FirstOrDefault(t => string.Equals(t.Path, path, StringComparison.OrdinalIgnoreCase));
        if (known != null) return known;
        var track = LibraryService.ReadTrack(path);
        if (track == null) return null;
        if (_app.AutoDetectTrackSilence)
        {
            // If analysis throws, CueIn is reset to 0 and OutroStart to null, so the track plays
            // from its start without an outro marker instead of failing the import.
            try { TrackSilenceAnalyzer.Apply(track); }
            catch { track.CueIn = 0; track.OutroStart = null; }
        }
        _library.Tracks.Add(track);
        _libraryItems.Add(track);
        return track;
    }

    private bool FilterLibrary(object item)
    {
        var text = SearchBox.Text.Trim();
        // Empty search text shows every item. Null tag fields are skipped, and a match in any one
        // of the four fields keeps the track.
        return text.Length == 0 || item is Track t && new[] { t.Artist, t.Title, t.Album, t.Genre }
            .Any(s => s?.Contains(text, StringComparison.OrdinalIgnoreCase) == true);
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => _libraryView.Refresh();

    private void TrackList_MouseDown(object sender, MouseButtonEventArgs e) => _dragStart = e.GetPosition(this);

    private void TrackList_MouseMove(object sender, MouseEventArgs e)
    {
        // A drag starts only while the left button is held over an actual item container. Presses
        // on empty space or the scrollbar give a null container and are ignored.
        if (e.LeftButton != MouseButtonState.Pressed || sender is not ListBox list || list.SelectedItems.Count == 0 ||
            ItemsControl.ContainerFromElement(list, e.OriginalSource as DependencyObject) == null) return;
        var current = e.GetPosition(this);
        // The drag begins only after the pointer moves past the system drag threshold on either
        // axis.
        if (Math.Abs(current.X - _dragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(current.Y - _dragStart.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        var data = new DataObject("BP.Tracks", list.SelectedItems.Cast<Track>().ToList());
        data.SetData("BP.Source", list == PlaylistList ? "playlist" : "library");
        DragDrop.DoDragDrop(list, data, DragDropEffects.Copy | DragDropEffects.Move);
    }

    private void EditTrackInfo_Click(object sender, RoutedEventArgs e)
    {
        if (LibraryList.SelectedItem is not Track track) return;
        var dlg = new TrackMetadataWindow(track) { Owner = this };
        if (dlg.ShowDialog() != true) return;
        track.Title = dlg.TrackTitle;
        track.Artist = dlg.Artist;
        _library.Save();
        _libraryView.Refresh();
    }

    private Button[] CartButtons => [Cart0, Cart1, Cart2, Cart3, Cart4, Cart5, Cart6, Cart7];

    private void RefreshCarts()
    {
        var buttons = CartButtons;
        for (var i = 0; i < buttons.Length; i++)
            buttons[i].Content = string.IsNullOrWhiteSpace(_carts[i].Path) ? $"{i + 1} · empty" : $"{i + 1} · {_carts[i].Name}";
    }

    private void Cart_Click(object sender, RoutedEventArgs e)
    {
        var index = Array.IndexOf(CartButtons, sender);
        // Ignores a click on the cart that received a drop less than 500 ms ago, so a drop is not
        // immediately followed by playing that cart.
        if (index < 0 || index == _lastDroppedCart && DateTime.UtcNow - _cartDropAt < TimeSpan.FromMilliseconds(500)) return;
        var slot = _carts[index];
        if (string.IsNullOrWhiteSpace(slot.Path)) { TxtStatus.Text = $"Cart {index + 1} is empty. Drop a file or library track on it."; return; }
        if (_engine.PlayCartTrack(new Track { Path = slot.Path, Title = slot.Name }))
            TxtStatus.Text = "Cart playing: " + slot.Name;
    }

    private void Cart_Drop(object sender, DragEventArgs e)
    {
        var index = Array.IndexOf(CartButtons, sender);
        if (index < 0) return;
        // Only the first dragged track is used. Its Display text becomes the cart label.
        if (e.Data.GetData("BP.Tracks") is List<Track> { Count: > 0 } dragged)
            (_carts[index].Path, _carts[index].Name) = (dragged[0].Path, dragged[0].Display);
        else if (e.Data.GetData(DataFormats.FileDrop) is string[] paths &&
                 paths.FirstOrDefault(p => File.Exists(p) && LibraryService.IsAudio(p)) is { } file)
            (_carts[index].Path, _carts[index].Name) = (file, Path.GetFileNameWithoutExtension(file));
        else { TxtStatus.Text = "Drop an audio file or library track onto a cart."; e.Handled = true; return; }
        _lastDroppedCart = index;
        _cartDropAt = DateTime.UtcNow;
        // Saved before RefreshCarts, so the stored carts and the button labels agree.
        Storage.Save("carts", _carts);
        RefreshCarts();
        TxtStatus.Text = $"Cart {index + 1} set to {_carts[index].Name}.";
        e.Handled = true;
    }
}
