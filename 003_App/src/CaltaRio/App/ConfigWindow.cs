using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using App.Licensing;
using Localization;

namespace CaltaRio.App;

/// <summary>
/// The main window's configuration section: which features the program offers (the access policy
/// of AccessGuard), one row per feature with its mode, and the list of features to jump to. The
/// main window shows its body and its navigation in the section's two surfaces.
/// </summary>
internal sealed class ConfigWindow : Window
{
    private readonly MainWindow owner;
    private StackPanel? rows;
    private Func<DataRootFilter>? buildPolicy;

    public ConfigWindow(MainWindow owner)
    {
        this.owner = owner;
        Title = owner.Title;
    }

    /// <summary>The feature rows and the button that applies the chosen modes.</summary>
    public UIElement CreateBody()
    {
        (rows, buildPolicy) = ModePanelBuilder.BuildModePanel();
        var apply = new Button { HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) };
        AccessGuard.ApplyGate(apply, StringTable.SettingsPermission());
        apply.Click += OnApplyClick;
        var body = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(apply, Dock.Bottom);
        body.Children.Add(apply);
        body.Children.Add(new ScrollViewer { Content = rows, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        return body;
    }

    /// <summary>The features by name; picking one brings its row into view.</summary>
    public UIElement CreateNavigation()
    {
        var list = new ListBox { ItemsSource = DeviceRegistry.All, DisplayMemberPath = nameof(DeviceInfo.Name), Margin = new Thickness(6) };
        list.SelectionChanged += (_, _) =>
        {
            if (rows != null && list.SelectedItem is DeviceInfo feature)
                rows.Children.OfType<DockPanel>()
                    .FirstOrDefault(row => row.Children.OfType<TextBlock>().Any(name => name.Text.StartsWith(feature.Name, StringComparison.Ordinal)))
                    ?.BringIntoView();
        };
        return list;
    }

    /// <summary>Saves the chosen modes as the access policy; only a user allowed to change settings may.</summary>
    private void OnApplyClick(object sender, RoutedEventArgs e)
    {
        if (buildPolicy == null) return;
        try
        {
            AccessGuard.Demand(StringTable.SettingsPermission());
            AccessGuard.ApplyPolicy(buildPolicy());
        }
        catch (Exception exception) when (exception is InvalidOperationException or UnauthorizedAccessException or System.IO.IOException or ArgumentException)
        {
            owner.SetStatus(MainWindow.DescribeException(exception), StatusTone.Failure);
        }
    }
}
