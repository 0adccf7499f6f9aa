/*
 * Implements the field readers used while decoding replies and events, turning each JSON node into
 * a typed value or throwing ParseFailure. ResponseReader holds one FieldReader whose SchemaOnly
 * flag DecodeWithFallback sets per pass. Calls that go through that instance honour the flag,
 * while calls to static FieldReader members apply the same rule in both passes. Composite readers
 * first confirm an object's exact key set, then read each member with the scalar readers, then
 * apply cross-field rules. A rule that throws in both passes is reported as Shape; one skipped in
 * schema-only mode is reported as Semantic.
 */
using LordaRo.Control;

namespace ControlProtocol2;

internal static partial class ControlCodec
{
    /// <summary>
    /// Throwing wrapper around FieldReader for response decoding. Every check raises ParseFailure,
    /// which DecodeWithFallback turns into a layered InvalidResponseException.
    /// </summary>
    private sealed class ResponseReader
    {
        /// <summary>
        /// Its SchemaOnly flag decides how numbers, timestamps and free text are checked for the
        /// whole pass.
        /// </summary>
        private FieldReader reader;

        public ResponseReader(FieldReader reader)
        {
            this.reader = reader;
        }

        internal Exception NewFailure()
        {
            return new ParseFailure();
        }

        /// <summary>
        /// Returns value unchanged when valid holds. Every scalar reader below funnels its Try
        /// result through here, so any failed check becomes a ParseFailure.
        /// </summary>
        private T Check<T>(bool valid, T value)
        {
            if (!valid)
            {
                throw NewFailure();
            }
            return value;
        }

        internal Dictionary<string, JsonValue> ReadObject(JsonValue value)
        {
            if (value.Kind != JsonKind.Object)
            {
                throw NewFailure();
            }
            return value.Members!;
        }

        /// <summary>
        /// Used only for keys read before an exact-key check, such as version, ok and event.
        /// </summary>
        internal JsonValue GetRequiredMember(Dictionary<string, JsonValue> values, string name)
        {
            if (!values.TryGetValue(name, out var result))
            {
                throw NewFailure();
            }
            return result;
        }

        internal Dictionary<string, JsonValue> ReadObjectWithFields(JsonValue value, string[] names)
        {
            return Check(FieldReader.TryReadObjectWithKeys(value, names, out var result), result);
        }

        internal string ReadString(JsonValue value)
        {
            return Check(FieldReader.TryReadString(value, out var decoded), decoded);
        }

        internal bool ReadBool(JsonValue value)
        {
            return Check(FieldReader.TryReadBool(value, out var decoded), decoded);
        }

        internal ulong ReadUInt64(JsonValue value)
        {
            // Bounded by ControlProtocol.MaxSafeInteger in both passes. In schema-only mode the
            // parse goes through a big integer, so only the range decides.
            return Check(reader.TryReadUInt64Bounded(value, ControlProtocol.MaxSafeInteger, out var decoded), decoded);
        }

        internal string ReadHexId(JsonValue value)
        {
            return Check(FieldReader.TryReadHex32Id(value, out var decoded), decoded);
        }

        internal string ReadName(JsonValue value)
        {
            return Check(FieldReader.TryReadName(value, out var decoded), decoded);
        }

        internal string ReadText128(JsonValue value)
        {
            return Check(reader.TryReadText128(value, out var decoded), decoded);
        }

        internal DateTime ReadTimestamp(JsonValue value)
        {
            return Check(reader.TryReadTimestamp(value, out var decoded), decoded);
        }

        internal int ReadEnumIndex(JsonValue value, IReadOnlyList<string> allowed)
        {
            return Check(FieldReader.TryReadEnumIndex(value, allowed, out var decoded), decoded);
        }

        internal void CheckVersion2(Dictionary<string, JsonValue> values)
        {
            // In schema-only mode TryReadInt64 clamps out-of-range numbers instead of failing. The
            // comparison with ControlProtocol.Version still rejects them, so a wrong version
            // throws in both passes.
            if (!reader.TryReadInt64(GetRequiredMember(values, "version"), out var version) || version != ControlProtocol.Version)
            {
                throw NewFailure();
            }
        }

        /// <summary>
        /// A JSON null decodes to a null reference.
        /// </summary>
        private static T? ReadOptional<T>(JsonValue value, Func<JsonValue, T> read) where T : class
        {
            return value.Kind != JsonKind.Null ? read(value) : null;
        }

        internal StatusSnapshot ReadStatusSnapshot(JsonValue value)
        {
            // The presence of telemetry_enabled picks between two exact key lists, so a snapshot
            // has either 13 or 14 keys and nothing else. A non-object falls to the first list and
            // fails there.
            var telemetryKeysPresent = value.Kind == JsonKind.Object && value.Members!.ContainsKey("telemetry_enabled");
            var values = ReadObjectWithFields(value, telemetryKeysPresent ? SchemaFields.SnapshotWithTelemetryFields : SchemaFields.SnapshotFields);
            var instanceId = ReadHexId(values["instance_id"]);
            var generation = ReadUInt64(values["generation"]);
            var sequence = ReadUInt64(values["sequence"]);
            // Enums are decoded as the string's index in a ControlWire list and cast below, so
            // each list must follow its enum's declaration order.
            var state = ReadEnumIndex(values["state"], ControlWire.States);
            var since = ReadTimestamp(values["since"]);
            var owner = ReadEnumIndex(values["owner"], ControlWire.Owners);
            var logged = ReadBool(values["logged_in"]);
            // Attempt is capped at MaxTunnelAttempt, 65535, which keeps the cast to int lossless.
            var attempt = (int)Check(reader.TryReadUInt64Bounded(values["attempt"], MaxTunnelAttempt, out var attemptValue), attemptValue);
            var target = ReadOptional(values["target"], ReadTarget);
            // last_error may be null, but a present value must name an entry of
            // ControlWire.StatusCodes.
            var lastError = values["last_error"].Kind == JsonKind.Null ? (StatusCode?)null : (StatusCode)ReadEnumIndex(values["last_error"], ControlWire.StatusCodes);
            var conditions = ReadOptional(values["conditions"], ReadConditions);
            var internet = ReadEnumIndex(values["internet"], ControlWire.Reachabilities);
            var telemetry = ReadOptional(values["telemetry"], ReadTelemetry);
            // An absent key gives null, which is kept distinct from an explicit false.
            bool? telemetryEnabled = telemetryKeysPresent ? ReadBool(values["telemetry_enabled"]) : null;

            var snapshot = new StatusSnapshot(
                instanceId, generation, sequence, (ControlState)state, since, (LineageOwner)owner, logged, attempt,
                target, lastError, conditions, (Reachability)internet, telemetry, telemetryEnabled);
            // These cross-field rules run in both passes, so a snapshot that breaks them is
            // reported as Shape. A Connected snapshot may omit conditions, but if it carries them
            // their All property must be true.
            if (snapshot.State == ControlState.Connected && snapshot.Conditions is not null && !snapshot.Conditions.All)
            {
                throw NewFailure();
            }
            // When the owner is Other, every per-tunnel field must hold its empty value: attempt
            // 0, no target, last error, conditions or telemetry, and internet Unknown.
            if (snapshot.Owner == LineageOwner.Other &&
                (snapshot.Attempt != 0 || snapshot.Target is not null || snapshot.LastError is not null ||
                 snapshot.Conditions is not null || snapshot.Internet != Reachability.Unknown || snapshot.Telemetry is not null))
            {
                throw NewFailure();
            }
            return snapshot;
        }

        private ControlTarget ReadTarget(JsonValue value)
        {
            var values = ReadObjectWithFields(value, SchemaFields.TargetFields);
            return new ControlTarget(ReadName(values["game_id"]), ReadName(values["game_region_id"]), ReadName(values["node_id"]));
        }

        private ControlConditions ReadConditions(JsonValue value)
        {
            var values = ReadObjectWithFields(value, SchemaFields.ConditionsFields);
            return new ControlConditions(
                ReadBool(values["authorized"]), ReadBool(values["policy_installed"]),
                ReadBool(values["handshake"]), ReadBool(values["health"]));
        }

        private ControlTelemetry ReadTelemetry(JsonValue value)
        {
            var values = ReadObjectWithFields(value, SchemaFields.TelemetryFields);
            // access_rtt_us is null or at most uint.MaxValue, so the narrowing cast keeps the
            // value. The byte counters use the usual safe-integer bound.
            var rtt = values["access_rtt_us"].Kind == JsonKind.Null ? (uint?)null : (uint)Check(reader.TryReadUInt64Bounded(values["access_rtt_us"], uint.MaxValue, out var rttValue), rttValue);
            return new ControlTelemetry(rtt, ReadUInt64(values["rx_bytes"]), ReadUInt64(values["tx_bytes"]), ReadTimestamp(values["sampled_at"]));
        }

        internal LoginResult ReadLoginResult(JsonValue value)
        {
            var values = ReadObjectWithFields(value, SchemaFields.LoginResultFields);
            // The token text must pass AccountToken.IsShape and then AccountToken.TryCreate;
            // either failure throws in both passes.
            var opaque = Check(FieldReader.TryReadAccountToken(values["token"], out var tokenText), tokenText);
            var expires = values["expires_at"].Kind == JsonKind.Null ? (DateTime?)null : ReadTimestamp(values["expires_at"]);
            if (!AccountToken.TryCreate(opaque, out var token))
            {
                throw NewFailure();
            }
            return new LoginResult(token, expires);
        }

        internal AccountInfoResult ReadAccountInfo(JsonValue value)
        {
            var members = ReadObject(value);
            var names = new List<string>();
            names.AddRange(SchemaFields.AccountInfoFields);
            // Optional keys join the expected list only when present. The exact-key check
            // therefore accepts six, seven or eight keys but still rejects any unknown one.
            names.AddRange(SchemaFields.OptionalAccountInfoFields.Where(members.ContainsKey));
            var values = ReadObjectWithFields(value, names.ToArray());
            var last4 = ReadString(values["uid_last4"]);
            if (!AccountRules.IsUidLast4(last4))
            {
                throw NewFailure();
            }
            // Plan and status are returned as the list's own string at the matched index, not as
            // an enum value.
            var plan = ControlWire.Plans[ReadEnumIndex(values["plan"], ControlWire.Plans)];
            var membership = ControlWire.MembershipStatuses[ReadEnumIndex(values["status"], ControlWire.MembershipStatuses)];
            AccountToken? session = null;
            // The session token and its expiry are separate optional keys, and either may appear
            // without the other.
            if (values.TryGetValue("session_token", out var sessionValue))
            {
                if (!AccountToken.TryCreate(Check(FieldReader.TryReadAccountToken(sessionValue, out var decoded), decoded), out var created))
                {
                    throw NewFailure();
                }
                session = created;
            }
            DateTime? sessionExpires = values.TryGetValue("session_expires_at", out var sessionExpiresValue) ?
                ReadTimestamp(sessionExpiresValue) : null;
            return new AccountInfoResult(last4, plan, membership, ReadUInt64(values["expires_at_ms"]), ReadUInt64(values["devices"]), ReadUInt64(values["device_limit"]), session, sessionExpires);
        }

        internal PayTicketResult ReadPayTicket(JsonValue value)
        {
            var values = ReadObjectWithFields(value, SchemaFields.PayTicketResultFields);
            var url = ReadString(values["url"]);
            if (!AccountRules.IsTicketUrl(url))
            {
                throw NewFailure();
            }
            return new PayTicketResult(url, ReadUInt64(values["expires_at_ms"]));
        }

        internal RegistrationConfigResult ReadRegistrationConfig(JsonValue value)
        {
            var values = ReadObjectWithFields(value, SchemaFields.RegistrationConfigFields);
            var provider = ReadString(values["provider"]);
            var siteKey = ReadString(values["site_key"]);
            var origin = ReadString(values["origin"]);
            // Provider and origin must equal fixed strings, and the site key must pass
            // RegistrationRules.IsSiteKey. These rules apply in both passes, so a mismatch is
            // reported as Shape.
            if (provider != "hcaptcha" || !RegistrationRules.IsSiteKey(siteKey) ||
                origin != "https://captcha.example")
            {
                throw NewFailure();
            }
            return new RegistrationConfigResult(provider, siteKey, origin);
        }

        internal StartEmailVerificationResult ReadStartEmailResult(JsonValue value)
        {
            var values = ReadObjectWithFields(value, SchemaFields.StartEmailResultFields);
            var challengeId = ReadString(values["challenge_id"]);
            var expires = ReadUInt64(values["expires_at_ms"]);
            var resend = ReadUInt64(values["resend_after_ms"]);
            // The challenge id must pass both the registration rule and AccountToken.TryCreate.
            // The expiry must be non-zero and resend_after_ms must be exactly 60000; any mismatch
            // throws in both passes.
            if (!RegistrationRules.IsChallenge(challengeId) || !AccountToken.TryCreate(challengeId, out var challenge) ||
                expires == 0 || resend != 60_000UL)
            {
                throw NewFailure();
            }
            return new StartEmailVerificationResult(challenge, expires, resend);
        }

        internal ConfirmEmailVerificationResult ReadConfirmEmailResult(JsonValue value)
        {
            // A verified value of false is treated as a failure, so a successful decode always
            // carries true.
            if (!ReadBool(ReadObjectWithFields(value, SchemaFields.ConfirmEmailResultFields)["verified"]))
            {
                throw NewFailure();
            }
            return new ConfirmEmailVerificationResult(true);
        }

        internal CommandResult ReadCommandResult(JsonValue value)
        {
            var values = ReadObjectWithFields(value, SchemaFields.CommandResultFields);
            return new CommandResult(ReadUInt64(values["generation"]), ReadStatusSnapshot(values["status"]));
        }

        private List<JsonValue> ReadArray(JsonValue value, int maximum)
        {
            // The item cap is checked before any element is read; for example, 129 regions fail at
            // once against the limit of 128.
            if (value.Kind != JsonKind.Array || value.Items!.Count > maximum)
            {
                throw NewFailure();
            }
            return value.Items!;
        }

        internal RegionsResult ReadRegions(JsonValue value)
        {
            var values = ReadObjectWithFields(value, SchemaFields.RegionsResultFields);
            var regions = new List<ExitRegion>();
            var identifiers = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in ReadArray(values["regions"], 128))
            {
                var region = ReadObjectWithFields(item, SchemaFields.RegionFields);
                var result = new ExitRegion(ReadName(region["id"]), ReadText128(region["name"]));
                // Duplicate ids, compared ordinally, throw only in production. A list whose only
                // problem is a repeated id is therefore reported as Semantic.
                if (!identifiers.Add(result.Id) && !reader.SchemaOnly)
                {
                    throw NewFailure();
                }
                regions.Add(result);
            }
            return new RegionsResult(regions, ReadBool(values["truncated"]));
        }

        internal NodesResult ReadNodes(JsonValue value)
        {
            var values = ReadObjectWithFields(value, SchemaFields.NodesResultFields);
            var region = ReadName(values["region_id"]);
            var nodes = new List<ControlNode>();
            var identifiers = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in ReadArray(values["nodes"], 256))
            {
                var node = ReadObjectWithFields(item, SchemaFields.NodeFields);
                var result = new ControlNode(ReadName(node["id"]), ReadName(node["region_id"]), ReadText128(node["name"]), ReadBool(node["available"]));
                // In production a node is rejected when its id repeats or its region_id differs
                // from the reply's region_id. Schema-only mode keeps such a node, so these replies
                // are reported as Semantic.
                if (!identifiers.Add(result.Id) || result.RegionId != region)
                {
                    if (!reader.SchemaOnly)
                    {
                        throw NewFailure();
                    }
                }
                nodes.Add(result);
            }
            return new NodesResult(region, nodes, ReadBool(values["truncated"]));
        }

        internal DiagnosticsReport ReadDiagnostics(JsonValue value)
        {
            var members = ReadObject(value);
            var names = new List<string>();
            names.AddRange(SchemaFields.DiagnosticsFields);
            // Same optional-key scheme as ReadAccountInfo: session and service_version widen the
            // exact key list only when they are present.
            names.AddRange(SchemaFields.OptionalDiagnosticsFields.Where(members.ContainsKey));
            var values = ReadObjectWithFields(value, names.ToArray());
            var session = values.TryGetValue("session", out var sessionValue) ? ReadSessionEvidence(sessionValue) : null;
            string? serviceVersion = null;
            if (values.TryGetValue("service_version", out var versionValue))
            {
                serviceVersion = ReadString(versionValue);
                // service_version must satisfy ClientEvents.IsVersion in both passes.
                if (!ClientEvents.IsVersion(serviceVersion))
                {
                    throw NewFailure();
                }
            }
            var history = new List<HistoryEntry>();
            foreach (var item in ReadArray(values["history"], 64))
            {
                var entry = ReadObjectWithFields(item, SchemaFields.HistoryEntryFields);
                // Each history entry is an exact five-key object. Its attempt uses the same 65535
                // cap as snapshots, and its error may be null.
                history.Add(new HistoryEntry(
                    ReadTimestamp(entry["at"]), ReadUInt64(entry["generation"]),
                    (int)Check(reader.TryReadUInt64Bounded(entry["attempt"], MaxTunnelAttempt, out var attempt), attempt),
                    (ControlState)ReadEnumIndex(entry["state"], ControlWire.States),
                    entry["error"].Kind == JsonKind.Null ? (StatusCode?)null : (StatusCode)ReadEnumIndex(entry["error"], ControlWire.StatusCodes)));
            }
            // The forward and probe counter groups are keys of this object and may each be null.
            // When present, each must carry exactly its full key list.
            var counters = ReadObjectWithFields(values["counters"], SchemaFields.CounterFields);
            // The endpoint uses the stricter IP:port shape, unlike the name fields read through
            // ReadName.
            var endpoint = values["endpoint"].Kind == JsonKind.Null ? null : Check(FieldReader.TryReadHostPort(values["endpoint"], out var endpointText), endpointText);
            return new DiagnosticsReport(
                ReadTimestamp(values["generated_at"]), ReadHexId(values["instance_id"]), ReadStatusSnapshot(values["status"]),
                endpoint,
                history,
                new DiagnosticsCounters(
                    ReadUInt64(counters["recoveries"]), ReadUInt64(counters["stale_completions"]), ReadUInt64(counters["dropped_events"]), ReadUInt64(counters["telemetry_suppressed"]),
                    counters["forward"].Kind == JsonKind.Null ? null : ReadCounterMap(counters["forward"], SchemaFields.ForwardCounterFields),
                    counters["probe"].Kind == JsonKind.Null ? null : ReadCounterMap(counters["probe"], SchemaFields.ProbeCounterFields)),
                ReadOptional(values["drivers"], ReadDriverHashes), ReadBool(values["truncated"]), session, serviceVersion);
        }

        private SessionEvidence ReadSessionEvidence(JsonValue value)
        {
            var values = ReadObjectWithFields(value, SchemaFields.SessionEvidenceFields);
            // profile is stored as the ControlWire.SessionProfiles entry that the string matched.
            var profile = ControlWire.SessionProfiles[ReadEnumIndex(values["profile"], ControlWire.SessionProfiles)];
            // session_ref is required. policy_ref may be null but otherwise follows the same
            // eight-character lowercase hex rule.
            var session = ReadReference(values["session_ref"]);
            string? exitNode = values["exit_node"].Kind == JsonKind.Null ? null : ReadName(values["exit_node"]);
            var policy = values["policy_ref"].Kind == JsonKind.Null ? null : ReadReference(values["policy_ref"]);
            string? catalogVersion = null;
            if (values["catalog_version"].Kind != JsonKind.Null)
            {
                catalogVersion = ReadString(values["catalog_version"]);
                // A non-null catalog_version must be 1 to 64 printable ASCII characters, without
                // double quotes or backslashes.
                if (!IsPrintableAsciiToken(catalogVersion))
                {
                    throw NewFailure();
                }
            }
            DateTime? renewAfter = values["renew_after"].Kind == JsonKind.Null ? null : ReadTimestamp(values["renew_after"]);
            return new SessionEvidence(
                profile, session, exitNode, policy, catalogVersion,
                ReadTimestamp(values["expires_at"]),
                renewAfter,
                ReadUInt64(values["renewals"]), ReadUInt64(values["recoveries"]));
        }

        private string ReadReference(JsonValue value)
        {
            var decoded = ReadString(value);
            // Uppercase hex fails, so a reference must arrive already in lowercase.
            if (!IsLowerHex(decoded, 8))
            {
                throw NewFailure();
            }
            return decoded;
        }

        private IReadOnlyDictionary<string, ulong> ReadCounterMap(JsonValue value, string[] names)
        {
            var values = ReadObjectWithFields(value, names);
            // Entries follow the order of names. Every listed counter is required and must be a
            // safe integer.
            var result = new Dictionary<string, ulong>(values.Count, StringComparer.Ordinal);
            foreach (var name in names)
            {
                result.Add(name, ReadUInt64(values[name]));
            }
            return result;
        }

        private DriverHashes ReadDriverHashes(JsonValue value)
        {
            var values = ReadObjectWithFields(value, SchemaFields.DriverFields);
            // Both hashes must be exactly 64 lowercase hex characters.
            return new DriverHashes(
                Check(FieldReader.TryReadToken64(values["windivert_dll_sha256"], out var dll), dll),
                Check(FieldReader.TryReadToken64(values["windivert_sys_sha256"], out var sys), sys));
        }
    }
}
