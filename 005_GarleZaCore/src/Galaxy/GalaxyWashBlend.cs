using GarleZa.Core.Maths;

namespace GarleZa.Core.Galaxy;

/// <summary>
/// Blending a galaxy's wash bakes: how fully a bake covers a world rectangle,
/// the weight that coverage earns, and the shares of a coarse and a fine map
/// mixed together. Pure functions over world-space rectangles and weights.
/// </summary>
public static class GalaxyWashBlend
{
    /// <summary>
    /// How much wider each bake's extent is than the part of it the renderer
    /// may project, per side.
    /// </summary>
    public const double Padding = 0.6;

    /// <summary>Width of the coverage ramp inside the rim, as a fraction of the
    /// bake's own extent.</summary>
    public const float EdgeFade = 0.05f;

    /// <summary>
    /// How fully a bake covers the world rectangle [min, max]: 1 while the
    /// rectangle lies inside the bake's extent inset by <see cref="EdgeFade"/>
    /// on every side, falling linearly to 0 as it reaches the bake's edge.
    /// </summary>
    public static float Coverage(Vec2D bakeMin, Vec2D bakeMax, Vec2D min, Vec2D max)
    {
        // Empty, inverted or NaN rectangles cover nothing.
        if (!(max.X > min.X) || !(max.Y > min.Y)) return 0;
        var fade = (bakeMax - bakeMin) * EdgeFade;
        // A bake with no extent has no ramp to divide by.
        if (!(fade.X > 0) || !(fade.Y > 0)) return 0;
        // How far the rectangle reaches into the fade band on the worse side, in fade widths. It
        // is negative while well inside. For a bake over 0..100 the fade is 5, so min.X = 3 gives
        // 0.4.
        double inX = Math.Max((bakeMin.X + fade.X) - min.X, max.X - (bakeMax.X - fade.X)) / fade.X;
        double inY = Math.Max((bakeMin.Y + fade.Y) - min.Y, max.Y - (bakeMax.Y - fade.Y)) / fade.Y;
        // Anything at or past the bake's edge clamps to 1, giving zero coverage.
        return (float)(1 - Math.Clamp(Math.Max(inX, inY), 0, 1));
    }

    /// <summary>
    /// One bake's coverage weight: the clamped coverage through a smoothstep,
    /// s*s*(3-2s), which has zero slope at both ends.
    /// </summary>
    public static float CoverageWeight(float coverage)
    {
        float c = Math.Clamp(coverage, 0, 1);
        // At 0.25 this gives 0.15625, and at 0.5 it gives 0.5.
        return c * c * (3 - 2 * c);
    }

    /// <summary>
    /// The weights of the incoming bake and the one it retires: each bake's
    /// coverage weight, the incoming one scaled by the clamped fade and the
    /// retiring one by what the fade has not yet reached.
    /// </summary>
    public static (float Current, float Previous) BakeWeights(float coverage, float previousCoverage, float fade)
    {
        fade = Math.Clamp(fade, 0, 1);
        // With both coverages full the weights sum to 1. Otherwise they may sum to less.
        return (CoverageWeight(coverage) * fade, CoverageWeight(previousCoverage) * (1 - fade));
    }

    /// <summary>
    /// The shares of the fine and the coarse map at a mix toCoarse (0 = all fine,
    /// 1 = all coarse), all inputs clamped to [0, 1]: each map's share is scaled
    /// by its own readiness, and a map still filling hands what it lacks to the
    /// other one. Returns the sum of the two shares.
    /// </summary>
    public static float Mix(float toCoarse, float fineReady, float coarseReady,
        out float fineShare, out float coarseShare)
    {
        toCoarse = Math.Clamp(toCoarse, 0, 1);
        fineReady = Math.Clamp(fineReady, 0, 1);
        coarseReady = Math.Clamp(coarseReady, 0, 1);
        float fine = 1 - toCoarse;
        // A fine map that is ready while the coarse one is empty takes the coarse share too. At
        // toCoarse 0.5 the fine share is 1 and the coarse share 0. If neither map is ready, the
        // sum is 0.
        fineShare = fine * fineReady + toCoarse * (1 - coarseReady) * fineReady;
        coarseShare = toCoarse * coarseReady + fine * (1 - fineReady) * coarseReady;
        return fineShare + coarseShare;
    }
}
