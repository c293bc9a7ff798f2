/*
 * Handles the main window's panel layout and its shared mixer controls. Dragging a panel header
 * carries that panel's string key in a DataObject; the drop handler maps both keys to panels, then
 * either swaps their grid columns (studio panels) or swaps their entries in the stored order (dock
 * panels). After that it reapplies the layout and saves the _app settings through
 * Storage.Save("app", _app). NormalizeOrder keeps every stored order list holding each known key
 * once. The deck volume and crossfader handlers keep the duplicate sliders for each control equal,
 * and none of them act while _init is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Win32;
using BroadcasterPro.Audio;
using BroadcasterPro.Services;

namespace BroadcasterPro;

public partial class MainWindow
{
    /// <summary>
    /// The position of a key in DockKeys sets the default order; PanelWeights, by contrast, is
    /// indexed by column slot, not by key.
    /// </summary>
    private static readonly string[] DockKeys = ["Queue", "Library", "History", "Cart wall", "Encoder"];
    private static readonly string[] StudioKeys = ["Deck A", "Mixer", "Deck B", "Voice FX"];
    private static readonly string[] FourDeckKeys = ["4 Deck A", "4 Deck B", "4 Deck C", "4 Deck D"];

    /// <summary>
    /// A drag starts only while the left button is held and the pointer has moved past the system
    /// drag distance on at least one axis from the recorded start point. DoDragDrop does not return
    /// until the drop ends.
    /// </summary>
    private void StudioPanelHeader_Move(object sender, MouseEventArgs e)
    {
        var header = sender as FrameworkElement;
        if (e.LeftButton != MouseButtonState.Pressed || header?.Tag is not string key) return;
        var current = e.GetPosition(this);
        if (Math.Abs(current.X - _studioPanelDragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(current.Y - _studioPanelDragStart.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        DragDrop.DoDragDrop(header, new DataObject("PrimalStudioPanel", key), DragDropEffects.Move);
    }

    /// <summary>
    /// Move is allowed only when the dragged key differs from this header's key, so a panel dropped
    /// on its own header is refused. Setting Handled keeps this effect as the one reported.
    /// </summary>
    private void StudioPanelHeader_DragOver(object sender, DragEventArgs e)
    {
        var header = sender as FrameworkElement;
        e.Effects = header?.Tag is string key &&
                    e.Data.GetData("PrimalStudioPanel") is string source &&
                    !string.Equals(source, key, StringComparison.Ordinal)
            ? DragDropEffects.Move
            : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// Swaps the two panels' grid columns, then SaveStudioPanelOrder reads the order back from the
    /// columns. For example, Deck A in column 0 dropped on Voice FX in column 3 leaves Voice FX in
    /// 0 and Deck A in 3.
    /// </summary>
    private void StudioPanelHeader_Drop(object sender, DragEventArgs e)
    {
        var header = sender as FrameworkElement;
        if (header?.Tag is not string target ||
            e.Data.GetData("PrimalStudioPanel") is not string source || source == target) return;

        var sourcePanel = GetStudioPanel(source);
        var targetPanel = GetStudioPanel(target);
        if (sourcePanel == null || targetPanel == null) return;

        var sourceColumn = Grid.GetColumn(sourcePanel);
        var targetColumn = Grid.GetColumn(targetPanel);
        Grid.SetColumn(sourcePanel, targetColumn);
        Grid.SetColumn(targetPanel, sourceColumn);
        SaveStudioPanelOrder();
        TxtStatus.Text = $"Moved {source} to the {target} panel position. Layout saved.";
        e.Handled = true;
    }

    /// <summary>
    /// Returns null for any key outside StudioKeys, and the drop handler checks for that null.
    /// </summary>
    private UIElement? GetStudioPanel(string key) => key switch
    {
        "Deck A" => DeckUiA,
        "Mixer" => TwoDeckMixerPanel,
        "Deck B" => DeckUiB,
        "Voice FX" => VoiceFxInline,
        _ => null,
    };

    /// <summary>
    /// Works like the studio header drag but uses its own data format name, so neither group of
    /// headers accepts the other group's panels.
    /// </summary>
    private void PanelHeader_Move(object sender, MouseEventArgs e)
    {
        var header = sender as FrameworkElement;
        if (e.LeftButton != MouseButtonState.Pressed || header?.Tag is not string key) return;
        var current = e.GetPosition(this);
        if (Math.Abs(current.X - _panelDragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(current.Y - _panelDragStart.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        DragDrop.DoDragDrop(header, new DataObject("BroadcasterPanel", key), DragDropEffects.Move);
    }

    private void PanelHeader_DragOver(object sender, DragEventArgs e)
    {
        var header = sender as FrameworkElement;
        e.Effects = header?.Tag is string key &&
                    e.Data.GetDataPresent("BroadcasterPanel") &&
                    !string.Equals(e.Data.GetData("BroadcasterPanel") as string, key, StringComparison.Ordinal)
            ? DragDropEffects.Move
            : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// The check that both keys give the same panel also rejects drops between the "Playlist" and
    /// "Queue" aliases, since both name PlaylistPanel. The swap happens in the full normalized
    /// order, hidden panels included, so hidden panels keep their slots. For example, [Queue,
    /// Library, History, Cart wall, Encoder] with History dropped on Queue becomes [History,
    /// Library, Queue, Cart wall, Encoder].
    /// </summary>
    private void PanelHeader_Drop(object sender, DragEventArgs e)
    {
        var header = sender as FrameworkElement;
        if (header?.Tag is not string target ||
            e.Data.GetData("BroadcasterPanel") is not string source) return;

        var sourcePanel = GetDockPanel(source);
        var targetPanel = GetDockPanel(target);
        if (sourcePanel == null || targetPanel == null || sourcePanel == targetPanel) return;

        var order = NormalizeOrder(_app.PanelOrder, DockKeys);
        var sourceIndex = order.IndexOf(NormalizePanelKey(source));
        var targetIndex = order.IndexOf(NormalizePanelKey(target));
        if (sourceIndex < 0 || targetIndex < 0) return;

        (order[sourceIndex], order[targetIndex]) = (order[targetIndex], order[sourceIndex]);
        _app.PanelOrder = order;
        // The Big Library workspace takes its own path in ApplyPanelOrder, and that path ignores
        // the order.
        ApplyPanelOrder(_workspace == "Big Library");
        SavePanelOrder();
        TxtStatus.Text = $"Moved {source} to the {target} panel position. Layout saved.";
        e.Handled = true;
    }

    /// <summary>
    /// "Playlist" is accepted as another name for the queue panel.
    /// </summary>
    private Border? GetDockPanel(string key) => key switch
    {
        "Playlist" or "Queue" => PlaylistPanel,
        "Library" => LibraryPanel,
        "Cart wall" => CartPanel,
        "History" => HistoryPanel,
        "Encoder" => EncoderPanel,
        _ => null,
    };

    /// <summary>
    /// Maps "Playlist" onto "Queue" so stored orders and header tags written with either name
    /// compare equal.
    /// </summary>
    private static string NormalizePanelKey(string key) => key == "Playlist" ? "Queue" : key;

    /// <summary>
    /// If the weight list is missing or does not have exactly five entries, it is replaced with the
    /// defaults. A single entry that is non-finite or below 0.4 falls back to that slot's default;
    /// for example, a stored 0.2 at index 1 gives 1.8.
    /// </summary>
    private double PanelWeight(int index)
    {
        if (_app.PanelWeights == null || _app.PanelWeights.Count != 5)
            _app.PanelWeights = [2.5, 1.8, 1.2, 1.2, 1.3];
        var width = _app.PanelWeights[index];
        return double.IsFinite(width) && width >= 0.4 ? width : new[] { 2.5, 1.8, 1.2, 1.2, 1.3 }[index];
    }

    /// <summary>
    /// Writes straight into _app.PanelWeights, so that list must already hold an entry for each
    /// slot, as PanelWeight ensures. Example: slots 0 and 1 at 600 and 300 px share the default
    /// total 4.3, giving weights of about 2.867 and 1.433. If no column is wider than 1 px, nothing
    /// is written.
    /// </summary>
    private void CapturePanelWeights()
    {
        var columns = new[] { ColPlaylist, ColLibrary, ColCarts, ColHistory, ColEncoder };
        // Star weights on the defaults' scale: the visible columns share their default total by their widths.
        var visible = Enumerable.Range(0, NormalizedPanelOrder().Count(key => GetDockPanel(key) != null)).Where(i => columns[i].ActualWidth > 1).ToList();
        double total = visible.Sum(i => new[] { 2.5, 1.8, 1.2, 1.2, 1.3 }[i]), pixels = visible.Sum(i => columns[i].ActualWidth);
        foreach (var i in visible) _app.PanelWeights[i] = total * columns[i].ActualWidth / pixels;
    }

    /// <summary>
    /// Panels sit in even grid columns (0, 2, … 8) and splitters in the odd columns between them.
    /// Column definition i holds slot i's width.
    /// </summary>
    private void ApplyPanelOrder(bool bigLibrary = false)
    {
        var order = NormalizedPanelOrder();
        _app.PanelOrder = NormalizeOrder(_app.PanelOrder, DockKeys);   // hidden panels keep their places
        var columns = new[] { ColPlaylist, ColLibrary, ColCarts, ColHistory, ColEncoder };
        var splitters = new[] { SplitterDock1, SplitterDock2, SplitterDock3, SplitterDock4 };

        // The library spans all nine grid columns and takes the whole star width, while every
        // other slot and every splitter collapses to zero. It returns before the normal layout
        // runs.
        if (bigLibrary)
        {
            Grid.SetColumn(LibraryPanel, 0);
            Grid.SetColumnSpan(LibraryPanel, 9);
            columns[0].Width = new GridLength(1, GridUnitType.Star);
            foreach (var column in columns.Skip(1)) column.Width = new GridLength(0);
            foreach (var splitter in splitters) splitter.Width = 0;
            return;
        }

        // Resets the span left by Big Library mode before the normal layout is placed.
        Grid.SetColumnSpan(PlaylistPanel, 1);
        Grid.SetColumnSpan(LibraryPanel, 1);
        Grid.SetColumnSpan(CartPanel, 1);
        Grid.SetColumnSpan(HistoryPanel, 1);
        Grid.SetColumnSpan(EncoderPanel, 1);
        var activeKeys = order.Where(key => GetDockPanel(key) != null).ToList();
        foreach (var panel in activeKeys.Select(GetDockPanel).Where(panel => panel != null))
            Grid.SetColumn(panel!, 0);

        // Each active slot gets its stored star weight and its panel in column i*2, and slots past
        // the active count collapse to zero. Example: three visible panels land in columns 0, 2
        // and 4, splitters 0 and 1 get 8 px, and splitters 2 and 3 get 0.
        for (var i = 0; i < 5; i++)
        {
            var active = i < activeKeys.Count;
            columns[i].Width = active ? new GridLength(PanelWeight(i), GridUnitType.Star) : new GridLength(0);
            if (active && GetDockPanel(activeKeys[i]) is { } panel) Grid.SetColumn(panel, i * 2);
            if (i < splitters.Length) splitters[i].Width = i + 1 < activeKeys.Count ? 8 : 0;
        }
    }

    private void SavePanelOrder()
    {
        _app.PanelOrder = NormalizeOrder(_app.PanelOrder, DockKeys);
        Storage.Save("app", _app);
    }

    /// <summary>
    /// Sets each studio slot's width from the key stored there. A visible deck or an unknown or
    /// missing key gets a star width. The mixer gets a fixed 320 px in DJ Mode and 220 px
    /// otherwise, Voice FX gets 350 px, and any hidden panel gets 0.
    /// </summary>
    private void ApplyStudioPanelWidths()
    {
        for (var i = 0; i < 4; i++)
        {
            var key = _app.StudioPanelOrder.ElementAtOrDefault(i);
            DeckWorkspace.ColumnDefinitions[i].Width = key switch
            {
                "Deck A" when DeckUiA.Visibility != Visibility.Visible => new GridLength(0),
                "Mixer" when TwoDeckMixerPanel.Visibility == Visibility.Visible => new GridLength(_workspace == "DJ Mode" ? 320 : 220),
                "Mixer" => new GridLength(0),
                "Deck B" when DeckUiB.Visibility != Visibility.Visible => new GridLength(0),
                "Voice FX" when VoiceFxInline.Visibility == Visibility.Visible => new GridLength(350),
                "Voice FX" => new GridLength(0),
                _ => new GridLength(1, GridUnitType.Star),
            };
        }
    }

    private void SaveFourDeckPanelOrder()
    {
        Storage.Save("app", _app);
    }

    /// <summary>
    /// When a splitter drag ends, the new pixel widths are turned into star weights and saved, so
    /// the next layout pass restores them.
    /// </summary>
    private void DockSplitter_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        CapturePanelWeights();
        Storage.Save("app", _app);
    }

    /// <summary>
    /// Rebuilds the order by sorting the keys on their current grid column. A key with no panel
    /// sorts last, and because OrderBy is stable, ties keep the StudioKeys order.
    /// </summary>
    private void SaveStudioPanelOrder()
    {
        _app.StudioPanelOrder = StudioKeys
            .OrderBy(key => GetStudioPanel(key) is { } panel ? Grid.GetColumn(panel) : int.MaxValue)
            .ToList();
        ApplyStudioPanelWidths();
        Storage.Save("app", _app);
    }

    /// <summary>
    /// Sets every order, weight and visibility flag back to its default, reapplies the visibility
    /// and both deck orders, then saves once at the end.
    /// </summary>
    private void ResetPanels_Click(object sender, RoutedEventArgs e)
    {
        SetWorkspace("Primal Players");   // first: leaving the old layout captures its widths
        _app.PanelOrder = [.. DockKeys];
        _app.StudioPanelOrder = [.. StudioKeys];
        _app.FourDeckPanelOrder = [.. FourDeckKeys];
        _app.PanelWeights = [2.5, 1.8, 1.2, 1.2, 1.3];
        _app.ShowHistory = _app.ShowCartWall = _app.ShowEncoder = false;
        _app.ShowQueue = _app.ShowLibrary = _app.ShowVoiceFx = true;
        _app.ShowDeckA = _app.ShowDeckB = _app.ShowDeckC = _app.ShowDeckD = true;
        UpdatePanelMenuChecks();
        UpdateDockPanelVisibility();
        ApplyStudioPanelOrder();
        ApplyFourDeckPanelOrder();
        Storage.Save("app", _app);
        TxtStatus.Text = "Panel layout reset.";
    }

    /// <summary>
    /// Keeps a single encoder window: if the stored one is still loaded it is brought forward, and
    /// otherwise a new owned window is made. The schedule, processing, voice FX and history
    /// handlers below follow the same pattern.
    /// </summary>
    private void Encoder_Click(object sender, RoutedEventArgs e)
    {
        if (_encWindow is { IsLoaded: true }) { _encWindow.Activate(); return; }
        _encWindow = new EncoderWindow(_encoder) { Owner = this };
        _encWindow.Show();
    }

    /// <summary>
    /// The status text says "Starting"/"Stopping" because it describes the request;
    /// UpdateEncoderBar then shows whatever state the encoder reports.
    /// </summary>
    private void EncoderToggle_Click(object sender, RoutedEventArgs e)
    {
        if (_encoder.IsRunning) { _encoder.Stop(); TxtStatus.Text = "Stopping stream encoder…"; }
        else { _encoder.Start(); TxtStatus.Text = "Starting stream encoder…"; }
        UpdateEncoderBar();
    }

    /// <summary>
    /// The main, four-deck and DJ deck A sliders share this handler. It takes the value from the
    /// slider that raised the event, pushes it to the engine and both deck panels, then copies it
    /// to the other two sliders. The != checks skip sliders that already match, so echoed change
    /// events stop once all three are equal.
    /// </summary>
    private void DeckA_Volume_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_init) return;
        var value = sender == SldDeckA4 ? SldDeckA4.Value : sender == SldDjDeckA ? SldDjDeckA.Value : SldDeckA.Value;
        _engine.DeckA.Volume = (float)value;
        DeckUiA.SetVolume((float)value);
        DeckUiA4.SetVolume((float)value);
        if (SldDeckA.Value != value) SldDeckA.Value = value;
        if (SldDeckA4.Value != value) SldDeckA4.Value = value;
        if (SldDjDeckA.Value != value) SldDjDeckA.Value = value;
    }

    private void DeckB_Volume_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_init) return;
        var value = sender == SldDeckB4 ? SldDeckB4.Value : sender == SldDjDeckB ? SldDjDeckB.Value : SldDeckB.Value;
        _engine.DeckB.Volume = (float)value;
        DeckUiB.SetVolume((float)value);
        DeckUiB4.SetVolume((float)value);
        if (SldDeckB.Value != value) SldDeckB.Value = value;
        if (SldDeckB4.Value != value) SldDeckB4.Value = value;
        if (SldDjDeckB.Value != value) SldDjDeckB.Value = value;
    }

    /// <summary>
    /// Decks C and D each have one slider, so there is nothing to sync; only the engine volume is
    /// set.
    /// </summary>
    private void DeckC_Volume_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_init) _engine.DeckC.Volume = (float)SldDeckC.Value;
    }

    private void DeckD_Volume_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_init) _engine.DeckD.Volume = (float)SldDeckD.Value;
    }

    /// <summary>
    /// Handles volume changes made on a deck panel. It syncs the three sliders and both deck panels
    /// for deck A or B, and does not set the engine volume itself. Any other deck is ignored.
    /// </summary>
    private void DeckPanel_VolumeChanged(Deck deck, float value)
    {
        if (_init) return;
        if (deck == _engine.DeckA)
        {
            if (SldDeckA.Value != value) SldDeckA.Value = value;
            if (SldDeckA4.Value != value) SldDeckA4.Value = value;
            if (SldDjDeckA.Value != value) SldDjDeckA.Value = value;
            DeckUiA.SetVolume(value);
            DeckUiA4.SetVolume(value);
        }
        else if (deck == _engine.DeckB)
        {
            if (SldDeckB.Value != value) SldDeckB.Value = value;
            if (SldDeckB4.Value != value) SldDeckB4.Value = value;
            if (SldDjDeckB.Value != value) SldDjDeckB.Value = value;
            DeckUiB.SetVolume(value);
            DeckUiB4.SetVolume(value);
        }
    }

    /// <summary>
    /// Keeps the three crossfader sliders equal in the same way as the deck volume sliders, with
    /// the engine value set from whichever slider moved.
    /// </summary>
    private void Crossfader_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_init) return;
        var value = sender == SldCrossfader4 ? SldCrossfader4.Value : sender == SldDjCrossfader ? SldDjCrossfader.Value : SldCrossfader.Value;
        _engine.Crossfader = (float)value;
        if (SldCrossfader.Value != value) SldCrossfader.Value = value;
        if (SldCrossfader4.Value != value) SldCrossfader4.Value = value;
        if (SldDjCrossfader.Value != value) SldDjCrossfader.Value = value;
    }

    private void DjMaster_Changed(object sender, RoutedPropertyChangedEventArgs<double> e) => Master_Changed(sender, e);

    /// <summary>
    /// The slider Tag has the form "A.Low". Its first character picks deck A, and any other first
    /// character picks deck B. A tag that matches no case changes nothing.
    /// </summary>
    private void DjDeckEq_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_init || sender is not Slider slider || slider.Tag is not string tag) return;
        var deck = tag[0] == 'A' ? _engine.DeckA : _engine.DeckB;
        var value = (float)slider.Value;
        switch (tag)
        {
            case "A.Low": deck.EqLow = value; DjAEqLowValue.Text = GainLabel(value); break;
            case "A.Mid": deck.EqMid = value; DjAEqMidValue.Text = GainLabel(value); break;
            case "A.High": deck.EqHigh = value; DjAEqHighValue.Text = GainLabel(value); break;
            case "B.Low": deck.EqLow = value; DjBEqLowValue.Text = GainLabel(value); break;
            case "B.Mid": deck.EqMid = value; DjBEqMidValue.Text = GainLabel(value); break;
            case "B.High": deck.EqHigh = value; DjBEqHighValue.Text = GainLabel(value); break;
        }
    }

    /// <summary>
    /// Converts a linear gain to decibels as 20·log10. Examples: 1 gives "0.0 dB", 2 gives "+6.0
    /// dB", 0.5 gives "-6.0 dB", and any gain at or below 0.0001 is shown as −∞.
    /// </summary>
    private static string GainLabel(double linear) => linear <= 0.0001 ? "−∞ dB" : $"{(20 * Math.Log10(linear)):+0.0;-0.0;0.0} dB";

    /// <summary>
    /// While recording, this stops the recording and resets both record buttons. Otherwise it asks
    /// for a WAV path with a timestamped default name.
    /// </summary>
    private void Record_Click(object sender, RoutedEventArgs e)
    {
        if (_engine.IsRecording)
        {
            _engine.StopRecording();
            BtnRecord.Content = "● Record";
            BtnDjRecord.Content = "● Record";
            TxtStatus.Text = "Station recording saved.";
            return;
        }
        var dialog = new SaveFileDialog
        {
            Title = "Record station output",
            Filter = "WAV audio|*.wav",
            FileName = $"PrimalBroadcaster-{DateTime.Now:yyyyMMdd-HHmmss}.wav",
            AddExtension = true,
            DefaultExt = ".wav",
        };
        // Cancelling the dialog leaves recording off and the buttons unchanged.
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            _engine.StartRecording(dialog.FileName);
            BtnRecord.Content = "■ Stop recording";
            BtnDjRecord.Content = "■ Stop recording";
            TxtStatus.Text = "Recording master output to " + dialog.FileName;
        }
        catch (Exception ex) { TxtStatus.Text = "Recording could not start: " + ex.Message; }
    }

    private void Schedule_Click(object sender, RoutedEventArgs e)
    {
        if (_scheduleWindow is { IsLoaded: true }) { _scheduleWindow.Activate(); return; }
        _scheduleWindow = new ScheduleWindow(_schedule) { Owner = this };
        _scheduleWindow.Show();
    }

    private void Processing_Click(object sender, RoutedEventArgs e)
    {
        if (_processingWindow is { IsLoaded: true }) { _processingWindow.Activate(); return; }
        _processingWindow = new ProcessingWindow(_engine) { Owner = this };
        _processingWindow.Show();
    }

    private void VoiceFx_Click(object sender, RoutedEventArgs e)
    {
        if (_voiceFxWindow is { IsLoaded: true }) { _voiceFxWindow.Activate(); return; }
        // The window is given callbacks so it can open the three settings dialogs and add a
        // finished voice track to the library through this window.
        _voiceFxWindow = new VoiceFxWindow(_engine, _app,
            OpenVoiceFxSettings,
            OpenVoiceFxEqSettings,
            OpenVoiceFxDynamics,
            AddVoiceTrackToLibrary)
        { Owner = this };
        _voiceFxWindow.Show();
    }

    private void VoiceFxConfig_Click(object sender, RoutedEventArgs e) => OpenVoiceFxSettings();

    private void VoiceFxEq_Click(object sender, RoutedEventArgs e) => OpenVoiceFxEqSettings();

    private void VoiceFxDynamics_Click(object sender, RoutedEventArgs e) => OpenVoiceFxDynamics();

    /// <summary>
    /// Opens modal dialogs; the next line of the caller runs only after the dialog closes.
    /// </summary>
    private void OpenVoiceFxSettings()
    {
        new VoiceFxSettingsWindow(_engine, _app) { Owner = this }.ShowDialog();
    }

    private void OpenVoiceFxEqSettings()
    {
        new VoiceFxEqWindow(_engine, _app) { Owner = this }.ShowDialog();
    }

    private void OpenVoiceFxDynamics()
    {
        new VoiceFxDynamicsWindow(_engine, _app) { Owner = this }.ShowDialog();
    }

    private void AddVoiceTrackToLibrary(string path)
    {
        var track = ImportFile(path);
        // A null from ImportFile means the library was not changed, so it is not saved.
        if (track == null)
        {
            TxtStatus.Text = "Voice track was saved but could not be added to the library.";
            return;
        }
        _library.Save();
        UpdateInfo();
        TxtStatus.Text = "Voice track added to the library: " + track.Title;
    }

    private void History_Click(object sender, RoutedEventArgs e)
    {
        if (_historyWindow is { IsLoaded: true }) { _historyWindow.Activate(); return; }
        _historyWindow = new HistoryWindow(_history){ Owner = this };
        _historyWindow.Show();
    }

    /// <summary>
    /// Maps aliases to their main names, drops unknown keys, appends every known key and keeps the
    /// first copy of each. Example: ["Playlist", "Foo", "History"] becomes [Queue, History,
    /// Library, Cart wall, Encoder]. A null order yields the default order.
    /// </summary>
    private static List<string> NormalizeOrder(IEnumerable<string>? order, string[] keys) =>
        (order ?? []).Select(NormalizePanelKey).Where(keys.Contains).Concat(keys).Distinct().ToList();

    /// <summary>
    /// Big Library counts every dock panel as visible; other workspaces keep only the panels whose
    /// visibility flag is set.
    /// </summary>
    private List<string> NormalizedPanelOrder() => NormalizeOrder(_app.PanelOrder, DockKeys).Where(k => _workspace == "Big Library" || IsDockPanelVisible(k)).ToList();

    private void ApplyStudioPanelOrder()
    {
        _app.StudioPanelOrder = NormalizeOrder(_app.StudioPanelOrder, StudioKeys);
        // NormalizeOrder guarantees exactly the four StudioKeys, so indices 0–3 exist and each key
        // maps to a panel.
        for (var i = 0; i < 4; i++) Grid.SetColumn(GetStudioPanel(_app.StudioPanelOrder[i])!, i);
        ApplyStudioPanelWidths();
    }

    private void ApplyFourDeckPanelOrder()
    {
        _app.FourDeckPanelOrder = NormalizeOrder(_app.FourDeckPanelOrder, FourDeckKeys);
        var shown = new[] { _app.ShowDeckA, _app.ShowDeckB, _app.ShowDeckC, _app.ShowDeckD };
        for (var i = 0; i < 4; i++)
        {
            var key = _app.FourDeckPanelOrder[i];
            // Visibility follows the deck, not the slot: the flag is looked up by the key's
            // position in FourDeckKeys. For example, with "4 Deck C" in slot 0, slot 0 uses
            // ShowDeckC, and a hidden deck's column collapses to zero width.
            var visible = shown[Array.IndexOf(FourDeckKeys, key)];
            var panel = GetFourDeckPanel(key)!;
            Grid.SetColumn(panel, i);
            panel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            FourDeckWorkspace.ColumnDefinitions[i].Width = visible ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        }
    }
}
