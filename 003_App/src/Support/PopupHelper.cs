using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace Support;

/// <summary>
/// Makes a popup close when the user clicks outside it (and outside its
/// anchor), when the owner window is deactivated, moved or resized, and on
/// Escape.
/// </summary>
internal static class PopupHelper
{
    /// <summary>
    /// Whether <paramref name="element"/> is <paramref name="parent"/> or lies
    /// below it, walking the visual tree for visuals and the logical tree
    /// otherwise.
    /// </summary>
    private static bool IsDescendantOf(DependencyObject? element, DependencyObject parent)
    {
        // Visuals are walked up the visual tree; anything else, such as a content element inside
        // text, goes up the logical tree, which a visual-only walk would stop at.
        for (var current = element; current is not null;
             current = current is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                 ? System.Windows.Media.VisualTreeHelper.GetParent(current)
                 : System.Windows.LogicalTreeHelper.GetParent(current))
        {
            if (ReferenceEquals(current, parent))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Closing is done by hand, so StaysOpen is forced true; owner handlers are hooked only while
    /// the popup is open and removed on close, so repeated opens never stack them.
    /// </summary>
    public static void Attach(Popup popup, Window owner, UIElement? anchor = null,
        Action? commitOnOutside = null)
    {
        popup.StaysOpen = true;
        popup.Opened += OnOpened;
        popup.Closed += OnClosed;
        popup.PreviewKeyDown += OnPreviewKeyDown;
        // Registered with handledEventsToo so that a mouse-up already handled by a control inside
        // the popup still schedules the capture check.
        popup.AddHandler(UIElement.PreviewMouseUpEvent, new MouseButtonEventHandler(OnMouseUpDeferred), true);
        return;

        void ClosePopup() => popup.IsOpen = false;

        void OnPreviewMouseDown(object sender, MouseButtonEventArgs args)
        {
            if (!popup.IsOpen || args.OriginalSource is not DependencyObject source)
                return;
            if (popup.Child is { } child && IsDescendantOf(source, child))
                return;
            if (anchor is not null && IsDescendantOf(source, anchor))
                return;

            // Runs before closing so the caller can keep what was typed or picked before the popup
            // goes away.
            commitOnOutside?.Invoke();
            ClosePopup();
        }

        void OnDeactivated(object? sender, EventArgs args) => ClosePopup();

        void OnOwnerMoved(object? sender, EventArgs args) => ClosePopup();

        void OnPreviewKeyDown(object sender, KeyEventArgs args)
        {
            if (args.Key == Key.Escape && popup.IsOpen)
            {
                ClosePopup();
                args.Handled = true;
            }
        }

        // A capture still held by an element of the owner window would
        // otherwise swallow the clicks that should dismiss the popup.
        void OnOpened(object? sender, EventArgs args)
        {
            if (Mouse.Captured is DependencyObject captured && Window.GetWindow(captured) == owner)
                Mouse.Capture(null);
            owner.PreviewMouseDown += OnPreviewMouseDown;
            owner.Deactivated += OnDeactivated;
            owner.LocationChanged += OnOwnerMoved;
            owner.SizeChanged += OnOwnerMoved;
            owner.PreviewKeyDown += OnPreviewKeyDown;
        }

        void OnClosed(object? sender, EventArgs args)
        {
            owner.PreviewMouseDown -= OnPreviewMouseDown;
            owner.Deactivated -= OnDeactivated;
            owner.LocationChanged -= OnOwnerMoved;
            owner.SizeChanged -= OnOwnerMoved;
            owner.PreviewKeyDown -= OnPreviewKeyDown;
        }

        // Deferred to Input priority so the check runs after the control that took capture has
        // finished its own mouse-up handling.
        void OnMouseUpDeferred(object sender, MouseButtonEventArgs args) =>
            popup.Dispatcher.BeginInvoke(new Action(ReleaseCaptureIfOutside), DispatcherPriority.Input);

        // After the button is released, a capture left on an element inside
        // the popup is dropped.
        void ReleaseCaptureIfOutside()
        {
            if (Mouse.LeftButton == MouseButtonState.Released
                && Mouse.Captured is DependencyObject captured
                && popup.Child is { } ownChild
                && IsDescendantOf(captured, ownChild))
                Mouse.Capture(null);
        }
    }
}
