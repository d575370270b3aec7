/*
 * Build fills every array. It rasterizes the triangles into _solid on a square grid fitted to the
 * vertices, finds distances toward solid pixels and then toward empty ones, combines them into a
 * signed value in metres, and smooths the result. _work and the per-column buffers are reused
 * scratch, so the outside result must be copied into _distance before the inside pass overwrites
 * _work. DistanceAt and Pixels read whatever the last Build left.
 */
using System;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim;

// World-space signed distance to the hull's offset surface (negative inside).
// The hull is rasterized, an exact Euclidean distance transform runs on each
// side, and a 1-2-1 smoothing pass damps facet-scale ripples.
public sealed class EntrySurfaceField
{
    public int Resolution { get; }
    public double Size { get; private set; } = 1;
    public double MinX { get; private set; }

    public double MinY { get; private set; }

    public double PixelMetres => Size / Resolution;
    public const int DefaultResolution = 256;
    /// <summary>
    /// Squared distance stored where a row has no target pixel.
    /// </summary>
    private const float Far = 1e10f;

    private readonly int _count;
    private readonly bool[] _solid;
    private readonly float[] _distance, _work;
    private readonly float[] _line, _result;
    private readonly int[] _envelope;
    private readonly float[] _cuts;
    public float[] Pixels => _distance;

    /// <summary>
    /// Every buffer is sized once here and reused across builds.
    /// </summary>
    public EntrySurfaceField(int resolution = DefaultResolution)
    {
        if (resolution is < 32 or > 512)
            throw new ArgumentOutOfRangeException(nameof(resolution));

        Resolution = resolution;
        _count = resolution * resolution;
        _solid = new bool[_count];
        _distance = new float[_count];
        _work = new float[_count];
        _line = new float[resolution];
        _result = new float[resolution];
        _envelope = new int[resolution];
        _cuts = new float[resolution + 1];
    }

    public void Build(
        ReadOnlySpan<Vec2D> vertices, ReadOnlySpan<int> indices,
        ISimProfiler? profiler = null)
    {
        using (profiler?.Measure("EntryField.Rasterize"))
            RasterizeHull(vertices, indices);

        using (profiler?.Measure("EntryField.Outside"))
        {
            // Squared pixel distance to the nearest solid pixel; only empty pixels keep its root.
            Transform(true, profiler);
            for (int i = 0; i < _count; i++)
                if (!_solid[i])
                    _distance[i] = MathF.Sqrt(_work[i]);
        }

        using (profiler?.Measure("EntryField.Inside"))
        {
            Transform(false, profiler);
            // Solid pixels take 0.5 minus their distance to the nearest empty pixel, and empty
            // pixels take their outside distance minus 0.5. Neighbours across the boundary
            // therefore read -0.5 and +0.5, which puts zero on the shared edge. Values are then
            // scaled to metres.
            float pixel = (float)PixelMetres;
            for (int i = 0; i < _count; i++)
                _distance[i] = (_solid[i]
                    ? .5f - MathF.Sqrt(_work[i])
                    : _distance[i] - .5f) * pixel;
        }

        using (profiler?.Measure("EntryField.Smooth"))
            Smooth();
    }

    private void RasterizeHull(
        ReadOnlySpan<Vec2D> vertices, ReadOnlySpan<int> indices)
    {
        Array.Clear(_solid);

        double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
        double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;

        for (int i = 0; i < vertices.Length; i++)
        {
            minX = Math.Min(minX, vertices[i].X);
            minY = Math.Min(minY, vertices[i].Y);
            maxX = Math.Max(maxX, vertices[i].X);
            maxY = Math.Max(maxY, vertices[i].Y);
        }

        if (vertices.IsEmpty)
            minX = minY = 0;
        if (vertices.IsEmpty)
            maxX = maxY = 1;

        // The grid is square around the vertex bounds, with a margin of at least 0.8 on each side.
        // An extent of 10 gives Size 11.6, and an extent of 64 gives 68. With no vertices the
        // bounds default to 0..1, giving Size 2.6.
        double source = Math.Max(maxX - minX, maxY - minY);
        Size = source + 2 * Math.Max(.8, source / 32);
        MinX = (minX + maxX - Size) * .5;
        MinY = (minY + maxY - Size) * .5;

        // Indices are read in triples; any trailing one or two are ignored.
        for (int i = 0; i + 2 < indices.Length; i += 3)
            Rasterize(vertices[indices[i]], vertices[indices[i + 1]],
                vertices[indices[i + 2]]);
    }

    private void Smooth()
    {
        int size = Resolution;
        // The horizontal pass writes into _work, repeating the edge sample at both row ends. The
        // vertical pass then writes back into _distance, with neighbouring rows clamped at the top
        // and bottom.
        for (int row = 0; row < _count; row += size)
        {
            int last = row + size - 1;
            _work[row] = (_distance[row] + 2 * _distance[row] +
                _distance[row + 1]) * .25f;
            for (int i = row + 1; i < last; i++)
                _work[i] = (_distance[i - 1] + 2 * _distance[i] +
                    _distance[i + 1]) * .25f;
            _work[last] = (_distance[last - 1] + 2 * _distance[last] +
                _distance[last]) * .25f;
        }
        for (int row = 0; row < _count; row += size)
        {
            int above = Math.Max(0, row - size),
                below = Math.Min(_count - size, row + size);
            for (int i = 0; i < size; i++)
                _distance[row + i] = (_work[above + i] + 2 * _work[row + i] +
                    _work[below + i]) * .25f;
        }
    }

    /// <summary>
    /// Converts to pixel-centre coordinates (hence the -0.5) and clamps to the grid, so points
    /// beyond the box read the nearest edge value. The result interpolates bilinearly between the
    /// four surrounding centres.
    /// </summary>
    public double DistanceAt(double x, double y)
    {
        double pixel = PixelMetres;
        double fx = Math.Clamp((x - MinX) / pixel - .5, 0, Resolution - 1);
        double fy = Math.Clamp((y - MinY) / pixel - .5, 0, Resolution - 1);

        int x0 = (int)fx, y0 = (int)fy;
        int x1 = Math.Min(x0 + 1, Resolution - 1);
        int y1 = Math.Min(y0 + 1, Resolution - 1);
        double top = _distance[y0 * Resolution + x0] * (1 - fx + x0) +
            _distance[y0 * Resolution + x1] * (fx - x0);
        double bottom = _distance[y1 * Resolution + x0] * (1 - fx + x0) +
            _distance[y1 * Resolution + x1] * (fx - x0);
        return top * (1 - fy + y0) + bottom * (fy - y0);
    }

    private void Rasterize(Vec2D a, Vec2D b, Vec2D c)
    {
        double minY = Math.Min(a.Y, Math.Min(b.Y, c.Y));
        double maxY = Math.Max(a.Y, Math.Max(b.Y, c.Y));
        // Rows are those whose centres lie between the triangle's lowest and highest y. In each
        // row, the pixels whose centres fall between the leftmost and rightmost edge crossings are
        // marked solid.
        int firstRow = Math.Clamp(
            (int)Math.Ceiling((minY - MinY) / PixelMetres - .5),
            0, Resolution - 1);
        int lastRow = Math.Clamp(
            (int)Math.Floor((maxY - MinY) / PixelMetres - .5),
            0, Resolution - 1);

        for (int row = firstRow; row <= lastRow; row++)
        {
            double y = MinY + (row + .5) * PixelMetres;
            double left = double.PositiveInfinity, right = double.NegativeInfinity;

            Intersect(a, b, y, ref left, ref right);
            Intersect(b, c, y, ref left, ref right);
            Intersect(c, a, y, ref left, ref right);

            // A row whose centre crosses no edge leaves left above right.
            if (left > right)
                continue;

            int firstColumn = Math.Clamp(
                (int)Math.Ceiling((left - MinX) / PixelMetres - .5),
                0, Resolution - 1);
            int lastColumn = Math.Clamp(
                (int)Math.Floor((right - MinX) / PixelMetres - .5),
                0, Resolution - 1);

            for (int column = firstColumn; column <= lastColumn; column++)
                _solid[row * Resolution + column] = true;
        }
    }

    private static void Intersect(
        Vec2D a, Vec2D b, double y, ref double left, ref double right)
    {
        // Horizontal edges are skipped because their endpoints come from the neighbouring edges. A
        // y outside the edge's span contributes nothing.
        if (Math.Abs(b.Y - a.Y) < 1e-12 ||
            y < Math.Min(a.Y, b.Y) || y > Math.Max(a.Y, b.Y))
            return;

        double x = a.X + (b.X - a.X) * (y - a.Y) / (b.Y - a.Y);
        left = Math.Min(left, x);
        right = Math.Max(right, x);
    }

    private void Transform(bool targetSolid, ISimProfiler? profiler)
    {
        // A forward sweep records the squared distance to the nearest target pixel on the left,
        // and a backward sweep lowers it where a target on the right is nearer. For example, a
        // lone target at column 3 gives column 5 the value 4.
        using (profiler?.Measure("EntryField.Rows"))
            for (int row = 0; row < Resolution; row++)
            {
                int offset = row * Resolution;
                int separator = -1;
                for (int x = 0; x < Resolution; x++)
                {
                    if (_solid[offset + x] == targetSolid)
                        separator = x;
                    int distance = x - separator;
                    _work[offset + x] = separator < 0
                        ? Far
                        : distance * distance;
                }

                separator = Resolution;
                for (int x = Resolution - 1; x >= 0; x--)
                {
                    if (_solid[offset + x] == targetSolid)
                        separator = x;
                    if (separator != Resolution)
                    {
                        int distance = separator - x;
                        _work[offset + x] =
                            Math.Min(_work[offset + x], distance * distance);
                    }
                }
            }

        // Each column of row results is copied out, combined along the column by TransformLine,
        // and written back, which yields squared 2-D distances.
        using (profiler?.Measure("EntryField.Columns"))
            for (int x = 0; x < Resolution; x++)
            {
                for (int row = 0; row < Resolution; row++)
                    _line[row] = _work[row * Resolution + x];
                TransformLine();
                for (int row = 0; row < Resolution; row++)
                    _work[row * Resolution + x] = _result[row];
            }
    }

    /// <summary>
    /// Builds the lower envelope of the parabolas (x - q)² + _line[q], with _envelope holding the
    /// visible q values and _cuts the x where each one takes over. A new parabola's crossing with
    /// the top one is computed; while that crossing falls at or before the top's own start, the top
    /// is hidden everywhere and is popped. The second loop walks the envelope to read each x's
    /// minimum.
    /// </summary>
    private void TransformLine()
    {
        _envelope[0] = 0;
        _cuts[0] = float.NegativeInfinity;
        _cuts[1] = float.PositiveInfinity;
        for (int x = 1, k = 0; x < Resolution; x++)
        {
            int occupied = _envelope[k];
            float cut = ((_line[x] + x * x) -
                (_line[occupied] + occupied * occupied)) /
                (2 * (x - occupied));
            while (cut <= _cuts[k])
            {
                occupied = _envelope[--k];
                cut = ((_line[x] + x * x) - (_line[occupied] + occupied * occupied)) /
                    (2 * (x - occupied));
            }
            _envelope[++k] = x;
            _cuts[k] = cut;
            _cuts[k + 1] = float.PositiveInfinity;
        }

        for (int x = 0, k = 0; x < Resolution; x++)
        {
            while (_cuts[k + 1] < x) k++;
            int distance = x - _envelope[k];
            _result[x] = distance * distance + _line[_envelope[k]];
        }
    }
}
