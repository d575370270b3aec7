namespace GarleZa.Core.Bodies;

/// <summary>
/// Small, shared colour math used by the procedural surface plates.
/// </summary>
public static class GroundAlbedo
{
    /// <summary>Columns per ring.</summary>
    public const int RingSamples = 2048;

    /// <summary>
    /// Bounds on the per-column gain that pulls a rim colour towards the
    /// luminance of the matching deep ring.
    /// </summary>
    public const double MinAnnulusGain = 0.85;
    public const double MaxAnnulusGain = 3.5;

    /// <summary>Minimum luminance a corrected plate colour may drop below.</summary>
    public const double FloorLuminance = 0.045;

    /// <summary>The most the floor-clamp is allowed to lift the multiplier.</summary>
    public const double MaxFloorGain = 4.0;

    /// <summary>
    /// Absolute upper limit on the final multiplier, applied after the floor
    /// clamp, so a nearly-black annulus cannot have both gains stacked on it.
    /// </summary>
    public const double MaxTotalGain = 6.0;

    /// <summary>
    /// Marker for an empty cell. Real colour values are always non-negative,
    /// so a negative sentinel in the first component of a pixel is unambiguous.
    /// </summary>
    public const double Hole = -1.0;

    /// <summary>
    /// The ice classifier's value/saturation windows.
    /// </summary>
    public const double IceMinValue = 0.7;
    public const double IceMaxSaturation = 0.3;
    public const double NeutralIceMinValue = 0.55;
    public const double NeutralIceMaxSaturation = 0.05;
    public const double ShadedIceMinValue = 0.38;
    public const double ShadedIceMaxSaturation = 0.27;

    /// <summary>
    /// Standard sRGB transfer functions.
    /// </summary>
    public static double SrgbToLinear(double c)
    {
        // Below this threshold sRGB uses a straight line instead of the power curve, which keeps
        // the slope finite at black.
        if (c <= 0.04045)
        {
            return c / 12.92;
        }

        return Math.Pow((c + 0.055) / 1.055, 2.4);
    }

    public static double LinearToSrgb(double c)
    {
        // Input is clamped to 0..1 before encoding, so values lifted above white come back as
        // exactly 1.
        if (c <= 0.0)
        {
            return 0.0;
        }

        if (c >= 1.0)
        {
            return 1.0;
        }

        if (c <= 0.0031308)
        {
            return c * 12.92;
        }

        return 1.055 * Math.Pow(c, 1.0 / 2.4) - 0.055;
    }

    /// <summary>
    /// Rec. 709 luminance, the standard for linear-light greyscale weighting.
    /// </summary>
    public static double Luminance(double r, double g, double b)
        => (0.2126 * r) + (0.7152 * g) + (0.0722 * b);

    /// <summary>
    /// Fills every hole (negative-sentinel cell) in <paramref name="rgb"/> in
    /// place, copying from the nearest filled cell on the same ring, searching
    /// outward in both directions and preferring the lower index at equal distance.
    /// </summary>
    public static void FillHoles(double[] rgb)
    {
        // One colour is three doubles; any trailing elements beyond a whole triple are ignored.
        int count = rgb.Length / 3;
        // Flags are taken before any cell is written, so a hole filled earlier in the loop never
        // serves as a source; every hole copies an original colour.
        bool[] filled = new bool[count];
        bool anyFilled = false;
        for (int n = 0; n < count; n++)
        {
            filled[n] = rgb[n * 3] >= 0.0;
            anyFilled |= filled[n];
        }

        // With no filled cell the ring stays all holes, since there is nothing to copy.
        if (!anyFilled)
        {
            return;
        }

        for (int i = 0; i < count; i++)
        {
            if (filled[i])
            {
                continue;
            }

            // Distances up to count/2 reach every cell from one side or the other, so when any
            // cell is filled every hole gets a colour.
            for (int d = 1; d <= count / 2; d++)
            {
                int left = ((i - d) % count + count) % count;
                int right = (i + d) % count;
                // At equal distance the cell before i, wrapping round the ring, wins over the cell
                // after it.
                int src = filled[left] ? left : (filled[right] ? right : -1);
                if (src >= 0)
                {
                    rgb[i * 3] = rgb[src * 3];
                    rgb[i * 3 + 1] = rgb[src * 3 + 1];
                    rgb[i * 3 + 2] = rgb[src * 3 + 2];
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Corrects the rim annulus of a ring against its matching deep annulus,
    /// writing the result into <paramref name="outRgb"/> (which may be the same
    /// array as <paramref name="rimRgb"/>). Both inputs must be hole-free and
    /// the same length: one (r, g, b) triple per column. The deep ring is never written.
    /// </summary>
    public static void CorrectRing(double[] rimRgb, double[] deepRgb, double[] outRgb)
    {
        // Gain is the deep-to-rim luminance ratio clamped to 0.85..3.5: a rim of 0.1 against a
        // deep ring of 0.5 gives 5, which clamps to 3.5.
        int n = rimRgb.Length / 3;
        for (int i = 0; i < n; i++)
        {
            double r = rimRgb[i * 3], g = rimRgb[i * 3 + 1], b = rimRgb[i * 3 + 2];
            double srcLum = Luminance(r, g, b);
            double refLum = Luminance(deepRgb[i * 3], deepRgb[i * 3 + 1], deepRgb[i * 3 + 2]);

            double gain = 1.0;
            // If only the deep ring is near-black, the gain stays 1 and the rim colour is kept.
            if (srcLum > 1e-6 && refLum > 1e-6)
            {
                gain = Math.Clamp(refLum / srcLum, MinAnnulusGain, MaxAnnulusGain);
            }
            else if (srcLum <= 1e-6)
            {
                // Source ring went (near-)black: adopt the deep colour outright.
                r = deepRgb[i * 3];
                g = deepRgb[i * 3 + 1];
                b = deepRgb[i * 3 + 2];
                // With the deep colour adopted, the floor check below runs on the deep luminance
                // at gain 1.
                srcLum = refLum;
            }

            double corrected = srcLum * gain;
            // The floor lifts dim results by up to 4×: a rim of 0.01 against a deep ring of 0.012
            // gives gain 1.2, corrected 0.012, floor gain 3.75, total 4.5. Results at or below
            // 1e-6 are left alone so the division cannot blow up.
            if (corrected < FloorLuminance && corrected > 1e-6)
            {
                double floorGain = Math.Min(FloorLuminance / corrected, MaxFloorGain);
                gain *= floorGain;
            }

            // Keep the global correction bounded even if the original per-annulus
            // ratio was already near its limit and the floor then lifts it again.
            gain = Math.Min(gain, MaxTotalGain);

            // All three channels share one gain and keep their ratios until the per-channel cap at
            // 1 clips the brightest ones.
            double outR = r * gain, outG = g * gain, outB = b * gain;
            outRgb[i * 3] = Math.Min(outR, 1.0);
            outRgb[i * 3 + 1] = Math.Min(outG, 1.0);
            outRgb[i * 3 + 2] = Math.Min(outB, 1.0);
        }
    }

    /// <summary>
    /// Whether a colour reads as snow or ice: either nearly grey and bright, or
    /// blue-leaning (b ≥ g ≥ r) within one of the ice value/saturation windows.
    /// </summary>
    public static bool IsIceColor(double r, double g, double b)
    {
        // These are HSV value and saturation. The near-black guard also keeps the saturation
        // division away from zero.
        double v = Math.Max(r, Math.Max(g, b));
        if (v <= 1e-6)
        {
            return false;
        }

        double min = Math.Min(r, Math.Min(g, b));
        double s = (v - min) / v;
        bool clearWhite = s <= NeutralIceMaxSaturation && v >= NeutralIceMinValue;
        // Example: (0.6, 0.65, 0.7) has value 0.7 and saturation about 0.14, so it fails the
        // neutral window but passes the first blue-leaning one.
        bool shadedWhite = b >= g && g >= r
                            && ((v >= IceMinValue && s <= IceMaxSaturation)
                                || (v >= ShadedIceMinValue && s <= ShadedIceMaxSaturation));
        return clearWhite || shadedWhite;
    }

    /// <summary>
    /// Whether a colour reads as tan, brown, rust, or ochre: bright enough,
    /// saturated enough, with red the largest channel and blue the smallest.
    /// Neutral, green, or cold-blue mixtures do not become desert.
    /// </summary>
    public static bool IsDesertColor(double r, double g, double b)
    {
        if (!double.IsFinite(r) || !double.IsFinite(g) || !double.IsFinite(b))
        {
            return false;
        }

        double value = Math.Max(r, Math.Max(g, b));
        // Dark colours are never desert. This floor also keeps the saturation division away from
        // zero.
        if (value < 0.35)
        {
            return false;
        }

        double min = Math.Min(r, Math.Min(g, b));
        double saturation = (value - min) / value;
        // Red must exceed green by 2% and green must exceed blue by 8%. (0.8, 0.6, 0.4) has
        // saturation 0.5 and passes; (0.6, 0.6, 0.4) fails the red test.
        return saturation >= 0.12 && r >= g * 1.02 && g >= b * 1.08;
    }

    /// <summary>
    /// In-place, wrap-around box smoother for one value per ring column,
    /// `passes` passes deep. Writes a temp buffer then copies back.
    /// </summary>
    public static void SmoothScalarRing(double[] values, int radius, int passes)
    {
        if (radius <= 0 || passes <= 0)
        {
            return;
        }

        // The window is always 2·radius+1 columns, wrapping at both ends. A radius beyond the ring
        // length counts some columns more than once.
        int N = values.Length;
        double[] temp = new double[N];
        // Each pass reads only the previous pass's values through the temp buffer, so the result
        // does not depend on column order.
        for (int p = 0; p < passes; p++)
        {
            for (int c = 0; c < N; c++)
            {
                double sum = 0.0;
                int cnt = 0;
                for (int j = -radius; j <= radius; j++)
                {
                    int n = ((c + j) % N + N) % N;
                    sum += values[n]; cnt++;
                }
                temp[c] = sum / cnt;
            }
            Array.Copy(temp, values, N);
        }
    }

    /// <summary>
    /// In-place, wrap-around RGB box smoother for one full ring, `passes`
    /// passes deep. Mirrors <see cref="SmoothScalarRing"/>'s control flow.
    /// </summary>
    public static void SmoothRing(double[] rgb, int radius, int passes)
    {
        if (radius <= 0 || passes <= 0)
        {
            return;
        }

        // Same window and wrap rules as the scalar smoother, applied per channel.
        int N = rgb.Length / 3;
        double[] temp = new double[rgb.Length];
        for (int p = 0; p < passes; p++)
        {
            for (int c = 0; c < N; c++)
            {
                double sr = 0.0, sg = 0.0, sb = 0.0;
                int cnt = 0;
                for (int j = -radius; j <= radius; j++)
                {
                    int n = ((c + j) % N + N) % N;
                    sr += rgb[n * 3];
                    sg += rgb[n * 3 + 1];
                    sb += rgb[n * 3 + 2];
                    cnt++;
                }
                temp[c * 3] = sr / cnt;
                temp[c * 3 + 1] = sg / cnt;
                temp[c * 3 + 2] = sb / cnt;
            }
            Array.Copy(temp, rgb, rgb.Length);
        }
    }
}
