using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml;
using System.Xml.Linq;
using Resources;

namespace b;

/// <summary>
/// The disks of a recorder's storage report, which comes as JSON (a list of objects) or as XML
/// (elements that carry an id child); each entry keeps its simple fields by name.
/// </summary>
public sealed class DiskCatalog
{
    /// <summary>The options device JSON is written with: non-ASCII text stays as it is.</summary>
    public static readonly JsonSerializerOptions A = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public DiskCatalog(string key, string report, string? fallback)
    {
        Key = key;
        IReadOnlyList<DiskInfo2> disks = Read(report);
        Disks = disks.Count == 0 && fallback != null ? Read(fallback) : disks;
    }

    public string Key { get; }

    public IReadOnlyList<DiskInfo2> Disks { get; }

    private static IReadOnlyList<DiskInfo2> Read(string? report)
    {
        if (string.IsNullOrWhiteSpace(report)) return [];
        try
        {
            return report.TrimStart().StartsWith('<') ? FromXml(XDocument.Parse(report)) : FromJson(JsonNode.Parse(report));
        }
        catch (Exception error) when (error is JsonException or XmlException)
        {
            return [];
        }
    }

    private static IReadOnlyList<DiskInfo2> FromXml(XDocument document)
        => document.Descendants()
            .Where(element => element.Elements().Any(child => child.Name.LocalName == Messages.Dn()))
            .Select(element => new DiskInfo2(element.Elements().First(child => child.Name.LocalName == Messages.Dn()).Value.Trim(),
                element.Elements().Where(child => !child.HasElements).GroupBy(child => child.Name.LocalName).ToDictionary(group => group.Key, group => group.First().Value.Trim())))
            .ToArray();

    private static IReadOnlyList<DiskInfo2> FromJson(JsonNode? root)
    {
        IEnumerable<JsonObject> items = root switch
        {
            JsonArray array => array.OfType<JsonObject>(),
            JsonObject obj => obj.Select(property => property.Value).OfType<JsonArray>().SelectMany(array => array.OfType<JsonObject>()),
            _ => [],
        };
        return items.Select((item, index) => new DiskInfo2(item[Messages.Dn()]?.ToString() ?? index.ToString(System.Globalization.CultureInfo.InvariantCulture),
                item.Where(property => property.Value is JsonValue).ToDictionary(property => property.Key, property => property.Value!.ToString())))
            .ToArray();
    }
}
