/*
 * Tests ProcessInspector in two ways. Live, it lists processes and snapshots the test process's
 * own endpoints. Offline, it feeds hand-built JSON to the static parsers. The live tests find this
 * process by pid and open a loopback listener to look for in the snapshot. The offline tests check
 * that the parsers refuse an extra field, a repeated pid, a mismatched channel, a wrong binding
 * status, and a snapshot whose process doesn't match the one selected.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace LordaRo.Tests;

/// <summary>The process inspector, running the inspection tool's stand-in beside the tests.</summary>
public class ProcessInspectorTests
{
    private readonly ProcessInspector inspector = new();

    /// <summary>
    /// Finds this process in the listing by pid. Single throws if the pid appears zero times or
    /// more than once.
    /// </summary>
    private async Task<InspectedProcess> SelfAsync() =>
        (await inspector.ListAsync(CancellationToken.None)).Processes.Single(process => process.Pid == Environment.ProcessId);

    [Fact]
    public async Task ListingFindsThisProcess()
    {
        var list = await inspector.ListAsync(CancellationToken.None);
        Assert.Equal("current_user", list.Scope);
        Assert.Contains(list.Processes, process => process.Pid == Environment.ProcessId);
    }

    [Fact]
    public async Task ASnapshotShowsAListeningSocket()
    {
        // Port 0 lets the OS choose a port. The snapshot must then hold a TCP IPv4 listening entry
        // with no remote, whose local text equals the listener's endpoint string.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var snapshot = await inspector.SnapshotAsync(await SelfAsync(), CancellationToken.None);
            var local = listener.LocalEndpoint.ToString();
            Assert.Contains(snapshot.Endpoints, endpoint =>
                endpoint is { Protocol: "tcp", Family: "ipv4", State: "listen", Remote: null } && endpoint.Local == local);
        }
        finally
        {
            listener.Stop();
        }
    }

    [Fact]
    public async Task AProcessThatIsGoneIsUnavailable()
    {
        // Runs true, which exits at once, and waits for it so that its pid names no running
        // process.
        using var gone = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false })!;
        await gone.WaitForExitAsync();
        // The selection is built from the exited process's pid, and the snapshot must fail with
        // process_unavailable.
        var selected = new InspectedProcess((uint)gone.Id, "12345", "2026-01-01T00:00:00Z", "true");
        var error = await Assert.ThrowsAsync<ProcessInspectException>(() => inspector.SnapshotAsync(selected, CancellationToken.None));
        Assert.Equal("process_unavailable", error.Code);
    }

    private const string Process1 = """{"pid":7,"created_ticks":"70","created_at":"2026-01-01T00:00:00Z","name":"seven"}""";

    /// <summary>
    /// Wraps the given process entries in a list document. The extra text is spliced in before the
    /// closing brace so a test can add an unexpected field.
    /// </summary>
    private static string List(string processes, string extra = "") =>
        $$"""{"schema_version":1,"mode":"process_list","observed_at":"2026-01-01T00:00:01Z","scope":"current_user","processes":[{{processes}}],"truncated":false{{extra}}}""";

    /// <summary>
    /// Builds a snapshot of Process1 with one UDP endpoint, where only binding_status varies.
    /// </summary>
    private static string Snapshot(string binding) =>
        $$"""{"schema_version":1,"mode":"endpoint_snapshot","observed_at":"2026-01-01T00:00:01Z","scope":"current_user","process":{{Process1}},"source":"windows_owner_pid_snapshot","binding_status":"{{binding}}","history_complete":false,"endpoints":[{"protocol":"udp","family":"ipv4","local":"0.0.0.0:53","remote":null,"state":"bound"}],"issues":[],"truncated":false}""";

    [Fact]
    public void TheParserHoldsTheToolToItsContract()
    {
        Assert.Single(ProcessInspector.ParseList(Encoding.UTF8.GetBytes(List(Process1)), ProcessChannel.BundledCli).Processes);
        Assert.Throws<InvalidDataException>(() => ProcessInspector.ParseList(Encoding.UTF8.GetBytes(List(Process1, ",\"extra\":1")), ProcessChannel.BundledCli));
        // These two entries share pid 7 and differ only in created_ticks, and the list is still
        // refused.
        Assert.Throws<InvalidDataException>(() => ProcessInspector.ParseList(Encoding.UTF8.GetBytes(List(Process1 + "," + Process1.Replace("\"70\"", "\"71\""))), ProcessChannel.BundledCli));
        // The same list that parses for BundledCli is refused when it is parsed for ServicePipe.
        Assert.Throws<InvalidDataException>(() => ProcessInspector.ParseList(Encoding.UTF8.GetBytes(List(Process1)), ProcessChannel.ServicePipe));

        var selected = new InspectedProcess(7, "70", "2026-01-01T00:00:00Z", "seven");
        Assert.Single(ProcessInspector.ParseSnapshot(Encoding.UTF8.GetBytes(Snapshot("manual_unverified")), selected, ProcessChannel.BundledCli).Endpoints);
        // For BundledCli, a binding status of verified is refused, while manual_unverified passes.
        Assert.Throws<InvalidDataException>(() => ProcessInspector.ParseSnapshot(Encoding.UTF8.GetBytes(Snapshot("verified")), selected, ProcessChannel.BundledCli));
        // A selection with the same pid but a different created_ticks no longer matches the
        // snapshot's process and is refused.
        Assert.Throws<InvalidDataException>(() => ProcessInspector.ParseSnapshot(Encoding.UTF8.GetBytes(Snapshot("manual_unverified")), selected with { CreatedTicks = "71" }, ProcessChannel.BundledCli));
    }
}
