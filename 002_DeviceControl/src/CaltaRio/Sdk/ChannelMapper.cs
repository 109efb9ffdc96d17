using System.Text.Json.Nodes;
using C;
using DeviceDiscovery;
using Devices;
using Display;

namespace CaltaRio.Sdk;

/// <summary>
/// CameraSession2's names for NVSSDK.dll blocks per channel, disk and user: the recorder slot's
/// device (command 240), log queries and entries, the disk table, user levels and rights are
/// Display.SnapshotCodec's.
/// </summary>
internal static class ChannelMapper
{
    /// <summary>User levels AddUser accepts.</summary>
    public static readonly IReadOnlyList<string> Roles = SnapshotCodec.KnownKeys;

    /// <summary>The rights a user has on one channel, enabled permissions only.</summary>
    public sealed record UserChannel(int a, bool Enabled, IReadOnlyList<PermissionFlag> b);

    /// <summary>The channels on which the user record grants a kind, with the kinds granted.</summary>
    public static IEnumerable<UserChannel> GrantedChannels(byte[] record, int channels)
        => SnapshotCodec.BuildGrantList(record, channels).Where(grant => grant.Channel >= 1 && grant.Granted).GroupBy(grant => grant.Channel)
            .Select(channel => new UserChannel(channel.Key, channel.Key <= channels, channel.Select(grant => new PermissionFlag(grant.Kind, true)).ToArray()));

    /// <summary>The level masks to write; each permission named is a per-channel grant of that kind.</summary>
    public static IReadOnlyList<(int Level, uint[] Bits)> ComputeGrantUpdates(byte[] record, IReadOnlyList<ChannelRights> rights, int channels)
        => SnapshotCodec.ComputeGrantUpdates(record, rights.SelectMany(right => right.b.Select(flag => StreamTypeMapper.BuildAccessEntry(
            SnapshotCodec.PolicyCatalog.FirstOrDefault(entry => entry.Kind == flag.Permission).Key ?? flag.Permission, flag.Permission, right.Channel, flag.Enabled))).ToArray(), channels);
}
