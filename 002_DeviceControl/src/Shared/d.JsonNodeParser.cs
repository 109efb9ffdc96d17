using System.Text.Json.Nodes;
using Display;

namespace d;

/// <summary>Device JSON parsing as the sessions name it: Display.JsonNodeReader (001).</summary>
public static class JsonNodeParser
{
    public static JsonNode? Parse(string json) => JsonNodeReader.ParseJsonNode(json);

    public static JsonNode? FromElement(System.Text.Json.JsonElement element) => JsonNodeReader.ToJsonNode(element);
}
