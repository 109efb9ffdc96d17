using Devices;

namespace App.Licensing;

/// <summary>
/// Compares each 160×90 grey tile with the one before and answers the share of pixels inside
/// the region that changed clearly; the first tile answers 0.
/// </summary>
internal sealed class MotionDetector
{
    public const int Width = 160, Height = 90;

    /// <summary>A pixel counts as changed when its grey value moves by more than this.</summary>
    private const int PixelStep = 25;

    private readonly bool[] mask;
    private readonly int maskCount;
    private byte[]? previous;

    /// <summary>A null region (or one of fewer than three points) means the whole tile.</summary>
    public MotionDetector(IReadOnlyList<Point2D>? region)
    {
        mask = Rasterize(region);
        maskCount = Math.Max(1, mask.Count(inside => inside));
    }

    /// <summary>The share of changed pixels at or above which a frame counts as motion.</summary>
    public static double ThresholdFor(MotionLevel level) => level switch
    {
        MotionLevel.Low => 0.04,
        MotionLevel.High => 0.005,
        _ => 0.015,
    };

    public double Measure(byte[] tile)
    {
        byte[]? before = previous;
        previous = tile;
        if (before == null || before.Length != tile.Length)
            return 0;
        int changed = 0;
        for (int i = 0; i < tile.Length && i < mask.Length; i++)
            if (mask[i] && Math.Abs(tile[i] - before[i]) > PixelStep)
                changed++;
        return (double)changed / maskCount;
    }

    /// <summary>Pixels whose centre lies inside the polygon (points in 0..1 of the tile), by 001's AlertEngine.IsInsidePolygon.</summary>
    private static bool[] Rasterize(IReadOnlyList<Point2D>? polygon)
    {
        var inside = new bool[Width * Height];
        for (int y = 0; y < Height; y++)
            for (int x = 0; x < Width; x++)
                inside[y * Width + x] = polygon == null || polygon.Count < 3
                    || global::Attendance.AlertEngine.IsInsidePolygon(new Point2D((x + 0.5) / Width, (y + 0.5) / Height), polygon);
        return inside;
    }
}
