namespace LordaRo.Control;

/// <summary>
/// The pipe a client talks to and its timeouts; the client hands the same options to each status
/// subscription.
/// </summary>
internal sealed record ConnectOptions
{
    public static ConnectOptions Production { get; } = new();

    public string PipeName { get; init; } = ControlProtocol.PipeName;

    public TimeSpan HeartbeatTimeout { get; init; } = ControlProtocol.HeartbeatTimeout;

    public TimeSpan ReconnectDelay { get; init; } = TimeSpan.FromSeconds(1);

    public TimeSpan ReconnectDelayCap { get; init; } = TimeSpan.FromSeconds(30);

    public TimeSpan StopTimeout { get; init; } = TimeSpan.FromSeconds(2);

    public TimeSpan TimeoutFor(ControlMethod method) =>
        ControlProtocol.MethodTimeout(method) + ControlProtocol.ClientMargin;
}
