/*
 * Asks a diagnostic JSON endpoint which resolver answers this machine's lookups and returns a
 * DnsProbe; when the request or parsing fails, it returns a probe with both resolver fields null
 * and a described error instead of throwing.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json.Nodes;

namespace TunMon.Core;

/// <summary>
/// Lookup privacy: asks a diagnostic source which resolver answers the lookups and where it is.
/// </summary>
public sealed class DnsProber : IDisposable
{
    private readonly HttpClient _http;
    private readonly Settings _settings;

    public DnsProber(Settings settings)
    {
        // With no proxy and no connection pooling, every probe opens its own direct connection.
        _http = new HttpClient(new SocketsHttpHandler { UseProxy = false, PooledConnectionLifetime = TimeSpan.Zero })
        {
            Timeout = TimeSpan.FromSeconds(20),
        };
        _settings = settings;
    }

    public async Task<DnsProbe> ProbeAsync(CancellationToken ct)
    {
        try
        {
            var text = await _http.GetStringAsync(_settings.DnsCheckUrl, ct);
            var root = JsonNode.Parse(text);
            // Missing "dns", "ip" or "geo" keys yield null fields rather than an error.
            return new DnsProbe(
                AtUtc: DateTime.UtcNow,
                ResolverIp: (string?)root?["dns"]?["ip"],
                ResolverOrg: (string?)root?["dns"]?["geo"],
                Error: null);
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or TimeoutException or IOException or System.Text.Json.JsonException)
        {
            // Unlike RemoteProber, the filter also catches cancellation by the caller's token, so
            // a cancelled probe comes back as an error probe.
            return new DnsProbe(DateTime.UtcNow, null, null, RemoteProber.Describe(e));
        }
    }

    public void Dispose() => _http.Dispose();
}
