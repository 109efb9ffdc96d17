/*
 * Hosts a native window inside WPF, sizes the child windows it contains to a zoomed and panned
 * rectangle, and turns their mouse notifications into events raised on the WPF thread. WndProc
 * reads WM_COMMAND, WM_MOUSEWHEEL, WM_LBUTTONDBLCLK and WM_PARENTNOTIFY, then queues the event
 * raising through Dispatcher.BeginInvoke. A left press starts PanTimer, which polls the button and
 * cursor and either raises Panned deltas while zoomed or raises DragRequested once. A right press
 * starts MenuPollTimer, which raises ContextRequested after release. Zoom state feeds ChildBounds,
 * and the HoldingChildSize and ResizingWindow flags defer refitting until their End methods
 * resync.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Localization;
using Playback;
using Support;

namespace App.Licensing;

/// <summary>
/// Hosts a Win32 surface inside WPF and forwards the pointer input of its child windows as events.
/// </summary>
internal sealed class ViewportSurface : HwndHost
{
    private const uint SurfaceStyle = 0x56000104;
    private const uint GwChild = 5;
    private const uint GwHwndNext = 2;
    private const uint SwpFitChild = 0x6214;
    private const uint SwpRaise = 0x13;
    private const int SwShow = 5;
    private const int SwHide = 0;
    private const int WmWindowPosChanging = 0x46;
    private const int WmEraseBackground = 0x14;
    private const int WmCommand = 0x111;
    private const int WmMouseWheel = 0x20A;
    private const int WmLButtonDown = 0x201;
    private const int WmLButtonDblClk = 0x203;
    private const int WmRButtonDown = 0x204;
    private const int WmRButtonDblClk = 0x206;
    private const int WmParentNotify = 0x210;
    private const int VkLButton = 1;
    private const int VkRButton = 2;
    private const int DownBit = 0x8000;
    private const int SmCxDoubleClick = 36;
    private const int SmCyDoubleClick = 37;
    private const int BlackBrush = 4;

    /// <summary>
    /// Handle created in BuildWindowCore; it is zero before creation and after DestroyWindowCore,
    /// and most members return early on zero.
    /// </summary>
    private nint hwnd;
    /// <summary>
    /// Zoom factor applied to the child size; ApplyZoomPan keeps it at 1 or above, and at 1
    /// ChildBounds makes the child exactly fill the host.
    /// </summary>
    private double PixelWidthSaved = 1;
    /// <summary>
    /// Fractions of the scaled child size by which the child is shifted left and up; ApplyZoomPan
    /// forces both to 0 when the scale is 1.
    /// </summary>
    private double PanX;
    private double PanY;
    /// <summary>
    /// Set once a left drag passes the system drag distance while zoomed; cleared on release or
    /// when zoom returns to 1.
    /// </summary>
    private bool Panning;
    private bool ResizingWindow;
    /// <summary>
    /// Screen coordinates of the last cursor position seen during a pan, used to compute per-tick
    /// deltas.
    /// </summary>
    private NativePoint PanLast;
    private NativePoint PanStart;
    /// <summary>
    /// Both timers poll every 30 ms with GetAsyncKeyState to detect button release, since only
    /// button-down notifications reach WndProc.
    /// </summary>
    private readonly DispatcherTimer PanTimer = new() { Interval = TimeSpan.FromMilliseconds(30) };
    private readonly DispatcherTimer MenuPollTimer = new() { Interval = TimeSpan.FromMilliseconds(30) };
    /// <summary>
    /// Far-past start value so the first left press can never count as the second half of a double
    /// click.
    /// </summary>
    private long LastDownMs = -1L << 62;
    private int LastDownX;
    private int LastDownY;

    public nint SurfaceHandle => hwnd;
    public double BottomRadius { get; set; }
    public event Action<int, int>? PixelSizeChanged;
    public event Action? Clicked;
    public event Action? DoubleClicked;
    public event Action? ContextRequested;
    public event Action? PointerActivity;
    public event Action? DragRequested;
    public event Action<int, double, double>? Wheel;
    public event Action<double, double>? Panned;
    internal bool Zoomed { get; set; }

    public ViewportSurface()
    {
        PanTimer.Tick += PanPoll;
        MenuPollTimer.Tick += VerifyMenu;
    }

    /// <summary>
    /// Width and height are at least 1 because ActualWidth and ActualHeight can be 0 before layout;
    /// a zero handle throws instead of being returned to HwndHost.
    /// </summary>
    protected override HandleRef BuildWindowCore(HandleRef parent)
    {
        hwnd = CreateWindowEx(
            0, StringTable.SurfaceClassName(), StringTable.StringAt2(),
            SurfaceStyle,
            0, 0, Math.Max(1, (int)ActualWidth), Math.Max(1, (int)ActualHeight),
            parent.Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        if (hwnd == IntPtr.Zero)
            throw new InvalidOperationException(StringTable.WindowCreateFailedMessage());
        return new(this, hwnd);
    }

    protected override void DestroyWindowCore(HandleRef hwnd)
    {
        // Timers stop first so no later tick works with a destroyed handle.
        PanTimer.Stop();
        MenuPollTimer.Stop();
        if (hwnd.Handle != IntPtr.Zero) DestroyWindow(hwnd.Handle);
        this.hwnd = IntPtr.Zero;
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo info)
    {
        base.OnRenderSizeChanged(info);
        if (hwnd == IntPtr.Zero) return;
        var pixels = GetDeviceSize();
        var (w, h) = pixels;
        // The rounded region and PixelSizeChanged still follow every size change even when child
        // refitting is deferred.
        if (!HoldingChildSize && !ResizingWindow) FitChildren(w, h);
        // BottomRadius is in device-independent units, so it is scaled by the horizontal DPI
        // factor; radius 8 at 150% becomes 12 pixels.
        NativeWindowRegions.ApplyRoundRegion(hwnd, w, h, BottomRadius * VisualTreeHelper.GetDpi(this).DpiScaleX);
        PixelSizeChanged?.Invoke(w, h);
    }

    private void FitChildren(int hostWidth, int hostHeight)
    {
        var (x, y, w, h) = ChildBounds(hostWidth, hostHeight);
        // GW_CHILD yields the first child and GW_HWNDNEXT each following sibling, so every direct
        // child gets the same bounds.
        for (nint child = GetWindow(hwnd, GwChild); child != IntPtr.Zero; child = GetWindow(child, GwHwndNext))
            SetWindowPos(child, IntPtr.Zero, x, y, w, h, SwpFitChild);
    }

    private (int X, int Y, int Width, int Height) ChildBounds(int hostWidth, int hostHeight)
    {
        // Example: host 1000x500, scale 2, pan 0.25 and 0.1 gives scale min(2, 16.384) = 2, size
        // 2000x1000, origin (-500, -100). The 16384 cap means a 2000-pixel host at scale 10 uses
        // 8.192.
        if (PixelWidthSaved <= 1) return (0, 0, hostWidth, hostHeight);
        var scale = Math.Min(PixelWidthSaved, 16384.0 / Math.Max(hostWidth, hostHeight));
        var width = (int)Math.Round(hostWidth * scale);
        var height = (int)Math.Round(hostHeight * scale);
        return (-(int)Math.Round(PanX * width), -(int)Math.Round(PanY * height), width, height);
    }

    /// <summary>
    /// Reports the scaled child size from current state without touching any window.
    /// </summary>
    internal (int Width, int Height) GetContentSize()
    {
        var (hostWidth, hostHeight) = GetDeviceSize();
        var (_, _, width, height) = ChildBounds(hostWidth, hostHeight);
        return (width, height);
    }

    /// <summary>
    /// Returns false only when the clamped values match the stored ones; returns true whenever
    /// state changed, even if refitting is deferred. A scale of 0.5 becomes 1 with both pans reset
    /// to 0.
    /// </summary>
    internal bool ApplyZoomPan(double scale, double panX, double panY)
    {
        scale = Math.Max(1.0, scale);
        panX = scale > 1.0 ? panX : 0.0;
        panY = scale > 1.0 ? panY : 0.0;
        if (scale == PixelWidthSaved && panX == PanX && panY == PanY) return false;
        PixelWidthSaved = scale;
        PanX = panX;
        PanY = panY;
        if (PixelWidthSaved <= 1.0) Panning = false;
        // Deferred values are applied later by OnRenderSizeChanged or by the End methods through
        // SyncChildWindowSize.
        if (hwnd == IntPtr.Zero || HoldingChildSize || ResizingWindow) return true;
        var (w, h) = GetDeviceSize();
        FitChildren(w, h);
        return true;
    }

    /// <summary>
    /// While true, size and zoom changes leave the children where they are; ending the hold resyncs
    /// unless a window resize is still in progress.
    /// </summary>
    internal bool HoldingChildSize { get; private set; }
    internal void BeginHoldingChildSize() => HoldingChildSize = true;
    internal void EndHoldingChildSize()
    {
        HoldingChildSize = false;
        if (!ResizingWindow) SyncChildWindowSize();
    }

    internal bool WindowResizing => ResizingWindow;
    internal void BeginWindowResize() => ResizingWindow = true;
    /// <summary>
    /// Calling without a matching Begin does nothing; otherwise the children resync and the host is
    /// invalidated with erase so it repaints at its new size.
    /// </summary>
    internal void EndWindowResize()
    {
        if (!ResizingWindow) return;
        ResizingWindow = false;
        if (!HoldingChildSize) SyncChildWindowSize();
        if (hwnd != IntPtr.Zero)
            InvalidateRect(hwnd, IntPtr.Zero, true);
    }

    /// <summary>
    /// Only the first child's client size is compared with the expected size, and all children are
    /// refitted only on a mismatch.
    /// </summary>
    internal void SyncChildWindowSize()
    {
        if (hwnd == IntPtr.Zero || ResizingWindow) return;
        var child = GetWindow(hwnd, GwChild);
        if (child == IntPtr.Zero || !GetClientRect(child, out var bounds)) return;
        var (hostWidth, hostHeight) = GetDeviceSize();
        var (_, _, width, height) = ChildBounds(hostWidth, hostHeight);
        if (bounds.Right - bounds.Left != width || bounds.Bottom - bounds.Top != height) FitChildren(hostWidth, hostHeight);
    }

    /// <summary>
    /// Converts the WPF size to device pixels with the composition target transform, or identity
    /// when not yet in a presentation source; 800 units at 125% gives 1000. Each side is clamped to
    /// 1 through 16384.
    /// </summary>
    public (int Width, int Height) GetDeviceSize()
    {
        var m = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformToDevice ?? Matrix.Identity;
        return (
            Math.Clamp((int)Math.Round(Math.Max(1, ActualWidth) * m.M11), 1, 16384),
            Math.Clamp((int)Math.Round(Math.Max(1, ActualHeight) * m.M22), 1, 16384));
    }

    public void ShowChild(bool active, bool bringToTop = true)
    {
        if (hwnd == IntPtr.Zero) return;
        // Showing is skipped while the WPF element is hidden, but hiding always goes through.
        if (active && !IsVisible) return;
        ShowWindow(hwnd, active ? SwShow : SwHide);
        // IntPtr.Zero is HWND_TOP and 1 is HWND_BOTTOM, so bringToTop picks the host's z-order
        // position.
        if (active) SetWindowPos(hwnd, bringToTop ? IntPtr.Zero : new nint(1), 0, 0, 0, 0, SwpRaise);
    }

    protected override nint WndProc(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        // The base handler runs first, then WindowFrameNative.MarkNonClientFlag acts on the
        // WINDOWPOS data at lParam.
        if (message == WmWindowPosChanging)
        {
            var result = base.WndProc(hwnd, message, wParam, lParam, ref handled);
            WindowFrameNative.MarkNonClientFlag(lParam);
            return result;
        }
        // During a window resize the background is filled with the stock black brush, and
        // returning 1 reports it as erased.
        if (message == WmEraseBackground && ResizingWindow && wParam != IntPtr.Zero &&
            GetClientRect(hwnd, out var frame))
        {
            FillRect(wParam, ref frame, GetStockObject(BlackBrush));
            handled = true;
            return new(1);
        }

        // WindowFrameNative sees the remaining messages first; anything it handles ends here.
        var frameResult = WindowFrameNative.HandleWindowMessage(hwnd, message, wParam, lParam, ref handled);
        if (handled) return frameResult;

        // Only commands whose lParam is a descendant window count. The notification code is the
        // high word of wParam: 1 raises DoubleClicked, 0 raises Clicked, and any other code raises
        // only PointerActivity.
        if (message == WmCommand && lParam != IntPtr.Zero && IsChild(hwnd, lParam))
        {
            var code = (wParam.ToInt64() >> 16) & 0xffff;
            handled = true;
            Dispatcher.BeginInvoke(() =>
            {
                PointerActivity?.Invoke();
                if (code == 1)
                    DoubleClicked?.Invoke();
                else if (code == 0)
                    Clicked?.Invoke();
            });
            return IntPtr.Zero;
        }
        if (message == WmMouseWheel)
        {
            // The wheel delta is the signed high word; lParam holds signed 16-bit screen
            // coordinates, negative on monitors left of or above the primary. After conversion to
            // client coordinates they are normalized, so x 250 in a 1000-pixel width gives 0.25.
            var delta = (short)((wParam.ToInt64() >> 16) & 0xffff);
            var point = new NativePoint
            {
                X = (short)(lParam.ToInt64() & 0xffff),
                Y = (short)((lParam.ToInt64() >> 16) & 0xffff)
            };
            ScreenToClient(hwnd, ref point);
            var (width, height) = GetDeviceSize();
            handled = true;
            Dispatcher.BeginInvoke(() => Wheel?.Invoke(delta, (double)point.X / width, (double)point.Y / height));
            return IntPtr.Zero;
        }
        if (message == WmLButtonDblClk)
        {
            handled = true;
            Dispatcher.BeginInvoke(ForwardDouble);
            return IntPtr.Zero;
        }
        if (message == WmParentNotify)
        {
            // The low word of wParam is the child's mouse message. WM_LBUTTONDOWN and the range
            // WM_LBUTTONDBLCLK through WM_RBUTTONDBLCLK are accepted; accepted values with no
            // branch below raise only PointerActivity.
            var notified = (int)(wParam.ToInt64() & 0xffff);
            if (notified != WmLButtonDown && (notified < WmLButtonDblClk || notified > WmRButtonDblClk))
                return base.WndProc(hwnd, message, wParam, lParam, ref handled);
            var doubleClick = false;
            if (notified == WmLButtonDown)
            {
                // Double clicks are detected here from message time and position: within
                // GetDoubleClickTime and half the double-click rectangle on each axis. After a
                // match the stored time resets, so a third press starts a new pair.
                long time = (uint)MessageTime();
                var x = (short)(lParam.ToInt64() & 0xffff);
                var y = (short)((lParam.ToInt64() >> 16) & 0xffff);
                doubleClick = time - LastDownMs >= 0 && time - LastDownMs <= DoubleClickTime() &&
                    Math.Abs(x - LastDownX) <= Metric(SmCxDoubleClick) / 2 &&
                    Math.Abs(y - LastDownY) <= Metric(SmCyDoubleClick) / 2;
                LastDownMs = doubleClick ? -1L << 62 : time;
                LastDownX = x;
                LastDownY = y;
            }
            Dispatcher.BeginInvoke(() =>
            {
                PointerActivity?.Invoke();
                if (notified == WmLButtonDown)
                {
                    if (doubleClick) DoubleClicked?.Invoke();
                    else Clicked?.Invoke();
                    // PanStart is the cursor position when the queued handler runs, and polling
                    // starts only if that position was read.
                    if (GetCursorPos(out PanStart))
                        PanTimer.Start();
                }
                else if (notified == WmLButtonDblClk)
                    DoubleClicked?.Invoke();
                else if (notified == WmRButtonDown)
                    MenuPollTimer.Start();
            });
        }
        // Parent notifications are passed on to the base handler even after events were queued.
        return base.WndProc(hwnd, message, wParam, lParam, ref handled);
    }

    /// <summary>
    /// Returns null when the host or its first child does not exist or the client rectangle cannot
    /// be read.
    /// </summary>
    internal (int Width, int Height)? GetChildSize()
    {
        var child = hwnd == IntPtr.Zero ? IntPtr.Zero : GetWindow(hwnd, GwChild);
        if (child == IntPtr.Zero || !GetClientRect(child, out var area)) return null;
        return (area.Right - area.Left, area.Bottom - area.Top);
    }

    /// <summary>
    /// Returns the host window's screen rectangle, not the child's, and only while the host is
    /// visible.
    /// </summary>
    internal Rect? GetChildBounds() =>
        hwnd != IntPtr.Zero && IsWindowVisible(hwnd) && GetWindowRect(hwnd, out var area)
            ? new Rect(area.Left, area.Top, area.Right - area.Left, area.Bottom - area.Top)
            : null;

    private void PanPoll(object? sender, EventArgs args)
    {
        // Releasing the left button ends both the poll and any pan.
        if ((KeyDown(VkLButton) & DownBit) == 0)
        {
            PanTimer.Stop();
            Panning = false;
            return;
        }
        if (!GetCursorPos(out var now))
        {
            PanTimer.Stop();
            return;
        }
        if (Panning)
        {
            var (width, height) = GetDeviceSize();
            if ((now.X != PanLast.X || now.Y != PanLast.Y))
                Panned?.Invoke((double)(now.X - PanLast.X) / width, (double)(now.Y - PanLast.Y) / height);
            PanLast = now;
            return;
        }
        // Both axes must stay under the system drag distances to keep waiting; exceeding either
        // one decides between panning and dragging.
        if (Math.Abs(now.X - PanStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(now.Y - PanStart.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        // Zoomed enables panning even at scale 1.
        if (PixelWidthSaved > 1 || Zoomed)
        {
            Panning = true;
            PanLast = now;
            return;
        }
        // Without zoom, a drag is handed off once through DragRequested and polling stops.
        PanTimer.Stop();
        DragRequested?.Invoke();
    }

    private void VerifyMenu(object? sender, EventArgs args)
    {
        // Polling continues while the right button is down, so the context request fires only
        // after release.
        if ((KeyDown(VkRButton) & DownBit) != 0) return;
        MenuPollTimer.Stop();
        ContextRequested?.Invoke();
    }

    /// <summary>
    /// Handles WM_LBUTTONDBLCLK sent to the host window itself.
    /// </summary>
    private void ForwardDouble()
    {
        PointerActivity?.Invoke();
        DoubleClicked?.Invoke();
    }

    /// <summary>
    /// Sequential int fields, laid out like the Win32 POINT structure, for use with the cursor and
    /// coordinate functions.
    /// </summary>
    private struct NativePoint
    {
        internal int X;
        internal int Y;
    }

    /// <summary>
    /// Laid out like the Win32 RECT structure; Right and Bottom are edges, so width is Right minus
    /// Left.
    /// </summary>
    private struct NativeRect
    {
        internal int Left;
        internal int Top;
        internal int Right;
        internal int Bottom;
    }

    [DllImport("user32.dll", EntryPoint = "CreateWindowEx", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateWindowEx(uint exStyle, string ClassName, string title, uint style,
        int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);
    [DllImport("user32.dll", EntryPoint = "DestroyWindow")]
    private static extern bool DestroyWindow(nint hwnd);
    [DllImport("user32.dll", EntryPoint = "ShowWindow")]
    private static extern bool ShowWindow(nint hwnd, int command);
    [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
    private static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int width, int height, uint flags);
    [DllImport("user32.dll", EntryPoint = "SendMessage")]
    private static extern nint SendMessage(nint hwnd, uint message, nint wParam, nint lParam);
    /// <summary>
    /// The high bit of the returned value, tested with DownBit, is set while the key is currently
    /// down.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetAsyncKeyState")]
    private static extern short KeyDown(int key);
    [DllImport("user32.dll", EntryPoint = "GetDoubleClickTime")]
    private static extern uint DoubleClickTime();
    /// <summary>
    /// Returns the time of the message being processed; widening it through uint keeps it
    /// non-negative when the tick count wraps past the signed range.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetMessageTime")]
    private static extern int MessageTime();
    [DllImport("user32.dll", EntryPoint = "GetSystemMetrics")]
    private static extern int Metric(int index);
    [DllImport("user32.dll", EntryPoint = "IsChild")]
    private static extern bool IsChild(nint parent, nint child);
    [DllImport("user32.dll", EntryPoint = "GetCursorPos")]
    private static extern bool GetCursorPos(out NativePoint point);
    [DllImport("user32.dll", EntryPoint = "ScreenToClient")]
    private static extern bool ScreenToClient(nint hwnd, ref NativePoint point);
    [DllImport("user32.dll", EntryPoint = "GetClientRect")]
    private static extern bool GetClientRect(nint hwnd, out NativeRect area);
    [DllImport("user32.dll", EntryPoint = "GetWindowRect")]
    private static extern bool GetWindowRect(nint hwnd, out NativeRect area);
    [DllImport("user32.dll", EntryPoint = "IsWindowVisible")]
    private static extern bool IsWindowVisible(nint hwnd);
    [DllImport("user32.dll", EntryPoint = "GetWindow")]
    private static extern nint GetWindow(nint hwnd, uint relation);
    [DllImport("user32.dll", EntryPoint = "FillRect")]
    private static extern int FillRect(nint hdc, ref NativeRect rect, nint brush);
    [DllImport("user32.dll", EntryPoint = "InvalidateRect")]
    private static extern bool InvalidateRect(nint hwnd, nint rect, bool erase);
    [DllImport("gdi32.dll", EntryPoint = "GetStockObject")]
    private static extern nint GetStockObject(int index);
}
