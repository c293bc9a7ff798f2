using NAudio.Wave;

namespace BroadcasterPro.Audio;

/// <summary>
/// Transparent sample provider inserted into the mixer chain. Forwards
/// audio unchanged while reporting per-channel peak levels and (when wired)
/// tapping PCM out for encoding. Stereo only.
/// </summary>
public sealed class TapSampleProvider : ISampleProvider
{
    public Action<byte[]>? PcmSink { get; set; }          // int16 LE interleaved stereo
    public Func<bool>? CaptureEnabled { get; set; }       // gates ingest without dropping audio

    public TapSampleProvider(ISampleProvider src) => _src = src;

    public WaveFormat WaveFormat => _src.WaveFormat;

    public int Read(float[] buffer, int offset, int count)
    {
        int read = _src.Read(buffer, offset, count);
        float pl = 0f, pr = 0f;
        for (int i = 0; i + 1 < read; i += 2)
        {
            float l = Math.Abs(buffer[offset + i]);
            float r = Math.Abs(buffer[offset + i + 1]);
            if (l > pl) pl = l;
            if (r > pr) pr = r;
        }
        // Peaks accumulate as a running maximum until TakePeaks reads and resets them.
        lock (_peakLock) { _peakL = Math.Max(_peakL, pl); _peakR = Math.Max(_peakR, pr); }   // a TakePeaks meanwhile is not undone

        var sink = PcmSink;
        // A null CaptureEnabled counts as enabled.
        if (sink != null && read > 0 && ((CaptureEnabled?.Invoke() ?? true)))
        {
            // Two bytes per sample, low byte first.
            var bytes = new byte[read * 2];
            for (int i = 0; i < read; i++)
            {
                float v = buffer[offset + i] * 32767f;
                // The value is clamped before the cast so it saturates; for example, 1.2 becomes
                // 39320 and is then held at 32767.
                short s = (short)(v > 32767 ? 32767 : v < -32768 ? -32768 : v);
                bytes[i * 2] = (byte)s;
                bytes[i * 2 + 1] = (byte)(s >> 8);
            }
            sink(bytes);
        }
        return read;
    }

    /// <summary>
    /// Returns the largest per-channel peak since the previous call and resets both peaks to zero.
    /// </summary>
    public (float, float) TakePeaks()
    {
        lock (_peakLock)
        {
            var peaks = (_peakL, _peakR);
            _peakL = _peakR = 0f;
            return peaks;
        }
    }

    private readonly ISampleProvider _src;
    private float _peakL, _peakR;
    private readonly object _peakLock = new();
}
