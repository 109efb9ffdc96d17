using System.Xml.Linq;
using Display;

namespace CaltaRio.Sdk;

/// <summary>On/off values of the device's XML pages: Display.XmlJsonMapper's.</summary>
internal static class BoolParser
{
    /// <summary>Null when the page has no element of that key.</summary>
    public static bool? ReadBoolElement(XElement page, string name) => XmlJsonMapper.ReadBoolElement(page, name);

    public static App.Devices.DeviceConfig CreateProfile(string serial, bool enabled) => XmlJsonMapper.CreateProfile(serial, enabled);
}
