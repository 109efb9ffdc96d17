/*
 * Creates the main window's controls in code, one field each, and subscribes each control to its
 * event handlers as soon as it exists. The Attach helpers do the same for buttons and tabs that
 * are built elsewhere and passed in, and they keep no state of their own. Several handlers serve
 * more than one control, so those handlers get different senders and cannot assume a single
 * source. The fields stay null until InitializeLayout has run, so it must be called before any
 * code reads them.
 */
using App.Charting;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;

namespace CaltaRio.App;

public partial class MainWindow : Window, IMainView
{
    /// <summary>
    /// Internal fields, so other code in the assembly can reach these controls; each one holds null
    /// until InitializeLayout assigns it.
    /// </summary>
    internal Border rootBorder;
    internal Grid rootGrid;
    internal Grid treePanelGrid;
    internal ColumnDefinition treeColumn;
    internal BrandMark brandMark;
    internal StackPanel headerPanel;
    internal TextBlock titleText;
    internal TabControl MainTabs;
    internal StackPanel tabHeaderPanel;
    internal Button minimizeButton;
    internal Button maximizeButton;
    internal Button closeButton;
    internal Button settingsButton;
    internal Button fullscreenButton;
    internal Button snapshotButton;
    internal Button recordButton;
    internal Button helpButton;
    internal Grid contentGrid;
    internal ColumnDefinition sidebarColumn;
    internal ColumnDefinition contentColumn;
    internal Grid playbackGrid;
    internal Rectangle separatorRectangle;
    internal UniformGrid videoGrid;
    internal UniformGrid thumbnailGrid;
    internal SurfaceBorder managementSurface;
    internal CheckBox selectAllManagedCheckBox;
    internal ContentControl managementContent;
    internal ListBox DeviceList;
    internal SurfaceBorder treeSurfaceBorder;
    internal ContentControl treeContent;
    internal SurfaceBorder footerSurfaceBorder;
    internal StackPanel footerPanel;
    internal Button footerActionButton;
    internal WrapPanel tagPanel;
    internal StackPanel countPanel;
    internal StackPanel countBadgePanel;
    internal TextBlock countText;
    internal Button clearSelectionButton;
    internal Button applyButton;
    internal Button cancelButton;
    internal Button resetButton;
    internal SurfaceBorder detailSurfaceBorder;
    internal TextBlock detailTitleText;
    internal ItemsControl detailItemsControl;
    internal ScrollViewer detailScrollViewer;
    internal StackPanel detailPanel;
    internal StackPanel infoPanel;
    internal StackPanel statusPanel;
    internal Border statusBorder;
    internal TextBlock statusTitleText;
    internal TextBlock statusValueText;
    internal Button refreshStatusButton;
    internal TextBlock lastUpdatedText;
    internal Grid eventGrid;
    internal TextBlock eventTitleText;
    internal TextBlock eventCountText;
    internal ItemsControl eventItemsControl;
    internal ContentControl VideoHost;
    internal ContentControl snapshotContent;
    internal SurfaceBorder snapshotSurfaceBorder;
    internal ContentControl playbackContent;
    internal SurfaceBorder playbackSurfaceBorder;
    internal ContentControl timelineContent;
    internal SurfaceBorder timelineSurfaceBorder;
    internal ContentControl exportContent;
    internal SurfaceBorder exportSurfaceBorder;
    internal ContentControl settingsContent;
    internal SurfaceBorder settingsSurfaceBorder;
    internal CheckBox selectAllTickCheckBox;
    internal Button openRecordsButton;
    internal TextBlock recordCountText;
    internal TextBlock recordLabelText;
    internal ContentControl recordsContent;
    internal TreeView cameraTreeView;
    internal StackPanel treeHeaderPanel;
    internal Border treeBorder;
    internal Expander treeExpander;
    internal DataGrid DeviceGrid;
    internal Border eventsBorder;
    internal Expander eventsExpander;
    internal StackPanel eventsPanel;
    internal ComboBox cameraComboBox;
    internal Button clearFilterButton;
    internal ComboBox timeComboBox;
    internal Button rewindButton;
    internal Button playButton;
    internal Button forwardButton;
    internal Expander playbackExpander;
    internal Button pauseButton;
    internal ListBox clipListBox;
    internal StackPanel clipPanel;
    internal Border clipBorder;
    internal Button exportClipButton;
    internal Popup datePickerPopup;
    internal Calendar dateCalendar;
    internal TextBox startTimeTextBox;
    internal TextBox endTimeTextBox;
    internal Button confirmDateButton;
    internal Button cancelDateButton;
    internal TextBlock dateRangeText;
    internal Button dateRangeButton;
    internal StackPanel timelinePanel;
    internal StackPanel zoomPanel;
    internal ComboBox zoomComboBox;
    internal Button zoomInButton;
    internal Button zoomOutButton;
    internal Button panLeftButton;
    internal Button panRightButton;
    internal StackPanel legendPanel;
    internal TextBlock legendText;
    internal Button exportButton;
    internal Grid exportGrid;
    internal Button exportStartButton;
    internal Button exportStopButton;
    internal Button exportCancelButton;
    internal Button exportBrowseButton;
    internal Button exportOpenButton;
    internal CheckBox syncPlaybackCheckBox;
    internal Canvas timelineCanvas;
    internal Canvas markerCanvas;
    internal Slider SeekSlider;
    internal Canvas overlayCanvas;
    internal Border cursorBorder;
    internal TextBlock cursorTimeText;
    internal Border ScrubPreview;
    internal TextBlock selectionText;
    internal CheckBox showGridCheckBox;
    internal CheckBox showMotionCheckBox;
    internal ContentControl footerContent;
    internal TextBlock footerText;
    internal TextBlock footerVersionText;

    /// <summary>
    /// Makes every control in one pass and attaches its handlers right after construction. It sets
    /// no properties and adds no child to any panel. If it is called a second time, every field is
    /// replaced by a new control, and the old controls keep their subscriptions.
    /// </summary>
    private void InitializeLayout()
    {
        // PreviewKeyDown tunnels from the window down, so OnPreviewKeyDown sees each key press
        // before child controls such as DeviceList or cameraTreeView get theirs; marking the event
        // handled there stops theirs.
        PreviewKeyDown += OnPreviewKeyDown;
        StateChanged += OnWindowStateChanged;

        rootBorder = new Border();
        rootGrid = new Grid();
        treePanelGrid = new Grid();
        // Preview mouse-down tunnels, so OnTitleBarMouseDown runs for left presses anywhere inside
        // this grid, including on its child controls, before those children handle the press.
        treePanelGrid.PreviewMouseLeftButtonDown += OnTitleBarMouseDown;
        treeColumn = new ColumnDefinition();
        brandMark = new BrandMark();
        headerPanel = new StackPanel();
        titleText = new TextBlock();
        MainTabs = new TabControl();
        // SelectionChanged is a bubbling routed event, so if selectors such as combo boxes or list
        // boxes sit inside the tab content, their selection changes also reach OnSectionChanged
        // unless the handler checks e.Source.
        MainTabs.SelectionChanged += OnSectionChanged;
        tabHeaderPanel = new StackPanel();

        minimizeButton = new Button();
        minimizeButton.Click += HandleTertiaryClick;
        maximizeButton = new Button();
        maximizeButton.Click += OnFullscreenClicked;
        closeButton = new Button();
        closeButton.Click += OnCloseButtonClick;
        settingsButton = new Button();
        settingsButton.Click += OpenSettingsWindow;
        fullscreenButton = new Button();
        fullscreenButton.Click += OnThemeToggleClicked;
        snapshotButton = new Button();
        snapshotButton.Click += OnMinimizeClicked;
        recordButton = new Button();
        recordButton.Click += OnMaximizeClicked;
        helpButton = new Button();
        helpButton.Click += OnCloseClicked;

        contentGrid = new Grid();
        sidebarColumn = new ColumnDefinition();
        contentColumn = new ColumnDefinition();
        playbackGrid = new Grid();
        separatorRectangle = new Rectangle();
        videoGrid = new UniformGrid();
        thumbnailGrid = new UniformGrid();
        managementSurface = new SurfaceBorder();
        selectAllManagedCheckBox = new CheckBox();
        selectAllManagedCheckBox.Click += ToggleAllManagedSelection;
        managementContent = new ContentControl();

        DeviceList = new ListBox();
        DeviceList.PreviewKeyDown += OnListKeyDown;
        // OnSectionChangedAsync is also subscribed to a Button Click in AttachLegendButtons. That
        // compiles because SelectionChangedEventArgs derives from RoutedEventArgs, so the
        // handler's second parameter is no narrower than RoutedEventArgs and it can rely only on
        // members of that type.
        DeviceList.SelectionChanged += OnSectionChangedAsync;
        DeviceList.MouseDoubleClick += OnListMouseDown;
        DeviceList.PreviewMouseLeftButtonDown += OnTreePreviewMouseDown;
        DeviceList.PreviewMouseMove += OnTreeMouseMoveDrag;
        // These three drag-and-drop handlers are also attached to cameraTreeView below, so a drag
        // over, out of or onto either control runs the same code, and only the sender tells which
        // control it was.
        DeviceList.DragOver += OnTreeDragOver;
        DeviceList.DragLeave += ClearDropIndicatorOutside;
        DeviceList.Drop += OnTreeDrop;
        DeviceList.ContextMenuOpening += OnTreeContextMenuOpening;

        treeSurfaceBorder = new SurfaceBorder();
        treeContent = new ContentControl();
        footerSurfaceBorder = new SurfaceBorder();
        footerPanel = new StackPanel();
        footerActionButton = new Button();
        footerActionButton.Click += ShowDeviceContextMenu;
        tagPanel = new WrapPanel();
        countPanel = new StackPanel();
        countBadgePanel = new StackPanel();
        countText = new TextBlock();
        clearSelectionButton = new Button();
        clearSelectionButton.Click += ExportCameras_Click;
        applyButton = new Button();
        applyButton.Click += OnRefreshProblemsClicked;
        cancelButton = new Button();
        cancelButton.Click += OnApplyFixClicked;
        resetButton = new Button();
        resetButton.Click += OnCloseCamerasClicked;

        detailSurfaceBorder = new SurfaceBorder();
        detailTitleText = new TextBlock();
        detailItemsControl = new ItemsControl();
        detailScrollViewer = new ScrollViewer();
        detailPanel = new StackPanel();
        infoPanel = new StackPanel();
        statusPanel = new StackPanel();
        statusBorder = new Border();
        statusTitleText = new TextBlock();
        statusValueText = new TextBlock();
        refreshStatusButton = new Button();
        // AttachCameraRefreshButton subscribes this same handler, so it runs for this status
        // button and for every refresh button passed to that helper.
        refreshStatusButton.Click += OnReloadCameraClickAsync;
        lastUpdatedText = new TextBlock();
        eventGrid = new Grid();
        eventTitleText = new TextBlock();
        eventCountText = new TextBlock();
        eventItemsControl = new ItemsControl();

        VideoHost = new ContentControl();
        snapshotContent = new ContentControl();
        snapshotSurfaceBorder = new SurfaceBorder();
        playbackContent = new ContentControl();
        playbackSurfaceBorder = new SurfaceBorder();
        timelineContent = new ContentControl();
        timelineSurfaceBorder = new SurfaceBorder();
        exportContent = new ContentControl();
        exportSurfaceBorder = new SurfaceBorder();
        settingsContent = new ContentControl();
        settingsSurfaceBorder = new SurfaceBorder();

        selectAllTickCheckBox = new CheckBox();
        selectAllTickCheckBox.Click += ToggleAllTickableCameras;
        openRecordsButton = new Button();
        openRecordsButton.Click += OnHomeClickAsync;
        recordCountText = new TextBlock();
        recordLabelText = new TextBlock();
        recordsContent = new ContentControl();

        cameraTreeView = new TreeView();
        // If an async handler awaits before it sets e.Handled, the rest of it runs after routing
        // has finished, and setting Handled then no longer affects other handlers of the same key
        // press.
        cameraTreeView.PreviewKeyDown += OnKeyDownAsync;
        cameraTreeView.DragOver += OnTreeDragOver;
        cameraTreeView.DragLeave += ClearDropIndicatorOutside;
        cameraTreeView.Drop += OnTreeDrop;
        cameraTreeView.MouseDoubleClick += OnTreeMouseUpAsync;
        cameraTreeView.PreviewMouseLeftButtonDown += OnTreeMouseDown;
        cameraTreeView.PreviewMouseMove += OnTreeMouseMove;
        cameraTreeView.SelectedItemChanged += OnSelectedItemChangedAsync;
        cameraTreeView.ContextMenuOpening += OnTreeContextMenu;

        treeHeaderPanel = new StackPanel();
        treeBorder = new Border();
        treeExpander = new Expander();
        DeviceGrid = new DataGrid();
        eventsBorder = new Border();
        eventsExpander = new Expander();
        eventsPanel = new StackPanel();

        cameraComboBox = new ComboBox();
        clearFilterButton = new Button();
        clearFilterButton.Click += OnStartClickAsync;
        timeComboBox = new ComboBox();
        rewindButton = new Button();
        rewindButton.Click += OnStopClickAsync;
        playButton = new Button();
        playButton.Click += OnConnectClickAsync;
        forwardButton = new Button();
        forwardButton.Click += RemoveCamera_Click;
        playbackExpander = new Expander();
        pauseButton = new Button();
        pauseButton.Click += OnDisconnectClickAsync;
        clipListBox = new ListBox();
        clipPanel = new StackPanel();
        clipBorder = new Border();
        exportClipButton = new Button();
        exportClipButton.Click += ShowPopupAtBottom;

        datePickerPopup = new Popup();
        dateCalendar = new Calendar();
        // The calendar raises DisplayDateChanged when the shown month changes and
        // SelectedDatesChanged when the selection changes. The preview mouse-up tunnels ahead of
        // the calendar's own handling, so a single day click can raise both OnDatePickerChanged
        // and OnCalendarDayClicked.
        dateCalendar.DisplayDateChanged += OnCalendarDateChanged;
        dateCalendar.SelectedDatesChanged += OnDatePickerChanged;
        dateCalendar.PreviewMouseLeftButtonUp += OnCalendarDayClicked;
        startTimeTextBox = new TextBox();
        startTimeTextBox.PreviewMouseLeftButtonUp += OnTimelineMouseDown;
        // Both time boxes share OnTimeTextChanged. TextChanged fires on every keystroke and on
        // code that assigns Text, so the handler sees partly typed input such as "1" before
        // "12:30", and the sender tells which box changed.
        startTimeTextBox.TextChanged += OnTimeTextChanged;
        endTimeTextBox = new TextBox();
        endTimeTextBox.PreviewMouseLeftButtonUp += OnTimelineMouseDown;
        endTimeTextBox.TextChanged += OnTimeTextChanged;
        confirmDateButton = new Button();
        confirmDateButton.Click += OnScheduleClicked;
        cancelDateButton = new Button();
        cancelDateButton.Click += OnViewerClicked;
        dateRangeText = new TextBlock();
        dateRangeButton = new Button();
        dateRangeButton.Click += OnLiveViewClick;

        timelinePanel = new StackPanel();
        zoomPanel = new StackPanel();
        zoomComboBox = new ComboBox();
        zoomComboBox.SelectionChanged += OnSelectionChanged;
        zoomInButton = new Button();
        zoomInButton.Click += OnRefreshClickAsync2;
        zoomOutButton = new Button();
        zoomOutButton.Click += OnStreamQualityClickAsync;
        panLeftButton = new Button();
        panLeftButton.Click += OnStreamQualityClickAsync;
        panRightButton = new Button();
        panRightButton.Click += OnCloseClickAsync;
        legendPanel = new StackPanel();
        legendText = new TextBlock();

        exportButton = new Button();
        exportButton.Click += OnPageActionClicked;
        exportGrid = new Grid();
        exportStartButton = new Button();
        exportStartButton.Click += OnExportClickedAsync;
        exportStopButton = new Button();
        exportStopButton.Click += OnPlayClickedAsync;
        exportCancelButton = new Button();
        exportCancelButton.Click += OnRefreshClickedAsync;
        exportBrowseButton = new Button();
        exportBrowseButton.Click += OnLoadedAsync;
        exportOpenButton = new Button();
        exportOpenButton.Click += OpenSettingsWindow;
        syncPlaybackCheckBox = new CheckBox();
        // Checked and Unchecked both call OnPlaybackToggled, so the handler reads IsChecked to
        // learn the new state. IsThreeState is not set here, and with its default of false each
        // click raises exactly one of these two events.
        syncPlaybackCheckBox.Checked += OnPlaybackToggled;
        syncPlaybackCheckBox.Unchecked += OnPlaybackToggled;

        timelineCanvas = new Canvas();
        // SizeChanged fires after layout whenever the canvas's rendered width or height changes,
        // including the first layout from zero size. That makes it the place to redo anything
        // positioned from ActualWidth or ActualHeight.
        timelineCanvas.SizeChanged += OnTimelineSizeChanged;
        markerCanvas = new Canvas();
        SeekSlider = new Slider();
        // ValueChanged fires when code assigns Value as well as when the user drags, so playback
        // code that moves the slider also runs OnSeekSliderValueChanged.
        SeekSlider.ValueChanged += OnSeekSliderValueChanged;
        overlayCanvas = new Canvas();
        cursorBorder = new Border();
        cursorTimeText = new TextBlock();
        ScrubPreview = new Border();
        selectionText = new TextBlock();
        showGridCheckBox = new CheckBox();
        // Checking or unchecking either overlay box reruns OnTimelineLoaded. The handler runs once
        // per click, and nothing but the sender and the boxes' current IsChecked values tells it
        // what changed.
        showGridCheckBox.Checked += OnTimelineLoaded;
        showGridCheckBox.Unchecked += OnTimelineLoaded;
        showMotionCheckBox = new CheckBox();
        showMotionCheckBox.Checked += OnTimelineLoaded;
        showMotionCheckBox.Unchecked += OnTimelineLoaded;

        footerContent = new ContentControl();
        footerText = new TextBlock();
        footerVersionText = new TextBlock();
    }

    /// <summary>
    /// Preview mouse-down on the tab header tunnels before the TabItem selects itself on
    /// mouse-down. OnSelectedTabClicked therefore runs while the previously selected tab is still
    /// selected, and it can mark the event handled to stop the switch. Each call adds one more
    /// subscription, so passing the same tab twice runs the handler twice for each press.
    /// </summary>
    private void AttachTabItemHandlers(TabItem tab)
    {
        tab.PreviewMouseLeftButtonDown += OnSelectedTabClicked;
    }

    /// <summary>
    /// Only argument position decides which handler each button gets, here load, refresh, copy in
    /// that order, so passing the buttons in another order swaps what they do. The same positional
    /// rule holds for every helper below.
    /// </summary>
    private void AttachCountPanelButtons(Button loadButton, Button refreshButton, Button copyButton)
    {
        loadButton.Click += OnLoadClickAsync;
        refreshButton.Click += OnRefreshClicked;
        copyButton.Click += HandleCopyAsync;
    }

    /// <summary>
    /// Subscribes HideResultsPanel to a results panel's close button; a button passed twice hides
    /// the panel twice per click.
    /// </summary>
    private void AttachResultsCloseButton(Button button)
    {
        button.Click += HideResultsPanel;
    }

    /// <summary>
    /// The first button gets OnActionClickedAsync and the second EditCameraGroup_Click.
    /// </summary>
    private void AttachDeviceGridToolbar(Button actionButton, Button toolbarButton)
    {
        actionButton.Click += OnActionClickedAsync;
        toolbarButton.Click += EditCameraGroup_Click;
    }

    /// <summary>
    /// Wires a press-and-hold button. The preview mouse-down runs on press before the Button
    /// captures the mouse, and the preview mouse-up runs on release before the Button's own
    /// handling. LostMouseCapture fires when the capture ends, whether on a normal release or when
    /// capture is taken away with no release, so OnMouseLeaveCancel still runs when no mouse-up
    /// reaches this button. A normal release inside the button also raises Click, so one press and
    /// release can run OnPtzButtonMouseUp, OnMouseLeaveCancel and OnToolbarClickAsync.
    /// </summary>
    private void AttachPtzButton(Button button)
    {
        button.PreviewMouseLeftButtonDown += OnMouseDownAsync;
        button.PreviewMouseLeftButtonUp += OnPtzButtonMouseUp;
        button.LostMouseCapture += OnMouseLeaveCancel;
        button.Click += OnToolbarClickAsync;
    }

    /// <summary>
    /// Only Click is wired here, so the centre button reacts on release, with none of the hold
    /// handling above.
    /// </summary>
    private void AttachPtzCenterButton(Button button)
    {
        button.Click += OnSaveClickAsync;
    }

    private void AttachCameraRefreshButton(Button button)
    {
        button.Click += OnReloadCameraClickAsync;
    }

    /// <summary>
    /// The first button shares OnSectionChangedAsync with DeviceList's SelectionChanged, so that
    /// handler runs for both routed event types.
    /// </summary>
    private void AttachLegendButtons(Button sectionButton, Button clickButton)
    {
        sectionButton.Click += OnSectionChangedAsync;
        clickButton.Click += HandleClick;
    }

    /// <summary>
    /// Four buttons in order: add, command, start, channel; each receives exactly one Click
    /// subscription.
    /// </summary>
    private void AttachDeviceListItemButtons(Button addButton, Button commandButton, Button startButton, Button channelButton)
    {
        addButton.Click += OnAddClickAsync;
        commandButton.Click += OnCommandClicked2;
        startButton.Click += OnCloseCamerasClicked;
        channelButton.Click += OnChannelRightClick;
    }

    /// <summary>
    /// Three buttons in order: remove, toolbar, tile.
    /// </summary>
    private void AttachTreeItemButtons(Button removeButton, Button toolbarButton, Button tileButton)
    {
        removeButton.Click += OnRemoveClickAsync;
        toolbarButton.Click += OnToolbarClickAsync2;
        tileButton.Click += OnTileRightClick;
    }

    /// <summary>
    /// Four buttons in order: import, delete group, export row, add camera. The export row button
    /// shares ExportCameras_Click with clearSelectionButton, so that handler runs for both.
    /// </summary>
    private void AttachDeviceGridRowButtons(Button importButton, Button deleteGroupButton, Button exportRowButton, Button addCameraButton)
    {
        importButton.Click += OnImportDevicesClickAsync;
        deleteGroupButton.Click += OnDeleteGroupClicked;
        exportRowButton.Click += ExportCameras_Click;
        addCameraButton.Click += ConfigureManagedDeviceToGroup;
    }
}
