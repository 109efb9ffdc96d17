using System.Text.Json.Nodes;
using Devices;

namespace D;

/// <summary>
/// The recording-range search as the device sessions name it: each member is the one of
/// Devices.DateRangeParser (001) with the same signature.
/// </summary>
public static class TimeRangeSearch
{
    public static DateTime MinDate => DateRangeParser.DefaultStartDate;

    public static DateTime SearchFloor => DateRangeParser.EarliestUnixDate;

    public static DateTime MaxDate => DateRangeParser.LatestSupportedDate;

    public static DateTime B => DateRangeParser.LatestSupportedDate;

    /// <summary>Cuts for a search back from now.</summary>
    public static DateTime[] InitialWindow(DateTime now) => DateRangeParser.GetBackwardProbePoints(now);

    /// <summary>Cuts for a search forward from a time.</summary>
    public static DateTime[] a(DateTime from) => DateRangeParser.GetForwardProbePoints(from);

    public static (DateTime Start, DateTime End)? FindFirst(Func<DateTime, DateTime, int, IReadOnlyList<(DateTime Start, DateTime End)>> query, DateTime from, DateTime to, DateTime[] cuts)
        => DateRangeParser.FindFirstGapAcrossCuts(query, from, to, cuts);

    public static (DateTime Start, DateTime End)? A(Func<DateTime, DateTime, int, IReadOnlyList<(DateTime Start, DateTime End)>> query, DateTime from, DateTime to, DateTime[] cuts)
        => DateRangeParser.FindFirstGapAcrossCuts(query, from, to, cuts);

    public static (DateTime Start, DateTime End)? A(int channels, Func<int, DateTimeOffset, DateTimeOffset, IReadOnlyList<long>> days,
        Func<int, DateTimeOffset, DateTimeOffset, IReadOnlyList<long>> segments, DateTime now, int parallel)
        => DateRangeParser.FindMonthlyCoverage(channels, days, segments, now, parallel);

    public static (DateTime Start, DateTime End)? A(Func<DateTime, DateTime, int, IReadOnlyList<(DateTime Start, DateTime End)>> query, Func<DateTime?> first,
        DateTime to, Func<DateTime> now, int slices)
        => DateRangeParser.FindLatestAvailableRange(query, first, to, now, slices);

    public static DateTime? A(Func<DateTime, DateTime, int, IReadOnlyList<(DateTime Start, DateTime End)>> query, DateTime from, DateTime to, int limit, int rounds, out bool complete)
        => DateRangeParser.FindEarliestStart(query, from, to, limit, rounds, out complete);

    public static DateTime? A(int channels, Func<int, DateTime?> perChannel, int parallel)
        => DateRangeParser.FindEarliestSampled(channels, perChannel, parallel);

    public static JsonNode A(int channel, DateTime start, DateTime end) => DateRangeParser.BuildRangeJson(channel, start, end);

    public static IReadOnlyList<(DateTime Start, DateTime End)> a(JsonNode? answer) => DateRangeParser.ParseJsonRangeList(answer);

    public static IReadOnlyList<(DateTime Start, DateTime End)> A(JsonNode? answer) => DateRangeParser.ParseJsonRanges(answer);

    public static string A(string searchId, IEnumerable<int> channels, DateTime start, DateTime end, int offset, int count)
        => DateRangeParser.BuildSearchDescriptionForIds(searchId, channels, start, end, offset, count);

    public static IReadOnlyList<(DateTime Start, DateTime End)> A(string answer) => DateRangeParser.ParseXmlRanges(answer);

    public static IReadOnlyList<(DateTime Start, DateTime End)> A(byte[] block, ref bool complete)
        => DateRangeParser.ParseSectionRangesWithFlag(block, out complete);

    public static (DateTime Start, DateTime End)? a(byte[] reply) => DateRangeParser.TryParseSingleRange(reply);

    public static (DateTime Start, DateTime End)? A(IEnumerable<(DateTime Start, DateTime End)> ranges) => DateRangeParser.GetCoveringRange(ranges);
}
