/*
 * Hosts a native Win32 window on its own STA thread for native rendering code to draw into, either
 * as a visible child of a given parent window or as a hidden top-level popup. The constructor
 * starts the thread and blocks until Run has registered the window class, created the window and
 * published its handle through a task source. Run then pumps messages until WM_QUIT. A static
 * handle-to-instance map lets the shared static window procedure turn WM_PAINT into coalesced
 * Repaint callbacks on the thread pool. Resize and Dispose act from other threads through
 * asynchronous or posted requests to the window thread.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace DeviceControl;

public sealed class RenderWindow : IDisposable
{
    /// <summary>
    /// Runs on a thread-pool thread after the window receives WM_PAINT, at most one queued run at a
    /// time; Dispose sets it to null so later paints schedule nothing.
    /// </summary>
    public Action? Repaint { get; set; }

    /// <summary>
    /// Standard Win32 window style, class style, message and SetWindowPos flag values used by the
    /// P/Invoke calls below.
    /// </summary>
    private const uint WsExNoParentNotify = 0x0004;
    private const uint WsExWindowEdge = 0x0100;
    private const uint WsChild = 0x40000000;
    private const uint WsPopup = 0x80000000;
    private const uint WsClipChildren = 0x02000000;
    private const uint WsClipSiblings = 0x04000000;
    private const uint WsVisible = 0x10000000;
    private const uint CsDblClks = 0x0008;
    private const string ClassName = "CamMeshSdkRenderWindow";
    private const int GwlExStyle = -20;
    private const uint WmDestroy = 0x0002;
    private const uint WmClose = 0x0010;
    private const uint WmQuit = 0x0012;
    private const uint WmSetFocus = 0x0007;
    private const uint WmEraseBkgnd = 0x0014;
    private const uint WmPaint = 0x000F;
    private const int BlackBrush = 4;
    private const uint GaRoot = 2;
    private const uint SwpNoMove = 0x0002;
    private const uint SwpNoZorder = 0x0004;
    private const uint SwpNoReposition = 0x0200;
    private const uint SwpNoActivate = 0x0010;
    private const uint SwpDeferErase = 0x2000;
    private const uint SwpAsyncWindowPos = 0x4000;

    /// <summary>
    /// Completed by Run on the window thread, with the created handle or with the exception that
    /// stopped creation. Asynchronous continuations keep the waiting constructor's continuation
    /// from running inline on the window thread before the message loop starts.
    /// </summary>
    private readonly TaskCompletionSource<nint> _hwndSource = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Thread _thread;
    private readonly nint _parent;
    private readonly int _width;
    private readonly int _height;
    private uint _threadId;
    private nint _hwnd;
    private bool _disposed;
    private int _preparedWidth;
    private int _preparedHeight;
    /// <summary>
    /// Held in a static field so the delegate stays rooted for as long as native code may call the
    /// function pointer taken from it in Run.
    /// </summary>
    private static readonly WindowProcDelegate WindowCallback = WindowProcedure;
    /// <summary>
    /// The window procedure is static, so it finds the owning instance here by handle. Entries are
    /// added only after CreateWindowEx returns, so messages sent during creation find no instance
    /// and trigger no repaint.
    /// </summary>
    private static readonly ConcurrentDictionary<nint, RenderWindow> Windows = new();
    /// <summary>
    /// 0 when no repaint is queued, 1 while one is pending; switched only with
    /// Interlocked.Exchange.
    /// </summary>
    private int _repaintQueued;

    public RenderWindow(nint parent, int width, int height) : this(parent, width, height, false)
    {
    }

    /// <summary>
    /// A hidden top-level window of the given size with its own message loop, for an SDK to render
    /// into off screen (frame capture without a preview host).
    /// </summary>
    public RenderWindow(int width, int height) : this(nint.Zero, width, height, true)
    {
    }

    /// <summary>
    /// Both public constructors end here. A hidden window needs no parent, while a child window
    /// needs a live parent handle. Sizes are clamped before the thread reads them in Run.
    /// </summary>
    private RenderWindow(nint parent, int width, int height, bool hidden)
    {
        if (!hidden && (parent == nint.Zero || !IsWindow(parent)))
        {
            throw new InvalidOperationException(Resources.Messages.PreviewHostMissing());
        }
        _parent = parent;
        _width = SafeSize(width);
        _height = SafeSize(height);
        _preparedWidth = _width;
        _preparedHeight = _height;
        _thread = new Thread(Run) { IsBackground = true, Name = ClassName };
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
        try
        {
            // Blocks the caller for up to five seconds. A timeout, or an exception from Run, ends
            // up in the catch below.
            _hwnd = _hwndSource.Task.WaitAsync(TimeSpan.FromSeconds(5)).GetAwaiter().GetResult();
        }
        catch
        {
            // Posts quit and close requests so a window thread that finishes creation late does
            // not keep a window alive.
            Dispose();
            throw new InvalidOperationException(Resources.Messages.PreviewWindowCreationFailed());
        }
    }

    public nint Handle
    {
        get
        {
            // Run clears _hwnd when its loop ends, so this also fails after the window thread has
            // exited.
            if (_hwnd == nint.Zero || !IsWindow(_hwnd))
            {
                throw new InvalidOperationException(Resources.Messages.PreviewWindowUnavailable());
            }

            return _hwnd;
        }
    }

    public void Resize(int width, int height)
    {
        if (_disposed || _hwnd == nint.Zero)
        {
            throw new InvalidOperationException(Resources.Messages.PreviewWindowResizeFailed());
        }

        width = SafeSize(width);
        height = SafeSize(height);
        // The window has no border or caption styles, so its client size equals the size passed to
        // SetWindowPos. When the client area already matches, no resize request is sent.
        if (GetClientRect(_hwnd, out var bounds) && bounds.Right - bounds.Left == width && bounds.Bottom - bounds.Top == height)
        {
            _preparedWidth = width;
            _preparedHeight = height;
            return;
        }

        // SWP_ASYNCWINDOWPOS posts the change to the window's own thread instead of waiting for
        // it, so the caller cannot block on a busy window thread. The other flags keep position, Z
        // order and activation unchanged.
        if (!SetWindowPos(_hwnd, nint.Zero, 0, 0, width, height, SwpNoMove | SwpNoActivate | SwpNoZorder | SwpNoReposition | SwpDeferErase | SwpAsyncWindowPos))
        {
            throw new InvalidOperationException(Resources.Messages.PreviewWindowResizeFailed());
        }

        _preparedWidth = width;
        _preparedHeight = height;
    }

    private void Run()
    {
        // Stored so Dispose can post WM_QUIT straight to this thread's queue. While it is still 0,
        // Dispose posts no quit.
        _threadId = GetCurrentThreadId();
        try
        {
            var module = GetModuleHandle(null);
            var wndClass = new NativeWindowClass
            {
                Size = (uint)Marshal.SizeOf<NativeWindowClass>(),
                Style = CsDblClks,
                WndProc = Marshal.GetFunctionPointerForDelegate(WindowCallback),
                Instance = module,
                Background = GetStockObject(BlackBrush),
                ClassName = ClassName
            };
            RegisterClassEx(ref wndClass);

            // With no parent, the window is a popup without WS_VISIBLE and is never shown. A child
            // window is visible and clips its children and siblings.
            var hwnd = CreateWindowEx(
                WsExNoParentNotify,
                ClassName,
                "CAMMESH Preview",
                _parent == nint.Zero ? WsPopup : WsChild | WsVisible | WsClipChildren | WsClipSiblings,
                0,
                0,
                _width,
                _height,
                _parent,
                nint.Zero,
                module,
                nint.Zero);
            if (hwnd == nint.Zero)
            {
                // Valid because the CreateWindowEx import sets SetLastError.
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            // Clears the WS_EX_NOPARENTNOTIFY bit that was passed at creation, so the parent is
            // notified of this child's events while it lives.
            SetExtendedStyle(hwnd, false);
            _hwnd = hwnd;
            Windows[hwnd] = this;
            if (_parent != nint.Zero)
            {
                // Showing and updating the child sends its first WM_PAINT before the handle is
                // released to the constructor.
                ShowWindow(hwnd, 5); // SW_SHOW
                UpdateWindow(hwnd);
            }
            _hwndSource.TrySetResult(hwnd);

            // GetMessage returns 0 for WM_QUIT and -1 on error, so both end the loop.
            while (GetMessage(out var message, nint.Zero, 0, 0) > 0)
            {
                TranslateMessage(ref message);
                DispatchMessage(ref message);
            }
        }
        catch (Exception exception)
        {
            _hwndSource.TrySetException(exception);
        }
        finally
        {
            // Clearing _hwnd atomically makes Handle and Resize fail from now on and ensures the
            // map entry is removed once.
            var handle = Interlocked.Exchange(ref _hwnd, nint.Zero);
            if (handle != nint.Zero)
            {
                Windows.TryRemove(handle, out _);
            }

            // Handles the case where the loop ended through WM_QUIT before the window was closed.
            // DestroyWindow must run on the thread that created the window, which is this one.
            if (handle != nint.Zero && IsWindow(handle))
            {
                SetExtendedStyle(handle, true);
                DestroyWindow(handle);
            }
        }
    }

    /// <summary>
    /// Idempotent through _disposed. The window is destroyed by its own thread: WM_CLOSE reaches
    /// DefWindowProc, which destroys it, and WM_QUIT ends the message loop.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        Repaint = null;
        var hwnd = _hwnd;
        if (hwnd != nint.Zero)
        {
            PostMessage(hwnd, WmClose, nint.Zero, nint.Zero);
        }

        if (_threadId != 0)
        {
            PostThreadMessage(_threadId, WmQuit, nint.Zero, nint.Zero);
        }

        // Skipped on the window thread itself, since joining it there would deadlock; otherwise
        // waits at most two seconds.
        if (_thread.IsAlive && Thread.CurrentThread != _thread)
        {
            _thread.Join((int)TimeSpan.FromSeconds(2).TotalMilliseconds);
        }
    }

    /// <summary>
    /// Keeps sizes within 1 to 16384 pixels: 0 becomes 1, -5 becomes 1 and 20000 becomes 16384.
    /// </summary>
    private static int SafeSize(int value) => Math.Clamp(value, 1, 16384);

    private static nint WindowProcedure(nint hwnd, uint message, nint wParam, nint lParam)
    {
        if (message == WmClose)
        {
            // Sets WS_EX_NOPARENTNOTIFY before DefWindowProc destroys the window on WM_CLOSE, so
            // the destruction sends no WM_PARENTNOTIFY to the parent.
            SetExtendedStyle(hwnd, true);
        }

        // Falls through to DefWindowProc afterwards, whose default WM_PAINT handling validates the
        // update region so the message is not sent again at once.
        if (message == WmPaint && Windows.TryGetValue(hwnd, out var window))
        {
            window.RequestRepaint();
        }

        if (message == WmSetFocus)
        {
            // Hands keyboard focus to the top-level ancestor, so clicking into the render surface
            // leaves focus with the host window. A hidden popup is its own root and keeps the
            // default handling.
            var parent = GetAncestor(hwnd, GaRoot);
            if (parent != nint.Zero && parent != hwnd)
            {
                SetFocus(parent);
                return nint.Zero;
            }
        }

        if (message == WmEraseBkgnd)
        {
            // Fills the background black only once per window, using a window property as the
            // flag. Every later erase is reported as done without drawing, so rendered content is
            // not wiped.
            if (wParam != nint.Zero && GetProp(hwnd, "CamMeshSdkErased") == nint.Zero && GetClientRect(hwnd, out var bounds))
            {
                FillRect(wParam, ref bounds, GetStockObject(BlackBrush));
                SetProp(hwnd, "CamMeshSdkErased", (nint)1);
            }
            return (nint)1;
        }

        return DefWindowProc(hwnd, message, wParam, lParam);
    }

    private void RequestRepaint()
    {
        var action = Repaint;
        // Coalesces paints: three WM_PAINT messages arriving before the pool runs OnRepaint queue
        // one callback, because only the first exchange sees 0.
        if (action is null || Interlocked.Exchange(ref _repaintQueued, 1) == 1)
        {
            return;
        }

        // Runs the callback off the window thread so a slow Repaint cannot stall message dispatch.
        ThreadPool.UnsafeQueueUserWorkItem(OnRepaint, null);
    }

    private void OnRepaint(object? state)
    {
        // Reset before invoking, so a WM_PAINT arriving while Repaint runs queues another run
        // instead of being lost.
        Interlocked.Exchange(ref _repaintQueued, 0);
        if (_disposed)
        {
            return;
        }
        try
        {
            Repaint?.Invoke();
        }
        catch (InvalidOperationException)
        {
            // The native preview session can close between the dispatch check and
            // the callback. Ignoring that race prevents an unobserved host fault.
        }
    }

    private static void SetExtendedStyle(nint hwnd, bool noParentNotify)
    {
        // Read-modify-write that changes only WS_EX_NOPARENTNOTIFY: an extended style of 0x0104
        // becomes 0x0100 when cleared, and 0x0100 becomes 0x0104 when set.
        var current = GetWindowLongPtr(hwnd, GwlExStyle).ToInt64();
        var next = noParentNotify ? current | WsExNoParentNotify : current & ~(long)WsExNoParentNotify;
        SetWindowLongPtr(hwnd, GwlExStyle, new nint(next));
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NativeWindowClass
    {
        public uint Size;
        public uint Style;
        public nint WndProc;
        public int ClassExtra;
        public int WndExtra;
        public nint Instance;
        public nint Icon;
        public nint Cursor;
        public nint Background;
        [MarshalAs(UnmanagedType.LPWStr)] public string? MenuName;
        [MarshalAs(UnmanagedType.LPWStr)] public string ClassName;
        public nint IconSmall;
    }

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate nint WindowProcDelegate(nint hwnd, uint message, nint wParam, nint lParam);

    private struct NativeRect
    {
        public int Left, Top, Right, Bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeMessage
    {
        public nint Hwnd;
        public uint Message;
        public nuint WParam;
        public nint LParam;
        public uint Time;
        public int PointX;
        public int PointY;
        public uint Private;
    }
    /// <summary>
    /// The explicit W entry points select the Unicode pointer-sized variants of these functions.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] private static extern nint GetWindowLongPtr(nint hwnd, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] private static extern nint SetWindowLongPtr(nint hwnd, int index, nint value);
    [DllImport("user32.dll", EntryPoint = "CreateWindowEx", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateWindowEx(uint exStyle, string className, string windowName, uint style, int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);
    [DllImport("user32.dll", EntryPoint = "DestroyWindow")] private static extern bool DestroyWindow(nint hwnd);
    [DllImport("user32.dll", EntryPoint = "IsWindow")] private static extern bool IsWindow(nint hwnd);
    [DllImport("user32.dll", EntryPoint = "GetAncestor")] private static extern nint GetAncestor(nint hwnd, uint flags);
    [DllImport("user32.dll", EntryPoint = "SetFocus")] private static extern nint SetFocus(nint hwnd);
    [DllImport("user32.dll", EntryPoint = "SetWindowPos")] private static extern bool SetWindowPos(nint hwnd, nint insertAfter, int x, int y, int width, int height, uint flags);
    [DllImport("user32.dll", EntryPoint = "ShowWindow")] private static extern bool ShowWindow(nint hwnd, int command);
    [DllImport("user32.dll", EntryPoint = "UpdateWindow")] private static extern bool UpdateWindow(nint hwnd);
    [DllImport("user32.dll", EntryPoint = "GetMessage")] private static extern int GetMessage(out NativeMessage message, nint hwnd, uint minFilter, uint maxFilter);
    [DllImport("user32.dll", EntryPoint = "TranslateMessage")] private static extern bool TranslateMessage(ref NativeMessage message);
    [DllImport("user32.dll", EntryPoint = "DispatchMessage")] private static extern nint DispatchMessage(ref NativeMessage message);
    [DllImport("user32.dll", EntryPoint = "PostMessage")] private static extern bool PostMessage(nint hwnd, uint message, nint wParam, nint lParam);
    [DllImport("user32.dll", EntryPoint = "PostThreadMessage")] private static extern bool PostThreadMessage(uint threadId, uint message, nint wParam, nint lParam);
    [DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId")] private static extern uint GetCurrentThreadId();
    [DllImport("kernel32.dll", EntryPoint = "GetModuleHandle", CharSet = CharSet.Unicode)] private static extern nint GetModuleHandle(string? moduleName);
    [DllImport("user32.dll", EntryPoint = "RegisterClassEx", CharSet = CharSet.Unicode, SetLastError = true)] private static extern ushort RegisterClassEx(ref NativeWindowClass value);
    [DllImport("user32.dll", EntryPoint = "DefWindowProc")] private static extern nint DefWindowProc(nint hwnd, uint message, nint wParam, nint lParam);
    [DllImport("gdi32.dll", EntryPoint = "GetStockObject")] private static extern nint GetStockObject(int kind);
    [DllImport("user32.dll", EntryPoint = "GetClientRect")] private static extern bool GetClientRect(nint hwnd, out NativeRect value);
    [DllImport("user32.dll", EntryPoint = "FillRect")] private static extern int FillRect(nint deviceContext, ref NativeRect value, nint brush);

    [DllImport("user32.dll", EntryPoint = "GetProp", CharSet = CharSet.Unicode)]
    private static extern nint GetProp(nint hwnd, string propertyName);
    [DllImport("user32.dll", EntryPoint = "SetProp", CharSet = CharSet.Unicode)]
    private static extern bool SetProp(nint hwnd, string propertyName, nint value);
}
