/*
 * Edits a list of rectangles over a snapshot shown in a fixed 640 by 360 canvas, reading and
 * writing them through RegionCodec as per-mille coordinates. Mouse drags and the keyboard
 * crosshair both end in AddRegion, while a click or Enter on an existing rectangle selects it
 * instead, and Delete or the buttons remove rectangles. Every change to the list or the selection
 * goes through Rebuild, which redraws the canvas from _regions. Changed is raised only when the
 * list itself changes. The overlay is redrawn by explicit invalidation after focus or crosshair
 * changes.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using App.Charting;
using App.Licensing;
using App.Recovery;
using Localization;
using NormalizedRegion = CamDiscovery.ColumnEntry;
using RegionCodec = CamDiscovery.RegionCodec;

namespace Support;

/// <summary>
/// Lets the user mark up to a fixed number of rectangular regions on a
/// snapshot, by mouse drag or with the keyboard crosshair and Enter.
/// Regions are kept in per-mille coordinates of the canvas.
/// </summary>
internal sealed class RegionPicker : StackPanel
{
    private const double CanvasWidth = 640;
    private const double CanvasHeight = 360;

    /// <summary>
    /// Regions are in per-mille units (0 to 1000 on each axis) and in drawing order; the list index
    /// plus one is the number shown on each.
    /// </summary>
    private readonly List<NormalizedRegion> _regions;
    /// <summary>
    /// The most regions the user may add. Once it is reached, a new drag or Enter shows a limit
    /// message instead.
    /// </summary>
    private readonly int _slots;

    private readonly PickerCanvas _canvas = new()
    {
        Width = CanvasWidth,
        Height = CanvasHeight,
        ClipToBounds = true,
        Background = Brushes.Transparent,
        Cursor = Cursors.Cross,
        Focusable = true,
    };

    private readonly TextBlock _status = new()
    {
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 8, 0, 0),
        HorizontalAlignment = HorizontalAlignment.Center,
        TextAlignment = TextAlignment.Center,
        MaxWidth = CanvasWidth,
    };

    private readonly Rectangle _rubberBand = new()
    {
        Stroke = Brushes.White,
        StrokeThickness = 1.5,
        StrokeDashArray = new DoubleCollection { 4, 3 },
        Fill = new SolidColorBrush(Color.FromArgb(90, 0, 0, 0)),
        Visibility = Visibility.Collapsed,
    };

    private readonly Button _deleteButton = new()
    {
        Content = StringTable.DeleteRegionLabel(),
        Margin = new Thickness(0, 0, 8, 0),
        IsEnabled = false,
    };

    private readonly Button _clearButton = new() { Content = StringTable.ClearRegionsLabel() };

    /// <summary>
    /// Set only while a mouse drag is in progress; while it is set, keyboard updates do not move
    /// the rubber band.
    /// </summary>
    private Point? _dragStart;
    /// <summary>
    /// The corner fixed by Enter when no drag is running; the opposite corner follows the crosshair
    /// until a second Enter or a cancel.
    /// </summary>
    private Point? _keyboardAnchor;
    private readonly Crosshair _crosshair = new(CanvasWidth, CanvasHeight);
    private readonly PickerOverlay _overlay;
    /// <summary>
    /// Index into _regions of the highlighted region, or -1 for none.
    /// </summary>
    private int _selected = -1;
    /// <summary>
    /// The last error reported by the picture; once set, it stays in the status line.
    /// </summary>
    private Exception? _previewError;
    private readonly ImagePresenter _picture;

    public event Action? Changed;

    /// <summary>
    /// Formatted afresh from the list on each read, so it reflects edits made since construction.
    /// </summary>
    public string Value => RegionCodec.FormatRegions(_regions);

    internal ImagePresenter Picture => _picture;

    public RegionPicker(string value, int slots, SnapshotCache still)
    {
        _regions = RegionCodec.ParseRegions(value);
        _slots = slots;
        _picture = new ImagePresenter(_canvas, still);
        Children.Add(Picture);

        _deleteButton.Click += OnDeleteClick;
        _clearButton.Click += OnClearClick;
        Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 8, 0, 0),
            Children = { _deleteButton, _clearButton },
        });

        _status.SetResourceReference(TextBlock.ForegroundProperty, StringTable.StringAt17());
        Children.Add(_status);

        Picture.Problem += OnPreviewProblem;
        _canvas.MouseLeftButtonDown += OnCanvasMouseDown;
        _canvas.MouseMove += OnCanvasMouseMove;
        _canvas.MouseLeftButtonUp += OnCanvasMouseUp;
        // The overlay needs the picker itself, so it is built in the constructor rather than in a
        // field initialiser.
        _overlay = new PickerOverlay(this);

        AutomationProperties.SetName(_canvas, StringTable.RegionCanvasName());
        _canvas.SetResourceReference(FrameworkElement.FocusVisualStyleProperty, SystemParameters.FocusVisualStyleKey);
        _canvas.KeyDown += OnCanvasKeyDown;
        // Lets the availability probe drop a keyboard region in progress.
        _canvas.CancelCheck = TryCancelKeyboardAnchor;
        _canvas.GotKeyboardFocus += OnCanvasGotFocus;
        _canvas.LostKeyboardFocus += OnCanvasLostFocus;
        // Draws any parsed regions and sets the button states and the status line before first
        // display.
        Rebuild();
    }

    /// <summary>
    /// Keeps points inside the canvas even while the mouse is captured and dragged outside it, so
    /// stored regions stay within 0 to 1000.
    /// </summary>
    private static Point ClampToCanvas(Point point) =>
        new(Math.Clamp(point.X, 0, CanvasWidth), Math.Clamp(point.Y, 0, CanvasHeight));

    private void OnCanvasMouseDown(object sender, MouseButtonEventArgs args)
    {
        _canvas.Focus();
        _keyboardAnchor = null;
        // With the anchor cleared and no drag started yet, this hides a keyboard rubber band.
        UpdateRubberBand();

        var point = ClampToCanvas(args.GetPosition(_canvas));
        // Searching from the end picks the region drawn last, which lies on top where regions
        // overlap.
        int hit = _regions.FindLastIndex(region => ToCanvasRect(region).Contains(point));
        if (hit >= 0)
        {
            _selected = hit;
            Rebuild();
            return;
        }

        if (_regions.Count >= _slots)
        {
            _status.Text = $"{StringTable.SlotLimitPrefix()}{_slots}{StringTable.SlotLimitSuffix()}";
            return;
        }

        _dragStart = point;
        // Capture keeps move and up events arriving when the pointer leaves the canvas.
        _canvas.CaptureMouse();
        _rubberBand.Visibility = Visibility.Visible;
        Canvas.SetLeft(_rubberBand, point.X);
        Canvas.SetTop(_rubberBand, point.Y);
        _rubberBand.Width = _rubberBand.Height = 0;
    }

    private void OnCanvasMouseMove(object sender, MouseEventArgs args)
    {
        if (_dragStart is not { } start)
            return;

        // A Rect built from two corners orders them itself, so dragging up or left still gives a
        // positive width and height.
        var rect = new Rect(start, ClampToCanvas(args.GetPosition(_canvas)));
        Canvas.SetLeft(_rubberBand, rect.X);
        Canvas.SetTop(_rubberBand, rect.Y);
        _rubberBand.Width = rect.Width;
        _rubberBand.Height = rect.Height;
    }

    private void OnCanvasMouseUp(object sender, MouseButtonEventArgs args)
    {
        if (_dragStart is not { } start)
            return;

        _dragStart = null;
        _canvas.ReleaseMouseCapture();
        _rubberBand.Visibility = Visibility.Collapsed;
        AddRegion(new Rect(start, ClampToCanvas(args.GetPosition(_canvas))));
    }

    /// <summary>
    /// Delete removes the selected region, arrow keys move the crosshair and
    /// Enter selects the region under it, or starts/finishes a region.
    /// </summary>
    private void OnCanvasKeyDown(object sender, KeyEventArgs args)
    {
        if (args.Key == Key.Delete)
        {
            DeleteSelected();
        }
        else if (_crosshair.MoveByKey(args.Key))
        {
            // While an anchor is set, moving the crosshair resizes the pending rectangle.
            UpdateRubberBand();
        }
        else if (args.Key == Key.Enter && _keyboardAnchor is { } anchor)
        {
            _keyboardAnchor = null;
            UpdateRubberBand();
            AddRegion(new Rect(anchor, _crosshair.Position));
        }
        else if (args.Key == Key.Enter)
        {
            // As with the mouse, the last region that contains the crosshair wins.
            int hit = _regions.FindLastIndex(ContainsCrosshair);
            if (hit >= 0)
            {
                _selected = hit;
                Rebuild();
            }
            else if (_regions.Count >= _slots)
            {
                _status.Text = $"{StringTable.SlotLimitPrefix()}{_slots}{StringTable.SlotLimitSuffix()}";
            }
            else
            {
                _keyboardAnchor = _crosshair.Position;
                UpdateRubberBand();
            }
        }
        else
        {
            // Keys not handled here are left unhandled for other controls.
            return;
        }

        args.Handled = true;
        // The overlay draws the crosshair, so it must be redrawn after any handled key.
        _overlay.InvalidateVisual();
    }

    private void UpdateRubberBand()
    {
        // A mouse drag owns the rubber band until the drag ends.
        if (_dragStart.HasValue)
            return;

        if (_keyboardAnchor is not { } anchor)
        {
            _rubberBand.Visibility = Visibility.Collapsed;
            return;
        }

        var rect = new Rect(anchor, _crosshair.Position);
        _rubberBand.Visibility = Visibility.Visible;
        Canvas.SetLeft(_rubberBand, rect.X);
        Canvas.SetTop(_rubberBand, rect.Y);
        _rubberBand.Width = rect.Width;
        _rubberBand.Height = rect.Height;
    }

    private void AddRegion(Rect rect)
    {
        // Rectangles under 8 canvas units on either side are dropped without a message, so a click
        // without a drag adds nothing.
        if (rect.Width < 8 || rect.Height < 8)
            return;

        // Example: a drag from (160, 90) to (480, 270) stores 250, 250, 750, 750, since 160 / 640
        // * 1000 = 250 and 90 / 360 * 1000 = 250.
        _regions.Add(new NormalizedRegion(ToPermilleX(rect.Left), ToPermilleY(rect.Top),
            ToPermilleX(rect.Right), ToPermilleY(rect.Bottom)));
        // The new region becomes selected, so Delete removes it straight away.
        _selected = _regions.Count - 1;
        Rebuild();
        Changed?.Invoke();
    }

    private void DeleteSelected()
    {
        // Does nothing when no region is selected.
        if (_selected < 0 || _selected >= _regions.Count)
            return;

        _regions.RemoveAt(_selected);
        _selected = -1;
        Rebuild();
        Changed?.Invoke();
    }

    /// <summary>
    /// The inverse of the per-mille conversion: region 250, 250, 750, 750 gives X 160, Y 90, width
    /// 320 and height 180.
    /// </summary>
    private static Rect ToCanvasRect(NormalizedRegion region) =>
        new(region.Left * CanvasWidth / 1000, region.Top * CanvasHeight / 1000,
            (region.Right - region.Left) * CanvasWidth / 1000, (region.Bottom - region.Top) * CanvasHeight / 1000);

    private void Rebuild()
    {
        // All shapes are rebuilt from the list each time, so the canvas holds no state of its own
        // beyond the rubber band and the overlay.
        _canvas.Children.Clear();
        for (int i = 0; i < _regions.Count; i++)
        {
            var rect = ToCanvasRect(_regions[i]);
            var shape = new Rectangle
            {
                Width = rect.Width,
                Height = rect.Height,
                Fill = new SolidColorBrush(Color.FromArgb(200, 0, 0, 0)),
                Stroke = i == _selected ? Brushes.Gold : Brushes.White,
                StrokeThickness = i == _selected ? 2.5 : 1,
            };
            Canvas.SetLeft(shape, rect.X);
            Canvas.SetTop(shape, rect.Y);
            _canvas.Children.Add(shape);

            var label = new TextBlock
            {
                Text = (i + 1).ToString(),
                Foreground = Brushes.White,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(4, 2, 0, 0),
            };
            Canvas.SetLeft(label, rect.X);
            Canvas.SetTop(label, rect.Y);
            _canvas.Children.Add(label);
        }

        // These are added after the regions so the rubber band and the overlay are drawn on top of
        // them.
        _canvas.Children.Add(_rubberBand);
        _canvas.Children.Add(_overlay);
        _deleteButton.IsEnabled = _selected >= 0 && _selected < _regions.Count;
        _clearButton.IsEnabled = _regions.Count > 0;

        string prefix = _previewError is not null
            ? StringTable.PreviewErrorPrefix() + CaltaRio.App.MainWindow.DescribeException(_previewError)
              + StringTable.PreviewErrorSuffix()
            : StringTable.StringAt2();
        // This replaces any slot-limit message written by the mouse and key handlers on the next
        // rebuild.
        _status.Text = prefix + $"{_regions.Count}{StringTable.StringAt283()}{_slots}{StringTable.RegionCountSuffix()}";
    }

    private void OnDeleteClick(object sender, RoutedEventArgs args) => DeleteSelected();

    private void OnClearClick(object sender, RoutedEventArgs args)
    {
        if (_regions.Count == 0)
            return;

        _regions.Clear();
        _selected = -1;
        Rebuild();
        Changed?.Invoke();
    }

    private void OnPreviewProblem(Exception error)
    {
        _previewError = error;
        Rebuild();
    }

    /// <summary>Drops a keyboard region in progress; true if there was one.</summary>
    private bool TryCancelKeyboardAnchor()
    {
        if (!_keyboardAnchor.HasValue)
            return false;

        _keyboardAnchor = null;
        UpdateRubberBand();
        _overlay.InvalidateVisual();
        return true;
    }

    private void OnCanvasGotFocus(object sender, KeyboardFocusChangedEventArgs args) => _overlay.InvalidateVisual();

    private void OnCanvasLostFocus(object sender, KeyboardFocusChangedEventArgs args)
    {
        // Leaving the canvas abandons a keyboard region, so a half-made rectangle is not left on
        // screen.
        _keyboardAnchor = null;
        UpdateRubberBand();
        _overlay.InvalidateVisual();
    }

    private bool ContainsCrosshair(NormalizedRegion region) => ToCanvasRect(region).Contains(_crosshair.Position);

    /// <summary>
    /// Rounded to the nearest per-mille unit: x = 1 gives 1.5625, which is stored as 2.
    /// </summary>
    internal static int ToPermilleX(double x) => (int)Math.Round(x / CanvasWidth * 1000);

    internal static int ToPermilleY(double y) => (int)Math.Round(y / CanvasHeight * 1000);

    /// <summary>Canvas bypasses FrameworkElement's automation peer, so the
    /// name the picker sets is carried by an explicit peer.</summary>
    private sealed class PickerCanvas : Canvas, IAvailabilityProbe
    {
        public Func<bool>? CancelCheck;

        /// <summary>
        /// Asking this probe whether it is available runs the cancel check, so it drops a keyboard
        /// region in progress and reports whether there was one. With no check set, it answers
        /// false.
        /// </summary>
        public bool IsAvailable() => CancelCheck?.Invoke() ?? false;

        protected override System.Windows.Automation.Peers.AutomationPeer OnCreateAutomationPeer() =>
            new System.Windows.Automation.Peers.FrameworkElementAutomationPeer(this);
    }

    /// <summary>
    /// Topmost overlay that draws the focus ring and the crosshair while the
    /// canvas has keyboard focus.
    /// </summary>
    private sealed class PickerOverlay : FrameworkElement
    {
        private readonly RegionPicker _owner;

        public PickerOverlay(RegionPicker owner)
        {
            _owner = owner;
            Width = CanvasWidth;
            Height = CanvasHeight;
            // Not hit-testable, so mouse clicks fall through to the canvas beneath.
            IsHitTestVisible = false;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            // Nothing is drawn without keyboard focus, which is why focus changes invalidate the
            // overlay.
            if (!_owner._canvas.IsKeyboardFocused)
                return;

            // The focus brush is looked up at draw time; if it is missing, only the crosshair is
            // drawn.
            if (TryFindResource(StringTable.FocusBrushKey()) is Brush brush)
            {
                drawingContext.DrawRectangle(null, new Pen(brush, 2),
                    new Rect(1, 1, CanvasWidth - 2, CanvasHeight - 2));
            }

            _owner._crosshair.Draw(drawingContext);
        }
    }
}
