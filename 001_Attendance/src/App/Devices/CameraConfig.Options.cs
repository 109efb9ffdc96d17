/*
 * Builds the option lists, current values and edits behind a camera's configuration screens, over
 * three backends: an ONVIF-style XML tree, a second XML dialect and a JSON table. Each feature
 * pairs a reader, which returns the current value or null when the device does not expose it, with
 * a list of allowed choices; rotation also has a writer. ReadStatusPair and ApplyMode encode
 * rotation and mirror the same way for each backend, so a value read can be written back
 * unchanged. The branch is picked by IsOnvif first, then IsXml, with JSON as the fallback.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using CamDiscovery;
using Display;
using Messages = Resources.Messages;

namespace App.Devices;

public sealed partial class CameraConfig
{
    /// <summary>
    /// Tries the known mode codes, then the stream's own name, then the raw mode text; with neither
    /// mode nor name set, index 0 yields the prefix followed by "1".
    /// </summary>
    private string ResolveStreamMode(int index)
    {
        var mode = ReadValue($"{index}{Messages.StreamModeKeySuffix()}") ?? Messages.Empty();
        if (mode == Messages.StreamModeCodeA())
            return Messages.StreamModeLabelA();
        if (mode == Messages.StreamModeCodeB())
            return Messages.StreamModeLabelB();
        var name = ReadValue($"{index}{Messages.StreamNameKeySuffix()}");
        if (!string.IsNullOrEmpty(name))
            return name;
        return mode.Length > 0 ? mode : $"{Messages.StreamNamePrefix()}{index + 1}";
    }

    /// <summary>
    /// Needs the group resource and a non-empty table array. The item index comes from the first
    /// path segment of the first field in the group, so a path "3/Name" gives 3, and 0 if no field
    /// matches; a non-numeric segment makes int.Parse throw.
    /// </summary>
    public (int, string) PrepareGroupConfig(IReadOnlyDictionary<string, string> values, string group)
    {
        if (Resource != Messages.GroupResource() || DahuaTable is not JsonArray { Count: > 0 })
            throw new InvalidOperationException(Messages.GroupTableMissing());
        var field = Fields.FirstOrDefault(f => f.Group == group);
        var index = field != null ? int.Parse(field.Path.Split('/')[0], CultureInfo.InvariantCulture) : 0;
        var root = JsonNodeReader.ParseJsonNode(Render(values));
        // The list may sit under a root key or at top level of the rendered JSON.
        var list = root?[Messages.GroupRootKey()]?[Messages.GroupListKey()] ?? root?[Messages.GroupListKey()];
        // The item is cloned so that setting the enable flag does not touch the parsed tree.
        var item = (list as JsonArray)?[index]?.DeepClone() as JsonObject
            ?? throw new InvalidOperationException(Messages.GroupTableMissing());
        var name = item[Messages.GroupNameKey()]?.ToString()?.Trim() ?? Messages.Empty();
        // A blank name or the explicit "none" marker is rejected before the group is enabled.
        if (name.Length == 0 || name == Messages.GroupNameNone())
            throw new ArgumentException(Messages.GroupNameRequired());
        item[Messages.GroupEnableKey()] = true;
        return (index, item.ToJsonString(JsonOptions));
    }

    private void AddDiskFields()
    {
        // The count field counts only disks with a positive capacity, while the loop below still
        // adds a field for every disk.
        Fields.Add(new ConfigField(Messages.DiskCountName(), Messages.DiskCountLabel(),
            Disks.Count(d => d.CapacityMb > 0).ToString(CultureInfo.InvariantCulture), Messages.DiskCategory(), null, false, null));
        // Each disk field's name uses the current field count, which grows with every Add, so
        // names differ between disks.
        foreach (var disk in Disks)
            Fields.Add(new ConfigField(Messages.DiskFieldPrefix() + Fields.Count.ToString(), Messages.DiskLabelPrefix() + disk.Name,
                Localizer.FormatReductionMessage(disk.CapacityMb, disk.FreeMb, disk.Status), Messages.DiskCategory(), null, false, null));
    }

    private static string MapDisplayMode(string value)
    {
        if (value == Messages.DisplayModeA())
            return Messages.DisplayModeALabel();
        if (value == Messages.DisplayModeB())
            return Messages.DisplayModeBLabel();
        if (value == Messages.DisplayModeC())
            return Messages.DisplayModeC();
        if (value == Messages.DisplayModeD())
            return Messages.DisplayModeDLabel();
        return value;
    }

    /// <summary>
    /// Returns a (rotation label, mirrored) pair, or null when the device reports no rotation data
    /// in the active backend.
    /// </summary>
    private (string, bool)? ReadStatusPair()
    {
        if (IsOnvif)
        {
            var modeElement = FindElement(Messages.RotationModePath());
            if (modeElement == null)
                return null;
            var mode = modeElement.Value.Trim();
            var degree = FindElement(Messages.RotationDegreePath())?.Value.Trim() ?? Messages.Empty();
            // Off wins over any stored degree; with On and no degree the default degree is used,
            // and any other mode counts as zero.
            var label = mode == Messages.OffValue() ? Messages.RotationZero()
                : degree.Length > 0 ? degree
                : mode == Messages.OnValue() ? Messages.RotationDefaultDegree()
                : Messages.RotationZero();
            return (label + Messages.DegreeSuffix(), FindElement(Messages.MirrorKey())?.Value.Trim() == Messages.TrueValue());
        }

        if (IsXml)
        {
            var rotate = FindElement(Messages.RotationElementPath());
            if (rotate == null)
                return null;
            // The mode code is read only when the enabled tag is true; otherwise it stays empty
            // and falls through to no rotation, no mirror.
            var code = rotate.Elements().FirstOrDefault(e => e.Name.LocalName == Messages.RotationEnabledTag())?.Value == Messages.TrueValue()
                ? rotate.Elements().FirstOrDefault(e => e.Name.LocalName == Messages.RotationModeTag())?.Value ?? Messages.Empty()
                : Messages.Empty();
            if (code == Messages.XmlMirrorCode())
                return (Messages.RotationNone(), true);
            if (code == Messages.FlipCode())
                return (Messages.RotationFlip(), false);
            if (code == Messages.XmlFlipMirrorCode())
                return (Messages.RotationFlip(), true);
            return (Messages.RotationNone(), false);
        }

        // Both mirror and flip keys must exist, otherwise the JSON table has no rotation support.
        if (FindJsonNode(Messages.MirrorKey()) == null || FindJsonNode(Messages.FlipKey()) == null)
            return null;
        var rotation = FindJsonNode(Messages.RotationKey())?.ToString();
        string? rotated = rotation == Messages.RotationValue90() ? Messages.Rotation90()
            : rotation == Messages.RotationValue270() ? Messages.Rotation270()
            : null;
        if (rotated != null)
            return (rotated, IsEnabledByName(Messages.MirrorKey()));
        // Flip is stored with the mirror bit inverted, so flip enabled and mirror disabled reads
        // back as (Flip, true); ApplyMode writes the same inversion.
        return IsEnabledByName(Messages.FlipKey())
            ? (Messages.RotationFlip(), !IsEnabledByName(Messages.MirrorKey()))
            : (Messages.RotationNone(), IsEnabledByName(Messages.MirrorKey()));
    }

    /// <summary>
    /// Non-ONVIF devices offer four modes only when the JSON table has a rotation key; the second
    /// XML dialect always gets just None and Flip.
    /// </summary>
    private string[] GetSupportedModes()
    {
        if (!IsOnvif)
        {
            if (!IsXml && FindJsonNode(Messages.RotationKey()) != null)
                return [Messages.RotationNone(), Messages.Rotation90(), Messages.RotationFlip(), Messages.Rotation270()];
            return [Messages.RotationNone(), Messages.RotationFlip()];
        }
        // For ONVIF the choices come from a comma-separated attribute: "90, 180" becomes None plus
        // each value with the degree suffix, with duplicates removed.
        return new[] { Messages.RotationNone() }
            .Concat((xmlRoot.Attribute(Messages.RotationAttribute())?.Value ?? Messages.Empty())
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(value => value + Messages.DegreeSuffix()))
            .Distinct()
            .ToArray();
    }

    /// <summary>
    /// Writes a rotation mode and mirror flag into whichever backend is active, throwing
    /// ArgumentException for modes that backend cannot hold.
    /// </summary>
    private void ApplyMode(string mode, bool mirror)
    {
        if (IsOnvif)
        {
            if (!GetSupportedModes().Contains(mode))
                throw new ArgumentException(Messages.UnsupportedRotation());
            if (mirror && FindElement(Messages.MirrorKey()) == null)
                throw new ArgumentException(Messages.MirrorUnsupported());
            // The rotation mode element is required here, while the degree element is created if
            // absent and left empty for None.
            FindElement(Messages.RotationModePath())!.Value = mode == Messages.RotationNone() ? Messages.OffValue() : Messages.OnValue();
            (FindElement(Messages.RotationDegreePath()) ?? GetOrAddChild(xmlRoot, xmlRoot.Name.Namespace, Messages.RotationDegreePath())).Value =
                mode == Messages.RotationNone() ? Messages.Empty() : mode.TrimEnd('°');
            var mirrorElement = FindElement(Messages.MirrorKey());
            if (mirrorElement != null)
                mirrorElement.Value = mirror ? Messages.TrueValue() : Messages.FalseValue();
            return;
        }

        if (IsXml)
        {
            var rotate = FindElement(Messages.RotationElementPath())!;
            var ns = rotate.Name.Namespace;
            string code;
            // This dialect holds only None and Flip; an empty code means rotation disabled, in
            // which case the mode tag is not rewritten.
            if (mode == Messages.RotationNone())
                code = mirror ? Messages.XmlMirrorCode() : Messages.Empty();
            else if (mode == Messages.RotationFlip())
                code = mirror ? Messages.XmlFlipMirrorCode() : Messages.FlipCode();
            else
                throw new ArgumentException(Messages.UnsupportedRotation());
            GetOrAddChild(rotate, ns, Messages.RotationEnabledTag()).Value = code.Length > 0 ? Messages.TrueValue() : Messages.FalseValue();
            if (code.Length > 0)
                GetOrAddChild(rotate, ns, Messages.RotationModeTag()).Value = code;
            return;
        }

        bool mirrored, flipped;
        int rotation;
        // Rotation is stored as 0 for none, 1 for 90 and 2 for 270; Flip stores the inverse of the
        // requested mirror (see ReadStatusPair).
        if (mode == Messages.RotationNone())
            (mirrored, flipped, rotation) = (mirror, false, 0);
        else if (mode == Messages.RotationFlip())
            (mirrored, flipped, rotation) = (!mirror, true, 0);
        else if (mode == Messages.Rotation90())
            (mirrored, flipped, rotation) = (mirror, false, 1);
        else if (mode == Messages.Rotation270())
            (mirrored, flipped, rotation) = (mirror, false, 2);
        else
            throw new ArgumentException(Messages.UnsupportedRotation());
        // 90 and 270 need a rotation key to exist somewhere in the table.
        if (rotation != 0 && FindJsonNode(Messages.RotationKey()) == null)
            throw new ArgumentException(Messages.RotationUnsupported());
        // The values are written to the top-level object and two nested objects; OfType drops the
        // ones that are missing or not objects.
        foreach (var table in new[]
                 {
                     DahuaTable as JsonObject,
                     DahuaTable?[Messages.RotationTableKeyA()] as JsonObject,
                     DahuaTable?[Messages.RotationTableKeyB()] as JsonObject
                 }.OfType<JsonObject>())
        {
            // Only keys already present are overwritten, so no new keys are added to a table.
            if (table[Messages.MirrorKey()] != null)
                table[Messages.MirrorKey()] = mirrored;
            if (table[Messages.FlipKey()] != null)
                table[Messages.FlipKey()] = flipped;
            if (table[Messages.RotationKey()] != null)
                table[Messages.RotationKey()] = rotation;
        }
    }

    /// <summary>
    /// Adds five default fields that share one unit; each is passed true for the same flag.
    /// </summary>
    private void ApplyDefaults()
    {
        AddField(Messages.DefaultField1Name(), Messages.DefaultField1Path(), Messages.DefaultFieldUnit(), null, true, null);
        AddField(Messages.DefaultField2Name(), Messages.DefaultField2Path(), Messages.DefaultFieldUnit(), null, true, null);
        AddField(Messages.DefaultField3Name(), Messages.DefaultField3Path(), Messages.DefaultFieldUnit(), null, true, null);
        AddField(Messages.DefaultField4Name(), Messages.DefaultField4Path(), Messages.DefaultFieldUnit(), null, true, null);
        AddField(Messages.DefaultField5Name(), Messages.DefaultField5Path(), Messages.DefaultFieldUnit(), null, true, null);
    }

    /// <summary>
    /// A device-supplied option array takes precedence; otherwise the special mode is offered only
    /// while it is the current mode.
    /// </summary>
    private string[] GetExtraOptions()
    {
        if (FindJsonNode(Messages.ExtraOptionsKey()) is JsonArray options)
            return options.Select(node => node?.ToString() ?? Messages.Empty()).ToArray();
        if (ReadValue(Messages.ExtraModeKey()) == Messages.ExtraModeSpecial())
            return [Messages.ExtraOption1(), Messages.ExtraOption2(), Messages.ExtraOption3(), Messages.ExtraOption4(), Messages.ExtraModeSpecial()];
        return [Messages.ExtraOption1(), Messages.ExtraOption2(), Messages.ExtraOption3(), Messages.ExtraOption4()];
    }

    /// <summary>
    /// The "none" flag is always first; each other flag is listed only if its element exists in the
    /// config or in the capabilities document.
    /// </summary>
    private string[] GetEnabledFlags() =>
        new (string Name, bool Enabled)[]
            {
                (Messages.FlagNone(), true),
                (Messages.FlagA(), HasElement(Messages.FlagAPath())),
                (Messages.FlagB(), HasElement(Messages.FlagBPath())),
                (Messages.FlagC(), HasElement(Messages.FlagCPath()))
            }
            .Where(flag => flag.Enabled)
            .Select(flag => flag.Name)
            .ToArray();

    private bool HasElement(string path) =>
        FindElement(path) != null || capabilitiesXml != null && FindElement(path, capabilitiesXml) != null;

    /// <summary>
    /// Without an explicit choice list, the first five allowed keys are returned if the element
    /// exists at all, and an empty array if it does not.
    /// </summary>
    private string[] GetAvailableValues()
    {
        var values = ReadCapabilityChoices(Messages.CapabilityKey());
        if (values.Length == 0)
            return FindElement(Messages.CapabilityKey()) == null ? [] : AllowedKeys[..5];
        // Keeps the order of AllowedKeys and matches device choices ignoring case.
        return AllowedKeys.Where(key => values.Contains(key, StringComparer.OrdinalIgnoreCase)).ToArray();
    }

    private string GetCurrentValue()
    {
        // The stored value is upper-cased before the lookup, which compares against the available
        // keys with the default comparer.
        var current = FindElement(Messages.CapabilityKey())?.Value.Trim().ToUpperInvariant();
        if (current != null && GetAvailableValues().Contains(current))
            return current;
        var available = GetAvailableValues();
        // With no valid current value, FlipCode is preferred, then the first available key, then
        // an empty string.
        if (available.Contains(Messages.FlipCode()))
            return Messages.FlipCode();
        return available.FirstOrDefault() ?? Messages.Empty();
    }

    private string[] GetAllOptions()
    {
        // The custom entry is listed only when the current points match no preset, so a preset
        // selection offers just Off and the presets.
        var options = new List<string> { Messages.OptionOff() };
        options.AddRange(NormalizedRegions.Select(region => region.Item1));
        options.AddRange(GetDefaultOption() == Messages.OptionCustom() ? new[] { Messages.OptionCustom() } : Array.Empty<string>());
        return options.ToArray();
    }

    private string GetDefaultOption()
    {
        if (ReadValue(Messages.RegionModeKey()) != Messages.RegionModeEnabled())
            return Messages.OptionOff();
        // Unparsable points become -1, which makes the sequence fail to match any preset region.
        var expected = (FindJsonNode(Messages.RegionPointsKey()) as JsonArray)?
            .Select(node => int.TryParse(node?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : -1)
            .ToArray() ?? [];
        // A default tuple has a null name, which the ?? turns into the custom option.
        return NormalizedRegions.FirstOrDefault(region => region.Item2.SequenceEqual(expected)).Item1 ?? Messages.OptionCustom();
    }

    /// <summary>
    /// Walks or builds a slash-separated path below the root, matching by local name only and
    /// creating missing elements in the root's namespace.
    /// </summary>
    private XElement EnsurePath(string path)
    {
        var node = xmlRoot;
        foreach (var part in path.Split('/'))
        {
            var child = node.Elements().FirstOrDefault(e => e.Name.LocalName == part);
            if (child == null)
            {
                child = new XElement(xmlRoot.Name.Namespace + part);
                node.Add(child);
            }
            node = child;
        }
        return node;
    }

    private string GetActiveValue()
    {
        // FlagB is checked first, so it wins when both flags are on.
        if (FindElement(Messages.FlagB())?.Value == Messages.OnValue())
            return Messages.FlagB();
        if (FindElement(Messages.FlagA())?.Value == Messages.OnValue())
            return Messages.FlagA();
        return Messages.FlagNone();
    }

    private string[] GetActiveFlags() =>
        new (string Name, bool Present)[]
            {
                (Messages.FlagNone(), true),
                (Messages.FlagA(), FindElement(Messages.FlagA()) != null),
                (Messages.FlagB(), FindElement(Messages.FlagB()) != null)
            }
            .Where(flag => flag.Present)
            .Select(flag => flag.Name)
            .ToArray();

    /// <summary>
    /// Lists every integer from the min to the max attribute, such as min 0 and max 3 giving "0" to
    /// "3"; returns null when either is missing, max is not above min, or the span exceeds 10000.
    /// </summary>
    private string[]? GetRangeValues(string path)
    {
        var element = FindElement(path);
        if (!int.TryParse(element?.Attribute(Messages.MinAttribute())?.Value, out var min)
            || !int.TryParse(element?.Attribute(Messages.MaxAttribute())?.Value, out var max)
            || max <= min || max - min > 10000)
            return null;
        return Enumerable.Range(min, max - min + 1).Select(value => value.ToString(CultureInfo.InvariantCulture)).ToArray();
    }

    private string GetOptionKey()
    {
        // Checked in priority order B, A, C; each flag uses its own active value.
        if (FindElement(Messages.FlagBPath())?.Value == Messages.FlagBActiveValue())
            return Messages.FlagB();
        if (FindElement(Messages.FlagAPath())?.Value == Messages.TrueValue())
            return Messages.FlagA();
        if (FindElement(Messages.FlagCPath())?.Value == Messages.TrueValue())
            return Messages.FlagC();
        return Messages.FlagNone();
    }

    /// <summary>
    /// Returns a formatted region only for the region resource, and null when the active backend
    /// lacks start or end coordinates.
    /// </summary>
    private string? ComputeRegion()
    {
        if (Resource != Messages.RegionResource())
            return null;
        if (IsOnvif)
        {
            if (FindElement(Messages.RegionStartX()) == null)
                return null;
            return GeometryHelper.FormatRegion(
                new GeometryHelper.NormalizedPoint(ReadDoubleElement(Messages.RegionStartX()), ReadDoubleElement(Messages.RegionStartY())),
                new GeometryHelper.NormalizedPoint(ReadDoubleElement(Messages.RegionEndX()), ReadDoubleElement(Messages.RegionEndY())));
        }
        if (IsXml)
        {
            if (FindElement(Messages.XmlRegionStartX()) == null || FindElement(Messages.XmlRegionEndX()) == null)
                return null;
            // Pixel coordinates are normalized by the reported size; a size of zero or less falls
            // back to 704 by 576.
            var readWidth = ReadDoubleValue(Messages.XmlRegionWidth());
            var width = readWidth > 0d ? readWidth : 704d;
            var readHeight = ReadDoubleValue(Messages.XmlRegionHeight());
            var height = readHeight > 0d ? readHeight : 576d;
            return GeometryHelper.FormatRegion(
                GeometryHelper.Normalize(ReadDoubleValue(Messages.XmlRegionStartX()), ReadDoubleValue(Messages.XmlRegionStartY()), width, height),
                GeometryHelper.Normalize(ReadDoubleValue(Messages.XmlRegionEndX()), ReadDoubleValue(Messages.XmlRegionEndY()), width, height));
        }
        if (FindJsonNode(Messages.JsonRegionStart()) is not JsonArray start || FindJsonNode(Messages.JsonRegionEnd()) is not JsonArray end)
            return null;
        return GeometryHelper.FormatRegion(GeometryHelper.ParsePoint(start), GeometryHelper.ParsePoint(end));
    }

    /// <summary>
    /// Each bound comes from the capabilities element's attribute, then from the config element at
    /// name plus suffix, then from the given default.
    /// </summary>
    private string[]? GetRangeFromSettings(string name, int? min = null, int? max = null)
    {
        var element = capabilitiesXml?.Elements().FirstOrDefault(e => e.Name.LocalName == name);

        int? ReadIntAttribute(string attribute, string path)
        {
            var text = element?.Attribute(attribute)?.Value ?? FindElement(path)?.Value;
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : null;
        }

        var from = ReadIntAttribute(Messages.MinAttribute(), name + Messages.MinSuffix()) ?? min;
        var to = ReadIntAttribute(Messages.MaxAttribute(), name + Messages.MaxSuffix()) ?? max;
        // Unlike GetRangeValues, equal bounds are accepted and yield a single value.
        if (from is not int first || to is not int last || last < first || last - first > 10000)
            return null;
        return Enumerable.Range(first, last - first + 1).Select(value => value.ToString()).ToArray();
    }
}
