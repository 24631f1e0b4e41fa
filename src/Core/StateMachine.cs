namespace TunMon.Core;

/// <summary>
/// Turns raw verdicts into displayed states. A verdict must be seen Required times in
/// a row before it is shown, except a dropped link, which is shown at once. While
/// starting, only protected or an exit mismatch is shown before the start-up grace ends.
/// </summary>
public sealed class StateMachine(DateTime startupGraceUntilUtc)
{
    /// <summary>Consecutive verdicts needed before one is shown.</summary>
    public int Required { get; init; } = 2;

    public DateTime StartupGraceUntilUtc { get; set; } = startupGraceUntilUtc;

    public HealthState State { get; private set; }
    public string? Reason { get; private set; }
    public string Detail { get; private set; } = "Starting the tunnel…";
    public DateTime SinceUtc { get; private set; } = DateTime.UtcNow;

    private HealthState? _candidate;
    private int _count;


    /// <returns>true if the displayed state changed</returns>
    public bool Apply(RawVerdict raw, DateTime nowUtc)
    {
        // A repeat of the shown state refreshes its text without touching SinceUtc, and drops any
        // half-counted rival.
        if (raw.State == State)
        {
            Reason = raw.Reason; Detail = raw.Detail;
            _candidate = null; _count = 0;
            return false;
        }

        if (State == HealthState.Starting)
        {
            // Protected is shown at once from Starting, without dwell and even during the start-up
            // grace.
            if (raw.State == HealthState.Protected) return Commit(raw, nowUtc);

            var exitMismatch = raw.Reason == "egress_mismatch";

            // Start-up grace: anything but an exit mismatch waits until it is over.
            if (nowUtc < StartupGraceUntilUtc && !exitMismatch) return false;
        }

        // A dropped link is shown at once, without dwell.
        if (raw.Reason == "link_down")
            return Commit(raw, nowUtc);

        // A reading with no evidence does not displace a finding that is already shown.
        if (State is HealthState.Degraded or HealthState.Exposed && IsNoEvidence(raw))
            return Hold(raw);

        // An unconfirmed exit reading does not clear an exit mismatch.
        if (State == HealthState.Exposed && Reason == "egress_mismatch"
            && raw.State == HealthState.Degraded
            && raw.Reason is "exit_unverified" or "egress_unconfirmed")
            return Hold(raw);

        // Going back to waiting for a probe while protected is shown at once.
        if (State == HealthState.Protected
            && raw.State == HealthState.Starting
            && raw.Reason == "awaiting_probe")
            return Commit(raw, nowUtc);

        // Losing verification while protected is shown at once.
        if (State == HealthState.Protected
            && raw.State == HealthState.Degraded
            && IsNotVerified(raw.Reason))
            return Commit(raw, nowUtc);

        // Example with Required 2: Degraded, Exposed, Exposed commits on the third reading;
        // Degraded, Exposed, Degraded never commits.
        _count = _candidate == raw.State ? _count + 1 : 1;   // a different verdict starts over
        _candidate = raw.State;
        return _count >= Required && Commit(raw, nowUtc);
    }

    /// <summary>Keeps the shown state and clears the debounce candidate; after a core
    /// failure, says the core is running again while a fresh check is awaited.</summary>
    private bool Hold(RawVerdict raw)
    {
        _candidate = null; _count = 0;
        // Only the detail changes here; the state, reason and SinceUtc stay as shown.
        if (raw.Reason is "probe_stale" or "awaiting_probe"
            && Reason is "xray_down" or "singbox_down" or "tun_missing" or "route_bypass")
            Detail = "The core is running again; TunMon is confirming the tunnel with a fresh check.";
        return false;
    }

    private static bool IsNoEvidence(RawVerdict raw)
        => raw.State == HealthState.Degraded && raw.Reason is "probe_retrying" or "probe_stale"
           || raw.State == HealthState.Starting && raw.Reason == "awaiting_probe";

    private static bool IsNotVerified(string? reason)
        => reason is "probe_retrying" or "exit_unknown" or "exit_unverified" or "egress_unconfirmed" or "probe_stale";

    /// <summary>Shows the given state at once, without dwell.</summary>
    public void Force(HealthState state, string reason, string detail, DateTime nowUtc)
        => Commit(new RawVerdict(state, reason, detail), nowUtc);

    private bool Commit(RawVerdict raw, DateTime nowUtc)
    {
        State = raw.State; Reason = raw.Reason; Detail = raw.Detail; SinceUtc = nowUtc;
        _candidate = null; _count = 0;
        return true;
    }
}
