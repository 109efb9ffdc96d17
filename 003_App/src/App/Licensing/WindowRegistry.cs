using System.Windows;
using System.Windows.Input;

namespace App.Licensing;

/// <summary>
/// Tracks the program's secondary windows while they are open and gives each the Escape key:
/// Escape first asks the window's cancel callback to stop running work, and closes the window
/// only when there was nothing to stop.
/// </summary>
internal static class WindowRegistry
{
	private static readonly List<Window> open = new();

	/// <param name="window">The window to track.</param>
	/// <param name="cancelWork">Called on Escape; true means it stopped running work and the
	/// window stays open. Null leaves Escape to the window itself.</param>
	/// <param name="closed">Called once after the window has closed.</param>
	internal static void Register(Window window, Func<bool>? cancelWork, Action? closed)
	{
		if (open.Contains(window))
		{
			return;
		}
		open.Add(window);
		if (cancelWork != null)
		{
			window.PreviewKeyDown += (_, e) =>
			{
				if (e.Key != Key.Escape || e.Handled)
				{
					return;
				}
				e.Handled = true;
				if (!cancelWork())
				{
					window.Close();
				}
			};
		}
		window.Closed += (_, _) =>
		{
			open.Remove(window);
			closed?.Invoke();
		};
	}
}
