using GarleZa.Core.Sim;

namespace GarleZa.Net;

/// <summary>Where this client stands against the host's clock: in sync, leaving, out of sync in its own bubble, or syncing back.</summary>
public sealed partial class SessionClient
{
    /// <summary>The clock domain each remote craft was last published in; absent means the server's.</summary>
    private readonly Dictionary<string, ulong> _vesselDomains = new(StringComparer.Ordinal);

    public SyncPhase SyncState { get; private set; }

    /// <summary>This client flies its own bubble: out of sync, or still out while its sync request is answered.</summary>
    public bool OutOfSync => SyncState is SyncPhase.OutOfSync or SyncPhase.Syncing;

    /// <summary>The host's clock as this client tracks it; in sync that is the world's own clock.</summary>
    internal double ServerClockNow =>
        Session is { } session && !OutOfSync && !IsJourney && !_riding ? session.World.SimTime : _serverClockTime;

    /// <summary>Sets the host's clock as this client tracks it: the world's own clock while in sync.</summary>
    private void SetServerClock(double time)
    {
        if (Session is { } session && !OutOfSync && !IsJourney && !_riding) session.World.SimTime = time;
        else _serverClockTime = time;
    }

    /// <summary>How far the world this client shows runs ahead of the host's clock.</summary>
    public double SecondsAheadOfServer => Session is { } session ? session.World.SimTime - ServerClockNow : 0.0;

    /// <summary>The clock domain this client draws on: its bubble's while out of sync, else the server's.</summary>
    private ulong ViewerDomain => OutOfSync ? _bubbleClock : _serverDomainId;

    private ulong DomainOf(Vessel vessel) =>
        _vesselDomains.TryGetValue(vessel.Id, out ulong domain) ? domain : _serverDomainId;

    /// <summary>Records the clock domain a craft came in; true when it is the one it was already in.</summary>
    private bool NoteVesselClock(string vesselId, ulong domain)
    {
        bool same = (_vesselDomains.TryGetValue(vesselId, out ulong known) ? known : 0) == domain;
        if (domain == 0) _vesselDomains.Remove(vesselId);
        else _vesselDomains[vesselId] = domain;
        return same;
    }

    /// <summary>A craft this client's own bubble holds: one it left sync with, or one spawned under the bubble's prefix.</summary>
    private bool InOwnBubble(string vesselId) =>
        (OutOfSync || IsJourney) && (_bubbleEntryIds.Contains(vesselId)
            || (_bubbleSpawnPrefix is { Length: > 0 } prefix && vesselId.StartsWith(prefix, StringComparison.Ordinal)));

    /// <summary>Simulated here by the live game rather than played back from the host.</summary>
    private bool IsBubbleLocal(Vessel vessel) => !_riding && InOwnBubble(vessel.Id);

    /// <summary>This client's own copy of a craft, left on its clock after a sync until it is clear of the others.</summary>
    public bool ClearingAfterSync(Vessel vessel) =>
        DomainOf(vessel) == ViewerDomain && _syncGhostIds.Contains(vessel.Id);
}
