using System.Text.Json;

namespace TunMon.Core;

/// <summary>
/// The program's event log: one JSON line per event in logs/events-yyyy-MM-dd.jsonl (local date),
/// the newest events in memory for the window and the incident bundles, and status.json. Events
/// come from the tick, the probe loops and the engines' output threads at once, so writes take a
/// lock. Names are written snake_case, as RedactionContext reads them back.
/// </summary>
public sealed class EventJournal
{
    /// <summary>How many events are kept in memory; the window and a bundle ask for at most 500.</summary>
    private const int KeepInMemory = 1000;

    // Relaxed escaping keeps names such as "Bob's iPhone" as they are, so the redactor finds them in the files.
    private static readonly JsonSerializerOptions Indented = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
    private static readonly JsonSerializerOptions OneLine = new(Indented) { WriteIndented = false };

    private readonly AppPaths _paths;
    private readonly object _lock = new();
    private readonly List<JournalEvent> _events = new();   // oldest first

    public EventJournal(AppPaths paths)
    {
        _paths = paths;
        // Events of earlier runs are read back from the newest files, so Recent covers a restart.
        foreach (var file in Directory.GetFiles(paths.Logs, "events-*.jsonl").OrderByDescending(f => f, StringComparer.Ordinal))
        {
            var earlier = new List<JournalEvent>();
            foreach (var line in File.ReadLines(file))
            {
                try { if (JsonSerializer.Deserialize<JournalEvent>(line, OneLine) is { } e) earlier.Add(e); }
                catch (JsonException) { }   // a torn last line must not lose the rest of the file
            }
            _events.InsertRange(0, earlier);
            if (_events.Count >= KeepInMemory) break;
        }
        Trim();
    }

    public event Action<JournalEvent>? Recorded;

    public void Record(string type, string severity, string msg, object? data = null)
    {
        var e = new JournalEvent(DateTimeOffset.Now, type, severity, msg,
            data is null ? null : JsonSerializer.SerializeToNode(data, OneLine));
        lock (_lock)
        {
            File.AppendAllText(Path.Combine(_paths.Logs, $"events-{e.Ts:yyyy-MM-dd}.jsonl"), JsonSerializer.Serialize(e, OneLine) + "\n");
            _events.Add(e);
            Trim();
        }
        Recorded?.Invoke(e);
    }

    /// <summary>The newest events first, at most <paramref name="n"/>.</summary>
    public IReadOnlyList<JournalEvent> Recent(int n)
    {
        lock (_lock) return Enumerable.Reverse(_events).Take(n).ToList();
    }

    /// <summary>The JSON text of an event or a status document, indented, with the journal's names.</summary>
    public static string Serialize(object value) => JsonSerializer.Serialize(value, Indented);

    /// <summary>Writes status.json whole: a temporary file moved into place, so a reader never sees half of it.</summary>
    public void WriteStatus(object doc)
    {
        var temp = _paths.StatusFile + ".tmp";
        File.WriteAllText(temp, Serialize(doc));
        File.Move(temp, _paths.StatusFile, overwrite: true);
    }

    /// <summary>
    /// Deletes event files older than <paramref name="eventDays"/> and engine logs older than
    /// <paramref name="coreLogDays"/>, then the oldest engine logs until the rest fit in
    /// <paramref name="coreLogMaxMb"/>. A file in use is skipped.
    /// </summary>
    public void Prune(int eventDays, int coreLogDays, long coreLogMaxMb)
    {
        var now = DateTime.Now;
        foreach (var f in new DirectoryInfo(_paths.Logs).GetFiles("events-*.jsonl"))
            if (f.LastWriteTime < now.AddDays(-eventDays)) TryDelete(f);

        var logs = new DirectoryInfo(_paths.CoreLogs).GetFiles("*.log").OrderBy(f => f.LastWriteTimeUtc).ToList();
        long total = logs.Sum(f => f.Length);
        foreach (var f in logs)
        {
            if (f.LastWriteTime >= now.AddDays(-coreLogDays) && total <= coreLogMaxMb * 1024 * 1024) continue;
            var length = f.Length;
            if (TryDelete(f)) total -= length;
        }
    }

    private static bool TryDelete(FileInfo f)
    {
        try { f.Delete(); return true; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    private void Trim()
    {
        if (_events.Count > KeepInMemory) _events.RemoveRange(0, _events.Count - KeepInMemory);
    }
}
