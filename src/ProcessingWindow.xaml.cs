/*
 * Edits the engine's music EQ, compressor, limiter and voice-ducking settings live, starting from
 * the engine's current values. Each control writes straight to the AudioEngine's Processor or
 * VoiceDucking, and nothing is saved here.
 */
using System.Windows;
using BroadcasterPro.Audio;

namespace BroadcasterPro
{
    public partial class ProcessingWindow : Window
    {
        private readonly AudioEngine _engine;
        /// <summary>
        /// Stops Eq_Changed from writing to the engine while the constructor copies values into the
        /// sliders.
        /// </summary>
        private bool _initializing = true;

        public ProcessingWindow(AudioEngine engine)
        {
            _engine = engine;
            InitializeComponent();
            LowSlider.Value = engine.Processor.LowGain;
            MidSlider.Value = engine.Processor.MidGain;
            HighSlider.Value = engine.Processor.HighGain;
            CompressorBox.IsChecked = engine.Processor.CompressorEnabled;
            LimiterBox.IsChecked = engine.Processor.LimiterEnabled;
            DuckingBox.IsChecked = engine.VoiceDucking.Enabled;
            // DuckingAmount_Changed has no _initializing check, so when this assignment changes
            // the slider, the clamped value goes back into the engine.
            DuckingSlider.Value = Math.Clamp(engine.VoiceDucking.Amount, 0, 0.9);
            _initializing = false;
            RefreshValues();
        }

        private void Eq_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_initializing) return;
            _engine.Processor.LowGain = (float)LowSlider.Value;
            _engine.Processor.MidGain = (float)MidSlider.Value;
            _engine.Processor.HighGain = (float)HighSlider.Value;
            RefreshValues();
        }

        private void Limiter_Changed(object sender, RoutedEventArgs e) => _engine.Processor.LimiterEnabled = LimiterBox.IsChecked == true;

        private void Compressor_Changed(object sender, RoutedEventArgs e) => _engine.Processor.CompressorEnabled = CompressorBox.IsChecked == true;

        private void Ducking_Changed(object sender, RoutedEventArgs e)
        {
            // These null checks cover change events raised during InitializeComponent, before
            // later-named controls exist.
            if (DuckingBox == null) return;
            _engine.VoiceDucking.Enabled = DuckingBox.IsChecked == true;
        }

        private void DuckingAmount_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (DuckingValue == null) return;
            _engine.VoiceDucking.Amount = (float)DuckingSlider.Value;
            // P0 formats the fraction as a whole percent, so 0.35 shows as 35 %.
            DuckingValue.Text = $"{DuckingSlider.Value:P0}";
        }

        private void RefreshValues()
        {
            if (LowValue == null) return;
            LowValue.Text = $"{LowSlider.Value:0.00}×";
            MidValue.Text = $"{MidSlider.Value:0.00}×";
            HighValue.Text = $"{HighSlider.Value:0.00}×";
        }
    }
}
