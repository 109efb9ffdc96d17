using System.Runtime.InteropServices;

namespace Support;

/// <summary>
/// Frameless native child windows for video: no caption, border or edge, so the whole window is
/// client area that the video fills.
/// </summary>
internal static class WindowFrameNative
{
    private const int GwlStyle = -16;
    private const int GwlExStyle = -20;
    private const long FrameStyles = 0x00C00000L | 0x00040000L | 0x00800000L; // caption, thick frame, border
    private const long ClipStyles = 0x02000000L | 0x04000000L; // clip children, clip siblings
    private const long EdgeStyles = 0x00000200L | 0x00000100L | 0x00020000L; // client, window and static edge
    private const uint SwpFrameChanged = 0x0020;
    private const uint SwpKeepPlace = 0x0001 | 0x0002 | 0x0004 | 0x0010; // no size, move, z-order, activation
    private const int WmNcCalcSize = 0x0083;
    private const int WmNcPaint = 0x0085;

    /// <summary>Removes the frame styles of the window and makes it clip its children and siblings.</summary>
    internal static void ApplyFrameStyle(nint hwnd)
    {
        if (hwnd == 0)
            return;
        long style = GetWindowLongPtr(hwnd, GwlStyle);
        SetWindowLongPtr(hwnd, GwlStyle, (style & ~FrameStyles) | ClipStyles);
        long extended = GetWindowLongPtr(hwnd, GwlExStyle);
        SetWindowLongPtr(hwnd, GwlExStyle, extended & ~EdgeStyles);
        // The new styles take effect only with a frame change.
        SetWindowPos(hwnd, 0, 0, 0, 0, 0, SwpKeepPlace | SwpFrameChanged);
    }

    /// <summary>
    /// Window-procedure hook: the window has no non-client area to size or paint. Other messages
    /// are left unhandled.
    /// </summary>
    internal static nint HandleWindowMessage(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        if (message == WmNcCalcSize || message == WmNcPaint)
        {
            // Returning zero for WM_NCCALCSIZE keeps the proposed rectangle, the whole window, as
            // the client area.
            handled = true;
        }
        return 0;
    }

    /// <summary>
    /// Marks a pending position change (the WINDOWPOS of WM_WINDOWPOSCHANGING) as a frame change,
    /// so the non-client area is measured again with the new size.
    /// </summary>
    internal static unsafe void MarkNonClientFlag(nint lParam)
    {
        if (lParam == 0)
            return;
        ((WindowPos*)lParam)->Flags |= SwpFrameChanged;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WindowPos
    {
        public nint Hwnd;
        public nint InsertAfter;
        public int X;
        public int Y;
        public int Width;
        public int Height;
        public uint Flags;
    }

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern long GetWindowLongPtr(nint hwnd, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern long SetWindowLongPtr(nint hwnd, int index, long value);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int width, int height, uint flags);
}
