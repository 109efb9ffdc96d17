using System.Text.Json.Nodes;
using Resources;

namespace D;

/// <summary>Edits of the remote-channel entries of a recorder's JSON interface (one object per slot, 0-based index).</summary>
public static class JsonFallback
{
    /// <summary>The slot entries of the channel list.</summary>
    public static IEnumerable<JsonObject> A(JsonArray? channels) => channels?.OfType<JsonObject>() ?? [];

    /// <summary>The slot's entry pointing at the given device (a new entry when the slot had none).</summary>
    public static JsonObject a(JsonObject? current, ScheduleMode mode)
    {
        JsonObject entry = Copy(current, mode.Slot);
        entry[Messages.Do()] = mode.Name.Trim();
        entry[Messages.RemoteAddress()] = mode.Address.Trim();
        entry[Messages.RemotePort()] = mode.Port;
        entry[Messages.RemoteUser()] = mode.User;
        entry[Messages.pM()] = mode.Password;
        entry[Messages.RemoteProtocol()] = mode.Protocol;
        entry[Messages.RemoteChannel()] = mode.RemoteChannel;
        entry[Messages.RemoteEnable()] = mode.IsEnabled;
        return entry;
    }

    /// <summary>The slot's entry with a new password for its device.</summary>
    public static JsonObject a(JsonObject current, string password)
    {
        JsonObject entry = (JsonObject)current.DeepClone();
        entry[Messages.pM()] = password;
        return entry;
    }

    /// <summary>The slot's entry with its device taken off (disabled, no address).</summary>
    public static JsonObject a(JsonObject current)
    {
        JsonObject entry = (JsonObject)current.DeepClone();
        entry[Messages.RemoteAddress()] = string.Empty;
        entry[Messages.RemoteEnable()] = false;
        return entry;
    }

    private static JsonObject Copy(JsonObject? current, int slot)
        => current?.DeepClone() as JsonObject ?? new JsonObject { [Messages.ke()] = slot - 1 };
}
