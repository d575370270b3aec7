namespace GarleZa.Core.Bodies;

/// <summary>
/// A sampled desert-coverage map around a body, one value per ring sample.
/// </summary>
public sealed class GroundZoneMask
{
    private readonly double[] _desert;

    /// <param name="desertSamples">
    /// Desert coverage per sample, in angular order starting at angle zero.
    /// Values are clamped to 0..1.
    /// </param>
    public GroundZoneMask(IReadOnlyList<double> desertSamples)
    {
        // Null and short lists are both rejected with the same argument exception.
        if (desertSamples is null || desertSamples.Count < 8)
        {
            throw new ArgumentException("Ground-zone mask needs at least eight desert samples.", nameof(desertSamples));
        }

        // Samples are copied, so later changes to the caller's list do not move the map.
        // DesertSamples exposes this copy.
        _desert = new double[desertSamples.Count];
        for (int n = 0; n < desertSamples.Count; n++)
        {
            double value = desertSamples[n];
            if (!double.IsFinite(value))
            {
                throw new ArgumentException("Ground-zone mask contains a non-finite sample.", nameof(desertSamples));
            }

            _desert[n] = Math.Clamp(value, 0.0, 1.0);
        }
    }

    public IReadOnlyList<double> DesertSamples => _desert;

    /// <summary>
    /// Desert coverage at an angle, linearly interpolated between neighbouring
    /// samples so there is no hard boundary line.
    /// </summary>
    public double DesertCoverageAt(double angle)
    {
        // % keeps the sign of the dividend, so negative angles come out negative and are shifted
        // up one turn.
        double wrapped = angle % (2.0 * Math.PI);
        if (wrapped < 0.0)
        {
            wrapped += 2.0 * Math.PI;
        }

        int rings = _desert.Length;
        double coordinate = wrapped / (2.0 * Math.PI) * rings;
        int n = (int)Math.Floor(coordinate);
        double fraction = coordinate - n;
        // Rounding can carry an angle just below 2π to exactly the sample count; this folds it
        // back to sample 0.
        if (n >= rings)
        {
            n -= rings;
        }

        double left = _desert[n];
        // The last sample blends towards the first, closing the ring.
        double right = _desert[(n + 1) % rings];
        return left + ((right - left) * fraction);
    }

    /// <summary>More than half coverage counts as desert.</summary>
    public bool IsDesertAt(double angle) => DesertCoverageAt(angle) > 0.5;
}
