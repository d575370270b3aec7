using System;
using GarleZa.Core;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Hud;

using GarleZa.Core.Orbit;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;



/// <summary>Samples the target's state relative to the vessel. When the planner has a pass for the
/// target it is preferred over the sampler's own closest-approach search.</summary>
public sealed class RendezvousSummarySampler
{
    /// <summary>Calls between recomputations of the own pass while either vessel flies off rails.</summary>
    public const int OffRailsRefreshCalls = 10;

    private string _targetId;
    private RailsState _ownRails;
    private RailsState _targetRails;
    private long _call;
    /// <summary>
    /// Half of MinValue keeps _call - _builtCall from overflowing. After a Reset the difference is
    /// always far above OffRailsRefreshCalls.
    /// </summary>
    private long _builtCall = long.MinValue / 2;
    private bool _hasPass;
    private double _passTime;
    private double _passDistance;
    private double _passSpeed;

    /// <summary>How many times the own pass was recomputed.</summary>
    public long PassComputeCount { get; private set; }

    /// <summary>
    /// Clearing the target id makes the next own-pass lookup recompute, even for the same target.
    /// </summary>
    public void Reset() { _targetId = null; _builtCall = long.MinValue / 2; }

    public RendezvousSummary Sample(WorldState world, Vessel vessel, Vessel target)
    {
        var summary = new RendezvousSummary
        {
            Distance = double.NaN,
            RangeRate = double.NaN,
            RelativeSpeed = double.NaN,
            ClosestApproachDistance = double.NaN,
            TimeToClosestApproach = double.NaN,
            ClosestApproachEvalTime = double.NaN,
            RelativeSpeedAtClosestApproach = double.NaN,
            PhaseAngle = double.NaN,
        };

        if (target == null || !ProgramTargeting.TryRelative(world, vessel, target.Id, null, null,
                out var rel, out var relv, out _))
        {
            return summary;
        }

        // The phase angle is only meaningful when both objects orbit the same body.
        summary.HasTarget = true;
        double distance = rel.Length;
        summary.Distance = distance;
        summary.RelativeSpeed = relv.Length;
        // Positive when opening: relv is the vessel's velocity less the target's. For example, rel
        // (100, 0) and relv (-5, 0) give 5. Near zero distance the direction is undefined, so this
        // reports 0.
        summary.RangeRate = distance > 1e-9 ? -rel.Dot(relv) / distance : 0.0;
        if (vessel.PrimaryBody == target.PrimaryBody)
        {
            summary.PhaseAngle = PhaseAngle(vessel.State.Position, vessel.State.Velocity,
                target.State.Position);
        }

        double now = world.EvalTime;
        var pass = PlannerPass(world, target.Id, now);
        if (pass != null)
        {
            summary.HasClosestApproach = true;
            summary.ClosestApproachEvalTime = pass.EncounterTime;
            summary.TimeToClosestApproach = pass.EncounterTime - now;
            summary.ClosestApproachDistance = pass.MinDistance;
            summary.RelativeSpeedAtClosestApproach = pass.RelativeVelocity.Length;
            return summary;
        }

        OwnPass(world, vessel, target, now);
        if (!_hasPass)
        {
            return summary;
        }

        summary.HasClosestApproach = true;
        summary.ClosestApproachEvalTime = _passTime;
        summary.TimeToClosestApproach = _passTime - now;
        summary.ClosestApproachDistance = _passDistance;
        summary.RelativeSpeedAtClosestApproach = _passSpeed;
        return summary;
    }

    /// <summary>Angle from the vessel to the target around the primary, wrapped to [-π, π] and signed
    /// along the vessel's direction of motion; NaN when either position is at the origin.</summary>
    public static double PhaseAngle(Vec2D position, Vec2D velocity, Vec2D target)
    {
        if (position.LengthSquared <= 0 || target.LengthSquared <= 0)
        {
            return double.NaN;
        }

        double angle = Math.Atan2(target.Y, target.X) - Math.Atan2(position.Y, position.X);
        // A negative z of position × velocity means clockwise motion.
        if (position.X * velocity.Y - position.Y * velocity.X < 0)
        {
            // Clockwise motion: measure the angle in the direction of travel.
            angle = -angle;
        }

        return Angles.WrapPi(angle);
    }

    private static RendezvousPass PlannerPass(WorldState world, string targetId, double now)
    {
        var transfer = world.Transfer;
        var passes = transfer?.RendezvousPasses;
        if (transfer == null || transfer.TargetVesselId != targetId || passes == null)
        {
            return null;
        }

        // Returns the first pass in list order that is still ahead of now. Passes already flown
        // are skipped.
        for (int i = 0; i < passes.Count; i++)
        {
            if (passes[i].EncounterTime > now)
            {
                return passes[i];
            }
        }

        return null;
    }

    private void OwnPass(WorldState world, Vessel vessel, Vessel target, double now)
    {
        _call++;
        var ownRails = vessel.Rails;
        var targetRails = target.Rails;
        // The cache holds only while both rails objects are unchanged and the cached pass is still
        // ahead. A cached "no pass" also holds, so on rails a failed search is not retried until a
        // rails object or the target changes.
        bool current = target.Id == _targetId && ownRails != null && ownRails == _ownRails &&
            targetRails != null && targetRails == _targetRails && (!_hasPass || _passTime > now);
        if (!current && target.Id == _targetId)
        {
            if (ownRails == null || targetRails == null)
            {
                // Off rails: keep the last pass for a few calls instead of recomputing every time.
                if (_call - _builtCall < OffRailsRefreshCalls && (!_hasPass || _passTime > now))
                {
                    current = true;
                }
            }
        }

        if (current)
        {
            return;
        }

        _targetId = target.Id;
        _ownRails = ownRails;
        _targetRails = targetRails;
        _builtCall = _call;
        PassComputeCount++;
        // Cleared before the early returns, so any failed search below reports no closest
        // approach. That failure still counts as a compute and starts the off-rails hold.
        _hasPass = false;

        // Each object's orbit is fitted from its present state; the search window is the slower
        // period, so only the next pass is found.
        if (vessel.PrimaryBody != target.PrimaryBody || world.Galaxy.IsInterstellar(vessel.Id) ||
            world.Galaxy.IsInterstellar(target.Id))
        {
            return;
        }

        double mu = world.EffectiveMu(vessel.PrimaryBody);
        var own = OrbitSolver.FromStateVector(vessel.State.Position, vessel.State.Velocity, mu);
        var tgt = OrbitSolver.FromStateVector(target.State.Position, target.State.Velocity, mu);
        if (own == null || !own.IsElliptic || tgt == null || !tgt.IsElliptic)
        {
            return;
        }

        double window = Math.Max(own.Period, tgt.Period);
        if (!(window > 0) || !double.IsFinite(window))
        {
            return;
        }

        // Asks for at most one pass, starting now for both orbits.
        var passes = RendezvousPredictor.UpcomingPasses(own, now, tgt, now, now, window, 1);
        if (passes.Count == 0)
        {
            return;
        }

        _hasPass = true;
        _passTime = passes[0].EncounterTime;
        _passDistance = passes[0].MinDistance;
        _passSpeed = passes[0].RelativeVelocity.Length;
    }
}
