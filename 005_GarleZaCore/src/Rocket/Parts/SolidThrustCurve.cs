namespace GarleZa.Core.Rocket.Parts;

/// <summary>
/// A solid motor's thrust profile along its burn, as piecewise-linear points. Normalized once so
/// that the burn time matches the unshaped profile: the multipliers are scaled by the mean of their
/// reciprocals over the burn, giving a unit time-weighted mean. Safe to share between motors.
/// </summary>
public sealed class SolidThrustCurve
{
    /// <summary>
    /// Number of midpoint samples used once per curve to estimate the normalisation mean.
    /// </summary>
    private const int NormalisationSteps = 512;

    /// <summary>
    /// Lower clamp on a point's multiplier, so a deep dip can never stall or reverse the burn.
    /// </summary>
    public const double MinimumMultiplier = 0.05;

    /// <summary>The authored points (sorted copies live in the prepared profile).</summary>
    public IReadOnlyList<ThrustCurvePoint> Points { get; init; } = Array.Empty<ThrustCurvePoint>();

    /// <summary>An empty curve.</summary>
    public SolidThrustCurve() { }

    /// <summary>A curve over the given points.</summary>
    public SolidThrustCurve(IReadOnlyList<ThrustCurvePoint> points) => Points = points;

    /// <summary>
    /// There is no lock. Two threads may both build this, but they produce equal results and either
    /// one may be kept.
    /// </summary>
    private Prepared? _prepared;

    /// <summary>The curve's normalized global maximum multiplier.</summary>
    public double Peak => Prepare().Peak;

    /// <summary>
    /// The normalized thrust multiplier at burned fraction <paramref name="burnedFraction"/>
    /// (0..1; held at the end values outside), interpolated linearly between points.
    /// </summary>
    public double Evaluate(double burnedFraction)
    {
        // Only the stored scale factor is applied here. The curve's shape is fixed after the first
        // Prepare.
        var prepared = Prepare();
        return Raw(prepared, burnedFraction) * prepared.Normalisation;
    }

    /// <summary>
    /// Sorts by burned fraction, drops non-finite points, clamps the rest and normalizes once.
    /// The result is cached.
    /// </summary>
    private Prepared Prepare()
    {
        // Read once into a local so the null check and the return see the same instance.
        var existing = _prepared;
        if (existing != null) return existing;

        var sorted = new List<ThrustCurvePoint>(Points.Count);
        foreach (var (burnedFraction, multiplier) in Points)
        {
            // Non-finite points are dropped, not clamped. Finite fractions are pulled into 0..1,
            // and multipliers are raised to MinimumMultiplier.
            if (!double.IsFinite(burnedFraction) || !double.IsFinite(multiplier)) continue;
            sorted.Add(new ThrustCurvePoint(Math.Clamp(burnedFraction, 0.0, 1.0),
                Math.Max(MinimumMultiplier, multiplier)));
        }

        // List.Sort is not stable, so points that share a fraction may end up in either order.
        sorted.Sort((a, b) => a.BurnedFraction.CompareTo(b.BurnedFraction));
        // With no usable points the curve is flat at 1, so Raw always has at least one point.
        if (sorted.Count == 0) sorted.Add(new ThrustCurvePoint(0.0, 1.0));

        var fractions = new double[sorted.Count];
        var multipliers = new double[sorted.Count];
        var peak = 0.0;
        for (var i = 0; i < sorted.Count; i++)
        {
            fractions[i] = sorted[i].BurnedFraction;
            multipliers[i] = sorted[i].Multiplier;
            if (multipliers[i] > peak) peak = multipliers[i];
        }

        var prepared = new Prepared
        {
            Fractions = fractions,
            Multipliers = multipliers,
            Normalisation = 1.0,
            Peak = peak,
        };
        // Normalisation is the mean of 1/raw over the burn. A raw curve at 2 for half the burn and
        // 1 for the rest gives a mean of 0.75, so it evaluates to 1.5 and 0.75, and the burn time
        // stays the same.
        var listSum = 0.0;
        for (var i = 0; i < NormalisationSteps; i++) listSum += 1.0 / Raw(prepared, (i + 0.5) / NormalisationSteps);
        var mean = listSum / NormalisationSteps;
        prepared.Normalisation = mean;
        // Peak is scaled by the same factor so it matches the range that Evaluate returns.
        prepared.Peak = peak * mean;
        // Published only once fully built, so readers never see a half-filled profile.
        _prepared = prepared;
        return prepared;
    }

    private static double Raw(Prepared p, double f)
    {
        var fr = p.Fractions;
        var ml = p.Multipliers;
        var n = fr.Length;
        // Fractions outside the points hold the end values. This also covers a single-point curve.
        if (f <= fr[0]) return ml[0];
        if (f >= fr[n - 1]) return ml[n - 1];
        for (var i = 1; i < n; i++)
        {
            // The first point at or past f, so f lies between fr[i-1] and fr[i].
            if (!(f > fr[i]))
            {
                var ts = fr[i] - fr[i - 1];
                // Duplicate fractions make a zero-width segment. It takes the later multiplier, a
                // step, instead of dividing by zero.
                return ts <= 1e-12 ? ml[i] : ml[i - 1] + ((ml[i] - ml[i - 1]) * ((f - fr[i - 1]) / ts));
            }
        }

        return ml[n - 1];
    }

    /// <summary>The sorted, sanitized points and their normalisation.</summary>
    private sealed class Prepared
    {
        public required double[] Fractions;
        public required double[] Multipliers;
        public required double Normalisation;
        public required double Peak;
    }
}
