// Stand-in for the LordaRo Windows service (not the product): writes the protocol's replies and
// events in the shapes that the control library's decoder requires.
using System.Buffers;
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using ControlProtocol2;
using LordaRo.Control;

namespace LordaRo.Service;

/// <summary>
/// Builds reply, error, status-event and heartbeat frames as UTF-8 bytes at version 2, splicing
/// request ids and result JSON in by string formatting. It writes a status snapshot as a JSON
/// object whose absent target, error, conditions, telemetry and round-trip time become explicit
/// nulls; telemetry_enabled is instead left out when it has no value.
/// </summary>
internal static class Wire
{
    private static readonly JsonWriterOptions Options = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>One JSON value, written by <paramref name="write"/>.</summary>
    internal static string Json(Action<Utf8JsonWriter> write)
    {
        var buffer = new ArrayBufferWriter<byte>(512);
        using (var writer = new Utf8JsonWriter(buffer, Options))
        {
            write(writer);
        }
        return Encoding.UTF8.GetString(buffer.WrittenSpan);
    }

    internal static byte[] Ok(string requestId, string result) =>
        Encoding.UTF8.GetBytes($"{{\"version\":2,\"request_id\":\"{requestId}\",\"ok\":true,\"result\":{result}}}");

    internal static byte[] Error(string? requestId, ResponseCode code) =>
        Encoding.UTF8.GetBytes($"{{\"version\":2,\"request_id\":{(requestId is null ? "null" : $"\"{requestId}\"")},\"ok\":false,\"error\":\"{code.Name()}\"}}");

    internal static byte[] StatusEvent(string status) =>
        Encoding.UTF8.GetBytes($"{{\"version\":2,\"event\":\"status\",\"resync\":false,\"status\":{status}}}");

    internal static byte[] Heartbeat(ulong generation, ulong sequence) =>
        Encoding.UTF8.GetBytes($"{{\"version\":2,\"event\":\"heartbeat\",\"generation\":{generation},\"sequence\":{sequence}}}");

    internal static string Timestamp(DateTime time) =>
        time.ToString(ControlCodec.TimestampFormat, CultureInfo.InvariantCulture);

    internal static ulong EpochMilliseconds(DateTime time) =>
        (ulong)new DateTimeOffset(time).ToUnixTimeMilliseconds();

    internal static void WriteStatus(Utf8JsonWriter json, StatusSnapshot status)
    {
        json.WriteStartObject();
        json.WriteString("instance_id", status.InstanceId);
        json.WriteNumber("generation", status.Generation);
        json.WriteNumber("sequence", status.Sequence);
        json.WriteString("state", status.State.Name());
        json.WriteString("since", Timestamp(status.Since));
        json.WriteString("owner", status.Owner.Name());
        json.WriteBoolean("logged_in", status.LoggedIn);
        json.WriteNumber("attempt", status.Attempt);
        if (status.Target is { } target)
        {
            json.WriteStartObject("target");
            json.WriteString("game_id", target.GameId);
            json.WriteString("game_region_id", target.GameRegionId);
            json.WriteString("node_id", target.NodeId);
            json.WriteEndObject();
        }
        else
        {
            json.WriteNull("target");
        }
        if (status.LastError is { } error)
        {
            json.WriteString("last_error", error.Name());
        }
        else
        {
            json.WriteNull("last_error");
        }
        if (status.Conditions is { } conditions)
        {
            json.WriteStartObject("conditions");
            json.WriteBoolean("authorized", conditions.Authorized);
            json.WriteBoolean("policy_installed", conditions.PolicyInstalled);
            json.WriteBoolean("handshake", conditions.Handshake);
            json.WriteBoolean("health", conditions.Health);
            json.WriteEndObject();
        }
        else
        {
            json.WriteNull("conditions");
        }
        json.WriteString("internet", status.Internet.Name());
        if (status.Telemetry is { } telemetry)
        {
            json.WriteStartObject("telemetry");
            if (telemetry.AccessRttMicroseconds is { } rtt)
            {
                json.WriteNumber("access_rtt_us", rtt);
            }
            else
            {
                json.WriteNull("access_rtt_us");
            }
            json.WriteNumber("rx_bytes", telemetry.RxBytes);
            json.WriteNumber("tx_bytes", telemetry.TxBytes);
            json.WriteString("sampled_at", Timestamp(telemetry.SampledAt));
            json.WriteEndObject();
        }
        else
        {
            json.WriteNull("telemetry");
        }
        if (status.TelemetryEnabled is { } enabled)
        {
            json.WriteBoolean("telemetry_enabled", enabled);
        }
        json.WriteEndObject();
    }
}
