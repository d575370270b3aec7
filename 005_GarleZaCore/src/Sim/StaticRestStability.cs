using System;

namespace GarleZa.Core.Sim;

/// <summary>
/// Planar static-rest stability about the pad/base footprint.
/// </summary>
/// <remarks>
/// Callers supply the CoM height above the base, the base half width, and the
/// tilt under test.
/// </remarks>
public static class StaticRestStability
{
    /// <summary>
    /// In-plane offset, along the base, of the CoM projection produced by tilting the base.
    /// </summary>
    public static double ComTangentialOffset(double comHeightAboveBase, double tiltRad)
        => Math.Abs(comHeightAboveBase * Math.Tan(tiltRad));

    /// <summary>
    /// A ground vehicle is stable when its CoM projection stays inside the base
    /// footprint, whose half width is never taken below <paramref name="minHalfWidth"/>.
    /// </summary>
    public static bool IsStableOnBase(
        double comTangentialOffset,
        double baseHalfWidth,
        double minHalfWidth = 0.2)
    {
        // A base narrower than the minimum is treated as the minimum: a half width of 0.1 counts
        // as 0.2.
        double effectiveHalfWidth = Math.Max(baseHalfWidth, minHalfWidth);
        // A CoM projection exactly on the edge counts as stable.
        return comTangentialOffset <= effectiveHalfWidth;
    }
}
