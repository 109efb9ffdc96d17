using System.Runtime.InteropServices;

namespace DeviceControl;

/// <summary>
/// A device clock time as the recorder SDK passes it: six 32-bit fields, year to second (24 bytes),
/// with no time zone.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct TimeFields
{
    public uint Year;
    public uint Month;
    public uint Day;
    public uint Hour;
    public uint Minute;
    public uint Second;

    public static TimeFields FromDateTime(DateTime time) => new()
    {
        Year = (uint)time.Year, Month = (uint)time.Month, Day = (uint)time.Day,
        Hour = (uint)time.Hour, Minute = (uint)time.Minute, Second = (uint)time.Second,
    };

    /// <summary>False for fields that are no calendar time (an unset or garbled answer).</summary>
    public readonly bool TryToDateTime(out DateTime time)
    {
        time = default;
        if (Year is < 1 or > 9999 || Month is < 1 or > 12 || Day < 1 || Day > DateTime.DaysInMonth((int)Year, (int)Month)
            || Hour > 23 || Minute > 59 || Second > 59)
            return false;
        time = new DateTime((int)Year, (int)Month, (int)Day, (int)Hour, (int)Minute, (int)Second);
        return true;
    }
}
