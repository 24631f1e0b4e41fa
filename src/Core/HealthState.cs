namespace TunMon.Core;

public enum HealthState {
    Starting,
    Protected,   // both cores alive and egress guarded
    Degraded,    // partial path failure — one core alive, or egress mismatch
    Offline,     // no usable network path
    /// <summary>
    /// Kept distinct because traffic still flows but leaks past the tunnel, unlike a dead path.
    /// </summary>
    Exposed,     // IPv6 bypass evidence — deliberately separate from Offline
    Stopped      // TunMon halted the path manually
}

/// <summary>
/// RestartAll covers both cores at once.
/// </summary>
public enum RecoveryAction { None, RestartXray, RestartSingbox, RestartAll }

/// <summary>
/// Severity levels are kept as strings rather than an enum.
/// </summary>
public static class Severity {
    public const string Info = "info";
    public const string Warn = "warn";
    public const string Error = "error";
    public const string Critical = "critical";
}
