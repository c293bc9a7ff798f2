namespace BroadcasterPro.Services;

public sealed class SilenceRecoveryMonitor
{
    DateTime? _silentSince, _lastRecovery;

    // True once the on-air peak has stayed below thresholdDb for `seconds` while recovery is enabled,
    // the encoder is connected and the master is up, and `cooldownSeconds` have passed since the last true.
    public bool Observe(float peak, bool enabled, bool encoderConnected, float masterVolume, DateTime nowUtc,
        double thresholdDb, double seconds, double cooldownSeconds)
    {
        if (!enabled || !encoderConnected || masterVolume <= 0f || peak >= Math.Pow(10, thresholdDb / 20))
        {
            _silentSince = null;
            return false;
        }
        _silentSince ??= nowUtc;
        if ((nowUtc - _silentSince.Value).TotalSeconds < seconds) return false;
        if (_lastRecovery.HasValue && (nowUtc - _lastRecovery.Value).TotalSeconds < cooldownSeconds) return false;
        _lastRecovery = nowUtc;
        _silentSince = null;
        return true;
    }
}
