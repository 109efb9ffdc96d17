using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using Resources;

namespace CaltaRio.Sdk;

/// <summary>
/// JSON values and setting names of CameraSession2's settings (GetChannelValue, SetDeviceConfig):
/// a request names settings one by one, comma-separated, or a stream section (main or sub) that
/// stands for the stream setting; a trailing ":n" carries an index (exception type).
/// </summary>
internal static class ByteHelpers
{
    private static readonly string[] Names =
    [
        Messages.Hf(), Messages.Mz(), Messages.ma(), Messages.mb(), Messages.My(), Messages.mc(), Messages.EF(), Messages.md(),
        Messages.GC(), Messages.hL(), Messages.mF(), Messages.mH(), Messages.Ef(), Messages.mf(), Messages.mh(), Messages.mE(),
        Messages.mD(), Messages.me(), Messages.ED(), Messages.mA(), Messages.EH(), Messages.mG(), Messages.eA(), Messages.MZ(),
        Messages.eB(), Messages.mg(), Messages.Mw(), Messages.mC(), Messages.mB(), Messages.mI(),
    ];

    /// <summary>The HD camera flags and the command each is written with.</summary>
    private static readonly (string Key, int Command)[] CameraFlags = [(Messages.Ny(), 2), (Messages.NZ(), 3)];

    public static int D(JsonNode? node) => node switch
    {
        null => 0,
        JsonValue value when value.TryGetValue(out int number) => number,
        JsonValue value when value.TryGetValue(out bool flag) => flag ? 1 : 0,
        JsonValue value when value.TryGetValue(out double real) => (int)Math.Round(real),
        _ => int.Parse(node.ToString().Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture),
    };

    public static bool b(JsonNode? node) => node is JsonValue value && value.TryGetValue(out bool flag) ? flag : D(node) != 0;

    public static string B(JsonNode? node) => node is JsonValue value && value.TryGetValue(out string? text) ? text ?? string.Empty : node?.ToString() ?? string.Empty;

    /// <summary>True when the name is plain ASCII and so goes into the short text area.</summary>
    public static bool B(string text) => text.All(char.IsAscii);

    /// <summary>The interval stored as (interval × 60, count) read back in seconds per count.</summary>
    public static int A(int total, int count) => total / 60;

    /// <summary>The name of the long text area wins; the short one serves when it is empty.</summary>
    public static string Combine(string wide, string plain) => wide.Length > 0 ? wide : plain;

    public static byte[] TruncateUtf8(string text, int limit)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        int length = Math.Min(bytes.Length, limit);
        // A cut never splits a multi-byte character: continuation bytes (10xxxxxx) are dropped.
        while (length > 0 && length < bytes.Length && (bytes[length] & 0xC0) == 0x80)
            length--;
        return bytes[..length];
    }

    /// <summary>The size list holds (id, value) pairs up to the first zero id.</summary>
    public static (int[], int[]) SplitPairs(int[] sizes)
    {
        var ids = new List<int>();
        var values = new List<int>();
        for (int index = 0; index + 1 < sizes.Length && sizes[index] != 0; index += 2)
        {
            ids.Add(sizes[index]);
            values.Add(sizes[index + 1]);
        }
        return (ids.ToArray(), values.ToArray());
    }

    /// <summary>Null when a part names no setting this session knows.</summary>
    public static string[]? SplitNames(string input)
    {
        string[] names = input.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Select(C).Distinct().ToArray();
        return names.Length > 0 && names.All(Names.Contains) ? names : null;
    }

    /// <summary>The setting a request part stands for: a stream section stands for the stream setting.</summary>
    public static string C(string section)
    {
        int colon = section.IndexOf(':');
        string name = colon < 0 ? section : section[..colon];
        return name == Messages.Dp() || name == Messages.EJ() ? Messages.MZ() : name;
    }

    public static int ParseIndex(string input)
    {
        int colon = input.IndexOf(':');
        return colon >= 0 && int.TryParse(input[(colon + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out int index) ? index : 0;
    }

    /// <summary>The settings read for one request, one property per setting name.</summary>
    public static JsonObject A(string section, Dictionary<string, JsonObject> sections) => A(sections);

    public static JsonObject A(Dictionary<string, JsonObject> sections)
    {
        var result = new JsonObject();
        foreach (var (name, values) in sections)
            result[name] = values.DeepClone();
        return result;
    }

    /// <summary>
    /// Merges the wanted values (same shape as A(section, sections)) into the settings read and
    /// names each setting whose values changed.
    /// </summary>
    public static IEnumerable<string> A(string section, JsonNode wanted, Dictionary<string, JsonObject> sections)
    {
        var changed = new List<string>();
        foreach (var (name, values) in sections)
        {
            if (wanted[name] is not JsonObject patch)
                continue;
            bool any = false;
            foreach (var (field, value) in patch)
            {
                if (JsonNode.DeepEquals(values[field], value))
                    continue;
                values[field] = value?.DeepClone();
                any = true;
            }
            if (any)
                changed.Add(name);
        }
        return changed;
    }

    /// <summary>The HD camera commands whose flag changed, with the new value.</summary>
    public static IEnumerable<(int, int)> A(JsonObject current, JsonObject desired)
    {
        foreach (var (key, command) in CameraFlags)
            if (!JsonNode.DeepEquals(current[key], desired[key]))
                yield return (command, b(desired[key]) ? 1 : 0);
    }
}
