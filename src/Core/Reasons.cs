/*
 * Holds fixed snake_case reason codes as string constants so callers share one spelling; they
 * cover link, core, TUN, route, DNS, exit, probe, traffic, speed and IPv6 conditions.
 */
namespace TunMon.Core;

public static class Reasons {
    public const string LinkDown = "link_down";
    public const string XrayDown = "xray_down";
    public const string SingboxDown = "singbox_down";
    public const string TunMissing = "tun_missing";
    public const string RouteBypass = "route_bypass";
    public const string EgressMismatch = "egress_mismatch";
    public const string DnsOutsideTunnel = "dns_outside_tunnel";
    public const string DnsUnexpected = "dns_unexpected";
    public const string ExitUnverified = "exit_unverified";
    public const string ExitUnknown = "exit_unknown";
    public const string ProbeRetrying = "probe_retrying";
    public const string NoTraffic = "no_traffic";
    public const string Slow = "slow";
    public const string Ipv6Exposed = "ipv6_exposed";
}
