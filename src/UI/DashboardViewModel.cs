/*
 * Turns monitor snapshots and journal events into the strings, brushes and visibilities a WPF
 * window binds to. Apply is the main path: it gets a diagnosis from Diagnostician, fills the
 * diagnosis card, works out latency and traffic spreads in ApplyStats, then sets the header and
 * every tile. It finishes with one PropertyChanged carrying an empty name, so bindings re-read
 * everything at once. AddEvent feeds the Recent list separately. SetUpdate and SetUpdateProblem
 * drive the footer notice; SetUpdate clears any earlier problem, so a problem must be set after
 * the notice it belongs to.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using TunMon.Core;
using TunMon.Core.Updates;

namespace TunMon.UI;

/// <summary>
/// One row in the Recent list, built from a journal event.
/// </summary>
public sealed record EventRow(
    string Time,
    string Message,
    Brush MessageBrush,
    Brush Mark,
    Visibility MarkVisibility);

/// <summary>
/// Everything the window draws. It keeps the formatting and the decision of
/// what to show out of the UI code.
/// </summary>
public sealed class DashboardViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Raised only through OnPropertyChanged, and every public mutator passes an empty name, which
    /// WPF reads as "all properties changed".
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Rows past this count are removed from the end of Events, whichever end the new row went in.
    /// </summary>
    private const int MaxEvents = 200;

    public ObservableCollection<EventRow> Events { get; } = new();

    // State header
    public Brush StateBrush { get; private set; } = Palette.Brush(HealthState.Starting);
    public string Headline { get; private set; } = "Starting the tunnel.";
    public string Detail { get; private set; } = "";
    public string StateFor { get; private set; } = "";

    public Visibility ExposureBanner { get; private set; } = Visibility.Collapsed;
    public string ExposureText { get; private set; } = "";

    // Stat tiles. Exit stays blank until the first probe comes back, and the
    // note under it says why. Never substitute another address - "verified
    // egress" is the whole point of the tile.
    public string Exit { get; private set; } = "–";
    public string ExitNote { get; private set; } = "";
    public Brush ExitNoteBrush { get; private set; } = Palette.Muted;
    public string Latency { get; private set; } = "–";
    public string LatencyNote { get; private set; } = "";
    public string Down { get; private set; } = "–";
    public string Up { get; private set; } = "–";
    public string Network { get; private set; } = "–";
    public string NetworkNote { get; private set; } = "";
    public string Tunnel { get; private set; } = "–";
    public string TunnelNote { get; private set; } = "";
    public string Cores { get; private set; } = "–";
    public string CoresNote { get; private set; } = "";
    public string Dns { get; private set; } = "–";
    public string DnsNote { get; private set; } = "";
    public string Today { get; private set; } = "–";
    public string TodayNote { get; private set; } = "";

    public Visibility DetailVisibility { get; private set; } = Visibility.Collapsed;

    // Diagnosis card
    public Visibility DiagnosisVisibility { get; private set; } = Visibility.Collapsed;
    public string Happening { get; private set; } = "";
    public string LikelyCause { get; private set; } = "";
    public IReadOnlyList<string> Steps { get; private set; } = Array.Empty<string>();
    public Visibility NeedsHelpVisibility { get; private set; } = Visibility.Collapsed;
    public Visibility HandlingVisibility { get; private set; } = Visibility.Collapsed;
    public string ClaudeText { get; private set; } = "";

    // Diagnostics: latency spread over the trailing hour and traffic rates.
    // "–" until there are samples - a missing line isn't 0 ms.
    public string LatencyLow { get; private set; } = "–";
    public string LatencyAvg { get; private set; } = "–";
    public string LatencyPeak { get; private set; } = "–";
    public string LatencyFailed { get; private set; } = "";
    public string DownLow { get; private set; } = "–";
    public string DownAvg { get; private set; } = "–";
    public string DownPeak { get; private set; } = "–";
    public string UpLow { get; private set; } = "–";
    public string UpAvg { get; private set; } = "–";
    public string UpPeak { get; private set; } = "–";

    public string Profile { get; private set; } = "–";
    public string ProfileNote { get; private set; } = "";
    public string VerboseAction { get; private set; } = "Turn on verbose logging";

    public Visibility UpdateVisibility { get; private set; } = Visibility.Collapsed;
    public string UpdateTitle { get; private set; } = "";
    public string UpdateNotes { get; private set; } = "";
    public string UpdateProblem { get; private set; } = "";
    public Visibility UpdateProblemVisibility { get; private set; } = Visibility.Collapsed;

    /// <summary>Push a snapshot into every tile.</summary>
    public void Apply(MonitorSnapshot s, IReadOnlyList<JournalEvent> recent, AppPaths paths)
    {
        // A null diagnosis means nothing to explain: it collapses the card, both help markers and
        // the Claude text, and lets Detail show.
        var diagnosis = Diagnostician.For(s, recent);
        DiagnosisVisibility = diagnosis == null ? Visibility.Collapsed : Visibility.Visible;
        Happening = diagnosis?.Happening ?? "";
        LikelyCause = diagnosis?.LikelyCause ?? "";
        // Steps are numbered from 1, so ["Reconnect", "Re-import"] becomes "1.  Reconnect" and "2.
        // Re-import". With no diagnosis the list is empty rather than null.
        Steps = diagnosis?.Steps.Select((step, i) => $"{i + 1}.  {step}").ToList() ?? new List<string>();
        NeedsHelpVisibility = diagnosis?.NeedsHelp == true ? Visibility.Visible : Visibility.Collapsed;
        // NeedsHelp and Handling are exclusive, and both are collapsed when there is no diagnosis.
        HandlingVisibility = diagnosis != null && !diagnosis.NeedsHelp ? Visibility.Visible : Visibility.Collapsed;
        ClaudeText = diagnosis == null ? "" : Diagnostician.ForClaude(s, diagnosis, recent, paths);
        ApplyStats(s);
        StateBrush = Palette.Brush(s.State);
        Headline = Format.Headline(s.State, s.Reason);
        Detail = s.Detail;
        // Detail is hidden while Starting or Protected, and whenever the diagnosis card already
        // explains the state.
        DetailVisibility = s.State is HealthState.Starting or HealthState.Protected || diagnosis != null ? Visibility.Collapsed : Visibility.Visible;
        // Time in state is AtUtc minus SinceUtc. Entering at 14:05 local and snapshotting 30 min
        // later gives StateFor(state, 1800) followed by ", since 14:05".
        StateFor = $"{Format.StateFor(s.State, (s.AtUtc - s.SinceUtc).TotalSeconds)}, since {s.SinceUtc.ToLocalTime():HH:mm}";

        // The banner follows the acknowledgement flag, not the seconds. If it shows while
        // ExposedSecondsToday is 0, the text falls back to the generic wording.
        ExposureBanner = s.ExposureUnacknowledged ? Visibility.Visible : Visibility.Collapsed;
        ExposureText = s.ExposedSecondsToday > 0
            ? $"Traffic left the tunnel today for {s.ExposedSecondsToday:0.0} s in total. Recent and the incident bundles have the details."
            : "Traffic left the tunnel at least once. Recent and the incident bundles have the details.";

        var probe = s.Probe;
        // No probe gives "–", a probe without an egress IP gives "not verified", and otherwise the
        // probed IP itself.
        Exit = probe?.EgressIp ?? (probe == null ? "–" : "not verified");
        var ipOk = probe?.EgressIp != null && probe.EgressIp == s.ExpectedEgress;
        // Without an IP, the note is "not checked yet" if there is no probe, else the probe error
        // or "re-checking". With an IP, it is "no expected address set", "your VPS" on an exact
        // string match, or "expected" plus the configured address.
        ExitNote = probe?.EgressIp == null
            ? probe == null ? "not checked yet" : probe.Error ?? "re-checking"
            : s.ExpectedEgress == null ? "no expected address set" : ipOk ? "your VPS" : "expected " + s.ExpectedEgress;
        // The note turns the Exposed colour only when both addresses are known and differ.
        ExitNoteBrush = probe?.EgressIp != null && s.ExpectedEgress != null && !ipOk ? Palette.Brush(HealthState.Exposed) : Palette.Muted;
        Latency = probe?.LatencyMs is { } ms ? $"{ms} ms" : "–";
        // The probe's age is snapshot time minus probe time. A 45 s old probe after 3 failures
        // reads "checked " + Duration(45) + " ago, 3 failed in a row".
        LatencyNote = probe == null ? "" : "checked " + Format.Duration((s.AtUtc - probe.AtUtc).TotalSeconds) + " ago" +
                      (probe.ConsecutiveFailures > 0 ? $", {probe.ConsecutiveFailures} failed in a row" : "");

        Down = s.Traffic is { } t ? Format.Rate(t.DownBps) : "–";
        Up = s.Traffic is { } t2 ? Format.Rate(t2.UpBps) : "–";

        var local = s.Local;
        // With the link up, the SSID is preferred, then the adapter name, then "–".
        Network = local.PhysicalLinkUp ? (s.Ssid ?? local.PhysicalName ?? "–") : "No link";
        NetworkNote = local.PhysicalLinkUp
            ? local.PhysicalIp + " via " + local.Gateway + (local.Ipv6Exposed ? ", IPv6 available" : "")
            : "Wi-Fi disconnected";

        // The checks run in order: a missing adapter wins, then a down physical link ("Holding
        // traffic"), then whether the default route uses the tun.
        Tunnel = !local.TunPresent ? "Adapter missing" : !local.PhysicalLinkUp ? "Holding traffic" : local.RouteViaTun ? "Carrying all traffic" : "Bypassed";
        // The MTU shows "?" when there is no import or the import has no MTU.
        TunnelNote = !local.TunPresent ? "sing-box has no adapter up" : "singbox_tun, MTU " + (s.Import?.TunMtu?.ToString() ?? "?");

        // Uptime is the smaller of the two, with an unknown uptime counted as 0. Xray up 600 s and
        // sing-box up 120 s gives Duration(120).
        Cores = s.Xray.Pid != null && s.Singbox.Pid != null
            ? "Running for " + Format.Duration(Math.Min(s.Xray.UptimeS ?? 0, s.Singbox.UptimeS ?? 0))
            : $"{(s.Xray.Pid == null ? "xray down" : "xray up")}, {(s.Singbox.Pid == null ? "sing-box down" : "sing-box up")}";
        // Priority is paused recovery, then the restart count with its plural, and only then the
        // two process ids.
        CoresNote = s.RecoveryPaused
            ? "recovery slowed to one try every 5 min"
            : s.RestartsInWindow > 0
                ? $"{s.RestartsInWindow} restart{(s.RestartsInWindow == 1 ? "" : "s")} in the last 10 min"
                : $"xray {s.Xray.Pid}, sing-box {s.Singbox.Pid}";

        var org = s.Dns?.ResolverOrg;
        // "couldn't check" appears only when no resolver org came back and the DNS result has an
        // error.
        Dns = org != null ? ShortOrg(org) : s.Dns?.Error != null ? "couldn't check" : "–";
        DnsNote = s.Dns == null ? "first check about 20 s after start" : Format.DnsNote(s.Dns, s.DnsLatestFailure, s.AtUtc);

        // For example, 2 drops with 90 s offline reads "2 drops, " + Duration(90) + " offline".
        Today = s.DropsToday == 0 ? "No drops" : $"{s.DropsToday} drop{(s.DropsToday == 1 ? "" : "s")}, {Format.Duration(s.OfflineSecondsToday)} offline";
        TodayNote = s.ExposedSecondsToday > 0 ? $"{s.ExposedSecondsToday:0.0} s of direct traffic" : "no direct traffic";

        var imp = s.Import;
        // A null Protocol or Security concatenates as an empty string.
        Profile = imp != null ? imp.Protocol?.ToUpperInvariant() + " with " + imp.Security?.ToUpperInvariant() : "None imported";
        ProfileNote = imp != null ? $"port {imp.ServerPort}, disguised as {imp.Sni}" : "re-import from v2rayN";
        VerboseAction = s.VerboseLogging ? "Turn off verbose logging" : "Turn on verbose logging";

        // This single empty-name notification refreshes every binding, including the ones set in
        // ApplyStats.
        OnPropertyChanged(string.Empty);
    }

    /// <summary>Add one event to the Recent list, newest first.</summary>
    public void AddEvent(JournalEvent e, bool atTop = true)
    {
        // Hidden event types produce no row at all.
        if (EventText.Hidden.Contains(e.Type)) return;

        // Any severity other than "info" counts as important, including unrecognised ones. Those
        // keep a visible but transparent mark.
        var important = e.Severity != "info";
        var mark = e.Severity switch
        {
            "critical" => Palette.Brush(HealthState.Exposed),
            "error" => Palette.Brush(HealthState.Offline),
            "warn" => Palette.Brush(HealthState.Degraded),
            _ => Brushes.Transparent,
        };
        // The time is formatted from e.Ts as stored, with no conversion to local time.
        var row = new EventRow(e.Ts.ToString("HH:mm:ss"), HumanMessage(e),
            important ? Palette.Text : Palette.Muted, mark,
            important ? Visibility.Visible : Visibility.Hidden);

        // Live events go on top, while atTop false appends, for example when filling the list in
        // order.
        if (atTop) Events.Insert(0, row);
        else Events.Add(row);
        while (Events.Count > MaxEvents) Events.RemoveAt(Events.Count - 1);
    }

    /// <summary>Plain wording for an event.</summary>
    private static string HumanMessage(JournalEvent e)
    {
        // A state_change whose "to" parses case-insensitively as a HealthState gets the same
        // headline wording as the header. Anything else goes to EventText.Describe.
        if (e.Type == "state_change" && Enum.TryParse<HealthState>((string?)e.Data?["to"], true, out var state))
            return Format.Headline(state, (string?)e.Data?["reason"]);
        return EventText.Describe(e);
    }

    private void ApplyStats(MonitorSnapshot s)
    {
        // Only the last hour counts. Failed probes (null Ms) are counted apart and never averaged
        // in as 0 ms.
        var probes = LatencyWindow(s);
        var latency = probes.Where(p => p.Ms != null).Select(p => p.Ms!.Value).ToList();
        LatencyLow = latency.Count > 0 ? FormatMs(latency.Min()) : "–";
        LatencyAvg = latency.Count > 0 ? FormatMs(latency.Average()) : "–";
        LatencyPeak = latency.Count > 0 ? FormatMs(latency.Max()) : "–";
        var failed = probes.Count(p => p.Ms == null);
        LatencyFailed = failed > 0 ? $"{failed} failed" : "";

        // Unlike latency, traffic history is used whole, with no one-hour trim.
        var down = s.TrafficHistory.Select(t => (double)t.DownBps).ToList();
        var up = s.TrafficHistory.Select(t => (double)t.UpBps).ToList();
        (DownLow, DownAvg, DownPeak) = RateStats(down);
        (UpLow, UpAvg, UpPeak) = RateStats(up);
    }

    /// <summary>The trailing hour of the snapshot's latency history.</summary>
    public static IReadOnlyList<LatencyPoint> LatencyWindow(MonitorSnapshot s) =>
        s.LatencyHistory.Where(p => s.AtUtc - p.AtUtc <= TimeSpan.FromHours(1)).ToList();

    /// <summary>
    /// Takes a double because averages arrive unrounded: 87.6 gives "88 ms" and 1840 gives "1.8 s".
    /// </summary>
    public static string FormatMs(double ms) => ms >= 1000 ? $"{ms / 1000:0.0} s" : $"{ms:0} ms";

    private static (string Low, string Avg, string Peak) RateStats(List<double> v)
    {
        // An empty history shows dashes. Otherwise the min, average and max are truncated to long
        // before Format.Rate.
        if (v.Count == 0) return ("–", "–", "–");
        return (Format.Rate((long)v.Min()), Format.Rate((long)v.Average()), Format.Rate((long)v.Max()));
    }

    private static string ShortOrg(string org)
    {
        // Keeps the text after the first " - ", so "AS64500 - Example Net" becomes "Example Net".
        // Names without the separator are returned unchanged.
        var ix = org.IndexOf(" - ", StringComparison.Ordinal);
        return ix < 0 ? org : org[(ix + 3)..];
    }

    /// <summary>Replace the update notice in the footer.</summary>
    public void SetUpdate(ReleaseManifest? m)
    {
        UpdateVisibility = m == null ? Visibility.Collapsed : Visibility.Visible;
        // A null manifest hides the notice. Either way, any earlier problem line is hidden.
        UpdateTitle = m == null ? "" : "TunMon " + m.Version + " is available. Updating restarts the tunnel for a moment.";
        UpdateNotes = m?.Notes ?? "";
        UpdateProblemVisibility = Visibility.Collapsed;
        OnPropertyChanged(string.Empty);
    }

    public void SetUpdateProblem(string message)
    {
        // The notice's own visibility is left as it is, so the problem only shows if SetUpdate has
        // made the notice visible.
        UpdateProblem = message;
        UpdateProblemVisibility = Visibility.Visible;
        OnPropertyChanged(string.Empty);
    }

    private void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        // The callers pass string.Empty, which overrides CallerMemberName.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
