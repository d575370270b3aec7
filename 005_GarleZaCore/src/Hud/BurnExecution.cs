using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Hud;

/// <summary>
/// Node execution progress for the flight HUD's burn readout: how much of a
/// manual node's planned delta-v the burn still owes. Remaining-v is
/// simulated truth — the plan minus the delta-v the vehicle has actually
/// accumulated toward the node's propagated velocity — never a burn
/// timer, so it falls through zero as the pilot overshoots the target.
/// </summary>
public static class BurnExecution
{
    /// <summary>The remaining plan for one manual node: the vector still to
    /// burn and its signed magnitude along the plan (positive while under
    /// the target, negative after an overshoot). Returns false for the
    /// degenerate cases a caller must treat as "no readout": a zero plan,
    /// or a non-finite propagated trajectory.</summary>
    /// <param name="nowEvalTime">The time at which the remaining vector is
    /// evaluated; callers should pass the world clock, so the consumption
    /// term tracks what the vehicle has done so far.</param>
    public static bool TryNodeRemaining(
        Vec2D position,
        Vec2D velocity,
        double mu,
        double nowEvalTime,
        ManeuverNode node,
        out Vec2D remaining,
        out double alongPlan)
    {
        remaining = Vec2D.Zero;
        alongPlan = double.NaN;

        var plan = ManualManeuverNode.DeltaV(node);
        var planMagnitude = plan.Length;
        // The negated comparison also rejects a NaN length, not just zero.
        if (!(planMagnitude > 0.0))
        {
            return false;
        }

        // Carries the unburned node state from its execution time to now. The time argument is
        // negative before the node, so the vehicle is compared with where the reference trajectory
        // would be at this moment.
        var atNode = OrbitSolver.PropagateUniversal(
            node.PositionAtNode,
            node.VelocityAtNode,
            mu,
            nowEvalTime - node.ExecutionTime);
        if (atNode is not { } nodeState)
        {
            return false;
        }

        // What the vehicle has accumulated toward the node's target.
        var consumed = velocity - nodeState.Velocity;
        // E.g. plan (100, 0) and consumed (30, 0) leave (70, 0) with alongPlan 70. Consumed (120,
        // 0) leaves alongPlan -20.
        remaining = plan - consumed;
        alongPlan = remaining.Dot(plan) / planMagnitude;
        // Non-finite results report false even though remaining has already been assigned.
        return double.IsFinite(alongPlan);
    }

    /// <summary>The active vehicle's node readout, from world truth: the
    /// remaining vector and the signed along-plan magnitude (positive
    /// while the burn still owes delta-v toward the plan). Returns false
    /// when the node belongs to another body, or when the propagation is
    /// degenerate.</summary>
    public static bool TryNodeRemaining(
        WorldState world,
        Vessel vessel,
        ManeuverNode node,
        out Vec2D remaining,
        out double alongPlan)
    {
        remaining = Vec2D.Zero;
        alongPlan = double.NaN;

        // A node on another primary body has a position, velocity and mu that do not match this
        // vessel, so it gets no readout.
        if (node.PrimaryBodyId != vessel.PrimaryBody.Id)
        {
            return false;
        }

        return TryNodeRemaining(
            vessel.State.Position,
            vessel.State.Velocity,
            world.EffectiveMu(vessel.PrimaryBody),
            world.EvalTime,
            node,
            out remaining,
            out alongPlan);
    }
}
