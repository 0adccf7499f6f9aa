// Stand-in for the LordaRo Windows service (not the product). It serves the control pipe with the
// protocol the control library speaks: accounts, regions and nodes from a data file, a tunnel
// that only walks through its states, no account service and no payment. Every account is
// unpaid until a test's own call to GrantPlan.
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Threading.Channels;
using ControlProtocol2;
using LordaRo.Control;

namespace LordaRo.Service;

/// <summary>
/// Serves a named pipe on which each connection carries one request frame and one reply, except a
/// status subscription, which stays open and receives queued events. Start creates the first pipe
/// instance before it returns, then launches the accept loop and a one-second ticker for telemetry
/// and heartbeats. Request handlers run under one lock that guards the shared session state.
/// Connect and Disconnect reply at once and then walk the states from a background task, where a
/// run counter lets a later command end an earlier walk. Each change raises the sequence and is
/// broadcast to subscribers.
/// </summary>
internal sealed class StandInService : IAsyncDisposable
{
    /// <summary>The moment between two steps of a connect or a stop.</summary>
    internal static readonly TimeSpan StepDelay = TimeSpan.FromMilliseconds(150);

    private static readonly TimeSpan TelemetryInterval = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan TokenLifetime = TimeSpan.FromDays(30);
    private static readonly TimeSpan ChallengeLifetime = TimeSpan.FromMinutes(10);
    private const int HistoryLimit = 64;

    private readonly object gate = new();
    private readonly string pipeName;
    private readonly AccountData data;
    private readonly TextWriter log;
    private readonly CancellationTokenSource stop = new();
    private readonly HashSet<PipeStream> open = [];
    private readonly HashSet<Channel<byte[]>> subscribers = [];
    private readonly Dictionary<Channel<byte[]>, bool> wantsTelemetry = [];
    private readonly Dictionary<string, string> applied = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Staged> staged = new(StringComparer.Ordinal);
    private readonly List<HistoryEntry> history = [];
    private readonly string siteKey = Guid.NewGuid().ToString();
    private Task accepting = Task.CompletedTask;
    private Task ticking = Task.CompletedTask;

    private AccountData.Account? user;
    private ulong generation = 1;
    private ulong sequence = 1;
    private ControlState state = ControlState.Idle;
    private DateTime since = DateTime.UtcNow;
    private int attempt;
    private ControlTarget? target;
    private StatusCode? lastError;
    private ControlConditions? conditions;
    private Reachability internet = Reachability.Unknown;
    private ControlTelemetry? telemetry;
    private bool telemetryEnabled = true;
    private int run;
    private ulong staleCompletions;
    private ulong droppedEvents;
    private ulong telemetrySuppressed;
    private ulong historyDropped;
    // Control-pipe traffic and the time of the last exchange stand in for the tunnel's telemetry.
    private ulong received;
    private ulong sent;
    private ulong tunnelReceived;
    private ulong tunnelSent;
    private uint lastExchangeMicroseconds;

    private StandInService(string pipeName, AccountData data, TextWriter log)
    {
        this.pipeName = pipeName;
        this.data = data;
        this.log = log;
    }

    /// <summary>32 lowercase hex, new at each start.</summary>
    internal string InstanceId { get; } = ControlProtocol.NewId();

    internal static StandInService Start(string pipeName, AccountData data, TextWriter log)
    {
        var service = new StandInService(pipeName, data, log);
        // The first pipe instance is made here, so a client may call as soon as Start returns.
        var first = service.NewPipe();
        service.accepting = Task.Run(() => service.AcceptAsync(first));
        service.ticking = Task.Run(service.TickAsync);
        return service;
    }

    /// <summary>
    /// Gives an account a paid plan. Only a test's own call does this: no request, switch or
    /// payment reaches it.
    /// </summary>
    internal void GrantPlan(string username, string plan, DateTime paidUntil)
    {
        lock (gate)
        {
            var account = data.Accounts.Single(a => a.Username == username);
            account.Plan = plan;
            account.PaidUntil = paidUntil;
        }
    }

    /// <summary>The code last "mailed" to an address, as the console shows it.</summary>
    internal string? CodeFor(string email)
    {
        lock (gate)
        {
            return staged.Values.LastOrDefault(s => s.Email == email)?.Code;
        }
    }

    public async ValueTask DisposeAsync()
    {
        await stop.CancelAsync();
        lock (gate)
        {
            foreach (var pipe in open)
            {
                pipe.Dispose();
            }
            foreach (var channel in subscribers)
            {
                channel.Writer.TryComplete();
            }
        }
        await Task.WhenAll(accepting, ticking).ConfigureAwait(false);
    }

    private NamedPipeServerStream NewPipe() => new(pipeName, PipeDirection.InOut,
        NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    private async Task AcceptAsync(NamedPipeServerStream first)
    {
        for (var pipe = first; !stop.IsCancellationRequested; pipe = NewPipe())
        {
            try
            {
                await pipe.WaitForConnectionAsync(stop.Token).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is OperationCanceledException or IOException)
            {
                pipe.Dispose();
                continue;
            }
            var connected = pipe;
            lock (gate)
            {
                open.Add(connected);
            }
            _ = Task.Run(() => ServeAsync(connected));
        }
    }

    // One request frame and one reply frame, except a subscription, which stays open.
    private async Task ServeAsync(NamedPipeServerStream pipe)
    {
        using var connection = new NamedPipeConnection(pipe);
        try
        {
            var body = await connection.ReceiveFrameAsync(ControlProtocol.MaxFrameBytes, stop.Token).ConfigureAwait(false);
            if (body is null)
            {
                return;
            }
            var started = System.Diagnostics.Stopwatch.GetTimestamp();
            Interlocked.Add(ref received, (ulong)body.Length + 4);
            var decoded = ControlCodec.DecodeRequest(body);
            if (!decoded.Ok)
            {
                await SendAsync(connection, Wire.Error(decoded.EchoId, decoded.Code)).ConfigureAwait(false);
                return;
            }
            var request = decoded.Request!;
            if (request.Method == ControlMethod.SubscribeStatus)
            {
                await SubscribeAsync(connection, request).ConfigureAwait(false);
                return;
            }
            var reply = Handle(request);
            await SendAsync(connection, reply.Result is { } result
                ? Wire.Ok(request.RequestId, result) : Wire.Error(request.RequestId, reply.Error!.Value)).ConfigureAwait(false);
            lastExchangeMicroseconds = (uint)System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalMicroseconds;
        }
        catch (Exception exception) when (exception is ControlException or IOException or OperationCanceledException or ObjectDisposedException)
        {
        }
        finally
        {
            lock (gate)
            {
                open.Remove(pipe);
            }
        }
    }

    private async Task SendAsync(NamedPipeConnection connection, byte[] body)
    {
        await connection.SendAsync(body, stop.Token).ConfigureAwait(false);
        Interlocked.Add(ref sent, (ulong)body.Length + 4);
    }

    // The reply carries the status; then every change and each heartbeat follow as events until
    // the client goes or the service stops.
    private async Task SubscribeAsync(NamedPipeConnection connection, ControlRequest request)
    {
        var wants = ((SubscribeParams)request.Params).Telemetry;
        var channel = Channel.CreateBounded<byte[]>(64);
        byte[] first;
        lock (gate)
        {
            subscribers.Add(channel);
            wantsTelemetry[channel] = wants;
            first = Wire.Ok(request.RequestId, StatusResult(wants));
        }
        using var closed = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
        try
        {
            await SendAsync(connection, first).ConfigureAwait(false);
            // The client sends nothing more: a read that ends means it has gone.
            _ = connection.ReceiveFrameAsync(1, closed.Token).ContinueWith(_ =>
            {
                try
                {
                    closed.Cancel();
                }
                catch (ObjectDisposedException)
                {
                }
            }, TaskScheduler.Default);
            await foreach (var frame in channel.Reader.ReadAllAsync(closed.Token).ConfigureAwait(false))
            {
                await SendAsync(connection, frame).ConfigureAwait(false);
            }
        }
        finally
        {
            lock (gate)
            {
                subscribers.Remove(channel);
                wantsTelemetry.Remove(channel);
            }
        }
    }

    // Telemetry samples while connected, for subscribers that asked for them, and heartbeats.
    private async Task TickAsync()
    {
        using var timer = new PeriodicTimer(TelemetryInterval);
        var ticks = 0;
        var beat = (int)(ControlProtocol.HeartbeatInterval / TelemetryInterval);
        try
        {
            while (await timer.WaitForNextTickAsync(stop.Token).ConfigureAwait(false))
            {
                lock (gate)
                {
                    if (state == ControlState.Connected)
                    {
                        if (wantsTelemetry.ContainsValue(true) && telemetryEnabled)
                        {
                            telemetry = new ControlTelemetry(lastExchangeMicroseconds,
                                Interlocked.Read(ref received) - tunnelReceived, Interlocked.Read(ref sent) - tunnelSent, DateTime.UtcNow);
                            Changed();
                        }
                        else
                        {
                            telemetrySuppressed++;
                        }
                    }
                    if (++ticks % beat == 0)
                    {
                        Broadcast(_ => Wire.Heartbeat(generation, sequence));
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private (string? Result, ResponseCode? Error) Handle(ControlRequest request)
    {
        lock (gate)
        {
            if (request.Method is ControlMethod.Connect or ControlMethod.Disconnect or ControlMethod.Logout &&
                applied.TryGetValue(request.RequestId, out var again))
            {
                return (again, null);
            }
            var reply = request.Params switch
            {
                PasswordLoginParams login => PasswordLogin(login),
                TokenLoginParams login => TokenLogin(login),
                ConnectParams connect => Connect(connect),
                DisconnectParams disconnect => Disconnect(disconnect),
                ReportEventParams report => ReportEvent(report),
                SetTelemetryParams switched => SetTelemetry(switched),
                PayTicketParams ticket => PayTicket(ticket),
                ListNodesParams nodes => ListNodes(nodes),
                StartEmailVerificationParams start => StartEmailVerification(start),
                ConfirmEmailVerificationParams confirm => ConfirmEmailVerification(confirm),
                _ => request.Method switch
                {
                    ControlMethod.GetStatus => (StatusResult(false), null),
                    ControlMethod.ListRegions => ListRegions(),
                    ControlMethod.Logout => Logout(),
                    ControlMethod.ExportDiagnostics => ExportDiagnostics(),
                    ControlMethod.AccountInfo => AccountInfo(),
                    ControlMethod.RegistrationConfig => RegistrationConfig(),
                    _ => Refuse(ResponseCode.UnsupportedMethod),
                },
            };
            if (request.Method is ControlMethod.Connect or ControlMethod.Disconnect or ControlMethod.Logout && reply.Result is { } result)
            {
                applied[request.RequestId] = result;
            }
            return reply;
        }
    }

    private static (string? Result, ResponseCode? Error) Refuse(ResponseCode code) => (null, code);

    private (string? Result, ResponseCode? Error) PasswordLogin(PasswordLoginParams login)
    {
        var account = data.Accounts.FirstOrDefault(a => a.Username == login.Username);
        if (account is null || account.Password != login.Password.Reveal())
        {
            return Refuse(ResponseCode.InvalidCredentials);
        }
        if (!account.EmailVerified)
        {
            return Refuse(ResponseCode.EmailVerificationRequired);
        }
        var token = Base64Url(RandomNumberGenerator.GetBytes(32));
        data.Tokens[token] = (account, DateTime.UtcNow + TokenLifetime);
        data.SaveTokens();
        return SignIn(token);
    }

    private (string? Result, ResponseCode? Error) TokenLogin(TokenLoginParams login)
    {
        var token = login.Token.Reveal();
        return data.Tokens.TryGetValue(token, out var held) && held.Expires > DateTime.UtcNow
            ? SignIn(token) : Refuse(ResponseCode.InvalidCredentials);
    }

    private (string? Result, ResponseCode? Error) SignIn(string token)
    {
        if (state != ControlState.Idle)
        {
            return Refuse(ResponseCode.InvalidState);
        }
        var (account, expires) = data.Tokens[token];
        user = account;
        generation++;
        Changed();
        return (Wire.Json(json =>
        {
            json.WriteStartObject();
            json.WriteString("token", token);
            json.WriteString("expires_at", Wire.Timestamp(expires));
            json.WriteEndObject();
        }), null);
    }

    private (string? Result, ResponseCode? Error) ListRegions()
    {
        if (user is null)
        {
            return Refuse(ResponseCode.NotLoggedIn);
        }
        return (Wire.Json(json =>
        {
            json.WriteStartObject();
            json.WriteStartArray("regions");
            foreach (var region in data.Regions)
            {
                json.WriteStartObject();
                json.WriteString("id", region.Id);
                json.WriteString("name", region.Name);
                json.WriteEndObject();
            }
            json.WriteEndArray();
            json.WriteBoolean("truncated", false);
            json.WriteEndObject();
        }), null);
    }

    private (string? Result, ResponseCode? Error) ListNodes(ListNodesParams parameters)
    {
        if (user is null)
        {
            return Refuse(ResponseCode.NotLoggedIn);
        }
        var region = data.Regions.FirstOrDefault(r => r.Id == parameters.RegionId);
        if (region is null)
        {
            return Refuse(ResponseCode.RegionUnavailable);
        }
        return (Wire.Json(json =>
        {
            json.WriteStartObject();
            json.WriteString("region_id", region.Id);
            json.WriteStartArray("nodes");
            foreach (var node in region.Nodes)
            {
                json.WriteStartObject();
                json.WriteString("id", node.Id);
                json.WriteString("region_id", region.Id);
                json.WriteString("name", node.Name);
                json.WriteBoolean("available", node.Available);
                json.WriteEndObject();
            }
            json.WriteEndArray();
            json.WriteBoolean("truncated", false);
            json.WriteEndObject();
        }), null);
    }

    private ResponseCode? CheckLineage(string instanceId, ulong expectedGeneration)
    {
        if (user is null)
        {
            return ResponseCode.NotLoggedIn;
        }
        if (instanceId != InstanceId || expectedGeneration != generation)
        {
            staleCompletions++;
            return ResponseCode.StaleGeneration;
        }
        return null;
    }

    private (string? Result, ResponseCode? Error) Connect(ConnectParams parameters)
    {
        if (CheckLineage(parameters.InstanceId, parameters.ExpectedGeneration) is { } refused)
        {
            return Refuse(refused);
        }
        if (state != ControlState.Idle)
        {
            return Refuse(ResponseCode.InvalidState);
        }
        target = new ControlTarget(parameters.GameId, parameters.GameRegionId, parameters.NodeId);
        attempt++;
        lastError = null;
        conditions = new ControlConditions(false, false, false, false);
        SetState(ControlState.Authenticating);
        var mine = ++run;
        var account = user!;
        _ = Task.Run(() => ConnectStepsAsync(mine, account));
        return (CommandResult(), null);
    }

    // authenticating → preparing_network → handshaking → connected, a moment apart; an unpaid
    // account is refused at the authorization step and an unavailable node at the network step.
    private async Task ConnectStepsAsync(int mine, AccountData.Account account)
    {
        var steps = new Func<bool>[]
        {
            () => account.Paid ? Step(ControlState.PreparingNetwork, new(true, false, false, false)) : Fail(StatusCode.AuthorizationDenied),
            () => NodeAvailable(target!.NodeId) ? Step(ControlState.Handshaking, new(true, true, false, false)) : Fail(StatusCode.NodeUnavailable),
            () =>
            {
                internet = Reachability.Reachable;
                tunnelReceived = Interlocked.Read(ref received);
                tunnelSent = Interlocked.Read(ref sent);
                return Step(ControlState.Connected, new(true, true, true, true));
            },
        };
        foreach (var step in steps)
        {
            try
            {
                await Task.Delay(StepDelay, stop.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            lock (gate)
            {
                if (mine != run || !step())
                {
                    return;
                }
            }
        }
    }

    private bool NodeAvailable(string nodeId) =>
        data.Regions.SelectMany(r => r.Nodes).Any(n => n.Id == nodeId && n.Available);

    private bool Step(ControlState next, ControlConditions met)
    {
        conditions = met;
        SetState(next);
        return true;
    }

    private bool Fail(StatusCode error)
    {
        lastError = error;
        ToIdle();
        return false;
    }

    private void ToIdle()
    {
        target = null;
        conditions = null;
        telemetry = null;
        internet = Reachability.Unknown;
        SetState(ControlState.Idle);
    }

    private (string? Result, ResponseCode? Error) Disconnect(DisconnectParams parameters)
    {
        if (CheckLineage(parameters.InstanceId, parameters.ExpectedGeneration) is { } refused)
        {
            return Refuse(refused);
        }
        if (state is ControlState.Idle or ControlState.Stopping)
        {
            return Refuse(ResponseCode.InvalidState);
        }
        var mine = ++run;
        SetState(ControlState.Stopping);
        _ = Task.Run(async () =>
        {
            await Task.Delay(StepDelay).ConfigureAwait(false);
            lock (gate)
            {
                if (mine == run)
                {
                    ToIdle();
                }
            }
        });
        return (CommandResult(), null);
    }

    private (string? Result, ResponseCode? Error) Logout()
    {
        if (user is null)
        {
            return Refuse(ResponseCode.NotLoggedIn);
        }
        run++;
        foreach (var token in data.Tokens.Where(t => t.Value.Account == user).Select(t => t.Key).ToList())
        {
            data.Tokens.Remove(token);
        }
        data.SaveTokens();
        user = null;
        generation++;
        ToIdle();
        return (CommandResult(), null);
    }

    private (string? Result, ResponseCode? Error) ReportEvent(ReportEventParams report)
    {
        log.WriteLine($"event {report.Name}: {string.Join(", ", report.Fields.Select(f => $"{f.Key}={f.Value}"))}");
        return ("{\"accepted\":true}", null);
    }

    private (string? Result, ResponseCode? Error) SetTelemetry(SetTelemetryParams parameters)
    {
        telemetryEnabled = parameters.Enabled;
        if (!telemetryEnabled)
        {
            telemetry = null;
        }
        Changed();
        return (StatusResult(false), null);
    }

    private (string? Result, ResponseCode? Error) AccountInfo()
    {
        if (user is not { } account)
        {
            return Refuse(ResponseCode.NotLoggedIn);
        }
        var status = account.Paid ? "active" : account.Plan == "none" ? "none" : "expired";
        return (Wire.Json(json =>
        {
            json.WriteStartObject();
            json.WriteString("uid_last4", account.Uid[^Math.Min(4, account.Uid.Length)..]);
            json.WriteString("plan", account.Plan);
            json.WriteString("status", status);
            json.WriteNumber("expires_at_ms", account.Plan == "none" ? 0 : Wire.EpochMilliseconds(account.PaidUntil));
            json.WriteNumber("devices", 1);
            json.WriteNumber("device_limit", account.DeviceLimit);
            json.WriteEndObject();
        }), null);
    }

    // A ticket for the account host's payment page; nothing here ever completes a payment.
    private (string? Result, ResponseCode? Error) PayTicket(PayTicketParams parameters)
    {
        if (user is null)
        {
            return Refuse(ResponseCode.NotLoggedIn);
        }
        var url = $"https://account.example/pay/ticket/{ControlProtocol.NewId()}?locale={parameters.Locale}";
        return (Wire.Json(json =>
        {
            json.WriteStartObject();
            json.WriteString("url", url);
            json.WriteNumber("expires_at_ms", Wire.EpochMilliseconds(DateTime.UtcNow + ChallengeLifetime));
            json.WriteEndObject();
        }), null);
    }

    private (string? Result, ResponseCode? Error) RegistrationConfig() =>
        (Wire.Json(json =>
        {
            json.WriteStartObject();
            json.WriteString("provider", "hcaptcha");
            json.WriteString("site_key", siteKey);
            json.WriteString("origin", "https://captcha.example");
            json.WriteEndObject();
        }), null);

    // Stages the account (or the e-mail of an existing one) and "mails" a six-digit code by
    // writing it to the console.
    private (string? Result, ResponseCode? Error) StartEmailVerification(StartEmailVerificationParams parameters)
    {
        if (parameters.Purpose == "register")
        {
            if (data.Accounts.Any(a => string.Equals(a.Email, parameters.Email, StringComparison.OrdinalIgnoreCase) || a.Username == parameters.Username))
            {
                return Refuse(ResponseCode.EmailAlreadyRegistered);
            }
        }
        else
        {
            var account = data.Accounts.FirstOrDefault(a => a.Username == parameters.Username);
            if (account is null || account.Password != parameters.Password.Reveal())
            {
                return Refuse(ResponseCode.InvalidCredentials);
            }
            if (account.EmailVerified)
            {
                return Refuse(ResponseCode.EmailAlreadyRegistered);
            }
        }
        var challenge = ControlProtocol.NewId();
        var code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
        var expires = DateTime.UtcNow + ChallengeLifetime;
        staged[challenge] = new Staged(parameters.Email, parameters.Username, parameters.Password.Reveal(), code, expires);
        log.WriteLine($"e-mail to {parameters.Email}: verification code {code}");
        return (Wire.Json(json =>
        {
            json.WriteStartObject();
            json.WriteString("challenge_id", challenge);
            json.WriteNumber("expires_at_ms", Wire.EpochMilliseconds(expires));
            json.WriteNumber("resend_after_ms", 60_000);
            json.WriteEndObject();
        }), null);
    }

    private (string? Result, ResponseCode? Error) ConfirmEmailVerification(ConfirmEmailVerificationParams parameters)
    {
        var challenge = parameters.ChallengeId.Reveal();
        if (!staged.TryGetValue(challenge, out var pending) || pending.Expires <= DateTime.UtcNow ||
            pending.Code != parameters.Code.Reveal() || pending.Password != parameters.Password.Reveal())
        {
            return Refuse(ResponseCode.VerificationInvalid);
        }
        staged.Remove(challenge);
        var account = data.Accounts.FirstOrDefault(a => a.Username == pending.Username);
        if (account is null)
        {
            account = new AccountData.Account
            {
                Uid = (100_000 + data.Accounts.Count + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
                Username = pending.Username,
                Password = pending.Password,
                DeviceLimit = 1,
            };
            data.Accounts.Add(account);
        }
        account.Email = pending.Email;
        account.EmailVerified = true;
        return ("{\"verified\":true}", null);
    }

    private (string? Result, ResponseCode? Error) ExportDiagnostics()
    {
        var status = Snapshot(false);
        return (Wire.Json(json =>
        {
            json.WriteStartObject();
            json.WriteStartObject("diagnostics");
            json.WriteString("generated_at", Wire.Timestamp(DateTime.UtcNow));
            json.WriteString("instance_id", InstanceId);
            json.WritePropertyName("status");
            Wire.WriteStatus(json, status);
            json.WriteNull("endpoint");
            json.WriteStartArray("history");
            foreach (var entry in history)
            {
                json.WriteStartObject();
                json.WriteString("at", Wire.Timestamp(entry.At));
                json.WriteNumber("generation", entry.Generation);
                json.WriteNumber("attempt", entry.Attempt);
                json.WriteString("state", entry.State.Name());
                if (entry.Error is { } error)
                {
                    json.WriteString("error", error.Name());
                }
                else
                {
                    json.WriteNull("error");
                }
                json.WriteEndObject();
            }
            json.WriteEndArray();
            json.WriteStartObject("counters");
            json.WriteNumber("recoveries", 0);
            json.WriteNumber("stale_completions", staleCompletions);
            json.WriteNumber("dropped_events", droppedEvents);
            json.WriteNumber("telemetry_suppressed", telemetrySuppressed);
            // No packet is forwarded here: the tunnel's counters are all zero but its byte counts,
            // which are the control pipe's own.
            var counts = new Dictionary<string, ulong>
            {
                ["to_tunnel_bytes"] = Interlocked.Read(ref received),
                ["injected_bytes"] = Interlocked.Read(ref sent),
            };
            json.WriteStartObject("forward");
            foreach (var name in ControlCodec.SchemaFields.ForwardCounterFields)
            {
                json.WriteNumber(name, counts.GetValueOrDefault(name));
            }
            json.WriteEndObject();
            json.WriteStartObject("probe");
            foreach (var name in ControlCodec.SchemaFields.ProbeCounterFields)
            {
                json.WriteNumber(name, 0);
            }
            json.WriteEndObject();
            json.WriteEndObject();
            json.WriteNull("drivers");
            json.WriteBoolean("truncated", historyDropped > 0);
            json.WriteString("service_version", "0.1.0-standin");
            json.WriteEndObject();
            json.WriteEndObject();
        }), null);
    }

    private StatusSnapshot Snapshot(bool withTelemetry) =>
        new(InstanceId, generation, sequence, state, since, user is null ? LineageOwner.None : LineageOwner.Self,
            user is not null, attempt, target!, lastError, conditions!, internet,
            (withTelemetry ? telemetry : null)!, telemetryEnabled);

    private string StatusResult(bool withTelemetry) => Wire.Json(json =>
    {
        json.WriteStartObject();
        json.WritePropertyName("status");
        Wire.WriteStatus(json, Snapshot(withTelemetry));
        json.WriteEndObject();
    });

    private string CommandResult() => Wire.Json(json =>
    {
        json.WriteStartObject();
        json.WriteNumber("generation", generation);
        json.WritePropertyName("status");
        Wire.WriteStatus(json, Snapshot(false));
        json.WriteEndObject();
    });

    private void SetState(ControlState next)
    {
        state = next;
        since = DateTime.UtcNow;
        history.Add(new HistoryEntry(since, generation, attempt, state, lastError));
        if (history.Count > HistoryLimit)
        {
            history.RemoveAt(0);
            historyDropped++;
        }
        Changed();
    }

    // Every change raises the sequence and goes to each subscriber as a status event.
    private void Changed()
    {
        sequence++;
        var plain = Wire.StatusEvent(Wire.Json(json => Wire.WriteStatus(json, Snapshot(false))));
        var full = Wire.StatusEvent(Wire.Json(json => Wire.WriteStatus(json, Snapshot(true))));
        Broadcast(channel => wantsTelemetry[channel] ? full : plain);
    }

    private void Broadcast(Func<Channel<byte[]>, byte[]> frame)
    {
        foreach (var channel in subscribers)
        {
            if (!channel.Writer.TryWrite(frame(channel)))
            {
                droppedEvents++;
            }
        }
    }

    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private sealed record Staged(string Email, string Username, string Password, string Code, DateTime Expires);
}
