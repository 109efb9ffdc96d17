// Accessible names for the glyph-only buttons, taken from the tooltip that already exists — a
// control's computed name comes from Content, which for these buttons is an emoji or empty, so
// without this a screen reader has nothing to announce.
namespace App.Cameras;

using System.Linq;
using System.Text.RegularExpressions;

using System.Windows; using System.Windows.Automation; using System.Windows.Controls; using System.Windows.Controls.Primitives; using CaltaRio.App; using Localization;

static class ButtonAutomation
{
    static readonly DependencyProperty NameFromToolTipProperty = DependencyProperty.RegisterAttached(StringTable.StringAt308(), typeof(bool), typeof(ButtonAutomation));

    /// <summary>
    /// The name is reapplied on load, on resize and when the tooltip opens. The last handler also
    /// runs for events that are already handled.
    /// </summary>
    public static void RegisterButtonHandlers()
    {
        EventManager.RegisterClassHandler(typeof(ButtonBase), FrameworkElement.LoadedEvent,
            (RoutedEventHandler)((sender, _) => ApplyName((ButtonBase)sender)));
        EventManager.RegisterClassHandler(typeof(ButtonBase), FrameworkElement.SizeChangedEvent,
            (SizeChangedEventHandler)((sender, _) => ApplyName((ButtonBase)sender)));
        EventManager.RegisterClassHandler(typeof(ButtonBase), ToolTipService.ToolTipOpeningEvent,
            (ToolTipEventHandler)((sender, _) => ApplyName((ButtonBase)sender)), true);
    }

    static void ApplyName(ButtonBase button)
    {
        // A name set elsewhere is left alone. Only a name this class set itself may be replaced.
        if (!(bool)button.GetValue(NameFromToolTipProperty) &&
            AutomationProperties.GetName(button) is { Length: > 0 }) return;
        // Only buttons with a non-empty string tooltip and no readable text content are named.
        if (button.ToolTip is not string toolTip || toolTip.Length <= 0 || !HasVisibleContent(button.Content)) return;
        var match = Regex.Match(toolTip, StringTable.StringAt307());
        // When the pattern matches, group 1 becomes the name and group 2 the accelerator key.
        // Otherwise the whole tooltip is used as the name.
        AutomationProperties.SetName(button, match.Success ? match.Groups[1].Value : toolTip);
        if (match.Success) AutomationProperties.SetAcceleratorKey(button, match.Groups[2].Value);
        button.SetValue(NameFromToolTipProperty, true); // the name came from the tooltip, so a later one may replace it
    }

    /// <summary>
    /// True for null content, text without any letters, or a GlyphIcon.
    /// </summary>
    internal static bool HasVisibleContent(object content) => content is null || (content is string text
        ? !text.Any(char.IsLetter) : content is GlyphIcon);
}
