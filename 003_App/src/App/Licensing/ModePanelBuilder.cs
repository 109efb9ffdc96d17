/*
 * Builds the per-feature access-mode editor and a deferred reader for it: each feature that both
 * the device registry and the licence feature rows list gets a row of three radio buttons, checked
 * from the current policy. The returned Build function turns whatever is checked at the moment it
 * runs into a new DataRootFilter.
 */
using System.Windows;
using System.Windows.Controls;
using CaltaRio.Core;
using Localization;
using Playback;

namespace App.Licensing;

internal static class ModePanelBuilder
{
    public static (StackPanel Panel, Func<DataRootFilter> Build) BuildModePanel()
    {
        StackPanel panel = new StackPanel { Name = StringTable.sd() };
        Dictionary<string, RadioButton[]> rows = new();
        // ToDictionary throws if two feature rows share a key.
        Dictionary<string, FeatureTile> catalogEntries = LicenseFormatter.BuildFeatureRows(LicenseGate.a(), AccessGuard.Policy)
            .ToDictionary(f => f.Key);

        foreach (DeviceInfo feature in DeviceRegistry.All.Where(f => catalogEntries.ContainsKey(f.Key)))
        {
            DockPanel rowPanel = new DockPanel { Margin = new Thickness(0, 1, 0, 1) };
            int current = (int)AccessGuard.Policy.GetMode(feature.Key);
            // Button position is the FeatureMode value: a mode stored as 1 checks the second
            // button.
            RadioButton[] buttons = new[] { StringTable.Kn(), StringTable.kR(), StringTable.sE() }
                .Select((label, i) => new RadioButton
                {
                    Content = label,
                    IsChecked = i == current,
                    Height = 26, MinHeight = 26,
                    Margin = new Thickness(14, 0, 0, 0),
                    VerticalContentAlignment = VerticalAlignment.Center
                })
                .ToArray();

            // The buttons share no group name, so each row's own stack makes them one exclusive
            // group per feature.
            StackPanel buttonStack = new StackPanel { Orientation = Orientation.Horizontal, Children = { buttons[0], buttons[1], buttons[2] } };
            DockPanel.SetDock(buttonStack, Dock.Right);
            rowPanel.Children.Add(buttonStack);

            TextBlock name = new TextBlock { Text = feature.Name, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
            if (catalogEntries.TryGetValue(feature.Key, out FeatureTile? catalogEntry) && catalogEntry.Dimmed)
            {
                name.Text += StringTable.se();
                name.SetResourceReference(TextBlock.ForegroundProperty, StringTable.StringAt17());
            }
            rowPanel.Children.Add(name);
            rows[feature.Key] = buttons;
            panel.Children.Add(rowPanel);
        }

        // With no button checked FindIndex gives -1, which Math.Max turns into mode 0; only
        // features shown here get a mode.
        return (panel, () => new DataRootFilter
        {
            Modes = rows.ToDictionary(
                kv => kv.Key,
                kv => (FeatureMode)Math.Max(0, Array.FindIndex(kv.Value, b => b.IsChecked == true)))
        });
    }
}
