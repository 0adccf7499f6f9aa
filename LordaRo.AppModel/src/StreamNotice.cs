namespace LordaRo.AppModel;

/// <summary>
/// Why the status stream was interrupted, and when it is tried again.
/// </summary>
public sealed record StreamNotice(string Code, DateTimeOffset RetryAt) {
	public string Text(DateTimeOffset now) {
		// Rounds up so a partial second still counts: 1.2 seconds left shows 2, and a past RetryAt
		// clamps to 0.
		int seconds = Math.Max(0, (int)Math.Ceiling((RetryAt - now).TotalSeconds));
		string retry = seconds > 0 ? L10n.F("s0361", seconds) : L10n.T("s0362");
		return L10n.F("s0363", ErrorText.Code(Code), retry);
	}
}
