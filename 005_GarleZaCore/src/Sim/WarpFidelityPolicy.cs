namespace GarleZa.Core.Sim;

/// <summary>Which vessels time warp must keep at full fidelity, and which it may freeze in place.</summary>
public static class WarpFidelityPolicy
{
    /// <summary>
    /// A vessel under running automation (an autopilot or an unpaused program) is protected: warp
    /// may not freeze it, and its forced integration caps the warp rate.
    /// </summary>
    public static bool IsWarpProtected(WorldState world, Vessel vessel)
        => vessel.HasActiveAutomation || vessel.Id == world.ActiveVesselId;

    /// <summary>
    /// A vessel resting on support (ground contact, a held rest, an anchor, or another vessel)
    /// and not protected may be frozen under warp instead of integrated.
    /// </summary>
    public static bool CanSuspendSupported(WorldState world, Vessel vessel)
        => !IsWarpProtected(world, vessel) && !VesselFuel.IsThrusting(vessel)
           && (vessel.TouchingSurface || vessel.RestHeld || vessel.Anchored || vessel.SleepingOnVessel);
}
