/*
 * Wraps a native LAN camera SDK behind the playback-source interface, covering login, live
 * preview, recorded playback and export, snapshots, PTZ moves and device configuration. Outgoing
 * requests go through Call, which parks a TaskCompletionSource under a fresh request id in the
 * shared pendingReplies map and blocks until the static OnNativeMessage callback completes it.
 * Per-session media events are routed by the session id that each instance registers as its
 * callback context. Process-wide SDK setup runs once, in the first public constructor, under
 * initGate. Every instance, including the siblings created for frame capture, registers its own
 * callback context. Login must run before the other device calls, because it sets the endpoint
 * they address.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using DeviceControl;
using Microsoft.Win32.SafeHandles;

namespace CaltaRio.Sdk;

/// <summary>
/// A camera session backed by the XCloud LAN SDK. Every SDK request is tagged
/// with its own request id and completed from the native message callback.
/// </summary>
public sealed class LanCameraSession : IPlaybackSource, IDisposable
{
    /// <summary>
    /// Native library name shared by every SDK import below; the constructor adds the runtime
    /// directory to the DLL search directories before the first import is called.
    /// </summary>
    private const string Dll = "XCloudSDK_LAN.dll";

    /// <summary>
    /// Message codes that answer a request; OnNativeMessage matches them to pendingReplies by
    /// request id, and only some of them carry a text or data payload.
    /// </summary>
    private const int Reply12001 = 12001;
    private const int Reply12002 = 12002;
    private const int Reply12004 = 12004;
    private const int Reply12101 = 12101;
    private const int Reply12102 = 12102;
    private const int Reply12103 = 12103;
    private const int Reply12104 = 12104;
    private const int Reply12105 = 12105;
    /// <summary>
    /// Reply carrying raw bytes instead of text; its length comes in param2 and the bytes are
    /// copied into the SdkResult.
    /// </summary>
    private const int BinaryReplyMessage = 12106;
    private const int Reply12120 = 12120;
    /// <summary>
    /// Event codes handled by the per-session switch in OnNativeMessage: frame counting, media
    /// state changes, record data and snapshot completion.
    /// </summary>
    private const int RecordPlayDataMessage = 1412;
    private const int MediaStateMessage = 13002;
    private const int VideoFrameMessage = 30006;
    private const int SnapDoneMessage = 30007;
    /// <summary>
    /// Values of the result argument in a media state message: decoding sets decodeStarted, stopped
    /// clears it or fails a download, and finished ends a download.
    /// </summary>
    private const int StateStopped = 2;
    private const int StateDecoding = 8;
    private const int StateFinished = 9;
    /// <summary>
    /// Device result codes that get special treatment: no-record ends a record search, busy
    /// triggers one delayed login retry, and unsupported becomes the shared Unsupported error.
    /// </summary>
    private const int NoRecordResult = -70119;
    private const int BusyResult = -70208;
    private const int UnsupportedResult = -70607;
    /// <summary>
    /// Command codes passed through to the config and command calls; each wrapper method pairs a
    /// config name with one of these.
    /// </summary>
    private const int SystemInfoCommand = 1020;
    private const int ConfigSetCommand = 1040;
    private const int ChannelConfigCommand = 1042;
    private const int NamesSetCommand = 1046;
    private const int NamesGetCommand = 1048;
    private const int LogQueryCommand = 1442;
    private const int RebootCommand = 1450;
    private const int CapabilityCommand = 1452;
    private const int UpgradeCommand = 1460;
    private const int UsersCommand = 1472;
    private const int ChannelListCommand = 1634;

    /// <summary>
    /// Imports marshal strings as UTF-8. The calls that take a request id reply through the
    /// registered callback, and Call checks their immediate return value with its accepted
    /// predicate.
    /// </summary>
    [DllImport(Dll, EntryPoint = "XCloudSDK_Init")]
    private static extern int SdkInit([MarshalAs(UnmanagedType.LPUTF8Str)] string config);

    [DllImport(Dll, EntryPoint = "XCloudSDK_SetLogTypeAndLevel")]
    private static extern void SetLogTypeAndLevel(int type, int level);

    /// <summary>
    /// Returns a positive registration id on success; the context given here is what
    /// OnNativeMessage later looks up in sessions.
    /// </summary>
    [DllImport(Dll, EntryPoint = "XCloudSDK_RegisterCallback")]
    private static extern int RegisterCallback(NativeCallback handler, nint context);

    [DllImport(Dll, EntryPoint = "XCloudSDK_UnRegister")]
    private static extern void UnRegister(int user);

    [DllImport(Dll, EntryPoint = "XCloudSDK_Device_DevSynTime")]
    private static extern int DevSynTime(int user, [MarshalAs(UnmanagedType.LPUTF8Str)] string device, [MarshalAs(UnmanagedType.LPUTF8Str)] string time, int request);

    [DllImport(Dll, EntryPoint = "XCloudSDK_Device_FindRecordFile")]
    private static extern int FindRecordFile(int user, [MarshalAs(UnmanagedType.LPUTF8Str)] string device, [MarshalAs(UnmanagedType.LPUTF8Str)] string query, int request);

    [DllImport(Dll, EntryPoint = "XCloudSDK_Device_MediaRecordPlayByTime")]
    private static extern int MediaRecordPlayByTime(int user, [MarshalAs(UnmanagedType.LPUTF8Str)] string device, [MarshalAs(UnmanagedType.LPUTF8Str)] string query, nint window, int request);

    [DllImport(Dll, EntryPoint = "XCloudSDK_Device_MediaPause")]
    private static extern int MediaPause(int handle, [MarshalAs(UnmanagedType.U1)] bool pause);

    [DllImport(Dll, EntryPoint = "XCloudSDK_Device_MediaSeekToTime")]
    private static extern int MediaSeekToTime(int handle, [MarshalAs(UnmanagedType.LPUTF8Str)] string time);

    [DllImport(Dll, EntryPoint = "XCloudSDK_Play_SetPlaySpeed")]
    private static extern int SetPlaySpeed(int handle, int speed);

    [DllImport(Dll, EntryPoint = "XCloudSDK_Device_SetLocalUserNameAndPwd")]
    private static extern int SetLocalUserNameAndPwd([MarshalAs(UnmanagedType.LPUTF8Str)] string device, [MarshalAs(UnmanagedType.LPUTF8Str)] string user, [MarshalAs(UnmanagedType.LPUTF8Str)] string password);

    [DllImport(Dll, EntryPoint = "XCloudSDK_Device_DevLogin")]
    private static extern int DevLogin(int user, [MarshalAs(UnmanagedType.LPUTF8Str)] string device, int request);

    [DllImport(Dll, EntryPoint = "XCloudSDK_Device_DevLogout")]
    private static extern int DevLogout([MarshalAs(UnmanagedType.LPUTF8Str)] string device);

    [DllImport(Dll, EntryPoint = "XCloudSDK_Device_DevSnap")]
    private static extern int DevSnap(int user, [MarshalAs(UnmanagedType.LPUTF8Str)] string device, int channel, [MarshalAs(UnmanagedType.LPUTF8Str)] string path, int request);

    [DllImport(Dll, EntryPoint = "XCloudSDK_Device_DevGetChnConfig")]
    private static extern int DevGetChnConfig(int user, [MarshalAs(UnmanagedType.LPUTF8Str)] string device, int channel, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, int command, int timeout, int request);

    [DllImport(Dll, EntryPoint = "XCloudSDK_Device_DevSetChnConfig")]
    private static extern int DevSetChnConfig(int user, [MarshalAs(UnmanagedType.LPUTF8Str)] string device, int channel, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string json, int command, int timeout, int request);

    [DllImport(Dll, EntryPoint = "XCloudSDK_Device_DevSetSysConfig")]
    private static extern int DevSetSysConfig(int user, [MarshalAs(UnmanagedType.LPUTF8Str)] string device, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string json, int command, int timeout, int request);

    [DllImport(Dll, EntryPoint = "XCloudSDK_Device_SendCmd")]
    private static extern int SendCmd(int user, [MarshalAs(UnmanagedType.LPUTF8Str)] string device, int channel, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string data, int length, int command, int timeout, int request);

    [DllImport(Dll, EntryPoint = "XCloudSDK_Device_DevGetSysConfig")]
    private static extern int DevGetSysConfig(int user, [MarshalAs(UnmanagedType.LPUTF8Str)] string device, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, int command, int timeout, int request);

    [DllImport(Dll, EntryPoint = "XCloudSDK_Device_MediaRealPlay")]
    private static extern int MediaRealPlay(int user, [MarshalAs(UnmanagedType.LPUTF8Str)] string device, int channel, int stream, nint window, int request, [MarshalAs(UnmanagedType.LPUTF8Str)] string options);

    [DllImport(Dll, EntryPoint = "XCloudSDK_Device_StopMediaPlay")]
    private static extern void StopMediaPlay(int handle);

    [DllImport(Dll, EntryPoint = "XCloudSDK_Device_PTZControl")]
    private static extern int PTZControl(int user, [MarshalAs(UnmanagedType.LPUTF8Str)] string device, int channel, [MarshalAs(UnmanagedType.LPUTF8Str)] string command, [MarshalAs(UnmanagedType.U1)] bool stop, int speed, int request);

    [DllImport(Dll, EntryPoint = "XCloudSDK_Play_PlaySound")]
    private static extern int PlaySound(int handle, int volume, int reserved);

    [DllImport(Dll, EntryPoint = "XCloudSDK_Play_MediaSnapImage")]
    private static extern int MediaSnapImage(int handle, [MarshalAs(UnmanagedType.LPUTF8Str)] string path);

    [DllImport(Dll, EntryPoint = "XCloudSDK_Play_StartRecord")]
    private static extern int StartRecord(int handle, [MarshalAs(UnmanagedType.LPUTF8Str)] string path);

    [DllImport(Dll, EntryPoint = "XCloudSDK_Play_StopRecord")]
    private static extern int StopRecord(int handle);

    /// <summary>
    /// Win32 and C runtime imports used only by the one-time setup: the DLL search path, path
    /// shortening and standard output redirection.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "SetDefaultDllDirectories")]
    private static extern bool SetDefaultDllDirectories(uint flags);

    [DllImport("kernel32.dll", EntryPoint = "AddDllDirectory", CharSet = CharSet.Unicode)]
    private static extern nint AddDllDirectory(string directory);

    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode)]
    private static extern nint CreateFile(string fileName, uint access, uint share, nint security, uint creation, uint flags, nint template);

    [DllImport("kernel32.dll", EntryPoint = "SetStdHandle")]
    private static extern bool SetStdHandle(int kind, nint handle);

    [DllImport("kernel32.dll", EntryPoint = "GetStdHandle")]
    private static extern nint GetStdHandle(int kind);

    [DllImport("kernel32.dll", EntryPoint = "GetShortPathNameW", CharSet = CharSet.Unicode)]
    private static extern uint GetShortPathName(string path, StringBuilder shortPath, int capacity);

    [DllImport("kernel32.dll", EntryPoint = "GetCurrentProcess")]
    private static extern nint GetCurrentProcess();

    [DllImport("kernel32.dll", EntryPoint = "DuplicateHandle", SetLastError = true)]
    private static extern bool DuplicateHandle(nint sourceProcess, nint source, nint targetProcess, out nint target, uint access, bool inherit, uint options);

    [DllImport("ucrtbase.dll", EntryPoint = "_open_osfhandle")]
    private static extern int OpenOsfHandle(nint handle, int flags);

    [DllImport("ucrtbase.dll", EntryPoint = "_dup2")]
    private static extern int Dup2(int source, int target);

    /// <summary>
    /// Guards liveInstances and the one-time SDK setup in the public constructor.
    /// </summary>
    private static readonly object initGate = new object();
    /// <summary>
    /// Registration id of the process-wide callback with zero context; non-media requests pass it,
    /// so their replies are matched by request id alone.
    /// </summary>
    private static int callbackSlot;
    /// <summary>
    /// Count of undisposed instances, siblings included; setup runs when a public constructor sees
    /// zero.
    /// </summary>
    private static int liveInstances;
    /// <summary>
    /// Source of session ids, which double as callback contexts, so sessions can map a context back
    /// to its instance.
    /// </summary>
    private static int nextSessionId;
    /// <summary>
    /// Kept in a static field so the delegate handed to native code stays reachable and is not
    /// collected while the SDK may still call it.
    /// </summary>
    private static readonly NativeCallback callback = OnNativeMessage;
    /// <summary>
    /// In-flight requests keyed by request id. Call adds an entry before sending and removes it in
    /// finally, so a reply that arrives after a timeout finds nothing and is dropped.
    /// </summary>
    private static readonly ConcurrentDictionary<int, TaskCompletionSource<SdkResult>> pendingReplies = new ConcurrentDictionary<int, TaskCompletionSource<SdkResult>>();
    /// <summary>
    /// Live instances keyed by session id, read by the native callback to route frame, state and
    /// snapshot events.
    /// </summary>
    private static readonly ConcurrentDictionary<long, LanCameraSession> sessions = new ConcurrentDictionary<long, LanCameraSession>();
    /// <summary>
    /// Request ids are process-wide and increase from here, so the first one issued is 101.
    /// </summary>
    private static int nextRequestSlot = 100;
    /// <summary>
    /// Playback speed table: Step is sent to SetPlaySpeed and Rate is reported by
    /// GetPlaybackStatus. Index 2 (step 0, rate 1) is normal speed. FastForward from there moves to
    /// index 3, which is step 1 and rate 2. Stepping clamps at the ends, rates 0.25 and 16.
    /// </summary>
    private static readonly (int Step, double Rate)[] speeds =
    {
        (-2, .25), (-1, .5), (0, 1), (1, 2), (2, 4), (3, 8), (4, 16)
    };

    // A frame session nobody asked for during this long is released.
    private static readonly TimeSpan FrameIdleTimeout = TimeSpan.FromSeconds(6);

    /// <summary>
    /// Set only on siblings; a non-null owner means this instance shares the owner's login and
    /// skips logout on dispose.
    /// </summary>
    private readonly LanCameraSession? owner;
    private readonly long sessionId;
    /// <summary>
    /// This instance's own callback registration; media calls pass it so their events arrive with
    /// the session id as context.
    /// </summary>
    private int callbackContext;
    /// <summary>
    /// Native media handles, zero when idle; they are kept in separate fields, so stopping one does
    /// not touch the others.
    /// </summary>
    private int previewHandle;
    private int playbackHandle;
    private int downloadHandle;
    /// <summary>
    /// Counts record data messages; NativeCallbacks adds it to LiveDecodedFrames.
    /// </summary>
    private long nativeCallbacks;
    private long videoFrames;
    /// <summary>
    /// Last known playback time in Unix seconds. It is written from the param2 of frame messages
    /// and by SeekToTime, and read by status and export progress.
    /// </summary>
    private long playbackPosition;
    /// <summary>
    /// True from a decoding state message until a stopped one; frame capture waits on it.
    /// </summary>
    private bool decodeStarted;
    private bool paused;
    private bool disposed;
    /// <summary>
    /// Volatile because CancelDownload sets it from another thread while ExportRecording polls it.
    /// </summary>
    private volatile bool downloadCancelled;
    private DateTimeOffset playbackStart;
    private DateTimeOffset playbackEnd;
    /// <summary>
    /// Completed by the next snapshot-done message for this session; replaced before each snapshot
    /// request.
    /// </summary>
    private TaskCompletionSource<int>? snapPromise;
    private int protocolVersion;
    /// <summary>
    /// Command of the move in progress, kept so StopMove can send the same command with the stop
    /// flag.
    /// </summary>
    private string? activePtzCommand;
    /// <summary>
    /// Lazily started sibling used for frame capture. Its channel, quality, start task and last
    /// request time are kept alongside it, all guarded by frameGate.
    /// </summary>
    private LanCameraSession? frameSession;
    private Task? frameTask;
    private int frameChannel;
    private bool frameHighQuality;
    private DateTime lastFrameRequest;
    /// <summary>
    /// Ticks every 2 seconds and releases the frame sibling once no request has come for longer
    /// than FrameIdleTimeout.
    /// </summary>
    private System.Threading.Timer? idleTimer;
    /// <summary>
    /// Hidden window the frame sibling renders into, created on its first start and kept until
    /// dispose.
    /// </summary>
    private MessageWindow? renderWindow;
    private string endpoint = Resources.Messages.U();
    private int currentChannel = 1;
    /// <summary>
    /// Index into speeds; 2 is normal speed.
    /// </summary>
    private int speedIndex = 2;
    /// <summary>
    /// int.MinValue means the running export has no final state yet; the callback writes the
    /// finished value, or -1 when the stream stopped.
    /// </summary>
    private int downloadResult = int.MinValue;
    private IReadOnlyList<string> channelNames = Array.Empty<string>();
    /// <summary>
    /// Temporary file and destination of a manual recording; StopRecording moves the one to the
    /// other.
    /// </summary>
    private string recordTemp = Resources.Messages.U();
    private string recordDestination = Resources.Messages.U();
    private readonly object frameGate = new object();

    /// <summary>
    /// The first instance in the process loads and initialises the SDK, and every instance then
    /// registers its own callback context. Setup changes the process working directory and standard
    /// output, so its effects are process-wide.
    /// </summary>
    public LanCameraSession(string runtime, string dataRoot, Action<nint, int> receive)
    {
        lock (initGate)
        {
            // Setup runs only when no instance is alive; later instances skip straight to the
            // count increment.
            if (liveInstances == 0)
            {
                // The runtime path is reduced to ASCII by ToAsciiPath before it becomes a DLL
                // search directory.
                runtime = ToAsciiPath(Path.GetFullPath(runtime));
                SetDefaultDllDirectories(4096U);
                if (AddDllDirectory(runtime) == IntPtr.Zero) throw new InvalidOperationException(Resources.Messages.Pl());
                NativeLibrary.Load(Path.Combine(runtime, Resources.Messages.PM()));
                SilenceNativeStdout();
                string directory = Path.Combine(Path.GetFullPath(dataRoot), Resources.Messages.IL(), Resources.Messages.Pm());
                Directory.CreateDirectory(directory);
                // The SDK data directory becomes the process working directory, so any relative
                // path built from the same prefix string, as TempFile and the storage paths below
                // are, resolves against it.
                Directory.SetCurrentDirectory(directory);
                // A negative init result aborts construction before any callback is registered.
                if (SdkInit(JsonSerializer.Serialize(new StoragePaths<string, string>(Resources.Messages.Iv(), Resources.Messages.Iv()))) < 0)
                    throw new InvalidOperationException(Resources.Messages.PN());
                // An environment variable selects one log type and level; otherwise a different
                // pair is set.
                if (Environment.GetEnvironmentVariable(Resources.Messages.Pn()) == Resources.Messages.DH())
                    SetLogTypeAndLevel(2, 1);
                else
                    SetLogTypeAndLevel(-1, 6);
                // Registers the shared callback with zero context; requests sent with callbackSlot
                // are routed only by request id.
                callbackSlot = RegisterCallback(callback, IntPtr.Zero);
                if (callbackSlot <= 0) throw new InvalidOperationException(Resources.Messages.PN());
            }
            // Counted even when setup ran for an earlier instance; Dispose decrements it.
            liveInstances++;
        }
        // Session registration runs outside initGate, because it uses only concurrent collections
        // and an interlocked counter.
        sessionId = RegisterSession();
    }

    /// <summary>
    /// Gives the instance a new id, makes it findable by the callback, and registers a callback
    /// whose context is that id. A failed registration throws after the id has already been added
    /// to sessions.
    /// </summary>
    private long RegisterSession()
    {
        int id = Interlocked.Increment(ref nextSessionId);
        sessions[id] = this;
        callbackContext = RegisterCallback(callback, new IntPtr(id));
        if (callbackContext <= 0) throw new InvalidOperationException(Resources.Messages.PN());
        return id;
    }

    // A sibling shares the owner's login; only the owner logs out.
    private LanCameraSession(LanCameraSession owner)
    {
        this.owner = owner;
        endpoint = owner.endpoint;
        Channels = owner.Channels;
        Device = owner.Device;
        channelNames = owner.channelNames;
        protocolVersion = owner.protocolVersion;
        lock (initGate) liveInstances++;
        sessionId = RegisterSession();
    }

    /// <summary>
    /// Returns a sibling that shares this login; it has its own callback context, so its media
    /// events and counters stay separate.
    /// </summary>
    public IPlaybackSource WithDataCallback(Action<nint, int> receive) => new LanCameraSession(this);

    public int Channels { get; private set; } = 1;

    public int StartChannel => 1;

    public int TypeCode => 0;

    public DeviceInfo Device { get; private set; } = new DeviceInfo(Resources.Messages.PL(), Resources.Messages.U(), Resources.Messages.U(), Resources.Messages.U(), Resources.Messages.U());

    public string Container => Resources.Messages.nz();

    /// <summary>
    /// Sum of the record-data message count and the frame figure below.
    /// </summary>
    public long NativeCallbacks => LiveDecodedFrames + Interlocked.Read(ref nativeCallbacks);

    /// <summary>
    /// Reports at least 1 once decoding has started, even before a frame message is counted, and 0
    /// before decoding starts.
    /// </summary>
    public long LiveDecodedFrames => decodeStarted ? Math.Max(1L, Interlocked.Read(ref videoFrames)) : 0L;

    public int LastDataType => -1;

    public bool PlaybackActive => playbackHandle > 0;

    /// <summary>
    /// Resolves the host, stores the credentials with the SDK, then logs in and reads system
    /// information to size the channel list and fill Device.
    /// </summary>
    public void Login(ConnectionSettings settings)
    {
        global::d.RecordingPolicy.Apply(settings);
        settings.Validate();
        if (settings.Transport != CaltaRio.Core.CameraTransport.XCloud) throw new InvalidOperationException(Resources.Messages.OA());
        // Set before the login call because RequestLogin reads it; the value joins the resolved
        // address, a separator string and the port.
        endpoint = $"{ResolveHost(settings.SdkHost)}{Resources.Messages.P()}{settings.SdkPort}";
        SetLocalUserNameAndPwd(endpoint, settings.Username, settings.Password);
        SdkResult login = Call(RequestLogin, TimeSpan.FromSeconds(15), Resources.Messages.iC());
        // A busy answer gets exactly one retry after five seconds; any other negative result,
        // including a second busy, throws below.
        if (login.Result == BusyResult)
        {
            Thread.Sleep(5000);
            login = Call(RequestLogin, TimeSpan.FromSeconds(15), Resources.Messages.iC());
        }
        if (login.Result < 0) throw Failure(Resources.Messages.iC(), login.Result);
        // A missing or non-integer field reads as 0 through ReadInt.
        int declared = ReadInt(ParseObject(login.Data), Resources.Messages.PO());
        JsonObject? info = ParseObject(GetSysConfigText(Resources.Messages.Po(), SystemInfoCommand))?[Resources.Messages.Po()] as JsonObject;
        int size = ReadInt(info, Resources.Messages.PP()) + ReadInt(info, Resources.Messages.Pp());
        // The channel count is the larger of the count declared in the login reply and the sum of
        // two system-info counts, clamped to 1..256. Example: declared 4 with counts 0 and 8 gives
        // 8, and all zeros give 1.
        Channels = Math.Clamp(Math.Max(declared, size), 1, 256);
        // Chooses the first label when the first count is positive or the second count exceeds
        // one, and the other label otherwise.
        string productType = ReadInt(info, Resources.Messages.PP()) > 0 || ReadInt(info, Resources.Messages.Pp()) > 1 ? Resources.Messages.Oa() : Resources.Messages.eh();
        Device = new DeviceInfo(Resources.Messages.PL(), ReadString(info, Resources.Messages.PQ()), ReadString(info, Resources.Messages.Pq()), ReadString(info, Resources.Messages.PR()), productType);
        protocolVersion = ReadInt(info, Resources.Messages.Pr());
        // Channel names are best effort; ReadChannelNames returns an empty list when the request
        // fails.
        channelNames = ReadChannelNames();
    }

    /// <summary>
    /// Literal addresses pass through in canonical form. Names are resolved by DNS and the first
    /// IPv4 address is used, so a name with only IPv6 addresses throws.
    /// </summary>
    private static string ResolveHost(string host)
    {
        if (IPAddress.TryParse(host, out IPAddress? address)) return address.ToString();
        string? resolved = Dns.GetHostAddresses(host).FirstOrDefault(candidate => candidate.AddressFamily == AddressFamily.InterNetwork)?.ToString();
        return resolved ?? throw new InvalidOperationException(Resources.Messages.PS());
    }

    /// <summary>
    /// Fetches a named system config with an 8 second device timeout and a 12 second local wait. A
    /// negative result throws; otherwise the raw reply text is returned for the caller to parse.
    /// </summary>
    private string? GetSysConfigText(string name, int command)
    {
        SdkResult result = Call(request => DevGetSysConfig(callbackSlot, endpoint, name, command, 8000, request), TimeSpan.FromSeconds(12), Resources.Messages.Es());
        if (result.Result < 0) throw Failure(Resources.Messages.Es(), result.Result);
        return result.Data;
    }

    /// <summary>
    /// Names come from the array under the same key as the request name, trimmed, with null entries
    /// replaced. Request failures, unparsable replies and missing arrays all give an empty list.
    /// </summary>
    private IReadOnlyList<string> ReadChannelNames()
    {
        try
        {
            JsonArray? array = ParseObject(GetSysConfigText(Resources.Messages.Dm(), NamesGetCommand))?[Resources.Messages.Dm()] as JsonArray;
            return array != null ? array.Select(node => node?.ToString().Trim() ?? Resources.Messages.U()).ToArray() : Array.Empty<string>();
        }
        catch (InvalidOperationException)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Builds one entry for each channel 1..Channels. When the state config cannot be read, each
    /// channel gets fixed defaults with the last flag false. Otherwise the slot's state string
    /// decides the online and ready flags.
    /// </summary>
    public IReadOnlyList<global::D.ChannelInfo> GetChannels()
    {
        EnsureLoggedIn();
        channelNames = ReadChannelNames();
        Dictionary<int, string>? states = null;
        try
        {
            // Array position maps to slot, so index 0 is channel 1.
            if (ParseObject(GetSysConfigText(Resources.Messages.Ps(), ChannelConfigCommand))?[Resources.Messages.Ps()] is JsonArray array)
                states = array.Select((node, index) => (Slot: index + 1, State: node?[Resources.Messages.qV()]?.ToString() ?? Resources.Messages.U())).ToDictionary(pair => pair.Slot, pair => pair.State);
        }
        catch (InvalidOperationException)
        {
        }
        return Enumerable.Range(1, Channels).Select(slot =>
        {
            // Missing or empty names fall back to a prefix plus the slot number. Example: with two
            // names and Channels 4, slots 3 and 4 get the fallback name.
            string name = slot > channelNames.Count || channelNames[slot - 1].Length <= 0 ? $"{Resources.Messages.qR()}{slot}" : channelNames[slot - 1];
            if (states == null || !states.TryGetValue(slot, out string? status))
                return new global::D.ChannelInfo(slot, name, true, true, false);
            bool ready = !status.Equals(Resources.Messages.qY(), StringComparison.OrdinalIgnoreCase);
            return new global::D.ChannelInfo(slot, name, status.Equals(Resources.Messages.qy(), StringComparison.OrdinalIgnoreCase), ready, true);
        }).ToArray();
    }

    /// <summary>
    /// Replaces any running preview with a live stream on the given 1-based channel, which the SDK
    /// takes 0-based. A window handle is required because the stream renders into it.
    /// </summary>
    public void StartPreview(int channel, bool subStream, nint window = 0)
    {
        EnsureLoggedIn();
        EnsureChannel(channel);
        if (window == IntPtr.Zero) throw Unsupported();
        Close();
        int handle = 0;
        Interlocked.Exchange(ref videoFrames, 0L);
        decodeStarted = false;
        // The handle is captured from inside the send lambda. Acceptance requires a positive
        // handle, and the reply result then decides whether the stream actually started.
        SdkResult response = Call(request => handle = MediaRealPlay(callbackContext, endpoint, channel - 1, subStream ? 1 : 0, window, request, Resources.Messages.U()), TimeSpan.FromSeconds(15), Resources.Messages.iQ(), result => result > 0);
        if (handle <= 0) throw Failure(Resources.Messages.iQ(), handle);
        // If the device rejects the stream after a handle was issued, that handle is stopped
        // before throwing so nothing is left playing.
        if (response.Result < 0)
        {
            StopMediaPlay(handle);
            throw Failure(Resources.Messages.iQ(), response.Result);
        }
        previewHandle = handle;
        currentChannel = channel;
    }

    /// <summary>
    /// The exchange clears the field before stopping, so a second Close or a later Dispose does not
    /// stop the same handle twice.
    /// </summary>
    public void Close()
    {
        int handle = Interlocked.Exchange(ref previewHandle, 0);
        if (handle > 0) StopMediaPlay(handle);
    }

    public void Pause()
    {
    }

    public void SetSound(bool enabled)
    {
        // Sound follows the preview when one is running and playback otherwise; the volume sent is
        // 100 or 0.
        int handle = previewHandle > 0 ? previewHandle : playbackHandle;
        if (handle > 0) PlaySound(handle, enabled ? 100 : 0, 0);
    }

    public void ExportClip(string path)
    {
        Snapshot(previewHandle, path, Resources.Messages.jM());
    }

    public void SaveClip(string path)
    {
        Snapshot(playbackHandle, path, Resources.Messages.jn());
    }

    /// <summary>
    /// Shared by ExportClip and SaveClip. It snaps the given stream into a temp file, waits up to 5
    /// seconds for the snapshot-done message, then moves the file to the destination, overwriting
    /// it.
    /// </summary>
    private void Snapshot(int handle, string path, string inactiveMessage)
    {
        if (handle <= 0) throw new InvalidOperationException(inactiveMessage);
        PathUtil.a(path);
        string file = TempFile(Path.GetExtension(path));
        // The promise is stored before the native call so that a completion arriving quickly still
        // finds it.
        TaskCompletionSource<int> done = snapPromise = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (MediaSnapImage(handle, file) < 0) throw Failure(Resources.Messages.ab(), -1);
        // Fails on timeout, on a negative snapshot result or on a missing file. The temp file is
        // deleted, and the message carries the result code, or -1 on timeout.
        if (!done.Task.Wait(TimeSpan.FromSeconds(5)) || done.Task.Result < 0 || !File.Exists(file))
        {
            File.Delete(file);
            throw Failure(Resources.Messages.ab(), done.Task.IsCompleted ? done.Task.Result : -1);
        }
        MoveInto(file, path);
    }

    /// <summary>
    /// Records the live preview into a temp file that StopRecording later moves to path.
    /// </summary>
    public void StartRecording(string path)
    {
        if (previewHandle <= 0) throw new InvalidOperationException(Resources.Messages.jM());
        PathUtil.a(path);
        string file = TempFile(Path.GetExtension(path));
        if (StartRecord(previewHandle, file) < 0) throw Failure(Resources.Messages.jR(), -1);
        recordTemp = file;
        recordDestination = path;
    }

    public void StopRecording()
    {
        if (previewHandle > 0) StopRecord(previewHandle);
        // The file is moved only if it exists, and both fields are reset either way.
        if (recordTemp.Length > 0 && File.Exists(recordTemp)) MoveInto(recordTemp, recordDestination);
        recordTemp = recordDestination = Resources.Messages.U();
    }

    /// <summary>
    /// A name is a fixed prefix plus a new GUID plus the destination's extension, so concurrent
    /// snapshots and recordings do not collide.
    /// </summary>
    private static string TempFile(string extension) => Resources.Messages.Iv() + Guid.NewGuid().ToString(Resources.Messages.Cu()) + extension;

    /// <summary>
    /// Creates the destination folder if needed and replaces any existing file.
    /// </summary>
    private static void MoveInto(string source, string destination)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination))!);
        File.Move(source, destination, true);
    }

    /// <summary>
    /// Maps the signs of pan, tilt and zoom to one direction command. Zoom takes priority over pan
    /// and tilt, and pan with tilt picks a diagonal. All-zero input only stops the previous move.
    /// </summary>
    public void StartContinuousMove(int channel, float pan, float tilt, float zoom)
    {
        EnsureLoggedIn();
        EnsureChannel(channel);
        StopMove();
        string? command;
        if (zoom > 0) command = Resources.Messages.PT();
        else if (zoom < 0) command = Resources.Messages.Pt();
        else if (pan < 0) command = tilt > 0 ? Resources.Messages.PU() : tilt < 0 ? Resources.Messages.PV() : Resources.Messages.PW();
        else if (pan > 0) command = tilt > 0 ? Resources.Messages.Pu() : tilt < 0 ? Resources.Messages.Pv() : Resources.Messages.Pw();
        else command = tilt > 0 ? Resources.Messages.PX() : tilt < 0 ? Resources.Messages.Px() : null;
        if (command == null) return;
        // Speed is the largest magnitude scaled to 1..8. Example: pan 0.3, tilt -0.6 and zoom 0
        // give 0.6 * 8 = 4.8, which rounds to 5.
        int speed = Math.Clamp((int)Math.Round(Math.Max(Math.Abs(pan), Math.Max(Math.Abs(tilt), Math.Abs(zoom))) * 8f), 1, 8);
        // Sent without waiting for a reply; the request id only keeps ids unique.
        PTZControl(callbackSlot, endpoint, channel - 1, command, false, speed, NextRequestId());
        activePtzCommand = command;
        currentChannel = channel;
    }

    /// <summary>
    /// Stops only a move this instance started, repeating its command with the stop flag at speed 4
    /// on the channel last used.
    /// </summary>
    public void StopMove()
    {
        string? active = Interlocked.Exchange(ref activePtzCommand, null);
        if (active != null) PTZControl(callbackSlot, endpoint, currentChannel - 1, active, true, 4, NextRequestId());
    }

    public CaltaRio.Core.PtzSupport GetPtzSupport(int channel) => CaltaRio.Core.PtzSupport.None;

    public IReadOnlyList<CamDiscovery.NamedToken> GetPresets(int channel)
    {
        throw Unsupported();
    }

    public void SavePreset(int slot, int mode)
    {
        throw Unsupported();
    }

    public void SetPresetEnabled(int slot, int point, bool enabled)
    {
        throw Unsupported();
    }

    /// <summary>
    /// Retries 300 ms attempts with 100 ms pauses for up to 15 seconds. The first attempt also
    /// starts the frame sibling, so early attempts return null while it connects.
    /// </summary>
    public byte[] ReadFrame(int channel, bool highQuality = false)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (watch.Elapsed < TimeSpan.FromSeconds(15))
        {
            byte[]? frame = ReadFrameWithin(channel, highQuality, TimeSpan.FromMilliseconds(300));
            if (frame != null) return frame;
            Thread.Sleep(100);
        }
        throw new InvalidOperationException(Resources.Messages.PY());
    }

    /// <summary>
    /// Keeps a sibling session streaming the requested channel and quality and snaps a JPEG from
    /// it. It returns null while the stream is starting or has no frame yet, and rethrows a failed
    /// start.
    /// </summary>
    public byte[]? ReadFrameWithin(int channel, bool highQuality, TimeSpan timeout)
    {
        EnsureLoggedIn();
        EnsureChannel(channel);
        Task task;
        LanCameraSession session;
        lock (frameGate)
        {
            // A change of channel or quality discards the old sibling and starts a new one; the
            // idle timer is created once and reused.
            if (frameSession == null || frameChannel != channel || frameHighQuality != highQuality)
            {
                ReleaseFrameSession();
                // High quality selects the main stream and otherwise the sub stream. Startup runs
                // on the thread pool so that this call can return null within its timeout.
                LanCameraSession created = frameSession = new LanCameraSession(this);
                frameChannel = channel;
                frameHighQuality = highQuality;
                frameTask = Task.Run(() => created.StartFramePreview(channel, !highQuality));
                idleTimer ??= new System.Threading.Timer(_ =>
                {
                    lock (frameGate)
                    {
                        // Runs on a timer thread; the lock keeps it from racing a request that is
                        // refreshing lastFrameRequest. Once requests stop, the sibling goes at the
                        // first 2-second tick more than 6 seconds after the last one.
                        if (frameSession != null && DateTime.UtcNow - lastFrameRequest > FrameIdleTimeout)
                            ReleaseFrameSession();
                    }
                }, null, 2000, 2000);
            }
            // Refreshed on every request, so the idle timer keeps the stream alive while callers
            // keep polling.
            lastFrameRequest = DateTime.UtcNow;
            task = frameTask!;
            session = frameSession;
        }
        // If the start has not finished within the timeout, null lets the caller retry; the start
        // task keeps running.
        if (Task.WaitAny(new[] { task }, timeout) < 0) return null;
        if (task.IsFaulted)
        {
            lock (frameGate)
            {
                // Releases only if no other call has replaced the sibling in the meantime.
                if (ReferenceEquals(frameSession, session)) ReleaseFrameSession();
            }
            throw task.Exception!.InnerException!;
        }
        // A started stream with no decoded frame yet yields null rather than an error.
        if (!session.decodeStarted || Interlocked.Read(ref session.videoFrames) == 0L) return null;
        try
        {
            return session.CaptureJpeg();
        }
        catch (InvalidOperationException)
        {
            // A failed snapshot counts as no frame for this attempt.
            return null;
        }
    }

    /// <summary>
    /// Must be called under frameGate. Disposal runs on the thread pool, so the caller, which may
    /// hold the lock or be the timer thread, does not wait on native stop and unregister calls.
    /// </summary>
    private void ReleaseFrameSession()
    {
        LanCameraSession? session = frameSession;
        frameSession = null;
        frameTask = null;
        if (session != null) Task.Run(session.Dispose);
    }

    /// <summary>
    /// Same start sequence as StartPreview, except that it renders into this session's own hidden
    /// window, sized for the chosen stream.
    /// </summary>
    private void StartFramePreview(int channel, bool subStream)
    {
        int handle = 0;
        Interlocked.Exchange(ref videoFrames, 0L);
        decodeStarted = false;
        renderWindow ??= subStream ? new MessageWindow(704, 396) : new MessageWindow(1280, 720);
        nint window = renderWindow.Handle;
        SdkResult response = Call(request => handle = MediaRealPlay(callbackContext, endpoint, channel - 1, subStream ? 1 : 0, window, request, Resources.Messages.U()), TimeSpan.FromSeconds(15), Resources.Messages.iQ(), result => result > 0);
        if (handle <= 0) throw Failure(Resources.Messages.iQ(), handle);
        if (response.Result < 0)
        {
            StopMediaPlay(handle);
            throw Failure(Resources.Messages.iQ(), response.Result);
        }
        previewHandle = handle;
        currentChannel = channel;
    }

    /// <summary>
    /// Snaps this session's preview into a temp file and returns the bytes if they begin with the
    /// JPEG start marker FF D8. Any failure throws InvalidOperationException, and the temp file is
    /// deleted on every path, ignoring IO errors.
    /// </summary>
    private byte[] CaptureJpeg()
    {
        string file = TempFile(Resources.Messages.aE());
        try
        {
            TaskCompletionSource<int> done = snapPromise = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
            if (previewHandle <= 0 || MediaSnapImage(previewHandle, file) < 0) throw new InvalidOperationException(Resources.Messages.Py());
            if (!done.Task.Wait(TimeSpan.FromSeconds(5)) || done.Task.Result < 0 || !File.Exists(file)) throw new InvalidOperationException(Resources.Messages.Py());
            byte[] jpeg = File.ReadAllBytes(file);
            if (jpeg.Length <= 3 || jpeg[0] != 0xFF || jpeg[1] != 0xD8) throw new InvalidOperationException(Resources.Messages.Py());
            return jpeg;
        }
        finally
        {
            try
            {
                File.Delete(file);
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>
    /// Returns three fixed stream-mode entries and the model string from the capability config, or
    /// null when that string is blank.
    /// </summary>
    public (IReadOnlyList<ChannelInfo2>, string?) GetCapabilities(bool refresh = true)
    {
        EnsureLoggedIn();
        ReadOnlyArrayList<ChannelInfo2> modes = new ReadOnlyArrayList<ChannelInfo2>(new ChannelInfo2[]
        {
            new ChannelInfo2(Resources.Messages.JM(), Resources.Messages.ON(), Resources.Messages.JN(), false),
            new ChannelInfo2(Resources.Messages.Jn(), Resources.Messages.On(), Resources.Messages.JN(), false),
            new ChannelInfo2(Resources.Messages.OO(), Resources.Messages.Oo(), Resources.Messages.Js(), true)
        });
        string? model = ParseObject(GetSysConfigText(Resources.Messages.PZ(), CapabilityCommand))?[Resources.Messages.PZ()]?.ToString();
        return (modes, string.IsNullOrWhiteSpace(model) ? null : model);
    }

    /// <summary>
    /// Device times are local wall-clock text in one invariant format. ParseTime reads the same
    /// format back as local time and returns 0 when the text does not match.
    /// </summary>
    private static string FormatTime(DateTimeOffset time) => time.LocalDateTime.ToString(Resources.Messages.fD(), System.Globalization.CultureInfo.InvariantCulture);

    private static long ParseTime(string? text)
    {
        if (!DateTime.TryParseExact(text, Resources.Messages.fD(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out DateTime time)) return 0L;
        return new DateTimeOffset(time).ToUnixTimeSeconds();
    }

    /// <summary>
    /// Pages through record files, up to 100 pages or limit entries. Each page restarts the query
    /// one second after the latest end seen so far. A page under 64 entries, or one that does not
    /// move the cursor, ends the search. Results are deduplicated and sorted by start.
    /// </summary>
    private IReadOnlyList<(long Start, long End)> FindRecordFiles(int channel, DateTimeOffset from, DateTimeOffset to, int limit = 4000)
    {
        EnsureLoggedIn();
        EnsureChannel(channel);
        List<(long Start, long End)> files = new List<(long Start, long End)>();
        DateTimeOffset cursor = from;
        for (int page = 0; page < 100 && cursor < to && files.Count < limit; page++)
        {
            string query = JsonSerializer.Serialize(new RecordQuery<string, string, int, string, string, string, string>(FormatTime(cursor), FormatTime(to), channel - 1, Resources.Messages.Pz(), Resources.Messages.Pc(), Resources.Messages.pA(), Resources.Messages.pa()));
            SdkResult result = Call(request => FindRecordFile(callbackSlot, endpoint, query, request), TimeSpan.FromSeconds(15), Resources.Messages.Ok());
            // Having no recordings in the range is not an error; it just ends the search.
            if (result.Result == NoRecordResult) break;
            if (result.Result < 0) throw Failure(Resources.Messages.Ok(), result.Result);
            if (ParseObject(result.Data)?[Resources.Messages.pB()] is not JsonArray list || list.Count == 0) break;
            (long Start, long End)[] found = list
                .Select(node => (Start: ParseTime(node?[Resources.Messages.qv()]?.ToString()), End: ParseTime(node?[Resources.Messages.fd()]?.ToString())))
                .Where(file => file.Start > 0L && file.End > file.Start)
                .ToArray();
            // Entries with unparsable times or a non-positive length were filtered out above, so
            // ParseTime's 0 never reaches the result.
            files.AddRange(found);
            long last = found.Length == 0 ? 0L : found.Max(file => file.End);
            // Example: a full page of 64 whose latest end is 12:00:00 moves the cursor to 12:00:01
            // for the next query.
            if (list.Count < 64 || last <= cursor.ToUnixTimeSeconds()) break;
            cursor = DateTimeOffset.FromUnixTimeSeconds(last + 1);
        }
        return files.Distinct().OrderBy(file => file.Start).ToArray();
    }

    /// <summary>
    /// Lists the local days that have any recording. A file covers days from its start date through
    /// the date of its last second, so a file ending exactly at midnight does not count the next
    /// day. Days before from's date, or at or after to, are dropped, and each day is returned as
    /// the Unix time of its local midnight.
    /// </summary>
    public IReadOnlyList<long> GetAvailableDays(int channel, DateTimeOffset from, DateTimeOffset to)
    {
        return FindRecordFiles(channel, from, to)
            .SelectMany(file =>
            {
                DateTime first = DateTimeOffset.FromUnixTimeSeconds(file.Start).LocalDateTime.Date;
                DateTime last = DateTimeOffset.FromUnixTimeSeconds(file.End - 1).LocalDateTime.Date;
                return Enumerable.Range(0, Math.Max(1, (int)(last - first).TotalDays + 1)).Select(offset => first.AddDays(offset));
            })
            .Where(day => day >= from.LocalDateTime.Date && day < to.LocalDateTime)
            .Distinct()
            .OrderBy(day => day)
            .Select(day => new DateTimeOffset(day).ToUnixTimeSeconds())
            .ToArray();
    }

    /// <summary>
    /// Returns merged recording spans as flat triples of start, end and 0, clipped to the window.
    /// The window may be at most one day and one minute long.
    /// </summary>
    public IReadOnlyList<long> GetRecordingSegments(int channel, DateTimeOffset from, DateTimeOffset to)
    {
        if (to <= from || to - from > TimeSpan.FromDays(1) + TimeSpan.FromMinutes(1)) throw new InvalidOperationException(Resources.Messages.HV());
        List<long> segments = new List<long>();
        long lastEnd = long.MinValue;
        foreach ((long start, long end) in FindRecordFiles(channel, from, to))
        {
            long clippedStart = Math.Max(start, from.ToUnixTimeSeconds());
            long clippedEnd = Math.Min(end, to.ToUnixTimeSeconds());
            if (clippedEnd <= clippedStart) continue;
            // A file starting within 5 seconds of the previous end extends it; Count - 2 is the
            // end slot of the last triple. Example: 100-200 then 203-300 give [100, 300, 0], while
            // 100-200 then 210-300 give two triples.
            if (segments.Count > 0 && clippedStart <= lastEnd + 5)
            {
                if (clippedEnd > lastEnd)
                {
                    segments[segments.Count - 2] = clippedEnd;
                    lastEnd = clippedEnd;
                }
            }
            else
            {
                segments.Add(clippedStart);
                segments.Add(clippedEnd);
                segments.Add(0L);
                lastEnd = clippedEnd;
            }
        }
        return segments;
    }

    /// <summary>
    /// Prefers the record date range from the system info. When that fails or does not yield two
    /// values, it probes monthly coverage across channels instead.
    /// </summary>
    public IReadOnlyList<long> GetRecordedUnixRanges()
    {
        try
        {
            IReadOnlyList<long>? range = global::d.LanDeviceJson.RecordDateRange(GetConfigNode(Resources.Messages.pb(), SystemInfoCommand), TimeZoneInfo.Local);
            if (range != null && range.Count == 2) return range;
        }
        catch (InvalidOperationException)
        {
        }
        return FindLatestRange();
    }

    /// <summary>
    /// Probes recent months through GetAvailableDays and GetRecordingSegments. It returns an empty
    /// list when nothing is found, and otherwise the range as two Unix times.
    /// </summary>
    private IReadOnlyList<long> FindLatestRange()
    {
        (DateTime, DateTime)? found = global::Devices.DateRangeParser.FindMonthlyCoverage(Channels, new Func<int, DateTimeOffset, DateTimeOffset, IReadOnlyList<long>>(GetAvailableDays), new Func<int, DateTimeOffset, DateTimeOffset, IReadOnlyList<long>>(GetRecordingSegments), DateTime.Now, 8);
        if (found is not { } range) return Array.Empty<long>();
        return new ReadOnlyArrayList<long>(new long[] { new DateTimeOffset(range.Item1).ToUnixTimeSeconds(), new DateTimeOffset(range.Item2).ToUnixTimeSeconds() });
    }

    /// <summary>
    /// Finds the first recording range at or after the given time, searching forward to the
    /// search's maximum date from probe points derived from the local time.
    /// </summary>
    public IReadOnlyList<long> GetRecordRangeUnix(int channel, DateTimeOffset at)
    {
        DateTime local = at.LocalDateTime;
        (DateTime, DateTime)? found = global::D.TimeRangeSearch.FindFirst(
            (DateTime from, DateTime to, int limit) => FindRecordFiles(channel, new DateTimeOffset(from), new DateTimeOffset(to), limit)
                .Take(limit)
                .Select(file => (DateTimeOffset.FromUnixTimeSeconds(file.Start).LocalDateTime, DateTimeOffset.FromUnixTimeSeconds(file.End).LocalDateTime))
                .ToArray(),
            local, global::D.TimeRangeSearch.MaxDate, global::Devices.DateRangeParser.GetForwardProbePoints(local));
        if (found is not { } range) return Array.Empty<long>();
        return new ReadOnlyArrayList<long>(new long[] { new DateTimeOffset(range.Item1).ToUnixTimeSeconds(), new DateTimeOffset(range.Item2).ToUnixTimeSeconds() });
    }

    /// <summary>
    /// Starts playback of a recorded window of at most one day and one minute into the given
    /// window, replacing any running playback. Position, pause state and speed index are reset so
    /// that status starts clean.
    /// </summary>
    public void StartRecording(int channel, DateTimeOffset from, DateTimeOffset to, nint window)
    {
        EnsureLoggedIn();
        EnsureChannel(channel);
        if (to <= from || to - from > TimeSpan.FromDays(1) + TimeSpan.FromMinutes(1)) throw new InvalidOperationException(Resources.Messages.HV());
        if (window == IntPtr.Zero) throw Unsupported();
        Stop();
        // The query carries the 0-based channel, a 0 field and the window bounds as local time
        // text.
        string query = JsonSerializer.Serialize(new StreamSegment<int, int, string, string, string>(channel - 1, 0, FormatTime(from), FormatTime(to), Resources.Messages.U()));
        int handle = 0;
        Interlocked.Exchange(ref videoFrames, 0L);
        decodeStarted = false;
        Interlocked.Exchange(ref playbackPosition, 0L);
        SdkResult response = Call(request => handle = MediaRecordPlayByTime(callbackContext, endpoint, query, window, request), TimeSpan.FromSeconds(20), Resources.Messages.HX(), result => result > 0);
        if (handle <= 0) throw Failure(Resources.Messages.HX(), handle);
        if (response.Result < 0)
        {
            StopMediaPlay(handle);
            throw Failure(Resources.Messages.HX(), response.Result);
        }
        playbackHandle = handle;
        currentChannel = channel;
        playbackStart = from;
        playbackEnd = to;
        paused = false;
        speedIndex = 2;
    }

    private int RequirePlayback()
    {
        if (playbackHandle <= 0) throw new InvalidOperationException(Resources.Messages.jn());
        return playbackHandle;
    }

    /// <summary>
    /// The pause state is stored only after the SDK accepts the call.
    /// </summary>
    public void SetPaused(bool pause)
    {
        if (MediaPause(RequirePlayback(), pause) < 0) throw Failure(pause ? Resources.Messages.aJ() : Resources.Messages.ai(), -1);
        paused = pause;
    }

    /// <summary>
    /// The index is stored only after the SDK accepts the step, so a failed change leaves the
    /// reported rate unchanged.
    /// </summary>
    private void SetSpeedIndex(int index)
    {
        if (SetPlaySpeed(RequirePlayback(), speeds[index].Step) < 0) throw Failure(Resources.Messages.Pa(), -1);
        speedIndex = index;
    }

    public void FastForward()
    {
        SetSpeedIndex(Math.Min(speeds.Length - 1, speedIndex + 1));
    }

    public void DecreaseSpeed()
    {
        SetSpeedIndex(Math.Max(0, speedIndex - 1));
    }

    public void RestoreSpeed()
    {
        SetSpeedIndex(2);
    }

    /// <summary>
    /// Example: for a 10:00 to 11:00 window, fraction 0.5 seeks to 10:30; fractions out of range
    /// are clamped to the ends.
    /// </summary>
    public void SeekToFraction(double fraction)
    {
        SeekToTime(playbackStart + TimeSpan.FromSeconds((playbackEnd - playbackStart).TotalSeconds * Math.Clamp(fraction, 0d, 1d)));
    }

    /// <summary>
    /// Seeks within the window given to StartRecording and sets the position at once, so status
    /// reflects the seek before the next frame message arrives.
    /// </summary>
    public void SeekToTime(DateTimeOffset time)
    {
        int handle = RequirePlayback();
        if (time < playbackStart || time > playbackEnd) throw new InvalidOperationException(Resources.Messages.Ov());
        if (MediaSeekToTime(handle, FormatTime(time)) < 0) throw Failure(Resources.Messages.Ox(), -1);
        Interlocked.Exchange(ref playbackPosition, time.ToUnixTimeSeconds());
    }

    /// <summary>
    /// Uses the same exchange-then-stop pattern as Close.
    /// </summary>
    public void Stop()
    {
        int handle = Interlocked.Exchange(ref playbackHandle, 0);
        if (handle > 0) StopMediaPlay(handle);
    }

    /// <summary>
    /// Returns position, progress, paused, rate, frame count and 0. Progress is the position's
    /// share of the window; for example, start 1000, end 4600 and position 1900 give 900 / 3600 =
    /// 0.25. With no playback, every value is zero except a rate of 1.
    /// </summary>
    public (long, double, bool, double, long, long) GetPlaybackStatus()
    {
        if (playbackHandle <= 0) return (0L, 0d, false, 1d, 0L, 0L);
        long position = Interlocked.Read(ref playbackPosition);
        double total = (playbackEnd - playbackStart).TotalSeconds;
        double progress = total <= 0d || position <= 0L ? 0d : Math.Clamp((position - playbackStart.ToUnixTimeSeconds()) / total, 0d, 1d);
        return (position, progress, paused, speeds[speedIndex].Rate, Interlocked.Read(ref videoFrames), 0L);
    }

    /// <summary>
    /// Exports by playing the recording without a window at the top speed while recording it into a
    /// temp file, then moving the file to path. Progress is taken from frame positions and capped
    /// at 99 until the move succeeds, and 100 is reported last.
    /// </summary>
    public void ExportRecording(int channel, DateTimeOffset from, DateTimeOffset to, string path, Action<int>? reportProgress = null)
    {
        EnsureLoggedIn();
        EnsureChannel(channel);
        if (to <= from) throw new InvalidOperationException(Resources.Messages.HV());
        PathUtil.a(path);
        string file = TempFile(Path.GetExtension(path));
        string query = JsonSerializer.Serialize(new StreamSegment<int, int, string, string, string>(channel - 1, 0, FormatTime(from), FormatTime(to), Resources.Messages.U()));
        int handle = 0;
        // Reset before the request, so a stale state from a previous export cannot end this one.
        downloadResult = int.MinValue;
        Interlocked.Exchange(ref playbackPosition, 0L);
        SdkResult response = Call(request => handle = MediaRecordPlayByTime(callbackContext, endpoint, query, IntPtr.Zero, request), TimeSpan.FromSeconds(20), Resources.Messages.Ol(), result => result > 0);
        if (handle <= 0) throw Failure(Resources.Messages.Ol(), handle);
        // Stored so that the callback can recognise media state messages from this handle and set
        // downloadResult.
        downloadHandle = handle;
        try
        {
            if (response.Result < 0) throw Failure(Resources.Messages.Ol(), response.Result);
            if (StartRecord(handle, file) < 0) throw Failure(Resources.Messages.Ol(), -1);
            SetPlaySpeed(handle, speeds[speeds.Length - 1].Step);
            // Kept at 1 or more so the progress division stays finite.
            double total = Math.Max(1d, (to - from).TotalSeconds);
            DateTime lastProgress = DateTime.UtcNow;
            long lastPosition = -1L;
            // The loop ends when the callback reports a final state or the position reaches the
            // end. It throws when cancelled, or after 30 seconds without any position change.
            while (downloadResult == int.MinValue)
            {
                if (downloadCancelled)
                {
                    StopRecord(handle);
                    throw new InvalidOperationException(Resources.Messages.pC());
                }
                Thread.Sleep(300);
                long position = Interlocked.Read(ref playbackPosition);
                if (position != lastPosition)
                {
                    lastPosition = position;
                    lastProgress = DateTime.UtcNow;
                    // Example: with from at 1000, to at 4600 and position 2800, it reports (1800 /
                    // 3600) * 100 = 50.
                    if (position > 0L && reportProgress != null)
                        reportProgress((int)Math.Clamp((position - from.ToUnixTimeSeconds()) / total * 100d, 0d, 99d));
                }
                if (position >= to.ToUnixTimeSeconds()) break;
                if (DateTime.UtcNow - lastProgress > TimeSpan.FromSeconds(30)) throw new InvalidOperationException(Resources.Messages.pc());
            }
            // Recording is stopped before the result and file checks below.
            StopRecord(handle);
            // A stopped or negative final state from the callback becomes an error; a finished
            // state with a non-negative value continues.
            if (downloadResult != int.MinValue && downloadResult < 0) throw Failure(Resources.Messages.Ol(), downloadResult);
            // A missing or empty file fails even when the SDK reported success.
            if (!File.Exists(file) || new FileInfo(file).Length == 0L) throw new InvalidOperationException(Resources.Messages.pD());
            if (downloadCancelled) throw new InvalidOperationException(Resources.Messages.pC());
            MoveInto(file, path);
            reportProgress?.Invoke(100);
        }
        finally
        {
            // Runs on every path: it stops the download stream, deletes any temp file left unmoved
            // and clears the cancel flag for the next export.
            StopMediaPlay(Interlocked.Exchange(ref downloadHandle, 0));
            if (File.Exists(file)) File.Delete(file);
            downloadCancelled = false;
        }
    }

    /// <summary>
    /// Only sets a flag; ExportRecording notices it within one 300 ms poll.
    /// </summary>
    public void CancelDownload()
    {
        downloadCancelled = true;
    }

    /// <summary>
    /// Sends the time as local time text in the shared format.
    /// </summary>
    public void SetDeviceTime(DateTimeOffset time)
    {
        EnsureLoggedIn();
        SdkResult result = Call(request => DevSynTime(callbackSlot, endpoint, FormatTime(time), request), TimeSpan.FromSeconds(12), Resources.Messages.Pg());
        if (result.Result < 0) throw Failure(Resources.Messages.Pg(), result.Result);
    }

    public void SetChannelName(int channel, string name)
    {
        throw Unsupported();
    }

    public string GetChannelsJson2()
    {
        EnsureLoggedIn();
        IReadOnlyList<global::D.RecordEntry> entries = global::d.LanDeviceJson.Channels(GetConfigNode(Resources.Messages.pd(), ChannelConfigCommand), ReadChannelNames(), GetChannels());
        IReadOnlyList<global::D.SlotListItem> slots = Array.Empty<global::D.SlotListItem>();
        try
        {
            slots = global::d.LanDeviceJson.FoundDevices(GetConfigNode(Resources.Messages.pE(), ChannelConfigCommand), false);
        }
        catch (InvalidOperationException)
        {
        }
        return JsonSerializer.Serialize<IReadOnlyList<global::b.SlotSummary>>(global::d.LanDeviceJson.ChannelsWithFound(entries, slots));
    }

    public string GetLineupJson(bool refresh)
    {
        throw Unsupported();
    }

    public bool TakePendingFlag() => false;

    public string GetStatus()
    {
        throw Unsupported();
    }

    public void ApplySettings(string json)
    {
        throw Unsupported();
    }

    public string GetChannelsJson()
    {
        throw Unsupported();
    }

    public void ApplyEnabledChannels(string json)
    {
        throw Unsupported();
    }

    public string GetDeviceInfoJson()
    {
        throw Unsupported();
    }

    public void ApplyConfig(string json)
    {
        throw Unsupported();
    }

    public void WriteUnsupported(string json)
    {
        throw Unsupported();
    }

    public byte[] ExportVideo(int channel, DateTimeOffset at, bool highQuality)
    {
        throw Unsupported();
    }

    public string GetDeviceStatusJson()
    {
        return JsonSerializer.Serialize(new global::D.StatusJson.ProtocolOptions(false, false, Resources.Messages.MG(), false));
    }

    public string RunProbeScan(string target, Action<int> progress)
    {
        throw Unsupported();
    }

    /// <summary>
    /// Handles three kinds of key. The channel-name key reads the names fresh, and the storage key
    /// summarises system info. Any other key is mapped to parameter names, which are read and
    /// turned into a response. Unknown keys and raw reads throw Unsupported.
    /// </summary>
    public string GetChannelValue(string key, int channel = 1, bool raw = false)
    {
        EnsureLoggedIn();
        if (raw) throw Unsupported();
        if (key == Resources.Messages.EE())
        {
            EnsureChannel(channel);
            channelNames = ReadChannelNames();
            return new JsonObject { [Resources.Messages.Do()] = channelNames.ElementAtOrDefault(channel - 1) ?? Resources.Messages.U() }.ToJsonString();
        }
        if (key == Resources.Messages.EI())
            return global::d.LanDeviceJson.SummaryStorage(GetConfigNode(Resources.Messages.pb(), SystemInfoCommand)).ToJsonString();
        string[] names = global::d.LanDeviceJson.Parameters(key) ?? throw Unsupported();
        // Only parameter names that contain the marker string are per-channel, so only then is the
        // channel checked.
        if (names.Any(name => name.Contains(Resources.Messages.qW(), StringComparison.Ordinal))) EnsureChannel(channel);
        return global::d.LanDeviceJson.Request(key, ReadConfigs(names, channel)).ToJsonString();
    }

    public IReadOnlyDictionary<string, string> GetLabels(IReadOnlyList<LabelRequest> requests)
    {
        return new Dictionary<string, string>();
    }

    /// <summary>
    /// Writes a config value. A channel name is set by rewriting the whole names array. Other keys
    /// read the current parameters, let ApplyParameters change them and write each changed one. The
    /// method then polls for up to 15 seconds until a re-read matches what was written.
    /// </summary>
    public void SetDeviceConfig(string key, int channel, string json)
    {
        EnsureLoggedIn();
        JsonNode value = global::d.JsonNodeParser.Parse(json) ?? throw new InvalidOperationException(Resources.Messages.MX());
        if (key == Resources.Messages.EE())
        {
            EnsureChannel(channel);
            string name = global::d.LanDeviceJson.AsText(value[Resources.Messages.Do()]).Trim();
            // Names must be 1 to 63 characters after trimming.
            if (name.Length > 63 || name.Length == 0) throw new ArgumentException(Resources.Messages.pe());
            JsonArray names = new JsonArray(ReadChannelNames().Select(item => (JsonNode)item).ToArray());
            while (names.Count < Channels) names.Add(Resources.Messages.U());
            names[channel - 1] = name;
            SetConfig(Resources.Messages.Dm(), names.ToJsonString(), NamesSetCommand);
            channelNames = ReadChannelNames();
            return;
        }
        string[] keys = global::d.LanDeviceJson.Parameters(key) ?? throw Unsupported();
        if (keys.Any(name => name.Contains(Resources.Messages.qW(), StringComparison.Ordinal))) EnsureChannel(channel);
        Dictionary<string, JsonNode> current = ReadConfigs(keys, channel);
        IReadOnlyList<string> changed = global::d.LanDeviceJson.ApplyParameters(key, value, current, channel, Channels, protocolVersion);
        foreach (string name in changed)
            SetConfig(global::d.LanDeviceJson.WithParameter(name, channel), current[name].ToJsonString(), ConfigSetCommand);
        // If nothing changed, nothing was written and there is nothing to wait for.
        if (changed.Count == 0) return;
        string expected = global::d.LanDeviceJson.Request(key, current).ToJsonString();
        Stopwatch watch = Stopwatch.StartNew();
        // Returns after the timeout even if the device never matches; no error is raised.
        while (watch.Elapsed < TimeSpan.FromSeconds(15) && global::d.LanDeviceJson.Request(key, ReadConfigs(keys, channel)).ToJsonString() != expected)
            Thread.Sleep(1000);
    }

    /// <summary>
    /// Reads every parameter for the channel; a missing node throws Unsupported rather than leaving
    /// a gap.
    /// </summary>
    private Dictionary<string, JsonNode> ReadConfigs(string[] keys, int channel)
    {
        return keys.ToDictionary(key => key, key => GetConfigNode(global::d.LanDeviceJson.WithParameter(key, channel), ChannelConfigCommand) ?? throw Unsupported());
    }

    /// <summary>
    /// Like GetSysConfigText, but it maps the unsupported code to Unsupported and returns the node
    /// under the requested name, or null when that node is absent.
    /// </summary>
    private JsonNode? GetConfigNode(string name, int command)
    {
        SdkResult result = Call(request => DevGetSysConfig(callbackSlot, endpoint, name, command, 8000, request), TimeSpan.FromSeconds(12), Resources.Messages.Es());
        if (result.Result == UnsupportedResult) throw Unsupported();
        if (result.Result < 0) throw Failure(Resources.Messages.Es(), result.Result);
        return global::d.JsonNodeParser.Parse(result.Data ?? Resources.Messages.U())?[name];
    }

    /// <summary>
    /// Writes one named config with an 8 second device timeout; negative results throw, and the
    /// unsupported code throws Unsupported.
    /// </summary>
    private void SetConfig(string name, string json, int command)
    {
        SdkResult result = Call(request => DevSetSysConfig(callbackSlot, endpoint, name, json, command, 8000, request), TimeSpan.FromSeconds(15), Resources.Messages.EV());
        if (result.Result == UnsupportedResult) throw Unsupported();
        if (result.Result < 0) throw Failure(Resources.Messages.EV(), result.Result);
    }

    /// <summary>
    /// Reads log entries for the window in up to 20 pages, stopping early once limit records are
    /// collected, and returns the newest limit entries.
    /// </summary>
    public string GetSamplesJson(DateTimeOffset from, DateTimeOffset to, int limit = 200)
    {
        EnsureLoggedIn();
        List<global::D.EventRecord> records = new List<global::D.EventRecord>();
        int offset = 0;
        for (int page = 0; page < 20 && records.Count < limit; page++)
        {
            string query = JsonSerializer.Serialize(new LogRange<string, string, int, string>(FormatTime(from), FormatTime(to), offset, Resources.Messages.pF()));
            SdkResult result = Call(request => SendCmd(callbackSlot, endpoint, -1, Resources.Messages.pG(), query, Encoding.UTF8.GetByteCount(query), LogQueryCommand, 8000, request), TimeSpan.FromSeconds(12), Resources.Messages.pf());
            if (result.Result == UnsupportedResult) throw Unsupported();
            if (result.Result < 0) throw Failure(Resources.Messages.pf(), result.Result);
            JsonArray? list = global::d.JsonNodeParser.Parse(result.Data ?? Resources.Messages.U())?[Resources.Messages.pG()] as JsonArray;
            IReadOnlyList<global::D.EventRecord> found = global::d.LanDeviceJson.LogEntries(list);
            if (found.Count == 0) break;
            records.AddRange(found);
            // The next page starts after the highest value of a numeric field in this page's
            // entries. Example: values 0 to 31 at offset 0 move the offset to 32. If the highest
            // value is below offset + 1, paging stops, so the same page is not fetched again.
            int last = list!.Select(node => (int?)(int)global::d.LanDeviceJson.AsNumber(node?[Resources.Messages.qw()])).Max().GetValueOrDefault(offset);
            if (last < offset + 1) break;
            offset = last + 1;
        }
        return JsonSerializer.Serialize(records.OrderByDescending(record => record.Time).Take(limit).ToArray());
    }

    public void Reboot()
    {
        EnsureLoggedIn();
        // A reboot is a config write of a small action object; its result only confirms that the
        // device accepted the request.
        SetConfig(Resources.Messages.pg(), JsonSerializer.Serialize(new ActionWrapper<string>(Resources.Messages.pH())), RebootCommand);
    }

    public void SetStreaming(bool enabled)
    {
        throw Unsupported();
    }

    public void StartUnsupported(string target, Action<int> progress)
    {
        throw Unsupported();
    }

    /// <summary>
    /// Finds the storage slot whose name matches, then sends one upgrade command for each part with
    /// a positive count. Each command is allowed 120 seconds on the device and 130 seconds locally,
    /// and progress runs from 0 to 100.
    /// </summary>
    public void RunFirmwareUpdate(string name, Action<int> progress)
    {
        EnsureLoggedIn();
        JsonArray slots = GetConfigNode(Resources.Messages.pb(), SystemInfoCommand) as JsonArray ?? throw Unsupported();
        // With no match, FirstOrDefault yields position 0, so the check below compares slot 0's
        // name again and throws when it differs.
        int index = slots.Select((node, position) => (node, position))
            .FirstOrDefault(pair => global::d.LanDeviceJson.AsText(pair.node?[Resources.Messages.ph()]) == name.Trim()).position;
        if (index < 0 || index >= slots.Count || global::d.LanDeviceJson.AsText(slots[index]?[Resources.Messages.ph()]) != name.Trim())
            throw new InvalidOperationException(Resources.Messages.MI());
        JsonArray parts = slots[index]?[Resources.Messages.pI()] as JsonArray ?? new JsonArray();
        int[] pending = parts.Select((node, position) => (node, position))
            .Where(pair => global::d.LanDeviceJson.AsNumber(pair.node?[Resources.Messages.qX()]) > 0L)
            .Select(pair => pair.position)
            .ToArray();
        if (pending.Length == 0) throw new InvalidOperationException(Resources.Messages.pi());
        progress(0);
        for (int step = 0; step < pending.Length; step++)
        {
            string command = JsonSerializer.Serialize(new ActionRecord<string, int, int, string>(Resources.Messages.pJ(), pending[step], index, Resources.Messages.pj()));
            SdkResult result = Call(request => DevSetSysConfig(callbackSlot, endpoint, Resources.Messages.qx(), command, UpgradeCommand, 120000, request), TimeSpan.FromSeconds(130), Resources.Messages.Mi());
            if (result.Result == UnsupportedResult) throw Unsupported();
            if (result.Result < 0) throw Failure(Resources.Messages.Mi(), result.Result);
            // Example: three parts report 33, 66 and 100 through integer division.
            progress((step + 1) * 100 / pending.Length);
        }
    }

    /// <summary>
    /// Refreshes channel state first, which also updates channelNames, used for the entries.
    /// </summary>
    public string GetDeviceInfoJson2()
    {
        EnsureLoggedIn();
        IReadOnlyList<global::D.ChannelInfo> channels = GetChannels();
        return JsonSerializer.Serialize<IReadOnlyList<global::D.RecordEntry>>(global::d.LanDeviceJson.Channels(GetConfigNode(Resources.Messages.pd(), ChannelConfigCommand), channelNames, channels));
    }

    public string GetUsersJson()
    {
        throw Unsupported();
    }

    /// <summary>
    /// Merges two channel-list answers. The plain request is required; the second, sent wrapped in
    /// a protocol object, is optional and its entries are flagged with true.
    /// </summary>
    public string GetChannelListJson()
    {
        EnsureLoggedIn();
        IReadOnlyList<global::D.SlotListItem> listed = global::d.LanDeviceJson.FoundDevices(SendChannelCommand(Resources.Messages.pK()), false);
        IReadOnlyList<global::D.SlotListItem> extra = Array.Empty<global::D.SlotListItem>();
        try
        {
            extra = global::d.LanDeviceJson.FoundDevices(SendChannelCommand(JsonSerializer.Serialize(new ProtocolWrapper<string>(Resources.Messages.eL()))), true);
        }
        catch (InvalidOperationException)
        {
        }
        return JsonSerializer.Serialize<IReadOnlyList<global::D.SlotListItem>>(global::D.FoundDevices.MergeDuplicates(listed.Concat(extra)));
    }

    /// <summary>
    /// Points a channel at the endpoint in mode, waits up to 15 seconds for it to come online, then
    /// names it. It returns null when the name reads back as requested and a message string
    /// otherwise; never coming online within the wait is not an error.
    /// </summary>
    public string? ApplyConfig(global::D.ScheduleMode mode)
    {
        EnsureLoggedIn();
        EnsureChannel(mode.Slot);
        global::D.SlotWriter.ValidateEndpoint(CaltaRio.Core.CameraTransport.XCloud, mode);
        // Per-channel config names wrap the 0-based slot between a prefix and a suffix.
        string name = $"{Resources.Messages.pk()}{mode.Slot - 1}{Resources.Messages.pL()}";
        JsonNode config = GetConfigNode(name, ChannelConfigCommand) ?? throw Unsupported();
        // The account template is the first entry of the account array of the first channel that
        // has one.
        JsonNode? current = (GetConfigNode(Resources.Messages.pd(), ChannelConfigCommand) as JsonArray)?
            .Select(node => (node?[Resources.Messages.pl()] as JsonArray)?.FirstOrDefault())
            .FirstOrDefault(node => node != null);
        global::d.LanDeviceJson.WriteEndpoint(config, current, mode);
        SetConfig(name, config.ToJsonString(), ConfigSetCommand);
        Stopwatch watch = Stopwatch.StartNew();
        while (watch.Elapsed < TimeSpan.FromSeconds(15))
        {
            global::D.ChannelInfo? channel = GetChannels().FirstOrDefault(item => item.Number == mode.Slot);
            if (channel != null && channel.Online) break;
            Thread.Sleep(1000);
        }
        try
        {
            SetDeviceConfig(Resources.Messages.EE(), mode.Slot, new JsonObject { [Resources.Messages.Do()] = mode.Name.Trim() }.ToJsonString());
            return ReadChannelNames().ElementAtOrDefault(mode.Slot - 1) == mode.Name.Trim() ? null : Resources.Messages.Mk();
        }
        catch (Exception exception) when (exception is InvalidOperationException || exception is ArgumentException)
        {
            return Resources.Messages.Mk();
        }
    }

    /// <summary>
    /// Sets the password field on the first account entry of the channel's config and writes the
    /// config back; a config without an account object throws.
    /// </summary>
    public void SetPassword(global::D.PasswordRequest request)
    {
        EnsureLoggedIn();
        EnsureChannel(request.Slot);
        string name = $"{Resources.Messages.pk()}{request.Slot - 1}{Resources.Messages.pL()}";
        JsonNode config = GetConfigNode(name, ChannelConfigCommand) ?? throw Unsupported();
        if ((config[Resources.Messages.pl()] as JsonArray)?.FirstOrDefault() is not JsonObject account)
            throw new InvalidOperationException(Resources.Messages.ML());
        account[Resources.Messages.pM()] = request.Password;
        SetConfig(name, config.ToJsonString(), ConfigSetCommand);
    }

    /// <summary>
    /// Clears the endpoint in the channel's config and writes the config back.
    /// </summary>
    public void StartPlayback(int channel)
    {
        EnsureLoggedIn();
        EnsureChannel(channel);
        string name = $"{Resources.Messages.pk()}{channel - 1}{Resources.Messages.pL()}";
        JsonNode config = GetConfigNode(name, ChannelConfigCommand) ?? throw Unsupported();
        global::d.LanDeviceJson.ClearEndpoint(config);
        SetConfig(name, config.ToJsonString(), ConfigSetCommand);
    }

    public string GetLabels(IReadOnlyList<global::D.RecordRange> ranges)
    {
        throw Unsupported();
    }

    public string GetStatusJson()
    {
        throw Unsupported();
    }

    public void ApplyOverride(bool enabled)
    {
        throw Unsupported();
    }

    public void SaveChannelMapping(global::c.DeviceSetting setting)
    {
        throw Unsupported();
    }

    public void SetTunerCount(string value)
    {
        throw Unsupported();
    }

    public string RegisterDevice(string serial, string user, string password)
    {
        throw Unsupported();
    }

    /// <summary>
    /// Serialises the users read from the user config.
    /// </summary>
    public string ListUsers()
    {
        EnsureLoggedIn();
        return JsonSerializer.Serialize<IReadOnlyList<global::C.UserEntry>>(global::d.LanDeviceJson.Users(GetConfigNode(Resources.Messages.pm(), UsersCommand)));
    }

    public string GetUserDetails(global::C.SensorState user)
    {
        throw Unsupported();
    }

    public void AddUser(global::C.SensorState user)
    {
        throw Unsupported();
    }

    public void RemoveUser(global::C.SensorState user)
    {
        throw Unsupported();
    }

    public void ChangePassword(global::C.SensorState user)
    {
        throw Unsupported();
    }

    public void UpdateUser(global::C.SensorState user)
    {
        throw Unsupported();
    }

    public void SetUserRights(global::C.SensorState user)
    {
        throw Unsupported();
    }

    private static InvalidOperationException Unsupported()
    {
        return new InvalidOperationException(Resources.Messages.pN());
    }

    /// <summary>
    /// The message contains the action and the absolute code, so -70119 and 70119 read the same.
    /// The detail comes from the result-code table, looked up with that same text, with a default
    /// for unknown codes.
    /// </summary>
    private static InvalidOperationException Failure(string action, int code)
    {
        string detail = global::b.ResultCodes.Explain($"{Resources.Messages.pn()}{action}{Resources.Messages.an()}{Math.Abs(code)}") ?? Resources.Messages.pO();
        return new InvalidOperationException($"{Resources.Messages.pn()}{action}{Resources.Messages.an()}{Math.Abs(code)}{Resources.Messages.cp()}{detail}");
    }

    /// <summary>
    /// Login sets endpoint, and calls that reach the device reject a zero-length one.
    /// </summary>
    private void EnsureLoggedIn()
    {
        if (endpoint.Length == 0) throw new InvalidOperationException(Resources.Messages.Dh());
    }

    /// <summary>
    /// Channels are 1-based and bounded by the count set at login.
    /// </summary>
    private void EnsureChannel(int channel)
    {
        if (channel < 1 || channel > Channels) throw new InvalidOperationException(Resources.Messages.Pj());
    }

    /// <summary>
    /// Sends one request and blocks for its reply. The reply slot is registered before sending, so
    /// an immediate callback is not missed. The send result must pass accepted, which by default
    /// means non-negative, and a rejected send of 0 is reported as -1. A timeout throws, and the
    /// slot is removed in every case.
    /// </summary>
    private static SdkResult Call(Func<int, int> send, TimeSpan timeout, string action, Func<int, bool>? accepted = null)
    {
        int request = NextRequestId();
        TaskCompletionSource<SdkResult> reply = new TaskCompletionSource<SdkResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        pendingReplies[request] = reply;
        try
        {
            int sent = send(request);
            if (!(accepted ?? (result => result >= 0))(sent)) throw Failure(action, sent == 0 ? -1 : sent);
            if (!reply.Task.Wait(timeout)) throw new InvalidOperationException(Resources.Messages.pn() + action + Resources.Messages.po());
            return reply.Task.Result;
        }
        finally
        {
            pendingReplies.TryRemove(request, out _);
        }
    }

    /// <summary>
    /// Interlocked, so concurrent sessions never get the same request id.
    /// </summary>
    private static int NextRequestId() => Interlocked.Increment(ref nextRequestSlot);

    /// <summary>
    /// Runs on SDK threads. Messages with a known session context update that session's counters
    /// and promise. Reply messages are then matched to waiting calls by request id, whatever their
    /// context. Catching every exception and returning 0 keeps managed errors from unwinding into
    /// native code.
    /// </summary>
    private static int OnNativeMessage(int sender, int message, int result, int param2, int param3, nint text, nint data, long sequence, int requestId, nint context, nint reserved)
    {
        try
        {
            if (context != IntPtr.Zero && sessions.TryGetValue(context.ToInt64(), out LanCameraSession? session))
            {
                switch (message)
                {
                    case VideoFrameMessage:
                        Interlocked.Increment(ref session.videoFrames);
                        // param2 carries the frame time; 0 keeps the last known position.
                        if (param2 > 0) Interlocked.Exchange(ref session.playbackPosition, param2);
                        break;
                    case MediaStateMessage:
                        // Finished and stopped states from the download handle end an export:
                        // finished stores param2 and stopped stores -1. Every other state message
                        // updates decodeStarted.
                        if (session.downloadHandle > 0 && sender == session.downloadHandle && result == StateFinished)
                            session.downloadResult = param2;
                        else if (session.downloadHandle > 0 && sender == session.downloadHandle && result == StateStopped)
                            session.downloadResult = -1;
                        else
                            session.decodeStarted = result == StateDecoding || session.decodeStarted && result != StateStopped;
                        break;
                    case RecordPlayDataMessage:
                        Interlocked.Increment(ref session.nativeCallbacks);
                        break;
                    case SnapDoneMessage:
                        session.snapPromise?.TrySetResult(result);
                        break;
                }
            }
            if (message == BinaryReplyMessage && pendingReplies.TryGetValue(requestId, out TaskCompletionSource<SdkResult>? binary))
            {
                // Bytes are copied only for a successful reply with a positive length and a data
                // pointer; otherwise the result carries no bytes.
                byte[]? bytes = result >= 0 && param2 > 0 && data != IntPtr.Zero ? new byte[param2] : null;
                if (bytes != null) Marshal.Copy(data, bytes, 0, param2);
                binary.TrySetResult(new SdkResult(result, param2, param3, null, null, bytes));
            }
            bool isReply = message is Reply12001 or Reply12002 or Reply12004 or Reply12101 or Reply12102 or Reply12103 or Reply12104 or Reply12105 or Reply12120;
            if (isReply && pendingReplies.TryGetValue(requestId, out TaskCompletionSource<SdkResult>? reply))
            {
                bool carriesData = message is Reply12001 or Reply12101 or Reply12103 or Reply12105 or Reply12120;
                // Data is read only for a non-negative result. Two message codes give their length
                // in param2 and have trailing NULs trimmed; the others are read up to the first
                // NUL.
                string? payload = carriesData && data != IntPtr.Zero && result >= 0
                    ? (message is Reply12103 or Reply12120) && param2 > 0 ? Marshal.PtrToStringUTF8(data, param2).TrimEnd('\0') : Marshal.PtrToStringUTF8(data)
                    : null;
                bool carriesText = message is Reply12101 or Reply12103 or Reply12120;
                string? description = carriesText && text != IntPtr.Zero ? Marshal.PtrToStringUTF8(text) : null;
                reply.TrySetResult(new SdkResult(result, param2, param3, description, payload, null));
            }
        }
        catch (Exception)
        {
        }
        return 0;
    }

    /// <summary>
    /// Blank text, text that does not parse and JSON that is not an object all give null; trailing
    /// NULs from native buffers are stripped before parsing.
    /// </summary>
    private static JsonObject? ParseObject(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            return global::d.JsonNodeParser.Parse(json.TrimEnd('\0')) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static int ReadInt(JsonObject? node, string key)
    {
        // Non-integer values, including fractions and strings, read as 0.
        if (!(node?[key] is JsonValue value && value.TryGetValue(out int number))) return 0;
        return number;
    }

    private static string ReadString(JsonObject? node, string key) => node?[key]?.ToString().Trim() ?? Resources.Messages.U();

    /// <summary>
    /// ASCII paths pass unchanged. Other paths are replaced by their short form when the file
    /// system provides one that is all ASCII; otherwise construction fails.
    /// </summary>
    private static string ToAsciiPath(string path)
    {
        if (path.All(character => character < 128)) return path;
        StringBuilder shortPath = new StringBuilder(1024);
        if (GetShortPathName(path, shortPath, shortPath.Capacity) > 0 && shortPath.ToString().All(character => character < 128))
            return shortPath.ToString();
        throw new InvalidOperationException(Resources.Messages.pP());
    }

    // Keeps managed console output on the real stdout while the native
    // library's own stdout writes go to the null device.
    private static void SilenceNativeStdout()
    {
        // When standard output is absent or invalid, nothing is changed.
        nint output = GetStdHandle(-11);
        if (output == IntPtr.Zero || output == new IntPtr(-1)) return;
        nint process = GetCurrentProcess();
        // Console output gets its own duplicate of the original handle, so it keeps reaching the
        // real output after the standard handle is swapped below.
        if (!DuplicateHandle(process, output, process, out nint outputCopy, 0, false, 2)) return;
        Console.Out.Flush();
        // A buffer size of 1 and AutoFlush make console writes immediate, and the encoding writes
        // no byte order mark.
        Console.SetOut(new StreamWriter(new FileStream(new SafeFileHandle(outputCopy, ownsHandle: true), FileAccess.Write, 1), new UTF8Encoding(false)) { AutoFlush = true });
        nint nul = CreateFile(Resources.Messages.pp(), 0x40000000 /* GENERIC_WRITE */, 3, IntPtr.Zero, 3 /* OPEN_EXISTING */, 0, IntPtr.Zero);
        if (nul == new IntPtr(-1)) return;
        // The Win32 standard handle is replaced first, and a separate handle is then opened for
        // the C runtime descriptor.
        SetStdHandle(-11, nul);
        nint crtNul = CreateFile(Resources.Messages.pp(), 0x40000000 /* GENERIC_WRITE */, 3, IntPtr.Zero, 3 /* OPEN_EXISTING */, 0, IntPtr.Zero);
        if (crtNul == new IntPtr(-1)) return;
        int descriptor = OpenOsfHandle(crtNul, 1);
        // Copying the new descriptor over the runtime's output descriptor redirects writes made
        // through the C runtime as well as those made through the Win32 handle.
        if (descriptor >= 0) Dup2(descriptor, 1);
    }

    /// <summary>
    /// Tears down in order: it stops any move and streams, disposes the frame sibling and render
    /// window, unregisters the callback, drops out of sessions, and logs out only if this instance
    /// is an owner. Siblings never log out, so the owner's login stays valid for them.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        StopMove();
        Close();
        Stop();
        lock (frameGate)
        {
            idleTimer?.Dispose();
            idleTimer = null;
            LanCameraSession? child = frameSession;
            frameSession = null;
            // Disposed synchronously here, unlike in ReleaseFrameSession, so no sibling outlives
            // this instance.
            child?.Dispose();
        }
        renderWindow?.Dispose();
        renderWindow = null;
        if (callbackContext > 0) UnRegister(callbackContext);
        sessions.TryRemove(sessionId, out _);
        if (owner == null && endpoint.Length > 0)
        {
            DevLogout(endpoint);
            // A short pause after logout, before the instance count drops.
            Thread.Sleep(300);
        }
        lock (initGate) liveInstances--;
    }

    /// <summary>
    /// Logs in through the shared callback slot, so the reply is matched by request id.
    /// </summary>
    private int RequestLogin(int request) => DevLogin(callbackSlot, endpoint, request);

    /// <summary>Sends a channel-list request with <paramref name="data"/> and returns the parsed answer.</summary>
    private JsonNode? SendChannelCommand(string data)
    {
        // Sends the data with its UTF-8 byte length and returns the whole parsed reply rather than
        // a named sub-node.
        SdkResult result = Call(request => SendCmd(callbackSlot, endpoint, -1, Resources.Messages.ChannelListRequest(), data, Encoding.UTF8.GetByteCount(data), ChannelListCommand, 8000, request), TimeSpan.FromSeconds(12), Resources.Messages.ChannelListRequest());
        if (result.Result == UnsupportedResult) throw Unsupported();
        if (result.Result < 0) throw Failure(Resources.Messages.ChannelListRequest(), result.Result);
        return global::d.JsonNodeParser.Parse(result.Data ?? Resources.Messages.U());
    }
}
