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
        private readonly EncoderSettings _s;
        private readonly DispatcherTimer _timer;

        public EncoderWindow(StreamEncoder enc)
        {
            InitializeComponent();
            _enc = enc;
            _s = enc.Settings;

            CmbBitrate.ItemsSource = new[] { 32, 48, 64, 96, 128, 160, 192, 256, 320 };
            LoadSettings();

            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _timer.Tick += (_, _) => RefreshStatus();
            _timer.Start();
            RefreshStatus();
        }

        private void LoadSettings()
        {
            CmbType.SelectedIndex = (int)_s.ServerType;
            TxtHost.Text = _s.Host;
            TxtPort.Text = _s.Port.ToString();
            TxtPassword.Password = _s.Password;
            TxtAdmin.Password = _s.AdminPassword;
            TxtMount.Text = _s.Mount;
            TxtSid.Text = _s.Sid.ToString();
            CmbBitrate.SelectedItem = _s.Bitrate;
            if (CmbBitrate.SelectedItem == null) CmbBitrate.SelectedItem = 128;
            TxtName.Text = _s.StreamName;
            TxtGenre.Text = _s.Genre;
            TxtDesc.Text = _s.Description;
            TxtUrl.Text = _s.Url;
            ChkPublic.IsChecked = _s.IsPublic;
            ChkReconnect.IsChecked = _s.AutoReconnect;
            TxtRetry.Text = _s.ReconnectDelaySeconds.ToString();
            ChkAutoStart.IsChecked = _s.AutoStart;
            Type_Changed(null, null); // показать/скрыть поля под тип сервера
        }

        private void ApplySettings()
        {
            _s.ServerType = (ServerType)Math.Max(0, CmbType.SelectedIndex);
            _s.Host = TxtHost.Text.Trim();
            if (int.TryParse(TxtPort.Text, out int port) && port > 0 && port < 65535) _s.Port = port;
            _s.Password = TxtPassword.Password;
            _s.AdminPassword = TxtAdmin.Password;
            _s.Mount = string.IsNullOrWhiteSpace(TxtMount.Text) ? "/stream" : TxtMount.Text.Trim();
            if (int.TryParse(TxtSid.Text, out int sid) && sid > 0) _s.Sid = sid;
            if (CmbBitrate.SelectedItem is int b) _s.Bitrate = b;
            _s.StreamName = TxtName.Text;
            _s.Genre = TxtGenre.Text;
            _s.Description = TxtDesc.Text;
            _s.Url = TxtUrl.Text;
            _s.IsPublic = ChkPublic.IsChecked == true;
            _s.AutoReconnect = ChkReconnect.IsChecked == true;
            if (int.TryParse(TxtRetry.Text, out int retry) && retry > 0) _s.ReconnectDelaySeconds = retry;
            _s.AutoStart = ChkAutoStart.IsChecked == true;
            Storage.Save("encoder", _s);
        }

        private void Type_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (LblMount == null) return; // ещё не инициализировано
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
            if (_enc.IsRunning) _enc.Stop(false);
            else { ApplySettings(); _enc.Start(); }
        }

        private void RefreshStatus()
        {
            TxtState.Text = _enc.StatusText;
            Led.Fill = _enc.State switch
            {
                EncoderState.Connected => (Brush)FindResource("Green"),
                EncoderState.Connecting or EncoderState.Reconnecting => (Brush)FindResource("Amber"),
                EncoderState.Failed => (Brush)FindResource("Red"),
                _ => (Brush)FindResource("Muted"),
            };
            bool live = _enc.State == EncoderState.Connected;
            TxtKbps.Text = live ? $"{_enc.CurrentKbps:0} kbps" : "—";
            TxtListeners.Text = live && _enc.Listeners >= 0 ? _enc.Listeners.ToString() : "—";
            TxtUptime.Text = live && _enc.ConnectedSince is DateTime t ? TimeSpan.FromSeconds((int)(DateTime.Now - t).TotalSeconds).ToString("c") : "—";
            TxtSent.Text = live ? $"{_enc.BytesSent / 1024.0 / 1024.0:0.0} MB" : "—";
            BtnStart.Content = _enc.IsRunning ? "■ Stop broadcasting" : "● Start broadcasting";
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // закрытие окна — не повод рвать эфир; только сохраняем настройки
            _timer.Stop();
            ApplySettings();
        }
    }
}
