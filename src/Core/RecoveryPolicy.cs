namespace TunMon.Core;

/// <summary>The recovery policy's waits and restart budget, read from the settings.</summary>
public sealed record RecoveryTimings(
    TimeSpan LinkReturnGrace,
    TimeSpan SecondStageGrace,
    TimeSpan NoTrafficBeforeRestart,
    int MaxRestartsPerWindow,
    TimeSpan RestartWindow,
    TimeSpan SlowedRetry)
{
    public static RecoveryTimings From(Settings s) => new(
        TimeSpan.FromSeconds(s.LinkReturnGraceS),
        TimeSpan.FromSeconds(s.SecondStageGraceS),
        TimeSpan.FromSeconds(s.NoTrafficBeforeRestartS),
        s.MaxRestartsPerWindow,
        TimeSpan.FromMinutes(s.RestartWindowMinutes),
        TimeSpan.FromMinutes(s.SlowedRetryMinutes));
}

/// <summary>
/// What to restart and why, in plain words for the journal. JustPaused is set on the one restart
/// that used up the window's budget, so the pause is reported once.
/// </summary>
public sealed record RecoveryDecision(RecoveryAction Action, string Why, bool JustPaused);

/// <summary>
/// Decides engine restarts from the shown state: the failed engine first, both if the fault
/// outlasts that restart, nothing while the link is down or just back. Restarts are counted in a
/// window; once the budget is spent they slow down until the window passes or the user restarts.
/// Not thread-safe: TunnelMonitor calls it under its gate.
/// </summary>
public sealed class RecoveryPolicy(RecoveryTimings t)
{
    private enum Stage { Idle, LinkWait, FirstStage, SecondStage }

    private readonly List<DateTime> _restarts = [];
    private Stage _stage;
    private RecoveryAction _fault;        // the first-stage action of the fault being recovered
    private DateTime _stageAtUtc;         // the last restart of the current stage
    private DateTime? _noTrafficSinceUtc;
    private bool _linkDown;
    private DateTime _linkBackUtc = DateTime.MinValue;
    private DateTime _lastRestartUtc = DateTime.MinValue;

    /// <summary>True while restarts are slowed to one each SlowedRetry.</summary>
    public bool Paused { get; private set; }

    /// <summary>A short word for the incident's recovery note and the snapshot.</summary>
    public string StageName => Paused ? "Slowed" : _stage.ToString();

    /// <summary>Restarts in the window that ends at <paramref name="nowUtc"/>.</summary>
    public int RestartsInWindow(DateTime nowUtc) => _restarts.Count(r => nowUtc - r < t.RestartWindow);

    /// <summary>Manual restart: back to full speed with an empty window.</summary>
    public void Resume()
    {
        Paused = false;
        _restarts.Clear();
    }

    /// <summary>An engine exited on its own: restart it at once.</summary>
    public RecoveryDecision OnCoreExited(CoreKind kind, DateTime nowUtc)
    {
        EndQuietPause(nowUtc);
        var (action, name) = kind == CoreKind.Xray ? (RecoveryAction.RestartXray, "xray") : (RecoveryAction.RestartSingbox, "sing-box");
        return Begin(Stage.FirstStage, action, Restart(action, $"{name} exited", nowUtc), nowUtc);
    }

    /// <summary>One tick with the state and reason TickEngine.PolicyView gives.</summary>
    public RecoveryDecision Tick(HealthState state, string? reason, bool linkUp, DateTime nowUtc)
    {
        EndQuietPause(nowUtc);
        // The network needs a moment after the link returns before a restart helps.
        if (!linkUp)
            _linkDown = true;
        else if (_linkDown)
        {
            _linkDown = false;
            _linkBackUtc = nowUtc;
        }
        if (_linkDown || nowUtc - _linkBackUtc < t.LinkReturnGrace)
            return Idle(Stage.LinkWait, _linkDown ? "the network link is down" : "the network link just came back");

        var (first, fault) = (state, reason) switch
        {
            (HealthState.Offline, "xray_down") => (RecoveryAction.RestartXray, "xray isn't running"),
            (HealthState.Exposed, "singbox_down") => (RecoveryAction.RestartSingbox, "sing-box isn't running"),
            (HealthState.Exposed, "tun_missing") => (RecoveryAction.RestartSingbox, "the TUN adapter is missing"),
            (HealthState.Exposed, "route_bypass") => (RecoveryAction.RestartSingbox, "traffic is routing around the TUN"),
            _ => (RecoveryAction.None, null),
        };

        if (fault != null)
        {
            _noTrafficSinceUtc = null;
            if (_stage is not (Stage.FirstStage or Stage.SecondStage) || _fault != first)
                return Begin(Stage.FirstStage, first, Restart(first, fault, nowUtc), nowUtc);
            if (nowUtc - _stageAtUtc < t.SecondStageGrace)
                return None("waiting to see if the restart helped");
            return Begin(Stage.SecondStage, first, Restart(RecoveryAction.RestartAll,
                $"{fault} {(nowUtc - _stageAtUtc).TotalSeconds:0} s after a restart", nowUtc), nowUtc);
        }

        if (state == HealthState.Offline && reason == "no_traffic")
        {
            _noTrafficSinceUtc ??= nowUtc;
            var waited = nowUtc - _noTrafficSinceUtc.Value;
            if (waited < t.NoTrafficBeforeRestart)
                return None("waiting for traffic to return");
            var d = Restart(RecoveryAction.RestartAll, $"no traffic got through for {waited.TotalSeconds:0} s", nowUtc);
            if (d.Action != RecoveryAction.None)
                _noTrafficSinceUtc = nowUtc;
            return Begin(Stage.SecondStage, RecoveryAction.None, d, nowUtc);
        }

        return Idle(Stage.Idle, "nothing to recover");
    }

    /// <summary>Moves to <paramref name="stage"/> when the restart goes ahead.</summary>
    private RecoveryDecision Begin(Stage stage, RecoveryAction fault, RecoveryDecision d, DateTime nowUtc)
    {
        if (d.Action != RecoveryAction.None)
        {
            _stage = stage;
            _fault = fault;
            _stageAtUtc = nowUtc;
        }
        return d;
    }

    private RecoveryDecision Idle(Stage stage, string why)
    {
        _stage = stage;
        _noTrafficSinceUtc = null;
        return None(why);
    }

    private static RecoveryDecision None(string why) => new(RecoveryAction.None, why, false);

    /// <summary>A full window with no restart ends the pause, as Resume does.</summary>
    private void EndQuietPause(DateTime nowUtc)
    {
        if (Paused && nowUtc - _lastRestartUtc >= t.RestartWindow)
            Resume();
    }

    /// <summary>
    /// Counts a restart in the window, or holds it back while paused until SlowedRetry has passed
    /// since the one before.
    /// </summary>
    private RecoveryDecision Restart(RecoveryAction action, string why, DateTime nowUtc)
    {
        if (Paused && nowUtc - _lastRestartUtc < t.SlowedRetry)
            return None("recovery is slowed: " + why);

        _restarts.RemoveAll(r => nowUtc - r >= t.RestartWindow);
        _restarts.Add(nowUtc);
        _lastRestartUtc = nowUtc;
        if (Paused || _restarts.Count < t.MaxRestartsPerWindow)
            return new(action, why, false);

        Paused = true;
        return new(action, $"{why}; that is {_restarts.Count} restarts in {t.RestartWindow.TotalMinutes:0} minutes, "
            + $"so TunMon now retries every {t.SlowedRetry.TotalMinutes:0} minutes", true);
    }
}
