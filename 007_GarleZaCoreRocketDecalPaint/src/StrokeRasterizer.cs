namespace GarleZa.Core.Rocket.Decal.Paint;

/// <summary>
/// Renders one stroke (points in cells, y up) into a <see cref="StrokeMask"/>. A brush that
/// <see cref="CanSweep"/> is swept analytically segment by segment (<see cref="SweepProfile"/>); any
/// other is stamped as dabs spaced along the path, sized by pressure, speed, taper and jitter, jittered
/// and scattered by a hash of the seed and the dab's index. Dabs and sweeps add depth to the mask, so
/// the committed result does not depend on where the feed was flushed. While streaming, the part of the
/// stroke an end taper could still change is drawn into the head mask only, and committed at End.
/// </summary>
public sealed class StrokeRasterizer
{
    /// <summary>A taper of 1 runs over this many brush sizes.</summary>
    private const double TaperLengthSizes = 8;
    /// <summary>Speed, in cells per second, at which velocity sizing takes full effect.</summary>
    private const double FullSpeedCellsPerSecond = 30;

    private readonly StrokeMask _mask;
    private readonly StrokeMask? _head;
    private readonly List<StrokePoint> _points = new();
    private readonly List<double> _arc = new();
    private readonly List<(int TileX, int TileY)> _flushed = new();
    private BrushPreset _brush = StockBrushes.HardRound;
    private SweepProfile? _sweep;
    private double _ppc = 128, _intensity = 1, _nibAngleDeg;
    private bool _usePressure, _preview;
    private int _seed, _swept;
    private Walker _walker;

    private struct Walker { public int Index; public double At, Last; }

    public StrokeRasterizer(StrokeMask mask, StrokeMask? head = null)
    {
        _mask = mask;
        _head = head;
    }

    /// <summary>Mask tiles the last Flush or End committed.</summary>
    public IReadOnlyList<(int TileX, int TileY)> FlushedTiles => _flushed;

    /// <summary>True for a round brush whose dabs are all alike, which sweeps as one analytic profile.</summary>
    public static bool CanSweep(BrushPreset brush) =>
        brush.Shape == BrushShape.Round && brush.PressureSize == 0 && brush.PressureOpacity == 0
        && brush.VelocitySize == 0 && brush.TaperStart == 0 && brush.TaperEnd == 0 && brush.Grain == 0
        && brush.Scatter == 0 && brush.SizeJitter == 0 && brush.OpacityJitter == 0;

    public static double Smoothstep(double edge0, double edge1, double x)
    {
        double t = Math.Clamp((x - edge0) / (edge1 - edge0), 0, 1);
        return t * t * (3 - 2 * t);
    }

    public void Begin(BrushPreset brush, double pixelsPerCell, double intensity, bool usePressure, int seed,
        double outletAngle = double.NaN, bool previewQuality = false)
    {
        _brush = brush.Clamped();
        _ppc = pixelsPerCell;
        _intensity = Math.Clamp(intensity, 0, 1);
        _usePressure = usePressure;
        _seed = seed;
        // An outlet angle, when given, turns the nib.
        _nibAngleDeg = double.IsFinite(outletAngle) ? outletAngle : _brush.NibAngleDeg;
        _preview = previewQuality;
        _sweep = CanSweep(_brush)
            ? new SweepProfile(_brush.Hardness, DabAlpha(1, 0), EffectiveSpacing(Diameter(_brush.SizeCells)))
            : null;
        _points.Clear();
        _arc.Clear();
        _walker = default;
        _swept = 0;
        _flushed.Clear();
    }

    public void Feed(in StrokePoint p)
    {
        _arc.Add(_points.Count == 0 ? 0 : _arc[^1] + _points[^1].DistanceTo(p));
        _points.Add(p);
    }

    /// <summary>Commits what no later point can change, draws the rest into the head, resolves both.</summary>
    public void Flush()
    {
        _flushed.Clear();
        if (_points.Count == 0) return;
        double length = _arc[^1];
        if (_sweep is not null)
        {
            SweepNew();
            if (length == 0 && _head is not null) Dab(0, _head, double.NaN, 0, grain: false);
        }
        else
        {
            double stable = length - _brush.TaperEnd * TaperLengthSizes * _brush.SizeCells;
            Advance(ref _walker, stable, _mask, double.NaN, grain: true);
            if (_head is not null)
            {
                var tail = _walker;
                Finish(ref tail, _head, grain: !_preview);
            }
        }
        _mask.Resolve(_flushed);
        _head?.Resolve();
    }

    /// <summary>Commits the whole stroke, end taper and last dab included, and closes it.</summary>
    public void End()
    {
        _flushed.Clear();
        if (_points.Count == 0) return;
        if (_sweep is not null)
        {
            SweepNew();
            if (_arc[^1] == 0) Dab(0, _mask, double.NaN, 0, grain: false);
        }
        else Finish(ref _walker, _mask, grain: true);
        _mask.Resolve(_flushed);
        _points.Clear();
        _arc.Clear();
    }

    /// <summary>Renders a whole stroke at once: Begin, every point, End.</summary>
    public void RenderPolyline(IReadOnlyList<StrokePoint> points, BrushPreset brush, double pixelsPerCell,
        double intensity, bool usePressure, int seed, bool previewQuality = false)
    {
        Begin(brush, pixelsPerCell, intensity, usePressure, seed, double.NaN, previewQuality);
        foreach (var p in points) Feed(p);
        End();
    }

    // ---- dabs ----------------------------------------------------------------

    private void Finish(ref Walker w, StrokeMask target, bool grain)
    {
        double length = _arc[^1];
        Advance(ref w, length, target, length, grain);
        // The stroke always ends on a dab at its last point.
        if (w.Index == 0 || w.Last < length - 1e-9) Dab(length, target, length, w.Index, grain);
    }

    private void Advance(ref Walker w, double until, StrokeMask target, double total, bool grain)
    {
        while (w.At <= until + 1e-12)
        {
            double diameter = Dab(w.At, target, total, w.Index, grain);
            w.Last = w.At;
            w.Index++;
            w.At += EffectiveSpacing(diameter) * diameter / _ppc;
        }
    }

    /// <summary>Stamps the dab at arc length <paramref name="at"/>; returns its nominal diameter in pixels.</summary>
    private double Dab(double at, StrokeMask target, double total, int index, bool grain)
    {
        var (p, speed) = PointAt(at);
        var b = _brush;
        double pressure = _usePressure ? Math.Clamp(p.Pressure, 0, 1) : 1;
        double taper = 1;
        if (b.TaperStart > 0) taper = Math.Min(taper, at / (b.TaperStart * TaperLengthSizes * b.SizeCells));
        if (b.TaperEnd > 0 && double.IsFinite(total))
            taper = Math.Min(taper, (total - at) / (b.TaperEnd * TaperLengthSizes * b.SizeCells));
        double size = (1 - b.PressureSize * (1 - pressure)) * taper
            * (1 + b.VelocitySize * Math.Min(speed / FullSpeedCellsPerSecond, 1));
        double diameter = Diameter(b.SizeCells * Math.Max(b.MinSizeFraction, size));
        double radius = diameter / 2 * (1 + b.SizeJitter * (2 * Random(index, 0) - 1));
        double alpha = DabAlpha(pressure, index);
        double cx = p.X * _ppc, cy = -p.Y * _ppc;
        if (b.Scatter > 0)
        {
            double angle = Random(index, 1) * Math.Tau, reach = b.Scatter * diameter * Math.Sqrt(Random(index, 2));
            cx += Math.Cos(angle) * reach;
            cy += Math.Sin(angle) * reach;
        }
        if (_sweep is not null) Stamp(target, cx, cy, radius, alpha, b.Hardness, BrushShape.Round, false);
        else if (b.Shape != BrushShape.Spray) Stamp(target, cx, cy, radius, alpha, b.Hardness, b.Shape, grain);
        else
        {
            // A spray dab is a cloud of small hard drops inside its disc.
            int drops = Math.Clamp((int)(radius * radius * b.Flow * 0.05) + 3, 3, 256);
            double drop = Math.Max(0.6, radius * 0.035);
            for (int k = 0; k < drops; k++)
            {
                double angle = Random(index, 3 + 2 * k) * Math.Tau, reach = radius * Math.Sqrt(Random(index, 4 + 2 * k));
                Stamp(target, cx + Math.Cos(angle) * reach, cy + Math.Sin(angle) * reach, drop, alpha, 1,
                    BrushShape.Round, grain);
            }
        }
        return diameter;
    }

    private double DabAlpha(double pressure, int index) =>
        _brush.Opacity * _brush.Flow * _intensity * (1 - _brush.PressureOpacity * (1 - pressure))
        * (1 - _brush.OpacityJitter * Random(index, 5000));

    private double Diameter(double sizeCells) => Math.Max(1, sizeCells * _ppc);

    /// <summary>Spacing as a fraction of the diameter, never under half a pixel.</summary>
    private double EffectiveSpacing(double diameter) => Math.Max(_brush.Spacing * diameter, .5) / diameter;

    private void Stamp(StrokeMask target, double cx, double cy, double radius, double alpha, double hardness,
        BrushShape shape, bool grain)
    {
        // Never thinner than a pixel centre can catch.
        radius = Math.Max(radius, 0.71);
        double reach = shape == BrushShape.Square ? radius * Math.Sqrt(2) : radius;
        double cos = 1, sin = 0, minor = radius;
        if (shape == BrushShape.Nib)
        {
            double a = _nibAngleDeg * Math.PI / 180;
            (cos, sin, minor) = (Math.Cos(a), Math.Sin(a), Math.Max(0.71, radius * _brush.NibRatio));
        }
        ForPixels(target, cx - reach, cy - reach, cx + reach, cy + reach, (x, y, depth, i) =>
        {
            double dx = x + 0.5 - cx, dy = y + 0.5 - cy;
            double d = shape switch
            {
                BrushShape.Square => Math.Max(Math.Abs(dx), Math.Abs(dy)) / radius,
                BrushShape.Nib => Math.Sqrt(Sq((dx * cos + dy * sin) / radius) + Sq((dy * cos - dx * sin) / minor)),
                _ => Math.Sqrt(dx * dx + dy * dy) / radius,
            };
            if (d > 1 || (d == 1 && hardness < 1)) return;
            double c = alpha * (d <= hardness ? 1 : 1 - Smoothstep(hardness, 1, d));
            if (grain && _brush.Grain > 0) c *= 1 - _brush.Grain * Hash01((ulong)(uint)x << 32 | (uint)y);
            AddDepth(depth, i, c);
        });
    }

    // ---- sweep ---------------------------------------------------------------

    private void SweepNew()
    {
        for (; _swept + 1 < _points.Count; _swept++)
        {
            StrokePoint a = _points[_swept], b = _points[_swept + 1];
            double radius = Math.Max(Diameter(_brush.SizeCells) / 2, 0.71);
            double ax = a.X * _ppc, ay = -a.Y * _ppc, bx = b.X * _ppc, by = -b.Y * _ppc;
            double len = Math.Sqrt(Sq(bx - ax) + Sq(by - ay));
            if (len < 1e-9) continue;
            double ux = (bx - ax) / len, uy = (by - ay) / len, span = len / radius;
            var profile = _sweep!;
            ForPixels(_mask, Math.Min(ax, bx) - radius, Math.Min(ay, by) - radius,
                Math.Max(ax, bx) + radius, Math.Max(ay, by) + radius, (x, y, depth, i) =>
                {
                    double px = x + 0.5 - ax, py = y + 0.5 - ay;
                    double t = (px * ux + py * uy) / radius, v = Math.Abs(py * ux - px * uy) / radius;
                    if (v >= 1 || t < -1 || t > span + 1) return;
                    depth[i] += (float)profile.Depth(v, t, span - t);
                });
        }
    }

    // ---- helpers -------------------------------------------------------------

    private delegate void PixelAction(int x, int y, float[] depth, int index);

    /// <summary>Runs <paramref name="action"/> for every pixel whose centre may fall in the box, tile by tile.</summary>
    private static void ForPixels(StrokeMask target, double x0, double y0, double x1, double y1, PixelAction action)
    {
        int px0 = (int)Math.Floor(x0), py0 = (int)Math.Floor(y0), px1 = (int)Math.Ceiling(x1), py1 = (int)Math.Ceiling(y1);
        for (int ty = PaintCanvas.TileCoord(py0); ty <= PaintCanvas.TileCoord(py1); ty++)
            for (int tx = PaintCanvas.TileCoord(px0); tx <= PaintCanvas.TileCoord(px1); tx++)
            {
                var depth = target.GetOrCreate(tx, ty).DepthLayer();
                int ox = tx * PaintTile.Size, oy = ty * PaintTile.Size;
                int ya = Math.Max(py0, oy), yb = Math.Min(py1, oy + PaintTile.Size - 1);
                int xa = Math.Max(px0, ox), xb = Math.Min(px1, ox + PaintTile.Size - 1);
                for (int y = ya; y <= yb; y++)
                    for (int x = xa; x <= xb; x++)
                        action(x, y, depth, (y - oy) * PaintTile.Size + (x - ox));
            }
    }

    /// <summary>Adds a dab's alpha as depth −ln(1 − c), capped like <see cref="SweepProfile"/>.</summary>
    private static void AddDepth(float[] depth, int i, double c)
    {
        if (c <= 0) return;
        depth[i] += c >= 1 - Math.Exp(-SweepProfile.LMax) ? (float)SweepProfile.LMax : (float)-Math.Log(1 - c);
    }

    /// <summary>The point and the speed (cells per second) at arc length <paramref name="at"/>.</summary>
    private (StrokePoint Point, double Speed) PointAt(double at)
    {
        if (_points.Count == 1) return (_points[0], 0);
        int lo = 0, hi = _points.Count - 1;
        // A point's own arc length belongs to the segment ending there, whatever points follow.
        while (hi - lo > 1) { int mid = (lo + hi) / 2; if (_arc[mid] < at) lo = mid; else hi = mid; }
        StrokePoint a = _points[lo], b = _points[hi];
        double len = _arc[hi] - _arc[lo], t = len > 0 ? Math.Clamp((at - _arc[lo]) / len, 0, 1) : 1;
        double dt = b.TimeMs - a.TimeMs;
        return (StrokePoint.Lerp(a, b, t), dt > 0 ? len / dt * 1000 : 0);
    }

    private double Random(int index, int k) => Hash01((ulong)(uint)_seed << 32 ^ (ulong)(uint)index * 0x9E3779B1UL ^ (ulong)k << 48);

    /// <summary>SplitMix64 of the key, as a double in [0, 1).</summary>
    private static double Hash01(ulong z)
    {
        z += 0x9E3779B97F4A7C15UL;
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
        return ((z ^ (z >> 31)) >> 11) * (1.0 / (1UL << 53));
    }

    private static double Sq(double v) => v * v;
}
