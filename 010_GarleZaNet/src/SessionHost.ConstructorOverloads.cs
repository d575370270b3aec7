using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using GarleZa.Core.Sim;
using GarleZa.Net.Authority;
using static GarleZa.Net.NetProtocol;

namespace GarleZa.Net;

public sealed partial class SessionHost
{
    /// <summary>Dedicated (headless): no local human.</summary>
    public bool Dedicated { get; set; }

    public int ModBundlesServed { get; private set; }

    public SessionHost(GameSession session, string hostName)
        : this(session, hostName, null, false, null, null)
    {
    }

    internal SessionHost(GameSession session, string hostName, SessionHostOptions options)
        : this(session, hostName, null, false, options, null)
    {
    }

    internal static SessionHost ReadmittingJourneys(GameSession session, string hostName, IReadOnlyList<RestartJourneyCheckpoint> journeys, bool dedicated)
    {
        // Journeys are required here, so null throws.
        return new SessionHost(session, hostName, null, dedicated, null, journeys ?? throw new ArgumentNullException(nameof(journeys)));
    }

    /// <summary>Remove a vessel (or delete it when <paramref name="deletion"/> is set) and
    /// release its lease. Peers focused on a deleted vessel move to a vessel they lease.</summary>
    private void RemoveVessel(Vessel vessel, bool deletion = false, string deletedBy = null)
    {
        // Removal resolves against the vessel's owning domain state. A vessel with no
        // owning domain falls back to the session world.
        var domain = AuthorityRuntimeForVessel(vessel.Id);
        var world = domain?.Encounter.State ?? _session.World;
        // Use the instance the resolved world holds, because the argument may be another copy.
        // Keep the argument if the world has none.
        vessel = world.ById(vessel.Id) ?? vessel;
        // Only the local human's focus in the session world counts, and a dedicated host has none.
        bool wasActive = !Dedicated && ReferenceEquals(world, _session.World) && world.ActiveVesselId == vessel.Id;
        // Read this before the lease is released below.
        bool releasedOwnHuman = wasActive && LeaseOwner(vessel.Id) != null;

        if (world.NavTargetVesselId == vessel.Id) world.SetNavTargetVessel(null);
        ReleaseLease(vessel.Id, false);
        _publishedHulls.Remove(vessel.Id);
        if (deletion) VesselDeletion.Delete(world, vessel);
        else world.RemoveVessel(vessel);
        if (domain != null)
        {
            // The domain state was changed outside its encounter, so reset it and recommit the
            // domain's membership.
            domain.Encounter.ResetAfterExternalMutation();
            _authorityScheduler.CommitMembership(domain.Domain, Now);
        }
        var evt = Message("vessel_removed");
        evt["id"] = vessel.Id;
        if (deletion) evt["deletedBy"] = deletedBy ?? HostName;
        Broadcast(evt, null, vessel.Id, world: world);

        if (deletion)
        {
            foreach (var p in _peers)
            {
                if (!p.Joined || p.ActiveVesselId != vessel.Id) continue;
                string personalId = null;
                // This runs after removal and lease release, so the deleted vessel is never
                // chosen. The first controllable vessel the peer leases wins; if there is none,
                // the focus is null.
                foreach (var candidate in world.Vessels)
                    if (LeaseOwner(candidate.Id) == p.Id && VesselKindPolicy.IsControllable(candidate)) { personalId = candidate.Id; break; }

                // Deleting another player's vessel must release any borrowed spectate state
                // and return anchor.
                if (p.WatchingPeerId != null) { p.WatchingPeerId = null; p.WatchReturnVesselId = null; SendSpectateState(p); }
                CommitAuthorityFocus(p, personalId, true);
                DropSharedPilotBinding(p.Id);
            }
            if (wasActive) _session.AfterActiveVesselDeleted(vessel.Name, deletedBy ?? HostName, vessel, releasedOwnHuman);
        }
    }
}
