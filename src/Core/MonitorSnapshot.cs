namespace TunMon.Core;

/// <summary>
/// Everything the monitor knows at one tick, published to the window and written as status.json.
/// </summary>
public sealed record MonitorSnapshot(
    DateTime AtUtc,
    HealthState State,
    string? Reason,
    string Detail,
    DateTime SinceUtc,
    LocalChecks Local,
    string? Ssid,
    RemoteProbe? Probe,
    DnsProbe? Dns,
    string? ExpectedEgress,
    CoreStatus Xray,
    CoreStatus Singbox,
    bool RecoveryPaused,
    string RecoveryStage,
    int RestartsInWindow,
    string? LastRecoveryAction,
    int DropsToday,
    long OfflineSecondsToday,
    double ExposedSecondsToday,
    TrafficSample? Traffic,
    IReadOnlyList<TrafficSample> TrafficHistory,
    IReadOnlyList<LatencyPoint> LatencyHistory,
    bool ExposureUnacknowledged,
    bool VerboseLogging,
    ImportInfo? Import,
    DnsProbe? DnsLatestFailure)
{
    /// <summary>
    /// The document written as status.json and put in incident bundles: the verdict first, then the
    /// facts in groups. RedactionContext.FromStatusJson reads config.server, config.sni,
    /// egress.expected and physical.ssid, ip and gateway by these names. The histories stay out.
    /// </summary>
    public object ToStatusDocument(AppPaths paths) => new
    {
        at = AtUtc,
        state = State.ToString().ToLowerInvariant(),
        reason = Reason,
        detail = Detail,
        since = SinceUtc,
        physical = new { up = Local.PhysicalLinkUp, name = Local.PhysicalName, ssid = Ssid, ip = Local.PhysicalIp, gateway = Local.Gateway, ipv6_exposed = Local.Ipv6Exposed, other_vpn = Local.OtherVpn },
        tun = new { present = Local.TunPresent, up = Local.TunUp, index = Local.TunIndex, mtu = Local.TunMtu, route_via_tun = Local.RouteViaTun },
        cores = new { xray = Xray, sing_box = Singbox, xray_running = Local.XrayRunning, sing_box_running = Local.SingboxRunning },
        egress = new { observed = Probe?.EgressIp, expected = ExpectedEgress, probe = Probe },
        dns = new { latest = Dns, latest_failure = DnsLatestFailure },
        traffic = Traffic,
        config = new { server = Import?.ServerAddress, port = Import?.ServerPort, protocol = Import?.Protocol, security = Import?.Security, sni = Import?.Sni, imported = Import?.ImportedUtc, sing_box_source = Import?.SingboxSource, verbose_logging = VerboseLogging },
        recovery = new { paused = RecoveryPaused, stage = RecoveryStage, restarts_in_window = RestartsInWindow, last_action = LastRecoveryAction },
        today = new { drops = DropsToday, offline_seconds = OfflineSecondsToday, exposed_seconds = ExposedSecondsToday, exposure_unacknowledged = ExposureUnacknowledged },
        paths = new { data = paths.Root, logs = paths.Logs, incidents = paths.Incidents },
    };
}
