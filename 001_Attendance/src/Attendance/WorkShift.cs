/*
 * Work shift with a weekday bit mask, start and end times, grace and overtime minutes, plus
 * derived length, net time and display texts. Length adds a day when the end is not after the
 * start, so Net and Hours build on it. Validate checks each range in turn and throws a
 * RosterException naming the first failing field.
 */
using BRABENO.CaltaRio.Core.Common;
using DeviceDiscovery;
namespace Attendance;

/// <summary>
/// A work shift. <c>Days</c> is a bit mask, Monday in the lowest bit.
/// An end at or before the start runs past midnight.
/// </summary>
public sealed record WorkShift(
    string Id,
    string Name,
    TimeOnly Start,
    TimeOnly End,
    int BreakMinutes = 60,
    int LateGrace = 5,
    int EarlyGrace = 5,
    int OvertimeAfter = 30,
    int Days = 31)
{
    public static readonly string[] ShortDayNames = ["Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun"];

    /// <summary>Monday is 0, Sunday is 6.</summary>
    public static int ToIsoDayIndex(DayOfWeek day) => ((int)day + 6) % 7;

    /// <summary>
    /// Shifts the mask by the ISO index: Wednesday is index 2, and the default 31 (Monday to
    /// Friday) has bit 2 set, so this returns true.
    /// </summary>
    public bool RunsOn(DateOnly date) => (Days >> ToIsoDayIndex(date.DayOfWeek) & 1) == 1;

    /// <summary>
    /// Example: 22:00 to 06:00 gives 6h + 24h − 22h = 8h; an equal start and end gives 24h.
    /// </summary>
    public TimeSpan Length => End > Start
        ? End - Start
        : End.ToTimeSpan() + TimeSpan.FromDays(1) - Start.ToTimeSpan();

    public bool Overnight => End <= Start;

    public TimeSpan Net => Length - TimeSpan.FromMinutes(BreakMinutes);

    public string DaysShown => string.Join(", ", ShortDayNames.Where((_, i) => (Days >> i & 1) == 1));

    public string Hours => $"{Start:HH:mm} – {End:HH:mm}" + (Overnight ? " (+1)" : "");

    public void Validate()
    {
        if (Name.Trim().Length == 0)
            throw new RosterException("Name", Strings.Get("ShiftNameMissing"));
        if (Length < TimeSpan.FromHours(1) || Length > TimeSpan.FromHours(20))
            throw new RosterException("Length", Strings.Get("ShiftLengthRange"));
        // The break must be shorter than the shift, so Net stays positive.
        if (BreakMinutes < 0 || TimeSpan.FromMinutes(BreakMinutes) >= Length)
            throw new RosterException("Break", Strings.Get("ShiftBreakRange"));
        if (LateGrace is < 0 or > 240)
            throw new RosterException("LateGrace", Strings.Get("ShiftGraceRange"));
        if (EarlyGrace is < 0 or > 240)
            throw new RosterException("EarlyGrace", Strings.Get("ShiftGraceRange"));
        if (OvertimeAfter is < 0 or > 600)
            throw new RosterException("Overtime", Strings.Get("ShiftOvertimeRange"));
        // Only the low seven bits are days; a mask with only higher bits set fails here.
        if ((Days & 127) == 0)
            throw new RosterException("Days", Strings.Get("ShiftDaysMissing"));
    }
}
