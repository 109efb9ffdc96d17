using DeviceDiscovery;

namespace Attendance;

/// <summary>
/// Shifts, the shift each code works, leaves, public holidays and punches.
/// The <c>With…</c> methods below copy every field and swap out one.
/// </summary>
public sealed record Employee(
    IReadOnlyList<WorkShift> Shifts,
    string DefaultShift,
    IReadOnlyDictionary<string, string> ShiftOf,
    IReadOnlyList<LedgerEntry> Leaves,
    IReadOnlyList<NamedDay> Holidays,
    IReadOnlyList<AuditRecord> Punches)
{
    /// <summary>What you get before the file exists. It works straight away.</summary>
    public static Employee Default =>
        new([fallbackShift], fallbackShift.Id, new Dictionary<string, string>(), [], [], []);

    public static readonly WorkShift fallbackShift =
        new(Resources.Messages.Kn(), Resources.Messages.KO(), new TimeOnly(8, 0), new TimeOnly(17, 0),
            60, 5, 5, 30, 31);

    public static readonly (string Token, bool LeavesTheShift)[] choices =
    {
        (Resources.Messages.Ko(), true), (Resources.Messages.KP(), true),
        (Resources.Messages.Kp(), false), (Resources.Messages.KQ(), false),
    };

    /// <summary>The shift for this code. Unknown ones default rather than throwing.</summary>
    public WorkShift FindShift(string code)
        => Shifts.FirstOrDefault(s => s.Id == ShiftOf.GetValueOrDefault(NormalizeCode(code)))
        ?? Shifts.FirstOrDefault(s => s.Id == DefaultShift)
        ?? Shifts.FirstOrDefault()
        ?? fallbackShift;

    public static string NormalizeCode(string code) => code.Trim().ToUpperInvariant();

    // ── edits: each one returns a new state ──────────────────────────────────────────────────────

    public Employee WithShift(WorkShift shift)
    {
        shift.Validate();
        // A shift with an existing id is replaced where it stands, keeping its position; a new id
        // is appended.
        var list = Shifts.Any(s => s.Id == shift.Id)
            ? Shifts.Select(s => s.Id == shift.Id ? shift : s).ToList()
            : [.. Shifts, shift];
        return this with { Shifts = list };
    }

    public Employee RemoveShift(string id)
    {
        // The default shift cannot be removed; codes assigned to a removed shift lose the
        // assignment and fall back to the default.
        if (id == DefaultShift) throw new RosterException(Resources.Messages.Kg(), Resources.Messages.KH());
        return this with
        {
            Shifts = Shifts.Where(s => s.Id != id).ToList(),
            ShiftOf = ShiftOf.Where(kv => kv.Value != id).ToDictionary(kv => kv.Key, kv => kv.Value),
        };
    }

    /// <summary>Give a code its own shift. <see cref="DefaultShift"/> (or null) means back to the default.</summary>
    public Employee WithShiftAssigned(string code, string? shift)
    {
        // The map is copied, so the current state's map is never changed.
        var map = ShiftOf.ToDictionary(kv => kv.Key, kv => kv.Value);
        if (shift is null || shift == DefaultShift) map.Remove(NormalizeCode(code));
        else map[NormalizeCode(code)] = shift;
        return this with { ShiftOf = map };
    }

    /// <summary>
    /// Put a leave on the calendar, one entry per day.
    ///
    /// Over a range, days the shift doesn't run on and days a public holiday already covers are
    /// left out of it.
    /// </summary>
    public Employee WithLeaveRange(string code, DateOnly start, DateOnly end, string reason,
        bool indefinite, bool half, string note)
    {
        if (end < start) throw new RosterException(Resources.Messages.Kh(), Resources.Messages.KI());
        // A half day is only accepted for a single date.
        if (half && end != start) throw new RosterException(Resources.Messages.Ki(), Resources.Messages.KJ());
        // The dates may be at most 366 days apart, so one range yields at most 367 entries.
        if (end.DayNumber - start.DayNumber > 366) throw new RosterException(Resources.Messages.Kh(), Resources.Messages.Kj());

        var shift = FindShift(code);
        var days = Enumerable
            .Range(0, end.DayNumber - start.DayNumber + 1)
            .Select(start.AddDays)
            .Where(d => start == end || (shift.RunsOn(d) && Holidays.All(h => h.Day != d)))
            .ToList();

        // Setting this very code again replaces what's there.
        var keep = Leaves.Where(l => NormalizeCode(l.Code) != NormalizeCode(code) || !days.Contains(l.Day));
        var added = days.Select(d => new LedgerEntry(NormalizeCode(code), d, reason, indefinite,
            half ? 0.5 : 1, note.Trim()));
        return this with { Leaves = keep.Concat(added).OrderBy(l => l.Day).ToList() };
    }
}
