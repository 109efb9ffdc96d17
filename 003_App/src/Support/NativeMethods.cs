using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;

namespace Support
{
	/// <summary>
	/// Pointer probes. Position and button state come from the OS rather
	/// than WPF state.
	/// </summary>
	internal static class NativeMethods
	{
		#region Native Probes

		[DllImport("user32.dll")]
		private static extern short GetAsyncKeyState(int vKey);

		[DllImport("user32.dll")]
		private static extern bool GetCursorPos(out NativePoint lpPoint);

		#endregion Native Probes

		#region Computed Properties

		/// <summary>
		/// The right button is held right now, whichever app owns it.
		/// </summary>
		internal static bool RightButtonDown => GetAsyncKeyState(2) >> 15 != 0;

		/// <summary>
		/// The cursor's position right now in screen coordinates, or null
		/// if the probe failed.
		/// </summary>
		internal static Point? Screen => (!GetCursorPos(out var lpPoint)) ? null : new Point(lpPoint.X, lpPoint.Y);

		#endregion Computed Properties

		#region Methods

		/// <summary>
		/// The cursor is currently over the element. Mouse capture does not
		/// change this.
		/// </summary>
		internal static bool IsCursorOver(FrameworkElement element)
		{
			// Hidden or unattached elements, or a failed cursor probe, count as not under the
			// cursor.
			if (!(Screen is Point screen) || !element.IsVisible || PresentationSource.FromVisual(element) == null)
			{
				return false;
			}
			try
			{
				// Screen point to element coordinates; an element with no valid transform to
				// screen throws here and counts as not under the cursor.
				Point point = ((Visual)element).PointFromScreen(screen);
				return point.X >= 0.0 && point.Y >= 0.0 && point.X < element.ActualWidth && point.Y < element.ActualHeight;
			}
			catch (InvalidOperationException)
			{
				return false;
			}
		}
		#endregion Methods

		/// <summary>
		/// Layout matches the native POINT used by GetCursorPos, two 32-bit ints.
		/// </summary>
		private struct NativePoint
		{
			internal int X;
			internal int Y;
		}
	}
}
