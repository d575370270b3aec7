/*
 * Decides whether a part counts in the vessel's atmospheric hull: it must exist, not be an open
 * cargo-bay fairing, not be fairing-sealed, and not sit under shells that are all shut.
 */
using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Core.Sim;

/// <summary>Whether a part belongs to the vessel's atmospheric hull.</summary>
public static class AtmosphericHull
{
    public static bool Includes(Vessel vessel, string instanceId)
    {
        var bp = vessel.Blueprint;
        var part = bp?.ByInstanceId(instanceId);
        if (bp is null || part is null)
            return false;
        if (part.FairingIsCargoBay && CargoBayResolver.IsWallOpen(vessel.State, instanceId))
            return false;
        return !FairingSeal.IsSealed(bp, vessel.State, instanceId)
            && !IsCoveredByShutShells(bp, vessel.State, instanceId);
    }

    private static bool IsCoveredByShutShells(GridBlueprint bp, VesselState state, string instanceId)
    {
        if (!FairingCover.CoveredParts(bp).TryGetValue(instanceId, out var shells))
            return false;
        for (int i = 0; i < shells.Count; i++)
            if (CargoBayResolver.IsWallOpen(state, shells[i]))
                return false;
        return true;
    }

    /// <summary>
    /// Packs the joint-angle version into the high 32 bits and the cargo-bay version into the low
    /// 32, cast through uint to avoid sign extension: 3 and 5 give 0x0000000300000005.
    /// </summary>
    public static long GeometryVersion(Vessel vessel)
        => ((long)(uint)vessel.State.JointAngle.Version << 32)
         | (uint)vessel.State.CargoBayFraction.Version;
}
