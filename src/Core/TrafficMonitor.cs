/*
 * Streams per-second upload and download byte rates from a local proxy core's /traffic endpoint
 * and keeps a bounded, lock-guarded history of them. RunAsync loops until cancelled. Each pass
 * opens one request through ReadStreamAsync, which splits the stream into newline-delimited JSON
 * lines and hands each to Accept. Any failure or end of stream leads to a delay and a fresh
 * connection. ReadStreamAsync and RunAsync share the last 401/403 status, which lengthens the
 * retry delay and decides when AuthRejected fires.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;

namespace TunMon.Core;

/// <summary>A 1-Hz sample from sing-box's embedded Clash API (bytes per second, both directions).</summary>
public readonly record struct TrafficSample(DateTime AtUtc, long UpBps, long DownBps);

/// <summary>
/// Consumes the local proxy core's GET /traffic stream (NDJSON, roughly once per second).
/// Reconnects whenever the stream drops. Never throws into the caller.
/// </summary>
public sealed class TrafficMonitor : IDisposable
{
    /// <summary>
    /// At the stream's roughly one line per second, 300 samples cover about five minutes.
    /// </summary>
    private const int HistoryMax = 300;
    /// <summary>
    /// Bounds the buffered line so a stream without newlines cannot grow memory indefinitely;
    /// exceeding it throws, which RunAsync treats like a dropped stream.
    /// </summary>
    internal const int MaxLineChars = 4096;

    private readonly HttpClient _http;
    private readonly Queue<TrafficSample> _history = new();
    private readonly object _lock = new();
    private int _lastRejectedStatus;
    private string? _rejectedEndpoint;
    private bool _rejectionReported;

    public TrafficMonitor(HttpMessageHandler? handler = null)
    {
        handler ??= new SocketsHttpHandler { UseProxy = false };
        // The client timeout is infinite because the stream is long-lived; per-read deadlines come
        // from ReadTimeout through a linked token instead.
        _http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
    }

    public string? Endpoint { get; set; }      // "host:port"
    public string? Secret { get; set; }

    /// <summary>Fires only when the same Clash API rejects this fixed read with the same HTTP status
    /// twice in a row. It stays quiet while that exact condition persists.</summary>
    public event Action<int>? AuthRejected;

    internal TimeSpan ReadTimeout { get; set; } = TimeSpan.FromSeconds(10);
    internal TimeSpan RetryDelay { get; set; } = TimeSpan.FromSeconds(3);
    internal TimeSpan AuthRetryDelay { get; set; } = TimeSpan.FromSeconds(30);

    public TrafficSample? Latest { get; private set; }

    public IReadOnlyList<TrafficSample> History()
    {
        // Returns a copy taken under the lock, so callers can enumerate while Accept keeps
        // enqueuing.
        lock (_lock) return [.. _history];
    }

    public async Task RunAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Swallows every failure except a cancellation caused by ct itself; a ReadTimeout
                // cancellation while ct is still live is swallowed and retried.
                try { await ReadStreamAsync(ct); }
                catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested) { }

                // After a 401 or 403 the next attempt waits AuthRetryDelay (30 s by default)
                // instead of 3 s; a successful response resets the status to 0.
                TimeSpan delay = _lastRejectedStatus is 401 or 403 ? AuthRetryDelay : RetryDelay;
                await Task.Delay(delay, ct);
            }
        }
        catch (OperationCanceledException) { }
    }

    private async Task ReadStreamAsync(CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"http://{Endpoint}/traffic");
        if (!string.IsNullOrEmpty(Secret))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Secret);
        }

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(ReadTimeout);
        using HttpResponseMessage response = await _http.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        int status = (int)response.StatusCode;
        if (status is 401 or 403)
        {
            // The same rejection from the same endpoint twice in a row is reported, once while it lasts.
            bool repeat = status == _lastRejectedStatus && Endpoint == _rejectedEndpoint;
            // Trace: the first 401 is only stored; a second 401 from the same endpoint fires the
            // event and marks it reported; a third stays quiet; a 403 or an endpoint change starts
            // over.
            if (repeat && !_rejectionReported) AuthRejected?.Invoke(status);
            (_rejectionReported, _lastRejectedStatus, _rejectedEndpoint) = (repeat, status, Endpoint);
        }
        // Throws on 401/403 or any other non-success status, ending this attempt.
        response.EnsureSuccessStatusCode();
        _lastRejectedStatus = 0;

        await using Stream stream = await response.Content.ReadAsStreamAsync(timeout.Token);
        using var reader = new StreamReader(stream);
        char[] buffer = new char[512];
        StringBuilder line = new();

        while (!ct.IsCancellationRequested)
        {
            // Re-arming before each read makes ReadTimeout a limit on idle time between reads
            // rather than on the whole stream.
            timeout.CancelAfter(ReadTimeout);
            int read = await reader.ReadAsync(buffer.AsMemory(), timeout.Token);
            if (read == 0)
            {
                break; // clean EOF, caller reconnects
            }

            for (int i = 0; i < read; i++)
            {
                if (buffer[i] == '\n')
                {
                    // A newline completes one JSON object; a partial line carries over between
                    // buffer reads.
                    Accept(line.ToString());
                    line.Clear();
                    continue;
                }

                line.Append(buffer[i]);
                if (line.Length > MaxLineChars)
                {
                    throw new InvalidDataException("Traffic line too long.");
                }
            }
        }
    }

    private void Accept(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }
        // Malformed JSON throws out of ReadStreamAsync and causes a reconnect; missing or null
        // "up" and "down" fields become 0.
        var node = JsonNode.Parse(text);
        var sample = new TrafficSample(
            DateTime.UtcNow,
            (long?)node?["up"] ?? 0,
            (long?)node?["down"] ?? 0);

        lock (_lock)
        {
            _history.Enqueue(sample);
            while (_history.Count > HistoryMax)
            {
                _history.Dequeue();
            }
        }
        Latest = sample;
    }

    public void Dispose() => _http.Dispose();
}
