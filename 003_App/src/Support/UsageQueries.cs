using App.Cameras;
using App.Recovery;
using CaltaRio.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Support;

internal static partial class UsageQueries
{
	internal sealed record DailyUsage(IReadOnlyList<DateTime> Days, bool Estimated);

	internal sealed record SegmentUsage(IReadOnlyList<TimeRange> Segments, bool Estimated);

	public static Task<DailyUsage> GetDailyUsage(CameraConfig cam, int cameraNumber, DateTimeOffset from, DateTimeOffset to, CancellationToken cancellationToken)
	{
		return GetDailyUsageForIds(cam, new SingleItemList<int>(cameraNumber), from, to, cancellationToken);
	}

	/// <summary>
	/// The days with recordings on any of the channels, from the device; a camera that cannot be
	/// asked (raw TCP) counts every day of the range, marked estimated.
	/// </summary>
	public static async Task<DailyUsage> GetDailyUsageForIds(CameraConfig cam, IReadOnlyList<int> channels, DateTimeOffset from, DateTimeOffset to, CancellationToken cancellationToken)
	{
		if (cam.Transport == CameraTransport.RawTcp)
		{
			int count = Math.Max(0, (to.Date - from.Date).Days) + 1;
			return new DailyUsage(Enumerable.Range(0, count).Select(day => from.Date.AddDays(day)).ToArray(), true);
		}
		List<DateTime> days = new List<DateTime>();
		using ProbeResult client = new ProbeResult(cam);
		await client.ConnectAsync(cancellationToken);
		try
		{
			foreach (int channel in channels)
			{
				days.AddRange(await client.GetRecordingDays(channel, from.LocalDateTime, to.LocalDateTime, cancellationToken));
			}
		}
		finally
		{
			await client.DisconnectAsync();
		}
		return new DailyUsage(days.Distinct().OrderBy(day => day).ToArray(), false);
	}

	/// <summary>
	/// The recorded spans of the channels, merged; a camera that cannot be asked (raw TCP) gives
	/// the whole range, marked estimated.
	/// </summary>
	public static async Task<SegmentUsage> GetSegmentUsage(CameraConfig cam, IReadOnlyList<int> channels, DateTimeOffset from, DateTimeOffset to, CancellationToken cancellationToken)
	{
		if (cam.Transport == CameraTransport.RawTcp)
		{
			return new SegmentUsage(new SingleItemList<TimeRange>(new TimeRange(from, to)), true);
		}
		List<TimeRange> segments = new List<TimeRange>();
		using ProbeResult client = new ProbeResult(cam);
		await client.ConnectAsync(cancellationToken);
		try
		{
			foreach (int channel in channels)
			{
				segments.AddRange(await client.FindRecordingsAsync(channel, from, to, cancellationToken));
			}
		}
		finally
		{
			await client.DisconnectAsync();
		}
		return new SegmentUsage(MergeSegments(segments), false);
	}

	/// <summary>
	/// The first start and last end (local time) of what the channels recorded from
	/// <paramref name="start"/> until now; null when nothing was recorded.
	/// </summary>
	public static async Task<(DateTime, DateTime)?> GetUsageBounds(CameraConfig cam, IReadOnlyList<int> channels, DateTimeOffset start, CancellationToken cancellationToken)
	{
		DateTimeOffset now = DateTimeOffset.Now;
		SegmentUsage usage = await GetSegmentUsage(cam, channels, start, now > start ? now : start.AddDays(1.0), cancellationToken);
		if (usage.Segments.Count == 0)
		{
			return null;
		}
		return (usage.Segments.Min(s => s.Start).LocalDateTime, usage.Segments.Max(s => s.End).LocalDateTime);
	}

	/// <summary>
	/// Merges spans of the same kind (Event flag) that overlap or start within 5 seconds of the
	/// previous span's end. Zero-length and reversed spans are dropped. Example: 10:00:00–10:00:20
	/// and 10:00:24–10:00:30 become 10:00:00–10:00:30.
	/// </summary>
	internal static IReadOnlyList<TimeRange> MergeSegments(IEnumerable<TimeRange> segments)
	{
		List<TimeRange> merged = new List<TimeRange>();
		foreach (IGrouping<bool, TimeRange> group in segments.Where((TimeRange s) => s.End > s.Start).GroupBy((TimeRange s) => s.Event))
		{
			// Only spans added for the current group may absorb a segment, so event and continuous
			// spans never merge.
			int groupStart = merged.Count;
			foreach (TimeRange segment in group.OrderBy((TimeRange s) => s.Start))
			{
				if (merged.Count > groupStart)
				{
					TimeRange last = merged[merged.Count - 1];
					if (segment.Start <= last.End.AddSeconds(5.0))
					{
						// Keeps the later end, because a span contained in the previous one must
						// not shorten it.
						last = last with { End = (segment.End > last.End) ? segment.End : last.End };
						// TimeRange is reassigned into the list after the change, as a struct copy
						// would otherwise be lost.
						merged[merged.Count - 1] = last;
						continue;
					}
				}
				merged.Add(segment);
			}
		}
		return merged.OrderBy((TimeRange s) => s.Start).ToArray();
	}
}
