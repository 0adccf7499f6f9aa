/*
 * Keeps the display state that sits between the control service and the screen: account phase, the
 * latest status and telemetry, command and payment progress, membership, and the game, exit region
 * and node choices. Public members must run on the thread that built the session. Async work
 * records a counter before each await (epoch, routesEpoch, nodesEpoch, membershipEpoch,
 * paymentEpoch, subscriptionEpoch) and writes afterwards only if that counter is unchanged, so
 * late replies from superseded work are dropped. Status from fetches, subscription signals and
 * command replies goes through Apply, which can trigger a restart or ReconcileAsync through
 * OnStatus. SetPhase drives login side effects, and Notify raises Changed after state changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LordaRo.Control;

namespace LordaRo.AppModel;

/// <summary>
/// サービスと画面のあいだの表示状態を保つ。
/// すべての読み書きと変更通知はUIスレッドから行う。
/// </summary>
public sealed partial class ClientSession : IAsyncDisposable
{
    private readonly ControlClient client;
    private readonly AccountTokenStore store;
    private readonly IUiDispatcher ui;
    private readonly SessionOptions options;
    private readonly TimeProvider time;
    /// <summary>
    /// Captured when the session is constructed. EnsureUiThread compares against it, so the
    /// constructing thread is the only one allowed to call the public members.
    /// </summary>
    private readonly int thread = Environment.CurrentManagedThreadId;
    /// <summary>
    /// Its token goes to every client call and delay. DisposeAsync cancels it, which ends
    /// outstanding requests, waits and payment polls.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();

    /// <summary>
    /// Bumped by StartAsync, LoginAsync, the resume inside ReconcileAsync, ReconcileAsync's
    /// adoption of a login made elsewhere, the logout in ExpireSessionAsync, and DisposeAsync.
    /// Continuations compare their captured value through Writable.
    /// </summary>
    private int epoch;
    private bool disposed;

    /// <summary>状態の取り直し中。この間に届いた状態では取り直しを重ねない。</summary>
    private bool reconciling;

    /// <summary>保存済みtokenで復元を試した制御セッション。同じセッションでは二度試さない。</summary>
    private string? resumedInstance;

    /// <summary>起動時にサービスへ届かなかった。状態が届いたら起動をやり直す。</summary>
    private bool restartWhenReachable;

    private AccountPhase phase;
    private Notice? accountNotice;
    private DateTime? loginExpiresAt;

    private PendingCommand? pending;
    private bool commandInFlight;
    private Notice? commandNotice;
    private StatusSnapshot? status;
    private ControlTelemetry? telemetry;
    private ServiceIssue? serviceIssue;
    /// <summary>
    /// Last failure from FetchStatusAsync, cleared on the next success. StartAsync turns it into
    /// the login notice only when no ServiceIssue was set.
    /// </summary>
    private ControlException? statusFailure;

    /// <summary>会員情報の再確認を始めた拒否の世代。</summary>
    private string? deniedInstance;
    /// <summary>
    /// Paired with deniedInstance. CheckDenial starts a membership recheck once per instance and
    /// generation pair.
    /// </summary>
    private ulong deniedGeneration;

    /// <summary>会員情報の再確認を終えた拒否の世代。</summary>
    private string? checkedInstance;
    /// <summary>
    /// PurchaseSuggested requires this pair to match the current status, so a suggestion appears
    /// only after the recheck for that exact denial has finished.
    /// </summary>
    private ulong checkedGeneration;

    private IPaymentLauncher? launcher;
    /// <summary>
    /// Bumped when a payment window opens, when a window is cancelled, when a poll begins, and on
    /// ResetMembership. A running poll stops as soon as its number is no longer current.
    /// </summary>
    private int paymentEpoch;
    private AccountInfoResult? membership;
    private bool membershipLoading;
    private bool membershipUnsupported;
    private Notice? membershipNotice;
    /// <summary>
    /// Each LoadMembershipAsync takes a new value. A load that finishes after a newer one started
    /// discards its result.
    /// </summary>
    private int membershipEpoch;
    private bool paymentBusy;
    private bool paymentPending;
    private Notice? paymentNotice;
    /// <summary>
    /// Read once at the start of each poll, so replacing it affects only polls begun afterwards.
    /// </summary>
    private PaymentPollSchedule paymentPolling = PaymentPollSchedule.Product;

    private IReadOnlyList<CatalogGame> catalog = [];
    private CatalogGame? selectedGame;
    private CatalogRegion? selectedGameRegion;
    /// <summary>
    /// Node id to name, filled from every node list received. ResetRoutes does not clear it, so
    /// NameResolver can still name nodes after a region change or logout.
    /// </summary>
    private readonly Dictionary<string, string> discoveredRouteNames = new(StringComparer.Ordinal);
    private readonly NameResolver names;
    private IReadOnlyList<ExitRegion> regions = [];
    private bool regionsTruncated;
    private string? selectedExitRegionId;
    private IReadOnlyList<ControlNode> nodes = [];
    private bool nodesTruncated;
    private ControlNode? selectedNode;
    private bool routesLoaded;
    private bool routesLoading;
    private bool nodesLoading;
    private Notice? routesNotice;
    /// <summary>
    /// Both counters are bumped by ResetRoutes and DisposeAsync. nodesEpoch is also bumped on each
    /// region change, so node replies for a previous region are ignored.
    /// </summary>
    private int routesEpoch;
    private int nodesEpoch;

    /// <summary>ノード一覧が届いたら選び直すノード。</summary>
    private string? pendingNodeId;

    private StatusSubscription? subscription;
    /// <summary>
    /// Each new subscription captures the current value in its callback. DetachSubscription bumps
    /// it, so signals already queued from a detached subscription are dropped in OnSignal.
    /// </summary>
    private int subscriptionEpoch;

    /// <summary>加速ページと窓が見えているか。両方のときだけ観測値を受ける。</summary>
    private bool accelerationPage;
    private bool windowVisible = true;

    /// <summary>
    /// Shared empty field set passed to the client when ReportAsync gets null.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, object?> noFields = new Dictionary<string, object?>();
    private StreamNotice? stream;

    public ClientSession(
        ControlClient client,
        AccountTokenStore store,
        IUiDispatcher ui,
        SessionOptions? options = null,
        TimeProvider? time = null)
    {
        this.client = client ?? throw new ArgumentNullException(nameof(client));
        this.store = store ?? throw new ArgumentNullException(nameof(store));
        this.ui = ui ?? throw new ArgumentNullException(nameof(ui));
        // Missing options fall back to defaults. Every clock read (Now, Presentation, stream
        // notice deadlines) goes through time, which defaults to the system clock.
        this.options = options ?? new SessionOptions();
        this.time = time ?? TimeProvider.System;
        // The resolver holds this session and reads catalog and discoveredRouteNames at each call,
        // so it reflects later SetCatalog calls and node loads.
        names = new NameResolver(this);
    }

    /// <summary>
    /// Raised only through Notify and only while not disposed. DisposeAsync removes all handlers.
    /// </summary>
    public event Action? Changed;

    /// <summary>最新のlineage状態。未取得ならnull。</summary>
    public StatusSnapshot? Status
    {
        get => status;
        private set => status = value;
    }

    /// <summary>generation付きで届いた直近の観測値。</summary>
    public ControlTelemetry? Telemetry
    {
        get => telemetry;
        private set => telemetry = value;
    }

    public ServiceIssue? ServiceIssue
    {
        get => serviceIssue;
        private set => serviceIssue = value;
    }

    public AccountPhase Phase
    {
        get => phase;
        private set => phase = value;
    }

    public Notice? AccountNotice
    {
        get => accountNotice;
        private set => accountNotice = value;
    }

    /// <summary>メールアドレスの認証がまだ終わっていない。</summary>
    public bool RequiresEmailVerification => Phase == AccountPhase.LoginRequired
        && AccountNotice?.Code == "email_verification_required";

    /// <summary>保存した認証トークンの有効期限。</summary>
    public DateTime? LoginExpiresAt
    {
        get => loginExpiresAt;
        private set => loginExpiresAt = value;
    }

    /// <summary>届かなかった起動やログインを、利用者の操作でやり直せるか。</summary>
    public bool CanRetry
    {
        get
        {
            // Retry is offered only while waiting for login. Otherwise start and login already
            // have their own paths.
            if (Phase is not AccountPhase.LoginRequired)
                return false;

            // True when the service was unreachable, or when the notice is one of the listed
            // transient or account codes. For example, a login refused with password_invalid gives
            // false.
            return ServiceIssue is not null
                || AccountNotice?.Code is "timeout" or "disconnected" or "unauthorized" or "invalid_response"
                    or "service_unavailable" or "account_unavailable" or "busy";
        }
    }

    public bool IsDisposed => disposed;

    public bool CommandInFlight
    {
        get => commandInFlight;
        private set => commandInFlight = value;
    }

    public Notice? CommandNotice
    {
        get => commandNotice;
        private set => commandNotice = value;
    }

    public string? PendingRequestId => pending?.RequestId;

    public StatusPresentation Presentation
    {
        get
        {
            // Builds a new presentation on each read. A command in flight or a payment ticket
            // request both count as busy, and the current StartBlocker reason is passed along.
            EnsureUiThread();
            return StatusPresenter.Present(Status, Telemetry, new PresentationContext(
                Phase == AccountPhase.LoggedIn,
                ServiceIssue,
                CommandInFlight || PaymentBusy,
                StartBlocker(),
                time.GetUtcNow(),
                options.TelemetryStaleAfter,
                names));
        }
    }

    /// <summary>
    /// アカウントの会員情報。ログアウト済み・取得失敗時はnullのまま。
    /// </summary>
    public AccountInfoResult? Membership
    {
        get => membership;
        private set => membership = value;
    }

    /// <summary>会員期限切れ・未加入で、加速の前に購入が要るか。</summary>
    public bool RequiresPurchase => Phase == AccountPhase.LoggedIn && Membership?.Status is "expired" or "none";

    /// <summary>会員情報の取得を始めてまだ終わっていない間だけtrue。</summary>
    public bool MembershipLoading
    {
        get => membershipLoading;
        private set => membershipLoading = value;
    }

    /// <summary>会員情報に対応していないサービスを見ている。</summary>
    public bool MembershipUnsupported
    {
        get => membershipUnsupported;
        private set => membershipUnsupported = value;
    }

    public Notice? MembershipNotice
    {
        get => membershipNotice;
        private set => membershipNotice = value;
    }

    /// <summary>payment.ticket取得中。二重押しで窓をふたつ開けない。</summary>
    public bool PaymentBusy
    {
        get => paymentBusy;
        private set => paymentBusy = value;
    }

    /// <summary>決済の反映を待っている間だけtrue。</summary>
    public bool PaymentPending
    {
        get => paymentPending;
        private set => paymentPending = value;
    }

    public Notice? PaymentNotice
    {
        get => paymentNotice;
        private set => paymentNotice = value;
    }

    public IPaymentLauncher? PaymentLauncher
    {
        get => launcher;
        set
        {
            EnsureUiThread();
            launcher = value;
        }
    }

    /// <summary>決済の反映を見ている間の待ち時間の推移。</summary>
    internal PaymentPollSchedule PaymentPolling
    {
        get => paymentPolling;
        set => paymentPolling = value;
    }

    /// <summary>
    /// For example, a current locale of "ko" is sent as "en", while "zh-TW" passes through
    /// unchanged.
    /// </summary>
    internal static string PaymentLocale => SupportedLocale(L10n.Locale);

    public string? MembershipSummary => Membership is { } info ? MembershipText.Summary(info, time.LocalTimeZone) : null;

    public string? DevicesSummary => Membership is { } info ? MembershipText.Devices(info) : null;

    public string? AuthorizationDeniedText
    {
        get
        {
            // Text appears only when the latest status reports AuthorizationDenied for a lineage
            // not owned by another user.
            if (Status is not { LastError: StatusCode.AuthorizationDenied } current || current.Owner == LineageOwner.Other)
                return null;

            // A reason derived from membership wins. The generic NotEntitled text is used only
            // when PurchaseSuggested holds, so nothing is shown while the recheck for this denial
            // is still running.
            string? reason = MembershipText.DenialReason(Membership);

            if (reason is null)
            {
                if (!PurchaseSuggested)
                    return null;

                reason = MembershipText.NotEntitled;
            }

            return reason;
        }
    }

    public bool PurchaseSuggested
    {
        get
        {
            // Requires a finished recheck for the current instance and generation, no load in
            // progress, and a membership that does not already require purchase. The last case is
            // handled by RequiresPurchase and StartAccelerationAsync.
            if (Phase == AccountPhase.LoggedIn && !RequiresPurchase && !MembershipLoading
                && Status is { LastError: StatusCode.AuthorizationDenied } current
                && current.Owner != LineageOwner.Other
                && checkedInstance == current.InstanceId && checkedGeneration == current.Generation)
                return MembershipText.DenialReason(Membership) != MembershipText.DeviceLimit;

            return false;
        }
    }

    public IReadOnlyList<CatalogGame> Catalog => catalog;

    public CatalogGame? SelectedGame
    {
        get => selectedGame;
        private set => selectedGame = value;
    }

    public CatalogRegion? SelectedGameRegion
    {
        get => selectedGameRegion;
        private set => selectedGameRegion = value;
    }

    public IReadOnlyList<ExitRegion> ExitRegions
    {
        get => regions;
        private set => regions = value;
    }

    public bool ExitRegionsTruncated
    {
        get => regionsTruncated;
        private set => regionsTruncated = value;
    }

    public string? SelectedExitRegionId
    {
        get => selectedExitRegionId;
        private set => selectedExitRegionId = value;
    }

    public IReadOnlyList<ControlNode> Nodes
    {
        get => nodes;
        private set => nodes = value;
    }

    public bool NodesTruncated
    {
        get => nodesTruncated;
        private set => nodesTruncated = value;
    }

    public ControlNode? SelectedNode
    {
        get => selectedNode;
        private set => selectedNode = value;
    }

    public bool RoutesLoaded
    {
        get => routesLoaded;
        private set => routesLoaded = value;
    }

    public bool RoutesLoading
    {
        get => routesLoading;
        private set => routesLoading = value;
    }

    public bool NodesLoading
    {
        get => nodesLoading;
        private set => nodesLoading = value;
    }

    public Notice? RouteNotice
    {
        get => routesNotice;
        private set => routesNotice = value;
    }

    public StreamNotice? StreamNotice
    {
        get => stream;
        private set => stream = value;
    }

    public bool Subscribed => subscription is not null;

    /// <summary>
    /// False when there is no subscription.
    /// </summary>
    public bool TelemetryWanted => subscription?.Telemetry ?? false;

    public bool? TelemetryEnabled => Status?.TelemetryEnabled;

    /// <summary>
    /// 通知の残り時間を計る基準の時刻。<see cref="StreamText"/>に渡す。
    /// </summary>
    public DateTimeOffset Now => time.GetUtcNow();

    /// <summary>
    /// A continuation may write only if the session is alive and no later epoch bump happened since
    /// it captured id. For example, if StartAsync captured 3 and a resume in ReconcileAsync moved
    /// epoch to 4, the late StartAsync result is dropped.
    /// </summary>
    private bool Writable(int id) => !disposed && id == epoch;

    private void SetPhase(AccountPhase next, Notice? notice)
    {
        bool wasLoggedIn = Phase == AccountPhase.LoggedIn;

        // Phase and notice are set together, so handlers never see a new phase with the old
        // notice.
        Phase = next;
        AccountNotice = notice;

        // A pending restart after an unreachable start is cancelled once the account is actively
        // logging in or logged in.
        if (next is AccountPhase.LoggingIn or AccountPhase.LoggedIn or AccountPhase.LoggingOut)
            restartWhenReachable = false;

        // Route and membership state are cleared before Notify, so the screen never shows old
        // lists alongside a logged-out phase.
        if (wasLoggedIn && next != AccountPhase.LoggedIn)
        {
            ResetRoutes();
            ResetMembership();
        }

        // The expiry belongs to a login only. AdoptLoginAsync and LoadMembershipAsync set it after
        // entering LoggedIn.
        if (next != AccountPhase.LoggedIn)
            LoginExpiresAt = null;

        Notify();

        // Runs only on the transition into LoggedIn and after Notify. Setting LoggedIn again does
        // not reload routes or membership.
        if (!wasLoggedIn && next == AccountPhase.LoggedIn)
            OnLoggedIn();
    }

    /// <summary>
    /// サービスの状態を見て、ログイン済みでなければ保存済みの認証トークンから復元する。復元中はPhaseをCheckingにする。
    /// </summary>
    public async Task StartAsync()
    {
        EnsureUiThread();

        // Ignored while any check, login, logged-in or logout phase is active, so repeated calls
        // do not overlap.
        if (disposed || Phase is AccountPhase.Checking or AccountPhase.LoggingIn or AccountPhase.LoggedIn or AccountPhase.LoggingOut)
            return;

        // A new epoch supersedes any earlier start or login that is still awaiting a reply.
        int id = ++epoch;
        restartWhenReachable = false;
        SetPhase(AccountPhase.Checking, null);

        var current = await FetchStatusAsync();

        if (!Writable(id))
            return;

        // The service could not be read. restartWhenReachable makes OnStatus call StartAsync again
        // when the next status arrives.
        if (current is null)
        {
            restartWhenReachable = true;
            // An unreachable service shows through ServiceIssue, so the notice is added only for
            // other failures.
            SetPhase(AccountPhase.LoginRequired,
                ServiceIssue is null && statusFailure is { } failure ? Notice.Of(failure) : null);
            return;
        }

        // The service already has a login, so no saved token is needed.
        if (current.LoggedIn)
        {
            SetPhase(AccountPhase.LoggedIn, null);
            return;
        }

        // Any load failure is treated as no saved token.
        var token = await LoadTokenAsync();

        if (!Writable(id))
            return;

        if (token is null)
        {
            SetPhase(AccountPhase.LoginRequired, null);
            return;
        }

        await ResumeAsync(token, id);
    }

    /// <summary>
    /// サービスに届かなかった起動や状態取得を、利用者の操作のときだけやり直す。
    /// </summary>
    public async Task RetryAsync()
    {
        EnsureUiThread();

        if (disposed)
            return;

        // From LoginRequired, a retry runs the whole start sequence again.
        if (Phase is AccountPhase.LoginRequired)
        {
            await StartAsync();
            return;
        }

        if (Phase != AccountPhase.LoggedIn)
            return;

        // While logged in, only status is refetched. Routes are reloaded only if the page is
        // visible and no route list has loaded yet.
        if (await FetchStatusAsync() is not null && accelerationPage && !RoutesLoaded)
            _ = RefreshRoutesAsync();

        // Notifies even when the fetch failed, so a changed ServiceIssue is shown.
        Notify();
    }

    public async Task LoginAsync(string username, SecretString password)
    {
        EnsureUiThread();
        ArgumentNullException.ThrowIfNull(password);

        if (disposed || Phase != AccountPhase.LoginRequired)
            return;

        // A null username is treated as empty, and surrounding spaces are removed before it is
        // checked or sent.
        username = (username ?? "").Trim();

        // Checks run in order and the first failure wins. For example, "  " gives
        // username_required even when the password is also empty.
        string? invalid = username.Length == 0 ? "username_required"
            : !CatalogInput.IsValidText(username) ? "username_invalid"
            : password.IsEmpty ? "password_required"
            : null;

        // Validation failures keep the phase and epoch unchanged and only replace the notice.
        if (invalid is not null)
        {
            AccountNotice = Notice.Of(invalid, NoticeKind.Error);
            Notify();
            return;
        }

        int id = ++epoch;
        SetPhase(AccountPhase.LoggingIn, null);

        LoginResult result;

        try
        {
            result = await client.LoginAsync(username, password, lifetime.Token);
        }
        catch (ControlException e)
        {
            if (!Writable(id))
                return;

            // An unreachable failure is shown through ServiceIssue. Any other failure becomes a
            // login error notice mapped by ErrorText.LoginCode.
            ReportUnreachable(e);
            SetPhase(AccountPhase.LoginRequired,
                e.ServiceUnreachable ? null : Notice.Of(ErrorText.LoginCode(e), NoticeKind.Error));
            return;
        }
        catch (ArgumentException)
        {
            if (Writable(id))
                SetPhase(AccountPhase.LoginRequired, Notice.Of("password_invalid", NoticeKind.Error));
            return;
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            return;
        }

        // The service answered, so it is reachable again.
        ServiceIssue = null;
        await AdoptLoginAsync(result, id);
    }

    private async Task AdoptLoginAsync(LoginResult result, int id)
    {
        // The token store runs on the thread pool so the UI thread is not blocked by storage.
        bool saved = await Task.Run(() => store.Save(result.Token));

        if (!Writable(id))
            return;

        // A failed save does not stop the login. It only adds a warning, which means the next
        // start cannot resume from the store.
        SetPhase(AccountPhase.LoggedIn, saved ? null : Notice.Of("token_save_failed", NoticeKind.Warning));
        // Set after SetPhase, which has already notified, so a second Notify publishes the expiry.
        LoginExpiresAt = result.ExpiresAt;
        Notify();
    }

    private async Task<AccountToken?> LoadTokenAsync()
    {
        try
        {
            // Any exception from the store, including from a damaged token, becomes null, so
            // StartAsync and ReconcileAsync treat it like having no token.
            return await Task.Run(() => store.Load());
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns false instead of throwing when the lifetime is cancelled, so poll loops can simply
    /// stop.
    /// </summary>
    private async Task<bool> TryWaitAsync(TimeSpan delay)
    {
        try
        {
            await WaitAsync(delay);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    private Task WaitAsync(TimeSpan delay) => Task.Delay(delay, lifetime.Token);

    /// <summary>届いた状態がログイン状態と食い違えば取り直す。</summary>
    private void OnStatus(StatusSnapshot current)
    {
        // While reconciling, applied statuses must not start another reconcile or restart. After
        // dispose, nothing reacts.
        if (reconciling || disposed)
            return;

        // Denial checks run before a possible restart, so a denial in the first status after
        // reaching the service is still recorded.
        CheckDenial(current);

        if (restartWhenReachable && Phase == AccountPhase.LoginRequired)
        {
            restartWhenReachable = false;
            _ = StartAsync();
            return;
        }

        // A mismatch in either direction triggers a reconcile. && binds tighter than ||, so these
        // are two separate phase and login pairs.
        if (Phase == AccountPhase.LoggedIn && !current.LoggedIn || Phase == AccountPhase.LoginRequired && current.LoggedIn)
            _ = ReconcileAsync();
    }

    /// <summary>ログイン状態が食い違ったとき、保存済みの認証トークンで一度だけ復元を試す。</summary>
    private async Task ReconcileAsync()
    {
        // Stays true for the whole method, including the resume, so statuses pushed meanwhile and
        // route NotLoggedIn failures do not start another reconcile.
        reconciling = true;

        try
        {
            // The epoch is captured without a bump, so a start or login that begins meanwhile
            // supersedes this reconcile.
            int id = epoch;
            StatusSnapshot current;

            try
            {
                // A fresh status is read instead of trusting the pushed one, which may already be
                // outdated.
                current = await client.GetStatusAsync(lifetime.Token);
            }
            catch (ControlException e)
            {
                ReportUnreachable(e);
                Notify();
                return;
            }
            catch (OperationCanceledException)
            {
                return;
            }

            if (!Writable(id))
                return;

            // Applies the status without OnStatus reactions, because this method decides the
            // outcome itself.
            ApplyQuietly(current);

            if (Phase == AccountPhase.LoggedIn && !current.LoggedIn)
            {
                // Only one resume is tried per service instance. A second loss on the same
                // InstanceId goes straight to LoginRequired with session_lost.
                var token = resumedInstance == current.InstanceId ? null : await LoadTokenAsync();

                if (!Writable(id))
                    return;

                if (token is null)
                {
                    SetPhase(AccountPhase.LoginRequired, Notice.Of("session_lost", NoticeKind.Warning));
                    return;
                }

                resumedInstance = current.InstanceId;
                // A new epoch stops older continuations before the resume starts.
                int resumeId = ++epoch;
                SetPhase(AccountPhase.Checking, null);

                await ResumeAsync(token, resumeId);

                // If the resume ended in LoginRequired with no notice of its own and no
                // unreachable service, session_lost explains why the user was logged out.
                if (Writable(resumeId) && Phase == AccountPhase.LoginRequired && AccountNotice is null && ServiceIssue is null)
                {
                    AccountNotice = Notice.Of("session_lost", NoticeKind.Warning);
                    Notify();
                }
            }
            else if (Phase == AccountPhase.LoginRequired && current.LoggedIn)
            {
                // Bumping the epoch stops writes from work started under the logged-out epoch
                // before the service's login is adopted.
                epoch++;
                SetPhase(AccountPhase.LoggedIn, Notice.Of("logged_in_elsewhere", NoticeKind.Info));
            }
            else
            {
                // Nothing mismatches any more, but the applied status still needs to be shown.
                Notify();
            }
        }
        finally
        {
            reconciling = false;
        }
    }

    private void ApplyQuietly(StatusSnapshot current)
    {
        // The previous flag is restored rather than cleared, so a call made inside ReconcileAsync
        // keeps reconciling true.
        bool was = reconciling;
        reconciling = true;

        try
        {
            Apply(current);
        }
        finally
        {
            reconciling = was;
        }
    }

    private void OnLoggedIn()
    {
        // Route loading starts only when the acceleration page is shown. Membership always loads
        // after login.
        if (accelerationPage && !RoutesLoaded && !RoutesLoading)
            _ = RefreshRoutesAsync();

        _ = LoadMembershipAsync();
    }

    /// <summary>状態が進んだら、もう当てはまらない依頼済みの知らせを消す。</summary>
    private void ClearSettledCommandNotice()
    {
        var current = Status;

        if (current is null)
            return;

        // connect_requested stays while this user's lineage is still in one of the connecting
        // states. It is cleared when another user owns the lineage or when the state leaves those
        // states, for example on Connected or Idle.
        bool clear = CommandNotice?.Code == "connect_requested";

        if (clear)
            clear = current.Owner == LineageOwner.Other
                || current.State is not (ControlState.Authenticating or ControlState.PreparingNetwork or ControlState.Handshaking or ControlState.Recovering);

        if (clear)
        {
            CommandNotice = null;
            return;
        }

        // Stop and repair notices stay only while the state is Stopping.
        if (CommandNotice?.Code is "disconnect_requested" or "repair_requested" && current.State != ControlState.Stopping)
            CommandNotice = null;
    }

    /// <summary>加速の開始を依頼する。会員期限切れなら先に購入へ案内する。</summary>
    public async Task StartAccelerationAsync()
    {
        EnsureUiThread();

        // Only one command runs at a time. A second press while a command is in flight does
        // nothing.
        if (disposed || CommandInFlight)
            return;

        // With expired or missing membership, a reachable service and a state that allows
        // starting, the purchase flow opens instead of a connect. No second purchase opens while
        // one is pending.
        if (RequiresPurchase && ServiceIssue is null && Status is { } known && StatusPresenter.CanStartFrom(known))
        {
            if (!PaymentPending)
                await PurchaseAsync(false);

            return;
        }

        string? blocked = StartBlocker();

        if (blocked is not null)
        {
            CommandNotice = Notice.Of(blocked, NoticeKind.Warning);
            Notify();
            return;
        }

        // StartBlocker returning null guarantees all three selections exist. They are copied
        // before any await because the user may change them while the request runs.
        string gameId = SelectedGame!.Id;
        string gameRegionId = SelectedGameRegion!.Id;
        string nodeId = SelectedNode!.Id;

        CommandInFlight = true;
        CommandNotice = null;
        Notify();

        try
        {
            // The cached status is used when present, and a fetch only when none has been received
            // yet.
            var current = Status ?? await FetchStatusAsync();

            if (disposed)
                return;

            if (current is null)
            {
                CommandNotice = ServiceIssue is null
                    ? Notice.Of("client_error", NoticeKind.Error)
                    : Notice.Of("service_unreachable", NoticeKind.Error);
                return;
            }

            // The state is checked again before sending. The notice names the reason: another
            // owner, a repair being needed, or a generic state change.
            if (!StatusPresenter.CanStartFrom(current))
            {
                CommandNotice = Notice.Of(
                    current.Owner == LineageOwner.Other ? ControlWire.Name(ResponseCode.OwnedByOtherUser)
                        : current.State == ControlState.NeedsRepair ? ControlWire.Name(ResponseCode.NeedsRepair)
                        : "state_changed",
                    NoticeKind.Warning);
                return;
            }

            // The lambda rebuilds the connect parameters for a newer status with its instance and
            // generation, or returns null when that status no longer allows starting.
            var outcome = await SendCommandAsync(
                ControlMethod.Connect,
                new ConnectParams(current.InstanceId, current.Generation, gameId, gameRegionId, nodeId),
                s => StatusPresenter.CanStartFrom(s)
                    ? new ConnectParams(s.InstanceId, s.Generation, gameId, gameRegionId, nodeId)
                    : null);

            // An abandoned command leaves notices untouched.
            if (outcome.Kind == OutcomeKind.Abandoned || disposed)
                return;

            CommandNotice = outcome.Kind == OutcomeKind.Succeeded
                ? Notice.Of("connect_requested", NoticeKind.Success)
                : outcome.Kind == OutcomeKind.Stale
                    ? Notice.Of("state_changed", NoticeKind.Warning)
                    : outcome.Notice;
        }
        finally
        {
            // Runs on every exit, including early returns, so the busy flag cannot stay set.
            CommandInFlight = false;
            ClearSettledCommandNotice();
            Notify();
        }
    }

    public async Task StopAccelerationAsync()
    {
        EnsureUiThread();

        if (disposed || CommandInFlight)
            return;

        // Same single-command guard and notice reset as StartAccelerationAsync.
        CommandInFlight = true;
        CommandNotice = null;
        Notify();

        try
        {
            var outcome = await StopCoreAsync();

            if (outcome.Kind == OutcomeKind.Abandoned || disposed)
                return;

            CommandNotice = outcome.Notice;
        }
        finally
        {
            CommandInFlight = false;
            ClearSettledCommandNotice();
            Notify();
        }
    }

    /// <summary>
    /// 終了前の短い手当て。止める加速がなければそのまま終わる。
    /// </summary>
    public async Task<ExitPlan> PrepareExitAsync()
    {
        EnsureUiThread();

        if (disposed)
            return ExitPlan.Now;

        StatusSnapshot current;

        try
        {
            // Reads a fresh status instead of the cached one, because exit should act on the
            // service's current state.
            current = await client.GetStatusAsync(lifetime.Token);
            Apply(current);
        }
        catch (ControlException e) when (e.ServiceUnreachable || e.Failure is ControlFailure.Disconnected)
        {
            return ExitPlan.Now;
        }
        catch (ControlException e)
        {
            ReportUnreachable(e);
            Notify();
            return ExitPlan.WithProblem(Notice.Of(e));
        }
        catch (OperationCanceledException)
        {
            return ExitPlan.Now;
        }

        // Nothing is running that can be stopped, so exit proceeds.
        if (!StatusPresenter.CanStopFrom(current))
            return ExitPlan.Now;

        CommandInFlight = true;
        Notify();

        try
        {
            var stopped = await StopCoreAsync();

            // 止まらなかったときだけ終了を止める。
            if (stopped.Kind is OutcomeKind.Succeeded or OutcomeKind.Stale or OutcomeKind.Abandoned)
                return ExitPlan.Now;

            // A failed stop without its own notice still blocks exit, with exit_unconfirmed.
            return ExitPlan.WithProblem(stopped.Notice ?? Notice.Of("exit_unconfirmed", NoticeKind.Error));
        }
        finally
        {
            CommandInFlight = false;
            Notify();
        }
    }

    private async Task<CommandOutcome> StopCoreAsync()
    {
        // Uses the cached status when present. StopAccelerationAsync and PrepareExitAsync both go
        // through here.
        var current = Status ?? await FetchStatusAsync();

        if (disposed)
            return new CommandOutcome(OutcomeKind.Abandoned, null);

        if (current is null)
            return new CommandOutcome(OutcomeKind.Failed,
                Notice.Of(ServiceIssue is null ? "client_error" : "service_unreachable", NoticeKind.Error));

        if (!StatusPresenter.CanStopFrom(current))
        {
            // Idle and Stopping count as Stale, because the goal is already met. Any other
            // unstoppable state is treated as belonging to another user and fails.
            return current.State switch
            {
                ControlState.Idle => new CommandOutcome(OutcomeKind.Stale, Notice.Of("already_stopped", NoticeKind.Info)),
                ControlState.Stopping => new CommandOutcome(OutcomeKind.Stale, Notice.Of("already_stopping", NoticeKind.Info)),
                _ => new CommandOutcome(OutcomeKind.Failed,
                    Notice.Of(ControlWire.Name(ResponseCode.OwnedByOtherUser), NoticeKind.Warning)),
            };
        }

        // Read before sending, because the state may change once the disconnect goes out.
        bool repair = current.State == ControlState.NeedsRepair;

        var outcome = await SendCommandAsync(
            ControlMethod.Disconnect,
            new DisconnectParams(current.InstanceId, current.Generation),
            s => StatusPresenter.CanStopFrom(s)
                ? new DisconnectParams(s.InstanceId, s.Generation)
                : null);

        // Success text depends on whether a repair was requested. Stale text follows the status as
        // it stands after the send.
        return outcome.Kind switch
        {
            OutcomeKind.Succeeded => outcome with
            {
                Notice = Notice.Of(repair ? "repair_requested" : "disconnect_requested", NoticeKind.Success),
            },
            OutcomeKind.Stale => outcome with
            {
                Notice = Notice.Of(Status?.State == ControlState.Stopping ? "already_stopping" : "already_stopped", NoticeKind.Info),
            },
            _ => outcome,
        };
    }

    /// <summary>状態の購読と進行中の取得を止める。</summary>
    public async ValueTask DisposeAsync()
    {
        EnsureUiThread();

        if (disposed)
            return;

        // Flags and epochs change before any await, so continuations that resume during disposal
        // see the session as gone.
        disposed = true;
        Changed = null;
        epoch++;
        routesEpoch++;
        nodesEpoch++;

        // The subscription is detached before cancellation, so signals posted meanwhile fail the
        // token check in OnSignal.
        var dying = DetachSubscription();

        // Cancels every request and delay that uses the lifetime token.
        await lifetime.CancelAsync();

        if (dying is not null)
            await dying.DisposeAsync();
    }

    public override string ToString() =>
        $"ClientSession {{ Phase = {Phase}, State = {(Status is { } current ? ControlWire.Name(current.State) : null) ?? "unknown"} }}";

    private void EnsureUiThread()
    {
        // Throws for any call from another thread, including continuations that do not resume on
        // the UI thread.
        if (Environment.CurrentManagedThreadId != thread)
            throw new InvalidOperationException("ClientSession is used from a thread other than the one that created it.");
    }

    private void Notify()
    {
        if (!disposed)
            Changed?.Invoke();
    }

    private void Apply(StatusSnapshot current)
    {
        if (disposed)
            return;

        // 同じセッションの古い状態は捨てる。
        if (Status is { } prior && prior.InstanceId == current.InstanceId && current.Sequence < prior.Sequence)
            return;

        // Telemetry belongs to one instance and generation and is cleared when either changes.
        if (Status is { } previous && (previous.InstanceId != current.InstanceId || previous.Generation != current.Generation))
            Telemetry = null;

        Status = current;
        ClearSettledCommandNotice();

        // Telemetry is kept only while this user's lineage is Connected. A snapshot without
        // telemetry keeps the last value.
        if (current.State != ControlState.Connected || current.Owner != LineageOwner.Self)
            Telemetry = null;
        else if (current.Telemetry is { } fresh)
            Telemetry = fresh;

        // Any status received proves the service is reachable.
        ServiceIssue = null;
        // Reactions run last, after Status and telemetry hold the new values.
        OnStatus(current);
    }

    private async Task<StatusSnapshot?> FetchStatusAsync()
    {
        try
        {
            var current = await client.GetStatusAsync(lifetime.Token);
            statusFailure = null;
            Apply(current);
            return current;
        }
        catch (ControlException e)
        {
            // Kept so StartAsync can explain the failure. ServiceIssue changes only when the
            // service was unreachable.
            statusFailure = e;
            ReportUnreachable(e);
            return null;
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            return null;
        }
    }

    /// <summary>サービスに届かなかった失敗だけを画面の問題として出す。</summary>
    private void ReportUnreachable(ControlException e)
    {
        // Failures that are not unreachability leave an existing ServiceIssue as it is.
        if (e.ServiceUnreachable)
            ServiceIssue = ServiceIssue.Of(e.Failure);
    }

    private static bool IsServerSideFailure(ControlException e) =>
        e.Failure is ControlFailure.Rejected;

    internal static string SupportedLocale(string locale) =>
        locale is "ja" or "zh-TW" or "zh-CN" or "vi" ? locale : "en";

    public async Task RefreshMembershipAsync()
    {
        EnsureUiThread();

        // A load already running serves this request. Disposal and phase are checked inside
        // LoadMembershipAsync.
        if (MembershipLoading)
            return;

        await LoadMembershipAsync();
    }

    /// <summary>決済窓か外部ブラウザで購入ページを開く。</summary>
    public async Task PurchaseAsync(bool inBrowser)
    {
        EnsureUiThread();

        // Only one ticket request runs at a time, and only while logged in.
        if (disposed || Phase != AccountPhase.LoggedIn || PaymentBusy)
            return;

        // Captured without a bump, so a logout or dispose during the request discards the result.
        int id = epoch;
        PaymentBusy = true;
        PaymentNotice = null;
        Notify();

        PayTicketResult ticket;

        try
        {
            ticket = await client.PayTicketAsync(PaymentLocale, lifetime.Token);
        }
        catch (ControlException e)
        {
            if (!Writable(id))
                return;

            PaymentBusy = false;
            ReportUnreachable(e);
            // Unreachable failures appear through ServiceIssue, other failures as a payment
            // notice.
            PaymentNotice = e.ServiceUnreachable ? null : Notice.Of(e);
            Notify();
            return;
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            return;
        }

        if (!Writable(id))
            return;

        PaymentBusy = false;

        // The ticket URL must parse as absolute and pass PaymentPages.IsTicketUrl before any
        // window or browser opens it.
        if (!Uri.TryCreate(ticket.Url, UriKind.Absolute, out var url) || !PaymentPages.IsTicketUrl(url))
        {
            PaymentNotice = new Notice("payment_ticket_invalid", L10n.T("s0240"), NoticeKind.Error);
            Notify();
            return;
        }

        // Membership before the purchase is kept as the baseline, so polling can detect a change.
        var opener = launcher;
        var baseline = Membership;
        var start = PaymentWindowStart.Failed;

        if (!inBrowser && opener is not null)
        {
            try
            {
                // The close callback is posted to the UI thread along with this epoch and
                // baseline, so it is ignored if the session moved on.
                start = opener.OpenWindow(url, outcome => ui.Post(() => OnPaymentWindowClosed(outcome, id, baseline)));
            }
            catch (Exception)
            {
                start = PaymentWindowStart.Failed;
            }

            if (start == PaymentWindowStart.Opened)
            {
                // Bumping paymentEpoch stops any earlier poll while the window is open.
                paymentEpoch++;
                PaymentPending = true;
                PaymentNotice = new Notice("payment_window_opened", L10n.T("s0241"), NoticeKind.Info);
                Notify();
                return;
            }
        }

        // A window that did not open does not fall back to the browser. A missing runtime gets its
        // own warning.
        if (!inBrowser)
        {
            PaymentNotice = start == PaymentWindowStart.RuntimeMissing
                ? new Notice("payment_webview_missing", L10n.T("s0224"), NoticeKind.Warning)
                : new Notice("payment_open_failed", L10n.T("s0144"), NoticeKind.Error);
            Notify();
            return;
        }

        bool opened;

        try
        {
            // No launcher counts as failure to open.
            opened = opener is not null && await opener.OpenBrowserAsync(url);
        }
        catch (Exception)
        {
            opened = false;
        }

        if (!Writable(id))
            return;

        PaymentNotice = opened
            ? new Notice("payment_browser_opened", L10n.T("s0243"), NoticeKind.Info)
            : new Notice("payment_open_failed", L10n.T("s0242"), NoticeKind.Error);
        Notify();

        // A browser gives no close signal, so polling starts right away.
        if (opened)
            BeginPaymentPolling(id, baseline);
    }

    private void OnPaymentWindowClosed(PaymentOutcome outcome, int id, AccountInfoResult? baseline)
    {
        if (disposed || !Writable(id) || Phase != AccountPhase.LoggedIn)
            return;

        // A cancelled window ends waiting and stops any poll. Membership is still reloaded,
        // because the payment may have completed before the close.
        if (outcome == PaymentOutcome.Cancelled)
        {
            paymentEpoch++;
            PaymentPending = false;
            PaymentNotice = new Notice("payment_cancelled", L10n.T("s0244"), NoticeKind.Info);
            Notify();
            _ = LoadMembershipAsync();
            return;
        }

        PaymentNotice = new Notice("payment_checking", L10n.T("s0245"), NoticeKind.Info);
        BeginPaymentPolling(id, baseline);
    }

    private void BeginPaymentPolling(int id, AccountInfoResult? baseline)
    {
        // A new poll number makes any earlier poll loop stop at its next check.
        int poll = ++paymentEpoch;
        PaymentPending = true;
        Notify();
        _ = PollPaymentAsync(poll, id, baseline);
    }

    /// <summary>会員情報を間を置いて取り直し、決済の反映を見る。</summary>
    private async Task PollPaymentAsync(int poll, int id, AccountInfoResult? baseline)
    {
        var polling = PaymentPolling;
        var waited = TimeSpan.Zero;

        // Waits until the total reaches Limit, and the last delay repeats. For example, with
        // Delays [2s, 5s] and a 20s Limit, the waits are 2, 5, 5, 5, 5 seconds (22s total), which
        // gives five membership loads.
        for (int attempt = 0; waited < polling.Limit; attempt++)
        {
            var delay = polling.Delays[Math.Min(attempt, polling.Delays.Count - 1)];

            if (!await TryWaitAsync(delay))
                return;

            waited += delay;

            // Stops if a newer poll started, the epoch moved or the user logged out during the
            // wait.
            if (poll != paymentEpoch || !Writable(id) || Phase != AccountPhase.LoggedIn)
                return;

            var latest = await LoadMembershipAsync();

            if (poll != paymentEpoch || !Writable(id))
                return;

            if (latest is not null)
            {
                // Without a known membership at purchase time, the first successful load becomes
                // the baseline for later comparisons.
                if (baseline is null)
                {
                    baseline = latest;
                }
                else if (IsPaymentReflected(baseline, latest))
                {
                    PaymentPending = false;
                    PaymentNotice = new Notice("payment_confirmed", L10n.T("s0246"), NoticeKind.Success);
                    Notify();
                    return;
                }
            }
        }

        // The limit passed without a visible change, so the user is told the payment is
        // unconfirmed rather than failed.
        PaymentPending = false;
        PaymentNotice = new Notice("payment_unconfirmed", L10n.T("s0247"), NoticeKind.Warning);
        Notify();
    }

    /// <summary>
    /// For example, baseline expired to latest active is reflected, and active with ExpiresAtMs
    /// rising from 1000 to 2000 is reflected. The same active status, plan and expiry is not.
    /// </summary>
    internal static bool IsPaymentReflected(AccountInfoResult baseline, AccountInfoResult latest) =>
        latest.Status == "active"
        && (baseline.Status != latest.Status || baseline.Plan != latest.Plan || latest.ExpiresAtMs > baseline.ExpiresAtMs);

    private async Task<AccountInfoResult?> LoadMembershipAsync()
    {
        if (disposed || Phase != AccountPhase.LoggedIn)
            return null;

        int load = ++membershipEpoch;
        int id = epoch;
        MembershipLoading = true;
        Notify();

        try
        {
            var info = await client.AccountInfoAsync(lifetime.Token);

            // A newer load, an epoch change or a logout makes this result stale. The newer load
            // then owns the loading flag.
            if (!Writable(id) || load != membershipEpoch || Phase != AccountPhase.LoggedIn)
                return null;

            MembershipLoading = false;
            Membership = info;
            MembershipNotice = null;
            MembershipUnsupported = false;

            // A returned session token replaces the stored one and may also extend LoginExpiresAt.
            var token = info.SessionToken;

            if (token is not null)
            {
                bool saved = await Task.Run(() => store.Save(token));

                if (!Writable(id))
                    return null;

                if (info.SessionExpiresAt is { } expires)
                    LoginExpiresAt = expires;

                if (!saved)
                    AccountNotice = Notice.Of("token_save_failed", NoticeKind.Warning);
            }

            Notify();
            return info;
        }
        catch (ControlException e)
        {
            if (!Writable(id) || load != membershipEpoch)
                return null;

            MembershipLoading = false;
            ReportUnreachable(e);

            // UnsupportedMethod marks the service as lacking membership support instead of showing
            // an error.
            if (e.ServerCode == ResponseCode.UnsupportedMethod)
            {
                MembershipUnsupported = true;
                MembershipNotice = null;
            }
            else
            {
                MembershipNotice = e.ServiceUnreachable ? null : Notice.Of(e);
            }

            Notify();

            // NotLoggedIn means the stored login no longer works, so the session is ended.
            if (e.ServerCode == ResponseCode.NotLoggedIn)
                _ = ExpireSessionAsync(id);

            return null;
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            return null;
        }
    }

    /// <summary>認証トークンが切れたとき、加速を止めてログアウトし保存済みの認証トークンを消す。</summary>
    private async Task ExpireSessionAsync(int id)
    {
        StatusSnapshot current;

        try
        {
            current = await client.GetStatusAsync(lifetime.Token);
        }
        catch (ControlException e)
        {
            ReportUnreachable(e);
            Notify();
            return;
        }
        catch (OperationCanceledException)
        {
            return;
        }

        if (!Writable(id) || Phase != AccountPhase.LoggedIn)
            return;

        // The service is already logged out. Apply lets OnStatus start a reconcile, which may
        // resume from a saved token.
        if (!current.LoggedIn)
        {
            Apply(current);
            return;
        }

        // The service still reports a login. Applying quietly avoids a reconcile during the logout
        // that follows.
        ApplyQuietly(current);

        // The logout gets its own epoch. Leaving LoggedIn also resets routes and membership
        // through SetPhase.
        int logout = ++epoch;
        SetPhase(AccountPhase.LoggingOut, null);

        try
        {
            var result = await client.LogoutAsync(ControlProtocol.NewId(), lifetime.Token);
            ApplyQuietly(result.Status);
        }
        catch (ControlException e)
        {
            ReportUnreachable(e);
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            return;
        }

        // The saved token is deleted even when the logout request failed. Only disposal skips this
        // step.
        await Task.Run(() => store.Delete());

        if (Writable(logout))
            SetPhase(AccountPhase.LoginRequired, Notice.Of("token_expired", NoticeKind.Warning));
    }

    /// <summary>新しい世代で利用を拒まれたら、会員情報を一度だけ取り直す。</summary>
    private void CheckDenial(StatusSnapshot? current)
    {
        if (Phase != AccountPhase.LoggedIn
            || current is not { LastError: StatusCode.AuthorizationDenied }
            || current.Owner == LineageOwner.Other)
            return;

        // Each instance and generation pair is rechecked at most once, so repeated statuses
        // carrying the same denial do not reload membership.
        if (deniedInstance == current.InstanceId && deniedGeneration == current.Generation)
            return;

        deniedInstance = current.InstanceId;
        deniedGeneration = current.Generation;
        _ = RecheckMembershipAsync(current.InstanceId, current.Generation);
    }

    private async Task RecheckMembershipAsync(string instanceId, ulong generation)
    {
        int id = epoch;

        await LoadMembershipAsync();

        // Marks the check done only if the denial it checked is still the latest one.
        if (disposed || !Writable(id) || deniedInstance != instanceId || deniedGeneration != generation)
            return;

        checkedInstance = instanceId;
        checkedGeneration = generation;
        Notify();
    }

    private void ResetMembership()
    {
        // The counter bumps discard in-flight membership loads and payment polls. Clearing the
        // denial markers makes a new login recheck denials.
        membershipEpoch++;
        paymentEpoch++;
        deniedInstance = null;
        checkedInstance = null;
        Membership = null;
        MembershipLoading = false;
        MembershipUnsupported = false;
        MembershipNotice = null;
        PaymentBusy = false;
        PaymentPending = false;
        PaymentNotice = null;
    }

    public void SetCatalog(IReadOnlyList<CatalogGame> games)
    {
        EnsureUiThread();
        catalog = games ?? throw new ArgumentNullException(nameof(games));

        // The selection is matched by id against the new list. A game that is gone clears the
        // selection, and a region stays only if it is still selectable.
        if (SelectedGame is { } game)
            SelectGame(game.Id, SelectedGameRegion?.Id);

        Notify();
    }

    public void SelectGame(string? gameId, string? gameRegionId = null)
    {
        EnsureUiThread();
        SelectedGame = gameId is null ? null : catalog.FirstOrDefault(game => game.Id == gameId);
        // Only a selectable region with a matching id is kept. With the default null id, no region
        // is selected.
        SelectedGameRegion = SelectedGame?.Regions.FirstOrDefault(region => region.Id == gameRegionId && region.Selectable);
        Notify();
    }

    public void SelectGameRegion(string? gameRegionId)
    {
        EnsureUiThread();
        SelectedGameRegion = SelectedGame?.Regions.FirstOrDefault(region => region.Id == gameRegionId && region.Selectable);
        Notify();
    }

    public void SelectExitRegion(string? regionId)
    {
        EnsureUiThread();

        var region = regionId is null ? null : ExitRegions.FirstOrDefault(r => r.Id == regionId);

        // Choosing the current region again does nothing while nodes are loaded or loading.
        // Otherwise the nodes reload, for example after an empty or failed load.
        if (region is not null && region.Id == SelectedExitRegionId && (Nodes.Count > 0 || NodesLoading))
            return;

        ChangeExitRegion(region?.Id, null);
    }

    private void ChangeExitRegion(string? regionId, string? nodeId)
    {
        SelectedExitRegionId = regionId;
        Nodes = [];
        NodesTruncated = false;
        SelectedNode = null;
        // Bumping nodesEpoch drops node replies for the previous region. nodeId is remembered and
        // applied once the new list arrives.
        nodesEpoch++;
        NodesLoading = false;
        pendingNodeId = nodeId;

        // no_nodes described the old region only. Other route notices stay.
        if (RouteNotice?.Code == "no_nodes")
            RouteNotice = null;

        Notify();

        if (regionId is not null)
            _ = LoadNodesAsync(regionId);
    }

    public void SelectNode(string? nodeId)
    {
        EnsureUiThread();
        // Only ids in the current node list can be selected. An unknown id clears the selection.
        SelectedNode = nodeId is null ? null : Nodes.FirstOrDefault(node => node.Id == nodeId);
        Notify();
    }

    public Task RefreshRoutesAsync()
    {
        EnsureUiThread();
        return LoadRegionsAsync(null);
    }

    private async Task LoadRegionsAsync(Notice? carry)
    {
        if (disposed || Phase != AccountPhase.LoggedIn)
            return;

        // A newer load discards this reply.
        int load = ++routesEpoch;
        RoutesLoading = true;
        // carry is a notice to keep showing, such as the failure notice passed in when a region
        // became unavailable.
        RouteNotice = carry;
        Notify();

        RegionsResult result;

        try
        {
            result = await client.ListRegionsAsync(lifetime.Token);
        }
        catch (ControlException e)
        {
            if (load != routesEpoch || disposed)
                return;

            RoutesLoading = false;
            ReportRouteFailure(e);
            return;
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            return;
        }

        if (load != routesEpoch || disposed || Phase != AccountPhase.LoggedIn)
            return;

        ServiceIssue = null;
        RoutesLoading = false;
        RoutesLoaded = true;
        ExitRegions = result.Regions;
        ExitRegionsTruncated = result.Truncated;
        // Notice priority: no regions, then a truncated list, then the carried notice.
        RouteNotice = result.Regions.Count == 0 ? Notice.Of("no_exit_regions", NoticeKind.Info)
            : result.Truncated ? Notice.Of("routes_truncated", NoticeKind.Info)
            : carry;

        string? previous = SelectedExitRegionId;
        // The previous region stays selected only if it is still listed, and its node is
        // reselected once the nodes arrive. Otherwise both are cleared.
        string? kept = previous is not null && result.Regions.Any(region => region.Id == previous) ? previous : null;
        ChangeExitRegion(kept, kept is null ? null : SelectedNode?.Id);
    }

    private async Task LoadNodesAsync(string regionId)
    {
        if (disposed || Phase != AccountPhase.LoggedIn)
            return;

        // The reply must still match the latest node request, the selected region and a logged-in
        // phase.
        int load = ++nodesEpoch;
        NodesLoading = true;
        Notify();

        NodesResult result;

        try
        {
            result = await client.ListNodesAsync(regionId, lifetime.Token);
        }
        catch (ControlException e)
        {
            if (load != nodesEpoch || disposed)
                return;

            NodesLoading = false;
            ReportRouteFailure(e);

            // 出口地域がなくなっていたら一覧から選び直させる。
            if (e.ServerCode == ResponseCode.RegionUnavailable)
                _ = LoadRegionsAsync(RouteNotice);

            return;
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            return;
        }

        if (load != nodesEpoch || disposed || SelectedExitRegionId != regionId || Phase != AccountPhase.LoggedIn)
            return;

        ServiceIssue = null;
        NodesLoading = false;
        Nodes = result.Nodes;
        NodesTruncated = result.Truncated;

        // Names are recorded so NameResolver can still label these nodes later.
        foreach (var node in result.Nodes)
            discoveredRouteNames[node.Id] = node.Name;

        string? wanted = pendingNodeId;
        pendingNodeId = null;
        // The remembered node is applied once, and only if it is in the new list.
        SelectedNode = wanted is null ? null : result.Nodes.FirstOrDefault(node => node.Id == wanted);

        // Notice priority: empty list, then truncated list. An old no_nodes is removed when nodes
        // exist.
        if (result.Nodes.Count == 0)
            RouteNotice = Notice.Of("no_nodes", NoticeKind.Info);
        else if (result.Truncated)
            RouteNotice = Notice.Of("routes_truncated", NoticeKind.Info);
        else if (RouteNotice?.Code == "no_nodes")
            RouteNotice = null;

        Notify();
    }

    private void ReportRouteFailure(ControlException e)
    {
        ReportUnreachable(e);
        RouteNotice = Notice.Of(e);

        // A NotLoggedIn reply to a route request starts a reconcile unless one is already running.
        if (e.ServerCode == ResponseCode.NotLoggedIn && !reconciling)
            _ = ReconcileAsync();

        Notify();
    }

    private void ResetRoutes()
    {
        routesEpoch++;
        nodesEpoch++;
        RoutesLoaded = RoutesLoading = NodesLoading = false;
        ExitRegions = [];
        ExitRegionsTruncated = false;
        SelectedExitRegionId = null;
        Nodes = [];
        NodesTruncated = false;
        SelectedNode = null;
        pendingNodeId = null;
        RouteNotice = null;
    }

    /// <summary>加速を始められない理由のコード。始められるならnull。</summary>
    public string? StartBlocker()
    {
        // Checks run in order and the first failing one is reported. For example, being logged out
        // gives login_required even when nothing is selected.
        if (Phase != AccountPhase.LoggedIn)
            return "login_required";

        if (ServiceIssue is not null)
            return "service_unreachable";

        if (RequiresPurchase)
            return "membership_purchase_required";

        var game = SelectedGame;

        if (game is null)
            return "game_required";

        // Entries that are not titles can be used only when they share a route.
        if (!game.IsTitle && game.SupportStatus != "shared_route")
            return "series_requires_title";

        var gameRegion = SelectedGameRegion;

        if (gameRegion is null || !gameRegion.Selectable)
            return "game_region_required";

        if (SelectedExitRegionId is null)
            return "exit_region_required";

        var node = SelectedNode;

        if (node is null)
            return "node_required";

        if (!node.Available)
            return "node_not_available";

        // Ids are validated last, right before they would be sent in a connect.
        if (!CatalogInput.IsValidId(game.Id) || !CatalogInput.IsValidId(gameRegion.Id) || !CatalogInput.IsValidId(node.Id))
            return "invalid_selection";

        return null;
    }

    /// <summary>加速ページと窓の見え方を受け、状態の購読と観測値の受信を切り替える。</summary>
    public void SetVisibility(bool accelerationPage, bool window)
    {
        EnsureUiThread();

        if (disposed)
            return;

        this.accelerationPage = accelerationPage;
        windowVisible = window;

        // Telemetry is wanted only when the page and the window are both visible.
        bool telemetryWanted = accelerationPage & window;

        if (!accelerationPage)
        {
            // Leaving the page drops the subscription completely, not just telemetry.
            StopStream();
        }
        else if (subscription is null)
        {
            int token = ++subscriptionEpoch;
            // Signals arrive through the dispatcher on the UI thread, tagged with this
            // subscription's token.
            subscription = client.SubscribeStatus(telemetryWanted, signal => ui.Post(() => OnSignal(token, signal)));
        }
        else if (subscription.Telemetry != telemetryWanted)
        {
            subscription.SetTelemetry(telemetryWanted);
        }

        // Opening the page is one of the triggers for the first route load after login.
        if (accelerationPage && Phase == AccountPhase.LoggedIn && !RoutesLoaded && !RoutesLoading)
            _ = RefreshRoutesAsync();

        Notify();
    }

    public string? StreamText(DateTimeOffset now) => StreamNotice?.Text(now);

    private void StopStream()
    {
        var dying = DetachSubscription();
        StreamNotice = null;

        if (dying is not null)
            _ = dying.DisposeAsync().AsTask();
    }

    private StatusSubscription? DetachSubscription()
    {
        // Bumped before release, so signals queued from this subscription fail the check in
        // OnSignal.
        subscriptionEpoch++;
        var dying = subscription;
        subscription = null;
        return dying;
    }

    private void OnSignal(int token, SubscriptionSignal signal)
    {
        if (disposed || token != subscriptionEpoch || subscription is null)
            return;

        switch (signal)
        {
            case StatusReceived received:
                // A received status means the stream works again, so the interruption notice is
                // cleared.
                StreamNotice = null;
                Apply(received.Status);
                break;

            case SubscriptionInterrupted interrupted:
                // The notice keeps its retry deadline, which StreamText compares with the current
                // time.
                StreamNotice = new StreamNotice(interrupted.Code, time.GetUtcNow() + interrupted.RetryIn);

                // Rejected and invalid-response interruptions are not reported as an unreachable
                // service.
                if (ErrorText.FailureOf(interrupted.Code) is { } failure
                    && failure is not (ControlFailure.Rejected or ControlFailure.InvalidResponse))
                    ServiceIssue = ServiceIssue.Of(failure);

                break;
        }

        Notify();
    }

    public async Task<bool> ReportAsync(string name, IReadOnlyDictionary<string, object?>? fields = null)
    {
        EnsureUiThread();

        if (disposed)
            return false;

        try
        {
            // Failures and disposal return false instead of throwing. Session state is not
            // changed.
            var result = await client.ReportEventAsync(name, fields ?? noFields, lifetime.Token);
            return result.Accepted;
        }
        catch (ControlException)
        {
            return false;
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            return false;
        }
    }

    public async Task<bool> SetTelemetryAsync(bool enabled)
    {
        EnsureUiThread();

        if (disposed)
            return false;

        try
        {
            // The service answers with a status, which is applied so TelemetryEnabled updates.
            var current = await client.SetTelemetryAsync(enabled, lifetime.Token);
            Apply(current);
            Notify();
            return true;
        }
        catch (ControlException e)
        {
            ReportUnreachable(e);
            Notify();
            return false;
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            return false;
        }
    }

    public async Task<DiagnosticsExportResult> ExportDiagnosticsAsync()
    {
        EnsureUiThread();

        if (disposed)
            return new DiagnosticsExportResult(null, null, Notice.Of("client_error", NoticeKind.Error), null);

        try
        {
            // A successful export proves the service is reachable and returns JSON, a file name
            // and a summary.
            var report = await client.ExportDiagnosticsAsync(lifetime.Token);
            ServiceIssue = null;
            Notify();
            return new DiagnosticsExportResult(
                DiagnosticsExport.ToJson(report),
                DiagnosticsExport.SuggestedFileName(report),
                null,
                DiagnosticsExport.Summary(report));
        }
        catch (ControlException e)
        {
            ReportUnreachable(e);
            Notify();
            // Failures return no content and a notice instead of throwing.
            return new DiagnosticsExportResult(null, null, Notice.Of(e), null);
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            return new DiagnosticsExportResult(null, null, Notice.Of("client_error", NoticeKind.Error), null);
        }
    }

    private sealed record PendingCommand(ControlMethod Method, RequestParams Params, string RequestId);

    private sealed record CommandOutcome(OutcomeKind Kind, Notice? Notice);

    /// <summary>
    /// Abandoned makes callers leave notices untouched and lets PrepareExitAsync exit. In
    /// StopCoreAsync, Stale means the lineage was already idle or stopping.
    /// </summary>
    private enum OutcomeKind
    {
        Succeeded = 0,
        Stale = 1,
        Failed = 2,
        Abandoned = 3,
    }

    /// <summary>取得済みのゲーム一覧と発見したノード名から表示名を引く。</summary>
    private sealed class NameResolver : INameResolver
    {
        private readonly ClientSession session;

        public NameResolver(ClientSession session)
        {
            this.session = session;
        }

        /// <summary>
        /// Falls back to the raw id when the catalog does not contain the game.
        /// </summary>
        public string GameName(string gameId) =>
            session.catalog.FirstOrDefault(game => game.Id == gameId)?.DisplayName ?? gameId;

        public string GameRegionLabel(string gameId, string gameRegionId) =>
            session.catalog.FirstOrDefault(game => game.Id == gameId)?.Regions
                .FirstOrDefault(region => region.Id == gameRegionId)?.Label ?? gameRegionId;

        /// <summary>
        /// A node not seen in any node list is passed with its id as the name.
        /// </summary>
        public string NodeName(string nodeId) =>
            CatalogText.Route(nodeId, session.discoveredRouteNames.TryGetValue(nodeId, out var name) ? name : nodeId, null);
    }
}
