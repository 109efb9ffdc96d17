/*
 * Fetches single still frames for one camera channel and records the channel's width-to-height
 * ratio in a static map that every instance shares, keyed by camera id and channel.
 * FetchFrameAsync tries the tile's own picture first. Failing that, it asks a worker created on
 * first use when the camera is not direct, or captures from the RTSP address when it is.
 * CloseAsync measures the ratio at most once per instance by decoding a main-stream frame.
 * StopWorkerAsync, which DisposeAsync calls, releases the worker and session.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using App.Cameras;
using App.Licensing;
using App.Recovery;
using CaltaRio.Core;
using CaltaRio.Dialogs;
using Localization;
using Support;
using DeviceSession = DeviceControl.DeviceSession;

namespace App.Charting;

internal sealed partial class CameraTileStream : IAsyncDisposable
{
	public static readonly TimeSpan IdleTimeout = TimeSpan.FromMinutes(2.0);

	public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(15.0);

	private CameraConfig camera;

	private int channel;

	private Func<CancellationToken, Task<byte[]>> tileFrame;

	private ProbeResult? worker;

	private DeviceSession? session;

	private string? mode;

	private bool streaming;

	private (int Width, int Height) mainSize;

	private bool shapeProbed;

	/// <summary>
	/// Shared by all instances and by GetShape, so a ratio measured by one stream is seen by every
	/// other stream for the same camera and channel; the last write wins.
	/// </summary>
	private static readonly ConcurrentDictionary<(Guid, int), double> shapes = new ConcurrentDictionary<(Guid, int), double>();

	/// <summary>
	/// Before ResolveMode sets mode, this is false for a camera that has a device address, because
	/// a null mode never equals the table value.
	/// </summary>
	private bool FrameOnly
	{
		get
		{
			if (camera.DeviceUrl.Length != 0)
			{
				return mode == StringTable.PJ();
			}
			return true;
		}
	}

	public bool KeepsMainStream => camera.Transport != CaltaRio.Core.CameraTransport.Direct;

	public (int Width, int Height) MainSize
	{
		get
		{
			return mainSize;
		}
		set
		{
			mainSize = value;
			// A zero width or height is stored in mainSize but never turned into a ratio. For
			// example, 1920x1080 stores 1.777….
			if (value.Width > 0 && value.Height > 0)
			{
				shapes[(camera.Id, channel)] = (double)value.Width / (double)value.Height;
			}
		}
	}

	public double Shape
	{
		get
		{
			// 0.0 means the ratio is unknown; CloseAsync treats any value above zero as already
			// measured.
			if (!shapes.TryGetValue((camera.Id, channel), out var value))
			{
				return 0.0;
			}
			return value;
		}
	}

	public int WorkerId => worker?.WorkerId ?? 0;

	public string Way
	{
		get
		{
			if (camera.Transport == CaltaRio.Core.CameraTransport.Direct)
			{
				if (!FrameOnly)
				{
					return StringTable.StringAt3();
				}
				return StringTable.Pj();
			}
			return StringTable.PK();
		}
	}

	public string Waiting
	{
		get
		{
			if (camera.Transport != CaltaRio.Core.CameraTransport.Direct || !FrameOnly)
			{
				return StringTable.Pk();
			}
			return StringTable.PL();
		}
	}

	public static double GetShape(Guid cameraId, int channelIndex)
	{
		if (!shapes.TryGetValue((cameraId, channelIndex), out var value))
		{
			return 0.0;
		}
		return value;
	}

	public CameraTileStream(CameraConfig camera, int channel, Func<CancellationToken, Task<byte[]>> tileFrame)
	{
		this.camera = camera;
		this.channel = channel;
		this.tileFrame = tileFrame;
	}

	/// <summary>
	/// How a direct camera gives its frames: one at a time from its stream (the frame-only mode)
	/// when it has no device address; decided once.
	/// </summary>
	private string ResolveMode()
	{
		return mode ??= camera.DeviceUrl.Length == 0 ? StringTable.PJ() : StringTable.StringAt3();
	}

	/// <summary>
	/// One frame of the channel as JPEG: the tile's own picture first when <paramref name="fromTile"/>
	/// and it has one; else from the SDK worker, or for a direct camera from its RTSP stream (main
	/// or sub stream). Null when the tile had none and nothing else gave one.
	/// </summary>
	public async Task<byte[]?> FetchFrameAsync(CancellationToken token, bool main, bool fromTile)
	{
		if (fromTile && await tileFrame(token) is { } shown)
		{
			return shown;
		}
		// The with expression gives a changed copy, leaving the camera field untouched. A channel
		// of 0 or below becomes SdkChannel 1, and a false main selects the sub stream.
		CameraConfig source = camera with { SdkChannel = Math.Max(1, channel), SdkSubstream = !main };
		if (camera.Transport != CaltaRio.Core.CameraTransport.Direct)
		{
			// The worker is built once from the first call's source and reused afterwards, so
			// later calls with a different main flag still use that first configuration.
			worker ??= new ProbeResult(source);
			return await worker.GetStillAsync(token);
		}
		// Fixing the mode here means FrameOnly, Way and Waiting reflect it after the first direct
		// fetch.
		ResolveMode();
		string url = global::Display.CameraUrls.WithResolvedUrls(source).RtspUrl;
		// An empty URL returns null instead of reaching new Uri, which would throw.
		return url.Length == 0 ? null : await SnapshotService.CaptureFromStreamAsync(new Uri(url), token);
	}

	public async Task CloseAsync(CancellationToken token)
	{
		if (Shape > 0.0 || shapeProbed || (camera.Transport == CaltaRio.Core.CameraTransport.Direct && ResolveMode() == StringTable.PJ()))
		{
			return;
		}
		// Set before fetching, so a probe that fails or returns no frame is not retried by this
		// instance.
		shapeProbed = true;
		try
		{
			// Main stream, with the tile's picture skipped, so the ratio comes from the camera
			// itself.
			byte[]? bytes = await FetchFrameAsync(token, true, false);
			if (bytes != null)
			{
				(int Width, int Height) size = await Task.Run(() =>
				{
					// Decoding runs on the thread pool, off the calling thread.
					BitmapSource image = ImageOps.DecodeImage(bytes);
					return (image.PixelWidth, image.PixelHeight);
				}, token);
				// The first size goes through the MainSize setter, which stores both the size and
				// the ratio. After that, only the ratio is refreshed and MainSize keeps its value.
				if (MainSize.Width == 0)
				{
					MainSize = size;
				}
				else
				{
					shapes[(camera.Id, channel)] = (double)size.Width / (double)size.Height;
				}
			}
		}
		catch (Exception ex) when (ex is not OutOfMemoryException)
		{
			// Probe failures are logged against the camera id and do not propagate;
			// OutOfMemoryException still does.
			global::CaltaRio.App.App.Audit.Log(StringTable.aRg(), StringTable.aRh(), camera.Id, global::d.ErrorFormatter.Format(ex), null, null);
		}
	}

	public async Task StopWorkerAsync()
	{
		ProbeResult? current = worker;
		if (current != null)
		{
			// Cleared before the await, so a fetch made during or after the stop builds a new
			// worker instead of using the one being stopped.
			worker = null;
			try
			{
				// Stop errors are swallowed so the session below is still disposed.
				await current.StopAsync();
			}
			catch (Exception ex) when (ex is not OutOfMemoryException)
			{
			}
		}
		session?.Dispose();
		session = null;
	}

	public async ValueTask DisposeAsync()
	{
		await StopWorkerAsync();
	}
}
