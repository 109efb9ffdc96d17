/*
 * Turns an attendance summary report into a flat list of ReportTable records and writes that list
 * as a workbook, a PDF or a web page. Export builds the tables first: the two charts become
 * label-by-series count tables, each non-empty breakdown becomes a count-and-share table, and the
 * forecast adds two more when it covers at least one day. The list is serialized once and given to
 * the workbook and PDF writers. The workbook writer threads a SheetWriterState by ref so sheet
 * names stay unique and each table adds a linked row to the first sheet. The PDF writer writes
 * contents entries before the tables, pointing at bookmarks that the headings create later.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using ClosedXML.Excel;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using Localization;

namespace App.Charting;

internal static partial class ReportBuilder
{
    public const string ExportFilter = "Excel (*.xlsx)|*.xlsx|PDF (*.pdf)|*.pdf|Trang web (*.html)|*.html";
    public const int LargeRowCount = 3000;
    public const int SmallRowCount = 300;
    public const int MaxCellCount = 50_000;
    public const int MediumRowCount = 200;
    public const int MaxTotalRows = 100_000;

    /// <summary>
    /// Values of 10 or more, and whole values, use the first format string; other values use the
    /// second. Both use DisplayCulture. For example, 3.0 and 12.7 take the first format and 2.5
    /// takes the second.
    /// </summary>
    private static string FormatNumber(double value)
    {
        return value.ToString(value >= 10 || value == System.Math.Round(value) ? StringTable.Kl() : StringTable.Lj(), DisplayCulture);
    }

    /// <summary>
    /// The invariant culture gives plain digits. ParseNumber reads these back when the workbook
    /// turns the bar column into numbers.
    /// </summary>
    private static string FormatCount(int value)
    {
        return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A zero total returns a fixed string, which avoids dividing by zero. Otherwise the share is
    /// computed in double before formatting. For example, part 3 of total 12 gives 25, then the
    /// suffix is appended.
    /// </summary>
    private static string FormatPercent(int part, int total)
    {
        return total == 0 ? StringTable.StringAt2() : (100d * part / total).ToString(StringTable.StringAt159(), DisplayCulture) + StringTable.Mr();
    }

    /// <summary>
    /// Skips to the first digit, then keeps the run of digits, commas and periods. For example, "x
    /// 42 y" yields "42", which parses to 42. Text with no digit yields an empty string, TryParse
    /// fails, and the result is 0.
    /// </summary>
    private static double ParseNumber(string text)
    {
        string digits = new string(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.TakeWhile(System.Linq.Enumerable.SkipWhile(text, c => !char.IsDigit(c)), c => char.IsDigit(c) || c == ',' || c == '.')));

        // One token is removed and the remaining commas become periods, so the invariant parse
        // sees a single decimal point.
        return double.TryParse(digits.Replace(StringTable.dI(), StringTable.StringAt2()).Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double value)
            ? value
            : 0d;
    }

    private static void WriteHeaderCell(ClosedXML.Excel.IXLCell cell, string text)
    {
        cell.Value = (ClosedXML.Excel.XLCellValue)text;
        // The style calls chain, so bold, fill and a thin bottom border are all set on the same
        // cell style.
        cell.Style.Font.SetBold()
          .Fill.SetBackgroundColor(HeaderFill)
          .Border.SetBottomBorder(ClosedXML.Excel.XLBorderStyleValues.Thin);
    }

    /// <summary>
    /// Every string put into the PDF passes through here, including titles, headings, cells, notes
    /// and the document info title.
    /// </summary>
    private static string PdfText(string text)
    {
        return text.Replace(StringTable.Nq(), StringTable.NR());
    }

    /// <summary>
    /// Sets A4 landscape with 10 mm margins, which leaves 277 mm of usable width; this is the same
    /// width as ContentWidth. The footer places page-number and page-count fields between fixed
    /// texts, and the renderer fills these in.
    /// </summary>
    private static Section AddLandscapeSection(Document document)
    {
        Section section = document.AddSection();
        PageSetup setup = section.PageSetup;
        setup.PageFormat = PageFormat.A4;
        setup.Orientation = MigraDocCore.DocumentObjectModel.Orientation.Landscape;
        setup.LeftMargin = setup.RightMargin = setup.BottomMargin = setup.TopMargin = Unit.FromMillimeter(10);
        setup.FooterDistance = Unit.FromMillimeter(4);

        Paragraph footer = section.Footers.Primary.AddParagraph();
        footer.Format.Alignment = ParagraphAlignment.Right;
        footer.Format.Font.Size = 7;
        footer.Format.Font.Color = MutedColor;
        footer.AddText(StringTable.Ny());
        footer.AddPageField();
        footer.AddText(StringTable.StringAt268());
        footer.AddNumPagesField();
        return section;
    }

    /// <summary>
    /// Each column gets a share of the width in proportion to its weight. For example, 277 mm with
    /// weights 1, 1, 2 gives columns of 69.25, 69.25 and 138.5 mm. Header cells are looked up by
    /// index, so the weights need at least as many entries as the headers.
    /// </summary>
    private static MigraDocCore.DocumentObjectModel.Tables.Table AddTable(Section section, IReadOnlyList<string> headers, IReadOnlyList<double> weights, Unit width)
    {
        MigraDocCore.DocumentObjectModel.Tables.Table table = section.AddTable();
        table.Borders.Color = BorderColor;
        table.Borders.Width = 0.5;
        table.LeftPadding = table.RightPadding = Unit.FromMillimeter(1.2);
        table.TopPadding = table.BottomPadding = Unit.FromMillimeter(0.6);

        double total = System.Linq.Enumerable.Sum(weights);
        foreach (double weight in weights)
        {
            table.AddColumn(Unit.FromPoint(width.Point * weight / total));
        }

        MigraDocCore.DocumentObjectModel.Tables.Row header = table.AddRow();
        // HeadingFormat makes MigraDoc repeat this row at the top of every page the table spans.
        header.HeadingFormat = true;
        header.Shading.Color = HeaderShading;
        for (int i = 0; i < headers.Count; i++)
        {
            header.Cells[i].AddParagraph(PdfText(headers[i])).Format.Font.Bold = true;
        }
        return table;
    }

    private static readonly string[] OverviewLabels =
    [
        StringTable.GT(), StringTable.FO(), StringTable.StringAt19(), StringTable.gu(),
        StringTable.IP(), StringTable.mt(), StringTable.ln(), StringTable.IO(),
        StringTable.lO(), StringTable.Nw(), StringTable.Ko(), StringTable.Nm(),
        StringTable.nz()
    ];

    /// <summary>
    /// FormatNumber and FormatPercent use this culture; workbook numbers and counts do not.
    /// </summary>
    private static readonly System.Globalization.CultureInfo DisplayCulture
        = System.Globalization.CultureInfo.GetCultureInfo(StringTable.jx());

    private static readonly ClosedXML.Excel.XLColor TitleColor = ClosedXML.Excel.XLColor.FromHtml(StringTable.StringAt302());
    private static readonly ClosedXML.Excel.XLColor HeaderFill = ClosedXML.Excel.XLColor.FromHtml(StringTable.OA());
    /// <summary>
    /// Used for the PDF title and headings. TitleColor plays the same role in the workbook and also
    /// colours the data bars.
    /// </summary>
    private static readonly MigraDocCore.DocumentObjectModel.Color AccentColor = MigraDocCore.DocumentObjectModel.Color.FromRgb(200, 16, 46);
    private static readonly MigraDocCore.DocumentObjectModel.Color HeaderShading = MigraDocCore.DocumentObjectModel.Color.FromRgb(244, 236, 228);
    private static readonly MigraDocCore.DocumentObjectModel.Color BorderColor = MigraDocCore.DocumentObjectModel.Color.FromRgb(217, 212, 206);
    private static readonly MigraDocCore.DocumentObjectModel.Color MutedColor = MigraDocCore.DocumentObjectModel.Color.FromRgb(107, 107, 112);
    /// <summary>
    /// Equals 297 mm of A4 landscape width minus the two 10 mm side margins.
    /// </summary>
    private static readonly Unit ContentWidth = Unit.FromMillimeter(277);

    /// <summary>
    /// Drops the seven characters that Excel forbids in sheet names and cuts the name to Excel's
    /// 31-character limit. It then tries numbered suffixes from 2 upward until the name is new.
    /// Adding a name to the set also reserves it.
    /// </summary>
    private static string UniqueSheetName(string name, ref SheetWriterState state)
    {
        string baseName = new string(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(name, c => c is not ('*' or '/' or ':' or '?' or '[' or '\\' or ']'))));
        baseName = baseName.Length > 31 ? baseName.Substring(0, 31) : baseName;
        string candidate = baseName;
        int suffixNumber = 2;
        while (!state.UsedSheetNames.Add(candidate))
        {
            // Đủ 31 ký tự vẫn được nếu luôn cắt phần gốc trước khi nối hậu tố.
            string suffix = StringTable.StringAt300() + suffixNumber + StringTable.StringAt301();
            // For example, with a 30-character base and a 4-character suffix, the base is cut to
            // 27 characters so the result is 31 characters.
            candidate = (baseName.Length + suffix.Length > 31 ? baseName.Substring(0, 31 - suffix.Length) : baseName) + suffix;
            suffixNumber++;
        }
        return candidate;
    }

    /// <summary>
    /// Writes one row of the first sheet: a link to the table sheet, the title, and the row count.
    /// NextRow is advanced through ref so the next call uses the row below.
    /// </summary>
    private static void AddIndexRow(string sheetName, string title, int rowCount, ref SheetWriterState state)
    {
        ClosedXML.Excel.IXLCell link = state.Worksheet.Cell(state.NextRow, 1);
        link.Value = (ClosedXML.Excel.XLCellValue)sheetName;
        // The sheet's final, deduplicated name is used so the link target matches the sheet that
        // actually exists.
        link.SetHyperlink(new ClosedXML.Excel.XLHyperlink(StringTable.Oa() + sheetName + StringTable.OB()));
        link.Style.Font.SetFontColor(ClosedXML.Excel.XLColor.FromHtml(StringTable.Ob())).Font.SetUnderline();
        state.Worksheet.Cell(state.NextRow, 2).Value = (ClosedXML.Excel.XLCellValue)title;
        state.Worksheet.Cell(state.NextRow, 3).Value = (ClosedXML.Excel.XLCellValue)rowCount;
        state.NextRow++;
    }

    /// <summary>
    /// Row 1 holds a link back to the index, row 2 holds the title, and row 3 is left empty;
    /// ExportWorkbook starts the table at row 4.
    /// </summary>
    private static ClosedXML.Excel.IXLWorksheet AddSheet(string name, string title, ref SheetWriterState state)
    {
        ClosedXML.Excel.IXLWorksheet sheet = state.Workbook.Worksheets.Add(UniqueSheetName(name, ref state));
        ClosedXML.Excel.IXLCell      back  = sheet.Cell(1, 1);
        back.Value = (ClosedXML.Excel.XLCellValue)StringTable.OC();
        back.SetHyperlink(new ClosedXML.Excel.XLHyperlink(StringTable.Oc()));
        back.Style.Font.SetFontColor(ClosedXML.Excel.XLColor.FromHtml(StringTable.Ob())).Font.SetUnderline();
        sheet.Cell(2, 1).Value = (ClosedXML.Excel.XLCellValue)title;
        sheet.Cell(2, 1).Style.Font.SetBold().Font.SetFontSize(13).Font.SetFontColor(TitleColor);
        return sheet;
    }

    private static void AddTocEntry(string title, string bookmark, int depth, ref DocumentSectionState state)
    {
        Paragraph entry = state.Section.AddParagraph();
        // A right-aligned tab stop 2 mm before the content edge with a dot leader pushes the page
        // number to the margin.
        entry.Format.TabStops.AddTabStop(ContentWidth - Unit.FromMillimeter(2), TabAlignment.Right, TabLeader.Dots);
        entry.Format.LeftIndent = Unit.FromMillimeter(depth * 6);

        Hyperlink link = entry.AddHyperlink(bookmark);
        link.AddText(PdfText(title));
        link.AddTab();
        // The page number is resolved at render time from a bookmark of the same name, which
        // AddHeading creates with the table's Id.
        link.AddPageRefField(bookmark);
    }

    internal static Paragraph AddHeading(Section section, string title, string bookmark, OutlineLevel level)
    {
        Paragraph p = section.AddParagraph();
        p.AddBookmark(bookmark, true);
        p.AddText(PdfText(title));
        p.Format.OutlineLevel = level;
        p.Format.Font.Bold = true;
        // First-level headings are 12 pt and all other levels are 10.5 pt.
        p.Format.Font.Size = level == OutlineLevel.Level1 ? 12 : 10.5;
        p.Format.Font.Color = AccentColor;
        p.Format.SpaceAfter = Unit.FromMillimeter(2);
        // KeepWithNext stops a heading from being left alone at the bottom of a page without its
        // table.
        p.Format.KeepWithNext = true;
        return p;
    }

    internal static string EncodeHtml(string text)
    {
        // Escapes characters such as <, > and & so that report text cannot break the page markup.
        return WebUtility.HtmlEncode(text);
    }

    /// <summary>
    /// Writes the report in the format the file's extension names (ExportFilter): a workbook with a
    /// contents sheet and one sheet per table, a PDF with contents and one heading per table, or a
    /// web page. The PDF keywords and a hidden sheet carry the tables as JSON for ReportExport to
    /// read back.
    /// </summary>
    internal static void Export(string path, object result, bool open, System.Threading.CancellationToken token)
    {
        // The result must be a SummaryReport, otherwise the cast throws.
        var report = (global::Attendance.SummaryReport)result;
        List<ReportTable> tables = new List<ReportTable>();
        foreach (global::Attendance.Chart chart in new[] { report.Timeline, report.HoursOfDay })
        {
            var headers = new List<string> { chart.Axis };
            headers.AddRange(System.Linq.Enumerable.Select(chart.Series, s => s.Name));
            var rows = new List<IReadOnlyList<string>>();
            // Each row holds a label followed by that label's value from every series. This relies
            // on every series having at least as many values as there are labels.
            for (int i = 0; i < chart.Labels.Count; i++)
            {
                var cells = new List<string> { chart.Labels[i] };
                cells.AddRange(System.Linq.Enumerable.Select(chart.Series, s => FormatCount(s.Values[i])));
                rows.Add(cells);
            }
            // Ids run t1, t2 and so on in the order tables are added, so they are unique anchors.
            // A single-series chart marks column 1 as the bar column. With two or more series, Bar
            // is -1, so every cell stays text and no data bar is added.
            tables.Add(new ReportTable("t" + (tables.Count + 1), chart.Title, chart.Title, headers, rows, Bar: chart.Series.Count == 1 ? 1 : -1));
        }
        // The breakdowns, each count with its share of the table's total, and the forecast for the
        // day after the range (expected events by hour, daily rate by kind); empty ones are left out.
        foreach ((string title, IReadOnlyList<global::Attendance.CountBucket> buckets) in new[]
        {
            (StringTable.SummaryByKind(), report.ByKind), (StringTable.SummaryByCamera(), report.ByCamera),
            (StringTable.SummaryByObject(), report.ByObject), (StringTable.SummaryByDirection(), report.ByDirection),
            (StringTable.SummaryGenders(), report.Genders), (StringTable.SummaryAges(), report.Ages),
        })
        {
            // The total is taken over this table's buckets only, so the shares within one table
            // add up to about 100.
            int total = System.Linq.Enumerable.Sum(buckets, bucket => bucket.Count);
            AddBreakdown(title, [title, StringTable.SummaryCount(), StringTable.SummaryShare()],
                System.Linq.Enumerable.Select(buckets, bucket => new[] { bucket.Name, FormatCount(bucket.Count), FormatPercent(bucket.Count, total) }));
        }
        if (report.Forecast.Days > 0)
        {
            // Hours are labelled by index from the hours-of-day chart, which assumes it has a
            // label for every forecast hour.
            AddBreakdown(StringTable.SummaryForecast(), [report.HoursOfDay.Axis, StringTable.SummaryExpected()],
                System.Linq.Enumerable.Select(System.Linq.Enumerable.Range(0, report.Forecast.Hours.Length), hour => new[] { report.HoursOfDay.Labels[hour], FormatNumber(report.Forecast.Hours[hour]) }));
            AddBreakdown(StringTable.SummaryForecastKinds(), [StringTable.SummaryByKind(), StringTable.SummaryExpected()],
                System.Linq.Enumerable.Select(report.Forecast.Kinds, kind => new[] { kind.Kind, FormatNumber(kind.Rate) }));
        }
        // Serialized once before dispatch, so the workbook and the PDF embed the same JSON.
        string data = System.Text.Json.JsonSerializer.Serialize(tables);
        token.ThrowIfCancellationRequested();

        // The extension is lowercased, so .PDF also matches. Any other extension, or none,
        // produces HTML.
        switch (System.IO.Path.GetExtension(path).ToLowerInvariant())
        {
            case ".xlsx":
                ExportWorkbook(path, report, tables, data, token);
                break;
            case ".pdf":
                ExportPdf(path, report, tables, data, token);
                break;
            default:
                ExportHtml(path, report, tables, token);
                break;
        }

        void AddBreakdown(string title, IReadOnlyList<string> headers, IEnumerable<IReadOnlyList<string>> rows)
        {
            // The rows are materialized first so the lazy Select runs only once and the empty
            // check counts real rows.
            List<IReadOnlyList<string>> list = new List<IReadOnlyList<string>>(rows);
            if (list.Count > 0)
            {
                tables.Add(new ReportTable("t" + (tables.Count + 1), title, title, headers, list, Bar: 1));
            }
        }
    }

    private static void ExportWorkbook(string path, global::Attendance.SummaryReport report, List<ReportTable> tables, string data, System.Threading.CancellationToken token)
    {
        using var workbook = new ClosedXML.Excel.XLWorkbook();
        // NextRow starts at 4 so index rows sit below the filter in row 1 and the range in row 2.
        var state = new SheetWriterState { UsedSheetNames = new HashSet<string>(), Workbook = workbook, NextRow = 4 };
        // The index sheet's name is reserved first, so a table sheet whose name collides with it
        // gets a suffix instead.
        state.Worksheet = workbook.Worksheets.Add(UniqueSheetName(report.Filter, ref state));
        state.Worksheet.Cell(1, 1).Value = (ClosedXML.Excel.XLCellValue)report.Filter;
        state.Worksheet.Cell(1, 1).Style.Font.SetBold().Font.SetFontSize(13).Font.SetFontColor(TitleColor);
        state.Worksheet.Cell(2, 1).Value = (ClosedXML.Excel.XLCellValue)report.Range;
        foreach (ReportTable table in tables)
        {
            token.ThrowIfCancellationRequested();
            ClosedXML.Excel.IXLWorksheet sheet = AddSheet(table.Sheet, table.Title, ref state);
            for (int c = 0; c < table.Headers.Count; c++)
            {
                WriteHeaderCell(sheet.Cell(4, c + 1), table.Headers[c]);
            }
            for (int r = 0; r < table.Rows.Count; r++)
            {
                for (int c = 0; c < table.Rows[r].Count; c++)
                {
                    // Only the bar column is parsed into numbers, which the data bar needs; all
                    // other cells stay text. For example, with Bar 1 the row "Mon", "12" puts the
                    // number 12 in B5.
                    sheet.Cell(5 + r, c + 1).Value = c == table.Bar
                        ? (ClosedXML.Excel.XLCellValue)ParseNumber(table.Rows[r][c])
                        : (ClosedXML.Excel.XLCellValue)table.Rows[r][c];
                }
            }
            // The guard skips tables with no rows, where row 5 to row 4 would make an inverted
            // range.
            if (table.Bar >= 0 && table.Rows.Count > 0)
            {
                sheet.Range(5, table.Bar + 1, 4 + table.Rows.Count, table.Bar + 1).AddConditionalFormat().DataBar(TitleColor);
            }
            sheet.Columns(1, table.Headers.Count).AdjustToContents();
            AddIndexRow(sheet.Name, table.Title, table.Rows.Count, ref state);
        }
        state.Worksheet.Columns(1, 3).AdjustToContents();
        // The JSON is added after all table sheets are built and before the single save.
        global::App.Cameras.ReportExport.WriteTextToSheet(workbook, data);
        workbook.SaveAs(path);
    }

    private static void ExportPdf(string path, global::Attendance.SummaryReport report, List<ReportTable> tables, string data, System.Threading.CancellationToken token)
    {
        var document = new Document();
        document.Info.Title = PdfText(report.Filter);
        // Everything goes into one section; page breaks, not new sections, separate the tables.
        var state = new DocumentSectionState { Section = AddLandscapeSection(document) };
        Paragraph title = state.Section.AddParagraph(PdfText(report.Filter));
        title.Format.Font.Size = 14;
        title.Format.Font.Bold = true;
        title.Format.Font.Color = AccentColor;
        state.Section.AddParagraph(PdfText(report.Range)).Format.SpaceAfter = Unit.FromMillimeter(4);
        // Contents entries come first so they sit on the title page. Each entry refers to a
        // bookmark that the heading loop below creates.
        foreach (ReportTable table in tables)
        {
            AddTocEntry(table.Title, table.Id, 0, ref state);
        }
        foreach (ReportTable table in tables)
        {
            token.ThrowIfCancellationRequested();
            // The break before each table keeps the title page separate and starts every table on
            // a new page.
            state.Section.AddPageBreak();
            AddHeading(state.Section, table.Title, table.Id, OutlineLevel.Level1);
            // Equal weights split the width evenly. For example, three columns get about 92.3 mm
            // each.
            var weights = new double[table.Headers.Count];
            System.Array.Fill(weights, 1d);
            MigraDocCore.DocumentObjectModel.Tables.Table pdfTable = AddTable(state.Section, table.Headers, weights, ContentWidth);
            foreach (IReadOnlyList<string> cells in table.Rows)
            {
                MigraDocCore.DocumentObjectModel.Tables.Row row = pdfTable.AddRow();
                for (int c = 0; c < cells.Count; c++)
                {
                    row.Cells[c].AddParagraph(PdfText(cells[c]));
                }
            }
            // Note defaults to empty, so only tables that have a note get a trailing paragraph.
            if (table.Note.Length > 0)
            {
                state.Section.AddParagraph(PdfText(table.Note));
            }
        }
        token.ThrowIfCancellationRequested();
        // Passing true asks the renderer for Unicode text. Page and page-ref fields are resolved
        // during RenderDocument.
        var renderer = new MigraDocCore.Rendering.PdfDocumentRenderer(true) { Document = document };
        renderer.RenderDocument();
        // The keywords are set on the rendered PDF, after layout and before saving, wrapped in the
        // markers that ReportExport looks for.
        renderer.PdfDocument.Info.Keywords = global::App.Cameras.ReportExport.WrapInMarkers(data);
        renderer.PdfDocument.Save(path);
    }

    private static void ExportHtml(string path, global::Attendance.SummaryReport report, List<ReportTable> tables, System.Threading.CancellationToken token)
    {
        var html = new System.Text.StringBuilder();
        html.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>").Append(EncodeHtml(report.Filter)).Append("</title></head><body>");
        html.Append("<h1>").Append(EncodeHtml(report.Filter)).Append("</h1><p>").Append(EncodeHtml(report.Range)).Append("</p><ul>");
        foreach (ReportTable table in tables)
        {
            // Ids are t1, t2 and so on, so they are written without encoding. Each link points at
            // the h2 with the same id below.
            html.Append("<li><a href=\"#").Append(table.Id).Append("\">").Append(EncodeHtml(table.Title)).Append("</a></li>");
        }
        html.Append("</ul>");
        foreach (ReportTable table in tables)
        {
            token.ThrowIfCancellationRequested();
            html.Append("<h2 id=\"").Append(table.Id).Append("\">").Append(EncodeHtml(table.Title)).Append("</h2><table><thead><tr>");
            foreach (string header in table.Headers)
            {
                html.Append("<th>").Append(EncodeHtml(header)).Append("</th>");
            }
            html.Append("</tr></thead><tbody>");
            foreach (IReadOnlyList<string> cells in table.Rows)
            {
                html.Append("<tr>");
                foreach (string cell in cells)
                {
                    html.Append("<td>").Append(EncodeHtml(cell)).Append("</td>");
                }
                html.Append("</tr>");
            }
            html.Append("</tbody></table>");
            if (table.Note.Length > 0)
            {
                html.Append("<p>").Append(EncodeHtml(table.Note)).Append("</p>");
            }
        }
        html.Append("</body></html>");
        // The whole page is built in memory and written once, so a cancellation thrown during the
        // loop leaves no file.
        System.IO.File.WriteAllText(path, html.ToString(), System.Text.Encoding.UTF8);
    }

    /// <summary>
    /// Id serves as the anchor and bookmark, Sheet is the requested sheet name, and Bar is the
    /// numeric column index, with -1 meaning none.
    /// </summary>
    private sealed record ReportTable(
        string Id,
        string Sheet,
        string Title,
        IReadOnlyList<string> Headers,
        IReadOnlyList<IReadOnlyList<string>> Rows,
        string Note = "",
        int Bar = -1);

    /// <summary>
    /// A struct passed by ref, so NextRow increments made inside helpers carry back to the caller;
    /// a copy would lose them.
    /// </summary>
    private struct SheetWriterState
    {
        public HashSet<string> UsedSheetNames;

        public ClosedXML.Excel.IXLWorksheet Worksheet;

        public int NextRow;

        public ClosedXML.Excel.XLWorkbook Workbook;
    }

    private struct DocumentSectionState
    {
        public Section Section;
    }
}
