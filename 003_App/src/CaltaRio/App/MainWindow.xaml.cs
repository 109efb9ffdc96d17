/*
 * Lets the user reorder cameras in the device list by drag-and-drop, keeps the "select all"
 * checkboxes in step with each camera's selection flags, and wires window-level mouse handlers. A
 * press records a start point and a candidate row. Moving past the system drag threshold starts
 * the drag. DragOver accepts or rejects the move and draws an insertion line at the top or bottom
 * edge of the hovered camera row. Drop calls TryMoveCameraNode, which saves the new order first
 * and then moves the row in both observable collections. The shared fields dragItem, dropIndicator
 * and isBulkUpdating carry state between these handlers.
 */
using System;
using System.ComponentModel;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using App.Cameras;
using App.Licensing;
using App.Charting;
using App.Recovery;
using Playback;
using Support;
using D;
using d;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using CaltaRio.Core;
using System.Linq;
using System.Windows.Data;
using System.Windows.Media.Animation;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Threading;
using Color = System.Windows.Media.Color;

namespace CaltaRio.App;

public partial class MainWindow : Window, IMainView
{
    // ===== kéo-thả camera =====
    private Point dragStartPoint;
    /// <summary>
    /// Row armed for dragging by the last press; it is set only when the press is not on a button,
    /// and cleared once a drag starts, so one press starts at most one drag.
    /// </summary>
    private DeviceTreeItem? dragItem;
    /// <summary>
    /// True while ToggleAllManagedSelection writes many flags, so each item's change notification
    /// skips recounting and the count runs once at the end.
    /// </summary>
    private bool isBulkUpdating;

    /// <summary>Thước kẻ đánh dấu khoảng trống chèn khi kéo camera.</summary>
    private DropIndicatorAdorner? dropIndicator;

    private Point? lastDropPoint;
    private TabItem? pendingTab;
    private CountAdorner? countAdorner;
    private TabItem? activeTab;
    private readonly DispatcherTimer refreshTimer;
    private int adornerCount;
    private bool isRefreshPending;
    private bool isInitialized;
    private RetentionMonitor? recordingMonitor;
    private HeaderDensity headerDensity;
    private const double CompactHeaderHeight = 48d;
    private const double ExpandedHeaderHeight = 116d;
    private int lastSelectedIndex;
    private double lastScrollOffset;
    private const double DropIndicatorInset = 12d;
    private bool isAnimating;
    private (double, double, double) savedLayoutMetrics;
    private bool isLayoutDirty;
    private int pendingRequestCount;
    private readonly Dictionary<Guid, int> retryCountByDevice;
    private readonly CancellationTokenSource shutdownSource;
    private readonly Dictionary<Guid, DeviceHealth> snapshotsByDevice;
    private bool isRefreshing;
    private ListCollectionView? deviceView;
    private readonly ObservableCollection<Border> progressBorders;
    private const int MaxProgressBars = 4;
    private readonly ObservableCollection<ProblemDetail> recordingItems;
    private readonly Dictionary<HealthProblem, (TextBlock, Border)> healthProblemIndicators;
    private (TextBlock, Border)? highlightedIndicator;
    private readonly DispatcherTimer healthPollTimer;
    private Dictionary<Guid, DeviceStatus> deviceStatusById;
    private DataRootStore healthMonitor;
    private HealthProblem? selectedHealthProblem;
    private HashSet<Guid> expandedDeviceIds;
    private bool isSelectionLocked;
    private DataGrid columnsGrid;
    private readonly Button actionButton;
    private readonly TextBlock statusText;
    private bool pageChangeInProgress;
    private readonly TextBox searchBox;
    private readonly TextBox filterBox;
    private readonly DispatcherTimer filterTimer;
    private readonly DispatcherTimer clockTimer;
    private bool isPlaybackActive;
    private readonly Dictionary<CameraTile, CancellationTokenSource> cancellationByCamera;
    private IReadOnlyList<PageItem> presetItems;
    private int selectedPresetIndex;
    private string lastErrorMessage;
    private DispatcherTimer offlinePollTimer;
    private int offlinePollStep;
    private bool isPopupOpen;
    private bool isResizing;
    private bool isDraggingWindow;
    private bool isClosing;
    private CountAdorner cachedTabState;
    private string selectedDeviceName;
    private readonly ObservableCollection<CameraConfig> cameras;
    private readonly ObservableCollection<DeviceTreeItem> managedNodes;
    private readonly CameraCatalog cameraCatalog;
    private readonly ObservableCollection<CameraGroup> alertItems;
    private readonly Dictionary<Guid, CameraDetails> cameraStateById;
    private readonly Dictionary<Guid, IReadOnlyList<ChannelInfo>> recordingsByCamera;
    private readonly Task<LibVLCSharp.Shared.LibVLC> libVlcTask;
    private bool isVlcReady;
    private readonly TaskCompletionSource readyCompletion;
    private readonly AnimationState layoutAnimator;
    private CameraTile focusedTile;
    private readonly Dictionary<(Guid, string), PtzSupport> ptzSupportByCamera;
    private readonly HashSet<(Guid, string)> ptzPresetUnsupported;
    private const string PresetUnsupportedMessage = "camera này không cho gọi vị trí đặt sẵn qua kết nối của CamMesh (chỉ quay tay được).";
    private readonly HashSet<(Guid, string)> ptzPresetRequests;
    private readonly AnimationState drawerState;
    private bool isDrawerOpen;
    private bool isFullscreen;
    private readonly ObservableCollection<string> logLines;
    private CancellationTokenSource loadCancellation;
    private Task loadTask;
    private int pollCount;
    private int failureCount;
    private readonly HashSet<string> knownFilenames;
    private bool isDragInProgress;
    private bool isWindowInitialized;
    private bool isChromeHidden;
    private WindowStyle savedWindowStyle;
    private ResizeMode savedResizeMode;
    private WindowState savedWindowState;
    private readonly SemaphoreSlim deviceLock;
    private readonly SemaphoreSlim snapshotLock;
    private readonly DispatcherTimer dragScrollTimer;
    private Point lastMousePosition;
    private DeviceTreeItem dropTarget;
    private readonly HashSet<Guid> pendingDeviceIds;
    private readonly HashSet<DateTime> selectedDates;
    private readonly Dictionary<(string, DateTime), HashSet<DateTime>> datesByPlaybackKey;
    private int playbackSpeedIndex;
    private bool startupStarted;
    private readonly bool allowMultiSelect;
    private bool isTimelineDragging;
    private Task startupTask;
    private bool devicesInitialized;
    private bool isExportRunning;
    private bool isDialogOpen;
    private readonly Dictionary<Guid, MainWindow2> videoSessionsByDevice;
    private readonly Dictionary<Guid, UIElement> videoElementsByDevice;
    private readonly DispatcherTimer statusPollTimer;
    private readonly Dictionary<Guid, DateTime> lastSeenByDevice;
    private Guid? pendingFocusDeviceId;
    private long lastFrameTicks;
    private RecordingsWindow videoSurface;
    private ConfigWindow layoutState;
    private UIElement fullscreenHost;
    private UIElement overlayElement;
    private HwndSource windowSource;
    private bool isBorderlessMode;
    private bool hasPendingLayout;
    private DispatcherTimer layoutTimer;
    private bool isSnapping;
    private readonly Dictionary<Guid, (int, bool, Task)> reconnectStateByDevice;
    private CameraTile lastDrawerTile;
    private int calendarPulseVersion;
    private string hoveredCameraName;
    private AcceptancePage recordingSession;
    private string searchText;
    private string playbackFilter;
    private readonly Dictionary<Guid, IReadOnlyDictionary<string, string>> cameraMetadataById;
    private string selectedLayoutName;
    private CancellationTokenSource addCancelSource;
    private const double TileMinWidth = 150d;
    private (CameraTile, Guid?, string)? pendingSwapRequest;
    private const string EmptySlotSuffix = " (trống)";
    private CancellationTokenSource snapshotCancellation;
    private CameraTile focusedCameraId;
    private readonly ObservableCollection<DownloadItem> videoTiles;
    private readonly List<CameraSourceKey> tileHandlers;
    private IDisposable subscriptionHandle;
    private const int DefaultGridColumns = 1;
    private readonly Dictionary<DownloadItem, (CameraSourceKey, CancellationTokenSource)> pendingOperations;
    private ScheduleDialog playbackController;
    private (DeviceTreeItem[], DateTimeOffset, DateTimeOffset)? pendingPlaybackRange;
    private ScheduleDialog.RunOptions activeRangeMode;
    private IReadOnlyList<TimeRange> timelineSegments;
    private int timelineZoomLevel;
    private bool isPopupPinned;
    private Popup timePickerPopup;
    private TimeSpan? playbackOffset;
    private DateTimeOffset selectedStartTime;
    private (DateTimeOffset, DateTimeOffset) selectedTimeRange;
    private (double, DateTimeOffset, bool, bool)? pendingSeekRequest;
    private bool isSeekPending;
    private bool isRangeConfirmed;
    private IReadOnlyList<TimelineMarker> exportPresets;
    private TimelineMarker activePreset;
    private TimelineMarker defaultPreset;
    private const int StatusPollIntervalMs = 5000;
    private readonly DispatcherTimer presetTimer;
    private Popup? calendarPopup;
    private Image? thumbnailImage;
    private ConnectingSpinner? connectingSpinner;
    private (DateTimeOffset, double)? lastZoomPosition;
    private readonly Dictionary<(Guid, int, long), byte[]> frameCacheByKey;
    private readonly SemaphoreSlim frameLock;
    private ProbeResult frameSource;
    private Guid activeCameraId;
    private const int ReconnectDelaySeconds = 60;
    private readonly DispatcherTimer reconnectTimer;
    private readonly Dictionary<CameraTile, DeviceTreeItem> treeItemByCamera;
    private readonly DispatcherTimer thumbnailTimer;
    private readonly Dictionary<CameraTile, SemaphoreSlim> cameraLocks;
    private readonly Dictionary<CameraTile, long> lastFrameTickByCamera;
    private readonly SemaphoreSlim playbackLock;
    private long playbackStartTicks;
    private long playbackEndTicks;
    private long playbackPositionTicks;
    private readonly Dictionary<CameraTile, long> bitrateByCamera;
    private bool isExporting;
    private bool isStreamStalled;
    private bool isDownloadingClip;
    private DateTimeOffset lastRefreshTime;
    private DateTimeOffset lastSnapshotTime;
    private DateTimeOffset? pendingRetryTime;
    private DateTime selectedDate;
    private DateTime minimumDate;
    private Task exportTask;
    private readonly Dictionary<CameraTile, string> nameByCamera;
    private readonly Dictionary<CameraTile, (DateTimeOffset, DateTime, int)> streamStateByCamera;
    private readonly HashSet<CameraTile> activeCameraIds;
    private DeviceTreeItem[] selectedItems;
    private int selectedItemCount;
    private readonly Dictionary<CameraTile, PlaybackItem> tileStateByCamera;
    private readonly Border overlayBorder;
    private readonly Popup contextMenuPopup;
    private WindowPlacement? cachedPlacement;

    /// <summary>
    /// Win32 call that applies a window's show state and normal, minimized and maximized positions
    /// from a placement structure passed by reference.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool SetWindowPlacement(nint hWnd, ref WindowPlacement placement);

    /// <summary>Loại bỏ thước kẻ cũ (nếu có) khỏi dải đang gắn.</summary>
    private void ClearDropIndicator()
    {
        // The indicator is removed from the adorner layer of the element it decorates; the lookup
        // can return null, hence the conditional call.
        if (dropIndicator != null)
            AdornerLayer.GetAdornerLayer(dropIndicator.AdornedElement)?.Remove(dropIndicator);
        // Reset even when no layer was found, so a stale adorner is never reused.
        dropIndicator = null;
    }

    /// <summary>Đặt thước kẻ tại khoảng trống: đỉnh của <paramref name="item"/> hoặc ngay dưới nó (<paramref name="below"/> = true) trong <paramref name="host"/>.</summary>
    private void ShowDropIndicator(FrameworkElement host, FrameworkElement item, bool below)
    {
        // Only one insertion line exists at a time, so any previous one is taken down before
        // drawing.
        ClearDropIndicator();
        var layer = AdornerLayer.GetAdornerLayer(host);
        // Without an adorner layer no line is drawn, but the drag itself still proceeds.
        if (layer == null) return;
        // Converts the item's top edge, or its bottom edge when below is true, into host
        // coordinates; e.g. a 30 px row sitting 60 px down the host gives Y = 90 with below set.
        var p = item.TranslatePoint(new Point(0, below ? item.ActualHeight : 0), host);
        dropIndicator = new DropIndicatorAdorner(host, Math.Clamp(p.Y, 2, Math.Max(2, host.ActualHeight - 2)));
        layer.Add(dropIndicator);
    }

    /// <summary>
    /// Clears the line only when the pointer lies outside the host's own rectangle from (0,0) to
    /// RenderSize, so events raised while still over the host leave it in place.
    /// </summary>
    private void ClearDropIndicatorOutside(object? sender, DragEventArgs e)
    {
        if (sender is FrameworkElement host && !new Rect(host.RenderSize).Contains(e.GetPosition(host)))
            ClearDropIndicator();
    }

    /// <summary>Đồng bộ hộp chọn toàn cục với trạng thái từng camera.</summary>
    private void OnSettingsPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Reacts only to the management-selection flag, and not during a bulk toggle, which does
        // one recount in its finally block.
        if (e.PropertyName == nameof(DeviceTreeItem.IsManagementSelected) && !isBulkUpdating) UpdateSelectAllState();
    }

    private void UpdateSelectAllState()
    {
        // The named checkbox can still be null before the XAML content is loaded.
        if (selectAllManagedCheckBox == null) return;
        var visible = VisibleManagedNodes;
        int selected = visible.Count(n => n.IsManagementSelected);
        selectAllManagedCheckBox.IsEnabled = visible.Count > 0;
        // Tri-state result: none selected gives false, all selected gives true, anything else
        // gives null (indeterminate); e.g. 2 of 5 visible selected gives null. An empty list gives
        // false with the box disabled.
        selectAllManagedCheckBox.IsChecked = selected == 0 ? false : (selected == visible.Count ? true : (bool?)null);
        // Hidden rather than Collapsed, so the badge keeps its layout space and nearby controls
        // don't shift.
        countBadgePanel.Visibility = selected > 0 ? Visibility.Visible : Visibility.Hidden;
        countText.Text = $"Đã chọn {selected} camera";
    }

    private void ToggleAllManagedSelection(object s, RoutedEventArgs e)
    {
        var nodes = VisibleManagedNodes;
        // Clears everything only when all are already selected; a mixed state such as 3 of 5
        // selects all 5. With no nodes, All is true, the flag is false and the loop does nothing.
        var checkedFlag = !nodes.All(n => n.IsManagementSelected);
        isBulkUpdating = true;
        // The finally block resets the suppression flag even if a setter throws, then refreshes
        // the checkbox once.
        try { foreach (var n in nodes) n.IsManagementSelected = checkedFlag; } finally { isBulkUpdating = false; UpdateSelectAllState(); }
    }

    /// <summary>
    /// Uses the default collection view so the filter currently applied to managedNodes is
    /// respected; placeholder rows are never tickable.
    /// </summary>
    private IEnumerable<DeviceTreeItem> TickableCameraNodes =>
        CollectionViewSource.GetDefaultView(managedNodes).OfType<DeviceTreeItem>().Where(n => !n.IsPlaceholder);

    /// <summary>
    /// The mode decides which flag counts as selected: the playback flag when playback selection is
    /// enabled, otherwise the live flag.
    /// </summary>
    private bool IsNodeSelected(DeviceTreeItem node) => PlaybackSelectionEnabled ? node.IsPlaybackSelected : node.IsLiveSelected;

    private void UpdateSelectAllTickState()
    {
        if (selectAllTickCheckBox == null) return;
        // Materialized once so the view is enumerated a single time for both counts.
        var nodes = TickableCameraNodes.ToArray();
        int matching = nodes.Count(MatchesSelectionTree);
        int selected = nodes.Count(IsNodeSelected);
        selectAllTickCheckBox.IsEnabled = nodes.Length != 0;
        // False when no node satisfies MatchesSelectionTree, true when every node is selected
        // under the current mode, and indeterminate otherwise; an empty list gives false with the
        // box disabled.
        selectAllTickCheckBox.IsChecked = matching == 0 ? false : (selected == nodes.Length ? true : (bool?)null);
    }

    private void ToggleAllTickableCameras(object s, RoutedEventArgs e)
    {
        var nodes = TickableCameraNodes.ToArray();
        // Same all-or-nothing rule as the management toggle, but it writes only the flag belonging
        // to the current mode.
        var checkedFlag = !nodes.All(IsNodeSelected);
        foreach (var n in nodes)
        {
            if (PlaybackSelectionEnabled) n.IsPlaybackSelected = checkedFlag;
            else n.IsLiveSelected = checkedFlag;
        }
        // No suppression flag is used here, so the checkbox is recomputed once after the loop.
        UpdateSelectAllTickState();
    }

    private void OnTreePreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Recorded in DeviceList coordinates, the same frame the move handler measures in.
        dragStartPoint = e.GetPosition(DeviceList);
        var source = e.OriginalSource as DependencyObject;
        // Presses inside any button ancestor (checkboxes, toggles) never arm a drag; otherwise the
        // row's DeviceTreeItem is armed, or null when the press is outside a list item.
        dragItem = FindAncestor<ButtonBase>(source) == null ? FindAncestor<ListBoxItem>(source)?.DataContext as DeviceTreeItem : null;
    }

    /// <summary>Chỉ tự khởi động kéo khi người dùng kéo đủ xa kể từ điểm nhấn — nên một cú click thường vẫn chọn hàng như cũ.</summary>
    private void OnTreeMouseMoveDrag(object sender, MouseEventArgs e)
    {
        // Nothing happens unless the left button is held and a row was armed by the press.
        if (e.LeftButton != MouseButtonState.Pressed || dragItem == null) return;
        var item = dragItem;
        var pos = e.GetPosition(DeviceList);
        // The gesture stays a click while both axes are under the system thresholds; exceeding
        // either one starts the drag.
        if (Math.Abs(pos.X - dragStartPoint.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(pos.Y - dragStartPoint.Y) < SystemParameters.MinimumVerticalDragDistance) return;

        // Disarmed before starting, so further move events during the same press cannot start a
        // second drag.
        dragItem = null;
        // The payload is keyed by the DeviceTreeItem type, which is how DragOver and Drop read it
        // back.
        StartDragDrop(DeviceList, new DataObject(typeof(DeviceTreeItem), item), DragDropEffects.Move);
    }

    /// <summary>Mục camera (bỏ qua các mục kênh) chứa phần tử đang được rê tới.</summary>
    private static FrameworkElement? FindDropTargetItem(DependencyObject? d)
    {
        // Prefers a tree item container and falls back to a list item when there is none.
        var container = (FrameworkElement?)FindAncestor<TreeViewItem>(d) ?? FindAncestor<ListBoxItem>(d);
        // Climbs from channel rows to their camera row; the search restarts from the container's
        // visual parent so it finds the next tree item above it.
        while (container is TreeViewItem && container.DataContext is DeviceTreeItem ctx && ctx.IsChannel)
            container = FindAncestor<TreeViewItem>(VisualTreeHelper.GetParent(container));
        return container;
    }

    private void OnTreeDragOver(object sender, DragEventArgs e)
    {
        var dragged = e.Data.GetData(typeof(DeviceTreeItem)) as DeviceTreeItem;
        var container = FindDropTargetItem(e.OriginalSource as DependencyObject);
        var target = container?.DataContext as DeviceTreeItem;
        // Move is allowed only for a real camera row (not a channel or placeholder) that belongs
        // to managedNodes, dropped on a row of a different camera; anything else shows the no-drop
        // cursor.
        e.Effects = dragged is { IsChannel: false, IsPlaceholder: false } && target is not null && dragged.Camera.Id != target.Camera.Id
                 && managedNodes.Contains(dragged)
            ? DragDropEffects.Move : DragDropEffects.None;
        // Hovering the upper half places the line at the row's top, the lower half at its bottom;
        // e.g. in a 40 px row, Y = 25 is at least 20, so the line goes below.
        if (e.Effects == DragDropEffects.Move && sender is FrameworkElement host && container != null)
            // nửa trên ⇒ chèn trước mục; nửa dưới ⇒ ngay dưới mục.
            ShowDropIndicator(host, container, e.GetPosition(container).Y >= container.ActualHeight / 2);
        else
            ClearDropIndicator();
        e.Handled = true; // chặn DragOver nổi lên ListBox cha
    }

    private void OnTreeDrop(object sender, DragEventArgs e)
    {
        // Marked handled and set to None up front, so every early return below reports that
        // nothing moved.
        e.Handled = true;
        e.Effects = DragDropEffects.None;
        ClearDropIndicator();

        var dragged = e.Data.GetData(typeof(DeviceTreeItem)) as DeviceTreeItem;
        // The same row rules as DragOver are checked again here, since the drop is rejected
        // independently of the cursor feedback.
        if (dragged == null || dragged.IsChannel || dragged.IsPlaceholder) return;
        var container = FindDropTargetItem(e.OriginalSource as DependencyObject);
        if (container?.DataContext is not DeviceTreeItem target) return;

        try
        {
            // Uses the same half-row rule as DragOver, so the result matches the line that was
            // shown; errors from saving or moving are reported instead of escaping the drag
            // operation.
            if (TryMoveCameraNode(dragged, target, e.GetPosition(container).Y >= container.ActualHeight / 2))
                e.Effects = DragDropEffects.Move;
        }
        catch (Exception ex) { ShowError(ex); }
    }

    /// <summary>Đưa <paramref name="dragged"/> tới ngay trước hoặc (<paramref name="asNext"/> = true) ngay sau
    /// <paramref name="target"/>, rồi lưu thứ tự mới.</summary>
    private bool TryMoveCameraNode(DeviceTreeItem dragged, DeviceTreeItem target, bool asNext)
    {
        // Positions are found by camera Id in the ordered camera list, not by the clicked row
        // objects.
        int from = cameras.ToList().FindIndex(c => c.Id == dragged.Camera.Id), to = cameras.ToList().FindIndex(c => c.Id == target.Camera.Id);
        // Rejects unknown cameras, a drop onto the same camera, and rows that are not in
        // managedNodes.
        if (from < 0 || to < 0 || from == to || !managedNodes.Contains(dragged)) return false;

        var reordered = cameras.ToList();
        var moved = reordered[from];
        reordered.RemoveAt(from);
        // The target index is looked up again after removal because it shifts down when the
        // dragged item was before it. With A B C D, dragging A onto the lower half of C gives B C
        // D, C at 1, so to is 2 and the result is B C A D.
        to = reordered.FindIndex(c => c.Id == target.Camera.Id) + (asNext ? 1 : 0);
        // E.g. dragging B (index 1) onto the lower half of A: after removal A is at 0, plus 1
        // gives 1, which equals from, so nothing is saved.
        if (to == from) return false;              // chèn đúng chỗ cũ — chẳng đổi gì, khỏi ghi DB.
        reordered.Insert(to, moved);

        // Saved before the UI collections change, so a failed save leaves the on-screen order
        // untouched and the error reaches OnTreeDrop.
        cameraStore.Save(reordered);
        // ObservableCollection.Move removes and then inserts at the new index, giving the same
        // order as the list built above.
        cameras.Move(from, to);
        // Places the dragged row at the same index the camera now has in cameras.
        managedNodes.Move(managedNodes.IndexOf(dragged), to);
        App.Audit.Log("Camera đổi thứ tự", $"Kéo-thả dòng camera \"{moved.Name}\"", moved.Id);
        return true;
    }

    private void SubscribeMouseHandlers()
    {
        // Registered with handledEventsToo set to true, so the title-bar handlers still run when
        // child controls have already marked the mouse event handled.
        AddHandler(Mouse.PreviewMouseMoveEvent, new MouseEventHandler(OnTitleBarMouseMove), true);
        AddHandler(Mouse.PreviewMouseUpEvent, new MouseButtonEventHandler(OnTitleBarMouseUp), true);
        // The window losing activation and the tree panel losing mouse capture are also routed to
        // the refresh handlers.
        Deactivated += OnAnyRefresh;
        treePanelGrid.LostMouseCapture += OnMouseRefresh;
    }
}
