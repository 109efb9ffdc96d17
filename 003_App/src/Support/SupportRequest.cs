using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Support;

/// <summary>One file attached to a support report.</summary>
internal sealed record SupportFile(string Name, string ContentType, byte[] Data);

/// <summary>One report to the support hook, as sent and as kept in the local queue.</summary>
internal sealed record SupportRequest(
    string ClientId,
    string Kind,
    string Text,
    IReadOnlyDictionary<string, string> Fields,
    string? Title,
    string? Category,
    string? Details,
    string? Fingerprint,
    string? LicenseId,
    IReadOnlyList<SupportFile>? Files,
    string? Hash,
    int? Count)
{
    /// <summary>Longest text kept in one field.</summary>
    private const int MaxText = 8000;

    public static string NewId() => Guid.NewGuid().ToString("N");

    public static string Clip(string text) => text.Length <= MaxText ? text : text[..MaxText];

    public JsonObject ToJson()
    {
        var fields = new JsonObject();
        foreach (KeyValuePair<string, string> field in Fields)
        {
            fields[field.Key] = field.Value;
        }
        return new JsonObject
        {
            ["clientId"] = ClientId,
            ["kind"] = Kind,
            ["text"] = Text,
            ["fields"] = fields,
            ["title"] = Title,
            ["category"] = Category,
            ["details"] = Details,
            ["fingerprint"] = Fingerprint,
            ["licenseId"] = LicenseId,
            ["files"] = Files == null ? null : new JsonArray(Files.Select(file => (JsonNode)new JsonObject
            {
                ["name"] = file.Name,
                ["type"] = file.ContentType,
                ["data"] = Convert.ToBase64String(file.Data),
            }).ToArray()),
            ["hash"] = Hash,
            ["count"] = Count,
        };
    }

    /// <summary>The request <see cref="ToJson"/> wrote; throws on a node of another shape.</summary>
    public static SupportRequest FromJson(JsonNode node)
    {
        JsonObject json = node.AsObject();
        return new SupportRequest(
            Read(json, "clientId")!,
            Read(json, "kind")!,
            Read(json, "text")!,
            json["fields"]!.AsObject().ToDictionary(field => field.Key, field => field.Value!.GetValue<string>()),
            Read(json, "title"),
            Read(json, "category"),
            Read(json, "details"),
            Read(json, "fingerprint"),
            Read(json, "licenseId"),
            json["files"]?.AsArray().Select(file => new SupportFile(Read(file!.AsObject(), "name")!,
                Read(file.AsObject(), "type")!, Convert.FromBase64String(Read(file.AsObject(), "data")!))).ToArray(),
            Read(json, "hash"),
            json["count"]?.GetValue<int>());
    }

    private static string? Read(JsonObject json, string key) => json[key]?.GetValue<string>();
}
