using System.Xml.Linq;
using Display;

namespace CaltaRio.Sdk;

/// <summary>On/off values of the device's XML pages: Display.XmlJsonMapper's.</summary>
internal static class BoolParser
{
    /// <summary>Null when the page has no element of that key.</summary>
    public static bool? A(XElement page, string name) => XmlJsonMapper.ReadBoolElement(page, name);

    public static App.Devices.DeviceConfig A(string serial, bool enabled) => XmlJsonMapper.CreateProfile(serial, enabled);
}
