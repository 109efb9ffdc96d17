using System.Windows;
using System.Windows.Automation.Peers;

namespace App.Licensing;

/// <summary>
/// Base of the custom-drawn editors (zone masks, rule lines, schedules, annotations): a plain
/// FrameworkElement that screen readers see as a focusable control under its automation name.
/// </summary>
internal abstract class AutomationHostElement : FrameworkElement
{
    protected override AutomationPeer OnCreateAutomationPeer() => new HostPeer(this);

    private sealed class HostPeer(AutomationHostElement owner) : FrameworkElementAutomationPeer(owner)
    {
        protected override string GetClassNameCore() => Owner.GetType().Name;

        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Custom;

        protected override bool IsControlElementCore() => true;

        protected override bool IsContentElementCore() => true;
    }
}
