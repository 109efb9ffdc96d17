using System;
using System.Threading.Tasks;
using LibVLCSharp.Shared;

namespace Playback;

// Single owner for the shared LibVLC instance.
internal static class VlcInstanceProvider
{
	private static Task<LibVLC> instanceTask;

	// Store the task produced by the centralized VLC preload path.
	public static void SetInstanceTask(Task<LibVLC> task)
	{
		// A later call replaces the stored task for every subsequent caller.
		instanceTask = task;
	}

	// Return the completed LibVLC instance, or null if startup has not finished.
	public static LibVLC Current
	{
		get
		{
			Task<LibVLC> task = instanceTask;
			// A faulted or cancelled task also yields null, and this never blocks.
			if (task == null || !task.IsCompletedSuccessfully)
			{
				return null;
			}
			return task.Result;
		}
	}

	// Return the shared LibVLC instance task; throws if it was never stored.
	public static Task<LibVLC> GetInstanceTask()
	{
		Task<LibVLC> task = instanceTask;
		if (task == null)
		{
			// Callers that await the task observe any startup fault from it.
			throw new InvalidOperationException("LibVlc is not initialized. Start the app through App.OnStartup so MainWindow.LoadVlcAsync runs first.");
		}
		return task;
	}
}
