using System.Diagnostics;
using System.IO;

namespace TunMon.Core;

/// How the Windows *system proxy* matches up with TunMon.
public sealed record ProxyOutcome(bool Cleared, string Description);

public static class SystemProxy
{
    private const string Key = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";

    public sealed record Entry(string? Protocol, string Host, int? Port, string Raw)
    {
        public bool IsLocalOn(int port) =>
            Port == port && (Host == "127.0.0.1" || Host.Equals("localhost", StringComparison.OrdinalIgnoreCase));
    }

    /// ProxyServer is usually one "host:port", but it can carry a list: "http=local:1080;https=local:1080".
    public static IReadOnlyList<Entry> Parse(string? proxyServer)
    {
        var list = new List<Entry>();
        if (string.IsNullOrWhiteSpace(proxyServer)) return list;
        foreach (var raw in proxyServer.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            string? proto = null;
            var rest = raw;
            var eq = rest.IndexOf('=');
            if (eq >= 0) { proto = rest[..eq].Trim().ToLowerInvariant(); rest = rest[(eq + 1)..].Trim(); }
            var scheme = rest.IndexOf("://", StringComparison.Ordinal);
            if (scheme > 0) rest = rest[(scheme + 3)..].TrimEnd('/');
            // IPv6 colons stop splitting host:port only at the last ':'.
            var colon = rest.LastIndexOf(':');
            // A bracketed IPv6 address without a port ends in ']', so it is kept whole;
            // "[::1]:1080" splits into host "::1" and port 1080.
            if (colon > 0 && !rest.EndsWith(']') && int.TryParse(rest[(colon + 1)..], out var port) && port is > 0 and <= 65535)
                list.Add(new Entry(proto, rest[..colon].Trim('[', ']'), port, raw));
            else
                list.Add(new Entry(proto, rest, null, raw));
        }
        return list;
    }

    /// Pure decision when ProxyEnable is on; null when there is nothing to report (off, empty or not ours).
    public static ProxyOutcome? Evaluate(bool enabled, string? proxyServer, int port)
    {
        if (!enabled) return null;
        var entries = Parse(proxyServer);
        // A list with any foreign entry is never cleared, so the user's other proxies stay
        // reachable.
        if (entries.Count == 0 || !entries.Any(e => e.IsLocalOn(port))) return null;   // not ours: leave it alone
        if (entries.All(e => e.IsLocalOn(port)))
            return new ProxyOutcome(true, $"Disabled the Windows system proxy ({proxyServer}) left by v2rayN; the tun captures everything.");
        var others = string.Join(", ", entries.Where(e => !e.IsLocalOn(port)).Select(e => e.Raw));
        return new ProxyOutcome(false, $"Left the Windows system proxy alone ({proxyServer}): it points at TunMon's port but also at other proxies ({others}). " +
            "Turn it off in Windows Settings > Network & internet > Proxy if you don't want it.");
    }

    /// Disable the system proxy only if every entry points at TunMon's local port.
    /// Proxies that also point elsewhere are left alone with a note.
    public static ProxyOutcome? ClearIfPointsTo(int port)
    {
        using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Key, writable: true);
        if (k is null) return null;
        // A missing or non-DWORD ProxyEnable counts as off, so nothing is reported or changed.
        var res = Evaluate(k.GetValue("ProxyEnable") is int on && on != 0,
                           k.GetValue("ProxyServer") as string, port);
        if (res is { Cleared: true })
        {
            // Only the enable flag is cleared; ProxyServer stays, so the user can switch it back
            // on with the same address.
            k.SetValue("ProxyEnable", 0, Microsoft.Win32.RegistryValueKind.DWord);
            // Running sessions read proxy settings from a cache, so the registry write alone may
            // not take effect until the refresh.
            NativeNet.RefreshInternetSettings();
        }
        return res;
    }
}

public sealed record ConflictTarget(Process Process, int Id, DateTime? StartedUtc);

/// <summary>Which program a conflicting TUN belongs to: v2rayN itself, an Xray/sing-box engine inside a
/// v2rayN folder, one elsewhere, or one whose path couldn't be read.</summary>
public enum ConflictKind
{
    /// <summary>
    /// v2rayN's own process, as distinct from an engine it may have launched.
    /// </summary>
    V2rayN,                 // the v2rayN app itself
    EngineInV2rayNFolder,   // an engine (xray/sing-box) that lives in the v2rayN folder: v2rayN's own leftover
    EngineElsewhere,        // an engine binary outside any running v2rayN folder (another app's switch)
    /// <summary>
    /// Used when the engine's path couldn't be read, so its location stays unknown.
    /// </summary>
    EngineUnknownPath,      // we have no path: we can't tell whose engine this is
}

public sealed record ConflictInfo(int Id, string Name, string? Path, ConflictKind Kind)
{
    public string Where => Path ?? "location unknown";

    public string Consequence => Kind switch
    {
        ConflictKind.V2rayN => $"v2rayN at {Path ?? "an unknown location"} will be closed; TunMon then runs your tunnel.",
        ConflictKind.EngineInV2rayNFolder => $"{Name} at {Path} is one of v2rayN's own engines (it is in your v2rayN folder). " +
                                             "It will be stopped; TunMon then runs your tunnel.",
        ConflictKind.EngineElsewhere => $"{Name} at {Path} is NOT in your v2rayN folder, so it looks like another program's engine. " +
                                        "Closing it stops that program's VPN or proxy until you start it again.",
        _ => $"{Name} (Windows wouldn't say where it lives, so TunMon can't tell whose engine it is). " +
             "Closing it may stop another program's VPN or proxy.",
    };
}

public static class Coexistence
{
    /// Processes TunMon must displace: the v2rayN app and the engines whose config it drives (xray, sing-box).
    public static IReadOnlyList<ConflictTarget> FindConflicts(IEnumerable<int> ownPids)
    {
        var own = ownPids.ToHashSet();
        // Process.GetProcessesByName matches names without ".exe"; the own pids are excluded so
        // TunMon never lists its own engines.
        return new[] { "v2rayN", "xray", "sing-box" }
           .SelectMany(Process.GetProcessesByName)
           .Where(p => !own.Contains(p.Id))
           .Select(p => new ConflictTarget(p, p.Id, StartOf(p)))
           .ToList();
    }

    private static DateTime? StartOf(Process p)
    {
        // StartTime throws for processes that have exited or are not accessible; null here later
        // makes Close skip the process.
        try { return p.StartTime.ToUniversalTime(); } catch { return null; }
    }

    /// Describe a single process against the v2rayN folder.
    public static ConflictInfo Describe(Process p, string? v2rayNRoot) =>
        Classify(p.Id, p.ProcessName, PathOf(p), v2rayNRoot);

    /// Pure classification. v2rayN folder match decides engine ownership.
    /// `runningV2rayNFolders` lets us credit engines running beside another live v2rayN.
    public static ConflictInfo Classify(int id, string name, string? path, string? v2rayNRoot, IReadOnlyList<string>? runningV2rayNFolders = null)
    {
        if (name.Equals("v2rayN", StringComparison.OrdinalIgnoreCase)) return new(id, name, path, ConflictKind.V2rayN);
        if (string.IsNullOrWhiteSpace(path)) return new(id, name, null, ConflictKind.EngineUnknownPath);
        // An engine in any live v2rayN's folder counts as v2rayN's own, even when that folder
        // differs from the configured root.
        var mine = IsUnder(path, v2rayNRoot) || (runningV2rayNFolders?.Any(f => IsUnder(path, f)) ?? false);
        return new(id, name, path, mine ? ConflictKind.EngineInV2rayNFolder : ConflictKind.EngineElsewhere);
    }

    /// Describe every target. v2rayN is resolved first so an engine co-located with it is recognized.
    public static IReadOnlyList<ConflictInfo> DescribeAll(IReadOnlyList<ConflictTarget> targets, string? v2rayNRoot)
    {
        // Each path is probed once and reused for both the folder list and the classification.
        var probed = targets.Select(t => (t, path: PathOf(t.Process))).ToList();
        var folders = probed.Where(x => x.t.Process.ProcessName.Equals("v2rayN", StringComparison.OrdinalIgnoreCase) && x.path is not null)
                            .Select(x => Path.GetDirectoryName(x.path)!).Where(f => !string.IsNullOrEmpty(f)).ToList();
        return probed.Select(x => Classify(x.t.Id, x.t.Process.ProcessName, x.path, v2rayNRoot, folders)).ToList();
    }

    /// <summary>
    /// MainModule throws across bitness or without access rights, which yields null and the
    /// EngineUnknownPath kind.
    /// </summary>
    private static string? PathOf(Process p) { try { return p.MainModule?.FileName; } catch { return null; } }

    /// True only when a recorded start time matches the current process's start time (both known, equal).
    public static bool IdentityMatches(DateTime? recorded, DateTime? current) =>
        recorded is not null && current is not null && recorded == current;

    private static bool IsUnder(string path, string? root)
    {
        if (string.IsNullOrWhiteSpace(root)) return false;
        // The trailing separator stops a sibling like "C:\v2rayN2" from matching root "C:\v2rayN",
        // and a path equal to the root itself is not counted as under it.
        try { return Path.GetFullPath(path).StartsWith(Path.GetFullPath(root).TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    public static string BuildPrompt(IReadOnlyList<ConflictInfo> conflicts)
    {
        var sb = new System.Text.StringBuilder()
            .AppendLine("These programs are already running and hold what TunMon needs (the tunnel and its local proxy port). " +
                        "TunMon can't run your tunnel while they are:")
            .AppendLine();
        foreach (var c in conflicts)
            sb.AppendLine($"• {c.Name} (process {c.Id}), {c.Where}")
              .AppendLine($"   {c.Consequence}")
              .AppendLine();
        // Declining leaves every process running; the exit itself happens elsewhere.
        sb.Append("Close them and continue? Choose No and TunMon will exit without closing anything.");
        return sb.ToString();
    }

    /// Stops v2rayN first (so it does not respawn its tunnel), then the engines.
    /// Only acts on a process it can prove is the one it observed: same pid and same start time.
    public static void Close(IEnumerable<ConflictTarget> targets)
    {
        // Ordering by name puts v2rayN ahead of its engines; the sort is stable, so engines keep
        // their discovery order.
        foreach (var t in targets.OrderBy(t => t.Process.ProcessName == "v2rayN" ? 0 : 1))
        {
            var p = t.Process;
            try
            {
                if (p.HasExited) continue;
                // Still the process we observed: same pid and same start time, so a recycled pid is not touched.
                if (!IdentityMatches(t.StartedUtc, StartOf(p)) || p.Id != t.Id) continue;
                // v2rayN gets a graceful close first; CloseMainWindow returns false without a main
                // window (tray-only), and then it falls through to Kill like an engine.
                if (p.ProcessName == "v2rayN" && p.CloseMainWindow() && p.WaitForExit(5000)) continue;   // proper tray exit first
                p.Kill();
                p.WaitForExit(5000);
            }
            catch (Exception) { /* already gone or access denied */ }
        }
    }
}
