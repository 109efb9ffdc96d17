/*
 * Builds a popup card below an anchor button, but the card opens each time that button is clicked,
 * not when this method returns. The caller's content sits in a height-limited scroll viewer above
 * a bottom-docked button row, and the whole card takes its style from a resource reference. The
 * popup closes on an outside click, on the row's button or on Esc, and each of those paths raises
 * Closed, which runs the optional callback.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using App.Licensing;

namespace App.Charting
{
    /// <summary>
    /// Small WPF panel popup that auto-closes on outside click.
    /// Keyboard-friendly: Esc closes.
    /// Content is wrapped in a SurfaceBorder with a Close button row at the bottom.
    /// </summary>
    internal static class PopupFactory
    {
        public static Popup ShowPopup(Button anchorButton, FrameworkElement content, Action closed = null)
        {
            // The button is child zero and the scroll viewer is the last child, so once the button
            // is docked to the bottom the viewer fills the remaining space, capped at 60 percent
            // of the work area height.
            var border = new CaltaRio.App.SurfaceBorder
            {
                Padding = new Thickness(14, 14, 14, 14),
                // Wrap content in a close-button strip rendered at the bottom of the card.
                Child = new DockPanel
                {
                    Children =
                    {
                        new Button
                        {
                            Content = Localization.StringTable.QE(),
                            MinWidth = 90,
                            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                            Margin = new Thickness(0, 8, 0, 0)
                        },
                        new ScrollViewer
                        {
                            Content = content,
                            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                            MaxHeight = SystemParameters.WorkArea.Height * 0.6
                        }
                    }
                }
            };
            // Make the button strip stick to bottom of DockPanel.
            DockPanel.SetDock(((DockPanel)border.Child).Children[0], Dock.Bottom);
            // A resource reference rather than a fixed style lets the style resolve when the
            // resource is found and follow later changes to it.
            border.SetResourceReference(FrameworkElement.StyleProperty, Localization.StringTable.KJ());

            // StaysOpen set to false is what closes the popup on a click outside it, and
            // AllowsTransparency lets the styled card show transparent areas at its edges.
            var popup = new Popup
            {
                PlacementTarget = anchorButton,
                Placement = PlacementMode.Bottom,
                VerticalOffset = 4,
                AllowsTransparency = true,
                StaysOpen = false,
                Child = border,
                PopupAnimation = PopupAnimation.None
            };

            // Focus moves into the border here so that the Esc handler below can receive key
            // presses.
            anchorButton.Click += (sender, args) => { ElementMotion.PrepareEnter(border, ElementMotion.Anchor.Top); popup.IsOpen = true; border.Focus(); };
            ((ButtonBase)((DockPanel)border.Child).Children[0]).Click += (sender, args) => popup.IsOpen = false;
            border.PreviewKeyDown += (sender, args) =>
            {
                // PreviewKeyDown tunnels, so Esc is caught before the content sees it; focus
                // returns to the anchor, and marking the event handled stops further routing.
                if (args.Key == Key.Escape) { popup.IsOpen = false; anchorButton.Focus(); args.Handled = true; }
            };
            // Closed fires for every way of closing, so the callback runs whichever path closed
            // the popup.
            popup.Closed += (sender, args) => closed?.Invoke();
            return popup;
        }
    }
}
