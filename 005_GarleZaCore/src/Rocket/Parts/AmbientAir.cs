using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using System;

namespace GarleZa.Core.Rocket.Parts;

/// <summary>
/// The atmosphere at the craft, in one value. A block's thrust falls away with thinning air
/// (Vector and Prop), and a prop rotor's drag rises with it
/// (Prop). The simulation reads the same three numbers wherever the craft is.
/// </summary>
public readonly record struct AmbientAir(double PressureRatio, double AirThrust, double AirDraw)
{
    /// <summary>Vacuum: the opt-in baseline, airless and lifeless.</summary>
    public static AmbientAir Vacuum { get; } = new(0, 0, 0);

    /// <summary>Sea level on a lifeless world: the reference perf the thrust anchors are tuned at.</summary>
    public static AmbientAir SeaLevel { get; } = new(1, 1, 1);

    /// <summary>
    /// A planetless scene at the given pressure ratio: thrust follows the clamped ratio, draw stays
    /// at standard.
    /// </summary>
    public static AmbientAir Reference(double pressureRatio)
        => new(pressureRatio, Math.Clamp(pressureRatio, 0, 1), 1);

    /// <summary>The atmosphere at this world's surface.</summary>
    public static AmbientAir AtSurface(BodyDef? body)
    {
        // No body, or a body without an atmosphere, reads as vacuum.
        if (body?.Atmosphere is not { } air)
            return Vacuum;
        // The compiled profile is sampled at altitude 0 only when the body's radius and gravity
        // are usable. Otherwise the stored surface density is used, and either value becomes a
        // ratio to 1.225.
        double densityRatio = (air.Profile is { } profile && body.Radius > 0 && body.SurfaceGravity >= 0
            ? profile.Compile(body.Radius, body.SurfaceGravity).Sample(0).DensityKgPerM3
            : air.SurfaceDensity) / ReferenceDensityKgPerM3;
        // At the surface the pressure ratio is 1 by definition, so the thick-air boost applies
        // from surface density with no pressure falloff.
        return new(1, WorldThrust(densityRatio) * ThickAirThrust(densityRatio), WorldDraw(densityRatio));
    }

    /// <summary>The atmosphere above <paramref name="body"/> at <paramref name="bodyLocalPosition"/>.</summary>
    public static AmbientAir At(CelestialBody body, Vec2D bodyLocalPosition)
        => At(body.Atmosphere, body.AtmosphereAltitudeAt(bodyLocalPosition));

    public static AmbientAir At(Atmosphere? atmosphere, double altitude)
    {
        if (atmosphere == null)
            return Vacuum;
        double ratio = atmosphere.PressureRatioAtAltitude(altitude);
        // With surface pressure at 202650 Pa, a ratio of 0.5 gives min(1, 0.5 × 2) = 1.
        double airFalloff = Falloff(ratio, atmosphere.SurfacePressure);
        // The world factors use surface density, so only the falloff and the thick-air term change
        // with altitude.
        double densityRatio = atmosphere.SurfaceDensity / ReferenceDensityKgPerM3;
        // Thick air thrust: only a world denser than standard somewhere gets the boost.
        double thickFalloff = Math.Max(atmosphere.SurfaceDensity, atmosphere.InteriorMaxDensity)
            > ReferenceDensityKgPerM3
            ? ThickAirThrust(atmosphere.DensityAtAltitude(altitude) / ReferenceDensityKgPerM3) : 1;
        // Draw takes the pressure falloff but never the thick-air boost.
        return new(ratio, WorldThrust(densityRatio) * airFalloff * thickFalloff,
            WorldDraw(densityRatio) * airFalloff);
    }

    /// <summary>Thrust against the surface density ratio: full thrust from 4% of standard, linear below.</summary>
    public static double WorldThrust(double densityRatio)
        => densityRatio <= 0 ? 0 : densityRatio >= TopSpeedDensityRatio ? 1 : densityRatio / TopSpeedDensityRatio;

    /// <summary>
    /// Rotor draw against the surface density ratio: 1 from standard up, 1/sqrt(ratio) down to 4%,
    /// then falling linearly from <see cref="RotorSpeedHeadroom"/> to 0.
    /// </summary>
    public static double WorldDraw(double densityRatio)
    {
        if (densityRatio <= 0)
            return 0;
        if (densityRatio >= 1)
            return 1;
        // At a ratio of 0.25, draw is 1/√0.25 = 2. At 0.04 both branches give 5, so the curve is
        // continuous. At 0.02 it is 2.5.
        return densityRatio >= TopSpeedDensityRatio
            ? 1 / Math.Sqrt(densityRatio)
            : RotorSpeedHeadroom * densityRatio / TopSpeedDensityRatio;
    }

    /// <summary>
    /// How Vector and Prop feel thick air: 1 up to standard density, the cube root of the
    /// density ratio above that, capped at <see cref="MaxThickAirThrust"/>.
    /// </summary>
    public static double ThickAirThrust(double densityRatio)
        => densityRatio <= 1 ? 1 : Math.Min(DeterministicMath.Cbrt(densityRatio), MaxThickAirThrust);

    public const double ReferenceDensityKgPerM3 = 1.225;
    public const double ReferencePressurePa = 101325;

    /// <summary>Where the airscrew goes supersonic: the ratio the top-speed anchors are tuned for.</summary>
    private const double TopSpeedDensityRatio = 0.04;

    /// <summary>The world prop's draw at the 4% knee, where the linear falloff below starts.</summary>
    public const double RotorSpeedHeadroom = 5;

    /// <summary>The cap on the thick-air thrust factor.</summary>
    public const double MaxThickAirThrust = 1.5;

    /// <summary>Pressure ratio against the surface (0 = vacuum).</summary>
    public double PressureRatio { get; init; } = PressureRatio;

    /// <summary>Vector and Prop thrust in the live field.</summary>
    public double AirThrust { get; init; } = AirThrust;

    /// <summary>Prop rotor drag in the live field; 0 wherever the scene has no air to bite.</summary>
    public double AirDraw { get; init; } = AirDraw;

    /// <summary>
    /// The pressure falloff: the pressure ratio clamped to [0, 1], scaled up by the surface pressure
    /// over standard for a world denser than standard, and capped at 1.
    /// </summary>
    public static double Falloff(double pressureRatio, double surfacePressurePa)
    {
        // The ratio is clamped before the dense-world scaling, so an out-of-range input cannot
        // push the result past 1.
        double ratio = Math.Clamp(pressureRatio, 0, 1);
        return surfacePressurePa <= ReferencePressurePa
            ? ratio
            : Math.Min(1, ratio * (surfacePressurePa / ReferencePressurePa));
    }
}
