namespace Attendance;

public sealed partial record DailyAttendance
{
    /// <summary>The person punched in the day's window.</summary>
    public bool Present => Punches > 0;
}
