/*
 * Writes one configuration setting into a camera configuration document that may be held as XML or
 * as JSON. For each key it chooses which elements or nodes to change and how to convert the text.
 * ApplyConfigValue dispatches on the key and uses the class's lookup and creation members
 * (FindElement, EnsurePath, FindJsonNode, ReadValue, IsXml, IsOnvif). SetElementValue and
 * SetJsonNodeValue send a string to the XML or JSON side while keeping the JSON value's kind.
 * Static tables supply preset pairs and region boxes chosen by key or resource, and small readers
 * parse numbers with the invariant culture, falling back to 0 or null.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using CamDiscovery;
using Devices;
using Display;

namespace App.Devices;

public sealed partial class CameraConfig
{
    /// <summary>
    /// Relaxed escaping writes non-ASCII and HTML-sensitive characters unescaped, and the default
    /// resolver enables reflection-based serialization.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new()
    {
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        TypeInfoResolver = new System.Text.Json.Serialization.Metadata.DefaultJsonTypeInfoResolver()
    };

    private static readonly string[] SupportedKeys = [Resources.Messages.Vo(), Resources.Messages.VP(), Resources.Messages.Vp()];

    public static readonly IReadOnlyDictionary<string, string> ValueAliases = new Dictionary<string, string>
    {
        [Resources.Messages.Ri()] = Resources.Messages.sk(),
        [Resources.Messages.Rk()] = Resources.Messages.sn(),
        [Resources.Messages.Rq()] = Resources.Messages.sq(),
        [Resources.Messages.RS()] = Resources.Messages.sV()
    };

    private static readonly (string, string, string)[] TripleDefaults = [(Resources.Messages.VQ(), Resources.Messages.bg(), Resources.Messages.Qn()), (Resources.Messages.Vq(), Resources.Messages.Sy(), Resources.Messages.Qz()), (Resources.Messages.VR(), Resources.Messages.Sz(), Resources.Messages.Qn()), (Resources.Messages.Vr(), Resources.Messages.sa(), Resources.Messages.Qn()), (Resources.Messages.VS(), Resources.Messages.Su(), Resources.Messages.Qn()), (Resources.Messages.Vs(), Resources.Messages.Sv(), Resources.Messages.Qn()), (Resources.Messages.VT(), Resources.Messages.St(), Resources.Messages.Qn()), (Resources.Messages.Vt(), Resources.Messages.sc(), Resources.Messages.Qz())];

    private static readonly string[] AllowedKeys =
    [
        Resources.Messages.VU(), Resources.Messages.Vu(), Resources.Messages.VV(), Resources.Messages.Vv(), Resources.Messages.tK(), Resources.Messages.Uy()
    ];

    /// <summary>
    /// Each value is copied in order into the first four slots of matching JSON arrays when the Pu
    /// key is applied. All values lie in 0..8191, and the tK entry is the only box that touches
    /// none of the range ends.
    /// </summary>
    private static readonly (string, int[])[] NormalizedRegions =
    [
        (Resources.Messages.VU(), new[] { 0, 0, 8191, 2730 }),
        (Resources.Messages.Vu(), new[] { 0, 5461, 8191, 8191 }),
        (Resources.Messages.VV(), new[] { 0, 0, 2730, 8191 }),
        (Resources.Messages.Vv(), new[] { 5461, 0, 8191, 8191 }),
        (Resources.Messages.tK(), new[] { 2730, 2730, 5461, 5461 })
    ];

    /// <summary>
    /// GetPresetPairs chooses one of these pair tables by resource name; FullPairs is the only
    /// table holding all five pairs.
    /// </summary>
    private static readonly (string, string)[] PrimaryPairs = [(Resources.Messages.VL(), Resources.Messages.bg()), (Resources.Messages.VW(), Resources.Messages.Vw()), (Resources.Messages.pz(), Resources.Messages.Sv()), (Resources.Messages.VX(), Resources.Messages.Su())];

    private static readonly (string, string)[] SecondaryPairs = [(Resources.Messages.VX(), Resources.Messages.Su()), (Resources.Messages.VW(), Resources.Messages.Vw()), (Resources.Messages.pz(), Resources.Messages.Sv())];

    private static readonly (string, string)[] CompactPairs = [(Resources.Messages.VX(), Resources.Messages.Su()), (Resources.Messages.pz(), Resources.Messages.Sv())];

    private static readonly (string, string)[] RotatedPairs =
    [
        (Resources.Messages.Vx(), Resources.Messages.St()), (Resources.Messages.VW(), Resources.Messages.Vw()), (Resources.Messages.pz(), Resources.Messages.Sv()), (Resources.Messages.VX(), Resources.Messages.Su())
    ];

    private static readonly (string, string)[] FullPairs =
    [
        (Resources.Messages.VL(), Resources.Messages.bg()),
        (Resources.Messages.Vx(), Resources.Messages.St()),
        (Resources.Messages.VW(), Resources.Messages.Vw()),
        (Resources.Messages.pz(), Resources.Messages.Sv()),
        (Resources.Messages.VX(), Resources.Messages.Su())
    ];

    /// <summary>
    /// Holds the same five pairs as FullPairs as an ordinal, case-sensitive lookup.
    /// </summary>
    private static readonly Dictionary<string, string> PairLookup = new(StringComparer.Ordinal)
    {
        [Resources.Messages.VL()] = Resources.Messages.bg(),
        [Resources.Messages.Vx()] = Resources.Messages.St(),
        [Resources.Messages.VW()] = Resources.Messages.Vw(),
        [Resources.Messages.pz()] = Resources.Messages.Sv(),
        [Resources.Messages.VX()] = Resources.Messages.Su()
    };

    /// <summary>
    /// values carries the whole batch of incoming changes, so keys that depend on each other use
    /// the incoming counterpart when present and otherwise the stored value. A null key is ignored,
    /// and a key matching no branch changes nothing.
    /// </summary>
    private void ApplyConfigValue(string key, string value, IReadOnlyDictionary<string, string> values)
    {
        if (key is null) return;

        // Either half rebuilds one combined element from both halves, so a batch changing only one
        // half reads the other half from the document.
        if (key == Resources.Messages.Ps() || key == Resources.Messages.PT())
        {
            var datePart = values.TryGetValue(Resources.Messages.Ps(), out var givenDate) ? givenDate : ReadValue(Resources.Messages.Ps());
            var timePart = values.TryGetValue(Resources.Messages.PT(), out var givenTime) ? givenTime : ReadValue(Resources.Messages.PT());
            SetElementValue(Resources.Messages.pH(), TimeFormats.BuildTimeFormat(datePart, timePart));
            return;
        }

        if (key == Resources.Messages.Pt() || key == Resources.Messages.PU())
        {
            var current = ReadStatusPair()!.Value;
            // The current mode and flag stand in for whichever of the two keys the batch lacks. A
            // given flag counts as true only when its text equals ck.
            var mode = values.TryGetValue(Resources.Messages.Pt(), out var givenMode) ? givenMode : current.Item1;
            var enabled = values.TryGetValue(Resources.Messages.PU(), out var givenEnabled) ? givenEnabled == Resources.Messages.ck() : current.Item2;
            ApplyMode(mode, enabled);
            return;
        }

        if (key == Resources.Messages.Pr())
        {
            // Each ONVIF element becomes th when the value names its own option and tH otherwise,
            // and an element that is absent is skipped.
            if (IsOnvif)
            {
                var onvifFirst = FindElement(Resources.Messages.Rl(), null);
                if (onvifFirst != null) onvifFirst.Value = value == Resources.Messages.Rl() ? Resources.Messages.th() : Resources.Messages.tH();
                var onvifSecond = FindElement(Resources.Messages.RN(), null);
                if (onvifSecond != null) onvifSecond.Value = value == Resources.Messages.RN() ? Resources.Messages.th() : Resources.Messages.tH();
                return;
            }

            // An existing element is always overwritten. A missing element is created only when it
            // is the chosen option, so elements for unchosen options are not added.
            var first = FindElement(Resources.Messages.tu(), null);
            if (first != null) first.Value = value == Resources.Messages.RN() ? Resources.Messages.tx() : Resources.Messages.RJ();
            else if (value == Resources.Messages.RN()) EnsurePath(Resources.Messages.tu()).Value = Resources.Messages.tx();

            var second = FindElement(Resources.Messages.tU(), null);
            if (second != null) second.Value = value == Resources.Messages.Rl() ? Resources.Messages.ck() : Resources.Messages.cJ();
            else if (value == Resources.Messages.Rl()) EnsurePath(Resources.Messages.tU()).Value = Resources.Messages.ck();

            var third = FindElement(Resources.Messages.tV(), null);
            if (third != null) third.Value = value == Resources.Messages.Ro() ? Resources.Messages.ck() : Resources.Messages.cJ();
            else if (value == Resources.Messages.Ro()) EnsurePath(Resources.Messages.tV()).Value = Resources.Messages.ck();

            // The default is filled only for the Rl option, only when values are available, and
            // only when the batch does not set Pu itself. It is then written only if the element
            // is missing or, after trimming and upper-casing, equals VH.
            var fillDefault = value == Resources.Messages.Rl() && GetAvailableValues().Length != 0 && !values.ContainsKey(Resources.Messages.Pu());
            if (fillDefault)
            {
                var existing = FindElement(Resources.Messages.tv(), null)?.Value.Trim().ToUpperInvariant();
                fillDefault = existing == null || existing == Resources.Messages.VH();
            }
            if (fillDefault) EnsurePath(Resources.Messages.tv()).Value = GetCurrentValue();
            return;
        }

        if (key == Resources.Messages.Pu())
        {
            if (IsXml)
            {
                // In XML the value is stored only when the effective option, taken from the batch
                // or else the current one, is Rl. Otherwise the value is ignored.
                if ((values.TryGetValue(Resources.Messages.Pr(), out var option) ? option : GetOptionKey()) == Resources.Messages.Rl())
                    EnsurePath(Resources.Messages.tv()).Value = value;
                return;
            }

            // In JSON, every matching node is set to tW when the value is tW and to pF otherwise.
            // A value without a region entry stops after this step.
            if (value == Resources.Messages.tw()) return;
            foreach (var node in EnumerateJsonNodes(Resources.Messages.so()).ToArray())
                SetJsonNodeValue(node, value == Resources.Messages.tW() ? Resources.Messages.tW() : Resources.Messages.pF());

            var region = NormalizedRegions.FirstOrDefault(entry => entry.Item1 == value).Item2;
            if (region == null) return;
            foreach (var array in EnumerateJsonNodes(Resources.Messages.tX()).OfType<JsonArray>().ToArray())
            {
                // Math.Min keeps arrays shorter than four from being indexed past their end, and
                // slots beyond the fourth are left unchanged.
                for (var i = 0; i < Math.Min(4, array.Count); i++)
                    array[i] = region[i];
            }
            return;
        }

        if (key == Resources.Messages.PP())
        {
            // A segment that cannot be parsed throws before anything is written. ONVIF coordinates
            // are written through FormatRounded with four decimals.
            var points = GeometryHelper.ParseSegment(value) ?? throw new ArgumentException(Resources.Messages.Vh());
            if (IsOnvif)
            {
                FindElement(Resources.Messages.tY(), null)!.Value = FormatRounded(points.Item1.X);
                FindElement(Resources.Messages.ty(), null)!.Value = FormatRounded(points.Item1.Y);
                FindElement(Resources.Messages.tZ(), null)!.Value = FormatRounded(points.Item2.X);
                FindElement(Resources.Messages.tz(), null)!.Value = FormatRounded(points.Item2.Y);
                return;
            }

            if (IsXml)
            {
                // A frame size that is missing or not positive falls back to 704 by 576 before the
                // points are converted to pixels.
                var readWidth = ParseDoubleAttribute(Resources.Messages.UB());
                var width = readWidth > 0d ? readWidth : 704d;
                var readHeight = ParseDoubleAttribute(Resources.Messages.Ub());
                var height = readHeight > 0d ? readHeight : 576d;
                var start = GeometryHelper.ToPixel(points.Item1, width, height);
                var end = GeometryHelper.ToPixel(points.Item2, width, height);
                FindElement(Resources.Messages.UA(), null)!.Value = start.Item1.ToString(CultureInfo.InvariantCulture);
                FindElement(Resources.Messages.UC(), null)!.Value = start.Item2.ToString(CultureInfo.InvariantCulture);
                FindElement(Resources.Messages.Ua(), null)!.Value = end.Item1.ToString(CultureInfo.InvariantCulture);
                FindElement(Resources.Messages.Uc(), null)!.Value = end.Item2.ToString(CultureInfo.InvariantCulture);
                var marker = FindElement(Resources.Messages.VI(), null);
                if (marker != null) marker.Value = Resources.Messages.Vi();
                return;
            }

            GeometryHelper.WritePoint((JsonArray)FindJsonNode(Resources.Messages.UD())!, points.Item1);
            GeometryHelper.WritePoint((JsonArray)FindJsonNode(Resources.Messages.Ud())!, points.Item2);
            return;
        }

        if (key == Resources.Messages.PV())
        {
            // Each flag is written only when its node is found, and it becomes ck only when the
            // value equals that flag's own resource; otherwise it becomes cJ.
            if (FindJsonNode(Resources.Messages.pI()) != null)
                SetElementValue(Resources.Messages.pI(), value == Resources.Messages.pJ() ? Resources.Messages.ck() : Resources.Messages.cJ());
            if (FindJsonNode(Resources.Messages.pi()) != null)
                SetElementValue(Resources.Messages.pi(), value == Resources.Messages.pK() ? Resources.Messages.ck() : Resources.Messages.cJ());
            return;
        }

        if (key == Resources.Messages.PS())
        {
            var list = (JsonArray)FindJsonNode(Resources.Messages.pk())!;
            // The value is split on commas, semicolons and spaces, with blanks dropped, so "a@x;
            // b@y" becomes two items. Validation happens before Clear, so an item without '@'
            // throws and leaves the list untouched, while an empty value empties the list.
            var items = value.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (items.Any(item => !item.Contains('@'))) throw new ArgumentException(Resources.Messages.VJ());
            list.Clear();
            foreach (var item in items) list.Add(item);
            return;
        }

        if (key == Resources.Messages.Pv())
        {
            // Each part goes through int parsing, so "07:05" is stored as "7" and "5". Parts after
            // the second are ignored, a missing second part throws, and non-numeric text throws a
            // FormatException.
            var parts = value.Split(':');
            SetElementValue(Resources.Messages.pM(), int.Parse(parts[0], CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
            SetElementValue(Resources.Messages.pm(), int.Parse(parts[1], CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
        }
    }

    private static XElement GetOrAddChild(XElement parent, XNamespace ns, string name)
    {
        // Matching uses only the local name, so a child in any namespace is reused. A new child
        // takes the given namespace and goes at the end.
        var child = parent.Elements().FirstOrDefault(element => element.Name.LocalName == name);
        if (child is null)
        {
            child = new XElement(ns + name);
            parent.Add(child);
        }
        return child;
    }

    private static (string, string)[] GetPresetPairs(string resource)
    {
        // The checks run in this order, so QB wins over the rules test, QD comes next, QG and pY
        // get the compact set, and anything else gets SecondaryPairs.
        if (resource == Resources.Messages.QB()) return PrimaryPairs;
        if (RuleConverters.IsRulesResource(resource)) return FullPairs;
        if (resource == Resources.Messages.QD()) return RotatedPairs;
        return resource == Resources.Messages.QG() || resource == Resources.Messages.pY() ? CompactPairs : SecondaryPairs;
    }

    /// <summary>
    /// Reads the first direct child with the local name, and returns aW when there is none.
    /// </summary>
    private static string ReadElementText(string name, ref ItemHolder holder) => holder.Element.Elements()
        .FirstOrDefault(element => element.Name.LocalName == name)?.Value ?? Resources.Messages.aW();

    /// <summary>
    /// Missing or unparsable text gives 0.
    /// </summary>
    private static double ReadElementDouble(string name, ref ItemHolder holder) => double.TryParse(
        ReadElementText(name, ref holder), NumberStyles.Float, CultureInfo.InvariantCulture, out var result) ? result : 0;

    private void SetChannelEnabled(string channel, bool enabled)
    {
        var container = FindElement(Resources.Messages.PX(), null)!;
        // Collects every entry whose VM child equals the channel.
        var existing = container.Elements()
            .Where(element => element.Elements().Any(child => child.Name.LocalName == Resources.Messages.VM() && child.Value == channel))
            .ToArray();
        switch (enabled)
        {
            case false:
            {
                // Disabling removes all matching entries, and enabling when an entry already
                // exists changes nothing, so a repeated enable adds no duplicates.
                foreach (var element in existing) element.Remove();
                break;
            }
            case true when existing.Length == 0:
            {
                var ns = container.Name.Namespace;
                var first = container.Elements().FirstOrDefault();
                // The colour is taken from Vj, then VK, then the fixed SE. For the VL channel it
                // is appended after Vl in the G child, and the colour element's name depends on
                // whether Vj exists.
                var color = ReadValue(Resources.Messages.Vj()) ?? ReadValue(Resources.Messages.VK()) ?? Resources.Messages.SE();
                var entry = new XElement(ns + Resources.Messages.Vk(),
                    new XElement(ns + Resources.Messages.G(), channel == Resources.Messages.VL() ? Resources.Messages.Vl() + color : channel),
                    new XElement(ns + Resources.Messages.VM(), channel));
                if (channel == Resources.Messages.VL())
                    entry.Add(new XElement(ns + (ReadValue(Resources.Messages.Vj()) == null
                            ? Resources.Messages.VN()
                            : Resources.Messages.Vm()),
                        color));
                // The Vn child is added only when the container's first entry has a PP child, so
                // the new entry takes on the shape of the existing ones.
                if (first != null && first.Elements().Any(element => element.Name.LocalName == Resources.Messages.PP()))
                    entry.Add(new XElement(ns + Resources.Messages.Vn(), Resources.Messages.VO()));
                container.Add(entry);
                break;
            }
        }
    }

    private void SetElementValue(string path, string value)
    {
        // XML replaces the element's text, and JSON replaces the node through SetJsonNodeValue.
        if (IsXml) FindElement(path, null)!.Value = value;
        else SetJsonNodeValue(FindJsonNode(path)!, value);
    }

    private static void SetJsonNodeValue(JsonNode node, string value)
    {
        // The replacement keeps the current kind. Numbers are parsed with the invariant culture,
        // so "1.5" works and "1,5" throws; booleans use bool.Parse, which ignores case. Any other
        // kind, objects and arrays included, becomes a string.
        var replacement = node.GetValueKind() switch
        {
            JsonValueKind.Number => JsonValue.Create(double.Parse(value, CultureInfo.InvariantCulture)),
            JsonValueKind.True or JsonValueKind.False => JsonValue.Create(bool.Parse(value)),
            _ => JsonValue.Create(value)
        };
        // The node is swapped inside its parent, found by index or by reference, so a node that
        // has no parent is left unchanged.
        switch (node.Parent)
        {
            case JsonArray array:
                array[array.IndexOf(node)] = replacement;
                break;
            case JsonObject obj:
                obj[obj.First(pair => ReferenceEquals(pair.Value, node)).Key] = replacement;
                break;
        }
    }

    private string BuildIndexedKey(int index)
    {
        string value;
        // Returns the first non-empty value among the TX and Tz entries for the index. Failing
        // both, it builds VY followed by index plus one, so index 0 gives VY and "1".
        return (value = ReadValue($"{index}{Resources.Messages.TX()}")) is { Length: > 0 }
            ? value
            : (value = ReadValue($"{index}{Resources.Messages.Tz()}")) is { Length: > 0 }
                ? value
                : $"{Resources.Messages.VY()}{index + 1}";
    }

    private bool IsEnabledForIndex(int index)
    {
        string value;
        // True when the stored value for the index is ck or PF.
        return (value = ReadValue($"{index}{Resources.Messages.TA()}")) == Resources.Messages.ck() || value == Resources.Messages.PF();
    }

    private bool IsActiveForIndex(int index)
    {
        string value;
        // True when the stored value for the index is ck or PF; a missing value gives false.
        return (value = ReadValue($"{index}{Resources.Messages.TA()}")) == Resources.Messages.ck() || value == Resources.Messages.PF();
    }

    private bool IsEnabledByName(string name)
    {
        // Compares the JSON node's ToString text, and a missing node gives null and so false.
        var value = FindJsonNode(name)?.ToString();
        return value == Resources.Messages.ck() || value == Resources.Messages.PF();
    }

    /// <summary>
    /// A missing element or unparsable text gives 0.
    /// </summary>
    private double ReadDoubleElement(string path) => double.TryParse(
        FindElement(path, null)?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var result) ? result : 0;

    /// <summary>
    /// A missing element or unparsable text gives 0.
    /// </summary>
    private double ReadDoubleValue(string path) => double.TryParse(
        FindElement(path, null)?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var result) ? result : 0;

    private int? ReadOptionalInt(string name)
    {
        // Looks only at direct children of capabilitiesXml and parses with the current culture. A
        // missing document, element or unparsable text gives null.
        var text = capabilitiesXml?.Elements().FirstOrDefault(element => element.Name.LocalName == name)?.Value;
        return int.TryParse(text, out var result) ? result : null;
    }

    /// <summary>
    /// Math.Round uses banker's rounding to four decimals, so 0.123456 becomes 0.1235, formatted
    /// with Vy in the invariant culture.
    /// </summary>
    internal static string FormatRounded(double value) =>
        Math.Round(value, 4).ToString(Resources.Messages.Vy(), CultureInfo.InvariantCulture);
}
