using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Threading;
using App.Cameras;
using App.Charting;
using App.Licensing;
using App.Recovery;
using CaltaRio.Core;
using D;
using d;
using Display;
using Localization;
using Microsoft.Win32;
using Playback;
using Support;

namespace CaltaRio.App;

/// <summary>
/// The main window's construction (the window tree in code, since there is no MainWindow.xaml), its
/// chrome, sections, health panel and the handlers of the device list.
/// </summary>
public partial class MainWindow : Window, IMainView, IComponentConnector, IStyleConnector
{
    /// <summary>A camera page left alone this long gives its resources back.</summary>
    private static readonly TimeSpan CacheExpiry = TimeSpan.FromMinutes(5);

    /// <summary>The tour intervals, in seconds, a tile's group menu offers.</summary>
    private static readonly int[] IntervalChoices = [5, 10, 15, 30, 60];

    /// <summary>The grid sizes of the layout selector, in its order.</summary>
    private static readonly int[] LayoutSizes = [1, 4, 9, 16, 36, 64];

    /// <summary>Profile lists already read from a camera, by camera.</summary>
    private readonly ProbeCache probeCache;

    private bool _contentLoaded;

    public MainWindow()
    {
        cameraCatalog = new CameraCatalog(App.DataRoot);
        cameras = new ObservableCollection<CameraConfig>();
        managedNodes = new ObservableCollection<DeviceTreeItem>();
        alertItems = new ObservableCollection<CameraGroup>();
        cameraStateById = new Dictionary<Guid, CameraDetails>();
        recordingsByCamera = new Dictionary<Guid, IReadOnlyList<ChannelInfo>>();
        retryCountByDevice = new Dictionary<Guid, int>();
        shutdownSource = new CancellationTokenSource();
        snapshotsByDevice = new Dictionary<Guid, DeviceHealth>();
        progressBorders = new ObservableCollection<Border>();
        recordingItems = new ObservableCollection<ProblemDetail>();
        healthProblemIndicators = new Dictionary<HealthProblem, (TextBlock, Border)>();
        probeCache = new ProbeCache();
        cancellationByCamera = new Dictionary<CameraTile, CancellationTokenSource>();
        readyCompletion = new TaskCompletionSource();
        layoutAnimator = new AnimationState();
        drawerState = new AnimationState();
        ptzSupportByCamera = new Dictionary<(Guid, string), PtzSupport>();
        ptzPresetUnsupported = new HashSet<(Guid, string)>();
        ptzPresetRequests = new HashSet<(Guid, string)>();
        logLines = new ObservableCollection<string>();
        knownFilenames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        deviceLock = new SemaphoreSlim(1, 1);
        snapshotLock = new SemaphoreSlim(1, 1);
        frameLock = new SemaphoreSlim(1, 1);
        playbackLock = new SemaphoreSlim(1, 1);
        pendingDeviceIds = new HashSet<Guid>();
        selectedDates = new HashSet<DateTime>();
        datesByPlaybackKey = new Dictionary<(string, DateTime), HashSet<DateTime>>();
        videoSessionsByDevice = new Dictionary<Guid, MainWindow2>();
        videoElementsByDevice = new Dictionary<Guid, UIElement>();
        lastSeenByDevice = new Dictionary<Guid, DateTime>();
        reconnectStateByDevice = new Dictionary<Guid, (int, bool, Task)>();
        cameraMetadataById = new Dictionary<Guid, IReadOnlyDictionary<string, string>>();
        videoTiles = new ObservableCollection<DownloadItem>();
        tileHandlers = new List<CameraSourceKey>();
        pendingOperations = new Dictionary<DownloadItem, (CameraSourceKey, CancellationTokenSource)>();
        frameCacheByKey = new Dictionary<(Guid, int, long), byte[]>();
        treeItemByCamera = new Dictionary<CameraTile, DeviceTreeItem>();
        cameraLocks = new Dictionary<CameraTile, SemaphoreSlim>();
        lastFrameTickByCamera = new Dictionary<CameraTile, long>();
        bitrateByCamera = new Dictionary<CameraTile, long>();
        nameByCamera = new Dictionary<CameraTile, string>();
        streamStateByCamera = new Dictionary<CameraTile, (DateTimeOffset, DateTime, int)>();
        activeCameraIds = new HashSet<CameraTile>();
        tileStateByCamera = new Dictionary<CameraTile, PlaybackItem>();
        // A verification run keeps no session and starts no licence checks.
        allowMultiSelect = !App.VerificationRun;
        libVlcTask = VlcInstanceProvider.GetInstanceTask();

        actionButton = new Button();
        statusText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        searchBox = new TextBox { MinWidth = 120 };
        filterBox = new TextBox { MinWidth = 120 };
        overlayBorder = new Border { Visibility = Visibility.Collapsed, AllowDrop = true, Background = System.Windows.Media.Brushes.Transparent };
        overlayBorder.DragOver += OnDropZoneDragOver;
        overlayBorder.Drop += OnTileDrop;
        contextMenuPopup = new Popup { StaysOpen = false };
        contextMenuPopup.Closed += OnFlyoutClosed;
        Deactivated += OnFlyoutDeactivated;

        refreshTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromMilliseconds(250) };
        filterTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromMilliseconds(300) };
        clockTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromMinutes(1) };
        healthPollTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromMinutes(5) };
        statusPollTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromMinutes(1) };
        dragScrollTimer = new DispatcherTimer(DispatcherPriority.Input, Dispatcher) { Interval = TimeSpan.FromMilliseconds(50) };
        presetTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromSeconds(1) };
        reconnectTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromSeconds(ReconnectDelaySeconds) };
        thumbnailTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromSeconds(1) };
        statusPollTimer.Tick += (_, _) => ReleaseIdleCameras();
        clockTimer.Tick += (_, _) => CheckDiskSpace();
        reconnectTimer.Tick += (_, _) => RecoverStalledPlayback(drawerState.entries.Where(tile => !tile.HasVideo));
        filterTimer.Tick += (_, _) =>
        {
            filterTimer.Stop();
            ApplyTreeFilter();
        };
        searchBox.TextChanged += (_, _) =>
        {
            filterTimer.Stop();
            filterTimer.Start();
        };
        searchBox.PreviewKeyDown += OnSearchBoxKeyDown;

        InitializeComponent();
        // A change of the signed-in user's rights is applied to the window (taken off again at closing).
        AccessGuard.Changed += RefreshLayoutAsync;
        // A changed largest grid lays the wall out again (taken off again at closing).
        UserSettings.Changed += ReloadLayoutIfVisible;
        AttachHosts();
        LoadStores();
        Loaded += OnLoadedAsync;
        Closing += OnClosingAsync;
        clockTimer.Start();
    }

    /// <summary>Builds the window once: its controls, their handlers and the tree they sit in.</summary>
    public void InitializeComponent()
    {
        if (_contentLoaded) return;
        _contentLoaded = true;
        InitializeLayout();
        BuildWindowTree();
        BuildLayout();
        BindTabLoaded();
        WrapStackPanelInScrollViewer();
        WireButtonKeyEvents();
        SubscribeMouseHandlers();
        // The wall waits for the video engine: MarkVideoReady takes the spinner away.
        ShowConnectingSpinner();
    }

    /// <summary>Marks the window's content connected; the window has no markup with numbered elements.</summary>
    void IComponentConnector.Connect(int connectionId, object target)
    {
        _contentLoaded = true;
    }

    /// <summary>
    /// Wires the buttons of a templated row once, when the row is loaded: 1 a device list row, 2 a
    /// tree row, 3 a group row, 4 a row of the health problems. The row's Tag marks it wired.
    /// </summary>
    void IStyleConnector.Connect(int connectionId, object target)
    {
        if (target is not Panel { Tag: null } row) return;
        row.Tag = connectionId;
        Button[] buttons = row.Children.OfType<Button>().ToArray();
        switch (connectionId)
        {
            case 1:
                AttachDeviceListItemButtons(buttons[0], buttons[1], buttons[2], buttons[3]);
                break;
            case 2:
                AttachTreeItemButtons(buttons[0], buttons[1], buttons[2]);
                break;
            case 3:
                AttachDeviceGridRowButtons(buttons[0], buttons[1], buttons[2], buttons[3]);
                buttons[4].Click += OnStopGroupClicked;
                break;
            case 4:
                buttons[0].Content = StringTable.Rh();
                buttons[0].Click += OnRestartDeviceClick;
                buttons[1].Content = StringTable.ResourceText5896();
                buttons[1].Click += OnEnableCameraClicked;
                break;
        }
    }

    /// <summary>A row template: the item's name and the given number of buttons, wired through IStyleConnector.</summary>
    private DataTemplate CreateRowTemplate(int connectionId, int buttons)
    {
        var row = new FrameworkElementFactory(typeof(StackPanel));
        row.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        var name = new FrameworkElementFactory(typeof(TextBlock));
        name.SetBinding(TextBlock.TextProperty, new Binding(nameof(DeviceTreeItem.Name)));
        name.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 8, 0));
        row.AppendChild(name);
        for (int i = 0; i < buttons; i++)
            row.AppendChild(new FrameworkElementFactory(typeof(Button)));
        row.AddHandler(LoadedEvent, new RoutedEventHandler((sender, _) => ((IStyleConnector)this).Connect(connectionId, sender)));
        return new DataTemplate { VisualTree = row };
    }

    /// <summary>
    /// The window's tree in its plainest form: header (brand, title, section tabs, window buttons),
    /// a side column and a main column holding each section's surfaces, and the status line.
    /// </summary>
    private void BuildWindowTree()
    {
        foreach (string tag in new[]
                 {
                     StringTable.DefaultSectionTag(), StringTable.PlaybackSectionTag(), StringTable.ManagementSectionTag(),
                     StringTable.RecordingsSectionTag(), StringTable.ConfigSectionTag(), StringTable.PageSectionTag(),
                     StringTable.AcceptanceSectionTag()
                 })
        {
            var tab = new TabItem { Tag = tag, Header = tag };
            AttachTabItemHandlers(tab);
            MainTabs.Items.Add(tab);
        }
        foreach (int size in LayoutSizes)
            zoomComboBox.Items.Add(new ComboBoxItem { Content = size, Tag = size });
        foreach (string speed in new[] { "0.2", "0.4", "0.7", "1" })
            cameraComboBox.Items.Add(new ComboBoxItem { Content = speed, Tag = speed });

        // Header: the tree panel grid is the title bar the window is dragged by.
        headerPanel.Orientation = Orientation.Horizontal;
        headerPanel.Children.Add(brandMark);
        headerPanel.Children.Add(titleText);
        tabHeaderPanel.Orientation = Orientation.Horizontal;
        // The program's own account and the contact with support sit with the settings.
        var changePasswordButton = new Button { Content = StringTable.ChangePasswordTitle() };
        changePasswordButton.Click += OnChangePasswordClick;
        var contactButton = new Button { Content = StringTable.AuditSupportSend() };
        contactButton.Click += OnContactClick;
        foreach (var button in new[] { changePasswordButton, contactButton, settingsButton, fullscreenButton, helpButton, snapshotButton, recordButton, minimizeButton, maximizeButton, closeButton })
            tabHeaderPanel.Children.Add(button);
        treeColumn.Width = new GridLength(220);
        treePanelGrid.ColumnDefinitions.Add(treeColumn);
        treePanelGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        treePanelGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Place(treePanelGrid, headerPanel, 0, 0);
        Place(treePanelGrid, MainTabs, 0, 1);
        Place(treePanelGrid, tabHeaderPanel, 0, 2);

        // Tile sections, side column: camera tree with its header, groups, PTZ pad.
        treeHeaderPanel.Orientation = Orientation.Horizontal;
        foreach (UIElement element in new UIElement[] { selectAllTickCheckBox, searchBox, openRecordsButton, recordCountText, recordLabelText, recordsContent })
            treeHeaderPanel.Children.Add(element);
        cameraTreeView.ItemTemplate = new HierarchicalDataTemplate
        {
            ItemsSource = new Binding(nameof(DeviceTreeItem.Children)),
            VisualTree = CreateRowTemplate(2, 3).VisualTree
        };
        cameraTreeView.ItemsSource = managedNodes;
        treeBorder.Child = cameraTreeView;
        var toolbarAction = new Button();
        var toolbarEdit = new Button();
        AttachDeviceGridToolbar(toolbarAction, toolbarEdit);
        DeviceGrid.AutoGenerateColumns = false;
        DeviceGrid.IsReadOnly = true;
        DeviceGrid.ItemsSource = alertItems;
        DeviceGrid.Columns.Add(new DataGridTextColumn { Binding = new Binding(nameof(CameraGroup.Name)), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        DeviceGrid.Columns.Add(new DataGridTemplateColumn { CellTemplate = CreateRowTemplate(3, 5) });
        // The selected group as the one the wall opens with at start, ticked when it is.
        var startupMenu = new LayoutMenuState { Owner = this, StartupMenuItem = new MenuItem { Header = StringTable.StartupGroupPermission(), IsCheckable = true } };
        startupMenu.StartupMenuItem.Click += startupMenu.ToggleStartupGroup;
        DeviceGrid.ContextMenu = new ContextMenu { Items = { startupMenu.StartupMenuItem } };
        DeviceGrid.ContextMenu.Opened += startupMenu.UpdateStartupChecked;
        treeExpander.Content = new StackPanel { Children = { new StackPanel { Orientation = Orientation.Horizontal, Children = { toolbarAction, toolbarEdit } }, DeviceGrid } };
        var ptzRow1 = new StackPanel { Orientation = Orientation.Horizontal };
        var ptzRow2 = new StackPanel { Orientation = Orientation.Horizontal };
        var ptzRow3 = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var (row, tag) in new[] { (ptzRow1, "-1,1,0"), (ptzRow1, "0,1,0"), (ptzRow1, "1,1,0"), (ptzRow2, "-1,0,0"), (ptzRow2, ""), (ptzRow2, "1,0,0"), (ptzRow3, "-1,-1,0"), (ptzRow3, "0,-1,0"), (ptzRow3, "1,-1,0") })
        {
            var button = new Button { Width = 32, Height = 32 };
            if (tag.Length == 0) AttachPtzCenterButton(button);
            else
            {
                button.Tag = tag;
                AttachPtzButton(button);
            }
            row.Children.Add(button);
        }
        var zoomRow = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (string tag in new[] { "0,0,1", "0,0,-1" })
        {
            var button = new Button { Width = 32, Height = 32, Tag = tag };
            AttachPtzButton(button);
            zoomRow.Children.Add(button);
        }
        eventsPanel.Children.Add(ptzRow1);
        eventsPanel.Children.Add(ptzRow2);
        eventsPanel.Children.Add(ptzRow3);
        eventsPanel.Children.Add(zoomRow);
        eventsBorder.Child = eventsPanel;
        eventsExpander.Content = eventsBorder;
        // The stream choice: zoomOutButton's tag asks for the sub stream, panLeftButton (no tag)
        // for the main one. Then the PTZ tile's still and the overlay.
        zoomOutButton.Tag = StringTable.ajR();
        var profileImageButton = new Button { Content = StringTable.ResourceText5729() };
        profileImageButton.Click += OnProfileImageClickAsync;
        var overlayButton = new Button();
        overlayButton.Click += OnToggleOverlayClicked;
        // The wall's own commands: restart its streams, show the section's default again, go on
        // to the second section, and stop and empty the tiles (devices are found from the device footer's menu).
        var refreshTilesButton = new Button();
        refreshTilesButton.Click += OnRefreshTilesClick;
        var sectionRefreshButton = new Button { Content = StringTable.ResourceText5772() };
        sectionRefreshButton.Click += OnSectionRefreshClick;
        var secondTabButton = new Button();
        secondTabButton.Click += OnShowSecondTabClick;
        var scanButton = new Button { Content = StringTable.ResourceText5892() };
        scanButton.Click += OnBulkExportMotionZipClicked;
        var ptzArea = new StackPanel
        {
            Children =
            {
                eventsExpander, cameraComboBox,
                new StackPanel { Orientation = Orientation.Horizontal, Children = { clearFilterButton, timeComboBox, rewindButton, playButton, forwardButton, pauseButton } },
                playbackExpander,
                new StackPanel { Orientation = Orientation.Horizontal, Children = { zoomInButton, zoomOutButton, panLeftButton, panRightButton } },
                new StackPanel { Orientation = Orientation.Horizontal, Children = { profileImageButton, overlayButton } },
                new StackPanel { Orientation = Orientation.Horizontal, Children = { refreshTilesButton, sectionRefreshButton, secondTabButton, scanButton } }
            }
        };
        var tileSide = new Grid();
        tileSide.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        tileSide.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        tileSide.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Place(tileSide, new StackPanel { Children = { treeHeaderPanel, treeExpander } }, 0, 0);
        Place(tileSide, treeBorder, 1, 0);
        Place(tileSide, ptzArea, 2, 0);
        settingsSurfaceBorder.Child = tileSide;

        // Management, side column: the device list.
        DeviceList.ItemTemplate = CreateRowTemplate(1, 4);
        DeviceList.ItemsSource = managedNodes;
        // A click on a row's tick box changes the ticks: the commands follow once it is handled.
        DeviceList.PreviewMouseLeftButtonUp += QueueRefresh;
        managementContent.Content = DeviceList;
        var management = new DockPanel();
        DockPanel.SetDock(selectAllManagedCheckBox, Dock.Top);
        management.Children.Add(selectAllManagedCheckBox);
        management.Children.Add(managementContent);
        managementSurface.Child = management;
        treeSurfaceBorder.Child = treeContent;

        // Management, main column: the device's details or its camera page, and the actions on
        // the ticked devices.
        var countLoad = new Button();
        var countRefresh = new Button();
        var countCopy = new Button();
        AttachCountPanelButtons(countLoad, countRefresh, countCopy);
        // The windows on the managed devices (recorder list, cameras no recorder holds) and the
        // refreshes of the list: the selected device, every device's status, a connect of all,
        // and the saved devices read again.
        var recorderListButton = new Button { Content = StringTable.RecorderListPermission() };
        recorderListButton.Click += OnRecorderListClick;
        var orphanCamerasButton = new Button();
        orphanCamerasButton.Click += ShowOrphanCameras_Click;
        var refreshSelectionButton = new Button { Content = StringTable.ResourceText5782() };
        refreshSelectionButton.Click += OnRefreshSelectionClick;
        var refreshStatusButton2 = new Button { Content = StringTable.RefreshStatusOperation() };
        refreshStatusButton2.Click += OnRefreshButtonClick;
        var connectAllButton = new Button();
        connectAllButton.Click += OnConnectAllClick;
        var reloadDevicesButton = new Button();
        reloadDevicesButton.Click += OnReloadDevicesClick;
        countBadgePanel.Orientation = Orientation.Horizontal;
        countBadgePanel.Children.Add(countText);
        countBadgePanel.Children.Add(clearSelectionButton);
        countPanel.Orientation = Orientation.Horizontal;
        foreach (UIElement element in new UIElement[] { countBadgePanel, applyButton, cancelButton, resetButton, countLoad, countRefresh, countCopy })
            countPanel.Children.Add(element);
        foreach (UIElement element in new UIElement[] { recorderListButton, orphanCamerasButton, refreshSelectionButton, refreshStatusButton2, connectAllButton, reloadDevicesButton })
            tagPanel.Children.Add(element);
        footerPanel.Orientation = Orientation.Horizontal;
        footerPanel.Children.Add(footerActionButton);
        footerPanel.Children.Add(countPanel);
        footerPanel.Children.Add(tagPanel);
        var cameraRefresh = new Button();
        AttachCameraRefreshButton(cameraRefresh);
        statusBorder.Child = new StackPanel { Children = { statusTitleText, statusValueText } };
        statusPanel.Children.Add(statusBorder);
        statusPanel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children = { refreshStatusButton, cameraRefresh, lastUpdatedText } });
        eventGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        eventGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Place(eventGrid, new StackPanel { Orientation = Orientation.Horizontal, Children = { eventTitleText, eventCountText } }, 0, 0);
        Place(eventGrid, eventItemsControl, 1, 0);
        detailPanel.Children.Add(infoPanel);
        detailPanel.Children.Add(statusPanel);
        detailPanel.Children.Add(eventGrid);
        detailScrollViewer.Content = detailPanel;
        detailScrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        snapshotContent.Visibility = Visibility.Collapsed;
        var managementMain = new DockPanel();
        DockPanel.SetDock(footerPanel, Dock.Bottom);
        managementMain.Children.Add(footerPanel);
        managementMain.Children.Add(new Grid { Children = { detailScrollViewer, snapshotContent } });
        footerSurfaceBorder.Child = managementMain;

        // The other sections' main surfaces; each section fills its content from code.
        snapshotSurfaceBorder.Child = playbackContent;
        timelineSurfaceBorder.Child = exportContent;
        exportSurfaceBorder.Child = settingsContent;
        playbackSurfaceBorder.Child = new ScrollViewer { Content = VideoHost, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        // Results of an action on several devices, over the main column.
        var resultsClose = new Button { HorizontalAlignment = HorizontalAlignment.Right };
        AttachResultsCloseButton(resultsClose);
        detailSurfaceBorder.Child = new DockPanel { Children = { resultsClose, detailTitleText, detailItemsControl } };
        DockPanel.SetDock(resultsClose, Dock.Top);
        DockPanel.SetDock(detailTitleText, Dock.Top);
        detailSurfaceBorder.Visibility = Visibility.Collapsed;

        // Tile sections, main column: the wall, the playback thumbnails, the timeline and the
        // clip export.
        thumbnailGrid.Visibility = Visibility.Collapsed;
        separatorRectangle.Height = 1;
        datePickerPopup.PlacementTarget = exportClipButton;
        datePickerPopup.StaysOpen = false;
        datePickerPopup.Child = new Border
        {
            Child = new StackPanel
            {
                Children = { dateCalendar, startTimeTextBox, endTimeTextBox, new StackPanel { Orientation = Orientation.Horizontal, Children = { confirmDateButton, cancelDateButton } } }
            }
        };
        // The list shows the lines of the PTZ tile's event watch (pauseButton), under the PTZ controls.
        clipListBox.ItemsSource = logLines;
        playbackExpander.Content = clipListBox;
        clipPanel.Children.Add(exportClipButton);
        clipBorder.Child = clipPanel;
        var legendSection = new Button();
        var legendBack = new Button();
        AttachLegendButtons(legendSection, legendBack);
        legendPanel.Orientation = Orientation.Horizontal;
        legendPanel.Children.Add(legendBack);
        legendPanel.Children.Add(legendText);
        legendPanel.Children.Add(legendSection);
        legendPanel.Children.Add(exportButton);
        // The marks set on the recordings, in their own window with the Excel export.
        var marksButton = new Button { Content = StringTable.BbD() };
        marksButton.Click += OnMarksClick;
        legendPanel.Children.Add(marksButton);
        zoomPanel.Orientation = Orientation.Horizontal;
        foreach (UIElement element in new UIElement[] { zoomComboBox, dateRangeButton, dateRangeText, showGridCheckBox, showMotionCheckBox })
            zoomPanel.Children.Add(element);
        exportGrid.ColumnDefinitions.Add(new ColumnDefinition());
        var exportButtons = new StackPanel { Orientation = Orientation.Horizontal, Children = { exportStartButton, exportStopButton, exportCancelButton, exportBrowseButton, exportOpenButton, syncPlaybackCheckBox } };
        exportGrid.Children.Add(exportButtons);
        timelineCanvas.Height = 40;
        markerCanvas.IsHitTestVisible = false;
        overlayCanvas.IsHitTestVisible = false;
        cursorBorder.Child = cursorTimeText;
        cursorBorder.Visibility = Visibility.Collapsed;
        ScrubPreview.Visibility = Visibility.Collapsed;
        var timelineArea = new Grid { Children = { timelineCanvas, markerCanvas, overlayCanvas, SeekSlider } };
        // The seek slider: hover preview, the thumb's drag, and a press on the track pans or
        // seeks through the timeline area (the wheel and + and - zoom).
        SeekSlider.MouseMove += OnSeekSliderMouseMove;
        SeekSlider.PreviewMouseLeftButtonDown += OnSeekSliderMouseDown;
        SeekSlider.PreviewMouseLeftButtonUp += OnTimelineMouseUp;
        SeekSlider.AddHandler(Thumb.DragStartedEvent, new DragStartedEventHandler(OnSeekDragStarted));
        SeekSlider.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler(OnSeekDragCompleted));
        ScrubPreview.MouseLeave += OnScrubPreviewMouseLeave;
        var panel = new PanelContext { Owner = this, DragArea = timelineArea };
        timelineArea.Background = System.Windows.Media.Brushes.Transparent;
        timelineArea.PreviewMouseWheel += panel.OnTimelineWheel;
        SeekSlider.MouseDoubleClick += panel.OnTimelineDoubleClick;
        SeekSlider.PreviewKeyDown += panel.OnTimelineKeyDown;
        timelineArea.PreviewMouseLeftButtonDown += panel.OnDragCaptureStart;
        timelineArea.PreviewMouseMove += panel.OnDragMove;
        timelineArea.PreviewMouseLeftButtonUp += panel.OnDragEndedAsync;
        timelineArea.LostMouseCapture += panel.OnDragCanceled;
        timelineArea.MouseLeave += panel.OnPointerExit;
        timelineArea.Unloaded += panel.OnUnloadedAsync;
        exportGrid.IsVisibleChanged += panel.OnVisibilityChanged;
        Closed += panel.OnClosingAsync;
        overlayCanvas.Children.Add(cursorBorder);
        overlayCanvas.Children.Add(ScrubPreview);
        timelinePanel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children = { zoomPanel, legendPanel } });
        timelinePanel.Children.Add(timelineArea);
        timelinePanel.Children.Add(selectionText);
        timelinePanel.Children.Add(exportGrid);
        timelinePanel.Children.Add(clipBorder);
        playbackGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        playbackGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        playbackGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Place(playbackGrid, new Grid { Children = { videoGrid, thumbnailGrid } }, 0, 0);
        Place(playbackGrid, separatorRectangle, 1, 0);
        Place(playbackGrid, timelinePanel, 2, 0);

        sidebarColumn.Width = new GridLength(2 * TileMinWidth);
        contentGrid.ColumnDefinitions.Add(sidebarColumn);
        contentGrid.ColumnDefinitions.Add(contentColumn);
        foreach (UIElement side in new UIElement[] { settingsSurfaceBorder, managementSurface, treeSurfaceBorder })
            Place(contentGrid, side, 0, 0);
        foreach (UIElement main in new UIElement[] { playbackGrid, footerSurfaceBorder, snapshotSurfaceBorder, timelineSurfaceBorder, playbackSurfaceBorder, exportSurfaceBorder, detailSurfaceBorder, overlayBorder })
            Place(contentGrid, main, 0, 1);

        // Status line: the status text, the section's footer content and the version.
        var footer = new DockPanel();
        DockPanel.SetDock(footerVersionText, Dock.Right);
        footer.Children.Add(footerVersionText);
        footer.Children.Add(footerContent);
        footer.Children.Add(footerText);
        footerVersionText.Text = typeof(MainWindow).Assembly.GetName().Version?.ToString() ?? string.Empty;

        rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        rootGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Place(rootGrid, treePanelGrid, 0, 0);
        Place(rootGrid, contentGrid, 1, 0);
        Place(rootGrid, footer, 2, 0);
        rootBorder.Child = rootGrid;
        Content = rootBorder;
        OnSectionVisibility(StringTable.DefaultSectionTag());
    }

    private void OnMarksClick(object sender, RoutedEventArgs e)
    {
        var window = new CameraMarksWindow(this) { Owner = this };
        DialogHost.CenterOverOwner(window, this);
        window.Show();
    }

    private static void Place(Grid grid, UIElement element, int row, int column)
    {
        Grid.SetRow(element, row);
        Grid.SetColumn(element, column);
        grid.Children.Add(element);
    }

    /// <summary>The surfaces of the first section, before the window is loaded and OnSectionChanged runs.</summary>
    private void OnSectionVisibility(string section)
    {
        bool tiles = section == StringTable.DefaultSectionTag();
        foreach (UIElement element in new UIElement[] { managementSurface, treeSurfaceBorder, footerSurfaceBorder, snapshotSurfaceBorder, timelineSurfaceBorder, playbackSurfaceBorder, exportSurfaceBorder })
            element.Visibility = Visibility.Collapsed;
        settingsSurfaceBorder.Visibility = playbackGrid.Visibility = tiles ? Visibility.Visible : Visibility.Collapsed;
        hoveredCameraName = section;
    }

    /// <summary>Reads the live groups of the data root.</summary>
    private void LoadStores()
    {
        try
        {
            foreach (CameraGroup group in cameraCatalog.Load())
                alertItems.Add(group);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or System.Text.Json.JsonException or System.Security.Cryptography.CryptographicException or InvalidOperationException)
        {
            ShowError(exception);
        }
    }

    // ===== start-up =====

    /// <summary>
    /// The window is up: the camera registry is read (so the start-up sees whether it came from
    /// the backup), then the licence header, the start-up work and the first disk check.
    /// </summary>
    private async void OnLoadedAsync(object sender, RoutedEventArgs e)
    {
        try
        {
            await ReloadDevicesAsync();
        }
        catch (Exception exception)
        {
            ShowError(exception);
        }
        RefreshLicenseHeader();
        OnWindowLoaded(sender, e);
        CheckDiskSpace();
    }

    /// <summary>Reads the stored device checks and shows the health summary and the tick boxes.</summary>
    private async Task PrepareAsync()
    {
        try
        {
            deviceStatusById = await Task.Run(healthMonitor.Load);
            RefreshSummary();
            UpdateSelectAllState();
            UpdateSelectAllTickState();
        }
        catch (Exception exception)
        {
            ShowError(exception);
        }
    }

    /// <summary>Puts the start-up group (or the saved wall) back on the wall.</summary>
    private async Task RestoreSessionAsync()
    {
        try
        {
            await RestoreStartupGroupAsync();
        }
        catch (Exception exception)
        {
            ShowError(exception);
        }
    }

    /// <summary>Connects the managed devices once, when the settings ask for a connect at start, and starts watching the connections.</summary>
    private async Task ConnectAtStartupAsync()
    {
        if (UserSettings.Current.StartupConnect != StartupConnect.None)
            await InitializeDevicesAsync();
        StartConnectionWatch();
    }

    /// <summary>A revoked licence: the revoke notice and the header's new licence name.</summary>
    private void ShowNotification(LicenseInfo before, LicenseInfo after)
    {
        new NotifyContext { Plan = before, License = after, Owner = this }.ShowRevokeNotice();
        RefreshLicenseHeader();
    }

    // ===== status =====

    private void ShowStatus(string message) => ShowStatus(message, StatusText.ToneOf(message));

    private void ShowStatus(string message, StatusTone tone) => SetStatus(message, tone);

    private void ShowNeutralStatus(string message) => ShowStatus(message, StatusTone.Neutral);

    private void ShowError(Exception exception) => ShowStatus(DescribeException(exception), StatusTone.Failure);

    /// <summary>The command buttons follow the current selection and ticks.</summary>
    private void RefreshCommandStates()
    {
        bool ticked = GetTickedCameras().Count > 0;
        applyButton.IsEnabled = cancelButton.IsEnabled = resetButton.IsEnabled = clearSelectionButton.IsEnabled = ticked;
        openRecordsButton.IsEnabled = managedNodes.Count > 0;
    }

    private void QueueFocusRefresh()
    {
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            RefreshCommandStates();
            UpdatePtzControls();
        });
    }

    // ===== window chrome =====

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (HandleLayoutHotkey(e.Key, Keyboard.Modifiers))
        {
            e.Handled = true;
        }
        else if (e.Key == Key.F11 || e.Key == Key.Escape && isChromeHidden)
        {
            OnFullscreenClicked(sender, e);
            e.Handled = true;
        }
        else if (HandlePageKey(e.Key))
        {
            e.Handled = true;
        }
        else if (e.Key is Key.Left or Key.Right && _expandedTile is { IsVisible: true } expanded && e.OriginalSource is not (TextBoxBase or RangeBase or ItemsControl or ListBoxItem))
        {
            // The expanded single tile steps to the next or previous camera, turning pages (ApplyTileAsync).
            _ = ApplyTileAsync(expanded, e.Key == Key.Right ? 1 : -1);
            e.Handled = true;
        }
    }

    private void OnWindowStateChanged(object? sender, EventArgs e)
    {
        // Minimizing and restoring re-lays the tiles like any resize.
        if (WindowState != WindowState.Minimized)
            ScheduleRefresh();
    }

    private void OnTitleBarMouseDown(object sender, MouseButtonEventArgs e)
    {
        // A press on a control of the header is the control's, not a drag of the window.
        var source = e.OriginalSource as DependencyObject;
        if (FindAncestor<ButtonBase>(source) != null || FindAncestor<TabItem>(source) != null || FindAncestor<TextBox>(source) != null)
            return;
        if (e.ClickCount == 2)
        {
            OnMaximizeClicked(sender, e);
            return;
        }
        isDraggingWindow = true;
        lastMousePosition = e.GetPosition(this);
    }

    private void OnTitleBarMouseMove(object sender, MouseEventArgs e)
    {
        if (!isDraggingWindow) return;
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            isDraggingWindow = false;
            return;
        }
        Point position = e.GetPosition(this);
        if (WindowState == WindowState.Maximized)
        {
            // A maximized window is restored under the pointer before it moves.
            double fraction = ActualWidth > 0 ? position.X / ActualWidth : 0.5;
            WindowState = WindowState.Normal;
            lastMousePosition = new Point(RestoreBounds.Width * fraction, position.Y);
            Point screen = PointToScreen(position);
            Left = screen.X - lastMousePosition.X;
            Top = screen.Y - lastMousePosition.Y;
            return;
        }
        Left += position.X - lastMousePosition.X;
        Top += position.Y - lastMousePosition.Y;
    }

    private void OnTitleBarMouseUp(object sender, MouseButtonEventArgs e)
    {
        isDraggingWindow = false;
    }

    /// <summary>The window lost the user: an unfinished drag ends, the commands are brought up to date.</summary>
    private void OnAnyRefresh(object? sender, EventArgs e)
    {
        isDraggingWindow = false;
        RefreshCommandStates();
    }

    private void OnMouseRefresh(object sender, MouseEventArgs e)
    {
        isDraggingWindow = false;
    }

    private void HandleTertiaryClick(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    /// <summary>Full screen hides the chrome and covers the screen; a second press puts the window back as it was.</summary>
    private void OnFullscreenClicked(object sender, RoutedEventArgs e)
    {
        if (!isChromeHidden)
        {
            savedWindowStyle = WindowStyle;
            savedResizeMode = ResizeMode;
            savedWindowState = WindowState;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowState = WindowState.Normal;
            WindowState = WindowState.Maximized;
            treePanelGrid.Visibility = Visibility.Collapsed;
            isChromeHidden = true;
            return;
        }
        WindowStyle = savedWindowStyle;
        ResizeMode = savedResizeMode;
        WindowState = savedWindowState;
        treePanelGrid.Visibility = Visibility.Visible;
        isChromeHidden = false;
    }

    private void OnCloseButtonClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnMinimizeClicked(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void OnMaximizeClicked(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    private void OnCloseClicked(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>Header density: the compact forms drop the title, the minimal one the brand mark too.</summary>
    private void ApplyHeaderDensity(HeaderDensity density)
    {
        headerDensity = density;
        bool small = density is HeaderDensity.Compact or HeaderDensity.Minimal;
        treePanelGrid.MinHeight = small ? CompactHeaderHeight : 0;
        titleText.Visibility = small ? Visibility.Collapsed : Visibility.Visible;
        brandMark.Visibility = density == HeaderDensity.Minimal ? Visibility.Collapsed : Visibility.Visible;
        isAnimating = false;
    }

    /// <summary>The header's measured widths: full, compact and available.</summary>
    private (double, double, double) HeaderNeed
    {
        get => savedLayoutMetrics;
        set => savedLayoutMetrics = value;
    }

    // ===== sections =====

    private bool PlaybackSelectionEnabled { get; set; }

    /// <summary>Clicking the selected tab shows its section again (SelectionChanged does not fire then).</summary>
    private void OnSelectedTabClicked(object sender, MouseButtonEventArgs e)
    {
        if (sender is TabItem { IsSelected: true })
            OnSectionChanged(MainTabs, null!);
    }

    /// <summary>The side column holds the section's list; the page section has none.</summary>
    private void ApplyResourceSizes()
    {
        sidebarColumn.Width = CurrentSection == StringTable.PageSectionTag() ? new GridLength(0) : new GridLength(2 * TileMinWidth);
    }

    /// <summary>Leaving the wall freezes the tiles for the transition; the layout timer brings them back.</summary>
    private void RefreshActiveTiles()
    {
        ScheduleRefresh();
    }

    /// <summary>The pager of the wall: current page of the shown items, or nothing when all fit.</summary>
    private void RefreshPageLabels()
    {
        bool grouped = isDrawerOpen;
        int count = grouped ? selectedItems?.Length ?? 0 : presetItems?.Count ?? 0;
        int pageSize = grouped ? Math.Max(1, drawerState.columns) : Math.Max(1, PageSize);
        int pages = (count + pageSize - 1) / pageSize;
        int page = grouped ? selectedItemCount : selectedPresetIndex;
        legendText.Text = pages > 1 ? $"{page + 1}{StringTable.StringAt283()}{pages}" : StringTable.StringAt2();
        legendPanel.Visibility = pages > 1 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>The page section shows the stored health of the devices, read again on each visit.</summary>
    private void ApplyPageContent()
    {
        deviceStatusById = null;
        RefreshSummary();
    }

    private async void OnSectionChangedAsync(object sender, RoutedEventArgs e)
    {
        // A button of the legend names its section in its Tag.
        if (sender is Button { Tag: string section })
        {
            SelectTab(section);
            return;
        }
        UpdateSelectAllState();
        RefreshCommandStates();
        if (CurrentSection == StringTable.ManagementSectionTag())
            await Dispatcher.InvokeAsync(ShowSelectedCamera, DispatcherPriority.Background);
    }

    /// <summary>Back one page of the wall.</summary>
    private void HandleClick(object sender, RoutedEventArgs e)
    {
        ShowPreviousPage();
    }

    /// <summary>On one page of the wall.</summary>
    private void OnPageActionClicked(object sender, RoutedEventArgs e) => btnRunScenarios_Click(sender, e);

    private async void OnHomeClickAsync(object sender, RoutedEventArgs e)
    {
        SelectTab(StringTable.DefaultSectionTag());
        await ShowAllDevicesAsync();
    }

    // ===== device list and tree =====

    /// <summary>A node matches a search when the text is blank or its name or address contains it.</summary>
    private static bool MatchesTreeFilter(DeviceTreeItem node, string text) =>
        string.IsNullOrWhiteSpace(text)
        || node.Name.Contains(text.Trim(), StringComparison.OrdinalIgnoreCase)
        || node.AddressLine.Contains(text.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>The tile shows that camera with that profile.</summary>
    private static bool MatchesTile(CameraTile tile, Guid cameraId, string token) =>
        tile.Config?.Id == cameraId && NormalizeProfileToken(tile.ProfileToken ?? string.Empty) == NormalizeProfileToken(token ?? string.Empty);

    /// <summary>A text column of the health grid.</summary>
    private void AddTextColumn(string header, string path, DataGridLength width)
    {
        columnsGrid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding(path), Width = width });
    }

    /// <summary>The managed devices the list shows under its current filter.</summary>
    private IReadOnlyList<DeviceTreeItem> VisibleManagedNodes =>
        DeviceList.Items.OfType<DeviceTreeItem>().Where(node => !node.IsPlaceholder && !node.IsChannel).ToArray();

    /// <summary>A ticked node that can be played in the current mode.</summary>
    private bool MatchesSelectionTree(DeviceTreeItem node) => node.CanAskToPlay && IsNodeSelected(node);

    /// <summary>The cameras ticked in the device list.</summary>
    private IReadOnlyList<CameraConfig> GetTickedCameras() =>
        managedNodes.Where(node => !node.IsPlaceholder && !node.IsChannel && node.IsManagementSelected).Select(DelegateCache2.Instance.GetCameraOfItem).ToArray();

    /// <summary>Shows only the devices of the health problem picked, or all of them.</summary>
    private void ApplyCameraFilter()
    {
        HashSet<Guid>? shown = expandedDeviceIds;
        DeviceList.Items.Filter = shown == null ? null : new CameraFilterState { ShowAll = true, AllowedCameraIds = shown }.MatchesAllowedCamera;
        UpdateSelectAllState();
    }

    /// <summary>The camera list again, with the device that was selected selected again.</summary>
    private void RestoreSelection()
    {
        Guid? selected = (DeviceList.SelectedItem as DeviceTreeItem)?.Camera.Id;
        RefreshDeviceTree();
        if (selected is { } id)
            DeviceList.SelectedItem = managedNodes.FirstOrDefault(node => node.Camera.Id == id);
        RefreshSummary();
        RefreshCommandStates();
    }

    private void StartDragDrop(DependencyObject source, DataObject data, DragDropEffects effects)
    {
        // The video of the tiles takes no drops: while a drag runs, the drop zone lies over the wall.
        if (playbackGrid.IsVisible)
            overlayBorder.Visibility = Visibility.Visible;
        try
        {
            DragDrop.DoDragDrop(source, data, effects);
        }
        finally
        {
            overlayBorder.Visibility = Visibility.Collapsed;
            ClearDropIndicator();
        }
    }

    private void OnListKeyDown(object sender, KeyEventArgs e)
    {
        if (DeviceList.SelectedItem is not DeviceTreeItem item || item.IsPlaceholder) return;
        switch (e.Key)
        {
            case Key.Enter:
                OpenSelectedCamera(sender, e);
                e.Handled = true;
                break;
            case Key.F2:
                _ = RenameItemAsync(item);
                e.Handled = true;
                break;
            case Key.Delete when !item.IsChannel:
                _ = RemoveCameraAsync(item.Camera, true);
                e.Handled = true;
                break;
        }
    }

    private void OnListMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject) != null)
            OpenSelectedCamera(sender, e);
    }

    private async void OnKeyDownAsync(object sender, KeyEventArgs e)
    {
        if (SelectedDeviceItem is not { IsPlaceholder: false } item) return;
        switch (e.Key)
        {
            case Key.Enter:
                e.Handled = true;
                await ConnectDeviceAsync(item);
                break;
            case Key.F2:
                e.Handled = true;
                await RenameItemAsync(item);
                break;
        }
    }

    private async void OnTreeMouseUpAsync(object sender, MouseButtonEventArgs e)
    {
        if (FindAncestor<TreeViewItem>(e.OriginalSource as DependencyObject) == null) return;
        e.Handled = true;
        await OpenSelectedDeviceAsync();
    }

    private async void OnSelectedItemChangedAsync(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        RefreshCommandStates();
        UpdatePtzControls();
        if (PlaybackSelectionEnabled && e.NewValue is DeviceTreeItem)
            await LoadRecordingSegmentsAsync();
    }

    private static DeviceTreeItem? RowItem(object sender) => (sender as FrameworkElement)?.DataContext as DeviceTreeItem;

    /// <summary>A list row's add button: the device onto the wall.</summary>
    private async void OnAddClickAsync(object sender, RoutedEventArgs e)
    {
        if (RowItem(sender) is not { IsPlaceholder: false } item) return;
        SelectTab(StringTable.DefaultSectionTag());
        await ConnectDeviceAsync(item);
    }

    /// <summary>Renames the row's device or channel.</summary>
    private async void OnCommandClicked2(object sender, RoutedEventArgs e)
    {
        DeviceTreeItem? item = RowItem(sender) ?? DeviceList.SelectedItem as DeviceTreeItem;
        if (item == null || item.IsPlaceholder) return;
        await RenameItemAsync(item);
    }

    /// <summary>A tree row's remove button removes its camera, after confirmation.</summary>
    private async void OnRemoveClickAsync(object sender, RoutedEventArgs e)
    {
        if (RowItem(sender) is not { IsPlaceholder: false, IsChannel: false } item) return;
        await RemoveCameraAsync(item.Camera, true);
    }

    /// <summary>A tree row's expand button spreads the device's channels over the tiles.</summary>
    private void OnToolbarClickAsync2(object sender, RoutedEventArgs e) => OnCameraButtonClick(sender, e);

    /// <summary>The ticked devices onto the wall.</summary>
    private async void OnLoadClickAsync(object sender, RoutedEventArgs e)
    {
        DeviceTreeItem[] ticked = managedNodes.Where(node => !node.IsPlaceholder && node.IsManagementSelected).ToArray();
        if (ticked.Length == 0)
        {
            ShowInfoStatus(StringTable.aTY());
            return;
        }
        SelectTab(StringTable.DefaultSectionTag());
        await LoadPageAsync(ticked, true);
    }

    /// <summary>The ticked cameras (name and address, one a line) onto the clipboard.</summary>
    private async void HandleCopyAsync(object sender, RoutedEventArgs e)
    {
        IReadOnlyList<CameraConfig>? ticked = GetProblemItemsOrWarn();
        if (ticked == null) return;
        string text = string.Join(Environment.NewLine, ticked.Select(camera => camera.Name + StringTable.StringAt11() + DeviceTreeItem.ResolveHost(camera)));
        await Dispatcher.InvokeAsync(() => Clipboard.SetText(text));
    }

    private void HandleDeleteCommandAsync(object sender, RoutedEventArgs e)
    {
        if (ManagedCamera is { } camera)
            _ = RemoveCameraAsync(camera, true);
        else
            ShowInfoStatus(StringTable.NoCameraSelectedMessage());
    }

    private async void OnEditClickAsync(object sender, RoutedEventArgs e)
    {
        if (ManagedCamera is not { } camera)
        {
            ShowInfoStatus(StringTable.NoCameraSelectedMessage());
            return;
        }
        await RenameManagedNode(camera.Id);
    }

    private async void OnRestartClickAsync(object sender, RoutedEventArgs e)
    {
        if (ManagedCamera is not { } camera)
        {
            ShowInfoStatus(StringTable.NoCameraSelectedMessage());
            return;
        }
        await RunProblemFixAsync(new SingleItemList<CameraConfig>(camera));
    }

    private async void HandleShowDetailsAsync(object sender, RoutedEventArgs e)
    {
        if (DeviceList.SelectedItem is not DeviceTreeItem { IsPlaceholder: false } item)
        {
            ShowInfoStatus(StringTable.NoCameraSelectedMessage());
            return;
        }
        await RunGuarded(() => ShowDeviceDetailsAsync(item), StringTable.StringAt2());
    }

    /// <summary>Opens the device's folder under the data root in the file browser.</summary>
    private async void HandleOpenFolderAsync(object sender, RoutedEventArgs e)
    {
        if (ManagedCamera is not { } camera)
        {
            ShowInfoStatus(StringTable.NoCameraSelectedMessage());
            return;
        }
        string folder = Path.Combine(new DataFolder(App.DataRoot).Folder, DelegateCache2.Instance.BuildCameraPath(camera));
        try
        {
            await Task.Run(() => Directory.CreateDirectory(folder));
            Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            ShowError(exception);
        }
    }

    /// <summary>Finds devices again on the cameras' network.</summary>
    private async void HandleScanCommandAsync(object sender, RoutedEventArgs e)
    {
        await RunGuarded(new DiscoveryDialogContext { Owner = this, Sender = sender }.ShowDiscoveryDialogAsync, StringTable.ResourceText5892());
    }

    // ===== groups =====

    /// <summary>The group of the row (or the selected one) onto the wall.</summary>
    private async void OnActionClickedAsync(object sender, RoutedEventArgs e)
    {
        if (GetTargetGroup(sender) is not { } group)
        {
            ShowInfoStatus(StringTable.NoGroupSelectedMessage());
            return;
        }
        SelectTab(StringTable.DefaultSectionTag());
        await ActivateLayoutAsync(group);
    }

    /// <summary>A tour of the group on one tile: each member in turn, for the tour interval.</summary>
    private async void BeginTileTask(CameraTile tile, CameraGroup group)
    {
        StopTileTask(tile);
        var cancellation = new CancellationTokenSource();
        cancellationByCamera[tile] = cancellation;
        var resolver = new ChannelResolver { Window = this };
        var entries = group.Members
            .Select((member, index) => resolver.ResolveChannel(member, index))
            .Where(entry => entry.camera != null && resolver.IsChannelAllowed(entry))
            .Select(entry => resolver.CreateTile(entry).Item1)
            .ToArray();
        try
        {
            for (int index = 0; entries.Length > 0; index = (index + 1) % entries.Length)
            {
                PageItem item = entries[index];
                await tile.OpenMediaAsync(item.Camera, GetStreamUrl(item), item.Name);
                await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, UserSettings.Current.TourSeconds)), cancellation.Token);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            ShowError(exception);
        }
        finally
        {
            if (cancellationByCamera.TryGetValue(tile, out var current) && current == cancellation)
                cancellationByCamera.Remove(tile);
            cancellation.Dispose();
        }
    }

    /// <summary>The cameras of an exported file, added as new cameras.</summary>
    private Task AddDevicesAsync(OpenFileDialog openDialog, PasswordDialog password) =>
        new DeviceAddContext { Window = this, OpenDialog = openDialog, Repository = password }.AddDevicesAsync();

    private bool IsTileTracked(CameraTile tile) => cancellationByCamera.ContainsKey(tile);

    private void StopTileTask(CameraTile tile)
    {
        if (cancellationByCamera.Remove(tile, out var cancellation))
            cancellation.Cancel();
    }

    // ===== tiles and playback =====

    /// <summary>The channel a profile token names on the camera, else the camera's own channel.</summary>
    private int ResolveChannel(CameraConfig camera, string token) => ResolveThreadCount(token, camera.SdkChannel);

    /// <summary>What a saved tile opens: an ONVIF camera's profile token, else the channel's stream token.</summary>
    private string GetStreamUrl(PageItem item) => item.Camera.Transport == CameraTransport.Onvif
        ? item.Token
        : ((IMainView)this).BuildStreamUrl(item.Camera, ResolveChannel(item.Camera, item.Token));

    /// <summary>A camera's channel as the tiles and lists name it.</summary>
    private string DescribeCamera(CameraConfig camera, int channel)
    {
        if (camera.Transport == default(CameraTransport))
            return camera.Name;
        string? channelName = recordingsByCamera.GetValueOrDefault(camera.Id)?.FirstOrDefault(info => info.Number == channel)?.Name;
        return camera.Name + StringTable.StringAt11() + FormatTileName(channel, channelName);
    }

    private string GetCameraLabel(Guid cameraId, int channel) =>
        cameras.FirstOrDefault(camera => camera.Id == cameraId) is { } camera ? DescribeCamera(camera, channel) : cameraId.ToString();

    private IReadOnlyList<CameraConfig> GetCameraCopy() => cameras.ToArray();

    /// <summary>The tile's playback note on its row in the tree.</summary>
    private void ApplyPlaybackStatus(CameraTile tile, string message, bool isFailure)
    {
        FindChannelDevice(tile)?.SetPlaybackNotice(message, isFailure);
    }

    /// <summary>The layout selector: the wall (or the playback grid) takes the chosen size.</summary>
    private async void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The code that sets the selector itself raises the flag, so only the user's picks act.
        if (isFullscreen || !IsLoaded || zoomComboBox.SelectedIndex < 0) return;
        int size = LayoutSizes[zoomComboBox.SelectedIndex];
        try
        {
            // The page in view keeps its first item in view under the new size.
            if (isDrawerOpen)
            {
                int columns = drawerState.columns;
                drawerState.columns = size;
                EnsureTileCount(drawerState, size);
                RebuildVideoGrid();
                await ChangeItemPageAsync(columns);
            }
            else
            {
                int pageSize = PageSize;
                await SetLayoutCountAsync(size);
                await ChangePageAsync(pageSize);
            }
        }
        catch (Exception exception)
        {
            ShowError(exception);
        }
    }

    private async void OnMouseDownAsync(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Button button || PtzTile is not { } tile) return;
        e?.MouseDevice.Capture(button);
        addCancelSource?.Cancel();
        addCancelSource = new CancellationTokenSource();
        await MovePtzAsync(tile, GetPtzMoveVector(button), addCancelSource.Token);
    }

    /// <summary>A PTZ button's click: the presets of the PTZ tile are read again.</summary>
    private async void OnToolbarClickAsync(object sender, RoutedEventArgs e)
    {
        if (PtzTile is { } tile)
            await LoadPtzPresetsAsync(tile);
    }

    /// <summary>Saves the wall as it stands, so the next start can restore it.</summary>
    private void OnSaveClickAsync(object sender, RoutedEventArgs e)
    {
        SaveLiveSession();
    }

    /// <summary>clearFilterButton: the PTZ tile's presets are listed again.</summary>
    private async void OnStartClickAsync(object sender, RoutedEventArgs e)
    {
        using var activity = ButtonActivity.Begin(sender as Button, true);
        var context = new ProfileLoadContext { Window = this };
        context.Camera16 = PtzTile;
        if (context.Camera16?.Control == null) return;
        await RunGuarded(context.SyncChannelsAsync, StringTable.ResourceText5859());
    }

    /// <summary>
    /// rewindButton: the PTZ tile's camera goes to the chosen preset; a click while the recall is
    /// pending cancels it. A refused recall marks the camera's presets unsupported.
    /// </summary>
    private async void OnStopClickAsync(object sender, RoutedEventArgs e)
    {
        if (snapshotCancellation != null)
        {
            ResetCancellation();
            return;
        }
        var tile = PtzTile;
        var control = tile?.Control;
        (Guid, string)? key = GetTileKey(tile);
        if (control == null || !key.HasValue || timeComboBox.SelectedItem is not CameraEntry preset || !EnsureAllowed(StringTable.PtzPermission()))
            return;
        var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        snapshotCancellation = cancellation;
        focusedCameraId = tile;
        rewindButton.Content = StringTable.CancelLabel();
        try
        {
            await control.RecallPresetAsync(tile!.ProfileToken, preset.Token, cancellation.Token);
        }
        catch (InvalidOperationException ex) when (ex is not ObjectDisposedException && !global::App.Devices.AuthRefusalGuard.IsAuthRefusal(ex))
        {
            ptzPresetUnsupported.Add(key.Value);
            SetStatus(tile!.DisplayName + StringTable.StringAt11() + PresetUnsupportedMessage, StatusTone.Unsupported);
            UpdatePtzControls();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A recall cancelled by a second click or by a change of PTZ tile ends quietly.
            if (ReferenceEquals(snapshotCancellation, cancellation))
                ShowError(ex);
        }
        finally
        {
            if (ReferenceEquals(snapshotCancellation, cancellation))
                ResetCancellation();
            cancellation.Dispose();
        }
    }

    /// <summary>playButton: the PTZ tile's position is saved to the chosen preset slot, then the presets are listed again.</summary>
    private async void OnConnectClickAsync(object sender, RoutedEventArgs e)
    {
        using var activity = ButtonActivity.Begin(sender as Button, true);
        var tile = PtzTile;
        var control = tile?.Control;
        if (control == null || timeComboBox.SelectedItem is not CameraEntry slot) return;
        var context = new ProfileCommandContext { Window = this, Profile = tile!, Camera12 = slot, Media = control };
        await RunGuarded(async () =>
        {
            await context.SyncCameraAsync();
            await context.LoadCamerasAsync();
        }, StringTable.ProfileChangePermission());
    }

    /// <summary>pauseButton: starts watching the PTZ tile's camera events into the event list, or stops the running watch.</summary>
    private async void OnDisconnectClickAsync(object sender, RoutedEventArgs e)
    {
        if (loadCancellation != null)
        {
            await CancelLoadingAsync();
            return;
        }
        if (PtzTile?.Control is not { } control) return;
        logLines.Clear();
        playbackExpander.Visibility = Visibility.Visible;
        playbackExpander.IsExpanded = true;
        loadCancellation = new CancellationTokenSource();
        pauseButton.Content = StringTable.StopLabel();
        loadTask = WatchCameraEventsAsync(control, loadCancellation.Token);
    }

    /// <summary>One line per event the camera sends, until the token ends; a failed watch shows in the status.</summary>
    private async Task WatchCameraEventsAsync(global::Core.ICameraControl control, CancellationToken token)
    {
        try
        {
            await foreach (var message in control.WatchEventsAsync(token))
                logLines.Add($"{message.ReceivedAt:HH:mm:ss} {message.Topic} {message.Detail}");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A watch stopped by CancelLoadingAsync ends quietly.
            if (!token.IsCancellationRequested)
                ShowError(ex);
        }
        // A watch that ends by itself offers the start again.
        if (!token.IsCancellationRequested)
        {
            loadCancellation?.Dispose();
            loadCancellation = null;
            loadTask = null;
            pauseButton.Content = StringTable.ResourceText5889();
        }
    }

    private async void OnRefreshClickAsync2(object sender, RoutedEventArgs e)
    {
        await ReloadAndReconnectAsync();
    }

    private async void OnCloseClickAsync(object sender, RoutedEventArgs e)
    {
        if (PtzTile is { } tile)
            await tile.DisconnectAsync();
    }

    private async void OnPlayClickedAsync(object sender, RoutedEventArgs e)
    {
        try
        {
            await new PlaybackRefresher { Window = this, Date = lastRefreshTime }.RefreshAsync();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            ShowError(ex);
        }
    }

    private async void OnRefreshClickedAsync(object sender, RoutedEventArgs e)
    {
        await RestartAllTilesAsync();
    }

    /// <summary>The sync box: switched on, the playback tiles are brought to one time; either way the buttons follow it.</summary>
    private void OnPlaybackToggled(object sender, RoutedEventArgs e)
    {
        if (syncPlaybackCheckBox.IsChecked == true)
            RequestPlaybackResync();
        UpdateButtonStyles();
    }

    private void OnSeekSliderValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The slider's own updates (isStreamStalled) and a running drag (isExporting) seek
        // nothing here; the drag seeks once it completes.
        if (isStreamStalled || isExporting || !IsLoaded) return;
        CommitScrubSeek();
    }

    /// <summary>Seeks the playback to the time under the seek slider.</summary>
    private async Task ScrollTimelineAsync()
    {
        isExporting = false;
        ScrubPreview.Visibility = Visibility.Collapsed;
        var (start, end) = GetVisibleRange();
        double span = SeekSlider.Maximum - SeekSlider.Minimum;
        double fraction = span > 0 ? (SeekSlider.Value - SeekSlider.Minimum) / span : 0d;
        await new PlaybackTimeRequest { Owner = this, RequestedTime = start + (end - start) * fraction }.RequestTimeAsync();
    }

    // ===== devices: changes, health =====

    /// <summary>Changes one camera and saves it; false when the change leaves it as it was.</summary>
    private async Task<bool> ApplyCameraChangeAsync(Guid id, Func<CameraConfig, CameraConfig> change, string detail)
    {
        if (cameras.FirstOrDefault(camera => camera.Id == id) is not { } camera) return false;
        CameraConfig updated = change(camera);
        if (updated == camera) return false;
        OnCameraChanged(updated);
        if (!cameras.Contains(updated)) return false;
        App.Audit.Record(StringTable.CameraUpdatedMessage(), detail, id, null, null, null);
        await ReloadTilesAsync();
        return true;
    }

    /// <summary>Adds the devices found at the addresses with one sign-in, then connects the added ones.</summary>
    private async Task SendBatchAsync(IReadOnlyList<string> hosts, string username, string password, bool sdk, CameraTransport? transport)
    {
        CameraTransport kind = sdk ? transport ?? CameraTransport.Sdk : CameraTransport.Onvif;
        CameraConfig[] configs = hosts
            .Select(host => CameraUrls.WithResolvedUrls(new CameraConfig
            {
                Name = host,
                SdkHost = host,
                SdkPort = sdk ? SdkVendor.DefaultPort(kind) : 0,
                Username = username,
                Password = password,
                Transport = kind,
            }))
            .ToArray();
        var (results, _, _) = AddDevicesAndReport(configs);
        DeviceTreeItem[] added = results.Where(result => result.Item2).Select(result => FindTreeItem(result.Item1.Id)).OfType<DeviceTreeItem>().ToArray();
        await Task.WhenAll(added.Select(item => ConnectDeviceAsync(item, false)));
    }

    /// <summary>A new password for the rows: saved cameras take it in their configuration, recorder slots get it
    /// on the recorder, one recorder at a time per connection.</summary>
    private async Task ApplyToItemsAsync(IReadOnlyList<ChannelAssignWindow.ChannelRow> rows, string password, Action<ChannelAssignWindow.ChannelRow, string> report)
    {
        var processor = new GroupPasswordProcessor { Password = password, Gate = new SemaphoreSlim(4), OnError = report };
        foreach (ChannelAssignWindow.ChannelRow row in rows.Where(DelegateCache2.Instance.HasProbeEntry))
        {
            try
            {
                await ApplyCameraChangeAsync(row.Target.Entry!.Id, processor.Transform ??= processor.ApplyPassword, StringTable.PasswordChanged());
                report(row, StringTable.SyncedStatus());
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                report(row, StringTable.StringAt285() + DescribeException(ex));
            }
        }
        await Task.WhenAll(rows.Where(DelegateCache2.Instance.HasProbeRecorder)
            .GroupBy(DelegateCache2.Instance.GetProbeRecorderId)
            .Select(processor.ProcessGroupAsync));
    }

    private DeviceHealth GetDeviceHealth(Guid id) => snapshotsByDevice.GetValueOrDefault(id) ?? DeviceHealth.Unknown;

    /// <summary>A device busy with a probe or a connect keeps its page.</summary>
    private bool IsMaintenanceBusy(Guid id) =>
        pendingDeviceIds.Contains(id) || reconnectStateByDevice.TryGetValue(id, out var state) && !state.Item3.IsCompleted;

    /// <summary>Checks the devices of the health panel (all of them, one scan at a time per four) and stores the result.</summary>
    private async void OnSearchCommandAsync(object sender, RoutedEventArgs e)
    {
        using (ButtonActivity.Begin(sender as Button, true))
        {
            await ScanHealthAsync();
        }
    }

    private async void OnPollTick(object? sender, EventArgs e)
    {
        if (VideoHost.IsVisible)
            await ScanHealthAsync();
    }

    private async Task ScanHealthAsync()
    {
        if (isSelectionLocked) return;
        isSelectionLocked = true;
        try
        {
            var options = new RecordingOptions { Window = this };
            options.Cameras = cameras.Where(options.ShouldScan).ToArray();
            options.Results = new DeviceStatus[options.Cameras.Length];
            options.UpdateProgressText();
            await options.ScanAsync(shutdownSource.Token);
            await Task.Run(options.NotifyResultsReady);
            deviceStatusById = null;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            ShowError(exception);
        }
        finally
        {
            isSelectionLocked = false;
            RefreshSummary();
        }
    }

    /// <summary>The health panel polls while it is shown.</summary>
    private void OnVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is true)
        {
            RefreshSummary();
            healthPollTimer.Start();
        }
        else
        {
            healthPollTimer.Stop();
        }
    }

    /// <summary>Profile lists read from the cameras, kept until the camera changes.</summary>
    private sealed class ProbeCache
    {
        private readonly Dictionary<Guid, Task<IReadOnlyList<(int, string)>>> entries = new();

        internal Task<IReadOnlyList<(int, string)>> GetOrAdd(Guid id, Func<Task<IReadOnlyList<(int, string)>>> read)
        {
            lock (entries)
            {
                if (!entries.TryGetValue(id, out var entry) || entry.IsFaulted || entry.IsCanceled)
                    entries[id] = entry = read();
                return entry;
            }
        }

        internal void Invalidate(Guid id)
        {
            lock (entries)
                entries.Remove(id);
        }
    }

    // ===== nested contexts =====

    private sealed class TabFinder
    {
        public string ExpectedTag = null!;

        internal bool MatchesTag(TabItem tab) => Equals(tab.Tag, ExpectedTag);
    }

    /// <summary>Builds a section's content after the visibility changes, while that section is still shown.</summary>
    private sealed class DispatchRefreshClosure
    {
        public MainWindow Window = null!;
        public string Section = null!;

        internal void DispatchInvoke(Action action)
        {
            Window.Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
            {
                if (Window.CurrentSection == Section)
                    action();
            });
        }

        internal void RefreshLayout()
        {
            Window.ResizeTileGrids();
            Window.RedrawTimeline();
        }
    }

    /// <summary>What a camera page asks of the main window about the other cameras.</summary>
    private sealed class CameraListClosure
    {
        public MainWindow Window = null!;
        public CameraConfig Camera29 = null!;

        internal IReadOnlyList<CameraConfig> GetOtherCameras() => Window.cameras.Where(camera => camera.Id != Camera29.Id).ToArray();

        /// <summary>A sign-in that worked on the page: the other cameras at that address with that user take the password.</summary>
        internal void ConnectCamera(string address, string user, string password)
        {
            foreach (CameraConfig camera in GetOtherCameras()
                         .Where(camera => DeviceMatchesHost(camera, address) && AccountNames.Matches(camera.Username, user) && camera.Password != password)
                         .ToArray())
            {
                Window.OnCameraChanged(camera with { Password = password });
            }
            // The channels behind that address (recorder slots holding the device) take it as well.
            _ = Window.RunGuarded(() => Window.CopyPasswordToChannelsAsync(new[] { address }, user, password, Camera29.Id), StringTable.PasswordChanged());
        }
    }

    /// <summary>The camera page's reports on its camera, turned into the camera's health.</summary>
    private sealed class CameraPanelContext
    {
        public CameraListClosure Parent = null!;
        public Guid CameraId5;

        private CameraConfig? Camera => Parent.Window.cameras.FirstOrDefault(camera => camera.Id == CameraId5);

        private void SetHealth(DeviceHealthState state, string? error, DeviceInformation? info, IReadOnlyList<ChannelInfo>? channels)
        {
            if (Camera is not { } camera) return;
            MainWindow window = Parent.Window;
            DeviceHealth before = window.GetDeviceHealth(camera.Id);
            window.UpdateDeviceHealth(camera, window.GetAlarmCount(camera.Id),
                new DeviceHealth(state, DateTime.Now, error, info ?? before.Info, channels ?? before.Channels,
                    state == DeviceHealthState.Online ? 0 : before.Failures + 1));
        }

        /// <summary>The page read the camera: its details and channels are kept and the camera is online.</summary>
        internal void OnStatusUpdated(CameraDetails details, IReadOnlyList<ChannelInfo> channels)
        {
            Parent.Window.cameraStateById[CameraId5] = details;
            Parent.Window.recordingsByCamera[CameraId5] = channels;
            SetHealth(DeviceHealthState.Online, null, details.Device, channels);
        }

        internal void OnStatusFailed(Exception error) => SetHealth(
            global::App.Devices.AuthRefusalGuard.IsAuthRefusal(error) ? DeviceHealthState.AuthFailed : DeviceHealthState.Offline, DescribeException(error), null, null);

        internal void MarkRestarting() => SetHealth(DeviceHealthState.Restarting, null, null, null);

        /// <summary>The camera's account password changed on the page: the camera connects again with it.</summary>
        internal async Task ReconnectAsync()
        {
            MainWindow window = Parent.Window;
            window.probeCache.Invalidate(CameraId5);
            if (window.managedNodes.FirstOrDefault(node => node.Camera.Id == CameraId5) is { } item)
                await window.ConnectDeviceAsync(item, true);
        }
    }

    private sealed class CameraReplaceClosure
    {
        public CameraConfig Target = null!;

        internal bool MatchesTarget(CameraConfig camera) => camera.Id == Target.Id;

        internal CameraConfig ReplaceIfMatch(CameraConfig camera) => camera.Id == Target.Id ? Target : camera;
    }

    /// <summary>A playback target: the tile with its connection version and paused state, and the tile itself.</summary>
    private struct ItemMatch
    {
        public (CameraTile, int, bool) Lookup;
        public CameraTile Item;
    }

    private sealed partial class ExportContext
    {
        public MainWindow Window = null!;
        public CameraConfig[] Cameras = null!;
        public SaveFileDialog SaveDialog = null!;
        public PasswordDialog Password = null!;
        public Action? Callback;
        public Func<byte[]>? Loader;

        /// <summary>The cameras as an encrypted file, with the password given (001's backup format, cameras only).</summary>
        internal byte[] BuildReportBytes() =>
            global::Devices.BackupFiles.Serialize(
                new global::Devices.BackupSnapshot(DateTime.Now, string.Empty, Cameras, new Dictionary<string, string>()),
                Password.Value);
    }

    private sealed partial class ScanState
    {
        /// <summary>The cameras of a file made by the export, opened with the password given.</summary>
        internal IReadOnlyList<CameraConfig> ImportCameras() =>
            global::Devices.BackupFiles.Deserialize(FileBytes, Context.Repository.Value).Cameras;
    }

    private sealed partial class CameraScanner
    {
        /// <summary>One camera's check: it answers when the worker client connects within the scan.</summary>
        internal async Task ScanCameraAsync(CameraConfig camera)
        {
            DateTime? answered = null;
            using (var client = new ProbeResult(camera))
            {
                try
                {
                    await client.ConnectAsync(Token7);
                    answered = DateTime.UtcNow;
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    App.Audit.Record(StringTable.ConnectErrorEvent(), StringTable.StringAt299(), camera.Id, ErrorFormatter.Describe(exception), null, null);
                }
            }
            Owner.Results[Array.IndexOf(Owner.Cameras, camera)] = new DeviceStatus(camera.Id, DateTime.UtcNow, answered);
            Interlocked.Increment(ref Owner.ProcessedCount);
            await Owner.Window.Dispatcher.InvokeAsync(Owner.UpdateProgressText);
        }
    }
}
