/*
 * Records for a camera brand, displayed by Name, and a device identification.
 */
namespace CaltaRio.Core;

public sealed record CameraBrand(string Id, string Name, string SuggestedFamily, string Evidence)
{
    public override string ToString() => Name;
}

public sealed record DeviceIdentity(string Brand, string Kind, string Confidence, string Evidence);
