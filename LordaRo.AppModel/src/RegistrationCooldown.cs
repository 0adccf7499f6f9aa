namespace LordaRo.AppModel;

/// <summary>
/// Registration cooldown: counts down the wait the account service
/// reports, from a monotonic clock reading.
/// </summary>
public sealed class RegistrationCooldown
{
    private readonly TimeProvider _time;
    /// <summary>
    /// A GetTimestamp reading, not wall time, so clock changes do not stretch or shorten the wait.
    /// </summary>
    private long _start;
    private double _milliseconds;

    public RegistrationCooldown(TimeProvider? time = null) => _time = time ?? TimeProvider.System;

    /// <summary>
    /// Clamped at zero; before the first Set both fields are zero and this reads 0. Example:
    /// Set(5000), then 1.2s later this returns 3.8.
    /// </summary>
    public double RemainingSeconds =>
        Math.Max(0, (_milliseconds - _time.GetElapsedTime(_start).TotalMilliseconds) / 1000.0);

    public void Set(ulong milliseconds)
    {
        // Calling Set again restarts the countdown from now, replacing the earlier wait.
        _start = _time.GetTimestamp();
        _milliseconds = milliseconds;
    }
}
