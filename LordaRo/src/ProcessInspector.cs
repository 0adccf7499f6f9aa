/*
 * Runs the bundled process-inspection tool and turns its standard output into a ProcessList or an
 * EndpointSnapshot, rejecting anything outside an exact JSON schema with InvalidDataException.
 * ListAsync and SnapshotAsync go through RunAsync, which checks the exit code and stderr, and then
 * through ParseList or ParseSnapshot. Each parser checks the shared envelope and then reads each
 * nested entry with the small Read helpers. RequireObject runs before any field of an object is
 * read, so the helpers can call GetProperty without guarding against a missing field. The channel
 * argument only selects which scope string the envelope must carry.
 */
using LordaRo.AppModel;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LordaRo;

/// <summary>
/// Runs the bundled inspection tool and validates its exact output contract.
/// </summary>
internal sealed class ProcessInspector
{
	/// <summary>
	/// TCP endpoint states that are accepted; a UDP endpoint must instead report the state "bound".
	/// </summary>
	private static readonly HashSet<string> States = new(StringComparer.Ordinal) {
		"closed", "listen", "syn_sent", "syn_received", "established", "fin_wait_1",
		"fin_wait_2", "close_wait", "closing", "last_ack", "time_wait", "delete_tcb"
	};
	/// <summary>
	/// Each code names one protocol and address-family table, and ParseSnapshot uses it to reject
	/// endpoints from a table that was reported as unavailable.
	/// </summary>
	private static readonly HashSet<string> Issues = new(StringComparer.Ordinal) {
		"tcp4_unavailable", "tcp6_unavailable", "udp4_unavailable", "udp6_unavailable"
	};
	/// <summary>
	/// Error codes accepted as the whole stderr line on a nonzero exit; any other failure output is
	/// treated as invalid data.
	/// </summary>
	private static readonly HashSet<string> Errors = new(StringComparer.Ordinal) {
		"invalid_arguments", "unsupported_platform", "process_unavailable",
		"stale_process", "snapshot_unavailable"
	};

	internal static string ExpectedScope(ProcessChannel channel) => channel switch {
		ProcessChannel.BundledCli => "current_user",
		ProcessChannel.ServicePipe => "current_logon",
		_ => throw new ArgumentOutOfRangeException(nameof(channel))
	};

	/// <summary>
	/// An unknown scope throws, so only the two values produced by ExpectedScope get a label.
	/// </summary>
	internal static string ScopeLabel(string scope) => scope switch {
		"current_user" => L10n.T("s0162"),
		"current_logon" => L10n.T("s0163"),
		_ => throw new ArgumentOutOfRangeException(nameof(scope))
	};

	/// <summary>
	/// Enumerates visible processes together with their Windows creation counters.
	/// </summary>
	internal async Task<ProcessList> ListAsync(CancellationToken token) =>
		ParseList(await RunAsync(["-list"], token), ProcessChannel.BundledCli);

	/// <summary>
	/// Parses and validates a process-list document, rejecting unexpected fields,
	/// invalid PIDs/counters/text and duplicate identities.
	/// </summary>
	internal static ProcessList ParseList(ReadOnlyMemory<byte> json, ProcessChannel channel)
	{
		// The depth cap limits nesting, while malformed JSON still fails inside Parse with its own
		// exception.
		using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 16 });
		var root = document.RootElement;
		// The exact field set is checked first, so extra, missing or repeated fields fail before
		// any value is read.
		RequireObject(root, "schema_version", "mode", "observed_at", "scope", "processes", "truncated");
		var scope = ReadEnvelope(root, "process_list", channel);
		// More than 1024 entries is rejected outright, even when the tool also sets the truncated
		// flag.
		var processes = ReadArray(root, "processes", 1024);
		var identities = new HashSet<uint>();
		var rows = new List<InspectedProcess>();
		foreach (var item in processes.EnumerateArray()) {
			var process = ReadProcess(item);
			// A repeated PID rejects the whole list, even if the creation counters of the two
			// entries differ.
			if (!identities.Add(process.Pid))
				throw new InvalidDataException();
			rows.Add(process);
		}
		return new ProcessList(ReadTimestamp(root, "observed_at"), scope, rows, ReadBoolean(root, "truncated"));
	}

	/// <summary>
	/// Snapshots the endpoints of one selected process, identified by PID and creation counter.
	/// </summary>
	internal async Task<EndpointSnapshot> SnapshotAsync(InspectedProcess selected, CancellationToken token) =>
		ParseSnapshot(await RunAsync([
			"-pid", selected.Pid.ToString(CultureInfo.InvariantCulture),
			"-created-ticks", selected.CreatedTicks
		], token), selected, ProcessChannel.BundledCli);

	/// <summary>
	/// Parses a snapshot and checks that the returned identity equals the requested selection
	/// and that the binding is reported as manual and unverified.
	/// </summary>
	internal static EndpointSnapshot ParseSnapshot(ReadOnlyMemory<byte> json, InspectedProcess selected, ProcessChannel channel)
	{
		using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 16 });
		var root = document.RootElement;
		RequireObject(root, "schema_version", "mode", "observed_at", "scope", "process", "source",
			"binding_status", "history_complete", "endpoints", "issues", "truncated");
		var scope = ReadEnvelope(root, "endpoint_snapshot", channel);
		var process = ReadProcess(root.GetProperty("process"));
		// The returned process must match the selection, the source and binding must be those
		// fixed literals, and history_complete must be false.
		if (!process.SameIdentity(selected)
			|| ReadText(root, "source") != "windows_owner_pid_snapshot"
			|| ReadText(root, "binding_status") != "manual_unverified"
			|| ReadBoolean(root, "history_complete"))
			throw new InvalidDataException();
		var endpoints = new List<ProcessEndpoint>();
		foreach (var item in ReadArray(root, "endpoints", 4096).EnumerateArray())
			endpoints.Add(ReadEndpoint(item));
		var issues = new List<string>();
		foreach (var item in ReadArray(root, "issues", 4).EnumerateArray()) {
			// Issues must be known strings with no repeats, so at most four can pass here.
			if (item.ValueKind != JsonValueKind.String || item.GetString() is not { } issue || !Issues.Contains(issue) || issues.Contains(issue))
				throw new InvalidDataException();
			issues.Add(issue);
		}
		// Four issues would mean that every table was unavailable, and that is rejected as well.
		if (issues.Count == 4)
			throw new InvalidDataException();
		foreach (var endpoint in endpoints) {
			// Builds the issue code for this endpoint's table, for example tcp with ipv6 gives
			// "tcp6_unavailable". An endpoint listed from an unavailable table contradicts the
			// issues list.
			var issue = endpoint.Protocol + (endpoint.Family == "ipv4" ? "4" : "6") + "_unavailable";
			if (issues.Contains(issue))
				throw new InvalidDataException();
		}
		return new EndpointSnapshot(ReadTimestamp(root, "observed_at"), scope, process, endpoints,
			issues, ReadBoolean(root, "truncated"));
	}

	private static async Task<byte[]> RunAsync(string[] arguments, CancellationToken token)
	{
		var output = await BundledTool.RunAsync(Tool.ProcessInspect, arguments, token);
		if (output.ExitCode != 0) {
			var stderr = Encoding.UTF8.GetString(output.Stderr);
			// A failure must have empty stdout and exactly one known code followed by a newline.
			// For example, "stale_process\n" becomes a ProcessInspectException carrying
			// "stale_process". Checking EndsWith first keeps the slice safe on an empty stderr.
			if (output.Stdout.Length != 0 || !stderr.EndsWith('\n') || !Errors.Contains(stderr[..^1]))
				throw new InvalidDataException();
			throw new ProcessInspectException(stderr[..^1]);
		}
		// A successful run must write nothing to stderr.
		if (output.Stderr.Length != 0)
			throw new InvalidDataException();
		return output.Stdout;
	}

	private static string ReadEnvelope(JsonElement root, string mode, ProcessChannel channel)
	{
		var scope = ReadText(root, "scope");
		// schema_version must be the number 1, mode must equal the caller's document kind, and
		// scope must match the channel.
		if (!root.GetProperty("schema_version").TryGetInt32(out var version)
			|| version != 1 || ReadText(root, "mode") != mode || scope != ExpectedScope(channel))
			throw new InvalidDataException();
		return scope;
	}

	private static InspectedProcess ReadProcess(JsonElement entry)
	{
		RequireObject(entry, "pid", "created_ticks", "created_at", "name");
		// PID zero is rejected.
		if (!entry.GetProperty("pid").TryGetUInt32(out var pid) || pid == 0)
			throw new InvalidDataException();
		var ticks = ReadText(entry, "created_ticks");
		// NumberStyles.None rejects signs and whitespace, and the round-trip comparison rejects
		// non-canonical forms. For example, "007" parses to 7 but fails the comparison with "7".
		// The counter is kept as the original text.
		if (!ulong.TryParse(ticks, NumberStyles.None, CultureInfo.InvariantCulture, out var value)
			|| value == 0 || ticks != value.ToString(CultureInfo.InvariantCulture))
			throw new InvalidDataException();
		var name = ReadText(entry, "name");
		// Names must not be empty, ".", or "..", must fit in 256 UTF-8 bytes, and must contain no
		// path separators, colons, control runes or format runes. The throwing encoder makes
		// unpaired surrogates fail while the bytes are counted.
		if (name is "" or "." or ".."
			|| new UTF8Encoding(false, true).GetByteCount(name) > 256
			|| name.Contains('/') || name.Contains('\\') || name.Contains(':')
			|| name.EnumerateRunes().Any(rune => {
				var category = Rune.GetUnicodeCategory(rune);
				return category is UnicodeCategory.Control or UnicodeCategory.Format;
			}))
			throw new InvalidDataException();
		return new InspectedProcess(pid, ticks, ReadTimestamp(entry, "created_at"), name);
	}

	private static ProcessEndpoint ReadEndpoint(JsonElement entry)
	{
		RequireObject(entry, "protocol", "family", "local", "remote", "state");
		var protocol = ReadText(entry, "protocol");
		var family = ReadText(entry, "family");
		var state = ReadText(entry, "state");
		// TCP requires a listed state, and UDP requires "bound".
		if (protocol is not ("tcp" or "udp") || family is not ("ipv4" or "ipv6")
			|| (protocol == "tcp" ? !States.Contains(state) : state != "bound"))
			throw new InvalidDataException();
		var local = ReadAddress(ReadText(entry, "local"), family);
		var remoteValue = entry.GetProperty("remote");
		// A JSON null remote is allowed; any other value must be a string address in the same
		// family.
		var remote = remoteValue.ValueKind == JsonValueKind.Null ? null : ReadAddress(ReadText(entry, "remote"), family);
		// Parsed as (udp or listen) ? must be null : must be present. So UDP and listening TCP
		// endpoints have no remote, and every other TCP state needs one.
		if (protocol == "udp" || state == "listen" ? remote is not null : remote is null)
			throw new InvalidDataException();
		return new ProcessEndpoint(protocol, family, local, remote, state);
	}

	private static string ReadAddress(string text, string family)
	{
		if (text.Length > 128 || text.Any(char.IsControl))
			throw new InvalidDataException();
		// IPv4 takes the form "a.b.c.d:port"; IPv6 is bracketed and may carry a numeric zone after
		// %.
		var pattern = family == "ipv4"
			? @"\A(?:[0-9]{1,3}\.){3}[0-9]{1,3}:[0-9]{1,5}\z"
			: @"\A\[[0-9a-fA-F:.]+(?:%[0-9]{1,10})?\]:[0-9]{1,5}\z";
		// The regex fixes the textual shape, and IPEndPoint confirms that the address parses and
		// belongs to the declared family.
		if (!Regex.IsMatch(text, pattern, RegexOptions.CultureInvariant)
			|| !IPEndPoint.TryParse(text, out var endpoint)
			|| endpoint.AddressFamily != (family == "ipv4" ? System.Net.Sockets.AddressFamily.InterNetwork : System.Net.Sockets.AddressFamily.InterNetworkV6))
			throw new InvalidDataException();
		// The port is the text after the last colon, which also works for bracketed IPv6. It must
		// be a canonical value in the ushort range, so "080" and "70000" both fail.
		var port = text[(text.LastIndexOf(':') + 1)..];
		if (!ushort.TryParse(port, NumberStyles.None, CultureInfo.InvariantCulture, out var portValue)
			|| port != portValue.ToString(CultureInfo.InvariantCulture))
			throw new InvalidDataException();
		if (family == "ipv4") {
			// Each octet must be a canonical byte, so "010" and "256" are rejected.
			foreach (var octet in text[..text.LastIndexOf(':')].Split('.')) {
				if (!byte.TryParse(octet, NumberStyles.None, CultureInfo.InvariantCulture, out var value)
					|| octet != value.ToString(CultureInfo.InvariantCulture))
					throw new InvalidDataException();
			}
		} else {
			var zone = text.IndexOf('%');
			if (zone >= 0) {
				// The zone lies between % and the closing bracket and must be a nonzero canonical
				// integer.
				var scope = text[(zone + 1)..text.IndexOf(']')];
				if (!uint.TryParse(scope, NumberStyles.None, CultureInfo.InvariantCulture, out var value)
					|| value == 0 || scope != value.ToString(CultureInfo.InvariantCulture))
					throw new InvalidDataException();
			}
		}
		return text;
	}

	private static string ReadTimestamp(JsonElement entry, string property)
	{
		var value = ReadText(entry, property);
		// The longest allowed shape is 19 date-time characters, a dot, 9 fractional digits and
		// "Z", which makes 30 characters.
		if (value.Length > 30
			|| !Regex.IsMatch(value, @"\A[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2}(?:\.[0-9]{1,9})?Z\z",
				RegexOptions.CultureInvariant))
			throw new InvalidDataException();
		// The parse formats accept at most 7 fractional digits, so values of 29 or 30 characters
		// are cut to 27 characters plus "Z". For example, ".123456789Z" becomes ".1234567Z". The
		// parse only checks calendar validity, and the original text is returned.
		var rfc3339 = value.Length > 28
			? value[..27] + "Z"
			: value;
		if (!DateTimeOffset.TryParseExact(rfc3339,
			["yyyy-MM-dd'T'HH:mm:ss'Z'", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'"],
			CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
			out _))
			throw new InvalidDataException();
		return value;
	}

	/// <summary>
	/// A null or non-string value is rejected.
	/// </summary>
	private static string ReadText(JsonElement entry, string property) =>
		entry.GetProperty(property).ValueKind == JsonValueKind.String
			? entry.GetProperty(property).GetString() ?? throw new InvalidDataException()
			: throw new InvalidDataException();

	/// <summary>
	/// Only the JSON literals true and false are accepted.
	/// </summary>
	private static bool ReadBoolean(JsonElement entry, string property) =>
		entry.GetProperty(property).ValueKind switch {
			JsonValueKind.True => true,
			JsonValueKind.False => false,
			_ => throw new InvalidDataException()
		};

	private static JsonElement ReadArray(JsonElement entry, string property, int limit)
	{
		var value = entry.GetProperty(property);
		if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() > limit)
			throw new InvalidDataException();
		return value;
	}

	private static void RequireObject(JsonElement entry, params string[] fields)
	{
		if (entry.ValueKind != JsonValueKind.Object)
			throw new InvalidDataException();
		// JsonDocument keeps duplicate property names, so this set catches a field that appears
		// twice.
		var seen = new HashSet<string>(StringComparer.Ordinal);
		foreach (var property in entry.EnumerateObject()) {
			if (!fields.Contains(property.Name, StringComparer.Ordinal) || !seen.Add(property.Name))
				throw new InvalidDataException();
		}
		// With no unknown fields and no repeats, an equal count proves that every listed field is
		// present.
		if (seen.Count != fields.Length)
			throw new InvalidDataException();
	}
}
