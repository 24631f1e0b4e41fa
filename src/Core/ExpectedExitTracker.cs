using System.Net;
using System.Net.Sockets;

namespace TunMon.Core;

/// <summary>
/// The address the traffic is expected to leave from. A set override wins; a server given as an IP
/// literal is the expectation itself; a host name is resolved again every few minutes, or at once
/// when a probe saw another exit, which is adopted only when the host now resolves to it (the
/// server rotated its address). Until a resolution succeeds, the address recorded at import stands.
/// </summary>
public sealed class ExpectedExitTracker(Func<string, CancellationToken, Task<IPAddress[]>> resolve, Func<DateTime> clock)
{
    private static readonly TimeSpan ResolveEvery = TimeSpan.FromMinutes(5);

    private volatile string? _resolved;
    private DateTime? _resolvedAtUtc;

    public static Task<IPAddress[]> ResolveHostAsync(string host, CancellationToken ct) => Dns.GetHostAddressesAsync(host, ct);

    /// <summary>The first IPv4 address: the tunnel is IPv4 only (the generated config's ipv4_only).</summary>
    public static string? PickAddress(IPAddress[] addresses)
        => addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)?.ToString();

    /// <summary>The expectation now, without I/O; called every tick.</summary>
    public string? Current(string? overrideIp, string? importedExpected, string? serverAddress)
    {
        if (!string.IsNullOrWhiteSpace(overrideIp)) return overrideIp;
        if (serverAddress is null || IPAddress.TryParse(serverAddress, out _)) return serverAddress ?? importedExpected;
        return _resolved ?? importedExpected;
    }

    /// <summary>Resolves the server's host name when it is due, or at once when <paramref name="adoptIp"/> is offered.</summary>
    public async Task<string?> RefreshAsync(string? overrideIp, string? importedExpected, string? serverAddress, string? adoptIp, CancellationToken ct)
    {
        var host = serverAddress;
        if (!string.IsNullOrWhiteSpace(overrideIp) || host is null || IPAddress.TryParse(host, out _)
            || adoptIp is null && clock() - _resolvedAtUtc < ResolveEvery)
            return Current(overrideIp, importedExpected, serverAddress);
        try
        {
            var addresses = await resolve(host, ct);
            if (adoptIp is null)
                _resolved = PickAddress(addresses) ?? _resolved;
            else if (addresses.Any(a => a.ToString() == adoptIp))
                _resolved = adoptIp;
            _resolvedAtUtc = clock();
        }
        catch (Exception e) when (e is SocketException or ArgumentException || e is OperationCanceledException && !ct.IsCancellationRequested) { }
        return Current(overrideIp, importedExpected, serverAddress);
    }

    /// <summary>Forgets the resolution, after a re-import changed the server.</summary>
    public void Reset()
    {
        _resolved = null;
        _resolvedAtUtc = null;
    }
}
