using ControlProtocol2;

namespace LordaRo.Control;

/// <summary>Local control client for the LordaRo VPN service.</summary>
/// <remarks>Each method performs one request and result cycle over its own named-pipe connection.</remarks>
public sealed class ControlClient
{
    /// <summary>
    /// Supplies the pipe endpoint and the per-method attempt timeouts; the same options are handed
    /// to each status subscription.
    /// </summary>
    private readonly ConnectOptions _options;

    /// <summary>Initializes a control client for the local service.</summary>
    /// <remarks>Uses the service's production Windows named pipe.</remarks>
    public ControlClient() : this(ConnectOptions.Production)
    {
    }

    /// <summary>
    /// Lets different options, with their own pipe and timeouts, be supplied in place of the
    /// production ones.
    /// </summary>
    internal ControlClient(ConnectOptions options) => _options = options;

    /// <summary>Loads the status snapshot without enabling telemetry events.</summary>
    /// <param name="cancellation">Stops local waiting for the response; it does not cancel an applied service operation.</param>
    /// <returns>A snapshot containing lifecycle, telemetry, tunnel, and an account's current state.</returns>
    /// <exception cref="ControlException">Thrown when local waiting ends, the protocol is invalid, or the service rejects the request.</exception>
    public async Task<StatusSnapshot> GetStatusAsync(CancellationToken cancellation = default)
        => (StatusSnapshot)await SendAsync(ControlMethod.GetStatus, EmptyParams.Instance, cancellation: cancellation).ConfigureAwait(false);

    /// <summary>Gets service-supplied email-registration password requirements.</summary>
    /// <param name="cancellation">Stops local waiting for the response; it does not cancel an applied service operation.</param>
    /// <returns>The staged registration-service key and password metadata; authentication and size limits are authoritative.</returns>
    /// <exception cref="ControlException">Thrown when local waiting ends, the protocol is invalid, or the service rejects the request.</exception>
    public async Task<RegistrationConfigResult> RegistrationConfigAsync(CancellationToken cancellation = default)
        => (RegistrationConfigResult)await SendAsync(ControlMethod.RegistrationConfig, EmptyParams.Instance, cancellation: cancellation).ConfigureAwait(false);

    /// <summary>Starts email ownership verification for registration and returns the service-owned verification lifetime.</summary>
    /// <param name="parameters">One-time registration code and related material for email registration.</param>
    /// <param name="cancellation">Stops local waiting for the response; it does not cancel an applied service operation.</param>
    /// <returns>A service verification lifetime for the staged registration; it is metadata, not the final account success result.</returns>
    /// <exception cref="ControlException">Thrown when local waiting ends, the protocol is invalid, or the service rejects the request.</exception>
    public async Task<StartEmailVerificationResult> StartEmailVerificationAsync(StartEmailVerificationParams parameters, CancellationToken cancellation = default)
        => (StartEmailVerificationResult)await SendAsync(ControlMethod.StartEmailVerification, parameters, cancellation: cancellation).ConfigureAwait(false);

    /// <summary>Submits an email ownership verification code and completes email registration only after service redemption succeeds.</summary>
    /// <param name="parameters">Email verification code for the staged registration.</param>
    /// <param name="cancellation">Stops local waiting for the response; it does not cancel an applied service operation.</param>
    /// <returns>Service-owned registration outcome and the remaining verification-code attempt count.</returns>
    /// <exception cref="ControlException">Thrown when local waiting ends, the protocol is invalid, or the service rejects the request.</exception>
    public async Task<ConfirmEmailVerificationResult> ConfirmEmailVerificationAsync(ConfirmEmailVerificationParams parameters, CancellationToken cancellation = default)
        => (ConfirmEmailVerificationResult)await SendAsync(ControlMethod.ConfirmEmailVerification, parameters, cancellation: cancellation).ConfigureAwait(false);

    /// <summary>Starts a password login through the LordaRo account service.</summary>
    /// <param name="username">Account username provided by the caller.</param>
    /// <param name="password">Secret password sent with the login request.</param>
    /// <param name="cancellation">Stops local waiting for the response; it does not cancel an applied service operation.</param>
    /// <returns>A result containing the redacted status snapshot and a service login state.</returns>
    /// <exception cref="ControlException">Thrown when local waiting ends, the protocol is invalid, or the service rejects the request.</exception>
    public async Task<LoginResult> LoginAsync(string username, SecretString password, CancellationToken cancellation = default)
        => (LoginResult)await SendAsync(ControlMethod.Login, new PasswordLoginParams(username, password), cancellation: cancellation).ConfigureAwait(false);

    /// <summary>Completes a login with a short-lived client-supplied account token.</summary>
    /// <param name="token">Account token sent with the login request.</param>
    /// <param name="cancellation">Stops local waiting for the response; it does not cancel an applied service operation.</param>
    /// <returns>A result containing the redacted status snapshot and a service login state.</returns>
    /// <exception cref="ControlException">Thrown when local waiting ends, the protocol is invalid, or the service rejects the request.</exception>
    public async Task<LoginResult> LoginAsync(AccountToken token, CancellationToken cancellation = default)
        => (LoginResult)await SendAsync(ControlMethod.Login, new TokenLoginParams(token), cancellation: cancellation).ConfigureAwait(false);

    /// <summary>Loads available service-provided regions without changing credentials or connection state.</summary>
    /// <param name="cancellation">Stops local waiting for the response; it does not cancel an applied service operation.</param>
    /// <returns>The catalog returned by the LordaRo account service.</returns>
    /// <exception cref="ControlException">Thrown when local waiting ends, the protocol is invalid, or the service rejects the request.</exception>
    public async Task<RegionsResult> ListRegionsAsync(CancellationToken cancellation = default)
        => (RegionsResult)await SendAsync(ControlMethod.ListRegions, EmptyParams.Instance, cancellation: cancellation).ConfigureAwait(false);

    /// <summary>Loads available service-provided nodes for one completely formed regional ID.</summary>
    /// <param name="regionId">Exact regional identifier; the returned catalog must carry the same identifier.</param>
    /// <param name="cancellation">Stops local waiting for the response; it does not cancel an applied service operation.</param>
    /// <returns>The selected catalog. Its identifier is protocol data, not proof of a successful connection.</returns>
    /// <exception cref="ControlException">Thrown when local waiting ends, the protocol is invalid, or the service rejects the request.</exception>
    public async Task<NodesResult> ListNodesAsync(string regionId, CancellationToken cancellation = default)
    {
        // The cast relies on the codec decoding the result by method, so ListNodes always yields a
        // NodesResult or throws.
        var result = (NodesResult)await SendAsync(ControlMethod.ListNodes, new ListNodesParams(regionId), cancellation: cancellation).ConfigureAwait(false);
        // The node list must belong to the region asked for; a catalog for any other region, even
        // a well-formed one, is treated as an invalid response rather than returned.
        return result.RegionId == regionId ? result : throw new ControlException(ControlFailure.InvalidResponse);
    }

    /// <summary>Applies an explicit tunnel target under the client-owned request ID.</summary>
    /// <param name="target">Region and node selection to use for this connection attempt.</param>
    /// <param name="requestId">Optional fixed request identifier; otherwise a new identifier is assigned.</param>
    /// <param name="cancellation">Stops local waiting for the response; it does not cancel an applied service operation.</param>
    /// <returns>A command result returned by the service.</returns>
    /// <exception cref="ControlException">Thrown when local waiting ends, the protocol is invalid, or the service rejects the request.</exception>
    public async Task<CommandResult> ConnectAsync(ConnectParams target, string? requestId = null, CancellationToken cancellation = default)
        => (CommandResult)await SendAsync(ControlMethod.Connect, target, requestId, cancellation).ConfigureAwait(false);

    /// <summary>Removes the service's current explicit tunnel target under the client-owned request ID.</summary>
    /// <param name="target">Command containing the expected service lifecycle version.</param>
    /// <param name="requestId">Optional fixed request identifier; otherwise a new identifier is assigned.</param>
    /// <param name="cancellation">Stops local waiting for the response; it does not cancel an applied service operation.</param>
    /// <returns>A command result returned by the service.</returns>
    /// <exception cref="ControlException">Thrown when local waiting ends, the protocol is invalid, or the service rejects the request.</exception>
    public async Task<CommandResult> DisconnectAsync(DisconnectParams target, string? requestId = null, CancellationToken cancellation = default)
        => (CommandResult)await SendAsync(ControlMethod.Disconnect, target, requestId, cancellation).ConfigureAwait(false);

    /// <summary>Invalidates the active account session under the client-owned request ID.</summary>
    /// <param name="requestId">Optional fixed request identifier; otherwise a new identifier is assigned.</param>
    /// <param name="cancellation">Stops local waiting for the response; it does not cancel an applied service operation.</param>
    /// <returns>A command result returned by the service.</returns>
    /// <exception cref="ControlException">Thrown when local waiting ends, the protocol is invalid, or the service rejects the request.</exception>
    public async Task<CommandResult> LogoutAsync(string? requestId = null, CancellationToken cancellation = default)
        => (CommandResult)await SendAsync(ControlMethod.Logout, EmptyParams.Instance, requestId, cancellation).ConfigureAwait(false);

    /// <summary>Exports redacted service diagnostics.</summary>
    /// <param name="cancellation">Stops local waiting for the response; it does not cancel an applied service operation.</param>
    /// <returns>A report containing diagnostic data collected by the service.</returns>
    /// <exception cref="ControlException">Thrown when local waiting ends, the protocol is invalid, or the service rejects the request.</exception>
    public async Task<DiagnosticsReport> ExportDiagnosticsAsync(CancellationToken cancellation = default)
        => (DiagnosticsReport)await SendAsync(ControlMethod.ExportDiagnostics, EmptyParams.Instance, cancellation: cancellation).ConfigureAwait(false);

    /// <summary>Reports a caller-supplied event to the service.</summary>
    /// <param name="name">Event name accepted by the protocol's event name syntax.</param>
    /// <param name="fields">JSON scalar values keyed by field name.</param>
    /// <param name="cancellation">Stops local waiting for the response; it does not cancel an applied service operation.</param>
    /// <returns>The service's receipt for the event.</returns>
    /// <exception cref="ControlException">Thrown when local waiting ends, the protocol is invalid, or the service rejects the request.</exception>
    public async Task<ReportEventResult> ReportEventAsync(string name, IReadOnlyDictionary<string, object?> fields, CancellationToken cancellation = default)
        => (ReportEventResult)await SendAsync(ControlMethod.ReportEvent, new ReportEventParams(name, fields), cancellation: cancellation).ConfigureAwait(false);

    /// <summary>Changes only the current telemetry switch without starting or stopping the tunnel or session.</summary>
    /// <param name="enabled">Requested telemetry state.</param>
    /// <param name="cancellation">Stops local waiting for the response; it does not cancel an applied service operation.</param>
    /// <returns>A status snapshot from the service.</returns>
    /// <exception cref="ControlException">Thrown when local waiting ends, the protocol is invalid, or the service rejects the request.</exception>
    public async Task<StatusSnapshot> SetTelemetryAsync(bool enabled, CancellationToken cancellation = default)
        => (StatusSnapshot)await SendAsync(ControlMethod.SetTelemetry, new SetTelemetryParams(enabled), cancellation: cancellation).ConfigureAwait(false);

    /// <summary>Loads the current authenticated account profile from the service.</summary>
    /// <param name="cancellation">Stops local waiting for the response; it does not cancel an applied service operation.</param>
    /// <returns>Account fields provided by the service.</returns>
    /// <exception cref="ControlException">Thrown when local waiting ends, the protocol is invalid, or the service rejects the request.</exception>
    public async Task<AccountInfoResult> AccountInfoAsync(CancellationToken cancellation = default)
        => (AccountInfoResult)await SendAsync(ControlMethod.AccountInfo, EmptyParams.Instance, cancellation: cancellation).ConfigureAwait(false);

    /// <summary>Creates a remote billing ticket for the current authenticated account.</summary>
    /// <param name="locale">Locale string for the payment page.</param>
    /// <param name="cancellation">Stops local waiting for the response; it does not cancel an applied service operation.</param>
    /// <returns>A payment URL and remote ticket expiration time for client use.</returns>
    /// <exception cref="ControlException">Thrown when local waiting ends, the protocol is invalid, or the service rejects the request.</exception>
    public async Task<PayTicketResult> PayTicketAsync(string locale, CancellationToken cancellation = default)
        => (PayTicketResult)await SendAsync(ControlMethod.PayTicket, new PayTicketParams(locale), cancellation: cancellation).ConfigureAwait(false);

    /// <summary>Starts a caller-owned stream of status signals.</summary>
    /// <param name="telemetry">Requested telemetry state for this subscription.</param>
    /// <param name="onSignal">Handler receiving subscription signals.</param>
    /// <returns>The subscription object.</returns>
    public StatusSubscription SubscribeStatus(bool telemetry, Action<SubscriptionSignal> onSignal)
        => new(_options, telemetry, onSignal);

    /// <summary>
    /// All public calls funnel through here, which sets the request id, enforces the deadline and
    /// maps failures to ControlException.
    /// </summary>
    private async Task<object> SendAsync(
        ControlMethod method,
        RequestParams parameters,
        string? requestId = null,
        CancellationToken cancellation = default)
    {
        // A caller-supplied id is kept as is, so retrying Connect, Disconnect or Logout with the
        // same id lets the service recognise a repeat of an operation it may already have applied.
        var id = requestId ?? ControlProtocol.NewId();
        // The request is encoded before the timeout starts, so encoding failures surface directly
        // and do not count against the attempt deadline.
        var request = ControlCodec.EncodeRequest(new ControlRequest(id, method, parameters));
        // The linked source fires on whichever comes first, the caller's token or the per-method
        // deadline, so one token bounds both connecting and the exchange.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // The deadline is chosen per method by the options, so slow operations such as
        // connecting a tunnel can get a longer budget than a status read.
        timeout.CancelAfter(_options.TimeoutFor(method));
        try
        {
            // Each call opens its own pipe connection and disposes it after one reply, so no state
            // is shared between concurrent calls on the same client.
            using var connection = await NamedPipeConnection.ConnectAsync(_options, timeout.Token).ConfigureAwait(false);
            return await ExchangeAsync(connection, method, id, request, timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            throw new ControlException(ControlFailure.Timeout);
        }
    }

    /// <summary>
    /// Internal and static so the exchange can run on any connection without a client instance; it
    /// sends exactly one request and reads exactly one frame.
    /// </summary>
    internal static async Task<object> ExchangeAsync(
        NamedPipeConnection connection,
        ControlMethod method,
        string? id,
        byte[] request,
        CancellationToken cancellation)
    {
        await connection.SendAsync(request, cancellation).ConfigureAwait(false);
        // Replies larger than 65536 bytes are not accepted by this frame read, which caps memory
        // spent on one response.
        var body = await connection.ReceiveFrameAsync(ControlProtocol.MaxFrameBytes, cancellation).ConfigureAwait(false);
        // A null frame means the pipe closed before any reply arrived; the service may or may not
        // have applied the request.
        if (body == null)
            throw new ControlException(ControlFailure.Disconnected);
        try
        {
            var response = ControlCodec.DecodeResponse(method, body);
            // A success must echo this exact id; an error may omit it (null), since the service
            // may fail before it could read the id, but a differing non-null id is still rejected
            // as a reply to some other request.
            if (response.Ok ? response.RequestId != id : response.RequestId != null && response.RequestId != id)
                throw new ControlException(ControlFailure.InvalidResponse);
            // Rejected carries the service's error so callers can act on it; the null-forgiving
            // operator relies on the codec always supplying a result for an ok response.
            return response.Ok ? response.Result! : throw new ControlException(ControlFailure.Rejected, response.Error);
        }
        catch (InvalidResponseException)
        {
            throw new ControlException(ControlFailure.InvalidResponse);
        }
    }
}
