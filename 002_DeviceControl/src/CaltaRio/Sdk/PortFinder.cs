using Display;

namespace CaltaRio.Sdk;

/// <summary>
/// CameraSession2's names for the fixed-layout blocks it exchanges with NVSSDK.dll; the layouts are
/// Display.ByteLayout's.
/// </summary>
internal static class PortFinder
{
    /// <summary>Identity block (command 7).</summary>
    public static (int, byte, int) ParseIdentity(byte[] block) => ByteLayout.ReadIntByteInt(block);

    /// <summary>Command 12 block.</summary>
    public static (int, int, int, int) ParseQuad(byte[] block) => ByteLayout.ReadQuadInts(block);

    /// <summary>Mail block (168 bytes).</summary>
    public static (string, int, string, string, string, string) ParseEmailSettings(byte[] mail) => ByteLayout.ReadTextRecord(mail);

    /// <summary>A null value leaves that field as read.</summary>
    public static void WriteEmailSettings(byte[] mail, string? server, int? port, string? user, string? secret, string? sender, string? receiver)
        => ByteLayout.WriteTextRecord(mail, server!, port, user!, secret!, sender!, receiver!);

    /// <summary>Channel parameter block (12 bytes).</summary>
    public static byte[] BuildParamBuffer(int kind, int value) => ByteLayout.BuildPairRecord(kind, value);

    public static int[] ReadInts(byte[] block) => ByteLayout.ReadIntArray(block);

    /// <summary>Video parameters (18 bytes).</summary>
    public static (int, int, int, int) ParseVideoParams(byte[] video) => ByteLayout.ReadUShortQuad(video);

    public static bool IsBitSet(int mask, int channel) => ByteLayout.IsBitSet(mask, channel);

    /// <summary>Storage mapping (304 bytes).</summary>
    public static (string, string, string, string, int) ParseStoreDevice(byte[] store) => ByteLayout.ReadLongTextRecord(store);

    /// <summary>Schedule entries: time windows in 10-byte native buffers.</summary>
    public static string DecodeString(byte[] data, int offset) => ByteLayout.FormatTimeWindow(data, offset);
}
