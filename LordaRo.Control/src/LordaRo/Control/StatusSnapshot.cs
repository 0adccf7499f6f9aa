using System;

namespace LordaRo.Control;

/// <summary>
/// One observable snapshot of the control-client's state.
///
/// `InstanceId` identifies the service instance that produced the
/// snapshot. `Generation` identifies the login session the snapshot
/// belongs to. `Sequence` orders snapshots from the same instance.
/// `TelemetryEnabled` is null when the telemetry setting is not known.
/// </summary>
public sealed record StatusSnapshot(
    string InstanceId,
    ulong Generation,
    ulong Sequence,
    ControlState State,
    DateTime Since,
    LineageOwner Owner,
    bool LoggedIn,
    int Attempt,
    ControlTarget Target,
    StatusCode? LastError,
    ControlConditions Conditions,
    Reachability Internet,
    ControlTelemetry Telemetry,
    bool? TelemetryEnabled = null);
