/*
 * Keeps an append-only audit trail on disk. Each entry is sanitized, serialized to JSON and sealed
 * by SecureJournal with its entry number and the hash of the line before it, so the lines of a
 * segment file form a chain. Entries are written straight away or, in background mode, queued for
 * a writer thread that batches them; a pending counter lets WaitForDrain, Close and ReadRecent
 * wait for that queue. Every write and read takes a named mutex keyed on the root path and first
 * reconciles leftover journal files with their segment files. Cached segment name, length, entry
 * count and last hash let appends skip rereading a segment that has not changed.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Core;
using Display;

namespace AuditLog;

public sealed class AuditLogStore : IOperationLog
{
    /// <summary>
    /// Upper bound on entries the writer thread takes from the queue for one locked write.
    /// </summary>
    private const int MaxBatchSize = 256;
    /// <summary>
    /// A segment at or above 10 MiB (10 * 1024 * 1024 bytes) is full, so the next index is used.
    /// </summary>
    private const long MaxSegmentBytes = 10485760L;

    private readonly string _root;
    /// <summary>
    /// Null unless the store was built in background mode; Record uses it to choose between a
    /// direct write and queuing.
    /// </summary>
    private readonly BlockingCollection<AuditEntry>? _queue;
    /// <summary>
    /// Entries added to the queue but not yet handled by the writer thread.
    /// </summary>
    private int _pending;
    private string? _lastBackgroundError;
    /// <summary>
    /// Hash of the last line written to _indexedFile; it starts from the same resource value State
    /// uses for an empty segment.
    /// </summary>
    private string _previousHash = Resources.Messages.aW();
    /// <summary>
    /// Segment path, byte length and entry count as this instance last saw them, compared in
    /// WriteCommitted to detect appends by other writers.
    /// </summary>
    private string _indexedFile = string.Empty;
    private long _indexedLength;
    private long _indexedEntries;

    public AuditLogStore(string root, bool background = false)
    {
        _root = root;
        if (!background) return;
        _queue = [];
        // A background thread does not keep the process alive on exit, so Close or WaitForDrain
        // must run first if queued entries must reach disk.
        new Thread(WriteLoop) { IsBackground = true, Name = Resources.Messages.aSN() }.Start();
    }

    /// <summary>
    /// Type name of the last handled write failure on the writer thread, cleared after any batch
    /// that succeeds.
    /// </summary>
    public string? LastBackgroundError { get => _lastBackgroundError; private set => _lastBackgroundError = value; }

    private string Folder => Path.Combine(_root, Resources.Messages.YG());
    public RotatingLogWriter? Track { get; init; }

    /// <summary>
    /// Every text field is passed through Sanitize before it is stored.
    /// </summary>
    public void Record(string action, string outcome, Guid? cameraId = null, string? errorCode = null, string? correlationId = null, long? elapsedMs = null)
    {
        var record = new AuditEntry(DateTimeOffset.UtcNow, Sanitize(action), Sanitize(outcome), cameraId, errorCode is null ? null : Sanitize(errorCode), correlationId is null ? null : Sanitize(correlationId), elapsedMs);
        // Without a queue the write happens on the caller's thread, so its exceptions reach the
        // caller.
        if (_queue is null) { WriteBatch([record]); return; }
        // The counter goes up before Add so a concurrent WaitForDrain cannot see zero while the
        // entry is still queued.
        Interlocked.Increment(ref _pending);
        _queue.Add(record);
    }

    /// <summary>
    /// Forwards to Record, with entityId as the camera id and details as the correlation id.
    /// </summary>
    public void A(string action, string outcome, Guid? entityId = null, string? error = null, string? details = null, long? elapsedMs = null)
        => Record(action, outcome, entityId, error, details, elapsedMs);

    // The other names the program records an entry under.
    public void Log(string action, string outcome, Guid? cameraId = null, string? errorCode = null, string? correlationId = null, long? elapsedMs = null)
        => Record(action, outcome, cameraId, errorCode, correlationId, elapsedMs);

    public void Write(string action, string outcome, Guid? cameraId = null, string? errorCode = null, string? correlationId = null, long? elapsedMs = null)
        => Record(action, outcome, cameraId, errorCode, correlationId, elapsedMs);

    public void LogEvent(string action, string outcome, Guid? cameraId = null, string? errorCode = null, string? correlationId = null, long? elapsedMs = null)
        => Record(action, outcome, cameraId, errorCode, correlationId, elapsedMs);

    public void RecordFailure(string action, string outcome, Guid? cameraId = null, string? errorCode = null, string? correlationId = null, long? elapsedMs = null)
        => Record(action, outcome, cameraId, errorCode, correlationId, elapsedMs);

    public IReadOnlyList<AuditEntry> Recent(int count = 500) => ReadRecent(count);

    /// <summary>Lets queued records reach disk (up to the timeout) and ends the background writer.</summary>
    public void Close(TimeSpan? timeout = null)
    {
        // CompleteAdding ends GetConsumingEnumerable in WriteLoop, so the writer thread exits
        // after the entries already queued.
        WaitForDrain(timeout);
        _queue?.CompleteAdding();
    }

    public void WaitForDrain(TimeSpan? timeout = null)
    {
        // Polls every 5 ms until nothing is pending or the deadline passes (5 s by default); a
        // timeout returns quietly.
        var deadline = DateTime.UtcNow + (timeout ?? TimeSpan.FromSeconds(5));
        while (Volatile.Read(ref _pending) > 0 && DateTime.UtcNow < deadline) Thread.Sleep(5);
    }

    private void WriteLoop()
    {
        // Blocks for the first entry, then takes any that are already queued without waiting, up
        // to 256.
        foreach (var first in _queue!.GetConsumingEnumerable())
        {
            var batch = new List<AuditEntry> { first };
            while (batch.Count < MaxBatchSize && _queue.TryTake(out var next)) batch.Add(next);
            // Only I/O, access, data and cryptographic failures are caught; the batch is then
            // dropped and only the error's type name is kept.
            try { WriteBatch(batch); _lastBackgroundError = null; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or System.Security.Cryptography.CryptographicException) { _lastBackgroundError = ex.GetType().Name; }
            finally { Interlocked.Add(ref _pending, -batch.Count); }
        }
    }

    private void WriteBatch(IReadOnlyList<AuditEntry> records)
    {
        // The mutex serializes this instance's writes with reads and with other instances on the
        // same root.
        using var _ = Lock();
        Directory.CreateDirectory(Folder);
        using var cipher = Cipher();
        // Leftover journals are reconciled before new entries are appended.
        VerifyCommitted(cipher);
        foreach (var record in records)
        {
            WriteCommitted(cipher, record);
            if (Track is not null)
            {
                var (name, value) = RotatingLogWriter.BuildLogTags(record.Action, record.Outcome, record.CameraId, record.ErrorCode, record.CorrelationId, record.ElapsedMs);
                Track.Set(name, value);
            }
        }
    }

    private void WriteCommitted(SecureJournal cipher, AuditEntry record)
    {
        // The segment name combines a UTC time stamp with a counter; for example, if indexes 0 and
        // 1 are full and 2 does not exist yet, the entry goes to a new file with index 2.
        var stamp = DateTime.UtcNow.ToString(Resources.Messages.NF());
        var index = 0;
        string path;
        do path = Path.Combine(Folder, $"{Resources.Messages.aSn()}{stamp}{Resources.Messages.Dp()}{(index++).ToString(Resources.Messages.Yh())}{Resources.Messages.YI()}"); while (File.Exists(path) && new FileInfo(path).Length >= MaxSegmentBytes);
        var length = File.Exists(path) ? new FileInfo(path).Length : 0;
        // If the file or its length differs from the cached values, another writer or a new
        // segment is involved, so the count and last hash are read again from disk.
        if (_indexedFile != path || _indexedLength != length)
        {
            var snapshot = State(cipher, path);
            (_indexedEntries, _previousHash, _) = snapshot;
        }
        // Sealed with the next entry number and the previous line's hash; State opens lines with
        // the same two values, so the order must match.
        var protectedRecord = cipher.Seal(path, _indexedEntries + 1, _previousHash, JsonSerializer.Serialize(record));
        // Write-through plus a disk flush puts the line on disk before the cached length and count
        // move forward.
        using (var file = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read, 4096, FileOptions.WriteThrough)) using (var writer = new StreamWriter(file)) { writer.WriteLine(protectedRecord); writer.Flush(); file.Flush(flushToDisk: true); _indexedLength = file.Length; }
        _indexedFile = path;
        _indexedEntries++;
        _previousHash = SecureJournal.ComputeHash(protectedRecord);
    }

    /// <summary>
    /// WaitForDrain first lets this instance's queued entries show up in the result.
    /// </summary>
    public IReadOnlyList<AuditEntry> ReadRecent(int count = 500)
    {
        WaitForDrain();
        // Cipher enumerates Folder, so a missing folder has to return early here.
        if (count <= 0 || !Directory.Exists(Folder)) return [];
        using var _ = Lock();
        using var cipher = Cipher();
        VerifyCommitted(cipher);
        var values = new List<AuditEntry>();
        // Files are taken by path in descending order, at most five of them, and each one's last
        // entries are reversed to put the newest first; for example, count 3 on a file holding A,
        // B, C, D gives D, C, B.
        foreach (var file in Directory.EnumerateFiles(Folder, Resources.Messages.aSO()).OrderByDescending(path => path).Take(5))
        {
            values.AddRange(State(cipher, file, count).Records.Reverse());
            if (values.Count >= count) break;
        }
        return values.Take(count).ToArray();
    }

    private SecureJournal Cipher()
        => new(_root, !Directory.EnumerateFiles(Folder, Resources.Messages.Yi()).Any());

    /// <summary>
    /// Replays a segment from the start: each line is opened with its expected entry number and the
    /// previous line's hash. It returns the entry count, the hash of the last line and the last
    /// retain entries; retain 0 keeps none, and a missing file gives zero entries with the starting
    /// hash.
    /// </summary>
    private static (long Entries, string Hash, IReadOnlyList<AuditEntry> Records) State(SecureJournal cipher, string path, int retain = 0)
    {
        long entries = 0;
        var previous = Resources.Messages.aW();
        var recent = new Queue<AuditEntry>();
        if (!File.Exists(path)) return (entries, previous, Array.Empty<AuditEntry>());
        foreach (var line in File.ReadLines(path))
        {
            try
            {
                var record = JsonSerializer.Deserialize<AuditEntry>(cipher.Open(path, entries + 1, previous, line)) ?? throw new InvalidDataException(Resources.Messages.dg());
                entries++;
                previous = SecureJournal.ComputeHash(line);
                if (retain > 0) { recent.Enqueue(record); if (recent.Count > retain) recent.Dequeue(); }
            }
            catch (Exception ex) when (ex is JsonException or System.Security.Cryptography.CryptographicException or FormatException) { throw new InvalidDataException(Resources.Messages.aSo(), ex); }
        }
        return (entries, previous, recent.ToArray());
    }

    private void VerifyCommitted(SecureJournal cipher)
    {
        // Each journal pairs with the segment of the same name and the segment extension.
        foreach (var journalPath in Directory.EnumerateFiles(Folder, Resources.Messages.aSP()))
        {
            var logPath = Path.ChangeExtension(journalPath, Resources.Messages.YI());
            if (File.Exists(logPath))
            {
                // int.MaxValue keeps every entry so they can be compared with the journal line by
                // line.
                var protectedRecords = State(cipher, logPath, int.MaxValue).Records;
                var plainEntries = File.ReadLines(journalPath).Where(line => !string.IsNullOrWhiteSpace(line)).ToArray();
                if (protectedRecords.Count != plainEntries.Length) throw new InvalidDataException(Resources.Messages.aSp());
                for (var i = 0; i < plainEntries.Length; i++)
                {
                    AuditEntry? parsed;
                    try { parsed = JsonSerializer.Deserialize<AuditEntry>(plainEntries[i]); } catch (JsonException) { parsed = null; }
                    // A parsed journal line must equal its entry by record value equality; an
                    // unparseable line must match a placeholder entry whose correlation id is the
                    // hash of that raw line.
                    if (parsed is not null ? parsed != protectedRecords[i] : protectedRecords[i].Action != Resources.Messages.aSQ() || protectedRecords[i].ErrorCode != Resources.Messages.aSq() || protectedRecords[i].CorrelationId != SecureJournal.ComputeHash(plainEntries[i])) throw new InvalidDataException(Resources.Messages.aSp());
                }
                File.Delete(journalPath);
                continue;
            }
            // FileMode.CreateNew requires a name that does not exist yet, which the Guid part
            // supplies.
            var temporary = logPath + Resources.Messages.am() + Guid.NewGuid().ToString(Resources.Messages.df()) + Resources.Messages.dd();
            try
            {
                long entries = 0;
                var previous = Resources.Messages.aW();
                using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                using (var writer = new StreamWriter(file))
                {
                    foreach (var line in File.ReadLines(journalPath))
                    {
                        if (string.IsNullOrWhiteSpace(line)) continue;
                        AuditEntry? parsed;
                        try { parsed = JsonSerializer.Deserialize<AuditEntry>(line); } catch (JsonException) { parsed = null; }
                        // Lines that are not valid JSON are kept as placeholder entries that carry
                        // the hash of the raw text.
                        var json = parsed is null
                            ? JsonSerializer.Serialize(new AuditEntry(DateTimeOffset.UtcNow, Resources.Messages.aSQ(), Resources.Messages.aSR(), null, Resources.Messages.aSq(), SecureJournal.ComputeHash(line), null))
                            : JsonSerializer.Serialize(parsed);
                        var protectedRecord = cipher.Seal(logPath, ++entries, previous, json);
                        writer.WriteLine(protectedRecord);
                        previous = SecureJournal.ComputeHash(protectedRecord);
                    }
                    writer.Flush();
                    file.Flush(flushToDisk: true);
                }
                // Reached only when the segment does not exist, so the move creates it.
                File.Move(temporary, logPath);
                // Reopening every sealed line before the delete means a segment that fails to
                // verify throws and leaves the journal behind.
                State(cipher, logPath);
                File.Delete(journalPath);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
    }

    private IDisposable Lock()
    {
        // Case and a trailing separator are removed before hashing, so spellings of the same root
        // share one mutex name.
        var key = SecureJournal.ComputeHash(Path.GetFullPath(_root).TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant());
        var mutex = new Mutex(false, Resources.Messages.aSr() + key);
        // An abandoned mutex is still acquired by this wait, so the exception is ignored and the
        // lock proceeds.
        try { mutex.WaitOne(); } catch (AbandonedMutexException) { }
        return new FolderLock(mutex);
    }

    internal static string Sanitize(string value)
        => new(value.Where(character => char.IsLetterOrDigit(character) || character is '-' or '.' or '_').Take(100).ToArray());

    public sealed record class AuditEntry(
        DateTimeOffset Utc,
        string Action,
        string Outcome,
        Guid? CameraId,
        string? ErrorCode,
        string? CorrelationId,
        long? ElapsedMs);

    private sealed class FolderLock(Mutex mutex) : IDisposable
    {
        public void Dispose() { mutex.ReleaseMutex(); mutex.Dispose(); }
    }
}
