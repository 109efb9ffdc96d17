/*
 * Deletes dated picture folders older than a retention window under the same folder that
 * StoragePaths.DayFolder builds on. StartCleanup skips a run when the setting is zero or negative,
 * when the last start was under an hour ago, or when another run still holds the running flag.
 * Otherwise it runs DeleteExpiredFolders on a background task and clears the flag in finally.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using E;
using App.Cameras;
using Localization;


namespace App.Charting
{
    /// <summary>
    /// Xóa ảnh quá hạn khi mở Ai theo chính sách lưu giữ `AiPictureDays`, 0 = tắt.
    /// </summary>
    internal static class PictureCleanup
    {
        private static DateTime lastRun = DateTime.MinValue;

        /// <summary>Tránh 2 lượt xóa đồng thời trên cùng thư mục gốc.</summary>
        private static int running;

        public static void StartCleanup()
        {
            var days = UserSettings.Current.AiPictureDays;
            // Exchange comes last, so the flag is taken only after the cheaper checks pass; a
            // returned 1 means another run owns it.
            if (days <= 0 || DateTime.Now - lastRun < TimeSpan.FromHours(1) || Interlocked.Exchange(ref running, 1) == 1) return;
            lastRun = DateTime.Now;
            var root    = Path.Combine(StoragePaths.Root, StringTable.Lx());
            Task.Run(() =>
            {
                try { DeleteExpiredFolders(root, days, DateTime.Today); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                { CaltaRio.App.App.Audit.Record(StringTable.le(), StringTable.aQC(), null, null, ex.GetType().Name); }
                finally { Interlocked.Exchange(ref running, 0); }
            });
        }

        /// <summary>Dọn cây ảnh cũ hơn <paramref name="days"/> ngày so với ngày tham chiếu <paramref name="today"/></summary>
        public static int DeleteExpiredFolders(string root, int days, DateTime today)
        {
            if (days <= 0 || !Directory.Exists(root)) return 0;
            // With days = 30, a folder dated exactly 30 days back equals the cutoff and is kept,
            // while one a day older is deleted.
            var cutoff = DateOnly.FromDateTime(today.AddDays(-days));
            var deleted = 0;
            foreach (var dir in Directory.EnumerateDirectories(root))
            {
                // Folders whose names do not parse as dates are never touched.
                if (!DateOnly.TryParseExact(Path.GetFileName(dir), StringTable.LY(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
                    || date >= cutoff) continue;
                // A failed delete is logged and the loop moves on to the next folder.
                try { Directory.Delete(dir, true); deleted++; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                { CaltaRio.App.App.Audit.Record(StringTable.le(), StringTable.lF(), null, null, Path.GetFileName(dir)); }
            }

            if (deleted > 0)
            {
                CaltaRio.App.App.Audit.Record(StringTable.le(), StringTable.lf(), null, null, deleted + StringTable.lG());
            }
            return deleted;
        }
    }
}
