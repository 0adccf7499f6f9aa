/*
 * Drives ClientSession end to end against the StandIn service through its control client, making
 * every session call on the UiThread the session was built with. Each test gets a fresh service, a
 * temporary folder for the token file, and a launcher that records the ticket it is asked to open.
 * DisposeAsync stops the service, then the UI thread, then deletes the folder. The helpers build
 * on one another: SignedInAsync starts and signs in, ChooseRouteAsync picks a game, exit region
 * and node, and ConnectedAsync pays, does both, and waits for the Accelerating presentation.
 */
using System.Text.Json;
using LordaRo.AppModel;
using LordaRo.Control;

namespace LordaRo.Tests;

/// <summary>The session driven through the stand-in service, on one stand-in UI thread.</summary>
public sealed class ClientSessionTests : IAsyncDisposable
{
    private readonly UiThread ui = new();
    private readonly StandIn stand = StandIn.Start();
    /// <summary>
    /// A folder per test instance, so one test's saved token is not seen by another; removed
    /// recursively on dispose.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("lordaro-").FullName;
    private readonly AccountTokenStore store;
    private readonly Launcher launcher = new();

    public ClientSessionTests() => store = new AccountTokenStore(Path.Combine(folder, "token.dat"));

    public async ValueTask DisposeAsync()
    {
        await stand.DisposeAsync();
        ui.Dispose();
        Directory.Delete(folder, true);
    }

    private sealed class Launcher : IPaymentLauncher
    {
        /// <summary>
        /// Keeps the last ticket so a test can check that a purchase opened a valid ticket URL.
        /// </summary>
        internal Uri? Opened { get; private set; }

        public PaymentWindowStart OpenWindow(Uri ticket, Action<PaymentOutcome> finished)
        {
            Opened = ticket;
            return PaymentWindowStart.Opened;
        }

        /// <summary>
        /// The browser route always reports false; only OpenWindow records a ticket.
        /// </summary>
        public Task<bool> OpenBrowserAsync(Uri ticket) => Task.FromResult(false);
    }

    /// <summary>
    /// Built inside ui.Run, like every other session call here, so construction runs on the same
    /// UiThread the session is handed.
    /// </summary>
    private Task<ClientSession> NewSessionAsync(ControlClient client) =>
        OnUi(() => new ClientSession(client, store, ui) { PaymentLauncher = launcher });

    /// <summary>
    /// Reads a session value on the UI thread and hands it back to the test thread.
    /// </summary>
    private Task<T> OnUi<T>(Func<T> read) => ui.Run(() => Task.FromResult(read()));

    private async Task<ClientSession> SignedInAsync()
    {
        var session = await NewSessionAsync(stand.Client);
        await ui.Run(async () =>
        {
            await session.StartAsync();
            await session.LoginAsync(StandIn.User, StandIn.Password);
        });
        Assert.Equal(AccountPhase.LoggedIn, session.Phase);
        // Membership arrives after LoginAsync returns, so the helper waits for it instead of
        // assuming it is ready.
        await ui.Until(() => session.Membership is not null);
        return session;
    }

    // A game and a route chosen as the user would: catalog, exit region, then node.
    private async Task ChooseRouteAsync(ClientSession session)
    {
        await ui.Run(async () =>
        {
            // One game with one publisher-listed region. The catalog is set before SelectGame, and
            // routes are refreshed after it, so that the exit regions and nodes below appear.
            session.SetCatalog([new CatalogGame("game-1", "Game", true, "supported", true, [new CatalogRegion("jp", "Japan", "publisher_listed")])]);
            session.SelectGame("game-1", "jp");
            await session.RefreshRoutesAsync();
            session.SelectExitRegion("jp");
        });
        // Exit regions come from the service and include hk, not only the game's own jp region.
        Assert.Contains(session.ExitRegions, r => r.Id == "hk");
        // Nodes load after the exit region is chosen, so the helper waits for them before
        // selecting one.
        await ui.Until(() => session.Nodes.Count > 0);
        await ui.Run(() =>
        {
            session.SelectNode("jp-tokyo-1");
            return Task.CompletedTask;
        });
        Assert.Equal("jp-tokyo-1", session.SelectedNode?.Id);
    }

    private async Task<ClientSession> ConnectedAsync()
    {
        // Paying first makes the start below connect instead of opening a purchase.
        stand.Pay();
        var session = await SignedInAsync();
        await ChooseRouteAsync(session);
        await ui.Run(async () =>
        {
            session.SetVisibility(accelerationPage: true, window: true);
            await session.StartAccelerationAsync();
        });
        // StartAccelerationAsync returns once the connect is requested. The Accelerating
        // presentation arrives later through status updates, hence the wait.
        Assert.Equal("connect_requested", session.CommandNotice?.Code);
        await ui.Until(() => session.Presentation.Kind == PresentationKind.Accelerating);
        return session;
    }

    [Fact]
    public async Task StartWithoutAServiceShowsTheIssueAndAllowsARetry()
    {
        // A pipe name with a fresh GUID matches no server, so start fails with PipeUnavailable
        // while the session stays open to a retry.
        var session = await NewSessionAsync(new ControlClient(new ConnectOptions { PipeName = "LordaRo.Test.None." + Guid.NewGuid().ToString("N") }));
        await ui.Run(session.StartAsync);
        Assert.Equal(AccountPhase.LoginRequired, session.Phase);
        Assert.Equal(ControlFailure.PipeUnavailable, session.ServiceIssue?.Failure);
        Assert.True(session.CanRetry);
    }

    [Fact]
    public async Task SignInChecksTheFormSavesTheTokenAndANewSessionResumesFromIt()
    {
        var session = await NewSessionAsync(stand.Client);
        await ui.Run(session.StartAsync);
        Assert.Equal(AccountPhase.LoginRequired, session.Phase);

        // A blank username is refused by the session itself, and no sign-in reaches the service.
        await ui.Run(() => session.LoginAsync("  ", StandIn.Password));
        Assert.Equal("username_required", session.AccountNotice?.Code);
        Assert.False((await stand.Client.GetStatusAsync()).LoggedIn);

        await ui.Run(() => session.LoginAsync(StandIn.User, new SecretString("wrong-password")));
        Assert.Equal(("invalid_credentials", AccountPhase.LoginRequired), (session.AccountNotice?.Code, session.Phase));

        await ui.Run(() => session.LoginAsync(StandIn.User, StandIn.Password));
        Assert.Equal(AccountPhase.LoggedIn, session.Phase);
        // A successful sign-in writes the token to the store.
        Assert.NotNull(store.Load());

        // A new service instance is signed out; the saved token signs the new session in.
        await stand.RestartAsync();
        var resumed = await NewSessionAsync(stand.Client);
        await ui.Run(resumed.StartAsync);
        Assert.Equal(AccountPhase.LoggedIn, resumed.Phase);
        Assert.True((await stand.Client.GetStatusAsync()).LoggedIn);
    }

    [Fact]
    public async Task ARefusedTokenIsDropped()
    {
        // A well-formed 40-character token the service does not know. Start tries it, the service
        // refuses it as expired, and the session deletes it from the store.
        store.Save(AccountToken.TryCreate(new string('x', 40), out var token) ? token : null!);
        var session = await NewSessionAsync(stand.Client);
        await ui.Run(session.StartAsync);
        Assert.Equal(("token_expired", AccountPhase.LoginRequired), (session.AccountNotice?.Code, session.Phase));
        Assert.Null(store.Load());
    }

    [Fact]
    public async Task LogoutSignsOutAndForgetsTheToken()
    {
        var session = await SignedInAsync();
        await ui.Run(session.LogoutAsync);
        Assert.Equal(("logged_out", AccountPhase.LoginRequired), (session.AccountNotice?.Code, session.Phase));
        Assert.Null(store.Load());
        Assert.False((await stand.Client.GetStatusAsync()).LoggedIn);
    }

    [Fact]
    public async Task AnUnpaidStartOpensThePurchase()
    {
        var session = await SignedInAsync();
        Assert.NotNull(session.MembershipSummary);
        Assert.True(session.RequiresPurchase);
        await ChooseRouteAsync(session);
        // Unpaid, the action for a chosen route is Purchase. Starting opens a ticket in the
        // launcher's window and leaves the service Idle.
        Assert.Equal(PrimaryAction.Purchase, (await OnUi(() => session.Presentation)).Action);

        await ui.Run(session.StartAccelerationAsync);
        Assert.True(PaymentPages.IsTicketUrl(launcher.Opened));
        Assert.True(session.PaymentPending);
        Assert.Equal(ControlState.Idle, (await stand.Client.GetStatusAsync()).State);
    }

    [Fact]
    public async Task APaidStartConnectsAndStopEndsIt()
    {
        var session = await ConnectedAsync();
        Assert.Equal(PrimaryAction.Stop, (await OnUi(() => session.Presentation)).Action);
        await ui.Run(session.StopAccelerationAsync);
        Assert.Equal("disconnect_requested", session.CommandNotice?.Code);
        // StopAccelerationAsync returns on the request; the service reaches Idle later, so the
        // test polls for it.
        await stand.WaitForAsync(s => s.State == ControlState.Idle);
    }

    [Fact]
    public async Task ExitWhileConnectedStopsTheTunnelFirst()
    {
        var session = await ConnectedAsync();
        // By the time PrepareExitAsync answers with ExitNow, the service has already left
        // Connected.
        var plan = await ui.Run(session.PrepareExitAsync);
        Assert.True(plan.ExitNow);
        Assert.NotEqual(ControlState.Connected, (await stand.Client.GetStatusAsync()).State);
    }

    [Fact]
    public async Task ExportDiagnosticsGivesTheReportAndAFileName()
    {
        var session = await NewSessionAsync(stand.Client);
        var export = await ui.Run(session.ExportDiagnosticsAsync);
        Assert.Null(export.Problem);
        using var json = JsonDocument.Parse(export.Json!);
        // The exported JSON is the service's diagnostics, tied to this service by its instance_id.
        Assert.Equal(stand.Service.InstanceId, json.RootElement.GetProperty("instance_id").GetString());
        Assert.StartsWith("lordaro-diagnostics-", export.SuggestedFileName);
    }
}
