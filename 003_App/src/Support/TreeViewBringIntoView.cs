using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Localization;

namespace Support;

/// <summary>Keeps tree items from scrolling sideways when selected: a mouse press outside the header
/// is ignored, and an expanded parent brings only its header into view.</summary>
internal static class TreeViewBringIntoView
{
    public static void Register()
    {
        EventManager.RegisterClassHandler(typeof(TreeViewItem), FrameworkElement.RequestBringIntoViewEvent,
            new RequestBringIntoViewEventHandler(OnRequestBringIntoView));
    }

    private static void OnRequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
    {
        // Only full-item requests made by the item itself are handled; requests for a specific
        // rectangle or from a child pass through.
        if (sender is not TreeViewItem item || e.TargetObject != item || !e.TargetRect.IsEmpty)
            return;

        var header = (item.Template?.FindName(StringTable.aid(), item)
                      ?? item.Template?.FindName(StringTable.aiE(), item)) as FrameworkElement;

        // During a mouse press, a request for an item the pointer is not over is dropped, so
        // clicking a child doesn't scroll its ancestor sideways.
        if (Mouse.LeftButton == MouseButtonState.Pressed || Mouse.RightButton == MouseButtonState.Pressed)
        {
            if (!(header ?? item).IsMouseOver)
            {
                e.Handled = true;
                return;
            }
        }

        // Only expanded parents that have a header part are redirected to their header; all other
        // items scroll as usual.
        if (!item.HasItems || !item.IsExpanded || header == null)
            return;

        e.Handled = true;
        header.BringIntoView();
    }
}
