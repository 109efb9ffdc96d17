/*
 * Shows the focus outline of list and grid items only when focus arrives by keyboard, and points
 * controls still on their default outline at the system focus visual. Install hooks class
 * handlers: key presses set the shared Keyboard flag and mouse presses clear it, the items' focus
 * handler reads that flag to detach or restore their outline, and Hidden holds each detached style
 * until it is restored.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace App.Licensing;

/// <summary>Keyboard focus visibility — a uniform, theme-respecting outline on keyboard focus for every control that doesn't draw its own.</summary>
internal static class FocusVisuals
{
    // Set by navigation keys, cleared by any mouse press.
    private static bool Keyboard;

    public static void Install()
    {
        // (true): also for already-handled events.
        EventManager.RegisterClassHandler(typeof(Control), FrameworkElement.LoadedEvent, new RoutedEventHandler(ApplyDefaultFocusVisual), handledEventsToo: true);
        // SizeChanged repeats the check for controls whose style is settled after Loaded; once
        // replaced, the resource reference counts as a local value, so later passes return early.
        EventManager.RegisterClassHandler(typeof(Control), FrameworkElement.SizeChangedEvent,
            new SizeChangedEventHandler((s, e) => ApplyDefaultFocusVisual(s, e)), handledEventsToo: true);

        // With Alt held the key arrives as Key.System and the real key is in SystemKey; any
        // non-navigation key clears the flag.
        EventManager.RegisterClassHandler(typeof(UIElement), UIElement.PreviewKeyDownEvent,
            new KeyEventHandler((s, e) => Keyboard = IsNavigationKey((e.Key == Key.System ? e.SystemKey : e.Key))), handledEventsToo: true);   // Alt+letter → Key.System
        EventManager.RegisterClassHandler(typeof(UIElement), UIElement.PreviewMouseDownEvent,
            new MouseButtonEventHandler((s, e) => Keyboard = false), handledEventsToo: true);

        foreach (Type leaf in new[] { typeof(DataGridCell), typeof(DataGridRow), typeof(ListBoxItem), typeof(TreeViewItem) })
            EventManager.RegisterClassHandler(leaf, UIElement.PreviewGotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(OnPreviewGotKeyboardFocus), handledEventsToo: true);
    }

    /// <summary>
    /// PageUp through Down in the Key enum covers PageUp, PageDown, End, Home and the four arrows.
    /// </summary>
    private static bool IsNavigationKey(Key k) => k == Key.Tab || k >= Key.PageUp && k <= Key.Down;

    private static void OnPreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Focus moving to a child also routes through the item with NewFocus set to that child, so
        // only focus landing on the item itself is handled.
        if (sender is not FrameworkElement el || e.NewFocus != el) return;
        if (Keyboard)
        {
            if (Hidden.Remove(el, out Style? off))
                el.FocusVisualStyle = off;
        }
        else if (el.FocusVisualStyle is { } own)
        {
            Hidden[el] = own;
            el.FocusVisualStyle = null;
            // If the item unloads before keyboard focus comes back, this handler puts the detached
            // style back and then unsubscribes.
            el.Unloaded += OnUnloaded;
        }
    }

    private static void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement el)
        {
            if (Hidden.Remove(el, out Style? off))
                el.FocusVisualStyle = off;
            el.Unloaded -= OnUnloaded;
        }
    }

    // Outline styles detached while focus arrives by mouse, restored on keyboard focus.
    private static readonly Dictionary<FrameworkElement, Style> Hidden = new();

    private static void ApplyDefaultFocusVisual(object sender, RoutedEventArgs e)
    {
        if (sender is not Control c || c.FocusVisualStyle == null) return;
        if (DependencyPropertyHelper.GetValueSource(c, FrameworkElement.FocusVisualStyleProperty).BaseValueSource
            is not (BaseValueSource.Default or BaseValueSource.DefaultStyle or BaseValueSource.DefaultStyleTrigger))
            return;   // a screen deliberately set it
        c.SetResourceReference(FrameworkElement.FocusVisualStyleProperty, SystemParameters.FocusVisualStyleKey);
    }
}
