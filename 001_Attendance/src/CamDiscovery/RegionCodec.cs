/*
 * Converts rectangular regions on a 0..1000 grid to and from device formats: a semicolon- and
 * comma-separated text list, JSON slot arrays on an 8191 grid, XML polygon lists in mask pixels,
 * and corner points in the -1..1 range. All numeric conversion goes through Rescale or the
 * Normalize and Denormalize helpers. Each write method first reads the current content back with
 * its matching parser and returns without changes when the result already equals the requested
 * regions.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Messages = Resources.Messages;

namespace CamDiscovery;

/// <summary>
/// Converts regions on the 0..1000 grid to and from the text, JSON and XML forms that devices use.
/// </summary>
public static class RegionCodec
{
    public const int Scale = 1000;
    public const int PointCount = 4;
    private const int JsonScale = 8191;
    private const int MinSpan = 2;

    /// <summary>
    /// Reads the maximum region count from an attribute on the host child, falling back to 4 when
    /// it is missing, not an integer, zero or below, or above 16.
    /// </summary>
    public static int ParseMaxCount(XElement settings)
    {
        if (!int.TryParse(FindChild(settings, Messages.ahH())?.Attribute(Messages.ahh())?.Value,
            NumberStyles.Integer, CultureInfo.InvariantCulture, out var max) || max <= 0 || max > 16)
        {
            return 4;
        }
        return max;
    }

    public static string FormatRegions(IEnumerable<ColumnEntry> regions)
    {
        return string.Join(Messages.ahC(),
            regions.Select(static r => string.Join(Messages.GE(), r.Left, r.Top, r.Right, r.Bottom)));
    }

    /// <summary>
    /// An empty string gives an empty list. Any bad part throws for the whole input. Example:
    /// "0,0,500,500;100,100,50,200" throws, because the second part has right 50 not greater than
    /// left 100.
    /// </summary>
    public static List<ColumnEntry> ParseRegions(string text)
    {
        var result = new List<ColumnEntry>();
        foreach (var part in text.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            // Unparseable numbers become -1 so that the range check below rejects them.
            var values = part.Split(',')
                .Select(static s => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : -1)
                .ToArray();
            if (values.Length != 4 ||
                values.Any(static n => n < 0 || n > Scale) ||
                values[2] <= values[0] ||
                values[3] <= values[1])
            {
                throw new ArgumentException(Messages.ahI());
            }
            result.Add(new ColumnEntry(values[0], values[1], values[2], values[3]));
        }
        return result;
    }

    /// <summary>
    /// Clamps into 0..fromScale before scaling, and Math.Round rounds halves to even. Example: 500
    /// to the JSON grid gives 4095.5, which rounds to 4096, and 4096 back gives 500.06, which
    /// rounds to 500.
    /// </summary>
    private static int Rescale(int value, int fromScale, int toScale)
    {
        return (int)Math.Round((double)Math.Clamp(value, 0, fromScale) * toScale / fromScale);
    }

    public static List<ColumnEntry> ReadJsonRegions(JsonArray slots)
    {
        // Only non-null slots whose ahj flag is true and whose coordinate array has exactly four
        // entries count. Null coordinate values read as 0.
        return slots
            .Where(static n => n != null &&
                (n[Messages.ahj()]?.GetValue<bool>() ?? false) &&
                n[Messages.ahJ()] is JsonArray { Count: 4 })
            .Select(static n => n![Messages.ahJ()]!.AsArray().Select(static v => ((int?)v).GetValueOrDefault()).ToArray())
            .Select(static a => new ColumnEntry(
                Rescale(a[0], JsonScale, Scale),
                Rescale(a[1], JsonScale, Scale),
                Rescale(a[2], JsonScale, Scale),
                Rescale(a[3], JsonScale, Scale)))
            .ToList();
    }

    public static void WriteJsonRegions(JsonArray slots, IReadOnlyList<ColumnEntry> regions)
    {
        if (regions.Count > slots.Count)
        {
            // More regions than slots cannot be written, because slots are never added.
            throw new ArgumentException($"{Messages.ahi()}{slots.Count}{Messages.uY()}");
        }
        if (ReadJsonRegions(slots).SequenceEqual(regions))
        {
            return;
        }
        // Non-object slots are skipped, but the index still advances, so region i always targets
        // slot position i.
        for (var i = 0; i < slots.Count; i++)
        {
            if (slots[i] is not JsonObject slot)
            {
                continue;
            }
            // Unused slots keep their old coordinates and are only marked off through the flag.
            var used = i < regions.Count;
            if (used)
            {
                slot[Messages.ahJ()] = new JsonArray(
                    Rescale(regions[i].Left, Scale, JsonScale),
                    Rescale(regions[i].Top, Scale, JsonScale),
                    Rescale(regions[i].Right, Scale, JsonScale),
                    Rescale(regions[i].Bottom, Scale, JsonScale));
            }
            slot[Messages.ahj()] = used;
            // The second flag is updated only when the slot already has it and is never added.
            if (slot.ContainsKey(Messages.ahK()))
            {
                slot[Messages.ahK()] = used;
            }
        }
    }

    /// <summary>
    /// True only for a non-empty array in which every element is an object holding both the OM flag
    /// key and the coordinate key. An empty array or any other node gives false.
    /// </summary>
    public static bool IsMarkedArray(JsonNode node)
    {
        if (node is JsonArray array && array.Count > 0)
        {
            return array.All(static n => n is JsonObject o &&
                o.ContainsKey(Messages.OM()) &&
                o.ContainsKey(Messages.ahJ()));
        }
        return false;
    }

    /// <summary>
    /// Same selection as ReadJsonRegions, but keyed on the OM flag instead of ahj.
    /// </summary>
    public static List<ColumnEntry> ReadJsonRegionsByFlag(JsonArray slots)
    {
        return slots
            .Where(static n => n != null &&
                (n[Messages.OM()]?.GetValue<bool>() ?? false) &&
                n[Messages.ahJ()] is JsonArray { Count: 4 })
            .Select(static n => n![Messages.ahJ()]!.AsArray().Select(static v => ((int?)v).GetValueOrDefault()).ToArray())
            .Select(static a => new ColumnEntry(
                Rescale(a[0], JsonScale, Scale),
                Rescale(a[1], JsonScale, Scale),
                Rescale(a[2], JsonScale, Scale),
                Rescale(a[3], JsonScale, Scale)))
            .ToList();
    }

    public static void WriteJsonRegionsByFlag(JsonArray slots, IReadOnlyList<ColumnEntry> regions)
    {
        if (regions.Count > slots.Count)
        {
            throw new ArgumentException($"{Messages.ahi()}{slots.Count}{Messages.uY()}");
        }
        if (ReadJsonRegionsByFlag(slots).SequenceEqual(regions))
        {
            return;
        }
        for (var i = 0; i < slots.Count; i++)
        {
            if (slots[i] is not JsonObject slot)
            {
                continue;
            }
            var used = i < regions.Count;
            if (used)
            {
                slot[Messages.ahJ()] = new JsonArray(
                    Rescale(regions[i].Left, Scale, JsonScale),
                    Rescale(regions[i].Top, Scale, JsonScale),
                    Rescale(regions[i].Right, Scale, JsonScale),
                    Rescale(regions[i].Bottom, Scale, JsonScale));
            }
            slot[Messages.OM()] = used;
        }
    }

    /// <summary>
    /// Points use -1..1 with Y growing upward, so the largest Y becomes Top. An empty list throws
    /// from Min.
    /// </summary>
    public static ColumnEntry GetBounds(IReadOnlyList<(double X, double Y)> points)
    {
        return new ColumnEntry(
            NormalizeX(points.Min(static p => p.X)),
            NormalizeY(points.Max(static p => p.Y)),
            NormalizeX(points.Max(static p => p.X)),
            NormalizeY(points.Min(static p => p.Y)));
    }

    /// <summary>
    /// Corners come out clockwise on screen, starting top-left. Example: Left 250 and Top 250 give
    /// (-0.5, 0.5).
    /// </summary>
    public static (double X, double Y)[] GetCorners(ColumnEntry region)
    {
        return
        [
            (DenormalizeX(region.Left), DenormalizeY(region.Top)),
            (DenormalizeX(region.Right), DenormalizeY(region.Top)),
            (DenormalizeX(region.Right), DenormalizeY(region.Bottom)),
            (DenormalizeX(region.Left), DenormalizeY(region.Bottom)),
        ];
    }

    /// <summary>
    /// Both strings go through ParseRegions, so malformed text throws. Regions are compared in
    /// order, and each coordinate may differ by at most 5 grid units.
    /// </summary>
    public static bool AreSimilar(string first, string second)
    {
        var firstRegions = ParseRegions(first);
        var secondRegions = ParseRegions(second);
        if (firstRegions.Count == secondRegions.Count)
        {
            return firstRegions.Zip(secondRegions).All(static p =>
                Math.Abs(p.First.Left - p.Second.Left) <= 5 &&
                Math.Abs(p.First.Top - p.Second.Top) <= 5 &&
                Math.Abs(p.First.Right - p.Second.Right) <= 5 &&
                Math.Abs(p.First.Bottom - p.Second.Bottom) <= 5);
        }
        return false;
    }

    /// <summary>
    /// Matches on local name only, so elements from any namespace are found. A null parent gives
    /// null.
    /// </summary>
    private static XElement? FindChild(XElement? parent, string name)
    {
        if (parent == null)
        {
            return null;
        }
        return parent.Elements().FirstOrDefault(e => e.Name.LocalName == name);
    }

    /// <summary>
    /// Missing, unparseable or non-positive dimensions fall back to 704 by 576.
    /// </summary>
    private static (int Width, int Height) ReadMaskDims(XElement mask)
    {
        var dims = FindChild(mask, Messages.ahk());
        return (
            int.TryParse(FindChild(dims, Messages.ahL())?.Value, out var width) && width > 0 ? width : 704,
            int.TryParse(FindChild(dims, Messages.ahl())?.Value, out var height) && height > 0 ? height : 576);
    }

    public static List<ColumnEntry> ParseXmlRegions(XElement settings)
    {
        var (maskWidth, maskHeight) = ReadMaskDims(settings);
        var result = new List<ColumnEntry>();
        // When the show-all value is set, hidden items are read as well.
        var showAll = FindChild(settings, Messages.nx())?.Value == Messages.ck();
        var host = FindChild(settings, Messages.ahH());
        foreach (var item in host?.Elements().Where(static e => e.Name.LocalName == Messages.ahO()) ?? [])
        {
            if (!showAll && FindChild(item, Messages.nx())?.Value == Messages.cJ())
            {
                continue;
            }
            // A point missing a coordinate reads it as 0.
            var points = FindChild(item, Messages.ahM())?.Elements()
                .Select(static p => (
                    x: int.TryParse(FindChild(p, Messages.ahN())?.Value, out var px) ? px : 0,
                    y: int.TryParse(FindChild(p, Messages.ahn())?.Value, out var py) ? py : 0))
                .ToArray() ?? [];
            if (points.Length < 3)
            {
                continue;
            }
            // Spans of MinSpan or less are dropped. This also drops the 1-pixel placeholders that
            // WriteXmlRegions adds.
            if (points.Max(static p => p.x) - points.Min(static p => p.x) <= MinSpan ||
                points.Max(static p => p.y) - points.Min(static p => p.y) <= MinSpan)
            {
                continue;
            }
            // Mask Y counts from the bottom, so it is flipped. Example: with height 576 and Y from
            // 100 to 476, Top is Rescale(100) = 174 and Bottom is Rescale(476) = 826.
            result.Add(new ColumnEntry(
                Rescale(points.Min(static p => p.x), maskWidth, Scale),
                Rescale(maskHeight - points.Max(static p => p.y), maskHeight, Scale),
                Rescale(points.Max(static p => p.x), maskWidth, Scale),
                Rescale(maskHeight - points.Min(static p => p.y), maskHeight, Scale)));
        }
        return result;
    }

    public static void WriteXmlRegions(XElement settings, IReadOnlyList<ColumnEntry> regions)
    {
        var maxCount = ParseMaxCount(settings);
        if (regions.Count > maxCount)
        {
            throw new ArgumentException($"{Messages.ux()}{maxCount}{Messages.uY()}");
        }
        if (ParseXmlRegions(settings).SequenceEqual(regions))
        {
            return;
        }
        var (maskWidth, maskHeight) = ReadMaskDims(settings);
        var ns = settings.Name.Namespace;
        // A missing host is created in the settings element's namespace so that the new children
        // match it.
        var host = FindChild(settings, Messages.ahH());
        if (host == null)
        {
            host = new XElement(ns + Messages.ahH());
            settings.Add(host);
        }
        // Records the highest existing item index, with unparseable indices counted as 0, so the
        // later padding keeps that many items.
        var existingCount = host.Elements()
            .Where(static e => e.Name.LocalName == Messages.ahO())
            .Select(static e => int.TryParse(FindChild(e, Messages.G())?.Value, out var index) ? index : 0)
            .DefaultIfEmpty(0)
            .Max();
        // All children and the count attribute are removed, then items are rebuilt from scratch
        // with indices starting at 1.
        host.RemoveNodes();
        host.Attribute(Messages.ahh())?.Remove();
        for (var i = 0; i < regions.Count; i++)
        {
            var region = regions[i];
            var left = Rescale(region.Left, Scale, maskWidth);
            var right = Rescale(region.Right, Scale, maskWidth);
            // Converts back to bottom-origin mask Y. Example: Top 0 gives maskHeight.
            var top = maskHeight - Rescale(region.Top, Scale, maskHeight);
            var bottom = maskHeight - Rescale(region.Bottom, Scale, maskHeight);
            host.Add(BuildItem(i + 1, true,
            [
                BuildPoint(left, bottom),
                BuildPoint(left, top),
                BuildPoint(right, top),
                BuildPoint(right, bottom),
            ]));
        }
        // Pads up to the previous highest index, capped at 16, with hidden 1-by-1 placeholder
        // items.
        for (var i = regions.Count + 1; i <= Math.Min(existingCount, 16); i++)
        {
            host.Add(BuildItem(i, false,
            [
                BuildPoint(0, 1),
                BuildPoint(0, 0),
                BuildPoint(1, 0),
                BuildPoint(1, 1),
            ]));
        }

        // These local builders capture ns so that every new element shares the settings namespace.
        XElement BuildPoint(int x, int y)
        {
            return new XElement(ns + Messages.ahm(),
                new XElement(ns + Messages.ahN(), x),
                new XElement(ns + Messages.ahn(), y));
        }

        XElement BuildItem(int index, bool visible, XElement[] points)
        {
            return new XElement(ns + Messages.ahO(),
                new XElement(ns + Messages.G(), index),
                new XElement(ns + Messages.nx(), visible ? Messages.ck() : Messages.cJ()),
                new XElement(ns + Messages.ahM(), points));
        }
    }

    /// <summary>
    /// Maps -1..1 onto 0..1000 after clamping. Example: 0 gives 500, and -1.2 clamps to 0.
    /// </summary>
    internal static int NormalizeX(double x)
    {
        return (int)Math.Round(Math.Clamp((x + 1d) / 2d, 0d, 1d) * Scale);
    }

    /// <summary>
    /// Inverts the axis so that Y 1 maps to 0, the top.
    /// </summary>
    internal static int NormalizeY(double y)
    {
        return (int)Math.Round(Math.Clamp((1d - y) / 2d, 0d, 1d) * Scale);
    }

    /// <summary>
    /// Results are rounded to 4 decimal places.
    /// </summary>
    internal static double DenormalizeX(int x)
    {
        return Math.Round(x * 2d / Scale - 1d, 4);
    }

    internal static double DenormalizeY(int y)
    {
        return Math.Round(1d - y * 2d / Scale, 4);
    }
}
