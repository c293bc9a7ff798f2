/*
 * Handles the main window's menu, toolbar and inline voice panel actions: rereading library tags,
 * the license and help dialogs, the crossfade and master sliders, microphone talk controls, the
 * output device and mute, deck transport, themes, workspaces, panel visibility and four-deck drag
 * reordering. Most handlers write a value into the audio engine or the _app settings object,
 * refresh the affected controls, and persist settings with Storage.Save("app", _app). Slider
 * handlers return early while _init is set, so values loaded at startup are not pushed into the
 * engine. SetWorkspace and PanelVisibility_Changed both end in UpdateDockPanelVisibility, which
 * applies visibility first and then panel widths and order. _updatingPanelMenu keeps programmatic
 * check-mark updates from being read back as user choices.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.Win32;
using System.Collections;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Threading.Tasks;
using BroadcasterPro.Audio;
using BroadcasterPro.Models;
using BroadcasterPro.Services;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace BroadcasterPro;

public partial class MainWindow
{
    private async void RefreshTags_Click(object sender, RoutedEventArgs e)
    {
        TxtStatus.Text = "Refreshing library metadata and genre tags…";
        // Snapshot the track list so the background task enumerates a fixed copy rather than the
        // live collection.
        var existing = _library.Tracks.ToList();
        // Tag reading runs on a worker thread. Tracks whose file cannot be reread (ReadTrack
        // returns null) are dropped here, so they keep their old metadata and are not counted in
        // the status message.
        var updated = await Task.Run(() => existing.Select(t =>
            (Existing: t, Fresh: LibraryService.ReadTrack(t.Path))).Where(x => x.Fresh is not null).ToList());
        // After the await the loop is back on the calling thread, so the library objects shown in
        // the view are changed there. Changed fields are copied onto the existing instances rather
        // than replacing them, which keeps the view's item references intact.
        foreach (var (old, fresh) in updated)
        {
            old.Artist = fresh!.Artist;
            old.Title = fresh.Title;
            old.Album = fresh.Album;
            old.Genre = fresh.Genre;
            old.DurationSeconds = fresh.DurationSeconds;
        }
        // Persist first, then refresh the view so sorting and filtering by genre or artist pick up
        // the new values.
        _library.Save();
        _libraryView.Refresh();
        TxtStatus.Text = $"Refreshed metadata for {updated.Count} library tracks.";
    }

    private void Exit_Click(object sender, RoutedEventArgs e) => Close();
    private void License_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new LicenseWindow(LicensingService.GetStatus()) { Owner = this };
        // Status is queried again only when the dialog reports success; cancelling leaves the
        // cached status and the title unchanged.
        if (dlg.ShowDialog() == true)
        {
            _licenseStatus = LicensingService.GetStatus();
            UpdateLicenseTitle();
            if (_licenseStatus.IsLicensed)
                TxtStatus.Text = "Product key accepted. Primal Broadcaster is permanently activated.";
        }
    }
    /// <summary>
    /// A licensed copy shows the bare product title. A trial copy appends the remaining day count
    /// from the cached status, so this must run again whenever _licenseStatus is replaced.
    /// </summary>
    private void UpdateLicenseTitle() => Title = _licenseStatus.IsLicensed
        ? "Primal Broadcaster"
        : $"Primal Broadcaster — Trial · {_licenseStatus.DaysRemaining} day(s) remaining";
    private void UserGuide_Click(object sender, RoutedEventArgs e)
    {
        // The guide is expected beside the executable in the application base directory.
        var guide = Path.Combine(AppContext.BaseDirectory, "Primal Broadcaster User Guide.pdf");
        if (!File.Exists(guide))
        {
            MessageBox.Show(this, "The user guide PDF is missing. Run the Primal Broadcaster installer again to repair the installation.",
                "User guide", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // UseShellExecute is required to open a document file with its associated viewer, because
        // ProcessStartInfo does not use the shell by default on .NET Core and later.
        try { Process.Start(new ProcessStartInfo(guide) { UseShellExecute = true }); }
        catch (Exception ex) { MessageBox.Show(this, "Could not open the user guide: " + ex.Message, "User guide", MessageBoxButton.OK, MessageBoxImage.Error); }
    }
    private void About_Click(object sender, RoutedEventArgs e) =>
        MessageBox.Show(this, "Primal Broadcaster 1.4.0\nProfessional radio automation and streaming studio\n\nFour decks • Auto DJ • Icecast/Shoutcast • Voice FX • Samplers", "About Primal Broadcaster",
            MessageBoxButton.OK, MessageBoxImage.Information);

    private void Xfade_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_init) return;
        // The label shows whole seconds, so a slider value of 7.6 is shown as "8 s" while the
        // engine receives 7.6.
        _engine.CrossfadeSeconds = SldXfade.Value;
        TxtXfade.Text = $"{SldXfade.Value:0} s";
    }
    private void Master_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_init) return;
        // Either master slider can raise this handler. The value of whichever one moved becomes
        // the gain used for every copy.
        var gain = sender == SldDjMaster ? SldDjMaster.Value : SldMaster.Value;
        _engine.MasterVolume = (float)gain;
        // Each mirror is written only when it differs by more than 0.0001, so once all three
        // sliders agree, any change handlers on them are not raised again in a loop.
        if (Math.Abs(SldMaster.Value - gain) > 0.0001) SldMaster.Value = gain;
        if (Math.Abs(SldDjMaster.Value - gain) > 0.0001) SldDjMaster.Value = gain;
        if (Math.Abs(SldInlineMusic.Value - gain) > 0.0001) SldInlineMusic.Value = gain;
        // The DJ readout is a percentage, so a gain of 0.75 shows as "75%".
        DjMasterValue.Text = $"{gain * 100:0}%";
    }

    private void InlineMusic_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_init) return;
        // The inline music slider drives the same master volume. Only SldMaster is synced here;
        // keeping SldDjMaster in step depends on SldMaster's own change handler.
        _engine.MasterVolume = (float)SldInlineMusic.Value;
        if (Math.Abs(SldMaster.Value - SldInlineMusic.Value) > 0.0001)
            SldMaster.Value = SldInlineMusic.Value;
        TxtInlineMusicGain.Text = FormatGain(SldInlineMusic.Value, ChkInlineDecibels.IsChecked == true);
    }

    private void InlineMicGain_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // During _init only the label is updated and the engine is left alone. The null check
        // below is needed because a slider can raise ValueChanged while XAML is still loading,
        // before the label element exists.
        if (!_init) _engine.MicVolume = (float)SldInlineMic.Value;
        if (TxtInlineMicGain is not null)
            TxtInlineMicGain.Text = FormatGain(SldInlineMic.Value, ChkInlineDecibels.IsChecked == true);
    }

    private void InlineMic_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The button toggles the microphone input. Stopping it also clears automatic gain,
            // which needs a running input.
            if (_engine.MicrophoneOn)
            {
                _engine.StopMicrophone();
                _inlineAutoGain = false;
                ChkInlineAuto.IsChecked = false;
            }
            else
                _engine.StartMicrophone(_app.MicDevice);
            UpdateInlineVoiceFxState();
        }
        catch (Exception x)
        {
            MessageBox.Show(this, "Microphone could not start. Check the selected Windows input device.\n\n" + x.Message,
                "Voice FX", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
    /// <summary>
    /// Air and cue flags go straight to the engine from the check boxes. UpdateInlineVoiceFxState
    /// then rewrites the boxes from engine state, so the two stay in step.
    /// </summary>
    private void InlineAir_Click(object sender, RoutedEventArgs e)
    {
        _engine.MicAir = ChkInlineAir.IsChecked == true;
        UpdateInlineVoiceFxState();
    }
    private void InlineCue_Click(object sender, RoutedEventArgs e)
    {
        _engine.MicCue = ChkInlineCue.IsChecked == true;
        UpdateInlineVoiceFxState();
    }
    private void InlineAuto_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Turning automatic gain on also starts the microphone if it is off. If the start
            // throws, the catch block rolls back both the flag and the check box.
            _inlineAutoGain = ChkInlineAuto.IsChecked == true;
            if (_inlineAutoGain && !_engine.MicrophoneOn)
                _engine.StartMicrophone(_app.MicDevice);
            UpdateInlineVoiceFxState();
        }
        catch (Exception x)
        {
            _inlineAutoGain = false;
            ChkInlineAuto.IsChecked = false;
            MessageBox.Show(this, x.Message, "Voice FX automatic gain", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
    private void InlineMeterMode_Click(object sender, RoutedEventArgs e) => UpdateInlineVoiceFxState();
    private void VoiceFxClose_Click(object sender, RoutedEventArgs e)
    {
        _app.ShowVoiceFx = false;
        UpdatePanelMenuChecks();
        UpdateDockPanelVisibility();
        Storage.Save("app", _app);
    }

    private static string FormatGain(double gain, bool decibels)
    {
        // Percent mode rounds gain times 100, so 0.5 becomes "50%". Decibel mode uses
        // 20·log10(gain), so 0.5 becomes "-6 dB".
        if (!decibels) return $"{gain * 100:0}%";
        // Gains at or below 0.0001 are shown as minus infinity, which also avoids taking Log10 of
        // zero.
        return gain <= 0.0001 ? "−∞ dB" : $"{20 * Math.Log10(gain):0} dB";
    }

    private static double MeterScale(float peak)
    {
        // Peaks at or below 0.00003 (about -90 dBFS) are treated as silence rather than passed to
        // Log10.
        if (peak <= 0.00003f) return 0;
        var decibels = 20 * Math.Log10(peak);
        // Maps a -30 to 0 dB window onto 0–100. A peak of 0.1 is -20 dB, giving (−20+30)/30·100 ≈
        // 33.3. A peak of 1.0 gives 100, and anything at -30 dB or lower is clamped to 0.
        return Math.Clamp((decibels + 30) / 30 * 100, 0, 100);
    }
    private void InlineTalk_Down(object sender, MouseButtonEventArgs e)
    {
        try
        {
            // With the lock box ticked the talk button latches: each press toggles air and leaves
            // the microphone running. _inlineTalkHeld is not set, so releasing the button does
            // nothing.
            if (ChkInlineLock.IsChecked == true)
            {
                if (!_engine.MicrophoneOn)
                    _engine.StartMicrophone(_app.MicDevice);
                _engine.MicAir = !_engine.MicAir;
                ChkInlineAir.IsChecked = _engine.MicAir;
            }
            else
            {
                // In momentary mode, remember whether this press started the input, so that
                // release only stops a microphone this press turned on.
                if (!_engine.MicrophoneOn)
                {
                    _engine.StartMicrophone(_app.MicDevice);
                    _inlineTalkStartedInput = true;
                }
                _engine.MicAir = true;
                ChkInlineAir.IsChecked = true;
                _inlineTalkHeld = true;
            }
            UpdateInlineVoiceFxState();
        }
        catch (Exception x)
        {
            MessageBox.Show(this, x.Message, "Voice FX", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        // Marking the press handled keeps it from reaching parent elements, even if starting the
        // microphone failed.
        e.Handled = true;
    }

    private void InlineTalk_Up(object sender, MouseButtonEventArgs e)
    {
        EndInlineTalk();
        e.Handled = true;
    }

    /// <summary>
    /// Losing mouse capture ends a held talk too, so the mic does not stay on air when the button
    /// never receives the release.
    /// </summary>
    private void InlineTalk_LostCapture(object sender, MouseEventArgs e) => EndInlineTalk();

    private void EndInlineTalk()
    {
        // Only a momentary press sets _inlineTalkHeld, so latched presses and repeated release
        // events return here.
        if (!_inlineTalkHeld) return;
        _inlineTalkHeld = false;
        // If the lock box was ticked during the hold, air and input are left as they are and only
        // the hold bookkeeping is cleared.
        if (ChkInlineLock.IsChecked != true)
        {
            _engine.MicAir = false;
            ChkInlineAir.IsChecked = false;
            if (_inlineTalkStartedInput)
                _engine.StopMicrophone();
        }
        _inlineTalkStartedInput = false;
        UpdateInlineVoiceFxState();
    }

    private void UpdateInlineVoiceFxState()
    {
        // Guards against calls made before named elements are created during XAML loading.
        if (BtnInlineMic is null) return;
        var micOn = _engine.MicrophoneOn;
        // Automatic gain cannot stay enabled without a running input, so it is cleared whenever
        // the mic is found off.
        if (!micOn && _inlineAutoGain)
        {
            _inlineAutoGain = false;
            ChkInlineAuto.IsChecked = false;
        }
        BtnInlineMic.Content = micOn ? "● Mic On" : "○ Mic Off";
        BtnInlineMic.Background = micOn ? (Brush)FindResource("Green") : (Brush)FindResource("Panel2");
        // Three states: MIC OFF when there is no input, ON AIR when the input is running and
        // routed to air, otherwise MIC ON.
        TxtInlineMicStatus.Text = !micOn ? "MIC OFF" : _engine.MicAir ? "ON AIR" : "MIC ON";
        TxtInlineMicStatus.Foreground = micOn && _engine.MicAir ? (Brush)FindResource("Green") : (Brush)FindResource("Muted");
        // Check boxes are rewritten from engine state, so any path that changed MicAir or MicCue
        // is reflected here.
        ChkInlineAir.IsChecked = _engine.MicAir;
        ChkInlineCue.IsChecked = _engine.MicCue;
        TxtInlineMusicGain.Text = FormatGain(SldInlineMusic.Value, ChkInlineDecibels.IsChecked == true);
        TxtInlineMicGain.Text = FormatGain(SldInlineMic.Value, ChkInlineDecibels.IsChecked == true);
    }

    private void Device_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_init || CmbDevice.SelectedIndex < 0) return;
        // The combo's first entry is offset by one: index 0 is stored and passed to the engine as
        // -1, and index 3 as 2. A negative SelectedIndex (nothing selected) is ignored.
        _app.OutputDevice = CmbDevice.SelectedIndex - 1;
        _engine.StartOutput(CmbDevice.SelectedIndex - 1);
    }
    private void DeviceMute_Click(object sender, RoutedEventArgs e)
    {
        // Muting affects only the local device output. The status text states that the encoder and
        // recording keep running.
        _engine.DeviceMuted = !_engine.DeviceMuted;
        BtnDeviceMute.Content = _engine.DeviceMuted ? "🔇 Unmute" : "🔊 Mute";
        BtnDeviceMute.Background = _engine.DeviceMuted ? new SolidColorBrush(Color.FromRgb(83, 35, 42)) : (Brush)FindResource("Panel2");
        TxtStatus.Text = _engine.DeviceMuted ? "Local device muted; encoder and recording remain live." : "Local device audio restored.";
    }
    // Toolbar transport controls. Play, pause and cue act on whichever
    // deck is currently active; stop halts all four decks.
    private void ToolbarPlay_Click(object sender, RoutedEventArgs e)
    {
        // If the active deck has a loaded track it plays. Otherwise, including when there is no
        // active deck, the toolbar falls back to the start-playlist handler.
        var active = _engine.Active;
        if (active is { IsLoaded: true }) _engine.PlayDeck(active);
        else StartPlaylist_Click(sender, e);
    }
    /// <summary>
    /// The null-conditional call makes pause a no-op when no deck is active.
    /// </summary>
    private void ToolbarPause_Click(object sender, RoutedEventArgs e) => _engine.Active?.Pause();
    private void ToolbarStop_Click(object sender, RoutedEventArgs e)
    {
        _engine.DeckA.Stop(); _engine.DeckB.Stop(); _engine.DeckC.Stop(); _engine.DeckD.Stop();
        TxtStatus.Text = "Decks stopped.";
    }
    private void ToolbarCue_Click(object sender, RoutedEventArgs e)
    {
        var d = _engine.Active;
        // The track can only be non-null when the deck is, which is why d! below cannot fail.
        var t = d?.Track;
        if (t is null)
        {
            TxtStatus.Text = "Load a track before setting a cue point.";
            return;
        }
        // The deck's current playback position becomes the track's cue-in point, in seconds, and
        // UpdateMarkers persists it to the library.
        t.CueIn = d!.Position.TotalSeconds;
        _library.UpdateMarkers(t);
        TxtStatus.Text = "Cue point saved for " + t.Display + ".";
    }

    private void WorkspaceMenu_Click(object sender, RoutedEventArgs e)
    {
        // Menu items carry the workspace name in Tag; items without a string Tag are ignored.
        if (sender is MenuItem { Tag: string name }) SetWorkspace(name);
    }
    /// <summary>
    /// Toggles between the four-deck and player layouts. From any other workspace it goes to 4
    /// Decks.
    /// </summary>
    private void Dual_Click(object sender, RoutedEventArgs e) =>
        SetWorkspace(_workspace == "4 Decks" ? "Primal Players" : "4 Decks");
    private void DJMode_Click(object sender, RoutedEventArgs e) => SetWorkspace("DJ Mode");
    // Theme switcher. Choosing a theme rewrites the resource palette,
    // persists the choice and updates the View menu radio marks.
    private void Theme_Changed(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: string name }) return;
        // The name is normalized before use, so the exact-string comparisons in UpdateThemeChecks
        // match what was saved.
        _app.Theme = ThemeManager.Normalize(name);
        ThemeManager.Apply(_app.Theme);
        UpdateThemeChecks();
        Storage.Save("app", _app);
        TxtStatus.Text = "Theme changed to " + _app.Theme + ".";
    }
    private void UpdateThemeChecks()
    {
        // Exactly one of the six marks is checked when the theme is one of these names. A name
        // outside the list leaves all of them unchecked.
        MenuThemePrimalSignal.IsChecked = _app.Theme == "Primal Signal";
        MenuThemeAuroraWave.IsChecked = _app.Theme == "Aurora Wave";
        MenuThemeNeonCircuit.IsChecked = _app.Theme == "Neon Circuit";
        MenuThemeLiveEmber.IsChecked = _app.Theme == "Live Ember";
        MenuThemePearlStudio.IsChecked = _app.Theme == "Pearl Studio";
        MenuThemePrimalRetro.IsChecked = _app.Theme == "Primal Retro";
    }
    private void SetWorkspace(string name)
    {
        // Save whatever weights the user has dialled in on the *current*
        // layout's splitters before switching to a new layout. The Grid
        // columns/rows on DeckWorkspace and MainGrid are reused across
        // layouts, so a value tuned in Primal Players would otherwise
        // tag along into Big Library / Waveforms / 4 Decks / etc. and
        // leave the new layout looking squashed.
        if (_workspace != "Big Library" && BottomWorkspace.ActualWidth > 0) CapturePanelWeights();
        // The Big Library layout has no queue/cart panels, so switching to
        // it must also reveal the full library.
        if (name == "Big Library") _app.ShowLibrary = true;
        // _workspace is set even for action names such as Effects, Mic/Aux and Samplers. For
        // those, every layout flag below is false, so the standard two-deck view with the
        // automation bar is shown.
        _workspace = name;
        var big = name == "Big Library";
        var four = name == "4 Decks";
        var players = name == "Primal Players";
        var dj = name == "DJ Mode";
        // Only these six layout names are persisted. Action workspaces leave the saved layout at
        // the last real one.
        if (name is "Primal Players" or "DJ Mode" or "Waveforms" or "4 Decks" or "Big Library" or "Mixer") _app.Workspace = name;
        // Both Big Library and 4 Decks hide the two-deck grid. FourDeckWorkspace is shown only for
        // 4 Decks.
        DeckWorkspace.Visibility = big || four ? Visibility.Collapsed : Visibility.Visible;
        FourDeckWorkspace.Visibility = four ? Visibility.Visible : Visibility.Collapsed;
        DeckUiA.SetPrimalPlayerStyle(players);
        DeckUiB.SetPrimalPlayerStyle(players);
        TwoDeckMixerPanel.Visibility = players ? Visibility.Collapsed : Visibility.Visible;
        StandardMixerControls.Visibility = dj ? Visibility.Collapsed : Visibility.Visible;
        DjMixerControls.Visibility = dj ? Visibility.Visible : Visibility.Collapsed;
        TxtMixerHeader.Text = dj ? "DJ MIXER" : "MIXER";
        AutomationBar.Visibility = big || players || dj ? Visibility.Collapsed : Visibility.Visible;
        // Visibility must be applied before the menu checks are synced, and both must happen
        // before any focus call below.
        UpdateDockPanelVisibility();
        UpdatePanelMenuChecks();
        // Workspaces open the matching panel rather than just moving
        // focus to it.
        if (name == "Effects") { Processing_Click(this, new RoutedEventArgs()); return; }
        // Like Effects, this opens the matching panel through its click handler and returns,
        // skipping the focus steps.
        if (name == "Mic/Aux") { VoiceFx_Click(this, new RoutedEventArgs()); return; }
        if (name == "Samplers")
        {
            // Make sure the cart wall is actually visible in case it
            // was toggled off in View | Panels — otherwise focusing a
            // hidden button silently no-ops.
            if (!_app.ShowCartWall)
            {
                _app.ShowCartWall = true;
                UpdatePanelMenuChecks();
                UpdateDockPanelVisibility();
                Storage.Save("app", _app);
            }
            // Focus moves to the first cart button once the cart panel is known to be visible.
            Cart0.Focus();
            return;
        }
        // Big Library moves focus to the search box and Mixer to the crossfader. Other names only
        // change the layout.
        if (name == "Big Library") { SearchBox.Focus(); return; }
        if (name == "Mixer") { SldCrossfader.Focus(); return; }
    }

    // Capture the mouse-down anchor on whichever dockable panel header
    // was pressed.
    private void PanelHeader_Down(object sender, MouseButtonEventArgs e)
        => _panelDragStart = e.GetPosition(this);

    // ---- Dockable / resizable panel shell ----

    // Apply the current _app.ShowX flags to the real panels; Big Library
    // always shows the library and hides the side panels.
    private void UpdateDockPanelVisibility()
    {
        // Big Library overrides the queue, history, cart and encoder flags to hidden and forces
        // the library on, without changing the stored flags.
        var big = _workspace == "Big Library";
        var four = _workspace == "4 Decks";
        PlaylistPanel.Visibility = !big && _app.ShowQueue ? Visibility.Visible : Visibility.Collapsed;
        LibraryPanel.Visibility  = big || _app.ShowLibrary ? Visibility.Visible : Visibility.Collapsed;
        HistoryPanel.Visibility  = !big && _app.ShowHistory ? Visibility.Visible : Visibility.Collapsed;
        CartPanel.Visibility     = !big && _app.ShowCartWall ? Visibility.Visible : Visibility.Collapsed;
        EncoderPanel.Visibility  = !big && _app.ShowEncoder ? Visibility.Visible : Visibility.Collapsed;
        DeckUiA.Visibility       = _app.ShowDeckA ? Visibility.Visible : Visibility.Collapsed;
        DeckUiB.Visibility       = _app.ShowDeckB ? Visibility.Visible : Visibility.Collapsed;
        // The inline voice panel is hidden in Big Library, 4 Decks and DJ Mode regardless of
        // ShowVoiceFx.
        VoiceFxInline.Visibility = !big && !four && _workspace != "DJ Mode" && _app.ShowVoiceFx
            ? Visibility.Visible : Visibility.Collapsed;
        TxtPlaylistTitle.Text = _workspace == "Primal Players" ? "QUEUE" : "PLAYLIST";
        // Widths and order are applied after visibility, because they depend on which panels are
        // currently shown.
        ApplyStudioPanelWidths();
        ApplyFourDeckPanelOrder();
        ApplyPanelOrder(big);
    }

    private void UpdatePanelMenuChecks()
    {
        // While this flag is set, PanelVisibility_Changed ignores the IsChecked changes below. The
        // finally block clears it even if a setter throws.
        _updatingPanelMenu = true;
        try
        {
            MenuPanelQueue.IsChecked = _app.ShowQueue;
            MenuPanelLibrary.IsChecked = _app.ShowLibrary;
            MenuPanelHistory.IsChecked = _app.ShowHistory;
            MenuPanelCartWall.IsChecked = _app.ShowCartWall;
            MenuPanelEncoder.IsChecked = _app.ShowEncoder;
            MenuPanelVoiceFx.IsChecked = _app.ShowVoiceFx;
            MenuPanelDeckA.IsChecked = _app.ShowDeckA;
            MenuPanelDeckB.IsChecked = _app.ShowDeckB;
            MenuPanelDeckC.IsChecked = _app.ShowDeckC;
            MenuPanelDeckD.IsChecked = _app.ShowDeckD;
        }
        finally
        {
            _updatingPanelMenu = false;
        }
    }

    private void PanelVisibility_Changed(object sender, RoutedEventArgs e)
    {
        // Ignores changes raised during startup or by UpdatePanelMenuChecks, and any sender that
        // is not a menu item with a string key.
        if (_init || _updatingPanelMenu || sender is not MenuItem item || item.Tag is not string key) return;
        var shown = item.IsChecked;
        // An unknown key changes no flag but still falls through to the save and the status
        // message.
        switch (key)
        {
            case "Queue": _app.ShowQueue = shown; break;
            case "Library": _app.ShowLibrary = shown; break;
            case "History": _app.ShowHistory = shown; break;
            case "Cart wall": _app.ShowCartWall = shown; break;
            case "Encoder": _app.ShowEncoder = shown; break;
            case "Voice FX": _app.ShowVoiceFx = shown; break;
            case "Deck A": _app.ShowDeckA = shown; break;
            case "Deck B": _app.ShowDeckB = shown; break;
            case "Deck C": _app.ShowDeckC = shown; break;
            case "Deck D": _app.ShowDeckD = shown; break;
        }
        // The Library is the centrepiece of Big Library mode; hiding it
        // there would strand the user with nothing to look at, so bounce
        // back to Primal Players and let the normal workspace apply
        // visibility for us.
        if (key == "Library" && !shown && _workspace == "Big Library")
        {
            SetWorkspace("Primal Players");
        }
        else
        {
            UpdateDockPanelVisibility();
        }
        Storage.Save("app", _app);
        TxtStatus.Text = shown ? $"{key} panel added to the studio." : $"{key} panel removed from the studio.";
    }

    private void RegisterStudioPanelHeader(FrameworkElement header, string key)
    {
        // The key stored in Tag is what the drag handlers read to identify both the dragged panel
        // and the drop target.
        header.Tag = key;
        // Preview events are used so the header sees the press and movement before any child
        // control inside it handles them.
        header.PreviewMouseLeftButtonDown += StudioPanelHeader_Down;
        header.PreviewMouseMove += StudioPanelHeader_Move;
        header.DragOver += StudioPanelHeader_DragOver;
        header.Drop += StudioPanelHeader_Drop;
        header.AllowDrop = true;
    }

    private void RegisterFourDeckHeader(FrameworkElement header, string key)
    {
        header.Tag = key;
        header.PreviewMouseLeftButtonDown += FourDeckHeader_Down;
        header.PreviewMouseMove += FourDeckHeader_Move;
        header.DragOver += FourDeckHeader_DragOver;
        header.Drop += FourDeckHeader_Drop;
        header.AllowDrop = true;
    }

    /// <summary>
    /// Shares _studioPanelDragStart with the studio panel headers, so it records the anchor for
    /// whichever header was pressed last.
    /// </summary>
    private void FourDeckHeader_Down(object sender, MouseButtonEventArgs e)
        => _studioPanelDragStart = e.GetPosition(this);

    private void FourDeckHeader_Move(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed
            || sender is not FrameworkElement { Tag: string key }) return;
        var pos = e.GetPosition(this);
        // No drag begins until the pointer moves at least the system drag distance on one axis, so
        // ordinary clicks on the header still work.
        if (Math.Abs(pos.X - _studioPanelDragStart.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(pos.Y - _studioPanelDragStart.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        // Only the Deck A/B/C/D columns of the four-deck layout can swap.
        DragDrop.DoDragDrop((DependencyObject)sender,
            new DataObject("PrimalFourDeckPanel", key), DragDropEffects.Move);
    }

    private void FourDeckHeader_DragOver(object sender, DragEventArgs e)
    {
        // A move is allowed only onto a different four-deck header. Dropping onto the same header
        // shows no drop effect.
        e.Effects = sender is FrameworkElement { Tag: string target }
            && e.Data.GetData("PrimalFourDeckPanel") is string source
            && source != target
                ? DragDropEffects.Move
                : DragDropEffects.None;
        e.Handled = true;
    }

    private void FourDeckHeader_Drop(object sender, DragEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string target }
            || e.Data.GetData("PrimalFourDeckPanel") is not string source
            || source == target) return;
        var sourceElement = GetFourDeckPanel(source);
        var targetElement = GetFourDeckPanel(target);
        if (sourceElement is null || targetElement is null) return;

        // Both keys must be in the saved order list as well as map to a panel; otherwise the drop
        // does nothing.
        var sourceIndex = _app.FourDeckPanelOrder.IndexOf(source);
        var targetIndex = _app.FourDeckPanelOrder.IndexOf(target);
        if (sourceIndex < 0 || targetIndex < 0) return;

        (_app.FourDeckPanelOrder[sourceIndex], _app.FourDeckPanelOrder[targetIndex]) =
            (_app.FourDeckPanelOrder[targetIndex], _app.FourDeckPanelOrder[sourceIndex]);
        // The new order is applied to the layout first, then persisted.
        ApplyFourDeckPanelOrder();
        SaveFourDeckPanelOrder();
        // The "4 Deck " prefix is shortened, so "4 Deck A" reads as "Deck A" in the status text.
        TxtStatus.Text = $"Moved {source.Replace("4 Deck ", "Deck ")} to the {target.Replace("4 Deck ", "Deck ")} position. Layout saved.";
        e.Handled = true;
    }

    /// <summary>
    /// Keys for decks A and B map to their four-deck copies (DeckUiA4, DeckUiB4), while C and D map
    /// to the only C and D deck controls. Any other key gives null.
    /// </summary>
    private UIElement? GetFourDeckPanel(string key) => key switch
    {
        "4 Deck A" => DeckUiA4,
        "4 Deck B" => DeckUiB4,
        "4 Deck C" => DeckUiC,
        "4 Deck D" => DeckUiD,
        _ => null
    };

    /// <summary>
    /// Records the anchor point that the studio panel move handler compares against the drag
    /// threshold.
    /// </summary>
    private void StudioPanelHeader_Down(object sender, MouseButtonEventArgs e)
        => _studioPanelDragStart = e.GetPosition(this);
}
