using App.Charting;
using Localization;

namespace Support;

/// <summary>
/// Remembers the LAN addresses seen for each recorder, keyed by device id.
/// </summary>
internal static class LanAddressStore
{
    public static void SaveAddresses(Guid deviceId, IReadOnlyList<string> addresses)
    {
        // An empty list returns without saving, so an earlier set of addresses for the device is
        // never wiped.
        if (addresses.Count == 0)
            return;

        var map = BindingHelper.Load<Dictionary<string, string[]>>(StringTable.LanAddressesKey())
                  ?? new Dictionary<string, string[]>();
        // The whole entry for the device is replaced each time, so only the latest addresses are
        // kept for it.
        map[deviceId.ToString(StringTable.StringAt104())] = addresses.ToArray();
        BindingHelper.Save(StringTable.LanAddressesKey(), map);
    }

    /// <summary>
    /// Addresses from every device are merged, and duplicates shared between devices collapse to
    /// one.
    /// </summary>
    public static IReadOnlyList<string> LoadAddresses() =>
        (BindingHelper.Load<Dictionary<string, string[]>>(StringTable.LanAddressesKey())
         ?? new Dictionary<string, string[]>())
        .Values
        .SelectMany(addresses => addresses)
        .Distinct()
        .ToArray();
}

/// <summary>
/// Values kept by name between runs, each as a JSON file of that name in the data root.
/// </summary>
internal static class BindingHelper
{
    /// <summary>The stored value, or default when none is stored or it cannot be read.</summary>
    public static T? Load<T>(string name) => App.Cameras.JsonFileStore.Load<T>(System.IO.Path.Combine(CaltaRio.App.App.DataRoot, name));

    public static void Save<T>(string name, T value) => App.Cameras.JsonFileStore.Save(System.IO.Path.Combine(CaltaRio.App.App.DataRoot, name), value);

    /// <summary>The name a value of one camera's page is kept under: the camera, its transport and the value's own name.</summary>
    public static string PageKey(Guid camera, CaltaRio.Core.CameraTransport transport, string name) => $"{camera:N}-{transport}-{name}.json";


    /// <summary>Gives the element the height kept under the name as its least height, so a page built again keeps its place while it loads.</summary>
    public static void RestoreHeight(System.Windows.FrameworkElement element, string name)
    {
        if (Load<double?>(name) is { } height) element.MinHeight = height;
    }

    /// <summary>Keeps the element's present height under the name.</summary>
    public static void SaveHeight(System.Windows.FrameworkElement element, string name) => Save(name, element.ActualHeight);

    /// <summary>Shows the sentence in the panel as a line the screen reader announces; a later sentence replaces it.</summary>
    public static void Announce(System.Windows.Controls.Panel panel, string sentence)
    {
        System.Windows.Controls.TextBlock? line = panel.Children.OfType<System.Windows.Controls.TextBlock>().FirstOrDefault(block => Equals(block.Tag, nameof(Announce)));
        if (line == null)
        {
            line = new System.Windows.Controls.TextBlock { Tag = nameof(Announce), TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(8, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center };
            System.Windows.Automation.AutomationProperties.SetLiveSetting(line, System.Windows.Automation.AutomationLiveSetting.Polite);
            panel.Children.Add(line);
        }
        line.Text = sentence;
    }
}
