// Stand-in for an RTSP camera or recorder (RFC 2326 over TCP with interleaved RTP), for the clients in
// 001's Devices.ChannelScanner, CamDiscovery.BackchannelClient and Devices.ReplaySession. It parses each
// request, answers OPTIONS, DESCRIBE (the SDP it is given, optionally behind Digest authentication), SETUP
// (interleaved TCP only), PLAY (then streams the RTP packets it is given as '$' frames), PAUSE,
// GET_PARAMETER and TEARDOWN, and keeps the RTP frames a client sends upstream (audio backchannel). The same
// port also takes RTSP tunnelled over HTTP: a GET (replies and media go down it) and a POST carrying the
// requests base64 encoded, paired by their x-sessioncookie. Bound to 127.0.0.1 on a free port.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace Stubs.RtspDevice;

public sealed class RtspDevice : IDisposable
{
    private const string Realm = "rtsp-device";
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _stop = new();
    private readonly string _sdp;
    private readonly IReadOnlyList<byte[]> _stream;
    private readonly string? _user;
    private readonly string? _password;
    private readonly ConcurrentDictionary<string, Stream> _tunnels = new();
    private int _sessions;

    /// <param name="sdp">The session description DESCRIBE returns.</param>
    /// <param name="stream">RTP packets sent on the first interleaved channel after PLAY.</param>
    /// <param name="user">With a user, every request needs Digest authorization with this user and password.</param>
    public RtspDevice(string sdp, IReadOnlyList<byte[]>? stream = null, string? user = null, string? password = null)
    {
        _sdp = sdp;
        _stream = stream ?? [];
        _user = user;
        _password = password;
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptLoop();
    }

    public int Port { get; }

    /// <summary>Each request received: method, URL and headers.</summary>
    public ConcurrentQueue<(string Method, string Url, IReadOnlyDictionary<string, string> Headers)> Requests { get; } = new();

    /// <summary>Interleaved frames received from clients: channel and payload.</summary>
    public ConcurrentQueue<(int Channel, byte[] Payload)> Received { get; } = new();

    private async Task AcceptLoop()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch (Exception) { return; }
            _ = Serve(client);
        }
    }

    private async Task Serve(TcpClient client)
    {
        using var _ = client;
        await Serve(client.GetStream(), client.GetStream());
    }

    /// <summary>One RTSP conversation: requests and upstream frames come in on input, replies and media go out on output.</summary>
    private async Task Serve(Stream input, Stream stream)
    {
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
        string? session = null;
        var channel = 0;
        try
        {
            while (true)
            {
                var first = new byte[1];
                if (await input.ReadAsync(first, _stop.Token) == 0) return;
                if (first[0] == '$')
                {
                    var head = await ReadExactly(input, 3);
                    Received.Enqueue((head[0], await ReadExactly(input, head[1] << 8 | head[2])));
                    continue;
                }
                var text = new StringBuilder().Append((char)first[0]);
                while (!text.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
                {
                    if (text.Length > 16384 || await input.ReadAsync(first, _stop.Token) == 0) return;
                    text.Append((char)first[0]);
                }
                var lines = text.ToString().Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
                var start = lines[0].Split(' ');
                var headers = lines.Skip(1).Select(l => l.Split(':', 2)).Where(p => p.Length == 2)
                    .GroupBy(p => p[0].Trim(), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First()[1].Trim(), StringComparer.OrdinalIgnoreCase);
                if (start.Length == 3 && start[2].StartsWith("HTTP/1.", StringComparison.Ordinal))
                {
                    await Tunnel(start[0], headers.GetValueOrDefault("x-sessioncookie", ""), input, stream);
                    return;
                }
                if (headers.TryGetValue("Content-Length", out var length) && int.TryParse(length, out var size) && size > 0)
                    await ReadExactly(input, size);
                var cseq = headers.GetValueOrDefault("CSeq", "0");
                if (start.Length != 3 || !start[2].StartsWith("RTSP/1.", StringComparison.Ordinal))
                {
                    await Reply(stream, "400 Bad Request", cseq);
                    continue;
                }
                var (method, url) = (start[0], start[1]);
                Requests.Enqueue((method, url, headers));
                if (_user is not null && !Authorized(headers.GetValueOrDefault("Authorization"), method, url, nonce))
                {
                    await Reply(stream, "401 Unauthorized", cseq, $"WWW-Authenticate: Digest realm=\"{Realm}\", nonce=\"{nonce}\"\r\n");
                    continue;
                }
                var asked = headers.GetValueOrDefault("Session")?.Split(';')[0].Trim();
                if (asked is not null && asked != session && method is not ("OPTIONS" or "DESCRIBE" or "SETUP"))
                {
                    await Reply(stream, "454 Session Not Found", cseq);
                    continue;
                }
                switch (method)
                {
                    case "OPTIONS":
                        await Reply(stream, "200 OK", cseq, "Public: OPTIONS, DESCRIBE, SETUP, PLAY, PAUSE, GET_PARAMETER, TEARDOWN\r\n");
                        break;
                    case "DESCRIBE":
                        await Reply(stream, "200 OK", cseq, $"Content-Base: {url.TrimEnd('/')}/\r\nContent-Type: application/sdp\r\n", Encoding.ASCII.GetBytes(_sdp));
                        break;
                    case "SETUP":
                        var transport = headers.GetValueOrDefault("Transport", "");
                        if (!transport.Contains("RTP/AVP/TCP", StringComparison.OrdinalIgnoreCase))
                        {
                            await Reply(stream, "461 Unsupported Transport", cseq);
                            break;
                        }
                        var interleaved = System.Text.RegularExpressions.Regex.Match(transport, @"interleaved=(\d+)");
                        channel = interleaved.Success ? int.Parse(interleaved.Groups[1].Value) : 0;
                        session ??= "s" + Interlocked.Increment(ref _sessions);
                        await Reply(stream, "200 OK", cseq, $"Transport: RTP/AVP/TCP;unicast;interleaved={channel}-{channel + 1}\r\nSession: {session};timeout=60\r\n");
                        break;
                    case "PLAY":
                        // A PLAY without a Session header plays the session set up on this connection.
                        if (session is null)
                        {
                            await Reply(stream, "455 Method Not Valid in This State", cseq);
                            break;
                        }
                        await Reply(stream, "200 OK", cseq, $"Session: {session}\r\nRange: npt=0.000-\r\nRTP-Info: url={url};seq=0;rtptime=0\r\n");
                        foreach (var packet in _stream)
                            await stream.WriteAsync((byte[])[(byte)'$', (byte)channel, (byte)(packet.Length >> 8), (byte)packet.Length, .. packet], _stop.Token);
                        break;
                    case "PAUSE" or "GET_PARAMETER":
                        await Reply(stream, session is null ? "455 Method Not Valid in This State" : "200 OK", cseq, session is null ? "" : $"Session: {session}\r\n");
                        break;
                    case "TEARDOWN":
                        await Reply(stream, "200 OK", cseq);
                        return;
                    default:
                        await Reply(stream, "501 Not Implemented", cseq);
                        break;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// RTSP over HTTP: the GET of a cookie becomes the way down and stays open; the POST of the same
    /// cookie carries the requests, base64 encoded.
    /// </summary>
    private async Task Tunnel(string method, string cookie, Stream input, Stream output)
    {
        if (method == "GET" && cookie.Length > 0)
        {
            await output.WriteAsync("HTTP/1.0 200 OK\r\nContent-Type: application/x-rtsp-tunnelled\r\nCache-Control: no-cache\r\n\r\n"u8.ToArray(), _stop.Token);
            _tunnels[cookie] = output;
            var rest = new byte[256];
            while (await input.ReadAsync(rest, _stop.Token) > 0) { }
            _tunnels.TryRemove(cookie, out _);
        }
        else if (method == "POST" && _tunnels.TryGetValue(cookie, out var down))
        {
            await Serve(new Base64Input(input), down);
        }
        else
        {
            await output.WriteAsync("HTTP/1.0 400 Bad Request\r\n\r\n"u8.ToArray(), _stop.Token);
        }
    }

    /// <summary>Reads base64 text and gives its bytes, one 4-character group at a time (each write of the client is padded on its own).</summary>
    private sealed class Base64Input(Stream inner) : Stream
    {
        private readonly byte[] _group = new byte[4];
        private int _groupLength;
        private byte[] _plain = [];
        private int _plainAt;

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            while (_plainAt >= _plain.Length)
            {
                if (await inner.ReadAsync(_group.AsMemory(_groupLength, 1), cancellationToken) == 0) return 0;
                if (++_groupLength < 4) continue;
                (_plain, _plainAt, _groupLength) = (Convert.FromBase64String(Encoding.ASCII.GetString(_group)), 0, 0);
            }
            var count = Math.Min(buffer.Length, _plain.Length - _plainAt);
            _plain.AsMemory(_plainAt, count).CopyTo(buffer);
            _plainAt += count;
            return count;
        }

        public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }

    /// <summary>Digest (RFC 2617, without qop) or Basic authorization for the configured user.</summary>
    private bool Authorized(string? header, string method, string url, string nonce)
    {
        if (header is null) return false;
        if (header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            return Encoding.UTF8.GetString(Convert.FromBase64String(header[6..].Trim())) == $"{_user}:{_password}";
        if (!header.StartsWith("Digest ", StringComparison.OrdinalIgnoreCase)) return false;
        string Param(string name) => System.Text.RegularExpressions.Regex.Match(header, name + "=\"?([^\",]*)\"?").Groups[1].Value;
        var ha1 = Md5($"{_user}:{Realm}:{_password}");
        var ha2 = Md5($"{method}:{Param("uri")}");
        var expected = Param("qop").Length > 0
            ? Md5($"{ha1}:{nonce}:{Param("nc")}:{Param("cnonce")}:{Param("qop")}:{ha2}")
            : Md5($"{ha1}:{nonce}:{ha2}");
        return Param("username") == _user && Param("nonce") == nonce && Param("response") == expected;
    }

    private static string Md5(string text) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    private async Task Reply(Stream stream, string status, string cseq, string headers = "", byte[]? body = null)
    {
        var head = $"RTSP/1.0 {status}\r\nCSeq: {cseq}\r\n{headers}" + (body is { Length: > 0 } ? $"Content-Length: {body.Length}\r\n" : "") + "\r\n";
        await stream.WriteAsync((byte[])[.. Encoding.ASCII.GetBytes(head), .. body ?? []], _stop.Token);
    }

    private async Task<byte[]> ReadExactly(Stream stream, int count)
    {
        var buffer = new byte[count];
        await stream.ReadExactlyAsync(buffer, _stop.Token);
        return buffer;
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
    }
}
