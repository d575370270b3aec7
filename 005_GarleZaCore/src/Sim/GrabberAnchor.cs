using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim;

/// <summary>
/// Immutable description of what one grabber holds: the owning rocket's local
/// point plus the object it latched onto (a surface point or a target vessel point).
/// </summary>
public sealed class GrabberAnchor
{
    public required GrabberAnchorKind Kind { get; init; }
    public required string PartInstanceId { get; init; }

    public Vec2D? OwnerPartLocalPoint { get; init; }

    public required Vec2D OwnerLocalPoint { get; init; }

    public string? BodyId { get; init; }
    public double SurfaceAngle { get; init; }
    public double SurfaceRadius { get; init; }

    public string? TargetVesselId { get; init; }
    public Vec2D TargetLocalPoint { get; init; }

    public double OwnerMinusTargetAngle { get; init; }

    /// <summary>
    /// Returns a new anchor with identical fields, so the copy can be kept while the original is
    /// replaced.
    /// </summary>
    public GrabberAnchor Snapshot() => WithAngle(OwnerMinusTargetAngle);

    /// <summary>
    /// Copies every field and changes only the relative angle.
    /// </summary>
    public GrabberAnchor WithAngle(double ownerMinusTargetAngle) => new()
    {
        Kind = Kind,
        PartInstanceId = PartInstanceId,
        OwnerPartLocalPoint = OwnerPartLocalPoint,
        OwnerLocalPoint = OwnerLocalPoint,
        BodyId = BodyId,
        SurfaceAngle = SurfaceAngle,
        SurfaceRadius = SurfaceRadius,
        TargetVesselId = TargetVesselId,
        TargetLocalPoint = TargetLocalPoint,
        OwnerMinusTargetAngle = ownerMinusTargetAngle,
    };
}
