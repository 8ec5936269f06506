using System.Net;
using System.Net.Sockets;
using System.Text;

namespace WPFPasterEditor.Tests;

/// <summary>
/// A loopback HTTP listener inside the test: it serves the bodies a test puts in Routes and answers
/// 404 to everything else, so any sign-in, seat or session request it was not told about is refused.
/// </summary>
internal sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener = new();
    public Dictionary<string, (int Status, byte[] Body)> Routes { get; } = new();
    public List<string> Requests { get; } = new();
    public string Url { get; }

    public LoopbackServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public void Serve(string path, string text, int status = 200) => Routes[path] = (status, Encoding.UTF8.GetBytes(text));

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            string path = ctx.Request.Url!.AbsolutePath;
            lock (Requests) Requests.Add(path);
            var (status, body) = Routes.TryGetValue(path, out var r) ? r : (404, Encoding.UTF8.GetBytes("{\"message\":\"not found\"}"));
            ctx.Response.StatusCode = status;
            await ctx.Response.OutputStream.WriteAsync(body);
            ctx.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
