using System;
using System.Runtime.InteropServices;

namespace DeviceControl;

/// <summary>
/// The compact clock time of the newer playback seek command (12 bytes): year as 16 bits, month
/// to second as bytes, milliseconds, and the zone offset the time is in.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct PackedDateTime
{
    public ushort Year;
    public byte Month;
    public byte Day;
    public byte Hour;
    public byte Minute;
    public byte Second;
    public byte HasZone;
    public ushort Millisecond;
    public sbyte ZoneHours;
    public sbyte ZoneMinutes;

    /// <summary>A local time without zone (HasZone 0), as the device clock reads it.</summary>
    public static PackedDateTime FromDateTime(DateTime time) => new()
    {
        Year = (ushort)time.Year, Month = (byte)time.Month, Day = (byte)time.Day,
        Hour = (byte)time.Hour, Minute = (byte)time.Minute, Second = (byte)time.Second,
        Millisecond = (ushort)time.Millisecond,
    };
}
