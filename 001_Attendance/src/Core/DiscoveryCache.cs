/*
 * Keeps camera annotation records in a single indented JSON file under a root directory, and
 * provides helpers to filter them and format them as text. Load and Save both sort by timestamp.
 * Save writes to a temporary file first and then swaps it in, keeping a backup of the previous
 * file.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Resources;

namespace Core;

public sealed class DiscoveryCache
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    private readonly string _path;

    /// <summary>
    /// The root is made absolute first, so later relative working-directory changes do not move the
    /// file.
    /// </summary>
    public DiscoveryCache(string root) => _path = Path.Combine(Path.GetFullPath(root), Messages.dO());

    public List<CameraAnnotation> Load()
    {
        // A missing file counts as an empty journal, not an error.
        if (!File.Exists(_path)) return new();
        try
        {
            // A JSON null becomes an empty list, and records with an empty Guid Id are silently
            // dropped.
            return (JsonSerializer.Deserialize<List<CameraAnnotation>>(File.ReadAllText(_path)) ?? new())
                .Where(static x => x.Id != Guid.Empty).OrderBy(static x => x.At).ToList();
        }
        catch (JsonException ex) { throw new InvalidDataException("Camera health journal is malformed.", ex); }
    }

    public void Save(IEnumerable<CameraAnnotation> records)
    {
        var ordered = records.OrderBy(static x => x.At).ToArray();
        // Validation runs on every record before anything is written to disk.
        foreach (var item in ordered) item.Validate();
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // Writing to a temporary file first means an interrupted write leaves the existing journal
        // in place. Replace then moves the old file to .bak.
        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(ordered, Options));
        if (File.Exists(_path)) File.Replace(tmp, _path, _path + ".bak");
        else File.Move(tmp, _path);
    }

    /// <summary>
    /// Both ends of the time range are inclusive, and camera and channel must match exactly.
    /// </summary>
    public static IReadOnlyList<CameraAnnotation> Filter(IEnumerable<CameraAnnotation> records, Guid camera, int channel, DateTime from, DateTime to) =>
        records.Where(x => x.Camera == camera && x.Channel == channel && x.At >= from && x.At <= to)
            .OrderBy(static x => x.At).ToArray();

    /// <summary>
    /// Produces a header line, a blank line, then one line per record in the order given, without
    /// re-sorting.
    /// </summary>
    public static string BuildReport(IReadOnlyList<CameraAnnotation> records, string title, DateTime from, DateTime to)
    {
        var builder = new StringBuilder();
        builder.AppendLine($"{title}{Messages.bI()}{from.ToString(Messages.dp(), CultureInfo.InvariantCulture)}{Messages.dQ()}{to.ToString(Messages.dp(), CultureInfo.InvariantCulture)}");
        builder.AppendLine();
        foreach (var item in records)
        {
            var offset = item.At - from;
            // Elapsed time is measured from the report start. For example, 90 minutes gives
            // TotalHours 1.5 and uses the first format, while 45 minutes gives 0.75 and uses the
            // second. A record before the start has a negative offset and also takes the second
            // branch.
            var elapsed = offset.TotalHours >= 1
                ? offset.ToString(Messages.dR(), CultureInfo.InvariantCulture)
                : offset.ToString(Messages.dq(), CultureInfo.InvariantCulture);
            builder.AppendLine($"{item.At.ToString(Messages.bL(), CultureInfo.InvariantCulture)}{Messages.dr()}{elapsed}{Messages.dS()}{(item.Note.Length > 0 ? item.Note : Messages.Bp())}{(item.By.Length > 0 ? Messages.bI() + item.By : Messages.aW())}");
        }
        return builder.ToString();
    }
}
