using System.Globalization;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Resources;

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

    /// <summary>Where the search for the first recording starts.</summary>
    public static DateTime SearchFloor => MinDate;

    /// <summary>
    /// The whole recorded span: the earliest recording <paramref name="first"/> finds, up to the
    /// end of the latest range <paramref name="query"/> returns in windows reaching back from
    /// <paramref name="now"/> (a day, then doubling, <paramref name="rounds"/> times).
    /// </summary>
    public static (DateTime Start, DateTime End)? A(Func<DateTime, DateTime, int, IReadOnlyList<(DateTime Start, DateTime End)>> query, Func<DateTime?> first,
        DateTime to, Func<DateTime> now, int rounds)
    {
        if (first() is not { } start) return null;
        DateTime end = now() < to ? now() : to;
        TimeSpan window = TimeSpan.FromDays(1);
        for (int round = 0; round < rounds; round++, window += window)
        {
            DateTime from = end - window > start ? end - window : start;
            IReadOnlyList<(DateTime Start, DateTime End)> found = query(from, end, 100);
            if (found.Count > 0) return (start, found.Max(span => span.End));
            if (from == start) break;
        }
        return (start, start);
    }

    /// <summary>
    /// The earliest recording start between <paramref name="from"/> and <paramref name="to"/>: a
    /// full page (<paramref name="limit"/> ranges) narrows the end to its earliest start and asks
    /// again, up to <paramref name="rounds"/> times; <paramref name="complete"/> tells whether a
    /// page came back short, so nothing earlier was left out.
    /// </summary>
    public static DateTime? A(Func<DateTime, DateTime, int, IReadOnlyList<(DateTime Start, DateTime End)>> query, DateTime from, DateTime to, int limit, int rounds, out bool complete)
    {
        complete = false;
        DateTime? earliest = null;
        for (int round = 0; round < rounds && to > from; round++)
        {
            IReadOnlyList<(DateTime Start, DateTime End)> found = query(from, to, limit);
            if (found.Count > 0) earliest = found.Min(span => span.Start);
            if (found.Count < limit)
            {
                complete = true;
                break;
            }
            to = earliest!.Value;
        }
        return earliest;
    }

    /// <summary>The earliest of the per-channel answers, asked <paramref name="parallel"/> channels at a time.</summary>
    public static DateTime? A(int channels, Func<int, DateTime?> perChannel, int parallel)
    {
        var found = new System.Collections.Concurrent.ConcurrentBag<DateTime>();
        Parallel.For(1, channels + 1, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, parallel) }, channel =>
        {
            if (perChannel(channel) is { } start) found.Add(start);
        });
        return found.IsEmpty ? null : found.Min();
    }

    /// <summary>The recording search condition of the JSON interface: channel (-1 all) and the time window.</summary>
    public static JsonNode A(int channel, DateTime start, DateTime end) => new JsonObject
    {
        [Messages.RecordChannelKey()] = channel,
        [Messages.RecordStartKey()] = start.ToString(Messages.fD(), CultureInfo.InvariantCulture),
        [Messages.RecordEndKey()] = end.ToString(Messages.fD(), CultureInfo.InvariantCulture),
    };

    /// <summary>The ranges of a JSON search answer: the entries of its list that have a readable start and end.</summary>
    public static IReadOnlyList<(DateTime Start, DateTime End)> a(JsonNode? answer)
    {
        IEnumerable<JsonNode?> items = answer as JsonArray ?? (answer as JsonObject)?.Select(pair => pair.Value).OfType<JsonArray>().FirstOrDefault() ?? (IEnumerable<JsonNode?>)[];
        return items.Select(item => (Start: Time(item?[Messages.RecordStartKey()]?.ToString()), End: Time(item?[Messages.RecordEndKey()]?.ToString())))
            .Where(span => span.Start.HasValue && span.End.HasValue)
            .Select(span => (span.Start!.Value, span.End!.Value))
            .ToArray();
    }

    /// <summary>The ranges of a JSON search answer (same reading as a).</summary>
    public static IReadOnlyList<(DateTime Start, DateTime End)> A(JsonNode? answer) => a(answer);

    /// <summary>The web interface's search request: search id, channels, window, and the page (offset, count).</summary>
    public static string A(string searchId, int[] channels, DateTime start, DateTime end, int offset, int count)
        => new XElement(Messages.RecordSearchTag(),
            new XElement(Messages.Dn(), searchId),
            new XElement(Messages.RecordChannelKey(), channels.Select(channel => new XElement(Messages.DN(), channel))),
            new XElement(Messages.RecordStartKey(), start.ToString(Messages.fD(), CultureInfo.InvariantCulture)),
            new XElement(Messages.RecordEndKey(), end.ToString(Messages.fD(), CultureInfo.InvariantCulture)),
            new XElement(Messages.RecordOffsetKey(), offset),
            new XElement(Messages.RecordCountKey(), count)).ToString(SaveOptions.DisableFormatting);

    /// <summary>The ranges of the web interface's search answer: elements with a readable start and end child.</summary>
    public static IReadOnlyList<(DateTime Start, DateTime End)> A(string answer)
    {
        XDocument document = XDocument.Parse(answer);
        return document.Descendants()
            .Select(element => (Start: Time(element.Elements().FirstOrDefault(child => child.Name.LocalName == Messages.RecordStartKey())?.Value),
                End: Time(element.Elements().FirstOrDefault(child => child.Name.LocalName == Messages.RecordEndKey())?.Value)))
            .Where(span => span.Start.HasValue && span.End.HasValue)
            .Select(span => (span.Start!.Value, span.End!.Value))
            .ToArray();
    }

    /// <summary>
    /// The ranges of the native recording-state block: after a 4-byte count, 164-byte entries whose
    /// start and end are six-field clock times at offsets 4 and 28; <paramref name="complete"/> turns
    /// false when the count is larger than the entries the block holds.
    /// </summary>
    public static IReadOnlyList<(DateTime Start, DateTime End)> A(byte[] block, ref bool complete)
    {
        if (block.Length < 4) return [];
        int count = BitConverter.ToInt32(block, 0), fits = (block.Length - 4) / 164;
        if (count > fits) complete = false;
        var ranges = new List<(DateTime, DateTime)>();
        for (int index = 0; index < Math.Min(Math.Max(count, 0), fits); index++)
        {
            int offset = 4 + index * 164;
            if (Clock(block, offset + 4) is { } start && Clock(block, offset + 28) is { } end && end >= start) ranges.Add((start, end));
        }
        return ranges;
    }

    /// <summary>The span of one channel's native time reply (88 bytes: size, then start and end clock times at 4 and 28).</summary>
    public static (DateTime Start, DateTime End)? a(byte[] reply)
        => reply.Length >= 52 && Clock(reply, 4) is { } start && Clock(reply, 28) is { } end && end >= start ? (start, end) : null;

    /// <summary>From the earliest start to the latest end of the ranges; null when there are none.</summary>
    public static (DateTime Start, DateTime End)? A(IReadOnlyList<(DateTime Start, DateTime End)>? ranges)
        => ranges is { Count: > 0 } ? (ranges.Min(span => span.Start), ranges.Max(span => span.End)) : null;

    private static DateTime? Time(string? text)
        => DateTime.TryParseExact(text?.Trim(), Messages.fD(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out DateTime time) ? time : null;

    private static DateTime? Clock(byte[] block, int offset)
    {
        int[] fields = Enumerable.Range(0, 6).Select(index => BitConverter.ToInt32(block, offset + index * 4)).ToArray();
        if (fields[0] is < 1 or > 9999 || fields[1] is < 1 or > 12 || fields[2] < 1 || fields[2] > DateTime.DaysInMonth(fields[0], fields[1])
            || fields[3] is < 0 or > 23 || fields[4] is < 0 or > 59 || fields[5] is < 0 or > 59)
            return null;
        return new DateTime(fields[0], fields[1], fields[2], fields[3], fields[4], fields[5]);
    }
}
