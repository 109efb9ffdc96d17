namespace CaltaRio.Sdk;

/// <summary>
/// Reads and patches the fixed-layout blocks CameraSession2 exchanges with NVSSDK.dll: 4-byte
/// little-endian ints, zero-terminated text fields that keep their last byte zero.
/// </summary>
internal static class PortFinder
{
    private static int Int(byte[] block, int offset) => BitConverter.ToInt32(block, offset);

    private static void PutText(byte[] block, int offset, int length, string text)
    {
        Array.Clear(block, offset, length);
        byte[] bytes = ByteHelpers.TruncateUtf8(text, length - 1);
        bytes.CopyTo(block, offset);
    }

    /// <summary>Device id block (command 238): size, then the id in 32 bytes.</summary>
    public static byte[] A(string id)
    {
        byte[] block = new byte[36];
        CameraSession2.StoreInt(block, 0, block.Length);
        PutText(block, 4, 32, id.Trim());
        return block;
    }

    /// <summary>Identity block (command 7): int at 4, kind byte at 8, int at 12.</summary>
    public static (int, byte, int) ParseIdentity(byte[] block) => (Int(block, 4), block[8], Int(block, 12));

    public static void A(byte[] block, int first, byte kind, int last)
    {
        CameraSession2.StoreInt(block, 4, first);
        block[8] = kind;
        CameraSession2.StoreInt(block, 12, last);
    }

    /// <summary>Four ints after the size field (command 12).</summary>
    public static (int, int, int, int) ParseQuad(byte[] block) => (Int(block, 4), Int(block, 8), Int(block, 12), Int(block, 16));

    public static void A(byte[] block, int first, int second, int third)
    {
        CameraSession2.StoreInt(block, 4, first);
        CameraSession2.StoreInt(block, 8, second);
        CameraSession2.StoreInt(block, 12, third);
    }

    /// <summary>Mail block (168 bytes): server 32, port, user 32, password 32, sender 34, receiver 34.</summary>
    public static (string, int, string, string, string, string) ParseEmailSettings(byte[] mail)
        => (CameraSession2.CString(mail, 0, 32), Int(mail, 32), CameraSession2.CString(mail, 36, 32), CameraSession2.CString(mail, 68, 32), CameraSession2.CString(mail, 100, 34), CameraSession2.CString(mail, 134, 34));

    /// <summary>A null value leaves that field as read.</summary>
    public static void A(byte[] mail, string? server, int? port, string? user, string? secret, string? sender, string? receiver)
    {
        if (server != null) PutText(mail, 0, 32, server);
        if (port is int value) CameraSession2.StoreInt(mail, 32, value);
        if (user != null) PutText(mail, 36, 32, user);
        if (secret != null) PutText(mail, 68, 32, secret);
        if (sender != null) PutText(mail, 100, 34, sender);
        if (receiver != null) PutText(mail, 134, 34, receiver);
    }

    /// <summary>Channel parameter block: size 12, the parameter kind, then its value at 8.</summary>
    public static byte[] BuildParamBuffer(int kind, int value)
    {
        byte[] block = new byte[12];
        CameraSession2.StoreInt(block, 0, block.Length);
        CameraSession2.StoreInt(block, 4, kind);
        CameraSession2.StoreInt(block, 8, value);
        return block;
    }

    /// <summary>Cover area: four ints (left, top, right, bottom).</summary>
    public static byte[] A(int left, int top, int right, int bottom)
    {
        byte[] area = new byte[16];
        CameraSession2.StoreInt(area, 0, left);
        CameraSession2.StoreInt(area, 4, top);
        CameraSession2.StoreInt(area, 8, right);
        CameraSession2.StoreInt(area, 12, bottom);
        return area;
    }

    public static int[] ReadInts(byte[] block)
    {
        int[] values = new int[block.Length / 4];
        for (int index = 0; index < values.Length; index++)
            values[index] = Int(block, index * 4);
        return values;
    }

    /// <summary>Video parameters: four ints, two bytes reserved (18 bytes).</summary>
    public static (int, int, int, int) ParseVideoParams(byte[] video) => (Int(video, 0), Int(video, 4), Int(video, 8), Int(video, 12));

    public static void A(byte[] video, int first, int second, int third, int fourth)
    {
        CameraSession2.StoreInt(video, 0, first);
        CameraSession2.StoreInt(video, 4, second);
        CameraSession2.StoreInt(video, 8, third);
        CameraSession2.StoreInt(video, 12, fourth);
    }

    /// <summary>Sets or clears the channel's bit in a link-record mask; other channels keep theirs.</summary>
    public static int A(int mask, int channel, bool enabled) => enabled ? mask | (1 << channel) : mask & ~(1 << channel);

    public static bool IsBitSet(int mask, int channel) => (mask >> channel & 1) == 1;

    /// <summary>Storage mapping (304 bytes): state, address, share, user, password (64 bytes each).</summary>
    public static byte[] A(string address, string share, string user, string password)
    {
        byte[] store = new byte[304];
        CameraSession2.StoreInt(store, 0, 1);
        PutText(store, 4, 64, address);
        PutText(store, 68, 64, share);
        PutText(store, 132, 64, user);
        PutText(store, 196, 64, password);
        return store;
    }

    public static (string, string, string, string, int) ParseStoreDevice(byte[] store)
        => (CameraSession2.CString(store, 4, 64), CameraSession2.CString(store, 68, 64), CameraSession2.CString(store, 132, 64), CameraSession2.CString(store, 196, 64), Int(store, 0));

    /// <summary>Schedule entries are short texts in 10-byte native buffers.</summary>
    public static void A(byte[] data, int offset, string text) => PutText(data, offset, data.Length - offset, text);

    public static string DecodeString(byte[] data, int offset) => CameraSession2.CString(data, offset, data.Length - offset);
}
