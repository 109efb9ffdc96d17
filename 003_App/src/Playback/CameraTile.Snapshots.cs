/*
 * Holds the CameraTile helper objects that carry an owner, token or source into event handlers and
 * async callbacks, plus the methods for taking a snapshot, zooming through an SDK source and
 * switching SDK sound. The click and pointer helpers act only while the element they stored is
 * still the tile's current one, so events from a replaced view or surface do nothing. Snapshot
 * capture goes through the SDK when one is live, and otherwise has the player write a temporary
 * file that is read back and then deleted. Zoom and mute calls share stopSource for cancellation.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using App.Licensing;
using d;
using Localization;
using Support;

namespace Playback;

public sealed partial class CameraTile : Border
{
	private sealed partial class ClickHandlers
	{
		internal void OnItemMouseDown(object sender, MouseButtonEventArgs e)
		{
			// Reference equality, not type or value, decides; a view that has since been swapped
			// out no longer reaches the owner.
			if (ReferenceEquals(ClickedItem, Owner.videoView))
				Owner.InvokeThrottledCallback();
		}

		internal bool IsItemSelected() => ReferenceEquals(ClickedItem, Owner.videoView);

		internal void RaiseOwnerClick()
		{
			// Same guard as above for the native surface; each surface handler below repeats it
			// before touching the owner.
			if (ReferenceEquals(ClickedSurface, Owner.nativeSurface))
				Owner.onSelected?.Invoke(Owner);
		}

		internal void NotifyOwnerActivate()
		{
			if (ReferenceEquals(ClickedSurface, Owner.nativeSurface))
				Owner.InvokeThrottledCallback();
		}

		internal void RaiseSurfaceClicked()
		{
			if (ReferenceEquals(ClickedSurface, Owner.nativeSurface))
				Owner.contextRequestedHandlers?.Invoke();
		}

		internal void ToggleOwnerPlayback()
		{
			if (ReferenceEquals(ClickedSurface, Owner.nativeSurface))
				Owner.UpdateOverlayVisibility(true);
		}

		internal void RaiseConfigured()
		{
			if (ReferenceEquals(ClickedSurface, Owner.nativeSurface) && Owner.Config != null)
				Owner.dragRequestedHandlers?.Invoke(Owner);
		}

		internal void RefreshLayout(int width, int height)
		{
			if (ReferenceEquals(ClickedSurface, Owner.nativeSurface) && !Owner.isShuttingDown)
				Owner.StartHideTimer();
		}
	}

	private sealed class FaultReporter
	{
		public Task FaultedTask;
		public CameraTile Owner;

		/// <summary>
		/// FaultedTask must already be faulted, since Exception is read without a null check;
		/// GetBaseException unwraps an AggregateException to the innermost error.
		/// </summary>
		internal void ReportFault() => Owner.LogError(FaultedTask.Exception.GetBaseException());
	}

	private sealed class SnapshotConverter
	{
		public string SourcePath;

		/// <summary>
		/// Re-encodes the source image as a JPEG at quality 92 beside it and returns the new path.
		/// On any listed I/O or format error it records an audit entry and returns the source path
		/// unchanged.
		/// </summary>
		internal string ConvertToJpeg()
		{
			try
			{
				var target = Path.ChangeExtension(SourcePath, StringTable.MQ());
				using (var input = File.OpenRead(SourcePath))
				{
					// OnLoad decodes all pixels now, so the frame stays usable after the input
					// stream closes.
					var frame = BitmapFrame.Create(input, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
					var encoder = new JpegBitmapEncoder { QualityLevel = 92 };
					encoder.Frames.Add(frame);
					using (var output = File.Create(target))
						encoder.Save(output);
				}
				// The source is deleted only after the JPEG is fully saved.
				File.Delete(SourcePath);
				return target;
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or FileFormatException)
			{
				CaltaRio.App.App.Audit.Record(StringTable.aZo(), StringTable.aZP(), (Guid?)null, ex.GetType().Name, (string?)null, (long?)null);
				return SourcePath;
			}
		}
	}

	private sealed class SeekHandler
	{
		public CameraTile Owner;
		public double Offset;
		public double Duration;

		/// <summary>
		/// Offset is turned into a fraction of Duration and added to the current progress: at
		/// progress 0.5, offset 10 and duration 100, the target is 0.6.
		/// </summary>
		internal Task SeekByOffset() => Owner.SeekToFractionAsync(Owner.playbackProgress + Offset / Duration);
	}

	private sealed class SourceMatchCheck2
	{
		public ProbeResult Source;
		public CameraTile Owner;

		internal bool IsCurrentSource() => ReferenceEquals(Source, Owner.activeSdk);
	}

	private sealed class UriMatchCheck
	{
		public System.Uri Uri;
		public CameraTile Owner;

		internal bool IsCurrentUri() => ReferenceEquals(Uri, Owner.streamAddress);
	}

	private sealed class FailureHandler
	{
		public CameraTile Tile;
		public CancellationToken Token;

		internal async Task HandleFailure(Exception error)
		{
			// The wait sits outside the try, so Release runs only once the lock was actually
			// acquired; cancellation while waiting throws without releasing.
			await Tile.captureLock.WaitAsync(Token);
			try
			{
				// Checked under the lock, so when failures overlap only the first resets the tile;
				// later calls find Failed and return.
				if (Token.IsCancellationRequested || Tile.State == CaltaRio.App.TileState.Failed)
					return;
				await Tile.ResetToOfflineAsync(false);
				Tile.ApplyState(CaltaRio.App.TileState.Failed, StringTable.gz());
				Tile.LogEvent(StringTable.ResourceText5964(), ErrorFormatter.UserMessage(error));
				Tile.updatedHandlers?.Invoke(Tile);
			}
			finally
			{
				Tile.captureLock.Release();
			}
		}
	}

	private sealed class PathResolver
	{
		public string FilePath;
		public string Suffix;
		public CameraTile Owner;

		internal string ResolvePath() => new DataFolder(CaltaRio.App.App.DataRoot).MoveIntoFolder(FilePath, Suffix);
	}

	private sealed class SnapshotCompletion
	{
		public Guid? CorrelationId;
		public PathResolver Resolver;

		internal void OnPathResolved(Task<string> task)
		{
			var completion = new AuditCompletion { Completion = this, Task = task };
			// Audit logging is handed to DispatchWhenVisible rather than done on the
			// continuation's own thread.
			Resolver.Owner.DispatchWhenVisible(completion.LogFailure);
		}
	}

	private sealed class AuditCompletion
	{
		public System.Threading.Tasks.Task<string> Task;
		public SnapshotCompletion Completion;

		internal void LogFailure()
		{
			// Reads Task.Exception directly, so this only works for a faulted task.
			CaltaRio.App.App.Audit.Record(StringTable.aZp(), StringTable.StringAt299(), Completion.CorrelationId, Task.Exception.GetBaseException().GetType().Name, (string?)null, (long?)null);
			Completion.Resolver.Owner.LogEvent(StringTable.aZQ(), StringTable.aZq());
		}
	}

	private sealed partial class FrameReader
	{
		public Channel<short[]> Frames;
		public CancellationToken Token;
		public CameraTile Owner;

		internal async Task ReadFramesAsync()
		{
			try
			{
				// Frames are sent one at a time, in order, until the channel completes or Token is
				// cancelled.
				await foreach (var frame in Frames.Reader.ReadAllAsync(Token))
					await Owner.talkClient!.SendAudioAsync(frame, Token);
			}
			catch (Exception ex) when (ex is OperationCanceledException or IOException or SocketException or InvalidOperationException)
			{
				// Cancellation caused by our own token is silent; any other listed failure raises
				// the profile change through DispatchWhenVisible.
				if (!Token.IsCancellationRequested)
					Owner.DispatchWhenVisible(Owner.RaiseProfileChanged);
			}
		}
	}

	private sealed class FrameWriter
	{
		public Channel<short[]> Frames;

		/// <summary>
		/// The TryWrite result is ignored; if the channel refuses the write, the frame is dropped.
		/// </summary>
		internal void WriteFrame(short[] frame) => Frames.Writer.TryWrite(frame);
	}

	private sealed class SourceRetry
	{
		public ProbeResult Source;
		public bool Force;
		public CancellationToken Token;
		public Guid? CorrelationId;

		internal async Task RetryAsync()
		{
			try
			{
				// Connection errors of the listed types are recorded in the audit and not
				// rethrown.
				await Source.ConnectAsync(Force, Token);
			}
			catch (Exception ex) when (ex is InvalidOperationException or IOException or OperationCanceledException)
			{
				CaltaRio.App.App.Audit.Record(StringTable.ResourceText5965(), StringTable.StringAt299(), CorrelationId, ErrorFormatter.SafeMessage(ex), (string?)null, (long?)null);
			}
		}
	}

	private sealed class PointerForwarder
	{
		public ViewportSurface Surface;
		public CameraTile Owner;

		internal void ForwardPointerAt(int delta, double x, double y)
		{
			if (ReferenceEquals(Surface, Owner.nativeSurface))
				Owner.ZoomAt(delta, x, y);
		}

		internal void ForwardPointerDelta(double dx, double dy)
		{
			if (ReferenceEquals(Surface, Owner.nativeSurface))
				Owner.PanBy(dx, dy);
		}
	}

	private sealed class DragController
	{
		public CameraTile Owner;
		public UIElement Surface;

		internal void BeginDrag(object sender, MouseButtonEventArgs e)
		{
			// Dragging starts only when opacityLevel is above 1, the native surface is not visible
			// and the view has a width.
			if (Owner.opacityLevel <= 1d || Owner.nativeSurface.Visibility == Visibility.Visible || Owner.videoView.ActualWidth < 1d)
				return;
			var point = e.GetPosition(Owner.videoView);
			// A press outside the view's bounds starts no drag.
			if (point.X < 0d || point.Y < 0d || point.X > Owner.videoView.ActualWidth || point.Y > Owner.videoView.ActualHeight)
				return;
			Owner.dragPoint = point;
			Surface.CaptureMouse();
		}

		internal void UpdateDrag(object sender, MouseEventArgs e)
		{
			if (Owner.dragPoint is not { } start || e.LeftButton != MouseButtonState.Pressed)
				return;
			var current = e.GetPosition(Owner.videoView);
			// Pixel deltas are normalised by view size: a 40-pixel move across a 400-pixel-wide
			// view pans by 0.1.
			Owner.PanBy((current.X - start.X) / Owner.videoView.ActualWidth, (current.Y - start.Y) / Owner.videoView.ActualHeight);
			// Saving the current point makes each move apply only its own increment.
			Owner.dragPoint = current;
			e.Handled = true;
		}

		internal void EndDrag(object sender, MouseButtonEventArgs e)
		{
			if (!Owner.dragPoint.HasValue)
				return;
			Owner.dragPoint = null;
			Surface.ReleaseMouseCapture();
		}

		internal void CancelDrag(object sender, MouseEventArgs e)
		{
			// Only clears the start point; mouse capture is not released here.
			Owner.dragPoint = null;
		}
	}

	internal async Task<byte[]?> CaptureSnapshotAsync(CancellationToken token)
	{
		if (devicePlaybackActive || !HasVideo)
			return null;
		if (sdkLiveActive)
		{
			var sdk = activeSdk;
			return sdk == null ? null : await sdk.GetStillAsync(token);
		}
		var current = player;
		// A VoutCount of zero means the player has no video output to snapshot.
		if (current == null || current.VoutCount <= 0u)
			return null;
		var folder = Path.Combine(CaltaRio.App.App.DataRoot, StringTable.awV());
		Directory.CreateDirectory(folder);
		var path = Path.Combine(folder, Guid.NewGuid().ToString(StringTable.StringAt104()) + StringTable.aZR());
		try
		{
			if (!current.TakeSnapshot(0u, path, 0u, 0u))
				return null;
			// The snapshot is written asynchronously, so this polls every 50 ms for up to 1500 ms
			// (30 polls) until the file appears.
			for (var waited = 0; waited < 1500 && !File.Exists(path); waited += 50)
				await Task.Delay(50, token);
			// Up to 10 reads, 50 ms apart, each retried on IOException while the writer may still
			// hold the file; if the file never appeared, null is returned.
			for (var attempt = 0; attempt < 10; attempt++)
			{
				try
				{
					return File.Exists(path) ? await File.ReadAllBytesAsync(path, token) : null;
				}
				catch (IOException)
				{
					await Task.Delay(50, token);
				}
			}
			return null;
		}
		finally
		{
			try
			{
				// The temporary file is removed on every exit path; delete errors are swallowed so
				// they cannot replace the result.
				File.Delete(path);
			}
			catch (IOException)
			{
			}
			catch (UnauthorizedAccessException)
			{
			}
		}
	}

	private async Task ProbeConnectionAsync(ProbeResult source)
	{
		// Each probe takes a new generation number; a result arriving after a newer probe started,
		// or after the SDK source changed, is discarded.
		var generation = ++dragCount;
		bool applied;
		try
		{
			applied = await source.ZoomAsync(opacityLevel, dragStartX, dragStartY, stopSource.Token);
		}
		catch (Exception ex) when (ex is InvalidOperationException or IOException or OperationCanceledException)
		{
			applied = false;
		}
		if (generation != dragCount || !ReferenceEquals(source, activeSdk))
			return;
		// The argument is true when the SDK did not apply the zoom, including when it threw.
		ApplyZoomToSurfaces(!applied);
	}

	private async Task ApplySdkMuteAsync()
	{
		var sdk = activeSdk;
		if (sdk == null)
			return;
		try
		{
			// Sound is enabled exactly when the tile is not muted.
			await sdk.SetSoundAsync(!isMuted, stopSource.Token);
		}
		catch (Exception ex) when (ex is InvalidOperationException or IOException or OperationCanceledException or TimeoutException)
		{
			// A failure while muting or during shutdown is ignored. A failed unmute puts the tile
			// back to muted, clears the audible tile if it is this one, refreshes the icons and
			// raises a notice.
			if (isMuted || stopSource.IsCancellationRequested)
				return;
			CaltaRio.App.App.Audit.Record(StringTable.aZr(), StringTable.StringAt299(), Config?.Id, ErrorFormatter.SafeMessage(ex), (string?)null, (long?)null);
			isMuted = true;
			SetMainPlayerMute(true);
			if (ReferenceEquals(audibleTileRef, this))
				audibleTileRef = null;
			UpdateButtonIcons();
			noticeHandlers?.Invoke(Qualify(StringTable.aZS()));
		}
	}
}
