/*
 * Turns control-channel failures into exceptions and holds the protocol's fixed numbers and the
 * wire spellings of its enumerations. ControlException keeps a ControlFailure, plus a ResponseCode
 * only when the failure is Rejected, and builds its message through Describe. ControlProtocol
 * gives the per-method timeouts, pipe name, size limits, heartbeat timing and request ids.
 * ControlWire keeps ordered name lists that Name indexes by an enumerator's numeric value and that
 * IndexOf searches in the other direction, so each list's order must match its enum's values.
 */
using System;
using System.Collections.Generic;
using ControlProtocol2;

namespace LordaRo.Control;

public sealed class ControlException : Exception
{
    public ControlFailure Failure { get; }

    // Set only when a service replied; every other failure has none.
    public ResponseCode? ServerCode { get; }

    /// <summary>
    /// The message is computed by the static Describe before any field is set, so it depends only
    /// on the arguments and not on Failure or ServerCode.
    /// </summary>
    internal ControlException(ControlFailure failure, ResponseCode? code = null)
        : base(Describe(failure, code))
    {
        Failure = failure;
        // A code passed with any non-Rejected failure is dropped here, which keeps ServerCode null
        // for local failures such as timeouts.
        ServerCode = failure == ControlFailure.Rejected ? code : null;
    }

    // The failures that mean the service could not be reached; never Rejected.
    public bool ServiceUnreachable => Failure is
        ControlFailure.ServiceNotInstalled or ControlFailure.ServiceNotRunning
        or ControlFailure.ServiceUnavailable or ControlFailure.PipeUnavailable
        or ControlFailure.IdentityMismatch or ControlFailure.IdentityUnverifiable;

    /// <summary>
    /// For a Rejected failure built without a code, ServerCode stays null, so Code falls back to
    /// Message, which Describe already set to the service_unavailable spelling.
    /// </summary>
    public string Code => ServerCode is ResponseCode code
        ? ControlWire.Name(code)
        : Message;

    // A rejection reads as the service's response code; everything else as its own text.
    static string Describe(ControlFailure failure, ResponseCode? code) =>
        failure == ControlFailure.Rejected
            ? ControlWire.Name(code ?? ResponseCode.ServiceUnavailable)
            : Texts[(int)failure];

    /// <summary>
    /// Indexed by (int)failure, so entries must follow the ControlFailure values in order. Rejected
    /// takes the other branch in Describe and is never looked up here.
    /// </summary>
    static readonly string[] Texts =
    {
        "service_not_installed",
        "service_not_running",
        "service_unavailable",
        "pipe_unavailable",
        "identity_mismatch",
        "identity_unverifiable",
        "timeout",
        "disconnected",
        "invalid_response",
    };
}

public static class ControlProtocol
{
    public static readonly TimeSpan ClientMargin = TimeSpan.FromSeconds(5);

    // Methods that can wait on the service or the network get a longer
    // timeout; the quick status questions keep the default.
    public static TimeSpan MethodTimeout(ControlMethod method) => method switch
    {
        ControlMethod.Login => TimeSpan.FromSeconds(20),
        ControlMethod.AccountInfo => TimeSpan.FromSeconds(20),
        ControlMethod.PayTicket => TimeSpan.FromSeconds(10),
        ControlMethod.RegistrationConfig => TimeSpan.FromSeconds(10),
        ControlMethod.StartEmailVerification => TimeSpan.FromSeconds(35),
        ControlMethod.ConfirmEmailVerification => TimeSpan.FromSeconds(35),
        ControlMethod.ListRegions => TimeSpan.FromSeconds(10),
        ControlMethod.ListNodes => TimeSpan.FromSeconds(10),
        ControlMethod.ExportDiagnostics => TimeSpan.FromSeconds(5),
        _ => TimeSpan.FromSeconds(2),
    };

    /// <summary>
    /// A change to Version should go with a change to PipeName, which carries the matching v2
    /// suffix.
    /// </summary>
    public const int Version = 2;
    public const string PipeName = "LordaRo.Control.v2";
    /// <summary>
    /// The verbatim string yields the Windows named-pipe path \\.\pipe\LordaRo.Control.v2.
    /// </summary>
    public const string PipePath = @"\\.\pipe\" + PipeName;
    public const string ServiceName = "LordaRo";
    public const int MaxFrameBytes = 65_536;
    /// <summary>
    /// Requests are capped at a quarter of the 65,536-byte frame limit.
    /// </summary>
    public const int MaxRequestBytes = 16_384;
    /// <summary>
    /// 2^53 - 1 = 9,007,199,254,740,991, the largest integer an IEEE double holds exactly, so
    /// larger JSON numbers may lose precision.
    /// </summary>
    public const ulong MaxSafeInteger = (1UL << 53) - 1;

    internal const uint ProtocolMagic = 1_180_059;

    public static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(15);
    /// <summary>
    /// The timeout is two intervals, so one late heartbeat alone does not exceed it.
    /// </summary>
    public static readonly TimeSpan HeartbeatTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The GUID is random, so ids do not repeat in practice.
    /// </summary>
    public static string NewId() =>
        Guid.NewGuid().ToString("N");                // 32 lowercase hex
}

// Wire spellings of the protocol's enumerations, indexed by enumerator value.
public static class ControlWire
{
    /// <summary>
    /// Position i is the spelling of ControlMethod value i. Adding a method means appending at its
    /// enumerator's value, or Name returns the wrong string.
    /// </summary>
    public static IReadOnlyList<string> Methods { get; } = new ReadOnlyArray<string>(new[]
    {
        "GetStatus", "Login", "ListRegions", "ListNodes", "Connect", "Disconnect",
        "SubscribeStatus", "Logout", "ExportDiagnostics", "ReportEvent", "SetTelemetry",
        "AccountInfo", "PayTicket", "RegistrationConfig", "StartEmailVerification",
        "ConfirmEmailVerification",
    });

    public static IReadOnlyList<string> States { get; } = new ReadOnlyArray<string>(new[]
    {
        "idle", "authenticating", "preparing_network", "handshaking", "connected",
        "stopping", "recovering", "needs_repair",
    });

    /// <summary>
    /// Describe looks up ResponseCode.ServiceUnavailable here, so its index must land on
    /// "service_unavailable".
    /// </summary>
    public static IReadOnlyList<string> ResponseCodes { get; } = new ReadOnlyArray<string>(new[]
    {
        "invalid_request", "unsupported_version", "unsupported_method", "unauthorized",
        "owned_by_other_user", "not_logged_in", "invalid_credentials", "account_unavailable",
        "stale_generation", "duplicate_request", "invalid_state", "needs_repair",
        "region_unavailable", "busy", "service_unavailable", "output_unavailable",
        "not_entitled", "device_limit", "email_verification_required", "email_required",
        "captcha_failed", "verification_invalid", "account_disabled", "rate_limited",
        "email_already_registered",
    });

    public static IReadOnlyList<string> StatusCodes { get; } = new ReadOnlyArray<string>(new[]
    {
        "not_logged_in", "authorization_denied", "authorization_expired", "auth_unavailable",
        "invalid_plan", "node_unavailable", "game_unavailable", "policy_install_failed",
        "worker_start_failed", "handshake_timeout", "handshake_failed", "health_probe_failed",
        "worker_crashed", "policy_remove_failed", "worker_stop_failed", "driver_conflict",
    });

    public static IReadOnlyList<string> Owners { get; } = new ReadOnlyArray<string>(new[]
    {
        "none", "self", "other",
    });

    /// <summary>
    /// No Name overload reads Plans, MembershipStatuses or SessionProfiles. They are reached
    /// through IndexOf or direct indexing.
    /// </summary>
    public static IReadOnlyList<string> Plans { get; } = new ReadOnlyArray<string>(new[]
    {
        "monthly", "quarterly", "annual", "biennial", "dedicated", "other", "none",
    });

    public static IReadOnlyList<string> MembershipStatuses { get; } = new ReadOnlyArray<string>(new[]
    {
        "active", "expired", "none",
    });

    public static IReadOnlyList<string> Reachabilities { get; } = new ReadOnlyArray<string>(new[]
    {
        "unknown", "reachable", "unreachable",
    });

    public static IReadOnlyList<string> SessionProfiles { get; } = new ReadOnlyArray<string>(new[]
    {
        "legacy", "geo-v1", "geo-v2",
    });

    /// <summary>
    /// Each overload casts to int and indexes its list directly, with no range check of its own.
    /// </summary>
    public static string Name(this ControlMethod value) => Methods[(int)value];
    public static string Name(this ControlState value) => States[(int)value];
    public static string Name(this ResponseCode value) => ResponseCodes[(int)value];
    public static string Name(this StatusCode value) => StatusCodes[(int)value];
    public static string Name(this LineageOwner value) => Owners[(int)value];
    public static string Name(this Reachability value) => Reachabilities[(int)value];

    // -1 for spelling the protocol does not define.
    internal static int IndexOf(IReadOnlyList<string> names, string value)
    {
        // Linear, ordinal, case-sensitive scan that returns the first match. For example,
        // IndexOf(Owners, "self") gives 1, but "Self" gives -1.
        for (var i = 0; i < names.Count; i++)
        {
            if (string.Equals(names[i], value, StringComparison.Ordinal)) return i;
        }
        return -1;
    }
}
