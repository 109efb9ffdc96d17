/*
 * Holds the default chart size, a fixed palette of series colors, and a helper that raises an axis
 * maximum to the next 1, 2 or 5 times a power of ten.
 */
using System.Windows.Media;

namespace App.Cameras;

internal static class ChartHelpers
{
    public const int DefaultWidth = 1400;
    public const int DefaultHeight = 560;

    /// <summary>
    /// Example: 37 has magnitude 10 and fraction 3.7, so the result is 50. Any value at or below 1,
    /// including zero and negatives, gives 1, which also keeps Log10 away from non-positive input.
    /// </summary>
    private static double NiceCeiling(double value)
    {
        if (value <= 1d)
            return 1d;
        double magnitude = Math.Pow(10d, Math.Floor(Math.Log10(value)));
        double fraction = value / magnitude;
        return (fraction <= 1d ? 1 : fraction <= 2d ? 2 : fraction <= 5d ? 5 : 10) * magnitude;
    }

    private static readonly Color[] SeriesColors = new Color[]
    {
        Color.FromRgb(200, 16, 46),
        Color.FromRgb(31, 111, 180),
        Color.FromRgb(44, 154, 60),
        Color.FromRgb(240, 138, 28),
        Color.FromRgb(123, 79, 176),
        Color.FromRgb(140, 86, 75),
        Color.FromRgb(23, 162, 184),
        Color.FromRgb(128, 128, 128),
    };
}
