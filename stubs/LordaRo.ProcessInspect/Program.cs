// Stand-in for the app's bundled process-inspection tool (not the product). It reads this
// machine's /proc for the current user's processes and a process's sockets, and writes the
// output contract that ProcessInspector checks: one JSON document on standard output, or one
// known error code and a newline on standard error with exit code 1.
// Usage: LordaRo.ProcessInspect -list | -pid N -created-ticks T
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;

const int ProcessLimit = 1024;
const int EndpointLimit = 4096;
const int TicksPerSecond = 100;

if (!OperatingSystem.IsLinux())
{
    return Fail("unsupported_platform");
}
try
{
    if (args is ["-list"])
    {
        return Write(ListProcesses);
    }
    if (args is ["-pid", var pidText, "-created-ticks", var ticks] &&
        uint.TryParse(pidText, NumberStyles.None, CultureInfo.InvariantCulture, out var pid) && pid != 0 &&
        ulong.TryParse(ticks, NumberStyles.None, CultureInfo.InvariantCulture, out var created) && created != 0)
    {
        var process = Describe(pid);
        if (process is null)
        {
            return Fail("process_unavailable");
        }
        if (process.Value.Ticks != created)
        {
            return Fail("stale_process");
        }
        return Snapshot(process.Value);
    }
    return Fail("invalid_arguments");
}
catch (IOException)
{
    return Fail("snapshot_unavailable");
}

static int Fail(string code)
{
    Console.Error.Write(code + "\n");
    return 1;
}

static int Write(Action<Utf8JsonWriter> document)
{
    using var stdout = Console.OpenStandardOutput();
    using (var json = new Utf8JsonWriter(stdout))
    {
        document(json);
    }
    return 0;
}

static string Now() => Timestamp(DateTime.UtcNow);

static string Timestamp(DateTime utc) => utc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

static string? UserOf(string folder) =>
    File.ReadLines(Path.Combine(folder, "status")).FirstOrDefault(line => line.StartsWith("Uid:", StringComparison.Ordinal))
        ?.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)[1];

// The current user's process with this pid: its start time in clock ticks since boot and its
// name; null when it is gone, another user's, or a kernel thread.
static (uint Pid, ulong Ticks, string CreatedAt, string Name)? Describe(uint pid)
{
    var folder = "/proc/" + pid.ToString(CultureInfo.InvariantCulture);
    try
    {
        if (UserOf(folder) != UserOf("/proc/self"))
        {
            return null;
        }
        var stat = File.ReadAllText(Path.Combine(folder, "stat"));
        // The name stands in parentheses and may hold spaces; the fields after it are plain.
        var fields = stat[(stat.LastIndexOf(')') + 2)..].Split(' ');
        const ulong KernelThread = 0x00200000;
        var flags = ulong.Parse(fields[6], CultureInfo.InvariantCulture);
        var ticks = ulong.Parse(fields[19], CultureInfo.InvariantCulture);
        if ((flags & KernelThread) != 0 || ticks == 0)
        {
            return null;
        }
        var boot = long.Parse(File.ReadLines("/proc/stat").First(line => line.StartsWith("btime ", StringComparison.Ordinal))[6..], CultureInfo.InvariantCulture);
        var createdAt = DateTimeOffset.FromUnixTimeSeconds(boot).UtcDateTime.AddSeconds((double)ticks / TicksPerSecond);
        // A Windows image name holds none of these; a Linux command name may.
        var name = string.Concat(File.ReadAllText(Path.Combine(folder, "comm")).TrimEnd('\n').EnumerateRunes()
            .Select(r => r.Value is '/' or '\\' or ':' || Rune.GetUnicodeCategory(r) is UnicodeCategory.Control or UnicodeCategory.Format ? "_" : r.ToString()));
        return (pid, ticks, Timestamp(createdAt), name is "" or "." or ".." ? "_" : name);
    }
    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or FormatException or IndexOutOfRangeException)
    {
        return null;
    }
}

static void WriteProcess(Utf8JsonWriter json, (uint Pid, ulong Ticks, string CreatedAt, string Name) process)
{
    json.WriteStartObject();
    json.WriteNumber("pid", process.Pid);
    json.WriteString("created_ticks", process.Ticks.ToString(CultureInfo.InvariantCulture));
    json.WriteString("created_at", process.CreatedAt);
    json.WriteString("name", process.Name);
    json.WriteEndObject();
}

static void ListProcesses(Utf8JsonWriter json)
{
    var processes = Directory.EnumerateDirectories("/proc")
        .Select(Path.GetFileName)
        .Select(name => uint.TryParse(name, NumberStyles.None, CultureInfo.InvariantCulture, out var pid) ? pid : 0)
        .Where(pid => pid != 0)
        .Order()
        .Select(Describe)
        .OfType<(uint Pid, ulong Ticks, string CreatedAt, string Name)>()
        .ToList();
    json.WriteStartObject();
    json.WriteNumber("schema_version", 1);
    json.WriteString("mode", "process_list");
    json.WriteString("observed_at", Now());
    json.WriteString("scope", "current_user");
    json.WriteStartArray("processes");
    foreach (var process in processes.Take(ProcessLimit))
    {
        WriteProcess(json, process);
    }
    json.WriteEndArray();
    json.WriteBoolean("truncated", processes.Count > ProcessLimit);
    json.WriteEndObject();
}

// The process's sockets, found by matching its socket descriptors with the kernel's tables.
static int Snapshot((uint Pid, ulong Ticks, string CreatedAt, string Name) process)
{
    var folder = "/proc/" + process.Pid.ToString(CultureInfo.InvariantCulture);
    var inodes = new HashSet<string>(StringComparer.Ordinal);
    try
    {
        foreach (var descriptor in Directory.EnumerateFiles(Path.Combine(folder, "fd")))
        {
            if (new FileInfo(descriptor).LinkTarget is { } target && target.StartsWith("socket:[", StringComparison.Ordinal))
            {
                inodes.Add(target[8..^1]);
            }
        }
    }
    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
    {
        return Fail("process_unavailable");
    }
    var endpoints = new List<(string Protocol, string Family, string Local, string? Remote, string State)>();
    var issues = new List<string>();
    foreach (var (protocol, family, table) in new[] { ("tcp", "ipv4", "tcp"), ("tcp", "ipv6", "tcp6"), ("udp", "ipv4", "udp"), ("udp", "ipv6", "udp6") })
    {
        try
        {
            foreach (var line in File.ReadLines(Path.Combine(folder, "net", table)).Skip(1))
            {
                var fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (!inodes.Contains(fields[9]))
                {
                    continue;
                }
                var state = protocol == "udp" ? "bound" : TcpState(fields[3]);
                var remote = protocol == "udp" || state == "listen" ? null : Address(fields[2]);
                endpoints.Add((protocol, family, Address(fields[1]), remote, state));
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            issues.Add(protocol + (family == "ipv4" ? "4" : "6") + "_unavailable");
        }
    }
    if (issues.Count == 4)
    {
        return Fail("snapshot_unavailable");
    }
    return Write(json =>
    {
        json.WriteStartObject();
        json.WriteNumber("schema_version", 1);
        json.WriteString("mode", "endpoint_snapshot");
        json.WriteString("observed_at", Now());
        json.WriteString("scope", "current_user");
        json.WritePropertyName("process");
        WriteProcess(json, process);
        json.WriteString("source", "windows_owner_pid_snapshot");
        json.WriteString("binding_status", "manual_unverified");
        json.WriteBoolean("history_complete", false);
        json.WriteStartArray("endpoints");
        foreach (var endpoint in endpoints.Take(EndpointLimit))
        {
            json.WriteStartObject();
            json.WriteString("protocol", endpoint.Protocol);
            json.WriteString("family", endpoint.Family);
            json.WriteString("local", endpoint.Local);
            if (endpoint.Remote is null)
            {
                json.WriteNull("remote");
            }
            else
            {
                json.WriteString("remote", endpoint.Remote);
            }
            json.WriteString("state", endpoint.State);
            json.WriteEndObject();
        }
        json.WriteEndArray();
        json.WriteStartArray("issues");
        foreach (var issue in issues)
        {
            json.WriteStringValue(issue);
        }
        json.WriteEndArray();
        json.WriteBoolean("truncated", endpoints.Count > EndpointLimit);
        json.WriteEndObject();
    });
}

// "0100007F:1F90" is 127.0.0.1:8080: each 32-bit word of the address is in host (little-endian)
// order, the port is big-endian hex.
static string Address(string text)
{
    var (hex, port) = (text[..text.IndexOf(':')], Convert.ToInt32(text[(text.IndexOf(':') + 1)..], 16));
    var bytes = Convert.FromHexString(hex);
    for (var word = 0; word < bytes.Length; word += 4)
    {
        Array.Reverse(bytes, word, 4);
    }
    return new IPEndPoint(new IPAddress(bytes), port).ToString();
}

static string TcpState(string code) => code switch
{
    "01" => "established",
    "02" => "syn_sent",
    "03" => "syn_received",
    "04" => "fin_wait_1",
    "05" => "fin_wait_2",
    "06" => "time_wait",
    "07" => "closed",
    "08" => "close_wait",
    "09" => "last_ack",
    "0A" => "listen",
    "0B" => "closing",
    _ => "closed",
};
