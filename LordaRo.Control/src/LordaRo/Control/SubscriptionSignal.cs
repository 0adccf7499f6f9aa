namespace LordaRo.Control;

/// <summary>What a <see cref="StatusSubscription"/> hands its callback.</summary>
public abstract record SubscriptionSignal;

/// <summary>
/// A status accepted by the subscription; Initial marks the first snapshot of a connection.
/// </summary>
public sealed record StatusReceived(StatusSnapshot Status, bool Resync, bool Initial, bool Telemetry)
    : SubscriptionSignal;

/// <summary>The connection ended for Code; the next attempt comes after RetryIn.</summary>
public sealed record SubscriptionInterrupted(string Code, TimeSpan RetryIn) : SubscriptionSignal;
