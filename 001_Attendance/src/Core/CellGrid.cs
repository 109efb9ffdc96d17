using Attendance;
using Devices;

namespace Core;

/// <summary>
/// Fire-rule grid over an area of the frame: Columns x Rows cells, row by row, each lit or dark.
/// Colourless grids (no colour in the picture) need more flicker before a fire is reported.
/// </summary>
public sealed class CellGrid(BoundingBox area, int columns, int rows, bool colourless = false)
{
    public BoundingBox Area { get; } = area;
    public int Columns { get; } = columns;
    public int Rows { get; } = rows;
    public bool Colourless { get; } = colourless;
    public bool[] Cells { get; } = new bool[columns * rows];

    /// <summary>Centre of cell <paramref name="index"/>.</summary>
    public Point2D CellCentre(int index)
        => new(Area.X + (index % Columns + 0.5) * Area.Width / Columns, Area.Y + (index / Columns + 0.5) * Area.Height / Rows);
}

/// <summary>State of one fire rule: the lit cells of recent frames, when a cell was last lit, and whether a fire is reported.</summary>
public sealed class FireState
{
    public Queue<(DateTime, bool[], int)> Looks { get; } = new();
    public DateTime LastLit { get; set; }
    public bool Burning { get; set; }
}
