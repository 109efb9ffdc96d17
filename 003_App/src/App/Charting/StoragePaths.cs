using System;
using System.Globalization;
using System.IO;
using E;
using App.Cameras;
using Localization;


namespace App.Charting
{
    /// <summary>
    /// Thư mục dữ liệu của Ai: thư mục gốc lấy từ biến môi trường, cài đặt hoặc thư mục mặc định.
    /// </summary>
    internal static class StoragePaths
    {
        /// <summary>
        /// These three names are never read in this class: paths are built from the StringTable
        /// entries instead, so renaming a constant does not move any folder.
        /// </summary>
        public const string DataFolderName        = "Dữ liệu";
        public const string EventImagesFolderName = "Ảnh sự kiện";
        public const string EventVideosFolderName = "Video sự kiện";

        /// <summary>Tệp CSDL dữ liệu (giữ nguyên tên cũ để bảng dữ liệu hiện có không bị tách).</summary>
        public static readonly string[] LegacyFileNames =
        {
            StringTable.lb(), StringTable.lC(), StringTable.lc(), StringTable.lD(), StringTable.ld(), StringTable.lE(),
        };

        /// <summary>
        /// Set before the first move attempt, so a failed move is not retried later in the same
        /// session.
        /// </summary>
        private static bool legacyMoved;

        public static string Default => Path.Combine(CaltaRio.App.App.DataRoot, StringTable.LW());

        public static string Root
        {
            get
            {
                // A non-empty environment variable takes precedence over the settings folder and
                // also turns off the legacy move in Ensure.
                var v = Environment.GetEnvironmentVariable(StringTable.Lw());
                if (!string.IsNullOrEmpty(v))
                {
                    return v;
                }

                return !string.IsNullOrWhiteSpace(UserSettings.Current.AiFolder) ? UserSettings.Current.AiFolder : Default;
            }
        }

        /// <summary>
        /// Only this property passes thisRoot, so the one-time legacy move runs the first time Data
        /// is read.
        /// </summary>
        public static string Data => Ensure(Path.Combine(Root, StringTable.LX()), true);

        /// <summary>Thư mục ảnh ngày d</summary>
        public static string DayFolder(DateTime d) =>
            Ensure(Path.Combine(Root, StringTable.Lx(), d.ToString(StringTable.LY(), CultureInfo.InvariantCulture), d.ToString(StringTable.Ly(), CultureInfo.InvariantCulture) + StringTable.LZ()));

        public static string Videos => Ensure(Path.Combine(Root, StringTable.Lz()));

        /// <summary>
        /// Creates the folder on every call; CreateDirectory does nothing when it already exists.
        /// </summary>
        private static string Ensure(string path, bool thisRoot = false)
        {
            Directory.CreateDirectory(path);

            // Tệp CSDL cũ nằm ngay dưới thư mục gốc dữ liệu được chuyển vào thư mục này.
            // Chỉ chạy 1 lần/phiên.
            if (thisRoot && !legacyMoved && string.IsNullOrEmpty(Environment.GetEnvironmentVariable(StringTable.Lw())))
            {
                // A file is moved only when the target does not exist yet, so existing data in the
                // new folder is never overwritten.
                legacyMoved = true;

                foreach (var f in LegacyFileNames)
                {
                    var old = Path.Combine(CaltaRio.App.App.DataRoot, f);
                    var neu = Path.Combine(path, f);
                    // IO and access errors are audited per file and the loop continues with the
                    // next name; other exceptions propagate.
                    try { if (File.Exists(old) && !File.Exists(neu)) { File.Move(old, neu); } }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    { CaltaRio.App.App.Audit.Record(StringTable.lA(), StringTable.la(), null, ex.GetType().Name); }
                }
            }
            return path;
        }

        /// <summary>Sao chép tệp CSDL trong <c>Data</c> sang thư mục đích (khi đổi thư mục) rồi kiểm tra quyền ghi</summary>
        public static void CopyDataTo(string neu)
        {
            // Reading Data here can itself trigger the one-time legacy move before copying.
            var cu = Data;
            var du = Path.Combine(neu, StringTable.LX());
            Directory.CreateDirectory(du);

            // Tệp CSDL dữ liệu - GIỮ tên & dữ liệu
            foreach (var f in LegacyFileNames)
            {
                var source = Path.Combine(cu, f);
                var neuTarget = Path.Combine(du, f);
                // The full-path comparison skips copying a file onto itself when the new folder is
                // the current one; existing targets are kept as they are.
                if (File.Exists(source) && !File.Exists(neuTarget)
                    && !string.Equals(Path.GetFullPath(source), Path.GetFullPath(neuTarget), StringComparison.OrdinalIgnoreCase))
                { File.Copy(source, neuTarget); }
            }

            // Kiểm tra quyền ghi ở thư mục đích
            var sentinel = Path.Combine(neu, StringTable.lB());
            // Writing and deleting a throwaway file makes a read-only target fail here, after the
            // copies, with the exception going to the caller.
            File.WriteAllText(sentinel, StringTable.StringAt2());
            File.Delete(sentinel); // chỉ tạo để kiểm tra quyền ghi
        }
    }
}
