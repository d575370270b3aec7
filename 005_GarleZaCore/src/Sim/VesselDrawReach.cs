using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Core.Sim;

/// <summary>How far a vessel's painted appearance can reach from its centre: the larger of
/// the blueprint bounding box's half-diagonal and the runtime bounding radius, times
/// <see cref="ArtSlack"/>.</summary>
public static class VesselDrawReach
{
    /// <summary>Factor over the physical radius that covers art drawn beyond the colliders.</summary>
    public const double ArtSlack = 3.0;

    /// <summary>The vessel's painted reach [m]; zero without blueprint physics.</summary>
    public static double RadiusMetres(Vessel vessel)
    {
        GridBlueprintPhysics? physics = vessel.Physics;
        if (physics == null)
        {
            return 0;
        }

        // A 3 by 4 m box gives a half-diagonal of 2.5 m. With a runtime radius of 2 m, the reach
        // is 2.5 × 3 = 7.5 m.
        double widthX = physics.BboxMax.Item1 - physics.BboxMin.Item1;
        double widthY = physics.BboxMax.Item2 - physics.BboxMin.Item2;
        double halfDiagonal = 0.5 * Math.Sqrt(widthX * widthX + widthY * widthY);
        return Math.Max(halfDiagonal, VesselRuntimePhysics.BoundingRadius(vessel)) * ArtSlack;
    }
}
