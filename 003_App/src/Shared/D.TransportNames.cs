using CaltaRio.Core;
using Devices;

namespace D;

/// <summary>Names and traits of the camera transports (001's TransportInfo).</summary>
internal static class TransportNames
{
    public static string GetName(CameraTransport transport) => TransportInfo.GetTransportName(transport);

    /// <summary>True for a device that takes one login at a time, so a worker must log out before the next logs in.</summary>
    public static bool IsXmeyeTransport(CameraTransport transport) => TransportInfo.IsXmeyeTransport(transport);
}
