using System.Text.Json.Nodes;
using Display;

namespace CaltaRio.Sdk;

/// <summary>
/// CameraSession2's names for the JSON values and setting names of its settings (GetChannelValue,
/// SetDeviceConfig): Display.CameraConfigConverter's.
/// </summary>
internal static class ByteHelpers
{
    public static int D(JsonNode? node) => CameraConfigConverter.ParseInt(node);

    public static bool b(JsonNode? node) => CameraConfigConverter.IsTruthyValue(node);

    public static string B(JsonNode? node) => CameraConfigConverter.NodeToString(node);

    /// <summary>True when the name goes into the short text area.</summary>
    public static bool B(string text) => CameraConfigConverter.IsIPv4Address(text);

    public static int A(int total, int count) => CameraConfigConverter.ConvertDuration(total, count);

    public static string Combine(string wide, string plain) => CameraConfigConverter.PickNonEmpty(wide, plain);

    public static byte[] TruncateUtf8(string text, int limit) => CameraConfigConverter.TruncateUtf8(text, limit);

    public static (int[], int[]) SplitPairs(int[] sizes) => CameraConfigConverter.SplitAtMarker(sizes);

    /// <summary>Null when the request names no setting this session knows.</summary>
    public static string[]? SplitNames(string input) => CameraConfigConverter.GetFieldPaths(input);

    public static string C(string section) => CameraConfigConverter.GetSuffixKey(section);

    public static int ParseIndex(string input) => CameraConfigConverter.GetCodeIndex(input);

    public static JsonObject A(string section, Dictionary<string, JsonObject> sections) => CameraConfigConverter.BuildPayload(section, sections);

    public static JsonObject A(Dictionary<string, JsonObject> sections) => CameraConfigConverter.BuildStreamInfo(sections);

    /// <summary>Merges the wanted values into the settings read and names each setting that changed.</summary>
    public static IEnumerable<string> A(string section, JsonNode wanted, Dictionary<string, JsonObject> sections) => CameraConfigConverter.ApplyChanges(section, wanted, sections);

    /// <summary>The HD camera commands whose flag changed, with the new value.</summary>
    public static IEnumerable<(int, int)> A(JsonObject current, JsonObject desired) => CameraConfigConverter.DiffChangedFields(current, desired);
}
