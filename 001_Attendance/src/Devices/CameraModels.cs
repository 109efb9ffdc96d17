/*
 * Immutable records that describe items and camera channel streams, each stream with a derived
 * key.
 */
namespace Devices;

public sealed record ItemDescriptor(
    string Id,
    string Name,
    string Category,
    bool CanWrite = false);

public sealed record ChannelResource(
    string Resource,
    int Channel,
    bool Capabilities = false)
{
    /// <summary>
    /// Capabilities selects main or sub; for example, Resource cam with Channel 2 and no
    /// Capabilities gives cam-2-sub.
    /// </summary>
    public string Key => $"{Resource}-{Channel}-{(Capabilities ? "main" : "sub")}";
}
