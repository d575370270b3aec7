using System;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

namespace GarleZa.UI;

/// <summary>
/// The builder's launch numbers: mass, thrust rated in the air at a site, and the
/// thrust-to-weight ratio there. They come from either a blueprint or a staging outcome.
/// </summary>
internal static class BuilderLaunchStatsCalculator
{
    /// <summary>
    /// What lifts off: its mass in kilograms, the thrust it rates at the site, and its
    /// thrust-to-weight ratio. The ratio is null where the site has no gravity.
    /// </summary>
    internal readonly record struct Stats(double Mass, double Thrust, double? Twr);

    /// <summary>The blueprint's numbers at the surface of the body.</summary>
    public static Stats Compute(GridBlueprint blueprint, BodyDef? body) => Compute(blueprint, Site.Surface(body));

    /// <summary>The blueprint's numbers: its total physical mass and its ignition thrust, read at the site.</summary>
    public static Stats Compute(GridBlueprint blueprint, Site site) => Of(
        GridBlueprintPhysics.Of(blueprint).TotalMass,
        IgnitionThrust.Of(blueprint),
        site);

    /// <summary>A staging outcome's numbers at the surface of the body.</summary>
    public static Stats Compute(StagingPreview.Outcome outcome, BodyDef? body) => Compute(outcome, Site.Surface(body));

    /// <summary>A staging outcome's numbers: its mass and thrust, read at the site.</summary>
    public static Stats Compute(StagingPreview.Outcome outcome, Site site) => Of(outcome.Mass, outcome.Thrust, site);

    private static Stats Of(double mass, IgnitionThrust.Rating rating, Site site)
    {
        var thrust = rating.In(site.Air);
        // With no gravity the ratio is null rather than zero, and a massless design gets 0 instead
        // of dividing by zero. For example, 20000 N of thrust on 1000 kg under 9.81 m/s² gives
        // about 2.04.
        var twr = site.Gravity > 0
            ? (mass > 0 ? thrust / (mass * site.Gravity) : 0)
            : (double?)null;
        return new Stats(mass, thrust, twr);
    }

    /// <summary>Where its numbers are read: the air at the site, and the gravity there.</summary>
    internal readonly record struct Site(AmbientAir Air, double Gravity)
    {
        /// <summary>At the body's surface; without a body the gravity is zero.</summary>
        public static Site Surface(BodyDef? body) => new(AmbientAir.AtSurface(body), body?.SurfaceGravity ?? 0);

        /// <summary>At the orbit's altitude and angle around the body.</summary>
        /// <remarks>
        /// A non-finite altitude falls back to the body's default orbit altitude, and a
        /// negative one is clamped to the surface.
        /// </remarks>
        public static Site InOrbit(CelestialBody body, OrbitSpawn orbit)
        {
            // The altitude is added to the body's radius to measure from its centre, and the clamp
            // keeps the site from falling below the surface.
            var radius = body.Radius + (double.IsFinite(orbit.AltitudeMetres)
                ? Math.Max(0d, orbit.AltitudeMetres)
                : OrbitSpawn.DefaultAltitude(body));
            // An angle of 0 puts the site on the positive x axis from the body's centre.
            var at = new Vec2D(Math.Cos(orbit.AngleRad) * radius, Math.Sin(orbit.AngleRad) * radius);
            // Gravity falls with the square of the distance from the centre, so doubling the
            // radius quarters it. A zero radius gives 0 rather than dividing by zero.
            return new Site(AmbientAir.At(body, at), radius > 0 ? body.Mu / (radius * radius) : 0d);
        }
    }
}
