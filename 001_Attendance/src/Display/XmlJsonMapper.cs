/*
 * Converts between XML configuration elements and JSON values in both directions. Readers return
 * JSON objects, booleans or strings, and writers apply a JSON object to a deep copy of the XML and
 * return that copy. Input elements are never modified. Children are found by local name, and new
 * ones are created in the parent's namespace. ToXmlParts picks one of up to three mode elements
 * and returns only the copies that differ from their originals.
 */
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace Display;

public static class XmlJsonMapper
{
    public const string ModeOff = "Off";
    public const string ModeBacklight = "Backlight";
    public const string ModeWideDynamic = "WideDynamic";
    public const string ModeGlareInhibition = "GlareInhibition";

    public const string ModeBlc = "BLC";
    public const string ModeWdr = "WDR";
    public const string ModeLightSuppression = "LightSuppression";

    private const string CloseKeyword = "close";
    private const string AutoKeyword = "auto";

    /// <summary>
    /// Returns null when the child value is missing or is not a date. Otherwise the date is
    /// rewritten with the aiB() pattern, which TimeFormats.TryParseDateTime also accepts.
    /// </summary>
    public static string FormatDateElement(XElement q)
    {
        if (!DateTime.TryParse(GetValue(q, Resources.Messages.QT()), System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out DateTime r)) return null;
        return r.ToString(Resources.Messages.aiB(), System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns null when no child carries key r. Otherwise it returns whether that child's nx()
    /// value matches ck() or PF().
    /// </summary>
    public static bool? ReadBoolElement(XElement q, string r)
    {
        XElement s = FindByKey(q, r);
        return s != null ? (bool?)IsTrue(s, Resources.Messages.nx()) : null;
    }

    /// <summary>
    /// Returns null when the key is absent, so a missing setting can be told apart from a written
    /// one.
    /// </summary>
    public static XElement WriteBoolElement(XElement q, string r, bool s)
    {
        XElement t = Clone(q);
        XElement u = FindByKey(t, r);
        if (u == null) return null;
        SetValue(u, Resources.Messages.nx(), BoolText(s));
        return t;
    }

    public static global::App.Devices.DeviceConfig CreateProfile(string q, bool r) => new(Resources.Messages.OO(),
        q,
        r, true, null,
        r ? Resources.Messages.BS() : Resources.Messages.OD(),
        Resources.Messages.aW(), null,
        false,
        0, 0);

    /// <summary>
    /// Lists the always-present sl() mode plus one mode per non-null element. Levels are added only
    /// when the element holds a parseable integer; a missing or non-numeric level leaves the key
    /// out.
    /// </summary>
    public static JsonObject ToJsonTable(XElement q, XElement r, XElement s)
    {
        string t = DetectActiveMode(q, r, s);

        JsonArray u = new JsonArray(Resources.Messages.sl());
        if (q != null) u.Add(Resources.Messages.ts());
        if (r != null) u.Add(Resources.Messages.tt());
        if (s != null) u.Add(Resources.Messages.tT());

        var v = new JsonObject
        {
            [Resources.Messages.Ts()] = t,
            [Resources.Messages.tr()] = u,
        };

        int? w;
        if (r != null && (w = ParseIntElement(r, Resources.Messages.ub())) != null) v[Resources.Messages.apd()] = w.Value;
        if (s != null && (w = ParseIntElement(s, Resources.Messages.apE())) != null) v[Resources.Messages.tT()] = w.Value;

        return v;
    }

    public static IReadOnlyList<(string, XElement)> ToXmlParts(
        JsonObject table, XElement q, XElement r, XElement s)
    {
        // The mode must be one of the four names, and any mode other than sl() needs its element.
        // Both checks throw before anything is cloned.
        string t = CameraConfigConverter.NodeToString(table[Resources.Messages.Ts()]);
        if (t != Resources.Messages.sl() && t != Resources.Messages.ts() && t != Resources.Messages.tt() && t != Resources.Messages.tT())
        {
            throw new ArgumentException($"{Resources.Messages.ape()}{t}");
        }
        if ((t == Resources.Messages.ts() && q == null)
            || (t == Resources.Messages.tt() && r == null)
            || (t == Resources.Messages.tT() && s == null))
        {
            throw new ArgumentException($"{Resources.Messages.aPP()}{t}");
        }

        var all = new List<(string a, XElement b, XElement c, bool d)>();
        if (q != null)
        {
            // For q and s the nx() flag is set to whether that mode is selected. For r, a selected
            // mode keeps its current value (or ES() if it had none), and a deselected one gets
            // RJ(), which HasExplicitValue treats as off.
            bool unused = t == Resources.Messages.ts();
            XElement clone = Clone(q);
            SetValue(clone, Resources.Messages.nx(), BoolText(unused));
            all.Add((Resources.Messages.Rl(), q, clone, unused));
        }
        if (r != null)
        {
            bool unused = t == Resources.Messages.tt();
            XElement clone = Clone(r);
            SetValue(clone, Resources.Messages.aDt(), unused
                ? (HasExplicitValue(r) ? GetValue(r, Resources.Messages.aDt()) : Resources.Messages.ES())
                : Resources.Messages.RJ());
            // The level is written only when the table holds one, and it is formatted in the
            // invariant culture.
            JsonNode jsonNode = table[Resources.Messages.apd()];
            if (jsonNode != null)
            {
                SetValue(clone, Resources.Messages.ub(), CameraConfigConverter.ParseInt(jsonNode).ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            all.Add((Resources.Messages.RN(), r, clone, unused));
        }
        if (s != null)
        {
            bool unused = t == Resources.Messages.tT();
            XElement clone = Clone(s);
            SetValue(clone, Resources.Messages.nx(), BoolText(unused));
            JsonNode jsonNode = table[Resources.Messages.tT()];
            if (jsonNode != null)
            {
                SetValue(clone, Resources.Messages.apE(), CameraConfigConverter.ParseInt(jsonNode).ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            all.Add((Resources.Messages.apF(), s, clone, unused));
        }

        // Drops parts whose copy equals the original, then places deselected parts before the
        // selected one. OrderBy is stable, so q, r, s order holds within each group. For example,
        // switching from s to q yields the part turning s off before the part turning q on.
        return all
            .Where(static part => !XNode.DeepEquals(part.Item2, part.Item3))
            .OrderBy(static part => part.Item4 ? 1 : 0)
            .Select(static part => (part.Item1, part.Item3))
            .ToArray();
    }

    /// <summary>
    /// Each FlagKeys entry becomes true when any child of the PX() list has that name in its VM()
    /// child.
    /// </summary>
    public static JsonObject ToJsonParts(XElement q)
    {
        var r = GetFlagNames(q);
        var s = new JsonObject();
        foreach (var (t, uv) in FlagKeys)
            s[uv] = r.Contains(t);
        return new JsonObject { [Resources.Messages.OM()] = IsTrue(q, Resources.Messages.nx()), [Resources.Messages.amM()] = s };
    }

    /// <summary>
    /// Only keys present in r are applied. A missing enabled value or flag keeps the copy's current
    /// setting, and a flags value that is not an object is ignored.
    /// </summary>
    public static XElement FromJsonParts(XElement q, JsonObject r)
    {
        XElement t = Clone(q);
        JsonNode u = r[Resources.Messages.OM()];
        if (u != null) SetValue(t, Resources.Messages.nx(), BoolText(CameraConfigConverter.IsTruthyValue(u)));
        if (r[Resources.Messages.amM()] is JsonObject v)
            foreach (var (x, y) in FlagKeys)
            {
                JsonNode z = v[y];
                if (z != null) SetFlag(t, x, CameraConfigConverter.IsTruthyValue(z));
            }
        return t;
    }

    // ── Private helpers ──

    private static readonly (string a, string b)[] FlagKeys =
    [
        (Resources.Messages.apf(), Resources.Messages.VT()),
        (Resources.Messages.apG(), Resources.Messages.VS()),
        (Resources.Messages.pz(), Resources.Messages.Vs()),
    ];

    /// <summary>
    /// Checks q, then r, then s, so the first one that is on wins. If none is on, sl() is reported.
    /// </summary>
    private static string DetectActiveMode(XElement q, XElement r, XElement s)
    {
        if (q != null && IsTrue(q, Resources.Messages.nx())) return Resources.Messages.ts();
        if (r != null && HasExplicitValue(r)) return Resources.Messages.tt();
        if (s != null && IsTrue(s, Resources.Messages.nx())) return Resources.Messages.tT();
        return Resources.Messages.sl();
    }

    /// <summary>
    /// An empty value or RJ() counts as off; any other text counts as set.
    /// </summary>
    private static bool HasExplicitValue(XElement q)
    {
        string v = GetValue(q, Resources.Messages.aDt());
        return v != "" && v != Resources.Messages.RJ();
    }

    private static HashSet<string> GetFlagNames(XElement q)
    {
        XElement r = FindByLocalName(q, Resources.Messages.PX());
        return r?.Elements().Select(static o => GetValue(o, Resources.Messages.VM())).ToHashSet()
            ?? new HashSet<string>();
    }

    /// <summary>
    /// Turning a flag off removes every matching entry. Turning it on adds an entry only if none
    /// exists, creating the list first when it is missing, so repeated calls add no duplicates.
    /// </summary>
    private static void SetFlag(XElement q, string r, bool s)
    {
        XElement u = FindByLocalName(q, Resources.Messages.PX());
        XElement[] existing = u?.Elements().Where(o => GetValue(o, Resources.Messages.VM()) == r).ToArray()
            ?? Array.Empty<XElement>();

        if (!s)
        {
            foreach (XElement v in existing) v.Remove();
            return;
        }
        if (existing.Length > 0) return;

        u ??= AddElement(q, Resources.Messages.PX());
        XNamespace o = q.Name.Namespace;
        u.Add(new XElement(o + Resources.Messages.Vk(),
            new XElement(o + Resources.Messages.G(), r),
            new XElement(o + Resources.Messages.VM(), r)));
    }

    /// <summary>
    /// The first child whose aWA() value equals r wins; later duplicates are ignored.
    /// </summary>
    private static XElement FindByKey(XElement q, string r) =>
        q.Elements().FirstOrDefault(o => GetValue(o, Resources.Messages.aWA()) == r);

    private static XElement FindByLocalName(XElement q, string r) =>
        q.Elements().FirstOrDefault(o => o.Name.LocalName == r);

    /// <summary>
    /// Values are trimmed, and a missing child reads as aW().
    /// </summary>
    private static string GetValue(XElement q, string r) => FindByLocalName(q, r)?.Value.Trim() ?? Resources.Messages.aW();
    private static bool IsTrue(XElement q, string r)
    {
        string y = GetValue(q, r);
        return y == Resources.Messages.ck() || y == Resources.Messages.PF();
    }

    private static int? ParseIntElement(XElement q, string r) =>
        int.TryParse(GetValue(q, r), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int y) ? y : null;

    private static string BoolText(bool q) => q ? Resources.Messages.ck() : Resources.Messages.cJ();

    /// <summary>
    /// The XElement copy constructor makes a deep copy, so edits to the result do not reach q.
    /// </summary>
    private static XElement Clone(XElement q) => new(q);

    /// <summary>
    /// Sets the first child with that local name, or a newly appended one, replacing its content
    /// with the text.
    /// </summary>
    private static void SetValue(XElement q, string r, string s)
    {
        (FindByLocalName(q, r) ?? AddElement(q, r)).Value = s;
    }

    private static XElement AddElement(XElement q, string r)
    {
        var s = new XElement(q.Name.Namespace + r);
        q.Add(s);
        return s;
    }
}
