/*
 * A class handler for MouseEnter on every TextBlock, which also receives events already marked
 * handled, sets the full text as the tooltip when trimming has actually cut it. On a later hover
 * it removes that tooltip once the text fits. A private attached flag marks tooltips set here, so
 * tooltips set elsewhere are left alone. Nothing happens until Register is called.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Localization;

namespace Support;

/// <summary>Gives trimmed text blocks a tooltip with their full text while the mouse is over them.</summary>
internal static class TextTrimToolTip
{
    private static readonly DependencyProperty AutoToolTipProperty =
        DependencyProperty.RegisterAttached(StringTable.StringAt308(), typeof(bool), typeof(TextTrimToolTip));

    public static void Register()
    {
        EventManager.RegisterClassHandler(typeof(TextBlock), UIElement.MouseEnterEvent,
            new MouseEventHandler(OnMouseEnter), true);
    }

    private static void OnMouseEnter(object sender, MouseEventArgs e)
    {
        // Blocks with no trimming mode are never given a tooltip.
        if (sender is not TextBlock block || block.TextTrimming == TextTrimming.None)
            return;

        bool ours = (bool)block.GetValue(AutoToolTipProperty);
        // Leave tooltips that someone else set alone.
        if (block.ToolTip != null && !ours)
            return;

        if (IsTrimmed(block))
        {
            // The tooltip copies Text as it is at hover time and is refreshed on each later hover.
            block.ToolTip = block.Text;
            block.SetValue(AutoToolTipProperty, true);
            return;
        }

        if (ours)
        {
            block.ClearValue(FrameworkElement.ToolTipProperty);
            block.SetValue(AutoToolTipProperty, false);
        }
    }

    public static bool IsTrimmed(TextBlock block)
    {
        if (string.IsNullOrEmpty(block.Text) || block.ActualWidth <= 0)
            return false;

        double available = block.ActualWidth - block.Padding.Left - block.Padding.Right;
        var formatted = new FormattedText(block.Text, CultureInfo.CurrentUICulture, block.FlowDirection,
            new Typeface(block.FontFamily, block.FontStyle, block.FontWeight, block.FontStretch),
            block.FontSize, Brushes.Black, VisualTreeHelper.GetDpi(block).PixelsPerDip);

        // The 0.5 tolerance absorbs rounding: a text width of 100.3 against 100 available does not
        // count as trimmed.
        if (block.TextWrapping == TextWrapping.NoWrap)
            return formatted.WidthIncludingTrailingWhitespace > available + 0.5;

        // For wrapped text, the height at the available width is compared instead; Math.Max stops
        // the width going to zero or below when the padding exceeds ActualWidth.
        formatted.MaxTextWidth = Math.Max(1, available);
        return formatted.Height > block.ActualHeight - block.Padding.Top - block.Padding.Bottom + 0.5;
    }
}
