/*
 * Builds the lists of sensitive strings (server hosts, exit IPs, SSIDs, local addresses, user and
 * computer names, SNIs) that redaction works from. These lists are gathered from a live monitor
 * snapshot, from journal events or raw journal lines, or from status JSON. Server addresses are
 * split by whether they parse as an IP address: IPs go to ExitIps and names go to ServerHosts.
 * Sources can be combined with Merge, which concatenates each list without removing duplicates.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TunMon.Core;

public sealed record RedactionContext
{
    /// <summary>
    /// Every list is empty, so redacting with this context matches nothing.
    /// </summary>
    public static RedactionContext Empty { get; } = new();
    public IReadOnlyList<string> ServerHosts { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> ExitIps { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Ssids { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> LocalAddresses { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> UserNames { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> ComputerNames { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Snis { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Only the current user and machine name are filled in. From builds on this context, while the
    /// journal and status builders do not.
    /// </summary>
    public static RedactionContext ForThisMachine() => new()
    {
        UserNames = new[] { Environment.UserName },
        ComputerNames = new[] { Environment.MachineName }
    };
    public static RedactionContext From(MonitorSnapshot? s)
    {
        var context = ForThisMachine();
        // A null snapshot still yields the machine context, never an empty one.
        if (s is null) return context;
        var hosts = new List<string>();
        var exits = new List<string>();
        // Square brackets are trimmed before both the parse and the add. For example,
        // "[2001:db8::1]" is stored as "2001:db8::1" in exits, while "vpn.example.net" goes to
        // hosts.
        void add(string? v) { if (string.IsNullOrWhiteSpace(v)) return; (System.Net.IPAddress.TryParse(v.Trim('[', ']'), out _) ? exits : hosts).Add(v.Trim('[', ']')); }
        add(s.Import?.ServerAddress);
        // Expected egress values are added as given, with no trimming or IP check.
        if (!string.IsNullOrWhiteSpace(s.ExpectedEgress)) exits.Add(s.ExpectedEgress);
        if (!string.IsNullOrWhiteSpace(s.Import?.ExpectedEgressIp)) exits.Add(s.Import.ExpectedEgressIp);
        // The with expression keeps UserNames and ComputerNames from ForThisMachine and replaces
        // every other list.
        return context with
        {
            ServerHosts = hosts,
            ExitIps = exits,
            Ssids = string.IsNullOrWhiteSpace(s.Ssid) ? Array.Empty<string>() : [s.Ssid],
            LocalAddresses = new[] { s.Local.PhysicalIp, s.Local.Gateway }.Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v!).ToList(),
            Snis = string.IsNullOrWhiteSpace(s.Import?.Sni) ? Array.Empty<string>() : [s.Import.Sni]
        };
    }
    public static RedactionContext FromJournal(IEnumerable<JournalEvent> events)
    {
        var builder = new JournalValues();
        foreach (JournalEvent e in events) builder.Add(e.Data);
        return builder.ToContext();
    }
    public static RedactionContext FromJournalLines(IEnumerable<string> lines)
    {
        var builder = new JournalValues();
        foreach (string line in lines)
        {
            // Lines without the literal "data" key are skipped before parsing. A line that is not
            // valid JSON is dropped silently, so one bad line does not stop the scan.
            if (string.IsNullOrWhiteSpace(line) || line.IndexOf("\"data\"", StringComparison.Ordinal) < 0) continue;
            try { builder.Add(JsonNode.Parse(line)?["data"]); } catch (JsonException) { }
        }
        return builder.ToContext();
    }
    /// <summary>
    /// Collects values across many events in order of arrival, keeping duplicates. It never fills
    /// LocalAddresses, UserNames or ComputerNames.
    /// </summary>
    private sealed class JournalValues
    {
        private readonly List<string> _hosts = new();
        private readonly List<string> _exits = new();
        private readonly List<string> _ssids = new();
        private readonly List<string> _snis = new();
        public void Add(JsonNode? data)
        {
            if (data is not JsonObject o) return;
            // Only non-blank string values count. Numbers, objects and missing keys all give null.
            static string? Str(string key, JsonObject o) => o[key] is JsonValue v && v.TryGetValue<string>(out var s) && !string.IsNullOrWhiteSpace(s) ? s : null;
            if (Str("ssid", o) is { } ssid) _ssids.Add(ssid);
            if (Str("server_address", o) is { } host) (System.Net.IPAddress.TryParse(host.Trim('[',']'), out _) ? _exits : _hosts).Add(host.Trim('[',']'));
            if (Str("sni", o) is { } sni) _snis.Add(sni);
            if (Str("expected_egress_ip", o) is { } egress) _exits.Add(egress);
        }
        public RedactionContext ToContext() => new() { ServerHosts = _hosts, ExitIps = _exits, Ssids = _ssids, Snis = _snis };
    }
    /// <summary>
    /// Each list is this context's entries followed by o's entries. Neither input is changed.
    /// </summary>
    public RedactionContext Merge(RedactionContext o) => new()
    {
        ServerHosts = ServerHosts.Concat(o.ServerHosts).ToList(), ExitIps = ExitIps.Concat(o.ExitIps).ToList(), Ssids = Ssids.Concat(o.Ssids).ToList(),
        LocalAddresses = LocalAddresses.Concat(o.LocalAddresses).ToList(), UserNames = UserNames.Concat(o.UserNames).ToList(),
        ComputerNames = ComputerNames.Concat(o.ComputerNames).ToList(), Snis = Snis.Concat(o.Snis).ToList()
    };
    /// <summary>
    /// Reads fixed paths such as config.server and physical.ip. Malformed JSON returns Empty, which
    /// has no machine names, unlike From.
    /// </summary>
    public static RedactionContext FromStatusJson(string json)
    {
        try
        {
            var root = JsonNode.Parse(json);
            var hosts = new List<string>();
            var exits = new List<string>();
            static string? Str(string[] path, JsonNode? node)
            {
                // A missing key makes node null, and the null-conditional carries that null
                // through the remaining keys, so Str returns null.
                foreach (var key in path) node = node?[key];
                return node is JsonValue v && v.TryGetValue<string>(out var s) && !string.IsNullOrWhiteSpace(s) ? s : null;
            }
            var server = Str(new[] { "config", "server" }, root);
            if (server != null) (System.Net.IPAddress.TryParse(server.Trim('[', ']'), out _) ? exits : hosts).Add(server.Trim('[', ']'));
            var expected = Str(new[] { "egress", "expected" }, root);
            if (expected != null) exits.Add(expected);
            return new RedactionContext
            {
                ServerHosts = hosts, ExitIps = exits,
                Ssids = Str(new[] { "physical", "ssid" }, root) is { } ssid ? new[] { ssid } : Array.Empty<string>(),
                LocalAddresses = new[] { Str(new[] { "physical", "ip" }, root), Str(new[] { "physical", "gateway" }, root) }.Where(v => v != null).Select(v => v!).ToList(),
                Snis = Str(new[] { "config", "sni" }, root) is { } sni ? new[] { sni } : Array.Empty<string>()
            };
        }
        catch (JsonException) { return Empty; }
    }
}
