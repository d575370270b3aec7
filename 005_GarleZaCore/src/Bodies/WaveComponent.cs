namespace GarleZa.Core.Bodies;

/// <summary>
/// One wave component. Steepness is a bounded crest sharpening derived from
/// amplitude and length, which keeps slope and curvature closed-form.
/// </summary>
public readonly record struct WaveComponent(
    double AmplitudeMetres,
    double LengthMetres,
    double PeriodSeconds,
    double Phase = 0)
{
    public const double MaxSteepness = 0.3;

    /// <summary>
    /// For example, A = 1 and L = 10 give 2π/10 ≈ 0.63, which is capped to 0.3. A zero or negative
    /// length gives 0.
    /// </summary>
    public double Steepness => LengthMetres > 0
        ? Math.Min(Math.Tau * AmplitudeMetres / LengthMetres, MaxSteepness)
        : 0;

    /// <summary>
    /// This equals A·Profile(1, s), the crest height.
    /// </summary>
    public double CrestMetres => AmplitudeMetres * (1 + Steepness * 0.5);
    public double SlopeMetres => AmplitudeMetres * (1 + Steepness);
    public double CurvatureMetres => AmplitudeMetres * (1 + 2 * Steepness);

    public static double Profile(double cosine, double steepness) =>
        cosine + 0.5 * steepness * (2 * cosine * cosine - 1);

    public static double DeepWaterPeriodSeconds(double lengthMetres, double gravity)
    {
        // For example, L = 100 and g = 9.81 give about 8.0 s.
        if (!(lengthMetres > 0) || !(gravity > 0)) return 0;
        return Math.Sqrt(Math.Tau * lengthMetres / gravity);
    }
}
