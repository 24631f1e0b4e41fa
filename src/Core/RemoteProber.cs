/*
 * Measures the round trip of a 204 request and reads the exit address from a trace page, both at
 * once, and folds the two results into streak counters that persist across calls. A probe counts
 * as failed only when both requests fail. Its exit address is compared with the caller's expected
 * one to count consecutive mismatches. Network errors become strings through Describe, which
 * DnsProber also uses. Cancellation by the caller's token is the one error that propagates.
 * ResetCounters zeroes both streaks.
 */
using System.Net.Http;

namespace TunMon.Core;

/// <summary>
/// Measures the two remote things and raises nothing: a 204 round trip and where this
/// machine's traffic exits. Deliberately bound to no interface, so the reading stays
/// true through a Wi-Fi switch.
/// </summary>
public sealed class RemoteProber : IDisposable
{
    private readonly HttpClient _http;
    private readonly Settings _settings;
    /// <summary>
    /// Number of consecutive probes where both requests failed; zeroed by any probe in which either
    /// request succeeds.
    /// </summary>
    private int _failures;
    /// <summary>
    /// Number of consecutive probes whose exit address differed from the expected one.
    /// </summary>
    private int _mismatches;

    public RemoteProber(Settings settings)
    {
        _settings = settings;
        _http = new HttpClient(new SocketsHttpHandler
        {
            UseProxy = false,
            ConnectTimeout = TimeSpan.FromSeconds(8),
            PooledConnectionLifetime = TimeSpan.Zero,
        })
        {
            Timeout = TimeSpan.FromSeconds(10),
        };
    }

    public async Task<RemoteProbe> ProbeAsync(string? expectedEgress, CancellationToken ct)
    {
        var started = DateTime.UtcNow;
        // Both tasks start before either is awaited, so the probe takes about as long as the
        // slower request.
        var latencyTask = Measure204Async(ct);
        var egressTask = FetchEgressAsync(ct);
        var (latencyMs, latencyError) = await latencyTask;
        var (egress, egressError) = await egressTask;
        var ok = latencyMs is not null || egress is not null;

        _failures = ok ? 0 : _failures + 1;
        _mismatches = egress is null || expectedEgress is null       // an unread exit changes nothing; no expected exit resets the count
            ? egress is null ? _mismatches : 0
            : egress != expectedEgress ? _mismatches + 1 : 0;

        return new RemoteProbe(
            AtUtc: DateTime.UtcNow,
            Reachable: ok,
            LatencyMs: latencyMs,
            EgressIp: egress,
            ConsecutiveFailures: _failures,
            ConsecutiveMismatches: _mismatches,
            Error: ok ? null : latencyError ?? egressError,
            StartedUtc: started);
    }

    /// <summary>
    /// After this, the next failed probe or mismatch counts as 1.
    /// </summary>
    public void ResetCounters()
    {
        _failures = 0;
        _mismatches = 0;
    }

    private async Task<(int? Ms, string? Error)> Measure204Async(CancellationToken ct)
    {
        // The stopwatch starts before sending, and no connection is reused, so the time includes
        // connecting and the TLS handshake.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, _settings.Probe204Url);
            req.Headers.ConnectionClose = true;
            // ResponseHeadersRead stops timing at the headers; the body is never read.
            using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
            // Both 204 and 200 count as success; any other status gives an error such as "HTTP
            // 503".
            return resp.StatusCode is System.Net.HttpStatusCode.NoContent or System.Net.HttpStatusCode.OK
                ? (Ms: (int)sw.ElapsedMilliseconds, Error: null)
                : (null, $"HTTP {(int)resp.StatusCode}");
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // Cancellation not requested through ct, such as the client's own timeout, is reported
            // here instead of thrown.
            return (null, Describe(e));
        }
    }

    private async Task<(string? Ip, string? Error)> FetchEgressAsync(CancellationToken ct)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, _settings.EgressUrl);
            req.Headers.ConnectionClose = true;
            using var resp = await _http.SendAsync(req, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            var line = body.Split('\n').FirstOrDefault(l => l.StartsWith("ip=", StringComparison.Ordinal));
            var ip = line?[3..].Trim();
            return (string.IsNullOrEmpty(ip) ? null : ip, ip is null ? "no ip= in trace" : null);
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return (null, Describe(e));
        }
    }

    internal static string Describe(Exception ex) => ex switch
    {
        // .NET reports deadline expiry as TaskCanceledException, which is really a timeout
        TaskCanceledException => "timed out",
        HttpRequestException { InnerException: { } inner } => inner.Message,
        _ => ex.Message,
    };

    public void Dispose() => _http.Dispose();
}
