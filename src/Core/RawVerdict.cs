namespace TunMon.Core;

/// <summary>The classifier's opinion, before hysteresis has ruled on it.</summary>
public sealed record RawVerdict(HealthState State, string Reason, string Detail);
