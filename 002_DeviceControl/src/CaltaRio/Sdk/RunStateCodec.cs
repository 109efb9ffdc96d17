using Display;

namespace CaltaRio.Sdk;

/// <summary>CameraSession2's names for the platform application table; the layout is Display.P2pChannels'.</summary>
internal static class RunStateCodec
{
    public static P2pChannels.ChannelInfo? FindChannelByName(byte[] block, string name) => P2pChannels.FindChannelByName(block, name);

    public static byte[] SetChannelRunning(byte[] block, int index, bool running) => P2pChannels.SetChannelRunning(block, index, running);
}
