/*
 * Builds a model of display outputs from either an XML channel description or JSON output arrays,
 * and writes chosen modes back into the same kinds of documents. Each parser produces a PortLayout
 * of ConfigEntry ports. GetLayouts then merges ports linked through Mirrors into ModeGroup clone
 * groups, with the modes every member supports. Describe and FormatLayoutLine turn those groups
 * into text. ReplaceXmlValue and ApplyOverrides go the other way, returning an edited copy of the
 * input document.
 */
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace Display;

public sealed record PortLayout(IReadOnlyList<ConfigEntry> Ports, bool RestartsFor4K = false)
{
    public static readonly PortLayout Empty = new([], false);

    public IReadOnlyList<ModeGroup> GetLayouts()
    {
        // Ports already placed in an earlier group are recorded by Key in signatures, so each port
        // appears in at most one group.
        List<ModeGroup> ports = [];
        HashSet<string> signatures = [];
        foreach (ConfigEntry port in Ports)
        {
            if (signatures.Contains(port.Key))
                continue;

            List<ConfigEntry> group = [port];
            // Repeats until a pass adds nothing, so the group is the transitive closure of mirror
            // links in both directions: A mirroring B, and C listing B, puts A, B and C together.
            bool changed = true;
            while (changed)
            {
                changed = false;
                foreach (ConfigEntry extra in Ports.Where(p => group.Contains(p) == false &&
                    (group.Any(g => g.Mirrors.Contains(p.Name)) ||
                     p.Mirrors.Any(group.Select(g => g.Name).Contains))))
                {
                    group.Add(extra);
                    changed = true;
                }
            }

            foreach (ConfigEntry member in group)
                signatures.Add(member.Key);

            // HDMI-named ports come first, and the rest keep their order in Ports; ordered[0] then
            // supplies the group's Enabled and EnableLabel.
            ConfigEntry[] ordered = [.. group.OrderBy(p => p.Name.StartsWith("HDMI", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ThenBy(IndexOfPort)];
            ConfigEntry[] primaries = [.. ordered.Where(p => p.Modes.Count > 0)];
            // Modes are intersected across members that report any, e.g. {1920x1080@60,
            // 1280x720@60} and {1920x1080@60} give {1920x1080@60}; an empty result means no shared
            // mode.
            DisplayMode[] modes = primaries.Length == 0 ? [] : [.. primaries.Skip(1)
                .Aggregate(primaries[0].Modes.AsEnumerable(), (m, p) => m.Intersect(p.Modes))];
            // The stable descending sort on a bool puts the first current mode with a known
            // refresh rate ahead of any with rate 0.
            DisplayMode? selected = ordered.Select(p => p.Mode).OfType<DisplayMode>().OrderByDescending(m => m.RefreshRate > 0).FirstOrDefault();
            // A current mode without a refresh rate is swapped for the shared mode of the same
            // width and height, when one exists.
            if (selected is { RefreshRate: 0 })
            {
                DisplayMode selection = selected;
                selected = modes.FirstOrDefault(m => m.Width == selection.Width && m.Height == selection.Height) ?? selected;
            }
            ports.Add(new ModeGroup(string.Join(" + ", ordered.Select(p => p.Name)),
                [.. ordered.Select(p => p.Key)], selected, modes, ordered[0].Enabled)
            { EnableLabel = ordered[0].EnableLabel });
        }
        return ports;
    }

    public string Describe()
    {
        IReadOnlyList<ModeGroup> ports = GetLayouts();
        // No groups give an empty string; one group is described by whether it holds several
        // outputs; two or more groups are listed one per FormatLayoutLine.
        return ports.Count switch
        {
            0 => string.Empty,
            1 when ports[0].Keys.Count > 1 => "Multiple outputs on \"" + ports[0].Name.Replace(" + ", " ") + "\".",
            1 => "Single output on \"" + ports[0].Name + "\".",
            _ => $"Multiple clone groups ({ports.Count}): " + string.Join('\u2009', ports.Select(FormatLayoutLine)) + "."
        };
    }

    public static PortLayout ParseChannels(string? channels, IReadOnlyDictionary<string, string> q)
    {
        if (string.IsNullOrWhiteSpace(channels))
            return Empty;

        List<ConfigEntry> ports = [];
        XElement[] elements = [.. XDocument.Parse(channels).Descendants().Where(e => e.Name.LocalName == "edid")];
        // Connector names must be unique, since ToDictionary throws on a duplicate key.
        Dictionary<string, string> labels = elements.ToDictionary(e => GetChildText(e, "conn"), LabelOf);
        foreach (XElement edid in elements)
        {
            string name = GetChildText(edid, "conn");
            // q maps a connector name to its own XML, whose activeResolution data attribute holds
            // a comma-separated mode list; an unknown connector gets no modes.
            string actives = q.TryGetValue(name, out string? s)
                ? XDocument.Parse(s).Descendants().FirstOrDefault(static e => e.Name.LocalName == "activeResolution")?.Attribute("data")?.Value ?? ""
                : string.Empty;
            // Entries DisplayMode.Parse cannot read are dropped by OfType, and duplicates by
            // Distinct.
            DisplayMode[] tempModes = actives.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(DisplayMode.Parse).OfType<DisplayMode>().Distinct().ToArray();
            string[] tempMirrors = [.. edid.Descendants().Where(e => e.Name.LocalName == "mirrorList")
                .Select(e => labels.GetValueOrDefault(e.Value.Trim(), "")).Where(v => v.Length > 0)];
            ports.Add(new ConfigEntry(name, labels[name], DisplayMode.Parse(GetChildText(edid, "activeResolution")), tempModes, null, tempMirrors));
        }

        // Ports with neither a current mode nor any available mode are discarded, and mirror
        // references are then limited to the ports that remain.
        ConfigEntry[] primaryPorts = [.. ports.Where(p => p.Mode is not null || p.Modes.Count > 0)];
        HashSet<string> primaryNames = [.. primaryPorts.Select(p => p.Name)];
        return new PortLayout([.. primaryPorts.Select(p => p with
        {
            Mirrors = [.. p.Mirrors.Where(primaryNames.Contains)]
        })], false);

        // Labels number outputs within their type, so two of one type become "#1" and "#2" in
        // document order, while a sole one stays unnumbered.
        string LabelOf(XElement edid)
        {
            string type = GetChildText(edid, Resources.Messages.avr());
            XElement[] sameType = [.. elements.Where(e => GetChildText(e, Resources.Messages.avr()) == type)];
            return FormatLabel(type, Array.IndexOf(sameType, edid), sameType.Length);
        }
    }

    public static string ReplaceXmlValue(string q, DisplayMode r, string? options = null)
    {
        XDocument document = XDocument.Parse(q);
        // Only the first activeResolution element is rewritten, and First throws if the document
        // has none.
        document.Descendants().First(e => e.Name.LocalName == "activeResolution").Value = r.FindMatchingToken(options);
        return document.ToString(SaveOptions.DisableFormatting);
    }

    public static PortLayout FromJsonOutputs(JsonNode? videoOut, IReadOnlyList<(JsonNode? Item1, JsonNode? Item2)> outputs)
    {
        if (videoOut is not JsonArray array)
            return Empty;

        List<ConfigEntry> ports = [];
        bool restartsFor4K = false;
        // A non-empty outputs list caps how many entries are read; an empty one lets every array
        // entry be read with no extra data.
        int count = outputs.Count > 0 ? Math.Min(outputs.Count, array.Count) : array.Count;
        for (int i = 0; i < count; i++)
        {
            if (array[i] is not JsonObject item)
                continue;

            (JsonNode? x, JsonNode? y) = i < outputs.Count ? outputs[i] : default;
            // An explicit Active value of false on any output's first item marks the whole layout
            // as RestartsFor4K.
            if (x?["Active"] is JsonValue { } flag && flag.TryGetValue(out bool active) && active == false)
                restartsFor4K = true;

            // The second item may be the mode array itself or an object with an Actives array;
            // anything else yields no modes.
            if (y is not JsonArray list)
                list = y?["Actives"] as JsonArray ?? [];

            DisplayMode[] modes = [.. list.Select(DisplayMode.ParseJson).OfType<DisplayMode>().Distinct()];
            string prefix = item["preferredActiveMode"] is not null ? "preferredActiveMode" : "modeSetList";
            // Output 0 never gets an enabled flag; others take the boolean under
            // preferredActiveMode if that key exists, otherwise under modeSetList.
            bool? enabled = i != 0 && item[prefix] is JsonValue { } value && value.TryGetValue(out bool e) ? e : null;
            string enableLabel = prefix == "preferredActiveMode" ? "\u25c9 #{0}" : "- #{0}";
            // An origin object splits the output into two entries that mirror each other, so
            // GetLayouts can treat them as one clone group.
            if (item["origin"] is JsonObject)
            {
                string current = LabelFor("coordinate", "current");
                string origin = LabelFor("origin", "HDMI");
                ports.Add(new ConfigEntry($"{i} 4K", current, DisplayMode.ParseJson(item["coordinate"]), modes, enabled, [origin]) { EnableLabel = enableLabel });
                ports.Add(new ConfigEntry($"{i} Full HD", origin, DisplayMode.ParseJson(item["origin"]), modes, enabled, [current]) { EnableLabel = enableLabel });
            }
            else
            {
                ports.Add(new ConfigEntry($"{i} 4K", LabelFor("coordinate", "current"), DisplayMode.ParseJson(item["coordinate"]), modes, enabled, []) { EnableLabel = enableLabel });
            }

            string LabelFor(string key, string fallback)
            {
                // Empty text and certain fixed values fall back to a fixed label; any other value
                // is upper-cased.
                string label = (item[key]?[Resources.Messages.aol()]?.ToString() ?? "").Trim() switch
                {
                    "" or "\u65e5\u672c\u8a9e" => fallback,
                    "英語" or "正中央" => "Horizontal & Vertical",
                    var v => v.ToUpperInvariant()
                };

                // With more than one output, labels get a 1-based suffix, so index 0 becomes "#1".
                return count <= 1 ? label : $"{label} #{i + 1}";
            }
        }

        return new PortLayout(ports, restartsFor4K);
    }

    public static JsonArray ApplyOverrides(JsonArray q, IReadOnlyDictionary<string, DisplayMode> r, IReadOnlyDictionary<int, bool> s)
    {
        // Works on a deep clone, so the caller's array is left unchanged.
        JsonArray clone = (JsonArray)q.DeepClone();
        foreach ((string key, DisplayMode mode) in r)
        {
            // Keys take the form "index/property", e.g. "0/coordinate" sets Width and Height on
            // clone[0]["coordinate"]; keys of any other shape are ignored.
            string[] parts = key.Split('/');
            if (parts.Length == 2 && int.TryParse(parts[0], out int index) && index < clone.Count &&
                clone[index]?[parts[1]] is JsonObject node)
            {
                node["Width"] = mode.Width;
                node["Height"] = mode.Height;
                // The refresh rate is written only where the node already has that field.
                if (node.ContainsKey("PreferredRefreshRate"))
                    node["PreferredRefreshRate"] = mode.RefreshRate;
            }
        }

        foreach ((int index, bool value) in s)
        {
            // Index 0 is skipped, matching FromJsonOutputs, which reads no enabled flag for the
            // first output.
            if (index > 0 && index < clone.Count && clone[index] is JsonObject result)
                result[result.ContainsKey("preferredActiveMode") ? "preferredActiveMode" : "modeSetList"] = value;
        }

        return clone;
    }

    internal static string FormatLayoutLine(ModeGroup q)
    {
        string line = q.Keys.Count > 1 ? q.Name + Resources.Messages.aRJ() : q.Name;
        // Only an explicit false adds the second suffix; a null Enabled adds nothing.
        return line + (q.Enabled == false ? Resources.Messages.aRj() : "");
    }

    internal static string GetChildText(XElement q, string r) =>
        q.Elements().FirstOrDefault(e => e.Name.LocalName == r)?.Value.Trim() ?? "";

    /// <summary>
    /// Looks the port up in Ports by equality, so the first matching entry gives the order.
    /// </summary>
    private int IndexOfPort(ConfigEntry port) => Ports.ToList().IndexOf(port);

    private static string FormatLabel(string q, int r, int s)
    {
        // An empty type gets a fixed placeholder, and numbering is added only when several outputs
        // share the type.
        string value = q.Trim().ToUpperInvariant() switch { "" => @"\/", "正中央" => "Horizontal & Vertical", var v => v };
        return s <= 1 ? value : $"{value} #{r + 1}";
    }
}
