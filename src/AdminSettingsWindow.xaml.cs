/*
 * Shows the playout, AutoDJ, silence-recovery and Firebird settings in one dialog, filled from the
 * AppSettings, EncoderSettings and AudioEngine passed in and from Storage's current Firebird
 * configuration. Save_Click checks every numeric box through Number, which writes the first
 * failing field's message to StatusText and stops the save. Only when all fields pass are the
 * values copied onto the two settings objects and written with Storage.Save. ReadFirebird serves
 * both the connection test and the save. Setting DialogResult to true closes the dialog and
 * reports to the caller that the edits were kept.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using BroadcasterPro.Audio;
using BroadcasterPro.Services;
using BroadcasterPro.Streaming;

namespace BroadcasterPro;

public partial class AdminSettingsWindow : Window
{
    private readonly AppSettings _app;
    private readonly EncoderSettings _encoder;

    /// <summary>
    /// Selects the tab whose Header equals tab. With no match, the tab chosen in XAML stays
    /// selected.
    /// </summary>
    public AdminSettingsWindow(AppSettings app, EncoderSettings encoder, AudioEngine engine, string tab)
    {
        _app = app;
        _encoder = encoder;
        // Must run before any named control is used, because those fields stay null until the XAML
        // tree is built.
        InitializeComponent();
        foreach (TabItem item in Tabs.Items)
            if (Equals(item.Header, tab)) Tabs.SelectedItem = item;

        CmbWorkspace.ItemsSource = new[] { "Primal Players", "DJ Mode", "Waveforms", "4 Decks", "Big Library", "Mixer" };
        CmbWorkspace.SelectedItem = app.Workspace;
        CmbDevice.ItemsSource = new[] { "Default output" }.Concat(AudioEngine.GetDevices()).ToList();
        // Index 0 is the "Default output" entry, so a stored OutputDevice of -1 maps to index 0.
        // The clamp covers a stored device that no longer exists. For example, OutputDevice 2 with
        // two devices gives 3 items, and Clamp(3, 0, 2) selects the last device.
        CmbDevice.SelectedIndex = Math.Clamp(app.OutputDevice + 1, 0, CmbDevice.Items.Count - 1);
        // Crossfade and master volume are read from the running engine, but Save_Click writes them
        // only to _app.
        TxtXfade.Text = engine.CrossfadeSeconds.ToString();
        TxtMaster.Text = engine.MasterVolume.ToString();
        TxtMetadata.Text = encoder.MetadataTemplate;

        ChkAutoAdvance.IsChecked = app.AutoAdvance;
        ChkAutoDj.IsChecked = app.AutoDjEnabled;
        ChkAutoQueue.IsChecked = app.AutoQueueEnabled;
        TxtQueueTarget.Text = app.AutoQueueTarget.ToString();
        ChkRepeat.IsChecked = app.RepeatPlaylist;
        ChkRotateGenres.IsChecked = app.AutoDjRotateGenres;
        ChkArtistSeparation.IsChecked = app.AutoDjArtistSeparation;
        // Clamped to the same 0 to 12 range that Save_Click enforces, so the dialog never opens
        // with a value it would then refuse.
        TxtArtistSeparation.Text = Math.Clamp(app.AutoDjArtistSeparationTracks, 0, 12).ToString();
        TxtRecentAvoid.Text = app.AutoDjRecentTrackAvoidance.ToString();
        ChkDetectSilence.IsChecked = app.AutoDetectTrackSilence;
        ChkSilenceRecovery.IsChecked = app.SilenceRecoveryEnabled;
        TxtSilenceSeconds.Text = app.SilenceRecoverySeconds.ToString();
        TxtSilenceThreshold.Text = app.SilenceRecoveryThresholdDb.ToString();
        TxtSilenceCooldown.Text = app.SilenceRecoveryCooldownSeconds.ToString();

        var fb = Storage.FirebirdConfiguration;
        ChkFbEnabled.IsChecked = fb.Enabled;
        TxtFbServer.Text = fb.Server;
        TxtFbPort.Text = fb.Port.ToString();
        TxtFbDatabase.Text = fb.Database;
        TxtFbUser.Text = fb.User;
        TxtFbPassword.Password = fb.Password;
        ChkFbCreate.IsChecked = fb.CreateDatabaseIfMissing;
        TxtDbStatus.Text = Storage.DatabaseStatus;
    }

    /// <summary>
    /// The range check includes both ends. With whole set, any fractional part fails, so "2.5" is
    /// refused where a whole number is required. On failure, value may still hold the parsed
    /// number, but callers stop at the false return.
    /// </summary>
    private bool Number(TextBox box, string name, double min, double max, bool whole, out double value)
    {
        if (double.TryParse(box.Text, out value) && value >= min && value <= max && (!whole || value % 1 == 0)) return true;
        StatusText.Text = $"{name} must be a {(whole ? "whole number" : "number")} from {min} to {max}.";
        return false;
    }

    /// <summary>
    /// Returns null when the port is invalid, and Number has already shown the reason. Text fields
    /// are trimmed but the password is not.
    /// </summary>
    private FirebirdSettings? ReadFirebird() => Number(TxtFbPort, "Firebird port", 1, 65535, true, out double port)
        ? new FirebirdSettings
        {
            Enabled = ChkFbEnabled.IsChecked == true, Server = TxtFbServer.Text.Trim(), Port = (int)port,
            Database = TxtFbDatabase.Text.Trim(), User = TxtFbUser.Text.Trim(), Password = TxtFbPassword.Password,
            CreateDatabaseIfMissing = ChkFbCreate.IsChecked == true
        }
        : null;

    private void Test_Click(object sender, RoutedEventArgs e)
    {
        if (ReadFirebird() is not FirebirdSettings fb) return;
        try { Storage.TestFirebirdConnection(fb); StatusText.Text = "Firebird connection succeeded."; }
        catch (Exception ex) { StatusText.Text = "Firebird connection failed: " + ex.Message; }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // The || chain stops at the first invalid field, so only that field's message is shown and
        // nothing is saved.
        if (!Number(TxtXfade, "Crossfade", 0, 10, false, out double xfade)
            || !Number(TxtMaster, "Master volume", 0, 1.5, false, out double master)
            || !Number(TxtQueueTarget, "Tracks to keep queued", 1, 20, true, out double queueTarget)
            || !Number(TxtArtistSeparation, "Tracks between the same artist", 0, 12, true, out double separation)
            || !Number(TxtRecentAvoid, "Recent tracks to avoid", 0, 30, true, out double recent)
            || !Number(TxtSilenceSeconds, "Silence time", 1, 300, false, out double silenceSeconds)
            || !Number(TxtSilenceThreshold, "Silence threshold", -96, 0, false, out double threshold)
            || !Number(TxtSilenceCooldown, "Silence recovery cooldown", 0, 3600, false, out double cooldown)
            || ReadFirebird() is not FirebirdSettings fb) return;
        // Storage.ConfigureFirebird rejects an empty database path even with Firebird off: apply only changed settings.
        if (JsonSerializer.Serialize(fb) != JsonSerializer.Serialize(Storage.FirebirdConfiguration))
        {
            // A refused Firebird configuration returns before any other setting is touched, so a
            // failed save changes nothing. The JSON comparison above covers every public property,
            // password included.
            try { Storage.ConfigureFirebird(fb); }
            catch (Exception ex) { StatusText.Text = ex.Message; return; }
        }

        // SelectedItem is null when the stored workspace is not in the list, and then the previous
        // workspace is kept.
        if (CmbWorkspace.SelectedItem is string workspace) _app.Workspace = workspace;
        // Reverses the +1 mapping from the constructor, so "Default output" is stored as -1.
        _app.OutputDevice = CmbDevice.SelectedIndex - 1;
        _app.CrossfadeSeconds = xfade;
        _app.MasterVolume = master;
        _encoder.MetadataTemplate = TxtMetadata.Text.Trim();
        _app.AutoAdvance = ChkAutoAdvance.IsChecked == true;
        _app.AutoDjEnabled = ChkAutoDj.IsChecked == true;
        _app.AutoQueueEnabled = ChkAutoQueue.IsChecked == true;
        // These casts are exact because Number has already required whole values.
        _app.AutoQueueTarget = (int)queueTarget;
        _app.RepeatPlaylist = ChkRepeat.IsChecked == true;
        _app.AutoDjRotateGenres = ChkRotateGenres.IsChecked == true;
        _app.AutoDjArtistSeparation = ChkArtistSeparation.IsChecked == true;
        _app.AutoDjArtistSeparationTracks = (int)separation;
        _app.AutoDjRecentTrackAvoidance = (int)recent;
        _app.AutoDetectTrackSilence = ChkDetectSilence.IsChecked == true;
        _app.SilenceRecoveryEnabled = ChkSilenceRecovery.IsChecked == true;
        _app.SilenceRecoverySeconds = silenceSeconds;
        _app.SilenceRecoveryThresholdDb = threshold;
        _app.SilenceRecoveryCooldownSeconds = cooldown;
        Storage.Save("app", _app);
        Storage.Save("encoder", _encoder);
        // Set only after both saves, so the caller sees true only when everything was stored.
        DialogResult = true;
    }
}
