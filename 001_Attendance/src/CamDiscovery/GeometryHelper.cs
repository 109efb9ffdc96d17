using System.Globalization;
using System.Text.Json.Nodes;

namespace CamDiscovery;

/// <summary>
/// Points of a picture in normalized units (0..1 on each axis). A segment is written as
/// "x1,y1,x2,y2" with invariant numbers; JSON points are [x, y] on the device's 0..8191 grid.
/// </summary>
public static class GeometryHelper
{
    private const double JsonScale = 8191d;

    public readonly record struct NormalizedPoint(double X, double Y);

    public static string FormatRegion(NormalizedPoint start, NormalizedPoint end) =>
        string.Join(",", new[] { start.X, start.Y, end.X, end.Y }.Select(v => Math.Round(v, 4).ToString(CultureInfo.InvariantCulture)));

    /// <summary>Null unless the text holds four numbers, each within 0..1.</summary>
    public static (NormalizedPoint, NormalizedPoint)? ParseSegment(string? text)
    {
        var parts = (text ?? "").Split(',', StringSplitOptions.TrimEntries);
        var values = new double[4];
        if (parts.Length != 4) return null;
        for (var i = 0; i < 4; i++)
        {
            if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]) || values[i] is < 0 or > 1) return null;
        }
        return (new NormalizedPoint(values[0], values[1]), new NormalizedPoint(values[2], values[3]));
    }

    /// <summary>A pixel position on a width x height picture, clamped into the picture.</summary>
    public static NormalizedPoint Normalize(double x, double y, double width, double height) =>
        new(Clamp(x / width), Clamp(y / height));

    public static NormalizedPoint ParsePoint(JsonArray point) =>
        new(Clamp(Number(point, 0) / JsonScale), Clamp(Number(point, 1) / JsonScale));

    public static (int, int) ToPixel(NormalizedPoint point, double width, double height) =>
        ((int)Math.Round(point.X * width), (int)Math.Round(point.Y * height));

    public static void WritePoint(JsonArray target, NormalizedPoint point)
    {
        var values = new[] { (int)Math.Round(point.X * JsonScale), (int)Math.Round(point.Y * JsonScale) };
        for (var i = 0; i < 2; i++)
        {
            if (i < target.Count) target[i] = values[i];
            else target.Add(values[i]);
        }
    }

    /// <summary>A device position on the -1..1 plane (y pointing up) as a normalized point.</summary>
    public static NormalizedPoint FromCoordinates(double x, double y) => new(Clamp((x + 1d) / 2d), Clamp((1d - y) / 2d));

    public static (double X, double Y) ToCoordinates(NormalizedPoint point) => (point.X * 2d - 1d, 1d - point.Y * 2d);

    /// <summary>A named corner as a point; any other name is the picture's centre.</summary>
    public static NormalizedPoint FromPreset(string name) =>
        Corners().FirstOrDefault(c => c.Name == name) is { Name: not null } corner ? corner.Point : new NormalizedPoint(0.5, 0.5);

    /// <summary>The listed corner nearest to the point; the first option when none of them is a corner.</summary>
    public static string ToPreset(NormalizedPoint point, string[] options)
    {
        var listed = Corners().Where(c => options.Contains(c.Name)).ToArray();
        if (listed.Length == 0) return options.FirstOrDefault() ?? Resources.Messages.aW();
        return listed.MinBy(c => Math.Pow(c.Point.X - point.X, 2) + Math.Pow(c.Point.Y - point.Y, 2)).Name;
    }

    private static (string Name, NormalizedPoint Point)[] Corners() =>
    [
        (Resources.Messages.CornerUpperLeft(), new NormalizedPoint(0, 0)),
        (Resources.Messages.CornerUpperRight(), new NormalizedPoint(1, 0)),
        (Resources.Messages.CornerLowerLeft(), new NormalizedPoint(0, 1)),
        (Resources.Messages.CornerLowerRight(), new NormalizedPoint(1, 1)),
    ];

    private static double Number(JsonArray point, int index) =>
        point.Count > index && double.TryParse(point[index]?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0;

    private static double Clamp(double value) => double.IsFinite(value) ? Math.Clamp(value, 0d, 1d) : 0;
}
