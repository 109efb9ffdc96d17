/*
 * Reads and writes integers, 16-bit values, time windows and fixed-width UTF-8 text at fixed
 * offsets inside byte arrays, and builds new records of fixed sizes. All public members go through
 * the private helpers at the end, so the 0-65535 check on 16-bit values and the length check on
 * text apply everywhere. Writers change the caller's array in place and throw ArgumentException on
 * out-of-range input. No method checks the array length, so a short array makes the BitConverter
 * or copy call throw.
 */
using System.Text;

namespace Display;

/// <summary>
/// Fixed-size binary record layout helpers.
/// All strings are UTF-8 null-terminated, padded with zeroes.
/// </summary>
public static class ByteLayout
{
    public const int NameLength = 32;
    public const int HeaderSize = 40;

    public const int RecordSize = 40;

    public const int LiteralCapacity = 10;

    public const int ExtendedSize = 18;

    public const int BlockSize = 16;

    public const int TupleSize = 12;

    public const int AuxiliarySize = 168;
    public const int FullRecordSize = 304;

    /// <summary>
    /// Reads 32-bit values at offsets 4, 8, 12 (TupleSize) and 20; bytes 0-3 and 16-19 are not
    /// read.
    /// </summary>
    public static (int, int, int, int) ReadQuadInts(byte[] b)
    {
        return (ReadInt32(b, 4), ReadInt32(b, 8), ReadInt32(b, TupleSize), ReadInt32(b, 20));
    }

    /// <summary>
    /// Writes the same first three positions that ReadQuadInts reads; the int at offset 20 keeps
    /// its old value.
    /// </summary>
    public static void WriteTripleInts(byte[] q, int r, int s, int t)
    {
        WriteInt32(q, 4, r);
        WriteInt32(q, 8, s);
        WriteInt32(q, TupleSize, t);
    }

    /// <summary>
    /// Layout: an int at offset 4, a single byte at 8 and an int at 16. WriteIntByteInt uses the
    /// same positions and leaves bytes 9-15 untouched.
    /// </summary>
    public static (int, byte, int) ReadIntByteInt(byte[] b)
    {
        return (ReadInt32(b, 4), b[8], ReadInt32(b, 16));
    }

    public static void WriteIntByteInt(byte[] q, int r, byte s, int t)
    {
        WriteInt32(q, 4, r);
        q[8] = s;
        WriteInt32(q, 16, t);
    }

    /// <summary>
    /// Returns 40 bytes: its own size at offset 0, int.MaxValue at 4, then the name in the 32-byte
    /// slot at 8. A name of 32 or more UTF-8 bytes throws, with Qk() as the message prefix.
    /// </summary>
    public static byte[] BuildHeader(string q)
    {
        var r = new byte[40];
        WriteInt32(r, 0, 40);
        WriteInt32(r, 4, int.MaxValue);
        WriteText(r, 8, 32, q, Resources.Messages.Qk());
        return r;
    }

    /// <summary>
    /// Reads the ten bytes that WriteTimeWindow fills. The number at r+8 comes first, then the
    /// start time at r and r+2 and the end time at r+4 and r+6. The hour and minute values are
    /// formatted with pN().
    /// </summary>
    public static string FormatTimeWindow(byte[] q, int r)
    {
        return ReadUInt16(q, r + 8) + Resources.Messages.BD()
            + ReadUInt16(q, r).ToString(Resources.Messages.pN()) + Resources.Messages.fK()
            + ReadUInt16(q, r + 2).ToString(Resources.Messages.pN()) + Resources.Messages.aPw()
            + ReadUInt16(q, r + 4).ToString(Resources.Messages.pN()) + Resources.Messages.fK()
            + ReadUInt16(q, r + 6).ToString(Resources.Messages.pN()) + Resources.Messages.aIU();
    }

    // Format: "<number> <H:MM>-<H:MM>"
    public static void WriteTimeWindow(byte[] q, int r, string s)
    {
        // Splits only at the first space, so "3 8:00 - 17:30" gives "3" and "8:00 - 17:30". The
        // spaces around the dash are removed by the Trim in ParseTime.
        string[] t = s.Trim().Split(' ', 2);
        string[] x = t.Length == 2 ? t[1].Trim().Split('-') : Array.Empty<string>();

        if (x.Length != 2 || !int.TryParse(t[0], System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out int u))
        {
            throw new ArgumentException(Resources.Messages.aPX() + s);
        }

        // Both times are parsed before anything is written, so a bad time leaves the array as it
        // was. A number outside 0-65535 is only rejected by the last WriteUInt16, after the four
        // time values are already stored.
        var v = ParseTime(x[0]);
        var w = ParseTime(x[1]);
        WriteUInt16(q, r, v.Hour);
        WriteUInt16(q, r + 2, v.Minute);
        WriteUInt16(q, r + 4, w.Hour);
        WriteUInt16(q, r + 6, w.Minute);
        WriteUInt16(q, r + 8, u);
    }

    /// <summary>
    /// Accepts hours 0-24 and minutes 0-59, and the only allowed value with hour 24 is 24:00. Parts
    /// after the second colon are ignored, so "7:05:30" yields (7, 5).
    /// </summary>
    private static (int Hour, int Minute) ParseTime(string text)
    {
        string[] q = text.Trim().Split(':');
        if (q.Length < 2
            || !int.TryParse(q[0], System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out int r)
            || !int.TryParse(q[1], System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out int s)
            || r < 0 || r > 24 || s < 0 || s > 59
            || (r == 24 && s != 0))
        {
            throw new ArgumentException(Resources.Messages.aPx() + text);
        }
        return (r, s);
    }

    public static (int, int, int, int) ReadUShortQuad(byte[] b)
    {
        return (ReadUInt16(b, 0), ReadUInt16(b, 2), ReadUInt16(b, 4), ReadUInt16(b, 6));
    }

    /// <summary>
    /// Each value is range-checked when it is written, so a bad later value throws after the
    /// earlier ones are stored.
    /// </summary>
    public static void WriteUShortQuad(byte[] q, int r, int s, int t, int u)
    {
        WriteUInt16(q, 0, r);
        WriteUInt16(q, 2, s);
        WriteUInt16(q, 4, t);
        WriteUInt16(q, 6, u);
    }

    public static int[] ReadIntArray(byte[] q)
    {
        return new int[] { ReadInt32(q, 0), ReadInt32(q, 4), ReadInt32(q, 8), ReadInt32(q, TupleSize) };
    }

    /// <summary>
    /// Returns a new 16-byte buffer with the values at offsets 0, 4, 8 and 12, which is the layout
    /// ReadIntArray reads.
    /// </summary>
    public static byte[] BuildQuadRecord(int q, int r, int s, int t)
    {
        var b = new byte[16];
        WriteInt32(b, 0, q);
        WriteInt32(b, 4, r);
        WriteInt32(b, 8, s);
        WriteInt32(b, TupleSize, t);
        return b;
    }

    /// <summary>
    /// Returns a 12-byte record whose first int is its own length, followed by the two values.
    /// </summary>
    public static byte[] BuildPairRecord(int q, int r)
    {
        var b = new byte[12];
        WriteInt32(b, 0, TupleSize);
        WriteInt32(b, 4, q);
        WriteInt32(b, 8, r);
        return b;
    }

    /// <summary>
    /// Layout: a 32-byte text at 0, a 16-bit value at 32, then 32-byte texts at 34, 66, 104 and
    /// 136. Bytes 98-103 are skipped, and the buffer must hold at least 168 bytes.
    /// </summary>
    public static (string, int, string, string, string, string) ReadTextRecord(byte[] q)
    {
        return (ReadText(q, 0, 32), ReadUInt16(q, 32), ReadText(q, 34, 32), ReadText(q, 66, 32), ReadText(q, 104, 32), ReadText(q, 136, 32));
    }

    /// <summary>
    /// A null argument leaves that field's bytes unchanged, so one field of an existing record can
    /// be updated on its own.
    /// </summary>
    public static void WriteTextRecord(byte[] b, string q, int? r, string s, string t, string u, string v)
    {
        if (q != null) WriteText(b, 0, 32, q, Resources.Messages.qu());
        if (r != null) WriteUInt16(b, 32, r.Value);
        if (s != null) WriteText(b, 34, 32, s, Resources.Messages.aPY());
        if (t != null) WriteText(b, 66, 32, t, Resources.Messages.aPy());
        if (u != null) WriteText(b, 104, 32, u, Resources.Messages.aPZ());
        if (v != null) WriteText(b, 136, 32, v, Resources.Messages.Tg());
    }

    /// <summary>
    /// Layout for 304 bytes (FullRecordSize): texts of 16, 250, 16 and 16 bytes at offsets 0, 16,
    /// 266 and 282, then an int at 300.
    /// </summary>
    public static (string, string, string, string, int) ReadLongTextRecord(byte[] q)
    {
        return (ReadText(q, 0, 16), ReadText(q, 16, 250), ReadText(q, 266, 16), ReadText(q, 282, 16), ReadInt32(q, 300));
    }

    /// <summary>
    /// The int at 300 stays zero.
    /// </summary>
    public static byte[] BuildLongTextRecord(string q, string r, string s, string t)
    {
        var u = new byte[FullRecordSize];
        WriteText(u, 0, 16, q, Resources.Messages.aPz());
        WriteText(u, 16, 250, r, Resources.Messages.apA());
        WriteText(u, 266, 16, s, Resources.Messages.apa());
        WriteText(u, 282, 16, t, Resources.Messages.apB());
        return u;
    }

    /// <summary>
    /// A position outside 0-31 reads as unset, whereas SetBit throws for the same input.
    /// </summary>
    public static bool IsBitSet(int q, int r)
    {
        return r >= 0 && r < 32 && ((q >> r) & 1) == 1;
    }

    public static int SetBit(int q, int r, bool s)
    {
        if (r < 0 || r >= 32) throw new ArgumentException(Resources.Messages.apb());
        return s ? q | (1 << r) : q & ~(1 << r);
    }

    // ── Little-endian read/write helpers ──

    private static int ReadInt32(byte[] q, int r) => BitConverter.ToInt32(q, r);
    private static int ReadUInt16(byte[] q, int r) => BitConverter.ToUInt16(q, r);
    private static void WriteInt32(byte[] q, int r, int s) => BitConverter.GetBytes(s).CopyTo(q, r);
    private static void WriteUInt16(byte[] q, int r, int s)
    {
        if (s < 0 || s > ushort.MaxValue) throw new ArgumentException(Resources.Messages.apC());
        BitConverter.GetBytes((ushort)s).CopyTo(q, r);
    }

    /// <summary>
    /// Stops at the first zero byte in the slot, or at the slot end if there is none, then trims
    /// whitespace.
    /// </summary>
    public static string ReadText(byte[] q, int r, int s)
    {
        int t = Array.IndexOf<byte>(q, 0, r, s);
        if (t < 0) t = r + s;
        return Encoding.UTF8.GetString(q, r, t - r).Trim();
    }

    private static void WriteText(byte[] q, int r, int s, string t, string u)
    {
        byte[] v = Encoding.UTF8.GetBytes(t.Trim());
        // One byte is always kept free for the terminating zero, so a 32-byte slot takes at most
        // 31 UTF-8 bytes. Multi-byte characters therefore reduce how many characters fit.
        if (v.Length >= s)
            throw new ArgumentException($"{u}{Resources.Messages.apc()}{s - 1}{Resources.Messages.apD()}");
        // Clearing the whole slot first removes any leftover tail of a longer previous value.
        Array.Clear(q, r, s);
        v.CopyTo(q, r);
    }
}
