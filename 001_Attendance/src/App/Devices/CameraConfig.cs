/*
 * Parses a camera settings document as XML when its first non-whitespace character is '<' and as
 * JSON otherwise, optionally alongside a capabilities document, and turns it into labelled
 * ConfigField entries. The constructor sets exactly one of the two roots and then calls
 * PopulateFromResource, whose reads go through ReadValue. ReadValue handles composite keys with
 * their own branches and sends every other key to FindElement (XML) or FindJsonNode (JSON) as a
 * slash-separated path. AddField keeps only values that resolve, and ValueMatches compares a
 * wanted value against the current one with format-aware equality. Once population finishes, a
 * non-null ReadOnlyReason turns every field read-only.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using CamDiscovery;
using Devices;
using Display;

namespace App.Devices;

/// <summary>
/// Cấu hình camera đọc từ tài liệu XML hoặc JSON, kèm mô tả khả năng (nếu có),
/// tách thành các trường hiển thị trên trang Cấu hình.
/// </summary>
public sealed partial class CameraConfig
{
    public const string TransportTcpSdkLabel = "TCP (SDK)";
    public const string TransportHttpLabel = "HTTP";
    public const string FramesPerSecondLabel = "Số khung hình/giây (FPS)";
    public const string BitrateTypeLabel = "Kiểu bitrate";
    public const string SmartCodecLabel = "H.264+ / H.265+";
    public const string IpModeLabel = "Chế độ IP";
    public const string IpAddressLabel = "IP";
    public const string SubnetMaskLabel = "Subnet mask";
    public const string GatewayLabel = "Gateway";
    public const string PrimaryDnsLabel = "DNS 1";
    public const string SecondaryDnsLabel = "DNS 2";
    public const string DateFormatLabel = "Định dạng ngày";
    public const string FormatLabel = "Định dạng";
    public const string RecordingEnabledLabel = "Bật ghi hình";
    public const string BacklightLabel = "Ngược sáng";
    public const string BlcAreaLabel = "Vùng bù sáng (BLC)";
    public const string WdrLevelLabel = "Mức WDR";
    public const string HlcLevelLabel = "Mức HLC";
    public const string BlcLevelLabel = "Mức bù sáng (BLC)";
    public const string WdrStrengthLabel = "Mức chống ngược sáng (WDR)";
    /// <summary>
    /// Private composite key. Like the other '@' keys, it is not a document path.
    /// </summary>
    private const string BlcAreaKey = "@blc-area";

    /// <summary>
    /// The constructor always sets exactly one of xmlRoot and jsonRoot. For JSON input, a null
    /// parse result throws instead of leaving both null.
    /// </summary>
    private readonly XElement? xmlRoot;
    private readonly JsonNode? jsonRoot;
    /// <summary>
    /// Set only when both the settings document and the capabilities text are XML. The raw
    /// capabilitiesText is kept either way, because the JSON rule branch reads type names from it.
    /// </summary>
    private readonly XElement? capabilitiesXml;
    private readonly string? capabilitiesText;
    private readonly string resourceName;

    /// <summary>
    /// Public composite keys that ReadValue recognises alongside the plain path keys.
    /// </summary>
    public const string WeekKey = "@week";
    public const string MasksKey = "@masks";
    public const string OsdKey = "@osd";
    public const string GridKey = "@grid";
    public const string KeepDaysKey = "@keep-days";
    public const string RuleOnKeyPrefix = "@rule-on:";
    public const string RuleLinkKeyPrefix = "@rule-link:";
    public const string AudioLabel = "Âm thanh";
    public const string KeepDaysLabel = "Số ngày lưu (0: đến khi ghi đè)";
    public const string SmartMotionDetectionLabel = "Phát hiện thông minh (SMD)";
    private const string SmdKindsKey = "@smd-kinds";
    private const string SmdRegionsKey = "@smd-regions";
    /// <summary>
    /// Written in FindElement's slash-separated path format.
    /// </summary>
    private const string ScheduleBlockPath = "TrackSchedule/ScheduleBlockList/ScheduleBlock";
    public const string RotateKey = "@rotate";
    public const string MirrorKey = "@mirror";
    public const string RotateLabel = "Xoay hình";
    public const string FlipLabel = "Lật gương";
    private const string DrawnKey = "drawn";
    public const string RuleLabel = "Quy tắc";

    /// <summary>Giá trị của trường khớp đầu tiên có phải dạng "bật" hay không.</summary>
    public static bool IsTrueValue(IEnumerable<ConfigField> fields)
    {
        // Only the first field whose label matches the cached predicate is checked. A missing
        // field or a null value yields false, and any value other than the three accepted strings
        // also gives false.
        var value = fields.FirstOrDefault(DelegateCache.Instance.IsLabelMatch)?.Value;
        return value == Resources.Messages.Pe() || value == Resources.Messages.ck() || value == Resources.Messages.PF();
    }

    public string Resource => resourceName;

    /// <summary>
    /// Returns the live list, so callers see and can change the same entries the constructor
    /// filled.
    /// </summary>
    public List<ConfigField> Fields => configFields;

    public List<DiskInfo> Disks => diskList;

    public bool IsXml => xmlRoot != null;

    /// <summary>The root name of an ONVIF settings document.</summary>
    public static string OnvifRootName => Resources.Messages.Pf();

    /// <summary>
    /// Ordinal prefix test on the root element's local name, ignoring namespace. JSON documents
    /// always give false.
    /// </summary>
    public bool IsOnvif => xmlRoot?.Name.LocalName.StartsWith(Resources.Messages.Pf(), StringComparison.Ordinal) ?? false;

    public CameraConfig(string resource, string document, string? capabilities = null)
    {
        resourceName = resource;
        capabilitiesText = capabilities;
        // Format detection looks only at the first non-whitespace character.
        if (document.TrimStart().StartsWith('<'))
        {
            xmlRoot = XElement.Parse(document);
            // If the capabilities text is JSON, or the main document is JSON, capabilitiesXml
            // stays null and the XML-only choice and step readers return nothing.
            if (capabilities?.TrimStart().StartsWith('<') == true)
            {
                capabilitiesXml = XElement.Parse(capabilities);
            }
        }
        else
        {
            // A JSON literal "null" parses to a null node and is rejected here.
            jsonRoot = JsonNodeReader.ParseJsonNode(document) ?? throw new InvalidDataException(Resources.Messages.PG());
        }

        // Must run after the roots are assigned, because every ReadValue call depends on xmlRoot,
        // jsonRoot and capabilitiesXml.
        PopulateFromResource(capabilities);

        // Applied after population so that it covers every field added. Each ConfigField is
        // replaced by a with-copy, since the record is not changed in place.
        if (ReadOnlyReason != null)
        {
            for (var i = 0; i < Fields.Count; i++)
            {
                Fields[i] = Fields[i] with { Writable = false };
            }
        }
    }

    /// <summary>
    /// Field initializers run before the constructor body, so these lists already exist when
    /// PopulateFromResource adds to them, despite being declared below the constructor.
    /// </summary>
    private readonly List<ConfigField> configFields = new();
    private readonly List<DiskInfo> diskList = new();

    /// <summary>
    /// For JSON documents xmlRoot is null, so Normalize receives a null attribute value together
    /// with the resource name.
    /// </summary>
    public string? ReadOnlyReason => SourceIds.Normalize(xmlRoot?.Attribute(Resources.Messages.Pg())?.Value, Resource);

    /// <summary>Tìm phần tử XML theo đường dẫn <c>a/b:1/c</c> (số sau dấu hai chấm là thứ tự).</summary>
    private XElement? FindElement(string path, XElement? start = null)
    {
        // Example: "a/b:1/c" picks the first child named a, then the second child named b (index
        // 1), then the first c. Once a step finds nothing, current stays null through the
        // remaining segments. A non-numeric index after ':' makes int.Parse throw.
        var current = start ?? xmlRoot;
        foreach (var segment in path.Split('/'))
        {
            var filter = new ElementFilter { Names = segment.Split(':') };
            var matches = current?.Elements().Where(filter.MatchesFirstName);
            current = matches?.ElementAtOrDefault(
                filter.Names.Length > 1 ? int.Parse(filter.Names[1], CultureInfo.InvariantCulture) : 0);
        }

        return current;
    }

    /// <summary>Tìm nút JSON theo đường dẫn, bỏ qua mảng một phần tử khi đoạn không phải chỉ số.</summary>
    private JsonNode? FindJsonNode(string path)
    {
        // Paths resolve relative to DahuaTable when that table exists, so they are written without
        // its wrapper keys.
        var node = DahuaTable ?? jsonRoot;
        foreach (var segment in path.Split('/'))
        {
            if (segment == Resources.Messages.PH())
            {
                // For the special segment, a one-element array holding an array is unwrapped
                // first, and then the first element of the array is taken. A non-array node passes
                // through unchanged.
                if (node is JsonArray { Count: 1 } single && single[0] is JsonArray inner)
                {
                    node = inner;
                }
                node = node is JsonArray array ? array.FirstOrDefault() : node;
            }
            else
            {
                // A one-element array is skipped transparently for name segments. For example, "x"
                // on [{"x":1}] yields 1, but "0" on the same array still indexes it.
                if (node is JsonArray { Count: 1 } wrapper && !int.TryParse(segment, out _))
                {
                    node = wrapper[0];
                }
                // Numeric segments index arrays, and ElementAtOrDefault gives null when the index
                // is out of range. On an object, a numeric segment is used as a property name.
                // Scalars resolve to null.
                node = node is JsonArray items && int.TryParse(segment, out var index)
                    ? items.ElementAtOrDefault(index)
                    : (node as JsonObject)?[segment];
            }
        }

        return node;
    }

    /// <summary>
    /// Width and height paths differ for ONVIF, other XML, and JSON. For JSON, the prefix also
    /// depends on Resource.
    /// </summary>
    private string WidthPath =>
        IsOnvif ? Resources.Messages.PK() :
        IsXml ? Resources.Messages.Pj() :
        (Resource == Resources.Messages.Ph() ? Resources.Messages.Pi() : Resources.Messages.PI()) + Resources.Messages.PJ();

    private string HeightPath =>
        IsOnvif ? Resources.Messages.Pl() :
        IsXml ? Resources.Messages.PL() :
        (Resource == Resources.Messages.Ph() ? Resources.Messages.Pi() : Resources.Messages.PI()) + Resources.Messages.Pk();

    /// <summary>Số vùng che tối đa camera hỗ trợ.</summary>
    public int MaskSlots
    {
        get
        {
            // For ONVIF, a missing, unparsable or non-positive attribute falls back to 4 slots.
            if (IsOnvif)
            {
                return int.TryParse(xmlRoot!.Attribute(Resources.Messages.OB())?.Value, NumberStyles.Integer,
                           CultureInfo.InvariantCulture, out var count) && count > 0
                    ? count
                    : 4;
            }
            if (IsXml)
            {
                return RegionCodec.ParseMaxCount(xmlRoot!);
            }
            // When the specific path resolves to a non-array node, the ?? does not fall back to
            // DahuaTable, so the result is 0.
            return ((FindJsonNode(Resources.Messages.PM()) ?? DahuaTable) as JsonArray)?.Count ?? 0;
        }
    }

    /// <summary>
    /// Looked up nested under two keys first, then at the top level. It is always null for XML
    /// documents.
    /// </summary>
    private JsonNode? DahuaTable =>
        jsonRoot?[Resources.Messages.nQ()]?[Resources.Messages.nq()] ?? jsonRoot?[Resources.Messages.nq()];

    /// <summary>Giá trị hiện tại của trường có tương đương giá trị cho trước không.</summary>
    public bool ValueMatches(string key, string value)
    {
        // Each special comparison applies only when the current value is non-null. Otherwise
        // control falls through to the plain string equality at the end.
        if (key == Resources.Messages.Pm() && ReadValue(key) is { } rules)
        {
            return RuleConverters.AreEquivalentRules(rules, value);
        }
        if (key == Resources.Messages.PN() && ReadValue(key) is { } regions)
        {
            return RegionCodec.AreSimilar(regions, value);
        }
        if (key == Resources.Messages.Pn() && ReadValue(key) is { } ruleSet)
        {
            return RuleConverters.AreEquivalentRules(ruleSet, value);
        }
        if ((key.EndsWith(Resources.Messages.PO(), StringComparison.Ordinal) || key == Resources.Messages.Po()) &&
            ReadValue(key) is { } list)
        {
            // Comparison is order-, case- and duplicate-insensitive, and blanks are dropped. For
            // example, "a, B,b" matches "b,a".
            return SplitToSet(list).SetEquals(SplitToSet(value));
        }
        if (key == Resources.Messages.PP() &&
            GeometryHelper.ParseSegment(ReadValue(key)) is { } current &&
            GeometryHelper.ParseSegment(value) is { } wanted)
        {
            // A segment matches only if both endpoints lie within the tolerance used by
            // PointsNear.
            return PointsNear(current.Item1, wanted.Item1) && PointsNear(current.Item2, wanted.Item2);
        }

        return ReadValue(key) == value;
    }

    private static ConstraintSet BuildSelectorOptions(JsonArray array)
    {
        var zones = array.OfType<JsonObject>().Select(DelegateCache.Instance.ParseStroke).ToArray();
        // The capacity is the number of parsed zones but never less than 4. For example, 2 zones
        // give 4 and 6 zones give 6.
        return new ConstraintSet(false, Math.Max(4, zones.Length), 3, 20, Array.Empty<string>(), false, zones);
    }

    private static HashSet<string> SplitToSet(string text) =>
        text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The comparison is strict, so a difference of exactly 0.04 on either axis does not match.
    /// </summary>
    private static bool PointsNear(GeometryHelper.NormalizedPoint first, GeometryHelper.NormalizedPoint second) =>
        Math.Abs(first.X - second.X) < 0.04 && Math.Abs(first.Y - second.Y) < 0.04;

    /// <summary>Đọc giá trị trường theo khoá, gồm cả các khoá tổng hợp bắt đầu bằng <c>@</c>.</summary>
    public string? ReadValue(string key)
    {
        if (key == Resources.Messages.Pp())
        {
            // The recursive calls reach the generic path lookup at the end. The combined value is
            // returned only when both width and height are non-empty, and otherwise the fallback
            // message string is returned.
            var width = ReadValue(WidthPath);
            if (width is { Length: > 0 } && ReadValue(HeightPath) is { Length: > 0 } height)
            {
                return string.Concat(width, Resources.Messages.PW(), height);
            }
            return Resources.Messages.aW();
        }

        if (key.StartsWith(Resources.Messages.Pw(), StringComparison.Ordinal))
        {
            var matcher = new PathMatcher { ValuePrefixed = key };
            // Lower-cased bool text ("true"/"false") tells whether any child under the element
            // matches the key. The result is null when the element is absent.
            return FindElement(Resources.Messages.PX())?.Elements().Any(matcher.HasChildValue).ToString().ToLowerInvariant();
        }

        // When Resource does not match, this branch returns nothing and the key continues to the
        // generic path lookup at the end. Other composite branches below behave the same way.
        if (key == Resources.Messages.PN())
        {
            if (Resource == Resources.Messages.Px() && IsOnvif)
            {
                return FindElement(Resources.Messages.PY())?.Value ?? Resources.Messages.aW();
            }
            if (Resource == Resources.Messages.Px())
            {
                if (IsXml)
                {
                    return RegionCodec.FormatRegions(RegionCodec.ParseXmlRegions(xmlRoot!));
                }
                // Tries an explicit region array first, then the table itself if it is marked as
                // one. If neither applies, the result is null.
                return FindJsonNode(Resources.Messages.PM()) is JsonArray regions
                    ? RegionCodec.FormatRegions(RegionCodec.ReadJsonRegions(regions))
                    : RegionCodec.IsMarkedArray(DahuaTable)
                        ? RegionCodec.FormatRegions(RegionCodec.ReadJsonRegionsByFlag((JsonArray)DahuaTable!))
                        : null;
            }
        }
        else if (key == Resources.Messages.PQ())
        {
            if (Resource == Resources.Messages.bb())
            {
                if (IsXml)
                {
                    return FindElement(Resources.Messages.PZ()) is { } block
                        ? ScheduleCodec.EncodeText(ScheduleCodec.ReadXml(block))
                        : null;
                }
                return FindJsonNode(Resources.Messages.Py()) is JsonArray schedule
                    ? ScheduleCodec.EncodeText(ScheduleCodec.ReadJson(schedule))
                    : null;
            }
        }
        else if (key == Resources.Messages.PP())
        {
            return ComputeRegion();
        }
        else if (key == Resources.Messages.Pq() && IsXml)
        {
            var element = FindElement(Resources.Messages.Pz());
            // Only capture group 1 is returned. A missing element or a failed match gives null.
            var match = element == null ? null : Regex.Match(element.Value, Resources.Messages.pA());
            return match is { Success: true } ? match.Groups[1].Value : null;
        }

        if (Resource == Resources.Messages.pa() && !IsXml && key.StartsWith(Resources.Messages.pB(), StringComparison.Ordinal))
        {
            // The key text from index PR().Length + 1 onward is spliced into the JSON path. An
            // empty or missing array gives null.
            var grid = FindJsonNode(string.Concat(Resources.Messages.pb(), key.Substring(Resources.Messages.PR().Length + 1),
                Resources.Messages.pC())) as JsonArray;
            return grid is { Count: > 0 } ? MotionMaskCodec.FromJsonGrid(grid) : null;
        }

        if (key == Resources.Messages.PR())
        {
            if (Resource == Resources.Messages.pa() && IsOnvif)
            {
                return FindElement(Resources.Messages.pc())?.Value;
            }
            if (Resource == Resources.Messages.pa())
            {
                if (IsXml)
                {
                    var mask = FindElement(Resources.Messages.pD());
                    var state = mask == null ? null : FindElement(Resources.Messages.pd())?.Value;
                    // The state element is read only when the mask exists. The mask is decoded
                    // when the state is absent or equals the expected value.
                    return mask != null && (state == null || state == Resources.Messages.pE())
                        ? MotionMaskCodec.FromHexGrid(mask.Value)
                        : null;
                }
                // Two candidate paths are tried in order, and an empty grid counts as no value.
                var grid = (FindJsonNode(Resources.Messages.pe()) ?? FindJsonNode(Resources.Messages.pF())) as JsonArray;
                return grid is { Count: > 0 } ? MotionMaskCodec.FromJsonGrid(grid) : null;
            }
        }
        else if (key == Resources.Messages.Po())
        {
            if (Resource == Resources.Messages.pf())
            {
                // The keys of the entries that pass the cached presence check are joined in
                // document order.
                return FindJsonNode(Resources.Messages.pG()) is JsonObject kinds
                    ? string.Join(Resources.Messages.GE(),
                        kinds.Where(DelegateCache.Instance.IsPresentValueEntry).Select(DelegateCache.Instance.GetPairKey))
                    : null;
            }
        }
        else if (key == Resources.Messages.Pn())
        {
            if (Resource == Resources.Messages.pf())
            {
                return FindJsonNode(Resources.Messages.pg()) is JsonArray zones
                    ? RuleConverters.SerializeRules(BuildSelectorOptions(zones))
                    : null;
            }
        }
        else if (key == Resources.Messages.Ps())
        {
            // Reads the same node as the following branch, which derives a different part of the
            // format from it.
            return FindJsonNode(Resources.Messages.pH()) is { } format
                ? TimeFormats.GetTimeFormatKind(format.ToString())
                : null;
        }
        else if (key == Resources.Messages.PT())
        {
            return FindJsonNode(Resources.Messages.pH()) is { } format
                ? TimeFormats.GetMeridiemSuffix(format.ToString())
                : null;
        }
        else if (key == Resources.Messages.Pt())
        {
            return ReadStatusPair()?.Item1;
        }
        else if (key == Resources.Messages.PU())
        {
            // For ONVIF, the status is reported only when the marker element exists.
            if (IsOnvif && FindElement(Resources.Messages.ph()) == null)
            {
                return null;
            }
            return ReadStatusPair() is { } status
                ? status.Item2 ? Resources.Messages.ck() : Resources.Messages.cJ()
                : null;
        }
        else if (key == Resources.Messages.Pr())
        {
            // Plain JSON documents always yield null here, so AddField never adds this field for
            // them.
            return IsOnvif ? GetActiveValue() : IsXml ? GetOptionKey() : null;
        }
        else if (key == Resources.Messages.Pu())
        {
            return IsXml ? GetCurrentValue() : GetDefaultOption();
        }
        else if (key == Resources.Messages.PV())
        {
            if (FindJsonNode(Resources.Messages.pI()) == null && FindJsonNode(Resources.Messages.pi()) == null)
            {
                return null;
            }
            var primary = FindJsonNode(Resources.Messages.pI())?.ToString();
            // The primary flag takes precedence. Either flag counts as set when its text equals
            // one of two accepted strings. When at least one node exists but neither is set, the
            // third value is returned.
            if (primary == Resources.Messages.ck() || primary == Resources.Messages.PF())
            {
                return Resources.Messages.pJ();
            }
            var secondary = FindJsonNode(Resources.Messages.pi())?.ToString();
            return secondary == Resources.Messages.ck() || secondary == Resources.Messages.PF()
                ? Resources.Messages.pK()
                : Resources.Messages.pj();
        }
        else if (key == Resources.Messages.PS())
        {
            // Blank names are dropped before joining.
            return FindJsonNode(Resources.Messages.pk()) is JsonArray names
                ? string.Join(Resources.Messages.aN(),
                    names.Select(DelegateCache.Instance.NodeText).Where(DelegateCache.Instance.IsNotBlank))
                : null;
        }
        else if (key == Resources.Messages.Pm())
        {
            if (RuleConverters.FindSpec(Resource) is { } spec)
            {
                // The XML path uses the parsed capabilities. The JSON path uses type names taken
                // from the raw capabilities text. When no spec exists for Resource, control falls
                // through.
                var rules = IsXml
                    ? RuleConverters.ReadXmlRules(spec, xmlRoot!, capabilitiesXml)
                    : RuleConverters.BuildRuleSet(spec, DahuaTable, RuleConverters.ExtractTypeNames(capabilitiesText));
                return rules != null ? RuleConverters.SerializeRules(rules) : null;
            }
        }

        if (key.StartsWith(Resources.Messages.pL(), StringComparison.Ordinal) && !IsXml)
        {
            var enabled = RuleConverters.HasEnabledRule(DahuaTable, key.Substring(Resources.Messages.pL().Length));
            // The result is tri-state: null when no rule was found, otherwise one of the on/off
            // strings.
            return enabled.HasValue ? enabled.Value ? Resources.Messages.ck() : Resources.Messages.cJ() : null;
        }

        // The list pattern needs exactly two ':'-separated parts after the prefix. Any other shape
        // falls through to the later checks.
        if (key.StartsWith(Resources.Messages.pl(), StringComparison.Ordinal) && !IsXml &&
            key.Substring(Resources.Messages.pl().Length).Split(':') is [var rule, var property])
        {
            return RuleConverters.GetFirstRuleValue(DahuaTable, rule, property);
        }

        if (key == Resources.Messages.Pv())
        {
            // Both nodes must exist and parse as integers. Otherwise the result is null rather
            // than a partial value.
            if (FindJsonNode(Resources.Messages.pM()) is { } first &&
                FindJsonNode(Resources.Messages.pm()) is { } second &&
                int.TryParse(first.ToString(), out var firstValue) &&
                int.TryParse(second.ToString(), out var secondValue))
            {
                return firstValue.ToString(Resources.Messages.pN()) + Resources.Messages.fK() +
                       secondValue.ToString(Resources.Messages.pN());
            }
            return null;
        }

        // Keys with this prefix are cut off here, so they never reach the generic lookup and
        // AddField skips them.
        if (key.StartsWith(Resources.Messages.fo(), StringComparison.Ordinal))
        {
            return null;
        }

        // XElement.Value concatenates all descendant text. JsonNode.ToString gives the raw text
        // for strings and JSON text for objects and arrays.
        return IsXml ? FindElement(key)?.Value : FindJsonNode(key)?.ToString();
    }

    /// <summary>Dãy giá trị theo bước từ mô tả khả năng XML, <c>null</c> nếu bước không lớn hơn 1.</summary>
    private string[]? ReadStepRange(string path)
    {
        var range = new RangeBuilder();
        var element = capabilitiesXml == null ? null : FindElement(path, capabilitiesXml);
        // Returns null when there are no XML capabilities, no element, or no step attribute, and
        // also when the step is 1 or less.
        if (!int.TryParse(element?.Attribute(Resources.Messages.pn())?.Value, out range.Step) || range.Step <= 1)
        {
            return null;
        }

        // Start defaults to 0 and max defaults to 100.
        range.Start = int.TryParse(element!.Attribute(Resources.Messages.Oa())?.Value, out var start) ? start : 0;
        var max = int.TryParse(element.Attribute(Resources.Messages.OB())?.Value, out var parsedMax) ? parsedMax : 100;
        // The count is (max - start) / step + 1. For example, start 0, max 100, step 5 gives 21
        // entries, and each index is formatted by FormatSequence. If max falls below start by at
        // least two steps, the count is negative and Enumerable.Range throws.
        return Enumerable.Range(0, (max - range.Start) / range.Step + 1).Select(range.FormatSequence).ToArray();
    }

    private string[] ReadCapabilityChoices(string path)
    {
        if (capabilitiesXml != null)
        {
            // Reads a comma-separated attribute, trimming items and dropping empty ones. A missing
            // element or attribute falls back to a message string before splitting.
            return (FindElement(path, capabilitiesXml)?.Attribute(Resources.Messages.pO())?.Value ?? Resources.Messages.aW())
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }

        return Array.Empty<string>();
    }

    private string[] ReadChoicesOrDefault(string path, params string[] usual)
    {
        var choices = ReadCapabilityChoices(path);
        // ReadCapabilityChoices never returns null, so in practice only an empty result selects
        // the supplied defaults.
        return choices == null || choices.Length <= 0 ? usual : choices;
    }

    /// <summary>Thêm trường nếu đọc được giá trị; kiểu cần danh sách chọn mà không có thì chỉ đọc.</summary>
    private void AddField(string key, string label, string type = "text", string[]? choices = null, bool writable = true,
        string? group = null)
    {
        // A null value means the key does not apply to this document, so no field is added.
        var value = ReadValue(key);
        if (value == null)
        {
            return;
        }

        if (writable)
        {
            var needsChoices = type == Resources.Messages.po() || type == Resources.Messages.pP() ||
                               type == Resources.Messages.pp() || type == Resources.Messages.pQ() ||
                               type == Resources.Messages.pq() || type == Resources.Messages.pR() ||
                               type == Resources.Messages.pr() || type == Resources.Messages.pS();
            // Choice-based types become read-only when no choices are available. A caller passing
            // writable false keeps it false.
            writable = !needsChoices || choices != null && choices.Length > 0;
        }

        // Fields are appended in call order, which sets their display order.
        Fields.Add(new ConfigField(key, label, value, type, choices, writable, group));
    }
}
