/*
 * Holds the glyph sizing rules and a cache of ready-to-draw glyph geometries. Shape builds a
 * rotated, origin-centred, flattened and frozen Geometry once per key from the registry's path
 * data, and GlyphIcon draws that shared result. SizeFor and the inherited attached Size decide the
 * side a GlyphIcon uses when it has no Size of its own.
 */
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CaltaRio.App;

public static class Glyphs
{
    /// <summary>
    /// SizeFor picks SizeSmall for a font size of 11 or less, and SizeNormal for anything larger or
    /// for NaN; 11.5 gives 12.
    /// </summary>
    public const double SizeSmall = 10;
    public const double SizeNormal = 12;
    public const double SizeLarge = 14;
    public const double SizeIcon = 24;

    public static readonly double[] Sizes = [SizeSmall, SizeNormal, SizeLarge, SizeIcon];

    /// <summary>Path for <paramref name="key"/>, centred on the origin.
    /// One shared frozen Geometry per key.</summary>
    public static Geometry Shape(string key)
    {
        // The lock makes the look-up, build and store steps atomic, so concurrent callers share
        // one dictionary without racing on a key.
        lock (Shapes)
        {
            if (Shapes.TryGetValue(key, out var shape))
                return shape;
            // Keys match ordinally, and a key that is not in the registry throws ArgumentException
            // without caching anything.
            var entry = Playback.GlyphRegistry.All.FirstOrDefault(e => e.Key == key)
                        ?? throw new ArgumentException(
                            Localization.StringTable.sf() + key + Localization.StringTable.dI(),
                            Localization.StringTable.sG());
            var shapeGeometry = Geometry.Parse(entry.Path).Clone();
            var transform = new TransformGroup();
            if (entry.Rotate != 0)
                transform.Children.Add(new RotateTransform(entry.Rotate, 8, 8));
            shapeGeometry.Transform = transform;
            // Bounds is read after the rotation is in the group, so centring uses the rotated
            // extent; for example, Left 2 with Width 12 shifts x by -8.
            var bounds = shapeGeometry.Bounds;
            transform.Children.Add(new TranslateTransform(
                -(bounds.Left + bounds.Width / 2),
                -(bounds.Top + bounds.Height / 2)));
            // Flattening bakes the transforms into line segments within 0.02 units, and freezing
            // lets every element and thread share one instance.
            var flattened = shapeGeometry.GetFlattenedPathGeometry(0.02, ToleranceType.Absolute);
            flattened.Freeze();
            Shapes[key] = flattened;
            return flattened;
        }
    }

    private static readonly Dictionary<string, Geometry> Shapes =
        new(StringComparer.Ordinal);

    /// <summary>Render side: the explicit property if set, otherwise the glyph
    /// sizing rule.</summary>
    internal static double SizeFor(DependencyObject element, double fontSize) =>
        GetSize(element) is var explicitSize && !double.IsNaN(explicitSize) ? explicitSize
        : !(fontSize <= 11) ? SizeNormal
        : SizeSmall;

    /// <summary>The explicit glyph size; <see cref="double.NaN"/> (unset) falls
    /// back to the font-size rule. Inherited attached property.</summary>
    public static readonly DependencyProperty SizeProperty =
        DependencyProperty.RegisterAttached(Localization.StringTable.sg(), typeof(double), typeof(Glyphs),
            new FrameworkPropertyMetadata(double.NaN,
                FrameworkPropertyMetadataOptions.Inherits |
                FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static double GetSize(DependencyObject element) => (double)element.GetValue(SizeProperty);
    public static void SetSize(DependencyObject element, double value) => element.SetValue(SizeProperty, value);
}
