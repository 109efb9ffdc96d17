/*
 * One shared Popup serves as the toast for every window. Show replaces its content, reopens it
 * centred near the owner's bottom edge and starts Fade; Hide just closes it. The static generation
 * counter ties each delayed dismissal to the call that started it. Any later Show, or a click on
 * the report button, bumps the counter, so an older timer finds a mismatch and leaves the popup
 * open. The popup, and its minimize and close handlers, are created on the first call only, so
 * those handlers belong to the first owner.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using CaltaRio.App;
using Localization;

namespace Support;

/// <summary>The floating status pill: a popup anchored near the bottom edge of a window that
/// dismisses itself after a delay, or at once when clicked.</summary>
internal static class StatusToast
{
    /// <summary>
    /// Win32 call used by DisableActivation to change the popup window's z-order.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
    private static extern bool SetWindowPos(
        nint hWnd, nint hWndInsertAfter, int x, int y, int cx, int cy, uint flags);

    private static Popup? strip;
    private static long generation;                 // identity token for Fade's delayed dismissal
    /// <summary>
    /// Gap in device-independent units between the pill's bottom and the owner's bottom edge.
    /// </summary>
    private const double bottomMargin = 64;

    /// <summary>
    /// Shortcut with no click callback, the default delay for the tone, and the report button
    /// offered.
    /// </summary>
    public static void Show(Window owner, string text, StatusTone tone)
        => Show(owner, text, tone, null, null, true);

    /// <summary>Shows the pill over <paramref name="owner"/>. Does nothing for blank text or a hidden
    /// or minimized owner. Failures stay up longer and, when <paramref name="offerReport"/> is set,
    /// carry a button that sends the message to support.</summary>
    public static void Show(Window owner, string text, StatusTone tone, Action? clicked, TimeSpan? duration, bool offerReport = true)
    {
        if (string.IsNullOrWhiteSpace(text) || !owner.IsVisible || owner.WindowState == WindowState.Minimized)
            return;
        // Taking a new token first means a Fade still pending from an earlier call no longer
        // matches.
        long shown = ++generation;
        if (strip == null)
        {
            strip = new Popup
            {
                AllowsTransparency = true, StaysOpen = true, Placement = PlacementMode.Custom,
                PopupAnimation = PopupAnimation.None, Focusable = false,
            };
            // Centres horizontally and sits 64 above the bottom: owner 800×600 and pill 300×50
            // give (250, 486).
            strip.CustomPopupPlacementCallback = static (popupSize, targetSize, _) =>
                [new CustomPopupPlacement(new Point((targetSize.Width - popupSize.Width) / 2,
                    targetSize.Height - popupSize.Height - bottomMargin), PopupPrimaryAxis.None)];
            // Runs on every open, since the popup's window can differ between openings.
            strip.Opened += static (_, _) => DisableActivation(strip!);
            owner.StateChanged += (_, _) =>
            {
                if (owner.WindowState == WindowState.Minimized) Hide();
            };
            owner.Closed += static (_, _) => Hide();
        }
        strip.PlacementTarget = owner;
        // Passing null when offerReport is false means no report button is built.
        strip.Child = BuildContent(text, tone, offerReport ? owner : null);
        // Clicking the pill dismisses it at once.
        strip.Child.MouseLeftButtonUp += (_, _) =>
        {
            Hide();
            // The caller's callback runs after the pill is already closed.
            clicked?.Invoke();
        };
        strip.IsOpen = false;   // re-trigger so the placement callback re-lays-out around the new content
        strip.IsOpen = true;
        // An explicit duration wins; otherwise failures stay 7000 ms and other tones 3000 ms.
        // Fractional milliseconds are dropped by the cast.
        int delayMs = duration.HasValue
            ? (int)duration.Value.TotalMilliseconds
            : tone == StatusTone.Failure ? 7000 : 3000;
        // Not awaited, so Show returns at once and the timer runs in the background.
        _ = Fade(shown, delayMs);
    }

    public static void Hide()
    {
        if (strip != null) strip.IsOpen = false;
    }

    private static async Task Fade(long shown, int delayMs)
    {
        await Task.Delay(delayMs);
        // Closes only if no Show or report click has changed the token since this timer started.
        if (shown == generation) Hide();
    }

    /// <summary>
    /// Builds a Grid with a shadow Border behind a card Border, which holds the headline, an
    /// optional detail line and an optional report button.
    /// </summary>
    internal static FrameworkElement BuildContent(string text, StatusTone tone, Window? reportFrom = null)
    {
        // Chooses the resource key for the text colour by tone; any other tone uses the default
        // key.
        string foreground = tone switch
        {
            StatusTone.Success => StringTable.StringAt277(),
            StatusTone.Failure => StringTable.StringAt278(),
            StatusTone.Unsupported => StringTable.Ll(),
            _ => StringTable.En(),
        };
        // Splits at the first newline only, so further newlines stay inside the detail text.
        string[] lines = StatusText.PrefixWithSymbol(text, tone).Split('\n', 2, StringSplitOptions.None);

        var headline = new TextBlock
        {
            Text = lines[0], FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
            MaxWidth = 620, TextAlignment = TextAlignment.Center,
        };
        headline.SetResourceReference(TextBlock.ForegroundProperty, foreground);
        var stack = new StackPanel { Children = { headline } };

        if (lines.Length > 1)
        {
            var detail = new TextBlock
            {
                Text = lines[1], TextWrapping = TextWrapping.Wrap, MaxWidth = 620,
                TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 3, 0, 0),
            };
            detail.SetResourceReference(TextBlock.ForegroundProperty, StringTable.En());
            stack.Children.Add(detail);
        }

        // The report button appears only for failures that have a window to report from.
        if (tone == StatusTone.Failure && reportFrom != null)
        {
            var report = new Button
            {
                Content = StringTable.aeP(), HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 8, 0, 0), Padding = new Thickness(10, 0, 10, 0),
            };
            report.Click += async (_, e) =>
            {
                e.Handled = true;
                generation++;   // keeps the pending dismissal from closing the pill mid-report
                SupportReporter.SupportResult result;
                // The busy state covers only the submission and ends before the reply is shown.
                using (ButtonActivity.Begin(report, true))
                    result = await SupportReporter.SubmitTextAsync(lines[0], reportFrom);
                // The reply is shown with offerReport false, so it carries no report button even
                // when it is a failure, and it starts its own timer.
                Show(reportFrom, result.Message, result.Tone, null, null, false);
            };
            stack.Children.Add(report);
        }

        var card = new Border
        {
            Child = stack,
            Padding = new Thickness(20, 12, 20, 12),
            BorderThickness = new Thickness(2),
        };
        card.SetResourceReference(Border.BackgroundProperty, StringTable.LV());
        card.SetResourceReference(Border.CornerRadiusProperty, StringTable.aiD());
        // The default tone gets a neutral border key; every other tone reuses its text colour key.
        card.SetResourceReference(Border.BorderBrushProperty, tone == default ? StringTable.StringAt330() : foreground);

        // Added first in the Grid, the shadow draws under the card; its White background is
        // replaced by the resource reference below.
        var shadow = CornerRadiusThemes.SetCornerResource(new Border { Background = Brushes.White }, StringTable.aiD());
        shadow.SetResourceReference(Border.BackgroundProperty, StringTable.LV());
        shadow.SetResourceReference(UIElement.EffectProperty, StringTable.aEn());

        // The 16-unit margin leaves space around the card inside the popup for the shadow effect
        // to draw.
        return new Grid { Margin = new Thickness(16), Cursor = Cursors.Hand, Children = { shadow, card } };
    }

    /// <summary>Re-asserts the popup's z-order through Win32 without activating it.</summary>
    internal static void DisableActivation(Popup popup)
    {
        // Works only once the child is shown in its own HwndSource; the flags leave size and
        // position unchanged.
        if (popup.Child != null && PresentationSource.FromVisual(popup.Child) is HwndSource src)
            SetWindowPos(src.Handle, new IntPtr(-2) /* HWND_NOTOPMOST */, 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0010 /* SWP_NOSIZE|NOMOVE|NOACTIVATE */);
    }
}
