namespace CaltaRio.Sdk;

/// <summary>GetDeviceInfoJson from the platform application table: Display.DeviceStatusFactory's entry.</summary>
internal static class StatusCodec
{
    public static App.Devices.DeviceConfig CreateDeviceStatus(string serial, byte[]? block) => Display.DeviceStatusFactory.CreateDeviceStatus(serial, block);
}
