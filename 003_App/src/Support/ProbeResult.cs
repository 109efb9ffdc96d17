using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CaltaRio.Core;
using Localization;
using PlaybackStatus = D.PlaybackStatus;

namespace Support;

/// <summary>
/// The program's client of one camera's SDK worker: each member sends its request through the
/// session WorkerSession.AcquireAsync hands out and returns what the worker answered. Files the
/// worker writes (snapshots, clips, stills) are exchanged by name under the data root. An ONVIF
/// camera's requests are answered by its OnvifSession instead.
/// </summary>
internal sealed class ProbeResult : IDisposable
{
    private static int lastView;
    private readonly CameraConfig camera;
    /// <summary>The view every request of this client carries: the worker keeps the stream this client opens apart under it.</summary>
    private readonly int view = Interlocked.Increment(ref lastView);
    private WorkerSession? client;
    private OnvifSession? onvif;
    private PlaybackStatus? status;
    private bool pending;

    public ProbeResult(CameraConfig camera)
    {
        this.camera = camera;
    }

    public int WorkerId => client?.WorkerId ?? 0;

    /// <summary>The ONVIF side of an ONVIF camera; null for the SDK transports.</summary>
    private OnvifSession? Onvif => camera.Transport == CameraTransport.Onvif ? onvif ??= new OnvifSession(camera) : null;

    /// <summary>Completes with the error once the worker this client uses has closed; never while it has none.</summary>
    public Task<Exception> Closed => client?.Closed.Task ?? new TaskCompletionSource<Exception>().Task;

    /// <summary>The container the session records in, as its worker reported it.</summary>
    public string? Container => status?.Container;

    public async Task<PlaybackStatus> ConnectAsync(CancellationToken token) => await ConnectAsync(false, token);

    /// <summary>Takes this client's use of the camera's worker; a forced connect logs the camera in again.</summary>
    public async Task<PlaybackStatus> ConnectAsync(bool force, CancellationToken token)
    {
        if (Onvif is { } onvifDevice) return status = await onvifDevice.ConnectAsync(force, token);
        if (client != null && !force) return status!;
        WorkerSession? previous = client;
        client = null;
        if (previous != null) await previous.ProbeAsync(1);
        var (session, _, ready) = await WorkerSession.AcquireAsync(camera, null, token, force);
        client = session;
        status = ready;
        return ready;
    }

    /// <summary>Gives this client's use of the worker back; the worker stops once nobody uses it.</summary>
    public async Task DisconnectAsync()
    {
        onvif?.Dispose();
        onvif = null;
        WorkerSession? current = client;
        client = null;
        if (current != null) await current.ProbeAsync(1);
    }

    public Task Disconnect() => DisconnectAsync();

    public Task LogoutAsync() => DisconnectAsync();

    /// <summary>Stops what this client shows (live or playback) and disconnects.</summary>
    public async Task StopAsync()
    {
        try
        {
            if (client != null) await RequestAsync("stop", CancellationToken.None);
        }
        finally
        {
            await DisconnectAsync();
        }
    }

    public void Dispose() => _ = DisconnectAsync();

    /// <summary>Any worker request, with the arguments of Devices.CameraOperation.</summary>
    public async Task<PlaybackStatus> RequestAsync(string operation, CancellationToken token, CameraConfig? target = null, int channel = 1,
        bool substream = true, string? recordingName = null, DateTimeOffset? start = null, DateTimeOffset? end = null,
        long windowHandle = 0L, int width = 0, int height = 0, double position = 0d, float pan = 0f, float tilt = 0f,
        float zoom = 0f, string? text = null, int preset = 0, IProgress<int>? progress = null, TimeSpan? timeout = null)
    {
        if (Onvif is { } onvifDevice) return status = await onvifDevice.AnswerAsync(operation, channel, start, end, text, token);
        if (client == null) await ConnectAsync(false, token);
        status = await client!.SendRequestAsync(operation, token, target, channel, substream, recordingName, start, end,
            windowHandle, width, height, position, pan, tilt, zoom, text, preset, progress, timeout, view);
        return status;
    }

    public Task<PlaybackStatus> ExecuteAsync(string operation, CancellationToken token, CameraConfig? target = null, int channel = 1,
        bool substream = true, string? recordingName = null, DateTimeOffset? start = null, DateTimeOffset? end = null,
        long windowHandle = 0L, int width = 0, int height = 0, double position = 0d, float pan = 0f, float tilt = 0f,
        float zoom = 0f, string? text = null, int preset = 0, IProgress<int>? progress = null, TimeSpan? timeout = null)
        => RequestAsync(operation, token, target, channel, substream, recordingName, start, end, windowHandle, width, height, position,
            pan, tilt, zoom, text, preset, progress, timeout);

    public Task<PlaybackStatus> QueryAsync(string operation, CancellationToken token) => RequestAsync(operation, token);

    /// <summary>Shows the live picture of a channel in a window of the program (the worker draws into a child of it).</summary>
    public Task<PlaybackStatus> StartLiveAsync(int channel, bool substream, long window, int width, int height, CancellationToken token)
        => RequestAsync("live", token, channel: channel, substream: substream, windowHandle: window, width: width, height: height);

    /// <summary>Plays a recorded range of a channel in a window of the program.</summary>
    public Task<PlaybackStatus> StartPlaybackAsync(int channel, DateTimeOffset from, DateTimeOffset to, long window, int width, int height, CancellationToken token)
        => RequestAsync("playback", token, channel: channel, start: from, end: to, windowHandle: window, width: width, height: height);

    /// <summary>Shows or hides the device's smart overlay (rules, boxes) in the picture.</summary>
    public Task SetOverlayAsync(bool visible, CancellationToken token) => RequestAsync("overlay", token, preset: visible ? 1 : 0);

    // Playback.
    public Task<PlaybackStatus> SeekAsync(double fraction, CancellationToken token) => RequestAsync("seek", token, position: fraction);

    public Task<PlaybackStatus> SeekAsync(DateTimeOffset time, CancellationToken token) => RequestAsync("seek", token, start: time);

    public Task SetPausedAsync(bool paused, CancellationToken token) => RequestAsync("pause", token, preset: paused ? 1 : 0);

    public Task SpeedUpAsync(CancellationToken token) => RequestAsync("faster", token);

    public Task SlowDownAsync(CancellationToken token) => RequestAsync("slower", token);

    public Task PlayNormalSpeedAsync(CancellationToken token) => RequestAsync("normal", token);

    public Task ResizeLiveAsync(int width, int height, CancellationToken token) => RequestAsync("resize", token, width: width, height: height);

    public Task ResizePlaybackAsync(int width, int height, CancellationToken token) => RequestAsync("resize", token, width: width, height: height);

    /// <summary>Turns the device's sound on or off.</summary>
    public Task SetSoundAsync(bool enabled, CancellationToken token) => RequestAsync("sound", token, preset: enabled ? 1 : 0);

    /// <summary>Zooms the device picture (scale, then the pan offsets); false when the device did not apply it.</summary>
    public async Task<bool> ZoomAsync(double scale, double panX, double panY, CancellationToken token)
        => (await RequestAsync("zoom", token, position: scale, pan: (float)panX, tilt: (float)panY)).Answered;

    /// <summary>Starts or ends talking to the device on the live channel; true while the device talks.</summary>
    public async Task<bool> StartTalkAsync(bool enable, CancellationToken token)
        => (await RequestAsync("talk", token, channel: camera.SdkChannel, preset: enable ? 1 : 0)).Answered;

    // Pictures and clips, written by the worker under the data root.
    /// <summary>A still of the live picture; without a live stream, of the camera's channel and stream.</summary>
    public Task<byte[]> GetStillAsync(CancellationToken token) => ReadFileAsync("frame", token, Math.Max(1, camera.SdkChannel), camera.SdkSubstream);

    /// <summary>A still of the live picture, written as <paramref name="fileName"/> under the data root.</summary>
    public Task SaveStillAsync(string fileName, CancellationToken token) => RequestAsync("still", token, recordingName: fileName);

    /// <summary>A still of the playback, written as <paramref name="fileName"/> under the data root.</summary>
    public Task SaveSnapshotAsync(string fileName, CancellationToken token) => RequestAsync("clip", token, recordingName: fileName);

    /// <summary>A still of the recording of a channel at a time.</summary>
    public Task<byte[]> GetSnapshotAsync(int channel, DateTimeOffset time, bool substream, CancellationToken token)
        => ReadFileAsync("picture", token, channel, substream, time);

    /// <summary>The clip of the running playback, written under the key (the worker adds the container's extension).</summary>
    public Task DownloadAsync(string key, CancellationToken token) => RequestAsync("download-playback", token, recordingName: key);

    private async Task<byte[]> ReadFileAsync(string operation, CancellationToken token, int channel = 1, bool substream = true,
        DateTimeOffset? time = null)
    {
        string name = Guid.NewGuid().ToString("N") + ".jpg";
        await RequestAsync(operation, token, channel: channel, substream: substream, recordingName: name, start: time);
        string path = global::D.ChannelParser.CombinePath(CaltaRio.App.App.DataRoot, name);
        try
        {
            // The SDK sessions hand their frames over as bitmaps; callers take JPEG.
            return BitmapConverter.ConvertBmpToJpeg(await File.ReadAllBytesAsync(path, token));
        }
        finally
        {
            File.Delete(path);
        }
    }

    // The device's channels and settings.
    public async Task<IReadOnlyList<global::D.ChannelInfo>> GetChannelsAsync(CancellationToken token)
        => ToChannels((await RequestAsync("channels", token)).ChannelInfo);

    /// <summary>The device and one profile per channel and stream (main, sub) as the program's channel tokens name them (an ONVIF camera: its own profiles).</summary>
    public async Task<CameraSession> GetDetailsAsync(CancellationToken token)
    {
        if (Onvif is { } onvifDevice) return await onvifDevice.GetDetailsAsync(token);
        PlaybackStatus details = await RequestAsync("details", token, channel: Math.Max(1, camera.SdkChannel));
        var device = details.Device ?? new CamDiscovery.DeviceInfo(string.Empty, string.Empty, null, string.Empty);
        var profiles = new List<MediaProfile>();
        foreach (var channel in ToChannels(details.ChannelInfo))
        {
            bool ptz = channel.Number == Math.Max(1, camera.SdkChannel) && details.PtzSupport == PtzSupport.Yes;
            foreach (string stream in new[] { StringTable.MainStreamLabel(), StringTable.SubStreamLabel() })
                profiles.Add(new MediaProfile(
                    $"{StringTable.ChannelTokenPrefix()}{channel.Number}{StringTable.ChannelQualitySeparator()}{stream}",
                    channel.Name, details.Container, 0, 0, ptz, string.Empty, channel.Number));
        }
        return new CameraSession(
            new DeviceInformation(device.Manufacturer, device.Model, device.Firmware ?? string.Empty, device.Serial, device.Kind),
            new CameraCapabilities(null, null, null, null, null), profiles);
    }

    public Task RenameChannelAsync(int channel, string name, CancellationToken token) => RequestAsync("rename", token, channel: channel, text: name);

    /// <summary>Sets the device clock.</summary>
    public Task SetTimeAsync(DateTimeOffset time, CancellationToken token) => RequestAsync("time", token, start: time);

    /// <summary>A new password for the device on a recorder slot.</summary>
    public Task ChangePasswordAsync(global::D.PasswordRequest change, CancellationToken token)
        => RequestAsync("password", token, channel: change.Slot, text: change.Password);

    /// <summary>Puts a device on a recorder slot; the recorder's answer.</summary>
    public async Task<string?> AddDeviceAsync(ConnectionSettings device, CancellationToken token)
        => (await RequestAsync("add", token, text: JsonSerializer.Serialize(ToSlot(device)))).Configuration;

    /// <summary>What the recorder finds at a device's address with its sign-in.</summary>
    public async Task<string?> IdentifyAsync(ConnectionSettings device, CancellationToken token)
        => (await RequestAsync("identify", token, text: JsonSerializer.Serialize(ToSlot(device)))).Configuration;

    private static global::D.ScheduleMode ToSlot(ConnectionSettings e)
        => new(e.Slot, e.Name, e.Protocol, e.Address, e.Port, e.User, e.Password, e.MainStream, e.SubStream, e.ProtocolId, e.ProtocolName, e.RtspPort, e.RemoteChannel);

    /// <summary>The devices on the recorder's slots; refresh drops what the recorder keeps of their states first.</summary>
    public async Task<IReadOnlyList<CameraDevice>> GetLineupAsync(bool refresh, CancellationToken token)
        => (JsonSerializer.Deserialize<global::D.RecordEntry[]>((await RequestAsync("lineup", token, preset: refresh ? 1 : 0)).Configuration ?? "[]") ?? [])
            .Select(e => new CameraDevice(e.Slot, e.Name, e.Protocol, e.Address, e.Port, e.User, null, string.Empty, e.RemoteChannel, string.Empty, string.Empty, 0))
            .ToArray();

    /// <summary>The next page of the devices the recorder finds on its network.</summary>
    public async Task<IEnumerable<global::D.SlotListItem>> FetchNextPageAsync(CancellationToken token)
        => JsonSerializer.Deserialize<global::D.SlotListItem[]>((await RequestAsync("search", token)).Configuration ?? "[]") ?? [];

    /// <summary>The recorder's own (custom) protocols.</summary>
    public async Task<IReadOnlyList<DeviceText.CustomProtocol>> GetProfilesAsync(CancellationToken token)
        => JsonSerializer.Deserialize<DeviceText.CustomProtocol[]>((await RequestAsync("profiles", token)).Configuration ?? "[]") ?? [];

    /// <summary>Turns the device of a recorder slot on again (restarts its channel).</summary>
    public Task RestartAsync(int slot, CancellationToken token) => RequestAsync("restart-slot", token, channel: slot);

    /// <summary>The recorder's channels, each Configured when the channel is enabled.</summary>
    public async Task<IReadOnlyList<global::D.ChannelInfo>> GetEnabledChannelsAsync(CancellationToken token)
        => JsonSerializer.Deserialize<global::D.ChannelInfo[]>((await RequestAsync("enabled-channels", token)).Configuration ?? "[]") ?? [];

    /// <summary>Enables the channels given (number and name) and leaves the others; the recorder applies it when it restarts.</summary>
    public Task ApplyEnabledChannelsAsync(IReadOnlyDictionary<int, string> channels, CancellationToken token)
        => RequestAsync("enable-channels", token, text: JsonSerializer.Serialize(channels));

    /// <summary>Restarts the device itself.</summary>
    public Task RebootAsync(CancellationToken token) => RequestAsync("reboot", token);

    /// <summary>Moves devices between slots (each From to its To); the recorder's error text, or null.</summary>
    public async Task<string?> MoveDevicesAsync(IReadOnlyList<global::D.RecordRange> moves, CancellationToken token)
        => (await RequestAsync("move", token, text: JsonSerializer.Serialize(moves))).Configuration;

    /// <summary>Formats the device's disk with the id its storage document gives; the device reports its progress.</summary>
    public Task FormatDiskAsync(string disk, IProgress<int> progress, CancellationToken token) => RequestAsync("format", token, text: disk, progress: progress);

    /// <summary>A still of a channel's live picture.</summary>
    public Task<byte[]> GetFrameAsync(int channel, bool substream, CancellationToken token) => ReadFileAsync("snapshot", token, channel, substream);

    /// <summary>A settings resource of a channel as the device gives it; refresh asks for a fresh read.</summary>
    public async Task<App.Devices.ResourceDocument> ReadResourceAsync(string resource, int channel, bool refresh, CancellationToken token)
        => new(resource, (await RequestAsync("config-get", token, channel: channel, text: resource, preset: refresh ? 1 : 0)).Configuration ?? string.Empty);

    /// <summary>Writes a settings resource of a channel.</summary>
    public async Task WriteResourceAsync(App.Devices.ResourceDocument document, int channel, CancellationToken token)
        => pending |= (await RequestAsync("config-set", token, channel: channel, text: JsonSerializer.Serialize(document))).Answered;

    /// <summary>Whether the device asked for a restart to apply what this client wrote.</summary>
    public bool RestartPending() => pending;

    // The device's accounts.
    public async Task<IReadOnlyList<global::Devices.DeviceUser>> GetUsersAsync(CancellationToken token)
        => (JsonSerializer.Deserialize<C.UserEntry[]>((await RequestAsync("users", token)).Configuration ?? "[]") ?? [])
            .Select(u => new global::Devices.DeviceUser(u.Id, u.Name, u.Group)).ToArray();

    /// <summary>Adds the account (no id) or changes its name, password and role.</summary>
    public Task SaveUserAsync(C.SensorState user, CancellationToken token) => RequestAsync("user-save", token, text: JsonSerializer.Serialize(user));

    public Task RemoveItemAsync(global::Devices.DeviceUser user, CancellationToken token) => RemoveUserAsync(user.Id, token);

    /// <summary>Removes the account with the id.</summary>
    public Task RemoveUserAsync(string id, CancellationToken token)
        => RequestAsync("user-remove", token, text: JsonSerializer.Serialize(new C.SensorState(id, string.Empty, string.Empty, string.Empty)));

    /// <summary>The first and last recorded time on the device; null when it holds no recordings.</summary>
    public async Task<(DateTime From, DateTime To)?> GetRecordingRangeAsync(CancellationToken token)
        => (await RequestAsync("range", token)).RecordingRange is { Count: > 0 } range
            ? (DateTimeOffset.FromUnixTimeSeconds(range.Min()).LocalDateTime, DateTimeOffset.FromUnixTimeSeconds(range.Max()).LocalDateTime)
            : null;

    /// <summary>The device's recording mode settings.</summary>
    public async Task<global::d.ReportResult> GetRecordingModeAsync(CancellationToken token) => new((await RequestAsync("mode", token)).Configuration ?? string.Empty);

    public Task SetRecordingModeAsync(global::d.ReportRequest request, CancellationToken token) => RequestAsync("mode-set", token, text: request.Json);

    /// <summary>The device's capabilities; force asks for a fresh read.</summary>
    public async Task<App.Recovery.KeyedItem> GetCapabilitiesAsync(bool force, CancellationToken token)
    {
        PlaybackStatus answer = await RequestAsync("capabilities", token, preset: force ? 1 : 0);
        return new(answer.Capabilities ?? Array.Empty<global::Devices.ItemDescriptor>(), answer.Configuration);
    }

    /// <summary>Switches the device's override on or off.</summary>
    public Task SetOverrideAsync(bool enabled, CancellationToken token) => RequestAsync("override", token, preset: enabled ? 1 : 0);

    // Recordings.
    /// <summary>The days with recordings on a channel.</summary>
    public async Task<IReadOnlyList<DateTime>> GetRecordingDays(int channel, DateTime from, DateTime to, CancellationToken token)
        => ((await RequestAsync("days", token, channel: channel, start: from, end: to)).RecordingDays ?? Array.Empty<long>())
            .Select(day => DateTimeOffset.FromUnixTimeSeconds(day).LocalDateTime.Date).ToArray();

    /// <summary>The recorded spans of a channel (start, end, event triples of Unix seconds from the worker).</summary>
    public async Task<IReadOnlyList<TimeRange>> FindRecordingsAsync(int channel, DateTimeOffset from, DateTimeOffset to, CancellationToken token)
    {
        IReadOnlyList<long> triples = (await RequestAsync("segments", token, channel: channel, start: from, end: to)).RecordingSegments ?? Array.Empty<long>();
        return Enumerable.Range(0, triples.Count / 3)
            .Select(i => new TimeRange(DateTimeOffset.FromUnixTimeSeconds(triples[3 * i]), DateTimeOffset.FromUnixTimeSeconds(triples[3 * i + 1]), triples[3 * i + 2] != 0))
            .ToArray();
    }

    /// <summary>Downloads a recorded window under <paramref name="name"/>; the name of the file written and its container.</summary>
    public async Task<(string? File, string Container)> DownloadRecordingAsync(int channel, DateTimeOffset from, DateTimeOffset to, string name,
        CancellationToken token, IProgress<int>? progress)
    {
        PlaybackStatus done = await RequestAsync("download", token, channel: channel, start: from, end: to, recordingName: name, progress: progress);
        return (done.OutputName, done.Container);
    }

    /// <summary>Removes what a failed download left under <paramref name="name"/>.</summary>
    public static void RemoveDownload(string name)
    {
        string root = CaltaRio.App.App.DataRoot;
        foreach (string file in Directory.EnumerateFiles(root, Path.GetFileName(name) + "*")) File.Delete(file);
    }

    /// <summary>
    /// The next stills of a downloaded file, at most <paramref name="max"/>, one per interval (every
    /// key frame in real time); whether the file has ended, and whether the decoder moved on.
    /// </summary>
    public async Task<(IReadOnlyList<(DateTimeOffset, byte[])> Frames, bool Done, bool Progressed)> ReadFramesAsync(string file, TimeSpan interval,
        bool realtime, int max, CancellationToken token)
    {
        PlaybackStatus step = await RequestAsync("frames", token, substream: realtime, recordingName: file, position: interval.TotalSeconds, preset: max);
        IReadOnlyList<long> times = step.RecordingSegments ?? Array.Empty<long>();
        var frames = new List<(DateTimeOffset, byte[])>(times.Count);
        for (int i = 0; i < times.Count; i++)
        {
            string path = global::D.ChannelParser.CombinePath(CaltaRio.App.App.DataRoot, $"{file}.{i}.jpg");
            frames.Add((DateTimeOffset.FromUnixTimeMilliseconds(times[i]), await File.ReadAllBytesAsync(path, token)));
            File.Delete(path);
        }
        return (frames, !step.PlaybackActive, step.Answered);
    }

    /// <summary>Lets the worker close a downloaded file it reads stills from.</summary>
    public Task CloseFileAsync(string file, CancellationToken token) => RequestAsync("close-file", token, recordingName: file);

    private static IReadOnlyList<global::D.ChannelInfo> ToChannels(IReadOnlyList<Devices.NodeStatus>? channels)
        => (channels ?? Array.Empty<Devices.NodeStatus>())
            .Select(c => new global::D.ChannelInfo(c.Number, c.Name, c.Configured, c.Online, c.StateKnown)).ToArray();
}
