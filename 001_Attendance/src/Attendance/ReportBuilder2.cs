/*
 * Turns stored detection rows and hourly line-crossing counts into report lines for one camera
 * channel. BuildCameraReport first filters both inputs to the camera and channel. It then walks
 * the enabled rules and the feature flags, emitting a DetectionLine or CountLine for each one.
 * Every key it emits is recorded, so rows left without a configured rule still get their own line
 * at the end. DescribeRule builds the captions, and DescribeCounts builds the per-class
 * breakdowns.
 */
using System.Globalization;
using System.Text.Json;
using Core;
using Devices;
using Messages = Resources.Messages;

namespace Attendance;

/// <summary>Summary lines for one camera channel: one per configured zone or line rule, plus the plate,
/// attribute and attendance totals and any rows whose rule is no longer configured.</summary>
public static class ReportBuilder2
{
    /// <summary>
    /// GetCultureInfo throws for an unknown culture name, so a bad resource value makes the first
    /// use of this class fail.
    /// </summary>
    static readonly CultureInfo Culture = CultureInfo.GetCultureInfo(Messages.jc());

    static string FormatCount(long value) => value.ToString(Messages.Jq(), Culture);

    public static string DescribeRule(AnalyticsConfig rules, string kind, int rule)
    {
        // The value is read once, and each kind branch below reads it in its own way.
        double value = rules.GetValue(kind, rule);
        string suffix;
        if (kind == Messages.hu())
            suffix = value > 0d ? $"{Messages.JR()}{value}{Messages.Jr()}" : Messages.aW();
        else if (kind == Messages.hV())
            suffix = $"{Messages.JS()}{value}{Messages.Jr()}";
        else if (kind == Messages.hx())
            suffix = $"{Messages.Js()}{value}{Messages.Jr()}";
        else if (kind == Messages.hY())
            suffix = $"{Messages.JS()}{Math.Max(2, (int)value)}{Messages.JT()}";
        else if (kind == Messages.hy())
            suffix = $"{Messages.Jt()}{value}{Messages.Jr()}";
        else if (kind == Messages.hZ())
            suffix = $"{Messages.JU()}{value}{Messages.Jr()}";
        else
            suffix = Messages.aW();

        // The line-counting kind returns its display name here, so the suffix built above is never
        // used for it.
        if (kind == Messages.hz())
            return Messages.Ju() + rules.LineDisplayName(rule) + Messages.JV();
        // A configured name takes priority over the generated numbered label.
        var name = rules.LookupName(kind, rule);
        if (name != null && name.Length > 0)
            return AlertEvent.LocalizeKind(kind) + Messages.Jv() + name + Messages.JV() + suffix;
        // For kind hW, rule 0 gets its own label and other rules show the raw index; other kinds
        // show rule + 1, so rule 0 appears as 1.
        var label = kind == Messages.hW()
            ? (rule != 0 ? $"{Messages.JW()}{rule}" : Messages.Jw())
            : $"{RuleEditor.ToDisplayName(kind)}{Messages.BD()}{rule + 1}";
        return label + suffix;
    }

    public static IReadOnlyList<ReportLine> BuildCameraReport(
        AnalyticsConfig? rules, Guid camera, int channel, IEnumerable<EventStore.Detection> rows,
        IEnumerable<CameraHourRecord> counts, Func<string?, string> className)
    {
        // The id is formatted to match the string CameraId stored in rows, because the comparison
        // is plain string equality.
        string cam = camera.ToString(Messages.df());
        // Both filtered lists are materialized because each is enumerated once per rule.
        var mine = rows.Where(r => r.CameraId == cam && r.Channel == channel).ToList();
        var mineCounts = counts.Where(c => c.Camera == camera && c.Channel == channel).ToList();
        var result = new List<ReportLine>();
        // This holds every key already reported, so the leftover passes below skip it; feature
        // kinds use rule -1.
        HashSet<(string Kind, int Rule)> configured = [];
        if (rules != null)
        {
            foreach (var kind in AnalyticsConfig.RuleKinds)
            {
                if (kind == Messages.Ih()) continue;
                var raw = rules.GetZoneValue(kind);
                if (raw == null || raw.Length == 0) continue;
                ConstraintSet zr;
                // A stored rule set that fails to parse skips the whole kind, and any other
                // exception type propagates.
                try { zr = RuleConverters.DeserializeRules(raw); }
                catch (Exception ex) when (ex is FormatException or JsonException or ArgumentException) { continue; }
                for (var r = 0; r < zr.Rules.Count; r++)
                {
                    // Rules that are disabled or have fewer than two points are not added to
                    // configured, so their rows reappear among the leftover lines.
                    if (!zr.Rules[r].On || zr.Rules[r].Points.Count < 2) continue;
                    configured.Add((kind, r));
                    var tag = DescribeRule(rules, kind, r);
                    var rule = r;
                    // The line-counting kind reads hourly counts and every other kind reads
                    // detections.
                    result.Add(kind == Messages.hz()
                        ? CountLine(rules, rule, tag, mineCounts.Where(c => c.Rule == rule).ToList(), className)
                        : DetectionLine(tag, mine.Where(m => m.Kind == kind && m.Rule == rule).ToList(), className, Messages.aW()));
                }
            }
            if (rules.ReadPlates)
            {
                // The -1 key matches the grouping below, which collapses all rules of the feature
                // kinds.
                configured.Add((Messages.GF(), -1));
                result.Add(DetectionLine(Messages.IG(), mine.Where(m => m.Kind == Messages.GF()).ToList(), className, Messages.JX()));
            }
            if (rules.PersonAttributes)
            {
                configured.Add((Messages.Gf(), -1));
                result.Add(DetectionLine(Messages.Ig() + (rules.EstimateAge ? Messages.Jx() : Messages.aW()),
                    mine.Where(m => m.Kind == Messages.Gf()).ToList(), className, Messages.JY()));
            }
            if (rules.FaceAttendance)
            {
                configured.Add((Messages.Ge(), -1));
                result.Add(DetectionLine(Messages.Jy(), mine.Where(m => m.Kind == Messages.Ge()).ToList(), className, Messages.JZ()));
            }
        }
        // Leftover detections exclude the line-counting kind, which is covered by mineCounts.
        // Ordering by kind, then rule, keeps the output order stable.
        foreach (var group in mine
            .Where(m => m.Kind != Messages.hz() && !configured.Contains((m.Kind, IsPersonKind(m.Kind) ? -1 : m.Rule)))
            .GroupBy(m => (Kind: m.Kind, Rule: IsPersonKind(m.Kind) ? -1 : m.Rule))
            .OrderBy(g => g.Key.Kind, StringComparer.Ordinal).ThenBy(g => g.Key.Rule))
        {
            // A negative rule means a feature kind, so the label has no index.
            var label = group.Key.Rule < 0
                ? AlertEvent.LocalizeKind(group.Key.Kind)
                : $"{AlertEvent.LocalizeKind(group.Key.Kind)}{Messages.BD()}{group.Key.Rule + 1}";
            result.Add(DetectionLine(label + Messages.Jz(), [.. group], className, Messages.aW()));
        }
        // When rules is null, a fresh AnalyticsConfig supplies the direction labels for leftover
        // counts.
        foreach (var group in mineCounts.Where(c => !configured.Contains((Messages.hz(), c.Rule)))
            .GroupBy(c => c.Rule).OrderBy(g => g.Key))
        {
            result.Add(CountLine(rules ?? new AnalyticsConfig(), group.Key,
                $"{Messages.jA()}{group.Key + 1}{Messages.Jz()}", [.. group], className));
        }
        return result;
    }

    static ReportLine DetectionLine(string caption, IReadOnlyList<EventStore.Detection> rows,
        Func<string?, string> className, string unit = "")
    {
        var models = rows.GroupBy(m => m.Model).ToList();
        // An empty rule still yields a line with a zero total.
        if (rows.Count == 0)
            return new ReportLine(caption, 0L, Messages.ja());
        // With a single model, the detail prefers the class breakdown, then the total with its
        // unit, then the default string.
        if (models.Count <= 1)
        {
            var classes = DescribeCounts(rows);
            return new ReportLine(caption, rows.Sum(m => m.N),
                classes.Length > 0 ? classes
                : unit.Length > 0 ? FormatCount(rows.Sum(m => m.N)) + Messages.BD() + unit
                : Messages.aW());
        }
        // With several models, the line total is the largest per-model sum, not their sum: models
        // with 5 and 3 give 5. Parts are listed in descending order of count.
        var perModel = models
            .Select(g => (Name: className(g.Key), Count: g.Sum(m => m.N), Classes: DescribeCounts(g)))
            .OrderByDescending(m => m.Count).ToList();
        return new ReportLine(caption, perModel.Max(m => m.Count),
            string.Join(Messages.jB(), perModel.Select(m => m.Name + Messages.Bo() + FormatCount(m.Count)
                + (m.Classes.Length > 0 ? Messages.ao() + m.Classes + Messages.ci() : Messages.aW()))));
    }

    static ReportLine CountLine(AnalyticsConfig rules, int rule, string caption, IReadOnlyList<CameraHourRecord> rows,
        Func<string?, string> className)
    {
        // The title and detail labels name the two directions configured for this rule.
        var (title, detail) = LabelFormatter.LocalizePair(rules.GetDirection(rule));
        if (rows.Count == 0)
            return new ReportLine(caption, 0L, title + Messages.jb() + detail + Messages.jC());
        // Both sums are widened to long before adding.
        string Directions(IEnumerable<CameraHourRecord> set) =>
            $"{title}{Messages.BD()}{FormatCount(set.Sum(c => (long)c.Forward))}{Messages.bI()}{detail}{Messages.BD()}{FormatCount(set.Sum(c => (long)c.Backward))}";
        // A null model is grouped under the default resource string, and className receives that
        // string rather than null.
        var models = rows.GroupBy(c => c.Model ?? Messages.aW()).ToList();
        // The total adds both directions, so 4 forward and 6 backward give 10.
        if (models.Count <= 1)
            return new ReportLine(caption, rows.Sum(c => (long)c.Forward + c.Backward),
                Directions(rows) + Messages.ao() + DescribeCounts(rows) + Messages.ci());
        var perModel = models
            .Select(g => (Name: className(g.Key), Count: g.Sum(c => (long)c.Forward + c.Backward),
                Text: Directions(g) + Messages.ao() + DescribeCounts(g) + Messages.ci()))
            .OrderByDescending(m => m.Count).ToList();
        // As with detections, several models report the largest per-model total.
        return new ReportLine(caption, perModel.Max(m => m.Count),
            string.Join(Messages.jB(), perModel.Select(m => m.Name + Messages.Bo() + m.Text)));
    }

    /// <summary>
    /// These three kinds are per-channel features whose rule index is ignored when grouping.
    /// </summary>
    internal static bool IsPersonKind(string kind) =>
        kind == Messages.GF() || kind == Messages.Gf() || kind == Messages.Ge();

    /// <summary>
    /// Negative class ids are dropped, and ids that share a label merge into one entry ordered by
    /// total N.
    /// </summary>
    internal static string DescribeCounts(IEnumerable<EventStore.Detection> rows) =>
        string.Join(Messages.aN(), rows.Where(m => m.ClassId >= 0)
            .GroupBy(m => DetectionClasses.GetLabel(m.ClassId))
            .OrderByDescending(g => g.Sum(m => m.N))
            .Select(g => g.Key + Messages.BD() + FormatCount(g.Sum(m => m.N))));

    /// <summary>
    /// Every class id is kept here, and entries are ordered by combined forward and backward
    /// counts.
    /// </summary>
    internal static string DescribeCounts(IEnumerable<CameraHourRecord> rows) =>
        string.Join(Messages.aN(), rows
            .GroupBy(c => DetectionClasses.GetLabel(c.ClassId))
            .OrderByDescending(g => g.Sum(c => c.Forward + c.Backward))
            .Select(g => g.Key + Messages.BD() + FormatCount(g.Sum(c => (long)c.Forward + c.Backward))));
}
