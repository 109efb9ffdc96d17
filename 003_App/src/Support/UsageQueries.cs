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
						last.End = ((segment.End > last.End) ? segment.End : last.End);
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
