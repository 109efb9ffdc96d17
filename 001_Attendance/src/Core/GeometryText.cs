/*
 * Turns stored zone rules and detection box and shape text into display strings, and parses such
 * text back into boxes and polylines. Numbers are written and read with invariant culture, and
 * malformed input yields the not-mapped label or null rather than an exception. For motion and
 * activity detections, NormalizeDetection widens the box into a clamped crop and re-expresses the
 * box in that crop's coordinates.
 */
using System.Globalization;
using System.Text.Json;
using Attendance;
using Devices;

namespace Core;

public static class GeometryText
{
    /// <summary>
    /// Fraction of the box's width or height added on each side when building the crop for motion
    /// and activity detections.
    /// </summary>
    public const double ExpansionRatio = 0.10;

    private static string FormatNumber(double value)
    {
        // For example, 0.123456 becomes "0.1235", with a '.' separator whatever the current
        // culture.
        return Math.Round(value, 4).ToString(CultureInfo.InvariantCulture);
    }

    public static string FormatRuleLabel(AnalyticsConfig config, string camera, int anchorIndex)
    {
        string? text = config.GetZoneValue(camera);
        // A negative index or missing zone text gives the not-mapped label without parsing.
        if (anchorIndex < 0 || text is not { Length: > 0 })
            return LocalizationCatalog.NotMapped;

        try
        {
            ConstraintSet rules = RuleConverters.DeserializeRules(text);
            // An out-of-range index, or a rule with fewer than two points, is reported as
            // unmapped.
            if (anchorIndex >= rules.Rules.Count || rules.Rules[anchorIndex].Points.Count < 2)
                return LocalizationCatalog.NotMapped;

            DetectionZone rule = rules.Rules[anchorIndex];
            return $"{camera} | {rule.Direction} | {string.Join(';', rule.Points.Select(point => $"{FormatNumber(point.X)},{FormatNumber(point.Y)}"))}";
        }
        catch (Exception error) when (error is FormatException or JsonException or ArgumentException)
        {
            return LocalizationCatalog.NotMapped;
        }
    }

    public static string FormatBox(BoundingBox? box)
    {
        return box is null
            ? LocalizationCatalog.NotMapped
            : $"{FormatNumber(box.X)},{FormatNumber(box.Y)},{FormatNumber(box.Width)},{FormatNumber(box.Height)}";
    }

    public static Polyline? ParseShape(string? text)
    {
        // Expects "kind|direction|x,y;x,y;..."; any other count of '|' parts returns null.
        string[] parts = (text ?? LocalizationCatalog.NotMapped).Split('|');
        if (parts.Length != 3)
            return null;

        List<Point2D> points = [];
        // Empty segments, such as from a trailing ';', are skipped, but one malformed pair rejects
        // the whole shape.
        foreach (string point in parts[2].Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] pair = point.Split(',');
            if (pair.Length != 2
                || !double.TryParse(pair[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double x)
                || !double.TryParse(pair[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double y))
            {
                return null;
            }

            points.Add(new Point2D(x, y));
        }

        return points.Count < 2 ? null : new Polyline(parts[0].Trim(), parts[1].Trim(), points);
    }

    public sealed record Polyline(string Kind, string Direction, IReadOnlyList<Point2D> Points)
    {
        public bool IsLine => AnalyticsConfig.IsLineKind(Kind);
    }

    public static (BoundingBox? Box, Polyline? Line) NormalizeDetection(Detection2 anchor)
    {
        BoundingBox? box = ParseBox(anchor.Box);
        if (anchor.Kind == LocalizationCatalog.NotMapped)
            return (null, null);
        if (anchor.Kind is KindConstants.Motion or KindConstants.Activity)
        {
            if (box is null)
                return (null, null);
            // Example: box (0.2, 0.2, 0.5, 0.5) gives a crop from 0.15 to 0.75 on each axis, so
            // the result is about (0.083, 0.083, 0.833, 0.833). Clamping keeps the crop inside the
            // unit frame.
            double left = Math.Clamp(box.X - box.Width * ExpansionRatio, 0d, 1d);
            double top = Math.Clamp(box.Y - box.Height * ExpansionRatio, 0d, 1d);
            double right = Math.Clamp(box.X + box.Width * (1d + ExpansionRatio), 0d, 1d);
            double bottom = Math.Clamp(box.Y + box.Height * (1d + ExpansionRatio), 0d, 1d);
            // Rejects a crop with no area, which would otherwise cause a division by zero below.
            if (right - left <= 0d || bottom - top <= 0d)
                return (null, null);

            return (new BoundingBox(
                (box.X - left) / (right - left),
                (box.Y - top) / (bottom - top),
                box.Width / (right - left),
                box.Height / (bottom - top)), null);
        }

        return (box, ParseShape(anchor.Shape));
    }

    public static BoundingBox? ParseBox(string? text)
    {
        string[] parts = (text ?? LocalizationCatalog.NotMapped).Split(',');
        if (parts.Length != 4)
            return null;

        double[] values = new double[4];
        for (int i = 0; i < 4; i++)
        {
            if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]))
                return null;
        }

        // Written as !(v > 0) so NaN is rejected along with zero and negative sizes.
        if (!(values[2] > 0) || !(values[3] > 0))
            return null;

        return new BoundingBox(values[0], values[1], values[2], values[3]);
    }
}
