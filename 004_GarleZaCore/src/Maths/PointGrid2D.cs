namespace GarleZa.Core.Maths;

/// <summary>A regular 2-D grid over point coordinates, reused across frames.</summary>
public sealed class PointGrid2D
{
    /// <summary>
    /// _inverseCell lets cell lookup multiply instead of divide; both arrays grow but never shrink,
    /// so repeated builds reuse them.
    /// </summary>
    private float _minX, _minY, _inverseCell;
    private int _columns, _rows;
    private int[] _cellStart = new int[64], _items = new int[64];

    /// <summary>The number of indexed points.</summary>
    public int Count { get; private set; }

    /// <summary>Builds the grid; <paramref name="cellSize"/> becomes a floor, enlarged only if the grid's cell count would otherwise exceed the larger of 64 or four times the point count.</summary>
    public void Build(System.ReadOnlySpan<float> xs, System.ReadOnlySpan<float> ys, float cellSize)
    {
        if (xs.Length != ys.Length)
        {
            throw new System.ArgumentException("Coordinate spans differ in length.");
        }

        if (cellSize <= 0f || !float.IsFinite(cellSize))
        {
            throw new System.ArgumentOutOfRangeException(nameof(cellSize));
        }

        var count = xs.Length;
        Count = count;
        if (count == 0)
        {
            // Zero rows and columns make every Cell lookup return empty, and CellAt then clamps to
            // cell (0, 0).
            _rows = _columns = 0;
            return;
        }

        var minX = xs[0];
        var maxX = xs[0];
        var minY = ys[0];
        var maxY = ys[0];
        for (var i = 1; i < count; i++)
        {
            minX = System.MathF.Min(minX, xs[i]); maxX = System.MathF.Max(maxX, xs[i]);
            minY = System.MathF.Min(minY, ys[i]); maxY = System.MathF.Max(maxY, ys[i]);
        }

        var cell = cellSize;
        // Example: 10 points over a 100×100 area with cellSize 1 give a limit of 64; doubling
        // stops at cell 16, where 7×7 = 49 cells fit. The long product keeps a tiny cell from
        // overflowing int.
        var cellLimit = System.Math.Max(64, count * 4);
        while ((long)CellsFor(maxX - minX, cell) * CellsFor(maxY - minY, cell) > cellLimit)
        {
            cell *= 2f;
        }

        _minX = minX; _minY = minY; _inverseCell = 1f / cell;
        _columns = CellsFor(maxX - minX, cell);
        _rows = CellsFor(maxY - minY, cell);
        var cells = _columns * _rows;
        if (_cellStart.Length < cells + 1)
        {
            _cellStart = new int[System.Math.Max(cells + 1, _cellStart.Length * 2)];
        }

        if (_items.Length < count)
        {
            _items = new int[System.Math.Max(count, _items.Length * 2)];
        }

        // Counting sort: cell starts, then fill descending so each cell's entries stay ascending.
        System.Array.Clear(_cellStart, 0, cells + 1);
        for (var i = 0; i < count; i++)
        {
            _cellStart[CellOf(xs[i], ys[i]) + 1]++;
        }

        for (var c = 0; c < cells; c++)
        {
            _cellStart[c + 1] += _cellStart[c];
        }

        // After the prefix sum, slot c+1 holds the end of cell c; pre-decrementing walks it back
        // to that cell's start.
        for (var i = count - 1; i >= 0; i--)
        {
            _items[--_cellStart[CellOf(xs[i], ys[i]) + 1]] = i;
        }

        // Shifts each start down one slot; ascending order reads each slot before overwriting it,
        // and the last slot then becomes the end sentinel.
        for (var c = 0; c < cells; c++)
        {
            _cellStart[c] = _cellStart[c + 1];
        }

        _cellStart[cells] = count;
    }

    /// <summary>The grid cell containing a point, clamped to the index bounds.</summary>
    public (int Column, int Row) CellAt(float x, float y)
    {
        var column = System.Math.Clamp((int)((x - _minX) * _inverseCell), 0, System.Math.Max(0, _columns - 1));
        var row = System.Math.Clamp((int)((y - _minY) * _inverseCell), 0, System.Math.Max(0, _rows - 1));
        return (column, row);
    }

    /// <summary>Point indices in a cell; empty outside the grid.</summary>
    public System.ReadOnlySpan<int> Cell(int column, int row)
    {
        if (column < 0 || row < 0 || column >= _columns || row >= _rows)
        {
            return System.ReadOnlySpan<int>.Empty;
        }

        var cell = row * _columns + column;
        return new System.ReadOnlySpan<int>(_items, _cellStart[cell], _cellStart[cell + 1] - _cellStart[cell]);
    }

    private int CellOf(float x, float y)
    {
        var (column, row) = CellAt(x, y);
        return row * _columns + column;
    }

    /// <summary>
    /// The +1 gives a point lying exactly at the maximum a cell of its own, and gives a zero span
    /// one cell.
    /// </summary>
    private static int CellsFor(float span, float cell) => (int)(span / cell) + 1;
}
