using System;
using static System.Math;

namespace GarleZa.Core.Bodies
{
    /// <summary>
    /// Crossfade weight for a body's far tier (the outer sky shell).
    /// </summary>
    public static class SkyShellView
    {
        /// <summary>
        /// Projected size (screen px) at or above which the far tier is fully shown.
        /// </summary>
        public const double FullBandPixels = 6.0;

        /// <summary>
        /// Projected size (screen px) at or below which the far tier is not shown.
        /// </summary>
        public const double GoneBandPixels = 2.0;

        /// <summary>
        /// Far-tier alpha from the projected size of the visible sky top, smoothstepped
        /// between <see cref="GoneBandPixels"/> and <see cref="FullBandPixels"/>.
        /// </summary>
        public static double FarAlpha(double visibleSkyTopMetres, double pixelsPerMetre)
        {
            // Negated comparisons make NaN inputs, as well as zero and negative ones, return 0.
            if (!(visibleSkyTopMetres > 0.0) || !(pixelsPerMetre > 0.0))
                return 0.0;
            double px = visibleSkyTopMetres * pixelsPerMetre;
            // A product that overflows counts as fully shown.
            if (double.IsPositiveInfinity(px)) return 1.0;
            double u = Clamp((px - GoneBandPixels) / (FullBandPixels - GoneBandPixels), 0.0, 1.0);
            // Smoothstep has zero slope at both band edges. For example, 4 px gives u = 0.5 and
            // alpha 0.5, while 3 px gives u = 0.25 and alpha 0.15625.
            return u * u * (3.0 - 2.0 * u);
        }
    }
}
