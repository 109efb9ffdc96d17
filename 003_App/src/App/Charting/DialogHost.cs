using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace App.Charting;

/// <summary>
/// Shows, places and closes the program's dialogs and owned windows.
/// </summary>
internal static class DialogHost
{
	/// <summary>Dialogs running their modal loop, which can close with a DialogResult.</summary>
	private static readonly HashSet<Window> modal = new();

	/// <summary>
	/// Shows <paramref name="dialog"/> modally over <paramref name="owner"/> (unless it already has
	/// an owner) and returns its DialogResult.
	/// </summary>
	internal static Task<bool?> ShowOwnedDialogAsync(Window dialog, Window? owner)
	{
		// A window that has never been shown can't own another.
		if (dialog.Owner == null && owner != null && !ReferenceEquals(owner, dialog) && owner.IsLoaded)
		{
			dialog.Owner = owner;
		}
		modal.Add(dialog);
		try
		{
			return Task.FromResult(dialog.ShowDialog());
		}
		finally
		{
			modal.Remove(dialog);
		}
	}

	/// <summary>
	/// Closes the window: a modal dialog ends with <paramref name="result"/> as its DialogResult,
	/// a modeless window just closes.
	/// </summary>
	internal static void CloseWithResult(Window window, bool result)
	{
		if (modal.Contains(window))
		{
			window.DialogResult = result;
			return;
		}
		window.Close();
	}

	/// <summary>Places the window over the middle of its owner.</summary>
	internal static void CenterOverOwner(Window window, Window owner)
	{
		if (window.Owner == null && !ReferenceEquals(window, owner) && owner.IsLoaded)
		{
			window.Owner = owner;
		}
		if (!window.IsLoaded)
		{
			window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
			return;
		}
		Rect bounds = owner.WindowState == WindowState.Normal ? new Rect(owner.Left, owner.Top, owner.ActualWidth, owner.ActualHeight) : owner.RestoreBounds;
		window.Left = bounds.Left + (bounds.Width - window.ActualWidth) / 2.0;
		window.Top = bounds.Top + (bounds.Height - window.ActualHeight) / 2.0;
		KeepWithinWorkArea(window);
	}

	/// <summary>Moves the window back inside the work area of the monitor it is on.</summary>
	internal static void KeepWithinWorkArea(Window window)
	{
		Rect area = SystemParameters.WorkArea;
		nint handle = new WindowInteropHelper(window).Handle;
		if (handle != 0 && PresentationSource.FromVisual(window)?.CompositionTarget is { } target)
		{
			var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
			if (GetMonitorInfo(MonitorFromWindow(handle, MonitorDefaultToNearest), ref info))
			{
				var fromDevice = target.TransformFromDevice;
				area = new Rect(fromDevice.Transform(new Point(info.Work.Left, info.Work.Top)), fromDevice.Transform(new Point(info.Work.Right, info.Work.Bottom)));
			}
		}
		double width = double.IsNaN(window.Width) ? window.ActualWidth : window.Width;
		double height = double.IsNaN(window.Height) ? window.ActualHeight : window.Height;
		// The top-left corner wins when the window is larger than the work area.
		window.Left = Math.Max(area.Left, Math.Min(window.Left, area.Right - width));
		window.Top = Math.Max(area.Top, Math.Min(window.Top, area.Bottom - height));
	}

	/// <summary>
	/// Shows the owned windows that belong to <paramref name="section"/> (their Tag is the section
	/// tag) and hides those of other sections; owned windows without a section tag are left alone.
	/// </summary>
	internal static void ShowSection(Window main, string section)
	{
		foreach (Window owned in main.OwnedWindows)
		{
			if (owned.Tag is not string tag)
			{
				continue;
			}
			if (tag == section)
			{
				owned.Show();
			}
			else
			{
				owned.Hide();
			}
		}
	}

	private const uint MonitorDefaultToNearest = 2;

	[StructLayout(LayoutKind.Sequential)]
	private struct NativeRect
	{
		public int Left;
		public int Top;
		public int Right;
		public int Bottom;
	}

	[StructLayout(LayoutKind.Sequential)]
	private struct MonitorInfo
	{
		public int Size;
		public NativeRect Monitor;
		public NativeRect Work;
		public uint Flags;
	}

	[DllImport("user32.dll")]
	private static extern nint MonitorFromWindow(nint hwnd, uint flags);

	[DllImport("user32.dll")]
	private static extern bool GetMonitorInfo(nint monitor, ref MonitorInfo info);
}
