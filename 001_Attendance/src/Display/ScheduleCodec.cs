/*
 * Converts a weekly schedule between a 7-by-96 grid of flag values and three outer forms: rows of
 * digit text, per-day JSON string arrays and XML time-slot elements. Every conversion passes
 * through the grid. GetRuns collapses a day row into runs of equal non-zero flags, the writers
 * emit one entry per run, and the readers OR the flags of each parsed entry into a fresh grid.
 * Time strings become slot indices through TryParseSlot and go back through FormatSlot or
 * FormatTime, where slot 96 stands for the end of the day. WriteJson and WriteXml change the
 * JsonArray or XElement they are given in place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Messages = Resources.Messages;

namespace Display
{
    /// <summary>
    /// Conversion between the representations of a weekly schedule: a grid of
    /// 7 days x 96 quarter-hour slots holding flag bits, its text form (seven
    /// rows of 96 digits), the per-day JSON run lists and the XML time-slot elements.
    /// </summary>
    public static class ScheduleCodec
    {
        /// <summary>
        /// 96 slots of 15 minutes cover 1440 minutes, one full day. Slot index 96 is used as an
        /// exclusive end meaning midnight at the day's close.
        /// </summary>
        public const int SlotsPerDay = 96;
        public const int MinutesPerSlot = 15;
        /// <summary>
        /// Maximum runs per day for each format. Writers throw instead of truncating when a day has
        /// more runs.
        /// </summary>
        public const int JsonRunLimit = 6;
        public const int XmlRunLimit = 8;

        /// <summary>
        /// Indexed by grid day, 0 to 6. Used for error messages and for Describe.
        /// </summary>
        public static readonly string[] DayNames =
            { Messages.Wj(), Messages.WK(), Messages.Wk(), Messages.WL(), Messages.Wl(), Messages.WM(), Messages.WJ() };

        /// <summary>
        /// Index in this array equals the grid day index, so ParseDay can return the position
        /// directly and WriteXml can look names up by day.
        /// </summary>
        private static readonly string[] XmlDayNames =
            { Messages.Wo(), Messages.WQ(), Messages.Wq(), Messages.WR(), Messages.WP(), Messages.Wr(), Messages.Wp() };

        /// <summary>7x96 grid to its text form: one row of 96 digits per day.</summary>
        public static string EncodeText(int[,] grid) =>
            string.Join(Messages.dI(), Enumerable.Range(0, 7).Select(day =>
                new string(Enumerable.Range(0, SlotsPerDay).Select(slot => (char)('0' + grid[day, slot])).ToArray())));

        /// <summary>Text form to 7x96 grid; every row must be 96 digits, each 0-7.</summary>
        public static int[,] DecodeText(string text)
        {
            var rows = text.Split('|');
            // A row with the wrong length or a digit above 7 rejects the whole text, so a returned
            // grid always holds values 0 to 7.
            if (rows.Length != 7 || rows.Any(row => row.Length != SlotsPerDay || row.Any(c => c < '0' || c > '7')))
                throw new ArgumentException(Messages.aRK());

            var grid = new int[7, SlotsPerDay];
            for (var day = 0; day < 7; day++)
                for (var s = 0; s < SlotsPerDay; s++)
                    grid[day, s] = rows[day][s] - '0';
            return grid;
        }

        /// <summary>The day's runs of equal, non-zero flags as (flags, start slot, end slot exclusive).</summary>
        public static List<(int Flags, int Start, int End)> GetRuns(int[,] grid, int day)
        {
            var runs = new List<(int Flags, int Start, int End)>();
            var i = 0;
            while (i < SlotsPerDay)
            {
                var flags = grid[day, i];
                // Records the start and moves past it, so the inner loop only extends the run over
                // following slots with the same value.
                var start = i++;
                while (i < SlotsPerDay && grid[day, i] == flags) i++;
                // Zero runs are scanned but dropped. For example, a row with slots 32 to 35 equal
                // to 3 and all other slots 0 gives the single run (3, 32, 36).
                if (flags != 0) runs.Add((flags, start, i));
            }
            return runs;
        }

        /// <summary>Readable summary of a schedule in its text form.</summary>
        public static string Describe(string text)
        {
            // Throws through DecodeText on malformed text before anything is formatted.
            var grid = DecodeText(text);
            var rows = Enumerable.Range(0, 7)
                .Select(day => string.Join(Messages.aN(), GetRuns(grid, day).Select(run =>
                    $"{FormatTime(run.Start)}{Messages.Oh()}{FormatTime(run.End)}{Messages.BD()}{DescribeFlags(run.Flags)}")))
                .ToArray();

            // The empty-schedule message is checked first, so the identical-rows branch below only
            // applies to non-empty rows.
            if (rows.All(row => row.Length == 0))
                return Messages.aRk();
            // When every day has the same runs, one line is printed without day names.
            if (rows.Distinct().Count() == 1)
                return Messages.aRL() + rows[0];
            return string.Join(Messages.jB(), rows.Select((row, day) =>
                DayNames[day] + Messages.Bo() + (row.Length == 0 ? Messages.aWc() : row)));
        }

        private static bool TryParseSlot(string time, bool roundUp, out int slot)
        {
            slot = 0;
            // This special time string maps to slot 96 without parsing, which gives JSON and XML a
            // way to write the end of the day.
            if (time == Messages.aRl()) { slot = SlotsPerDay; return true; }
            if (!TimeSpan.TryParseExact(time, Messages.uv(), CultureInfo.InvariantCulture, out var ts))
            {
                return false;
            }
            // Starts round down and ends round up, so a partial quarter-hour is kept inside the
            // range. For example, 08:10 gives 490 / 15 = 32.67, which is slot 32 as a start and
            // slot 33 as an end.
            slot = (int)(roundUp
                ? Math.Ceiling(ts.TotalMinutes / MinutesPerSlot)
                : Math.Floor(ts.TotalMinutes / MinutesPerSlot));
            // The clamp keeps any parsed time longer than a day at slot 96.
            slot = Math.Clamp(slot, 0, SlotsPerDay);
            return true;
        }

        private static string FormatSlot(int slot)
        {
            // Slot 96 cannot be written as a time of day, so it gets the same special string that
            // TryParseSlot accepts.
            if (slot < SlotsPerDay)
                return TimeSpan.FromMinutes(slot * MinutesPerSlot).ToString(Messages.uv(), CultureInfo.InvariantCulture);
            return Messages.aRl();
        }

        // JSON day arrays start on Sunday, the grid starts on Monday.
        private static int SundayFirstIndex(int arrayIndex) => (arrayIndex + 1) % 7;

        public static int[,] ReadJson(JsonArray days)
        {
            var schedule = new int[7, SlotsPerDay];
            for (var day = 0; day < 7; day++)
            {
                // A missing index or a non-array element leaves that day all zero instead of
                // failing.
                if (days.ElementAtOrDefault(SundayFirstIndex(day)) is not JsonArray runs) continue;
                foreach (var entry in runs.Select(n => n?.ToString() ?? Messages.aW()))
                {
                    // Splits only at the first space into the flags and the time range. The range
                    // must then split into exactly two parts.
                    var parts = entry.Split(' ', 2);
                    var times = parts.Length == 2 ? parts[1].Split('-') : Array.Empty<string>();
                    // Any malformed entry, including padding entries, is skipped silently. An
                    // entry whose end slot is not after its start sets nothing.
                    if (parts.Length != 2 || !int.TryParse(parts[0], out var flags)
                        || times.Length != 2 || !TryParseSlot(times[0], roundUp: false, out var startIdx)
                        || !TryParseSlot(times[1], roundUp: true, out var endIdx)) continue;
                    // OR-combines overlapping entries. Masking with 7 keeps the grid in the 0 to 7
                    // range that DecodeText accepts.
                    for (var s = startIdx; s < endIdx; s++) schedule[day, s] |= flags & 7;
                }
            }
            return schedule;
        }

        /// <summary>Rewrites the JSON run lists of every day whose content differs from the grid;
        /// each rewritten list keeps at least its former length, padded with empty entries.</summary>
        public static void WriteJson(JsonArray days, int[,] grid)
        {
            // Reading first allows days whose content already matches the grid to be left as they
            // are, including their existing text and padding.
            var current = ReadJson(days);
            for (var day = 0; day < 7; day++)
            {
                if (Enumerable.Range(0, SlotsPerDay).All(s => current[day, s] == grid[day, s])) continue;

                var runs = GetRuns(grid, day);
                if (runs.Count > JsonRunLimit)
                    throw new ArgumentException($"{DayNames[day]}{Messages.aIT()}{JsonRunLimit}{Messages.aIt()}");

                var entries = days.ElementAtOrDefault(SundayFirstIndex(day)) as JsonArray
                    ?? throw new ArgumentException(Messages.aRM());
                // The list never shrinks and always has at least 6 entries. For example, 2 runs in
                // a former 4-entry list give 2 run entries and 4 padding entries.
                var count = Math.Max(entries.Count, JsonRunLimit);
                entries.Clear();
                for (var i = 0; i < count; i++)
                {
                    var value = i >= runs.Count
                        ? Messages.amn()
                        : $"{runs[i].Flags}{Messages.BD()}{FormatSlot(runs[i].Start)}{Messages.Dp()}{FormatSlot(runs[i].End)}";
                    entries.Add(value);
                }
            }
        }

        private static XElement FindChild(XElement parent, string name)
        {
            // Returning null for a null parent lets the chained lookups below treat any missing
            // level as an absent value.
            if (parent == null) return null;
            return parent.Elements().FirstOrDefault(e => e.Name.LocalName == name);
        }

        private static int ParseDay(string value)
        {
            var index = Array.IndexOf(XmlDayNames, value);
            if (index >= 0) return index;
            // Besides the names, numbers 1 to 7 are accepted as 1-based days. Null, other text or
            // out-of-range numbers give -1.
            if (!int.TryParse(value, out var number) || number < 1 || number > 7) return -1;
            return number - 1;
        }

        public static int[,] ReadXml(XElement root)
        {
            var schedule = new int[7, SlotsPerDay];
            foreach (var slot in root.Elements().Where(e => e.Name.LocalName == Messages.aIu()))
            {
                var info = FindChild(slot, Messages.aIx());
                // Slot elements without this child value set nothing.
                if (FindChild(info, Messages.Zf())?.Value != Messages.ck()) continue;

                // Only two flag values come from XML: 1 when the value matches, otherwise 2.
                var flags = FindChild(info, Messages.aIY())?.Value == Messages.Wn() ? 1 : 2;
                var startDay = ParseDay(FindChild(FindChild(slot, Messages.aIV()), Messages.aIv())?.Value);
                var endDay = ParseDay(FindChild(FindChild(slot, Messages.aIw()), Messages.aIv())?.Value);
                if (startDay < 0 || endDay < 0) continue;
                if (!TryParseSlot(FindChild(FindChild(slot, Messages.aIV()), Messages.aIW())?.Value ?? Messages.aW(), false, out var start)) continue;
                if (!TryParseSlot(FindChild(FindChild(slot, Messages.aIw()), Messages.aIW())?.Value ?? Messages.aW(), true, out var end)) continue;

                // Positions count slots from the start of the week, so a slot element can span
                // several days.
                var from = startDay * SlotsPerDay + start;
                var to = endDay * SlotsPerDay + end;
                // An end at or before the start wraps into the next week. For example, day 6 at
                // 22:00 (slot 88) gives 664, and day 0 at 02:00 (slot 8) gives 8 + 672 = 680,
                // which covers day 6 slots 88 to 95 and day 0 slots 0 to 7. Equal start and end
                // cover the whole week.
                if (to <= from) to += 7 * SlotsPerDay;
                for (var i = from; i < to; i++)
                    schedule[i / SlotsPerDay % 7, i % SlotsPerDay] |= flags;
            }
            return schedule;
        }

        /// <summary>Replaces the XML time-slot elements by ones built from the grid, using the
        /// first existing time-slot element as the template.</summary>
        public static void WriteXml(XElement root, int[,] grid)
        {
            var existing = root.Elements().Where(e => e.Name.LocalName == Messages.aIu()).ToArray();
            // All new elements are built before any old one is removed. A missing template or a
            // day with too many runs therefore throws with the root unchanged.
            var template = existing.FirstOrDefault() ?? throw new ArgumentException(Messages.aRm());
            var created = new List<XElement>();

            for (var day = 0; day < 7; day++)
            {
                var runs = GetRuns(grid, day);
                if (runs.Count > XmlRunLimit)
                    throw new ArgumentException($"{DayNames[day]}{Messages.aIT()}{XmlRunLimit}{Messages.aIt()}");

                foreach (var run in runs)
                {
                    // Deep copy of the template, so children this code does not set keep the
                    // template's values.
                    var slot = new XElement(template);
                    // Numbers the new elements 1, 2, 3 and so on across the whole week, not per
                    // day.
                    FindChild(slot, Messages.G())?.SetValue(created.Count + 1);
                    // A run reaching slot 96 is written as ending on the next day at the fixed end
                    // string instead of at FormatSlot's end-of-day string.
                    var endDay = run.End >= SlotsPerDay ? (day + 1) % 7 : day;
                    FindChild(FindChild(slot, Messages.aIV()), Messages.aIv())?.SetValue(XmlDayNames[day]);
                    FindChild(FindChild(slot, Messages.aIV()), Messages.aIW())?.SetValue(FormatSlot(run.Start));
                    FindChild(FindChild(slot, Messages.aIw()), Messages.aIv())?.SetValue(XmlDayNames[endDay]);
                    FindChild(FindChild(slot, Messages.aIw()), Messages.aIW())?.SetValue(run.End >= SlotsPerDay ? Messages.aIX() : FormatSlot(run.End));
                    FindChild(FindChild(slot, Messages.aIx()), Messages.Zf())?.SetValue(Messages.ck());
                    // Only bit 1 decides this value, and ReadXml maps it back to 1 or 2.
                    FindChild(FindChild(slot, Messages.aIx()), Messages.aIY())?.SetValue((run.Flags & 1) != 0 ? Messages.Wn() : Messages.WO());
                    created.Add(slot);
                }
            }

            foreach (var old in existing)
                old.Remove();

            // Old slot elements are already removed, so the anchor is the last of the two kinds of
            // element that should precede the new slots.
            var anchor = root.Elements().LastOrDefault(e =>
                e.Name.LocalName == Messages.aWD() || e.Name.LocalName == Messages.aIo());
            if (anchor != null)
            {
                anchor.AddAfterSelf(created);
                return;
            }
            // Without an anchor, the new slots go first in the root.
            root.AddFirst(created);
        }

        internal static string FormatTime(int slot)
        {
            // Display counterpart of FormatSlot, with its own time format and end-of-day text.
            if (slot < SlotsPerDay)
                return TimeSpan.FromMinutes(slot * MinutesPerSlot).ToString(Messages.uW(), CultureInfo.InvariantCulture);
            return Messages.aRN();
        }

        /// <summary>
        /// Names bits 1, 2 and 4 in that fixed order. Flags 0 gives an empty string.
        /// </summary>
        internal static string DescribeFlags(int flags) =>
            string.Join(Messages.afF(), new[] { (1, Messages.aRn()), (2, Messages.aRO()), (4, Messages.aRo()) }
                .Where(flag => (flags & flag.Item1) != 0)
                .Select(flag => flag.Item2));
    }
}
