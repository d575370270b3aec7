namespace GarleZa.Core.Rocket.Decal.Paint;

/// <summary>
/// The compact source a stroke's points are rebuilt from: the raw samples plus the interpolation,
/// post-correction, pen-curve or ellipse rule that produced them. The rebuilt points are quantized as
/// <see cref="PaintRecipeCodec"/> stores them.
/// </summary>
public sealed record PaintPointSource
{
    public const double MinStepCells = 1.0 / 1024;
    public required PaintPointSourceKind Kind { get; init; }
    public StrokePoint[] Samples { get; init; } = Array.Empty<StrokePoint>();
    public int SampleSteps { get; init; } = 4096;
    public bool Timed { get; init; } = true;
    public double Step { get; init; }
    public double Strength { get; init; }
    public double Tolerance { get; init; }
    public bool Closed { get; init; }
    public bool Smooth { get; init; } = true;

    // Spacing assumed when bounding the point count of a post-corrected stroke.
    private const double PostCorrectStepCells = .02;

    /// <summary>
    /// Rebuilds the stroke from the sample, or returns null when no faithful rebuild fits the budget, so
    /// a caller keeps its original geometry rather than storing something it cannot justify. The result is
    /// quantized, because an operation holding finer coordinates than the codec will encode matches a
    /// replay only until it is saved and reloaded.
    /// </summary>
    public StrokePoint[]? Regenerate(int maxPoints)
	{
        // An empty sample list rebuilds to an empty stroke, not null.
        if (Samples.Length == 0) return Array.Empty<StrokePoint>();
        var points = new List<StrokePoint>();
        switch (Kind)
		{
            case PaintPointSourceKind.Interpolated:
            var step = Step;
                // Written as a negated comparison so a NaN step is refused too. Steps under 1/1024
                // cell are refused before any points are made.
                if (!(step >= MinStepCells) || Bound(step) > maxPoints) return null;
                var interpolator = new StrokeInterpolator();
                interpolator.Begin(Samples[0], step, points);
                for (int i = 1; i < Samples.Length; i++)
                    interpolator.Feed(Samples[i], points);
                interpolator.End(points);
                break;
            case PaintPointSourceKind.PostCorrected:
                if (!double.IsFinite(Strength) || !double.IsFinite(Tolerance) ||
                    Bound(PostCorrectStepCells) > maxPoints) return null;
                StrokeStabilizer.PostCorrect(Samples, Strength, Tolerance, points);
                break;
            case PaintPointSourceKind.Pen:
                var stepCells = Step;
                if (!(stepCells >= MinStepCells) || Bound(stepCells) > maxPoints) return null;
                var curve = new CurvePath { Closed = Closed, Smooth = Smooth };
                foreach (var anchor in Samples) curve.Anchors.Add((anchor.X, anchor.Y));
                curve.Sample(stepCells, points);
                break;
            case PaintPointSourceKind.Ellipse:
                // The ellipse is built from exactly two samples; any other count cannot be
                // rebuilt.
                if (Samples.Length != 2) return null;
                ShapeOutlines.Ellipse(Samples[0].X, Samples[0].Y, Samples[1].X, Samples[1].Y,
                    points, 96);
                break;
            default:
                return null;
		}
        // The bound is only an estimate, and the ellipse is never bounded, so the real count is
        // checked again.
        if (points.Count > maxPoints) return null;
        var quantized = new StrokePoint[points.Count];
        for (int i = 0; i < quantized.Length; i++)
        {
            var point = points[i];
            quantized[i] = PaintRecipeCodec.Quantize(point);
		}
        return quantized;
	}

    private double Bound(double step)
	{
        double length = 0;
        for (int i = 1; i < Samples.Length; i++)
            length += Samples[i - 1].DistanceTo(Samples[i]);
        if (Closed && Samples.Length > 2) length += Samples[^1].DistanceTo(Samples[0]);
        // Example: three open samples 10 cells long in total, step 0.5, give 2*10/0.5 + 6 + 2 = 48
        // points.
        return 2 * length / step + 2 * Samples.Length + 2;
	}
}
