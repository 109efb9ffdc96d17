using CaltaRio.Core;

namespace D;

public static class SlotWriter
{
    /// <summary>Checks a device before a recorder of the given transport writes it to a slot: Devices.TransportRouter's check.</summary>
    public static void A(CameraTransport transport, ScheduleMode mode) => Devices.TransportRouter.ValidateEndpoint(transport, mode.Endpoint());
}
