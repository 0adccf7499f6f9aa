/*
 * Pairs an exit decision with a notice: Now exits at once with no notice, while WithProblem holds
 * off the exit and carries the notice instead.
 */
namespace LordaRo.AppModel;

public sealed record ExitPlan(bool ExitNow, Notice? Problem) {
	private static readonly ExitPlan s_now = new(true, null);
	internal static ExitPlan Now => s_now;
	internal static ExitPlan WithProblem(Notice notice) =>
		new(false, notice);
}
