// Caja Express stand-in: the POS can't be had here, so this small loopback server plays it for
// the tests and for local runs of WPFPasterEditor. It answers the UDP discovery request of
// CajaExpressDiscoveryService (port 5176) and the HTTP calls of CajaExpressPresentationClient
// (GET api/presentation/info, GET api/presentation/products), serving the products of its own
// JSON file (products.json beside it, or the file given). It binds 127.0.0.1 only.
//   dotnet run --project stubs/CajaExpressStub -- [products.json] [apiPort]
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace CajaExpressStub;

public sealed class CajaExpressStub : IDisposable
{
    private readonly string _productFile;
    private readonly HttpListener _http = new HttpListener();
    private readonly UdpClient _udp;

    public CajaExpressStub(string productFile, int apiPort = 0, int discoveryPort = 5176)
    {
        _productFile = productFile;
        ApiPort = apiPort > 0 ? apiPort : FreeTcpPort();
        _http.Prefixes.Add("http://127.0.0.1:" + ApiPort + "/");
        _http.Start();
        _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, discoveryPort));
        _ = ServeHttpAsync();
        _ = ServeDiscoveryAsync();
    }

    public int ApiPort { get; }
    public int ApiVersion { get; set; } = 1;
    public string ServerInstanceId { get; set; } = Guid.NewGuid().ToString("N");
    public string NodeCode { get; set; } = "CAJA-01";
    public string MachineName { get; set; } = "CAJA-STUB";

    public static void Main(string[] args)
    {
        string file = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "products.json");
        using var stub = new CajaExpressStub(file, args.Length > 1 ? int.Parse(args[1]) : 5175);
        Console.WriteLine("Caja Express stand-in on http://127.0.0.1:" + stub.ApiPort + "/ (UDP 127.0.0.1:5176), serving " + file);
        Thread.Sleep(Timeout.Infinite);
    }

    private async Task ServeDiscoveryAsync()
    {
        try
        {
            while (true)
            {
                var request = await _udp.ReceiveAsync();
                if (Encoding.UTF8.GetString(request.Buffer) != "CAJA_EXPRESS_PRESENTATION_DISCOVERY_REQUEST")
                    continue;
                byte[] reply = JsonSerializer.SerializeToUtf8Bytes(new
                {
                    type = "CAJA_EXPRESS_PRESENTATION_DISCOVERY_RESPONSE",
                    product = "Caja Express",
                    machineName = MachineName,
                    apiPort = ApiPort
                });
                await _udp.SendAsync(reply, reply.Length, request.RemoteEndPoint);
            }
        }
        catch (ObjectDisposedException) { }
        catch (SocketException) { }
    }

    private async Task ServeHttpAsync()
    {
        try
        {
            while (true)
            {
                var context = await _http.GetContextAsync();
                var response = context.Response;
                byte[] body;
                switch (context.Request.Url.AbsolutePath)
                {
                    case "/api/presentation/info":
                        body = JsonSerializer.SerializeToUtf8Bytes(new
                        {
                            apiVersion = ApiVersion,
                            serverInstanceId = ServerInstanceId,
                            nodeCode = NodeCode,
                            machineName = MachineName
                        });
                        break;
                    case "/api/presentation/products":
                        body = File.ReadAllBytes(_productFile);
                        break;
                    default:
                        response.StatusCode = 404;
                        body = Array.Empty<byte>();
                        break;
                }
                response.ContentType = "application/json; charset=utf-8";
                response.ContentLength64 = body.Length;
                await response.OutputStream.WriteAsync(body);
                response.Close();
            }
        }
        catch (ObjectDisposedException) { }
        catch (HttpListenerException) { }
    }

    private static int FreeTcpPort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose()
    {
        _udp.Dispose();
        _http.Close();
    }
}
