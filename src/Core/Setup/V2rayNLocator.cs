/*
 * Finds a v2rayN install whose core executables and config can be reused. CandidateRoots gathers
 * possible folders from special-folder paths, running v2rayN processes and WinGet packages.
 * FindFirstUsable checks each existing one with Inspect. ResolveDataRoot instead climbs up from a
 * folder the user picked. Read errors are swallowed, so a search yields fewer candidates or null
 * rather than throwing.
 */
namespace TunMon.Core.Setup;

/// <summary>Guided take-over: usable only with all three files present —
/// bin\xray\xray.exe, bin\sing_box\sing-box.exe, binConfigs\config.json, all relative to the root.</summary>
public sealed record V2rayNInstall(string Root, bool HasXray, bool HasSingbox, bool HasConfig) {
    public bool Usable => HasXray && HasSingbox && HasConfig;
}

public static class V2rayNLocator {
    /// <summary>Probe order: %LOCALAPPDATA%\v2rayN → ApplicationData\v2rayN → Program Files → running
    /// process path → WinGet packages (names aren't guaranteed to stay v2rayN).</summary>
    public static IReadOnlyList<string> CandidateRoots() {
        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var roots = new List<string> {
            Path.Combine(localAppData, "v2rayN"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "v2rayN"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "v2rayN")
        };
        // Each running v2rayN process adds its executable's folder; unreadable module paths are
        // skipped, and every Process is disposed.
        foreach (var p in System.Diagnostics.Process.GetProcessesByName("v2rayN")) {
            try {
                string? exe = p.MainModule?.FileName; // AccessDenied when elevated / foreign
                if (exe != null) roots.Add(Path.GetDirectoryName(exe)!);
            } catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
            { } finally { p.Dispose(); }
        }
        string wingetPackages = Path.Combine(localAppData, "Microsoft", "WinGet", "Packages");
        if (Directory.Exists(wingetPackages)) {
            try {
                // A package folder matching *v2rayN* contributes its immediate subfolders, not
                // itself.
                foreach (string pkg in Directory.EnumerateDirectories(wingetPackages, "*v2rayN*"))
                    roots.AddRange(Directory.EnumerateDirectories(pkg));
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        // Duplicates are dropped case-insensitively, keeping the first occurrence, so the probe
        // order above still decides priority.
        return roots.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    public static V2rayNInstall Inspect(string root) => new(
        root,
        File.Exists(Path.Combine(root, "bin", "xray", "xray.exe")),
        File.Exists(Path.Combine(root, "bin", "sing_box", "sing-box.exe")),
        File.Exists(Path.Combine(root, "binConfigs", "config.json")));

    /// <summary>
    /// Deferred LINQ stops at the first usable root; returns null when none qualifies.
    /// </summary>
    public static V2rayNInstall? FindFirstUsable(IEnumerable<string> roots) =>
        roots.Where(Directory.Exists).Select(Inspect).FirstOrDefault(i => i.Usable);

    /// <summary>Walks up to three levels from the chosen folder for one holding bin\xray\xray.exe or
    /// binConfigs\config.json. Failing that, a folder holding v2rayN.exe falls back to
    /// %LOCALAPPDATA%\v2rayN when that exists.</summary>
    public static string? ResolveDataRoot(string chosen) {
        if (string.IsNullOrWhiteSpace(chosen)) return null;
        try {
            var dir = new DirectoryInfo(chosen);
            // Checks chosen plus at most two parents; e.g. picking root\bin\xray tries
            // root\bin\xray, then root\bin, then root, where bin\xray\xray.exe is found.
            for (int up = 0; dir != null && up < 3; up++, dir = dir.Parent) {
                var i = Inspect(dir.FullName);
                // Either marker alone is enough here, unlike Usable, so a returned root may still
                // fail the full check.
                if (i.HasXray || File.Exists(Path.Combine(dir.FullName, "binConfigs", "config.json")))
                    return dir.FullName;
            }
            // The fallback looks for v2rayN.exe only in the chosen folder itself.
            if (File.Exists(Path.Combine(chosen, "v2rayN.exe"))) {
                string localV2rayN = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "v2rayN");
                return Directory.Exists(localV2rayN) ? localV2rayN : null;
            }
            return null;
        } catch (Exception ex) when (ex is ArgumentException or PathTooLongException or NotSupportedException
            or IOException or UnauthorizedAccessException) { return null; }
    }
}
