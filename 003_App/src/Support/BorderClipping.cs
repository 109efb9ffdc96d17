using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Support;

/// <summary>
/// Clips the content of rounded borders to their corners, which a Border alone does not do, so
/// a child's square background does not stick out of the rounded frame.
/// </summary>
internal static class BorderClipping
{
    private static readonly ConditionalWeakTable<Border, object> Tracked = new();

    /// <summary>
    /// Clips every rounded border of the open windows to its current radius; runs again after a
    /// look change, since the radii change with it.
    /// </summary>
    public static void ApplyToWindows()
    {
        foreach (Window window in Application.Current.Windows)
        {
            foreach (Border border in FindBorders(window))
            {
                if (!Tracked.TryGetValue(border, out _))
                {
                    Tracked.Add(border, null);
                    // The clip follows the border's size from then on.
                    border.SizeChanged += (_, _) => Clip(border);
                }
                Clip(border);
            }
        }
    }

    private static void Clip(Border border)
    {
        if (border.Child is not UIElement child)
        {
            return;
        }
        // The radius inside the border line is the outer radius less the line's width.
        double radius = border.CornerRadius.TopLeft - border.BorderThickness.Left;
        if (radius <= 0)
        {
            child.Clip = null;
            return;
        }
        Size size = child.RenderSize;
        child.Clip = new RectangleGeometry(new Rect(size), radius, radius);
    }

    private static IEnumerable<Border> FindBorders(DependencyObject root)
    {
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(root, i);
            if (child is Border { CornerRadius.TopLeft: > 0 } border)
            {
                yield return border;
            }
            foreach (Border nested in FindBorders(child))
            {
                yield return nested;
            }
        }
    }
}
