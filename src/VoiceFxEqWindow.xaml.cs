/*
 * Edits the voice equalizer live: each slider or checkbox change is written at once to both
 * VoiceProcessor and VoiceCueProcessor, so the audio follows the controls while the window is
 * open. The constructor snapshots VoiceProcessor's settings before any edit and loads them into
 * the controls. Save copies VoiceProcessor's current values into AppSettings and persists them.
 * Any other close puts the snapshot back into both processors. Low, mid and high bands are held as
 * linear gain but shown in dB, while sub, air and the crossovers pass through unchanged.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using BroadcasterPro.Audio;
using BroadcasterPro.Services;

namespace BroadcasterPro;

/// <summary>General Voice FX equalizer for the voice and voice-cue processors.</summary>
public partial class VoiceFxEqWindow : Window
{
    private readonly AudioEngine _engine;
    private readonly AppSettings _settings;
    /// <summary>
    /// Set to false at the end of the constructor; while it is true, the change handlers ignore the
    /// events raised as the controls are loaded.
    /// </summary>
    private readonly bool _initializing = true;
    /// <summary>
    /// Snapshot of VoiceProcessor taken before InitializeComponent, written back to both processors
    /// when the window closes without a successful save.
    /// </summary>
    private readonly float _initialLow, _initialMid, _initialHigh, _initialSub, _initialAir, _initialLowCrossover, _initialHighCrossover;
    private readonly bool _initialCompressor;

    public VoiceFxEqWindow(AudioEngine engine, AppSettings settings)
    {
        _engine = engine;
        _settings = settings;
        _initialLow = engine.VoiceProcessor.LowGain;
        _initialMid = engine.VoiceProcessor.MidGain;
        _initialHigh = engine.VoiceProcessor.HighGain;
        _initialSub = engine.VoiceProcessor.SubGainDb;
        _initialAir = engine.VoiceProcessor.AirGainDb;
        _initialLowCrossover = engine.VoiceProcessor.LowCrossoverHz;
        _initialHighCrossover = engine.VoiceProcessor.HighCrossoverHz;
        _initialCompressor = engine.VoiceProcessor.CompressorEnabled;
        InitializeComponent();
        // Low, mid and high gains are converted from linear to dB for the sliders; the other
        // sliders take the stored values directly.
        LowSlider.Value = GainToDb(engine.VoiceProcessor.LowGain);
        MidSlider.Value = GainToDb(engine.VoiceProcessor.MidGain);
        HighSlider.Value = GainToDb(engine.VoiceProcessor.HighGain);
        SubSlider.Value = engine.VoiceProcessor.SubGainDb;
        AirSlider.Value = engine.VoiceProcessor.AirGainDb;
        LowFreqSlider.Value = engine.VoiceProcessor.LowCrossoverHz;
        HighFreqSlider.Value = engine.VoiceProcessor.HighCrossoverHz;
        CompressorBox.IsChecked = engine.VoiceProcessor.CompressorEnabled;
        _initializing = false;
        UpdateValues();
    }

    private void VoiceEq_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // LowValue is null while InitializeComponent is still building the controls, when a
        // slider's initial value can already raise this event.
        if (_initializing || LowValue is null) return;
        // Every slider is read and pushed on each change, not only the sender, so both processors
        // match the whole panel after any edit.
        _engine.VoiceProcessor.LowGain = _engine.VoiceCueProcessor.LowGain = DbToGain((float)LowSlider.Value);
        _engine.VoiceProcessor.MidGain = _engine.VoiceCueProcessor.MidGain = DbToGain((float)MidSlider.Value);
        _engine.VoiceProcessor.HighGain = _engine.VoiceCueProcessor.HighGain = DbToGain((float)HighSlider.Value);
        _engine.VoiceProcessor.SubGainDb = _engine.VoiceCueProcessor.SubGainDb = (float)SubSlider.Value;
        _engine.VoiceProcessor.AirGainDb = _engine.VoiceCueProcessor.AirGainDb = (float)AirSlider.Value;
        _engine.VoiceProcessor.LowCrossoverHz = _engine.VoiceCueProcessor.LowCrossoverHz = (float)LowFreqSlider.Value;
        _engine.VoiceProcessor.HighCrossoverHz = _engine.VoiceCueProcessor.HighCrossoverHz = (float)HighFreqSlider.Value;
        UpdateValues();
    }
    private void Compressor_Changed(object sender, RoutedEventArgs e)
    {
        if (_initializing) return;
        _engine.VoiceProcessor.CompressorEnabled = _engine.VoiceCueProcessor.CompressorEnabled = CompressorBox.IsChecked == true;
    }
    private void UpdateValues()
    {
        if (LowValue is null) return;
        // The three-section format gives positives a plus sign, negatives a minus and zero
        // neither: 3 shows as "+3.0 dB", -2.5 as "-2.5 dB", 0 as "0.0 dB".
        LowValue.Text = $"{LowSlider.Value:+0.0;-0.0;0.0} dB"; MidValue.Text = $"{MidSlider.Value:+0.0;-0.0;0.0} dB"; HighValue.Text = $"{HighSlider.Value:+0.0;-0.0;0.0} dB";
        SubValue.Text = $"{SubSlider.Value:+0.0;-0.0;0.0} dB"; AirValue.Text = $"{AirSlider.Value:+0.0;-0.0;0.0} dB";
        LowFreqValue.Text = $"{LowFreqSlider.Value:0} Hz";
        // 2500 shows as "2.5 kHz" and 800 as "800 Hz".
        HighFreqValue.Text = HighFreqSlider.Value >= 1000 ? $"{HighFreqSlider.Value / 1000:0.0} kHz" : $"{HighFreqSlider.Value:0} Hz";
    }
    /// <summary>
    /// Converts dB to amplitude gain: -6 dB gives 10^(-0.3), about 0.50.
    /// </summary>
    private static float DbToGain(float db) => MathF.Pow(10f, db / 20f);
    /// <summary>
    /// Inverse of DbToGain fitted to the slider range: gain 2 gives about +6.02 dB, gain 0 or below
    /// gives -12, and anything beyond ±12 dB is clamped.
    /// </summary>
    private static double GainToDb(float gain) => gain <= 0 ? -12 : Math.Clamp(20 * Math.Log10(gain), -12, 12);

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Reads VoiceProcessor only; VoiceCueProcessor holds the same values once any control here
        // has changed.
        _settings.VoiceEqLow = _engine.VoiceProcessor.LowGain; _settings.VoiceEqMid = _engine.VoiceProcessor.MidGain; _settings.VoiceEqHigh = _engine.VoiceProcessor.HighGain;
        _settings.VoiceEqSubDb = _engine.VoiceProcessor.SubGainDb;
        _settings.VoiceEqAirDb = _engine.VoiceProcessor.AirGainDb;
        _settings.VoiceEqLowCrossoverHz = _engine.VoiceProcessor.LowCrossoverHz;
        _settings.VoiceEqHighCrossoverHz = _engine.VoiceProcessor.HighCrossoverHz;
        _settings.VoiceCompressorEnabled = _engine.VoiceProcessor.CompressorEnabled;
        // Setting DialogResult to true closes a window shown with ShowDialog, and OnClosing then
        // skips the restore.
        Storage.Save("app", _settings); DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Both processors receive the VoiceProcessor snapshot, so the cue processor's own earlier
    /// values are replaced too.
    /// </summary>
    private void RestoreInitialValues()
    {
        _engine.VoiceProcessor.LowGain = _engine.VoiceCueProcessor.LowGain = _initialLow;
        _engine.VoiceProcessor.MidGain = _engine.VoiceCueProcessor.MidGain = _initialMid;
        _engine.VoiceProcessor.HighGain = _engine.VoiceCueProcessor.HighGain = _initialHigh;
        _engine.VoiceProcessor.SubGainDb = _engine.VoiceCueProcessor.SubGainDb = _initialSub;
        _engine.VoiceProcessor.AirGainDb = _engine.VoiceCueProcessor.AirGainDb = _initialAir;
        _engine.VoiceProcessor.LowCrossoverHz = _engine.VoiceCueProcessor.LowCrossoverHz = _initialLowCrossover;
        _engine.VoiceProcessor.HighCrossoverHz = _engine.VoiceCueProcessor.HighCrossoverHz = _initialHighCrossover;
        _engine.VoiceProcessor.CompressorEnabled = _engine.VoiceCueProcessor.CompressorEnabled = _initialCompressor;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Cancel, the title-bar close and any other close without a true DialogResult undo the
        // live edits.
        if (DialogResult != true) RestoreInitialValues();
        base.OnClosing(e);
    }
}
