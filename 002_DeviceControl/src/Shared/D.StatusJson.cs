namespace D;

public static class StatusJson
{
    /// <summary>What a back end offers for device overlays and alarms (GetDeviceStatusJson).</summary>
    public sealed record ProtocolOptions(bool RedAlarmConfigurable, bool AlarmToneEnabled, string Message, bool BlindEnabled);
}
