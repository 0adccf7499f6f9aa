// Stand-in for the LordaRo Windows service (not the product): serves the control pipe until
// Ctrl+C, keeping issued tokens in FILE's ".tokens.json" for its next run.
// Usage: LordaRo.Service [--pipe NAME] [--accounts FILE]
using LordaRo.Control;
using LordaRo.Service;

var pipe = ControlProtocol.PipeName;
var accounts = Path.Combine(AppContext.BaseDirectory, "accounts.json");
for (var i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--pipe": pipe = args[i + 1]; break;
        case "--accounts": accounts = args[i + 1]; break;
        default: Console.Error.WriteLine($"unknown option {args[i]}"); return 2;
    }
}

await using var service = StandInService.Start(pipe, AccountData.Load(accounts, Path.ChangeExtension(accounts, ".tokens.json")), Console.Out);
Console.WriteLine($"LordaRo stand-in service on pipe {pipe}, instance {service.InstanceId}");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.TrySetResult();
await stop.Task;
return 0;
