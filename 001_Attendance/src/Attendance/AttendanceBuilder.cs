/*
 * Turns camera detections and manually entered punches into one attendance record per person per
 * day, then rolls those records up into monthly per-person summaries. BuildDailyRecords gathers
 * each person's punches by normalized code and sorts them by time. It then calls BuildDay for
 * every day in the range, which works out lateness, early leave, hours worked, overtime and a day
 * credit from the person's shift, holidays and leave. BuildMonthlySummaries only reads the
 * DailyAttendance list that BuildDailyRecords returns.
 */
using CamDiscovery;
using Devices;
using NaturalStringComparer = CaltaRio.Core.NaturalOrder;

namespace Attendance;

public static class AttendanceBuilder
{
    public const string AbsentLabel = "Vắng";
    public const string MissingTimeMark = "?";
    public const string SymbolLegend = "X đủ công · M đi muộn · S về sớm · MS muộn và sớm · ½ nửa công · V vắng · P nghỉ phép có lương · KL nghỉ không lương · ½P nửa ngày phép · L nghỉ lễ · L+ làm ngày lễ · + làm ngày nghỉ · ? thiếu giờ vào/ra";

    public static IReadOnlyList<DailyAttendance> BuildDailyRecords(IEnumerable<Detection2> detections, IReadOnlyList<FaceProfile> profiles, Employee roster, DateOnly firstDay, DateOnly lastDay, DateTime now)
    {
        // Maps each normalized code to that person's punches; each list is sorted by time before
        // any day is built.
        var punchesByCode = new Dictionary<string, List<PunchRecord>>();
        var people = new Dictionary<string, (string, string)>();
        // Profiles are loaded first, so a profile's name and group take priority over anything
        // derived later from a detection or roster punch.
        foreach (var profile in profiles) people[Employee.NormalizeCode(profile.Code)] = (profile.Name, profile.Group);
        foreach (var detection in detections.Where(d => d.Kind is var kind && kind == Resources.Messages.Ge()))
        {
            var code = Employee.NormalizeCode(RecordFormatter.FirstAttribute(detection));
            // Detections whose first attribute normalizes to an empty code are dropped and produce
            // no person.
            if (code.Length == 0) continue;
            if (!punchesByCode.TryGetValue(code, out var list)) punchesByCode[code] = list = [];
            list.Add(new PunchRecord(detection.At, detection.CameraName, false));
            // A code with no profile takes its name from the second segment of Attributes after
            // splitting on bI(), or aW() when there is no such segment.
            if (!people.ContainsKey(code)) people[code] = ((detection.Attributes ?? Resources.Messages.aW()).Split(Resources.Messages.bI()) is var parts && parts.Length > 1 ? parts[1] : Resources.Messages.aW(), Resources.Messages.aW());
        }
        foreach (AuditRecord manual in roster.Punches)
        {
            var code = Employee.NormalizeCode(manual.Code);
            if (!punchesByCode.TryGetValue(code, out var list)) punchesByCode[code] = list = [];
            list.Add(new PunchRecord(manual.At, Resources.Messages.kc(), true));
            if (!people.ContainsKey(code)) people[code] = (Resources.Messages.aW(), Resources.Messages.aW());
        }
        foreach (var punches in punchesByCode.Values) punches.Sort((x, y) => x.At.CompareTo(y.At));
        // Of two holidays on one day, the first one's name is used.
        var holidays = roster.Holidays.DistinctBy(h => h.Day).ToDictionary(h => h.Day, h => h.Name);
        var leaves = roster.Leaves.GroupBy(l => (Employee.NormalizeCode(l.Code), l.Day)).ToDictionary(g => g.Key, g => g.ToList());
        var result = new List<DailyAttendance>();
        // Every known person gets one record for each day from firstDay to lastDay inclusive, even
        // with no punches. If firstDay is after lastDay, no records are made.
        foreach (var (code, (name, department)) in people.OrderBy(p => p.Key, NaturalStringComparer.Instance))
            for (var day = firstDay; day <= lastDay; day = day.AddDays(1)) result.Add(BuildDay(code, name, department, day, roster.FindShift(code), punchesByCode.GetValueOrDefault(code) ?? [], holidays.GetValueOrDefault(day), leaves.GetValueOrDefault((code, day)), now));
        return result;
    }

    private static DailyAttendance BuildDay(string code, string name, string department, DateOnly date, WorkShift shift, List<PunchRecord> allPunches, string? holiday, List<LedgerEntry>? leave, DateTime now)
    {
        var start = date.ToDateTime(shift.Start);
        var end = start + shift.Length;
        // Punches count toward the day from four hours before shift start up to six hours after
        // shift end, but never later than twenty hours after start. A 16-hour shift from 06:00
        // ends at 22:00, so its window closes at 02:00 rather than 04:00.
        var windowStart = start - TimeSpan.FromHours(4);
        var windowEnd = end + TimeSpan.FromHours(6);
        if (windowEnd > start + TimeSpan.FromHours(20)) windowEnd = start + TimeSpan.FromHours(20);
        List<PunchRecord> punches = [.. allPunches.Where(p => p.At >= windowStart && p.At < windowEnd)];
        // Leave parts are summed over the person's entries for the day and capped at 1, so two
        // half-day entries plus another give 1, not 1.5.
        var leaveFraction = Math.Min(1, leave?.Sum(l => l.Part) ?? 0);
        var paidLeave = Math.Min(1, leave?.Where(l => l.Paid).Sum(l => l.Part) ?? 0);
        var leaveKind = leave?.FirstOrDefault()?.Kind ?? Resources.Messages.aW();
        var workday = shift.RunsOn(date) && holiday is null;
        DateTime? firstPunch = punches.Count > 0 ? punches[0].At : null;
        // A departure is recognized only when there are at least two punches at least one minute
        // apart, so double punches within the same minute count as a single punch.
        DateTime? lastPunch = punches.Count > 1 && punches[^1].At - punches[0].At >= TimeSpan.FromMinutes(1) ? punches[^1].At : null;
        // A lone punch after the shift midpoint is treated as a departure. For 08:00 with a 9-hour
        // length the midpoint is 12:30, so a single punch at 16:50 becomes lastPunch.
        if (firstPunch is DateTime single && lastPunch is null && single > start + shift.Length / 2) (lastPunch, firstPunch) = (single, null);
        var cameras = string.Join(Resources.Messages.aN(), punches.Select(p => p.Camera).Distinct().Order(NaturalStringComparer.Instance));
        var hasManualPunch = punches.Any(p => p.Manual);
        // windowEnd never exceeds end plus six hours, so this is true exactly when now has reached
        // windowEnd.
        var dayClosed = now >= end + TimeSpan.FromHours(6) || now >= windowEnd;

        // Only worked hours and overtime are rounded, to two decimals; credit is stored as
        // computed.
        DailyAttendance Record(int late, int early, double worked, double overtime, double credit, string note, string symbol) => new(date, code, name, department, shift.Name, firstPunch, lastPunch, late, early, Math.Round(worked, 2), Math.Round(overtime, 2), credit, note, symbol, punches.Count, hasManualPunch, cameras, leaveFraction);

        // With no punches, the checks run in this order: holiday gives credit 1, full leave gives
        // the paid part, and a shift day still in progress gives an empty record. A finished shift
        // day gives the paid part of partial leave, or credit 0 with kG(). A day the shift does
        // not run also gives credit 0.
        if (firstPunch is null && lastPunch is null) return holiday is not null ? Record(0, 0, 0, 0, 1, Resources.Messages.kD() + holiday, Resources.Messages.kd()) : leaveFraction >= 1 ? Record(0, 0, 0, 0, paidLeave, leaveKind, paidLeave >= 1 ? Resources.Messages.ke() : Resources.Messages.kE()) : shift.RunsOn(date) ? now < end ? Record(0, 0, 0, 0, 0, Resources.Messages.aW(), Resources.Messages.aW()) : leaveFraction > 0 ? Record(0, 0, 0, 0, paidLeave, leaveKind + Resources.Messages.kf(), paidLeave > 0 ? Resources.Messages.kg() : Resources.Messages.kG()) : Record(0, 0, 0, 0, 0, Resources.Messages.kH(), Resources.Messages.kG()) : Record(0, 0, 0, 0, 0, Resources.Messages.kF(), Resources.Messages.aW());
        var late = 0;
        var early = 0;
        // Once the grace is exceeded, the whole delay is counted, not the part beyond the grace.
        // With a grace of 5, an arrival at 08:07 gives late 7.
        if (workday && firstPunch is DateTime arrival && (arrival - start).TotalMinutes > shift.LateGrace) late = (int)Math.Round((arrival - start).TotalMinutes);
        if (workday && lastPunch is DateTime departure && (end - departure).TotalMinutes > shift.EarlyGrace) early = (int)Math.Round((end - departure).TotalMinutes);
        // With only one of the two punches, an open day reports lateness alone. Once closed, the
        // day gets credit 0 and the same symbol as a zero-credit day below.
        if (firstPunch is null || lastPunch is null) return !dayClosed ? Record(late, 0, 0, 0, 0, firstPunch is not null ? Resources.Messages.kI() : Resources.Messages.kh(), Resources.Messages.aW()) : Record(late, early, 0, 0, 0, firstPunch is null ? Resources.Messages.kJ() : Resources.Messages.ki(), Resources.Messages.kj());
        // Only time inside the shift counts. For 08:00–17:00 with a 60-minute break, punches at
        // 08:10 and 17:05 give 8.83 hours. That exceeds half of 9, so the break is deducted,
        // leaving 7.83.
        var worked = (EarlierOf(lastPunch.Value, end) - LaterOf(firstPunch.Value, start)).TotalHours;
        if (worked > shift.Length.TotalHours / 2) worked -= shift.BreakMinutes / 60.0;
        worked = Math.Max(0, worked);
        // Holidays land here even when the shift runs on that date. The whole punch span, not
        // clipped to the shift, is counted as both worked and overtime hours.
        if (!workday)
        {
            var span = (lastPunch.Value - firstPunch.Value).TotalHours;
            var hours = Math.Max(0, span > shift.Length.TotalHours / 2 ? span - shift.BreakMinutes / 60.0 : span);
            return Record(0, 0, hours, hours, holiday is not null ? 1 : 0, holiday is not null ? Resources.Messages.kk() + holiday : Resources.Messages.kK(), holiday is not null ? Resources.Messages.kl() : Resources.Messages.kL());
        }
        // Once the threshold is reached, all time after shift end is overtime. With OvertimeAfter
        // 30, leaving at 17:45 gives 0.75 hours and leaving at 17:20 gives 0. A negative
        // OvertimeAfter turns overtime off.
        var overtime = (lastPunch.Value - end).TotalMinutes >= shift.OvertimeAfter && shift.OvertimeAfter >= 0 ? (lastPunch.Value - end).TotalHours : 0;
        var ratio = shift.Net.TotalHours <= 0 ? 0 : worked / shift.Net.TotalHours;
        // Credit is measured against net hours. With 8 net hours, 7.83 worked gives a ratio of
        // 0.98 and full credit, while 3.5 worked gives 0.44 and half credit.
        var credit = ratio >= 0.75 ? 1 : ratio >= 0.375 ? 0.5 : 0;
        credit = Math.Min(1, credit + paidLeave);
        var notes = new List<string>();
        if (late > 0) notes.Add($"{Resources.Messages.kM()}{late}{Resources.Messages.cN()}");
        if (early > 0) notes.Add($"{Resources.Messages.km()}{early}{Resources.Messages.cN()}");
        if (credit < 1) notes.Add(credit == 0.5 ? Resources.Messages.kn() : Resources.Messages.kN());
        if (leaveFraction > 0) notes.Add(leaveKind + Resources.Messages.kO());
        if (overtime > 0) notes.Add($"{Resources.Messages.ko()}{overtime.ToString(Resources.Messages.kP(), SizeFormatter.Culture)}{Resources.Messages.cm()}");
        // Symbols are chosen in this order: zero credit, partial credit, late and early together,
        // late only, early only, and otherwise the full-day symbol.
        var symbol = credit == 0 ? Resources.Messages.kj() : credit < 1 ? Resources.Messages.kr() : late > 0 && early > 0 ? Resources.Messages.kR() : late > 0 ? Resources.Messages.kq() : early > 0 ? Resources.Messages.kQ() : Resources.Messages.kp();
        return Record(late, early, worked, overtime, credit, notes.Count == 0 ? Resources.Messages.kS() : string.Join(Resources.Messages.bI(), notes), symbol);
    }

    private static DateTime EarlierOf(DateTime first, DateTime second) => first < second ? first : second;
    private static DateTime LaterOf(DateTime first, DateTime second) => first > second ? first : second;

    public static IReadOnlyList<AttendanceSummary> BuildMonthlySummaries(IReadOnlyList<DailyAttendance> days, int year, int month)
    {
        var daysInMonth = DateTime.DaysInMonth(year, month);
        // Only records in the given month are used, grouped by code in natural order, with name
        // and group taken from the first record of each group.
        return [.. days.Where(d => d.Day.Year == year && d.Day.Month == month).GroupBy(d => d.Code).OrderBy(g => g.Key, NaturalStringComparer.Instance).Select(g =>
        {
            // Each code may have at most one record per day of the month; a duplicate makes
            // ToDictionary throw.
            var byDay = g.ToDictionary(d => d.Day.Day);
            var first = g.First();
            // The per-day symbol array has one slot per calendar day, and days without a record
            // get aW().
            return new AttendanceSummary(g.Key, first.Name, first.Group, g.Sum(d => d.Credit), g.Count(d => d.Present), g.Count(d => d.LateMinutes > 0), g.Sum(d => d.LateMinutes), g.Count(d => d.EarlyMinutes > 0), g.Sum(d => d.EarlyMinutes), Math.Round(g.Sum(d => d.OvertimeHours), 2), g.Count(d => d.Symbol == Resources.Messages.kG()), g.Sum(d => d.Leave), g.Count(d => d.Symbol == Resources.Messages.kd()), g.Count(d => d.Symbol == Resources.Messages.kj()), [.. Enumerable.Range(1, daysInMonth).Select(day => byDay.TryGetValue(day, out var record) ? record.Symbol : Resources.Messages.aW())]);
        })];
    }

    /// <summary>
    /// Manual is true only for punches taken from the roster, and those all share the camera name
    /// kc().
    /// </summary>
    private sealed record PunchRecord(DateTime At, string Camera, bool Manual);
}
