namespace CamDiscovery;

/// <summary>
/// <para>Represents an ONVIF User Management credential account in native provisioning.</para>
/// <para>この型は native provisioning における公開アカウント snapshot を表します。</para>
/// </summary>
/// <param name="Id">The stable ONVIF user name.</param>
/// <param name="Name">The human-readable account name.</param>
/// <param name="Password">The credential password, or an empty string when the manageable user has no credential.</param>
/// <param name="Role">The canonical ONVIF user level.</param>
public sealed record UserAccount(string Id, string Name, string Password, string Role)
{
    /// <summary>
    /// Replaces the default record text, which would list every property including Password, with
    /// just the account name.
    /// </summary>
    public override string ToString() => Name;
}
