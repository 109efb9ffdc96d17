/*
 * Keeps a JSON list of camera snapshots in one file under the given root and exposes them as a
 * dictionary keyed by camera id. Without background mode, every read and change reloads the file,
 * applies the change and rewrites the file at once. In background mode, the file is loaded into
 * memory on first use and changes edit that copy under a lock. The first change schedules a write
 * about half a second later, and that write covers every change made before it runs. Writes go to
 * a new temporary file, which then replaces the target or becomes it.
 */
using System.Text.Json;
using CamDiscovery;
using Devices;

namespace App.Devices;

/// <summary>
/// Persistent per-camera channel snapshots, keyed by camera id. Written immediately,
/// or batched onto a background flush when constructed with <c>background</c>.
/// </summary>
public sealed partial class CameraSnapshotCache
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly bool _background;
    private readonly string _path;
    private readonly object _gate = new();
    /// <summary>
    /// In-memory copy used only in background mode; it stays null until first needed and is then
    /// kept for the cache's lifetime.
    /// </summary>
    private Dictionary<Guid, CameraSnapshot>? _snapshots;
    /// <summary>
    /// True from when a flush is scheduled until Flush copies the data; changes made in between are
    /// carried by that flush.
    /// </summary>
    private bool _flushPending;
    /// <summary>
    /// Starts completed, so WaitForFlush returns at once if nothing has changed yet.
    /// </summary>
    private Task _flushTask = Task.CompletedTask;

    public CameraSnapshotCache(string root, bool background = false)
    {
        _background = background;
        // The root is resolved against the current directory once, here, so later
        // working-directory changes don't move the file.
        _path = Path.Combine(Path.GetFullPath(root), Resources.Messages.yO());
    }

    public IReadOnlyDictionary<Guid, CameraSnapshot> Snapshot()
    {
        if (!_background)
        {
            return Load();
        }

        lock (_gate)
        {
            // The copy is taken under the lock, so callers get a dictionary that later Upsert or
            // Remove calls don't change.
            return new Dictionary<Guid, CameraSnapshot>(Snapshots());
        }
    }

    public void Upsert(Guid cameraId, IReadOnlyList<NodeStatus> channels)
    {
        // Bad input is silently ignored: for example, 300 channels, or a channel numbered 0 or
        // with a blank name, leaves the stored data unchanged.
        if (cameraId == Guid.Empty || channels.Count is < 1 or > 256 || channels.Any(IsInvalidChannel))
        {
            return;
        }

        // The channels are copied into an array, so later edits to the caller's list don't reach
        // the cache.
        var snapshot = new CameraSnapshot(cameraId, DateTimeOffset.UtcNow, channels.ToArray());
        Mutate(snapshots => snapshots[cameraId] = snapshot);
    }

    /// <summary>
    /// Removing an unknown id changes nothing, but outside background mode the file is still
    /// rewritten.
    /// </summary>
    public void Remove(Guid cameraId) => Mutate(snapshots => snapshots.Remove(cameraId));

    /// <summary>Waits for the pending background flush (bounded, faults swallowed).</summary>
    public void WaitForFlush(TimeSpan timeout)
    {
        Task pending;
        lock (_gate)
        {
            pending = _flushTask;
        }

        try
        {
            // A flush scheduled after the task was read above is not waited for.
            pending.Wait(timeout);
        }
        catch (AggregateException)
        {
        }
    }

    /// <summary>
    /// Callers must hold _gate.
    /// </summary>
    private Dictionary<Guid, CameraSnapshot> Snapshots() => _snapshots ??= Load();

    private Dictionary<Guid, CameraSnapshot> Load()
    {
        if (!File.Exists(_path))
        {
            return new Dictionary<Guid, CameraSnapshot>();
        }

        try
        {
            var text = PayloadFiles.ReadPayloadFile(_path);
            // A null from the payload reader is treated like a missing file.
            if (text is null)
            {
                return new Dictionary<Guid, CameraSnapshot>();
            }

            // Snapshots are normalized before validation; if the file holds two entries for one
            // camera, the one with the later UpdatedAtUtc is kept. A JSON null document yields an
            // empty dictionary.
            return (JsonSerializer.Deserialize<List<CameraSnapshot>>(text) ?? new List<CameraSnapshot>())
                .Select(Normalize)
                .ToArray()
                .Where(IsValid)
                .GroupBy(snapshot => snapshot.CameraId)
                .ToDictionary(
                    group => group.Key,
                    group => group.OrderByDescending(snapshot => snapshot.UpdatedAtUtc).First());
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            // Unreadable or malformed files load as empty, so the next write replaces their
            // contents.
            return new Dictionary<Guid, CameraSnapshot>();
        }
    }

    private void Mutate(Action<Dictionary<Guid, CameraSnapshot>> change)
    {
        if (!_background)
        {
            var snapshots = Load();
            change(snapshots);
            Write(snapshots.Values);
            return;
        }

        lock (_gate)
        {
            change(Snapshots());
            // The pending flush copies the dictionary when it runs, so it picks up this change
            // without a second task.
            if (_flushPending)
            {
                return;
            }

            _flushPending = true;
            // Scheduling inside the lock keeps at most one flush pending.
            _flushTask = Task.Run(FlushAsync);
        }
    }

    private async Task FlushAsync()
    {
        // The delay lets a burst of changes collapse into one write.
        await Task.Delay(500).ConfigureAwait(false);
        Flush();
    }

    /// <summary>Writes the in-memory snapshots and lets the next change start a new flush.</summary>
    private void Flush()
    {
        CameraSnapshot[] snapshots;
        lock (_gate)
        {
            // The flag is cleared under the lock before copying, so a change made after the copy
            // schedules a fresh flush instead of being dropped.
            _flushPending = false;
            snapshots = Snapshots().Values.ToArray();
        }

        // File I/O runs outside the lock, so Upsert and Remove don't wait on the disk.
        Write(snapshots);
    }

    /// <summary>
    /// Exact complement of IsValidChannel; this one checks incoming Upsert data.
    /// </summary>
    private static bool IsInvalidChannel(NodeStatus channel) =>
        channel.Number is < 1 or > 256 || string.IsNullOrWhiteSpace(channel.Name);

    private static bool IsValidChannel(NodeStatus channel) =>
        channel.Number is >= 1 and <= 256 && !string.IsNullOrWhiteSpace(channel.Name);

    /// <summary>
    /// A snapshot is kept only with a non-empty id, 1 to 256 channels and all channels valid.
    /// </summary>
    private static bool IsValid(CameraSnapshot snapshot) =>
        snapshot.CameraId != Guid.Empty
        && snapshot.Channels.Count is >= 1 and <= 256
        && snapshot.Channels.All(IsValidChannel);

    /// <summary>A channel that is online or renamed from its default counts as configured.</summary>
    private static CameraSnapshot Normalize(CameraSnapshot snapshot) =>
        snapshot with
        {
            Channels = snapshot.Channels
                .Select(channel => channel with { Configured = channel.Configured || channel.Online || !HasDefaultName(channel) })
                .ToArray(),
        };

    /// <summary>
    /// A name counts as default when, ignoring case, it equals either of two prefixes followed by
    /// the channel number.
    /// </summary>
    private static bool HasDefaultName(NodeStatus channel) =>
        channel.Name.Equals($"{Resources.Messages.yo()}{channel.Number}", StringComparison.OrdinalIgnoreCase)
        || channel.Name.Equals($"{Resources.Messages.yP()}{channel.Number}", StringComparison.OrdinalIgnoreCase);

    private void Write(IEnumerable<CameraSnapshot> snapshots)
    {
        // Ordering by camera id gives the same file content for the same data.
        var valid = snapshots.Where(IsValid).OrderBy(snapshot => snapshot.CameraId).ToArray();
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // A fresh GUID makes each temporary name unique, so overlapping writes don't collide, and
        // CreateNew fails instead of overwriting.
        var temporaryPath = _path + Resources.Messages.am()
            + Guid.NewGuid().ToString(Resources.Messages.df()) + Resources.Messages.dd();
        try
        {
            using (var stream = new FileStream(
                temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                stream.Write(PayloadFiles.EncodePayload(JsonSerializer.Serialize(valid, JsonOptions)));
                // Forced to disk before the swap, so the file is complete before it replaces the
                // target.
                stream.Flush(flushToDisk: true);
            }

            if (File.Exists(_path))
            {
                // The previous contents are kept at a backup path beside the target.
                File.Replace(temporaryPath, _path, _path + Resources.Messages.dP());
                return;
            }

            File.Move(temporaryPath, _path);
        }
        finally
        {
            // The file is still present only if writing or the swap failed; deleting it stops
            // failed attempts from leaving files behind.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }
}
