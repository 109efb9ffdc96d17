using System.IO;
using Localization;

namespace App.Cameras;

/// <summary>
/// Đường dẫn lưu bản nháp và thư mục xuất cũ của biên bản nghiệm thu.
/// </summary>
internal static class ExportPaths
{
    private const string DraftExt = ".nghiemthu";
    private static string Root => Path.Combine(CaltaRio.App.App.DataRoot, StringTable.StringAt100());

    /// <summary>
    /// With a custom data root the old folder lives under it; otherwise it sits under the
    /// machine-wide application data folder.
    /// </summary>
    internal static string OldExportFolder => CaltaRio.App.App.CustomDataRoot ? Path.Combine(CaltaRio.App.App.DataRoot, StringTable.StringAt101()) : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), StringTable.StringAt72(), StringTable.StringAt101());

    /// <summary>
    /// Drafts are grouped in one folder per id, with the file named by the formatted time plus an
    /// extension.
    /// </summary>
    internal static string DraftPath(Guid id, DateTime time) => Path.Combine(Root, id.ToString(StringTable.StringAt104()), time.ToString(StringTable.StringAt105()) + StringTable.StringAt106());
}
