using Display;

namespace CaltaRio.Sdk;

/// <summary>
/// CameraSession2's names for the fixed-layout blocks it exchanges with NVSSDK.dll; the layouts are
/// Display.ByteLayout's.
/// </summary>
internal static class PortFinder
{
    /// <summary>Device id block (command 238).</summary>
    public static byte[] A(string id) => ByteLayout.BuildHeader(id);

    /// <summary>Identity block (command 7).</summary>
    public static (int, byte, int) ParseIdentity(byte[] block) => ByteLayout.ReadIntByteInt(block);

    public static void A(byte[] block, int first, byte kind, int last) => ByteLayout.WriteIntByteInt(block, first, kind, last);

    /// <summary>Command 12 block.</summary>
    public static (int, int, int, int) ParseQuad(byte[] block) => ByteLayout.ReadQuadInts(block);

    public static void A(byte[] block, int first, int second, int third) => ByteLayout.WriteTripleInts(block, first, second, third);

    /// <summary>Mail block (168 bytes).</summary>
    public static (string, int, string, string, string, string) ParseEmailSettings(byte[] mail) => ByteLayout.ReadTextRecord(mail);

    /// <summary>A null value leaves that field as read.</summary>
    public static void A(byte[] mail, string? server, int? port, string? user, string? secret, string? sender, string? receiver)
        => ByteLayout.WriteTextRecord(mail, server!, port, user!, secret!, sender!, receiver!);

    /// <summary>Channel parameter block (12 bytes).</summary>
    public static byte[] BuildParamBuffer(int kind, int value) => ByteLayout.BuildPairRecord(kind, value);

    /// <summary>Cover area (16 bytes).</summary>
    public static byte[] A(int left, int top, int right, int bottom) => ByteLayout.BuildQuadRecord(left, top, right, bottom);

    public static int[] ReadInts(byte[] block) => ByteLayout.ReadIntArray(block);

    /// <summary>Video parameters (18 bytes).</summary>
    public static (int, int, int, int) ParseVideoParams(byte[] video) => ByteLayout.ReadUShortQuad(video);

    public static void A(byte[] video, int first, int second, int third, int fourth) => ByteLayout.WriteUShortQuad(video, first, second, third, fourth);

    /// <summary>Sets or clears the channel's bit in a link-record mask.</summary>
    public static int A(int mask, int channel, bool enabled) => ByteLayout.SetBit(mask, channel, enabled);

    public static bool IsBitSet(int mask, int channel) => ByteLayout.IsBitSet(mask, channel);

    /// <summary>Storage mapping (304 bytes).</summary>
    public static byte[] A(string address, string share, string user, string password) => ByteLayout.BuildLongTextRecord(address, share, user, password);

    public static (string, string, string, string, int) ParseStoreDevice(byte[] store) => ByteLayout.ReadLongTextRecord(store);

    /// <summary>Schedule entries: time windows in 10-byte native buffers.</summary>
    public static void A(byte[] data, int offset, string text) => ByteLayout.WriteTimeWindow(data, offset, text);

    public static string DecodeString(byte[] data, int offset) => ByteLayout.FormatTimeWindow(data, offset);
}
