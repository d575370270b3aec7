using System.Text.Json.Nodes;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;
using GarleZa.Net.Transport;

namespace GarleZa.Net;

/// <summary>The craft size every shared world accepts: what one hull message may carry.</summary>
internal static class SharedCraftLimits
{
    internal static string? Refusal(GridBlueprint blueprint) =>
        blueprint.Parts.Count > SessionHost.MaximumHullArray
            ? Loc.Wire("This craft has more than {0} parts, the most a shared world accepts.", SessionHost.MaximumHullArray)
            : null;
}

/// <summary>Spectating, the authority clock's share of a frame, and the smaller host helpers the other pieces call.</summary>
public sealed partial class SessionHost
{
    /// <summary>Most authority steps one frame runs: a second of owed time at 60 Hz.</summary>
    private const int AuthorityStepCapacity = (int)(MaximumOwedSeconds * 60);

    /// <summary>Times the server clock gave up owed time rather than catch up on it (a host stall, or too far behind).</summary>
    internal int ClockSkips { get; private set; }

    /// <summary>A host that itself stalled (a debugger, a suspended machine) owes the world nothing for that time.</summary>
    private void ForgiveLocalStall(double now)
    {
        double last = _lastPumpAt;
        _lastPumpAt = now;
        if (double.IsNaN(last) || now - last < LocalStallSeconds || _authorityScheduler == null) return;
        _authorityScheduler.HoldStill(now);
        ClockSkips++;
    }

    /// <summary>A domain owing more than a frame's capacity skips the rest rather than run behind for ever.</summary>
    private void SkipOwedTime(double now)
    {
        foreach (var runtime in _authorityDomains)
            if (runtime.Domain.Failure == null && runtime.Domain.Clock.PendingTicks > (ulong)AuthorityStepCapacity)
            {
                runtime.Domain.HoldStill(now);
                ClockSkips++;
            }
    }

    /// <summary>Steps this frame must run at least: the most any live domain owes, within the capacity.</summary>
    private int AuthorityFrameShareTicks(double now)
    {
        ulong owed = 0;
        foreach (var runtime in _authorityDomains)
            if (runtime.Domain.Failure == null) owed = Math.Max(owed, runtime.Domain.Clock.PendingTicks);
        return (int)Math.Min(owed, (ulong)AuthorityStepCapacity);
    }

    /// <summary>Before each authority step: the world carries the shared rules, cheats and crew owners.</summary>
    private void PrepareAuthorityStep(WorldState world)
    {
        world.CommOwners = CraftOwnersOf;
        MirrorCrewOwners(world);
    }

    /// <summary>Copies the session's crew owners into a system world that keeps its own table.</summary>
    private void MirrorCrewOwners(WorldState world)
    {
        if (ReferenceEquals(world.CrewOwners, CrewOwners)) return;
        foreach (var (crew, owner) in CrewOwners)
            if (!world.CrewOwners.TryGetValue(crew, out var held) || held != owner) world.CrewOwners[crew] = owner;
    }

    /// <summary>Why a player may not build on a craft: another player's lease, or a craft on a clock of its own.</summary>
    private bool CraftForbidden(string peerId, string? vesselId, AuthorityDomainRuntime runtime, out EvaBuildRefusal refusal)
    {
        refusal = EvaBuildRefusal.None;
        if (vesselId == null) return false;
        if (IsJourneyVessel(vesselId) || _bubbleVessels.ContainsKey(vesselId)) refusal = EvaBuildRefusal.PrivateTimeline;
        else if (runtime.Encounter.State.ById(vesselId) is { } craft && craft.Remote) refusal = EvaBuildRefusal.PrivateTimeline;
        else if (LeaseOwner(vesselId) is { } owner && owner != peerId) refusal = EvaBuildRefusal.OtherPlayersCraft;
        return refusal != EvaBuildRefusal.None;
    }

    /// <summary>The first craft of a world a view can focus on, or null.</summary>
    private static string? FirstFocusIn(WorldState world) => VesselKindPolicy.PreferredActiveFallback(world.Vessels)?.Id;

    /// <summary>The checkpoint view of a domain a route is prepared from.</summary>
    private static EncounterSimulator CaptureRouteView(AuthorityDomainRuntime runtime) => runtime.Encounter;

    // ---- spectating ---------------------------------------------------------------------------

    private bool IsWatching(Peer peer) => peer.WatchingPeerId != null;

    /// <summary>Tells a peer whom they watch now (no target: nobody).</summary>
    private void SendSpectateState(Peer peer)
    {
        var state = NetProtocol.Message("spectate_state");
        state["target"] = peer.WatchingPeerId;
        SendPeerMessage(peer, state, PacketLane.Control);
    }

    private string OwnClockWatchNotice(string watchedId, bool journey) => journey
        ? Loc.Wire("{0} is on a journey of their own. You see it as it happens on their clock.", NameOfPlayer(watchedId))
        : Loc.Wire("{0} is out of sync. You see their craft on their own clock.", NameOfPlayer(watchedId));

    /// <summary>Moves a spectator's view to the watched player's system and craft.</summary>
    private void WatchAcross(Peer peer, string target, AuthorityDomainRuntime observed, string craft)
    {
        peer.WatchingPeerId = target;
        if (!ReferenceEquals(AuthorityRuntimeForPeer(peer.Id), observed))
        {
            _authorityPeerDomains[peer.Id] = observed;
            SendEnvironmentTransfer(peer, observed, craft);
        }
        SendSpectateState(peer);
    }

    /// <summary>Ends a watch: the spectator goes back to the craft they left, or their own.</summary>
    private void ReturnSpectator(Peer peer, string? notice)
    {
        string? back = peer.WatchReturnVesselId;
        var ridden = RiddenBubble(peer);
        if (ridden != null) { ridden.Riders.Remove(peer); peer.RidingJourneyOf = null; }
        peer.WatchingPeerId = null;
        peer.WatchReturnVesselId = null;
        string? vesselId = back != null && LeaseOwner(back) == peer.Id ? back : HomeCraftOf(peer);
        var runtime = WatchableRuntime(vesselId) ?? _rootAuthorityRuntime;
        if (ridden != null) EndJourneyView(peer, runtime, vesselId, ridden.Clock);
        else if (vesselId != null) MovePeerToDomain(peer, runtime, vesselId);
        SendSpectateState(peer);
        if (notice != null) Notify(peer, notice);
    }

    /// <summary>Spectators follow the player they watch across systems, and come back when that player is gone.</summary>
    private void FollowWatchedPlayers()
    {
        foreach (var peer in _peers)
        {
            if (peer.WatchingPeerId is not { } target || peer.RidingJourneyOf != null || !peer.Joined) continue;
            if (!IsPlaying(target) || !TryWatchTarget(target, out var runtime, out string craft) || runtime == null)
            {
                if (!InBubble(target)) ReturnSpectator(peer, Loc.Wire("{0} has no craft to watch now. You are back with yours.", NameOfPlayer(target)));
                continue;
            }
            if (!ReferenceEquals(runtime, AuthorityRuntimeForPeer(peer.Id)) && CanSwitchEnvironment(peer))
                WatchAcross(peer, target, runtime, craft);
        }
    }
}
