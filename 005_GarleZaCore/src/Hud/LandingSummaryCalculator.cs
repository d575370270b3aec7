using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Hud;

/// <summary>
/// Pure calculation of the automated-landing summary that backs the landing display, kept
/// headless so the arithmetic is plain and testable: it takes the world and the active vessel
/// and returns every figure the display shows — the display reads the result and does nothing
/// but format it.
/// </summary>
public static class LandingSummaryCalculator
{
    /// <summary>
    /// Metres between the radial surface sample and each of the two samples taken either side of it
    /// when reading the terrain slope under the vessel.
    /// </summary>
    public const double SlopeHalfBaseMeters = 2.0;

    /// <summary>
    /// Computes the landing summary for <paramref name="vessel"/>. <see cref="LandingSummary.Available"/>
    /// is <see langword="false"/> — with every figure left <see langword="NaN"/> — when the vessel is
    /// interstellar or sits at the world origin.
    /// </summary>
    public static LandingSummary Compute(WorldState world, Vessel vessel)
    {
        // Every figure starts NaN, so an early return or a skipped branch leaves it unavailable.
        var summary = new LandingSummary
        {
            AltitudeAboveGround = double.NaN,
            VerticalSpeed = double.NaN,
            HorizontalSpeed = double.NaN,
            Gravity = double.NaN,
            EffectiveGravity = double.NaN,
            TimeToImpact = double.NaN,
            MaxAcceleration = double.NaN,
            SuicideBurnAltitude = double.NaN,
            TimeToSuicideBurn = double.NaN,
            TerrainSlope = double.NaN,
            TerrainSlopeSigned = double.NaN,
        };

        // An interstellar ship has no body to be above, slope standing on, or g to descend
        // under, so there is nothing to compute — it stays unavailable, like the origin below.
        if (world.Galaxy.IsInterstellar(vessel.Id))
            return summary;

        var body = vessel.PrimaryBody;
        var position = vessel.State.Position;
        var velocity = vessel.State.Velocity;
        double radius = position.Length;
        // A vessel sitting at the world origin has no direction to compute against. The guard
        // also turns NaN away, so stale state reads as unavailable.
        if (!(radius > 0) || !double.IsFinite(radius))
            return summary;
        // Available means only a usable position; burn and slope figures may still stay NaN.
        summary.Available = true;

        // Vertical speed runs along the radial, horizontal speed across it.
        var up = position / radius;
        double vertical = velocity.Dot(up);
        // Velocity across the radial in the X–Y plane, up turned a quarter counter-clockwise; the
        // sign feeds the centrifugal term, the display takes its size.
        double horizontal = velocity.X * -up.Y + velocity.Y * up.X;
        summary.VerticalSpeed = vertical;
        summary.HorizontalSpeed = Math.Abs(horizontal);

        double ground = body.SurfaceAltitudeAt(position);
        summary.AltitudeAboveGround = ground;

        // Effective gravity subtracts the centrifugal share horizontal velocity cancels, leaving
        // what the vessel actually descends under.
        double gravity = world.EffectiveMu(body) / (radius * radius);
        summary.Gravity = gravity;
        // g 9.81, horizontal 2000 m/s and radius 600 km leave 9.81 − 6.67 = 3.14 m/s²; at orbital
        // speed it reaches zero or below.
        double effective = gravity - horizontal * horizontal / radius;
        summary.EffectiveGravity = effective;
        // Below-ground altitude is clamped so impact time reads zero.
        summary.TimeToImpact = FallTime(Math.Max(0, ground), vertical, effective);

        // The burn figures need a vessel with a blueprint, not an astronaut, and with mass.
        double mass = VesselFuel.LiveMass(vessel);
        if (vessel.Blueprint is not null && vessel.Kind != VesselKind.Astronaut && mass > 0)
        {
            AmbientAir ambient = AmbientAir.At(body, position);
            double acceleration = VesselFuel.EffectiveThrust(vessel, ambient) / mass;
            summary.MaxAcceleration = acceleration;
            if (acceleration > 0)
            {
                // Thrust that cannot beat effective gravity cannot stop the descent, so the burn
                // figures stay NaN.
                if (acceleration <= effective)
                    summary.CannotStop = true;
                else
                {
                    // Ground 1000 m, −50 m/s, g 1.62, a 5 gives (2500 + 3240) / 10 = 574 m, so the
                    // burn starts after falling 426 m.
                    double height = SuicideBurnHeight(Math.Max(0, ground), vertical, effective, acceleration);
                    summary.SuicideBurnAltitude = height;
                    // Already at or below the burn point means the burn starts now.
                    summary.TimeToSuicideBurn = ground <= height
                        ? 0 : FallTime(ground - height, vertical, effective);
                }
            }
        }

        // Slope under the vessel: surface radius at SlopeHalfBaseMeters of arc either side of the
        // radial, the difference over that span. The signed value keeps its side.
        double angle = Math.Atan2(position.Y, position.X);
        double radialRadius = body.SurfaceRadiusAt(angle);
        // A zero or NaN surface radius leaves both slopes NaN.
        if (radialRadius > 0)
        {
            // Arc angle for 2 m, about 3.3e-6 rad on a 600 km radius. The slope is rise over the 4
            // m run, positive when the surface is higher counter-clockwise.
            double half = SlopeHalfBaseMeters / radialRadius;
            double signedSlope = Math.Atan2(
                body.SurfaceRadiusAt(angle + half) - body.SurfaceRadiusAt(angle - half),
                2.0 * SlopeHalfBaseMeters);
            summary.TerrainSlopeSigned = signedSlope;
            summary.TerrainSlope = Math.Abs(signedSlope);
        }
        return summary;
    }

    /// <summary>
    /// Time for a vessel at <paramref name="height"/> above the ground to reach it, moving with
    /// vertical velocity <paramref name="vertical"/> (negative is down) under downward acceleration
    /// <paramref name="gravity"/>: the first positive root of h + v·t − ½·g·t² = 0. A vessel already
    /// at or below the ground is zero. Returns NaN where the vessel never arrives.
    /// </summary>
    public static double FallTime(double height, double vertical, double gravity)
    {
        // Falling example: h 100, v −10, g 10 gives (−10 + 45.8) / 10 ≈ 3.6 s.
        if (height <= 0)
            return 0;
        // Falling freely: g·t = v + √(v² + 2·g·h).
        if (gravity > 1e-12)
            return (vertical + Math.Sqrt(vertical * vertical + 2.0 * gravity * height)) / gravity;
        // No net downward pull: only a descending vessel arrives.
        if (vertical < 0)
        {
            // No net acceleration: it keeps its descent rate to the ground.
            if (Math.Abs(gravity) <= 1e-12)
                return height / -vertical;
            // A net upward pull slows the descent; no root means it stops before the ground.
            double disc = vertical * vertical + 2.0 * gravity * height;
            // The smaller root is the first arrival: h 40, v −10, g −1 gives disc 20 and t = 10 −
            // 4.47 ≈ 5.5 s.
            return disc < 0 ? double.NaN : (-vertical - Math.Sqrt(disc)) / -gravity;
        }
        return double.NaN;
    }

    /// <summary>
    /// Height above the ground at which a full-thrust burn must start for a vessel at
    /// <paramref name="height"/> with vertical velocity <paramref name="vertical"/> under effective
    /// gravity <paramref name="gravity"/> and maximum thrust-per-mass <paramref name="acceleration"/>:
    /// (v² + 2·g·h) / (2·a), never negative. NaN when <paramref name="acceleration"/> is not positive.
    /// </summary>
    public static double SuicideBurnHeight(double height, double vertical, double gravity, double acceleration)
    {
        // Also turns NaN away.
        if (!(acceleration > 0))
            return double.NaN;
        // Squared speed at the ground after falling freely; negative where an upward pull stops
        // the vessel first, hence the clamp.
        double speedSquared = vertical * vertical + 2.0 * gravity * height;
        return Math.Max(0, speedSquared / (2.0 * acceleration));
    }
}
