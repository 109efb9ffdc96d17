/*
 * A black rounded Border that takes its effect from a resource is the adorner's only visual child.
 * The adorner is clipped so only the area outside the tile's rounded outline is visible. Measure
 * and arrange both follow the tile's RenderSize and ignore the size passed in. FaceState joins the
 * shadow's size, clip bounds and effect type into one string.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Localization;
using Playback;

namespace Support;

/// <summary>Draws a drop shadow around a camera tile, clipped so it never covers the tile itself.</summary>
internal sealed class ShadowAdorner : Adorner
{
    private readonly Border shadow;

    public ShadowAdorner(CameraTile tile) : base(tile)
    {
        // Keeps the adorner from taking mouse input meant for the tile beneath.
        IsHitTestVisible = false;
        shadow = new Border { Background = Brushes.Black, CornerRadius = tile.CornerRadius };
        shadow.SetResourceReference(UIElement.EffectProperty, StringTable.aEn());
        AddVisualChild(shadow);
    }

    public Effect Shadow => shadow.Effect;

    internal string FaceState =>
        shadow.ActualWidth.ToString(StringTable.dT()) + StringTable.age() +
        shadow.ActualHeight.ToString(StringTable.dT()) + StringTable.aiC() +
        shadow.Clip?.Bounds + StringTable.aic() +
        shadow.Effect?.GetType().Name;

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index) => shadow;

    protected override Size MeasureOverride(Size constraint)
    {
        shadow.Measure(AdornedElement.RenderSize);
        return AdornedElement.RenderSize;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        Size size = AdornedElement.RenderSize;
        var inner = new Rect(size);
        // Shrinking by one unit per side keeps the Border's edges under the cut-out; when that
        // leaves no area, as for a 2×1 tile, the full rect is used.
        inner.Inflate(-1, -1);
        shadow.Arrange(inner.Width > 0 && inner.Height > 0 ? inner : new Rect(size));

        // Cut the tile's own rounded area out of a band around it, so only the outer shadow shows.
        double radius = ((CameraTile)AdornedElement).CornerRadius.TopLeft;
        // The band reaches 64 units past each edge, so a 200×100 tile gives a 328×228 rectangle
        // from (-64,-64); shadow spread beyond that is cut off.
        var outer = new RectangleGeometry(new Rect(-64, -64, size.Width + 128, size.Height + 128));
        Clip = new CombinedGeometry(GeometryCombineMode.Exclude, outer, new RectangleGeometry(new Rect(size), radius, radius));
        return finalSize;
    }
}
