namespace Display;

/// <summary>
/// Polls a condition until it reports the expected value or the timeout runs out.
/// </summary>
public static class PollHelper
{
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);
    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);

    /// <summary>
    /// The probe runs before the timeout check, so at least one probe always happens. A null result
    /// never equals expected. The last wait is shortened, so an elapsed time of 14.4 s waits 0.6 s.
    /// </summary>
    public static bool WaitUntil(Func<bool?> probe, bool expected, Action<TimeSpan> wait, Func<TimeSpan> elapsed)
    {
        while (true)
        {
            if (probe() == expected)
            {
                return true;
            }

            var remaining = Timeout - elapsed();
            if (remaining <= TimeSpan.Zero)
            {
                return false;
            }

            wait(remaining < PollInterval ? remaining : PollInterval);
        }
    }
}
