/*
 * Drives a device session's recorded-video playback through one of two native API paths, chosen by
 * useNewApi. It covers speed steps, seeking, still capture, clip export, level overlays,
 * recording, teardown, two-way audio and polled frame reads from decoder streams. Speed is kept in
 * playbackSpeed as a power of two and is replayed after any seek that reopens the native session.
 * Talk state lives on the owner session (or this one) under statusLock. Decoder-stream state is
 * guarded by decoderLock. Calls that produce files switch the process current directory to
 * workDirectory, because the SDK is given only a bare file name, and then move the result.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Resources;

namespace DeviceControl;

public sealed partial class DeviceSession : IPlaybackSource, IDisposable
{
    /// <summary>
    /// Each successful native slow step halves playbackSpeed down to a floor of 0.125. On the new
    /// API the filter also gets one Stop per step, the same one-filter-call-per-power-of-two
    /// pairing that RestoreSpeed and SeekSoftware rely on.
    /// </summary>
    public void DecreaseSpeed() //一倍减速
    {
        EnsureActive();
        if (useNewApi)
        {
            if (GetMainExport<NativeHandleCall>(Messages.SlowExport())(nativeSessionId) == 0) throw BuildSdkError(Messages.SlowFailed());
            filter?.Stop();
        }
        else ControlOrThrow(6, Messages.SlowFailed());
        // Example: 1 → 0.5 → 0.25 → 0.125, and a further call leaves it at 0.125.
        playbackSpeed = Math.Max(0.125, playbackSpeed / 2);
    }

    /// <summary>
    /// Returns to normal speed. On the new API it also walks the filter back one Stop per halving
    /// from above 1, or one Start per doubling from below 1, so the filter's step count ends up
    /// matching normal speed.
    /// </summary>
    public void RestoreSpeed()
    {
        EnsureActive();
        if (useNewApi)
        {
            if (GetMainExport<NativeHandleCall>(Messages.NormalExport())(nativeSessionId) == 0) throw BuildSdkError(Messages.NormalFailed());
            // The 1.01/0.99 bounds absorb floating drift. Example: speed 0.25 gives two Start
            // calls (0.25 → 0.5 → 1), and speed 4 gives two Stop calls.
            if (filter != null) while (playbackSpeed > 1.01) { filter.Stop(); playbackSpeed /= 2; }
            if (filter != null) while (playbackSpeed < 0.99) { filter.Start(); playbackSpeed *= 2; }
        }
        else ControlOrThrow(7, Messages.NormalFailed());
        playbackSpeed = 1;
    }

    public void SeekToFraction(double ca) // ca 为0～1之间小数表示的当前回放地方, 直接跳转到这个位置
    {
        EnsureActive();
        // NaN, infinities and values outside 0–1 are rejected before any time arithmetic.
        if (!double.IsFinite(ca) || ca < 0 || ca > 1) throw new InvalidOperationException(Messages.PositionOutOfRange());
        // Maps the fraction linearly between lastAliveAt and endTime. Example: a span of
        // 10:00–11:00 with ca = 0.5 targets 10:30.
        SeekToTime(lastAliveAt + ((endTime - lastAliveAt) * ca));
    }

    public void SeekToTime(DateTimeOffset ca)
    {
        EnsureActive();
        // The accepted range is lastAliveAt inclusive to endTime exclusive.
        if (ca < lastAliveAt || ca >= endTime) throw new InvalidOperationException(Messages.PositionOutOfRange());

        if (!hasPendingChannels)
        {
            // With no pending channels there is no pause/re-pause cycle; only the new API is
            // explicitly resumed after the seek.
            SeekCore(ca);
            if (useNewApi) SetPaused(false);
            return;
        }

        //If stream was paused when seeking, apply seek, resume as usual then wait until seeking has been applied and then re-pause stream
        SetPaused(false);
        // This branch polls GetPlaybackStatus every 20 ms for up to 8 seconds until the reported
        // second equals the target; the finally block re-pauses even on timeout or exception.
        try
        {
            SeekCore(ca);
            var until = DateTime.UtcNow.AddSeconds(8);
            // Compared in whole Unix seconds because the first item of GetPlaybackStatus is Unix
            // seconds.
            var target = ca.ToUnixTimeSeconds();
            var nudged = false;
            while (DateTime.UtcNow < until)
            {
                var now = GetPlaybackStatus().Item1;
                if (now == target) return;
                // If playback reports 1–4 seconds past the target, one re-seek to 4 seconds
                // earlier is made. Example: target 1000, reported 1003, so it seeks to 996 and
                // keeps polling for 1000. The nudged flag limits this to once per seek.
                if (!nudged && now > target && now <= target + 4)
                {
                    nudged = true;
                    var anchor = ca.AddSeconds(-4);
                    // Clamping the anchor to lastAliveAt keeps the nudge inside the range
                    // SeekToTime accepts.
                    var floor = lastAliveAt;
                    SeekCore(anchor < floor ? floor : anchor);
                }
                Thread.Sleep(20);
            }
            // Reached only when 8 seconds pass without an exact match.
            throw new InvalidOperationException(Messages.SeekTimeout());
        }
        finally
        {
            SetPaused(true);
        }
    }

    /// <summary>
    /// The new API always restarts streaming. On the legacy API, a target 1–30 seconds ahead of a
    /// known position (now &gt; 0) reopens the session via SeekHardware. Otherwise it sends control
    /// code 28, then code 26 as a fallback, and throws only if both fail. Example: now 1000 and
    /// target 1020 gives a difference of 20, so SeekHardware; target 990 gives −10, so the control
    /// codes.
    /// </summary>
    private void SeekCore(DateTimeOffset ca)
    {
        if (useNewApi)
        {
            SeekSoftware(ca);
            return;
        }
        var now = GetPlaybackStatus().Item1;
        if (now > 0 && ca.ToUnixTimeSeconds() - now is > 0 and <= 30)
        {
            SeekHardware(ca);
            return;
        }
        // Both payload structs are built from local time.
        if (!SendControl(28, PackedDateTime.FromDateTime(ca.LocalDateTime)) && !SendControl(26, TimeFields.FromDateTime(ca.LocalDateTime))) throw BuildSdkError(Messages.SeekFailed());
    }

    /// <summary>
    /// Tears down the filter and the native session, then restarts streaming from ca to the same
    /// endTime. Speed is replayed by doubling or halving from 1. Example: speed 4 gives two fast
    /// calls (1 → 2 → 4), each with a filter Start; speed 0.25 gives two slow calls, each with a
    /// filter Stop.
    /// </summary>
    private void SeekSoftware(DateTimeOffset ca)
    {
        filter?.Dispose();
        filter = null;
        // Zero is the new-API "no session" value that Stop also checks.
        GetMainExport<NativeHandleCall>(Messages.StopPlaybackExport())(nativeSessionId); nativeSessionId = 0;
        StartStreaming(pendingChannelCount, ca, endTime, alarmHandle);
        // Captures the filter that StartStreaming just created for the speed replay.
        var target = filter;
        for (var mult = 1.0; mult < playbackSpeed; mult *= 2) if (GetMainExport<NativeHandleCall>(Messages.FastExport())(nativeSessionId) == 0) throw BuildSdkError(Messages.FastFailed()); else target.Start();
        for (var div = 1.0; div > playbackSpeed; div /= 2) if (GetMainExport<NativeHandleCall>(Messages.SlowExport())(nativeSessionId) == 0) throw BuildSdkError(Messages.SlowFailed()); else target.Stop();
        if (autoReconnect) target.SetEngineState(true);
    }

    private void SeekHardware(DateTimeOffset ca) // reopen the playback session at the requested position
    {
        // Builds a time-range request for the pending channel from ca to endTime, tagged with
        // alarmHandle.
        var record = ScheduleRecord.Create((uint)ToNativeChannel(pendingChannelCount), TimeFields.FromDateTime(ca.LocalDateTime), TimeFields.FromDateTime(endTime.LocalDateTime));
        record.Handle = alarmHandle;
        uint outLen = 0;

        // The old legacy session is stopped and marked −1 before reopening. Resetting
        // lastChannelIndex makes GetPlaybackStatus reapply trace levels to whatever port the new
        // session gets.
        GetMainExport<NativeIntCall>(Messages.LegacyStopPlaybackExport())((int)nativeSessionId);
        nativeSessionId = -1;
        lastChannelIndex = -1;
        NativeHelper.Reset();
        nativeSessionId = GetMainExport<NativeInfoBlock>(Messages.PlaybackByTimeExport())((int)deviceHandle2, ref record);

        // Control code 1 is sent only when the open returned a non-negative id.
        var ok = nativeSessionId >= 0 && GetMainExport<NativeWait>(Messages.PlaybackControlExport())((int)nativeSessionId, 1, IntPtr.Zero, 0, IntPtr.Zero, ref outLen) != 0;
        // Open failure is thrown before the start check, so Stop is not called when nothing was
        // opened.
        if (nativeSessionId < 0) throw BuildSdkError(Messages.OpenPlaybackFailed());

        if (!ok)
        {
            // A session that opened but would not start is torn down before throwing.
            Stop();
            throw BuildSdkError(Messages.StartPlaybackFailed());
        }

        // Replays speed with codes 5 (fast) and 6 (slow), the same code 6 that DecreaseSpeed uses,
        // one code per power of two away from 1.
        for (var mult = 1.0; mult < playbackSpeed; mult *= 2) ControlOrThrow(5, Messages.FastFailed());
        for (var div = 1.0; div > playbackSpeed; div /= 2) ControlOrThrow(6, Messages.SlowFailed());
        if (autoReconnect) SetSound(true);
    }

    /// <summary>
    /// Copies the struct into a freshly allocated unmanaged buffer and sends it with its byte size
    /// under control code ca. It returns true on a non-zero result, and the buffer is freed in
    /// finally even if the call throws.
    /// </summary>
    private bool SendControl<T>(uint ca, T cb) where T : struct
    {
        var len = Marshal.SizeOf<T>();
        var buf = Marshal.AllocHGlobal(len);
        try
        {
            Marshal.StructureToPtr(cb, buf, false);
            uint outLen = 0; return GetMainExport<NativeWait>(Messages.PlaybackControlExport())((int)nativeSessionId, ca, buf, (uint)len, IntPtr.Zero, ref outLen) != 0;
        }
        finally { Marshal.FreeHGlobal(buf); }
    }


    public void SaveClip(string path) // Save current single frame to `path`
    {
        EnsureActive();
        // The output path is resolved before the current directory changes, so a relative path
        // refers to the caller's directory.
        var outPath = Path.GetFullPath(path);
        var fileName = PathUtil.CreateFileName(Messages.SnapshotPrefix(), Messages.BitmapExtension());
        var sdkPath = Path.Combine(workDirectory, fileName);
        var cwd = Directory.GetCurrentDirectory();
        try
        {
            Directory.SetCurrentDirectory(workDirectory); // The file is written into the process's current dir, so make it the SDK output dir, then move the result where asked
            if (useNewApi)
            {
                // The new API uses the capture export only when sdkPath passes IsAnsiPath; if that
                // check fails or the export returns 0, the filter writes the still instead.
                if (!PathUtil.IsAnsiPath(sdkPath) || GetMainExport<NativeFindDevice>(Messages.CaptureFileExport())(nativeSessionId, fileName, 0) == 0) (filter ?? throw new InvalidOperationException(Messages.NoDecoder())).SaveStill(fileName);
            }
            else
            {
                // The legacy path first tries decoded bitmap bytes (polled up to 4 seconds) and
                // falls back to the snap export only if none arrive.
                var vkFrame = ReadFrameBytes();
                if (vkFrame != null)
                {
                    File.WriteAllBytes(sdkPath, vkFrame);
                }
                else
                {
                    PathUtil.PrepareFile(sdkPath);
                    if (GetMainExport<NativeOpenDevice>(Messages.SnapPictureExport())((int)nativeSessionId, fileName) == 0) throw BuildSdkError(Messages.SnapFailed());
                }
            }

            // Polls every 40 ms for up to 3 seconds until the file exists with non-zero length
            // before moving it.
            var until = DateTime.UtcNow.AddSeconds(3);
            while ((!File.Exists(sdkPath) || new FileInfo(sdkPath).Length == 0) && DateTime.UtcNow < until) Thread.Sleep(40);
            if (!File.Exists(sdkPath) || new FileInfo(sdkPath).Length == 0) throw new InvalidOperationException(Messages.FileNotSaved());
            // Overwrites any existing file at outPath.
            File.Move(sdkPath, outPath, overwrite: true);
        }
        finally
        {
            Directory.SetCurrentDirectory(cwd); // go back in original directory and clean up
            // Only IOException is swallowed, so a failed cleanup does not hide the real outcome;
            // the leftover is removed when the move did not happen.
            try { if (File.Exists(sdkPath)) File.Delete(sdkPath); }
            catch (IOException) { }
        }
    }

    /// <summary>
    /// Asks for the player port every 50 ms for up to 4 seconds. When the port is non-negative it
    /// tries a bitmap capture through the decoder library, and it returns the first non-null result
    /// or null on timeout. The do-while guarantees at least one attempt.
    /// </summary>
    private byte[] ReadFrameBytes()
    {
        var until = DateTime.UtcNow.AddSeconds(4);
        do
        {
            var vkSeqFrame = GetMainExport<NativeIntCall>(Messages.PlayerPortExport())((int)nativeSessionId);
            if (vkSeqFrame >= 0)
            {
                var ok = VideoPlayer.CaptureBitmap(HikPlaybackDecoder, vkSeqFrame);
                if (ok != null) return ok;
            }
            Thread.Sleep(50);
        }
        while (DateTime.UtcNow < until);
        return null;
    }


    /// <summary>
    /// Stores the triple and clears lastApplied so ApplyLevels cannot skip the current target as
    /// already done. If nothing accepts the levels they revert to (1, 0, 0) and false is returned.
    /// </summary>
    public bool SetLevels(double ca, double cb, double cc)
    {
        levels = (ca, cb, cc);
        lastApplied = null;
        if (ApplyLevels()) return true;
        levels = (1d, 0d, 0d);
        return false;
    }

    public void ReapplyLevels()
    {
        // Reapplies only when the first component exceeds 1; a repeat on the same target returns
        // early through lastApplied.
        if (levels.Item1 > 1) ApplyLevels();
    }

    /// <summary>
    /// Tries targets in order: filter, hardwareDecoder, then the legacy live player port, using
    /// only the first one present. lastApplied records the object or port number last applied to,
    /// so a later call on the same target returns true without redrawing. It returns false when no
    /// target exists or the apply fails.
    /// </summary>
    private bool ApplyLevels()
    {
        var (gain, bias, gamma) = levels;
        var grabber = filter;
        if (grabber != null)
        {
            if (ReferenceEquals(lastApplied, grabber)) return true;
            if (!grabber.TryApplyOverlay(gain, bias, gamma)) return false;
            lastApplied = grabber;
            return true;
        }
        var player = hardwareDecoder;
        if (player != null)
        {
            if (ReferenceEquals(lastApplied, player)) return true;
            if (!player.DrawFrame(gain, bias, gamma)) return false;
            lastApplied = player;
            return true;
        }
        if (!useNewApi && PlaybackActive)
        {
            var liveSeqFrame = GetMainExport<NativeIntCall>(Messages.PlayerPortExport())((int)nativeSessionId);
            if (liveSeqFrame >= 0)
            {
                // The port is stored boxed in lastApplied, hence the int pattern match.
                if (lastApplied is int c && c == liveSeqFrame) return true;
                if (!VideoPlayer.RenderNative(HikPlaybackDecoder, liveSeqFrame, alarmHandle, gain, bias, gamma)) return false;
                lastApplied = liveSeqFrame;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Sets the global TraceBridge.Show flag, then flushes and suspends the decoders. On the legacy
    /// path it applies trace levels to the current port and records the port in lastChannelIndex,
    /// so GetPlaybackStatus does not reapply them with false for the same port.
    /// </summary>
    public void SetOverlay(bool ca)
    {
        TraceBridge.Show = ca;
        hardwareDecoder?.FlushDecoder();
        filter?.Suspend();
        if (!useNewApi && PlaybackActive)
        {
            var port = GetMainExport<NativeIntCall>(Messages.PlayerPortExport())((int)nativeSessionId);
            if (port >= 0)
            {
                TraceBridge.ApplyTraceLevels(HikPlaybackDecoder, port, true);
                lastChannelIndex = port;
            }
        }
    }

    /// <summary>
    /// Loads the decoder library from decoderDirectory on first use and caches the module handle in
    /// decoderModule.
    /// </summary>
    private nint HikPlaybackDecoder => decoderModule != IntPtr.Zero ? decoderModule : decoderModule = NativeLibrary.Load(Path.Combine(decoderDirectory, Messages.PlayerLibraryName()));


    public void ExportClip(string path)
    {
        // Each API has its own "no export session" value: 0 for the new API and negative for the
        // legacy one.
        if (useNewApi ? exportHandle == 0 : exportHandle < 0) throw new InvalidOperationException(Messages.NoExportSession());
        var outPath = Path.GetFullPath(path);
        var fileName = PathUtil.CreateFileName(Messages.ClipPrefix(), Messages.BitmapExtension());
        var sdkPath = Path.Combine(workDirectory, fileName);
        var cwd = Directory.GetCurrentDirectory();
        try
        {
            Directory.SetCurrentDirectory(workDirectory);
            if (useNewApi) (filter ?? throw new InvalidOperationException(Messages.NoDecoder())).SaveStill(fileName);
            else (hardwareDecoder ?? throw new InvalidOperationException(Messages.NoPlayer())).SaveSnapshot(fileName);
            // Unlike SaveClip there is no polling; a missing file, or one of 54 bytes or less,
            // counts as not saved.
            if (!File.Exists(sdkPath) || new FileInfo(sdkPath).Length <= 54) throw new InvalidOperationException(Messages.FileNotSaved());
            File.Move(sdkPath, outPath, overwrite: true);
        }
        finally
        {
            Directory.SetCurrentDirectory(cwd);
            try { if (File.Exists(sdkPath)) File.Delete(sdkPath); }
            catch (IOException) { }
        }
    }


    /// <summary>
    /// Returns (position in Unix seconds, fraction 0–1, hasPendingChannels, playbackSpeed, pts,
    /// threadId). It gives fixed defaults when inactive, and zeros for position and fraction when
    /// no valid time can be read.
    /// </summary>
    public (long, double, bool, double, long, long) GetPlaybackStatus()
    {
        if (!PlaybackActive) return (0, 0, false, 1, 0, 0);
        TimeFields time = default;
        var peek = 0;
        long pts = 0;
        long threadId = 0;
        if (useNewApi)
        {
            TimeFields start = default, stop = default;
            // The start and stop values filled by the export are discarded.
            peek = GetMainExport<NativeEnumerate>(Messages.PlaybackTimeExport())(nativeSessionId, ref time, ref start, ref stop);
        }
        else
        {
            peek = GetMainExport<NativeGetRecord>(Messages.LegacyPlaybackTimeExport())((int)nativeSessionId, ref time);
            var vkSeqFrame = GetMainExport<NativeIntCall>(Messages.PlayerPortExport())((int)nativeSessionId);
            if (vkSeqFrame >= 0)
            {
                // Trace levels are applied only when the port differs from the last one seen, so
                // repeated polling does not reapply them.
                if (vkSeqFrame != lastChannelIndex)
                {
                    TraceBridge.ApplyTraceLevels(HikPlaybackDecoder, vkSeqFrame, false);
                    lastChannelIndex = vkSeqFrame;
                }
                // Resolves the played-time export from the decoder library on each call and
                // queries it for the current port.
                pts = Marshal.GetDelegateForFunctionPointer<NativeGetLastError>(NativeLibrary.GetExport(HikPlaybackDecoder, Messages.PlayedTimeExport()))(vkSeqFrame);
            }
        }
        if (useNewApi && filter != null)
        {
            var counts = filter?.GetFrameCounts() ?? (0u, 0u);
            pts = counts.Item1;
            threadId = counts.Item2;
            // On the new API with a filter, the filter's clock overrides the native time. Without
            // a clock, peek becomes 0 and position and fraction are reported as 0.
            if (filter != null && filter.TryGetClock(out DateTime t)) { time = TimeFields.FromDateTime(t); peek = 1; } else peek = 0;
        }
        if (peek == 0 || !time.TryToDateTime(out var pos)) return (0, 0, hasPendingChannels, playbackSpeed, pts, threadId);

        var at = new DateTimeOffset(pos);
        var span = (endTime - lastAliveAt).TotalSeconds;
        // Example: a 600-second span with the position 150 seconds past lastAliveAt gives 0.25. A
        // zero or negative span gives 0, and results are clamped to 0–1.
        var percentage = span <= 0 ? 0 : Math.Clamp((at - lastAliveAt).TotalSeconds / span, 0, 1);
        return (at.ToUnixTimeSeconds(), percentage, hasPendingChannels, playbackSpeed, pts, threadId);
    }

    private void EnsureActive()
    {
        if (!PlaybackActive) throw new InvalidOperationException(Messages.NotPlaying());
    }

    private void ControlOrThrow(uint ca, string cb)
    {
        uint outLen = 0;
        // Sends a bufferless control code and throws with the supplied message when the export
        // returns 0.
        if (GetMainExport<NativeWait>(Messages.PlaybackControlExport())((int)nativeSessionId, ca, IntPtr.Zero, 0, IntPtr.Zero, ref outLen) == 0) throw BuildSdkError(cb);
    }

    /// <summary>
    /// Uses each API's own "no session" value (0 new, −1 legacy), so a repeated call makes no
    /// further native stop. hardwareDecoder is left for Close.
    /// </summary>
    public void Stop()
    {
        if (useNewApi && nativeSessionId != 0)
        {
            GetMainExport<NativeHandleCall>(Messages.StopPlaybackExport())(nativeSessionId);
            nativeSessionId = 0;
        }
        if (useNewApi)
        {
            filter?.Dispose();
            filter = null;
        }
        if (!useNewApi && nativeSessionId >= 0)
        {
            GetMainExport<NativeIntCall>(Messages.LegacyStopPlaybackExport())((int)nativeSessionId);
            nativeSessionId = -1;
        }

        hasPendingChannels = false;
        playbackSpeed = 1;
    }

    /// <summary>
    /// Acts only on the first present of filter, hardwareDecoder, or the legacy pause export.
    /// </summary>
    public void Pause()
    {
        var grabber = filter;
        if (grabber != null)
        {
            grabber.Flush();
            return;
        }
        var player = hardwareDecoder;
        if (player != null)
        {
            player.ClearPlayback();
            return;
        }
        if (!useNewApi && nativeSessionId >= 0) GetMainExport<NativeIntCall>(Messages.PauseExport())((int)nativeSessionId);
    }

    public void Close()
    {
        // Recording stops first because the new API's stop-save call uses exportHandle, which is
        // closed below.
        StopRecording();

        if (useNewApi && exportHandle != 0)
        {
            GetMainExport<NativeHandleCall>(Messages.CloseExportExport())(exportHandle);
            exportHandle = 0;
        }
        if (useNewApi)
        {
            filter?.Dispose();
            filter = null;
        }

        if (!useNewApi && exportHandle >= 0)
        {
            GetMainExport<NativeIntCall>(Messages.LegacyCloseExport())((int)exportHandle);
            exportHandle = -1;
        }

        if (!useNewApi)
        {
            hardwareDecoder?.Dispose();
            hardwareDecoder = null;
        }
    }

    public void StartRecording(string path) // SDK must write to a file name relative to the current directory
    {
        // Refused while already recording or without an export session.
        if ((useNewApi ? exportHandle == 0 : exportHandle < 0) || isStreaming) throw new InvalidOperationException(Messages.RecordingUnavailable());
        // The path is converted relative to the current directory, and any non-ASCII character in
        // that relative form is rejected.
        var relative = Path.GetRelativePath(Directory.GetCurrentDirectory(), Path.GetFullPath(path));
        if (relative.Any(DelegateCache.Instance.IsNonAscii)) throw new InvalidOperationException(Messages.InvalidRecordingPath());
        PathUtil.PrepareFile(Path.GetFullPath(path));
        if (useNewApi)
        {
            if (GetMainExport<NativeSendText>(Messages.SaveDataExport())(exportHandle, relative) == 0) throw BuildSdkError(Messages.SaveDataFailed());
            isStreaming = true;
            return;
        }

        // The legacy path opens a separate download on deviceHandle2 for activeChannel, with audio
        // included when audioFlag is set.
        var s = new NativeDeviceInfo
        {
            Id2 = ToNativeChannel(activeChannel),
            Kind = (uint)(audioFlag ? 1 : 0),
            Capacity = 1,
            Address = 1,
            Name2 = new byte[32],
            Extra = new byte[213],
        };
        // lastErrorCode holds the handle returned by the download export; StopRecording later
        // stops and closes it.
        lastErrorCode = GetMainExport<NativeGetInfo>(Messages.DownloadExport())((int)deviceHandle2, ref s, null, IntPtr.Zero);
        if (lastErrorCode < 0) throw BuildSdkError(Messages.DownloadFailed());
        try
        {
            if (GetMainExport<NativeSetString>(Messages.SetSavePathExport())(lastErrorCode, 2, relative) == 0) throw BuildSdkError(Messages.SaveDataFailed());
            isStreaming = true;
        }
        catch
        {
            // If setting the save path fails, the download handle is closed and reset to −1 before
            // rethrowing, so no half-open recording is left.
            GetMainExport<NativeIntCall>(Messages.LegacyCloseExport())(lastErrorCode);
            lastErrorCode = -1;
            throw;
        }
    }

    /// <summary>
    /// Does nothing when not recording. isStreaming is cleared in finally, so a failed stop still
    /// leaves the session not recording; the legacy handle is always closed.
    /// </summary>
    public void StopRecording()
    {
        if (!isStreaming) return;
        if (useNewApi)
        {
            try { if (GetMainExport<NativeHandleCall>(Messages.StopSaveExport())(exportHandle) == 0) throw BuildSdkError(Messages.StopSaveFailed()); }
            finally { isStreaming = false; }
            return;
        }

        try { if (GetMainExport<NativeIntCall>(Messages.LegacyStopSaveExport())(lastErrorCode) == 0) throw BuildSdkError(Messages.StopSaveFailed()); }
        finally
        {
            GetMainExport<NativeIntCall>(Messages.LegacyCloseExport())(lastErrorCode);
            lastErrorCode = -1;
            isStreaming = false;
        }
    }

    public void Dispose()
    {
        // This branch stops recording and movement (ignoring InvalidOperationException), closes
        // and stops playback, and makes no logout or SDK cleanup calls.
        if (owner != null) // SDK instance shared from camera list: Do NOT uninit
        {
            try { StopRecording(); }
            catch (InvalidOperationException) { }
            try { StopMove(); }
            catch (InvalidOperationException) { }
            Close();
            Stop();
            // KeepAlive keeps these fields' objects reachable up to this point.
            GC.KeepAlive(channelNameLoader);
            GC.KeepAlive(keepAlive2);
            GC.KeepAlive(configReader);
            GC.KeepAlive(dataSink);
            GC.KeepAlive(dataSource);
            return;
        }

        // Teardown order: talk, recording, movement, export, playback, streams, legacy caches,
        // logout, and finally the SDK-wide cleanup call.
        if (isInitialized)
        {
            try { ReleaseTalk(); } catch (InvalidOperationException) { }
            try { StopRecording(); } catch (InvalidOperationException) { }
            try { StopMove(); } catch (InvalidOperationException) { }
            Close();
            Stop();
            if (deviceHandle2 >= 0)
            {
                CloseStreams();
            }

            if (!useNewApi && deviceHandle2 >= 0)
            {
                ClearCaches();
                ResetRefresh();
            }

            if (deviceHandle2 >= 0)
            {
                if (useNewApi) GetMainExport<NativeHandleCall>(Messages.LogoutExport())(deviceHandle2);
                else GetMainExport<NativeIntCall>(Messages.LegacyLogoutExport())((int)deviceHandle2);
                deviceHandle2 = -1;
            }

            if (useNewApi) GetMainExport<NativeCleanup>(Messages.CleanupExport())();
            else GetMainExport<NativeCleanup>(Messages.LegacyCleanupExport())();
            isInitialized = false;
        }
        GC.KeepAlive(channelNameLoader);
        GC.KeepAlive(keepAlive2);
        GC.KeepAlive(configReader);
        GC.KeepAlive(dataSink);
        GC.KeepAlive(dataSource);
        // channelBuffer is the delegate handed to the start-talk export, so it must stay reachable
        // while the talk may still call it.
        GC.KeepAlive(channelBuffer);

        // Deletes the scratch directory used for snapshots and exports; IOException is ignored.
        try { if (Directory.Exists(workDirectory)) Directory.Delete(workDirectory, true); }
        catch (IOException) { }
    }

    /// <summary>
    /// Talk state is read from the owner session when there is one.
    /// </summary>
    public bool Talking { get => (owner ?? this).sequenceNumber != 0; }

    public void SetAudioChannel(int ca) // Start audio stream
    {
        var root = owner ?? this;
        // Talk fields are always those of the root session and are changed only under its
        // statusLock.
        lock (root.statusLock)
        {
            if (root.deviceHandle2 < 0) throw new InvalidOperationException(Messages.NotLoggedIn());
            if (root.sequenceNumber != 0)
            {
                // Already talking on this channel with a live handle and running means nothing to
                // do; otherwise the old talk is stopped first.
                if (root.sequenceNumber == ca && root.lastTimestamp >= 0 && root.isRunning) return;
                root.StopTalk();
            }
            // The channel range 1..Channels is checked only after any old talk has been stopped.
            if (ca < 1 || ca > root.Channels) throw new InvalidOperationException(Messages.InvalidChannel());
            root.isRunning = true;
            if (root.useNewApi) root.StartTalkChannel(ca);
            else root.StartAudio(ca);
            root.sequenceNumber = ca;
        }
    }

    /// <summary>
    /// With no active talk, asking for true throws and false returns false. The new API only
    /// records isRunning. The legacy API starts audio when enabling without a handle and stops it
    /// when disabling with one, then returns the requested state.
    /// </summary>
    public bool SetTalkMode(bool ca)
    {
        var root = owner ?? this;
        lock (root.statusLock)
        {
            if (root.sequenceNumber == 0)
            {
                if (ca) throw new InvalidOperationException(Messages.NotTalking());
                return false;
            }
            root.isRunning = ca;
            if (root.useNewApi) return true;
            if (ca && root.lastTimestamp < 0) root.StartAudio(root.sequenceNumber);
            else if (!ca && root.lastTimestamp >= 0)
            {
                try { GetMainExport<NativeIntCall>(Messages.LegacyStopTalkExport())((int)root.lastTimestamp); }
                finally { root.lastTimestamp = -1; }
            }
            return ca;
        }
    }

    public void ReleaseTalk()
    {
        var root = owner ?? this;
        lock (root.statusLock) root.StopTalk();
    }

    internal int ComputeChannelGain(int ca)
    {
        // Returns 1 for non-digital channels or unset bases. Example: cursor 3, native channel 35,
        // base 33 gives 3 + 35 − 33 = 5.
        if (!IsDigitalChannel(ca) || channelCursor <= 0 || digitalChannelBase <= 0) return 1;
        return channelCursor + ToNativeChannel(ca) - digitalChannelBase;
    }

    private void StartAudio(int ca)
    {
        // The legacy talk handle is stored in lastTimestamp, where negative means none.
        var handle = GetMainExport<NativeControl>(Messages.LegacyStartTalkExport())((int)deviceHandle2, (uint)ComputeChannelGain(ca), 0, IntPtr.Zero, IntPtr.Zero);
        if (handle < 0) throw BuildSdkError(Messages.StartTalkFailed());
        lastTimestamp = handle;
    }

    private void StartTalkChannel(int ca)
    {
        // The setup calls Acquire, Release and Unlock in that order with marshalled structs, then
        // the init callback, then registers Dispatch as the native callback and starts the talk.
        var cb = new ControlInvoker();
        cb.Owner = this;
        cb.ControlCallback = GetMainExport<NativeOpenChannel>(Messages.TalkInitExport());

        long pn;
        var status = default(NativeStatusBlock);
        status.Code = 1;
        status.Detail = 16;
        status.Flags = 8000;
        status.Length = 25;
        status.Message = new byte[60];
        WithNativeBuffer(status, cb.Acquire);
        if (cb.ControlCallback(deviceHandle2, 0, IntPtr.Zero) == 0) throw BuildSdkError(Messages.TalkInitFailed());
        // With more than one channel the zero-based index ca − 1 is passed; otherwise 0.
        cb.RaiseOnFailure = Channels > 1;
        var size = default(NativeSizeInfo);
        size.Width = (uint)Marshal.SizeOf<NativeSizeInfo>();
        size.Height = 0;
        size.Depth = cb.RaiseOnFailure ? ca - 1 : 0;
        size.Stride = 0;
        WithNativeBuffer(size, cb.Release);
        var counter = default(NativeCounter);
        counter.Value = (uint)Marshal.SizeOf<NativeCounter>();
        counter.Total = cb.RaiseOnFailure ? 1 : 0;
        WithNativeBuffer(counter, cb.Unlock);
        cb.NotifyCallback = GetMainExport<NativeRelease>(Messages.TalkSendExport());
        cb.DisposeCallback = GetMainExport<NativeFlush>(Messages.TalkFreeExport());
        // The delegate is held in a field so it stays reachable while native code may call it.
        channelBuffer = new NativeEventCallback(cb.Dispatch);
        pn = GetMainExport<NativeRegisterHandler>(Messages.StartTalkExport())(deviceHandle2, channelBuffer, IntPtr.Zero);
        if (pn == 0) throw BuildSdkError(Messages.StartTalkFailed());
        lastTimestamp = pn;
        if (GetMainExport<NativeHandleCall>(Messages.TalkStartExport())(deviceHandle2) == 0)
        {
            // The error is created right after the failed start call, before StopTalk's cleanup
            // runs.
            var ex = BuildSdkError(Messages.TalkStartFailed());
            StopTalk();
            throw ex;
        }
        // Marks the talk as started so StopTalk knows to call the stop export before releasing.
        isCanceled = true;
    }

    private void StopTalk() // Stop audio capture & ready for reinit, if already initiated
    {
        // With no handle, only the flags are reset. Otherwise the finally block resets the handle,
        // flags and channel even if a stop call throws.
        if (lastTimestamp < 0)
        {
            sequenceNumber = 0;
            isRunning = true;
            return;
        }
        try
        {
            if (useNewApi)
            {
                if (isCanceled) GetMainExport<NativeHandleCall>(Messages.TalkStopExport())(deviceHandle2);
                GetMainExport<NativeHandleCall>(Messages.TalkReleaseExport())(lastTimestamp);
            }
            else GetMainExport<NativeIntCall>(Messages.LegacyStopTalkExport())((int)lastTimestamp);
        }
        finally { lastTimestamp = -1; isCanceled = false; sequenceNumber = 0; isRunning = true; }
    }

    /// <summary>
    /// The pointer given to use is valid only during that call; the buffer is freed afterwards.
    /// </summary>
    private static void WithNativeBuffer<T>(T ca, Action<nint> use) where T : struct
    {
        var buf = Marshal.AllocHGlobal(Marshal.SizeOf<T>());
        try { Marshal.StructureToPtr(ca, buf, false); use(buf); }
        finally { Marshal.FreeHGlobal(buf); }
    }

    private static string BuildChannelKey(int ca) => $"{Messages.ChannelKeyPrefix()}{ca}";

    /// <summary>
    /// Clears the per-channel direct route and the global fallback route, together with the
    /// in-memory entries that ReadFrameWithin added when it set them.
    /// </summary>
    private void RemoveChannelKey(int ca)
    {
        if (GetRouteValue(BuildChannelKey(ca)) == Messages.DirectRouteValue())
        {
            RemoveRouteValue(BuildChannelKey(ca));
            activeChannels.Remove(ca);
        }
        if (GetRouteValue(Messages.GlobalRouteKey()) == Messages.DefaultValue())
        {
            RemoveRouteValue(Messages.GlobalRouteKey());
            allowedNames.Remove(Messages.FallbackDecoderName());
        }
    }

    /// <summary>
    /// isStopping records that the gate is closed. Key-frame mode is applied only to a ready active
    /// stream on this channel. Reopening after a closed gate also notifies the device that the
    /// channel is starting.
    /// </summary>
    public void SetStreamGate(int ca, bool cb)
    {
        lock (decoderLock)
        {
            var wasWatched = isStopping;
            isStopping = !cb;
            var direct = activeStream;
            if (direct != null && direct.Channel == ca && direct.Stream.IsCompletedSuccessfully)
            {
                direct.Stream.Result.SetKeyFrameMode(!cb);
                if (cb && wasWatched) NotifyChannel(ca, true);
            }
        }
    }

    private void NotifyChannel(int ca, bool cb)
    {
        try
        {
            // The new API takes a zero-based channel and an inverted flag; the legacy API chooses
            // the start or stop export.
            if (useNewApi) GetMainExport<NativeWriteOption>(Messages.StreamGateExport())(deviceHandle2, ca - 1, !cb ? 1 : 0);
            else GetMainExport<NativeReset>(cb ? Messages.LegacyStreamStartExport() : Messages.LegacyStreamStopExport())((int)deviceHandle2, ToNativeChannel(ca));
        }
        catch (EntryPointNotFoundException) { }
    }

    public void SetDecoderNames(string ca)
    {
        // Example: " a, ,b " becomes [a, b]; an empty result becomes the default name.
        var parts = ca.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0) parts = [Messages.DefaultValue()];
        lock (decoderLock)
        {
            // An unchanged list keeps the current stream. A change clears allowedNames and
            // releases the active stream, so the next read opens with the new preference.
            if (parts.SequenceEqual(decoderNames)) return;
            decoderNames = parts;
            allowedNames.Clear();
            ReleaseStream(ref activeStream);
        }
    }

    public string MainDecoder
    {
        get
        {
            // Reports the active stream's decoder only once its open task has completed
            // successfully.
            lock (decoderLock) return activeStream is { Stream.IsCompletedSuccessfully: true } peer ? peer.Stream.Result.Decoder : Messages.NoDecoderName();
        }
    }

    private string FindDecoder()
    {
        // Picks the first configured name that passes IsAllowedName, otherwise the default.
        lock (decoderLock) return decoderNames.FirstOrDefault(IsAllowedName) ?? Messages.DefaultValue();
    }

    public void SetTimeout(TimeSpan ca)
    {
        // Values below DefaultTimeout are raised to DefaultTimeout.
        lock (decoderLock) readTimeout = ca > DefaultTimeout ? ca : DefaultTimeout;
    }

    public byte[] ReadFrame(int ca, bool cb = false)
    {
        var stopwatch = DateTime.UtcNow + RetryTimeout;
        // Repeats 500 ms attempts until RetryTimeout has elapsed; the do-while makes at least one
        // attempt.
        do { var frame = ReadFrameWithin(ca, cb, TimeSpan.FromMilliseconds(500)); if (frame != null) return frame; } while (DateTime.UtcNow <= stopwatch);
        throw CreateTimeoutError();
    }

    /// <summary>
    /// Loops under decoderLock until a frame, a timeout or an error. The owned mode (cg) applies
    /// when cb is set or the channel is in activeChannels. A broken owned stream marks its decoder,
    /// releases the stream and retries. A faulted non-owned stream switches the channel to a direct
    /// route and retries. Returns null when cc expires.
    /// </summary>
    public byte[] ReadFrameWithin(int ca, bool cb, TimeSpan cc)
    {
        if (deviceHandle2 < 0 || ca < 1 || ca > Channels) throw new InvalidOperationException(Messages.FrameUnavailable());

        var cd = DateTime.UtcNow + cc;
        while (true)
        {
            lock (decoderLock)
            {
                if (isClosing) throw new InvalidOperationException(Messages.FrameUnavailable());
                // A channel whose direct route was saved earlier is added back to activeChannels
                // unless cb is set.
                if (!cb && !activeChannels.Contains(ca) && GetRouteValue(BuildChannelKey(ca)) == Messages.DirectRouteValue()) activeChannels.Add(ca);

                var cg = cb || activeChannels.Contains(ca);
                var ch = RequestStream(ca, cg);
                if (cg) ch.Own = true;
                if (cg && ch.Stream.IsCompletedSuccessfully && ch.Stream.Result.Broken)
                {
                    var ci = ch.Stream.Result.Decoder;
                    // decoderLock is already held by this thread, and Monitor locks allow
                    // re-entry.
                    lock (decoderLock) allowedNames.Add(ci);
                    if (ci == Messages.FallbackDecoderName()) SetRouteValue(Messages.GlobalRouteKey(), Messages.DefaultValue());
                    ReleaseStream(ref activeStream);
                    continue;
                }
                if (ch.Stream.IsCompleted)
                {
                    try
                    {
                        var aq = ch.Stream.GetAwaiter();
                        var av = aq.GetResult().TakeNewPicture();
                        if (av != null)
                        {
                            // After a non-owned read delivers its first frame, a non-owned active
                            // stream is released.
                            if (!cg && !ch.Given && activeStream is { Own: false }) ReleaseStream(ref activeStream);
                            ch.Given = true;
                            return av;
                        }
                    }
                    catch (InvalidOperationException) when (!cg && ch.Stream.IsFaulted)
                    {
                        ReleaseStream(ref pendingStream);
                        activeChannels.Add(ca);
                        SetRouteValue(BuildChannelKey(ca), Messages.DirectRouteValue());
                        continue;
                    }
                    catch
                    {
                        if (cg) ReleaseStream(ref activeStream);
                        else ReleaseStream(ref pendingStream);
                        throw;
                    }
                }
                if (!cg && !ch.Given)
                {
                    var early = TryEarlyFrame(ch, ca); // Prefer an already completed decoder
                    // Early frames are returned only up to 1,048,576 bytes.
                    if (early is { Length: <= 1048576 }) return early;
                }
                // A stream that delivers nothing within RetryTimeout of opening is released, and
                // for owned reads the saved route is dropped too.
                if (!ch.Given && DateTime.UtcNow - ch.Opened > RetryTimeout)
                {
                    if (cg) { ReleaseStream(ref activeStream); RemoveChannelKey(ca); }
                    else ReleaseStream(ref pendingStream);
                    throw CreateTimeoutError();
                }
            }
            if (DateTime.UtcNow >= cd) return null;
            // The sleep runs after the lock is released, so other threads can use decoderLock
            // meanwhile.
            Thread.Sleep(40);
        }
    }

    /// <summary>Return frame of a completed decoder, or null if still waiting</summary>
    private byte[] TryEarlyFrame(PendingStream ca, int cb)
    {
        // NoEarly is set after the first failure, so a failed early read is not retried for that
        // pending stream; the failure also releases the active stream.
        if (ca.NoEarly) return null;
        var stream = RequestStream(cb, true);
        if (!stream.Stream.IsCompleted) return null;
        try
        {
            var aq = stream.Stream.GetAwaiter();
            return aq.GetResult().TakeNewPicture();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            ca.NoEarly = true;
            ReleaseStream(ref activeStream);
            return null;
        }
    }

    /// <summary>
    /// The timeout message depends on which API the session uses.
    /// </summary>
    private InvalidOperationException CreateTimeoutError() => new(useNewApi ? Messages.FrameTimeout() : Messages.LegacyFrameTimeout());
}
