using System.Globalization;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Devices;

namespace App.Devices;

// The small helpers of the settings document: the bodies of its lambdas and local functions.
public sealed partial class CameraConfig
{
    private sealed class DelegateCache
    {
        public static readonly DelegateCache Instance = new();

        public bool IsLabelMatch(ConfigField field) => field.Label == RecordingEnabledLabel;

        /// <summary>A drawn zone: its on flag and its points on the device's 0..8191 grid.</summary>
        public DetectionZone ParseStroke(JsonObject zone)
        {
            var enabled = zone[Resources.Messages.OM()]?.ToString();
            var points = (zone[Resources.Messages.amh()] as JsonArray)?.OfType<JsonArray>().Where(p => p.Count >= 2)
                .Select(p => new Point2D(Scale(p[0]), Scale(p[1]))).ToArray() ?? Array.Empty<Point2D>();
            return new DetectionZone(enabled == Resources.Messages.ck() || enabled == Resources.Messages.PF(), points);
        }

        public string NodeText(JsonNode? node) => node?.ToString() ?? Resources.Messages.aW();

        public bool IsNotBlank(string text) => !string.IsNullOrWhiteSpace(text);

        public string GetPairKey(KeyValuePair<string, JsonNode?> pair) => pair.Key;

        public bool IsPresentValueEntry(KeyValuePair<string, JsonNode?> pair)
        {
            var value = pair.Value?.ToString();
            return value == Resources.Messages.Pe() || value == Resources.Messages.ck() || value == Resources.Messages.PF();
        }

        private static double Scale(JsonNode? value) =>
            double.TryParse(value?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var number) && double.IsFinite(number)
                ? Math.Clamp(number / 8191d, 0d, 1d)
                : 0;
    }

    /// <summary>One path segment "name" or "name:index".</summary>
    private sealed class ElementFilter
    {
        public string[] Names = Array.Empty<string>();

        public bool MatchesFirstName(XElement element) => element.Name.LocalName == Names[0];
    }

    /// <summary>A key made of a prefix and the value a child element must hold.</summary>
    private sealed class PathMatcher
    {
        public string ValuePrefixed = "";

        public bool HasChildValue(XElement element) => element.Value == ValuePrefixed[Resources.Messages.Pw().Length..];
    }

    private sealed class RangeBuilder
    {
        public int Step;
        public int Start;

        public string FormatSequence(int index) => (Start + index * Step).ToString(CultureInfo.InvariantCulture);
    }

    private struct ItemHolder
    {
        public XElement Element;
    }

    /// <summary>
    /// Every node a path reaches: like FindJsonNode, but the first-element segment and named
    /// segments on arrays walk all elements instead of the first.
    /// </summary>
    private IEnumerable<JsonNode> EnumerateJsonNodes(string path)
    {
        IEnumerable<JsonNode?> nodes = new[] { DahuaTable ?? jsonRoot };
        foreach (var segment in path.Split('/'))
        {
            nodes = segment == Resources.Messages.PH()
                ? nodes.SelectMany(node => node is JsonArray array ? array.AsEnumerable() : new[] { node })
                : nodes.SelectMany(node => node is JsonArray items
                    ? int.TryParse(segment, out var index) ? new[] { items.ElementAtOrDefault(index) } : items.Select(item => (item as JsonObject)?[segment]).ToArray()
                    : new[] { (node as JsonObject)?[segment] });
        }
        return nodes.OfType<JsonNode>();
    }

    /// <summary>The editor a field's value needs beyond a text box or a choice: the kind of value its key holds.</summary>
    public enum FieldEditor { Plain, Regions, Schedule, MotionGrid, Rules, Positions }

    /// <summary>
    /// Which editor the field's value takes, by the key ReadValue and ApplySettings read and write it under: the mask
    /// regions (RegionCodec), the weekly schedule (ScheduleCodec), the motion grid (MotionMaskCodec), the rule set
    /// (RuleConverters) or the two positions (GeometryHelper segment).
    /// </summary>
    public FieldEditor EditorOf(ConfigField field)
    {
        string key = field.Key;
        if (key == Resources.Messages.PN()) return FieldEditor.Regions;
        if (key == Resources.Messages.PQ()) return FieldEditor.Schedule;
        if (key == Resources.Messages.PR() || key.StartsWith(Resources.Messages.pB(), StringComparison.Ordinal)) return FieldEditor.MotionGrid;
        if (key == Resources.Messages.Pm() || key == Resources.Messages.Pn()) return FieldEditor.Rules;
        if (key == Resources.Messages.PP()) return FieldEditor.Positions;
        return FieldEditor.Plain;
    }

    /// <summary>The first attribute of that name anywhere in the XML document, as a number; 0 when missing.</summary>
    private double ParseDoubleAttribute(string name) => double.TryParse(
        xmlRoot?.DescendantsAndSelf().Attributes().FirstOrDefault(attribute => attribute.Name.LocalName == name)?.Value,
        NumberStyles.Float, CultureInfo.InvariantCulture, out var result) ? result : 0;
}
