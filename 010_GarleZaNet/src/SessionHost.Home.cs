using GarleZa.Core.Sim;

namespace GarleZa.Net;

public sealed partial class SessionHost
{
    /// <summary>
    /// The craft a player goes back to: a controllable one they hold the lease on, else one carrying them, else the
    /// host's standing craft, which is what a brand-new player owns.
    /// </summary>
    private string? HomeCraftOf(Peer peer)
    {
        foreach (string id in peer.Leases)
            if ((AuthorityRuntimeForVessel(id)?.Encounter.State ?? _session.World).ById(id) is { } leased
                && VesselKindPolicy.IsControllable(leased))
                return id;
        foreach (Vessel vessel in _session.World.Vessels)
            if (VesselKindPolicy.IsControllable(vessel) && RidesAboard(vessel, peer.Id))
                return vessel.Id;
        return _session.World.ActiveVesselId is { Length: > 0 } standing ? standing : null;
    }

    /// <summary>The hosting player's own key, the one their craft locks and owners are kept under.</summary>
    internal string LocalPlayerKey => HostKey;
}
