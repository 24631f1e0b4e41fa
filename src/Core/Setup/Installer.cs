namespace TunMon.Core.Setup;

/// <summary>First-run self-install for the single-file release: copy into %LOCALAPPDATA%\Programs\TunMon,
/// create a Start-Menu shortcut (enables Windows toast activation), relaunch and exit.</summary>
public static class Installer {
    public static string InstallDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "TunMon");

    /// <summary>
    /// Compares only the directory, case-insensitively and without trailing backslashes, so any exe
    /// file name inside the install dir counts as installed.
    /// </summary>
    public static bool IsInstalled(string exePath) =>
        string.Equals(Path.GetDirectoryName(Path.GetFullPath(exePath))?.TrimEnd('\\'),
            InstallDir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

    /// <summary>Offer installation only for single-file builds without a data override, when the user
    /// ticked it and the app isn't already running from the install dir.</summary>
    public static bool ShouldInstall(bool singleFile, string? dataOverride, bool userTicked, bool alreadyInstalled) =>
        singleFile && string.IsNullOrEmpty(dataOverride) && userTicked && !alreadyInstalled;

    /// <summary>Copies (overwrites allowed — used both for first install and for applying an in-app
    /// update via a staged exe). Returns the destination path.</summary>
    public static string CopyTo(string sourceExe, string installDir) {
        // Creating an existing directory is a no-op, so this works on a first install and on an
        // update alike.
        Directory.CreateDirectory(installDir);
        string dest = Path.Combine(installDir, "TunMon.exe");
        // Overwrite is what lets an in-app update replace the running install's exe; the
        // destination name is always TunMon.exe whatever the source is called.
        File.Copy(sourceExe, dest, overwrite: true);
        return dest;
    }

    /// <summary>Start-Menu shortcut — required for sent toasts to be clickable/activatable.</summary>
    public static void CreateStartMenuShortcut(string targetExe) {
        string lnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
            "Programs", "TunMon.lnk");
        // Late-bound to avoid a WinForms reference in the core library.
        Type shellType = Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("WScript.Shell unavailable");
        // The COM object is late-bound through dynamic, so a missing member surfaces only at run
        // time.
        dynamic? shell = Activator.CreateInstance(shellType);
        dynamic sc = shell!.CreateShortcut(lnk);
        sc.TargetPath = targetExe;
        sc.WorkingDirectory = Path.GetDirectoryName(targetExe);
        sc.Description = "TunMon - runs your tunnel and tells you whether it's protecting you";
        // Saving rewrites an existing TunMon.lnk, so calling this again after an update just
        // repoints the shortcut.
        sc.Save();
    }
}
