/*
 * Decodes reply and event bodies from the service into ControlResponse and ControlEvent values, or
 * throws InvalidResponseException tagged with the layer that rejected them. Each entry point first
 * checks size and JSON syntax in ParseDocument. It then runs the body decoder through
 * DecodeWithFallback, which gives it a production ResponseReader and, if that pass fails, a
 * schema-only one that only classifies the failure. The body decoders check the version first and
 * confirm an object's exact key set before indexing its members.
 */
using LordaRo.Control;

namespace ControlProtocol2;

internal static partial class ControlCodec
{
    internal static ControlResponse DecodeResponse(ControlMethod method, ReadOnlySpan<byte> body)
    {
        var document = ParseDocument(body);
        // The lambda captures the parsed document, so both passes decode the same tree and the
        // body is parsed only once.
        return DecodeWithFallback(document, reader => DecodeResponseBody(method, document, reader));
    }

    internal static ControlEvent DecodeEvent(ReadOnlySpan<byte> body)
    {
        var document = ParseDocument(body);
        return DecodeWithFallback(document, reader => DecodeEventBody(document, reader));
    }

    /// <summary>
    /// Replies and events are limited to 64 KiB. Empty or oversized bodies report Size, and
    /// malformed JSON reports Syntax.
    /// </summary>
    private static JsonValue ParseDocument(ReadOnlySpan<byte> body)
    {
        // The zero check rejects an empty body before the parser sees it. The upper bound is the
        // shared frame limit, not the request limit that DecodeRequest uses.
        if (body.Length == 0 || body.Length > ControlProtocol.MaxFrameBytes)
        {
            throw new InvalidResponseException(RejectionLayer.Size);
        }
        if (!JsonParser.TryParse(body, out var root))
        {
            throw new InvalidResponseException(RejectionLayer.Syntax);
        }
        return root;
    }

    /// <summary>
    /// A production failure is re-run schema-only. If that also fails the error is shape (Shape),
    /// otherwise it is semantic (Semantic). The result of the second pass is always discarded.
    /// </summary>
    private static T DecodeWithFallback<T>(JsonValue document, Func<ResponseReader, T> decode)
    {
        try
        {
            // Only ParseFailure is caught below; any other exception raised by a decoder
            // propagates unchanged.
            return decode(new ResponseReader(new FieldReader(SchemaOnly: false)));
        }
        catch (ParseFailure)
        {
            try
            {
                decode(new ResponseReader(new FieldReader(SchemaOnly: true)));
            }
            catch (ParseFailure)
            {
                throw new InvalidResponseException(RejectionLayer.Shape);
            }
            throw new InvalidResponseException(RejectionLayer.Semantic);
        }
    }

    private static ControlResponse DecodeResponseBody(ControlMethod method, JsonValue root, ResponseReader reader)
    {
        // The version is checked on the raw member map before any exact-key check, so a reply with
        // a wrong version and extra keys fails on the version.
        var members = reader.ReadObject(root);
        reader.CheckVersion2(members);
        // A missing or non-boolean ok throws here. The value false selects the error envelope,
        // whose request_id may be JSON null.
        if (!reader.ReadBool(reader.GetRequiredMember(members, "ok")))
        {
            // This exact-key check must come before the members[...] lookups below. It guarantees
            // that request_id and error exist, so the lookups cannot raise KeyNotFoundException,
            // which the fallback does not catch.
            reader.ReadObjectWithFields(root, SchemaFields.ErrorResponseFields);
            // The error string's position in ControlWire.ResponseCodes is cast straight to
            // ResponseCode, so that list must follow the enum's declaration order.
            return new ControlResponse(members["request_id"].Kind == JsonKind.Null ? null : reader.ReadHexId(members["request_id"]), null, (ResponseCode)reader.ReadEnumIndex(members["error"], ControlWire.ResponseCodes));
        }

        reader.ReadObjectWithFields(root, SchemaFields.OkResponseFields);
        var requestId = reader.ReadHexId(members["request_id"]);
        var result = members["result"];

        object payload;
        // The reply does not say which method it answers, so the caller's method picks the result
        // shape. A method with no case here fails in both passes.
        switch (method)
        {
            case ControlMethod.GetStatus or ControlMethod.SubscribeStatus or ControlMethod.SetTelemetry:
                // These three methods share one result shape: an object whose only key is status.
                payload = reader.ReadStatusSnapshot(reader.ReadObjectWithFields(result, SchemaFields.StatusResultFields)["status"]);
                break;
            case ControlMethod.Login:
                payload = reader.ReadLoginResult(result);
                break;
            case ControlMethod.ListRegions:
                payload = reader.ReadRegions(result);
                break;
            case ControlMethod.ListNodes:
                payload = reader.ReadNodes(result);
                break;
            case ControlMethod.Connect or ControlMethod.Disconnect or ControlMethod.Logout:
                payload = reader.ReadCommandResult(result);
                break;
            case ControlMethod.ExportDiagnostics:
                payload = reader.ReadDiagnostics(reader.ReadObjectWithFields(result, SchemaFields.DiagnosticsResultFields)["diagnostics"]);
                break;
            case ControlMethod.ReportEvent:
                payload = new ReportEventResult(reader.ReadBool(reader.ReadObjectWithFields(result, SchemaFields.ReportEventResultFields)["accepted"]));
                break;
            case ControlMethod.AccountInfo:
                payload = reader.ReadAccountInfo(result);
                break;
            case ControlMethod.PayTicket:
                payload = reader.ReadPayTicket(result);
                break;
            case ControlMethod.RegistrationConfig:
                payload = reader.ReadRegistrationConfig(result);
                break;
            case ControlMethod.StartEmailVerification:
                payload = reader.ReadStartEmailResult(result);
                break;
            case ControlMethod.ConfirmEmailVerification:
                payload = reader.ReadConfirmEmailResult(result);
                break;
            default:
                throw reader.NewFailure();
        }

        return new ControlResponse(requestId, payload, null);
    }

    private static ControlEvent DecodeEventBody(JsonValue root, ResponseReader reader)
    {
        var members = reader.ReadObject(root);
        reader.CheckVersion2(members);
        // The event discriminator is read before the key check, so each case can apply its own
        // exact key list.
        switch (reader.ReadString(reader.GetRequiredMember(members, "event")))
        {
            case "status":
                reader.ReadObjectWithFields(root, SchemaFields.StatusEventFields);
                return new StatusEvent(reader.ReadBool(members["resync"]), reader.ReadStatusSnapshot(members["status"]));
            case "heartbeat":
                reader.ReadObjectWithFields(root, SchemaFields.HeartbeatEventFields);
                return new HeartbeatEvent(reader.ReadUInt64(members["generation"]), reader.ReadUInt64(members["sequence"]));
            default:
                throw reader.NewFailure();
        }
    }
}
