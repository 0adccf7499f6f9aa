using LordaRo.Control;

namespace LordaRo.AppModel;

/// <summary>
/// Localized app-level system issue. It retains the bounded control failure
/// and is produced through the localized error table.
/// </summary>
public sealed record ServiceIssue(
	ControlFailure Failure, string Code, string Title, string Guidance) {
	/// <summary>
	/// When the table has no guidance for this failure, the title doubles as guidance, so Guidance
	/// is never left empty.
	/// </summary>
	internal static ServiceIssue Of(ControlFailure failure) =>
		new(
			failure,
			ErrorText.CodeOf(failure),
			ErrorText.Failure(failure),
			ErrorText.Guidance(failure) ?? ErrorText.Failure(failure));
}
