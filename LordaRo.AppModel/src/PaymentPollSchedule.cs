namespace LordaRo.AppModel;

/// <summary>
/// The launcher's payment-poll timing: polls wait 2s, 4s, 8s, 16s, then
/// 30s, and polling gives up after a 5-minute limit.
/// </summary>
/// <param name="Delays">The waits between polls.</param>
/// <param name="Limit">How long polling may last before it stops.</param>
internal sealed record PaymentPollSchedule(IReadOnlyList<TimeSpan> Delays, TimeSpan Limit)
{
    /// <summary>
    /// The five delays add up to 60s, well under the 5-minute limit, so the schedule has to keep
    /// polling after its last listed delay.
    /// </summary>
    internal static PaymentPollSchedule Product { get; } = new(
        [
            TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(4), TimeSpan.FromSeconds(8),
            TimeSpan.FromSeconds(16), TimeSpan.FromSeconds(30)
        ],
        TimeSpan.FromMinutes(5));
}
