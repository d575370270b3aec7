/*
 * Picks a navigation target vessel for a pilot and expresses a chosen vessel, body or Lagrange
 * point relative to that pilot in the pilot's primary-body frame. Choose returns a vessel id or
 * null, and TryRelative accepts such an id, a body id or a Lagrange target. Both use
 * PositionInFrame to shift a vessel's position into the pilot's frame by the difference of the two
 * primaries' positions at world.EvalTime.
 */
using System;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Scripting;

// Navigation target choice and frame conversion shared by menu and active programs so both see the same body-relative state.
public static class ProgramTargeting
{
    public static string Choose(WorldState world, Vessel pilot, ProgramTargetChoice choice, string name, string messageSenderId)
    {
        // The communication packet matters only to this program; neither visibility nor map tracking confers authority.
        if (choice == ProgramTargetChoice.MessageSender)
        {
            // The sender path skips the name and nearest filters; a missing id, an unknown vessel
            // or an untrackable one gives null.
            Vessel sender = messageSenderId == null ? null : world.ById(messageSenderId);
            return sender != null && NavigationTargetPolicy.CanTrack(pilot, sender) ? sender.Id : null;
        }
        if (choice == ProgramTargetChoice.None) return null;
        if (choice == ProgramTargetChoice.Named && string.IsNullOrWhiteSpace(name)) return null;
        string needle = name?.Trim(), selectedId = null; double bestDistanceSquared = double.PositiveInfinity;
        WorldVesselCollection vessels = world.Vessels;
        for (int index = 0; index < vessels.Count; index++)
        {
            Vessel vessel = vessels[index];
            if (vessel.Id == pilot.Id || choice == ProgramTargetChoice.Named && !string.Equals(vessel.Name, needle, StringComparison.OrdinalIgnoreCase)) continue;
            // Exact visibility handles active spacecraft. Former stages and spent hardware keep their ordinary escape-packet connection.
            if (!NavigationTargetPolicy.CanTrack(pilot, vessel) || choice == ProgramTargetChoice.Nearest && !pilot.HasDistinctLaunchLineage(vessel) && !NavigationTargetPolicy.Evaluate(world, pilot, vessel).Allowed) continue;
            // Candidates are scored by the length of their offset from the pilot; the strict
            // comparison keeps the earliest vessel on a tie, and null remains if none passes.
            double distanceSquared = (PositionInFrame(world, pilot, vessel) - pilot.State.Position).Length;
            if (distanceSquared < bestDistanceSquared) { bestDistanceSquared = distanceSquared; selectedId = vessel.Id; }
        }
        return selectedId;
    }
    public static bool TryRelative(WorldState world, Vessel pilot, string targetVesselId, string targetBodyId, LagrangeTarget targetPoint, out Vec2D offset, out Vec2D velocity, out double surfaceRadius)
    {
        // Outputs start zeroed, so a false return leaves defaults and surfaceRadius stays 0 for
        // vessel and Lagrange targets.
        offset = default; velocity = default; surfaceRadius = 0;
        // Precedence is Lagrange point, then vessel, then body; a failing Lagrange point or vessel
        // returns false without trying the next kind.
        if (targetPoint is not null)
            if (!targetPoint.TryRelativeState(world, pilot, out OrbitState point)) return false;
            else { offset = point.Position; velocity = -point.Velocity; return true; }
        double t = world.EvalTime; CelestialBody pilotBody = pilot.PrimaryBody;
        if (targetVesselId is not null)
        {
            Vessel target = world.ById(targetVesselId);
            if (target is null || target.Id == pilot.Id) return false;
            offset = PositionInFrame(world, pilot, target) - pilot.State.Position;
            Vec2D targetVelocity = target.State.Velocity;
            // The target's velocity is relative to its own primary, so the primaries' velocity
            // difference brings it into the pilot's frame.
            if (!ReferenceEquals(target.PrimaryBody, pilotBody)) targetVelocity += target.PrimaryBody.VelocityAtTime(t, world.BodyMotion) - pilotBody.VelocityAtTime(t, world.BodyMotion);
            velocity = pilot.State.Velocity - targetVelocity;
            return true;
        }
        if (targetBodyId is null || world.SolarSystem.TryById(targetBodyId) is not { } targetBody) return false;
        surfaceRadius = targetBody.Radius;
        // The pilot's own body is the frame origin, so the offset is the negated pilot position.
        if (ReferenceEquals(targetBody, pilotBody)) { offset = -pilot.State.Position; velocity = pilot.State.Velocity; return true; }
        // Example: target body at (1000, 0), pilot body at (200, 0), pilot at (10, 0) gives offset
        // (790, 0).
        offset = targetBody.PositionAtTime(t, world.BodyMotion) - pilotBody.PositionAtTime(t, world.BodyMotion) - pilot.State.Position;
        velocity = pilot.State.Velocity - (targetBody.VelocityAtTime(t, world.BodyMotion) - pilotBody.VelocityAtTime(t, world.BodyMotion));
        return true;
    }
    private static Vec2D PositionInFrame(WorldState world, Vessel pilot, Vessel target)
    {
        if (ReferenceEquals(target.PrimaryBody, pilot.PrimaryBody)) return target.State.Position;
        double t = world.EvalTime;
        return target.State.Position + target.PrimaryBody.PositionAtTime(t, world.BodyMotion) - pilot.PrimaryBody.PositionAtTime(t, world.BodyMotion);
    }
}
