using System.Text.RegularExpressions;

namespace TunMon.Core;

/// <summary>
/// Writes one core's stdout/stderr into logs/core/<c>xray-yyyy-MM-dd.log</c> and
/// <c>sing-box-yyyy-MM-dd.log</c>. The files are the closest thing to reading the two console
/// windows; the grouped UI (one line per distinct error) is a separate, summarising view.
/// </summary>
public sealed partial class CoreLogWriter : IDisposable
{
    private const int TailMax = 400;

    private readonly string _dir;
    private readonly string _name;
    private readonly object _lock = new();
    private readonly Queue<string> _tail = new();
    private StreamWriter? _writer;
    private DateTime _day;              // file rolls at midnight, not at app start
    private string? _lastNormalized;    // for consecutive-line grouping (numbers masked):
    private int _repeats;               // repeats of the last line not yet written

    public CoreLogWriter(string dir, string name) { _dir = dir; _name = name; }

    public string CurrentFile => Path.Combine(_dir, $"{_name}-{DateTime.Now:yyyy-MM-dd}.log");

    public void Write(string line)
    {
        line = Ansi().Replace(line, "");
        lock (_lock)
        {
            // Independent of the UI's grouping so the files stay complete.
            string normalized = Normalize(line);
            // A line matching the previous one after digit masking is only counted; the count is
            // written when a different line, a Mark or Dispose arrives.
            if (normalized == _lastNormalized) { _repeats++; return; }
            FlushRepeatsLocked();
            EmitLocked(line);
            _lastNormalized = normalized;
        }
    }

    /// <summary>Marks a session boundary, so three runs in one day are distinguishable.</summary>
    public void Mark(string text) { lock (_lock) { FlushRepeatsLocked(); EmitLocked("=== " + text + " ==="); _lastNormalized = null; } }

    /// <summary>Recent lines for the crash dump. Includes a pending uncounted repetition count.</summary>
    public IReadOnlyList<string> Tail(int count)
    {
        lock (_lock)
        {
            var all = _tail.ToList();
            // Pending repeats are reported as "so far" because they have not been written to the
            // file yet.
            if (_repeats > 0) all.Add($"    ... previous line repeated {_repeats} more time(s) (so far)");
            // When count exceeds the lines held, all lines are returned.
            return all.Skip(Math.Max(0, all.Count - count)).ToList();
        }
    }

    /// <summary>Masking run-specific digits makes sing-box's millisecond-apart identical resets group together.</summary>
    internal static string Normalize(string line) => Digits().Replace(line, "#");

    private void FlushRepeatsLocked()
    {
        if (_repeats == 0) return;
        EmitLocked($"    ... previous line repeated {_repeats} more time(s)");
        _repeats = 0;
    }

    private void EmitLocked(string text)
    {
        DateTime now = DateTime.Now;
        // The writer is reopened on the first write of a new day, so a session crossing midnight
        // continues in the next day's file.
        if (_writer is null || now.Date != _day)
        {
            _writer?.Dispose();
            // Cleared first, so an open that fails here is retried on the next write.
            _writer = null;
            _day = now.Date;
            Directory.CreateDirectory(_dir);
            // FileShare.ReadWrite|Delete: the user must be able to open this in Notepad while we hold it,
            // and the support zip must not skip the file we are writing lines into.
            var stream = new FileStream(CurrentFile, FileMode.Append, FileAccess.Write,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            // AutoFlush keeps the file current for readers and for a crash dump even if the
            // process dies without Dispose.
            _writer = new StreamWriter(stream) { AutoFlush = true };
        }
        var stamped = $"{now:HH:mm:ss.fff} {text}";
        _writer.WriteLine(stamped);
        _tail.Enqueue(stamped);
        while (_tail.Count > TailMax) _tail.Dequeue();
    }

    public void Dispose() { lock (_lock) { FlushRepeatsLocked(); _writer?.Dispose(); _writer = null; } }

    [GeneratedRegex(@"\d+")] private static partial Regex Digits();
    [GeneratedRegex(@"\x1B\[[0-9;]*m")] private static partial Regex Ansi();   // ANSI colour codes are stripped before writing
}
