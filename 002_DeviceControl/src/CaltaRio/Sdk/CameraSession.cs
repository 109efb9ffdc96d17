/*
 * Wraps the Hikvision HCNetSDK native library as an IPlaybackSource. It loads the DLL from a given
 * runtime folder and logs in to one recorder, then drives live preview, frame capture, PTZ moves
 * and presets, archive search, time-based playback and download, the device clock and the weekly
 * recording schedule through native exports looked up by name at each call. SDK initialisation and
 * cleanup are reference-counted across instances under a static lock, so Login must follow
 * construction and Dispose ends the session. Live and playback streams feed one shared callback
 * that counts frames and, when a caller is waiting, turns the next frame into a BMP. Sessions made
 * by WithDataCallback reuse the owner's login and leave logout and SDK cleanup to the owner; many
 * interface members simply throw the shared Unsupported error.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using DeviceControl;
using c;
using C;
using D;
using d;

namespace CaltaRio.Sdk;

/// <summary>
/// One instance holds one login (userId) and at most one live handle, one playback handle and one
/// download handle at a time.
/// </summary>
public sealed class CameraSession : IPlaybackSource, IDisposable
{
    /// <summary>
    /// Byte sizes of the fixed-layout native structures that this class fills and reads by offset.
    /// </summary>
    private const int LoginInfoSize = 788, TimeConfigSize = 288, ChannelEntrySize = 84, FindConditionSize = 136, FindResultSize = 448, PlaybackConditionSize = 312;
    /// <summary>
    /// PresetBufferSize is 4 + 256 × 36 = 9220: a count followed by 256 preset entries. The Play*
    /// values are the command codes passed to ControlPlayback.
    /// </summary>
    private const int PreviewInfoSize = 288, PresetBufferSize = 9220, PlayPause = 1, PlayResume = 2, PlayGetTime = 3, PlaySetTime = 4, PlaySetSpeed = 6;
    /// <summary>
    /// Counts live top-level sessions in the process, so NET_DVR_Init runs only for the first and
    /// NET_DVR_Cleanup only when the last one is disposed.
    /// </summary>
    private static int sdkUsers;
    /// <summary>
    /// Each day block is 8 + 8 × 132 = 1064 bytes: a weekday and a range count, followed by eight
    /// 132-byte range slots.
    /// </summary>
    private const int GetRecordPlanCommand = 270, SetRecordPlanCommand = 271, RecordPlanSize = 8984, RecordPlanHeaderSize = 48, DayBlockSize = 1064, RangeBlockSize = 132;
    private static readonly object SdkLock = new();
    /// <summary>
    /// Ordered from slowest to fastest. Index 2 (code 9, ×1) is normal speed, and the speed
    /// controls only move one index at a time.
    /// </summary>
    private static readonly (int Code, double Multiplier)[] SpeedSteps =
        [(7, .25), (8, .5), (9, 1), (10, 2), (11, 4), (12, 8), (13, 16)];
    /// <summary>
    /// owner is null for sessions built by the public constructor and set for those made by
    /// WithDataCallback, which changes what Dispose releases.
    /// </summary>
    private readonly nint library; private readonly CameraSession? owner; private readonly Action<nint, int> receiver;
    /// <summary>
    /// A zero handle means that stream is not open. currentChannel starts at 1 and is the channel
    /// StopMove targets. speedIndex 2 selects the ×1 step.
    /// </summary>
    private nint userId, liveHandle, playbackHandle, downloadHandle; private int currentChannel = 1, speedIndex = 2, recordingChannel;
    private bool paused, recording, disposed; private DateTimeOffset playbackStart, playbackEnd;
    private IReadOnlyList<(int Number, bool Recording, int Type, string Name)> channelList = [];
    /// <summary>
    /// The callback delegate is kept in a field so it stays reachable for as long as native code
    /// holds its function pointer.
    /// </summary>
    private readonly FrameWaiter frameWaiter = new(); private readonly FrameCallbackFn frameCallback; private long callbackCount;
    [DllImport("kernel32.dll")] private static extern bool SetDefaultDllDirectories(uint flags);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern nint AddDllDirectory(string path);
    /// <summary>
    /// The runtime folder must contain HCNetSDK.dll and its dependencies.
    /// </summary>
    public CameraSession(string runtime, Action<nint, int> receive)
    {
        receiver = receive;
        runtime = Path.GetFullPath(runtime);
        // Sets the default DLL search directories and adds the runtime folder to them. A zero
        // cookie from AddDllDirectory means the folder could not be added, and construction stops
        // there.
        SetDefaultDllDirectories(0x1000); if (AddDllDirectory(runtime) == 0) throw new InvalidOperationException("Unable to isolate the Hikvision runtime.");
        // Changes the process-wide current directory, which affects every relative path resolved
        // later anywhere in the process.
        Directory.SetCurrentDirectory(runtime);
        library = NativeLibrary.Load(Path.Combine(runtime, "HCNetSDK.dll"));
        // Only the first session configures the libraries and calls NET_DVR_Init, then sets a 5000
        // ms connect timeout with one attempt. Later sessions only raise the count.
        lock (SdkLock) { if (sdkUsers == 0) { NativeBindings.ConfigureLibraries(library, runtime); if (Function<InitializeFn>("NET_DVR_Init")() == 0) throw SdkError("NET_DVR_Init"); Function<SetTimeoutFn>("NET_DVR_SetConnectTime")(5000, 1); } sdkUsers++; }
        frameCallback = new(OnLiveFrame);
    }
    /// <summary>
    /// Copies the owner's login id and channel data at creation, so a later Login or GetChannels on
    /// the owner is not reflected here. It does not touch sdkUsers.
    /// </summary>
    private CameraSession(CameraSession owner, Action<nint, int> receive) { this.owner = owner; library = owner.library; receiver = receive; userId = owner.userId; channelList = owner.channelList; Channels = owner.Channels; Device = owner.Device; frameCallback = new(OnLiveFrame); }
    /// <summary>
    /// The returned session shares the owner's connection and must not outlive it, because only the
    /// owner logs out.
    /// </summary>
    public IPlaybackSource WithDataCallback(Action<nint, int> receive) => new CameraSession(this, receive);
    public int Channels { get; private set; } public int StartChannel => 1; public int TypeCode { get; private set; }
    public DeviceInfo Device { get; private set; } = new("Hikvision", "DS-9632-00", "-", "-", "nvr");
    public string Container => "MPEG-TS";
    public long NativeCallbacks => Interlocked.Read(ref callbackCount); public long LiveDecodedFrames => frameWaiter.Frames; public int LastDataType => -1;
    public bool PlaybackActive => playbackHandle != 0;
    /// <summary>
    /// Must run before any other device call, because it sets userId, Channels and Device, which
    /// the channel and connection checks rely on.
    /// </summary>
    public void Login(ConnectionSettings settings)
    {
        // The recording policy is applied before validation, so validation sees the adjusted
        // settings.
        RecordingPolicy.Apply(settings); settings.Validate();
        if (settings.Transport != CaltaRio.Core.CameraTransport.DirectSdk) throw new InvalidOperationException("Hikvision requires a direct SDK transport.");
        // Login structure layout: host text at 0 (260 bytes), port at 260, user name at 264 (132
        // bytes), password at 396 (128 bytes) and an int set to 0 at 524.
        var login = new byte[LoginInfoSize];
        try
        {
            WriteField(login, 0, 260, settings.SdkHost); BitConverter.GetBytes(settings.SdkPort).CopyTo(login, 260);
            WriteField(login, 264, 132, settings.Username); WriteField(login, 396, 128, settings.Password); BitConverter.GetBytes(0).CopyTo(login, 524);
            // A zero return means the login failed. The 72-byte output buffer is passed for the
            // SDK to fill and is then discarded.
            userId = Function<LoginFn>("NET_DVR_Login_V40")(login, new byte[72]);
        }
        finally { Array.Clear(login); }
        // Reached only after the finally block has wiped the credentials from the login buffer.
        if (userId == 0) throw SdkError("NET_DVR_Login_V40");
        // TypeCode is read from offset 0 only when the query succeeds. On failure the buffer stays
        // all zeros, which matters for the channel fallback below.
        var config = new byte[60]; if (Function<GetDeviceInfoFn>("NET_DVR_GetDVRConfig")(userId, config) != 0) TypeCode = BitConverter.ToInt32(config, 0);
        // Example: channel numbers 1, 2 and 5 give 5 channels. An empty list falls back to the int
        // at offset 8 of the config buffer. The clamp keeps the result in 1..256, so a total
        // failure still yields 1.
        channelList = QueryChannels(); Channels = Math.Clamp(channelList.Count == 0 ? BitConverter.ToInt32(config, 8) : channelList.Max(channel => channel.Number), 1, 256);
        // The unmanaged buffer is zero-filled from the managed array. It is copied back only on
        // success, so on failure every text field reads as empty.
        var info = new byte[768]; int returned = 0; var buffer = Marshal.AllocHGlobal(info.Length);
        try { Marshal.Copy(info, 0, buffer, info.Length); if (Function<ReadBufferFn>("NET_DVR_GetDeviceConfig")(userId, 0, 100, buffer, info.Length, ref returned) != 0) Marshal.Copy(buffer, info, 0, info.Length); }
        finally { Marshal.FreeHGlobal(buffer); }
        // Field 5 is used for the first DeviceInfo value, with "Hikvision" when it is empty.
        Device = new(Field(5).Length > 0 ? Field(5) : "Hikvision", Field(0), Field(2), Field(1), "nvr");
        // The device structure is read as consecutive 64-byte NUL-terminated text fields.
        string Field(int index) => ReadText(info, index * 64, 64);
    }
    /// <summary>
    /// Returns the recorder's channel entries, or an empty list when the query fails.
    /// </summary>
    private IReadOnlyList<(int Number, bool Recording, int Type, string Name)> QueryChannels()
    {
        // count goes in as the buffer capacity (256 entries) and comes back as the number of
        // entries the device filled.
        int count = 256; nint buffer = Marshal.AllocHGlobal(count * ChannelEntrySize);
        try
        {
            Marshal.Copy(new byte[count * ChannelEntrySize], 0, buffer, count * ChannelEntrySize);
            // A failed query yields an empty list rather than an error, and Login then uses its
            // configuration fallback.
            if (Function<GetChannelListFn>("NET_DVR_GetDVRWorkState_V30")(userId, ref count, buffer) == 0) return [];
            // The clamp keeps an out-of-range count from reading past the 256-entry buffer.
            return Enumerable.Range(0, Math.Clamp(count, 0, 256)).Select(index =>
            {
                // Entry layout: number at 0, recording flag at 4, type at 8 and a 64-byte name at
                // 16.
                nint entry = buffer + index * ChannelEntrySize; byte[] name = new byte[64];
                Marshal.Copy(entry + 16, name, 0, 64);
                return (Number: Marshal.ReadInt32(entry), Recording: Marshal.ReadInt32(entry, 4) != 0, Type: Marshal.ReadInt32(entry, 8), Name: ReadText(name, 0, 64));
            }).Where(channel => channel.Number > 0).ToArray();
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }
    /// <summary>
    /// Refreshes the cached channel list used by GetPtzSupport and GetCapabilities, but leaves
    /// Channels unchanged. An unnamed channel 3 is reported as "ch3".
    /// </summary>
    public IReadOnlyList<global::D.ChannelInfo> GetChannels() { EnsureConnected(); channelList = QueryChannels(); return channelList.Select(c => new global::D.ChannelInfo(c.Number, c.Name.Length > 0 ? c.Name : $"ch{c.Number}", c.Type == 1, c.Type != 2, true)).ToArray(); }
    public void StartPreview(int channel, bool subStream, nint window = 0)
    {
        // Requires a real window handle. Close stops any current live stream and recording first,
        // so only one live handle exists at a time.
        EnsureConnected(); EnsureChannel(channel); if (window == 0) throw Unsupported(); Close(); liveHandle = OpenLiveStream(channel, subStream, window); Function<StartStreamFn>("NET_DVR_PlayBackControl")(liveHandle, 0);
        // Live frames go to the shared frameCallback, so live preview and playback both feed
        // frameWaiter and the callback counters.
        Function<StartPlaybackFn>("NET_DVR_SetPlayDataCallBack_V50")(liveHandle, frameCallback, 1, 0); currentChannel = channel;
    }
    /// <summary>
    /// Shared by preview and single-frame capture; throws with the SDK error code when the device
    /// refuses the stream.
    /// </summary>
    private nint OpenLiveStream(int channel, bool subStream, nint window)
    {
        // Preview structure: channel at 0, 1 at offset 4 for the sub-stream or 0 for the main
        // stream, 1 at offset 8, and the 64-bit window handle at 16.
        var info = new byte[PreviewInfoSize]; BitConverter.GetBytes(channel).CopyTo(info, 0); BitConverter.GetBytes(subStream ? 1 : 0).CopyTo(info, 4); BitConverter.GetBytes(1).CopyTo(info, 8);
        BitConverter.GetBytes(window.ToInt64()).CopyTo(info, 16);
        var handle = Function<OpenStreamFn>("NET_DVR_RealPlay_V40")(userId, info, 0, 0); if (handle == 0) throw SdkError("NET_DVR_RealPlay_V40"); return handle;
    }
    /// <summary>
    /// Runs on an SDK thread. It counts every callback and hands the frame pointer to the waiter,
    /// which converts it only if someone is waiting.
    /// </summary>
    private void OnLiveFrame(nint handle, nint frame, nint user) { Interlocked.Increment(ref callbackCount); frameWaiter.OnFrame(frame); }
    public void Pause() { }
    /// <summary>
    /// Recording is stopped before the live handle is released, because StopRecording does nothing
    /// once liveHandle is zero.
    /// </summary>
    public void Close() { if (recording) StopRecording(); if (liveHandle != 0) { Function<ReleaseHandleFn>("NET_DVR_StopRealPlay")(liveHandle); liveHandle = 0; } }
    /// <summary>
    /// Takes the first frame that arrives after the call, waiting up to 4 seconds. Earlier frames
    /// are not buffered. The file holds BMP bytes.
    /// </summary>
    public void ExportClip(string path) { if (liveHandle == 0) throw new InvalidOperationException("Live stream is not playing."); File.WriteAllBytes(path, frameWaiter.WaitForFrame(TimeSpan.FromSeconds(4)) ?? throw new InvalidOperationException("No live keyframe arrived.")); }
    public byte[] ReadFrameWithin(int channel, bool mainStream, TimeSpan timeout) => ReadFrame(channel, mainStream);
    /// <summary>
    /// Opens its own windowless stream with a private waiter, so the shared live counters and
    /// waiters are not touched. mainStream false selects the sub-stream.
    /// </summary>
    public byte[] ReadFrame(int channel, bool mainStream = false)
    {
        EnsureConnected(); EnsureChannel(channel); var waiter = new FrameWaiter(); FrameCallbackFn callback = (_, frame, _) => waiter.OnFrame(frame); nint handle = OpenLiveStream(channel, !mainStream, 0);
        // Waits up to 10 seconds for a decoded frame. The finally block stops the stream and uses
        // GC.KeepAlive to keep the callback lambda reachable until after that.
        try { if (Function<StartPlaybackFn>("NET_DVR_SetPlayDataCallBack_V50")(handle, callback, 0, 0) == 0) throw SdkError("decoder"); return waiter.WaitForFrame(TimeSpan.FromSeconds(10)) ?? throw new InvalidOperationException("No keyframe arrived."); }
        finally { Function<ReleaseHandleFn>("NET_DVR_StopRealPlay")(handle); GC.KeepAlive(callback); }
    }
    public void SetSound(bool enabled)
    {
        // With no live stream, turning sound off is a no-op and turning it on throws.
        if (liveHandle == 0) { if (enabled) throw new InvalidOperationException("Playback is not active."); return; }
        // Only a failed open raises an error; a failed close is ignored.
        if ((enabled ? Function<ReleaseHandleFn>("NET_DVR_OpenSound")(liveHandle) : Function<InitializeFn>("NET_DVR_CloseSound")()) == 0 && enabled) throw SdkError("NET_DVR_OpenSound");
    }
    public void StartRecording(string path)
    {
        if (liveHandle == 0) throw new InvalidOperationException("Playback is not active.");
        // The device writes to the path with its extension removed, so the result is compared
        // against a ".ps" name.
        string basePath = Path.ChangeExtension(path, null); PathUtil.a(basePath + ".ps");
        // A zero-length file left at the target path is removed before the SDK starts writing.
        if (File.Exists(path) && new FileInfo(path).Length == 0) File.Delete(path);
        // The SDK takes a NUL-terminated path encoded with the system default code page.
        if (Function<StartRecordingFn>("NET_DVR_SaveRealData_V30")(liveHandle, Encoding.Default.GetBytes(basePath + "\0"), 0) == 0) throw SdkError("save");
        recording = true; recordingChannel = currentChannel;
    }
    public void StopRecording()
    {
        // Safe to call repeatedly. It is also a no-op once the live stream has been released.
        if (!recording || liveHandle == 0) return;
        Function<ReleaseHandleFn>("NET_DVR_StopSaveRealData")(liveHandle); recording = false;
    }
    public void StartContinuousMove(int channel, float pan, float tilt, float zoom)
    {
        EnsureConnected(); EnsureChannel(channel);
        // Any zoom wins over pan and tilt, then diagonals, then pure pan, then pure tilt. All-zero
        // input maps to 0, which stops the move instead.
        int command = zoom > 0 ? 770 : zoom < 0 ? 772 : pan < 0 && tilt > 0 ? 1794 : pan < 0 && tilt < 0 ? 1796 : pan > 0 && tilt > 0 ? 2050 : pan > 0 && tilt < 0 ? 2052 : pan < 0 ? 1284 : pan > 0 ? 1282 : tilt > 0 ? 1026 : tilt < 0 ? 1028 : 0;
        if (command == 0) { StopMove(); return; }
        // The largest magnitude sets the speed on a 1–9 scale. For example, pan 0.5 and tilt −0.2
        // give 4.5, which Math.Round turns into 4 (half to even).
        int speed = Math.Clamp((int)Math.Round((double)(Math.Max(Math.Abs(pan), Math.Max(Math.Abs(tilt), Math.Abs(zoom))) * 9f)), 1, 9); currentChannel = channel;
        // currentChannel is updated before the call, so StopMove targets this channel even if the
        // command fails.
        if (Function<SetPtzFn>("NET_DVR_PTZControlWithSpeed_Other")(userId, channel, command, speed) == 0) throw SdkError("PTZ");
    }
    /// <summary>
    /// Uses the last channel moved and does nothing when not logged in.
    /// </summary>
    public void StopMove() { if (userId != 0) Function<SetPtzFn>("NET_DVR_PTZControlWithSpeed_Other")(userId, currentChannel, 2305, 1); }
    // Map a device channel number to its "PtzSupport" classification using the
    // channel list this client already queries.
    public CaltaRio.Core.PtzSupport GetPtzSupport(int channel)
    {
        // An unknown channel yields the default tuple, whose Number is 0, so it falls into the
        // Unknown case.
        var entry = channelList.FirstOrDefault(c => c.Number == channel);
        if (entry.Number <= 0) return CaltaRio.Core.PtzSupport.Unknown;
        if (!entry.Recording) return CaltaRio.Core.PtzSupport.NotPtz;
        return CaltaRio.Core.PtzSupport.Ptz;
    }
    // The buffer holds a 4-byte count followed by up to 256 entries of 36 bytes:
    // a 4-byte preset number and a 32-byte name.
    public IReadOnlyList<CamDiscovery.NamedToken> GetPresets(int channel)
    {
        EnsureConnected(); EnsureChannel(channel);
        // Sized for the count plus 256 entries. It is zeroed first, so unfilled entries read as
        // zero.
        nint buffer = Marshal.AllocHGlobal(PresetBufferSize);
        try
        {
            Marshal.Copy(new byte[PresetBufferSize], 0, buffer, PresetBufferSize);
            if (Function<GetPresetsFn>("NET_DVR_GetDeviceConfig")(userId, channel, buffer) == 0) throw SdkError("preset list");
            // The clamp keeps a bad count from reading past the 256 entries the buffer holds.
            int count = Math.Clamp(Marshal.ReadInt32(buffer), 0, 256);
            return Enumerable.Range(0, count).Select(index =>
            {
                nint entry = buffer + 4 + index * 36;
                var nameBytes = new byte[32]; Marshal.Copy(entry + 4, nameBytes, 0, 32);
                int id = Marshal.ReadInt32(entry);
                string name = ReadText(nameBytes, 0, 32);
                // A preset with no name is labelled "ch" followed by its number.
                return new CamDiscovery.NamedToken(id.ToString(), name?.Length > 0 ? name : $"ch{id}");
            }).ToArray();
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }
    /// <summary>
    /// Command 2 with an empty name.
    /// </summary>
    public void SavePreset(int channel, int preset) => SendPresetCommand(channel, preset, 2, "");
    /// <summary>
    /// Commands 1 and 0 carry the name "ch" followed by the preset number.
    /// </summary>
    public void SetPresetEnabled(int channel, int preset, bool enabled) => SendPresetCommand(channel, preset, enabled ? 1 : 0, $"ch{preset}");
    private void SendPresetCommand(int channel, int preset, int command, string name)
    {
        // Preset numbers must be in 1..255.
        EnsureConnected(); EnsureChannel(channel); if (preset < 1 || preset > 255) throw new ArgumentException("Invalid preset number.");
        // The name goes over as NUL-terminated UTF-8.
        if (Function<SetOsdTextFn>("NET_DVR_PTZPreset_Other")(userId, channel, command, Encoding.UTF8.GetBytes(name + "\0"), preset) == 0) throw SdkError("PTZ preset " + command);
    }
    /// <summary>
    /// Returns (start, end, type) in Unix seconds, in device order. The loop stops at 20000 entries
    /// even if limit is larger.
    /// </summary>
    private List<(long Start, long End, int Type)> FindRecords(int channel, DateTimeOffset from, DateTimeOffset to, int limit = 20000)
    {
        EnsureConnected(); EnsureChannel(channel); nint condition = Marshal.AllocHGlobal(FindConditionSize), result = Marshal.AllocHGlobal(FindResultSize);
        var records = new List<(long, long, int)>();
        try
        {
            // Search condition: channel at 64, zeros at 68 and 72, and 64-bit Unix-second bounds
            // at 80 and 88.
            Marshal.Copy(new byte[FindConditionSize], 0, condition, FindConditionSize); Marshal.WriteInt32(condition, 64, channel); Marshal.WriteInt32(condition, 68, 0); Marshal.WriteInt32(condition, 72, 0);
            Marshal.WriteInt64(condition, 80, from.ToUnixTimeSeconds()); Marshal.WriteInt64(condition, 88, to.ToUnixTimeSeconds());
            // A zero search handle returns the empty list without raising an error.
            nint find = Function<FindRecordsFn>("NET_DVR_FindFile_V40")(userId, condition); if (find == 0) return records;
            try
            {
                for (int index = 0; index < 20000 && records.Count < limit; index++)
                {
                    // The result buffer is cleared before each call so fields from the previous
                    // file cannot carry over.
                    Marshal.Copy(new byte[FindResultSize], 0, result, FindResultSize);
                    // A zero return ends the loop, whether because the results are exhausted or
                    // because of an error.
                    if (Function<ReadRecordEntryFn>("NET_DVR_FindNextFile_V40")(find, result) == 0) break;
                    // Start and end are 64-bit Unix seconds at 256 and 264; the file type is at
                    // 284.
                    long start = Marshal.ReadInt64(result, 256), end = Marshal.ReadInt64(result, 264);
                    int type = Marshal.ReadInt32(result, 284);
                    // Entries whose end is not after their start are dropped. Type 4 becomes 1 and
                    // every other type becomes 0, the two groups GetRecordingSegments merges
                    // separately.
                    if (end > start) records.Add((start, end, type == 4 ? 1 : 0));
                }
            }
            finally { Function<ReleaseHandleFn>("NET_DVR_FindClose_V30")(find); }
        }
        finally { Marshal.FreeHGlobal(condition); Marshal.FreeHGlobal(result); }
        return records;
    }
    /// <summary>
    /// Returns the local midnights, as Unix seconds, of days that have recordings inside [from,
    /// to).
    /// </summary>
    public IReadOnlyList<long> GetAvailableDays(int channel, DateTimeOffset from, DateTimeOffset to)
    {
        // A window of at most 62 days spans no more than three calendar months. For example, 15
        // Jan to 10 Mar queries January, February and March.
        if (to <= from || to - from > TimeSpan.FromDays(62)) throw new InvalidOperationException("The recording month range is invalid.");
        EnsureConnected(); EnsureChannel(channel);
        var days = new List<long>();
        bool complete = true;
        // The bounded file search can be full in a dense month. The device's
        // monthly day-calendar answer, by contrast, is authoritative by day.
        for (DateTime month = new(from.LocalDateTime.Year, from.LocalDateTime.Month, 1); month < to.LocalDateTime && complete; month = month.AddMonths(1))
        {
            // Day-calendar query: year, month, and 1, each as a 32-bit unsigned int.
            byte[] query = new byte[12];
            BitConverter.GetBytes((uint)month.Year).CopyTo(query, 0);
            BitConverter.GetBytes((uint)month.Month).CopyTo(query, 4);
            BitConverter.GetBytes((uint)1).CopyTo(query, 8);
            byte[] result = new byte[128];
            // A failure in any month abandons the calendar entirely, including days already
            // collected, in favour of the file-search fallback.
            if (Function<GetMonthRecordDaysFn>("NET_DVR_GetDayInfo")(userId, channel, query, result) == 0) { complete = false; break; }
            // The day count is clamped to 31 so the loop stays inside the 128-byte result.
            int count = Math.Clamp(BitConverter.ToInt32(result, 0), 0, 31);
            for (int index = 0; index < count; index++)
            {
                // One status word per day follows the count. Only status 1 or 2 marks a day as
                // present.
                uint status = BitConverter.ToUInt32(result, 4 + index * 4);
                if (status is 1 or 2)
                {
                    // Index 0 is the first of the month, so index 4 is the 5th.
                    var day = month.AddDays(index);
                    if (day >= from.LocalDateTime.Date && day < to.LocalDateTime)
                        days.Add(new DateTimeOffset(day).ToUnixTimeSeconds());
                }
            }
        }
        // Reached only when every month's calendar query succeeded.
        if (complete) return days;
        // SDK compatibility fallback for firmware variants without the day calendar.
        return FindRecords(channel, from, to, 20000).SelectMany(file =>
        {
            // Each file expands to every local day it touches.
            DateTime firstDay = DateTimeOffset.FromUnixTimeSeconds(file.Start).LocalDateTime.Date;
            // End − 1 keeps a file that ends exactly at midnight from counting the next day; a
            // file from 23:00 to 00:00 yields only its first day.
            DateTime lastDay = DateTimeOffset.FromUnixTimeSeconds(file.End - 1).LocalDateTime.Date;
            // At least one day is produced per file, even when end − 1 falls on the day before
            // start.
            int count = Math.Max(1, (int)(lastDay - firstDay).TotalDays + 1);
            return Enumerable.Range(0, count).Select(index => firstDay.AddDays(index));
        }).Where(day => day >= from.LocalDateTime.Date && day < to.LocalDateTime)
          .Distinct().Select(day => new DateTimeOffset(day).ToUnixTimeSeconds()).OrderBy(value => value).ToArray();
    }
    /// <summary>
    /// Returns [first, last] in Unix seconds for the first recorded span found from the given time
    /// onward, or an empty list.
    /// </summary>
    public IReadOnlyList<long> GetRecordRangeUnix(int channel, DateTimeOffset time)
    {
        DateTime day = time.LocalDateTime;
        // The search callback returns at most count file spans as local times, sorted by start,
        // for each window the search asks about.
        var range = TimeRangeSearch.FindFirst((start, end, count) =>
            FindRecords(channel, new DateTimeOffset(start), new DateTimeOffset(end), count)
                .OrderBy(file => file.Start)
                .Select(file => (DateTimeOffset.FromUnixTimeSeconds(file.Start).LocalDateTime,
                                 DateTimeOffset.FromUnixTimeSeconds(file.End).LocalDateTime))
                .Take(count).ToArray(),
            day, TimeRangeSearch.MaxDate, Devices.DateRangeParser.GetForwardProbePoints(day));
        if (!range.HasValue) return [];
        var (first, last) = range.Value;
        // The two local times are converted back to Unix seconds.
        return new ReadOnlyArrayList<long>(new long[] { new DateTimeOffset(first).ToUnixTimeSeconds(), new DateTimeOffset(last).ToUnixTimeSeconds() });
    }
    public string GetLineupJson(bool refresh) => throw Unsupported(); public bool TakePendingFlag() => false;
    public string GetStatus() => throw Unsupported();
    public void ApplySettings(string json) => throw Unsupported(); public string GetChannelsJson() => throw Unsupported(); public void ApplyEnabledChannels(string json) => throw Unsupported();
    public string GetDeviceInfoJson() => throw Unsupported(); public void ApplyConfig(string json) => throw Unsupported();
    /// <summary>
    /// Returns a two-value [start, end] range in Unix seconds, or an empty list when no coverage is
    /// found.
    /// </summary>
    public IReadOnlyList<long> GetRecordedUnixRanges()
    {
        // Passes this class's day-calendar and segment queries as callbacks, along with the
        // channel count and the current local time.
        var window = Devices.DateRangeParser.FindMonthlyCoverage(Channels, GetAvailableDays, GetRecordingSegments, DateTime.Now, 8);
        if (!window.HasValue) return [];
        var (start, end) = window.Value;
        return new ReadOnlyArrayList<long>(new long[] { new DateTimeOffset(start).ToUnixTimeSeconds(), new DateTimeOffset(end).ToUnixTimeSeconds() });
    }
    /// <summary>
    /// Returns a flat list of (start, end, type) triples in Unix seconds, clipped to [from, to).
    /// </summary>
    public IReadOnlyList<long> GetRecordingSegments(int channel, DateTimeOffset from, DateTimeOffset to)
    {
        // Limited to one day plus one minute, the same limit as time-based playback.
        if (to <= from || to - from > TimeSpan.FromDays(1) + TimeSpan.FromMinutes(1))
            throw new InvalidOperationException("The event range is too wide for one reliable query.");
        var files = FindRecords(channel, from, to); var result = new List<long>();
        // All type-0 triples come before all type-1 triples, so the output is grouped by type and
        // not sorted overall.
        foreach (int type in new[] { 0, 1 })
        {
            long latest = long.MinValue; bool first = true;
            foreach (var file in files.Where(f => f.Type == type).OrderBy(f => f.Start))
            {
                // Clips each file to the requested window, and skips any file that lies entirely
                // outside it.
                long start = Math.Max(file.Start, from.ToUnixTimeSeconds()), end = Math.Min(file.End, to.ToUnixTimeSeconds());
                if (end <= start) continue;
                // A segment starting within five seconds of the previous end extends it.
                if (!first && start <= latest + 5)
                {
                    // result[^2] is the end of the last triple. Example: 100–200 followed by
                    // 203–300 of the same type becomes one triple, 100–300.
                    if (end > latest) { result[^2] = end; latest = end; }
                    continue;
                }
                // Starts a new triple when there is a gap of more than five seconds or the file is
                // the first of its type.
                result.Add(start); result.Add(end); result.Add(type); latest = end; first = false;
            }
        }
        return result;
    }
    /// <summary>
    /// Playback/download condition: channel at 0, 64-bit Unix start at 8 and end at 16, 1 at 24,
    /// the window handle at 32, and 9 at 72.
    /// </summary>
    private byte[] BuildPlaybackCondition(int channel, DateTimeOffset from, DateTimeOffset to, nint window)
    {
        var condition = new byte[PlaybackConditionSize];
        BitConverter.GetBytes(channel).CopyTo(condition, 0); BitConverter.GetBytes(from.ToUnixTimeSeconds()).CopyTo(condition, 8);
        BitConverter.GetBytes(to.ToUnixTimeSeconds()).CopyTo(condition, 16); BitConverter.GetBytes(1).CopyTo(condition, 24);
        BitConverter.GetBytes(window.ToInt64()).CopyTo(condition, 32); BitConverter.GetBytes(9).CopyTo(condition, 72);
        return condition;
    }
    /// <summary>
    /// Starts time-based playback of one channel into a window, despite the name.
    /// </summary>
    public void StartRecording(int channel, DateTimeOffset from, DateTimeOffset to, nint window)
    {
        EnsureConnected(); EnsureChannel(channel); if (to <= from || to - from > TimeSpan.FromDays(1) + TimeSpan.FromMinutes(1)) throw new InvalidOperationException("Select no more than 24 hours on one camera plus the device time-zone offset.");
        // Any current playback is stopped first, so only one playback handle is ever held.
        Stop();
        nint handle = Function<StartDownloadFn>("NET_DVR_PlayBackByTime_V40")(userId, BuildPlaybackCondition(channel, from, to, window));
        // A zero handle throws with the SDK error code.
        if (handle == 0) throw SdkError("HIK playback uses one camera channel; multiple channels need a composite NVR timeline (BLOCKED - vendor slot required).");
        Function<StartStreamFn>("NET_DVR_PlayBackControl")(handle, 0);
        // Playback frames go to the same frameCallback as live preview. Paused and speed are reset
        // to the state a new playback starts in (not paused, ×1).
        Function<StartPlaybackFn>("NET_DVR_SetPlayDataCallBack_V50")(handle, frameCallback, 1, 0); playbackHandle = handle; playbackStart = from; playbackEnd = to; paused = false; speedIndex = 2;
    }
    /// <summary>
    /// buffer is the command's input or output pointer, or 0 when the command has none.
    /// </summary>
    private void ControlPlayback(int command, nint buffer, string action)
    {
        if (playbackHandle == 0) throw new InvalidOperationException("Playback is not active.");
        if (Function<GetPlaybackTimeFn>("NET_DVR_PlayBackControl_V40")(playbackHandle, command, buffer) == 0) throw SdkError(action);
    }
    /// <summary>
    /// The paused flag changes only if the SDK call succeeds.
    /// </summary>
    public void SetPaused(bool pause) { ControlPlayback(pause ? PlayPause : PlayResume, 0, pause ? "Pause" : "Resume"); paused = pause; }
    // The vendor SDK takes an enumerated speed code rather than a raw multiplier.
    private void SetSpeedIndex(int index)
    {
        nint buffer = Marshal.AllocHGlobal(4);
        // The speed code is written as a 4-byte int. speedIndex is updated only after a successful
        // call, because a throw skips the assignment.
        try { Marshal.WriteInt32(buffer, SpeedSteps[index].Code); ControlPlayback(PlaySetSpeed, buffer, "speed"); speedIndex = index; }
        finally { Marshal.FreeHGlobal(buffer); }
    }
    /// <summary>
    /// Speed stops at ×16 going up and ×0.25 going down. At either end the same code is simply sent
    /// again.
    /// </summary>
    public void FastForward() => SetSpeedIndex(Math.Min(SpeedSteps.Length - 1, speedIndex + 1)); public void DecreaseSpeed() => SetSpeedIndex(Math.Max(0, speedIndex - 1));
    /// <summary>
    /// Index 2 is the ×1 entry.
    /// </summary>
    public void RestoreSpeed() => SetSpeedIndex(2);
    /// <summary>
    /// Example: a 10:00–11:00 clip with fraction 0.25 seeks to 10:15. Fractions outside 0..1 are
    /// clamped to the clip ends.
    /// </summary>
    public void SeekToFraction(double fraction) => SeekToTime(playbackStart + TimeSpan.FromSeconds((playbackEnd - playbackStart).TotalSeconds * Math.Clamp(fraction, 0, 1)));
    public void SeekToTime(DateTimeOffset time)
    {
        // Both clip bounds are inclusive.
        if (time < playbackStart || time > playbackEnd) throw new InvalidOperationException("Requested time is outside the playback clip.");
        nint buffer = Marshal.AllocHGlobal(8);
        // The target goes to the SDK as 64-bit Unix seconds.
        try { Marshal.WriteInt64(buffer, time.ToUnixTimeSeconds()); ControlPlayback(PlaySetTime, buffer, "seek"); } finally { Marshal.FreeHGlobal(buffer); }
    }
    /// <summary>
    /// Waits up to 4 seconds for the next frame from the shared waiter and saves it as BMP bytes.
    /// </summary>
    public void SaveClip(string path)
    {
        if (playbackHandle == 0) throw new InvalidOperationException("Playback is not active.");
        File.WriteAllBytes(path, frameWaiter.WaitForFrame(TimeSpan.FromSeconds(4)) ?? throw new InvalidOperationException("No playback keyframe arrived."));
    }
    /// <summary>
    /// Safe to call when nothing is playing.
    /// </summary>
    public void Stop()
    {
        if (playbackHandle == 0) return;
        Function<ReleaseHandleFn>("NET_DVR_StopPlayBack")(playbackHandle); playbackHandle = 0;
    }
    /// <summary>
    /// The tuple is (current Unix seconds, fraction 0–1, paused, speed multiplier, frames decoded,
    /// 0).
    /// </summary>
    public (long, double, bool, double, long, long) GetPlaybackStatus()
    {
        // With no playback it reports the defaults, with speed 1.
        if (playbackHandle == 0) return (0, 0, false, 1, 0, 0);
        nint buffer = Marshal.AllocHGlobal(8);
        try
        {
            Marshal.WriteInt64(buffer, 0);
            // If the time query fails, position is 0, but the paused, speed and frame values are
            // still reported.
            if (Function<GetPlaybackTimeFn>("NET_DVR_PlayBackControl_V40")(playbackHandle, PlayGetTime, buffer) == 0)
                return (0, 0, paused, SpeedSteps[speedIndex].Multiplier, frameWaiter.Frames, 0);
            long current = Marshal.ReadInt64(buffer);
            double total = (playbackEnd - playbackStart).TotalSeconds;
            // Example: clip 1000–1600 with current 1150 gives 150 / 600 = 0.25. A non-positive
            // current time reports 0.
            double position = total <= 0 || current <= 0 ? 0 : Math.Clamp((current - playbackStart.ToUnixTimeSeconds()) / total, 0, 1);
            return (current, position, paused, SpeedSteps[speedIndex].Multiplier, frameWaiter.Frames, 0);
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }
    // Progress runs from 0 to 99 while the download advances and reaches 100
    // once the file is in place.
    public void ExportRecording(int channel, DateTimeOffset from, DateTimeOffset to, string path, Action<int>? reportProgress = null)
    {
        // Unlike playback, the export has no 24-hour limit; it only requires from before to.
        EnsureConnected(); EnsureChannel(channel); if (to <= from) throw new InvalidOperationException("The selected start time must precede its end time.");
        string basePath = Path.ChangeExtension(path, null); PathUtil.a(basePath + ".ps");
        // The device writes to the extension-free base path, passed NUL-terminated in the system
        // default code page. A zero handle throws.
        downloadHandle = Function<StartDownloadByTimeFn>("NET_DVR_GetFileByTime_V40")(userId, BuildPlaybackCondition(channel, from, to, 0), Encoding.Default.GetBytes(basePath + "\0"), 0);
        if (downloadHandle == 0) throw SdkError("archive export");
        Function<StartStreamFn>("NET_DVR_PlayBackControl")(downloadHandle, 0);
        nint position = Marshal.AllocHGlobal(8);
        long lastPosition = 0; bool completed = false;
        try
        {
            var lastChange = DateTime.UtcNow;
            // The floor of 1 second keeps the progress division defined for very short ranges.
            double totalSeconds = Math.Max(1, (to - from).TotalSeconds);
            for (;;)
            {
                // Polls the transfer position every 500 ms.
                Thread.Sleep(500);
                Marshal.WriteInt64(position, 0);
                // A failed position query counts as 0 and never advances lastPosition.
                long current = Function<GetPlaybackTimeFn>("NET_DVR_PlayBackControl_V40")(downloadHandle, PlayGetTime, position) != 0 ? Marshal.ReadInt64(position) : 0;
                // Progress is reported only when the position advances. Example: from 1000, to
                // 2000 and current 1500 give 50; the value is capped at 99.
                if (current > lastPosition) { lastPosition = current; lastChange = DateTime.UtcNow; if (reportProgress != null) reportProgress((int)Math.Clamp((current - from.ToUnixTimeSeconds()) / totalSeconds * 100, 0, 99)); }
                // Finishing within one second of the end counts as complete.
                if (current >= to.ToUnixTimeSeconds() - 1) { completed = true; break; }
                // Ten seconds without progress ends the wait, even if the transfer is not
                // finished.
                if (DateTime.UtcNow - lastChange > TimeSpan.FromSeconds(10)) break;
            }
        }
        finally { Marshal.FreeHGlobal(position); Function<ReleaseHandleFn>("NET_DVR_StopGetFile")(downloadHandle); downloadHandle = 0; }
        // After a stall, the code checks whether any recording exists in the part that was not
        // transferred.
        if (!completed && lastPosition < to.ToUnixTimeSeconds() - 1)
        {
            // Checking resumes two seconds past the last reported position, or from the start if
            // no position was ever reported.
            var covered = lastPosition == 0 ? from : DateTimeOffset.FromUnixTimeSeconds(lastPosition + 2);
            bool fragment;
            if (covered >= to) fragment = false;
            else
            {
                // The check covers at most one day, the widest window GetRecordingSegments
                // accepts.
                var piece = to - covered > TimeSpan.FromDays(1) ? covered + TimeSpan.FromDays(1) : to;
                // Any recording in the gap, or a failed query, marks the download as truncated. An
                // empty gap means the recording simply ended there.
                try { fragment = GetRecordingSegments(channel, covered, piece).Count > 0; }
                catch (Exception) { fragment = true; }
            }
            // When it is truncated, the .ps file, the target path and every basePath_* file are
            // deleted before throwing.
            if (fragment)
            {
                // Discard the truncated fragment so a retry never inherits a corrupt partial.
                foreach (string file in new[] { basePath + ".ps", path }.Concat(Directory.GetFiles(Path.GetDirectoryName(basePath)!, Path.GetFileName(basePath) + "_*")).Where(File.Exists).Distinct(StringComparer.OrdinalIgnoreCase))
                    File.Delete(file);
                throw new InvalidOperationException("Archive download stopped early; no complete recording fragment was saved. Retry shortly.");
            }
        }
        // The output is the first existing file among basePath.ps and the target path, then any
        // basePath_* file the device created.
        string? produced = new[] { basePath + ".ps", path }.FirstOrDefault(File.Exists) ?? Directory.GetFiles(Path.GetDirectoryName(basePath)!, Path.GetFileName(basePath) + "_*").FirstOrDefault();
        // A missing or empty file is treated as a failed export.
        if (produced == null || new FileInfo(produced).Length == 0) throw new InvalidOperationException("The device did not produce an archive stream.");
        // The output is moved over the target path, replacing any existing file, and only then is
        // 100 reported.
        if (!produced.Equals(path, StringComparison.OrdinalIgnoreCase)) File.Move(produced, path, true); if (reportProgress != null) reportProgress(100);
    }
    /// <summary>
    /// Returns a fixed list of clock-related options, plus the device clock as text, or null when
    /// the clock cannot be read or is invalid.
    /// </summary>
    public (IReadOnlyList<ChannelInfo2>, string?) GetCapabilities(bool includeTour = true)
    {
        EnsureConnected(); var values = new List<ChannelInfo2> {
            new("Date and time", "Set the recorder clock from this workstation's offset-aware clock.", "Analytics", false),
            new("Timezone", "Retained by Hikvision's device clock policy.", "Analytics", false),
            new("Automatic time synchronisation", "Enable the device's NTP client.", "Network", true),
            new("Daylight Saving Time", "Use the recorder's calendar-rule DST setting.", "Network", true) };
        // The tour entry is added only when tours are requested and some cached channel has its
        // recording flag set.
        if (includeTour)
            if (channelList.Any(c => c.Recording)) values.Add(new("Automatic tour on recovery", "Resume this device's configured analogue/IP Hikvision tour.", "Analytics", true));
        string? sync = null; var config = new byte[TimeConfigSize];
        if (Function<GetDeviceTimeFn>("NET_DVR_GetDVRConfig_289")(userId, config) != 0)
            if (ParseDeviceTime(config) is { } deviceTime) sync = deviceTime.ToString("yyyy-MM-dd HH:mm:ss");
        return (values, sync);
    }
    /// <summary>
    /// Reads year, month, day, hour, minute and second as ints starting at offset 4, the same slots
    /// SetDeviceTime writes.
    /// </summary>
    private static DateTime? ParseDeviceTime(byte[] config)
    {
        // An impossible date or time from the device yields null instead of an exception.
        try { return new DateTime(Part(0), Part(1), Part(2), Part(3), Part(4), Part(5)); }
        catch (ArgumentOutOfRangeException) { return null; }
        int Part(int index) => BitConverter.ToInt32(config, 4 + index * 4);
    }
    public void SetDeviceTime(DateTimeOffset time)
    {
        // Read-modify-write: the current clock structure is fetched first, so fields other than
        // the six date parts are sent back unchanged.
        EnsureConnected(); var config = new byte[TimeConfigSize]; if (Function<GetDeviceTimeFn>("NET_DVR_GetDVRConfig_289")(userId, config) == 0) throw SdkError("device clock query");
        // The device receives the workstation's local wall-clock time for the given instant.
        var local = time.LocalDateTime;
        foreach (var (index, value) in new[] { (0, local.Year), (1, local.Month), (2, local.Day), (3, local.Hour), (4, local.Minute), (5, local.Second) })
            BitConverter.GetBytes(value).CopyTo(config, 4 + index * 4);
        if (Function<GetDeviceTimeFn>("NET_DVR_SetDVRConfig_290")(userId, config) == 0) throw SdkError("set device clock");
    }
    public void Reboot() { EnsureConnected(); if (Function<ReleaseHandleFn>("NET_DVR_RebootDVR")(userId) == 0) throw SdkError("Restart"); }
    public void RunFirmwareUpdate(string path, Action<int> progress) => throw Unsupported(); public void WriteUnsupported(string path) => throw Unsupported(); public byte[] ExportVideo(int channel, DateTimeOffset time, bool mainStream) => throw Unsupported();
    /// <summary>
    /// Returns a fixed JSON answer without contacting the device.
    /// </summary>
    public string GetDeviceStatusJson() => JsonSerializer.Serialize(new global::D.StatusJson.ProtocolOptions(false, false, "Hikvision NVR overlay is not supported by this backend.", false));
    public string RunProbeScan(string target, Action<int> progress) => throw Unsupported(); private static InvalidOperationException Unsupported() => new("NVR data is retrieved only from Hikvision, Synology or recorder systems.");
    public void SetChannelName(int channel, string name) => throw Unsupported(); public string GetChannelsJson2() => throw Unsupported();
    /// <summary>
    /// Returns an empty dictionary and makes no device call.
    /// </summary>
    public IReadOnlyDictionary<string, string> GetLabels(IReadOnlyList<LabelRequest> requests) => new Dictionary<string, string>();
    //Hikvision 以星期为单位管理录像计划。
    public string GetChannelValue(string key, int channel = 1, bool live = false)
    {
        // Only the "record" key is supported, and only from the stored configuration (live must be
        // false).
        if (key != "record" || live) throw Unsupported();
        EnsureConnected();
        // The block is owned here and freed in the finally block.
        nint block = ReadRecordPlan(channel);
        try
        {
            var ranges = new List<RecordPlan.RecordPlanSlot>();
            // The number of day blocks is read from offset 52 and clamped to the 8 the buffer
            // holds.
            int count = Math.Clamp(Marshal.ReadInt32(block, 52), 0, 8);
            for (int day = 0; day < count; day++)
            {
                // Day blocks start after the 48-byte header plus 8 bytes. Day index 2 is at 56 + 2
                // × 1064 = 2184.
                nint dayBlock = block + RecordPlanHeaderSize + 8 + day * DayBlockSize;
                int weekDay = Marshal.ReadInt32(dayBlock);
                // Weekdays 1–7 become 0–6 in the result; blocks with other values are skipped.
                if (weekDay < 1 || weekDay > 7) continue;
                int rangeCount = Math.Clamp(Marshal.ReadInt32(dayBlock, 4), 0, 8);
                for (int index = 0; index < rangeCount; index++)
                {
                    // Range slot: start text at 0, end text at 64, and a mode int at 128.
                    nint rangeBlock = dayBlock + 8 + index * RangeBlockSize;
                    // Text is cut at the first NUL, and any range whose start or end does not
                    // parse is skipped.
                    var start = RecordPlan.ParseMinute(Marshal.PtrToStringAnsi(rangeBlock, 64).Split('\0')[0]);
                    if (start is not { } startMinute) continue;
                    var end = RecordPlan.ParseMinute(Marshal.PtrToStringAnsi(rangeBlock + 64, 64).Split('\0')[0]);
                    if (end is not { } endMinute) continue;
                    // A mode value of 0 marks the range as continuous.
                    ranges.Add(new(weekDay - 1, startMinute, endMinute, Marshal.ReadInt32(rangeBlock, 128) == 0));
                }
            }
            // The schedule's enabled state comes from the int at offset 0.
            return RecordPlan.ToJson(Marshal.ReadInt32(block) != 0, ranges);
        }
        finally { Marshal.FreeHGlobal(block); }
    }
    /// <summary>
    /// Replaces the weekly recording ranges of one channel while keeping every other field of the
    /// device's plan.
    /// </summary>
    public void SetDeviceConfig(string key, int channel, string value)
    {
        if (key != "record" || !RecordPlan.IsSchedule(value)) throw Unsupported(); EnsureConnected();
        // The schedule is parsed with a limit of 8.
        var (enabled, ranges) = RecordPlan.Parse(value, 8);
        // The current plan is read first and modified in place.
        nint block = ReadRecordPlan(channel);
        try
        {
            Marshal.WriteInt32(block, enabled ? 1 : 0);
            // The enabled flag is written both at offset 0 and at the header end (offset 48).
            Marshal.WriteInt32(block, 48, enabled ? 1 : 0);
            // Only the day blocks the device reported are rewritten; weekdays with no block are
            // not added.
            int count = Math.Clamp(Marshal.ReadInt32(block, 52), 0, 8);
            for (int i = 0; i < count; i++)
            {
                nint dayBlock = block + RecordPlanHeaderSize + 8 + i * DayBlockSize; int day = Marshal.ReadInt32(dayBlock);
                if (day is < 1 or > 7) continue;
                // Parsed days are 0-based, so weekday 1 takes the ranges with Day 0.
                var daily = ranges.Where(x => x.Day == day - 1).ToArray();
                Marshal.WriteInt32(dayBlock, 4, daily.Length);
                for (int j = 0; j < 8; j++)
                {
                    nint rangeBlock = dayBlock + 8 + j * RangeBlockSize;
                    // All eight slots are cleared, so no device range from before survives beyond
                    // the new ones.
                    Marshal.Copy(new byte[RangeBlockSize], 0, rangeBlock, RangeBlockSize);
                    if (j < daily.Length)
                    {
                        // Times are written as ASCII text. The cleared slot supplies the
                        // terminating NUL.
                        byte[] startText = Encoding.ASCII.GetBytes(RecordPlan.FormatMinute(daily[j].StartMinute));
                        byte[] endText = Encoding.ASCII.GetBytes(RecordPlan.FormatMinute(daily[j].EndMinute));
                        Marshal.Copy(startText, 0, rangeBlock, startText.Length);
                        Marshal.Copy(endText, 0, rangeBlock + 64, endText.Length);
                        // The reverse of the read mapping: continuous ranges are written as 0,
                        // others as 1.
                        Marshal.WriteInt32(rangeBlock, 128, daily[j].Continuous ? 0 : 1);
                    }
                }
            }
            if (Function<SetRecordPlanFn>("NET_DVR_SetDeviceConfig")(userId, channel, SetRecordPlanCommand, block, RecordPlanSize) == 0) throw SdkError("Hikvision recording schedule");
        }
        finally { Marshal.FreeHGlobal(block); }
    }
    /// <summary>
    /// The caller owns the returned block and must free it. On failure it is freed here before the
    /// exception is thrown.
    /// </summary>
    private nint ReadRecordPlan(int channel)
    {
        nint block = Marshal.AllocHGlobal(RecordPlanSize);
        Marshal.Copy(new byte[RecordPlanSize], 0, block, RecordPlanSize); int returned = 0;
        if (Function<ReadBufferFn>("NET_DVR_GetDeviceConfig")(userId, channel, GetRecordPlanCommand, block, RecordPlanSize, ref returned) == 0)
        { Marshal.FreeHGlobal(block); throw SdkError("Hikvision recording schedule"); }
        return block;
    }
    public string GetSamplesJson(DateTimeOffset from, DateTimeOffset to, int limit = 200) => throw Unsupported();
    public void SetStreaming(bool enabled) => throw Unsupported();
    public void StartUnsupported(string path, Action<int> progress) => throw Unsupported();
    public string GetDeviceInfoJson2() => throw Unsupported(); public string GetUsersJson() => throw Unsupported(); public string GetChannelListJson() => throw Unsupported();
    public string ApplyConfig(ScheduleMode mode) => throw Unsupported();
    public void SetPassword(PasswordRequest request) => throw Unsupported();
    public void StartPlayback(int channel) => throw Unsupported();
    public string GetLabels(IReadOnlyList<RecordRange> ranges) => throw Unsupported();
    public string GetStatusJson() => throw Unsupported();
    public void ApplyOverride(bool enabled) => throw Unsupported();
    public void SaveChannelMapping(DeviceSetting setting) => throw Unsupported();
    public void SetTunerCount(string value) => throw Unsupported();
    public string RegisterDevice(string host, string user, string secret) => throw Unsupported();
    public string ListUsers() => throw Unsupported();
    public string GetUserDetails(SensorState state) => throw Unsupported(); public void AddUser(SensorState state) => throw Unsupported(); public void RemoveUser(SensorState state) => throw Unsupported();
    public void ChangePassword(SensorState state) => throw Unsupported(); public void UpdateUser(SensorState state) => throw Unsupported(); public void SetUserRights(SensorState state) => throw Unsupported();
    /// <summary>
    /// Any call before Login, or after the owner has logged out, fails here.
    /// </summary>
    private void EnsureConnected() { if (userId == 0) throw new InvalidOperationException("The Hikvision connection is no longer available."); }
    /// <summary>
    /// Valid channels are 1..Channels. Before Login, Channels is 0, so every channel is rejected.
    /// </summary>
    private void EnsureChannel(int channel) { if (channel < 1 || channel > Channels) throw new InvalidOperationException("The selected NVR channel is unavailable."); }
    /// <summary>
    /// Reads the SDK's last error when the exception is built, so it must be created right after
    /// the failing call, before any other SDK call.
    /// </summary>
    private InvalidOperationException SdkError(string action)
    { int code = Function<InitializeFn>("NET_DVR_GetLastError")(); return new($"{action} failed with error {code}"); }
    /// <summary>
    /// Looks up the export on every call. NativeLibrary.GetExport throws when the name is missing.
    /// </summary>
    private T Function<T>(string name) where T : Delegate => Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(library, name));
    /// <summary>
    /// The field must keep room for a NUL terminator. A 128-byte field accepts at most 127 UTF-8
    /// bytes, and the temporary bytes are wiped either way.
    /// </summary>
    private static void WriteField(byte[] target, int offset, int size, string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        try { if (bytes.Length >= size) throw new ArgumentException("Hikvision device secret exceeds its fixed field."); bytes.CopyTo(target, offset); }
        finally { Array.Clear(bytes); }
    }
    /// <summary>
    /// Reads up to size bytes, stopping at the first NUL, and trims surrounding whitespace.
    /// </summary>
    private static string ReadText(byte[] source, int offset, int size)
    {
        int end = Array.IndexOf(source, (byte)0, offset, size);
        return Encoding.UTF8.GetString(source, offset, (end < 0 ? offset + size : end) - offset).Trim();
    }
    public void Dispose()
    {
        // Repeated calls do nothing. Both the live and playback streams are stopped for owner and
        // child sessions alike.
        if (disposed) return; disposed = true; Close(); Stop();
        // A child session stops here; the owner keeps the login and the SDK count.
        if (owner != null) return;
        if (userId != 0) { Function<ReleaseHandleFn>("NET_DVR_Logout")(userId); userId = 0; }
        // Only the last top-level session cleans up the SDK.
        lock (SdkLock) if (--sdkUsers == 0) Function<InitializeFn>("NET_DVR_Cleanup")();
        // Keeps the callback delegate reachable until all streams that might call it have been
        // stopped.
        GC.KeepAlive(frameCallback);
    }
    /// <summary>
    /// Each native import is bound to one of these stdcall delegates by Function; for the
    /// int-returning ones, the code treats 0 as failure.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int InitializeFn();
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int ReleaseHandleFn(nint handle);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int SetTimeoutFn(int timeout, int attempts);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate nint LoginFn(byte[] login, byte[] device);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int GetDeviceInfoFn(nint user, byte[] buffer);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int ReadBufferFn(nint user, int channel, int command, nint buffer, int size, ref int returned);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int GetChannelListFn(nint user, ref int count, nint buffer);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int SetRecordPlanFn(nint user, int channel, int command, nint buffer, int size);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate nint OpenStreamFn(nint user, byte[] info, nint callback, nint context);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int StartStreamFn(nint handle, int command);
    /// <summary>
    /// Receives a pointer to a decoded frame structure, which FrameWaiter reads by offset.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void FrameCallbackFn(nint handle, nint frame, nint user);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int StartPlaybackFn(nint handle, FrameCallbackFn callback, int mode, nint user);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int StartRecordingFn(nint handle, byte[] path, int type);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int SetPtzFn(nint user, int channel, int command, int speed);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int GetPresetsFn(nint user, int channel, nint buffer);
    // NET_DVR_PTZPreset_Other(userId, channel, command, presetName, presetNum).
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int SetOsdTextFn(nint user, int channel, int command, byte[] name, int preset);
    // NET_DVR_FindFile_V40/FindNextFile_V40/FindClose_V30.
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate nint FindRecordsFn(nint user, nint condition);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int ReadRecordEntryFn(nint find, nint result);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate nint StartDownloadFn(nint user, byte[] condition);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate nint StartDownloadByTimeFn(nint user, byte[] condition, byte[] path, int flags);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int GetPlaybackTimeFn(nint handle, int command, nint buffer);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int GetMonthRecordDaysFn(nint user, int channel, byte[] query, byte[] result);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int GetDeviceTimeFn(nint user, byte[] buffer);
    /// <summary>
    /// Hands at most one decoded frame to at most one waiting caller, while counting every frame
    /// that arrives.
    /// </summary>
    private sealed class FrameWaiter
    {
        public long Frames => Interlocked.Read(ref frames);
        /// <summary>
        /// Runs on the SDK callback thread for every frame.
        /// </summary>
        public void OnFrame(nint frame)
        {
            Interlocked.Increment(ref frames); TaskCompletionSource<byte[]?>? waiting;
            // pending is taken and cleared under the lock, so only one frame completes a given
            // wait. Frames with no waiter are only counted.
            lock (gate) { waiting = pending; if (waiting == null) return; pending = null; }
            // A conversion error is passed to the waiter instead of escaping into native code.
            try { waiting.TrySetResult(ConvertFrame(frame)); }
            catch (Exception error) { waiting.TrySetException(error); }
        }
        /// <summary>
        /// Returns null on timeout or when conversion failed.
        /// </summary>
        public byte[]? WaitForFrame(TimeSpan timeout)
        {
            // Continuations run asynchronously, so they never run on the native callback thread.
            var waiting = new TaskCompletionSource<byte[]?>(TaskCreationOptions.RunContinuationsAsynchronously);
            // A newer caller replaces any earlier waiter, and the earlier one then times out.
            lock (gate) pending = waiting;
            // A faulted task makes Task.Result throw AggregateException, which is turned into
            // null.
            try { return waiting.Task.Wait(timeout) ? waiting.Task.Result : null; }
            catch (AggregateException) { return null; }
            finally { lock (gate) if (pending == waiting) pending = null; }
        }
        /// <summary>
        /// Converts a planar 4:2:0 frame into a 24-bit bottom-up BMP file in memory.
        /// </summary>
        private static byte[] ConvertFrame(nint frame)
        {
            // Plane pointers are read at 0, 8 and 16, pitches at 32, 36 and 40, and height and
            // width at 48 and 52.
            nint yPlane = Marshal.ReadIntPtr(frame, 0), uPlane = Marshal.ReadIntPtr(frame, 8), vPlane = Marshal.ReadIntPtr(frame, 16);
            int yPitch = Marshal.ReadInt32(frame, 32), uPitch = Marshal.ReadInt32(frame, 36), vPitch = Marshal.ReadInt32(frame, 40);
            int height = Marshal.ReadInt32(frame, 48), width = Marshal.ReadInt32(frame, 52);
            // Sizes outside 16..8192, or missing planes, are rejected before anything is allocated
            // or copied.
            if (width is < 16 or > 8192 || height is < 16 or > 8192 || yPlane == 0 || uPlane == 0 || vPlane == 0)
                throw new InvalidDataException("Invalid NET_DVR_PlayBackPlayerCbInfo frame.");
            // Rows are padded to 4 bytes. Width 1281 gives (3843 + 3) & ~3 = 3844 and width 640
            // gives 1920; size adds the 54-byte header.
            int stride = width * 3 + 3 & ~3, size = 54 + stride * height; var bitmap = new byte[size];
            // Standard BMP headers: the 14-byte file header followed by a 40-byte info header with
            // one plane and 24 bits per pixel.
            bitmap[0] = (byte)'B'; bitmap[1] = (byte)'M';
            BitConverter.GetBytes(size).CopyTo(bitmap, 2);
            BitConverter.GetBytes(54).CopyTo(bitmap, 10);
            BitConverter.GetBytes(40).CopyTo(bitmap, 14);
            BitConverter.GetBytes(width).CopyTo(bitmap, 18);
            BitConverter.GetBytes(height).CopyTo(bitmap, 22);
            BitConverter.GetBytes((short)1).CopyTo(bitmap, 26);
            BitConverter.GetBytes((short)24).CopyTo(bitmap, 28);
            // "biSizeImage" at file offset 34: the aligned BGR24 pixel data size.
            BitConverter.GetBytes(stride * height).CopyTo(bitmap, 34);
            // Chroma rows are half width, rounded up, so odd widths keep their last column.
            var yRow = new byte[width]; var uRow = new byte[(width + 1) / 2]; var vRow = new byte[(width + 1) / 2];
            for (int row = 0; row < height; row++)
            {
                // Each chroma row serves two luma rows (row / 2), and each chroma sample serves
                // two columns.
                Marshal.Copy(yPlane + row * yPitch, yRow, 0, width); Marshal.Copy(uPlane + (row / 2) * uPitch, uRow, 0, uRow.Length);
                Marshal.Copy(vPlane + (row / 2) * vPitch, vRow, 0, vRow.Length);
                // BMP stores rows bottom-up, so source row 0 goes to the last bitmap row.
                int offset = 54 + (height - 1 - row) * stride;
                for (int column = 0; column < width; column++)
                {
                    // Limited-range YUV is offset by 16 and 128 before fixed-point conversion
                    // scaled by 256.
                    int luma = yRow[column] - 16, cb = uRow[column / 2] - 128, cr = vRow[column / 2] - 128;
                    // Bytes are written in BMP order: blue, then green, then red.
                    bitmap[offset++] = ClampByte(298 * luma + 516 * cb + 128 >> 8);
                    bitmap[offset++] = ClampByte(298 * luma - 100 * cb - 208 * cr + 128 >> 8);
                    bitmap[offset++] = ClampByte(298 * luma + 409 * cr + 128 >> 8);
                }
            }
            return bitmap;
        }
        /// <summary>
        /// Keeps converted values inside 0..255 rather than letting them wrap.
        /// </summary>
        private static byte ClampByte(int value) => (byte)Math.Clamp(value, 0, 255);
        private readonly object gate = new();
        /// <summary>
        /// The single outstanding waiter, or null when no one is waiting.
        /// </summary>
        private TaskCompletionSource<byte[]?>? pending;
        private long frames;
    }
}
