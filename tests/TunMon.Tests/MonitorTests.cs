/*
 * Runs the tunnel monitor and its probers against a LoopbackServer that answers from the _served
 * dictionary, so no outside network is needed. StartAsync wires the monitor as the program does.
 * Each end-to-end test then disposes the monitor and stops both engines in finally, so no engine
 * process outlives the test. The prober tests change _served between probes to make endpoints
 * fail: a removed key is answered with 404, as the asserted "HTTP 404" error shows. The dictionary
 * is locked while it changes because the server reads it.
 */
using TunMon.Core;

namespace TunMon.Tests;

/// <summary>
/// xUnit runs classes in the same collection one after another, so these tests never start engines
/// alongside the other tests of that collection.
/// </summary>
[Collection("engines")]
public sealed class MonitorTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temp folder as the app root, so tests share no status,
    /// journal or config files.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("tunmon-monitor-").FullName;
    /// <summary>
    /// The answers the probes expect: an empty body for the 204 check, a trace body whose ip= line
    /// is read as the exit address, and a JSON resolver answer.
    /// </summary>
    private readonly Dictionary<string, byte[]> _served = new()
    {
        ["generate_204"] = [],
        ["trace"] = "fl=1\nip=203.0.113.10\nts=1\n"u8.ToArray(),
        ["dns"] = """{"dns":{"ip":"198.51.100.53","geo":"United States - Cloudflare, Inc."}}"""u8.ToArray(),
    };

    public void Dispose()
    {
        // An incident's slow parts may still be writing for a moment.
        try { Directory.Delete(_root, recursive: true); } catch (IOException) { }
    }

    /// <summary>
    /// Points the engine root at EngineTests.Stubs and each probe URL at a key of _served on the
    /// loopback server.
    /// </summary>
    private static Settings SettingsFor(LoopbackServer server) => new()
    {
        V2rayNRoot = EngineTests.Stubs,
        Probe204Url = new Uri(server.Base, "generate_204").ToString(),
        EgressUrl = new Uri(server.Base, "trace").ToString(),
        DnsCheckUrl = new Uri(server.Base, "dns").ToString(),
    };

    /// <summary>The monitor as the program makes it: configs imported, both engines started, then watching.</summary>
    private async Task<(TunnelMonitor, CoreSupervisor, EventJournal, AppPaths)> StartAsync(Settings settings)
    {
        var paths = new AppPaths(_root);
        var journal = new EventJournal(paths);
        var configs = new ConfigStore(paths, settings);
        // The import must succeed before the engines start, since they run the imported configs.
        Assert.True(configs.ImportValidated().Success);
        var cores = new CoreSupervisor(settings, paths);
        var monitor = new TunnelMonitor(paths, settings, configs, cores, journal, new IncidentWriter(paths, configs, cores, journal, settings));
        // The engines are started with RestartAll before Start, so the monitor's first checks see
        // running processes.
        await cores.RestartAsync(RecoveryAction.RestartAll);
        monitor.Start();
        return (monitor, cores, journal, paths);
    }

    [Fact]
    public async Task MonitorPublishesAndRunsEachCommandAsTheProgramJoinsIt()
    {
        using var server = new LoopbackServer(_served);
        var (monitor, cores, journal, paths) = await StartAsync(SettingsFor(server));
        try
        {
            // Waits until both engines report a pid and the status file exists, so the commands
            // below act on a running monitor.
            await CoreTypesTests.Until(() => monitor.Latest is { Xray.Pid: not null, Singbox.Pid: not null } && File.Exists(paths.StatusFile));
            Assert.Contains("\"xray\"", File.ReadAllText(paths.StatusFile));

            // The pids are taken before the restart, so the checks below prove both processes were
            // replaced and not just that the event was journalled.
            var before = (cores.Pid(CoreKind.Xray), cores.Pid(CoreKind.Singbox));
            await monitor.ManualRestartAsync();
            Assert.Contains(journal.Recent(20), e => e.Type == "manual_restart");
            Assert.NotEqual(before.Item1, cores.Pid(CoreKind.Xray));
            Assert.NotEqual(before.Item2, cores.Pid(CoreKind.Singbox));

            // CaptureNowAsync returns the path of the folder it wrote.
            Assert.True(Directory.Exists(await monitor.CaptureNowAsync()));

            // Turning verbose on both rewrites the xray config, which then holds "info", and saves
            // the flag to the settings file.
            await monitor.SetVerboseAsync(true);
            Assert.Contains("\"info\"", File.ReadAllText(paths.XrayConfig));
            Assert.True(Settings.Load(paths.SettingsFile).VerboseLogging);
            Assert.Equal((true, "Imported and restarted."), await monitor.ReimportAsync());
            monitor.AcknowledgeExposure();
            // Recent lists the newest events first, so the three actions appear in reverse of the
            // order they were made. The filter drops any other events.
            Assert.Equal(["exposure_acknowledged", "config_imported", "verbose_on"],
                journal.Recent(30).Select(e => e.Type).Where(t => t is "verbose_on" or "config_imported" or "exposure_acknowledged"));

            // After StopAsync the snapshot state, both engines and the journal must all show the
            // stop.
            await monitor.StopAsync();
            Assert.Equal(HealthState.Stopped, monitor.Latest!.State);
            Assert.False(cores.IsRunning(CoreKind.Xray) || cores.IsRunning(CoreKind.Singbox));
            Assert.Contains(journal.Recent(20), e => e.Type == "shutdown");
        }
        finally
        {
            // Runs even when an assertion fails, so engine processes are always stopped.
            monitor.Dispose();
            await cores.StopAllAsync();
        }
    }

    [Fact]
    public async Task MonitorTellsTheUserWhatThisMachinesNetworkShows()
    {
        using var server = new LoopbackServer(_served);
        var settings = SettingsFor(server);
        // Zero removes the wait before an offline notice, so either notice can arrive within the
        // timeout below.
        settings.OfflineNotifyAfterS = 0;
        var (monitor, cores, journal, _) = await StartAsync(settings);
        var told = new TaskCompletionSource<(string, string)>();
        // TrySetResult keeps only the first notification; later ones are ignored rather than
        // throwing.
        monitor.Notify += (title, body, _) => told.TrySetResult((title, body));
        try
        {
            // No sing-box TUN comes up here: once the start-up grace is over the tunnel is shown
            // exposed, or offline on a machine without a network link.
            var (title, body) = await told.Task.WaitAsync(TimeSpan.FromSeconds(60));
            // Which title arrives depends on whether this machine has a network link.
            Assert.Contains(title, new[] { "Traffic is leaking", "Tunnel offline" });
            await CoreTypesTests.Until(() => monitor.Latest?.State is HealthState.Exposed or HealthState.Offline);
            // The notice body must match the Happening text that Diagnostician derives from the
            // same snapshot and recent journal.
            Assert.Equal(Diagnostician.For(monitor.Latest!, journal.Recent(50))!.Happening, body);
        }
        finally
        {
            monitor.Dispose();
            await cores.StopAllAsync();
        }
    }

    [Fact]
    public async Task RemoteProbeReadsLatencyAndExitAndCountsFailuresOnlyWhenBothFail()
    {
        using var server = new LoopbackServer(_served);
        using var prober = new RemoteProber(SettingsFor(server));

        // With every endpoint served, the probe is reachable and timed, and it reads the exit
        // address from the trace body's ip= line.
        var ok = await prober.ProbeAsync("203.0.113.10", default);
        Assert.True(ok.Reachable);
        Assert.NotNull(ok.LatencyMs);
        Assert.Equal("203.0.113.10", ok.EgressIp);

        lock (_served) _served.Remove("trace");
        // With trace gone the 204 still answers, so the probe stays reachable and the failure
        // count stays 0.
        Assert.Equal((true, 0), await Failures());   // the 204 alone is an answer
        lock (_served) _served.Remove("generate_204");
        // With both endpoints gone the probe fails and the count climbs by one per call: 1, then
        // 2.
        Assert.Equal((false, 1), await Failures());
        Assert.Equal((false, 2), await Failures());
        Assert.Equal("HTTP 404", (await prober.ProbeAsync(null, default)).Error);

        // The is var pattern always matches; it only names the probe so both fields can be
        // returned.
        async Task<(bool, int)> Failures() =>
            await prober.ProbeAsync(null, default) is var p ? (p.Reachable, p.ConsecutiveFailures) : default;
    }

    [Fact]
    public async Task ExitMismatchesCountAsTheProbersCommentSays()
    {
        using var server = new LoopbackServer(_served);
        using var prober = new RemoteProber(SettingsFor(server));
        var counts = new List<int>();
        // The expected exit is always "A"; a null round removes the trace endpoint instead of
        // serving an address.
        foreach (var exit in new[] { "A", "B", "B", null, "B" })
        {
            lock (_served)
                if (exit is null) _served.Remove("trace");
                else _served["trace"] = System.Text.Encoding.ASCII.GetBytes($"ip={exit}\n");
            counts.Add((await prober.ProbeAsync("A", default)).ConsecutiveMismatches);
        }
        // Only a differing exit adds to the count: A gives 0 and each B adds one. The round with
        // no trace leaves the count at 2 rather than resetting it.
        Assert.Equal([0, 1, 2, 2, 3], counts);
    }

    [Fact]
    public async Task DnsProbeReadsTheResolverAndReportsAnUnreachableSourceAsAnError()
    {
        using var server = new LoopbackServer(_served);
        using var dns = new DnsProber(SettingsFor(server));
        // The resolver's IP and org are read from the dns object of the served JSON.
        var answer = await dns.ProbeAsync(default);
        Assert.Equal(("198.51.100.53", "United States - Cloudflare, Inc.", null), (answer.ResolverIp, answer.ResolverOrg, answer.Error));

        // FreePort gives a port with nothing listening, so the request can't connect.
        using var unreachable = new DnsProber(new Settings { DnsCheckUrl = $"http://127.0.0.1:{LoopbackServer.FreePort()}/json" });
        var failed = await unreachable.ProbeAsync(default);
        Assert.Null(failed.ResolverOrg);
        // The connection failure comes back in Error rather than as an exception.
        Assert.False(string.IsNullOrEmpty(failed.Error));
    }
}
