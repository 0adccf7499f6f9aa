namespace LordaRo.AppModel;

/// <summary>Session operation retry policy, injectable for tests.</summary>
public sealed record SessionOptions
{
    /// <summary>Retries of a kick whose connection broke mid-call.</summary>
    public int BrokenConnectionRetries { get; init; } = 2;

    /// <summary>Pause before one of those retries.</summary>
    public TimeSpan BrokenConnectionRetryDelay { get; init; } =
        TimeSpan.FromMilliseconds(300);

    /// <summary>Retries of a cancel refused as busy.</summary>
    public int BusyRetries { get; init; } = 2;

    /// <summary>Pause before one of those retries.</summary>
    public TimeSpan BusyRetryDelay { get; init; } = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Age past which a retained telemetry sample is treated as not available.
    /// </summary>
    public TimeSpan TelemetryStaleAfter { get; init; } = TimeSpan.FromSeconds(10);
}
