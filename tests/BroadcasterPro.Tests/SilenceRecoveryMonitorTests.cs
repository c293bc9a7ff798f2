using BroadcasterPro.Services;

namespace BroadcasterPro.Tests;

public class SilenceRecoveryMonitorTests
{
    static readonly DateTime T0 = new(2030, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    // As MonitorBroadcastSilence calls it with the station defaults: -48 dBFS for 3 s, 30 s cooldown.
    static bool Observe(SilenceRecoveryMonitor monitor, double seconds, float peak = 0.003f, bool enabled = true,
        bool connected = true, float master = 0.8f) =>
        monitor.Observe(peak, enabled, connected, master, T0.AddSeconds(seconds), -48, 3, 30);

    [Fact]
    public void FiresOnceThePeakStaysUnderTheThresholdForTheDuration_ThenWaitsOutTheCooldown()
    {
        var monitor = new SilenceRecoveryMonitor();
        Assert.False(Observe(monitor, 0));      // 0.003 is -50 dBFS: under -48
        Assert.False(Observe(monitor, 2.9));
        Assert.True(Observe(monitor, 3));
        Assert.False(Observe(monitor, 3.1));    // a new silent stretch begins
        Assert.False(Observe(monitor, 20));     // silent long enough, but within the cooldown
        // 33 s is 3 s plus the 30 s cooldown. The silent stretch begun at 3.1 s is long enough by
        // then.
        Assert.True(Observe(monitor, 33));
    }

    [Theory]
    [InlineData(0.005f, true, true, 0.8f)]  // -46 dBFS: over the threshold
    [InlineData(0.003f, false, true, 0.8f)] // recovery disabled
    [InlineData(0.003f, true, false, 0.8f)] // encoder not connected
    [InlineData(0.003f, true, true, 0f)]    // master faded down: deliberate silence
    public void ALoudPeakOrAFailingConditionHoldsOffAndRestartsTheSilentStretch(float peak, bool enabled, bool connected, float master)
    {
        var monitor = new SilenceRecoveryMonitor();
        Assert.False(Observe(monitor, 0));
        // One observation that is loud, disabled, disconnected or at zero master breaks the
        // stretch. Counting restarts at 4 s, so it fires at 4 + 3 = 7 s.
        Assert.False(Observe(monitor, 3.5, peak, enabled, connected, master));
        Assert.False(Observe(monitor, 4));      // silent again from 4 s, not from 0
        Assert.True(Observe(monitor, 7));
    }
}
