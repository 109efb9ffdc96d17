using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CaltaRio.Core;
using CaltaRio.Sdk;
using D;
using DeviceControl;
using Devices;
using Localization;

namespace E;

/// <summary>
/// The SDK worker process: one per camera configuration (Support.WorkerSession starts it). It reads
/// the requests (Devices.CameraOperation, one JSON line each) from the pipe the program named, runs
/// each on the vendor session it created for the camera's transport, and writes every reply and
/// progress report as a D.PlaybackStatus line to standard output.
/// </summary>
internal sealed class SdkWorkerHost
{
    private readonly string runtimeKey;
    /// <summary>The data root the program passed (App.RunSdkWorker publishes it before the worker starts).</summary>
    private static readonly string dataRoot = Environment.GetEnvironmentVariable(StringTable.StringAt339()) ?? string.Empty;
    private readonly TextWriter output;
    private readonly object outputLock = new();
    private readonly object sessionLock = new();
    private readonly ConcurrentDictionary<string, Decoder2> decoders = new(StringComparer.OrdinalIgnoreCase);
    private CameraConfig? camera;
    private string? runtime;
    private IPlaybackSource? session;
    /// <summary>Each tile's stream, by the view its requests carry; the shared login stays in <see cref="session"/>.</summary>
    private readonly Dictionary<int, View> views = new();
    private long bytes;
    private long packets;

    private SdkWorkerHost(string runtimeKey, TextWriter output)
    {
        this.runtimeKey = runtimeKey;
        this.output = output;
    }

    /// <summary>Serves the requests of the pipe until it closes or a stop request comes; 0 when it ended normally.</summary>
    public static int Run(string runtimeKey, string pipeName)
    {
        using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.In);
        pipe.Connect((int)Clock.Timeout.TotalMilliseconds);
        var output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
        var host = new SdkWorkerHost(runtimeKey, output);
        using var reader = new StreamReader(pipe, Encoding.UTF8);
        // The last request of each view: one view's requests run in the order they came (a stop never overtakes its live), views side by side.
        var running = new Dictionary<int, Task>();
        try
        {
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                CameraOperation request = JsonSerializer.Deserialize<CameraOperation>(line)
                    ?? throw new InvalidDataException(nameof(CameraOperation));
                // A stop ends the worker: what is running finishes first, then the session closes.
                if (request.Operation == StringTable.aXS())
                {
                    Task.WaitAll(running.Values.ToArray());
                    host.Handle(request);
                    break;
                }
                foreach (int done in running.Where(last => last.Value.IsCompleted).Select(last => last.Key).ToArray()) running.Remove(done);
                running[request.View] = running.GetValueOrDefault(request.View, Task.CompletedTask)
                    .ContinueWith(_ => host.Handle(request), TaskScheduler.Default);
            }
        }
        finally
        {
            Task.WaitAll(running.Values.ToArray());
            host.Shutdown();
        }
        return 0;
    }

    private void Handle(CameraOperation request)
    {
        try
        {
            Reply(Run(request));
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            Reply(new PlaybackStatus(request.Id, false, e.Message));
        }
    }

    private PlaybackStatus Run(CameraOperation r)
    {
        string op = r.Operation;
        if (op == StringTable.aXS()) { Shutdown(); return new PlaybackStatus(r.Id, true); }
        if (op == StringTable.aYc() || op == StringTable.aYD()) return Status(r.Id, Login(r.Camera, op == StringTable.aYD()));
        IPlaybackSource s = Session();
        if (op == StringTable.aYb() || op == StringTable.aOk())
        {
            // A probe asks the device itself, up to the given number of tries.
            bool answered = false;
            for (int attempt = 0; attempt < Math.Max(1, r.View) && !answered; attempt++) answered = s.TryPing();
            return Status(r.Id, s) with { Answered = answered };
        }
        // What acts on a tile's stream goes to the session of that tile's view; the rest to the shared login.
        View? v = Find(r.View);
        IPlaybackSource t = v?.Session ?? s;
        if (op == StringTable.ResolveUrl()) return Status(r.Id, t);
        // The tile names the file in the recordings folder.
        if (op == StringTable.StartRecordingCommand()) { t.StartRecording(FilePath(Path.Combine(StringTable.RecordingsFolderName(), r.RecordingName!))); return Status(r.Id, t); }
        if (op == StringTable.StopRecordCommand()) { t.StopRecording(); return Status(r.Id, t); }
        switch (op)
        {
            case "live":
                v = Open(r.View, s);
                t = v.Session;
                t.StartPreview(r.Channel, r.Substream, Window(v, r));
                v.Live = (r.Channel, r.Substream);
                break;
            case "playback":
                v = Open(r.View, s);
                t = v.Session;
                t.StartRecording(r.Channel, r.Start!.Value, r.End!.Value, Window(v, r));
                v.Playback = (r.Channel, r.Start.Value, r.End.Value);
                break;
            case "resize":
                v?.Window?.Resize(r.Width, r.Height);
                break;
            case "stop":
                lock (sessionLock) views.Remove(r.View, out v);
                Close(v);
                return Status(r.Id, s);
            case "seek":
                if (r.Start is { } time) t.SeekToTime(time);
                else t.SeekToFraction(r.Position);
                break;
            case "pause":
                t.SetPaused(r.Preset != 0);
                break;
            case "faster":
                t.FastForward();
                break;
            case "slower":
                t.DecreaseSpeed();
                break;
            case "normal":
                t.RestoreSpeed();
                break;
            case "sound":
                t.SetSound(r.Preset != 0);
                break;
            case "overlay":
                t.SetOverlay(r.Preset != 0);
                break;
            case "zoom":
                return Status(r.Id, t) with { Answered = t.SetLevels(r.Position, r.Pan, r.Tilt) };
            case "talk":
                bool talking;
                if (r.Preset != 0)
                {
                    s.SetAudioChannel(r.Channel);
                    talking = s.SetTalkMode(true);
                }
                else
                {
                    talking = s.SetTalkMode(false);
                    s.ReleaseTalk();
                }
                return Status(r.Id, s) with { Answered = talking };
            case "frame":
                (int Channel, bool SubStream) live = v?.Live ?? (r.Channel, r.Substream);
                File.WriteAllBytes(FilePath(r.RecordingName), s.ReadFrame(live.Channel, live.SubStream));
                return Status(r.Id, t) with { OutputName = r.RecordingName };
            case "still":
                t.ExportClip(FilePath(r.RecordingName));
                return Status(r.Id, t) with { OutputName = r.RecordingName };
            case "clip":
                t.SaveClip(FilePath(r.RecordingName));
                return Status(r.Id, t) with { OutputName = r.RecordingName };
            case "picture":
                File.WriteAllBytes(FilePath(r.RecordingName), s.ExportVideo(r.Channel, r.Start!.Value, r.Substream));
                return Status(r.Id, s) with { OutputName = r.RecordingName };
            case "details":
                return Status(r.Id, s) with { ChannelInfo = Channels(s), PtzSupport = s.GetPtzSupport(r.Channel) };
            case "channels":
                return Status(r.Id, s) with { ChannelInfo = Channels(s) };
            case "rename":
                s.SetChannelName(r.Channel, r.Text!);
                break;
            case "time":
                s.SetDeviceTime(r.Start!.Value);
                break;
            case "password":
                s.SetPassword(new PasswordRequest(r.Channel, r.Text!));
                break;
            case "add":
                return Status(r.Id, s) with { Configuration = s.ApplyConfig(JsonSerializer.Deserialize<ScheduleMode>(r.Text!)!) };
            case "identify":
                ScheduleMode device = JsonSerializer.Deserialize<ScheduleMode>(r.Text!)!;
                return Status(r.Id, s) with { Configuration = s.RegisterDevice(device.Address, device.User, device.Password) };
            case "lineup":
                return Status(r.Id, s) with { Configuration = s.GetLineupJson(r.Preset != 0) };
            case "search":
                return Status(r.Id, s) with { Configuration = s.GetChannelListJson() };
            case "profiles":
                return Status(r.Id, s) with { Configuration = s.GetUsersJson() };
            case "restart-slot":
                s.StartPlayback(r.Channel);
                break;
            case "enabled-channels":
                return Status(r.Id, s) with { Configuration = s.GetChannelsJson() };
            case "enable-channels":
                s.ApplyEnabledChannels(r.Text!);
                break;
            case "reboot":
                s.Reboot();
                break;
            case "format":
                // The sessions format the disk with the id (or name) the storage document gives it.
                s.RunFirmwareUpdate(r.Text!, percent => Reply(new PlaybackStatus(r.Id, true, StringTable.aFx(), ProgressPercent: percent)));
                break;
            case "move":
                return Status(r.Id, s) with { Configuration = s.GetLabels(JsonSerializer.Deserialize<RecordRange[]>(r.Text!)!) };
            case "snapshot":
                File.WriteAllBytes(FilePath(r.RecordingName), s.ReadFrame(r.Channel, r.Substream));
                return Status(r.Id, s) with { OutputName = r.RecordingName };
            case "config-get":
                return Status(r.Id, s) with { Configuration = s.GetChannelValue(r.Text!, r.Channel, r.Preset != 0) };
            case "config-set":
                App.Devices.ResourceDocument document = JsonSerializer.Deserialize<App.Devices.ResourceDocument>(r.Text!)!;
                s.SetDeviceConfig(document.Resource, r.Channel, document.Document);
                // Answered tells whether the device asked for a restart to apply it.
                return Status(r.Id, s) with { Answered = s.TakePendingFlag() };
            case "users":
                return Status(r.Id, s) with { Configuration = s.ListUsers() };
            case "user-save":
                C.SensorState user = JsonSerializer.Deserialize<C.SensorState>(r.Text!)!;
                if (user.Id.Length == 0) s.AddUser(user);
                else s.UpdateUser(user);
                break;
            case "user-remove":
                s.RemoveUser(JsonSerializer.Deserialize<C.SensorState>(r.Text!)!);
                break;
            case "range":
                return Status(r.Id, s) with { RecordingRange = s.GetRecordedUnixRanges() };
            case "mode":
                return Status(r.Id, s) with { Configuration = s.GetStatus() };
            case "mode-set":
                s.ApplySettings(r.Text!);
                break;
            case "capabilities":
                var (capabilities, key) = s.GetCapabilities(r.Preset != 0);
                return Status(r.Id, s) with { Capabilities = capabilities, Configuration = key };
            case "override":
                s.ApplyOverride(r.Preset != 0);
                break;
            case "days":
                return Status(r.Id, s) with { RecordingDays = s.GetAvailableDays(r.Channel, r.Start!.Value, r.End!.Value) };
            case "segments":
                return Status(r.Id, s) with { RecordingSegments = s.GetRecordingSegments(r.Channel, r.Start!.Value, r.End!.Value) };
            case "download":
                return Download(r, s, r.Channel, r.Start!.Value, r.End!.Value);
            case "download-playback":
                (int Channel, DateTimeOffset From, DateTimeOffset To) playback = v?.Playback ?? default;
                return Download(r, s, playback.Channel, playback.From, playback.To);
            case "frames":
                return Frames(r, s);
            case "close-file":
                if (decoders.TryRemove(r.RecordingName!, out Decoder2? decoder)) decoder.Dispose();
                break;
            default:
                throw new NotSupportedException(op);
        }
        return Status(r.Id, t);
    }

    /// <summary>
    /// Creates the vendor session for the camera's transport on the first login; a forced login logs
    /// the session in again.
    /// </summary>
    private IPlaybackSource Login(CameraConfig? config, bool force)
    {
        lock (sessionLock)
        {
            if (config != null) camera = config;
            if (session != null && !force) return session;
            CameraConfig target = camera ?? throw new InvalidOperationException(nameof(CameraConfig));
            if (session == null)
            {
                runtime ??= ResolveRuntime();
                IPlaybackSource created = target.Transport switch
                {
                    CameraTransport.DahuaSdk => new DeviceSession(runtime, dataRoot, true, Receive),
                    CameraTransport.UnvSdk => new DeviceSession(runtime, dataRoot, false, Receive),
                    CameraTransport.HikvisionSdk => new CaltaRio.Sdk.CameraSession(runtime, Receive),
                    CameraTransport.XmeyeSdk => new LanCameraSession(runtime, dataRoot, Receive),
                    CameraTransport.TiandySdk => new CameraSession2(runtime, dataRoot, Receive),
                    _ => throw new NotSupportedException(target.Transport.ToString()),
                };
                created.SetTimeout(Clock.Timeout);
                session = created;
            }
            else
            {
                // The streams of the old login end with it.
                foreach (View view in views.Values) Close(view);
                views.Clear();
                session.Close();
            }
            session.Login(target);
            return session;
        }
    }

    private IPlaybackSource Session()
    {
        lock (sessionLock) return session ?? Login(null, false);
    }

    /// <summary>The vendor runtime folder of this worker's key, from the map the program writes at start.</summary>
    private string ResolveRuntime()
    {
        string map = Path.Combine(dataRoot, StringTable.StringAt379());
        Dictionary<string, string> roots = File.Exists(map)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(map)) ?? new()
            : new();
        return roots.TryGetValue(runtimeKey, out string? folder) ? folder : throw new DirectoryNotFoundException(runtimeKey);
    }

    private void Receive(nint data, int length)
    {
        Interlocked.Add(ref bytes, length);
        Interlocked.Increment(ref packets);
    }

    /// <summary>A child window of the program's surface (WindowHandle) for the SDK to draw the view's stream into.</summary>
    private static nint Window(View view, CameraOperation r)
    {
        if (r.WindowHandle == 0) return 0;
        view.Window?.Dispose();
        view.Window = new RenderWindow((nint)r.WindowHandle, r.Width, r.Height);
        return view.Window.Handle;
    }

    private View? Find(int key)
    {
        lock (sessionLock) return views.GetValueOrDefault(key);
    }

    /// <summary>The view's stream, opened on first use as a session linked to the shared login (IPlaybackSource.WithDataCallback).</summary>
    private View Open(int key, IPlaybackSource s)
    {
        lock (sessionLock)
        {
            if (!views.TryGetValue(key, out View? view)) views[key] = view = new View(s.WithDataCallback(Receive));
            return view;
        }
    }

    /// <summary>Ends a view's stream: its linked session (which never logs out) and then its window.</summary>
    private static void Close(View? view)
    {
        if (view == null) return;
        view.Session.Dispose();
        view.Window?.Dispose();
    }

    private static string FilePath(string? name) => ChannelParser.CombinePath(dataRoot, name!);

    private static IReadOnlyList<NodeStatus> Channels(IPlaybackSource s)
        => s.GetChannels().Select(c => new NodeStatus(c.Number, c.Name, c.Online, c.Configured, c.StateKnown)).ToArray();

    private PlaybackStatus Download(CameraOperation r, IPlaybackSource s, int channel, DateTimeOffset from, DateTimeOffset to)
    {
        s.ExportRecording(channel, from, to, FilePath(r.RecordingName),
            percent => Reply(new PlaybackStatus(r.Id, true, StringTable.aFx(), ProgressPercent: percent)));
        // The session may give the file the extension of its container.
        string written = ChannelParser.ResolvePath(dataRoot, r.RecordingName!);
        return Status(r.Id, s) with { OutputName = Path.GetFileName(written) };
    }

    /// <summary>
    /// The next stills of a recorded file: each is written as name.index.jpg, their times (Unix
    /// milliseconds) go in RecordingSegments; PlaybackActive stays true until the file has ended and
    /// Answered tells whether the decoder moved on.
    /// </summary>
    private PlaybackStatus Frames(CameraOperation r, IPlaybackSource s)
    {
        string name = r.RecordingName!;
        Decoder2 decoder;
        lock (decoders) decoder = decoders.GetOrAdd(name, file =>
            new Decoder2(runtime!, camera!.Transport == CameraTransport.DahuaSdk, FilePath(file), r.Substream, false));
        int before = decoder.Frames;
        List<(DateTime, byte[])> frames = decoder.GrabFrames(TimeSpan.FromSeconds(r.Position), Math.Max(1, r.Preset), Clock.Timeout);
        var times = new List<long>(frames.Count);
        for (int i = 0; i < frames.Count; i++)
        {
            File.WriteAllBytes(FilePath($"{name}.{i}.jpg"), frames[i].Item2);
            times.Add(new DateTimeOffset(frames[i].Item1).ToUnixTimeMilliseconds());
        }
        return Status(r.Id, s) with
        {
            OutputName = name, RecordingSegments = times, PlaybackActive = !decoder.Ended,
            DecodedFrames = decoder.Frames, Answered = decoder.Frames > before,
        };
    }

    private PlaybackStatus Status(string id, IPlaybackSource s)
    {
        bool active = s.PlaybackActive;
        var (time, position, paused, speed, frames, decoderMs) = active ? s.GetPlaybackStatus() : (0L, 0d, false, 1d, 0L, 0L);
        return new PlaybackStatus(id, true, string.Empty, s.Channels, s.StartChannel, s.Container, Interlocked.Read(ref bytes),
            Interlocked.Read(ref packets), s.TypeCode, s.NativeCallbacks, s.LastDataType, s.Device, active, time, position, paused,
            speed, frames, decoderMs, LiveDecodedFrames: s.LiveDecodedFrames);
    }

    private void Reply(PlaybackStatus status)
    {
        string line = JsonSerializer.Serialize(status);
        lock (outputLock) output.WriteLine(line);
    }

    private void Shutdown()
    {
        lock (sessionLock)
        {
            foreach (Decoder2 decoder in decoders.Values) decoder.Dispose();
            decoders.Clear();
            // The linked sessions end before the login they share.
            foreach (View view in views.Values) Close(view);
            views.Clear();
            session?.Dispose();
            session = null;
        }
    }

    /// <summary>One tile's stream: its linked session, the window it draws into, and what it shows.</summary>
    private sealed class View(IPlaybackSource session)
    {
        public IPlaybackSource Session { get; } = session;
        public RenderWindow? Window;
        public (int Channel, bool SubStream)? Live;
        public (int Channel, DateTimeOffset From, DateTimeOffset To) Playback;
    }
}
