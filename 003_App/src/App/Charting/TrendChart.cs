/*
 * Renders live timestamped series as a line chart straight into the drawing context. SetSeries
 * stores the series and requests a redraw; OnRender then draws a legend, five horizontal grid
 * lines with y labels and three x labels, followed by one polyline per series clipped to the plot
 * area. The y scale is fixed at 100 when Percent is set and is otherwise rounded up from the
 * largest sample by NiceCeiling. Brushes are looked up as resources by key, so a series' resource
 * key must resolve or FindResource throws.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace App.Charting;

/// <summary>
/// A small live line chart with a legend, drawn directly in OnRender.
/// </summary>
internal sealed class TrendChart : FrameworkElement
{
    /// <summary>
    /// Each entry holds a legend label, a brush resource key, a dashed flag and the series'
    /// timestamped samples (Item4).
    /// </summary>
    private (string, string, bool, (DateTime T, double V)[])[] data = [];

    // draws the y axis on a fixed 0–100% scale instead of scaling it to the data
    public bool Percent { get; init; }

    /// <summary>
    /// Replaces the whole array rather than merging, then invalidates so OnRender runs again with
    /// the new data.
    /// </summary>
    public void SetSeries((string, string, bool, (DateTime T, double V)[])[] series)
    {
        data = series;
        InvalidateVisual();
    }

    /// <summary>
    /// An unbounded width falls back to 300; the height always comes from the Height property.
    /// </summary>
    protected override Size MeasureOverride(Size constraint) =>
        new(double.IsInfinity(constraint.Width) ? 300 : constraint.Width, Height);

    protected override void OnRender(DrawingContext c)
    {
        double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        Brush legendBrush = (Brush)FindResource(Localization.StringTable.En());
        Brush axisBrush = (Brush)FindResource(Localization.StringTable.StringAt17());
        Brush gridBrush = (Brush)FindResource(Localization.StringTable.StringAt330());
        double w = ActualWidth, h = ActualHeight;
        // The margins leave room for y labels on the left, the legend on top and x labels below.
        // For example, w=300 and h=150 give a plot at (40,22) that is 256 wide and 112 tall; both
        // sizes never drop below 10.
        Rect plot = new(40, 22, Math.Max(10, w - 40 - 4), Math.Max(10, h - 18 - 4 - 16));

        FormattedText Text(string text, Brush brush) =>
            new(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface(Localization.StringTable.ol()), 11, brush, pixelsPerDip);

        // the legend — a coloured dash for each series
        double ex = 40;
        foreach ((string label, string res, bool dashed, _) in data)
        {
            Pen swatch = CreatePen(res, dashed);
            c.DrawLine(swatch, new Point(ex, 9), new Point(ex + 18, 9));
            FormattedText labelText = Text(label, legendBrush);
            c.DrawText(labelText, new Point(ex + 22, 9 - labelText.Height / 2));
            // The legend flows left to right, advancing past the dash, the label and a 14-unit
            // gap.
            ex += 22 + labelText.Width + 14;
        }

        DateTime start = DateTime.Now - ResourceMonitor.HistoryWindow;

        // the y axis is whatever the biggest sample is, rounded up to a nice number
        double max = data.SelectMany(s => s.Item4).Select(p => p.V).DefaultIfEmpty().Max();
        double yMax = Percent ? 100 : NiceCeiling(max);
        Pen grid = new(gridBrush, 1);
        grid.Freeze();
        for (int i = 0; i <= 4; i++)
        {
            // i=0 is the bottom line (0) and i=4 the top (yMax), so five lines split the plot into
            // quarters.
            double y = plot.Bottom - plot.Height * i / 4;
            c.DrawLine(grid, new Point(plot.Left, y), new Point(plot.Right, y));
            FormattedText tx = Text((yMax * i / 4).ToString(Localization.StringTable.dT(), System.Globalization.CultureInfo.InvariantCulture) + (Percent ? Localization.StringTable.Mr() : Localization.StringTable.StringAt2()), axisBrush);
            c.DrawText(tx, new Point(plot.Left - tx.Width - 6, y - tx.Height / 2));
        }

        // the x axis gets three labels: 10 and 5 seconds ago, and now
        foreach (int secondsAgo in new[] { 10, 5, 0 })
        {
            string s = secondsAgo == 0 ? Localization.StringTable.ok() : $"{secondsAgo}{Localization.StringTable.oK()}";
            FormattedText tx = Text(s, axisBrush);
            double x = plot.Left + plot.Width * (10 - secondsAgo) / 10;
            // The clamp keeps each label horizontally inside the plot, so the "now" label is
            // right-aligned rather than centred past the edge.
            c.DrawText(tx, new Point(Math.Clamp(x - tx.Width / 2, plot.Left, Math.Max(plot.Left, plot.Right - tx.Width)), plot.Bottom + 2));
        }

        // This is also true when data is empty; the legend and axes are already drawn before
        // returning.
        if (data.All(s => s.Item4.Length < 2))
        {
            FormattedText msg = Text(Localization.StringTable.oL(), axisBrush);
            c.DrawText(msg, new Point(plot.Left + (plot.Width - msg.Width) / 2, plot.Top + (plot.Height - msg.Height) / 2));
            return;
        }

        // The clip hides samples older than start, whose x falls left of the plot; the Pop below
        // must stay paired with it.
        c.PushClip(new RectangleGeometry(plot));
        foreach ((_, string res, bool dashed, (DateTime T, double V)[] points) in data)
        {
            if (points.Length < 2)
            {
                // a line needs at least two points
                continue;
            }

            var geometry = new StreamGeometry();
            using (StreamGeometryContext ctx = geometry.Open())
            {
                bool first = true;
                foreach ((DateTime t, double v) in points)
                {
                    // x is the fraction of the history window elapsed since start; the value is
                    // clamped to 0–1 of yMax, so larger values sit on the top edge.
                    Point p = new(plot.Left + plot.Width * (t - start).TotalSeconds / ResourceMonitor.HistoryWindow.TotalSeconds,
                                  plot.Bottom - plot.Height * Math.Clamp(v / yMax, 0, 1));
                    // Figures are neither filled nor closed, so only the stroke is drawn.
                    if (first) { ctx.BeginFigure(p, false, false); first = false; }
                    else { ctx.LineTo(p, true, true); }
                }
            }
            geometry.Freeze();
            c.DrawGeometry(null, CreatePen(res, dashed), geometry);
        }
        c.Pop();
    }

    private Pen CreatePen(string res, bool dashed)
    {
        var pen = new Pen((Brush)FindResource(res), 1.8) { LineJoin = PenLineJoin.Round };
        if (dashed) { pen.DashStyle = new DashStyle(new[] { 3.0, 2.0 }, 0); }
        pen.Freeze();
        return pen;
    }

    private static double NiceCeiling(double max)
    {
        if (max <= 0) { return 10; }
        // Rounds up to 1, 2, 5 or 10 times the power of ten: 37 gives magnitude 10 and returns 50;
        // 100 returns 100.
        double magnitude = Math.Pow(10, Math.Floor(Math.Log10(max)));
        foreach (double nice in new[] { 1.0, 2.0, 5.0, 10.0 })
        {
            if (max <= nice * magnitude) { return nice * magnitude; }
        }
        return 10 * magnitude;
    }
}
