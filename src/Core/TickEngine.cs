namespace TunMon.Core;

/// <summary>One monitoring cycle: evaluate -> feed the state machine -> ask the recovery policy.</summary>
public sealed record TickResult(
    RawVerdict Raw,
    bool Changed,
    HealthState From,                // state before this tick
    DateTime FromSinceUtc,           // when that state began
    bool BackOnline,                 // an outage episode just ended
    DateTime? EpisodeStartUtc,       // when the outage began (for uptime accounting)
    bool KickProbe);                 // link/route recovered -> proactively re-probe now, don't wait
                                     // for the next background tick

/// <summary>
/// Wires evaluation -> state machine -> recovery policy into a single, testable step. Owns the
/// grace-window bookkeeping (post-core-restart settling time) and the outage-episode start time that
/// uptime accounting asks for.
/// </summary>
public sealed class TickEngine
{
    public TickEngine(StateMachine sm, RecoveryPolicy policy)
    {
        Sm = sm;
        Policy = policy;
    }

    public StateMachine Sm { get; }
    public RecoveryPolicy Policy { get; }

    private DateTime? _coresRestartedUtc;
    private DateTime? _episodeStartUtc;

    // Set while the local stack is not fully up (or after a core restart); the first tick that finds
    // it fully up again asks for an immediate re-probe.
    private bool _needProbeKick;

    /// <summary>Call right after core processes are (re)started: opens the grace window.</summary>
    public void NoteCoresRestarted(DateTime nowUtc)
    {
        _coresRestartedUtc = nowUtc;
        _needProbeKick = true;
    }

    /// <summary>
    /// <paramref name="local"/> is null when facts couldn't be gathered at all.
    /// </summary>
    public TickResult Step(LocalChecks? local, RemoteProbe probe, DnsProbe dns, Expectations expectations,
        DateTime nowUtc)
    {
        // The evaluator gets the last core-restart time so it can apply the post-restart grace
        // window; it stays set after that tick.
        RawVerdict raw = HealthEvaluator.Evaluate(local, probe, dns,
            expectations with { CoresRestartedUtc = _coresRestartedUtc }, nowUtc);

        // Capture the state and its start time before Apply, which may replace both.
        HealthState from = Sm.State;
        DateTime fromSince = Sm.SinceUtc;
        bool changed = Sm.Apply(raw, nowUtc);

        bool back = false;
        DateTime? episodeStart = null;
        if (changed)
        {
            // Only the first entry into Offline sets the start, so an episode spans any later
            // changes between non-healthy states.
            if (Sm.State == HealthState.Offline)
            {
                // Keep an existing outage-episode start.
                _episodeStartUtc ??= nowUtc;
            }
            else if (Sm.State is HealthState.Protected or HealthState.Degraded)
            {
                // BackOnline is reported only if Offline was reached; recovering from a fault that
                // never went Offline reports nothing.
                if (_episodeStartUtc is { } start)
                {
                    back = true;
                    episodeStart = start;
                    _episodeStartUtc = null;
                }
            }
        }

        // A null local check counts as not up, so it also arms the re-probe kick.
        bool linkUp = local is { PhysicalLinkUp: true, XrayRunning: true, SingboxRunning: true, TunPresent: true, TunUp: true, RouteViaTun: true };
        bool kickProbe = false;
        // The kick fires once per down period: it is re-armed on every not-up tick and cleared on
        // the first fully-up tick.
        if (!linkUp)
        {
            _needProbeKick = true;
        }
        else if (_needProbeKick)
        {
            _needProbeKick = false;
            kickProbe = true;
        }

        return new TickResult(raw, changed, from, fromSince, back, episodeStart, kickProbe);
    }

    /// <summary>
    /// Run the recovery policy, but never react to a crash or missing route when the fresh evaluation
    /// no longer confirms a local cause. Stale state from one tick must not restart a newly recovered stack.
    /// </summary>
    public RecoveryDecision Recover(LocalChecks local, RawVerdict raw, DateTime nowUtc)
    {
        (HealthState state, string reason) = PolicyView(Sm.State, Sm.Reason, raw);
        return Policy.Tick(state, reason, local.PhysicalLinkUp, nowUtc);
    }

    /// <summary>
    /// Compares the machine's possibly older state with this tick's fresh verdict. Example: the
    /// machine says Offline "xray_down" but raw now says "no_traffic", so the policy sees Starting
    /// and does not restart.
    /// </summary>
    public static (HealthState state, string reason) PolicyView(HealthState state, string reason, RawVerdict raw)
    {
        // Only local-cause faults are rewritten; remote or DNS faults pass through unchanged.
        if ((state is HealthState.Offline or HealthState.Exposed) && IsLocalCause(reason))
        {
            if (!IsLocalCause(raw.Reason))
            {
                return (HealthState.Starting, null!);
            }

            // Both are local causes, so the fresh verdict wins because its reason may have moved,
            // e.g. from tun_missing to route_bypass.
            return (raw.State, raw.Reason);
        }

        return (state, reason);
    }

    private static bool IsLocalCause(string reason) =>
        reason is "xray_down" or "singbox_down" or "tun_missing" or "route_bypass";
}
