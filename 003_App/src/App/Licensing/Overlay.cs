using CamDiscovery;
using Devices;

namespace App.Licensing;

/// <summary>
/// The text form of the two overlay plates' positions (time stamp and camera name), each the
/// top-left corner as a fraction of the frame: the settings document's segment form
/// (GeometryHelper, "x1,y1,x2,y2").
/// </summary>
internal static class Overlay
{
    public static string Serialize(Point2D time, Point2D name) =>
        GeometryHelper.FormatRegion(new(time.X, time.Y), new(name.X, name.Y));

    /// <summary>The two positions, or null when the text is not four fractions 0..1.</summary>
    public static (Point2D Time, Point2D Name)? Parse(string value) =>
        GeometryHelper.ParseSegment(value) is var (time, name) ? (new Point2D(time.X, time.Y), new Point2D(name.X, name.Y)) : null;
}
