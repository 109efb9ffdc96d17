/*
 * Provides three WPF helpers. The first places a timestamp plate and a name plate over a still
 * preview. It keeps each plate's top-left corner as a fraction of a 640×360 canvas and serializes
 * the pair through Overlay. The second attaches class-wide handlers so that TextBlocks and
 * TextBoxes show their own text as a tooltip, but only when that text is cut off. The third
 * restyles a ScrollViewer's template scroll bars into thin bars laid over the content. After each
 * layout pass it shifts them into any free strip between the viewer and a bordered ancestor. A
 * weak table ensures each viewer is hooked only once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using App.Charting;
using App.Recovery;
using CaltaRio.App;
using Localization;
using Controls = System.Windows.Controls;
using Media = System.Windows.Media;
using Shapes = System.Windows.Shapes;
using Converters = System.Windows.Data;
using Documents = System.Windows.Documents;

namespace App.Licensing;

/// <summary>
/// Lets the user drag or arrow-key two plates over the preview picture unless it is locked, and
/// reports the chosen positions through Value and Changed.
/// </summary>
internal sealed class PositionPicker : StackPanel
{
    // Coordinates are normalized so the same proportions resolve against the preview and a frame
    // of any resolution.
    const double ReferenceWidth = 640.0;
    const double ReferenceHeight = 360.0;
    readonly Canvas _canvas;
    readonly TextBlock _warning;
    readonly Border _timeLabel, _nameLabel;
    /// <summary>
    /// Top-left corners as fractions of the canvas, and the only stored positions: the plates are
    /// moved to match them. The default name position (0, 0.9) lands at left 0, top 324.
    /// </summary>
    global::Devices.Point2D _timeValue, _nameValue;
    /// <summary>
    /// Set only between a left-button press on an unlocked plate and the next button release.
    /// _dragStart holds the grab point inside the plate, so the plate keeps its offset from the
    /// cursor instead of jumping to it.
    /// </summary>
    Border? _dragTarget;
    Point _dragStart;
    readonly bool _locked;
    Action? _changed;

    /// <summary>
    /// Changed is raised after each keyboard step and once at the end of a drag, never on
    /// individual mouse moves.
    /// </summary>
    public event Action Changed
    {
        add => _changed = (Action?)Delegate.Combine(_changed, value);
        remove => _changed = (Action?)Delegate.Remove(_changed, value);
    }
    /// <summary>
    /// Read straight from the fraction fields, so reading it mid-drag yields the in-progress
    /// position.
    /// </summary>
    public string Value => Overlay.Serialize(_timeValue, _nameValue);
    internal PreviewImageView Picture { get; }

    public PositionPicker(string value, SnapshotCache still, bool locked = false)
    {
        _canvas = new Canvas { Width = ReferenceWidth, Height = ReferenceHeight,
            ClipToBounds = true, Background = Brushes.Transparent };
        _warning = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center };
        _locked = locked;
        (_timeValue, _nameValue) = Overlay.Parse(value) ?? (new(0, 0), new(0, 0.9));

        Picture = new PreviewImageView(_canvas, still);
        Children.Add(Picture);
        _timeLabel = Label(DateTime.Now.ToString(StringTable.TimeStampFormat()));
        _nameLabel = Label(StringTable.NameLabelText());
        // The clock text is refreshed every second, and only while the control is loaded, so a
        // detached picker's timer stops ticking.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) =>
        { if (_timeLabel.Child is TextBlock t) t.Text = DateTime.Now.ToString(StringTable.TimeStampFormat()); };
        Loaded += (_, _) => timer.Start();
        Unloaded += (_, _) => timer.Stop();
        _canvas.Children.Add(_timeLabel);
        _canvas.Children.Add(_nameLabel);
        _warning.SetResourceReference(TextBlock.ForegroundProperty, StringTable.StringAt17());
        Children.Add(_warning);
        // Preview failures replace the warning text with a description of the exception;
        // Update(null) sets the normal text, and an empty text collapses the block.
        Picture.Problem += ex => Update(ex);
        Update(null);
        _canvas.MouseMove += DragMove;
        _canvas.MouseLeftButtonUp += DragEnd;
        // Places both plates at their starting fractions; it must run after both labels are on the
        // canvas.
        Nudge();
    }

    void Update(Exception? ex)
    {
        _warning.Text = ex == null ? StringTable.StringAt2() : $"{StringTable.PreviewProblemPrefix()}{MainWindow.DescribeException(ex)}{StringTable.StringAt313()}";
        _warning.Visibility = _warning.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    Border Label(string text)
    {
        var label = new Border
        {
            // Translucent dark plate: the text reads on any background while the picture still
            // shows through. The pale border keeps the plate apart from the picture and hints
            // that it can be grabbed.
            Background = new SolidColorBrush(Color.FromArgb(150, 0, 0, 0)),
            BorderBrush = Brushes.White,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(6, 2, 6, 2),
            Cursor = _locked ? Cursors.Arrow : Cursors.SizeAll,
            Child = new TextBlock
            { Text = text, Foreground = Brushes.White, FontWeight = FontWeights.SemiBold }
        };
        TextOnRed.SetIsOn(label, true);
        // Capture goes to the canvas rather than the plate, so the canvas's MouseMove and
        // MouseLeftButtonUp handlers keep firing even when the pointer leaves the plate.
        label.MouseLeftButtonDown += (_, e) =>
        {
            if (_locked)
                return;
            _dragTarget = label;
            _dragStart = e.GetPosition(label);
            _canvas.CaptureMouse();
            e.Handled = true;
        };
        // A locked picker's plates can't take focus, so neither mouse nor keyboard can move them.
        label.Focusable = !_locked;
        AutomationProperties.SetName(label, text);
        label.KeyDown += (_, e) =>
        {
            // Arrow keys move the plate in one-percent frame steps; with Shift, five percent.
            double step = (Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? 0.05 : 0.01;
            // Other keys map to a zero offset and stay unhandled, so Tab and similar keys keep
            // working.
            var (dx, dy) = e.Key switch
            {
                Key.Left => (-step, 0.0),
                Key.Right => (step, 0.0),
                Key.Up => (0.0, -step),
                Key.Down => (0.0, step),
                _ => (0.0, 0.0),
            };
            if (_locked || (dx == 0 && dy == 0)) return;
            e.Handled = true;
            var current = ReferenceEquals(label, _timeLabel) ? _timeValue : _nameValue;
            // The plate's size as a fraction; Max(1, …) keeps it positive before layout. Clamping
            // keeps the whole plate inside the frame. Example: a 64-pixel plate gives w = 0.1, so
            // X is clamped to 0–0.9; from X = 0.89, Shift+Right yields 0.94, which clamps to 0.9.
            double w = Math.Max(1, label.ActualWidth) / ReferenceWidth;
            double h = Math.Max(1, label.ActualHeight) / ReferenceHeight;
            var next = new global::Devices.Point2D(
                Math.Clamp(current.X + dx, 0, 1 - w), Math.Clamp(current.Y + dy, 0, 1 - h));
            if (ReferenceEquals(label, _timeLabel)) _timeValue = next;
            else _nameValue = next;
            Nudge();
            _changed?.Invoke();
        };
        return label;
    }

    /// <summary>
    /// Subtracts the grab offset from the cursor to get the plate's new top-left, clamps it so the
    /// plate stays within 640×360, then divides to get fractions. Example: cursor (300, 200),
    /// offset (10, 5), plate 80×20 gives left 290, top 195, i.e. (0.453125, 0.5417).
    /// </summary>
    void DragMove(object s,MouseEventArgs e)
    {
        if (_dragTarget == null) return;
        var p = e.GetPosition(_canvas);
        double w = Math.Max(1, _dragTarget.ActualWidth), h = Math.Max(1, _dragTarget.ActualHeight);
        double left = Math.Clamp(p.X - _dragStart.X, 0, ReferenceWidth - w);
        double top = Math.Clamp(p.Y - _dragStart.Y, 0, ReferenceHeight - h);
        var value = new global::Devices.Point2D(left / ReferenceWidth, top / ReferenceHeight);
        if (ReferenceEquals(_dragTarget, _timeLabel)) _timeValue = value;
        else _nameValue = value;
        Nudge();
    }

    // Mirror the single source of truth into each label's position.
    void Nudge()
    {
        // Multiplies the fractions back by the reference size to get canvas coordinates.
        Canvas.SetLeft(_timeLabel, _timeValue.X * ReferenceWidth);
        Canvas.SetTop(_timeLabel, _timeValue.Y * ReferenceHeight);
        Canvas.SetLeft(_nameLabel, _nameValue.X * ReferenceWidth);
        Canvas.SetTop(_nameLabel, _nameValue.Y * ReferenceHeight);
    }

    /// <summary>
    /// A release with no drag in progress does nothing, so clicks on the bare canvas don't raise
    /// Changed.
    /// </summary>
    void DragEnd(object s,MouseButtonEventArgs e)
    {
        if (_dragTarget == null) return;
        _dragTarget = null;
        _canvas.ReleaseMouseCapture();
        _changed?.Invoke();
    }
}

/// <summary>Gives every TextBlock and TextBox without a tooltip of its own (or of an ancestor's,
/// for a TextBlock) a tooltip bound to its full text, which only opens when the text doesn't
/// fit.</summary>
internal static class TooltipBehavior
{
    /// <summary>
    /// Class handlers fire for every TextBlock and TextBox loaded or resized after this runs.
    /// Loaded and SizeChanged both call in, but once the binding has given ToolTip a value, later
    /// calls return at the first check.
    /// </summary>
    public static void Register()
    {
        EventManager.RegisterClassHandler(typeof(TextBlock), FrameworkElement.LoadedEvent,
            (RoutedEventHandler)((s, _) => Attach(s)));
        EventManager.RegisterClassHandler(typeof(TextBlock), FrameworkElement.SizeChangedEvent,
            (SizeChangedEventHandler)((s, _) => Attach(s)));
        EventManager.RegisterClassHandler(typeof(Controls.TextBox), FrameworkElement.LoadedEvent,
            (RoutedEventHandler)((s, _) => EditableClipHint(s)));
        EventManager.RegisterClassHandler(typeof(Controls.TextBox), FrameworkElement.SizeChangedEvent,
            (SizeChangedEventHandler)((s, _) => EditableClipHint(s)));
    }

    static void Attach(object? sender)
    {
        if (sender is not TextBlock block || block.ToolTip != null)
            return;
        // A TextBlock under any ancestor that has its own tooltip gets none, so the two tooltips
        // don't compete.
        for (DependencyObject? p = VisualTreeHelper.GetParent(block); p != null; p = VisualTreeHelper.GetParent(p))
            if (p is FrameworkElement fe && fe.ToolTip != null) return;
        block.SetBinding(FrameworkElement.ToolTipProperty, new Converters.Binding(StringTable.TextPropertyPath()) { Source = block });
        // The tooltip opens after one second and stays up for thirty.
        ToolTipService.SetInitialShowDelay(block, 1000);
        ToolTipService.SetBetweenShowDelay(block, 1000);
        ToolTipService.SetShowDuration(block, 30000);
        // Trimming is checked at opening time, so a later resize is honoured; marking the event
        // handled cancels the tooltip when the text fits.
        block.ToolTipOpening += (_, e) => { if (!IsTextTrimmed(block)) e.Handled = true; };
    }

    static void EditableClipHint(object? sender)
    {
        if (sender is not Controls.TextBox box || box.ToolTip != null)
            return;
        box.SetBinding(FrameworkElement.ToolTipProperty, new Converters.Binding(StringTable.TextPropertyPath()) { Source = box });
        ToolTipService.SetInitialShowDelay(box, 1000);
        ToolTipService.SetBetweenShowDelay(box, 1000);
        // The tooltip is cancelled when the scrollable extent fits within the viewport, with a
        // one-pixel tolerance in each direction. It therefore opens only when part of the text is
        // scrolled out of view.
        box.ToolTipOpening += (_, e) => e.Handled = box.ExtentWidth <= box.ViewportWidth + 1
            && box.ExtentHeight <= box.ViewportHeight + 1;
    }

    /// <summary>Whether the block's text is squeezed: it doesn't fit its own size (wrapped to its
    /// width where it wraps), or it reaches past the edge of an ancestor that clips to bounds. The
    /// ancestor measurement is transform-corrected.</summary>
    public static bool IsTextTrimmed(TextBlock block)
    {
        // An empty text, or a block that hasn't been laid out, never counts as trimmed.
        if (string.IsNullOrEmpty(block.Text) || block.ActualWidth <= 0)
            return false;
        // Measures the text with the block's own font, culture, flow direction and DPI; the brush
        // has no effect on size.
        var formatted = new Media.FormattedText(block.Text,
            System.Globalization.CultureInfo.CurrentCulture, block.FlowDirection,
            new Media.Typeface(block.FontFamily, block.FontStyle, block.FontWeight, block.FontStretch),
            block.FontSize, Brushes.Black, Media.VisualTreeHelper.GetDpi(block).PixelsPerDip);
        // For a wrapping block the measure is wrapped to its width, so overflow shows up as extra
        // height. The one-pixel slack absorbs rounding: with ActualWidth 100, a measured width of
        // 100.6 passes but 101.5 counts as trimmed.
        if (block.TextWrapping != TextWrapping.NoWrap)
            formatted.MaxTextWidth = Math.Max(1, block.ActualWidth);
        if (formatted.Width > block.ActualWidth + 1 || formatted.Height > block.ActualHeight + 1)
            return true;
        // Even a block big enough for its text counts as trimmed when its bounds, mapped into a
        // clipping ancestor's coordinates, reach more than one pixel past any edge of that
        // ancestor.
        for (DependencyObject? p = VisualTreeHelper.GetParent(block); p is Media.Visual; p = VisualTreeHelper.GetParent(p))
            if (p is FrameworkElement ancestor && ancestor.ClipToBounds && ancestor.ActualWidth > 0)
            {
                Rect r = ((Media.Visual)block).TransformToAncestor(ancestor)
                             .TransformBounds(new Rect(block.RenderSize));
                if (r.Left < -1 || r.Right > ancestor.ActualWidth + 1
                 || r.Top < -1 || r.Bottom > ancestor.ActualHeight + 1)
                    return true;
            }
        return false;
    }
}

/// <summary>Lays a viewer's scroll bars over its content as thin bars, and moves each bar into
/// the empty strip between the viewer and its bordered frame where nothing else sits there.</summary>
internal static class ScrollBarLayout
{
    /// <summary>
    /// Arrow is the bar thickness and Reach the widest strip that will be used. Gap sets where the
    /// bar sits inside the strip (see the margin below).
    /// </summary>
    const double Arrow = 10, Gap = 6, Reach = 40;
    /// <summary>
    /// Keys are held weakly, so an entry doesn't keep its viewer alive; the table only records that
    /// the viewer's SizeChanged is already hooked.
    /// </summary>
    static readonly ConditionalWeakTable<ScrollViewer, ScrollViewer> _managed = new();

    public static void Apply(ScrollViewer viewer)
    {
        // Builds the template first so the scroll bar parts can be found by name.
        viewer.ApplyTemplate();
        var v = viewer.Template?.FindName(StringTable.VerticalScrollBarPartName(), viewer) as ScrollBar;
        var h = viewer.Template?.FindName(StringTable.HorizontalScrollBarPartName(), viewer) as ScrollBar;
        // A vertical bar in the grid's last column collapses that column to zero width. The bar is
        // then spanned across every column above the content, so it overlays the content instead
        // of reserving space.
        if (v != null && VisualTreeHelper.GetParent(v) is Grid gv)
        {
            int col = Grid.GetColumn(v);
            if (col > 0 && col == gv.ColumnDefinitions.Count - 1)
                gv.ColumnDefinitions[col].Width = new GridLength(0);
            Grid.SetColumn(v, 0);
            Grid.SetColumnSpan(v, Math.Max(1, gv.ColumnDefinitions.Count));
            Panel.SetZIndex(v, 100);
            v.HorizontalAlignment = HorizontalAlignment.Right;
            v.MinWidth = 0;
            v.Width = Arrow;
            v.Margin = new Thickness(0);
            v.SetResourceReference(FrameworkElement.StyleProperty, StringTable.ThinVerticalScrollBarStyleKey());
            // Collapses any Rectangle placed directly in that template grid.
            HideRectangles(gv);
        }
        // The horizontal bar is always restyled and thinned. It is moved over the content only
        // when it is in the last row below the ScrollContentPresenter's row; otherwise it keeps
        // its own row.
        if (h != null)
        {
            h.SetResourceReference(FrameworkElement.StyleProperty, StringTable.ThinHorizontalScrollBarStyleKey());
            h.MinHeight = 0;
            h.Height = Arrow;
            if (VisualTreeHelper.GetParent(h) is Grid gh)
            {
                int row = Grid.GetRow(h);
                if (row > 0 && row == gh.RowDefinitions.Count - 1
                    && gh.Children.OfType<UIElement>().Any(e => e is ScrollContentPresenter && Grid.GetRow(e) < row))
                {
                    gh.RowDefinitions[row].Height = new GridLength(0);
                    Grid.SetRow(h, 0);
                    Grid.SetRowSpan(h, Math.Max(1, gh.RowDefinitions.Count));
                    Panel.SetZIndex(h, 100);
                    h.VerticalAlignment = VerticalAlignment.Bottom;
                    HideRectangles(gh);
                }
            }
            h.Margin = new Thickness(0);
        }
        if (v == null && h == null)
            return;
        // Repeated Apply calls restyle again but add no second handler; later layouts keep using
        // the bars found on the first call.
        if (_managed.TryGetValue(viewer, out _))
            return;
        _managed.Add(viewer, viewer);
        viewer.SizeChanged += (_, _) => ScheduleLayout(viewer, v, h);
        ScheduleLayout(viewer, v, h);
    }

    static void HideRectangles(Grid grid)
    {
        foreach (var shape in grid.Children.OfType<Shapes.Rectangle>())
            shape.Visibility = Visibility.Collapsed;
    }

    static void ScheduleLayout(ScrollViewer viewer, ScrollBar? v, ScrollBar? h)
    {
        // Deferred to Loaded priority so it runs after the layout pass, when sizes and transforms
        // reflect the new size.
        viewer.Dispatcher.BeginInvoke(new Action(() =>
        {
            if (v != null)
                ApplyVerticalBarGap(viewer, v);
            if (h != null)
                ApplyHorizontalBarGap(viewer, h);
        }), DispatcherPriority.Loaded);
    }

    /// <summary>Where an empty strip lies between the viewer and its frame's right border, moves
    /// the vertical bar into it; returns the strip's width, or 0.</summary>
    internal static double ApplyVerticalBarGap(ScrollViewer viewer, ScrollBar bar)
    {
        double w = 0;
        // Needs a loaded, measured viewer and a frame with a painted right border. Extra is the
        // distance from the viewer's right edge to the inner edge of that border. For example, a
        // frame 300 wide with a 1-pixel border and the viewer's right edge at 287 gives 12.
        if (viewer.IsLoaded && viewer.ActualWidth > 0 && FindFrame(viewer) is Border f0 && f0.ActualWidth > 0)
        {
            double right = ((Media.Visual)viewer).TransformToAncestor(f0).Transform(new Point(viewer.ActualWidth, 0)).X;
            double top = ((Media.Visual)viewer).TransformToAncestor(f0).Transform(new Point(0, 0)).Y;
            double extra = f0.ActualWidth - f0.BorderThickness.Right - right;
            if (extra > 0.5 && extra <= Reach && Clear(f0, viewer, right, extra, top, true)) w = extra;
        }
        // A negative right margin pushes the right-aligned bar into the strip. For a 12-pixel
        // strip the margin is -(6 + 10 - 6) = -10, so the 10-pixel bar fills the strip's first 10
        // pixels. With no usable strip the margin goes back to zero.
        var m = new Thickness(0, 0, w > 0 ? -(w / 2 + Arrow - Gap) : 0, 0);
        if (bar.Margin != m) bar.Margin = m;
        return w;
    }

    /// <summary>Where an empty strip lies between the viewer and its frame's bottom border, moves
    /// a bottom-aligned horizontal bar into it.</summary>
    static void ApplyHorizontalBarGap(ScrollViewer viewer, ScrollBar bar)
    {
        // A bar not aligned to the bottom is left where it is.
        if (bar.VerticalAlignment != VerticalAlignment.Bottom)
            return;
        double d = 0;
        if (viewer.IsLoaded && viewer.ActualHeight > 0 && FindFrame(viewer) is Border f1 && f1.ActualHeight > 0)
        {
            // The viewer's bottom-left corner in frame coordinates. Its Y gives the strip's start
            // and its X the starting point for the sample points.
            Point bottom = ((Media.Visual)viewer).TransformToAncestor(f1).Transform(new Point(0, viewer.ActualHeight));
            double extra = f1.ActualHeight - f1.BorderThickness.Bottom - bottom.Y;
            if (extra > 0.5 && extra <= Reach && Clear(f1, viewer, bottom.Y, extra, bottom.X, false)) d = extra;
        }
        var b = new Thickness(0, 0, 0, d > 0 ? -(d / 2 + Arrow - Gap) : 0);
        if (bar.Margin != b) bar.Margin = b;
    }

    /// <summary>The nearest ancestor Border (within 16 levels, stopping at the window) whose right
    /// border is actually painted.</summary>
    static Border? FindFrame(ScrollViewer viewer)
    {
        int guard = 0;
        // The walk stops after 16 ancestors or at the window, so a frame outside the window's
        // content is never chosen.
        for (DependencyObject? d = System.Windows.Media.VisualTreeHelper.GetParent(viewer); d is not null && guard < 16; d = System.Windows.Media.VisualTreeHelper.GetParent(d), guard++)
        {
            if (d is Window) return null;
            if (d is Border bdr && bdr.BorderThickness.Right > 0 && Painted(bdr.BorderBrush)) return bdr;
        }
        return null;

        // A missing brush or a fully transparent solid colour counts as unpainted; any other brush
        // counts as painted.
        static bool Painted(Media.Brush? brush) => brush is not null and not System.Windows.Media.SolidColorBrush { Color.A: 0 };
    }

    /// <summary>True when hit tests at sample points across the strip find nothing but the frame,
    /// the viewer or the viewer's content.</summary>
    static bool Clear(Visual frame, ScrollViewer viewer, double line, double extra, double lateral, bool vertical)
    {
        // Samples five points along the viewer's length, each at a quarter and three-quarters
        // across the strip: ten hit tests. A miss, the frame itself, an ancestor of the viewer or
        // anything inside the viewer leaves the strip clear. Any other element means the strip is
        // occupied.
        double[] fracs = [0.05, 0.3, 0.5, 0.7, 0.95];
        foreach (double depth in fracs)
        foreach (double side in new double[] { 0.25, 0.75 })
        {
            Point p = vertical
                ? new Point(line + extra * side, lateral + viewer.ActualHeight * depth)
                : new Point(lateral + viewer.ActualWidth * depth, line + extra * side);
            if (System.Windows.Media.VisualTreeHelper.HitTest(frame, p)?.VisualHit is not Visual hit || hit == frame) continue;
            if (hit.IsAncestorOf(viewer) || viewer.IsAncestorOf(hit)) continue;
            return false;
        }
        return true;
    }
}
