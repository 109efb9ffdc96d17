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

    public static (NormalizedPoint, NormalizedPoint)? A(string? text) => ParseSegment(text);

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

    private static double Number(JsonArray point, int index) =>
        point.Count > index && double.TryParse(point[index]?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0;

    private static double Clamp(double value) => double.IsFinite(value) ? Math.Clamp(value, 0d, 1d) : 0;
}
