using System.Xml.Linq;

namespace CaltaRio.Sdk;

/// <summary>On/off values of the device's XML pages.</summary>
internal static class BoolParser
{
    /// <summary>The first element of that name anywhere in the page; null when absent or not a boolean.</summary>
    public static bool? A(XElement page, string name)
    {
        string? text = page.DescendantsAndSelf().FirstOrDefault(element => element.Name.LocalName == name)?.Value.Trim();
        return text switch
        {
            "1" => true,
            "0" => false,
            _ => bool.TryParse(text, out bool value) ? value : null,
        };
    }

    public static StatusCodec.PlatformState A(string serial, bool enabled) => new(serial, enabled);
}
