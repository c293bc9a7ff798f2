using System.Runtime.CompilerServices;
using NAudio.Wave;

namespace BroadcasterPro.Tests;

static class TestSupport
{
    /// <summary>
    /// The process id gives each concurrent test run its own folder.
    /// </summary>
    public static string Temp { get; } = Path.Combine(Path.GetTempPath(), "pb-tests-" + Environment.ProcessId);

    // Storage and licensing live in the app-data folder: point it at a folder of this run's
    // (on Linux ApplicationData is $XDG_CONFIG_HOME, and "" when that folder is missing).
    [ModuleInitializer]
    internal static void PointAppDataAtTemp()
    {
        string appData = Path.Combine(Temp, "appdata");
        Directory.CreateDirectory(appData);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
    }

    public static string NewFolder(string name)
    {
        // The random suffix gives every call an empty folder of its own.
        string path = Path.Combine(Temp, name + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(path);
        return path;
    }

    // A 44.1 kHz 16-bit WAV: a tone of `amplitude` for `seconds`, with silent lead-in and tail.
    public static string WriteWav(string path, double seconds, float amplitude = 0.5f, int channels = 2,
        double leadSilence = 0, double tailSilence = 0, double frequency = 440)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var writer = new WaveFileWriter(path, new WaveFormat(44100, 16, channels));
        // Counts are frames per channel at 44100 a second. For example, 0.5 s of lead-in gives
        // 22050 silent frames.
        int lead = (int)(leadSilence * 44100), tone = (int)(seconds * 44100), tail = (int)(tailSilence * 44100);
        var frame = new float[channels];
        for (int i = 0; i < lead + tone + tail; i++)
        {
            // The phase comes from the overall frame index, so the tone starts mid-cycle when
            // there is a lead-in.
            float v = i >= lead && i < lead + tone ? amplitude * (float)Math.Sin(2 * Math.PI * frequency * i / 44100) : 0f;
            // Every channel gets the same sample.
            Array.Fill(frame, v);
            writer.WriteSamples(frame, 0, channels);
        }
        return path;
    }
}

// Storage and the licensing state are static: tests that touch them run one at a time.
[CollectionDefinition("Storage", DisableParallelization = true)]
public class StorageCollection { }
