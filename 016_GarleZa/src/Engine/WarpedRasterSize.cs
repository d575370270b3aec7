namespace GarleZa.Engine;

/// <summary>Texture sizes for warped surfaces, aligned to a texel step and capped per side.</summary>
internal static class WarpedRasterSize
{
    /// <summary>The alignment step for every side.</summary>
    internal const int StepPx = 64;
    /// <summary>Largest side for flight rasters.</summary>
    internal const int FlightMaxSidePx = 1024;
    /// <summary>Largest side the builder uses on desktop.</summary>
    internal const int BuilderDesktopMaxSidePx = 2048;
    /// <summary>Largest side the builder uses on mobile.</summary>
    internal const int BuilderMobileMaxSidePx = 1024;
    /// <summary>The builder's side cap for the device.</summary>
    internal static int BuilderMaxSidePx(bool mobile) => mobile ? BuilderMobileMaxSidePx : BuilderDesktopMaxSidePx;
    /// <summary>Texture size for a quad: the longer of each pair of opposite edges at the given density,
    /// each side aligned by <see cref="Side"/>.</summary>
    internal static (int Width, int Height) ForQuad(
        (double X, double Y) tl, (double X, double Y) tr, (double X, double Y) br, (double X, double Y) bl,
        double pxPerMetre, int maxSidePx)
    {
        double Distance((double X, double Y) a, (double X, double Y) b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
        // The longer of the top and bottom edges gives the width, the longer of the left and right the height.
        double widthMetres = Math.Max(Distance(tl, tr), Distance(bl, br));
        // The quad need not be a rectangle. Taking the longer edge keeps either side from being
        // undersampled.
        double heightMetres = Math.Max(Distance(tl, bl), Distance(tr, br));
        return (Side(widthMetres * pxPerMetre, maxSidePx), Side(heightMetres * pxPerMetre, maxSidePx));
    }
    /// <summary>A desired side in pixels rounded up to whole steps, at least one step and at most the cap.</summary>
    internal static int Side(double px, int maxSidePx)
    {
        // A cap below one step still gives one step.
        int cap = Math.Max(StepPx, maxSidePx);
        // NaN and infinity count as zero, which gives one step.
        double clamped = double.IsFinite(px) ? Math.Clamp(px, 0, cap) : 0;
        // For example, 130 px gives ceil(130 / 64) = 3 steps, which is 192. Zero gives 64.
        int steps = Math.Max(1, (int)Math.Ceiling(clamped / StepPx));
        // With a cap that is not a multiple of 64, the cap wins over alignment, e.g. cap 1000
        // turns 1024 into 1000.
        return Math.Min(cap, steps * StepPx);
    }
}
