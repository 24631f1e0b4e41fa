namespace TunMon.UI;

using TunMon.Core;

/// <summary>
/// The route from this PC through the tunnel to the VPS, with the point where it breaks.
/// </summary>
public sealed record RouteModel(
    HealthState State,
    RouteBreak Break,
    string PcNote,
    string ServerNote,
    string BypassNote)
{
    public static readonly RouteModel Empty = new(HealthState.Starting, RouteBreak.None, "", "", "");

    /// <summary>
    /// Map a snapshot onto the route.
    /// </summary>
    public static RouteModel From(MonitorSnapshot s)
    {
        // Only these reasons mark a break; every other reason, including the degraded ones, draws
        // an unbroken route.
        var brk = s.Reason switch
        {
            "link_down"                 => RouteBreak.Link,
            "xray_down"                 => RouteBreak.Proxy,
            "no_traffic"                => RouteBreak.Server,
            "singbox_down" or "route_bypass" or "tun_missing" or "egress_mismatch" => RouteBreak.Bypass,
            _                           => RouteBreak.None,
        };

        // Prefers the Wi-Fi name, then the adapter name; an empty note still means the link is up.
        var pc = s.Local.PhysicalLinkUp
            ? (s.Ssid ?? s.Local.PhysicalName ?? "")
            : "no link";

        // When the exit itself is wrong, the third box shows where traffic is ACTUALLY leaving.
        var server = s.ExpectedEgress ?? s.Import?.ServerAddress ?? "";
        // On an exit mismatch the observed exit address replaces the gateway, if the probe
        // recorded one.
        var bypass = s.Reason == "egress_mismatch" && s.Probe?.EgressIp is { } exit
            ? exit
            : s.Local.Gateway is null ? "" : $"via {s.Local.Gateway}";

        return new RouteModel(s.State, brk, pc, server, bypass);
    }
}
