// Stand-in for the vendor licence server (LicenseClientOptions.ApiBase, by default the placeholder host
// license.vendor.example): POST /v1/activate, /v1/trial, /v1/claim, /v1/check, /v1/ping, GET /v1/revocations/{prod}.
// It ALWAYS refuses: every request gets a non-2xx status and {"error":"<code>"}, the error shape LicenseClient reads.
// It grants nothing, signs nothing and holds no key. Bound to 127.0.0.1 on a free port.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Stubs.LicenceServer;

public sealed class RefusingLicenceServer : IDisposable
{
    /// <summary>The refusal code every answer carries.</summary>
    public const string RefusalCode = "refused";

    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _stop = new();

    public RefusingLicenceServer()
    {
        _listener.Start();
        BaseUrl = $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}";
        _ = AcceptLoop();
    }

    /// <summary>Value for LicenseClientOptions.ApiBase.</summary>
    public string BaseUrl { get; }

    /// <summary>"METHOD /path" of each request received, in order.</summary>
    public ConcurrentQueue<string> Requests { get; } = new();

    private async Task AcceptLoop()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(_stop.Token);
            }
            catch (Exception)
            {
                return;
            }
            _ = Answer(client);
        }
    }

    private async Task Answer(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                var head = await ReadHead(stream);
                if (head == null) return;
                var lines = head.Split("\r\n");
                var requestLine = lines[0].Split(' ');
                Requests.Enqueue(requestLine[0] + " " + (requestLine.Length > 1 ? requestLine[1] : ""));
                var length = lines.Skip(1).Select(l => l.Split(':', 2))
                    .Where(p => p.Length == 2 && p[0].Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                    .Select(p => int.Parse(p[1].Trim())).FirstOrDefault();
                // The body is read (and dropped) so the client has finished sending before the answer.
                var body = new byte[4096];
                while (length > 0)
                {
                    var n = await stream.ReadAsync(body.AsMemory(0, Math.Min(body.Length, length)), _stop.Token);
                    if (n == 0) break;
                    length -= n;
                }
                var json = Encoding.UTF8.GetBytes("{\"error\":\"" + RefusalCode + "\"}");
                var reply = Encoding.ASCII.GetBytes("HTTP/1.1 403 Forbidden\r\nContent-Type: application/json\r\n" +
                    $"Content-Length: {json.Length}\r\nConnection: close\r\n\r\n");
                await stream.WriteAsync(reply, _stop.Token);
                await stream.WriteAsync(json, _stop.Token);
            }
            catch (Exception) when (_stop.IsCancellationRequested)
            {
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>Reads up to the blank line that ends the headers; null if the client closes first.</summary>
    private async Task<string?> ReadHead(NetworkStream stream)
    {
        var head = new List<byte>();
        var one = new byte[1];
        while (head.Count < 65536)
        {
            if (await stream.ReadAsync(one, _stop.Token) == 0) return null;
            head.Add(one[0]);
            var c = head.Count;
            if (c >= 4 && head[c - 4] == '\r' && head[c - 3] == '\n' && head[c - 2] == '\r' && head[c - 1] == '\n')
                return Encoding.ASCII.GetString(head.ToArray(), 0, c - 4);
        }
        return null;
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
    }
}
