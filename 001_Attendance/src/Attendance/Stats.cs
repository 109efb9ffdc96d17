using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Core;
using Messages = Resources.Messages;
using SlotKey = (System.DateOnly Day, int Hour, System.Guid Camera, int Channel, int Rule, int ClassId, string Model);
namespace Attendance;

/// <summary>Persistent detection history kept in the indexed event store. On first use a
/// legacy flat file is folded into per-day JSON-lines archives (renamed afterwards so it is
/// never imported twice). Appenders serialize on one shared static lock across all
/// instances, since the archive is process-shared.</summary>
public sealed class EventJournal
{
    private static readonly object Gate = new(); // serialises the legacy migration across instances
    private static DateTime lastTrim = DateTime.MinValue; // sweep at most once per hour
    private static int KeepDays => RetentionSettings.Days;

    private readonly string root;

    public EventJournal(string root)
    {
        this.root = root;
        // The migration runs under the shared static lock, so instances created at the same time
        // do not import the legacy file twice.
        lock (Gate) MigrateLegacy();
    }

    public EventStore Store => EventStore.Open2(root);

    /// <summary>Archive dates.</summary>
    public IReadOnlyList<DateOnly> GetDays() => Store.ActiveDays();

    /// <summary>All events archived on <paramref name="day"/>, in reverse store order.</summary>
    public IReadOnlyList<Detection2> GetEvents(DateOnly day) =>
        Enumerable.Reverse(Store.ListEvents(EventQuery.ForDay(day), int.MaxValue)).ToList();

    /// <summary>Most recent events across all days, up to <paramref name="limit"/>.</summary>
    public IReadOnlyList<Detection2> GetRecent(int limit = 500) =>
        Store.Page(EventQuery.Ever, default((long, long)?), limit).Select(static t => t.Item2).ToList();

    /// <summary>Appends one event. At most hourly, prunes events older than the retention
    /// window from the store in the background.</summary>
    public void Record(Detection2 item)
    {
        Store.Enqueue(item);
        // A retention of zero or less disables pruning.
        if (DateTime.Now - lastTrim > TimeSpan.FromHours(1) && KeepDays > 0)
        {
            // The store and retention values are captured before the task runs, so the job works
            // on the values taken at this moment.
            EventStore store = Store;
            int days = KeepDays;
            // The stamp is set before the background job starts, so later calls within the hour do
            // not queue another prune.
            lastTrim = DateTime.Now;
            _ = Task.Run(() =>
            {
                try { store.PruneOlderThanDays(days); }
                catch (Exception ex) when (ex is Microsoft.Data.Sqlite.SqliteException or IOException or ObjectDisposedException) { }
            });
        }
    }

    /// <summary>Updates the camera names recorded in the store.</summary>
    public void SaveMetadata(IReadOnlyDictionary<string, string> members) => Store.UpdateCameraNames(members);

    public void Compact() => Store.ClearSeenLog();

    /// <summary>Folds the legacy flat file into per-day JSON-lines archives (one-shot;
    /// renamed afterwards so it never re-imports).</summary>
    private void MigrateLegacy()
    {
        var legacyFile = Path.Combine(root, Messages.Ne());
        if (!File.Exists(legacyFile)) return;
        try
        {
            var items = JsonSerializer.Deserialize<List<Detection2>>(File.ReadAllText(legacyFile)) ?? new();
            var dir = Path.Combine(root, Messages.hL());
            Directory.CreateDirectory(dir);
            // Events are grouped by the calendar date of At, giving one archive file per day.
            foreach (var group in items.GroupBy(static i => DateOnly.FromDateTime(i.At)))
            {
                // Each day's archive receives its lines in time order, with model names
                // normalized.
                File.AppendAllLines(Path.Combine(dir, group.Key.ToString(Messages.NF(), CultureInfo.InvariantCulture) + Messages.Nf()),
                    group.OrderBy(static i => i.At).Select(static i => JsonSerializer.Serialize(ModelNormalizer.NormalizeModel(i))));
            }
            // The rename is what keeps the next startup from importing the file again.
            File.Move(legacyFile, legacyFile + Messages.NG(), overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
    }
}
/// <summary>Durable statistics sample: one hourly counter for one (camera, channel, rule,
/// class, model) slice. Forward = IN, Backward = OUT.</summary>
public sealed record CameraHourRecord(DateOnly Day, int Hour, Guid Camera, int Channel, string CameraName, int Rule, int ClassId, int Forward, int Backward, string Model = "");
/// <summary>Aggregator for <see cref="CameraHourRecord"/>: counters are kept in RAM and
/// persisted to one JSON file on demand, pruned to the retention window.</summary>
public sealed class CounterStore
{
    private static int KeepDays => RetentionSettings.Days;

    private readonly string file;
    private readonly object gate = new();
    private Dictionary<SlotKey, CameraHourRecord>? loaded; // loaded once, updated in RAM
    private bool dirty;

    public CounterStore(string root) => file = Path.Combine(root, Messages.Nh());

    /// <summary>Maps the IN/OUT direction markers to their display form; anything else is returned unchanged.</summary>
    public static string NormalizeDirection(string direction)
    {
        if (direction == Messages.IN()) return Messages.NI();
        if (direction == Messages.Mn()) return Messages.Ni();
        return direction;
    }

    private Dictionary<SlotKey, CameraHourRecord> Load()
    {
        if (loaded is not null) return loaded;
        List<CameraHourRecord> list = new();
        try
        {
            // An unreadable or malformed file leaves the store empty, and the next persist then
            // replaces that file.
            if (File.Exists(file))
                list = JsonSerializer.Deserialize<List<CameraHourRecord>>(File.ReadAllText(file)) ?? new();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        // KeyOf resolves the model name, so stored rows that differ only in model spelling fall
        // into one bucket and are summed.
        return loaded = list.GroupBy(KeyOf)
            .ToDictionary(static g => g.Key, static g => g.Aggregate(static (a, b) =>
        {
            // Rows sharing a bucket are merged: counters add.
            return a with { Forward = a.Forward + b.Forward, Backward = a.Backward + b.Backward };
        }));
    }

    private static SlotKey KeyOf(CameraHourRecord s) =>
        (s.Day, s.Hour, s.Camera, s.Channel, s.Rule, s.ClassId, ModelNormalizer.ResolveModelName(s.Model));

    public void RecordEvent(Guid camera, int channel, string cameraName, AlertEvent d, DateTime at, string model = "")
    {
        lock (gate)
        {
            Dictionary<SlotKey, CameraHourRecord> store = Load();
            SlotKey key = (DateOnly.FromDateTime(at), at.Hour, camera, channel, d.Rule, d.ClassId, ModelNormalizer.ResolveModelName(model));
            CameraHourRecord v = store.GetValueOrDefault(key)
                ?? new CameraHourRecord(key.Day, key.Hour, camera, channel, cameraName, d.Rule, d.ClassId, 0, 0, model);
            // Any direction other than IN counts toward Backward. The latest camera name
            // overwrites the stored one.
            CameraHourRecord next = d.Direction == Messages.IN()
                ? v with { Forward = v.Forward + 1, CameraName = cameraName }
                : v with { Backward = v.Backward + 1, CameraName = cameraName };
            store[key] = next;
            dirty = true;
        }
    }

    /// <summary>All rows recorded on <paramref name="day"/>.</summary>
    public IReadOnlyList<CameraHourRecord> GetRecordsForDay(DateOnly day)
    {
        lock (gate) return Load().Values.Where(s => s.Day == day).ToList();
    }

    /// <summary>Sums the counters of one camera, channel and rule on <paramref name="day"/>,
    /// optionally only rows from one model.</summary>
    public (int Forward, int Backward) CountEvents(Guid camera, int channel, int rule, DateOnly day, string? model = null)
    {
        lock (gate)
        {
            List<CameraHourRecord> v = Load().Values.Where(s => s.Day == day && s.Camera == camera
                && s.Channel == channel && s.Rule == rule && (model is null || Normalize(s.Model) == model)).ToList();
            return (v.Sum(static s => s.Forward), v.Sum(static s => s.Backward));
        }
    }

    /// <summary>Drops rows outside the retention window counted from <paramref name="today"/>
    /// and writes the counters to the store file, if anything changed.</summary>
    public void PruneAndPersist(DateOnly today)
    {
        lock (gate)
        {
            // When loaded is null, nothing has been read or recorded, so there is nothing to
            // write.
            if (!dirty || loaded is null) return;
            // A retention of zero or less keeps everything. With 7 days and today as day 10, rows
            // from days 4 to 10 survive.
            List<CameraHourRecord> kept = loaded.Values.Where(s => KeepDays <= 0 || s.Day > today.AddDays(-KeepDays))
                .OrderBy(static s => s.Day).ThenBy(static s => s.Hour).ToList();
            // Rebuilding the dictionary from the kept rows drops pruned rows from memory as well
            // as from disk.
            loaded = kept.ToDictionary(KeyOf);
            // Writing to a side file and then moving it over the target means the store file is
            // replaced whole rather than left half-written.
            string tmp = file + Messages.dd();
            File.WriteAllText(tmp, JsonSerializer.Serialize(kept, Options));
            File.Move(tmp, file, overwrite: true);
            dirty = false;
        }
    }

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = false };

    private static string Normalize(string? model) => model ?? Messages.aW();
}
/// <summary>Decodes raw detector outputs (per-candidate class logits and centre-based
/// boxes) into detections, then applies overlap suppression.</summary>
public static class DetectionDecoder
{
    public static IReadOnlyList<Detection> DecodeDetections(ReadOnlySpan<float> scores, ReadOnlySpan<float> boxes, int count, int classCount, double minConfidence, double overlapThreshold = 0.45)
    {
        List<Detection> found = new();
        for (int i = 0; i < count; i++)
        {
            // Stops early when either buffer holds fewer candidates than count implies, since each
            // candidate needs classCount scores and four box values.
            if ((i + 1) * classCount > scores.Length || (i + 1) * 4 > boxes.Length) break;
            int best = -1;
            float bestScore = float.NegativeInfinity;
            for (int c = 0; c < classCount; c++)
            {
                // Only known classes compete, so if none of them is known, best stays -1 and the
                // candidate is skipped.
                if (DetectionClasses.IsKnownClass(c) && scores[i * classCount + c] > bestScore)
                {
                    bestScore = scores[i * classCount + c];
                    best = c;
                }
            }
            if (best < 0) continue;
            // The best class score is treated as a logit and mapped through the logistic function
            // before the threshold check: a score of 0 gives 0.5 and a score of 2 gives about
            // 0.881.
            double confidence = 1d / (1d + Math.Exp(-bestScore));
            if (confidence < minConfidence) continue;
            double centerX = boxes[i * 4];
            double centerY = boxes[i * 4 + 1];
            double width = boxes[i * 4 + 2];
            double height = boxes[i * 4 + 3];
            // Boxes are centre-based in the 0..1 frame and are clipped to it. For example, a
            // centre of 0.95 with width 0.2 gives left 0.85 and right 1.0, a width of 0.15.
            double left = Math.Clamp(centerX - width / 2d, 0d, 1d);
            double top = Math.Clamp(centerY - height / 2d, 0d, 1d);
            double right = Math.Clamp(centerX + width / 2d, 0d, 1d);
            double bottom = Math.Clamp(centerY + height / 2d, 0d, 1d);
            // Drops slivers under 0.003 on either side after clipping, including boxes lying
            // entirely outside the frame, which collapse to zero width.
            if (right - left < 0.003 || bottom - top < 0.003) continue;
            found.Add(new Detection(best, confidence, new BoundingBox(left, top, right - left, bottom - top)));
        }
        return Detector.Suppress(found, overlapThreshold);
    }
}
/// <summary>Suppresses repeated reports: a detection counts as a duplicate of a kept one
/// when their boxes overlap by at least <see cref="OverlapThreshold"/> and both carry the
/// same parsed labels. Kept reports expire after <see cref="DuplicateWindow"/>.</summary>
public sealed class DuplicateFilter
{
    /// <summary>Box overlap at or above which two detections count as the same one.</summary>
    public const double OverlapThreshold = 0.6;
    /// <summary>How long a kept report suppresses repeats.</summary>
    public static readonly TimeSpan DuplicateWindow = TimeSpan.FromSeconds(30);
    private readonly List<(DateTime Time, BoundingBox Box, string Label, string Source)> kept = new();

    /// <summary>True if the detection matches a kept report (caller skips publishing);
    /// otherwise records it. Reports older than <see cref="DuplicateWindow"/> are dropped first.</summary>
    public bool IsDuplicate(DateTime at, BoundingBox box, string key)
    {
        // Expired reports are removed first, so they can neither match nor pile up.
        kept.RemoveAll(r => at - r.Time > DuplicateWindow);
        var (label, source) = ParseKey(key);
        // A label of length zero never counts as a duplicate, and such a detection is always
        // recorded.
        if (kept.Any(r => r.Box.IntersectionOverUnion(box) >= OverlapThreshold && r.Label == label && r.Source == source && label.Length > 0)) return true;
        kept.Add((at, box, label, source));
        return false;
    }

    /// <summary>Splits a target list into (Label, Source): the label is the first person-class
    /// entry; the source is the first prefixed entry naming a known color, else the first
    /// prefixed entry.</summary>
    public static (string Label, string Source) ParseKey(string key)
    {
        string[] names = key.Split(Messages.bI(), StringSplitOptions.TrimEntries);
        string label = names.FirstOrDefault(static s => s == Messages.gt() || s == Messages.gU()) ?? Messages.aW();
        string? known = names.FirstOrDefault(static s => s.StartsWith(Messages.asM(), StringComparison.Ordinal)
            && ColorClassifier.ColorNames.Contains(s.Substring(3)));
        // If no prefixed entry names a known color, the first prefixed entry serves as the source.
        string prefixed = names.FirstOrDefault(static s => s.StartsWith(Messages.asM(), StringComparison.Ordinal)) ?? Messages.aW();
        return (label, known ?? prefixed);
    }
}
