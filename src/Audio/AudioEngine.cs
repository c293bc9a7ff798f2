using System;
using System.Collections.Generic;
using System.Linq;
using BroadcasterPro.Models;
using BroadcasterPro.Streaming;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace BroadcasterPro.Audio
{
    /// <summary>
    /// Console-style engine. Four source decks and a cart deck are mixed with
    /// the processed microphone, run through the broadcast processor and the
    /// master fader, then sent to the stream encoders, the station recorder and
    /// the local output device.
    ///
    /// The local output also carries a cue mix: the microphone cue path and
    /// each deck's cue feed, alongside the master.
    /// </summary>
    public sealed class AudioEngine : IDisposable
    {
        public Deck DeckA { get; } = new Deck("A");
        public Deck DeckB { get; } = new Deck("B");
        public Deck DeckC { get; } = new Deck("C");
        public Deck DeckD { get; } = new Deck("D");
        public Deck CartDeck { get; } = new Deck("Cart");
        public Deck Active { get; private set; }

        private readonly MixingSampleProvider _mixer;       // source decks → crossfader
        private readonly BroadcastProcessor _voiceProcessor;
        private readonly VoiceDuckingSampleProvider _voiceDucking;
        private readonly BroadcastProcessor _voiceCueProcessor;
        private readonly BroadcastProcessor _processor;     // EQ / dynamics
        private readonly VolumeSampleProvider _master;
        private readonly TapSampleProvider _tap;
        private VolumeSampleProvider _deviceOutput;
        private bool _deviceMuted;
        private float _deviceVolumeBeforeMute = 1f;
        private readonly object _outLock = new object();
        private WaveOutEvent _out;
        private System.Threading.Timer _clock;   // pulls the air chain while no device plays it
        private readonly System.Threading.SynchronizationContext _ui = System.Threading.SynchronizationContext.Current;

        // On-air recording
        private readonly object _recordLock = new object();
        private readonly VoiceTrackRecorder _voiceTrackRecorder = new VoiceTrackRecorder();
        private WaveFileWriter _recorder;

        // Microphone source and full-level cue path.
        private readonly BufferedWaveProvider _micBuffer;
        private readonly BufferedWaveProvider _micCueBuffer;
        private readonly VolumeSampleProvider _micGain, _micCueGain;
        private readonly CueSampleBuffer _deckCueA;
        private readonly CueSampleBuffer _deckCueB;
        private readonly CueSampleBuffer _deckCueC;
        private readonly CueSampleBuffer _deckCueD;
        private bool _micCue;   // also send the mic to the cue/PFL output
        private float _micVolume = 1f;
        private bool _micAir = true;
        private float _micPeak, _micPeakLeft, _micPeakRight;
        private WaveInEvent _micInput;

        public double CrossfadeSeconds { get; set; } = 4.0;
        /// <summary>Automatically start the next requested track when the active
        /// one nears its end. Tracks from a scheduled block chain regardless.</summary>
        public bool AutoAdvance { get; set; } = true;
        /// <summary>
        /// Reads and writes the master fader directly, so the value sits after the processor and
        /// before the taps.
        /// </summary>
        public float MasterVolume { get => _master.Volume; set => _master.Volume = value; }

        /// <summary>Feed the station output to the local device, or not (to avoid
        /// echo when the output is only there to go "on air").</summary>
        public bool DeviceMuted
        {
            get => _deviceMuted;
            set
            {
                if (_deviceMuted == value) return;

                if (value)
                {
                    // The current level is kept so unmuting restores it. Only the local device
                    // output is muted; the taps upstream keep feeding streams and recordings.
                    _deviceVolumeBeforeMute = _deviceOutput.Volume;
                    _deviceOutput.Volume = 0f;
                    _deviceMuted = true;
                }
                else
                {
                    _deviceOutput.Volume = Math.Max(0f, _deviceVolumeBeforeMute);
                    _deviceMuted = false;
                }
            }
        }

        /// <summary>Crossfader position: -1 = A/C only, 0 = centre, +1 = B/D only.</summary>
        /// <remarks>Equal-power law: at centre each deck is at -3 dB, so the
        /// combined level stays constant across the travel.</remarks>
        public float Crossfader
        {
            get => _crossfader;
            set
            {
                _crossfader = Math.Clamp(value, -1f, 1f);
                // Constant-power pair: cos/sin over a quarter circle
                double theta = (_crossfader + 1f) * Math.PI / 4.0;
                float left = (float)Math.Cos(theta), right = (float)Math.Sin(theta);
                // C follows A's side and D follows B's. The cart deck is not on the crossfader.
                DeckA.MixerGain = DeckC.MixerGain = left;
                DeckB.MixerGain = DeckD.MixerGain = right;
            }
        }
        /// <summary>Processor for the on-air mix, between the voice ducking stage
        /// and the master fader.</summary>
        public BroadcastProcessor Processor => _processor;
        public BroadcastProcessor VoiceProcessor => _voiceProcessor;
        public BroadcastProcessor VoiceCueProcessor => _voiceCueProcessor;
        public VoiceDuckingSampleProvider VoiceDucking => _voiceDucking;
        private float _crossfader;

        /// <summary>Fires when a new track goes on air (via trigger or auto-advance),
        /// so the UI can show what's playing.</summary>
        public event Action<Track> NowPlayingChanged;

        /// <summary>Playback, microphone and recording failures, as readable messages.</summary>
        public event Action<string> Error;

        /// <summary>Supplies the next track when the active one nears its end or finishes.</summary>
        public Func<Track> RequestNext { get; set; }

        public AudioEngine()
        {
            // ReadFully makes the mixer always return full buffers, silence when nothing plays, so
            // the air chain and device never see an end of stream. Every input must share DeckA's
            // format.
            _mixer = new MixingSampleProvider(DeckA.WaveFormat) { ReadFully = true };
            _mixer.AddMixerInput(DeckA);
            _mixer.AddMixerInput(DeckB);
            _mixer.AddMixerInput(DeckC);
            _mixer.AddMixerInput(DeckD);
            _mixer.AddMixerInput(CartDeck);

            // Air and cue paths each get their own buffer, because reading a buffered provider
            // consumes the samples. Overflow is discarded rather than thrown when a path is not
            // being read, keeping at most 2 s.
            _micBuffer = new BufferedWaveProvider(new WaveFormat(44100, 16, 2))
            {
                DiscardOnBufferOverflow = true,
                BufferDuration = TimeSpan.FromSeconds(2),
            };
            _micCueBuffer = new BufferedWaveProvider(new WaveFormat(44100, 16, 2))
            {
                DiscardOnBufferOverflow = true,
                BufferDuration = TimeSpan.FromSeconds(2),
            };
            _micGain = new VolumeSampleProvider(_micBuffer.ToSampleProvider()) { Volume = 1f };
            // Starting gains match the field defaults: air on at volume 1, cue off.
            _micCueGain = new VolumeSampleProvider(_micCueBuffer.ToSampleProvider()) { Volume = 0f };
            _voiceCueProcessor = new BroadcastProcessor(_micCueGain);

            _deckCueA = new CueSampleBuffer(DeckA.WaveFormat, 3);
            _deckCueB = new CueSampleBuffer(DeckB.WaveFormat, 3);
            _deckCueC = new CueSampleBuffer(DeckC.WaveFormat, 3);
            _deckCueD = new CueSampleBuffer(DeckD.WaveFormat, 3);
            // Each source deck's cue feed is written to its own buffer, which the local cue mix
            // reads. The cart deck has no cue path.
            DeckA.CueSink = _deckCueA.Write;
            DeckB.CueSink = _deckCueB.Write;
            DeckC.CueSink = _deckCueC.Write;
            DeckD.CueSink = _deckCueD.Write;

            // Air chain: decks + processed mic → ducking → processor → master.
            _voiceProcessor = new BroadcastProcessor(_micGain);
            _voiceDucking = new VoiceDuckingSampleProvider(_mixer, _voiceProcessor);
            _processor = new BroadcastProcessor(_voiceDucking);
            _master = new VolumeSampleProvider(_processor);
            _tap = new TapSampleProvider(_master)
            {
                CaptureEnabled = () => _encoders.Any(encoder => encoder.IsRunning) || IsRecording,
                PcmSink = pcm =>
                {
                    // _encoders is replaced, never modified, so this loop works on a fixed array
                    // even if AddEncoder runs meanwhile.
                    foreach (var encoder in _encoders)
                    {
                        encoder.Feed(pcm);
                    }

                    // After a failed write the recorder is closed and dropped, so later buffers do
                    // not retry and IsRecording turns false. The error is raised outside the lock
                    // so handlers never run while holding it.
                    Exception failure = null;
                    lock (_recordLock)
                    {
                        try
                        {
                            _recorder?.Write(pcm, 0, pcm.Length);
                        }
                        catch (Exception ex)
                        {
                            failure = ex;
                            try { _recorder?.Dispose(); } catch { }
                            _recorder = null;
                        }
                    }
                    if (failure != null) Error?.Invoke("Station recording failed: " + failure.Message);
                },
            };

            // Local output: master plus the cue paths.
            var cueMix = new MixingSampleProvider(DeckA.WaveFormat) { ReadFully = true };
            cueMix.AddMixerInput(_tap);
            cueMix.AddMixerInput(_voiceCueProcessor);
            cueMix.AddMixerInput(_deckCueA);
            cueMix.AddMixerInput(_deckCueB);
            cueMix.AddMixerInput(_deckCueC);
            cueMix.AddMixerInput(_deckCueD);
            // Voice tracks record the local cue mix: master plus the mic and deck cue paths, not
            // the air chain alone.
            var voiceTrackTap = new TapSampleProvider(cueMix)
            {
                CaptureEnabled = () => _voiceTrackRecorder.IsRecording,
                PcmSink = pcm => _voiceTrackRecorder.Write(pcm, 0, pcm.Length),
            };
            // DeviceMuted works on this stage, which is downstream of both taps.
            _deviceOutput = new VolumeSampleProvider(voiceTrackTap);

            // CartDeck gets no Ended handler, so a cart finishing never advances the programme.
            DeckA.Ended += OnDeckEnded;
            DeckB.Ended += OnDeckEnded;
            DeckC.Ended += OnDeckEnded;
            DeckD.Ended += OnDeckEnded;
            _voiceTrackRecorder.Error += ex => Error?.Invoke("Voice track recording failed: " + ex.Message);
        }

        public static List<string> GetDevices()
        {
            var devices = new List<string>();
            // The list index equals the WaveOut device number used by StartOutput.
            for (int i = 0; i < WaveOut.DeviceCount; i++)
                devices.Add(WaveOut.GetCapabilities(i).ProductName);
            return devices;
        }

        public static List<string> GetMicrophoneDevices()
        {
            var devices = new List<string>();
            for (int i = 0; i < WaveIn.DeviceCount; i++)
                devices.Add(WaveIn.GetCapabilities(i).ProductName);
            return devices;
        }

        /// <summary>Start playback on the specified Windows output device.</summary>
        public void StartOutput(int device)
        {
            lock (_outLock)
            {
                try
                {
                    // The old player and clock are released before a new device is opened, so only
                    // one consumer ever pulls the air chain.
                    _out?.Stop();
                }
                catch
                {
                    // Disposal wins below; a failed stop should not stop an output restart.
                }
                _out?.Dispose();
                _out = null;
                _clock?.Dispose();
                _clock = null;

                WaveOutEvent output = null;
                try
                {
                    output = new WaveOutEvent
                    {
                        DeviceNumber = device,
                        DesiredLatency = 200,
                        NumberOfBuffers = 3,
                    };
                    output.Init(_deviceOutput.ToWaveProvider16());
                    output.Play();
                    _out = output; // publish only once playback has actually started
                }
                catch (Exception ex)
                {
                    output?.Dispose();   // a device that failed to open or start is released
                    // The streams and recorder still run without a device; report it.
                    Error?.Invoke("Audio output error: " + ex.Message);
                    // With no device, this clock pulls one 100 ms block per 100 ms of elapsed
                    // time. Encoders and the recorder keep receiving real-time audio.
                    var started = System.Diagnostics.Stopwatch.StartNew();
                    var block = new float[4410 * 2];   // 100 ms
                    long pulled = 0;
                    // A late callback catches up. At 1050 ms elapsed, blocks are read until 10
                    // have been pulled in total. The lock stops overlapping timer callbacks from
                    // reading at once.
                    _clock = new System.Threading.Timer(_ =>
                    {
                        lock (block)
                            try { for (; pulled < started.ElapsedMilliseconds / 100; pulled++) _deviceOutput.Read(block, 0, block.Length); }
                            catch (Exception error) { Error?.Invoke("Audio output error: " + error.Message); }   // a timer's exception would end the program
                    }, null, 0, 100);
                }
            }
        }

        /// <summary>Add a stream encoder; it is fed from the next captured
        /// buffer onward.</summary>
        public void AddEncoder(StreamEncoder e)
            => _encoders = _encoders.Append(e).ToArray();

        /// <summary>Peak levels since the last call, as measured by the master tap.</summary>
        public (float left, float right) TakePeaks() => _tap.TakePeaks();

        public bool IsRecording { get { lock (_recordLock) return _recorder != null; } }

        public void StartRecording(string path)
        {
            lock (_recordLock)
            {
                // An open recording is closed first. If the new file cannot be created, the
                // exception reaches the caller with no recording running.
                _recorder?.Dispose();
                _recorder = null;   // a new file that cannot be created leaves no recording running
                _recorder = new WaveFileWriter(path, new WaveFormat(44100, 16, 2));
            }
        }

        public void StopRecording()
        {
            lock (_recordLock) { _recorder?.Dispose(); _recorder = null; }
        }

        public bool IsVoiceTrackRecording => _voiceTrackRecorder.IsRecording;

        public void StartVoiceTrackRecording(string path)
        {
            // A voice track needs the live microphone. StopMicrophone also ends any voice track
            // recording.
            if (!MicrophoneOn)
                throw new InvalidOperationException("Turn on the microphone before recording a voice track.");

            _voiceTrackRecorder.Start(path);
        }

        public void StopVoiceTrackRecording() => _voiceTrackRecorder.Stop();

        // ---------- Microphone / VoIP return ----------

        public bool MicrophoneOn => _micInput != null;
        /// <summary>Also feed the microphone into the cue/monitor output, so the
        /// presenter can hear their own voice-over while broadcasting.</summary>
        public bool MicCue
        {
            get => _micCue;
            set
            {
                _micCue = value;
                UpdateMicRoutes();
            }
        }

        public float MicVolume
        {
            get => _micVolume;
            set
            {
                _micVolume = Math.Clamp(value, 0f, 2f);
                UpdateMicRoutes();
            }
        }

        public bool MicAir
        {
            get => _micAir;
            set
            {
                _micAir = value;
                UpdateMicRoutes();
            }
        }

        /// <summary>Greatest mic level since the last call (reset, so callers
        /// get a clean per-poll value to drive a meter).</summary>
        public float TakeMicPeak()
        {
            var peak = _micPeak;
            _micPeak = 0f;
            return peak;
        }

        /// <summary>Left/right microphone peaks since the previous call.</summary>
        public (float left, float right) TakeMicPeaks()
        {
            var left = _micPeakLeft;
            var right = _micPeakRight;
            _micPeakLeft = _micPeakRight = 0f;
            return (left, right);
        }

        public void StartMicrophone(int deviceNumber = 0)
        {
            // A second call while capturing does nothing, and its device number is ignored.
            if (_micInput != null) return;

            var input = new WaveInEvent
            {
                DeviceNumber = deviceNumber,
                WaveFormat = new WaveFormat(44100, 16, 2),
                BufferMilliseconds = 40,
                NumberOfBuffers = 3,
            };
            input.DataAvailable += (_, e) =>
            {
                _micBuffer.AddSamples(e.Buffer, 0, e.BytesRecorded);
                _micCueBuffer.AddSamples(e.Buffer, 0, e.BytesRecorded);

                // Track the overall peak and each channel's peak for the meters.
                float peak = 0f, peakL = 0f, peakR = 0f;
                // Samples are 16-bit little-endian, interleaved L/R: bytes 0–1 are left and 2–3
                // are right. A trailing odd byte is skipped. Dividing by 32768 maps -32768 to
                // exactly 1.0.
                for (int i = 0; i + 1 < e.BytesRecorded; i += 2)
                {
                    float v = Math.Abs((short)(e.Buffer[i] | (e.Buffer[i + 1] << 8)) / 32768f);
                    peak = Math.Max(peak, v);
                    int sampleIndex = i / 2;
                    if (sampleIndex % 2 == 0) peakL = Math.Max(peakL, v);
                    else peakR = Math.Max(peakR, v);
                }
                // Peaks only grow here. TakeMicPeak and TakeMicPeaks reset them.
                _micPeak = Math.Max(_micPeak, peak);
                _micPeakLeft = Math.Max(_micPeakLeft, peakL);
                _micPeakRight = Math.Max(_micPeakRight, peakR);
            };
            input.RecordingStopped += (_, e) =>
            {
                if (e.Exception != null) Error?.Invoke("Microphone error: " + e.Exception.Message);
            };
            try
            {
                input.StartRecording();
                // Assigned only after recording has started, so MicrophoneOn stays false when the
                // device fails to open.
                _micInput = input;
            }
            catch
            {
                input.Dispose();
                throw;
            }
        }

        public void StopMicrophone()
        {
            StopVoiceTrackRecording();
            _voiceTrackRecorder.Dispose();

            var input = _micInput;
            _micInput = null;
            if (input != null)
            {
                try { input.StopRecording(); } catch { }
                input.Dispose();
            }
            // Leftover audio is dropped so it is not played when the microphone starts again.
            _micBuffer.ClearBuffer();
            _micCueBuffer.ClearBuffer();
        }

        private void UpdateMicRoutes()
        {
            // Both routes share one volume, each switched by its own flag.
            _micGain.Volume = _micAir ? _micVolume : 0f;
            _micCueGain.Volume = _micCue ? _micVolume : 0f;
        }

        /// <summary>Load the inactive deck with the track and fade/switch to it.</summary>
        public bool PlayTrack(Track t, bool crossfade)
        {
            // Only A and B alternate here. If Active is null, C or D, the incoming deck is A.
            var incoming = Active == DeckA ? DeckB : DeckA;
            var outgoing = Active;

            // The newly loaded deck goes on air, not to the cue feed
            incoming.CueMonitor = false;

            try { incoming.Load(t); }
            catch (Exception ex)
            {
                Error?.Invoke($"Cannot play \"{t.Display}\": {ex.Message}");
                // On a load failure, Active, the outgoing deck and NowPlayingChanged are
                // untouched.
                return false;
            }

            // Without a playing outgoing deck or a positive crossfade time, this is a hard cut at
            // full gain.
            if (crossfade && outgoing != null && outgoing.IsPlaying && CrossfadeSeconds > 0)
            {
                outgoing.FadeTo(0f, CrossfadeSeconds, stopAtEnd: true);
                incoming.SetGain(0f);
                incoming.Play();
                incoming.FadeTo(1f, CrossfadeSeconds, stopAtEnd: false);
            }
            else
            {
                outgoing?.Stop();
                incoming.SetGain(1f);
                incoming.Play();
            }

            // Active moves at once, so Tick times the incoming track. Clearing _triggeredFor lets
            // it request its own successor.
            Active = incoming;
            _triggeredFor = null;
            NowPlayingChanged?.Invoke(t);
            return true;
        }

        /// <summary>Start a one-shot from the cart's own deck, leaving the main
        /// decks exactly where they are — a cart is never "the track", it is an
        /// ID or a bit of audio dropped in on top of the programme.
        ///
        /// The cart's output joins the normal source mix (CartDeck is mixed with
        /// Deck A–D in the constructor), so it can stack with them rather than
        /// cutting them off.</summary>
        public bool PlayCartTrack(Track track)
        {
            try
            {
                // The cart never becomes Active and raises no NowPlayingChanged.
                CartDeck.CueMonitor = false;
            }
            catch (Exception ex)
            {
                Error?.Invoke($"Cannot play cart \"{track.Display}\": {ex.Message}");
                return false;
            }

            try
            {
                CartDeck.Load(track);
                CartDeck.SetGain(1f);
                CartDeck.Play();
            }
            catch (Exception ex)
            {
                Error?.Invoke($"Cannot play cart \"{track.Display}\": {ex.Message}");
                return false;
            }

            return true;
        }

        public void PlayDeck(Deck d)
        {
            if (!d.IsLoaded || d.Track == null) return;
            d.SetGain(1f);
            d.Play();
            // A deck in cue monitor plays without going on air or changing Active.
            if (d.CueMonitor) return;
            Active = d;
            _triggeredFor = null;
            NowPlayingChanged?.Invoke(d.Track);
        }

        /// <summary>Calls the requestNext hook once when the track nears its end.</summary>
        public void Tick()
        {
            // Tracks from a scheduled block chain to the next item even while
            // ordinary auto-advance is off.
            var d = Active;
            if (d == null || d.CueMonitor || !d.IsPlaying || d.Track == null) return;
            if (!AutoAdvance && string.IsNullOrWhiteSpace(d.Track.ScheduledBlockId)) return;
            var t = d.Track;
            if (ReferenceEquals(_triggeredFor, t)) return; // already triggered for this track

            // Without this, an unknown or zero duration would give a trigger point at or below 0
            // and request the next track immediately.
            if (d.Duration.TotalSeconds <= 0) return;

            // Prefer the track's own outro start over a fixed crossfade offset from the end.
            double triggerAt = t.OutroStart ?? (d.Duration.TotalSeconds - CrossfadeSeconds);

            if (d.Position.TotalSeconds >= triggerAt)
            {
                // Marked before asking, so a track requests once even when RequestNext returns
                // null. The end-of-track handler is then the next chance.
                _triggeredFor = t;
                var next = RequestNext?.Invoke();
                if (next != null) PlayTrack(next, crossfade: true);
            }
        }

        /// <summary>The track that has already requested its successor.</summary>
        private Track _triggeredFor;

        /// <summary>
        /// Ended may arrive on an audio thread. Posting to the context captured at construction
        /// runs the hand-off there; without one, it runs inline.
        /// </summary>
        private void OnDeckEnded(Deck d)
        {
            Action handle = () =>
            {
                // Never act for a cue-monitor deck or a deck that is no longer on air.
                if (d.CueMonitor || d != Active || d.Track == null)
                    return;
                if (!AutoAdvance && string.IsNullOrWhiteSpace(d.Track.ScheduledBlockId))
                    return;
                // Another deck that is currently audible is a crossfade's
                // incoming leg.  Do not race it: the outgoing old deck is then
                // intentionally allowed to finish and go quiet.
                if (new[] { DeckA, DeckB, DeckC, DeckD }.Any(other => other != d && other.IsPlaying && !other.CueMonitor))
                    return;
                var next = RequestNext?.Invoke();
                // No crossfade, because the outgoing track has already ended.
                if (next != null) PlayTrack(next, crossfade: false);
            };

            if (_ui != null) _ui.Post(_ => handle(), null);
            else handle();
        }

        /// <summary>Push the song title to every stream encoder: the formatted
        /// title when one is given, otherwise the track's display name.</summary>
        public void PublishMetadata(Track t, string formattedTitle = null)
        {
            // A blank or whitespace-only title falls back to the track's display name.
            var song = string.IsNullOrWhiteSpace(formattedTitle)
                ? t.Display
                : formattedTitle.Trim();

            foreach (var encoder in _encoders)
            {
                encoder.SetSong(song);
            }
        }

        private StreamEncoder[] _encoders =
            Array.Empty<StreamEncoder>();

        public void Dispose()
        {
            StopMicrophone();
            StopVoiceTrackRecording();
            StopRecording();
            lock (_outLock)
            {
                try { _out?.Stop(); }
                catch
                {
                    // Continue disposing the player to release its audio device.
                }
                _out?.Dispose();
                _out = null;
                _clock?.Dispose();
                _clock = null;
            }
            // Decks are disposed last, after the output and clock that read from them are gone.
            DeckA.Dispose(); DeckB.Dispose(); DeckC.Dispose(); DeckD.Dispose(); CartDeck.Dispose();
        }
    }
}
