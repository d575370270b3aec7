using GarleZa.Core.Maths;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Orbit;

/// <summary>Burn direction of the active maneuver plan, resolving one when none is set.</summary>
public static class ManeuverDirection
{
    /// <summary>
    /// A plan that is already set takes precedence; null means that plan gives no burn direction.
    /// </summary>
    public static Vec2D? Of(WorldState world)
        => (world.ManeuverPlan ?? ManeuverSystem.Resolve(world)).BurnDirection;
}
