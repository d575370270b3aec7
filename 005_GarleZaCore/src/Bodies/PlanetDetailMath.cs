namespace GarleZa.Core.Bodies;

/// <summary>
/// The checkable face of the local detail ladder: which levels run, what each may add, and how the
/// request is worked out before anything touches a GPU, a file or the set of resources in flight.
/// </summary>
/// <remarks>
/// <para>
/// Every constant it groups changes behaviour by its own name: the unit spacing, the envelope and
/// the per-style strengths. Naming them beside the gates that consult them lets a test exercise
/// each gate.
/// </para>
/// <para>
/// Deciding whether a level would add anything is analytic and touches no geometry, so it can be
/// asked once per frame without cost.
/// </para>
/// </remarks>
public static class PlanetDetailMath
{
    /// <summary>
    /// Taps the shader sums per pixel, authored as an unrolled loop so the tap count never depends
    /// on a per-draw constant.
    /// </summary>
    public const int Taps = 4;

    /// <summary>
    /// The tile each level of the relief control map covers, and that the shader samples.
    /// </summary>
    /// <remarks>
    /// One tap inside a power of two tile stratifies exactly, whatever the sub-tile offset, so
    /// the tap needs no jitter.
    /// </remarks>
    public const int Tile = 256;

    /// <summary>
    /// One control map cell, in the body's own metres.
    /// </summary>
    /// <remarks>
    /// The finest level's spacing, and the unit the ladder's levels are counted from in powers
    /// of four.
    /// </remarks>
    public const double UnitTexelMetres = 0.25;

    /// <summary>
    /// How many screen pixels a texel must span before a level is drawn at full strength.
    /// </summary>
    public const double ArmPixelsPerTexel = 1.5;

    /// <summary>
    /// The peak displacement bound this draws against, in units of the level's own amplitude.
    /// </summary>
    public const double OctaveAmplitude = 0.5;

    /// <summary>
    /// The strengths a detail level takes for one visual style.
    /// </summary>
    public static Profile ProfileFor(string style) => style switch
    {
        // These carry no body-scale structure: a star is the gradient alone, a gas giant's or ice
        // giant's bands must not read as mountains, and a comet nucleus's dark material is a flat
        // albedo rather than crust carrying relief.
        "star" or "brown-dwarf" or "comet" or "asteroid" => new Profile(0.0, 0.0, 0.0),

        // Their structure is bands and weather rather than mountain ranges.
        "giant-bands" or "ice-giant" => new Profile(0.3, 0.6, 0.0),

        "hazy" or "cloudy" => new Profile(0.35, 0.7, 0.15),

        // An ocean world's relief is the seabed it covers, never land.
        "city" or "terrestrial" or "ocean" => new Profile(0.55, 0.55, 1.2),

        "lava" or "sulfur" or "eyeball" => new Profile(0.5, 0.55, 1.1),

        _ => new Profile(0.55, 0.5, 1.4)
    };


    /// <summary>
    /// The body-frame width of one source texel of a picture of the given width; the picture
    /// spans the body's diameter divided by its cutout.
    /// </summary>
    public static double TextureMetres(double bodyRadius, double cutout, int textureWidth)
        => bodyRadius / (0.5 * Math.Clamp(cutout, 1e-6, 1.0) * Math.Max(textureWidth, 1));

    /// <summary>
    /// The level ladder below the coarsest level, as each level's tile period in metres and its
    /// strength, inactive when nothing the sensor meets is sharper than the picture carries.
    /// </summary>
    public static LadderResult Ladder(double pictureTexelMetres, double metresPerPixel, bool mobile)
    {
        var result = new LadderResult();
        // Zero, negative, NaN or infinite scale inputs return an inactive ladder with every period
        // and weight left at zero.
        if (!(pictureTexelMetres > 0.0) || !(metresPerPixel > 0.0) || double.IsInfinity(metresPerPixel))
            return result;

        // When the picture's own texels are already under ArmPixelsPerTexel pixels wide, it
        // carries all the detail the screen can show and no level is needed.
        if (pictureTexelMetres / metresPerPixel < ArmPixelsPerTexel)
            return result;

        // The lowest level whose texels are at least half a pixel wide, counted in whole powers
        // of four above the unit spacing.
        int bottom = (int)Math.Ceiling(
            Math.Log(0.5 * metresPerPixel / PlanetDetailMath.UnitTexelMetres, 4.0));
        // Mobile draws three levels. The fourth still gets a period below, but its weight stays
        // zero.
        int levels = mobile ? 3 : 4;
        bool active = false;

        // All four slots get a period even when fewer levels draw, so Periods is always fully
        // filled.
        for (int i = 0; i < 4; i++)
        {
            // Level i has a texel of the unit times four to the power of (bottom + i). At 2 m per
            // pixel, bottom is ceil(log4(0.5 * 2 / 0.25)) = 1, so level 0 has 1 m texels and a 256
            // m period, and level 1 has 4 m texels.
            double texelMetres = PlanetDetailMath.UnitTexelMetres * Math.Pow(4.0, bottom + i);
            result.Periods[i] = texelMetres * PlanetDetailMath.Tile;
            if (i >= levels)
                continue;

            // Zero while a level's texel spans at most half a pixel, full once it spans 1.5
            // pixels. In the example above, level 0 (1 m at 2 m per pixel) gets zero and level 1
            // gets full.
            double arms = Smooth(texelMetres / metresPerPixel, 0.5, PlanetDetailMath.ArmPixelsPerTexel);
            // Fades a level out as its texel nears the picture's own: full below 0.35 of a picture
            // texel, gone at one.
            double source = 1.0 - Smooth(texelMetres / pictureTexelMetres, 0.35, 1.0);

            // The octave envelope alone: each structure strength carries its own window.
            double amplitude = PlanetDetailMath.OctaveAmplitude;
            // So no weight can exceed 0.5.
            double w = arms * source * amplitude;

            result.Weights[i] = w;
            // Weights at or under 0.002 are still stored, but they do not on their own make the
            // ladder active.
            if (w > 0.002)
                active = true;
        }

        result.Active = active;
        return result;
    }

    /// <summary>The smoothstep of <paramref name="x"/> between <paramref name="lo"/> and <paramref name="hi"/>.</summary>
    private static double Smooth(double x, double lo, double hi)
    {
        // The ratio is clamped, so x below lo gives 0 and x above hi gives 1.
        double t = Math.Clamp((x - lo) / (hi - lo), 0.0, 1.0);
        return t * t * (3.0 - 2.0 * t);
    }

    /// <summary>
    /// The strengths a detail level takes for one visual style.
    /// </summary>
    public readonly record struct Profile(double Strength, double Value, double Relief);

    /// <summary>
    /// Which levels run, and the wavelength of each before any of them is drawn.
    /// </summary>
    /// <remarks>
    /// Produced once per distance rather than once per fragment, since the only thing that varies
    /// across a frame is the camera's altitude above the surface it sits over.
    /// </remarks>
    public sealed class LadderResult
    {
        /// <summary>Whether any level is drawn at this distance and composition.</summary>
        public bool Active;

        /// <summary>One level's tile period, in the body's own metres.</summary>
        public readonly double[] Periods = new double[4];

        /// <summary>
        /// One level's strength before its own validity window: the Nyquist condition, its
        /// opacity where the picture has still to arrive and the octave's envelope.
        /// </summary>
        public readonly double[] Weights = new double[4];
    }
}
