using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Assemblies;

namespace GarleZa.Core.Sim;

public sealed partial class VesselPoseSnapshot
{
    /// <summary>
    /// The joints that move a part, nearest first: for each joint link from the part's segment up
    /// to the root, its anchor id, its pivot on the parent in the body frame (the root's bbox
    /// centre, y up), the joint angle it applies, and its prismatic slide. Empty for a part on the
    /// root segment or not on the craft.
    /// </summary>
    public IReadOnlyList<AppliedJoint> AppliedChainForPart(string partInstanceId)
    {
        int segment = _structure.SegmentOf(partInstanceId);
        if (segment <= 0 || segment >= _chains.Length) return EmptyChain;
        return _chains[segment] ??= BuildChain(segment);
    }

    private List<AppliedJoint> BuildChain(int segment)
    {
        var chain = new List<AppliedJoint>();
        var transforms = _pose.SegmentTransforms;
        var angles = _vessel.State.JointAngle;
        // Each segment is reached by at most one link that counts (AssemblyPose keeps the last);
        // the walk stops at the root or at a segment no link places.
        for (int guard = 0; segment > 0 && guard < _chains.Length; guard++)
        {
            AssemblyLink? link = null;
            foreach (var candidate in _structure.Links)
                if (candidate.ChildSegment == segment) link = candidate;
            if (link is null) break;
            if (link.IsJoint)
            {
                angles.TryGetValue(link.AnchorPartId, out double value);
                if (link.JointAngleInverted) value = -value;
                bool revolute = link.Kind == LinkKind.Revolute;
                Vec2D pivot = transforms[link.ParentSegment].Apply(link.PivotParent) + _rootToV1;
                chain.Add(new AppliedJoint(link.AnchorPartId, pivot, revolute ? value : 0.0,
                    revolute ? Vec2D.Zero : link.Axis * value));
            }
            segment = link.ParentSegment;
        }
        return chain;
    }

    /// <summary>
    /// A key that changes whenever any segment's posed transform does, so drawings of the craft
    /// can be cached per pose; 0 for a craft without links. Stable across processes.
    /// </summary>
    private static int ComputeLiveJointsKey(Assembly structure, SegmentTransform[] segments)
    {
        if (structure.Links.Count == 0) return 0;
        // FNV-1a over the bits of every angle and translation: the same pose gives the same key
        // in every process.
        ulong hash = 14695981039346656037UL;
        foreach (var segment in segments)
            foreach (double value in (ReadOnlySpan<double>)[segment.Angle, segment.Translation.X, segment.Translation.Y])
                hash = (hash ^ (ulong)BitConverter.DoubleToInt64Bits(value)) * 1099511628211UL;
        return (int)(hash ^ (hash >> 32));
    }
}
