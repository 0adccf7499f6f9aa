using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace LordaRo.Control;

// --- Read-model ------------------------------------------------------------

/// <summary>Session evidence. Carries references only (session, policy, catalog version).</summary>
public sealed record SessionEvidence(
    string Profile,
    string SessionRef,
    string ExitNode,
    string PolicyRef,
    string CatalogVersion,
    DateTime ExpiresAt,
    DateTime? RenewAfter,
    ulong Renewals,
    ulong Recoveries);

/// <summary>
/// Session and ServiceVersion default to null when omitted, so a report can be built without
/// session evidence or a version string.
/// </summary>
public sealed record DiagnosticsReport(
    DateTime GeneratedAt,
    string InstanceId,
    StatusSnapshot Status,
    string Endpoint,
    IReadOnlyList<HistoryEntry> History,
    DiagnosticsCounters Counters,
    DriverHashes Drivers,
    bool Truncated,
    SessionEvidence? Session = null,
    string? ServiceVersion = null);

// --- Control-pipe events (exactly two) -------------------------------------

/// <summary>Discriminated base for the exactly-two control-pipe events.</summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "event")]
[JsonDerivedType(typeof(StatusEvent), "status")]
[JsonDerivedType(typeof(HeartbeatEvent), "heartbeat")]
public abstract record ControlEvent
{
    /// <summary>
    /// Private protected means only types in this assembly can derive from it, so the two
    /// registered events remain the only subclasses and every instance has a known "event"
    /// discriminator.
    /// </summary>
    private protected ControlEvent()
    {
    }
}

/// <summary>Event "status": status snapshot, with a resync flag.</summary>
public sealed record StatusEvent(bool Resync, StatusSnapshot Status) : ControlEvent;

/// <summary>Event "heartbeat": generation and sequence tick.</summary>
public sealed record HeartbeatEvent(ulong Generation, ulong Sequence) : ControlEvent;
