/*
 * Produces one JPEG preview from a stream by playing it in a muted LibVLC player whose video goes
 * into unmanaged memory through callbacks instead of a window. VideoFrameBuffer negotiates an RV32
 * format and hands LibVLC its buffer. It copies the first displayed frame into a managed array and
 * completes FrameReady. CaptureFromStreamAsync waits on that signal with a 12-second limit. On
 * timeout it probes the stream's TCP port, so an unreachable port is reported apart from a stream
 * that sends nothing. Teardown stops the player before freeing it and the buffer.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LibVLCSharp.Shared;
using Localization;
using Playback;
using MediaPlayer = LibVLCSharp.Shared.MediaPlayer;

namespace App.Licensing;

/// <summary>
/// CaltaRio akışını ayrı, sessiz bir medya oynatıcısında pencere açmadan önizleme karesi olarak üretir.
/// </summary>
internal static class SnapshotService
{
    /// <summary>
    /// Returns normally if the host accepts a TCP connection within 3 s. A refused or slow connect
    /// becomes an InvalidOperationException with failure as inner exception, while caller
    /// cancellation passes through unchanged. A port that is not positive, such as -1 for a URI
    /// without an explicit or known default port, falls back to 554.
    /// </summary>
    private static async Task CheckConnectionAsync(Uri endpoint, Exception failure, CancellationToken token)
    {
        using var client = new TcpClient();
        using var connectCancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
        connectCancellation.CancelAfter(TimeSpan.FromSeconds(3));
        try
        {
            await client.ConnectAsync(endpoint.Host, endpoint.Port > 0 ? endpoint.Port : 554, connectCancellation.Token);
        }
        catch (Exception ex) when ((ex is SocketException || ex is OperationCanceledException) && !token.IsCancellationRequested)
        {
            throw new InvalidOperationException(StringTable.awg(), failure);
        }
    }

    private static readonly TimeSpan FirstFrameTimeout = TimeSpan.FromSeconds(12);

    public static async Task<byte[]> CaptureFromStreamAsync(Uri source, CancellationToken token)
    {
        // WaitAsync lets the caller stop waiting for the shared instance without cancelling the
        // provider's task.
        var vlc = await VlcInstanceProvider.GetInstanceTask().WaitAsync(token);
        var bucket = new VideoFrameBuffer();
        var bucketPlayer = new MediaPlayer(vlc);
        bucketPlayer.Mute = true;
        // The delegates live in fields of bucket, so they stay referenced for as long as bucket
        // does.
        bucketPlayer.SetVideoFormatCallbacks(bucket.FormatCallback, bucket.CleanupCallback);
        bucketPlayer.SetVideoCallbacks(bucket.LockCallback, null, bucket.DisplayCallback);
        try
        {
            using (var media = new Media(vlc, source, Array.Empty<string>()))
            {
                media.AddOption(StringTable.ajL());
                media.AddOption(StringTable.awF());
                media.AddOption(StringTable.aSF());
                if (!bucketPlayer.Play(media))
                {
                    throw new InvalidOperationException(StringTable.awf());
                }
            }

            using var playbackCancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
            playbackCancellation.CancelAfter(FirstFrameTimeout);
            // Only the first-frame limit becomes a TimeoutException, or an unreachable-port error
            // around it when the stream's port does not answer; cancellation by the caller still
            // surfaces as cancellation.
            try
            {
                await bucket.FrameReady.Task.WaitAsync(playbackCancellation.Token);
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                // If the port answers, CheckConnectionAsync returns and this timeout is thrown.
                // Otherwise it wraps the timeout as the inner exception of its own error.
                var timeout = new TimeoutException(StringTable.awG());
                await CheckConnectionAsync(source, timeout, token);
                throw timeout;
            }

            // Reached only after Display has stored a frame and the matching size fields.
            return bucket.EncodeJpeg();
        }
        finally
        {
            // Stop runs on a worker thread and is waited on for at most 5 s.
            var stopTask = Task.Run(bucketPlayer.Stop);
            try
            {
                await stopTask.WaitAsync(TimeSpan.FromSeconds(5));
                // The player and buffer are freed only after Stop returns, so the decoder can no
                // longer write into it.
                bucketPlayer.Dispose();
                bucket.Dispose();
            }
            catch (TimeoutException)
            {
                // If Stop hangs, the player and buffer are freed whenever Stop finishes, never before.
                _ = stopTask.ContinueWith(_ =>
                {
                    bucketPlayer.Dispose();
                    bucket.Dispose();
                }, TaskScheduler.Default);
            }
        }
    }

    private sealed class VideoFrameBuffer : IDisposable
    {
        public readonly MediaPlayer.LibVLCVideoFormatCb FormatCallback;
        public readonly MediaPlayer.LibVLCVideoCleanupCb CleanupCallback;
        public readonly MediaPlayer.LibVLCVideoLockCb LockCallback;
        public readonly MediaPlayer.LibVLCVideoDisplayCb DisplayCallback;
        /// <summary>
        /// Completed once, when the first frame has been copied.
        /// </summary>
        public readonly TaskCompletionSource FrameReady = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Guards buffer, the size fields and frame against concurrent Format, Display and Dispose
        /// calls from LibVLC threads and the caller.
        /// </summary>
        private readonly object sync = new();
        private nint buffer;
        private int frameWidth;
        private int frameHeight;
        private int rowPitch;
        private byte[]? frame;

        public VideoFrameBuffer()
        {
            FormatCallback = Format;
            CleanupCallback = Cleanup;
            LockCallback = Lock;
            DisplayCallback = Display;
        }

        private uint Format(ref nint opaque, nint chroma, ref uint width, ref uint height, ref uint pitches, ref uint lines)
        {
            // Requests 32-bit packed pixels, matching the Bgr32 format used in EncodeJpeg.
            Marshal.Copy("RV32"u8.ToArray(), 0, chroma, 4);
            lock (sync)
            {
                frameWidth = (int)width;
                frameHeight = (int)height;
                // Rows and line count are rounded up to multiples of 32. Example: width 1918 gives
                // 7672 bytes, padded to 7680; height 1080 gives 1088 lines.
                rowPitch = (frameWidth * 4 + 31) & ~31;
                int alignedLines = (frameHeight + 31) & ~31;
                pitches = (uint)rowPitch;
                lines = (uint)alignedLines;
                // A renegotiated format replaces the previous allocation.
                if (buffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(buffer);
                }

                buffer = Marshal.AllocHGlobal(rowPitch * alignedLines);
            }
            // Tells LibVLC the count of picture buffers, one here; zero would mean failure.
            return 1;
        }

        /// <summary>
        /// Nothing is freed here; the buffer is released by the next Format or by Dispose.
        /// </summary>
        private void Cleanup(ref nint opaque) { }

        /// <summary>
        /// Puts the single buffer into the first plane slot, since RV32 is one packed plane, and
        /// returns no picture identifier.
        /// </summary>
        private nint Lock(nint opaque, nint planes)
        {
            Marshal.WriteIntPtr(planes, buffer);
            return IntPtr.Zero;
        }

        private void Display(nint opaque, nint picture)
        {
            lock (sync)
            {
                // Only the first frame is kept; later frames, or frames after Dispose zeroed the
                // buffer, are ignored.
                if (frame != null || buffer == IntPtr.Zero)
                {
                    return;
                }

                // Copies frameHeight rows only, leaving out the padding lines: 7680 × 1080 bytes
                // in the example above.
                var copy = new byte[rowPitch * frameHeight];
                Marshal.Copy(buffer, copy, 0, copy.Length);
                frame = copy;
            }

            // Called outside the lock. TrySetResult ignores repeat calls.
            FrameReady.TrySetResult();
        }

        public byte[] EncodeJpeg()
        {
            // The stride rowPitch skips the padding bytes at the end of each row.
            var bitmap = BitmapSource.Create(frameWidth, frameHeight, 96, 96, PixelFormats.Bgr32, null, frame, rowPitch);

            JpegBitmapEncoder encoder = new() { QualityLevel = 90 };
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using MemoryStream ms = new();
            encoder.Save(ms);
            return ms.ToArray();
        }

        /// <summary>
        /// Zeroing buffer under the lock makes any later Display return early instead of reading
        /// freed memory.
        /// </summary>
        public void Dispose()
        {
            lock (sync)
            {
                if (buffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(buffer);
                    buffer = IntPtr.Zero;
                }
            }
        }
    }
}
