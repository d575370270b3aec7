namespace GarleZa.Core.Bodies;

/// <summary>
/// The fine relief drawn over a body's surface, with its period fixed in
/// screen pixels so it keeps the same look at every zoom.
/// </summary>
public static class GroundDetail
{
    /// <summary>
    /// Screen pixels covered by one period.
    /// </summary>
    public const double PeriodPixels = 640.0;

    /// <summary>Amplitude relative to the body radius.</summary>
    public const double AirlessAmplitude = 0.12;

    /// <summary>
    /// Reduced, not removed, on bodies with an atmosphere.
    /// </summary>
    public const double AirAmplitude = 0.09;

    /// <summary>
    /// Amplitude as a fraction of the radius. Zero for stars, barycentres and
    /// bodies whose ground does not show through their air.
    /// </summary>
    public static double Amplitude(CelestialBody body)
    {
        // Anything that emits light or is stellar gets no relief, whatever its atmosphere.
        if (body.IsBarycenter || body.Appearance.Star is not null || body.Luminosity > 0.0
            || Galaxy.StarLook.IsStellarKind(body.Kind))
        {
            return 0.0;
        }

        if (!AerialFog.GroundShowsThroughAir(body))
        {
            return 0.0;
        }

        var atmosphere = body.Atmosphere;
        // A NaN surface density fails the test and counts as airless.
        return atmosphere is null || !(atmosphere.SurfaceDensity > 0.0)
            ? AirlessAmplitude
            : AirAmplitude;
    }

    /// <summary>
    /// <c>log2(PeriodPixels / pixelsPerMetre)</c> split into the power of two of
    /// its floor and its fractional part. Returns (1, 0) for a non-positive or
    /// non-finite scale.
    /// </summary>
    public static (double fcont, double fab) Octaves(double pixelsPerMetre)
    {
        // The negated comparison also catches NaN; positive infinity is caught by the finite
        // check.
        if (!(pixelsPerMetre > 0.0) || !double.IsFinite(pixelsPerMetre))
        {
            return (1.0, 0.0);
        }

        // 640 px at 10 px/m gives log2 64 = 6, so the result is (64, 0). At 0.5 px/m, log2 1280 ≈
        // 10.32 gives (1024, 0.32).
        double lg = Math.Log2(PeriodPixels / pixelsPerMetre);
        double fab = Math.Floor(lg);
        return (Math.Pow(2.0, fab), lg - fab);
    }

    /// <summary>
    /// Wrapped phase of <paramref name="x"/>/<paramref name="y"/> within a
    /// <paramref name="periodMetres"/> period, each in [0, 1).
    /// </summary>
    public static (double fx, double fy) Wrapped(double x, double y, double periodMetres)
        => (Fraction(x / periodMetres), Fraction(y / periodMetres));

    private static double Fraction(double value)
    {
        if (!double.IsFinite(value))
        {
            return 0.0;
        }

        double wrapped = value - Math.Floor(value);
        // For a tiny negative value, value − Floor(value) rounds up to 1.0. Mapping that to 0
        // keeps the result strictly below 1.
        return wrapped < 1.0 ? wrapped : 0.0;
    }
}
