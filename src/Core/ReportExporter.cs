/*
 * Collects the status file, the tail of the event journal and the newest incident folders into one
 * zip. Every source is read first to grow a redaction context, and only then is each entry
 * redacted with a single Redactor built from that context. Reads that fail are listed as skipped
 * instead of aborting the export. The archive is written under a temporary name and renamed only
 * when complete. Any failure returns a ReportResult with Ok false and a user-facing message.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace TunMon.Core;

/// <summary>
/// Path is null whenever Ok is false; Message is always user-facing text.
/// </summary>
public sealed record ReportResult(bool Ok, string? Path, string Message);

/// <summary>
/// Builds one zip of recent TunMon state, with everything redacted.
/// </summary>
public static class ReportExporter
{
    public const int JournalEvents = 500;
    public const int IncidentCount = 3;

    public static ReportResult Export(
        AppPaths paths, RedactionContext context, string outputDir, DateTime now,
        int journalEvents = JournalEvents, int incidentCount = IncidentCount)
    {
        // Holds the temporary zip path only until the move succeeds; the finally block deletes
        // whatever it still points to.
        string? partial = null;
        try
        {
            Directory.CreateDirectory(outputDir);

            var skipped = new List<string>();
            var entries = new List<(string Name, string Text)>();   // built redacted, then zipped

            // The context grows as sources are read, so what they name is redacted too.
            var sources = new List<string> { paths.StatusFile };
            // The same incident list feeds both the context pass and the entries, so no incident
            // can be exported without its names being learned first.
            var incidents = NewestIncidents(paths, incidentCount);
            foreach (var d in incidents)
                sources.AddRange(SafeFiles(d, "status*.json"));
            var merged = context;
            foreach (var path in sources)
            {
                var text = ReadAll(path);
                if (text is not null)
                    merged = merged.Merge(RedactionContext.FromStatusJson(text));
            }
            // The context pass reads every journal file in full, though only the last
            // journalEvents lines are exported.
            foreach (var path in SafeFiles(paths.Logs, "events-*.jsonl")
                .Concat(incidents.SelectMany(d => SafeFiles(d, "events*.jsonl"))))
            {
                var text = ReadAll(path);
                if (text is not null)
                    merged = merged.Merge(RedactionContext.FromJournalLines(text.Split('\n')));
            }
            // Built after all merges, so a value first named in the last file read is still
            // redacted in status.json.
            var redactor = new Redactor(merged);

            // A null text means the read failed, so the source's label goes into the skipped list
            // in the about note.
            void Obtain(string name, string? text, string source)
            {
                if (text is null) { skipped.Add(source); return; }
                entries.Add((name, redactor.Redact(text)));
            }

            Obtain("status.json", ReadAll(paths.StatusFile), "status.json");
            // RecentJournalLines never returns null, so the journal is never listed as skipped;
            // with no logs it becomes an empty entry.
            Obtain("events.jsonl", string.Join("\n", RecentJournalLines(paths, journalEvents)), "event journal");

            foreach (var dir in incidents)
            {
                var id = Path.GetFileName(dir);
                // This pattern order fixes the order of each incident's entries in the archive.
                foreach (var pattern in new[] { "summary.md", "status*.json", "events*.jsonl" })
                {
                    foreach (var path in SafeFiles(dir, pattern))
                        Obtain("incidents/" + id + "/" + Path.GetFileName(path),
                            ReadAll(path), "incident " + id + "/" + Path.GetFileName(path));
                }
            }

            // The note is built from fixed text and source labels only, so it is not passed
            // through the redactor.
            var about = new StringBuilder()
                .AppendLine($"TunMon report, made {now:yyyy-MM-dd HH:mm}.")
                .AppendLine()
                .AppendLine("Addresses, Wi-Fi names, your user name, share links and long keys are replaced with placeholders such as <vps-ip>, <wifi> and <token>.")
                .AppendLine("Raw configs, the network dumps (ipconfig, wlan, routes) and the core logs are not included. The core logs stay on this computer because they name the sites that were looked up. Nothing was uploaded.")
                .AppendLine("Look it over before you send it. Check anything unusual yourself.");
            if (skipped.Count > 0)
                about.AppendLine().AppendLine("Left out because they could not be read: " + string.Join(", ", skipped));
            // Inserted at index 0, so it is the first entry in the archive.
            entries.Insert(0, ("about-this-report.txt", about.ToString()));

            // Entries are redacted text, not staged literal copies, so there is nothing
            // unredacted on disk to clean up. Write to a temporary name and move it into
            // place only when the archive is complete, so a partial .zip is never left behind.
            var target = UniquePath(outputDir, $"TunMon-report-{now:yyyyMMdd-HHmm}", ".zip");
            partial = target + ".tmp";
            using (var fs = new FileStream(partial, FileMode.Create, FileAccess.Write))
            using (var zip = new System.IO.Compression.ZipArchive(fs, System.IO.Compression.ZipArchiveMode.Create))
            {
                // Each writer is disposed before the next CreateEntry, since create mode allows
                // only one open entry; UTF8Encoding(false) writes no byte-order mark.
                foreach (var (name, text) in entries)
                    using (var w = new StreamWriter(zip.CreateEntry(name, System.IO.Compression.CompressionLevel.Optimal).Open(), new UTF8Encoding(false)))
                        w.Write(text);
            }
            // If the target appears in the meantime, Move throws IOException, and the finally
            // block deletes the temporary file.
            File.Move(partial, target);
            // Cleared so the finally block does not try to delete the finished archive.
            partial = null;
            return new ReportResult(true, target, $"Saved {Path.GetFileName(target)} to {outputDir}.");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException or NotSupportedException)
        {
            // Only these exception types become a failure result; any other propagates after the
            // finally block runs.
            return new ReportResult(false, null, $"TunMon couldn't write the report to {outputDir} ({e.Message}). Check there is free space and that the folder isn't read-only, then try again.");
        }
        finally
        {
            // Delete errors are swallowed so they cannot replace the result or the exception in
            // flight.
            if (partial is not null)
                try { File.Delete(partial); } catch (Exception) { }
        }
    }

    /// <summary>
    /// Asks shell32 for the known folder with this id; a zero return is success, and the returned
    /// string must be freed with CoTaskMemFree. Any failure, including a missing shell32, falls
    /// back to the Downloads folder under the user profile.
    /// </summary>
    public static string DownloadsFolder()
    {
        static string Fallback() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        try
        {
            var id = new Guid("374DE290-123F-4565-9164-39C4925E467B");
            if (SHGetKnownFolderPath(ref id, 0, nint.Zero, out var p) == 0 && p != nint.Zero)
            {
                try { return Marshal.PtrToStringUni(p) ?? Fallback(); }
                finally { Marshal.FreeCoTaskMem(p); }
            }
        }
        catch (Exception) { }
        return Fallback();
    }

    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath(ref Guid id, uint flags, nint token, out nint path);

    /// <summary>
    /// Example: if report.zip exists it tries report-2.zip, then report-3.zip, until a name is
    /// free.
    /// </summary>
    private static string UniquePath(string dir, string name, string ext)
    {
        var path = Path.Combine(dir, name + ext);
        for (var i = 2; File.Exists(path); i++) path = Path.Combine(dir, $"{name}-{i}{ext}");
        return path;
    }

    /// <summary>Incident folders, newest first by ordinal name order.
    /// Sort inside the try: a folder that disappears mid-sort must not take the export with it.</summary>
    private static List<string> NewestIncidents(AppPaths paths, int count)
    {
        try
        {
            // Take(count) keeps the first count names in descending ordinal order; a count of 0
            // yields an empty list.
            return Directory.Exists(paths.Incidents)
                ? Directory.GetDirectories(paths.Incidents).OrderByDescending(d => Path.GetFileName(d), StringComparer.Ordinal).Take(count).ToList()
                : new List<string>();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return new(); }
    }

    private static string[] SafeFiles(string dir, string pattern)
    {
        // A missing or unreadable folder yields an empty array; ordinal sorting keeps the order
        // the same on every run.
        try { return Directory.Exists(dir) ? Directory.GetFiles(dir, pattern).OrderBy(f => f, StringComparer.Ordinal).ToArray() : Array.Empty<string>(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return Array.Empty<string>(); }
    }

    /// <summary>
    /// Walks the journal files from last to first, asking each only for the lines still needed and
    /// prepending them, so the result stays in file order. Example with count 500: the last file
    /// gives 120 lines, the one before is asked for 380. An unreadable file (null) is skipped.
    /// </summary>
    private static IEnumerable<string> RecentJournalLines(AppPaths paths, int count)
    {
        var files = SafeFiles(paths.Logs, "events-*.jsonl").Reverse().ToList();
        var lines = new List<string>();
        foreach (var f in files)
        {
            var tail = Tail(f, count - lines.Count);
            if (tail is not null) lines.InsertRange(0, tail);
            if (lines.Count >= count) break;
        }
        return lines;
    }

    /// <summary>Reads the whole file under full sharing; null if it cannot be read.</summary>
    private static string? ReadAll(string path)
    {
        try
        {
            // Sharing read, write and delete lets the file be read while another handle is writing
            // or rotating it.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var r = new StreamReader(fs, Encoding.UTF8);
            return r.ReadToEnd();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    private static List<string>? Tail(string path, int count)
    {
        // Returns at once without opening the file when nothing more is needed.
        if (count <= 0) return new List<string>();
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var r = new StreamReader(fs, Encoding.UTF8);
            // single pass, constant memory; keep the last `count` lines
            var q = new Queue<string>(count + 1);
            for (string? line; (line = r.ReadLine()) is not null;)
            {
                q.Enqueue(line);
                if (q.Count > count) q.Dequeue();
            }
            // Holds at most count lines, the last ones in the file, oldest first.
            return q.ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }
}
