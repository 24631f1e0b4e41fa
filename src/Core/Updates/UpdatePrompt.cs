namespace TunMon.Core.Updates;

/// <summary>Notification policy for an offered update: a snoozed version stays quiet for
/// 24 hours, and the launch toast fires once per version.</summary>
public static class UpdatePrompt
{
    public static bool ShouldShow(ReleaseManifest m, Settings s, DateTime nowUtc)
        => !(s.SnoozedVersion == m.Version && s.SnoozedUntilUtc is DateTime until && nowUtc < until);

    public static void Snooze(ReleaseManifest m, Settings s, DateTime nowUtc)
    {
        s.SnoozedVersion = m.Version;
        // Only the latest snooze is kept; snoozing another version replaces it.
        s.SnoozedUntilUtc = nowUtc.AddHours(24);
    }

    /// <summary>True once per version — marks it toasted so the launch toast never repeats.</summary>
    public static bool ShouldNotify(ReleaseManifest m, Settings s)
    {
        // This writes to the settings object, so the caller must save it for the once-per-version
        // rule to last across launches.
        if (s.NotifiedVersion == m.Version) return false;
        s.NotifiedVersion = m.Version;
        return true;
    }
}
