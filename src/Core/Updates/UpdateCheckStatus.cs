namespace TunMon.Core.Updates;

/// <summary>Outcome of a release check: UpToDate — no newer release; Available — a newer release exists;
/// Failed — the check could not be completed. Failed never offers.</summary>
public enum UpdateCheckStatus { UpToDate, Available, Failed }
