/*
 * Draws a determinate progress capsule for download rows and builds the template that shows it.
 * CreateTemplate stacks the bar and a caller-supplied text block in one Grid, bound so that
 * exactly one of them is visible depending on HasProgress. OnRender paints the track, the clipped
 * fill and the outline, then paints the percentage twice with complementary clips so the text
 * colour changes at the fill edge. While the bar is loaded, theme changes trigger a redraw,
 * because every brush is looked up again at render time.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using CaltaRio.App;

namespace Support;

// A 16-px determinate capsule filled with Fill; the filled part runs in
// Accent2 with the number in Accent3.
internal sealed class PercentBar : FrameworkElement
{
    /// <summary>
    /// AffectsRender makes each Value change repaint the bar without a new measure pass.
    /// </summary>
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        "Value",
        typeof(int),
        typeof(PercentBar),
        new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsRender));

    public int Value {
        get { return (int)GetValue(ValueProperty); }
        set { SetValue(ValueProperty, value); }
    }

    const double Height_ = 16;

    public PercentBar() {
        SnapsToDevicePixels = true;
        // The handler is attached to the static event only while loaded, so an unloaded bar is not
        // held by ThemeManager or redrawn.
        Loaded+=(_, _) => ThemeManager.Changed +=
            InvalidateVisual;
        Unloaded+=(_, _) => ThemeManager.Changed -=
            InvalidateVisual;
    }

    // A capsule with the caption overlaid.
    internal static FrameworkElementFactory CreateTemplate(FrameworkElementFactory textBlock) {
        var bar = new FrameworkElementFactory(typeof(PercentBar));
        bar.SetBinding(ValueProperty, new Binding(nameof(DownloadItem.Progress)) {Mode = BindingMode.OneWay});
        bar.SetBinding(AutomationProperties.NameProperty, new Binding(nameof(DownloadItem.Name)) {Mode = BindingMode.OneWay});
        bar.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        // With shown true the bar appears when HasProgress is true, and the text block gets the
        // inverse; a non-bool value counts as false.
        bar.SetBinding(VisibilityProperty, new Binding(nameof(DownloadItem.HasProgress)) {
            Converter = new VisibilityConverter(true),
        });
        textBlock.SetBinding(VisibilityProperty, new Binding(nameof(DownloadItem.HasProgress)) {
            Converter = new VisibilityConverter(false),
        });
        var grid = new FrameworkElementFactory(typeof(System.Windows.Controls.Grid));
        grid.AppendChild(bar);
        grid.AppendChild(textBlock);
        return grid;
    }

    /// <summary>
    /// An unconstrained width, such as in an auto-sized column, falls back to 80; the height is
    /// always 16 whatever is offered.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) {
        return new Size(
            double.IsInfinity(availableSize.Width) ? 80 : availableSize.Width,
            Height_);
    }

    protected override void OnRender(DrawingContext drawingContext) {
        var width = ActualWidth;
        var height = ActualHeight;
        if (width < 4 || height < 4)
            return;

        var trackRect = new Rect(0, 0, width, height);
        // Capping at half the height gives fully round ends: at 16 px the radius is at most 8.
        var radius = Math.Min(CornerRadiusThemes.GetCornerTopLeft("RadiusButton"), height / 2);
        var capsule = new RectangleGeometry(trackRect, radius, radius);
        // Value is clamped, so 150 fills the whole track and -5 fills nothing; at width 200 and
        // Value 37 the fill is 74 px wide.
        var filledRect = new Rect(0, 0, width * Math.Clamp(Value, 0, 100) / 100.0, height);

        // The capsule clip keeps the square corners of both rectangles inside the rounded shape.
        drawingContext.PushClip(capsule);
        drawingContext.DrawRectangle(
            FindBrush(ThemeTokens.Fill),
            null,
            trackRect);
        drawingContext.DrawRectangle(
            FindBrush(ThemeTokens.Accent2),
            null,
            filledRect);
        drawingContext.Pop();
        // The half-pixel inset centres the 1-px pen on pixel rows instead of blurring it across
        // two.
        drawingContext.DrawGeometry(
            null,
            new Pen(FindBrush(ThemeTokens.Outline), 1),
            new RectangleGeometry(
                new Rect(0.5, 0.5, width - 1, height - 1),
                radius,
                radius));

        var typeface = new Typeface(
            TextElement.GetFontFamily(this),
            FontStyles.Normal,
            FontWeights.SemiBold,
            FontStretches.Normal);
        // The caption in Accent3 over the filled part and in Fg over the
        // remaining track.
        var fontSize = Math.Min(TextElement.GetFontSize(this), height - 3);
        var pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var formattedOnFill = GetFormattedText(FindBrush(ThemeTokens.Accent3),
            typeface, fontSize, pixelsPerDip);
        // Both passes share this rounded, centred origin, so the two coloured halves line up
        // exactly.
        var textOrigin = new Point(
            Math.Round((width - formattedOnFill.Width) / 2),
            Math.Round((height - formattedOnFill.Height) / 2));

        drawingContext.PushClip(new RectangleGeometry(filledRect));
        drawingContext.DrawText(formattedOnFill, textOrigin);
        drawingContext.Pop();

        // This clip covers the unfilled remainder; Max keeps the width from going negative.
        drawingContext.PushClip(new RectangleGeometry(
            new Rect(filledRect.Right,
                0,
                Math.Max(0, width - filledRect.Right),
                height)));
        drawingContext.DrawText(GetFormattedText(FindBrush(ThemeTokens.Fg),
            typeface, fontSize, pixelsPerDip), textOrigin);
        drawingContext.Pop();
    }

    Brush FindBrush(string resourceKey) {
        var resource = TryFindResource(resourceKey);
        // A missing key, or a resource that is not a Brush, is drawn in gray.
        return resource as Brush ?? Brushes.Gray;
    }

    FormattedText GetFormattedText(Brush brush, Typeface typeface,
        double fontSize, double pixelsPerDip) {
        return new FormattedText(((double)Value)
                .ToString(global::D.NumberFormatHolder.NumberFormatInfo),
            System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight, typeface, fontSize, brush, pixelsPerDip);
    }

    private sealed class VisibilityConverter(bool shown) : IValueConverter {
        public object Convert(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture) =>
            (value is bool flag && flag) == shown ? Visibility.Visible : Visibility.Collapsed;

        public object ConvertBack(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture) => throw new NotSupportedException();
    }
}
