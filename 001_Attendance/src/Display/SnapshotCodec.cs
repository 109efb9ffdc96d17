using App.Devices;
using App.Patterns;
using CamDiscovery;
using DeviceDiscovery;
using Devices;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;

namespace Display;

/// <summary>
/// Conversions between the recorder's binary blocks and app objects. Multi-byte fields are read and
/// written with BitConverter, so in machine byte order.
/// </summary>
public static class SnapshotCodec
{
    public const int PageSize = 5104;
    public const int StampBufferSize = 44;
    public const int MaxEntries = 10;
    public const int CodeLimit = 164;
    public const int MaxTimeout = 200;
    public const int FirstIndex = 1;
    public const int ThirdIndex = 3;
    public const int IntSize = 4;
    public const int NoneFlag = unchecked((int)0xFFFEFFFF);
    public const int InvalidIndex = -1;
    public const int RecordCount = 27;
    public const int EntrySize = 20;
    public const int HeaderSize = 4;
    /// <summary>
    /// Four 32-bit mask words give 4 * 32 = 128 channels.
    /// </summary>
    public const int ChannelCount = 128;
    /// <summary>
    /// Equals HeaderSize + RecordCount * EntrySize: 4 + 27 * 20 = 544.
    /// </summary>
    public const int EntryBufferSize = 544;

    /// <summary>
    /// Codes 2 and 3 share one message; any other code has its number in the text.
    /// </summary>
    public static string DescribeCode(int q) => q switch
    {
        1 => Resources.Messages.aBX(),
        2 or 3 => Resources.Messages.aBx(),
        4 => Resources.Messages.aBY(),
        _ => $"{Resources.Messages.anv()}{q}{Resources.Messages.ci()}"
    };

    public static int ParseLevel(string q)
    {
        if (q == Resources.Messages.Dq())
            return 4;
        if (q == Resources.Messages.DR())
            return 3;
        if (q == Resources.Messages.g())
            return 1;
        // Only the three values listed in KnownKeys are accepted.
        throw new ArgumentException(Resources.Messages.anW());
    }

    // ───────────────────────────── 编解码 ─────────────────────────────

    public static IEnumerable<(int Channel, VolumeSpace State)> ReadVolumeRecords(byte[] q)
    {
        // Each record is 16 bytes: Total and Free as uint32 at +0 and +4, then three uint16 at +8,
        // +10 and +12. Bytes +14 and +15 are not read.
        var r = VolumeLayout;
        for (var s = 0; s < r.Length; s++)
        {
            var (offset, count, firstChannel) = r[s];
            // Example: the group (128, 4, 8) gives channels 8 to 11 at offsets 128, 144, 160 and
            // 176. The last group ends at byte 750, so shorter input throws, but only while the
            // sequence is being enumerated.
            for (var i = 0; i < count; i++)
            {
                var recordOffset = offset + i * 16;
                yield return (firstChannel + i, new VolumeSpace(BitConverter.ToUInt32(q, recordOffset), BitConverter.ToUInt32(q, recordOffset + 4), BitConverter.ToUInt16(q, recordOffset + 8), BitConverter.ToUInt16(q, recordOffset + 10), BitConverter.ToUInt16(q, recordOffset + 12)));
            }
        }
    }

    /// <summary>
    /// The cast to the nullable type makes a missing channel return null rather than an all-zero
    /// record.
    /// </summary>
    public static VolumeSpace? FindVolume(byte[] q, int r) => ReadVolumeRecords(q)
        .Where(d => d.Channel == r)
        .Select(d => (VolumeSpace?)d.State)
        .FirstOrDefault();

    /// <summary>跳过从未解析过的（Total=0）磁盘。</summary>
    public static JsonObject BuildVolumeJson(byte[] q)
    {
        var jsonArray = new JsonArray();
        foreach (var item in ReadVolumeRecords(q))
        {
            VolumeSpace state = item.State;
            if (state.Total != 0L)
            {
                jsonArray.Add(new JsonObject
                {
                    [Resources.Messages.Qz()] = item.Channel,
                    [Resources.Messages.To()] = state.Total,
                    [Resources.Messages.TP()] = state.Free,
                    [Resources.Messages.rI()] = state.Status >= 2 ? 1 : 2,
                    [Resources.Messages.Tp()] = state.Usage
                });
            }
        }

        return new JsonObject
        {
            [Resources.Messages.bn()] = jsonArray,
            [Resources.Messages.Tn()] = 0
        };
    }

    public static DiskRecord? ReadDiskEntry(int q, byte[] r)
    {
        var s = ReadTrimmedString(r, 8, 64).ToUpperInvariant();
        // A blank or empty name at offset 8 means the slot is unused.
        if (s.Length == 0)
            return null;
        // q is the zero-based slot number; the record is numbered from 1.
        return new DiskRecord(q + 1, Resources.Messages.aW(), 0, Resources.Messages.aW(), Resources.Messages.aW(),
            Resources.Messages.aW(), ReadTrimmedString(r, 136, 64), s, Resources.Messages.aW(), null);
    }

    public static byte[] EncodeStamp(DateTime q, DateTime r, int s, int t = 20)
    {
        // Bytes 0 to 11 stay zero. Start is at 12, end at 24, the clamped t at 36 and s at 40.
        var array = new byte[44];
        EncodeDateTime(q).CopyTo(array, 12);
        EncodeDateTime(r).CopyTo(array, 24);
        BitConverter.GetBytes(Math.Clamp(t, 1, 20)).CopyTo(array, 36);
        BitConverter.GetBytes(s).CopyTo(array, 40);
        return array;
    }

    public static AuditEntry? ReadSnapshotStamp(byte[] q)
    {
        // q must hold at least 161 bytes, because the text field runs from 32 to 160.
        var dateTime = ParseTimestamp(q, 8);
        if (!dateTime.HasValue)
            return null;
        return new AuditEntry(dateTime.Value, BitConverter.ToInt32(q, 4).ToString(CultureInfo.InvariantCulture),
            Resources.Messages.aW(), ReadTrimmedString(q, 32, 129));
    }

    public static DateTime? ParseTimestamp(byte[] q, int r)
    {
        var array = (from i in Enumerable.Range(0, 6)
            select (int)BitConverter.ToUInt16(q, r + 2 * i)).ToArray();
        try
        {
            // Out-of-range fields, such as a zero month, make the constructor throw. That case is
            // returned as null.
            return new DateTime(array[0], array[1], array[2], array[3], array[4], array[5]);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>
    /// Writes six uint16 values (year through second) in the order ParseTimestamp reads them back.
    /// </summary>
    private static byte[] EncodeDateTime(DateTime q)
    {
        var array = new byte[12];
        var array2 = new ushort[6]
        {
            (ushort)q.Year,
            (ushort)q.Month,
            (ushort)q.Day,
            (ushort)q.Hour,
            (ushort)q.Minute,
            (ushort)q.Second
        };
        for (var i = 0; i < 6; i++)
        {
            BitConverter.GetBytes(array2[i]).CopyTo(array, 2 * i);
        }

        return array;
    }

    public static IReadOnlyList<AccessGrant> BuildGrantList(byte[] q, int r)
    {
        var r2 = Math.Clamp(r, 0, 128);
        var list = new List<AccessGrant>();
        foreach (var item in PolicyCatalog)
        {
            var u = FindBitmask(q, item.Level);
            if (item.Kind.Length > 0)
            {
                // Catalog entries with a non-empty Kind become one grant per channel. The others
                // become a single grant that is true if any channel up to r2 is set.
                for (var num = 1; num <= r2; num++)
                    list.Add(StreamTypeMapper.BuildAccessEntry(item.Key, item.Kind, num, IsChannelSet(u, num)));
            }
            else
            {
                list.Add(new AccessGrant(item.Key, item.Scope, item.Name, Enumerable.Any(Enumerable.Range(1, r2), d => IsChannelSet(u, d)), 0, Resources.Messages.aW()));
            }
        }

        return list;
    }

    public static IReadOnlyList<(int Level, uint[] Bits)> ComputeGrantUpdates(byte[] q,
        IReadOnlyList<AccessGrant> r, int s)
    {
        // Every request is checked before any mask is built, so a bad key fails the whole call.
        foreach (var w in r)
        {
            if (!IsCatalogGrant(w))
                throw new ArgumentException(Resources.Messages.anw() + w.Key);
        }

        var r2 = Math.Clamp(s, 0, 128);
        var list = new List<(int, uint[])>();
        foreach (var item in PolicyCatalog)
        {
            var o = FindBitmask(q, item.Level);
            // Masks start from the device's copy. Channels beyond r2, and channels not asked
            // about, keep their current bits.
            var array = (uint[])o.Clone();
            if (item.Kind.Length > 0)
            {
                var array2 = r.Where(w => w.Scope == Resources.Messages.zR() && w.Kind == item.Kind).ToArray();
                if (array2.Length == 0)
                    continue;
                // Out-of-range channels are silently dropped. If the same channel is requested
                // twice, the later request wins.
                foreach (var c2 in array2.Where(d => d.Channel >= 1 && d.Channel <= r2))
                    SetChannel(array, c2.Channel, c2.Granted);
            }
            else
            {
                var c = r.FirstOrDefault(d => d.Scope == item.Scope && d.Key == item.Key);
                if (c == null)
                    continue;
                // A global grant sets or clears every channel from 1 to r2 alike.
                for (var num = 1; num <= r2; num++)
                    SetChannel(array, num, c.Granted);
            }

            // Only levels whose mask actually changed are returned.
            if (!o.SequenceEqual(array))
                list.Add((item.Level, array));
        }

        return list;
    }

    public static bool AllGrantsMatch(IReadOnlyList<AccessGrant> q, IReadOnlyList<AccessGrant> r, int s)
    {
        var r2 = Math.Clamp(s, 0, 128);
        return r.All(delegate(AccessGrant w)
        {
            // Per-channel requests outside 1 to r2 count as matched, since ComputeGrantUpdates
            // skips them. An empty r returns true.
            if (w.Scope == Resources.Messages.zR() && (w.Channel < 1 || w.Channel > r2))
                return true;
            var c = q.FirstOrDefault(compiledRight => compiledRight.Scope == w.Scope &&
                (w.Scope != Resources.Messages.zR()
                    ? compiledRight.Key == w.Key
                    : compiledRight.Kind == w.Kind && compiledRight.Channel == w.Channel));
            return c != null && c.Granted == w.Granted;
        });
    }

    public static byte[] EncodeEntries(IReadOnlyList<(int Level, uint[] Bits)> entries)
    {
        if (entries.Count > MaxEntries)
            throw new ArgumentException(Resources.Messages.anX() + MaxEntries + Resources.Messages.anx());

        var array = new byte[EntryBufferSize];
        var r = entries.Count;
        // The length field covers the header plus the used entries. For example, 3 entries give 4
        // + 60 = 64.
        BitConverter.GetBytes(4 + 20 * r).CopyTo(array, 0);
        for (var i = 0; i < r; i++)
        {
            var num = 4 + i * 20;
            BitConverter.GetBytes(entries[i].Level).CopyTo(array, num);
            for (var j = 0; j < 4; j++)
            {
                // Each Bits array must hold at least four words.
                BitConverter.GetBytes(entries[i].Bits[j]).CopyTo(array, num + 4 + 4 * j);
            }
        }

        return array;
    }

    public static uint[] FindBitmask(byte[] q, int r)
    {
        for (var i = 0; i < 27; i++)
        {
            var num = 4 + i * 20;
            // The bounds check stops the scan on a short buffer instead of throwing.
            if (num + 20 <= q.Length && BitConverter.ToInt32(q, num) == r)
            {
                return Enumerable.Range(0, 4).Select(j => BitConverter.ToUInt32(q, num + 4 + 4 * j)).ToArray();
            }
        }

        // A level that is not found reads as no channel granted.
        return new uint[4];
    }

    /// <summary>
    /// Channel 1 is word 0 bit 0, channel 33 is word 1 bit 0, and channel 128 is word 3 bit 31.
    /// </summary>
    private static bool IsChannelSet(uint[] q, int r) =>
        r >= 1 && r <= 128 && ((q[(r - 1) / 32] & (1u << ((r - 1) % 32))) != 0);

    private static void SetChannel(uint[] q, int r, bool s)
    {
        // Channels outside 1 to 128 are ignored.
        if (r < 1 || r > 128)
            return;
        var num = 1u << ((r - 1) % 32);
        if (s)
            q[(r - 1) / 32] |= num;
        else
            q[(r - 1) / 32] &= ~num;
    }

    private static bool IsCatalogGrant(AccessGrant q)
    {
        // Per-channel grants are matched by Kind alone. Others must match both Key and Scope.
        if (q.Scope == Resources.Messages.zR())
            return PolicyCatalog.Any(d => d.Kind.Length > 0 && d.Kind == q.Kind);
        return PolicyCatalog.Any(d => d.Kind.Length == 0 && d.Key == q.Key && d.Scope == q.Scope);
    }

    public static DiscoveryNode BuildDiscoveryNode(JsonArray q, int r)
        => DiscoveryNode.Create(null, null, null, q, r);

    internal static string ReadTrimmedString(byte[] q, int r, int s)
    {
        // The text ends at the first zero byte or at the end of the field. r + s must not exceed
        // q.Length.
        var num = Array.IndexOf(q, (byte)0, r, s);
        if (num < 0)
        {
            num = r + s;
        }

        return Encoding.UTF8.GetString(q, r, num - r).Trim();
    }

    public readonly record struct VolumeSpace(long Total, long Free, int Partitions, int Status, int Usage);

    public readonly record struct PolicyEntry(int Level, string Key, string Scope, string Name, string Kind = "");

    private static readonly (int Offset, int Count, int FirstChannel)[] VolumeLayout =
    {
        (0, 8, 0),
        (128, 4, 8),
        (192, 1, 12),
        (208, 1, 32),
        (224, 1, 50),
        (240, 8, 1008),
        (368, 16, 2000),
        (624, 8, 3000)
    };

    public static readonly IReadOnlyList<PolicyEntry> PolicyCatalog = new ReadOnlyArray<PolicyEntry>(new PolicyEntry[]
    {
        new(0, Resources.Messages.anY(), Resources.Messages.any(), Resources.Messages.anZ(), Resources.Messages.aW()),
        new(1, Resources.Messages.anz(), Resources.Messages.any(), Resources.Messages.aOA(), Resources.Messages.aW()),
        new(2, Resources.Messages.aOa(), Resources.Messages.zR(), Resources.Messages.aOB(), Resources.Messages.DV()),
        new(3, Resources.Messages.aOb(), Resources.Messages.zR(), Resources.Messages.aOC(), Resources.Messages.DX()),
        new(4, Resources.Messages.aOc(), Resources.Messages.zR(), Resources.Messages.aOD(), Resources.Messages.aAq()),
        new(5, Resources.Messages.aOd(), Resources.Messages.any(), Resources.Messages.aOE(), Resources.Messages.aW()),
        new(6, Resources.Messages.aOe(), Resources.Messages.aOF(), Resources.Messages.aOf(), Resources.Messages.aW()),
        new(7, Resources.Messages.aOG(), Resources.Messages.any(), Resources.Messages.aOg(), Resources.Messages.aW()),
        new(8, Resources.Messages.aOH(), Resources.Messages.any(), Resources.Messages.aOh(), Resources.Messages.aW()),
        new(9, Resources.Messages.aOI(), Resources.Messages.any(), Resources.Messages.aOi(), Resources.Messages.aW()),
        new(10, Resources.Messages.aOJ(), Resources.Messages.any(), Resources.Messages.aOj(), Resources.Messages.aW()),
        new(11, Resources.Messages.aOK(), Resources.Messages.any(), Resources.Messages.aOk(), Resources.Messages.aW()),
        new(12, Resources.Messages.aOL(), Resources.Messages.any(), Resources.Messages.aOl(), Resources.Messages.aW()),
        new(13, Resources.Messages.aOM(), Resources.Messages.any(), Resources.Messages.aOm(), Resources.Messages.aW()),
        new(14, Resources.Messages.aON(), Resources.Messages.any(), Resources.Messages.aOn(), Resources.Messages.aW()),
        new(15, Resources.Messages.aOO(), Resources.Messages.aOF(), Resources.Messages.aOo(), Resources.Messages.aW()),
        new(16, Resources.Messages.aOP(), Resources.Messages.aOF(), Resources.Messages.aOp(), Resources.Messages.aW()),
        new(17, Resources.Messages.aOQ(), Resources.Messages.zR(), Resources.Messages.aOq(), Resources.Messages.VL()),
        new(18, Resources.Messages.aOR(), Resources.Messages.aOF(), Resources.Messages.aOr(), Resources.Messages.aW()),
        new(19, Resources.Messages.aOS(), Resources.Messages.aOF(), Resources.Messages.aOs(), Resources.Messages.aW()),
        new(20, Resources.Messages.aOT(), Resources.Messages.aOF(), Resources.Messages.aOt(), Resources.Messages.aW()),
        new(21, Resources.Messages.aOU(), Resources.Messages.aOF(), Resources.Messages.aOu(), Resources.Messages.aW()),
        new(22, Resources.Messages.aOV(), Resources.Messages.aOF(), Resources.Messages.aOv(), Resources.Messages.aW()),
        new(23, Resources.Messages.aOW(), Resources.Messages.aOF(), Resources.Messages.aOw(), Resources.Messages.aW()),
        new(24, Resources.Messages.aOX(), Resources.Messages.aOF(), Resources.Messages.aAt(), Resources.Messages.aW()),
        new(25, Resources.Messages.aOx(), Resources.Messages.any(), Resources.Messages.aOY(), Resources.Messages.aW())
    });

    public static readonly IReadOnlyList<string> KnownKeys = new ReadOnlyArray<string>(new string[]
    {
        Resources.Messages.g(),
        Resources.Messages.DR(),
        Resources.Messages.Dq()
    });
}
