/*
 * Immutable records hold a control request (an id, a method and a parameters record), the
 * parameter shapes for several methods, and separate records for a target, four condition flags
 * and a telemetry sample.
 */
using System;
using System.Collections.Generic;

namespace LordaRo.Control;

public sealed record DisconnectParams(
    string InstanceId,
    ulong ExpectedGeneration) : RequestParams;

public sealed record SubscribeParams(bool Telemetry) : RequestParams;

public sealed record ReportEventParams(
    string Name,
    IReadOnlyDictionary<string, object?> Fields) : RequestParams;

public sealed record SetTelemetryParams(bool Enabled) : RequestParams;

public sealed record PayTicketParams(string Locale) : RequestParams;

public sealed record ControlRequest(
    string RequestId,
    ControlMethod Method,
    RequestParams Params);

public sealed record ControlTarget(
    string GameId,
    string GameRegionId,
    string NodeId);

public sealed record ControlConditions(
    bool Authorized,
    bool PolicyInstalled,
    bool Handshake,
    bool Health)
{
    /// <summary>
    /// True only when all four flags are set; one false flag, such as Health, makes it false.
    /// </summary>
    public bool All => Authorized && PolicyInstalled && Handshake && Health;
}

/// <summary>
/// The round-trip time is nullable, so a sample can omit it while still carrying byte counts.
/// </summary>
public sealed record ControlTelemetry(
    uint? AccessRttMicroseconds,
    ulong RxBytes,
    ulong TxBytes,
    DateTime SampledAt);
