using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Asteroids;

/// <summary>
/// Turns an <see cref="AsteroidPlacement"/> into the runtime vessel the simulation flies.
/// </summary>
public static class AsteroidSpawn
{
    /// <summary>Periapsis distance from the body's center, in metres.</summary>
    public static double PeriapsisRadius(AsteroidOrbit orbit, CelestialBody body) =>
        body.Radius + orbit.PeriapsisAltitudeMetres * body.SystemScale.LengthFactor;

    /// <summary>
    /// Only the authored altitude is multiplied by LengthFactor; body.Radius is added as it stands.
    /// </summary>
    public static double ApoapsisRadius(AsteroidOrbit orbit, CelestialBody body) =>
        body.Radius + orbit.ApoapsisAltitudeMetres * body.SystemScale.LengthFactor;

    /// <summary>
    /// The ellipse the spawn point sits on. The eccentricity is recovered from the two
    /// radii; a non-positive semi-major axis falls back to zero eccentricity.
    /// </summary>
    public static KeplerianElements Elements(AsteroidOrbit orbit, CelestialBody body, double mu)
    {
        var periapsis = PeriapsisRadius(orbit, body);
        var apoapsis = ApoapsisRadius(orbit, body);
        var semiMajor = 0.5 * (periapsis + apoapsis);
        // e = (ra − rp) / (ra + rp). With rp = 7 000 km and ra = 9 000 km, a = 8 000 km and e = 2
        // 000 / 16 000 = 0.125. Equal radii give e = 0, and the guard avoids 0/0 when both radii
        // are zero.
        var eccentricity = semiMajor > 0d ? (apoapsis - periapsis) / (apoapsis + periapsis) : 0d;
        return new KeplerianElements(mu, semiMajor, eccentricity, orbit.ArgumentOfPeriapsisRad, orbit.TrueAnomalyAtSpawnRad, orbit.Prograde);
    }

    /// <summary>The state at the spawn instant (time 0), on the placement's own ellipse.</summary>
    public static (Vec2D Position, Vec2D Velocity) StateAt(AsteroidOrbit orbit, CelestialBody body, double mu)
    {
        var state = OrbitSolver.StateAtTime(Elements(orbit, body, mu), 0d);
        return (state.Position, state.Velocity);
    }

    /// <summary>
    /// The simulation vessel for this placement, or <c>null</c> when the body or part is
    /// absent from the world.
    /// </summary>
    public static Vessel? CreateVessel(AsteroidPlacement placement, WorldState world)
    {
        var body = world.SolarSystem.TryById(placement.BodyId);
        if (body is null)
        {
            // Returns null without saying why; AsteroidPlacementValidation is where an absent body
            // or part gets named.
            return null;
        }

        var basePart = PartCatalog.TryById(placement.PartId);
        if (basePart is null)
        {
            return null;
        }

        var part = RockPart(placement, basePart);
        // CentralMu is used rather than the body's own mu, so a massless barycenter still gets a
        // nonzero gravitational parameter.
        var (position, velocity) = StateAt(placement.Orbit, body, CentralMu(world, body));
        var vessel = new Vessel(placement.EffectiveVesselId, body, new VesselState
        {
            Position = position,
            Velocity = velocity,
            Angle = placement.InitialAngleRad,
            AngularVelocity = placement.SpinRadPerSec,
            EngineOn = false,
            Throttle = 0d,
            RcsEnabled = false,
        }, Blueprint(placement, part), placement.Name)
        {
            Kind = VesselKind.Asteroid,
            MapColorArgb = placement.MapColorArgb,
        };
        return vessel;
    }

    /// <summary>
    /// The gravitational parameter of <paramref name="body"/>, or for a massless binary
    /// barycenter the sum of its two members.
    /// </summary>
    public static double CentralMu(WorldState world, CelestialBody body)
    {
        var mu = world.EffectiveMu(body);
        // Falls back to the members' sum only when the body's own mu is not positive, it is a
        // barycenter, and both members exist. Otherwise the raw value is returned, even if it is
        // zero.
        if (mu > 0d || !body.IsBarycenter || body.BinaryPrimary is not { } primary || body.BinarySecondary is not { } secondary)
        {
            return mu;
        }

        return world.EffectiveMu(primary) + world.EffectiveMu(secondary);
    }

    /// <summary>
    /// The part the placement actually flies: its base rock scaled by the optional size
    /// and mass overrides. Anything that is not a rock, or an unchanged variant, returns the
    /// base part untouched.
    /// </summary>
    public static PartDef RockPart(AsteroidPlacement placement, PartDef basePart)
    {
        if (!basePart.NaturalObject || RockVariant.LongestSide(basePart) <= 0d)
        {
            return basePart;
        }

        var sizeMetres = placement.SizeMetres ?? RockVariant.LongestSide(basePart);
        var massKg = placement.MassKg ?? basePart.DryMass;
        // IdFor receives the raw overrides, not the filled-in values. When it yields the base id,
        // the base part is reused instead of deriving a copy.
        var variantId = RockVariant.IdFor(basePart, placement.SizeMetres, placement.MassKg);
        return variantId == basePart.Id
            ? basePart
            : RockVariant.Derive(basePart, variantId, sizeMetres, massKg);
    }

    /// <summary>The one-part blueprint the spawn flies, centered on the grid origin.</summary>
    public static GridBlueprint Blueprint(AsteroidPlacement placement, PartDef part) =>
        new()
        {
            Name = placement.Name,
            Parts =
            [
                new GridPart
                {
                    InstanceId = "asteroid_001",
                    CatalogId = part.Id,
                    GridX = -HalfCells(part.Width),
                    GridY = -HalfCells(part.Height),
                    ReactionWheelEnabled = false,
                },
            ],
        };

    /// <summary>
    /// The negative half extent centers the part on the origin. Math.Round rounds halves to even,
    /// so 1 m gives 1 / 0.2 / 2 = 2.5, which becomes 2.
    /// </summary>
    private static int HalfCells(double metres) => (int)Math.Round(metres / 0.2 / 2);
}
