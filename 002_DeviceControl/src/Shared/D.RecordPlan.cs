using System.Globalization;
using System.Text.Json;

namespace D;

/// <summary>
/// A weekly recording schedule as JSON: whether recording is on, and per week day (0 to 6) the
/// ranges in minutes of the day (0 to 1440), each continuous or on events.
/// </summary>
public static class RecordPlan
{
    public sealed record RecordPlanSlot(int Day, int StartMinute, int EndMinute, bool Continuous);

    private sealed record Plan(bool Enabled, IReadOnlyList<RecordPlanSlot> Slots);

    /// <summary>A minute of the day as "HH:mm"; 1440 is "24:00".</summary>
    public static string FormatMinute(int minute) => $"{minute / 60:00}:{minute % 60:00}";

    /// <summary>"HH:mm" or "HH:mm:ss" as minutes of the day (seconds dropped); null when it is no time of day.</summary>
    public static int? ParseMinute(string text)
    {
        string[] parts = text.Trim().Split(':');
        if (parts.Length is < 2 or > 3 || !parts.All(part => int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out _))) return null;
        int hour = int.Parse(parts[0], CultureInfo.InvariantCulture), minute = int.Parse(parts[1], CultureInfo.InvariantCulture);
        int second = parts.Length == 3 ? int.Parse(parts[2], CultureInfo.InvariantCulture) : 0;
        if (minute > 59 || second > 59 || hour > 24 || hour == 24 && (minute > 0 || second > 0)) return null;
        return hour * 60 + minute;
    }

    public static string ToJson(bool enabled, IEnumerable<RecordPlanSlot> slots) => JsonSerializer.Serialize(new Plan(enabled, slots.ToArray()));

    /// <summary>True when the text is a schedule (what ToJson writes).</summary>
    public static bool IsSchedule(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<Plan>(json) is { Slots: not null };
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>Reads a schedule; each range must lie inside one day and a day holds at most <paramref name="perDay"/> ranges.</summary>
    public static (bool Enabled, IReadOnlyList<RecordPlanSlot> Ranges) Parse(string json, int perDay)
    {
        Plan plan = JsonSerializer.Deserialize<Plan>(json) ?? throw new ArgumentException(null, nameof(json));
        IReadOnlyList<RecordPlanSlot> slots = plan.Slots ?? [];
        if (slots.Any(slot => slot.Day is < 0 or > 6 || slot.StartMinute < 0 || slot.EndMinute > 1440 || slot.EndMinute <= slot.StartMinute)
            || slots.GroupBy(slot => slot.Day).Any(day => day.Count() > perDay))
            throw new ArgumentException(null, nameof(json));
        return (plan.Enabled, slots);
    }
}
