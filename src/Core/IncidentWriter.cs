/*
 * Captures a crash bundle into a new timestamped folder under the incidents directory. Capture
 * first writes the quick parts: status snapshots, journal events, both core log tails and a
 * markdown summary. It then hands the masked configs and the route, ipconfig and wlan output to a
 * background task, prunes old bundles and returns the folder path. Each slow part goes through
 * TryWrite, so a failed part leaves an error file in its place and the others are still written.
 */
using System.IO;

namespace TunMon.Core;

/// <summary>
/// Writes a self-contained incident bundle when the tunnel drops hard: recent events, log tails,
/// both masked configs, the last healthy status, and the OS network state at the moment of the crash.
/// Everything in a bundle is safe to share.
/// </summary>
public sealed class IncidentWriter(AppPaths paths, ConfigStore configs, CoreSupervisor cores, EventJournal journal, Settings settings)
{
    /// <summary>Returns the bundle directory. The caller decides whether to mention it.</summary>
    public string Capture(string reason, string title, string statusJson, string? lastGoodStatusJson, string recoveryNote)
    {
        // Local time to the second, then the reason code; the leading timestamp makes descending
        // name order newest-first, which Prune relies on.
        var dir = Path.Combine(paths.Incidents, $"{DateTime.Now:yyyyMMdd-HHmmss}-{reason}");
        Directory.CreateDirectory(dir);

        // Events and log tails are read once, so the files and the summary below come from the
        // same reading.
        var events = journal.Recent(200);
        var xrayLog = cores.Logs[CoreKind.Xray].Tail(300);
        var singboxLog = cores.Logs[CoreKind.Singbox].Tail(300);

        File.WriteAllText(Path.Combine(dir, "status.json"), statusJson);
        if (lastGoodStatusJson != null) File.WriteAllText(Path.Combine(dir, "status-last-protected.json"), lastGoodStatusJson);
        File.WriteAllLines(Path.Combine(dir, "events.jsonl"), events.Reverse().Select(e => EventJournal.Serialize(e).ReplaceLineEndings(" ")));
        File.WriteAllLines(Path.Combine(dir, "xray-tail.log"), xrayLog);
        File.WriteAllLines(Path.Combine(dir, "singbox-tail.log"), singboxLog);

        var headline = new System.Text.StringBuilder()
            .AppendLine($"# Incident: {title}").AppendLine()
            .AppendLine($"- **When:** {DateTime.Now:yyyy-MM-dd HH:mm:ss zzz}")
            .AppendLine($"- **Reason code:** `{reason}`")
            .AppendLine($"- **Recovery:** {recoveryNote}").AppendLine()
            .AppendLine("## Recent events (oldest first)").AppendLine();
        // Takes the first 40 entries in the journal's order and reverses them to match the
        // heading's oldest-first order.
        foreach (var e in events.Take(40).Reverse())
            headline.AppendLine($"- `{e.Ts:HH:mm:ss}` **{e.Severity}** `{e.Type}`: {e.Msg}");
        headline.AppendLine().AppendLine("## Files").AppendLine()
            .AppendLine("- `status.json`: full status at capture; `status-last-protected.json`: the last healthy snapshot")
            .AppendLine("- `events.jsonl`: last 200 events")
            .AppendLine("- `xray-tail.log`, `singbox-tail.log`: last 300 core log lines (repeats collapsed)")
            .AppendLine("- `xray.masked.json`, `singbox.masked.json`: the running configs, credentials redacted")
            .AppendLine("- `routes.txt`, `ipconfig.txt`, `wlan.txt`: OS network state at capture");
        File.WriteAllText(Path.Combine(dir, "summary.md"), headline.ToString());

        // The slow parts the caller does not have to wait for.
        _ = Task.Run(() => WriteSlowParts(dir));
        Prune();
        return dir;
    }

    private void WriteSlowParts(string dir)
    {
        TryWrite(dir, "xray.masked.json", () => configs.MaskedXray());
        TryWrite(dir, "singbox.masked.json", () => configs.MaskedSingbox());
        // Item2 is the command's output text, and the exit code is ignored; the 20-second timeout
        // bounds each command.
        TryWrite(dir, "routes.txt", () => ProcessRunner.Run("route", "print -4", Environment.SystemDirectory, timeoutMs: 20000).Item2);
        TryWrite(dir, "ipconfig.txt", () => ProcessRunner.Run("ipconfig", "/all", Environment.SystemDirectory, timeoutMs: 20000).Item2);
        TryWrite(dir, "wlan.txt", () => ProcessRunner.Run("netsh", "wlan show interfaces", Environment.SystemDirectory, timeoutMs: 20000).Item2);
    }

    private static void TryWrite(string dir, string name, Func<string> content)
    {
        // content() runs inside the try, so a throwing producer ends in name.error.txt with the
        // exception text, just as a failed write does.
        try { File.WriteAllText(Path.Combine(dir, name), content()); }
        catch (Exception e) { File.WriteAllText(Path.Combine(dir, name + ".error.txt"), e.ToString()); }
    }

    private void Prune()
    {
        var dirs = new DirectoryInfo(paths.Incidents).GetDirectories().OrderByDescending(d => d.Name).ToList();
        // With IncidentsKeep at 10 and 12 folders, the two oldest names are deleted; a folder that
        // is locked or denied stays until a later prune.
        foreach (var old in dirs.Skip(settings.IncidentsKeep))
            try { old.Delete(recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
