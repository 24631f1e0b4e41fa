/*
 * Tests the core helper types, each in a fresh temporary directory that Dispose deletes. It covers
 * the event journal's writing, reading back and pruning, and the redaction contexts built from its
 * lines and from a serialized status document. It covers the expected-exit tracker's choice
 * between an override, a literal, a resolved and an adopted address under a clock the test moves.
 * It also covers the process runner's failure text and the traffic monitor's streaming against a
 * loopback HTTP server. Until is a polling wait that the engine tests use too; it fails the test
 * once its deadline passes.
 */
using System.Net;
using System.Net.Sockets;
using TunMon.Core;

namespace TunMon.Tests;

public sealed class CoreTypesTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test writes into its own "tunmon-core-"
    /// directory.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("tunmon-core-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void JournalWritesSnakeCaseLinesAndReadsThemBackNewestFirst()
    {
        var paths = new AppPaths(_root);
        var journal = new EventJournal(paths);
        var raised = new List<string>();
        // The assertion below comes straight after the two Record calls with no wait, so the
        // handler must have run once per event, in order, by the time Record returns.
        journal.Recorded += e => raised.Add(e.Type);
        // This import data carries the server host, exit IP and SNI that the redaction context
        // later picks out of the written journal line.
        var info = new ImportInfo(DateTime.UtcNow, "h", null, "203.0.113.10", "vps.example", 443, "vless", "reality",
            "www.example.com", 2, 1500, "127.0.0.1:10814", 10808, "generated");
        journal.Record("config_imported", Severity.Info, "Imported.", info);
        journal.Record("link_down", Severity.Warn, "Network link lost.", new { adapter = "Wi-Fi", ssid = "HomeHotspot" });

        Assert.Equal(["config_imported", "link_down"], raised);
        // The file name uses the local date, so Record is expected to append to the file named for
        // today's local date under paths.Logs.
        var lines = File.ReadAllLines(Path.Combine(paths.Logs, $"events-{DateTime.Now:yyyy-MM-dd}.jsonl"));
        // The context gathers values from both events: host, exit IP and SNI from the import data,
        // and the SSID from the link_down data object.
        var ctx = RedactionContext.FromJournalLines(lines);
        Assert.Equal(["vps.example"], ctx.ServerHosts);
        Assert.Equal(["203.0.113.10"], ctx.ExitIps);
        Assert.Equal(["HomeHotspot"], ctx.Ssids);
        Assert.Equal(["www.example.com"], ctx.Snis);

        // A second journal on the same paths must rebuild its history from the file, not from the
        // first instance's memory.
        var reread = new EventJournal(paths);
        Assert.Equal(["link_down", "config_imported"], reread.Recent(10).Select(e => e.Type));
        Assert.Equal("link_down", Assert.Single(reread.Recent(1)).Type);
    }

    [Fact]
    public void PruneDeletesOldFilesThenOldestEngineLogsOverTheCap()
    {
        var paths = new AppPaths(_root);
        // This local function shadows System.IO.File, which is why the calls inside it are fully
        // qualified. It writes a zero-filled file of the given size and backdates its last write
        // time.
        string File(string dir, string name, int daysOld, int bytes)
        {
            var path = Path.Combine(dir, name);
            System.IO.File.WriteAllBytes(path, new byte[bytes]);
            System.IO.File.SetLastWriteTime(path, DateTime.Now.AddDays(-daysOld));
            return path;
        }
        // The event files are 40 and 1 days old against a 30-day limit. The core logs are 10, 2
        // and 1 days old against a 7-day limit. The two recent logs total 1,400,000 bytes, above
        // the 1 MB cap.
        var oldEvents = File(paths.Logs, "events-2000-01-01.jsonl", 40, 10);
        var newEvents = File(paths.Logs, "events-2000-02-01.jsonl", 1, 10);
        var oldLog = File(paths.CoreLogs, "xray-2000-01-01.log", 10, 10);
        var olderBig = File(paths.CoreLogs, "xray-2000-02-01.log", 2, 700_000);
        var newerBig = File(paths.CoreLogs, "sing-box-2000-02-02.log", 1, 700_000);

        // Expected trace: age deletes the 40-day events file and the 10-day log. The remaining
        // 1,400,000 bytes still exceed the cap, so the 2-day log goes and 700,000 bytes remain.
        // The name of the older log sorts after the newer one's, so the order must come from write
        // time, not from the name.
        new EventJournal(paths).Prune(eventDays: 30, coreLogDays: 7, coreLogMaxMb: 1);

        Assert.False(System.IO.File.Exists(oldEvents));
        Assert.True(System.IO.File.Exists(newEvents));
        Assert.False(System.IO.File.Exists(oldLog));
        Assert.False(System.IO.File.Exists(olderBig));
        Assert.True(System.IO.File.Exists(newerBig));
    }

    [Fact]
    public void StatusDocumentCarriesWhatRedactionReads()
    {
        var paths = new AppPaths(_root);
        // The two 192.168.50.x values are the ones expected back as LocalAddresses.
        var local = new LocalChecks(true, true, true, true, 35, 1500, true, true, "Wi-Fi", "192.168.50.24", "192.168.50.1", false);
        var import = new ImportInfo(DateTime.UtcNow, "h", null, "203.0.113.10", "vps.example", 443, "vless", "reality",
            "www.example.com", 2, 1500, "127.0.0.1:10814", 10808, "generated");
        var latency = new[] { new LatencyPoint(DateTime.UtcNow, 120) };
        var snap = new MonitorSnapshot(DateTime.UtcNow, HealthState.Protected, null, "Traffic exits via 203.0.113.10.",
            DateTime.UtcNow, local, "HomeHotspot", null, null, "203.0.113.10", new CoreStatus(1, 2), new CoreStatus(3, 4),
            false, "Idle", 0, null, 0, 0, 0, null, [], latency, false, false, import, null);

        // Going through Serialize checks the JSON form a status file holds, not the in-memory
        // object.
        var json = EventJournal.Serialize(snap.ToStatusDocument(paths));
        var ctx = RedactionContext.FromStatusJson(json);

        Assert.Equal(["vps.example"], ctx.ServerHosts);
        Assert.Equal(["203.0.113.10"], ctx.ExitIps);
        Assert.Equal(["HomeHotspot"], ctx.Ssids);
        Assert.Equal(["192.168.50.24", "192.168.50.1"], ctx.LocalAddresses);
        Assert.Equal(["www.example.com"], ctx.Snis);
        // The latency point is set in the snapshot, but the status document must leave the history
        // out.
        Assert.DoesNotContain("latency_history", json);
    }

    [Fact]
    public async Task ExpectedExitFollowsOverrideLiteralResolutionAndAdoption()
    {
        var now = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        IPAddress[] answer = [IPAddress.Parse("2001:db8::1"), IPAddress.Parse("203.0.113.20")];
        int lookups = 0;
        // The resolver counts its calls and throws SocketException when the answer list is empty,
        // so the test can make a lookup fail. The clock closure reads now, so changing now moves
        // the tracker's time.
        var tracker = new ExpectedExitTracker((_, _) =>
        {
            lookups++;
            return answer.Length == 0 ? throw new SocketException() : Task.FromResult(answer);
        }, () => now);
        Task<string?> Refresh(string? adopt = null) => tracker.RefreshAsync(null, "203.0.113.5", "vps.example", adopt, default);

        // An override as the first argument is returned as is, and no lookup happens.
        Assert.Equal("198.51.100.1", await tracker.RefreshAsync("198.51.100.1", "203.0.113.5", "vps.example", null, default));
        // A host that is already an IP literal is returned directly, also without a lookup.
        Assert.Equal("203.0.113.9", await tracker.RefreshAsync(null, null, "203.0.113.9", null, default));
        Assert.Equal(0, lookups);
        // Before any successful resolution, Current falls back to the second argument.
        Assert.Equal("203.0.113.5", tracker.Current(null, "203.0.113.5", "vps.example"));

        // The answer lists the IPv6 address first, yet .20 is expected, so the IPv6 entry is
        // passed over.
        Assert.Equal("203.0.113.20", await Refresh());
        Assert.Equal("203.0.113.20", await Refresh());
        Assert.Equal(1, lookups);   // not due yet

        // The clock has not moved, so a new lookup is not due. What changes below is only which
        // address is offered for adoption.
        answer = [IPAddress.Parse("203.0.113.20"), IPAddress.Parse("203.0.113.21")];
        Assert.Equal("203.0.113.20", await Refresh(adopt: "198.51.100.7"));   // not the host's: stays
        Assert.Equal("203.0.113.21", await Refresh(adopt: "203.0.113.21"));   // the server rotated

        answer = [];
        // Ten minutes later a refresh is due, and this lookup throws.
        now = now.AddMinutes(10);
        Assert.Equal("203.0.113.21", await Refresh());   // a failed lookup keeps the last value
        // After Reset the cached value is gone and Current falls back to the second argument
        // again.
        tracker.Reset();
        Assert.Equal("203.0.113.5", tracker.Current(null, "203.0.113.5", "vps.example"));
    }

    [Fact]
    public void ProcessRunnerReportsAMissingProgramAndATimeoutWithoutThrowing()
    {
        // No program exists at this path inside the fresh temp directory. Run must return a
        // nonzero code and a message instead of throwing.
        var (missingCode, missingText) = ProcessRunner.Run(Path.Combine(_root, "nothing-here"), "", null);
        Assert.NotEqual(0, missingCode);
        Assert.Contains("couldn't be started", missingText);

        var started = DateTime.UtcNow;
        // This relies on a sleep program on the PATH. The 5-second bound shows Run returns soon
        // after its 300 ms timeout rather than waiting the full 10 seconds.
        var (slowCode, slowText) = ProcessRunner.Run("sleep", "10", "", timeoutMs: 300);
        Assert.NotEqual(0, slowCode);
        Assert.Contains("didn't finish", slowText);
        Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task TrafficMonitorKeepsSamplesAndReportsARepeatedRejectionOnce()
    {
        // Two newline-delimited JSON objects on the "traffic" path; each is expected to become one
        // sample in History.
        var served = new Dictionary<string, byte[]> { ["traffic"] = "{\"up\":10,\"down\":20}\n{\"up\":30,\"down\":40}\n"u8.ToArray() };
        using var server = new LoopbackServer(served);
        // The short retry delays let reconnect attempts happen within the test's waits.
        using var traffic = new TrafficMonitor { Endpoint = server.Base.Authority, RetryDelay = TimeSpan.FromMilliseconds(50), AuthRetryDelay = TimeSpan.FromMilliseconds(50) };
        var rejections = new List<int>();
        traffic.AuthRejected += rejections.Add;
        using var cts = new CancellationTokenSource();
        var run = traffic.RunAsync(cts.Token);

        await Until(() => traffic.History().Count >= 2);
        Assert.Equal([(10L, 20L), (30L, 40L)], traffic.History().Take(2).Select(t => (t.UpBps, t.DownBps)));

        server.MissingStatus = 401;
        // The server reads the table under a lock on the same dictionary, so the removal locks it
        // too. From here on, every request gets 401.
        lock (served) served.Remove("traffic");
        await Until(() => rejections.Count > 0);
        // Half a second allows several 50 ms retries, each rejected. The single-entry assertion
        // below then shows a repeated 401 is reported only once.
        await Task.Delay(500);
        cts.Cancel();
        // Awaiting run without an exception shows RunAsync ends normally when cancelled.
        await run;
        Assert.Equal([401], rejections);
    }

    internal static async Task Until(Func<bool> condition, int seconds = 15)
    {
        // The condition is checked before each 50 ms pause. The deadline, 15 seconds by default,
        // turns a condition that never holds into a failing assertion.
        for (var deadline = DateTime.UtcNow.AddSeconds(seconds); !condition(); await Task.Delay(50))
            Assert.True(DateTime.UtcNow < deadline, "timed out waiting");
    }
}
