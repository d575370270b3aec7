using System.Runtime.CompilerServices;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Galaxy;

/// <summary>
/// The magnetospheric jets of a beaming star: the wander of their axis, their spread, and the
/// brightness they put on a position around the star.
/// </summary>
public static class StarBeamGeometry
{
    /// <summary>The wander of the cone's axis, in two sines — a slow drift and a faster, smaller shiver.</summary>
    private const double WobbleSlow = 0.22;
    /// <summary>
    /// At speed 1 the slow sine repeats every 2π / 0.55 ≈ 11.4 s and the fast one every 2π / 1.3 ≈
    /// 4.8 s. Together they swing the axis by at most 0.22 + 0.08 = 0.30 rad.
    /// </summary>
    private const double WobbleSlowRate = 0.55;
    private const double WobbleFast = 0.08;
    private const double WobbleFastRate = 1.3;
    private const double WobbleFastPhase = 1.7;

    /// <summary>How narrow a beam is, in radians, at the narrow and the wide end of its width.</summary>
    private const double SpreadNarrow = 0.05;
    private const double SpreadWide = 0.55;

    /// <summary>The variance, as a fraction of the cone's, of the tight spike riding inside the broad cone.</summary>
    private const double CoreSpreadScale = 0.04;

    /// <summary>The tight spike's brightness against the cone it sits in.</summary>
    private const double CoreWeight = 0.8;

    /// <summary>The glow near the star, against which the jets stand out.</summary>
    private const double GlowWeight = 1.2;

    /// <summary>The glow's e-folding length, in stellar radii.</summary>
    private const double GlowLengthRadii = 1.2;

    /// <summary>The cone's e-folding length along its reach at zero width, in stellar radii.</summary>
    private const double AlongBaseLengthRadii = 2.2;

    /// <summary>How much the cone's e-folding length grows with the beam's width.</summary>
    private const double AlongWidthLengthRadii = 3d;

    /// <summary>Over how many stellar radii above the surface the cone rises to full light.</summary>
    private const double AlongRiseRadii = 0.3;

    /// <summary>Where the far end of the cone begins to turn off, and where it has, in stellar radii.</summary>
    private const double FadeStartRadii = 7d;

    /// <summary>
    /// Equal to ReachRadii, so the fade reaches zero exactly where BrightnessAt cuts off, and the
    /// beam ends without a step.
    /// </summary>
    private const double FadeEndRadii = 12.5;

    public const double PhysicalFanVisibleFrom = 0.02;
    public const double PhysicalFanFullFrom = 0.15;

    /// <summary>The cone's reach as a multiple of the star's radius, measured from its surface.</summary>
    public const double ReachRadii = 12.5;

    /// <summary>How far the beams reach out from this star's surface, in stellar radii — its reach, scaled.</summary>
    public static double ReachRadiiOf(StarLook look) => ReachRadii * look.BeamReach;

    // ---------------------------------------------------------------- the star it reaches

    /// <summary>A weak per-body cache of the resolved look.</summary>
    private static readonly ConditionalWeakTable<CelestialBody, LookSlot> Looks = new();

    /// <summary>
    /// Holds the look, or null for a star without beams, so that outcome is cached too and Resolve
    /// is not rerun for it.
    /// </summary>
    private sealed class LookSlot
    {
        public StarLook? Look;
    }

    /// <summary>
    /// This body's own beaming look — null for anything that is not a star, or a star whose look has no
    /// beams. Resolved once per body and cached.
    /// </summary>
    public static StarLook? BeamingLookOf(CelestialBody body)
    {
        // Non-stellar bodies return before the cache and are never stored in it.
        if (!StarLook.IsStellarKind(body.Kind)) return null;
        // Two threads may both resolve, but GetValue keeps whichever slot was added first and
        // returns it to both. Entries go away with their body.
        if (!Looks.TryGetValue(body, out var slot))
        {
            var look = StarLook.Resolve(body);
            slot = Looks.GetValue(
                body, _ => new LookSlot { Look = look.Beams > 0 ? look : null });
        }
        return slot.Look;
    }

    /// <summary>
    /// The star whose beams this position rides in: the body itself or the nearest body up its parent
    /// chain that beams, together with that star's look.
    /// </summary>
    public static CelestialBody? BeamingStarOf(CelestialBody body, out StarLook? look)
    {
        // The body itself is tried first, so a beaming star rides in its own beams rather than its
        // parent's.
        for (var current = body; current is not null; current = current.Parent)
        {
            look = BeamingLookOf(current);
            if (look is not null) return current;
        }
        look = null;
        return null;
    }

    // --------------------------------------------------------------- the axis

    /// <summary>
    /// How far the magnetic axis has swung from its angle at rest: the two wobble sines over
    /// <c>speed × seconds</c>, plus the spin wrapped to a single turn.
    /// </summary>
    public static double PhaseAt(StarLook look, double evalSeconds)
    {
        var t = evalSeconds * look.Speed;
        // Wrapping the spin into [-π, π] keeps the phase bounded however long the clock runs. With
        // spin 0.25 and t = 3 the spin part is 4.71 rad, which wraps to -1.57.
        return WobbleSlow * Math.Sin(t * WobbleSlowRate)
             + WobbleFast * Math.Sin(t * WobbleFastRate + WobbleFastPhase)
             + Math.IEEERemainder(t * look.BeamSpin * Math.Tau, Math.Tau);
    }

    /// <summary>
    /// The span over which the axis motion holds together: the fast wobble's period, or a spin turn if
    /// that is shorter. <c>+Infinity</c> at rest.
    /// </summary>
    public static double CoherenceSeconds(StarLook look)
    {
        // Written as a negation so that a NaN speed also counts as at rest.
        if (!(look.Speed > 0)) return double.PositiveInfinity;
        // At speed 1 this is 2π / 1.3 ≈ 4.8 s. With a spin of 0.5 a turn takes 2 s, so 2 s is
        // returned.
        var period = Math.Tau / (WobbleFastRate * look.Speed);
        return look.BeamSpin > 0
            ? Math.Min(period, 1.0 / (look.BeamSpin * look.Speed))
            : period;
    }

    /// <summary>
    /// The length of the window an axial sweep is judged over: four periods of the slow wobble, or four
    /// spin turns if those take longer. One second at rest.
    /// </summary>
    public static double AxisWindowSeconds(StarLook look) =>
        look.Speed > 0
            ? Math.Max(4 * Math.Tau / (WobbleSlowRate * look.Speed),
                       look.BeamSpin > 0 ? 4.0 / (look.BeamSpin * look.Speed) : 0)
            : 1;

    /// <summary>The magnetic axis at a moment: the jet angle at rest, swung by its wander and spin.</summary>
    public static double AxisAngleAt(StarLook look, double evalSeconds) =>
        look.JetAngleRad + PhaseAt(look, evalSeconds);

    /// <summary>The width every beam is judged against, in radians.</summary>
    public static double Spread(StarLook look) => SpreadNarrow + 0.5 * look.BeamWidth;

    /// <summary>
    /// A star's beam weight at one position relative to it: two lobes along the magnetic axis, each a
    /// broad cone with a tight spike inside it, lit by a flare that rises above the surface and fades
    /// along the reach, plus a glow close to the star.
    /// </summary>
    public static double BrightnessAt(StarLook look, double radiusMetres, Vec2D position, double axisAngle)
    {
        var distance = position.Length;
        // A zero, negative or NaN radius, or a position at the centre, gives no light and avoids
        // dividing by zero below.
        if (!(radiusMetres > 0) || !(distance > 0)) return 0;
        // Height above the surface in stellar radii, and 0 inside the star. At 3 radii from the
        // centre this is 2.
        var padding = Math.Max((distance - radiusMetres) / radiusMetres, 0.0);
        // Dividing by BeamReach stretches the whole profile, so the cutoff below lands at
        // ReachRadiiOf(look) radii above the surface.
        var alongStar = padding / look.BeamReach;
        if (alongStar >= ReachRadii) return 0;
        // The absolute value makes the lobe along the axis and the one opposite it equally bright.
        var cosAngle = Math.Abs((position.X * Math.Cos(axisAngle)
                               + position.Y * Math.Sin(axisAngle)) / distance);
        var spread = Spread(look);
        // For small angles 2(1 − cos θ) ≈ θ², so the cone is a Gaussian in angle with variance
        // spread². The Min stops rounding above 1 from turning the exponent positive. With
        // BeamWidth 0.2 the spread is 0.15, and at θ = 0.15 the cone is e⁻¹ ≈ 0.37.
        var falloff = 2 * (1 - Math.Min(cosAngle, 1));
        var variance = spread * spread;
        var cone    = Math.Exp(-falloff / variance);
        // The tight spike riding inside the broad cone.
        var core    = Math.Exp(-falloff / (variance * CoreSpreadScale));
        // Along the cone: rising just above the surface, dying with distance and cut off at the reach.
        var along =
            Math.Exp(-alongStar / (AlongBaseLengthRadii + AlongWidthLengthRadii * look.BeamWidth))
          * Smoothstep(0, AlongRiseRadii, padding)
          * (1 - Smoothstep(FadeStartRadii, FadeEndRadii, alongStar));
        // The glow close to the star, against which the jets stand out.
        var glow    = Math.Exp(-padding / GlowLengthRadii);
        // The glow is multiplied by the cone too, so it only shows along the axis. On the axis at
        // the surface the rise is 0 and the glow is 1, giving Beams × 1.8 × 1.2 = 2.16 × Beams.
        return look.Beams * ((cone + CoreWeight * core) * (along + GlowWeight * glow));
    }

    /// <summary>Hermite's cubic between two edges — 0 before <paramref name="a"/>, 1 after <paramref name="b"/>, level at its tangent on both.</summary>
    private static double Smoothstep(double a, double b, double x)
    {
        var t = Math.Clamp((x - a) / (b - a), 0, 1);
        return t * t * (3 - 2 * t);
    }
}
