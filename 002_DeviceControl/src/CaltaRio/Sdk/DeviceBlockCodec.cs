namespace CaltaRio.Sdk;

/// <summary>
/// The mode table (command 184, 1072 bytes: size, current slot, option count, 32-byte option names)
/// and a slot's mode block (command 183, 44 bytes: size, slot, 32-byte mode name, a value kept as read).
/// </summary>
internal static class DeviceBlockCodec
{
    /// <summary>What GetStatus reports: the current slot, its mode and the modes offered.</summary>
    internal sealed record ModeStatus(int Slot, string Mode, IReadOnlyList<string> Modes);

    public static (int, int, string[]) A(byte[] table)
    {
        int count = Math.Clamp(BitConverter.ToInt32(table, 8), 0, (table.Length - 12) / 32);
        string[] options = Enumerable.Range(0, count).Select(index => CameraSession2.CString(table, 12 + index * 32, 32)).ToArray();
        return (BitConverter.ToInt32(table, 4), count, options);
    }

    public static ModeStatus A(byte[] table, byte[] slot) => new(A(table).Item1, a(slot), A(table).Item3);

    public static string a(byte[] slot) => CameraSession2.CString(slot, 8, 32);

    public static int B(byte[] slot) => BitConverter.ToInt32(slot, 40);

    /// <summary>The offered option equal to the value, or null when none is.</summary>
    public static string? A(string[] options, string value) => options.FirstOrDefault(option => option == value.Trim());

    public static byte[] A(int slot, int kept, string mode)
    {
        byte[] block = new byte[44];
        BitConverter.GetBytes(block.Length).CopyTo(block, 0);
        BitConverter.GetBytes(slot).CopyTo(block, 4);
        ByteHelpers.TruncateUtf8(mode, 31).CopyTo(block, 8);
        BitConverter.GetBytes(kept).CopyTo(block, 40);
        return block;
    }
}
