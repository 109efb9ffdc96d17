using CaltaRio.Core;
using Devices;

namespace D;

public static class SlotWriter
{
    /// <summary>Checks a device before a recorder of the given transport writes it to a slot: Devices.TransportRouter.ValidateEndpoint (001).</summary>
    public static void ValidateEndpoint(CameraTransport transport, ScheduleMode mode) => TransportRouter.ValidateEndpoint(transport, mode.Endpoint);
}
