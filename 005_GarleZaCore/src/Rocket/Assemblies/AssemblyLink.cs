using GarleZa.Core.Maths;

namespace GarleZa.Core.Rocket.Assemblies;

/// <summary>
/// One segment-to-segment joint produced by splitting a <see cref="StructureBond"/> that crossed a
/// segment boundary.
/// </summary>
public sealed class AssemblyLink
{
    public required LinkKind Kind { get; init; }

    /// <summary>
    /// Index into the assembly's segments. ComputeInto reads the parent's transform to place the
    /// child, so the parent must be segment 0 or be placed by an earlier link.
    /// </summary>
    public required int ParentSegment { get; init; }
    public required int ChildSegment { get; init; }

    /// <summary>Moving part for a joint -- the key its joint value is looked up by.</summary>
    public required string AnchorPartId { get; init; }

    /// <summary>The child segment's part the bond connected to.</summary>
    public required string ChildAnchorPartId { get; init; }

    /// <summary>Joint location in the parent segment's local frame, metres from its centre.</summary>
    public required Vec2D PivotParent { get; init; }

    /// <summary>Joint location in the child segment's local frame (before the child's joint angle).</summary>
    public required Vec2D PivotChild { get; init; }

    /// <summary>Relative angle child has to parent at joint angle 0 (rad) -- the constraint offset
    /// from the StructureBond's rest recording.</summary>
    public required double RestAngle { get; init; }

    /// <summary>Slide axis for a prismatic link, in the parent segment's frame.</summary>
    public Vec2D Axis { get; init; }

    /// <summary>When set, the joint angle or displacement read for this link is negated.</summary>
    public bool JointAngleInverted { get; init; }

    /// <summary>
    /// Only these two kinds read a joint value. Any other kind keeps joint angle and displacement
    /// at 0, so the child sits at the rest angle.
    /// </summary>
    public bool IsJoint => Kind is LinkKind.Revolute or LinkKind.Prismatic;
}
