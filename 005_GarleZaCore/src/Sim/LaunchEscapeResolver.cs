/*
 * Separates a launch-escape tower from its vessel in one of two ways. Either the tower fires and
 * carries the command package away from the rest of the stack, or it is split off as a debris
 * vessel. Both public entry points check the tower's part definition first. Activation finds the
 * command part below the tower and any heat shield under it, keeps the connected group on the
 * tower's side of that boundary, and spawns everything else as a booster. Every path snapshots the
 * source's position, velocity, angle and spin before changing it, offsets spawned pieces by
 * bounding-box centre shifts, swaps the source's blueprint, prunes its per-part state, remaps
 * ropes, suppresses contact and emits an event.
 */
using System;
using System.Collections.Generic;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Assemblies;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

// Launch-escape towers.  A tower with fuel left activates: the command package
// beneath it separates from the rest of the stack and the tower's motor lifts
// it clear, while the remainder carries on as the aborted booster.  A spent
// tower jettisons instead and flies off on its own arc as debris.
public static class LaunchEscapeResolver
{
    /// <summary>
    /// Fuel at or below this many kilograms counts as dry: 0.005 kg is empty, 0.02 kg is not.
    /// </summary>
    private const double EmptyFuelKg = 0.01;
    /// <summary>
    /// Slack used in span comparisons only when a precise (fractional) placement is involved;
    /// grid-aligned parts compare exactly.
    /// </summary>
    private const double CellTolerance = 0.0001;
    /// <summary>
    /// Length, in sim seconds, of the window during which contact between the source and each
    /// freshly split piece is ignored.
    /// </summary>
    private const double PairCooldownSeconds = 0.75;

    /// <summary>
    /// None is returned only before any vessel is added or the source's blueprint is replaced.
    /// </summary>
    public enum Action { None, Activated, Jettisoned }

    // A name with this tail names the booster an abort left behind.
    public const string AbortedBoosterSuffix = "-aborted booster";

    /// <summary>True when the part is a launch-escape tower whose engine is
    /// disabled or whose tank is dry.</summary>
    public static bool CanStageJettison(Vessel vessel, string towerInstanceId)
    {
        // A vessel with no blueprint yields null here and so answers false.
        GridPart? tower = vessel.Blueprint?.ByInstanceId(towerInstanceId);
        if (tower is null)
        {
            return false;
        }

        PartDef? def = PartCatalog.Resolve(tower);
        // The part needs both a launch-escape section and an engine section, so no other part type
        // can qualify.
        if (def?.LaunchEscape is null || def.Engine is null)
        {
            return false;
        }

        // A tower whose engine is in the disabled set qualifies without the fuel table being read.
        if (vessel.State.DisabledEngineIds.Contains(towerInstanceId))
        {
            return true;
        }

        // Seeding runs before the lookup; a tower with no fuel entry reads as 0 kg and so counts
        // as dry.
        VesselFuel.EnsureSeeded(vessel);
        return (vessel.State.TankFuelKg.TryGetValue(towerInstanceId, out double fuel) ? fuel : 0.0) <= EmptyFuelKg;
    }

    /// <summary>The first tower in the stack that qualifies to jettison. Null
    /// when the stack has a single part or no such tower.</summary>
    public static string? StageJettisonTowerId(Vessel vessel)
    {
        GridBlueprint? bp = vessel.Blueprint;
        // A single-part stack has nothing to part from, so no tower is offered even if one
        // qualifies.
        if (bp is null || bp.Parts.Count <= 1)
        {
            return null;
        }

        // Scans in blueprint order, so when several towers qualify the earliest listed one is
        // returned.
        foreach (GridPart part in bp.Parts)
        {
            if (CanStageJettison(vessel, part.InstanceId))
            {
                return part.InstanceId;
            }
        }

        return null;
    }

    /// <summary>
    /// Staging entry point: it repeats the part checks and CanStageJettison before delegating, and
    /// the private overload also refuses single-part stacks.
    /// </summary>
    public static Action Jettison(WorldState world, Vessel source, string towerInstanceId)
    {
        GridBlueprint? bp = source.Blueprint;
        if (bp is null)
        {
            return Action.None;
        }

        GridPart? tower = bp.ByInstanceId(towerInstanceId);
        if (tower is null)
        {
            return Action.None;
        }

        PartDef? def = PartCatalog.Resolve(tower);
        if (def?.LaunchEscape is null || def.Engine is null)
        {
            return Action.None;
        }

        if (!CanStageJettison(source, towerInstanceId))
        {
            return Action.None;
        }

        return Jettison(world, source, tower, def);
    }

    /// <summary>
    /// Chooses among three outcomes from fuel and engine state: a dry tower is jettisoned, a
    /// fuelled tower whose engine is still in the disabled set fires and takes the command package,
    /// and a fuelled tower whose engine is already enabled yields None.
    /// </summary>
    public static Action Activate(WorldState world, Vessel source, string towerInstanceId)
    {
        GridBlueprint? bp = source.Blueprint;
        if (bp is null)
        {
            return Action.None;
        }

        GridPart? tower = bp.ByInstanceId(towerInstanceId);
        if (tower is null)
        {
            return Action.None;
        }

        PartDef? def = PartCatalog.Resolve(tower);
        if (def?.LaunchEscape is null || def.Engine is null)
        {
            return Action.None;
        }

        VesselFuel.EnsureSeeded(source);
        // Same dry rule as CanStageJettison, so a missing entry sends the tower down the jettison
        // path.
        if ((source.State.TankFuelKg.TryGetValue(towerInstanceId, out double fuel) ? fuel : 0.0) <= EmptyFuelKg)
        {
            return Jettison(world, source, tower, def);
        }

        if (!source.State.DisabledEngineIds.Contains(towerInstanceId))
        {
            return Action.None;
        }

        Assembly assembly = source.Structure;
        // Only the structural segment holding the tower is searched for the command package; a
        // negative index means no segment holds it.
        int segment = assembly.SegmentOf(towerInstanceId);
        if (segment < 0)
        {
            return Action.None;
        }

        GridBlueprint original = assembly.Segments[segment];
        // Without a command part aligned under the tower there is nothing to carry away, so
        // activation is refused.
        GridPart? command = ProtectedCommandBelow(original, tower);
        if (command is null)
        {
            return Action.None;
        }

        // The boundary is the lowest Y of the command part and any heat shield touching its
        // underside; it marks where the protected package ends.
        double boundary = ProtectedPackageBottom(original, command);

        var protectedRoots = new List<GridPart>();
        foreach (GridPart part in original.Parts)
        {
            PartDef? partDef = PartCatalog.Resolve(part);
            // Precise parts use their placement rectangle's Y0, while grid parts use GridY
            // directly; tolerance below likewise applies only to precise parts.
            double top = part.Precise && partDef is not null ? Span(part, partDef).Y0 : part.GridY;
            // The test is inclusive, so a part starting exactly on the boundary is protected.
            if (top >= boundary - (part.Precise ? CellTolerance : 0.0))
            {
                protectedRoots.Add(part);
            }
        }

        // Partitioning the sliced blueprint by mechanical pairs splits the parts past the boundary
        // into connected groups, and only the group holding both tower and command is kept;
        // unattached parts past the line go with the booster.
        HashSet<string> protectedIds = BlueprintSurgery.IdSet(protectedRoots);
        IReadOnlyList<HashSet<string>> groups = StructurePartition.Partition(
            Slice(original, protectedRoots, protectedIds, bp.Name),
            VesselPartitioner.MechanicalPair);
        HashSet<string>? protectedGroup = null;
        foreach (HashSet<string> group in groups)
        {
            if (group.Contains(towerInstanceId) && group.Contains(command.InstanceId))
            {
                protectedGroup = group;
                break;
            }
        }

        // Tower and command in different groups means they are not mechanically joined, so nothing
        // is separated.
        if (protectedGroup is null)
        {
            return Action.None;
        }

        // Discards are taken from the whole blueprint rather than the one segment, so parts in
        // every other segment end up on the booster.
        var discardIds = new HashSet<string>();
        foreach (GridPart part in bp.Parts)
        {
            if (!protectedGroup.Contains(part.InstanceId))
            {
                discardIds.Add(part.InstanceId);
            }
        }

        // Piece 0 is the protected group and piece 1 the discard group, matching the order passed
        // to Split.
        IReadOnlyList<StructureSurgery.Piece> pieces = Split(source, protectedGroup, discardIds);
        // Only the protected piece is required; a null second piece just means no booster vessel
        // is spawned.
        if (pieces[0] is null)
        {
            return Action.None;
        }

        // The protected piece keeps the source's name, and the booster gets the suffix so it can
        // be recognised by name.
        GridBlueprint upper = SeparatorResolver.PieceBlueprint(bp, pieces[0].Structure, bp.Name, source.Stages);
        IReadOnlyList<GridPart> protectedParts = upper.Parts;
        GridBlueprint? aborted = pieces[1] is null
            ? null
            : SeparatorResolver.PieceBlueprint(bp, pieces[1].Structure, bp.Name + AbortedBoosterSuffix, source.Stages);

        // The pose snapshot is taken only when the structure has links; without it Anchor returns
        // null and pieces are placed by bounding-box offsets alone.
        VesselPoseSnapshot? sourcePose = source.Structure.Links.Count > 0 ? VesselPoseSnapshot.For(source) : null;
        // These old values are read before the source is changed, and every offset and velocity
        // below is derived from them.
        PreciseVec2 oldPosition = source.State.PrecisePosition;
        Vec2D oldVelocity = source.State.Velocity;
        double oldAngle = source.State.Angle;
        double oldOmega = source.State.AngularVelocity;
        (double CentreXCell, double CentreYCell) oldOrigin = GridBlueprintPhysics.Of(bp, source.State.TankFuelKg, source.State.CrewByPart, source.State.InventoryByPart).BboxCentre;
        (double CentreXCell, double CentreYCell) upperOrigin = GridBlueprintPhysics.Of(upper, source.State.TankFuelKg, source.State.CrewByPart, source.State.InventoryByPart).BboxCentre;
        // Collects spawned ids for rope remapping, contact suppression and the activation event.
        List<string> spawnedIds = new();
        // Ropes are captured against the old blueprint so their ends can later be remapped to
        // whichever vessel now holds their parts.
        RopeTopologySnapshot? ropeTopology = RopeTopologySnapshot.Capture(world, source);
        SeparatorResolver.LiveAnchor? upperLiveAnchor = Anchor(sourcePose, bp, upper, oldPosition, oldAngle);

        if (aborted is not null && aborted.Parts.Count > 0)
        {
            var abortedIds = BlueprintSurgery.IdSet(aborted.Parts);
            SeparatorResolver.LiveAnchor? abortedLiveAnchor = Anchor(sourcePose, bp, aborted, oldPosition, oldAngle);
            (double CentreXCell, double CentreYCell) abortedOrigin = GridBlueprintPhysics.Of(aborted, source.State.TankFuelKg, source.State.CrewByPart, source.State.InventoryByPart).BboxCentre;
            // Cell offset of the booster's box centre from the old centre, turned into world frame
            // by the old angle; old centre (0, 5) and booster centre (0, 2) give local (0, -3)
            // before rotation.
            Vec2D abortedOffset = VesselFrame.WorldOffset(
                abortedOrigin.CentreXCell - oldOrigin.CentreXCell,
                abortedOrigin.CentreYCell - oldOrigin.CentreYCell,
                oldAngle);
            // Rigid-body velocity of that offset point under the old spin; with zero spin the
            // booster keeps exactly the old velocity.
            Vec2D abortedVelocity = Vec2D.SpinVelocity(oldOmega, abortedOffset);
            // The new state starts with engine off, zero throttle and RCS off, plus the shared
            // scalars copied from the source.
            VesselState abortedState = NewSplitState(
                source.State,
                oldPosition + abortedOffset,
                oldVelocity + abortedVelocity,
                oldAngle, oldOmega);
            // Per-part rows move with the booster's own part ids only.
            VesselRuntimeState.Move(source.State, abortedState, abortedIds);
            // The booster's lit-solid set is emptied after the per-part rows are moved.
            abortedState.LitSolidIds.Clear();
            var abortedVessel = new Vessel(
                FreshId(world, DerivedVesselId.Stem(source.Id) + "-booster"),
                source.PrimaryBody,
                abortedState,
                aborted)
            {
                // Unlike a jettisoned tower, the booster stays a player vessel and keeps only the
                // stages that refer to its own parts.
                Kind = VesselKind.Player,
                ContactPersistent = true,
                Stages = StageOps.FilterTo(source.Stages, abortedIds)
            };
            abortedVessel.InheritLaunchLineage(source);
            SeparatorResolver.NameStageAfter(abortedVessel, source);
            // With a live anchor the booster is placed from the captured pose of its first part,
            // with a zero extra kick.
            if (abortedLiveAnchor is SeparatorResolver.LiveAnchor abortedAnchor)
            {
                SeparatorResolver.AnchorPiece(
                    abortedVessel, aborted.Parts[0], abortedAnchor,
                    oldPosition, oldVelocity, oldAngle, oldOmega, Vec2D.Zero);
            }
            world.AddVessel(abortedVessel);
            VesselSplit.Record(world, source, abortedVessel, false, true, false);
            spawnedIds.Add(abortedVessel.Id);
        }

        // The source moves to the protected piece's box centre, so the original vessel id stays
        // with the command package.
        Vec2D sourceOffset = VesselFrame.WorldOffset(
            upperOrigin.CentreXCell - oldOrigin.CentreXCell,
            upperOrigin.CentreYCell - oldOrigin.CentreYCell,
            oldAngle);
        source.State.PrecisePosition = oldPosition + sourceOffset;
        // From here the source holds the upper blueprint; the origins and anchors computed from
        // the old one were taken earlier for this reason.
        source.SetBlueprint(upper);
        VesselRuntimeState.Prune(source.State, protectedGroup);
        source.Stages = StageOps.FilterTo(source.Stages, protectedGroup);
        // Clears the disabled set and refills it with every engine in the protected parts except
        // the tower.
        source.State.DisabledEngineIds.Clear();
        foreach (GridPart part in protectedParts)
        {
            if (PartCatalog.Resolve(part)?.Engine is not null && part.InstanceId != towerInstanceId)
            {
                source.State.DisabledEngineIds.Add(part.InstanceId);
            }
        }

        // The protected stack's own LES is the only engine left enabled: it
        // ignites at full throttle and lifts the command package off.
        source.State.DisabledEngineIds.Remove(towerInstanceId);
        source.State.EngineOn = true;
        source.State.Throttle = 1.0;
        // Velocity is the old velocity, plus spin velocity at the offset, plus the lateral kick
        // along local X; a 5 m/s kick at angle 0 adds (5, 0).
        source.State.Velocity = oldVelocity
            + Vec2D.SpinVelocity(oldOmega, sourceOffset)
            + VesselFrame.WorldOffset(def.LaunchEscape.LateralKickMetresPerSecond, 0.0, oldAngle);
        // Rails are cleared and the vessel woken after activation.
        source.Rails = null;
        source.Sleeping = false;
        // The anchored placement receives the same lateral kick that was added to the velocity
        // above.
        if (upperLiveAnchor is SeparatorResolver.LiveAnchor upperAnchor)
        {
            Vec2D lateral = VesselFrame.WorldOffset(def.LaunchEscape.LateralKickMetresPerSecond, 0.0, oldAngle);
            SeparatorResolver.AnchorPiece(
                source, protectedParts[0], upperAnchor, oldPosition, oldVelocity, oldAngle, oldOmega, lateral);
        }

        // Both the source and each spawned vessel are remapped before Apply pushes the rope
        // changes into the world.
        ropeTopology?.RemapTo(source, source.Id);
        foreach (string id in spawnedIds)
        {
            ropeTopology?.RemapTo(world.ById(id), source.Id);
        }
        ropeTopology?.Apply(world);
        SuppressFreshPairs(world, source.Id, spawnedIds);
        // OriginShift is how far the source's position moved during activation, measured from the
        // captured old position.
        world.SimEvents.Add(new LaunchEscapeActivatedEvent
        {
            OriginVesselId = source.Id,
            TowerInstanceId = towerInstanceId,
            DroppedVesselIds = spawnedIds,
            WorldPosition = oldPosition.Value,
            OriginShift = source.State.PrecisePosition - oldPosition,
            WasActive = source.Id == world.ActiveVesselId
        });
        return Action.Activated;
    }

    /// <summary>
    /// Splits the tower from the rest: the rest keeps the source vessel and the tower becomes
    /// debris with its motor disabled.
    /// </summary>
    private static Action Jettison(WorldState world, Vessel source, GridPart tower, PartDef towerDef)
    {
        // Both public callers have already returned on a null blueprint.
        GridBlueprint bp = source.Blueprint!;
        if (bp.Parts.Count <= 1)
        {
            return Action.None;
        }

        // Recorded before the split: if the tower's engine was enabled, the remaining stack's
        // engine switch and throttle are zeroed further down.
        bool deployableTower = !source.State.DisabledEngineIds.Contains(tower.InstanceId);
        var rest = new List<GridPart>();
        foreach (GridPart part in bp.Parts)
        {
            if (part.InstanceId != tower.InstanceId)
            {
                rest.Add(part);
            }
        }
        if (rest.Count == 0)
        {
            return Action.None;
        }

        var towerIds = new HashSet<string> { tower.InstanceId };
        // First group is everything but the tower, second is the tower alone; both pieces must
        // come back.
        IReadOnlyList<StructureSurgery.Piece> split = Split(source, BlueprintSurgery.IdSet(rest), towerIds);
        if (split[0] is null || split[1] is null)
        {
            return Action.None;
        }

        GridBlueprint keep = SeparatorResolver.PieceBlueprint(bp, split[0].Structure, bp.Name, source.Stages);
        HashSet<string> keepIds = BlueprintSurgery.IdSet(keep.Parts);
        GridBlueprint debrisBp = SeparatorResolver.PieceBlueprint(
            bp, split[1].Structure, bp.Name + "-escape tower", source.Stages);
        VesselPoseSnapshot? sourcePose = source.Structure.Links.Count > 0 ? VesselPoseSnapshot.For(source) : null;
        PreciseVec2 oldPosition = source.State.PrecisePosition;
        Vec2D oldVelocity = source.State.Velocity;
        double oldAngle = source.State.Angle;
        double oldOmega = source.State.AngularVelocity;
        (double CentreXCell, double CentreYCell) oldOrigin = GridBlueprintPhysics.Of(bp, source.State.TankFuelKg, source.State.CrewByPart, source.State.InventoryByPart).BboxCentre;
        (double CentreXCell, double CentreYCell) keepOrigin = GridBlueprintPhysics.Of(keep, source.State.TankFuelKg, source.State.CrewByPart, source.State.InventoryByPart).BboxCentre;
        (double CentreXCell, double CentreYCell) debrisOrigin = GridBlueprintPhysics.Of(debrisBp, source.State.TankFuelKg, source.State.CrewByPart, source.State.InventoryByPart).BboxCentre;
        Vec2D debrisOffset = VesselFrame.WorldOffset(
            debrisOrigin.CentreXCell - oldOrigin.CentreXCell,
            debrisOrigin.CentreYCell - oldOrigin.CentreYCell,
            oldAngle);
        // Jettison kick: local (0.25 v, v) rotated by the old angle plus the tower chunk's
        // body-local angle; v = 20 m/s gives local (5, 20).
        Vec2D localKick = VesselFrame.WorldOffset(
            towerDef.LaunchEscape.JettisonSpeedMetresPerSecond * 0.25,
            towerDef.LaunchEscape.JettisonSpeedMetresPerSecond,
            oldAngle + (sourcePose?.ChunkAngleBodyLocal(tower.InstanceId) ?? 0.0));
        // Debris velocity combines the old velocity, the spin velocity at its offset and the
        // jettison kick.
        var debrisState = NewSplitState(
            source.State,
            oldPosition + debrisOffset,
            oldVelocity + Vec2D.SpinVelocity(oldOmega, debrisOffset) + localKick,
            oldAngle, oldOmega);
        SeparatorResolver.LiveAnchor? keepLiveAnchor = Anchor(sourcePose, bp, keep, oldPosition, oldAngle);
        SeparatorResolver.LiveAnchor? debrisLiveAnchor = Anchor(sourcePose, bp, debrisBp, oldPosition, oldAngle);
        RopeTopologySnapshot? ropeTopology = RopeTopologySnapshot.Capture(world, source);
        // Only the tower's per-part rows move; the disabled entry is added afterwards in the
        // debris state.
        VesselRuntimeState.Move(source.State, debrisState, towerIds);
        // The jettisoned tower does not fire its motor.
        debrisState.DisabledEngineIds.Add(tower.InstanceId);
        var debris = new Vessel(
            FreshId(world, DerivedVesselId.Stem(source.Id) + "-tower"),
            source.PrimaryBody,
            debrisState,
            debrisBp)
        {
            // The tower becomes debris with no stages assigned, unlike the activation booster.
            Kind = VesselKind.Debris,
            ContactPersistent = true
        };
        debris.InheritLaunchLineage(source);
        if (debrisLiveAnchor is SeparatorResolver.LiveAnchor debrisAnchor)
        {
            SeparatorResolver.AnchorPiece(
                debris, debrisBp.Parts[0], debrisAnchor, oldPosition, oldVelocity, oldAngle, oldOmega, localKick);
        }
        world.AddVessel(debris);
        VesselSplit.Record(world, source, debris, false, true, false);

        Vec2D sourceOffset = VesselFrame.WorldOffset(
            keepOrigin.CentreXCell - oldOrigin.CentreXCell,
            keepOrigin.CentreYCell - oldOrigin.CentreYCell,
            oldAngle);
        source.State.PrecisePosition = oldPosition + sourceOffset;
        source.SetBlueprint(keep);
        VesselRuntimeState.Prune(source.State, keepIds);
        source.Stages = StageOps.FilterTo(source.Stages, keepIds);
        // The anchor repositions the kept stack from its first part's captured pose.
        if (keepLiveAnchor is SeparatorResolver.LiveAnchor keepAnchor)
        {
            Vec2D structureVelocity = source.State.Velocity;
            SeparatorResolver.ApplyLiveAnchor(source, keep.Parts[0], keepAnchor, oldAngle);
            // The anchor places the remaining stack; its velocity stays as it was.
            source.State.Velocity = structureVelocity;
        }

        // Only a tower that was enabled when jettisoned shuts down the remaining stack's engine
        // and throttle.
        if (deployableTower)
        {
            source.State.EngineOn = false;
            source.State.Throttle = 0d;
        }
        source.Rails = null;
        source.Sleeping = false;

        // Contact suppression here runs before ropes are remapped; only the single debris vessel
        // is paired.
        SuppressFreshPairs(world, source.Id, new List<string> { debris.Id });
        ropeTopology?.RemapTo(source, source.Id);
        ropeTopology?.RemapTo(debris, source.Id);
        ropeTopology?.Apply(world);
        // OriginShift is how far the kept stack's position moved from the captured old position.
        world.SimEvents.Add(new LaunchEscapeJettisonedEvent
        {
            OriginVesselId = source.Id,
            TowerInstanceId = tower.InstanceId,
            DebrisVesselId = debris.Id,
            WorldPosition = oldPosition.Value,
            OriginShift = source.State.PrecisePosition - oldPosition,
            WasActive = source.Id == world.ActiveVesselId
        });
        return Action.Jettisoned;
    }

    /// <summary>
    /// Cell rectangle of a part; a grid part at (3, 4) sized 2 by 1 spans (3, 4) to (5, 5).
    /// </summary>
    private static (double X0, double Y0, double X1, double Y1) Span(GridPart p, PartDef def)
    {
        if (p.Precise)
        {
            (double x, double y, double rectWidth, double rectHeight) = PartPlacement.RectCells(def, p);
            return (x, y, x + rectWidth, y + rectHeight);
        }

        (long width, long height) = PartOrientation.CellSize(p, def);
        return (p.GridX, p.GridY, p.GridX + width, p.GridY + height);
    }

    /// <summary>
    /// Picks the command part whose high-Y edge lies at or under the tower's low-Y edge and whose
    /// centre is horizontally aligned with the tower, preferring the smallest vertical gap.
    /// </summary>
    private static GridPart? ProtectedCommandBelow(GridBlueprint bp, GridPart tower)
    {
        GridPart? best = null;
        double bestGap = double.MaxValue;
        PartDef towerDef = PartCatalog.Resolve(tower);
        var towerSpan = Span(tower, towerDef);
        double towerEdgeSum = towerSpan.X0 + towerSpan.X1;

        foreach (GridPart part in bp.Parts)
        {
            PartDef? def = PartCatalog.Resolve(part);
            if (def?.Command is null)
            {
                continue;
            }

            var candidateSpan = Span(part, def);
            // Tolerance applies when either of the two parts is precisely placed.
            double tolerance = part.Precise || tower.Precise ? CellTolerance : 0.0;
            if (candidateSpan.Y1 > towerSpan.Y0 + tolerance)
            {
                continue;
            }

            double candidateWidth = candidateSpan.X1 - candidateSpan.X0;
            // Compares doubled centres: the centres may differ by up to half the candidate's
            // width. Tower X 2–4 gives sum 6; a candidate at X 2–4 (diff 0 ≤ 2) passes, one at X
            // 6–8 (diff 8) fails.
            if (Math.Abs(candidateSpan.X0 + candidateSpan.X1 - towerEdgeSum)
                > candidateWidth + tolerance)
            {
                continue;
            }

            // Strict less-than, so on equal gaps the first part in blueprint order is kept.
            double gap = towerSpan.Y0 - candidateSpan.Y1;
            if (gap < bestGap)
            {
                bestGap = gap;
                best = part;
            }
        }
        return best;
    }

    /// <summary>
    /// Lowers the package bottom to any heat shield whose high-Y edge meets the command's low-Y
    /// edge and overlaps it horizontally. Command Y 7–10 with a shield at Y 6–7 over the same X
    /// gives 6; with no such shield the command's own Y0 is returned.
    /// </summary>
    private static double ProtectedPackageBottom(GridBlueprint bp, GridPart command)
    {
        PartDef def = PartCatalog.Resolve(command);
        var commandSpan = Span(command, def);
        double bottom = commandSpan.Y0;
        double left = commandSpan.X0;
        double right = commandSpan.X1;

        foreach (GridPart part in bp.Parts)
        {
            PartDef? shield = PartCatalog.Resolve(part);
            if (shield?.HeatShield is null)
            {
                continue;
            }

            var span = Span(part, shield);
            double tolerance = part.Precise || command.Precise ? CellTolerance : 0.0;
            // A shield that only touches the command's side edges fails the strict overlap tests
            // and is skipped.
            if (Math.Abs(span.Y1 - commandSpan.Y0) > tolerance
                || span.X0 >= right - tolerance
                || span.X1 <= left + tolerance)
            {
                continue;
            }
            bottom = Math.Min(bottom, span.Y0);
        }
        return bottom;
    }

    /// <summary>
    /// Group order is preserved, so the returned pieces line up with first and second.
    /// </summary>
    private static IReadOnlyList<StructureSurgery.Piece> Split(
        Vessel source,
        HashSet<string> first,
        HashSet<string> second)
        => StructureSurgery.PartitionIntoGroups(source.Structure, [first, second], source.State.JointAngle);

    /// <summary>
    /// Returns null when there is no pose snapshot or the piece has no parts; the anchor is
    /// captured from the piece's first part in the old blueprint.
    /// </summary>
    private static SeparatorResolver.LiveAnchor? Anchor(
        VesselPoseSnapshot? sourcePose,
        GridBlueprint source,
        GridBlueprint piece,
        PreciseVec2 parentPos,
        double parentAngle)
        => sourcePose is not null && piece.Parts.Count > 0
            ? SeparatorResolver.CaptureLiveAnchor(
                sourcePose,
                source.ByInstanceId(piece.Parts[0].InstanceId),
                parentPos,
                parentAngle)
            : null;

    /// <summary>
    /// Builds a stand-alone blueprint for partitioning, keeping only dock bonds and decals that
    /// involve the given ids.
    /// </summary>
    private static GridBlueprint Slice(
        GridBlueprint source,
        List<GridPart> parts,
        HashSet<string> ids,
        string name) =>
        new()
        {
            Name = name,
            Parts = parts,
            DockBonds = BlueprintSurgery.FilterDockBonds(source.DockBonds, ids),
            Decals = BlueprintSurgery.FilterDecals(source, ids)
        };

    /// <summary>
    /// Fresh state for a split piece with engine off, zero throttle and RCS off; per-part rows are
    /// moved in by the caller.
    /// </summary>
    private static VesselState NewSplitState(
        VesselState source,
        PreciseVec2 position,
        Vec2D velocity,
        double angle,
        double omega)
    {
        var state = new VesselState
        {
            PrecisePosition = position,
            Velocity = velocity,
            Angle = angle,
            AngularVelocity = omega,
            Throttle = 0.0,
            EngineOn = false,
            RcsEnabled = false
        };
        // Shared scalars carry over from the source state.
        VesselRuntimeState.CopySharedScalars(source, state);
        return state;
    }

    /// <summary>
    /// The pieces overlap right at the split, so contact between the source and
    /// each new vessel is suppressed for a short cooldown.
    /// </summary>
    private static void SuppressFreshPairs(WorldState world, string sourceId, List<string> otherIds)
    {
        // Suppression lasts until the current sim time plus the cooldown.
        double until = world.SimTime + PairCooldownSeconds;
        foreach (string otherId in otherIds)
        {
            OrbitalContactResolver.SuppressPair(world, sourceId, otherId, until);
        }
    }

    /// <summary>Funnels through the world's <see cref="EncounterSpawnIds"/>; the
    /// collide-and-retry is only the standalone fallback.</summary>
    private static string FreshId(WorldState world, string prefix)
    {
        // When the world has a spawn-id source, the id comes from it.
        if (world.SpawnIds is { } spawn)
        {
            return spawn.Next(string.Empty);
        }

        // Fallback tries the prefix, then prefix-1, prefix-2 and so on; if "x-tower" is taken but
        // "x-tower-1" is free, the latter is returned.
        int suffix = 1;
        string id = prefix;
        while (world.IsVesselIdInUse(id))
        {
            id = $"{prefix}-{suffix++}";
        }
        return id;
    }
}
