using System;
using System.Collections.Generic;
using GarleZa.Core.Colony;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Assemblies;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>
/// Fire a separator part and resolve what actually happens.
///
/// Only parts whose authored machine role acts as a separator can fire.
/// The fired part and every separator co-fired with it are cut out of the
/// part graph.  The section holding the command part stays with the
/// vessel, and the other sections fly off as new vessels, each kicked away
/// from the seam.
///
/// Sections that still hold a fired part are merged into the section that
/// carries that separator.  A radial separator drops all of its freed
/// sections as one piece.
/// </summary>
public static class SeparatorResolver
{
    // Side kicks (a group released across a left/right face) are scaled
    // down to this fraction of the separator's push.
    private const double RadialKickFraction = 0.2;
    /// <summary>
    /// Below this inertia no spin is given, so a near-massless piece can't get an unbounded angular
    /// velocity.
    /// </summary>
    private const double MinSpinInertia = 1e-9;
    // Contact weight of one load-bearing Frame seat on a separator face.
    private const double FrameSeatWeightCells = 1.0;

    /// <summary>
    /// Appended to the parent's design name for a dropped piece.
    /// </summary>
    public const string DroppedStageSuffix = "-stage";

    /// <summary>
    /// Appended to the parent's flight name for a dropped piece.
    /// </summary>
    public const string DroppedStageNameSuffix = " stage";

    /// <summary>
    /// Fire a separator part.  Returns the first new vessel that was cut
    /// off, or null if nothing would actually separate.
    /// </summary>
    public static Vessel Fire(WorldState world, Vessel source, string separatorInstanceId)
        => Fire(world, source, separatorInstanceId, null, true, out _);

    /// <summary>
    /// Like <see cref="Fire"/>, but returns the full set of separators the
    /// plan fired in <paramref name="fired"/> and never reports a blocked
    /// fire.  Used by batch callers that gather their own reporting.
    /// </summary>
    internal static Vessel FireUnreported(WorldState world, Vessel source, string separatorInstanceId,
        out HashSet<string> fired)
        => Fire(world, source, separatorInstanceId, null, false, out fired);

    /// <summary>
    /// Fire several separators as one planned event: the union of their
    /// co-fire groups is cut at once.  Unknown ids are ignored; an empty or
    /// fully-unknown set is a no-op, and a single id fires the ordinary way.
    /// </summary>
    public static Vessel FireTogether(WorldState world, Vessel source, IReadOnlyList<string> separatorInstanceIds)
    {
        // Ids the blueprint doesn't hold are dropped before the first survivor becomes the primary
        // separator.
        var blueprint = source.Blueprint;
        if (blueprint == null) return null;
        var owned = new List<string>(separatorInstanceIds.Count);
        foreach (var id in separatorInstanceIds)
        {
            if (blueprint.ByInstanceId(id) != null) owned.Add(id);
        }
        return owned.Count switch
        {
            0 => null,
            1 => Fire(world, source, owned[0]),
            _ => Fire(world, source, owned[0], owned, true, out _),
        };
    }

    // together: extra separators whose co-fire groups join the plan, so the
    // whole batch is one partition.
    static Vessel Fire(WorldState world, Vessel source, string separatorInstanceId,
        IReadOnlyList<string> together, bool reportBlocked, out HashSet<string> cut)
    {
        // Assigned before any early return, so the out value is null whenever no plan was made.
        cut = null;
        var bp = source.Blueprint;
        if (bp == null) return null;  // blueprint-less vessels own no structure

        var sepPart = bp.ByInstanceId(separatorInstanceId);
        if (sepPart == null) return null;
        var sepDef = PartCatalog.Resolve(sepPart);
        // Only parts whose authored machine role allows separation.
        if (sepDef == null || !sepDef.ActsAsSeparator) return null;

        // Open cargo-bay walls grip none of the parts they overlap.
        var openBayWalls = CargoBayResolver.OpenWallIds(source.State);

        // Plan the whole cut from the part graph before the vessel is
        // touched.  When the plan is blocked the reason is reported and
        // nothing below runs.
        var plan = PlanSeparation(bp, separatorInstanceId, sepDef, openBayWalls, together);
        // Set even when blocked, so batch callers see the fired group of a refused fire.
        cut = plan.Fired;
        if (plan.Blocked.HasValue)
        {
            var blockedBy = plan.Blocked.Value;
            // Only a still-attached block can be put down to a fairing seal.
            if (reportBlocked && blockedBy == SeparatorFireBlockedReason.StillAttached)
            {
                // A separator sealed inside a fairing that welds its
                // contents is reported as sealed in that shell.
                var shellId = FairingSeal.SealedEnclosingFairingId(bp, source.State, separatorInstanceId);
                if (shellId != null)
                {
                    var shell = bp.ByInstanceId(shellId);
                    if (shell != null && BlueprintContactGraph.WeldsContents(shell))
                    {
                        ReportSealed(world, source, separatorInstanceId, shellId);
                        return null;
                    }
                }
            }
            if (reportBlocked)
            {
                var bridge = blockedBy == SeparatorFireBlockedReason.StillAttached
                    ? SeparatorBridge.Find(bp, separatorInstanceId, plan.Fired,
                        (aPart, a, _, bPart, b, _, _) =>
                            openBayWalls == null || !CargoBays.OpenWallGripsPair(bp, openBayWalls, aPart, bPart))
                    : null;
                ReportBlocked(world, source, separatorInstanceId, blockedBy, bridge);
            }
            return null;
        }

        var firedIds = plan.Fired;
        var keptIds = plan.Kept;
        LiftSettleGrace.Clear(source.State);
        var dropped = plan.Dropped;

        // Index 0 is the kept section and index i+1 is dropped[i]. The loop below relies on pieces
        // staying in this order.
        var keptGroups = new List<IReadOnlySet<string>>(dropped.Count + 1) { keptIds };
        foreach (var d in dropped) keptGroups.Add(d);
        var pieces = StructureSurgery.PartitionIntoGroups(source.Structure, keptGroups, source.State.JointAngle);
        // With no kept piece the fire ends here with no event and no blocked report.
        if (pieces[0] == null) return null;
        var keptStructure = pieces[0].Structure;

        // Taken from the unsplit blueprint. Every piece offset and the kept offset are measured
        // from this centre.
        var origC = GridBlueprintPhysics.Of(bp, source.State.TankFuelKg, source.State.CrewByPart, source.State.InventoryByPart).BboxCentre;
        var kept = PieceBlueprint(bp, keptStructure, bp.Name, source.Stages, false);
        var keptParts = kept.Parts;
        var keptIdSet = BlueprintSurgery.IdSet(keptParts);
        var keptPhys = GridBlueprintPhysics.Of(kept, source.State.TankFuelKg, source.State.CrewByPart, source.State.InventoryByPart);
        var keptC = keptPhys.BboxCentre;
        var cargoBefore = CargoReleaseSnapshot.Capture(world, source);

        // The parent's motion is captured before its state is copied, moved or pruned below.
        var oldPos = source.State.PrecisePosition;
        var oldVel = source.State.Velocity;
        var oldAngle = source.State.Angle;
        var oldOmega = source.State.AngularVelocity;
        var parentBurn = ParentBurn.Of(source.State);

        string holderBefore = AnchorResolver.HeldBy(source);
        string controlBefore = VesselBlueprintRuntimeInfo.Of(bp).ControlPartId;
        double controlOffsetBefore = VesselControlFrame.ControlPartOffset(source);

        // Live joint pose, captured before the parent's state is split.
        // Null for link-less vessels, whose pieces are placed rigidly.
        VesselPoseSnapshot sourcePose = source.Structure.Links.Count > 0
            ? VesselPoseSnapshot.For(source) : null;

        var infos = new List<DropInfo>();

        double keptMass = keptPhys.TotalMass;
        double dropMass = 0; Vec2D dropMom = Vec2D.Zero; double dropI = 0;

        for (int i = 0; i < dropped.Count; i++)
        {
            var group = dropped[i];
            var piece = pieces[i + 1];
            if (piece == null) continue;   // this branch contributed no wired part

            var pieceBp = PieceBlueprint(bp, piece.Structure, DroppedStageDesignName(bp.Name), source.Stages, true);
            var pParts = pieceBp.Parts;
            if (pParts.Count == 0) continue;

            var pIds = BlueprintSurgery.IdSet(pParts);
            var pPhys = GridBlueprintPhysics.Of(pieceBp, source.State.TankFuelKg, source.State.CrewByPart, source.State.InventoryByPart);
            var c = pPhys.BboxCentre;
            // Rotate the grid-space delta by the craft's current heading to get the world offset
            var offset = VesselFrame.WorldOffset(
                c.X - origC.X,
                c.Y - origC.Y,
                source.State.Angle);

            // The kick points across the separator face the group touches
            // most; without such a face, along the group's dominant offset
            // from the kept section.
            int? kickDirection = KickDirectionForDropGroup(bp, separatorInstanceId, firedIds, group);
            // This is measured from the kept section's centre, while offset above is measured from
            // the whole craft's centre.
            var groupCentroidDelta = DominantDirection(new Vec2D(c.X - keptC.X, c.Y - keptC.Y));
            // The separator's live joint angle is added so a kick across a face follows an
            // articulated chunk. It is 0 without a live pose.
            var jointAngle = sourcePose?.ChunkToBodyLocal(separatorInstanceId).Angle ?? 0;
            var kickDir = kickDirection.HasValue
                ? DirectionFromGridDir(kickDirection.Value, source.State.Angle + jointAngle)
                : VesselFrame.WorldOffset(groupCentroidDelta.X, groupCentroidDelta.Y, source.State.Angle);
            // && binds tighter than ||. A face code decides on its own, and only without a face is
            // the side chosen by comparing offsets. For example, a centre delta of (3, -1) with no
            // face counts as a side kick and gets the 0.2 factor.
            bool sideKick = kickDirection is 1 or 3
                || kickDirection == null && Math.Abs(c.X - keptC.X) > Math.Abs(c.Y - keptC.Y);
            double kickFactor = sideKick ? RadialKickFraction : 1.0;
            // Force × clamped scale × factor. For example, a force of 10 at scale 2 gives 20
            // across the separation face, or 4 as a side kick.
            double primaryKick = SeparatorKick(sepPart, sepDef, kickFactor);

            var m_sh = pPhys.TotalMass;
            if (m_sh <= 0) continue;

            // Separators co-fired on the same face share one push; what
            // they don't share linearly becomes spin.
            double shareScale;
            double spinScale;
            if (kickDirection is int directionCode)
            {
                (shareScale, spinScale) = GroupPush(
                    bp, source, sourcePose, firedIds, group, directionCode, kickDir,
                    source.State.Angle, kickFactor, primaryKick);
            }
            else
            {
                shareScale = primaryKick;
                spinScale = 0;
            }

            var kickVec = kickDir * shareScale;

            dropMass += m_sh; dropMom += kickVec * m_sh;
            // The spin impulse is scaled by the reduced mass m·M/(m+M) of the piece against the
            // kept section. A 100 kg piece against 900 kg gives 90, so a light piece barely turns
            // a heavy craft.
            var angularImpulse = spinScale * m_sh * keptMass / (m_sh + keptMass);

            dropI += angularImpulse;

            // The reference part is looked up in the unsplit blueprint, because the pose snapshot
            // was taken of that layout.
            var dropRef = bp.ByInstanceId(pParts[0].InstanceId);
            var dropAnchor = sourcePose == null ? null : CaptureLiveAnchor(
                sourcePose, dropRef, oldPos, source.State.Angle);
            var dropJoint = sourcePose == null ? default : CaptureJointMotion(
                sourcePose, dropRef, source.State.Angle);

            infos.Add(new DropInfo(pIds, pieceBp, offset, kickDir, kickVec,
                SpinFrom(angularImpulse, pPhys.MomentOfInertia), dropAnchor, dropJoint));
        }

        // The plan passed, but every piece was null, empty or massless, so the fire is reported as
        // having no detachable section.
        if (infos.Count == 0)
        {
            if (reportBlocked)
                ReportBlocked(world, source, separatorInstanceId, SeparatorFireBlockedReason.NoDetachableSection);
            return null;
        }

        // The kept section is anchored at its first part the same way.
        var keepRef = bp.ByInstanceId(keptParts[0].InstanceId);
        var keepAnchor = sourcePose == null ? null : CaptureLiveAnchor(
            sourcePose, keepRef, oldPos, source.State.Angle);
        var keepJoint = sourcePose == null ? default : CaptureJointMotion(
            sourcePose, keepRef, source.State.Angle);

        var totalMass = keptMass + dropMass;
        // The split runs in a momentum-conserving frame. The kept section changes velocity by
        // -dropMom/totalMass, and each dropped piece changes by that amount plus its own kick, so
        // total momentum is unchanged. For example, kept 900 kg and one 100 kg piece kicked at 10
        // give dropMom 1000, a kept change of -1 and a piece change of +9, and 900·(-1) + 100·9 =
        // 0.
        var oldCentreVel = totalMass > 0 ? -dropMom / totalMass : Vec2D.Zero;
        // The kept section takes the sum of all pieces' spin impulses with the opposite sign,
        // divided by its own inertia. The angular impulse handed out therefore nets to zero.
        var keptSpin = -SpinFrom(dropI, keptPhys.MomentOfInertia);

        // Whichever half is held (or rests on the ground) keeps the
        // parent's motion; the other half takes the whole relative kick.
        DropInfo keptAnchor = null;
        bool keptClamp = false;
        // A holder in the kept section clamps it to the parent's motion with no extra spin, and
        // the pieces take their full kicks. A holder in a dropped piece cancels that piece's kick
        // and hands its opposite to everything else. A holder found in neither leaves the
        // momentum-conserving split as it is.
        if (holderBefore != null)
        {
            if (keptIdSet.Contains(holderBefore)) keptClamp = true;
            else
                foreach (var info in infos)
                    if (info.DropIds.Contains(holderBefore)) { keptAnchor = info; break; }
        }
        else
            (keptClamp, keptAnchor) = GroundBearer(world, source, keptIdSet, oldCentreVel, infos);
        if (keptClamp)
        {
            oldCentreVel = Vec2D.Zero;
            keptSpin = 0;
        }
        else if (keptAnchor != null) oldCentreVel = -keptAnchor.RelativeKick;

        var spawnedIds = new List<string>();
        Vessel droppedVessel = null;
        var ropeTopology = RopeTopologySnapshot.Capture(world, source, null);
        foreach (var info in infos)
        {
            // A piece that bears the holder or the ground stays on the parent's motion, so it gets
            // no kick spin either.
            double dropSpin = ReferenceEquals(info, keptAnchor) ? 0 : info.Spin;
            var droppedVelocity = Vec2D.SpinVelocity(oldOmega, info.Offset);

            var st = new VesselState
            {
                PrecisePosition = oldPos + info.Offset,
                Velocity = oldVel + droppedVelocity + oldCentreVel + info.RelativeKick,
                Angle = oldAngle,
                AngularVelocity = oldOmega + dropSpin,
                Throttle = 0,
                EngineOn = false,
                RcsEnabled = false,
            };

            // Shared scalars are copied before the dropped parts' runtime state is moved onto the
            // piece. The parent's state is pruned only after every piece has taken its parts.
            VesselRuntimeState.CopySharedScalars(source.State, st);
            VesselRuntimeState.Move(source.State, st, info.DropIds);

            // FreshId probes the world for free ids. This works only because each piece is added
            // to the world below before the next piece asks for its id; otherwise two pieces could
            // get the same id.
            var half = new Vessel(FreshId(world, source.Id), source.PrimaryBody, st,
                info.Blueprint)
            {
                Kind = VesselKind.Player,
                ContactPersistent = true,
                HazardAlertsMuted = source.HazardAlertsMuted,
                Abandoned = source.Abandoned,
                // The piece keeps only the stages of its own parts.
                Stages = StageOps.FilterTo(source.Stages, info.DropIds),
            };
            half.InheritLaunchLineage(source);
            NameStageAfter(half, source);
            // This runs after the piece's state is built with the engine off. Only a piece that
            // can thrust is switched back on.
            CarryBurn(half, parentBurn);
            // An anchored piece is placed where its live pose puts it and
            // takes the joint's motion at that point on top of the
            // parent's rigid motion.
            if (info.Anchor is { } liveAnchor)
            {
                // The live anchor moves the piece and changes its angle, so the velocity is
                // rebuilt for its new position rather than its rigid offset.
                ApplyLiveAnchor(half, info.Blueprint.Parts[0], liveAnchor, oldAngle);
                st.Velocity = oldVel + Vec2D.SpinVelocity(oldOmega, st.PrecisePosition - oldPos)
                    + info.JointMotion.VelocityAt(st.PrecisePosition, liveAnchor.WorldPoint)
                    + oldCentreVel + info.RelativeKick;
                st.AngularVelocity = oldOmega + info.JointMotion.Omega + dropSpin;
            }

            // This must run before the next iteration's FreshId and before the rope remap and
            // overlap exclusion, which look pieces up through world.ById.
            world.AddVessel(half);
            VesselSplit.Record(world, source, half, false, true, false);
            droppedVessel ??= half;
            spawnedIds.Add(half.Id);
        }

        var keptOffset = VesselFrame.WorldOffset(keptC.X - origC.X, keptC.Y - origC.Y, source.State.Angle);
        source.State.PrecisePosition = oldPos + keptOffset;
        // The blueprint is swapped before pruning so the runtime state matches the kept parts.
        source.SetBlueprint(kept);
        VesselRuntimeState.Prune(source.State, keptIdSet);
        var keptVelocity = Vec2D.SpinVelocity(oldOmega, keptOffset);
        source.State.Velocity = oldVel + keptVelocity + oldCentreVel;
        source.State.AngularVelocity = oldOmega + keptSpin;
        if (keepAnchor is { } keepPoint)
        {
            ApplyLiveAnchor(source, keptParts[0], keepPoint, oldAngle);
            source.State.Velocity = oldVel + Vec2D.SpinVelocity(oldOmega, source.State.PrecisePosition - oldPos)
                + keepJoint.VelocityAt(source.State.PrecisePosition, keepPoint.WorldPoint) + oldCentreVel;
            source.State.AngularVelocity = oldOmega + keepJoint.Omega + keptSpin;
        }

        // This runs after any live-anchor turn, so the heading change from oldAngle is banked too.
        KeepNose(source, controlBefore, controlOffsetBefore, oldAngle);
        ropeTopology?.RemapTo(source, source.Id, null);
        foreach (string id in spawnedIds)
            ropeTopology?.RemapTo(world.ById(id), source.Id, null);
        ropeTopology?.Apply(world);
        // Freshly split pieces don't collide with each other or the parent.
        foreach (string id in spawnedIds)
            OrbitalContactResolver.ExcludeSpawnOverlaps(world, source, world.ById(id));
        // Each pair of spawned pieces is excluded once, besides each piece against the parent.
        for (int i = 0; i < spawnedIds.Count; i++)
            for (int j = i + 1; j < spawnedIds.Count; j++)
                OrbitalContactResolver.ExcludeSpawnOverlaps(world, world.ById(spawnedIds[i]), world.ById(spawnedIds[j]));

        world.SimEvents.Add(new StageSeparatedEvent
        {
            OriginVesselId = source.Id,
            SeparatorInstanceId = separatorInstanceId,
            SeparatorCatalogId = sepPart.CatalogId,
            IsRadialSeparator = IsRadialSeparator(sepDef),
            DroppedVesselIds = spawnedIds,
            WorldPosition = oldPos.Value,
            OriginShift = source.State.PrecisePosition - oldPos,
            WasActive = source.Id == world.ActiveVesselId,
        });
        if (cargoBefore != null)
        {
            // Each dropped piece is reported against the parent and against every later piece,
            // once per pair.
            for (int i = 0; i < spawnedIds.Count; i++)
            {
                var droppedPiece = world.ById(spawnedIds[i]);
                cargoBefore.ReportPair(world, source, droppedPiece);
                for (int j = i + 1; j < spawnedIds.Count; j++)
                    cargoBefore.ReportPair(world, droppedPiece, world.ById(spawnedIds[j]));
            }
        }
        return droppedVessel;
    }

    /// <summary>
    /// Which half rests on the ground when no clamp holds either: the one
    /// touching the surface whose velocity change points most into it.
    /// Returns (true, null) for the kept half, (false, piece) for a dropped
    /// one, and (false, null) when none qualifies.
    /// </summary>
    static (bool Clamp, DropInfo Anchor) GroundBearer(
        WorldState world, Vessel source, IReadOnlySet<string> keptIds,
        Vec2D keptDeltaV, List<DropInfo> dropInfos)
    {
        // A zero position has no outward direction, so no half can be chosen.
        if (source.State.Position.Length <= 0) return (false, null);

        var away = source.State.Position.Normalized();
        double bestAccel = 0;
        bool bestClamp = false;
        DropInfo best = null;
        // A negative value means the velocity change points against the position, toward the
        // centre. Only negative values can win, because bestAccel starts at 0.
        double keptRetrograde = keptDeltaV.Dot(away);

        if (keptRetrograde < bestAccel
            && SurfaceContactResolver.PartsTouchSurface(world, source, keptIds))
        {
            bestAccel = keptRetrograde;
            bestClamp = true;
        }
        foreach (var info in dropInfos)
        {
            // The same kept delta plus the piece's kick that the piece's velocity is built from.
            double accel = (keptDeltaV + info.RelativeKick).Dot(away);
            // A dropped piece replaces the current best only when strictly more inward. Ties go to
            // the kept half, then to the earlier piece.
            if (accel >= bestAccel) continue;
            if (!SurfaceContactResolver.PartsTouchSurface(world, source, info.DropIds)) continue;
            bestAccel = accel;
            bestClamp = false;
            best = info;
        }
        return (bestClamp, best);
    }

    internal readonly record struct ParentBurn(bool Firing, double Throttle, double Gimbal)
    {
        public static ParentBurn Of(VesselState state) =>
            new(state.EngineOn && state.Throttle > 0, state.Throttle, state.GimbalAngle);
    }

    /// <summary>
    /// A piece that can still thrust keeps burning at the parent's throttle
    /// and gimbal.
    /// </summary>
    internal static void CarryBurn(Vessel piece, ParentBurn parent)
    {
        if (!parent.Firing || !VesselFuel.CanThrust(piece)) return;
        piece.State.EngineOn = true;
        piece.State.Throttle = parent.Throttle;
        piece.State.GimbalAngle = parent.Gimbal;
    }

    /// <summary>
    /// When the split changed which part controls the kept craft, bank the
    /// lost control offset and the heading change into the SAS
    /// calibration, so the held orientation doesn't jump.
    /// </summary>
    static void KeepNose(Vessel kept, string controlBefore, double controlOffsetBefore,
        double angleBefore)
    {
        var keptBlueprint = kept.Blueprint;
        // When the control part is unchanged, nothing is banked.
        if (keptBlueprint == null
            || VesselBlueprintRuntimeInfo.Of(keptBlueprint).ControlPartId == controlBefore) return;
        // The control offset lost plus the heading change are added together. For example, an
        // offset going from 0.5 to 0.2 with the angle unchanged adds 0.3 to the calibration before
        // it is normalised.
        double offsetLoss = controlOffsetBefore - VesselControlFrame.ControlPartOffset(kept)
            + (angleBefore - kept.State.Angle);
        kept.State.SasCalibration = GarleZa.Core.Rocket.Blueprint.SasCalibrationAngle.Normalize(
            kept.State.SasCalibration + offsetLoss);
    }

    /// <summary>
    /// Reports a fire blocked because the separator is sealed inside a
    /// fairing shell that welds its contents.
    /// </summary>
    internal static void ReportSealed(WorldState world, Vessel source, string separatorInstanceId, string shellId)
    {
        var shell = source.Blueprint?.ByInstanceId(shellId);
        world.SimEvents.Add(new SeparatorFireBlockedEvent
        {
            VesselId = source.Id,
            SeparatorInstanceId = separatorInstanceId,
            Reason = SeparatorFireBlockedReason.SealedInShell,
            WasActive = source.Id == world.ActiveVesselId,
            ShellPartId = shellId,
            ShellPartName = shell == null ? null : PartCatalog.Resolve(shell)?.Name,
            ShellIsCargoBay = shell?.FairingIsCargoBay ?? false,
        });
    }

    /// <summary>
    /// The plan <see cref="Fire"/> runs, answered without touching the
    /// vessel: true only when firing would actually separate.
    /// </summary>
    internal static bool WouldRelease(Vessel vessel, string separatorInstanceId)
    {
        var bp = vessel.Blueprint;
        var owner = bp?.ByInstanceId(separatorInstanceId);
        var def = owner == null ? null : PartCatalog.Resolve(owner);
        // A missing blueprint, part or definition, or a non-separator, answers false without
        // planning.
        if (bp == null || def == null || !def.ActsAsSeparator) return false;
        return PlanSeparation(bp, separatorInstanceId, def,
            CargoBayResolver.OpenWallIds(vessel.State), null).Blocked == null;
    }

    /// <summary>
    /// Reports a blocked fire, naming the bridging part pair when known.
    /// </summary>
    static void ReportBlocked(WorldState world, Vessel source, string separatorInstanceId,
        SeparatorFireBlockedReason reason,
        (GridPart Near, GridPart Far)? bridge = null)
    {
        world.SimEvents.Add(new SeparatorFireBlockedEvent
        {
            VesselId = source.Id,
            SeparatorInstanceId = separatorInstanceId,
            Reason = reason,
            WasActive = source.Id == world.ActiveVesselId,
            BridgeNearPartId = bridge?.Near.InstanceId,
            BridgeFarPartId = bridge?.Far.InstanceId,
            BridgeNearPartName = bridge is { } nearPair ? PartCatalog.Resolve(nearPair.Near)?.Name : null,
            BridgeFarPartName = bridge is { } farPair ? PartCatalog.Resolve(farPair.Far)?.Name : null,
        });
    }

    /// <summary>
    /// The live joint motion at a part's centre: its velocity rotated to
    /// the world and the joint's angular velocity.
    /// </summary>
    static JointMotion CaptureJointMotion(VesselPoseSnapshot sourcePose, GridPart refPart, double parentAngle)
    {
        var def = PartCatalog.Resolve(refPart);
        if (def == null) return default;
        var centre = sourcePose.PartCentreBodyLocal(refPart, def);
        var velocity = sourcePose.JointVelocityAtBodyPoint(refPart.InstanceId, centre);
        // Omega is estimated by finite difference. For a rigid rotation v = ω × r, so the point
        // one unit along +x moves by (0, ω) relative to the centre, and the Y component of the
        // difference is ω itself.
        double omega = (sourcePose.JointVelocityAtBodyPoint(refPart.InstanceId, centre + new Vec2D(1, 0)) - velocity).Y;
        // Only the velocity needs rotating into the world, because a 2D angular rate is the same
        // in every frame.
        return new JointMotion(velocity.Rotated(parentAngle), omega);
    }

    static int? SeparatorBottomWorldDir(GridBlueprint bp, string separatorInstanceId, PartDef sepDef)
    {
        var part = bp.ByInstanceId(separatorInstanceId);
        if (part == null) return null;
        if (LocalDirForFace(sepDef, FaceKind.SeparatorBottom) is not int local) return null;
        return PartOrientation.WorldDirOfLocalFace(part.Rotation, part.Mirrored, local);
    }

    /// <summary>
    /// Unit vector of a grid face direction (0=top, 1=right, 2=bottom,
    /// 3=left), rotated into the world.
    /// </summary>
    static Vec2D DirectionFromGridDir(int worldDir, double angle)
    {
        // Codes outside 0..3 give a zero vector.
        double x = worldDir switch { 1 => 1, 3 => -1, _ => 0 };
        double y = worldDir switch { 0 => 1, 2 => -1, _ => 0 };
        return VesselFrame.WorldOffset(x, y, angle);
    }

    /// <summary>
    /// The grid axis an offset mostly points along, as a unit vector; up
    /// for a zero offset.
    /// </summary>
    static Vec2D DominantDirection(Vec2D offset)
    {
        // Ties between |x| and |y| go to the vertical axis. For example, (2, -2) gives (0, -1).
        if (offset.Length <= 1e-9) return new Vec2D(0, 1);
        if (Math.Abs(offset.X) > Math.Abs(offset.Y)) return new Vec2D(offset.X >= 0 ? 1 : -1, 0);
        return new Vec2D(0, offset.Y >= 0 ? 1 : -1);
    }

    static List<string> FiredList(HashSet<string> fired) => new(fired);

    /// <summary>
    /// Which carrier keeps the command: previews whether the selected
    /// separator will release and which section it stays with.
    /// </summary>
    public sealed record RetentionPreview(IReadOnlySet<string> CarrierPartIds, SeparatorFireBlockedReason? Blocked);

    /// <summary>
    /// Why the selected separator will release or hold, and the section
    /// that carries it when it does.
    /// </summary>
    public static RetentionPreview PreviewRetention(GridBlueprint blueprint, string separatorId)
    {
        var owner = blueprint.ByInstanceId(separatorId);
        var def = owner == null ? null : PartCatalog.Resolve(owner);
        // A part that isn't a separator gets no preview at all, not a blocked one.
        if (def?.ActsAsSeparator != true)
            return null;
        var openBayWalls = CargoBayResolver.OpenWallIdsAtSpawn(blueprint);
        var plan = PlanSeparation(blueprint, separatorId, def, openBayWalls, null);
        // The editor check uses spawn-time open walls, and an opened shell is never counted as
        // sealing.
        if (plan.Blocked == SeparatorFireBlockedReason.StillAttached
            && FairingEnclosure.EnclosingFairingId(blueprint, separatorId) is { } shell
            && openBayWalls?.Contains(shell) != true
            && blueprint.ByInstanceId(shell) is { } shellPart
            && BlueprintContactGraph.WeldsContents(shellPart))
            return new RetentionPreview(new HashSet<string>(), SeparatorFireBlockedReason.SealedInShell);
        if (plan.Blocked != null)
            return new RetentionPreview(new HashSet<string>(), plan.Blocked);
        // The carrier is whichever section ended up holding the selected separator after merging.
        // When it lies in neither the kept nor a dropped section, the preview reports no
        // detachable section.
        var releasedOrKept = plan.Kept.Contains(separatorId)
            ? plan.Kept
            : plan.Dropped.Find(group => group.Contains(separatorId));
        return releasedOrKept != null
            ? new RetentionPreview(releasedOrKept, null)
            : new RetentionPreview(new HashSet<string>(), SeparatorFireBlockedReason.NoDetachableSection);
    }

    /// <summary>
    /// Everything a separator fire decides from the part graph — the
    /// co-fire group, the kept section and the dropped sections — computed
    /// read-only, so a fire can be proven to proceed before any part moves.
    /// </summary>
    sealed record SeparationPlan(
        HashSet<string> Fired, HashSet<string> Kept, List<HashSet<string>> Dropped,
        SeparatorFireBlockedReason? Blocked = null);

    static SeparationPlan PlanSeparation(GridBlueprint bp, string separatorInstanceId, PartDef sepDef,
        HashSet<string> openBayWalls, IReadOnlyList<string> together = null)
    {
        // Separators on the same structural seam co-fire under one tap.  A
        // batch adds its other separators' groups the same way; with more
        // than one of them the groups come from the cut graph.
        var cutGraph = together?.Count > 1 ? SeparatorCutGraph.Build(bp) : null;
        var fired = cutGraph?.CoFireGroup(separatorInstanceId)
            ?? SeparatorCoFire.GroupFor(bp, separatorInstanceId);
        if (together != null)
            foreach (var id in together)
            {
                if (fired.Contains(id)) continue;
                var sep = SeparatorDefOf(bp, id);
                if (sep == null || !sep.ActsAsSeparator) continue;
                fired.UnionWith(cutGraph?.CoFireGroup(id)
                    ?? SeparatorCoFire.GroupFor(bp, id));
            }

        // Partition with every bond touching a fired part cut.
        var partitions = StructurePartition.Partition(bp,
            (aPart, _, _, bPart, _, _, _) =>
                !fired.Contains(aPart.InstanceId) && !fired.Contains(bPart.InstanceId)
                // Opened cargo-bay walls grip no part they overlap.
                && (openBayWalls == null || !CargoBays.OpenWallGripsPair(bp, openBayWalls, aPart, bPart)));
        // With one section or none, cutting the fired bonds frees nothing from the craft.
        if (partitions.Count <= 1)
            return new SeparationPlan(fired, null, new List<HashSet<string>>(),
                SeparatorFireBlockedReason.NoDetachableSection);

        var keptRef = ChooseCommandGroup(bp, partitions, separatorInstanceId, sepDef, fired);
        // No section holds a command part: nothing can stay in control.
        if (keptRef == null)
            return new SeparationPlan(fired, null, new List<HashSet<string>>(),
                SeparatorFireBlockedReason.NoCommandSection);
        var kept = keptRef;
        var dropped = new List<HashSet<string>>();
        var mergeDropped = new List<HashSet<string>>();
        foreach (var group in partitions)
        {
            if (ReferenceEquals(group, kept)) continue;
            // A section holding a fired part is merged into its carrier below.
            if (ContainsAnyFired(group, fired)) mergeDropped.Add(group);
            else dropped.Add(group);
        }

        // Every section other than the kept one still holds a fired part.
        if (dropped.Count == 0)
        {
            // Only fired sections are left.  They may fall on their own if
            // the separator is radial with no payload on its separation
            // face, or it touches the craft on one side only.
            if ((IsRadialSeparator(sepDef) && !HasPayloadOnSeparationFace(bp, fired))
                || TouchesCraftOnOneSideOnly(bp, fired))
            {
                dropped.AddRange(mergeDropped);
                mergeDropped.Clear();
            }
            else
                return new SeparationPlan(fired, null, new List<HashSet<string>>(),
                    SeparatorFireBlockedReason.StillAttached);
        }

        // Each fired section joins the section its separator is carried
        // by: the one touching its bottom face most, else (in a batch) the
        // most-touched section or the kept one, else the first dropped one.
        foreach (var branch in mergeDropped)
        {
            string fire = FiredSeparatorIn(branch, fired) ?? separatorInstanceId;
            var fireDef = SeparatorDefOf(bp, fire) ?? sepDef;
            var podGroup = ChooseSeparatorCarrier(bp, partitions, fire, fired, kept, fireDef);
            // Here dropped[0] always exists. Either dropped was non-empty, or the block above
            // moved every fired section into it and emptied mergeDropped.
            if (podGroup == null)
                podGroup = together != null
                    ? MostTouchedGroup(bp, partitions, fire, fired) ?? kept
                    : dropped[0];
            var sink = podGroup;
            // This adds to the partition set itself. Kept and dropped hold the same set objects,
            // so the merge shows up in the returned plan. The sink may also be another fired
            // section taken from partitions.
            foreach (var id in branch) sink.Add(id);
        }

        // A single radial separator drops all of its freed sections as one
        // piece.
        if (together == null && IsRadialSeparator(sepDef) && dropped.Count > 1)
        {
            var merged = dropped[0];
            for (int gi = 1; gi < dropped.Count; gi++)
                foreach (var id in dropped[gi]) merged.Add(id);
            dropped = new List<HashSet<string>> { merged };
        }
        return new SeparationPlan(fired, kept, dropped);
    }

    static bool ContainsAnyFired(HashSet<string> group, HashSet<string> fired)
    {
        foreach (var id in fired) if (group.Contains(id)) return true;
        return false;
    }

    static string FiredSeparatorIn(HashSet<string> group, HashSet<string> fired)
    {
        foreach (var id in fired) if (group.Contains(id)) return id;
        return null;
    }

    static PartDef SeparatorDefOf(GridBlueprint bp, string sepId)
    {
        var part = bp.ByInstanceId(sepId);
        return part == null ? null : PartCatalog.Resolve(part);
    }

    /// <summary>
    /// The section that stays with the vessel: among those holding a
    /// command part, one touching the separator's top face wins; ties go to
    /// the lowest command part id.  Null when no section holds one.
    /// </summary>
    static HashSet<string> ChooseCommandGroup(GridBlueprint bp,
        IReadOnlyList<HashSet<string>> groups, string separatorInstanceId,
        PartDef sepDef, HashSet<string> fired)
    {
        int? exhaustDir = SeparatorBottomWorldDir(bp, separatorInstanceId, sepDef);
        var owner = bp.ByInstanceId(separatorInstanceId);
        // The top face comes from an authored top face, else it is the face opposite the bottom
        // ((d + 2) & 3, so bottom 2 gives top 0), else -1. With -1 no section can score.
        int topDir = LocalDirForFace(sepDef, FaceKind.SeparatorTop) is int authoredTop
            ? PartOrientation.WorldDirOfLocalFace(owner.Rotation, owner.Mirrored, authoredTop)
            : exhaustDir.HasValue ? (exhaustDir.Value + 2) & 3 : -1;
        HashSet<string> best = null;
        string bestOwnerId = null;
        // Starting at -1 means the first section with a command part is always taken, even if it
        // doesn't touch the top face.
        int bestScore = -1;
        Span<double> contact = stackalloc double[4];
        foreach (var g in groups)
        {
            string owning = null;
            foreach (var id in g)
            {
                var part = bp.ByInstanceId(id);
                if (part == null) continue;
                var def = PartCatalog.Resolve(part);
                if (def == null || def.Category != PartCategory.Command) continue;
                // A section is ranked by its lowest command part id in ordinal order, so the
                // result never depends on set order.
                if (owning == null || string.CompareOrdinal(id, owning) < 0) owning = id;
            }
            if (owning == null) continue;

            GroupFaceContacts(bp, separatorInstanceId, fired, g, contact);
            int score = topDir >= 0 && contact[topDir] > 0 ? 1 : 0;
            if (score > bestScore || (score == bestScore && string.CompareOrdinal(owning, bestOwnerId) < 0))
            {
                best = g;
                bestScore = score;
                bestOwnerId = owning;
            }
        }
        return best;
    }

    /// <summary>
    /// The separator face a dropped group touches most: first on the
    /// separator's own axis (clean contacts, then clipped ones), else on
    /// any face.  Null when the group touches no face.
    /// </summary>
    static int? KickDirectionForDropGroup(GridBlueprint bp, string separatorInstanceId,
        HashSet<string> fired, HashSet<string> dropGroup)
    {
        Span<double> contacts = stackalloc double[4];
        Span<double> clipped = stackalloc double[4];
        int axis = GroupFaceContacts(bp, separatorInstanceId, fired, dropGroup, contacts, clipped);
        // With a separation face known, clean contacts on its axis win over clipped ones. Only
        // then is any face considered.
        if (axis >= 0)
        {
            if (StrongestFace(contacts, axis) is int axialLoad) return axialLoad;
            if (StrongestFace(clipped, axis) is int clippedLoad) return clippedLoad;
        }
        return StrongestFace(contacts, -1);
    }

    static int? StrongestFace(ReadOnlySpan<double> contacts, int axis)
    {
        int? best = null;
        double bestOverlap = 0;
        for (int f = 0; f < contacts.Length; f++)
        {
            // With an axis, only faces of the same parity count: 0/2 for the vertical axis and 1/3
            // for the horizontal. For example, axis 2 looks at top and bottom only.
            if (axis >= 0 && (f & 1) != (axis & 1)) continue;
            // Strictly greater, so a face needs positive contact, and ties keep the lower face
            // code.
            if (contacts[f] > bestOverlap)
            {
                bestOverlap = contacts[f];
                best = f;
            }
        }
        return best;
    }

    static double SeparatorKick(GridPart part, PartDef def, double kickFactor) =>
        def.SeparationForce * Math.Clamp(part.SeparationImpulseScale, 0, 500) * kickFactor;

    /// <summary>
    /// Angular velocity an angular impulse gives a body of the given
    /// inertia — L/I, zero without inertia to carry it.
    /// </summary>
    static double SpinFrom(double angularImpulse, double inertia)
        => inertia > MinSpinInertia ? angularImpulse / inertia : 0;

    /// <summary>
    /// One drop group's share of the fired push, as (along-kick magnitude,
    /// spin impulse).  Every fired separator kicking the group across the
    /// same face contributes: the group takes their average push, and the
    /// spread of the pushes about their lever arms becomes spin.
    /// </summary>
    static (double ScaleMag, double SpinScale) GroupPush(
        GridBlueprint bp, Vessel source, VesselPoseSnapshot srcPose, HashSet<string> fired,
        HashSet<string> dropGroup, int faceDir, Vec2D kickDir,
        double parentAngle, double kickFactor, double primaryKick)
    {
        int groundM = 0;
        double sumSign = 0, sumPush = 0, sumSpread = 0;
        foreach (var firedId in fired)
        {
            var c = KickDirectionForDropGroup(bp, firedId, fired, dropGroup);
            if (c != faceDir) continue;
            var part = bp.ByInstanceId(firedId);
            var def = part == null ? null : PartCatalog.Resolve(part);
            if (part == null || def == null) continue;
            var local = srcPose != null
                ? srcPose.PartCentreBodyLocal(part, def)
                : VesselPoseSnapshot.RestPartCentreBodyLocal(source, part, def);
            // The lever sign is the separator's world-rotated centre crossed with the kick
            // direction. Separators on either side of the group's line of push get opposite signs.
            double sign = local.Rotated(parentAngle).Cross(kickDir);

            // Each push is taken relative to the primary separator's.
            double push = SeparatorKick(part, def, kickFactor) - primaryKick;

            groundM++;
            sumSign += sign;
            sumPush += push;
            sumSpread += push * sign;
        }
        // No fired separator pushes this group across the chosen face, so the primary push applies
        // unchanged with no spin.
        if (groundM == 0) return (primaryKick, 0);

        // The push is the primary's plus the mean offset of the matching pushes. The spin is the
        // mean of (push − mean push)·sign, so only unequal pushes on opposite lever sides turn the
        // group. For example, a primary of 10 and a second separator at 14 with signs -1 and +1
        // give offsets 0 and 4, a push of 12 and a spin of (4 − 2·0)/2 = 2. Equal pushes give no
        // spin.
        double balancedScale = primaryKick + sumPush / groundM;
        double balancedSpread = (sumSpread - (sumPush / groundM) * sumSign) / groundM;
        return (balancedScale, balancedSpread);
    }

    static void GroupFaceContacts(GridBlueprint bp, string separatorInstanceId,
        HashSet<string> fired, HashSet<string> group, Span<double> contacts)
        => GroupFaceContacts(bp, separatorInstanceId, fired, group, contacts, Span<double>.Empty);

    /// <summary>
    /// A group's contact with a fired separator, per face direction:
    /// <paramref name="contacts"/> accumulates overlap lengths on clean
    /// contact faces plus one weight per load-bearing Frame seat, and
    /// <paramref name="clipped"/> — used only when non-empty — accumulates
    /// clipped overlaps on the faces they stick out past.
    /// </summary>
    /// <returns>The separator's separation face direction, or -1.</returns>
    static int GroupFaceContacts(GridBlueprint bp, string separatorInstanceId,
        HashSet<string> fired, HashSet<string> group, Span<double> contacts, Span<double> clipped)
    {
        contacts.Clear();
        clipped.Clear();
        int exhaustFaceDir = -1;
        var bpAssemblyOfFired = AssemblyCompiler.Compile(bp);
        foreach (var chunk in bpAssemblyOfFired.Chunks)
        {
            // Only the first chunk holding the separator is scanned; the break below ends the
            // search.
            if (chunk.ByInstanceId(separatorInstanceId) == null) continue;
            var graph = BlueprintContactGraph.Of(chunk);
            int s = graph.IndexById[separatorInstanceId];
            var sep = graph.Parts[s];
            if (sep.Def != null) exhaustFaceDir = SeparationFaceDir(sep.Part, sep.Def);
            var contactIndices = graph.ContactIndicesForPart(s);
            for (int i = 0; i < contactIndices.Length; i++)
            {
                var contact = graph.Contacts[contactIndices[i]];
                // Overlaps count only when clipped and when clipped weights are wanted.
                if (contact.Overlap && !(contact.Clipped && !clipped.IsEmpty)) continue;
                bool aIsFired = contact.A == s;
                var other = graph.Parts[aIsFired ? contact.B : contact.A];
                // Ropes, other fired parts and parts outside the group never add contact.
                if (other.Def == null || other.Def.Category == PartCategory.Rope || fired.Contains(other.Part.InstanceId)
                    || !group.Contains(other.Part.InstanceId)) continue;
                if (contact.Overlap)
                {
                    if (sep.Def != null) AddClipWeights(sep.Def, sep.Part, other.Def, other.Part, clipped);
                    continue;
                }
                int direction = aIsFired ? contact.AFace : contact.BFace;
                bool sideFace = direction is 1 or 3;
                if (sep.Part.Precise || other.Part.Precise)
                {
                    var (sx0, sy0, sx1, sy1) = PartPlacement.TrueCellSpan(sep.Def, sep.Part);
                    var (ox0, oy0, ox1, oy1) = PartPlacement.TrueCellSpan(other.Def, other.Part);
                    double overlap = sideFace
                        ? Math.Min(sy1, oy1) - Math.Max(sy0, oy0)
                        : Math.Min(sx1, ox1) - Math.Max(sx0, ox0);
                    // Precise placements use true spans, and slivers of 1e-4 or less are ignored.
                    if (overlap > 1e-4) contacts[direction] += overlap;
                }
                else
                {
                    long sepStart = sideFace ? sep.Part.GridY : sep.Part.GridX;
                    long otherStart = sideFace ? other.Part.GridY : other.Part.GridX;
                    // Grid parts overlap by whole cells along the face. For example, a separator
                    // spanning x 2..5 and a part spanning 4..8 share 1 cell on a top or bottom
                    // face.
                    contacts[direction] += Math.Max(0L,
                        Math.Min(sepStart + (sideFace ? sep.Height : sep.Width),
                            otherStart + (sideFace ? other.Height : other.Width))
                        - Math.Max(sepStart, otherStart));
                }
            }
            break;
        }
        // Frame seats are taken from every bond in the assembly, not only the scanned chunk.
        foreach (var bond in bpAssemblyOfFired.Bonds)
        {
            // A Frame seat on the separator weighs in on its face.
            if (FrameSeatOn(bond, separatorInstanceId, out var otherId) is not int faceDir
                || fired.Contains(otherId) || !group.Contains(otherId)) continue;
            contacts[faceDir] += FrameSeatWeightCells;
        }
        // -1 when no chunk holds the separator or its definition is missing.
        return exhaustFaceDir;
    }

    /// <summary>
    /// The separator's separation face as a world direction (0=top,
    /// 1=right, 2=bottom, 3=left): its bottom face, else the one opposite
    /// its top face, else -1.
    /// </summary>
    static int SeparationFaceDir(GridPart sep, PartDef def)
    {
        // A bottom face wins over a top face. A top face is turned into the opposite direction, so
        // top 1 gives 3.
        if (LocalDirForFace(def, FaceKind.SeparatorBottom) is int exhaust)
            return PartOrientation.WorldDirOfLocalFace(sep.Rotation, sep.Mirrored, exhaust);
        if (LocalDirForFace(def, FaceKind.SeparatorTop) is int top)
            return (PartOrientation.WorldDirOfLocalFace(sep.Rotation, sep.Mirrored, top) + 2) & 3;
        return -1;
    }

    /// <summary>
    /// A clipped overlap counts on the face past which the other part
    /// sticks out of the separator (on one end only), weighted by the
    /// overlap's width along that face.
    /// </summary>
    static void AddClipWeights(PartDef sepDef, GridPart sep,
        PartDef otherDef, GridPart other, Span<double> clipped)
    {
        var (sx0, sy0, sx1, sy1) = PartPlacement.TrueCellSpan(sepDef, sep);
        var (ox0, oy0, ox1, oy1) = PartPlacement.TrueCellSpan(otherDef, other);
        double cx = Math.Min(sx1, ox1) - Math.Max(sx0, ox0);
        double cy = Math.Min(sy1, oy1) - Math.Max(sy0, oy0);
        // The parts must overlap on both axes by more than 1e-4, or nothing is added.
        if (cx <= 1e-4 || cy <= 1e-4) return;
        bool aboveEnd = oy1 > sy1 + 1e-4;
        bool belowEnd = oy0 < sy0 - 1e-4;
        // A part sticking out past only the top end adds its x-overlap to face 0, and past only
        // the bottom to face 2. Sticking out at both ends or neither adds nothing on that axis.
        // For example, a separator spanning y 0..2 and a part spanning 1..3 add to the top.
        if (aboveEnd != belowEnd) clipped[aboveEnd ? 0 : 2] += cx;
        bool rightEnd = ox1 > sx1 + 1e-4;
        bool leftEnd = ox0 < sx0 - 1e-4;
        if (rightEnd != leftEnd) clipped[rightEnd ? 1 : 3] += cy;
    }

    /// <summary>
    /// The face direction an unclipped contact bond seats on the given
    /// separator, with the part on its other end; null when the bond
    /// doesn't seat on it.
    /// </summary>
    static int? FrameSeatOn(StructureBond bond, string separatorInstanceId, out string otherId)
    {
        // The out id is an empty string, not null, whenever the bond isn't a seat on the
        // separator.
        otherId = "";
        if (!bond.IsContact || bond.Clipped) return null;
        if (bond.ParentPartId == separatorInstanceId)
        {
            otherId = bond.ChildPartId;
            return bond.ParentFaceDir;
        }
        if (bond.ChildPartId == separatorInstanceId)
        {
            otherId = bond.ParentPartId;
            return bond.ChildFaceDir;
        }
        return null;
    }

    static bool IsRadialSeparator(PartDef def) => SeparatorSettings.IsRadial(def);

    /// <summary>
    /// True when a part other than the fired ones rides a fired
    /// separator's bottom face — by an overlap, a face contact on that
    /// face, a clipped bond, or a Frame seat on that face.
    /// </summary>
    static bool HasPayloadOnSeparationFace(GridBlueprint bp, HashSet<string> fired)
    {
        var asm = AssemblyCompiler.Compile(bp);
        foreach (var firedId in fired)
        {
            int seg = asm.SegmentOf(firedId);
            if (seg < 0) continue;
            var graph = BlueprintContactGraph.Of(asm.Segments[seg]);
            if (!graph.IndexById.TryGetValue(firedId, out int s)) continue;
            var sep = graph.Parts[s];
            // Fired parts without a bottom face are skipped, so they can never show a payload.
            if (sep.Def == null || LocalDirForFace(sep.Def, FaceKind.SeparatorBottom) is not int exhaustLocal)
                continue;
            int exhaustFaceDir = PartOrientation.WorldDirOfLocalFace(sep.Part.Rotation, sep.Part.Mirrored, exhaustLocal);
            var contactIndices = graph.ContactIndicesForPart(s);
            for (int i = 0; i < contactIndices.Length; i++)
            {
                var contact = graph.Contacts[contactIndices[i]];
                bool aIsFired = contact.A == s;
                var other = graph.Parts[aIsFired ? contact.B : contact.A];
                if (other.Def == null || fired.Contains(other.Part.InstanceId)) continue;
                // Any overlap with a part that isn't fired counts, on whichever face it lies.
                if (contact.Overlap) return true;
                if ((aIsFired ? contact.AFace : contact.BFace) == exhaustFaceDir) return true;
            }
            var bonds = asm.Bonds;
            for (int bi = 0; bi < bonds.Count; bi++)
            {
                var bond = bonds[bi];
                if (!bond.IsContact) continue;
                string otherId;
                if (bond.ParentPartId == firedId) otherId = bond.ChildPartId;
                else if (bond.ChildPartId == firedId) otherId = bond.ParentPartId;
                else continue;
                if (fired.Contains(otherId)) continue;
                // Any clipped contact bond with a part that isn't fired counts, whatever its face.
                if (bond.Clipped) return true;
                if (FrameSeatOn(bond, firedId, out string _) == exhaustFaceDir) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// True when each fired part touches the rest of the craft on at most
    /// one clean face.  Frame seats count beside face contacts; any overlap
    /// or clipped bond fails.
    /// </summary>
    static bool TouchesCraftOnOneSideOnly(GridBlueprint bp, HashSet<string> fired)
    {
        var asm = AssemblyCompiler.Compile(bp);
        foreach (var firedId in fired)
        {
            // The side resets for each fired part, so different fired parts may each touch on a
            // different side.
            int exhaustDir = -1;   // -1 until the first touching direction is seen
            int seg = asm.SegmentOf(firedId);
            // A fired part missing from the compiled assembly fails the check rather than being
            // skipped.
            if (seg < 0) return false;
            var graph = BlueprintContactGraph.Of(asm.Segments[seg]);
            if (!graph.IndexById.TryGetValue(firedId, out int s)) return false;
            var contactIndices = graph.ContactIndicesForPart(s);
            for (int i = 0; i < contactIndices.Length; i++)
            {
                var contact = graph.Contacts[contactIndices[i]];
                bool aIsFired = contact.A == s;
                var other = graph.Parts[aIsFired ? contact.B : contact.A];
                if (fired.Contains(other.Part.InstanceId)) continue;
                // Any overlap means the fired part is not a face-mounted fastener.
                if (contact.Overlap) return false;
                int direction = aIsFired ? contact.AFace : contact.BFace;
                if (exhaustDir >= 0 && direction != exhaustDir) return false;
                exhaustDir = direction;
            }

            var bonds = asm.Bonds;
            for (int bi = 0; bi < bonds.Count; bi++)
            {
                var bond = bonds[bi];
                if (!bond.IsContact) continue;
                if (bond.ParentPartId != firedId && bond.ChildPartId != firedId) continue;
                // This is checked before the other end, so a clipped bond fails even when it joins
                // two fired parts.
                if (bond.Clipped) return false;
                if (FrameSeatOn(bond, firedId, out var otherId) is not int faceDir) continue;
                if (fired.Contains(otherId)) continue;
                if (exhaustDir >= 0 && faceDir != exhaustDir) return false;
                exhaustDir = faceDir;
            }
        }
        return true;
    }

    /// <summary>
    /// The section touching the separator's bottom face most; a radial
    /// separator never picks the kept section.  Null when the separator
    /// has no bottom face or nothing touches it.
    /// </summary>
    static HashSet<string> ChooseSeparatorCarrier(GridBlueprint bp, IReadOnlyList<HashSet<string>> groups,
        string separatorInstanceId, HashSet<string> fired, HashSet<string> podGroup, PartDef sepDef)
    {
        int? exhaustDir = SeparatorBottomWorldDir(bp, separatorInstanceId, sepDef);
        if (exhaustDir == null) return null;
        HashSet<string> best = null;
        double bestContact = 0;
        Span<double> contacts = stackalloc double[4];
        foreach (var group in groups)
        {
            // A radial separator is never carried by the kept section.
            if (IsRadialSeparator(sepDef) && ReferenceEquals(group, podGroup)) continue;
            GroupFaceContacts(bp, separatorInstanceId, fired, group, contacts);
            // Strictly greater, so a section needs positive contact on the bottom face, and ties
            // keep the earlier section.
            if (contacts[exhaustDir.Value] > bestContact)
            {
                bestContact = contacts[exhaustDir.Value];
                best = group;
            }
        }
        return best;
    }

    /// <summary>
    /// The section with the most contact with the separator over all faces.
    /// </summary>
    static HashSet<string> MostTouchedGroup(GridBlueprint bp, IReadOnlyList<HashSet<string>> groups,
        string separatorInstanceId, HashSet<string> fired)
    {
        HashSet<string> best = null;
        double bestContact = 0;
        Span<double> contacts = stackalloc double[4];
        foreach (var group in groups)
        {
            GroupFaceContacts(bp, separatorInstanceId, fired, group, contacts);
            double total = contacts[0] + contacts[1] + contacts[2] + contacts[3];
            // Sections holding fired parts are scored too. With no contact at all the result is
            // null.
            if (total > bestContact)
            {
                bestContact = total;
                best = group;
            }
        }
        return best;
    }

    /// <summary>
    /// The local face direction carrying a face kind; a separator with no
    /// authored face kinds separates from its bottom.
    /// </summary>
    static int? LocalDirForFace(PartDef def, FaceKind faceKind)
    {
        // The faces are checked top, right, bottom, left, and the first match wins.
        if (def.FaceTop == faceKind) return 0;
        if (def.FaceRight == faceKind) return 1;
        if (def.FaceBottom == faceKind) return 2;
        if (def.FaceLeft == faceKind) return 3;
        // An unauthored separator is treated as separating from its local bottom (2). It has no
        // top face.
        if (!def.HasAuthoredFaceKinds && def.ActsAsSeparator && faceKind == FaceKind.SeparatorBottom) return 2;
        return null;
    }

    static string FreshId(WorldState world, string sourceId)
    {
        var spawnIds = world.SpawnIds;
        if (spawnIds != null) return spawnIds.Next("");
        string stem = DerivedVesselId.Stem(sourceId);
        int n = 0;
        string id;
        do
        {
            // The fallback counter restarts at 0 on every call and takes the first free stem-dN.
            // Uniqueness across one split depends on each piece being in the world before the next
            // call.
            id = $"{stem}-d{n++}";
        } while (world.IsVesselIdInUse(id));
        return id;
    }

    sealed record DropInfo(
        HashSet<string> DropIds, GridBlueprint Blueprint,
        Vec2D Offset, Vec2D KickDir, Vec2D RelativeKick, double Spin,
        // Where the piece's reference part sat in the live pose, and its
        // joint rotation; null without a live pose.
        LiveAnchor? Anchor,
        // The joint motion at that part (zero without a live pose).
        JointMotion JointMotion);

    readonly record struct JointMotion(Vec2D Velocity, double Omega)
    {
        /// <summary>
        /// Rigid-body velocity at <paramref name="worldPoint"/> for a body
        /// moving at <see cref="Velocity"/> at <paramref name="measuredAt"/>
        /// and spinning at <see cref="Omega"/>.
        /// </summary>
        public Vec2D VelocityAt(PreciseVec2 worldPoint, PreciseVec2 measuredAt)
            => Velocity + Vec2D.SpinVelocity(Omega, worldPoint - measuredAt);
    }

    /// <summary>
    /// A reference part's world centre in the live pose, with the joint
    /// rotation it had there.
    /// </summary>
    internal readonly record struct LiveAnchor(PreciseVec2 WorldPoint, double SourceRotation);

    internal static LiveAnchor? CaptureLiveAnchor(VesselPoseSnapshot sourcePose, GridPart refPart,
        PreciseVec2 parentPos, double parentAngle)
    {
        var def = PartCatalog.Resolve(refPart);
        if (def == null) return null;
        var centre = sourcePose.PartCentreBodyLocal(refPart, def);
        var chain = sourcePose.AppliedChainForPart(refPart.InstanceId);
        // Only the first joint in the part's applied chain is recorded as its rotation. A part
        // with no chain records 0.
        double jointAngle = chain.Count > 0 ? chain[0].Angle : 0;
        return new LiveAnchor(parentPos + centre.Rotated(parentAngle), jointAngle);
    }

    /// <summary>
    /// Place a piece at its live anchor, then give it the parent's rigid
    /// velocity at its new position plus <paramref name="extraVelocity"/>.
    /// </summary>
    internal static void AnchorPiece(Vessel piece, GridPart refPart,
        LiveAnchor anchor, PreciseVec2 parentPos, Vec2D parentVel,
        double parentAngle, double parentOmega, Vec2D extraVelocity)
    {
        ApplyLiveAnchor(piece, refPart, anchor, parentAngle);
        // The piece takes the parent's rigid velocity at its anchored position, not at its
        // pre-anchor offset.
        piece.State.Velocity = parentVel + Vec2D.SpinVelocity(parentOmega, piece.State.PrecisePosition - parentPos) + extraVelocity;
    }

    /// <summary>
    /// Turn and move a piece so its reference part lands on the anchor with
    /// the rotation it had in the live pose.
    /// </summary>
    internal static void ApplyLiveAnchor(Vessel half, GridPart refPart, LiveAnchor anchor, double parentAngle)
    {
        var def = PartCatalog.Resolve(refPart);
        if (def == null) return;

        // The pose is taken of the piece itself, so this runs after its blueprint is set.
        var meta = VesselPoseSnapshot.For(half);
        var halfPart = half.Blueprint.ByInstanceId(refPart.InstanceId);
        if (halfPart == null) return;
        var centreLocal = meta.PartCentreBodyLocal(halfPart, def);
        var chain = meta.AppliedChainForPart(refPart.InstanceId);
        double jointAngle = chain.Count > 0 ? chain[0].Angle : 0;

        // The piece's own joint angle in its new pose is taken back off the live one. For example,
        // parent 0.3, live joint 0.5 and a piece with no chain give 0.8, wrapped to (-π, π].
        double desiredAngle = Angles.WrapPi(parentAngle + anchor.SourceRotation - jointAngle);
        half.State.Angle = desiredAngle;
        // The position is the anchor point minus the part's local centre
        // under that angle.
        half.State.PrecisePosition = anchor.WorldPoint - centreLocal.Rotated(desiredAngle);
    }

    /// <summary>The dropped piece's design name: the parent's, with the suffix added once.</summary>
    public static string DroppedStageDesignName(string designName)
        => designName.EndsWith(DroppedStageSuffix, StringComparison.Ordinal)
            ? designName : designName + DroppedStageSuffix;

    /// <summary>
    /// The dropped piece's flight name: the parent's (or, for a parent that
    /// is itself a stage, the craft it came off) with the stage suffix, cut
    /// to 60 characters.  Null when the parent has no name of its own.
    /// </summary>
    public static string DroppedStageName(string sourceName, string sourceId, bool sourceIsStage)
    {
        // A vessel whose name equals its id counts as unnamed, so its pieces keep their default
        // name.
        if (sourceName == sourceId) return null;
        // For a parent that is itself a stage, "Ares stage" yields "Ares stage" for its pieces,
        // not "Ares stage stage".
        var parent = !sourceIsStage ? null : StagedCraftName(sourceName) ?? sourceName;
        var stage = (parent ?? sourceName) + DroppedStageNameSuffix;
        if (stage.Length > 60)
        {
            // Cut the parent's own name, never the suffix (a surrogate pair's
            // high half would otherwise be left dangling on its own).
            int keep = 60 - DroppedStageNameSuffix.Length;
            // The suffix is 6 characters, so 54 are kept, or 53 when the 54th is a high surrogate.
            // A 70-character name becomes its first 54 characters trimmed, plus " stage", for at
            // most 60 in all.
            stage = stage[..(char.IsHighSurrogate(stage[keep - 1]) ? keep - 1 : keep)].TrimEnd()
                + DroppedStageNameSuffix;
        }
        return stage;
    }

    /// <summary>The craft a " stage" name came off, or null if it isn't one.</summary>
    public static string StagedCraftName(string name)
    {
        if (!name.EndsWith(DroppedStageNameSuffix, StringComparison.Ordinal)) return null;
        // Never compute a craft name that's blank (e.g., the name IS the
        // suffix with nothing in front):
        var nameLength = name.Length;
        // For example, "Ares  stage" gives "Ares" after trimming, and a name that is just " stage"
        // gives null below.
        var trimmedName = name[0..(nameLength - DroppedStageNameSuffix.Length)].TrimEnd();
        return trimmedName.Length == 0 ? null : trimmedName;
    }

    internal static void NameStageAfter(Vessel stage, Vessel source)
    {
        // A parent whose design is itself a dropped stage or an aborted
        // booster names its pieces after the craft it came off.
        var sourceDesignName = source.Blueprint?.Name;
        // A parent whose design name is a dropped-stage or aborted-booster name is treated as a
        // stage, so its pieces are named after the craft it came off.
        bool sourcePhraseless = sourceDesignName != null
            && (sourceDesignName.EndsWith(DroppedStageSuffix, StringComparison.Ordinal)
                || sourceDesignName.EndsWith("-aborted booster", StringComparison.Ordinal));
        var name = DroppedStageName(source.Name, source.Id, sourcePhraseless);
        // An unnamed parent leaves the piece's name, map icon and colour untouched.
        if (name == null) return;
        stage.Name = name;
        // A named stage keeps the parent's map glyph and colour.
        stage.MapIconOverride = source.MapIconOverride;
        stage.MapColorArgb = source.MapColorArgb;
    }

    internal static GridBlueprint PieceBlueprint(GridBlueprint original, Assembly structure, string name,
        IReadOnlyList<StageSpec> stages, bool stripLoneStrut = false)
    {
        var flat = StructureProjection.Flatten(structure, name);
        var partIds = BlueprintSurgery.IdSet(flat.Parts);
        // Decals and stages are cut down to the piece's own part ids.
        var result = flat.With(decals: StructureProjection.DecalsOnFrames(
                BlueprintSurgery.FilterDecals(original, partIds), original.Parts, flat.Parts),
            stages: StageOps.FilterTo(stages, partIds),
            referenceImage: original.ReferenceImage);
        if (stripLoneStrut) result = BlueprintSurgery.StripLoneWheelStrut(result);
        // The given structure is reused only when stripping left the parts list the same object.
        // Otherwise the assembly is rebuilt from the stripped blueprint.
        AssemblyCompiler.Prime(result, ReferenceEquals(result.Parts, flat.Parts)
            ? structure : Assembly.Of(result));
        return result;
    }

    internal static GridBlueprint StrippedProjection(Vessel source, IReadOnlySet<string> removed, string name)
    {
        var origAsm = source.Structure;
        var keep = new Dictionary<int, IReadOnlyList<IReadOnlySet<string>>>();
        for (int i = 0; i < origAsm.Segments.Count; i++)
        {
            var ids = new HashSet<string>();
            foreach (var p in origAsm.Segments[i].Parts) if (!removed.Contains(p.InstanceId)) ids.Add(p.InstanceId);
            // Each segment keeps one group of its parts that aren't removed. A fully removed
            // segment gets an empty group.
            keep[i] = new[] { ids };
        }
        var split = StructureSurgery.SplitChunks(origAsm, keep, source.State.JointAngle);
        var outBlueprint = StructureProjection.Flatten(split.Structure, name);
        AssemblyCompiler.Prime(outBlueprint, split.Structure);
        return outBlueprint;
    }
}
