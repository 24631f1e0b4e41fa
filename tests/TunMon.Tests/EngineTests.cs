/*
 * Runs the config store, the core supervisor and the incident writer against the stub v2rayN tree
 * found above the test binaries. Each test gets a fresh data directory. Import is checked both
 * with a passing validation and with the sing-box program removed. The supervisor is taken through
 * start, a targeted restart, an external kill and a stop. Incident capture is checked for its
 * bundle files and for keeping only the newest folders.
 */
using System.Diagnostics;
using System.Text.Json;
using TunMon.Core;

namespace TunMon.Tests;

/// <summary>The engines' tests share the stand-in sing-box's fixed Clash API port, so they run one at a time.</summary>
[CollectionDefinition("engines", DisableParallelization = true)]
public sealed class EnginesCollection;

[Collection("engines")]
public sealed class EngineTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("tunmon-engines-").FullName;
    private readonly AppPaths _paths;
    private readonly Settings _settings;

    public EngineTests()
    {
        // Data goes in a "data" subfolder so the broken tree copied to _root/v2rayN sits beside
        // it.
        _paths = new AppPaths(Path.Combine(_root, "data"));
        _settings = new Settings { V2rayNRoot = Stubs };
    }

    /// <summary>stubs/v2rayN of this checkout, found upwards from the test binaries.</summary>
    internal static string Stubs
    {
        get
        {
            // This walks up parent directories until stubs/v2rayN exists. Reaching the filesystem
            // root with no match ends in a NullReferenceException.
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir!.FullName, "stubs", "v2rayN"))) dir = dir.Parent;
            return Path.Combine(dir.FullName, "stubs", "v2rayN");
        }
    }

    public void Dispose()
    {
        // An incident's slow parts may still be writing for a moment.
        try { Directory.Delete(_root, recursive: true); } catch (IOException) { }
    }

    [Fact]
    public void ReimportWritesValidatedConfigsAndKeepsThemWhenValidationFails()
    {
        var configs = new ConfigStore(_paths, _settings);
        var (ok, info, message) = configs.ImportValidated();

        Assert.True(ok, message);
        Assert.Contains("Configuration OK.", message);
        Assert.Equal(("203.0.113.10", 443, "vless", "reality", "www.example.com"),
            (info!.ServerAddress, info.ServerPort, info.Protocol, info.Security, info.Sni));
        // The expected egress equals the server address here because the stub server address is an
        // IP literal.
        Assert.Equal((2, 10808, "203.0.113.10"), (info.XrayRuleCount, info.ProxyPort, info.ExpectedEgressIp));
        Assert.Equal(info, JsonSerializer.Deserialize<ImportInfo>(File.ReadAllText(_paths.ImportInfoFile)));
        // The written sing-box config's first outbound must point at the proxy port, 10808.
        Assert.Equal(10808, (int)System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(_paths.SingboxConfig))!["outbounds"]![0]!["server_port"]!);
        // The bytes are kept so the failed import below can be shown to leave all three files
        // untouched.
        var before = new[] { _paths.XrayConfig, _paths.SingboxConfig, _paths.ImportInfoFile }.Select(File.ReadAllBytes).ToList();

        var broken = Path.Combine(_root, "v2rayN");
        CopyTree(Stubs, broken);
        // With sing-box removed, validation fails at process start, giving the runner's "couldn't
        // be started" message.
        File.Delete(Path.Combine(broken, "bin", "sing_box", "sing-box.exe"));
        var configsWithoutSingbox = new ConfigStore(_paths, new Settings { V2rayNRoot = broken });
        var (failed, _, why) = configsWithoutSingbox.ImportValidated();

        Assert.False(failed);
        Assert.Contains("couldn't be started", why);
        // Byte-equal files and an unchanged Current show that a failed validation keeps the
        // previous configs and import info.
        Assert.Equal(before, new[] { _paths.XrayConfig, _paths.SingboxConfig, _paths.ImportInfoFile }.Select(File.ReadAllBytes));
        Assert.Equal(info, configsWithoutSingbox.Current);
    }

    [Fact]
    public async Task SupervisorStartsBothAndReportsOnlyAnExitItDidNotAskFor()
    {
        // The cores need imported configs before they can start.
        Assert.True(new ConfigStore(_paths, _settings).ImportValidated().Success);
        var cores = new CoreSupervisor(_settings, _paths);
        var lines = new List<(CoreKind, string)>();
        var exits = new List<(CoreKind, int)>();
        // The handlers may run on other threads, so they add under a lock, and the test reads
        // under the same lock.
        cores.Line += (k, l) => { lock (lines) lines.Add((k, l)); };
        cores.UnexpectedExit += (k, c) => { lock (exits) exits.Add((k, c)); };
        try
        {
            await cores.RestartAsync(RecoveryAction.RestartAll);
            Assert.True(cores.IsRunning(CoreKind.Xray) && cores.IsRunning(CoreKind.Singbox));
            Assert.NotNull(cores.StartedUtc(CoreKind.Singbox));
            await CoreTypesTests.Until(() => { lock (lines) return lines.Select(l => l.Item1).Distinct().Count() == 2; });
            Assert.Contains(cores.Logs[CoreKind.Xray].Tail(5), l => l.Contains("started with"));
            Assert.Contains(cores.Logs[CoreKind.Singbox].Tail(5), l => l.Contains("started with"));

            var xrayPid = cores.Pid(CoreKind.Xray)!.Value;
            // A restart the supervisor asks for replaces the process with a new pid, and the old
            // exit must not raise UnexpectedExit.
            await cores.RestartAsync(RecoveryAction.RestartXray);
            Assert.NotEqual(xrayPid, cores.Pid(CoreKind.Xray));
            Assert.Empty(exits);

            // A kill from outside is an exit the supervisor did not ask for. It must be reported
            // once with a nonzero code, and the pid must be cleared.
            Process.GetProcessById(cores.Pid(CoreKind.Xray)!.Value).Kill();
            await CoreTypesTests.Until(() => { lock (exits) return exits.Count > 0; });
            Assert.Equal(CoreKind.Xray, exits.Single().Item1);
            Assert.NotEqual(0, exits.Single().Item2);
            Assert.False(cores.IsRunning(CoreKind.Xray));
            Assert.Null(cores.Pid(CoreKind.Xray));
        }
        finally { await cores.StopAllAsync(); }
        Assert.False(cores.IsRunning(CoreKind.Singbox));
        // The pause gives any late exit event time to arrive. Single then shows that StopAllAsync
        // raised no second report.
        await Task.Delay(300);
        Assert.Single(exits);
    }

    [Fact]
    public async Task CaptureWritesTheBundleAndKeepsTheNewest()
    {
        // With a limit of 2 and two old folders, a new capture should leave itself and the newer
        // old folder.
        _settings.IncidentsKeep = 2;
        foreach (var old in new[] { "20000101-000000-old", "20000102-000000-old" })
            Directory.CreateDirectory(Path.Combine(_paths.Incidents, old));
        var configs = new ConfigStore(_paths, _settings);
        configs.ImportValidated();
        var journal = new EventJournal(_paths);
        journal.Record("link_down", Severity.Warn, "Network link lost.");
        var cores = new CoreSupervisor(_settings, _paths);
        // This line must come back in the captured xray-tail.log.
        cores.Logs[CoreKind.Xray].Write("xray says hello");

        var dir = new IncidentWriter(_paths, configs, cores, journal, _settings)
            .Capture("manual", "Manual capture", "{\"state\":\"offline\"}", null, "stage Idle");

        // The slow parts are written in the background; the network dump comes last.
        await CoreTypesTests.Until(() => Directory.GetFiles(dir, "wlan.txt*").Length > 0);
        foreach (var file in new[] { "summary.md", "status.json", "events.jsonl", "xray-tail.log", "singbox-tail.log", "xray.masked.json" })
            Assert.True(File.Exists(Path.Combine(dir, file)), file);
        Assert.Contains("Network link lost.", File.ReadAllText(Path.Combine(dir, "summary.md")));
        Assert.Contains("xray says hello", File.ReadAllText(Path.Combine(dir, "xray-tail.log")));
        // Folder names start with a timestamp, so a descending sort puts the new capture first.
        Assert.Equal([Path.GetFileName(dir), "20000102-000000-old"],
            Directory.GetDirectories(_paths.Incidents).Select(Path.GetFileName).OrderDescending());
    }

    /// <summary>
    /// Paths are mapped by string replacement of the source prefix, which keeps the relative
    /// layout.
    /// </summary>
    private static void CopyTree(string from, string to)
    {
        foreach (var dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(dir.Replace(from, to));
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            File.Copy(file, file.Replace(from, to));
    }
}
