/*
 * Enforces ropes between vessel parts as one-sided maximum-length constraints. Step positions
 * terrain anchors, starts the tether step, resets each pair's tension and each vessel's tension
 * reading, and prepares the winches. It then sweeps ResolvePair over every pair four times and
 * finally drives the winches. ResolvePair builds both anchor points in a local frame around vessel
 * A, removes the separating speed with an impulse, adds a spring impulse on the first sweep, and
 * pushes any excess length back apart. The helpers give anchor offsets and inverse mass and
 * inertia, and a terrain-anchored vessel gets zero for both, so it does not move.
 */
using System;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>
/// Solves rope pairs as maximum-length constraints between two vessel anchors, with an optional
/// spring contribution on the first iteration of each tick.
/// </summary>
public static class RopeConstraintResolver
{
    /// <summary>
    /// Pairs are solved one after another, so each sweep sees the corrections made earlier, and
    /// repeating lets ropes that share a vessel settle together.
    /// </summary>
    private const int SolverIterations = 4;
    /// <summary>
    /// A rope within 1e-6 m of its length is treated as exactly taut.
    /// </summary>
    private const double LengthEpsilon = 1.0 / 1_000_000.0;
    private const double MaxTensionNewtons = 300_000;
    private const double MaxSpringClosingSpeedMetresPerSec = 50;

    /// <summary>
    /// True when a pair has this vessel at one end, the other end resolves to a different vessel,
    /// the length is not zero or negative, and both end parts still exist.
    /// </summary>
    public static bool IsTethered(WorldState world, Vessel vessel)
    {
        var pairs = world.RopePairs;
        for (var i = 0; i < pairs.Count; i++)
        {
            var pair = pairs[i];
            var other = pair.VesselIdA == vessel.Id ? world.ById(pair.VesselIdB) :
                pair.VesselIdB == vessel.Id ? world.ById(pair.VesselIdA) : null;
            if (other != null && !ReferenceEquals(other, vessel) && !(pair.MaxLength <= 0) &&
                HasEndpoint(vessel, pair) && HasEndpoint(other, pair))
            {
                return true;
            }
        }
        return false;
    }

    public static void Step(WorldState world, double tickDt)
    {
        var pairs = world.RopePairs;
        // Does nothing with no ropes or with a zero, negative or non-finite tick.
        if (pairs.Count == 0 || tickDt <= 0 || !double.IsFinite(tickDt)) return;

        // Terrain anchors are positioned once per tick before any pair is solved.
        GrabberResolver.PositionTerrainAnchors(world);
        TetherBody.BeginStep(world);
        for (var i = 0; i < pairs.Count; i++)
        {
            var pair = pairs[i];
            // Tension adds up across the sweeps, so it is reset once per tick here.
            pair.TensionNewtons = 0;
            WinchResolver.Prepare(world, pair, tickDt);
            var first = world.ById(pair.VesselIdA);
            if (first != null) first.State.LastRopeTensionNewtons = 0;
            var second = world.ById(pair.VesselIdB);
            if (second != null) second.State.LastRopeTensionNewtons = 0;
        }
        WinchResolver.MeasureApproach(world, tickDt);
        for (var iteration = 0; iteration < SolverIterations; iteration++)
        {
            // The spring term is passed only on sweep 0, so it is applied once per tick.
            for (var i = 0; i < pairs.Count; i++) ResolvePair(world, pairs[i], tickDt, iteration == 0);
        }
        for (var i = 0; i < pairs.Count; i++) WinchResolver.Drive(world, pairs[i], tickDt);
        WinchResolver.EndApproach(world);
    }

    private static void ResolvePair(WorldState world, RopePair pair, double tickDt, bool applySpring)
    {
        if (!(pair.MaxLength > 0) || !double.IsFinite(pair.MaxLength)) return;
        var aVessel = world.ById(pair.VesselIdA);
        var bVessel = world.ById(pair.VesselIdB);
        if (aVessel == null || bVessel == null || ReferenceEquals(aVessel, bVessel)) return;
        if (!TryAnchorOffset(aVessel, pair.PartInstanceIdA, pair.AnchorLocalA, out var aOffset) ||
            !TryAnchorOffset(bVessel, pair.PartInstanceIdB, pair.AnchorLocalB, out var bOffset))
        {
            return;
        }

        // The geometry is built around A's state, and B's position is converted into A's primary
        // body frame before the difference is taken.
        var anchorFrame = LocalFrame.Around(aVessel.State);
        var bCentre = PositionIn(in anchorFrame, world, bVessel, aVessel.PrimaryBody);
        var aWorld = anchorFrame.Position(aVessel.State) + aOffset;
        var bWorld = bCentre + bOffset;
        var delta = bWorld - aWorld;
        var lengthSquared = delta.LengthSquared;
        if (!(lengthSquared > 1e-12) || !double.IsFinite(lengthSquared)) return;
        var length = Math.Sqrt(lengthSquared);
        var axis = delta / length;
        var excess = length - pair.MaxLength;
        // A rope that is slack by more than the tolerance applies no force, which makes the
        // constraint one-sided.
        if (excess < -LengthEpsilon) return;

        if (!TetherBody.Pair(world, aVessel, bVessel, anchorFrame.ToWorld(aWorld),
                bVessel.State.Position + bOffset, axis, out var first, out var second))
        {
            return;
        }
        var firstOffset = first.OffsetFromCenter(aVessel, aOffset);
        var secondOffset = second.OffsetFromCenter(bVessel, bOffset);
        var firstPoint = first.PointVelocity(firstOffset);
        var secondReference = ReferenceFrame.Velocity(second.PointVelocity(secondOffset),
            bVessel.PrimaryBody, aVessel.PrimaryBody, world.EvalTime, world.BodyMotion);
        // A positive value means the anchors are moving apart. Paying-out cable speed is
        // subtracted: separating at 3 m/s with 1 m/s of cable out leaves 2 m/s to stop.
        var closingSpeed = (secondReference - firstPoint).Dot(axis)
            - Math.Max(0, pair.CableSpeedMetresPerSecond);
        // A taut rope whose anchors are not separating needs nothing this sweep.
        if (excess <= LengthEpsilon && closingSpeed <= 0) return;
        // Both vessels are woken, and their warp suspension, rails and hazard point are cleared,
        // so they go back to full simulation.
        SleepResolver.WakeFromContact(aVessel);
        SleepResolver.WakeFromContact(bVessel);
        aVessel.SuspendedByWarp = false;
        bVessel.SuspendedByWarp = false;
        aVessel.Rails = null;
        bVessel.Rails = null;
        aVessel.HazardPoint = null;
        bVessel.HazardPoint = null;

        var firstMass = first.InverseMassAlong(axis);
        var secondMass = second.InverseMassAlong(axis);
        var firstInertia = first.InverseInertia;
        var secondInertia = second.InverseInertia;
        var firstLeverArm = firstOffset.Cross(axis);
        var secondLeverArm = secondOffset.Cross(axis);
        // The effective inverse mass along the rope is each body's linear term plus (r × axis)²
        // times its inverse inertia.
        var angularMass = firstLeverArm * firstLeverArm * firstInertia +
            secondLeverArm * secondLeverArm * secondInertia;
        var inverseMass = firstMass + secondMass + angularMass;
        if (inverseMass > 1e-12)
        {
            // This impulse cancels the closing speed exactly along the axis.
            var desired = closingSpeed > 0 ? closingSpeed / inverseMass : 0;
            if (applySpring)
            {
                // Optional spring: missing or non-positive stiffness and damping contribute
                // nothing; the impulse is capped by the tension and closing-speed limits.
                var stiffness = Math.Max(0, pair.Stiffness ?? 0);
                var damping = Math.Max(0, pair.Damping ?? 0);
                // Example: stiffness 1000 N/m, excess 0.2 m, no damping and a 0.02 s tick give 200
                // N × 0.02 = 4 N·s. That is then capped at 50 m/s worth of impulse, and the larger
                // of this and the velocity impulse is used.
                var tension = Math.Min(stiffness * Math.Max(excess, 0) +
                    damping * Math.Max(closingSpeed, 0), MaxTensionNewtons) * tickDt;
                tension = Math.Min(tension, MaxSpringClosingSpeedMetresPerSec / inverseMass);
                desired = Math.Max(desired, tension);
            }
            if (desired > 0)
            {
                // Impulse divided by the tick gives force in newtons, which is added to the pair
                // and to both vessels.
                var acceleration = desired / tickDt;
                pair.TensionNewtons += acceleration;
                aVessel.State.LastRopeTensionNewtons += acceleration;
                bVessel.State.LastRopeTensionNewtons += acceleration;
                var impulse = axis * desired;
                first.Impulse(impulse, firstOffset, 0);
                second.Impulse(-impulse, secondOffset, 0);
            }
        }

        // Positional correction of the excess length, split by inverse mass along the axis.
        if (excess <= LengthEpsilon) return;
        // The length correction is split by linear inverse mass only. Inverse masses 0.01 and
        // 0.00333 move A 75% and B 25% of the excess toward each other.
        var aggregateMass = firstMass + secondMass;
        if (aggregateMass <= 1e-12) return;
        var correction = axis * excess;
        first.Translate(correction * (firstMass / aggregateMass));
        second.Translate(-correction * (secondMass / aggregateMass));
    }

    /// <summary>
    /// In a world frame the plain position is converted. Otherwise the precise position is
    /// converted and then localised.
    /// </summary>
    internal static Vec2D PositionIn(
        in LocalFrame frame, WorldState world, Vessel vessel, CelestialBody primary)
    {
        return frame.IsWorld
            ? ReferenceFrame.Position(vessel.State.Position, vessel.PrimaryBody, primary,
                world.EvalTime, world.BodyMotion)
            : frame.Position(ReferenceFrame.PrecisePosition(
                vessel.State.PrecisePosition, vessel.PrimaryBody, primary,
                world.EvalTime, world.BodyMotion));
    }

    private static bool HasEndpoint(Vessel vessel, RopePair pair)
    {
        var instanceId = pair.VesselIdA == vessel.Id ? pair.PartInstanceIdA : pair.PartInstanceIdB;
        // A vessel without a blueprint counts as having any endpoint.
        return vessel.Blueprint == null || vessel.Blueprint.ByInstanceId(instanceId) != null;
    }

    internal static bool TryAnchorOffset(Vessel vessel, string partInstanceId, Vec2D anchor,
        out Vec2D offset)
    {
        // The anchor's Y is negated, moved through the part pose when a blueprint exists, and then
        // rotated by the vessel angle. This fails when the part or its catalog entry cannot be
        // found.
        var red = new Vec2D(anchor.X, -anchor.Y);
        var blueprint = vessel.Blueprint;
        if (blueprint != null)
        {
            var gridPart = blueprint.ByInstanceId(partInstanceId);
            var part = gridPart == null ? null : PartCatalog.Resolve(gridPart);
            if (gridPart == null || part == null)
            {
                offset = Vec2D.Zero;
                return false;
            }
            red = VesselPoseSnapshot.For(vessel).TransformBodyPoint(partInstanceId, red);
        }

        // Rotate into the vessel's current orientation.
        var cos = Math.Cos(vessel.State.Angle);
        var sin = Math.Sin(vessel.State.Angle);
        offset = red.Rotated(cos, sin);
        return true;
    }

    internal static Vec2D VelocityAtOffset(Vessel vessel, Vec2D offset, Vec2D centreVelocity)
    {
        var angularVelocity = vessel.State.AngularVelocity;
        // Velocity of the anchor is the centre velocity plus the spin velocity of the offset.
        return centreVelocity + Vec2D.SpinVelocity(angularVelocity, offset);
    }

    internal static double InverseMass(Vessel vessel)
    {
        // A terrain-anchored vessel gets zero inverse mass, as does one with a tiny or non-finite
        // mass, so impulses and corrections leave it in place.
        if (IsTerrainAnchored(vessel)) return 0;
        var mass = VesselFuel.LiveMass(vessel);
        return mass > 1e-9 && double.IsFinite(mass) ? 1.0 / mass : 0;
    }

    internal static double InverseInertia(Vessel vessel)
    {
        if (IsTerrainAnchored(vessel)) return 0;
        var inertia = MomentOfInertia(vessel);
        return inertia > 1e-9 && double.IsFinite(inertia) ? 1.0 / inertia : 0;
    }

    internal static double MomentOfInertia(Vessel vessel)
    {
        // Without runtime physics, fall back to the moment of a solid rectangle of the vessel's size.
        var inertia = vessel.Physics != null
            ? VesselRuntimePhysics.Of(vessel).MomentOfInertia
            : VesselFuel.LiveMass(vessel) * (vessel.Width * vessel.Width + vessel.Height * vessel.Height) / 12.0;
        return inertia > 1e-9 && double.IsFinite(inertia) ? inertia : 0;
    }

    internal static bool IsTerrainAnchored(Vessel vessel)
    {
        // Also true when a terrain grabber on the current primary body still has its part.
        if (vessel.Anchored) return true;
        foreach (var anchor in vessel.State.GrabberAnchors.Values)
        {
            if (anchor.Kind != GrabberAnchorKind.Terrain ||
                anchor.BodyId != vessel.PrimaryBody.Id) continue;
            // A terrain anchor whose grabber part is gone does not pin the vessel.
            if (vessel.Blueprint?.ByInstanceId(anchor.PartInstanceId) == null) continue;
            return true;
        }
        return false;
    }
}
