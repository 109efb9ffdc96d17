namespace D;

/// <summary>
/// Finds recorded spans with the search calls a back end offers: the first span at or after a time,
/// and the whole span from the earliest to the latest recording of recent months.
/// </summary>
public static class TimeRangeSearch
{
    /// <summary>Searches start no earlier than this.</summary>
    public static readonly DateTime MinDate = new(2000, 1, 1);

    /// <summary>Searches end here: the last second devices with 32-bit Unix time can hold.</summary>
    public static readonly DateTime MaxDate = new(2038, 1, 19);

    public static DateTime B => MaxDate;

    /// <summary>The first window: the rest of the day of the given time.</summary>
    public static TimeSpan InitialWindow(DateTime from) => from.Date.AddDays(1) - from;

    public static TimeSpan a(DateTime from) => InitialWindow(from);

    /// <summary>
    /// The first span the query returns from <paramref name="from"/> on: the window starts at
    /// <paramref name="window"/> and doubles after each empty answer, until <paramref name="to"/>.
    /// </summary>
    public static (DateTime Start, DateTime End)? FindFirst(Func<DateTime, DateTime, int, IReadOnlyList<(DateTime Start, DateTime End)>> query, DateTime from, DateTime to, TimeSpan window)
    {
        DateTime start = from < MinDate ? MinDate : from;
        if (window <= TimeSpan.Zero) window = TimeSpan.FromDays(1);
        while (start < to)
        {
            DateTime end = to - start > window ? start + window : to;
            IReadOnlyList<(DateTime Start, DateTime End)> found = query(start, end, 1);
            if (found.Count > 0) return found.MinBy(span => span.Start);
            start = end;
            window += window;
        }
        return null;
    }

    public static (DateTime Start, DateTime End)? A(Func<DateTime, DateTime, int, IReadOnlyList<(DateTime Start, DateTime End)>> query, DateTime from, DateTime to, TimeSpan window)
        => FindFirst(query, from, to, window);

    /// <summary>
    /// From the start of the earliest to the end of the latest recording on any channel over the
    /// last <paramref name="months"/> calendar months up to <paramref name="now"/>: days come month
    /// by month from <paramref name="days"/>, and the two outer days are narrowed with the
    /// segments of those days (start, end, type triples).
    /// </summary>
    public static (DateTime Start, DateTime End)? A(int channels, Func<int, DateTimeOffset, DateTimeOffset, IReadOnlyList<long>> days,
        Func<int, DateTimeOffset, DateTimeOffset, IReadOnlyList<long>> segments, DateTime now, int months)
    {
        (int Channel, long Day)? first = null, last = null;
        DateTime month = new(now.Year, now.Month, 1), stop = now.Date.AddDays(1);
        for (int channel = 1; channel <= channels; channel++)
        {
            for (int back = months - 1; back >= 0; back--)
            {
                DateTime from = month.AddMonths(-back), to = from.AddMonths(1) < stop ? from.AddMonths(1) : stop;
                foreach (long day in days(channel, new DateTimeOffset(from), new DateTimeOffset(to)))
                {
                    if (first == null || day < first.Value.Day) first = (channel, day);
                    if (last == null || day > last.Value.Day) last = (channel, day);
                }
            }
        }
        if (first is not { } earliest || last is not { } latest) return null;
        IReadOnlyList<long> head = DaySegments(segments, earliest.Channel, earliest.Day), tail = DaySegments(segments, latest.Channel, latest.Day);
        long start = head.Count >= 3 ? Enumerable.Range(0, head.Count / 3).Min(index => head[index * 3]) : earliest.Day;
        long end = tail.Count >= 3 ? Enumerable.Range(0, tail.Count / 3).Max(index => tail[index * 3 + 1]) : latest.Day + 86400;
        return (DateTimeOffset.FromUnixTimeSeconds(start).LocalDateTime, DateTimeOffset.FromUnixTimeSeconds(end).LocalDateTime);
    }

    private static IReadOnlyList<long> DaySegments(Func<int, DateTimeOffset, DateTimeOffset, IReadOnlyList<long>> segments, int channel, long day)
    {
        DateTimeOffset from = DateTimeOffset.FromUnixTimeSeconds(day);
        return segments(channel, from, from.AddDays(1));
    }
}
