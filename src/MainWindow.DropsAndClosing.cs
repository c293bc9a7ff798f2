using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using BroadcasterPro.Audio;
using BroadcasterPro.Models;
using BroadcasterPro.Services;
using BroadcasterPro.Streaming;
using Microsoft.Win32;
using NAudio.Wave;

namespace BroadcasterPro;

public partial class MainWindow : Window
{
    /// <summary>
    /// Uses async void because it is a WPF event handler. Exceptions thrown after an await are not
    /// returned to the caller.
    /// </summary>
    private async void Playlist_Drop(object sender, DragEventArgs e)
    {
        // insert at the row the item was dropped on, else append
        int index = _playlist.Count;
        // The drop row is found from the element under the pointer. Dropping below the last row or
        // on empty space appends the items.
        if (e.OriginalSource is DependencyObject d &&
            ItemsControl.ContainerFromElement(PlaylistList, d) is ListBoxItem lbi)
            index = PlaylistList.ItemContainerGenerator.IndexFromContainer(lbi);

        // A BP.Tracks payload comes from an in-app list drag. Anything else is treated as a file
        // drop from outside the app.
        if (e.Data.GetData("BP.Tracks") is List<Track> dragged)
        {
            if ((e.Data.GetData("BP.Source") as string) == "playlist")
            {
                // Tracks are moved in their current playlist order so the dragged block keeps its
                // relative order. For example, with [a,b,c,d], dragging a and b onto row 3 gives
                // [c,a,b,d].
                foreach (var t in dragged.OrderBy(x => _playlist.IndexOf(x)).ToList())
                {
                    int oi = _playlist.IndexOf(t);
                    // A dragged track that is no longer in the playlist is skipped, not
                    // reinserted.
                    if (oi < 0) continue;
                    _playlist.RemoveAt(oi);
                    // Removing an item above the drop row shifts that row up by one. The target
                    // index follows it so the items still land before the row that was dropped on.
                    if (oi < index) index--;
                    // After removals the index can pass Count, so it is clamped. Post-increment
                    // keeps the following dragged tracks in sequence.
                    _playlist.Insert(Math.Clamp(index++, 0, _playlist.Count), t);
                }
            }
            else
            {
                // Library tracks are inserted as t.Clone(), not as the library objects themselves.
                foreach (var t in dragged)
                    _playlist.Insert(Math.Clamp(index++, 0, _playlist.Count), t.Clone());
            }
        }
        else if (e.Data.GetData(DataFormats.FileDrop) is string[] paths)
        {
            foreach (var p in paths)
            {
                // A folder is scanned first so that new files join the library before the folder's
                // tracks are queued.
                if (Directory.Exists(p))
                {
                    var scanned = await _library.ScanAsync(p, progress: null, _app.AutoDetectTrackSilence);
                    foreach (var t in scanned) _libraryItems.Add(t);
                    // Every library track under the folder is queued, the ones known before this scan too.
                    var folder = Path.EndsInDirectorySeparator(p) ? p : p + Path.DirectorySeparatorChar;
                    // The trailing separator stops C:\Music from matching C:\Music2\song.mp3.
                    // Matching ignores case, and tracks are queued in path order.
                    foreach (var t in _library.Tracks.Where(x => x.Path.StartsWith(folder, StringComparison.OrdinalIgnoreCase))
                                 .OrderBy(x => x.Path, StringComparer.OrdinalIgnoreCase).ToList())
                        _playlist.Insert(Math.Clamp(index++, 0, _playlist.Count), t.Clone());
                }
                else if (File.Exists(p) && LibraryService.IsAudio(p))
                {
                    // ImportFile returns the existing library entry for a known path. A file
                    // dropped again is queued without being imported twice.
                    var t = ImportFile(p);
                    if (t != null) _playlist.Insert(Math.Clamp(index++, 0, _playlist.Count), t.Clone());
                }
            }
            // The library is saved once after every dropped path is handled, not once per file.
            _library.Save();
            if (ChkAutoQueue.IsChecked == true) MaintainAutoQueue();
            UpdateInfo();
        }
        // Marked handled in every branch, including payloads that match no format.
        e.Handled = true;
    }

    private void Library_DragOver(object sender, DragEventArgs e)
    {
        // Only Explorer file drops are accepted here. In-app track drags show the "not allowed"
        // cursor.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private async void Library_Drop(object sender, DragEventArgs e)
    {
        // A drop without a file list does nothing and is still marked handled.
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths) { e.Handled = true; return; }
        int added = 0;
        foreach (var p in paths)
        {
            if (Directory.Exists(p))
            {
                var scanned = await _library.ScanAsync(p, progress: null, _app.AutoDetectTrackSilence);
                foreach (var t in scanned) _libraryItems.Add(t);
                // The count for a folder is whatever ScanAsync returned. A single file counts
                // whenever ImportFile returns a track, including one already in the library.
                added += scanned.Count;
            }
            else if (File.Exists(p) && LibraryService.IsAudio(p))
            {
                if (ImportFile(p) != null) added++;
            }
        }
        _library.Save();
        if (ChkAutoQueue.IsChecked == true) MaintainAutoQueue();
        UpdateInfo();
        // Only exactly one import reads "file". Zero and larger counts read "files".
        TxtStatus.Text = $"Imported {added} audio file{(added == 1 ? "" : "s")} into the library.";
        e.Handled = true;
    }

    private void Deck_DropRequested(Deck deck, DragEventArgs e)
    {
        // A playing deck is never replaced. The user must stop it or use the other deck.
        if (deck.IsPlaying)
        {
            TxtStatus.Text = "Deck " + deck.Name + " is playing. Drop onto the other deck or stop it first.";
            return;
        }

        Track? track = null;
        if (e.Data.GetData("BP.Tracks") is List<Track> dragged)
        {
            // Only the first dragged track whose file still exists on disk is loaded. The rest of
            // a multi-selection is ignored.
            track = dragged.FirstOrDefault(t => File.Exists(t.Path));
        }
        else if (e.Data.GetData(DataFormats.FileDrop) is string[] paths)
        {
            // Only the first existing audio file in a file drop is used.
            var p = paths.FirstOrDefault(path => File.Exists(path) && LibraryService.IsAudio(path));
            if (p != null) track = ImportFile(p);
        }

        if (track == null)
        {
            TxtStatus.Text = "Drop an audio file or library track onto a deck.";
            return;
        }

        try
        {
            // Load may throw. The catch below turns any failure into a status message, so the drop
            // never raises.
            deck.Load(track.Clone());
            // Only a file drop can have added a new library entry through ImportFile. Library or
            // playlist drags leave the library unchanged.
            if (e.Data.GetData(DataFormats.FileDrop) is string[])
                _library.Save();
            UpdateInfo();
            TxtStatus.Text = $"Loaded \"{track.Display}\" on Deck {deck.Name}. Press Play when ready.";
        }
        catch (Exception ex) { TxtStatus.Text = "Cannot load deck: " + ex.Message; }
    }

    /// <summary>
    /// The timer is stopped first so no tick runs while state is copied. Control and engine values
    /// are copied into _app before anything is saved. The encoder and engine are shut down last
    /// because the values above are read from the engine.
    /// </summary>
    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        _timer.Stop();
        // Same rule as SetWorkspace: panel weights are not captured from the Big Library layout.
        if (_workspace != "Big Library") CapturePanelWeights();
        SaveStudioPanelOrder();
        SavePanelOrder();
        SaveFourDeckPanelOrder();
        // The stored device is the combo index minus one. The first entry is stored as -1, the
        // same value Device_Changed passes to StartOutput.
        _app.OutputDevice = CmbDevice.SelectedIndex - 1;
        _app.CrossfadeSeconds = SldXfade.Value;
        _app.AutoAdvance = ChkAuto.IsChecked == true;
        _app.AutoDjEnabled = ChkAutoDj.IsChecked == true;
        _app.AutoQueueEnabled = ChkAutoQueue.IsChecked == true;
        SyncAutomationModeFromFlags();
        _app.RepeatPlaylist = MenuRepeat.IsChecked;
        _app.MasterVolume = _engine.MasterVolume;
        _app.DeckAVolume = SldDeckA.Value;
        _app.DeckBVolume = SldDeckB.Value;
        _app.DeckAEqLow = _engine.DeckA.EqLow;
        _app.DeckAEqMid = _engine.DeckA.EqMid;
        _app.DeckAEqHigh = _engine.DeckA.EqHigh;
        _app.DeckBEqLow = _engine.DeckB.EqLow;
        _app.DeckBEqMid = _engine.DeckB.EqMid;
        _app.DeckBEqHigh = _engine.DeckB.EqHigh;
        _app.DeckCVolume = SldDeckC.Value;
        _app.DeckDVolume = SldDeckD.Value;
        _app.Crossfader = SldCrossfader.Value;
        // Only these workspace names are persisted. Effects, Mic/Aux and Samplers are actions that
        // leave the previously saved workspace as it was. This list must match the one in
        // SetWorkspace.
        if (_workspace is "Primal Players" or "DJ Mode" or "Waveforms" or "4 Decks" or "Big Library" or "Mixer")
            _app.Workspace = _workspace;
        _app.MicVolume = _engine.MicVolume;
        _app.EqLow = _engine.Processor.LowGain;
        _app.EqMid = _engine.Processor.MidGain;
        _app.EqHigh = _engine.Processor.HighGain;
        _app.LimiterEnabled = _engine.Processor.LimiterEnabled;
        _app.CompressorEnabled = _engine.Processor.CompressorEnabled;
        _app.VoiceEqLow = _engine.VoiceProcessor.LowGain;
        _app.VoiceEqMid = _engine.VoiceProcessor.MidGain;
        _app.VoiceEqHigh = _engine.VoiceProcessor.HighGain;
        _app.VoiceEqSubDb = _engine.VoiceProcessor.SubGainDb;
        _app.VoiceEqAirDb = _engine.VoiceProcessor.AirGainDb;
        _app.VoiceEqLowCrossoverHz = _engine.VoiceProcessor.LowCrossoverHz;
        _app.VoiceEqHighCrossoverHz = _engine.VoiceProcessor.HighCrossoverHz;
        _app.VoiceCompressorEnabled = _engine.VoiceProcessor.CompressorEnabled;
        _app.VoiceGateEnabled = _engine.VoiceProcessor.NoiseGateEnabled;
        _app.VoiceGateThresholdDb = _engine.VoiceProcessor.GateThresholdDb;
        _app.VoiceHighPassEnabled = _engine.VoiceProcessor.HighPassEnabled;
        _app.VoiceHighPassHz = _engine.VoiceProcessor.HighPassHz;
        _app.VoiceCompressorThresholdDb = _engine.VoiceProcessor.CompressorThresholdDb;
        _app.VoiceCompressorRatio = _engine.VoiceProcessor.CompressorRatio;
        _app.VoiceMakeupGainDb = _engine.VoiceProcessor.MakeupGainDb;
        _app.VoiceDuckingEnabled = _engine.VoiceDucking.Enabled;
        _app.VoiceDuckingAmount = _engine.VoiceDucking.Amount;

        // All stores are written before the encoder stops. If the encoder or engine shutdown
        // throws, the settings are already saved.
        Storage.Save("app", _app);
        Storage.Save("encoder", _encSettings);
        Storage.Save("playlist", _playlist.ToList());
        Storage.Save("carts", _carts);
        Storage.Save("schedule", _schedule.ToList());
        Storage.Save("history", _history.ToList());
        _library.Save();

        // flushTail asks the encoder to send what it still holds before it stops, and runs before
        // the engine is disposed.
        _encoder.Stop(flushTail: true);
        _engine.Dispose();
    }
}
