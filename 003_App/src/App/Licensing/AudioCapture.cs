/*
 * Records mono 16-bit PCM audio at 8000 Hz through the Windows waveIn API and hands each filled
 * buffer to subscribers as a short array. The constructor opens the device with an event as its
 * completion signal, queues four fixed buffers, starts recording and then starts a background
 * thread. That thread wakes on the event or a timeout, copies out every buffer the driver marked
 * done, raises Captured and gives the buffer back to the driver. Dispose stops the thread before
 * ReleaseResources frees the unmanaged header and buffer memory that the thread reads.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace App.Licensing;

internal sealed class AudioCapture : IDisposable
{
    /// <summary>
    /// Pack = 2 keeps the struct at 18 bytes (2+2+4+4+2+2+2), with no trailing padding after
    /// ExtraSize, matching the waveIn format layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    private struct WaveFormat
    {
        public ushort FormatTag;

        public ushort ChannelCount;

        public uint SampleRate;

        public uint AverageBytesPerSecond;

        public ushort BlockAlign;

        public ushort BitsPerSample;

        public ushort ExtraSize;
    }

    /// <summary>
    /// Default packing lets the pointer fields follow the process's pointer width, so HeaderSize
    /// and the field offsets are read from the marshalled layout rather than hard-coded.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WaveHeader
    {
        public IntPtr Data;

        public uint BufferLength;

        public uint BytesRecorded;

        public IntPtr User;

        public uint Flags;

        public uint Loops;

        public IntPtr Next;

        public IntPtr Reserved;
    }

    public const int SampleRate = 8000;

    /// <summary>
    /// 160 samples of 16-bit audio fill exactly one 320-byte buffer, which is 20 ms at 8000 Hz.
    /// </summary>
    public const int FrameSize = 160;

    /// <summary>
    /// Four queued buffers give the driver 80 ms of room while the capture thread is busy; the
    /// arrays and loops below use the literal 4, so they must change together with this value.
    /// </summary>
    public const int BufferCount = 4;

    private const uint WaveMapper = 4294967295u;

    private const uint CallbackEvent = 327680u;

    private const int HeaderDone = 1;

    /// <summary>
    /// Set by WaveInOpen and reset to zero by ReleaseResources; a zero value is what makes Dispose
    /// return at once.
    /// </summary>
    private IntPtr handle;

    private readonly IntPtr[] headers = new IntPtr[4];

    private readonly IntPtr[] buffers = new IntPtr[4];

    private readonly AutoResetEvent bufferReady = new(initialState: false);

    private readonly Thread captureThread;

    /// <summary>
    /// Volatile so the capture thread sees the flag set by Dispose without other synchronization.
    /// </summary>
    private volatile bool stopping;

    /// <summary>
    /// Raised on the capture thread, not the caller's thread; each call gets a newly allocated
    /// array.
    /// </summary>
    public event Action<short[]>? Captured;

    [DllImport("winmm.dll", EntryPoint = "waveInOpen")]
    private static extern uint WaveInOpen(out IntPtr waveHandle, uint deviceId, ref WaveFormat format, IntPtr callback, IntPtr instance, uint flags);

    [DllImport("winmm.dll", EntryPoint = "waveInPrepareHeader")]
    private static extern uint WaveInPrepareHeader(IntPtr waveHandle, IntPtr header, int headerSize);

    [DllImport("winmm.dll", EntryPoint = "waveInUnprepareHeader")]
    private static extern uint WaveInUnprepareHeader(IntPtr waveHandle, IntPtr header, int headerSize);

    [DllImport("winmm.dll", EntryPoint = "waveInAddBuffer")]
    private static extern uint WaveInAddBuffer(IntPtr waveHandle, IntPtr header, int headerSize);

    [DllImport("winmm.dll", EntryPoint = "waveInStart")]
    private static extern uint WaveInStart(IntPtr waveHandle);

    [DllImport("winmm.dll", EntryPoint = "waveInReset")]
    private static extern uint WaveInReset(IntPtr waveHandle);

    [DllImport("winmm.dll", EntryPoint = "waveInClose")]
    private static extern uint WaveInClose(IntPtr waveHandle);

    public AudioCapture()
    {
        // AverageBytesPerSecond and BlockAlign follow from the other fields: 1 channel × 2 bytes
        // gives 2 bytes per block, and 8000 × 2 gives 16000 bytes per second.
        var format = new WaveFormat
        {
            FormatTag = 1,
            ChannelCount = 1,
            SampleRate = AudioCapture.SampleRate,
            AverageBytesPerSecond = 16000u,
            BlockAlign = 2,
            BitsPerSample = 16,
            ExtraSize = 0
        };

        // A CALLBACK_EVENT channel avoids delegate marshalling and callback-lifetime hazards entirely.
        uint num = WaveInOpen(out handle, WaveMapper, ref format, bufferReady.SafeWaitHandle.DangerousGetHandle(), IntPtr.Zero, CallbackEvent);
        // A nonzero result means the device did not open, so no buffers have been allocated yet
        // and there is nothing to release.
        if (num != 0)
        {
            throw new InvalidOperationException($"{Localization.StringTable.aDo()}{num}{Localization.StringTable.aDP()}");
        }

        try
        {
            // Each buffer holds 320 bytes, one FrameSize frame; its header is written to unmanaged
            // memory because the driver reads and updates it in place after prepare and add.
            for (int i = 0; i < 4; i++)
            {
                buffers[i] = Marshal.AllocHGlobal(320);
                headers[i] = Marshal.AllocHGlobal(HeaderSize);
                var header = new WaveHeader
                {
                    Data = buffers[i],
                    BufferLength = 320u
                };

                // fDeleteOld is false because the newly allocated block holds no earlier structure
                // to free.
                Marshal.StructureToPtr(header, headers[i], fDeleteOld: false);
                Check(WaveInPrepareHeader(handle, headers[i], HeaderSize), Localization.StringTable.aDp());
                Check(WaveInAddBuffer(handle, headers[i], HeaderSize), Localization.StringTable.aDQ());
            }

            Check(WaveInStart(handle), Localization.StringTable.aDq());
        }
        catch
        {
            // A failed prepare, add or start leaves partly set-up native state, which
            // ReleaseResources undoes before the exception is rethrown.
            ReleaseResources();
            throw;
        }

        // The thread starts only after recording has begun; as a background thread it does not
        // keep the process alive.
        captureThread = new Thread(CaptureLoop)
        {
            IsBackground = true,
            Name = Localization.StringTable.aDR()
        };

        captureThread.Start();
    }

    private static void Check(uint code, string operation)
    {
        if (code != 0)
        {
            throw new InvalidOperationException($"{Localization.StringTable.aDr()}{operation}{Localization.StringTable.ic()}{code}{Localization.StringTable.aDS()}");
        }
    }

    private void CaptureLoop()
    {
        while (!stopping)
        {
            // The 200 ms timeout makes the loop recheck stopping even when no buffer completes;
            // one signal can stand for several finished buffers, so every header is scanned after
            // each wake.
            bufferReady.WaitOne(200);
            for (int i = 0; i < 4 && !stopping; i++)
            {
                // The flags word is read straight from unmanaged memory at its marshalled offset
                // because the driver changes it there, with no managed copy involved.
                if ((Marshal.ReadInt32(headers[i], FlagsOffset) & HeaderDone) != 0)
                {
                    int num = Marshal.ReadInt32(headers[i], BytesRecordedOffset);
                    if (num > 0)
                    {
                        // BytesRecorded counts bytes, so a full 320 bytes becomes 160 samples;
                        // halving drops an odd trailing byte.
                        short[] array = new short[num / 2];
                        Marshal.Copy(buffers[i], array, 0, array.Length);
                        // Handler exceptions other than out-of-memory are discarded so one failing
                        // subscriber cannot end capture.
                        try
                        {
                            Captured?.Invoke(array);
                        }
                        catch (Exception ex) when (ex is not OutOfMemoryException)
                        {
                        }
                    }

                    // Handing the header back to the driver keeps the same four buffers
                    // circulating for the life of the recording.
                    WaveInAddBuffer(handle, headers[i], HeaderSize);
                }
            }
        }
    }

    public void Dispose()
    {
        if (handle == IntPtr.Zero)
        {
            return;
        }

        // Order matters here. The flag and the Set let the loop exit at once, the reset returns
        // pending buffers, and the join waits up to two seconds so the thread stops reading
        // headers before ReleaseResources frees them.
        stopping = true;
        bufferReady.Set();
        WaveInReset(handle);
        captureThread.Join(TimeSpan.FromSeconds(2.0));
        ReleaseResources();
        bufferReady.Dispose();
    }

    /// <summary>
    /// The constructor's failure path also uses this method, so each step checks for zero and
    /// zeroes what it frees; that lets it run on partly built state and makes a second call do
    /// nothing.
    /// </summary>
    private void ReleaseResources()
    {
        if (handle != IntPtr.Zero)
        {
            // The reset returns queued buffers before each header is unprepared and the device is
            // closed.
            WaveInReset(handle);
            for (int i = 0; i < 4; i++)
            {
                if (headers[i] != IntPtr.Zero)
                {
                    WaveInUnprepareHeader(handle, headers[i], HeaderSize);
                }
            }

            WaveInClose(handle);
            handle = IntPtr.Zero;
        }

        for (int j = 0; j < 4; j++)
        {
            if (headers[j] != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(headers[j]);
                headers[j] = IntPtr.Zero;
            }

            if (buffers[j] != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(buffers[j]);
                buffers[j] = IntPtr.Zero;
            }
        }
    }

    /// <summary>
    /// Computed once per type from the marshalled WaveHeader layout, so these values match both
    /// 32-bit and 64-bit pointer sizes.
    /// </summary>
    private static readonly int HeaderSize = Marshal.SizeOf<WaveHeader>();

    private static readonly int FlagsOffset = (int)Marshal.OffsetOf<WaveHeader>(nameof(WaveHeader.Flags));

    private static readonly int BytesRecordedOffset = (int)Marshal.OffsetOf<WaveHeader>(nameof(WaveHeader.BytesRecorded));
}
