using System.Text.Json.Nodes;
using C;
using Devices;
using Display;

namespace CaltaRio.Sdk;

/// <summary>
/// CameraSession2's names for NVSSDK.dll blocks per channel, disk and user: the recorder slot's
/// device (command 240), log queries and entries, the disk table and user levels are
/// Display.SnapshotCodec's; the per-channel user rights are read and written here.
/// </summary>
internal static class ChannelMapper
{
    /// <summary>User levels AddUser accepts.</summary>
    public static readonly IReadOnlyList<string> Roles = SnapshotCodec.KnownKeys;

    /// <summary>Permission bits of a channel's rights mask, by bit.</summary>
    private static readonly string[] Permissions = ["Preview", "Playback", "Ptz", "Record", "Download"];

    /// <summary>The rights a user has on one channel, enabled permissions only.</summary>
    public sealed record UserChannel(int a, bool Enabled, IReadOnlyList<PermissionFlag> b);

    private static int Int(byte[] block, int offset) => BitConverter.ToInt32(block, offset);

    /// <summary>Null when no device is set on the slot (channel from 0).</summary>
    public static DiskRecord? A(int channel, byte[] block) => SnapshotCodec.ReadDiskEntry(channel, block);

    public static DiscoveryNode A(JsonArray lineup, int channels) => SnapshotCodec.BuildDiscoveryNode(lineup, channels);

    /// <summary>Log query for one page.</summary>
    public static byte[] A(DateTime from, DateTime to, int page, int pageSize) => SnapshotCodec.EncodeStamp(from, to, page, pageSize);

    /// <summary>Log entry (164 bytes); null when the time is not valid.</summary>
    public static AuditEntry? B(byte[] entry) => SnapshotCodec.ReadSnapshotStamp(entry);

    public static SnapshotCodec.VolumeSpace? A(byte[] table, int disk) => SnapshotCodec.FindVolume(table, disk);

    public static JsonNode a(byte[] table) => SnapshotCodec.BuildVolumeJson(table);

    /// <summary>The level name of an authority code.</summary>
    public static string A(int authority) => SnapshotCodec.DescribeCode(authority);

    public static int A(string role) => SnapshotCodec.ParseLevel(role);

    /// <summary>User rights block (544 bytes): size, entry count, then (channel from 1, mask) pairs.</summary>
    private static IEnumerable<(int, uint)> Masks(byte[] record)
    {
        int count = Math.Clamp(Int(record, 4), 0, (record.Length - 8) / 8);
        for (int index = 0; index < count; index++)
            yield return (Int(record, 8 + index * 8), BitConverter.ToUInt32(record, 12 + index * 8));
    }

    private static uint Mask(IEnumerable<PermissionFlag> flags)
    {
        uint mask = 0;
        foreach (PermissionFlag flag in flags)
        {
            int bit = Array.IndexOf(Permissions, flag.Permission);
            if (bit < 0)
                throw new ArgumentException(null, nameof(flags));
            if (flag.Enabled)
                mask |= 1u << bit;
        }
        return mask;
    }

    /// <summary>The channels the record lists, with the permissions granted on each.</summary>
    public static IEnumerable<UserChannel> B(byte[] record, int channels)
        => Masks(record).Select(entry => new UserChannel(entry.Item1, entry.Item1 <= channels,
            Permissions.Where((_, bit) => (entry.Item2 >> bit & 1) == 1).Select(name => new PermissionFlag(name, true)).ToArray()));

    /// <summary>
    /// The masks to write for every channel: a channel keeps the mask of the record unless the wanted
    /// rights name it; a channel named with no permission granted is written as 0.
    /// </summary>
    public static IEnumerable<(int, uint[])> A(byte[] record, IReadOnlyList<ChannelRights> rights, int channels)
    {
        var masks = Enumerable.Range(1, channels).ToDictionary(channel => channel, _ => 0u);
        foreach (var (channel, mask) in Masks(record))
            if (masks.ContainsKey(channel))
                masks[channel] = mask;
        foreach (ChannelRights right in rights)
        {
            if (right.Channel < 1 || right.Channel > channels)
                throw new ArgumentException(null, nameof(rights));
            masks[right.Channel] = Mask(right.b);
        }
        return masks.OrderBy(entry => entry.Key).Select(entry => (entry.Key, new[] { entry.Value })).ToArray();
    }

    /// <summary>The block ModifyUserAuthority takes, laid out as the one GetUserAuthority returns.</summary>
    public static byte[] A((int, uint[])[] chunk)
    {
        byte[] block = new byte[544];
        BitConverter.GetBytes(block.Length).CopyTo(block, 0);
        BitConverter.GetBytes(chunk.Length).CopyTo(block, 4);
        for (int index = 0; index < chunk.Length; index++)
        {
            BitConverter.GetBytes(chunk[index].Item1).CopyTo(block, 8 + index * 8);
            BitConverter.GetBytes(chunk[index].Item2.Aggregate(0u, (all, mask) => all | mask)).CopyTo(block, 12 + index * 8);
        }
        return block;
    }
}
