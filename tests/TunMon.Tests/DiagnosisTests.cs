/*
 * Tests the diagnosis and redaction layer. It checks the exported report zip, the copy-details
 * text after the Redactor, Diagnostician.For's verdict for each health family, and the Redactor's
 * rewriting of hosts, IPs, SSIDs, user and computer names, share links and key-like tokens. Snap
 * builds a snapshot whose import info, probes and local checks all carry the same constants, so
 * the tests can search output for any leak of them. Event builds warn-level journal events dated a
 * given number of minutes before the fixed time T.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;
using TunMon.Core;

namespace TunMon.Tests;

public class DiagnosisTests : IDisposable
{
    /// <summary>
    /// These values are what every leak check searches for. Exit is used as the probe's egress, the
    /// snapshot's exit and the import's expected egress.
    /// </summary>
    const string Host = "vpn.example.org", Exit = "127.0.0.7", Wifi = "CafeNet", Sni = "cdn.example.net", User = "Alice";
    /// <summary>
    /// The link embeds Host and Sni, so redaction must replace the whole link, not just the values
    /// inside it.
    /// </summary>
    const string Link = "vless://0f8e2a71-3c44-4b1d-9e6a-5a0c7d2e9b13@vpn.example.org:443?sni=cdn.example.net#home";
    static readonly DateTime T = new(2025, 1, 1, 12, 0, 0, DateTimeKind.Utc);
    private readonly string _root = Directory.CreateTempSubdirectory("tunmon-diag-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    static MonitorSnapshot Snap(HealthState state, string? reason, string? otherVpn = null, bool paused = false) => new(
        T, state, reason, "detail", T.AddMinutes(-1),
        new LocalChecks(true, true, true, true, 7, 1500, true, true, "Wi-Fi", "127.0.0.3", "127.0.0.4", false, otherVpn),
        Wifi, new RemoteProbe(T, true, 90, Exit, 0, 0, null), new DnsProbe(T, "127.0.0.5", "Cloudflare, Inc.", null), Exit,
        new CoreStatus(41, 60), new CoreStatus(42, 60), paused, paused ? "Paused" : "Idle", paused ? 5 : 0, null, 0, 0, 0,
        null, [], [], false, false,
        new ImportInfo(T, "x", null, Exit, Host, 443, "vless", "reality", Sni, 4, 1500, "127.0.0.1:9090", 10808, "generated"), null);

    /// <summary>
    /// The data object goes through the JSON serializer into a JsonNode, so diagnosis code sees it
    /// as parsed JSON.
    /// </summary>
    static JournalEvent Event(string type, string msg, object data, int minutesAgo = 1) =>
        new(new DateTimeOffset(T.AddMinutes(-minutesAgo)), type, "warn", msg, JsonNode.Parse(System.Text.Json.JsonSerializer.Serialize(data)));

    [Fact]
    public void ExportReport_ZipHoldsEveryPartAndNoPersonalValue()
    {
        // The data lives under a "data" subfolder so the export target "out" is a separate
        // directory.
        var paths = new AppPaths(Path.Combine(_root, "data"));
        File.WriteAllText(paths.StatusFile, EventJournal.Serialize(Snap(HealthState.Protected, null).ToStatusDocument(paths)));
        new EventJournal(paths).Record("link_down", "warn", $"Network link lost (Wi-Fi, {Wifi}).", new { adapter = "Wi-Fi", ssid = Wifi, ip = "127.0.0.3" });
        // This hand-written older event file holds the raw share link and a profile path with the
        // user name upper-cased. The context lists that name in its original case, so the match
        // must ignore case.
        File.WriteAllText(Path.Combine(paths.Logs, "events-2000-01-01.jsonl"),
            $$$"""{"ts":"2000-01-01T10:00:00+00:00","type":"config_imported","severity":"info","msg":"Imported {{{Link}}} from C:\\Users\\{{{User.ToUpperInvariant()}}}\\v2rayN","data":{"server_address":"{{{Host}}}","sni":"{{{Sni}}}"}}""" + "\n");
        var incident = Directory.CreateDirectory(Path.Combine(paths.Incidents, "20000101-100000-egress_mismatch")).FullName;
        File.WriteAllText(Path.Combine(incident, "summary.md"), $"# Incident: exit {Exit} on {Wifi}, server {Host}");
        File.WriteAllText(Path.Combine(incident, "status.json"), File.ReadAllText(paths.StatusFile));
        File.WriteAllText(Path.Combine(incident, "events.jsonl"), $"{{\"msg\":\"{Link}\"}}\n");

        // The context passed in lists only user names. Host, exit IP, SSID and SNI still must not
        // appear, so the exporter has to find them in the exported data itself.
        var result = ReportExporter.Export(paths, new RedactionContext { UserNames = [User] }, Path.Combine(_root, "out"), DateTime.Now);

        Assert.True(result.Ok, result.Message);
        using var zip = ZipFile.OpenRead(result.Path!);
        // Two journal files exist, but only one events.jsonl entry is expected, so the event files
        // are combined. Incident files keep their folder under incidents/.
        Assert.Equal(["about-this-report.txt", "status.json", "events.jsonl", "incidents/20000101-100000-egress_mismatch/summary.md",
            "incidents/20000101-100000-egress_mismatch/status.json", "incidents/20000101-100000-egress_mismatch/events.jsonl"],
            zip.Entries.Select(e => e.FullName));
        var all = string.Join("\n", zip.Entries.Select(e => new StreamReader(e.Open()).ReadToEnd()));
        Assert.Contains("Network link lost", all);
        foreach (var secret in new[] { Host, Exit, Wifi, Sni, User, "vless://", "127.0.0.3" })
            Assert.DoesNotContain(secret, all, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public void CopyDetails_HoldsDiagnosisAndEventsButNoPersonalValue()
    {
        var s = Snap(HealthState.Exposed, Reasons.RouteBypass);
        IReadOnlyList<JournalEvent> recent =
        [
            Event("core_exit", "sing-box exited unexpectedly (code 1).", new { core = "sing-box", exit_code = 1 }),
            Event("link_down", $"Network link lost (Wi-Fi, {Wifi}).", new { ssid = Wifi }, 2),
        ];
        // For an Exposed route-bypass snapshot a diagnosis is expected, hence the null-forgiving
        // operator.
        var d = Diagnostician.For(s, recent)!;

        // The context comes from the snapshot alone, yet the SSID inside an event message must
        // still become <wifi>. The leak loop also requires the current user and machine names to
        // be absent.
        var text = new Redactor(RedactionContext.From(s)).Redact(Diagnostician.ForClaude(s, d, recent, new AppPaths(_root)));

        Assert.Contains(d.LikelyCause, text);
        Assert.Contains(d.Steps[0], text);
        Assert.Contains("sing-box exited unexpectedly (code 1).", text);
        Assert.Contains("Network link lost (Wi-Fi, <wifi>).", text);
        foreach (var secret in new[] { Host, Exit, Wifi, Sni, "127.0.0.3", "127.0.0.4", Environment.UserName, Environment.MachineName })
            Assert.DoesNotContain(secret, text, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Protected, Stopped and an unpaused Starting give no diagnosis. When paused, the expected
    /// advice is to press Restart whatever the state. A named other VPN must show up in the text.
    /// The link-down row expects a drop count taken from the recent events.
    /// </summary>
    public static TheoryData<MonitorSnapshot, bool?, string> Families => new()
    {
        // snapshot, NeedsHelp (null: no diagnosis), a phrase the cause or last step must hold
        { Snap(HealthState.Protected, null), null, "" },
        { Snap(HealthState.Stopped, null), null, "" },
        { Snap(HealthState.Starting, "awaiting_probe"), null, "" },
        { Snap(HealthState.Exposed, Reasons.RouteBypass, "WireGuard"), true, "WireGuard" },
        { Snap(HealthState.Exposed, Reasons.TunMissing, "WireGuard"), true, "WireGuard" },
        { Snap(HealthState.Exposed, Reasons.EgressMismatch, "WireGuard"), true, "WireGuard" },
        { Snap(HealthState.Exposed, Reasons.RouteBypass), false, "restarting the tunnel" },
        { Snap(HealthState.Offline, Reasons.XrayDown), false, "restarting xray" },
        { Snap(HealthState.Offline, Reasons.XrayDown, paused: true), true, "press Restart" },
        { Snap(HealthState.Starting, "awaiting_probe", paused: true), true, "press Restart" },
        { Snap(HealthState.Degraded, Reasons.Slow, paused: true), true, "press Restart" },
        { Snap(HealthState.Offline, Reasons.LinkDown), true, "dropped 2 times" },
    };

    [Theory, MemberData(nameof(Families))]
    public void For_ExplainsEachFamily(MonitorSnapshot s, bool? needsHelp, string phrase)
    {
        // These three events are at 1, 30 and 90 minutes before T. The link-down row expects
        // "dropped 2 times", so not all of them are counted.
        IReadOnlyList<JournalEvent> recent =
        [
            Event("link_down", "", new { ssid = Wifi }),
            Event("link_down", "", new { ssid = Wifi }, 30),
            Event("link_down", "", new { ssid = Wifi }, 90),
        ];
        var d = Diagnostician.For(s, recent);

        Assert.Equal(needsHelp, d?.NeedsHelp);
        // The phrase may sit in the cause or in any step. Rows with no diagnosis skip this check.
        if (d is not null) Assert.Contains(phrase, d.LikelyCause + " " + string.Join(" ", d.Steps));
    }

    /// <summary>
    /// Rows to note: a longer host wins over the SNI it contains. User and computer names match in
    /// any case. The SSID "vps" is replaced as a word. Share link schemes match in any case, and
    /// surrounding quotes stay. A 32-character hex string becomes a token, but one of 31 characters
    /// is left alone.
    /// </summary>
    [Theory]
    [InlineData("server vpn.example.org via 127.0.0.7", "server <vps-host> via <vps-ip>")]
    [InlineData("sni example.org inside vpn.example.org", "sni <sni> inside <vps-host>")]
    [InlineData(@"C:\Users\ALICE\AppData on desktop-1 and DESKTOP-1", @"C:\Users\<user>\AppData on <pc> and <pc>")]
    [InlineData("Wi-Fi vps at 127.0.0.7 via 127.0.0.3", "Wi-Fi <wifi> at <vps-ip> via <local-ip>")]
    [InlineData("link vless://id@vpn.example.org:443?a=1#vps end", "link <share-link> end")]
    [InlineData("'ss://YWVzLTI1Ni1nY206cGFzcw@127.0.0.7:8388' Hysteria2://x", "'<share-link>' <share-link>")]
    [InlineData("id 0f8e2a71-3c44-4b1d-9e6a-5a0c7d2e9b13 key pQ3v_Yx8-Tn2Lm5Kz9Wr4Jb7Hc1Fd6Gs0Ae3Uo8Iy2= ok", "id <token> key <token> ok")]
    [InlineData("hash 0123456789abcdef0123456789abcdef, short 0123456789abcdef0123456789abcde", "hash <token>, short 0123456789abcdef0123456789abcde")]
    public void Redact_ReplacesValuesLinksAndKeys(string text, string expected)
    {
        var context = new RedactionContext
        {
            ServerHosts = ["vpn.example.org"], ExitIps = ["127.0.0.7"], Ssids = ["vps"], LocalAddresses = ["127.0.0.3"],
            UserNames = ["alice"], ComputerNames = ["Desktop-1"], Snis = ["example.org"],
        };

        Assert.Equal(expected, new Redactor(context).Redact(text));
    }
}
