/*
 * Watches a tunnel's health and drives its recovery. Start launches four background loops (local
 * tick, remote probe, DNS probe, housekeeping) plus the traffic monitor. Three of the loops sleep
 * on their own capacity-one semaphore, which Kick can release early. The probe loops put their
 * latest results in volatile fields and then kick the tick. Under the single _gate, the tick
 * gathers local checks, steps the state machine through TickEngine, notifies, captures incidents,
 * applies recovery and publishes a snapshot. Public commands and core-exit handling take the same
 * gate, and AfterRestart clears the cached local checks so the probe loops wait for a fresh tick.
 */
using System.IO;
using System.Net.NetworkInformation;

namespace TunMon.Core;

/// <summary>
/// The brain: a fast tick for local checks and state evaluation, probes on their own
/// cadence, recovery on its own. Everything funnels through one command gate.
/// </summary>
public sealed class TunnelMonitor : IDisposable
{
    /// <summary>
    /// Cap on queued latency points; RecordLatency dequeues the oldest once the count goes past it.
    /// </summary>
    private const int LatencyHistoryMax = 120;

    private readonly AppPaths _paths;
    private readonly Settings _settings;
    private readonly ConfigStore _configs;
    private readonly CoreSupervisor _cores;
    private readonly EventJournal _journal;
    private readonly IncidentWriter _incidents;
    private readonly LocalProbe _local;
    private readonly RemoteProber _remote;
    private readonly DnsProber _dns;
    private readonly TrafficMonitor _traffic;
    private readonly StateMachine _sm;
    private readonly RecoveryPolicy _policy;
    /// <summary>
    /// Serializes ticks, user commands and unexpected-exit handling, so the state machine, policy
    /// and core restarts have one caller at a time. It is not reentrant, so code that holds it must
    /// not call the public gated methods.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Each kick semaphore has a maximum of 1: a Release wakes the matching loop's WaitAsync early,
    /// and several kicks before the wake collapse into one.
    /// </summary>
    private readonly SemaphoreSlim _tickKick = new(0, 1);
    private readonly SemaphoreSlim _probeKick = new(0, 1);
    private readonly SemaphoreSlim _dnsKick = new(0, 1);
    /// <summary>
    /// Guarded by lock on itself: the remote loop writes it and snapshot building reads it.
    /// </summary>
    private readonly Queue<LatencyPoint> _latency = new();
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Holds the expected exit IP, worked out from the override, the config and a host resolver,
    /// using a UTC clock.
    /// </summary>
    private readonly ExpectedExitTracker _exit = new(ExpectedExitTracker.ResolveHostAsync, () => DateTime.UtcNow);

    /// <summary>
    /// Written by the tick and nulled by AfterRestart; the probe and housekeeping loops read it
    /// without locking to decide whether to act.
    /// </summary>
    private LocalChecks? _lastLocal;
    /// <summary>
    /// Volatile because loop threads write these while the tick reads them.
    /// </summary>
    private volatile RemoteProbe? _lastProbe;
    private volatile DnsProbe? _lastDns;
    private volatile string? _ssid;

    /// <summary>
    /// Starts true, so a first tick with the link down counts as a drop and a first tick with the
    /// link up logs nothing.
    /// </summary>
    private bool _lastLinkUp = true;
    private DateTime _linkDownAtUtc;
    private DateTime _lastTickUtc;
    /// <summary>
    /// Local calendar date, compared in RollDay to reset the daily counters.
    /// </summary>
    private DateTime _today = DateTime.Now.Date;
    private int _dropsToday;
    private double _offlineSecondsToday;
    private double _exposedSecondsToday;
    /// <summary>
    /// Non-null while a coverage gap is open; holds the tick time when the gap was first seen.
    /// </summary>
    private DateTime? _leakSinceUtc;
    /// <summary>
    /// Together with _lastIncidentDir, lets CaptureIncident fold captures made within 10 seconds
    /// into the previous bundle.
    /// </summary>
    private DateTime _lastIncidentUtc;
    private string? _lastIncidentDir;
    private bool _offlineNotified;
    private bool _offlineIncidentCaptured;
    /// <summary>
    /// Null means the next Exposed tick notifies at once.
    /// </summary>
    private DateTime? _lastExposedNotifyUtc;
    private bool _exposureUnacked;
    private bool _egressMismatchLogged;
    private bool _dnsMismatchLogged;
    private string? _lastDnsOrg;
    private string? _lastGoodStatusJson;
    private string? _lastRecoveryAction;
    /// <summary>
    /// Per-minute bucket of core error lines, used by OnCoreLine to log a burst once per minute.
    /// </summary>
    private DateTime _errorMinute;
    private int _errorLinesThisMinute;
    private bool _errorBurstLogged;
    /// <summary>
    /// MinValue makes the first housekeeping pass prune right away.
    /// </summary>
    private DateTime _lastPruneUtc = DateTime.MinValue;
    /// <summary>
    /// Set by StopAsync on the caller's thread and read by the loops and the exit handler.
    /// </summary>
    private volatile bool _stopping;
    private readonly TickEngine _engine;
    /// <summary>
    /// Most recent failed DNS probe, cleared on the next success; carried in the snapshot.
    /// </summary>
    private volatile DnsProbe? _lastDnsFailure;

    public TunnelMonitor(AppPaths paths, Settings settings, ConfigStore configs,
        CoreSupervisor cores, EventJournal journal, IncidentWriter incidents)
    {
        _paths = paths; _settings = settings; _configs = configs; _cores = cores;
        _journal = journal; _incidents = incidents;
        _local = new LocalProbe();
        _remote = new RemoteProber(settings);
        _dns = new DnsProber(settings);
        _traffic = new TrafficMonitor();
        _sm = new StateMachine(DateTime.UtcNow.AddSeconds(20));
        _policy = new RecoveryPolicy(RecoveryTimings.From(settings));
        // The engine shares _sm and _policy with this class, which reads _sm.State, Reason and
        // Detail directly after each Step.
        _engine = new TickEngine(_sm, _policy);

        // Core events can be raised on the supervisor's threads, so both handlers keep their own
        // state or defer to the gate.
        _cores.UnexpectedExit += OnUnexpectedExit;
        _cores.Line += OnCoreLine;
        _traffic.AuthRejected += code =>
            _journal.Record("traffic_unavailable", "warn",
                $"Traffic stats are unavailable: sing-box rejected the request ({code}).",
                new { code });
        // Both network events only kick the tick; they arrive on system threads.
        NetworkChange.NetworkAddressChanged += OnNetworkChanged;
        NetworkChange.NetworkAvailabilityChanged += OnNetworkChanged;
    }

    /// <summary>Latest published snapshot — any thread.</summary>
    public MonitorSnapshot? Latest { get; private set; }

    public EventJournal Journal => _journal;
    public event Action<MonitorSnapshot>? Updated;
    public event Action<string, string, bool>? Notify; // title, body, failure

    public void Start()
    {
        // Set before the loops start, so the traffic monitor's first request already has an
        // endpoint and secret.
        _traffic.Secret = _configs.ClashApiSecret;
        _traffic.Endpoint = _configs.ClashApiEndpoint;
        // Read synchronously once so the first snapshot can already show the SSID.
        _ssid = LocalProbe.ReadSsid();
        var ct = _cts.Token;
        // Fire-and-forget: each loop runs until the token is cancelled.
        Task.Run(() => LocalLoopAsync(ct));
        Task.Run(() => RemoteLoopAsync(ct));
        Task.Run(() => DnsLoopAsync(ct));
        Task.Run(() => HousekeepingLoopAsync(ct));
        Task.Run(() => _traffic.RunAsync(ct));
    }

    /// <summary>Manual restart: clears the pause and restarts both cores.</summary>
    public async Task ManualRestartAsync()
    {
        await _gate.WaitAsync();
        try
        {
            // Resume lifts the policy's pause, so automatic recovery retries at its normal stages
            // again.
            _policy.Resume();
            _journal.Record("manual_restart", "info", "Tunnel restarted by user; auto-recovery back to full speed.");
            await _cores.RestartAsync(RecoveryAction.RestartAll);
            AfterRestart();
        }
        finally { _gate.Release(); }
    }

    /// <summary>Re-imports the v2rayN subscription files; previous configs stay if validation fails.</summary>
    public async Task<(bool Ok, string Detail)> ReimportAsync()
    {
        await _gate.WaitAsync();
        try
        {
            // Returns an ok flag, import info and an error text; when ok is false the previous
            // configs remain in use.
            var (ok, info, error) = _configs.ImportValidated();
            if (!ok)
            {
                _journal.Record("config_invalid", "error", "Re-import failed validation; kept the previous configs.", new { error });
                return (false, error!);
            }
            _journal.Record("config_imported", "info",
                $"Imported v2rayN configs: {info!.Protocol}/{info.Security} to {info.ServerAddress}:{info.ServerPort}, {info.XrayRuleCount} routing rules, tun MTU {info.TunMtu}.", info);
            // The new import may carry a different API endpoint, so it is refreshed before the
            // restart.
            _traffic.Endpoint = _configs.ClashApiEndpoint;
            // Clears the tracked expectation, so the next RefreshAsync works out the exit for the
            // newly imported server.
            _exit.Reset();
            await _cores.RestartAsync(RecoveryAction.RestartAll);
            AfterRestart();
            return (true, "Imported and restarted.");
        }
        finally { _gate.Release(); }
    }

    public async Task SetVerboseAsync(bool on)
    {
        await _gate.WaitAsync();
        try
        {
            // Saved before the restart, so the choice survives an app restart even if the core
            // restart fails.
            _settings.VerboseLogging = on;
            _settings.Save(_paths.SettingsFile);
            _configs.ApplyLogLevels(on);
            _journal.Record(on ? "verbose_on" : "verbose_off", "info",
                on ? "Verbose core logging on." : "Verbose core logging off.");
            await _cores.RestartAsync(RecoveryAction.RestartAll); // log level is a startup-time setting
            AfterRestart();
        }
        finally { _gate.Release(); }
    }

    public async Task<string?> CaptureNowAsync()
    {
        await _gate.WaitAsync();
        // Goes through the 10-second merge window, so it may return the directory of a bundle
        // written moments ago.
        try { return CaptureIncident("manual", "Manual capture from the dashboard"); }
        finally { _gate.Release(); }
    }

    public void AcknowledgeExposure()
    {
        // Not gated: a plain flag write, then a tick kick so the next snapshot shows the
        // acknowledgement without waiting out the interval.
        _exposureUnacked = false;
        _journal.Record("exposure_acknowledged", "info", "Exposure incident acknowledged by user.");
        Kick(_tickKick);
    }

    public async Task StopAsync()
    {
        // Second and later calls return at once.
        if (_stopping) return;
        _stopping = true;
        // Cancels the loops first, then waits on the gate so any in-flight tick or restart
        // finishes before the cores are stopped.
        _cts.Cancel();
        await _gate.WaitAsync();
        try
        {
            // Forces Stopped, so the final snapshot shows it whatever state the machine was in.
            _sm.Force(HealthState.Stopped, null, "TunMon stopped the tunnel.", DateTime.UtcNow);
            await _cores.StopAllAsync();
            _journal.Record("shutdown", "info", "TunMon stopped; cores shut down.");
            // Uses the last tick's checks, or gathers fresh ones if a restart cleared them.
            Publish(DateTime.UtcNow, _lastLocal ?? _local.Gather(_cores));
        }
        finally { _gate.Release(); }
    }

    private async Task LocalLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // Tick errors are journaled and the loop carries on. Once the token is cancelled the
            // filter lets the exception end the loop.
            try { await TickAsync(); }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                _journal.Record("monitor_error", "error", "Tick failed: " + ex.Message, new { detail = ex.ToString() });
            }
            // Returns after the configured interval, or earlier on a kick, network change or
            // cancellation.
            await WaitAsync(_tickKick, TimeSpan.FromMilliseconds(_settings.LocalCheckIntervalMs), ct);
        }
    }

    private async Task RemoteLoopAsync(CancellationToken ct)
    {
        // Three seconds after start, or earlier on a kick.
        await WaitAsync(_probeKick, TimeSpan.FromSeconds(3), ct); // first probe soon after start
        while (!ct.IsCancellationRequested)
        {
            var local = _lastLocal;
            // Probes only when every local precondition holds. A null _lastLocal (after a restart
            // and before the next tick) fails the pattern, so the loop just waits.
            if (local is { PhysicalLinkUp: true, XrayRunning: true, SingboxRunning: true, TunPresent: true, RouteViaTun: true })
            {
                try
                {
                    var imp = _configs.Current;
                    // Resolve before probing so the very first exit-IP check already has an
                    // expected value — a mismatch must not be mistaken for "no expectation".
                    var expected = await _exit.RefreshAsync(_settings.ExpectedEgressIpOverride, imp?.ExpectedEgressIp, imp?.ServerAddress, adoptIp: null, ct);
                    var probe = await _remote.ProbeAsync(expected, ct);
                    // Example: expected A, probe sees B. RefreshAsync, offered B, returns either A
                    // (the first probe stands) or B (B is adopted and the probe runs again, so the
                    // mismatch counters are judged against B).
                    if (probe.EgressIp != null && expected != null && probe.EgressIp != expected)
                    {
                        // The server may have rotated its address: re-resolve, offering the
                        // observed exit, and probe again if the expectation changed.
                        var adopted = await _exit.RefreshAsync(_settings.ExpectedEgressIpOverride, imp?.ExpectedEgressIp, imp?.ServerAddress, probe.EgressIp, ct);
                        if (adopted != expected)
                        {
                            expected = adopted;
                            probe = await _remote.ProbeAsync(expected, ct); // re-render against the adopted expectation
                        }
                    }
                    _lastProbe = probe;
                    RecordLatency(probe);

                    // Logged once per mismatch streak. A single mismatch only triggers the quick
                    // confirmation in NextProbeDelay, so two in a row counts as confirmed.
                    if (probe.ConsecutiveMismatches >= 2 && !_egressMismatchLogged)
                    {
                        _egressMismatchLogged = true;
                        _journal.Record("egress_mismatch", "critical",
                            $"Exit IP is {probe.EgressIp}, expected {expected}: traffic is leaving outside the tunnel.",
                            new { observed = probe.EgressIp, expected });
                    }
                    // Re-arms the one-time log once a probe sees the expected exit.
                    if (probe.ConsecutiveMismatches == 0) _egressMismatchLogged = false;

                    // Equality, not >=: logs only on the probe where the failure streak reaches
                    // two, not on each later failure.
                    if (probe.ConsecutiveFailures == 2)
                        _journal.Record("probe_failed", "warn", "Two consecutive probes through the tunnel failed: " + probe.Error, new { detail = probe.Error });

                    // Lets the tick re-evaluate state with the fresh probe instead of waiting for
                    // its own interval.
                    Kick(_tickKick);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            }
            // Full cadence while healthy; a quick confirmation retry after a single failure or mismatch.
            await WaitAsync(_probeKick, NextProbeDelay(), ct);
        }
    }

    private async Task DnsLoopAsync(CancellationToken ct)
    {
        // The first DNS check waits 20 seconds, or less on a kick, such as from a link coming
        // back.
        await WaitAsync(_dnsKick, TimeSpan.FromSeconds(20), ct); // give the tunnel a moment to settle after boot
        while (!ct.IsCancellationRequested)
        {
            var checkedOk = false;
            var local = _lastLocal;
            // Unlike the remote loop, this does not require the xray core to be running.
            if (local is { PhysicalLinkUp: true, SingboxRunning: true, TunPresent: true, RouteViaTun: true })
            {
                var dns = await _dns.ProbeAsync(ct);
                // A non-null resolver org marks a successful probe.
                if (dns.ResolverOrg != null)
                {
                    checkedOk = true;
                    _lastDns = dns;
                    _lastDnsFailure = null;
                    // Case-insensitive substring test: any org name that contains the configured
                    // text counts as a match.
                    var mismatch = !dns.ResolverOrg.Contains(_settings.ExpectedDnsResolverOrg, StringComparison.OrdinalIgnoreCase);
                    if (mismatch && !_dnsMismatchLogged)
                    {
                        _dnsMismatchLogged = true;
                        _journal.Record("dns_unexpected", "warn",
                            $"DNS answers came from {dns.ResolverOrg} ({dns.ResolverIp}), not {_settings.ExpectedDnsResolverOrg}.", dns);
                    }
                    else if (!mismatch) _dnsMismatchLogged = false;
                    // Journals each change of resolver org, including the first successful result.
                    if (dns.ResolverOrg != _lastDnsOrg)
                    {
                        _lastDnsOrg = dns.ResolverOrg;
                        _journal.Record("dns_resolver", "info", $"DNS resolver seen externally: {dns.ResolverOrg} ({dns.ResolverIp}).", dns);
                    }
                    Kick(_tickKick);
                }
                else
                {
                    // A failure keeps the last good result in _lastDns; only when there was no
                    // success yet does the failed probe take its place.
                    _lastDnsFailure = dns;
                    if (_lastDns?.ResolverOrg == null) _lastDns = dns;
                    Kick(_tickKick);
                }
            }
            // Retries after 30 seconds when the check failed or was skipped; otherwise waits the
            // configured interval.
            await WaitAsync(_dnsKick, TimeSpan.FromSeconds(checkedOk ? _settings.DnsProbeIntervalS : 30), ct);
        }
    }

    private async Task HousekeepingLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var local = _lastLocal;
                // The SSID is re-read only while the link is up, once a minute.
                if (local is { PhysicalLinkUp: true })
                    _ssid = LocalProbe.ReadSsid();
                // Prunes at most once every six hours.
                if (DateTime.UtcNow - _lastPruneUtc > TimeSpan.FromHours(6))
                {
                    _lastPruneUtc = DateTime.UtcNow;
                    _journal.Prune(_settings.EventLogRetentionDays, _settings.CoreLogRetentionDays, _settings.CoreLogMaxTotalMb);
                }
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                _journal.Record("monitor_error", "error", "Housekeeping failed: " + ex.Message);
            }
            // Fixed one-minute cadence with no kick semaphore; cancellation ends the loop.
            try { await Task.Delay(TimeSpan.FromMinutes(1), ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task TickAsync()
    {
        await _gate.WaitAsync();
        try
        {
            // StopAsync sets _stopping before taking the gate, so a tick that gets the gate after
            // a stop does nothing and cannot overwrite the Stopped state.
            if (_stopping) return;
            var now = DateTime.UtcNow;
            // Rolls the day first, so the counters updated later in this tick go to the new day.
            RollDay();
            var local = _local.Gather(_cores);
            // Runs before _lastLocal is overwritten, because the link-down message names the
            // previous tick's adapter and IP.
            HandleLinkTransition(local, now);
            TrackLeakWindow(local, now);
            _lastLocal = local;

            // Combines this tick's local checks with the loops' latest probe and DNS results and
            // the current expectations.
            var eval = _engine.Step(local, _lastProbe, _lastDns, CurrentExpectations(), now);
            if (eval.Changed)
                OnStateChanged(eval.From, eval.FromSinceUtc, now);
            // Sends the back-online notice only if this episode had sent the offline notice, then
            // re-arms both one-shot flags.
            if (eval.BackOnline)
            {
                if (_offlineNotified)
                    Notify?.Invoke("Tunnel back online", $"Recovered after {(now - (eval.EpisodeStartUtc ?? now)).TotalSeconds:0}s.", false);
                _offlineNotified = false;
                _offlineIncidentCaptured = false; // next episode captures again
            }
            if (eval.KickProbe) Kick(_probeKick);

            // Runs after Step, so the time since the last tick counts only if the new state is
            // Offline.
            AccountOfflineTime(now);
            NotifyAndCapture(now, local);

            // Recovery runs inside the gate, so a core restart blocks commands and exit handling
            // until it ends.
            var rec = _engine.Recover(local, eval.Raw, now);
            await ActAsync(rec, now);
            // Publishes last, so the snapshot reflects any restart or state change made in this
            // tick.
            Publish(now, local);
        }
        finally { _gate.Release(); }
    }

    private void HandleLinkTransition(LocalChecks local, DateTime now)
    {
        // Edge-triggered: only the up-to-down and down-to-up changes act.
        if (_lastLinkUp && !local.PhysicalLinkUp)
        {
            _lastLinkUp = false;
            _linkDownAtUtc = now;
            _dropsToday++;
            // Resets the prober's counters and installs a failed probe dated now, so the engine
            // sees the outage at once instead of a stale success.
            _remote.ResetCounters();
            _lastProbe = new RemoteProbe(now, false, null, null, 2, 0, "network link went down");
            _journal.Record("link_down", "warn",
                $"Network link lost ({_lastLocal?.PhysicalName ?? "?"}, {_ssid ?? "no SSID"}).",
                new { adapter = _lastLocal?.PhysicalName, ssid = _ssid, ip = _lastLocal?.PhysicalIp });
        }
        else if (!_lastLinkUp && local.PhysicalLinkUp)
        {
            _lastLinkUp = true;
            // The outage is measured between ticks, so its accuracy is one tick interval.
            var down = (now - _linkDownAtUtc).TotalSeconds;
            _journal.Record("link_up", "info",
                $"Network link back after {down:0}s on {local.PhysicalName} ({local.PhysicalIp}).",
                new { outage_seconds = Math.Round(down, 1), adapter = local.PhysicalName, ip = local.PhysicalIp, gateway = local.Gateway });
            // Runs off the gate; the volatile field takes the result whenever the read finishes.
            Task.Run(() => _ssid = LocalProbe.ReadSsid());
            // Wakes both probe loops, so checks resume right away instead of after their
            // intervals.
            Kick(_probeKick);
            Kick(_dnsKick);
        }
    }

    /// <summary>Measures direct-traffic exposure: from the first tick that sees the coverage gap
    /// (stopped core, missing or down tun, or lost tun route while the link is up) to the tick where
    /// traffic is covered again.</summary>
    private void TrackLeakWindow(LocalChecks local, DateTime now)
    {
        // A gap counts only while the physical link is up; with the link down no traffic leaves
        // directly.
        var gap = local.PhysicalLinkUp && (!local.SingboxRunning || !local.TunPresent || !local.TunUp || !local.RouteViaTun);
        if (gap && _leakSinceUtc == null)
        {
            _leakSinceUtc = now;
            _journal.Record("leak_window_start", "warn",
                "The tun isn't carrying traffic while the link is up; traffic is using the network directly.",
                new { sing_box_running = local.SingboxRunning, tun_present = local.TunPresent, route_via_tun = local.RouteViaTun });
        }
        else if (!gap && _leakSinceUtc != null)
        {
            var since = _leakSinceUtc.Value;
            var seconds = (now - since).TotalSeconds;
            _leakSinceUtc = null;
            // Added only when the window closes, so a window still open is not in the total, and
            // one spanning midnight counts toward the day it ends.
            _exposedSecondsToday += seconds;
            _journal.Record("leak_window_end", "warn",
                $"The tun is carrying traffic again; the direct-traffic window lasted about {seconds:0.0}s.",
                new { direct_seconds_approx = Math.Round(seconds, 1) });
        }
    }

    private void OnStateChanged(HealthState from, DateTime fromSinceUtc, DateTime now)
    {
        // The state after the change, read from the machine that Step just updated.
        var to = _sm.State;
        var severity = to switch
        {
            HealthState.Protected => "info",
            HealthState.Degraded => "warn",
            HealthState.Offline => "error",
            HealthState.Exposed => "critical",
            _ => "info",
        };
        _journal.Record("state_change", severity, $"{from} → {to}: {_sm.Detail}",
            new { from = from.ToString().ToLowerInvariant(), to = to.ToString().ToLowerInvariant(), reason = _sm.Reason, detail = _sm.Detail });

        if (to == HealthState.Exposed)
        {
            _exposureUnacked = true;
            _lastExposedNotifyUtc = null; // a new Exposed episode notifies right away
            // Goes through the merge window, so a crash captured seconds earlier covers this one.
            CaptureIncident(_sm.Reason ?? "exposed", "Traffic exposed: " + _sm.Detail);
        }

        // States whose probing already retries on its own get no extra kick.
        if (ShouldKickProbeAfterChange(_sm.Reason)) Kick(_probeKick);
    }

    /// <summary>
    /// Builds a throwaway snapshot so Diagnostician can phrase the situation from it and the last
    /// 50 journal events; falls back to the state detail when it returns null.
    /// </summary>
    private string PlainText(DateTime now, LocalChecks local) =>
        Diagnostician.For(BuildSnapshot(now, local), _journal.Recent(50))?.Happening ?? _sm.Detail;

    private void NotifyAndCapture(DateTime now, LocalChecks local)
    {
        // Length of the current state's episode, measured from when it began.
        var episodeSeconds = (now - _sm.SinceUtc).TotalSeconds;
        switch (_sm.State)
        {
            case HealthState.Offline:
                // At most once per offline episode; the flag is cleared when the tick reports
                // BackOnline.
                if (!_offlineNotified && episodeSeconds >= _settings.OfflineNotifyAfterS)
                {
                    _offlineNotified = true;
                    Notify?.Invoke("Tunnel offline", PlainText(now, local), false);
                }
                if (!_offlineIncidentCaptured && episodeSeconds >= _settings.OfflineIncidentAfterS)
                {
                    _offlineIncidentCaptured = true;
                    CaptureIncident(_sm.Reason ?? "offline", $"Offline for {episodeSeconds:0}s: {_sm.Detail}");
                }
                break;

            case HealthState.Exposed:
                // Repeats every ExposedRenotifyMinutes for as long as the state stays Exposed.
                if (_lastExposedNotifyUtc == null || (now - _lastExposedNotifyUtc.Value) >= TimeSpan.FromMinutes(_settings.ExposedRenotifyMinutes))
                {
                    _lastExposedNotifyUtc = now;
                    Notify?.Invoke("Traffic is leaking", PlainText(now, local), true);
                }
                break;
        }
    }

    private async Task ActAsync(RecoveryDecision d, DateTime now)
    {
        // JustPaused marks the decision where the policy enters its pause; the same decision may
        // still carry a restart action.
        if (d.JustPaused)
        {
            _journal.Record("recovery_paused", "critical", d.Why, new { window_restarts = _policy.RestartsInWindow(now) });
            Notify?.Invoke("Tunnel keeps stopping",
                "TunMon has restarted it 5 times in 10 minutes, so it will now retry every 5 minutes. Open TunMon to see why.", true);
            CaptureIncident("recovery_paused", d.Why);
        }
        if (d.Action == RecoveryAction.None) return;

        // Local time, for display in the snapshot and incident bundles.
        _lastRecoveryAction = $"{now.ToLocalTime():HH:mm:ss} {d.Action}: {d.Why}";
        _journal.Record("core_restart", "warn", $"{Describe(d.Action)}: {d.Why}.",
            new { action = d.Action.ToString(), why = d.Why, window_restarts = _policy.RestartsInWindow(now) });
        // The caller holds the gate; AfterRestart then tells the engine about the restart and
        // kicks a fresh tick.
        await _cores.RestartAsync(d.Action);
        AfterRestart();
    }

    private void OnUnexpectedExit(CoreKind kind, int code)
    {
        // Checked before queuing and again inside the gate, because a stop may begin while the
        // task waits.
        if (_stopping) return;
        // Runs on the thread pool so the thread raising the event returns at once instead of
        // waiting for the gate.
        _ = Task.Run(async () =>
        {
            await _gate.WaitAsync();
            try
            {
                if (_stopping) return;
                var now = DateTime.UtcNow;
                var name = kind == CoreKind.Xray ? "xray" : "sing-box";
                _journal.Record("core_exit", "error", $"{name} exited unexpectedly (code {code}).",
                    new { core = name, exit_code = code, log_tail = _cores.Logs[kind].Tail(15) });
                CaptureIncident(name + "_crash", $"{name} exited unexpectedly (code {code})");
                // The policy chooses the action for this exit; it goes through the same ActAsync
                // path as tick decisions.
                await ActAsync(_policy.OnCoreExited(kind, now), now);
            }
            finally { _gate.Release(); }
        });
    }

    private void OnCoreLine(CoreKind kind, string line)
    {
        // Every line is already in the core log via CoreSupervisor; only watch for interesting patterns here.
        if (kind == CoreKind.Singbox && line.Contains("missing default interface", StringComparison.Ordinal))
            _journal.Record("singbox_interface_lost", "warn", "sing-box reports: missing default interface.");

        // Only lines carrying either error marker are counted.
        if (!(line.Contains("ERROR", StringComparison.Ordinal) || line.Contains("[Error]", StringComparison.Ordinal)))
            return;
        var minute = DateTime.UtcNow;
        // Truncates to the start of the minute, e.g. 12:34:56.7 becomes 12:34:00, which forms the
        // bucket key.
        minute = minute.AddTicks(-(minute.Ticks % TimeSpan.TicksPerMinute));
        if (minute != _errorMinute)
        {
            _errorMinute = minute;
            _errorLinesThisMinute = 0;
            _errorBurstLogged = false;
        }
        // Logs once per minute bucket, on the 100th error line.
        if (++_errorLinesThisMinute >= 100 && !_errorBurstLogged)
        {
            _errorBurstLogged = true;
            _journal.Record("error_burst", "warn", $"{(kind == CoreKind.Xray ? "xray" : "sing-box")} logged 100+ errors this minute (retry storm).", new { core = kind.ToString(), line });
        }
    }

    private void OnNetworkChanged(object? sender, EventArgs e) => Kick(_tickKick);

    /// <summary>Captures an incident bundle, merging into the previous one if it was written moments ago.</summary>
    private string CaptureIncident(string reason, string title)
    {
        // Within 10 seconds of the last capture, returns the previous directory and journals a
        // merge. For example, an Exposed capture at t and a crash at t+3s share one bundle.
        if (_lastIncidentDir != null && DateTime.UtcNow - _lastIncidentUtc < TimeSpan.FromSeconds(10))
        {
            _journal.Record("incident_merged", "info",
                $"{title}: covered by incident {Path.GetFileName(_lastIncidentDir)}.",
                new { reason, dir = _lastIncidentDir });
            return _lastIncidentDir;
        }
        // The timestamp is set before writing, so the merge window runs from the start of this
        // capture.
        _lastIncidentUtc = DateTime.UtcNow;
        _lastIncidentDir = CaptureIncidentNow(reason, title);
        return _lastIncidentDir;
    }

    private string CaptureIncidentNow(string reason, string title)
    {
        var latest = Latest;
        // Uses the last published snapshot, which reflects the previous tick; "{}" is used before
        // the first publish.
        var statusJson = latest == null ? "{}" : EventJournal.Serialize(latest.ToStatusDocument(_paths));
        var recovery = $"stage {_policy.StageName}, {_policy.RestartsInWindow(DateTime.UtcNow)} restart(s) in window, "
            + $"paused={_policy.Paused}, last action: {_lastRecoveryAction ?? "none"}";
        // Passes the last Protected status as well, for comparison with the current one.
        var dir = _incidents.Capture(reason, title, statusJson, _lastGoodStatusJson, recovery);
        _journal.Record("incident_captured", "info", "Incident bundle written: " + Path.GetFileName(dir), new { dir });
        return dir;
    }

    /// <summary>
    /// Assembles state, cached probe and DNS results, policy status, daily counters, copies of the
    /// traffic and latency history, and config into one immutable snapshot.
    /// </summary>
    private MonitorSnapshot BuildSnapshot(DateTime now, LocalChecks local) =>
        new(now, _sm.State, _sm.Reason, _sm.Detail, _sm.SinceUtc, local, _ssid, _lastProbe, _lastDns,
            CurrentExpectations().EgressIp,
            CoreStatusOf(CoreKind.Xray, now), CoreStatusOf(CoreKind.Singbox, now),
            _policy.Paused, _policy.StageName, _policy.RestartsInWindow(now), _lastRecoveryAction,
            _dropsToday, (long)_offlineSecondsToday, _exposedSecondsToday,
            _traffic.Latest, _traffic.History(), LatencyHistory(),
            _exposureUnacked, _settings.VerboseLogging, _configs.Current, _lastDnsFailure);

    private void Publish(DateTime now, LocalChecks local)
    {
        var snap = BuildSnapshot(now, local);
        Latest = snap;
        var doc = snap.ToStatusDocument(_paths);
        try
        {
            // An IOException while writing the status is ignored so the tick can go on; the
            // last-good status changes only after a write succeeds while Protected.
            _journal.WriteStatus(doc);
            if (snap.State == HealthState.Protected)
                _lastGoodStatusJson = EventJournal.Serialize(doc);
        }
        catch (IOException) { }
        // Subscribers run on the tick's thread while the gate is still held.
        Updated?.Invoke(snap);
    }

    private CoreStatus CoreStatusOf(CoreKind kind, DateTime now)
    {
        var pid = _cores.Pid(kind);
        var started = _cores.StartedUtc(kind);
        // Null uptime when the core has no start time.
        long? uptimeSeconds = started is { } s ? (long)(now - s).TotalSeconds : null;
        return new CoreStatus(pid, uptimeSeconds);
    }

    /// <summary>
    /// Staleness windows are twice the interval plus slack; for example, a 60-second remote
    /// interval gives 135 seconds, and a 300-second DNS interval gives 660.
    /// </summary>
    private Expectations CurrentExpectations() =>
        new(_exit.Current(_settings.ExpectedEgressIpOverride, _configs.Current?.ExpectedEgressIp, _configs.Current?.ServerAddress),
            _settings.ExpectedDnsResolverOrg,
            _settings.SlowLatencyMs,
            TimeSpan.FromSeconds(_settings.RemoteProbeIntervalS * 2 + 15),
            TimeSpan.FromSeconds(_settings.DnsProbeIntervalS * 2 + 60));

    private TimeSpan NextProbeDelay()
    {
        var last = _lastProbe;
        // A streak of exactly one failure or mismatch gets the quick confirmation; longer streaks
        // fall through to the cadence rule.
        if (last != null && (last.ConsecutiveFailures == 1 || last.ConsecutiveMismatches == 1))
            return TimeSpan.FromSeconds(_settings.RemoteProbeConfirmS);
        return UsesFastProbeCadence(_sm.State, _sm.Reason)
            ? TimeSpan.FromSeconds(_settings.RemoteProbeFastIntervalS)
            : TimeSpan.FromSeconds(_settings.RemoteProbeIntervalS);
    }

    /// <summary>
    /// Reasons whose state already retries probing on its own.
    /// </summary>
    internal static bool ShouldKickProbeAfterChange(string? reason) =>
        reason is not ("probe_retrying" or "egress_unconfirmed");

    /// <summary>
    /// Fast cadence in any state other than Protected, except for these two reasons, which keep the
    /// normal interval.
    /// </summary>
    internal static bool UsesFastProbeCadence(HealthState state, string? reason) =>
        state != HealthState.Protected && reason is not ("exit_unknown" or "dns_unexpected");

    private void AfterRestart()
    {
        // The engine records the restart time; nulling _lastLocal makes the probe loops wait for
        // post-restart checks.
        _engine.NoteCoresRestarted(DateTime.UtcNow);
        _lastLocal = null;
        Kick(_tickKick);
    }

    private void RecordLatency(RemoteProbe p)
    {
        lock (_latency)
        {
            _latency.Enqueue(new LatencyPoint(p.AtUtc, p.LatencyMs));
            // Trims to the newest LatencyHistoryMax points.
            while (_latency.Count > LatencyHistoryMax)
                _latency.Dequeue();
        }
    }

    private IReadOnlyList<LatencyPoint> LatencyHistory()
    {
        // Copies under the lock, so callers can iterate without holding it.
        lock (_latency) return _latency.ToList();
    }

    private void AccountOfflineTime(DateTime now)
    {
        // Adds the time between consecutive Offline ticks, e.g. 2 seconds per tick at a 2-second
        // cadence. Gaps of 30 seconds or more, such as after a sleep, and the very first tick add
        // nothing.
        if (_sm.State == HealthState.Offline
            && _lastTickUtc != default && now - _lastTickUtc < TimeSpan.FromSeconds(30))
            _offlineSecondsToday += (now - _lastTickUtc).TotalSeconds;
        _lastTickUtc = now;
    }

    private void RollDay()
    {
        // Compares local dates, so the counters reset at local midnight.
        if (DateTime.Now.Date == _today) return;
        _today = DateTime.Now.Date;
        _dropsToday = 0;
        _offlineSecondsToday = 0;
        _exposedSecondsToday = 0;
    }

    private static string Describe(RecoveryAction a) => a switch
    {
        RecoveryAction.RestartXray => "Restarting xray",
        RecoveryAction.RestartSingbox => "Restarting sing-box",
        RecoveryAction.RestartAll => "Restarting both cores",
        _ => "No action",
    };

    private static async Task WaitAsync(SemaphoreSlim kick, TimeSpan delay, CancellationToken ct)
    {
        // Returns on a release, a timeout or cancellation; the result is ignored, and callers
        // check the token in their loop condition.
        try { await kick.WaitAsync(delay, ct); }
        catch (OperationCanceledException) { }
    }

    private static void Kick(SemaphoreSlim signal)
    {
        // Releases only when the count is zero; the catch covers two callers both seeing zero at
        // once.
        if (signal.CurrentCount == 0)
            try { signal.Release(); } catch (SemaphoreFullException) { }
    }

    public void Dispose()
    {
        // Unhooks the static network events, which would otherwise keep referencing this instance.
        NetworkChange.NetworkAddressChanged -= OnNetworkChanged;
        NetworkChange.NetworkAvailabilityChanged -= OnNetworkChanged;
        _cts.Cancel();
        _remote.Dispose();
        _dns.Dispose();
        _traffic.Dispose();
    }
}
