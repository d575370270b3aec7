using System;

namespace GarleZa.Core.Maths;

/// <summary>
/// How far the camera may zoom in at a given distance from the world origin: no closer than a few ulps of
/// the coordinate per pixel, so the picture never resolves finer than a double at that magnitude holds.
/// </summary>
public static class MapPrecisionZoom
{
    /// <summary>How many ulps of the coordinate one pixel must span at the least.</summary>
    public const double UlpsPerPixel = 4.0;

    /// <summary>Beyond this magnitude only the global floor applies.</summary>
    public const double InSystemReachMetres = 1e15;

    /// <summary>
    /// The per-axis floor at a coordinate of <paramref name="magnitudeMetres"/>. Beyond
    /// <see cref="InSystemReachMetres"/>, or for a magnitude that is not finite, only
    /// <paramref name="globalMinimum"/> applies; otherwise the camera clamps to whichever floor is higher.
    /// </summary>
    public static double MinimumMetresPerPixel(double magnitudeMetres, double globalMinimum)
    {
        // The spacing of doubles is the same for ±x.
        var value = Math.Abs(magnitudeMetres);
        if (!double.IsFinite(value) || value > InSystemReachMetres)
            return globalMinimum;
        // The gap to the next double. At 1e12 m it is 2⁻¹³ ≈ 1.22e-4 m, giving a floor of about
        // 4.9e-4 m/px.
        var step = Math.BitIncrement(value) - value;
        return Math.Max(globalMinimum, step * UlpsPerPixel);
    }

    /// <summary>
    /// The magnitude the floor is held to. Both axes, never a length: a vector's Euclidean length can
    /// itself overflow to infinity, which would defeat the bound rather than serve it.
    /// </summary>
    public static double Magnitude(Vec2D v) => Math.Max(Math.Abs(v.X), Math.Abs(v.Y));
}
