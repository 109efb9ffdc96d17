using ClosedXML.Excel;

namespace App.Cameras;

/// <summary>
/// A plain one-sheet workbook: the summary lines, a blank row, the header row and one row per
/// record; read back as the text of every used row of the first sheet.
/// </summary>
internal static class ExcelFile
{
    public static void ExportToExcel(string path, string sheetName, IReadOnlyList<string> summaryLines,
        IReadOnlyList<string> columns, IEnumerable<IReadOnlyList<object>> rows)
    {
        using var workbook = new XLWorkbook();
        IXLWorksheet sheet = workbook.AddWorksheet(sheetName);
        int row = 1;
        foreach (string line in summaryLines)
        {
            sheet.Cell(row++, 1).Value = line;
        }
        if (summaryLines.Count > 0)
        {
            row++;
        }
        int headerRow = row;
        for (int column = 0; column < columns.Count; column++)
        {
            sheet.Cell(headerRow, column + 1).Value = columns[column];
        }
        sheet.Row(headerRow).Style.Font.Bold = true;
        foreach (IReadOnlyList<object> values in rows)
        {
            row++;
            for (int column = 0; column < values.Count; column++)
            {
                sheet.Cell(row, column + 1).Value = ToCellValue(values[column]);
            }
        }
        if (columns.Count > 0)
        {
            sheet.Range(headerRow, 1, row, columns.Count).SetAutoFilter();
            sheet.SheetView.FreezeRows(headerRow);
            sheet.Columns(1, columns.Count).AdjustToContents();
        }
        workbook.SaveAs(path);
    }

    public static IReadOnlyList<IReadOnlyList<string>> ImportFromExcel(string path)
    {
        using var workbook = new XLWorkbook(path);
        IXLWorksheet sheet = workbook.Worksheets.First();
        var rows = new List<IReadOnlyList<string>>();
        foreach (IXLRow row in sheet.RowsUsed())
        {
            int last = row.LastCellUsed().Address.ColumnNumber;
            var cells = new string[last];
            for (int column = 1; column <= last; column++)
            {
                cells[column - 1] = row.Cell(column).GetFormattedString();
            }
            rows.Add(cells);
        }
        return rows;
    }

    private static XLCellValue ToCellValue(object value) => value switch
    {
        null => Blank.Value,
        string text => text,
        int number => number,
        long number => number,
        double number => number,
        decimal number => number,
        bool flag => flag,
        DateTime time => time,
        _ => value.ToString(),
    };
}
