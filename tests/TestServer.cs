using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

/// <summary>
/// HTTP server on 127.0.0.1 for the tests. /missing answers 404, /flaky 503 on its first hit,
/// /slow takes 1.5 s on its first hit; every path answers "body of" and the path, and hits are
/// counted by path.
/// </summary>
sealed class TestServer : IDisposable
{
    readonly HttpListener listener = new HttpListener();
    public readonly string url = "http://127.0.0.1:" + FreePort() + "/";
    public readonly ConcurrentDictionary<string, int> hits = new ConcurrentDictionary<string, int>();
    public readonly ConcurrentQueue<HttpListenerRequest> requests = new ConcurrentQueue<HttpListenerRequest>();

    public TestServer()
    {
        listener.Prefixes.Add(url);
        listener.Start();
        Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context = await listener.GetContextAsync();
                _ = Answer(context);
            }
        });
    }

    /// <summary>
    /// A port nothing listens on, so a request to it is refused.
    /// </summary>
    public static int FreePort()
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    async Task Answer(HttpListenerContext context)
    {
        string path = context.Request.Url.AbsolutePath;
        int hit = hits.AddOrUpdate(path, 1, (key, count) => count + 1);
        requests.Enqueue(context.Request);
        if (path == "/slow" && hit == 1)
        {
            await Task.Delay(1500);
        }
        context.Response.StatusCode = path == "/missing" ? 404 : path == "/flaky" && hit == 1 ? 503 : 200;
        byte[] body = Encoding.UTF8.GetBytes("body of " + path);
        await context.Response.OutputStream.WriteAsync(body);
        context.Response.Close();
    }

    public void Dispose()
    {
        listener.Close();
    }
}
