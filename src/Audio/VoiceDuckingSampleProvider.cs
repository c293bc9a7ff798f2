/*
 * Mixes a microphone signal into music and lowers the music while the microphone is active. For
 * each frame it follows the microphone's peak with a fast-attack, slow-release envelope. Above a
 * threshold the envelope sets a target gain, and the music gain slides toward that target. The
 * music is scaled by that gain and the voice is added at full level.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace BroadcasterPro.Audio;

/// <summary>
/// Attenuates already-mixed deck audio when live microphone speech is present,
/// and mixes the microphone in.
/// </summary>
public sealed class VoiceDuckingSampleProvider : ISampleProvider
{
    /// <summary>
    /// Ducking begins above this envelope level and is full at 0.25, which is 0.025 plus 0.225.
    /// </summary>
    private const float VoiceThreshold = 0.025f;
    private readonly ISampleProvider _music;
    private readonly ISampleProvider _voice;
    private float _envelope;
    private int _channels;
    /// <summary>
    /// Grown only when a larger count is requested, and reused between reads.
    /// </summary>
    private float[] _voiceBuffer = Array.Empty<float>();
    private float _duckGain = 1;

    public VoiceDuckingSampleProvider(ISampleProvider music, ISampleProvider voice)
    {
        if (music.WaveFormat.SampleRate != voice.WaveFormat.SampleRate ||
            music.WaveFormat.Channels != voice.WaveFormat.Channels)
            throw new ArgumentException("Music and microphone sample formats must match.");
        _music = music;
        _voice = voice;
        WaveFormat = music.WaveFormat;
        _channels = WaveFormat.Channels;
    }

    public WaveFormat WaveFormat { get; }
    public bool Enabled { get; set; }
    public float Amount { get; set; } = 0.6f;

    public int Read(float[] buffer, int offset, int count)
    {
        int musicRead = _music.Read(buffer, offset, count);
        if (musicRead < count) Array.Clear(buffer, offset + musicRead, count - musicRead);
        if (_voiceBuffer.Length < count) _voiceBuffer = new float[count];
        int voiceRead = _voice.Read(_voiceBuffer, 0, count);
        if (voiceRead < count) Array.Clear(_voiceBuffer, voiceRead, count - voiceRead);

        // Capped at 0.9, so the music never drops below 10% of its level.
        var duck = Math.Clamp(Amount, 0f, 0.9f);
        for (int i = 0; i < count / _channels; i++)
        {
            int baseIndex = i * _channels;
            float peak = 0;
            for (int c = 0; c < _channels; c++)
                peak = Math.Max(peak, Math.Abs(_voiceBuffer[baseIndex + c]));
            // The envelope rises at 0.015 per frame and falls at 0.0006, so it holds through short
            // pauses in speech.
            var envelopeSpeed = peak > _envelope ? 0.015f : 0.0006f;
            _envelope += envelopeSpeed * (peak - _envelope);
            // Example: an envelope of 0.1 gives (0.1 - 0.025)/0.225 ≈ 0.33, and with Amount 0.6
            // the target gain is 0.8.
            var voiceActivity = Math.Clamp((_envelope - VoiceThreshold) / 0.225f, 0, 1);
            var target = Enabled ? 1 - duck * voiceActivity : 1;
            // The gain falls at 0.006 per frame and recovers at 0.0005, so the music dips quickly
            // and returns slowly.
            var gainSpeed = target < _duckGain ? 0.006f : 0.0005f;
            _duckGain += gainSpeed * (target - _duckGain);
            for (int c = 0; c < _channels; c++)
            {
                int dest = baseIndex + c;
                buffer[offset + dest] = buffer[offset + dest] * _duckGain + _voiceBuffer[dest];
            }
        }
        // Both inputs are zero-padded, so the full count is always returned.
        return count;
    }
}
