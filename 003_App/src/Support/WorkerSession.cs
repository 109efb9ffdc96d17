/*
 * Keeps one worker child process per distinct camera connection, writing JSON request lines to a
 * named pipe and reading JSON replies from the child's standard output, matched to callers by a
 * per-request id. AcquireAsync finds or creates the session in a static map and counts the caller
 * in. It then starts the worker and logs in under a start gate, probes a reused worker if flagged,
 * sends the acquire's own request and returns a call id. Every acquire must be balanced by a
 * release (ProbeAsync releases itself); at zero users an idle timer retires the session and stops
 * or closes the worker. A background thread reads replies until the output ends, then closes the
 * session and completes Closed.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;

namespace Support;

/// <summary>
/// One long-lived worker process per camera configuration, shared by every request for that
/// camera. Sessions are keyed by a hash of the connection settings, counted while in use, and
/// stopped or closed once they are no longer needed.
/// </summary>
internal sealed partial class WorkerSession {
    /// <summary>
    /// Live sessions by connection key. Removals pass the session itself, so a newer session stored
    /// under the same key is left in place.
    /// </summary>
    private static readonly ConcurrentDictionary<string, WorkerSession> Sessions = new();
    private static readonly TimeSpan ShortTimeout = TimeSpan.FromSeconds(3);

    private readonly global::CaltaRio.Core.CameraConfig cameraConfig;
    private readonly string sessionKey;
    /// <summary>
    /// Serializes pipe writes so request lines from concurrent callers never interleave.
    /// </summary>
    private readonly SemaphoreSlim requestGate = new(1, 1);
    /// <summary>
    /// Serializes the first start and login, so concurrent acquirers of a new session wait for one
    /// launch instead of starting several.
    /// </summary>
    private readonly SemaphoreSlim startGate = new(1, 1);
    /// <summary>
    /// Outstanding requests by id. ReadResponses completes the reply source or reports progress,
    /// and Close fails every entry still waiting.
    /// </summary>
    private readonly ConcurrentDictionary<string, (TaskCompletionSource<global::D.PlaybackStatus> Tcs,
        IProgress<int>? OnProgress)> pending = new();

    private Process? process;
    private NamedPipeServerStream? pipe;
    private global::D.PlaybackStatus? readyStatus;
    /// <summary>
    /// Callers currently holding the session. It is incremented under sync only while not retired,
    /// so a retired session never gains users.
    /// </summary>
    private int useCount;
    /// <summary>
    /// Incremented once per acquire; sent in the preset field of the acquire's request and returned
    /// as CallId.
    /// </summary>
    private int launchGeneration;
    /// <summary>
    /// Set under sync. Once true, AcquireAsync drops the session from the map and creates a fresh
    /// one.
    /// </summary>
    private bool retired;
    private volatile bool closed;
    private Exception? startError;
    /// <summary>
    /// Flipped to 1 by Interlocked.Exchange so only one idle shutdown goes on to stop the worker.
    /// </summary>
    private int stopState;
    /// <summary>
    /// Removed from the map but still usable by current holders; its idle shutdown skips the delay.
    /// </summary>
    private volatile bool detached;
    /// <summary>
    /// When set, a reused logged-in worker must answer a device probe before it is handed out; a
    /// successful probe clears it.
    /// </summary>
    private volatile bool needsProbe;

    /// <summary>
    /// Stop tasks by key, so a new acquire for the same camera first waits for the old worker to
    /// stop.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Task> PendingStops = new();

    /// <summary>Completes with the error once the worker's replies end (it exited or its output broke).</summary>
    internal readonly TaskCompletionSource<Exception> Closed = new();

    private readonly object sync = new();

    /// <summary>
    /// Zero once closed or before a process exists.
    /// </summary>
    public int WorkerId => closed ? 0 : process?.Id ?? 0;

    private WorkerSession(global::CaltaRio.Core.CameraConfig config, string key) {
        cameraConfig = config;
        sessionKey = key;
    }

    /// <summary>
    /// Joins transport, lowercased host, port, user name and password with a separator and hashes
    /// the UTF-8 bytes with SHA-256. The result is a 64-character hex key, so host case does not
    /// split sessions and the password never appears in the key text.
    /// </summary>
    private static string ComputeKey(global::CaltaRio.Core.CameraConfig camera)
        => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(string.Join(Localization.StringTable.aFX(),
                (object)camera.Transport, camera.SdkHost.ToLowerInvariant(), (object)camera.SdkPort,
                (object)camera.Username, (object)camera.Password))));

    private sealed class SessionClosedException : InvalidOperationException {
        public SessionClosedException() : base(Localization.StringTable.aXR()) { }
    }

    /// <summary>
    /// Ready session for <paramref name="config"/>'s camera, starting its worker on a miss.
    /// A reused worker that is flagged for a check must answer a probe first, otherwise it is
    /// detached and a fresh one is started. <paramref name="dispatched"/> runs when the request
    /// goes to the worker.
    /// </summary>
    public static async Task<(WorkerSession Client, int CallId, global::D.PlaybackStatus Ready)> AcquireAsync(
        global::CaltaRio.Core.CameraConfig config, Action? dispatched, CancellationToken cancellationToken,
        bool preferAlternate = false) {
        string key = ComputeKey(config);
        // Waits up to six seconds for the previous worker of this camera to stop. A timeout is
        // ignored and the acquire goes on, while cancellation propagates.
        if (PendingStops.TryGetValue(key, out Task? pendingStop)) {
            try { await pendingStop.WaitAsync(TimeSpan.FromSeconds(6), cancellationToken); }
            catch (TimeoutException) { }
        }

        while (true) {
            WorkerSession session;
            bool admitted;
            // GetOrAdd may return a session that idle shutdown already retired. That entry is
            // removed only if it still maps to the same session, and the retry then creates a new
            // one.
            do {
                session = Sessions.GetOrAdd(key, k => new WorkerSession(config, k));
                lock (session.sync)
                    if (admitted = !session.retired)
                        Interlocked.Increment(ref session.useCount);
                if (!admitted) Sessions.TryRemove(new KeyValuePair<string, WorkerSession>(key, session));
            } while (!admitted);

            try {
                bool invoked = false;
                // Captured before EnsureWorkerAsync, so only a worker that was already logged in
                // gets probed, not one this call just started.
                bool wasReady = session.readyStatus != null;
                global::D.PlaybackStatus ready = await session.EnsureWorkerAsync(preferAlternate, () => {
                    invoked = true;
                    dispatched?.Invoke();
                }, cancellationToken);
                bool stale = wasReady && session.needsProbe;
                if (stale) stale = !await session.ProbeDeviceAsync(cancellationToken);
                // The stale worker is detached, which removes it from the map, so the next loop
                // pass gets a fresh session.
                if (stale) {
                    session.Detach();
                    session.Release();
                    continue;
                }
                int generation = Interlocked.Increment(ref session.launchGeneration);
                // dispatched runs exactly once: inside EnsureWorkerAsync when this call performs
                // the first login, otherwise here.
                if (!invoked) dispatched?.Invoke();
                // Uses the alternate operation when preferAlternate is set, otherwise the same
                // operation as the first login.
                await session.SendRequestAsync(
                    preferAlternate ? Localization.StringTable.aYD() : Localization.StringTable.aYc(),
                    cancellationToken, null, 1, true, null, null, null, 0L, 0, 0, 0d, 0f, 0f, 0f, null, generation);
                return (session, generation, ready);
            } catch (SessionClosedException) {
                session.Release();
            } catch {
                session.Release();
                throw;
            }
        }
    }

    /// <summary>
    /// Sends one request under a short timeout with attempts in the view field and ignores the
    /// expected failure kinds. The finally always releases one use, so this must follow an acquire
    /// by the same caller.
    /// </summary>
    public async Task ProbeAsync(int attempts) {
        try {
            using var timeout = new CancellationTokenSource(global::D.Clock.ShortDelay);
            await SendRequestAsync(Localization.StringTable.aYb(), timeout.Token, null, 1, true, null, null, null,
                0L, 0, 0, 0d, 0f, 0f, 0f, null, 0, null, null, attempts);
        } catch (Exception e) when (e is InvalidOperationException or OperationCanceledException or IOException) {
        } finally {
            Release();
        }
    }

    private void Release() {
        // At zero users the idle shutdown starts on the thread pool. It rechecks the count later,
        // so a caller arriving in between keeps the worker.
        if (Interlocked.Decrement(ref useCount) > 0) return;
        _ = Task.Run(ShutdownWhenIdleAsync);
    }

    /// <summary>
    /// The logged-in worker of this session: on the first call the worker process is started (this
    /// program with the worker switch, the pipe name, the vendor runtime key and the data root) and
    /// the camera is logged in; later calls return the status of that login. A failed start is kept,
    /// so callers waiting on the same session get the same error.
    /// </summary>
    private async Task<global::D.PlaybackStatus> EnsureWorkerAsync(bool preferAlternate, Action dispatched,
        CancellationToken cancellationToken) {
        await startGate.WaitAsync(cancellationToken);
        try {
            if (startError != null) throw startError;
            if (closed) throw new SessionClosedException();
            if (readyStatus != null) return readyStatus;
            // Launches only when no process exists yet; a session with a process but no login goes
            // straight to the login.
            if (process == null) await StartWorkerAsync(cancellationToken);
            dispatched();
            // The first login of a new worker; a forced login (preferAlternate) is the acquire's own
            // request that follows.
            readyStatus = await SendRequestAsync(Localization.StringTable.aYc(), cancellationToken, cameraConfig);
            return readyStatus;
        } catch (Exception e) when (e is not (OperationCanceledException or SessionClosedException)) {
            startError = e;
            lock (sync) retired = true;
            Close();
            throw;
        } finally {
            startGate.Release();
        }
    }

    private async Task StartWorkerAsync(CancellationToken cancellationToken) {
        // A fresh GUID gives each launch its own pipe. The pipe is outbound only because replies
        // come back on the child's standard output.
        string pipeName = "CaltaRio.SdkWorker." + Guid.NewGuid().ToString("N");
        pipe = new NamedPipeServerStream(pipeName, PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var start = new ProcessStartInfo(Environment.ProcessPath!) {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8,
        };
        // The order RunSdkWorker reads: the two values after the switch, then the data-root option.
        foreach (string argument in new[] {
                     Localization.StringTable.SdkWorkerSwitch(), pipeName,
                     Devices.TransportInfo.GetTransportKey(cameraConfig.Transport),
                     Localization.StringTable.StringAt338(), CaltaRio.App.App.DataRoot,
                 })
            start.ArgumentList.Add(argument);
        global::App.Cameras.UserSettings.ApplySmartOverlayEnv(start);
        // Process.Start returning null is treated as a failed start, which EnsureWorkerAsync
        // stores.
        process = Process.Start(start) ?? throw new InvalidOperationException(start.FileName);
        // The reader starts before the connection wait, so the child's output is drained from the
        // beginning.
        new Thread(ReadResponses) { IsBackground = true }.Start();
        await pipe.WaitForConnectionAsync(cancellationToken);
    }

    /// <summary>
    /// Sends one request (a Devices.CameraOperation line on the pipe) and waits for the worker's
    /// reply with the same Id; progress lines go to <paramref name="progress"/>. A reply that is not
    /// Ok throws with the worker's error text.
    /// </summary>
    internal async Task<global::D.PlaybackStatus> SendRequestAsync(string operation, CancellationToken cancellationToken,
        global::CaltaRio.Core.CameraConfig? camera = null, int channel = 1, bool substream = true, string? recordingName = null,
        DateTimeOffset? start = null, DateTimeOffset? end = null, long windowHandle = 0L, int width = 0, int height = 0,
        double position = 0d, float pan = 0f, float tilt = 0f, float zoom = 0f, string? text = null, int preset = 0,
        IProgress<int>? progress = null, TimeSpan? timeout = null, int view = 0) {
        if (closed || pipe == null) throw new SessionClosedException();
        string id = Guid.NewGuid().ToString("N");
        var reply = new TaskCompletionSource<global::D.PlaybackStatus>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before the write, so a fast reply always finds its entry.
        pending[id] = (reply, progress);
        try {
            byte[] line = JsonSerializer.SerializeToUtf8Bytes(new Devices.CameraOperation(id, operation, camera, channel,
                substream, recordingName, start, end, windowHandle, width, height, position, pan, tilt, zoom, text, preset, view));
            await requestGate.WaitAsync(cancellationToken);
            try {
                // Written whole, so a cancelled caller never leaves half a line on the pipe.
                await pipe.WriteAsync(line, CancellationToken.None);
                pipe.WriteByte((byte)'\n');
                await pipe.FlushAsync(CancellationToken.None);
            } finally {
                requestGate.Release();
            }
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The optional limit cancels the wait together with the caller's token; the request
            // line is already sent either way.
            if (timeout is { } limit) wait.CancelAfter(limit);
            global::D.PlaybackStatus answer = await reply.Task.WaitAsync(wait.Token);
            // Code carries the worker's error text.
            if (!answer.Ok) throw new InvalidOperationException(answer.Code);
            return answer;
        } finally {
            // Removed on every outcome, so a late reply for this id is dropped by ReadResponses.
            pending.TryRemove(id, out _);
        }
    }

    /// <summary>
    /// Runs when the last user has left: the worker is kept for reuse a while (a detached one is not)
    /// and then, if still unused, retired and stopped.
    /// </summary>
    private async Task ShutdownWhenIdleAsync() {
        if (!detached) await Task.Delay(Devices.Timeouts.IdleTimeout);
        lock (sync) {
            // Rechecked under sync: a caller that acquired during the delay keeps the session, and
            // retired stops a second shutdown.
            if (Volatile.Read(ref useCount) > 0 || retired) return;
            retired = true;
        }
        Sessions.TryRemove(new KeyValuePair<string, WorkerSession>(sessionKey, this));
        if (closed || Interlocked.Exchange(ref stopState, 1) != 0) return;
        // A worker that never logged in is closed directly. A logged-in one is asked to stop, and
        // the stop is published so the next acquire for this camera waits for it.
        if (readyStatus == null) {
            Close();
            return;
        }
        Task stop = StopAsync();
        PendingStops[sessionKey] = stop;
        await stop;
    }

    private void ReadResponses() {
        try {
            while (true) {
                Process? worker = process;
                if (worker == null) break;
                global::D.PlaybackStatus? message = global::D.ChannelParser.ReadLine<global::D.PlaybackStatus>(worker.StandardOutput);
                // A null line means the output ended, which ends the loop just as the caught read
                // errors do.
                if (message is null) break;
                if (pending.TryGetValue(message.Id, out var entry)) {
                    // Ok replies with the progress code report a percentage clamped to 0..100, so
                    // 130 becomes 100. Any other reply completes the waiter, and replies without a
                    // pending entry are ignored.
                    if (message.Ok && message.Code == Localization.StringTable.aFx())
                        entry.OnProgress?.Report(Math.Clamp(message.ProgressPercent, 0, 100));
                    else
                        entry.Tcs.TrySetResult(message);
                }
            }
        } catch (Exception e) when (e is IOException or InvalidDataException or JsonException
                                        or ObjectDisposedException or InvalidOperationException) {
        }
        // Once replies end, the event is audited, the session is closed and Closed is completed.
        CaltaRio.App.App.Audit.Record(Localization.StringTable.aFY(), Localization.StringTable.aFy(), cameraConfig.Id,
            null, Localization.StringTable.aFZ(), null);
        Close();
        Closed.TrySetResult(new InvalidOperationException(Localization.StringTable.afA()));
    }

    private async Task<bool> ProbeDeviceAsync(CancellationToken cancellationToken) {
        try {
            global::D.PlaybackStatus reply = await SendRequestAsync(Localization.StringTable.aOk(), cancellationToken,
                null, 1, true, null, null, null, 0L, 0, 0, 0d, 0f, 0f, 0f, null, 0, null, TimeSpan.FromSeconds(8));
            // The device counts as alive if the reply has a device time or is flagged as answered.
            if (string.IsNullOrWhiteSpace(reply.DeviceTime) && !reply.Answered) return false;
            needsProbe = false;
            return true;
        } catch (Exception e) when (e is not OperationCanceledException || !cancellationToken.IsCancellationRequested) {
            return false;
        }
    }

    public static async Task ReleaseSessionAsync(global::CaltaRio.Core.CameraConfig config, CancellationToken cancellationToken) {
        // Only a live, logged-in session is probed, and the use count is not touched. A failed
        // probe detaches it, so the next acquire starts a fresh worker.
        if (!Sessions.TryGetValue(ComputeKey(config), out WorkerSession? session) || session.closed
            || session.readyStatus == null) return;
        if (!await session.ProbeDeviceAsync(cancellationToken)) session.Detach();
    }

    private void Detach() {
        // Runs at most once per session.
        if (detached || closed) return;
        detached = true;
        Sessions.TryRemove(new KeyValuePair<string, WorkerSession>(sessionKey, this));
        CaltaRio.App.App.Audit.Record(Localization.StringTable.aFY(), Localization.StringTable.aFz(), cameraConfig.Id,
            null, Localization.StringTable.aFZ(), null);

        // For this transport family the worker is asked to stop at once, with the stop published
        // for the next acquire. Otherwise it closes now only if nobody holds it; else the last
        // release shuts it down without the idle delay.
        if (global::D.TransportNames.IsXmeyeTransport(cameraConfig.Transport)) {
            PendingStops[sessionKey] = StopAsync();
            return;
        }
        if (Volatile.Read(ref useCount) <= 0) Close();
    }

    /// <summary>
    /// The stop request and the wait for exit share one short timeout. Expected failures are
    /// ignored, and the finally closes the session regardless, killing the worker if it still runs.
    /// </summary>
    private async Task StopAsync() {
        try {
            using var timeout = new CancellationTokenSource(global::D.Clock.ShortDelay);
            await SendRequestAsync(Localization.StringTable.aXS(), timeout.Token, null, 1, true, null, null, null,
                0L, 0, 0, 0d, 0f, 0f, 0f, null, 0, null, null, 0);
            if (process != null) await process.WaitForExitAsync(timeout.Token);
        } catch (Exception e) when (e is InvalidOperationException or OperationCanceledException or IOException) {
        } finally {
            Close();
            PendingStops.TryRemove(new KeyValuePair<string, Task>(sessionKey, PendingStops.GetValueOrDefault(sessionKey)!));
        }
    }

    private void Close() {
        if (closed) return;
        // Set before cleanup, so new requests fail at once and a repeated call returns early.
        closed = true;
        Sessions.TryRemove(new KeyValuePair<string, WorkerSession>(sessionKey, this));
        // Fails every waiting request so no caller hangs after the worker is gone.
        foreach (var (Tcs, _) in pending.Values)
            _ = Tcs.TrySetException(new InvalidOperationException(Localization.StringTable.afA()));
        try { pipe?.Dispose(); } catch (Exception) { }
        if (process != null) {
            try {
                // Closes the worker's input, then kills its whole process tree if it has not
                // exited; errors from a process already gone are ignored.
                process.StandardInput.Close();
                if (!process.HasExited) process.Kill(entireProcessTree: true);
            } catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception or IOException) { }
        }
    }
}
