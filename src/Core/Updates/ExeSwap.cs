using System.IO;

namespace TunMon.Core.Updates;

/// <summary>
/// The Windows file swap behind the "Update now" button. A running exe can't be
/// overwritten (the locked copy stays on disk), but it CAN be renamed out of the
/// way — the running process keeps its open handle on the renamed file, and the
/// new version takes its exact path. The .old leftover is removed later by
/// <see cref="CleanupOld"/>.
///
/// Every step that can fail (locked file, protected folder, missing downloaded exe)
/// surfaces as an <see cref="UpdateException"/>; where the new file can't be put in
/// place, the move back is attempted before anything is reported.
/// </summary>
public static class ExeSwap
{
    public const string OldSuffix = ".old";

    public static void Install(string currentExe, string newExe)
    {
        // The leftover name is fixed per install path, so only one previous version is ever kept
        // beside the exe.
        string oldExe = currentExe + OldSuffix;
        try
        {
            if (!File.Exists(newExe)) throw new FileNotFoundException("downloaded update missing", newExe);
            // A stale .old from an earlier update would make the move below fail, so it is cleared
            // first.
            if (File.Exists(oldExe)) File.Delete(oldExe);
            // Renaming works on the running exe because its open handle follows the file; after
            // this line the original path is empty.
            File.Move(currentExe, oldExe);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new UpdateException(
                "TunMon couldn't replace its own file (it may be in a protected or locked folder), so nothing was changed.");
        }

        try
        {
            // If this fails the original path is empty, so the catch below must try to move the
            // old file back before reporting.
            File.Move(newExe, currentExe);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            bool restored = false;
            // A failure here is swallowed on purpose; the second message then tells the user how
            // to restore the file by hand.
            try { File.Move(oldExe, currentExe); restored = true; }
            catch (Exception ex2) when (ex2 is IOException or UnauthorizedAccessException) { }

            if (restored)
                throw new UpdateException("TunMon couldn't put the new version in place, so nothing was changed.");
            throw new UpdateException(
                "TunMon couldn't finish the update. Your previous version is saved next to TunMon as " +
                "TunMon.exe.old; rename it back to TunMon.exe to restore it.");
        }
    }

    public static void CleanupOld(string currentExe)
    {
        // Errors are ignored because the running process may still hold the file; the retry
        // variant calls this again.
        try { File.Delete(currentExe + OldSuffix); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Keep deleting the .old leftover until something releases it (the just-quit
    /// process still holds its mapped pages for a beat after exiting), but never past
    /// the deadline — so a machine that GPO-blocks DELETE stops tying up a threadpool
    /// thread for the rest of the session. A clean file returns immediately, so the
    /// retry costs nothing on a normal machine.
    /// </summary>
    public static async Task CleanupOldWithRetryAsync(string currentExe, TimeSpan interval, TimeSpan total, CancellationToken ct)
    {
        string old = currentExe + OldSuffix;
        // The deadline is fixed once at the start, so slow delete attempts count against the total
        // too.
        var deadline = DateTime.UtcNow + total;
        try
        {
            CleanupOld(currentExe);
            while (File.Exists(old) && !ct.IsCancellationRequested)
            {
                var remaining = deadline - DateTime.UtcNow;
                if (remaining <= TimeSpan.Zero) return;
                // The last wait is shortened to what is left, so the loop never sleeps past the
                // deadline.
                await Task.Delay(remaining < interval ? remaining : interval, ct);
                CleanupOld(currentExe);
            }
        }
        catch (OperationCanceledException) { }
    }
}
