namespace TunMon.Core.Updates;

/// <summary>Outcome of an update check: the status, the manifest that was read, and a user-facing problem when the check failed.</summary>
public sealed record UpdateCheck(UpdateCheckStatus Status, ReleaseManifest? Manifest, string? Problem);
