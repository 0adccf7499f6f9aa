/*
 * Public enumerations for the control protocol: lifecycle state, status and failure codes, request
 * methods and response codes. None of the members has an explicit number, so each member's integer
 * follows its declaration order. Inserting or reordering members changes those integers.
 */
namespace LordaRo.Control;

public enum ControlState
{
    /// <summary>
    /// Idle is first, so default(ControlState) is Idle.
    /// </summary>
    Idle,
    Authenticating,
    PreparingNetwork,
    Handshaking,
    Connected,
    Stopping,
    Recovering,
    NeedsRepair
}

public enum StatusCode
{
    /// <summary>
    /// Being first, NotLoggedIn is the value of an unset StatusCode.
    /// </summary>
    NotLoggedIn,
    AuthorizationDenied,
    AuthorizationExpired,
    AuthUnavailable,
    InvalidPlan,
    NodeUnavailable,
    GameUnavailable,
    PolicyInstallFailed,
    WorkerStartFailed,
    HandshakeTimeout,
    HandshakeFailed,
    HealthProbeFailed,
    WorkerCrashed,
    PolicyRemoveFailed,
    WorkerStopFailed,
    DriverConflict
}

public enum ControlFailure
{
    ServiceNotInstalled,
    ServiceNotRunning,
    ServiceUnavailable,
    PipeUnavailable,
    IdentityMismatch,
    IdentityUnverifiable,
    Timeout,
    Disconnected,
    InvalidResponse,
    Rejected
}

public enum ControlMethod
{
    GetStatus,
    Login,
    ListRegions,
    ListNodes,
    Connect,
    Disconnect,
    SubscribeStatus,
    Logout,
    ExportDiagnostics,
    ReportEvent,
    SetTelemetry,
    AccountInfo,
    PayTicket,
    RegistrationConfig,
    StartEmailVerification,
    ConfirmEmailVerification
}

public enum LineageOwner
{
    /// <summary>
    /// None is the default value of LineageOwner.
    /// </summary>
    None,
    Self,
    Other
}

public enum Reachability
{
    /// <summary>
    /// Unknown is the default value of Reachability.
    /// </summary>
    Unknown,
    Reachable,
    Unreachable
}

public enum ResponseCode
{
    /// <summary>
    /// InvalidRequest is the default value of ResponseCode.
    /// </summary>
    InvalidRequest,
    UnsupportedVersion,
    UnsupportedMethod,
    Unauthorized,
    OwnedByOtherUser,
    NotLoggedIn,
    InvalidCredentials,
    AccountUnavailable,
    StaleGeneration,
    DuplicateRequest,
    InvalidState,
    NeedsRepair,
    RegionUnavailable,
    Busy,
    ServiceUnavailable,
    OutputUnavailable,
    NotEntitled,
    DeviceLimit,
    EmailVerificationRequired,
    EmailRequired,
    CaptchaFailed,
    VerificationInvalid,
    AccountDisabled,
    RateLimited,
    EmailAlreadyRegistered
}
