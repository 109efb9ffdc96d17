using System.Windows;
using System.Windows.Controls;

namespace App.Licensing;

/// <summary>Layout helpers for rows of mixed controls.</summary>
internal static class PanelLayout
{
    /// <summary>Vertically centred row without vertical margins for a mixed checkbox/button/label/textbox group.</summary>
    public static T TightenChildren<T>(T bar) where T : Panel
    {
        // Non-FrameworkElement children are left untouched; horizontal margins are kept, vertical
        // ones zeroed.
        foreach (FrameworkElement child in bar.Children.OfType<FrameworkElement>())
        {
            child.Margin = new Thickness(child.Margin.Left, 0, child.Margin.Right, 0);
            child.VerticalAlignment = VerticalAlignment.Center;
        }
        return bar;
    }
}
