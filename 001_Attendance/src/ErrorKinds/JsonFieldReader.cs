using System.Text.Json.Nodes;

namespace ErrorKinds;

/// <summary>Reads one field of a cloud store's JSON answer.</summary>
public static class JsonFieldReader
{
    /// <summary>The field's text (a number as written), or null when the node is no object or has no such value.</summary>
    public static string? ReadField(JsonNode node, string name)
        => node is JsonObject item && item[name] is JsonValue value
            ? value.TryGetValue(out string? text) ? text : value.ToJsonString()
            : null;
}
