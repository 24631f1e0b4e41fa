/*
 * Checks RecoveryPolicy's restart decisions by driving a TickEngine with fixed checks at chosen
 * seconds after a base time, as the monitor's tick does. The engine keeps its state across calls
 * within one test, so each test ticks in rising time order. The asserted seconds show the timings
 * that default Settings give.
 */
using TunMon.Core;
using static TunMon.Core.RecoveryAction;

namespace TunMon.Tests;

public class RecoveryPolicyTests
{
    static readonly DateTime T = new(2025, 1, 1, 12, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// Healthy local checks; the variants below are made with with-expressions that change one
    /// field.
    /// </summary>
    static readonly LocalChecks Up = new(true, true, true, true, 7, 1500, true, true, "Wi-Fi", "127.0.0.3", "127.0.0.4", false);
    static readonly LocalChecks NoXray = Up with { XrayRunning = false };
    static readonly Expectations Exp = new("127.0.0.1", "cloudflare", 1500, TimeSpan.FromSeconds(75), TimeSpan.FromSeconds(660));

    /// <summary>
    /// xUnit makes a new instance per test, so each test starts with a fresh state machine and
    /// policy.
    /// </summary>
    readonly TickEngine _e = new(new StateMachine(DateTime.MinValue), new RecoveryPolicy(RecoveryTimings.From(new Settings())));

    /// <summary>As TunnelMonitor's tick: Step, then Recover with this tick's verdict, <paramref name="s"/> seconds in.</summary>
    RecoveryDecision Tick(LocalChecks local, double s, RemoteProbe? probe = null)
    {
        var now = T.AddSeconds(s);
        // Inputs not given are passed as null; these tests vary only the local checks and the
        // remote probe.
        return _e.Recover(local, _e.Step(local, probe!, null!, Exp, now).Raw, now);
    }

    [Fact]
    public void ShownXrayDown_RestartsXray_ThenBothEachSecondStageGrace()
    {
        Assert.Equal(None, Tick(NoXray, 0).Action); // not shown yet
        // The reason shows from 2 s. Xray alone is restarted first, then both engines every 20 s
        // (22 s, 42 s) while xray stays down.
        Assert.Equal(RestartXray, Tick(NoXray, 2).Action);
        Assert.Equal(None, Tick(NoXray, 21).Action);
        Assert.Equal(RestartAll, Tick(NoXray, 22).Action);
        Assert.Equal(None, Tick(NoXray, 41).Action);
        Assert.Equal(RestartAll, Tick(NoXray, 42).Action);
    }

    [Fact]
    public void NoActionWhileLinkIsDown_NorForLinkReturnGraceAfter()
    {
        var down = NoXray with { PhysicalLinkUp = false };
        Assert.Equal(None, Tick(down, 0).Action);
        Assert.Equal(None, Tick(down, 30).Action);
        // The link is back at 40 s, and the restart waits until 55 s, 15 s later.
        Tick(NoXray, 40);
        Assert.Equal(None, Tick(NoXray, 42).Action); // xray_down shown, link back 2 s
        Assert.Equal(None, Tick(NoXray, 54).Action);
        Assert.Equal(RestartXray, Tick(NoXray, 55).Action);
    }

    [Fact]
    public void NoTraffic_WaitsBeforeRestartingBoth()
    {
        // An unreachable probe with two consecutive failures and a timeout error.
        var dead = new RemoteProbe(T, false, null, null, 2, 0, "timeout");
        Tick(Up, 0, dead);
        Assert.Equal(None, Tick(Up, 2, dead).Action); // shown from here
        Assert.Equal(None, Tick(Up, 21, dead).Action);
        // Unlike a dead xray, no traffic skips the single-engine restart: both are restarted 20 s
        // after the reason shows.
        Assert.Equal(RestartAll, Tick(Up, 22, dead).Action);
    }

    /// <summary>xray stays down: restarts at 2, 22, 42, 62 and 82 s.</summary>
    List<RecoveryDecision> FiveRestarts()
    {
        Tick(NoXray, 0);
        return new[] { 2, 22, 42, 62, 82 }.Select(s => Tick(NoXray, s)).ToList();
    }

    [Fact]
    public void FifthRestartInWindow_PausesOnce_ThenSlowedUntilResume()
    {
        var five = FiveRestarts();
        Assert.DoesNotContain(five, d => d.Action == None);
        // Only the fifth restart within the window is flagged as starting the pause.
        Assert.Equal(new[] { false, false, false, false, true }, five.Select(d => d.JustPaused));
        Assert.True(_e.Policy.Paused);

        Assert.Equal(None, Tick(NoXray, 102).Action);
        Assert.Equal(None, Tick(NoXray, 381).Action);
        // While paused, no action is taken until 382 s, 300 s after the fifth restart, and that
        // action is not flagged as a new pause.
        var slowed = Tick(NoXray, 382);
        Assert.Equal((RestartAll, false), (slowed.Action, slowed.JustPaused));

        _e.Policy.Resume();
        // Resume ends the pause, so restarts continue at the 20 s pace.
        Assert.Equal(RestartAll, Tick(NoXray, 402).Action);
        Assert.False(_e.Policy.Paused);
    }

    [Fact]
    public void FullWindowWithoutRestart_EndsThePause()
    {
        FiveRestarts();
        Tick(Up, 681);
        Assert.True(_e.Policy.Paused);
        // 682 s is 600 s after the last restart at 82 s; one second earlier the pause still holds.
        Tick(Up, 682);
        Assert.False(_e.Policy.Paused);
    }

    [Fact]
    public void CoreExit_RestartsThatEngineAtOnce()
    {
        // An engine exit is answered on the same call, with no grace period.
        Assert.Equal(RestartSingbox, _e.Policy.OnCoreExited(CoreKind.Singbox, T).Action);
        Assert.Equal(RestartXray, _e.Policy.OnCoreExited(CoreKind.Xray, T).Action);
    }
}
