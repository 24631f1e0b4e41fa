namespace TunMon.Core;

/// <summary>
/// Classifies one tick's facts into a raw verdict. The rules run in order and the first that
/// applies wins, so a local fault outranks anything a probe says; StateMachine debounces the result.
/// </summary>
public static class HealthEvaluator
{
    /// <summary>
    /// <paramref name="local"/> is null when the local facts couldn't be gathered. A probe or DNS
    /// answer is only believed while fresh, and a probe from before the last core restart not at all.
    /// </summary>
    public static RawVerdict Evaluate(LocalChecks? local, RemoteProbe? probe, DnsProbe? dns, Expectations e,
        DateTime nowUtc)
    {
        if (local is null)
            return new(HealthState.Starting, "awaiting_probe", "TunMon couldn't read the network state yet.");

        var adapter = local.PhysicalName ?? "the network adapter";
        if (!local.PhysicalLinkUp)
            return new(HealthState.Offline, Reasons.LinkDown, $"The network link on {adapter} is down.");

        // Without sing-box's TUN carrying it, traffic leaves through the physical adapter directly.
        if (!local.SingboxRunning)
            return new(HealthState.Exposed, Reasons.SingboxDown,
                $"sing-box isn't running, so traffic goes out directly through {adapter}.");
        if (!local.TunPresent || !local.TunUp)
            return new(HealthState.Exposed, Reasons.TunMissing,
                $"The TUN adapter is {(local.TunPresent ? "down" : "missing")}, so traffic goes out directly through {adapter}.");
        if (!local.RouteViaTun)
            return new(HealthState.Exposed, Reasons.RouteBypass,
                $"The route doesn't go through the TUN, so traffic goes out directly through {adapter} via {local.Gateway ?? "its gateway"}.");
        if (!local.XrayRunning)
            return new(HealthState.Offline, Reasons.XrayDown, "xray isn't running, so nothing gets through the tunnel.");

        // A probe that began before the engines restarted says nothing about the new ones.
        if (probe is null || (probe.StartedUtc ?? probe.AtUtc) < e.CoresRestartedUtc)
            return new(HealthState.Starting, "awaiting_probe", "Waiting for the first check through the tunnel.");

        var age = nowUtc - probe.AtUtc;
        if (age > e.RemoteFreshFor)
            return new(HealthState.Degraded, "probe_stale",
                $"The last check through the tunnel was {age.TotalSeconds:0} s ago.");

        if (!probe.Reachable)
            return probe.ConsecutiveFailures >= 2
                ? new(HealthState.Offline, Reasons.NoTraffic,
                    $"{probe.ConsecutiveFailures} checks in a row through the tunnel failed: {probe.Error}.")
                : new(HealthState.Degraded, Reasons.ProbeRetrying,
                    $"A check through the tunnel failed ({probe.Error}); checking again.");

        var expected = string.IsNullOrEmpty(e.EgressIp) ? null : e.EgressIp;
        if (probe.EgressIp != null && expected != null && probe.EgressIp != expected)
            return probe.ConsecutiveMismatches >= 2
                ? new(HealthState.Exposed, Reasons.EgressMismatch,
                    $"Traffic exits via {probe.EgressIp}, not {expected}, in {probe.ConsecutiveMismatches} checks in a row.")
                : new(HealthState.Degraded, "egress_unconfirmed",
                    $"Traffic exited via {probe.EgressIp}, not {expected}; checking again.");

        if (probe.EgressIp is null)
            return new(HealthState.Degraded, Reasons.ExitUnverified,
                $"The check got through in {probe.LatencyMs} ms, but the exit address couldn't be read.");
        if (expected is null)
            return new(HealthState.Degraded, Reasons.ExitUnknown,
                $"Traffic exits via {probe.EgressIp}, but there is no VPS address to compare it with.");

        if (probe.LatencyMs > e.SlowLatencyMs)
            return new(HealthState.Degraded, Reasons.Slow,
                $"A check through the tunnel took {probe.LatencyMs} ms, above {e.SlowLatencyMs} ms.");

        if (dns is { ResolverOrg: { } org } && nowUtc - dns.AtUtc < e.DnsFreshFor
            && !org.Contains(e.ExpectedDnsOrg, StringComparison.OrdinalIgnoreCase))
            return new(HealthState.Degraded, Reasons.DnsUnexpected,
                $"DNS answers come from {org} ({dns.ResolverIp}), not {e.ExpectedDnsOrg}.");

        if (local.Ipv6Exposed)
            return new(HealthState.Degraded, Reasons.Ipv6Exposed,
                $"IPv6 traffic on {adapter} doesn't go through the tunnel.");

        // Protected has no reason, as StateMachine.Force and the demo give it.
        return new(HealthState.Protected, null!, $"Traffic exits via {probe.EgressIp}.");
    }
}
