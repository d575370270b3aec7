using System;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>Whether and where a chute may deploy in the air the vessel is flying through.</summary>
/// <param name="HasAir">The body has air at the vessel's altitude.</param>
/// <param name="CeilingAgl">Highest altitude above the surface at which the chute may deploy.</param>
/// <param name="MaximumSpeed">Highest speed at which the chute may deploy.</param>
/// <param name="MinimumRecommendedAgl">Advisory low-clearance altitude. This is
///     not a hard floor: deploying below it is unadvisable but possible.</param>
public readonly record struct ParachuteEnvelope(
    bool HasAir,
    double CeilingAgl,
    double MaximumSpeed,
    double MinimumRecommendedAgl)
{
    /// <summary>Sea-level air density the part's safe deploy speed is rated against.</summary>
    private const double QualificationDensity = 1.225;

    public const double OpeningLoadMargin = 2.0;

    /// <summary>
    /// Limits for a partial (full false) or a full deploy where the vessel is now. HasAir is false
    /// only when the density is zero.
    /// </summary>
    public static ParachuteEnvelope Evaluate(
        Vessel vessel,
        GridPart part,
        PartDef def,
        bool full)
    {
        var body = vessel.PrimaryBody;
        double density = body.Atmosphere?.DensityAtAltitude(
            body.AtmosphereAltitudeAt(vessel.State.Position)) ?? 0.0;

        // Full deploy allows 0.08 of the partial opening load. At sea level with a 250 m/s safe
        // speed, partial gives sqrt(2) x 250, capped to 250, and full gives sqrt(0.16) x 250 = 100
        // m/s.
        double scale = full ? 1.0 : 0.08;
        double opening = QualificationDensity
            * def.ParachuteSafeDeploySpeed * def.ParachuteSafeDeploySpeed
            * 0.08 / scale;
        // Thinner air raises the limit, but never past the safe speed. The epsilon floor stops
        // zero density from dividing by zero.
        double maxSpeed = Math.Min(
            def.ParachuteSafeDeploySpeed,
            Math.Sqrt(2.0 * opening / Math.Max(density, double.Epsilon)));

        double ceiling = DeployCeiling(body, def, full);
        // Only descent toward the body's centre counts; climbing gives zero.
        double speed = Math.Max(0.0, -vessel.State.Velocity.Dot(
            vessel.State.Position.Normalized()));
        double radius = ParachuteCanopyGeometry
            .EffectiveCanopyRadius(part, def);
        // Inflation time in seconds, from 0.35 to 3. A 6 m radius at 50 m/s gives 0.36, so the
        // advisory clearance is the rope length plus 50 x 1.21 = 60.5 m.
        double inflation = Math.Clamp(3.0 * radius / Math.Max(speed, 1.0), 0.35, 3.0);
        double minimum = ParachuteDynamics.RopeLength(radius) + speed * (0.85 + inflation);

        return new ParachuteEnvelope(density > 0.0, ceiling, maxSpeed, minimum);
    }

    /// Deployment ceiling: the body's atmospheric scale height times the part's
    /// full- or partial-deploy multiple. No atmosphere gives zero.
    public static double DeployCeiling(
        Core.Bodies.CelestialBody body,
        PartDef def,
        bool full)
    {
        return (body.Atmosphere?.ScaleHeight ?? 0.0)
            * (full ? def.ParachuteFullDeployScaleHeights : def.ParachutePartialDeployScaleHeights);
    }
}
