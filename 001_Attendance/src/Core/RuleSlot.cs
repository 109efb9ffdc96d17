using Attendance;

namespace Core;

/// <summary>
/// One listed analytics object: a rule of a kind at Slot, or a recognition kind at slot -1. On = active,
/// Drawn = its area has points.
/// </summary>
public sealed record RuleSlot(string Kind, int Slot, bool On, bool Drawn)
{
    public bool IsReading => Slot < 0;

    public string Key => AnalyticsConfig.MakeKey(Kind, Slot);
}
