using System.Text.Json.Nodes;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;
using GarleZa.Net.Authority;
using GarleZa.Net.Transport;
using GarleZa.Persistence;

namespace GarleZa.Net;

/// <summary>Journeys: a player's private copy of the system, stepped here and shown to them and their riders.</summary>
public sealed partial class SessionHost
{
    /// <summary>Per journey: the shape last sent whole, and when state and the whole world last went out.</summary>
    private readonly Dictionary<ServerJourney, (ulong Shape, double StateAt, double WorldAt)> _journeySent = new();

    /// <summary>Takes the player's group out of the shared world into a journey of its own, with any target they asked for.</summary>
    private ServerJourney DepartOnJourney(Peer peer, AuthorityDomainRuntime domain, HashSet<string> group, Vessel flown,
        JsonObject message, ulong spawnScope)
    {
        var journey = ServerJourney.Depart(domain.Encounter.State, group, flown.Id, JourneyOwnerKey(peer));
        var world = journey.World;
        world.SpawnIds = new EncounterSpawnIds(_authorityScheduler.SpawnSession, spawnScope);
        ApplyRulesTo(world);
        if (NetProtocol.OptStr(message, "system") is { } system && NetProtocol.OptStr(message, "object") is { } target)
        {
            if (!world.TrySetInterstellarTarget(system, target, out string? rejection))
                throw new InvalidOperationException(rejection ?? "The journey target was refused.");
            double cruise = NetProtocol.Num(message, "cruise", double.NaN);
            if (double.IsFinite(cruise)) world.SetStellarCruiseSpeed(cruise);
        }
        return journey;
    }

    /// <summary>The grant went out: key the journey by the bubble's clock and send its world to the owner and anyone aboard.</summary>
    private void StartJourney(Bubble bubble, List<string> retiredPilots)
    {
        var journey = bubble.Journey!;
        journey.Id = bubble.Clock;
        SendJourneyWorld(bubble.Owner, bubble, null);
        foreach (string id in retiredPilots)
            if (id != bubble.Owner.Id && PeerById(id) is { Joined: true, RidingJourneyOf: null } rider && !InBubble(id))
                BoardJourney(rider, bubble, false);
        Log?.Invoke($"{bubble.Owner.Name} set off on a journey (clock {bubble.Clock}, {journey.CraftCount} craft).");
    }

    private void BoardJourney(Peer rider, Bubble bubble, bool watching)
    {
        rider.RidingJourneyOf = bubble.Owner.Id;
        if (!bubble.Riders.Contains(rider)) bubble.Riders.Add(rider);
        SendJourneyWorld(rider, bubble, watching);
    }

    /// <summary>The whole journey world: to its owner (<paramref name="watching"/> null) or a rider.</summary>
    private void SendJourneyWorld(Peer peer, Bubble bubble, bool? watching)
    {
        var journey = bubble.Journey!;
        var message = NetProtocol.Message(JourneyWorldMessage);
        message["clock"] = bubble.Clock;
        message["scope"] = bubble.SpawnScope;
        message["session"] = _authorityScheduler.SpawnSession.ToString("N");
        message["data"] = Convert.ToBase64String(PayloadCompression.Pack(journey.Capture()));
        message["rider"] = watching != null;
        message["watching"] = watching == true;
        message["ownerName"] = bubble.Owner.Name;
        message["idx"] = journey.Sim.TimeWarp.CommandedIndex;
        message["shape"] = journey.Shape;
        message["ack"] = journey.Acknowledged;
        SendPeerMessage(peer, message, PacketLane.Control);
        var sent = _journeySent.GetValueOrDefault(journey);
        _journeySent[journey] = (journey.Shape, sent.StateAt, Now);
    }

    /// <summary>Steps every journey in progress and sends its state: whole when its shape changed or it is due a refresh.</summary>
    private void TickJourneys(double wallDt)
    {
        _journeyScratch.Clear();
        foreach (var bubble in _bubbles.Values)
            if (bubble.Journey is { Suspended: false }) _journeyScratch.Add(bubble);
        foreach (var bubble in _journeyScratch)
        {
            var journey = bubble.Journey!;
            try { journey.Step(Math.Min(wallDt, 0.1)); }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                Log?.Invoke($"{bubble.Owner.Name}'s journey stopped: {error.Message}");
                HoldJourney(bubble, false, JourneyStartFailedNotice);
                continue;
            }
            bubble.BubbleTime = journey.World.SimTime;
            var sent = _journeySent.GetValueOrDefault(journey);
            if (sent.Shape != journey.Shape || Now - sent.WorldAt >= JourneyWorldRefreshSeconds)
            {
                SendJourneyWorld(bubble.Owner, bubble, null);
                foreach (var rider in bubble.Riders) SendJourneyWorld(rider, bubble, rider.WatchingPeerId != null);
                continue;
            }
            if (Now - sent.StateAt < JourneyStateIntervalSeconds) continue;
            _journeySent[journey] = sent with { StateAt = Now };
            var state = NetProtocol.Message(JourneyStateMessage);
            state["clock"] = bubble.Clock;
            state["data"] = Convert.ToBase64String(journey.CaptureState());
            SendPeerMessage(bubble.Owner, state, PacketLane.Control);
            foreach (var rider in bubble.Riders) SendPeerMessage(rider, state.DeepClone().AsObject(), PacketLane.Control);
        }
    }

    /// <summary>One input frame from the journey's pilot: axes, actions, warp and navigation.</summary>
    private void HandleJourneyInput(Bubble bubble, JsonObject message)
    {
        var journey = bubble.Journey!;
        if (!ReadAuthorityCounter(message, "clock", out ulong clock) || clock != bubble.Clock
            || !ReadAuthorityCounter(message, "seq", out ulong sequence) || sequence == 0) return;
        var axes = new PilotInputFrame(0, sequence, NetProtocol.Num(message, "rot", 0), NetProtocol.Num(message, "rx", 0),
            NetProtocol.Num(message, "ry", 0), NetProtocol.Num(message, "ryaw", 0), NetProtocol.Num(message, "wd", 0),
            NetProtocol.Num(message, "srot", 0), 0, 0, NetProtocol.Num(message, "jr", 0));
        if (!axes.IsValid) return;
        var actions = new List<PilotAction>();
        if (message["a"] is JsonArray list)
            foreach (var item in list)
            {
                if (actions.Count >= MaximumJourneyActionsPerMessage) break;
                if (item is not JsonObject entry) continue;
                int kind = NetProtocol.Int(entry, "k", 0);
                if (kind <= 0 || kind > byte.MaxValue || !Enum.IsDefined((PilotActionKind)kind)) continue;
                actions.Add(new PilotAction((PilotActionKind)kind, NetProtocol.OptStr(entry, "t"),
                    NetProtocol.OptStr(entry, "s"), NetProtocol.Num(entry, "v", 0)));
            }
        if (!journey.Receive(sequence, axes, actions, NetProtocol.Int(message, "idx", 0))) return;
        if (NetProtocol.OptStr(message, "nav") is { } nav)
        {
            try
            {
                if (PilotNavigationWireCodec.TryDecode(Convert.FromBase64String(nav), journey.World.SolarSystem, out var navigation))
                    journey.ReceiveNavigation(navigation);
            }
            catch (FormatException) { }
        }
    }

    /// <summary>The owner or a rider lost track of the journey: send it whole again, at most once a second.</summary>
    private void HandleJourneyResync(Peer peer, JsonObject message)
    {
        var bubble = _bubbles.TryGetValue(peer.Id, out var own) && own.Journey != null ? own : RiddenBubble(peer);
        if (bubble == null || !ReadAuthorityCounter(message, "clock", out ulong clock) || clock != bubble.Clock) return;
        if (Now - _journeySent.GetValueOrDefault(bubble.Journey!).WorldAt < 1.0) return;
        SendJourneyWorld(peer, bubble, ReferenceEquals(bubble.Owner, peer) ? null : peer.WatchingPeerId != null);
    }

    /// <summary>A rider steps off: back to their own craft in the shared world.</summary>
    private void LeaveJourneyRide(Peer peer)
    {
        if (RiddenBubble(peer) is not { } bubble) return;
        LeaveRide(peer);
        EndJourneyView(peer, AuthorityRuntimeForPeer(peer.Id), peer.ActiveVesselId, bubble.Clock);
        SendSpectateState(peer);
    }

    /// <summary>The bubble on a journey that this peer rides or watches, or null.</summary>
    private Bubble? RiddenBubble(Peer peer) =>
        peer.RidingJourneyOf is { } owner && _bubbles.TryGetValue(owner, out var bubble) && bubble.Journey != null
            ? bubble : null;

    /// <summary>Whether any craft of the journey carries this peer's crew or control claim.</summary>
    private bool RidesJourney(ServerJourney journey, Peer peer)
    {
        foreach (var vessel in journey.AllVessels())
            if (RidesAboard(vessel, peer.Id)) return true;
        return false;
    }

    /// <summary>Ends a peer's journey view: they are moved to this domain's system, as the return of that journey clock.</summary>
    private void EndJourneyView(Peer peer, AuthorityDomainRuntime domain, string? vesselId, ulong clock)
    {
        _authorityPeerDomains[peer.Id] = domain;
        if (peer.Joined && _peers.Contains(peer)) SendEnvironmentTransfer(peer, domain, vesselId!, clock);
    }

    /// <summary>A spectator follows a player on a journey, riding along as a watcher.</summary>
    private void WatchJourney(Peer peer, Bubble bubble, string? returnId)
    {
        if (!CanSwitchEnvironment(peer)) { Notify(peer, Loc.Wire("Still loading. Try again in a moment.")); return; }
        peer.WatchReturnVesselId = returnId != null && LeaseOwner(returnId) == peer.Id ? returnId : ActiveVesselIdOf(peer.Id);
        peer.WatchingPeerId = bubble.Owner.Id;
        BoardJourney(peer, bubble, true);
        SendSpectateState(peer);
        Notify(peer, OwnClockWatchNotice(bubble.Owner.Id, true));
    }

    /// <summary>The owner asked to SYNC (bring the craft into the shared system they are in) or to suspend the journey.</summary>
    private void HandleJourneySync(Bubble bubble, JsonObject message)
    {
        if (!ReadAuthorityCounter(message, "seq", out ulong sequence) || sequence == 0 || sequence <= bubble.SyncSequence) return;
        bubble.SyncSequence = sequence;
        if (!ReadAuthorityCounter(message, "clock", out ulong clock) || clock != bubble.Clock)
        { RefuseJourneySync(bubble, sequence, Loc.Wire("Your journey changed. Refresh your craft list.")); return; }
        if (NetProtocol.Bool(message, "suspend", false)) { HoldJourney(bubble, true, null); return; }
        var journey = bubble.Journey!;
        var world = journey.World;
        if (journey.BetweenStars)
        { RefuseJourneySync(bubble, sequence, Loc.Wire("Enter a star system before syncing this journey.")); return; }
        string systemId = world.Galaxy.CurrentSystemId;
        var target = _authoritySystems.GetValueOrDefault(systemId);
        if (target == null)
        {
            try { AdmitAuthoritySystem(PrepareAuthoritySystem(systemId)); target = _authoritySystems[systemId]; }
            catch (Exception e) when (e is InvalidOperationException or ArgumentException or KeyNotFoundException)
            {
                Log?.Invoke($"Could not open {systemId} for {bubble.Owner.Name}'s journey: {e.Message}");
                RefuseJourneySync(bubble, sequence, JourneySyncPreparingNotice);
                return;
            }
        }
        List<Vessel> arriving;
        try
        {
            var template = SavegameAdapter.ToSavegame(world, "journey", world.SolarSystem.Sun.Id, GridBlueprint.Empty, _session.StartStructureId);
            arriving = SavegameAdapter.RestoreVessels(target.Encounter.State, template, template.Vessels);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            Log?.Invoke($"Refused the journey SYNC of {bubble.Owner.Name}: {e.Message}");
            RefuseJourneySync(bubble, sequence, JourneyStartFailedNotice);
            return;
        }
        // The ghosts left behind at departure go; the craft come back where the journey is now.
        DropDepartureGhosts(bubble);
        var riders = new List<Peer>(bubble.Riders);
        bubble.Riders.Clear();
        _journeySent.Remove(journey);
        bubble.Journey = null;
        bubble.Runtime = target;
        MergeJourneyProgress(world, target.Encounter.State);
        CommitBubble(bubble, arriving, world.SimTime, new List<RopePair>(world.RopePairs));
        var owner = bubble.Owner;
        string? active = target.Encounter.State.ById(world.ActiveVesselId) != null ? world.ActiveVesselId : HomeCraftOf(owner);
        if (active != null) CommitAuthorityFocus(owner, active);
        EndJourneyView(owner, target, active, clock);
        foreach (var rider in riders) ReturnJourneyRider(rider, target, clock);
        Log?.Invoke($"{owner.Name} synced their journey in {systemId} with {arriving.Count} craft.");
    }

    /// <summary>Takes the shared world's ghosts of the departed craft away, and tells the domain its craft changed.</summary>
    private void DropDepartureGhosts(Bubble bubble)
    {
        if (bubble.Vessels.Count == 0) return;
        foreach (string id in new List<string>(bubble.Vessels)) RemoveBubbleProjection(bubble, id);
        bubble.Runtime.Encounter.ResetAfterExternalMutation();
        _authorityScheduler.CommitMembership(bubble.Runtime.Domain, Now);
    }

    private void RefuseJourneySync(Bubble bubble, ulong sequence, string reason)
    {
        var refused = NetProtocol.Message(BubbleJourneySync + "_refused");
        refused["seq"] = sequence;
        refused["reason"] = reason;
        SendPeerMessage(bubble.Owner, refused, PacketLane.Control);
    }

    private void ReturnJourneyRider(Peer rider, AuthorityDomainRuntime fallback, ulong clock)
    {
        rider.RidingJourneyOf = null;
        rider.WatchingPeerId = null;
        rider.ActiveVesselId = rider.WatchReturnVesselId ?? HomeCraftOf(rider);
        rider.WatchReturnVesselId = null;
        EndJourneyView(rider, WatchableRuntime(rider.ActiveVesselId) ?? fallback, rider.ActiveVesselId, clock);
    }

    /// <summary>
    /// Holds a journey for its owner: frozen, out of the bubbles, its ghosts gone from the shared world. Suspended means
    /// the owner chose it and is sent home; otherwise it resumes when they come back.
    /// </summary>
    private void HoldJourney(Bubble bubble, bool suspended, string? reason)
    {
        var journey = bubble.Journey!;
        var owner = bubble.Owner;
        journey.Hold();
        journey.Id = bubble.Clock;
        journey.Suspended = suspended;
        _journeySent.Remove(journey);
        DropDepartureGhosts(bubble);
        var riders = new List<Peer>(bubble.Riders);
        bubble.Riders.Clear();
        ForgetBubble(bubble, false);
        string key = journey.OwnerKey;
        if (_heldJourneys.ContainsKey(key))
            _undecodedJourneys.Add(new RestartJourneyCheckpoint(key, journey.SourceSystemId, journey.Id, true, journey.Capture()));
        else _heldJourneys[key] = journey;
        var home = _authoritySystems.GetValueOrDefault(journey.SourceSystemId) ?? _rootAuthorityRuntime;
        foreach (var rider in riders) ReturnJourneyRider(rider, home, bubble.Clock);
        if (owner.Joined && _peers.Contains(owner))
        {
            owner.ActiveVesselId = HomeCraftOf(owner);
            EndJourneyView(owner, WatchableRuntime(owner.ActiveVesselId) ?? home, owner.ActiveVesselId, bubble.Clock);
            PublishSuspendedJourney(owner);
            if (reason != null) Notify(owner, reason);
        }
        PublishClocksNow();
        Log?.Invoke($"{owner.Name}'s journey is held{(suspended ? " (suspended)" : "")}: {journey.CraftCount} craft.");
    }

    /// <summary>On a join: a journey held because its owner left (not one they suspended) is taken up again at once.</summary>
    private void TryResumeHeldJourney(Peer peer)
    {
        if (!_heldJourneys.TryGetValue(JourneyOwnerKey(peer), out var journey) || journey.Suspended || _bubbles.ContainsKey(peer.Id)) return;
        if (ResumeHeldJourney(peer, journey) is { } refusal) Notify(peer, refusal);
        else if (_bubbles.TryGetValue(peer.Id, out var bubble)) journey.Id = bubble.Clock;
    }
}
