using System.Globalization;
using System.Reflection;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace CaltaRio.App;

/// <summary>
/// The program's mark: a lens symbol and the product name as a wordmark, either or both, drawn in
/// the effective Foreground at the element's height.
/// </summary>
public sealed class BrandMark : FrameworkElement
{
    [Flags]
    public enum Parts
    {
        Symbol = 1,
        Wordmark = 2,
    }

    public static readonly DependencyProperty PartProperty =
        DependencyProperty.Register(nameof(Part), typeof(Parts), typeof(BrandMark),
            new FrameworkPropertyMetadata(Parts.Symbol | Parts.Wordmark,
                FrameworkPropertyMetadataOptions.AffectsMeasure |
                FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ForegroundProperty =
        TextElement.ForegroundProperty.AddOwner(typeof(BrandMark),
            new FrameworkPropertyMetadata(Brushes.Black,
                FrameworkPropertyMetadataOptions.Inherits |
                FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>The product name of the program's assembly (its assembly name when unset).</summary>
    private static readonly string ProductName =
        typeof(BrandMark).Assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product
        ?? typeof(BrandMark).Assembly.GetName().Name ?? string.Empty;

    public BrandMark() => SnapsToDevicePixels = true;

    public Parts Part { get => (Parts)GetValue(PartProperty); set => SetValue(PartProperty, value); }
    public Brush Foreground { get => (Brush)GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }

    /// <summary>The height the mark is drawn at: the set Height, else 24.</summary>
    private double Side => double.IsNaN(Height) ? 24 : Height;

    private FormattedText Wordmark(double side) =>
        new(ProductName, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface(SystemFonts.MessageFontFamily, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal),
            side * 0.7, Foreground, VisualTreeHelper.GetDpi(this).PixelsPerDip);

    protected override Size MeasureOverride(Size available)
    {
        double side = Side;
        double width = 0;
        if (Part.HasFlag(Parts.Symbol))
            width += side;
        if (Part.HasFlag(Parts.Wordmark))
            width += (width > 0 ? side / 4 : 0) + Wordmark(side).WidthIncludingTrailingWhitespace;
        return new Size(width, side);
    }

    protected override void OnRender(DrawingContext context)
    {
        double side = Side;
        double x = 0;
        if (Part.HasFlag(Parts.Symbol))
        {
            // A ring with a filled pupil: the lens of a camera.
            var center = new Point(side / 2, side / 2);
            context.DrawEllipse(null, new Pen(Foreground, side / 10), center, side * 0.45, side * 0.45);
            context.DrawEllipse(Foreground, null, center, side * 0.2, side * 0.2);
            x = side + side / 4;
        }
        if (Part.HasFlag(Parts.Wordmark))
        {
            var text = Wordmark(side);
            context.DrawText(text, new Point(x, (side - text.Height) / 2));
        }
    }
}
