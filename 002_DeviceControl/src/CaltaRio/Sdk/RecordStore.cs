using System.Text;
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

    private static string Text(byte[] block, int offset, int length)
    {
        int end = Array.IndexOf(block, (byte)0, offset, length);
        return Encoding.UTF8.GetString(block, offset, (end < 0 ? offset + length : end) - offset).Trim();
    }

    private static void PutText(byte[] block, int offset, int length, string text)
    {
        Array.Clear(block, offset, length);
        ByteHelpers.TruncateUtf8(text.Trim(), length - 1).CopyTo(block, offset);
    }

    private static void Put(byte[] block, int offset, int value) => BitConverter.GetBytes(value).CopyTo(block, offset);

    /// <summary>True when a remote device is set on the slot.</summary>
    public static bool A(byte[] block) => BitConverter.ToInt32(block, InUse) != 0;

    /// <summary>Clears the slot: the flag and every field after it.</summary>
    public static void a(byte[] block) => Array.Clear(block, InUse, block.Length - InUse);

    public static void A(byte[] block, ScheduleMode mode)
    {
        Put(block, InUse, mode.IsEnabled ? 1 : 0);
        Put(block, Port, mode.Port);
        Put(block, RemoteChannel, mode.RemoteChannel);
        Put(block, StreamType, mode.StreamType);
        Put(block, Custom, mode.Custom);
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
        Put(copy, 0, index);
        A(copy, password);
        return copy;
    }

    /// <summary>The slot's device; the name stored in the block wins over the channel name.</summary>
    public static RecordEntry A(int slot, byte[] block, string channelName, bool? enabled)
    {
        string name = Text(block, Name, AddressField);
        return new RecordEntry(slot, name.Length > 0 ? name : channelName, Text(block, Address, AddressField), Text(block, Password, ShortField), enabled ?? A(block));
    }
}
