/*
 * Draws one registry glyph as a square element. Its side comes from its own Size, or else from
 * Glyphs.SizeFor using the inherited attached size or the font size. Render centres the cached
 * geometry from Glyphs.Shape in the render box and scales it down from a 16-unit design.
 * Foreground and FontSize join the text element properties, so the glyph picks up the surrounding
 * text's brush and size.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace CaltaRio.App;

/// <summary>Inline vector glyph: a plain element, no parts. Drawn in the
/// effective Foreground, snapped to device pixels.</summary>
public sealed class GlyphIcon : FrameworkElement
{
    /// <summary>Glyph registry key.</summary>
    public static readonly DependencyProperty KeyProperty =
        DependencyProperty.Register(Localization.StringTable.sH(), typeof(string), typeof(GlyphIcon),
            new FrameworkPropertyMetadata(Localization.StringTable.StringAt2(),
                FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>Side length in device pixels; NaN derives it from FontSize.</summary>
    public static readonly DependencyProperty SizeProperty =
        DependencyProperty.Register(Localization.StringTable.sg(), typeof(double), typeof(GlyphIcon),
            new FrameworkPropertyMetadata(double.NaN,
                FrameworkPropertyMetadataOptions.AffectsMeasure |
                FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>Fill brush; inherited, default Black.</summary>
    public static readonly DependencyProperty ForegroundProperty =
        TextElement.ForegroundProperty.AddOwner(typeof(GlyphIcon),
            new FrameworkPropertyMetadata(Brushes.Black,
                FrameworkPropertyMetadataOptions.Inherits |
                FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>Feeds the unset-Size rule; inherited through the visual tree.</summary>
    public static readonly DependencyProperty FontSizeProperty =
        TextElement.FontSizeProperty.AddOwner(typeof(GlyphIcon),
            new FrameworkPropertyMetadata(SystemFonts.MessageFontSize,
                FrameworkPropertyMetadataOptions.AffectsMeasure |
                FrameworkPropertyMetadataOptions.Inherits));

    public GlyphIcon() => SnapsToDevicePixels = true;

    public string Key { get => (string)GetValue(KeyProperty); set => SetValue(KeyProperty, value); }

    /// <summary>Explicit side length; NaN when unset.</summary>
    public double Size { get => (double)GetValue(SizeProperty); set => SetValue(SizeProperty, value); }
    public Brush Foreground { get => (Brush)GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }

    /// <summary>
    /// The element's own Size wins, and NaN defers to SizeFor; with no attached size, FontSize 12
    /// gives 12 and FontSize 11 gives 10.
    /// </summary>
    public double Side => !double.IsNaN(Size) ? Size : Glyphs.SizeFor(this, (double)GetValue(FontSizeProperty));

    /// <summary>
    /// Ignores the available space and always asks for a square of Side by Side.
    /// </summary>
    protected override Size MeasureOverride(Size available) => new(Side, Side);

    protected override void OnRender(DrawingContext context)
    {
        // With no key nothing is drawn, so Glyphs.Shape is never asked for a null or empty key.
        if (string.IsNullOrEmpty(Key))
            return;
        // Shapes are centred on the origin, so the first push moves the origin to the box centre;
        // a Side of 12 gives a scale of 0.75.
        var scale = Side / 16;
        context.PushTransform(new TranslateTransform(RenderSize.Width / 2, RenderSize.Height / 2));
        context.PushTransform(new ScaleTransform(scale, scale));
        context.DrawGeometry(Foreground, null, Glyphs.Shape(Key));
        // The two pops undo the two pushes in reverse order.
        context.Pop();
        context.Pop();
    }
}
