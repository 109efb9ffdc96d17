using Core;
using Devices;
using Messages = Resources.Messages;

namespace Attendance;

/// <summary>
/// Analytics settings of one camera channel, stored by ResultStore: the rule-set JSON of each rule kind
/// (RuleConverters form), the names, classes and thresholds of single rules keyed by MakeKey(kind, slot),
/// the watched classes and the recognition switches. Edited through Core.RuleEditor.
/// </summary>
public sealed record AnalyticsConfig
{
    /// <summary>
    /// Rule kinds in evaluation order. A kind's position times 100 plus the rule index is the state key
    /// AlertEngine uses for a rule.
    /// </summary>
    public static readonly string[] RuleKinds =
    [
        Messages.hU(), Messages.hu(), Messages.hw(), Messages.hX(), Messages.hV(), Messages.hx(), Messages.hY(),
        Messages.hv(), Messages.hW(), Messages.Ih(), Messages.hy(), Messages.hZ(), Messages.hz(),
    ];

    /// <summary>Rule-set JSON per kind; a kind without an entry has no rules.</summary>
    public Dictionary<string, string>? Zones { get; init; }

    /// <summary>A track raises rules only after a detection score of at least this within the last seconds.</summary>
    public double SureScore { get; init; } = 0.5;

    public bool ReadPlates { get; init; }
    public bool PersonAttributes { get; init; }
    public bool FaceAttendance { get; init; }
    public bool EstimateAge { get; init; }

    /// <summary>Watched classes of the older, channel-wide form; empty or null watches every class.</summary>
    public int[]? Classes { get; init; }

    public Dictionary<string, string>? Names { get; init; }
    public Dictionary<string, int[]>? RuleClasses { get; init; }
    public Dictionary<string, double>? Values { get; init; }

    /// <summary>Names of the counting lines in the older form, by line index.</summary>
    public string[]? LineNames { get; init; }

    public static string MakeKey(string kind, int slot) => $"{kind}:{slot}";

    public static bool IsLineKind(string kind)
        => kind == Messages.hU() || kind == Messages.hv() || kind == Messages.hW() || kind == Messages.Ih() || kind == Messages.hz();

    /// <summary>Every kind, a recognition kind included, keeps its area under its own name.</summary>
    public static string ZoneKindFor(string kind) => kind;

    /// <summary>An empty rule set for the kind: lines take 2 points, areas 3 to 20.</summary>
    public static string BuildRulesJson(string kind)
    {
        var line = IsLineKind(kind);
        return RuleConverters.SerializeRules(new ConstraintSet(line, RuleConverters.DefaultSlots, line ? 2 : 3, line ? 2 : 20,
            kind == Messages.hz() ? LabelFormatter.KnownLabels : line ? RuleConverters.LineDirections : RuleConverters.AreaDirections,
            false, Array.Empty<DetectionZone>()));
    }

    /// <summary>
    /// Counting lines carry a wording label (LabelFormatter.KnownLabels) as their direction; any other
    /// direction becomes the first label.
    /// </summary>
    public static string NormalizeDirections(string json)
    {
        var set = RuleConverters.DeserializeRules(json);
        return RuleConverters.SerializeRules(set with
        {
            Directions = LabelFormatter.KnownLabels,
            Rules = set.Rules.Select(rule => LabelFormatter.KnownLabels.Contains(rule.Direction) ? rule : rule with { Direction = Messages.In() }).ToArray(),
        });
    }

    public string GetZoneValue(string kind) => Zones?.GetValueOrDefault(kind) ?? "";

    public AnalyticsConfig WithZone(string kind, string json)
        => this with { Zones = new Dictionary<string, string>(Zones ?? []) { [kind] = json } };

    /// <summary>The rule's threshold; without one, the lower bound of the kind's range (0 for kinds without one).</summary>
    public double GetValue(string kind, int rule)
        => Values is not null && Values.TryGetValue(MakeKey(kind, rule), out var value) ? value : RuleEditor.GetKindDefaults(kind)?.Lo ?? 0;

    public string? LookupName(string kind, int rule)
    {
        if (Names?.GetValueOrDefault(MakeKey(kind, rule)) is { Length: > 0 } name) return name;
        return kind == Messages.hz() && LineNames is { } lines && rule >= 0 && rule < lines.Length && !string.IsNullOrWhiteSpace(lines[rule])
            ? lines[rule].Trim() : null;
    }

    public string LineDisplayName(int rule) => LookupName(Messages.hz(), rule) is { Length: > 0 } name ? name : $"{Messages.II()}{rule + 1}";

    /// <summary>The wording label of counting line <paramref name="rule"/>.</summary>
    public string GetDirection(int rule) => RuleEditor.GetRuleDirection(this, Messages.hz(), rule);

    public bool IsWatchedClass(int classId) => Classes is not { Length: > 0 } || Classes.Contains(classId);

    /// <summary>The rule's own classes, else the channel-wide ones.</summary>
    public IEnumerable<int> GetRuleClasses(string kind, int slot)
        => RuleClasses?.GetValueOrDefault(MakeKey(kind, slot)) ?? Classes ?? [];

    /// <summary>An empty class list lets every class through.</summary>
    public bool ContainsRuleClass(string kind, int rule, int classId)
    {
        var classes = GetRuleClasses(kind, rule).ToArray();
        return classes.Length == 0 || classes.Contains(classId);
    }
}
