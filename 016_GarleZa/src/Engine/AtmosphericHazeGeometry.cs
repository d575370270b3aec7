/*
 * Sizes the haze ring drawn as Segments pieces around a body: its padded angular half-span, the
 * inner radius of the segment chords, and a wind phase quantised into sixteen sub-steps per
 * segment.
 */
namespace GarleZa.Engine;

/// <summary>Pure geometry for the cloud and gas hazes of one surface arc.</summary>
internal static class AtmosphericHazeGeometry
{
    internal const int Segments = 96;
    internal const int PhaseSteps = 16;
    private const double AngularPadding = 0.08;

    internal static double HalfAngle(double radius, double visibleHalfSpan) =>
        Math.Min(Math.PI, visibleHalfSpan / Math.Max(radius, 1) + AngularPadding);

    internal static double InnerRadius(double radius, double halfAngle) =>
        Math.Max(0, radius) * Math.Cos(halfAngle / Segments);

    internal static int PhaseBucket(
        double windSpeed, double time, double radius, double halfAngle)
    {
        // Wind drift is counted in segment widths of at least 1 m. It is wrapped into [0,
        // Segments) before the sub-step scale, so a phase of 3.5 segments gives bucket 56.
        var spacing = Math.Max(2 * halfAngle * radius / Segments, 1);
        var phase = windSpeed * time / spacing;
        if (!double.IsFinite(phase)) return 0;
        phase %= Segments;
        if (phase < 0) phase += Segments;
        return (int)Math.Floor(phase * PhaseSteps);
    }
}
