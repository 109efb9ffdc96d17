using System.Text.Json.Nodes;
using System.Xml.Linq;
using Messages = Resources.Messages;

namespace Display;

/// <summary>Error texts that devices send back in their replies.</summary>
public static class DeviceErrors
{
    /// <summary>
    /// The device's own error text when the message carries a device reply (XML or JSON) with one;
    /// otherwise null.
    /// </summary>
    public static string? ParseErrorMessage(string message)
    {
        var xmlStart = message.IndexOf('<');
        if (xmlStart >= 0)
        {
            try
            {
                var text = XElement.Parse(message[xmlStart..(message.LastIndexOf('>') + 1)]).DescendantsAndSelf()
                    .FirstOrDefault(element => element.Name.LocalName == Messages.DeviceErrorElement())?.Value.Trim();
                if (!string.IsNullOrEmpty(text)) return text;
            }
            catch (System.Xml.XmlException)
            {
            }
        }

        var jsonStart = message.IndexOf('{');
        if (jsonStart < 0) return null;
        try
        {
            var text = JsonNode.Parse(message[jsonStart..(message.LastIndexOf('}') + 1)])?[Messages.DeviceErrorElement()]?.ToString().Trim();
            return string.IsNullOrEmpty(text) ? null : text;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }
}
