using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using TunMon.Core;
using TunMon.Core.Setup;
using TunMon.Core.Updates;

namespace TunMon.UI;

/// <summary>
/// The program's entry: one instance, the data folder, the first-run install, v2rayN, conflicting
/// programs, the config import, both engines, the monitor, the tray icon and the update check, in
/// that order. WinForms serves only the tray icon and the folder picker.
/// </summary>
public partial class App : Application
{
    private const string Title = "TunMon";

    /// <summary>Held for the whole run, so a second start finds it taken.</summary>
    private Mutex? _instance;
    private string[] _args = [];
    private readonly string _exe = Environment.ProcessPath!;
    private TunnelMonitor? _monitor;
    private DashboardWindow? _window;
    private System.Windows.Forms.NotifyIcon? _tray;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var args = _args = e.Args;

        // A relaunch after an update waits here for the old process to let go.
        _instance = SingleInstance.Acquire(@"Local\TunMon", TimeSpan.FromSeconds(5));
        if (_instance is null) { Shutdown(); return; }

        if (args.Contains("--demo"))
        {
            var demo = new DashboardWindow(DemoData.Snapshot(), DemoData.Events());
            // Nothing else runs, so the window's closing ends the program.
            demo.Closed += (_, _) => Shutdown();
            demo.Show();
            return;
        }

        var at = Array.IndexOf(args, "--data");
        var dataOverride = at >= 0 && at + 1 < args.Length ? args[at + 1] : null;
        var paths = new AppPaths(dataOverride ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TunMon"));
        var settings = Settings.Load(paths.SettingsFile);

        _ = ExeSwap.CleanupOldWithRetryAsync(_exe, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(30), CancellationToken.None);

        // The user is asked only when an install would follow a Yes.
        var singleFile = string.IsNullOrEmpty(typeof(App).Assembly.Location);
        if (Installer.ShouldInstall(singleFile, dataOverride, userTicked: true, Installer.IsInstalled(_exe))
            && Ask("Install TunMon for this user? It is copied to " + Installer.InstallDir + " and added to the Start menu.", MessageBoxImage.Question))
        {
            var copy = Installer.CopyTo(_exe, Installer.InstallDir);
            Installer.CreateStartMenuShortcut(copy);
            Process.Start(new ProcessStartInfo(copy) { UseShellExecute = true });
            Shutdown();
            return;
        }

        if (!V2rayNLocator.Inspect(settings.V2rayNRoot).Usable)
        {
            var root = V2rayNLocator.FindFirstUsable(V2rayNLocator.CandidateRoots())?.Root ?? AskV2rayNFolder();
            if (root is null || !V2rayNLocator.Inspect(root).Usable)
            {
                MessageBox.Show("TunMon runs your tunnel with v2rayN's engines and its config, and found no usable v2rayN folder. " +
                    @"The folder must hold bin\xray\xray.exe, bin\sing_box\sing-box.exe and binConfigs\config.json " +
                    "(open v2rayN and connect once to create the config).", Title, MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown();
                return;
            }
            settings.V2rayNRoot = root;
            settings.Save(paths.SettingsFile);
        }

        var targets = Coexistence.FindConflicts([]);
        var conflicts = Coexistence.DescribeAll(targets, settings.V2rayNRoot);
        if (conflicts.Count > 0)
        {
            if (!Ask(Coexistence.BuildPrompt(conflicts), MessageBoxImage.Warning)) { Shutdown(); return; }
            Coexistence.Close(targets);
        }

        var journal = new EventJournal(paths);
        var configs = new ConfigStore(paths, settings);
        if (!configs.HasImported || configs.SourceChanged())
        {
            var (ok, info, error) = configs.ImportValidated();
            if (ok)
                journal.Record("config_imported", "info",
                    $"Imported v2rayN configs: {info!.Protocol}/{info.Security} to {info.ServerAddress}:{info.ServerPort}, {info.XrayRuleCount} routing rules, tun MTU {info.TunMtu}.", info);
            else
            {
                journal.Record("config_invalid", "error", "Re-import failed validation; kept the previous configs.", new { error });
                // A failed import puts back what was there; with nothing before, there is nothing to run.
                if (!configs.HasImported)
                {
                    MessageBox.Show(error, Title, MessageBoxButton.OK, MessageBoxImage.Error);
                    Shutdown();
                    return;
                }
            }
        }

        if (SystemProxy.ClearIfPointsTo(configs.Current!.ProxyPort) is { } proxy)
            journal.Record("system_proxy", proxy.Cleared ? "info" : "warn", proxy.Description);

        var cores = new CoreSupervisor(settings, paths);
        var incidents = new IncidentWriter(paths, configs, cores, journal, settings);
        var monitor = _monitor = new TunnelMonitor(paths, settings, configs, cores, journal, incidents);
        await cores.RestartAsync(RecoveryAction.RestartAll);
        monitor.Start();

        var window = _window = new DashboardWindow(monitor, paths);
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("Open", null, (_, _) => ShowWindow());
        menu.Items.Add("Restart tunnel", null, async (_, _) => await monitor.ManualRestartAsync());
        menu.Items.Add("Quit", null, async (_, _) => await QuitAsync());
        // No art ships, so the icon is one of the system's.
        var tray = _tray = new System.Windows.Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Shield,
            Text = Title,
            ContextMenuStrip = menu,
            Visible = true,
        };
        tray.DoubleClick += (_, _) => ShowWindow();
        monitor.Updated += s => Dispatcher.InvokeAsync(() => tray.Text = Format.Headline(s.State, s.Reason));
        monitor.Notify += (title, body, failure) => Dispatcher.InvokeAsync(() =>
            tray.ShowBalloonTip(10000, title, body, failure ? System.Windows.Forms.ToolTipIcon.Error : System.Windows.Forms.ToolTipIcon.Info));

        var updates = new UpdateClient(new HttpClient(), new Uri(settings.UpdateBaseUrl), UpdateKeys.PublicKeyBase64);
        window.UpdateRequested += async m => await UpdateAsync(updates, m);
        window.LaterRequested += m =>
        {
            UpdatePrompt.Snooze(m, settings, DateTime.UtcNow);
            settings.Save(paths.SettingsFile);
        };
        var check = await updates.CheckAsync(typeof(App).Assembly.GetName().Version!, CancellationToken.None);
        if (check is { Status: UpdateCheckStatus.Available, Manifest: { } offer } && UpdatePrompt.ShouldShow(offer, settings, DateTime.UtcNow))
        {
            window.ShowUpdate(offer);
            if (UpdatePrompt.ShouldNotify(offer, settings))
            {
                tray.ShowBalloonTip(10000, $"TunMon {offer.Version} is available", "Open TunMon to update.", System.Windows.Forms.ToolTipIcon.Info);
                settings.Save(paths.SettingsFile);
            }
        }
    }

    private static bool Ask(string question, MessageBoxImage icon) =>
        MessageBox.Show(question, Title, MessageBoxButton.YesNo, icon) == MessageBoxResult.Yes;

    /// <summary>The v2rayN folder the user picks, walked to its data root; null when cancelled or not found.</summary>
    private static string? AskV2rayNFolder()
    {
        using var dialog = new System.Windows.Forms.FolderBrowserDialog { Description = "TunMon couldn't find v2rayN. Choose your v2rayN folder." };
        return dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK ? V2rayNLocator.ResolveDataRoot(dialog.SelectedPath) : null;
    }

    /// <summary>The one dashboard: closing it only hides it, so it is shown again here.</summary>
    private void ShowWindow()
    {
        _window!.Show();
        _window.Activate();
    }

    /// <summary>Update now: download and verify, swap the exe, stop the engines, start the new exe with this run's arguments and quit.</summary>
    private async Task UpdateAsync(UpdateClient updates, ReleaseManifest m)
    {
        try
        {
            var download = await updates.DownloadExeAsync(m, Path.Combine(Path.GetTempPath(), "TunMon-update"), CancellationToken.None);
            ExeSwap.Install(_exe, download);
        }
        catch (UpdateException ex)
        {
            _window!.ShowUpdateProblem(ex.Message);
            return;
        }
        await _monitor!.StopAsync();
        Process.Start(new ProcessStartInfo(_exe, _args) { UseShellExecute = true });
        await QuitAsync();
    }

    /// <summary>Stops the monitor and its engines, then closes the window and the tray icon.</summary>
    private async Task QuitAsync()
    {
        await _monitor!.StopAsync();
        _window!.CloseForReal();
        _tray!.Dispose();
        _monitor.Dispose();
        Shutdown();
    }
}
