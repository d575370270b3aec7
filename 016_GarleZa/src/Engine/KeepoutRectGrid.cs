/*
 * Stores axis-aligned keepout rects in parallel float arrays and answers whether any of them
 * passes a caller-supplied test near a query rect. Add and Clear only mark the grid stale; the
 * next Any rebuilds a uniform grid over the rects' bounds and then visits only the cells the query
 * touches. Each stored index in those cells goes to the test struct, which does the real overlap
 * check, so the grid only narrows the candidates.
 */
namespace GarleZa.Engine;

/// <summary>Keepout rects bucketed by grid cell. The grid is derived from the list and rebuilt lazily on
/// the first query after a change; a rect spanning several cells may be tested more than once.</summary>
internal sealed class KeepoutRectGrid
{
    /// <summary>Smallest capacity the rect arrays grow to.</summary>
    internal const int MinimumRects = 32;
    private float[] _x = Array.Empty<float>(), _y = Array.Empty<float>(), _w = Array.Empty<float>(), _h = Array.Empty<float>();
    /// <summary>
    /// Compressed cell lists: the rect indices of cell c are the entries of _items from
    /// _cellStart[c] up to _cellStart[c + 1].
    /// </summary>
    private int[] _cellStart = Array.Empty<int>(), _items = Array.Empty<int>();
    private int _count;
    private bool _built;
    private double _originX, _originY, _cell;
    private int _columns, _rows;

    /// <summary>Upper bound on the number of cells in the grid.</summary>
    private const int MaximumCells = 4096;
    /// <summary>Step mark cells across their edge, so a rect flush with a cell line marks both sides.</summary>
    private const double EdgeSlack = 1e-5;

    /// <summary>How many rects are added.</summary>
    internal int Count => _count;
    internal void Clear() { _count = 0; _built = false; }
    internal void Add(float x, float y, float width, float height)
    {
        if (_count == _x.Length)
        {
            int capacity = Math.Max(MinimumRects, 2 * _x.Length);
            Array.Resize(ref _x, capacity); Array.Resize(ref _y, capacity);
            Array.Resize(ref _w, capacity); Array.Resize(ref _h, capacity);
        }
        _x[_count] = x;
        _y[_count] = y;
        _w[_count] = width;
        _h[_count] = height;
        _count++;
        _built = false;
    }
    /// <summary>A query rect with a non-finite corner is tested against every keepout instead of being
    /// looked up by cell.</summary>
    internal bool Any<TTest>(float x, float y, float width, float height, ref TTest overlaps)
        where TTest : struct, IIndexTest
    {
        if (_count == 0) return false;
        float right = x + width, bottom = y + height;
        // This also catches a finite corner plus a size whose float sum overflows, which could not
        // be placed on the grid.
        if (!(float.IsFinite(x) && float.IsFinite(y) && float.IsFinite(right) && float.IsFinite(bottom)))
        {
            for (int i = 0; i < _count; i++)
                if (overlaps.Test(i)) return true;
            return false;
        }
        if (!_built) Build();
        // The query span is widened by the slack and clamped into the grid, so parts outside the
        // rects' bounds fall into the border cells.
        int c0 = Column(Math.Min(x, right), -1), c1 = Column(Math.Max(x, right), +1);
        int r0 = Row(Math.Min(y, bottom), -1), r1 = Row(Math.Max(y, bottom), +1);
        for (int row = r0; row <= r1; row++)
            for (int column = c0; column <= c1; column++)
            {
                int cell = row * _columns + column;
                for (int i = _cellStart[cell]; i < _cellStart[cell + 1]; i++)
                    if (overlaps.Test(_items[i])) return true;
            }
        return false;
    }
    private int Column(double v, double side)
        => (int)Math.Clamp(Math.Floor((v + side * EdgeSlack * (Math.Abs(v) + _cell) - _originX) / _cell), 0, _columns - 1);
    private int Row(double v, double side)
        => (int)Math.Clamp(Math.Floor((v + side * EdgeSlack * (Math.Abs(v) + _cell) - _originY) / _cell), 0, _rows - 1);
    private void Build()
    {
        double x0 = double.PositiveInfinity, y0 = double.PositiveInfinity;
        double x1 = double.NegativeInfinity, y1 = double.NegativeInfinity, widest = 0;
        for (int i = 0; i < _count; i++)
        {
            double right = _x[i] + _w[i], bottom = _y[i] + _h[i];
            x0 = Math.Min(x0, Math.Min(_x[i], right)); y0 = Math.Min(y0, Math.Min(_y[i], bottom));
            x1 = Math.Max(x1, Math.Max(_x[i], right)); y1 = Math.Max(y1, Math.Max(_y[i], bottom));
            widest = Math.Max(widest, Math.Max(Math.Abs(_w[i]), Math.Abs(_h[i])));
        }
        double dx = x1 - x0, dy = y1 - y0;
        // The cell is at least the widest rect side. It is also at least the square root of the
        // bounds' area over MaximumCells, which keeps the grid near that many cells.
        widest = Math.Max(widest, Math.Sqrt(dx * dy / MaximumCells));
        // Zero catches rects that are all points at one spot, and the negated compare also catches
        // NaN.
        if (!(widest > 0) || !double.IsFinite(widest))
            widest = Math.Max(1.0, Math.Max(dx, dy));
        if (!double.IsFinite(widest) || !(widest > 0)) widest = 1; // the corners overflow as a pair
        _originX = x0;
        _originY = y0;
        _cell = widest;
        _columns = (int)Math.Clamp(Math.Floor(dx / widest) + 1, 1, MaximumCells);
        // Rows are capped by what the columns leave, so columns times rows never exceeds
        // MaximumCells; points past the last row or column clamp into it.
        _rows = (int)Math.Clamp(Math.Floor(dy / widest) + 1, 1, MaximumCells / _columns);
        int cells = _columns * _rows;
        if (_cellStart.Length < cells + 1) _cellStart = new int[cells + 1];
        else Array.Clear(_cellStart, 0, cells + 1);
        int items = 0;
        for (int i = 0; i < _count; i++)
        {
            Span(i, out int c0, out int c1, out int r0, out int r1);
            for (int row = r0; row <= r1; row++)
                for (int column = c0; column <= c1; column++)
                    _cellStart[row * _columns + column + 1]++;
            items += (c1 - c0 + 1) * (r1 - r0 + 1);
        }
        for (int cell = 0; cell < cells; cell++) _cellStart[cell + 1] += _cellStart[cell];
        if (_items.Length < items) _items = new int[Math.Max(items, 2 * _items.Length)];
        for (int i = 0; i < _count; i++)
        {
            Span(i, out int c0, out int c1, out int r0, out int r1);
            for (int row = r0; row <= r1; row++)
                for (int column = c0; column <= c1; column++)
                    _items[_cellStart[row * _columns + column]++] = i;
        }
        // The scatter used each start as a write cursor, leaving it at the next cell's start, so
        // shifting back by one restores the starts.
        for (int cell = cells; cell > 0; cell--) _cellStart[cell] = _cellStart[cell - 1];
        _cellStart[0] = 0;
        _built = true;
    }
    private void Span(int i, out int c0, out int c1, out int r0, out int r1)
    {
        float right = _x[i] + _w[i], bottom = _y[i] + _h[i];
        c0 = Column(Math.Min(_x[i], right), -1); c1 = Column(Math.Max(_x[i], right), +1);
        r0 = Row(Math.Min(_y[i], bottom), -1); r1 = Row(Math.Max(_y[i], bottom), +1);
    }
    internal interface IIndexTest { bool Test(int index); }
}
