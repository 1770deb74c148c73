using System.Net;
using System.Net.Sockets;

namespace VALLALIO.CyleRa.Client.Sync.Tests;

/// <summary>Serves one test's HTTP answers from 127.0.0.1 on a free port.</summary>
internal sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public LoopbackServer(Func<HttpListenerRequest, byte[], (int Status, string Body)> handler)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        BaseAddress = new Uri($"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/");
        probe.Stop();
        _listener.Prefixes.Add(BaseAddress.ToString());
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                using var body = new MemoryStream();
                await context.Request.InputStream.CopyToAsync(body);
                var (status, text) = handler(context.Request, body.ToArray());
                context.Response.StatusCode = status;
                if (status is >= 300 and < 400) context.Response.RedirectLocation = BaseAddress + "elsewhere";
                var bytes = System.Text.Encoding.UTF8.GetBytes(text);
                context.Response.ContentType = "application/json";
                try { await context.Response.OutputStream.WriteAsync(bytes); context.Response.Close(); }
                catch (Exception) { }
            }
        });
    }

    public Uri BaseAddress { get; }

    public HttpClient CreateClient() =>
        new(new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false }) { BaseAddress = BaseAddress };

    public void Dispose() => _listener.Close();
}
