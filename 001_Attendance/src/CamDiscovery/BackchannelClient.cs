using System.Buffers;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using DeviceDiscovery;
using Devices;

namespace CamDiscovery;

/// <summary>
/// ONVIF/RTSP backchannel client. Opens an RTSP session over TCP (interleaved mode),
/// negotiates the camera's sendonly G.711 audio stream (PCMU or PCMA, 8 kHz), and then
/// writes interleaved RTP frames onto the socket via <see cref="SendAudioAsync"/>.
/// A background task drains everything the camera sends so the TCP window never fills,
/// and a keepalive task refreshes the session with GET_PARAMETER requests.
/// </summary>
public sealed class BackchannelClient : IAsyncDisposable
{

    /// <summary>Media-type URI camera vendors advertise for the ONVIF audio backchannel (ONVIF profile T).</summary>
    public const string BackchannelFeature = "www.onvif.org/ver20/backchannel";

    /// <summary>G.711 sample rate — fixed by the RTP clock for PCMU/PCMA backchannels.</summary>
    public const int DefaultPort = 8_000;

    /// <summary>Samples carried by one RTP packet (20 ms at 8 kHz).</summary>
    public const int SamplesPerFrame = 160;

    /// <summary>Header names whose values are included in the diagnostic log of each response.</summary>
    private static readonly string[] LoggedHeaders = { "content-base", Resources.Messages.aHT(), "session", "transport", Resources.Messages.aHu(), Resources.Messages.aHV(), "www-authenticate" };

    /// <summary>Invoked with every interesting RTSP event (requests, responses, status) for diagnostics.</summary>
    public Action<string>? Log { get; init; }

    private readonly Uri _url;
    private readonly string _user;
    private readonly string _password;
    private TcpClient? _tcp;
    private NetworkStream? _stream;
    private Func<string, string, string>? _authHeader;
    private int _cseq;
    /// <summary>
    /// Stays empty until SETUP returns a Session header; DisposeAsync checks this before tearing
    /// down.
    /// </summary>
    private string _session = "";
    private string _requestUri = "";
    /// <summary>
    /// RTP starts sequence, timestamp and SSRC at random values; the sequence falls in 0..65534 and
    /// the others in 0..int.MaxValue-1.
    /// </summary>
    private ushort _sequence = (ushort)RandomNumberGenerator.GetInt32(ushort.MaxValue);
    private uint _timestamp = (uint)RandomNumberGenerator.GetInt32(int.MaxValue);
    private readonly uint _ssrc = (uint)RandomNumberGenerator.GetInt32(int.MaxValue);
    /// <summary>
    /// Holds a partial frame between calls; _packetFill counts the valid samples in it.
    /// </summary>
    private readonly short[] _packet = new short[SamplesPerFrame]; // 20 ms
    private int _packetFill;
    private byte _channel;
    /// <summary>
    /// Responses carry no link back to their request here, so they are matched in FIFO order: the
    /// n-th response read completes the n-th request written.
    /// </summary>
    private readonly Queue<TaskCompletionSource<(int, Dictionary<string, string>, string)>> _pending = new();

    /// <summary>Writes are serialized: RTP payloads and RTSP requests share the socket.</summary>
    private readonly SemaphoreSlim _mutex = new(1, 1);
    private CancellationTokenSource? _cancellation;
    private Task? _reader;
    private Task? _keepalive;

    /// <param name="stream">The ONVIF backchannel RTSP URL.</param>
    public BackchannelClient(Uri stream, string user, string password)
    {
        _url = stream;
        _user = user;
        _password = password;
    }

    /// <summary>The negotiated audio backchannel, available once <see cref="StartAsync"/> returns.</summary>
    public StreamInfo? Opened { get; private set; }

    /// <summary>The RTSP interleaved-TCP channel the backchannel must be written on (from the SETUP response's <c>Transport</c> header).</summary>
    public byte Channel => _channel;

    /// <summary>
    /// Parses an SDP document and selects the audio backchannel: the first <c>sendonly</c>
    /// media section that offers G.711 µ-law (PCMU, RTP payload type 0) or G.711 A-law
    /// (PCMA, RTP payload type 8) at 8 kHz. Returns <see langword="null"/> when the
    /// document has no usable backchannel.
    /// </summary>
    /// <param name="sdp">The SDP body of the DESCRIBE response.</param>
    /// <param name="presentationUrl">URL a relative <c>a=control:</c> is resolved against.</param>
    public static StreamInfo? ParseBackchannelSdp(string sdp, string presentationUrl)
    {
        var lines = sdp.Replace("\r", "").Split('\n').Select(line => line.Trim()).ToArray();

        for (var index = 0; index < lines.Length; index++)
        {
            if (!lines[index].StartsWith(Resources.Messages.aHn(), StringComparison.OrdinalIgnoreCase))
                continue;

            // The section's attribute lines run up to the next line that starts with 'm'.
            var media = lines[(index + 1)..].TakeWhile(line => !line.StartsWith('m')).ToArray();
            if (!media.Any(line => line.Equals("a=sendonly", StringComparison.OrdinalIgnoreCase)))
                continue;

            // For "m=audio 0 RTP/AVP 0 8" this skips media, port and profile and yields [0, 8].
            // Tokens that are not plain unsigned numbers are dropped.
            var payloadType = lines[index].Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(3).Select(item => int.TryParse(item, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : -1).Where(value => value >= 0).ToArray();
            int? carrying = null;
            var alaw = false;
            foreach (var candidate in payloadType)
            {
                var rtpmap = media.FirstOrDefault(line => line.StartsWith($"a=rtpmap:{candidate} ", StringComparison.OrdinalIgnoreCase));
                // Without an rtpmap line, static types 0 and 8 count as PCMU and PCMA. "a=rtpmap:8
                // PCMA/8000" gives codec PCMA and rate 8000, and a missing rate is taken as 8000.
                var codec = rtpmap?.Split(' ', 2)[1].Split('/')[0].ToUpperInvariant() ?? (candidate == 0 ? "PCMU" : candidate == 8 ? "PCMA" : "");
                var rate = rtpmap?.Split(' ', 2)[1].Split('/') is { Length: >= 2 } pieces && int.TryParse(pieces[1], out var hz) ? hz : DefaultPort;
                if (rate != DefaultPort || (codec != "PCMU" && codec != "PCMA"))
                    continue;

                carrying = candidate;
                alaw = codec == "PCMA";
                break;
            }
            if (carrying is null)
                continue;

            var control = media.FirstOrDefault(line => line.StartsWith("a=control:", StringComparison.OrdinalIgnoreCase))?["a=control:".Length..].Trim() ?? "";
            var url = control.Length == 0 || control == "*" ? presentationUrl : control.StartsWith("rtsp", StringComparison.OrdinalIgnoreCase) ? control : $"{presentationUrl.TrimEnd('/')}/{control}";
            return new(url, carrying.Value, alaw);
        }

        return null;
    }

    /// <summary>
    /// Builds one interleaved RTP frame carrying 16-bit linear PCM samples encoded as
    /// G.711 (µ-law or A-law): a 4-byte <c>$</c> interleaved header, a 12-byte RTP
    /// header, then one byte per sample.
    /// </summary>
    /// <param name="payloadType">RTP payload type negotiated for the backchannel.</param>
    /// <param name="channel">RTSP interleaved-TCP channel written to the <c>$</c> header.</param>
    public static byte[] BuildRtpPacket(ReadOnlySpan<short> samples, int payloadType, bool alaw, ushort sequence, uint timestamp, uint ssrc, byte channel = 0)
    {
        // The RTP header is 12 bytes plus one G.711 byte per sample: 160 samples give 172, or 176
        // with the 4-byte '$' prefix. The length field is two bytes, so this must stay below
        // 65536.
        var payload = 12 + samples.Length;
        var frame = new byte[4 + payload];
        frame[0] = (byte)'$';
        frame[1] = channel;
        frame[2] = (byte)(payload >> 8);
        frame[3] = (byte)payload;
        // 0x80 means RTP version 2 with no padding, no extension and no CSRCs. The next byte
        // leaves the marker bit clear.
        frame[4] = 0x80;
        frame[5] = (byte)(payloadType & 0x7f);
        frame[6] = (byte)(sequence >> 8);
        frame[7] = (byte)sequence;
        frame[8] = (byte)(timestamp >> 24);
        frame[9] = (byte)(timestamp >> 16);
        frame[10] = (byte)(timestamp >> 8);
        frame[11] = (byte)timestamp;
        frame[12] = (byte)(ssrc >> 24);
        frame[13] = (byte)(ssrc >> 16);
        frame[14] = (byte)(ssrc >> 8);
        frame[15] = (byte)ssrc;
        G711Codec.EncodeSamples(samples, frame.AsSpan(16), alaw);
        return frame;
    }

    /// <summary>
    /// Connects to the camera's RTSP server, performs <c>DESCRIBE</c> → <c>SETUP</c>
    /// → <c>PLAY</c> for the audio backchannel (also surfaced via <see cref="Opened"/>)
    /// and starts the background reader/keepalive tasks.
    /// </summary>
    /// <exception cref="InvalidOperationException">The camera answered with a non-success status.</exception>
    /// <exception cref="UnauthorizedAccessException">The camera rejected the credentials on DESCRIBE.</exception>
    public async Task StartAsync(CancellationToken ct)
    {
        _tcp = new() { NoDelay = true };
        // 554 is the standard RTSP port, used when the URL gives none.
        await _tcp.ConnectAsync(_url.Host, _url.IsDefaultPort || _url.Port < 1 ? 554 : _url.Port, ct);
        _stream = _tcp.GetStream();
        _cancellation = new();
        // The reader must run before the first request; otherwise no response would ever complete.
        _reader = Task.Run(() => ReadAsync(_cancellation.Token));

        var requestUri = $"{_url.GetLeftPart(UriPartial.Path)}{_url.Query}";
        var (describeStatus, describeHeaders, sdp) = await SendAsync("DESCRIBE", requestUri, "Accept: application/sdp\r\n", ct);
        if (describeStatus == 401)
            throw new UnauthorizedAccessException("RTSP authentication failed (DESCRIBE).");
        if (describeStatus == 551)
            throw new InvalidOperationException("Camera doesn't offer an ONVIF backchannel (551 Option not supported).");
        if (describeStatus != 200)
            throw new InvalidOperationException($"{Resources.Messages.aUY()}{describeStatus}");
        // Content-Base, if sent, becomes the base for relative control URLs and the target of
        // PLAY, GET_PARAMETER and teardown.
        _requestUri = describeHeaders.GetValueOrDefault("content-base") ?? requestUri;
        Opened = ParseBackchannelSdp(sdp, _requestUri)
            ?? throw new InvalidOperationException("No sendonly ONVIF backchannel audio stream in the media description.");

        var (setupStatus, setupHeaders, _) = await SendAsync("SETUP", Opened.Url, "Transport: RTP/AVP/TCP;unicast;interleaved=0-1\r\n", ct);
        if (setupStatus != 200)
            throw new InvalidOperationException($"{Resources.Messages.aUz()}{setupStatus}");
        // The camera may assign a channel other than the requested 0; audio must use the one it
        // returns.
        _channel = ParseInterleavedChannel(setupHeaders.GetValueOrDefault("transport") ?? "");

        var sessionHeader = setupHeaders.GetValueOrDefault("session") ?? "";
        // "12345678;timeout=60" gives session id "12345678".
        _session = sessionHeader.Split(';')[0].Trim();

        var timeout = sessionHeader.Split(';').Select(item => item.Trim()).FirstOrDefault(item => item.StartsWith("timeout=", StringComparison.OrdinalIgnoreCase));
        // A missing timeout, or one of 4 seconds or less, falls back to 60 s.
        var keepalive = timeout is not null && int.TryParse(timeout["timeout=".Length..], out var seconds) && seconds > 4 ? seconds : 60;

        var (playStatus, _, _) = await SendAsync("PLAY", _requestUri, $"Session: {_session}{Resources.Messages.auA()}{Resources.Messages.aua()}{Resources.Messages.auB()}", ct);
        if (playStatus != 200)
            throw new InvalidOperationException($"{Resources.Messages.aub()}{playStatus}");

        var token = _cancellation.Token;
        _keepalive = Task.Run(KeepaliveAsync);

        async Task KeepaliveAsync()
        {
            while (!token.IsCancellationRequested)
            {
                // Refreshes at half the timeout and never more often than every 5 s: timeout=60
                // gives 30 s, and timeout=6 gives 5 s.
                await Task.Delay(TimeSpan.FromSeconds(Math.Max(5, keepalive / 2)), token);
                try
                {
                    await SendAsync("GET_PARAMETER", _requestUri, $"Session: {_session}\r\n", token);
                }
                catch (OperationCanceledException) when (!token.IsCancellationRequested)
                {
                    // A single unanswered refresh is already logged; the next one is still sent.
                }
            }
        }
    }

    /// <summary>
    /// Buffers 16-bit PCM samples into 20 ms packets and writes each complete packet
    /// as an interleaved RTP frame on the backchannel.
    /// </summary>
    /// <exception cref="InvalidOperationException">The backchannel is not open.</exception>
    public async Task SendAudioAsync(ReadOnlyMemory<short> samples, CancellationToken ct)
    {
        var opened = Opened;
        if (opened is null || _stream is null)
            throw new InvalidOperationException("RTSP connection closed.");

        var offset = 0;
        while (offset < samples.Length)
        {
            // With 100 samples buffered and 200 arriving, 60 complete this frame and the other 140
            // go into the next one.
            var count = Math.Min(SamplesPerFrame - _packetFill, samples.Length - offset);
            samples.Span.Slice(offset, count).CopyTo(_packet.AsSpan(_packetFill));
            _packetFill += count;
            offset += count;
            if (_packetFill < SamplesPerFrame)
                continue;

            // The ushort sequence and the uint timestamp wrap around on overflow.
            var frame = BuildRtpPacket(_packet, opened.PayloadType, opened.ALaw, _sequence++, _timestamp, _ssrc, _channel);
            // _packet, _packetFill, _sequence and _timestamp change outside the mutex, so calls to
            // this method must not overlap.
            _timestamp += SamplesPerFrame;
            _packetFill = 0;

            // The mutex stops this frame's bytes from interleaving with an RTSP request being
            // written on the same socket.
            await _mutex.WaitAsync(ct);
            try
            {
                await _stream.WriteAsync(frame, ct);
            }
            finally
            {
                _mutex.Release();
            }
        }
    }

    /// <summary>
    /// Reads the first channel number from the <c>interleaved=</c> parameter of an RTSP
    /// <c>Transport</c> header; 0 when it is missing or malformed.
    /// </summary>
    public static byte ParseInterleavedChannel(string transport)
    {
        var entry = transport.Split(';').Select(item => item.Trim()).FirstOrDefault(item => item.StartsWith("interleaved=", StringComparison.OrdinalIgnoreCase));
        // "interleaved=2-3" gives 2. A value above 255 or one with a sign fails to parse and gives
        // 0.
        return entry is not null && byte.TryParse(entry["interleaved=".Length..].Split('-', System.StringSplitOptions.None)[0], System.Globalization.NumberStyles.None, (System.IFormatProvider)System.Globalization.CultureInfo.InvariantCulture, out var channel) ? channel : (byte)0;
    }

    /// <summary>Sends a request and, on a first 401, retries it once with digest credentials built from the challenge.</summary>
    private async Task<(int Status, Dictionary<string, string> Headers, string Body)> SendAsync(string method, string uri, string headers, CancellationToken ct)
    {
        var response = await SendRequestAsync(method, uri, headers, ct);
        // Only one digest attempt is made: once a header provider exists, any later 401 is
        // returned to the caller unchanged.
        if (response.Status != 401 || _authHeader is not null)
            return response;

        // Each newline-separated challenge value is passed to the factory; if it returns no
        // provider, the original 401 is returned.
        _authHeader = DigestHeaderFactory.CreateHeaderProvider(response.Headers.GetValueOrDefault("www-authenticate", "").Split('\n', StringSplitOptions.RemoveEmptyEntries), _user, _password);
        if (_authHeader is null)
            return response;

        // The retry now carries an Authorization header because _authHeader is set.
        return await SendRequestAsync(method, uri, headers, ct);
    }

    /// <summary>Writes one RTSP request and waits up to 10 s for its response; a timeout is logged.</summary>
    private async Task<(int Status, Dictionary<string, string> Headers, string Body)> SendRequestAsync(string method, string uri, string headers, CancellationToken ct)
    {
        // Results are set from the reader loop, so continuations run asynchronously to keep
        // callers from running on, and stalling, that loop.
        var tcs = new TaskCompletionSource<(int, Dictionary<string, string>, string)>(TaskCreationOptions.RunContinuationsAsynchronously);
        var request = new StringBuilder($"{method} {uri}{Resources.Messages.auc()}{headers}{Resources.Messages.auD()}");

        if (_authHeader is not null)
            request.Append("Authorization: ").Append(_authHeader(method, uri)).Append("\r\n");

        await _mutex.WaitAsync(ct);
        try
        {
            lock (_pending)
            {
                // The CSeq number and the queue entry are added while both the mutex and the queue
                // lock are held, so queue order always matches the order in which requests reach
                // the socket.
                request.Insert(request.ToString().IndexOf("\r\n", StringComparison.Ordinal) + 2, $"CSeq: {++_cseq}\r\n");
                _pending.Enqueue(tcs);
            }
            await _stream!.WriteAsync(Encoding.ASCII.GetBytes(request.Append("\r\n").ToString()), ct);
        }
        finally
        {
            _mutex.Release();
        }

        using var watchdog = CancellationTokenSource.CreateLinkedTokenSource(ct);
        watchdog.CancelAfter(TimeSpan.FromSeconds(10));
        try
        {
            (int Status, Dictionary<string, string> Headers, string Body) response = await tcs.Task.WaitAsync(watchdog.Token);
            if (Log != null)
            {
                var notable = string.Join("; ", LoggedHeaders.Where(response.Headers.ContainsKey).Select(key => key + Resources.Messages.Bo() + response.Headers[key].Replace('\n', ' ')));
                Log($"{method} {uri} → {response.Status}{(notable.Length > 0 ? Resources.Messages.bI() + notable : "")}{(response.Body.Length > 0 ? Resources.Messages.BV() + response.Body.Trim() : "")}");
            }
            return response;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            Log?.Invoke($"{method} {uri} — no response in 10 s");
            throw;
        }
    }

    /// <summary>
    /// Drains the socket: interleaved frames are skipped, and complete RTSP messages are
    /// dispatched once their header block and optional <c>Content-Length</c> body have arrived.
    /// </summary>
    private async Task ReadAsync(CancellationToken token)
    {
        var buffer = new List<byte>(8192);
        var chunk = new byte[8192];
        try
        {
            while (!token.IsCancellationRequested)
            {
                var read = await _stream!.ReadAsync(chunk, token);
                if (read == 0)
                    break;

                buffer.AddRange(((ReadOnlySpan<byte>)chunk)[..read].ToArray());
                while (TryDispatch(buffer)) ;
                // The buffer is capped at 1 MiB.
                if (buffer.Count > 1 << 20)
                    buffer.Clear(); // misframed stream — start over rather than grow forever
            }
        }
        catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or ObjectDisposedException)
        {
        }
        finally
        {
            // Waiting requests fail at once with IOException instead of running until the 10 s
            // watchdog.
            lock (_pending)
                while (_pending.Count > 0)
                    _pending.Dequeue().TrySetException(new IOException("RTSP connection closed."));
        }
    }

    /// <summary>Tries to take one complete interleaved packet or RTSP message off the front of <paramref name="buffer"/>; returns false when more bytes are needed.</summary>
    private bool TryDispatch(List<byte> buffer)
    {
        if (buffer.Count == 0)
            return false;

        if (buffer[0] == (byte)'$') // $ framing — interleaved RTP/RTCP
        {
            if (buffer.Count < 4)
                return false;

            // Interleaved frames carry a big-endian 16-bit length after the channel byte; 00 AC
            // means 172 payload bytes.
            var length = buffer[2] << 8 | buffer[3];
            if (buffer.Count < 4 + length)
                return false;

            buffer.RemoveRange(0, 4 + length);
            return true;
        }

        // ASCII decoding yields one char per byte, so the index found in this text is also a byte
        // offset into buffer for the GetRange and RemoveRange calls below.
        var text = Encoding.ASCII.GetString(buffer.ToArray());
        var ending = text.IndexOf(Resources.Messages.aHq(), StringComparison.Ordinal);
        if (ending < 0)
            return false;

        var lines = text[..ending].Split(Resources.Messages.aHR(), System.StringSplitOptions.None);
        var headers = new Dictionary<string, string>();
        foreach (var line in lines.Skip(1))
        {
            var split = line.Split(':', 2, System.StringSplitOptions.None);
            if (split is not { Length: 2 })
                continue;

            // Keys are lower-cased, so every lookup must use lower-case names such as "session"
            // and "transport".
            var key = split[0].Trim().ToLowerInvariant();
            headers[key] = headers.TryGetValue(key, out var existing) ? existing + Resources.Messages.BV() + split[1].Trim() : split[1].Trim();
        }

        // A missing or unparsable length header means no body.
        var body = headers.TryGetValue(Resources.Messages.aHr(), out var length2) && int.TryParse(length2, out var bytes) ? bytes : 0;
        if (buffer.Count < ending + 4 + body)
            return false;

        var rawBody = Encoding.UTF8.GetString(buffer.GetRange(ending + 4, body).ToArray());
        buffer.RemoveRange(0, ending + 4 + body);

        var statusLine = lines[0].Split(' ');
        var status = statusLine is { Length: >= 2 } && int.TryParse(statusLine[1], out var code) ? code : 0;
        // Requests sent by the server are consumed but never matched to a pending request.
        if (!lines[0].StartsWith(Resources.Messages.aHS(), StringComparison.Ordinal)) // not a response — server-initiated request
            return true;

        TaskCompletionSource<(int, Dictionary<string, string>, string)>? tcs = null;
        lock (_pending)
            if (_pending.Count > 0)
                tcs = _pending.Dequeue();
        // A response arriving while nothing is pending is dropped.
        tcs?.TrySetResult((status, headers, rawBody));

        return true;
    }

    /// <inheritdoc/>
    public async ValueTask DisposeAsync()
    {
        try
        {
            // Teardown is attempted only once a session has been set up, and it is limited to 2 s.
            if (_stream != null && _session.Length > 0 && Opened != null)
            {
                using var teardown = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                // This calls SendRequestAsync directly, so teardown makes no digest retry. It runs
                // before cancellation because the reader must still be running to complete the
                // response.
                await SendRequestAsync(Resources.Messages.aUv(), _requestUri, $"Session: {_session}\r\n", teardown.Token);
            }
        }
        catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or ObjectDisposedException or InvalidOperationException)
        {
        }

        // Cancelling and then disposing the stream unblocks the pending ReadAsync; only after that
        // can both background tasks be awaited.
        _cancellation?.Cancel();
        _stream?.Dispose();
        _tcp?.Dispose();

        try
        {
            if (_reader != null)
                await _reader;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
        }

        try
        {
            if (_keepalive != null)
                await _keepalive;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
        }

        // The token source is disposed last, after both tasks that use its token have finished.
        _cancellation?.Dispose();
    }

    /// <summary>
    /// An ONVIF audio backchannel stream advertised in an RTSP <c>DESCRIBE</c> response:
    /// the absolute control URL to write to, the RTP payload type the camera expects,
    /// and whether the stream is A-law (<see langword="true"/>) or µ-law (<see langword="false"/>).
    /// </summary>
    public sealed record StreamInfo(string Url, int PayloadType, bool ALaw);
}
