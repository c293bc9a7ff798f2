/*
 * A WPF control that shows one Deck of the AudioEngine and drives it: transport buttons, a seek
 * slider, a spinning platter that can be dragged to scrub, level meters, a volume slider and a
 * peak waveform. Init must run before Refresh or most handlers, because _deck and _engine start as
 * null. Each Refresh call reads the deck's state into the visuals and starts a background waveform
 * scan when the track path changes. The scan's result returns through the Dispatcher and is
 * dropped if a newer load has begun. Marker buttons write into the Track and raise MarkersChanged,
 * while drops and volume edits are passed out through events.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using BroadcasterPro.Audio;
using BroadcasterPro.Models;
using NAudio.Wave;

namespace BroadcasterPro.Controls;

public partial class DeckControl : UserControl
{
    /// <summary>
    /// Stays null until Init runs, so the handlers that dereference it without a check throw if
    /// used before then.
    /// </summary>
    private Deck _deck = null!;
    private AudioEngine _engine = null!;
    /// <summary>
    /// True while the seek thumb is held, so Refresh stops overwriting the slider value under the
    /// user's drag.
    /// </summary>
    private bool _dragging;
    private string _label = "DECK";
    private string? _waveformPath;
    private float[]? _waveformPeaks;
    /// <summary>
    /// Bumped by each LoadWaveform call, and a background result is used only if the number it
    /// captured is still current.
    /// </summary>
    private int _waveformGeneration;
    /// <summary>
    /// Time of the last waveform paint, which Refresh uses to throttle repaints.
    /// </summary>
    private DateTime _lastWaveformPaint;
    /// <summary>
    /// Track path for which the platter angle was last reset to zero.
    /// </summary>
    private string? _platterTrackPath;
    private bool _platterDragging;
    private bool _resumeAfterScratch;
    /// <summary>
    /// Records that Platter_MouseDown started playback itself, so Platter_MouseUp knows to pause
    /// again.
    /// </summary>
    private bool _startedForScratch;
    private double _lastPlatterAngle;
    public event Action<Track>? MarkersChanged;
    public event Action<Deck, DragEventArgs>? DropRequested;
    public event Action<Deck, float>? VolumeChanged;

    public DeckControl()
    {
        InitializeComponent();
        // A seek is applied only when the thumb drag completes, not on every value change during
        // the drag.
        Seek.AddHandler(System.Windows.Controls.Primitives.Thumb.DragStartedEvent,
            new System.Windows.Controls.Primitives.DragStartedEventHandler((_, _) => _dragging = true));
        Seek.AddHandler(System.Windows.Controls.Primitives.Thumb.DragCompletedEvent,
            new System.Windows.Controls.Primitives.DragCompletedEventHandler((_, _) =>
            {
                _dragging = false;
                _deck?.Seek(TimeSpan.FromSeconds(Seek.Value));
            }));
    }

    public void Init(Deck deck, AudioEngine engine, string label)
    {
        _deck = deck;
        _engine = engine;
        _label = label;
        TxtDeck.Text = label;
        DeckVolume.Value = deck.Volume;
    }

    /// <summary>
    /// Compact mode hides the platter and badge column and spreads the track panel over all three
    /// columns. Both modes hide the Primal badge and channel panels. Resetting TxtDeck removes any
    /// "PLAYER" suffix that SetPrimalPlayerStyle added.
    /// </summary>
    public void SetCompact(bool compact)
    {
        PlatterPanel.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        PrimalBadge.Visibility = Visibility.Collapsed;
        PrimalChannelPanel.Visibility = Visibility.Collapsed;
        ColBadge.Width = compact ? new GridLength(0) : new GridLength(132);
        ColChannel.Width = new GridLength(0);
        Grid.SetColumn(TrackPanel, compact ? 0 : 1);
        Grid.SetColumnSpan(TrackPanel, compact ? 3 : 2);
        TrackPanel.Margin = compact ? new Thickness(2, 0, 2, 0) : new Thickness(12, 0, 0, 0);
        Root.Padding = compact ? new Thickness(5, 4, 5, 4) : new Thickness(8, 6, 8, 6);
        TxtTitle.FontSize = compact ? 13 : 16;
        TxtDeck.FontSize = compact ? 11 : 13;
        BtnPlay.MinWidth = compact ? 50 : 66;
        BtnPlay.Padding = compact ? new Thickness(5, 2, 5, 2) : new Thickness(8, 4, 8, 4);
        BtnStop.Padding = compact ? new Thickness(5, 2, 5, 2) : new Thickness(8, 4, 8, 4);
        CueMonitorToggle.Padding = compact ? new Thickness(4, 2, 4, 2) : new Thickness(6, 3, 6, 3);
        TrackPanel.RowDefinitions[3].Height = new GridLength(compact ? 30 : 40);
        Waveform.Height = compact ? 30 : 40;
        TxtDeck.Text = _label;
    }

    public void SetPrimalPlayerStyle(bool primalStyle)
    {
        // Starts from the full non-compact layout and then overrides only what differs for the
        // Primal style.
        SetCompact(false);
        PlatterPanel.Visibility = primalStyle ? Visibility.Collapsed : Visibility.Visible;
        PrimalBadge.Visibility = primalStyle ? Visibility.Visible : Visibility.Collapsed;
        PrimalChannelPanel.Visibility = primalStyle ? Visibility.Visible : Visibility.Collapsed;
        ColBadge.Width = new GridLength(primalStyle ? 82 : 132);
        ColChannel.Width = new GridLength(primalStyle ? 52 : 0);
        Grid.SetColumn(TrackPanel, 1);
        Grid.SetColumnSpan(TrackPanel, 1);
        TrackPanel.Margin = new Thickness(primalStyle ? 7 : 12, 0, primalStyle ? 5 : 0, 0);
        Root.Padding = primalStyle ? new Thickness(6, 5, 6, 5) : new Thickness(8, 6, 8, 6);
        TxtDeck.Text = primalStyle ? _label + "  ·  PLAYER" : _label;
        Root.CornerRadius = primalStyle ? new CornerRadius(2) : new CornerRadius(6);
        TrackPanel.RowDefinitions[3].Height = new GridLength(primalStyle ? 42 : 40);
        Waveform.Height = primalStyle ? 42 : 40;
        TrackDisplay.Background = (Brush)FindResource(primalStyle ? "Accent" : "Panel2");
        TxtTitle.Foreground = primalStyle ? Brushes.Black : (Brush)FindResource("TextBrush");
    }

    private void Deck_DragOver(object sender, DragEventArgs e)
    {
        // Both the "BP.Tracks" format and file drops are accepted here; the actual loading is left
        // to whoever handles DropRequested.
        e.Effects = e.Data.GetDataPresent("BP.Tracks") || e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void Deck_Drop(object sender, DragEventArgs e)
    {
        if (_deck is null) return;
        DropRequested?.Invoke(_deck, e);
        e.Handled = true;
    }

    public void Refresh()
    {
        var track = _deck.Track;

        // Paths are compared ignoring case, and a change of track (including to or from none)
        // resets the platter to zero.
        if (!string.Equals(_platterTrackPath, track?.Path, StringComparison.OrdinalIgnoreCase))
        {
            _platterTrackPath = track?.Path;
            PlatterRotation.Angle = 0;
        }

        // The platter turns 200 degrees per second of playback: at 2.7 s, 540 % 360 gives 180
        // degrees.
        if (_deck.IsPlaying)
            PlatterRotation.Angle = (_deck.Position.TotalSeconds * 200) % 360;

        // A null path is stored too, so an empty deck does not start a reload on every call.
        if (!string.Equals(_waveformPath, track?.Path, StringComparison.OrdinalIgnoreCase))
            LoadWaveform(track?.Path);

        TxtTitle.Text = track?.Title ?? "— empty —";
        // Joins only the non-blank parts, so a track without an album shows just the artist.
        TxtArtist.Text = track == null ? "" : string.Join("  ·  ", new[] { track.Artist, track.Album }.Where(s => !string.IsNullOrWhiteSpace(s)));
        var pos = _deck.Position.TotalSeconds;
        var dur = _deck.Duration.TotalSeconds;
        TxtElapsed.Text = Track.Fmt(TimeSpan.FromSeconds(pos));
        TxtRemaining.Text = "-" + Track.Fmt(TimeSpan.FromSeconds(Math.Max(0, dur - pos)));
        if (!_dragging)
        {
            // The maximum is at least 1, so a zero-length or empty deck still gives the slider a
            // valid range.
            Seek.Maximum = Math.Max(1, dur);
            Seek.Value = Math.Min(pos, Seek.Maximum);
        }
        // Remaining intro countdown
        if (track?.IntroEnd is double ie && ie > pos && _deck.IsPlaying)
            TxtIntro.Text = $"INTRO {ie - pos:0.0}s";
        else
            TxtIntro.Text = "";

        // Counts as on air only while playing and only if the engine's Active deck is this one.
        bool onAir = _deck.IsPlaying && _engine.Active == _deck;
        Root.BorderBrush = onAir ? (Brush)FindResource("Green") : (Brush)FindResource("Line");
        Root.BorderThickness = onAir ? new Thickness(2) : new Thickness(1);
        TxtState.Text = !_deck.IsLoaded ? "EMPTY" : _deck.IsPlaying ? (onAir ? "ON AIR" : "PLAYING") : "READY";
        TxtState.Foreground = onAir ? (Brush)FindResource("Green") : (Brush)FindResource("Muted");
        BtnPlay.Content = _deck.IsPlaying ? "❚❚ Pause" : "▶ Play";
        CueMonitorToggle.IsChecked = _deck.CueMonitor;
        // Cue monitor state overrides the state text and colour chosen just above.
        if (_deck.CueMonitor)
        {
            TxtState.Text = _deck.IsPlaying ? "CUE MONITOR" : "CUE READY";
            TxtState.Foreground = (Brush)FindResource("Accent");
        }
        // One peak value feeds both the left and right meters.
        var level = Math.Clamp(_deck.Peak, 0f, 1f);
        MeterL.Value = CompactMeterL.Value = level;
        MeterR.Value = CompactMeterR.Value = level;
        // Repaints the waveform about every 120 ms at most, which keeps the played colour and
        // playhead moving.
        if ((DateTime.UtcNow - _lastWaveformPaint).TotalMilliseconds >= 120) RenderWaveform();
    }

    private void LoadWaveform(string? path)
    {
        _waveformPath = path;
        _waveformPeaks = null;
        Waveform.Children.Clear();
        int generation = ++_waveformGeneration;
        // A missing file leaves the canvas empty. Since _waveformPath is already set, later
        // Refresh calls do not retry it.
        if (path is null || path.Length == 0 || !File.Exists(path)) return;
        _ = Task.Run(() => ComputeWaveform(path, 256)).ContinueWith(task =>
        {
            // If the reader throws, the task faults and the deck simply shows no waveform.
            if (task.IsFaulted || task.IsCanceled) return;
            Dispatcher.BeginInvoke(() =>
            {
                // Discards the result if a newer load started or the deck now holds a different
                // track.
                if (generation != _waveformGeneration || !string.Equals(_deck.Track?.Path, path, StringComparison.OrdinalIgnoreCase)) return;
                _waveformPeaks = task.Result;
                RenderWaveform();
            });
        });
    }

    /// <summary>
    /// Splits the file into bins of equal length and keeps the largest absolute sample in each one.
    /// </summary>
    private static float[] ComputeWaveform(string path, int bins)
    {
        var peaks = new float[bins];
        using var reader = new AudioFileReader(path);
        var channels = Math.Max(1, reader.WaveFormat.Channels);
        // Estimated frame count, at least 1 so the bin division never divides by zero.
        var totalFrames = Math.Max(1L, (long)(reader.TotalTime.TotalSeconds * reader.WaveFormat.SampleRate));
        var buffer = new float[8192];
        long framesRead = 0;
        int read;
        while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
        {
            for (int i = 0; i < read; i++)
            {
                // framesRead counts interleaved samples, so dividing by channels gives the frame
                // index. With 10 s of stereo at 44100 Hz, totalFrames is 441000, and sample 441000
                // maps to frame 220500 and bin 220500*256/441000 = 128. The clamp catches frames
                // beyond the estimated length.
                int bin = (int)Math.Clamp((framesRead + i) / channels * bins / totalFrames, 0, bins - 1);
                float sample = Math.Abs(buffer[i]);
                if (sample > peaks[bin]) peaks[bin] = sample;
            }
            framesRead += read;
        }
        return peaks;
    }

    private void Waveform_SizeChanged(object sender, SizeChangedEventArgs e) => RenderWaveform();

    /// <summary>
    /// Starts playback if the deck was paused, so scrubbing is heard. Capturing the mouse keeps
    /// move and up events arriving after the pointer leaves the platter.
    /// </summary>
    private void Platter_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (_deck?.Track is null) return;
        _platterDragging = true;
        _resumeAfterScratch = _deck.IsPlaying;
        _startedForScratch = !_resumeAfterScratch;
        if (_startedForScratch) _deck.Play();
        _lastPlatterAngle = PointerAngle(e.GetPosition(PlatterSurface));
        PlatterSurface.CaptureMouse();
        e.Handled = true;
    }

    private void Platter_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_platterDragging || e.LeftButton != MouseButtonState.Pressed) return;
        double angle = PointerAngle(e.GetPosition(PlatterSurface));
        double delta = angle - _lastPlatterAngle;
        // Wraps the step into ±180 so crossing the top does not jump: going from 350 to 10 gives
        // -340, which becomes +20.
        if (delta > 180) delta -= 360; else if (delta < -180) delta += 360;
        _lastPlatterAngle = angle;
        // Uses the same 200 degrees per second as Refresh, so a 20 degree turn moves 0.1 s. The
        // position is clamped to the track length.
        double seconds = _deck.Position.TotalSeconds + delta / 200.0;
        _deck.Seek(TimeSpan.FromSeconds(Math.Clamp(seconds, 0, _deck.Duration.TotalSeconds)));
        // Adding 360 keeps a small negative angle positive before the modulo.
        PlatterRotation.Angle = (PlatterRotation.Angle + delta + 360) % 360;
        e.Handled = true;
    }

    private void Platter_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!_platterDragging) return;
        _platterDragging = false;
        PlatterSurface.ReleaseMouseCapture();
        // Pauses only when the drag itself started playback; a deck that was already playing keeps
        // playing.
        if (_startedForScratch) _deck.Pause();
        _resumeAfterScratch = false;
        _startedForScratch = false;
        e.Handled = true;
    }

    /// <summary>
    /// Angle around the point (72,72) in PlatterSurface coordinates, with 0 at the top and
    /// increasing clockwise. For example, (72,0) gives Atan2 -90, plus 90, which is 0. The point
    /// (144,72) gives 90.
    /// </summary>
    private static double PointerAngle(Point point)
    {
        double dx = point.X - 72, dy = point.Y - 72;
        return (Math.Atan2(dy, dx) * 180 / Math.PI + 90 + 360) % 360;
    }

    /// <summary>
    /// Rebuilds the canvas each call: one vertical line per peak bin, then a white playhead.
    /// </summary>
    private void RenderWaveform()
    {
        // Stamped before the early returns, so the throttle in Refresh also applies when nothing
        // could be drawn.
        _lastWaveformPaint = DateTime.UtcNow;
        if (Waveform is null) return;
        double width = Waveform.ActualWidth, height = Waveform.ActualHeight;
        if (width < 2 || height < 2 || _waveformPeaks == null) return;
        Waveform.Children.Clear();
        double mid = height / 2;
        double duration = _deck.Duration.TotalSeconds;
        double progress = duration > 0 ? Math.Clamp(_deck.Position.TotalSeconds / duration, 0, 1) : 0;
        var played = (Brush)FindResource("Green");
        var unplayed = (Brush)FindResource("Accent");
        for (int i = 0; i < _waveformPeaks.Length; i++)
        {
            double x = (i + 0.5) * width / _waveformPeaks.Length;
            // Each half of a line reaches at most 46% of the height, so a full-scale peak fills
            // 92%. Silent bins still draw 1 unit either side.
            double amp = Math.Max(1, _waveformPeaks[i] * (height * 0.46));
            Waveform.Children.Add(new Line
            {
                X1 = x, X2 = x, Y1 = mid - amp, Y2 = mid + amp,
                Stroke = x / width <= progress ? played : unplayed,
                StrokeThickness = Math.Max(1, width / _waveformPeaks.Length * 0.72),
                Opacity = 0.86
            });
        }
        double px = width * progress;
        Waveform.Children.Add(new Line
        {
            X1 = px, X2 = px, Y1 = 0, Y2 = height,
            Stroke = Brushes.White, StrokeThickness = 1, Opacity = 0.8
        });
    }

    private void Play_Click(object sender, RoutedEventArgs e)
    {
        // Play goes through the engine's PlayDeck, but pausing talks to the deck directly.
        if (_deck.IsPlaying) _deck.Pause(); else _engine.PlayDeck(_deck);
    }

    private void CueMonitor_Click(object sender, RoutedEventArgs e)
    {
        if (_deck is null || _engine is null) return;
        // Cue monitoring is refused for the deck that is on air: the toggle is unchecked again and
        // a warning is shown instead.
        if (CueMonitorToggle.IsChecked == true && _deck.IsPlaying && _engine.Active == _deck)
        {
            CueMonitorToggle.IsChecked = false;
            TxtState.Text = "ON AIR — CUE DISABLED";
            TxtState.Foreground = (Brush)FindResource("Green");
            return;
        }
        // Switching cue off while cue playback is running pauses that playback.
        if (CueMonitorToggle.IsChecked != true && _deck.CueMonitor && _deck.IsPlaying)
            _deck.Pause();
        _deck.CueMonitor = CueMonitorToggle.IsChecked == true;
        TxtState.Text = _deck.CueMonitor ? "CUE MONITOR" : "READY";
        TxtState.Foreground = _deck.CueMonitor ? (Brush)FindResource("Accent") : (Brush)FindResource("Muted");
    }

    public void SetVolume(float volume)
    {
        _deck.Volume = Math.Clamp(volume, 0f, 1f);
        // Setting the slider raises DeckVolume_Changed and so VolumeChanged. It is written only
        // when it differs by more than 0.0001.
        if (Math.Abs(DeckVolume.Value - _deck.Volume) > 0.0001)
            DeckVolume.Value = _deck.Volume;
        DeckVolumeText.Text = $"{_deck.Volume * 100:0}%";
    }

    private void DeckVolume_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // This handler can run before Init or before DeckVolumeText exists, so it returns early in
        // that case.
        if (_deck is null || DeckVolumeText is null) return;
        _deck.Volume = (float)DeckVolume.Value;
        DeckVolumeText.Text = $"{DeckVolume.Value * 100:0}%";
        VolumeChanged?.Invoke(_deck, _deck.Volume);
    }

    private void Stop_Click(object sender, RoutedEventArgs e) => _deck.Stop();

    private void Cue_Click(object sender, RoutedEventArgs e)
    {
        if (_deck.Track is { } t)
        {
            // Markers are taken from the current playback position. MarkersChanged lets a
            // subscriber store the edited track.
            t.CueIn = _deck.Position.TotalSeconds;
            MarkersChanged?.Invoke(t);
        }
    }

    private void Intro_Click(object sender, RoutedEventArgs e)
    {
        if (_deck.Track is { } t)
        {
            t.IntroEnd = _deck.Position.TotalSeconds;
            MarkersChanged?.Invoke(t);
        }
    }

    private void Outro_Click(object sender, RoutedEventArgs e)
    {
        if (_deck.Track is { } t)
        {
            t.OutroStart = _deck.Position.TotalSeconds;
            MarkersChanged?.Invoke(t);
        }
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        if (_deck.Track is { } t)
        {
            // Clearing puts cue-in back to the start and removes the intro and outro markers.
            t.CueIn = 0;
            t.IntroEnd = t.OutroStart = null;
            MarkersChanged?.Invoke(t);
        }
    }
}
