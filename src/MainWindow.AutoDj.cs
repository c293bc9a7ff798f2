/*
 * Runs the main window's periodic tick and the playout automation around it. Each tick checks the
 * licence once a minute, advances the audio engine, runs due schedule events, refreshes the decks,
 * meters and clock, watches for broadcast silence and tops up the auto queue. GetNextTrack,
 * MaintainAutoQueue and ChooseAutoDjTrack share the playlist, the current track, _lastIndex and
 * the newest-first play history to decide what plays next. The mode handlers keep the checkboxes,
 * menu items, combo box, engine flags and saved settings in step, using _updatingAutomationMode to
 * stop them from triggering each other.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using BroadcasterPro.Audio;
using BroadcasterPro.Models;
using BroadcasterPro.Services;
using BroadcasterPro.Streaming;

namespace BroadcasterPro;

public partial class MainWindow : Window
{
    private void Tick(object? sender, EventArgs e)
    {
        // The licence is checked at most once a minute. The next check time is moved forward
        // before the dialog can block, so later ticks skip this block.
        if (DateTime.UtcNow >= _nextLicenseCheckUtc)
        {
            _nextLicenseCheckUtc = DateTime.UtcNow.AddMinutes(1);
            _licenseStatus = LicensingService.GetStatus();
            UpdateLicenseTitle();
            if (_licenseStatus.IsExpired)
            {
                // The timer is stopped first so no further ticks run while the modal licence
                // dialog is open. Decks A and B and the encoder are stopped so nothing goes on air
                // during that time.
                _timer.Stop();
                _engine.DeckA.Stop();
                _engine.DeckB.Stop();
                _encoder.Stop(false);
                var dlg = new LicenseWindow(_licenseStatus) { Owner = this };
                if (!(dlg.ShowDialog() ?? false))
                {
                    System.Windows.Application.Current.Shutdown();
                    return;
                }
                _licenseStatus = LicensingService.GetStatus();
                // The status is read again after the dialog. The app shuts down if the dialog was
                // cancelled or if the station is still unlicensed; otherwise the timer resumes.
                if (!_licenseStatus.IsLicensed) { System.Windows.Application.Current.Shutdown(); return; }
                UpdateLicenseTitle();
                _timer.Start();
            }
        }

        _engine.Tick();
        ProcessSchedules();
        // The "4 Decks" workspace uses its own four deck views. Every other workspace refreshes
        // only the two standard decks.
        if (_workspace == "4 Decks")
        {
            DeckUiA4.Refresh();
            DeckUiB4.Refresh();
            DeckUiC.Refresh();
            DeckUiD.Refresh();
        }
        else
        {
            DeckUiA.Refresh();
            DeckUiB.Refresh();
        }

        TxtClock.Text = DateTime.Now.ToString("HH:mm:ss");

        var (mainL, mainR) = _engine.TakeMicPeaks();
        var inlinePeak = Math.Max(mainL, mainR);
        InlineMicMeterL.Value = MeterScale(mainL);
        // With stereo unchecked, the right meter shows the louder of both channels, so both meters
        // behave as one mono level.
        InlineMicMeterR.Value = MeterScale(ChkInlineStereo.IsChecked == true ? mainR : inlinePeak);
        // Auto gain moves the mic volume toward the level that would put the peak at 0.25. Peaks
        // at or below 0.003 are treated as silence so the gain does not climb on an idle mic.
        if (_inlineAutoGain && _engine.MicrophoneOn && inlinePeak > 0.003f)
        {
            var current = _engine.MicVolume;
            var target = Math.Clamp(current * 0.25f / inlinePeak, 0.15f, 2.0f);
            // The volume moves 4% of the way toward the target each tick. Example: volume 1.0 with
            // peak 0.5 gives target 0.5, so the next volume is 1.0 + (0.5 − 1.0) × 0.04 = 0.98.
            // The target is clamped to 0.15–2.0.
            var next = current + ((target - current) * 0.04f);
            _engine.MicVolume = next;
            // The slider is written only when it differs by more than 0.003, which avoids constant
            // tiny updates.
            if (Math.Abs(SldInlineMic.Value - next) > .003)
                SldInlineMic.Value = next;
        }
        UpdateInlineVoiceFxState();

        var (pl, pr) = _engine.TakePeaks();
        TxtPeak.Text = $"Peak: {Math.Max(pl, pr):0.00}";
        MonitorBroadcastSilence(Math.Max(pl, pr));

        // Auto-queue maintenance and encoder sampling run on every tenth tick only.
        if (++_tick % 10 == 0)
        {
            if (ChkAutoQueue.IsChecked == true) MaintainAutoQueue();
            _encoder.Sample();
        }

        UpdateEncoderBar();
    }
    private void MonitorBroadcastSilence(float peak)
    {
        // Observe gets the peak, the recovery settings, whether the encoder is connected and the
        // master volume. Recovery runs only when it returns true; its timing and cooldown rules
        // live there.
        if (!_silenceMonitor.Observe(
            peak,
            _app.SilenceRecoveryEnabled,
            _encoder.State == EncoderState.Connected,
            _engine.MasterVolume,
            DateTime.UtcNow,
            _app.SilenceRecoveryThresholdDb,
            _app.SilenceRecoverySeconds,
            _app.SilenceRecoveryCooldownSeconds))
        {
            return;
        }

        // Recovery prefers the queued next track. If none exists, a copy of an Auto DJ pick is
        // appended so the playlist shows what went on air. The track starts without a crossfade.
        var recovery = GetNextTrack();
        if (recovery == null && _libraryItems.Count > 0)
        {
            recovery = ChooseAutoDjTrack()?.Clone();
            if (recovery != null) _playlist.Add(recovery);
        }
        if (recovery != null && _engine.PlayTrack(recovery, false))
            TxtStatus.Text = "Silence recovery started: " + recovery.Display;
        else
            TxtStatus.Text = "Broadcast silence detected; no queued or library track is available for recovery.";
    }
    private void UpdateEncoderBar()
    {
        switch (_encoder.State)
        {
            case EncoderState.Connected:
                EncLed.Fill = ResourceBrush("Red");
                BtnEncoderToggle.Background = new SolidColorBrush(Color.FromRgb(0x53, 0x23, 0x2A));
                // A negative listener count means it is unknown and is shown as a dash.
                TxtViewers.Text = _encoder.Listeners >= 0 ? $"Viewers: {_encoder.Listeners}" : "Viewers: —";
                TxtEncoder.Text = $"LIVE · {_encSettings.Bitrate} kbps";
                break;
            case EncoderState.Connecting:
            case EncoderState.Reconnecting:
                EncLed.Fill = ResourceBrush("Amber");
                BtnEncoderToggle.Background = new SolidColorBrush(Color.FromRgb(0x52, 0x41, 0x1F));
                TxtViewers.Text = "Viewers: —";
                TxtEncoder.Text = _encoder.State == EncoderState.Connecting ? "Connecting…" : "Reconnecting…";
                break;
            case EncoderState.Failed:
                EncLed.Fill = ResourceBrush("Red");
                BtnEncoderToggle.Background = new SolidColorBrush(Color.FromRgb(0x53, 0x23, 0x2A));
                TxtViewers.Text = "Viewers: —";
                TxtEncoder.Text = "Encoder error";
                break;
            default:
                EncLed.Fill = ResourceBrush("Muted");
                BtnEncoderToggle.Background = ResourceBrush("Panel2");
                TxtViewers.Text = "Viewers: —";
                TxtEncoder.Text = "Encoder off";
                break;
        }
        // The encoder panel and the DJ panel mirror the main status bar. The DJ panel's controls
        // are checked for null first, because they may not exist.
        TxtEncoderPanelState.Text = TxtEncoder.Text;
        TxtEncoderPanelListeners.Text = TxtViewers.Text;
        EncoderPanelLed.Fill = EncLed.Fill;
        if (TxtDjEncoderStatus != null)
        {
            TxtDjEncoderStatus.Text = TxtEncoder.Text;
            DjEncoderLed.Fill = EncLed.Fill;
        }
    }
    private void UpdateInfo()
    {
        var total = TimeSpan.FromSeconds(_playlist.Sum(t => t.DurationSeconds));
        TxtPlaylistInfo.Text = $"{_playlist.Count} tracks · {Track.Fmt(total)}";
        TxtLibraryInfo.Text = $"{_libraryItems.Count} tracks";
    }
    private Track? GetNextTrack()
    {
        // If the current track is no longer in the playlist, for example because it was removed,
        // the search continues from the last played index instead. With no history at all, ni
        // starts at 0.
        int idx = _current != null ? _playlist.IndexOf(_current) : -1;
        if (idx < 0) idx = _lastIndex;
        int ni = idx >= 0 ? idx + 1 : 0;
        while (ni < _playlist.Count && !File.Exists(_playlist[ni].Path)) ni++;   // a moved or deleted file would stop playout
        // Inside a scheduled block, only the next track with the same block id follows directly.
        // Once the block ends and auto-advance is off, nothing is returned, so playout stops
        // instead of running into the regular playlist.
        if (!string.IsNullOrWhiteSpace(_current?.ScheduledBlockId))
        {
            if (ni < _playlist.Count && _playlist[ni].ScheduledBlockId == _current.ScheduledBlockId)
                return _playlist[ni];
            if (!_engine.AutoAdvance) return null;
        }
        // The queue is topped up before the index is read, so newly appended tracks can serve as
        // the next track.
        if (ChkAutoQueue.IsChecked == true) MaintainAutoQueue();
        if (ni >= 0 && ni < _playlist.Count) return _playlist[ni];
        // With repeat on, playback wraps to the first playlist entry whose file still exists.
        if (MenuRepeat.IsChecked && _playlist.FirstOrDefault(t => File.Exists(t.Path)) is { } first) return first;
        // As a last resort, Auto DJ appends a copy of a random library track. Copies keep the
        // library's own Track objects separate from playlist entries.
        if (ChkAutoDj.IsChecked == true)
        {
            var random = ChooseAutoDjTrack();
            if (random != null)
            {
                var copy = random.Clone();
                _playlist.Add(copy);
                return copy;
            }
        }
        return null;
    }
    private void MaintainAutoQueue()
    {
        if (ChkAutoQueue.IsChecked != true) return;
        var current = _current != null ? _playlist.IndexOf(_current) : -1;
        if (current < 0) current = _lastIndex;
        // The position is clamped to between -1 and the last index, so "upcoming" never goes
        // negative.
        current = Math.Clamp(current, -1, Math.Max(-1, _playlist.Count - 1));
        int upcoming = Math.Max(0, _playlist.Count - (current + 1));
        // Tracks are added until the number of upcoming tracks reaches the target, which is
        // clamped to 1–20. Example: 5 entries with the current track at index 2 leaves 2 upcoming,
        // so a target of 5 adds 3. The loop ends early only when ChooseAutoDjTrack returns null,
        // which happens when the library is empty.
        for (int i = upcoming; i < Math.Clamp(_app.AutoQueueTarget, 1, 20); i++)
        {
            var track = ChooseAutoDjTrack();
            if (track == null) break;
            _playlist.Add(track.Clone());
        }
    }
    private Track? ChooseAutoDjTrack()
    {
        if (_libraryItems.Count == 0) return null;
        // Paths are compared case-insensitively, as Windows file paths are. The first choice is
        // any library track that is neither queued nor playing.
        var queuedPaths = _playlist.Select(t => t.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (_current != null) queuedPaths.Add(_current.Path);
        var availability = _libraryItems.Where(t => !queuedPaths.Contains(t.Path)).ToList();
        // If every library track is already queued, the fallback avoids the last N history entries
        // (N clamped to 0–30) and tracks still waiting after the current one.
        if (availability.Count == 0)
        {
            var recentPaths = _history.Take(Math.Clamp(_app.AutoDjRecentTrackAvoidance, 0, 30))
                .Select(h => h.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var current = _current != null ? _playlist.IndexOf(_current) : -1;
            if (current < 0) current = _lastIndex;
            recentPaths.UnionWith(_playlist.Skip(current + 1).Select(t => t.Path));   // nor a track still waiting in the queue
            availability = _libraryItems.Where(t => !string.Equals(t.Path, _current?.Path, StringComparison.OrdinalIgnoreCase) && !recentPaths.Contains(t.Path)).ToList();
        }
        // Each fallback is used only when the stricter set is empty. The last one is the whole
        // library, so availability is never empty here, because the library was checked to be
        // non-empty.
        if (availability.Count == 0) availability = _libraryItems.Where(t => !string.Equals(t.Path, _current?.Path, StringComparison.OrdinalIgnoreCase)).ToList();
        if (availability.Count == 0) availability = _libraryItems.ToList();
        if (_app.AutoDjArtistSeparation)
        {
            int recent = Math.Clamp(_app.AutoDjArtistSeparationTracks, 0, 12);
            // Recent artists come from the last N playlist entries plus the first N history
            // entries, which are the newest because history is inserted at index 0. N is clamped
            // to 0–12. Tracks with no artist always pass this filter.
            var recentArtists = _playlist.TakeLast(recent).Select(t => t.Artist)
                .Concat(_history.Take(recent).Select(h => h.Artist))
                .Where(a => !string.IsNullOrWhiteSpace(a))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var separated = availability.Where(t => string.IsNullOrWhiteSpace(t.Artist) || !recentArtists.Contains(t.Artist)).ToList();
            if (separated.Count > 0) availability = separated;
        }
        if (_app.AutoDjRotateGenres)
        {
            // The previous genre is the last genre in the playlist, or failing that the genre of
            // the newest history entry. Rotation keeps only tracks that have a different,
            // non-empty genre.
            var previousGenre = _playlist.LastOrDefault(t => !string.IsNullOrWhiteSpace(t.Genre))?.Genre
                ?? _history.FirstOrDefault(h => !string.IsNullOrWhiteSpace(h.Genre))?.Genre;
            if (!string.IsNullOrWhiteSpace(previousGenre))
            {
                var rotated = availability.Where(t => !string.IsNullOrWhiteSpace(t.Genre)
                    && !string.Equals(t.Genre, previousGenre, StringComparison.OrdinalIgnoreCase)).ToList();
                if (rotated.Count > 0) availability = rotated;
            }
        }
        // Each filter applies only when it leaves at least one track, so the uniform random pick
        // always has candidates. The returned object is the library instance, so callers clone it
        // before queueing.
        return availability[_random.Next(availability.Count)];
    }
    private void StartAutoDj()
    {
        if (ChkAutoQueue.IsChecked == true) MaintainAutoQueue();
        var deck = _engine.Active;
        // A loaded deck that is paused or stopped before its end is resumed rather than replaced.
        if (deck != null && deck.IsLoaded && !deck.IsPlaying && deck.Position < deck.Duration)   // paused or stopped, not ended
        {
            _engine.PlayDeck(deck);
            TxtStatus.Text = "Auto DJ resumed the loaded deck.";
            return;
        }
        // If any of the four decks is already playing, Auto DJ leaves playout alone.
        if (_engine.DeckA.IsPlaying || _engine.DeckB.IsPlaying || _engine.DeckC.IsPlaying || _engine.DeckD.IsPlaying) return;
        // The operator's selected playlist track takes precedence over the computed next track.
        var first = PlaylistList.SelectedItem as Track ?? GetNextTrack();
        if (first == null)
        {
            first = ChooseAutoDjTrack()?.Clone();
            if (first != null) _playlist.Add(first);
        }
        if (first != null) _engine.PlayTrack(first, false);
        else TxtStatus.Text = "Auto DJ needs audio in the library or playlist.";
    }
    private void OnNowPlaying(Track t)
    {
        // Reference comparison means a repeated notification for the same track does not mark it
        // played or add a second history entry.
        bool isNew = _current != t;
        if (_current != null && _current != t) _current.Status = "Played";
        _current = t; t.Status = "▶ Deck " + _engine.Active?.Name;
        int idx = _playlist.IndexOf(t);
        // _lastIndex lets GetNextTrack and the queue logic continue from here even after this
        // entry is later removed from the playlist.
        if (idx >= 0) { _lastIndex = idx; PlaylistList.ScrollIntoView(t); }
        _engine.PublishMetadata(t, FormatStreamMetadata(t));
        if (isNew)
        {
            // History is kept newest first, capped at 200 entries, and saved each time a new track
            // starts.
            _history.Insert(0, new PlayHistoryEntry
            {
                Artist = t.Artist,
                Title = t.Title,
                Genre = t.Genre,
                Path = t.Path,
                PlayedAt = DateTime.Now
            });
            while (_history.Count > 200) _history.RemoveAt(_history.Count - 1);
            Storage.Save("history", _history.ToList());
        }
        TxtStatus.Text = "Now playing: " + t.Display;
    }
    private void StartPlaylist_Click(object sender, RoutedEventArgs e)
    {
        if (ChkAutoQueue.IsChecked == true) MaintainAutoQueue();
        var t = PlaylistList.SelectedItem as Track ?? _playlist.FirstOrDefault();
        if (t == null && ChkAutoDj.IsChecked == true)
        {
            t = ChooseAutoDjTrack()?.Clone();
            if (t != null) _playlist.Add(t);
        }
        if (t != null) _engine.PlayTrack(t, true);
        else TxtStatus.Text = "The playlist is empty.";
    }
    private void Next_Click(object sender, RoutedEventArgs e)
    {
        var t = GetNextTrack();
        if (t != null) _engine.PlayTrack(t, true);
        else TxtStatus.Text = "End of playlist.";
    }
    private void Auto_Changed(object sender, RoutedEventArgs e)
    {
        // Handlers do nothing while _init is set, so loading the saved settings into controls does
        // not write them back.
        if (_init) return;
        _app.AutoAdvance = ChkAuto.IsChecked == true;
        MenuAutoAdvance.IsChecked = _app.AutoAdvance;
        // The engine auto-advances when either auto-advance or Auto DJ is enabled.
        _engine.AutoAdvance = _app.AutoAdvance || ChkAutoDj.IsChecked == true;
        Storage.Save("app", _app);
    }

    private void AutoDj_Changed(object sender, RoutedEventArgs e)
    {
        if (_init || _updatingAutomationMode) return;
        _app.AutoDjEnabled = ChkAutoDj.IsChecked == true;
        MenuAutoDj.IsChecked = _app.AutoDjEnabled;
        _engine.AutoAdvance = ChkAuto.IsChecked == true || _app.AutoDjEnabled;
        if (_app.AutoDjEnabled) StartAutoDj();
        SyncAutomationModeFromFlags();
        Storage.Save("app", _app);
    }

    private void AutoQueue_Changed(object sender, RoutedEventArgs e)
    {
        if (_init || _updatingAutomationMode) return;
        _app.AutoQueueEnabled = ChkAutoQueue.IsChecked == true;
        MenuAutoQueue.IsChecked = _app.AutoQueueEnabled;
        if (_app.AutoQueueEnabled) MaintainAutoQueue();
        if (_app.AutoDjEnabled) StartAutoDj();
        SyncAutomationModeFromFlags();
        Storage.Save("app", _app);
    }

    private void AutomationMode_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_init || _updatingAutomationMode) return;
        if (CmbAutomationMode.SelectedItem is not ComboBoxItem item || item.Tag is not string mode) return;
        // The guard makes the checkbox handlers return early while the checkboxes are set here. It
        // is cleared before queueing and starting, which read the checkboxes.
        _updatingAutomationMode = true;
        _app.AutomationMode = mode;
        _app.AutoDjEnabled = mode == "Auto DJ";
        // Auto DJ mode turns on auto-queue as well. Auto Queue mode only fills the queue, and
        // Manual turns both off.
        _app.AutoQueueEnabled = mode is "Auto Queue" or "Auto DJ";
        ChkAutoDj.IsChecked = _app.AutoDjEnabled;
        ChkAutoQueue.IsChecked = _app.AutoQueueEnabled;
        MenuAutoDj.IsChecked = _app.AutoDjEnabled;
        MenuAutoQueue.IsChecked = _app.AutoQueueEnabled;
        _engine.AutoAdvance = _app.AutoAdvance || _app.AutoDjEnabled;
        _updatingAutomationMode = false;
        if (_app.AutoQueueEnabled) MaintainAutoQueue();
        if (_app.AutoDjEnabled) StartAutoDj();
        TxtStatus.Text = mode switch
        {
            "Auto DJ" => "Auto DJ is active.",
            "Auto Queue" => "Auto Queue is active; playout remains under operator control.",
            _ => "Manual mode is active. Select and start tracks yourself.",
        };
        Storage.Save("app", _app);
    }

    private void SyncAutomationModeFromFlags()
    {
        // The mode is derived from the flags, with Auto DJ taking precedence. Indices 0–2 must
        // match the combo box's item order. The guard keeps AutomationMode_Changed from running
        // when the index changes.
        _app.AutomationMode = _app.AutoDjEnabled ? "Auto DJ"
            : _app.AutoQueueEnabled ? "Auto Queue" : "Manual";
        _updatingAutomationMode = true;
        CmbAutomationMode.SelectedIndex = _app.AutomationMode switch
        {
            "Auto DJ" => 2,
            "Auto Queue" => 1,
            _ => 0
        };
        _updatingAutomationMode = false;
    }

    /// <summary>
    /// The menu items only mirror their state into the matching checkboxes.
    /// </summary>
    private void MenuAutoAdvance_Changed(object sender, RoutedEventArgs e)
    { if (!_init) ChkAuto.IsChecked = MenuAutoAdvance.IsChecked; }
    private void MenuAutoDj_Changed(object sender, RoutedEventArgs e)
    { if (!_init) ChkAutoDj.IsChecked = MenuAutoDj.IsChecked; }
    private void MenuAutoQueue_Changed(object sender, RoutedEventArgs e)
    { if (!_init) ChkAutoQueue.IsChecked = MenuAutoQueue.IsChecked; }
    private void MenuRepeat_Changed(object sender, RoutedEventArgs e)
    {
        if (_init) return;
        _app.RepeatPlaylist = MenuRepeat.IsChecked;
        Storage.Save("app", _app);
    }
    private void AdminSettings_Click(object sender, RoutedEventArgs e)
    {
        var tab = (sender as FrameworkElement)?.Tag as string ?? "Station";
        var dlg = new AdminSettingsWindow(_app, _encSettings, _engine, tab) { Owner = this };
        if (!(dlg.ShowDialog() ?? false)) return;
        // The dialog edits _app and _encSettings directly, so after OK every control and engine
        // setting is reloaded from them. Metadata is published again in case the template changed.
        TxtStatus.Text = Storage.DatabaseStatus;
        SldXfade.Value = _app.CrossfadeSeconds;
        SldMaster.Value = _app.MasterVolume;
        ChkAuto.IsChecked = _app.AutoAdvance;
        ChkAutoDj.IsChecked = _app.AutoDjEnabled;
        ChkAutoQueue.IsChecked = _app.AutoQueueEnabled;
        SyncAutomationModeFromFlags();
        MenuAutoAdvance.IsChecked = _app.AutoAdvance;
        MenuAutoDj.IsChecked = _app.AutoDjEnabled;
        MenuAutoQueue.IsChecked = _app.AutoQueueEnabled;
        MenuRepeat.IsChecked = _app.RepeatPlaylist;
        _engine.CrossfadeSeconds = _app.CrossfadeSeconds;
        _engine.AutoAdvance = _app.AutoAdvance || _app.AutoDjEnabled;
        _engine.MasterVolume = (float)_app.MasterVolume;
        var nowPlaying = _engine.Active?.Track;
        if (nowPlaying != null) _engine.PublishMetadata(nowPlaying, FormatStreamMetadata(nowPlaying));
        // Combo box index 0 sits before the first device, so the index is OutputDevice + 1.
        // Example: device 2 selects index 3. The index is clamped to the available items.
        if (CmbDevice.SelectedIndex != _app.OutputDevice + 1)
            CmbDevice.SelectedIndex = Math.Clamp(_app.OutputDevice + 1, 0, CmbDevice.Items.Count - 1);
        // Only known workspace names are applied.
        if (_app.Workspace is "Primal Players" or "DJ Mode" or "Waveforms" or "4 Decks" or "Big Library" or "Mixer")
            SetWorkspace(_app.Workspace);
    }
    private string FormatStreamMetadata(Track track)
    {
        // Placeholders are matched case-insensitively, and missing tags become empty. Trimming
        // spaces, dashes and bars removes a dangling separator. Example: with no artist, "{artist}
        // - {title}" becomes " - Song" and then "Song". If nothing remains, Display is used.
        var format = string.IsNullOrWhiteSpace(_encSettings.MetadataTemplate)
            ? "{artist} - {title}" : _encSettings.MetadataTemplate;
        string value = format
            .Replace("{artist}", track.Artist ?? "", StringComparison.OrdinalIgnoreCase)
            .Replace("{title}", track.Title ?? "", StringComparison.OrdinalIgnoreCase)
            .Replace("{album}", track.Album ?? "", StringComparison.OrdinalIgnoreCase)
            .Replace("{genre}", track.Genre ?? "", StringComparison.OrdinalIgnoreCase)
            .Trim(' ', '-', '–', '—', '|');
        return string.IsNullOrWhiteSpace(value) ? track.Display : value;
    }
    private void OpenDataFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Shell execution opens the folder in the default file manager. A failure is reported
            // in the status bar instead of being thrown.
            Process.Start(new ProcessStartInfo { FileName = Storage.Dir, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            TxtStatus.Text = "Could not open station data folder: " + ex.Message;
        }
    }
    private void LibrarySummary_Click(object sender, RoutedEventArgs e)
    {
        var total = TimeSpan.FromSeconds(_playlist.Sum(t => t.DurationSeconds));
        MessageBox.Show(this,
            $"Music library: {_libraryItems.Count} tracks\n" +
            $"Playlist: {_playlist.Count} tracks ({Track.Fmt(total)})\n" +
            $"Scheduled items: {_schedule.Count}\n" +
            $"Saved track history: {_history.Count} entries\n\n" +
            $"Station data: {Storage.Dir}",
            "Library and station summary", MessageBoxButton.OK, MessageBoxImage.Information);
    }
    private void ClearSearch_Click(object sender, RoutedEventArgs e)
    {
        SearchBox.Clear();
        SearchBox.Focus();
    }
    private void ProcessSchedules()
    {
        var now = DateTime.Now;
        // Due events are copied to a list first because the schedule is saved and can change while
        // the loop runs. The schedule is saved after each Run, even when the block is empty.
        foreach (var evt in _schedule.Where(s => s.IsDue(now)).ToList())
        {
            var block = evt.Run(now);
            Storage.Save("schedule", _schedule.ToList());
            if (block.Count == 0) { TxtStatus.Text = $"Scheduled \"{evt.Title}\" has no readable audio."; continue; }
            var index = _current != null ? _playlist.IndexOf(_current) : -1;
            if (index < 0) index = _lastIndex;
            // The block is inserted straight after the current track and clamped to the playlist
            // length. Example: current at index 3 with a two-track block puts it at indices 4 and
            // 5. Its first track then starts with a crossfade.
            index = Math.Clamp(index + 1, 0, _playlist.Count);
            foreach (var track in block) _playlist.Insert(index++, track);
            _engine.PlayTrack(block[0], crossfade: true);
            TxtStatus.Text = $"Scheduled \"{evt.Title}\" started ({block.Count} tracks).";
        }
    }
}
