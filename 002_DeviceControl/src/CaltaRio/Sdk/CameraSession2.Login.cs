/*
 * Logs a session into a GeoVision recorder through the native SDK and builds preview, snapshot,
 * recording, PTZ, OSD-name and recorded-footage search on the handle it gets back. Login packs the
 * connection fields into a fixed byte block, polls the logon status, and only then stores
 * nativeHandle and reads device info. Every later guarded call goes through EnsureConnected, which
 * rejects a negative handle or a disposed session. Configuration reads put the buffer's own length
 * in its first four bytes. Snapshots run on a child session built with this one as parent; it
 * shares the parent's name cache, and on disposal it neither logs off nor releases talk.
 */
using System.Diagnostics;
using System.Text;
using CaltaRio.Core;
using DeviceControl;
using d;

namespace CaltaRio.Sdk;

public sealed partial class CameraSession2 : IPlaybackSource, IDisposable
{
    public void Login(ConnectionSettings source)
    {
        RecordingPolicy.Apply(source);
        source.RequireGeoVisionSdkTransport();
        // RequireGeoVisionSdkTransport runs first, and this second check still throws for any
        // Transport other than GeoVision.
        if (source.Transport != CameraTransport.GeoVision)
        {
            throw new InvalidOperationException(
                "GeoVision SDK stream support is available only for GeoVision NVR/DVR sources.");
        }

        // The 424-byte login block starts with its own length, then holds the host at offset 36
        // (32 bytes), the user at 100 (16), the password at 116 (16) and the port as an int at
        // 164.
        var login = new ByteBuffer { Data = new byte[424] };
        BitConverter.GetBytes(login.Data.Length).CopyTo(login.Data, 0);
        CopyUtf8String(36, 32, source.SdkHost, ref login);
        CopyUtf8String(100, 16, source.Username, ref login);
        CopyUtf8String(116, 16, source.Password, ref login);
        BitConverter.GetBytes(source.SdkPort).CopyTo(login.Data, 164);

        int result = LogonV4(0, login.Data, login.Data.Length);
        // The block is wiped straight after the call and before the result is checked, so the
        // credential bytes are cleared on failure too.
        Array.Clear(login.Data);
        if (result < 0)
        {
            throw SdkError("connect to the NVR", result);
        }

        // Logon completes asynchronously: the status is polled every 100 ms for up to 20 s, and 0,
        // 4, 5, 7 or 8 stop the wait. Only 0 is accepted. For example, status 5 after 300 ms leads
        // to Logoff and "(SDK result 5)". On timeout the last polled status is reported.
        Stopwatch timeout = Stopwatch.StartNew();
        int condition = -1;
        while (timeout.Elapsed < TimeSpan.FromSeconds(20))
        {
            condition = GetLogonStatus(result);
            if (condition is 0 or 4 or 5 or 7 or 8)
            {
                break;
            }

            Thread.Sleep(100);
        }

        if (condition != 0)
        {
            Logoff(result);
            throw SdkError("connect to the NVR", condition);
        }
        // The handle is stored only after a successful logon, so EnsureConnected keeps rejecting a
        // session whose logon failed.
        nativeHandle = result;

        // The connection values are kept in these fields under their existing names.
        // workingDirectory later goes into the StartRecord request, and Dispose blanks
        // lastErrorText and versionText for a session without a parent.
        workingDirectory = source.SdkHost;
        lastErrorText = source.Username;
        versionText = source.Password;
        deviceType = source.SdkPort;
        httpPort = source.HttpPort;

        // Channels is overwritten only when the SDK call succeeds and reports a positive count;
        // otherwise its earlier value stays.
        int cameraCount = 0;
        if (GetChannelNum(result, ref cameraCount) >= 0 && cameraCount > 0)
        {
            Channels = cameraCount;
        }

        // BuildDeviceInfo must run after Channels is set, because the device kind depends on the
        // channel count.
        Device = BuildDeviceInfo();
        StartBackgroundTask();
    }

    private DeviceInfo BuildDeviceInfo()
    {
        // A device with more than one channel is a recorder, a single-channel one a camera.
        string kind = Channels > 1 ? Resources.Messages.Oa() : Resources.Messages.eh();

        // Command 129 returns 132 bytes with the serial at offset 4 and the model at offset 68, 64
        // bytes each. Command 186 returns 68 bytes with the firmware at offset 4. A refused read
        // gives empty text, and an empty model falls back to "GeoVision Device".
        byte[]? props = TryReadBytes(129, 0, 132);
        string model = props == null ? string.Empty : CString(props, 68, 64);
        string serial = props == null ? string.Empty : CString(props, 4, 64);

        byte[]? version = TryReadBytes(186, 0, 68);
        string firmware = version == null ? string.Empty : CString(version, 4, 64);

        return new DeviceInfo("GeoVision",
            string.IsNullOrEmpty(model) ? "GeoVision Device" : model,
            firmware, serial, kind);
    }

    private void EnsureConnected()
    {
        // Dispose sets isLoggedOn before anything else, so after disposal every method guarded
        // here throws, just as with a negative handle.
        if (nativeHandle < 0 || isLoggedOn)
        {
            throw new InvalidOperationException("The GeoVision SDK connection is unavailable.");
        }
    }

    private void ValidateChannel(int hikNumber)
    {
        // Channel numbers are 1-based and inclusive: with Channels = 16, 1 to 16 pass while 0 and
        // 17 throw.
        if (hikNumber < 1 || hikNumber > Channels)
        {
            throw new InvalidOperationException("The requested HikNumber is invalid for this NVR.");
        }
    }

    // GeoVision addresses cameras as 0-based CH values on the wire.
    private static int ToZeroBased(int hikNumber) => hikNumber - 1;

    /// <summary>
    /// The code is widened to long before Math.Abs, so int.MinValue cannot overflow. A code of -7
    /// is shown as "SDK result 7".
    /// </summary>
    private static InvalidOperationException SdkError(string operation, int code) =>
        new($"GeoVision SDK could not {operation} (SDK result {Math.Abs((long)code)})");

    private static InvalidOperationException CreateNotSupportedError() =>
        new(Resources.Messages.OD());

    /// <summary>Sends a scalar/structure request and keeps the size the caller's buffer carries.</summary>
    private byte[] Read(int cmd, int channel, int size)
    {
        EnsureConnected();
        // The first four bytes carry the buffer size. The whole buffer is returned whatever the
        // received count is, so callers read fields at fixed offsets.
        byte[] buffer = new byte[size];
        BitConverter.GetBytes(size).CopyTo(buffer, 0);
        int received = 0;
        int code = GetDevConfig(nativeHandle, cmd, channel, buffer, size, ref received);
        if (code < 0)
        {
            throw SdkError("read SDK setting " + cmd, code);
        }

        return buffer;
    }

    /// <summary>Writes a scalar/structure request.</summary>
    private void Write(int cmd, int channel, byte[] request)
    {
        EnsureConnected();
        // The request goes out unchanged, so the caller must fill every field, including any
        // leading length.
        int code = SetDevConfig(nativeHandle, cmd, channel, request, request.Length);
        if (code < 0)
        {
            throw SdkError("write SDK setting " + cmd, code);
        }
    }

    /// <summary>Queries a datablock; null if refused.</summary>
    private byte[]? TryReadBytes(int cmd, int channel, int size)
    {
        // Unlike Read, this skips EnsureConnected and never throws: any negative SDK result
        // becomes null. BuildDeviceInfo relies on this so that missing properties only leave
        // fields empty.
        byte[] buffer = new byte[size];
        BitConverter.GetBytes(size).CopyTo(buffer, 0);
        int received = 0;
        return GetDevConfig(nativeHandle, cmd, channel, buffer, size, ref received) < 0
            ? null
            : buffer;
    }

    internal static string CString(byte[] buffer, int offset, int length)
    {
        // The text ends at the first zero byte inside the window, or at the end of the window. For
        // example, bytes 'A','B',0,'C' with length 4 give "AB". The result is decoded as UTF-8 and
        // trimmed.
        int end = Array.IndexOf(buffer, (byte)0, offset, length);
        if (end < 0)
        {
            end = offset + length;
        }

        return Encoding.UTF8.GetString(buffer, offset, end - offset).Trim();
    }

    /// <summary>
    /// BitConverter writes in the host's byte order.
    /// </summary>
    internal static void StoreInt(byte[] buffer, int offset, int value) =>
        BitConverter.GetBytes(value).CopyTo(buffer, offset);

    /// <summary>
    /// The value is cut to 16 bits, so 70000 is stored as 4464.
    /// </summary>
    private static void StoreUShort(byte[] buffer, int offset, int value) =>
        BitConverter.GetBytes((ushort)value).CopyTo(buffer, offset);

    private static void SetAscii(byte[] buffer, int offset, string text, int field)
    {
        byte[] encoded = Encoding.ASCII.GetBytes(text);
        // At most field - 1 bytes are copied, so the last byte of the field keeps its zero. With
        // field 16, a 20-character text gives 15 bytes. ASCII encoding turns non-ASCII characters
        // into '?'.
        Array.Copy(encoded, 0, buffer, offset, Math.Min(encoded.Length, field - 1));
    }

    private static void SetDateTime(byte[] buffer, int offset, DateTimeOffset time)
    {
        // Writes 12 bytes as six unsigned 16-bit local-time fields: year, month, day, hour, minute
        // and second. QueryRawRecords places them at offsets 8 and 20.
        DateTime local = time.LocalDateTime;
        StoreUShort(buffer, offset, local.Year);
        StoreUShort(buffer, offset + 2, local.Month);
        StoreUShort(buffer, offset + 4, local.Day);
        StoreUShort(buffer, offset + 6, local.Hour);
        StoreUShort(buffer, offset + 8, local.Minute);
        StoreUShort(buffer, offset + 10, local.Second);
    }

    private static long ReadDateTime(byte[] buffer, int offset)
    {
        try
        {
            // Reads the same six-field layout back. A zeroed or invalid field, such as month 0,
            // makes the DateTime constructor throw, and the catch returns 0. QueryRawRecords drops
            // such records through its start > 0 check.
            var time = new DateTimeOffset(new DateTime(
                BitConverter.ToUInt16(buffer, offset),
                BitConverter.ToUInt16(buffer, offset + 2),
                BitConverter.ToUInt16(buffer, offset + 4),
                BitConverter.ToUInt16(buffer, offset + 6),
                BitConverter.ToUInt16(buffer, offset + 8),
                BitConverter.ToUInt16(buffer, offset + 10),
                DateTimeKind.Local));
            return time.ToUnixTimeSeconds();
        }
        catch (ArgumentOutOfRangeException)
        {
            return 0;
        }
    }

    private static string EnsureWorkingDirectory(string configured)
    {
        // Files in the created folder that DelegateCache.Instance.IsOlderThanDay accepts are
        // deleted. A path with any non-ASCII character is turned into its short form by
        // GetShortPathNameW with a 260-character buffer, and a zero result throws.
        string path = Path.Combine(Path.GetFullPath(configured), Resources.Messages.IL(), Resources.Messages.Oe());
        Directory.CreateDirectory(path);

        foreach (string stale in Directory.EnumerateFiles(path).Where(DelegateCache.Instance.IsOlderThanDay))
        {
            DeleteFileQuietly(stale);
        }

        if (path.All(char.IsAscii))
        {
            return path;
        }

        var shortPath = new StringBuilder(260);
        if (GetShortPathNameW(path, shortPath, shortPath.Capacity) <= 0u)
        {
            throw new InvalidOperationException(Resources.Messages.OF());
        }

        return shortPath.ToString();
    }

    private string CreateTempPath(string extension)
    {
        // The GUID keeps temp names unique inside the deviceAddress folder.
        return Path.Combine(deviceAddress, Guid.NewGuid().ToString(Resources.Messages.Cu()) + extension);
    }

    private static void MoveFileReplacing(string source, string destination)
    {
        // The destination folder is created first, and the move overwrites an existing file.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination))!);
        File.Move(source, destination, true);
    }

    private static bool WaitUntil(Func<bool> condition, TimeSpan timeout)
    {
        Stopwatch elapsed = Stopwatch.StartNew();
        // The condition is checked before the timeout on every 50 ms pass, so a condition that
        // becomes true at the last check still returns true.
        while (!condition())
        {
            if (elapsed.Elapsed > timeout)
            {
                return false;
            }

            Thread.Sleep(50);
        }

        return true;
    }

    private static void RunSdkTimeoutCheck()
    {
        // A background thread runs the message loop. The code waits up to 5 s for its ready signal
        // and then registers nativeWindowHandle with SetMsgHandleEx using the three given values.
        var pump = new MessagePump { readySignal = new ManualResetEventSlim() };
        try
        {
            new Thread(pump.RunMessageLoop) { IsBackground = true, Name = Resources.Messages.Of() }.Start();
            pump.readySignal.Wait(TimeSpan.FromSeconds(5));
            SetMsgHandleEx(2025u, nativeWindowHandle, 91934u, 91935u);
        }
        finally
        {
            pump.readySignal?.Dispose();
        }
    }

    private static void InitializeSdkSettings()
    {
        // The 20-byte block holds its length and then four ints. Only the one at offset 12 varies:
        // 7 when Options.Wanted is set, else 0. The SDK result is kept in sessionCounter2.
        byte[] config = new byte[20];
        StoreInt(config, 0, config.Length);
        StoreInt(config, 4, 0);
        StoreInt(config, 8, 0);
        StoreInt(config, 12, Options.Wanted ? 7 : 0);
        StoreInt(config, 16, 0);
        sessionCounter2 = SetAVMode(-1, 3, config, config.Length);
    }

    public void Dispose()
    {
        // isLoggedOn works as the disposed flag, so only the first Dispose call does any work.
        if (isLoggedOn)
        {
            return;
        }

        isLoggedOn = true;
        // Streams, PTZ and the child session are released before PlaybackLock is taken.
        ReleaseResources();
        lock (PlaybackLock)
        {
            // Only a session without a parent disposes configStore, clears the stored user and
            // password text, and logs off the handle.
            if (parent == null)
            {
                configStore?.Dispose();
                configStore = null;
                lastErrorText = versionText = string.Empty;
            }

            if (parent == null && nativeHandle >= 0)
            {
                Logoff(nativeHandle);
            }

            // Every disposed session decrements sessionCounter, and Cleanup runs when it reaches
            // zero.
            if (--sessionCounter == 0)
            {
                Cleanup();
            }
        }
    }

    private void ReleaseResources()
    {
        // Close also stops any recording, and StopMove halts any PTZ motion still running. Talk
        // release and heartbeatTimer belong to the parent session only.
        Close();
        Stop();
        StopMove();
        if (parent == null)
        {
            ReleaseTalk();
        }

        lock (infoLock)
        {
            ResetChild();
        }

        if (parent == null)
        {
            heartbeatTimer?.Dispose();
        }

        status?.Dispose();
        status = null;
    }

    public IReadOnlyList<global::D.ChannelInfo> GetChannels()
    {
        EnsureConnected();
        // Produces one description per channel number, from 1 to Channels: with 4 channels, 1, 2,
        // 3 and 4.
        return Enumerable.Range(1, Channels).Select(DescribeChannel).ToArray();
    }

    private int? GetChannelHandle(int channel)
    {
        // Command 222 uses a 12-byte buffer that starts with its own length. The int at offset 4
        // is returned, or null if the SDK refuses.
        byte[] buffer = new byte[12];
        StoreInt(buffer, 0, buffer.Length);
        int received = 0;
        if (GetDevConfig(nativeHandle, 222, channel, buffer, buffer.Length, ref received) >= 0)
        {
            return BitConverter.ToInt32(buffer, 4);
        }

        return null;
    }

    private string GetChannelName(int channel)
    {
        // A name set through SetChannelName wins over the device's stored name. A failed SDK read
        // gives an empty string, and the result is not cached.
        string? cached = GetCachedName(channel);
        if (cached != null)
        {
            return cached;
        }

        byte[] buffer = new byte[64];
        if (GetCustomChannelName(nativeHandle, ToZeroBased(channel), 0, buffer) >= 0)
        {
            return CString(buffer, 0, buffer.Length);
        }

        return string.Empty;
    }

    private string? GetCachedName(int channel)
    {
        // Child sessions look up the parent's cache, so names set through either session are seen
        // by both.
        return (parent ?? this).stringCache.TryGetValue(channel, out string? name) ? name : null;
    }

    public void SetChannelName(int channel, string name)
    {
        EnsureConnected();
        ValidateChannel(channel);
        // The name is trimmed and cut to 32 UTF-8 bytes. The decoded, re-trimmed text is what the
        // device is expected to echo, and a name that ends up empty is rejected.
        byte[] encoded = ByteHelpers.TruncateUtf8(name.Trim(), 32);
        string expected = Encoding.UTF8.GetString(encoded).Trim();
        if (expected.Length == 0)
        {
            throw new InvalidOperationException(Resources.Messages.OG());
        }

        byte[] current = new byte[64];
        uint osdType = 0u;
        // The current OSD is read first to get osdType, which is passed back unchanged to
        // SetOsdText.
        int code = GetOsdText(nativeHandle, ToZeroBased(channel), current, ref osdType);
        if (code < 0)
        {
            throw SdkError(Resources.Messages.Og(), code);
        }

        // 33 bytes hold up to 32 name bytes plus a trailing zero.
        byte[] request = new byte[33];
        encoded.CopyTo(request, 0);
        int written = SetOsdText(nativeHandle, ToZeroBased(channel), request, osdType);
        if (written < 0)
        {
            throw SdkError(Resources.Messages.OH(), written);
        }

        // Polls every 250 ms until the device reports the new name, and gives up with an exception
        // after 5 s. Read errors here are ignored, so such a pass fails the compare and polling
        // goes on.
        Stopwatch elapsed = Stopwatch.StartNew();
        while (true)
        {
            byte[] check = new byte[64];
            uint ignored = 0u;
            GetOsdText(nativeHandle, ToZeroBased(channel), check, ref ignored);
            if (CString(check, 0, check.Length) == expected)
            {
                break;
            }

            if (elapsed.Elapsed > TimeSpan.FromSeconds(5))
            {
                throw new InvalidOperationException(Resources.Messages.Oh());
            }

            Thread.Sleep(250);
        }

        (parent ?? this).stringCache[channel] = expected;
    }

    public void StartPreview(int channel, bool subStream, nint window = 0)
    {
        EnsureConnected();
        ValidateChannel(channel);
        // Preview needs a real window handle; a zero handle gets the not-supported error.
        if (window == IntPtr.Zero)
        {
            throw CreateNotSupportedError();
        }

        // Any earlier stream is closed first, so pendingUserId holds at most one stream at a time.
        Close();
        lock (workingDirectoryLock)
        {
            Interlocked.Exchange(ref loginStartTicks, 0L);
            pendingUserId = StartRecord(channel, subStream, window);
        }
    }

    private uint StartRecord(int channel, bool subStream, nint window)
    {
        var state = new CallbackState();
        // The 320-byte request holds the login handle at 0, the zero-based channel at 4,
        // workingDirectory as up to 15 ASCII bytes at 263, the values 1 and 20 at 280 and 284, and
        // the sub-stream flag at 304.
        byte[] request = new byte[320];
        StoreInt(request, 0, nativeHandle);
        StoreInt(request, 4, ToZeroBased(channel));
        SetAscii(request, 263, workingDirectory, 16);
        StoreInt(request, 280, 1);
        StoreInt(request, 284, 20);
        StoreInt(request, 304, subStream ? 1 : 0);
        uint handle = 0u;
        // state keeps channelCounter as it was before the stream opens. WaitUntil then polls
        // state.HasChanged for up to 15 s before playback starts.
        state.lastVersion = Volatile.Read(ref channelCounter);
        int code = StartRecv(ref handle, request, IntPtr.Zero);
        if (code < 0)
        {
            throw SdkError(Resources.Messages.iQ(), code);
        }

        // The handle goes into sessionsByHandle before the raw-frame callback is attached, and
        // every failure path after this point removes it again through ReleaseStream.
        sessionsByHandle[handle] = this;
        SetRawFrameCallBack(handle, messageCallback, IntPtr.Zero);
        if (!WaitUntil(state.HasChanged, TimeSpan.FromSeconds(15)))
        {
            ReleaseStream(handle);
            throw new InvalidOperationException(Resources.Messages.OI());
        }

        int played = StartPlay(handle, window, new byte[16], 0u);
        if (played < 0)
        {
            ReleaseStream(handle);
            throw SdkError(Resources.Messages.iQ(), played);
        }

        return handle;
    }

    private static void ReleaseStream(uint handle)
    {
        // The map entry is removed before the stream stops.
        sessionsByHandle.TryRemove(handle, out _);
        StopRecv(handle);
    }

    public void Close()
    {
        // Recording is stopped first, while the stream handle still exists. pendingUserId is then
        // cleared under the lock before play and receive stop.
        StopRecording();
        lock (workingDirectoryLock)
        {
            if (pendingUserId is not uint handle)
            {
                return;
            }

            pendingUserId = null;
            StopPlay(handle);
            ReleaseStream(handle);
        }
    }

    public void Pause()
    {
    }

    public void SetSound(bool enabled)
    {
        // playState is updated even with no live stream; the SDK command (8 for on, 9 for off)
        // goes only to a live stream.
        playState?.SetSound(enabled);
        if (pendingUserId is not uint handle)
        {
            return;
        }

        PlayerControl(handle, enabled ? 8 : 9, null!, 0, IntPtr.Zero);
    }

    public void ExportClip(string path)
    {
        // The output file is prepared before the check, and the call throws when there is no live
        // stream or the capture fails.
        PathUtil.PrepareOutputFile(path);
        if (pendingUserId is not uint handle || LoadRecordBuffer(handle) is not byte[] image)
        {
            throw new InvalidOperationException(Resources.Messages.jM());
        }

        File.WriteAllBytes(path, image);
    }

    private static byte[]? LoadRecordBuffer(uint handle)
    {
        // The 4 MiB buffer (4 × 1024 × 1024) is passed with length as an in/out value. A reported
        // length of 150000 gives a 150000-byte copy, clamped to the buffer size.
        byte[] buffer = new byte[4194304];
        int length = buffer.Length;
        if (CapturePicData(handle, 2, buffer, ref length) < 0 || length <= 0)
        {
            return null;
        }

        return buffer[..Math.Min(length, buffer.Length)];
    }

    public void StartRecording(string path)
    {
        if (pendingUserId is not uint handle)
        {
            throw new InvalidOperationException(Resources.Messages.jM());
        }

        PathUtil.PrepareOutputFile(path);
        // Capture writes into a temp file. statusText keeps the temp path and infoText the final
        // path until StopRecording moves the file.
        string temp = CreateTempPath(Resources.Messages.hP());
        int code = StartCaptureFile(handle, temp, 10);
        if (code < 0)
        {
            throw SdkError(Resources.Messages.jR(), code);
        }

        (statusText, infoText) = (temp, path);
    }

    public void StopRecording()
    {
        // An empty statusText means no recording is running, so the call does nothing.
        if (statusText.Length == 0)
        {
            return;
        }

        if (pendingUserId is uint handle)
        {
            StopCaptureFile(handle);
        }

        // The temp file is moved only if it exists, and both paths are cleared either way.
        if (File.Exists(statusText))
        {
            MoveFileReplacing(statusText, infoText);
        }

        statusText = infoText = string.Empty;
    }

    public byte[] ReadFrame(int channel, bool subStream = false)
    {
        Stopwatch elapsed = Stopwatch.StartNew();
        // Repeats 300 ms attempts with 100 ms pauses. When every attempt times out, about 37
        // attempts fit in the 15 s budget before the exception.
        while (elapsed.Elapsed < TimeSpan.FromSeconds(15))
        {
            byte[]? frame = ReadFrameWithin(channel, subStream, TimeSpan.FromMilliseconds(300));
            if (frame != null)
            {
                return frame;
            }

            Thread.Sleep(100);
        }

        throw new InvalidOperationException(Resources.Messages.Oi());
    }

    public byte[]? ReadFrameWithin(int channel, bool subStream, TimeSpan timeout)
    {
        // A child session keeps one stream alive for the channel and stream pair held in
        // alarmCount and isPlaying. Asking for a different pair replaces the child: the old one is
        // disposed in the background and ApplyToggle is started as keepAliveTask.
        var state = new IdleTimerState { streamHandle = channel, pauseRequested = subStream, owner = this };
        EnsureConnected();
        ValidateChannel(state.streamHandle);
        Task task;
        CameraSession2 child;
        lock (infoLock)
        {
            if (childClient == null || alarmCount != state.streamHandle || isPlaying != state.pauseRequested)
            {
                var toggle = new DeferredToggle { timer = state };
                ResetChild();
                toggle.owner = childClient = new CameraSession2(this);
                alarmCount = toggle.timer.streamHandle;
                isPlaying = toggle.timer.pauseRequested;
                keepAliveTask = Task.Run(toggle.ApplyToggle);
                if (heartbeatTimer == null)
                {
                    // The two-second heartbeat timer is created once and reused by later children.
                    heartbeatTimer = new Timer(toggle.timer.OnTimer, null, 2000, 2000);
                }
            }

            lastSeen = DateTime.UtcNow;
            task = keepAliveTask!;
            child = childClient;
        }

        try
        {
            // If the start task is not done within the timeout, null is returned and the task
            // keeps running, so a later call can find it finished. The AggregateException is
            // swallowed here because IsFaulted is checked next.
            if (!task.Wait(timeout))
            {
                return null;
            }
        }
        catch (AggregateException)
        {
        }

        if (task.IsFaulted)
        {
            lock (infoLock)
            {
                // The child is reset only if it is still the one this call waited on, so a newer
                // child from another call is left alone.
                if (ReferenceEquals(childClient, child))
                {
                    ResetChild();
                }
            }

            throw task.Exception!.InnerException!;
        }

        // The snapshot comes from the child's live stream, and is null when the child has no
        // stream handle.
        return child.pendingUserId is uint handle ? LoadRecordBuffer(handle) : null;
    }

    private void ResetChild()
    {
        // Callers hold infoLock. The child is detached first, and its Dispose runs on the thread
        // pool so its blocking teardown happens outside the lock.
        CameraSession2? child = childClient;
        childClient = null;
        keepAliveTask = null;
        if (child != null)
        {
            Task.Run(child.Dispose);
        }
    }

    private void StartPreviewWindow(int channel, bool subStream)
    {
        if (status == null)
        {
            // The window is created on first use, at 704×396 for the sub-stream or 1280×720
            // otherwise, and is then reused whatever stream is asked for later.
            status = subStream ? new MessageWindow(704, 396) : new MessageWindow(1280, 720);
        }

        StartPreview(channel, subStream, status.Handle);
    }

    public void StartContinuousMove(int channel, float pan, float tilt, float zoom)
    {
        EnsureConnected();
        ValidateChannel(channel);
        StopMove();
        // Zoom takes priority over pan and tilt, and pan combined with tilt gives a diagonal
        // command. For example, pan -0.5 with tilt 0.3 gives 6, while zoom 0.2 gives 10 whatever
        // the pan is.
        int command = zoom > 0f ? 10
            : zoom < 0f ? 11
            : pan < 0f ? (tilt > 0f ? 6 : tilt < 0f ? 8 : 3)
            : pan > 0f ? (tilt > 0f ? 5 : tilt < 0f ? 7 : 4)
            : tilt > 0f ? 1
            : tilt < 0f ? 2
            : 0;
        if (command == 0)
        {
            return;
        }

        // Speed is the largest magnitude times 8, rounded and kept within 1 to 8: 0.3 gives 2, and
        // 0.05 rounds to 0 and is raised to 1.
        int speed = Math.Clamp(
            (int)Math.Round((double)(Math.Max(Math.Abs(pan), Math.Max(Math.Abs(tilt), Math.Abs(zoom))) * 8f)), 1, 8);
        int code = DeviceCtrlEx(nativeHandle, ToZeroBased(channel), command, speed, speed, 0);
        if (code < 0)
        {
            throw SdkError(Resources.Messages.OJ(), code);
        }

        // The matching stop command is 34 after 11, 32 after 10, and 61 otherwise. A non-zero
        // channelNumber marks a running move, and loginHandle keeps its channel.
        int stopCommand = command switch
        {
            11 => 34,
            10 => 32,
            _ => 61,
        };
        loginHandle = channel;
        channelNumber = stopCommand;
    }

    public void StopMove()
    {
        if (channelNumber == 0)
        {
            return;
        }

        // The command is cleared before it is sent, so a later call will not send it again. The
        // SDK result is not checked.
        int command = channelNumber;
        channelNumber = 0;
        DeviceCtrlEx(nativeHandle, ToZeroBased(loginHandle), command, 0, 0, 0);
    }

    public PtzSupport GetPtzSupport(int channel)
    {
        return PtzSupport.None;
    }

    public IReadOnlyList<CamDiscovery.NamedToken> GetPresets(int channel)
    {
        throw CreateNotSupportedError();
    }

    public void SavePreset(int channel, int preset)
    {
        EnsureConnected();
        ValidateChannel(channel);
        // Preset numbers must be from 1 to 255.
        if (preset < 1 || preset > 255)
        {
            throw new InvalidOperationException(Resources.Messages.Oj());
        }

        int code = DeviceCtrlEx(nativeHandle, ToZeroBased(channel), 25, preset, 0, 0);
        if (code < 0)
        {
            throw SdkError(Resources.Messages.OK(), code);
        }
    }

    public void SetPresetEnabled(int channel, int preset, bool enabled)
    {
        EnsureConnected();
        ValidateChannel(channel);
        if (preset < 1 || preset > 255)
        {
            throw new InvalidOperationException(Resources.Messages.Oj());
        }

        // The command code comes from CoverAreaLimit when enabling and from
        // ExceptionTimeoutSeconds when disabling.
        int code = DeviceCtrlEx(nativeHandle, ToZeroBased(channel), enabled ? CoverAreaLimit : ExceptionTimeoutSeconds, preset, 0, 0);
        if (code < 0)
        {
            throw SdkError(Resources.Messages.OK(), code);
        }
    }

    private IReadOnlyList<(long, long)> QueryRanges(int channel, DateTimeOffset from, DateTimeOffset to, int limit = 4000)
    {
        // File names are dropped and duplicate ranges removed, keeping the start-time order from
        // QueryRawRecords.
        return QueryRawRecords(channel, from, to, limit)
            .Select(record => (record.Item1, record.Item2))
            .Distinct()
            .ToArray();
    }

    private IReadOnlyList<(long, long, string)> QueryRawRecords(int channel, DateTimeOffset from, DateTimeOffset to, int limit = 4000)
    {
        EnsureConnected();
        var records = new List<(long, long, string)>();
        // Pages hold 10 records, with the page index at offset 36. The limit is checked only
        // between pages, so one page can take the total up to 9 past it. A channel of 0 or below
        // sends 255 in the channel slot.
        for (int page = 0; page < 1000 && records.Count < limit; page++)
        {
            byte[] query = new byte[48];
            StoreInt(query, 0, 255);
            StoreInt(query, 4, channel > 0 ? ToZeroBased(channel) : 255);
            SetDateTime(query, 8, from);
            SetDateTime(query, 20, to);
            StoreInt(query, 32, 10);
            StoreInt(query, 36, page);
            StoreInt(query, 40, 1);
            StoreInt(query, 44, 0);
            int count = 0;
            // StateLock serialises queries so that a change in lastErrorCode belongs to this
            // query. The count is read once that value moves away from its snapshot, and the query
            // gives up after 60 s.
            lock (StateLock)
            {
                int version = Volatile.Read(ref lastErrorCode);
                int code = NetFileQuery(nativeHandle, query);
                if (code < 0)
                {
                    throw SdkError(Resources.Messages.Ok(), code);
                }

                Stopwatch wait = Stopwatch.StartNew();
                int total = 0;
                while (true)
                {
                    if (Volatile.Read(ref lastErrorCode) != version)
                    {
                        NetFileGetFileCount(nativeHandle, ref total, ref count);
                        break;
                    }

                    if (wait.Elapsed > TimeSpan.FromSeconds(60))
                    {
                        throw new InvalidOperationException(Resources.Messages.OL());
                    }

                    Thread.Sleep(20);
                }

                for (int index = 0; index < count; index++)
                {
                    byte[] record = new byte[288];
                    if (NetFileGetQueryfile(nativeHandle, index, record) >= 0)
                    {
                        // Start and end times sit at offsets 258 and 270 of each 288-byte record,
                        // and the name at offset 8. A record is kept only if its start is non-zero
                        // and its end is later than its start.
                        long start = ReadDateTime(record, 258);
                        long end = ReadDateTime(record, 270);
                        if (start > 0L && end > start)
                        {
                            records.Add((start, end, CString(record, 8, 250)));
                        }
                    }
                }
            }

            // A page with fewer than 10 records is the last one.
            if (count < 10)
            {
                break;
            }
        }

        return records.Distinct().OrderBy(record => record.Item1).ToArray();
    }

    public IReadOnlyList<long> GetAvailableDays(int channel, DateTimeOffset from, DateTimeOffset to)
    {
        var days = new List<long>();
        // Local calendar days are checked from the date of from, stopping before to and after
        // today. From the 3rd at 15:00 to the 5th at 00:00, the 3rd and the 4th are checked, each
        // with a query limited to 10 records.
        for (DateTime day = from.LocalDateTime.Date; day < to.LocalDateTime && day <= DateTime.Today; day = day.AddDays(1))
        {
            if (QueryRanges(channel, new DateTimeOffset(day), new DateTimeOffset(day.AddDays(1)), 10).Count > 0)
            {
                days.Add(new DateTimeOffset(day).ToUnixTimeSeconds());
            }
        }

        return days;
    }

    public IReadOnlyList<long> GetRecordingSegments(int channel, DateTimeOffset from, DateTimeOffset to)
    {
        // The window must be positive and at most one day plus one minute.
        if (to <= from || to - from > TimeSpan.FromDays(1) + TimeSpan.FromMinutes(1))
        {
            throw new InvalidOperationException(Resources.Messages.HV());
        }

        var segments = new List<long>();
        long lastEnd = long.MinValue;
        // Ranges come sorted by start and are clipped to the window. A range starting within 5 s
        // of the last end extends it, since Count - 2 is the last end. The output is a flat list
        // of start, end, 0 triples: (100,200), (203,300) and (400,500) give 100, 300, 0, 400, 500,
        // 0.
        foreach ((long start, long end) in QueryRanges(channel, from, to, 4000))
        {
            long clippedStart = Math.Max(start, from.ToUnixTimeSeconds());
            long clippedEnd = Math.Min(end, to.ToUnixTimeSeconds());
            if (clippedEnd > clippedStart)
            {
                if (segments.Count > 0 && clippedStart <= lastEnd + 5L)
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
        }

        return segments;
    }

    public IReadOnlyList<long> GetRecordedUnixRanges()
    {
        DateTimeOffset now = DateTimeOffset.Now;
        // Asks all channels over the last 400 days with a limit of 10, and uses the earliest start
        // among what comes back.
        IReadOnlyList<(long, long)> all = QueryRanges(0, now.AddDays(-400), now.AddDays(1), 10);
        if (all.Count == 0)
        {
            return Array.Empty<long>();
        }

        // Windows reaching back 1 h, 6 h, 1 d, 7 d and 31 d are tried in turn. The first non-empty
        // one gives the latest end, and if none has records the wide query's latest end is used.
        foreach (TimeSpan span in new[] { TimeSpan.FromHours(1), TimeSpan.FromHours(6), TimeSpan.FromDays(1), TimeSpan.FromDays(7), TimeSpan.FromDays(31) })
        {
            IReadOnlyList<(long, long)> recent = QueryRanges(0, now - span, now.AddDays(1), 4000);
            if (recent != null && recent.Count > 0)
            {
                return new ReadOnlyArrayList<long>(new[] { all.Min(range => range.Item1), recent.Max(range => range.Item2) });
            }
        }

        return new ReadOnlyArrayList<long>(new[] { all.Min(range => range.Item1), all.Max(range => range.Item2) });
    }

    public IReadOnlyList<long> GetRecordRangeUnix(int channel, DateTimeOffset from)
    {
        var finder = new FirstRecordFinder { threshold = from };
        (long, long) first = QueryRanges(channel, finder.threshold, finder.threshold.AddDays(31), 20)
            .FirstOrDefault(finder.IsAfterThreshold);
        // When no range passes IsAfterThreshold, FirstOrDefault gives (0, 0), so the result is
        // empty.
        if (first.Item2 <= 0L)
        {
            return Array.Empty<long>();
        }

        return new ReadOnlyArrayList<long>(new[] { first.Item1, first.Item2 });
    }

    public void ExportRecording(int channel, DateTimeOffset from, DateTimeOffset to, string path, Action<int>? reportProgress = null)
    {
        EnsureConnected();
        ValidateChannel(channel);
        if (to <= from)
        {
            throw new InvalidOperationException(Resources.Messages.HV());
        }

        PathUtil.PrepareOutputFile(path);
        // The download goes to a temp file and is moved into place only after WaitForDownload
        // returns, and 100 is reported after the move.
        string temp = CreateTempPath(Resources.Messages.hP());
        try
        {
            WaitForDownload(channel, from, to, temp, 4, reportProgress, CancellationToken.None);
            MoveFileReplacing(temp, path);
            reportProgress?.Invoke(100);
        }
        finally
        {
            // The finally block deletes any temp file still there after a failure, ignoring
            // IOException.
            try
            {
                if (File.Exists(temp))
                {
                    File.Delete(temp);
                }
            }
            catch (IOException)
            {
            }
        }
    }
}
