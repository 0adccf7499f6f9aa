using LordaRo.Control;

namespace LordaRo.AppModel;

/// <summary>
/// 保存済みtokenでの復元、ログアウト、加速の開始と停止の依頼。
/// </summary>
public sealed partial class ClientSession
{
    /// <summary>
    /// 保存済みtokenでログインし直す。PhaseはCheckingのまま呼ばれる。
    /// </summary>
    private async Task ResumeAsync(AccountToken token, int id)
    {
        LoginResult result;

        try
        {
            result = await client.LoginAsync(token, lifetime.Token);
        }
        catch (ControlException e)
        {
            if (!Writable(id))
                return;

            ReportUnreachable(e);

            // A token the service no longer accepts is dropped, so the next start does not try it
            // again.
            if (e.ServerCode is ResponseCode.InvalidCredentials or ResponseCode.NotLoggedIn)
            {
                await Task.Run(() => store.Delete());

                if (Writable(id))
                    SetPhase(AccountPhase.LoginRequired, Notice.Of("token_expired", NoticeKind.Warning));

                return;
            }

            // An unreachable service shows as the service issue, not as a notice.
            SetPhase(AccountPhase.LoginRequired, e.ServiceUnreachable ? null : Notice.Of(e));
            return;
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            return;
        }

        if (!Writable(id))
            return;

        ServiceIssue = null;
        await AdoptLoginAsync(result, id);
    }

    /// <summary>ログアウトし、保存済みの認証トークンを消す。</summary>
    public async Task LogoutAsync()
    {
        EnsureUiThread();

        if (disposed || Phase != AccountPhase.LoggedIn)
            return;

        int id = ++epoch;
        SetPhase(AccountPhase.LoggingOut, null);

        try
        {
            var result = await client.LogoutAsync(ControlProtocol.NewId(), lifetime.Token);

            if (!Writable(id))
                return;

            ApplyQuietly(result.Status);
        }
        catch (ControlException e)
        {
            if (!Writable(id))
                return;

            // The service did not confirm the logout, so the user stays signed in.
            ReportUnreachable(e);
            SetPhase(AccountPhase.LoggedIn, Notice.Of("logout_unconfirmed", NoticeKind.Warning));
            return;
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            return;
        }

        await Task.Run(() => store.Delete());

        if (Writable(id))
            SetPhase(AccountPhase.LoginRequired, Notice.Of("logged_out", NoticeKind.Info));
    }

    /// <summary>
    /// 接続か切断を一つの依頼IDで送る。接続が途中で切れたら同じIDで送り直す。
    /// </summary>
    private async Task<CommandOutcome> SendCommandAsync(
        ControlMethod method,
        RequestParams parameters,
        Func<StatusSnapshot, RequestParams?> rebuild)
    {
        pending = new PendingCommand(method, parameters, ControlProtocol.NewId());
        int broken = 0;
        int busy = 0;

        try
        {
            while (true)
            {
                CommandResult result;

                try
                {
                    result = pending.Method == ControlMethod.Connect
                        ? await client.ConnectAsync((ConnectParams)pending.Params, pending.RequestId, lifetime.Token)
                        : await client.DisconnectAsync((DisconnectParams)pending.Params, pending.RequestId, lifetime.Token);
                }
                catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
                {
                    return new CommandOutcome(OutcomeKind.Abandoned, null);
                }
                catch (ControlException e) when (e.Failure == ControlFailure.Disconnected && broken < options.BrokenConnectionRetries)
                {
                    // The service may have applied the command; the same request id lets it
                    // answer the repeat with the same result.
                    broken++;

                    if (!await TryWaitAsync(options.BrokenConnectionRetryDelay))
                        return new CommandOutcome(OutcomeKind.Abandoned, null);

                    continue;
                }
                catch (ControlException e) when (method == ControlMethod.Disconnect && e.ServerCode == ResponseCode.Busy && busy < options.BusyRetries)
                {
                    busy++;

                    if (!await TryWaitAsync(options.BusyRetryDelay))
                        return new CommandOutcome(OutcomeKind.Abandoned, null);

                    continue;
                }
                catch (ControlException e) when (e.ServerCode == ResponseCode.StaleGeneration)
                {
                    // The command was built on an old status: it is rebuilt on the current one, or
                    // dropped when that status no longer allows it.
                    var current = await FetchStatusAsync();

                    if (disposed)
                        return new CommandOutcome(OutcomeKind.Abandoned, null);

                    if ((current is null ? null : rebuild(current)) is not { } next)
                        return new CommandOutcome(OutcomeKind.Stale, null);

                    pending = new PendingCommand(method, next, ControlProtocol.NewId());
                    continue;
                }
                catch (ControlException e)
                {
                    if (disposed)
                        return new CommandOutcome(OutcomeKind.Abandoned, null);

                    if (!IsServerSideFailure(e))
                        ReportUnreachable(e);

                    return new CommandOutcome(OutcomeKind.Failed, Notice.Of(e));
                }

                if (disposed)
                    return new CommandOutcome(OutcomeKind.Abandoned, null);

                Apply(result.Status);
                return new CommandOutcome(OutcomeKind.Succeeded, null);
            }
        }
        finally
        {
            pending = null;
        }
    }
}
