/*
 * Holds exported diagnostics JSON bytes, a suggested file name, an optional problem notice and an
 * optional summary.
 */
namespace LordaRo.AppModel;

public sealed record DiagnosticsExportResult(byte[] Json, string SuggestedFileName, Notice? Problem, string? Summary = null);
