using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using App.Cameras;
using App.Charting;
using App.Licensing;
using Localization;

namespace CaltaRio.App;

/// <summary>
/// The pages and services the main window hosts beyond the wall's: the licence section and the AI
/// page (footage search, stored detections, attendance, the machine's load) in the config section,
/// the AI page's live watch and picture cleanup, the notice of a newer release, and the stripes of
/// the camera tree.
/// </summary>
public partial class MainWindow
{
    /// <summary>The licence section, built when first shown (it polls the standing while it shows).</summary>
    private FrameworkElement? licensePage;

    /// <summary>The header button that starts the update once a newer release is found.</summary>
    private Button? updateButton;

    /// <summary>
    /// The pages the config section lists beside the guide, by name: the licence section, whose
    /// changes of the standing refresh the header and the licensed start-up work, and the recording
    /// monitor's AI page, whose opening prunes the AI pictures past their retention.
    /// </summary>
    internal IReadOnlyList<(string Name, Func<UIElement> Open)> HostedPages
    {
        get
        {
            var pages = new List<(string, Func<UIElement>)>
            {
                (StringTable.StringAt3785(), () => EnsureAllowed(StringTable.StringAt3785())
                    ? licensePage ??= LicensePanel.BuildLicensePanel(() => this, RefreshLicenseHeader)
                    : null!)
            };
            if (FeatureFlags.IsEnabled)
            {
                pages.Add((StringTable.MenuAvailability(), () =>
                {
                    PictureCleanup.StartCleanup();
                    return Controller.Page;
                }));
            }
            return pages;
        }
    }

    /// <summary>Hooks the hosted pages and the services they start.</summary>
    private void AttachHosts()
    {
        // The monitor asks for a tab of its page (a tile's availability entry, a stored detection):
        // the config section comes forward with the AI page, as RefreshDisplay brings a page of it.
        DiagnosticsPanel.Showing += () =>
        {
            SelectTab(StringTable.ConfigSectionTag());
            ShowConfigSection();
            layoutState?.Show(StringTable.MenuAvailability());
        };

        // The live watch starts with the window's other background work, not in a verification run;
        // closing the window stops it (recordingMonitor.Stop).
        Loaded += (_, _) =>
        {
            if (allowMultiSelect)
                Controller.StartWatching();
        };

        UpdatePanel.Found += ShowUpdateButton;
        TreeStripes.Attach(cameraTreeView);
    }

    /// <summary>A newer release was found: the header offers it, and a click brings the guide's update chapter
    /// forward (RefreshDisplay) and downloads and installs it.</summary>
    private void ShowUpdateButton(string version)
    {
        if (updateButton == null)
        {
            updateButton = new Button();
            updateButton.Click += async (_, _) =>
            {
                RefreshDisplay();
                await UpdatePanel.InstallAsync(this);
            };
            tabHeaderPanel.Children.Insert(0, updateButton);
        }
        updateButton.Content = StringTable.StringAt4773() + version;
    }
}
