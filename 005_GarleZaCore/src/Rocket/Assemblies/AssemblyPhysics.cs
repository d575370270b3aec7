using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Core.Rocket.Assemblies;

/// <summary>
/// Whole-assembly physics roll-up: total and dry mass, body-frame centre of mass, moment of
/// inertia, outer radius, and summed thrust and reaction-wheel torque.
/// </summary>
public sealed class AssemblyPhysicsSnapshot
{
    public required double TotalMass { get; init; }
    public required double DryMass { get; init; }

    /// <summary>Centre of mass measured in the body frame (rest pose), metres, x right / y up.</summary>
    public required Vec2D CentreOfMassBody { get; init; }

    /// <summary>Moment of inertia about the COM (kg m^2).</summary>
    public required double MomentOfInertia { get; init; }

    /// <summary>Outer radius from the body-frame COM to the farthest part corner.</summary>
    public required double BoundingRadius { get; init; }

    /// <summary>Vacuum thrust summed over every segment (N).</summary>
    public required double VacuumThrustN { get; init; }

    /// <summary>Sea-level thrust summed over every segment (N).</summary>
    public required double SeaLevelThrustN { get; init; }

    /// <summary>Reaction-wheel torque summed over every segment.</summary>
    public required double ReactionWheelTorque { get; init; }
}

public static class AssemblyPhysics
{
    /// <summary>
    /// A segment's aggregate centre of mass in the segment frame: measured from the grid's bounding
    /// box centre with y flipped to point up, metres.
    /// </summary>
    private static Vec2D SegmentComInSegmentFrame(GridBlueprint segment, GridBlueprintPhysics phys)
    {
        var com = phys.CentreOfMass;
        var center = phys.BboxCentre;
        // Grid y grows downward, so it is negated to point up. Example: box centre (2, 3) and COM
        // (2.5, 1) give (0.5, 2).
        return new Vec2D(com.X - center.X, -(com.Y - center.Y));
    }
}
