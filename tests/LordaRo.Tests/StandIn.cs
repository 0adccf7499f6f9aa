using LordaRo.Control;
using LordaRo.Service;

namespace LordaRo.Tests;

/// <summary>The stand-in service on a pipe of the test's own, with a client for it.</summary>
internal sealed class StandIn : IAsyncDisposable
{
    internal const string User = "demo";
    internal static readonly SecretString Password = new("demo-password");

    private readonly AccountData data = AccountData.Load(Path.Combine(AppContext.BaseDirectory, "accounts.json"));

    private StandIn(string pipe)
    {
        Pipe = pipe;
        Service = StandInService.Start(pipe, data, TextWriter.Null);
        Client = new ControlClient(new ConnectOptions { PipeName = pipe });
    }

    internal string Pipe { get; }

    internal StandInService Service { get; private set; }

    internal ControlClient Client { get; }

    internal static StandIn Start() => new("LordaRo.Test." + Guid.NewGuid().ToString("N"));

    /// <summary>Gives the demo account a paid plan: the test's own call.</summary>
    internal void Pay() => Service.GrantPlan(User, "monthly", DateTime.UtcNow.AddDays(30));

    /// <summary>Polls until the service's status passes <paramref name="done"/>.</summary>
    internal async Task<StatusSnapshot> WaitForAsync(Func<StatusSnapshot, bool> done)
    {
        for (var i = 0; i < 100; i++)
        {
            var status = await Client.GetStatusAsync();
            if (done(status))
            {
                return status;
            }
            await Task.Delay(50);
        }
        throw new TimeoutException("The stand-in never reached the state asked for.");
    }

    /// <summary>A new service instance on the same pipe, with the same accounts and tokens.</summary>
    internal async Task RestartAsync()
    {
        await Service.DisposeAsync();
        Service = StandInService.Start(Pipe, data, TextWriter.Null);
    }

    public ValueTask DisposeAsync() => Service.DisposeAsync();
}
