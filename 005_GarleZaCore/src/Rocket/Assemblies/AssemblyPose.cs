using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Rocket.Assemblies;

/// <summary>
/// One body pose of an assembly: a rigid segment-to-body transform per segment, derived from the
/// links and their joint values.
/// </summary>
public sealed class AssemblyPose
{
    private readonly Assembly _assembly;
    private readonly SegmentTransform[] _segmentToBody;

    /// <summary>Segment-to-body transform per segment index (segment 0 = body root).</summary>
    public IReadOnlyList<SegmentTransform> SegmentTransforms => _segmentToBody;

    public Assembly Assembly => _assembly;

    public static AssemblyPose Compute(Assembly assembly, IReadOnlyDictionary<string, double> jointAngles)
    {
        var transforms = new SegmentTransform[assembly.Segments.Count];
        ComputeInto(assembly, jointAngles, transforms);
        return new AssemblyPose(assembly, transforms);
    }

    /// <summary>
    /// Buffer form of the compute: fills caller memory. Joint values are looked up by each link's
    /// anchor part id; a missing value reads as 0. Links are applied in order, each placing its
    /// child relative to its already-placed parent.
    /// </summary>
    internal static void ComputeInto(
        Assembly assembly,
        IReadOnlyDictionary<string, double> jointAngles,
        Span<SegmentTransform> transforms)
    {
        // Clearing keeps stale data in a reused buffer from leaking through. Segments that no link
        // reaches keep the zeroed default.
        transforms.Clear();
        // Segment 0 is the body root. A zero-length span throws here.
        transforms[0] = SegmentTransform.Identity;

        for (int i = 0; i < assembly.Links.Count; i++)
        {
            var link = assembly.Links[i];
            double angle = 0;
            double displacement = 0;
            if (link.Kind == LinkKind.Revolute)
            {
                // TryGetValue writes 0 on a miss, so an absent joint reads as its rest position.
                jointAngles.TryGetValue(link.AnchorPartId, out angle);
                if (link.JointAngleInverted)
                {
                    angle = -angle;
                }
            }
            else if (link.Kind == LinkKind.Prismatic)
            {
                jointAngles.TryGetValue(link.AnchorPartId, out displacement);
                if (link.JointAngleInverted)
                {
                    displacement = -displacement;
                }
            }

            // A prismatic displacement moves along the axis from the parent pivot before the
            // child's own pivot is subtracted in the child's rotated frame.
            double childAngle = link.RestAngle + angle;
            var childRot = new SegmentTransform(childAngle, Vec2D.Zero);
            // Chosen so the child pivot lands on the parent pivot plus any slide. Example: angle
            // 0, PivotParent (1, 0), PivotChild (0, -1) give translation (1, 1), mapping (0, -1)
            // to (1, 0).
            var relative = new SegmentTransform(
                childAngle,
                link.PivotParent + link.Axis * displacement
                - childRot.ApplyDirection(link.PivotChild));
            // Order-dependent. A link whose parent is placed later reads a zeroed transform. A
            // second link to the same child overwrites the first.
            transforms[link.ChildSegment] = transforms[link.ParentSegment].Compose(relative);
        }
    }

    private AssemblyPose(Assembly assembly, SegmentTransform[] transforms)
    {
        _assembly = assembly;
        _segmentToBody = transforms;
    }

    /// <summary>
    /// Counts every link, including ones that are not joints.
    /// </summary>
    public bool HasArticulation => _assembly.Links.Count > 0;

    /// <summary>
    /// Part centre in its segment's grid frame -- geometry only, measured from the segment's
    /// bounding box centre with y pointing up.
    /// </summary>
    public static Vec2D PartCentreInSegment(GridBlueprint segment, GridPart part, PartDef? def)
    {
        var phys = GridBlueprintPhysics.Of(segment);
        // Odd Rotation values swap the footprint's width and height.
        bool swap = (part.Rotation & 1) == 1;
        var (drawW, drawH) = PartOrientation.EffectiveMetres(def, part);
        double width = swap ? drawH : drawW, height = swap ? drawW : drawH;
        double left = part.OriginXMetres + width * 0.5;
        double top = part.OriginYMetres + height * 0.5;
        // Origin plus half the footprint is the centre in grid coordinates. It is then shifted to
        // the box centre with y flipped.
        return new Vec2D(left - phys.BboxCentre.X, -(top - phys.BboxCentre.Y));
    }

    /// <summary>
    /// Rest transforms only: every joint value 0, each segment placed at its links' rest angles.
    /// </summary>
    public static SegmentTransform[] RestTransforms(Assembly assembly)
    {
        var transforms = new SegmentTransform[assembly.Segments.Count];
        ComputeInto(assembly, EmptyJointAngles, transforms);
        return transforms;
    }

    /// <summary>
    /// Shared and never written, so rest poses read every joint as 0 without allocating.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, double> EmptyJointAngles = new Dictionary<string, double>();

    /// <summary>
    /// Weak keys: an entry does not keep its Assembly alive and goes away when the assembly is
    /// collected.
    /// </summary>
    private static readonly ConditionalWeakTable<Assembly, RestSlot> RestCache = new();

    // A per-assembly memo slot kept in the ConditionalWeakTable above, built once per assembly and reused.
    private sealed class RestSlot
    {
        public int Generation;
        public SegmentTransform[]? Transforms;
    }

    /// <summary>
    /// The shared rest transforms for <paramref name="assembly"/> - the same array for every caller
    /// until the part catalogue changes.
    /// </summary>
    public static SegmentTransform[] SharedRestTransforms(Assembly assembly)
    {
        var slot = RestCache.GetValue(assembly, _ => new RestSlot());
        // Per-slot lock, so concurrent callers for one assembly build the array once. Every caller
        // gets the same array, so none may write to it.
        lock (slot)
        {
            // Self-invalidating: the transforms depend on the part catalogue, so the catalogue
            // generation is the staleness check.
            if (slot.Transforms == null || slot.Generation != PartCatalog.Generation)
            {
                slot.Transforms = RestTransforms(assembly);
                slot.Generation = PartCatalog.Generation;
            }

            return slot.Transforms;
        }
    }

    /// <summary>Part centre in assembly BODY coordinates under the current joint angles.</summary>
    public Vec2D PartCentreBody(string partInstanceId)
    {
        // A part not in any segment gives the body origin.
        int seg = _assembly.SegmentOf(partInstanceId);
        if (seg < 0)
        {
            return Vec2D.Zero;
        }

        var segment = _assembly.Segments[seg];
        var part = segment.ByInstanceId(partInstanceId);
        var def = PartCatalog.Resolve(part);
        if (def == null)
        {
            // Without a catalogue definition the footprint is unknown, so the segment origin
            // stands in.
            return _segmentToBody[seg].Translation;
        }

        return _segmentToBody[seg].Apply(PartCentreInSegment(segment, part, def));
    }

    public Vec2D SegmentPointToBody(string partInstanceId, Vec2D point)
    {
        int seg = _assembly.SegmentOf(partInstanceId);
        // Unknown parts return the point unchanged.
        return seg < 0 ? point : _segmentToBody[seg].Apply(point);
    }

    /// <summary>
    /// Direction from a part's own segment frame into the body frame; unknown parts pass through.
    /// </summary>
    public Vec2D SegmentDirectionToBody(string partInstanceId, Vec2D direction)
    {
        int seg = _assembly.SegmentOf(partInstanceId);
        return seg < 0 ? direction : _segmentToBody[seg].ApplyDirection(direction);
    }

    /// <summary>
    /// Body point back into the part's own segment frame; unknown parts pass through.
    /// </summary>
    public Vec2D BodyPointToSegment(string partInstanceId, Vec2D point)
    {
        int seg = _assembly.SegmentOf(partInstanceId);
        return seg < 0 ? point : _segmentToBody[seg].Unapply(point);
    }
}
