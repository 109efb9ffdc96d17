/*
 * Builds an acceptance report as an Excel workbook with ClosedXML. WriteReport lays out the title,
 * the facts, a channel table with a picture per row, and two signature blocks, then passes the
 * workbook to ReportExport and saves it. Row numbers are passed from helper to helper, so each
 * region starts below the one before it. Images are measured with a WPF bitmap decoder before they
 * are placed, and a picture that fails is skipped, with its reason kept in LastPictureError.
 */
namespace App.Cameras;

using System; using System.Globalization; using ClosedXML.Excel; using ClosedXML.Excel.Drawings; using CaltaRio.App;
using System.Collections.Generic; using System.IO; using System.Linq;
using System.Windows; using System.Windows.Media.Imaging; using Localization;

static class ExcelHelpers
{
    const int PictureWidth = 192;
    /// <summary>
    /// Holds the exception type and message of the latest picture that could not be inserted; only
    /// InsertPicture sets it, and a later success does not clear it.
    /// </summary>
    static string lastPictureError; internal static string LastPictureError
        { get => lastPictureError; private set => lastPictureError = value; }
    const string AllDevices = "Tất cả thiết bị"; // "All devices"

    static readonly XLColor ReportColor1 = XLColor.FromHtml(StringTable.StringAt302());
    static readonly XLColor HeaderFill = XLColor.FromHtml(StringTable.StringAt303());
    static readonly XLColor ReportColor3 = XLColor.FromHtml(StringTable.StringAt304());
    static readonly XLColor ReportColor4 = XLColor.FromHtml(StringTable.StringAt305());
    static readonly XLColor ReportColor5 = XLColor.FromHtml(StringTable.StringAt306());

    /// <summary>
    /// The row is advanced before writing, so the caller passes the last used row and gets back the
    /// one just written. The label spans columns 1 to 2 and the value columns 3 to 12, and wrapping
    /// is on only when the value contains a line break.
    /// </summary>
    static int AddInfoRow(IXLWorksheet sheet, int row, string label, string value)
    {
        row++;
        var labelRange = sheet.Range(row, 1, row, 2).Merge(); labelRange.Value = label; labelRange.Style.Font.Bold = true;
        var valueRange = sheet.Range(row, 3, row, 12).Merge(); valueRange.Value = value;
        valueRange.Style.Alignment.WrapText = value.Contains('\n');
        return row;
    }
    static int? InsertPicture(IXLWorksheet sheet, int row, byte[] image)
    {
        try
        {
            var frame = BitmapDecoder.Create(new MemoryStream(image), BitmapCreateOptions.DelayCreation,
                BitmapCacheOption.None).Frames[0];
            // The picture is placed in column 2 at a width of 192 with its aspect ratio kept: a
            // 640 by 480 image gives 192 * 480 / 640 = 144, which is returned as the height.
            // Math.Max keeps a zero width from dividing by zero.
            var height = (int)Math.Round((double)PictureWidth * frame.PixelHeight / Math.Max(1, frame.PixelWidth));
            sheet.AddPicture(new MemoryStream(EnsureJfifHeader(image)), XLPictureFormat.Jpeg).MoveTo(sheet.Cell(row, 2), 3, 3).WithSize(PictureWidth, height);
            return height;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Keep the reason, so a skipped picture leaves a trace.
            LastPictureError = ex.GetType().Name + StringTable.StringAt297() + ex.Message;
            CaltaRio.App.App.Audit.Record(
                StringTable.StringAt298(), StringTable.StringAt299(), null, ex.GetType().Name);
            return null;
        }
    }
    static bool InsertLogo(IXLWorksheet sheet, byte[] image)
    {
        if (FitImageSize(image, 150, 56) is not { } size) return false;
        var (width, height) = size;
        // The first two bytes of the PNG signature select PNG; anything else is treated as JPEG
        // and gets a JFIF header if it lacks one.
        var isPng = image.Length > 3 && image[0] == 0x89 && image[1] == 0x50;
        sheet.AddPicture(new MemoryStream(isPng ? image : EnsureJfifHeader(image)),
                isPng ? XLPictureFormat.Png : XLPictureFormat.Jpeg).MoveTo(sheet.Cell(1, 1), 2, 2)
            .WithSize((int)Math.Round(width), (int)Math.Round(height));
        return true;
    }
    /// <summary>Size at which the image is drawn so that it fits within the given box.</summary>
    /// <remarks>A decode failure gives null rather than an exception.</remarks>
    internal static (double W, double H)? FitImageSize(byte[] image, double maxWidth, double maxHeight)
    {
        try
        {
            var frame = BitmapDecoder.Create(new MemoryStream(image), BitmapCreateOptions.DelayCreation,
                BitmapCacheOption.None).Frames[0];
            // The smaller scale factor keeps both sides inside the box: a 300 by 100 image in a
            // 150 by 56 box gets min(0.5, 0.56) = 0.5 and is drawn at 150 by 50. Small images are
            // scaled up too.
            var scale = Math.Min(maxWidth / Math.Max(1, frame.PixelWidth), maxHeight / Math.Max(1, frame.PixelHeight));
            return (frame.PixelWidth * scale, frame.PixelHeight * scale);
        }
        catch (Exception e) when (e is not OutOfMemoryException) { return null; }
    }
    internal static byte[] EnsureJfifHeader(byte[] data)
    {
        // Data comes back unchanged if it is under 4 bytes, does not begin with the JPEG
        // start-of-image marker, or already has an APP0 or APP1 marker right after it. Otherwise a
        // JFIF APP0 segment is spliced in after the first two bytes, and the rest follows
        // unchanged.
        if (data.Length < 4 || data[0] != 0xFF || data[1] != 0xD8 ||
            (data[2] == 0xFF && data[3] is 0xE0 or 0xE1)) return data;
        return [.. data.AsSpan(0, 2), 0xFF, 0xE0, 0x00, 0x10, .. "JFIF"u8,
            0x00, 0x01, 0x01, 0x00, 0x00, 0x01, 0x00, 0x01, 0x00, 0x00, .. data.AsSpan(2)];
    }
    static void WriteHeader(IXLWorksheet sheet, int row, IReadOnlyList<string> titles)
    {
        for (var column = 0; column < titles.Count; column++)
            sheet.Cell(row, column + 1).Value = titles[column];
        var range = sheet.Range(row, 1, row, titles.Count);
        range.Style.Font.Bold = true; range.Style.Fill.BackgroundColor = HeaderFill;
        range.Style.Alignment.WrapText = true; range.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
    }
    static void WriteRow(IXLWorksheet sheet, int row, params object[] values)
    {
        // Integers stay numeric in the cell and strings are written as they are. Other values are
        // written as their ToString, and null falls back to a table string.
        for (var column = 0; column < values.Length; column++)
            sheet.Cell(row, column + 1).Value = values[column] switch
            { int n => n, string s => s, _ => values[column]?.ToString() ?? StringTable.StringAt2() };
    }
    static void FormatTable(IXLWorksheet sheet, int headerRow, int lastRow, int columnCount, double[] widths, bool asTable = true)
    {
        for (var column = 0; column < columnCount && column < widths.Length; column++) sheet.Column(column + 1).Width = widths[column];
        // Borders, wrapping and the auto filter are applied only when at least one data row lies
        // below the header.
        if (lastRow > headerRow)
        {
            var table = sheet.Range(headerRow, 1, lastRow, columnCount);
            table.Style.Border.InsideBorder = table.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            var data = sheet.Range(headerRow + 1, 1, lastRow, columnCount); // wrap and vertically centre data rows
            data.Style.Alignment.WrapText = true;
            data.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            if (asTable) table.SetAutoFilter();
        }
        // Plain ranges stop here; tables also get landscape pages fitted one page across.
        if (!asTable) return;
        sheet.PageSetup.PageOrientation = XLPageOrientation.Landscape; sheet.PageSetup.FitToPages(1, 0);
    }
    static string UniqueSheetName(string name, HashSet<string> usedNames)
    {
        var cleaned = new string(name.Where(ch => ch
            is not ('/' or '\\' or '[' or ']' or '*' or '?' or ':')).ToArray()).Trim();
        if (cleaned.Length == 0) cleaned = StringTable.StringAt257();
        if (cleaned.Length > 31) cleaned = cleaned[..31];
        var candidate = cleaned; var suffix = 2;
        // On a clash, the name is cut to 27 characters so the numbered suffix still fits within
        // 31. Numbering starts at 2 and rises until the set accepts the name.
        while (!usedNames.Add(candidate)) { candidate = cleaned[..Math.Min(cleaned.Length, 27)] + (StringTable.StringAt300() + suffix++ + StringTable.StringAt301()); }
        return candidate;
    }
    static void WriteLabelBlock(IXLWorksheet sheet, int row, int column, string title, string value)
    {
        var titleRange = sheet.Range(row, column, row, column + 3).Merge(); titleRange.Value = title;
        titleRange.Style.Font.Bold = true; titleRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        var valueRange = sheet.Range(row + 1, column, row + 1, column + 3).Merge(); valueRange.Value = value;
        valueRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        var noteRange = sheet.Range(row + 2, column, row + 2, column + 3).Merge(); noteRange.Value = StringTable.StringAt272();
        noteRange.Style.Font.Italic = true; noteRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
    }
    /// <summary>
    /// The report as a workbook: the title and facts on top, the channel table (number, picture,
    /// the report's columns; passed and failed rows filled apart), the two signature blocks, and
    /// the data in the hidden sheet ReportExport reads back. A report over several cameras is
    /// named for all devices.
    /// </summary>
    internal static void WriteReport(string path, AcceptanceReport report, string title, string data, Func<AcceptanceRow, byte[]> picture)
    {
        using var workbook = new XLWorkbook();
        // Rows from more than one camera give the sheet the all-devices name. The new set is
        // empty, so only cleaning and truncation apply here.
        var sheet = workbook.AddWorksheet(UniqueSheetName(report.Rows.Select(r => r.Camera).Distinct().Count() > 1 ? AllDevices : title, new HashSet<string>()));
        var titleRange = sheet.Range(1, 3, 1, 12).Merge(); titleRange.Value = title;
        titleRange.Style.Font.Bold = true; titleRange.Style.Font.FontSize = 16; titleRange.Style.Font.FontColor = ReportColor1;
        // The business logo takes the two columns left of the title.
        if (global::App.Licensing.LicenseGate.BrandLogo() is { } logo) InsertLogo(sheet, logo);
        // AddInfoRow increments first, so the first fact lands on row 3. With three facts the last
        // one is on row 5 and the header goes on row 7, leaving one blank row.
        var row = 2;
        foreach (var (key, value) in report.Facts) row = AddInfoRow(sheet, row, key, value);
        var headerRow = row + 2;
        WriteHeader(sheet, headerRow, new[] { "#", StringTable.PictureHeader() }.Concat(report.Columns).ToArray());
        row = headerRow;
        foreach (var line in report.Rows)
        {
            row++;
            // The first column numbers the rows from 1 (row minus the header row), and the picture
            // cell is left empty for the image. A column missing from a row's values becomes an
            // empty string.
            WriteRow(sheet, row, new object[] { row - headerRow, string.Empty }.Concat(report.Columns.Select(c => (object)(line.Values.GetValueOrDefault(c) ?? string.Empty))).ToArray());
            // The passed or failed fill covers only the report's columns, from column 3 on.
            sheet.Range(row, 3, row, 2 + report.Columns.Count).Style.Fill.BackgroundColor = line.Passed ? ReportColor4 : ReportColor5;
            // The row grows to the picture's height (pixels at 96 dpi to points) with a margin.
            if (picture(line) is { } image && InsertPicture(sheet, row, image) is { } height) sheet.Row(row).Height = height * 0.75 + 6;
        }
        FormatTable(sheet, headerRow, row, 2 + report.Columns.Count, new[] { 5d, 29d }.Concat(report.Columns.Select(_ => 20d)).ToArray());
        // The first two facts double as the signers, and their blocks are placed two rows below
        // the last table row, at columns 1 and 7.
        var signers = report.Facts.Take(2).ToArray();
        for (var i = 0; i < signers.Length; i++) WriteLabelBlock(sheet, row + 2, 1 + i * 6, signers[i].Key, signers[i].Value);
        ReportExport.WriteTextToSheet(workbook, data);
        workbook.SaveAs(path);
    }
}
