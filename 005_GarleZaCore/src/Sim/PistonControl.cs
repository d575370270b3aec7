using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Assemblies;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>
/// Piston control. A piston's extension is held in <see cref="RigidBodyState.JointAngle"/> under the
/// part's instance id. Triggers extend, retract or stop it, unlock it by splitting its chunk at the
/// gang, and release its head so the vessel splits into separate vessels.
/// </summary>
public static class PistonControl
{
    /// <summary>
    /// How close to an end the extrusion must rest, in metres, for a trigger to treat it as already
    /// there.
    /// </summary>
    public const double EndToleranceMetres = 0.001;

    /// <summary>The piston's extension in metres from its collapsed length, 0 when none is recorded.</summary>
    public static double Extension(Vessel vessel, string pistonId) =>
        vessel.State.JointAngle.TryGetValue(pistonId, out double extension) ? extension : 0.0;

    /// <summary>True while the piston has a target to move to.</summary>
    public static bool IsMoving(Vessel vessel, string pistonId) =>
        vessel.State.JointTargetAngle.ContainsKey(pistonId);

    /// <summary>Whether both of the piston's ends are still attached.</summary>
    public static bool IsLocked(Vessel vessel, string pistonId)
    {
        int segment = vessel.Structure.SegmentOf(pistonId);
        if (segment < 0)
            return false;
        var part = vessel.Structure.Segments[segment].ByInstanceId(pistonId);
        var (headLatched, baseLatched) = PistonGeometry.AttachedEnds(vessel, part);
        return headLatched && baseLatched;
    }

    /// <summary>
    /// Attempts to release the piston's head.
    /// </summary>
    /// <param name="world">The world that owns the vessel.</param>
    /// <param name="vessel">The vessel to release the piston from.</param>
    /// <param name="pistonId">The piston's instance id.</param>
    /// <returns><see langword="true"/> when the piston's head is released; <see langword="false"/> otherwise.</returns>
    public static bool TryUnlock(WorldState world, Vessel vessel, string pistonId)
    {
        if (!IsLocked(vessel, pistonId))
            return true;
        if (vessel.Blueprint == null)
            return false;
        var structure = vessel.Structure;
        int chunkIndex = structure.SegmentOf(pistonId);
        var chunk = structure.Segments[chunkIndex];

        var gang = JointTopology.PistonGangOf(chunk, pistonId);
        string sliding = gang[0];
        var child = JointTopology.FlatChildSideOf(chunk, sliding);
        // Refused when the sliding piston's child side is empty, or when it would leave at most
        // one part outside it.
        if (child.Count == 0 || child.Count >= chunk.Parts.Count - 1)
            return false;
        // Gang members whose own child side shares no part with the sliding piston's face the
        // other way, so their bodies go to the freed group.
        var others = new HashSet<string>();
        foreach (string heldId in gang)
        {
            if (heldId == sliding || JointTopology.FlatChildSideOf(chunk, heldId).Overlaps(child))
                continue;
            others.Add(heldId);
        }

        var retained = new HashSet<string>();
        var freed = new HashSet<string>(child);
        foreach (var part in chunk.Parts)
        {
            if (others.Contains(part.InstanceId))
                freed.Add(part.InstanceId);
            else if (!child.Contains(part.InstanceId))
                retained.Add(part.InstanceId);
        }

        // SplitChunk reads a copy of JointAngle without the gang's entries, so the split does not
        // see their extensions. The gang's joint state is cleared once the unlock can no longer be
        // refused.
        var splitAngles = new Dictionary<string, double>(vessel.State.JointAngle);
        foreach (string id in gang)
            splitAngles.Remove(id);
        var kept = StructureSurgery.SplitChunk(
            structure, structure.ChunkIds[chunkIndex], [retained, freed], splitAngles).Structure;
        // The freed group is taken as the last segment of the split structure, while the retained
        // one keeps chunkIndex.
        int frame = kept.Segments.Count - 1;

        // If the two halves are still connected without the gang's bonds, the split would free
        // nothing, so the unlock is refused.
        if (ChunksJoined(kept, chunkIndex, frame))
            return false;

        var bonds = new List<StructureBond>(kept.Bonds);
        foreach (string heldId in gang)
        {
            var located = ArticulatedJointControl.PistonPart(vessel, heldId)!.Value;
            // Each bond's parent is the segment holding that piston's body: the freed segment for
            // the opposite-facing members, the retained one otherwise.
            int from = others.Contains(heldId) ? frame : chunkIndex;
            int to = others.Contains(heldId) ? chunkIndex : frame;
            var bond = AssemblyCompiler.PistonBond(located.Part, located.Def, kept.Segments[from], kept.Segments[to]);
            if (bond == null)
                return false;
            bonds.Add(bond);
        }
        var reassembled = new Assembly
        {
            Segments = kept.Segments,
            Bonds = bonds,
            Links = StructureSpanningTree.Derive(kept.Segments, bonds).Links,
        };

        foreach (string id in gang)
        {
            vessel.State.JointAngle.Remove(id);
            vessel.State.JointTargetAngle.Remove(id);
            vessel.State.JointAngularVelocity.Remove(id);
        }

        // The piston's world angle and port centre are taken before the blueprint is replaced, so
        // ReanchorToReference can put it back in place.
        double angle = DockingResolver.PartWorldAxisAngle(vessel, pistonId);
        var framed = LocalFrame.Around(vessel.State);
        var port = DockingResolver.PortCenter(framed, vessel, pistonId);

        var flattened = StructureProjection.Flatten(reassembled, vessel.Blueprint.Name);
        AssemblyCompiler.Prime(flattened, reassembled);
        // The rope snapshot must be captured against the old blueprint and remapped once the new
        // one is set.
        var ropesBefore = RopeTopologySnapshot.Capture(world, vessel);
        vessel.SetBlueprint(flattened);
        DockingResolver.ReanchorToReference(framed, vessel, pistonId, angle, port);
        ropesBefore?.RemapTo(vessel, vessel.Id);
        ropesBefore?.Apply(world);

        // The result is re-checked on the rebuilt vessel rather than assumed.
        return !IsLocked(vessel, pistonId);
    }

    /// <summary>
    /// Breadth-first search across segments through bonds. It is true when from equals to, and
    /// bonds whose parts are in no segment are ignored.
    /// </summary>
    internal static bool ChunksJoined(Assembly structure, int from, int to)
    {
        var seen = new bool[structure.Segments.Count];
        var queue = new Queue<int>();
        seen[from] = true;
        queue.Enqueue(from);
        while (queue.Count > 0)
        {
            int at = queue.Dequeue();
            if (at == to)
                return true;
            foreach (var bond in structure.Bonds)
            {
                int a = structure.SegmentOf(bond.ParentPartId);
                int b = structure.SegmentOf(bond.ChildPartId);
                if (a < 0 || b < 0)
                    continue;
                int next = a == at ? b : b == at ? a : -1;
                if (next >= 0 && !seen[next])
                {
                    seen[next] = true;
                    queue.Enqueue(next);
                }
            }
        }
        return false;
    }

    /// <summary>
    /// The standard piston trigger. If the piston is still moving, stops it where it stands.
    /// Otherwise detaches it if armed, unlocks it and sends it to an end: outward from the collapsed
    /// end, inward from the extended end, and otherwise opposite its last commanded end.
    /// </summary>
    /// <param name="world">The world that owns the vessel.</param>
    /// <param name="vessel">The vessel to trigger the piston on.</param>
    /// <param name="pistonId">The piston's instance id.</param>
    /// <returns>
    /// The vessel holding the piston after the trigger, or <see langword="null"/> when the part is
    /// not a piston on it. After a detach (<see cref="Detach"/>) this may be a freed vessel.
    /// </returns>
    public static Vessel? Tap(WorldState world, Vessel vessel, string pistonId)
    {
        if (ArticulatedJointControl.PistonPart(vessel, pistonId) == null)
            return null;
        // Taken before a detach can hand back a different vessel, so later events still report the
        // original activity.
        bool wasActive = world.ActiveVesselId == vessel.Id;

        // A moving piston is only stopped. Detaching, unlocking and moving wait for the next
        // trigger.
        if (IsMoving(vessel, pistonId))
        {
            Stop(vessel, pistonId);
            world.SimEvents.Add(new PistonNoticeEvent
            {
                VesselId = vessel.Id,
                PistonInstanceId = pistonId,
                Notice = PistonNotice.Stopped,
                LengthMetres = Length(vessel, pistonId),
                WasActive = wasActive,
            });
            return vessel;
        }

        if (DetachIfArmed(world, vessel, pistonId) is { } fromDetach)
            vessel = fromDetach;
        // The piston is looked up again on the vessel that holds it after any detach.
        var located = ArticulatedJointControl.PistonPart(vessel, pistonId);
        if (located == null)
            return vessel;
        if (!TryUnlock(world, vessel, pistonId))
        {
            world.SimEvents.Add(new PistonNoticeEvent
            {
                VesselId = vessel.Id,
                PistonInstanceId = pistonId,
                Notice = PistonNotice.Locked,
                LengthMetres = Length(vessel, pistonId),
                WasActive = wasActive,
            });
            return vessel;
        }
        // With no power the target is still set and the direction still recorded, but no Extending
        // or Retracting notice is raised.
        bool powered = VesselPower.HasElectricPower(vessel);
        if (!powered)
        {
            world.SimEvents.Add(new PistonNoticeEvent
            {
                VesselId = vessel.Id,
                PistonInstanceId = pistonId,
                Notice = PistonNotice.NoPower,
                LengthMetres = Length(vessel, pistonId),
                WasActive = wasActive,
            });
        }
        var (part, def) = located.Value;
        double travelOffset = PistonGang.TravelOffset(vessel, pistonId, part, def);
        double before = Extension(vessel, pistonId);
        // At the collapsed end it goes out, at the extended end it goes in, and otherwise it
        // reverses the last command. For example, with travel 2.0 and extension 1.9995 it goes in;
        // at 1.0 with the piston marked out it also goes in.
        bool outward = Math.Abs(before) <= EndToleranceMetres
            ? true
            : Math.Abs(before - travelOffset) <= EndToleranceMetres
                ? false
                : !vessel.State.PistonOutIds.Contains(pistonId);
        MoveToEnd(vessel, pistonId, outward);

        double target = outward ? travelOffset : 0.0;
        double travel = target - before;
        // Seconds is distance over speed: 1.5 m at 0.5 m/s gives 3 s. Movements within the end
        // tolerance raise no notice.
        if (powered && Math.Abs(travel) > EndToleranceMetres)
        {
            world.SimEvents.Add(new PistonNoticeEvent
            {
                VesselId = vessel.Id,
                PistonInstanceId = pistonId,
                Notice = travel > 0 ? PistonNotice.Extending : PistonNotice.Retracting,
                LengthMetres = PistonTravel.LengthAt(def, part, target),
                Seconds = Math.Abs(travel) / PistonGang.SpeedToward(vessel, pistonId, part, def, travel),
                WasActive = wasActive,
            });
        }
        return vessel;
    }

    /// <summary>
    /// The deliberate trigger: detaches the piston if armed, unlocks it and sends it to the given
    /// end. Unlike <see cref="Tap"/> it never stops a moving piston.
    /// </summary>
    /// <param name="outward">
    /// The end to send the piston to, or <see langword="null"/> for the end opposite its last
    /// commanded one.
    /// </param>
    public static Vessel? Trigger(WorldState world, Vessel vessel, string pistonId, bool? outward)
    {
        if (ArticulatedJointControl.PistonPart(vessel, pistonId) == null)
            return null;
        var target = DetachAndRetryHinges(world, vessel, pistonId);
        // The unlock result is ignored. MoveToEnd refuses a piston that is still locked, and then
        // PistonOutIds is left unchanged.
        TryUnlock(world, target, pistonId);
        bool desired = outward ?? !target.State.PistonOutIds.Contains(pistonId);
        MoveToEnd(target, pistonId, desired);
        return target;
    }

    /// <summary>
    /// Detaches the piston if armed and, when that changed the vessel or the world, retries the
    /// turned-rigid hinges on the original vessel, on the vessel now holding the piston and on
    /// every vessel the detach added to the world.
    /// </summary>
    private static Vessel DetachAndRetryHinges(WorldState world, Vessel vessel, string pistonId)
    {
        int beforeCount = world.Vessels.Count;
        var structureBefore = vessel.Structure;
        var freed = DetachIfArmed(world, vessel, pistonId) ?? vessel;
        // A detach shows up in one of three ways: a different vessel is returned, the structure is
        // rebuilt in place, or the world's vessel count changes.
        bool released = !ReferenceEquals(freed, vessel)
            || !ReferenceEquals(vessel.Structure, structureBefore) || world.Vessels.Count != beforeCount;
        if (!released)
            return freed;
        if (world.ContainsVessel(vessel))
            HingeControl.RetryTurnedRigid(world, vessel);
        if (!ReferenceEquals(freed, vessel) && world.ContainsVessel(freed))
            HingeControl.RetryTurnedRigid(world, freed);
        // Vessels added by the detach are taken to be those from index beforeCount on. The freed
        // vessel is skipped because it was retried above.
        for (int i = beforeCount; i < world.Vessels.Count; i++)
        {
            var fresh = world.Vessels[i];
            if (!ReferenceEquals(fresh, freed))
                HingeControl.RetryTurnedRigid(world, fresh);
        }
        return freed;
    }

    /// <summary>Sends the piston smoothly to its furthest or shortest commanded end. False if unavailable.</summary>
    public static bool MoveToEnd(Vessel vessel, string pistonId, bool outward)
    {
        var located = ArticulatedJointControl.PistonPart(vessel, pistonId);
        if (located == null)
            return false;
        // The locked check comes before PistonOutIds is touched, so a refused move does not flip
        // the recorded direction.
        if (IsLocked(vessel, pistonId))
            return false;
        var (part, def) = located.Value;
        double target = outward ? PistonGang.TravelOffset(vessel, pistonId, part, def) : 0.0;
        if (outward)
            vessel.State.PistonOutIds.Add(pistonId);
        else
            vessel.State.PistonOutIds.Remove(pistonId);
        return ArticulatedJointControl.SetServoTarget(vessel, pistonId, target);
    }

    /// <summary>
    /// Drives the piston to a requested total <paramref name="lengthMetres"/>, targeting the
    /// extension that remains after the part's built length.
    /// </summary>
    /// <returns><see langword="false"/> when the part is not an attached piston or the length is not finite.</returns>
    public static bool SetLength(Vessel vessel, string pistonId, double lengthMetres)
    {
        var located = ArticulatedJointControl.PistonPart(vessel, pistonId);
        if (located == null || !double.IsFinite(lengthMetres))
            return false;
        var (part, def) = located.Value;
        // Example: with a built length of 1.2 m, a request for 2.0 m targets an extension of 0.8
        // m, which SetExtension then clamps.
        return SetExtension(
            vessel, pistonId, lengthMetres - PistonTravel.BuiltLength(def, part));
    }

    /// <summary>
    /// Detaches the piston if armed, unlocks it and targets an extension. Returns null if it is not
    /// an attached piston, or if the target was not set and the piston stayed on the same vessel.
    /// </summary>
    public static Vessel? SetExtensionTriggered(
        WorldState world, Vessel vessel, string pistonId, double extension)
    {
        if (ArticulatedJointControl.PistonPart(vessel, pistonId) == null)
            return null;
        var target = DetachAndRetryHinges(world, vessel, pistonId);
        TryUnlock(world, target, pistonId);
        bool moved = SetExtension(target, pistonId, extension);
        // Null is returned only when nothing changed. If the piston moved to another vessel, that
        // vessel is returned even when no target was set.
        if (!moved && ReferenceEquals(target, vessel))
            return null;
        return target;
    }

    /// <summary>Targets an extension, clamped to the gang's joint limits. Returns false if it is not an attached piston.</summary>
    public static bool SetExtension(Vessel vessel, string pistonId, double extension)
    {
        var located = ArticulatedJointControl.PistonPart(vessel, pistonId);
        if (located == null || !double.IsFinite(extension))
            return false;
        var (part, def) = located.Value;
        var (min, max) = PistonGang.Range(vessel, pistonId, part, def);
        double clamped = Math.Clamp(extension, min, max);
        double offset = PistonTravel.TravelOffset(def, part);
        double previous = Extension(vessel, pistonId);
        // The sign of the travel offset defines outward. With offset -0.5, moving from -0.1 to
        // -0.4 gives (-0.3)(-0.5) > 0, so the piston is marked out. No change leaves the mark as
        // it was.
        if ((clamped - previous) * offset > 0.0)
            vessel.State.PistonOutIds.Add(pistonId);
        else if ((clamped - previous) * offset < 0.0)
            vessel.State.PistonOutIds.Remove(pistonId);
        return ArticulatedJointControl.SetServoTarget(vessel, pistonId, clamped);
    }

    /// <summary>Stops the extrusion where it is.</summary>
    public static void Stop(Vessel vessel, string pistonId)
    {
        vessel.State.JointTargetAngle.Remove(pistonId);
        vessel.State.JointAngularVelocity.Remove(pistonId);
        // Sync runs after this piston's target is cleared, with this piston as the reference for
        // its gang.
        var gang = PistonGang.Of(vessel, pistonId);
        if (gang != null)
            PistonGang.Sync(vessel.State, gang, pistonId);
    }

    /// <summary>The built length in metres: the part's collapsed length plus its travel.</summary>
    public static double Length(Vessel vessel, string pistonId)
    {
        var located = ArticulatedJointControl.PistonPart(vessel, pistonId);
        return located == null
            ? 0.0
            : PistonTravel.LengthAt(located.Value.Def, located.Value.Part, Extension(vessel, pistonId));
    }

    /// <summary>
    /// True while the piston's head is still latched. A part flagged
    /// <see cref="GridPart.PistonHeadReleased"/> is free; otherwise a prismatic bond parented on the
    /// piston, or the head end's attachment, keeps it latched.
    /// </summary>
    public static bool HeadStillLatched(Vessel vessel, string pistonId)
    {
        var located = ArticulatedJointControl.PistonPart(vessel, pistonId);
        if (located == null)
            return false;
        var part = located.Value.Part;
        // The released flag wins over any remaining bond or attachment.
        if (part.PistonHeadReleased)
            return false;
        var bonds = vessel.Structure.Bonds;
        for (int i = 0; i < bonds.Count; i++)
        {
            var bond = bonds[i];
            if (bond.Kind == BondKind.Prismatic && bond.ParentPartId == pistonId)
                return true;
        }
        return PistonGeometry.AttachedEnds(vessel, part).Item1;
    }

    private static Vessel? DetachIfArmed(WorldState world, Vessel vessel, string pistonId)
    {
        var located = ArticulatedJointControl.PistonPart(vessel, pistonId);
        if (located == null)
            return null;
        // An unarmed piston keeps its vessel. Null here means the part is not a piston on this
        // vessel.
        if (located.Value.Part.PistonDetach == PistonDetachMode.Off)
            return vessel;
        return Detach(world, vessel, pistonId) ?? vessel;
    }

    /// <summary>
    /// Releases the piston's head, splitting off whatever it no longer holds as free vessels.
    /// </summary>
    /// <returns>
    /// The vessel that now holds the part — the original vessel or a freed piece — or
    /// <see langword="null"/> when there is nothing to release.
    /// </returns>
    public static Vessel? Detach(WorldState world, Vessel vessel, string pistonId)
    {
        var pieces = new List<Vessel>();
        if (!Release(world, vessel, [pistonId], pieces))
            return null;
        foreach (var piece in pieces)
        {
            if (piece.Blueprint?.ByInstanceId(pistonId) != null)
                return piece;
        }
        // When no piece holds the piston, which includes a release rebuilt in place with no
        // spawned pieces, it stays on the original vessel.
        return vessel;
    }

    /// <summary>
    /// Releases the heads of the given pistons together, returning the vessels split off. Pistons
    /// that are not on the vessel or already released are skipped.
    /// </summary>
    public static List<Vessel> DetachTogether(WorldState world, Vessel vessel, IReadOnlyList<string> pistonIds)
    {
        var pieces = new List<Vessel>();
        Release(world, vessel, pistonIds, pieces);
        return pieces;
    }

    private static bool Release(WorldState world, Vessel vessel, IReadOnlyList<string> pistonIds,
        List<Vessel> freedOut)
    {
        var structure = vessel.Structure;
        if (vessel.Blueprint == null)
            return false;

        // Every piston whose head is released, those whose head was still latched, the head face
        // of each, and the segments' part lists with the heads flagged released.
        var detaching = new List<string>(pistonIds.Count);
        var warning = new List<string>(pistonIds.Count);
        var heads = new Dictionary<string, int>(pistonIds.Count, StringComparer.Ordinal);
        Dictionary<int, List<GridPart>>? partsBySegment = null;
        foreach (string pistonId in pistonIds)
        {
            // Repeated ids are handled once.
            if (heads.ContainsKey(pistonId))
                continue;
            int segment = structure.SegmentOf(pistonId);
            if (segment < 0)
                continue;
            var segmentBlueprint = structure.Segments[segment];
            var part = segmentBlueprint.ByInstanceId(pistonId);
            if (part.PistonHeadReleased)
                continue;
            // Only pistons whose head was still latched get a release event.
            if (HeadStillLatched(vessel, pistonId))
                warning.Add(pistonId);
            detaching.Add(pistonId);
            heads[pistonId] = PartOrientation.WorldDirOfLocalFace(part.Rotation, part.Mirrored, 0);
            partsBySegment ??= [];
            if (!partsBySegment.TryGetValue(segment, out var parts))
            {
                // Each segment's part list is copied once and shared by every piston in that
                // segment.
                parts = [.. segmentBlueprint.Parts];
                partsBySegment.Add(segment, parts);
            }
            for (int i = 0; i < parts.Count; i++)
            {
                if (parts[i].InstanceId != pistonId)
                    continue;
                parts[i] = new GridPart(parts[i]) { PistonHeadReleased = true };
                break;
            }
        }
        // Nothing was eligible for release, so nothing is changed.
        if (partsBySegment == null)
            return false;

        var segments = new List<GridBlueprint>(structure.Segments);
        foreach (var (segment, parts) in partsBySegment)
            segments[segment] = structure.Segments[segment].With(parts: parts);

        var bonds = new List<StructureBond>(structure.Bonds.Count);
        foreach (var bond in structure.Bonds)
        {
            // A bond is dropped if it is a prismatic bond parented on a released piston, or if it
            // touches that piston at its head face.
            if (!ReleasedBy(bond, heads))
                bonds.Add(bond);
        }

        var reassembled = new Assembly
        {
            Segments = segments,
            Bonds = bonds,
            Links = StructureSpanningTree.Derive(segments, bonds).Links,
            ChunkIds = structure.ChunkIds,
        };

        // Each touched chunk is partitioned into mechanically joined groups; a chunk that falls
        // into several groups is split before the structure is partitioned into connected pieces.
        Dictionary<int, IReadOnlyList<IReadOnlySet<string>>>? groupsByChunk = null;
        foreach (int chunkIndex in partsBySegment.Keys)
        {
            var chunk = segments[chunkIndex];
            var groups = VesselPartitioner.Partition(chunk, VesselPartitioner.MechanicalPair);
            KeepHeadRidersTogether(reassembled, chunkIndex, groups);
            // A chunk whose groups stay joined, possibly after merging head riders, is not split.
            if (groups.Count <= 1)
                continue;
            // Ordering must happen before SplitChunks, so PartitionConnected picks its reference
            // piece from the first group.
            OrderReleasedGroups(chunk, groups);
            var asSets = new List<IReadOnlySet<string>>(groups.Count);
            foreach (var group in groups)
                asSets.Add(group);
            groupsByChunk ??= [];
            groupsByChunk[chunkIndex] = asSets;
        }

        IReadOnlyList<StructureSurgery.Piece> pieces;
        if (groupsByChunk != null)
        {
            var split = StructureSurgery.SplitChunks(reassembled, groupsByChunk, vessel.State.JointAngle);
            pieces = StructureSurgery.PartitionConnected(split.Structure, split.ChunkPosesInOldBody);
        }
        else
        {
            // With no split, the poses come from the original structure, because reassembled keeps
            // the same segments.
            var poses = AssemblyPose.Compute(structure, vessel.State.JointAngle).SegmentTransforms;
            pieces = StructureSurgery.PartitionConnected(reassembled, poses);
        }

        var blueprint = vessel.Blueprint;
        // detaching is not empty here, because partsBySegment was created only after an add. The
        // first piston is the reanchor reference.
        string headId = detaching[0];
        // A release that leaves one piece keeps the vessel whole: rebuild its blueprint in place.
        if (pieces.Count == 1)
        {
            var chunk = pieces[0].Structure;
            double angle = DockingResolver.PartWorldAxisAngle(vessel, headId);
            var framed = LocalFrame.Around(vessel.State);
            var port = DockingResolver.PortCenter(framed, vessel, headId);

            var flattened = StructureProjection.Flatten(chunk, blueprint.Name);
            AssemblyCompiler.Prime(flattened, chunk);
            var ropesBefore = RopeTopologySnapshot.Capture(world, vessel);
            vessel.SetBlueprint(flattened);
            DockingResolver.ReanchorToReference(framed, vessel, headId, angle, port);
            ropesBefore?.RemapTo(vessel, vessel.Id);
            ropesBefore?.Apply(world);

            foreach (string released in warning)
                ReportRelease(world, vessel, released, freedVesselId: null);
            return true;
        }

        int carrierIndex = KeepIndex(vessel, pieces, heads);
        var carrierIds = new string[pieces.Count];
        for (int i = 0; i < pieces.Count; i++)
        {
            // A piece without parts aborts the release before the vessel is split.
            string? id = FirstPartId(pieces[i].Structure);
            if (id == null)
                return false;
            carrierIds[i] = id;
        }
        var cargo = CargoReleaseSnapshot.Capture(world, vessel);
        var spawned = DockingResolver.SplitIntoPieces(world, vessel, pieces, carrierIndex, carrierIds);
        if (spawned.Count == 0)
            return false;

        var allVessels = new List<Vessel>(spawned.Count + 1) { vessel };
        allVessels.AddRange(spawned);
        // Every unordered pair is guarded, original included: three vessels give three pairs.
        for (int a = 0; a < allVessels.Count; a++)
        {
            for (int b = a + 1; b < allVessels.Count; b++)
                GuardReleasedPair(world, allVessels[a], allVessels[b]);
        }

        // The last latched piston, or the last released one if none was latched, is reported once
        // per spawned vessel with its id. Other latched pistons are reported once without a freed
        // vessel.
        string focal = warning.Count > 0 ? warning[^1] : detaching[^1];
        foreach (string released in warning)
        {
            if (released != focal)
                ReportRelease(world, vessel, released, freedVesselId: null);
        }
        for (int i = 0; i < spawned.Count; i++)
        {
            cargo?.ReportPair(world, vessel, spawned[i]);
            ReportRelease(world, vessel, focal, spawned[i].Id);
        }
        freedOut.AddRange(spawned);
        return true;
    }

    private static bool ReleasedBy(StructureBond bond, Dictionary<string, int> heads)
    {
        // One matching piston is enough to release the bond.
        foreach (var (pistonId, headFace) in heads)
        {
            if (bond.Kind == BondKind.Prismatic && bond.ParentPartId == pistonId)
                return true;

            if (PistonGeometry.ContactFace(bond, pistonId) == headFace)
                return true;
        }
        return false;
    }

    private static void ReportRelease(
        WorldState world,
        Vessel vessel,
        string pistonId,
        string? freedVesselId)
    {
        world.SimEvents.Add(new PistonDetachedEvent
        {
            VesselId = vessel.Id,
            PistonInstanceId = pistonId,
            FreedVesselId = freedVesselId,
            WasActive = world.ActiveVesselId == vessel.Id,
        });
    }

    /// <summary>
    /// Keeps a released chunk's head-riding groups together. For each prismatic bond whose child
    /// part lies in the chunk and whose parent part lies in another segment on the same frame, the
    /// groups overlapping the loop that parent part joins are merged into the group holding the
    /// child part.
    /// </summary>
    private static void KeepHeadRidersTogether(
        Assembly structure, int chunkIndex, List<HashSet<string>> groups)
    {
        var chunk = structure.Segments[chunkIndex];
        foreach (var bond in structure.Bonds)
        {
            // Merging stops once a single group remains.
            if (groups.Count <= 1)
                return;
            if (bond.Kind != BondKind.Prismatic)
                continue;
            var head = chunk.ByInstanceId(bond.ChildPartId);
            int neighbour = structure.SegmentOf(bond.ParentPartId);
            if (head == null || neighbour < 0 || neighbour == chunkIndex)
                continue;
            var touched = structure.Segments[neighbour].ByInstanceId(bond.ParentPartId);
            // Only a parent in another segment on the same frame as the head counts as a rider.
            if (touched == null || touched.FrameId != head.FrameId)
                continue;
            // Partition the chunk with the neighbouring part added to find the loop it joins.
            var grown = new List<GridPart>(chunk.Parts.Count + 1);
            grown.AddRange(chunk.Parts);
            grown.Add(touched);
            HashSet<string>? loop = null;
            foreach (var split in VesselPartitioner.Partition(
                chunk.With(parts: grown), VesselPartitioner.MechanicalPair))
            {
                if (split.Contains(touched.InstanceId))
                    loop = split;
            }
            HashSet<string>? selected = null;
            foreach (var group in groups)
            {
                if (group.Contains(head.InstanceId))
                    selected = group;
            }
            if (loop == null || selected == null)
                continue;
            // The list is walked backwards so RemoveAt does not skip groups.
            for (int i = groups.Count - 1; i >= 0; i--)
            {
                var group = groups[i];
                if (!ReferenceEquals(group, selected) && group.Overlaps(loop))
                {
                    selected.UnionWith(group);
                    groups.RemoveAt(i);
                }
            }
        }
    }

    /// <summary>
    /// Orders a released chunk's groups for <see cref="StructureSurgery.PartitionConnected"/>'s
    /// reference rule: any group holding a command part before any group without one, then by size,
    /// then by lowest part id.
    /// </summary>
    internal static void OrderReleasedGroups(GridBlueprint chunk, List<HashSet<string>> groups)
    {
        groups.Sort((a, b) =>
        {
            // b is compared against a, so the sort is descending: higher rank first, and ties fall
            // to the lowest part id.
            int rank = Rank(chunk, b).CompareTo(Rank(chunk, a));
            if (rank != 0)
                return rank;
            return PartIdOrder.CompareLowest(a, b);
        });
    }

    private static int Rank(GridBlueprint chunk, HashSet<string> group)
    {
        int commandBit = 0;
        foreach (string id in group)
        {
            var part = chunk.ByInstanceId(id);
            if (part != null && PartCatalog.Resolve(part)?.Category == PartCategory.Command)
            {
                commandBit = 1;
                break;
            }
        }
        // Command groups outrank others only while a group has fewer than 1,000,000 parts. For
        // example, a 3-part command group ranks 1,000,003 and a 50-part plain group ranks 50.
        return commandBit * 1000000 + group.Count;
    }

    private static void GuardReleasedPair(WorldState world, Vessel a, Vessel b)
    {
        OrbitalContactResolver.ExcludeSpawnOverlaps(world, a, b);

        // Released piston heads that are not lengthening are excluded from contact between the pair.
        HashSet<string>? passing = null;
        AddPassingHeads(a, ref passing);
        AddPassingHeads(b, ref passing);
        // passing stays null when neither vessel has a non-lengthening released head, and then no
        // parts are excluded.
        if (passing != null)
            OrbitalContactResolver.ExcludeParts(world, a, b, passing);
    }

    private static void AddPassingHeads(Vessel vessel, ref HashSet<string>? passing)
    {
        foreach (var part in vessel.Blueprint.Parts)
        {
            if (!part.PistonHeadReleased)
                continue;
            var def = PartCatalog.Resolve(part);
            if (def?.Piston == null || Lengthens(vessel, part, def))
                continue;
            (passing ??= []).Add(part.InstanceId);
        }
    }

    private static bool Lengthens(Vessel vessel, GridPart part, PartDef def)
    {
        double current = Extension(vessel, part.InstanceId);
        // With no target, the piston is treated as heading for full travel. It counts as
        // lengthening only if that target exceeds the current extension by more than 1 mm.
        return (vessel.State.JointTargetAngle.TryGetValue(part.InstanceId, out double target)
                    ? target
                    : PistonTravel.TravelOffset(def, part)) > current + EndToleranceMetres;
    }

    /// <summary>
    /// Which piece stays the blueprint's carrier across a release that splits into several pieces:
    /// a piece with a firing engine first, then the piece holding the controlling command part, then
    /// a piece holding none of the released pistons, then the piece with the most parts.
    /// </summary>
    private static int KeepIndex(Vessel vessel, IReadOnlyList<StructureSurgery.Piece> pieces,
        Dictionary<string, int> pistons)
    {
        bool thrusting = VesselFuel.IsThrusting(vessel);
        var lit = new bool[pieces.Count];
        var controlsProgram = new bool[pieces.Count];
        var partCounts = new int[pieces.Count];
        int programPieces = 0;
        for (int i = 0; i < pieces.Count; i++)
        {
            foreach (var part in pieces[i].Structure.AllParts)
            {
                partCounts[i]++;
                var def = PartCatalog.Resolve(part);
                if (def?.Category == PartCategory.Command)
                    controlsProgram[i] = true;
                if (thrusting && def?.Engine != null
                    && VesselFuel.IsEngineFiring(vessel, part.InstanceId, def, true))
                    lit[i] = true;
            }
            if (controlsProgram[i])
                programPieces++;
        }
        // The control part id is looked up only when several pieces hold command parts; with one,
        // that piece controls directly.
        string? controlPartId = programPieces > 1 && vessel.Blueprint is { } commandBlueprint
            ? VesselBlueprintRuntimeInfo.Of(commandBlueprint).ControlPartId
            : null;

        int keep = 0;
        // Starting below any reachable weight means piece 0 is chosen at minimum, so the result is
        // always a valid index.
        long keepWeight = long.MinValue;
        for (int i = 0; i < pieces.Count; i++)
        {
            bool holdsHead = false;
            foreach (string id in pistons.Keys)
                holdsHead |= pieces[i].Structure.ByInstanceId(id) != null;
            // With a single piece holding command parts, that piece controls; with several, the
            // piece holding the blueprint's control part does.
            bool controlsPiece = programPieces == 1
                ? controlsProgram[i]
                : controlPartId != null && pieces[i].Structure.ByInstanceId(controlPartId) != null;
            // The weights rank pieces in tiers: a firing engine outweighs everything else, then
            // control, then holding no released head, then part count. This holds while part
            // counts stay below 2^20 (1,048,576). For example, a lit 5-part piece scores 2^40 + 5
            // and beats an unlit controlling, head-free 900-part piece at 2^30 + 2^20 + 900.
            long weight = (lit[i] ? 1L << 40 : 0)
                + (controlsPiece ? 1L << 30 : 0)
                + (holdsHead ? 0L : 1L << 20)
                + partCounts[i];
            // Strict comparison means that on equal weights the lowest index keeps the carrier.
            if (weight > keepWeight)
            {
                keep = i;
                keepWeight = weight;
            }
        }
        return keep;
    }

    private static string? FirstPartId(Assembly structure)
    {
        // Null for a structure with no parts.
        foreach (var part in structure.AllParts)
            return part.InstanceId;
        return null;
    }
}
