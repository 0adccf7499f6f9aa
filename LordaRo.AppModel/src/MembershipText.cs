namespace LordaRo.AppModel;

/// <summary>
/// User-facing wording for paid access: plans expand into the service's
/// own sentences, and the expiry date renders in the given time zone with
/// the service's own wall-clock rule, so the launcher and the account page
/// agree regardless of the computer's zone.
/// </summary>
public static class MembershipText
{
    /// <summary>Payment window title.</summary>
    public static string PaymentHeader => L10n.T("s0223");
    public static string WebViewMissing => L10n.T("s0224");
    public static string Expired => L10n.T("s0225");
    public static string None => L10n.T("s0226");
    public static string ExpiredRetry => L10n.T("s0227");
    public static string NoneRetry => L10n.T("s0228");
    public static string DeviceLimit => L10n.T("s0229");

    /// <summary>Sentence for an account with no personal access.</summary>
    public static string NotEntitled => L10n.T("s0562");

    /// <summary>
    /// An unknown or empty plan still gets the generic label instead of throwing.
    /// </summary>
    public static string PlanName(string plan) => plan switch
    {
        "monthly" => L10n.T("s0230"),
        "quarterly" => L10n.T("s0231"),
        "annual" => L10n.T("s0232"),
        "biennial" => L10n.T("s0233"),
        "dedicated" => L10n.T("s0234"),
        _ => L10n.T("s0235")
    };

    /// <summary>
    /// Only "active" shows a plan; an active account with no expiry drops the date, and any status
    /// other than active or expired reads as having no access.
    /// </summary>
    public static string Summary(Control.AccountInfoResult info, TimeZoneInfo zone) =>
        info.Status switch
        {
            "active" when info.ExpiresAt is { } expiry => L10n.F("s0236",
                PlanName(info.Plan), LocalDate(expiry, zone)),
            "active" => L10n.F("s0237", PlanName(info.Plan)),
            "expired" => Expired,
            _ => None
        };

    /// <summary>
    /// A limit of zero or less is shown as a plain device count without a maximum.
    /// </summary>
    public static string Devices(Control.AccountInfoResult info) => info.DeviceLimit > 0
        ? L10n.F("s0238", info.Devices, info.DeviceLimit)
        : L10n.F("s0239", info.Devices);

    /// <summary>
    /// A UTC instant's calendar date, formatted exactly as the service
    /// formats account dates: convert to the given zone's wall time first,
    /// then read the date with the invariant "yyyy-MM-dd".
    /// </summary>
    public static string LocalDate(DateTime utc, TimeZoneInfo zone) =>
        TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), zone)
            .ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// The account's reason for denying the request, or null to keep the
    /// generic message. Expiry and a full seat both surface here rather
    /// than as an opaque generic failure.
    /// </summary>
    public static string? DenialReason(Control.AccountInfoResult? info) => info switch
    {
        { Status: "expired" } => ExpiredRetry,
        { Status: "none" } => NoneRetry,
        { DeviceLimit: > 0 } when info.Devices >= info.DeviceLimit => DeviceLimit,
        _ => null
    };
}
