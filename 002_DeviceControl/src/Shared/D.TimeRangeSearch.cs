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

    /// <summary>Cuts for a search back from now.</summary>
    public static DateTime[] InitialWindow(DateTime now) => DateRangeParser.GetBackwardProbePoints(now);

    public static (DateTime Start, DateTime End)? FindFirst(Func<DateTime, DateTime, int, IReadOnlyList<(DateTime Start, DateTime End)>> query, DateTime from, DateTime to, DateTime[] cuts)
        => DateRangeParser.FindFirstGapAcrossCuts(query, from, to, cuts);
}
