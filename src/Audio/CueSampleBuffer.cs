/*
 * Holds a deck's cue samples in a fixed ring so a deck's cue feed can write while the local output
 * mix reads. Writes that outrun the reader discard the oldest unread audio rather than blocking,
 * and reads never stop short. One lock guards the shared read and write positions and the count of
 * unread samples.
 */
using System;
using NAudio.Wave;

namespace BroadcasterPro.Audio
{
    /// <summary>
    /// Circular sample buffer for deck cue monitoring. A deck writes into it
    /// while the output mix reads from it, so reads and writes are locked.
    /// Reads always return the full count, padding with silence.
    /// </summary>
    public sealed class CueSampleBuffer : ISampleProvider
    {
        private readonly float[] _samples;
        private readonly object _lock = new();
        private int _read, _write, _available;

        public CueSampleBuffer(WaveFormat format, int bufferSeconds = 3)
        {
            WaveFormat = format;
            // Capacity in samples; at 44100 Hz stereo for 3 seconds this is 264600.
            _samples = new float[format.SampleRate * format.Channels * bufferSeconds];
        }

        public WaveFormat WaveFormat { get; }

        public void Write(float[] source, int offset, int count)
        {
            lock (_lock)
            {
                // A write at least as large as the ring keeps only its newest samples and restarts
                // empty; e.g. 300000 into 264600 skips the first 35400.
                if (count >= _samples.Length)
                {
                    offset += count - _samples.Length;
                    count = _samples.Length;
                    _read = _write = _available = 0;
                }

                // Drops the oldest unread samples to make room: with capacity 10, 8 unread and 5
                // incoming, the read position advances by 3.
                int overflow = Math.Max(0, _available + count - _samples.Length);
                _read = (_read + overflow) % _samples.Length;
                _available -= overflow;

                int first = Math.Min(count, _samples.Length - _write);
                Array.Copy(source, offset, _samples, _write, first);
                int second = count - first;
                if (second > 0) Array.Copy(source, offset + first, _samples, 0, second);

                _write = (_write + count) % _samples.Length;
                _available += count;
            }
        }

        public int Read(float[] buffer, int offset, int count)
        {
            lock (_lock)
            {
                int readable = Math.Min(count, _available);
                int first = Math.Min(readable, _samples.Length - _read);
                if (first > 0) Array.Copy(_samples, _read, buffer, offset, first);
                int second = readable - first;
                if (second > 0) Array.Copy(_samples, 0, buffer, offset + first, second);
                _read = (_read + readable) % _samples.Length;
                _available -= readable;
                // Returning the full count with silence padding keeps this input from ending while
                // the deck is quiet.
                if (readable < count) Array.Clear(buffer, offset + readable, count - readable);
                return count;
            }
        }
    }
}
