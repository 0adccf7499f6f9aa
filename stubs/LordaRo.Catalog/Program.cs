// Stand-in for the account web service's game catalog (not the product).
// Usage: LordaRo.Catalog --port N [--catalog FILE]
using LordaRo.Catalog;

int? port = null;
var file = Path.Combine(AppContext.BaseDirectory, "catalog.json");
for (var i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--port": port = int.Parse(args[i + 1], System.Globalization.CultureInfo.InvariantCulture); break;
        case "--catalog": file = args[i + 1]; break;
        default: Console.Error.WriteLine($"unknown option {args[i]}"); return 2;
    }
}
if (port is null)
{
    Console.Error.WriteLine("usage: LordaRo.Catalog --port N [--catalog FILE]");
    return 2;
}

await using var catalog = CatalogStandIn.Start(port.Value, file, Console.Out);
Console.WriteLine($"LordaRo catalog stand-in on http://127.0.0.1:{port}/");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.TrySetResult();
await stop.Task;
return 0;
