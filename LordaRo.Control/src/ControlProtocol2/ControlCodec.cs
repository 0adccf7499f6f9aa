/*
 * Encodes control requests to JSON and decodes them back, and holds the field rules, key lists and
 * validators shared with reply decoding. EncodeRequest writes the envelope and method-specific
 * params with Utf8JsonWriter. It then decodes its own output with DecodeRequest and rejects it
 * unless method and request id come back intact, so the encoder is held to the decoder's rules.
 * DecodeRequest checks size and syntax, decodes in a production pass and, on failure, in a
 * schema-only pass whose outcome sets the rejection layer. FieldReader carries the SchemaOnly flag
 * that relaxes number, timestamp and text checks, and SchemaFields holds the exact key list of
 * every object.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text;
using System.Text.RegularExpressions;
using LordaRo.Control;

namespace ControlProtocol2;

internal static partial class ControlCodec
{
    /// <summary>
    /// A fixed-width UTC form with milliseconds and a literal Z; IsCanonicalTimestamp checks the
    /// same layout character by character.
    /// </summary>
    internal const string TimestampFormat = "yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'";
    /// <summary>
    /// MaxText, MaxMessage and MaxMultiline bound both the rune count and the UTF-8 byte count in
    /// the matching text readers. MaxReference bounds tokens and host:port strings.
    /// </summary>
    private const int MaxText = 128;
    private const int MaxMessage = 256;
    private const int MaxMultiline = 1_024;
    private const int MaxUuid = 128;
    private const int MaxHash = 256;
    private const int MaxReference = 64;
    /// <summary>
    /// Upper bound for attempt counters, small enough that a decoded value casts to int without
    /// loss.
    /// </summary>
    private const ulong MaxTunnelAttempt = 0xffff;

    private static readonly Regex HostPortPattern = new(@"\A(?:[0-9]{1,3}(?:\.[0-9]{1,3}){3}|\[[0-9A-Fa-f:.]+\]):[0-9]{1,5}\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// Relaxed escaping leaves most non-ASCII and HTML-sensitive characters unescaped in the
    /// output, and the output has no indentation.
    /// </summary>
    private static readonly JsonWriterOptions JsonWriterOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Indented = false,
    };

    /// <summary>
    /// Writes no byte order mark and throws on invalid input, so encoding a lone surrogate raises
    /// EncoderFallbackException instead of substituting a replacement.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    internal static byte[] WrapWithLengthPrefix(ReadOnlySpan<byte> body)
    {
        // The frame is a four-byte little-endian length followed by the body. A 5-byte body gives
        // 05 00 00 00 and then the body, 9 bytes in all.
        var output = new byte[4 + body.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(output, (uint)body.Length);
        body.CopyTo(output.AsSpan(4));
        return output;
    }

    internal static byte[] EncodeRequest(ControlRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        byte[] result;
        try
        {
            var buffer = new ArrayBufferWriter<byte>(256);
            // The writer is disposed, and so flushed, before WrittenSpan is copied. Reading the
            // buffer inside the using block could miss output the writer still holds.
            using (var writer = new Utf8JsonWriter(buffer, JsonWriterOptions))
            {
                writer.WriteStartObject();
                // The envelope carries exactly the four keys that RequestEnvelopeFields requires,
                // so the round trip below can pass its exact-key check.
                writer.WriteNumber("version", ControlProtocol.Version);
                writer.WriteString("request_id", request.RequestId);
                writer.WriteString("method", ControlWire.Name(request.Method));
                writer.WritePropertyName("params");
                WriteParams(writer, request.Method, request.Params);
                writer.WriteEndObject();
            }
            result = buffer.WrittenSpan.ToArray();
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or IndexOutOfRangeException)
        {
            throw ProtocolException();
        }

        // The round trip applies every rule of DecodeRequest to outgoing requests as well,
        // including the request size limit and the 32-character lowercase hex request id. Only
        // method and request id are compared afterwards, not the params.
        var roundTrip = DecodeRequest(result);
        if (!roundTrip.Ok || roundTrip.Request!.Method != request.Method || roundTrip.Request.RequestId != request.RequestId)
        {
            throw ProtocolException();
        }

        return result;
    }

    /// <summary>
    /// Every encoding failure is reported as this one ArgumentException message, whatever the
    /// cause.
    /// </summary>
    private static ArgumentException ProtocolException()
    {
        return new ArgumentException("The control request is outside the v2 contract.");
    }

    /// <summary>
    /// Rejects null and any string that is not valid UTF-16, such as one with a lone surrogate,
    /// because GetByteCount throws under the strict encoding. The text itself is returned
    /// unchanged.
    /// </summary>
    private static string StrictUtf8Text(string? text)
    {
        if (text is null)
        {
            throw ProtocolException();
        }

        try
        {
            _ = StrictUtf8.GetByteCount(text);
        }
        catch (EncoderFallbackException)
        {
            throw ProtocolException();
        }

        return text;
    }

    private static void WriteParams(Utf8JsonWriter writer, ControlMethod method, RequestParams parameters)
    {
        writer.WriteStartObject();
        switch (method)
        {
            // The when clause applies to the whole or-pattern, so each of these methods must carry
            // EmptyParams. Any other params type reaches the default case and throws.
            case ControlMethod.GetStatus or ControlMethod.ListRegions or ControlMethod.Logout or ControlMethod.ExportDiagnostics or ControlMethod.AccountInfo or ControlMethod.RegistrationConfig when parameters is EmptyParams:
                break;
            // The params type picks the login mode, and the mode string written here is what
            // DecodeParams switches on.
            case ControlMethod.Login when parameters is PasswordLoginParams password:
                writer.WriteString("mode", "password");
                writer.WriteString("username", StrictUtf8Text(password.Username));
                writer.WriteString("password", StrictUtf8Text(password.Password.Reveal()));
                break;
            case ControlMethod.Login when parameters is TokenLoginParams token:
                writer.WriteString("mode", "token");
                writer.WriteString("token", token.Token.Reveal());
                break;
            case ControlMethod.ListNodes when parameters is ListNodesParams nodes:
                writer.WriteString("region_id", nodes.RegionId);
                break;
            case ControlMethod.Connect when parameters is ConnectParams connect:
                writer.WriteString("instance_id", connect.InstanceId);
                writer.WriteNumber("expected_generation", connect.ExpectedGeneration);
                writer.WriteString("game_id", connect.GameId);
                writer.WriteString("game_region_id", connect.GameRegionId);
                writer.WriteString("node_id", connect.NodeId);
                break;
            case ControlMethod.Disconnect when parameters is DisconnectParams disconnect:
                writer.WriteString("instance_id", disconnect.InstanceId);
                writer.WriteNumber("expected_generation", disconnect.ExpectedGeneration);
                break;
            case ControlMethod.SubscribeStatus when parameters is SubscribeParams subscribe:
                writer.WriteBoolean("telemetry", subscribe.Telemetry);
                break;
            case ControlMethod.ReportEvent when parameters is ReportEventParams report:
                writer.WriteString("name", StrictUtf8Text(report.Name));
                writer.WriteStartObject("fields");
                // A null field map throws. Each value must be a string, a bool, a ulong or uint,
                // or a non-negative int or long; anything else, including null or a negative
                // number, throws.
                foreach (var (key, value) in report.Fields ?? throw ProtocolException())
                {
                    switch (value)
                    {
                        case string text:
                            writer.WriteString(StrictUtf8Text(key), StrictUtf8Text(text));
                            break;
                        case bool flag:
                            writer.WriteBoolean(StrictUtf8Text(key), flag);
                            break;
                        case ulong count:
                            writer.WriteNumber(StrictUtf8Text(key), count);
                            break;
                        case uint count:
                            writer.WriteNumber(StrictUtf8Text(key), count);
                            break;
                        case int count when count >= 0:
                            writer.WriteNumber(StrictUtf8Text(key), count);
                            break;
                        case long count when count >= 0:
                            writer.WriteNumber(StrictUtf8Text(key), count);
                            break;
                        default:
                            throw ProtocolException();
                    }
                }
                writer.WriteEndObject();
                break;
            case ControlMethod.SetTelemetry when parameters is SetTelemetryParams telemetry:
                writer.WriteBoolean("enabled", telemetry.Enabled);
                break;
            case ControlMethod.PayTicket when parameters is PayTicketParams ticket:
                writer.WriteString("locale", StrictUtf8Text(ticket.Locale));
                break;
            case ControlMethod.StartEmailVerification when parameters is StartEmailVerificationParams registration:
                writer.WriteString("purpose", StrictUtf8Text(registration.Purpose));
                writer.WriteString("email", StrictUtf8Text(registration.Email));
                writer.WriteString("username", StrictUtf8Text(registration.Username));
                writer.WriteString("password", StrictUtf8Text(registration.Password.Reveal()));
                writer.WriteString("captcha_token", StrictUtf8Text(registration.CaptchaToken.Reveal()));
                // An empty locale means no locale, and the key is omitted. This matches
                // DecodeParams, where locale is the one optional key.
                if (registration.Locale != "")
                {
                    writer.WriteString("locale", StrictUtf8Text(registration.Locale));
                }
                break;
            case ControlMethod.ConfirmEmailVerification when parameters is ConfirmEmailVerificationParams registration:
                writer.WriteString("challenge_id", registration.ChallengeId.Reveal());
                writer.WriteString("code", StrictUtf8Text(registration.Code.Reveal()));
                writer.WriteString("password", StrictUtf8Text(registration.Password.Reveal()));
                break;
            default:
                throw ProtocolException();
        }
        writer.WriteEndObject();
    }

    /// <summary>
    /// Decodes a request in two passes. A production failure is re-run schema-only, so the
    /// rejection layer tells a shape error (Shape) apart from a value-rule error (Semantic).
    /// Empty or oversized bodies and malformed JSON are reported first with their own layers.
    /// </summary>
    internal static DecodingResult DecodeRequest(ReadOnlySpan<byte> body)
    {
        // Requests use ControlProtocol.MaxRequestBytes rather than the frame limit used for
        // replies.
        if (body.Length == 0 || body.Length > ControlProtocol.MaxRequestBytes)
        {
            return new DecodingResult(null, ResponseCode.InvalidRequest, null, RejectionLayer.Size);
        }
        if (!JsonParser.TryParse(body, out var root))
        {
            return new DecodingResult(null, ResponseCode.InvalidRequest, null, RejectionLayer.Syntax);
        }

        // A production success is returned at once without the second pass.
        var production = DecodeRequest(root, new FieldReader(SchemaOnly: false));
        if (production.Ok)
        {
            return production;
        }
        // The schema-only pass only classifies the failure. Its decoded value is dropped, and the
        // production result supplies the response code and the echoed id.
        var schemaOnly = DecodeRequest(root, new FieldReader(SchemaOnly: true));
        // ToRejection converts the production failure and keeps its response code; the layer is
        // then overwritten.
        var rejected = production.ToRejection();
        rejected.Layer = schemaOnly.Ok ? RejectionLayer.Semantic : RejectionLayer.Shape;
        return rejected;
    }

    private static DecodingResult DecodeRequest(JsonValue root, FieldReader reader)
    {
        if (root.Kind != JsonKind.Object)
        {
            return ErrorResponse(ResponseCode.InvalidRequest, null);
        }

        var members = root.Members!;
        // The version is read before the exact-key check, so a request with the wrong version gets
        // UnsupportedVersion even if its other keys are wrong. In schema-only mode an out-of-range
        // number clamps to the long range and still mismatches.
        if (!members.TryGetValue("version", out var versionValue) || !reader.TryReadInt64(versionValue, out var version))
        {
            return ErrorResponse(ResponseCode.InvalidRequest, null);
        }
        if (version != ControlProtocol.Version)
        {
            return ErrorResponse(ResponseCode.UnsupportedVersion, null);
        }

        // Until request_id is known to be a 32-character lowercase hex string, errors carry no
        // echo; every error after this point echoes it.
        if (!FieldReader.TryReadObjectWithKeys(root, SchemaFields.RequestEnvelopeFields, out _) ||
            !FieldReader.TryReadHex32Id(members["request_id"], out var requestId))
        {
            return ErrorResponse(ResponseCode.InvalidRequest, null);
        }
        if (!FieldReader.TryReadString(members["method"], out var methodName))
        {
            return ErrorResponse(ResponseCode.InvalidRequest, requestId);
        }

        // The index in ControlWire.Methods is cast to ControlMethod, so that list must follow the
        // enum's order. An unknown name gives UnsupportedMethod.
        var methodIndex = ControlWire.IndexOf(ControlWire.Methods, methodName);
        if (methodIndex < 0)
        {
            return ErrorResponse(ResponseCode.UnsupportedMethod, requestId);
        }
        var method = (ControlMethod)methodIndex;

        // params must be an object before DecodeParams runs, because that method reads
        // value.Members without checking the kind.
        if (members["params"].Kind != JsonKind.Object)
        {
            return ErrorResponse(ResponseCode.InvalidRequest, requestId);
        }
        var parameters = DecodeParams(method, members["params"], reader);
        // A null from DecodeParams means some rule failed; it becomes InvalidRequest with the
        // request id echoed.
        return parameters is null
            ? ErrorResponse(ResponseCode.InvalidRequest, requestId)
            : new DecodingResult(new ControlRequest(requestId, method, parameters), ResponseCode.InvalidRequest, null, RejectionLayer.Size);
    }

    private static RequestParams? DecodeParams(ControlMethod method, JsonValue value, FieldReader reader)
    {
        var members = value.Members!;
        switch (method)
        {
            case ControlMethod.GetStatus or ControlMethod.ListRegions or ControlMethod.Logout or ControlMethod.ExportDiagnostics or ControlMethod.AccountInfo or ControlMethod.RegistrationConfig:
                // These methods take no parameters, so params must be the empty object.
                return members.Count == 0 ? EmptyParams.Instance : null;
            case ControlMethod.Login:
                // mode is read before the key check so it can choose between the password and
                // token key lists; any other mode yields null.
                if (!members.TryGetValue("mode", out var modeValue) || !FieldReader.TryReadString(modeValue, out var mode))
                {
                    return null;
                }
                if (mode == "password")
                {
                    // The username allows up to 256 runes of safe text. The password allows up to
                    // 1024 runes and bytes and rejects only NUL, so newlines and other control
                    // characters pass.
                    if (!FieldReader.TryReadObjectWithKeys(value, SchemaFields.PasswordLoginFields, out var passwordMembers) ||
                        !reader.TryReadText256(passwordMembers["username"], out var loginUsername) ||
                        !reader.TryReadText1024(passwordMembers["password"], out var loginPassword))
                    {
                        return null;
                    }
                    return new PasswordLoginParams(loginUsername, new SecretString(loginPassword));
                }
                if (mode == "token")
                {
                    if (!FieldReader.TryReadObjectWithKeys(value, SchemaFields.TokenLoginFields, out var token) ||
                        !FieldReader.TryReadAccountToken(token["token"], out var opaqueToken) ||
                        !AccountToken.TryCreate(opaqueToken, out var accountToken))
                    {
                        return null;
                    }
                    return new TokenLoginParams(accountToken);
                }
                return null;
            case ControlMethod.ListNodes:
                if (!FieldReader.TryReadObjectWithKeys(value, SchemaFields.ListNodesFields, out var nodes) ||
                    !FieldReader.TryReadName(nodes["region_id"], out var region))
                {
                    return null;
                }
                return new ListNodesParams(region);
            case ControlMethod.Connect:
                // Names must be identifier tokens, and the expected generation is bounded by the
                // safe-integer limit; Disconnect below applies the same id and generation rules.
                if (!FieldReader.TryReadObjectWithKeys(value, SchemaFields.ConnectFields, out var connect) ||
                    !FieldReader.TryReadHex32Id(connect["instance_id"], out var instanceId) ||
                    !reader.TryReadUInt64Bounded(connect["expected_generation"], ControlProtocol.MaxSafeInteger, out var generation) ||
                    !FieldReader.TryReadName(connect["game_id"], out var gameId) ||
                    !FieldReader.TryReadName(connect["game_region_id"], out var gameRegion) ||
                    !FieldReader.TryReadName(connect["node_id"], out var node))
                {
                    return null;
                }
                return new ConnectParams(instanceId, generation, gameId, gameRegion, node);
            case ControlMethod.Disconnect:
                if (!FieldReader.TryReadObjectWithKeys(value, SchemaFields.DisconnectFields, out var disconnect) ||
                    !FieldReader.TryReadHex32Id(disconnect["instance_id"], out var disconnectInstance) ||
                    !reader.TryReadUInt64Bounded(disconnect["expected_generation"], ControlProtocol.MaxSafeInteger, out var disconnectGeneration))
                {
                    return null;
                }
                return new DisconnectParams(disconnectInstance, disconnectGeneration);
            case ControlMethod.SubscribeStatus:
                if (!FieldReader.TryReadObjectWithKeys(value, SchemaFields.SubscribeFields, out var subscribe) ||
                    !FieldReader.TryReadBool(subscribe["telemetry"], out var telemetry))
                {
                    return null;
                }
                return new SubscribeParams(telemetry);
            case ControlMethod.ReportEvent:
                if (!FieldReader.TryReadObjectWithKeys(value, SchemaFields.ReportEventFields, out var report) ||
                    !FieldReader.TryReadString(report["name"], out var eventName) ||
                    !reader.TryReadEventFields(eventName, report["fields"], out var fields))
                {
                    return null;
                }
                return new ReportEventParams(eventName, fields);
            case ControlMethod.SetTelemetry:
                if (!FieldReader.TryReadObjectWithKeys(value, SchemaFields.SetTelemetryFields, out var setTelemetry) ||
                    !FieldReader.TryReadBool(setTelemetry["enabled"], out var enabled))
                {
                    return null;
                }
                return new SetTelemetryParams(enabled);
            case ControlMethod.StartEmailVerification:
                // The kind check protects the Members access below, because locale is looked up
                // before the exact-key check.
                if (value.Kind != JsonKind.Object)
                {
                    return null;
                }
                string locale = "";
                var registrationKeys = SchemaFields.StartEmailFields;
                if (value.Members!.TryGetValue("locale", out var localeValue))
                {
                    if (!FieldReader.TryReadString(localeValue, out locale) || !AccountRules.IsLocale(locale))
                    {
                        return null;
                    }
                    // A new array is built with locale added, leaving the shared StartEmailFields
                    // list unchanged. The exact-key check then expects six keys.
                    registrationKeys = [.. registrationKeys, "locale"];
                }
                // The five fields must be strings. RegistrationRules.Register then receives them
                // together with the pass's SchemaOnly flag.
                if (!FieldReader.TryReadObjectWithKeys(value, registrationKeys, out var start) ||
                    !FieldReader.TryReadString(start["purpose"], out var purpose) ||
                    !FieldReader.TryReadString(start["email"], out var email) ||
                    !FieldReader.TryReadString(start["username"], out var username) ||
                    !FieldReader.TryReadString(start["password"], out var password) ||
                    !FieldReader.TryReadString(start["captcha_token"], out var captcha) ||
                    !RegistrationRules.Register(purpose, email, username, password, captcha, reader.SchemaOnly))
                {
                    return null;
                }
                return new StartEmailVerificationParams(purpose, email, username, new SecretString(password), new SecretString(captcha), locale);
            case ControlMethod.ConfirmEmailVerification:
                // The challenge id must pass the registration rule and AccountToken.TryCreate, and
                // the code must pass RegistrationRules.IsCode. The password goes to
                // RegistrationRules.Password together with the SchemaOnly flag.
                if (!FieldReader.TryReadObjectWithKeys(value, SchemaFields.ConfirmEmailFields, out var confirm) ||
                    !FieldReader.TryReadString(confirm["challenge_id"], out var challengeText) ||
                    !RegistrationRules.IsChallenge(challengeText) ||
                    !AccountToken.TryCreate(challengeText, out var challenge) ||
                    !FieldReader.TryReadString(confirm["code"], out var code) || !RegistrationRules.IsCode(code) ||
                    !FieldReader.TryReadString(confirm["password"], out var registrationPassword) ||
                    !RegistrationRules.Password(registrationPassword, reader.SchemaOnly))
                {
                    return null;
                }
                return new ConfirmEmailVerificationParams(challenge, new SecretString(code), new SecretString(registrationPassword));
            case ControlMethod.PayTicket:
                if (!FieldReader.TryReadObjectWithKeys(value, SchemaFields.PayTicketFields, out var ticket) ||
                    !FieldReader.TryReadString(ticket["locale"], out var ticketLocale) ||
                    !AccountRules.IsLocale(ticketLocale))
                {
                    return null;
                }
                return new PayTicketParams(ticketLocale);
            default:
                return null;
        }
    }

    /// <summary>
    /// Request ids and instance ids are checked through this method.
    /// </summary>
    internal static bool IsLowerHex32(string value)
    {
        return IsLowerHex(value, 32);
    }

    /// <summary>
    /// Requires an exact length and only 0-9 and a-f. For length 8, "ABCD1234" fails while
    /// "abcd1234" passes.
    /// </summary>
    internal static bool IsLowerHex(string value, int length)
    {
        if (value.Length != length)
        {
            return false;
        }
        foreach (var character in value)
        {
            if (!((character is >= '0' and <= '9') || character is >= 'a' and <= 'f'))
            {
                return false;
            }
        }
        return true;
    }

    internal static bool IsPrintableAsciiToken(string value)
    {
        // Allows 1 to 64 characters from '!' to '~', minus double quote and backslash; spaces and
        // non-ASCII characters fail.
        if (value.Length is 0 or > MaxReference)
        {
            return false;
        }
        foreach (var character in value)
        {
            if (character is < '!' or > '~' or '"' or '\\')
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Allows 1 to 64 ASCII letters, digits, dots, underscores or hyphens.
    /// </summary>
    internal static bool IsIdentifierToken(string value)
    {
        if (value.Length is 0 or > MaxReference)
        {
            return false;
        }
        foreach (var character in value)
        {
            if (character is not ((>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9') or '.' or '_' or '-'))
            {
                return false;
            }
        }
        return true;
    }

    private static bool IsCanonicalTimestamp(string value)
    {
        // Checks the layout only: each d stands for any ASCII digit, and every other character
        // must match exactly, 24 characters in all.
        const string pattern = "dddd-dd-ddTdd:dd:dd.dddZ";
        if (value.Length != pattern.Length)
        {
            return false;
        }
        for (var index = 0; index < pattern.Length; ++index)
        {
            var expected = pattern[index];
            if (expected == 'd' ? !char.IsAsciiDigit(value[index]) : value[index] != expected)
            {
                return false;
            }
        }
        return true;
    }

    private static bool TryParseTimestamp(string value, out DateTime parsed)
    {
        // Parses as UTC with the exact format, then requires formatting back to the same text. A
        // value such as month 13 passes the layout check but fails here.
        return DateTime.TryParseExact(value, TimestampFormat, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed) &&
               parsed.ToString(TimestampFormat, CultureInfo.InvariantCulture) == value;
    }

    private static int RuneCount(string text)
    {
        var count = 0;
        // EnumerateRunes yields one rune per Unicode scalar and U+FFFD for each ill-formed
        // surrogate, so a character outside the BMP counts once.
        foreach (var _ in text.EnumerateRunes())
        {
            ++count;
        }
        return count;
    }

    internal static bool IsSafeText(string value, int byteLimit)
    {
        // The limit is in UTF-8 bytes, on top of the rune limit that callers check. For example,
        // 65 copies of a two-byte letter are 65 runes but 130 bytes, so they fail the limit of
        // 128.
        if (value.Length == 0 || Encoding.UTF8.GetByteCount(value) > byteLimit)
        {
            return false;
        }
        foreach (var rune in value.EnumerateRunes())
        {
            // U+FFFD is rejected both when written literally and when EnumerateRunes substitutes
            // it for a lone surrogate.
            if (rune.Value == 0xfffd)
            {
                return false;
            }
            var category = Rune.GetUnicodeCategory(rune);
            if (category is UnicodeCategory.Control or UnicodeCategory.Format)
            {
                return false;
            }
        }
        return true;
    }

    internal static DecodingResult ErrorResponse(ResponseCode code, string? echo)
    {
        // Shape is only the default here; the public DecodeRequest overwrites the layer of every
        // failure it returns.
        return new DecodingResult(null, code, echo, RejectionLayer.Shape);
    }

    /// <summary>
    /// Each list is the exact key set of one protocol object; TryReadObjectWithKeys requires an
    /// object to have exactly these keys, in any order.
    /// </summary>
    internal static class SchemaFields
    {
        internal static readonly string[] RequestEnvelopeFields = ["version", "request_id", "method", "params"];
        internal static readonly string[] PasswordLoginFields = ["mode", "username", "password"];
        internal static readonly string[] TokenLoginFields = ["mode", "token"];
        internal static readonly string[] ListNodesFields = ["region_id"];
        internal static readonly string[] ConnectFields = ["instance_id", "expected_generation", "game_id", "game_region_id", "node_id"];
        internal static readonly string[] DisconnectFields = ["instance_id", "expected_generation"];
        internal static readonly string[] SubscribeFields = ["telemetry"];
        internal static readonly string[] ReportEventFields = ["name", "fields"];
        internal static readonly string[] SetTelemetryFields = ["enabled"];
        internal static readonly string[] PayTicketFields = ["locale"];
        internal static readonly string[] OkResponseFields = ["version", "request_id", "ok", "result"];
        internal static readonly string[] ErrorResponseFields = ["version", "request_id", "ok", "error"];
        internal static readonly string[] TargetFields = ["game_id", "game_region_id", "node_id"];
        internal static readonly string[] ConditionsFields = ["authorized", "policy_installed", "handshake", "health"];
        internal static readonly string[] TelemetryFields = ["access_rtt_us", "rx_bytes", "tx_bytes", "sampled_at"];
        internal static readonly string[] SnapshotFields = ["instance_id", "generation", "sequence", "state", "since", "owner", "logged_in", "attempt", "target", "last_error", "conditions", "internet", "telemetry"];
        /// <summary>
        /// The snapshot list plus its one optional key; ReadStatusSnapshot picks this list when
        /// telemetry_enabled is present.
        /// </summary>
        internal static readonly string[] SnapshotWithTelemetryFields = [.. SnapshotFields, "telemetry_enabled"];
        internal static readonly string[] RegionFields = ["id", "name"];
        internal static readonly string[] NodeFields = ["id", "region_id", "name", "available"];
        internal static readonly string[] HistoryEntryFields = ["at", "generation", "attempt", "state", "error"];
        internal static readonly string[] CounterFields = ["recoveries", "stale_completions", "dropped_events", "telemetry_suppressed", "forward", "probe"];
        internal static readonly string[] ForwardCounterFields = ["events_socket", "events_flow", "events_undecodable", "events_foreign", "events_ignored", "event_errors", "processes_selected", "processes_exited", "processes_refused", "select_errors", "snapshot_errors", "preexisting_endpoints", "ports_added", "ports_removed", "ports_refused", "flows_added", "flows_evicted", "flows_forgotten", "flows_escaped", "flows_escape_suspected", "flows_inbound_direct", "flows_inbound_tunnel", "filter_opens", "filter_errors", "event_reopens", "event_reopen_errors", "handle_shutdown_errors", "diverted", "to_tunnel", "to_tunnel_bytes", "dropped_detached", "dropped_tunnel_full", "dropped_tunnel_closed", "dropped_ipv6", "dropped_escaped", "dropped_forgotten", "dropped_fragment", "dropped_no_route", "dropped_nat_conflict", "dropped_malformed", "dropped_too_big", "dropped_tunnel_changed", "reinjected_unattributed", "reinjected_lan", "reinject_errors", "recv_errors", "icmp_frag_needed_sent", "icmp_errors", "fragments_made", "segments_made", "mss_clamped_out", "from_tunnel", "injected", "injected_bytes", "in_dropped_no_flow", "in_dropped_not_ours", "in_dropped_ipv6", "in_dropped_icmp", "in_dropped_fragment", "in_dropped_malformed", "in_dropped_escaped", "in_dropped_closed_port", "inject_errors", "mss_clamped_in", "gap_sniffed", "escaped_before_divert", "gap_unattributed", "gap_pending_full", "syn_seen", "syn_adopted", "syn_reinjected", "syn_lookup_failed", "attaches", "detaches", "tunnel_ended"];
        internal static readonly string[] ProbeCounterFields = ["probes_sent", "probe_resends", "probe_send_errors", "probes_answered", "probe_timeouts", "probe_failures", "probe_replies_unmatched"];
        internal static readonly string[] DriverFields = ["windivert_dll_sha256", "windivert_sys_sha256"];
        internal static readonly string[] DiagnosticsFields = ["generated_at", "instance_id", "status", "endpoint", "history", "counters", "drivers", "truncated"];
        internal static readonly string[] OptionalDiagnosticsFields = ["session", "service_version"];
        internal static readonly string[] SessionEvidenceFields = ["profile", "session_ref", "exit_node", "policy_ref", "catalog_version", "expires_at", "renew_after", "renewals", "recoveries"];
        internal static readonly string[] StatusResultFields = ["status"];
        internal static readonly string[] LoginResultFields = ["token", "expires_at"];
        internal static readonly string[] CommandResultFields = ["generation", "status"];
        internal static readonly string[] RegionsResultFields = ["regions", "truncated"];
        internal static readonly string[] NodesResultFields = ["region_id", "nodes", "truncated"];
        internal static readonly string[] DiagnosticsResultFields = ["diagnostics"];
        internal static readonly string[] ReportEventResultFields = ["accepted"];
        internal static readonly string[] AccountInfoFields = ["uid_last4", "plan", "status", "expires_at_ms", "devices", "device_limit"];
        internal static readonly string[] OptionalAccountInfoFields = ["session_token", "session_expires_at"];
        internal static readonly string[] StartEmailFields = ["purpose", "email", "username", "password", "captcha_token"];
        internal static readonly string[] ConfirmEmailFields = ["challenge_id", "code", "password"];
        internal static readonly string[] RegistrationConfigFields = ["provider", "site_key", "origin"];
        internal static readonly string[] StartEmailResultFields = ["challenge_id", "expires_at_ms", "resend_after_ms"];
        internal static readonly string[] ConfirmEmailResultFields = ["verified"];
        internal static readonly string[] PayTicketResultFields = ["url", "expires_at_ms"];
        internal static readonly string[] StatusEventFields = ["version", "event", "resync", "status"];
        internal static readonly string[] HeartbeatEventFields = ["version", "event", "generation", "sequence"];

        /// <summary>
        /// Maps schema definition names to their required key lists. Several definitions share one
        /// list, such as every request envelope and every ok response.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string[]> bySchemaDefinition = new Dictionary<string, string[]>
        {
            ["params_ListNodes"] = ListNodesFields,
            ["params_Connect"] = ConnectFields,
            ["params_Disconnect"] = DisconnectFields,
            ["params_SubscribeStatus"] = SubscribeFields,
            ["target"] = TargetFields,
            ["conditions"] = ConditionsFields,
            ["telemetry"] = TelemetryFields,
            ["snapshot"] = SnapshotFields,
            ["region"] = RegionFields,
            ["node"] = NodeFields,
            ["history_entry"] = HistoryEntryFields,
            ["counters"] = CounterFields,
            ["forward_counters"] = ForwardCounterFields,
            ["probe_counters"] = ProbeCounterFields,
            ["drivers"] = DriverFields,
            ["session_evidence"] = SessionEvidenceFields,
            ["diagnostics"] = DiagnosticsFields,
            ["result_status"] = StatusResultFields,
            ["result_login"] = LoginResultFields,
            ["result_command"] = CommandResultFields,
            ["result_regions"] = RegionsResultFields,
            ["result_nodes"] = NodesResultFields,
            ["result_diagnostics"] = DiagnosticsResultFields,
            ["error_response"] = ErrorResponseFields,
            ["ok_status"] = OkResponseFields,
            ["ok_login"] = OkResponseFields,
            ["ok_command"] = OkResponseFields,
            ["ok_regions"] = OkResponseFields,
            ["ok_nodes"] = OkResponseFields,
            ["ok_diagnostics"] = OkResponseFields,
            ["event_status"] = StatusEventFields,
            ["event_heartbeat"] = HeartbeatEventFields,
            ["request_GetStatus"] = RequestEnvelopeFields,
            ["request_Login"] = RequestEnvelopeFields,
            ["request_ListRegions"] = RequestEnvelopeFields,
            ["request_ListNodes"] = RequestEnvelopeFields,
            ["request_Connect"] = RequestEnvelopeFields,
            ["request_Disconnect"] = RequestEnvelopeFields,
            ["request_SubscribeStatus"] = RequestEnvelopeFields,
            ["request_Logout"] = RequestEnvelopeFields,
            ["request_ExportDiagnostics"] = RequestEnvelopeFields,
            ["params_SetTelemetry"] = SetTelemetryFields,
            ["result_report_event"] = ReportEventResultFields,
            ["ok_report_event"] = OkResponseFields,
            ["request_ReportEvent"] = RequestEnvelopeFields,
            ["request_SetTelemetry"] = RequestEnvelopeFields,
            ["params_PayTicket"] = PayTicketFields,
            ["result_account_info"] = AccountInfoFields,
            ["result_pay_ticket"] = PayTicketResultFields,
            ["ok_account_info"] = OkResponseFields,
            ["ok_pay_ticket"] = OkResponseFields,
            ["request_AccountInfo"] = RequestEnvelopeFields,
            ["request_PayTicket"] = RequestEnvelopeFields,
            ["params_StartEmailVerification"] = StartEmailFields,
            ["params_ConfirmEmailVerification"] = ConfirmEmailFields,
            ["result_registration_config"] = RegistrationConfigFields,
            ["result_start_email"] = StartEmailResultFields,
            ["result_confirm_email"] = ConfirmEmailResultFields,
            ["request_RegistrationConfig"] = RequestEnvelopeFields,
            ["request_StartEmailVerification"] = RequestEnvelopeFields,
            ["request_ConfirmEmailVerification"] = RequestEnvelopeFields,
            ["ok_registration_config"] = OkResponseFields,
            ["ok_start_email"] = OkResponseFields,
            ["ok_confirm_email"] = OkResponseFields,
        };

        /// <summary>
        /// Optional keys per definition, matching the keys that the decoders accept only when
        /// present.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string[]> optionalBySchemaDefinition = new Dictionary<string, string[]>
        {
            ["snapshot"] = ["telemetry_enabled"],
            ["result_account_info"] = OptionalAccountInfoFields,
            ["params_StartEmailVerification"] = ["locale"],
            ["diagnostics"] = OptionalDiagnosticsFields,
        };

        internal static IReadOnlyDictionary<string, string[]> BySchemaDefinition => bySchemaDefinition;

        internal static IReadOnlyDictionary<string, string[]> OptionalBySchemaDefinition => optionalBySchemaDefinition;
    }

    /// <summary>
    /// A value type carrying the SchemaOnly flag. Static members apply the same rule in every pass,
    /// while instance members relax number, timestamp and text checks when SchemaOnly is set.
    /// </summary>
    private readonly struct FieldReader
    {
        public FieldReader(bool SchemaOnly)
        {
            this.SchemaOnly = SchemaOnly;
        }

        internal bool SchemaOnly { get; }

        internal static bool TryReadObjectWithKeys(JsonValue value, string[] names, out Dictionary<string, JsonValue> members)
        {
            members = value.Members!;
            // Comparing the count first and then checking each name makes the keys match exactly,
            // in any order. For names [a, b], {a, b} passes, while {a, c} and {a, b, c} fail.
            if (value.Kind != JsonKind.Object || members.Count != names.Length)
            {
                return false;
            }
            foreach (var name in names)
            {
                if (!members.ContainsKey(name))
                {
                    return false;
                }
            }
            return true;
        }

        internal static bool TryReadString(JsonValue value, out string decoded)
        {
            // A non-string still gets a non-null output, the node's Text or an empty string, but
            // the result is false.
            decoded = value.Text ?? "";
            return value.Kind == JsonKind.String;
        }

        internal static bool TryReadBool(JsonValue value, out bool decoded)
        {
            // Any kind other than true or false fails the check.
            decoded = value.Kind == JsonKind.True;
            return value.Kind is JsonKind.True or JsonKind.False;
        }

        internal bool TryReadUInt64Bounded(JsonValue value, ulong maximum, out ulong decoded)
        {
            // Production uses NumberParser's bounded ulong parse. Schema-only parses the text as a
            // big integer and accepts it when it lies between 0 and maximum.
            decoded = 0;
            if (value.Kind != JsonKind.Number)
            {
                return false;
            }
            if (!SchemaOnly)
            {
                return NumberParser.TryParseUInt64Bounded(value.Text!, maximum, out decoded);
            }
            if (!NumberParser.TryParseBigInteger(value.Text!, out var number) ||
                number.Sign < 0 ||
                number > maximum)
            {
                return false;
            }
            decoded = (ulong)number;
            return true;
        }

        internal bool TryReadInt64(JsonValue value, out long decoded)
        {
            decoded = 0;
            if (value.Kind != JsonKind.Number)
            {
                return false;
            }
            if (!SchemaOnly)
            {
                return NumberParser.TryParseInt64(value.Text!, out decoded);
            }
            if (!NumberParser.TryParseBigInteger(value.Text!, out var number))
            {
                return false;
            }
            // Schema-only clamps instead of failing, so a number above long.MaxValue reads as
            // long.MaxValue and callers' value checks decide.
            decoded = number > long.MaxValue ? long.MaxValue : number < long.MinValue ? long.MinValue : (long)number;
            return true;
        }

        internal static bool TryReadHex32Id(JsonValue value, out string decoded)
        {
            return TryReadString(value, out decoded) && IsLowerHex32(decoded);
        }

        /// <summary>
        /// Driver hashes use this check: exactly 64 lowercase hex characters.
        /// </summary>
        internal static bool TryReadToken64(JsonValue value, out string decoded)
        {
            return TryReadString(value, out decoded) && IsLowerHex(decoded, 64);
        }

        internal static bool TryReadName(JsonValue value, out string decoded)
        {
            return TryReadString(value, out decoded) && IsIdentifierToken(decoded);
        }

        internal static bool TryReadAccountToken(JsonValue value, out string decoded)
        {
            return TryReadString(value, out decoded) && AccountToken.IsShape(decoded);
        }

        internal static bool TryReadHostPort(JsonValue value, out string decoded)
        {
            // The 64-character cap applies before the pattern, so a longer bracketed literal fails
            // even if its shape matches.
            return TryReadString(value, out decoded) && decoded.Length <= MaxReference && HostPortPattern.IsMatch(decoded);
        }

        internal static bool TryReadEnumIndex(JsonValue value, IReadOnlyList<string> allowed, out int decoded)
        {
            // A non-string or an unlisted string gives -1; matching is done by
            // ControlWire.IndexOf.
            decoded = TryReadString(value, out var candidate) ? ControlWire.IndexOf(allowed, candidate) : -1;
            return decoded >= 0;
        }

        internal bool TryReadTimestamp(JsonValue value, out DateTime decoded)
        {
            decoded = default;
            if (!TryReadString(value, out var text) || !IsCanonicalTimestamp(text))
            {
                return false;
            }
            // Schema-only accepts any text with the right layout even when it is not a real time,
            // so such a value is reported as Semantic.
            return TryParseTimestamp(text, out decoded) || SchemaOnly;
        }

        internal bool TryReadText128(JsonValue value, out string decoded)
        {
            if (TryReadString(value, out decoded))
            {
                var runes = RuneCount(decoded);
                // The rune count is checked in both passes; the safe-text rule and its byte limit
                // apply only in production.
                if (runes is >= 1 and <= MaxText)
                {
                    return SchemaOnly || IsSafeText(decoded, MaxText);
                }
            }
            return false;
        }

        /// <summary>
        /// Same scheme as TryReadText128, with 256 runes and 256 bytes.
        /// </summary>
        internal bool TryReadText256(JsonValue value, out string decoded)
        {
            if (TryReadString(value, out decoded))
            {
                var runes = RuneCount(decoded);
                if (runes is >= 1 and <= MaxMessage)
                {
                    return SchemaOnly || IsSafeText(decoded, MaxMessage);
                }
            }
            return false;
        }

        internal bool TryReadText1024(JsonValue value, out string decoded)
        {
            if (TryReadString(value, out decoded))
            {
                var runes = RuneCount(decoded);
                if (runes is >= 1 and <= MaxMultiline)
                {
                    // Multiline text has only the byte limit and the NUL ban, so control
                    // characters such as newlines are allowed.
                    return SchemaOnly || (Encoding.UTF8.GetByteCount(decoded) <= MaxMultiline && !decoded.Contains('\0'));
                }
            }
            return false;
        }

        internal bool TryReadEventFields(string name, JsonValue value, out IReadOnlyDictionary<string, object?> decoded)
        {
            var result = new Dictionary<string, object?>(StringComparer.Ordinal);
            decoded = result;
            // An unknown event name fails; the allowed key list comes from ClientEvents.Fields for
            // that name.
            if (value.Kind != JsonKind.Object || !ClientEvents.Fields.TryGetValue(name, out var allowed))
            {
                return false;
            }
            // Each member is checked on its own: keys outside the allowed list fail, missing
            // allowed keys do not, and an empty object passes. Flag fields must be booleans, OS
            // build fields numbers up to ClientEvents.MaxOsBuild, and the rest strings that pass
            // ClientEvents.IsValidFieldValue.
            foreach (var (key, member) in value.Members!)
            {
                if (Array.IndexOf(allowed, key) < 0)
                {
                    return false;
                }
                if (ClientEvents.IsFlagField(key))
                {
                    if (!TryReadBool(member, out var flag))
                    {
                        return false;
                    }
                    result[key] = flag;
                }
                else if (ClientEvents.IsOsBuildField(key))
                {
                    if (!TryReadUInt64Bounded(member, ClientEvents.MaxOsBuild, out var number))
                    {
                        return false;
                    }
                    result[key] = number;
                }
                else
                {
                    if (!TryReadString(member, out var text) || !ClientEvents.IsValidFieldValue(key, text))
                    {
                        return false;
                    }
                    result[key] = text;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// A control-flow signal raised by ResponseReader and caught only by DecodeWithFallback, which
    /// turns it into an InvalidResponseException.
    /// </summary>
    private sealed class ParseFailure : Exception;
}
