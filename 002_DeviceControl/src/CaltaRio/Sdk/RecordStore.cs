using D;

namespace CaltaRio.Sdk;

/// <summary>
/// The digital-channel block of a recorder slot (872 bytes, GetDigitalChannelConfig command 0):
/// slot index, in-use flag, port, remote channel, stream type, custom value, then text fields.
/// </summary>
internal static class RecordStore
{
    private const int InUse = 4, Port = 8, RemoteChannel = 12, StreamType = 16, Custom = 20;
    private const int Address = 24, User = 88, Password = 120, Name = 152, Protocol = 216, ProtocolName = 248, MainPath = 280, SubPath = 576;
    private const int ShortField = 32, AddressField = 64, PathField = 296;

    private static void PutText(byte[] block, int offset, int length, string text)
    {
        Array.Clear(block, offset, length);
        ByteHelpers.TruncateUtf8(text.Trim(), length - 1).CopyTo(block, offset);
    }

    /// <summary>True when a remote device is set on the slot.</summary>
    public static bool A(byte[] block) => BitConverter.ToInt32(block, InUse) != 0;

    /// <summary>Clears the slot: the flag and every field after it.</summary>
    public static void a(byte[] block) => Array.Clear(block, InUse, block.Length - InUse);

    public static void A(byte[] block, ScheduleMode mode)
    {
        CameraSession2.StoreInt(block, InUse, mode.IsEnabled ? 1 : 0);
        CameraSession2.StoreInt(block, Port, mode.Port);
        CameraSession2.StoreInt(block, RemoteChannel, mode.RemoteChannel);
        CameraSession2.StoreInt(block, StreamType, mode.StreamType);
        CameraSession2.StoreInt(block, Custom, mode.Custom);
        PutText(block, Address, AddressField, mode.Address);
        PutText(block, User, ShortField, mode.User);
        PutText(block, Password, ShortField, mode.Password);
        PutText(block, Name, AddressField, mode.Name);
        PutText(block, Protocol, ShortField, mode.Protocol);
        PutText(block, ProtocolName, ShortField, mode.ProtocolName);
        PutText(block, MainPath, PathField, mode.MainPath);
        PutText(block, SubPath, PathField, mode.SubPath);
    }

    public static void A(byte[] block, string password) => PutText(block, Password, ShortField, password);

    /// <summary>A copy of the block for another slot (index stamped at 0), with the password given.</summary>
    public static byte[] A(byte[] block, int index, string password)
    {
        byte[] copy = (byte[])block.Clone();
        CameraSession2.StoreInt(copy, 0, index);
        A(copy, password);
        return copy;
    }

    /// <summary>The slot's device; the name stored in the block wins over the channel name.</summary>
    public static RecordEntry A(int slot, byte[] block, string channelName, bool? enabled)
    {
        string name = CameraSession2.CString(block, Name, AddressField);
        return new RecordEntry(slot, name.Length > 0 ? name : channelName, CameraSession2.CString(block, Address, AddressField), CameraSession2.CString(block, Password, ShortField), enabled ?? A(block));
    }
}
