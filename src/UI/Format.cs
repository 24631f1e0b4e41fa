namespace TunMon.UI;

using TunMon.Core;

/// <summary>Human-readable numbers and labels.</summary>
internal static class Format
{
    /// <summary><c>6 s</c> under a minute, <c>4 min</c> under an hour, <c>47 h 12 min</c> under a day, <c>3 d 4 h</c> after.</summary>
    public static string Duration(double seconds)
    {
        // Negative durations read as zero rather than producing a negative or wrapped readout.
        if (seconds < 0) seconds = 0;
        var t = TimeSpan.FromSeconds(seconds);
        if (t.TotalSeconds < 60) return $"{t.Seconds} s";
        if (t.TotalMinutes < 60) return $"{t.Minutes} min";
        // Total hours are truncated rather than rounded, so 3599 s reads "59 min" and 86399 s
        // reads "23 h 59 min".
        if (t.TotalHours < 24) return $"{(int)t.TotalHours} h {t.Minutes} min";
        // Days come from TotalDays and hours from the remainder, so 273600 s (76 h) reads "3 d 4
        // h".
        return $"{(int)t.TotalDays} d {t.Hours} h";
    }

    /// <summary>
    /// The lookup lines. Distinguishes the two ways this goes wrong: no known-good answer yet, and
    /// one that was answered and has since gone quiet.
    /// </summary>
    public static string DnsNote(DnsProbe? good, DnsProbe? failure, DateTime now)
    {
        // Without a known-good resolver, the latest error is shown as it stands, or "no answer
        // yet" if nothing has failed either.
        if (good?.ResolverOrg is null) return failure?.Error is { } fe ? fe : "no answer yet";
        // Only a failure newer than the last good answer counts; an older failure is superseded
        // and the resolver line is shown instead.
        if (failure is not null && failure.AtUtc > good.AtUtc)
            return $"latest check failed: {failure.Error ?? "no answer"}; last answered by {ShortOrg(good.ResolverOrg)} {Duration((now - good.AtUtc).TotalSeconds)} ago";
        return "resolver " + good.ResolverIp;
    }

    /// <summary>The provider after its own prefix, for "last answered by ...".</summary>
    internal static string ShortOrg(string org)
    {
        // Ordinal comparison keeps the split independent of culture; with no " - " the whole name
        // is kept.
        var i = org.IndexOf(" - ", StringComparison.Ordinal);
        return i >= 0 ? org[(i + 3)..] : org;
    }

    /// <summary>
    /// Units step at 1024, so 1536 B/s reads "2 KB/s" and 1572864 B/s reads "1.5 MB/s"; null reads
    /// as a dash.
    /// </summary>
    public static string Rate(long? bytesPerSecond) => bytesPerSecond switch
    {
        null            => "–",
        < 1024          => $"{bytesPerSecond} B/s",
        < 1024 * 1024   => $"{bytesPerSecond / 1024.0:0} KB/s",
        _               => $"{bytesPerSecond / 1024.0 / 1024.0:0.0} MB/s",
    };

    /// <summary>
    /// Cases are tried in order, so each state's specific reasons must stay above its catch-all;
    /// unknown reasons fall to that catch-all.
    /// </summary>
    public static string Headline(HealthState state, string reason) => (state, reason) switch
    {
        (HealthState.Protected, _)                 => "Traffic is leaving through your VPS.",
        (HealthState.Degraded, "slow")             => "Tunnel is up, but it's slow.",
        (HealthState.Degraded, "ipv6_exposed")     => "Tunnel is up. This network also offers IPv6.",
        (HealthState.Degraded, "egress_unconfirmed") => "Checking an unexpected exit address.",
        (HealthState.Degraded, "probe_retrying")   => "A check just failed. Re-checking the tunnel.",
        (HealthState.Degraded, "exit_unverified")  => "Tunnel is up. Confirming your exit address.",
        (HealthState.Degraded, "exit_unknown")     => "Tunnel is up, but your VPS can't be confirmed.",
        (HealthState.Degraded, "dns_unexpected")   => "Tunnel is up. DNS is answered somewhere unexpected.",
        (HealthState.Degraded, _)                  => "Tunnel is up. Confirming it works.",
        (HealthState.Offline, "link_down")         => "Offline. The Wi-Fi link dropped.",
        (HealthState.Offline, "xray_down")         => "Offline. The proxy core stopped.",
        (HealthState.Offline, "no_traffic")        => "Offline. Your VPS isn't answering.",
        (HealthState.Offline, _)                   => "Offline.",
        (HealthState.Exposed, "egress_mismatch")   => "Exposed. Traffic is leaving from the wrong address.",
        (HealthState.Exposed, "dns_outside_tunnel")=> "Exposed. Lookups are going outside the tunnel.",
        (HealthState.Exposed, "route_bypass")      => "Exposed. Traffic is routing around the tunnel.",
        (HealthState.Exposed, _)                   => "Exposed. Traffic is going out directly.",
        (HealthState.Starting, _)                  => "Starting the tunnel.",
        (HealthState.Stopped, _)                   => "Tunnel stopped.",
        _ => state.ToString(),
    };

    /// <summary>
    /// The navigation pane's state footer. Starting has nothing to count, so it names the state
    /// without a <c>for 0 s</c>.
    /// </summary>
    public static string StateFor(HealthState state, double seconds) =>
        state == HealthState.Starting ? "Starting" : $"{state} for {Duration(seconds)}";
}
