namespace TunMon.Core;

public static class SingleInstance
{
    /// <summary>
    /// Waits up to <paramref name="wait"/> for a previous instance to let go of the named
    /// mutex; returns null if it does not.
    /// </summary>
    public static Mutex? Acquire(string name, TimeSpan wait)
    {
        var mutex = new Mutex(false, name);
        try { if (mutex.WaitOne(wait)) return mutex; }
        catch (AbandonedMutexException) { return mutex; }

        // The handle is released when the wait times out, so a null result holds nothing open.
        mutex.Dispose();
        return null;
    }
}
