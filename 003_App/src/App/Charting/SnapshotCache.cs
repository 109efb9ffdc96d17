/*
 * Polls a capture delegate for the channel that channelSource reports, about once a second, and
 * keeps the newest frame tagged with the channel it came from. Each pass first honours a
 * per-channel failure backoff, then skips capture while isBusy is true, then captures with a 12
 * second timeout. Frames go to onFrame and errors go to problem, and a repeat report of the same
 * exception object is suppressed. latestFrame and lastFailure persist across RefreshAsync calls,
 * while the report state is local to each call.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace App.Charting
{
    // Pulls snapshots for the current channel about once a second, waiting while busy
    // and backing off after repeated failures on the same channel.
    internal sealed class SnapshotCache
    {
        private readonly Func<int> channelSource;
        private readonly Func<int, CancellationToken, Task<byte[]>> captureFrame;
        private readonly Func<bool> isBusy;

        // Track which camera each frame/error belongs to so a disconnect cannot leak stale data
        (int Channel, byte[] Bytes)? latestFrame;
        (int Channel, DateTime When, int Streak, Exception Error)? lastFailure;
        /// <summary>
        /// The backoff grows with the failure streak: FailureBackoff times Streak.
        /// </summary>
        private static readonly TimeSpan Interval = TimeSpan.FromSeconds(1), MinDelay = TimeSpan.FromMilliseconds(250), FailureBackoff = TimeSpan.FromSeconds(30);

        public SnapshotCache(Func<int> channel, Func<int, CancellationToken, Task<byte[]>> capture, Func<bool> busy)
        {
            channelSource = channel; captureFrame = capture;
            isBusy = busy;
        }
        /// <summary>
        /// Returns null when there is no frame or the cached frame belongs to a channel other than
        /// the one channelSource reports now.
        /// </summary>
        public byte[] Latest => latestFrame is { } frame && frame.Channel == channelSource() ? frame.Bytes : null;

        public async Task RefreshAsync(Action<byte[]> onFrame, Action<Exception> problem, CancellationToken cancelToken)
        {
            var failure = new RefreshFailure { onFailure = problem, LastException = null };
            while (!cancelToken.IsCancellationRequested)
            {
                int current = channelSource();
                if (lastFailure is { } failed && failed.Channel == current)
                {
                    ReportProblem(failed.Error, ref failure);
                    // With a streak of 3, the channel is skipped for 90 seconds after its last
                    // failure, and the loop rechecks every 250 ms so it notices a channel change
                    // or cancellation quickly.
                    if (DateTime.UtcNow - failed.When < FailureBackoff * failed.Streak)
                    {
                        if (await DelayAsync(MinDelay, cancelToken)) continue;
                        break;
                    }
                }
                if (isBusy())
                {
                    if (await DelayAsync(MinDelay, cancelToken)) continue;
                    break;
                }

                long startedAt = Stopwatch.GetTimestamp();
                try
                {
                    using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancelToken);
                    // A timeout cancels only the linked token, so the resulting exception misses
                    // the filter below and counts as a failure that raises the streak.
                    linked.CancelAfter(TimeSpan.FromSeconds(12));
                    byte[] frame = await captureFrame(current, linked.Token);
                    // If the channel switched during capture, the frame is dropped without being
                    // cached or reported.
                    if (channelSource() == current)
                    {
                        latestFrame = (current, frame);
                        if (lastFailure is { } cleared && cleared.Channel == current) lastFailure = null;
                        // Reporting null tells problem that the earlier error is gone;
                        // ReportProblem skips the call when nothing was reported before.
                        onFrame(frame); ReportProblem(null, ref failure);
                    }
                }
                catch (OperationCanceledException) when (cancelToken.IsCancellationRequested) { break; }
                catch (Exception error) { lastFailure = (current, DateTime.UtcNow, lastFailure is { } previous && previous.Channel == current ? previous.Streak + 1 : 1, error); ReportProblem(error, ref failure); }
                // The wait tops the pass up to one second, with a 250 ms floor: a 400 ms capture
                // waits 600 ms, and a 900 ms capture waits 250 ms.
                TimeSpan remaining = Interval - Stopwatch.GetElapsedTime(startedAt);
                if (!await DelayAsync(remaining > MinDelay ? remaining : MinDelay, cancelToken)) break;
            }
        }

        /// <summary>
        /// Returns false instead of throwing when cancelled, and each caller turns that into
        /// leaving the loop.
        /// </summary>
        private async static Task<bool> DelayAsync(TimeSpan delay, CancellationToken cancelToken)
        {
            try { await Task.Delay(delay, cancelToken); return true; }
            catch (OperationCanceledException) { return false; }
        }

        /// <summary>
        /// Errors are compared by reference, so the stored exception that is re-reported on every
        /// backoff pass reaches the callback only once.
        /// </summary>
        private static void ReportProblem(Exception error, ref RefreshFailure failure)
        {
            if (ReferenceEquals(error, failure.LastException)) return;
            failure.LastException = error;
            failure.onFailure(error);
        }

        /// <summary>
        /// Passed by ref so that ReportProblem's updates to LastException persist in the local
        /// variable of RefreshAsync.
        /// </summary>
        private struct RefreshFailure
        {
            public Exception LastException;
            public Action<Exception> onFailure;
        }
    }

}
