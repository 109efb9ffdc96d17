namespace Attendance;

public sealed record CountBucket(string Name, int Count);

/// <summary>Totals of one counting line over a report's range.</summary>
public sealed record CountEntry(string Name, int In, int Out);

public sealed record PlateRead(string Plate, string Kind, int Visits, string LastSeen, string Stays, string Color);

public sealed record CameraKindCount(string Camera, string Kind, string Label, int Count);

/// <summary>
/// Expected events per hour of a day from its history, the number of active and same-weekday days, the
/// week-over-week change and the daily rate per kind.
/// </summary>
public sealed record DaySummary(DateOnly Day, double[] Hours, int Days, int SameWeekdays, double? Change,
    IReadOnlyList<(string Kind, double Rate)> Kinds);

public sealed record Chart(string Title, string Axis, IReadOnlyList<string> Labels, IReadOnlyList<ChartSeries> Series);

public sealed record ChartSeries(string Name, int[] Values);

public sealed record ReportLine(string Caption, long Count, string Detail);
