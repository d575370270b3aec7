namespace GarleZa.Core.Rocket.Decal.Paint;

/// <summary>
/// Turns pointer samples into a smooth, evenly stepped stroke as they arrive: a Catmull–Rom curve
/// through every sample, each span cut into equal steps no longer than the step, with pressure and
/// time interpolated linearly. A span is emitted once the sample after it is known; End emits the last.
/// </summary>
public sealed class StrokeInterpolator
{
    private readonly List<StrokePoint> _window = new(4);
    private double _step = 0.05;

    /// <summary>The step, in cells, for a brush of this size: an eighth of the brush, at least two
    /// pixels and never under <see cref="PaintPointSource.MinStepCells"/>.</summary>
    public static double StepFor(double sizeCells, int pixelsPerCell)
        => Math.Max(PaintPointSource.MinStepCells, Math.Max(2.0 / Math.Max(1, pixelsPerCell), sizeCells / 8));

    /// <summary>Starts a stroke at <paramref name="first"/>, which is emitted as it is.</summary>
    public void Begin(in StrokePoint first, double step, List<StrokePoint> output)
    {
        _step = Math.Max(PaintPointSource.MinStepCells, step);
        _window.Clear();
        // The first sample stands in for the point before it.
        _window.Add(first);
        _window.Add(first);
        output.Add(first);
    }

    public void Feed(in StrokePoint p, List<StrokePoint> output)
    {
        if (_window.Count == 0) { Begin(p, _step, output); return; }
        // A sample on the last position adds no span.
        if (p.X == _window[^1].X && p.Y == _window[^1].Y) return;
        _window.Add(p);
        if (_window.Count < 4) return;
        EmitSpan(output);
        _window.RemoveAt(0);
    }

    /// <summary>Emits the last span, ending on the last sample.</summary>
    public void End(List<StrokePoint> output)
    {
        if (_window.Count >= 3)
        {
            // The last sample stands in for the point after it.
            _window.Add(_window[^1]);
            EmitSpan(output);
        }
        _window.Clear();
    }

    private void EmitSpan(List<StrokePoint> output)
    {
        StrokePoint p0 = _window[0], p1 = _window[1], p2 = _window[2], p3 = _window[3];
        int steps = Math.Max(1, (int)Math.Ceiling(p1.DistanceTo(p2) / _step));
        for (int i = 1; i <= steps; i++)
        {
            double t = (double)i / steps, t2 = t * t, t3 = t2 * t;
            double CatmullRom(double a, double b, double c, double d)
                => 0.5 * (2 * b + (c - a) * t + (2 * a - 5 * b + 4 * c - d) * t2 + (3 * b - a - 3 * c + d) * t3);
            output.Add(i == steps ? p2 : new StrokePoint(
                CatmullRom(p0.X, p1.X, p2.X, p3.X), CatmullRom(p0.Y, p1.Y, p2.Y, p3.Y),
                p1.Pressure + (p2.Pressure - p1.Pressure) * t, p1.TimeMs + (p2.TimeMs - p1.TimeMs) * t));
        }
    }
}
