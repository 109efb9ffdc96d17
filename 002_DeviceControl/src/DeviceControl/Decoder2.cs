/*
 * Opens a recorded video file through one of two native playback libraries, advances through it
 * and returns JPEG snapshots with their stream timestamps, spaced by a caller-given interval. The
 * constructor's boolean second argument picks the library, its export names and its timestamp
 * scheme. The constructor loads the library, gets a port, opens the file and starts playback.
 * GrabFrames then repeatedly advances the port, derives a time through ReadTimestamp, and calls
 * CaptureJpeg when a snapshot is due. The port, last timestamp, next capture time and stale
 * counter persist between GrabFrames calls, so each call continues where the previous one stopped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Resources;

namespace DeviceControl;

public sealed class Decoder2 : IDisposable
{
    /// <summary>
    /// Handle from NativeLibrary.Load; every Export call resolves its function from this handle.
    /// </summary>
    private readonly nint library;
    /// <summary>
    /// Fixed for the instance's lifetime: it selects the export names, the hardware setup order and
    /// whether times come from an absolute clock plus frame numbers or from a full native time.
    /// </summary>
    private readonly bool dahua;
    /// <summary>
    /// Full path reduced to ASCII by ToAnsiPath, because the open call marshals it as an ANSI
    /// string.
    /// </summary>
    private readonly string filePath;
    /// <summary>
    /// Consecutive stale timestamp reads; reset to zero on every increasing timestamp.
    /// </summary>
    private int staleCount;
    /// <summary>
    /// Starts null when the library lacks the export. ReadTimestamp also clears it once the frame
    /// number stops changing while seconds advance, and from then on only whole-second times are
    /// used.
    /// </summary>
    private FrameNumberCall frameNumberGetter;
    private readonly FrameRateCall frameRateGetter;
    /// <summary>
    /// Frame number seen on the previous read, used to detect a repeated frame.
    /// </summary>
    private uint? lastFrameNumber;
    /// <summary>
    /// Number of further frames that have shared lastSecond; it is 0 for the first frame in a new
    /// second.
    /// </summary>
    private int sameSecondFrames;
    /// <summary>
    /// -1 until the library hands out a port and again after Dispose; CreateError and Dispose check
    /// it.
    /// </summary>
    private int port = -1;
    private DateTime lastTimestamp = DateTime.MinValue;
    private DateTime lastSecond = DateTime.MinValue;
    /// <summary>
    /// MinValue, so the first frame with a valid timestamp is always captured.
    /// </summary>
    private DateTime nextCaptureTime = DateTime.MinValue;

    [DllImport("kernel32.dll", EntryPoint = "GetShortPathNameW", CharSet = CharSet.Unicode)]
    private static extern uint GetShortPathName(string longPath, StringBuilder shortPath, int bufferLength);

    public bool Ended { get; private set; }

    public bool HardwareDecoding { get; }

    /// <summary>
    /// Counts every frame whose timestamp increased, including frames skipped because no snapshot
    /// was due yet.
    /// </summary>
    public int Frames { get; private set; }

    /// <summary>
    /// Any failing step throws with the library's last error code. In the flagged branch hardware
    /// engines are tried before the file is opened; in the other branch hardware decoding is
    /// requested after opening.
    /// </summary>
    public Decoder2(string runtime, bool dahua, string file, bool keyFrames, bool hardware)
    {
        this.dahua = dahua;
        filePath = ToAnsiPath(file);
        library = NativeLibrary.Load(Path.Combine(runtime, dahua ? FrameGrabber.ResolveLibraryPath(runtime) : Messages.Bn()));
        if (dahua)
        {
            NativeBindings.ConfigureDecoder(library);
        }
        if (dahua)
        {
            frameNumberGetter = TryExport<FrameNumberCall>(Messages.Cv());
            frameRateGetter = TryExport<FrameRateCall>(Messages.CW());
            // A zero return or a negative port counts as failure; the ref argument receives the
            // port number.
            if (Export<GetPortCall>(Messages.M())(ref port) == 0 || port < 0)
            {
                throw CreateError(Messages.V());
            }
            if (hardware)
            {
                // Candidates are tried in order and the first nonzero result ends the search. If
                // none succeeds, HardwareDecoding stays false and decoding goes on without it.
                foreach (int engine in FrameGrabber.hardwareCandidates)
                {
                    if (Export<SetEngineCall>(Messages.N())(port, FrameGrabber.StillDecode, engine) != 0)
                    {
                        HardwareDecoding = true;
                        break;
                    }
                }
            }
            if (Export<OpenFileCall>(Messages.Cw())(port, filePath) == 0)
            {
                throw CreateError(Messages.x());
            }
            if (keyFrames)
            {
                Export<SetOptionCall>(Messages.aF())(port, 2u);
            }
            if (Export<PlayCall>(Messages.X())(port, IntPtr.Zero) == 0)
            {
                throw CreateError(Messages.Y());
            }
            Export<SetOptionCall>(Messages.aI())(port, 1u);
            return;
        }
        if (Export<GetPortCall>(Messages.BO())(ref port) == 0 || port < 0)
        {
            throw CreateError(Messages.V());
        }
        if (Export<OpenFileCall>(Messages.CX())(port, filePath) == 0)
        {
            throw CreateError(Messages.x());
        }
        // Hardware decoding is requested only when asked for, and the property records whether the
        // library accepted it.
        HardwareDecoding = hardware && Export<SetOptionCall>(Messages.Cx())(port, 1u) != 0;
        if (keyFrames)
        {
            Export<SetOptionCall>(Messages.BR())(port, 1u);
        }
        if (Export<PlayCall>(Messages.CY())(port, IntPtr.Zero) == 0)
        {
            throw CreateError(Messages.Y());
        }
        Export<SetOptionCall>(Messages.Cy())(port, 1u);
    }

    /// <summary>
    /// Returns at most maxFrames snapshots and stops early when playback ends or the deadline
    /// passes. The deadline is checked only between iterations, so a slow native call can overrun
    /// it. Spacing follows stream time, not wall time.
    /// </summary>
    public List<(DateTime, byte[])> GrabFrames(TimeSpan interval, int maxFrames, TimeSpan timeout)
    {
        var frames = new List<(DateTime, byte[])>();
        DateTime deadline = DateTime.UtcNow + timeout;
        while (!Ended && frames.Count < maxFrames && DateTime.UtcNow < deadline)
        {
            // A zero result means there is no further frame. Ended is set, so later calls return
            // an empty list at once.
            if (Export<PortCall>(dahua ? Messages.Cz() : Messages.CZ())(port) == 0)
            {
                Ended = true;
                break;
            }
            DateTime? timestamp = ReadTimestamp();
            // A missing or non-increasing timestamp counts as stale; a repeated second on the
            // one-second clock is allowed up to 120 times (the highest rate). More than 50 stale reads in a
            // row ends decoding, so a file whose clock never advances cannot loop until the
            // timeout.
            if (timestamp is not { } time || time <= lastTimestamp)
            {
                // True only when a timestamp was read and equals the previous one, which happens
                // in whole-second mode without frame numbers.
                bool sameSecond = dahua && frameNumberGetter == null && timestamp == lastTimestamp;
                if (++staleCount > (sameSecond ? 120 : 50))
                {
                    Ended = true;
                }
                continue;
            }
            staleCount = 0;
            Frames++;
            // Example with a one-second interval: a snapshot at 10.00 s sets the next capture time
            // to 11.00 s, so frames from 10.04 to 10.96 s only advance lastTimestamp.
            if (time < nextCaptureTime)
            {
                lastTimestamp = time;
            }
            else
            {
                byte[] jpeg = CaptureJpeg();
                if (jpeg != null)
                {
                    frames.Add((time, jpeg));
                    // Only a successful capture moves the next capture time, so after a failed
                    // capture the following frame is tried again.
                    nextCaptureTime = time + interval;
                }
                lastTimestamp = time;
            }
        }
        return frames;
    }

    /// <summary>
    /// In the flagged mode, the absolute clock gives whole seconds and the frame number adds
    /// sub-second spacing. In the other mode, the library reports a full time with milliseconds.
    /// Null means the frame has no usable time.
    /// </summary>
    private DateTime? ReadTimestamp()
    {
        if (dahua)
        {
            uint? frameNumber = frameNumberGetter?.Invoke(port);
            DateTime? absolute = ReadAbsoluteTime();
            if (!absolute.HasValue)
            {
                return null;
            }
            DateTime time = absolute.Value;
            if (!frameNumber.HasValue)
            {
                return time;
            }
            // A repeated frame number with a later second shows the counter is not advancing, so
            // frame-number mode is dropped for the rest of the instance. A repeat within the same
            // second counts as stale.
            if (frameNumber == lastFrameNumber)
            {
                if (time > lastSecond)
                {
                    frameNumberGetter = null;
                    lastSecond = time;
                    return time;
                }
                return null;
            }
            lastFrameNumber = frameNumber;
            if (time != lastSecond)
            {
                lastSecond = time;
                sameSecondFrames = 0;
            }
            else
            {
                sameSecondFrames++;
            }
            // Example: at rate 25, the fourth frame in a second (sameSecondFrames 3) gets 3 * 1000
            // / 25 = 120 ms. Missing, zero or above-120 rates fall back to 25. The offset is
            // capped at 999 ms, so surplus frames cannot roll into the next second.
            uint rate = frameRateGetter == null ? 0u : frameRateGetter(port);
            int framesPerSecond = rate > 0u && rate <= 120u ? (int)rate : 25;
            return time.AddMilliseconds(Math.Min((int)(sameSecondFrames * 1000L / framesPerSecond), 999));
        }
        var nativeTime = default(NativeTime);
        // Years below 2000 are rejected like a failed call. Impossible field values make the
        // DateTime constructor throw, which yields null.
        if (Export<GetTimeCall>(Messages.cA())(port, ref nativeTime) == 0 || nativeTime.Year < 2000u)
        {
            return null;
        }
        try
        {
            return new DateTime((int)nativeTime.Year, (int)nativeTime.Month, (int)nativeTime.Day, (int)nativeTime.Hour, (int)nativeTime.Minute, (int)nativeTime.Second, (int)nativeTime.Millisecond);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads seconds, minutes, hours, day, month and year from indices 0 to 5, and needs at least
    /// 24 returned bytes. A year below 1900 is taken as an offset from 1900 with a zero-based
    /// month, so a year of 100 and a month of 0 give year 2000, month 1.
    /// </summary>
    private DateTime? ReadAbsoluteTime()
    {
        int[] values = new int[9];
        int length = 0;
        if (Export<QueryInfoCall>(Messages.aj())(port, 5, values, values.Length * 4, ref length) == 0 || length < 24)
        {
            return null;
        }
        bool fullYear = values[5] >= 1900;
        try
        {
            return new DateTime(fullYear ? values[5] : values[5] + 1900, fullYear ? values[4] : values[4] + 1, values[3], values[2], values[1], values[0]);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>
    /// Capacity is two bytes per pixel plus 65,536; for 1920 by 1080 that is 4,147,200 + 65,536 =
    /// 4,212,736 bytes, and an overflowing product throws OverflowException. A result is kept only
    /// if it fits the buffer, has at least four bytes and starts with the JPEG start-of-image
    /// marker FF D8. Any other failure returns null.
    /// </summary>
    private byte[] CaptureJpeg()
    {
        int width = 0;
        int height = 0;
        if (Export<GetSizeCall>(dahua ? Messages.Z() : Messages.BQ())(port, ref width, ref height) == 0 || width <= 0 || height <= 0)
        {
            return null;
        }
        uint capacity = checked((uint)(width * height * 2 + 65536));
        nint buffer = Marshal.AllocHGlobal((int)capacity);
        try
        {
            uint size = 0u;
            if ((dahua
                    ? Export<CaptureJpegQualityCall>(Messages.ac())(port, buffer, capacity, ref size, 90)
                    : Export<CaptureJpegCall>(Messages.BU())(port, buffer, capacity, ref size)) == 0
                || size < 4u || size > capacity)
            {
                return null;
            }
            byte[] jpeg = new byte[(int)size];
            Marshal.Copy(buffer, jpeg, 0, (int)size);
            return jpeg[0] == 0xFF && jpeg[1] == 0xD8 ? jpeg : null;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Closes the port with three calls in a fixed order, then sets port to -1 so a second Dispose
    /// does nothing.
    /// </summary>
    public void Dispose()
    {
        if (port < 0)
        {
            return;
        }
        if (dahua)
        {
            Export<PortCall>(Messages.am())(port);
            Export<PortCall>(Messages.ca())(port);
            Export<PortCall>(Messages.q())(port);
        }
        else
        {
            Export<PortCall>(Messages.BV())(port);
            Export<PortCall>(Messages.cB())(port);
            Export<PortCall>(Messages.BW())(port);
        }
        port = -1;
    }

    /// <summary>
    /// A path with any non-ASCII character is replaced by its Windows short form. If no short form
    /// is returned, or it still contains non-ASCII characters, InvalidOperationException is thrown.
    /// </summary>
    private static string ToAnsiPath(string path)
    {
        path = Path.GetFullPath(path);
        if (path.All(character => character < 128))
        {
            return path;
        }
        var shortPath = new StringBuilder(1024);
        if (GetShortPathName(path, shortPath, shortPath.Capacity) > 0u)
        {
            if (shortPath.ToString().All(character => character < 128))
            {
                return shortPath.ToString();
            }
        }
        throw new InvalidOperationException(Messages.cb());
    }

    /// <summary>
    /// Resolves the export again on every call. NativeLibrary.GetExport throws
    /// EntryPointNotFoundException when the name is missing.
    /// </summary>
    private T Export<T>(string name) where T : Delegate
    {
        return Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(library, name));
    }

    /// <summary>
    /// Returns null for a missing export; the frame-number and frame-rate functions are loaded this
    /// way.
    /// </summary>
    private T TryExport<T>(string name) where T : Delegate
    {
        try
        {
            return Export<T>(name);
        }
        catch (EntryPointNotFoundException)
        {
            return default;
        }
    }

    /// <summary>
    /// The error code is read from the library only when a port exists; before that it is 0.
    /// </summary>
    private InvalidOperationException CreateError(string step)
    {
        uint error = port >= 0 ? Export<LastErrorCall>(dahua ? Messages.w() : Messages.BX())(port) : 0u;
        return new InvalidOperationException((dahua ? Messages.cc() : Messages.cC()) + step + Messages.an() + error.ToString());
    }

    /// <summary>
    /// Seven consecutive uints passed by reference, so the field order must match what the native
    /// time call writes.
    /// </summary>
    internal struct NativeTime
    {
        public uint Year;
        public uint Month;
        public uint Day;
        public uint Hour;
        public uint Minute;
        public uint Second;
        public uint Millisecond;
    }

    /// <summary>
    /// Each delegate below must match its native export's signature. Throughout the class, an int
    /// result of zero is treated as failure.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    internal delegate int PortCall(int port);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    internal delegate int SetEngineCall(int port, int decodeType, int engine);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    internal delegate int PlayCall(int port, nint window);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int QueryInfoCall(int port, int type, [Out] int[] buffer, int bufferSize, ref int returned);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int CaptureJpegCall(int port, nint buffer, uint bufferSize, ref uint size);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    internal delegate uint LastErrorCall(int port);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate uint FrameRateCall(int port);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    internal delegate int GetPortCall(ref int port);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    internal delegate int SetOptionCall(int port, uint value);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int OpenFileCall(int port, [MarshalAs(UnmanagedType.LPStr)] string path);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    internal delegate int GetTimeCall(int port, ref NativeTime time);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    internal delegate int GetSizeCall(int port, ref int width, ref int height);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    internal delegate int CaptureJpegQualityCall(int port, nint buffer, uint bufferSize, ref uint size, int quality);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    internal delegate uint FrameNumberCall(int port);
}
