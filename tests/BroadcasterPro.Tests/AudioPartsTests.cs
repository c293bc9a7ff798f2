/*
 * Tests for the audio parts and for JSON storage. The audio tests build each part directly, either
 * a deck fed with WAV files from TestSupport, the broadcast processor, the cue buffer, voice
 * ducking or the silence analyzer. Each one then pulls samples through Read as the mixer would and
 * checks the levels, frame counts or markers that come out. StorageTests saves and loads under
 * Storage.Dir. It joins the "Storage" xUnit collection so it does not run in parallel with the
 * other classes that touch the same files.
 */
using BroadcasterPro.Audio;
using BroadcasterPro.Models;
using BroadcasterPro.Services;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace BroadcasterPro.Tests;

public class AudioPartsTests
{
    /// <summary>
    /// Static, so every test in the class writes its WAV files into the same folder, created once.
    /// </summary>
    static readonly string Dir = TestSupport.NewFolder("audio");

    // Reads the deck block by block as the mixer does; returns the frames read until it stopped playing.
    static int ReadUntilStopped(Deck deck, int maxFrames = 44100 * 5)
    {
        // 882 floats are 441 stereo frames, 10 ms at 44.1 kHz, which is why each read adds half
        // the buffer length to the count.
        var buffer = new float[882];
        int frames = 0;
        // The maxFrames cap (5 s by default) ends the loop for a deck that never stops, so a
        // failure shows up as a wrong count and not a hung test.
        while (deck.IsPlaying && frames < maxFrames) { deck.Read(buffer, 0, buffer.Length); frames += buffer.Length / 2; }
        return frames;
    }

    [Fact]
    public void DeckPlaysFromCueInAndEndsAtTheEnd()
    {
        string path = TestSupport.WriteWav(Path.Combine(Dir, "stereo.wav"), 2);
        using var deck = new Deck("A");
        int ended = 0;
        deck.Ended += _ => ended++;
        // A 2 s file cued in at 1.5 s leaves about 0.5 s, roughly 22050 frames; the range below
        // allows for the 441-frame read granularity.
        deck.Load(new Track { Path = path, CueIn = 1.5 });
        Assert.Equal(1.5, deck.Position.TotalSeconds, 2);
        deck.Play();
        int frames = ReadUntilStopped(deck);
        Assert.InRange(frames, 0.45 * 44100, 0.55 * 44100);
        Assert.Equal(1, ended);
        Assert.False(deck.IsPlaying);
    }

    [Fact]
    public void MonoFilePlaysOnBothChannels()
    {
        string path = TestSupport.WriteWav(Path.Combine(Dir, "mono.wav"), 1, 0.5f, channels: 1);
        using var deck = new Deck("B");
        deck.Load(new Track { Path = path });
        deck.Play();
        var buffer = new float[4410];
        deck.Read(buffer, 0, buffer.Length);
        // The file has one channel but the deck reports two, and every left sample equals its
        // right one, so the mono signal is duplicated; the peak check shows it is not silence.
        Assert.Equal(2, deck.WaveFormat.Channels);
        Assert.True(buffer.Max() > 0.4f);
        for (int i = 0; i < buffer.Length; i += 2) Assert.Equal(buffer[i], buffer[i + 1]);
    }

    [Fact]
    public void FadeToStopsTheDeckOnlyWhenAskedTo()
    {
        string path = TestSupport.WriteWav(Path.Combine(Dir, "fade.wav"), 3);
        using var deck = new Deck("C");
        deck.Load(new Track { Path = path });
        deck.Play();
        // Without stopAtEnd the deck must still be playing after half a second of reads, well past
        // the 0.2 s fade.
        deck.FadeTo(0f, 0.2, stopAtEnd: false);
        ReadUntilStopped(deck, 44100 / 2);
        Assert.True(deck.IsPlaying);
        // With stopAtEnd the deck stops within 0.25 s of reads, just over the fade length.
        deck.FadeTo(0f, 0.2, stopAtEnd: true);
        Assert.InRange(ReadUntilStopped(deck), 0, 0.25 * 44100);
        Assert.False(deck.IsPlaying);
    }

    [Fact]
    public void ProcessorPassesAudioAtTheStationDefaultsAndItsLimiterClamps()
    {
        // A fresh AppSettings supplies the station's default EQ gains; a 0.5 tone must come out
        // within 0.01 of 0.5, so those defaults leave the level unchanged.
        var app = new AppSettings();
        var processor = new BroadcastProcessor(new SignalGenerator(44100, 2) { Gain = 0.5, Frequency = 1000 })
        { LowGain = (float)app.EqLow, MidGain = (float)app.EqMid, HighGain = (float)app.EqHigh };
        var buffer = new float[44100];
        processor.Read(buffer, 0, buffer.Length);
        Assert.InRange(buffer.Max(), 0.49f, 0.51f);

        // Gain 1.5 drives the tone past full scale; the limiter holds the peaks at exactly ±0.98,
        // and switching it off lets more than 1.4 through.
        var loud = new BroadcastProcessor(new SignalGenerator(44100, 2) { Gain = 1.5, Frequency = 1000 });
        loud.Read(buffer, 0, buffer.Length);
        Assert.Equal(0.98f, buffer.Max());
        Assert.Equal(-0.98f, buffer.Min());
        loud.LimiterEnabled = false;
        loud.Read(buffer, 0, buffer.Length);
        Assert.True(buffer.Max() > 1.4f);
    }

    [Fact]
    public void CueBufferKeepsTheNewestSamplesAndPadsWithSilence()
    {
        // 4 samples a second for 2 seconds gives room for 8. Writing 1 to 6 and then 7 to 11 is 11
        // samples, so the oldest three are dropped and 4 to 11 remain.
        var cue = new CueSampleBuffer(WaveFormat.CreateIeeeFloatWaveFormat(4, 1), bufferSeconds: 2); // 8 samples
        cue.Write(Enumerable.Range(1, 6).Select(i => (float)i).ToArray(), 0, 6);
        cue.Write(Enumerable.Range(7, 5).Select(i => (float)i).ToArray(), 0, 5);
        var buffer = new float[10];
        // The read still reports all 10 requested samples and fills the two it has no data for
        // with zeros; a second read returns 10 zeros.
        Assert.Equal(10, cue.Read(buffer, 0, 10));
        Assert.Equal(new float[] { 4, 5, 6, 7, 8, 9, 10, 11, 0, 0 }, buffer);
        Assert.Equal(10, cue.Read(buffer, 0, 10));
        Assert.All(buffer, s => Assert.Equal(0f, s));
    }

    // At a new station's ducking amount (AppSettings), as the main window applies it.
    [Theory]
    [InlineData(true, 0.4f)]
    [InlineData(false, 1f)]
    public void VoiceDucksMusicOnlyWhenEnabled(bool enabled, float expectedMusicGain)
    {
        var format = WaveFormat.CreateIeeeFloatWaveFormat(44100, 2);
        var music = new SignalGenerator(44100, 2) { Type = SignalGeneratorType.Square, Gain = 0.4, Frequency = 50 };
        // ReadFully makes an empty voice buffer read as silence, so the first read hears music
        // alone.
        var voice = new BufferedWaveProvider(format) { BufferDuration = TimeSpan.FromSeconds(3), ReadFully = true };
        var ducking = new VoiceDuckingSampleProvider(music, voice.ToSampleProvider()) { Enabled = enabled, Amount = (float)new AppSettings().VoiceDuckingAmount };
        var buffer = new float[44100 * 2];
        ducking.Read(buffer, 0, buffer.Length);           // no voice: music at full level
        Assert.InRange(buffer.Max(), 0.39f, 0.41f);

        var speech = new float[44100 * 4];
        Array.Fill(speech, 0.5f);
        // BufferedWaveProvider takes bytes, so the float speech is copied in at 4 bytes per
        // sample: 176400 floats are 2 s of stereo at 0.5.
        var bytes = new byte[speech.Length * 4];
        Buffer.BlockCopy(speech, 0, bytes, 0, bytes.Length);
        voice.AddSamples(bytes, 0, bytes.Length);
        ducking.Read(buffer, 0, buffer.Length);           // two seconds of speech at 0.5
        // Only the last 50 ms are measured, late in the speech. Subtracting the 0.5 voice level
        // leaves the music peak: 0.4 × 0.4 = 0.16 when ducking is on, 0.4 when it is off.
        float musicPeak = buffer.Skip(buffer.Length - 4410).Max() - 0.5f;
        Assert.InRange(musicPeak, 0.4f * expectedMusicGain - 0.02f, 0.4f * expectedMusicGain + 0.02f);
    }

    [Fact]
    public void SilenceAnalyzerSetsCueInAfterLeadInAndOutroBeforeTail()
    {
        // 1 s of lead silence, 12 s of audio and 2 s of tail make a 15 s file; the sound runs from
        // 1 s to 13 s, which is where CueIn and OutroStart should fall.
        var track = new Track { Path = TestSupport.WriteWav(Path.Combine(Dir, "silences.wav"), 12, leadSilence: 1, tailSilence: 2) };
        TrackSilenceAnalyzer.Apply(track);
        Assert.InRange(track.CueIn, 0.95, 1.0);
        Assert.NotNull(track.OutroStart);
        Assert.InRange(track.OutroStart!.Value, 12.9, 13.05);

        // With no silence at either end the analyzer leaves CueIn at 0 and OutroStart unset.
        var tight = new Track { Path = TestSupport.WriteWav(Path.Combine(Dir, "tight.wav"), 12) };
        TrackSilenceAnalyzer.Apply(tight);
        Assert.Equal(0, tight.CueIn);
        Assert.Null(tight.OutroStart);
    }
}

[Collection("Storage")]
public class StorageTests
{
    [Fact]
    public void SaveThenLoadReturnsTheSavedObjectFromItsJsonFile()
    {
        var saved = new List<Track> { new() { Path = "/music/a.mp3", Artist = "Artist", Title = "Song", CueIn = 1.25, OutroStart = 170 } };
        Storage.Save("playlist", saved);
        Assert.True(File.Exists(Path.Combine(Storage.Dir, "playlist.json")));
        var loaded = Storage.Load<List<Track>>("playlist");
        // Display joins artist and title with " - ".
        Assert.Equal("Artist - Song", Assert.Single(loaded).Display);
        Assert.Equal(1.25, loaded[0].CueIn);
        Assert.Equal(170, loaded[0].OutroStart);
    }

    [Fact]
    public void LoadOfAMissingOrBrokenFileGivesANewObject()
    {
        // With the file gone, Load returns an empty new list and not null.
        File.Delete(Path.Combine(Storage.Dir, "history.json"));
        Assert.Empty(Storage.Load<List<PlayHistoryEntry>>("history"));
        File.WriteAllText(Path.Combine(Storage.Dir, "app.json"), "{ not json");
        // 0.8 is the MasterVolume of a new AppSettings, so a broken file yields the defaults.
        Assert.Equal(0.8, Storage.Load<AppSettings>("app").MasterVolume);
        // The broken file is kept aside, so the next save does not overwrite the only copy, and the status says so.
        Assert.Equal("{ not json", File.ReadAllText(Path.Combine(Storage.Dir, "app.json.bad")));
        Assert.Contains("app.json could not be read and was kept as app.json.bad", Storage.DatabaseStatus);
    }
}
