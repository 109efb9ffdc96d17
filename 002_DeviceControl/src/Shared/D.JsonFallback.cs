using System.Text.Json.Nodes;
using Devices;

namespace D;

/// <summary>
/// Edits of the remote-channel entries of a recorder's JSON interface as the device sessions name
/// them: each member is the one of Devices.CameraJsonConfig (001) with the same parameters.
/// </summary>
public static class JsonFallback
{
    public static JsonObject UpsertDevice(JsonObject? current, ScheduleMode mode) => CameraJsonConfig.UpsertDevice(current, mode.Endpoint);
}
