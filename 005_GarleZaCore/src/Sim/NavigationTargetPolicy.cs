/*
 * Decides whether a vessel may be tracked or used as a navigation target. Any navigable vessel
 * other than the pilot can be tracked. Evaluate also rejects targets inside an atmosphere unless
 * they rest on the surface, and returns a reason code and message. The surface and atmosphere
 * tests are public so that other code can apply the same rules.
 */
using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim;

public readonly record struct NavigationTargetPolicyResult(
    bool Allowed,
    bool IsSurfaceTarget,
    NavigationTargetReason Reason,
    string Message);

public static class NavigationTargetPolicy
{
    private static string SelfTargetMessage => GarleZa.Loc.T(
        "The active vessel cannot target itself.");
    private static string NonNavigableKindMessage => GarleZa.Loc.T(
        "This object cannot be used as a navigation target.");
    private static string AtmosphericTargetMessage => GarleZa.Loc.T(
        "A target inside an atmosphere must be stationary on the surface.");
    public static string TrackedAirborneTargetMessage => GarleZa.Loc.T(
        "Tracking only: no route can be planned to a craft flying in an atmosphere. SAS Target still points at it.");

    /// <summary>
    /// Unlike Evaluate, this skips the atmosphere and surface tests, so a craft flying in an
    /// atmosphere can still be tracked.
    /// </summary>
    public static bool CanTrack(Vessel pilot, Vessel target)
    {
        ArgumentNullException.ThrowIfNull(pilot);
        ArgumentNullException.ThrowIfNull(target);
        return target.Id != pilot.Id && VesselKindPolicy.IsNavigableTarget(target);
    }

    /// <summary>
    /// Evaluates whether a target may enter the navigation state. Out-of-atmosphere
    /// targets remain valid even while flying; inside an atmosphere only sleeping or
    /// barely moving surface objects at their actual contact radius are accepted.
    /// </summary>
    public static NavigationTargetPolicyResult Evaluate(WorldState world, Vessel active, Vessel target)
    {
        ArgumentNullException.ThrowIfNull(world);
        ArgumentNullException.ThrowIfNull(active);
        ArgumentNullException.ThrowIfNull(target);

        if (target.Id == active.Id)
            return Rejected(NavigationTargetReason.SelfTarget, SelfTargetMessage);
        if (!VesselKindPolicy.IsNavigableTarget(target))
            return Rejected(NavigationTargetReason.NonNavigableKind, NonNavigableKindMessage);

        // Stationarity is computed for every target, so IsSurfaceTarget can be true outside an
        // atmosphere as well.
        bool stationary = IsStationaryOnSurface(world, target);
        if (IsInsideAtmosphere(target) && !stationary)
            return Rejected(NavigationTargetReason.AtmosphericTargetNotStationaryOnSurface, AtmosphericTargetMessage);

        return new NavigationTargetPolicyResult(
            Allowed: true,
            IsSurfaceTarget: stationary,
            Reason: NavigationTargetReason.None,
            Message: string.Empty);
    }

    public static bool IsStationaryOnSurface(WorldState world, Vessel vessel)
    {
        ArgumentNullException.ThrowIfNull(world);
        ArgumentNullException.ThrowIfNull(vessel);

        Vec2D position = vessel.State.Position;
        double radius = position.Length;
        if (!double.IsFinite(radius) || radius <= 0) return false;

        double bearing = Math.Atan2(position.Y, position.X);
        var contact = SurfaceContactResolver.ContactRadiusAt(world, vessel, bearing);
        double halfHeight = SurfaceContactResolver.EffectiveContactHalfHeight(vessel);
        // This is the height of the contact base above the ground at the vessel's bearing. For
        // example, radius 600,003 with contact 600,000 and half-height 1.5 gives 1.5 m, which is
        // within the 2 m band.
        double altitude = radius - contact - halfHeight;
        if (!double.IsFinite(altitude) || Math.Abs(altitude) > 2.0) return false;
        // A sleeping vessel near the ground counts without a velocity check. Otherwise the speed
        // must be at most 0.2 m/s and the spin at most 0.05 rad/s.
        if (vessel.Sleeping) return true;

        Vec2D velocity = vessel.State.Velocity;
        return double.IsFinite(velocity.X) && double.IsFinite(velocity.Y)
               && velocity.LengthSquared <= 0.2 * 0.2
               && double.IsFinite(vessel.State.AngularVelocity)
               && Math.Abs(vessel.State.AngularVelocity) <= 0.05;
    }

    public static bool IsInsideAtmosphere(Vessel vessel)
    {
        ArgumentNullException.ThrowIfNull(vessel);
        double topAltitude = vessel.PrimaryBody.AtmosphereTopAltitude;
        // A body whose atmosphere top is zero or below has no atmosphere.
        if (topAltitude <= 0) return false;
        return vessel.PrimaryBody.AtmosphereAltitudeAt(vessel.State.Position) < topAltitude;
    }

    /// <summary>
    /// Rejected results never mark the target as a surface target.
    /// </summary>
    private static NavigationTargetPolicyResult Rejected(NavigationTargetReason reason, string message) =>
        new(Allowed: false, IsSurfaceTarget: false, Reason: reason, Message: message);
}
