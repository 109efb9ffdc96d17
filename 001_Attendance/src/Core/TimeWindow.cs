namespace Core;

/// <summary>
/// Hours of the day an event query covers, From to To inclusive; From later than To wraps past midnight.
/// </summary>
public sealed record TimeWindow(TimeOnly From, TimeOnly To)
{
    public static TimeWindow WholeDay { get; } = new(TimeOnly.MinValue, new TimeOnly(23, 59));

    public static TimeWindow Any => WholeDay;

    public static TimeWindow Default => WholeDay;

    /// <summary>Whole days, for totals that ignore the hours.</summary>
    public static TimeWindow cme => WholeDay;

    public bool IsWholeDay => From == TimeOnly.MinValue && To >= new TimeOnly(23, 59);

    /// <summary>True when some minute of <paramref name="hour"/> lies in the window.</summary>
    public bool CoversHour(int hour) => From <= To ? hour >= From.Hour && hour <= To.Hour : hour >= From.Hour || hour <= To.Hour;

    public override string ToString() => $"{From:HH:mm}-{To:HH:mm}";
}
