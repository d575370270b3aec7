/*
 * Splits a vessel when one of its fairings is jettisoned. Jettison checks the clicked fairing and
 * floods its connected fairing cohort. It then either hands off to an in-place spend or cuts each
 * cohort part into left and right halves with TrySplit, sorting them by LeftHalfSide. The rest of
 * the stack is partitioned into mechanically joined groups: ChooseSourceGroup picks the group that
 * stays on the source vessel, and the others spawn as new vessels. The two half blueprints become
 * debris whose velocity adds a rigid spin term and an outward kick from KickSamples and SideKick,
 * with every offset measured from the pre-split blueprint's bounding-box centre and rotated by the
 * parent angle.
 */
using System;
using System.Collections.Generic;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Assemblies;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Core.Rocket.Parts;
using Loc = GarleZa.Loc;

namespace GarleZa.Core.Sim;

/// <summary>
/// Jettison one fairing cohort without un-gluing the rest of the stack. The
/// cohort is split into two halves across a true diameter plane, then each
/// half's mass, position and velocity are computed from its blueprint physics.
/// </summary>
public static class FairingJettisonResolver
{
    /// <summary>
    /// Default outward speeds, used only when the fairing's definition has no FairingJettison
    /// block; the top of each half gets the larger push.
    /// </summary>
    internal const double TopOutwardSpeed = 3.5;
    internal const double BottomOutwardSpeed = 1.3;

    /// <summary>
    /// Returns the two spawned half vessels, or an empty array when a check fails. Separated
    /// payload pieces are added to the world but are not returned. Every early return comes before
    /// SetBlueprint and the state writes on the source further down.
    /// </summary>
    public static IReadOnlyList<Vessel> Jettison(
        WorldState world,
        Vessel source,
        string fairingInstanceId)
    {
        GridBlueprint? bp = source.Blueprint;
        if (bp == null)
            return Array.Empty<Vessel>();
        GridPart? fairing = bp.ByInstanceId(fairingInstanceId);
        if (fairing == null)
            return Array.Empty<Vessel>();
        if (fairing.FairingIsCargoBay || fairing.FairingSpent)
            return Array.Empty<Vessel>();
        PartDef? fairingDef = PartCatalog.Resolve(fairing);
        if (fairingDef == null || fairingDef.Category != PartCategory.Fairing)
            return Array.Empty<Vessel>();
        Assembly structure = source.Structure;
        // The cohort is walked on the segment holding the fairing, so fairings in other segments
        // of a linked structure are never pulled in; a negative segment means the id is not in the
        // structure.
        int seg = structure.SegmentOf(fairingInstanceId);
        if (seg < 0)
            return Array.Empty<Vessel>();
        GridBlueprint chunk = structure.Segments[seg];
        HashSet<string> cohort = WalkFairingCohort(chunk, fairingInstanceId);
        if (cohort.Count == 0)
            return Array.Empty<Vessel>();
        // A cohort member that stays together, keeps any faces, or already resolves to a half
        // definition turns the jettison into an in-place spend instead of a two-vessel split.
        if (SpendsInPlace(chunk, cohort))
            return FairingSpendInPlace.Spend(world, source, fairing, fairingDef, seg, cohort);
        // Exact halves are used when the structure has any links or any cohort part has an
        // explicit metre width; they make TrySplit size halves from the effective width and later
        // rebuild each half through FairingHalfAssembly.
        bool exactHalves = structure.Links.Count > 0;
        foreach (GridPart p in bp.Parts)
            if (cohort.Contains(p.InstanceId) && p.WidthMetres != null)
                exactHalves = true;
        var keepList = new List<GridPart>();
        var splitLeft = new List<GridPart>();
        var splitRight = new List<GridPart>();
        // Non-cohort parts stay in keepList in blueprint order; if any cohort part fails to split,
        // the whole jettison is abandoned.
        foreach (GridPart p in bp.Parts)
        {
            if (!cohort.Contains(p.InstanceId))
            {
                keepList.Add(p);
                continue;
            }
            if (!TrySplit(p, exactHalves, out GridPart? left, out GridPart? right))
                return Array.Empty<Vessel>();
            // LeftHalfSide returns 1 when this part's face 3 points opposite the clicked
            // fairing's, so the cuts are swapped and each list stays on one physical side of the
            // stack. For the clicked part itself the result is -1 and no swap happens.
            bool flipped = LeftHalfSide(p, fairing) >= 0;
            List<GridPart> side = flipped ? splitRight : splitLeft;
            List<GridPart> otherSide = flipped ? splitLeft : splitRight;
            if (left != null)
                side.Add(left);
            if (right != null)
                otherSide.Add(right);
        }
        // A split needs something left behind and at least one part on each side.
        if (keepList.Count == 0 || splitLeft.Count == 0 || splitRight.Count == 0)
            return Array.Empty<Vessel>();

        // Centre of the whole pre-split blueprint's bounding box, treated as the point at the
        // parent's PrecisePosition; every piece's world position and spin velocity is measured
        // from it.
        var (preCx, preCy) = PhysicsCentre(GridBlueprintPhysics.Of(bp));
        var parentPos = source.State.PrecisePosition;
        Vec2D oldVel = source.State.Velocity;
        double parentAngle = source.State.Angle;
        double parentOmega = source.State.AngularVelocity;
        // Any burn in flight at the moment of the split keeps its reaction
        // loads on the parent and its exhaust plume on whatever stage now
        // owns that engine.
        SeparatorResolver.ParentBurn burn = SeparatorResolver.ParentBurn.Of(source.State);
        // Stages are captured before SetBlueprint so the kept piece and every payload filter from
        // the same original list.
        var subs = source.Stages;
        // Render-pose snapshot (before the spawn swaps the blueprint under it).
        VesselPoseSnapshot? parentPose = source.Structure.Links.Count > 0
            ? VesselPoseSnapshot.For(source)
            : null;

        // ONE partition drives every piece of the blueprint
        var projected = SeparatorResolver.StrippedProjection(source, cohort, bp.Name);
        var groups = StructurePartition.Partition(
            projected, VesselPartitioner.MechanicalPair);
        var sourceGroup = ChooseSourceGroup(
            source, fairing, fairingDef, cohort, projected, groups);
        // The chosen group goes first so pieces[0] is what stays on the source; the other groups
        // keep the partition's order.
        var wanted = new List<IReadOnlySet<string>>(groups.Count) { sourceGroup };
        foreach (var g in groups)
            if (!ReferenceEquals(g, sourceGroup))
                wanted.Add(g);
        // pieces is indexed like wanted. A null entry past index 0 is skipped, but a null at index
        // 0 aborts because there is nothing to keep.
        var pieces = StructureSurgery.PartitionIntoGroups(
            structure, wanted, source.State.JointAngle);
        if (pieces[0] == null)
            return Array.Empty<Vessel>();
        var kept = SeparatorResolver.PieceBlueprint(
            bp, pieces[0]!.Structure, bp.Name, subs, false);
        var keptParts = kept.Parts;
        var keptIds = BlueprintSurgery.IdSet(keptParts);
        // The anchor uses the old blueprint's copy of the kept piece's first part and the pose
        // taken before the blueprint swap; it exists only for linked structures.
        var sourceAnchor = parentPose == null ? null :
            SeparatorResolver.CaptureLiveAnchor(
                parentPose, bp.ByInstanceId(keptParts[0].InstanceId),
                parentPos, parentAngle);

        var extras = new List<CoreSplitInfo>();
        // Each further group becomes a separated payload. Its body-space centre is stored now,
        // while the parent's pose still describes the unsplit vessel.
        for (int g = 1; g < wanted.Count; g++)
        {
            var piece = pieces[g];
            if (piece == null)
                continue;
            var gbp = SeparatorResolver.PieceBlueprint(
                bp, piece.Structure,
                Loc.F("{0} separated payload", bp.Name),
                subs, false);
            var parts = gbp.Parts;
            if (parts.Count == 0)
                continue;
            var anchor = parentPose == null ? null :
                SeparatorResolver.CaptureLiveAnchor(
                    parentPose, bp.ByInstanceId(parts[0].InstanceId),
                    parentPos, parentAngle);
            extras.Add(new CoreSplitInfo(
                BlueprintSurgery.IdSet(parts),
                gbp, PhysicsCentre(GridBlueprintPhysics.Of(gbp)), anchor));
        }

        var bpL = new GridBlueprint { Name = Loc.F("{0} fairing L", bp.Name), Parts = splitLeft };
        var bpR = new GridBlueprint { Name = Loc.F("{0} fairing R", bp.Name), Parts = splitRight };
        FairingHalfAssembly.Result? halfAssemblyL = null;
        FairingHalfAssembly.Result? halfAssemblyR = null;
        // With exact halves, each half blueprint is replaced by the one FairingHalfAssembly
        // builds, and its anchor is kept for placing the half and for the outward direction below.
        if (exactHalves)
        {
            halfAssemblyL = FairingHalfAssembly.Create(source, bpL);
            halfAssemblyR = FairingHalfAssembly.Create(source, bpR);
            bpL = halfAssemblyL.Value.Blueprint;
            bpR = halfAssemblyR.Value.Blueprint;
        }

        var keptPhys = GridBlueprintPhysics.Of(kept);
        var leftPhys = GridBlueprintPhysics.Of(bpL);
        var rightPhys = GridBlueprintPhysics.Of(bpR);
        // A half with no mass cannot become a vessel, so the split is abandoned.
        if (leftPhys.TotalMass <= 0 || rightPhys.TotalMass <= 0)
            return Array.Empty<Vessel>();

        var leftCentre = PhysicsCentre(leftPhys);
        var rightCentre = PhysicsCentre(rightPhys);
        // These positions can be overwritten by ApplyLiveAnchor in the exact-halves case, which
        // then recomputes the velocities.
        var leftPos = WorldPos(leftCentre, ref preCx, ref preCy, parentAngle, parentPos);
        var rightPos = WorldPos(rightCentre, ref preCx, ref preCy, parentAngle, parentPos);
        // Outward direction of the source part in world space. The kick follows
        // this rather than the offset from the pre-split composite centroid,
        // which for asymmetric halves also points along the flight axis.
        double partRotRad =
            fairing.Rotation * Math.PI * 0.5
          + (halfAssemblyL.HasValue ? halfAssemblyL.Value.Anchor.SourceRotation : 0.0);
        // Rotation counts quarter turns, so rotation 1 adds π/2, with the assembly's source
        // rotation added on top. At rotation 0, unmirrored and with no assembly, the body-space
        // outward vector is (1, 0); mirroring negates it. The left half is kicked along minus this
        // vector and the right half along plus it.
        double mirrorSign = fairing.Mirrored ? -1.0 : 1.0;
        Vec2D outwardWorld = VesselFrame.WorldOffset(
            Math.Cos(partRotRad) * mirrorSign,
            -Math.Sin(partRotRad) * mirrorSign,
            parentAngle);
        double topV = fairingDef.FairingJettison?.TopOutwardSpeedMetresPerSec ?? TopOutwardSpeed;
        double bottomV = fairingDef.FairingJettison?.BottomOutwardSpeedMetresPerSec ?? BottomOutwardSpeed;
        // The half's length along the part's up axis is its height for rotations 0 and 2 and its
        // width for 1 and 3. SideKick divides the speed difference by it to get a per-metre
        // gradient.
        double extentL = (fairing.Rotation & 1) == 0 ? leftPhys.Height : leftPhys.Width;
        double extentR = (fairing.Rotation & 1) == 0 ? rightPhys.Height : rightPhys.Width;
        // Samples come from the raw cut parts, not the assembly-rebuilt blueprints, projected on
        // the fairing's up axis.
        var up = UpAxis(fairing);
        var kickL = KickSamples(splitLeft, up);
        var kickR = KickSamples(splitRight, up);
        (double sepL, double spinAmpL) = SideKick(kickL, topV, bottomV, extentL);
        (double sepR, double spinAmpR) = SideKick(kickR, topV, bottomV, extentR);

        // The kept piece's centre, measured from the old centre, becomes the source's new world
        // position, so it does not jump when its smaller blueprint is installed.
        var keptPrecisePos = WorldPos(PhysicsCentre(keptPhys), ref preCx, ref preCy, parentAngle, parentPos);

        // Topology map for the whole stack BEFORE any surgery, so ropes held on
        // the parent follow whichever piece keeps their attachment instead of
        // being silently lost.
        var ropeBefore = RopeTopologySnapshot.Capture(world, source);

        // From here the source is changed in place: it holds only the kept group, is woken with
        // rails cleared, and its velocity, angle and spin stay as they were.
        source.SetBlueprint(kept);
        source.State.PrecisePosition = keptPrecisePos;
        source.Stages = StageOps.FilterTo(subs, keptIds);
        source.Rails = null;
        source.Sleeping = false;
        source.ContactPersistent = true;
        if (sourceAnchor.HasValue)
        {
            var anchor = sourceAnchor!.Value;
            SeparatorResolver.ApplyLiveAnchor(
                source, keptParts[0], anchor, parentAngle);
        }

        var resultIds = new List<Vessel>();
        foreach (var extra in extras)
        {
            // Each payload starts at its old place in the stack with the parent's velocity plus
            // the spin velocity at its offset, so rigid motion holds at the instant of the split.
            Vec2D off = OffsetMetres(extra.Centre, ref preCx, ref preCy, parentAngle);
            var spawn = new VesselState
            {
                PrecisePosition = parentPos + off,
                Velocity = oldVel + Vec2D.SpinVelocity(parentOmega, off),
                Angle = parentAngle,
                AngularVelocity = parentOmega,
                Throttle = 0,
                EngineOn = false,
                RcsEnabled = false,
            };
            // Shared scalars are copied first, then the per-part runtime state for this piece's
            // ids; Prune below trims the source to the kept ids once every payload has taken its
            // share.
            VesselRuntimeState.CopySharedScalars(source.State, spawn);
            VesselRuntimeState.Move(source.State, spawn, extra.Ids);
            var sep = new Vessel(
                FreshId(
                    world,
                    DerivedVesselId.Stem(source.Id) + "-fairing-split",
                    null),
                source.PrimaryBody,
                spawn, extra.Blueprint)
            {
                // A payload with a command pod or any crew aboard becomes a player vessel;
                // otherwise it is debris.
                Kind = HasCommandOrCrew(extra.Blueprint, spawn)
                    ? VesselKind.Player : VesselKind.Debris,
                ContactPersistent = true,
                Rails = null,
                Stages = StageOps.FilterTo(subs, extra.Ids),
            };
            sep.InheritLaunchLineage(source);
            if (extra.Anchor.HasValue)
            {
                var anchor = extra.Anchor!.Value;
                SeparatorResolver.AnchorPiece(
                    sep, extra.Blueprint.Parts[0], anchor,
                    parentPos, oldVel, parentAngle, parentOmega, Vec2D.Zero);
            }
            // The burn snapshot taken before the split goes to each payload so an engine that now
            // belongs to it keeps its plume.
            SeparatorResolver.CarryBurn(sep, burn);
            world.AddVessel(sep);
            VesselSplit.Record(world, source, sep);
            resultIds.Add(sep);
        }

        VesselRuntimeState.Prune(source.State, keptIds);

        // Re-home the rope snapshot the split left on each side, now that every
        // vessel id the topology refers to exists.
        ropeBefore?.RemapTo(source, source.Id);
        // Each payload is remapped from the old source id before Apply, so ropes on parts now in a
        // payload follow that payload.
        foreach (Vessel extra in resultIds)
            ropeBefore?.RemapTo(extra, source.Id);
        ropeBefore?.Apply(world);

        // halfId is passed as reserved because the left vessel is not in the world yet; with f1 in
        // use the halves get f2 and f3. When the world has a spawn id source, both ids come from
        // it instead.
        string halfId = FreshId(world, "f");
        string halfRderId = FreshId(world, "f", halfId);
        // The left half gets the parent's velocity, the spin velocity at its offset and the kick
        // along minus outwardWorld. Its spin is lowered by spinAmpL times the mirror sign, while
        // the right half's is raised, so the halves tumble in opposite senses.
        var vl = new Vessel(
            halfId, source.PrimaryBody,
            new VesselState
            {
                PrecisePosition = leftPos,
                Velocity = oldVel
                         + OffsetVelocity(leftCentre, ref preCx, ref preCy, parentAngle, parentOmega)
                         - outwardWorld * sepL,
                Angle = parentAngle,
                AngularVelocity = parentOmega - spinAmpL * mirrorSign,
                Throttle = 0, EngineOn = false, RcsEnabled = false,
                AtmosphericEntryHeatingActive = source.State.AtmosphericEntryHeatingActive,
            },
            bpL)
        {
            Kind = VesselKind.Debris,
            ContactPersistent = true,
        };
        var vr = new Vessel(
            halfRderId, source.PrimaryBody,
            new VesselState
            {
                PrecisePosition = rightPos,
                Velocity = oldVel
                         + OffsetVelocity(rightCentre, ref preCx, ref preCy, parentAngle, parentOmega)
                         + outwardWorld * sepR,
                Angle = parentAngle,
                AngularVelocity = parentOmega + spinAmpR * mirrorSign,
                Throttle = 0, EngineOn = false, RcsEnabled = false,
                AtmosphericEntryHeatingActive = source.State.AtmosphericEntryHeatingActive,
            },
            bpR)
        {
            Kind = VesselKind.Debris,
            ContactPersistent = true,
        };
        // Anchors from the SHARED transform, so they share the kept half's
        // reference radius and XPBD's truncated-cone gate accepts the joint.
        if (halfAssemblyL.HasValue && halfAssemblyR.HasValue)
        {
            var left = halfAssemblyL!.Value;
            var right = halfAssemblyR!.Value;
            SeparatorResolver.ApplyLiveAnchor(
                vl, bpL.Parts[0], left.Anchor, parentAngle);
            SeparatorResolver.ApplyLiveAnchor(
                vr, bpR.Parts[0], right.Anchor, parentAngle);
            // ApplyLiveAnchor can move each half, so the rigid spin term is rebuilt from the final
            // offset to the parent position, with the same outward kick.
            Vec2D leftOffset = vl.State.PrecisePosition - parentPos;
            Vec2D rightOffset = vr.State.PrecisePosition - parentPos;
            vl.State.Velocity = oldVel
                + Vec2D.SpinVelocity(parentOmega, leftOffset) - outwardWorld * sepL;
            vr.State.Velocity = oldVel
                + Vec2D.SpinVelocity(parentOmega, rightOffset) + outwardWorld * sepR;
        }
        vl.InheritLaunchLineage(source);
        vr.InheritLaunchLineage(source);
        world.AddVessel(vl);
        world.AddVessel(vr);
        VesselSplit.Record(world, source, vl);
        VesselSplit.Record(world, source, vr);
        // Every spawn starts overlapping the parent, so contacts between all
        // pieces are excluded until they drift apart.
        var vessels = new List<Vessel>(resultIds.Count + 1) { source };
        vessels.AddRange(resultIds);
        // Pairs are excluded among the source and payloads, each of those with both halves, and
        // finally the halves with each other; with one payload that makes one source–payload pair,
        // four half pairs and the half–half pair.
        for (int i = 0; i < vessels.Count; i++)
        {
            OrbitalContactResolver.ExcludeSpawnOverlaps(world, vessels[i], vl);
            OrbitalContactResolver.ExcludeSpawnOverlaps(world, vessels[i], vr);
            for (int j = i + 1; j < vessels.Count; j++)
                OrbitalContactResolver.ExcludeSpawnOverlaps(world, vessels[i], vessels[j]);
        }
        OrbitalContactResolver.ExcludeSpawnOverlaps(world, vl, vr);

        // OriginShift is how far the source moved when it was recentred on the kept piece.
        world.SimEvents.Add(new FairingJettisonedEvent
        {
            OriginVesselId = source.Id,
            FairingInstanceId = fairingInstanceId,
            DebrisVesselIds = new() { vl.Id, vr.Id },
            WorldPosition = parentPos.Value,
            OriginShift = source.State.PrecisePosition - parentPos,
            WasActive = source.Id == world.ActiveVesselId,
        });
        return new[] { vl, vr };
    }

    /// <summary>A piece of the stack that separates along with the fairing:
    /// its part ids, blueprint, local centre and optional live anchor.</summary>
    private sealed record CoreSplitInfo(
        HashSet<string> Ids,
        GridBlueprint Blueprint,
        (double X, double Y) Centre,
        SeparatorResolver.LiveAnchor? Anchor);

    /// <summary>Splits a fairing whose half width is off the cell grid into two
    /// precise halves placed by metre offsets.</summary>
    private static bool TrySplitPrecise(GridPart p, PartDef fullDef, PartDef halfDef,
        string halfId, out GridPart? left, out GridPart? right)
    {
        (double fullWidth, _) = PartOrientation.EffectiveMetres(fullDef, p);
        // The width is halved in metres, so a 1.0 m fairing gives two 0.5 m halves even though
        // that is 2.5 cells. Both halves start from one template marked precise and spent.
        double half = fullWidth * 0.5;
        var halfPart = new GridPart(p)
        {
            InstanceId = p.InstanceId + "_l",
            CatalogId = halfId,
            Precise = true,
            WidthMetres = half,
            FairingSpent = true,
        };
        // Decals are split in 0.2 m cell units, the same cell size TrySplit and KickSamples use.
        const double hullCell = 0.2;
        double fullWidthCells = fullWidth / hullCell;
        double halfWidthCells = half / hullCell;
        var (leftDecals, rightDecals) = FairingDecalSplit.Split(p, fullWidthCells, halfWidthCells);
        var (leftCorners, rightCorners) = FairingHalves.SplitCorners(
            p.CornerOffsetsMetres, 0.5);
        // The left half spans [0, half] and the right [half, fullWidth] across the width; grid
        // position is zeroed and the placement is carried by metre offsets.
        var (leftOx, leftOy) = HalfOriginMetres(p, 0, half, fullWidth);
        var (rightOx, rightOy) = HalfOriginMetres(p, half, fullWidth, fullWidth);
        left = PartPlacement.Normalize(new GridPart(halfPart)
        {
            GridX = 0, GridY = 0,
            OffsetXMetres = leftOx, OffsetYMetres = leftOy,
            Decals = leftDecals,
            CornerOffsetsMetres = leftCorners,
        });
        // The right half is the mirror image of the left, so it flips the source part's mirror
        // flag.
        right = PartPlacement.Normalize(new GridPart(halfPart)
        {
            InstanceId = p.InstanceId + "_r",
            GridX = 0,
            GridY = 0,
            OffsetXMetres = rightOx, OffsetYMetres = rightOy,
            Mirrored = !p.Mirrored,
            Decals = rightDecals,
            CornerOffsetsMetres = rightCorners,
        });
        return true;
    }

    /// <summary>X-start offset (metres) of a half piece after the same footprint
    /// transform as <see cref="HalfOrigin"/> — rotation and mirror.</summary>
    private static (double X, double Y) HalfOriginMetres(
        GridPart part, double x0, double x1, double width)
    {
        // Mirroring reflects the interval across the width: with width 4, [0, 2] becomes [2, 4].
        if (part.Mirrored)
        {
            double w = width - x1;
            x1 = width - x0;
            x0 = w;
        }

        // Rotation maps the across-width interval onto local X for rotations 0 and 2 and onto Y
        // for 1 and 3; rotations 1 and 2 measure from the far end, so their origin is width minus
        // x1.
        var (localX, localY) = (part.Rotation & 3) switch
        {
            0 => (x0, 0.0),
            1 => (0.0, width - x1),
            2 => (width - x1, 0.0),
            _ => (0.0, x0),
        };
        return (part.OriginXMetres + localX, part.OriginYMetres + localY);
    }

    /// <summary>Splits one fairing part into its left and right <c>_half</c>
    /// parts, falling back to the precise split when the half width is off the
    /// cell grid.</summary>
    internal static bool TrySplit(
        GridPart p,
        bool exactHalves,
        out GridPart? left,
        out GridPart? right)
    {
        // A half cannot be split again, and a definition without a half counterpart refuses the
        // split, which makes the caller abandon the whole jettison.
        left = right = null;
        PartDef? def = PartCatalog.Resolve(p);
        if (def == null || FairingHalves.IsHalf(def))
            return false;
        string halfId = p.CatalogId + "_half";
        PartDef? half = FairingHalves.HalfDefOf(def);
        if (half == null)
            return false;
        (double fullWidth, _) = PartOrientation.EffectiveMetres(def, p);
        // Half width in 0.2 m cells: a 1.2 m fairing gives 3 and stays on the grid, a 1.0 m one
        // gives 2.5 and takes the precise path, as does any part already placed by metres.
        double width = fullWidth * 0.5 / 0.2;
        if (p.Precise || Math.Abs(width - Math.Round(width)) > 1e-4)
            return TrySplitPrecise(p, def, half, halfId, out left, out right);
        // With exact halves the half width is always set from the effective width; otherwise it
        // stays null unless the part has an explicit width, which is then halved.
        double? halfWidth = exactHalves
            ? (PartOrientation.EffectiveMetres(def, p).Width * 0.5)
            : (p.WidthMetres == null ? null : p.WidthMetres.Value * 0.5);
        var leftPart = new GridPart(p)
        {
            InstanceId = p.InstanceId + "_l",
            CatalogId = halfId,
            WidthMetres = halfWidth,
            FairingSpent = true,
        };
        // The half's cell width comes from the half definition, and the right half starts where
        // the left one ends: with 6 full and 3 half cells, the halves span 0–3 and 3–6 before
        // rotation and mirror.
        long fullCells = PartOrientation.EffectiveCells(def, p).Width;
        long halfCells = PartOrientation.EffectiveCells(half, leftPart).Width;
        var (leftOx, leftOy) = HalfOrigin(p, 0, halfCells, fullCells);
        var (rightOx, rightOy) = HalfOrigin(p, halfCells, fullCells, fullCells);
        double fullWidthMetres = PartOrientation.EffectiveMetres(def, p).Width;
        double halfWidthMetres = PartOrientation.EffectiveMetres(half, leftPart).Width;
        var (leftDecals, rightDecals) = FairingDecalSplit.Split(
            p, fullWidthMetres / 0.2,
            halfWidthMetres / 0.2);
        // Corners split at the half-to-full width ratio, falling back to 0.5 for a zero-width
        // part.
        var (leftCorners, rightCorners) = FairingHalves.SplitCorners(
            p.CornerOffsetsMetres,
            fullWidthMetres > 0 ? halfWidthMetres / fullWidthMetres : 0.5);

        left = new GridPart(leftPart)
        {
            GridX = leftOx, GridY = leftOy,
            Decals = leftDecals,
            CornerOffsetsMetres = leftCorners,
        };
        // The right half is built from the left template and shares its catalog id, width and
        // spent flag; it gets its own id, origin, decals and corners and the opposite mirror flag.
        right = new GridPart(leftPart)
        {
            InstanceId = p.InstanceId + "_r",
            GridX = rightOx, GridY = rightOy,
            Mirrored = !p.Mirrored,
            Decals = rightDecals,
            CornerOffsetsMetres = rightCorners,
        };
        return true;
    }

    /// <summary>
    /// Compares the world direction of local face 3 on both parts; it returns 1 only when p's face
    /// points exactly opposite the clicked fairing's, and -1 in every other case, including
    /// perpendicular faces.
    /// </summary>
    internal static int LeftHalfSide(GridPart p, GridPart clicked)
    {
        int clickedOutX = PartOrientation.WorldDirOfLocalFace(
            clicked.Rotation, clicked.Mirrored, 3);
        int pointedOutX = PartOrientation.WorldDirOfLocalFace(
            p.Rotation, p.Mirrored, 3);
        int opposite = (clickedOutX + 2) & 3;
        return pointedOutX == opposite ? 1 : -1;
    }

    private static bool SpendsInPlace(
        GridBlueprint chunk, HashSet<string> cohort)
    {
        // Ids missing from the segment are skipped; the first member that stays together, keeps
        // any faces, or resolves to a half decides the outcome.
        foreach (string id in cohort)
        {
            GridPart? part = chunk.ByInstanceId(id);
            if (part == null)
                continue;
            if (part.FairingStaysTogether
                || part.FairingKeptFaces != FairingKeptFaces.None)
                return true;
            PartDef? producedHalf = PartCatalog.Resolve(part);
            if (producedHalf != null
                && FairingHalves.IsHalf(producedHalf))
                return true;
        }
        return false;
    }

    /// <summary>Side-kick for one half: the outward speed varies linearly from
    /// the bottom speed to the top speed along the half's length about its
    /// centre of mass. Returns the mass-weighted separation speed and the spin
    /// that matches the speed gradient.</summary>
    internal static (double Sep, double Spin) SideKick(
        IReadOnlyList<(double Mass, double Axial, double Impulse)> pieces,
        double topSpeed,
        double bottomSpeed,
        double length)
    {
        // The mean speed acts at the centre of mass and dv is the gradient per metre. With top
        // 3.5, bottom 1.3 and length 4, v0 is 2.4 and dv is 0.55. Two unit-mass, unit-impulse
        // samples at axial 0 and 2 give cx 1 and local speeds 1.85 and 2.95, so Sep is 2.4 and
        // Spin is 1.1 / 2 = 0.55.
        double v0 = (topSpeed + bottomSpeed) * 0.5;
        double dv = length > 0 ? (topSpeed - bottomSpeed) / length : 0.0;
        double mass = 0, massX = 0, impulseX = 0;
        foreach (var (m, axial, impulse) in pieces)
        {
            mass += m;
            massX += m * axial;
            impulseX += m * impulse;
        }
        // An empty list or all-zero masses give no kick.
        if (mass <= 0)
            return (0, 0);
        double cx = massX / mass;
        double sep = 0, spinAngular = 0, inertia = 0;
        foreach (var (m, axial, impulse) in pieces)
        {
            double dx = axial - cx;
            double local = impulse * (v0 + dv * dx);
            sep += m * local;
            spinAngular += m * dx * local;
            inertia += m * dx * dx;
        }
        // When every sample sits at one axial position there is no lever arm, so the spin falls
        // back to the mass-weighted impulse times the gradient; one sample with impulse 1 and dv
        // 0.55 gives 0.55.
        double spin = inertia > 1e-9 ? spinAngular / inertia : impulseX / mass * dv;
        return (sep / mass, spin);
    }

    internal static List<(double Mass, double Axial, double Impulse)> KickSamples(
        IReadOnlyList<GridPart> spent,
        Vec2D up)
    {
        var pieces = new List<(double Mass, double Axial, double Impulse)>(spent.Count);
        foreach (GridPart p in spent)
        {
            PartDef? def = PartCatalog.Resolve(p);
            if (def == null)
                continue;
            var (x0, y0, x1, y1) = PartPlacement.TrueCellSpan(def, p);
            // Midpoint of the part's cell span, converted to metres at 0.2 m per cell.
            var centre = new Vec2D((x0 + x1) * 0.5 * 0.2,
                (y0 + y1) * 0.5 * 0.2);
            var (sx, sy) = PartOrientation.ScaleFactors(def, p);
            // Mass is the dry mass, floored at 1e-6 so every sample has weight, then scaled by the
            // part's scaling law (area by default) for its stretch factors.
            double volume = Math.Max(def.DryMass, 1e-6);
            double mass = volume * (def.Scaling?.Mass ?? PartScaleLaw.Area).Factor(sx, sy);
            double axial = centre.Dot(up);
            // The impulse scale is clamped to 0..2; a zero gives that sample no outward speed, but
            // its mass still counts.
            pieces.Add((mass, axial, Math.Clamp(p.SeparationImpulseScale, 0.0, 2.0)));
        }
        return pieces;
    }

    /// <summary>The part's own local "up" axis: +Y at rotation 0, then +X, -Y
    /// and -X for rotations 1 to 3. The fairing jettison kick samples are
    /// measured along this.</summary>
    internal static Vec2D UpAxis(GridPart part)
    {
        return (part.Rotation & 3) switch
        {
            1 => new Vec2D(1, 0),
            2 => new Vec2D(0, -1),
            3 => new Vec2D(-1, 0),
            _ => new Vec2D(0, 1),
        };
    }

    /// <summary>Grid origin of one half of a split piece under the piece's
    /// rotation and mirror.</summary>
    private static (long X, long Y) HalfOrigin(GridPart part, long x0, long x1, long width)
    {
        // In cells, with width 4 split at 2, rotation 0 puts the left half at GridX and the right
        // at GridX + 2, while rotation 2 swaps them.
        if (part.Mirrored)
        {
            long w = width - x1;
            x1 = width - x0;
            x0 = w;
        }
        var (localX, localY) = (part.Rotation & 3) switch
        {
            0 => (x0, 0L),
            1 => (0L, width - x1),
            2 => (width - x1, 0L),
            _ => (0L, x0),
        };
        return (part.GridX + localX, part.GridY + localY);
    }

    /// <summary>Flood the fairing cohort: the clicked fairing plus every other
    /// unspent, non-cargo-bay fairing connected to it through edge-adjacent
    /// fairings.</summary>
    internal static HashSet<string> WalkFairingCohort(GridBlueprint bp, string seedId)
    {
        // Only unspent, non-cargo-bay fairings can join; the seed is in the result whether or not
        // it qualifies.
        var declared = new HashSet<string>();
        foreach (GridPart p in bp.Parts)
        {
            PartDef? def = PartCatalog.Resolve(p);
            if (def?.Category == PartCategory.Fairing
                && !p.FairingIsCargoBay
                && !p.FairingSpent)
                declared.Add(p.InstanceId);
        }
        var visited = new HashSet<string> { seedId };
        var stack = new Stack<string>();
        stack.Push(seedId);
        // Depth-first flood. Each fairing is marked visited before it is pushed, so no part enters
        // the stack twice; each pop scans every part.
        while (stack.Count > 0)
        {
            string id = stack.Pop();
            GridPart? cur = bp.ByInstanceId(id);
            if (cur == null)
                continue;
            foreach (GridPart other in bp.Parts)
            {
                if (visited.Contains(other.InstanceId) || !declared.Contains(other.InstanceId))
                    continue;
                if (!ConnectedEdgeAdjacent(cur, other))
                    continue;
                visited.Add(other.InstanceId);
                stack.Push(other.InstanceId);
            }
        }
        return visited;
    }

    private static bool ConnectedEdgeAdjacent(GridPart a, GridPart b)
    {
        var da = PartCatalog.Resolve(a);
        var db = PartCatalog.Resolve(b);
        if (da == null || db == null)
            return false;
        return PartPlacement.ConnectedEdgeAdjacent(da, a, db, b);
    }

    /// <summary>The group that stays with the source vessel. Groups made up
    /// entirely of payload sealed inside the jettisoned cohort are preferred;
    /// among equals, the group whose command part sits furthest ahead along the
    /// fairing's axis wins, ties broken by ordinal instance id. Without any
    /// command part the largest group is kept.</summary>
    internal static HashSet<string> ChooseSourceGroup(
        Vessel source,
        GridPart fairing,
        PartDef fairingDef,
        HashSet<string> cohort,
        GridBlueprint blueprint,
        List<HashSet<string>> groups)
    {
        // A single group needs no choice and no pose snapshot.
        if (groups.Count == 1)
            return groups[0];
        var pose = VesselPoseSnapshot.For(source);
        Span<Vec2D> fairingRact = stackalloc Vec2D[4];
        pose.PartRectCornersBodyLocal(fairing, fairingDef, fairingRact);
        // Corners 0 and 1 minus corners 2 and 3 give the fairing's forward axis; a command part's
        // lead is its centre's offset from the fairing centre projected on this axis.
        Vec2D fairingAxis =
            (fairingRact[0] + fairingRact[1] - fairingRact[2] - fairingRact[3])
                .Normalized();
        Vec2D fairingCentre = pose.PartCentreBodyLocal(fairing, fairingDef);
        HashSet<string>? best = null;
        HashSet<string>? sourceGroup = null;
        string? bestInstanceId = null;
        bool bestEnclosed = false;
        double bestAhead = double.NegativeInfinity;
        foreach (var group in groups)
        {
            // The largest group is tracked as the fallback; on equal sizes the earlier group wins
            // because the test is strict.
            if (sourceGroup is null || group.Count > sourceGroup.Count)
                sourceGroup = group;
            bool enclosed = IsEnclosedPayload(source, group, cohort);
            foreach (GridPart p in blueprint.Parts)
            {
                if (!group.Contains(p.InstanceId))
                    continue;
                var def = PartCatalog.Resolve(p);
                if (def == null || def.Category != PartCategory.Command)
                    continue;
                double ahead = (pose.PartCentreBodyLocal(p, def)
                    - fairingCentre).Dot(fairingAxis);
                bool better = ahead > bestAhead
                    || (ahead == bestAhead
                        && string.Compare(p.InstanceId, bestInstanceId,
                            StringComparison.Ordinal) < 0);
                // An enclosed candidate replaces a non-enclosed best regardless of position, while
                // a non-enclosed one never replaces an enclosed best. Between equals the larger
                // lead wins, then the ordinally smaller id. The first command part seen always
                // becomes the initial best.
                if (bestInstanceId == null || (enclosed && !bestEnclosed)
                    || (enclosed == bestEnclosed && better))
                {
                    bestAhead = ahead;
                    bestInstanceId = p.InstanceId;
                    bestEnclosed = enclosed;
                    best = group;
                }
            }
        }
        // best stays null only when no group has a command part, in which case the largest group
        // is kept.
        return best ?? sourceGroup ?? groups[0];
    }

    private static bool IsEnclosedPayload(
        Vessel source, HashSet<string> group, HashSet<string> cohort)
    {
        // Every part of the group must be sealed inside a fairing belonging to the cohort; an
        // empty group counts as enclosed.
        foreach (string id in group)
        {
            string? owner = FairingSeal.SealedEnclosingFairingId(
                source.Blueprint, source.State, id);
            if (owner == null || !cohort.Contains(owner))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Midpoint of the physics bounding box rather than a mass-weighted centre; every offset in
    /// this class uses it.
    /// </summary>
    private static (double X, double Y) PhysicsCentre(GridBlueprintPhysics phys)
        => ((phys.BboxMin.X + phys.BboxMax.X) * 0.5, (phys.BboxMin.Y + phys.BboxMax.Y) * 0.5);

    /// <summary>
    /// A command pod in the blueprint is enough; otherwise any part with at least one crew member
    /// in the state counts.
    /// </summary>
    internal static bool HasCommandOrCrew(
        GridBlueprint blueprint, VesselState state)
    {
        var blueprintInfo = VesselBlueprintRuntimeInfo.Of(blueprint);
        if (blueprintInfo.HasCommandPod)
            return true;
        foreach ((_, IReadOnlyList<CrewMember> crew) in state.CrewByPart)
            if (crew.Count > 0)
                return true;
        return false;
    }

    internal static string FreshId(
        WorldState world,
        string prefix,
        string? reserved = null)
    {
        // When the world supplies spawn ids, the next one is used and both prefix and reserved are
        // ignored. Otherwise the lowest suffix from 1 is taken that is neither reserved nor in
        // use.
        if (world.SpawnIds != null)
            return world.SpawnIds.Next("");
        int i = 1;
        while (prefix + i == reserved || world.IsVesselIdInUse(prefix + i))
            i++;
        return prefix + i;
    }

    private static Vec2D OffsetMetres(
        (double X, double Y) centre,
        ref double preCx,
        ref double preCy,
        double angle)
    {
        // Body-space offset from the pre-split centre, rotated into world space by the parent
        // angle.
        double dx = centre.X - preCx;
        double dy = centre.Y - preCy;
        return VesselFrame.WorldOffset(dx, dy, angle);
    }

    private static PreciseVec2 WorldPos(
        (double X, double Y) centre,
        ref double preCx,
        ref double preCy,
        double angle,
        PreciseVec2 parentPos)
    {
        return parentPos + OffsetMetres(centre, ref preCx, ref preCy, angle);
    }

    private static Vec2D OffsetVelocity(
        (double X, double Y) centre,
        ref double preCx,
        ref double preCy,
        double parentAngle,
        double parentOmega)
    {
        var offset = OffsetMetres(centre, ref preCx, ref preCy, parentAngle);
        // The velocity a point at this offset has from the parent's spin, so each piece keeps
        // moving with the rotating body.
        return Vec2D.SpinVelocity(parentOmega, offset);
    }
}
