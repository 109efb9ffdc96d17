using Display;

namespace CaltaRio.Sdk;

/// <summary>
/// CameraSession2's names for the display output blocks (mode list, command 184, and a slot's mode,
/// command 183); the layouts are Display.ResponseParser's.
/// </summary>
internal static class DeviceBlockCodec
{
    public static (int Id, string Name, IReadOnlyList<string> Modes) ParseDeviceList(byte[] table) => ResponseParser.ParseDeviceList(table);

    public static PortLayout ParseDevice(byte[] table, byte[] slot) => ResponseParser.ParseDevice(table, slot);

    public static DisplayMode? ParseModeFromBytes(byte[] slot) => ResponseParser.ParseModeFromBytes(slot);

    public static int ReadSequence(byte[] slot) => ResponseParser.ReadSequence(slot);

    public static string? FindMatchingEntry(IReadOnlyList<string> options, DisplayMode value) => ResponseParser.FindMatchingEntry(options, value);

    public static byte[] BuildRecord(int slot, int sequence, string mode) => ResponseParser.BuildRecord(slot, sequence, mode);
}
