using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Core.Sim;

/// <summary>
/// Decides whether a vessel is at rest on a planet: quiet on its ground or floating at its waterline.
/// </summary>
public static class LandingAssessment
{
    /// <summary>How far above the ground counts as resting rather than in flight, meters.</summary>
    public const double AltitudeMargin = 0.5;

    /// <summary>Above this speed a vessel on land is not at rest, meters per second.</summary>
    public const double SpeedThreshold = 1.5;

    /// <summary>True when the vessel is a rocket with a command pod at rest on its support.</summary>
    public static bool IsLandedOn(WorldState world, Vessel vessel, string? bodyId)
    {
        if (vessel.Kind != VesselKind.Player)
        {
            return false;
        }

        // Rejects vessels too fast to rest even afloat before the blueprint lookup and contact
        // query run.
        if (!SimFastPaths.Disabled && TooFastForAnyRest(vessel))
        {
            return false;
        }

        return HasCommandPod(vessel) && IsAtRestOnSupport(world, vessel, bodyId);
    }

    /// <summary>True when a living astronaut is at rest on its support.</summary>
    public static bool IsAstronautLandedOn(WorldState world, Vessel vessel, string? bodyId)
    {
        if (vessel.Kind != VesselKind.Astronaut || vessel.State.Astronaut is not { IsDead: false } astronaut)
        {
            return false;
        }

        return IsAtRestOnSupport(world, vessel, bodyId);
    }

    /// <summary>
    /// True when the vessel is at rest on what holds it up: floating quietly at its waterline, or
    /// slow and close to the ground.
    /// </summary>
    public static bool IsAtRestOnSupport(WorldState world, Vessel vessel, string? bodyId)
    {
        // A null bodyId accepts any primary body.
        if (bodyId is not null && vessel.PrimaryBody.Id != bodyId)
        {
            return false;
        }

        if (!SimFastPaths.Disabled && TooFastForAnyRest(vessel))
        {
            return false;
        }

        if (IsAtRestAfloat(world, vessel))
        {
            return true;
        }

        // Afloat rest is tested before this, because on water the allowed speed is MaxQuietSpeed
        // rather than SpeedThreshold.
        if (vessel.State.Velocity.Length > SpeedThreshold)
        {
            return false;
        }

        Vec2D position = vessel.State.Position;
        double radius = position.Length;
        // Polar form of the position about the origin; for example (0, 600) gives radius 600 and
        // angle π/2.
        double angle = Math.Atan2(position.Y, position.X);
        return SurfaceContactResolver.SupportClearance(world, vessel, angle, radius) <= AltitudeMargin;
    }

    private static bool TooFastForAnyRest(Vessel vessel)
    {
        Vec2D velocity = vessel.State.Velocity;
        if (velocity.Length <= SpeedThreshold)
        {
            return false;
        }

        Water? water = vessel.PrimaryBody.Water;
        if (water is null)
        {
            // With no water there is no floating rest, so any speed above SpeedThreshold rules out
            // rest.
            return true;
        }

        double limit = FloatingRest.MaxQuietSpeed(water);
        return velocity.LengthSquared > limit * limit;
    }

    /// <summary>True when the vessel is resting floating at its waterline.</summary>
    public static bool IsAtRestAfloat(WorldState world, Vessel vessel)
    {
        if (!FloatingRest.IsQuiet(world, vessel, out double submergedFraction))
        {
            return false;
        }

        // Accepts a submerged fraction from 0.8 to 1.2 inclusive, so exactly 1 and both bounds
        // pass.
        return submergedFraction >= 0.8
            && submergedFraction <= 1.2;
    }

    /// <summary>True when the blueprint has a command pod, the part that lets a vessel land.</summary>
    public static bool HasCommandPod(Vessel vessel)
    {
        GridBlueprint? blueprint = vessel.Blueprint;
        return blueprint is not null && VesselBlueprintRuntimeInfo.Of(vessel, blueprint).HasCommandPod;
    }
}
