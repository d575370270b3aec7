/*
 * Spawns a meteor as an asteroid-kind vessel just above a target, moving toward it at
 * ApproachSpeedMetresPerSecond. Steer pulls its velocity toward that closing course with limited
 * acceleration each step. HasHit reports when the rock reaches the target's bounding radius.
 */
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

public static class MeteorStrike
{
    public const string IdPrefix = "meteor-";
    public const string PartId = "asteroid_leo_1";
    public const string DisplayName = "Meteor";
    public const double DropAltitudeMetres = 60;
    public const double ApproachSpeedMetresPerSecond = 400;
    public const double SpinRadiansPerSecond = 0.9;
    public const double HomingAccelerationMetresPerSecondSquared = 400;
    public const double HomingSeconds = 20;

    public static double RockRadiusMetres(Vessel rock) => VesselCollisionGeometry.HullRadius(rock);

    public static bool IsMeteor(Vessel vessel) =>
        vessel.Kind == VesselKind.Asteroid && vessel.Id.StartsWith(IdPrefix, StringComparison.Ordinal);

    public static Vessel? Drop(WorldState world, Vessel target, int ordinal)
    {
        if (PartCatalog.TryById(PartId) == null) return null;
        var radial = target.State.Position;
        // A target at the origin falls back to a fixed direction.
        var outward = radial.Length > 1e-6 ? radial.Normalized() : new Vec2D(0, -1);
        var id = world.SpawnIds?.Next(IdPrefix) ?? $"{IdPrefix}{ordinal}-{world.VesselIdSalt}";
        // The rock starts at the target's position, because its hull radius is only known once it
        // has a blueprint. The real height is set below.
        var rock = new Vessel(id, target.PrimaryBody, new VesselState
        {
            Position = radial,
            Velocity = target.State.Velocity - outward * ApproachSpeedMetresPerSecond,
            Angle = 0,
            AngularVelocity = SpinRadiansPerSecond,
            EngineOn = false,
            Throttle = 0,
            RcsEnabled = false
        }, Blueprint(id), DisplayName);
        rock.Kind = VesselKind.Asteroid;
        // The rock is placed so that 60 m separates the target's bounding radius from the rock's
        // hull. A 10 m target radius and 5 m rock give 75 m above the target's centre.
        double altitude = DropAltitudeMetres +
            VesselCollisionGeometry.BoundingRadius(target) +
            RockRadiusMetres(rock);
        rock.State.Position = radial + outward * altitude;
        world.AddVessel(rock);
        return rock;
    }

    public static void Steer(Vessel rock, Vessel target, double dt)
    {
        if (dt <= 0 || rock.PrimaryBody.Id != target.PrimaryBody.Id) return;

        var toTarget = target.State.Position - rock.State.Position;
        double range = toTarget.Length;
        if (range < 1e-6) return;

        var line = toTarget * (1.0 / range);
        // This is the velocity change that would put the rock on a course closing at 400 m/s
        // relative to the target. It is limited to 400·dt, for example 8 m/s at dt = 0.02.
        var desired = target.State.Velocity + line * ApproachSpeedMetresPerSecond - rock.State.Velocity;
        double budget = HomingAccelerationMetresPerSecondSquared * dt;
        if (desired.Length > budget) desired = desired.Normalized() * budget;

        rock.State.Velocity += desired;
        // After the velocity change, the rock's rails, hazard point, sleeping and warp-suspension
        // state are all reset.
        rock.Rails = null;
        rock.HazardPoint = null;
        rock.Sleeping = false;
        rock.SuspendedByWarp = false;
    }

    public static bool HasHit(Vessel rock, Vessel target)
    {
        if (rock.PrimaryBody.Id != target.PrimaryBody.Id) return false;
        double impactRadius = RockRadiusMetres(rock) + VesselCollisionGeometry.BoundingRadius(target);
        return (target.State.Position - rock.State.Position).Length <= impactRadius;
    }

    /// <summary>
    /// Converts metres to half the count of 0.2 m cells. A 3 m width gives 15 / 2 = 7.5, which
    /// rounds to 8.
    /// </summary>
    private static int HalfCells(double metres) => (int)Math.Round(metres / 0.2 / 2.0);

    private static GridBlueprint Blueprint(string id) => new()
    {
        Name = DisplayName,
        Parts = new[]
        {
            new GridPart
            {
                // The grid position is offset by minus half the part's size in cells.
                InstanceId = id,
                CatalogId = PartId,
                GridX = -HalfCells(PartCatalog.TryById(PartId)?.Width ?? HomingSeconds),
                GridY = -HalfCells(PartCatalog.TryById(PartId)?.Height ?? HomingSeconds),
                ReactionWheelEnabled = false
            }
        }
    };
}
