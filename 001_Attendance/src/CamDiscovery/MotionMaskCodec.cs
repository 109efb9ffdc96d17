using System.Globalization;
using System.Text.Json.Nodes;

namespace CamDiscovery;

/// <summary>
/// The 22 × 18 motion mask grid in its text form (one '0' or '1' per cell, rows separated by
/// commas) and the hex, base64 and JSON forms it is converted to and from.
/// </summary>
public static class MotionMaskCodec
{
    /// <summary>
    /// Twenty-two columns fit in the 24 bits of six hex digits and in the low bits of a long.
    /// </summary>
    public const int Columns = 22, Rows = 18;

    /// <summary>Parses "0011...,0100..." (rows separated by commas) into a 18×22 bool grid.</summary>
    public static bool[,] ParseGrid(string? value)
    {
        var zones = new bool[Rows, Columns];

        // Null reads as an empty grid. Missing rows or cells stay off, extra ones are ignored, and
        // any character but '1' is off.
        string[] rows = (value ?? string.Empty).Split(',');

        for (int row = 0; row < Math.Min(Rows, rows.Length); row++)
        {
            for (int column = 0; column < Math.Min(Columns, rows[row].Length); column++)
            {
                zones[row, column] = rows[row][column] == '1';
            }
        }

        return zones;
    }

    /// <summary>Renders an 18×22 bool grid in the text form.</summary>
    public static string FormatGrid(bool[,] zones)
    {
        // Always 18 rows of 22 characters. The array must be at least that large.
        return string.Join(",", Enumerable.Range(0, Rows).Select(row => new string([.. Enumerable.Range(0, Columns).Select(column => zones[row, column] ? '1' : '0')])));
    }

    /// <summary>
    /// Reads a grid written as six hex digits per row, the first column in the highest of the
    /// 24 bits.
    /// </summary>
    public static string FromHexGrid(string value)
    {
        var zones = new bool[Rows, Columns];

        // A trailing partial row is ignored. A row that is not valid hex is left all off.
        for (int row = 0; row < Rows && (row + 1) * 6 <= value.Length; row++)
        {
            if (!uint.TryParse(value.AsSpan(row * 6, 6), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint bits))
            {
                continue;
            }

            for (int column = 0; column < Columns; column++)
            {
                // For example, "c00000" turns on columns 0 and 1. The lowest two bits are never
                // read.
                zones[row, column] = (bits & (1u << (23 - column))) != 0;
            }
        }

        return FormatGrid(zones);
    }

    /// <summary>The hex form of a text-form grid, as read by <see cref="FromHexGrid"/>.</summary>
    public static string ToHexGrid(string value)
    {
        bool[,] zones = ParseGrid(value);

        return string.Concat(Enumerable.Range(0, Rows).Select(row =>
        {
            uint bits = 0;

            for (int column = 0; column < Columns; column++)
            {
                if (zones[row, column])
                {
                    bits |= 1u << (23 - column);
                }
            }

            // Always six lowercase digits, so 18 rows give 108 characters.
            return bits.ToString("x6", CultureInfo.InvariantCulture);
        }));
    }

    /// <summary>
    /// Reads a base64, PackBits-compressed bitmap of <paramref name="columns"/> × <paramref name="rows"/>
    /// cells (most significant bit first) and scales it to the grid.
    /// </summary>
    public static string FromBase64Scaled(string value, int columns, int rows)
    {
        if (columns <= 0 || rows <= 0)
        {
            throw new ArgumentException("The grid needs a size");
        }

        // Invalid base64 throws FormatException. A bitmap shorter than columns × rows bits reads
        // as off past its end.
        byte[] data = RleDecode(Convert.FromBase64String(value.Trim()));
        var zones = new bool[Rows, Columns];

        for (int row = 0; row < Rows; row++)
        {
            for (int column = 0; column < Columns; column++)
            {
                // Each grid cell takes the source cell at or below its proportional position. With
                // 44 source columns, grid column 5 reads column 10.
                zones[row, column] = Cell(Math.Min(columns - 1, column * columns / Columns), Math.Min(rows - 1, row * rows / Rows));
            }
        }

        return FormatGrid(zones);

        bool Cell(int cellColumn, int cellRow)
        {
            int bit = cellRow * columns + cellColumn;

            return bit / 8 < data.Length && (data[bit / 8] & (0x80 >> bit % 8)) != 0;
        }
    }

    /// <summary>The form read by <see cref="FromBase64Scaled"/>: the grid scaled to
    /// <paramref name="columns"/> × <paramref name="rows"/> cells, one bit each.</summary>
    public static string ToBase64Scaled(string value, int columns, int rows)
    {
        if (columns <= 0 || rows <= 0)
        {
            throw new ArgumentException("The grid needs a size");
        }

        bool[,] zones = ParseGrid(value);
        // Bits are packed row after row with no padding per row, rounded up to whole bytes. For
        // example, 44 × 36 cells take 198 bytes.
        byte[] data = new byte[(columns * rows + 7) / 8];

        for (int row = 0; row < rows; row++)
        {
            for (int column = 0; column < columns; column++)
            {
                if (zones[Math.Min(Rows - 1, row * Rows / rows), Math.Min(Columns - 1, column * Columns / columns)])
                {
                    int bit = row * columns + column;
                    data[bit / 8] |= (byte)(0x80 >> bit % 8);
                }
            }
        }

        return Convert.ToBase64String(RleEncode(data));
    }

    /// <summary>PackBits, the RLE the bitmap is base64-encoded in.</summary>
    public static byte[] RleDecode(byte[] data)
    {
        List<byte> output = [];
        int position = 0;

        while (position < data.Length)
        {
            // A header n ≥ 0 copies the next n+1 bytes. A header of -1 to -127 repeats the next
            // byte 1-n times, so FE AA gives AA AA AA. A header of -128 is skipped.
            sbyte value = unchecked((sbyte)data[position++]);

            if (value >= 0)
            {
                for (int count = 0; count <= value && position < data.Length; count++)
                {
                    output.Add(data[position++]);
                }
            }
            else if (value != sbyte.MinValue && position < data.Length)
            {
                byte datum = data[position++];

                for (int count = 0; count < 1 - value; count++)
                {
                    output.Add(datum);
                }
            }
        }

        return [.. output];
    }

    public static byte[] RleEncode(byte[] data)
    {
        List<byte> output = [];
        int position = 0;

        while (position < data.Length)
        {
            int run = 1;

            // A run is capped at 128 bytes, header 0x81.
            while (position + run < data.Length && run < 128 && data[position + run] == data[position])
            {
                run++;
            }

            if (run > 1)
            {
                output.Add(unchecked((byte)(sbyte)(1 - run)));
                output.Add(data[position]);
                position += run;
            }
            else
            {
                int origin = position;

                // A literal stops before any byte equal to its successor, so that pair starts a
                // run. The cap is 128 bytes, header 127. For example, 00 00 00 05 encodes as FE 00
                // 00 05.
                while (position < data.Length && position - origin < 128 && (position + 1 >= data.Length || data[position + 1] != data[position]))
                {
                    position++;
                }

                if (position == origin)
                {
                    position++;
                }

                output.Add((byte)(position - origin - 1));

                for (int index = origin; index < position; index++)
                {
                    output.Add(data[index]);
                }
            }
        }

        return [.. output];
    }

    /// <summary>Reads a JSON array of integers, one bit mask per row, the first column in the lowest bit.</summary>
    public static string FromJsonGrid(JsonArray values)
    {
        var zones = new bool[Rows, Columns];

        for (int row = 0; row < Math.Min(Rows, values.Count); row++)
        {
            // A null or non-integer entry leaves its row off. Bits above column 21 are ignored.
            if (!long.TryParse(values[row]?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long bits))
            {
                continue;
            }

            for (int column = 0; column < Columns; column++)
            {
                // The lowest bit is column 0, the reverse of the hex form. For example, 3 turns on
                // columns 0 and 1.
                zones[row, column] = (bits & (1L << column)) != 0;
            }
        }

        return FormatGrid(zones);
    }

    /// <summary>Writes <paramref name="text"/> into an existing bit-mask JSON array.</summary>
    public static void ToJsonGrid(JsonArray target, string? text)
    {
        bool[,] zones = ParseGrid(text);

        // Only rows already in the array are written. It is not grown, and entries past row 18 are
        // left as they are.
        for (int row = 0; row < Math.Min(Rows, target.Count); row++)
        {
            long bits = 0;

            for (int column = 0; column < Columns; column++)
            {
                if (zones[row, column])
                {
                    bits |= 1L << column;
                }
            }

            target[row] = bits;
        }
    }
}
