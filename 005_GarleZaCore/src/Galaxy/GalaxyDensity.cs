using GarleZa.Core.Maths;

namespace GarleZa.Core.Galaxy;

/// <summary>
/// The smooth light model of a galaxy, before <see cref="GalaxyDetail"/> adds its structure: an
/// exponential disk seen at the galaxy's axis ratio, a bulge, a bar, logarithmic spiral arms, tidal
/// tails and a jet. Positions are in galaxy radii in the galaxy's own frame (major axis along x);
/// light is scaled so a bright core reads about 1.
/// </summary>
public static class GalaxyDensity
{
    private const double DiskScale = 0.28;
    private const double EllipticalScale = 0.22;
    private const double DefaultBulgeScale = 0.08;
    private const double TailStartRadius = 0.3;
    private const double TailHalfWidth = 0.06;
    private const double JetHalfWidth = 0.01;

    /// <summary>The light at an offset from the galaxy's centre, in light years on the map.</summary>
    public static GalaxyLight LightAt(GalaxyDef galaxy, Vec2D offsetLightYears)
    {
        double cos = galaxy.OrientationCos, sin = galaxy.OrientationSin;
        double x = (offsetLightYears.X * cos + offsetLightYears.Y * sin) / galaxy.RadiusLightYears;
        double y = (-offsetLightYears.X * sin + offsetLightYears.Y * cos) / galaxy.RadiusLightYears;
        return Observed(galaxy, x, y, out _);
    }

    /// <summary>The light at (x, y) as seen on the sky, and the structure the detail pass builds on.</summary>
    public static GalaxyLight Observed(GalaxyDef galaxy, double x, double y, out GalaxyStructure structure)
    {
        double axis = Math.Clamp(galaxy.AxisRatio, 0.05, 1);
        double outerFade = 1.0 - GenMath.SmoothStep(0.85, 1.15, Math.Sqrt(x * x + y * y));
        if (!IsDisk(galaxy))
        {
            // A spheroid: a de Vaucouleurs-like profile over the projected ellipse.
            double re = Math.Sqrt(x * x + Sq(y / axis));
            double scale = galaxy.Morphology is GalaxyMorphology.DwarfSpheroidal or GalaxyMorphology.DwarfElliptical
                ? 2 * EllipticalScale : EllipticalScale;
            double glow = Math.Exp(-3.0 * (Math.Pow(re / scale, 0.5) - 0.3)) * 0.5 * outerFade;
            glow = Math.Min(glow, 1.2);
            double youngGlow = glow * 0.1 * Math.Clamp(galaxy.StarFormation, 0, 1);
            structure = new GalaxyStructure(false, x, y / axis, re, 0, 0, 0, glow, 0);
            return new GalaxyLight(glow, youngGlow + JetLight(galaxy, x, y), youngGlow * Math.Clamp(galaxy.HiiGlow, 0, 1) * 0.3, 1);
        }

        // Deproject the disk: the minor axis is foreshortened by the axis ratio.
        double dx = x, dy = y / axis;
        // A lopsided disk is shifted toward +x.
        dx -= 0.1 * Math.Clamp(galaxy.Lopsided, 0, 1) * Math.Exp(-Sq(dx) - Sq(dy));
        double r = Math.Sqrt(dx * dx + dy * dy);
        double disk = Math.Exp(-r / DiskScale) * outerFade;

        double bulgeScale = galaxy.BulgeRadiusFraction > 0 ? galaxy.BulgeRadiusFraction : DefaultBulgeScale;
        double bulgeAxis = Math.Clamp(galaxy.BulgeAxisRatio, 0.2, 1);
        double rb = Math.Sqrt(x * x + Sq(y / Math.Max(bulgeAxis, axis)));
        double bulge = Math.Clamp(galaxy.BulgeWeight, 0, 2) * Math.Exp(-rb / bulgeScale);

        double bar = 0;
        if (galaxy.BarFraction > 0)
        {
            double bc = Math.Cos(galaxy.BarAngleRadians), bs = Math.Sin(galaxy.BarAngleRadians);
            double along = dx * bc + dy * bs, across = -dx * bs + dy * bc;
            bar = 0.6 * Math.Exp(-Sq(along / galaxy.BarFraction) - Sq(across / (0.3 * galaxy.BarFraction)));
        }

        double arms = 0, armDust = 0, armWeight = 0;
        if (galaxy.ArmCount > 0 && galaxy.Morphology is not (GalaxyMorphology.Lenticular or GalaxyMorphology.Irregular or GalaxyMorphology.DwarfIrregular))
        {
            double pitch = Math.Clamp(galaxy.ArmPitchRadians, 0.05, 1.4);
            double winding = galaxy.ArmWinding >= 0 ? 1.0 : -1.0;
            double phase = Math.Atan2(dy, dx) - winding * Math.Log(Math.Max(r, 0.02)) / Math.Tan(pitch);
            double wave = 0.5 + 0.5 * Math.Cos(galaxy.ArmCount * (phase - galaxy.ArmPhaseRadians));
            arms = wave * wave;
            // Dust lanes lie on the inner (trailing) edge of each arm.
            double lane = 0.5 + 0.5 * Math.Cos(galaxy.ArmCount * (phase - galaxy.ArmPhaseRadians) + 0.6 * winding);
            armDust = lane * lane * lane;
            double inner = galaxy.BarFraction > 0 ? galaxy.BarFraction : 0.1;
            armWeight = GenMath.SmoothStep(inner * 0.8, inner * 1.6 + 0.05, r) * (1.0 - GenMath.SmoothStep(0.85, 1.1, r));
        }

        double contrast = Math.Clamp(galaxy.ArmContrast, 0, 1);
        double armFactor = 1.0 + contrast * (2.0 * arms - 1.0) * armWeight;
        double starFormation = Math.Clamp(galaxy.StarFormation, 0, 1);
        double old = bulge + bar + disk * (1.0 - 0.4 * starFormation);
        double young = disk * armFactor * (0.2 + 0.8 * starFormation) + JetLight(galaxy, x, y) + TailLight(galaxy, x, y) * 0.3;
        double emission = disk * arms * armWeight * starFormation * (0.1 + Math.Clamp(galaxy.HiiGlow, 0, 1));
        double depth = Math.Clamp(galaxy.Dust, 0, 1) * disk * (0.4 + 1.6 * armDust * armWeight) * (1.5 - axis);
        structure = new GalaxyStructure(true, dx, dy, r, arms, armDust, armWeight, bulge, bar);
        return new GalaxyLight(old, young, emission, Math.Exp(-depth));
    }

    /// <summary>How far along the minor axis, in galaxy radii, the light stays above <paramref name="threshold"/>; at least 0.05, at most 1.</summary>
    public static double ObservedHalfHeight(GalaxyDef galaxy, double threshold)
    {
        const int steps = 200;
        double reach = 0.05;
        for (int i = 0; i <= steps; i++)
        {
            double y = (double)i / steps;
            for (int j = 0; j <= 20; j++)
            {
                if (Observed(galaxy, j / 20.0, y, out _).Total < threshold) continue;
                reach = Math.Max(reach, y);
                break;
            }
        }
        return Math.Min(reach, 1.0);
    }

    /// <summary>The tidal tails' share at (x, y), 0 to <see cref="GalaxyDef.TidalTails"/>.</summary>
    public static double TailLight(GalaxyDef galaxy, double x, double y)
    {
        if (!(galaxy.TidalTails > 0)) return 0;
        double r = Math.Sqrt(x * x + y * y);
        if (r < TailStartRadius * 0.8) return 0;
        double across = TailOffset(galaxy, x, y) * r * Math.Sin(Math.Clamp(galaxy.TailPitchRadians, 0.05, 1.5));
        double width = TailHalfWidth * Math.Clamp(galaxy.TailWidth, 0.2, 3) * (0.5 + r);
        double radial = GenMath.SmoothStep(TailStartRadius * 0.8, TailStartRadius * 1.5, r) * (1.0 - GenMath.SmoothStep(0.9, 1.2, r));
        return Math.Clamp(galaxy.TidalTails, 0, 1) * Math.Exp(-Sq(across / width)) * radial;
    }

    /// <summary>The angle, in the galaxy's frame, where tail <paramref name="piece"/> crosses <paramref name="radius"/>.</summary>
    public static double TailCrestAngle(GalaxyDef galaxy, double radius, int piece)
    {
        double start = double.IsNaN(galaxy.TailAngleRadians)
            ? GenMath.Unit(GenMath.SplitMix(galaxy.Seed ^ 0x7A11UL)) * 2 * Math.PI
            : galaxy.TailAngleRadians;
        double winding = galaxy.ArmWinding >= 0 ? 1.0 : -1.0;
        double pitch = Math.Clamp(galaxy.TailPitchRadians, 0.05, 1.5);
        return start + piece * Math.PI + winding * Math.Log(Math.Max(radius, 1e-3) / TailStartRadius) / Math.Tan(pitch);
    }

    /// <summary>The signed angle, radians, from (x, y) to the nearest tail's crest at the same radius.</summary>
    public static double TailOffset(GalaxyDef galaxy, double x, double y)
    {
        double r = Math.Sqrt(x * x + y * y), theta = Math.Atan2(y, x);
        int count = galaxy.TailCount == 1 ? 1 : 2;
        double best = double.PositiveInfinity;
        for (int piece = 0; piece < count; piece++)
        {
            double d = Wrap(theta - TailCrestAngle(galaxy, r, piece));
            if (Math.Abs(d) < Math.Abs(best)) best = d;
        }
        return best;
    }

    /// <summary>The smooth model's jet light at (x, y): a thin strand along <see cref="GalaxyDef.JetAngleRadians"/>.</summary>
    public static double JetLight(GalaxyDef galaxy, double x, double y)
    {
        if (!(galaxy.JetFraction > 0)) return 0;
        double cos = Math.Cos(galaxy.JetAngleRadians), sin = Math.Sin(galaxy.JetAngleRadians);
        double along = x * cos + y * sin, across = -x * sin + y * cos;
        double length = along >= 0 ? galaxy.JetFraction : galaxy.JetFraction * 0.45;
        double scaled = Math.Abs(along) / length;
        if (scaled >= 1) return 0;
        return (along >= 0 ? 1.0 : 0.25) * Math.Exp(-Sq(across / JetHalfWidth)) * (1.0 - scaled);
    }

    private static bool IsDisk(GalaxyDef galaxy) => galaxy.Morphology is not
        (GalaxyMorphology.Elliptical or GalaxyMorphology.DwarfElliptical or GalaxyMorphology.DwarfSpheroidal);

    private static double Wrap(double angle) => angle - 2 * Math.PI * Math.Round(angle / (2 * Math.PI));

    private static double Sq(double v) => v * v;
}
