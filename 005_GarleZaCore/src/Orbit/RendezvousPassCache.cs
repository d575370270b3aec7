/*
 * Holds the inputs of the last rendezvous pass search and tests whether a new request can reuse
 * them. It also plans a one-burn phasing rendezvous for near-circular orbits of almost the same
 * size. Matches checks three things: the primary's definition identity by reference, that
 * evaluation has not gone back before LastEvaluatedAt, and that each stored orbit propagates to
 * the new epoch state within tolerance. Plan turns the angle between the two bodies into candidate
 * durations and builds a transfer orbit for each. Among the transfers that land within 2500 m of
 * the target, it keeps the one with the smallest burn.
 */
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Orbit;

/// <summary>
/// Inputs of the last rendezvous pass search. Valid while the primary body's definition is
/// unchanged, evaluation has not gone back before <see cref="LastEvaluatedAt"/>, and both orbits
/// still propagate to the same states within tolerance.
/// </summary>
internal readonly record struct RendezvousPassCache
{
    /// <summary>
    /// Typed object, so the == in Matches compares by reference against the primary's
    /// DefinitionIdentity.
    /// </summary>
    private readonly object _primaryDefinition;

    public KeplerianElements VesselOrbit { get; }
    public double VesselEpoch { get; }
    public KeplerianElements TargetOrbit { get; }
    public double TargetEpoch { get; }
    public double LastEvaluatedAt { get; init; }

    public RendezvousPassCache(CelestialBody primary, KeplerianElements vesselOrbit, double vesselEpoch,
        KeplerianElements targetOrbit, double targetEpoch, double lastEvaluatedAt)
    {
        _primaryDefinition = primary.DefinitionIdentity;
        VesselOrbit = vesselOrbit;
        VesselEpoch = vesselEpoch;
        TargetOrbit = targetOrbit;
        TargetEpoch = targetEpoch;
        LastEvaluatedAt = lastEvaluatedAt;
    }

    internal object CheckpointPrimaryDefinition => _primaryDefinition;

    // Tiny enough to reject deliberate orbit or primary changes, but large enough to ignore rounding
    // from propagating the same epoch state through exact elapsed-time arithmetic.
    private const double RelativeStateTolerance = 1e-6;
    private const double MinimumPositionTolerance = 1e-6;
    private const double MinimumVelocityTolerance = 1e-9;

    /// <summary>
    /// Only the vessel epoch is checked against LastEvaluatedAt; the target epoch is covered only
    /// by the state comparison.
    /// </summary>
    public bool Matches(CelestialBody primary, KeplerianElements vesselOrbit, double vesselEpoch,
        KeplerianElements targetOrbit, double targetEpoch)
        => _primaryDefinition == primary.DefinitionIdentity
        && vesselEpoch >= LastEvaluatedAt
        && OrbitMatches(VesselOrbit, VesselEpoch, vesselOrbit, vesselEpoch)
        && OrbitMatches(TargetOrbit, TargetEpoch, targetOrbit, targetEpoch);

    /// <summary>
    /// Propagates the stored orbit to the new epoch and compares the result with the new orbit's
    /// epoch state, which falls back to propagating that orbit by zero seconds. Each tolerance is
    /// the larger of its floor and one millionth of the state's magnitude; e.g. a 7e6 m radius
    /// allows 7 m.
    /// </summary>
    private static bool OrbitMatches(KeplerianElements previous, double previousEpoch,
        KeplerianElements current, double currentEpoch)
    {
        if (previous.Mu != current.Mu || previous.Prograde != current.Prograde) return false;
        var predicted = OrbitSolver.StateAtTime(previous, currentEpoch - previousEpoch);
        var exactCurrent = current.EpochState ?? OrbitSolver.StateAtTime(current, 0);
        double positionTolerance = Math.Max(
            MinimumPositionTolerance, exactCurrent.Position.Length * RelativeStateTolerance);
        double velocityTolerance = Math.Max(
            MinimumVelocityTolerance, exactCurrent.Velocity.Length * RelativeStateTolerance);
        return (predicted.Position - exactCurrent.Position).LengthSquared
               <= positionTolerance * positionTolerance
            && (predicted.Velocity - exactCurrent.Velocity).LengthSquared
               <= velocityTolerance * velocityTolerance;
    }
}

/// <summary>
/// Closed-form phasing for two bodies on near-circular coplanar orbits of about the same size: one
/// burn along the current velocity puts the chaser on a phasing orbit that meets the target after a
/// whole number of its own revolutions.
/// </summary>
internal static class RendezvousPhasingPlanner
{
    internal static BodyInterceptPrediction? Plan(
        KeplerianElements chaser,
        double chaserEpoch,
        KeplerianElements target,
        double targetEpoch,
        CelestialBody primary,
        double burnTime)
    {
        // Only nearly circular orbits moving in the same sense, whose semi-major axes differ by at
        // most 1e-5 relative, qualify; anything else returns null.
        if (!chaser.IsElliptic || !target.IsElliptic || chaser.Prograde != target.Prograde
            || chaser.Eccentricity > 1e-6
            || target.Eccentricity > 1e-6
            || Math.Abs(chaser.SemiMajorAxis - target.SemiMajorAxis)
                > chaser.SemiMajorAxis * 1e-5)
        {
            return null;
        }

        var here = OrbitSolver.StateAtTime(chaser, burnTime - chaserEpoch);
        var targetState = OrbitSolver.StateAtTime(target, burnTime - targetEpoch);
        var position = here.Position;
        // Signed angle from the chaser's position to the target's, negated when not prograde so
        // that its sign follows the orbits' sense of motion.
        double angle = Math.Atan2(position.Cross(targetState.Position), position.Dot(targetState.Position))
            * (chaser.Prograde ? 1 : -1);
        BodyInterceptPrediction? best = null;
        for (int firstPeriods = 1; firstPeriods <= 6; ++firstPeriods)
        for (int wrap = -1; wrap <= 1; ++wrap)
        {
            // The chaser returns to the burn point after firstPeriods revolutions, and the target
            // must reach that point at the same moment. Example: an angle of π/2 with one period
            // and no wrap gives 0.75 target periods.
            double duration = (firstPeriods + wrap - angle / Math.Tau) * target.Period;
            if (duration <= 0) continue;
            double transferPeriod = duration / firstPeriods;
            double transferA = Math.Cbrt(
                chaser.Mu * Math.Pow(transferPeriod / Math.Tau, 2));
            // The burn point becomes an apsis of the transfer, so the opposite apsis is 2a minus
            // the current radius. That apsis must lie above the safe manoeuvre radius and inside
            // the SOI.
            double apoapsis = 2 * transferA - position.Length;
            if (!(apoapsis >= primary.MinSafeManeuverRadius) || Math.Max(apoapsis, position.Length) >= primary.SoiRadius) continue;

            // Vis-viva, mu(2/r − 1/a), which gives the squared speed rather than an energy.
            double specificEnergy = chaser.Mu * (2 / position.Length - 1 / transferA);
            if (specificEnergy <= 0) continue;
            double speed = Math.Sqrt(specificEnergy);
            // The burn is along the current velocity only, so the change is a scalar speed
            // difference.
            var transfer = OrbitSolver.FromStateVector(position, here.Velocity.Normalized() * speed, chaser.Mu);
            if (transfer is null || !transfer.IsElliptic) continue;

            var arrival = OrbitSolver.StateAtTime(transfer, duration);
            var targetArrival = OrbitSolver.StateAtTime(target, burnTime + duration - targetEpoch);
            double miss = (arrival.Position - targetArrival.Position).Length;
            if (!double.IsFinite(miss)) continue;

            // Keep only plans that actually meet the target, and among those the smallest burn.
            if (miss > 2500.0)
            {
                continue;
            }
            double burn = speed - here.Velocity.Length;
            if (best is not null && Math.Abs(burn) >= Math.Abs(best.BurnDeltaV!.Value)) continue;

            best = new BodyInterceptPrediction
            {
                BurnTime = burnTime,
                BurnPosition = position,
                BurnDeltaV = burn,
                EncounterTime = burnTime + duration,
                EncounterPosition = arrival.Position,
                TargetPosition = targetArrival.Position,
                MissDistance = miss,
                InSoi = true,
                TransferOrbit = transfer,
                TransferArrivalTrueAnomaly = transfer.TrueAnomalyAtEpoch,
                Objective = BurnObjective.ApsisRadius(apoapsis)
            };
        }

        return best;
    }
}
