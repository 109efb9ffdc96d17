using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace Support;

/// <summary>
/// 글로벌(모든 ScrollViewer / 모든 창) 마우스 휠 스크롤 전파 핸들러.
/// - 세로 스크롤이 불가능하면 휠을 가로 스크롤로 변환, Shift 를 누르면 항상 가로 스크롤 시도
/// - 내부 ScrollViewer 가 더 이상 세로로 움직일 수 없으면 휠 이벤트를 부모 ScrollViewer 로 전달
/// - WM_MOUSEHWHEEL(Touchpad 가로 스크롤, 휠 tilt) 을 가로 스크롤로 처리
/// </summary>
internal static class WheelScroller {
    #region 글로벌 가로/세로 스크롤 전파

    private static readonly HashSet<HwndSource> _attachedHwndSources = new();

    /// <summary>OnStartup 시 호출 — 모든 ScrollViewer 에 MouseWheel 클래스 핸들러를 등록하고,
    /// 모든 Window 의 SizeChanged/Loaded 시점에 WM_MOUSEHWHEEL 처리용 WndProc 훅을 등록.</summary>
    internal static void Register() {
        EventManager.RegisterClassHandler(typeof(ScrollViewer),
            UIElement.MouseWheelEvent, new MouseWheelEventHandler(OnGlobalMouseWheel));
        // 모든 Window 에 WM_MOUSEHWHEEL 훅 등록
        EventManager.RegisterClassHandler(typeof(Window),
            FrameworkElement.SizeChangedEvent, new SizeChangedEventHandler(
                (s, _) => AttachToWindowHwnd(s)));
        EventManager.RegisterClassHandler(typeof(Window),
            FrameworkElement.LoadedEvent, new RoutedEventHandler(
                (s, _) => AttachToWindowHwnd(s)));
    } // Register

    // WM_MOUSEHWHEEL (0x020E) — Touchpad 가로 스크롤, 휠 tilt 입력.
    private const int WM_MOUSEHWHEEL = 0x020E;

    // Window SizeChanged/Loaded 시점에 WndProc 훅 1회 부착 (HwndSource 중복 attach 방지)
    private static void AttachToWindowHwnd(object sender) {
        if (sender is Window w) {
            var src = PresentationSource.FromVisual(w) as HwndSource;
            // Loaded and SizeChanged can both fire many times for one window. HashSet.Add returns
            // false for a source already seen, so each window gets exactly one hook.
            if (src != null && _attachedHwndSources.Add(src)) {
                src.AddHook((nint hwnd, int msg, nint wParam, nint lParam, ref bool handled) =>
                    WndProc(src, hwnd, msg, wParam, lParam, ref handled));
            }
        }
    } // AttachToWindowHwnd

    // WNDPROC — WM_MOUSEHWHEEL 위치를 hit-test 해서 그 아래 ScrollViewer 의 HorizontalOffset 조정.
    private static nint WndProc(HwndSource src, nint hwnd, int msg, nint wParam, nint lParam, ref bool handled) {
        if (msg != WM_MOUSEHWHEEL || src.RootVisual is not UIElement root)
            return nint.Zero;

        // The high word of wParam is a signed wheel delta, so it must be cast to short. Without
        // the cast, a leftward tilt would read as a large positive value.
        short delta = (short)((wParam.ToInt64() >> 16) & 0xFFFF);
        // lParam holds screen coordinates as signed 16-bit words. The short casts keep negative
        // positions on monitors left of or above the primary display.
        Point p = root.PointFromScreen(new Point(
            (short)(lParam.ToInt64() & 0xFFFF),
            (short)((lParam.ToInt64() >> 16) & 0xFFFF)));

        var target = root.InputHitTest(p) as DependencyObject;
        // A positive tilt delta means scrolling right, which is the offset-increase direction.
        if (target != null && TryHorizontalScroll(target, delta > 0, delta)) {
            // Marking the message handled only when something scrolled lets unconsumed tilt
            // messages reach the default window procedure.
            handled = true;
        }
        return nint.Zero;
    } // WndProc

    private static void OnGlobalMouseWheel(object sender, MouseWheelEventArgs e) {
        // Skipping handled events keeps a single wheel notch from being processed twice, because
        // forwarded events re-enter this class handler on the parent.
        if (e.Handled) return;
        if (sender is not ScrollViewer scrollViewer || e.Delta == 0) return;

        // 1) Shift 이거나 세로로 움직일 수 있는 ScrollViewer 가 없으면 가로 스크롤 시도
        bool shiftPressed = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        // Without Shift, sideways scrolling is tried only when this viewer and every ancestor
        // viewer are unable to move vertically in the wheel's direction.
        if (shiftPressed || scrollViewer.ScrollableHeight <= 0 &&
            !AncestorScrollViewers(scrollViewer).Any(sv => CanScrollVertically(sv, e.Delta > 0))) {
            // 가로 ScrollViewer 탐색을 원래 타겟 DependencyObject 부터 시작
            var original = e.OriginalSource as DependencyObject ?? scrollViewer;
            // Wheel delta is positive when the wheel rolls away from the user, so the direction is
            // inverted here: rolling away scrolls left and rolling toward scrolls right. The
            // tilt-wheel path passes delta > 0 instead.
            if (TryHorizontalScroll(original, e.Delta < 0, e.Delta)) {
                e.Handled = true; return;
            }
            // With Shift held, a failed horizontal attempt falls through to nothing, so no
            // vertical scroll happens either.
            if (shiftPressed)
                return;
        }

        // 2) 자기 자신이 세로로 움직일 수 있으면 기본 처리에 맡김
        if (CanScrollVertically(scrollViewer, e.Delta > 0)) return;

        // 3) 세로로 움직일 수 있는 가장 가까운 부모 ScrollViewer 로 휠 이벤트 전달
        for (var parent = FindEnclosingScrollViewer(scrollViewer); parent != null; parent = FindEnclosingScrollViewer(parent)) {
            if (CanScrollVertically(parent, e.Delta > 0)) {
                e.Handled = true;
                // A new event is raised on the parent because the original args are already
                // handled. Delta is kept so the parent scrolls the same distance.
                parent.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta) {
                    RoutedEvent = UIElement.MouseWheelEvent,
                    Source = parent
                });
                return;
            }
        }
    } // OnGlobalMouseWheel

    #endregion

    #region 유틸 — ScrollViewer 탐색

    /// <summary>주어진 DependencyObject(자기 자신 포함)에서 부모 방향으로 가로 스크롤 가능한 첫 ScrollViewer 를 찾아 스크롤.</summary>
    private static bool TryHorizontalScroll(DependencyObject origin, bool isUp, int delta) {
        DependencyObject current = origin;
        while (current != null) {
            if (current is ScrollViewer sv && CanScrollHorizontally(sv, isUp)) {
                // Each 120-unit notch moves 48 pixels, so a delta of -240 shifts the offset by 96
                // pixels. Only the magnitude of delta is used, and isUp supplies the sign.
                var offset = sv.HorizontalOffset + (System.Math.Abs(delta) / 120.0 * 48.0) * (isUp ? 1 : -1);
                sv.ScrollToHorizontalOffset(offset);
                return true;
            }
            // Visual 은 VisualTreeHelper, 비-Visual 은 LogicalTreeHelper
            current = current is Visual or System.Windows.Media.Media3D.Visual3D
                ? System.Windows.Media.VisualTreeHelper.GetParent(current)
                : System.Windows.LogicalTreeHelper.GetParent(current);
        }
        return false;
    } // TryHorizontalScroll

    /// <summary>ScrollViewer 가 주어진 가로 방향으로 이동할 여유가 있는지.
    /// isUp = 오프셋 증가 방향.</summary>
    internal static bool CanScrollHorizontally(ScrollViewer sv, bool isUp) {
        if (sv.HorizontalScrollBarVisibility == ScrollBarVisibility.Disabled
            || sv.ScrollableWidth <= 0)
            return false;
        // The 0.5 tolerance treats a fractional offset within half a pixel of the end as fully
        // scrolled. Without it, the viewer could keep absorbing the wheel instead of letting it
        // pass on.
        return isUp ? sv.HorizontalOffset < sv.ScrollableWidth - 0.5 : sv.HorizontalOffset > 0;
    } // CanScrollHorizontally

    /// <summary>ScrollViewer 가 주어진 세로 방향으로 이동할 여유가 있는지.
    /// isUp = 위쪽(오프셋 감소) 방향.</summary>
    internal static bool CanScrollVertically(ScrollViewer sv, bool isUp) {
        if (sv.VerticalScrollBarVisibility == ScrollBarVisibility.Disabled
            || sv.ScrollableHeight <= 0)
            return false;
        return isUp ? sv.VerticalOffset > 0 : sv.VerticalOffset < sv.ScrollableHeight - 0.5;
    } // CanScrollVertically

    /// <summary>visual 부모 방향으로 타고 올라가며 모든 조상 ScrollViewer 열거</summary>
    private static IEnumerable<ScrollViewer> AncestorScrollViewers(ScrollViewer source) {
        for (var sv = FindEnclosingScrollViewer(source); sv != null; sv = FindEnclosingScrollViewer(sv)) {
            yield return sv;
        }
    } // AncestorScrollViewers

    /// <summary>가장 가까운 조상 ScrollViewer 하나만 (단발성)</summary>
    private static ScrollViewer FindEnclosingScrollViewer(ScrollViewer origin) {
        var visual = System.Windows.Media.VisualTreeHelper.GetParent(origin);
        while (visual != null) {
            if (visual is ScrollViewer sv) return sv;
            visual = System.Windows.Media.VisualTreeHelper.GetParent(visual);
        }
        return null;
    } // FindEnclosingScrollViewer
    #endregion
} // WheelScroller
