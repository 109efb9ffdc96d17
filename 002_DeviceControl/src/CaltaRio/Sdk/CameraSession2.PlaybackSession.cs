/*
 * Plays back a recorded time range in a native window by chaining per-segment files through SDK
 * player handles, and also holds a route-restore helper and interop types. A PlaybackSession
 * starts a worker task for the requested start time and a 100 ms timer. On each tick the timer
 * opens the first listed RecordSegment that ends after the current position, tracks position from
 * the player's play time, and switches to the next segment when the current one runs out. All
 * session state is guarded by syncRoot. Pause, speed and sound change the live player and are
 * reapplied whenever a new segment opens. A seek outside the listed segments cancels the worker,
 * deletes every segment file and restarts from the new time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace CaltaRio.Sdk
{
    public sealed partial class CameraSession2 : DeviceControl.IPlaybackSource, IDisposable
    {
        /// <summary>
        /// Recomputes the route only while not logged on. It reads the HTTP port, probes it, and
        /// passes reachability to SetRoute with the port, or with 0 when unreachable. A missing
        /// port leaves the route unchanged, and any exception is swallowed, so callers never see a
        /// failure.
        /// </summary>
        private void TryRestore()
        {
            try
            {
                lock (versionLock)
                {
                    if (isLoggedOn)
                    {
                        return;
                    }
                    int? httpPort = GetHttpPort();
                    if (httpPort == null)
                    {
                        return;
                    }
                    int port = httpPort ?? 0;
                    bool reachable = ProbePort(port);
                    SetRoute(reachable, reachable ? port : 0);
                }
            }
            catch (Exception)
            {
            }
        }

        private sealed partial class PlaybackSession : IDisposable
        {
            private readonly CameraSession2 session;

            private readonly int channel;

            /// <summary>
            /// Native window handle that each player created from a segment file renders into.
            /// </summary>
            private readonly nint window;

            private readonly DateTimeOffset rangeStart;

            private readonly DateTimeOffset rangeEnd;

            private readonly object syncRoot = new object();

            /// <summary>
            /// Segment files known to this session, searched in list order by Tick and Seek.
            /// Entries are removed and their files deleted when they fall five minutes behind, on
            /// an out-of-range seek, or on Dispose.
            /// </summary>
            private readonly List<RecordSegment> segments = new List<RecordSegment>();

            /// <summary>
            /// Replaced with a fresh source on each out-of-range seek, so the token held by the old
            /// worker stays cancelled.
            /// </summary>
            private CancellationTokenSource cancellation = new CancellationTokenSource();

            private Task workerTask = Task.CompletedTask;

            /// <summary>
            /// Fires Tick every 100 ms from construction until Dispose.
            /// </summary>
            private readonly Timer pollTimer;

            /// <summary>
            /// current and playerHandle are set together in OpenSegment and cleared together;
            /// playerHandle -1 means no player is open.
            /// </summary>
            private RecordSegment current;

            private int playerHandle = -1;

            /// <summary>
            /// Wall-clock playback position. It starts at the range start and is advanced by Tick
            /// from the player's play time.
            /// </summary>
            private DateTimeOffset position;

            private bool paused;

            private bool soundOn;

            private bool disposed;

            /// <summary>
            /// Stays false until Tick reads a positive play time, so GetStatus reports 0 rather
            /// than the unplayed start time.
            /// </summary>
            private bool hasPosition;

            /// <summary>
            /// Kept within -1..4 by ChangeSpeed; see Factor and ApplySpeed.
            /// </summary>
            private int speedStep;

            /// <summary>
            /// Frames counted from players already closed by CloseCurrent; GetStatus adds the open
            /// player's count to this.
            /// </summary>
            private long framesPlayed;

            /// <summary>
            /// First error recorded by Tick. WaitUntilReady rethrows it, and an out-of-range Seek
            /// clears it.
            /// </summary>
            private Exception failure;

            public DateTimeOffset From => rangeStart;

            public DateTimeOffset To => rangeEnd;

            public Exception Failure
            {
                get
                {
                    return failure;
                }
                private set
                {
                    failure = value;
                }
            }

            /// <summary>
            /// The worker starts before the timer, so early ticks may find no segment yet and
            /// simply return until one is listed.
            /// </summary>
            public PlaybackSession(CameraSession2 sdk, int channel, nint window, DateTimeOffset from, DateTimeOffset to)
            {
                session = sdk;
                this.channel = channel;
                this.window = window;
                rangeStart = from;
                rangeEnd = to;
                position = from;
                StartWorker(from);
                pollTimer = new Timer(OnPollTick, null, 100, 100);
            }

            /// <summary>
            /// The same token is passed to Task.Run, so a cancel issued before the task starts
            /// keeps it from running.
            /// </summary>
            private void StartWorker(DateTimeOffset from)
            {
                WorkerContext context = new WorkerContext();
                context.requestedFrom = from;
                context.owner = this;
                context.token = cancellation.Token;
                workerTask = Task.Run(() => context.Run(), context.token);
            }

            /// <summary>
            /// Speed factor reported by GetStatus: step -1 gives 0.5, otherwise 2 to the power of
            /// the step, so steps 0 to 4 give 1, 2, 4, 8 and 16.
            /// </summary>
            private double Factor
            {
                get
                {
                    if (speedStep < 0)
                    {
                        return 0.5;
                    }
                    return 1 << speedStep;
                }
            }

            /// <summary>
            /// Polls every 50 ms for up to 20 seconds until a player is open, throwing a stored
            /// failure as soon as one appears. On timeout it returns without error.
            /// </summary>
            public void WaitUntilReady()
            {
                Stopwatch stopwatch = Stopwatch.StartNew();
                while (stopwatch.Elapsed < TimeSpan.FromSeconds(20L))
                {
                    lock (syncRoot)
                    {
                        if (Failure != null)
                        {
                            throw Failure;
                        }
                        if (playerHandle >= 0)
                        {
                            break;
                        }
                    }
                    Thread.Sleep(50);
                }
            }

            private void OnPollTick(object state)
            {
                Tick();
            }

            /// <summary>
            /// With no open player, opens the first segment that ends after position, starting
            /// part-way in when position falls inside it. With a player open, converts play time to
            /// wall-clock position and moves on once the probed last frame is reached or play time
            /// is within 40 ms of the probed span.
            /// </summary>
            private void Tick()
            {
                lock (syncRoot)
                {
                    if (disposed)
                    {
                        return;
                    }
                    try
                    {
                        if (playerHandle < 0 || current == null)
                        {
                            RecordSegment next = segments.FirstOrDefault((RecordSegment s) => s.To > position);
                            if (next != null)
                            {
                                // -1 plays from the segment start; otherwise, for example,
                                // position 10:00:30 in a segment from 10:00:00 gives 30000 ms.
                                OpenSegment(next, (next.From >= position) ? (-1) : ((int)(position - next.From).TotalMilliseconds));
                            }
                            return;
                        }
                        int playTime = CameraSession2.GetPlayTime(playerHandle);
                        if (playTime > 0)
                        {
                            position = current.TimeAt(playTime);
                            hasPosition = true;
                        }
                        // Stays on this segment unless the frame count reached retryCount or play
                        // time reached prefetchMs minus 40. With prefetchMs 60000, a play time of
                        // 59960 triggers the switch.
                        if (!(current.retryCount > 0 && CameraSession2.GetPlayingFrameNum(playerHandle) >= current.retryCount) && (current.prefetchMs <= 0 || playTime < current.prefetchMs - 40))
                        {
                            return;
                        }
                        RecordSegment finished = current;
                        // The next segment may begin up to one second before this one ends. If
                        // none exists, the current player stays open and this check repeats on
                        // every tick.
                        RecordSegment following = segments.FirstOrDefault((RecordSegment s) => s.From >= finished.To - TimeSpan.FromSeconds(1L) && s != finished);
                        if (following != null)
                        {
                            OpenSegment(following, -1);
                        }
                        RemoveExpired();
                    }
                    catch (Exception ex) when (ex is InvalidOperationException || ex is IOException)
                    {
                        // Only these two exception types are recorded, and only the first one is
                        // kept.
                        if (Failure == null)
                        {
                            Failure = ex;
                        }
                    }
                    finally
                    {
                        // Wakes any thread waiting on syncRoot after every tick, including the
                        // early returns.
                        Monitor.PulseAll(syncRoot);
                    }
                }
            }

            /// <summary>
            /// Closes the current player and opens a new one from the segment file, probing its
            /// timestamp span and frame range on first open only. offset is milliseconds into the
            /// segment's wall-clock span, with a negative value meaning the start. The new player
            /// takes on the session's speed, pause and sound state before becoming current.
            /// </summary>
            private void OpenSegment(RecordSegment segment, int offset)
            {
                CloseCurrent();
                int handle = CameraSession2.TcCreatePlayerFromFile(window, segment.File, 0, 0, IntPtr.Zero, 0, IntPtr.Zero);
                if (handle < 0)
                {
                    // A negative handle throws here, after the previous player has already been
                    // closed, leaving no player open.
                    throw CameraSession2.SdkError(Resources.Messages.Ow(), handle);
                }
                if (!segment.hasProbed)
                {
                    uint beginStamp = 0u;
                    uint endStamp = 0u;
                    CameraSession2.GetBeginEndTimeStamp(handle, ref beginStamp, ref endStamp);
                    int firstFrame = 0;
                    int lastFrame = 0;
                    CameraSession2.GetBeginEnd(handle, ref firstFrame, ref lastFrame);
                    // Example: a 60000 ms segment with a timestamp span of 62500 gives prefetchMs
                    // 62500 and offsetMs 2500. A span of 65000 caps offsetMs at 3000, and a span
                    // no longer than the segment gives 0.
                    segment.prefetchMs = (int)((endStamp > beginStamp) ? (endStamp - beginStamp) : 0u);
                    segment.retryCount = lastFrame;
                    int num = (int)(segment.To - segment.From).TotalMilliseconds;
                    segment.offsetMs = ((segment.prefetchMs <= num) ? 0 : Math.Min(segment.prefetchMs - num, 3000));
                    segment.hasProbed = true;
                }
                // Targets of 200 or less are not sent, so playback starts from the file's
                // beginning. Larger targets are sent as a 4-byte value with control code 8.
                int num2 = segment.offsetMs + Math.Max(0, offset);
                CameraSession2.Play(handle);
                if (num2 > 200)
                {
                    CameraSession2.PlayerPlaybackControl(handle, 8, BitConverter.GetBytes(num2), 4, IntPtr.Zero);
                }
                // Speed is applied after Play and pause after speed, so a paused player already
                // holds the speed to resume with.
                ApplySpeed(handle);
                if (paused)
                {
                    CameraSession2.Pause(handle);
                }
                if (soundOn)
                {
                    CameraSession2.PlayAudio(handle);
                }
                playerHandle = handle;
                current = segment;
            }

            /// <summary>
            /// Adds the closing player's frame count to framesPlayed before deleting it, so
            /// GetStatus totals carry across segment switches.
            /// </summary>
            private void CloseCurrent()
            {
                if (playerHandle >= 0)
                {
                    framesPlayed += Math.Max(0, CameraSession2.GetPlayingFrameNum(playerHandle));
                    CameraSession2.TcDeletePlayerEx(playerHandle, 1);
                    playerHandle = -1;
                    current = null;
                }
            }

            /// <summary>
            /// Positive steps fast-forward by the step, any negative step uses one slow-forward
            /// level, and zero resumes normal play.
            /// </summary>
            private void ApplySpeed(int handle)
            {
                if (speedStep > 0)
                {
                    CameraSession2.FastForward(handle, speedStep);
                }
                else if (speedStep < 0)
                {
                    CameraSession2.SlowForward(handle, 1);
                }
                else
                {
                    CameraSession2.Play(handle);
                }
            }

            /// <summary>
            /// Deletes segments that ended more than five minutes before position, except the
            /// current one. ToArray copies the matches so the list can be changed inside the loop.
            /// </summary>
            private void RemoveExpired()
            {
                foreach (RecordSegment item in segments.Where((RecordSegment s) => s.To < position - TimeSpan.FromMinutes(5L) && s != current).ToArray())
                {
                    segments.Remove(item);
                    CameraSession2.DeleteFileQuietly(item.File);
                }
            }

            /// <summary>
            /// Resuming reapplies the current speed step rather than normal play.
            /// </summary>
            public void SetPaused(bool value)
            {
                lock (syncRoot)
                {
                    paused = value;
                    // With no open player only the flag changes, and OpenSegment applies it later.
                    if (playerHandle >= 0)
                    {
                        if (value)
                        {
                            CameraSession2.Pause(playerHandle);
                        }
                        else
                        {
                            ApplySpeed(playerHandle);
                        }
                    }
                }
            }

            /// <summary>
            /// A step of 0 resets to normal speed; any other step is added and clamped to -1..4, so
            /// 3 plus 2 gives 4. The player is updated at once only when not paused; otherwise
            /// SetPaused applies the new step on resume.
            /// </summary>
            public void ChangeSpeed(int step)
            {
                lock (syncRoot)
                {
                    speedStep = ((step != 0) ? Math.Clamp(speedStep + step, -1, 4) : 0);
                    if (playerHandle >= 0 && !paused)
                    {
                        ApplySpeed(playerHandle);
                    }
                    Monitor.PulseAll(syncRoot);
                }
            }

            /// <summary>
            /// The sound setting is also reapplied to every piece opened later.
            /// </summary>
            public void SetSound(bool value)
            {
                lock (syncRoot)
                {
                    soundOn = value;
                    if (playerHandle >= 0)
                    {
                        if (value)
                        {
                            CameraSession2.PlayAudio(playerHandle);
                        }
                        else
                        {
                            CameraSession2.StopAudio(playerHandle);
                        }
                    }
                }
            }

            /// <summary>
            /// A time inside a listed segment is served in place: the open player jumps within its
            /// file, or the matching segment is opened at that offset. Otherwise the worker is
            /// cancelled and awaited for up to 5 seconds, all segment files are deleted, and a new
            /// worker starts at the requested time. The call then blocks in WaitUntilReady.
            /// </summary>
            public void Seek(DateTimeOffset time)
            {
                Task task;
                lock (syncRoot)
                {
                    RecordSegment segment = segments.FirstOrDefault((RecordSegment s) => s.From <= time && time < s.To);
                    if (segment != null)
                    {
                        int num = (int)(time - segment.From).TotalMilliseconds;
                        if (segment == current && playerHandle >= 0)
                        {
                            // Same target as OffsetAt(time): the probed offsetMs plus the offset
                            // into the segment.
                            CameraSession2.PlayerPlaybackControl(playerHandle, 8, BitConverter.GetBytes(segment.offsetMs + num), 4, IntPtr.Zero);
                        }
                        else
                        {
                            OpenSegment(segment, num);
                        }
                        position = time;
                        return;
                    }
                    // The lock is released before waiting, so the worker and Tick can still take
                    // syncRoot while they finish.
                    cancellation.Cancel();
                    task = workerTask;
                }
                try
                {
                    task.Wait(TimeSpan.FromSeconds(5L));
                }
                catch (AggregateException)
                {
                }
                lock (syncRoot)
                {
                    CloseCurrent();
                    foreach (RecordSegment item in segments)
                    {
                        CameraSession2.DeleteFileQuietly(item.File);
                    }
                    segments.Clear();
                    position = time;
                    Failure = null;
                    cancellation.Dispose();
                    cancellation = new CancellationTokenSource();
                    StartWorker(time);
                }
                WaitUntilReady();
            }

            public byte[] CaptureFrame()
            {
                lock (syncRoot)
                {
                    return (playerHandle >= 0) ? CameraSession2.CapturePlayerFrame(playerHandle) : null;
                }
            }

            /// <summary>
            /// Returns the position as Unix seconds (0 until Tick has set it), progress through the
            /// range clamped to 0..1, the pause flag, the speed factor, total frames played and a
            /// constant 0. Example: a range of 10:00 to 11:00 with position 10:15 gives progress
            /// 0.25.
            /// </summary>
            public (long, double, bool, double, long, long) GetStatus()
            {
                lock (syncRoot)
                {
                    double totalSeconds = (To - From).TotalSeconds;
                    double num = ((totalSeconds > 0.0) ? Math.Clamp((position - From).TotalSeconds / totalSeconds, 0.0, 1.0) : 0.0);
                    long item = framesPlayed + ((playerHandle >= 0) ? Math.Max(0, CameraSession2.GetPlayingFrameNum(playerHandle)) : 0);
                    return (hasPosition ? position.ToUnixTimeSeconds() : 0, num, paused, Factor, item, 0L);
                }
            }

            /// <summary>
            /// A second call returns at once. Setting disposed under the lock makes later ticks
            /// return early. The timer and worker are then stopped outside the lock, before the
            /// player and every segment file are removed.
            /// </summary>
            public void Dispose()
            {
                Task task;
                lock (syncRoot)
                {
                    if (disposed)
                    {
                        return;
                    }
                    disposed = true;
                    cancellation.Cancel();
                    task = workerTask;
                    Monitor.PulseAll(syncRoot);
                }
                pollTimer.Dispose();
                try
                {
                    task.Wait(TimeSpan.FromSeconds(5L));
                }
                catch (AggregateException)
                {
                }
                lock (syncRoot)
                {
                    if (playerHandle >= 0)
                    {
                        // Deleted with flag 0, unlike the 1 used by CloseCurrent, and without
                        // adding its frames to framesPlayed.
                        CameraSession2.TcDeletePlayerEx(playerHandle, 0);
                        playerHandle = -1;
                        current = null;
                    }
                    foreach (RecordSegment item in segments)
                    {
                        CameraSession2.DeleteFileQuietly(item.File);
                    }
                    segments.Clear();
                }
            }

            /// <summary>
            /// A time span backed by a file. OpenSegment fills the probed fields once, and offsetMs
            /// maps between player time and wall-clock time.
            /// </summary>
            private sealed class RecordSegment
            {
                private readonly DateTimeOffset start;

                private readonly DateTimeOffset end;

                private readonly string filePath;

                public int prefetchMs;

                public int offsetMs;

                public int retryCount;

                public bool hasProbed;

                public DateTimeOffset From => start;

                public DateTimeOffset To => end;

                public string File => filePath;

                public RecordSegment(DateTimeOffset from, DateTimeOffset to, string @file)
                {
                    start = from;
                    end = to;
                    filePath = @file;
                }

                /// <summary>
                /// Inverse of OffsetAt: with offsetMs 2500, a play time of 12500 maps to From plus
                /// 10 seconds.
                /// </summary>
                public DateTimeOffset TimeAt(int playTime)
                {
                    return From + TimeSpan.FromMilliseconds(playTime - offsetMs);
                }

                /// <summary>
                /// Times before From clamp to the segment start, so the result is never below
                /// offsetMs.
                /// </summary>
                public int OffsetAt(DateTimeOffset time)
                {
                    return offsetMs + (int)Math.Max(0.0, (time - From).TotalMilliseconds);
                }
            }

            private sealed partial class WorkerContext
            {
                public DateTimeOffset requestedFrom;

                public PlaybackSession owner;

                public CancellationToken token;
            }
        }

        /// <summary>
        /// Sequential layout keeps the declared field order when the struct is passed to native
        /// code.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WindowMessage
        {
            public nint windowHandle;

            public uint message;

            public nuint wParam;

            public nint lParam;

            public uint time;

            public int pointX;

            public int pointY;
        }

        /// <summary>
        /// Frame description passed by reference to FrameReadyCallback, laid out in declared field
        /// order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct FrameInfo
        {
            public uint Width;

            public uint Height;

            public uint Left;

            public uint Top;

            public uint Right;

            public uint Bottom;

            public uint Stride;

            public byte Format;

            public uint Length;
        }

        private delegate void FrameReadyCallback(uint port, nint buffer, int size, ref FrameInfo info, nint user);

        private delegate void DataCallback(int handle, int message, nint data, nint user);

        [StructLayout(LayoutKind.Auto)]
        private struct ByteBuffer
        {
            public byte[]? Data;
        }

        [StructLayout(LayoutKind.Auto)]
        private struct FlaggedValue
        {
            public bool IsValid;

            public uint Index;
        }
    }
}
