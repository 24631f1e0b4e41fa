using System.Text;

namespace TunMon.Core;

/// <summary>
/// The diagnosis card: what is happening, the likely cause and what to do, in plain words.
/// NeedsHelp is true where only the user can act, false while TunMon's own restart or re-check
/// is under way.
/// </summary>
public sealed record Diagnosis(string Happening, string LikelyCause, IReadOnlyList<string> Steps, bool NeedsHelp);

/// <summary>
/// Explains the shown state to someone who isn't technical, from the snapshot's facts and the
/// recent journal, and writes the text behind "Copy details for Claude".
/// </summary>
public static class Diagnostician
{
    /// <summary>How far back link_down and core_exit events count as repeating.</summary>
    private static readonly TimeSpan RepeatWindow = TimeSpan.FromHours(1);

    private const string PressRestart = "Press Restart in TunMon.";

    /// <summary>
    /// Null when there is nothing to explain: Protected, Stopped, and Starting unless recovery is
    /// paused. While paused every case needs the user, and a last step says to press Restart.
    /// </summary>
    public static Diagnosis? For(MonitorSnapshot s, IReadOnlyList<JournalEvent> recent)
    {
        if (s.State is HealthState.Protected or HealthState.Stopped
            || s.State == HealthState.Starting && !s.RecoveryPaused)
            return null;
        var d = Case(s, recent);
        if (!s.RecoveryPaused) return d;
        return d with
        {
            LikelyCause = $"{d.LikelyCause} TunMon has restarted the tunnel {s.RestartsInWindow} times in the last few minutes, so it now retries only every few minutes.",
            Steps = [.. d.Steps.Where(step => step != PressRestart), "After fixing it, press Restart so TunMon goes back to full speed."],
            NeedsHelp = true,
        };
    }

    private static Diagnosis Case(MonitorSnapshot s, IReadOnlyList<JournalEvent> recent)
    {
        var network = s.Ssid is { } wifi ? $"the Wi-Fi network \"{wifi}\""
            : s.Local.PhysicalName is { } adapter ? $"the network adapter \"{adapter}\"" : "your network";
        var seen = s.Probe?.EgressIp ?? "an unknown address";
        var expected = s.ExpectedEgress ?? "your server's address";
        var other = s.Local.OtherVpn;
        string[] quitOther = [$"Turn off or quit {other}.", PressRestart];

        switch (s.Reason)
        {
            case Reasons.LinkDown:
                var drops = Count(recent, s, "link_down", null);
                return new($"Your computer lost its connection to {network}, so nothing can reach the internet.",
                    drops >= 2 ? $"The connection has dropped {drops} times in the last hour: the Wi-Fi signal or the router is unstable."
                        : "The Wi-Fi or cable connection dropped, or the router stopped answering.",
                    ["Check that Wi-Fi is on and connected, or that the cable is plugged in.",
                     "Move closer to the router, or restart the router.",
                     "TunMon reconnects the tunnel by itself once the network is back."], true);

            case Reasons.XrayDown:
            case Reasons.SingboxDown:
                var xray = s.Reason == Reasons.XrayDown;
                var name = xray ? "xray" : "sing-box";
                var exits = Count(recent, s, "core_exit", name);
                return new(xray ? "The proxy engine (xray) has stopped, so nothing can reach your server."
                        : "The tunnel engine (sing-box) has stopped, so your traffic goes out directly, without the VPN.",
                    exits >= 2 ? $"{name} has crashed {exits} times in the last hour; its settings or your server may be at fault."
                        : $"{name} stopped unexpectedly.",
                    s.RecoveryPaused
                        ? ["Open v2rayN and check that your server still connects there.", "Use Re-import configs to load v2rayN's current settings."]
                        : [$"Wait a few seconds: TunMon is restarting {name}.", "If it keeps stopping, use Re-import configs to load v2rayN's current settings."],
                    false);

            case Reasons.TunMissing:
            case Reasons.RouteBypass:
                var missing = s.Reason == Reasons.TunMissing;
                var happening = missing
                    ? $"The tunnel's network adapter is missing or switched off, so your traffic goes out directly over {network}."
                    : $"Your traffic is going around the tunnel and straight out over {network}.";
                if (other is not null)
                    return new(happening, $"Another VPN, {other}, is running and has likely taken over your network.", quitOther, true);
                return new(happening,
                    missing ? "sing-box couldn't create its adapter, or Windows removed it."
                        : "Windows is sending traffic another way, often after the network changed.",
                    [s.RecoveryPaused ? "Quit any VPN, firewall or network tool you started recently." : "Wait a few seconds: TunMon is restarting the tunnel.",
                     "If it keeps happening, restart your computer."], false);

            case Reasons.EgressMismatch:
                return new($"Your traffic is leaving from {seen}, not from your server ({expected}).",
                    other is not null ? $"Another VPN, {other}, is likely sending your traffic out its own way."
                        : "Another VPN or proxy app is sending traffic out another way, or your server's address changed.",
                    other is not null ? quitOther
                        : ["Quit any other VPN or proxy app.", "If your server's address changed, use Re-import configs.", PressRestart],
                    true);

            case Reasons.NoTraffic:
                return new($"Nothing gets through the tunnel: the last {s.Probe?.ConsecutiveFailures ?? 0} checks failed.",
                    "Your server isn't answering. It may be down, blocked on this network, or its settings changed.",
                    ["Check that your server is running, in your hosting provider's panel.",
                     "Try another network, such as your phone's hotspot.",
                     "If your server's settings changed, update them in v2rayN and use Re-import configs."], true);

            case "probe_retrying":
                return new($"A check through the tunnel just failed ({s.Probe?.ConsecutiveFailures ?? 1} in a row).",
                    "Usually a short hiccup on the network or at your server.",
                    ["Nothing to do yet: TunMon checks again in a few seconds.", "If it keeps failing, this card will say so."], false);

            case "probe_stale":
                return new("TunMon hasn't had a fresh check through the tunnel for a while.",
                    "The checks are taking longer than usual, perhaps because the network is slow.",
                    ["Nothing to do yet: TunMon checks again by itself.", "If this stays for minutes, press Restart."], false);

            case "awaiting_probe":
                return new("The tunnel is starting and TunMon is waiting for its first check.",
                    "The engines were just restarted.",
                    ["Wait a few seconds for the check."], false);

            case "egress_unconfirmed":
                return new($"One check saw your traffic leave from {seen} instead of your server ({expected}).",
                    "It may be a one-off; TunMon is checking again to be sure.",
                    ["Nothing to do yet: TunMon checks again in a few seconds.", "If it's confirmed, this card will tell you what to do."], false);

            case Reasons.ExitUnverified:
                return new("The tunnel works, but TunMon couldn't read which address your traffic leaves from.",
                    "The address check didn't answer; this is usually brief.",
                    ["Nothing to do yet: TunMon checks again by itself."], false);

            case Reasons.ExitUnknown:
                return new($"The tunnel works and your traffic leaves from {seen}, but TunMon doesn't know your server's address to confirm it.",
                    "The imported settings name your server in a way TunMon couldn't look up.",
                    ["Use Re-import configs to load v2rayN's current settings.",
                     "If that doesn't help, put your server's address as the expected exit in TunMon's settings."], true);

            case Reasons.Slow:
                return new($"The tunnel works but is slow: the last check took {s.Probe?.LatencyMs} ms.",
                    "The network or your server is busy, or your server is far away.",
                    ["Nothing needed: TunMon keeps watching.", "If it stays slow, try another network or check your server's load."], false);

            case Reasons.DnsUnexpected:
            case Reasons.DnsOutsideTunnel:
                return new($"Website lookups are answered by {s.Dns?.ResolverOrg ?? "an unknown resolver"} ({s.Dns?.ResolverIp ?? "?"}), not the one your tunnel should use.",
                    "Another VPN, a \"secure DNS\" setting or a changed tunnel setting is sending lookups another way.",
                    ["Turn off other VPNs and any \"secure DNS\" setting in your browser.", "Use Re-import configs.", PressRestart], true);

            case Reasons.Ipv6Exposed:
                return new($"{Capital(network)} also gives your computer an IPv6 address, which can carry traffic around the tunnel.",
                    "The tunnel covers IPv4 only, and this network offers IPv6 as well.",
                    [$"Turn off IPv6 for {s.Local.PhysicalName ?? "this adapter"}: Windows Settings, Network, adapter options, Properties, untick Internet Protocol Version 6.",
                     "Or connect to another network."], true);

            default:
                return new(s.Detail, "TunMon has no specific explanation for this.",
                    [PressRestart, "If it continues, use Copy details for Claude to get help."], true);
        }
    }

    /// <summary>Events of one type (and engine) within the repeat window.</summary>
    private static int Count(IReadOnlyList<JournalEvent> recent, MonitorSnapshot s, string type, string? core) =>
        recent.Count(e => e.Type == type && e.Ts.UtcDateTime >= s.AtUtc - RepeatWindow
            && (core is null || e.Data?["core"]?.ToString() == core));

    private static string Capital(string text) => char.ToUpperInvariant(text[0]) + text[1..];

    /// <summary>
    /// The text the user pastes into an AI assistant: a request, the diagnosis, the facts, the
    /// recent events and where the files are. It holds raw values; the window redacts it on copy.
    /// </summary>
    public static string ForClaude(MonitorSnapshot s, Diagnosis d, IReadOnlyList<JournalEvent> recent, AppPaths paths)
    {
        static string Core(CoreStatus c) => c.Pid is { } pid ? $"running, pid {pid}, up {c.UptimeS ?? 0} s" : "not running";
        static string YesNo(bool b) => b ? "yes" : "no";
        var l = s.Local;
        var p = s.Probe;
        var i = s.Import;
        var text = new StringBuilder()
            .AppendLine("I use TunMon on Windows. It runs a VPN tunnel from v2rayN's two engines, xray (the proxy) and sing-box (the TUN adapter), and watches it. It reports a problem. Please explain what is likely wrong and what I should do, in simple steps.")
            .AppendLine()
            .AppendLine("## TunMon's diagnosis")
            .AppendLine("What is happening: " + d.Happening)
            .AppendLine("Likely cause: " + d.LikelyCause)
            .AppendLine("Suggested steps:");
        for (var n = 0; n < d.Steps.Count; n++) text.AppendLine($"{n + 1}. {d.Steps[n]}");
        text.AppendLine(d.NeedsHelp ? "TunMon says it needs my help." : "TunMon says it is handling it.")
            .AppendLine()
            .AppendLine("## Facts")
            .AppendLine($"State: {s.State}, reason {s.Reason ?? "none"}, since {s.SinceUtc:yyyy-MM-dd HH:mm:ss} UTC (now {s.AtUtc:HH:mm:ss} UTC)")
            .AppendLine("Detail: " + s.Detail)
            .AppendLine($"Network: link {(l.PhysicalLinkUp ? "up" : "down")}, adapter {l.PhysicalName ?? "?"}, Wi-Fi {s.Ssid ?? "none"}, IP {l.PhysicalIp ?? "?"}, gateway {l.Gateway ?? "?"}, IPv6 exposed {YesNo(l.Ipv6Exposed)}, other VPN {l.OtherVpn ?? "none"}")
            .AppendLine($"Tunnel: adapter present {YesNo(l.TunPresent)}, up {YesNo(l.TunUp)}, index {l.TunIndex?.ToString() ?? "?"}, MTU {l.TunMtu?.ToString() ?? "?"}, route via tunnel {YesNo(l.RouteViaTun)}")
            .AppendLine($"xray: {Core(s.Xray)}; sing-box: {Core(s.Singbox)}")
            .AppendLine($"Exit: seen {p?.EgressIp ?? "none"}, expected {s.ExpectedEgress ?? "unknown"}")
            .AppendLine(p is null ? "Latency: no check yet"
                : $"Latency: {(p.LatencyMs is { } ms ? $"{ms} ms" : "none")} at {p.AtUtc:HH:mm:ss} UTC, reachable {YesNo(p.Reachable)}, {p.ConsecutiveFailures} failure(s) in a row{(p.Error is null ? "" : ", error: " + p.Error)}")
            .AppendLine($"DNS: {(s.Dns is { } dns ? $"{dns.ResolverOrg ?? "?"} ({dns.ResolverIp ?? "?"}) at {dns.AtUtc:HH:mm:ss} UTC{(dns.Error is null ? "" : ", error: " + dns.Error)}" : "no check yet")}{(s.DnsLatestFailure is { } f ? $"; latest failure at {f.AtUtc:HH:mm:ss} UTC: {f.Error}" : "")}")
            .AppendLine(i is null ? "Profile: none imported"
                : $"Profile: {i.Protocol}/{i.Security} to {i.ServerAddress}:{i.ServerPort}, SNI {i.Sni ?? "none"}, imported {i.ImportedUtc:yyyy-MM-dd HH:mm} UTC, sing-box config {i.SingboxSource}")
            .AppendLine($"Recovery: stage {s.RecoveryStage}, {s.RestartsInWindow} restart(s) in window, paused {YesNo(s.RecoveryPaused)}, last action {s.LastRecoveryAction ?? "none"}")
            .AppendLine()
            .AppendLine("## Recent events (newest first)");
        foreach (var e in recent) text.AppendLine($"{e.Ts.ToLocalTime():MM-dd HH:mm:ss} {e.Severity} {e.Type}: {e.Msg}");
        return text.AppendLine()
            .AppendLine("## Files")
            .AppendLine("Data folder: " + paths.Root)
            .AppendLine("Logs: " + paths.Logs)
            .AppendLine("Incidents: " + paths.Incidents)
            .ToString();
    }
}
