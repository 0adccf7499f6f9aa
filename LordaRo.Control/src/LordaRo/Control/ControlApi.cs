using System;
using System.Collections.Generic;

namespace LordaRo.Control;

/// <summary>One exit region (geographic/target region).</summary>
public sealed record ExitRegion(string Id, string Name);

/// <summary>Regions list result.</summary>
public sealed record RegionsResult(IReadOnlyList<ExitRegion> Regions, bool Truncated);

/// <summary>One relay/exit node within a region.</summary>
public sealed record ControlNode(string Id, string RegionId, string Name, bool Available);

/// <summary>Nodes list result for a region.</summary>
public sealed record NodesResult(
    string RegionId,
    IReadOnlyList<ControlNode> Nodes,
    bool Truncated);

/// <summary>One connection history entry.</summary>
public sealed record HistoryEntry(
    DateTime At,
    ulong Generation,
    int Attempt,
    ControlState State,
    StatusCode? Error);

/// <summary>Local diagnostic counters snapshot.</summary>
public sealed record DiagnosticsCounters(
    ulong Recoveries,
    ulong StaleCompletions,
    ulong DroppedEvents,
    ulong TelemetrySuppressed,
    IReadOnlyDictionary<string, ulong> Forward,
    IReadOnlyDictionary<string, ulong> Probe);

/// <summary>WinDivert driver integrity hashes.</summary>
public sealed record DriverHashes(string WinDivertDllSha256, string WinDivertSysSha256);
