/*
 * Reads and edits the Users part of an integrate XML string, matching elements by local name so
 * any namespace prefix works. The integration state comes from the root's first Users child and
 * its userStore switch. Every User element anywhere becomes a DeviceUser, and those users decide
 * which numeric name is still free. A new account is validated and written as one User element in
 * its own namespace.
 */
using System.Xml.Linq;

namespace CamDiscovery;

/// <summary>
/// <para>Reads and writes the native ONVIF users section in the integrate XML.</para>
/// <para>integrate XML の native ONVIF users section を読み書きします。</para>
/// </summary>
public static class UserXml
{
    public const string IntegrationSettingsPath = "System/Network/Integrate";

    public const string UsersSettingsPath = "Security/ONVIF/users";

    public static string BuildPath(string profile)
        => "Security/ONVIF-" + profile;

    private static readonly XNamespace UsersNamespace = "urn:caltario:onvif-users";

    public static (bool Present, bool StoreEnabled) ReadIntegrationState(string integrate)
    {
        var section = XDocument.Parse(integrate).Root?
            .Elements()
            .FirstOrDefault(static element => element.Name.LocalName == "Users");
        var store = section?
            .Elements()
            .FirstOrDefault(static element => element.Name.LocalName == "userStore");

        // StoreEnabled is true only for the exact text "advanced", so a missing userStore reads as
        // false.
        return (section is not null, store?.Value == "advanced");
    }

    public static string WithIntegrationFlag(string integrate, bool storeEnabled)
    {
        var document = XDocument.Parse(integrate);
        var section = document.Root?
            .Elements()
            .FirstOrDefault(static element => element.Name.LocalName == "Users");
        // Without a Users section nothing is created and null is returned instead of XML.
        if (section is null)
            return null;

        var store = section
            .Elements()
            .FirstOrDefault(static element => element.Name.LocalName == "userStore");
        // A new userStore takes the section's namespace and is placed first among its children.
        if (store is null)
            section.AddFirst(new XElement(section.Name.Namespace + "userStore", storeEnabled ? "advanced" : "default"));
        else
            store.Value = storeEnabled ? "advanced" : "default";

        return document.ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>
    /// Value returns "" for a missing child, so a User element without a Username is dropped by the
    /// Id filter.
    /// </summary>
    public static IReadOnlyList<Devices.DeviceUser> ParseUsers(string integrate)
        => XDocument.Parse(integrate)
            .Descendants()
            .Where(static element => element.Name.LocalName == "User")
            .Select(static element => new Devices.DeviceUser(
                Value(element, "Username"),
                Value(element, "DisplayName"),
                Value(element, "Level")))
            .Where(static user => user.Id.Length > 0)
            .ToArray();

    /// <summary>
    /// Tries "1" to "32" in order and returns the first unused one. For example, with users "1" and
    /// "3" it returns "2". It throws once all 32 are taken.
    /// </summary>
    public static string FindFreeUserId(IReadOnlyList<Devices.DeviceUser> users)
        => Enumerable.Range(1, 32)
            .Select(index => index.ToString())
            .FirstOrDefault(candidate => users.All(user => user.Id != candidate))
            ?? throw new InvalidOperationException("No available ONVIF user name.");

    public static string BuildUserXml(string username, UserAccount user)
    {
        UserValidator.Validate(user);
        var element = new XElement(UsersNamespace + "User",
            new XAttribute(XNamespace.Xmlns + "onvifUser", "urn:caltario:onvif-users"),
            new XElement(UsersNamespace + "Username", username),
            new XElement(UsersNamespace + "DisplayName", user.Name.Trim()));
        // The Password element is left out for an empty password, which Validate allows only when
        // Id is set.
        if (user.Password.Length > 0)
            element.Add(new XElement(UsersNamespace + "Password", user.Password));
        element.Add(new XElement(UsersNamespace + "Level", user.Role));
        return element.ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>
    /// Returns the first matching child's text, or "" when there is none.
    /// </summary>
    private static string Value(XElement element, string name)
        => element.Elements().FirstOrDefault(child => child.Name.LocalName == name)?.Value ?? string.Empty;
}
