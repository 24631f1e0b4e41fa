using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using TunMon.Core;
using TunMon.Core.Updates;

namespace TunMon.UI;

/// <summary>
/// The main window: route diagram, latency and traffic, the plain-English journal,
/// and SUPPORT buttons that turn a problem into an evidence package.
/// </summary>
public partial class DashboardWindow : Window
{
    // Immersive dark mode for the title bar — cosmetic only, so it is best-effort: on a Windows
    // build that has never heard of the attribute the call silently does nothing and the title
    // bar keeps the system theme. No fallback works there, none is attempted.
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20; // DWM title bar dark mode
    private const int DWMWA_BORDER_COLOR = 34;            // Windows 11, colour paints the window border
    private const int DWMWA_CAPTION_COLOR = 35;           // Windows 11, colour paints the title bar
    private const int DWMWA_TEXT_COLOR = 36;              // Windows 11, colour paints the title text

    /// <summary>Live monitor, when launched by the app. Null only when demoing.</summary>
    private readonly TunnelMonitor? _monitor;
    private readonly AppPaths _paths;
    private readonly DashboardViewModel _vm = new();
    private DateTime? _lastProbeAt;
    private bool _closeForReal;
    // Set once the window is really closed; IsVisible alone cannot tell that from merely hidden.
    private volatile bool _closed;
    private Action<MonitorSnapshot>? _onUpdated;
    private Action<JournalEvent>? _onRecorded;
    // The build currently offered in the update banner.
    private ReleaseManifest? _offered;

    /// <summary>Live dashboard, subscribed to the controller. Closing hides it; the monitor keeps running.</summary>
    public DashboardWindow(TunnelMonitor monitor, AppPaths paths)
    {
        InitializeComponent();
        _monitor = monitor;
        _paths = paths;
        DataContext = _vm;
        LatencyChart.ClipOutliers = true;
        // Backfill the journal from disk so a fresh window is not empty.
        foreach (var e in monitor.Journal.Recent(200))
            _vm.AddEvent(e, atTop: false);

        _onUpdated = s => Dispatcher.BeginInvoke(new Action(() =>
        {
            // A callback queued before CloseForReal unsubscribed can still run afterwards, so this
            // check stops it from rendering into a closed window.
            if (_closed) return;
            Render(s, monitor.Journal.Recent(60));
        }));
        _onRecorded = e => Dispatcher.BeginInvoke(new Action(() =>
        {
            // This guard is here for the same reason: an event queued before the unsubscribe can
            // still arrive after the window has closed.
            if (_closed) return;
            _vm.AddEvent(e, atTop: true);
        }));
        monitor.Updated += _onUpdated;
        monitor.Journal.Recorded += _onRecorded;
    }

    /// <summary>Demo mode for screen reviews: renders a snapshot with no monitor or journal subscription.</summary>
    internal DashboardWindow(MonitorSnapshot demo, IReadOnlyList<JournalEvent> events)
    {
        InitializeComponent();
        DataContext = _vm;
        LatencyChart.ClipOutliers = true;
        foreach (var e in events)
            _vm.AddEvent(e, atTop: false);
        // A throwaway rooted in the OS temp directory — never the user's real data folder, so a
        // demo capture cannot land in (or overwrite) genuine app data.
        _paths = new AppPaths(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "tunmon-demo"));
        Render(demo, events);
    }

    public void CloseForReal()
    {
        // This makes the method idempotent, so a second call never unsubscribes twice or calls
        // Close on a closed window.
        if (_closed) return;
        _closed = true;
        if (_monitor != null)
        {
            if (_onUpdated != null) _monitor.Updated -= _onUpdated;
            if (_onRecorded != null) _monitor.Journal.Recorded -= _onRecorded;
        }
        // This must be set before Close(), or OnClosing would cancel the close and only hide the
        // window.
        _closeForReal = true;
        Close();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var hwnd = new WindowInteropHelper(this).Handle;
        var dark = 1;
        // The Windows 11 colour attributes below are applied after this one, so where they are
        // supported they override the plain dark title bar.
        DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, sizeof(int));
        // Same colours as the body, with the accent-border around it suppressed, so the title bar
        // reads as part of the app rather than as an OS dialog that happens to have grown a dark theme.
        var caption = ToColorRef(Palette.Bg.Color);
        var text = ToColorRef(Palette.Text.Color);
        DwmSetWindowAttribute(hwnd, DWMWA_CAPTION_COLOR, ref caption, sizeof(int));
        // The border is given the caption colour so no accent outline shows around the window.
        DwmSetWindowAttribute(hwnd, DWMWA_BORDER_COLOR, ref caption, sizeof(int));
        DwmSetWindowAttribute(hwnd, DWMWA_TEXT_COLOR, ref text, sizeof(int));
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Live window: closing just hides it — the tray app keeps monitoring. The demo window closes.
        if (!_closeForReal && _monitor is not null) { e.Cancel = true; Hide(); }
        // The base handler still runs, even when the close was cancelled.
        base.OnClosing(e);
    }

    private void Render(MonitorSnapshot s, IReadOnlyList<JournalEvent> recent)
    {
        _vm.Apply(s, recent, _paths);

        // A hidden live window keeps its view model current but skips the diagram and the charts.
        if (_monitor is not null && !IsVisible) return;

        Route.SetModel(RouteModel.From(s));
        var probe = s.Probe;
        // Only a new reachable probe counts. Comparing AtUtc means a repeated snapshot of the same
        // probe fires nothing.
        if (probe is not null && probe.Reachable && probe.AtUtc != _lastProbeAt)
        {
            // The first probe seen only seeds _lastProbeAt, so opening the window never plays the
            // animation for an old result.
            if (_lastProbeAt is not null) Route.Fire();
            _lastProbeAt = probe.AtUtc;
        }

        var lat = DashboardViewModel.LatencyWindow(s);
        LatencyChart.SetData(
            lat.Select(p => p.AtUtc.ToLocalTime()).ToList(),
            [new ChartSeries("Latency",
                lat.Select(p => (double?)p.Ms).ToList(),
                Palette.SeriesDown, Fill: true)],
            DashboardViewModel.FormatMs, minScale: 200);

        var traffic = s.TrafficHistory;
        TrafficChart.SetData(
            traffic.Select(t => t.AtUtc.ToLocalTime()).ToList(),
            [
                new("Download", traffic.Select(t => (double?)t.DownBps).ToList(), Palette.SeriesDown, Fill: true),
                new("Upload", traffic.Select(t => (double?)t.UpBps).ToList(), Palette.SeriesUp, Fill: false),
            ],
            v => Format.Rate((long)v), minScale: 65536,
            // Axis steps in whole MiB or KiB once the peak reaches them.
            unitOf: max => max >= 1048576 ? 1048576 : max >= 1024 ? 1024 : 1);
    }

    /// <summary>
    /// Disabling the button blocks re-entry while the action runs. Any exception becomes a message
    /// box, so it never escapes the async void handlers. The finally block always re-enables the
    /// button.
    /// </summary>
    private async Task RunAsync(FrameworkElement button, Func<Task> action)
    {
        button.IsEnabled = false;
        try { await action(); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "TunMon", MessageBoxButton.OK, MessageBoxImage.Error); }
        finally { button.IsEnabled = true; }
    }

    private async void Restart_Click(object sender, RoutedEventArgs e)
        => await RunAsync(RestartButton, _monitor!.ManualRestartAsync);

    private async void Capture_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync(CaptureButton, async () =>
        {
            var dir = await _monitor!.CaptureNowAsync();
            // The folder path is quoted so Explorer treats a path with spaces as a single
            // argument.
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{dir}\"") { UseShellExecute = true });
        });
    }

    private async void Reimport_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync(ReimportButton, async () =>
        {
            var (ok, error) = await _monitor!.ReimportAsync();
            MessageBox.Show(this,
                ok ? error                                             // already the success sentence
                   : "Re-import failed, so the previous configs are still running.\n\n" + error,
                "TunMon", MessageBoxButton.OK, ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
        });
    }

    private async void Verbose_Click(object sender, RoutedEventArgs e)
    {
        // A null Latest counts as "not verbose", so the first click turns verbose logging on.
        await RunAsync(VerboseButton, () => _monitor!.SetVerboseAsync(_monitor.Latest?.VerboseLogging != true));
    }

    private RedactionContext KnownPersonalValues()
    {
        // Values seen in the last 500 journal events are merged in, so details that are no longer
        // in the live snapshot still get redacted.
        var ctx = RedactionContext.From(_monitor?.Latest);
        if (_monitor != null)
            ctx = ctx.Merge(RedactionContext.FromJournal(_monitor.Journal.Recent(500)));
        return ctx;
    }

    private async void CopyForClaude_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_vm.ClaudeText)) return;
        // Redaction happens at copy time, so it uses the values known at the moment of the click.
        var safe = new Redactor(KnownPersonalValues()).Redact(_vm.ClaudeText);
        // The clipboard can be held open by another process, and SetText then throws a
        // COMException.
        try { Clipboard.SetText(safe); }
        catch (System.Runtime.InteropServices.COMException)
        {
            MessageBox.Show(this, "Another program is using the clipboard. Wait a moment and try again.",
                "TunMon", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        CopyForClaudeButton.Content = "Copied (personal details removed)";
        // The label reverts after two seconds. The button is never disabled, so repeated clicks
        // each restart this cycle.
        await Task.Delay(2000);
        CopyForClaudeButton.Content = "Copy details for Claude";
    }

    private async void ExportReport_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync(ExportButton, async () =>
        {
            var context = KnownPersonalValues();
            var paths = _paths;
            // Gathered on the UI thread, then handed to the worker.
            var result = await Task.Run(() => ReportExporter.Export(paths, context, ReportExporter.DownloadsFolder(), DateTime.Now));

            if (!result.Ok)
            {
                MessageBox.Show(this, result.Message, "TunMon",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // If Explorer cannot be started, the export has still succeeded, so the result message
            // is shown as information.
            try { Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{result.Path}\"") { UseShellExecute = true }); }
            catch (Exception)
            {
                MessageBox.Show(this, result.Message, "TunMon",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
        });
    }

    /// <summary>Raised when the user asks to install the offered build.</summary>
    public event Action<ReleaseManifest>? UpdateRequested;
    /// <summary>Raised when the user postpones the offered build.</summary>
    public event Action<ReleaseManifest>? LaterRequested;

    /// <summary>
    /// The update buttons act on _offered, which is stored here alongside the banner.
    /// </summary>
    public void ShowUpdate(ReleaseManifest m) { _offered = m; _vm.SetUpdate(m); }
    public void HideUpdate() { _offered = null; _vm.SetUpdate(null); }
    /// <summary>Re-enables the button without clearing the banner, so a refused or failed check can
    /// never strand it or hide that a build is waiting.</summary>
    public void ShowUpdateProblem(string message)
    {
        UpdateNowButton.IsEnabled = true;
        _vm.SetUpdateProblem(message);
    }

    private void UpdateNow_Click(object sender, RoutedEventArgs e)
    {
        // Nothing is offered, either before ShowUpdate or after Later or HideUpdate, so the click
        // does nothing.
        if (_offered is null) return;
        // A second click would only start a second download. The button comes back if the
        // check itself is refused, so it can never be left dead.
        UpdateNowButton.IsEnabled = false;
        UpdateRequested?.Invoke(_offered);
    }
    private void UpdateLater_Click(object sender, RoutedEventArgs e)
    {
        // LaterRequested is raised before HideUpdate clears _offered, so it still has the
        // manifest.
        if (_offered is { } m) LaterRequested?.Invoke(m);
        HideUpdate();
    }

    private void Beldabex_Click(object sender, RoutedEventArgs e)
        => Process.Start(new ProcessStartInfo("https://beldabex.example") { UseShellExecute = true });

    private void Acknowledge_Click(object sender, RoutedEventArgs e)
        => _monitor!.AcknowledgeExposure();

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
        => Process.Start(new ProcessStartInfo("explorer.exe", $"\"{_paths.Root}\"") { UseShellExecute = true });

    /// <summary>
    /// Win32 COLORREF is laid out as 0x00BBGGRR, so red takes the low byte. For example, R=0x0D,
    /// G=0x1B, B=0x20 gives 0x00201B0D.
    /// </summary>
    private static int ToColorRef(Color c) => c.R | (c.G << 8) | (c.B << 16);
}

internal static class DemoData
{
    public static MonitorSnapshot Snapshot()
    {
        var now = DateTime.UtcNow;
        // A fixed seed makes every demo render identical.
        var rnd = new Random(7);
        // 120 points spaced 30 seconds apart cover the last hour, from -3600 s to -30 s.
        var lat = Enumerable.Range(0, 120).Select(i =>
            new LatencyPoint(now.AddSeconds(-3600 + i * 30), 95 + rnd.Next(0, 45))).ToList();
        // 300 one-second samples span the last five minutes. traffic[^1] is the newest one.
        var traffic = Enumerable.Range(0, 300).Select(i =>
            new TrafficSample(now.AddSeconds(-300 + i),
                (long)(150_000 + Math.Abs(Math.Sin(i / 9.0)) * 90_000 + rnd.Next(0, 30_000)),
                (long)(1_400_000 + Math.Sin(i / 14.0) * 500_000 + rnd.Next(0, 300_000)))).ToList();
        var checks = new LocalChecks(true, true, true, true, 35, 1500, true, true, "Wi-Fi", "192.168.50.24",
            "192.168.50.1", false, null);
        var import = new ImportInfo(now.AddDays(-2), "x", null, "203.0.113.10", "203.0.113.10", 443, "vless",
            "reality", "cdn.test", 4, 1500, "127.0.0.1:10814", 10808, "generated");
        return new MonitorSnapshot(now, HealthState.Protected, null,
            "Traffic exits via 203.0.113.10.", now.AddHours(-3).AddMinutes(-12), checks, "HomeHotspot",
            new RemoteProbe(now.AddSeconds(-8), true, 112, "203.0.113.10", 0, 0, null, null),
            new DnsProbe(now.AddMinutes(-2), "198.51.100.53", "United States - Cloudflare, Inc.", null),
            "203.0.113.10", new CoreStatus(4120, 11520), new CoreStatus(4176, 11519),
            false, "Idle", 0, null, 1, 22, 0, traffic[^1], traffic, lat, false, false, import, null);
    }

    public static IReadOnlyList<JournalEvent> Events()
    {
        var t = DateTimeOffset.Now;
        return
        [
            new JournalEvent(t.AddMinutes(-41), "state_change", "info", "",
                JsonSerializer.SerializeToNode(new { to = "protected", from = (string?)null })),
            new JournalEvent(t.AddMinutes(-41).AddSeconds(-6), "link_up", "info", "",
                JsonSerializer.SerializeToNode(new { outage_seconds = 22.0 })),
            new JournalEvent(t.AddMinutes(-41).AddSeconds(-28), "link_down", "warn", "",
                JsonSerializer.SerializeToNode(new { ssid = "HomeHotspot" })),
        ];
    }
}

internal static class Palette
{
    public static readonly SolidColorBrush Bg = Freeze(0x0D, 0x1B, 0x20);
    public static readonly SolidColorBrush Text = Freeze(0xDC, 0xE7, 0xE4);
    public static readonly SolidColorBrush Muted = Freeze(0x7D, 0x96, 0x91);
    public static readonly SolidColorBrush Faint = Freeze(0x3A, 0x55, 0x55);

    public static Color ColorOf(HealthState s) => s switch
    {
        HealthState.Protected => Color.FromRgb(0x5F, 0xD3, 0xA3),
        HealthState.Degraded => Color.FromRgb(0xE6, 0xC1, 0x5A),
        HealthState.Offline => Color.FromRgb(0x8A, 0xA1, 0x9C),
        HealthState.Exposed => Color.FromRgb(0xF2, 0x55, 0x7F),
        _ => Color.FromRgb(0x5E, 0x76, 0x72),
    };
    /// <summary>
    /// A frozen brush is immutable and can be used from any thread. This method builds a new brush
    /// on every call.
    /// </summary>
    public static SolidColorBrush Brush(HealthState s) { var b = new SolidColorBrush(ColorOf(s)); b.Freeze(); return b; }

    // Download and upload series colours for the traffic and latency charts.
    public static readonly Color SeriesDown = Color.FromRgb(0x39, 0x87, 0xE5);
    public static readonly Color SeriesUp = Color.FromRgb(0xD9, 0x59, 0x26);
    private static SolidColorBrush Freeze(byte r, byte g, byte b)
    {
        var x = new SolidColorBrush(Color.FromRgb(r, g, b));
        // Freezing lets these static brushes be shared across threads and windows.
        x.Freeze();
        return x;
    }
}
