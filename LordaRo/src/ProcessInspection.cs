/*
 * Data records describe a process picked for inspection and the network endpoints it owns, and
 * they turn raw protocol, family, state and time values into localized display text. Process
 * identity pairs the pid with creation ticks. ProcessList and EndpointSnapshot carry an
 * observation time, a scope and a truncation flag, and ProcessInspectException carries an error
 * code.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using LordaRo.AppModel;

namespace LordaRo;

public sealed record InspectedProcess(uint Pid, string CreatedTicks, string CreatedAt, string Name)
{
    /// <summary>
    /// Swaps the T separator for a space and strips trailing Z characters before appending UTC.
    /// </summary>
    public string CreatedAtLabel => CreatedAt.Replace('T', ' ').TrimEnd('Z') + " UTC";
    public string Caption => L10n.F("s0145", Name, Pid, CreatedAtLabel);
    /// <summary>
    /// A reused pid with different creation ticks counts as another process; null yields false.
    /// </summary>
    public bool SameIdentity(InspectedProcess other) => other is not null && Pid == other.Pid && CreatedTicks == other.CreatedTicks;
    public override string ToString() => Caption;
}

public sealed record ProcessEndpoint(string Protocol, string Family, string Local, string Remote, string State)
{
    public string ProtocolLabel
    {
        // Any family other than "ipv4" is labelled IPv6.
        get => Protocol.ToUpperInvariant() + " · " + (Family == "ipv4" ? "IPv4" : "IPv6");
    }
    public string StateLabel =>
        State switch
        {
            "closed" => L10n.T("s0146"),
            "listen" => L10n.T("s0147"),
            "syn_sent" => L10n.T("s0148"),
            "syn_received" => L10n.T("s0149"),
            "established" => L10n.T("s0150"),
            "fin_wait_1" => L10n.T("s0151"),
            "fin_wait_2" => L10n.T("s0152"),
            "close_wait" => L10n.T("s0153"),
            "closing" => L10n.T("s0154"),
            "last_ack" => L10n.T("s0155"),
            "time_wait" => L10n.T("s0156"),
            "delete_tcb" => L10n.T("s0157"),
            "bound" => L10n.T("s0158"),
            _ => L10n.T("s0133"),
        };
    /// <summary>
    /// A null remote shows one text for udp and another for every other protocol.
    /// </summary>
    public string RemoteLabel => Remote ?? (Protocol == "udp" ? L10n.T("s0159") : L10n.T("s0160"));
    public override string ToString() => L10n.F("s0161", ProtocolLabel, Local, RemoteLabel, StateLabel);
}

internal sealed record ProcessList(string ObservedAt, string Scope, List<InspectedProcess> Processes, bool Truncated);

internal sealed record EndpointSnapshot(string ObservedAt, string Scope, InspectedProcess Process, List<ProcessEndpoint> Endpoints, List<string> Issues, bool Truncated);

internal sealed class ProcessInspectException(string code) : Exception(code)
{
    internal string Code { get; } = code;
}
