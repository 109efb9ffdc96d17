/*
 * A WPF window for one configured camera or recorder, with two tabs: a camera-list page (a grid of
 * the recorder's slots or channels, a toolbar and the device's settings sections) and a
 * maintenance page (an editor, the device's accounts, a progress card and a finish choice). Device
 * calls go through ConnectAsync, which shares one pending connect among all callers until it
 * faults or is cancelled, on the page-wide cancellation source that CloseWindow cancels and
 * ResetCancellation replaces. InitializeAsync2 reads facts, channels, accounts and capabilities
 * and rebuilds the sections; ScanDevicesAsync reads the recorder's lineup. Both end in
 * RefreshCameraRows, which syncs the grid's rows. Until the device first answers (hasChanges),
 * flags stored under BuildResourceKey decide what shows.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using App.Charting;
using App.Copying;
using D;
using Localization;
using Support;
using Camera = Devices.DeviceUser;
using StatusTone = CaltaRio.App.StatusTone;

namespace App.Cameras;

public sealed partial class MainWindow2 : Window
{
    /// <summary>
    /// Builds the camera-list page once, from the constructor. headerLayout, channelGrid and the
    /// other parts are fields, so a second call would add the header, columns and handlers again.
    /// </summary>
    private UIElement BuildCameraListPage()
    {
        // One CameraActions object carries every toolbar and grid handler of this page and reaches
        // the window through Owner.
        CameraActions actions = new();
        actions.Owner = this;
        // CreateSectionPanel puts the close button and the title into headerLayout and returns a
        // panel that starts with it; headerText follows right under it.
        StackPanel page = CreateSectionPanel(StringTable.FO(), headerLayout);
        page.Children.Add(headerText);
        // The add button starts collapsed; RefreshCameraRows and ApplyAccessState later decide
        // whether it shows and whether it can be clicked.
        addButton = CreateActionButton(StringTable.hq(), true, this);
        addButton.Margin = new Thickness(0, 0, 8, 0);
        addButton.Visibility = Visibility.Collapsed;
        addButton.Click += actions.OnConnectClick;
        editButton = CreateActionButton(StringTable.hR(), false, this);
        editButton.Margin = new Thickness(0, 0, 8, 0);
        editButton.Click += actions.OnDisconnectClick;
        // Starts disabled with its plain label; UpdateClearButton enables it and puts the ticked
        // count into its label once rows are ticked.
        clearButton = CreateActionButton(StringTable.StringAt324(), false, this);
        clearButton.Margin = new Thickness(0);
        clearButton.MinWidth = 90.0;
        clearButton.IsEnabled = false;
        clearButton.Click += actions.OnRefreshClick;
        Button reconnectButton = CreateActionButton(StringTable.hr(), false, this);
        reconnectButton.Margin = new Thickness(0, 0, 8, 0);
        reconnectButton.Click += actions.OnReconnectClick;
        Button testButton = CreateActionButton(StringTable.hS(), false, this);
        testButton.Margin = new Thickness(0);
        testButton.Click += actions.OnTestClick;
        Button startButton = CreateActionButton(StringTable.hs(), false, this);
        startButton.Margin = new Thickness(0, 0, 8, 0);
        startButton.Click += actions.OnStartClick;
        Button stopButton = CreateActionButton(StringTable.StringAt329(), false, this);
        stopButton.Margin = new Thickness(8, 0, 0, 0);
        stopButton.Click += actions.OnStopClick;
        Button saveButton = CreateActionButton(StringTable.ed(), false, this);
        saveButton.Margin = new Thickness(8, 0, 0, 0);
        saveButton.Click += actions.OnSaveClick;
        Button addressButton = CreateActionButton(StringTable.AddressLabel(), false, this);
        addressButton.Margin = new Thickness(8, 0, 0, 0);
        addressButton.Click += actions.OnAddressClick;
        // Two rows of buttons: the first five in one wrap panel, then the four run buttons under
        // it with an 8-pixel gap.
        StackPanel toolbar = new()
        {
            Margin = new Thickness(0, 0, 0, 8),
            Children =
            {
                new WrapPanel
                {
                    Children =
                    {
                        addButton,
                        editButton,
                        clearButton,
                        saveButton,
                        addressButton
                    }
                },
                new WrapPanel
                {
                    Margin = new Thickness(0, 8, 0, 0),
                    Children =
                    {
                        startButton,
                        reconnectButton,
                        testButton,
                        stopButton
                    }
                }
            }
        };
        // The grid shows the rows collection, which RefreshCameraRows syncs in place, so the
        // binding never needs to be set again.
        DataGridHelper.ApplyDataGridStyles(channelGrid, null, false, true);
        channelGrid.ItemsSource = rows;
        // The tick column: a centred CheckBox bound two-way, with PropertyChanged as trigger so a
        // click reaches the row at once instead of when the cell loses focus.
        FrameworkElementFactory checkFactory = new(typeof(CheckBox));
        checkFactory.SetBinding(ToggleButton.IsCheckedProperty, new Binding(StringTable.StringAt211())
        {
            Mode = BindingMode.TwoWay,
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
        });
        // A second row property decides whether the box can be ticked at all.
        checkFactory.SetBinding(UIElement.IsEnabledProperty, new Binding(StringTable.GG()));
        checkFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        checkFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        DataGridHelper.ResetFactoryLayout(checkFactory);
        channelGrid.Columns.Add(new DataGridTemplateColumn
        {
            Header = StringTable.StringAt2(),
            CellTemplate = new DataTemplate
            {
                VisualTree = checkFactory
            },
            Width = 34.0
        });
        // The shared cell style is based on the theme's implicit TextBlock style, so the cells
        // keep the theme and only add a small margin and ellipsis trimming.
        actions.CellStyle = new Style(typeof(TextBlock), (Style)FindResource(typeof(TextBlock)));
        actions.CellStyle.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(5, 1, 5, 1)));
        actions.CellStyle.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
        // Both the bold and the state styles derive from the shared cell style, so they keep its
        // margin and trimming.
        Style boldStyle = new(typeof(TextBlock), actions.CellStyle);
        boldStyle.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.SemiBold));
        Style stateStyle = new(typeof(TextBlock), actions.CellStyle);
        // The state column's colour follows a boolean row property: true and false each pick a
        // dynamic resource brush; any other value, such as null, matches neither trigger and keeps
        // the default colour.
        DataTrigger onTrigger = new()
        {
            Binding = new Binding(StringTable.hT()),
            Value = true
        };
        onTrigger.Setters.Add(new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension(StringTable.StringAt275())));
        DataTrigger offTrigger = new()
        {
            Binding = new Binding(StringTable.hT()),
            Value = false
        };
        offTrigger.Setters.Add(new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension(StringTable.StringAt278())));
        stateStyle.Triggers.Add(onTrigger);
        stateStyle.Triggers.Add(offTrigger);
        // Added after the two state triggers; when several WPF triggers set the same property, the
        // later one in the collection wins.
        stateStyle.Triggers.Add(CaltaRio.App.TextOnRed.Trigger());
        // Each call adds a column with header, binding path, width and an optional cell style;
        // only the last column takes star width and fills the rest of the grid.
        actions.AddTextColumn(StringTable.StringAt19(), StringTable.StringAt20(), 46.0, boldStyle);
        actions.AddTextColumn(StringTable.Gg(), StringTable.StringAt213(), 110.0, null);
        actions.AddTextColumn(StringTable.ht(), StringTable.StringAt224(), 116.0, null);
        actions.AddTextColumn(StringTable.hU(), StringTable.hu(), 76.0, null);
        actions.AddTextColumn(StringTable.eR(), StringTable.hV(), 60.0, null);
        actions.AddTextColumn(StringTable.hv(), StringTable.hW(), 50.0, null);
        actions.AddTextColumn(StringTable.StringAt172(), StringTable.StringAt222(), 100.0, stateStyle);
        actions.AddTextColumn(StringTable.hw(), StringTable.StringAt227(), new DataGridLength(1, DataGridLengthUnitType.Star), null);
        // Based on the grid's current header style, so the extra padding adds to it instead of
        // replacing it.
        Style headerStyle = new(typeof(DataGridColumnHeader), channelGrid.ColumnHeaderStyle);
        headerStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(5, 2, 5, 2)));
        channelGrid.ColumnHeaderStyle = headerStyle;
        // Three separate attachments: per-row actions, a row menu and a rename action that opens
        // RenameChannelAsync for the row.
        DataGridHelper.AttachRowActions<CameraRow2>(channelGrid, StringTable.hX(), actions.ConnectCamera, StringTable.hx(),
            DelegateCache.Instance.HasCamera, actions.DisconnectCamera, null);
        DataGridHelper.AttachRowMenu<CameraRow2>(channelGrid, StringTable.hY(), actions.RefreshCamera,
            DelegateCache.Instance.GetCameraLabel, DelegateCache.Instance.HasCameraAlt, actions.ReconnectCamera);
        DataGridHelper.AttachRowActions<CameraRow2>(channelGrid, StringTable.RenameChannelTitle(), RenameChannelAsync, null, null, null, null);
        // A resource reference rather than a fixed brush, so the empty label follows a theme
        // change.
        emptyLabel.SetResourceReference(TextBlock.ForegroundProperty, StringTable.StringAt17());
        StackPanel gridPanel = new()
        {
            Children =
            {
                channelGrid,
                emptyLabel
            }
        };
        // The grid panel's height comes back from the stored value under this camera's key;
        // RefreshCameraRows stores it again, but only after the device answered.
        BindingHelper.RestoreHeight(gridPanel, BuildResourceKey(StringTable.hy()));
        // Kept for FitGridHeight, which caps its MinHeight, and for saving its height.
        gridHost = gridPanel;
        // Both events lead into CameraActions; the visibility change matters because FitGridHeight
        // does nothing while the grid is hidden.
        channelGrid.Loaded += actions.OnLoadedRefresh;
        channelGrid.IsVisibleChanged += actions.OnPropertyChanged;
        Border frame = new()
        {
            Child = new StackPanel
            {
                Children =
                {
                    toolbar,
                    extraPanel,
                    gridPanel
                }
            }
        };
        SettingsPanel.ApplyFrameStyle(frame);
        frame.Margin = new Thickness(0);
        // sectionsPanel holds the grid's frame as its first child. At construction capabilities is
        // still null, so BuildPages yields nothing here; RebuildSections adds the settings
        // sections once the device answered.
        sectionsPanel.Children.Add(frame);
        foreach (Border border in BuildPages())
        {
            sectionsPanel.Children.Add(border);
        }

        page.Children.Add(sectionsPanel);
        // sectionsPanel starts collapsed, and it holds the grid frame as well. It shows here only
        // when the last run's RebuildSections stored that the device had settings sections under
        // this key.
        if (BindingHelper.Load<bool?>(BuildResourceKey(StringTable.hZ())).GetValueOrDefault())
        {
            sectionsPanel.Visibility = Visibility.Visible;
        }

        // The access profile ScanDevicesAsync stored last time, if any; ApplyAccessState uses it
        // to show the add button and the accounts card before the device answers.
        DeviceAuth.CameraProfile? profile = BindingHelper.Load<DeviceAuth.CameraProfile>(BuildResourceKey(StringTable.GJ()));
        if (profile != null)
        {
            currentAccess = profile;
            ApplyAccessState();
        }

        BindingHelper.RestoreHeight(headerText, BuildResourceKey(StringTable.hz()));
        // cameras is still null here, so the first rows come from the channel list passed to the
        // constructor.
        RefreshCameraRows();
        return page;
    }

    /// <summary>
    /// Sizes the grid to fit the visible height of the scroll viewer around the page, so the grid
    /// scrolls itself instead of stretching the page.
    /// </summary>
    private void FitGridHeight()
    {
        // A hidden grid has no useful position in the visual tree, so nothing is measured until it
        // shows.
        if (!channelGrid.IsVisible)
        {
            return;
        }

        if (scrollHost == null)
        {
            // Walks up from the grid to the first ScrollViewer whose content is a StackPanel,
            // which is the tab's viewer holding the page; the loop stops there or at the tree's
            // root.
            DependencyObject? node;
            for (node = channelGrid;
                 node != null && node is not ScrollViewer { Content: StackPanel };
                 node = VisualTreeHelper.GetParent(node))
            {
            }

            // Not yet in a window's visual tree: nothing is cached, so a later call searches
            // again.
            if (node is not ScrollViewer viewer)
            {
                return;
            }

            scrollHost = viewer;
            // Subscribed once, together with caching the viewer, so resizing the window refits the
            // grid.
            viewer.SizeChanged += OnProgressSizeChanged;
        }

        if (scrollHost.Content is not FrameworkElement content)
        {
            return;
        }

        double top = channelGrid.TranslatePoint(new Point(0.0, 0.0), content).Y;
        // Room left under the grid's top, less a 12-pixel gap, never under 240. Example: viewport
        // 700 and top 300 give 388; a top of 600 gives max(240, 88) = 240.
        double available = Math.Max(240.0, scrollHost.ViewportHeight - top - 12.0);
        // Writes MaxHeight only when it moves by more than one pixel, so small rounding changes do
        // not start another layout pass.
        if (Math.Abs(channelGrid.MaxHeight - available) > 1.0)
        {
            channelGrid.MaxHeight = available;
        }

        // A stored MinHeight more than 40 above the room left is lowered to it. Example: MinHeight
        // 500 and available 388: 500 > 428, so it becomes 388; a MinHeight of 420 stays.
        if (gridHost != null && gridHost.MinHeight > available + 40.0)
        {
            gridHost.MinHeight = available;
        }
    }

    /// <summary>
    /// Rebuilds the grid's rows from the recorder's lineup when known, else from the configured
    /// channels, and sets the add and clear buttons and the grid or empty label to match.
    /// </summary>
    private void RefreshCameraRows()
    {
        CameraItemBuilder builder = new();
        builder.Window = this;
        builder.ShowAll = DeviceCatalog.IsSupportedTransport(camera);
        if (addButton != null)
        {
            // Shown when the lineup is known on a transport that lists devices, or, before the
            // device answered, when the stored flag says the last lineup had devices; it is
            // clickable and focusable only in the first case. The single & gives the same result
            // as && here.
            bool show = cameras != null & builder.ShowAll
                        || !hasChanges && BindingHelper.Load<bool?>(BuildResourceKey(StringTable.IA())).GetValueOrDefault();
            addButton.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            addButton.IsHitTestVisible = addButton.Focusable = cameras != null & builder.ShowAll;
        }

        IReadOnlyList<CameraDevice>? list = cameras;
        // A lineup, once read, replaces the channel list as the rows' source, even when it is
        // empty.
        CameraRow2[] items = list != null
            ? list.Select(builder.BuildItem).ToArray()
            : cameraStatuses.Where(DelegateCache.Instance.IsChannelConfigured).Select(builder.BuildChannelItem).ToArray();
        // The set of rows taken before the sync; the rows listed after it get the builder's
        // PropertyChanged handler.
        builder.ExcludedItems = rows.ToHashSet();
        // Syncs the existing collection against the new items, matched by the slot key, so the
        // grid's ItemsSource stays the same object.
        DataGridHelper.SyncCollection<CameraRow2>(rows, items, DelegateCache.Instance.GetCameraSlot, false);
        foreach (CameraRow2 row in rows.Where(builder.IsListed))
        {
            row.PropertyChanged += builder.OnPropertyChanged;
        }

        // The rows as they stand after the sync, for the count that decides what shows.
        items = rows.ToArray();
        UpdateClearButton();
        // The grid shows while there are rows or before the device answered; the empty label shows
        // only when the device answered and there are no rows.
        channelGrid.Visibility = items.Length != 0 || !hasChanges ? Visibility.Visible : Visibility.Collapsed;
        emptyLabel.Visibility = items.Length == 0 && hasChanges ? Visibility.Visible : Visibility.Collapsed;
        if (hasChanges && gridHost != null)
        {
            BindingHelper.SaveHeight(gridHost, BuildResourceKey(StringTable.hy()));
        }
    }

    private IEnumerable<CameraRow2> GetCameraRows()
    {
        return rows;
    }

    /// <summary>
    /// Sets the clear button from the ticked rows: enabled and labelled with the count when any are
    /// ticked. Example: three ticked rows give the prefix, 3 and the suffix; none gives the plain
    /// label, disabled.
    /// </summary>
    private void UpdateClearButton()
    {
        if (clearButton == null)
        {
            return;
        }

        int count = GetCameraRows().Count(DelegateCache.Instance.IsCameraTicked);
        clearButton.IsEnabled = count > 0;
        clearButton.Content = count <= 0 ? StringTable.StringAt324() : $"{StringTable.Ia()}{count}{StringTable.StringAt301()}";
        // Visible when any row can be ticked, or, before the device answered, when the stored
        // lineup flag says so.
        bool visible = GetCameraRows().Any(DelegateCache.Instance.CanTickCamera)
                       || !hasChanges && BindingHelper.Load<bool?>(BuildResourceKey(StringTable.IA())).GetValueOrDefault();
        clearButton.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// True while RunGuardedAsync runs an operation; the wizard buttons stay disabled for that
    /// time.
    /// </summary>
    internal bool MaintenanceBusy
    {
        get
        {
            return isCancelled;
        }
    }

    /// <summary>
    /// Builds the maintenance page: an info card with the device facts, then a tab control of four
    /// tabs (editor, accounts, progress, finish) whose button handlers live in one TabBuilder, and
    /// a status card under it.
    /// </summary>
    private UIElement BuildWizardPage()
    {
        TabBuilder tabs = new();
        tabs.Owner = this;
        StackPanel page = new()
        {
            Margin = new Thickness(12)
        };
        page.Children.Add(CreateInfoCard(moduleStatusEight, StringTable.IB()));
        TabControl tabControl = new();
        tabControl.Style = (Style)FindResource(StringTable.FP());
        tabs.Tabs = tabControl;
        StackPanel backPanel = new();
        backButton = CreateActionButton(StringTable.Ib(), false, this);
        backButton.Click += tabs.OnStartClick;
        backPanel.Children.Add(backButton);
        // The page's own editor reads and writes a fixed resource on the edited channel through
        // ResolveUrlAsync and SaveCredentialsAsync; its layout is stored per camera and transport.
        activeEditor = new SettingsPanel(StringTable.IC(), StringTable.Ic(), ResolveUrlAsync, SaveCredentialsAsync, null)
        {
            LayoutKey = BindingHelper.PageKey(camera.Id, camera.Transport, StringTable.Ic()),
            Still = still
        };
        // TrackEditor adds it to sections first, so sections always holds this editor;
        // HasConfigurationBackend therefore needs a second one, from the device's settings.
        TrackEditor(activeEditor);
        // The editor's reload button, enabled once it read its document (supported) and while it is idle.
        BusyButtonBuilder reload = new() { Button = CreateActionButton(StringTable.Gl(), false, this), Item = activeEditor, Window = this };
        reload.Button.Click += reload.OnClick;
        activeEditor.Changed += reload.UpdateEnabled;
        reload.UpdateEnabled();
        backPanel.Children.Add(reload.Button);
        tabs.AddTab(StringTable.ID(), new UIElement[]
        {
            CreateSectionCard(StringTable.ID(), backPanel, null),
            activeEditor
        });
        // leftBorder is kept so LoadAccountsAsync and ApplyAccessState can show or hide the
        // accounts card; bottomPage under the grid shows the accounts read's status.
        tabs.AddTab(StringTable.Id(), new UIElement[]
        {
            leftBorder = CreateSectionCard(StringTable.Id(), BuildAccountPanel(), bottomPage)
        });
        StackPanel progressPanel = new();
        Button syncButton = CreateActionButton(StringTable.IE(), false, this);
        syncButton.Click += tabs.OnSyncClick;
        Button restartButton = CreateActionButton(StringTable.RestartAction(), false, this);
        restartButton.Click += tabs.OnRestartClick;
        // Starts disabled; UpdateWizardButtons enables it only while a last error is recorded.
        nextButton = CreateActionButton(StringTable.Ie(), true, this);
        nextButton.IsEnabled = false;
        nextButton.Click += tabs.OnRefreshClick;
        progressPanel.Children.Add(new WrapPanel
        {
            Children =
            {
                syncButton,
                restartButton,
                nextButton
            }
        });
        progressPanel.Children.Add(progressLabel);
        progressPanel.Children.Add(progressBar);
        tabs.AddTab(StringTable.Ie(), new UIElement[]
        {
            detailsBorder = CreateSectionCard(StringTable.Ie(), progressPanel, null)
        });
        StackPanel finishPanel = new();
        // The group name includes the camera id, so these radios do not group with another
        // camera's page under the same window; enable starts checked.
        enableRadio = new RadioButton
        {
            Content = StringTable.IF(),
            GroupName = $"{StringTable.If()}{camera.Id}",
            IsChecked = true,
            Margin = new Thickness(0, 0, 0, 8)
        };
        finishPanel.Children.Add(enableRadio);
        disableRadio = new RadioButton
        {
            Content = StringTable.IG(),
            GroupName = $"{StringTable.If()}{camera.Id}",
            Margin = new Thickness(0, 0, 0, 8)
        };
        finishPanel.Children.Add(disableRadio);
        finishButton = CreateActionButton(StringTable.Ig(), false, this);
        finishButton.Click += tabs.Core;
        finishPanel.Children.Add(finishButton);
        tabs.AddTab(StringTable.IH(), new UIElement[]
        {
            CreateSectionCard(StringTable.IH(), finishPanel, null)
        });
        page.Children.Add(tabs.Tabs);
        // The status card shows progressText, which RunGuardedAsync writes with each run's
        // outcome.
        StatusText.AttachTextBinding(progressText);
        Border statusFrame = new()
        {
            Padding = new Thickness(14, 14, 14, 14),
            Margin = new Thickness(0, 8, 0, 0),
            Width = SettingsPanel.FrameWidth,
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = progressText
        };
        Border statusBorder = CornerRadiusThemes.SetCornerResource(statusFrame, StringTable.hp());
        statusBorder.SetResourceReference(Border.BackgroundProperty, StringTable.fH());
        StatusText.BindVisibility(statusBorder, progressText);
        page.Children.Add(statusBorder);
        // Back and finish start disabled; UpdateWizardButtons enables them once InitializeAsync2
        // succeeds.
        foreach (Button? button in new[] { backButton, finishButton })
        {
            if (button != null)
            {
                DisableInteraction(button);
            }
        }

        if (nextButton != null)
        {
            nextButton.IsEnabled = false;
        }

        return page;
    }

    /// <summary>
    /// Enables back and finish when enabled is true and no guarded run is busy; next also needs a
    /// recorded error. The disabled reason shows as a tooltip only when enabled is false; a busy
    /// run disables without one.
    /// </summary>
    private void UpdateWizardButtons(bool enabled)
    {
        string? reason = enabled ? null : StringTable.Ih();
        SetButtonState(backButton, enabled && !MaintenanceBusy, reason);
        SetButtonState(finishButton, enabled && !MaintenanceBusy, reason);
        SetButtonState(nextButton, enabled && !MaintenanceBusy && lastError2 != null, enabled ? null : reason);
    }

    /// <summary>
    /// Turns an error into the text shown: the message is searched with ordinal comparison for a
    /// few fixed markers in order, the first match picks its text, and anything else goes to
    /// MainWindow.DescribeException.
    /// </summary>
    private static string DescribeError(Exception error)
    {
        string message = error.Message;
        if (message.Contains(StringTable.Ij(), StringComparison.Ordinal))
        {
            return StringTable.IK();
        }

        if (message.Contains(StringTable.Ik(), StringComparison.Ordinal))
        {
            return StringTable.IL();
        }

        if (message.Contains(StringTable.Il(), StringComparison.Ordinal) || message.Contains(StringTable.IM(), StringComparison.Ordinal))
        {
            return StringTable.Im();
        }
        else if (message.Contains(StringTable.IN(), StringComparison.Ordinal))
        {
            return StringTable.In();
        }

        return CaltaRio.App.MainWindow.DescribeException(error);
    }

    /// <summary>
    /// Drops the device connections and the editors' documents, then runs the pending close action:
    /// Close when called from CloseWindow, nothing from ReleaseResources.
    /// </summary>
    private void ReleaseConnections()
    {
        lastChecked = DateTime.Now;
        if (UsesOnvif)
        {
            onvifClient?.Dispose();
            onvifClient = null;
            // The page's client answers an ONVIF camera through its OnvifSession, so it goes too.
            connection?.Dispose();
            connection = null;
            // Clearing the shared task makes the next ConnectAsync build a fresh client, since
            // connection is null now.
            connectTask = null;
        }
        else
        {
            connection?.Dispose();
            connection = null;
            connectTask = null;
        }

        // Each editor drops its document, including the maintenance editor, so a later load reads
        // everything again.
        foreach (SettingsPanel section in sections)
        {
            section.ClearDocument();
        }

        closeRequested2?.Invoke();
    }

    // The page of one camera or recorder: what MainWindow builds, shows and releases, and the state
    // its parts share. Everything the device does goes through the camera's worker client
    // (ProbeResult) that ConnectAsync hands out.
    private readonly global::CaltaRio.Core.CameraConfig camera;
    /// <summary>
    /// The settings as the page edits them; SaveSettingsAsync sets it back to camera after a
    /// successful session.
    /// </summary>
    private global::CaltaRio.Core.CameraConfig draftCamera;
    /// <summary>
    /// The page-wide token: every device call links to it; CloseWindow cancels it and
    /// ResetCancellation replaces it once cancelled.
    /// </summary>
    private CancellationTokenSource cancellation = new();
    /// <summary>
    /// Created lazily by ConnectAsync and disposed by ReleaseConnections.
    /// </summary>
    private ProbeResult? connection;
    /// <summary>
    /// The connect every caller waits on; reused while it runs or after it succeeded, rebuilt after
    /// a fault or cancellation.
    /// </summary>
    private Task<ProbeResult>? connectTask;
    /// <summary>
    /// Opened by SaveSettingsAsync for an ONVIF camera and disposed by ReleaseConnections.
    /// </summary>
    private global::Onvif.MediaClient? onvifClient;
    /// <summary>The devices on the recorder's slots; null until the recorder listed them (or when it can't).</summary>
    private IReadOnlyList<CameraDevice>? cameras;
    /// <summary>
    /// Always the same list object, also the ItemsSource of the channel selector; UpdateModels
    /// copies new channels into it rather than replacing it.
    /// </summary>
    private readonly List<ChannelInfo> cameraStatuses;
    /// <summary>
    /// The grid's rows; RefreshCameraRows syncs them in place.
    /// </summary>
    private readonly ObservableCollection<CameraRow2> rows = new();
    /// <summary>
    /// The device's accounts, shown by the accounts grid and refilled by LoadAccountsAsync.
    /// </summary>
    private readonly ObservableCollection<Camera> deviceList = new();
    /// <summary>
    /// Every editor the page tracks, the maintenance editor first; RebuildSections removes only
    /// those of the sections it removes.
    /// </summary>
    private readonly List<SettingsPanel> sections = new();
    /// <summary>The page's side of its editors (channel, stills, recordings, confirmations).</summary>
    private readonly EditorPanelAdapter editorAdapter;
    /// <summary>The stills of the channel edited, paused while an editor saves.</summary>
    private readonly SnapshotCache still;
    private readonly List<ComboBox> comboBoxes = new();
    /// <summary>
    /// portItems and portButtons are filled together by BuildPages, one pair per channel.
    /// </summary>
    private readonly List<PortItem> portItems = new();
    private readonly List<Button> portButtons = new();
    /// <summary>
    /// Remembers a resource's last known support, so an editor rebuilt before it reads keeps the
    /// visibility learned earlier.
    /// </summary>
    private readonly Dictionary<string, bool> resourceSupport = new();
    private readonly Dictionary<int, string> indexLabels = new();
    private readonly string currentKey = StringTable.NoSlotMessage();
    private readonly TabControl mainTabs = new();
    private TabControl? wizardTabs;
    /// <summary>
    /// Not read-only, so the tick column's CheckBox can be edited; the text columns only display.
    /// </summary>
    private readonly DataGrid channelGrid = new() { AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false, IsReadOnly = false };
    private readonly TextBlock emptyLabel = new() { Text = StringTable.EmptyMessage(), TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 8, 0, 0) };
    private readonly StackPanel extraPanel = new();
    private readonly StackPanel sectionsPanel = new() { Visibility = Visibility.Collapsed };
    private readonly DockPanel headerLayout = new() { Margin = new Thickness(0, 0, 0, 8) };
    private readonly TextBlock headerText = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
    private readonly TextBlock statusLabel = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(12, 4, 12, 8) };
    private readonly TextBlock moduleStatusEight = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock bottomPage = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    private readonly TextBlock progressLabel = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 4) };
    private readonly ProgressBar progressBar = new() { Height = 6, Minimum = 0, Maximum = 100 };
    private readonly TextBlock progressText = new() { TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// The grid's panel, kept after BuildCameraListPage for FitGridHeight and for storing its
    /// height.
    /// </summary>
    private FrameworkElement? gridHost;
    /// <summary>
    /// Found once by FitGridHeight and kept, with its SizeChanged handler attached.
    /// </summary>
    private ScrollViewer? scrollHost;
    private Button? addButton;
    private Button? editButton;
    private Button? clearButton;
    private Button? backButton;
    private Button? nextButton;
    private Button? finishButton;
    private RadioButton? enableRadio;
    private RadioButton? disableRadio;
    private Border? leftBorder;
    private Border? detailsBorder;
    private SettingsPanel? activeEditor;
    private UIElement? activeElement;
    /// <summary>
    /// The device's settings descriptors; BuildPages yields nothing while this is null.
    /// </summary>
    private App.Recovery.KeyedItem? capabilities;
    private DeviceAuth.CameraProfile? currentAccess;
    private IReadOnlyList<FrameworkElement> rememberedInputs = Array.Empty<FrameworkElement>();
    /// <summary>
    /// The last failure of a guarded run or of the first load; null after a success, and the next
    /// button is enabled only while it is set.
    /// </summary>
    private Exception? lastError2;
    private DateTime lastChecked;
    private Action? closeRequested2;
    private Task? pendingTask;
    /// <summary>
    /// The channel the editors read and write; the read and write delegates read it at each call,
    /// so switching channels needs no new editors.
    /// </summary>
    private int cameraIndex;
    private int selectedIndex;
    private int? pendingSelection;
    private int loadAttempts;
    /// <summary>True while a guarded operation runs on the device (MainWindow keeps the page then).</summary>
    private bool isCancelled;
    /// <summary>True once the device answered the first load; until then the stored layout stands in.</summary>
    private bool hasChanges;
    private bool isLoaded;
    private bool isSaved;

    /// <summary>
    /// Builds both tabs and the window's content. The order matters: editorAdapter comes before the
    /// SnapshotCache that takes its delegates, and cameraStatuses and cameraIndex before
    /// BuildCameraListPage, whose RefreshCameraRows reads them.
    /// </summary>
    public MainWindow2(global::CaltaRio.Core.CameraConfig camera, IReadOnlyList<ChannelInfo>? recordings)
    {
        this.camera = camera;
        draftCamera = camera;
        editorAdapter = new EditorPanelAdapter { Owner = this };
        still = new SnapshotCache(editorAdapter.CurrentIndex, editorAdapter.FetchBytesAsync, editorAdapter.HasEditors);
        cameraStatuses = recordings?.ToList() ?? new List<ChannelInfo>();
        // Channel numbers start at 1: an SdkChannel of 0 gives 1, one of 3 gives 3.
        cameraIndex = selectedIndex = Math.Max(1, camera.SdkChannel);
        Title = camera.Name;
        SetResourceReference(StyleProperty, typeof(Window));
        mainTabs.Items.Add(new TabItem { Header = StringTable.FO(), Content = new ScrollViewer { Content = BuildCameraListPage() } });
        UIElement wizard = BuildWizardPage();
        // The wizard page is a StackPanel whose tab control is a direct child; it is kept for
        // NavigateTo and CurrentSection.
        wizardTabs = (wizard as Panel)?.Children.OfType<TabControl>().FirstOrDefault();
        mainTabs.Items.Add(new TabItem { Header = StringTable.IB(), Content = new ScrollViewer { Content = wizard } });
        DockPanel.SetDock(OverviewSlot, Dock.Top);
        DockPanel.SetDock(statusLabel, Dock.Bottom);
        StatusText.AttachTextBinding(statusLabel);
        // OverviewSlot docks on top and the status line at the bottom; the tabs, added last, fill
        // the rest because a DockPanel fills with its last child.
        Content = new DockPanel { Children = { OverviewSlot, statusLabel, mainTabs } };
    }

    /// <summary>The program's other cameras (for known sign-ins).</summary>
    public Func<IReadOnlyList<global::CaltaRio.Core.CameraConfig>> KnownCameras { get; init; } = Array.Empty<global::CaltaRio.Core.CameraConfig>;

    /// <summary>Tells the program a device account got a new password (address, user, password), so the cameras that sign in with it follow.</summary>
    public Action<string, string, string>? UpdateKnownPasswords { get; init; }

    /// <summary>Where the program puts its status panel of this device.</summary>
    public ContentControl OverviewSlot { get; } = new();

    /// <summary>The header of the page shown (camera list or maintenance).</summary>
    public string? CurrentPage => (mainTabs.SelectedItem as TabItem)?.Header as string;

    /// <summary>The header of the part of the maintenance page shown.</summary>
    public string? CurrentSection => (wizardTabs?.SelectedItem as TabItem)?.Header as string;

    /// <summary>The camera's settings as the page changed them.</summary>
    public event Action<global::CaltaRio.Core.CameraConfig>? CameraChanged;

    public event Action? CloseRequested;

    /// <summary>The device's facts and its channels as the page read them.</summary>
    public event Action<global::CaltaRio.Core.CameraSession, IReadOnlyList<ChannelInfo>>? FactsRead;

    public event Action<Exception>? Unreachable;

    /// <summary>The password of the account the program signs in with changed on the device.</summary>
    public event Func<Task>? AccountPasswordChanged;

    /// <summary>The device itself went down for a restart (the recorder restart).</summary>
    public event Action? Restarted;

    /// <summary>Shows the page and part of it named (as CurrentPage and CurrentSection gave them).</summary>
    public void NavigateTo(string? page, string? section)
    {
        // A null page or section matches no tab and leaves that selection as it is; headers are
        // compared as values.
        TabItem? pageTab = mainTabs.Items.OfType<TabItem>().FirstOrDefault(tab => page != null && Equals(tab.Header, page));
        if (pageTab != null) mainTabs.SelectedItem = pageTab;
        TabItem? sectionTab = wizardTabs?.Items.OfType<TabItem>().FirstOrDefault(tab => section != null && Equals(tab.Header, section));
        if (sectionTab != null) wizardTabs!.SelectedItem = sectionTab;
    }

    public Task ReloadAsync2() => RefreshAsync();

    /// <summary>Takes the page's content out of this window, for the program to host it.</summary>
    public UIElement DetachOverview()
    {
        // Hands over the DockPanel built in the constructor and leaves this window empty; a second
        // call returns null.
        UIElement content = (UIElement)Content;
        Content = null;
        return content;
    }

    /// <summary>Ends what runs, lets the device go and closes the window.</summary>
    public void CloseWindow()
    {
        // Cancels first so running operations stop, then arranges for ReleaseConnections to close
        // the window when it ends.
        cancellation.Cancel();
        closeRequested2 = Close;
        ReleaseConnections();
    }

    /// <summary>Lets the device go (the worker stops once nobody uses it) and drops the settings read.</summary>
    public void ReleaseResources()
    {
        closeRequested2 = null;
        ReleaseConnections();
    }

    private bool UsesOnvif => camera.Transport == global::CaltaRio.Core.CameraTransport.Onvif;

    /// <summary>
    /// More than the maintenance editor means the device offered settings sections.
    /// </summary>
    private bool HasConfigurationBackend => sections.Count > 1;

    /// <summary>
    /// After DetachOverview the page lives in another window, so dialogs take the window holding
    /// OverviewSlot as owner, then the application's main window, then this one.
    /// </summary>
    private Window DialogOwner => Window.GetWindow(OverviewSlot) ?? Application.Current.MainWindow ?? this;

    /// <summary>
    /// Keys carry the camera id and transport, so the stored flags and heights of one camera never
    /// show on another.
    /// </summary>
    private string BuildResourceKey(string name) => BindingHelper.PageKey(camera.Id, camera.Transport, name);

    /// <summary>The camera's worker client, connected; one connect is shared by everything that asks meanwhile.</summary>
    private Task<ProbeResult> ConnectAsync(CancellationToken token)
    {
        // True when no task exists or the last one faulted or was cancelled; a running or
        // successful connect is shared. The client object is reused across retries.
        if (connectTask is not { IsFaulted: false, IsCanceled: false })
        {
            connection ??= new ProbeResult(camera);
            connectTask = OpenAsync(connection, cancellation.Token);
        }
        // The connect itself runs on the page token; a caller's token only limits its own wait, so
        // one caller's timeout does not cancel the connect for the others.
        return connectTask.WaitAsync(token);
    }

    /// <summary>
    /// Connects the client and returns it; a failure that was not caused by page cancellation is
    /// reported through Unreachable and rethrown, so the task faults and the next ConnectAsync
    /// starts over.
    /// </summary>
    private async Task<ProbeResult> OpenAsync(ProbeResult client, CancellationToken token)
    {
        try
        {
            await client.ConnectAsync(token);
            return client;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException && !token.IsCancellationRequested)
        {
            Unreachable?.Invoke(ex);
            throw;
        }
    }

    /// <summary>
    /// After a cancel, gives the page a new token and drops the shared connect, which ran on the
    /// old one; without a cancel it does nothing.
    /// </summary>
    private void ResetCancellation()
    {
        if (!cancellation.IsCancellationRequested) return;
        cancellation.Dispose();
        cancellation = new CancellationTokenSource();
        connectTask = null;
    }

    /// <summary>
    /// Runs one operation on the device with the page's cancellation (and the limit when given),
    /// shows it in the status and the progress of the maintenance page; false when it failed.
    /// </summary>
    private async Task<bool> RunGuardedAsync(string title, Func<CancellationToken, Task> operation, TimeSpan? limit = null, string? note = null)
    {
        // Marks the page busy and disables the wizard buttons before the first await, so no second
        // run starts from them meanwhile.
        isCancelled = true;
        UpdateWizardButtons(false);
        progressLabel.Text = title;
        progressBar.IsIndeterminate = true;
        // With a note, the status line shows the title, a separator and the note; the progress
        // card keeps only the title.
        StatusText.SetStatus(statusLabel, note == null ? title : string.Concat(title, StringTable.StringAt11(), note), StatusTone.Neutral, false);
        using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation.Token);
        // Example: a 30-second limit ends the run after 30 seconds even if the page is not
        // cancelled; the linked source is disposed when the method ends.
        if (limit is { } time) linked.CancelAfter(time);
        try
        {
            await operation(linked.Token);
            lastError2 = null;
            StatusText.SetStatus(progressText, title, StatusTone.Success);
            StatusText.SetStatus(statusLabel, title, StatusTone.Success);
            return true;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Kept so the next button can be enabled; a later success clears it.
            lastError2 = ex;
            string text = string.Concat(title, StringTable.StringAt297(), DescribeError(ex));
            StatusText.SetStatus(progressText, text, StatusTone.Failure);
            StatusText.SetStatus(statusLabel, text, StatusTone.Failure);
            return false;
        }
        finally
        {
            isCancelled = false;
            progressBar.IsIndeterminate = false;
            // Re-enables the wizard buttons only when a device client exists.
            UpdateWizardButtons(connection != null);
        }
    }

    /// <summary>The device's channels, as the page shows them.</summary>
    private async Task<IReadOnlyList<ChannelInfo>> LoadCameraStatusesAsync(CancellationToken token)
        => await (await ConnectAsync(token)).GetChannelsAsync(token);

    /// <summary>
    /// Copies the channels into the shared list unless it is that very list; clearing it first and
    /// then copying it from itself would empty it.
    /// </summary>
    private void UpdateModels(IReadOnlyList<ChannelInfo> channels)
    {
        if (!ReferenceEquals(channels, cameraStatuses))
        {
            cameraStatuses.Clear();
            cameraStatuses.AddRange(channels);
        }
        RefreshCameraRows();
    }

    /// <summary>The free slots of the recorder (neither configured nor holding a device) and its channels.</summary>
    private async Task<(IReadOnlyList<int> Free, IReadOnlyList<ChannelInfo> Channels)> ScanChannelsAsync(CancellationToken token)
    {
        // Also refreshes the shared channel list and the rows as a side effect.
        IReadOnlyList<ChannelInfo> channels = await LoadCameraStatusesAsync(token);
        UpdateModels(channels);
        // Slots held by a lineup device with an address count as used. Example: channels 1 to 4
        // with 1 configured and a device on slot 2 leave 3 and 4 free.
        HashSet<int> used = (cameras ?? Array.Empty<CameraDevice>()).Where(device => device.Address.Length > 0).Select(device => device.Slot).ToHashSet();
        return (channels.Where(channel => !channel.Configured && !used.Contains(channel.Number)).Select(channel => channel.Number).ToArray(), channels);
    }

    /// <summary>
    /// Reads the recorder's slots again and tells which of the given slots hold the device each
    /// check expects (Confirmed) and which of those are online (Connected); the channels are read
    /// again when slots to look at are given.
    /// </summary>
    private async Task<CheckResult> ValidateAsync(Dictionary<int, Func<CameraDevice, bool>> checks, IReadOnlyList<int>? watched)
    {
        // Errors never leave this method: they come back in the result's failure, with nothing
        // confirmed and not complete.
        try
        {
            using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation.Token);
            linked.CancelAfter(TimeSpan.FromSeconds(30));
            ProbeResult client = await ConnectAsync(linked.Token);
            IReadOnlyList<CameraDevice> lineup = await client.GetLineupAsync(true, linked.Token);
            cameras = lineup;
            // Whether channels are read again depends only on watched being non-null; its contents
            // are not used here.
            UpdateModels(watched == null ? cameraStatuses : await client.GetChannelsAsync(linked.Token));
            // Example: checks for slots 2 and 5, a matching device on slot 2 that is online and
            // none on 5 give Confirmed [2], Connected [2] and a last value of false.
            int[] confirmed = checks.Where(check => lineup.Any(device => device.Slot == check.Key && check.Value(device))).Select(check => check.Key).ToArray();
            int[] connected = confirmed.Where(slot => cameraStatuses.Any(channel => channel.Number == slot && channel.Online)).ToArray();
            return new CheckResult(confirmed, connected, null, confirmed.Length == checks.Count);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return new CheckResult(Array.Empty<int>(), Array.Empty<int>(), ex, false);
        }
    }

    /// <summary>
    /// A failure shows its description; otherwise the slot's tone is Failure when not confirmed,
    /// Success when confirmed and online, and Unsupported when confirmed but offline.
    /// </summary>
    private void ShowCameraStatus(CheckResult result, int slot, string message, bool report)
    {
        if (result.Failure != null)
        {
            StatusText.SetStatus(statusLabel, string.Concat(message, StringTable.StringAt297(), DescribeError(result.Failure)), StatusTone.Failure, report);
            return;
        }
        StatusTone tone = !result.Confirmed.Contains(slot) ? StatusTone.Failure : result.Connected.Contains(slot) ? StatusTone.Success : StatusTone.Unsupported;
        StatusText.SetStatus(statusLabel, message, tone, report);
    }

    /// <summary>
    /// A device without an address never matches; protocols are compared after NormalizeProtocol on
    /// both sides.
    /// </summary>
    private static bool MatchesCamera(CameraDevice device, string address, int port, string protocol)
    {
        // Port 0 leaves port and protocol out, so only the address decides.
        return device.Address.Length > 0 && AccountNames.Matches(device.Address, address)
            && (port <= 0 || device.Port == port && ProtocolMapper.NormalizeProtocol(device.Protocol) == ProtocolMapper.NormalizeProtocol(protocol));
    }

    /// <summary>
    /// Example: slot 3 with no name gives the prefix and 3; with a name, a separator and the name
    /// follow.
    /// </summary>
    private static string DescribeDevice(CameraDevice device)
        => device.Name.Length <= 0
            ? $"{StringTable.StringAt58()}{device.Slot}"
            : $"{StringTable.StringAt58()}{device.Slot}{StringTable.StringAt11()}{device.Name}";

    /// <summary>Adds a line to the page's log of the last run.</summary>
    private void AppendLog(bool ok, string text)
    {
        // Lines accumulate in extraPanel, under the grid's toolbar; nothing here clears them.
        TextBlock line = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) };
        StatusText.SetStatus(line, text, ok ? StatusTone.Success : StatusTone.Failure, false);
        extraPanel.Children.Add(line);
    }

    /// <summary>Adds a line; a line written once the page was cancelled is the run's outcome.</summary>
    private void AppendLog(bool ok, string text, ref DeviceRunState state)
    {
        AppendLog(ok, text);
        // Passed by reference so the caller sees it; every line written after cancellation
        // overwrites the outcome, so the last one stands.
        if (cancellation.IsCancellationRequested) state.Outcome = (ok, text);
    }

    /// <summary>The recorder's slots as its lineup gives them, with the channels; nothing when its transport lists no devices.</summary>
    private async Task ScanDevicesAsync()
    {
        // On a transport that lists no devices, cameras stays as it was.
        if (!DeviceCatalog.IsSupportedTransport(camera)) return;
        try
        {
            ProbeResult client = await ConnectAsync(cancellation.Token);
            cameras = await client.GetLineupAsync(true, cancellation.Token);
            // The lineup counts as the device's answer: from here on RefreshCameraRows stops using
            // the stored flags.
            hasChanges = true;
            RefreshCameraRows();
            // Stores whether the lineup had devices and the access profile, which the next start
            // reads before the device answers.
            BindingHelper.Save(BuildResourceKey(StringTable.IA()), cameras.Count > 0);
            currentAccess = new DeviceAuth.CameraProfile(true, deviceList.Count > 0);
            BindingHelper.Save(BuildResourceKey(StringTable.GJ()), currentAccess);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Errors show in the page header and are not rethrown; the page token applies, with no
            // time limit.
            StatusText.SetStatus(headerText, DescribeError(ex), StatusTone.Failure);
        }
    }

    private async Task LoadDevicesAsync()
    {
        // The lineup scan runs whether or not the guarded channel read succeeded, since
        // RunGuardedAsync reports failure by returning false.
        await RunGuardedAsync(StringTable.Ib(), async token => UpdateModels(await LoadCameraStatusesAsync(token)), TimeSpan.FromSeconds(30));
        await ScanDevicesAsync();
    }

    /// <summary>The first load: the device's facts, channels, accounts and settings, then the recorder's slots.</summary>
    private async Task ApplyChangesAsync2()
    {
        // The lineup is read only after the first load, which may have failed; ScanDevicesAsync
        // connects again then.
        await InitializeAsync2();
        await ScanDevicesAsync();
    }

    /// <summary>
    /// Reads the device's facts and channels (and tells the program), its accounts and the settings
    /// it offers, and builds an editor for each of those.
    /// </summary>
    private async Task InitializeAsync2()
    {
        // One 30-second limit covers the whole sequence: connect, facts, channels, accounts and
        // capabilities.
        lastChecked = DateTime.Now;
        try
        {
            using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation.Token);
            linked.CancelAfter(TimeSpan.FromSeconds(30));
            ProbeResult client = await ConnectAsync(linked.Token);
            global::CaltaRio.Core.CameraSession details = await client.GetDetailsAsync(linked.Token);
            IReadOnlyList<ChannelInfo> channels = await client.GetChannelsAsync(linked.Token);
            UpdateModels(channels);
            // Joins the non-blank facts with a separator; with an empty firmware, for example,
            // only manufacturer, model and serial appear.
            moduleStatusEight.Text = string.Join(StringTable.StringAt11(), new[] { details.Device.Manufacturer, details.Device.Model, details.Device.Firmware, details.Device.Serial }.Where(part => !string.IsNullOrWhiteSpace(part)));
            FactsRead?.Invoke(details, channels);
            hasChanges = true;
            // Account errors other than cancellation stay inside LoadAccountsAsync, so a failed
            // account read does not fail the first load; a cancellation still does.
            await LoadAccountsAsync(client, linked.Token);
            capabilities = await editorAdapter.ResolveAsync(false, linked.Token);
            RebuildSections();
            recorderRestarting = false;
            UpdateWizardButtons(true);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            lastError2 = ex;
            StatusText.SetStatus(statusLabel, DescribeError(ex), StatusTone.Failure);
            UpdateWizardButtons(false);
        }
        // Runs after success and failure alike, so the rows follow whatever was read.
        RefreshCameraRows();
    }

    private async Task LoadAccountsAsync(ProbeResult client, CancellationToken token)
    {
        try
        {
            // The list is refilled only after the read succeeded, so a failed read keeps the
            // accounts shown before.
            IReadOnlyList<Camera> users = await client.GetUsersAsync(token);
            deviceList.Clear();
            foreach (Camera user in users) deviceList.Add(user);
            StatusText.SetStatus(bottomPage, StringTable.StringAt2(), StatusTone.Neutral, false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException && ex is not OperationCanceledException)
        {
            // Cancellation is not caught here and reaches the caller, which then skips showing the
            // card below.
            StatusText.SetStatus(bottomPage, DescribeError(ex), StatusTone.Unsupported, false);
        }
        if (leftBorder != null) leftBorder.Visibility = Visibility.Visible;
    }

    /// <summary>Replaces the settings sections by those of the device's capabilities.</summary>
    private void RebuildSections()
    {
        // Removes only the settings sections; the grid's frame is a plain Border and stays first.
        // ToArray is needed because the children cannot change while they are enumerated. The
        // maintenance editor belongs to no section, so it stays tracked.
        foreach (EditorSection old in sectionsPanel.Children.OfType<EditorSection>().ToArray())
        {
            sectionsPanel.Children.Remove(old);
            foreach (SettingsPanel editor in old.Editors) sections.Remove(editor);
        }
        foreach (Border border in BuildPages()) sectionsPanel.Children.Add(border);
        sectionsPanel.Visibility = HasConfigurationBackend ? Visibility.Visible : Visibility.Collapsed;
        // Stored for the next start, where BuildCameraListPage reads it to show the sections
        // before the device answers.
        BindingHelper.Save(BuildResourceKey(StringTable.hZ()), HasConfigurationBackend);
        RefreshVisibility();
    }

    /// <summary>One section per category of the device's writable settings, one editor per setting, and the channel to edit them on.</summary>
    private IEnumerable<Border> BuildPages()
    {
        // An iterator: it runs each time it is enumerated, so each call builds fresh sections and
        // controls.
        if (capabilities == null) yield break;
        // The channel section appears only for a device with more than one channel.
        if (cameraStatuses.Count > 1)
        {
            // Each channel shows as its number, name and state.
            FrameworkElementFactory label = new(typeof(TextBlock));
            label.SetBinding(TextBlock.TextProperty, new Binding { Converter = ChannelStatusConverter.Instance, Mode = BindingMode.OneWay });
            // Selection and value go by channel number, and the selected value starts at the
            // edited channel.
            ComboBox selector = new() { ItemsSource = cameraStatuses, ItemTemplate = new DataTemplate { VisualTree = label }, SelectedValuePath = nameof(ChannelInfo.Number), SelectedValue = cameraIndex, Margin = new Thickness(0, 0, 0, 8), HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 200 };
            selector.SelectionChanged += new SelectionHandler { Selector = selector, Context = editorAdapter }.OnSelectionChanged;
            comboBoxes.Add(selector);
            EditorSection channels = new(StringTable.StringAt58());
            channels.AddTopElement(selector);
            // A button per channel picks it as well.
            WrapPanel buttons = new() { Margin = new Thickness(0, 0, 0, 8) };
            portItems.Clear();
            portButtons.Clear();
            foreach (ChannelInfo channel in cameraStatuses)
            {
                // The button label uses the same converter as the selector's text, so both show a
                // channel alike.
                PortItem port = new(channel.Number, (string)ChannelStatusConverter.Instance.Convert(channel, typeof(string), null, System.Globalization.CultureInfo.CurrentCulture));
                Button button = new() { Content = port.Label, Tag = port.Index, Margin = new Thickness(0, 0, 6, 6) };
                button.Click += new PortButtonBuilder { Index = port.Index, Owner = this }.OnClick;
                portItems.Add(port);
                portButtons.Add(button);
                buttons.Children.Add(button);
            }
            // Disables the button of the channel being edited, now that the buttons exist.
            UpdatePortButtons();
            channels.AddTopElement(buttons);
            yield return channels;
        }
        // Only writable settings, one section per category, in the order each category first
        // appears.
        foreach (IGrouping<string, global::Devices.ItemDescriptor> group in capabilities.Items.Where(item => item.CanWrite).GroupBy(item => item.Category))
        {
            // The section's settings copy to the channels ticked in the channel dialog.
            EditorSection section = new(group.Key) { Copy = editorAdapter.OnSelected ??= editorAdapter.ShowEditors };
            section.CanCopy = cameraStatuses.Count > 1;
            foreach (global::Devices.ItemDescriptor item in group)
            {
                string resource = item.Id;
                // The picture setting (imaging) shows the channel's still before and after each change.
                PreviewPanelController? preview = null;
                SettingsPanel editor = new(item.Name, resource,
                    async (refresh, token) => await (await ConnectAsync(token)).ReadResourceAsync(resource, cameraIndex, refresh, token),
                    async (document, token) =>
                    {
                        // The picture is taken before the write and the previews reload after it,
                        // so both stills frame the change.
                        if (preview != null) await preview.LoadPictureAsync(token);
                        await (await ConnectAsync(token)).WriteResourceAsync(document, cameraIndex, token);
                        preview?.ReloadPreviews();
                    }, null)
                {
                    LayoutKey = BindingHelper.PageKey(camera.Id, camera.Transport, resource),
                    Still = still
                };
                TrackEditor(editor);
                section.AddEditor(editor);
                if (resource == global::Onvif.MediaClient.ImagingSettingName) preview = BuildPreview(section, editor);
                // Once read, an editor tells whether the device has its resource, and a storage document shows as its disks.
                section.Changed += new ResourceToggleHandler { ResourceKey = resource, Item = editor, Context = editorAdapter }.ApplySupport;
                section.Changed += () => ShowDisks(section, editor);
            }
            yield return section;
        }
    }

    /// <summary>
    /// The stills of a picture editor's channel in its section: the picture once the editor read its document (again when the
    /// channel changes), and before and after each change it saves.
    /// </summary>
    private PreviewPanelController BuildPreview(EditorSection section, SettingsPanel editor)
    {
        // Two stills of one width with a label over each, side by side.
        PreviewPanelController preview = new() { Context = this, ImageWidth = 320, Item = editor, Labels = new[] { new TextBlock(), new TextBlock() } };
        preview.FirstImage = preview.CreateImage();
        preview.SecondImage = preview.CreateImage();
        preview.Panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 8),
            // Shown as last time until the editor's first read tells.
            Visibility = BindingHelper.Load<bool?>(preview.BuildKey()).GetValueOrDefault() ? Visibility.Visible : Visibility.Collapsed,
            Children =
            {
                new StackPanel { Children = { preview.Labels[0], preview.FirstImage } },
                new StackPanel { Margin = new Thickness(12, 0, 0, 0), Children = { preview.Labels[1], preview.SecondImage } }
            }
        };
        section.AddPlainElement(preview.Panel);
        (bool Shown, int Channel)? last = null;
        // Refreshes only when the editor is idle and its read state or channel changed. Example: a
        // supported read on channel 1 gives (true, 1) and refreshes; edits keep (true, 1) and
        // leave the stills; switching to channel 2 takes a new one.
        section.Changed += () =>
        {
            // Edits and the read after a save leave the stills; a new read state or channel takes a new one.
            (bool Shown, int Channel) state = (editor.LoadedDocument && editor.Supported == true, cameraIndex);
            if (editor.Busy || last == state) return;
            last = state;
            preview.Refresh();
        };
        return preview;
    }

    /// <summary>
    /// An editor whose document lists disks (the device's storage) shows them in a disk panel of its section, with the
    /// recorded span and the format of a disk; its read-only disk rows leave the section.
    /// </summary>
    private void ShowDisks(EditorSection section, SettingsPanel editor)
    {
        // Runs on every change of the section; once the editor sits in a DiskUsagePanel, or while
        // its document lists no disks, it leaves, so the move happens once.
        if (editor.Host is DiskUsagePanel || editor.Config is not { Disks.Count: > 0 }) return;
        (editor.Parent as Panel)?.Children.Remove(editor);
        section.AddPlainElement(new DiskUsagePanel(editor, editorAdapter.LoadDateRangeAsync, FormatDiskAsync, StringTable.amM(), null));
        foreach (SettingsPanel.FieldRow row in editor.Rows) (row.Row.Parent as Panel)?.Children.Remove(row.Row);
    }

    /// <summary>Formats a disk of the device once confirmed, its progress shown on the disk panel.</summary>
    private async Task FormatDiskAsync(DiskUsagePanel panel, global::App.Devices.DiskInfo disk)
    {
        // Returns without formatting unless the user confirms; the format uses the page token with
        // no time limit.
        ProgressState progress = new() { Status = panel, eut = disk };
        if (!new ConfirmDialogHandler { Message = camera.Name, Context = editorAdapter }.Confirm(string.Concat(StringTable.amM(), disk.Name, StringTable.Rf()), null, null)) return;
        ProbeResult client = await ConnectAsync(cancellation.Token);
        // Progress<int> posts each value to the context it was created on, here the window's, so
        // the disk panel is updated there.
        await client.FormatDiskAsync(disk.Id, new Progress<int>(progress.ShowStatus), cancellation.Token);
    }

    /// <summary>
    /// Every editor is registered here; when its visibility changes, the grid is fitted again,
    /// since the space under it moved.
    /// </summary>
    private void TrackEditor(SettingsPanel editor)
    {
        sections.Add(editor);
        editor.IsVisibleChanged += (_, _) => FitGridHeight();
    }

    /// <summary>
    /// An editor whose support is not yet known counts as supported.
    /// </summary>
    private bool IsEditorSupported(SettingsPanel editor) => editor.Supported != false;

    /// <summary>The position of the resource's editor among the page's editors; -1 when it has none.</summary>
    private int FindEditorIndex(string resource) => sections.FindIndex(editor => editor.Resource == resource);

    /// <summary>Hides the editors (and sections) of what the device lacks.</summary>
    private void RefreshVisibility()
    {
        foreach (SettingsPanel editor in sections)
        {
            // Known support is remembered per resource; an unknown one falls back to what was
            // remembered, else shows.
            if (editor.Supported is { } supported) resourceSupport[editor.Resource] = supported;
            editor.Visibility = resourceSupport.GetValueOrDefault(editor.Resource, true) ? Visibility.Visible : Visibility.Collapsed;
        }
        // A section shows when it has no editors or any editor is not known to be unsupported; it
        // checks the editors' current state, not the remembered map.
        foreach (EditorSection section in sectionsPanel.Children.OfType<EditorSection>())
            section.Visibility = section.Editors.Count == 0 || section.Editors.Any(IsEditorSupported) ? Visibility.Visible : Visibility.Collapsed;
    }

    private TabItem? FindTabForPanel(StackPanel panel)
        => mainTabs.Items.OfType<TabItem>().FirstOrDefault(new PanelContentMatcher { Panel = panel }.MatchesPanel);

    private void SelectCameraTab(TabItem? tab)
    {
        if (tab != null && mainTabs.Items.Contains(tab)) mainTabs.SelectedItem = tab;
    }

    /// <summary>Keeps the editors from reading until the returned object is disposed.</summary>
    private IDisposable SuspendEditors()
    {
        // A snapshot of the editors, so exactly those started here end in the disposer, whatever
        // is added meanwhile.
        SettingsPanel[] editors = sections.ToArray();
        foreach (SettingsPanel editor in editors) editor.BeginReading();
        return new EditorDisposer(editors);
    }

    /// <summary>Edits the settings on another channel: every editor reads its resource there.</summary>
    private async Task SelectIndexAsync(int index)
    {
        // cameraIndex is set first because the editors' read delegates read it when they reload.
        cameraIndex = index;
        pendingSelection = null;
        foreach (ComboBox selector in comboBoxes) selector.SelectedValue = index;
        UpdatePortButtons();
        // The maintenance editor is not reloaded here; the others reload one after another, not at
        // once.
        foreach (SettingsPanel editor in sections.Where(editor => editor != activeEditor)) await editor.ReloadAsync();
    }

    /// <summary>The button of the channel edited is the one that can't be clicked.</summary>
    private void UpdatePortButtons()
    {
        // A button whose tag matches no port item compares null to the channel and stays enabled.
        foreach (Button button in portButtons)
            button.IsEnabled = portItems.FirstOrDefault(new ButtonTagMatcher { Button = button }.MatchesIndex)?.Index != cameraIndex;
    }

    private async Task ProcessItemAsync(int index)
    {
        selectedIndex = index;
        await SelectIndexAsync(index);
    }

    /// <summary>
    /// Starts with the lowest channel number: channels 3, 1 and 7 give 1; with no channels, the
    /// configured SDK channel, at least 1.
    /// </summary>
    private async Task SelectFirstAsync()
        => await SelectIndexAsync(cameraStatuses.Count > 0 ? cameraStatuses.Min(channel => channel.Number) : Math.Max(1, camera.SdkChannel));

    /// <summary>Reads the editors again (all, or only the page's rows when reload is false).</summary>
    private async Task ApplyChangesAsync(bool reload = true)
    {
        // Rows always refresh; with reload false the editors are left alone.
        RefreshCameraRows();
        if (!reload) return;
        // Busy editors are not asked to reload, so a read or save in progress is not started over.
        foreach (SettingsPanel editor in sections.Where(editor => !editor.Busy)) await editor.ReloadAsync();
    }

    private void RememberInputs(IReadOnlyList<FrameworkElement> inputs)
    {
        // The first input becomes the active element, or null for an empty list.
        rememberedInputs = inputs;
        foreach (FrameworkElement input in inputs) activeEditor?.HookChangeEvents(input);
        activeElement = inputs.FirstOrDefault();
    }

    /// <summary>An ONVIF camera: opens its session again (the device answers with its profiles).</summary>
    private async Task SaveSettingsAsync()
    {
        // The ONVIF client is created once and reused until ReleaseConnections disposes it.
        onvifClient ??= new global::Onvif.MediaClient(camera);
        try
        {
            await onvifClient.OpenSessionAsync(cancellation.Token);
            draftCamera = camera;
            StatusText.SetStatus(statusLabel, camera.Name, StatusTone.Success);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            StatusText.SetStatus(statusLabel, DescribeError(ex), StatusTone.Failure);
        }
    }

    private async Task RefreshEditorAsync(SettingsPanel editor, Button button)
    {
        // The button shows activity until the reload ends, also when it throws.
        using (global::CaltaRio.App.ButtonActivity.Begin(button, true))
        {
            await editor.ReloadAsync();
        }
    }

    /// <summary>A still of a channel's live picture.</summary>
    private async Task<byte[]> ReadBytesAsync(int channel, CancellationToken token, bool substream)
        => await (await ConnectAsync(token)).GetFrameAsync(channel, substream, token);

    /// <summary>A still of the edited channel; null when the device gave none.</summary>
    private async Task<ImageSource?> LoadImageAsync(CancellationToken token)
    {
        // Any failure, a cancellation included, ends in a status line and null instead of an
        // exception.
        try
        {
            byte[] data = await ReadBytesAsync(cameraIndex, token, true);
            BitmapImage image = new();
            image.BeginInit();
            // OnLoad reads the whole stream during EndInit, so the image does not depend on the
            // stream afterwards; freezing lets it be used from other threads.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.StreamSource = new MemoryStream(data);
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            StatusText.SetStatus(statusLabel, DescribeError(ex), StatusTone.Failure, false);
            return null;
        }
    }

    // The editor of the maintenance page reads and writes its resource on the edited channel.
    private async Task<global::App.Devices.ResourceDocument> ResolveUrlAsync(bool refresh, CancellationToken token)
        => await (await ConnectAsync(token)).ReadResourceAsync(StringTable.Ic(), cameraIndex, refresh, token);

    private async Task SaveCredentialsAsync(global::App.Devices.ResourceDocument document, CancellationToken token)
        => await (await ConnectAsync(token)).WriteResourceAsync(document, cameraIndex, token);

    /// <summary>Sets the device clock to this computer's.</summary>
    private async void SyncClock()
    {
        // Failures other than out-of-memory are caught and shown by RunGuardedAsync, with a
        // 30-second limit.
        await RunGuardedAsync(StringTable.IE(), new DateValidationContext { Recorder = this, LastSyncTime = DateTime.Now }.SyncTimeAsync, TimeSpan.FromSeconds(30));
    }

    /// <summary>After a failed run: reads the device again.</summary>
    private async Task RetryAsync()
    {
        // Cleared first, so the next button turns disabled when the wizard buttons are set again.
        lastError2 = null;
        await ReloadViewAsync();
    }

    /// <summary>Switches the device's override on or off as the finish page chose.</summary>
    private async Task SwitchOverrideAsync(bool enable)
    {
        // The page is read again only when the switch succeeded.
        if (await RunGuardedAsync(StringTable.Ig(), async token => await (await ConnectAsync(token)).SetOverrideAsync(enable, token), TimeSpan.FromSeconds(30)))
            await RefreshAsync();
    }

    // The device's accounts.
    private bool HasUsername(string name) => AccountNames.Matches(name, camera.Username);

    /// <summary>
    /// A separate client for account work, not the shared connection; disposed here if the connect
    /// fails, otherwise owned by the caller.
    /// </summary>
    private async Task<ProbeResult> FetchAccountsAsync(CancellationToken token)
    {
        ProbeResult client = new(camera);
        try
        {
            await client.ConnectAsync(token);
            return client;
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    /// <summary>Writes an account as the edit window holds it; a new password of the program's own account is passed on.</summary>
    private async Task ApplyDeviceAsync(Camera? item, UserEditWindow account, CancellationToken token)
    {
        // The client is disposed after the save and the accounts' re-read; an account without an
        // item is saved with an empty id.
        using (ProbeResult client = await FetchAccountsAsync(token))
        {
            await client.SaveUserAsync(new global::C.SensorState(item?.Id ?? string.Empty, account.UserName, account.NewPassword, account.Role), token);
            await LoadAccountsAsync(client, token);
        }
        // Only a non-empty new password for the account this camera signs in with is passed on.
        if (account.NewPassword.Length > 0 && HasUsername(account.UserName))
        {
            // The changed settings go out as a copy; this page's camera keeps its old password.
            CameraChanged?.Invoke(camera with { Password = account.NewPassword });
            UpdateKnownPasswords?.Invoke(camera.Host, account.UserName, account.NewPassword);
            global::CaltaRio.App.ConnectionGate.Remember(camera.Host, account.UserName, account.NewPassword);
            // With several subscribers, only the task returned by the last one is awaited.
            if (AccountPasswordChanged != null) await AccountPasswordChanged();
        }
    }

    private async Task EditAccountAsync(Camera item)
    {
        // The edit window learns whether the account is the one this camera signs in with; nothing
        // is saved unless the dialog returns true.
        UserEditWindow window = new(item, Array.Empty<UserEditWindow.PermissionItem>(), HasUsername(item.Name)) { Owner = DialogOwner };
        if (await DialogHost.ShowOwnedDialogAsync(window, DialogOwner) != true) return;
        await RunGuardedAsync(StringTable.BBg(), new AuditedOperation { Owner = this, Item = item, Account2 = window }.RunAuditedAsync);
    }

    private UIElement BuildAccountPanel()
    {
        // A read-only grid over deviceList, capped at 320 pixels so a long list scrolls.
        DataGrid grid = new() { AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false, IsReadOnly = true, ItemsSource = deviceList, MaxHeight = 320 };
        DataGridHelper.ApplyDataGridStyles(grid, null, false, true);
        grid.Columns.Add(new DataGridTextColumn { Header = StringTable.UserNameLabel(), Binding = new Binding(nameof(Camera.Name)), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        grid.Columns.Add(new DataGridTextColumn { Header = StringTable.RoleUser(), Binding = new Binding(nameof(Camera.Role)), Width = 140 });
        DataGridHelper.AttachRowActions<Camera>(grid, StringTable.BBg(), EditAccountAsync, StringTable.DeleteAction(), null, RemoveDeviceAsync, EditAccountAsync);
        return new StackPanel { Children = { grid } };
    }

    // Building blocks of the pages.
    private static Button CreateActionButton(string text, bool primary, FrameworkElement owner)
    {
        Button button = new() { Content = text, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 3, 8, 3) };
        // The main action of a group takes the primary button style.
        if (primary) button.Style = (Style)owner.FindResource(StringTable.PrimaryButtonStyleKey());
        return button;
    }

    /// <summary>A page: its header (title and the button that closes the page) over what the caller adds.</summary>
    private StackPanel CreateSectionPanel(string title, DockPanel header)
    {
        // The close button docks right before the title is added, so the title, added last, fills
        // the rest of the header.
        Button close = new() { Content = StringTable.CloseButtonText(), MinWidth = 80 };
        close.Click += (_, _) => CloseRequested?.Invoke();
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);
        header.Children.Add(new TextBlock { Text = title, FontSize = 20, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        return new StackPanel { Margin = new Thickness(12), Children = { header } };
    }

    private static Border CreateInfoCard(TextBlock body, string title)
    {
        Border card = new()
        {
            Margin = new Thickness(0, 0, 0, 8),
            Child = new StackPanel { Children = { new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) }, body } }
        };
        SettingsPanel.ApplyFrameStyle(card);
        return card;
    }

    private static Border CreateSectionCard(string title, UIElement content, UIElement? footer)
    {
        StackPanel panel = new() { Children = { new TextBlock { Text = title, FontSize = 17, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) }, content } };
        if (footer != null) panel.Children.Add(footer);
        Border card = new() { Child = panel, Margin = new Thickness(0, 0, 0, 8) };
        SettingsPanel.ApplyFrameStyle(card);
        return card;
    }

    private static void DisableInteraction(Button button) => button.IsEnabled = false;

    /// <summary>
    /// The tooltip shows on a disabled button too, so the reason for disabling is visible; a null
    /// reason removes it.
    /// </summary>
    private static void SetButtonState(Button? button, bool enabled, string? reason)
    {
        if (button == null) return;
        button.IsEnabled = enabled;
        ToolTipService.SetShowOnDisabled(button, true);
        button.ToolTip = reason;
    }

    /// <summary>Shows what the page learned of the device last time (its slot list and accounts) before it answers.</summary>
    private void ApplyAccessState()
    {
        // The stored profile sets the add button and the accounts card only before the device
        // answered; afterwards the device's answer decides.
        if (currentAccess == null) return;
        if (addButton != null && !hasChanges) addButton.Visibility = currentAccess.Lineup ? Visibility.Visible : Visibility.Collapsed;
        if (leftBorder != null && !hasChanges) leftBorder.Visibility = currentAccess.Accounts ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnProgressSizeChanged(object sender, SizeChangedEventArgs e) => FitGridHeight();

    /// <summary>The channels as rows of a check (the given channel left out), each with why it can't be checked.</summary>
    private IEnumerable<CameraRow> BuildRowItems(IReadOnlyList<SettingsPanel> editors, int skip)
    {
        // When any editor is known unsupported, every row carries that text from the first such
        // editor; otherwise only channels known to be unconfigured get the unconfigured suffix.
        bool supported = editors.All(IsEditorSupported);
        // Example: channels 4, 2 and 3 with skip 3 give rows for 2 and 4, in that order; offline
        // is marked only when the channel's state is known.
        return cameraStatuses.Where(channel => channel.Number != skip).OrderBy(channel => channel.Number).Select(channel => new CameraRow(
            channel.Number,
            $"{StringTable.StringAt58()}{channel.Number}",
            !supported ? StringTable.StringAt2() + editors.FirstOrDefault(editor => !IsEditorSupported(editor))?.UnsupportedSentence : channel.StateKnown && !channel.Configured ? StringTable.UnconfiguredSuffix() : null,
            channel.Name,
            channel.Online || !channel.StateKnown ? StringTable.StringAt2() : StringTable.OfflineSuffix()));
    }

    private DataGrid CreateCameraGrid(ObservableCollection<TickableItem> items)
    {
        // Not read-only as a whole, so the tick column can be edited; every text column is
        // read-only.
        DataGrid grid = new() { AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false, ItemsSource = items };
        DataGridHelper.ApplyDataGridStyles(grid, null, false, true);
        FrameworkElementFactory tick = new(typeof(CheckBox));
        tick.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(TickableItem.Ticked)) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        tick.SetBinding(UIElement.IsEnabledProperty, new Binding(nameof(TickableItem.CanTick)));
        DataGridHelper.ResetFactoryLayout(tick);
        grid.Columns.Add(new DataGridTemplateColumn { CellTemplate = new DataTemplate { VisualTree = tick }, Width = 34 });
        grid.Columns.Add(new DataGridTextColumn { Header = StringTable.StringAt19(), Binding = new Binding(nameof(TickableItem.Channel)), IsReadOnly = true, Width = 60 });
        grid.Columns.Add(new DataGridTextColumn { Header = StringTable.Gg(), Binding = new Binding(nameof(TickableItem.Name)), IsReadOnly = true, Width = 160 });
        grid.Columns.Add(new DataGridTextColumn { Header = StringTable.StringAt172(), Binding = new Binding(nameof(TickableItem.Kind)), IsReadOnly = true, Width = 100 });
        // The result takes the colour its tone names (a resource key).
        Style result = new(typeof(TextBlock));
        result.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
        // The tone string is both the trigger's value and the key of the brush it applies.
        foreach (string tone in new[] { StringTable.StringAt275(), StringTable.StringAt278(), StringTable.UnavailableTone() })
        {
            DataTrigger trigger = new() { Binding = new Binding(nameof(TickableItem.Tone)), Value = tone };
            trigger.Setters.Add(new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension(tone)));
            result.Triggers.Add(trigger);
        }
        grid.Columns.Add(new DataGridTextColumn { Header = StringTable.hw(), Binding = new Binding(nameof(TickableItem.Result)), IsReadOnly = true, ElementStyle = result, Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        return grid;
    }

    /// <summary>
    /// Case-insensitive, and devices without an address are left out.
    /// </summary>
    private IReadOnlySet<string> GetRegisteredAddresses()
        => (cameras ?? Array.Empty<CameraDevice>()).Select(device => device.Address).Where(address => address.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>Saves the recorder's cameras as a spreadsheet, or (any other name) as a file sealed with a password.</summary>
    private async Task ExportCamerasAsync()
    {
        // Without a lineup the recorder is scanned first; the export goes on even when that scan
        // failed.
        if (cameras == null) await ScanDevicesAsync();
        ExportDialogContext context = new()
        {
            SaveDialog = new Microsoft.Win32.SaveFileDialog { Title = StringTable.ed(), Filter = StringTable.anW(), FileName = camera.Name },
            Recorder = global::CamDiscovery.RecorderExportFile.Build(camera.Name, camera.Host, DateTime.Now, cameras, Array.Empty<global::App.Devices.DiscoveredCamera>(), KnownCameras()),
        };
        // Nothing happens when the save dialog is cancelled.
        if (context.SaveDialog.ShowDialog(DialogOwner) != true) return;
        try
        {
            // A name with the spreadsheet extension saves plainly on a worker thread; any other
            // name asks for a password and writes the encrypted bytes.
            if (context.SaveDialog.FileName.EndsWith(StringTable.StringAt76(), StringComparison.OrdinalIgnoreCase))
            {
                await Task.Run(context.SaveExport);
            }
            else
            {
                context.Password = new global::App.Licensing.PasswordDialog(StringTable.ed(), true, 1, StringTable.anR(), null) { Owner = DialogOwner };
                if (await DialogHost.ShowOwnedDialogAsync(context.Password, DialogOwner) != true) return;
                await File.WriteAllBytesAsync(context.SaveDialog.FileName, await Task.Run(context.EncryptRecorderData));
            }
            StatusText.SetStatus(headerText, context.SaveDialog.FileName, StatusTone.Success);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
        {
            StatusText.SetStatus(headerText, DescribeError(ex), StatusTone.Failure);
        }
    }

    /// <summary>Gives the devices on the recorder's slots, and those found beside it, new addresses.</summary>
    private async Task ReaddressDevicesAsync()
    {
        DeviceScanWindow window = new(camera.Name, global::CaltaRio.App.DeviceTreeItem.ResolveHost(camera), ScanAddressesAsync, ResolveAdminPassword, CheckSlotAsync) { Owner = DialogOwner };
        await DialogHost.ShowOwnedDialogAsync(window, DialogOwner);
        // The lineup is read again after the window closes, however it was closed.
        await ScanDevicesAsync();
    }

    /// <summary>The recorder's slots for the address window: what the page holds first, then the recorder's fresh lineup.</summary>
    private async Task<DeviceScanWindow.ScanResult> ScanAddressesAsync(IProgress<DeviceScanWindow.ScanResult> progress, CancellationToken token)
    {
        string host = global::CaltaRio.App.DeviceTreeItem.ResolveHost(camera);
        // The window first gets the lineup the page holds (possibly empty), then the fresh one,
        // which also refreshes the rows.
        progress.Report(new DeviceScanWindow.ScanResult { Channels = cameras ?? Array.Empty<CameraDevice>(), Found = host });
        ProbeResult client = await ConnectAsync(token);
        cameras = await client.GetLineupAsync(true, token);
        RefreshCameraRows();
        return new DeviceScanWindow.ScanResult { Channels = cameras, Found = host };
    }

    /// <summary>Whether the recorder reaches the device on the slot (online) again.</summary>
    private async Task<bool> CheckSlotAsync(int slot, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // A non-null watched list makes ValidateAsync read the channels again, so the online state
        // is current; a failed check gives an empty result and false.
        CheckResult result = await ValidateAsync(new Dictionary<int, Func<CameraDevice, bool>> { [slot] = new SlotIdFilter { SlotNumber = slot }.MatchesSlot }, new SingleItemList<int>(slot));
        return result.Connected.Contains(slot);
    }

    /// <summary>The known password of the device's administrator account at the address.</summary>
    private string ResolveAdminPassword(string address) => ResolvePassword(address, StringTable.rP());

    /// <summary>The password for an address and user: a camera of the program signing in there, else one this run saw work.</summary>
    private string ResolvePassword(string address, string user)
    {
        // The password comes from the first known camera signing in at that address with that
        // user, then from what ConnectionGate remembered, then a fixed fallback.
        CredentialFilter filter = new() { AllowedSdkHosts = new[] { address }, Username = user };
        return KnownCameras().Where(filter.IsSdkHostAllowed).FirstOrDefault(filter.IsValidCredential)?.Password
           ?? global::CaltaRio.App.ConnectionGate.RecallPassword(address, user)
           ?? StringTable.StringAt2();
    }

    /// <summary>Gives a recorder channel a new name.</summary>
    private async Task RenameChannelAsync(CameraRow2 row)
    {
        // The channel is found by the row's slot; without one, nothing is asked.
        CameraReplaceHandler handler = new() { Owner = this, Number2 = row.Slot };
        handler.Target = cameraStatuses.FirstOrDefault(handler.MatchesNumber);
        if (handler.Target == null) return;
        handler.NewName = new InputDialog(StringTable.RenameChannelTitle(), handler.Target.Name) { Owner = DialogOwner };
        if (await DialogHost.ShowOwnedDialogAsync(handler.NewName, DialogOwner) != true) return;
        // The rows refresh only when the rename succeeded within 30 seconds.
        if (await RunGuardedAsync(StringTable.RenameChannelTitle(), handler.RenameCameraAsync, TimeSpan.FromSeconds(30))) RefreshCameraRows();
    }
}
