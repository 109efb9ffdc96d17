// Stand-in for LibVLCSharp.WPF.VideoView (package LibVLCSharp.WPF), which the package feed does not serve.
// Compiled into 003_App (App.csproj links it). Written from its callers (Playback.HwndVideoView, CameraTile,
// RecordingsWindow), not from the package: a ContentControl whose template hosts a native child window
// (the HwndHost template part "PART_VideoHost") that LibVLC draws into through MediaPlayer.Hwnd; the
// MediaPlayer property binds the player to that window once it exists; Dispose releases the window.
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using LibVLCSharp.Shared;

namespace LibVLCSharp.WPF;

public class VideoView : ContentControl, IDisposable
{
    private static readonly ControlTemplate HostTemplate = CreateTemplate();

    private MediaPlayer? mediaPlayer;
    private VideoHost? host;
    private bool disposed;

    public VideoView()
    {
        Template = HostTemplate;
    }

    /// <summary>The player drawing into this view; it is bound to the view's native window as soon
    /// as that exists, unless it already draws elsewhere.</summary>
    public MediaPlayer? MediaPlayer
    {
        get => mediaPlayer;
        set
        {
            if (ReferenceEquals(mediaPlayer, value))
                return;
            // The old player stops drawing into this view's window.
            if (mediaPlayer != null && host != null && host.Window != IntPtr.Zero && mediaPlayer.Hwnd == host.Window)
                mediaPlayer.Hwnd = IntPtr.Zero;
            mediaPlayer = value;
            Bind();
        }
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        host = GetTemplateChild("PART_VideoHost") as VideoHost;
        Bind();
    }

    private void Bind()
    {
        if (mediaPlayer != null && host != null && host.Window != IntPtr.Zero && mediaPlayer.Hwnd == IntPtr.Zero)
            mediaPlayer.Hwnd = host.Window;
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposed)
            return;
        disposed = true;
        if (!disposing)
            return;
        if (mediaPlayer != null && host != null && host.Window != IntPtr.Zero && mediaPlayer.Hwnd == host.Window)
            mediaPlayer.Hwnd = IntPtr.Zero;
        host?.Dispose();
        host = null;
    }

    private static ControlTemplate CreateTemplate()
    {
        var template = new ControlTemplate(typeof(VideoView))
        {
            VisualTree = new FrameworkElementFactory(typeof(VideoHost), "PART_VideoHost"),
        };
        template.Seal();
        return template;
    }

    /// <summary>The native child window LibVLC renders into.</summary>
    internal sealed class VideoHost : HwndHost
    {
        private const uint ChildStyle = 0x40000000 | 0x10000000 | 0x02000000 | 0x04000000; // child, visible, clip children and siblings

        /// <summary>The window handle, from its creation on (Handle is set only after BuildWindowCore returns).</summary>
        internal nint Window { get; private set; }

        protected override HandleRef BuildWindowCore(HandleRef hwndParent)
        {
            Window = CreateWindowEx(0, "static", string.Empty, ChildStyle, 0, 0,
                Math.Max(1, (int)ActualWidth), Math.Max(1, (int)ActualHeight), hwndParent.Handle, 0, 0, 0);
            if (Window == IntPtr.Zero)
                throw new InvalidOperationException(new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()).Message);
            (TemplatedParent as VideoView)?.Bind();
            return new HandleRef(this, Window);
        }

        protected override void DestroyWindowCore(HandleRef hwnd)
        {
            DestroyWindow(hwnd.Handle);
            Window = IntPtr.Zero;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern nint CreateWindowEx(uint exStyle, string className, string title, uint style,
            int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);

        [DllImport("user32.dll")]
        private static extern bool DestroyWindow(nint hwnd);
    }
}
