/*
 * Exercises each ControlClient call against a fresh StandIn service per test. It checks both the
 * results and the ResponseCode a refusal carries in ControlException.ServerCode. Most calls need a
 * sign-in first, and a connect needs a paid account plus the current instance id and generation.
 * State changes such as Connected or Idle arrive after the call returns, so the tests wait for
 * them with WaitForAsync; the last test reads status through a subscription instead.
 */
using LordaRo.Control;

namespace LordaRo.Tests;

/// <summary>Each call of the control client, through the stand-in service.</summary>
public class ControlClientTests
{
    [Fact]
    public async Task StatusAndLogins()
    {
        await using var stand = StandIn.Start();
        var client = stand.Client;
        var before = await client.GetStatusAsync();
        // A fresh service starts Idle and signed out.
        Assert.Equal((ControlState.Idle, false, stand.Service.InstanceId), (before.State, before.LoggedIn, before.InstanceId));

        // A wrong password and an account with an unverified e-mail are refused with different
        // codes.
        var wrong = await Assert.ThrowsAsync<ControlException>(() => client.LoginAsync(StandIn.User, new SecretString("nope-nope")));
        Assert.Equal(ResponseCode.InvalidCredentials, wrong.ServerCode);
        var unverified = await Assert.ThrowsAsync<ControlException>(() => client.LoginAsync("newcomer", new SecretString("newcomer-password")));
        Assert.Equal(ResponseCode.EmailVerificationRequired, unverified.ServerCode);

        var login = await client.LoginAsync(StandIn.User, StandIn.Password);
        Assert.True(login.ExpiresAt > DateTime.UtcNow);
        var after = await client.GetStatusAsync();
        Assert.True(after.LoggedIn);
        // Signing in advances the generation, so connect parameters must be read from status after
        // login.
        Assert.True(after.Generation > before.Generation);

        // Signing in with the returned token gives back the same token rather than a new one.
        var again = await client.LoginAsync(login.Token);
        Assert.Equal(login.Token.Reveal(), again.Token.Reveal());
    }

    [Fact]
    public async Task RegionsAndNodes()
    {
        await using var stand = StandIn.Start();
        // Listing regions needs a sign-in.
        var signedOut = await Assert.ThrowsAsync<ControlException>(() => stand.Client.ListRegionsAsync());
        Assert.Equal(ResponseCode.NotLoggedIn, signedOut.ServerCode);

        await stand.Client.LoginAsync(StandIn.User, StandIn.Password);
        var regions = await stand.Client.ListRegionsAsync();
        Assert.Contains(regions.Regions, r => r.Id == "jp");
        var nodes = await stand.Client.ListNodesAsync("jp");
        // The jp list includes at least one unavailable node, so availability is carried per node.
        Assert.Contains(nodes.Nodes, n => !n.Available);
        var unknown = await Assert.ThrowsAsync<ControlException>(() => stand.Client.ListNodesAsync("mars"));
        Assert.Equal(ResponseCode.RegionUnavailable, unknown.ServerCode);
    }

    [Fact]
    public async Task APaidAccountConnectsAndDisconnects()
    {
        await using var stand = StandIn.Start();
        stand.Pay();
        await stand.Client.LoginAsync(StandIn.User, StandIn.Password);
        var status = await stand.Client.GetStatusAsync();
        // A fresh request id; sending the same connect again under it below returns the first
        // result.
        var id = ControlProtocol.NewId();
        // Instance id and generation come from the status read after login, so they are current.
        var connect = new ConnectParams(status.InstanceId, status.Generation, "game-1", "jp", "jp-tokyo-1");
        var started = await stand.Client.ConnectAsync(connect, id);
        // Connect returns as soon as the attempt begins, in Authenticating, not once connected.
        Assert.Equal(ControlState.Authenticating, started.Status.State);
        // A repeat under the same request id gets the same result, not a second attempt.
        Assert.Equal(started.Status, (await stand.Client.ConnectAsync(connect, id)).Status);

        var connected = await stand.WaitForAsync(s => s.State == ControlState.Connected);
        // Connected with all conditions true, and the target echoes the game, region and node that
        // were sent.
        Assert.True(connected.Conditions.All);
        Assert.Equal(new ControlTarget("game-1", "jp", "jp-tokyo-1"), connected.Target);

        // Disconnect also names the instance and generation; it returns in Stopping, and Idle
        // follows.
        var stopping = await stand.Client.DisconnectAsync(new DisconnectParams(connected.InstanceId, connected.Generation));
        Assert.Equal(ControlState.Stopping, stopping.Status.State);
        await stand.WaitForAsync(s => s.State == ControlState.Idle);
    }

    [Fact]
    public async Task AnUnpaidConnectIsDeniedAndAStaleGenerationRefused()
    {
        await using var stand = StandIn.Start();
        await stand.Client.LoginAsync(StandIn.User, StandIn.Password);
        var status = await stand.Client.GetStatusAsync();

        // A generation one behind is refused at once as StaleGeneration.
        var stale = await Assert.ThrowsAsync<ControlException>(() => stand.Client.ConnectAsync(
            new ConnectParams(status.InstanceId, status.Generation - 1, "game-1", "jp", "jp-tokyo-1")));
        Assert.Equal(ResponseCode.StaleGeneration, stale.ServerCode);

        // With the current generation, an unpaid connect is accepted as a request and then denied
        // later: the service returns to Idle with AuthorizationDenied as LastError.
        await stand.Client.ConnectAsync(new ConnectParams(status.InstanceId, status.Generation, "game-1", "jp", "jp-tokyo-1"));
        var denied = await stand.WaitForAsync(s => s.LastError is not null);
        Assert.Equal((ControlState.Idle, StatusCode.AuthorizationDenied), (denied.State, denied.LastError));
    }

    [Fact]
    public async Task LogoutDiagnosticsEventsTelemetryAccountAndTicket()
    {
        await using var stand = StandIn.Start();
        var client = stand.Client;
        await client.LoginAsync(StandIn.User, StandIn.Password);

        var account = await client.AccountInfoAsync();
        // Before any payment the account has plan and status none, and carries a four-character
        // uid suffix.
        Assert.Equal(("0042", "none", "none"), (account.UidLast4, account.Plan, account.Status));
        // The ticket is requested for the ja locale and its URL is checked with
        // AccountRules.IsTicketUrl.
        var ticket = await client.PayTicketAsync("ja");
        Assert.True(AccountRules.IsTicketUrl(ticket.Url));

        // A UI error event carrying code and where fields is accepted.
        Assert.True((await client.ReportEventAsync(ClientEvents.UiError, new Dictionary<string, object?> { ["code"] = "timeout", ["where"] = "login" })).Accepted);
        Assert.False((await client.SetTelemetryAsync(false)).TelemetryEnabled);

        var report = await client.ExportDiagnosticsAsync();
        Assert.Equal(stand.Service.InstanceId, report.InstanceId);
        // The forward counters include to_tunnel_bytes.
        Assert.Contains("to_tunnel_bytes", report.Counters.Forward.Keys);

        var before = await client.GetStatusAsync();
        var logout = await client.LogoutAsync();
        Assert.False(logout.Status.LoggedIn);
        // Logout, like login, advances the generation.
        Assert.True(logout.Generation > before.Generation);
    }

    [Fact]
    public async Task RegistrationCalls()
    {
        await using var stand = StandIn.Start();
        var config = await stand.Client.RegistrationConfigAsync();
        Assert.Equal("hcaptcha", config.Provider);

        // One 24-character captcha token, reused for both verification starts below.
        var captcha = new SecretString(new string('c', 24));
        var taken = await Assert.ThrowsAsync<ControlException>(() => stand.Client.StartEmailVerificationAsync(
            new StartEmailVerificationParams("register", "demo@example.org", "someone", new SecretString("password1"), captcha, "")));
        Assert.Equal(ResponseCode.EmailAlreadyRegistered, taken.ServerCode);

        // An existing account's e-mail, verified: the account may then sign in.
        var newcomer = new SecretString("newcomer-password");
        var started = await stand.Client.StartEmailVerificationAsync(
            new StartEmailVerificationParams("verify", "newcomer@example.org", "newcomer", newcomer, captcha, "en"));
        // The resend wait comes back in milliseconds, 60,000 here.
        Assert.Equal(60_000UL, started.ResendAfterMs);
        // The code is read from the service through CodeFor, and the password is sent again with
        // the confirmation.
        Assert.True((await stand.Client.ConfirmEmailVerificationAsync(new ConfirmEmailVerificationParams(
            started.ChallengeId, new SecretString(stand.Service.CodeFor("newcomer@example.org")!), newcomer))).Verified);
        // The same account that StatusAndLogins sees refused for an unverified e-mail signs in
        // once verified.
        await stand.Client.LoginAsync("newcomer", newcomer);
    }

    [Fact]
    public async Task ASubscriptionSeesAChangeAndAnInterruption()
    {
        // Not under await using, because the test disposes the service itself midway to cut the
        // subscription.
        var stand = StandIn.Start();
        // An unbounded channel lets the callback write without waiting, and signals are read back
        // in arrival order.
        var signals = System.Threading.Channels.Channel.CreateUnbounded<SubscriptionSignal>();
        await using var subscription = stand.Client.SubscribeStatus(false, signal => signals.Writer.TryWrite(signal));
        // The first signal is the initial snapshot, flagged Initial.
        var first = Assert.IsType<StatusReceived>(await signals.Reader.ReadAsync());
        Assert.True(first.Initial);

        await stand.Client.LoginAsync(StandIn.User, StandIn.Password);
        var change = Assert.IsType<StatusReceived>(await signals.Reader.ReadAsync());
        Assert.True(change.Status.LoggedIn);
        Assert.False(change.Initial);

        await stand.DisposeAsync();
        // Stopping the service ends the subscription with a SubscriptionInterrupted signal coded
        // disconnected.
        var interrupted = Assert.IsType<SubscriptionInterrupted>(await signals.Reader.ReadAsync());
        Assert.Equal("disconnected", interrupted.Code);
    }
}
