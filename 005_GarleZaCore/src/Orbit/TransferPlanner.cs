/*
 * Works out what a craft should do next toward a navigation target, which may be a body or another
 * vessel, starting from the craft's state vector around its current primary. Plan turns that state
 * into an orbit and takes one of two paths. On an open path it mostly keeps markers held over from
 * the previous solution. On a closed orbit it searches for an encounter and then plans a body
 * intercept, or rendezvous passes with an intercept or velocity match. The previous
 * TransferSolution is threaded through every step: its markers stay held inside their protection
 * windows, and its searches are not repeated while the orbit geometry still matches. Body
 * transfers that must leave a child frame get a seed window from the intercept predictor and then
 * a shooting search over burn time and excess speed, scored by ArrivalCost. CoastPathScan and
 * RendezvousPath scan ahead lazily for sphere changes, so burns and passes on arcs that no longer
 * hold are rejected.
 */
using System.Threading;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Orbit;

public static class TransferPlanner
{
    /// <summary>
    /// Kept in its marked form. Plan passes it through Loc.T only where a vessel intercept search
    /// ends with no burn and its windows have run out.
    /// </summary>
    private static readonly string NoReachableRendezvousWarning = Loc.Mark("No reachable rendezvous before this path leaves its orbit; reshape it.");

    /// <summary>Earliest a vessel-intercept burn may be scheduled, in seconds after the evaluation time.</summary>
    public const double VesselInterceptMinLeadSeconds = 300;

    /// <summary>Miss distance within which a vessel intercept counts as a rendezvous.</summary>
    public const double VesselRendezvousCaptureRadius = 2500;

    /// <summary>Beyond this the pass is too far off for matching the relative velocity alone to close the gap.</summary>
    public const double VelocityMatchMaxPassDistanceMetres = 25_000;

    /// <summary>
    /// Upper bound on how many upcoming passes RendezvousPredictor is asked for in one scan.
    /// </summary>
    private const int RendezvousMaxPasses = 3;
    /// <summary>
    /// Caps the pass lookahead at thirty vessel periods. Example: a 5400 s orbit gives at most
    /// 162000 s.
    /// </summary>
    private const double RendezvousLookaheadMaxPeriods = 30;

    /// <summary>Settled-orbit comparison tolerance.</summary>
    internal const double SettledOrbitTolerance = 1e-9;

    /// <summary>Relative radial tolerance for a burn marker to lie on the orbit.</summary>
    internal const double BurnMarkerOffOrbitTolerance = 1e-5;

    /// <summary>Timing tolerance per second of lead for a burn marker to match the orbit.</summary>
    internal const double BurnMarkerTimingTolerance = 1e-4;

    /// <summary>Smallest timing tolerance for a burn marker to match the orbit.</summary>
    internal const double BurnMarkerMinTimingToleranceSeconds = 1;

    /// <summary>
    /// Fraction of the vessel period used twice. A fresh window still counts as meeting a missed
    /// pass if it arrives up to this much later (MeetsPass). In MeetsMissedPass, a pass closer than
    /// this is pushed one period on. Example: a 6000 s period gives 600 s.
    /// </summary>
    private const double MissedPassSlack = 0.1;

    /// <summary>Cost base for a chain that never reaches the target.</summary>
    internal const double NoReachCostBase = 1e15;

    /// <summary>Cost base for a chain that only grazes the target's sphere.</summary>
    internal const double GrazingCostBase = 1e12;

    /// <summary>
    /// Sits below GrazingCostBase and NoReachCostBase, so the cost tiers order as no reach, then
    /// grazing, then unsafe periapsis, then plain delta-v.
    /// </summary>
    private const double UnsafeArrivalCostBase = 1e9;

    /// <summary>An arrival whose periapsis lies deeper than this fraction of the target's sphere counts as a real encounter.</summary>
    internal const double SolidEncounterSoiFraction = 0.5;

    /// <summary>
    /// A seed that does not enter the sphere is treated as unreachable once its miss exceeds this
    /// share of the target's distance from the common ancestor. The same share is applied to a
    /// shooting result.
    /// </summary>
    private const double UnreachableMissFraction = 0.1;

    /// <summary>
    /// Factors on the entry excess speed tried by SearchExcessSpeed. Stepping 0.6 to 1.6 by 0.1
    /// gives eleven factors; 1.0 is skipped because the caller already searched it.
    /// </summary>
    private const double ExcessSearchLow = 0.6;
    private const double ExcessSearchHigh = 1.6;
    private const double ExcessSearchStep = 0.1;
    /// <summary>
    /// Intervals across the one-period burn window in the excess search, so each speed is tried at
    /// 49 burn times.
    /// </summary>
    private const int ExcessSearchTimeSamples = 48;
    /// <summary>
    /// Burns in the excess search must stay within this multiple of the cheapest tangent burn.
    /// Example: a 1000 m/s floor allows 1250 m/s.
    /// </summary>
    private const double ExcessSearchCostFactor = 1.25;
    /// <summary>
    /// Refinement rounds after the coarse excess-speed scan. Each round halves both the speed and
    /// the time step, and rounds stop early once the cost drops below the grazing tier.
    /// </summary>
    private const int ExcessRefineRounds = 6;
    /// <summary>
    /// Golden-section iteration limit, shared by the excess-speed refinement and every burn-time
    /// refinement in GoldenSectionMinChainCost.
    /// </summary>
    private const int ExcessRefineIterations = 25;
    private const double ExcessRefineSpeedTolerance = 1e-3;

    /// <summary>
    /// True only when the target is a body other than the primary, both share an ancestor, the
    /// primary is not that ancestor, and the target is not the ancestor either. Example: craft
    /// around moon M of planet P, target planet Q of the same star; the ancestor is the star, so
    /// the result is true. Targeting P itself gives false, because P is the ancestor.
    /// </summary>
    public static bool IsCrossFrameBodyPlan(CelestialBody primary, NavTarget target)
    {
        if (target is IBodyNavTargetMarker marker && marker.Body != primary)
        {
            CelestialBody? lca = LowestCommonAncestor(primary, marker.Body);
            if (lca != null && primary != lca)
                return marker.Body != lca;
        }
        return false;
    }

    /// <summary>
    /// Returns a fresh TransferSolution on every call. Callers feed the last result back in as
    /// previous so that held markers, caches and empty-search results carry over; enginesActive
    /// stops new burns from being planned while thrusting.
    /// </summary>
    public static TransferSolution Plan(Vec2D vesselPositionInPrimaryFrame, Vec2D vesselVelocityInPrimaryFrame, CelestialBody primary, NavTarget target, double evalTime, IEnumerable<CelestialBody> candidates, TransferSolution? previous = null, bool enginesActive = false, GravityParameters gravity = default, CancellationToken cancellationToken = default, double availableDeltaV = 0)
    {
        // A previous solution computed under different gravity parameters is dropped entirely, so
        // none of its orbits, markers or cached searches leak into this one.
        if (previous != null && previous.Gravity != gravity)
        {
            previous = null;
        }
        string targetId = target.TargetId;
        // A vessel target fills TargetVesselId and leaves TargetBodyId as an empty string; a body
        // target fills TargetBodyId and leaves the vessel id null. PreviousMatchesTarget relies on
        // this split.
        bool intercept = !target.IsBody;
        // Protection length carries over from the previous solution, so a held marker keeps the
        // window it was planned with; without a previous solution it starts at 300 s.
        double protectionSeconds = previous?.ManeuverProtectionSeconds ?? VesselInterceptMinLeadSeconds;

        if (target is IBodyNavTargetMarker sameBody && sameBody.Body == primary)
        {
            return TransferSolution.Unreachable(targetId, primary.Id, Loc.T("Target is the current primary body."), gravity);
        }

        // A null result means the state vector cannot be turned into elements, so the solution is
        // marked unreachable with no orbit.
        KeplerianElements? predicted = OrbitSolver.FromStateVector(
            vesselPositionInPrimaryFrame, vesselVelocityInPrimaryFrame, gravity.Mu(primary));
        if (predicted == null)
        {
            return new TransferSolution
            {
                Gravity = gravity,
                TargetBodyId = intercept ? "" : targetId,
                TargetVesselId = intercept ? targetId : null,
                SharedParentId = primary.Id,
                Kind = TransferKind.Unreachable,
                Warning = Loc.T("Vessel state is degenerate."),
            };
        }

        // Open path: no new intercept is searched for here. Held markers are kept, and a body
        // target may get an entry on the current trajectory or an escape correction.
        if (!predicted.IsElliptic)
        {
            HoldProtectedMarkers(previous, target, evalTime, enginesActive, protectionSeconds, out BodyInterceptPrediction? heldIntercept, out RendezvousPass? heldMatch, out IReadOnlyList<RendezvousPass>? heldPasses);
            EncounterPrediction? arrivalOnTrajectory = null;
            KeplerianElements? arrivalSearchedOrbit = null;
            // The trajectory entry is only looked for when nothing is held, because a held burn or
            // match will itself change the path.
            if (heldIntercept == null && heldMatch == null && target is IBodyNavTargetMarker arrivalBodyTarget)
            {
                arrivalOnTrajectory = FindActiveTrajectoryEncounter(predicted, primary,
                    arrivalBodyTarget.Body, evalTime, candidates, gravity);
                // Correction reuse needs all of these: no entry on the current path, engines off,
                // a target that is not the primary or a body below it, and a previous solution for
                // the same target.
                if (arrivalOnTrajectory == null && !enginesActive &&
                    !IsAncestorOf(arrivalBodyTarget.Body, primary) &&
                    previous != null && PreviousMatchesTarget(previous, target))
                {
                    // A previous course correction is kept if it is still due, lies on this orbit
                    // and is not yet met.
                    heldIntercept = ReusableCorrection(previous, predicted, evalTime, protectionSeconds);
                    if (heldIntercept == null)
                    {
                        // A search over this same orbit that found nothing is not repeated.
                        if (OrbitGeometryMatches(previous.CorrectionSearchedOrbit, predicted))
                        {
                            arrivalSearchedOrbit = previous.CorrectionSearchedOrbit;
                        }
                        else if (previous.BodyIntercept is { } staleBurn &&
                                 MarkerBurnTried(staleBurn, predicted, evalTime, protectionSeconds))
                        {
                            heldIntercept = CourseCorrectionPlanner.PlanEscape(predicted, primary,
                                arrivalBodyTarget.Body, evalTime, candidates, gravity, cancellationToken);
                            if (heldIntercept == null)
                                arrivalSearchedOrbit = predicted;
                        }
                    }
                }
            }

            // Only a newly planned escape correction counts here. A marker reused from the
            // previous solution is the same object and so keeps its existing protection length
            // rather than getting a fresh one-orbit window.
            bool holdsArrival = heldIntercept != null && !HoldsPreviousMarker(previous, heldIntercept, heldMatch);
            double arrivalProtection = holdsArrival ? ManeuverProtectionWindow.ForOrbit(predicted, 1) : protectionSeconds;
            TransferSolution sol = new()
            {
                Gravity = gravity,
                TargetBodyId = intercept ? "" : targetId,
                TargetVesselId = intercept ? targetId : null,
                SharedParentId = primary.Id,
                Kind = TransferKind.Predicted,
                PredictedOrbit = predicted,
                Encounter = arrivalOnTrajectory,
                BodyIntercept = heldIntercept,
                RendezvousPasses = heldPasses,
                VelocityMatch = heldMatch,
                ManeuverProtectionSeconds = arrivalProtection,
                ManeuverBurnHoldActive = BurnHoldRemainsActive(previous, heldIntercept, heldMatch, evalTime, enginesActive, arrivalProtection),
                Warning = heldIntercept == null && heldMatch == null && arrivalOnTrajectory == null
                    ? Loc.T("Escape trajectory: encounter prediction unavailable.") : null,
                CorrectionSearchedOrbit = arrivalSearchedOrbit,
            };
            return sol;
        }

        // Closed-orbit path: search for an encounter first, then plan a burn toward a body or the
        // passes toward a vessel.
        EncounterPrediction? encounter = null;
        IBodyNavTargetMarker? encounterBodyTarget = target as IBodyNavTargetMarker;
        // True when the target body is the primary or one of its ancestors. The craft is already
        // inside that sphere, so no encounter search runs.
        bool targetEnclosesPrimary = encounterBodyTarget != null && IsAncestorOf(primary, encounterBodyTarget.Body);
        bool previousEncounterCurrent = previous != null && PreviousMatchesTarget(previous, target);
        // The previous orbit counts as current only when the target matches and the elements agree
        // within OrbitGeometryMatches' tolerances.
        bool previousOrbitCurrent = previousEncounterCurrent && OrbitGeometryMatches(previous!.PredictedOrbit, predicted);
        if (!targetEnclosesPrimary)
        {
            var searchTarget = PromoteEncounterTarget(target, primary);
            double? previousArrivalIn = null;
            // Time left until the previous encounter, kept only if that encounter is still ahead.
            // It bounds both the refinement window and the fresh search's lookahead.
            if (previousEncounterCurrent && previous!.Encounter != null)
            {
                double remaining = previous.Encounter.EncounterTime - evalTime;
                if (remaining >= 0) previousArrivalIn = remaining;
            }
            if (previousOrbitCurrent && target.IsBody && previousArrivalIn is { } arrivalBound)
            {
                // On an unchanged orbit the last hit is reused beyond one period, and otherwise refined near its own time.
                encounter = arrivalBound > predicted.Period && previous!.Encounter is { InSoi: true } previousInSoi
                    ? previousInSoi
                    : EncounterSearch.Refine(predicted, searchTarget, primary, evalTime, arrivalBound);
            }
            // Runs when nothing was reused or refined. The search is capped at the previous
            // arrival's remaining time when there is one.
            encounter ??= EncounterSearch.Find(predicted, searchTarget, primary, evalTime,
                maxLookahead: previousArrivalIn);
            // An impact before the encounter means the encounter never happens.
            if (encounter != null &&
                PatchedConicsPredictor.PredictImpact(predicted, primary, evalTime) is { } encounterLeavingImpact &&
                encounterLeavingImpact.ImpactEvalTime < encounter.EncounterTime)
            {
                encounter = null;
            }
            // An entry into a child sphere is dropped when the path changes sphere before reaching it.
            if (encounter is { InSoi: true } &&
                searchTarget is IBodyNavTargetMarker sphereMarker &&
                sphereMarker.Body.Parent == primary &&
                !(previousOrbitCurrent && previous!.Encounter is { InSoi: true }) &&
                SphereChangedBefore(encounter, predicted, primary, sphereMarker.Body, evalTime, candidates, gravity))
            {
                encounter = null;
            }
            // Applies only when the previous solution had no entry but had a burn: the entry found
            // now is assumed to come from that burn's planning.
            if (encounter is { InSoi: true } && target.IsBody &&
                previousOrbitCurrent &&
                previous!.Encounter is not { InSoi: true } &&
                previous.BodyIntercept is { } previousIntercept &&
                previousIntercept.BurnTime < encounter.EncounterTime &&
                evalTime <= previousIntercept.BurnTime + protectionSeconds)
            {
                // The held burn still stands until its window has passed.
                encounter = null;
            }
        }
        BodyInterceptPrediction? bodyIntercept = null;
        IReadOnlyList<RendezvousPass>? passes = null;
        RendezvousPassCache? passCache = null;
        RendezvousPass? velocityMatch = null;
        // An in-sphere encounter means the craft already reaches the target. A body intercept is
        // then only kept if it is protected, and no fresh vessel intercept is planned.
        bool orbitChanged = encounter != null && encounter.InSoi;
        bool previousMatches = previousEncounterCurrent;
        // Uses a 1e-9 relative tolerance, much tighter than OrbitGeometryMatches. It makes
        // PlanBodyIntercept check that a reused burn marker still lies on the orbit.
        bool asymptoticNavigation = previousMatches && OrbitSettled(previous!.PredictedOrbit, predicted);
        string? reachabilityWarning = null;

        // Set only when a vessel intercept is held. It is stored as InterceptMatchRangeSince and
        // read back on the next call as the range-converging start.
        double? rangeSinceSinceLinger = null;
        KeplerianElements? passSearchedOverOrbit = null;
        bool passesMayHaveRunOut = false;
        IBodyNavTargetMarker? bodyTarget = target as IBodyNavTargetMarker;
        if (bodyTarget != null)
        {
            // Only a previous solution for the same target may donate its burn.
            BodyInterceptPrediction? protectedPrior = previousMatches ? previous!.BodyIntercept : null;
            if (orbitChanged)
            {
                bodyIntercept = ProtectedBodyIntercept(protectedPrior, evalTime, enginesActive, previousMatches && previous!.ManeuverBurnHoldActive, protectionSeconds);
            }
            else if (previousMatches && NothingFoundOnOrbit(previous!, predicted, out passSearchedOverOrbit))
            {
                // A search over this same orbit already came up empty; its answer holds until the orbit moves.
                reachabilityWarning = previous!.Warning;
                passesMayHaveRunOut = previous.WindowsRunOut;
            }
            else
            {
                bodyIntercept = PlanBodyIntercept(
                    predicted, primary, bodyTarget.Body, evalTime, candidates,
                    protectedPrior, enginesActive, previousMatches && previous!.ManeuverBurnHoldActive, asymptoticNavigation,
                    protectionSeconds, out bool noReach, out bool nothingWorthFlying, out passesMayHaveRunOut,
                    out EncounterPrediction? coastResult, gravity, cancellationToken, availableDeltaV);
                // Both options were judged not worth flying, so the orbit is recorded as searched
                // and skipped until it changes.
                if (nothingWorthFlying) passSearchedOverOrbit = predicted;
                // No burn was found, but coasting enters the arrival body first, so that entry is
                // reported as the encounter.
                if (bodyIntercept == null && coastResult != null)
                    encounter = coastResult;
                if (noReach)
                    reachabilityWarning = NoReachableEncounterWarning(bodyTarget.Body);
            }
        }
        else if (target is IVesselNavTargetMarker vesselTarget)
        {
            // Shared by the pass scan and both intercept planners, so the craft and target sphere
            // scans are built at most once per call.
            var path = new RendezvousPath(predicted, vesselTarget, primary, evalTime, candidates, gravity);
            bool trajectoryUnchanged;
            passes = PlanRendezvousPasses(predicted, primary, vesselTarget, evalTime, previousMatches ? previous : null, enginesActive, path, out passCache, out trajectoryUnchanged);

            BodyInterceptPrediction? prevIntercept = previousMatches ? previous!.BodyIntercept : null;
            RendezvousPass? prevMatch = previousMatches ? previous!.VelocityMatch : null;
            bool heapApproached = previousMatches && previous!.ManeuverBurnHoldActive;

            // Passes come soonest first, so the first one is the next.
            RendezvousPass? nextPass = passes is { Count: > 0 } allPasses ? allPasses[0] : null;
            // True when the next pass comes within 25 km, close enough for a velocity match alone
            // to close the gap.
            bool rangeConverging = nextPass != null && nextPass.MinDistance <= VelocityMatchMaxPassDistanceMetres;
            // Start of the converging stretch. It is taken from the previous solution when that
            // one recorded a start, otherwise from now, and is null while the range is not
            // converging.
            double? matchRangeSince = rangeConverging ? previous?.InterceptMatchRangeSince ?? evalTime : null;
            // Negative infinity when there is no previous intercept, so any window test on it
            // fails.
            double windowEnd = prevIntercept == null
                ? double.NegativeInfinity
                : ManeuverProtectionWindow.InterceptEnd(prevIntercept.BurnTime, protectionSeconds, matchRangeSince);
            // An intercept is held inside its window, or while engines keep burning a held marker.
            // On an unchanged trajectory with engines off, it is also held until the window end
            // with no start bound.
            bool holdingIntercept = prevIntercept != null && (ShouldHoldManeuverMarker(
                    evalTime, prevIntercept.BurnTime - protectionSeconds, windowEnd, enginesActive, heapApproached)
                || (!enginesActive && trajectoryUnchanged &&
                    evalTime <= windowEnd));
            // Engines off with a next pass that is not converging. While true, it stops a velocity
            // match from being held just because the trajectory is unchanged.
            bool closeMatchActive = !enginesActive && nextPass != null && !rangeConverging;
            bool holdingMatch = !holdingIntercept && prevMatch != null && (ShouldHoldManeuverMarker(
                    evalTime, prevMatch.EncounterTime - protectionSeconds, prevMatch.EncounterTime + protectionSeconds,
                    enginesActive, heapApproached)
                || (!enginesActive && trajectoryUnchanged && !closeMatchActive && evalTime <= prevMatch.EncounterTime + protectionSeconds));
            // Precedence: a held intercept wins over a held match, which wins over fresh planning.
            // With engines on and nothing held, nothing new is planned.
            if (holdingIntercept)
            {
                bodyIntercept = prevIntercept;
                rangeSinceSinceLinger = matchRangeSince;
            }
            else if (holdingMatch)
            {
                velocityMatch = prevMatch;
            }
            else if (!enginesActive)
            {
                bool passFlownToward = rangeConverging;
                // The converging pass becomes the velocity match only if guidance can produce a
                // finite burn vector for it.
                if (passFlownToward && double.IsFinite(RendezvousGuidance.BurnVector(nextPass!).Length))
                    velocityMatch = nextPass;
                bool needsIntercept = !orbitChanged && velocityMatch == null;
                // When trajectoryUnchanged is true, previous was non-null, since
                // PlanRendezvousPasses only receives it when the targets match.
                if (needsIntercept && trajectoryUnchanged && NothingFoundOnOrbit(previous!, predicted, out passSearchedOverOrbit))
                {
                    // This orbit has been searched and came up empty; the answer waits for the orbit to move.
                    reachabilityWarning = previous!.Warning;
                    passesMayHaveRunOut = previous.WindowsRunOut;
                }
                else if (needsIntercept)
                {
                    bodyIntercept = PlanVesselIntercept(
                        predicted, primary, vesselTarget, evalTime, prevIntercept?.BurnTime, path,
                        availableDeltaV, out passesMayHaveRunOut);
                    // Runs only when the previous intercept's window is over and its objective
                    // shows it was not flown as planned.
                    if (prevIntercept != null && MarkerBurnTried(prevIntercept, predicted, evalTime, protectionSeconds))
                    {
                        // The previous burn was due and not flown as planned: weigh a correction against a fresh window.
                        bodyIntercept = MendRendezvous(bodyIntercept, predicted, primary, vesselTarget, passes, evalTime, path,
                            availableDeltaV, out bool bothUnreachable);
                        // Both the coast correction and the fresh window were unusable, so this
                        // orbit is recorded as searched.
                        if (bothUnreachable) passSearchedOverOrbit = predicted;
                    }
                    // The warning needs both no burn and run-out windows. A search that gave up
                    // for other reasons stays silent.
                    if (bodyIntercept == null && passesMayHaveRunOut)
                        reachabilityWarning = Loc.T(NoReachableRendezvousWarning);
                }
            }
        }

        // A marker held from the previous solution keeps its protection length. A new velocity
        // match gets the velocity-match window, and anything else gets the orbit-based window.
        double protection = HoldsPreviousMarker(previous, bodyIntercept, velocityMatch)
            ? protectionSeconds
            : velocityMatch != null
              ? ManeuverProtectionWindow.ForVelocityMatch(predicted)
              : ManeuverProtectionWindow.ForOrbit(predicted);
        return new TransferSolution
        {
            Gravity = gravity,
            TargetBodyId = intercept ? "" : targetId,
            TargetVesselId = intercept ? targetId : null,
            SharedParentId = primary.Id,
            Kind = TransferKind.Predicted,
            PredictedOrbit = predicted,
            Encounter = encounter,
            BodyIntercept = bodyIntercept,
            RendezvousPasses = passes,
            RendezvousCache = passCache,
            VelocityMatch = velocityMatch,
            ManeuverProtectionSeconds = protection,
            InterceptMatchRangeSince = rangeSinceSinceLinger,
            ManeuverBurnHoldActive = BurnHoldRemainsActive(
                previous, bodyIntercept, velocityMatch, evalTime, enginesActive, protection, rangeSinceSinceLinger),
            Warning = reachabilityWarning,
            CorrectionSearchedOrbit = passSearchedOverOrbit,
            WindowsRunOut = passesMayHaveRunOut,
        };
    }

    /// <summary>
    /// Decides whether the path changes spheres before reaching the encounter. A zero, negative or
    /// NaN duration gives false.
    /// </summary>
    private static bool SphereChangedBefore(
        EncounterPrediction encounter, KeplerianElements orbit, CelestialBody primary,
        CelestialBody arrival, double evalTime, IEnumerable<CelestialBody> candidates,
        GravityParameters gravity)
    {
        double duration = encounter.EncounterTime - evalTime;
        if (!(duration > 0)) return false;
        // Looks for any sphere entry within the time to the encounter. An entry into a body other
        // than the arrival body comes first and ends the path.
        var otherEntry = PatchedConicsPredictor.PredictEntry(orbit, primary, evalTime,
                    candidates, duration, gravity);
        if (otherEntry != null && !ReferenceEquals(otherEntry.EntryPrimary, arrival))
        {
            return true;
        }

        // Leaving the primary's sphere before the entry also changes the path.
        double entryTime = otherEntry?.EntryEvalTime ?? encounter.EncounterTime;
        var shortTermExit = PatchedConicsPredictor.PredictExit(orbit, primary, evalTime, gravity);
        return shortTermExit != null && shortTermExit.ExitEvalTime < entryTime;
    }

    /// <summary>
    /// Whether an earlier search over this same orbit already came up empty, so that it
    /// need not be repeated.
    /// </summary>
    private static bool NothingFoundOnOrbit(TransferSolution previous, KeplerianElements predicted, out KeplerianElements? searchedOrbit)
    {
        // Three cases. The previous searched orbit matches this one: true. The previous solution
        // held a burn: false, since its search did not come up empty. Otherwise true only if its
        // windows ran out on an orbit with the same geometry.
        searchedOrbit = OrbitGeometryMatches(previous.CorrectionSearchedOrbit, predicted)
            ? previous.CorrectionSearchedOrbit : null;
        if (searchedOrbit != null) return true;
        if (previous.BodyIntercept != null) return false;
        return previous.WindowsRunOut && OrbitGeometryMatches(previous.PredictedOrbit, predicted);
    }

    private static string NoReachableEncounterWarning(CelestialBody target) =>
        Loc.F("No reachable encounter with {0} from this orbit; reshape it or wait for a better window.", target.DisplayName);

    /// <summary>
    /// Intercept burn toward another vessel orbiting the same primary, or null when the
    /// target has no elliptic orbit there.
    /// </summary>
    private static BodyInterceptPrediction? PlanVesselIntercept(
        KeplerianElements vesselLocalOrbit,
        CelestialBody primary,
        IVesselNavTargetMarker target,
        double evalTime,
        double? hintBurnTime,
        RendezvousPath path,
        double availableDeltaV,
        out bool windowsRunOut)
    {
        // Asks for a closed-form phasing pick first, then a sampled numeric search with 256
        // samples, a 300 s minimum lead and a 2500 m capture radius. Both answers must pass the
        // path's acceptance test.
        windowsRunOut = false;
        // Only targets orbiting the same primary on a closed orbit can be intercepted here.
        if (target.OrbitPrimary != primary) return null;
        KeplerianElements? targetOrbit = target.OrbitElements;
        if (targetOrbit == null || !targetOrbit.IsElliptic) return null;

        // A closed-form pick is asked for first.
        if (RendezvousPhasingPlanner.Plan(
                vesselLocalOrbit, evalTime, targetOrbit, target.OrbitEpoch, primary,
                evalTime + VesselInterceptMinLeadSeconds) is { } closedForm && path.Accept(closedForm))
        {
            return closedForm;
        }

        BodyInterceptPrediction? burn = BodyInterceptPredictor.FindInterceptBurn(
            vesselLocalOrbit,
            evalTime,
            targetOrbit,
            target.OrbitEpoch,
            evalTime + VesselInterceptMinLeadSeconds,
            VesselRendezvousCaptureRadius,
            null,
            hintBurnTime,
            256,
            true,
            primary.SystemScale.OrbitalSpeedFactor,
            target.ClockRatio != 1 ? vesselLocalOrbit.Mu : null,
            true,
            null,
            null,
            path.Accept,
            availableDeltaV);
        // Run-out is reported only when the numeric search returns nothing. A burn with a
        // non-finite miss is dropped but does not count as run out.
        windowsRunOut = burn == null;
        return burn == null || !double.IsFinite(burn.MissDistance) ? null : burn;
    }

    /// <summary>
    /// After a burn that was not flown as planned, weighs a correction toward the next pass
    /// against a fresh window; a fresh window that meets that pass is marked a correction.
    /// </summary>
    private static BodyInterceptPrediction? MendRendezvous(
        BodyInterceptPrediction? fresh,
        KeplerianElements orbit,
        CelestialBody primary,
        IVesselNavTargetMarker target,
        IReadOnlyList<RendezvousPass>? passes,
        double evalTime,
        RendezvousPath path,
        double availableDeltaV,
        out bool nothingWorthFlying)
    {
        // The pass being aimed for is the first one more than 2% of a period ahead.
        double? passTime = MissedPassTime(passes, orbit, evalTime);
        BodyInterceptPrediction? coast = target.OrbitElements is { } targetOrbit && passTime is { } meet
            ? RendezvousCorrectionPlanner.Plan(orbit, evalTime, targetOrbit, target.OrbitEpoch, meet, path.Accept,
                primary.SystemScale.OrbitalSpeedFactor)
            : null;
        bool unreachable;
        BodyInterceptPrediction? chosen = CorrectionOrWindow(coast, fresh, orbit, availableDeltaV, out unreachable);
        nothingWorthFlying = unreachable;
        // A fresh window that arrives no later than the missed pass plus slack is relabelled as a
        // correction. A coast correction is returned as it is.
        return chosen != null && !ReferenceEquals(chosen, coast) && passTime is { } missed && MeetsPass(chosen, missed, orbit)
            ? chosen.AsCorrection()
            : chosen;
    }

    /// <summary>
    /// Skips passes too close to correct for. Example: a 5400 s period skips passes due within 108
    /// s; returns null when no pass is left.
    /// </summary>
    private static double? MissedPassTime(IReadOnlyList<RendezvousPass>? passes, KeplerianElements orbit, double evalTime)
    {
        if (passes == null) return null;
        for (int i = 0; i < passes.Count; i++)
            if (passes[i].EncounterTime - evalTime > 0.02 * orbit.Period)
                return passes[i].EncounterTime;
        return null;
    }

    /// <summary>
    /// Chooses between a correction along the coast and a fresh window. A fresh burn below
    /// 0.2 m/s is discarded outright.
    /// </summary>
    private static BodyInterceptPrediction? CorrectionOrWindow(
        BodyInterceptPrediction? coast, BodyInterceptPrediction? fresh, KeplerianElements orbit, double availableDeltaV, out bool nothingWorthFlying)
    {
        // A fresh burn with no delta-v value, or under 0.2 m/s, is discarded outright.
        BodyInterceptPrediction? freshChosen = fresh is { BurnDeltaV: { } v } && Math.Abs(v) >= 0.2 ? fresh : null;
        nothingWorthFlying = coast == null && freshChosen == null;
        // Keeps the coast correction when there is no fresh burn, or when WindowChoice rates the
        // sooner correction worth it at this orbit's speed and with the available delta-v;
        // otherwise takes the fresh burn, which may be null.
        if (coast == null || (freshChosen != null &&
            !WindowChoice.SoonerWorthIt(coast, freshChosen, availableDeltaV, WindowChoice.OrbitalSpeed(orbit.Mu, orbit.SemiMajorAxis))))
        {
            return freshChosen;
        }
        return coast;
    }

    /// <summary>
    /// Example: period 6000 s and pass at 10000 s; a window arriving by 10600 s meets it.
    /// </summary>
    private static bool MeetsPass(BodyInterceptPrediction window, double passTime, KeplerianElements orbit) =>
        window.EncounterTime <= passTime + MissedPassSlack * orbit.Period;

    /// <summary>
    /// Upcoming passes of a vessel target, soonest first; null for any other target.
    /// <paramref name="path"/> stops the scan where either path changes.
    /// </summary>
    private static IReadOnlyList<RendezvousPass>? PlanRendezvousPasses(
        KeplerianElements predicted,
        CelestialBody primary,
        IVesselNavTargetMarker target,
        double evalTime,
        TransferSolution? previous,
        bool enginesActive,
        RendezvousPath path,
        out RendezvousPassCache? cache,
        out bool trajectoryUnchanged)
    {
        // Returns null for targets on other primaries, targets without a closed orbit, or a craft
        // on an open path. It reuses the previous passes when the cache matches, and otherwise
        // scans ahead.
        cache = null;
        trajectoryUnchanged = false;

        if (target.OrbitPrimary != primary) return null;
        KeplerianElements? targetOrbit = target.OrbitElements;
        if (targetOrbit == null || !targetOrbit.IsElliptic) return null;

        if (!predicted.IsElliptic) return null;

        // A matching cache means neither trajectory has changed since the last scan. The copy only
        // advances LastEvaluatedAt.
        if (previous?.RendezvousCache is { } previousCache && previousCache.Matches(primary, predicted, evalTime, targetOrbit, target.OrbitEpoch))
        {
            trajectoryUnchanged = true;
            var refreshed = previousCache with { LastEvaluatedAt = evalTime };
            cache = refreshed;
        }
        else
        {
            cache = new RendezvousPassCache(primary, predicted, evalTime, targetOrbit, target.OrbitEpoch, evalTime);
        }

        // Previous passes are reused only when coasting on an unchanged trajectory. Passes already
        // reached are dropped, and if none are left a fresh scan runs.
        if (!enginesActive && previous?.RendezvousPasses is { Count: > 0 } previousPasses && trajectoryUnchanged)
        {
            bool allFuture = true;
            foreach (var pass in previousPasses)
            {
                if (pass.EncounterTime <= evalTime)
                {
                    allFuture = false;
                    break;
                }
            }
            // When every pass is still ahead, the previous list instance is returned unchanged.
            if (allFuture) return previousPasses;

            var filtered = new List<RendezvousPass>();
            foreach (var pass in previousPasses)
            {
                if (pass.EncounterTime > evalTime)
                    filtered.Add(pass);
            }
            if (filtered.Count > 0) return filtered;
        }

        double lookahead = RendezvousLookahead(predicted, targetOrbit);
        if (lookahead <= 0) return null;
        // The lookahead is cut short where either path changes sphere, so no pass is predicted on
        // an arc that no longer holds.
        lookahead = path.OpenUntil(evalTime + lookahead) - evalTime;
        if (!(lookahead > 0)) return null;
        const int maxPasses = RendezvousMaxPasses;
        var passList = RendezvousPredictor.UpcomingPasses(predicted, evalTime, targetOrbit, target.OrbitEpoch,
            evalTime, lookahead, maxPasses);
        // Only passes whose target clock runs at another rate get their relative velocity
        // adjusted.
        if (target.ClockRatio != 1) WithTrueTargetVelocity(passList, targetOrbit, target);
        return passList.Count > 0 ? passList : null;
    }

    /// <summary>
    /// Rescales the target's part of each pass's relative velocity by the target's clock ratio.
    /// </summary>
    private static void WithTrueTargetVelocity(List<RendezvousPass> passes, KeplerianElements slowedOrbit, IVesselNavTargetMarker target)
    {
        // Removes the slowed-orbit target velocity from each relative velocity and subtracts it
        // again divided by the ratio. Example: relative (1,0), slowed target (5,0), ratio 2 gives
        // (6,0) minus (2.5,0), which is (3.5,0).
        double ratio = target.ClockRatio;
        for (int i = 0; i < passes.Count; i++)
        {
            RendezvousPass pass = passes[i];
            // Time on the target's orbit is counted from its own epoch.
            var state = OrbitSolver.StateAtTime(slowedOrbit, pass.EncounterTime - target.OrbitEpoch);
            Vec2D slowedVelocity = state.Velocity;
            Vec2D trueVelocity = pass.RelativeVelocity + slowedVelocity;
            passes[i] = new RendezvousPass
            {
                EncounterTime = pass.EncounterTime,
                VesselPosition = pass.VesselPosition,
                TargetPosition = pass.TargetPosition,
                MinDistance = pass.MinDistance,
                RelativeVelocity = trueVelocity - slowedVelocity * (1 / ratio),
            };
        }
    }

    /// <summary>
    /// Lookahead is 1.1 synodic periods, at least two vessel periods and at most the cap. Example:
    /// 5400 s and 6000 s give a synodic period of 54000 s, so 59400 s. A non-finite or non-positive
    /// period gives 0, which the caller treats as no passes.
    /// </summary>
    private static double RendezvousLookahead(KeplerianElements vessel, KeplerianElements target)
    {
        double vesselPeriod = vessel.Period;
        double targetPeriod = target.Period;
        if (!double.IsFinite(vesselPeriod) || vesselPeriod <= 0) return 0;
        if (!double.IsFinite(targetPeriod) || targetPeriod <= 0) return 0;
        double cap = RendezvousLookaheadMaxPeriods * vesselPeriod;
        double synodicPeriod = Math.Abs(vesselPeriod - targetPeriod);
        // Periods equal within 1e-9 s never realign, so the cap is used instead of dividing by
        // nearly zero.
        double synodic = synodicPeriod < SettledOrbitTolerance ? cap : vesselPeriod * targetPeriod / synodicPeriod;
        return Math.Min(Math.Max(synodic * 1.1, 2 * vesselPeriod), cap);
    }

    /// <summary>
    /// Null never matches. Direction must agree, the semi-major axis within 1e-6 relative (7 m at
    /// 7000 km), and eccentricity within 1e-6 absolute.
    /// </summary>
    internal static bool OrbitGeometryMatches(KeplerianElements? a, KeplerianElements b)
    {
        if (a is null) return false;
        if (a.Prograde != b.Prograde) return false;
        const double tol = 1e-6;
        double allowedA = Math.Abs(b.SemiMajorAxis) * tol;
        if (Math.Abs(a.SemiMajorAxis - b.SemiMajorAxis) > allowedA) return false;
        if (Math.Abs(a.Eccentricity - b.Eccentricity) > tol) return false;
        // The argument of periapsis floats for a near-circular orbit, so it is only compared for eccentric ones.
        if (b.Eccentricity > BurnMarkerTimingTolerance &&
            Math.Abs(a.ArgumentOfPeriapsis - b.ArgumentOfPeriapsis) > tol) return false;
        return true;
    }

    /// <summary>
    /// Ignores the argument of periapsis and uses 1e-9 tolerances. Example: at 7000 km the
    /// semi-major axis must agree within 7 mm.
    /// </summary>
    private static bool OrbitSettled(KeplerianElements? previous, KeplerianElements current) => previous is not null
        && previous.Prograde == current.Prograde
        && Math.Abs(previous.SemiMajorAxis - current.SemiMajorAxis)
            <= Math.Abs(current.SemiMajorAxis) * SettledOrbitTolerance
        && Math.Abs(previous.Eccentricity - current.Eccentricity) <= SettledOrbitTolerance;

    /// <summary>
    /// First checks that the marker's position lies on the orbit. Then it propagates to the burn
    /// time and accepts a position error up to speed times max(1 s, 1e-4 of the lead). Example: a
    /// 3000 s lead at 7500 m/s allows 7500 m; a 20000 s lead allows 15000 m.
    /// </summary>
    internal static bool BurnMarkerMatchesOrbit(KeplerianElements orbit, BodyInterceptPrediction marker, double evalTime)
    {
        if (!BurnMarkerOnOrbit(orbit, marker.BurnPosition)) return false;
        double dt = marker.BurnTime - evalTime;
        var state = OrbitSolver.StateAtTime(orbit, dt);
        double speed = state.Velocity.Length;
        double allowed = Math.Max(BurnMarkerMinTimingToleranceSeconds, Math.Abs(dt) * BurnMarkerTimingTolerance) * speed;
        return (state.Position - marker.BurnPosition).LengthSquared <= allowed * allowed;
    }

    /// <summary>
    /// Compares the marker's radius with the conic radius p/(1+e·cosθ) in the marker's direction, θ
    /// measured from periapsis, within 1e-5 relative (70 m at 7000 km). A zero position, or a
    /// direction an open conic never reaches (denominator ≤ 0), gives false.
    /// </summary>
    internal static bool BurnMarkerOnOrbit(KeplerianElements orbit, Vec2D burnPosition)
    {
        double r = burnPosition.Length;
        if (r <= 0) return false;
        double theta = Math.Atan2(burnPosition.Y, burnPosition.X) - orbit.ArgumentOfPeriapsis;
        double denom = 1 + orbit.Eccentricity * Math.Cos(theta);
        if (denom <= 0) return false;
        double rOrbit = orbit.SemiLatusRectum / denom;
        return Math.Abs(r - rOrbit) <= r * BurnMarkerOffOrbitTolerance;
    }

    /// <summary>
    /// A body target also requires the previous solution not to be a vessel solution, since both
    /// keep ids in separate fields.
    /// </summary>
    private static bool PreviousMatchesTarget(TransferSolution previous, NavTarget current)
    {
        return current.IsBody
            ? previous.TargetVesselId == null && previous.TargetBodyId == current.TargetId
            : previous.TargetVesselId == current.TargetId;
    }

    /// <summary>
    /// The entry into the target's sphere (or that of the body it is promoted to) along the
    /// current trajectory, or null when there is none.
    /// </summary>
    private static EncounterPrediction? FindActiveTrajectoryEncounter(
        KeplerianElements predicted, CelestialBody primary, CelestialBody target, double evalTime,
        IEnumerable<CelestialBody> candidates, GravityParameters gravity)
    {
        // The entry is reported with zero miss and as inside the sphere, so callers treat it as a
        // confirmed arrival.
        CelestialBody promoted = NavTargetSoiEntry.PromoteTarget(target, primary);
        NavTargetSoiEntry? entry = NavTargetSoiEntry.Find(predicted, primary, promoted, evalTime, candidates, gravity);
        if (entry == null) return null;
        return new EncounterPrediction
        {
            EncounterTime = entry.EntryEvalTime,
            EncounterPointParentFrame = entry.EntryPositionInParent,
            MinDistance = 0,
            InSoi = true,
        };
    }

    /// <summary>
    /// Whether a marker is held: inside its window, or while the engines keep burning a
    /// marker that was already held.
    /// </summary>
    private static bool ShouldHoldManeuverMarker(
        double evalTime,
        double windowStart,
        double windowEnd,
        bool enginesActive,
        bool previousBurnHoldActive)
    {
        // Window bounds are inclusive. A marker already held stays held for as long as the engines
        // run, whatever the time.
        return (evalTime >= windowStart && evalTime <= windowEnd) || (enginesActive && previousBurnHoldActive);
    }

    /// <summary>
    /// The window is symmetric about the burn. Example: burn at 1000 s with 300 s protection holds
    /// from 700 s to 1300 s.
    /// </summary>
    private static BodyInterceptPrediction? ProtectedBodyIntercept(BodyInterceptPrediction? intercept, double evalTime, bool enginesActive, bool previousBurnHoldActive, double protectionSeconds)
    {
        return intercept is not null
               && ShouldHoldManeuverMarker(
                   evalTime,
                   intercept.BurnTime - protectionSeconds,
                   intercept.BurnTime + protectionSeconds,
                   enginesActive,
                   previousBurnHoldActive)
            ? intercept
            : null;
    }

    /// <summary>
    /// The previous course correction, if it is still due, still lies on the current orbit
    /// and has not been flown yet.
    /// </summary>
    private static BodyInterceptPrediction? ReusableCorrection(TransferSolution previous, KeplerianElements predicted, double evalTime, double protectionSeconds)
    {
        // Only course corrections qualify, and only until their window ends. A NaN time fails the
        // negated comparison.
        if (previous.BodyIntercept is not { IsCourseCorrection: true } intercept ||
            !(evalTime <= intercept.BurnTime + protectionSeconds) ||
            !BurnMarkerMatchesOrbit(predicted, intercept, evalTime) ||
            MarkerBurnFlown(intercept, predicted, evalTime, protectionSeconds)) return null;
        return intercept;
    }

    private static void HoldProtectedMarkers(
        TransferSolution? previous,
        NavTarget target,
        double evalTime,
        bool enginesActive,
        double protectionSeconds,
        out BodyInterceptPrediction? intercept,
        out RendezvousPass? velocityMatch,
        out IReadOnlyList<RendezvousPass>? passes)
    {
        // Outputs start null, so a missing or mismatched previous solution holds nothing.
        intercept = null;
        velocityMatch = null;
        passes = null;
        if (previous is null) return;
        if (!PreviousMatchesTarget(previous, target)) return;

        intercept = ProtectedBodyIntercept(
            previous.BodyIntercept, evalTime, enginesActive, previous.ManeuverBurnHoldActive, protectionSeconds);
        // A held intercept takes precedence; a velocity match is only considered when no intercept
        // is held.
        if (intercept == null)
        {
            var previousMatch = previous.VelocityMatch;
            if (previousMatch != null
                && ShouldHoldManeuverMarker(
                    evalTime,
                    previousMatch.EncounterTime - protectionSeconds,
                    previousMatch.EncounterTime + protectionSeconds,
                    enginesActive,
                    previous.ManeuverBurnHoldActive))
            {
                velocityMatch = previousMatch;
            }
        }

        // Passes are carried over only alongside a held marker, so the open path never shows stale
        // passes alone.
        if (intercept != null || velocityMatch != null) passes = previous.RendezvousPasses;
    }

    /// <summary>Whether the chosen marker is the same object the previous solution held.</summary>
    private static bool HoldsPreviousMarker(TransferSolution? previous, BodyInterceptPrediction? bodyIntercept, RendezvousPass? velocityMatch)
    {
        // Identity, not equality: a replanned marker with the same values counts as new. When a
        // velocity match is present it alone decides.
        if (previous == null) return false;
        return velocityMatch == null
            ? bodyIntercept != null && ReferenceEquals(bodyIntercept, previous.BodyIntercept)
            : ReferenceEquals(velocityMatch, previous.VelocityMatch);
    }

    private static bool BurnHoldRemainsActive(
        TransferSolution? previous,
        BodyInterceptPrediction? bodyIntercept,
        RendezvousPass? velocityMatch,
        double evalTime,
        bool enginesActive,
        double protectionSeconds,
        double? matchRangeSince = null)
    {
        // A hold only lasts through burning. It continues while the same marker is kept, or while
        // the current time is inside the chosen marker's window bounds.
        if (!enginesActive) return false;
        if (previous?.ManeuverBurnHoldActive == true && HoldsPreviousMarker(previous, bodyIntercept, velocityMatch))
            return true;
        return ManeuverProtectionWindow.TryGetBounds(bodyIntercept, velocityMatch, protectionSeconds, matchRangeSince, out double start, out double end)
            && evalTime >= start && evalTime <= end;
    }

    /// <summary>Whether the solution's chosen marker is inside its protected window.</summary>
    public static bool IsManeuverMarkerProtected(TransferSolution? solution, double evalTime, bool enginesActive = false)
    {
        // Unlike the internal checks, this reads the window stored on the solution itself.
        return solution is not null
               && solution.TryGetManeuverWindow(out double windowStartTime, out double windowEndTime)
               && ShouldHoldManeuverMarker(evalTime, windowStartTime, windowEndTime, enginesActive, solution.ManeuverBurnHoldActive);
    }

    /// <summary>Whether the solution's chosen marker has already missed its protected window.</summary>
    public static bool IsManeuverWindowOver(TransferSolution? solution, double evalTime)
    {
        // Strictly after the window end; a solution without a window is never over.
        return solution is not null
               && solution.TryGetManeuverWindow(out _, out double windowEndTime)
               && evalTime > windowEndTime;
    }

    private static BodyInterceptPrediction? PlanBodyIntercept(
        KeplerianElements vesselLocalOrbit,
        CelestialBody primary,
        CelestialBody target,
        double evalTime,
        IEnumerable<CelestialBody> candidates,
        BodyInterceptPrediction? previousIntercept,
        bool enginesActive,
        bool previousBurnHoldActive,
        bool orbitSettled,
        double heldProtectionSeconds,
        out bool noReachableEncounter,
        out bool nothingWorthFlying,
        out bool windowsRunOut,
        out EncounterPrediction? coastEncounter,
        GravityParameters gravity,
        CancellationToken cancellationToken,
        double availableDeltaV)
    {
        noReachableEncounter = false;
        nothingWorthFlying = false;
        windowsRunOut = false;
        coastEncounter = null;
        // Gives up when the target is the primary or the two share no ancestor. A protected
        // previous burn is then returned first, then an unprotected one that still fits, then a
        // fresh plan, possibly weighed against a coast correction.
        if (ReferenceEquals(target, primary)) return null;
        CelestialBody? lca = LowestCommonAncestor(primary, target);
        if (lca == null) return null;

        BodyInterceptPrediction? held = ProtectedBodyIntercept(previousIntercept, evalTime, enginesActive, previousBurnHoldActive, heldProtectionSeconds);
        if (held != null) return held;

        // An unprotected previous burn is kept until its window ends. On an orbit that settled it
        // must also still lie on the orbit; on an orbit still changing it is kept without that
        // check.
        if (previousIntercept != null)
        {
            if (enginesActive) return null;
            if (evalTime <= previousIntercept.BurnTime + heldProtectionSeconds &&
                (!orbitSettled || BurnMarkerMatchesOrbit(vesselLocalOrbit, previousIntercept, evalTime)))
            {
                return previousIntercept;
            }
        }
        // No new burn is planned while the engines run.
        if (enginesActive) return null;

        BodyInterceptPrediction? fresh = PlanFreshBodyIntercept(
            vesselLocalOrbit, primary, target, lca, evalTime, candidates, previousIntercept?.BurnTime,
            out noReachableEncounter, out windowsRunOut, out coastEncounter, gravity, cancellationToken, availableDeltaV);
        if (previousIntercept == null || !MarkerBurnTried(previousIntercept, vesselLocalOrbit, evalTime, heldProtectionSeconds))
            return fresh;

        // The previous burn was due and not flown as planned: weigh a coast correction against the fresh window.
        BodyInterceptPrediction? coast = ReferenceEquals(primary, lca)
            ? CourseCorrectionPlanner.PlanCoast(vesselLocalOrbit, primary, target, evalTime, candidates, gravity, cancellationToken)
            : null;
        BodyInterceptPrediction? chosen = CorrectionOrWindow(coast, fresh, vesselLocalOrbit, availableDeltaV, out nothingWorthFlying);
        return chosen == null || ReferenceEquals(chosen, coast) || !MeetsMissedPass(chosen, vesselLocalOrbit, primary, target, evalTime)
            ? chosen
            : chosen.AsCorrection();
    }

    /// <summary>
    /// True when the window arrives in time for the next encounter. An encounter closer than 0.1
    /// period is pushed one period on. Example: period 6000 s, next encounter in 400 s, so it is
    /// aimed at 6400 s.
    /// </summary>
    private static bool MeetsMissedPass(BodyInterceptPrediction window, KeplerianElements orbit, CelestialBody primary, CelestialBody target, double evalTime)
    {
        if (!orbit.IsElliptic) return false;
        EncounterPrediction? next = EncounterSearch.Find(orbit, NavTarget.Body(target), primary, evalTime, maxLookahead: null);
        if (next == null) return false;
        double passTime = next.EncounterTime - evalTime < MissedPassSlack * orbit.Period
            ? next.EncounterTime + orbit.Period
            : next.EncounterTime;
        return MeetsPass(window, passTime, orbit);
    }

    /// <summary>
    /// Whether a marker's window has passed and the live orbit shows its burn was not flown
    /// as planned: the burn point left the orbit, or the remaining dv differs from the planned one.
    /// </summary>
    internal static bool MarkerBurnTried(BodyInterceptPrediction marker, KeplerianElements live, double evalTime, double protectionSeconds)
    {
        // Only judged after the window end, and only for markers with an objective and a planned
        // delta-v. Leaving the orbit counts as tried. Otherwise a remaining delta-v at the burn
        // point differing from the plan by over 0.1 counts.
        if (!(evalTime > marker.BurnTime + protectionSeconds) || !marker.Objective.HasValue ||
            marker.BurnDeltaV is not { } plannedDeltaV)
        {
            return false;
        }
        if (!BurnMarkerOnOrbit(live, marker.BurnPosition)) return true;
        // The burn time is already past, so the live orbit is propagated back to it.
        var state = OrbitSolver.StateAtTime(live, marker.BurnTime - evalTime);
        return marker.Objective.RemainingDeltaV(state.Position, state.Velocity, live.Mu) is { } remaining
               && double.IsFinite(remaining)
               && Math.Abs(remaining - plannedDeltaV) > 0.1;
    }

    /// <summary>Whether the marker's objective is already met by the live orbit.</summary>
    private static bool MarkerBurnFlown(BodyInterceptPrediction marker, KeplerianElements live, double evalTime, double protectionSeconds)
    {
        // Counts only once the window has opened. A planned burn of 0.1 m/s or less is not called
        // flown before its time, because it is already nearly met. Otherwise under 0.2 m/s left at
        // the current state means flown.
        if (!marker.Objective.HasValue || evalTime < marker.BurnTime - protectionSeconds) return false;
        if (marker.BurnDeltaV is { } plannedDeltaV && Math.Abs(plannedDeltaV) <= 0.1 && evalTime < marker.BurnTime)
            return false;
        var state = OrbitSolver.StateAtTime(live, 0);
        return marker.Objective.RemainingDeltaV(state.Position, state.Velocity, live.Mu) is { } remaining
               && double.IsFinite(remaining)
               && Math.Abs(remaining) < 0.2;
    }

    private static BodyInterceptPrediction? PlanFreshBodyIntercept(
        KeplerianElements vesselLocalOrbit,
        CelestialBody primary,
        CelestialBody target,
        CelestialBody lca,
        double evalTime,
        IEnumerable<CelestialBody> candidates,
        double? burnHint,
        out bool noReachableEncounter,
        out bool windowsRunOut,
        out EncounterPrediction? coastEncounter,
        GravityParameters gravity,
        CancellationToken cancellationToken,
        double availableDeltaV = 0)
    {
        noReachableEncounter = false;
        windowsRunOut = false;
        coastEncounter = null;
        // The target is the common ancestor, so the plan is a descent toward it rather than a
        // transfer.
        if (ReferenceEquals(target, lca))
            return PlanDescendingIntercept(vesselLocalOrbit, primary, lca, evalTime);

        // The target is represented by its ancestor that orbits the common frame, using that
        // body's forecast orbit.
        if (ProxyBodyInFrame(target, lca) is not { } targetProxy || targetProxy.ForecastOrbit is not { } targetOrbit)
            return null;

        CelestialBody? proxyBody = null;
        bool sameFrame = ReferenceEquals(primary, lca);
        KeplerianElements departureOrbit;
        double departureEpoch;
        // In the shared frame the craft departs from its own orbit at the current time. Otherwise
        // its primary's proxy orbit stands in, at epoch 0 like the target's.
        if (sameFrame)
        {
            departureOrbit = vesselLocalOrbit;
            departureEpoch = evalTime;
        }
        else
        {
            proxyBody = ProxyBodyInFrame(primary, lca);
            KeplerianElements? proxyOrbit = proxyBody?.ForecastOrbit;
            if (proxyBody == null || proxyOrbit == null) return null;
            departureOrbit = proxyOrbit;
            departureEpoch = 0;
        }

        // Body states are taken relative to the common ancestor, so the predictor works in that
        // frame.
        OrbitState RelativeToLca(CelestialBody body, double time)
        {
            OrbitState bodyState = body.StateAtTime(time, null);
            OrbitState lcaState = lca.StateAtTime(time, null);
            return new OrbitState(bodyState.Position - lcaState.Position, bodyState.Velocity - lcaState.Velocity);
        }

        Func<double, OrbitState>? targetState = null;
        Func<double, OrbitState>? departureState = null;
        // Live state functions are only supplied when a body forecast is active; otherwise the
        // predictor uses the forecast orbits.
        if (BodyForecast.Current != null)
        {
            targetState = time => RelativeToLca(targetProxy, time);
            if (proxyBody is { } departureProxy)
                departureState = time => RelativeToLca(departureProxy, time);
        }

        Func<BodyInterceptPrediction, bool>? accept = null;
        CoastPathScan? path = null;
        // Only shared-frame burns are filtered. A burn must lie on the still-valid arc, and
        // walking its transfer must reach the target proxy.
        if (sameFrame)
        {
            IReadOnlyList<CelestialBody> bodies = candidates as IReadOnlyList<CelestialBody> ?? new List<CelestialBody>(candidates);
            CoastPathScan scan = path = new CoastPathScan(vesselLocalOrbit, primary, targetProxy, evalTime, bodies, gravity);
            accept = burn => scan.StillOnOrbitAt(burn.BurnTime) && ReachesOnPath(burn, primary, targetProxy, bodies, gravity);
        }

        // Capture radius is the target's sphere. The delta-v budget applies only in the shared
        // frame, since a cross-frame seed only times the window.
        BodyInterceptPrediction? seed = BodyInterceptPredictor.FindInterceptBurn(
            departureOrbit,
            departureEpoch,
            targetOrbit,
            0,
            evalTime,
            target.SoiRadius,
            null,
            burnHint,
            256,
            sameFrame,
            lca.SystemScale.OrbitalSpeedFactor,
            gravity.Mu(lca),
            false,
            targetState,
            departureState,
            accept,
            sameFrame ? availableDeltaV : 0);
        // Without a seed, the coast entry is reported if there is one. Windows count as run out
        // only when the path changes without entering the arrival body; in a cross-frame plan
        // there is no path, so both flags stay false.
        if (seed == null)
        {
            coastEncounter = path?.CoastEncounter;
            windowsRunOut = noReachableEncounter = path != null && path.LeavesOrbit;
            return null;
        }

        if (sameFrame)
        {
            // The burn comes after the path changes sphere, so it cannot be flown; coasting may
            // still arrive.
            if (path != null && !path.StillOnOrbitAt(seed.BurnTime))
            {
                coastEncounter = path.CoastEncounter;
                windowsRunOut = noReachableEncounter = coastEncounter == null;
                return null;
            }
            // The transfer's arrival is past a change on the coasting path, while coasting itself
            // enters the target first, so the coast encounter is used.
            if (path != null && seed.InSoi && !path.StillOnOrbitAt(seed.EncounterTime) && path.CoastEncounter is { } coast)
            {
                coastEncounter = coast;
                return null;
            }
            // The miss exceeds 10% of the target's distance, too far for a correction to fix.
            if (!seed.InSoi && seed.MissDistance > UnreachableMissFraction * seed.TargetPosition.Length)
            {
                coastEncounter = path?.CoastEncounter;
                noReachableEncounter = coastEncounter == null;
                windowsRunOut = path != null && path.LeavesOrbit;
                return null;
            }
            return seed;
        }

        // Leaving a child frame: the seed only times the window; the burn itself is found by shooting.
        ShootingBurnResult? shot = FindBurnTimeViaShooting(
            vesselLocalOrbit, primary, target, evalTime, candidates, seed.BurnTime,
            gravity.Mu(lca), departureOrbit.SemiMajorAxis, seed.TargetPosition, gravity, cancellationToken);
        if (shot == null) return null;
        // Both tests must fail: outside the sphere and beyond 10% of the target's distance.
        if (shot.ActualMiss >= target.SoiRadius && shot.ActualMiss > UnreachableMissFraction * seed.TargetPosition.Length)
        {
            noReachableEncounter = true;
            return null;
        }

        double burnTime = shot.BurnTime;
        var burnState = OrbitSolver.StateAtTime(vesselLocalOrbit, burnTime - evalTime);
        Vec2D burnPosition = burnState.Position;
        Vec2D proxyBurnPosition = proxyBody!.StateAtTime(burnTime, null).Position;
        KeplerianElements? transferOrbit = seed.TransferOrbit;
        double arrivalTrueAnomaly = seed.TransferArrivalTrueAnomaly;
        double burnSpeed = burnState.Velocity.Length;
        // The transfer orbit and arrival anomaly are rebuilt by walking the chain from the burnout
        // velocity, scaled along the current velocity. The first leg around the common ancestor
        // supplies them, sampled at 720 points over one period.
        if (burnSpeed > 1e-6 && shot.BurnoutSpeed > 0)
        {
            double scale = shot.BurnoutSpeed / burnSpeed;
            var burnoutVelocity = new Vec2D(burnState.Velocity.X * scale, burnState.Velocity.Y * scale);
            var legs = new List<PatchedConicsChain.WalkLeg>();
            PatchedConicsChain.Walk(burnPosition, burnoutVelocity, primary, burnTime, target, candidates, legs, gravity);
            foreach (var leg in legs)
            {
                if (!ReferenceEquals(leg.Primary, lca)) continue;
                transferOrbit = leg.Elements;
                double legPeriod = leg.Elements.Period;
                if (double.IsFinite(legPeriod) && legPeriod > 0)
                {
                    arrivalTrueAnomaly = PatchedConicsChain.ClosestApproachTrueAnomaly(
                        leg.Elements, lca, targetProxy, leg.EpochEvalTime, leg.EpochEvalTime + legPeriod, 720);
                }
                break;
            }
        }

        // Encounter time and position come from the seed; the miss, delta-v and excess speed come
        // from shooting.
        return new BodyInterceptPrediction
        {
            BurnTime = burnTime,
            BurnPosition = burnPosition,
            EncounterTime = seed.EncounterTime,
            EncounterPosition = seed.EncounterPosition,
            TargetPosition = seed.TargetPosition,
            MissDistance = shot.ActualMiss,
            InSoi = shot.ActualMiss < target.SoiRadius,
            BurnDeltaV = shot.BurnDeltaV,
            Objective = BurnObjective.HyperbolicExcess(shot.ExcessSpeed),
            ProxyBurnWorldPosition = proxyBurnPosition,
            ProxyBodyId = proxyBody.Id,
            TransferOrbit = transferOrbit,
            TransferArrivalTrueAnomaly = arrivalTrueAnomaly,
        };
    }

    /// <summary>Prediction paths the plan's continuation checks walk.</summary>
    private sealed class CoastPathScan
    {
        /// <summary>
        /// Closed orbits are searched at most 64 periods ahead, for example 384000 s at a 6000 s
        /// period.
        /// </summary>
        private const int MaxLaps = 64;

        private readonly KeplerianElements _orbit;
        private readonly CelestialBody _primary;
        private readonly CelestialBody? _arrival;
        private readonly IReadOnlyList<CelestialBody> _bodies;
        private readonly GravityParameters _gravity;
        /// <summary>
        /// Infinite until the constructor finds a body the orbit may enter. Open paths set
        /// _searchedUntil to infinity instead, so the lap loop never runs.
        /// </summary>
        private double _searchEnd = double.PositiveInfinity;
        /// <summary>
        /// Earliest known change, lowered as earlier entries turn up.
        /// </summary>
        private double _change = double.PositiveInfinity;
        private double _searchedUntil;
        /// <summary>
        /// Set only when the earliest change is entering the arrival body; an earlier entry into
        /// another body clears it.
        /// </summary>
        private PatchedConicsEntry? _arrivalEntry;

        public CoastPathScan(KeplerianElements orbit, CelestialBody primary, CelestialBody? arrival,
            double evalTime, IReadOnlyList<CelestialBody> bodies, GravityParameters gravity)
        {
            _orbit = orbit;
            _primary = primary;
            _arrival = arrival;
            _bodies = bodies;
            _gravity = gravity;
            _searchedUntil = evalTime;

            // Leaving the primary's sphere or an impact ends the path regardless of any entry.
            if (PatchedConicsPredictor.PredictExit(orbit, primary, evalTime, gravity) is { } departure)
                _change = departure.ExitEvalTime;
            if (PatchedConicsPredictor.PredictImpact(orbit, primary, evalTime) is { } impact)
                _change = Math.Min(_change, impact.ImpactEvalTime);

            if (!orbit.IsElliptic)
            {
                // An open path has no period to step by, so it is searched once up to its first change.
                if (double.IsFinite(_change))
                    SearchEntries(evalTime, _change - evalTime);
                _searchedUntil = double.PositiveInfinity;
                return;
            }

            // If no listed body can be entered, the search end is the start time, so
            // StillOnOrbitAt never searches and only exit or impact count.
            bool hasCandidate = false;
            for (int i = 0; i < bodies.Count && !hasCandidate; i++)
                hasCandidate = PatchedConicsPredictor.MayEnter(orbit, primary, bodies[i]);

            _searchEnd = hasCandidate ? evalTime + MaxLaps * orbit.Period : evalTime;
        }

        /// <summary>The path changes within the scanned horizon without entering the arrival body.</summary>
        public bool LeavesOrbit => double.IsFinite(_change) && _arrivalEntry == null;

        /// <summary>Entering the arrival body, if that is the path's first change.</summary>
        public EncounterPrediction? CoastEncounter => _arrivalEntry is { } e
            ? new EncounterPrediction { EncounterTime = e.EntryEvalTime, EncounterPointParentFrame = e.EntryPositionInParent, MinDistance = _arrival!.SoiRadius, InSoi = true }
            : null;

        /// <summary>The path's first change no later than <paramref name="until"/>: entering a sphere, leaving the primary's, or an impact.</summary>
        public double ChangeBefore(double until)
        {
            // Forces the search up to the given time before reading the change.
            StillOnOrbitAt(until);
            return Math.Min(_change, until);
        }

        /// <summary>Whether the arc is still the one holding at <paramref name="time"/>, searching further ahead as needed.</summary>
        public bool StillOnOrbitAt(double time)
        {
            // Each lap advances by a full period even when the last window was clamped; the loop
            // then stops because _change has been reached.
            double period = _orbit.Period;
            while (_searchedUntil < time && _searchedUntil < _change && _searchedUntil < _searchEnd &&
                   double.IsFinite(period) && period > 0)
            {
                // One period at a time so the first entry found is the earliest; the clamp keeps
                // the window from running past the first known change.
                double duration = Math.Min(period, _change - _searchedUntil);
                SearchEntries(_searchedUntil, duration);
                _searchedUntil += period;
            }
            // Strict: at the change itself the arc no longer holds.
            return time < _change;
        }

        private void SearchEntries(double from, double duration)
        {
            // Entries after the current change are ignored, so _change only moves earlier.
            if (PatchedConicsPredictor.PredictEntry(
                    _orbit, _primary, from, _bodies, duration, _gravity) is { } entry && entry.EntryEvalTime < _change)
            {
                _change = entry.EntryEvalTime;
                _arrivalEntry = _arrival != null && ReferenceEquals(entry.EntryPrimary, _arrival) ? entry : null;
            }
        }
    }

    /// <summary>
    /// The craft's path and a vessel target's together, for deciding which passes and burns
    /// lie on arcs that still hold.
    /// </summary>
    private sealed class RendezvousPath
    {
        private readonly KeplerianElements _craftOrbit;
        private readonly IVesselNavTargetMarker _targetMarker;
        private readonly CelestialBody _primary;
        private readonly double _evalTime;
        private readonly IEnumerable<CelestialBody> _candidates;
        private readonly GravityParameters _gravity;
        private IReadOnlyList<CelestialBody>? _bodies;
        /// <summary>
        /// Left unset until Scan runs; every public member calls Scan before using it.
        /// </summary>
        private CoastPathScan _craft = null!;
        private CoastPathScan? _target;
        private bool _scanned;
        private Func<BodyInterceptPrediction, bool>? _accept;

        public RendezvousPath(KeplerianElements craftOrbit, IVesselNavTargetMarker target, CelestialBody primary,
            double evalTime, IEnumerable<CelestialBody> candidates, GravityParameters gravity)
        {
            _craftOrbit = craftOrbit;
            _targetMarker = target;
            _primary = primary;
            _evalTime = evalTime;
            _candidates = candidates;
            _gravity = gravity;
        }

        /// <summary>The craft is still on its arc at the burn, the target on its arc at the meeting, and the transfer stays inside the primary's sphere.</summary>
        public Func<BodyInterceptPrediction, bool> Accept => _accept ??= Accepts;
        private IReadOnlyList<CelestialBody> Bodies => _bodies ??= _candidates as IReadOnlyList<CelestialBody> ?? new List<CelestialBody>(_candidates);

        /// <summary>
        /// The scans are built once, on first use, and shared by later calls.
        /// </summary>
        private void Scan()
        {
            if (_scanned) return;
            _scanned = true;
            _craft = new CoastPathScan(_craftOrbit, _primary, null, _evalTime, Bodies, _gravity);

            // The target's arc is only scanned when its clock is not shifted.
            if (_targetMarker.ClockRatio != 1) return;
            if (_targetMarker.OrbitElements is not { } targetOrbit) return;

            // The target orbit is rebuilt from its state at the current time, so its scan starts
            // now rather than at its epoch.
            var local = OrbitSolver.StateAtTime(targetOrbit, _evalTime - _targetMarker.OrbitEpoch);
            if (OrbitSolver.FromStateVector(local.Position, local.Velocity, targetOrbit.Mu) is { } view)
                _target = new CoastPathScan(view, _primary, null, _evalTime, Bodies, _gravity);
        }

        /// <summary>
        /// The earlier of the two paths' changes, capped at the given time.
        /// </summary>
        public double OpenUntil(double until)
        {
            Scan();
            return Math.Min(_craft.ChangeBefore(until), _target?.ChangeBefore(until) ?? until);
        }

        /// <summary>
        /// Rejects a burn if the craft's arc has changed by the burn, the target's arc by the
        /// meeting, or the transfer itself leaves the primary's space.
        /// </summary>
        private bool Accepts(BodyInterceptPrediction burn)
        {
            Scan();
            return _craft.StillOnOrbitAt(burn.BurnTime)
                   && (_target == null || _target.StillOnOrbitAt(burn.EncounterTime))
                   && TransferStaysOn(burn);
        }

        /// <summary>The transfer arc neither impacts, leaves the primary's sphere nor enters another before the meeting.</summary>
        private bool TransferStaysOn(BodyInterceptPrediction burn)
        {
            // With no transfer orbit, or a flight time that is not positive, there is nothing to
            // check.
            var transfer = burn.TransferOrbit;
            if (transfer == null) return true;
            double flightTime = burn.EncounterTime - burn.BurnTime;
            if (!(flightTime > 0)) return true;
            if (PatchedConicsPredictor.PredictImpact(transfer, _primary, burn.BurnTime) is { } impact &&
                impact.ImpactEvalTime < burn.EncounterTime)
                return false;
            if (PatchedConicsPredictor.PredictExit(transfer, _primary, burn.BurnTime, _gravity) is { } departure &&
                departure.ExitEvalTime < burn.EncounterTime)
                return false;
            return PatchedConicsPredictor.PredictEntry(transfer, _primary, burn.BurnTime,
                Bodies, flightTime, _gravity) == null;
        }
    }

    /// <summary>
    /// The ancestor of <paramref name="body"/> that orbits <paramref name="frame"/> directly,
    /// or null when the body is the frame itself or does not lie below it.
    /// </summary>
    private static CelestialBody? ProxyBodyInFrame(CelestialBody body, CelestialBody frame)
    {
        // Example: moon M of planet P of star S gives P for frame S, and null for frame M or for a
        // body outside S's tree.
        if (ReferenceEquals(body, frame)) return null;
        var walk = body;
        while (walk.Parent != null && !ReferenceEquals(walk.Parent, frame))
            walk = walk.Parent;
        return ReferenceEquals(walk.Parent, frame) ? walk : null;
    }

    /// <summary>
    /// Finds the burn time by shooting: a prograde burn to a fixed hyperbolic excess is
    /// tried across one orbit and each trial is scored by walking the patched-conic chain.
    /// </summary>
    /// <returns>
    /// The burn time, the miss it delivers, the burn's dv, the burnout speed and the excess
    /// speed used, or null when the orbit or geometry is degenerate.
    /// </returns>
    private static ShootingBurnResult? FindBurnTimeViaShooting(
        KeplerianElements vesselLocalOrbit,
        CelestialBody primary,
        CelestialBody target,
        double evalTime,
        IEnumerable<CelestialBody> candidates,
        double burnTimeHint,
        double lcaMu,
        double vesselFrameSma,
        Vec2D targetActualPos,
        GravityParameters gravity,
        CancellationToken cancellationToken)
    {
        // Picks a fixed excess speed from a Hohmann guess, samples burn times across one period,
        // refines the best sample, and widens to other speeds when the result only grazes.
        double period = vesselLocalOrbit.Period;
        if (!double.IsFinite(period) || period <= 0) return null;

        double departureRadius = vesselFrameSma;
        double arrivalEstimate = targetActualPos.Length;
        if (departureRadius <= 0 || arrivalEstimate <= 0) return null;
        double hohmannSma = (departureRadius + arrivalEstimate) / 2;
        if (hohmannSma <= 0) return null;

        // Vis-viva on the Hohmann ellipse at the departure radius; the excess is its difference from circular speed there.
        double energyAtVessel = lcaMu * (2.0 / departureRadius - 1.0 / hohmannSma);
        if (energyAtVessel <= 0) return null;
        double targetSpeedAtVessel = Math.Sqrt(energyAtVessel);
        double vesselToLca = Math.Sqrt(lcaMu / departureRadius);
        double dv = Math.Abs(targetSpeedAtVessel - vesselToLca);
        if (dv <= 0) return null;

        // The window spans one period centred on the seed's burn time, but never starts before
        // now.
        double t0 = Math.Max(evalTime, burnTimeHint - period * 0.5);
        double t1 = t0 + period;

        var bodies = new List<CelestialBody>(candidates);
        double bestTime = t0;
        double bestCost = double.PositiveInfinity;
        double bestMiss = double.PositiveInfinity;
        const int timeSamples = 256;
        // Inclusive bounds, so 257 trial burn times.
        for (int s = 0; s <= timeSamples; s++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            double tBurn = t0 + (t1 - t0) * s / (double)timeSamples;
            (double cost, double miss) = ChainCostForBurn(
                tBurn, vesselLocalOrbit, primary, target, evalTime,
                dv, bodies, gravity);
            if (cost < bestCost)
            {
                bestCost = cost;
                bestMiss = miss;
                bestTime = tBurn;
            }
        }

        // Golden-section refinement within one sample step of the best; its result is dropped
        // unless it is at least as cheap.
        double sampleStep = (t1 - t0) / timeSamples;
        (double Time, double Cost, double Miss) best = GoldenSectionMinChainCost(
            Math.Max(t0, bestTime - sampleStep), Math.Min(t1, bestTime + sampleStep),
            vesselLocalOrbit, primary, target, evalTime, dv, bodies, gravity, cancellationToken);
        if (!(best.Cost <= bestCost))
            best = (bestTime, bestCost, bestMiss);

        // A cost at or above the grazing base means no solid arrival, so other excess speeds are
        // tried.
        if (best.Cost >= GrazingCostBase)
            (best, dv) = SearchExcessSpeed(
                best, dv, t0, t1,
                vesselLocalOrbit, primary, target, evalTime, bodies, gravity, cancellationToken);

        var burnState = OrbitSolver.StateAtTime(vesselLocalOrbit, best.Time - evalTime);
        double burnVelocityLen = burnState.Velocity.Length;
        double burnRadius = burnState.Position.Length;
        if (burnRadius <= 0) return null;

        // Speed at the end of the burn: the excess speed combined with escape speed at the burn radius.
        double burnoutSpeed = Math.Sqrt(dv * dv + 2.0 * gravity.Mu(primary) / burnRadius);
        var result = new ShootingBurnResult
        {
            BurnTime = best.Time,
            ActualMiss = best.Miss,
            BurnDeltaV = burnVelocityLen > 0 ? burnoutSpeed - burnVelocityLen : (double?)null,
            BurnoutSpeed = burnoutSpeed,
            ExcessSpeed = dv,
        };
        return result;
    }

    /// <summary>
    /// Times, speeds and miss from one shooting search, consumed only by PlanFreshBodyIntercept.
    /// </summary>
    private sealed class ShootingBurnResult
    {
        public required double BurnTime { get; init; }
        public required double ActualMiss { get; init; }
        public required double? BurnDeltaV { get; init; }
        public required double BurnoutSpeed { get; init; }
        public required double ExcessSpeed { get; init; }
    }

    /// <summary>Chain cost as a function of the excess speed, at a fixed burn time.</summary>
    private readonly struct ExcessCost(
        double tBurn, KeplerianElements vesselLocalOrbit, CelestialBody primary,
        CelestialBody target, double evalTime, IEnumerable<CelestialBody> candidates,
        GravityParameters gravity) : IScalarCost
    {
        public double Evaluate(double vInf) =>
            ChainCostForBurn(tBurn, vesselLocalOrbit, primary, target, evalTime, vInf, candidates, gravity).Cost;
    }

    /// <summary>Chain cost as a function of the burn time, at a fixed excess speed.</summary>
    private readonly struct ChainCost(KeplerianElements vesselLocalOrbit, CelestialBody primary,
            CelestialBody target, double evalTime, double vInf,
            IEnumerable<CelestialBody> candidates, GravityParameters gravity) : IScalarCost
    {
        public double Evaluate(double tBurn) =>
            ChainCostForBurn(tBurn, vesselLocalOrbit, primary,
                target, evalTime, vInf, candidates, gravity).Cost;
    }

    /// <summary>Chain cost and actual entry miss for one shooting trial. Cost is not the miss: a grazing pass
    /// scores far over any clean arrival, and the miss is measured separately.</summary>
    private static (double Cost, double Miss) ChainCostForBurn(
        double tBurn, KeplerianElements vesselLocalOrbit,
        CelestialBody primary, CelestialBody target, double evalTime,
        double vInf, IEnumerable<CelestialBody> candidates, GravityParameters gravity)
    {
        // Each trial burns along the current velocity to the burnout speed for the given excess. A
        // zero speed or radius scores infinite cost and miss.
        var craftStateAtBurn = OrbitSolver.StateAtTime(vesselLocalOrbit, tBurn - evalTime);
        var burnPos = craftStateAtBurn.Position;
        var burnVel = craftStateAtBurn.Velocity;
        double burnVelLen = burnVel.Length;
        double r = burnPos.Length;
        if (burnVelLen <= 1e-6 || r <= 0) return (double.PositiveInfinity, double.PositiveInfinity);

        double burnout = Math.Sqrt(vInf * vInf + 2.0 * gravity.Mu(primary) / r);
        double scale = burnout / burnVelLen;
        var burnedVel = new Vec2D(burnVel.X * scale, burnVel.Y * scale);

        var chain = PatchedConicsChain.Walk(burnPos, burnedVel, primary, tBurn, target, candidates, gravity: gravity);
        // The cost prices the burn as the speed change; the miss is 0 once the target is reached,
        // otherwise the closest approach.
        return (ArrivalCost(chain, target, Math.Abs(burnout - burnVelLen)), chain.ReachedTarget ? 0 : chain.ClosestApproach);
    }

    /// <summary>Scoring of a shooting trial by what it delivers. A chain that misses the target goes by how
    /// far it misses, above everything else; an arrival whose periapsis stays in the outer part of the sphere
    /// only grazes and goes by that depth; an arrival below the minimum safe radius is priced above any safe
    /// one; otherwise the delta-v decides.</summary>
    internal static double ArrivalCost(PatchedConicsChain.WalkResult chain, CelestialBody target, double deltaV)
    {
        // Example with a sphere of 1e8 m: no reach costs 1e15 plus the closest approach; a
        // periapsis of 7e7 m grazes at 1e12+0.7; a deeper one below the safe radius costs 1e9 plus
        // delta-v. Missing entry elements count as periapsis 0, and NaN lands in the grazing tier.
        if (!chain.ReachedTarget)
            return NoReachCostBase + chain.ClosestApproach;
        double deepest = chain.TargetEntryElements?.PeriapsisRadius ?? 0;
        if (!(deepest <= SolidEncounterSoiFraction * target.SoiRadius))
            return GrazingCostBase + deepest / target.SoiRadius;
        if (deepest < target.MinSafeManeuverRadius)
            return UnsafeArrivalCostBase + deltaV;
        return deltaV;
    }

    private static (double Time, double Cost, double Miss) GoldenSectionMinChainCost(
        double lo, double hi, KeplerianElements vesselLocalOrbit, CelestialBody primary,
        CelestialBody target, double evalTime, double vInf,
        IEnumerable<CelestialBody> candidates, GravityParameters gravity, CancellationToken cancellationToken = default)
    {
        // Refines to within 1 s over at most 25 iterations, then evaluates the chosen time again
        // to get its miss.
        double bestTime = GoldenSection.MinimizeArgument(
            new ChainCost(vesselLocalOrbit, primary, target, evalTime, vInf, candidates, gravity),
            lo, hi, ExcessRefineIterations, tolerance: 1.0, cancellationToken);
        (double cost, double miss) = ChainCostForBurn(bestTime, vesselLocalOrbit, primary, target, evalTime, vInf, candidates, gravity);
        return (bestTime, cost, miss);
    }

    /// <summary>
    /// Searches other excess speeds around <paramref name="vInf"/> when the chosen burn only
    /// grazes, keeping only burns whose dv stays within budget of the cheapest tangent burn.
    /// </summary>
    private static (
        (double Time, double Cost, double Miss) Root, double ExcessSpeed) SearchExcessSpeed(
        (double Time, double Cost, double Miss) start, double vInf, double lo, double hi,
        KeplerianElements vesselLocalOrbit, CelestialBody primary,
        CelestialBody target, double evalTime,
        List<CelestialBody> bodies, GravityParameters gravity, CancellationToken cancellationToken)
    {
        // Searches other speeds with the start kept as the baseline. A candidate replaces it only
        // when cheaper and within budget of the cheapest tangent burn in the window.
        var best = start;
        double bestV = vInf;
        // The window is one period, so each step is period/48.
        double step = (hi - lo) / ExcessSearchTimeSamples;

        double floorDv = double.PositiveInfinity;
        for (int s = 0; s <= ExcessSearchTimeSamples; s++)
            floorDv = Math.Min(floorDv, TangentBurnDeltaV(
                vesselLocalOrbit, primary, evalTime, lo + step * s, vInf, gravity));
        double budget = ExcessSearchCostFactor * floorDv;

        for (double factor = ExcessSearchLow; factor <= ExcessSearchHigh + 1e-9; factor += ExcessSearchStep)
        {
            if (Math.Abs(factor - 1.0) < SettledOrbitTolerance) continue; // the entry root already searched this one
            double v = vInf * factor;

            // Starts with infinite cost, so the first finite trial replaces it.
            var candidate = (lo, double.PositiveInfinity, double.PositiveInfinity);
            for (int s = 0; s <= ExcessSearchTimeSamples; s++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                double tTrial = lo + step * s;
                (double cost, double miss) = ChainCostForBurn(tTrial, vesselLocalOrbit, primary, target, evalTime, v, bodies, gravity);
                if (cost < candidate.Item2)
                    candidate = (tTrial, cost, miss);
            }
            var refined = GoldenSectionMinChainCost(
                Math.Max(lo, candidate.Item1 - step), Math.Min(hi, candidate.Item1 + step),
                vesselLocalOrbit, primary, target, evalTime, v, bodies, gravity, cancellationToken);
            if (!(refined.Item2 <= candidate.Item2))
                refined = candidate;

            if (refined.Item2 < best.Item2 && TangentBurnDeltaV(vesselLocalOrbit, primary, evalTime, refined.Item1, v, gravity) <= budget)
            {
                best = refined;
                bestV = v;
            }
        }

        // The speed range begins at ±10% of the entry speed, and the time range at one coarse
        // step; both halve each round.
        double dvStep = 0.1 * vInf;
        double timeStep = step;
        for (int round = 0; round < ExcessRefineRounds && best.Item2 >= GrazingCostBase; round++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The lower speed bound is clamped at zero.
            double v = GoldenSection.MinimizeArgument(
                new ExcessCost(best.Item1, vesselLocalOrbit, primary, target, evalTime, bodies, gravity),
                Math.Max(0, bestV - dvStep), bestV + dvStep,
                maxIterations: ExcessRefineIterations, tolerance: ExcessRefineSpeedTolerance, cancellationToken);
            (double cost, double miss) = ChainCostForBurn(best.Item1, vesselLocalOrbit, primary, target, evalTime, v, bodies, gravity);
            if (cost < best.Item2 && TangentBurnDeltaV(vesselLocalOrbit, primary, evalTime, best.Item1, v, gravity) <= budget)
            {
                best = (best.Item1, cost, miss);
                bestV = v;
            }

            // After each speed change the burn time is refined again around the best, using the
            // new speed.
            var recentered = GoldenSectionMinChainCost(
                Math.Max(lo, best.Item1 - timeStep), Math.Min(hi, best.Item1 + timeStep),
                vesselLocalOrbit, primary, target, evalTime, bestV, bodies, gravity, cancellationToken);
            if (recentered.Item2 < best.Item2 &&
                TangentBurnDeltaV(vesselLocalOrbit, primary, evalTime, recentered.Item1, bestV, gravity) <= budget)
            {
                best = recentered;
            }

            dvStep *= 0.5;
            timeStep *= 0.5;
        }

        return (best, bestV);
    }

    /// <summary>
    /// The prograde dv that turns the current speed into <paramref name="vInf"/> of
    /// excess at the burn's own radius.
    /// </summary>
    private static double TangentBurnDeltaV(
        KeplerianElements vesselLocalOrbit, CelestialBody primary,
        double evalTime, double tBurn, double vInf, GravityParameters gravity)
    {
        // The speed change needed to reach the burnout speed for the given excess at this radius;
        // a non-positive or NaN radius gives infinity.
        var state = OrbitSolver.StateAtTime(vesselLocalOrbit, tBurn - evalTime);
        double r = state.Position.Length;
        return !(r > 0)
            ? double.PositiveInfinity
            : Math.Abs(Math.Sqrt(vInf * vInf + 2.0 * gravity.Mu(primary) / r) - state.Velocity.Length);
    }

    private static BodyInterceptPrediction? PlanDescendingIntercept(KeplerianElements vesselLocalOrbit, CelestialBody primary, CelestialBody lca, double evalTime)
    {
        // Samples 257 times over one period and picks the moment where the craft moves slowest
        // relative to the ancestor. The ancestor's velocity is read once, at the current time, for
        // every sample.
        double period = vesselLocalOrbit.Period;
        if (!double.IsFinite(period) || period <= 0) return null;

        var lcaState = lca.StateAtTime(evalTime, null);

        double bestTime = evalTime;
        double bestDvSq = double.PositiveInfinity;
        for (int i = 0; i <= 256; i++)
        {
            double t = evalTime + period * i / 256.0;
            var craftState = OrbitSolver.StateAtTime(vesselLocalOrbit, t - evalTime);
            var primaryState = primary.StateAtTime(t, null);
            // Craft velocity in the primary frame plus the primary's velocity relative to the
            // ancestor.
            double relVx = craftState.Velocity.X + (primaryState.Velocity.X - lcaState.Velocity.X);
            double relVy = craftState.Velocity.Y + (primaryState.Velocity.Y - lcaState.Velocity.Y);
            double dvSq = relVx * relVx + relVy * relVy;
            if (dvSq < bestDvSq)
            {
                bestDvSq = dvSq;
                bestTime = t;
            }
        }

        var burnPrimaryState = primary.StateAtTime(bestTime, null);
        var burnLcaState = lca.StateAtTime(bestTime, null);
        var burnPos = burnPrimaryState.Position;
        var lcaPos = burnLcaState.Position;
        double dx = burnPos.X - lcaPos.X;
        double dy = burnPos.Y - lcaPos.Y;
        double dist = Math.Sqrt(dx * dx + dy * dy);
        // The miss is the primary's distance from the ancestor minus the ancestor's radius, never
        // below zero.
        double miss = Math.Max(0, dist - lca.Radius);

        var craftBurnState = OrbitSolver.StateAtTime(vesselLocalOrbit, bestTime - evalTime);

        // Encounter equals burn, and the objective asks for zero excess.
        var prediction = new BodyInterceptPrediction
        {
            BurnTime = bestTime,
            BurnPosition = craftBurnState.Position,
            EncounterTime = bestTime,
            EncounterPosition = craftBurnState.Position,
            TargetPosition = Vec2D.Zero,
            MissDistance = miss,
            InSoi = miss < lca.SoiRadius,
            Objective = BurnObjective.HyperbolicExcess(0),
        };
        return prediction;
    }

    /// <summary>
    /// Walks up from child; a body counts as its own ancestor.
    /// </summary>
    private static bool IsAncestorOf(CelestialBody child, CelestialBody ancestor)
    {
        for (var walk = child; walk != null; walk = walk.Parent)
        {
            if (ReferenceEquals(walk, ancestor)) return true;
        }
        return false;
    }


    /// <summary>
    /// Returns the original target object when promotion leaves the body unchanged.
    /// </summary>
    private static NavTarget PromoteEncounterTarget(NavTarget target, CelestialBody primary)
    {
        if (target is not IBodyNavTargetMarker marker) return target;
        var promoted = NavTargetSoiEntry.PromoteTarget(marker.Body, primary);
        return ReferenceEquals(promoted, marker.Body) ? target : NavTarget.Body(promoted);
    }

    /// <summary>
    /// Collects a's ancestry, then walks up from b. If either body lies above the other it is the
    /// result; null means separate trees.
    /// </summary>
    private static CelestialBody? LowestCommonAncestor(CelestialBody a, CelestialBody b)
    {
        var ancestorsOfA = new HashSet<CelestialBody>();
        for (var walk = a; walk != null; walk = walk.Parent) ancestorsOfA.Add(walk);
        for (var walk = b; walk != null; walk = walk.Parent)
        {
            if (ancestorsOfA.Contains(walk)) return walk;
        }
        return null;
    }

    /// <summary>
    /// Whether a burn's transfer actually reaches its arrival body once walked down the
    /// patched-conic chain (<see cref="PatchedConicsChain.WalkResult.ReachedTarget"/>).
    /// </summary>
    private static bool ReachesOnPath(
        BodyInterceptPrediction burn, CelestialBody primary, CelestialBody arrivalBody,
        IReadOnlyList<CelestialBody> bodies, GravityParameters gravity)
    {
        // A burn without a transfer orbit is accepted without walking.
        var transfer = burn.TransferOrbit;
        if (transfer is null) return true;

        // The transfer is rooted at the burn time, so its state is read at zero.
        var state = OrbitSolver.StateAtTime(transfer, 0);
        return PatchedConicsChain.Walk(
            state.Position, state.Velocity, primary, burn.BurnTime, arrivalBody,
            bodies, gravity: gravity).ReachedTarget;
    }
}
