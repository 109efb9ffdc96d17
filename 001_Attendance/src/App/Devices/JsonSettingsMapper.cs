/*
 * Reads two JSON responses into a DeviceConfig with no server, stream encryption or code. It also
 * returns a changed copy of a JSON response with its enable flag set.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;

namespace App.Devices;

public static class JsonSettingsMapper
{
    public static DeviceConfig ParseDeviceConfig(string subSerial, System.Text.Json.Nodes.JsonNode? table, System.Text.Json.Nodes.JsonNode? turn)
    {
        // A table given as an array contributes only its first element.
        var node = (table is JsonArray jsonArray ? (jsonArray.FirstOrDefault()) : table);
        bool? enabled = ((node?[Resources.Messages.OM()] is JsonValue jsonValue && jsonValue.TryGetValue<bool>(out bool value)) ? new bool?(value) : null);
        JsonObject? obj = turn?[Resources.Messages.Om()] as JsonObject;
        // The nested value under turn falls back to a second key, and an empty result makes flag
        // null.
        string text = (obj?[Resources.Messages.Om()] ?? obj?[Resources.Messages.ON()])?.ToString() ?? Resources.Messages.aW();
        bool? flag = ((text.Length != 0) ? new bool?(text.Equals(Resources.Messages.On(), StringComparison.OrdinalIgnoreCase)) : null);
        // The table's boolean wins over the turn value, and only true counts as enabled.
        bool? enabled2 = enabled ?? flag;
        bool pinLocked = enabled2 == true;
        return new DeviceConfig(Resources.Messages.OO(), subSerial, pinLocked, enabled.HasValue, pinLocked ? flag : null, pinLocked ? (flag.HasValue ? (flag == true ? Resources.Messages.Oc() : Resources.Messages.Ob()) : Resources.Messages.BS()) : Resources.Messages.OD(), Resources.Messages.aW(), null, false, 0, 0);
    }

    public static System.Text.Json.Nodes.JsonNode? SetEnabledFlag(System.Text.Json.Nodes.JsonNode? current, bool enabled)
    {
        // Works on a deep clone, so current is left unchanged; a target that is not an object
        // throws.
        var val = current!.DeepClone();
        var obj = ((val is JsonArray jsonArray ? (jsonArray.FirstOrDefault()) : val) as JsonObject) ?? throw new InvalidOperationException(Resources.Messages.Oo());
        obj[Resources.Messages.OM()] = enabled;
        return val;
    }
}
