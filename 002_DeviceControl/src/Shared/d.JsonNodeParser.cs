using System.Text.Json.Nodes;

namespace d;

public static class JsonNodeParser
{
    /// <summary>Parses device JSON; empty text is no node. Malformed text throws JsonException.</summary>
    public static JsonNode? A(string json) => string.IsNullOrWhiteSpace(json) ? null : JsonNode.Parse(json);

    public static JsonNode? Parse(string json) => A(json);

    /// <summary>A detached node of a parsed JSON element, so it can be edited and attached elsewhere.</summary>
    public static JsonNode? FromElement(System.Text.Json.JsonElement element) => element.ValueKind == System.Text.Json.JsonValueKind.Undefined ? null : JsonNode.Parse(element.GetRawText());
}
