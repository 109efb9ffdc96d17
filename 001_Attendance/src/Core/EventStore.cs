/*
 * Stores detection events in one SQLite file per folder and answers report queries over them.
 * Callers enqueue detections into an unbounded channel, and a single background loop drains it in
 * batches. Each batch is written in one transaction: the event row plus derived seen, visit, plate
 * and face rows. Queries run on a second connection, and most reads and writes first wait until
 * the written counter catches up with the queued counter, so recent detections are included.
 * Deletions pass the same derived values back to the visit, plate and face statements, and
 * instances are shared per full folder path through a static map.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Attendance;
using DeviceDiscovery;
using Microsoft.Data.Sqlite;
using Messages = Resources.Messages;

namespace Core;

/// <summary>
/// One instance per full folder path. Create it with Open2 and release it with Close. The writer
/// connection is guarded by locking on itself, and the reader connection by _readLock.
/// </summary>
public sealed class EventStore : IDisposable
{
    public const int MaxEventRows = 10_000;

    /// <summary>
    /// Upper bound on detections per transaction, used both by WriteLoop and by the legacy JSON
    /// import.
    /// </summary>
    public const int BatchSize = 2_000;

    public const int PruneLimit = 20_000;

    public const string DatabaseFileName = "ai-events.db";

    /// <summary>
    /// Compared with the stored version in EnsureSchema and written back as the last step of that
    /// method.
    /// </summary>
    private const int SchemaVersion = 3;

    private const string EventColumns = "id, at, camera, camera_name, channel, kind, text, picture, class, direction, score, track, rule, model, plate, attributes, stay, inview, rule_name, shape, box, source, seen";

    /// <summary>
    /// Keyed by full path with case-insensitive comparison, so spellings of one path that differ
    /// only in letter case share one instance.
    /// </summary>
    private static readonly ConcurrentDictionary<string, EventStore> Stores = new(StringComparer.OrdinalIgnoreCase);

    private readonly string _root;
    /// <summary>
    /// Two connections to the same file. Inserts, updates and deletes use _writer under
    /// lock(_writer); most queries use _reader under _readLock through OnReader. TotalEventCount
    /// and CountRemovable also read through _writer.
    /// </summary>
    private readonly SqliteConnection _writer, _reader;
    /// <summary>
    /// Runs WriteLoop until the channel is completed in Dispose, which then waits on it.
    /// </summary>
    private readonly Task _worker;
    /// <summary>
    /// _queued rises by one per Enqueue, and _written rises by a batch's size after each batch,
    /// including a failed one. WaitForFlush compares the two.
    /// </summary>
    private long _queued, _written;
    /// <summary>
    /// Number of threads currently inside WaitForFlush. WriteLoop stops gathering early while this
    /// is above zero, so a waiter gets its batch without the one-second gathering delay.
    /// </summary>
    private int _waiters;
    private volatile bool _disposed;

    private readonly object _readLock = new();

    /// <summary>
    /// SingleReader is set because WriteLoop is the only consumer.
    /// </summary>
    private readonly Channel<Detection2> _queue = System.Threading.Channels.Channel.CreateUnbounded<Detection2>(new UnboundedChannelOptions { SingleReader = true });

    /// <summary>
    /// Created on the first WriteBatch call, reused for every later batch, and disposed in Dispose.
    /// </summary>
    private SqliteCommand? _insertEvent, _insertSeen, _insertVisit, _insertPlate, _insertFace;

    /// <summary>
    /// Raised on the worker thread with a copy of each batch once it has been processed, even if
    /// the write failed and was only traced.
    /// </summary>
    public event Action<IReadOnlyList<Detection2>>? Written;

    /// <summary>
    /// Raised only when MarkSeen or MarkAllSeen changed at least one row. It fires outside the
    /// writer lock.
    /// </summary>
    public event Action? SeenChanged;

    /// <summary>
    /// The TryGetValue fast path avoids the lock for known paths. The lock around GetOrAdd keeps
    /// the constructor, which opens the database, imports JSON and starts a worker, from running
    /// twice for one path: GetOrAdd alone may call its factory more than once under a race.
    /// </summary>
    public static EventStore Open2(string root)
    {
        var full = Path.GetFullPath(root);
        if (Stores.TryGetValue(full, out var existing)) return existing;
        lock (Stores) return Stores.GetOrAdd(full, path => new EventStore(path));
    }

    /// <summary>
    /// Waits on each store in turn, each with WaitForFlush's default 30 second timeout.
    /// </summary>
    public static void FlushAll()
    {
        foreach (var store in Stores.Values) store.WaitForFlush();
    }

    /// <summary>
    /// Removes the instance before disposing it, so a later Open2 for the same path builds a fresh
    /// store.
    /// </summary>
    public static void Close(string root)
    {
        if (Stores.TryRemove(Path.GetFullPath(root), out var store)) store.Dispose();
    }

    /// <summary>
    /// Order matters. The folder must exist before the file is opened, the schema must exist before
    /// ImportLegacyJson calls WriteBatch, and the worker starts last so the import never runs
    /// beside it.
    /// </summary>
    private EventStore(string root)
    {
        _root = root;
        Directory.CreateDirectory(root);
        SQLitePCL.Batteries_V2.Init();
        var path = Path.Combine(root, Messages.Go());
        _writer = OpenConnection(path);
        _reader = OpenConnection(path);
        EnsureSchema();
        ImportLegacyJson();
        _worker = Task.Run(WriteLoop);
    }

    private static SqliteConnection OpenConnection(string path)
    {
        // With pooling off and a private cache, each connection owns its own handle, and disposing
        // it really closes the file. Every connection runs the Messages.GP() statement right after
        // opening.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadWriteCreate, Cache = SqliteCacheMode.Private, Pooling = false }.ToString());
        connection.Open();
        Execute(connection, Messages.GP());
        return connection;
    }

    private static void Execute(SqliteConnection connection, string sql, SqliteTransaction? transaction = null)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Transaction = transaction;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Always runs on _writer. It is used only while the constructor builds the schema, before any
    /// other thread can touch the store.
    /// </summary>
    private long Scalar(string sql)
    {
        using var command = _writer.CreateCommand();
        command.CommandText = sql;
        return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// existed is captured before anything is created, so the final GY statement runs only for a
    /// new database. rebuild needs the GQ result to be below SchemaVersion and the Gq result to be
    /// positive; then GR runs before creation and Gy after it. For example, a stored 2 against
    /// SchemaVersion 3 takes that path if Gq is positive.
    /// </summary>
    private void EnsureSchema()
    {
        var existed = Scalar(Messages.Gp()) > 0;
        var rebuild = Scalar(Messages.GQ()) < SchemaVersion && Scalar(Messages.Gq()) > 0;
        if (rebuild) Execute(_writer, Messages.GR());
        Execute(_writer, Messages.Gr());
        // Each of the three index names is checked with a count query built around it, and the
        // create statement runs only when that count is 0, so reopening never duplicates work.
        foreach (var index in new[] { Messages.GS(), Messages.Gs(), Messages.GT() })
            if (Scalar(Messages.Gt() + index + Messages.GU()) == 0) Execute(_writer, Messages.Gu() + index + Messages.GV());
        if (Scalar(Messages.Gv()) == 0) Execute(_writer, Messages.GW());
        Execute(_writer, Messages.Gw());
        if (Scalar(Messages.GX()) == 0) Execute(_writer, Messages.Gx());
        if (!existed) Execute(_writer, Messages.GY());
        if (rebuild) Execute(_writer, Messages.Gy());
        // The version is concatenated onto the statement text, so the next open reads 3 and skips
        // the rebuild.
        Execute(_writer, Messages.GZ() + SchemaVersion);
    }

    /// <summary>
    /// After disposal, detections are dropped silently. The counter is raised before the write, so
    /// a waiter can never see written &gt;= queued while this item is still pending.
    /// </summary>
    public void Enqueue(Detection2 detection)
    {
        if (_disposed) return;
        Interlocked.Increment(ref _queued);
        _queue.Writer.TryWrite(detection);
    }

    /// <summary>
    /// Polls every 5 ms and returns on catch-up, on disposal or at the deadline (30 seconds by
    /// default). It never throws on timeout. For example, queued 10 and written 8 keeps it looping
    /// until the worker adds the next batch count.
    /// </summary>
    public void WaitForFlush(TimeSpan? timeout = null)
    {
        if (Interlocked.Read(in _written) >= Interlocked.Read(in _queued)) return;
        var deadline = DateTime.UtcNow + (timeout ?? TimeSpan.FromSeconds(30));
        Interlocked.Increment(ref _waiters);
        try { while (!_disposed && Interlocked.Read(in _written) < Interlocked.Read(in _queued) && DateTime.UtcNow < deadline) Thread.Sleep(5); }
        finally { Interlocked.Decrement(ref _waiters); }
    }

    /// <summary>
    /// Runs until the channel is completed and drained, at which point WaitToReadAsync returns
    /// false. Each round first blocks for at least one item, then keeps draining in 50 ms steps for
    /// up to one second.
    /// </summary>
    private async Task WriteLoop()
    {
        var batch = new List<Detection2>(BatchSize);
        while (await _queue.Reader.WaitToReadAsync().ConfigureAwait(false))
        {
            var deadline = DateTime.UtcNow.AddSeconds(1);
            while (batch.Count < BatchSize)
            {
                while (batch.Count < BatchSize && _queue.Reader.TryRead(out var item)) batch.Add(item);
                // The gathering stops when the batch is full, when one second has passed since the
                // first item, or as soon as any thread waits in WaitForFlush.
                if (batch.Count >= BatchSize || DateTime.UtcNow >= deadline || Volatile.Read(in _waiters) > 0) break;
                await Task.Delay(50).ConfigureAwait(false);
            }
            try { WriteBatch(batch); }
            catch (Exception ex) when (ex is SqliteException or IOException or InvalidOperationException) { Trace.WriteLine(Messages.asH() + ex.Message); }
            // Counted even after a failed write, so WaitForFlush callers are not left waiting for
            // rows that will never arrive.
            Interlocked.Add(ref _written, batch.Count);
            // The batch is copied before Clear because the same list is reused for the next round
            // while handlers may keep the array.
            var written = batch.ToArray();
            batch.Clear();
            // Handler exceptions other than out-of-memory are swallowed so that one failing
            // subscriber cannot stop the write loop.
            try { Written?.Invoke(written); } catch (Exception ex) when (ex is not OutOfMemoryException) { }
        }
    }

    /// <summary>
    /// Writes the whole batch in one transaction under the writer lock. Any exception leaves the
    /// transaction uncommitted, so its using disposal rolls all rows back. Both WriteLoop and
    /// ImportLegacyJson call this method.
    /// </summary>
    private void WriteBatch(IReadOnlyList<Detection2> batch)
    {
        if (batch.Count == 0) return;

        lock (_writer)
        {
            using var transaction = _writer.BeginTransaction();
            // Parameters are created by name here, but Bind fills them by position. The 24 names
            // must stay in the same order as the 24 values bound for each event.
            _insertEvent ??= Prepare(Messages.Gz(),
                Messages.gA(), Messages.ga(), Messages.gB(), Messages.gb(), Messages.gC(), Messages.gc(), Messages.gD(), Messages.gd(),
                Messages.gE(), Messages.ge(), Messages.gF(), Messages.gf(), Messages.gG(), Messages.gg(), Messages.gH(), Messages.gh(),
                Messages.gI(), Messages.gi(), Messages.gJ(), Messages.gj(), Messages.gK(), Messages.gk(), Messages.gL(), Messages.gl());
            _insertSeen ??= Prepare(Messages.gM(), Messages.gj());
            _insertVisit ??= Prepare(Messages.gm(),
                Messages.gN(), Messages.gn(), Messages.gb(), Messages.gC(), Messages.gc(), Messages.gE(),
                Messages.ge(), Messages.gg(), Messages.gB(), Messages.gG());
            _insertPlate ??= Prepare(Messages.gO(),
                Messages.gN(), Messages.go(), Messages.gb(), Messages.gH(), Messages.gE(),
                Messages.gP(), Messages.gI(), Messages.gp(), Messages.gQ());
            _insertFace ??= Prepare(Messages.gq(),
                Messages.gN(), Messages.gn(), Messages.gb(), Messages.gR(), Messages.gr());
            // The commands are reused across batches, so each one must be pointed at this batch's
            // transaction before it executes.
            foreach (var command in new[] { _insertEvent, _insertSeen, _insertVisit, _insertPlate, _insertFace }) command!.Transaction = transaction;

            foreach (var item in batch)
            {
                // Later steps read only the normalized copy, so the stored model value is the
                // normalized one.
                var detection = ModelNormalizer.NormalizeModel(item);
                var day = DateToKey(detection.At);
                var signature = BuildSignature(detection);
                // The second value is the minute of the day, e.g. 14:35 gives 14*60+35 = 875,
                // which BuildWhere compares against the time window. The last value inserts
                // non-countable detections as already seen (1) and countable ones as unseen (0).
                Bind(_insertEvent, detection.At.Ticks, detection.At.Hour * 60 + detection.At.Minute, detection.Camera.ToString(Messages.df()), detection.CameraName ?? Messages.aW(),
                    detection.Channel, detection.Kind ?? Messages.aW(), detection.Text ?? Messages.aW(), detection.Picture ?? Messages.aW(), detection.ClassId,
                    detection.Direction ?? Messages.aW(), detection.Score, detection.TrackId, detection.Rule, detection.Model ?? Messages.aW(), detection.Plate ?? Messages.aW(),
                    detection.Attributes ?? Messages.aW(), detection.Stay ?? Messages.aW(), detection.InView, detection.RuleName ?? Messages.aW(), signature,
                    detection.Shape ?? Messages.aW(), detection.Box ?? Messages.aW(), detection.Source ?? Messages.aW(), !IsCountable(detection) ? 1 : 0);
                _insertEvent.ExecuteNonQuery();
                Bind(_insertSeen, signature);
                _insertSeen.ExecuteNonQuery();
                // Ten values matching the ten visit parameter names, keyed by day key and hour so
                // that summaries can be read without scanning events.
                Bind(_insertVisit, day, detection.At.Hour, detection.CameraName ?? Messages.aW(), detection.Channel, detection.Kind ?? Messages.aW(), detection.ClassId,
                    detection.Direction ?? Messages.aW(), detection.Model ?? Messages.aW(), detection.Camera.ToString(Messages.df()), detection.Rule);
                _insertVisit.ExecuteNonQuery();
                // Plate rows are written only for the Messages.GF() kind and only when a plate is
                // present. The stay flag is 1 only when a positive duration was parsed, so
                // averages can divide by flagged visits alone.
                if (detection.Kind == Messages.GF() && (detection.Plate ?? Messages.aW()).Length > 0)
                {
                    var stay = ReportBuilder.ParseDuration(detection.Stay ?? Messages.aW());
                    Bind(_insertPlate, day, LabelFormatter.ToUpperAlphanumeric(detection.Plate), detection.CameraName ?? Messages.aW(), detection.Plate, detection.ClassId, detection.At.Ticks, stay, stay > 0 ? 1 : 0, PlateClassifier.ExtractCode(detection.Attributes));
                    _insertPlate.ExecuteNonQuery();
                }
                // Face rows are written only for the Messages.Gf() kind and only when attributes
                // are non-empty, using the gender and age split by ParseFaceAttributes.
                if (detection.Kind == Messages.Gf() && (detection.Attributes ?? Messages.aW()).Length > 0)
                {
                    var (gender, age) = ParseFaceAttributes(detection.Attributes);
                    Bind(_insertFace, day, detection.At.Hour, detection.CameraName ?? Messages.aW(), gender, age);
                    _insertFace.ExecuteNonQuery();
                }
            }
            transaction.Commit();
        }
    }

    /// <summary>
    /// Countable means a custom kind that does not come from a recording. WriteBatch inserts every
    /// other detection already marked as seen.
    /// </summary>
    public static bool IsCountable(Detection2 detection) => AlertEvent.IsCustomKind(detection.Kind ?? Messages.aW()) && !detection.FromRecording;

    /// <summary>
    /// The day count is concatenated into the SQL text. The default of 9999 is passed unless the
    /// caller gives another value.
    /// </summary>
    public int CountOlderThanDays(int days = 9_999)
        => OnReader(connection =>
        {
            using var command = CreateCommand(connection, Messages.aSX() + days + Messages.ci(), []);
            return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
        });

    /// <summary>
    /// An empty id set returns 0 without waiting or touching the database. Waiting up to 5 seconds
    /// lets ids of just-enqueued events already exist. The ids are formatted with the invariant
    /// culture and joined into the statement text.
    /// </summary>
    public int MarkSeen(IReadOnlyCollection<long> ids)
    {
        if (_disposed || ids.Count == 0) return 0;
        WaitForFlush(TimeSpan.FromSeconds(5));
        int changed;
        lock (_writer)
        {
            using var command = _writer.CreateCommand();
            command.CommandText = Messages.gS() + string.Join(Messages.GE(), ids.Select(id => id.ToString(CultureInfo.InvariantCulture))) + Messages.ci();
            changed = command.ExecuteNonQuery();
        }
        if (changed > 0) SeenChanged?.Invoke();
        return changed;
    }

    /// <summary>
    /// Forcing UnseenOnly makes the filter skip rows that are already seen, so the returned count
    /// is the number of rows that actually changed. BuildWhere may probe the full-text table on
    /// _writer, which is safe here because the writer lock is held.
    /// </summary>
    public int MarkAllSeen(EventQuery query)
    {
        if (_disposed) return 0;
        WaitForFlush(TimeSpan.FromSeconds(5));
        int changed;
        lock (_writer)
        {
            var (filter, values) = BuildWhere(_writer, query with { UnseenOnly = true }, true);
            using var command = CreateCommand(_writer, string.Concat(Messages.gs(), filter), values);
            changed = command.ExecuteNonQuery();
        }
        if (changed > 0) SeenChanged?.Invoke();
        return changed;
    }

    /// <summary>
    /// Splits on Messages.bI(). Age is the text before the Messages.gT() marker in the first part
    /// that contains it, and empty when no part does. Gender is the first part only if it equals
    /// one of two fixed values, otherwise empty. An empty input still gives one empty part, so
    /// parts[0] exists.
    /// </summary>
    public static (string, string) ParseFaceAttributes(string attributes)
    {
        var parts = attributes.Split(Messages.bI());
        var agePart = parts.FirstOrDefault(part => part.Contains(Messages.gT(), StringComparison.Ordinal));
        var age = agePart is null ? Messages.aW() : agePart[..agePart.IndexOf(Messages.gT(), StringComparison.Ordinal)];
        var first = parts[0];
        var isGender = first == Messages.gt() || first == Messages.gU();
        return (isGender ? parts[0] : Messages.aW(), age);
    }

    /// <summary>
    /// Returns 0 for empty text or after disposal. Otherwise it waits up to 5 seconds so that a
    /// just-enqueued event can be found. The returned number is the count of candidate rows found,
    /// not the count of changed rows.
    /// </summary>
    public int AttachText(Guid camera, int channel, int rule, string ruleName, DateTime at, string text)
    {
        if (_disposed || text.Length == 0) return 0;
        WaitForFlush(TimeSpan.FromSeconds(5));
        lock (_writer)
        {
            using var transaction = _writer.BeginTransaction();
            // Сначала собираем весь набор кандидатов, освобождаем read cursor и только затем начинаем запись.
            var candidates = new List<(long Id, string Kind)>();
            using (var read = _writer.CreateCommand())
            {
                read.Transaction = transaction;
                read.CommandText = Messages.gu();
                read.Parameters.AddWithValue(Messages.gV(), camera.ToString(Messages.df()));
                read.Parameters.AddWithValue(Messages.gv(), channel);
                read.Parameters.AddWithValue(Messages.gW(), rule);
                read.Parameters.AddWithValue(Messages.gw(), ruleName);
                read.Parameters.AddWithValue(Messages.gA(), at.Ticks);
                using var reader = read.ExecuteReader();
                while (reader.Read()) candidates.Add((reader.GetInt64(0), reader.GetString(1)));
            }
            // The new signature has the same shape as the tail of BuildSignature: the kind, the
            // separator and the folded text, then Messages.BV() and the same text passed through
            // RemoveSeparators. A search on the words or on their compact form can then find the
            // attached text.
            var folded = SearchText.FoldDiacritics(text);
            foreach (var (id, kind) in candidates)
            {
                var signature = kind + Messages.BD() + folded + Messages.BV() + SearchText.RemoveSeparators(folded);
                using var update = _writer.CreateCommand();
                update.Transaction = transaction;
                update.CommandText = Messages.gX();
                update.Parameters.AddWithValue(Messages.gx(), id);
                update.Parameters.AddWithValue(Messages.gY(), kind);
                update.Parameters.AddWithValue(Messages.gH(), text);
                update.Parameters.AddWithValue(Messages.gj(), signature);
                update.ExecuteNonQuery();
            }
            transaction.Commit();
            return candidates.Count;
        }
    }

    /// <summary>
    /// Joins the event's identifying fields with Messages.BD(), where null fields become empty
    /// parts. Channel 0 or below and negative class ids contribute empty parts as well. The result
    /// is folded, and a second copy passed through RemoveSeparators is appended after
    /// Messages.BV(), matching the words/compact pair that BuildWhere searches for.
    /// </summary>
    public static string BuildSignature(Detection2 detection)
    {
        var separator = Messages.BD();
        var identity = SearchText.FoldDiacritics(string.Join(separator, detection.CameraName,
            detection.Channel > 0 ? Messages.BO() + detection.Channel : Messages.aW(),
            AlertEvent.LocalizeKind(detection.Kind ?? Messages.aW()),
            detection.RuleName,
            detection.ClassId >= 0 ? DetectionClasses.GetLabel(detection.ClassId) : Messages.aW(),
            CounterStore.NormalizeDirection(detection.Direction ?? Messages.aW()),
            detection.Plate,
            detection.Attributes,
            ShortModelName(detection.Model ?? Messages.aW()),
            detection.Text,
            detection.FromRecording ? Messages.gy() : Messages.aW()));
        return identity + Messages.BV() + SearchText.RemoveSeparators(identity);
    }

    /// <summary>
    /// Two specific model values are replaced by their own labels. Every other model passes through
    /// unchanged.
    /// </summary>
    private static string ShortModelName(string model)
        => model == Messages.gZ() ? Messages.HA() : model == Messages.gz() ? Messages.Ha() : model;

    private SqliteCommand Prepare(string sql, params string[] names)
    {
        var command = _writer.CreateCommand();
        command.CommandText = sql;
        foreach (var name in names) command.Parameters.Add(new SqliteParameter { ParameterName = name });
        return command;
    }

    /// <summary>
    /// Values are assigned by index, so the argument order must match the names passed to Prepare.
    /// Passing more values than the command has parameters throws.
    /// </summary>
    private static void Bind(SqliteCommand command, params object?[] values)
    {
        for (var i = 0; i < values.Length; i++) command.Parameters[i].Value = values[i];
    }

    /// <summary>
    /// Packs a date as a yyyymmdd integer (year*10000 + month*100 + day), so numeric order equals
    /// calendar order. For example, month 3 and day 7 add 307 to year*10000.
    /// </summary>
    public static int DateToKey(DateTime date) => date.Year * 10_000 + date.Month * 100 + date.Day;

    public static int DateOnlyToKey(DateOnly date) => date.Year * 10_000 + date.Month * 100 + date.Day;

    /// <summary>
    /// The inverse of the packing: key/10000 gives the year, key/100%100 the month and key%100 the
    /// day. A key that does not form a valid date makes the DateOnly constructor throw.
    /// </summary>
    public static DateOnly KeyToDateOnly(long key) =>
        new((int)(key / 10_000), (int)(key / 100 % 100), (int)(key % 100));

    /// <summary>
    /// Waits up to 3 seconds for pending writes, then serializes access to the single reader
    /// connection. The disposal check sits inside the lock, so Dispose cannot close _reader while a
    /// query is running.
    /// </summary>
    private T OnReader<T>(Func<SqliteConnection, T> read)
    {
        WaitForFlush(TimeSpan.FromSeconds(3));
        lock (_readLock) { ObjectDisposedException.ThrowIf(_disposed, this); return read(_reader); }
    }

    /// <summary>
    /// Wraps the text in Messages.HB() and replaces any occurrence of it inside with Messages.Hb(),
    /// so user text stays one quoted term in the match expression.
    /// </summary>
    private static string QuoteFts(string text) => Messages.HB() + text.Replace(Messages.HB(), Messages.Hb()) + Messages.HB();

    /// <summary>
    /// Three substitutions run in sequence, and each sees the output of the one before, so
    /// reordering them changes the resulting pattern. The result is wrapped in Messages.HC() on
    /// both sides.
    /// </summary>
    private static string LikePattern(string text) => Messages.HC() + text.Replace(Messages.Hc(), Messages.HD()).Replace(Messages.HC(), Messages.Hd()).Replace(Messages.HE(), Messages.He()) + Messages.HC();

    /// <summary>
    /// With byTime the filter targets event rows: Start/End bounds, minute-of-day window, unseen
    /// flag and text search. Without it the filter targets the day-keyed summary tables: From/To
    /// day keys and an hour list, with no unseen or text filtering. Returns the clauses joined by
    /// Messages.HQ() together with their named parameter values.
    /// </summary>
    private static (string, List<(string, object)>) BuildWhere(SqliteConnection connection, EventQuery query, bool byTime)
    {
        var clauses = new List<string>();
        var values = new List<(string, object)>();
        if (byTime) { clauses.Add(Messages.HF()); values.Add((Messages.Hf(), query.Start)); values.Add((Messages.HG(), query.End)); }
        else { clauses.Add(Messages.Hg()); values.Add((Messages.HH(), DateOnlyToKey(query.From))); values.Add((Messages.Hh(), DateOnlyToKey(query.To))); }
        if (!query.Window.IsWholeDay)
        {
            var from = query.Window.From.Hour * 60 + query.Window.From.Minute;
            var to = query.Window.To.Hour * 60 + query.Window.To.Minute;
            // A window whose start is after its end crosses midnight and takes the HI clause. For
            // example, 22:00 to 06:00 gives from 1320 and to 360.
            if (byTime) { clauses.Add(from <= to ? Messages.Hi() : Messages.HI()); values.Add((Messages.HJ(), from)); values.Add((Messages.gW(), to)); }
            else clauses.Add(Messages.Hj() + string.Join(Messages.GE(), Enumerable.Range(0, 24).Where(query.Window.CoversHour).DefaultIfEmpty(-1)) + Messages.ci());
        }
        if (query.Camera is { } camera) { clauses.Add(Messages.HK()); values.Add((Messages.gB(), camera)); }
        if (query.AlarmsOnly) clauses.Add(Messages.Hk());
        if (byTime && query.UnseenOnly) clauses.Add(Messages.HL());
        if (query.Kinds is { Count: > 0 } kinds)
        {
            // Each kind gets its own numbered parameter, Messages.HM() plus its index, instead of
            // being inlined.
            clauses.Add(Messages.Hl() + string.Join(Messages.GE(), kinds.Select((_, i) => Messages.HM() + i)) + Messages.ci());
            for (var i = 0; i < kinds.Count; i++) values.Add((Messages.HM() + i, kinds[i]));
        }
        if (byTime)
        {
            var words = SearchText.FoldDiacritics(query.Words);
            if (words is { Length: > 0 })
            {
                var compact = SearchText.RemoveSeparators(words);
                var different = compact.Length > 0 && compact != words;
                // The exact search is built only when the folded words are at least 3 characters
                // long. When the compact form differs and is also at least 3 long, its quoted term
                // is joined on with Messages.Hm().
                var match = words.Length >= 3 ? QuoteFts(words) + (different && compact.Length >= 3 ? Messages.Hm() + QuoteFts(compact) : Messages.aW()) : Messages.aW();
                // The exact path is taken only when both forms made it into the match and the
                // probe finds it cheap. Otherwise the search falls back to one or two LIKE
                // patterns; for example, 2-character words always fall back.
                if (match.Length > 0 && (!different || compact.Length >= 3) && IsExactSearchCheap(connection, match))
                {
                    clauses.Add(Messages.HN());
                    values.Add((Messages.Hn(), match));
                }
                else
                {
                    clauses.Add(different ? Messages.Ho() : Messages.HO());
                    values.Add((Messages.HP(), LikePattern(words)));
                    if (different) values.Add((Messages.Hp(), LikePattern(compact)));
                }
            }
        }
        return (string.Join(Messages.HQ(), clauses), values);
    }

    /// <summary>
    /// The limit 20_001 is written into the query text, and the result is accepted when it is at
    /// most 20_000, so reaching one row over the threshold is enough to reject the exact search.
    /// </summary>
    private static bool IsExactSearchCheap(SqliteConnection connection, string match)
    {
        using var command = connection.CreateCommand();
        command.CommandText = Messages.Hq() + 20_001 + Messages.ci();
        command.Parameters.AddWithValue(Messages.gw(), match);
        return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture) <= 20_000;
    }

    /// <summary>
    /// The caller owns the returned command and must dispose it.
    /// </summary>
    private static SqliteCommand CreateCommand(SqliteConnection connection, string sql, IEnumerable<(string, object?)> values)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in values)
            command.Parameters.AddWithValue(name, value);
        return command;
    }

    /// <summary>
    /// Reads ordinals 1 to 22 in the order listed by EventColumns. Ordinal 0, the id, is read by
    /// callers that need it. A camera value that does not parse gives Guid.Empty.
    /// </summary>
    private static Detection2 ReadEvent(SqliteDataReader reader) => new(new DateTime(reader.GetInt64(1)),
        Guid.TryParse(reader.GetString(2), out var id) ? id : Guid.Empty,
        reader.GetString(3), reader.GetInt32(4), reader.GetString(5), reader.GetString(6), reader.GetString(7), reader.GetInt32(8),
        reader.GetString(9), reader.GetDouble(10), reader.GetInt32(11), reader.GetInt32(12), reader.GetString(13),
        reader.GetString(14), reader.GetString(15), reader.GetString(16), reader.GetDouble(17), reader.GetString(18),
        reader.GetString(19), reader.GetString(20), reader.GetString(21)) { Seen = reader.GetInt64(22) != 0 };

    /// <summary>
    /// Keyset paging: the cursor's day and event values are added as parameters after the normal
    /// filter, and the limit is concatenated into the SQL.
    /// </summary>
    public IReadOnlyList<(long Id, Detection2 Event)> Page(EventQuery q, (long Day, long Event)? after, int limit)
        => OnReader(connection =>
        {
            var (filter, values) = BuildWhere(connection, q, true);
            if (after is { } cursor)
            {
                filter += Messages.aSx();
                values.Add((Messages.aSY(), cursor.Day));
                values.Add((Messages.aSy(), cursor.Event));
            }
            using var command = CreateCommand(connection, Messages.aSZ() + Messages.aSz() + Messages.asA() + filter + Messages.asa() + limit, values);
            using var reader = command.ExecuteReader();
            var events = new List<(long, Detection2)>();
            while (reader.Read()) events.Add((reader.GetInt64(0), ReadEvent(reader)));
            return events;
        });

    public IReadOnlyList<Detection2> ListEvents(EventQuery query, int limit)
        => OnReader(connection =>
        {
            var (filter, values) = BuildWhere(connection, query, true);
            using var command = CreateCommand(connection, Messages.aSZ() + Messages.aSz() + Messages.asA() + filter + Messages.asB() + limit, values);
            using var reader = command.ExecuteReader();
            var events = new List<Detection2>();
            while (reader.Read()) events.Add(ReadEvent(reader));
            return events;
        });

    public IReadOnlyList<Detection2> ListCameraEvents(Guid camera, int channel, DateTime from, DateTime to, int limit)
        => OnReader(connection =>
        {
            using var command = CreateCommand(connection, Messages.aSZ() + Messages.aSz() + Messages.asb() + limit, [
                (Messages.HH(), from.Ticks), (Messages.Hh(), to.Ticks), (Messages.gV(), camera.ToString(Messages.df())), (Messages.gv(), channel)]);
            using var reader = command.ExecuteReader();
            var events = new List<Detection2>();
            while (reader.Read()) events.Add(ReadEvent(reader));
            return events;
        });

    /// <summary>
    /// Loads every event within two minutes either side of at and compares full paths ignoring
    /// case, returning the first match. Stored pictures whose paths cannot be normalized are
    /// skipped rather than thrown.
    /// </summary>
    public Detection2? FindByPicture(string picture, DateTime at)
        => OnReader(connection =>
        {
            var path = Path.GetFullPath(picture);
            using var command = CreateCommand(connection, Messages.asC(), [(Messages.HH(), at.AddMinutes(-2).Ticks), (Messages.Hh(), at.AddMinutes(2).Ticks)]);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var detection = ReadEvent(reader);
                try { if (string.Equals(Path.GetFullPath(detection.Picture), path, StringComparison.OrdinalIgnoreCase)) return detection; }
                catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { }
            }
            return null;
        });

    /// <summary>
    /// Caps at 10_001, so callers can tell "more than 10000" apart from an exact count. Math.Min is
    /// still needed because the summary fast path in CountMatching ignores the limit.
    /// </summary>
    public int CountMatchingCapped(EventQuery query) => (int)Math.Min(CountMatching(query, 10_001), 10_001);

    public long CountMatching(EventQuery query, long limit = long.MaxValue)
    {
        // Summary rows are hourly, so they give exact counts only for whole-day windows or windows
        // running from minute 0 to minute 59. For example, 08:00 to 17:59 maps to hours 8 to 17,
        // while 08:30 does not.
        var wholeHours = query.Window.IsWholeDay || query.Window.From.Minute == 0 && query.Window.To.Minute == 59;
        // The fast path also requires no search words and no unseen filter, because the day-keyed
        // filter applies neither.
        if (SearchText.FoldDiacritics(query.Words).Length == 0 && wholeHours && !query.UnseenOnly) return Sums(query).Sum(sum => sum.N);
        return OnReader(connection =>
        {
            var (filter, values) = BuildWhere(connection, query, true);
            using var command = CreateCommand(connection, Messages.asD() + filter + (limit != long.MaxValue ? Messages.asc() + limit : Messages.aW()) + Messages.ci(), values);
            return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
        });
    }

    /// <summary>
    /// One aggregated row: a day key and an hour, the grouping fields and the count N. CameraId and
    /// Rule default when they are not supplied.
    /// </summary>
    public sealed record Detection(int Day, int Hour, string Camera, int Channel, string Kind, int ClassId,
        string Direction, string Model, long N, string CameraId = "", int Rule = -1)
    {
        public string Shown => ReportBuilder.EnsureNumbered(Camera, Channel);
    }

    public IReadOnlyList<Detection> Sums(EventQuery query)
        => OnReader(connection =>
        {
            // A text filter exists only on event rows, so matching events are read and grouped in
            // memory by day, hour, camera fields, kind, class, direction, model, camera id and
            // rule. This gives the same shape as rows from the summary table.
            if (SearchText.FoldDiacritics(query.Words).Length > 0)
            {
                var (textFilter, textValues) = BuildWhere(connection, query, true);
                using var exact = CreateCommand(connection, Messages.asd() + textFilter, textValues);
                using var reader = exact.ExecuteReader();
                var counts = new Dictionary<(int, int, string, int, string, int, string, string, string, int), long>();
                while (reader.Read())
                {
                    var at = new DateTime(reader.GetInt64(0));
                    var key = (DateToKey(at), at.Hour, reader.GetString(1), reader.GetInt32(2), reader.GetString(3), reader.GetInt32(4), reader.GetString(5),
                        reader.GetString(6), reader.GetString(7), reader.GetInt32(8));
                    counts[key] = counts.GetValueOrDefault(key) + 1;
                }
                return counts.Select(kv => new Detection(kv.Key.Item1, kv.Key.Item2, kv.Key.Item3, kv.Key.Item4, kv.Key.Item5, kv.Key.Item6, kv.Key.Item7, kv.Key.Item8, kv.Value, kv.Key.Item9, kv.Key.Item10)).ToList();
            }
            var (filter, values) = BuildWhere(connection, query, false);
            using var command = CreateCommand(connection, Messages.asE() + filter, values);
            using var r = command.ExecuteReader();
            var sums = new List<Detection>();
            while (r.Read()) sums.Add(new Detection(r.GetInt32(0), r.GetInt32(1), r.GetString(2), r.GetInt32(3), r.GetString(4), r.GetInt32(5), r.GetString(6), r.GetString(7), r.GetInt64(8), r.GetString(9), r.GetInt32(10)));
            return sums;
        });

    public IReadOnlyList<VehicleSummary> VehicleSummaries(EventQuery query)
        => OnReader(connection =>
        {
            // Kinds, alarm filtering and words are cleared, and the window is replaced with
            // TimeWindow.cme, so only the date range and camera restrict the vehicle rows.
            var (filter, values) = BuildWhere(connection, query with { Kinds = null, AlarmsOnly = false, Window = TimeWindow.cme, Words = Messages.aW() }, false);
            using var command = CreateCommand(connection, string.Concat(Messages.ase(), filter, Messages.asF()), values);
            using var r = command.ExecuteReader();
            var sums = new List<VehicleSummary>();
            while (r.Read()) sums.Add(new VehicleSummary(r.GetString(0), DetectionClasses.GetLabel(r.GetInt32(1)),
                r.GetInt32(2), new DateTime(r.GetInt64(3)), r.GetDouble(4), r.GetInt32(5), r.GetString(6)));
            return sums;
        });

    public IReadOnlyList<(string Gender, string Age, long N)> FaceCounts(EventQuery query)
        => OnReader(connection =>
        {
            // The window is kept here, unlike in VehicleSummaries, while kinds, alarm filtering
            // and words are cleared.
            var (filter, values) = BuildWhere(connection, query with { Kinds = null, AlarmsOnly = false, Words = Messages.aW() }, false);
            using var command = CreateCommand(connection, string.Concat(Messages.asf(), filter, Messages.asG()), values);
            using var r = command.ExecuteReader();
            var sums = new List<(string Gender, string Age, long N)>();
            while (r.Read()) sums.Add((r.GetString(0), r.GetString(1), r.GetInt64(2)));
            return sums;
        });

    public IReadOnlyList<DateOnly> ActiveDays()
        => OnReader(connection =>
        {
            using var command = connection.CreateCommand();
            command.CommandText = Messages.aSW();
            using var reader = command.ExecuteReader();
            var days = new List<DateOnly>();
            while (reader.Read()) days.Add(KeyToDateOnly(reader.GetInt64(0)));
            return days;
        });

    public IReadOnlyList<string> RuleNames(DateOnly from, DateOnly to)
        => OnReader(connection =>
        {
            using var command = CreateCommand(connection, Messages.asg(), [
                (Messages.HH(), DateOnlyToKey(from)), (Messages.Hh(), DateOnlyToKey(to))]);
            using var reader = command.ExecuteReader();
            var names = new List<string>();
            while (reader.Read()) names.Add(reader.GetString(0));
            return names;
        });

    /// <summary>
    /// Samples are fetched only when examples is positive. Per-kind, camera, class, direction, hour
    /// and day tallies all come from Sums, so they follow the same fast or text-filtered path.
    /// </summary>
    public SummaryReport Summarize(EventQuery query, string title, DateTime now, IReadOnlyList<CountEntry> counting, int examples)
    {
        IReadOnlyList<Detection2> samples = examples <= 0 ? Array.Empty<Detection2>() : ListEvents(query, examples);
        var sums = Sums(query);
        var hourly = new int[24];
        foreach (var sum in sums) hourly[sum.Hour] += (int)sum.N;
        var scaled = sums.Select(sum => (KeyToDateOnly(sum.Day), sum.Hour, AlertEvent.LocalizeKind(sum.Kind), sum.N)).ToList();
        IReadOnlyList<PlateRead> plates; string stay; IReadOnlyList<CountBucket> genders, ages, byPlateColor;
        // With search words the summary tables cannot apply the text filter, so the plate, stay,
        // gender and age figures come from ReportBuilder over every matching event (limit
        // int.MaxValue).
        if (SearchText.FoldDiacritics(query.Words).Length > 0)
        {
            var period = ReportBuilder.BuildReport(ListEvents(query, int.MaxValue), query.From, query.To, title, Array.Empty<Detection2>(), now, query.Window, null);
            plates = period.Plates; stay = period.AverageStay; genders = period.Genders; ages = period.Ages; byPlateColor = period.ByPlateColor;
        }
        else
        {
            var vehicles = VehicleSummaries(query);
            plates = vehicles.Select(v => new PlateRead(v.Plate, v.Kind, v.Visits, v.Last.ToString(Messages.ann(), CultureInfo.InvariantCulture),
                v.Stays > 0 ? Messages.aSw() + LabelFormatter.FormatDuration(TimeSpan.FromSeconds(v.StaySeconds / v.Stays)) : Messages.aW(), v.Color)).ToList();
            byPlateColor = Tally(vehicles.Select(v => (v.Color, (long)v.Visits)));
            var stays = vehicles.Sum(v => v.Stays);
            // The overall average is weighted by the flagged stays of all vehicles, not by an
            // average of per-plate averages.
            stay = stays == 0 ? Messages.aW() : LabelFormatter.FormatDuration(TimeSpan.FromSeconds(vehicles.Sum(v => v.StaySeconds) / stays));
            var faces = FaceCounts(query);
            genders = Tally(faces.Select(f => (f.Gender, f.N)));
            ages = Tally(faces.Select(f => (f.Age, f.N)));
        }
        // Trend covers 28 days: From is moved to To minus 27 days, and To is kept, so both ends
        // are included.
        var trend = Sums(query with { From = query.To.AddDays(-27) }).Select(sum => (KeyToDateOnly(sum.Day), sum.Hour, AlertEvent.LocalizeKind(sum.Kind), sum.N));
        var byKind = sums.GroupBy(sum => sum.Kind).ToDictionary(g => g.Key, g => (int)g.Sum(sum => sum.N));
        return new SummaryReport(query.From, query.To, title, now, samples,
            Tally(sums.Select(s => (AlertEvent.LocalizeKind(s.Kind), s.N))), Tally(sums.Select(s => (s.Shown, s.N))),
            Tally(sums.Where(s => s.ClassId >= 0).Select(s => (DetectionClasses.GetLabel(s.ClassId), s.N))), Tally(sums.Select(s => (CounterStore.NormalizeDirection(s.Direction), s.N))),
            hourly, plates, stay, genders, ages, ReportBuilder.SummarizeDays(trend, query.To.AddDays(1), DateOnly.FromDateTime(now)))
        {
            Window = query.Window,
            ByDay = sums.GroupBy(s => s.Day).OrderBy(g => g.Key).Select(g => new CountBucket(KeyToDateOnly(g.Key).ToString(Messages.iU(), CultureInfo.InvariantCulture), (int)g.Sum(s => s.N))).ToList(),
            Counting = counting ?? Array.Empty<CountEntry>(),
            ByPlateColor = byPlateColor,
            ByCameraKind = sums.GroupBy(s => (s.Shown, AlertEvent.LocalizeKind(s.Kind), s.ClassId >= 0 ? DetectionClasses.GetLabel(s.ClassId) : Messages.aW()))
                .Select(g => new CameraKindCount(g.Key.Item1, g.Key.Item2, g.Key.Item3, (int)g.Sum(s => s.N))).ToList(),
            TimelineFromSums = ReportBuilder.BuildDaySummary(scaled, query.From, query.To),
            HoursFromSums = ReportBuilder.BuildHourOfDayChart(scaled),
            Sums = sums,
            TotalFromSums = (int)Math.Min(int.MaxValue, sums.Sum(s => s.N)),
            AlarmsFromSums = byKind.Where(kv => AlertEvent.IsCustomKind(kv.Key)).Sum(kv => kv.Value),
            KindsFromSums = byKind,
        };
    }

    /// <summary>
    /// Drops empty names, sums each name's counts into an int, and orders buckets by count
    /// descending, then by name using the current culture.
    /// </summary>
    internal static IReadOnlyList<CountBucket> Tally(IEnumerable<(string, long)> items) => items.Where(i => i.Item1.Length > 0)
        .GroupBy(i => i.Item1).Select(g => new CountBucket(g.Key, (int)g.Sum(i => i.Item2))).OrderByDescending(b => b.Count).ThenBy(b => b.Name, StringComparer.CurrentCulture).ToList();

    /// <summary>
    /// One command is reused for every pair, with only the two parameter values changed, and all
    /// updates commit together.
    /// </summary>
    public void UpdateCameraNames(IReadOnlyDictionary<string, string> names)
    {
        if (names.Count == 0) return;
        WaitForFlush();
        lock (_writer)
        {
            using var transaction = _writer.BeginTransaction();
            using var command = _writer.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = Messages.HR();
            var key = command.Parameters.Add(Messages.gY(), SqliteType.Text);
            var name = command.Parameters.Add(Messages.Hr(), SqliteType.Text);
            foreach (var (id, value) in names)
            {
                key.Value = id; name.Value = value;
                command.ExecuteNonQuery();
            }
            transaction.Commit();
        }
    }

    public void ClearSeenLog()
    {
        WaitForFlush();
        lock (_writer) Execute(_writer, Messages.HS());
    }

    public long TotalEventCount()
    {
        WaitForFlush();
        lock (_writer) { using var command = _writer.CreateCommand(); command.CommandText = Messages.Hs(); return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture); }
    }

    public int CountRemovable(Guid camera, int channel, DateTime from, DateTime to)
    {
        WaitForFlush();
        lock (_writer)
        {
            using var command = _writer.CreateCommand();
            command.CommandText = Messages.HT();
            command.Parameters.AddWithValue(Messages.Ht(), Messages.bC());
            command.Parameters.AddWithValue(Messages.gV(), camera.ToString(Messages.df()));
            command.Parameters.AddWithValue(Messages.gv(), channel);
            command.Parameters.AddWithValue(Messages.HH(), from.Ticks);
            command.Parameters.AddWithValue(Messages.Hh(), to.Ticks);
            return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Selects the target rows first, optionally narrowed by id bounds. For each row it passes the
    /// same derived values that WriteBatch bound (day key, hour, upper-cased plate, parsed stay,
    /// face split) to the visit, plate and face statements, then deletes by id. Everything commits
    /// in one transaction, so keep both derivations identical.
    /// </summary>
    public int RemoveEvents(Guid camera, int channel, DateTime from, DateTime to, long? firstId = null, long? lastId = null)
    {
        WaitForFlush();
        lock (_writer)
        {
            using var transaction = _writer.BeginTransaction();
            var removed = new List<(long Id, Detection2 Event)>();
            using (var select = _writer.CreateCommand())
            {
                select.Transaction = transaction;
                select.CommandText = Messages.HU() + (firstId is null ? Messages.aW() : Messages.Hu()) + (lastId is null ? Messages.aW() : Messages.HV());
                select.Parameters.AddWithValue(Messages.Ht(), Messages.bC());
                select.Parameters.AddWithValue(Messages.gV(), camera.ToString(Messages.df()));
                select.Parameters.AddWithValue(Messages.gv(), channel);
                select.Parameters.AddWithValue(Messages.HH(), from.Ticks);
                select.Parameters.AddWithValue(Messages.Hh(), to.Ticks);
                if (firstId is { } first) select.Parameters.AddWithValue(Messages.Hv(), first);
                if (lastId is { } last) select.Parameters.AddWithValue(Messages.HW(), last);
                using var reader = select.ExecuteReader();
                while (reader.Read()) removed.Add((reader.GetInt64(0), ReadEvent(reader)));
            }
            foreach (var (id, item) in removed)
            {
                var day = DateToKey(item.At);
                ExecuteInTransaction(Messages.Hw(), [(Messages.HX(), day), (Messages.Hx(), item.At.Hour), (Messages.HY(), item.CameraName ?? Messages.aW()),
                    (Messages.gv(), item.Channel), (Messages.HM(), item.Kind ?? Messages.aW()), (Messages.Hy(), item.ClassId),
                    (Messages.HZ(), item.Direction ?? Messages.aW()), (Messages.gw(), item.Model ?? Messages.aW()), (Messages.gV(), item.Camera.ToString(Messages.df())),
                    (Messages.Hz(), item.Rule)], transaction);
                if (item.Kind == Messages.GF() && (item.Plate ?? Messages.aW()).Length > 0)
                {
                    var stay = ReportBuilder.ParseDuration(item.Stay ?? Messages.aW());
                    ExecuteInTransaction(Messages.hA(), [(Messages.Ht(), stay), (Messages.ha(), stay > 0 ? 1 : 0), (Messages.HX(), day), (Messages.HM(), LabelFormatter.ToUpperAlphanumeric(item.Plate)), (Messages.HY(), item.CameraName ?? Messages.aW())], transaction);
                }
                if (item.Kind == Messages.Gf() && (item.Attributes ?? Messages.aW()).Length > 0)
                {
                    var (gender, age) = ParseFaceAttributes(item.Attributes);
                    ExecuteInTransaction(Messages.hB(), [(Messages.HX(), day), (Messages.Hx(), item.At.Hour), (Messages.HY(), item.CameraName ?? Messages.aW()), (Messages.hb(), gender), (Messages.hC(), age)], transaction);
                }
                ExecuteInTransaction(Messages.hc(), [(Messages.gx(), id)], transaction);
                ExecuteInTransaction(Messages.hD(), [(Messages.gx(), id)], transaction);
            }
            // Three parameterless statements run once after all per-row steps, inside the same
            // transaction.
            ExecuteInTransaction(Messages.hd(), [], transaction);
            ExecuteInTransaction(Messages.hE(), [], transaction);
            ExecuteInTransaction(Messages.he(), [], transaction);
            transaction.Commit();
            return removed.Count;
        }
    }

    private void ExecuteInTransaction(string sql, (string, object)[] values, SqliteTransaction transaction)
    {
        using var command = _writer.CreateCommand(); command.Transaction = transaction; command.CommandText = sql;
        foreach (var (name, value) in values) command.Parameters.AddWithValue(name, value);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// The end bound is midnight after to, so the to day is included; one day from and to gives a
    /// 24 hour range. Each pass takes the writer lock and commits on its own, and the loop repeats
    /// until a delete removes nothing. Only the delete counts are returned.
    /// </summary>
    public int DeleteRange(DateOnly from, DateOnly to)
    {
        WaitForFlush();
        long fromTicks = from.ToDateTime(TimeOnly.MinValue).Ticks, toTicks = to.AddDays(1).ToDateTime(TimeOnly.MinValue).Ticks;
        var removed = 0;
        int deleted;
        do
        {
            lock (_writer)
            {
                using var transaction = _writer.BeginTransaction();
                using (var command = _writer.CreateCommand())
                {
                    command.Transaction = transaction;
                    command.Parameters.AddWithValue(Messages.HJ(), fromTicks);
                    command.Parameters.AddWithValue(Messages.gW(), toTicks);
                    command.CommandText = Messages.hF();
                    command.ExecuteNonQuery();
                }
                using var delete = _writer.CreateCommand();
                delete.Transaction = transaction;
                delete.Parameters.AddWithValue(Messages.HJ(), fromTicks);
                delete.Parameters.AddWithValue(Messages.gW(), toTicks);
                delete.CommandText = Messages.hf();
                deleted = delete.ExecuteNonQuery();
                transaction.Commit();
            }
            removed += deleted;
        }
        while (deleted != 0);
        // The three day-keyed tables are then cleared for the same range, using day keys instead
        // of ticks.
        lock (_writer)
            foreach (var table in new[] { Messages.hG(), Messages.hg(), Messages.hH() })
            {
                using var command = _writer.CreateCommand();
                command.CommandText = Messages.hh() + table + Messages.hI();
                command.Parameters.AddWithValue(Messages.hC(), DateOnlyToKey(from));
                command.Parameters.AddWithValue(Messages.Hp(), DateOnlyToKey(to));
                command.ExecuteNonQuery();
            }
        return removed;
    }

    /// <summary>Удаляет всё старше хранения; дата считается один раз, иначе за полночь срез колеблется между прогонами.</summary>
    public void PruneOlderThanDays(int days)
    {
        // Zero or negative retention does nothing.
        if (days <= 0) return;
        WaitForFlush();
        var cutoff = DateOnly.FromDateTime(DateTime.Now).AddDays(-days);
        // Event rows are compared against the ticks of midnight at the start of the cutoff day,
        // and the three day-keyed tables against that day's key.
        var cutoffTicks = cutoff.ToDateTime(TimeOnly.MinValue).Ticks;
        int deleted;
        do
        {
            lock (_writer)
            {
                using var transaction = _writer.BeginTransaction();
                using (var command = _writer.CreateCommand())
                {
                    command.Transaction = transaction;
                    command.Parameters.AddWithValue(Messages.gW(), cutoffTicks);
                    command.CommandText = Messages.hi();
                    command.ExecuteNonQuery();
                }
                using var delete = _writer.CreateCommand();
                delete.Transaction = transaction;
                delete.Parameters.AddWithValue(Messages.gW(), cutoffTicks);
                delete.CommandText = Messages.hJ();
                deleted = delete.ExecuteNonQuery();
                transaction.Commit();
            }
        } while (deleted != 0);
        lock (_writer)
            foreach (var table in new[] { Messages.hG(), Messages.hg(), Messages.hH() })
            {
                using var command = _writer.CreateCommand();
                command.CommandText = Messages.hh() + table + Messages.hj();
                command.Parameters.AddWithValue(Messages.HX(), DateOnlyToKey(cutoff));
                command.ExecuteNonQuery();
            }
    }

    /// <summary>
    /// The path is recorded only when no database file exists in the given folder.
    /// </summary>
    public void MarkMigrated(string folder)
    {
        WaitForFlush();
        var path = Path.Combine(folder, Messages.Go());
        if (File.Exists(path)) return;
        lock (_writer) { using var command = _writer.CreateCommand(); command.CommandText = Messages.hK(); command.Parameters.AddWithValue(Messages.hk(), path); command.ExecuteNonQuery(); }
    }

    /// <summary>
    /// Files are read in sorted name order, and each line is deserialized as one detection. Empty
    /// and malformed lines are skipped. Items are sorted by time and written through WriteBatch
    /// directly, so they bypass the queue and its counters. The folder is then renamed with a
    /// suffix, and a failed rename is ignored.
    /// </summary>
    private void ImportLegacyJson()
    {
        var folder = Path.Combine(_root, Messages.hL());
        if (!Directory.Exists(folder)) return;
        foreach (var file in Directory.GetFiles(folder, Messages.hl()).Order())
        {
            var items = new List<Detection2>();
            foreach (var line in File.ReadLines(file))
                try { if (line.Length > 0) { var item = JsonSerializer.Deserialize<Detection2>(line); if (item is not null) items.Add(item); } }
                catch (JsonException) { }
            foreach (var chunk in items.OrderBy(i => i.At).Chunk(BatchSize)) WriteBatch(chunk);
        }
        try { Directory.Move(folder, folder + Messages.hM()); } catch (IOException) { }
    }

    /// <summary>
    /// A second call returns at once. Flushing happens before _disposed is set, because
    /// WaitForFlush stops early once disposal is flagged. Completing the channel lets WriteLoop
    /// drain and exit. Taking each lock before disposing a connection lets running writes and
    /// queries finish first.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        WaitForFlush(TimeSpan.FromSeconds(5)); _disposed = true;
        _queue.Writer.TryComplete();
        try { _worker.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
        lock (_writer) { foreach (var command in new[] { _insertEvent, _insertSeen, _insertVisit, _insertPlate, _insertFace }) command?.Dispose(); _writer.Dispose(); }
        lock (_readLock) _reader.Dispose();
    }
}
