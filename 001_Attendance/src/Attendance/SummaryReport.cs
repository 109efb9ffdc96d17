/*
 * Holds one report over a date range: the event list, prebuilt count buckets and a forecast. Each
 * total or chart uses its precomputed FromSums value when set, and otherwise computes from Events,
 * so Events can be a shorter list than the totals describe.
 */
using System.Collections.Generic;
using System.Linq;
using Core;

namespace Attendance;

public sealed record SummaryReport(
    System.DateOnly From,
    System.DateOnly To,
    string Filter,
    System.DateTime Made,
    System.Collections.Generic.IReadOnlyList<Detection2> Events,
    System.Collections.Generic.IReadOnlyList<CountBucket> ByKind,
    System.Collections.Generic.IReadOnlyList<CountBucket> ByCamera,
    System.Collections.Generic.IReadOnlyList<CountBucket> ByObject,
    System.Collections.Generic.IReadOnlyList<CountBucket> ByDirection,
    System.Collections.Generic.IReadOnlyList<int> ByHour,
    System.Collections.Generic.IReadOnlyList<PlateRead> Plates,
    string AverageStay,
    System.Collections.Generic.IReadOnlyList<CountBucket> Genders,
    System.Collections.Generic.IReadOnlyList<CountBucket> Ages,
    DaySummary Forecast)
{
    /// <summary>
    /// Range adds the whole-day suffix only while this stays whole-day; otherwise it adds the
    /// window prefix and the window's text.
    /// </summary>
    public TimeWindow Window { get; set; } = TimeWindow.WholeDay;

    public System.Collections.Generic.IReadOnlyList<CountBucket> ByDay { get; set; } = System.Array.Empty<CountBucket>();
    public System.Collections.Generic.IReadOnlyList<CountEntry> Counting { get; set; } = System.Array.Empty<CountEntry>();

    public System.Collections.Generic.IReadOnlyList<CameraKindCount> ByCameraKind { get; set; } = System.Array.Empty<CameraKindCount>();

    public System.Collections.Generic.IReadOnlyList<CountBucket> ByPlateColor { get; set; } = System.Array.Empty<CountBucket>();

    public System.Collections.Generic.IReadOnlyList<EventStore.Detection> Sums { get; init; } = System.Array.Empty<EventStore.Detection>();

    public Chart TimelineFromSums { get; init; }
    public Chart HoursFromSums { get; init; }
    public int? TotalFromSums { get; init; }
    public int? AlarmsFromSums { get; init; }
    public System.Collections.Generic.IReadOnlyDictionary<string, int> KindsFromSums { get; init; }

    /// <summary>
    /// The chart is built from Events across From to To only when no precomputed timeline was
    /// supplied.
    /// </summary>
    public Chart Timeline => TimelineFromSums ?? ReportBuilder.BuildChart(Events, From, To);

    public Chart HoursOfDay => HoursFromSums ?? ReportBuilder.BuildHourOfDayChart(Events);

    public int Total => TotalFromSums ?? Events.Count;

    public int Alarms => AlarmsFromSums ?? Events.Count(udalost => AlertEvent.IsCustomKind(udalost.Kind));

    /// <summary>
    /// A kind absent from KindsFromSums counts as 0 rather than falling back to Events.
    /// </summary>
    public int CountByKind(string kind) => KindsFromSums != null
        ? KindsFromSums.GetValueOrDefault(kind)
        : Events.Count(klec => klec.Kind == kind);

    /// <summary>
    /// True only when TotalFromSums exceeds the number of listed events, meaning the list was
    /// truncated.
    /// </summary>
    public bool Cut => Events.Count < Total;

    /// <summary>
    /// A single day is formatted with the invariant culture; the two ends of a multi-day range use
    /// the current culture.
    /// </summary>
    public string Range => (From != To
        ? $"{From.ToString(Resources.Messages.DateFormat())}{Resources.Messages.RangeSeparator()}{To.ToString(Resources.Messages.DateFormat())}"
        : From.ToString(Resources.Messages.DateFormat(), System.Globalization.CultureInfo.InvariantCulture))
        + (Window.IsWholeDay
            ? Resources.Messages.WholeDaySuffix()
            : $"{Resources.Messages.WindowPrefix()}{Window}");

    /// <summary>
    /// Returns the index of the largest count, taking the first on ties (for [0,3,5,5] that is 2),
    /// or -1 when every hour is zero or the list is empty.
    /// </summary>
    public int BusiestHour
        => ByHour.Sum() != 0
            ? ByHour.Select((count, hour) => (Hour: hour, Count: count)).MaxBy(dvoj => dvoj.Count).Hour
            : -1;
}
