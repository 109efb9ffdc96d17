using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using App.Cameras;
using CaltaRio.App;
using Localization;
using Playback;
using Support;

namespace App.Licensing;

/// <summary>Host-side feature access policy: load, persist, query and apply it to controls.</summary>
public static class AccessGuard
{
    /// <summary>
    /// Replaced wholesale by LoadPolicy and ApplyPolicy, never mutated in place, so readers always
    /// see one complete policy.
    /// </summary>
    public static DataRootFilter Policy { get; private set; } = new();

    /// <summary>Raised after the policy has been replaced. Subscribe/unsubscribe by static method group.</summary>
    public static event Action? Changed;

    /// <summary>Read the policy file from the data root.</summary>
    public static void LoadPolicy() => Policy = DataRootFilter.a(CaltaRio.App.App.DataRoot);

    /// <summary>Raise <see cref="Changed"/>.</summary>
    public static void RaiseChanged() => Changed?.Invoke();

    /// <summary>Effective access: policy read-AND-gated by the feature gate (defense in depth).</summary>
    public static bool IsAllowed(string feature) => Policy.A(feature, LicenseGate.a()) && PermissionGate.IsAllowed(feature);

    /// <summary>Audit and refuse a blocked action.</summary>
    public static void Demand(string feature)
    {
        // Allowed actions return silently; only a refusal is audited and thrown.
        if (IsAllowed(feature)) return;

        // Audit before throwing so the refusal is recorded even if the caller swallows the
        // exception.
        CaltaRio.App.App.Audit.A(StringTable.Sz() + feature, StringTable.ey(), null, StringTable.sA());
        throw new InvalidOperationException(DescribeDenial(feature));
    }

    /// <summary>Reason text for a blocked action.</summary>
    public static string DescribeDenial(string feature)
    {
        // A feature key missing from the registry is never treated as catalog-restricted, and its
        // raw key is shown as the name.
        DeviceInfo? entry = DeviceRegistry.All.FirstOrDefault(f => f.Key == feature);
        bool catalogRestricted = entry != null && !DeviceRegistry.A(LicenseGate.a(), entry);
        // Reason priority: the permission gate's refusal wins over a catalog restriction, which
        // wins over the generic policy text.
        return (!PermissionGate.IsAllowed(feature) ? StringTable.sb()
                 : catalogRestricted ? StringTable.sa() : StringTable.sB())
            + (DeviceRegistry.All.FirstOrDefault(f => f.Key == feature)?.Name ?? feature)
            + StringTable.dI();
    }

    public static void ApplyGate(FrameworkElement element, string feature)
    {
        // Visibility comes from the policy alone; a feature that is visible but refused by the
        // gates stays shown yet disabled, so the user can learn why.
        element.Visibility = Policy.a(feature, LicenseGate.a())
            ? Visibility.Visible
            : Visibility.Collapsed;

        bool allowed = IsAllowed(feature);
        element.IsEnabled = allowed;
        element.ToolTip = allowed ? null : DescribeDenial(feature);
        // Disabled elements show no tooltip by default; without this the denial text would never
        // appear.
        ToolTipService.SetShowOnDisabled(element, true);

        // The attached hint marks disabled elements for the click handler; clearing it on allow
        // keeps stale features from being reported.
        if (allowed)
            element.ClearValue(OverlayHintProperty);
        else
            element.SetValue(OverlayHintProperty, feature);
    }

    private static readonly DependencyProperty OverlayHintProperty =
        DependencyProperty.RegisterAttached(StringTable.sC(), typeof(string), typeof(AccessGuard));

    /// <summary>
    /// One class handler covers every element, so gated controls need no per-instance subscription.
    /// </summary>
    static AccessGuard()
    {
        // (true) = also for already-handled events.
        EventManager.RegisterClassHandler(typeof(FrameworkElement), UIElement.PreviewMouseLeftButtonUpEvent,
            new System.Windows.Input.MouseButtonEventHandler(OnPreviewMouseLeftButtonUp), handledEventsToo: true);
    }

    /// <summary>
    /// Disabled elements get no mouse events, so the click is caught at the tree root and
    /// hit-tested down to the blocked control.
    /// </summary>
    private static void OnPreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Evaluate once per root only.
        if (sender is not FrameworkElement root || VisualTreeHelper.GetParent(root) != null) return;
        // Walks up from the hit visual to the first ancestor carrying a hint, switching to the
        // logical tree for non-visual nodes such as content elements.
        DependencyObject? node = VisualTreeHelper.HitTest(root, e.GetPosition(root))?.VisualHit;
        while (node != null && node.GetValue(OverlayHintProperty) == null)
            node = node is System.Windows.Media.Visual || node is System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(node)
                : LogicalTreeHelper.GetParent(node);

        // An enabled hinted element means access was restored since it was tagged; no notice then.
        if (node is not UIElement hit || hit.IsEnabled) return;
        if (hit.GetValue(OverlayHintProperty) is not string feature) return;

        CaltaRio.App.App.Audit.A(StringTable.Sz() + feature, StringTable.ey(), null, StringTable.sA());
        Window? owner = Window.GetWindow(hit) ?? Application.Current?.MainWindow;
        if (owner != null) StatusToast.Show(owner, DescribeDenial(feature), StatusTone.Neutral);
    }

    /// <summary>Persist `policy`, audit every changed feature mode and notify subscribers.</summary>
    public static void ApplyPolicy(DataRootFilter policy)
    {
        // Start and end markers bracket the per-feature entries in the audit trail.
        CaltaRio.App.App.Audit.A(StringTable.sc(), StringTable.sD());

        // Persist before swapping in memory, so a failed save leaves the current policy and
        // subscribers unchanged.
        policy.B(CaltaRio.App.App.DataRoot);
        // Compares against the still-current Policy, so this must run before the assignment below;
        // only changed modes are logged.
        foreach (DeviceInfo f in DeviceRegistry.All.Where(f => Policy.A(f.Key) != policy.A(f.Key)))
            CaltaRio.App.App.Audit.A(StringTable.Sz() + f.Key,
                policy.A(f.Key).ToString().ToLowerInvariant());
        Policy = policy;
        CaltaRio.App.App.Audit.A(StringTable.sc(), StringTable.kp());
        Changed?.Invoke();
    }
}
