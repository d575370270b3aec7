using System;

namespace GarleZa.Core.Rocket.Blueprint;

public static class CargoDoorGeometry
{
    public const double MaxTiltRad = 2.4;
    public const double MinWidthFactor = 0.05;

    /// <summary>
    /// Smoothstep: 0, 0.5 and 1 map to themselves, with flat ends. The fraction isn't clamped.
    /// </summary>
    public static double Ease(double fraction) => fraction * fraction * (3 - 2 * fraction);

    public static double WidthFactor(double fraction)
    {
        // Fully open, cos(2.4) is about -0.74, so the factor crosses zero. The clamp keeps its
        // sign but holds its size at 0.05 or more.
        double factor = Math.Cos(Ease(fraction) * MaxTiltRad);
        if (Math.Abs(factor) < MinWidthFactor)
            return factor < 0 ? -MinWidthFactor : MinWidthFactor;
        return factor;
    }

    /// <summary>The width factor of a one-sided bay's door: one when
    /// closed, falling with the eased fraction to the minimum when
    /// fully open.</summary>
    public static double OneSideWidthFactor(double fraction) =>
        Math.Max(MinWidthFactor, Math.Cos(Ease(fraction) * Math.PI * 0.5));

    /// <summary>The offset of a door half's centre: the width factor
    /// times a quarter of the wall width.</summary>
    public static double CentreOffset(double wallWidth, double widthFactor) =>
        widthFactor * wallWidth * 0.25;

    /// <summary>The half extent of a door panel: the width factor's
    /// magnitude times a quarter of the wall width.</summary>
    public static double HalfExtent(double wallWidth, double widthFactor) =>
        Math.Abs(widthFactor) * wallWidth * 0.25;
}
