/*
 * Edits the per-kind ROI rules of an AnalyticsConfig as pure transformations that always return a
 * new config. Each mutator loads a kind's rule set with LoadRuleSet, replaces one slot through
 * WithRule, serializes the result with RuleConverters and stores it back with WithZone or a `with`
 * copy. The Messages.hW() kind spans two stored rule sets, itself and Messages.Ih(), and
 * ResolveSlot picks one from subSlot. The three person kinds map to recognition flags and to a
 * zone kind from AnalyticsConfig.ZoneKindFor. ListActiveSlots decides which slots count as in use;
 * FindFreeSlot and Normalize build on it, and per-slot names, classes and values are keyed by
 * AnalyticsConfig.MakeKey(kind, slot).
 */
using System.Text.Json;
using Attendance;
using Devices;
using Messages = Resources.Messages;
namespace Core;

/// <summary>
/// Luật ROI: thao tác chỉnh sửa. Thuần dữ liệu.
/// </summary>
public static class RuleEditor {
    public const string WarningLabel = "Cảnh báo";

    public const string CountLabel = "Đếm";

    public const string RecognitionLabel = "Nhận dạng";

    /// <summary>
    /// Fifteen kind-to-group pairs in three groups; their order is the order in which
    /// ListActiveSlots reports slots.
    /// </summary>
    public static readonly (string Group, string Kind)[] CategoryPairs =
    [
        (Messages.ht(), Messages.hU()), (Messages.ht(), Messages.hu()), (Messages.ht(), Messages.hw()), (Messages.ht(), Messages.hX()),
        (Messages.ht(), Messages.hV()), (Messages.ht(), Messages.hx()), (Messages.ht(), Messages.hY()), (Messages.ht(), Messages.hv()),
        (Messages.ht(), Messages.hW()), (Messages.ht(), Messages.hy()), (Messages.ht(), Messages.hZ()),
        (Messages.IO(), Messages.hz()),
        (Messages.Io(), Messages.GF()), (Messages.Io(), Messages.Gf()), (Messages.Io(), Messages.Ge()),
    ];

    public static readonly string[] CategoryKinds = [Messages.ht(), Messages.IO(), Messages.Io()];

    /// <summary>
    /// LoadRuleSet pads every rule set to at least this many rules, so slots 0 to 3 always exist,
    /// and FindFreeSlot scans at least this many indices.
    /// </summary>
    public const int MinSlotCount = 4;

    /// <summary>
    /// When no pair matches, FirstOrDefault yields a default tuple whose Group is null, so the
    /// result falls back to Messages.ht().
    /// </summary>
    public static string FindCategory(string kind) => CategoryPairs.FirstOrDefault(pair => pair.Kind == kind).Group ?? Messages.ht();

    /// <summary>
    /// Person kinds have no numbered rules; they are reported with slot -1 and controlled by
    /// recognition flags.
    /// </summary>
    public static bool IsPersonKind(string kind) => kind == Messages.GF() || kind == Messages.Gf() || kind == Messages.Ge();

    /// <summary>
    /// Unknown kinds are returned unchanged as their own display name.
    /// </summary>
    public static string ToDisplayName(string kind) => kind switch {
        _ when kind == Messages.hU() => Messages.IA(),
        _ when kind == Messages.hu() => Messages.Ia(),
        _ when kind == Messages.hw() => Messages.IB(),
        _ when kind == Messages.hX() => Messages.Ib(),
        _ when kind == Messages.hV() => Messages.IC(),
        _ when kind == Messages.hx() => Messages.Ic(),
        _ when kind == Messages.hY() => Messages.ID(),
        _ when kind == Messages.hv() => Messages.Id(),
        _ when kind == Messages.hW() => Messages.IE(),
        _ when kind == Messages.hy() => Messages.Ie(),
        _ when kind == Messages.hZ() => Messages.IF(),
        _ when kind == Messages.hz() => Messages.If(),
        _ when kind == Messages.GF() => Messages.IG(),
        _ when kind == Messages.Gf() => Messages.Ig(),
        _ when kind == Messages.Ge() => Messages.IH(),
        _ => kind,
    };

    public static bool IsKnownKey(string key) => AnalyticsConfig.IsLineKind(key);

    /// <summary>Nhãn hiển thị của một đối tượng.</summary>
    public static string DescribeSlot(AnalyticsConfig config, RuleSlot entry) {
        // For Messages.hW() the name is always looked up at slot 0, whatever entry.Slot holds.
        if (entry.IsReading) return ToDisplayName(entry.Kind);
        if (entry.Kind == Messages.hW()) { var lineName = config.LookupName(Messages.hW(), 0); return lineName is { Length: > 0 } ? lineName : ToDisplayName(Messages.hW()); }
        var label = config.LookupName(entry.Kind, entry.Slot);
        // The fallback label is 1-based: for slot 2 it is the display name, then Messages.BD(),
        // then "3".
        return label is { Length: > 0 } ? label : $"{ToDisplayName(entry.Kind)}{Messages.BD()}{entry.Slot + 1}";
    }

    /// <summary>Mọi đối tượng đang có ROI (đã vẽ hoặc đã bật).</summary>
    public static IReadOnlyList<RuleSlot> ListActiveSlots(AnalyticsConfig config) {
        var slots = new List<RuleSlot>();
        foreach (var (_, kind) in CategoryPairs) {
            // A person kind yields one entry when its flag is on or its zone has at least one
            // drawn area; Drawn is always reported as true for it.
            if (IsPersonKind(kind)) {
                var enabled = IsRecognitionEnabled(config, kind);
                if (enabled || GetRulePointGroups(config, kind).Count > 0) { slots.Add(new RuleSlot(kind, -1, enabled, true)); }
                continue;
            }
            var ruleSet = LoadRuleSet(config, kind);
            // Messages.hW() is skipped when it has no first rule, or when that rule is off and has
            // no points and no Messages.Ih() rule is drawn.
            if (kind == Messages.hW()) {
                var first = ruleSet.Rules.Count > 0 ? ruleSet.Rules[0] : null;
                if (first is null || (!first.On && first.Points.Count <= 0
                                   && !LoadRuleSet(config, Messages.Ih()).Rules.Any(HasEnoughPoints))) { continue; }
                // It counts as drawn only when both its first rule and at least one Messages.Ih()
                // rule have two or more points; On also needs that.
                var drawn = HasEnoughPoints(first) && LoadRuleSet(config, Messages.Ih()).Rules.Any(HasEnoughPoints);
                slots.Add(new RuleSlot(kind, 0, first.On && drawn, drawn));
                continue;
            }
            for (var n = 0; n < ruleSet.Rules.Count; n++) {
                var rule = ruleSet.Rules[n];
                // Other kinds list every rule that is drawn or switched on; On is reported only if
                // the rule is also drawn.
                if (HasEnoughPoints(rule) || rule.On) { slots.Add(new RuleSlot(kind, n, rule.On && HasEnoughPoints(rule), HasEnoughPoints(rule))); }
            }
        }
        return slots;
    }

    /// <summary>
    /// Returns -1 when nothing is free; person kinds and Messages.hW() have a single slot, 0, which
    /// is free only while not active.
    /// </summary>
    public static int FindFreeSlot(AnalyticsConfig config, string kind) {
        if (IsPersonKind(kind)) { return ListActiveSlots(config).Any(entry => entry.Kind == kind) ? -1 : 0; }
        if (kind == Messages.hW()) { return ListActiveSlots(config).Any(entry => entry.Kind == kind) ? -1 : 0; }
        var ruleSet = LoadRuleSet(config, kind);
        // An index past the stored rules counts as free. Example: Slots 4 with rules 0 and 1 drawn
        // and rules 2 and 3 blank returns 2.
        for (var n = 0; n < Math.Max(ruleSet.Slots, MinSlotCount); n++) { if (n >= ruleSet.Rules.Count || (!HasEnoughPoints(ruleSet.Rules[n]) && !ruleSet.Rules[n].On)) { return n; } }
        return -1;
    }

    /// <summary>
    /// Only switches the recognition flag on; SetRecognitionEnabled sets FaceAttendance for any
    /// kind that is neither plate nor attribute.
    /// </summary>
    public static AnalyticsConfig ResetKind(AnalyticsConfig config, string kind) => SetRecognitionEnabled(config, kind, true);

    public static AnalyticsConfig SetRulePoints(AnalyticsConfig config, string kind, int slot, int subSlot,
        IReadOnlyList<Point2D> points, string? direction = null) {
        var (ruleKind, ruleSlot) = ResolveSlot(kind, slot, subSlot);
        var ruleSet = LoadRuleSet(config, ruleKind);
        var current = RuleAt(ruleSet, ruleSlot);
        // Drawing always switches the rule on. Direction takes the argument first, then the stored
        // direction, then the kind's default.
        var updated = current with {
            Points = points.ToArray(), On = true,
            Direction = direction ?? (current.Direction.Length > 0 ? current.Direction : DefaultDirection(ruleKind, ruleSlot)),
        };
        config = config.WithZone(ruleKind, RuleConverters.SerializeRules(WithRule(ruleSet, ruleSlot, updated)));
        // Class lists are keyed by the caller's kind and slot, not the resolved ones, and are
        // seeded from GetAllowedClasses only when none exist; `!= true` also covers a null
        // RuleClasses.
        if (!IsPersonKind(kind) && config.RuleClasses?.ContainsKey(AnalyticsConfig.MakeKey(kind, slot)) != true) {
            var classes = GetAllowedClasses(kind);
            if (classes is { Count: > 0 }) { config = SetRuleClasses(config, kind, slot, classes); }
        }

        return config;
    }

    /// <summary>Xoá hình học của ROI nhưng giữ kích hoạt.</summary>
    public static AnalyticsConfig ClearRule(AnalyticsConfig config, string kind, int slot, int subSlot) {
        var (ruleKind, ruleSlot) = ResolveSlot(kind, slot, subSlot);
        var ruleSet = LoadRuleSet(config, ruleKind);
        // A slot past the stored rules leaves the config unchanged.
        if (ruleSlot >= ruleSet.Rules.Count) { return config; }
        // Activation survives only for an unredirected, non-person slot; Messages.Ih() sub-rules
        // and person zones are switched off.
        var keepOn = ruleKind == kind && !IsPersonKind(kind) && ruleSet.Rules[ruleSlot].On;
        return config.WithZone(ruleKind, RuleConverters.SerializeRules(WithRule(ruleSet, ruleSlot, ruleSet.Rules[ruleSlot] with { Points = [], On = keepOn })));
    }

    public static IReadOnlyList<Point2D> GetRulePoints(AnalyticsConfig config, string kind, int slot, int subSlot) {
        var (ruleKind, ruleSlot) = ResolveSlot(kind, slot, subSlot);
        var ruleSet = LoadRuleSet(config, ruleKind);
        return ruleSlot < ruleSet.Rules.Count ? ruleSet.Rules[ruleSlot].Points : Array.Empty<Point2D>();
    }

    /// <summary>Hướng một đối tượng.</summary>
    public static string GetRuleDirection(AnalyticsConfig config, string kind, int slot) {
        // Falls back to the default when the slot is out of range or its stored direction is
        // empty.
        var ruleSet = LoadRuleSet(config, kind);
        return slot >= 0 && slot < ruleSet.Rules.Count && ruleSet.Rules[slot].Direction.Length > 0
            ? ruleSet.Rules[slot].Direction : DefaultDirection(kind, slot);
    }

    /// <summary>Đặt hướng tường minh của một đối tượng.</summary>
    public static AnalyticsConfig SetRuleDirection(AnalyticsConfig config, string kind, int slot, string direction) {
        var ruleSet = LoadRuleSet(config, kind);
        // Does not go through ResolveSlot; WithRule pads the set when the slot is past its end.
        return config.WithZone(kind, RuleConverters.SerializeRules(WithRule(ruleSet, slot, RuleAt(ruleSet, slot) with { Direction = direction })));
    }

    /// <summary>Bật / tắt kích hoạt của một đối tượng.</summary>
    public static AnalyticsConfig SetSlotDrawn(AnalyticsConfig config, RuleSlot entry, bool on) {
        if (entry.IsReading) { return SetRecognitionEnabled(config, entry.Kind, on); }
        // Switching on an undrawn slot is refused and returns the config unchanged; switching off
        // is always applied.
        if (on && !entry.Drawn) { return config; }
        var ruleSet = LoadRuleSet(config, entry.Kind);
        return config.WithZone(entry.Kind, RuleConverters.SerializeRules(WithRule(ruleSet, entry.Slot, RuleAt(ruleSet, entry.Slot) with { On = on })));
    }

    public static AnalyticsConfig ClearSlot(AnalyticsConfig config, RuleSlot entry) {
        // A reading entry turns its flag off and overwrites its zone value with Messages.aW().
        if (entry.IsReading) { return SetRecognitionEnabled(config, entry.Kind, false).WithZone(AnalyticsConfig.ZoneKindFor(entry.Kind), Messages.aW()); }
        // Messages.hW() clears both of its rule sets, and slot -1 makes the Select below blank
        // every rule in each.
        var targets = entry.Kind == Messages.hW() ? new[] { (Messages.hW(), -1), (Messages.Ih(), -1) } : new[] { (entry.Kind, entry.Slot) };
        foreach (var (kind, slot) in targets) {
            var ruleSet = LoadRuleSet(config, kind);
            var cleared = ruleSet with {
                Rules = ruleSet.Rules.Select((rule, n) => slot >= 0 && n != slot ? rule : new DetectionZone(false, Array.Empty<Point2D>(), DefaultDirection(kind, n), 0)).ToArray(),
            };
            config = config.WithZone(kind, RuleConverters.SerializeRules(cleared));
        }
        var key = AnalyticsConfig.MakeKey(entry.Kind, entry.Slot);
        // Removes the slot's name, classes and value; for Messages.hz() it also blanks the
        // matching LineNames entry.
        return config with {
            Names = RemoveKey(config.Names, key), RuleClasses = RemoveKey(config.RuleClasses, key), Values = RemoveKey(config.Values, key),
            LineNames = entry.Kind == Messages.hz()
                ? config.LineNames?.Select((lineName, n) => n == entry.Slot ? Messages.aW() : lineName).ToArray()
                : config.LineNames,
        };
    }

    /// <summary>Đặt tên cho một đối tượng, bỏ tên nếu đặt về đúng chuỗi gốc.</summary>
    public static AnalyticsConfig SetLineName(AnalyticsConfig config, string kind, int slot, string name) {
        var key = AnalyticsConfig.MakeKey(kind, slot);
        name = name.Trim();
        Dictionary<string, string> names = new(config.Names ?? []);
        // The name is dropped when blank or equal to the generated label, or, for Messages.hz(),
        // to Messages.II() plus the 1-based slot.
        if (name.Length == 0 || name == $"{ToDisplayName(kind)}{Messages.BD()}{slot + 1}" || (kind == Messages.hz() && name == $"{Messages.II()}{slot + 1}"))
        {
            names.Remove(key);
        }
        else
        {
            names[key] = name;
        }
        var lineNames = kind == Messages.hz() ? config.LineNames?.Select((lineName, n) => n == slot ? Messages.aW() : lineName).ToArray() : config.LineNames;
        // An empty dictionary is stored as null.
        return config with { Names = names.Count > 0 ? names : null, LineNames = lineNames };
    }

    /// <summary>
    /// Copies the dictionary and stores the ids deduplicated and sorted, so [3, 1, 3] becomes [1,
    /// 3].
    /// </summary>
    public static AnalyticsConfig SetRuleClasses(AnalyticsConfig config, string kind, int slot, IEnumerable<int> classIds)
        => config with {
            RuleClasses = new Dictionary<string, int[]>(config.RuleClasses ?? [])
                { [AnalyticsConfig.MakeKey(kind, slot)] = classIds.Distinct().Order().ToArray() },
        };

    /// <summary>Gán ngưỡng số cho một slot tham số.</summary>
    public static AnalyticsConfig SetRuleValue(AnalyticsConfig config, string kind, int slot, double value)
        => config with {
            Values = new Dictionary<string, double>(config.Values ?? [])
                { [AnalyticsConfig.MakeKey(kind, slot)] = value },
        };

    /// <summary>
    /// Kinds not listed allow class 0 only; Messages.hY() and Messages.hy() allow none.
    /// </summary>
    public static IReadOnlyList<int> GetAllowedClasses(string kind) {
        if (kind == Messages.hx())
        {
            return [2, 3];
        }
        if (kind == Messages.hv() || kind == Messages.hW())
        {
            return DetectionClasses.VehicleClassIds;
        }
        if (kind == Messages.hZ())
        {
            return DetectionClasses.PairedClassIds;
        }
        if (kind == Messages.hY() || kind == Messages.hy())
        {
            return Array.Empty<int>();
        }
        return [0];
    }

    /// <summary>
    /// Null means Normalize keeps saved classes unfiltered; an empty list means Normalize does not
    /// seed classes for that kind.
    /// </summary>
    public static IReadOnlyList<int>? GetDefaultClasses(string kind) {
        if (kind == Messages.hx() || kind == Messages.hv() || kind == Messages.hW())
        {
            return [1, 2, 3, 5, 7];
        }
        if (kind == Messages.hZ())
        {
            return DetectionClasses.PairedClassIds;
        }
        if (kind == Messages.hY() || kind == Messages.hy())
        {
            return Array.Empty<int>();
        }
        return IsPersonKind(kind) ? Array.Empty<int>() : null;
    }

    /// <summary>
    /// Head and tail texts with a Lo to Hi numeric range; null marks kinds for which Normalize
    /// seeds no value.
    /// </summary>
    public static (string Head, string Tail, double Lo, double Hi)? GetKindDefaults(string kind) => kind switch {
        _ when kind == Messages.hu() => (Messages.Ii(), Messages.IJ(), 0, 60),
        _ when kind == Messages.hV() => (Messages.Ij(), Messages.IJ(), 5, 3600),
        _ when kind == Messages.hx() => (Messages.IK(), Messages.IJ(), 10, 86400),
        _ when kind == Messages.hY() => (Messages.Ik(), Messages.IL(), 2, 200),
        _ when kind == Messages.hy() => (Messages.Il(), Messages.IJ(), 2, 60),
        _ when kind == Messages.hZ() => (Messages.IM(), Messages.IJ(), 2, 120),
        _ => null,
    };

    public static AnalyticsConfig Normalize(AnalyticsConfig config) {
        // Normalize's own output always has an empty Classes array and null LineNames, so such a
        // config is returned as is.
        if (config.Classes is { Length: 0 } && config.LineNames is null) { return config; }
        Dictionary<string, string> names = new(config.Names ?? []);
        // Copies non-blank LineNames into Names under Messages.hz() keys, trimmed, without
        // overwriting names already present.
        foreach (var (index, lineName) in (config.LineNames ?? []).Index())
            if (!string.IsNullOrWhiteSpace(lineName) && !names.ContainsKey(AnalyticsConfig.MakeKey(Messages.hz(), index)))
                names[AnalyticsConfig.MakeKey(Messages.hz(), index)] = lineName.Trim();
        Dictionary<string, int[]> ruleClasses = new(config.RuleClasses ?? []);
        Dictionary<string, double> values = new(config.Values ?? []);
        foreach (var entry in ListActiveSlots(config).Where(candidate => !candidate.IsReading))
        {
            if (!ruleClasses.ContainsKey(entry.Key))
            {
                var classes = GetDefaultClasses(entry.Kind);
                // True for a null list or a non-empty one; only an empty default list skips
                // seeding.
                if (classes is not { Count: 0 })
                {
                    // Saved classes are filtered by the defaults, and allowed classes are used if
                    // none survive. Example: Messages.hx() saved [0, 2] filtered by [1, 2, 3, 5,
                    // 7] gives [2].
                    var saved = config.GetRuleClasses(entry.Kind, entry.Slot).Where(n => classes is null || classes.Contains(n)).ToArray();
                    ruleClasses[entry.Key] = saved.Length > 0 ? saved : GetAllowedClasses(entry.Kind).ToArray();
                }
            }

            if (GetKindDefaults(entry.Kind) is not null && !values.ContainsKey(entry.Key))
            {
                values[entry.Key] = config.GetValue(entry.Kind, entry.Slot);
            }
        }

        // RuleClasses stays non-null even when empty, unlike Names and Values.
        return config with {
            Names = names.Count > 0 ? names : null, LineNames = null,
            RuleClasses = ruleClasses, Values = values.Count > 0 ? values : null,
            Classes = Array.Empty<int>(),
        };
    }

    /// <summary>
    /// For Messages.hW(), a subSlot of 10 or more addresses Messages.Ih() rule subSlot - 10, so 11
    /// maps to rule 1; person kinds use their zone kind with subSlot; other kinds ignore subSlot.
    /// </summary>
    public static (string Kind, int Slot) ResolveSlot(string kind, int slot, int subSlot)
        => kind == Messages.hW()
            ? (subSlot >= 10 ? (Messages.Ih(), subSlot - 10) : (Messages.hW(), subSlot))
            : (IsPersonKind(kind) ? (AnalyticsConfig.ZoneKindFor(kind), subSlot) : (kind, slot));

    /// <summary>
    /// Only rules with at least two points count as areas.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<Point2D>> GetRulePointGroups(AnalyticsConfig config, string kind)
        => LoadRuleSet(config, AnalyticsConfig.ZoneKindFor(kind)).Rules.Where(HasEnoughPoints).Select(rule => (IReadOnlyList<Point2D>)rule.Points).ToArray();

    /// <summary>The recognition kinds: plates (ReadPlates), person attributes (PersonAttributes), faces (FaceAttendance).</summary>
    public static string PlateKind => Messages.GF();
    public static string AttributeKind => Messages.Gf();
    public static string FaceKind => Messages.Ge();

    /// <summary>True when the kind has no drawn area, or the point lies inside one of its areas.</summary>
    public static bool IsInsideAreas(AnalyticsConfig config, string kind, Point2D point)
        => GetRulePointGroups(config, kind) is var areas && (areas.Count == 0 || areas.Any(area => AlertEngine.IsInsidePolygon(point, area)));

    /// <summary>
    /// Two points, a single segment, are enough for a rule to count as drawn.
    /// </summary>
    public static bool HasEnoughPoints(DetectionZone rule) => rule.Points.Count >= 2;

    /// <summary>Nạp luật riêng của kind, tự bù đủ số slot tối thiểu.</summary>
    public static ConstraintSet LoadRuleSet(AnalyticsConfig config, string kind)
    {
        var json = config.GetZoneValue(kind);
        // An empty stored value goes straight to the built fallback.
        if (json.Length > 0)
        {
            // Only JsonException, ArgumentException and FormatException fall through to the
            // fallback; any other exception propagates.
            try
            {
                // Messages.hz() JSON has its directions normalized before parsing.
                var parsed = RuleConverters.DeserializeRules(kind == Messages.hz() ? AnalyticsConfig.NormalizeDirections(json) : json);
                // Short sets are padded to four rules, and Slots is raised to at least four.
                return parsed.Rules.Count >= MinSlotCount
                    ? parsed
                    : parsed with { Slots = Math.Max(parsed.Slots, MinSlotCount), Rules = PadRules(parsed.Rules, MinSlotCount, kind) };
            }
            catch (Exception ex) when (ex is JsonException or ArgumentException or FormatException) { }
        }
        // The fallback keeps the slot count from BuildRulesJson, but its rules are replaced by
        // blank padding of max(Slots, 4) entries.
        var fallback = RuleConverters.DeserializeRules(AnalyticsConfig.BuildRulesJson(kind));
        return fallback with { Rules = PadRules(Array.Empty<DetectionZone>(), Math.Max(fallback.Slots, MinSlotCount), kind) };
    }

    /// <summary>Bù cho đủ số slot giao diện cần.</summary>
    private static IReadOnlyList<DetectionZone> PadRules(IReadOnlyList<DetectionZone> rules, int count, string kind)
        => rules.Concat(Enumerable.Range(rules.Count, Math.Max(0, count - rules.Count))
            .Select(index => new DetectionZone(false, Array.Empty<Point2D>(), DefaultDirection(kind, index), 0))).ToArray();

    /// <summary>
    /// An out-of-range slot yields an off, pointless placeholder whose direction is Messages.aW().
    /// </summary>
    private static DetectionZone RuleAt(ConstraintSet ruleSet, int slot)
        => slot < ruleSet.Rules.Count ? ruleSet.Rules[slot] : new DetectionZone(false, Array.Empty<Point2D>(), Messages.aW(), 0);

    /// <summary>Nhét vào một slot, giữ nguyên phần còn lại.</summary>
    private static ConstraintSet WithRule(ConstraintSet ruleSet, int slot, DetectionZone rule)
    {
        // Padding uses Messages.aW() as kind, so new rules get DefaultDirection's fallback
        // direction. Example: 4 rules and slot 6 give 7 rules, with index 6 replaced.
        var rules = PadRules(ruleSet.Rules, Math.Max(ruleSet.Rules.Count, slot + 1), Messages.aW()).ToArray();
        rules[slot] = rule;
        // Slots never shrinks here.
        return ruleSet with { Slots = Math.Max(ruleSet.Slots, rules.Length), Rules = rules };
    }

    /// <summary>
    /// For Messages.hW(), slot 0 gets a different default than the other slots.
    /// </summary>
    private static string DefaultDirection(string kind, int slot) => kind switch
    {
        _ when kind == Messages.hU() => Messages.Im(),
        _ when kind == Messages.hv() => Messages.IN(),
        _ when kind == Messages.hW() => slot == 0 ? Messages.IN() : Messages.Im(),
        _ when kind == Messages.hz() => Messages.In(),
        _ => Messages.aW(),
    };

    /// <summary>
    /// Any kind other than plate or attribute reads FaceAttendance.
    /// </summary>
    private static bool IsRecognitionEnabled(AnalyticsConfig config, string kind)
        => kind == Messages.GF() ? config.ReadPlates : (kind == Messages.Gf() ? config.PersonAttributes : config.FaceAttendance);

    private static AnalyticsConfig SetRecognitionEnabled(AnalyticsConfig config, string kind, bool on)
        => kind == Messages.GF()
            ? config with { ReadPlates = on }
            : kind == Messages.Gf()
                ? config with { PersonAttributes = on }
                : config with { FaceAttendance = on };

    private static Dictionary<string, T>? RemoveKey<T>(Dictionary<string, T>? map, string key)
    {
        // Returns the same instance when there is nothing to remove; otherwise it works on a copy
        // and turns an emptied map into null.
        if (map is null || !map.ContainsKey(key)) { return map; }
        var copy = new Dictionary<string, T>(map);
        copy.Remove(key);
        return copy.Count > 0 ? copy : null;
    }
}
