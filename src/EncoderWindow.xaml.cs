/*
 * Shows the live status of the given StreamEncoder and edits the settings object it owns. Settings
 * are copied into the controls once when the window is built. They are copied back and saved under
 * "encoder" only on a start click or when the window closes. A 500 ms timer polls the encoder to
 * repaint the status panel and the start/stop button.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using BroadcasterPro.Services;
using BroadcasterPro.Streaming;

namespace BroadcasterPro
{
    public partial class EncoderWindow : Window
    {
        private readonly StreamEncoder _enc;
        /// <summary>
        /// Assigned from enc.Settings and changed through a readonly field, so this is the
        /// encoder's own settings object and ApplySettings writes into it directly.
        /// </summary>
        private readonly EncoderSettings _settings;
        private readonly DispatcherTimer _timer;

        public EncoderWindow(StreamEncoder enc)
        {
            InitializeComponent();
            _enc = enc;
            _settings = enc.Settings;

            CmbBitrate.ItemsSource = new[] { 32, 48, 64, 96, 128, 160, 192, 256, 320 };
            LoadSettings();

            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _timer.Tick += (_, _) => RefreshStatus();
            _timer.Start();
            RefreshStatus();
        }

        private void LoadSettings()
        {
            // The enum value is used as the combo index, so the ServerType order must match the
            // order of CmbType's items.
            CmbType.SelectedIndex = (int)_settings.ServerType;
            TxtHost.Text = _settings.Host;
            TxtPort.Text = _settings.Port.ToString();
            TxtPassword.Password = _settings.Password;
            TxtAdmin.Password = _settings.AdminPassword;
            TxtMount.Text = _settings.Mount;
            TxtSid.Text = _settings.Sid.ToString();
            CmbBitrate.SelectedItem = _settings.Bitrate;
            // A stored bitrate that is not in the fixed list, for example 100, leaves nothing
            // selected, so 128 is chosen instead.
            if (CmbBitrate.SelectedItem == null) CmbBitrate.SelectedItem = 128;
            TxtName.Text = _settings.StreamName;
            TxtGenre.Text = _settings.Genre;
            TxtDesc.Text = _settings.Description;
            TxtUrl.Text = _settings.Url;
            ChkPublic.IsChecked = _settings.IsPublic;
            ChkReconnect.IsChecked = _settings.AutoReconnect;
            TxtRetry.Text = _settings.ReconnectDelaySeconds.ToString();
            ChkAutoStart.IsChecked = _settings.AutoStart;
            Type_Changed(null, null); // show or hide the fields for the server type
        }

        private void ApplySettings()
        {
            // SelectedIndex is -1 when nothing is chosen, and Math.Max maps that to the first
            // server type.
            _settings.ServerType = (ServerType)Math.Max(0, CmbType.SelectedIndex);
            _settings.Host = TxtHost.Text.Trim();
            // Port, server id and retry delay are overwritten only when they parse and fall in
            // range; otherwise the previous value stays. Port accepts 1 to 65534.
            if (int.TryParse(TxtPort.Text, out int port) && port > 0 && port < 65535) _settings.Port = port;
            _settings.Password = TxtPassword.Password;
            _settings.AdminPassword = TxtAdmin.Password;
            _settings.Mount = string.IsNullOrWhiteSpace(TxtMount.Text) ? "/stream" : TxtMount.Text.Trim();
            if (int.TryParse(TxtSid.Text, out int sid) && sid > 0) _settings.Sid = sid;
            if (CmbBitrate.SelectedItem is int b) _settings.Bitrate = b;
            _settings.StreamName = TxtName.Text;
            _settings.Genre = TxtGenre.Text;
            _settings.Description = TxtDesc.Text;
            _settings.Url = TxtUrl.Text;
            _settings.IsPublic = ChkPublic.IsChecked == true;
            _settings.AutoReconnect = ChkReconnect.IsChecked == true;
            if (int.TryParse(TxtRetry.Text, out int retry) && retry > 0) _settings.ReconnectDelaySeconds = retry;
            _settings.AutoStart = ChkAutoStart.IsChecked == true;
            // Runs on every start click and on every close.
            Storage.Save("encoder", _settings);
        }

        /// <summary>
        /// Index 0 shows only the mount field, index 2 shows the admin password and server id
        /// fields, and any other index hides all three.
        /// </summary>
        private void Type_Changed(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged can fire during InitializeComponent, before the named controls are
            // assigned.
            if (LblMount == null) return; // not initialized yet
            int i = CmbType.SelectedIndex;
            var vMount = i == 0 ? Visibility.Visible : Visibility.Collapsed;
            var vAdmin = i == 2 ? Visibility.Visible : Visibility.Collapsed;
            var vSid = i == 2 ? Visibility.Visible : Visibility.Collapsed;
            LblMount.Visibility = TxtMount.Visibility = vMount;
            LblAdmin.Visibility = TxtAdmin.Visibility = vAdmin;
            LblSid.Visibility = TxtSid.Visibility = vSid;
        }

        private void Start_Click(object sender, RoutedEventArgs e)
        {
            // Settings are applied only on start, so edits made while running are not applied by a
            // stop click.
            if (_enc.IsRunning) _enc.Stop(false);
            else { ApplySettings(); _enc.Start(); }
        }

        private void RefreshStatus()
        {
            TxtState.Text = _enc.StatusText;
            // The LED brush comes from window resources, and any state not listed uses Muted.
            Led.Fill = _enc.State switch
            {
                EncoderState.Connected => (Brush)FindResource("Green"),
                EncoderState.Connecting or EncoderState.Reconnecting => (Brush)FindResource("Amber"),
                EncoderState.Failed => (Brush)FindResource("Red"),
                _ => (Brush)FindResource("Muted"),
            };
            // Every figure shows a dash unless connected, and a negative listener count also shows
            // a dash.
            bool live = _enc.State == EncoderState.Connected;
            TxtKbps.Text = live ? $"{_enc.CurrentKbps:0} kbps" : "—";
            TxtListeners.Text = live && _enc.Listeners >= 0 ? _enc.Listeners.ToString() : "—";
            // Uptime is cut to whole seconds and printed in constant format, so 3725.8 s shows as
            // 01:02:05.
            TxtUptime.Text = live && _enc.ConnectedSince is DateTime t ? TimeSpan.FromSeconds((int)(DateTime.Now - t).TotalSeconds).ToString("c") : "—";
            // For example, 5,242,880 bytes divided by 1024 twice shows as 5.0 MB.
            TxtSent.Text = live ? $"{_enc.BytesSent / 1024.0 / 1024.0:0.0} MB" : "—";
            BtnStart.Content = _enc.IsRunning ? "■ Stop broadcasting" : "● Start broadcasting";
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // closing the window is no reason to cut the broadcast; only save the settings
            _timer.Stop();
            // Saving here keeps edits even when no broadcast was started.
            ApplySettings();
        }
    }
}
