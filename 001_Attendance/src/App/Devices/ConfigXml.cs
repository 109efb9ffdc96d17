/*
 * Turns a device's XML cloud configuration and optional capability XML into a DeviceConfig, checks
 * requested CloudServerSettings against such a config, and writes the requested changes into a
 * fresh copy of the device XML. Elements match by local name only. Reads search all descendants
 * through GetElementValue, while writes touch only direct root children through FindChildElement.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace App.Devices;

public static class ConfigXml
{
    public const string BaseConfigPath = "System/Network/EZVIZ";
    public const string CapabilitiesConfigPath = "System/Network/EZVIZ/capabilities";

    /// <summary>
    /// A trimmed nine-character subSerial wins, so " 123456789 " returns "123456789". Otherwise the
    /// result is the first group of the last match in device, or the trimmed device text when
    /// nothing matches.
    /// </summary>
    public static string? ExtractSerial(string device, string? subSerial = null)
    {
        string? trimmedSerial = subSerial?.Trim();
        if (trimmedSerial != null && trimmedSerial.Length == 9)
        {
            return trimmedSerial;
        }
        return ((from Match m in Regex.Matches(device ?? Resources.Messages.aW(), Resources.Messages.nw())
                    select m)
                    .LastOrDefault())?.Groups[1].Value ?? ((device ?? Resources.Messages.aW()).Trim());
    }

    /// <summary>
    /// Malformed deviceXml throws from XDocument.Parse, but malformed capabilities XML is caught
    /// and treated as absent.
    /// </summary>
    public static DeviceConfig BuildDeviceConfig(string deviceXml, string capabilities, string subSerial)
    {
        var root = XDocument.Parse(deviceXml).Root ?? throw new InvalidOperationException(Resources.Messages.nX());
        XElement? capabilitiesRoot = null;
        try
        {
            capabilitiesRoot = (string.IsNullOrWhiteSpace(capabilities) ? null : XDocument.Parse(capabilities).Root);
        }
        catch (System.Xml.XmlException)
        {
        }
        bool enabled = ReadFlag(Resources.Messages.nx()).GetValueOrDefault();
        bool? connected = ReadFlag(Resources.Messages.nY());
        string? host = GetElementValue(root, Resources.Messages.ny());
        string server = (host != null && host.Length > 0) ? host : (GetElementValue(root, Resources.Messages.nZ()) ?? Resources.Messages.aW());
        // The device's own flag wins; without it, a capability entry of the same name gives false
        // and no entry gives null.
        bool? streamEncryption = ReadFlag(Resources.Messages.nz()) ?? ((capabilitiesRoot == null || !capabilitiesRoot.Descendants().Any((XElement n) => n.Name.LocalName == Resources.Messages.nz())) ? (bool?)null : false);
        string code = GetElementValue(root, Resources.Messages.OA()) ?? Resources.Messages.aW();
        XElement? codeLimits = capabilitiesRoot?.Descendants().FirstOrDefault((XElement n) => n.Name.LocalName == Resources.Messages.OA());
        // Code length limits come from capability attributes, defaulting to 6 and 12 when missing
        // or not a number.
        int codeMin = (int.TryParse(codeLimits?.Attribute(Resources.Messages.Oa())?.Value, out int result) ? result : 6);
        int codeMax = (int.TryParse(codeLimits?.Attribute(Resources.Messages.OB())?.Value, out int result2) ? result2 : 12);
        // Three outcomes: disabled; enabled and connected; or enabled with connected false or
        // missing, where only the last appends the described reason.
        string status = (!enabled ? Resources.Messages.OD() : (connected.GetValueOrDefault() ? Resources.Messages.Oc() : Resources.Messages.Ob() + DescribeReason(GetElementValue(root, Resources.Messages.OC()))));
        // Connected is passed only while enabled, and an empty or all-asterisk code counts as no
        // code.
        return new DeviceConfig(Resources.Messages.nR(), subSerial, enabled, true, enabled ? connected : null, status, server, streamEncryption, code.Length > 0 && !IsMasked(code), codeMin, codeMax);

        // Null when the element is absent, true only for a case-insensitive match, and false for
        // any other text.
        bool? ReadFlag(string name)
        {
            string? text = GetElementValue(root, name);
            if (text == null)
            {
                return null;
            }
            return text.Equals(Resources.Messages.ck(), System.StringComparison.OrdinalIgnoreCase);
        }
    }

    private static string DescribeReason(string? reason)
    {
        if (!(reason == Resources.Messages.Od()))
        {
            if (reason == Resources.Messages.OE())
            {
                return Resources.Messages.Of();
            }
            if (reason == Resources.Messages.Oe())
            {
                return Resources.Messages.OG();
            }
            return Resources.Messages.aW();
        }
        return Resources.Messages.OF();
    }

    /// <summary>
    /// "****" is masked, while "" and "12*4" are not.
    /// </summary>
    private static bool IsMasked(string value)
    {
        if (value.Length > 0)
        {
            return value.All((char c) => c == '*');
        }
        return false;
    }

    public static void ValidateSettings(DeviceConfig capabilities, CloudServerSettings values)
    {
        // A given server must trim to between 1 and 128 characters.
        if (values.Server != null && (values.Server.Trim().Length > 128 || values.Server.Trim().Length == 0))
        {
            throw new ArgumentException(Resources.Messages.Og());
        }
        // With limits 6 to 12, "abc12" fails on length and "abc-1234" fails because of the hyphen.
        if (values.Code != null && (values.Code.Length < capabilities.CodeMin || values.Code.Length > capabilities.CodeMax || !values.Code.All(char.IsAsciiLetterOrDigit)))
        {
            throw new ArgumentException(Resources.Messages.OH() + capabilities.CodeMin + Resources.Messages.Oh() + capabilities.CodeMax + Resources.Messages.OI());
        }
        // Turning enabling or stream encryption from off to on needs either a new code in values
        // or one already on the device. For example, a disabled device without a code, with
        // Enabled true and Code null, throws.
        if ((((values.Enabled && !capabilities.Enabled) || ((values.StreamEncryption ?? false) && !(capabilities.StreamEncryption ?? false))) && values.Code == null) && !capabilities.HasCode)
        {
            throw new ArgumentException(Resources.Messages.Oi() + capabilities.CodeMin + Resources.Messages.Oh() + capabilities.CodeMax + Resources.Messages.OJ());
        }
    }

    /// <summary>
    /// Null fields in values leave their elements unchanged, but the enable flag is always written.
    /// </summary>
    public static string BuildConfigXml(string deviceXml, CloudServerSettings values)
    {
        var document = XDocument.Parse(deviceXml);
        var root = document.Root ?? throw new InvalidOperationException(Resources.Messages.nX());
        var ns = root.Name.Namespace;
        SetElement(Resources.Messages.nx(), (values.Enabled ? Resources.Messages.ck() : Resources.Messages.cJ()));
        if (values.Server != null)
        {
            // The server is written only if that root child exists; its children are replaced by a
            // type element and one address element.
            XElement? sync = FindChildElement(root, Resources.Messages.Oj());
            if (sync != null)
            {
                var server = values.Server.Trim();
                bool isIP = System.Net.IPAddress.TryParse(server, out _);
                sync.RemoveNodes();
                sync.Add(new XElement(ns + Resources.Messages.OK(), isIP ? Resources.Messages.OL() : Resources.Messages.Ok()), new XElement(ns + (isIP ? Resources.Messages.nZ() : Resources.Messages.ny()), server));
            }
        }
        if (values.StreamEncryption.HasValue)
        {
            bool streamEncryption = values.StreamEncryption.GetValueOrDefault();
            SetElement(Resources.Messages.nz(), streamEncryption ? Resources.Messages.ck() : Resources.Messages.cJ(), Resources.Messages.OA());
        }
        if (values.Code != null)
        {
            SetElement(Resources.Messages.OA(), values.Code, Resources.Messages.Oj());
        }
        // Checks the result: a code element made solely of asterisks, whether supplied or left
        // from the device, makes the write fail.
        XElement? xElement = FindChildElement(root, Resources.Messages.OA());
        if (xElement != null && IsMasked(xElement.Value.Trim()))
        {
            throw new ArgumentException(Resources.Messages.Ol());
        }
        return document.ToString(SaveOptions.DisableFormatting);

        // Updates the first direct child of that name, or creates one in the root namespace. A
        // created element goes after the named sibling if present and is appended to the root
        // otherwise.
        void SetElement(string name, string value, string? after = null)
        {
            var element = FindChildElement(root, name);
            if (element != null)
            {
                element.Value = value;
                return;
            }

            var added = new XElement(ns + name, value);
            if (after != null)
            {
                var afterElement = FindChildElement(root, after);
                if (afterElement != null)
                {
                    afterElement.AddAfterSelf(added);
                    return;
                }
            }
            root.Add(added);
        }
    }

    /// <summary>
    /// Trimmed text of the first match at any depth; null when parent is null or nothing matches.
    /// </summary>
    internal static string? GetElementValue(XElement? parent, string name)
    {
        return parent?.Descendants().FirstOrDefault((XElement n) => n.Name.LocalName == name)?.Value.Trim();
    }

    internal static XElement? FindChildElement(XElement parent, string name)
    {
        return parent.Elements().FirstOrDefault((XElement n) => n.Name.LocalName == name);
    }
}
