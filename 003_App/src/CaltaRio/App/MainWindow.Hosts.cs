using System;
using System.Windows;
using System.Windows.Controls;
using App.Cameras;
using App.Charting;
using App.Licensing;
using Localization;

namespace CaltaRio.App;

/// <summary>
/// The sections and services the main window hosts beyond the wall's: the licence section, the AI
/// page (footage search, stored detections, attendance) with its live watch and picture cleanup,
/// the notice of a newer release, and the stripes of the camera tree.
/// </summary>
public partial class MainWindow
{
    /// <summary>The header button that starts the update once a newer release is found.</summary>
    private Button? updateButton;

    /// <summary>Places the hosted sections in the window and hooks the services they start.</summary>
    private void AttachHosts()
    {
        // The licence section is the tab UpdatePtzControls looks up and gates (IsTabWithKeyTag); a
        // change of the standing refreshes the header and the licensed start-up work.
        AddHostedSection(StringTable.StringAt3785(), () => LicensePanel.BuildLicensePanel(() => this, RefreshLicenseHeader), null);

        // The AI page is the recording monitor's page, shown when the user opens its tab or when the
        // monitor asks for one of its tabs (a tile's availability entry, a stored detection). Opening
        // it prunes the AI pictures past their retention.
        if (FeatureFlags.IsEnabled)
        {
            TabItem aiTab = AddHostedSection(StringTable.MenuAvailability(), () => Controller.Page, PictureCleanup.StartCleanup);
            DiagnosticsPanel.Showing += () => MainTabs.SelectedItem = aiTab;
        }

        // The live watch starts with the window's other background work, not in a verification run;
        // closing the window stops it (deviceGateway.Stop).
        Loaded += (_, _) =>
        {
            if (allowMultiSelect)
                Controller.StartWatching();
        };

        UpdatePanel.Found += ShowUpdateButton;
        TreeStripes.Attach(cameraTreeView);
    }

    /// <summary>
    /// A section beside the wall's: a tab carrying <paramref name="tag"/> in the section strip and a
    /// surface over the content area, shown while that tab is selected. The content is built when the
    /// section first shows; <paramref name="shown"/> runs each time it shows.
    /// </summary>
    private TabItem AddHostedSection(string tag, Func<UIElement> build, Action? shown)
    {
        var tab = new TabItem { Tag = tag, Header = tag };
        AttachTabItemHandlers(tab);
        MainTabs.Items.Add(tab);
        var surface = new Border { Visibility = Visibility.Collapsed };
        Grid.SetColumnSpan(surface, 2);
        contentGrid.Children.Add(surface);
        MainTabs.SelectionChanged += (_, _) =>
        {
            bool selected = MainTabs.SelectedItem == tab;
            surface.Visibility = selected ? Visibility.Visible : Visibility.Collapsed;
            if (!selected)
                return;
            surface.Child ??= build();
            shown?.Invoke();
        };
        return tab;
    }

    /// <summary>A newer release was found: the header offers it, and a click downloads and installs it.</summary>
    private void ShowUpdateButton(string version)
    {
        if (updateButton == null)
        {
            updateButton = new Button();
            updateButton.Click += async (_, _) => await UpdatePanel.InstallAsync(this);
            tabHeaderPanel.Children.Insert(0, updateButton);
        }
        updateButton.Content = StringTable.StringAt4773() + version;
    }
}
