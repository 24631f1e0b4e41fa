/*
 * Tests UI text built from monitor snapshots and journal events. This covers where the route view
 * shows a break and its notes, the headline, the DNS note and the wording of events. Snap fills
 * one healthy snapshot and varies only the state, reason and link. Event serialises its data to a
 * JSON node, or leaves it null.
 */
using System.Text.Json;
using TunMon.Core;
using TunMon.UI;

namespace TunMon.Tests;

public sealed class UiTextTests
{
    private static MonitorSnapshot Snap(HealthState state, string? reason, bool linkUp = true)
    {
        var now = DateTime.UtcNow;
        var local = new LocalChecks(true, true, true, true, 35, 1500, true, linkUp, "Wi-Fi", "192.0.2.24", "192.0.2.1", false);
        return new MonitorSnapshot(now, state, reason, "", now, local, "HomeHotspot",
            new RemoteProbe(now, true, 112, "198.51.100.7", 0, 2, null), null, "203.0.113.10",
            new CoreStatus(1, 60), new CoreStatus(2, 60), false, "Idle", 0, null, 0, 0, 0, null, [], [], false, false, null, null);
    }

    private static JournalEvent Event(string type, object? data, string msg = "") =>
        new(DateTimeOffset.Now, type, "info", msg, data is null ? null : JsonSerializer.SerializeToNode(data));

    /// <summary>
    /// Each reason maps to one hop of the route; an unmapped reason such as slow shows no break.
    /// </summary>
    [Theory]
    [InlineData("link_down", RouteBreak.Link)]
    [InlineData("xray_down", RouteBreak.Proxy)]
    [InlineData("no_traffic", RouteBreak.Server)]
    [InlineData("route_bypass", RouteBreak.Bypass)]
    [InlineData("slow", RouteBreak.None)]
    public void RouteBreaksWhereTheReasonSays(string reason, RouteBreak expected) =>
        Assert.Equal(expected, RouteModel.From(Snap(HealthState.Offline, reason)).Break);

    [Fact]
    public void RouteNotesShowTheObservedExitOnMismatchAndTheLinkState()
    {
        var mismatch = RouteModel.From(Snap(HealthState.Exposed, Reasons.EgressMismatch));
        // On a mismatch, the bypass note shows the exit the probe saw and the server note the
        // expected one.
        Assert.Equal("198.51.100.7", mismatch.BypassNote);
        Assert.Equal("203.0.113.10", mismatch.ServerNote);
        Assert.Equal("HomeHotspot", mismatch.PcNote);

        var down = RouteModel.From(Snap(HealthState.Offline, Reasons.LinkDown, linkUp: false));
        // With the link down, the bypass note names the gateway from the local checks and the PC
        // note says there is no link.
        Assert.Equal("via 192.0.2.1", down.BypassNote);
        Assert.Equal("no link", down.PcNote);
    }

    /// <summary>
    /// A known reason picks its own sentence. An unknown or null reason falls back to the state's
    /// text, so new_reason under Exposed gives the going-out-directly line.
    /// </summary>
    [Theory]
    [InlineData(HealthState.Protected, null, "Traffic is leaving through your VPS.")]
    [InlineData(HealthState.Degraded, "slow", "Tunnel is up, but it's slow.")]
    [InlineData(HealthState.Degraded, "new_reason", "Tunnel is up. Confirming it works.")]
    [InlineData(HealthState.Offline, "link_down", "Offline. The Wi-Fi link dropped.")]
    [InlineData(HealthState.Offline, null, "Offline.")]
    [InlineData(HealthState.Exposed, "egress_mismatch", "Exposed. Traffic is leaving from the wrong address.")]
    [InlineData(HealthState.Exposed, "new_reason", "Exposed. Traffic is going out directly.")]
    [InlineData(HealthState.Starting, null, "Starting the tunnel.")]
    [InlineData(HealthState.Stopped, null, "Tunnel stopped.")]
    public void HeadlinePrefersTheReasonThenFallsBackToTheState(HealthState state, string? reason, string expected) =>
        Assert.Equal(expected, Format.Headline(state, reason!));

    [Fact]
    public void DnsNoteTellsNoAnswerYetFromGoneQuiet()
    {
        var now = DateTime.UtcNow;
        // The answer is 4 minutes old and the failure 1 minute old.
        var good = new DnsProbe(now.AddMinutes(-4), "198.51.100.53", "United States - Cloudflare, Inc.", null);
        var failed = new DnsProbe(now.AddMinutes(-1), null, null, "timed out");

        Assert.Equal("no answer yet", Format.DnsNote(null, null, now));
        Assert.Equal("timed out", Format.DnsNote(null, failed, now));
        // A failure older than the last answer (5 against 4 minutes) is ignored, and the resolver
        // is named.
        Assert.Equal("resolver 198.51.100.53", Format.DnsNote(good, failed with { AtUtc = now.AddMinutes(-5) }, now));
        // A newer failure shows its error, then the part of the last answer's org after " - " and
        // its age in whole minutes.
        Assert.Equal("latest check failed: timed out; last answered by Cloudflare, Inc. 4 min ago", Format.DnsNote(good, failed, now));
    }

    [Fact]
    public void DescribeWordsLinkEventsFromTheirDataAndOthersByTheirMessage()
    {
        // Link events are worded from their data: an SSID gives the Wi-Fi wording, otherwise the
        // adapter name is used, and outage_seconds gives the back-online time. Without data, or
        // for other types, the event's message is used.
        Assert.Equal("Wi-Fi HomeHotspot dropped", EventText.Describe(Event("link_down", new { ssid = "HomeHotspot" })));
        Assert.Equal("Ethernet dropped", EventText.Describe(Event("link_down", new { adapter = "Ethernet", ssid = (string?)null })));
        Assert.Equal("Back online after 22 s", EventText.Describe(Event("link_up", new { outage_seconds = 22.0 })));
        Assert.Equal("Network link back.", EventText.Describe(Event("link_up", null, "Network link back.")));
        Assert.Equal("Restarting xray: stalled.", EventText.Describe(Event("core_restart", new { action = "RestartXray" }, "Restarting xray: stalled.")));
    }
}
