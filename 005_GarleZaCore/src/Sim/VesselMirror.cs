/*
 * Flips a vessel left to right in place, about the horizontal span of its grid cells.
 * TryHorizontal first mirrors the flattened blueprint and every chunk, and returns false before
 * any vessel state is touched if either step fails. It then mirrors bonds, rebuilds the link tree,
 * and re-flattens with decals carried over and baked. After that it negates the signed runtime
 * state: joint, wheel, gimbal, SAS and angular values, grabber and rope anchors, and in-atmosphere
 * velocity. Only then does it swap in the new blueprint and clear rails, sleep and hazard state.
 */
using System;
using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Assemblies;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;

namespace GarleZa.Core.Sim;

public static class VesselMirror
{
    public static bool TryHorizontal(WorldState world, Vessel vessel)
    {
        if (!world.ContainsVessel(vessel) || vessel.Blueprint is null
            || vessel.Structure.PartCount == 0)
            return false;

        // Every early return sits above the state edits below, so a refused mirror leaves the
        // vessel exactly as it was.
        Assembly version = vessel.Structure;
        if (!TryHorizontalBounds(version, out long minX, out long maxX)) return false;
        if (!GridBlueprintMirror.TryHorizontal(vessel.Blueprint, minX, maxX,
                out GridBlueprint sourceFrames)) return false;
        // Each chunk is mirrored about the same minX..maxX as the whole blueprint, so the pieces
        // stay lined up with one another.
        GridBlueprint[] mirroredChunks = new GridBlueprint[version.Chunks.Count];
        for (int i = 0; i < version.Chunks.Count; i++)
            if (!GridBlueprintMirror.TryHorizontal(version.Chunks[i], minX, maxX,
                    out mirroredChunks[i]))
                return false;

        // Pivots and axis lose their X sign, the rest angle is negated, and face directions 1 and
        // 3 trade places.
        var bonds = new List<StructureBond>(version.Bonds.Count);
        foreach (StructureBond source in version.Bonds)
            bonds.Add(new StructureBond(source)
            {
                PivotParent = MirrorPoint(source.PivotParent),
                PivotChild = MirrorPoint(source.PivotChild),
                RestAngle = NegateClean(source.RestAngle),
                Axis = MirrorPoint(source.Axis),
                ParentFaceDir = MirrorFaceDir(source.ParentFaceDir),
                ChildFaceDir = MirrorFaceDir(source.ChildFaceDir),
            });

        // Links are derived again from the mirrored chunks and bonds rather than copied from the
        // old structure.
        StructureSpanningTree.Result links = StructureSpanningTree.Derive(mirroredChunks, bonds);
        Assembly mirroredVersion = new()
        {
            Segments = mirroredChunks,
            Links = links.Links,
            Bonds = bonds,
            ChunkIds = version.ChunkIds,
        };
        GridBlueprint mirroredFrames = StructureProjection.Flatten(
            mirroredVersion, vessel.Blueprint.Name);
        // Decals are taken from the mirrored source blueprint and matched onto the parts of the
        // re-flattened one.
        mirroredFrames = mirroredFrames.With(
            decals: StructureProjection.DecalsOnFrames(
                sourceFrames.Decals, sourceFrames.Parts, mirroredFrames.Parts));
        GridBlueprint bakedFrames = DecalBake.BakeDecalsToParts(mirroredFrames);
        // A new instance from baking means part decals changed, so the chunks are rebuilt to carry
        // the same per-part decals as the flattened blueprint.
        if (!ReferenceEquals(bakedFrames, mirroredFrames))
        {
            mirroredFrames = bakedFrames;
            mirroredVersion = new Assembly
            {
                Segments = WithSlicesOf(mirroredChunks, bakedFrames),
                Links = links.Links,
                Bonds = bonds,
                ChunkIds = version.ChunkIds,
            };
        }
        if (vessel.Blueprint.ReferenceImage is not null)
            mirroredFrames = mirroredFrames.With(referenceImage: vessel.Blueprint.ReferenceImage);
        AssemblyCompiler.Prime(mirroredFrames, mirroredVersion);
        // Grabber angles are read before SetBlueprint replaces the blueprint and are put back
        // after it.
        Dictionary<string, double>? anglesByLinkId =
            GrabberResolver.VesselAngles(vessel);

        // Joint entries keyed by a piston part keep their value, and every other joint value is
        // negated.
        MirrorJointState(vessel, vessel.State.JointAngle);
        MirrorJointState(vessel, vessel.State.JointAngularVelocity);
        MirrorJointState(vessel, vessel.State.JointTargetAngle);
        MirrorSignedState(vessel.State.WheelSpinAngle);
        MirrorSignedState(vessel.State.WingControlDeflection);
        MirrorSignedState(vessel.State.GimbalCentreRad);
        MirrorGrabberAnchors(world, vessel);
        MirrorRopeAnchors(world, vessel);
        MirrorMotion(vessel.State, vessel.PrimaryBody);

        vessel.State.GimbalAngle = NegateClean(vessel.State.GimbalAngle);
        // The calibration angle is negated and then normalized again; the reference angle is
        // cleared so it gets re-established.
        vessel.State.SasCalibration = SasCalibrationAngle.Normalize(
            -vessel.State.SasCalibration);
        vessel.State.SasAngleOffset = NegateClean(vessel.State.SasAngleOffset);
        vessel.State.SasReferenceAngle = null;
        vessel.State.ClearRcsNozzleIntensities();
        vessel.State.WheelDriveActive = false;
        vessel.State.WheelDriving = false;
        if (vessel.State.Astronaut is { } astronaut)
            astronaut.WalkFacing = NegateClean(astronaut.WalkFacing);
        vessel.SetBlueprint(mirroredFrames);
        if (anglesByLinkId is not null)
            GrabberResolver.KeepVesselAngles(vessel, anglesByLinkId);
        // Rails, sleep and warp suspension are reset so the next step simulates the changed vessel
        // directly.
        vessel.Rails = null;
        vessel.Sleeping = false;
        vessel.SuspendedByWarp = false;
        vessel.HazardPoint = null;
        return true;
    }

    /// <summary>
    /// Directions 1 and 3 swap, and 0, 2 and any other value pass through unchanged.
    /// </summary>
    private static int MirrorFaceDir(int dir) => dir switch
    {
        1 => 3,
        3 => 1,
        _ => dir,
    };

    /// <summary>
    /// Spin is always reversed. Velocity is reflected only inside an atmosphere, by flipping its
    /// component along the nose: with the nose at (1,0) and velocity (3,4), along is 3 and the
    /// result is (-3,4).
    /// </summary>
    private static void MirrorMotion(VesselState state, CelestialBody? primary)
    {
        state.AngularVelocity = NegateClean(state.AngularVelocity);
        // There is no reflection without a primary body, when the primary has no atmosphere, or at
        // or beyond the atmosphere's outer radius.
        if (primary is null || primary.AtmosphereTopAltitude <= 0.0
            || state.Position.Length >= primary.AtmosphereOuterRadius) return;
        Vec2D nose = new(Math.Cos(state.Angle), Math.Sin(state.Angle));
        double along = state.Velocity.Dot(nose);
        if (along != 0.0) state.Velocity -= nose * (2.0 * along);
    }

    /// <summary>
    /// Finds the smallest GridX and the largest GridX plus cell width over all chunks. For example,
    /// parts at 0 with width 1 and at 2 with width 3 give 0..5.
    /// </summary>
    private static bool TryHorizontalBounds(Assembly source, out long minX,
        out long maxX)
    {
        minX = long.MaxValue;
        maxX = long.MinValue;
        for (int ci = 0; ci < source.Chunks.Count; ci++)
        {
            GridBlueprint chunk = source.Chunks[ci];
            for (int pi = 0; pi < chunk.Parts.Count; pi++)
            {
                GridPart part = chunk.Parts[pi];
                var def = GarleZa.Core.Rocket.Parts.PartCatalog.Resolve(part);
                // A part whose definition cannot be resolved has no known width, so the whole
                // mirror is refused.
                if (def is null) return false;
                long cellW = GarleZa.Core.Rocket.Parts.PartOrientation.CellSize(part, def).Width;
                minX = Math.Min(minX, part.GridX);
                maxX = Math.Max(maxX, part.GridX + cellW);
            }
        }
        // An assembly with no parts leaves minX at MaxValue and maxX at MinValue, so this returns
        // false.
        return minX < maxX;
    }

    /// <summary>
    /// Copies each baked part's decal list onto the chunk part with the same InstanceId; if an id
    /// repeats, the last one wins.
    /// </summary>
    private static GridBlueprint[] WithSlicesOf(GridBlueprint[] chunks, GridBlueprint baked)
    {
        var slices = new Dictionary<string, IReadOnlyList<PartDecal>>(baked.Parts.Count);
        for (int i = 0; i < baked.Parts.Count; i++)
            slices[baked.Parts[i].InstanceId] = baked.Parts[i].Decals;
        var result = new GridBlueprint[chunks.Length];
        for (int c = 0; c < chunks.Length; c++)
        {
            GridBlueprint chunk = chunks[c];
            var parts = new List<GridPart>(chunk.Parts.Count);
            for (int p = 0; p < chunk.Parts.Count; p++)
            {
                GridPart part = chunk.Parts[p];
                // A part is reused as is when it has no baked entry or already holds the same
                // decal list, and is copied otherwise.
                parts.Add(
                    !slices.TryGetValue(part.InstanceId, out IReadOnlyList<PartDecal>? decals)
                        || ReferenceEquals(decals, part.Decals)
                        ? part
                        : new GridPart(part) { Decals = decals });
            }
            result[c] = chunk.With(parts: parts);
        }
        return result;
    }

    private static void MirrorJointState(Vessel vessel, VersionedDictionary<string, double> values)
    {
        if (values.Count == 0) return;
        // The keys are copied to a list first, and the values are then written back one key at a
        // time.
        var keys = new List<string>(values.Keys);
        for (int i = 0; i < keys.Count; i++)
        {
            string key = keys[i];
            if (ArticulatedJointControl.PistonPart(vessel, key) is null)
                values[key] = NegateClean(values[key]);
        }
    }

    private static void MirrorSignedState(Dictionary<string, double> values)
    {
        if (values.Count == 0) return;
        var keys = new List<string>(values.Keys);
        for (int i = 0; i < keys.Count; i++)
        {
            string key = keys[i];
            values[key] = NegateClean(values[key]);
        }
    }

    /// <summary>
    /// Anchors this vessel owns get their owner point mirrored. Anchors held by other vessels that
    /// target this vessel get only their target point mirrored.
    /// </summary>
    private static void MirrorGrabberAnchors(WorldState world, Vessel mirroredVessel)
    {
        Dictionary<string, GrabberAnchor> owned = mirroredVessel.State.GrabberAnchors;
        if (owned.Count > 0)
        {
            var ownedKeys = new List<string>(owned.Keys);
            for (int i = 0; i < ownedKeys.Count; i++)
            {
                string key = ownedKeys[i];
                owned[key] = MirroredAnchor(owned[key], mirrorOwner: true, mirrorTarget: false);
            }
        }

        for (int i = 0; i < world.Vessels.Count; i++)
        {
            Vessel other = world.Vessels[i];
            if (ReferenceEquals(other, mirroredVessel) || other.State.GrabberAnchors.Count == 0)
                continue;
            Dictionary<string, GrabberAnchor> anchors = other.State.GrabberAnchors;
            List<string>? targeted = null;
            foreach (KeyValuePair<string, GrabberAnchor> pair in anchors)
                if (pair.Value.TargetVesselId == mirroredVessel.Id)
                    (targeted ??= new List<string>()).Add(pair.Key);
            if (targeted is null) continue;
            for (int j = 0; j < targeted.Count; j++)
            {
                string key = targeted[j];
                anchors[key] = MirroredAnchor(anchors[key], mirrorOwner: false, mirrorTarget: true);
            }
        }
    }

    /// <summary>
    /// Only the end attached to this vessel is mirrored, and both ends are when the rope joins the
    /// vessel to itself. Length, stiffness and damping are carried over unchanged.
    /// </summary>
    private static void MirrorRopeAnchors(WorldState world, Vessel mirroredVessel)
    {
        for (int i = 0; i < world.RopePairs.Count; i++)
        {
            RopePair pair = world.RopePairs[i];
            bool a = pair.VesselIdA == mirroredVessel.Id;
            bool b = pair.VesselIdB == mirroredVessel.Id;
            if (!a && !b) continue;
            world.RopePairs[i] = new RopePair(pair)
            {
                VesselIdA = pair.VesselIdA,
                PartInstanceIdA = pair.PartInstanceIdA,
                VesselIdB = pair.VesselIdB,
                PartInstanceIdB = pair.PartInstanceIdB,
                AnchorLocalA = a ? MirrorPoint(pair.AnchorLocalA) : pair.AnchorLocalA,
                AnchorLocalB = b ? MirrorPoint(pair.AnchorLocalB) : pair.AnchorLocalB,
                MaxLength = pair.MaxLength,
                Stiffness = pair.Stiffness,
                Damping = pair.Damping,
            };
        }
    }

    /// <summary>
    /// Only the owner and target local points are mirrored, as the flags select; every other field
    /// is copied as it is.
    /// </summary>
    private static GrabberAnchor MirroredAnchor(
        GrabberAnchor source, bool mirrorOwner, bool mirrorTarget) => new()
        {
            Kind = source.Kind,
            PartInstanceId = source.PartInstanceId,
            OwnerPartLocalPoint = source.OwnerPartLocalPoint,
            OwnerLocalPoint = mirrorOwner ? MirrorPoint(source.OwnerLocalPoint) : source.OwnerLocalPoint,
            BodyId = source.BodyId,
            SurfaceAngle = source.SurfaceAngle,
            SurfaceRadius = source.SurfaceRadius,
            TargetVesselId = source.TargetVesselId,
            TargetLocalPoint = mirrorTarget ? MirrorPoint(source.TargetLocalPoint) : source.TargetLocalPoint,
            OwnerMinusTargetAngle = source.OwnerMinusTargetAngle,
        };

    private static Vec2D MirrorPoint(Vec2D point) => new(-point.X, point.Y);
    /// <summary>
    /// Zero is returned as positive zero, so negating it never produces -0.0.
    /// </summary>
    private static double NegateClean(double value) => value == 0.0 ? 0.0 : -value;
}
