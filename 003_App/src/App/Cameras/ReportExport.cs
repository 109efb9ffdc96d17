using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using ClosedXML.Excel;
using Localization;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.IO;

namespace App.Cameras;

/// <summary>
/// Ghi dữ liệu nghiệm thu vào tệp xuất và đọc lại từ từ khóa PDF hoặc từ trang tính ẩn của tệp .xlsx.
/// </summary>
internal static class ReportExport
{
    private const string AppName = "CamMesh";
    /// <summary>
    /// Each cell holds at most this many characters; longer text is split across several rows of
    /// column A.
    /// </summary>
    private const int CellLimit = 30_000; // dưới giới hạn 32 767 ký tự của một ô
    internal const string ReportPartPath = "/CamMeshNghiemThu";
    private const string Open = "<script type=\"application/x-cammesh\" id=\"cammesh-nghiemthu\">";

    public static void WriteTextToSheet(XLWorkbook workbook, string text)
    {
        var sheet = workbook.AddWorksheet(StringTable.StringAt72());
        // Text of 65,000 characters fills three cells: 30,000, 30,000 and 5,000 characters in rows
        // 1 to 3. Empty text writes no cell but still adds the sheet.
        for (var index = 0; index * CellLimit < text.Length; index++)
            sheet.Cell(index + 1, 1).Value = text.Substring(index * CellLimit, Math.Min(CellLimit, text.Length - index * CellLimit));
        // VeryHidden keeps the sheet out of the normal unhide list in Excel.
        sheet.Visibility = XLWorksheetVisibility.VeryHidden;
    }

    public static string WrapInMarkers(string text) => StringTable.StringAt73() + text + StringTable.StringAt74();

    private static string ReadPdfKeywords(string path)
    {
        try
        {
            // Import mode is enough to read the document info dictionary.
            using var document = PdfReader.Open(path, PdfDocumentOpenMode.Import);
            var value = document.Info.Elements.GetString(StringTable.StringAt80());
            // An empty or absent keyword value is treated the same as no value, so callers get
            // null in both cases.
            return value != null && value.Length > 0 ? value : null;
        }
        catch (Exception exception) when (exception is PdfReaderException or InvalidOperationException or NotSupportedException) { return null; }
    }

    /// <summary>
    /// Reads the package as raw zip XML rather than through ClosedXML, resolving the sheet by name,
    /// then through its relationship id to its part path.
    /// </summary>
    private static string ReadWorkbookText(string path)
    {
        XNamespace ns = StringTable.StringAt81();
        XNamespace rel = StringTable.StringAt82();
        XNamespace packageRel = StringTable.StringAt83();
        try
        {
            using var archive = ZipFile.OpenRead(path);
            XDocument Part(string part)
            {
                var entry = archive.GetEntry(part);
                if (entry is null)
                    return null;
                using var stream = entry.Open();
                return XDocument.Load(stream);
            }

            var relationshipId = Part(StringTable.StringAt84())?.Descendants(ns + StringTable.StringAt85()).FirstOrDefault(p => (string)p.Attribute(StringTable.SheetNameAttribute()) == StringTable.StringAt72())?.Attribute(rel + StringTable.StringAt86())?.Value;
            var relation = relationshipId is null ? null : Part(StringTable.StringAt87())?.Descendants(packageRel + StringTable.StringAt88()).FirstOrDefault(r => (string)r.Attribute(StringTable.RelationshipIdAttribute()) == relationshipId)?.Attribute((XName)StringTable.StringAt89())?.Value;
            // A target starting with a slash is absolute within the package, so the slash is
            // stripped to form a zip entry name; any other target gets a prefix added.
            var sheetData = relation is null ? null : Part(relation.StartsWith('/') ? relation[1..] : StringTable.StringAt90() + relation);
            if (sheetData is null)
                return null;

            // The shared string table is loaded lazily, only when the first cell of that type is
            // met.
            string[] shared = null;
            var text = new System.Text.StringBuilder();
            foreach (var cell in sheetData.Descendants(ns + StringTable.StringAt91()))
            {
                var type = (string)cell.Attribute((XName)StringTable.StringAt92());
                if (type == StringTable.StringAt93())
                {
                    // Concatenates every text run of the cell, so rich text with several runs
                    // reads back as one string.
                    text.Append(string.Concat(cell.Descendants(ns + StringTable.StringAt92()).Select(t => t.Value)));
                }
                else if (type == StringTable.StringAt94())
                {
                    text.Append(cell.Element(ns + StringTable.StringAt96())?.Value);
                }
                else if (type == StringTable.StringAt95())
                {
                    shared ??= Part(StringTable.StringAt97())?.Root?.Elements(ns + StringTable.StringAt98()).Select(p => string.Concat(p.Descendants(ns + StringTable.StringAt92()).Select(t => t.Value))).ToArray() ?? [];
                    // An index that does not parse or falls outside the table is skipped rather
                    // than failing the read.
                    if (int.TryParse(cell.Element(ns + StringTable.StringAt96())?.Value, out var index) && index >= 0 && index < shared.Length)
                        text.Append(shared[index]);
                }
            }
            // Null signals that no text was found, matching the other reader.
            return text.Length > 0 ? text.ToString() : null;
        }
        catch (Exception exception) when (exception is InvalidDataException or System.Xml.XmlException) { return null; }
    }

    private static readonly Regex Marker = new(Regex.Escape(StringTable.StringAt73()) + StringTable.StringAt99(), RegexOptions.CultureInvariant);

    public static string Serialize(AcceptanceReport report) => JsonSerializer.Serialize(report);

    /// <summary>The data script of an HTML report: the text between the markers inside the script element.</summary>
    public static string EmbedInHtml(string text) => Open + WrapInMarkers(text) + "</script>";

    /// <summary>
    /// The data an export carries, found again by the file's extension: the hidden sheet of a
    /// workbook, the keywords of a PDF or the data script of a web page; null when it holds none.
    /// </summary>
    public static string ReadReportText(string path)
    {
        switch (Path.GetExtension(path).ToLowerInvariant())
        {
            case ".xlsx":
                return ReadWorkbookText(path);
            case ".pdf":
                return Unwrap(ReadPdfKeywords(path));
            default:
                var html = File.ReadAllText(path);
                var start = html.IndexOf(Open, StringComparison.Ordinal);
                return start < 0 ? null : Unwrap(html[(start + Open.Length)..]);
        }
    }

    /// <summary>The acceptance report in an exported file (a CSV file by its rows); null when it holds none.</summary>
    public static AcceptanceReport ReadReport(string path)
    {
        if (Path.GetExtension(path).Equals(".csv", StringComparison.OrdinalIgnoreCase))
            return ReadCsv(path);
        var text = ReadReportText(path);
        try
        {
            return text is null ? null : JsonSerializer.Deserialize<AcceptanceReport>(text);
        }
        catch (JsonException) { return null; }
    }

    private static string Unwrap(string text)
    {
        var match = text is null ? null : Marker.Match(text);
        return match is { Success: true } ? match.Groups[1].Value : null;
    }

    /// <summary>
    /// One header row (device, camera, channel, passed and the report's columns) and one row per
    /// channel; every cell quoted.
    /// </summary>
    public static void WriteCsv(string path, AcceptanceReport report)
    {
        var text = new StringBuilder();
        void Line(IEnumerable<string> cells) => text.Append(string.Join(",", cells.Select(c => "\"" + c.Replace("\"", "\"\"") + "\""))).Append("\r\n");
        Line(new[] { "device", "camera", "channel", "passed" }.Concat(report.Columns));
        foreach (var row in report.Rows)
            Line(new[] { row.Device.ToString(), row.Camera, row.Channel.ToString(System.Globalization.CultureInfo.InvariantCulture), row.Passed ? "1" : "0" }
                .Concat(report.Columns.Select(c => row.Values.GetValueOrDefault(c) ?? string.Empty)));
        File.WriteAllText(path, text.ToString(), new UTF8Encoding(true));
    }

    private static AcceptanceReport ReadCsv(string path)
    {
        var lines = ParseCsv(File.ReadAllText(path));
        if (lines.Count == 0 || lines[0].Count < 4)
            return null;
        var columns = lines[0].Skip(4).ToArray();
        var rows = lines.Skip(1).Where(cells => cells.Count == lines[0].Count).Select(cells => new AcceptanceRow(
            Guid.Parse(cells[0]), cells[1], int.Parse(cells[2], System.Globalization.CultureInfo.InvariantCulture), cells[3] == "1",
            columns.Select((c, i) => (c, cells[4 + i])).ToDictionary(p => p.c, p => p.Item2))).ToArray();
        return new AcceptanceReport(File.GetLastWriteTime(path), new Dictionary<string, string>(), columns, rows);
    }

    /// <summary>Cells of each line; a quoted cell may hold commas, line breaks and doubled quotes.</summary>
    private static List<List<string>> ParseCsv(string text)
    {
        var lines = new List<List<string>>();
        var cells = new List<string>();
        var cell = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (quoted)
            {
                if (c != '"') cell.Append(c);
                else if (i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                else quoted = false;
            }
            else if (c == '"') quoted = true;
            else if (c == ',') { cells.Add(cell.ToString()); cell.Clear(); }
            else if (c == '\n')
            {
                cells.Add(cell.ToString()); cell.Clear();
                lines.Add(cells); cells = new List<string>();
            }
            else if (c != '\r') cell.Append(c);
        }
        if (cell.Length > 0 || cells.Count > 0) { cells.Add(cell.ToString()); lines.Add(cells); }
        return lines;
    }
}

/// <summary>
/// An acceptance report: when it was made, the form's facts (the two signers first), its columns and
/// one row per channel.
/// </summary>
internal sealed record AcceptanceReport(DateTime At, IReadOnlyDictionary<string, string> Facts, IReadOnlyList<string> Columns, IReadOnlyList<AcceptanceRow> Rows);

/// <summary>One channel of the report: its camera, whether it passed, and its values by column.</summary>
internal sealed record AcceptanceRow(Guid Device, string Camera, int Channel, bool Passed, IReadOnlyDictionary<string, string> Values);
