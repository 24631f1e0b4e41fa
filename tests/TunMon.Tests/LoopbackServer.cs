using System.Net;
using System.Net.Sockets;

namespace TunMon.Tests;

/// <summary>Serves fixed bodies by path on a free loopback port until disposed; other paths get
/// <see cref="MissingStatus"/>. The table is read at each request, so a test can change what is
/// served between calls.</summary>
internal sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener = new();
    public Uri Base { get; } = new($"http://127.0.0.1:{FreePort()}/");
    public int MissingStatus { get; set; } = 404;

    public LoopbackServer(IDictionary<string, byte[]> files)
    {
        _listener.Prefixes.Add(Base.ToString());
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                try
                {
                    var ctx = await _listener.GetContextAsync();
                    byte[]? body;
                    lock (files) files.TryGetValue(ctx.Request.Url!.AbsolutePath.TrimStart('/'), out body);
                    if (body is not null)
                    {
                        ctx.Response.ContentLength64 = body.Length;
                        await ctx.Response.OutputStream.WriteAsync(body);
                    }
                    else ctx.Response.StatusCode = MissingStatus;
                    ctx.Response.Close();
                }
                catch when (_listener.IsListening) { }
                catch { return; }
            }
        });
    }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public void Dispose() => _listener.Close();
}
