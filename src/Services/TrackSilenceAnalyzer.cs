/*
 * Scans a mono or stereo audio file in 441-frame windows, measuring RMS per window, to set a
 * track's cue-in where sound starts and its outro where trailing silence begins. Sound starts at
 * the first of three loud windows in a row. Trailing silence counts only after that point and must
 * span at least 75 quiet windows reaching the end of the file. Results outside the sanity limits
 * leave the track's existing values untouched.
 */
using NAudio.Wave;
using BroadcasterPro.Models;

namespace BroadcasterPro.Services;

public static class TrackSilenceAnalyzer
{
    const int WindowFrames = 441; // ~10 ms
    const double ThresholdRms = 0.005623413; // -45 dBFS
    const int RequiredQuietWindows = 75; // ~750 ms
    const int RequiredLoudWindows = 3;

    public static void Apply(Track track)
    {
        using AudioFileReader reader = new(track.Path);
        int channels = reader.WaveFormat.Channels;
        if (channels is < 1 or > 2) return;
        int sampleRate = reader.WaveFormat.SampleRate;
        float[] buffer = new float[8192];
        long firstActiveFrame = -1, trailingQuietStartFrame = -1;
        int consecutiveLoud = 0, consecutiveQuiet = 0;
        double sumSquares = 0;
        int framesInWindow = 0;
        long windowStartFrame = 0;

        // Closes the current window. It is also called once after the loop, so a short final
        // window is still measured.
        void FinishWindow()
        {
            if (framesInWindow == 0) return;
            double rms = Math.Sqrt(sumSquares / (framesInWindow * channels));
            bool loud = rms >= ThresholdRms;
            if (loud) {
                consecutiveLoud++; consecutiveQuiet = 0; trailingQuietStartFrame = -1;
                // The start is set back to the first window of the loud run: if the third loud
                // window starts at frame 4410, firstActiveFrame is 4410 - 2 × 441 = 3528.
                if (consecutiveLoud >= RequiredLoudWindows && firstActiveFrame < 0)
                    firstActiveFrame = windowStartFrame - (RequiredLoudWindows - 1) * WindowFrames;
            } else {
                consecutiveLoud = 0;
                // Quiet windows before the first sound are not counted, and any loud window resets
                // the run, so only silence that lasts to the end is kept.
                if (firstActiveFrame >= 0) {
                    if (consecutiveQuiet == 0) trailingQuietStartFrame = windowStartFrame;
                    consecutiveQuiet++;
                }
            }
            windowStartFrame += framesInWindow;
            framesInWindow = 0; sumSquares = 0;
        }

        int read;
        while ((read = reader.Read(buffer, 0, buffer.Length)) > 0) {
            for (int i = 0; i < read; i += channels) {
                for (int channel = 0; channel < channels; channel++) {
                    float sample = buffer[i + channel];
                    sumSquares += sample * sample;
                }
                if (++framesInWindow >= WindowFrames) FinishWindow();
            }
        }
        FinishWindow();
        if (firstActiveFrame < 0) return;

        // Keep 20 ms of pre-roll so an intentional soft entrance is not clipped.
        double cueIn = Math.Max(0, firstActiveFrame / (double)sampleRate - 0.02);
        // At 44100 Hz, 3528 frames is 0.08 s, giving a cue-in of 0.06 s, which passes the 0.05 s
        // minimum.
        if (cueIn > 0.05 && cueIn < reader.TotalTime.TotalSeconds - 0.1)
            track.CueIn = cueIn;
        if (consecutiveQuiet >= RequiredQuietWindows && trailingQuietStartFrame >= 0) {
            double outroStart = trailingQuietStartFrame / (double)sampleRate;
            // Compared against the computed cue-in even when that cue-in was not stored on the
            // track.
            if (outroStart > cueIn + 10 && outroStart < reader.TotalTime.TotalSeconds - 0.25)
                track.OutroStart = outroStart;
        }
    }
}
