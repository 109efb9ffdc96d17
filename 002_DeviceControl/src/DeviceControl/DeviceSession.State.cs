using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Messages = Resources.Messages;

namespace DeviceControl;

/// <summary>
/// DeviceSession state the other pieces read: the properties of IPlaybackSource, the session and
/// talk/playback fields, the two constructors every session goes through, the native data
/// callbacks and the stored per-device route values.
/// </summary>
public sealed partial class DeviceSession : IPlaybackSource, IDisposable
{
    private long deviceHandle2 = -1;
    private string deviceId = string.Empty;
    private string hardwareId = string.Empty;
    private string adapterGuid = string.Empty;
    private int httpPort;
    private double playbackSpeed = 1d;
    private readonly object decoderLock = new();
    private readonly object cacheLock = new();
    private readonly object syncRoot = new();
    private readonly object statusLock = new();
    private int lastErrorCode = -1;
    private long lastTimestamp = -1;
    private int lastChannelIndex = -1;
    private int minChannelIndex = -1;
    private int maxChannelIndex = -1;
    private bool isRunning = true;
    private (double, double, double) levels = (1d, 0d, 0d);
    private readonly HashSet<int> activeChannels = new();
    private readonly HashSet<string> allowedNames = new(StringComparer.Ordinal);
    private string[] decoderNames = [Messages.DefaultValue()];
    private TimeSpan readTimeout = DefaultTimeout;
    private readonly Dictionary<int, (DateTime At, string Value)> channelTimestamps = new();
    private readonly Dictionary<(string, int), string> channelNameCache = new();
    private readonly Dictionary<(string, int), (DateTime At, string Value)> valueCache = new();
    private readonly Dictionary<int, (int, int)> cardStatusById = new();
    private int lastDataType = -1;

    public int Channels { get => channelCount; private set => channelCount = value; }

    public int StartChannel { get; private set; } = 1;

    public int TypeCode { get => deviceTypeCode; private set => deviceTypeCode = value; }

    public DeviceInfo Device { get; private set; }

    public string Container => Messages.DeviceContainerName();

    public long NativeCallbacks => Interlocked.Read(ref callCount);

    public long LiveDecodedFrames => filter != null ? filter.GetFrameCounts().Item2 : hardwareDecoder?.PlayedFrames ?? 0L;

    public int LastDataType => Volatile.Read(ref lastDataType);

    /// <summary>The new API marks no playback with 0, the legacy one with -1.</summary>
    public bool PlaybackActive => useNewApi ? nativeSessionId != 0 : nativeSessionId >= 0;

    private DeviceSession(bool dahua, Action<nint, int> receive)
    {
        useNewApi = dahua;
        onCompleted = receive;
        nativeSessionId = dahua ? 0 : -1;
        exportHandle = dahua ? 0 : -1;
        channelNameLoader = OnLiveData;
        keepAlive2 = OnLegacyLiveData;
        dataSink = OnPlaybackData;
        dataSource = OnPlaybackPosition;
    }

    /// <summary>A second session on the same login and libraries (talk, a second stream); it never logs out.</summary>
    private DeviceSession(DeviceSession root, Action<nint, int> receive) : this(root.useNewApi, receive)
    {
        owner = root;
        sessionHandle = root.sessionHandle;
        deviceHandle = root.deviceHandle;
        channelHandle = root.channelHandle;
        decoderDirectory = root.decoderDirectory;
        workDirectory = root.workDirectory;
        isInitialized = root.isInitialized;
        deviceHandle2 = root.deviceHandle2;
        deviceId = root.deviceId;
        hardwareId = root.hardwareId;
        adapterGuid = root.adapterGuid;
        httpPort = root.httpPort;
        failureCount = root.failureCount;
        Channels = root.Channels;
        StartChannel = root.StartChannel;
        TypeCode = root.TypeCode;
        Device = root.Device;
        analogChannelCount = root.analogChannelCount;
        digitalChannelBase = root.digitalChannelBase;
        channelCursor = root.channelCursor;
        apiLevel = root.apiLevel;
    }

    public IPlaybackSource WithDataCallback(Action<nint, int> callback) => new DeviceSession(owner ?? this, callback);

    private void OnLiveData(long session, int type, nint data, int length, int status, nint user)
    {
        Interlocked.Increment(ref callCount);
        Volatile.Write(ref lastDataType, type);
        if (type == 0)
        {
            filter?.A(data, length);
            onCompleted?.Invoke(data, length);
        }
    }

    private void OnLegacyLiveData(int handle, uint type, nint data, uint length, nint user)
    {
        Interlocked.Increment(ref callCount);
        Volatile.Write(ref lastDataType, (int)type);
        hardwareDecoder?.A(type, data, length);
        onCompleted?.Invoke(data, (int)length);
    }

    private int OnPlaybackData(long session, int type, nint data, int length, nint user)
    {
        Interlocked.Increment(ref callCount);
        Volatile.Write(ref lastDataType, type);
        return filter != null && filter.A(data, length) ? 1 : 0;
    }

    private void OnPlaybackPosition(long session, uint total, uint done, nint user) => Interlocked.Increment(ref callCount);

    private void EnsureInitialized()
    {
        if (deviceHandle2 < 0) throw new InvalidOperationException(Messages.Dh());
    }

    /// <summary>Legacy SDK channel number: analog channels count from StartChannel, IP channels from the digital base.</summary>
    private int ToNativeChannel(int channel)
        => IsDigitalChannel(channel) && digitalChannelBase > 0 ? digitalChannelBase + channel - analogChannelCount - 1 : StartChannel + channel - 1;

    private bool IsDigitalChannel(int channel) => channel > analogChannelCount;

    private bool IsAllowedName(string name) => !allowedNames.Contains(name);

    private static string ReadAnsiString(int offset, int length, ref NativePointerWrapper block)
    {
        byte[] bytes = new byte[length];
        Marshal.Copy(block.Pointer + offset, bytes, 0, length);
        int end = Array.IndexOf(bytes, (byte)0);
        return Encoding.UTF8.GetString(bytes, 0, end >= 0 ? end : length).Trim();
    }

    private void ClearCaches()
    {
        lock (cacheLock)
        {
            channelTimestamps.Clear();
            channelNameCache.Clear();
            valueCache.Clear();
            cardStatusById.Clear();
        }
        detectionCache = null;
        cameraDetails = null;
        cardList = null;
    }

    private void ResetRefresh()
    {
        heartbeatTimer?.Dispose();
        heartbeatTimer = null;
        pendingLoad = null;
        cacheLifetime = null;
    }

    /// <summary>Starts the idle check that drops cached device answers after 5 s without use.</summary>
    private void RefreshFeatures()
    {
        lastActivityUtc = DateTime.UtcNow;
        heartbeatTimer ??= new Timer(RefreshIfStale, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
    }

    /// <summary>
    /// A text request to the device's web port (the recorder's own configuration pages), signed in
    /// with the session's account. With raw, an error status still returns the body.
    /// </summary>
    private string SendCommandText(string method, string path, string body, int timeout, bool raw)
    {
        EnsureInitialized();
        using var handler = new SocketsHttpHandler { Credentials = new NetworkCredential(hardwareId, adapterGuid), PreAuthenticate = false };
        using var client = new HttpClient(handler) { Timeout = TimeSpan.FromMilliseconds(timeout) };
        using var request = new HttpRequestMessage(new HttpMethod(method), new Uri(new UriBuilder(Uri.UriSchemeHttp, deviceId, httpPort > 0 ? httpPort : 80).Uri, path));
        if (body != null) request.Content = new StringContent(body, Encoding.UTF8);
        try
        {
            using HttpResponseMessage response = client.Send(request);
            string text = new StreamReader(response.Content.ReadAsStream(), Encoding.UTF8).ReadToEnd();
            if (!raw && !response.IsSuccessStatusCode) throw new InvalidOperationException(Messages.Dh() + (int)response.StatusCode);
            lastActivityUtc = DateTime.UtcNow;
            return text;
        }
        catch (HttpRequestException ex)
        {
            throw new InvalidOperationException(ex.Message, ex);
        }
        catch (TaskCanceledException ex)
        {
            throw new InvalidOperationException(ex.Message, ex);
        }
    }

    private string RoutesFile => Path.GetFullPath(Path.Combine(workDirectory, "..", "..", VendorKey + ".json"));

    private string RouteKey(string key) => $"{deviceId}:{failureCount}/{key}";

    /// <summary>Per-device choices remembered across sessions (decoder route, API support), in one JSON file under the data root.</summary>
    private string GetRouteValue(string key)
    {
        lock (RouteFileLock)
        {
            return LoadRoutes().TryGetValue(RouteKey(key), out string value) ? value : null;
        }
    }

    private void SetRouteValue(string key, string value)
    {
        lock (RouteFileLock)
        {
            var routes = LoadRoutes();
            routes[RouteKey(key)] = value;
            SaveRoutes(routes);
        }
    }

    private void RemoveRouteValue(string key)
    {
        lock (RouteFileLock)
        {
            var routes = LoadRoutes();
            if (routes.Remove(RouteKey(key))) SaveRoutes(routes);
        }
    }

    private static readonly object RouteFileLock = new();

    private Dictionary<string, string> LoadRoutes()
    {
        try
        {
            return File.Exists(RoutesFile) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(RoutesFile)) ?? new() : new();
        }
        catch (JsonException)
        {
            return new();
        }
    }

    private void SaveRoutes(Dictionary<string, string> routes)
    {
        string temp = RoutesFile + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(routes));
        File.Move(temp, RoutesFile, true);
    }
}
