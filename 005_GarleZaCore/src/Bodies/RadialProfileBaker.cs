using System.IO.Compression;

namespace GarleZa.Core.Bodies;

/// <summary>
/// Turns a planet picture's alpha silhouette into a terrain radial profile: each equal-angle ray from the
/// centre is measured against the silhouette and re-expressed as a signed height relative to a reference
/// radius. The same alpha also yields a material density mask for the body.
/// </summary>
public static class RadialProfileBaker
{
    /// <summary>Number of equal-angle rays in the profile by default.</summary>
    public const int DefaultSamples = 1024;

    /// <summary>Alpha at or above this is silhouette (0..255 scale).</summary>
    public const double DefaultAlphaThreshold = 32;

    /// <summary>
    /// The silhouette's largest radius is fitted to at most this fraction of the picture side.
    /// </summary>
    public const double FitRadiusFraction = 0.44;
    /// <summary>
    /// These constants give one pass of a three-tap smoothing, clamped to within 2 pixels of the
    /// unsmoothed profile.
    /// </summary>
    public const int SmoothRadius = 1;
    public const int SmoothPasses = 1;
    public const double SmoothingClampPx = 2;

    /// <summary>Sub-pixel march along each ray.</summary>
    private const double StepPx = 0.25;
    public const int MinimumSide = 8;

    /// <summary>
    /// True when the alpha of all four corner pixels is at or above <paramref name="alphaThreshold"/>.
    /// </summary>
    public static bool HasOpaqueBackground(int width, int height, ReadOnlySpan<byte> rgba, double alphaThreshold = DefaultAlphaThreshold)
    {
        // Mismatched or empty dimensions report no opaque background instead of throwing.
        if (width <= 0 || height <= 0 || rgba.Length != width * height * 4)
        {
            return false;
        }

        // Only the alpha of the four corner pixels is checked, in the order top-left, top-right,
        // bottom-left, bottom-right.
        return rgba[3] >= alphaThreshold
            && rgba[(width - 1) * 4 + 3] >= alphaThreshold
            && rgba[((height - 1) * width) * 4 + 3] >= alphaThreshold
            && rgba[(((height - 1) * width) + (width - 1)) * 4 + 3] >= alphaThreshold;
    }

    /// <summary>
    /// Bakes a square RGBA picture whose centre sits at <c>(size/2, size/2)</c>.
    /// <paramref name="bodyRadiusMetres"/> is the body's reference radius the heights are defined against.
    /// </summary>
    public static Result FromPicture(int width, int height, ReadOnlySpan<byte> rgba, double bodyRadiusMetres,
        int samples = DefaultSamples, double alphaThreshold = DefaultAlphaThreshold, bool normalizeToMax = false)
    {
        if (width != height)
        {
            throw new ArgumentException("The planet picture must be square.");
        }

        if (width < MinimumSide)
        {
            throw new ArgumentException($"The planet picture must be at least {MinimumSide} pixels wide.");
        }

        if (rgba.Length != width * height * 4)
        {
            throw new ArgumentException("Picture dimensions do not match its RGBA pixels.", nameof(rgba));
        }

        if (samples is < 3 or > 1048576)
        {
            throw new ArgumentOutOfRangeException(nameof(samples));
        }

        // NaN fails the positive comparison, and infinities are rejected separately.
        if (!(bodyRadiusMetres > 0) || double.IsNaN(bodyRadiusMetres) || double.IsInfinity(bodyRadiusMetres))
        {
            throw new ArgumentException("The body needs a positive radius before its profile can be baked.");
        }

        var alpha = new byte[width * height];
        for (var i = 0; i < alpha.Length; i++)
        {
            // Only byte 3 of each RGBA pixel, the alpha, is used.
            alpha[i] = rgba[i * 4 + 3];
        }

        var size = width;
        var relabel = size * 0.5;

        var silhouetteRadius = MaxAlphaRadius(alpha, size, relabel, relabel, alphaThreshold);
        if (silhouetteRadius <= 0)
        {
            throw new ArgumentException("The picture's alpha silhouette is empty.");
        }

        // The fit only shrinks and never enlarges. For example, side 512 with silhouette radius
        // 256 gives 512 × 0.44 / 256 = 0.88, and a silhouette already within 225.28 pixels keeps
        // scale 1.
        var pictureScale = Math.Min(1.0, width * FitRadiusFraction / silhouetteRadius);

        // Every ray starts at the centre, so it must lie inside the silhouette.
        if (AlphaAt(alpha, size, relabel, relabel) < alphaThreshold)
        {
            throw new ArgumentException(
                "The picture center is transparent; the body's center must lie inside the silhouette.");
        }

        // Every ray is followed to the picture's corners; its length is the farthest silhouette sample.
        var maxSearchPx = (Math.Sqrt(2) * width * 0.5) + 1;
        var ceiling = new double[samples];
        var patchedRays = 0;
        var maxRunsOnOneRay = 0;
        for (var i = 0; i < samples; i++)
        {
            var angle = i / (double)samples * 2 * Math.PI;
            var deltaX = Math.Cos(angle);
            var deltaY = Math.Sin(angle);
            var far = 0d;
            var inRun = false;
            var runs = 0;
            // Steps are in fitted pixels; dividing by the picture scale reads the picture farther
            // out, so with scale 0.88 a step of 225.28 samples picture radius 256. Anything at or
            // past the last row or column reads as transparent, so the march can overshoot the
            // picture.
            for (double step = 0; step <= maxSearchPx; step += StepPx)
            {
                var inside = AlphaAt(alpha, size,
                    relabel + (deltaX * step / pictureScale),
                    relabel + (deltaY * step / pictureScale))
                    >= alphaThreshold;
                // The last inside sample is kept, so a ray crossing several runs measures to the
                // outermost edge. A run is counted each time the ray passes from outside to
                // inside.
                if (inside)
                {
                    far = step;
                    if (!inRun)
                    {
                        runs++;
                    }
                }

                inRun = inside;
            }

            ceiling[i] = far;
            // The ray is still measured to its outermost edge; it is only counted here.
            if (runs > 1)
            {
                patchedRays++;
            }

            if (runs > maxRunsOnOneRay)
            {
                maxRunsOnOneRay = runs;
            }
        }

        PatchEmptyRays(ceiling);

        var profile = new double[samples];
        for (var i = 0; i < samples; i++)
        {
            var previous = ceiling[(i - 1 + samples) % samples];
            var current = ceiling[i];
            var next = ceiling[(i + 1) % samples];
            // The median of each ray and its two neighbours removes single-ray spikes: 10, 40, 11
            // becomes 11.
            profile[i] = Median(previous, current, next);
        }

        var smoothed = SmoothCircular(profile, SmoothRadius, SmoothPasses);
        for (var i = 0; i < samples; i++)
        {
            // Smoothing may move a ray at most 2 pixels from its median-filtered length, so sharp
            // features survive.
            smoothed[i] = Math.Clamp(
                smoothed[i],
                profile[i] - SmoothingClampPx,
                profile[i] + SmoothingClampPx);
        }

        var maxRadiusPx = 0d;
        var radiusSum = 0d;
        for (var i = 0; i < samples; i++)
        {
            if (smoothed[i] > maxRadiusPx)
            {
                maxRadiusPx = smoothed[i];
            }

            radiusSum += smoothed[i];
        }

        // This is reached only when patching left every ray at zero.
        if (maxRadiusPx <= 0)
        {
            throw new ArgumentException("The picture's alpha silhouette is empty.");
        }

        var meanRadiusPx = radiusSum / samples;

        // The reference radius is the mean ray length, or the longest ray when normalizing to the maximum.
        var referenceMetres = normalizeToMax ? maxRadiusPx : meanRadiusPx;

        var heights = new double[samples];
        for (var i = 0; i < samples; i++)
        {
            // Heights are rounded to the millimetre. A ray of 110 pixels against a reference of
            // 100 on a 600000 m body gives (1.1 − 1) × 600000 = 60000 m.
            heights[i] = Math.Round((smoothed[i] / referenceMetres - 1d) * bodyRadiusMetres, 3);
        }

        // For example, a longest ray of 200 pixels in a 512-pixel picture gives 400 / 512 ≈ 0.78.
        var maxPixelMagnitude = 2 * maxRadiusPx / size;
        return new Result(
            heights, referenceMetres, maxRadiusPx, pictureScale,
            SuggestedCutout: maxPixelMagnitude, MultiRunRays: patchedRays, MaxRunsOnOneRay: maxRunsOnOneRay);
    }

    /// <summary>
    /// The mask partner of <see cref="FromPicture"/>: the picture's alpha silhouette as a terrain density
    /// (128 at the alpha threshold, four density units per alpha unit away from it, clamped to 0..255),
    /// sampled through the profile's picture scale and deflate-compressed.
    /// </summary>
    public static MaterialMaskDef MaterialMaskFromPicture(int size, ReadOnlySpan<byte> rgba, in Result profile, double bodyRadiusMetres, double alphaThreshold = DefaultAlphaThreshold)
    {
        if (rgba.Length != size * size * 4)
        {
            throw new ArgumentException("Picture dimensions do not match its RGBA pixels.", nameof(rgba));
        }

        var alpha = new byte[size * size];
        for (var i = 0; i < alpha.Length; i++)
        {
            alpha[i] = rgba[i * 4 + 3];
        }

        var relabel = size * 0.5;
        var alphaThresholdByte = (int)Math.Round(alphaThreshold);
        var field = new byte[size * size];
        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                double value;
                if (profile.PictureScale >= 1)
                {
                    value = alpha[y * size + x];
                }
                else
                {
                    // The mask is resampled through the same picture scale as the profile, about
                    // the picture centre, using pixel centres.
                    var photoX = relabel + ((x + 0.5 - relabel) / profile.PictureScale) - 0.5;
                    var photoY = relabel + ((y + 0.5 - relabel) / profile.PictureScale) - 0.5;
                    value = AlphaAt(alpha, size, photoX, photoY);
                }

                // The density is 128 at the threshold and four units per alpha step. With
                // threshold 32, alpha 40 gives 160, alpha 0 gives 0, and alpha 64 or more clamps
                // to 255.
                var density = 128 + (((int)Math.Round(value) - alphaThresholdByte) * 4);
                field[y * size + x] = (byte)Math.Clamp(density, 0, 255);
            }
        }

        using var encoded = new MemoryStream();
        // The compressor is disposed before ToArray so its trailer is written; leaveOpen keeps the
        // memory stream readable after that.
        using (var zlib = new ZLibStream(encoded, CompressionLevel.SmallestSize, leaveOpen: true))
        {
            zlib.Write(field);
        }

        // One reference radius in pixels maps to the body radius in metres.
        return new MaterialMaskDef
        {
            Width = size,
            Height = size,
            MetresPerPixel = Math.Round(bodyRadiusMetres / profile.ReferenceRadiusPx, 12),
            OriginPixelX = relabel,
            OriginPixelY = relabel,
            DensityDeflateBase64 = Convert.ToBase64String(encoded.ToArray()),
        };
    }

    // The largest distance from the centre to any pixel centre at or above the alpha threshold.
    private static double MaxAlphaRadius(byte[] alpha, int size, double cx, double cy, double threshold)
    {
        var maxDistanceSquared = 0d;
        for (var y = 0; y < size; y++)
        {
            var deltaY = y + 0.5 - cy;
            for (var x = 0; x < size; x++)
            {
                if (alpha[y * size + x] < threshold)
                {
                    continue;
                }

                var deltaX = x + 0.5 - cx;
                var distanceSquared = (deltaX * deltaX) + (deltaY * deltaY);
                if (distanceSquared > maxDistanceSquared)
                {
                    maxDistanceSquared = distanceSquared;
                }
            }
        }

        return Math.Sqrt(maxDistanceSquared);
    }

    private static double AlphaAt(byte[] alpha, int size, double x, double y)
    {
        // The bilinear sample reads x0 + 1 and y0 + 1, so the last row and column are never used
        // as a base.
        if (x < 0 || y < 0 || x >= size - 1 || y >= size - 1)
        {
            return 0;
        }

        var x0 = (int)Math.Floor(x);
        var y0 = (int)Math.Floor(y);
        var tx = x - x0;
        var ty = y - y0;
        var a00 = alpha[y0 * size + x0];
        var a10 = alpha[y0 * size + x0 + 1];
        var a01 = alpha[(y0 + 1) * size + x0];
        var a11 = alpha[(y0 + 1) * size + x0 + 1];
        var top = (a00 * (1 - tx)) + (a10 * tx);
        var bottom = (a01 * (1 - tx)) + (a11 * tx);
        return (top * (1 - ty)) + (bottom * ty);
    }

    /// <summary>
    /// Rays that stay zero take the mean of the nearest non-zero ray on each side, or the one side
    /// found. Rays patched earlier in the loop count as non-empty for later ones, so for two empty
    /// rays between 20 and 30 the first becomes 25 and the second 27.5.
    /// </summary>
    private static void PatchEmptyRays(double[] profile)
    {
        var length = profile.Length;
        for (var i = 0; i < length; i++)
        {
            if (profile[i] > 0)
            {
                continue;
            }

            var inward = 0d;
            var outward = 0d;
            for (var offset = 1; offset < length; offset++)
            {
                var candidate = profile[(i - offset + length) % length];
                if (candidate > 0)
                {
                    inward = candidate;
                    break;
                }
            }

            for (var offset = 1; offset < length; offset++)
            {
                var candidate = profile[(i + offset) % length];
                if (candidate > 0)
                {
                    outward = candidate;
                    break;
                }
            }

            // If every ray is zero, both searches find nothing and the ray stays zero.
            profile[i] = inward > 0 && outward > 0 ? (inward + outward) * 0.5 : Math.Max(inward, outward);
        }
    }

    private static double Median(double a, double b, double c)
    {
        if (a > b)
        {
            (a, b) = (b, a);
        }

        if (b > c)
        {
            (b, c) = (c, b);
        }

        if (a > b)
        {
            (a, b) = (b, a);
        }

        return b;
    }

    /// <summary>
    /// Circular triangle (2·<paramref name="radius"/>+1 taps, weight <c>radius + 1 − |offset|</c>) over
    /// <paramref name="passes"/> iterations, wrapping at the profile's ends.
    /// </summary>
    public static double[] SmoothCircular(double[] values, int radius, int passes)
    {
        // The input is always copied, so the caller's array is never changed, even when no
        // smoothing runs.
        var current = (double[])values.Clone();
        if (radius <= 0 || passes <= 0)
        {
            return current;
        }

        var length = current.Length;
        for (var pass = 0; pass < passes; pass++)
        {
            // Each pass reads only the previous pass, so taps never see values updated in the same
            // pass.
            var next = new double[length];
            for (var i = 0; i < length; i++)
            {
                var sum = 0d;
                var weightSum = 0d;
                for (var offset = -radius; offset <= radius; offset++)
                {
                    // With radius 1 the weights are 1, 2, 1, so 10, 14, 10 smooths to 48 / 4 = 12.
                    var weight = radius + 1 - Math.Abs(offset);
                    // Wrapping stays in range only while the radius does not exceed the profile
                    // length.
                    sum += current[(i + offset + length) % length] * weight;
                    weightSum += weight;
                }

                next[i] = sum / weightSum;
            }

            current = next;
        }

        return current;
    }

    /// <param name="HeightsMetres">Signed offsets from the reference radius, one per ray.</param>
    /// <param name="ReferenceRadiusPx">
    /// The radius in picture pixels the heights are relative to: the mean ray length, or the longest ray when
    /// normalizing to the maximum.
    /// </param>
    /// <param name="MaxRadiusPx">The longest smoothed ray, in pixels.</param>
    /// <param name="PictureScale">The scale fitting the silhouette into the picture's fit radius.</param>
    /// <param name="SuggestedCutout">The longest ray's diameter as a fraction of the picture side.</param>
    /// <param name="MultiRunRays">Rays that crossed more than one separate silhouette run.</param>
    /// <param name="MaxRunsOnOneRay">The most separate silhouette runs any one ray cut through.</param>
    public readonly record struct Result(
        double[] HeightsMetres,
        double ReferenceRadiusPx,
        double MaxRadiusPx,
        double PictureScale,
        double SuggestedCutout,
        int MultiRunRays,
        int MaxRunsOnOneRay)
    {
        public double MinHeightMetres
        {
            get
            {
                // An empty profile gives positive infinity here and negative infinity for the
                // maximum.
                var min = double.PositiveInfinity;
                foreach (var height in HeightsMetres)
                {
                    if (height < min)
                    {
                        min = height;
                    }
                }

                return min;
            }
        }

        public double MaxHeightMetres
        {
            get
            {
                var max = double.NegativeInfinity;
                foreach (var height in HeightsMetres)
                {
                    if (height > max)
                    {
                        max = height;
                    }
                }

                return max;
            }
        }

        /// <summary>
        /// True when some ray crossed more than one silhouette run.
        /// </summary>
        public bool IsConcave => MultiRunRays > 0;
    }
}
