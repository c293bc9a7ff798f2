/*
 * Lets the user tune voice high-pass, noise gate, compressor and ducking settings, and hear the
 * changes live before deciding to keep them. The constructor snapshots the engine's current
 * settings, then loads them into the controls. Every control change pushes the values to both
 * voice processors and the ducking stage at once. Save stores the values in the settings and
 * writes them to storage. Any other close puts the engine back to the snapshot.
 */
using System.ComponentModel;
using System.Windows;
using BroadcasterPro.Audio;
using BroadcasterPro.Services;

namespace BroadcasterPro;

public partial class VoiceFxDynamicsWindow : Window
{
    private readonly AudioEngine _engine;

    private readonly AppSettings _settings;

    private readonly VoiceState _airInitial;

    private readonly VoiceState _cueInitial;

    private readonly bool _duckInitial;

    private readonly float _duckAmountInitial;

    /// <summary>
    /// Stays true while the constructor fills the controls, so that change events raised by setting
    /// each slider don't push a half-loaded set of values to the engine.
    /// </summary>
    private bool _initializing = true;

    public VoiceFxDynamicsWindow(AudioEngine engine, AppSettings settings)
    {
        _engine = engine;
        _settings = settings;
        // Snapshots are taken before any control is touched, so they hold the engine's state from
        // before the window opened, which is what a cancel restores.
        _airInitial = VoiceState.From(engine.VoiceProcessor);
        _cueInitial = VoiceState.From(engine.VoiceCueProcessor);
        _duckInitial = engine.VoiceDucking.Enabled;
        _duckAmountInitial = engine.VoiceDucking.Amount;
        InitializeComponent();
        HighPassBox.IsChecked = _airInitial.HighPassEnabled;
        HighPassSlider.Value = _airInitial.HighPassHz;
        GateBox.IsChecked = _airInitial.NoiseGateEnabled;
        GateSlider.Value = _airInitial.GateThresholdDb;
        CompressorBox.IsChecked = _airInitial.CompressorEnabled;
        ThresholdSlider.Value = _airInitial.CompressorThresholdDb;
        RatioSlider.Value = _airInitial.CompressorRatio;
        MakeupSlider.Value = _airInitial.MakeupGainDb;
        DuckingBox.IsChecked = _duckInitial;
        DuckingSlider.Value = _duckAmountInitial * 100f;
        // The flag is cleared only after every control holds its loaded value. The single
        // ApplyValues call then syncs the engine and fills the value labels.
        _initializing = false;
        ApplyValues();
    }

    private void Control_Changed(object sender, RoutedEventArgs e)
    {
        // The null check skips events raised while InitializeComponent is still building the
        // controls, before the named label elements are assigned.
        if (!_initializing && HighPassValue != null)
        {
            ApplyValues();
        }
    }

    private void ApplyValues()
    {
        // The air and cue processors both get the same control values, so they end up identical
        // even if their snapshots differed.
        Apply(_engine.VoiceProcessor);
        Apply(_engine.VoiceCueProcessor);
        _engine.VoiceDucking.Enabled = DuckingBox.IsChecked == true;
        // The slider is in percent and the engine takes a fraction: a slider at 35 gives 0.35, the
        // reverse of the ×100 done in the constructor.
        _engine.VoiceDucking.Amount = (float)DuckingSlider.Value / 100f;
        HighPassValue.Text = $"{HighPassSlider.Value:0} Hz";
        GateValue.Text = $"{GateSlider.Value:0} dBFS";
        ThresholdValue.Text = $"{ThresholdSlider.Value:0} dBFS";
        RatioValue.Text = $"{RatioSlider.Value:0.0}:1";
        MakeupValue.Text = $"{MakeupSlider.Value:0.0} dB";
        DuckingValue.Text = $"{DuckingSlider.Value:0}%";
    }

    private void Apply(BroadcastProcessor processor)
    {
        processor.HighPassEnabled = HighPassBox.IsChecked == true;
        processor.HighPassHz = (float)HighPassSlider.Value;
        processor.NoiseGateEnabled = GateBox.IsChecked == true;
        processor.GateThresholdDb = (float)GateSlider.Value;
        processor.CompressorEnabled = CompressorBox.IsChecked == true;
        processor.CompressorThresholdDb = (float)ThresholdSlider.Value;
        processor.CompressorRatio = (float)RatioSlider.Value;
        processor.MakeupGainDb = (float)MakeupSlider.Value;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        _settings.VoiceHighPassEnabled = HighPassBox.IsChecked == true;
        _settings.VoiceHighPassHz = HighPassSlider.Value;
        _settings.VoiceGateEnabled = GateBox.IsChecked == true;
        _settings.VoiceGateThresholdDb = GateSlider.Value;
        _settings.VoiceCompressorEnabled = CompressorBox.IsChecked == true;
        _settings.VoiceCompressorThresholdDb = ThresholdSlider.Value;
        _settings.VoiceCompressorRatio = RatioSlider.Value;
        _settings.VoiceMakeupGainDb = MakeupSlider.Value;
        _settings.VoiceDuckingEnabled = DuckingBox.IsChecked == true;
        // The same percent-to-fraction scaling as in ApplyValues, kept as a double for settings.
        _settings.VoiceDuckingAmount = DuckingSlider.Value / 100.0;
        Storage.Save("app", _settings);
        // A true DialogResult closes a dialog window and tells OnClosing to keep the live values
        // instead of restoring.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // DialogResult stays unset here, so OnClosing rolls the engine back to the snapshot.
        Close();
    }

    private void Restore(VoiceState air, VoiceState cue)
    {
        air.Apply(_engine.VoiceProcessor);
        cue.Apply(_engine.VoiceCueProcessor);
        _engine.VoiceDucking.Enabled = _duckInitial;
        _engine.VoiceDucking.Amount = _duckAmountInitial;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // This covers every close without a true result, including the title-bar close button.
        if (!DialogResult.GetValueOrDefault())
        {
            Restore(_airInitial, _cueInitial);
        }
        base.OnClosing(e);
    }

    /// <summary>
    /// Holds the eight processor values that the window edits. From and Apply copy them in opposite
    /// directions.
    /// </summary>
    private sealed record VoiceState(bool HighPassEnabled, float HighPassHz, bool NoiseGateEnabled, float GateThresholdDb, bool CompressorEnabled, float CompressorThresholdDb, float CompressorRatio, float MakeupGainDb)
    {
        public static VoiceState From(BroadcastProcessor p)
        {
            return new VoiceState(p.HighPassEnabled, p.HighPassHz, p.NoiseGateEnabled, p.GateThresholdDb, p.CompressorEnabled, p.CompressorThresholdDb, p.CompressorRatio, p.MakeupGainDb);
        }

        public void Apply(BroadcastProcessor p)
        {
            p.HighPassEnabled = HighPassEnabled;
            p.HighPassHz = HighPassHz;
            p.NoiseGateEnabled = NoiseGateEnabled;
            p.GateThresholdDb = GateThresholdDb;
            p.CompressorEnabled = CompressorEnabled;
            p.CompressorThresholdDb = CompressorThresholdDb;
            p.CompressorRatio = CompressorRatio;
            p.MakeupGainDb = MakeupGainDb;
        }
    }
}
