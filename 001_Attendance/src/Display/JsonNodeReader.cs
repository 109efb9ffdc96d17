/*
 * Turns JSON text into a mutable JsonNode tree by parsing it with JsonDocument and copying every
 * element recursively. If parsing fails, raw control characters inside string literals are
 * replaced with numeric escapes and the text is parsed once more.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Display;

public static class JsonNodeReader
{
    /// <summary>
    /// Parses JSON. On failure, retries once with control characters inside
    /// quoted strings escaped.
    /// </summary>
    public static JsonNode? ParseJsonNode(string q)
    {
        try
        {
            using var r = JsonDocument.Parse(q);
            return ToJsonNode(r.RootElement);
        }
        catch (JsonException)
        {
            string q1 = EscapeControlCharacters(q);
            // If escaping changed nothing, a retry would fail the same way, so the original
            // exception is rethrown.
            if (q1 == q) throw;
            using var r = JsonDocument.Parse(q1);
            return ToJsonNode(r.RootElement);
        }
    }

    private static string EscapeControlCharacters(string q)
    {
        var r = new StringBuilder(q.Length + 16);
        bool inString = false;
        bool escaping = false;
        foreach (char t in q)
        {
            // Only characters below 0x20 inside quotes are rewritten; whitespace between tokens is
            // kept. A character right after a backslash is copied unchanged, and an escaped quote
            // does not end the string.
            if (inString && !escaping && t < 0x20)
            {
                r.Append(Resources.Messages.apL()).Append(((int)t).ToString(Resources.Messages.apl(), CultureInfo.InvariantCulture));
                continue;
            }
            r.Append(t);
            if (escaping) escaping = false;
            else if (t == '\\' && inString) escaping = true;
            else if (t == '"') inString = !inString;
        }
        return r.ToString();
    }

    public static JsonNode? ToJsonNode(JsonElement q)
    {
        switch (q.ValueKind)
        {
            case JsonValueKind.Object:
                var o = new JsonObject();
                foreach (var p in q.EnumerateObject())
                    o[p.Name] = ToJsonNode(p.Value);
                return o;
            case JsonValueKind.Array:
                var a = new JsonArray();
                foreach (var e in q.EnumerateArray())
                    a.Add(ToJsonNode(e));
                return a;
            // JSON null becomes a C# null, so an object keeps the key with a null value.
            case JsonValueKind.Null:
                return null;
            default:
                // Clone detaches the value from the JsonDocument, which is disposed when
                // ParseJsonNode returns.
                return JsonValue.Create(q.Clone());
        }
    }
}
