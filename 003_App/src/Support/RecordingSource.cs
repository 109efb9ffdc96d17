/*
 * Turns a camera's stored recording into a time-ordered stream of JPEG frames, and finds or splits
 * the time spans a recording covers. StreamFrames picks one of two routes. For the transports
 * IsRemoteTransport accepts, it downloads through a ProbeResult client and reads frames back in
 * batches. For any other transport, it gets a clip file from DownloadClip and decodes that file
 * with FrameExtractor. Each route opens the client or file, uses it, and then closes or deletes it
 * in a finally block, so cancellation does not leave files behind.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using App.Charting;
using App.Licensing;
using App.Recovery;
using CaltaRio.Core;
using D;
using Localization;
using Playback;

namespace Support;

internal static class RecordingSource
{
	public static bool IsRemoteTransport(CameraConfig camera)
	{
		// The enum is compared by its integer value, so values 1 and 2 take the remote route and
		// every other value goes through DownloadClip.
		int transport = (int)camera.Transport;
		return transport == 1 || transport == 2;
	}

	public static async IAsyncEnumerable<(DateTimeOffset OriginalTime, byte[] Jpeg)> StreamFrames(CameraConfig camera, int channelId, DateTimeOffset start, DateTimeOffset end, double rate, bool realtime, Action<bool>? onProgress, [EnumeratorCancellation] CancellationToken token)
	{
		if (IsRemoteTransport(camera))
		{
			using CancellationTokenSource cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(token);
			// The time limit grows with the requested range plus 30 minutes, on top of the
			// caller's token.
			cancellationTokenSource.CancelAfter(Clock.GetExtendedTimeout(end - start) + TimeSpan.FromMinutes(30.0));
			using ProbeResult client = new ProbeResult(camera);
			await client.ConnectAsync(cancellationTokenSource.Token);
			string? remotePath = null;
			string localName = StringTable.awv() + Guid.NewGuid().ToString(StringTable.StringAt104()) + StringTable.aDe();
			try
			{
				try
				{
					remotePath = (await client.DownloadRecordingAsync(channelId, start, end, localName, cancellationTokenSource.Token, null)).Item1;
				}
				catch
				{
					// A failed download removes whatever partial file was stored under localName
					// before the exception is rethrown.
					ProbeResult.RemoveDownload(localName);
					throw;
				}
				// The rate is floored at 0.05, so the gap is at most 20 seconds. For example, rate
				// 2 gives 0.5 s, and rate 0 gives 1/0.05 = 20 s. Realtime mode asks for no
				// spacing.
				TimeSpan interval = realtime ? TimeSpan.Zero : TimeSpan.FromSeconds(1.0 / Math.Max(0.05, rate));
				DateTimeOffset lastTime = DateTimeOffset.MinValue;
				int outOfOrder = 0;
				TimeSpan maxBacktrack = TimeSpan.Zero;
				int beforeStart = 0;
				bool done;
				do
				{
					(var frames, done, var progressed) = await client.ReadFramesAsync(remotePath, interval, realtime, 6, cancellationTokenSource.Token);
					onProgress?.Invoke(progressed);
					foreach (var frame in frames)
					{
						// A frame at or after end stops the whole loop, including any later
						// batches.
						if (frame.Item1 >= end)
						{
							done = true;
							break;
						}
						if (frame.Item1 < start)
						{
							beforeStart++;
							continue;
						}
						// Frames that do not move forward in time are still yielded. They are only
						// counted, and the largest step backwards is kept for the audit entry.
						if (frame.Item1 <= lastTime)
						{
							outOfOrder++;
							if (lastTime - frame.Item1 > maxBacktrack)
							{
								maxBacktrack = lastTime - frame.Item1;
							}
						}
						lastTime = frame.Item1;
						yield return frame;
					}
				}
				while (!done);
				// An audit record is written only when frames came before start or arrived out of
				// order.
				if (outOfOrder > 0 || beforeStart > 0)
				{
					string details = StringTable.StringAt58() + channelId.ToString(CultureInfo.InvariantCulture)
						+ StringTable.EN() + (realtime ? StringTable.sG() : StringTable.arE())
						+ StringTable.EN() + outOfOrder.ToString(CultureInfo.InvariantCulture)
						+ StringTable.EN() + maxBacktrack.TotalSeconds.ToString(StringTable.StringAt159(), CultureInfo.InvariantCulture)
						+ StringTable.aww() + beforeStart.ToString(CultureInfo.InvariantCulture);
					CaltaRio.App.App.Audit.Record(StringTable.Mq(), StringTable.awW(), camera.Id, null, details, null);
				}
			}
			finally
			{
				if (remotePath != null)
				{
					try
					{
						// CancellationToken.None lets the close run even when the linked token has
						// already been cancelled. Errors during close are ignored so that the
						// delete and disconnect still happen.
						await client.CloseFileAsync(remotePath, CancellationToken.None);
					}
					catch (Exception ex) when (ex is not OutOfMemoryException)
					{
					}
					try
					{
						File.Delete(ChannelParser.CombinePath(CaltaRio.App.App.DataRoot, remotePath));
					}
					catch (IOException)
					{
					}
					catch (UnauthorizedAccessException)
					{
					}
				}
				await client.DisconnectAsync();
			}
			yield break;
		}
		string clipPath = await DownloadClip(camera, channelId, start, end, token);
		try
		{
			// The frame rate is rounded and kept at least 1. For example, rate 0.4 gives 1 and
			// rate 2.6 gives 3.
			await foreach (FrameExtractor.VideoFrame frame in FrameExtractor.StreamFrames(clipPath, Math.Max(1, (int)Math.Round(rate)), realtime, token))
			{
				// Frame offsets are measured from start, so timestamps come from the requested
				// range, not from the clip.
				DateTimeOffset originalTime = start + frame.Offset;
				if (originalTime >= end)
				{
					break;
				}
				yield return (originalTime, frame.Jpeg);
			}
		}
		finally
		{
			try
			{
				File.Delete(clipPath);
			}
			catch (IOException)
			{
			}
			catch (UnauthorizedAccessException)
			{
			}
		}
	}

	public static async Task<string> DownloadClip(CameraConfig camera, int channelId, DateTimeOffset start, DateTimeOffset end, CancellationToken token, IProgress<int>? progress = null)
	{
		using CancellationTokenSource cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(token);
		// This limit allows 10 minutes beyond the extended timeout, compared with 30 in
		// StreamFrames.
		cancellationTokenSource.CancelAfter(Clock.GetExtendedTimeout(end - start) + TimeSpan.FromMinutes(10.0));
		// Transport 0 records locally into a new file under DataRoot. Every other transport
		// downloads through a ProbeResult client, and that path is resolved against DataRoot.
		if (camera.Transport == 0)
		{
			string path = Path.Combine(CaltaRio.App.App.DataRoot, StringTable.awV());
			Directory.CreateDirectory(path);
			string src = Path.Combine(path, StringTable.awv() + Guid.NewGuid().ToString(StringTable.StringAt104()) + StringTable.aDg());
			await RecordingService.RecordAsync(await VlcInstanceProvider.GetInstanceTask().WaitAsync(cancellationTokenSource.Token), camera, channelId, start, end, src, cancellationTokenSource.Token, progress);
			return src;
		}
		using ProbeResult client = new ProbeResult(camera);
		await client.ConnectAsync(cancellationTokenSource.Token);
		try
		{
			string localName = StringTable.awv() + Guid.NewGuid().ToString(StringTable.StringAt104()) + StringTable.aDe();
			try
			{
				return ChannelParser.CombinePath(CaltaRio.App.App.DataRoot, (await client.DownloadRecordingAsync(channelId, start, end, localName, cancellationTokenSource.Token, progress)).Item1);
			}
			catch
			{
				ProbeResult.RemoveDownload(localName);
				throw;
			}
		}
		finally
		{
			await client.DisconnectAsync();
		}
	}

	/// <summary>
	/// Cuts each span into pieces no longer than chunk, keeping the input order. For example,
	/// 10:00–10:25 with a 10-minute chunk gives 10:00–10:10, 10:10–10:20 and 10:20–10:25. A span
	/// whose end is not after its start adds nothing.
	/// </summary>
	public static List<(DateTimeOffset Start, DateTimeOffset End)> SplitSpans(IEnumerable<(DateTimeOffset Start, DateTimeOffset End)> spans, TimeSpan chunk)
	{
		List<(DateTimeOffset Start, DateTimeOffset End)> result = new List<(DateTimeOffset Start, DateTimeOffset End)>();
		foreach ((DateTimeOffset spanStart, DateTimeOffset spanEnd) in spans)
		{
			for (DateTimeOffset time = spanStart; time < spanEnd; time += chunk)
			{
				result.Add((time, (time + chunk < spanEnd) ? (time + chunk) : spanEnd));
			}
		}
		return result;
	}

	public static async Task<List<(DateTimeOffset Start, DateTimeOffset End)>> GetRecordingSpans(CameraConfig camera, int channelId, DateTimeOffset start, DateTimeOffset end, CancellationToken token)
	{
		// RawTcp cannot be queried, so the whole requested range is returned as a single span.
		if (camera.Transport == CameraTransport.RawTcp)
		{
			return new List<(DateTimeOffset Start, DateTimeOffset End)>(1)
			{
				(start, end)
			};
		}
		List<(DateTimeOffset Start, DateTimeOffset End)> spans = new List<(DateTimeOffset Start, DateTimeOffset End)>();
		using ProbeResult client = new ProbeResult(camera);
		await client.ConnectAsync(token);
		try
		{
			// The range is queried in 24-hour windows counted from start, not from midnight.
			for (DateTimeOffset dayStart = start; dayStart < end; dayStart = dayStart.AddDays(1.0))
			{
				DateTimeOffset dayEnd = ((dayStart.AddDays(1.0) < end) ? dayStart.AddDays(1.0) : end);
				foreach (TimeRange item in await client.FindRecordingsAsync(channelId, dayStart, dayEnd, token))
				{
					// Each result is clipped to its window. A recording that crosses a window edge
					// therefore comes back as two adjacent spans, and empty pieces are dropped.
					DateTimeOffset spanStart = ((item.Start < dayStart) ? dayStart : item.Start);
					DateTimeOffset spanEnd = ((item.End > dayEnd) ? dayEnd : item.End);
					if (spanEnd > spanStart)
					{
						spans.Add((spanStart, spanEnd));
					}
				}
			}
		}
		finally
		{
			await client.DisconnectAsync();
		}
		// Spans are sorted by start because the ranges the client returns are not assumed to be in
		// order.
		return spans.OrderBy(x => x.Start).ToList();
	}
}
