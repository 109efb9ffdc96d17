/*
 * Draws a camera tile's rule marks and captions in a popup laid over the tile, which mouse input
 * passes through. Show loads the marks into the RuleIndicator, sizes it to the tile, hooks the
 * owner window's move and close events, and opens the popup. When the popup opens, its native
 * window gets transparent and layered extended styles and leaves the topmost band. Owner moves
 * nudge the popup back into place, and closing the owner clears it.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using D;
using Playback;

namespace App.Charting;

internal sealed class TileHoverPopup
{
    /// <summary>
    /// These are Win32 values: the extended-style index, the transparent and layered styles, and
    /// 0x13 as no-size (1) plus no-move (2) plus no-activate (0x10).
    /// </summary>
    private const int ExtendedStyleIndex = -20;
    private const int TransparentStyle = 0x20;
    private const int LayeredStyle = 0x80000;
    private const uint NoSizeMoveActivate = 0x13;
    private static readonly IntPtr NotTopmost = new(-2);

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr handle, int index);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr handle, int index, int style);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr handle, IntPtr after, int x, int y, int cx, int cy, uint flags);

    private readonly CameraTile _tile;
    private readonly Popup _popup;
    private readonly RuleIndicator _visual = new();
    private Window? _owner;

    public TileHoverPopup(CameraTile tile)
    {
        _tile = tile;
        // StaysOpen keeps outside clicks from closing the popup. Hit testing and focus are off, so
        // it never takes input itself.
        _popup = new()
        {
            Placement = PlacementMode.Relative,
            AllowsTransparency = true,
            StaysOpen = true,
            IsHitTestVisible = false,
            Focusable = false,
            Child = _visual
        };
        // The native styles are applied on each opening, once the popup's window exists.
        _popup.Opened += OnOpened;
    }

    /// <summary>
    /// Shows the marks (a line where the flag is set, else an area, in points relative to the
    /// picture) with the captions over the whole tile, in the click-through popup; it follows the
    /// owner window while open and closes with it.
    /// </summary>
    public void Show(IReadOnlyList<(bool, IReadOnlyList<NormalizedPoint>)> rules, IReadOnlyList<string> captions)
    {
        _visual.Rules = rules;
        _visual.Captions = captions;
        // The visual takes the tile's size as it is at this Show.
        _visual.Width = _tile.ActualWidth;
        _visual.Height = _tile.ActualHeight;
        _visual.InvalidateVisual();
        Window? owner = Window.GetWindow(_tile);
        // Handlers are moved only when the owner changes, so repeated Show calls never subscribe
        // twice.
        if (!ReferenceEquals(owner, _owner))
        {
            if (_owner != null)
            {
                _owner.LocationChanged -= OnOwnerMoved;
                _owner.Closed -= OnOwnerClosed;
            }
            _owner = owner;
            if (_owner != null)
            {
                _owner.LocationChanged += OnOwnerMoved;
                _owner.Closed += OnOwnerClosed;
            }
        }
        // Relative placement with zero offsets puts the popup on the tile's top-left corner.
        _popup.PlacementTarget = _tile;
        _popup.IsOpen = true;
    }

    private void OnOwnerClosed(object? sender, EventArgs e) => Clear();

    /// <summary>
    /// Unlike Clear, this keeps the marks and captions.
    /// </summary>
    public void Hide()
    {
        if (_popup.IsOpen)
            _popup.IsOpen = false;
    }

    /// <summary>Drops the marks and captions shown and hides the popup.</summary>
    public void Clear()
    {
        _visual.Rules = Array.Empty<(bool, IReadOnlyList<NormalizedPoint>)>();
        _visual.Captions = Array.Empty<string>();
        Hide();
    }

    private void OnOwnerMoved(object? sender, EventArgs _)
    {
        if (_popup.IsOpen)
            Nudge();
    }

    // Moving the offset back and forth makes the popup reposition itself
    private void Nudge()
    {
        // The popup recomputes its position when the offset changes, and the net change is zero.
        _popup.HorizontalOffset += 0.01;
        _popup.HorizontalOffset -= 0.01;
    }

    // Lets mouse input pass through the popup window and drops it from the topmost band without activating it
    private void MakeClickThrough()
    {
        // Without an HwndSource there is no window yet, so nothing is changed.
        if (PresentationSource.FromVisual(_visual) is not HwndSource source)
            return;

        // The new bits are ORed into the existing extended style, so the styles already set are
        // kept.
        SetWindowLong(source.Handle, ExtendedStyleIndex, GetWindowLong(source.Handle, ExtendedStyleIndex) | TransparentStyle | LayeredStyle);
        SetWindowPos(source.Handle, NotTopmost, 0, 0, 0, 0, NoSizeMoveActivate);
    }

    private void OnOpened(object? _, EventArgs __) => MakeClickThrough();

    private sealed class RuleIndicator : FrameworkElement
    {
        public IReadOnlyList<(bool, IReadOnlyList<NormalizedPoint>)> Rules { get; set; }

        public IReadOnlyList<string> Captions { get; set; }

        private static Brush Frozen(Color color)
        {
            var brush = new SolidColorBrush(color);

            brush.Freeze();

            return brush;
        }

        /// <summary>
        /// Lines use Walk, area outlines use Flow with the translucent Step fill, and captions are
        /// drawn in Low on a Back band.
        /// </summary>
        private static readonly Brush Walk = Frozen(Color.FromRgb(255, 214, 0));
        private static readonly Brush Forbid = Frozen(Color.FromRgb(240, 64, 72));
        private static readonly Brush Low = Frozen(Color.FromArgb(150, 255, 255, 255));
        private static readonly Brush Back = Frozen(Color.FromArgb(170, 0, 0, 0));
        private static readonly Brush Flow = Frozen(Color.FromRgb(40, 220, 110));
        private static readonly Brush Step = Frozen(Color.FromArgb(46, 40, 220, 110));

        /// <summary>
        /// Areas are filled lightly and outlined, lines are drawn as lines; the captions stand one
        /// under the other in the top left corner on a dark band.
        /// </summary>
        protected override void OnRender(DrawingContext drawing)
        {
            foreach ((bool isLine, IReadOnlyList<NormalizedPoint> points) in Rules ?? [])
            {
                // A shape needs at least two points; shapes with fewer are skipped.
                if (points.Count < 2)
                    continue;
                var geometry = new StreamGeometry();
                using (StreamGeometryContext context = geometry.Open())
                {
                    // Points are scaled by the actual size: (0.5, 0.25) on a 400×200 tile lands at
                    // (200, 50). Lines start an open, unfilled figure, and areas a closed, filled
                    // one.
                    context.BeginFigure(new Point(points[0].X * ActualWidth, points[0].Y * ActualHeight), !isLine, !isLine);
                    for (int i = 1; i < points.Count; i++)
                        context.LineTo(new Point(points[i].X * ActualWidth, points[i].Y * ActualHeight), true, true);
                }
                geometry.Freeze();
                // Lines are 3 wide with no fill; areas have a 2-wide outline over the light fill.
                drawing.DrawGeometry(isLine ? null : Step, new Pen(isLine ? Walk : Flow, isLine ? 3 : 2), geometry);
            }
            // Each band starts 4 from the left and is 8 wider and 4 taller than its text. With
            // 16-high text, the band spans 4 to 24 and the next starts at 26.
            double top = 4;
            foreach (string caption in Captions ?? [])
            {
                var text = new FormattedText(caption, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                    new Typeface(SystemFonts.MessageFontFamily, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal),
                    12, Low, VisualTreeHelper.GetDpi(this).PixelsPerDip);
                drawing.DrawRectangle(Back, null, new Rect(4, top, text.Width + 8, text.Height + 4));
                drawing.DrawText(text, new Point(8, top + 2));
                top += text.Height + 6;
            }
        }
    }
}
