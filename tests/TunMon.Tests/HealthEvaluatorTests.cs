/*
 * Drives TickEngine, which pairs a StateMachine with a RecoveryPolicy, through tick inputs at a
 * fixed time T. The Rows theory checks the raw verdict of a single step for each rule, in priority
 * order. The facts check how the shown state follows the raw verdict: Protected and link_down are
 * shown at once from Starting, and a degraded reason needs two ticks. They also cover the need for
 * a fresh probe after cores restart, the back-online report and probe kick, and PolicyView's
 * mapping.
 */
using TunMon.Core;

namespace TunMon.Tests;

public class HealthEvaluatorTests
{
    static readonly DateTime T = new(2025, 1, 1, 12, 0, 0, DateTimeKind.Utc);
    static readonly LocalChecks Up = new(true, true, true, true, 7, 1500, true, true, "Wi-Fi", "127.0.0.3", "127.0.0.4", false);
    /// <summary>
    /// The probe's egress equals Exp's expected exit, so Up, Good, Dns and Exp together give
    /// Protected.
    /// </summary>
    static readonly RemoteProbe Good = new(T, true, 90, "127.0.0.1", 0, 0, null);
    static readonly DnsProbe Dns = new(T, "127.0.0.5", "Cloudflare, Inc.", null);
    /// <summary>
    /// The rows show what these limits mean. A latency of 1501 exceeds 1500. A probe 81 seconds old
    /// exceeds 75 seconds. A DNS probe 661 seconds old is past 660 seconds and is ignored. The
    /// resolver text matches "Cloudflare, Inc." regardless of case.
    /// </summary>
    static readonly Expectations Exp = new("127.0.0.1", "cloudflare", 1500, TimeSpan.FromSeconds(75), TimeSpan.FromSeconds(660));

    static TickEngine Engine(DateTime graceUntil = default) =>
        new(new StateMachine(graceUntil), new RecoveryPolicy(RecoveryTimings.From(new Settings())));

    /// <summary>
    /// Each row breaks the baseline in one or two ways, and row order follows rule priority. A down
    /// link outranks xray being down, and sing-box down outranks xray down. One probe failure or
    /// egress mismatch is only Degraded, and the second escalates it. A stale DNS probe with an
    /// unexpected resolver is ignored, so the state is Protected.
    /// </summary>
    public static TheoryData<LocalChecks?, RemoteProbe?, DnsProbe?, Expectations, HealthState, string?> Rows => new()
    {
        { null, Good, Dns, Exp, HealthState.Starting, "awaiting_probe" },
        { Up with { PhysicalLinkUp = false, XrayRunning = false }, Good, Dns, Exp, HealthState.Offline, "link_down" },
        { Up with { SingboxRunning = false, XrayRunning = false }, Good, Dns, Exp, HealthState.Exposed, "singbox_down" },
        { Up with { TunUp = false }, Good, Dns, Exp, HealthState.Exposed, "tun_missing" },
        { Up with { RouteViaTun = false }, Good, Dns, Exp, HealthState.Exposed, "route_bypass" },
        { Up with { XrayRunning = false }, Good, Dns, Exp, HealthState.Offline, "xray_down" },
        { Up, null, Dns, Exp, HealthState.Starting, "awaiting_probe" },
        { Up, Good with { AtUtc = T.AddSeconds(-80), Reachable = false }, Dns, Exp, HealthState.Degraded, "probe_stale" },
        { Up, Good with { Reachable = false, ConsecutiveFailures = 1 }, Dns, Exp, HealthState.Degraded, "probe_retrying" },
        { Up, Good with { Reachable = false, ConsecutiveFailures = 2 }, Dns, Exp, HealthState.Offline, "no_traffic" },
        { Up, Good with { EgressIp = "127.0.0.2", ConsecutiveMismatches = 1 }, Dns, Exp, HealthState.Degraded, "egress_unconfirmed" },
        { Up, Good with { EgressIp = "127.0.0.2", ConsecutiveMismatches = 2 }, Dns, Exp, HealthState.Exposed, "egress_mismatch" },
        { Up, Good with { EgressIp = null }, Dns, Exp, HealthState.Degraded, "exit_unverified" },
        { Up, Good, Dns, Exp with { EgressIp = "" }, HealthState.Degraded, "exit_unknown" },
        { Up, Good with { LatencyMs = 1501 }, Dns, Exp, HealthState.Degraded, "slow" },
        { Up, Good, Dns with { ResolverOrg = "Example ISP" }, Exp, HealthState.Degraded, "dns_unexpected" },
        { Up, Good, Dns with { ResolverOrg = "Example ISP", AtUtc = T.AddSeconds(-660) }, Exp, HealthState.Protected, null },
        { Up with { Ipv6Exposed = true }, Good, Dns, Exp, HealthState.Degraded, "ipv6_exposed" },
        { Up, Good, Dns, Exp, HealthState.Protected, null },
    };

    [Theory, MemberData(nameof(Rows))]
    public void Step_GivesTheFirstRuleThatApplies(LocalChecks? local, RemoteProbe? probe, DnsProbe? dns, Expectations e,
        HealthState state, string? reason)
    {
        // The step is taken one second after T, and Raw is the verdict before the state machine
        // smooths it. Null probes are passed through unchanged.
        var raw = Engine().Step(local, probe!, dns!, e, T.AddSeconds(1)).Raw;
        Assert.Equal((state, reason), (raw.State, (string?)raw.Reason));
    }

    [Fact]
    public void FromStarting_ProtectedAndLinkDownAreShownAtOnce()
    {
        // Protected is shown at once even while the grace period set to a minute after T is still
        // running.
        var e = Engine(T.AddMinutes(1));
        Assert.True(e.Step(Up, Good, Dns, Exp, T).Changed);
        Assert.Equal((HealthState.Protected, "Traffic exits via 127.0.0.1."), (e.Sm.State, e.Sm.Detail));

        e = Engine();
        Assert.True(e.Step(Up with { PhysicalLinkUp = false }, Good, Dns, Exp, T).Changed);
        Assert.Equal("link_down", e.Sm.Reason);
    }

    [Fact]
    public void DegradedReason_NeedsTwoTicks()
    {
        var e = Engine();
        e.Step(Up, Good, Dns, Exp, T);
        var slow = Good with { LatencyMs = 4000 };
        // The first slow tick leaves the shown state unchanged, and only the second makes
        // Degraded/slow visible.
        Assert.False(e.Step(Up, slow, Dns, Exp, T.AddSeconds(2)).Changed);
        Assert.True(e.Step(Up, slow, Dns, Exp, T.AddSeconds(4)).Changed);
        Assert.Equal((HealthState.Degraded, "slow"), (e.Sm.State, e.Sm.Reason));
    }

    [Fact]
    public void ProbeStartedBeforeCoresRestarted_AwaitsAFreshOne()
    {
        var e = Engine();
        // With the cores restarted at T+10, a probe finished at T+5 is too old. A probe finished
        // at T+11 but started at T+9 also predates the restart. A probe finished at T+11 with no
        // start time is accepted.
        e.NoteCoresRestarted(T.AddSeconds(10));
        string? Reason(RemoteProbe p) => e.Step(Up, p, Dns, Exp, T.AddSeconds(12)).Raw.Reason;
        Assert.Equal("awaiting_probe", Reason(Good with { AtUtc = T.AddSeconds(5) }));
        Assert.Equal("awaiting_probe", Reason(Good with { AtUtc = T.AddSeconds(11), StartedUtc = T.AddSeconds(9) }));
        Assert.Null(Reason(Good with { AtUtc = T.AddSeconds(11) }));
    }

    [Fact]
    public void OfflineEnding_ReportsBackOnline_AndKicksTheProbeOncePerDownPeriod()
    {
        var e = Engine();
        var down = Up with { PhysicalLinkUp = false };
        e.Step(Up, Good, Dns, Exp, T);
        // Trace: Protected at T; the link is down from T+2 through T+4; it is back at T+6. The
        // first good tick kicks the probe, and the next reports back online with the episode
        // starting at T+2.
        Assert.False(e.Step(down, Good, Dns, Exp, T.AddSeconds(2)).KickProbe);
        e.Step(down, Good, Dns, Exp, T.AddSeconds(4));

        var first = e.Step(Up, Good, Dns, Exp, T.AddSeconds(6));
        var second = e.Step(Up, Good, Dns, Exp, T.AddSeconds(8));
        Assert.Equal((true, false), (first.KickProbe, first.BackOnline));
        Assert.Equal((false, true, T.AddSeconds(2)), (second.KickProbe, second.BackOnline, second.EpisodeStartUtc));
    }

    [Fact]
    public void PolicyView_ShownXrayDownBecomesStarting_WhenTheFreshVerdictIsNotLocal()
    {
        var e = Engine();
        var noXray = Up with { XrayRunning = false };
        e.Step(noXray, Good, Dns, Exp, T);
        e.Step(noXray, Good, Dns, Exp, T.AddSeconds(2));
        e.NoteCoresRestarted(T.AddSeconds(3));
        // Good is dated T, before the restart at T+3, so this fresh verdict is awaiting_probe and
        // not a local failure. The shown reason stays xray_down, and PolicyView turns it into
        // Starting with no reason.
        var raw = e.Step(Up, Good, Dns, Exp, T.AddSeconds(4)).Raw;

        Assert.Equal("xray_down", e.Sm.Reason);
        var (state, reason) = TickEngine.PolicyView(e.Sm.State, e.Sm.Reason!, raw);
        Assert.Equal(HealthState.Starting, state);
        Assert.Null(reason);
    }
}
