namespace CaltaRio.Sdk;

/// <summary>GetDeviceInfoJson from the platform application block: the serial and whether the application runs.</summary>
internal static class StatusCodec
{
    internal sealed record PlatformState(string Serial, bool? Enabled);

    public static PlatformState A(string serial, byte[]? block)
        => new(serial, block == null ? null : RunStateCodec.A(block, Resources.Messages.ME())?.Running);
}
