/*
 * Records one channel's archive for a time range into a file. It asks the camera session for a
 * replay URI, starts a local replay session, and has LibVLC send that session's stream to the
 * file. A loop wakes at least every 500 ms and reads the session's Failure, Packets and Clock. It
 * uses them to fail, to time out on stalled data, to report percent progress, or to stop once
 * Clock reaches end. The player is stopped in finally whichever way the loop exits.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CaltaRio.Core;
using LibVLCSharp.Shared;
using ReplaySession = global::Devices.ReplaySession;

namespace App.Licensing;

internal static class RecordingService
{
    /// <summary>
    /// How long the session's packet count may stay unchanged before recording gives up with a
    /// TimeoutException.
    /// </summary>
    private static readonly TimeSpan PlaybackTimeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Records a channel's archive from <paramref name="start"/> to <paramref name="end"/> into
    /// <paramref name="path"/>: the camera's replay service is played through the loopback proxy
    /// (001's ReplaySession) and LibVLC writes the stream to the file without showing it. Fails
    /// when the replay fails or no data came for <see cref="PlaybackTimeout"/>.
    /// </summary>
    public static async Task RecordAsync(LibVLC vlc, CameraConfig camera, int channel, DateTimeOffset start, DateTimeOffset end,
        string path, CancellationToken token, IProgress<int>? progress)
    {
        await using var replay = new ReplaySession(await Support.OnvifSession.GetReplayUriAsync(camera, channel, token), camera.Username, camera.Password, start, end);
        replay.Start();
        using var media = new Media(vlc, replay.LocalUri, ":sout=#file{dst='" + path + "'}", ":sout-keep");
        using var player = new MediaPlayer(media);
        var finished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        player.EndReached += (_, _) => finished.TrySetResult();
        // The error message prefers the session's own failure text and falls back to the output
        // path.
        player.EncounteredError += (_, _) => finished.TrySetException(new IOException(replay.Failure ?? path));
        if (!player.Play())
            throw new IOException(path);
        try
        {
            // A start value that a first real packet count differs from, so the stall timer
            // restarts on the first poll that sees data.
            long packets = -1;
            DateTime lastData = DateTime.UtcNow;
            while (!finished.Task.IsCompleted)
            {
                // WhenAny does not throw when the delay is cancelled, so the next line is what
                // turns caller cancellation into an exception.
                await Task.WhenAny(finished.Task, Task.Delay(500, token));
                token.ThrowIfCancellationRequested();
                if (replay.Failure is { } failure)
                    throw new IOException(failure);
                if (replay.Packets != packets)
                {
                    packets = replay.Packets;
                    lastData = DateTime.UtcNow;
                }
                else if (DateTime.UtcNow - lastData > PlaybackTimeout)
                {
                    throw new TimeoutException();
                }
                if (replay.Clock is { } clock)
                {
                    // Example: start 10:00, end 10:10, clock 10:02:30 gives 150/600 s, so 25 is
                    // reported. Clamp keeps a clock outside the range within 0..100.
                    progress?.Report((int)Math.Clamp(100 * (clock - start).TotalSeconds / (end - start).TotalSeconds, 0, 100));
                    if (clock >= end)
                        break;
                }
            }
            // A break leaves finished pending, so only a faulted result is awaited to rethrow the
            // player's error. EndReached completes normally.
            if (finished.Task.IsFaulted)
                await finished.Task;
        }
        finally
        {
            // Runs before the using declarations dispose player, media and replay, so they are
            // released only after Stop returns.
            await Task.Run(player.Stop);
        }
    }
}
