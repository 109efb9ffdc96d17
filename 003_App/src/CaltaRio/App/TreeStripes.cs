/*
 * Gives each visible tree row an Odd flag in top-to-bottom order, and shifts named parts of each
 * row's template left by Indent per nesting level so they start at the tree's left edge. Attach
 * hooks LayoutUpdated, so the walk reruns after every layout pass. Stripe starts one counter at
 * zero, and StripeLevel passes it by ref while recursing, so numbering carries on across levels.
 * Values are written only when they differ, so a pass where nothing changed sets no properties.
 */
using System.Windows;
using System.Windows.Controls;
using Localization;

namespace CaltaRio.App;

/// <summary>Alternating row stripes for a tree view, with the stripe pulled back to the left edge
/// at every nesting depth.</summary>
internal static class TreeStripes
{
    /// <summary>
    /// Width of one nesting level; a part at depth 2 gets a left margin of -52.
    /// </summary>
    public const double Indent = 26;

    public static readonly DependencyProperty OddProperty =
        DependencyProperty.RegisterAttached(StringTable.aie(), typeof(bool), typeof(TreeStripes), new PropertyMetadata(false));

    public static bool GetOdd(DependencyObject row) => (bool)row.GetValue(OddProperty);

    public static void SetOdd(DependencyObject row, bool odd) => row.SetValue(OddProperty, odd);

    public static void Attach(TreeView tree)
    {
        tree.LayoutUpdated += (_, _) => Stripe(tree);
    }

    private static void Stripe(TreeView tree)
    {
        int count = 0;
        StripeLevel(tree, 0, ref count);
    }

    private static void StripeLevel(ItemsControl parent, int depth, ref int count)
    {
        for (int i = 0; i < parent.Items.Count; i++)
        {
            // Rows with no generated container, and hidden rows, don't advance the counter, so
            // only rows that are shown alternate.
            if (parent.ItemContainerGenerator.ContainerFromIndex(i) is not TreeViewItem item
                || item.Visibility != Visibility.Visible)
                continue;

            // The first counted row (count 0) is even, the next odd, whatever its depth.
            bool odd = count++ % 2 == 1;
            if (GetOdd(item) != odd)
                SetOdd(item, odd);

            foreach (string name in new[] { StringTable.aiF(), StringTable.aif() })
            {
                if (item.Template?.FindName(name, item) is FrameworkElement part
                    && part.Margin.Left != -Indent * depth)
                {
                    part.Margin = new Thickness(-Indent * depth, 0, 0, 0);
                }
            }

            // Children of collapsed items are neither counted nor shifted.
            if (item.IsExpanded)
                StripeLevel(item, depth + 1, ref count);
        }
    }
}
