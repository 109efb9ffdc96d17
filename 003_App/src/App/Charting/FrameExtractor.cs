/*
 * Pulls decoded video frames out of LibVLC through native lock and display callbacks and turns
 * them into an async stream, with each frame's offset measured from the first frame. StreamFrames
 * starts a muted player whose callbacks live in a FrameSink. The sink copies each frame into a
 * bounded channel, and the caller's enumeration drains that channel. Ending the enumeration stops
 * the player and frees the native buffer. ExtractFramesAsync consumes that stream, saves a sample
 * of frames to disk and appends a summary or error to a trace file.
 */
using LibVLCSharp.Shared;
using Localization;
using Playback;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace App.Charting;

internal static class FrameExtractor
{
    /// <summary>
    /// Created once on first access and reused by every call with useDefaultSeek set; one of its
    /// arguments depends on EnvironmentSetup.Wanted.
    /// </summary>
    private static readonly Lazy<LibVLC> SharedLibVlc = new(() => new LibVLC(new string[]
    {
        StringTable.StringAt4567(),
        StringTable.StringAt4568(),
        StringTable.StringAt4569() + (EnvironmentSetup.Wanted ? StringTable.StringAt1102() : StringTable.StringAt3709()),
        StringTable.StringAt4570()
    }));

    public static async IAsyncEnumerable<VideoFrame> StreamFrames(string mediaPath, double startSeconds, bool useDefaultSeek,
        [EnumeratorCancellation] CancellationToken cancelToken)
    {
        // The shared instance is fetched on the thread pool so its first construction doesn't
        // block the caller; both waits honour cancellation.
        LibVLC libVlc = useDefaultSeek
            ? await Task.Run(() => SharedLibVlc.Value, cancelToken)
            : await VlcInstanceProvider.GetInstanceTask().WaitAsync(cancelToken);

        FrameSink sink = new();
        MediaPlayer player = new(libVlc)
        {
            Mute = true
        };
        Media media = new(libVlc, mediaPath, FromType.FromPath);
        // Completing the writer ends the ReadAllAsync loop below normally. The error handler
        // completes it with an exception instead, which is rethrown from the await foreach.
        player.EndReached += (_, _) => sink.frameChannel.Writer.TryComplete();
        player.EncounteredError += (_, _) =>
            sink.frameChannel.Writer.TryComplete(new InvalidOperationException(StringTable.StringAt4571()));

        // These pointers reach LibVLC as plain numbers inside the option string, so the sink's
        // delegate fields must stay alive for as long as the player runs.
        long lockPointer = Marshal.GetFunctionPointerForDelegate(sink.lockCallback).ToInt64();
        long displayPointer = Marshal.GetFunctionPointerForDelegate(sink.displayCallback).ToInt64();
        // Only the provider-instance path puts startSeconds into the option. The invariant culture
        // keeps the decimal separator a dot whatever the current culture is.
        string rate = useDefaultSeek
            ? StringTable.StringAt2()
            : StringTable.StringAt4581() + startSeconds.ToString(CultureInfo.InvariantCulture);
        media.AddOption(
            $"{StringTable.StringAt4582()}{rate}{StringTable.StringAt4583()}{lockPointer}{StringTable.StringAt4584()}{displayPointer}{StringTable.StringAt4585()}");
        media.AddOption(StringTable.StringAt4586());
        media.AddOption(StringTable.StringAt4587());
        media.AddOption(StringTable.StringAt4588());

        try
        {
            if (!player.Play(media))
                throw new InvalidOperationException(StringTable.StringAt4571());

            long? firstPts = null;
            await foreach ((long pts, byte[] data) in sink.frameChannel.Reader.ReadAllAsync(cancelToken))
            {
                firstPts ??= pts;
                // Timestamps are treated as microseconds, ten ticks each. A first pts of 1,000,000
                // and a later one of 3,500,000 give 25,000,000 ticks, an offset of 2.5 seconds;
                // any earlier timestamp clamps to zero.
                TimeSpan offset = TimeSpan.FromTicks(Math.Max(0L, pts - firstPts.Value) * 10L);
                yield return new VideoFrame(offset, data);
            }
        }
        finally
        {
            // Runs on completion, error, cancellation or an early stop by the consumer. The flag
            // makes later display callbacks return at once. Completing the writer and draining the
            // channel release a callback blocked on a full channel.
            sink.stopRequested = true;
            sink.frameChannel.Writer.TryComplete();
            while (sink.frameChannel.Reader.TryRead(out _))
            {
            }

            // Stopping and disposing run off the caller's thread and are awaited for at most ten
            // seconds; after a timeout they carry on in the background. KeepAlive holds the sink,
            // and the delegates native code calls, until the player has stopped.
            Task cleanup = Task.Run(() =>
            {
                player.Stop();
                media.Dispose();
                player.Dispose();
                sink.Dispose();
                GC.KeepAlive(sink);
            });
            try
            {
                await cleanup.WaitAsync(TimeSpan.FromSeconds(10.0));
            }
            catch (TimeoutException)
            {
            }
        }
    }

    internal static async Task ExtractFramesAsync(string outputDirectory, string videoPath, double startSeconds, bool useDefaultSeek)
    {
        Directory.CreateDirectory(outputDirectory);
        List<string> trace = [];
        Stopwatch stopwatch = Stopwatch.StartNew();
        int frameCount = 0;
        TimeSpan lastOffset = TimeSpan.Zero;
        long totalBytes = 0L;
        try
        {
            using CancellationTokenSource timeout = new(TimeSpan.FromMinutes(10.0));
            // The whole extraction is cancelled after ten minutes; that exception lands in the
            // catch and is logged.
            await foreach (VideoFrame frame in StreamFrames(videoPath, startSeconds, useDefaultSeek, timeout.Token))
            {
                // Only every fiftieth frame is written (indices 0, 50, 100 and so on), but every
                // frame counts toward the totals.
                if (frameCount % 50 == 0)
                {
                    string fileName = StringTable.StringAt4572()
                        + frameCount.ToString(StringTable.StringAt4573())
                        + StringTable.StringAt3840()
                        + frame.Offset.TotalSeconds.ToString(StringTable.StringAt1163())
                        + StringTable.StringAt4574();
                    await File.WriteAllBytesAsync(Path.Combine(outputDirectory, fileName), frame.Jpeg);
                }

                frameCount++;
                lastOffset = frame.Offset;
                totalBytes += frame.Jpeg.Length;
            }

            // For example, 300 frames totalling 30,720,000 bytes give 102,400 bytes per frame,
            // reported as 100.
            long averageKb = frameCount == 0 ? 0L : totalBytes / frameCount / 1024L;
            trace.Add(
                $"{Path.GetFileName(videoPath)}{StringTable.StringAt4575()}{startSeconds}{StringTable.StringAt4576()}{useDefaultSeek}{StringTable.StringAt297()}{frameCount}{StringTable.StringAt4577()}{lastOffset}{StringTable.StringAt1307()}{stopwatch.Elapsed.TotalSeconds.ToString(StringTable.StringAt1163())}{StringTable.StringAt4578()}{averageKb}{StringTable.StringAt4579()}");
        }
        catch (Exception ex)
        {
            trace.Add(ex.ToString());
        }

        // Appended rather than overwritten, so repeated runs add lines to the same file.
        await File.AppendAllLinesAsync(Path.Combine(outputDirectory, StringTable.StringAt4580()), trace);
    }

    internal sealed record VideoFrame(TimeSpan Offset, byte[] Jpeg);

    private sealed class FrameSink : IDisposable
    {
        private nint buffer;
        private nuint bufferSize;
        public readonly LockCallback lockCallback;
        public readonly DisplayCallback displayCallback;
        public volatile bool stopRequested;
        /// <summary>
        /// Capacity two with the default wait mode, so the decoding thread blocks once two frames
        /// are unread. This ties decoding speed to the consumer.
        /// </summary>
        public readonly Channel<(long, byte[])> frameChannel = Channel.CreateBounded<(long, byte[])>(new BoundedChannelOptions(2)
        {
            SingleReader = true,
            SingleWriter = true
        });

        public FrameSink()
        {
            // Holding the delegates in fields stops them from being collected while native code
            // uses their pointers.
            lockCallback = OnLock;
            displayCallback = OnDisplay;
        }

        public void Dispose()
        {
            if (buffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(buffer);
                buffer = IntPtr.Zero;
            }
        }

        private void OnLock(nint opaque, nint planes, nuint size)
        {
            // The buffer only grows. It is reallocated when a frame needs more bytes and reused
            // otherwise, so every frame is decoded into the same memory.
            if (size > bufferSize)
            {
                if (buffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(buffer);
                }

                buffer = Marshal.AllocHGlobal((nint)size);
                bufferSize = size;
            }

            // Hands LibVLC the buffer address as the first plane pointer.
            Marshal.WriteIntPtr(planes, buffer);
        }

        private void OnDisplay(nint opaque, nint pixels, int width, int height, int pixelPitch, nuint size, long pts)
        {
            if (stopRequested)
            {
                return;
            }

            // The pixels are copied because the next frame overwrites the shared buffer.
            byte[] data = new byte[(int)size];
            Marshal.Copy(pixels, data, 0, data.Length);
            try
            {
                // Blocks the native thread until the channel has room. If the writer is completed
                // meanwhile, the wait throws and the frame is dropped.
                frameChannel.Writer.WriteAsync((pts, data)).AsTask().Wait();
            }
            catch (AggregateException)
            {
            }
            catch (ChannelClosedException)
            {
            }
        }
    }

    /// <summary>
    /// Marks the marshalled function pointers to use the cdecl calling convention.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void DisplayCallback(nint opaque, nint pixels, int width, int height, int pixelPitch, nuint size, long pts);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void LockCallback(nint opaque, nint planes, nuint size);
}
