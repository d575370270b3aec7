/*
 * Keeps one pose workspace per vessel and brings it up to date on each For call, so body-frame
 * part transforms and joint velocities can be queried without allocating. Refresh rebuilds the
 * per-segment offsets when the structure, blueprint or catalog generation changes, and recomputes
 * the segment-to-root transforms when the joint-angle version changes. Queries map a part to its
 * segment and then read the cached arrays. Velocity queries walk parent links toward the root,
 * adding each joint's contribution.
 */
using System;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Assemblies;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>
/// Per-vessel scratch for pose query: chunk transforms and composed <c>SegmentTransform</c>s for
/// the arms branch — no per-query allocations and no per-part compose along the chain. Caches by
/// identity for the structure (which changes only on plan changes) and by version for joint
/// values.
/// </summary>
internal sealed class VesselPoseWorkspace : IVesselPhysicsPose
{
    /// <summary>Resolve (or lazily create) the vessel's workspace and bring it to the vessel's
    /// current state.</summary>
    internal static VesselPoseWorkspace For(Vessel vessel)
    {
        // The workspace is created on first use and stored on the vessel, so later calls reuse its
        // arrays.
        var workspace = vessel.PoseWork ??= new VesselPoseWorkspace();
        // Must run before any query, because the queries read _vessel and _structure, and
        // _structure starts out null.
        workspace.Refresh(vessel);
        return workspace;
    }

    private Vessel _vessel;                                    // current owner; refreshed per query
    private Assembly _structure;                               // topology cache key (identity)
    private GridBlueprint _blueprint;                          // physics cache key (identity)
    private int _generation = -1;                              // part catalog generation cache key
    private int _jointVersion = -1;                            // joint values
    private SegmentTransform[] _chunkToRoot = Array.Empty<SegmentTransform>();
    private SegmentTransform[] _bodyTransforms = Array.Empty<SegmentTransform>();
    private Vec2D[] _inputOffsets = Array.Empty<Vec2D>();
    private Vec2D _rootToBody;

    private void Refresh(Vessel vessel)
    {
        _vessel = vessel;
        var structure = vessel.Structure;
        // Structure and blueprint are compared by reference, so only a different object or a new
        // catalog generation triggers rebuilding the offsets.
        bool structureChanged = !ReferenceEquals(_structure, structure) || !ReferenceEquals(_blueprint, vessel.Blueprint) || _generation != PartCatalog.Generation;
        // Returns early only when the structure is unchanged and the joint values have the same
        // version.
        if (!structureChanged && _jointVersion == vessel.State.JointAngle.Version)
        {
            return;
        }

        if (structureChanged)
        {
            _structure = structure;
            _blueprint = vessel.Blueprint;
            _generation = PartCatalog.Generation;
            var chunks = structure.Segments;
            // Arrays are reallocated only when the segment count changes; with the same count they
            // are overwritten in place.
            if (_chunkToRoot.Length != chunks.Count)
            {
                _chunkToRoot = new SegmentTransform[chunks.Count];
                _bodyTransforms = new SegmentTransform[chunks.Count];
                _inputOffsets = new Vec2D[chunks.Count];
            }

            // Without physics data the vessel centre falls back to the zero vector.
            var rootPieceCentre = vessel.Physics?.BboxCentre ?? default;
            var rootPieceTopCentreY = new Vec2D(rootPieceCentre.X, -rootPieceCentre.Y);
            var rootAttachment = GridBlueprintPhysics.Of(chunks[0]);
            // Every bbox centre here has its Y negated, so all offsets share one axis sense. For
            // example, a root segment centre of (2,3) and a vessel centre of (1,1) give (2,-3) -
            // (1,-1) = (1,-2).
            _rootToBody = new Vec2D(rootAttachment.BboxCentre.X, -rootAttachment.BboxCentre.Y) - rootPieceTopCentreY;

            for (var s = 0; s < chunks.Count; s++)
            {
                var b = GridBlueprintPhysics.Of(chunks[s]).BboxCentre;
                // Each offset runs from the segment's flipped centre to the vessel's flipped
                // centre, so applying the segment transform and adding _rootToBody gives that
                // segment's body placement.
                _inputOffsets[s] = rootPieceTopCentreY - new Vec2D(b.X, -b.Y);
            }
        }

        AssemblyPose.ComputeInto(structure, vessel.State.JointAngle, _chunkToRoot);
        for (var s = 0; s < _bodyTransforms.Length; s++)
        {
            var tr = _chunkToRoot[s];
            // The angle is kept unchanged; only the translation is replaced by the transformed
            // offset shifted into the body frame.
            _bodyTransforms[s] = new SegmentTransform(tr.Angle, tr.Apply(_inputOffsets[s]) + _rootToBody);
        }

        _jointVersion = vessel.State.JointAngle.Version;
    }

    public bool HasArticulation => _structure.Links.Count > 0;

    public Vec2D PartComBodyLocal(GridPart part, PartDef def) =>
        TransformBodyPoint(part.InstanceId, VesselPoseSnapshot.RestPartComBodyLocal(_vessel, part, def) + VesselCollisionGeometry.DeployMassTravelBodyLocal(_vessel, part, def));

    public Vec2D CentreOfMassBodyLocal() => VesselRuntimePhysics.PosedCentreOfMass(_vessel, this);

    public void PartRectCornersBodyLocal(GridPart part, PartDef def, Span<Vec2D> corners) =>
        VesselPoseSnapshot.FillPartRectCorners(_vessel, part, def, TransformFor(part.InstanceId), corners);

    internal SegmentTransform TransformFor(string partInstanceId)
    {
        int chunk = _structure.SegmentOf(partInstanceId);
        // A part with no segment gets the identity transform, which leaves its points unchanged.
        return chunk < 0 ? SegmentTransform.Identity : _bodyTransforms[chunk];
    }

    internal Vec2D TransformBodyPoint(string partInstanceId, Vec2D point) => TransformFor(partInstanceId).Apply(point);

    internal Vec2D JointVelocityAtBodyPoint(string partInstanceId, Vec2D point)
    {
        var chunk = _structure.SegmentOf(partInstanceId);
        if (chunk < 0)
        {
            return Vec2D.Zero;
        }

        // The piston sweep term is evaluated only when at least one joint has a velocity entry.
        var v = _vessel.State.JointAngularVelocity.Count > 0 ? PistonGeometry.SweepVelocity(_vessel, partInstanceId, point, _bodyTransforms[chunk]) : Vec2D.Zero;
        int pl = _structure.ParentLinkOf(chunk);
        // The loop climbs one link per step and ends when ParentLinkOf returns a negative index at
        // the root.
        while (pl >= 0)
        {
            var link = _structure.Links[pl];
            if (link.Kind == LinkKind.Revolute && _vessel.State.JointAngularVelocity.TryGetValue(link.AnchorPartId, out double o))
            {
                if (link.JointAngleInverted) o = -o;
                // The pivot is taken from parent-segment space into root space and then into the
                // body frame, matching the frame of point.
                var axisRoot = _chunkToRoot[link.ParentSegment].Apply(link.PivotParent) + _rootToBody;
                var radius = point - axisRoot;
                v += Vec2D.SpinVelocity(o, radius);
            }
            else if (link.Kind == LinkKind.Prismatic && _vessel.State.JointAngularVelocity.TryGetValue(link.AnchorPartId, out double jv))
            {
                if (link.JointAngleInverted) jv = -jv;
                // A prismatic joint adds its axis, rotated into root space, scaled by the joint
                // speed; no offset is added because this is a direction.
                v += _chunkToRoot[link.ParentSegment].ApplyDirection(link.Axis) * jv;
            }
            pl = _structure.ParentLinkOf(link.ParentSegment);
        }

        return v;
    }

    /// <summary>
    /// Sums only revolute rates along the chain; prismatic links add nothing.
    /// </summary>
    internal double JointAngularVelocity(string partInstanceId)
    {
        var chunk = _structure.SegmentOf(partInstanceId);
        if (chunk < 0)
        {
            return 0d;
        }

        var v = 0d;
        var pl = _structure.ParentLinkOf(chunk);
        while (pl >= 0)
        {
            var link = _structure.Links[pl];
            if (link.Kind == LinkKind.Revolute && _vessel.State.JointAngularVelocity.TryGetValue(link.AnchorPartId, out double o))
            {
                v += link.JointAngleInverted ? -o : o;
            }

            pl = _structure.ParentLinkOf(link.ParentSegment);
        }

        return v;
    }
}
