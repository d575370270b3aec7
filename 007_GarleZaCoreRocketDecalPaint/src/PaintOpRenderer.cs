namespace GarleZa.Core.Rocket.Decal.Paint;

/// <summary>
/// Places one stroke body into the working mask, once per symmetry copy.
/// </summary>
/// <remarks>
/// Each mirrored copy is its own <see cref="StrokeRasterizer"/> into the same <see cref="StrokeMask"/>,
/// with a per-copy seed. Stored geometry never changes: the copies are made at render time only.
/// </remarks>
internal sealed class PaintOpRenderer
{
    public BrushPreset Brush { get; private set; } = StockBrushes.HardRound;
    public double PixelsPerCell { get; private set; } = 128;
    public bool UsePressure { get; private set; } = true;
    public int Seed { get; private set; }
    public int Copies { get; private set; } = 1;
    public SymmetryMode Symmetry { get; private set; }
    public double AxisX { get; private set; }
    public double AxisY { get; private set; }
    public IReadOnlyList<StrokeRasterizer> Rasterizers => _rasterizers;

    // Step 7919 decorrelates the copies: consecutive seeds would nearly sort a seed-derived jitter into
    // the same order for both copies, giving a near-perfect echo instead of an independent render.
    private const int CopySeedStride = 7919;

    private readonly StrokeMask _mask;
    private readonly StrokeMask? _head;
    private readonly List<StrokeRasterizer> _rasterizers = new();
    private readonly List<StrokePoint> _copyScratch = new();

    public PaintOpRenderer(StrokeMask mask, StrokeMask? head)
    {
        _mask = mask;
        _head = head;
    }

    public void Begin(BrushPreset brush, double pixelsPerCell, bool usePressure, int seed,
        int copies, SymmetryMode symmetry, double axisX, double axisY, bool previewQuality)
    {
        Brush = brush;
        PixelsPerCell = pixelsPerCell;
        UsePressure = usePressure;
        Seed = seed;
        // At least one copy always renders, so zero or a negative count still paints the stroke
        // itself.
        Copies = Math.Max(1, copies);
        Symmetry = symmetry;
        AxisX = axisX;
        AxisY = axisY;
        // The rasterizer list only grows; after a Begin with fewer copies the extras stay
        // allocated but idle.
        EnsureRasterizers();
        for (int i = 0; i < Copies; i++)
        _rasterizers[i].Begin(Brush, PixelsPerCell, intensity: 1, UsePressure,
            Seed + i * CopySeedStride, outletAngle: double.NaN, previewQuality);
    }

    public void Feed(in StrokePoint p)
    {
        // Every copy sees every point, mirrored into its own frame.
        for (int i = 0; i < Copies; i++)
        {
            var copy = _rasterizers[i];
            var mirrored = PaintSymmetry.Transform(p, Symmetry, i, AxisX, AxisY);
            copy.Feed(in mirrored);
        }
    }

    public void Flush()
    {
        for (int i = 0; i < Copies; i++) _rasterizers[i].Flush();
    }

    public void End()
    {
        // The count guard covers an End with no earlier Begin, when no rasterizers exist yet.
        for (int i = 0; i < Copies && i < _rasterizers.Count; i++) _rasterizers[i].End();
    }

    public void RenderWhole(IReadOnlyList<StrokePoint> points, bool previewQuality)
    {
        // A whole render starts from a blank mask so no earlier render shows through; the head
        // mask may be absent.
        _mask.Clear();
        _head?.Clear();
        EnsureRasterizers();
        for (int i = 0; i < Copies; i++)
            _rasterizers[i].RenderPolyline(CopyOf(points, i), Brush, PixelsPerCell,
                intensity: 1, UsePressure, Seed + i * CopySeedStride, previewQuality);
    }

    public void RenderOutline(IReadOnlyList<StrokePoint> points, bool fill)
    {
        _mask.Clear();
        _head?.Clear();
        EnsureRasterizers();
        // With tapers and velocity sizing off, the outline keeps one width along its whole length.
        var line = Brush with { TaperStart = 0, TaperEnd = 0, VelocitySize = 0 };
        for (int i = 0; i < Copies; i++)
        {
            var copyPoints = CopyOf(points, i);
            // A filled outline goes straight into the mask, so the copy's seed and pressure play
            // no part.
            if (fill) PolygonRasterizer.FillCells(_mask, copyPoints, PixelsPerCell);
            else
                _rasterizers[i].RenderPolyline(copyPoints, line, PixelsPerCell,
                    intensity: 1, usePressure: false, Seed + i * CopySeedStride, previewQuality: false);
        }
    }

    private IReadOnlyList<StrokePoint> CopyOf(IReadOnlyList<StrokePoint> points, int copy)
    {
        // Copy 0 is the stroke as stored and is passed through without copying.
        if (copy == 0) return points;
        // The scratch list is shared, so each returned copy is valid only until the next CopyOf
        // call.
        _copyScratch.Clear();
        foreach (var p in points)
            _copyScratch.Add(PaintSymmetry.Transform(p, Symmetry, copy, AxisX, AxisY));
        return _copyScratch;
    }

    private void EnsureRasterizers()
    {
        // Every rasterizer draws into the same mask and head, which is how the copies combine.
        while (_rasterizers.Count < Copies)
            _rasterizers.Add(new StrokeRasterizer(_mask, _head));
    }
}
