/*
 * Measures a group of tiles in three stages and returns an anonymous object for JSON output. It
 * polls every 100 ms for the first and the last tile to start playing, then waits 5 s. It then
 * samples displayed-frame counts, system CPU and CPU of matching processes before and after a 10 s
 * wait. Times are read from the caller's stopwatch.
 */
using System.Diagnostics;
using System.Globalization;
using Localization;
using Playback;

namespace CaltaRio.App;

public partial class MainWindow
{
    private async Task<object> MeasureTilesAsync(CameraTile[] tiles, Stopwatch sw, string transport)
    {
        // Wait for every stream to be actually rendering before measuring — otherwise a slow-to-open
        // stream would be phase-shifted within the 10 s sampling window and under-reported.
        double first = -1, all = -1;
        // Polling stops once all tiles play or the stopwatch passes 60 s; unreached times stay -1,
        // and an empty array always runs to 60 s.
        while (sw.Elapsed < TimeSpan.FromSeconds(60) && all < 0)
        {
            var playing = tiles.Count(t => t.Player?.IsPlaying == true);
            if (playing > 0 && first < 0) first = sw.Elapsed.TotalSeconds;
            if (tiles.Length > 0 && playing == tiles.Length) all = sw.Elapsed.TotalSeconds;
            await Task.Delay(100);
        }
        await Task.Delay(5_000);

        // Sample after the window is already rendering, over a 10-second window.
        var baselineFrames = tiles.Select(t => (long)(t.Player?.Media?.Statistics.DisplayedPictures ?? 0)).ToArray();
        GetSystemTimes(out var idle0, out var kernel0, out var user0);
        var baselineProcesses = FindMatchingProcesses();
        await Task.Delay(10_000);
        GetSystemTimes(out var idle1, out var kernel1, out var user1);
        var processes = FindMatchingProcesses();
        var frames = tiles.Select(t => (long)(t.Player?.Media?.Statistics.DisplayedPictures ?? 0)).ToArray();

        var totalTicks = kernel1 - kernel0 + (user1 - user0);
        // Busy share of kernel plus user ticks, e.g. 1000 ticks with 750 idle gives 25.0.
        var systemCpu = totalTicks > 0 ? Math.Round(100d * (totalTicks - (idle1 - idle0)) / totalTicks, 1) : 0d;
        // Only processes present in both snapshots count; e.g. 4000 ms CPU on 8 cores is 4000 /
        // 80000 × 100 = 5.0.
        var processCpu = Math.Round(processes.Sum(p =>
        {
            var before = baselineProcesses.FirstOrDefault(b => b.Id == p.Id);
            return before is null ? 0d : p.CpuMs - before.CpuMs;
        }) / (10_000d * Environment.ProcessorCount) * 100d, 1);
        // Frames each tile displayed during the window, in tile order.
        var nativeShare = string.Join(StringTable.Mg(),
            frames.Select((f, i) => (f - baselineFrames[i]).ToString(CultureInfo.InvariantCulture)));

        return new { streams = tiles.Length, first = Math.Round(first, 1), all = Math.Round(all, 1), nativeShare, wPercent = systemCpu, nPercent = processCpu, nike = transport };
    }
}
