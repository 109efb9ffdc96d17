using System;

namespace App.Licensing;

internal static class RecordingService
{
    /// <summary>
    /// Fixed twenty-second limit held for recording playback.
    /// </summary>
    private static readonly TimeSpan PlaybackTimeout = TimeSpan.FromSeconds(20);
}
