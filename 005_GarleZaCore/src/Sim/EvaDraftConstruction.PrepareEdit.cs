/*
 * Checks a proposed edit of an existing vessel's fitted parts made from an astronaut's suit,
 * prices it, and optionally builds a placed replacement vessel. PrepareEdit runs a fixed sequence:
 * suit, target and permission checks; per-part checks on kept parts; removal checks on dropped
 * parts; store planning; bond and dock checks; pricing the new parts through Prepare; and, when
 * checkPose is true, positioning a replacement against the old hull and testing reach, fuel and
 * collisions. The first failing check returns a refusal, so each later step relies on the earlier
 * ones having passed. UnmovedPartId and WorldCentre anchor the replacement in the world, and
 * SameLayout compares blueprints with switches reset by UnswitchedPart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarleZa.Core.Colony;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Assemblies;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

public static partial class EvaDraftConstruction
{
    /// <summary>Checks and prices one edit of a hull's fitted parts. With <paramref name="checkPose"/> false it stops before the rebuilt
    /// vessel is placed and tested against the world.</summary>
    private static EditPrepared PrepareEdit(
        WorldState world, Vessel suit, Vessel target, GridBlueprint original, GridBlueprint draft, string? payerKey, bool checkPose,
        IReadOnlyDictionary<string, HashSet<string>>? excludedSupplyParts = null,
        IReadOnlySet<string>? ignoredCollisionIds = null,
        IReadOnlySet<string>? importedPartIds = null,
        IReadOnlyList<PackedSpare>? sparesBefore = null)
    {
        // The suit must be a live astronaut, and both the suit and the target must be the exact
        // instances the world holds under their ids. A stale copy is refused rather than edited.
        if (suit.Kind != VesselKind.Astronaut || suit.State.Astronaut is not { IsDead: false } || world.ById(suit.Id) != suit)
            return Refusal(EvaBuildRefusal.NoSuit);
        if (world.ById(target.Id) != target) return Refusal(EvaBuildRefusal.NoSuchPart);
        if (!WorldEditPolicy.AllowsPermanentEdits(world)) return Refusal(EvaBuildRefusal.PrivateTimeline);
        var status = EvaConstruction.Editable(world, suit, target);
        if (status != EvaBuildRefusal.None) return Refusal(status);
        // The caller's original snapshot may match the live blueprint either directly or against
        // the store baseline. If neither matches, the craft changed after the draft was started.
        if (!OriginalMatches(target.Blueprint, original, null) && !OriginalMatches(target.Blueprint, original, StoreBaseline(target)))
            return Refusal(EvaBuildRefusal.CraftChanged);
        // The live view is taken before any draft data is applied. Later reach and deploy checks
        // compare the draft against it, not against the original snapshot.
        var liveView = LiveView(target);
        if (!ValidEditGeometry(draft)) return Refusal(EvaBuildRefusal.InvalidGeometry);
        if (world.Progression.IsStory && GridBlueprintOverlaps.Resolve(draft).Count > 0) return Refusal(EvaBuildRefusal.Overlaps);

        // Frames is the set of part ids the suit can reach on the unedited target. A kept part may
        // be re-posed only if its id is in this set.
        var originalIds = BlueprintSurgery.IdSet(original.Parts);
        var frames = EvaConstruction.DraftReachableParts(suit, target);
        var draftIds = new HashSet<string>(StringComparer.Ordinal);
        var game = new List<GridPart>();
        var retained = new List<GridPart>();
        var removed = new List<GridPart>();
        // After this loop, retained holds draft parts whose ids are absent from the original,
        // which are the new parts. Game holds rebuilt copies of kept parts that carry over their
        // runtime history.
        foreach (var wanted in draft.Parts)
        {
            // A draft that lists the same instance id twice is refused as NoSuchPart.
            if (!draftIds.Add(wanted.InstanceId)) return Refusal(EvaBuildRefusal.NoSuchPart);
            var old = original.ByInstanceId(wanted.InstanceId);
            if (old is null) { retained.Add(wanted); continue; }
            if (!SameHardwareFamily(old, wanted)) return Refusal(EvaBuildRefusal.CraftChanged);
            if (PartCatalog.Resolve(wanted) is not { } gridPartDef) return Refusal(EvaBuildRefusal.NoSuchPart);
            if (PartChoice.From(wanted) != PartChoice.From(old))
            {
                var availability = BuildRefusal(world, draft, wanted, gridPartDef);
                // When the hardware choice changed, a NoSuchPart answer from the availability
                // check is reported as NotResearched. Any other refusal passes through unchanged.
                if (availability != EvaBuildRefusal.None) return Refusal(availability is EvaBuildRefusal.NoSuchPart ? EvaBuildRefusal.NotResearched : availability);
            }
            if (GatedConfigurationChanged(old, wanted) &&
                (!world.Progression.IsPlacedPartAvailable(wanted, gridPartDef) || CapabilityRefusal(world, wanted, gridPartDef) != EvaBuildRefusal.None))
                return Refusal(EvaBuildRefusal.NotResearched);
            var oldPart = PartCatalog.Resolve(old)!; var batteryKwh = BatteryNetwork.EffectiveMaxChargeKwh(wanted, gridPartDef); var oldBatteryKwh = BatteryNetwork.EffectiveMaxChargeKwh(old, oldPart);
            // The kept part takes its layout from the draft but keeps the original's provenance,
            // fill, crew, spent and lost flags, and mission role. Unbreakable follows the draft
            // only where UnbreakableParts allows it.
            var storedPart = new GridPart(wanted) { MadeOnBodyId = old.MadeOnBodyId, MadeOf = old.MadeOf, LockedTankTaper = old.LockedTankTaper,
                TankFillFraction = old.TankFillFraction, BatteryFillFraction = System.Math.Abs(batteryKwh - oldBatteryKwh) < PartPoseAngleToleranceRadians ? old.BatteryFillFraction : batteryKwh > 0
                    ? System.Math.Clamp(BatteryNetworkResolver.CellChargeKwh(target.State, old, oldPart) / batteryKwh, 0, 1) : 0, CrewCount = old.CrewCount,
                CrewSpeciesCodes = old.CrewSpeciesCodes, CrewNames = old.CrewNames, FairingSpent = old.FairingSpent, PistonHeadReleased = old.PistonHeadReleased,
                WheelStrutLost = old.WheelStrutLost, MissionRole = old.MissionRole,
                Unbreakable = UnbreakableParts.AllowedIn(world.Progression.IsStory, world.SharedWorld) ? wanted.Unbreakable : old.Unbreakable };
            var wantedStore = SuitInventory.StoreOf(oldPart, old); var draftStore = SuitInventory.StoreOf(gridPartDef, storedPart);
            // The carried bag is tested only when the store loses slots or mass limit. A store
            // that stays the same size or grows is never refused here.
            if ((draftStore.Slots < wantedStore.Slots || draftStore.MaxMassKg < wantedStore.MaxMassKg) &&
                target.State.InventoryByPart.TryGetValue(old.InstanceId, out var carried) && !SuitInventory.BagFitsCabin(null, carried, draftStore))
                return Refusal(EvaBuildRefusal.StorageNotEmpty);
            // Seat occupants are used when the state tracks them. Otherwise the part's effective
            // launch crew count stands in for who is aboard.
            var alreadyAboard = CrewSeats.OccupantsOf(target.State, old.InstanceId)?.Count ?? CrewSeats.EffectiveLaunchCount(oldPart, old);
            if (gridPartDef.CrewCapacity < oldPart.CrewCapacity && alreadyAboard > gridPartDef.CrewCapacity) return Refusal(EvaBuildRefusal.CrewAboard);
            game.Add(storedPart);
            var liveOld = liveView.ByInstanceId(old.InstanceId);
            // A part counts as re-posed if it moved in the blueprint or if its settings differ
            // from the live part at that pose.
            var orientationChanged = !SamePlace(original, old, draft, wanted) || !SameSettingsAtPose(liveOld, wanted);
            if (orientationChanged && !frames.Contains(old.InstanceId)) return Refusal(EvaBuildRefusal.OrientationOutOfReach, old.InstanceId);
            // A change to deploy-at-spawn on a deployable part needs both a hand-deployable
            // definition and a toggle the pilot command resolver permits on the target.
            if (gridPartDef.Deploy is not null && liveOld.DeployedAtSpawn != wanted.DeployedAtSpawn)
            {
                if (!EvaConstruction.HandDeploys(gridPartDef)) return Refusal(EvaBuildRefusal.HandDeployOnly);
                if (!PilotCommandResolver.CanToggleDeployable(target, old.InstanceId)) return Refusal(EvaBuildRefusal.SealedInShell);
            }
        }
        // Every original part missing from the draft is a removal and must pass
        // DraftRemovalRefusal against the set of kept ids.
        foreach (var old in original.Parts)
        {
            if (draftIds.Contains(old.InstanceId)) continue;
            var refusal = EvaConstruction.DraftRemovalRefusal(world, suit, target, old, draftIds);
            if (refusal != EvaBuildRefusal.None) return Refusal(refusal);
            removed.Add(old);
        }

        // Stores are planned from sparesBefore when it is given, otherwise from the original
        // blueprint's spares. A refusal carries the clashing part id only when PlanStores reports
        // one.
        EvaBuildRefusal storeRefusal = PlanStores(world, target, draft, sparesBefore ?? original.Spares, draftIds,
            EvaConstruction.DraftReachableParts(suit, target), out StoreEdit storesAfter, out var storeClashId);
        if (storeRefusal != EvaBuildRefusal.None)
            return storeClashId is null ? Refusal(storeRefusal) : Refusal(storeRefusal, storeClashId);

        // a structural bond between two kept parts must keep both of its ends in place
        foreach (var bond in target.Structure.Bonds)
        {
            // Bonds with a removed end are skipped here, because removing that part was already
            // checked in the removal loop.
            if (!draftIds.Contains(bond.ParentPartId) || !draftIds.Contains(bond.ChildPartId)) continue;
            var before = original.ByInstanceId(bond.ParentPartId)!;
            var after = original.ByInstanceId(bond.ChildPartId)!;
            if (!SamePlace(original, before, draft, draft.ByInstanceId(before.InstanceId)!) ||
                !SamePlace(original, after, draft, draft.ByInstanceId(after.InstanceId)!))
                return Refusal(EvaBuildRefusal.HoldsCraftTogether);
        }

        // The geometry draft is first built from the kept and new parts. The next line restores
        // the draft's own part order, swapping in the rebuilt kept parts by id.
        var geometryDraft = draft.With(null, [.. game, .. retained], null, null, null, null, true);
        var retainedById = game.ToDictionary(p => p.InstanceId, StringComparer.Ordinal);
        geometryDraft = geometryDraft.With(parts: [.. draft.Parts.Select(p => retainedById.GetValueOrDefault(p.InstanceId, p))]);
        geometryDraft = geometryDraft.With(dockBonds: BlueprintSurgery.FilterDockBonds(geometryDraft.DockBonds, draftIds));
        var wantedDocks = BlueprintSurgery.FilterDockBonds(original.DockBonds, draftIds);
        // Dock bonds that survive the edit must match the original's surviving bonds exactly. They
        // are compared index by index on both ends, port, angle and offsets, so any change to a
        // docking refuses the edit.
        if (geometryDraft.DockBonds.Count != wantedDocks.Count) return Refusal(EvaBuildRefusal.Docked);
        for (int i = 0; i < geometryDraft.DockBonds.Count; i++)
        {
            var remade = geometryDraft.DockBonds[i]; var wanted = wantedDocks[i];
            if (remade.A != wanted.A || remade.B != wanted.B || remade.PosedPort != wanted.PosedPort || remade.AngleRad != wanted.AngleRad ||
                remade.OffsetX != wanted.OffsetX || remade.OffsetY != wanted.OffsetY)
                return Refusal(EvaBuildRefusal.Docked);
        }

        var payer = ColonyOwnership.PlayerOf(world, suit, payerKey);
        var available = EvaConstruction.WeldBudget(world, suit, payer);
        var suppliedFromStores = MaterialBill.Zero;
        MaterialBill repairCost = MaterialBill.Zero;
        var deltas = new Dictionary<string, MaterialBill>(StringComparer.Ordinal);
        var originalTapers = TankTaperResolver.Resolve(original);
        var draftTapers = TankTaperResolver.Resolve(geometryDraft);
        // For each kept part, only the cost increase goes into repairCost. The smaller of the
        // before and after costs, plus what the launch template carries beyond the bare part,
        // counts as supplied from stores.
        foreach (var addedPart in game)
        {
            var beforePart = original.ByInstanceId(addedPart.InstanceId)!;
            originalTapers.TryGetValue(beforePart.InstanceId, out var beforeTaper); draftTapers.TryGetValue(addedPart.InstanceId, out var afterTaper);
            var beforeCost = MaterialCost.Of(PartCatalog.Resolve(beforePart), beforePart, beforeTaper);
            var afterCost = MaterialCost.Of(PartCatalog.Resolve(addedPart), addedPart, afterTaper); var delta = Positive(afterCost - beforeCost);
            repairCost += delta; deltas.Add(addedPart.InstanceId, delta);
            // Carried is the template's launched cost with empty bins minus the part's own cost.
            var carried = Positive(MaterialCost.Launched(EvaConstruction.TemplateOf(target, beforePart),
                PartCatalog.Resolve(beforePart), null, emptyBins: true) - MaterialCost.Of(beforePart));
            var suppliedUnit = Minimum(beforeCost, afterCost) + carried;
            suppliedFromStores += suppliedUnit;
        }
        // When colony stock payment is required, the full weld budget applies. Otherwise the
        // budget is reduced by what the kept parts already supply.
        var retrofitBudget = ColonyStockPayment.Required(world, payer) ? available : Positive(available - suppliedFromStores);
        var bodyId = world.ResourcesUnlimitedFor(payer) ? null : ColonyBudget.NearBody(world, suit)?.Id;
        // Kept parts that incur a nonzero cost change are stamped as made on the nearby body. This
        // happens only when the payer lacks unlimited resources and a nearby body exists.
        if (bodyId is not null)
        {
            game = game.Select(p => deltas.TryGetValue(p.InstanceId, out var delta) && delta != MaterialBill.Zero ? new GridPart(p) { MadeOnBodyId = bodyId } : p).ToList();
            retainedById = game.ToDictionary(p => p.InstanceId, StringComparer.Ordinal);
            geometryDraft = geometryDraft.With(parts: [.. geometryDraft.Parts.Select(p => retainedById.GetValueOrDefault(p.InstanceId, p))]);
        }

        // Only the new parts are priced as a build of their own.
        var addedIds = BlueprintSurgery.IdSet(retained);
        GridBlueprint addedGeometry = geometryDraft.With(parts: retained, dockBonds: BlueprintSurgery.FilterDockBonds(geometryDraft.DockBonds, addedIds),
            decals: BlueprintSurgery.FilterDecals(geometryDraft, addedIds), stages: StageOps.FilterTo(geometryDraft.Stages, addedIds),
            spares: []);
        // The new parts are priced as a build of their own, with the kept parts' repair cost added
        // as extra dry cost. allowEmpty lets an edit that adds nothing still be priced.
        var added = Prepare(world, suit, addedGeometry, payer, budgetOverride: retrofitBudget,
            excludeSupplyParts: excludedSupplyParts, additionalDryCost: repairCost, allowEmpty: true, finalTapers: draftTapers, extraWanted: storesAfter.Loads);
        if (added.Quote.Refusal != EvaBuildRefusal.None)
            return new EditPrepared(added.Quote.Refusal, added, geometryDraft, removed, retained, null, null, null, null);
        // MadeOf as settled by pricing is copied back onto the matching parts of the geometry
        // draft.
        var priced = added.Blueprint.Parts.ToDictionary(p => p.InstanceId, StringComparer.Ordinal);
        geometryDraft = geometryDraft.With(parts: [.. geometryDraft.Parts.Select(p => priced.TryGetValue(p.InstanceId, out var settled) ? new GridPart(p) { MadeOf = settled.MadeOf } : p)]);
        var fuelRefusal = EvaBuildRefusal.None;
        if (added.ReusedParts is not null) geometryDraft = WithReusedFuel(geometryDraft, added.ReusedParts, ref fuelRefusal);
        if (fuelRefusal != EvaBuildRefusal.None)
            return new EditPrepared(fuelRefusal, added, geometryDraft, removed, retained, null, null, null, null);
        // Retained is recomputed from the geometry draft, so the new parts now carry the materials
        // and fuel changes applied above.
        retained = geometryDraft.Parts.Where(p => !originalIds.Contains(p.InstanceId)).ToList();
        geometryDraft = DecalBake.BakeDecalsToParts(geometryDraft);
        // An edit that leaves no parts succeeds without a replacement vessel. So does any edit
        // when checkPose is false.
        if (geometryDraft.Parts.Count == 0)
            return new EditPrepared(EvaBuildRefusal.None, added, geometryDraft, removed, retained, null, liveView, null, storesAfter);
        if (!checkPose)
            return new EditPrepared(EvaBuildRefusal.None, added, geometryDraft, removed, retained, null, liveView, null, storesAfter);

        // Place the rebuilt hull so that a part which did not move stays where it was.
        var replacement = world.CloneEncounterVessel(target);
        VesselFuel.EnsureSeeded(replacement);
        // The replacement is placed so that the bounding-box centre shift is measured in the body
        // grid frames. The shift is turned back into the original frame, its Y is flipped, and it
        // is rotated by the target's world angle. The angle then changes by the difference between
        // the two frame angles.
        var centreBefore = target.Physics.BboxCentre;
        replacement.SetBlueprint(geometryDraft);
        var centreAfter = replacement.Physics.BboxCentre;
        var originalFrame = PartFrames.BodyGrid(original);
        var replacementFrame = PartFrames.BodyGrid(geometryDraft);
        var beforeBody = originalFrame.Apply(new Vec2D(centreBefore.Item1, centreBefore.Item2));
        var afterBody = replacementFrame.Apply(new Vec2D(centreAfter.Item1, centreAfter.Item2));
        var turnedOffset = originalFrame.TurnInverse(afterBody - beforeBody);
        replacement.State.Position = target.State.Position + new Vec2D(turnedOffset.X, -turnedOffset.Y).Rotated(target.State.Angle);
        replacement.State.Angle = target.State.Angle + replacementFrame.AngleRad - originalFrame.AngleRad;
        var anchorId = UnmovedPartId(original, geometryDraft);
        // If some part kept its place, the whole replacement is moved so that part's world centre
        // coincides with its old position. This corrects any drift left by the bounding-box
        // estimate.
        if (anchorId is not null) replacement.State.MoveBy(WorldCentre(target, anchorId) - WorldCentre(replacement, anchorId));

        // Runtime state for removed parts is dropped, and new parts are seeded, before switches
        // are applied and reach is recomputed on the rebuilt vessel.
        foreach (var old in removed) VesselRuntimeState.RemovePart(replacement.State, old.InstanceId);
        foreach (var newPart in retained) EvaConstruction.DraftSeedPart(replacement, newPart);
        ApplyEditedSwitches(null, replacement, liveView, geometryDraft);
        var reachableAfter = EvaConstruction.DraftReachableParts(suit, replacement);
        var changedParts = new HashSet<string>(StringComparer.Ordinal);
        foreach (var wantedPart in geometryDraft.Parts)
        {
            var before = liveView.ByInstanceId(wantedPart.InstanceId);
            if (before is not null && SamePlace(liveView, before, geometryDraft, wantedPart) && SameSettingsAtPose(before, wantedPart))
                continue;
            // Each part that moved or changed settings must be reachable on the replacement,
            // unless it is listed among the imported parts.
            if (importedPartIds?.Contains(wantedPart.InstanceId) != true && !reachableAfter.Contains(wantedPart.InstanceId))
                return Refusal(EvaBuildRefusal.OrientationOutOfReach, wantedPart.InstanceId);
            changedParts.Add(wantedPart.InstanceId);
        }
        foreach (var part in game)
        {
            // Pressure is the fuel mass read from TankFuelKg. A kept tank whose fuel exceeds its
            // capacity under the new taper, beyond a tolerance of 1e-6, refuses the edit.
            if (!replacement.State.TankFuelKg.TryGetValue(part.InstanceId, out var pressure)) continue;
            if (PartCatalog.Resolve(part) is not { } partDef) continue;
            TankTaperResolver.Resolve(geometryDraft).TryGetValue(part.InstanceId, out var taper);
            if (pressure > TankTaperResolver.EffectiveFuelCapacity(part, partDef, taper) + 1e-6)
                return Refusal(EvaBuildRefusal.FuelWouldSpill);
        }
        if (checkPose)
        {
            // A hull refusal returns with the replacement and the clash so the caller can show
            // them, but with no store edit.
            var hullRefusal = EvaConstruction.DraftHullRefusal(world, suit, replacement, out var hullClash,
                target, ignoredCollisionIds, changedParts);
            if (hullRefusal != EvaBuildRefusal.None)
                return new EditPrepared(hullRefusal, added, geometryDraft, removed, retained, replacement, liveView, hullClash, null);
        }
        return new EditPrepared(EvaBuildRefusal.None, added, geometryDraft, removed, retained, replacement, liveView, null, storesAfter);
    }

    /// <summary>
    /// Returns the first part, in edited order, that exists in the original at the same place. It
    /// returns null when every kept part moved or every part is new.
    /// </summary>
    private static string? UnmovedPartId(GridBlueprint original, GridBlueprint edited)
    {
        foreach (var partID in edited.Parts)
        {
            var before = original.ByInstanceId(partID.InstanceId);
            if (before != null && SamePlace(original, before, edited, partID)) return partID.InstanceId;
        }
        return null;
    }

    private static Vec2D WorldCentre(Vessel vessel, string partId)
    {
        var part = vessel.Blueprint.ByInstanceId(partId)!;
        // The part's world centre is the vessel position plus its body-local centre rotated by the
        // vessel angle. The part must exist in the vessel's blueprint.
        return vessel.State.Position + VesselPoseSnapshot.For(vessel).PartCentreBodyLocal(part, PartCatalog.Resolve(part)).Rotated(vessel.State.Angle);
    }

    /// <summary>Whether two blueprints match once every part's switches are reset to their defaults.</summary>
    public static bool SameLayout(GridBlueprint current, GridBlueprint snapshot)
    {
        static GridBlueprint Unswitched(GridBlueprint bp) => bp.With(parts: [.. bp.Parts.Select(UnswitchedPart)]);
        // The same instance is trivially the same layout, which skips rebuilding both blueprints.
        if (ReferenceEquals(current, snapshot)) return true;
        return OriginalMatches(Unswitched(current), Unswitched(snapshot), null);
    }

    /// <summary>
    /// The engine enabled, deploy-at-spawn, cabin lights and generator-off switches are reset to
    /// their defaults. A part already at all four defaults is returned as the same instance.
    /// </summary>
    private static GridPart UnswitchedPart(GridPart p) => !p.EngineEnabled || p.DeployedAtSpawn || p.CabinLightsOn || p.GeneratorOff
        ? new GridPart(p) { EngineEnabled = true, DeployedAtSpawn = false, CabinLightsOn = false, GeneratorOff = false }
        : p;
}
