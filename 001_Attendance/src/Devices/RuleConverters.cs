/*
 * Converts detection rule sets (ConstraintSet holding DetectionZone rules with normalised 0..1
 * points) between three forms: a camelCase JSON string for saving, XML region lists whose pixel
 * coordinates are scaled by the document's OSD resolution, and JSON rule tables whose coordinates
 * use an 8191 scale. Each XML or JSON-table pair of read and write methods is driven by a
 * ResourceSpec, which supplies the element names, the table type name and whether the rule is a
 * two-point line or a polygon area. Writers edit the existing XML or JSON in place, reusing
 * existing items or rows by position and appending new ones only for rules that are on or have
 * points. Off rules with no points are treated as empty slots throughout: validation, comparison
 * and writing all skip them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Xml.Linq;
using Display;
using Messages = Resources.Messages;

namespace Devices;

/// <summary>Convert detection zones between the saved form, XML region lists and JSON rule tables.</summary>
public static class RuleConverters
{
    public const string RulesTag = "@rules";
    public const int DefaultSlots = 4;
    public const int MinimumSlots = 4;
    /// <summary>
    /// Full-scale coordinate of the JSON tables: a stored value of 8191 maps to 1.0 and 0 maps to
    /// 0.0.
    /// </summary>
    private const double DahuaScale = 8191d;

    public sealed record ResourceSpec(string Resource, string Label, bool Line, string HikList, string HikItem,
        string HikCoordinates, string HikCoordinate, string DahuaType, string HikTrigger);

    /// <summary>
    /// JsonPropertyName pins these two names; the other properties here and in RuleSetJson get
    /// camelCase names from JsonOptions.
    /// </summary>
    private sealed record RuleJson([property: JsonPropertyName("on")] bool IsOn,
        [property: JsonPropertyName("pts")] double[][]? Points, string? Dir, int Sens);

    private sealed record RuleSetJson(bool Line, int Slots, int Min, int Max, string[]? Dirs, bool Sens, RuleJson[]? Rules);

    /// <summary>
    /// The first spec describes a line rule and the other three describe areas. The last two have
    /// an empty table type, so BuildRuleSet returns null for them.
    /// </summary>
    public static readonly ResourceSpec[] KnownSpecs =
    {
        new(Messages.hU(), Messages.IA(), true, Messages.amQ(), Messages.amq(), Messages.amR(), Messages.amr(), Messages.amS(), Messages.ams()),
        new(Messages.hu(), Messages.Ia(), false, Messages.amT(), Messages.amt(), "PositionList", "Position", Messages.amU(), Messages.amu()),
        new(Messages.hw(), Messages.IB(), false, Messages.amV(), Messages.amv(), "PositionList", "Position", "", Messages.amW()),
        new(Messages.hX(), Messages.Ib(), false, Messages.amw(), Messages.amX(), "PositionList", "Position", "", Messages.amx()),
    };

    /// <summary>
    /// Holds one more name than KnownSpecs, so FindSpec returns null for the fifth even though
    /// IsRulesResource accepts it.
    /// </summary>
    public static readonly string[] KnownResourceNames = { Messages.hU(), Messages.hu(), Messages.hw(), Messages.hX(), Messages.QC() };
    public static readonly string[] LineDirections = { Messages.Im(), Messages.IN(), Messages.Mn() };
    public static readonly string[] AreaDirections = { Messages.aMo(), Messages.aMP(), Messages.aMp() };

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    public static bool IsRulesResource(string name)
    {
        // A name also counts when it is a known name followed by the suffix: the last eight
        // characters are removed and the rest is looked up.
        if (KnownResourceNames.AsSpan().Contains(name)) return true;
        if (name.EndsWith(Messages.aMO(), StringComparison.Ordinal))
            return KnownResourceNames.AsSpan().Contains(name.Substring(0, name.Length - 8));
        return false;
    }

    public static ResourceSpec? FindSpec(string resourceName) =>
        KnownSpecs.FirstOrDefault(s => s.Resource == resourceName);

    /// <summary>
    /// Maps direction and rule labels to display text. A null or unknown label is returned
    /// unchanged.
    /// </summary>
    public static string TranslateLabel(string label)
    {
        if (label == null) return label!;
        if (label == Messages.Im() || label == Messages.aMo()) return Messages.aMQ();
        if (label == Messages.IN()) return Messages.aMq();
        if (label == Messages.Mn()) return Messages.aMR();
        if (label == Messages.aMP()) return Messages.aMr();
        if (label == Messages.aMp()) return Messages.aMS();
        if (label == Messages.In()) return Messages.aMs();
        if (label == Messages.mu()) return Messages.aMT();
        if (label == Messages.mV()) return Messages.aMt();
        if (label == Messages.mv()) return Messages.aMU();
        if (label == Messages.mW()) return Messages.aMu();
        if (label == Messages.mx()) return Messages.aMV();
        if (label == Messages.mY()) return Messages.aMv();
        if (label == Messages.mw()) return Messages.aMW();
        if (label == Messages.mX()) return Messages.aMw();
        return label;
    }

    /// <summary>
    /// Coordinates are rounded to four decimals, so 0.123456 is saved as 0.1235.
    /// </summary>
    public static string SerializeRules(ConstraintSet zone)
    {
        return JsonSerializer.Serialize(new RuleSetJson(zone.Line, zone.Slots, zone.MinPoints, zone.MaxPoints, zone.Directions.ToArray(), zone.HasSensitivity,
            zone.Rules.Select(r => new RuleJson(r.On, r.Points.Select(point => new double[]
            {
                Math.Round(point.X, 4), Math.Round(point.Y, 4)
            }).ToArray(), r.Direction, r.Sensitivity)).ToArray()), JsonOptions);
    }

    /// <summary>
    /// Property names must match JsonOptions. A null document throws, while missing arrays become
    /// empty. Points without exactly two numbers are dropped, and coordinates are clamped into
    /// 0..1.
    /// </summary>
    public static ConstraintSet DeserializeRules(string json)
    {
        var dto = JsonSerializer.Deserialize<RuleSetJson>(json, JsonOptions) ?? throw new ArgumentException(Messages.aMX());
        return new ConstraintSet(dto.Line, dto.Slots, dto.Min, dto.Max, dto.Dirs ?? Array.Empty<string>(), dto.Sens,
            (dto.Rules ?? Array.Empty<RuleJson>()).Select(r =>
            new DetectionZone(r.IsOn, (r.Points ?? Array.Empty<double[]>()).Where(p => p.Length == 2)
                .Select(p => new Point2D(Clamp(p[0]), Clamp(p[1]))).ToArray(),
                r.Dir ?? "", r.Sens)).ToArray());
    }

    /// <summary>
    /// NaN and infinities become 0; finite values are limited to 0..1, so -0.2 gives 0 and 1.7
    /// gives 1.
    /// </summary>
    private static double Clamp(double value) => double.IsFinite(value) ? Math.Clamp(value, 0d, 1d) : 0;

    /// <summary>
    /// Throws on the first broken rule, reporting its 1-based position. Off rules without points
    /// are skipped because they stand for unused slots.
    /// </summary>
    public static void ValidateRules(ConstraintSet zone)
    {
        if (zone.Rules.Count > zone.Slots)
            throw new ArgumentException($"{Messages.ux()}{zone.Slots}{Messages.aMx()}");
        foreach (var (rule, number) in zone.Rules.Select((r, i) => (r, i + 1)))
        {
            if (!rule.On && rule.Points.Count == 0) continue;
            if (zone.Line && rule.Points.Count != 2)
                throw new ArgumentException($"{Messages.aMY()}{number}{Messages.aMy()}");
            if (!zone.Line && (rule.Points.Count < zone.MinPoints || rule.Points.Count > zone.MaxPoints))
                throw new ArgumentException($"{Messages.aMY()}{number}{Messages.aMZ()}{zone.MinPoints}{Messages.Oh()}{zone.MaxPoints}{Messages.aMz()}");
            // An empty direction, or a zone with no direction list, is accepted without checking.
            if (zone.Directions.Count > 0 && rule.Direction.Length > 0 && !zone.Directions.Contains(rule.Direction))
                throw new ArgumentException($"{Messages.aMY()}{number}{Messages.amA()}");
            if (zone.HasSensitivity && (rule.Sensitivity < 1 || rule.Sensitivity > 100))
                throw new ArgumentException($"{Messages.aMY()}{number}{Messages.ama()}");
        }
    }

    /// <summary>
    /// The tolerances cover what a round trip through the device formats can change. Sensitivity is
    /// stored there in tens, so 45 comes back as 40, and coordinates drift by under 0.01. When
    /// either string fails to parse, the raw texts are compared instead.
    /// </summary>
    public static bool AreEquivalentRules(string a, string b)
    {
        try
        {
            // Empty slots are dropped before pairing, so the same rules with a different number of
            // unused slots still compare equal.
            var ra = DeserializeRules(a).Rules.Where(r => r.On || r.Points.Count > 0).ToArray();
            var rb = DeserializeRules(b).Rules.Where(r => r.On || r.Points.Count > 0).ToArray();
            return ra.Length == rb.Length && ra.Zip(rb).All(pair =>
                pair.First.On == pair.Second.On && pair.First.Direction == pair.Second.Direction &&
                Math.Abs(pair.First.Sensitivity - pair.Second.Sensitivity) <= 10 && pair.First.Points.Count == pair.Second.Points.Count &&
                pair.First.Points.Zip(pair.Second.Points).All(p => Math.Abs(p.First.X - p.Second.X) < 0.01 && Math.Abs(p.First.Y - p.Second.Y) < 0.01));
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException) { return a == b; }
    }

    private static XElement? Child(XElement? parent, string name) =>
        parent?.Elements().FirstOrDefault(e => e.Name.LocalName == name);

    private static IEnumerable<XElement> ChildrenByName(XElement? parent, string name) =>
        parent?.Elements().Where(e => e.Name.LocalName == name) ?? Array.Empty<XElement>();

    /// <summary>
    /// Missing or non-integer text yields the fallback.
    /// </summary>
    private static int Num(XElement? n, int fallback) =>
        int.TryParse(n?.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : fallback;

    private static (double Wide, double Tall) Geometry(XElement root)
    {
        var g = Child(root, "OSDResolution");
        // Falls back to 1000 for a missing size, and Math.Max keeps each divisor at least 1.
        return (Math.Max(1, Num(Child(g, "OSDContentWidth"), 1000)), Math.Max(1, Num(Child(g, "OSDContentHeight"), 1000)));
    }

    /// <summary>
    /// Reads the rules of an XML region list: the inverse of WriteXmlRules. Null when the list is
    /// missing. An item without an enable element counts as on when it has points. The slot count
    /// is the list size the capabilities give, the item count, or 4, whichever is largest.
    /// </summary>
    public static ConstraintSet? ReadXmlRules(ResourceSpec spec, XElement doc, XElement? capabilities)
    {
        if (Child(doc, spec.HikList) is not { } list) return null;
        var (wide, tall) = Geometry(doc);
        var items = ChildrenByName(list, spec.HikItem).ToArray();
        var rules = items.Select(item =>
        {
            // XML Y grows downward, so it is flipped. With a height of 1000, positionY 250 becomes
            // 0.75, and WriteXmlRules turns 0.75 back into 250.
            var points = ChildrenByName(Child(item, spec.HikCoordinates), spec.HikCoordinate)
                .Select(c => new Point2D(Clamp(Num(Child(c, "positionX"), 0) / wide), Clamp(1 - Num(Child(c, "positionY"), 0) / tall)))
                .ToArray();
            var on = Child(item, Messages.nx()) is { } ok ? ok.Value == Messages.ck() : points.Length > 0;
            return new DetectionZone(on, points, Child(item, Messages.amC())?.Value ?? "", Num(Child(item, Messages.qr()), 0));
        }).ToArray();
        // Reads the size attribute of the matching list anywhere in the capabilities; it counts as
        // 0 when absent or unparsable.
        var capacity = int.TryParse(capabilities?.DescendantsAndSelf().FirstOrDefault(e => e.Name.LocalName == spec.HikList)?.Attribute("size")?.Value,
            NumberStyles.Integer, CultureInfo.InvariantCulture, out var size) ? size : 0;
        return new ConstraintSet(spec.Line, Math.Max(MinimumSlots, Math.Max(items.Length, capacity)), spec.Line ? 2 : 3, spec.Line ? 2 : 20,
            spec.Line ? LineDirections : AreaDirections, items.Any(item => Child(item, Messages.qr()) is not null), rules);
    }

    /// <summary>
    /// Expects the list to exist already, otherwise it throws. The first loop appends skeleton
    /// items for rules beyond the current item count, up to Slots. It stops at the first empty
    /// slot, so later rules after a gap get no item.
    /// </summary>
    public static void WriteXmlRules(ResourceSpec spec, XElement doc, ConstraintSet zone)
    {
        var list = Child(doc, spec.HikList) ?? throw new InvalidDataException(Messages.amc());
        for (var n = ChildrenByName(list, spec.HikItem).Count(); n < Math.Min(zone.Rules.Count, zone.Slots); n++)
        {
            var rule = zone.Rules[n];
            if (rule is { On: false, Points.Count: 0 }) break;
            var ns = list.Name.Namespace;
            // New items carry a 1-based id, a placeholder sensitivity and empty coordinates. Line
            // items also get an enable element and a default direction.
            var item = new XElement(ns + spec.HikItem, new XElement(ns + Messages.G(), (n + 1).ToString(CultureInfo.InvariantCulture)));
            if (spec.Line) item.Add(new XElement(ns + Messages.nx(), Messages.cJ()));
            item.Add(new XElement(ns + Messages.qr(), Messages.amD()));
            if (spec.Line) item.Add(new XElement(ns + Messages.amC(), Messages.Im()));
            item.Add(new XElement(ns + spec.HikCoordinates));
            list.Add(item);
        }
        XAttribute? count = list.Attribute("size");
        // Keeps the list's size attribute, when present, equal to the item count after appending.
        if (count is not null) count.Value = ChildrenByName(list, spec.HikItem).Count().ToString(CultureInfo.InvariantCulture);
        var items = ChildrenByName(list, spec.HikItem).ToArray();
        var (wide, tall) = Geometry(doc);
        for (var n = 0; n < items.Length; n++)
        {
            var item = items[n];
            var ns = item.Name.Namespace;
            // Items with no matching rule are written as off and empty.
            var rule = n < zone.Rules.Count ? zone.Rules[n] : new DetectionZone(false, Array.Empty<Point2D>(), "", 0);
            var written = Child(item, Messages.nx()) is not null;
            if (Child(item, Messages.nx()) is { } ok) ok.Value = rule.On ? Messages.ck() : Messages.cJ();
            // Sensitivity and direction are only updated when the rule has a value and the item
            // already has that element; they are never added here.
            if (rule.Sensitivity > 0 && Child(item, Messages.qr()) is { } a) a.Value = rule.Sensitivity.ToString(CultureInfo.InvariantCulture);
            if (rule.Direction.Length > 0 && Child(item, Messages.amC()) is { } t) t.Value = rule.Direction;
            // Without an enable element, the reader treats an item as on exactly when it has
            // points, so an off rule is written with no points.
            IReadOnlyList<Point2D> points = rule.On || written ? rule.Points : Array.Empty<Point2D>();
            // A line item with no points keeps its old coordinates rather than being cleared.
            if (spec.Line && points.Count == 0) continue;
            var coords = Child(item, spec.HikCoordinates);
            if (coords == null)
            {
                coords = new XElement(ns + spec.HikCoordinates);
                item.Add(coords);
            }
            coords.RemoveNodes();
            foreach (var point in points)
                coords.Add(new XElement(ns + spec.HikCoordinate,
                    new XElement(ns + "positionX", Math.Round(point.X * wide).ToString(CultureInfo.InvariantCulture)),
                    new XElement(ns + "positionY", Math.Round((1 - point.Y) * tall).ToString(CultureInfo.InvariantCulture))));
        }
    }

    /// <summary>
    /// The type name may sit under any of three keys.
    /// </summary>
    private static bool IsOfType(JsonNode? rule, string type)
    {
        if (rule is not JsonObject o) return false;
        return o[Messages.Xe()]?.ToString() == type || o[Messages.amd()]?.ToString() == type || o[Messages.rs()]?.ToString() == type;
    }

    /// <summary>
    /// Anything other than an array yields no rows.
    /// </summary>
    public static IEnumerable<JsonObject> FindRuleObjects(JsonNode? table, string type) =>
        (table as JsonArray)?.OfType<JsonObject>().Where(o => IsOfType(o, type)) ?? Array.Empty<JsonObject>();

    /// <summary>Read the event types a device reports as subscribable.</summary>
    public static string[]? ExtractTypeNames(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        try
        {
            var root = JsonNodeReader.ParseJsonNode(raw!);
            // Looks for the list under two nested keys, then under the inner key alone, then at
            // the root. An array result is replaced by its first object.
            var node = root?[Messages.nQ()]?[Messages.nq()] ?? root?[Messages.nq()] ?? root;
            if (node is JsonArray a && a.Count > 0 && a[0] is JsonObject first) node = first;
            // Returns null when the list is missing. Empty entries are dropped.
            var values = (node?[Messages.amE()]?[Messages.ame()] as JsonArray)?
                .Select(n => n?.ToString() ?? "").Where(s => s.Length > 0).ToArray();
            return values;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Both line values and the default share their area mapping, so reading collapses them to the
    /// first area direction. Any unknown value becomes the first direction of its list.
    /// </summary>
    private static string FromDahuaDirection(string value, bool line)
    {
        if (value == Messages.amF()) return line ? Messages.IN() : Messages.aMo();
        if (value == Messages.amf()) return line ? Messages.Mn() : Messages.aMo();
        if (line) return Messages.Im();
        if (value == Messages.amG()) return Messages.aMP();
        if (value == Messages.amg()) return Messages.aMp();
        return Messages.aMo();
    }

    /// <summary>
    /// The first line and area directions, and any unknown text, all map to one shared default
    /// value.
    /// </summary>
    private static string ToDahuaDirection(string direction)
    {
        if (direction == Messages.IN()) return Messages.amF();
        if (direction == Messages.Mn()) return Messages.amf();
        if (direction == Messages.aMP()) return Messages.amG();
        if (direction == Messages.aMp()) return Messages.amg();
        return Messages.amH();
    }

    /// <summary>
    /// Returns null when the spec has no table type. It also returns null when there are no rows
    /// and the device's advertised types do not include this one. If the type is advertised but has
    /// no rows, the result is an empty set with 4 slots that allows sensitivity.
    /// </summary>
    public static ConstraintSet? BuildRuleSet(ResourceSpec spec, JsonNode? a, string[]? types)
    {
        if (spec.DahuaType.Length == 0) return null;
        var items = FindRuleObjects(a, spec.DahuaType).ToArray();
        if (items.Length == 0)
        {
            if (types is null || !types.AsSpan().Contains(spec.DahuaType)) return null;
        }
        var pointsKey = spec.Line ? Messages.amI() : Messages.amh();
        var rules = items.Select(t =>
        {
            var rule = t[Messages.ami()] as JsonObject;
            var raw = rule?[pointsKey] as JsonArray;
            // Entries with fewer than two numbers are dropped. For example, 4096 becomes
            // 4096/8191, about 0.5.
            var points = raw?.OfType<JsonArray>().Where(p => p.Count >= 2)
                .Select(p => new Point2D(Clamp((double)p[0]! / DahuaScale), Clamp((double)p[1]! / DahuaScale)))
                .ToArray() ?? Array.Empty<Point2D>();
            // The stored 1..10 level is scaled to 1..100, so 7 gives 70 and 0 gives 1. A missing
            // or non-integer level gives 0, meaning none.
            var sens = rule?[Messages.SJ()] is { } sv && int.TryParse(sv.ToString(), out var n) ? Math.Clamp(n * 10, 1, 100) : 0;
            var enabled = t[Messages.OM()]?.ToString();
            // A rule is on only when its enable text matches one of two accepted values.
            return new DetectionZone(enabled == Messages.ck() || enabled == Messages.PF(), points,
                FromDahuaDirection(rule?[Messages.amJ()]?.ToString() ?? "", spec.Line), sens);
        }).ToArray();
        var hasSensitivity = items.Length == 0 || items.Any(r => r[Messages.ami()]?[Messages.SJ()] is not null);
        return new ConstraintSet(spec.Line, Math.Max(4, items.Length), spec.Line ? 2 : 3, spec.Line ? 2 : 20,
            spec.Line ? LineDirections : AreaDirections, hasSensitivity, rules);
    }

    /// <summary>
    /// Modifies and returns the given array when there is one; otherwise it builds a new array.
    /// Rows of this type are matched to rules by position. Rows without a rule are disabled, and
    /// rows are added only for rules that are on or have points.
    /// </summary>
    public static JsonArray WriteJsonRules(ResourceSpec spec, JsonNode? a, ConstraintSet zone, int limit)
    {
        var doc = a as JsonArray ?? new JsonArray();
        var rows = FindRuleObjects(doc, spec.DahuaType).ToList();
        var pointsKey = spec.Line ? Messages.amI() : Messages.amh();
        for (var n = 0; n < Math.Max(rows.Count, zone.Rules.Count); n++)
        {
            if (n >= zone.Rules.Count) { rows[n][Messages.OM()] = false; continue; }
            var rule = zone.Rules[n];
            if (n >= rows.Count)
            {
                if (!rule.On && rule.Points.Count == 0) continue;
                var row = Defaults(spec, doc, limit);
                doc.Add(row);
                rows.Add(row);
            }
            // When earlier empty rules were skipped, the row just added sits at the end rather
            // than at index n, so the last row is used.
            var clean = n < rows.Count ? rows[n] : rows[^1];
            clean[Messages.OM()] = rule.On;
            var body = clean[Messages.ami()] as JsonObject;
            if (body == null)
            {
                body = new JsonObject();
                clean[Messages.ami()] = body;
            }
            // An on rule without points leaves the stored points as they are. An off rule always
            // overwrites them, even with an empty list.
            if (rule.Points.Count > 0 || !rule.On)
                body[pointsKey] = new JsonArray(rule.Points.Select(p => (JsonNode?)new JsonArray(
                    (JsonNode)(int)Math.Round(p.X * DahuaScale), (JsonNode)(int)Math.Round(p.Y * DahuaScale))).ToArray());
            if (rule.Direction.Length > 0)
                body[Messages.amJ()] = ToDahuaDirection(rule.Direction);
            // Stores sensitivity as a 1..10 level: 73 gives round(7.3) = 7, and 4 gives 1 after
            // clamping.
            if (rule.Sensitivity > 0 && (body[Messages.SJ()] is not null || zone.HasSensitivity))
                body[Messages.SJ()] = Math.Clamp((int)Math.Round(rule.Sensitivity / 10.0), 1, 10);
        }
        return doc;
    }

    /// <summary>
    /// The new id is one more than the largest numeric id among all rows of any type, or 1 when
    /// none parse. The row copies the first row of this type, or else is built fresh with an OSD
    /// block copied from any row that has one. Either way it starts disabled, with a name made of
    /// the type and the id.
    /// </summary>
    private static JsonObject Defaults(ResourceSpec spec, JsonArray doc, int limit)
    {
        var id = doc.OfType<JsonObject>()
            .Select(row => int.TryParse(row[Messages.amm()]?.ToString(), out var value) ? value : 0).DefaultIfEmpty(0).Max() + 1;
        var existing = FindRuleObjects(doc, spec.DahuaType).FirstOrDefault();
        JsonObject created;
        if (existing == null)
        {
            created = new JsonObject
            {
                [Messages.amd()] = Messages.amj(),
                [Messages.Xe()] = spec.DahuaType,
                [Messages.pG()] = new JsonArray((JsonNode)Messages.amK(), (JsonNode)Messages.amk()),
                [Messages.amL()] = 0,
                [Messages.aml()] = false,
                [Messages.ami()] = new JsonObject(),
                [Messages.amM()] = doc.OfType<JsonObject>().FirstOrDefault(row => row[Messages.amM()] is JsonObject)?[Messages.amM()]?.DeepClone()
                    ?? DefaultOsd(limit)
            };
        }
        else
        {
            created = (JsonObject)existing.DeepClone();
        }
        created[Messages.amm()] = id;
        created[Messages.rs()] = spec.DahuaType + id.ToString(CultureInfo.InvariantCulture);
        created[Messages.OM()] = false;
        return created;
    }

    private static JsonObject DefaultOsd(int count)
    {
        // Seven deep copies of this region are used because a JSON node can have only one parent.
        var region = new JsonArray((JsonNode)Messages.amN(), (JsonNode)Messages.amn(), (JsonNode)Messages.amn(),
            (JsonNode)Messages.amn(), (JsonNode)Messages.amn(), (JsonNode)Messages.amn());
        var osd = new JsonObject { [Messages.VQ()] = true };
        // Both index lists hold count - 1, the last valid index for the given limit.
        osd[Messages.amO()] = new JsonArray((JsonNode)(count - 1));
        osd[Messages.Vq()] = 10;
        osd[Messages.VR()] = false;
        osd[Messages.amo()] = new JsonArray((JsonNode)(count - 1));
        osd[Messages.Vr()] = false;
        osd[Messages.amP()] = new JsonArray();
        osd[Messages.amp()] = 10;
        osd[Messages.VS()] = false;
        osd[Messages.Vs()] = false;
        osd[Messages.VT()] = false;
        osd[Messages.Vt()] = 5;
        osd[Messages.Py()] = new JsonArray(Enumerable.Range(0, 7).Select(_ => region.DeepClone()).ToArray());
        return osd;
    }

    /// <summary>
    /// Null means the table has no rows of this type; otherwise the result is whether any row is
    /// on.
    /// </summary>
    public static bool? HasEnabledRule(JsonNode? table, string type)
    {
        var rows = FindRuleObjects(table, type).ToArray();
        if (rows.Length <= 0) return null;
        return rows.Any(row =>
        {
            var value = row[Messages.OM()]?.ToString();
            return value == Messages.ck() || value == Messages.PF();
        });
    }

    public static void SetRulesEnabled(JsonNode? table, string type, bool enabled)
    {
        foreach (var row in FindRuleObjects(table, type))
            row[Messages.OM()] = enabled;
    }

    /// <summary>
    /// Returns the property from the first row whose OSD block has it, as text, or null.
    /// </summary>
    public static string? GetFirstRuleValue(JsonNode? table, string type, string propertyName) =>
        FindRuleObjects(table, type).Select(row => row[Messages.amM()]?[propertyName]).FirstOrDefault(n => n != null)?.ToString();

    /// <summary>
    /// Only overwrites properties the OSD block already has. The value is cloned per row because a
    /// node cannot be shared between parents.
    /// </summary>
    public static void SetRuleProperty(JsonNode? table, string type, string propertyName, JsonNode value)
    {
        foreach (var row in FindRuleObjects(table, type))
        {
            if (row[Messages.amM()] is JsonObject osd && osd[propertyName] != null)
                osd[propertyName] = value.DeepClone();
        }
    }
}
