using System;
using System.Collections.Generic;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Assemblies;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>
/// Runtime control of hinge parts: triggering a hinge's swing or free
/// state, unlocking a rigid hinge into a revolute joint, and editing a
/// hinge's servo settings in flight.
/// </summary>
public static class HingeControl
{
    /// <summary>
    /// Angle tolerance within which a hinge counts as resting at its
    /// centre or at its end (<see cref="HingeTravel.TurnsTo"/>), and
    /// within which a servo target counts as aimed at the old end when
    /// the settings change.
    /// </summary>
    public const double EndToleranceRadians = 0.001;

    /// <summary>
    /// Triggers a hinge: a fixed hinge swings to the end its settings
    /// define (<see cref="HingeTravel.TurnsTo"/>) or back to the centre;
    /// a free-swing hinge toggles between free and held.
    /// <paramref name="turn"/> forces a direction (true = out / free)
    /// instead of toggling. Returns false when the part is not a hinge of
    /// this vessel or the servo target cannot be set.
    /// </summary>
    public static bool Trigger(
        Vessel vessel, string hingeId, bool? turn)
    {
        PartDef def = ArticulatedJointControl.RevoluteJointDef(
            vessel, hingeId);
        if (def is null) return false;
        GridPart part = vessel.Blueprint.ByInstanceId(hingeId);
        VesselState state = vessel.State;

        if (part.HingeFreeSwing)
        {
            // A free-swing hinge toggles from whether its joint is currently unlocked.
            // PistonOutIds only records the chosen state; it does not decide it.
            bool toFree = turn
                ?? !state.UnlockedJointIds.Contains(hingeId);
            if (toFree)
                state.PistonOutIds.Add(hingeId);
            else
                state.PistonOutIds.Remove(hingeId);
            ArticulatedJointControl.SetFree(state, hingeId, toFree);
            // A freed hinge has to swing, so a sleeping vessel is woken
            // and taken off the rails.
            if (toFree && vessel.Sleeping)
            {
                vessel.Sleeping = false;
                vessel.Rails = null;
            }
            return true;
        }

        // The end is read from the current settings on every trigger, so a settings edit changes
        // where the next swing goes.
        double end = HingeTravel.TurnsTo(def, part);
        bool toEnd = turn
            ?? Toggled(state, hingeId, end);
        if (toEnd)
            state.PistonOutIds.Add(hingeId);
        else
            state.PistonOutIds.Remove(hingeId);
        if (!ArticulatedJointControl.SetServoTarget(
                vessel, hingeId, toEnd ? end : 0)) return false;
        if (vessel.Sleeping)
        {
            // Waking is required for section joints we want to move.
            vessel.Sleeping = false;
            vessel.Rails = null;
        }
        return true;
    }

    /// <summary>
    /// True while no revolute bond hangs off the hinge, i.e. the hinge
    /// has not been unlocked. False when the part is not a hinge of this
    /// vessel.
    /// </summary>
    public static bool IsRigid(Vessel vessel, string hingeId)
    {
        if (ArticulatedJointControl.RevoluteJointDef(
                vessel, hingeId) is null)
            return false;
        IReadOnlyList<StructureBond> bonds = vessel.Structure.Bonds;
        for (int i = 0; i < bonds.Count; i++)
        {
            if (bonds[i].Kind == BondKind.Revolute
                && bonds[i].ParentPartId == hingeId)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Unlocks a rigid hinge (<see cref="IsRigid"/>): splits the hinge's
    /// segment into the parts off the hinge's flat child side and the
    /// rest, joins the two through a new hinge bond, rebuilds the
    /// vessel's blueprint from the result and re-anchors the vessel at
    /// the hinge so it does not jump. Ropes are carried over. Returns
    /// true when the hinge is (or already was) unlocked; false when the
    /// part is not a hinge or the split is not possible.
    /// </summary>
    public static bool TryUnlock(
        WorldState world, Vessel vessel, string hingeId)
    {
        PartDef def = ArticulatedJointControl.RevoluteJointDef(
            vessel, hingeId);
        if (def is null) return false;
        // A hinge that is already unlocked counts as success, so repeated calls do nothing.
        if (!IsRigid(vessel, hingeId)) return true;
        if (vessel.Blueprint is null) return false;

        Assembly structure = vessel.Structure;
        int segment = structure.SegmentOf(hingeId);
        if (segment < 0) return false;
        GridBlueprint chunk = structure.Segments[segment];
        IReadOnlySet<string> childSide =
            JointTopology.FlatChildSideOf(chunk, hingeId);
        // The split needs parts on both sides. The parent side keeps the hinge itself, so a child
        // side of Parts.Count - 1 or more would leave the hinge alone.
        if (childSide.Count == 0
            || childSide.Count >= chunk.Parts.Count - 1)
            return false;

        var parentSide = new HashSet<string>();
        foreach (GridPart part in chunk.Parts)
        {
            if (!childSide.Contains(part.InstanceId))
                parentSide.Add(part.InstanceId);
        }

        Assembly split = StructureSurgery.SplitChunk(
            structure, structure.ChunkIds[segment],
            new IReadOnlySet<string>[] { parentSide, childSide },
            vessel.State.JointAngle).Structure;
        // The child side is taken as the last segment, and the parent side keeps the original
        // segment index.
        int childSegment = split.Segments.Count - 1;
        // The unlock is refused when the two halves are still joined after the split, since the
        // new hinge bond would not then be the only link between them.
        if (PistonControl.ChunksJoined(split, segment, childSegment))
            return false;

        StructureBond bond = AssemblyCompiler.HingeBond(
            chunk.ByInstanceId(hingeId), def,
            split.Segments[segment], split.Segments[childSegment]);
        if (bond is null) return false;

        VesselState state = vessel.State;
        // The rigid joint's angle, target and angular velocity are dropped so no stale motion
        // carries into the new revolute bond.
        state.JointAngle.Remove(hingeId);
        state.JointTargetAngle.Remove(hingeId);
        state.JointAngularVelocity.Remove(hingeId);

        var bonds = new List<StructureBond>(split.Bonds) { bond };
        var rebuilt = new Assembly
        {
            Segments = split.Segments,
            Bonds = bonds,
            Links = StructureSpanningTree.Derive(
                split.Segments, bonds, 0).Links,
        };

        // The hinge's world axis angle and port centre must be captured before SetBlueprint.
        // ReanchorToReference puts the hinge back at this pose so the vessel does not jump.
        double axisAngle = DockingResolver.PartWorldAxisAngle(
            vessel, hingeId);
        LocalFrame frame = LocalFrame.Around(state);
        Vec2D portCenter = DockingResolver.PortCenter(
            in frame, vessel, hingeId);
        GridBlueprint flattened = StructureProjection.Flatten(
            rebuilt, vessel.Blueprint.Name);
        AssemblyCompiler.Prime(flattened, rebuilt);
        // Ropes are captured against the old blueprint and remapped only after it is replaced.
        RopeTopologySnapshot ropes =
            RopeTopologySnapshot.Capture(world, vessel, null);
        vessel.SetBlueprint(flattened, false);
        DockingResolver.ReanchorToReference(
            in frame, vessel, hingeId, axisAngle, portCenter);
        ropes?.RemapTo(vessel, vessel.Id, null);
        ropes?.Apply(world);
        // The result is re-checked instead of assuming that the rebuild produced the revolute
        // bond.
        return !IsRigid(vessel, hingeId);
    }

    /// <summary>
    /// Retries the unlock of every hinge that is triggered out but still
    /// rigid, and swings each one that unlocks to its end.
    /// </summary>
    public static void RetryTurnedRigid(WorldState world, Vessel vessel)
    {
        GridBlueprint blueprint = vessel.Blueprint;
        VersionedSet<string> outIds = vessel.State.PistonOutIds;
        if (blueprint is null || outIds.Count == 0) return;

        List<string> pending = null;
        // Candidates are collected first because each TryUnlock replaces the blueprint being
        // iterated.
        foreach (GridPart part in blueprint.Parts)
        {
            if (outIds.Contains(part.InstanceId)
                && IsRigid(vessel, part.InstanceId))
                (pending ??= new List<string>()).Add(part.InstanceId);
        }
        if (pending is null) return;

        foreach (string hingeId in pending)
        {
            // Rigidity is re-checked because an earlier unlock in this loop may already have
            // rebuilt the structure.
            if (IsRigid(vessel, hingeId)
                && TryUnlock(world, vessel, hingeId))
                Trigger(vessel, hingeId, true);
        }
    }

    /// <summary>
    /// Sets one servo-hinge setting on a hinge, clamped to its range and,
    /// for a speed, to <paramref name="speedCap"/>. The edited part
    /// replaces the old one in the vessel's blueprint and structure. A
    /// live servo target aimed at the old end moves to the new end; a
    /// hinge already moving past the new range holds its current angle.
    /// Returns false when the part is not a hinge or the edit cannot be
    /// applied.
    /// </summary>
    public static bool SetSetting(
        Vessel vessel, string hingeId,
        HingeSetting setting, double value,
        double speedCap = double.PositiveInfinity)
    {
        PartDef def = ArticulatedJointControl.RevoluteJointDef(
            vessel, hingeId);
        if (def is null) return false;
        GridPart old = vessel.Blueprint.ByInstanceId(hingeId);
        value = HingeTravel.ClampSetting(setting, value, speedCap);
        GridPart edited = HingeTravel.With(old, setting, value);
        if (edited is null) return false;

        // Identical after clamping/snap: done, nothing to apply.
        if (HingeTravel.SameSettings(old, edited)) return true;

        // The old end must be read before ReplacePlacement swaps the part, because the retarget
        // below compares against it.
        double firstEnd = HingeTravel.TurnsTo(def, old);
        if (!ReplacePlacement(vessel, edited)) return false;

        // Retarget the live servo: moving up past the new upper bound or
        // down past the new lower bound holds the current angle; a target
        // at the old end moves to the new end; any other target stays.
        VesselState state = vessel.State;
        if (state.JointTargetAngle.TryGetValue(hingeId, out double target))
        {
            // speed holds the current joint angle, or 0 when none is recorded.
            double speed = state.JointAngle
                .GetValueOrDefault(hingeId, 0.0);
            (double lower, double upper) = HingeTravel.Range(def, edited);
            // For example, with upper = 1.0, speed = 1.2 and target = 1.5, the hinge is moving
            // further past the new range, so it holds at 1.2.
            bool away = (target > speed && speed >= upper)
                || (target < speed && speed <= lower);
            // For example, with an old end of 0.8 and a target of 0.8005, the target is within
            // 0.001 of the old end, so it moves to the new end.
            double next = away ? speed
                : Math.Abs(target - firstEnd) <= EndToleranceRadians
                    ? HingeTravel.TurnsTo(def, edited)
                    : target;
            ArticulatedJointControl.SetServoTarget(
                vessel, hingeId, next);
        }
        return true;
    }

    /// <summary>
    /// Replaces the placement of <paramref name="edited"/>'s part with
    /// one carrying its settings, both in its structure chunk and in the
    /// vessel's blueprint, and applies the result to the vessel.
    /// </summary>
    private static bool ReplacePlacement(Vessel vessel, GridPart edited)
    {
        GridBlueprint blueprint = vessel.Blueprint;
        string id = edited.InstanceId;
        Assembly structure = vessel.Structure;
        int segment = structure.SegmentOf(id);
        if (segment < 0) return false;

        GridBlueprint chunk = structure.Chunks[segment];
        var chunkParts = new List<GridPart>(chunk.Parts.Count);
        foreach (GridPart part in chunk.Parts)
        {
            // The chunk copy and the blueprint copy get the same settings so structure and
            // blueprint agree.
            chunkParts.Add(part.InstanceId == id
                ? FlightPlacementSettings.WithSettingsOf(part, edited)
                : part);
        }
        var chunks = new List<GridBlueprint>(structure.Chunks);
        chunks[segment] = chunk.With(
            null, chunkParts, null, null, null, null,
            false, null, null, null, null);
        var rebuilt = new Assembly
        {
            Segments = chunks,
            Bonds = structure.Bonds,
            Links = structure.Links,
            ChunkIds = structure.ChunkIds,
        };

        var parts = new List<GridPart>(blueprint.Parts.Count);
        foreach (GridPart part in blueprint.Parts)
        {
            parts.Add(part.InstanceId == id
                ? FlightPlacementSettings.WithSettingsOf(part, edited)
                : part);
        }
        GridBlueprint replaced = blueprint.With(
            null, parts, null, null, null, null,
            false, null, null, null, null);
        // Prime runs before SetBlueprint so the vessel adopts the blueprint together with the
        // rebuilt structure.
        AssemblyCompiler.Prime(replaced, rebuilt);
        vessel.SetBlueprint(replaced, false);
        return true;
    }

    /// <summary>
    /// Direction of an untargeted trigger: a hinge resting at its centre
    /// swings out, one resting at its end swings back; otherwise the
    /// last triggered direction flips.
    /// </summary>
    private static bool Toggled(VesselState state, string hingeId, double end)
    {
        if (!state.JointTargetAngle.ContainsKey(hingeId))
        {
            // A missing angle reads as 0, which counts as resting at the centre.
            state.JointAngle.TryGetValue(hingeId, out double angle);
            if (Math.Abs(angle) <= EndToleranceRadians) return true;
            if (Math.Abs(angle - end) <= EndToleranceRadians) return false;
        }
        // A hinge with a live target, or one between centre and end, reverses its last recorded
        // direction.
        return !state.PistonOutIds.Contains(hingeId);
    }
}
