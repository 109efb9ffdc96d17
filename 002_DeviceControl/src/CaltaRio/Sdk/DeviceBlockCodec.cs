using Display;

namespace CaltaRio.Sdk;

/// <summary>
/// CameraSession2's names for the display output blocks (mode list, command 184, and a slot's mode,
/// command 183); the layouts are Display.ResponseParser's.
/// </summary>
internal static class DeviceBlockCodec
{
    public static (int Id, string Name, IReadOnlyList<string> Modes) A(byte[] table) => ResponseParser.ParseDeviceList(table);

    public static PortLayout A(byte[] table, byte[] slot) => ResponseParser.ParseDevice(table, slot);

    public static DisplayMode? a(byte[] slot) => ResponseParser.ParseModeFromBytes(slot);

    public static int B(byte[] slot) => ResponseParser.ReadSequence(slot);

    public static string? A(IReadOnlyList<string> options, DisplayMode value) => ResponseParser.FindMatchingEntry(options, value);

    public static byte[] A(int slot, int sequence, string mode) => ResponseParser.BuildRecord(slot, sequence, mode);
}
