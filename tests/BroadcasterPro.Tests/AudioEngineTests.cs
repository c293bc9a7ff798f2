/*
 * Runs AudioEngine end to end with real files and a real output device. Each test writes sine
 * tones as WAV files, plays them through the decks, and checks what was heard in a recording or in
 * the device's captured output. Loudness is measured per tone frequency with a Goertzel filter
 * over 50 ms windows. Start clears the synchronization context and opens the default output. Until
 * polls a condition, optionally ticking the engine, and fails on timeout. The streaming test needs
 * an Icecast server named by environment variables and decodes the mount with LAME's hip decoder.
 */
using System.Runtime.InteropServices;
using BroadcasterPro.Audio;
using BroadcasterPro.Models;
using BroadcasterPro.Streaming;
using NAudio;
using NAudio.Wave;

namespace BroadcasterPro.Tests;

// The engine as the main window runs it, on the output device of the winmm stand-in (stubs/winmm/,
// built beside the tests by tests/run.sh). One class, so only one engine at a time plays to the device.
public class AudioEngineTests
{
    /// <summary>
    /// One folder shared by all tests, with each WAV named after its track title.
    /// </summary>
    static readonly string Dir = TestSupport.NewFolder("engine");
    /// <summary>
    /// The window gives 44100 / 2205 = 20 Hz bins. Every test tone (440, 660, 880, 1100, 1320 Hz)
    /// is a multiple of 20, so each falls exactly on a bin.
    /// </summary>
    const int Window = 2205; // 50 ms

    static Track Tone(string title, double seconds, double frequency, float amplitude = 0.4f) =>
        new() { Title = title, Path = TestSupport.WriteWav(Path.Combine(Dir, title + ".wav"), seconds, amplitude, frequency: frequency) };

    static AudioEngine Start()
    {
        // No test synchronization context: a deck's end is handled at once, as the UI thread would.
        SynchronizationContext.SetSynchronizationContext(null);
        var engine = new AudioEngine();
        // -1 opens the default output device.
        engine.StartOutput(-1);
        return engine;
    }

    static void Until(Func<bool> done, double seconds = 5, Action? each = null)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        // each runs before every sleep, so passing engine.Tick plays the part of the window's
        // timer.
        while (!done()) { Assert.True(DateTime.UtcNow < end, "timed out"); each?.Invoke(); Thread.Sleep(20); }
    }

    // Amplitude of one frequency in the 50 ms window from `start` (Goertzel).
    static double Level(float[] x, int start, double frequency)
    {
        double c = 2 * Math.Cos(2 * Math.PI * frequency / 44100), s1 = 0, s2 = 0;
        for (int i = start; i < start + Window; i++) { double s0 = x[i] + c * s1 - s2; s2 = s1; s1 = s0; }
        // Scaled so a sine of amplitude A on the bin measures about A. For example, a 0.4 tone
        // reads near 0.4, well above the 0.05 "heard" threshold below.
        return 2 * Math.Sqrt(s1 * s1 + s2 * s2 - c * s1 * s2) / Window;
    }
    static IEnumerable<int> Windows(float[] x) => Enumerable.Range(0, x.Length / Window).Select(w => w * Window);
    static bool HeardTogether(float[] x, params double[] frequencies) => Windows(x).Any(w => frequencies.All(f => Level(x, w, f) > 0.05));

    // Left channel of a WAV, or of raw 16-bit stereo PCM from byte `from` on.
    static float[] Left(string wav)
    {
        using var reader = new AudioFileReader(wav);
        // Length is in bytes of 32-bit floats, so dividing by 4 gives the float count.
        var all = new float[reader.Length / 4];
        int n = reader.Read(all, 0, all.Length);
        // Even indexes are the left channel of the interleaved stereo floats.
        return Enumerable.Range(0, n / 2).Select(i => all[2 * i]).ToArray();
    }
    /// <summary>
    /// Each stereo frame is 4 bytes, and the first 2 hold the left 16-bit sample.
    /// </summary>
    static float[] Left(byte[] pcm, long from) => Enumerable.Range(0, (int)(pcm.Length - from) / 4).Select(i => BitConverter.ToInt16(pcm, (int)from + 4 * i) / 32768f).ToArray();

    // What the stand-in device plays during the next `seconds`.
    static float[] DevicePlays(string output, double seconds)
    {
        // Takes the file size before waiting, so only audio the device adds during the sleep is
        // returned.
        long from = new FileInfo(output).Length;
        Thread.Sleep(TimeSpan.FromSeconds(seconds));
        return Left(File.ReadAllBytes(output), from);
    }

    [Fact]
    public void PlayTrackGoesOnAir_AndTickCrossfadesToTheNextTrackFromTheOutro()
    {
        var first = Tone("first", 1.6, 440);
        first.OutroStart = 0.5;
        var next = Tone("next", 0.8, 880);
        string rec = Path.Combine(Dir, "playout.wav");
        var played = new List<Track>();
        double firstAtSwitch = 0;
        bool bothPlaying = false;
        using (var engine = Start())
        {
            engine.CrossfadeSeconds = 0.3;
            var queue = new Queue<Track>([next]);
            // Returns null once the queue is empty, so no third track follows.
            engine.RequestNext = () => queue.TryDequeue(out var t) ? t : null!;
            engine.NowPlayingChanged += t =>
            {
                played.Add(t);
                // Taken at the switch, so the test can check where deck A was when the next track
                // started and whether both decks played at once.
                firstAtSwitch = engine.DeckA.Position.TotalSeconds;
                bothPlaying = engine.DeckA.IsPlaying && engine.DeckB.IsPlaying;
            };
            engine.StartRecording(rec);
            Assert.True(engine.PlayTrack(first, false));
            Assert.Same(engine.DeckA, engine.Active);
            Until(() => played.Count == 2, each: engine.Tick);
            Assert.Same(engine.DeckB, engine.Active);
            Until(() => !engine.DeckB.IsPlaying, each: engine.Tick);
            engine.StopRecording();
        }
        Assert.Equal([first, next], played);
        Assert.InRange(firstAtSwitch, 0.5, 1.25); // from the outro, not from 1.6 - 0.3 s
        Assert.True(bothPlaying);
        // Some 50 ms window in the recording must hold both tones, which proves the crossfade
        // overlapped.
        Assert.True(HeardTogether(Left(rec), 440, 880));
    }

    [Fact]
    public void WithAutoAdvanceOffOnlyAScheduledBlockChainsToTheNextTrack()
    {
        int requests = 0;
        var next = Tone("after-block", 0.5, 660);
        using var engine = Start();
        engine.AutoAdvance = false;
        engine.RequestNext = () => { requests++; return next; };
        var plain = Tone("plain", 0.3, 440);
        // An outro at 0 puts the track in its outro at once.
        plain.OutroStart = 0;
        engine.PlayTrack(plain, false);
        Until(() => !engine.DeckA.IsPlaying, each: engine.Tick);
        Thread.Sleep(100);
        engine.Tick();
        // With AutoAdvance off, even a tick after the deck has ended requests nothing.
        Assert.Equal(0, requests);

        var block = Tone("block", 0.3, 440);
        block.OutroStart = 0;
        // A scheduled block id lets the track chain, and a single tick is enough to request and
        // load the next one.
        block.ScheduledBlockId = "morning";
        engine.PlayTrack(block, false);
        engine.Tick();
        Assert.Equal(1, requests);
        Assert.Same(next, engine.Active!.Track);
    }

    [Fact]
    public void PlayCartTrackPlaysOverTheDeckOnAir()
    {
        string rec = Path.Combine(Dir, "cart.wav");
        var errors = new List<string>();
        using (var engine = Start())
        {
            engine.Error += errors.Add;
            engine.StartRecording(rec);
            engine.PlayTrack(Tone("bed", 1.2, 440), false);
            Thread.Sleep(200);
            Assert.True(engine.PlayCartTrack(Tone("jingle", 0.4, 1320)));
            Until(() => !engine.CartDeck.IsPlaying);
            Assert.True(engine.DeckA.IsPlaying);
            Assert.Same(engine.DeckA, engine.Active);
            engine.StopRecording();

            Assert.False(engine.PlayCartTrack(new Track { Title = "gone", Path = Path.Combine(Dir, "gone.wav") }));
            // A missing file returns false and raises Error exactly once.
            Assert.StartsWith("Cannot play cart \"gone\"", Assert.Single(errors));
        }
        Assert.True(HeardTogether(Left(rec), 440, 1320));
    }

    // Device 1 does not open on the stand-in (it has only device 0): the recording runs without a device.
    [Theory]
    [InlineData(-1)]
    [InlineData(1)]
    public void StationRecordingHoldsTheOnAirMixAtTheMasterVolume(int device)
    {
        string rec = Path.Combine(Dir, $"station{device}.wav");
        using (var engine = Start())
        {
            engine.StartOutput(device);
            // Master 0.5 times the tone's 0.6 amplitude gives 0.3, hence the 0.29 to 0.31 bounds
            // on both the peak and the Goertzel level.
            engine.MasterVolume = 0.5f;
            engine.StartRecording(rec);
            Assert.True(engine.IsRecording);
            engine.PlayTrack(Tone("show", 0.6, 660, 0.6f), false);
            Until(() => !engine.DeckA.IsPlaying);
            // A second start into a folder that is not there ends the running recording and starts none.
            Assert.Throws<DirectoryNotFoundException>(() => engine.StartRecording(Path.Combine(Dir, "missing", "again.wav")));
            Assert.False(engine.IsRecording);
            engine.StopRecording();
            Assert.False(engine.IsRecording);
        }
        // The station recording is 44.1 kHz, 16-bit stereo.
        using (var reader = new WaveFileReader(rec)) Assert.Equal(new WaveFormat(44100, 16, 2), reader.WaveFormat);
        var x = Left(rec);
        Assert.InRange(x.Max(), 0.29f, 0.31f);
        Assert.InRange(Windows(x).Max(w => Level(x, w, 660)), 0.29, 0.31);
    }

    [DllImport("libmp3lame")] static extern IntPtr hip_decode_init();
    /// <summary>
    /// Passing the first element by ref hands the native code a pointer into each array.
    /// </summary>
    [DllImport("libmp3lame")] static extern int hip_decode(IntPtr hip, ref byte mp3, nint length, ref short left, ref short right);
    [DllImport("libmp3lame")] static extern int hip_decode_exit(IntPtr hip);

    [Fact]
    public async Task TheOnAirMixReachesTheIcecastMount_AndPublishMetadataSetsItsTitle()
    {
        string host = Environment.GetEnvironmentVariable("PB_ICECAST_HOST")!, port = Environment.GetEnvironmentVariable("PB_ICECAST_PORT")!;
        var encoder = new StreamEncoder(new EncoderSettings
        {
            Host = host, Port = int.Parse(port), Password = Environment.GetEnvironmentVariable("PB_ICECAST_PASSWORD")!, Mount = "/engine",
        });
        using var engine = Start();
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        engine.AddEncoder(encoder);
        encoder.Start();
        try
        {
            Until(() => encoder.State == EncoderState.Connected);
            var track = Tone("streamed", 3, 440, 0.5f);
            engine.PlayTrack(track, false);
            engine.PublishMetadata(track, "Engine - On Air");
            Thread.Sleep(1000);

            // Two seconds of the mount as a listener hears it (Icecast sends what it holds first), decoded by LAME.
            var mp3 = new byte[32000];
            using (var stream = await http.GetStreamAsync($"http://{host}:{port}/engine")) await stream.ReadAtLeastAsync(mp3, mp3.Length);
            short[] left = new short[44100 * 3], right = new short[left.Length];
            IntPtr hip = hip_decode_init();
            int samples = 0;
            // Feeds the decoder in 1000-byte chunks. Each call returns the samples it produced,
            // written from index samples on, and negative results count as 0.
            for (int at = 0; at < mp3.Length; at += 1000) samples += Math.Max(0, hip_decode(hip, ref mp3[at], Math.Min(1000, mp3.Length - at), ref left[samples], ref right[samples]));
            hip_decode_exit(hip);
            var heard = left.Take(samples).Select(s => s / 32768f).ToArray();
            // The 0.5 tone must come through the lossy MP3 path at 0.4 to 0.6.
            Assert.InRange(Windows(heard).Max(w => Level(heard, w, 440)), 0.4, 0.6);

            // The title appears in Icecast's status only after audio has flowed and the held title
            // was sent.
            Until(() => http.GetStringAsync($"http://{host}:{port}/status-json.xsl").Result.Contains("\"title\":\"Engine - On Air\""));
        }
        finally { encoder.Stop(); }
    }

    [Fact]
    public void ACueDeckIsHeardLocallyOnly_AndDeviceMutedSilencesTheDeviceNotTheRecording()
    {
        string output = Environment.GetEnvironmentVariable("WINMM_STANDIN_OUTPUT") ?? "";
        Assert.True(output != "", "tests/run.sh names the stand-in's output file in WINMM_STANDIN_OUTPUT");
        string rec = Path.Combine(Dir, "cue.wav");
        float[] local, muted;
        using (var engine = Start())
        {
            engine.StartRecording(rec);
            engine.PlayTrack(Tone("air", 2, 440, 0.3f), false);
            engine.DeckB.Load(Tone("pfl", 2, 1100, 0.3f));
            engine.DeckB.CueMonitor = true;
            engine.PlayDeck(engine.DeckB);
            Assert.Same(engine.DeckA, engine.Active);
            // Must run before DevicePlays, otherwise the measured span could come before any
            // output.
            Until(() => engine.DeckA.Position > TimeSpan.Zero);   // the device has begun to pull (slow on a cold start)
            Thread.Sleep(300);
            local = DevicePlays(output, 0.5);
            engine.DeviceMuted = true;
            Thread.Sleep(300); // what the device already holds still plays
            muted = DevicePlays(output, 0.4);
            engine.StopRecording();
        }
        Assert.True(HeardTogether(local, 440, 1100));
        // At least 0.3 s of captured output, with every sample exactly zero.
        Assert.True(muted.Length > 0.3 * 44100);
        Assert.All(muted, v => Assert.Equal(0f, v));

        var x = Left(rec);
        Assert.True(x.Length > 1.3 * 44100);
        Assert.True(Level(x, (x.Length / Window - 1) * Window, 440) > 0.2); // still on air at the end, after the mute
        // The cue deck's 1100 Hz tone never reaches the recording.
        Assert.True(Windows(x).All(w => Level(x, w, 1100) < 0.01));
    }

    [Fact]
    public void WithoutAnInputDeviceStartMicrophoneThrows_AndAVoiceTrackNeedsTheMic()
    {
        using var engine = Start();
        // Opening the microphone with no input device fails with BadDeviceId and leaves the
        // microphone off.
        Assert.Equal(MmResult.BadDeviceId, Assert.Throws<MmException>(() => engine.StartMicrophone()).Result);
        Assert.False(engine.MicrophoneOn);
        // Voice-track recording refuses to start without the microphone.
        Assert.Throws<InvalidOperationException>(() => engine.StartVoiceTrackRecording(Path.Combine(Dir, "voice.wav")));
        Assert.False(engine.IsVoiceTrackRecording);
    }
}
