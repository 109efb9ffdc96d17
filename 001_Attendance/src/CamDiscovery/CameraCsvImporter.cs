/*
 * Turns a recorder export into table rows and reads table rows back into camera entries. Flatten
 * writes one row per camera in the same column order as ColumnNames and leaves the password column
 * unfilled. Import finds the header row, maps each column name to its position, and reads each row
 * below it that has an address. Header text is always compared after NormalizeHeader, so both
 * sides are folded the same way.
 */
using System.Globalization;

namespace CamDiscovery;

/// <summary>
/// 카메라 목록을 표(행 목록)로 펼치고, 표에서 카메라 목록을 읽어 들인다.
/// </summary>
public static class CameraCsvImporter
{
    /// <summary>표의 머리글 행. <see cref="Flatten"/>의 열 순서와 같다.</summary>
    public static readonly string[] ColumnNames =
    {
        Resources.Messages.aZ(), Resources.Messages.bR(), Resources.Messages.aIa(), Resources.Messages.bh(),
        Resources.Messages.Tv(), Resources.Messages.qy(), Resources.Messages.rf(), Resources.Messages.aIb(),
        Resources.Messages.aIC(), Resources.Messages.aIB(), Resources.Messages.QL(),
    };

    /// <summary>카메라마다 한 행. 비밀번호 열은 채우지 않는다.</summary>
    public static IEnumerable<IReadOnlyList<object>> Flatten(RecorderExport export)
    {
        return export.Cameras.Select<CameraEntry, IReadOnlyList<object>>(c => new App.Patterns.ReadOnlyArray<object>(new object[]
        {
            c.Slot, c.Name, Devices.TransportRouter.NormalizeProtocol(c.Protocol), c.Address, c.Port, c.User,
            Resources.Messages.aW(), c.MainStream, c.SubStream, c.Maker, c.Model,
        }));
    }

    /// <summary>
    /// 주소 열과 슬롯 열이 있는 첫 행을 머리글로 보고, 그 아래에서 주소가 있는 행을 카메라로 읽는다.
    /// </summary>
    public static IReadOnlyList<CameraEntry> Import(IReadOnlyList<IReadOnlyList<string>> rows)
    {
        // Stays -1 until a header row is found; the loop stops at the first match.
        var headerIndex = -1;
        for (var i = 0; i < rows.Count && headerIndex < 0; i++)
        {
            // A row counts as the header only if it has both the address and the slot column.
            if (rows[i].Select(NormalizeHeader).Contains(NormalizeHeader(Resources.Messages.bh()))
                && rows[i].Select(NormalizeHeader).Contains(NormalizeHeader(Resources.Messages.aZ())))
            {
                headerIndex = i;
            }
        }
        // Without a header row there is no way to locate columns, so the import fails instead of
        // returning nothing.
        if (headerIndex < 0)
            throw new InvalidDataException(Resources.Messages.aIA());

        // If a header name appears twice, say in columns 3 and 7, the lookup uses column 3.
        var columns = rows[headerIndex]
            .Select((header, index) => (Name: NormalizeHeader(header), Index: index))
            .GroupBy(p => p.Name)
            .ToDictionary(g => g.Key, g => g.First().Index);

        var cameras = new List<CameraEntry>();
        foreach (var row in rows.Skip(headerIndex + 1))
        {
            // Trims the cell and falls back to a placeholder when the column is absent or the row
            // is shorter than the header.
            string Cell(string column) =>
                columns.TryGetValue(NormalizeHeader(column), out var index) && index < row.Count
                    ? row[index].Trim()
                    : Resources.Messages.aW();

            // Missing or non-numeric text becomes 0, so a blank slot cell gives slot 0.
            int Number(string column) =>
                int.TryParse(Cell(column), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
                    ? value
                    : 0;

            // Rows with no address, such as blank or spacer rows, are skipped.
            if (Cell(Resources.Messages.bh()).Length != 0)
            {
                cameras.Add(new CameraEntry(
                    Number(Resources.Messages.aZ()),
                    Cell(Resources.Messages.bR()),
                    Cell(Resources.Messages.aIa()).ToUpperInvariant(),
                    Cell(Resources.Messages.bh()),
                    Number(Resources.Messages.Tv()),
                    Cell(Resources.Messages.qy()),
                    Cell(Resources.Messages.rf()),
                    Cell(Resources.Messages.aIB()),
                    Cell(Resources.Messages.QL()),
                    Cell(Resources.Messages.aIb()),
                    Cell(Resources.Messages.aIC())));
            }
        }
        return cameras;
    }

    internal static string NormalizeHeader(string header)
    {
        return DeviceDiscovery.SearchText.FoldDiacritics(header);
    }
}
