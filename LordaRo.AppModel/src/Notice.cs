using LordaRo.Control;

namespace LordaRo.AppModel;

/// <summary>
/// User-visible presentation notice, already localized for display. It may
/// arrive through a control error or through a local presentation fault, but
/// it never forwards a raw <see cref="System.Exception"/>.
/// </summary>
public sealed record Notice(string Code, string Text, NoticeKind Kind) {
	/// <summary>
	/// Text is looked up from the code when the notice is built, so the code must be a key the
	/// localized error table knows.
	/// </summary>
	public static Notice Of(string code, NoticeKind kind) =>
		new(code, ErrorText.Code(code), kind);
	/// <summary>
	/// Control errors always become error-kind notices; only the code and localized text travel
	/// onward.
	/// </summary>
	public static Notice Of(ControlException error) =>
		new(error.Code, ErrorText.Of(error), NoticeKind.Error);
	public string Display =>
		Text;
}
