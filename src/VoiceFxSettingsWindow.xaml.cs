/*
 * Lets the user pick the microphone input and saves it to the app settings, reopening the live
 * microphone on the new device when it was running.
 */
using System;
using System.Windows;
using BroadcasterPro.Audio;
using BroadcasterPro.Services;

namespace BroadcasterPro;

public partial class VoiceFxSettingsWindow : Window
{
    private readonly AudioEngine _engine;
    private readonly AppSettings _settings;
    private readonly int _initialMicDevice;

    public VoiceFxSettingsWindow(AudioEngine engine, AppSettings settings)
    {
        _engine = engine;
        _settings = settings;
        _initialMicDevice = settings.MicDevice;
        InitializeComponent();
        var devices = AudioEngine.GetMicrophoneDevices();
        MicDeviceBox.ItemsSource = devices;
        // A stored index past the end is clamped: MicDevice 5 with three devices selects index 2.
        if (devices.Count > 0)
            MicDeviceBox.SelectedIndex = Math.Clamp(settings.MicDevice, 0, devices.Count - 1);
        else
        {
            MicDeviceBox.IsEnabled = false; StatusText.Text = "No microphone input is currently available.";
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        int selectedDevice = MicDeviceBox.SelectedIndex;
        // Compared with the clamped index, so saving the selection shown on open counts as no
        // change.
        bool deviceChanged = MicDeviceBox.IsEnabled && selectedDevice >= 0 && selectedDevice != Math.Clamp(_settings.MicDevice, 0, MicDeviceBox.Items.Count - 1);   // as shown when opened
        bool wasOn = _engine.MicrophoneOn;
        // Switching is refused during voice-track recording; the window stays open and nothing is
        // saved.
        if (deviceChanged && _engine.IsVoiceTrackRecording)
        {
            StatusText.Text = "Stop the voice-track recording before switching microphones.";
            return;
        }
        // The microphone is stopped before the setting changes and restarted only if it was on;
        // when it was off, only the index is stored.
        if (deviceChanged && wasOn) _engine.StopMicrophone();
        if (deviceChanged) _settings.MicDevice = selectedDevice;
        if (deviceChanged && wasOn)
        {
            try { _engine.StartMicrophone(_settings.MicDevice); }
            catch (Exception ex)
            {
                // Restore the previous settings if the new input refuses to open.
                _settings.MicDevice = _initialMicDevice;
                // A failure to reopen the old device is ignored so the first error is the one
                // shown, and the window stays open unsaved.
                try { _engine.StartMicrophone(_initialMicDevice); } catch { }
                StatusText.Text = "Could not switch microphone: " + ex.Message;
                return;
            }
        }
        Storage.Save("app", _settings);
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}
