/*
 * Collects per-run timings under one lock: Record adds lifetime totals and queues recent runs, and
 * GetSnapshot prunes the queue and derives rates, averages, a 95th percentile and a busy share
 * from it.
 */
namespace App.Cameras
{
    internal sealed class RunStatistics
    {
        public static readonly TimeSpan window = TimeSpan.FromMinutes(1);

        private readonly object sync = new();
        private readonly Queue<(DateTime At, double Prepare, double Infer, double Decode, double Wait)> recent = new();
        private long runCount;
        private double totalSum;
        private double fastest = double.MaxValue;
        private double slowest;
        private DateTime since = DateTime.Now;

        public DateTime Since
        {
            get => since;
            private set => since = value;
        }

        public void Record(double prepare, double infer, double decode, double wait)
        {
            lock (sync)
            {
                DateTime now = DateTime.UtcNow;
                // The total counts only prepare, infer and decode, so waiting time never affects
                // the average, fastest or slowest values.
                double total = prepare + infer + decode;
                recent.Enqueue((now, prepare, infer, decode, wait));
                // Runs are queued in time order, so pruning from the front stops at the first run
                // still inside the window.
                while (recent.Count > 0 && now - recent.Peek().At > window)
                    recent.Dequeue();

                ++runCount;
                totalSum += total;
                fastest = Math.Min(fastest, total);
                slowest = Math.Max(slowest, total);
            }
        }

        public void Reset()
        {
            lock (sync)
            {
                recent.Clear();
                runCount = 0;
                totalSum = 0;
                fastest = double.MaxValue;
                slowest = 0;
                Since = DateTime.Now;
            }
        }

        public RunSnapshot GetSnapshot(TimeSpan? lookback = null)
        {
            lock (sync)
            {
                DateTime now = DateTime.UtcNow;
                TimeSpan range = lookback ?? window;
                // Pruning uses the fixed window rather than the lookback, so a lookback longer
                // than one minute still sees at most one minute of runs.
                while (recent.Count > 0 && now - recent.Peek().At > window)
                    recent.Dequeue();
                var runs = recent.Where(run => now - run.At <= range).ToArray();
                if (runs.Length == 0)
                {
                    // With no recent runs, only the lifetime figures are filled in, and fastest
                    // reads 0 rather than double.MaxValue when nothing was ever recorded.
                    return new(runCount, runCount > 0 ? totalSum / runCount : 0, runCount > 0 ? fastest : 0, slowest, 0, 0, 0, 0, 0, 0, 0, 0);
                }

                // Elapsed time is measured from the oldest kept run and clamped to between 1
                // second and the lookback, so 30 runs spread over 15 seconds give 2 per second.
                double seconds = Math.Clamp((now - runs[0].At).TotalSeconds, 1, range.TotalSeconds);
                // Sorting allows a nearest-rank percentile: with 20 totals, ceil(19) - 1 selects
                // index 18.
                double[] totals = runs.Select(static run => run.Prepare + run.Infer + run.Decode).Order().ToArray();
                // The busy share divides summed inference time by elapsed milliseconds and is
                // capped at 100, so 6000 ms over 10 seconds gives 60.
                return new(runCount, totalSum / runCount, fastest, slowest,
                    runs.Length / seconds,
                    totals.Average(),
                    totals[Math.Clamp((int)Math.Ceiling(totals.Length * 0.95) - 1, 0, totals.Length - 1)],
                    runs.Average(static run => run.Prepare),
                    runs.Average(static run => run.Infer),
                    runs.Average(static run => run.Decode),
                    runs.Average(static run => run.Wait),
                    Math.Min(100, runs.Sum(static run => run.Infer) / (seconds * 1000) * 100));
            }
        }

        public sealed record RunSnapshot(
            long Runs,
            double AverageAll,
            double Fastest,
            double Slowest,
            double PerSecond,
            double Average,
            double P95,
            double Prepare,
            double Infer,
            double Decode,
            double Wait,
            double BusyPercent);
    }
}

namespace App.Cameras
{
    internal static class FeatureFlags
    {
        public static readonly bool IsEnabled = true;
    }
}
