using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;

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
    /// The posed assembly rolled up into one body: each segment's physics (live fuel, crew and stored items where given)
    /// placed by its pose transform, masses and thrust summed, inertia taken about the joint centre of mass.
    /// </summary>
    public static AssemblyPhysicsSnapshot Compute(AssemblyPose pose,
        IReadOnlyDictionary<string, double>? tankFuelKg = null,
        IReadOnlyDictionary<string, IReadOnlyList<CrewMember>>? crewByPart = null,
        IReadOnlyDictionary<string, IReadOnlyList<InventoryItem>>? inventoryByPart = null)
    {
        var segments = pose.Assembly.Segments;
        var transforms = pose.SegmentTransforms;
        var physics = new GridBlueprintPhysics[segments.Count];
        var coms = new Vec2D[segments.Count];
        double total = 0, dry = 0, vacuum = 0, seaLevel = 0, wheel = 0;
        Vec2D weighted = Vec2D.Zero;
        for (int i = 0; i < segments.Count; i++)
        {
            var phys = physics[i] = GridBlueprintPhysics.Of(segments[i], tankFuelKg, crewByPart, inventoryByPart);
            coms[i] = transforms[i].Apply(SegmentComInSegmentFrame(segments[i], phys));
            total += phys.TotalMass;
            dry += phys.DryMass;
            vacuum += phys.MaxThrustVacuum;
            seaLevel += phys.MaxThrustSeaLevel;
            wheel += phys.ReactionWheelTorque;
            weighted += coms[i] * phys.TotalMass;
        }
        Vec2D com = total > 0 ? weighted / total : Vec2D.Zero;
        double inertia = 0, radius = 0;
        for (int i = 0; i < segments.Count; i++)
        {
            var phys = physics[i];
            // Parallel axis: each segment's own inertia plus its mass at its offset from the joint centre.
            inertia += phys.MomentOfInertia + phys.TotalMass * (coms[i] - com).LengthSquared;
            var c = phys.BboxCentre;
            foreach (var (x, y) in new[] { phys.BboxMin, phys.BboxMax, (phys.BboxMin.X, phys.BboxMax.Y), (phys.BboxMax.X, phys.BboxMin.Y) })
                radius = Math.Max(radius, (transforms[i].Apply(new Vec2D(x - c.X, -(y - c.Y))) - com).Length);
        }
        return new AssemblyPhysicsSnapshot
        {
            TotalMass = total, DryMass = dry, CentreOfMassBody = com, MomentOfInertia = inertia,
            BoundingRadius = radius, VacuumThrustN = vacuum, SeaLevelThrustN = seaLevel, ReactionWheelTorque = wheel,
        };
    }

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
