using Resources;

namespace C;

public static class AccessFactory
{
    /// <summary>The right of a device right name: "Kind_N" covers channel N, any other name the whole device.</summary>
    public static ChannelInfo FromRightName(string name, bool granted)
    {
        int channel = KeyClassifier.Channel(name);
        return new ChannelInfo(name, channel > 0 ? Messages.DN() : Messages.U(), granted, channel, KeyClassifier.Kind(name));
    }
}
