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

    /// <summary>
    /// The stored row of this alert on a camera channel: its rule and rule name, the rule's shape as
    /// GeometryText.ParseShape reads it back, and its box.
    /// </summary>
    public Detection2 ToDetection(AnalyticsConfig config, Guid camera, string cameraName, int channel, string model, string source = "")
        => new(At, camera, cameraName, channel, Kind, Kind, "", ClassId, Direction, Score, TrackId, Rule, model,
            RuleName: Name, Shape: GeometryText.FormatRuleLabel(config, Kind, Rule), Box: GeometryText.FormatBox(Box), Source: source);
}
