using System.Text.Json;
using System.Text.Json.Nodes;
using b;
using C;
using D;

namespace CaltaRio.Sdk;

/// <summary>
/// NVSSDK.dll blocks per channel, disk and user: the remote device of a recorder slot (command 240,
/// 200 bytes), log queries and entries, the disk table and the per-channel user rights.
/// </summary>
internal static class ChannelMapper
{
    /// <summary>User levels by authority code (1 = first).</summary>
    public static readonly string[] Roles = CamDiscovery.UserValidator.ValidRoles;

    /// <summary>Permission bits of a channel's rights mask, by bit.</summary>
    private static readonly string[] Permissions = ["Preview", "Playback", "Ptz", "Record", "Download"];

    /// <summary>A disk of the disk table: number, size and free space in MB, status (2 = ready), type.</summary>
    public readonly record struct DiskState(int Disk, int TotalMb, int FreeMb, int Status, int Type);

    /// <summary>The rights a user has on one channel, enabled permissions only.</summary>
    public sealed record UserChannel(int a, bool Enabled, IReadOnlyList<PermissionFlag> b);

    private static int Int(byte[] block, int offset) => BitConverter.ToInt32(block, offset);

    /// <summary>Null when no device is set on the slot (empty address).</summary>
    public static SlotSummary? A(int channel, byte[] block)
    {
        string address = CameraSession2.CString(block, 8, 32);
        if (address.Length == 0)
            return null;
        return new SlotSummary
        {
            Channel = channel,
            Address = address,
            Model = CameraSession2.CString(block, 40, 32),
            Serial = CameraSession2.CString(block, 72, 64),
            Manufacturer = CameraSession2.CString(block, 136, 32),
            Protocol = CameraSession2.CString(block, 168, 32),
        };
    }

    /// <summary>One entry per channel: a lineup shorter than the channel count is filled with nulls.</summary>
    public static JsonArray A(JsonArray lineup, int channels)
    {
        var result = new JsonArray();
        for (int index = 0; index < channels; index++)
            result.Add(index < lineup.Count ? lineup[index]?.DeepClone() : null);
        return result;
    }

    private static void PutTime(byte[] block, int offset, DateTime time)
    {
        int[] fields = [time.Year, time.Month, time.Day, time.Hour, time.Minute, time.Second];
        for (int index = 0; index < fields.Length; index++)
            BitConverter.GetBytes((ushort)fields[index]).CopyTo(block, offset + index * 2);
    }

    /// <summary>Log query: size, log type (0 = all), from, to (six ushorts each), page, page size.</summary>
    public static byte[] A(DateTime from, DateTime to, int page, int pageSize)
    {
        byte[] query = new byte[40];
        BitConverter.GetBytes(query.Length).CopyTo(query, 0);
        PutTime(query, 8, from);
        PutTime(query, 20, to);
        BitConverter.GetBytes(page).CopyTo(query, 32);
        BitConverter.GetBytes(pageSize).CopyTo(query, 36);
        return query;
    }

    /// <summary>Log entry (164 bytes): time (six ushorts), type, text; null when the time is not valid.</summary>
    public static EventRecord? B(byte[] entry)
    {
        try
        {
            var time = new DateTime(BitConverter.ToUInt16(entry, 0), BitConverter.ToUInt16(entry, 2), BitConverter.ToUInt16(entry, 4),
                BitConverter.ToUInt16(entry, 6), BitConverter.ToUInt16(entry, 8), BitConverter.ToUInt16(entry, 10), DateTimeKind.Local);
            return new EventRecord(time, Int(entry, 12).ToString(System.Globalization.CultureInfo.InvariantCulture), CameraSession2.CString(entry, 16, 148));
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>Disk table: count, then 20-byte entries.</summary>
    private static IEnumerable<DiskState> Disks(byte[] table)
    {
        int count = Math.Clamp(Int(table, 0), 0, (table.Length - 4) / 20);
        for (int index = 0; index < count; index++)
        {
            int offset = 4 + index * 20;
            yield return new DiskState(Int(table, offset), Int(table, offset + 4), Int(table, offset + 8), Int(table, offset + 12), Int(table, offset + 16));
        }
    }

    public static DiskState? A(byte[] table, int disk)
    {
        foreach (DiskState state in Disks(table))
            if (state.Disk == disk)
                return state;
        return null;
    }

    public static JsonNode a(byte[] table) => JsonSerializer.SerializeToNode(Disks(table).ToArray())!;

    /// <summary>The level name of an authority code; an unknown code stays as its number.</summary>
    public static string A(int authority)
        => authority >= 1 && authority <= Roles.Length ? Roles[authority - 1] : authority.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public static int A(string role)
    {
        int index = Array.IndexOf(Roles, CamDiscovery.UserValidator.MapRole(role.Trim()));
        return index >= 0 ? index + 1 : throw new ArgumentException(null, nameof(role));
    }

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
