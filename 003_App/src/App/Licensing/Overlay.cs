using System.Globalization;
using Devices;

namespace App.Licensing;

/// <summary>
/// The text form of the two overlay plates' positions (time stamp and camera name), each the
/// top-left corner as a fraction of the frame: "x,y;x,y" in invariant culture.
/// </summary>
internal static class Overlay
{
    public static string Serialize(Point2D time, Point2D name) =>
        string.Create(CultureInfo.InvariantCulture, $"{time.X:0.####},{time.Y:0.####};{name.X:0.####},{name.Y:0.####}");

    /// <summary>The two positions, or null when the text is not two pairs of fractions 0..1.</summary>
    public static (Point2D Time, Point2D Name)? Parse(string value)
    {
        string[] plates = value.Split(';');
        if (plates.Length != 2 || ParsePoint(plates[0]) is not { } time || ParsePoint(plates[1]) is not { } name)
            return null;
        return (time, name);
    }

    private static Point2D? ParsePoint(string text)
    {
        string[] parts = text.Split(',');
        if (parts.Length != 2
            || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double x)
            || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double y)
            || x is < 0 or > 1 || y is < 0 or > 1)
            return null;
        return new Point2D(x, y);
    }
}
