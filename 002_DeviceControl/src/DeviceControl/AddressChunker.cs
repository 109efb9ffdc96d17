using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace DeviceControl;

/// <summary>The host addresses of a card's IPv4 network, in blocks a native unicast scan takes at once.</summary>
internal static class AddressChunker
{
    /// <summary>Networks wider than this prefix are scanned only in the /22 around the card's own address.</summary>
    private const int WidestPrefix = 22;

    /// <summary>The prefix length of a dotted mask (255.255.255.0 gives 24); 32 for a mask that is no address.</summary>
    internal static int PrefixLength(string mask)
    {
        if (!IPAddress.TryParse(mask, out IPAddress parsed)) return 32;
        uint bits = ToUInt(parsed);
        int prefix = 0;
        while (prefix < 32 && (bits & (0x80000000u >> prefix)) != 0) prefix++;
        return prefix;
    }

    /// <summary>Every host of the network but the network, broadcast and own address, <paramref name="size"/> at a time.</summary>
    internal static IEnumerable<IReadOnlyList<string>> HostChunks(string address, int prefix, int size)
    {
        if (!IPAddress.TryParse(address, out IPAddress own) || prefix >= 31) return [];
        prefix = Math.Max(prefix, WidestPrefix);
        uint self = ToUInt(own), mask = prefix == 0 ? 0u : uint.MaxValue << (32 - prefix);
        uint network = self & mask, broadcast = network | ~mask;
        var hosts = new List<string>();
        for (uint host = network + 1; host < broadcast; host++)
        {
            if (host != self) hosts.Add(new IPAddress(new[] { (byte)(host >> 24), (byte)(host >> 16), (byte)(host >> 8), (byte)host }).ToString());
        }
        return hosts.Chunk(Math.Max(1, size)).Select(chunk => (IReadOnlyList<string>)chunk).ToArray();
    }

    private static uint ToUInt(IPAddress address)
    {
        byte[] b = address.GetAddressBytes();
        return b.Length == 4 ? (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]) : 0u;
    }
}
