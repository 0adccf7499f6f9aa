/*
 * Turns control-layer errors, response and status codes, connection states, ownership and
 * reachability values into localized display text. Each lookup reads a table filled through L10n.T
 * and falls back to UnknownCode when there is no entry. The static tables are built once, when the
 * class is first used, so their text stays in the locale L10n held at that moment; L10n.Initialize
 * has to run before anything touches this class. Code takes a raw string and tries local reasons,
 * response codes, failure codes and status codes, in that order.
 */
using LordaRo.Control;
namespace LordaRo.AppModel;
public static class ErrorText
{
    /// <summary>
    /// Only Rejected errors carry a server code; a Rejected error without one is shown as
    /// ServiceUnavailable text.
    /// </summary>
    public static string Of(ControlException error) => error.Failure is ControlFailure.Rejected
        ? Response(error.ServerCode ?? ResponseCode.ServiceUnavailable) : Failure(error.Failure);
    public static string Failure(ControlFailure failure) =>
        FailureNames.TryGetValue(failure, out var name) ? name : UnknownCode;
    /// <summary>
    /// Returns null for failures with no guidance entry, such as Timeout, Disconnected,
    /// InvalidResponse and Rejected, despite the string return type.
    /// </summary>
    public static string Guidance(ControlFailure failure) =>
        FailureGuidance.GetValueOrDefault(failure);
    public static string Response(ResponseCode code) =>
        ResponseNames.TryGetValue(code, out var name) ? name : UnknownCode;
    public static string Status(StatusCode code) =>
        StatusNames.TryGetValue(code, out var name) ? name : UnknownCode;
    public static string StateName(ControlState state) =>
        StateNames.TryGetValue(state, out var name) ? name : UnknownCode;
    public static string OwnerName(LineageOwner owner) =>
        OwnerNames.TryGetValue(owner, out var name) ? name : UnknownCode;
    public static string InternetName(Reachability internet) =>
        InternetNames.TryGetValue(internet, out var name) ? name : UnknownCode;
    /// <summary>
    /// Precedence decides strings that appear in more than one list: a local reason beats a
    /// response code, which beats a failure code, which beats a status code. Example: timeout
    /// reaches FailureOf only if neither InternalReasons nor ControlWire.ResponseCodes holds it,
    /// and then yields the Timeout text.
    /// </summary>
    public static string Code(string code)
    {
        if (InternalReasons.TryGetValue(code, out var reason)) return reason;
        // The position in ControlWire.ResponseCodes is cast directly to ResponseCode, so that list
        // must keep the enum's order. The status lookup below relies on the same match between
        // StatusCodes and StatusCode.
        var response = IndexOf(ControlWire.ResponseCodes, code);
        if (response >= 0) return Response((ResponseCode)response);
        var failure = FailureOf(code);
        if (failure is { } value) return Failure(value);
        var status = IndexOf(ControlWire.StatusCodes, code);
        return status >= 0 ? Status((StatusCode)status) : UnknownCode;
    }

    /// <summary>
    /// An InvalidState rejection becomes the local code login_state_conflict, which Code resolves
    /// through InternalReasons; any other error keeps its own Code string.
    /// </summary>
    public static string LoginCode(ControlException error) =>
        error.ServerCode == ResponseCode.InvalidState ? "login_state_conflict" : error.Code;

    /// <summary>
    /// Recognizes eight failure codes. Any other string yields null, including the
    /// service_unavailable and rejected codes that CodeOf can produce.
    /// </summary>
    public static ControlFailure? FailureOf(string code) => code switch
    {
        "service_not_installed" => ControlFailure.ServiceNotInstalled,
        "service_not_running" => ControlFailure.ServiceNotRunning,
        "pipe_unavailable" => ControlFailure.PipeUnavailable,
        "identity_mismatch" => ControlFailure.IdentityMismatch,
        "identity_unverifiable" => ControlFailure.IdentityUnverifiable,
        "timeout" => ControlFailure.Timeout,
        "disconnected" => ControlFailure.Disconnected,
        "invalid_response" => ControlFailure.InvalidResponse,
        _ => null
    };
    /// <summary>
    /// Any failure not listed, Rejected included, maps to rejected.
    /// </summary>
    public static string CodeOf(ControlFailure failure) => failure switch
    {
        ControlFailure.ServiceNotInstalled => "service_not_installed",
        ControlFailure.ServiceNotRunning => "service_not_running",
        ControlFailure.ServiceUnavailable => "service_unavailable",
        ControlFailure.PipeUnavailable => "pipe_unavailable",
        ControlFailure.IdentityMismatch => "identity_mismatch",
        ControlFailure.IdentityUnverifiable => "identity_unverifiable",
        ControlFailure.Timeout => "timeout",
        ControlFailure.Disconnected => "disconnected",
        ControlFailure.InvalidResponse => "invalid_response",
        _ => "rejected"
    };
    /// <summary>
    /// Ordinal, case-sensitive linear search that returns -1 when the name is absent.
    /// </summary>
    private static int IndexOf(IReadOnlyList<string> names, string wanted)
    {
        for (var index = 0; index < names.Count; index++)
            if (string.Equals(names[index], wanted, StringComparison.Ordinal)) return index;
        return -1;
    }
    /// <summary>
    /// Shared fallback for every lookup that finds no entry, and for Code when no table knows the
    /// string.
    /// </summary>
    public static readonly string UnknownCode = L10n.T("s0254");
    /// <summary>
    /// Exposes the InternalReasons keys, which are the strings Code resolves before consulting any
    /// wire list.
    /// </summary>
    public static IReadOnlyCollection<string> LocalCodes => InternalReasons.Keys;
    /// <summary>
    /// Holds the ten failures named in CodeOf, Rejected included.
    /// </summary>
    private static readonly Dictionary<ControlFailure, string> FailureNames = new()
    {
        [ControlFailure.ServiceNotInstalled] = L10n.T("s0255"),
        [ControlFailure.ServiceNotRunning] = L10n.T("s0256"),
        [ControlFailure.ServiceUnavailable] = L10n.T("s0257"),
        [ControlFailure.PipeUnavailable] = L10n.T("s0258"),
        [ControlFailure.IdentityMismatch] = L10n.T("s0259"),
        [ControlFailure.IdentityUnverifiable] = L10n.T("s0260"),
        [ControlFailure.Timeout] = L10n.T("s0261"),
        [ControlFailure.Disconnected] = L10n.T("s0262"),
        [ControlFailure.InvalidResponse] = L10n.T("s0263"),
        [ControlFailure.Rejected] = L10n.T("s0264")
    };
    /// <summary>
    /// Only six failures have guidance; Guidance returns null for the rest.
    /// </summary>
    private static readonly Dictionary<ControlFailure, string> FailureGuidance = new()
    {
        [ControlFailure.ServiceNotInstalled] = L10n.T("s0265"),
        [ControlFailure.ServiceNotRunning] = L10n.T("s0266"),
        [ControlFailure.ServiceUnavailable] = L10n.T("s0267"),
        [ControlFailure.PipeUnavailable] = L10n.T("s0268"),
        [ControlFailure.IdentityMismatch] = L10n.T("s0269"),
        [ControlFailure.IdentityUnverifiable] = L10n.T("s0270")
    };
    /// <summary>
    /// Any response code without an entry here displays UnknownCode.
    /// </summary>
    private static readonly Dictionary<ResponseCode, string> ResponseNames = new()
    {
        [ResponseCode.DuplicateRequest] = L10n.T("s0271"), [ResponseCode.StaleGeneration] = L10n.T("s0272"),
        [ResponseCode.NeedsRepair] = L10n.T("s0273"), [ResponseCode.UnsupportedMethod] = L10n.T("s0274"),
        [ResponseCode.InvalidCredentials] = L10n.T("s0275"), [ResponseCode.Unauthorized] = L10n.T("s0276"),
        [ResponseCode.NotEntitled] = L10n.T("s0277"), [ResponseCode.OwnedByOtherUser] = L10n.T("s0278"),
        [ResponseCode.InvalidRequest] = L10n.T("s0279"), [ResponseCode.NotLoggedIn] = L10n.T("s0280"),
        [ResponseCode.InvalidState] = L10n.T("s0281"),
        [ResponseCode.UnsupportedVersion] = L10n.T("s0282"), [ResponseCode.DeviceLimit] = L10n.T("s0283"),
        [ResponseCode.Busy] = L10n.T("s0284"), [ResponseCode.OutputUnavailable] = L10n.T("s0285"),
        [ResponseCode.EmailVerificationRequired] = L10n.T("s0286"),
        [ResponseCode.AccountUnavailable] = L10n.T("s0287"), [ResponseCode.RegionUnavailable] = L10n.T("s0288"),
        [ResponseCode.EmailRequired] = L10n.T("s0289"), [ResponseCode.CaptchaFailed] = L10n.T("s0290"),
        [ResponseCode.VerificationInvalid] = L10n.T("s0291"), [ResponseCode.ServiceUnavailable] = L10n.T("s0292"),
        [ResponseCode.AccountDisabled] = L10n.T("account.disabled"),
        [ResponseCode.RateLimited] = L10n.T("account.rate-limited"),
        [ResponseCode.EmailAlreadyRegistered] = L10n.T("account.email-already-registered")
    };
    private static readonly Dictionary<StatusCode, string> StatusNames = new()
    {
        [StatusCode.NotLoggedIn] = L10n.T("s0293"), [StatusCode.AuthorizationDenied] = L10n.T("s0294"),
        [StatusCode.AuthorizationExpired] = L10n.T("s0295"), [StatusCode.AuthUnavailable] = L10n.T("s0296"),
        [StatusCode.InvalidPlan] = L10n.T("s0297"), [StatusCode.NodeUnavailable] = L10n.T("s0298"),
        [StatusCode.GameUnavailable] = L10n.T("s0299"), [StatusCode.PolicyInstallFailed] = L10n.T("s0300"),
        [StatusCode.WorkerStartFailed] = L10n.T("s0301"), [StatusCode.HandshakeTimeout] = L10n.T("s0302"),
        [StatusCode.HandshakeFailed] = L10n.T("s0303"), [StatusCode.HealthProbeFailed] = L10n.T("s0304"),
        [StatusCode.WorkerCrashed] = L10n.T("s0305"), [StatusCode.PolicyRemoveFailed] = L10n.T("s0306"),
        [StatusCode.WorkerStopFailed] = L10n.T("s0307"),
        [StatusCode.DriverConflict] = L10n.T("driver_conflict")
    };
    private static readonly Dictionary<ControlState, string> StateNames = new()
    {
        [ControlState.Idle] = L10n.T("s0308"), [ControlState.Authenticating] = L10n.T("s0309"),
        [ControlState.PreparingNetwork] = L10n.T("s0310"), [ControlState.NeedsRepair] = L10n.T("s0311"),
        [ControlState.Stopping] = L10n.T("s0312"), [ControlState.Handshaking] = L10n.T("s0313"),
        [ControlState.Connected] = L10n.T("s0314"), [ControlState.Recovering] = L10n.T("s0315")
    };

    private static readonly Dictionary<LineageOwner, string> OwnerNames = new()
    {
        [LineageOwner.None] = L10n.T("s0316"), [LineageOwner.Self] = L10n.T("s0317"),
        [LineageOwner.Other] = L10n.T("s0318")
    };

    private static readonly Dictionary<Reachability, string> InternetNames = new()
    {
        [Reachability.Unknown] = L10n.T("s0133"), [Reachability.Reachable] = L10n.T("s0319"),
        [Reachability.Unreachable] = L10n.T("s0320")
    };
    /// <summary>
    /// Keys are matched ordinally, so the case must match exactly.
    /// </summary>
    private static readonly Dictionary<string, string> InternalReasons = new(StringComparer.Ordinal)
    {
        ["login_required"] = L10n.T("s0321"), ["membership_purchase_required"] = L10n.T("s0322"),
        ["username_required"] = L10n.T("s0323"), ["username_invalid"] = L10n.T("s0324"),
        ["password_required"] = L10n.T("s0325"), ["password_invalid"] = L10n.T("s0326"),
        ["login_state_conflict"] = L10n.T("s0327"), ["token_expired"] = L10n.T("s0328"),
        ["token_save_failed"] = L10n.T("s0329"), ["token_delete_failed"] = L10n.T("s0330"),
        ["session_lost"] = L10n.T("s0331"), ["logged_in_elsewhere"] = L10n.T("s0332"),
        ["logged_out"] = L10n.T("s0333"), ["logout_unconfirmed"] = L10n.T("s0334"),
        ["service_unreachable"] = L10n.T("s0335"), ["game_required"] = L10n.T("s0336"),
        ["series_requires_title"] = L10n.T("s0337"), ["game_region_required"] = L10n.T("s0338"),
        ["exit_region_required"] = L10n.T("s0339"), ["node_required"] = L10n.T("s0340"),
        ["node_not_available"] = L10n.T("s0341"), ["invalid_selection"] = L10n.T("s0342"),
        ["routes_truncated"] = L10n.T("s0343"), ["no_exit_regions"] = L10n.T("s0344"),
        ["no_nodes"] = L10n.T("s0345"), ["connect_requested"] = L10n.T("s0346"),
        ["disconnect_requested"] = L10n.T("s0347"), ["repair_requested"] = L10n.T("s0348"),
        ["already_stopped"] = L10n.T("s0349"), ["already_stopping"] = L10n.T("s0350"),
        ["state_changed"] = L10n.T("s0351"), ["command_unconfirmed"] = L10n.T("s0352"),
        ["command_busy"] = L10n.T("s0353"), ["heartbeat_timeout"] = L10n.T("s0354"),
        ["client_error"] = L10n.T("s0355"), ["invalid_input"] = L10n.T("s0356"),
        ["export_saved"] = L10n.T("s0357"), ["export_cancelled"] = L10n.T("s0358"),
        ["export_write_failed"] = L10n.T("s0359"), ["exit_unconfirmed"] = L10n.T("s0360")
    };
}
