using System.Text.Json.Nodes;
using GarleZa.Core.Galaxy;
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

    /// <summary>Steps this frame must run at least: the most any live domain owes at <paramref name="now"/>, within the capacity.</summary>
    private int AuthorityFrameShareTicks(double now)
    {
        // The clocks are brought to now first, as the frame's first pump would bring them.
        _authorityScheduler?.ObserveNetworkTime(now);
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
        PrepareProgramAuthorityStep(world);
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

    private readonly byte[] _motionFragment = new byte[MotionFragments.HeaderBytes + MotionFragments.FragmentBytes];

    /// <summary>
    /// One motion record on the peer's motion lane: into this publish's bundle when bundling, else as its
    /// fragments. A refused send starts (or extends) the peer's refusal streak.
    /// </summary>
    private bool TrySendAuthorityMotionCore(Peer peer, ReadOnlySpan<byte> message, ulong sequence, string? craftId)
    {
        if (peer.PacketSession is not { CanPlay: true } session || message.Length is 0 or > MotionFragments.MaximumMessageBytes)
        { NoteMotionRefused(peer); return false; }
        if (peer.BundleThisPublish && message.Length <= MotionFragments.MaximumBundledMessageBytes)
        {
            if (!peer.MotionBundle.Fits(message.Length) && !FlushMotionBundle(peer)) return false;
            peer.MotionBundle.Add(sequence, message, craftId);
            return true;
        }
        int count = MotionFragments.Count(message.Length);
        for (int i = 0; i < count; i++)
        {
            int length = MotionFragments.Write(_motionFragment, message, sequence, i);
            if (session.TrySendGame(PacketLane.Motion, _motionFragment.AsSpan(0, length), i > 0) != PacketSendResult.Sent)
            { NoteMotionRefused(peer); return false; }
        }
        peer.MotionRefusedSince = double.NaN;
        return true;
    }

    // ---- systems nobody is in -------------------------------------------------------------------

    /// <summary>
    /// A system domain that no player views, flies, leases a craft in or holds a journey from is put back to sleep as
    /// an archive (unless <see cref="RetainUnobservedSystems"/>); the root system never is.
    /// </summary>
    private void RetireUnobservedAuthoritySystems()
    {
        if (RetainUnobservedSystems || _authorityScheduler == null) return;
        for (int i = _authorityDomains.Count - 1; i >= 0; i--)
        {
            var runtime = _authorityDomains[i];
            if (runtime.Root || runtime.Domain.Failure != null || IsObserved(runtime)) continue;
            var world = runtime.Encounter.State;
            string systemId = world.Galaxy.CurrentSystemId;
            DormantStellarSystem archive;
            try { archive = world.CaptureDormantStellarSystem(); }
            catch (InvalidOperationException error) { Log?.Invoke($"Kept {systemId} running: {error.Message}"); continue; }
            _authorityScheduler.Remove(runtime.Domain);
            runtime.Terrain.Dispose();
            if (runtime.BodyHistory != null && runtime.BodyCursor != null) runtime.BodyHistory.Release(runtime.BodyCursor);
            // Fresh collections, as an admission swaps them in, so a held reference never sees a half change.
            _authorityDomains = [.. _authorityDomains.Where(other => !ReferenceEquals(other, runtime))];
            _authoritySystems = new(_authoritySystems.Where(pair => !ReferenceEquals(pair.Value, runtime)), StringComparer.Ordinal);
            _authorityArchives = new(_authorityArchives, StringComparer.Ordinal) { [systemId] = archive };
            Log?.Invoke($"Put {systemId} to sleep: nobody is there ({archive.Vessels.Count} craft kept).");
        }
    }

    private bool IsObserved(AuthorityDomainRuntime runtime)
    {
        if (_authorityPeerDomains.Values.Contains(runtime) || _authorityPilotDomains.Values.Contains(runtime)) return true;
        foreach (var bubble in _bubbles.Values) if (ReferenceEquals(bubble.Runtime, runtime)) return true;
        string systemId = runtime.Encounter.State.Galaxy.CurrentSystemId;
        foreach (var held in _heldJourneys.Values) if (held.SourceSystemId == systemId) return true;
        foreach (var vessel in runtime.Encounter.State.Vessels) if (LeaseOwner(vessel.Id) != null) return true;
        return false;
    }

    /// <summary>A returning player whose last craft sleeps in an archived system finds that system running again.</summary>
    private void ActivateArchivedSystemForReturningPeer(Peer peer)
    {
        if (!_lastFlownByKey.TryGetValue(PlayerKey(peer.Id), out string? craft) || AuthorityRuntimeForVessel(craft) != null) return;
        foreach (var (systemId, archive) in _authorityArchives)
            foreach (var vessel in archive.Vessels)
                if (vessel.Id == craft)
                {
                    AdmitAuthoritySystem(PrepareAuthoritySystem(systemId));
                    return;
                }
    }

    // ---- spectating ---------------------------------------------------------------------------

    internal bool IsWatching(Peer peer) => peer.WatchingPeerId != null;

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
