/*
 * Validates EVA drafts (new builds, edits and detaches of existing craft) on a copy of the world
 * and then adopts that copy into the live world. CommitBatch calls StageBatch, which checks the
 * suit and the operation bindings, copies the simulation state, and releases removed parts into
 * the trial suit's bag. It then gathers transported supply and applies each operation to the trial
 * world through ApplyEdit or ApplyDraft. After that it checks import-group bounds and re-runs hull
 * validation across the whole batch. BatchQuote and CheckBatch use the same staging and discard
 * the trial world, and Commit wraps a single draft as a one-operation batch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarleZa.Core.Colony;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Scripting;

namespace GarleZa.Core.Sim;

/// <summary>Earth-shaped import rules for EVA drafts attached to a rocket.</summary>
public static partial class EvaDraftConstruction
{
    /// <summary>Maximum draft arrival speed relative to the target.</summary>
    public const double MaxRelativeVelocityMps = 50;

    /// <summary>Maximum largest draft axial extent allowed at import.</summary>
    public const double MaxImportExtentMetres = 2000;

    /// <summary>Draft speed still treated as "just waiting" beside the suit.</summary>
    public const double RestFrameToleranceMps = 10;

    /// <summary>Suit relative-frame range for a resting draft use.</summary>
    public const double RestFrameRangeMetres = 1000;

    private const double PartPosePositionToleranceMetres = 1e-7;
    private const double PartPoseAngleToleranceRadians = 1e-9;
    internal const double UntouchedPositionToleranceMetres = 1e-5;
    internal const double UntouchedAngleToleranceRadians = 1e-7;

    /// <summary>One atomic build, detach or combined edit in a historiless draft batch.</summary>
    public static DraftQuote BatchQuote(
        WorldState world,
        Vessel suit,
        IReadOnlyList<BatchOperation> operations,
        string payerKey = null)
    {
        // Runs the full staging on a world copy and keeps only the quote. On a refusal the quote
        // carries that refusal and the totals gathered up to the failing operation.
        return StageBatch(world, suit, operations, payerKey).Result.Quote;
    }

    /// <summary>Cross-operation EVA batch validation without mutation.</summary>
    public static EvaBuildRefusal CheckBatch(
        WorldState world,
        Vessel suit,
        IReadOnlyList<BatchOperation> operations,
        string payerKey = null)
    {
        // Uses the same staging as CommitBatch, so a refusal here matches what a commit would
        // report before any staged validator runs.
        return StageBatch(world, suit, operations, payerKey).Result.Refusal;
    }

    /// <summary>Validates every operation cumulatively against one staged world before changing the live world.</summary>
    public static BatchResult CommitBatch(
        WorldState world,
        Vessel suit,
        IReadOnlyList<BatchOperation> operations,
        string payerKey = null,
        Func<WorldState, EvaBuildRefusal> validateStaged = null)
    {
        var staged = StageBatch(world, suit, operations, payerKey);
        // Refused results always carry a null staged world, so either test stops a failed batch
        // before adoption.
        if (staged.Result.Refusal != EvaBuildRefusal.None || staged.World == null) return staged.Result;
        // The caller's validator sees the fully built trial world only after every built-in check
        // has passed.
        var stagedRefusal = validateStaged != null ? validateStaged(staged.World) : EvaBuildRefusal.None;
        if (stagedRefusal != EvaBuildRefusal.None)
        {
            // Clears the vessel id lists so a caller cannot act on vessels that will never exist
            // in the live world.
            return staged.Result with
            {
                Refusal = stagedRefusal, Quote = staged.Result.Quote with { Refusal = stagedRefusal },
                VesselIds = Array.Empty<string>(), RemovedVesselIds = Array.Empty<string>(),
            };
        }
        // Forced ids cover the suit, every edit target and every vessel the batch changed, so the
        // adopted state replaces exactly those entries.
        var changed = world.AdoptEvaDraftBatch(
            staged.World,
            staged.ForcedIds,
            staged.AutomationTransfers);
        return staged.Result with { ChangedVesselIds = changed };
    }

    /// <summary>
    /// Returns the instance ids of parts on a resulting vessel that are new, moved or reconfigured
    /// relative to the edit's original. It returns null for vessels that come from a new build,
    /// which has no original. A part found in both original and draft at the same place with the
    /// same settings is skipped; a part missing from the original is always added.
    /// </summary>
    private static HashSet<string> ChangedParts(
        IReadOnlyList<BatchOperation> operations,
        string vesselId,
        Vessel vessel)
    {
        var operation = EditedOperationFor(operations, vessel);
        if (operation?.Original == null) return null;
        var changed = new HashSet<string>(StringComparer.Ordinal);
        foreach (var part in vessel.Blueprint.Parts)
        {
            var before = operation.Original.ByInstanceId(part.InstanceId);
            if (before != null)
            {
                var after = operation.Draft.ByInstanceId(part.InstanceId);
                if (after == null || (SamePlace(operation.Original, before, operation.Draft, after)
                    && SameSettingsAtPose(before, after))) continue;
            }
            changed.Add(part.InstanceId);
        }
        return changed;
    }

    /// <summary>
    /// Matching by vessel id is tried across all operations before split source, so a piece split
    /// off an edited target maps back to that edit only when no operation targets the piece itself.
    /// </summary>
    private static BatchOperation EditedOperationFor(IReadOnlyList<BatchOperation> operations, Vessel vessel)
    {
        foreach (var operation in operations)
            if (operation.TargetVesselId == vessel.Id) return operation;
        foreach (var operation in operations)
            if (operation.TargetVesselId == vessel.SplitSourceId) return operation;
        return null;
    }

    private static StagedBatch StageBatch(
        WorldState world,
        Vessel suit,
        IReadOnlyList<BatchOperation> operations,
        string payerKey)
    {
        // These totals are captured by Refused, so a refusal quote reports cost, spending and bag
        // use accumulated before the failure.
        var cost = MaterialBill.Zero;
        var spent = MaterialBill.Zero;
        var bagUsed = 0;
        var budget = MaterialBill.Zero;
        var transported = MaterialBill.Zero;
        var reusedPlacements = new List<ReusedPlacement>();
        var targets = new HashSet<string>(StringComparer.Ordinal);
        StagedBatch Refused(EvaBuildRefusal refusal, int index, HullClash? clash = null)
        {
            var quote = new DraftQuote(
                cost, budget, transported, spent, bagUsed, refusal) { Clash = clash };
            // An index of -1 marks a refusal that belongs to the whole batch rather than to one
            // operation.
            var result = new BatchResult(refusal, quote, Array.Empty<string>(), Array.Empty<string>()) { FailedOperationIndex = index };
            return new StagedBatch(null, result, null);
        }
        // The suit must be the same instance the world holds for its id, an astronaut, and have a
        // live astronaut state.
        if (world.ById(suit.Id) != suit || suit.Kind != VesselKind.Astronaut
            || suit.State.Astronaut is not { IsDead: false })
            return Refused(EvaBuildRefusal.NoSuit, -1);
        if (!WorldEditPolicy.AllowsPermanentEdits(world))
            return Refused(EvaBuildRefusal.PrivateTimeline, -1);
        // Reject malformed part bindings before materialising the trial world.
        for (var index = 0; index < operations.Count; index++)
        {
            var operation = operations[index];
            if (operation.ImportGroupByPart != null)
            {
                foreach (var (partId, sourceId) in operation.ImportGroupByPart)
                {
                    // An import binding needs a non-empty source id of at most 128 characters. It
                    // must name a part that exists in the draft and did not exist in the original,
                    // so only newly added parts can join an import group.
                    if (string.IsNullOrEmpty(sourceId) || sourceId.Length > 128
                        || operation.Draft.ByInstanceId(partId) == null
                        || operation.Original?.ByInstanceId(partId) != null)
                        return Refused(EvaBuildRefusal.ImportGroupInvalid, index);
                }
            }
            // A new build has no target, so it must also carry no original.
            if (operation.TargetVesselId == null)
            {
                if (operation.Original != null) return Refused(EvaBuildRefusal.EvaActionInvalid, index);
                continue;
            }
            // Every edit needs an original, and the set rejects a second operation on the same
            // target. The set then also serves as the ignored-collision list and the source of
            // removed vessel ids.
            if (operation.Original == null || !targets.Add(operation.TargetVesselId))
                return Refused(EvaBuildRefusal.EvaActionInvalid, index);
            var target = world.ById(operation.TargetVesselId);
            if (target == null) return Refused(EvaBuildRefusal.NoSuchCraft, index);
            // An edit or detach must exactly replace the independently captured target prior produced
            // by its original conversation/construction snapshot. Re-planning against a changed target
            // would silently reapply a stale operation.
            if (target.Blueprint == null
                || (!OriginalMatches(target.Blueprint, operation.Original, null)
                    && !OriginalMatches(target.Blueprint, operation.Original, StoreBaseline(target))))
                return Refused(EvaBuildRefusal.EvaActionInvalid, index);
        }
        // One trial world is mutated by every operation, so edits, detaches and new builds share
        // part identity, supply/bag accounting and a merged final hull/route validation policy.
        WorldState trial;
        // Copying can throw InvalidOperationException, which is reported as a refusal instead of
        // escaping.
        try { trial = world.CopySimulationState(null); }
        catch (InvalidOperationException) { return Refused(EvaBuildRefusal.StagingUnavailable, -1); }
        // Autopilot instances are recorded before any edit so split pieces that still hold the
        // same instance can be found later by reference.
        var originalAutomation = new Dictionary<string, IFlightAutomation>(StringComparer.Ordinal);
        foreach (var worldVessel in trial.Vessels)
        {
            if (worldVessel.Autopilot is { } automation)
                originalAutomation.Add(worldVessel.Id, automation);
        }
        // From here on every check runs against the trial copy of the suit, not the live one.
        var live = trial.ById(suit.Id);
        var payer = ColonyOwnership.PlayerOf(trial, live, payerKey);
        budget = EvaConstruction.WeldBudget(trial, live, payer);
        var bag = SuitInventory.Bag(live);
        // Maps each edit target to the ids of parts it removes. It is also passed as excluded
        // supply parts, so removed hardware is not counted again as transported supply.
        var changed = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        // Removals release connected material before work resumes, so one batch can reuse one
        // original/spare without permitting removed disconnected routes to count as reachable.
        for (var index = 0; index < operations.Count; index++)
        {
            var operation = operations[index];
            if (operation.TargetVesselId == null) continue;
            var target = trial.ById(operation.TargetVesselId);
            var capability = EvaConstruction.Editable(trial, live, target);
            if (capability != EvaBuildRefusal.None) return Refused(capability, index);
            // Any existing part whose instance id is absent from the draft is treated as removed.
            var whole = BlueprintSurgery.IdSet(operation.Draft.Parts);
            var removed = new HashSet<string>(StringComparer.Ordinal);
            changed.Add(target.Id, removed);
            // Reach is measured before anything is removed, so parts the suit could reach on the
            // intact vessel still count as reachable.
            var reachableBeforeRemoval =
                EvaConstruction.DraftReachableParts(live, target);
            // An edit that binds import groups needs at least one reachable part on the target.
            if (operation.ImportGroupByPart is { Count: > 0 }
                && reachableBeforeRemoval.Count == 0)
                return Refused(EvaBuildRefusal.OutOfReach, index);
            foreach (var existing in target.Blueprint.Parts)
            {
                if (whole.Contains(existing.InstanceId)) continue;
                removed.Add(existing.InstanceId);
                var removal = EvaConstruction.DraftRemovalRefusal(
                    trial,
                    live,
                    target,
                    existing,
                    whole);
                if (removal != EvaBuildRefusal.None) return Refused(removal, index);
                // Only reachable removed parts are credited to the bag as temporary templates;
                // unreachable removed parts disappear without returning material.
                if (reachableBeforeRemoval.Contains(existing.InstanceId))
                {
                    // Parts with a locked tank taper go through the taper-keeping add, so the
                    // template keeps that shape.
                    var template = TemporaryTemplate(target, existing);
                    bag = template.LockedTankTaper.HasValue
                        ? SuitInventory.AddKeepingTaper(bag, template)
                        : SuitInventory.Add(bag, template);
                }
            }
            // Plans the store changes for the edit against the original's spares. Items taken out
            // of stores join the bag the same way removed parts do.
            var storeRefusal = PlanStores(
                trial,
                target,
                operation.Draft,
                operation.Original.Spares,
                whole,
                reachableBeforeRemoval,
                out var storeEdit,
                out _);
            if (storeRefusal != EvaBuildRefusal.None) return Refused(storeRefusal, index);
            foreach (var (_, taken) in storeEdit.TakenOut)
                bag = taken.LockedTankTaper.HasValue
                    ? SuitInventory.AddKeepingTaper(bag, taken)
                    : SuitInventory.Add(bag, taken);
        }
        // The bag is written once after all removals, so every later operation can draw on
        // material released by any edit in the batch.
        SuitInventory.SetBag(live, bag);
        transported = TransportedSupply.Gather(
            trial, live.PrimaryBody, live.State.Position, 250, payer, live, excludePartIds: changed).Available;
        var changedVessels = new HashSet<string>(StringComparer.Ordinal);
        var bounds = new Dictionary<string, ImportBounds>(StringComparer.Ordinal);
        var firstBoundOperation = new Dictionary<string, int>(StringComparer.Ordinal);
        // OrderBy is stable, so operations without import groups run first in their original order
        // and grouped ones follow. The original index is kept for failure reporting.
        foreach (var index in Enumerable.Range(0, operations.Count).OrderBy(
            value => operations[value].ImportGroupByPart == null ? 0 : 1))
        {
            var operation = operations[index];
            var ownedParts = operation.ImportGroupByPart?.Keys.ToHashSet(StringComparer.Ordinal);
            var result = operation.TargetVesselId != null
                ? ApplyEdit(
                    trial, live, trial.ById(operation.TargetVesselId), trial.ById(operation.TargetVesselId).Blueprint,
                    operation.Draft, payer, excludedSupplyParts: changed, ignoredCollisionIds: targets,
                    importedPartIds: ownedParts, sparesBefore: operation.Original.Spares)
                : ApplyDraft(
                    trial, live, operation.Draft, operation.RelativeOffset, operation.RelativeAngle, payer,
                    excludedSupplyIds: null, ignoredCollisionIds: targets, relativeVelocity: operation.RelativeVelocity,
                    excludedSupplyParts: changed, importedPartIds: ownedParts);
            // Totals are added before the refusal check, so a refusal quote includes the failing
            // operation's cost.
            cost += result.Quote.Cost;
            spent += result.Quote.Spent;
            bagUsed += result.Quote.BagUsed;
            if (result.Refusal != EvaBuildRefusal.None)
                return Refused(result.Refusal, index, result.Quote.Clash);
            reusedPlacements.AddRange(result.Quote.ReusedPlacements);
            foreach (var id in result.VesselIds) changedVessels.Add(id);
            if (operation.ImportGroupByPart == null) continue;
            // Records the first operation that uses each group, so a bounds refusal points at that
            // operation.
            foreach (var group in operation.ImportGroupByPart.Values)
                if (bounds.TryAdd(group, ImportBounds.Empty)) firstBoundOperation.Add(group, index);
            foreach (var id in result.VesselIds)
            {
                var changedVessel = trial.ById(id);
                if (changedVessel == null) continue;
                // The completed hull/route result is local to the reachable subgraph. Measure only
                // those completed polygons so a later deliberate fleet connection cannot make the
                // earlier part appear de-imported without mutating the adopted result.
                foreach (var (partId, vertices) in EvaConstruction.DraftReachPolygons(changedVessel))
                {
                    if (!operation.ImportGroupByPart.TryGetValue(partId, out var group))
                        continue;
                    // Each reachable polygon of a group part adds its distance from the suit and
                    // its vertices to that group's running bounds.
                    bounds[group] = bounds[group].With(
                        EvaConstruction.DistanceToPolygon(
                            live.State.Position, vertices),
                        vertices);
                }
            }
        }
        // A group fails when its accumulated bounds refuse, reported at the first operation that
        // used it.
        foreach (var (group, imported) in bounds)
        {
            var refusal = imported.Refusal;
            if (refusal != EvaBuildRefusal.None) return Refused(refusal, firstBoundOperation[group]);
        }
        // Final whole-batch geometry is authoritative. A vessel changed by an operation but left
        // detached/overlapping after all operations still refuses the unit rather than reporting
        // success for one resulting piece and leaving another invalid.
        foreach (var id in changedVessels)
        {
            var result = trial.ById(id);
            if (result == null) continue;
            // ChangedParts gives null for vessels from new builds. For edited vessels it narrows
            // the hull check to parts the batch actually touched.
            var refusal = EvaConstruction.DraftHullRefusal(
                trial, live, result, out var clash, result, null,
                ChangedParts(operations, id, result), null, false);
            if (refusal == EvaBuildRefusal.None) continue;
            // A clash on an edited vessel is attributed to the edit's target id, which the client
            // knows, rather than to a piece id created in the trial.
            var assembly = clash.HasValue ? EditedOperationFor(operations, result)?.TargetVesselId : null;
            if (assembly != null) clash = clash.GetValueOrDefault() with { DraftVesselId = assembly };
            return Refused(refusal, -1, clash);
        }
        // Vessels created by one operation and consumed by a later one are dropped from the
        // changed list.
        changedVessels.RemoveWhere(id => trial.ById(id) == null);
        // A target counts as removed when no vessel with its id is left in the trial, for example
        // after a full detach or a split.
        var removedVesselIds = targets.Where(id => trial.ById(id) == null).ToArray();
        var ids = new HashSet<string>(targets, StringComparer.Ordinal) { suit.Id };
        foreach (var id in changedVessels) ids.Add(id);
        // The bag left over is reported as the quote's temporary bag, and the trial suit's bag is
        // then emptied so it is not adopted into the live world.
        var worldBag = SuitInventory.Bag(live);
        var batchQuote = new DraftQuote(cost, budget, transported, spent, bagUsed, EvaBuildRefusal.None)
        {
            TemporaryBag = worldBag, ReusedPlacements = reusedPlacements,
        };
        SuitInventory.SetBag(live, SuitInventory.Empty);
        // A new split piece that still carries its source's autopilot instance takes that automation over.
        var transfers = new Dictionary<string, string>(StringComparer.Ordinal);
        // Only vessels absent from the live world are checked. One inherits its source's
        // automation only while it holds the exact instance recorded before staging.
        foreach (var trialVessel in trial.Vessels)
        {
            if (world.ById(trialVessel.Id) != null) continue;
            var source = trialVessel.SplitSourceId;
            if (source != null && originalAutomation.TryGetValue(source, out var original)
                && ReferenceEquals(original, trialVessel.Autopilot))
                transfers.Add(source, trialVessel.Id);
        }
        var batchResult = new BatchResult(EvaBuildRefusal.None, batchQuote, changedVessels.ToArray(), removedVesselIds);
        return new StagedBatch(trial, batchResult, ids) { AutomationTransfers = transfers };
    }

    /// <summary>
    /// Returns true when a draft velocity is close to rest: within 10 m/s of zero, of the suit, or
    /// of any other vessel on the same primary body within 1000 of the suit. For example, with the
    /// suit at 100 m/s, a velocity of 105 m/s passes through the suit test.
    /// </summary>
    private static bool AtRestOnSomething(WorldState world, Vessel suit, Vec2D velocity)
    {
        if (velocity.Length <= RestFrameToleranceMps
            || (velocity - suit.State.Velocity).Length <= RestFrameToleranceMps) return true;
        for (var index = 0; index < world.Vessels.Count; index++)
        {
            var other = world.Vessels[index];
            if (!ReferenceEquals(other, suit) && ReferenceEquals(other.PrimaryBody, suit.PrimaryBody)
                && (other.State.Position - suit.State.Position).Length <= RestFrameRangeMetres
                && (velocity - other.State.Velocity).Length <= RestFrameToleranceMps) return true;
        }
        return false;
    }

    /// <summary>Quotes a manual EVA build from its removable load.</summary>
    public static DraftQuote Quote(
        WorldState world, Vessel suit, GridBlueprint blueprint, string payerKey = null)
    {
        // Prepares the blueprint without any pose, so the quote covers material and supply only.
        return Prepare(world, suit, blueprint, payerKey).Quote;
    }

    /// <summary>Validates the authoritative import pose without moving hardware.</summary>
    public static EvaBuildRefusal Check(
        WorldState world,
        Vessel suit,
        GridBlueprint blueprint,
        Vec2D relativeOffset,
        double relativeAngle,
        string payerKey = null)
    {
        // A preparation refusal is returned before the pose check, so the pose is checked only
        // against a blueprint that passed preparation.
        var prepared = Prepare(world, suit, blueprint, payerKey);
        if (prepared.Quote.Refusal != EvaBuildRefusal.None) return prepared.Quote.Refusal;
        return CheckPose(
            world, suit, prepared.Blueprint, relativeOffset, relativeAngle, out _,
            null, out _, default, null, default, null, true);
    }

    /// <summary>Exact server placement gate for a client-requested manual follow pose.</summary>
    internal static EvaBuildRefusal CheckPlacement(
        WorldState world,
        Vessel suit,
        GridBlueprint blueprint,
        Vec2D relativeOffset,
        double relativeAngle)
        => CheckPose(world, suit, blueprint, relativeOffset, relativeAngle, out _,
            null, out _, default, null, default, null, false);

    /// <summary>Body/map bottom of a payload to _be_ imported at the current suit pose.</summary>
    internal static double PlacementBottom(WorldState world, Vessel suit, GridBlueprint blueprint)
    {
        // Rope parts are stripped first, and the candidate state is placed at the bounding-box
        // centre mapped through the body grid with Y negated. The bottom is the greatest vertex Y
        // over all built pieces, and 0 when no vertex is produced.
        var real = RopePairResolver.WithoutRopeParts(blueprint);
        var grid = PartFrames.BodyGrid(real);
        var centre = GridBlueprintPhysics.Of(real).BboxCentre;
        var localCentre = grid.Apply(new Vec2D(centre.Item1, centre.Item2));
        var candidate = new VesselState { Position = new Vec2D(localCentre.X, -localCentre.Y), Angle = grid.AngleRad };
        var bottom = double.NegativeInfinity;
        foreach (var piece in BuildPieces(world, suit, blueprint, candidate, suit.PrimaryBody.Id, default))
            foreach (var polygon in VesselCollisionGeometry.BuildWorldPolygons(
                         piece, piece.State.Position, piece.State.Angle))
                foreach (var vertex in polygon.Vertices) bottom = Math.Max(bottom, vertex.Y);
        return double.IsFinite(bottom) ? bottom : 0;
    }

    /// <summary>Imports and welds a draft, charging only the material spent.</summary>
    public static DraftResult Commit(
        WorldState world,
        Vessel suit,
        GridBlueprint blueprint,
        Vec2D relativeOffset,
        double relativeAngle,
        string payerKey = null,
        Vec2D relativeVelocity = default,
        Func<WorldState, EvaBuildRefusal> validateStaged = null)
    {
        // A single draft becomes a one-operation batch with no target or original, so it goes
        // through the same staging and adoption as batch edits.
        var result = CommitBatch(world, suit,
            [new BatchOperation(null, null, blueprint, relativeOffset, relativeAngle,
                relativeVelocity)], payerKey, validateStaged);
        // The first resulting vessel id is reported as the primary vessel, or null when none was
        // produced.
        return new DraftResult(
            result.Refusal,
            result.VesselIds.Count > 0 ? result.VesselIds[0] : null,
            result.Quote) { VesselIds = result.VesselIds, ChangedVesselIds = result.ChangedVesselIds };
    }

    private static DraftResult ApplyDraft(
        WorldState world,
        Vessel suit,
        GridBlueprint blueprint,
        Vec2D relativeOffset,
        double relativeAngle,
        string payerKey = null,
        IReadOnlySet<string> excludedSupplyIds = null,
        IReadOnlySet<string> ignoredCollisionIds = null,
        Vec2D relativeVelocity = default,
        IReadOnlyDictionary<string, HashSet<string>> excludedSupplyParts = null,
        IReadOnlySet<string> importedPartIds = null)
    {
        // Supply exclusions are passed through so material released by edits earlier in the batch
        // is not also drawn as transported supply.
        var prepared = Prepare(
            world, suit, blueprint, payerKey, null, null, excludedSupplyIds,
            excludedSupplyParts);
        if (prepared.Quote.Refusal != EvaBuildRefusal.None)
            return new DraftResult(prepared.Quote.Refusal, null, prepared.Quote);
        // Pose validation also builds the pieces, and only these pieces are added to the world.
        var importRefusal = CheckPose(
            world, suit, prepared.Blueprint, relativeOffset, relativeAngle, out var pieces,
            ignoredCollisionIds, out var clashDetail, relativeVelocity, prepared.BodyId,
            prepared.StoreBudget, importedPartIds, true);
        if (importRefusal != EvaBuildRefusal.None)
        {
            var quote = prepared.Quote with { Clash = clashDetail };
            return new DraftResult(importRefusal, null, quote);
        }
        var unresolved = new List<string>();
        // Any rope end left without a partner refuses the draft before any material is spent.
        var ropes = RopePairResolver.PairRopeSegments(pieces, prepared.Blueprint, unresolved);
        if (unresolved.Count > 0)
            return new DraftResult(EvaBuildRefusal.RopeEndsFree, null, prepared.Quote);
        // Supply is spent first and the stock share is paid second; if either fails the draft is
        // refused as short of metal.
        if (!prepared.Supply.Spend(prepared.Quote.Spent)
            || !PayStockShare(world, suit, payerKey, prepared.Quote))
            return new DraftResult(EvaBuildRefusal.NotEnoughMetal, null, prepared.Quote);
        // The suit takes the bag state left on the preparation proxy after the build used bag
        // items.
        SuitInventory.SetBag(suit, SuitInventory.Bag(prepared.BagProxy));
        var ids = new List<string>(pieces.Count);
        foreach (var piece in pieces)
        {
            world.AddVessel(piece);
            ids.Add(piece.Id);
            // Contact between the suit and each new piece is suppressed until 0.75 seconds of sim
            // time from now.
            OrbitalContactResolver.SuppressPair(
                world, suit.Id, piece.Id, world.SimTime + 0.75);
            world.SimEvents.Add(new EvaPartDroppedEvent
            {
                VesselId = suit.Id,
                LooseVesselId = piece.Id,
                PartName = piece.Name,
                WorldPosition = piece.State.Position,
                WasActive = world.ActiveVesselId == suit.Id,
            });
        }
        // Rope pairs are registered only after all their pieces have been added to the world.
        world.RopePairs.AddRange(ropes);
        return new DraftResult(EvaBuildRefusal.None, ids.Count > 0 ? ids[0] : null, prepared.Quote)
        {
            VesselIds = ids,
        };
    }
}
