namespace Attendance;

/// <summary>
/// Confirms an identity for a tracked face only after the same identity was matched on
/// <see cref="RequiredMatches"/> consecutive attempts for that track.
/// </summary>
public sealed class IdentityConfirmer
{
    public const int RequiredMatches = 2;

    private readonly Dictionary<int, (string Identity, int Count)> _streaks = new();

    public bool Confirm(int trackId, string identity)
    {
        // A different identity restarts the count at 1. So A,A confirms, but A,B,A does not.
        int count = _streaks.TryGetValue(trackId, out var streak) && streak.Identity == identity ? streak.Count + 1 : 1;
        _streaks[trackId] = (identity, count);
        return count >= RequiredMatches;
    }

    /// <summary>
    /// Entries are only ever removed here.
    /// </summary>
    public void Forget(int trackId)
    {
        _streaks.Remove(trackId);
    }
}
