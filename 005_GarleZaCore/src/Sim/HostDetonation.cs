using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim;

/// <summary>
/// Whole-vessel detonation: shatters the vessel into debris through
/// <see cref="BreakupResolver.Shatter"/>, using the vessel's state
/// position as the explosion origin, and flings the debris radially
/// outward from there.
/// </summary>
public static class HostDetonation
{
    /// <summary>
    /// Detonation speed in m/s passed to the shatter.
    /// </summary>
    public const double BlastSpeedMetresPerSecond = 80;

    /// <summary>
    /// Radial scatter speed in m/s applied to the debris by
    /// <see cref="ExplosionScatter"/>, so the debris cloud spreads out
    /// instead of riding on one shared velocity.
    /// </summary>
    public const double ScatterSpeedMetresPerSecond = 25;

    /// <summary>
    /// Shatters the whole vessel and flings the debris radially. A
    /// sleeping vessel is woken first. Returns false when the vessel is
    /// not in the world, or when nothing was shattered and the vessel is
    /// still there.
    /// </summary>
    public static bool Detonate(WorldState world, Vessel vessel)
    {
        if (!world.ContainsVessel(vessel)) return false;
        // The vessel is woken before the shatter.
        vessel.Sleeping = false;
        // The origin is captured before shattering, which may remove the vessel from the world.
        Vec2D center = vessel.State.Position;
        var debris = BreakupResolver.Shatter(
            world, vessel, null, true, null, null, false,
            BlastSpeedMetresPerSecond, null, center,
            true, true, false);
        // No debris still counts as success when the vessel itself is gone.
        if (debris.Count == 0 && world.ContainsVessel(vessel))
            return false;
        ExplosionScatter.ApplyRadialBurst(
            vessel.Id, center, debris,
            ScatterSpeedMetresPerSecond);
        return true;
    }
}
