/*
 * Turns a control-service status snapshot plus optional telemetry into a ready-to-display
 * StatusPresentation of localized strings, button state and tray text. Present takes one of three
 * paths: a placeholder layout when no snapshot exists, a redacted layout when another user owns
 * the session, or a full layout whose kind comes from KindOf. For the full layout, ActionFor
 * chooses the primary button from the kind, the Busy flag, service reachability and any start
 * blocker. Telemetry lines appear only for an accelerating session with a fresh sample.
 * Milliseconds, Bytes and LocalTime format with invariant culture.
 */
using System.Globalization;
using LordaRo.Control;

namespace LordaRo.AppModel;

/// <summary>
/// Display category derived from a snapshot by KindOf; NoStatus is also the fallback for control
/// states without a mapping.
/// </summary>
public enum PresentationKind
{
    NoStatus,
    Idle,
    Starting,
    Accelerating,
    ConnectedWithoutEvidence,
    Stopping,
    Recovering,
    NeedsRepair,
    OtherUser,
}

/// <summary>
/// Command the main button triggers; every path here that returns None also returns the button
/// disabled.
/// </summary>
public enum PrimaryAction
{
    None,
    Start,
    Stop,
    Repair,
    Purchase,
}

public sealed record StatusPresentation(
    PresentationKind Kind,
    string Headline,
    string NextStep,
    string? LastError,
    bool ShowDetails,
    string Game,
    string GameRegion,
    string Route,
    string GenerationLine,
    string ConditionsLine,
    string RttLine,
    string TrafficLine,
    string InternetLine,
    string SinceLine,
    PrimaryAction Action,
    string ActionLabel,
    bool ActionEnabled,
    string ActionHelp,
    string TrayText)
{
    /// <summary>
    /// True only for the kind KindOf assigns when a connected session reports Conditions with All
    /// set.
    /// </summary>
    public bool IsAccelerating => Kind == PresentationKind.Accelerating;
}

public static class StatusPresenter
{
    /// <summary>
    /// Shared placeholders resolved through L10n once at type initialization and reused by every
    /// presentation, so they keep the text of the locale active at that moment.
    /// </summary>
    public static readonly string Unknown = L10n.T("s0133");
    public static readonly string Hidden = L10n.T("s0364");
    public static readonly string Collecting = L10n.T("s0365");
    public static readonly string RttLabel = L10n.T("s0366");

    /// <summary>
    /// A null snapshot yields the NoStatus layout, and a session owned by another user yields the
    /// redacted layout before its target, error or telemetry is read.
    /// </summary>
    public static StatusPresentation Present(
        StatusSnapshot? status,
        ControlTelemetry? telemetry,
        PresentationContext context)
    {
        if (status is null) return NoStatus(context);
        if (status.Owner == LineageOwner.Other) return OtherUser(status, context);

        var kind = KindOf(status);
        // Idle's next step shows the start blocker's explanation when one is set, a connected
        // session without full evidence picks its texts by whether conditions were reported at
        // all, and Recovering includes the attempt number.
        var (headline, nextStep) = kind switch
        {
            PresentationKind.Idle => (L10n.T("s0367"),
                context.StartBlocker is { } startBlocker ? ErrorText.Code(startBlocker) : L10n.T("s0368")),
            PresentationKind.Starting => (ErrorText.StateName(status.State) + "…", L10n.T("s0369")),
            PresentationKind.Accelerating => (L10n.T("s0370"), L10n.T("s0371")),
            PresentationKind.ConnectedWithoutEvidence => (
                status.Conditions is null ? L10n.T("s0372") : L10n.T("s0374"),
                status.Conditions is null ? L10n.T("s0373") : L10n.T("s0375")),
            PresentationKind.Stopping => (L10n.T("s0376"), L10n.T("s0377")),
            PresentationKind.Recovering => (L10n.F("s0378", status.Attempt), L10n.T("s0379")),
            PresentationKind.NeedsRepair => (L10n.T("s0315"), L10n.T("s0380")),
            _ => (ErrorText.StateName(status.State), ""),
        };

        // The error prefix differs between idle and active sessions; without a LastError there is
        // no error line.
        var error = status.LastError is { } code
            ? (kind == PresentationKind.Idle ? L10n.T("s0381") : L10n.T("s0382")) + ErrorText.Status(code)
            : null;

        var (action, actionLabel, actionEnabled, actionHelp) = ActionFor(status, kind, context);

        var accelerating = kind == PresentationKind.Accelerating;
        // Telemetry counts only while accelerating and when its sample, read as UTC, is no older
        // than TelemetryStaleAfter at context.Now; e.g. a 10 s window with a sample taken 12 s
        // earlier leaves shown null.
        var fresh = accelerating && telemetry is not null
                    && context.Now - new DateTimeOffset(telemetry.SampledAt, TimeSpan.Zero)
                        <= context.TelemetryStaleAfter;
        var shown = fresh ? telemetry : null;

        // Resolves to Unknown when not accelerating, Collecting while accelerating without a fresh
        // sample, Unknown again if the fresh sample has no RTT, and otherwise the milliseconds
        // plus the sample's local time.
        var rtt = accelerating
            ? shown is not null
                ? shown.AccessRttMicroseconds is { } micros
                    ? L10n.F("s0383", Milliseconds(micros), LocalTime(shown.SampledAt))
                    : Unknown
                : Collecting
            : Unknown;
        // Same staleness rule as RTT, but with no optional field, so a fresh sample always shows
        // received and sent byte counts.
        var traffic = accelerating
            ? shown is not null
                ? L10n.F("s0384", Bytes(shown.RxBytes), Bytes(shown.TxBytes))
                : Collecting
            : Unknown;

        // Without a target the game, region and route fields show a dash instead of asking the
        // name resolver.
        var target = status.Target;
        return new StatusPresentation(
            kind, headline, nextStep, error, ShowDetails: true,
            Game: target is null ? "—" : context.Names.GameName(target.GameId),
            GameRegion: target is null ? "—" : context.Names.GameRegionLabel(target.GameId, target.GameRegionId),
            Route: target is null ? "—" : context.Names.NodeName(target.NodeId),
            GenerationLine: Generation(status.Attempt),
            ConditionsLine: ConnectionCheck(status.Conditions),
            RttLine: Rtt(rtt),
            TrafficLine: L10n.F("s0385", traffic),
            InternetLine: L10n.F("s0386", ErrorText.InternetName(status.Internet)),
            SinceLine: L10n.F("s0387", LocalTime(status.Since)),
            Action: action,
            ActionLabel: actionLabel,
            ActionEnabled: actionEnabled,
            ActionHelp: actionHelp,
            TrayText: Tray(headline));
    }

    /// <summary>
    /// The owner check runs first so another user's session is OtherUser in any state; Connected
    /// counts as Accelerating only when Conditions exists and All is true.
    /// </summary>
    public static PresentationKind KindOf(StatusSnapshot status)
    {
        if (status.Owner == LineageOwner.Other) return PresentationKind.OtherUser;
        return status.State switch
        {
            ControlState.Idle => PresentationKind.Idle,
            ControlState.Authenticating or ControlState.PreparingNetwork or ControlState.Handshaking
                => PresentationKind.Starting,
            ControlState.Connected
                => status.Conditions is { All: true } ? PresentationKind.Accelerating
                                                      : PresentationKind.ConnectedWithoutEvidence,
            ControlState.Stopping => PresentationKind.Stopping,
            ControlState.Recovering => PresentationKind.Recovering,
            ControlState.NeedsRepair => PresentationKind.NeedsRepair,
            _ => PresentationKind.NoStatus,
        };
    }

    /// <summary>
    /// Start requires an idle control state and a session not owned by another user.
    /// </summary>
    public static bool CanStartFrom(StatusSnapshot status) =>
        status.State == ControlState.Idle && status.Owner != LineageOwner.Other;

    /// <summary>
    /// Stop is allowed for the caller's own session unless idle or already stopping, or for an
    /// ownerless session stuck in NeedsRepair.
    /// </summary>
    public static bool CanStopFrom(StatusSnapshot status) =>
        (status.Owner == LineageOwner.Self
         && status.State is not ControlState.Idle and not ControlState.Stopping)
        || (status.Owner == LineageOwner.None && status.State == ControlState.NeedsRepair);

    /// <summary>
    /// Branch order matters: Idle is settled first, NeedsRepair becomes Repair only when a stop is
    /// permitted, Stopping gives a disabled None, any other stoppable state gives Stop, and the
    /// rest get a disabled None. Reachable means no ServiceIssue is set.
    /// </summary>
    private static (PrimaryAction, string, bool, string) ActionFor(
        StatusSnapshot status, PresentationKind kind, PresentationContext context)
    {
        var reachable = context.ServiceIssue is null;
        if (kind == PresentationKind.Idle)
        {
            var blocker = context.StartBlocker;
            // This blocker turns the button into Purchase, and its enabled check leaves the
            // blocker out, unlike the Start branch below.
            if (blocker == "membership_purchase_required")
            {
                var enabled = !context.Busy && reachable && CanStartFrom(status);
                return (PrimaryAction.Purchase, L10n.T("s0388"), enabled, L10n.T("s0389"));
            }
            var startEnabled = blocker is null && !context.Busy && reachable && CanStartFrom(status);
            // Help text precedence: busy first, then the blocker's explanation, then the default
            // hint.
            var help = context.Busy ? ErrorText.Code("command_busy")
                       : blocker is not null ? ErrorText.Code(blocker)
                       : L10n.T("s0390");
            return (PrimaryAction.Start, L10n.T("s0388"), startEnabled, help);
        }
        // A NeedsRepair session that CanStopFrom rejects falls through to the final disabled None.
        if (kind == PresentationKind.NeedsRepair && CanStopFrom(status))
            return (PrimaryAction.Repair, L10n.T("s0391"), !context.Busy && reachable,
                context.Busy ? ErrorText.Code("command_busy") : L10n.T("s0392"));
        if (kind == PresentationKind.Stopping)
            return (PrimaryAction.None, L10n.T("s0376"), false, L10n.T("s0393"));
        if (CanStopFrom(status))
            return (PrimaryAction.Stop, L10n.T("s0394"), !context.Busy && reachable,
                context.Busy ? ErrorText.Code("command_busy") : L10n.T("s0395"));
        return (PrimaryAction.None, L10n.T("s0388"), false, L10n.T("s0396"));
    }

    /// <summary>
    /// Used when no snapshot was received: headline, next step, action help and tray text all
    /// depend on whether a ServiceIssue is set, and Start is offered but disabled.
    /// </summary>
    private static StatusPresentation NoStatus(PresentationContext context)
    {
        var issue = context.ServiceIssue;
        return new StatusPresentation(
            PresentationKind.NoStatus, issue is null ? L10n.T("s0397") : L10n.T("s0398"),
            issue?.Guidance ?? L10n.T("s0399"),
            null, ShowDetails: true,
            "—", "—", "—",
            GenerationLine: "",
            ConditionsLine: ConnectionCheck(null),
            RttLine: Rtt(Unknown),
            TrafficLine: L10n.F("s0385", Unknown),
            InternetLine: L10n.F("s0386", Unknown),
            SinceLine: L10n.T("s0401"),
            Action: PrimaryAction.Start,
            ActionLabel: L10n.T("s0388"),
            ActionEnabled: false,
            ActionHelp: issue is null ? L10n.T("s0402") : ErrorText.Code("service_unreachable"),
            TrayText: Tray(issue is null ? L10n.T("s0397") : L10n.T("s0398")));
    }

    /// <summary>
    /// Fills every session detail with Hidden and exposes only the state name, so the other user's
    /// target and telemetry never enter the view or tray.
    /// </summary>
    private static StatusPresentation OtherUser(StatusSnapshot status, PresentationContext context) =>
        new(PresentationKind.OtherUser, L10n.T("s0403"), L10n.T("s0404"),
            null, ShowDetails: false,
            Hidden, Hidden, Hidden,
            GenerationLine: "",
            ConditionsLine: L10n.F("s0400", Hidden),
            RttLine: Rtt(Hidden),
            TrafficLine: L10n.F("s0385", Hidden),
            InternetLine: L10n.F("s0405", Hidden),
            SinceLine: L10n.F("s0406", ErrorText.StateName(status.State)),
            Action: PrimaryAction.None,
            ActionLabel: L10n.T("s0388"),
            ActionEnabled: false,
            ActionHelp: ErrorText.Response(ResponseCode.OwnedByOtherUser),
            TrayText: Tray(L10n.T("s0407")));

    /// <summary>
    /// Null conditions give the unknown line and All gives a fixed line; otherwise the four flags
    /// are counted, e.g. Authorized and Handshake true with the rest false gives 2.
    /// </summary>
    public static string ConnectionCheck(ControlConditions? conditions)
    {
        if (conditions is null) return L10n.F("s0400", Unknown);
        if (conditions.All) return L10n.T("s0408");
        var passed = (conditions.Authorized ? 1 : 0) + (conditions.PolicyInstalled ? 1 : 0)
                     + (conditions.Handshake ? 1 : 0) + (conditions.Health ? 1 : 0);
        return L10n.F("s0409", passed);
    }

    /// <summary>
    /// An attempt of 0 or below yields an empty line rather than a zero count.
    /// </summary>
    private static string Generation(int attempt) => attempt > 0 ? L10n.F("s0410", attempt) : "";

    /// <summary>
    /// Chinese and Japanese locales take a full-width colon; all others take an ASCII colon and
    /// space.
    /// </summary>
    private static string Rtt(string line) =>
        RttLabel + (L10n.Locale is "zh-CN" or "zh-TW" or "ja" ? "：" : ": ") + line;

    /// <summary>
    /// Prefixes the fixed app label and cuts the result to at most 127 characters; a 200-character
    /// headline keeps only the first 127 characters of the combined text.
    /// </summary>
    private static string Tray(string headline)
    {
        var combined = "LordaRo · " + headline;
        return combined.Length <= 127 ? combined : combined[..127];
    }

    /// <summary>
    /// Converts microseconds to milliseconds with one decimal regardless of the user's culture,
    /// e.g. 2500 gives 2.5 ms.
    /// </summary>
    public static string Milliseconds(uint micros) =>
        (micros / 1000.0).ToString("0.0", CultureInfo.InvariantCulture) + " ms";

    /// <summary>
    /// Values under 1024 print as whole bytes; larger ones are divided by 1024 until under 1024 or
    /// the PB unit is reached, e.g. 1536 gives 1.5 KB and 1048576 gives 1.0 MB.
    /// </summary>
    public static string Bytes(ulong value)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB", "PB"];
        if (value < 1024) return value.ToString(CultureInfo.InvariantCulture) + " B";
        double scaled = value;
        var i = 0;
        while (scaled >= 1024 && i < units.Length - 1) { scaled /= 1024; i++; }
        return scaled.ToString("0.0", CultureInfo.InvariantCulture) + " " + units[i];
    }

    /// <summary>
    /// SpecifyKind makes the value read as UTC whatever its Kind, so ToLocalTime always converts;
    /// the fixed pattern and invariant culture keep the text identical across locales.
    /// </summary>
    public static string LocalTime(DateTime utc) =>
        DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime()
            .ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
}
