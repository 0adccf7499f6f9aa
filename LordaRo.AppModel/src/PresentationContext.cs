/*
 * Snapshot of sign-in, service issue, busy and start-blocker state, the current time, the
 * telemetry staleness limit and the name resolver.
 */
namespace LordaRo.AppModel;

public sealed record PresentationContext(
	bool LoggedIn,
	ServiceIssue? ServiceIssue,
	bool Busy,
	string? StartBlocker,
	DateTimeOffset Now,
	TimeSpan TelemetryStaleAfter,
	INameResolver Names);
