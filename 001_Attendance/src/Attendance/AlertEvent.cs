using Core;

namespace Attendance;

/// <summary>
/// One alert raised by AlertEngine: the rule kind and index, the track and class (-1 for area-wide
/// alerts), the score, the box, the time, the crossing direction, the count (crowd) and the rule name.
/// </summary>
public sealed record AlertEvent(string Kind, int Rule, int TrackId, int ClassId, double Score, BoundingBox Box, DateTime At,
    string Direction, int Count, string Name)
{
    /// <summary>True for the kinds of configured analytics rules, as opposed to recognitions.</summary>
    public static bool IsCustomKind(string kind) => AnalyticsConfig.RuleKinds.Contains(kind);

    public static string LocalizeKind(string kind) => RuleEditor.ToDisplayName(kind);
}
