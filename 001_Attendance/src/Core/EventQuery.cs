/*
 * Describes an event search over an inclusive day range with optional filters, and turns that
 * range into tick bounds for comparisons.
 */
namespace Core;

public sealed record EventQuery(
    DateOnly From, DateOnly To, TimeWindow Window,
    string? Camera = null,
    IReadOnlyList<string>? Kinds = null,
    bool AlarmsOnly = false,
    string Words = "",
    bool UnseenOnly = false)
{
    /// <summary>
    /// Midnight starting From, inclusive; with End it forms a half-open range.
    /// </summary>
    public long Start => From.ToDateTime(TimeOnly.MinValue).Ticks;

    // Exclusive upper bound = start of the day after To.
    public long End => To.AddDays(1).ToDateTime(TimeOnly.MinValue).Ticks;

    public static EventQuery ForDay(DateOnly day) => new(day, day, TimeWindow.Any);

    public static EventQuery Ever => new(new DateOnly(2000, 1, 1), new DateOnly(2999, 12, 31), TimeWindow.Any);
}
