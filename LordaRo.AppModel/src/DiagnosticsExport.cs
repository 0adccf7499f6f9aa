/*
 * Serializes a diagnostics report into an indented UTF-8 JSON document and derives a one-line
 * status summary from it. ToJson writes the top-level object in a fixed key order. It delegates to
 * private Write overloads for the nested status, counter-map and session objects, and every
 * timestamp goes through Timestamp. Optional values mostly appear as explicit JSON nulls so their
 * keys are always present. The exceptions are session and service_version, which are left out
 * entirely when absent.
 */
namespace LordaRo.AppModel;

using System.Buffers;
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using Control;

/// <summary>
/// Diagnostics report serialization and summaries. The JSON uses the
/// control protocol's snake_case names and RFC 3339 UTC timestamps.
/// </summary>
public static class DiagnosticsExport
{
    /// <summary>
    /// The quoted literal separators keep the output fixed regardless of culture. Milliseconds
    /// always take three digits, and Z is emitted as literal text.
    /// </summary>
    private const string TimestampFormat = "yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'";

    private static readonly JsonWriterOptions Writer =
        new() { Indented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>The disclosure shown before saving the report.</summary>
    public static readonly string Disclosure =
        L10n.T("s0248") +
        L10n.T("s0249") + "\n\n" +
        L10n.T("s0563") + "\n\n" +
        L10n.T("s0250") + "\n" +
        L10n.T("s0251");

    /// <summary>The report as an indented UTF-8 JSON document.</summary>
    public static byte[] ToJson(DiagnosticsReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        // The 4096-byte capacity is only a starting size; the buffer grows as the writer needs
        // more room.
        var buffer = new ArrayBufferWriter<byte>(4096);
        // The using block disposes the writer, which flushes its pending bytes, before WrittenSpan
        // is read after the block. Reading inside the block could return an incomplete document.
        using (var json = new Utf8JsonWriter(buffer, Writer))
        {
            json.WriteStartObject();
            json.WriteString("generated_at", Timestamp(report.GeneratedAt));
            json.WriteString("instance_id", report.InstanceId);
            // Only the property name is written here, because the status overload starts its
            // object without a name.
            json.WritePropertyName("status");
            Write(json, report.Status);
            // A missing endpoint still produces the key with a null value rather than dropping it.
            if (report.Endpoint is { } endpoint)
            {
                json.WriteString("endpoint", endpoint);
            }
            else
            {
                json.WriteNull("endpoint");
            }

            // There is one object per history entry, in enumeration order. An empty history
            // produces an empty array.
            json.WriteStartArray("history");
            foreach (var entry in report.History)
            {
                json.WriteStartObject();
                json.WriteString("at", Timestamp(entry.At));
                json.WriteNumber("generation", entry.Generation);
                json.WriteNumber("attempt", entry.Attempt);
                json.WriteString("state", ControlWire.Name(entry.State));
                // Error, like state, is written by its control-protocol wire name, not by the
                // enum's C# name.
                if (entry.Error is { } error)
                {
                    json.WriteString("error", ControlWire.Name(error));
                }
                else
                {
                    json.WriteNull("error");
                }

                json.WriteEndObject();
            }

            json.WriteEndArray();

            json.WriteStartObject("counters");
            json.WriteNumber("recoveries", report.Counters.Recoveries);
            json.WriteNumber("stale_completions", report.Counters.StaleCompletions);
            json.WriteNumber("dropped_events", report.Counters.DroppedEvents);
            json.WriteNumber("telemetry_suppressed", report.Counters.TelemetrySuppressed);
            // These maps come out as nested objects keyed by their counter names, or as null when
            // the map itself is null.
            Write(json, "forward", report.Counters.Forward);
            Write(json, "probe", report.Counters.Probe);
            json.WriteEndObject();

            // The null case writes an explicit null, so the drivers key always exists.
            switch (report.Drivers)
            {
                case { } drivers:
                    json.WriteStartObject("drivers");
                    json.WriteString("windivert_dll_sha256", drivers.WinDivertDllSha256);
                    json.WriteString("windivert_sys_sha256", drivers.WinDivertSysSha256);
                    json.WriteEndObject();
                    break;
                case null:
                    json.WriteNull("drivers");
                    break;
            }

            json.WriteBoolean("truncated", report.Truncated);
            // Unlike the fields above, session and service_version are omitted completely when
            // null. A reader must treat a missing key and a null value differently.
            if (report.Session is { } session)
            {
                Write(json, session);
            }

            if (report.ServiceVersion is { } serviceVersion)
            {
                json.WriteString("service_version", serviceVersion);
            }

            json.WriteEndObject();
        }

        // Copies the written bytes into a new array that the caller owns.
        return buffer.WrittenSpan.ToArray();
    }

    /// <summary>A one-line summary of the report for the status window.</summary>
    public static string Summary(DiagnosticsReport report)
    {
        // Only the forward map is consulted. A null or empty map selects the s0253 text, and
        // otherwise the number of forward counter entries, not their summed values, fills the
        // s0252 text.
        var forward = report.Counters.Forward;
        return forward is { Count: > 0 }
            ? L10n.F("s0252", forward.Count)
            : L10n.T("s0253");
    }

    /// <summary>Default filename for the export dialog.</summary>
    public static string SuggestedFileName(DiagnosticsReport report) =>
        "lordaro-diagnostics-" + report.GeneratedAt.ToString(
            "yyyyMMdd'-'HHmmss", CultureInfo.InvariantCulture) + ".dat";

    private static void Write(Utf8JsonWriter json, string name,
        IReadOnlyDictionary<string, ulong>? counters)
    {
        // A null map becomes a JSON null under the given name, not an empty object.
        if (counters is null)
        {
            json.WriteNull(name);
            return;
        }

        json.WriteStartObject(name);
        // Each entry becomes a numeric property in whatever order the dictionary enumerates.
        foreach (var (counter, value) in counters)
        {
            json.WriteNumber(counter, value);
        }

        json.WriteEndObject();
    }

    private static void Write(Utf8JsonWriter json, SessionEvidence evidence)
    {
        json.WriteStartObject("session");
        json.WriteString("profile", evidence.Profile);
        json.WriteString("session_ref", evidence.SessionRef);
        // Optional writes null for absent strings, so these three keys always appear.
        Optional(json, "exit_node", evidence.ExitNode);
        Optional(json, "policy_ref", evidence.PolicyRef);
        Optional(json, "catalog_version", evidence.CatalogVersion);
        json.WriteString("expires_at", Timestamp(evidence.ExpiresAt));
        // An absent renewal time is written as null, while expires_at is always present.
        if (evidence.RenewAfter is { } renewAfter)
        {
            json.WriteString("renew_after", Timestamp(renewAfter));
        }
        else
        {
            json.WriteNull("renew_after");
        }

        json.WriteNumber("renewals", evidence.Renewals);
        json.WriteNumber("recoveries", evidence.Recoveries);
        json.WriteEndObject();
    }

    /// <summary>
    /// Writes the string, or writes null when it is absent, so the key is present either way.
    /// </summary>
    private static void Optional(Utf8JsonWriter json, string name, string? value)
    {
        if (value is null)
        {
            json.WriteNull(name);
        }
        else
        {
            json.WriteString(name, value);
        }
    }

    private static void Write(Utf8JsonWriter json, StatusSnapshot status)
    {
        // The object is written without a name because ToJson has already written the status
        // property name.
        json.WriteStartObject();
        json.WriteString("instance_id", status.InstanceId);
        json.WriteNumber("generation", status.Generation);
        json.WriteNumber("sequence", status.Sequence);
        json.WriteString("state", ControlWire.Name(status.State));
        json.WriteString("since", Timestamp(status.Since));
        json.WriteString("owner", ControlWire.Name(status.Owner));
        json.WriteBoolean("logged_in", status.LoggedIn);
        json.WriteNumber("attempt", status.Attempt);
        // Target, conditions and telemetry each become a nested object when present and a null
        // value when absent.
        switch (status.Target)
        {
            case { } target:
                json.WriteStartObject("target");
                json.WriteString("game_id", target.GameId);
                json.WriteString("game_region_id", target.GameRegionId);
                json.WriteString("node_id", target.NodeId);
                json.WriteEndObject();
                break;
            case null:
                json.WriteNull("target");
                break;
        }

        if (status.LastError is { } lastError)
        {
            json.WriteString("last_error", ControlWire.Name(lastError));
        }
        else
        {
            json.WriteNull("last_error");
        }

        switch (status.Conditions)
        {
            case { } conditions:
                json.WriteStartObject("conditions");
                json.WriteBoolean("authorized", conditions.Authorized);
                json.WriteBoolean("policy_installed", conditions.PolicyInstalled);
                json.WriteBoolean("handshake", conditions.Handshake);
                json.WriteBoolean("health", conditions.Health);
                json.WriteEndObject();
                break;
            case null:
                json.WriteNull("conditions");
                break;
        }

        json.WriteString("internet", ControlWire.Name(status.Internet));

        switch (status.Telemetry)
        {
            case { } telemetry:
                json.WriteStartObject("telemetry");
                // A missing round-trip measurement is written as null, while the byte counters are
                // always numbers.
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
                break;
            case null:
                json.WriteNull("telemetry");
                break;
        }

        json.WriteEndObject();
    }

    /// <summary>
    /// SpecifyKind only relabels the kind; it never shifts the clock reading. An input reading
    /// 13:05:07.250 is written as T13:05:07.250Z no matter what its original kind was.
    /// </summary>
    private static string Timestamp(DateTime value) =>
        DateTime.SpecifyKind(value, DateTimeKind.Utc).ToString(
            TimestampFormat, CultureInfo.InvariantCulture);
}
