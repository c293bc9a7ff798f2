/*
 * Runs a small microphone control window on a shared AudioEngine. Sliders and toggles write
 * straight to engine properties, and UpdateState redraws buttons and status from engine state. An
 * 80 ms timer drives the input meter and notices when a voice-track recording has stopped. The
 * Talk handlers give push-to-talk by mouse or Space, or one on-air toggle per press when LockTalk
 * is checked. Config, EQ, dynamics and saved voice tracks go to callbacks from the owner.
 */
using BroadcasterPro.Audio;
using BroadcasterPro.Services;
using Microsoft.Win32;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace BroadcasterPro;

public partial class VoiceFxWindow : Window
{
    private readonly AudioEngine _engine;
    private readonly AppSettings _settings;
    private readonly Action _openConfig;
    private readonly Action _openEq;
    private readonly Action _openDynamics;
    private readonly Action<string> _voiceTrackSaved;
    private readonly DispatcherTimer _meterTimer;
    /// <summary>
    /// _talkHeld is true only during a non-locked push-to-talk, and _talkStartedInput records that
    /// StartTalk turned the mic on itself, so EndTalk stops only a mic it started.
    /// </summary>
    private bool _talkStartedInput, _talkHeld;
    /// <summary>
    /// A non-null path means this window still owes a FinishVoiceTrackRecording call for that file.
    /// </summary>
    private string? _voiceTrackPath;

    public VoiceFxWindow(AudioEngine engine, AppSettings settings, Action openConfig, Action openEq, Action openDynamics, Action<string> voiceTrackSaved)
    {
        _engine = engine; _settings = settings; _openConfig = openConfig; _openEq = openEq; _openDynamics = openDynamics; _voiceTrackSaved = voiceTrackSaved;
        InitializeComponent();
        // These are clamped to the slider ranges, and when the slider value changes, Music_Changed
        // writes it back, so a stored 1.8 becomes 1.5 on the engine.
        MusicSlider.Value = Math.Clamp(engine.MasterVolume, 0, 1.5);
        MicSlider.Value = Math.Clamp(engine.MicVolume, 0, 2.0);
        AirToggle.IsChecked = engine.MicAir;
        CueToggle.IsChecked = engine.MicCue;
        UpdateState();
        _meterTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
        _meterTimer.Tick += (_, _) => {
            // A pending path while the engine is no longer recording means the recording ended
            // without this window's button, so it is finished here.
            if (_voiceTrackPath != null && !_engine.IsVoiceTrackRecording) FinishVoiceTrackRecording();
            // The peak is linear and shown as percent and dB: 0.5 gives 20·log10(0.5) ≈ −6 dB, and
            // at or below 0.0001 (−80 dB) the label shows −∞.
            var peak = _engine.TakeMicPeak(); InputMeter.Value = peak * 100; MeterDb.Text = peak <= .0001f ? "−∞ dB" : $"{20 * Math.Log10(peak):0} dB"; UpdateState();
        };
        _meterTimer.Start();
        // Closing the window during a recording still finishes the file and reports it.
        Closed += (_, _) => { _meterTimer.Stop(); if (_engine.IsVoiceTrackRecording) FinishVoiceTrackRecording(); };
    }

    private void UpdateState()
    {
        // Returns while the named controls do not exist yet, as when a handler wired in XAML fires
        // during InitializeComponent.
        if (BtnMic == null) return;
        BtnMic.Content = _engine.MicrophoneOn ? "●  Mic On" : "○  Mic Off";
        BtnMic.Background = _engine.MicrophoneOn ? new SolidColorBrush(Color.FromRgb(103, 42, 46)) : null;
        BtnTalk.IsEnabled = true;
        // The button stays enabled while recording even with the mic off, so the recording can
        // still be stopped.
        BtnVoiceTrackRecord.IsEnabled = _engine.MicrophoneOn || _engine.IsVoiceTrackRecording;
        BtnVoiceTrackRecord.Content = _engine.IsVoiceTrackRecording ? "■ Stop voice track" : "● Record voice track";
        TxtState.Text = !_engine.MicrophoneOn ? "Mic input off" : _engine.MicAir ? (_engine.MicCue ? "Microphone on air · local cue enabled" : "Microphone on air") : (_engine.MicCue ? "Microphone cued locally · off air" : "Microphone muted / off air");
    }
    /// <summary>
    /// A running voice track is finished before the mic stops, so its file is closed and handed on
    /// first.
    /// </summary>
    private void Mic_Click(object sender, RoutedEventArgs e) { try { if (_engine.MicrophoneOn) { if (_engine.IsVoiceTrackRecording) FinishVoiceTrackRecording(); _engine.StopMicrophone(); } else _engine.StartMicrophone(_settings.MicDevice); UpdateState(); } catch (Exception ex) { MessageBox.Show(this, "Check that a Windows recording device is connected and available.\n\n" + ex.Message, "Microphone unavailable", MessageBoxButton.OK, MessageBoxImage.Warning); } }
    private void Music_Changed(object sender, RoutedPropertyChangedEventArgs<double> e) { if (MusicValue == null) return; _engine.MasterVolume = (float)MusicSlider.Value; MusicValue.Text = $"{MusicSlider.Value * 100:0}%"; }
    private void Mic_Changed(object sender, RoutedPropertyChangedEventArgs<double> e) { if (MicValue == null) return; _engine.MicVolume = (float)MicSlider.Value; MicValue.Text = $"{MicSlider.Value * 100:0}%"; }
    private void Air_Click(object sender, RoutedEventArgs e) { _engine.MicAir = AirToggle.IsChecked == true; UpdateState(); }
    private void Cue_Click(object sender, RoutedEventArgs e) { _engine.MicCue = CueToggle.IsChecked == true; UpdateState(); }
    private void Eq_Click(object sender, RoutedEventArgs e) => _openEq();
    private void Dynamics_Click(object sender, RoutedEventArgs e) => _openDynamics();

    private void VoiceTrackRecord_Click(object sender, RoutedEventArgs e)
    {
        if (_engine.IsVoiceTrackRecording) { FinishVoiceTrackRecording(); return; }
        if (!_engine.MicrophoneOn) { MessageBox.Show(this, "Turn on the microphone before recording a voice track.", "Voice track recorder", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        var dialog = new SaveFileDialog { Title = "Save voice track", Filter = "WAV audio|*.wav", FileName = $"VoiceTrack-{DateTime.Now:yyyyMMdd-HHmmss}.wav", DefaultExt = ".wav", AddExtension = true };
        if (dialog.ShowDialog(this) != true) return;
        try { _voiceTrackPath = dialog.FileName; _engine.StartVoiceTrackRecording(_voiceTrackPath); UpdateState(); TxtState.Text = _engine.MicAir ? "Recording local mix · microphone is also ON AIR" : _engine.MicCue ? "Recording local cue mix · off-stream" : "Recording local mix · enable Mic Cue to include an off-stream microphone"; }
        catch (Exception ex) { _voiceTrackPath = null; MessageBox.Show(this, ex.Message, "Voice track recorder", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }
    private void FinishVoiceTrackRecording()
    {
        var path = _voiceTrackPath; _engine.StopVoiceTrackRecording(); _voiceTrackPath = null; UpdateState();
        // A canonical WAV header is 44 bytes, so a file no larger than that holds no samples and
        // is not passed on.
        if (path != null && File.Exists(path) && new FileInfo(path).Length > 44) { _voiceTrackSaved(path); TxtState.Text = "Voice track mix saved to the library."; }
        else TxtState.Text = "Voice track recording contained no audio.";
    }

    private void LockTalk_Changed(object sender, RoutedEventArgs e) { UpdateState(); }

    private void Talk_Down(object sender, MouseButtonEventArgs e)
    {
        if (LockTalk.IsChecked == true)
        {
            try
            {
                if (!_engine.MicrophoneOn) _engine.StartMicrophone(_settings.MicDevice);
                // Lock mode flips on-air per press and never sets _talkHeld, so the matching
                // mouse-up returns at once in EndTalk, and a mic started here stays on.
                _engine.MicAir = !_engine.MicAir;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Microphone unavailable", MessageBoxButton.OK, MessageBoxImage.Warning);
                e.Handled = true; return;
            }
            AirToggle.IsChecked = _engine.MicAir;
            UpdateState(); e.Handled = true; return;
        }
        StartTalk(); e.Handled = true;
    }
    private void Talk_Up(object sender, MouseEventArgs e) { EndTalk(); e.Handled = true; }
    private void EndTalk()
    {
        if (!_talkHeld) return;
        _talkHeld = false;
        // If LockTalk was checked while the button was held, on-air is left as it is.
        if (LockTalk.IsChecked != true)
        {
            _engine.MicAir = false; AirToggle.IsChecked = false;
            if (_talkStartedInput) _engine.StopMicrophone();
        }
        _talkStartedInput = false; UpdateState();
    }
    /// <summary>
    /// The !_talkHeld check ignores key auto-repeat, which would otherwise run StartTalk again
    /// while Space is held.
    /// </summary>
    private void Talk_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Space && !_talkHeld) { StartTalk(); e.Handled = true; } }
    private void Talk_KeyUp(object sender, KeyEventArgs e) { if (e.Key == Key.Space) { EndTalk(); e.Handled = true; } }
    /// <summary>
    /// On failure _talkHeld is reset, so the later release does nothing in EndTalk.
    /// </summary>
    private void StartTalk() { _talkHeld = true; try { if (!_engine.MicrophoneOn) { _engine.StartMicrophone(_settings.MicDevice); _talkStartedInput = true; } _engine.MicAir = true; AirToggle.IsChecked = true; UpdateState(); } catch (Exception ex) { _talkHeld = false; MessageBox.Show(this, ex.Message, "Microphone unavailable", MessageBoxButton.OK, MessageBoxImage.Warning); } }
    private void Config_Click(object sender, RoutedEventArgs e) => _openConfig();
}
