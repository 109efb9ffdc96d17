using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace CaltaRio.App;

/// <summary>
/// A turning three-quarter ring shown while something connects; it draws in the effective
/// Foreground and turns only while it is visible.
/// </summary>
public sealed class ConnectingSpinner : FrameworkElement
{
    public static readonly DependencyProperty ForegroundProperty =
        TextElement.ForegroundProperty.AddOwner(typeof(ConnectingSpinner),
            new FrameworkPropertyMetadata(Brushes.Gray,
                FrameworkPropertyMetadataOptions.Inherits |
                FrameworkPropertyMetadataOptions.AffectsRender));

    private readonly RotateTransform _turn = new();

    public ConnectingSpinner()
    {
        IsHitTestVisible = false;
        RenderTransform = _turn;
        RenderTransformOrigin = new Point(0.5, 0.5);
        IsVisibleChanged += (_, _) => Animate();
    }

    public Brush Foreground { get => (Brush)GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }

    private void Animate()
    {
        // A null animation stops the turn, so a hidden spinner costs no frames.
        _turn.BeginAnimation(RotateTransform.AngleProperty, IsVisible
            ? new DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(1))) { RepeatBehavior = RepeatBehavior.Forever }
            : null);
    }

    protected override void OnRender(DrawingContext context)
    {
        double side = Math.Min(RenderSize.Width, RenderSize.Height);
        if (side <= 0)
            return;
        double thickness = Math.Max(1.5, side / 8);
        double radius = (side - thickness) / 2;
        var center = new Point(RenderSize.Width / 2, RenderSize.Height / 2);
        // The arc runs from the top clockwise through 270 degrees.
        var figure = new PathFigure { StartPoint = new Point(center.X, center.Y - radius) };
        figure.Segments.Add(new ArcSegment(new Point(center.X - radius, center.Y), new Size(radius, radius), 0, true, SweepDirection.Clockwise, true));
        var geometry = new PathGeometry([figure]);
        context.DrawGeometry(null, new Pen(Foreground, thickness) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, geometry);
    }
}
