/*
 * Tests the start-up helpers on temp folder trees and plain inputs. The helpers cover finding a
 * data folder, deciding whether to install, and classifying and wording conflicting processes.
 * They also cover reading and clearing the system proxy, loading settings, the engine log writer
 * and the DNS part of the generated sing-box config. Tree builds empty files at relative paths
 * under one temp root per test, which Dispose deletes.
 */
using TunMon.Core;
using TunMon.Core.Setup;

namespace TunMon.Tests;

/// <summary>The start-up helpers, the engine log writer and the generated sing-box config.</summary>
public sealed class SetupTests : IDisposable
{
    /// <summary>
    /// Relative locations of the three files a usable install needs, used to build the trees below.
    /// </summary>
    private static readonly string Xray = Path.Combine("bin", "xray", "xray.exe");
    private static readonly string Singbox = Path.Combine("bin", "sing_box", "sing-box.exe");
    private static readonly string Config = Path.Combine("binConfigs", "config.json");

    private readonly string _root = Directory.CreateTempSubdirectory("tunmon-setup-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>Creates folder <paramref name="name"/> under the temp root holding the given relative files.</summary>
    private string Tree(string name, params string[] files)
    {
        string dir = Path.Combine(_root, name);
        Directory.CreateDirectory(dir);
        foreach (var f in files)
        {
            // Parent folders are created first, since File.WriteAllText doesn't create them.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, f))!);
            File.WriteAllText(Path.Combine(dir, f), "");
        }
        return dir;
    }

    [Fact]
    public void LocatorPicksTheFirstFolderHoldingAllThreeFiles()
    {
        string partial = Tree("partial", Xray, Config);
        string full = Tree("full", Xray, Singbox, Config);

        // The flags tell which of the files exist: here all but sing-box.
        Assert.Equal(new V2rayNInstall(partial, true, false, true), V2rayNLocator.Inspect(partial));
        // Folders are tried in order: missing and partial are skipped, so full is returned.
        Assert.Equal(full, V2rayNLocator.FindFirstUsable([Path.Combine(_root, "missing"), partial, full])?.Root);
        Assert.Null(V2rayNLocator.FindFirstUsable([Path.Combine(_root, "missing"), partial]));
    }

    [Theory]
    [InlineData("xray", "bin/xray", true)]
    [InlineData("config", "", true)]
    [InlineData("xray", "bin/xray/deep", false)]
    [InlineData("xray", " ", false)]
    public void ResolveDataRootWalksUpAtMostTwoFolders(string holds, string chosen, bool found)
    {
        // root holds either the xray exe under bin/xray or the config file at its top.
        string root = Tree("v2rayN", holds == "xray" ? Xray : Config);
        // A " " row passes a blank path through unchanged; other rows name a subfolder under root.
        string pick = chosen == " " ? chosen : Path.Combine(root, chosen.Replace('/', Path.DirectorySeparatorChar));
        // A blank pick has nothing to create, so root is created instead.
        Directory.CreateDirectory(pick.Trim() == "" ? root : pick);

        // From bin/xray, two folders up reach root; from bin/xray/deep that takes three, so the
        // result is null. The blank path resolves to nothing.
        Assert.Equal(found ? root : null, V2rayNLocator.ResolveDataRoot(pick));
    }

    /// <summary>
    /// The first two rows offer: a single-file build, a null or empty data folder, the box ticked
    /// and nothing installed yet. Each other row changes one of these and gets no offer.
    /// </summary>
    [Theory]
    [InlineData(true, null, true, false, true)]
    [InlineData(true, "", true, false, true)]
    [InlineData(false, null, true, false, false)]
    [InlineData(true, "D:\\data", true, false, false)]
    [InlineData(true, null, false, false, false)]
    [InlineData(true, null, true, true, false)]
    public void InstallIsOfferedOnlyToAnUninstalledSingleFileBuildTheUserTicked(bool singleFile, string? data, bool ticked, bool installed, bool offer) =>
        Assert.Equal(offer, Installer.ShouldInstall(singleFile, data, ticked, installed));

    /// <summary>
    /// Paths sit under the temp root, with root/v2rayN as the v2rayN folder and root/live as an
    /// extra engine folder. v2rayN2 only starts with the same name and is classed as elsewhere, and
    /// a null path is unknown.
    /// </summary>
    [Theory]
    [InlineData("v2rayN", "v2rayN/v2rayN.exe", ConflictKind.V2rayN)]
    [InlineData("xray", "v2rayN/bin/xray/xray.exe", ConflictKind.EngineInV2rayNFolder)]
    [InlineData("sing-box", "live/bin/sing-box.exe", ConflictKind.EngineInV2rayNFolder)]
    [InlineData("xray", "v2rayN2/xray.exe", ConflictKind.EngineElsewhere)]
    [InlineData("xray", null, ConflictKind.EngineUnknownPath)]
    public void ClassifyCreditsEnginesInsideAV2rayNFolder(string name, string? path, ConflictKind kind)
    {
        var info = Coexistence.Classify(7, name, path is null ? null : Path.Combine(_root, path),
            Path.Combine(_root, "v2rayN"), [Path.Combine(_root, "live")]);
        Assert.Equal(kind, info.Kind);
    }

    [Fact]
    public void PromptListsEachConflictWithWhereItLivesAndWhatClosingDoes()
    {
        // Called without extra folders, on paths that need not exist.
        var elsewhere = Coexistence.Classify(7, "xray", "/opt/other/xray.exe", "/opt/v2rayN");
        var unknown = Coexistence.Classify(8, "sing-box", null, "/opt/v2rayN");

        string prompt = Coexistence.BuildPrompt([elsewhere, unknown]);

        // Each conflict is a bullet line with its process id and path, or "location unknown", then
        // its consequence on the next line, indented three spaces.
        Assert.Contains($"• xray (process 7), /opt/other/xray.exe{Environment.NewLine}   {elsewhere.Consequence}", prompt);
        Assert.Contains($"• sing-box (process 8), location unknown{Environment.NewLine}   {unknown.Consequence}", prompt);
        Assert.EndsWith("Choose No and TunMon will exit without closing anything.", prompt);
    }

    [Theory]
    [InlineData("127.0.0.1:10808", "|127.0.0.1|10808")]
    [InlineData("http=127.0.0.1:1080; HTTPS=http://localhost:1080/", "http|127.0.0.1|1080 https|localhost|1080")]
    [InlineData("[::1]:1080", "|::1|1080")]
    [InlineData("[::1]", "|[::1]|")]
    [InlineData("proxy:99999", "|proxy:99999|")]
    [InlineData(" ", "")]
    public void ParseSplitsProxyListsIntoProtocolHostAndPort(string server, string expected) =>
        Assert.Equal(expected, string.Join(" ", SystemProxy.Parse(server).Select(e => $"{e.Protocol}|{e.Host}|{e.Port}")));

    /// <summary>
    /// Cleared only when enabled and every entry is a local address on the given port 10808. Mixed
    /// entries aren't cleared, and the note names the others. A disabled proxy, or one naming only
    /// another proxy, gives no outcome.
    /// </summary>
    [Theory]
    [InlineData(false, "127.0.0.1:10808", null, null)]
    [InlineData(true, "127.0.0.1:10808", true, "Disabled the Windows system proxy (127.0.0.1:10808) left by v2rayN")]
    [InlineData(true, "http=localhost:10808;https=corp:8080", false, "but also at other proxies (https=corp:8080)")]
    [InlineData(true, "corp:8080", null, null)]
    public void EvaluateClearsOnlyAProxyThatIsOursAlone(bool enabled, string server, bool? cleared, string? note)
    {
        var outcome = SystemProxy.Evaluate(enabled, server, 10808);
        Assert.Equal(cleared, outcome?.Cleared);
        if (note != null) Assert.Contains(note, outcome!.Description);
    }

    [Fact]
    public void SettingsWithAHandEditMistakeRunOnDefaultsAndAreKeptBeside()
    {
        // The trailing comma makes the JSON invalid.
        string path = Path.Combine(_root, "settings.json"), edited = "{ \"VerboseLogging\": true, }";
        File.WriteAllText(path, edited);
        // The invalid file loads as defaults, so its true isn't applied, and its text is kept
        // unchanged at the same path plus .bad.
        Assert.False(Settings.Load(path).VerboseLogging);
        Assert.Equal(edited, File.ReadAllText(path + ".bad"));
    }

    [Fact]
    public void CoreLogGroupsLinesDifferingOnlyInDigitsAndStripsColour()
    {
        string file;
        using (var log = new CoreLogWriter(Path.Combine(_root, "core"), "sing-box"))
        {
            // The colour escapes are stripped, so all three lines differ only in digits and form
            // one group.
            log.Write("\e[31mERROR\e[0m conn 1 reset after 12ms");
            log.Write("ERROR conn 2 reset after 340ms");
            log.Write("\e[31mERROR\e[0m conn 3 reset after 5ms");

            Assert.Equal(new[] { "ERROR conn 1 reset after 12ms", "    ... previous line repeated 2 more time(s) (so far)" },
                log.Tail(10).Select(l => l.StartsWith(' ') ? l : l[13..]));
            log.Write("started");
            // Once another line or Dispose ends the group, the file holds the final count without
            // "so far", and its repeat line also carries the time prefix.
            file = log.CurrentFile;
        }
        // Each written line starts with "HH:mm:ss.fff ".
        Assert.Equal(new[] { "ERROR conn 1 reset after 12ms", "    ... previous line repeated 2 more time(s)", "started" },
            File.ReadAllLines(file).Select(l => l[13..]));
    }

    [Theory]
    [InlineData(" VPN.Example.COM. ", "vpn.example.com")]
    [InlineData("[2001:db8::1]", null)]
    [InlineData(null, null)]
    public void SingboxResolvesOnlyAHostNameServerDirectly(string? server, string? host)
    {
        // Only serverAddress varies; the port and paths are fixed.
        var config = SingboxConfigGenerator.Generate(10808, "xray.exe", "sing-box.exe", "cache.db", serverAddress: server);
        var dns = config["dns"]!;

        // A host name adds a second, direct DNS server; a bracketed IP literal or no address keeps
        // just one.
        Assert.Equal(host is null ? 1 : 2, dns["servers"]!.AsArray().Count);
        Assert.Equal(host is null ? null : "direct_dns", (string?)config["route"]!["default_domain_resolver"]);
        // The rule names the host trimmed, lowercased and without its trailing dot, and there are
        // no rules without a host.
        Assert.Equal(host is null ? null : $$"""[{"domain":["{{host}}"],"server":"direct_dns"}]""", dns["rules"]?.ToJsonString());
        if (host != null) Assert.Equal("direct_dns", (string?)dns["servers"]![1]!["tag"]);
    }
}
