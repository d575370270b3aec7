/*
 * Walks a ship's trajectory across patched conics to find where it enters a chosen body's sphere
 * of influence. Each pass predicts one conic leg's SOI exit, its earliest child SOI entry and any
 * surface impact, then steps to whichever transition comes first. Stepping continues until the
 * entry is into the nav target, or until an impact, a leg with no further event, a refused
 * transition or the exhausted pass budget ends it with null. PromoteTarget separately maps a
 * target to the body on its branch of the hierarchy that sits directly under primary or under one
 * of primary's ancestors.
 */
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Orbit;

public sealed class NavTargetSoiEntry
{
    /// <summary>
    /// Absolute evaluation time at which the predicted path crosses into the nav target's sphere of
    /// influence.
    /// </summary>
    public required double EntryEvalTime { get; init; }

    public required Vec2D EntryPositionInParent { get; init; }

    /// <summary>
    /// The primary being orbited on the leg that ends in the entry, not the target itself.
    /// </summary>
    public required CelestialBody EntryParent { get; init; }

    /// <summary>
    /// Climbs from target through its parents and stops at the body whose parent is primary or an
    /// ancestor of primary. Example: primary is planet P orbiting star S, and target is moon M of
    /// planet Q, which also orbits S; the loop steps from M to Q, finds that S is P's ancestor, and
    /// returns Q. A target whose parent is primary, or which has no parent, comes back unchanged.
    /// </summary>
    public static CelestialBody PromoteTarget(
        CelestialBody target,
        CelestialBody primary)
    {
        CelestialBody promoted = target;
        HashSet<CelestialBody> visited = [];
        while (promoted.Parent != null && promoted.Parent != primary)
        {
            // A repeat visit means the parent links form a loop, so the unpromoted target is
            // returned.
            if (!visited.Add(promoted))
                return target;
            CelestialBody parent = promoted.Parent;
            // The next parent is shared with primary's lineage, so promoted is already the branch
            // under that common ancestor.
            if (IsAncestorOf(primary, parent))
                break;
            promoted = parent;
        }

        return promoted;
    }

    /// <summary>
    /// Walks up from child, including child itself, and reports whether ancestor appears; a loop in
    /// the parent links answers false.
    /// </summary>
    private static bool IsAncestorOf(CelestialBody child, CelestialBody ancestor)
    {
        HashSet<CelestialBody> visited = [];
        for (CelestialBody? cursor = child; cursor != null; cursor = cursor.Parent)
        {
            if (cursor == ancestor)
                return true;
            if (!visited.Add(cursor))
                return false;
        }

        return false;
    }

    public static NavTargetSoiEntry? Find(
        KeplerianElements elements,
        CelestialBody primary,
        CelestialBody navTarget,
        double evalTime,
        IEnumerable<CelestialBody> candidates,
        GravityParameters gravity = default)
    {
        // The ship already orbits the target, so there is no entry to find.
        if (primary == navTarget)
            return null;

        KeplerianElements currentEl = elements;
        CelestialBody currentPrimary = primary;
        double currentTime = evalTime;
        // Collections are used as they are; any other sequence is copied once, so every
        // PredictEntry call sees the same bodies and the budget matches their count.
        IEnumerable<CelestialBody> bodySource = PatchedConicsChain.ReuseOrMaterializeCandidates(
            candidates, out int bodyCount);
        int budget = PatchedConicsChain.TraversalBudgetForBodyCount(bodyCount);
        PatchedConicsChain.TraversalGuard traversalGuard = new(bodySource);

        for (int iter = 0; iter < budget; iter++)
        {
            PatchedConicsPrediction? prediction = PatchedConicsPredictor.PredictExit(
                currentEl, currentPrimary, currentTime, gravity);
            double? exitOffset = prediction == null ? null : prediction.ExitEvalTime - currentTime;
            PatchedConicsEntry? entry = PatchedConicsPredictor.PredictEntry(
                currentEl, currentPrimary, currentTime, bodySource, exitOffset, gravity);

            // An entry wins only when it is strictly earlier than the exit; with no exit
            // predicted, any entry wins.
            bool entryBeforePatchExit = entry != null &&
                                        (prediction == null || entry.EntryEvalTime < prediction.ExitEvalTime);
            double? nextEvent = entryBeforePatchExit
                ? entry!.EntryEvalTime
                : prediction?.ExitEvalTime;

            // A surface impact before the next transition ends the path; with no next event, any
            // predicted impact counts.
            if (PatchedConicsPredictor.PredictImpactBefore(
                        currentEl, currentPrimary, currentTime, nextEvent)
                    .HasValue)
                return null;

            if (entryBeforePatchExit && entry != null)
            {
                if (entry.EntryPrimary == navTarget)
                {
                    return new NavTargetSoiEntry
                    {
                        EntryEvalTime = entry.EntryEvalTime,
                        EntryPositionInParent = entry.EntryPositionInParent,
                        EntryParent = currentPrimary
                    };
                }

                // The guard may refuse a transition, which ends the search with null.
                if (!traversalGuard.TryAdvance(
                            currentPrimary, entry.EntryPrimary, currentTime, entry.EntryEvalTime))
                    return null;
                currentEl = entry.EntryElements;
                currentPrimary = entry.EntryPrimary;
                currentTime = entry.EntryEvalTime;
                continue;
            }

            if (prediction != null)
            {
                if (!traversalGuard.TryAdvance(
                            currentPrimary, prediction.PostPrimary, currentTime, prediction.ExitEvalTime))
                    return null;
                currentEl = prediction.PostElements;
                currentPrimary = prediction.PostPrimary;
                currentTime = prediction.ExitEvalTime;
                continue;
            }

            // Neither an entry nor an exit: the path never leaves this SOI, so the target is not
            // reached.
            return null;
        }

        return null;
    }
}
