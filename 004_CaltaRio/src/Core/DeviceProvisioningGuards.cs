/*
 * Checks and expands IPv4 input for LAN provisioning, and compares discovered devices by MAC. IPv4
 * parses strict dotted quads into big-endian numbers, and Mask and Addresses build on it. Bad
 * input throws ArgumentException.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace CaltaRio.Core;

public static class DeviceProvisioningGuards
{
    public static string Mac(string value)
        => new(value.Where(Uri.IsHexDigit).Select(char.ToUpperInvariant).ToArray());

    public static bool SameDevice(DiscoveredDevice left, DiscoveredDevice right)
    {
        var leftMac = Mac(left.MacAddress);
        // A MAC must have 12 digits and not be all zeros or all F; without one, two devices never
        // count as the same.
        return leftMac.Length == 12 && leftMac is not "000000000000" and not "FFFFFFFFFFFF" && leftMac == Mac(right.MacAddress);
    }

    public static uint IPv4(string text)
    {
        // The dot count rejects short forms that TryParse accepts, such as "10.1".
        if (!IPAddress.TryParse(text, out var address) || address.AddressFamily != AddressFamily.InterNetwork || text.Split('.').Length != 4)
            throw new ArgumentException("Nhập địa chỉ IPv4 gồm bốn phần, ví dụ 192.168.1.10.");
        return BinaryPrimitives.ReadUInt32BigEndian(address.GetAddressBytes());
    }

    public static uint Mask(string text)
    {
        var mask = IPv4(text);
        var wildcard = ~mask;
        if (mask == 0 || wildcard < 3 || (wildcard & wildcard + 1) != 0)
            throw new ArgumentException("Subnet mask không hợp lệ cho thiết bị LAN.");
        return mask;
    }

    public static IReadOnlyList<string> Addresses(string first, string mask, int count)
    {
        var start = IPv4(first);
        var subnet = Mask(mask);
        var network = start & subnet;
        var broadcast = network | ~subnet;
        if (count < 1 || start == network || (ulong)start + (uint)count - 1 >= broadcast || start >> 24 is >= 224 or 0 or 127)
            throw new ArgumentException("Dải IP vượt subnet hoặc chứa địa chỉ mạng/broadcast. Chọn lại IP đầu.");
        return Enumerable.Range(0, count).Select(i =>
        {
            var bytes = new byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(bytes, start + (uint)i);
            return new IPAddress(bytes).ToString();
        }).ToArray();
    }
}
