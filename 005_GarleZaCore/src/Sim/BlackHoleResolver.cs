using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Core.Sim;

/// <summary>
/// Black holes: a vessel whose primary is a black hole is swallowed once it is at or inside the event horizon (the body's
/// radius), or when its vacuum Kepler path crosses the horizon within the step — a "signal lost" event rather than a
/// destruction outcome. A multi-part craft whose tidal stretch reaches the breakup limit is torn apart.
/// </summary>
public static class BlackHoleResolver
{
    public static void Tick(WorldState world, double stepSeconds)
    {
        WorldVesselCollection vessels = world.Vessels;
        for (int i = vessels.Count - 1; i >= 0; i--)
        {
            Vessel vessel = vessels[i];
            // Sleeping, pinned and interstellar vessels are neither swallowed nor torn.
            if (vessel.Sleeping || vessel.Pinned || world.Galaxy.IsInterstellar(vessel.Id)) continue;
            CelestialBody primary = vessel.PrimaryBody;
            Vec2D position = vessel.State.Position;
            double radius = position.Length;
            double mu = world.EffectiveMu(primary);
            if (primary.IsBlackHole)
            {
                // Swallowed at or inside the horizon, or when the path crosses it within the step.
                // Indestructible vessels are swallowed too, since that check comes after.
                if (radius <= primary.Radius || PassedThroughHorizon(vessel, mu, primary.Radius, stepSeconds))
                {
                    Swallow(world, vessel);
                    continue;
                }
            }
            if (world.IsIndestructible(vessel)) continue;
            if (vessel.Blueprint is not { Parts.Count: >= 2 }) continue;
            // Cheap pre-check with the collision bounding radius; disabling fast paths forces the
            // full check. The craft's length is taken as twice its bounding radius, against the
            // breakup limit of 400.
            if (!SimFastPaths.Disabled && BlackHolePhysics.TidalStretch(mu, radius, 2.0 * VesselCollisionGeometry.BoundingRadius(vessel)) < 400.0) continue;
            double tidalStretch = BlackHolePhysics.TidalStretch(mu, radius, 2.0 * VesselRuntimePhysics.BoundingRadius(vessel));
            if (tidalStretch < 400.0) continue;
            BreakupResolver.Shatter(world, vessel, new TornApartByTides { BodyName = primary.DisplayName });
        }
    }

    /// <summary>Swallows the vessel: a <c>Destroyed</c> incident (non-debris only), a <see cref="VesselSignalLostEvent"/> for the
    /// active or a controllable vessel, then removes the vessel.</summary>
    public static void Swallow(WorldState world, Vessel vessel)
    {
        CelestialBody hole = vessel.PrimaryBody;
        bool active = vessel.Id == world.ActiveVesselId;
        if (vessel.Kind != VesselKind.Debris)
            world.Incidents.Add(world.EvalTime, vessel.Name, WorldIncidentKind.Destroyed, hole.Id, hole.DisplayName);
        if (active || VesselKindPolicy.IsControllable(vessel))
            world.SimEvents.Add(new VesselSignalLostEvent { VesselId = vessel.Id, WasActive = active, Cause = new CrossedEventHorizon { BodyName = hole.DisplayName } });
        world.RemoveVessel(vessel);
    }

    /// <summary>Whether vacuum Kepler motion over this step would reach the horizon, timed along the conic from its periapsis.
    /// Conics whose periapsis stays outside the horizon, and outbound unbound ones, answer false.</summary>
    private static bool PassedThroughHorizon(Vessel vessel, double mu, double horizon, double stepSeconds)
    {
        // No gravity, or a zero, negative or NaN step, can't cross the horizon.
        if (mu <= 0.0 || !(stepSeconds > 0.0)) return false;

        Vec2D r = vessel.State.Position;
        Vec2D v = vessel.State.Velocity;
        double radius = r.Length;
        double radialVelocity = r.Dot(v);
        // Length of the eccentricity vector ((v² − μ/r)·r − (r·v)·v) / μ.
        double eccentricity = ((r * (v.LengthSquared - mu / radius) - v * radialVelocity) / mu).Length;
        double angularMomentum = r.X * v.Y - r.Y * v.X;
        // Periapsis h² / μ / (1 + e). NaN fails the test below and answers false.
        double periapsis = angularMomentum * angularMomentum / mu / (1.0 + eccentricity);
        if (!(periapsis < horizon)) return false;

        double alpha = 2.0 / radius - v.LengthSquared / mu;
        double timeFromPeriapsis;
        if (radialVelocity < 0.0)
            timeFromPeriapsis = TimeFromPeriapsis(mu, alpha, eccentricity, periapsis, radius);
        else
        {
            // Timing an outbound path needs a closed orbit. Alpha at or below zero, or NaN, answers
            // false.
            if (!(alpha > 0.0)) return false;
            // 2π / (α√(αμ)) is the period, 2π·a^1.5 / √μ with a = 1/α.
            timeFromPeriapsis = 2.0 * System.Math.PI / (alpha * System.Math.Sqrt(alpha * mu)) - TimeFromPeriapsis(mu, alpha, eccentricity, periapsis, radius);
        }
        return timeFromPeriapsis - TimeFromPeriapsis(mu, alpha, eccentricity, periapsis, horizon) <= stepSeconds;
    }

    /// <summary>Time of flight from periapsis out to the given radius along the conic (universal-variable form; alpha is the
    /// inverse semi-major axis).</summary>
    internal static double TimeFromPeriapsis(double mu, double alpha, double eccentricity, double periapsis, double radius)
    {
        // The floor on e keeps a circular orbit from dividing by zero.
        double e = System.Math.Max(eccentricity, 1e-300);
        double halfRise = System.Math.Max(radius - periapsis, 0.0) / (2.0 * e);
        double y = alpha * halfRise;
        // Capping y at 1 keeps the asin argument in range.
        if (alpha > 0.0) y = System.Math.Min(y, 1.0);
        double chi = 2.0 * System.Math.Sqrt(halfRise) * HalfAnomalyRatio(y);
        double z = alpha * chi * chi;
        return (periapsis * chi + e * chi * chi * chi * Stumpff3(z)) / System.Math.Sqrt(mu);
    }

    /// <summary>asin(√y)/√y for positive y, asinh(√-y)/√-y otherwise, with a series near zero.</summary>
    private static double HalfAnomalyRatio(double y)
    {
        if (System.Math.Abs(y) < 1e-3)
            return 1.0 + y * (1.0 / 6.0 + y * (3.0 / 40.0 + y * (5.0 / 112.0 + y * (35.0 / 1152.0))));
        double root = System.Math.Sqrt(System.Math.Abs(y));
        return y > 0.0 ? System.Math.Asin(root) / root : System.Math.Asinh(root) / root;
    }

    /// <summary>The Stumpff function c3(z), with a series near zero.</summary>
    private static double Stumpff3(double z)
    {
        if (System.Math.Abs(z) < 0.01)
            return 1.0 / 6.0 - z * (1.0 / 120.0 - z * (1.0 / 5040.0 - z * (1.0 / 362880.0 - z / 39916800.0)));
        if (z > 0.0)
        {
            double s = System.Math.Sqrt(z);
            return (s - System.Math.Sin(s)) / (z * s);
        }
        double h = System.Math.Sqrt(-z);
        return (System.Math.Sinh(h) - h) / (-z * h);
    }
}
