/*
 * The constructor builds the main window's state from stored settings and connects it to the audio
 * engine. It loads app, encoder, cart, schedule, history, library and playlist data through
 * Storage, and writes first-run layout defaults back once. It then copies the saved levels and
 * processing settings into the AudioEngine and its decks before it binds the deck panels and
 * lists. The schedule and playlist collections save themselves whenever items are added or
 * removed. Controls are filled from settings while _init is true, and output, encoder autostart,
 * automation and the 100 ms timer start only after _init is cleared.
 */
using BroadcasterPro.Audio;
using BroadcasterPro.Controls;
using BroadcasterPro.Models;
using BroadcasterPro.Services;
using BroadcasterPro.Streaming;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;

namespace BroadcasterPro;

public partial class MainWindow : Window
{
    private readonly LibraryService _library = new();
    private readonly ObservableCollection<Track> _playlist = [];
    private readonly ObservableCollection<Track> _libraryItems = [];
    /// <summary>
    /// Holds at most the 200 newest history entries at startup, newest first.
    /// </summary>
    private readonly ObservableCollection<PlayHistoryEntry> _history;
    /// <summary>
    /// LibraryList binds to this sorted, filtered view, not to _libraryItems directly.
    /// </summary>
    private readonly ICollectionView _libraryView;
    private readonly AppSettings _app;
    private readonly EncoderSettings _encSettings;
    /// <summary>
    /// Padded to at least eight slots at startup; any extra stored slots are kept.
    /// </summary>
    private readonly List<CartSlot> _carts;
    private readonly ObservableCollection<ScheduleEvent> _schedule;
    private readonly AudioEngine _engine;
    private readonly StreamEncoder _encoder;
    private DateTime _nextLicenseCheckUtc = DateTime.UtcNow;
    private readonly DispatcherTimer _timer;
    private LicenseStatus _licenseStatus;
    private readonly Random _random = new();
    private int _lastIndex = -1;
    private readonly SilenceRecoveryMonitor _silenceMonitor = new();
    private EncoderWindow? _encWindow;
    private ScheduleWindow? _scheduleWindow;
    private ProcessingWindow? _processingWindow;
    private VoiceFxWindow? _voiceFxWindow;
    private HistoryWindow? _historyWindow;
    private Track? _current;
    private int _tick;
    private int _lastDroppedCart = -1;
    private string _workspace = "Primal Players";
    /// <summary>
    /// True while the constructor pushes saved values into controls; it is cleared just before
    /// audio output starts.
    /// </summary>
    private bool _init = true;
    private Point _dragStart;
    private DateTime _cartDropAt;
    private bool _inlineTalkHeld;
    private bool _inlineTalkStartedInput;
    private bool _inlineAutoGain;
    private bool _updatingPanelMenu;
    private bool _updatingAutomationMode;
    private Point _panelDragStart;
    private Point _studioPanelDragStart;

    public MainWindow(LicenseStatus licenseStatus)
    {
        InitializeComponent();
        _licenseStatus = licenseStatus;
        UpdateLicenseTitle();
        // Runs before every Storage.Load and Storage.Save call in the constructor.
        Storage.Initialize();
        _app = Storage.Load<AppSettings>("app");
        // First run only: sets a default panel layout and workspace, then saves the flag so later
        // launches keep the stored layout.
        if (!_app.StartupLayoutConfigured)
        {
            _app.Workspace = "Primal Players";
            _app.ShowQueue = true;
            _app.ShowLibrary = true;
            _app.ShowHistory = false;
            _app.ShowCartWall = false;
            _app.ShowEncoder = false;
            _app.ShowVoiceFx = true;
            _app.ShowDeckA = true;
            _app.ShowDeckB = true;
            _app.StartupLayoutConfigured = true;
            Storage.Save("app", _app);
        }
        // The normalized name is written back into _app before it is applied, so _app holds the
        // same theme that is shown.
        _app.Theme = ThemeManager.Normalize(_app.Theme);
        ThemeManager.Apply(_app.Theme);
        _encSettings = Storage.Load<EncoderSettings>("encoder");
        // A missing or short cart list is padded with empty slots up to eight; for example, five
        // stored slots gain three blank ones.
        _carts = Storage.Load<List<CartSlot>>("carts");
        while (_carts.Count < 8) _carts.Add(new CartSlot());

        _schedule = new ObservableCollection<ScheduleEvent>(Storage.Load<List<ScheduleEvent>>("schedule"));
        // Saves only on add, remove, move or reset. Edits to an event's properties do not raise
        // CollectionChanged, so ScheduleWindow saves separately after cell edits.
        _schedule.CollectionChanged += (_, _) => Storage.Save("schedule", _schedule.ToList());

        // Only the 200 most recent entries by PlayedAt are kept in memory, newest first; older
        // stored entries stay out of the list.
        _history = new ObservableCollection<PlayHistoryEntry>(Storage.Load<List<PlayHistoryEntry>>("history").OrderByDescending(h => h.PlayedAt).Take(200));
        HistoryList.ItemsSource = _history;

        // Auto DJ turns AutoAdvance on in the engine even when the plain AutoAdvance setting is
        // off. RequestNext gives the engine GetNextTrack for pulling the following track.
        _engine = new AudioEngine
        {
            CrossfadeSeconds = _app.CrossfadeSeconds,
            AutoAdvance = _app.AutoAdvance || _app.AutoDjEnabled,
            MasterVolume = (float)_app.MasterVolume,
            MicVolume = (float)_app.MicVolume,
            RequestNext = GetNextTrack
        };
        // The music processor receives the master EQ, limiter and compressor settings.
        _engine.Processor.LowGain = (float)_app.EqLow;
        _engine.Processor.MidGain = (float)_app.EqMid;
        _engine.Processor.HighGain = (float)_app.EqHigh;
        _engine.Processor.LimiterEnabled = _app.LimiterEnabled;
        _engine.Processor.CompressorEnabled = _app.CompressorEnabled;
        _engine.VoiceProcessor.LowGain = (float)_app.VoiceEqLow;
        _engine.VoiceProcessor.MidGain = (float)_app.VoiceEqMid;
        _engine.VoiceProcessor.HighGain = (float)_app.VoiceEqHigh;
        _engine.VoiceProcessor.SubGainDb = (float)_app.VoiceEqSubDb;
        _engine.VoiceProcessor.AirGainDb = (float)_app.VoiceEqAirDb;
        _engine.VoiceProcessor.LowCrossoverHz = (float)_app.VoiceEqLowCrossoverHz;
        _engine.VoiceProcessor.HighCrossoverHz = (float)_app.VoiceEqHighCrossoverHz;
        _engine.VoiceProcessor.CompressorEnabled = _app.VoiceCompressorEnabled;
        _engine.VoiceProcessor.NoiseGateEnabled = _app.VoiceGateEnabled;
        _engine.VoiceProcessor.GateThresholdDb = (float)_app.VoiceGateThresholdDb;
        _engine.VoiceProcessor.HighPassEnabled = _app.VoiceHighPassEnabled;
        _engine.VoiceProcessor.HighPassHz = (float)_app.VoiceHighPassHz;
        _engine.VoiceProcessor.CompressorThresholdDb = (float)_app.VoiceCompressorThresholdDb;
        _engine.VoiceProcessor.CompressorRatio = (float)_app.VoiceCompressorRatio;
        _engine.VoiceProcessor.MakeupGainDb = (float)_app.VoiceMakeupGainDb;
        // The cue voice chain receives the same saved voice values as VoiceProcessor, field for
        // field.
        _engine.VoiceCueProcessor.LowGain = (float)_app.VoiceEqLow;
        _engine.VoiceCueProcessor.MidGain = (float)_app.VoiceEqMid;
        _engine.VoiceCueProcessor.HighGain = (float)_app.VoiceEqHigh;
        _engine.VoiceCueProcessor.SubGainDb = (float)_app.VoiceEqSubDb;
        _engine.VoiceCueProcessor.AirGainDb = (float)_app.VoiceEqAirDb;
        _engine.VoiceCueProcessor.LowCrossoverHz = (float)_app.VoiceEqLowCrossoverHz;
        _engine.VoiceCueProcessor.HighCrossoverHz = (float)_app.VoiceEqHighCrossoverHz;
        _engine.VoiceCueProcessor.CompressorEnabled = _app.VoiceCompressorEnabled;
        _engine.VoiceCueProcessor.NoiseGateEnabled = _app.VoiceGateEnabled;
        _engine.VoiceCueProcessor.GateThresholdDb = (float)_app.VoiceGateThresholdDb;
        _engine.VoiceCueProcessor.HighPassEnabled = _app.VoiceHighPassEnabled;
        _engine.VoiceCueProcessor.HighPassHz = (float)_app.VoiceHighPassHz;
        _engine.VoiceCueProcessor.CompressorThresholdDb = (float)_app.VoiceCompressorThresholdDb;
        _engine.VoiceCueProcessor.CompressorRatio = (float)_app.VoiceCompressorRatio;
        _engine.VoiceCueProcessor.MakeupGainDb = (float)_app.VoiceMakeupGainDb;
        _engine.VoiceDucking.Enabled = _app.VoiceDuckingEnabled;
        // The ducking amount is clamped to 0–0.9, so a stored 1.2 becomes 0.9.
        _engine.VoiceDucking.Amount = (float)Math.Clamp(_app.VoiceDuckingAmount, 0, 0.9);
        _engine.Crossfader = (float)_app.Crossfader;
        _engine.DeckA.Volume = (float)_app.DeckAVolume;
        _engine.DeckB.Volume = (float)_app.DeckBVolume;
        _engine.DeckA.EqLow = (float)_app.DeckAEqLow;
        _engine.DeckA.EqMid = (float)_app.DeckAEqMid;
        _engine.DeckA.EqHigh = (float)_app.DeckAEqHigh;
        _engine.DeckB.EqLow = (float)_app.DeckBEqLow;
        _engine.DeckB.EqMid = (float)_app.DeckBEqMid;
        _engine.DeckB.EqHigh = (float)_app.DeckBEqHigh;
        _engine.DeckC.Volume = (float)_app.DeckCVolume;
        _engine.DeckD.Volume = (float)_app.DeckDVolume;
        _engine.NowPlayingChanged += OnNowPlaying;
        // Engine error text is posted through the dispatcher so that TxtStatus is only touched on
        // the UI thread.
        _engine.Error += m => Dispatcher.BeginInvoke(() => TxtStatus.Text = m);

        _encoder = new StreamEncoder(_encSettings);
        _engine.AddEncoder(_encoder);

        // Decks A and B each get two panels, one for the two-deck layout and one for the four-deck
        // layout, and both panels are bound to the same engine deck.
        DeckUiA.Init(_engine.DeckA, _engine, "DECK A");
        DeckUiB.Init(_engine.DeckB, _engine, "DECK B");
        DeckUiA4.Init(_engine.DeckA, _engine, "DECK A");
        DeckUiB4.Init(_engine.DeckB, _engine, "DECK B");
        DeckUiC.Init(_engine.DeckC, _engine, "DECK C");
        DeckUiD.Init(_engine.DeckD, _engine, "DECK D");
        // Marker edits on any panel go to the library, and drops onto any deck go through one
        // shared handler.
        foreach (var deck in new[] { DeckUiA, DeckUiB, DeckUiA4, DeckUiB4, DeckUiC, DeckUiD })
        {
            deck.MarkersChanged += _library.UpdateMarkers;
            deck.DropRequested += Deck_DropRequested;
        }
        RegisterStudioPanelHeader(DeckUiA.TxtDeck, "Deck A");
        RegisterStudioPanelHeader(DeckUiB.TxtDeck, "Deck B");
        RegisterStudioPanelHeader(TxtMixerHeader, "Mixer");
        RegisterStudioPanelHeader(TxtVoiceFxHeader, "Voice FX");
        RegisterFourDeckHeader(DeckUiA4.TxtDeck, "4 Deck A");
        RegisterFourDeckHeader(DeckUiB4.TxtDeck, "4 Deck B");
        RegisterFourDeckHeader(DeckUiC.TxtDeck, "4 Deck C");
        RegisterFourDeckHeader(DeckUiD.TxtDeck, "4 Deck D");
        DeckUiA.VolumeChanged += DeckPanel_VolumeChanged;
        DeckUiB.VolumeChanged += DeckPanel_VolumeChanged;
        DeckUiA4.VolumeChanged += DeckPanel_VolumeChanged;
        DeckUiB4.VolumeChanged += DeckPanel_VolumeChanged;
        // The four-deck layout panels use the compact form.
        DeckUiA4.SetCompact(true);
        DeckUiB4.SetCompact(true);
        DeckUiC.SetCompact(true);
        DeckUiD.SetCompact(true);

        _library.Load();
        foreach (var track in _library.Tracks) _libraryItems.Add(track);
        // The default view sorts by Artist, then Title, and hides items that FilterLibrary
        // rejects.
        _libraryView = CollectionViewSource.GetDefaultView(_libraryItems);
        _libraryView.SortDescriptions.Add(new SortDescription(nameof(Track.Artist), ListSortDirection.Ascending));
        _libraryView.SortDescriptions.Add(new SortDescription(nameof(Track.Title), ListSortDirection.Ascending));
        _libraryView.Filter = FilterLibrary;
        LibraryList.ItemsSource = _libraryView;
        // The saved playlist is loaded before the CollectionChanged handler is attached, so
        // loading does not trigger a save for each track.
        foreach (var track in Storage.Load<List<Track>>("playlist")) _playlist.Add(track);
        PlaylistList.ItemsSource = _playlist;
        // From here on, any playlist change refreshes the info display and writes the whole
        // playlist back to storage.
        _playlist.CollectionChanged += (_, _) => { UpdateInfo(); Storage.Save("playlist", _playlist.ToList()); };
        TxtStatus.Text = Storage.DatabaseStatus;   // after the loads: it names a state file that could not be read

        SldXfade.Value = _app.CrossfadeSeconds;
        TxtXfade.Text = $"{_app.CrossfadeSeconds:0} s";
        // Settings without a stored AutomationMode get one from the boolean flags, with Auto DJ
        // taking priority over Auto Queue; for example, AutoDj false and AutoQueue true gives Auto
        // Queue.
        _app.AutomationMode ??= _app.AutoDjEnabled ? "Auto DJ" : _app.AutoQueueEnabled ? "Auto Queue" : "Manual";
        // Maps the mode name to a combo index: Manual is 0, Auto Queue is 1 and Auto DJ is 2;
        // unknown names fall back to Manual.
        CmbAutomationMode.SelectedIndex = _app.AutomationMode switch { "Auto DJ" => 2, "Auto Queue" => 1, _ => 0 };
        ChkAuto.IsChecked = _app.AutoAdvance;
        ChkAutoDj.IsChecked = _app.AutoDjEnabled;
        ChkAutoQueue.IsChecked = _app.AutoQueueEnabled;
        MenuAutoAdvance.IsChecked = _app.AutoAdvance;
        MenuAutoDj.IsChecked = _app.AutoDjEnabled;
        MenuAutoQueue.IsChecked = _app.AutoQueueEnabled;
        MenuRepeat.IsChecked = _app.RepeatPlaylist;
        SldMaster.Value = _app.MasterVolume;
        // The DJ-mode master slider and its percent label mirror the main master slider; a value
        // of 0.8 shows as 80%.
        SldDjMaster.Value = SldMaster.Value;
        DjMasterValue.Text = $"{SldMaster.Value * 100:0}%";
        SldInlineMusic.Value = _app.MasterVolume;
        // Stored values are clamped before they reach the sliders: mic allows up to 2.0, decks
        // 0–1, and the crossfader −1 to 1.
        SldInlineMic.Value = Math.Clamp(_app.MicVolume, 0.0, 2.0);
        SldDeckA.Value = Math.Clamp(_app.DeckAVolume, 0.0, 1.0);
        SldDeckB.Value = Math.Clamp(_app.DeckBVolume, 0.0, 1.0);
        // The chained assignment copies the clamped deck A level to the four-deck slider and the
        // DJ-mode slider.
        SldDeckA4.Value = SldDjDeckA.Value = SldDeckA.Value;
        SldDeckB4.Value = SldDjDeckB.Value = SldDeckB.Value;
        DjAEqLow.Value = _engine.DeckA.EqLow;
        DjAEqMid.Value = _engine.DeckA.EqMid;
        DjAEqHigh.Value = _engine.DeckA.EqHigh;
        DjBEqLow.Value = _engine.DeckB.EqLow;
        DjBEqMid.Value = _engine.DeckB.EqMid;
        DjBEqHigh.Value = _engine.DeckB.EqHigh;
        SldDeckC.Value = Math.Clamp(_app.DeckCVolume, 0.0, 1.0);
        SldDeckD.Value = Math.Clamp(_app.DeckDVolume, 0.0, 1.0);
        SldCrossfader.Value = Math.Clamp(_app.Crossfader, -1.0, 1.0);
        SldCrossfader4.Value = SldDjCrossfader.Value = SldCrossfader.Value;
        // Index 0 is the default output, so a device at engine index n sits at combo index n + 1.
        CmbDevice.Items.Add("Default output");
        foreach (var d in AudioEngine.GetDevices()) CmbDevice.Items.Add(d);
        // The stored device index is shifted by one and clamped to the list. A stored −1 selects
        // Default output, and a stored 5 with only three devices selects index 3, the last one.
        CmbDevice.SelectedIndex = Math.Clamp(_app.OutputDevice + 1, 0, CmbDevice.Items.Count - 1);
        _init = false;
        ChkInlineAir.IsChecked = _engine.MicAir;
        ChkInlineCue.IsChecked = _engine.MicCue;
        UpdateInlineVoiceFxState();
        UpdateInfo();
        RefreshCarts();
        // Subtracting one turns the combo index back into an engine device index, or −1 for the
        // default output.
        _engine.StartOutput(CmbDevice.SelectedIndex - 1);
        if (_encSettings.AutoStart) _encoder.Start();
        // The auto queue is filled and Auto DJ is started only after output is running.
        if (_app.AutoQueueEnabled) MaintainAutoQueue();
        if (_app.AutoDjEnabled) StartAutoDj();
        // DispatcherTimer raises Tick on the UI thread, here every 100 ms.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        _timer.Tick += Tick;
        _timer.Start();
        UpdateThemeChecks();
        UpdatePanelMenuChecks();
        ApplyPanelOrder(bigLibrary: false);
        ApplyStudioPanelOrder();
        ApplyFourDeckPanelOrder();
        // Only the six known workspace names are accepted; any other stored name falls back to
        // Primal Players.
        SetWorkspace(new[] { "Primal Players", "DJ Mode", "Waveforms", "4 Decks", "Big Library", "Mixer" }.Contains(_app.Workspace) ? _app.Workspace : "Primal Players");
    }
}
