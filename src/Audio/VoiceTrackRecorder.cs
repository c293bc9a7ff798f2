/*
 * Writes raw 16-bit stereo 44.1 kHz bytes to a WAV file between Start and Stop, with one lock
 * serializing all calls. A failed write closes the file and reports the exception through Error.
 */
using NAudio.Wave;

namespace BroadcasterPro.Audio;

/// <summary>
/// Records a presenter's live voice as normal local audio.
/// </summary>
public sealed class VoiceTrackRecorder : IDisposable
{
    private WaveFileWriter? _writer;
    private readonly object _lock = new();

    public event Action<Exception>? Error;
    public bool IsRecording { get { lock (_lock) return _writer != null; } }

    public void Start(string path)
    {
        lock (_lock)
        {
            // Only one recording at a time is allowed; a second Start throws.
            if (_writer != null) throw new InvalidOperationException("A voice track is already being recorded.");
            _writer = new WaveFileWriter(path, new WaveFormat(44_100, 16, 2));
        }
    }

    public void Write(byte[] samples, int offset, int count)
    {
        Exception? error = null;
        lock (_lock)
        {
            // Write does nothing when no recording is active.
            try { _writer?.Write(samples, offset, count); }
            catch (Exception x)
            {
                error = x;
                try { _writer?.Dispose(); } catch { }
                _writer = null;
            }
        }
        // Raised after the lock is released, so a handler can call Start again.
        if (error != null) Error?.Invoke(error);
    }

    public void Stop()
    {
        lock (_lock)
        {
            // Disposing the writer finishes the WAV file.
            _writer?.Dispose();
            _writer = null;
        }
    }

    public void Dispose() => Stop();
}
