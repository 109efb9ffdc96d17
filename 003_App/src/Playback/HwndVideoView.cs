using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using LibVLCSharp.Shared;
using LibVLCSharp.WPF;
using Support;
using MediaPlayer = LibVLCSharp.Shared.MediaPlayer;

namespace Playback;

// Display surface that can wrap a child HWND.
internal sealed class HwndVideoView : VideoView
{
	// Native child HWND.
	private HwndHost hwndHost;
	// Double-click timing captured from native WM messages.
	private DateTime lastClickAt;
	private int lastClickX;
	private int lastClickY;
	private double cornerRadius;

	// Raised from a single native mouse-down message.
	public event Action Clicked;

	// Raised from either native WM_LBUTTONDBLCLK or a timing-paired repeated mouse-down.
	public event Action DoubleClicked;

	// Raised for a native right-button up message.
	public event Action ContextRequested;

	// Generic native pointer activity signal.
	public event Action PointerActivity;

	// Wire the child HWND and DPI update after the WPF template is applied.
	public override void OnApplyTemplate()
	{
		// Re-applying the template would otherwise leave hooks attached to the old host and stack
		// duplicates on the new one.
		if (hwndHost != null)
		{
			hwndHost.MessageHook -= WindowFrameNative.HandleWindowMessage;
			hwndHost.MessageHook -= HookWindow;
		}
		base.OnApplyTemplate();
		hwndHost = Template.FindName("PART_VideoHost", this) as HwndHost;
		if (hwndHost == null)
		{
			return;
		}
		// The handle is read here, so the native frame style applies to the host window before any
		// hooks run.
		WindowFrameNative.ApplyFrameStyle(hwndHost.Handle);
		hwndHost.MessageHook += WindowFrameNative.HandleWindowMessage;
		hwndHost.MessageHook += HookWindow;
		// The handler captures this host, so a later template swap keeps resizing the region of
		// the host it was attached to.
		HwndHost host = hwndHost;
		host.SizeChanged += (sender, args) =>
		{
			DpiScale dpi = VisualTreeHelper.GetDpi(host);
			// Regions take device pixels; at 150% scale a 400x300 host gives 600x450 and a radius
			// of 8 becomes 12.
			NativeWindowRegions.ApplyRoundRegion(host.Handle, (int)Math.Round(args.NewSize.Width * dpi.DpiScaleX), (int)Math.Round(args.NewSize.Height * dpi.DpiScaleY), BottomRadius * dpi.DpiScaleX);
		};
	}

	// Corner radius is applied to the HWND region by the size change handler.
	public double BottomRadius
	{
		get
		{
			return cornerRadius;
		}
		set
		{
			cornerRadius = value;
		}
	}

	// Apply template, wire native host, then wait for the host HWND to exist.
	internal async Task<bool> EnsureHandleReadyAsync(CancellationToken cancellationToken = default(CancellationToken))
	{
		// Retries 40 times at 50 ms, giving up after about two seconds without a handle or player.
		for (int i = 0; i < 40; i++)
		{
			ApplyTemplate();
			if (hwndHost != null)
			{
				IntPtr handle = hwndHost.Handle;
				if (handle != IntPtr.Zero)
				{
					MediaPlayer mediaPlayer = MediaPlayer;
					if (mediaPlayer != null)
					{
						// An existing player handle is left unchanged, so only the first ready
						// surface binds it.
						if (mediaPlayer.Hwnd == IntPtr.Zero)
						{
							mediaPlayer.Hwnd = handle;
						}
						return true;
					}
				}
			}
			UpdateLayout();
			// Cancellation throws from here instead of returning false.
			await Task.Delay(50, cancellationToken);
		}
		return false;
	}

	// Native WM subset relevant to WPF mouse/context events.
	private nint HookWindow(nint h, int m, nint w, nint l, ref bool handled)
	{
		// Coordinates are signed 16-bit values so that positions left of or above the window stay
		// negative.
		int num = (short)((long)l & 0xFFFFL);
		int num2 = (short)(((long)l >> 16) & 0xFFFFL);
		switch (m)
		{
		case 512:
			PointerActivity?.Invoke();
			break;
		case 515:
			// Clearing the time stops the next mouse-down from pairing with this native
			// double-click.
			lastClickAt = default(DateTime);
			DoubleClicked?.Invoke();
			break;
		case 513:
		{
			DateTime utcNow = DateTime.UtcNow;
			// A pair counts only within the system double-click time and twice the drag distance
			// on each axis.
			bool flag = utcNow - lastClickAt <= TimeSpan.FromMilliseconds(GetDoubleClickTime()) && Math.Abs((double)num - (double)lastClickX) <= SystemParameters.MinimumHorizontalDragDistance * 2.0 && Math.Abs((double)num2 - (double)lastClickY) <= SystemParameters.MinimumVerticalDragDistance * 2.0;
			HwndVideoView c = this;
			DateTime dateTime;
			if (!flag)
			{
				dateTime = utcNow;
			}
			else
			{
				// After a pair the time resets, so a third click starts a new sequence rather than
				// a second double-click.
				dateTime = default(DateTime);
			}
			c.lastClickAt = dateTime;
			lastClickX = num;
			lastClickY = num2;
			// Clicked always fires first, so a paired double-click is preceded by its own click
			// event.
			Clicked?.Invoke();
			if (flag)
			{
				DoubleClicked?.Invoke();
			}
			break;
		}
		case 517:
			ContextRequested?.Invoke();
			break;
		}
		// Returning zero without setting handled lets the message continue to default processing.
		return IntPtr.Zero;
	}

	// Remove native hook before WPF tears down the host.
	protected override void Dispose(bool disposing)
	{
		if (hwndHost != null)
		{
			hwndHost.MessageHook -= WindowFrameNative.HandleWindowMessage;
			hwndHost.MessageHook -= HookWindow;
			hwndHost = null;
		}
		base.Dispose(disposing);
	}

	[DllImport("user32.dll")]
	private static extern uint GetDoubleClickTime();
}
