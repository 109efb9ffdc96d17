using System;
using System.Buffers;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using static System.Buffers.Binary.BinaryPrimitives;

namespace DeviceControl
{
    internal sealed class VideoPlayer : IDisposable
    {
        /// <summary>
        /// 6291456 is 6 MiB, passed as the buffer capacity when the stream is opened.
        /// </summary>
        internal const uint BufferCapacity = 6291456;
        private readonly nint library;
        private readonly nint hostWindow;
        private readonly Task pump;
        private long queuedBytes;
        private bool started;
        private bool paused;
        private bool looping;
        private bool hardwareDecoding;
        private bool disposed;
        private string failure;
        private bool hardwareRequested;
        public bool HardwareDecoding { get => hardwareDecoding; private set => hardwareDecoding = value; }
        /// <summary>
        /// Only meaningful after start. Before the first kind 1 frame it is always false.
        /// </summary>
        public bool HardwareRefused => hardwareRequested && started && !HardwareDecoding;
        public VideoPlayer(string runtime, nint window) : this(runtime, window, false) { }
        internal static VideoPlayer Open(string runtime, bool hardware = false) => new VideoPlayer(runtime, IntPtr.Zero, true) { hardwareRequested = hardware };
        private VideoPlayer(string runtime, nint window, bool still)
        {
            // The public constructor always requires a window. Only Open passes still = true,
            // which allows a zero window for off-screen use.
            if (window == IntPtr.Zero && !still)
            {
                throw new InvalidOperationException("a host window is required; release preview mode is active");
            }
            hostWindow = window;
            library = NativeLibrary.Load(Path.Combine(runtime, "libvlc.dll"));
        // Success needs both a non-zero return and a non-negative instance, because -1 is the
        // "none" marker.
        if (Export<DecoderCreate>("libvlc_new").Invoke(ref instance) == 0 || instance < 0)
            {
                throw Failure("could not create VLC");
            }
        if (Export<FlagSetter>("libvlc_video_set_key_input").Invoke(instance, 0) == 0)
            {
                // Dispose releases the instance just created before throwing, so a failed
                // constructor leaves no native instance behind.
                Dispose();
                throw Failure("could not disable the VLC input surface");
            }
            pump = Task.Run(PumpFrames);
        }

        private async Task PumpFrames()
        {
            try
            {
                await foreach (var (kind, frame) in frames.Reader.ReadAllAsync(cancellation.Token))
                {
                    try
                    {
                        var handle = GCHandle.Alloc(frame, GCHandleType.Pinned);
                        try
                        {
                            nint data = handle.AddrOfPinnedObject();
                            lock (sync)
                            {
                                // Only a kind 1 frame opens the stream. Frames of any other kind
                                // that arrive before that fall through the else-if, since started
                                // is false, and are dropped without error.
                                if (kind == 1 && !started)
                                {
                                    lock (NativeHelper.bii)
                                    {
                                        if (Export<FrameBufferSetter>("libvlc_media_new_callbacks").Invoke(instance, data, (uint)frame.Length, BufferCapacity) == 0)
                                        {
                                            throw Failure("could not open the camera stream");
                                        }
                                        // && binds tighter than ||, so hardwareRequested alone
                                        // turns this on even with no host window.
                                        // DecodeMode.Wanted only counts when a window is present.
                                        if (hostWindow != IntPtr.Zero && DecodeMode.Wanted || hardwareRequested) HardwareDecoding = Export<FlagSetter>("libvlc_video_set_key_input").Invoke(instance, 1) != 0;
                                        if (Export<OptionSetter>("libvlc_media_player_set_media").Invoke(instance, 1) == 0)
                                        {
                                            throw Failure("could not prepare the camera stream");
                                        }
                                        if (Export<WindowBinder>("libvlc_media_player_set_nsobject").Invoke(instance, hostWindow) == 0)
                                        {
                                            throw Failure("could not bind VLC to the preview surface");
                                        }
                                    }
                                    TraceBridge.ApplyTraceLevels(library, instance, false);
                                    // SetPaused and SetLooping only reach native code once
                                    // started, so state set before the stream opened is applied
                                    // here.
                                    if (paused) Export<ControlCommand>("libvlc_video_set_adjust_int").Invoke(instance);
                                    if (looping) Export<FlagSetter>("libvlc_video_set_key_input").Invoke(instance, 1);
                                    started = true;
                                }
                                else if (started && Export<FrameWriter>("libvlc_media_player_add_slave").Invoke(instance, data, (uint)frame.Length) == 0)
                                {
                                    throw Failure("could not update the camera frame");
                                }
                            }
                        }
                        finally
                        {
                            // The pin lasts only until the native call returns, so the native side
                            // must not keep the pointer after it returns.
                            if (handle.IsAllocated) handle.Free();
                        }
                    }
                    finally
                    {
                        // Released in finally so queuedBytes drops by the frame's length even when
                        // a native call throws or the frame is dropped. Whoever queues a frame
                        // must add exactly frame.Length for the count to return to zero.
                        Interlocked.Add(ref queuedBytes, -frame.Length);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (InvalidOperationException error) when (error.Message.StartsWith("VLC", StringComparison.Ordinal))
            {
                failure = error.Message;
            }
            catch
            {
                failure = "reliable video decoding is unavailable";
            }
        }

        private readonly object sync = new();
        /// <summary>
        /// At most 512 frames wait. With Wait mode, writers block rather than drop when the queue
        /// is full. Once the pump stops, nothing drains it, so writers block after 512 items.
        /// </summary>
        private readonly Channel<(uint, byte[])> frames = Channel.CreateBounded<(uint, byte[])>(new BoundedChannelOptions(512)
        {
            SingleReader = true,
            SingleWriter = false,
            FullMode = BoundedChannelFullMode.Wait
        });
        private readonly CancellationTokenSource cancellation = new();
        /// <summary>
        /// -1 marks "no native instance". Every native call site checks instance &gt;= 0 or started
        /// first.
        /// </summary>
        private int instance = -1;

        /// <summary>
        /// Feeds one block of the device stream (kind 1 opens the stream, later blocks update it).
        /// Blocks are dropped while more than BufferCapacity bytes wait for the pump.
        /// </summary>
        internal void A(uint kind, nint data, uint length)
        {
            if (disposed || data == IntPtr.Zero || length == 0) return;
            if (Interlocked.Add(ref queuedBytes, length) > BufferCapacity)
            {
                Interlocked.Add(ref queuedBytes, -length);
                return;
            }
            var frame = new byte[length];
            Marshal.Copy(data, frame, 0, (int)length);
            if (!frames.Writer.TryWrite((kind, frame))) Interlocked.Add(ref queuedBytes, -length);
        }

        public void FlushDecoder()
        {
            lock (sync)
            {
                if (started)
                {
                    TraceBridge.ApplyTraceLevels(library, instance, true);
                }
            }
        }

        public bool DrawFrame(double scale, double offsetX, double offsetY)
        {
            lock (sync)
            {
                return started && RenderNative(library, instance, hostWindow, scale, offsetX, offsetY);
            }
        }

        internal static bool RenderNative(nint library, int instance, nint window, double scale, double offsetX, double offsetY)
        {
        // TryGetExport returns false instead of throwing, so a missing export makes drawing report
        // false.
        if (instance < 0 || !NativeLibrary.TryGetExport(library, "libvlc_video_get_size", out var sizeExport) || !NativeLibrary.TryGetExport(library, "libvlc_video_take_snapshot", out var renderExport))
            {
                return false;
            }
            int width = 0;
            int height = 0;
        // Frames under 16 pixels on either side are treated as not ready yet.
        if (Marshal.GetDelegateForFunctionPointer<FrameSizeQuery>(sizeExport).Invoke(instance, ref width, ref height) == 0 || width < 16 || height < 16)
            {
                return false;
            }
            CropRegion region = CropRegion.Create(width, height, scale, offsetX, offsetY);
        return Marshal.GetDelegateForFunctionPointer<FrameRenderer>(renderExport).Invoke(instance, 0, ref region, window, 1) != 0;
        }

        public void SetLooping(bool value)
        {
            lock (sync)
            {
                looping = value;
        if (started && !disposed) Export<FlagSetter>("libvlc_video_set_key_input").Invoke(instance, value ? 1u : 0u);
            }
        }

        public void SetPaused(bool value)
        {
            ThrowIfFailed();
            lock (sync)
            {
                paused = value;
            // Only a failure to enable correction throws. A failed disable is ignored, and paused
            // keeps the requested value either way.
            if ((started && Export<ControlCommand>(value ? "libvlc_video_set_adjust_int" : "libvlc_video_unset_adjust_float").Invoke(instance) == 0) && value)
                {
                    throw Failure("could not apply video correction to VLC");
                }
            }
        }

        public void ClearPlayback()
        {
            lock (sync)
            {
            if (started && !disposed && instance >= 0) Export<ControlCommand>("libvlc_media_player_flush").Invoke(instance);
            }
        }

        public void ThrowIfFailed()
        {
            var message = failure;
            if (message != null)
            {
                throw new InvalidOperationException(message);
            }
        }

        public uint PlayedFrames
        {
            get { ThrowIfFailed(); lock (sync) return started && !disposed ? Export<FrameCountQuery>("libvlc_media_player_get_frame_count").Invoke(instance) : 0; }
        }

        public void SaveSnapshot(string path)
        {
            ThrowIfFailed();
            // Polls every 50 ms for up to 4 s. The lock is released during each sleep so the pump
            // can keep feeding frames, and a pump failure is re-checked every round.
            var deadline = DateTime.UtcNow.AddSeconds(4);
            do
            {
                ThrowIfFailed();
                lock (sync)
                {
                    if (started)
                    {
                        var bitmap = CaptureBitmap(library, instance);
                        if (bitmap != null)
                        {
                            File.WriteAllBytes(path, bitmap);
                            return;
                        }
                    }
                }
                Thread.Sleep(50);
            } while (DateTime.UtcNow < deadline);
            throw Failure("the camera did not provide a snapshot");
        }
        public byte[] WaitForSnapshot(TimeSpan timeout)
        {
            var deadline = DateTime.UtcNow + timeout;
            // TryGetSnapshot calls ThrowIfFailed, so a pump failure ends the wait early instead of
            // running out the timeout.
            do { var snapshot = TryGetSnapshot(); if (snapshot != null) return snapshot; Thread.Sleep(80); } while (DateTime.UtcNow < deadline);
            throw new InvalidOperationException("the camera did not provide a snapshot");
        }
        public byte[] TryGetSnapshot()
        {
            ThrowIfFailed();
            lock (sync) return started && !disposed ? CaptureJpeg(library, instance) : null;
        }
        private static byte[] CaptureJpeg(nint library, int instance)
        {
            int width = 0, height = 0;
            if (ResolveExport<VideoSizeQuery>(library, "libvlc_video_get_size").Invoke(instance, ref width, ref height) == 0 || width <= 0 || height <= 0)
            {
                return null;
            }
            // Room for 2 bytes per pixel plus 64 KiB. For example, 1920x1080 gives 4,147,200 +
            // 65,536 = 4,212,736 bytes. Anything above 64 MiB is refused.
            long capacity = (long)width * height * 2 + 65536;
            if (capacity > 67108864)
            {
                return null;
            }
            nint buffer = Marshal.AllocHGlobal((nint)capacity);
            try
            {
                uint length = 0;
                // The reported length must fit the buffer, because it bounds the copy below.
                if (ResolveExport<JpegReader>(library, "libvlc_video_take_snapshot").Invoke(instance, buffer, (uint)capacity, ref length) == 0 || length < 4 || length > capacity)
                {
                    return null;
                }
                var data = new byte[length];
                Marshal.Copy(buffer, data, 0, checked((int)length));
                // Accepted only if it starts with the JPEG start-of-image marker FF D8.
                return data[0] == 0xff && data[1] == 0xd8 ? data : null;
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }

        internal static byte[] CaptureBitmap(nint library, int instance)
        {
            int width = 0, height = 0;
            if (ResolveExport<VideoSizeQuery>(library, "libvlc_video_get_size").Invoke(instance, ref width, ref height) == 0 || width <= 0 || height <= 0) return null;
            // 5 bytes per pixel, computed in long to avoid int overflow. For example, 640x480
            // gives 1,536,000 bytes. The upper limit is 256 MiB.
            long capacity = (long)width * height * 5;
            if (capacity <= 54 || capacity > 256L * 1024 * 1024) return null;
            nint buffer = Marshal.AllocHGlobal((nint)capacity);
            try
            {
                uint length = 0;
                // A result must be longer than 54 bytes, the size of a BMP file header plus info
                // header.
                if (ResolveExport<BitmapReader>(library, "libvlc_video_take_snapshot").Invoke(instance, buffer, (uint)capacity, ref length) == 0 || length <= 54 || length > capacity) return null;
                var data = new byte[length];
                Marshal.Copy(buffer, data, 0, checked((int)length));
                return data;
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
        public void Dispose()
        {
            lock (sync)
            {
                if (disposed)
                {
                    return;
                }
                disposed = true;
            }
            // Cancel and complete the channel first, then give the pump up to 2 s to leave its
            // native calls before the instance is released below.
            cancellation.Cancel();
            frames.Writer.TryComplete();
            try { pump?.Wait(2000); } catch (AggregateException) { }
            // Locks are taken in the same order as in the pump, sync before NativeHelper.bii. The
            // player is stopped and released only if a stream was opened; the instance itself is
            // always released.
            lock (sync) if (instance >= 0) { lock (NativeHelper.bii) { if (started) { Export<ControlCommand>("libvlc_media_player_stop").Invoke(instance); Export<ControlCommand>("libvlc_media_player_release").Invoke(instance); } Export<ControlCommand>("libvlc_release").Invoke(instance); } instance = -1; started = false; }
            cancellation.Dispose();
        }

        private T Export<T>(string name) where T : Delegate => ResolveExport<T>(library, name);
        private static T ResolveExport<T>(nint library, string name) where T : Delegate => Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(library, name));

        /// <summary>
        /// The error code is queried only while an instance exists; otherwise 0 is reported.
        /// </summary>
        private InvalidOperationException Failure(string message) => new(
        "VLC: " + message + ", error " + (instance >= 0 ? Export<FrameCountQuery>("libvlc_errcode").Invoke(instance) : 0u));

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int FrameSizeQuery(int p0, ref int p1, ref int p2);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int DecoderCreate(ref int p0);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int FrameBufferSetter(int p0, IntPtr p1, uint p2, uint p3);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int WindowBinder(int p0, IntPtr p1);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int ControlCommand(int p0);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int VideoSizeQuery(int p0, ref int p1, ref int p2);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int JpegReader(int p0, IntPtr p1, uint p2, ref uint p3);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int FrameRenderer(int p0, uint p1, ref CropRegion p2, IntPtr p3, int p4);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int FlagSetter(int p0, uint p1);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int OptionSetter(int p0, uint p1);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int FrameWriter(int p0, IntPtr p1, uint p2);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate uint FrameCountQuery(int p0);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int BitmapReader(int p0, IntPtr p1, uint p2, ref uint p3);
    }
}
