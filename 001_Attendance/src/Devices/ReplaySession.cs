/*
 * Proxies one local RTSP client onto a camera's replay stream. Start opens a loopback listener and
 * a background pump that accepts a single client, connects to the camera directly or through
 * TunnelStream, then runs two loops until either ends. The client loop rewrites each request's URL
 * and headers and hands it to SendAsync, which gives it an origin CSeq and records it in pending.
 * The origin loop matches each response by CSeq, may resend once for authentication, updates
 * session state, and returns the response to the client under the client's own CSeq. Interleaved
 * RTP passes through unchanged, and packets on the negotiated channel feed the Clock estimate.
 * SendPlay, SendTeardown and DisposeAsync inject their own requests on the same connection once
 * the client has established a session.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Messages = Resources.Messages;

namespace Devices;

/// <summary>
/// Loopback RTSP proxy that replays recorded media from a camera over the camera's
/// replay service. The local client's requests are forwarded on one origin control
/// connection; interleaved RTP is passed through in both directions.
/// </summary>
public sealed partial class ReplaySession : IAsyncDisposable
{
    private const string SourceName = "onvif-replay";

    private readonly Uri device;
    private readonly string username;
    private readonly string password;
    private readonly DateTimeOffset start;
    private readonly DateTimeOffset? end;
    /// <summary>
    /// Playback speed, checked positive in the constructor; a value of 1 sends no Messages.ajP()
    /// header on PLAY.
    /// </summary>
    private readonly double scale;
    /// <summary>
    /// Chooses between Messages.ajo() and Messages.ajO() for the Messages.ajn() header on every
    /// PLAY.
    /// </summary>
    private readonly bool rateControl;
    /// <summary>
    /// Port for the tunnelled fallback; 0 disables the fallback, so a refused direct connection
    /// fails the session.
    /// </summary>
    private readonly int webPort;
    /// <summary>
    /// Optional extra argument passed to TunnelStream.ConnectAsync after the device path; ignored
    /// when null or empty.
    /// </summary>
    private readonly string? tunnelPath;

    private readonly TcpListener listener;
    /// <summary>
    /// Random path segment of LocalUri; RewriteUrl strips everything up to and including it from
    /// client URLs.
    /// </summary>
    private readonly string sessionId;
    private readonly CancellationTokenSource cancellation = new();
    /// <summary>
    /// Serializes writes to the origin, which come from the client loop, from SendAsync on either
    /// loop, and from ForwardAsync callers.
    /// </summary>
    private readonly SemaphoreSlim originWriteLock = new(1, 1);
    private readonly SemaphoreSlim clientWriteLock = new(1, 1);
    /// <summary>
    /// Requests sent to the origin and not yet answered, keyed by the CSeq that SendAsync assigned;
    /// guarded by pendingGate.
    /// </summary>
    private readonly Dictionary<int, RtspRequest> pending = [];
    private readonly object pendingGate = new();
    private Task? pump;
    private TcpClient? client;
    private TcpClient? originClient;
    private NetworkStream? replayStream;
    private Stream? origin;
    /// <summary>
    /// Last origin CSeq issued; incremented under pendingGate, so the first request gets 1.
    /// </summary>
    private int cseq;
    /// <summary>
    /// Session id from the latest successful response, with any ';' parameters removed.
    /// </summary>
    private string? session;
    /// <summary>
    /// Base URL learned from DESCRIBE; until then requests and rewrites fall back to the device
    /// URI.
    /// </summary>
    private string? mediaUrl;
    /// <summary>
    /// Last path segment of the SDP control attribute; selects which SETUP response sets
    /// interleavedChannel.
    /// </summary>
    private string? trackUrl;
    /// <summary>
    /// Channel byte of the RTP stream used for the clock; -1 until a matching SETUP response names
    /// one, so no packet matches.
    /// </summary>
    private int interleavedChannel = -1;
    /// <summary>
    /// RTP ticks per second used to convert timestamp deltas; replaced by a rate found in the SDP.
    /// </summary>
    private int clockRate = 90000;
    /// <summary>
    /// Builds the Authorization value for a method and URL; null until a 401 challenge is accepted,
    /// and then used on every later request.
    /// </summary>
    private Func<string, string, string>? authenticate;

    /// <summary>
    /// Set after the first successful PLAY; later client PLAYs then get no injected Range, so they
    /// resume instead of restarting at start.
    /// </summary>
    private bool described;
    /// <summary>
    /// UTC time matching firstRtp; the baseline that RTP timestamp deltas are added to.
    /// </summary>
    private DateTimeOffset? describedStart;
    private uint? firstRtp;
    /// <summary>
    /// UTC ticks of the latest clock estimate; 0 means unknown and makes Clock null.
    /// </summary>
    private long clockTicks;
    private long packets;
    private long bytes;

    public ReplaySession(Uri device, string username, string password, DateTimeOffset start,
        DateTimeOffset? end = null, double scale = 1.0, bool rateControl = true, int webPort = 0,
        string? tunnelPath = null)
    {
        // The GUID in "N" format is 32 hex digits with no dashes, so the segment is URL safe.
        sessionId = "session-" + Guid.NewGuid().ToString("N");
        if (device.Scheme != "rtsp") throw new ArgumentException("Expected an rtsp:// device URI");
        // && binds tighter than ||, so this rejects an end that is not after start, and any scale
        // of zero or below.
        if (end is not null && end <= start || scale <= 0) throw new ArgumentException("Invalid replay range or scale");
        this.device = device;
        this.username = username;
        this.password = password;
        this.start = start;
        this.end = end;
        this.scale = scale;
        this.rateControl = rateControl;
        this.webPort = webPort;
        this.tunnelPath = tunnelPath;
        // Port 0 lets the OS pick a free loopback port; Start reads the chosen port back into
        // LocalUri.
        listener = new TcpListener(IPAddress.Loopback, 0);
    }

    /// <summary>
    /// Placeholder until Start replaces it with the real listener address.
    /// </summary>
    public Uri LocalUri { get; private set; } = new("rtsp://0");

    public DateTimeOffset RequestedStart => start;
    public double Scale => scale;

    /// <summary>Latest RTP-derived UTC clock. Null until the camera has delivered RTP.</summary>
    public DateTimeOffset? Clock => Interlocked.Read(ref clockTicks) is { } ticks and not 0
        ? new DateTimeOffset(ticks, TimeSpan.Zero)
        : null;

    public long Packets => Interlocked.Read(ref packets);
    public long Bytes => Interlocked.Read(ref bytes);

    /// <summary>
    /// Set by a successful PLAY response and cleared by a successful PAUSE response.
    /// </summary>
    public bool Playing { get; private set; }

    public bool Tunnelled { get; private set; }

    /// <summary>
    /// Set when the pump ends for any reason; ForwardAsync and DisposeAsync then stop sending to
    /// the origin.
    /// </summary>
    public bool Closed { get; private set; }
    /// <summary>
    /// Keeps the first pump error; HandleResponse may instead record a refusal of DESCRIBE, SETUP
    /// or PLAY.
    /// </summary>
    public string? Failure { get; private set; }

    /// <summary>
    /// Must be called once before a client connects; LocalUri is not valid until it has run.
    /// </summary>
    public void Start()
    {
        // Backlog of 1, since the pump accepts only a single client.
        listener.Start(1);
        LocalUri = new Uri($"rtsp://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/{sessionId}");
        pump = Task.Run(PumpAsync);
    }

    /// <summary>
    /// Serves one local client: connects to the camera's RTSP port (554 when the URI gives none),
    /// or through the HTTP tunnel on webPort when that connection is refused, then pumps both ways
    /// until either side ends.
    /// </summary>
    private async Task PumpAsync()
    {
        try
        {
            // Only one client is ever accepted; the listener stays open but nothing else is
            // served.
            client = await listener.AcceptTcpClientAsync(cancellation.Token);
            client.NoDelay = true;
            replayStream = client.GetStream();
            // Uri.Port is not positive when the rtsp URI gives no port, so 554 is used.
            var port = device.Port > 0 ? device.Port : 554;
            try
            {
                await ConnectOriginAsync(false, port);
            }
            catch (SocketException) when (webPort > 0)
            {
                await ConnectOriginAsync(true, port);
            }
            // Unwrap makes the pump finish with the first loop to end, so its exception reaches
            // the catch below; the other loop is left to end through cancellation or a closed
            // socket during disposal.
            await Task.WhenAny(PumpClientAsync(), PumpOriginAsync()).Unwrap();
        }
        catch (Exception ex) when (ex is IOException or SocketException or InvalidDataException or OperationCanceledException or ObjectDisposedException)
        {
            // Errors caused by DisposeAsync cancelling are not reported; ??= keeps an earlier
            // refusal message in place.
            if (!cancellation.IsCancellationRequested) Failure ??= "REPLAY_FAILED: " + ex.Message;
        }
        finally
        {
            Closed = true;
        }
    }

    private async Task ConnectOriginAsync(bool tunnelled, int port)
    {
        // Drops any earlier direct socket so that a failed direct attempt does not leave its
        // client behind when the tunnel is used.
        originClient?.Dispose();
        originClient = null;
        Tunnelled = tunnelled;
        if (tunnelled)
        {
            // The tunnel gets the device path and query, plus tunnelPath only when it is
            // non-empty.
            string[] extra = tunnelPath is { Length: > 0 } path ? [path] : [];
            origin = await TunnelStream.ConnectAsync(device.Host, webPort, [device.PathAndQuery, .. extra], cancellation.Token);
            return;
        }

        originClient = new TcpClient { NoDelay = true };
        await originClient.ConnectAsync(device.Host, port, cancellation.Token);
        origin = originClient.GetStream();
    }

    /// <summary>Forwards the local client's requests and interleaved frames to the origin.</summary>
    private async Task PumpClientAsync()
    {
        // The client's requests are parsed into RtspResponse records as well; Status is simply 0
        // for them.
        var reader = new FrameReader(replayStream!);
        while (await reader.ReadFrameAsync(cancellation.Token) is { } frame)
        {
            if (frame.Frame is { } interleaved)
            {
                // Client RTP/RTCP frames are forwarded with their 4-byte '$' prefix unchanged.
                await WriteAsync(originWriteLock, origin!, interleaved);
                continue;
            }

            var request = frame.Message!;
            // Expects "METHOD URL VERSION"; fewer than three parts throws, which ends the whole
            // session.
            var parts = request.StartLine.Split(' ');
            if (parts.Length < 3) throw new InvalidDataException(Messages.avE());
            var method = parts[0].ToUpperInvariant();
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (key, value) in request.Headers)
            {
                // CSeq and Content-Length are dropped because SendAsync writes its own, as is
                // Messages.ajU().
                if (!HopHeaders.Contains(key)) headers[key] = value;
            }

            // Every method except Messages.ave() carries the Messages.ajm() header; an origin 551
            // can later remove it for all methods except PLAY.
            if (method != Messages.ave()) headers[Messages.ajm()] = Messages.ajN();
            if (method == "PLAY")
            {
                // The client's own Range is always discarded, so only the proxy decides where
                // replay starts.
                headers.Remove("Range");
                headers[Messages.ajn()] = rateControl ? Messages.ajo() : Messages.ajO();
                // Only the first PLAY asks for the replay window, built from start and, when end
                // is set, end; later PLAYs resume from the current position.
                if (!described)
                    headers["Range"] = Messages.avF() + FormatTimestamp(start) + Messages.Dp() + (end is { } until ? FormatTimestamp(until) : "");
                // Format gives up to three decimals, so 0.5 is sent as "0.5" and 2 as "2".
                if (scale != 1) headers[Messages.ajP()] = Format(scale);
                else headers.Remove(Messages.ajP());
            }

            // A client CSeq that is missing or unreadable becomes 0, and that is the value written
            // back into its response.
            await SendAsync(new RtspRequest(int.TryParse(request.GetHeader("CSeq"), out var clientCseq) ? clientCseq : 0, method, RewriteUrl(parts[1]), headers, request.Body));
        }
    }

    /// <summary>Consumes the origin connection: RTP goes to the local client, responses resume their requests.</summary>
    private async Task PumpOriginAsync()
    {
        var reader = new FrameReader(origin!);
        while (await reader.ReadFrameAsync(cancellation.Token) is { } frame)
        {
            if (frame.Frame is { } interleaved)
            {
                // The counters include the 4-byte interleave prefix and cover every channel, not
                // just the clock channel.
                Interlocked.Increment(ref packets);
                Interlocked.Add(ref bytes, interleaved.Length);
                // Byte 1 is the channel number; only the SETUP-selected channel feeds the clock,
                // and its RTP header starts after the 4-byte prefix.
                if (interleaved[1] == interleavedChannel) NoteInterleaved(interleaved.AsSpan(4));
                await WriteAsync(clientWriteLock, replayStream!, interleaved);
                continue;
            }

            var response = frame.Message!;
            // Messages whose start line lacks the Messages.aHS() prefix are dropped without
            // reaching the client.
            if (!response.StartLine.StartsWith(Messages.aHS(), StringComparison.Ordinal)) continue;

            RtspRequest? request;
            lock (pendingGate)
            {
                // A missing or unreadable CSeq maps to -1, which never matches because issued
                // numbers start at 1, so the response is dropped.
                pending.Remove(int.TryParse(response.GetHeader("CSeq"), out var sequence) ? sequence : -1, out request);
            }

            if (request is null) continue;

            // Only one authentication retry: the resend has Retries = 1, so a second 401 reaches
            // the client. SendAsync gives the resend a new CSeq and the new Authorization.
            if (request.Retries == 0 && response.Status == 401 && TryAuthenticate(response))
            {
                await SendAsync(request with { Retries = 1 });
                continue;
            }

            // Remove returns false when the header is already gone, so each request gets at most
            // one 551 retry; PLAY is never retried this way.
            if (response.Status == 551 && request.Method != "PLAY" && request.Headers.Remove(Messages.ajm()))
            {
                await SendAsync(request);
                continue;
            }

            // State is updated before the response is completed or forwarded, so callers that
            // await Done see the new session and playing flags.
            HandleResponse(request, response);
            if (request.Done is not null)
            {
                // Internal requests from ForwardAsync are answered here and never shown to the
                // local client.
                request.Done.TrySetResult(response);
                continue;
            }

            await WriteAsync(clientWriteLock, replayStream!, Serialize(Rewrite(response, request.ClientCseq)));
        }
    }

    private async Task SendAsync(RtspRequest request)
    {
        int sequence;
        lock (pendingGate)
        {
            // The request is recorded before any bytes are written, so its response cannot arrive
            // before it can be matched.
            sequence = ++cseq;
            pending[sequence] = request;
        }

        var message = new StringBuilder($"{request.Method} {request.Url} RTSP/1.0\r\nCSeq: {sequence}\r\n");
        // Computed per request because a digest covers the method and URL and counts nonce uses.
        if (authenticate is not null) message.Append("Authorization: ").Append(authenticate(request.Method, request.Url)).Append("\r\n");
        // The stored session is added unless the request already has one; Messages.ave() and
        // DESCRIBE requests never get it.
        if (session is not null && !request.Headers.ContainsKey("Session") && request.Method != Messages.ave() && request.Method != "DESCRIBE")
            message.Append(Messages.aUW()).Append(session).Append("\r\n");
        foreach (var (key, value) in request.Headers) message.Append(key).Append(": ").Append(value).Append("\r\n");
        if (request.Body.Length != 0) message.Append("Content-Length: ").Append(request.Body.Length).Append("\r\n");
        var header = Encoding.UTF8.GetBytes(message.Append("\r\n").ToString());
        // Headers and body go out in one write under the lock, so RTP from the client cannot land
        // inside a request.
        await WriteAsync(originWriteLock, origin!, request.Body.Length == 0 ? header : [.. header, .. request.Body]);
    }

    private void HandleResponse(RtspRequest request, RtspResponse response)
    {
        // Status 0, from an unreadable start line, falls through and is treated as success.
        if (response.Status >= 300)
        {
            // Overwrites any earlier Failure; refusals of other methods are forwarded without
            // being recorded.
            if (request.Method is "DESCRIBE" or "SETUP" or "PLAY") Failure = "REPLAY_REFUSED: " + response.Status;
            return;
        }

        // For example "12345678;timeout=60" is stored as "12345678".
        if (response.GetHeader("Session") is { } sessionHeader) session = sessionHeader.Split(';')[0].Trim();

        switch (request.Method)
        {
            case "DESCRIBE":
                // Content-Base wins over Location, and both over the URL the DESCRIBE was sent to.
                mediaUrl = response.GetHeader("Content-Base") ?? response.GetHeader("Location") ?? request.Url;
                // Only the first SDP line starting with "a=setup:" is examined, for both the
                // control and the rate patterns.
                var media = Encoding.UTF8.GetString(response.Body).Split(
                    ["\r\n", "\n"], StringSplitOptions.None).FirstOrDefault(static line => line.StartsWith("a=setup:", StringComparison.Ordinal));
                if (media is null) break;
                var control = Regex.Match(media, Messages.ajI()).Groups[1].Value;
                trackUrl = control.Length > 0 ? control.Split('/').Last() : null;
                var rate = Regex.Match(media, Messages.aji());
                if (rate.Success) clockRate = int.Parse(rate.Groups[1].Value, CultureInfo.InvariantCulture);
                break;

            case "SETUP":
                // With a track name, only the SETUP whose URL (trailing '/' removed) ends with it
                // counts; without one, only the first SETUP response that sets the channel counts.
                if (!(trackUrl is null ? interleavedChannel < 0 : request.Url.TrimEnd('/').EndsWith(trackUrl, StringComparison.Ordinal))) break;
                // Takes the first number of the interleaved pair, so "interleaved=2-3" gives
                // channel 2.
                var channelMatch = Regex.Match(response.GetHeader("Transport") ?? "", @"interleaved=(\d+)");
                if (channelMatch.Success) interleavedChannel = int.Parse(channelMatch.Groups[1].Value, CultureInfo.InvariantCulture);
                break;

            case "PLAY":
                var range = Regex.Match(response.GetHeader("Range") ?? "", Messages.ajk());
                // Uses the time from the response Range when it parses as UTC; otherwise a
                // repeated PLAY keeps the earlier baseline, and the first PLAY assumes the
                // requested start.
                describedStart = range.Success && DateTime.TryParseExact(
                    range.Groups[1].Value, Messages.ajL(), CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                    out var clock)
                    ? new DateTimeOffset(clock, TimeSpan.Zero)
                    : described
                        ? describedStart
                        : start;
                var rtpInfo = Regex.Match(response.GetHeader("RTP-Info") ?? "", Messages.ajM());
                // The RTP anchor is reset on the first PLAY or whenever a new Range time was
                // parsed; null lets the next RTP packet become the anchor.
                if (!described || range.Success)
                    firstRtp = rtpInfo.Success ? uint.Parse(rtpInfo.Groups[1].Value, CultureInfo.InvariantCulture) : null;
                described = true;
                Playing = true;
                break;

            case "PAUSE":
                Playing = false;
                break;
        }
    }

    private void NoteInterleaved(ReadOnlySpan<byte> frame)
    {
        // Needs at least the 12-byte fixed RTP header and version 2 in the top two bits of the
        // first byte.
        if (frame.Length < 12 || frame[0] >> 6 != 2) return;
        // The low four bits count 4-byte CSRC entries, so a count of 2 puts the extension header
        // at byte 20.
        var csrc = 12 + 4 * (frame[0] & 0x0F);
        // With the extension bit set, reads a header extension whose 16-bit profile equals 0xABAC
        // and whose 16-bit word length is at least 3; 16 bytes from there must be present.
        if ((frame[0] & 0x10) != 0 && frame.Length >= csrc + 16
            && BinaryPrimitives.ReadUInt16BigEndian(frame[csrc..]) == 0xABAC
            && BinaryPrimitives.ReadUInt16BigEndian(frame[(csrc + 2)..]) >= 3)
        {
            var sec = BinaryPrimitives.ReadUInt32BigEndian(frame[(csrc + 4)..]);
            var fraction = BinaryPrimitives.ReadUInt32BigEndian(frame[(csrc + 8)..]);
            // Seconds since 1900 plus a 32-bit binary fraction; a fraction of 0x80000000 adds 0.5
            // s. A timestamp found here wins and skips the RTP-based estimate.
            Interlocked.Exchange(ref clockTicks, new DateTimeOffset(1900, 1, 1, 0, 0, 0, TimeSpan.Zero).AddSeconds(sec + fraction / 4294967296.0).UtcTicks);
            return;
        }
        // Without a PLAY baseline no estimate can be made.
        if (describedStart is not { } baseline) return;
        var rtp = BinaryPrimitives.ReadUInt32BigEndian(frame[4..]);
        firstRtp ??= rtp;
        // The subtraction is unsigned 32-bit. With firstRtp 1000, rtp 901000 and a 90000 Hz clock,
        // the result is 10 s after the baseline.
        var sinceStart = (rtp - firstRtp.Value) / (double)clockRate;
        // Deltas beyond two days (172800 s) are ignored and leave the previous clock in place.
        if (sinceStart > 2 * 24 * 3600) return;
        Interlocked.Exchange(ref clockTicks, baseline.AddSeconds(sinceStart).UtcTicks);
    }

    /// <summary>
    /// Pauses the origin session through ForwardAsync, returning once the camera accepts, or
    /// failing on refusal or after 10 s.
    /// </summary>
    public Task SendTeardown(CancellationToken cancellationToken) =>
        ForwardAsync("PAUSE", new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { [Messages.ajm()] = Messages.ajN() }, cancellationToken);

    /// <summary>
    /// Resumes after a pause: no Range is sent, so playback continues from where the camera
    /// stopped.
    /// </summary>
    public Task SendPlay(CancellationToken cancellationToken)
    {
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [Messages.ajm()] = Messages.ajN(),
            [Messages.ajn()] = rateControl ? Messages.ajo() : Messages.ajO(),
        };
        if (scale != 1) headers[Messages.ajP()] = Format(scale);
        return ForwardAsync("PLAY", headers, cancellationToken);
    }

    private async Task ForwardAsync(string method, Dictionary<string, string> headers, CancellationToken ct)
    {
        // Needs a session already set up by the local client, a connected origin, and a running
        // pump.
        if (session is null || origin is null || Closed) throw new InvalidOperationException("Replay session is closed");

        // RunContinuationsAsynchronously keeps the caller's continuation off the origin loop that
        // completes this source.
        var done = new TaskCompletionSource<RtspResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
        // ClientCseq 0 and the Done source mark this as internal, so PumpOriginAsync completes it
        // instead of forwarding it.
        await SendAsync(new RtspRequest(0, method, mediaUrl ?? device.AbsoluteUri, headers, [], done));
        // Times out after 10 s with a TimeoutException; cancelling ct also ends the wait.
        var response = await done.Task.WaitAsync(TimeSpan.FromSeconds(10), ct);
        if (response.Status >= 300) throw new InvalidOperationException($"REPLAY_REFUSED: {response.Status}{Messages.avD()}{method}{Messages.avd()}");
    }

    /// <summary>Sets up Digest or Basic authorization from the challenges of a 401 response.</summary>
    private bool TryAuthenticate(RtspResponse response)
    {
        // Every WWW-Authenticate header is collected, since the list keeps repeated headers.
        var challenges = response.Headers
            .Where(static pair => pair.Key.Equals("WWW-Authenticate", StringComparison.OrdinalIgnoreCase))
            .Select(static pair => pair.Value)
            .ToArray();
        // With no username or no challenge, the 401 is forwarded to the client as it is.
        if (username.Length == 0 || challenges.Length == 0) return false;

        // A challenge matching the Messages.aVK() prefix is preferred over one matching the
        // Messages.aVk() prefix.
        var digest = challenges.FirstOrDefault(static challenge => challenge.StartsWith(Messages.aVK(), StringComparison.OrdinalIgnoreCase));
        if (digest is not null)
        {
            // Reads a parameter's value from the chosen challenge; a missing parameter yields an
            // empty string.
            string Param(string name) => Regex.Match(digest, name + Messages.aVL(), RegexOptions.IgnoreCase).Groups[1].Value;

            var realm = Param(Messages.aJx());
            var nonce = Param(Messages.aJY());
            var opaque = Param(Messages.aJy());
            // The qop branch is used only when the Messages.aJZ() list contains Messages.aJz()
            // among its comma-separated values.
            var useQop = Param(Messages.aJZ()).Split(',').Select(static part => part.Trim()).Contains(Messages.aJz());
            // Shared by every later call of the closure, so the counter increases for each request
            // signed with this nonce.
            var nonceCount = 0;
            authenticate = (method, uri) =>
            {
                // ha1 covers username, realm and password, and ha2 covers method and URI, each
                // joined with Messages.fK().
                var ha1 = Md5Hex($"{username}{Messages.fK()}{realm}{Messages.fK()}{password}");
                var ha2 = Md5Hex(method + Messages.fK() + uri);
                var opaqueParam = opaque.Length > 0 ? Messages.aVl() + opaque + Messages.HB() : "";
                if (!useQop)
                {
                    var plain = Md5Hex($"{ha1}{Messages.fK()}{nonce}{Messages.fK()}{ha2}");
                    return $"{Messages.aVM()}{username}{Messages.aVm()}{realm}{Messages.aVN()}{nonce}{Messages.aVn()}{uri}{Messages.aVO()}{plain}{Messages.HB()}{opaqueParam}";
                }

                // Interlocked keeps the count unique even if two requests are signed at once.
                var count = Interlocked.Increment(ref nonceCount).ToString(Messages.aVo(), CultureInfo.InvariantCulture);
                // A fresh client nonce per request: 8 random bytes as 16 lowercase hex digits.
                var clientNonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
                var qop = Md5Hex($"{ha1}{Messages.fK()}{nonce}{Messages.fK()}{count}{Messages.fK()}{clientNonce}{Messages.aVQ()}{ha2}");
                return $"{Messages.aVM()}{username}{Messages.aVm()}{realm}{Messages.aVN()}{nonce}{Messages.aVn()}{uri}{Messages.aVP()}{count}{Messages.aVp()}{clientNonce}{Messages.aVO()}{qop}{Messages.HB()}{opaqueParam}";
            };
            return true;
        }

        // Without a usable digest challenge, Basic is used only if a challenge matches the
        // Messages.aVk() prefix.
        if (!challenges.Any(static challenge => challenge.StartsWith(Messages.aVk(), StringComparison.OrdinalIgnoreCase))) return false;

        // Encoded once; every request then carries the same value, whatever its method or URL.
        var basic = Messages.ajA() + Convert.ToBase64String(Encoding.UTF8.GetBytes(username + Messages.fK() + password));
        authenticate = (_, _) => basic;
        return true;
    }

    /// <summary>
    /// Lowercase hex of the MD5 of the UTF-8 text, always 32 characters.
    /// </summary>
    private static string Md5Hex(string text) =>
        Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    /// <summary>Maps a URL the local client used onto the camera's media URL.</summary>
    private string RewriteUrl(string url)
    {
        // For example, with LocalUri ".../session-x", a client URL ".../session-x/track1" gives
        // the suffix "track1", which is joined to mediaUrl with Messages.bo().
        var local = LocalUri.AbsoluteUri;
        if (url.StartsWith(local, StringComparison.Ordinal))
        {
            var suffix = url.Substring(local.Length).TrimStart('/');
            // Before DESCRIBE, or for the bare session URL, the whole media or device URL is used.
            if (mediaUrl is null || suffix.Length == 0) return mediaUrl ?? device.AbsoluteUri;
            return mediaUrl.TrimEnd('/') + Messages.bo() + suffix;
        }

        // Absolute URLs already on the camera's host pass unchanged; anything else throws and ends
        // the session.
        if (Uri.TryCreate(url, UriKind.Absolute, out var absolute) && absolute.Host.Equals(device.Host, StringComparison.OrdinalIgnoreCase)) return url;
        throw new InvalidDataException(Messages.ajp());
    }

    /// <summary>Rewrites a camera response for the local client: its CSeq, and camera URLs to local ones.</summary>
    private RtspResponse Rewrite(RtspResponse response, int clientCseq)
    {
        var localPrefix = LocalUri.AbsoluteUri + Messages.bo();
        // Longest first, so a longer base is replaced before a shorter base that is its prefix can
        // break it.
        var baseUrls = new[] { mediaUrl, device.AbsoluteUri }
            .Where(static url => !string.IsNullOrEmpty(url))
            .Select(static url => url!.TrimEnd('/'))
            .Distinct()
            .OrderByDescending(static url => url.Length)
            .ToArray();

        var headers = new List<KeyValuePair<string, string>>();
        foreach (var (key, value) in response.Headers)
        {
            // Content-Length is recomputed by Serialize; challenges are dropped because
            // authentication happens on the origin side.
            if (key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase) || key.Equals("WWW-Authenticate", StringComparison.OrdinalIgnoreCase)) continue;
            headers.Add(new(key, key.Equals("CSeq", StringComparison.OrdinalIgnoreCase)
                ? clientCseq.ToString(CultureInfo.InvariantCulture)
                : UrlHeaders.Contains(key) ? RewriteText(value) : value));
        }

        // Only a body whose Messages.ajr() header contains Messages.ajS() is rewritten; other
        // bodies pass as they are.
        var isSdp = (response.GetHeader(Messages.ajr()) ?? "").Contains(Messages.ajS(), StringComparison.OrdinalIgnoreCase);
        return new RtspResponse(response.StartLine, headers, isSdp ? Encoding.UTF8.GetBytes(RewriteText(Encoding.UTF8.GetString(response.Body))) : response.Body);

        string RewriteText(string text)
        {
            foreach (var url in baseUrls)
                text = text.Replace(url + Messages.bo(), localPrefix, StringComparison.Ordinal).Replace(url, LocalUri.AbsoluteUri, StringComparison.Ordinal);
            return text;
        }
    }

    private static byte[] Serialize(RtspResponse response)
    {
        var buffer = new StringBuilder(response.StartLine).Append("\r\n");
        foreach (var (key, value) in response.Headers) buffer.Append(key).Append(": ").Append(value).Append("\r\n");
        // The length is taken from the bytes after rewriting, since a rewritten body can change
        // size.
        if (response.Body.Length != 0) buffer.Append("Content-Length: ").Append(response.Body.Length).Append("\r\n");
        var bytes = Encoding.UTF8.GetBytes(buffer.Append("\r\n").ToString());
        return response.Body.Length == 0 ? bytes : bytes.Concat(response.Body).ToArray();
    }

    private async Task WriteAsync(SemaphoreSlim gate, Stream stream, byte[] payload)
    {
        // One writer per stream at a time, so an RTSP message and an interleaved frame never
        // interleave their bytes.
        await gate.WaitAsync(cancellation.Token);
        try
        {
            await stream.WriteAsync(payload, cancellation.Token);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Compact UTC form; the F specifiers drop trailing zero digits from the fraction.
    /// </summary>
    public static string FormatTimestamp(DateTimeOffset at) => at.UtcDateTime.ToString("yyyyMMddTHHmmss.FFFFFFF", CultureInfo.InvariantCulture);

    private static string Format(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    public async ValueTask DisposeAsync()
    {
        // A second call returns at once, since the first call cancels.
        if (cancellation.IsCancellationRequested) return;

        if (session is not null && origin is not null && !Closed)
        {
            try
            {
                // The 2 s limit covers only writing the TEARDOWN; its response is not awaited.
                await SendAsync(new RtspRequest(0, "TEARDOWN", mediaUrl ?? device.AbsoluteUri,
                    new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { [Messages.ajm()] = Messages.ajN() }, [])).WaitAsync(TimeSpan.FromSeconds(2));
            }
            catch (Exception ex) when (ex is TimeoutException or OperationCanceledException or IOException or ObjectDisposedException)
            {
            }
        }

        // Cancelling before closing keeps the pump from reporting the resulting errors as a
        // Failure.
        cancellation.Cancel();
        try
        {
            listener.Stop();
        }
        catch (SocketException)
        {
        }

        client?.Close();
        originClient?.Close();
        // Closing the sockets and the stream unblocks both read loops so the pump can finish.
        origin?.Dispose();
        if (pump is not null)
        {
            try
            {
                // Waits at most 2 s for the pump; a timeout is ignored.
                await pump.WaitAsync(TimeSpan.FromSeconds(2));
            }
            catch (Exception ex) when (ex is TimeoutException or OperationCanceledException)
            {
            }
        }
    }

    /// <summary>
    /// Headers dropped from client requests because the proxy writes its own.
    /// </summary>
    private static readonly HashSet<string> HopHeaders = new(["CSeq", Messages.ajU(), "Content-Length"], StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Headers whose camera URLs are rewritten to local ones before a response reaches the client.
    /// </summary>
    private static readonly HashSet<string> UrlHeaders = new(["Content-Base", "Location", "RTP-Info"], StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// ClientCseq is restored in the client's response; Done marks internal requests; Retries
    /// limits authentication resends to one.
    /// </summary>
    private sealed record RtspRequest(
        int ClientCseq,
        string Method,
        string Url,
        Dictionary<string, string> Headers,
        byte[] Body,
        TaskCompletionSource<RtspResponse>? Done = null,
        int Retries = 0);

    /// <summary>
    /// Also holds parsed client requests. Headers stay an ordered list so repeated names survive.
    /// </summary>
    private sealed record RtspResponse(string StartLine, List<KeyValuePair<string, string>> Headers, byte[] Body)
    {
        /// <summary>
        /// Case-insensitive first match; when the header is missing, the default pair gives null.
        /// </summary>
        public string? GetHeader(string name) =>
            Headers.FirstOrDefault(pair => pair.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;

        /// <summary>
        /// The second token of the start line, so "RTSP/1.0 401 Unauthorized" gives 401, and a
        /// request line gives 0.
        /// </summary>
        public int Status => int.TryParse(StartLine.Split(' ', 3).ElementAtOrDefault(1), out var status) ? status : 0;
    }

    /// <summary>Reads RTSP messages and '$'-interleaved frames from one connection.</summary>
    private sealed class FrameReader(Stream stream)
    {
        /// <summary>
        /// Bytes from start to end are buffered but not yet parsed; 128 KiB holds the largest
        /// interleaved frame or bounded message.
        /// </summary>
        private readonly byte[] buffer = new byte[131072];
        private int start;
        private int end;

        public async Task<(RtspResponse? Message, byte[]? Frame)?> ReadFrameAsync(CancellationToken ct)
        {
            while (true)
            {
                // Already buffered data is parsed before reading more, since one read can hold
                // several frames.
                if (TryTakeFrame(out var frame)) return frame;

                // An empty window is reset to the front; a window that reaches the end is shifted
                // down to free room.
                if (start == end)
                {
                    start = end = 0;
                }
                else if (end == buffer.Length)
                {
                    Buffer.BlockCopy(buffer, start, buffer, 0, end - start);
                    end -= start;
                    start = 0;
                }

                var read = await stream.ReadAsync(buffer.AsMemory(end), ct);
                // End of stream returns null, and any partly received frame is discarded.
                if (read == 0) return null;
                end += read;
            }
        }

        private bool TryTakeFrame(out (RtspResponse? Message, byte[]? Frame) frame)
        {
            frame = default;
            var span = buffer.AsSpan(start, end - start);

            // Interleaved frame: '$', a channel byte, and a big-endian 16-bit length, so "24 00 05
            // DC" is followed by 1500 bytes.
            if (span.Length >= 4 && span[0] == (byte)'$')
            {
                var size = BinaryPrimitives.ReadUInt16BigEndian(span[2..]);
                if (span.Length < 4 + size) return false;
                // The copy keeps the 4-byte prefix so the frame can be forwarded verbatim.
                frame = (null, span[..(4 + size)].ToArray());
                start += 4 + size;
                return true;
            }

            // A '$' with fewer than 4 bytes buffered waits for its length bytes.
            if (span.Length == 0 || span[0] == (byte)'$') return false;

            var headerEnd = span.IndexOf("\r\n\r\n"u8);
            if (headerEnd < 0)
            {
                // 16 KiB without a blank line ends the connection instead of buffering more.
                if (span.Length >= 16 * 1024) throw new InvalidDataException("Origin response header exceeds bounds");
                return false;
            }

            var lines = Encoding.UTF8.GetString(span[..headerEnd]).Split("\r\n");
            // Each header line is split at its first ':', so values may contain colons; lines
            // without one are dropped.
            var headers = lines.Skip(1).Select(static line => line.Split(':', 2)).Where(static pair => pair.Length == 2)
                .Select(static pair => new KeyValuePair<string, string>(pair[0].Trim(), pair[1].Trim())).ToList();
            // A missing or unreadable Content-Length means no body.
            var length = int.TryParse(headers.FirstOrDefault(static pair => pair.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)).Value, out var parsed) ? parsed : 0;
            if (length is < 0 or > 65_536) throw new InvalidDataException("Origin response body exceeds bounds");
            if (span.Length < headerEnd + 4 + length) return false;
            var body = span.Slice(headerEnd + 4, length);
            frame = (new RtspResponse(lines[0], headers, body.ToArray()), null);
            // The window advances past headers, the blank line and the body.
            start += headerEnd + 4 + length;
            return true;
        }
    }
}
