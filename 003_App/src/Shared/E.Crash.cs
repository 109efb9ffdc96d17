using System;
using System.Diagnostics;
using System.IO;

namespace E;

/// <summary>
/// The last-resort record of an unhandled exception: appended at once to a log in the temp folder,
/// so it is on disk even when the process ends right after, or before the data root is known.
/// </summary>
internal static class Crash
{
    private static readonly object Sync = new();

    private static readonly string LogPath = Path.Combine(Path.GetTempPath(), Process.GetCurrentProcess().ProcessName + "-crash.log");

    public static void Write(string source, Exception exception)
    {
        try
        {
            lock (Sync)
            {
                File.AppendAllText(LogPath, $"{DateTime.Now:O} {source}{Environment.NewLine}{exception}{Environment.NewLine}{Environment.NewLine}");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
