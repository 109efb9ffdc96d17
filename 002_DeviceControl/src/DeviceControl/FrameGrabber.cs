using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Resources;
using static DeviceControl.Decoder2;

namespace DeviceControl;

/// <summary>
/// A stream-mode port of the Dahua play library (the one Decoder2 opens files with): the session
/// feeds it the device's elementary stream, it decodes into a window (live or playback) or off
/// screen (stills), and hands out JPEG snapshots and the stream clock. The calls it shares with
/// Decoder2 use Decoder2's declarations.
/// </summary>
internal sealed class FrameGrabber : IDisposable
{
    /// <summary>Decode type asked for together with each hardware engine below.</summary>
    internal const int StillDecode = 2;

    /// <summary>Hardware engines tried in order; the first one the library accepts is used.</summary>
    internal static readonly int[] hardwareCandidates = { 3, 2, 1 };

    private const uint StreamBufferSize = 3 * 1024 * 1024;
    private readonly nint library;
    private readonly object sync = new();
    private int port = -1;
    private long inputFrames;

    public bool HardwareDecoding { get; private set; }

    /// <summary>The play library's file name in the runtime folder (the 64-bit build when both are there).</summary>
    internal static string ResolveLibraryPath(string runtime)
        => Environment.Is64BitProcess && File.Exists(Path.Combine(runtime, "x64", "dhplay.dll")) ? Path.Combine("x64", "dhplay.dll") : "dhplay.dll";

    internal static FrameGrabber OpenStill(string runtime, bool hardware) => new(runtime, IntPtr.Zero, true, hardware);

    public FrameGrabber(string runtime, nint window, bool live) : this(runtime, window, live, DecodeMode.Wanted && window != IntPtr.Zero)
    {
    }

    private FrameGrabber(string runtime, nint window, bool live, bool hardware)
    {
        library = NativeLibrary.Load(Path.Combine(runtime, ResolveLibraryPath(runtime)));
        NativeBindings.ConfigureDecoder(library);
        try
        {
            if (Export<GetPortCall>(Messages.M())(ref port) == 0 || port < 0) throw Failure(Messages.V());
            if (hardware)
            {
                foreach (int engine in hardwareCandidates)
                {
                    if (Export<SetEngineCall>(Messages.N())(port, StillDecode, engine) != 0) { HardwareDecoding = true; break; }
                }
            }
            // Live streams play as they arrive (mode 0); recorded ones keep their own pace (mode 1).
            if (Export<OpenStreamCall>(Messages.GrabberOpenStreamExport())(port, IntPtr.Zero, 0u, StreamBufferSize) == 0) throw Failure(Messages.x());
            Export<SetOptionCall>(Messages.aI())(port, live ? 0u : 1u);
            if (Export<PlayCall>(Messages.X())(port, window) == 0) throw Failure(Messages.Y());
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    /// <summary>Feeds one chunk of the stream; false when the library's buffer refuses it.</summary>
    internal bool A(nint data, int length)
    {
        lock (sync)
        {
            if (port < 0 || data == IntPtr.Zero || length <= 0) return false;
            if (Export<InputCall>(Messages.GrabberInputDataExport())(port, data, (uint)length) == 0) return false;
            inputFrames++;
            return true;
        }
    }

    /// <summary>One speed step up (playback speed doubles).</summary>
    public void Start() => Call(Messages.GrabberFastExport());

    /// <summary>One speed step down (playback speed halves).</summary>
    public void Stop() => Call(Messages.GrabberSlowExport());

    /// <summary>Plays the stream's sound (true) or mutes it.</summary>
    public void SetEngineState(bool sound) => Call(sound ? Messages.GrabberSoundOnExport() : Messages.GrabberSoundOffExport());

    public void SetHoldOpen(bool paused)
    {
        lock (sync)
        {
            if (port >= 0 && Export<SetOptionCall>(Messages.GrabberPauseExport())(port, paused ? 1u : 0u) == 0) throw Failure(Messages.Y());
        }
    }

    /// <summary>Key frames only (true) or every frame (false).</summary>
    public void SetDisplayMode(bool keyFramesOnly)
    {
        lock (sync)
        {
            if (port >= 0) Export<SetOptionCall>(Messages.aF())(port, keyFramesOnly ? 2u : 0u);
        }
    }

    public void Flush() => Call(Messages.GrabberResetBufferExport());

    /// <summary>Re-applies the on-screen information layer after TraceBridge.Show changed.</summary>
    public void Suspend()
    {
        lock (sync)
        {
            if (port >= 0) TraceBridge.ApplyTraceLevels(library, port, true);
        }
    }

    /// <summary>Shows the zoomed part of the picture (scale, offsets as CropRegion takes them).</summary>
    public bool TryApplyOverlay(double scale, double offsetX, double offsetY)
    {
        lock (sync)
        {
            int width = 0, height = 0;
            if (port < 0 || Export<GetSizeCall>(Messages.Z())(port, ref width, ref height) == 0 || width < 16 || height < 16) return false;
            CropRegion region = CropRegion.Create(width, height, scale, offsetX, offsetY);
            return Export<RegionCall>(Messages.GrabberDisplayRegionExport())(port, 0, ref region, IntPtr.Zero, 1) != 0;
        }
    }

    public bool TryGetClock(out DateTime time)
    {
        time = default;
        lock (sync)
        {
            var native = default(NativeTime);
            if (port < 0 || Export<GetTimeCall>(Messages.cA())(port, ref native) == 0 || native.Year < 2000u) return false;
            try
            {
                time = new DateTime((int)native.Year, (int)native.Month, (int)native.Day, (int)native.Hour, (int)native.Minute, (int)native.Second, (int)native.Millisecond);
                return true;
            }
            catch (ArgumentOutOfRangeException)
            {
                return false;
            }
        }
    }

    /// <summary>(chunks fed, frames the library has played).</summary>
    public (uint, uint) GetFrameCounts()
    {
        lock (sync)
        {
            uint played = port >= 0 && NativeLibrary.TryGetExport(library, Messages.Cv(), out nint export) ? Marshal.GetDelegateForFunctionPointer<FrameNumberCall>(export)(port) : 0u;
            return ((uint)inputFrames, played);
        }
    }

    /// <summary>The current picture as JPEG, or null while none has been decoded.</summary>
    public byte[] CaptureJpeg(string workDirectory)
    {
        lock (sync)
        {
            int width = 0, height = 0;
            if (port < 0 || Export<GetSizeCall>(Messages.Z())(port, ref width, ref height) == 0 || width <= 0 || height <= 0) return null;
            uint capacity = checked((uint)(width * height * 2 + 65536));
            nint buffer = Marshal.AllocHGlobal((int)capacity);
            try
            {
                uint size = 0u;
                if (Export<CaptureJpegQualityCall>(Messages.ac())(port, buffer, capacity, ref size, 90) == 0 || size < 4u || size > capacity) return null;
                byte[] jpeg = new byte[(int)size];
                Marshal.Copy(buffer, jpeg, 0, (int)size);
                return jpeg[0] == 0xFF && jpeg[1] == 0xD8 ? jpeg : null;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }

    public byte[] WaitForJpeg(TimeSpan timeout, string workDirectory)
    {
        DateTime end = DateTime.UtcNow + timeout;
        while (true)
        {
            byte[] jpeg = CaptureJpeg(workDirectory);
            if (jpeg != null) return jpeg;
            if (DateTime.UtcNow >= end) return null;
            Thread.Sleep(40);
        }
    }

    public void SaveStill(string path)
    {
        byte[] jpeg = WaitForJpeg(TimeSpan.FromSeconds(2), Path.GetDirectoryName(path)) ?? throw Failure(Messages.Y());
        File.WriteAllBytes(path, jpeg);
    }

    public void Dispose()
    {
        lock (sync)
        {
            if (port < 0) return;
            Export<PortCall>(Messages.am())(port);
            Export<PortCall>(Messages.ca())(port);
            Export<PortCall>(Messages.q())(port);
            port = -1;
        }
    }

    private void Call(string name)
    {
        lock (sync)
        {
            if (port >= 0 && Export<PortCall>(name)(port) == 0) throw Failure(Messages.Y());
        }
    }

    private T Export<T>(string name) where T : Delegate => Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(library, name));

    private InvalidOperationException Failure(string message)
        => new(message + (port >= 0 && NativeLibrary.TryGetExport(library, Messages.w(), out nint export) ? Marshal.GetDelegateForFunctionPointer<LastErrorCall>(export)(port) : 0u));

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int OpenStreamCall(int port, nint header, uint headerSize, uint bufferSize);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int InputCall(int port, nint data, uint length);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int RegionCall(int port, uint region, ref CropRegion rect, nint window, int enable);
}
