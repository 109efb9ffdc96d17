/*
 * Names the dominant colour of image regions by classifying each pixel into a colour bucket and
 * voting, then turns the votes into labelled phrases per detection class and tallies those phrases
 * across several samples. DescribeColors picks fixed fractional sub-regions of a crop for the
 * detection class and calls DominantColorName on each. DominantColorName first takes a brightness
 * ceiling from the 95th percentile of the region, then passes it to ColorName for every pixel.
 * PhraseTally finds a phrase's region label by stripping a known colour name and one more
 * character from its end, so it relies on the phrase format built in DescribeColors. BoundingBox
 * and Detection hold detection geometry for overlap and containment tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Patterns;
using Devices;
using Messages = Resources.Messages;

namespace Attendance;

/// <summary>
/// Dominant colour naming for vehicles, clothing regions of people, and carried bags.
/// </summary>
public static class ColorClassifier
{
    /// <summary>
    /// Detection class ids. DescribeColors switches on the same numbers written as literals, so a
    /// change here needs the matching case changed there.
    /// </summary>
    public const int Person = 0;
    public const int Car = 2;
    public const int Bus = 5;
    public const int Truck = 7;
    public const int Backpack = 24;
    public const int Handbag = 26;
    public const int Suitcase = 28;

    /// <summary>Whether colours are described for this detection class.</summary>
    public static bool IsTrackedClass(int classId) => classId switch
    {
        Person or Car or Bus or Truck or Backpack or Handbag or Suitcase => true,
        _ => false
    };

    /// <summary>
    /// The region bounds are fractions of the image. Pixels are three interleaved bytes, and the
    /// code reads offset+2 as red and offset as blue.
    /// </summary>
    public static string DominantColorName(ReadOnlySpan<byte> pixels, int width, int height,
        double left = 0, double top = 0, double right = 1, double bottom = 1, bool skipSkin = false)
    {
        // Start bounds round down and end bounds round up, and each end is kept at least one past
        // its start, so the region never collapses. For example, width 100 with left 0.25 and
        // right 0.75 gives columns 25 to 75, which is 50 columns.
        int startX = Math.Clamp((int)(left * width), 0, width - 1);
        int endX = Math.Clamp((int)Math.Ceiling(right * width), startX + 1, width);
        int startY = Math.Clamp((int)(top * height), 0, height - 1);
        int endY = Math.Clamp((int)Math.Ceiling(bottom * height), startY + 1, height);
        int total = (endX - startX) * (endY - startY);
        // Regions of fewer than 4 pixels, or a buffer shorter than width*height*3 bytes, get the
        // fallback name.
        if (total < 4 || pixels.Length < width * height * 3)
            return Messages.aW();

        var values = new List<float>(total);
        for (int y = startY; y < endY; y++)
        {
            for (int x = startX; x < endX; x++)
            {
                int offset = (y * width + x) * 3;
                values.Add(Math.Max(pixels[offset + 2], Math.Max(pixels[offset + 1], pixels[offset])) / 255f);
            }
        }

        values.Sort();
        // The ceiling is the 95th-percentile brightness, raised to at least 0.25. ColorName
        // divides by it, so in a dim region the brightest pixels still count as relatively bright.
        // With 200 pixels this reads sorted index 190.
        float ceiling = Math.Max(values[(int)(values.Count * 0.95)], 0.25f);

        Dictionary<string, int> counts = [];
        for (int y = startY; y < endY; y++)
        {
            for (int x = startX; x < endX; x++)
            {
                int offset = (y * width + x) * 3;
                if (skipSkin &&
                    IsSkinTone(pixels[offset + 2], pixels[offset + 1], pixels[offset]))
                {
                    // Skipped skin pixels are taken off total, so the quarter thresholds below
                    // count only the classified pixels.
                    total--;
                    continue;
                }
                string name = ColorName(
                    pixels[offset + 2], pixels[offset + 1], pixels[offset], ceiling);
                counts[name] = counts.GetValueOrDefault(name) + 1;
            }
        }

        // This also catches regions that were almost all skin, which keeps counts non-empty before
        // MaxBy.
        if (total < 4)
            return Messages.aW();

        var best = counts.MaxBy(entry => entry.Value);
        // Leaves out the three names ColorName gives to dark or low-saturation pixels.
        // DefaultIfEmpty yields a pair with a null key when only those names occur.
        var bestChromatic = counts
            .Where(entry => entry.Key != Messages.kY() && entry.Key != Messages.kZ() && entry.Key != Messages.ky())
            .DefaultIfEmpty()
            .MaxBy(entry => entry.Value);
        string? chromaticName = bestChromatic.Key;

        // A chromatic name wins if it covers at least a quarter of the counted pixels and at least
        // half the top count. With total 100, a neutral name at 50 and a chromatic one at 30,
        // 120≥100 and 60≥50, so the chromatic name is returned. With the chromatic name at 20 it
        // falls through and the neutral name wins.
        if (chromaticName is not null && bestChromatic.Value * 4 >= total && bestChromatic.Value * 2 >= best.Value)
            return chromaticName;
        // If even the top name covers under a quarter of the pixels, the fallback name is
        // returned.
        return best.Value * 4 < total ? Messages.aW() : best.Key;
    }

    public static IReadOnlyList<string> DescribeColors(int classId, ReadOnlySpan<byte> pixels, int width, int height,
        bool enabled, bool includeHead = false, bool shorts = false, bool bareLegs = false)
    {
        // Returns an empty list when disabled or when the image is smaller than 2×2. The person
        // head region is added only when includeHead is set.
        if (!enabled || width < 2 || height < 2)
            return [];

        (string Label, double X0, double Y0, double X1, double Y1)[] regions = classId switch
        {
            0 => includeHead
                ? [
                    (Messages.Ld(), 0.28, 0.2, 0.72, 0.45),
                    LowerBodyRegion(shorts, bareLegs),
                    (Messages.LE(), 0.35, 0.0, 0.65, 0.08)]
                : [
                    (Messages.Ld(), 0.28, 0.2, 0.72, 0.45),
                    LowerBodyRegion(shorts, bareLegs)],
            2 or 5 or 7 => [
                (Messages.Le(), 0.15, 0.45, 0.85, 0.8)],
            24 => [
                (Messages.ic(), 0.2, 0.2, 0.8, 0.8)],
            26 => [
                (Messages.LF(), 0.2, 0.2, 0.8, 0.8)],
            28 => [
                (Messages.Lf(), 0.2, 0.2, 0.8, 0.8)],
            _ => []
        };

        List<string> result = [];
        // Skin filtering applies only to people with shorts or bare legs, and only to the two
        // lower-body labels.
        bool filterSkin = classId == 0 && (shorts || bareLegs);
        foreach ((string label, double x0, double y0, double x1, double y1) in regions)
        {
            string? color = DominantColorName(
                pixels, width, height,
                x0, y0, x1, y1,
                filterSkin && (label == Messages.LG() || label == Messages.Lg()));
            // Only non-empty colour names produce a phrase, built as label, separator, colour.
            if (color is { Length: > 0 })
                result.Add(label + Messages.BD() + color);
        }

        return result;
    }

    /// <summary>
    /// Shorts select the second label with a band from 0.56 to 0.76. Bare legs without shorts end
    /// the band at 0.72 instead of 0.82.
    /// </summary>
    private static (string Label, double X0, double Y0, double X1, double Y1) LowerBodyRegion(bool shorts, bool bareLegs)
    {
        if (!shorts)
        {
            if (!bareLegs)
                return (Messages.LG(), 0.3, 0.58, 0.7, 0.82);
            return (Messages.LG(), 0.3, 0.58, 0.7, 0.72);
        }

        return (Messages.Lg(), 0.3, 0.56, 0.7, 0.76);
    }

    /// <summary>Whether the centre of the inner box falls inside the outer box.</summary>
    public static bool IsCenterInside(BoundingBox outer, BoundingBox inner)
    {
        // Bounds are inclusive, so a centre lying exactly on the outer edge counts as inside.
        double centerX = inner.X + inner.Width / 2.0;
        double centerY = inner.Y + inner.Height / 2.0;
        return centerX >= outer.X
            && centerX <= outer.X + outer.Width
            && centerY >= outer.Y
            && centerY <= outer.Y + outer.Height;
    }

    /// <summary>
    /// Holds every name ColorName can return. PhraseTally tries them in this order and takes the
    /// first suffix match.
    /// </summary>
    public static readonly IReadOnlyList<string> ColorNames = new ReadOnlyArray<string>(new string[]
    {
        Messages.kY(), Messages.kZ(), Messages.ky(), Messages.kz(), Messages.La(), Messages.LB(), Messages.LA(), Messages.Lb(), Messages.LC(), Messages.Lc(), Messages.LD()
    });

    private static string ColorName(int red, int green, int blue,
        float ceiling)
    {
        int max = Math.Max(red, Math.Max(green, blue));
        int min = Math.Min(red, Math.Min(green, blue));
        int delta = max - min;
        float value = max / 255.0f;
        float relative = Math.Min(
            1.0f, value / ceiling);
        float saturation = max == 0 ? 0f : delta / (float)max;

        // Pixels darker than 0.2 get the dark name before saturation is looked at.
        if (value < 0.2f)
            return Messages.kY();
        // Low saturation or a channel spread under 18 gives one of three neutral names by
        // brightness. Brightness below 0.3 reuses the dark name.
        if (saturation < 0.2f || delta < 18)
            return value > 0.7f ? Messages.kZ() : value < 0.3f ? Messages.kY() : Messages.ky();

        // HSV hue in degrees. For example, red 200, green 100 and blue 50 give delta 150 and hue
        // 60·(50/150)=20.
        float hue = max == red ? 60f * ((green - blue) / (float)delta)
            : max == green ? 60f * ((blue - red) / (float)delta + 2f)
            : 60f * ((red - green) / (float)delta + 4f);
        if (hue < 0) hue += 360f;

        // Red wraps around from 345 to 12 degrees. Dim red, orange and yellow, judged by
        // brightness relative to the ceiling, share one name. The hue-20 example at full relative
        // brightness lands in the under-40 branch and gets La.
        return hue < 12 || hue >= 345 ? (relative < 0.4f ? Messages.LA() : Messages.kz())
            : hue < 40 ? (relative < 0.55f && saturation > 0.35f ? Messages.LA() : Messages.La())
            : hue < 70 ? (relative < 0.45f ? Messages.LA() : Messages.LB())
            : hue < 165 ? Messages.Lb()
            : hue < 255 ? Messages.LC()
            : hue < 290 ? Messages.Lc()
            : Messages.LD();
    }

    // Skin-like pixel: red dominant and moderately saturated.
    private static bool IsSkinTone(int red, int green, int blue) =>
        red > 95 && green > 40 && blue > 20 &&
        red > green && red > blue &&
        red - Math.Min(green, blue) > 15 &&
        Math.Abs(red - green) > 15 &&
        red - blue < 0.75 * red + 10;
}

/// <summary>
/// Accumulates colour phrases across several samples and reports the most frequent colour per region.
/// </summary>
public sealed class PhraseTally
{
    /// <summary>
    /// Maps each region label to a count of every full phrase seen for it.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, int>> _counts =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Keeps labels in first-seen order, so Said lists regions in a stable order.
    /// </summary>
    private readonly List<string> _order = new();

    /// <summary>Number of phrase batches added.</summary>
    public int Looks { get; private set; }

    /// <summary>Add the phrases from one sample. Phrases that do not end in a known colour are ignored.</summary>
    public void AddPhrases(IEnumerable<string> phrases)
    {
        // Counts every batch, even one with no recognised phrase.
        Looks = Looks + 1;

        foreach (var phrase in phrases)
        {
            // The label is the phrase without the matched colour and the one character before it.
            var label = ColorClassifier.ColorNames
                .Where(color => phrase.EndsWith(color))
                .Select(color => phrase[..^(color.Length + 1)])
                .FirstOrDefault();
            if (label is null)
                continue;
            if (!_counts.TryGetValue(label, out var tally))
            {
                tally = [];
                _ = _counts[label] = tally;
                _order.Add(label);
            }

            // Keyed by the full phrase, so each region's competing readings are counted
            // separately.
            tally[phrase] =
                tally.GetValueOrDefault(phrase) + 1;
        }
    }

    /// <summary>One phrase per region, the most frequent reading for each.</summary>
    public string Said => string.Join(Messages.bI(), _order
        .Select(label => _counts[label].MaxBy(entry => entry.Value)!.Key));

    /// <summary>Join the non-empty parts.</summary>
    public static string JoinNonEmpty(params string[] parts)
        => string.Join(Messages.bI(), parts.Where(part => part.Length > 0));
}

/// <summary>Simple axis-aligned pixel box for object detections.</summary>
public sealed record BoundingBox(double X, double Y, double Width, double Height)
{
    public double Right => X + Width;
    public double Bottom => Y + Height;
    /// <summary>Bottom-centre of the box.</summary>
    public Point2D Foot => new(X + Width / 2.0, Bottom);

    /// <summary>Intersection-over-union with another box.</summary>
    public double IntersectionOverUnion(BoundingBox other)
    {
        // A negative or zero overlap on either axis returns 0. For boxes (0,0,10,10) and
        // (5,5,10,10), the intersection is 25 and the union is 175, giving about 0.143.
        double overlapWidth = Math.Min(Right, other.Right) - Math.Max(X, other.X);
        double overlapHeight = Math.Min(Bottom, other.Bottom) - Math.Max(Y, other.Y);
        if (overlapWidth <= 0 || overlapHeight <= 0) return 0;
        double intersection = overlapWidth * overlapHeight;
        return intersection / (Width * Height + other.Width * other.Height - intersection);
    }
}

/// <summary>One object detection (class, confidence, pixel box).</summary>
public sealed record Detection(int ClassId, double Score, BoundingBox Box)
{
    public string Kind => DetectionClasses.DescribeClass(ClassId);
}
