using System.Runtime.CompilerServices;

namespace GarleZa.Core.Bodies;

/// <summary>The identity colour of a body appearance: the representative colour of its generated
/// art, or its ocean colour when it has none, with forms lifted for legibility on the map.</summary>
public static class BodyIdentityColor
{
    /// <summary>How far map marks are lifted toward white.</summary>
    public const float MapLift = 0.08f;
    /// <summary>
    /// Contrast is (L1 + 0.05) / (L2 + 0.05). A mark needs luminance of at least 3.2 · 0.0524 −
    /// 0.05 = 0.11768.
    /// </summary>
    public const double MapBackgroundLuminance = 0.0024;
    public const double MinimumMarkContrast = 3.2;

    public static uint For(BodyAppearance appearance)
    {
        ArgumentNullException.ThrowIfNull(appearance);
        // Results are cached per appearance instance, so changes made to that instance after the
        // first call are not seen.
        return Cache.GetValue(appearance, static appearance => new Box { Value = Compute(appearance) }).Value;
    }

    sealed class Box { public uint Value; }

    static readonly ConditionalWeakTable<BodyAppearance, Box> Cache = new();

    /// <summary>
    /// Only derived colours are lifted; ocean colours are returned as the base.
    /// </summary>
    static uint Compute(BodyAppearance appearance)
        => IsDerived(appearance) ? Readable(BaseFor(appearance)) : BaseFor(appearance);

    /// <summary>True when the appearance has generated art other than a star and no drawable picture.</summary>
    public static bool IsDerived(BodyAppearance appearance)
        => PlanetArtBaker.HasGeneratedArt(appearance) && appearance.GeneratedArt.Style != "star"
            && appearance.Picture is not { IsDrawable: true };

    public static uint Readable(uint argb)
    {
        double r = ((argb >> 16) & 0xFF) / 255.0;
        double g = ((argb >> 8) & 0xFF) / 255.0;
        double b = (argb & 0xFF) / 255.0;
        const double target = MinimumMarkContrast * (MapBackgroundLuminance + 0.05) - 0.05;
        // Colours already meeting the target keep their channels, apart from rounding up.
        if (MarkLuminance(r, g, b, 0) < target)
        {
            double low = 0, high = 1;
            // Bisects the blend toward white. Twenty-four halvings leave a step near 6e-8, far
            // below 1/255, and high is used so the target is met. At t = 1 the luminance is 1, so
            // the target is always reachable.
            for (int i = 0; i < 24; i++)
            {
                double mid = (low + high) / 2;
                if (MarkLuminance(r, g, b, mid) < target) low = mid; else high = mid;
            }
            r += (1 - r) * high; g += (1 - g) * high; b += (1 - b) * high;
        }
        // Rounding up keeps quantisation from dropping a channel below the target; the 1e-9 keeps
        // exact multiples of 1/255 from rising. Alpha is forced opaque.
        return 0xFF000000u | ((uint)Math.Ceiling(r * 255 - 1e-9) << 16)
            | ((uint)Math.Ceiling(g * 255 - 1e-9) << 8) | (uint)Math.Ceiling(b * 255 - 1e-9);
    }

    static double MarkLuminance(double r, double g, double b, double t)
    {
        double Linear(double c, double a)
        {
            // MapLift is included because marks are drawn lifted (see MapMark). The rest is the
            // sRGB decoding curve.
            double v = Math.Min(1, c + (1 - c) * a + MapLift);
            return v <= 0.04045 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
        }

        return 0.2126 * Linear(r, t) + 0.7152 * Linear(g, t) + 0.0722 * Linear(b, t);
    }

    /// <summary>The colour of a body's map mark: <see cref="For"/> with each channel raised by
    /// <see cref="MapLift"/> of full scale.</summary>
    public static uint MapMark(BodyAppearance appearance)
    {
        uint argb = For(appearance);
        // Adds 255 · 0.08 = 20.4, then rounds and caps, so a channel of 100 becomes 120.
        uint Lift(int shift) => (uint)Math.Min(255,
            (int)MathF.Round(((argb >> shift) & 0xFF) + 255 * MapLift));
        return 0xFF000000u | (Lift(16) << 16) | (Lift(8) << 8) | Lift(0);
    }

    /// <summary>The representative colour of the generated art, or the opaque ocean colour when the
    /// appearance is not derived, before any legibility lift.</summary>
    public static uint BaseFor(BodyAppearance appearance)
    {
        ArgumentNullException.ThrowIfNull(appearance);
        // A separate cache from For. Non-derived appearances take the ocean colour with alpha
        // forced to FF.
        return BaseCache.GetValue(appearance, static appearance =>
            new Box { Value = IsDerived(appearance) ? PlanetArtBaker.RepresentativeColor(appearance.GeneratedArt, appearance) : 0xFF000000u | (appearance.OceanColor & 0xFFFFFFu) }).Value;
    }

    static readonly ConditionalWeakTable<BodyAppearance, Box> BaseCache = new();
}
