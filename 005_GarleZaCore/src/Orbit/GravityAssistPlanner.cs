using System;
using GarleZa.Core;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
namespace GarleZa.Core.Orbit;

/// <summary>
/// Plans a single flyby of an intermediate body on the way to a final target. The
/// departure burn is searched along the local orbit, each candidate burn is projected
/// through <see cref="PatchedConicsChain">successive conics</see>, and a route is only
/// proposed when it passes the assist body above a safe periapsis, reaches the final
/// target, and saves enough delta-v compared with the direct transfer.
/// </summary>
public static class GravityAssistPlanner
{
    /// <summary>
    /// Minimum saving, as a fraction of the direct transfer's estimated total delta-v,
    /// that an assisted route must achieve. Combined with
    /// <see cref="FullScaleMinimumSavingMetresPerSecond"/>; the larger of the two applies.
    /// </summary>
    public const double MinimumSavingFraction = 0.03;

    /// <summary>
    /// Full-scale absolute minimum saving. It is multiplied by
    /// <see cref="SolarSystemScale.OrbitalSpeedFactor"/> so scaled systems use the same
    /// practical threshold.
    /// </summary>
    public const double FullScaleMinimumSavingMetresPerSecond = 50d;

    private const int MaximumDetailedCandidates = 8;
    private const int DetailedOpportunityCandidates = 2;
    private const int MaximumOpportunityPlans = 8;
    private const int FlybyBracketSteps = 12;
    private const int FlybyBisectSteps = 12;
    /// <summary>
    /// This is a 2% margin above the minimum safe radius. For example, 600 km becomes 612 km.
    /// </summary>
    private const double FlybyPeriapsisMargin = 1.02;
    private const int FlybyRangeSamples = 36;
    private const int FlybyRangeRefineSteps = 12;
    private const int FlybyRefinedBasins = 4;
    private const double FlybyRefineMissLimitSoi = 60d;
    private const double FullScaleMaximumOpportunityHorizonSeconds = 1_262_304_000d; // 40 Julian years.

    private static double SafeFlybyPeriapsis(CelestialBody assist)
        => assist.MinSafeManeuverRadius * FlybyPeriapsisMargin;

    public static GravityAssistProposal? Find(
        Vec2D vesselPosition,
        Vec2D vesselVelocity,
        CelestialBody primary,
        CelestialBody finalTarget,
        double evalTime,
        IReadOnlyList<CelestialBody> bodies,
        TransferSolution directSolution,
        GravityParameters gravity = default,
        CancellationToken cancellationToken = default,
        KeplerianElements? stableLocalOrbit = null,
        double stableLocalOrbitEpoch = 0d,
        GravityAssistSearchBudget? budget = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // One budget covers all candidates. When it runs out, the whole search ends rather than
        // one candidate.
        budget ??= new GravityAssistSearchBudget(8_000);
        var localOrbit = stableLocalOrbit ??
                         OrbitSolver.FromStateVector(vesselPosition, vesselVelocity, gravity.Mu(primary));
        var unassisted = directSolution.BodyIntercept;
        // The direct solution must target the same final body, or the comparison is meaningless.
        if (localOrbit == null || !localOrbit.IsElliptic || unassisted == null ||
            directSolution.TargetBodyId != finalTarget.Id)
            return null;
        // A caller-supplied orbit is given relative to its own epoch; rebase it so that
        // all times below are evaluated on one clock.
        var worldEpoch = stableLocalOrbit != null ? stableLocalOrbitEpoch : evalTime;
        // An orbit built from the current state vector also has its time origin at evalTime, so it
        // is rebased as well. Only epoch 0 needs no rebase.
        var worldOrbit = worldEpoch == 0d
            ? localOrbit
            : RebaseToWorldEpoch(localOrbit, worldEpoch, gravity.Mu(primary));
        if (worldOrbit == null || !worldOrbit.IsElliptic)
            return null;
        var burnTime = unassisted.BurnTime;
        var burnPosition = OrbitSolver.StateAtTime(worldOrbit, burnTime).Position;
        var unassistedDeltaV = unassisted.BurnDeltaV ?? unassisted.Objective.RemainingDeltaV(
                                   burnPosition, OrbitSolver.StateAtTime(worldOrbit, burnTime).Velocity,
                                   gravity.Mu(primary));
        if (unassistedDeltaV is not double unassistedSignedDeltaV || !double.IsFinite(unassistedSignedDeltaV))
            return null;
        var unassistedMagnitude = Math.Abs(unassistedSignedDeltaV);
        var startSpeed = OrbitSolver.StateAtTime(worldOrbit, burnTime).Velocity.Length;
        // The burn is modelled along the velocity: a positive signed delta-v speeds up and a
        // negative one slows down. For example, 2000 m/s with −500 gives 1500, so the velocity is
        // scaled by 0.75. A non-positive end speed would reverse the direction, so it is rejected.
        var endSpeed = startSpeed + unassistedSignedDeltaV;
        // Negated comparisons also reject NaN.
        if (!(unassistedMagnitude > 0d) || !(startSpeed > 0d) || !(endSpeed > 0d))
            return null;

        var unassistedChain = PatchedConicsChain.Walk(
            burnPosition, OrbitSolver.StateAtTime(worldOrbit, burnTime).Velocity * (endSpeed / startSpeed),
            primary, burnTime, finalTarget, bodies, null, gravity);
        cancellationToken.ThrowIfCancellationRequested();
        var cappedEntry = unassistedChain.TargetEntryElements;
        // When the direct chain enters the target SOI, its capture cost comes from that entry.
        // Otherwise it comes from the planner's transfer orbit.
        var unassistedCapture = cappedEntry != null
            ? EstimatedCaptureDeltaV(cappedEntry, finalTarget)
            : EstimatedDirectCaptureDeltaV(unassisted, primary, finalTarget);
        if (!double.IsFinite(unassistedCapture))
            return null;
        var directTotalDeltaV = unassistedMagnitude + unassistedCapture;
        var candidates = CandidateBodies(primary, finalTarget, bodies, cancellationToken);
        GravityAssistProposal? best = null;
        var detailedCandidates = Math.Min(
            MaximumDetailedCandidates,
            candidates.Count);

        // The best-ranked candidates get several departure opportunities, the rest one.
        // Running out of search budget ends the search with the best proposal so far.
        for (var candidate = 0; candidate < detailedCandidates; candidate++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Only the two top-ranked candidates get eight departure opportunities.
            var plans = candidate < DetailedOpportunityCandidates
                ? MaximumOpportunityPlans
                : 1;
            GravityAssistProposal? proposal;
            try
            {
                proposal = SearchCandidate(
                    worldOrbit, primary, finalTarget, candidates[candidate], evalTime,
                    bodies, directTotalDeltaV, plans, gravity, cancellationToken, budget);
            }
            catch (GravityAssistSearchBudget.ExhaustedException)
            {
                // The best proposal found by earlier candidates is still returned.
                break;
            }
            // On equal assisted delta-v, the earlier, higher-ranked candidate is kept.
            if (proposal != null && (best == null || proposal.AssistedDeltaV < best.AssistedDeltaV))
                best = proposal;
        }
        return best;
    }

    /// <summary>
    /// Re-expresses an orbit whose time origin is <paramref name="orbitEpoch"/> as a
    /// conic evaluated from time 0.
    /// </summary>
    private static KeplerianElements RebaseToWorldEpoch(KeplerianElements orbit, double orbitEpoch, double mu)
    {
        // The state at −orbitEpoch in the orbit's own clock is the state at world time 0.
        // Rebuilding from it makes 0 the new time origin.
        var atEpoch = OrbitSolver.StateAtTime(orbit, -orbitEpoch);
        return OrbitSolver.FromStateVector(atEpoch.Position, atEpoch.Velocity, mu);
    }

    /// <summary>
    /// A cheap check whether any body orbiting the common parent of the departure and
    /// the final target lies between their orbits and has enough flyby authority to be
    /// worth a full search.
    /// </summary>
    public static bool HasPlausibleCandidate(
        Vec2D vesselPosition,
        CelestialBody primary,
        CelestialBody finalTarget,
        IReadOnlyList<CelestialBody> bodies)
    {
        if (primary == finalTarget)
            return false;
        var vesselFrame = CelestialBodyHierarchy.LowestCommonAncestor(primary, finalTarget);
        if (vesselFrame == null)
            return false;
        var vesselChild = CelestialBodyHierarchy.ChildBelow(primary, vesselFrame);
        var finalChild = CelestialBodyHierarchy.ChildBelow(finalTarget, vesselFrame);
        // When the primary is itself the common ancestor, the vessel's own radius stands in for
        // the departure orbit.
        var departureRadius = vesselChild?.Orbit?.SemiMajorAxis ??
                              (primary == vesselFrame ? vesselPosition.Length : double.NaN);
        // When the target is the common ancestor, its lower-bound safe radius stands in for the
        // target orbit.
        var targetRadius = finalChild?.Orbit?.SemiMajorAxis ??
                           (finalTarget == vesselFrame ? finalTarget.MinSafeManeuverRadiusLowerBound : double.NaN);
        if (!(departureRadius > 0d) || !(targetRadius > 0d) ||
            !double.IsFinite(departureRadius) || !double.IsFinite(targetRadius))
            return false;
        var bracketLow = Math.Min(departureRadius, targetRadius);
        var bracketHigh = Math.Max(departureRadius, targetRadius);
        // Tolerance of max(1 m, 1e-9 of the outer radius), so a body orbiting exactly at an
        // endpoint radius survives rounding.
        var interceptTolerance = Math.Max(1d, bracketHigh * 1e-9);
        return bodies.Any(assist =>
            assist != primary && assist != finalTarget &&
            assist.Parent == vesselFrame &&
            assist.Orbit != null &&
            !(assist.SoiRadius <= assist.MinSafeManeuverRadiusLowerBound) &&
            assist.Orbit.SemiMajorAxis is var assistRadius &&
            double.IsFinite(assistRadius) &&
            assistRadius >= bracketLow - interceptTolerance &&
            assistRadius <= bracketHigh + interceptTolerance &&
            HasRelevantFlybyAuthority(
                assist, vesselFrame, departureRadius, targetRadius, assistRadius,
                primary.SystemScale));
    }

    /// <summary>
    /// Does <paramref name="assist"/> between the departure and target orbits have
    /// practical flyby authority? The achievable gain is compared against the
    /// full-scale absolute floor (multiplied by the primary's
    /// <see cref="SolarSystemScale.OrbitalSpeedFactor"/>) and against
    /// <see cref="MinimumSavingFraction"/> of the departure excess speed.
    /// </summary>
    private static bool HasRelevantFlybyAuthority(
        CelestialBody assist,
        CelestialBody commonPrimary,
        double departureRadius,
        double targetRadius,
        double assistRadius,
        SolarSystemScale scale)
    {
        var halfAxis = (departureRadius + targetRadius) * 0.5d;
        var commonMu = commonPrimary.Mu;
        // Vis-viva at the assist radius on a transfer ellipse with semi-major axis halfAxis. With
        // μ = 1, radii 100 and 300 and the assist at 150: 2/150 − 1/200 ≈ 0.00833, a speed of
        // about 0.0913 against a circular 0.0816.
        var commonSpeedSquared = commonMu * (2d / assistRadius - 1d / halfAxis);
        if (!(commonSpeedSquared > 0d)) return false;
        var commonSpeed = Math.Sqrt(commonSpeedSquared);
        var assistSpeed = Math.Sqrt(commonMu / assistRadius);
        var baselineSaving = Math.Abs(commonSpeed - assistSpeed);
        if (!(baselineSaving > 0d)) return false;
        // This is the flyby eccentricity 1 + rp·v∞²/μ at the lower-bound periapsis. The largest
        // velocity change is 2·v∞/e. For example, v∞ = 3000 m/s with rp·v∞²/μ = 1 gives e = 2 and
        // 3000 m/s achievable.
        var turnFactor = 1d + assist.MinSafeManeuverRadiusLowerBound * baselineSaving * baselineSaving / assist.Mu;
        var achievable = 2d * baselineSaving / turnFactor;
        var departureVirtual = Math.Sqrt(commonMu * (2d / departureRadius - 1d / halfAxis));
        // This is the transfer's excess over circular speed at the departure radius. The 3% floor
        // is taken of this, and the absolute floor is scaled.
        var exitLag = Math.Abs(departureVirtual - Math.Sqrt(commonMu / departureRadius));
        var floor = Math.Max(FullScaleMinimumSavingMetresPerSecond * scale.OrbitalSpeedFactor,
            exitLag * MinimumSavingFraction);
        return achievable >= floor;
    }

    /// <summary>
    /// All orbiting bodies that could serve as a flyby body, sorted best-first: bodies
    /// sharing a parent with the departure or the final target first, then by flyby
    /// strength, then by id. Ancestors of either endpoint, descendants of the final
    /// target, and bodies whose SOI does not exceed their safe radius are excluded.
    /// </summary>
    internal static List<CelestialBody> CandidateBodies(
        CelestialBody primary,
        CelestialBody finalTarget,
        IReadOnlyList<CelestialBody> bodies,
        CancellationToken cancellationToken = default)
    {
        var candidates = new List<CelestialBody>();
        foreach (var body in bodies)
        {
            if (body.Orbit == null || body.Parent == null || body == primary || body == finalTarget) continue;
            // Bodies the vessel is inside, and moons of the final target, are excluded as flyby
            // bodies.
            if (IsAncestorOf(body, primary) || IsAncestorOf(body, finalTarget) ||
                IsAncestorOf(finalTarget, body)) continue;
            if (body.SoiRadius <= body.MinSafeManeuverRadiusLowerBound) continue;
            if (CelestialBodyHierarchy.LowestCommonAncestor(primary, body) == null ||
                CelestialBodyHierarchy.LowestCommonAncestor(body, finalTarget) == null) continue;
            cancellationToken.ThrowIfCancellationRequested();
            // A body whose safe flyby radius is outside its own SOI can never be passed safely.
            if (body.SoiRadius <= body.MinSafeManeuverRadius) continue;
            candidates.Add(body);
        }
        // Sorting is descending by priority, with ordinal id as the tie-break, so the order does
        // not depend on the input list order.
        candidates.Sort((a, b) =>
        {
            var byPriority = CandidatePriority(b, primary, finalTarget).CompareTo(
                CandidatePriority(a, primary, finalTarget));
            return byPriority == 0
                ? string.CompareOrdinal(a.Id, b.Id)
                : byPriority;
        });
        return candidates;
    }

    /// <summary>
    /// Searches up to <paramref name="opportunityPlans"/> departure opportunities for a
    /// flyby of <paramref name="assist"/>, re-evaluates the best one with the full body
    /// list, and turns it into a proposal when it is safe and saves enough delta-v.
    /// </summary>
    private static GravityAssistProposal? SearchCandidate(
        KeplerianElements localOrbit,
        CelestialBody primary,
        CelestialBody finalTarget,
        CelestialBody assist,
        double evalTime,
        IReadOnlyList<CelestialBody> bodies,
        double directTotalDeltaV,
        int opportunityPlans,
        GravityParameters gravity,
        CancellationToken cancellationToken,
        GravityAssistSearchBudget budget)
    {
        SearchResult? best = null;
        // The search runs against only these three bodies and their catalogue ancestors. The
        // winner is re-evaluated against the full list below.
        var searchBodies = CelestialBodyHierarchy.CatalogAncestorsOf(bodies, [primary, assist, finalTarget]);
        var search = new SearchContext(localOrbit, primary, assist, finalTarget, searchBodies, gravity, cancellationToken, budget);
        // The 40-year full-scale horizon shrinks with the speed factor. A factor of 10 gives 4
        // years.
        var horizon = FullScaleMaximumOpportunityHorizonSeconds / primary.SystemScale.OrbitalSpeedFactor;
        var interval = OpportunityInterval(localOrbit, primary, assist);
        // Without a synodic period there is no spacing between opportunities, so only one is
        // searched.
        if (interval is null)
            opportunityPlans = 1;
        // Start at the beginning of the current orbit period, then advance by half an
        // opportunity interval after each planned departure. A departure that did not
        // move forward by at least a quarter orbit is not searched again.
        var opportunityAnchor = Math.Floor(evalTime / localOrbit.Period) * localOrbit.Period;
        var nominalDepartureTime = double.NaN;
        for (var opportunity = 0; opportunity < opportunityPlans; opportunity++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            budget.Spend();
            var orbitNow = OrbitSolver.StateAtTime(localOrbit, opportunityAnchor);
            var detailedPair = TransferPlanner.Plan(
                orbitNow.Position, orbitNow.Velocity, primary, NavTarget.Body(assist),
                opportunityAnchor, searchBodies, gravity: gravity, cancellationToken: cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            var entry = detailedPair.BodyIntercept;
            if (entry == null || !double.IsFinite(entry.BurnTime) || entry.BurnTime - evalTime > horizon)
                break;
            // The planner returned about the same departure again, so the search jumps forward
            // from the last nominal departure instead.
            if (double.IsFinite(nominalDepartureTime) && entry.BurnTime <= nominalDepartureTime + localOrbit.Period * 0.25d)
                opportunityAnchor = nominalDepartureTime + (interval ?? localOrbit.Period) * 0.5d;
            else
            {
                nominalDepartureTime = entry.BurnTime;
                opportunityAnchor = entry.BurnTime + (interval ?? localOrbit.Period) * 0.5d;
                // Search around the departure burn that targets the assist body directly.
                var phaseOrbit = OrbitSolver.StateAtTime(localOrbit, entry.BurnTime);
                var phaseBurnout = phaseOrbit.Velocity.Length;
                // The remaining delta-v recomputed at the burn state is preferred; the planner's
                // own figure is the fallback.
                var phaseDeltaV = entry.Objective.RemainingDeltaV(phaseOrbit.Position,
                    phaseOrbit.Velocity, gravity.Mu(primary)) ?? entry.BurnDeltaV;
                if (phaseBurnout > 0d &&
                    phaseDeltaV is double phaseBurn2 && double.IsFinite(phaseBurn2) &&
                    phaseBurnout + phaseBurn2 > 0d &&
                    BestSafeFlybyNear(
                        entry.BurnTime, phaseBurnout + phaseBurn2, search) is { } phaseResult)
                {
                    if (best == null || phaseResult.SearchScore < best.SearchScore)
                        best = phaseResult;
                }
            }
        }

        if (best == null || !best.ReachedFinal ||
            best.AssistPeriapsis < SafeFlybyPeriapsis(assist))
        {
            return null;
        }
        // Re-evaluate the winning geometry against the full body list.
        search = search with { Bodies = bodies };
        // The full body list can change the chain, so the result may now be null, miss, or be
        // unsafe.
        best = search.Evaluate(best.BurnTime, best.BurnoutSpeed);
        if (best == null || !best.ReachedFinal ||
            best.AssistPeriapsis < SafeFlybyPeriapsis(assist))
        {
            return null;
        }
        // Flyby effect from the specific orbital energy at assist-SOI entry and exit.
        var flybyLeg = best.AssistLeg;
        var effect = FlybyEffect(flybyLeg, assist, best.AssistExitTime);
        if (effect is not GravityAssistEffect resolvedEffect)
        {
            return null;
        }
        // For example, a direct total of 4000 m/s needs max(120, 50·factor). At 1000 m/s with
        // factor 1, the 50 m/s floor wins.
        var requiredSaving = Math.Max(directTotalDeltaV * MinimumSavingFraction,
            FullScaleMinimumSavingMetresPerSecond * primary.SystemScale.OrbitalSpeedFactor);
        if (directTotalDeltaV - best.EstimatedTotalDeltaV < requiredSaving)
        {
            return null;
        }

        // The last leg around the assist body's parent before the assist-SOI entry
        // becomes the departure solution's transfer orbit.
        KeplerianElements? transferOrbit = null;
        var transferArrivalTrueAnomaly = 0d;
        var assistParent = assist.Parent;
        // The last matching leg wins, which is the latest leg around the assist's parent before
        // the SOI entry. Legs is always set by Evaluate.
        foreach (var leg in best.Legs!)
        {
            if (leg.Primary != assistParent || leg.EpochEvalTime >= best.AssistEntryTime) continue;
            transferOrbit = leg.Elements;
            transferArrivalTrueAnomaly = PatchedConicsChain.ClosestApproachTrueAnomaly(
                leg.Elements, assistParent, assist, leg.EpochEvalTime, best.AssistEntryTime);
        }

        var commonParent = CelestialBodyHierarchy.LowestCommonAncestor(primary, assist);
        var borderline = commonParent != null
            ? CelestialBodyHierarchy.ChildBelow(primary, commonParent)
            : null;
        // This is true when the assist lies outside the primary's own system, because the common
        // parent is then above the primary.
        var departureKeepsTarget = commonParent != null && commonParent != primary;
        var objective = ObjectiveForBurn(best.BurnPosition, best.BurnoutSpeed, gravity.Mu(primary));
        var leg1 = new TransferSolution
        {
            Gravity = gravity,
            TargetBodyId = assist.Id,
            SharedParentId = primary.Id,
            Kind = TransferKind.Predicted,
            PredictedOrbit = localOrbit,
            ManeuverProtectionSeconds = ManeuverProtectionWindow.ForOrbit(localOrbit),
            BodyIntercept = new BodyInterceptPrediction
            {
                BurnTime = best.BurnTime,
                BurnPosition = best.BurnPosition,
                EncounterTime = best.AssistEntryTime,
                EncounterPosition = Vec2D.Zero,
                TargetPosition = assist.PositionAtTime(best.AssistEntryTime),
                MissDistance = 0d,
                InSoi = true,
                BurnDeltaV = best.SignedDeltaV,
                Objective = objective,
                // When the assist body lies outside the primary's own system, the burn is
                // also located by the primary's ancestor below the common parent.
                ProxyBurnWorldPosition = departureKeepsTarget && borderline is not null
                    ? borderline.StateAtTime(best.BurnTime).Position
                    : null,
                ProxyBodyId = departureKeepsTarget ? borderline?.Id : null,
                TransferOrbit = transferOrbit,
                TransferArrivalTrueAnomaly = transferArrivalTrueAnomaly
            }
        };
        return new GravityAssistProposal
        {
            ActiveVesselId = "",
            DepartureBodyId = primary.Id,
            AssistBodyId = assist.Id,
            FinalBodyId = finalTarget.Id,
            Effect = resolvedEffect,
            DirectDeltaV = directTotalDeltaV,
            AssistedDeltaV = best.EstimatedTotalDeltaV,
            AssistExitTime = best.AssistExitTime,
            FinalEncounterTime = best.FinalEncounterTime,
            DepartureSolution = leg1,
            TrajectoryLegs = best.Legs!.AsReadOnly()
        };
    }

    /// <summary>
    /// Best safe flyby for burns shifted earlier and later from
    /// <paramref name="centreBurnTime"/> at a fixed burnout speed. On each side the
    /// offset at which the assist periapsis becomes safe is bracketed and bisected, the
    /// range that still passes through the assist body is extended and bisected to its
    /// end, sampled on an even grid, and the lowest-scoring basins are refined by
    /// golden-section search.
    /// </summary>
    private static SearchResult? BestSafeFlybyNear(double centreBurnTime, double burnout, SearchContext search)
    {
        var centre = search.Evaluate(centreBurnTime, burnout);
        if (centre == null)
            return null;
        SearchResult? best = null;
        Consider(centre);
        var safeFloor = SafeFlybyPeriapsis(search.Assist);
        for (var sign = -1; sign <= 1; sign += 2)
        {
            var unsafeOffset = 0d;
            // Offsets start at 1e-4 of the period and double. 1e-4·2^11 ≈ 0.205 periods exceeds
            // the 1/8 cap, so at most 11 probes run per side.
            var safeOffset = search.LocalOrbit.Period * 1e-4;
            SearchResult? probe = null;
            var bracketed = false;
            for (var step = 0; step < FlybyBracketSteps; step++)
            {
                probe = EvaluateAt(safeOffset);
                // A probe that misses the assist altogether also ends the bracket. It counts as
                // the safe side for bisection, but only non-null results become the edge.
                if (probe == null || probe.AssistPeriapsis >= safeFloor)
                {
                    bracketed = true;
                    break;
                }
                unsafeOffset = safeOffset;
                safeOffset *= 2d;
                if (safeOffset > search.LocalOrbit.Period / 8d)
                    break;
            }
            if (!bracketed)
                continue;

            var edge = probe != null && probe.AssistPeriapsis >= safeFloor ? probe : null;
            for (var step = 0; step < FlybyBisectSteps; step++)
            {
                var mid = (unsafeOffset + safeOffset) * 0.5d;
                var midResult = EvaluateAt(mid);
                if (midResult == null || midResult.AssistPeriapsis >= safeFloor)
                {
                    safeOffset = mid;
                    if (midResult != null)
                        edge = midResult;
                }
                else
                {
                    unsafeOffset = mid;
                }
            }
            Consider(edge);
            if (edge == null)
                continue;

            var rangeStart = safeOffset;
            var rangeLimit = search.LocalOrbit.Period / 8d;
            var rangeEnd = rangeStart;
            var firstMiss = double.NaN;
            // The extension starts at twice the safe edge, but never below 0.1% of the period.
            var offset = Math.Max(rangeStart * 2d, search.LocalOrbit.Period * 0.001d);
            for (var step = 0; step < FlybyBracketSteps && offset <= rangeLimit; step++, offset *= 2d)
            {
                var extended = EvaluateAt(offset);
                if (extended == null)
                {
                    firstMiss = offset;
                    break;
                }
                rangeEnd = offset;
                Consider(extended);
            }
            // The last reaching offset and the first miss are bisected to find where the chain
            // stops passing the assist.
            if (double.IsFinite(firstMiss))
            {
                var reaching = rangeEnd;
                var missing = firstMiss;
                for (var step = 0; step < FlybyBisectSteps; step++)
                {
                    var mid = (reaching + missing) * 0.5d;
                    if (EvaluateAt(mid) == null)
                    {
                        missing = mid;
                    }
                    else
                    {
                        reaching = mid;
                        rangeEnd = mid;
                    }
                }
            }
            // There is no usable range beyond the safe edge on this side.
            if (!(rangeEnd > rangeStart))
                continue;

            var sampleStep = (rangeEnd - rangeStart) / FlybyRangeSamples;
            var sampleScores = new double[FlybyRangeSamples + 1];
            for (var sample = 0; sample <= FlybyRangeSamples; sample++)
            {
                var result = EvaluateAt(rangeStart + sampleStep * sample);
                // Unsafe samples and misses of the assist score infinity, so they can never be
                // basins.
                sampleScores[sample] = result is not null && IsSafe(result)
                    ? result.SearchScore
                    : double.PositiveInfinity;
                Consider(result);
            }
            var basins = new List<int>();
            for (var sample = 0; sample <= FlybyRangeSamples; sample++)
            {
                if (double.IsPositiveInfinity(sampleScores[sample])) continue;
                var before = sample > 0 ? sampleScores[sample - 1] : double.PositiveInfinity;
                var after = sample < FlybyRangeSamples ? sampleScores[sample + 1] : double.PositiveInfinity;
                // The comparison uses <= so plateaus yield several basins. End samples compare
                // against infinity, so they can be basins.
                if (sampleScores[sample] <= before && sampleScores[sample] <= after)
                    basins.Add(sample);
            }
            if (basins.Count == 0)
                continue;
            basins.Sort(CompareSamples);
            var refined = Math.Min(FlybyRefinedBasins, basins.Count);
            for (var basin = 0; basin < refined; basin++)
            {
                search.CancellationToken.ThrowIfCancellationRequested();
                var index = basins[basin];
                // Only the best basin is refined when it does not reach the target.
                if (basin > 0 && sampleScores[index] > 1e12 + FlybyRefineMissLimitSoi)
                    break;
                // The bracket spans the neighbouring samples on each side and is clamped to the
                // sampled range.
                var low = rangeStart + sampleStep * Math.Max(0, index - 1);
                var high = rangeStart + sampleStep * Math.Min(FlybyRangeSamples, index + 1);
                // Golden-section points sit at 0.382 and 0.618 of [low, high], so each step reuses
                // one score and evaluates one new point. Twelve steps shrink the two-sample
                // bracket to about 0.618^12 ≈ 0.3% of its width.
                var lower = high - (high - low) / Phi;
                var upper = low + (high - low) / Phi;
                var lowerScore = ScoreAt(lower);
                var upperScore = ScoreAt(upper);
                for (var step = 0;
                     step < FlybyRangeRefineSteps && high - low > search.LocalOrbit.Period * 1e-10;
                     step++)
                {
                    if (lowerScore <= upperScore)
                    {
                        high = upper;
                        upper = lower;
                        upperScore = lowerScore;
                        lower = high - (high - low) / Phi;
                        lowerScore = ScoreAt(lower);
                    }
                    else
                    {
                        low = lower;
                        lower = upper;
                        lowerScore = upperScore;
                        upper = low + (high - low) / Phi;
                        upperScore = ScoreAt(upper);
                    }
                }
            }

            int CompareSamples(int a, int b)
            {
                var byScore = sampleScores[a].CompareTo(sampleScores[b]);
                // Equal scores are ordered by sample index, so the refined basins are
                // deterministic.
                return byScore == 0 ? a.CompareTo(b) : byScore;
            }

            SearchResult? EvaluateAt(double sideOffset)
                => search.Evaluate(centreBurnTime + sign * sideOffset, burnout);

            double ScoreAt(double sideOffset)
            {
                var result = EvaluateAt(sideOffset);
                // Every refinement point passes through Consider, so the best safe result is kept
                // without reading back low or high.
                Consider(result);
                return result is not null && IsSafe(result) ? result.SearchScore : double.PositiveInfinity;
            }
        }
        return best;

        bool IsSafe(SearchResult candidate)
            => candidate.AssistPeriapsis >= SafeFlybyPeriapsis(search.Assist);

        void Consider(SearchResult? candidate)
        {
            if (candidate is null || !IsSafe(candidate))
                return;
            if (best == null || candidate.SearchScore < best.SearchScore)
                best = candidate;
        }
    }

    /// <summary>
    /// Burn objective for reaching <paramref name="burnoutSpeed"/> at
    /// <paramref name="position"/>: the hyperbolic excess speed on an escape, otherwise
    /// the opposite apsis radius.
    /// </summary>
    private static BurnObjective ObjectiveForBurn(Vec2D position, double burnoutSpeed, double mu)
    {
        var radius = position.Length;
        // A non-negative v² − 2μ/r means escape; exactly parabolic gives zero excess.
        var excessSquared = burnoutSpeed * burnoutSpeed - 2d * mu / radius;
        if (excessSquared >= 0d)
            return BurnObjective.HyperbolicExcess(Math.Sqrt(excessSquared));
        var energy = burnoutSpeed * burnoutSpeed * 0.5d - mu / radius;
        // This also catches NaN, which yields the default objective.
        if (!(energy < 0d))
            return default;
        var semiMajorAxis = -mu / (2d * energy);
        // The burn point is taken as one apsis, so the other lies at 2a − r.
        return BurnObjective.ApsisRadius(2d * semiMajorAxis - radius);
    }

    private static double EstimatedCaptureDeltaV(KeplerianElements arrival, CelestialBody target)
    {
        // An elliptic arrival is already captured, so it costs nothing.
        if (arrival.IsElliptic)
            return 0d;
        var semiMajorAxis = arrival.SemiMajorAxis;
        // A non-elliptic arrival without a negative semi-major axis cannot be costed, so it is
        // treated as unreachable.
        if (!(semiMajorAxis < 0d))
            return double.PositiveInfinity;
        // For a hyperbola, v∞ = √(μ/|a|).
        return CaptureDeltaVFromExcess(Math.Sqrt(target.Mu / -semiMajorAxis), target);
    }

    private static double EstimatedDirectCaptureDeltaV(
        BodyInterceptPrediction direct,
        CelestialBody primary,
        CelestialBody target)
    {
        var transferOrbit = direct.TransferOrbit;
        var commonParent = CelestialBodyHierarchy.LowestCommonAncestor(primary, target);
        if (transferOrbit == null || commonParent == null)
            return double.PositiveInfinity;
        var arrivalVelocity = OrbitSolver.VelocityAtTrueAnomaly(transferOrbit, direct.TransferArrivalTrueAnomaly);
        // The transfer orbit is around the common parent, so the target's velocity is taken
        // relative to that parent.
        var targetVelocity = target.VelocityAtTime(direct.EncounterTime) - commonParent.VelocityAtTime(direct.EncounterTime);
        var excess = (arrivalVelocity - targetVelocity).Length;
        if (!double.IsFinite(excess))
            return double.PositiveInfinity;
        return CaptureDeltaVFromExcess(excess, target);
    }

    private static double CaptureDeltaVFromExcess(double excess, CelestialBody target)
    {
        var radius = target.MinSafeManeuverRadius;
        // Hyperbolic periapsis speed at the safe radius, from energy conservation, minus the
        // circular speed there. For example, v∞ = 1000 m/s with μ/r = 1e6 gives √3e6 ≈ 1732, so
        // the capture costs about 732 m/s.
        var periapsisSpeed = Math.Sqrt(excess * excess + 2d * target.Mu / radius);
        var circularSpeed = Math.Sqrt(target.Mu / radius);
        return periapsisSpeed - circularSpeed;
    }

    /// <summary>
    /// Compares the specific orbital energy around the root body at assist-SOI entry and
    /// exit: a gain means the flyby accelerated the vessel.
    /// </summary>
    private static GravityAssistEffect? FlybyEffect(
        PatchedConicsChain.WalkLeg assistLeg,
        CelestialBody assist,
        double exitTime)
    {
        var root = assist;
        while (root.Parent != null)
            root = root.Parent;
        var entryTime = assistLeg.EpochEvalTime;
        // The assist leg's time origin is its SOI entry, so 0 is the entry and exitTime −
        // entryTime is the exit.
        var entryState = OrbitSolver.StateAtTime(assistLeg.Elements, 0d);
        var exitState = OrbitSolver.StateAtTime(assistLeg.Elements, exitTime - entryTime);
        // The assist-relative state is lifted into the root body's frame, so both energies are
        // measured about the same body.
        var entryPosition = assist.PositionAtTime(entryTime) + entryState.Position - root.PositionAtTime(entryTime);
        var entryVelocity = assist.VelocityAtTime(entryTime) + entryState.Velocity - root.VelocityAtTime(entryTime);
        var exitPosition = assist.PositionAtTime(exitTime) + exitState.Position - root.PositionAtTime(exitTime);
        var exitVelocity = assist.VelocityAtTime(exitTime) + exitState.Velocity - root.VelocityAtTime(exitTime);
        if (!(entryPosition.Length > 0d) || !(exitPosition.Length > 0d))
            return null;
        var entryEnergy = entryVelocity.LengthSquared * 0.5d - root.Mu / entryPosition.Length;
        var exitEnergy = exitVelocity.LengthSquared * 0.5d - root.Mu / exitPosition.Length;
        return exitEnergy >= entryEnergy
            ? GravityAssistEffect.Accelerating
            : GravityAssistEffect.Braking;
    }

    private static double AssistStrength(CelestialBody body)
        => body.Mu / Math.Max(body.MinSafeManeuverRadius, 1d);

    /// <summary>
    /// Synodic period between the departure and the assist body around their common
    /// parent, or null when it cannot be determined.
    /// </summary>
    private static double? OpportunityInterval(KeplerianElements localOrbit, CelestialBody primary, CelestialBody assist)
    {
        var commonParent = CelestialBodyHierarchy.LowestCommonAncestor(primary, assist);
        if (commonParent == null || commonParent == assist)
            return null;
        var departureChild = commonParent == primary
            ? null
            : CelestialBodyHierarchy.ChildBelow(primary, commonParent);
        var assistChild = CelestialBodyHierarchy.ChildBelow(assist, commonParent);
        var departurePeriod = departureChild?.Orbit?.Period ??
                              (commonParent == primary ? localOrbit.Period : double.NaN);
        var assistPeriod = assistChild?.Orbit?.Period ?? double.NaN;
        if (!(departurePeriod > 0d) || !(assistPeriod > 0d) ||
            !double.IsFinite(departurePeriod) || !double.IsFinite(assistPeriod))
            return null;
        // Synodic period 1/|1/T1 − 1/T2|. For example, periods of 365 and 687 days give about 779
        // days. Nearly equal periods would make this blow up, so the longer period is used
        // instead.
        var beat = Math.Abs(1d / departurePeriod - 1d / assistPeriod);
        return beat > 1e-15 ? 1d / beat : Math.Max(departurePeriod, assistPeriod);
    }

    /// <summary>
    /// The 1e20 bonus puts bodies sharing a parent with the departure or the target ahead of any
    /// body whose strength is below 1e20.
    /// </summary>
    private static double CandidatePriority(CelestialBody body, CelestialBody primary, CelestialBody finalTarget)
        => (body.Parent == primary || body.Parent == primary.Parent || body.Parent == finalTarget.Parent ? 1e20 : 0d) +
           AssistStrength(body);

    private static bool IsAncestorOf(CelestialBody ancestor, CelestialBody body)
    {
        for (var current = body.Parent; current != null; current = current.Parent)
        {
            if (current == ancestor)
                return true;
        }
        return false;
    }

    private static readonly double Phi = (1d + Math.Sqrt(5d)) / 2d;

    private sealed record SearchResult(
        double BurnTime,
        Vec2D BurnPosition,
        double BurnoutSpeed,
        double SignedDeltaV,
        double EstimatedTotalDeltaV,
        double SearchScore,
        bool ReachedFinal,
        PatchedConicsChain.WalkLeg AssistLeg,
        double AssistExitTime,
        double FinalEncounterTime,
        List<PatchedConicsChain.WalkLeg>? Legs)
    {
        public double AssistPeriapsis => AssistLeg.Elements.PeriapsisRadius;
        public double AssistEntryTime => AssistLeg.EpochEvalTime;
    }

    private readonly record struct SearchContext(
        KeplerianElements LocalOrbit,
        CelestialBody Primary,
        CelestialBody Assist,
        CelestialBody FinalTarget,
        IReadOnlyList<CelestialBody> Bodies,
        GravityParameters Gravity,
        CancellationToken CancellationToken,
        GravityAssistSearchBudget Budget)
    {
        /// <summary>
        /// Walks the patched-conic chain for a burn at <paramref name="burnTime"/> that
        /// sets the speed to <paramref name="burnout"/>, and scores it. Returns null
        /// unless the chain enters the assist body's SOI and leaves it again into the
        /// assist body's parent. Unsafe flybys score above 2e12, flybys that miss the
        /// target above 1e12, and the rest by their estimated total delta-v.
        /// </summary>
        public SearchResult? Evaluate(double burnTime, double burnout)
        {
            CancellationToken.ThrowIfCancellationRequested();
            Budget.Spend();
            var state = OrbitSolver.StateAtTime(LocalOrbit, burnTime);
            var burnoutSpeed = state.Velocity.Length;
            // A zero position or near-zero speed leaves no direction to scale along.
            if (!(state.Position.Length > 0) || !(burnoutSpeed > 1e-6)) return null;
            var walkLegs = new List<PatchedConicsChain.WalkLeg>();
            var propagated = PatchedConicsChain.Walk(
                state.Position,
                state.Velocity * (burnout / burnoutSpeed),
                Primary, burnTime, FinalTarget, Bodies, walkLegs, Gravity);
            var assistLegIndex = -1;
            for (var i = 0; i < walkLegs.Count; i++)
            {
                if (walkLegs[i].Primary == Assist) { assistLegIndex = i; break; }
            }
            // A candidate must enter the assist SOI and have a leg after it.
            if (assistLegIndex < 0 || assistLegIndex + 1 >= walkLegs.Count)
                return null;
            var assistLeg = walkLegs[assistLegIndex];
            // The flyby only counts when the chain leaves the assist SOI back into the assist
            // body's parent.
            if (walkLegs[assistLegIndex + 1].Primary != Assist.Parent)
                return null;
            var assistPeriapsis = assistLeg.Elements.PeriapsisRadius;
            var safeFloor = SafeFlybyPeriapsis(Assist);
            var assistSafe = assistPeriapsis >= safeFloor;
            // A non-finite exit time cannot be scored.
            if (!double.IsFinite(walkLegs[assistLegIndex + 1].EpochEvalTime))
                return null;
            KeplerianElements? target = propagated.TargetEntryElements;
            // Without a target SOI entry the total is infinite, and the miss band decides the
            // score.
            var capture = target != null ? EstimatedCaptureDeltaV(target, FinalTarget) : double.PositiveInfinity;
            var burnDeltaV = Math.Abs(burnout - burnoutSpeed);
            var estimatedTotal = burnDeltaV + capture;
            // The score bands keep reached < missed < unsafe as long as the estimated delta-v
            // stays below 1e12. An unsafe flyby adds its fractional shortfall: periapsis 9000
            // against a floor of 10200 scores 2e12 + 1200/10200, about 2e12 + 0.118. A miss adds
            // the closest approach in target SOI radii.
            var searchScore = !assistSafe
                ? 2e12 + (safeFloor - assistPeriapsis) / Math.Max(safeFloor, 1d)
                : propagated.ReachedTarget
                    ? estimatedTotal
                    : 1e12 + propagated.ClosestApproach / Math.Max(FinalTarget.SoiRadius, 1d);
            return new SearchResult(
                burnTime, state.Position, burnout, burnout - burnoutSpeed, estimatedTotal, searchScore,
                propagated.ReachedTarget, assistLeg, walkLegs[assistLegIndex + 1].EpochEvalTime,
                propagated.ClosestApproachEvalTime, walkLegs);
        }
    }
}
