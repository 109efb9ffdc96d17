using System.Text.Json.Nodes;

namespace d;

public static class JsonNodeParser
{
    /// <summary>Parses device JSON; empty text is no node. Malformed text throws JsonException.</summary>
    public static JsonNode? A(string json) => string.IsNullOrWhiteSpace(json) ? null : JsonNode.Parse(json);
}
