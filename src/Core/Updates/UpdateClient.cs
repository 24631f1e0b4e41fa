using System.IO;
using System.Net.Http;
using System.Text;

namespace TunMon.Core.Updates;

/// <summary>
/// Talks to the beldabex.io/tunmon/ layout. <see cref="CheckAsync"/> reports network,
/// signature and format problems as a value rather than an exception.
/// </summary>
public sealed class UpdateClient
{
    public static readonly Uri DefaultBase = new("https://beldabex.io/tunmon/");

    /// <summary>Ceilings on how much of a response body is buffered: a published asset is
    /// capped at MaxResponseBytes, anything else at MaxSmallFileBytes.</summary>
    public const long MaxResponseBytes = 64 * 1024 * 1024;
    public const long MaxSmallFileBytes = 1024 * 1024;

    private readonly HttpClient _http;
    private readonly Uri _baseUri;
    private readonly string _publicKey;

    public UpdateClient(HttpClient http, Uri baseUri, string publicKeySpkiBase64)
        => (_http, _baseUri, _publicKey) = (http, baseUri, publicKeySpkiBase64);

    public async Task<UpdateCheck> CheckAsync(Version current, CancellationToken ct)
    {
        byte[] json;
        byte[] sig;
        try
        {
            // Both files are fetched before any check, so a failure on either reports the same
            // network problem.
            json = await GetAsync("latest.json", ct);
            sig = await GetAsync("latest.json.sig", ct);
        }
        catch (Exception ex) when ((ex is HttpRequestException or OperationCanceledException or UpdateException) && !ct.IsCancellationRequested)
        { return new(UpdateCheckStatus.Failed, null, "Couldn't reach beldabex.io to check for updates."); }

        // The signature covers the raw bytes received, so verification comes before any JSON
        // parsing.
        if (!ManifestSigning.Verify(json, Encoding.UTF8.GetString(sig), _publicKey))
            return new(UpdateCheckStatus.Failed, null, "The update information wasn't signed by Beldabex, so it was ignored.");

        try
        {
            var m = ReleaseManifest.Parse(Encoding.UTF8.GetString(json));
            return m.IsNewerThan(current)
                ? new(UpdateCheckStatus.Available, m, null)
                : new(UpdateCheckStatus.UpToDate, m, null);
        }
        catch (FormatException ex)
        { return new(UpdateCheckStatus.Failed, null, "The update information from beldabex.io couldn't be read (" + ex.Message + ")."); }
    }

    /// <summary>Downloads and verifies the new exe into tempDir (size + SHA-256 before anything touches the install). Returns the temp path.</summary>
    public async Task<string> DownloadExeAsync(ReleaseManifest m, string tempDir, CancellationToken ct)
    {
        Directory.CreateDirectory(tempDir);
        // The name holds the version, so a retry for the same release writes over the same temp
        // file.
        string path = Path.Combine(tempDir, "TunMon-" + m.Version + ".download");
        byte[] bytes;
        try
        { bytes = await GetAsync(m.Exe.File, ct, m.Exe.Size); }
        catch (Exception ex) when ((ex is HttpRequestException or OperationCanceledException or UpdateException) && !ct.IsCancellationRequested)
        { throw new UpdateException("The download didn't finish. Check your connection and try again; nothing was changed."); }

        // A shorter body also fails here, since the size must equal the published value.
        if (bytes.Length != m.Exe.Size || ManifestSigning.Sha256Hex(bytes) != m.Exe.Sha256.ToLowerInvariant())
            throw new UpdateException("The download didn't match what Beldabex published, so nothing was changed.");

        try { await File.WriteAllBytesAsync(path, bytes, ct); }
        catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && !ct.IsCancellationRequested)
        {
            // A torn-off temp file would otherwise sit in %TEMP% indefinitely.
            try { File.Delete(path); } catch (IOException) { }
            throw new UpdateException("TunMon couldn't save the update to a temporary folder, so nothing was changed.");
        }
        return path;
    }

    /// <summary>Fetches one file relative to the base address under an overall timeout.
    /// With a published size, a larger declared length is refused up front and the buffered
    /// body is capped at that size (never above MaxResponseBytes); otherwise the cap is
    /// MaxSmallFileBytes.</summary>
    private async Task<byte[]> GetAsync(string name, CancellationToken ct, long? expectedSize = null)
    {
        // With an infinite client timeout a 60-second cap is used, so a stalled server can't hang
        // the check.
        var overall = _http.Timeout == Timeout.InfiniteTimeSpan ? TimeSpan.FromSeconds(60) : _http.Timeout;
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(overall);
        // Reading headers first lets the declared length be checked before the body is buffered.
        using var resp = await _http.GetAsync(new Uri(_baseUri, name), HttpCompletionOption.ResponseHeadersRead, cts.Token);
        if (!resp.IsSuccessStatusCode) throw new UpdateException($"{name}: HTTP {(int)resp.StatusCode}");
        // A missing Content-Length skips this check; the buffer ceiling below still limits the
        // body.
        if (expectedSize is { } size && resp.Content.Headers.ContentLength is { } length && length > size)
            throw new UpdateException($"{name}: response larger than published ({length} > {size} bytes)");
        // For example, a 3 MB exe gets a 3 MB ceiling, while latest.json and its .sig get 1 MB.
        long ceiling = expectedSize is { } declared ? Math.Min(declared, MaxResponseBytes) : MaxSmallFileBytes;
        await resp.Content.LoadIntoBufferAsync(ceiling, cts.Token);
        return await resp.Content.ReadAsByteArrayAsync(cts.Token);
    }
}

public sealed class UpdateException : Exception
{
    public UpdateException(string message) : base(message) { }
}
