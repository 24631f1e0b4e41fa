namespace TunMon.Core;

/// <summary>
/// Both values are null when the core process is not running.
/// </summary>
public sealed record CoreStatus(int? Pid, long? UptimeS);

/// <summary>One latency probe. <paramref name="Ms"/> is null for a probe that failed.</summary>
public readonly record struct LatencyPoint(DateTime AtUtc, int? Ms);
