using App.Cameras;
using App.Licensing;
using Support;

namespace CaltaRio.App;

public partial class App
{
    /// <summary>
    /// The class handlers every window of the program shares, registered once at start-up before the
    /// first window opens: busy rings on clicks, keyboard focus outlines and navigation, tooltips for
    /// clipped text, accessible names, tree scrolling, wheel scrolling and the popups' entry motion.
    /// </summary>
    static void RegisterClassHandlers()
    {
        ButtonActivity.Initialize();
        FocusVisuals.Install();
        FocusBehaviors.RegisterClassHandlers();
        TooltipBehavior.Register();
        AutomationNameHelper.RegisterHandlers();
        ButtonAutomation.RegisterButtonHandlers();
        TreeViewBringIntoView.Register();
        WheelScroller.Register();
        ElementMotion.DisablePopupAnimations();
    }
}
