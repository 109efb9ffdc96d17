using System.Diagnostics;
using System.IO;
using Localization;

namespace Support;

/// <summary>
/// Out-of-band diagnostics: a no-op unless an environment variable names a trace file.
/// Each call writes and closes the file, so a line that lands is on disk even when the
/// process then vanishes.
/// </summary>
internal static class TraceLog
{
    /// <summary>
    /// Where the trace goes; nothing is written unless the variable names a file.
    /// </summary>
    private static readonly string? TracePath = Environment.GetEnvironmentVariable(StringTable.aGR()) is { Length: > 0 } path ? path : null;

    /// <summary>
    /// The process start, so each line carries the milliseconds elapsed since then.
    /// </summary>
    private static readonly DateTime ProcessStart = Process.GetCurrentProcess().StartTime;

    /// <summary>
    /// Appends one millisecond-stamped line; a no-op unless a file was named.
    /// </summary>
    public static void Write(string message)
    {
        if (TracePath is null)
        {
            return;
        }

        // Only IO failures are swallowed; tracing must never break the caller.
        try
        {
            // The elapsed time is right-aligned to seven characters with no decimals, so 1234.6 ms
            // prints as "   1235ms".
            File.AppendAllText(TracePath, $"{(DateTime.Now - ProcessStart).TotalMilliseconds,7:0}ms {message}{Environment.NewLine}");
        }
        catch (IOException)
        {
        }
    }
}
