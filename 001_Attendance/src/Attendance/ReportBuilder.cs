/*
 * Turns a list of detections into a SummaryReport with ranked counts, an hourly histogram,
 * per-plate read summaries, an average stay and day and camera breakdowns, and builds charts and a
 * day baseline from (day, hour, kind, count) tuples. RankPlates over detections turns each
 * detection into one tuple with count 1. Those tuples feed SummarizeDays, which gives a 28-day
 * hourly baseline, a week-over-week change and per-kind daily rates, and the chart builders, where
 * BuildSeries picks the buckets and FillBuckets sums into them. DayWindow, HourAverager and
 * PreviousWindowFilter carry the window bounds read by the LINQ predicates, and DayCounts must be
 * filled before their readers run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

using Core;
using Messages = global::Resources.Messages;

namespace Attendance;

public static class ReportBuilder
{
    /// <summary>
    /// Days of history before the target day; SummarizeDays uses the same 28-day lookback as a
    /// literal.
    /// </summary>
    public const int HistoryDays = 28;

    /// <summary>
    /// Same threshold as the literal 3 in SummarizeDays: fewer distinct history days give an empty
    /// baseline.
    /// </summary>
    public const int MinimumDays = 3;
    public const int DaysPerWeek = 7;
    // -------------------- vehicle / LPR statistics --------------------
    public static SummaryReport BuildReport(
        IReadOnlyList<Detection2> aa, DateOnly ab, DateOnly ac, string ad,
        IReadOnlyList<Detection2> ae, DateTime af, TimeWindow? ag = null, IReadOnlyList<CountEntry>? counting = null)
    {
        // One slot per clock hour 0–23; every detection counts once, whatever its kind.
        int[] ah = new int[24];
        foreach (Detection2 am in aa)
        { ah[am.At.Hour]++; }

        // Only plate-kind reads with a non-blank plate are kept, grouped by
        // LabelFormatter.ToUpperAlphanumeric of the plate. Each group yields the text of its
        // newest read, the first valid class label, the visit count, the last-seen time, its stays
        // in time order and its most frequent non-empty code; ties in visits sort by plate
        // ordinally.
        List<PlateRead> ai = aa
            .Where(aj => aj.Kind == Messages.PlateKind() && (aj.Plate ?? Messages.Blank()).Length > 0)
            .GroupBy(ak => LabelFormatter.ToUpperAlphanumeric(ak.Plate))    // category partitioning by plate
            .Select(al => new PlateRead(
                al.OrderByDescending(ao => ao.At).First().Plate,
                al.Where(aq => aq.ClassId >= 0).Select(ar => DetectionClasses.GetLabel(ar.ClassId)).FirstOrDefault() ?? Messages.Blank(),
                al.Count(),
                al.Max(at => at.At).ToString(Messages.LastSeenFormat(), CultureInfo.InvariantCulture),
                string.Join(Messages.ListSeparator(), al.Where(aw => (aw.Stay ?? Messages.Blank()).Length > 0).OrderBy(av => av.At).Select(ay => ay.Stay)),
                al.Select(bb => PlateClassifier.ExtractCode(bb.Attributes))
                  .Where(bc => bc.Length > 0).GroupBy(bd => bd)
                  .OrderByDescending(bf => bf.Count()).Select(bg => bg.Key).FirstOrDefault() ?? Messages.Blank()))
            .OrderByDescending(bj => bj.Visits)
            .ThenBy(bk => bk.Plate, StringComparer.Ordinal)
            .ToList();

        // Stays that parse to zero seconds are dropped, so blank or unparseable stays do not pull
        // the average down; an empty list later gives a blank average.
        List<double> aj = aa.Where(bl => bl.Kind == Messages.PlateKind()).Select(bm => ParseDuration(bm.Stay ?? Messages.Blank()))
            .Where(bn => bn > 0).ToList();

        // Vehicle attributes are '|'-separated fields; the first field is kept only if it equals
        // one of the two make values, and any field containing the marker is cut just before it.
        List<string[]> ak = aa.Where(bo => bo.Kind == Messages.VehicleKind() && (bo.Attributes ?? Messages.Blank()).Length > 0)
            .Select(bp => bp.Attributes.Split('|')).ToList();

        // The day summary uses the second history list with the day after the report end as target
        // and the generation date as cutoff.
        SummaryReport cm = new SummaryReport(
            ab, ac, ad, af, aa,
            RankPlates(aa.Select(bq => AlertEvent.LocalizeKind(bq.Kind))),
            RankPlates(aa.Select(br => EnsureNumbered(br.CameraName, br.Channel))),
            RankPlates(aa.Where(ca => ca.ClassId >= 0).Select(cc => DetectionClasses.GetLabel(cc.ClassId))),
            RankPlates(aa.Select(bs => CounterStore.NormalizeDirection(bs.Direction ?? Messages.Blank()))),
            ah,
            ai,
            aj.Count == 0 ? Messages.Blank() : LabelFormatter.FormatDuration(TimeSpan.FromSeconds(aj.Average())),
            RankPlates(ak.Select(ce => ce[0] == Messages.FirstMake() || ce[0] == Messages.SecondMake() ? ce[0] : Messages.Blank())),
            RankPlates(ak.Select(cf =>
                cf.FirstOrDefault(ch => ch.Contains(Messages.gT(), StringComparison.Ordinal)) is { } cg ? cg[..cg.IndexOf(Messages.gT(), StringComparison.Ordinal)] : Messages.Blank())),
            BuildDaySummary(ae, ac.AddDays(1), DateOnly.FromDateTime(af)));

        // A missing window falls back to TimeWindow.Default.
        cm.Window = ag ?? TimeWindow.Default;
        // per-day and per-camera-kind breakdowns
        cm.ByDay = aa
            .GroupBy(cj => DateOnly.FromDateTime(cj.At))
            .OrderBy(ck => ck.Key)
            .Select(cl => new CountBucket(cl.Key.ToString(Messages.DayFormat(), CultureInfo.InvariantCulture), cl.Count())).ToList();
        // One entry per distinct camera, localized kind and class label triple, in GroupBy
        // first-seen order.
        cm.ByCameraKind = aa
            .GroupBy(cn => (EnsureNumbered(cn.CameraName, cn.Channel), AlertEvent.LocalizeKind(cn.Kind), cn.ClassId >= 0 ? DetectionClasses.GetLabel(cn.ClassId) : Messages.Blank()))
            .Select(g => new CameraKindCount(g.Key.Item1, g.Key.Item2, g.Key.Item3, g.Count())).ToList();
        cm.Counting = counting ?? Array.Empty<CountEntry>();

        // Each color is weighted by its plates' visits, so one plate seen 5 times counts 5.
        cm.ByPlateColor = ai.Where(bs => bs.Color.Length > 0)   // color share among plates
            .GroupBy(bs => bs.Color).Select(g => new CountBucket(g.Key, g.Sum(bt => bt.Visits)))
            .OrderByDescending(g => g.Count).ThenBy(g => g.Name, StringComparer.CurrentCulture).ToList();
        return cm;
    }

    /// <summary>
    /// The target day and cutoff both bound history from above; see DayWindow.InWindow.
    /// </summary>
    public static DaySummary BuildDaySummary(IReadOnlyList<Detection2> aa, DateOnly ab, DateOnly ac)
        => SummarizeDays(RankPlates(aa), ab, ac);

    public static IEnumerable<(DateOnly, int, string, long)> RankPlates(IEnumerable<Detection2> aa)
        => aa.Select(ad => (DateOnly.FromDateTime(ad.At), ad.At.Hour, AlertEvent.LocalizeKind(ad.Kind), 1L));

    public static DaySummary SummarizeDays(IEnumerable<(DateOnly Day, int Hour, string Kind, long Count)> history, DateOnly aa, DateOnly ab)
    {
        // Start is 28 days before the target day.
        DayWindow ac = new DayWindow
        {
            Day = aa,
            Until = ab,
            Start = aa.AddDays(-28),
        };
        // Keeps rows on or after Start and before both Day and Until, grouped per day; days
        // without rows get no key.
        ac.DayCounts = history.Where(ac.InWindow).GroupBy(c => c.Day).ToDictionary(g => g.Key, g => g.ToList());

        // With fewer than 3 history days the baseline is all zeros, the trend null and the kind
        // list empty.
        if (ac.DayCounts.Count < 3)
        {
            return new DaySummary(ac.Day, new double[24], 0, 0, null, Array.Empty<(string, double)>());
        }

        double[] ad = new double[24];
        // Same weekday as the target; every key is already before Day.
        List<DateOnly> ae = ac.DayCounts.Keys.Where(ac.IsSameWeekday).ToList();  // matching weekday, before `to`

        for (int aj = 0; aj < 24; aj++)
        {
            HourAverager ak = new HourAverager { Window = ac, Hour = aj };
            // Average over days that have rows only, so a hour count of 4 on one day and 2 on
            // another gives 3, and days with no rows are not zeros.
            double al    = ac.DayCounts.Values.Average(ak.AverageForHour);
            // The weekday mean needs at least 2 matching days.
            double? began = ae.Count >= 2 ? ae.Average(ak.AverageForDay) : null;
            // Example: all-day mean 3 and weekday mean 5 give 4.
            ad[aj] = began is { } az ? (al + az) / 2d : al;                                // mean of day-bucketed + began-bucketed
        }

        double? af = null;
        // Days on or after 14 days before the target.
        int ag = ac.DayCounts.Keys.Count(ac.InPreviousTwoWeeks);
        // A trend needs days both before and within the last week, at least 4 days in the last two
        // weeks and a non-zero prior week. Example: 120 in the last 7 days and 100 in the 7 before
        // give 0.2.
        if (ac.DayCounts.Keys.Any(ac.BeforeLastWeek) && ac.DayCounts.Keys.Any(ac.InLastWeek) && ag >= 4 && ac.SumWindowCount(7, 14) > 0L)
        {
            af = (double)ac.SumWindowCount(0, 7) / ac.SumWindowCount(7, 14) - 1d;
        }

        // Per-kind totals divided by the number of history days, highest first.
        List<(string, double)> ah = ac.DayCounts.Values.SelectMany(list => list)
            .GroupBy(c => c.Kind)
            .Select(ac.SumGroupRate).OrderByDescending(k => k.Item2).ToList();

        return new DaySummary(ac.Day, ad, ac.DayCounts.Count, ae.Count, af, ah);
    }

    /// <summary>
    /// At most 7 series, ordered by total count; with more than 7 kinds the top 6 stay and the rest
    /// merge into Other, so 9 kinds give 6 plus Other.
    /// </summary>
    private static IReadOnlyList<ChartSeries> BuildSeries(IReadOnlyList<(DateOnly Day, int Hour, string Kind, long Count)> counts, int aa, Func<(DateOnly Day, int Hour, string Kind, long Count), int> bucket)
    {
        // Passed by ref to FillBuckets and reused for every series.
        BucketSpec buckets = default;
        buckets.HourCount = aa;
        buckets.BucketFunc = bucket;
        List<IGrouping<string, (DateOnly Day, int Hour, string Kind, long Count)>> ab = counts
            .GroupBy(c => c.Kind)
            .OrderByDescending(g => g.Sum(c => c.Count)).ToList();

        List<ChartSeries> ad = new List<ChartSeries>();
        foreach (IGrouping<string, (DateOnly Day, int Hour, string Kind, long Count)> af in ab.Take(ab.Count > 7 ? 6 : 7))
        {
            ad.Add(new ChartSeries(af.Key, FillBuckets(af, ref buckets)));
        }

        if (ab.Count > 7)
        {
            ad.Add(new ChartSeries(Messages.Other(), FillBuckets(ab.Skip(6).SelectMany(g => g), ref buckets)));
        }

        return ad;
    }

    /// <summary>
    /// Materializes the tuples and calls the tuple overload, which returns a Chart.
    /// </summary>
    public static Chart BuildChart(IReadOnlyList<Detection2> aa, DateOnly ab, DateOnly ac)
        => BuildDaySummary([.. RankPlates(aa)], ab, ac);

    public static Chart BuildHourOfDayChart(IReadOnlyList<Detection2> aa)
        => BuildHourOfDayChart([.. RankPlates(aa)]);

    /// <summary>
    /// One day gives 24 hourly buckets, up to 62 days gives daily buckets, longer spans give weekly
    /// buckets.
    /// </summary>
    public static Chart BuildDaySummary(
        IReadOnlyList<(DateOnly Day, int Hour, string Kind, long Count)> events, DateOnly aa, DateOnly ab)
    {
        // Reversed bounds are swapped, so the order of the two dates does not matter.
        if (ab < aa) (aa, ab) = (ab, aa);
        // Inclusive day count: equal dates give 1, dates three days apart give 4.
        int ade = ab.DayNumber - aa.DayNumber + 1;
        if (ade == 1)
        {
            return new Chart(Messages.SingleDayTitle(), Messages.Hours(), Enumerable.Range(0, 24).Select(ad => ad.ToString(Messages.HourFormat()) + Messages.HourSuffix()).ToList(), BuildSeries(events, 24, ad => ad.Hour));
        }
        if (ade <= 62)
        {
            return new Chart(Messages.DailyTitle(), Messages.Days(), Enumerable.Range(0, ade).Select(ad => aa.AddDays(ad).ToString(Messages.DayLabelFormat(), CultureInfo.InvariantCulture)).ToList(), BuildSeries(events, ade, ad => ad.Day.DayNumber - aa.DayNumber));
        }
        // Ceiling division: 64 days give (64 + 6) / 7 = 10 weeks.
        int ad2 = (ade + 6) / 7;
        // Week index is days since start divided by 7; FillBuckets drops rows outside the range.
        return new Chart(Messages.WeeklyTitle(), Messages.Weeks(), Enumerable.Range(0, ad2).Select(ad => aa.AddDays(ad * 7).ToString(Messages.WeekLabelFormat(), CultureInfo.InvariantCulture)).ToList(), BuildSeries(events, ad2, ad => (ad.Day.DayNumber - aa.DayNumber) / 7));
    }

    public static Chart BuildHourOfDayChart(IReadOnlyList<(DateOnly Day, int Hour, string Kind, long Count)> events)
        => new Chart(Messages.HourOfDayTitle(), Messages.Hours(), Enumerable.Range(0, 24).Select(ad => ad.ToString(Messages.HourFormat()) + Messages.HourSuffix()).ToList(), BuildSeries(events, 24, ad => ad.Hour));

    /// <summary>
    /// Appends " LIMIT n" when n is positive and the text lacks "LIMIT n" as whole words: ("Gate",
    /// 2) gives "Gate LIMIT 2", while ("Gate LIMIT 2", 2) and any n of 0 or less return the text
    /// unchanged.
    /// </summary>
    public static string EnsureNumbered(string aa, int ab)
    {
        if (ab > 0 && !Regex.IsMatch(aa, $@"\bLIMIT\s+{ab}\b"))
        {
            return $"{aa} LIMIT {ab}";
        }
        return aa;
    }

    // Sum of "<number> <unit>" pairs, in seconds.
    public static double ParseDuration(string aa)
    {
        // Empty text is zero seconds.
        if (aa.Length == 0)
        {
            return 0.0;
        }

        string[] ab = aa.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        double ac = 0.0;
        // Tokens are read in number-unit pairs; a trailing odd token is ignored, a pair whose
        // number does not parse is skipped and an unknown unit counts as seconds. Example: 2 hours
        // and 30 minutes give 7200 + 1800 = 9000.
        for (int ad = 0; ad + 1 < ab.Length; ad += 2)
        {
            if (double.TryParse(ab[ad], NumberStyles.Number, CultureInfo.InvariantCulture, out double ae))
            {
                string ai = ab[ad + 1];
                int ah = ai == Messages.Days() ? 86400
                    : ai == Messages.Hours() ? 3600
                    : ai == Messages.Minutes() ? 60
                    : 1;
                ac += ae * ah;
            }
        }

        return ac;
    }
    /// <summary>Counts per non-blank value, by descending count, then by name.</summary>
    internal static IReadOnlyList<CountBucket> RankPlates(IEnumerable<string> aa)
        => aa.Where(ab => ab.Length > 0).GroupBy(ac => ac).Select(ad => new CountBucket(ad.Key, ad.Count()))
            .OrderByDescending(cf => cf.Count).ThenBy(cg => cg.Name, StringComparer.CurrentCulture).ToList();


    /// <summary>
    /// Total count of the rows at the given hour.
    /// </summary>
    internal static long CountForHour(List<(DateOnly Day, int Hour, string Kind, long Count)> list, int aa)
        => list.Where(c => c.Hour == aa).Sum(c => c.Count);

    // Single pass over `group`; rows whose bucket is outside [0, n) are dropped.
    private static int[] FillBuckets(IEnumerable<(DateOnly Day, int Hour, string Kind, long Count)> group, ref BucketSpec aa)
    {
        // Rows whose bucket falls outside [0, HourCount) are dropped, and each count is cast to
        // int as it is added.
        int[] ab = new int[aa.HourCount];
        foreach ((DateOnly ac, int ad, string ae, long af) in group)
        {
            int ag = aa.BucketFunc.Invoke((ac, ad, ae, af));
            if (ag >= 0 && ag < aa.HourCount)
            {
                ab[ag] += (int)af;
            }
        }
        return ab;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct BucketSpec
    {
        public int HourCount;
        public Func<(DateOnly Day, int Hour, string Kind, long Count), int> BucketFunc;
    }

    /// <summary>
    /// Bounds for SummarizeDays; DayCounts is assigned after construction and must be set before
    /// any member that reads it.
    /// </summary>
    private sealed class DayWindow
    {
        public DateOnly Start;
        public DateOnly Day;
        public DateOnly Until;
        public Dictionary<DateOnly, List<(DateOnly Day, int Hour, string Kind, long Count)>> DayCounts;

        /// <summary>
        /// Upper bound is the earlier of Day and Until.
        /// </summary>
        internal bool InWindow((DateOnly Day, int Hour, string Kind, long Count) c)
            => c.Day >= Start && c.Day < Day && c.Day < Until;

        internal bool IsSameWeekday(DateOnly aa)
            => aa.DayOfWeek == Day.DayOfWeek;

        /// <summary>
        /// Sums days from ab days ago inclusive up to aa days ago exclusive, so (0, 7) is the last
        /// week and (7, 14) the week before.
        /// </summary>
        internal long SumWindowCount(int aa, int ab)
        {
            PreviousWindowFilter c = new PreviousWindowFilter
            {
                Window = this,
                OldestDaysAgo = ab,
                NewestDaysAgo = aa
            };
            return DayCounts.Where(c.InPreviousWindow).Sum(pair => pair.Value.Sum(cc => cc.Count));
        }
        
        /// <summary>
        /// History stops before Day, so these tests cover the days before it.
        /// </summary>
        internal bool InPreviousTwoWeeks(DateOnly aa)
            => aa >= Day.AddDays(-14);

        internal bool BeforeLastWeek(DateOnly aa)
            => aa < Day.AddDays(-7);

        internal bool InLastWeek(DateOnly aa)
            => aa >= Day.AddDays(-7);

        /// <summary>
        /// DayCounts has at least 3 keys here, so the divisor is never zero.
        /// </summary>
        internal (string, double) SumGroupRate(IGrouping<string, (DateOnly Day, int Hour, string Kind, long Count)> g)
            => (g.Key, (double)g.Sum(c => c.Count) / DayCounts.Count);
    }

    private class HourAverager
    {
        public int Hour;
        public DayWindow Window;

        /// <summary>
        /// Returns one day's total for the hour; the caller averages across days.
        /// </summary>
        internal double AverageForHour(List<(DateOnly Day, int Hour, string Kind, long Count)> list)
            => CountForHour(list, Hour);

        /// <summary>
        /// The date must be a key of DayCounts; callers pass only its keys.
        /// </summary>
        internal double AverageForDay(DateOnly aa)
            => CountForHour(Window.DayCounts[aa], Hour);
    }
    private class PreviousWindowFilter
    {
        public int NewestDaysAgo;
        public DayWindow Window;
        public int OldestDaysAgo;

        /// <summary>
        /// Keeps days from OldestDaysAgo days before Day inclusive to NewestDaysAgo days before
        /// exclusive.
        /// </summary>
        internal bool InPreviousWindow(KeyValuePair<DateOnly, List<(DateOnly Day, int Hour, string Kind, long Count)>> pair)
        {
            return pair.Key >= Window.Day.AddDays(-OldestDaysAgo) && pair.Key < Window.Day.AddDays(-NewestDaysAgo);
        }
    }
}
