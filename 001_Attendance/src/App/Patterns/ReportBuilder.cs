using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Messages = Resources.Messages;

namespace App.Patterns;

/// Dựng nội dung biên bản nghiệm thu hệ thống camera: ô hiển thị theo kênh,
/// cột bảng (đầy đủ / rút gọn), thông tin thiết bị và thông tin công trình.
public static class ReportBuilder
{
    public const string AcceptanceReportTitle = "BIÊN BẢN NGHIỆM THU HỆ THỐNG CAMERA";

    // ── Ô hiển thị ─────────────────────────────────────────────────────

    /// Trạng thái kênh.
    public static string OnlineStatus(CameraRecord d) => d.Online switch
    {
        true => "Trực tuyến",
        false => "Ngoại tuyến",
        _ => "Chưa rõ"
    };

    /// Độ phủ 24h + số lần đứt.
    public static string CoverageSummary(CameraRecord d)
    {
        // Without coverage the result is "—", even when Breaks24h is set.
        if (d.Coverage24h is not { } coverage) return "—";
        // Invariant culture keeps "." as the decimal mark whatever the thread culture. 99.44
        // becomes "99.4%".
        var pct = coverage.ToString("0.0", CultureInfo.InvariantCulture) + "%";
        // Null or zero breaks both read as no breaks. For example, 98.5 with 3 breaks gives "98.5%
        // · 3 lần đứt".
        var breaks = d.Breaks24h is int n && n > 0 ? $" · {n} lần đứt" : " · không đứt";
        return pct + breaks;
    }

    /// Bản ghi cũ nhất + số ngày lưu ước tính.
    public static string OldestRecordingSummary(CameraRecord d)
    {
        // An empty oldest recording gives "—", even when RetentionDays is set.
        if (d.OldestRecording.Length == 0) return "—";
        var days = d.RetentionDays is { } r ? $"≈ {r} ngày" : "—";
        return Messages.BU() + d.OldestRecording + days;
    }

    /// Kết luận: mục đạt + lý do ghi tay.
    public static string VerdictText(CameraRecord d)
    {
        if (d.Verdict.Length == 0) return "—";
        // The reason and its " - " are appended only when a reason exists.
        return d.VerdictReason.Length == 0
            ? d.Verdict
            : d.Verdict + " - " + d.VerdictReason;
    }

    /// <summary>
    /// Only null, empty or whitespace parts are dropped. A "—" placeholder is text, so it is kept
    /// together with its " · " separator.
    /// </summary>
    private static string Join(params string?[] parts) =>
        string.Join(" · ", parts.Where(p => !string.IsNullOrWhiteSpace(p)));

    // ── Cột bảng kênh ──────────────────────────────────────────────────

    /// Bảng đầy đủ: mỗi thông số một cột, theo các mục được chọn.
    public static IReadOnlyList<ReportColumn> BuildFullSections(ReportSections sections)
    {
        // The number and name columns are always present, and so are status and note. The order of
        // Add calls sets the column order.
        var columns = new List<ReportColumn>
        {
            new ReportColumn(Messages.aZ(), c => $"{Messages.BO()}{c.Number}", 7),
            new ReportColumn(Messages.Bv(), c => c.Name, 24),
        };
        if (sections.Includes(Messages.BW()))
            columns.Add(new ReportColumn(Messages.Bw(), c => c.Location, 26));
        columns.Add(new ReportColumn(Messages.Ba(), OnlineStatus, 12));
        if (sections.Includes(Messages.BX()))
            columns.Add(new ReportColumn(Messages.Bn(), VerdictText, 26));
        if (sections.Includes(Messages.Bx()))
        {
            columns.Add(new ReportColumn(Messages.BE(), c => c.CameraAddress, 17));
            columns.Add(new ReportColumn(Messages.BY(), c => c.Maker, 13));
            columns.Add(new ReportColumn(Messages.By(), c => c.Model, 24));
            columns.Add(new ReportColumn(Messages.BZ(), c => Join(c.Serial, c.Mac), 30));
            columns.Add(new ReportColumn(Messages.Bz(), c => c.Firmware, 22));
        }
        if (sections.Includes(Messages.bA()))
        {
            columns.Add(new ReportColumn(Messages.BF(), c => c.Resolution, 13));
            columns.Add(new ReportColumn(Messages.BG(), c => c.Codec, 10));
            columns.Add(new ReportColumn(Messages.ba(), c => c.Fps, 7));
            columns.Add(new ReportColumn(Messages.bB(), c => c.Bitrate, 18));
        }
        if (sections.Includes(Messages.bb()))
            columns.Add(new ReportColumn(Messages.BH(), c => c.Schedule, 38));
        if (sections.Includes(Messages.bC()))
            columns.Add(new ReportColumn(Messages.bc(), OldestRecordingSummary, 22));
        if (sections.Includes(Messages.bD()))
            columns.Add(new ReportColumn(Messages.BK(), CoverageSummary, 24));
        if (sections.Includes(Messages.bd()))
        {
            columns.Add(new ReportColumn(Messages.Bl(), c => c.PasswordStrength, 16));
            columns.Add(new ReportColumn(Messages.bE(), c => c.Motion, 12));
            columns.Add(new ReportColumn(Messages.be(), c => c.Ptz, 7));
        }
        columns.Add(new ReportColumn(Messages.bF(), c => c.Note, 36));
        return columns;
    }

    /// Bảng rút gọn: gộp các thông số cùng nhóm vào một cột.
    public static IReadOnlyList<ReportColumn> BuildShortSections(ReportSections sections)
    {
        // Here the third argument is fractional, while BuildFullSections passes whole numbers.
        var columns = new List<ReportColumn>
        {
            new ReportColumn(Messages.aZ(), c => Join(
                $"{Messages.BO()}{c.Number}",
                c.Name,
                sections.Includes(Messages.BW()) && c.Location.Length > 0 ? Messages.aSh() + c.Location : "—"), 3.2),
            new ReportColumn(Messages.Ba(), c => Join(
                OnlineStatus(c),
                sections.Includes(Messages.BX()) ? VerdictText(c) : "—"), 2.6),
        };
        if (sections.Includes(Messages.Bx()))
            columns.Add(new ReportColumn(Messages.bf(), c => Join(
                c.CameraAddress,
                (c.Maker + Messages.BD() + c.Model).Trim(),
                c.Serial,
                c.Firmware), 4.2));
        if (sections.Includes(Messages.bA()))
            columns.Add(new ReportColumn(Messages.bG(), c => Join(
                c.Resolution,
                c.Codec,
                c.Fps.Length > 0 ? c.Fps + Messages.aSf() : "—",
                c.Bitrate), 2.8));
        // The column appears if any of the three sections is on. Each part inside still checks its
        // own section.
        if (sections.Includes(Messages.bb()) || sections.Includes(Messages.bC()) || sections.Includes(Messages.bD()))
            columns.Add(new ReportColumn(Messages.bg(), c => Join(
                sections.Includes(Messages.bb()) ? c.Schedule : "—",
                sections.Includes(Messages.bC()) && OldestRecordingSummary(c).Length > 0
                    ? Messages.aSI() + OldestRecordingSummary(c)
                    : "—",
                sections.Includes(Messages.bD()) && CoverageSummary(c).Length > 0
                    ? Messages.aSi() + CoverageSummary(c)
                    : "—"), 4.4));
        if (sections.Includes(Messages.bd()))
            columns.Add(new ReportColumn(Messages.bH(), c => Join(
                c.PasswordStrength.Length > 0 ? Messages.aSG() + c.PasswordStrength : "—",
                c.Motion.Length > 0 ? Messages.aSg() + c.Motion : "—",
                c.Ptz.Length > 0 ? Messages.aSH() + c.Ptz : "—"), 2.8));
        columns.Add(new ReportColumn(Messages.bF(), c => c.Note, 3.4));
        return columns;
    }

    // ── Thông tin thiết bị ─────────────────────────────────────────────

    /// Các dòng nhãn / giá trị của một đầu ghi; dòng không có giá trị bị bỏ.
    public static IReadOnlyList<LabelValue> BuildDeviceFields(ReportDvr device, ReportSections sections)
    {
        var fields = new List<LabelValue>
        {
            new LabelValue(Messages.bh(), device.Address + Messages.bI() + device.Connection),
            new LabelValue(Messages.bi(), (device.Maker + Messages.BD() + device.Model).Trim()),
            new LabelValue(Messages.bJ(), device.Serial),
            new LabelValue(Messages.bj(), device.Firmware),
        };
        if (sections.Includes(Messages.bK()))
            fields.Add(new LabelValue(Messages.aY(), device.ClockOffset));
        // The format string comes from Messages and uses the current culture.
        fields.Add(new LabelValue(Messages.bk(), device.CheckedAt.ToString(Messages.bL())));
        // Channels whose Online is null count in the total but in neither sub-count. For example,
        // 8 channels with 5 true, 2 false and 1 null give 8, 5 and 2.
        fields.Add(new LabelValue(Messages.aZ(),
            $"{device.Channels.Count}{Messages.bl()}{device.Channels.Count(c => c.Online == true)}{Messages.bM()}{device.Channels.Count(c => c.Online == false)}{Messages.bm()}"));
        if (sections.Includes(Messages.BX()))
            fields.Add(new LabelValue(Messages.Bn(), ChannelSummary(device)));
        // The ONVIF line needs both the section and a non-empty value.
        if (sections.Includes(Messages.bd()) && device.Onvif.Length > 0)
            fields.Add(new LabelValue(Messages.bN(), device.Onvif));
        if (sections.Includes(Messages.bn()))
            fields.AddRange(device.Disks);
        if (device.Note.Length > 0)
            fields.Add(new LabelValue(Messages.bF(), device.Note));
        // Blank values are removed last, so disk entries and other added fields with blank values
        // also disappear.
        return fields.Where(f => !string.IsNullOrWhiteSpace(f.Value)).ToArray();
    }

    /// Ổ đĩa gọn: quá 3 ổ thì chỉ ghi ổ đầu.
    public static string DiskSummary(ReportDvr device)
    {
        // Only more than three disks triggers the short form. Exactly three are still all listed.
        if (device.Disks.Count > 3)
            return string.Join(" · ", device.Disks.Take(1).Select(x => x.Label + " - " + x.Value))
                   + Messages.bO();
        return string.Join(" · ", device.Disks.Select(x => x.Label + " - " + x.Value));
    }

    /// Số kênh đạt / tổng số kênh của đầu ghi.
    public static string ChannelSummary(ReportDvr device)
    {
        // Both counts run before the empty check, and on an empty list they are just 0 and false.
        // With no channels the method returns "—".
        var passed = device.Channels.Count(c => c.Verdict == Messages.Bm());
        var flagged = device.Channels.Any(c => c.Verdict == Messages.BN());
        if (device.Channels.Count == 0) return "—";
        return $"{passed}{Messages.bo()}{device.Channels.Count}{Messages.bP()}"
               + (passed == device.Channels.Count ? Messages.bq() : flagged ? Messages.bQ() : Messages.bp());
    }

    // ── Thông tin công trình ───────────────────────────────────────────

    /// Thông tin đơn vị đo, công trình, liên hệ — bỏ dòng trống.
    public static IReadOnlyList<LabelValue> ProjectFields(AcceptanceReport report) =>
        new LabelValue[]
        {
            new("Đơn vị đo", report.Name),
            new("Công trình", report.Project),
            new("Địa điểm", report.Address),
            new("Liên hệ", report.Contact),
            new("Điện thoại", report.Phone),
            new("Email", report.Email),
            new("Website", report.Website),
        }.Where(m => !string.IsNullOrWhiteSpace(m.Value)).ToArray();
}
