using GarleZa.Core.Maths;

namespace GarleZa.Core.Rocket.Blueprint
{
    /// <summary>A spatial index over a vessel's part bounds — a uniform grid whose cells hold
    /// the parts overlapping them, so a region query collects a few nearby parts instead of
    /// every part. Parts whose bounds cannot be gridded are included in every query. Each
    /// part's bucket is its contact outline's box (or its grid rectangle when it has no
    /// outline), widened to its true cell span.</summary>
    internal sealed class PartBoundsIndex
    {
        /// <summary>Margin added on every side of an outline's bounding box, in cells.</summary>
        internal const double OutlineMarginCells = 1e-6;

        /// <summary>Cap per grid side.</summary>
        private const int MaxSide = 128;

        /// <summary>The true cell span per part, as given by
        /// <see cref="PartPlacement.TrueCellSpan"/>.</summary>
        private readonly (double X0, double Y0, double X1, double Y1)[] _span;

        private readonly double[] _x0, _x1, _y0, _y1;     // cell bounds; _indexed gates
        private readonly bool[] _indexed;    // whether this part has cell bounds to grid
        private readonly int[] _always;      // the unindexed parts — in every query
        private readonly int[] _cellStart;   // CSR over cells: _cellItems[_cellStart[c] .. _cellStart[c+1])
        private readonly int[] _cellItems;
        private readonly int _nx, _ny;
        private readonly double _minX, _minY, _invX, _invY;   // cell address = (value - min) * inv

        /// <summary>
        /// Builds the grid once from the given parts; Query then reads it without changing it.
        /// </summary>
        internal PartBoundsIndex(IReadOnlyList<BlueprintContactGraph.PartInfo> parts)
        {
            var count = parts.Count;
            _span = new (double, double, double, double)[count];
            _indexed = new bool[count];
            _x0 = new double[count]; _x1 = new double[count]; _y0 = new double[count]; _y1 = new double[count];
            var always = new List<int>();
            // The precise, non-fairing parts, listed once.
            var precise = new List<int>();

            // Collected in a separate pass so PreciseParts comes out in ascending index order
            // regardless of how a part is bucketed below.
            for (int index = 0; index < count; index++)
            {
                var contact = parts[index];
                if (contact.Part.Precise && contact.Def != null
                    && contact.Def.Category != Parts.PartCategory.Fairing)
                {
                    precise.Add(index);
                }
            }

            PreciseParts = precise.ToArray();

            double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
            double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;

            // Parts without a Def keep a zero span, are neither gridded nor in the always set, and
            // so are never returned by Query.
            for (int index = 0; index < count; index++)
            {
                var contact = parts[index];
                if (contact.Def == null)
                {
                    continue;
                }

                (double X0, double Y0, double X1, double Y1) span = PartPlacement.TrueCellSpan(contact.Def, contact.Part);
                _span[index] = span;

                // Bucket by the contact outline's box, or by the part's grid rectangle when it has
                // no outline; an outline without usable bounds makes the part unconditional in
                // every query.
                double x0, y0, x1, y1;
                if (contact.Outline == null)
                {
                    x0 = contact.Part.GridX;
                    y0 = contact.Part.GridY;
                    x1 = (double)contact.Part.GridX + contact.Width;
                    y1 = (double)contact.Part.GridY + contact.Height;
                }
                else if (!OutlineBounds(contact.Outline, out x0, out y0, out x1, out y1))
                {
                    always.Add(index);
                    continue;
                }

                // Widen the bucket to the true cell span; non-finite bounds fall back to
                // being included in every query.
                x0 = Math.Min(x0, span.X0);
                y0 = Math.Min(y0, span.Y0);
                x1 = Math.Max(x1, span.X1);
                y1 = Math.Max(y1, span.Y1);
                if (double.IsFinite(x0) && double.IsFinite(y0) && double.IsFinite(x1) && double.IsFinite(y1))
                {
                    _indexed[index] = true;
                    _x0[index] = x0; _y0[index] = y0;
                    _x1[index] = x1; _y1[index] = y1;

                    minX = Math.Min(minX, x0); minY = Math.Min(minY, y0);
                    maxX = Math.Max(maxX, x1); maxY = Math.Max(maxY, y1);
                }
                else
                {
                    always.Add(index);
                }
            }

            // Unindexed parts go in this set, which Query appends to every result.
            _always = always.ToArray();

            // Grid dimensions: roughly two parts per cell, aspect-matched to the span.
            if (!(minX <= maxX && minY <= maxY))
            {
                _nx = _ny = 0; _cellStart = new int[1]; _cellItems = Array.Empty<int>();
                return;
            }

            // Floors the extent so a set of parts with zero width or height does not divide by
            // zero below.
            var width = Math.Max(maxX - minX, 1e-9);
            var height = Math.Max(maxY - minY, 1e-9);
            const double targetCells = 0.5;
            var indexedCount = Math.Max(1, count * targetCells);
            // Example: 32 parts over an 8 by 2 extent give 16 target cells, _nx = round(sqrt(16 *
            // 4)) = 8 and _ny = round(16 / 8) = 2, so two parts per cell.
            _nx = Math.Clamp((int)Math.Round(Math.Sqrt(indexedCount * width / height)), 1, MaxSide);
            _ny = Math.Clamp((int)Math.Round(indexedCount / _nx), 1, MaxSide);
            _minX = minX; _minY = minY;
            _invX = _nx / width; _invY = _ny / height;

            // CSR fill: count per cell (a part spans the cell range of its bounds), prefix sum,
            // then scatter.
            _cellStart = new int[_nx * _ny + 1];
            // Both passes must visit parts and cells in the same order, so the counts from pass 0
            // match the writes in pass 1 exactly. Each cell's list ends up in ascending part
            // order.
            for (int pass = 0; pass < 2; pass++)
            {
                // Pass 1 copies the start offsets and uses them as per-cell write cursors, keeping
                // _cellStart intact.
                var fill = pass == 0 ? null : (int[])_cellStart.Clone();
                for (int index = 0; index < count; index++)
                {
                    if (!_indexed[index])
                    {
                        continue;
                    }

                    var cx0 = Bucket(_x0[index], _minX, _invX, _nx);
                    var cx1 = Bucket(_x1[index], _minX, _invX, _nx);
                    var cy0 = Bucket(_y0[index], _minY, _invY, _ny);
                    var cy1 = Bucket(_y1[index], _minY, _invY, _ny);
                    // The cell range is inclusive at both ends, so a part whose edge sits on a
                    // cell border is also listed in the next cell.
                    for (int cy = cy0; cy <= cy1; cy++)
                    {
                        for (int cx = cx0; cx <= cx1; cx++)
                        {
                            var cell = cy * _nx + cx;
                            if (fill == null)
                            {
                                _cellStart[cell + 1]++;
                            }
                            else
                            {
                                _cellItems[fill[cell]++] = index;
                            }
                        }
                    }
                }

                if (pass == 0)
                {
                    // After the prefix sum, _cellStart[c] is where cell c begins and the last
                    // entry is the total item count.
                    for (int cell = 1; cell < _cellStart.Length; cell++)
                    {
                        _cellStart[cell] += _cellStart[cell - 1];
                    }

                    _cellItems = new int[_cellStart[^1]];
                }
            }

            // Guard the array use anyway.
            _cellItems ??= Array.Empty<int>();
        }

        /// <summary>The indices of the precise, non-fairing parts, ascending.</summary>
        internal int[] PreciseParts { get; }

        /// <summary>The true cell span of a part.</summary>
        internal (double X0, double Y0, double X1, double Y1) Span(int part) => _span[part];

        /// <summary>The part indices a query window must consider — the indexed parts whose
        /// bounds overlap the window, plus the always-included set (parts with no cell bounds),
        /// sorted ascending and duplicate-free.</summary>
        internal void Query(double minX, double maxX, double minY, double maxY, List<int> into)
        {
            into.Clear();
            // A NaN window bound gets past this guard but fails every overlap comparison below, so
            // only the always set is returned.
            if (_nx > 0 && !(minX > maxX) && !(minY > maxY))
            {
                var cx0 = Bucket(minX, _minX, _invX, _nx);
                var cx1 = Bucket(maxX, _minX, _invX, _nx);
                var cy0 = Bucket(minY, _minY, _invY, _ny);
                var cy1 = Bucket(maxY, _minY, _invY, _ny);
                for (int cy = cy0; cy <= cy1; cy++)
                {
                    for (int cx = cx0; cx <= cx1; cx++)
                    {
                        var cell = cy * _nx + cx;
                        for (int k = _cellStart[cell]; k < _cellStart[cell + 1]; k++)
                        {
                            var index = _cellItems[k];

                            // Keep only parts whose bounds overlap the query window.
                            if (_x0[index] <= maxX && _x1[index] >= minX && _y0[index] <= maxY && _y1[index] >= minY)
                            {
                                into.Add(index);
                            }
                        }
                    }
                }
            }

            into.AddRange(_always);

            // Sort + dedupe (parts can appear in several cells of the window).
            if (into.Count > 1)
            {
                // Sorting brings duplicates together; the loop then keeps the first of each run.
                into.Sort();
                var write = 1;
                for (int read = 1; read < into.Count; read++)
                {
                    if (into[read] != into[write - 1])
                    {
                        into[write++] = into[read];
                    }
                }

                into.RemoveRange(write, into.Count - write);
            }
        }

        /// <summary>Cell address of a coordinate, clamped into the grid. NaN and values at or
        /// left of the grid's minimum map to the first cell, values at or beyond its end to the
        /// last; the cast to <c>int</c> only ever sees an in-range value.</summary>
        private static int Bucket(double value, double min, double inverse, int count)
        {
            var t = (value - min) * inverse;

            // Non-positive or NaN: first bucket.
            if (!(t > 0))
            {
                return 0;
            }

            // The range check happens before the cast, so +infinity or huge values never overflow
            // int. Example: min 0, inverse 2, count 4: 1.3 maps to cell 2, 2.0 to cell 3.
            return t >= count ? count - 1 : Math.Min((int)t, count - 1);
        }

        private static bool OutlineBounds(Vec2D[] outline, out double minX, out double minY, out double maxX, out double maxY)
        {
            // For an empty outline these sentinels are left unchanged, but the false return makes
            // the caller ignore them.
            minX = minY = double.MaxValue;
            maxX = maxY = double.MinValue;
            double area2 = 0;

            for (int index = 0; index < outline.Length; index++)
            {
                var point = outline[index];
                if (point.X < minX) minX = point.X;
                if (point.Y < minY) minY = point.Y;
                if (point.X > maxX) maxX = point.X;
                if (point.Y > maxY) maxY = point.Y;
                // Summed cross products give twice the signed area, so winding in either direction
                // counts as usable; only a zero total is rejected.
                area2 += point.Cross(outline[(index + 1) % outline.Length]);
            }

            // The margin lets a neighbour touching the outline exactly still pass the inclusive
            // overlap test in Query.
            minX -= OutlineMarginCells; minY -= OutlineMarginCells;
            maxX += OutlineMarginCells; maxY += OutlineMarginCells;

            return area2 != 0 && outline.Length != 0; // degenerate (empty/zero-area) outline never indexes
        }
    }
}
