/*
 * Plays one audio file as 44.1 kHz stereo float for a mixer. Load opens and normalizes the file,
 * the control methods change shared playback state under one lock, and Read runs on the mixer's
 * thread under that same lock. On each Read it ramps the fade gain, splits the signal into three
 * EQ bands, applies volume or fader, and tracks a decaying peak. A deck in cue mode sends its
 * samples to CueSink and outputs silence. A short source read marks the end of the track and
 * raises Ended once the lock is released.
 */
using BroadcasterPro.Models;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace BroadcasterPro.Audio;

/// <summary>
/// One playback deck (A/B). Mixer-ready: exposes an ISampleProvider we can
/// feed through a mixer, plus direct Play/Pause/Stop/Seek controls.
/// </summary>
public sealed class Deck : ISampleProvider, IDisposable
{
    /// <summary>
    /// Every source is resampled to this rate, and the EQ coefficients and fade step are derived
    /// from it.
    /// </summary>
    private const int Rate = 44100;

    public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(Rate, 2);

    private AudioFileReader? _reader;
    private ISampleProvider? _source;   // normalized to stereo 44.1k
    private readonly object _lock = new();
    private bool _playing;
    /// <summary>
    /// _gain moves toward _fadeTarget by _fadeStep once per frame, and its square root scales the
    /// audio.
    /// </summary>
    private float _gain = 1f, _fadeTarget = 1f;
    private float _fadeStep;
    private bool _stopWhenFaded;
    public float Volume { get; set; } = 1f;            // user volume
    public float MixerGain { get; set; } = 1f;          // channel fader
    private volatile bool _cueMonitor;
    public bool CueMonitor { get => _cueMonitor; set => _cueMonitor = value; }   // PFL/headphone cue
    public Action<float[], int, int>? CueSink { get; set; }
    public float Peak => _peak;                         // last block peak, 0..1
    private volatile float _peak;
    private readonly float[] _eqLowState = new float[2];
    private readonly float[] _eqMidState = new float[2];
    /// <summary>
    /// One-pole low-pass coefficient 1 - exp(-2π·fc/Rate), which is about 0.025 at 180 Hz and about
    /// 0.37 at 3200 Hz.
    /// </summary>
    private readonly float _eqLowAlpha = 1f - MathF.Exp(-2f * MathF.PI * 180f / Rate);
    private readonly float _eqMidAlpha = 1f - MathF.Exp(-2f * MathF.PI * 3200f / Rate);
    /// <summary>
    /// With all three gains at 1, low + mid + high equals the input sample, so the EQ passes audio
    /// unchanged.
    /// </summary>
    private float _eqLow = 1f, _eqMid = 1f, _eqHigh = 1f;
    public float EqLow
    {
        get => _eqLow;
        set => _eqLow = Math.Clamp(value, 0f, 2f);
    }
    public float EqMid
    {
        get => _eqMid;
        set => _eqMid = Math.Clamp(value, 0f, 2f);
    }
    public float EqHigh
    {
        get => _eqHigh;
        set => _eqHigh = Math.Clamp(value, 0f, 2f);
    }

    public string Name { get; }
    public Track? Track { get; private set; }
    public bool IsLoaded => _source != null;
    public bool IsPlaying => _playing;
    public TimeSpan Duration { get { lock (_lock) return _reader?.TotalTime ?? TimeSpan.Zero; } }
    public TimeSpan Position { get { lock (_lock) return _reader?.CurrentTime ?? TimeSpan.Zero; } }
    public event Action<Deck>? Ended;

    public Deck(string name) => Name = name;

    public void Load(Track track)
    {
        // The file is opened and checked outside the lock, so a failure here leaves the current
        // track playing.
        var reader = new AudioFileReader(track.Path);
        ISampleProvider src = reader;
        if (reader.WaveFormat.Channels == 1) src = new MonoToStereoSampleProvider(src);
        else if (reader.WaveFormat.Channels != 2)
        {
            reader.Dispose();
            throw new NotSupportedException("Only mono and stereo files are supported.");
        }
        if (reader.WaveFormat.SampleRate != Rate)
            src = new WdlResamplingSampleProvider(src, Rate);
        // CueIn is applied only when it is positive and falls inside the file's length.
        if (track.CueIn > 0 && track.CueIn < reader.TotalTime.TotalSeconds)
            reader.CurrentTime = TimeSpan.FromSeconds(track.CueIn);
        AudioFileReader? old;
        // The reader is swapped under the lock and the old one is disposed afterwards, so Read
        // never touches a disposed reader. The swap also stops playback and resets any fade.
        lock (_lock) { old = _reader; _playing = false; _reader = reader; _source = src; Track = track; _gain = _fadeTarget = 1; _stopWhenFaded = false; }
        old?.Dispose();
    }

    public void Play()
    {
        lock (_lock)
        {
            if (_source == null || _reader == null) return;
            // When the reader is within 4096 bytes of its end, playback restarts from CueIn
            // instead of ending at once.
            if (_reader.Position >= _reader.Length - 4096) _reader.CurrentTime = TimeSpan.FromSeconds(Track?.CueIn ?? 0);
            _playing = true;
        }
    }
    public void Pause() { lock (_lock) { _playing = false; } }
    public void Stop()
    {
        lock (_lock) { _playing = false; _gain = _fadeTarget = 1; _stopWhenFaded = false; if (_reader != null) _reader.CurrentTime = TimeSpan.FromSeconds(Track?.CueIn ?? 0); }
    }
    public void Seek(TimeSpan t)
    {
        lock (_lock) { if (_reader == null) return; if (t < TimeSpan.Zero) t = TimeSpan.Zero; if (t > _reader.TotalTime) t = _reader.TotalTime; _reader.CurrentTime = t; }
    }
    public void SetGain(float g) { lock (_lock) { _gain = _fadeTarget = g; _stopWhenFaded = false; } }
    public void FadeTo(float target, double seconds, bool stopAtEnd)
    {
        // The step covers a full 0..1 span in the given time: 2 s gives 1/88200 per frame, and a
        // zero or negative duration jumps in one frame.
        lock (_lock) { _fadeTarget = target; _fadeStep = seconds <= 0 ? 1 : (float)(1.0 / (seconds * Rate)); _stopWhenFaded = stopAtEnd; }
    }

    public int Read(float[] buffer, int offset, int count)
    {
        bool ended = false;
        lock (_lock)
        {
            // A stopped deck still returns count zeroed samples, which keeps it live as a mixer
            // input while its meter decays.
            if (!_playing || _source == null)
            {
                Array.Clear(buffer, offset, count);
                _peak *= 0.82f;
                return count;
            }
            int read = _source.Read(buffer, offset, count);
            // In cue mode the channel fader is bypassed, so the headphone level depends only on
            // Volume.
            float channelGain = Volume * (CueMonitor ? 1 : MixerGain);
            var blockPeak = 0f;
            for (int i = 0; i + 1 < read; i += 2)
            {
                if (_gain < _fadeTarget) _gain = Math.Min(_fadeTarget, _gain + _fadeStep);
                else if (_gain > _fadeTarget) _gain = Math.Max(_fadeTarget, _gain - _fadeStep);
                // The square root gives a gentler curve: a _gain of 0.25 yields 0.5 amplitude.
                float frameGain = MathF.Sqrt(_gain) * channelGain;
                for (int c = 0; c < 2; c++)
                {
                    int j = offset + i + c;
                    float x = buffer[j];
                    _eqLowState[c] += _eqLowAlpha * (x - _eqLowState[c]);
                    _eqMidState[c] += _eqMidAlpha * (x - _eqMidState[c]);
                    float low = _eqLowState[c];
                    float mid = _eqMidState[c] - low;
                    float high = x - _eqMidState[c];
                    buffer[j] = (low * _eqLow + mid * _eqMid + high * _eqHigh) * frameGain;
                }
                blockPeak = Math.Max(blockPeak, Math.Max(Math.Abs(buffer[offset + i]), Math.Abs(buffer[offset + i + 1])));
            }
            _peak = blockPeak > _peak ? blockPeak : _peak * 0.86f;
            // A fade-out with stopAtEnd stops the deck and resets the gain to 1 so the next Play
            // starts at full level.
            if (_stopWhenFaded && _gain <= 0.0001f && _fadeTarget <= 0f) { _playing = false; _gain = _fadeTarget = 1; _stopWhenFaded = false; }
            // A short read means the file ended: the rest is zero-filled and Ended is raised after
            // the lock is released.
            if (read < count)
            {
                Array.Clear(buffer, offset + read, count - read);
                _playing = false; ended = true;
            }
            // The cue bus controls what the presenter hears. Never feed it into broadcast Tap.
            if (CueMonitor)
            {
                // CueSink receives the processed samples while the lock is held, and the deck then
                // contributes silence to the mix.
                CueSink?.Invoke(buffer, offset, read);
                Array.Clear(buffer, offset, count);
            }
        }
        if (ended) Ended?.Invoke(this);
        // Always returns the full count, so the mixer never drops the deck.
        return count;
    }

    public void Dispose()
    {
        lock (_lock) { _playing = false; _reader?.Dispose(); _reader = null; _source = null; }
    }
}
