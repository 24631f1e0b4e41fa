/*
 * Immutable records holding a snapshot of local tunnel and link checks, remote and DNS probe
 * results, and expected values; records compare by value.
 */
namespace TunMon.Core;

public sealed record LocalChecks(
    bool XrayRunning,
    bool SingboxRunning,
    bool TunPresent,
    bool TunUp,
    int? TunIndex,
    int? TunMtu,
    bool RouteViaTun,
    bool PhysicalLinkUp,
    string? PhysicalName,
    string? PhysicalIp,
    string? Gateway,
    bool Ipv6Exposed,
    string? OtherVpn = null);

/// <summary>
/// StartedUtc is an optional trailing parameter defaulting to null, so callers may omit it, as with
/// OtherVpn and CoresRestartedUtc.
/// </summary>
public sealed record RemoteProbe(
    DateTime AtUtc,
    bool Reachable,
    int? LatencyMs,
    string? EgressIp,
    int ConsecutiveFailures,
    int ConsecutiveMismatches,
    string? Error,
    DateTime? StartedUtc = null);

public sealed record DnsProbe(
    DateTime AtUtc,
    string? ResolverIp,
    string? ResolverOrg,
    string? Error);

/// <summary>
/// The fresh-for windows are TimeSpan durations, while SlowLatencyMs is whole milliseconds.
/// </summary>
public sealed record Expectations(
    string EgressIp,
    string ExpectedDnsOrg,
    int SlowLatencyMs,
    TimeSpan RemoteFreshFor,
    TimeSpan DnsFreshFor,
    DateTime? CoresRestartedUtc = null);
