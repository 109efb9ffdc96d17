using System.Net;
using CaltaRio.Core;

namespace D;

public static class SlotWriter
{
    /// <summary>
    /// Checks a device before a recorder of the given transport writes it to a slot: a slot from 1,
    /// a host name or IPv4 address, a port 1 to 65535 and a password.
    /// </summary>
    public static void A(CameraTransport transport, ScheduleMode mode)
    {
        if (!Enum.IsDefined(transport) || mode.Slot < 1 || Uri.CheckHostName(mode.Address.Trim()) is UriHostNameType.Unknown or UriHostNameType.IPv6
            || mode.Port is < 1 or > 65535 || mode.Password.Length == 0)
            throw new ArgumentException(null, nameof(mode));
    }
}
