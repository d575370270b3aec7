namespace GarleZa.Core.Orbit;

using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

/// <summary>
/// Plans a speed change at periapsis of the assist body's flyby so that the departure reaches the final
/// target. Candidate burnout speeds along the current velocity are scored with the patched-conics walk,
/// first with a coarse sweep and then with a few narrower refinement sweeps around the cheapest one.
/// Because it is bounded sampling, not iteration to a tolerance, it always terminates; if no candidate
/// reaches the target, no plan is returned.
/// </summary>
public static class GravityAssistPeriapsisPlanner
{
    private const int CoarseSamples = 96;
    private const int RefinePasses = 4;
    private const int RefineSamples = 24;
    private const double MinimumLeadSeconds = 0.5;
    private const double SearchHalfRangeSpeedFraction = 0.5;
    private const double FullScaleMinimumHalfRangeMetersPerSecond = 2000.0;

    /// <summary>
    /// Whether coasting on this state reaches the final target, using the same patched-conics walk
    /// that the planner scores its candidates with.
    /// </summary>
    public static bool ReachesFinalTarget(Vec2D position, Vec2D velocity, CelestialBody assist,
        CelestialBody finalTarget,
        double evalTime, IReadOnlyList<CelestialBody> bodies, GravityParameters gravity = default, CelestialBody? requiredIntermediate = null) =>
        PatchedConicsChain.Walk(position, velocity, assist, evalTime, finalTarget,
            CelestialBodyHierarchy.CatalogAncestorsOf(bodies, assist, finalTarget, requiredIntermediate), gravity: gravity).ReachedTarget;

    public static TransferSolution? Plan(Vec2D position, Vec2D velocity, CelestialBody assist, CelestialBody finalTarget,
        double evalTime, IReadOnlyList<CelestialBody> bodies, GravityAssistProposal proposal, GravityParameters gravity = default)
    {
        // The proposal must name these same bodies, and its assist leg must orbit the assist body.
        if (proposal.AssistBodyId != assist.Id || proposal.FinalBodyId != finalTarget.Id ||
            proposal.AssistLeg?.Primary != assist)
            return null;

        var mu = gravity.Mu(assist);
        var current = OrbitSolver.FromStateVector(position, velocity, mu);
        // An elliptic orbit must reach beyond the sphere of influence. The negated comparison also
        // rejects a NaN apoapsis.
        if (current is null || !current.IsDrawable || (current.IsElliptic && !(current.ApoapsisRadius > assist.SoiRadius)))
            return null;
        // True anomaly 0 is periapsis. The burn must lie at least half a second ahead.
        var thetaToBurn = OrbitSolver.TimeForwardFromTheta(current, current.TrueAnomalyAtEpoch, 0);
        if (!double.IsFinite(thetaToBurn) || thetaToBurn < MinimumLeadSeconds)
            return null;

        var currentExit = PatchedConicsPredictor.PredictExit(current, assist, evalTime, gravity);
        // The burn must come before the predicted exit from the assist body. With no predicted
        // exit, any periapsis time is allowed.
        if (currentExit is not null && evalTime + thetaToBurn >= currentExit.ExitEvalTime)
            return null;

        var burnTime = evalTime + thetaToBurn;
        var burnState = OrbitSolver.StateAtTime(current, thetaToBurn);
        var radius = burnState.Position.Length;
        var preSpeed = burnState.Velocity.Length;
        if (radius < assist.MinSafeManeuverRadius || preSpeed <= 1e-6)
            return null;

        // The search half-width is half the current speed, but never less than the scaled floor.
        var halfRange = Math.Max(preSpeed * SearchHalfRangeSpeedFraction,
            FullScaleMinimumHalfRangeMetersPerSecond * assist.SystemScale.OrbitalSpeedFactor);
        // Speeds are clamped at zero, since a burnout speed cannot be negative.
        var low = Math.Max(0.0, preSpeed - halfRange);
        var high = preSpeed + halfRange;
        var relevantBodies = CelestialBodyHierarchy.CatalogAncestorsOf(bodies, assist, finalTarget);

        // The unchanged speed seeds the search, so a sampled speed wins only if it costs strictly
        // less than coasting. On ties, the earlier sample is kept.
        var best = Evaluate(preSpeed);
        double step = 0;
        SearchRange(CoarseSamples);
        for (var pass = 0; pass < RefinePasses; pass++)
        {
            // Each refinement pass searches plus or minus one step of the previous sweep around
            // the cheapest speed. With low 0, high 3000 and 96 coarse samples, the step is 31.25,
            // so the next window spans 62.5 and steps about 2.6.
            var b = best;
            low = Math.Max(0.0, b.BurnoutSpeed - step);
            high = b.BurnoutSpeed + step;
            SearchRange(RefineSamples);
        }
        if (!best.ReachedTarget)
            return null;

        // A best speed within 0.2 of the current one counts as no useful burn, so no plan is
        // returned.
        if (Math.Abs(best.BurnoutSpeed - preSpeed) < 0.2)
            return null;

        // Scaling keeps the velocity's direction, so the burn is only prograde or retrograde. The
        // guard against a tiny pre-burn speed keeps this division sound.
        var burnoutVelocity = burnState.Velocity * (best.BurnoutSpeed / preSpeed);
        var departure = OrbitSolver.FromStateVector(burnState.Position, burnoutVelocity, mu);
        if (departure is null)
            return null;
        var objective = CourseCorrectionPlanner.EscapeObjective(departure, best.BurnoutSpeed, radius, mu);

        // Walk the chosen departure again, keeping its legs, so the transfer orbit can be taken from the
        // leg that carries the craft to the encounter.
        var encounterLegs = new List<PatchedConicsChain.WalkLeg>();
        PatchedConicsChain.Walk(burnState.Position, burnoutVelocity, assist, burnTime, finalTarget,
            relevantBodies, encounterLegs, gravity: gravity);
        var (proxyParent, transferTrueAnomaly) = CourseCorrectionPlanner.ParentLeg(encounterLegs, assist, best.EncounterTime);

        return new TransferSolution
        {
            Gravity = gravity,
            TargetBodyId = assist.Id,
            SharedParentId = assist.Id,
            Kind = TransferKind.Predicted,
            PredictedOrbit = current,
            ManeuverProtectionSeconds = ManeuverProtectionWindow.ForOrbit(current),
            BodyIntercept = new BodyInterceptPrediction
            {
                BurnTime = burnTime,
                BurnPosition = burnState.Position,
                EncounterTime = best.EncounterTime,
                EncounterPosition = Vec2D.Zero,
                TargetPosition = finalTarget.PositionAtTime(best.EncounterTime),
                MissDistance = 0,
                InSoi = true,
                BurnDeltaV = best.BurnoutSpeed - preSpeed,
                ProxyBodyId = proxyParent is null ? null : assist.Id,
                // When a parent leg is found, its orbit and arrival anomaly describe the transfer;
                // otherwise the departure orbit itself is used.
                TransferOrbit = proxyParent ?? departure,
                TransferArrivalTrueAnomaly = proxyParent is null ? departure.TrueAnomalyAtEpoch : transferTrueAnomaly,
                Objective = objective,
                IsCourseCorrection = true
            }
        };

        // Scores one burnout speed by walking the patched-conics chain from the burn point; the cost is
        // the arrival cost including the burn's speed change.
        Candidate Evaluate(double burnoutSpeed)
        {
            var burnoutVelocity = burnState.Velocity * (burnoutSpeed / preSpeed);
            var result = PatchedConicsChain.Walk(burnState.Position, burnoutVelocity, assist, burnTime, finalTarget,
                relevantBodies, gravity: gravity);
            return new Candidate(burnoutSpeed, result.ReachedTarget,
                TransferPlanner.ArrivalCost(result, finalTarget, Math.Abs(burnoutSpeed - preSpeed)), result.ClosestApproachEvalTime);
        }

        void SearchRange(int samples)
        {
            step = (high - low) / samples;
            // Using <= samples evaluates samples + 1 points, so both ends of the range are
            // included.
            for (var i = 0; i <= samples; i++)
            {
                var candidate = Evaluate(low + (step * i));
                if (candidate.Cost < best.Cost)
                    best = candidate;
            }
        }
    }

    private readonly record struct Candidate(double BurnoutSpeed, bool ReachedTarget, double Cost, double EncounterTime);
}
