namespace GarleZa.Net;

using GarleZa.Core;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;
using GarleZa.Persistence;
using GarleZa.Net.Authority;
using System.Text.Json;

public sealed partial class SessionHost
{
    /// <summary>
    /// Records which crew and which launch lineages a vessel carries. A vessel in a bubble always
    /// counts whole. Crew ids are added whatever the lineage state. A lineage marked whole stops
    /// collecting part ids, because the part set adds nothing once the whole lineage is kept.
    /// </summary>
    private void Collect(Vessel vessel, bool whole)
    {
        whole |= _bubbleVessels.ContainsKey(vessel.Id);
        var state = vessel.State;
        foreach (var (_, crew) in state.CrewByPart)
            for (var i = 0; i < crew.Count; i++)
                _provenanceCrew.Add(crew[i].Id);
        if (state.Astronaut is { } astronaut) _provenanceCrew.Add(astronaut.CrewMemberId);
        var blueprint = vessel.Blueprint;
        foreach (var lineage in vessel.LaunchLineageIds)
        {
            if (whole || blueprint == null)
            {
                _provenanceWhole.Add(lineage);
                continue;
            }
            if (_provenanceWhole.Contains(lineage)) continue;
            if (!_provenanceParts.TryGetValue(lineage, out var ids))
            {
                // Part sets come from the pool when one is free and are new only when it is empty.
                ids = _provenancePartSets.Count > 0
                    ? _provenancePartSets.Pop()
                    : new HashSet<string>(ProvenanceKeyPart.Part);
                _provenanceParts.Add(lineage, ids);
            }
            var parts = blueprint.Parts;
            for (var i = 0; i < parts.Count; i++)
                AddProvenancePart(lineage, ids, parts[i].InstanceId);
            // Inventory item ids go into the same set as blueprint part ids, under every lineage
            // of the vessel.
            foreach (var (_, items) in state.InventoryByPart)
                for (var i = 0; i < items.Count; i++)
                    AddProvenancePart(lineage, ids, items[i].Id);
        }
    }

    // A part id carrying the unit separator cannot be told apart from a key, so the whole
    // lineage is marked instead.
    private void AddProvenancePart(string lineage, HashSet<string> ids, string partId)
    {
        if (partId.IndexOf('\u001F') >= 0)
        {
            _provenanceWhole.Add(lineage);
            return;
        }
        ids.Add(partId);
    }

    /// <summary>
    /// Gathers every craft and rope to save. It throws rather than return a partial set when a
    /// domain is faulted, when one vessel is owned twice, or when a rope spans domains or repeats
    /// an id.
    /// </summary>
    private AuthoritySaveSources CaptureAuthoritySaveSources()
    {
        var home = _session.World;
        var vessels = new List<SaveVesselSource>();
        var owners = new Dictionary<string, WorldState>(StringComparer.Ordinal);
        var ropes = new List<RopePair>();
        var ropeIds = new HashSet<string>(StringComparer.Ordinal);
        // The ordinals start from the home world and take the largest value any domain holds. A
        // save therefore never hands out a crew, flag, rock or launch number already issued
        // somewhere. Example: home 12, domains 15 and 9, so 15 is saved.
        var nextCrew = home.NextCrewOrdinal;
        var nextFlag = home.NextFlagOrdinal;
        var nextRock = home.NextRockOrdinal;
        var nextLaunch = home.NextLaunchOrdinal;
        foreach (var runtime in _authorityDomains)
        {
            if (runtime.Domain.Status == EncounterDomainStatus.Faulted || runtime.Domain.Failure != null)
                throw new InvalidOperationException($"Cannot save faulted authority domain {runtime.Domain.Id}.");
            runtime.Domain.ValidateRegistration();
            var world = runtime.Encounter.State;
            nextCrew = Math.Max(nextCrew, world.NextCrewOrdinal);
            nextFlag = Math.Max(nextFlag, world.NextFlagOrdinal);
            nextRock = Math.Max(nextRock, world.NextRockOrdinal);
            nextLaunch = Math.Max(nextLaunch, world.NextLaunchOrdinal);
            foreach (var vessel in world.Vessels)
            {
                // Remote copies are skipped here. Their owner is either another domain or the
                // bubble pass below.
                if (vessel.Remote) continue;
                if (!owners.TryAdd(vessel.Id, world))
                    throw new InvalidOperationException("Multiple authority domains own vessel " + vessel.Id + ".");
                vessels.Add(new SaveVesselSource(world, vessel, world.SimTime));
            }
        }
        // Remote craft that no domain owns are saved from the bubble simulating them.
        foreach (var bubble in _bubbles.Values)
        {
            // Bubbles on a journey are not saved from.
            if (bubble.Journey != null) continue;
            foreach (var id in bubble.Vessels)
            {
                var world = bubble.World;
                var remote = world.ById(id);
                // The ownership check also makes a craft listed by two bubbles save once, from the
                // first.
                if (remote == null || !remote.Remote || owners.ContainsKey(id)) continue;
                var copy = world.CloneEncounterVessel(remote);
                // The clone is shifted by the gap between the world clock and the bubble clock.
                // Example: SimTime 500 with BubbleTime 480 shifts it by 20.
                WorldState.RelabelVessel(copy, world.SimTime - bubble.BubbleTime);
                copy.TimelineTime = double.NaN;
                // With these flags cleared, the copy saves like a craft the world owns itself.
                copy.Remote = false;
                copy.Ghost = false;
                owners.Add(id, world);
                vessels.Add(new SaveVesselSource(world, copy, world.SimTime));
            }
        }
        foreach (var runtime in _authorityDomains)
        {
            var world = runtime.Encounter.State;
            foreach (var rope in world.RopePairs)
            {
                // A rope is kept only when this domain owns both ends. Ropes whose ends are both
                // owned elsewhere, or by nobody, are left to the domain that owns them.
                var ownsA = ReferenceEquals(owners.GetValueOrDefault(rope.VesselIdA), world);
                var ownsB = ReferenceEquals(owners.GetValueOrDefault(rope.VesselIdB), world);
                if (ownsA != ownsB)
                    throw new InvalidOperationException("Cannot save a rope across authority domains.");
                if (!ownsA) continue;
                if (!ropeIds.Add(rope.Id))
                    throw new InvalidOperationException("Multiple authoritative ropes have id " + rope.Id + ".");
                ropes.Add(rope);
            }
        }
        return new AuthoritySaveSources(vessels, ropes, nextCrew, nextFlag, nextRock, nextLaunch);
    }

    // Once a second. Positions go out only while somebody is somewhere other than the
    // host's system; one empty list clears them when everyone is back.
    private void PublishPlayerPositions()
    {
        var now = Now;
        if (now < _nextPlayerPositionsAt) return;
        _nextPlayerPositionsAt = now + 1;
        CollectPlayerPositions(_playerPositions);
        var elsewhere = false;
        var here = _session.World.Galaxy.CurrentSystemId;
        foreach (var position in _playerPositions)
        {
            if (position.Journey || position.Interstellar || position.SystemId != here)
            {
                elsewhere = true;
                break;
            }
        }
        if (!elsewhere)
        {
            if (!_playerPositionsPublished) return;
            // Those still here are dropped from the list, so the clearing message is always empty
            // rather than a roster of players at home.
            _playerPositions.Clear();
        }
        _playerPositionsPublished = elsewhere;
        Broadcast(PlayerGalacticPosition.Encode(_playerPositions), null, null, null, null);
    }

    internal void CollectPlayerPositions(List<PlayerGalacticPosition> output)
    {
        output.Clear();
        // The host appears only on a non-dedicated server and only while the host world has a
        // vessel.
        if (!Dedicated && _session.World.Vessels.Count > 0
            && PlayerGalacticPosition.Of(HostPeerId, HostName, false, _session.World,
                _session.World.ActiveVesselId) is { } host)
            output.Add(host);
        for (var i = 0; i < _peers.Count; i++)
        {
            var peer = _peers[i];
            if (!peer.Joined || peer.Away || peer.InBuilder) continue;
            // A peer on their own journey reports from the journey world, flagged as travelling,
            // and goes no further.
            if (_bubbles.TryGetValue(peer.Id, out var bubble) && bubble.Journey?.World is { } journey)
            {
                if (PlayerGalacticPosition.Of(peer.Id, peer.Name, true, journey,
                    journey.ActiveVesselId) is { } travelling)
                    output.Add(travelling);
                continue;
            }
            // Spectators skip the ridden-journey case and report the home craft of whoever they
            // watch.
            if (peer.WatchingPeerId == null && RiddenBubble(peer)?.Journey?.World is { } ridden)
            {
                if (PlayerGalacticPosition.Of(peer.Id, peer.Name, true, ridden,
                    ridden.ActiveVesselId) is { } riding)
                    output.Add(riding);
                continue;
            }
            var vesselId = peer.WatchingPeerId == null
                ? peer.ActiveVesselId ?? ActiveVesselIdOf(peer.Id)
                : HomeCraftOf(peer);
            if (vesselId == null) continue;
            // The world is the craft's authority domain, else the peer's own bubble, else the
            // session world.
            var world = AuthorityRuntimeForVessel(vesselId)?.Encounter.State
                ?? (bubble != null ? bubble.World : _session.World);
            if (PlayerGalacticPosition.Of(peer.Id, peer.Name, false, world, vesselId) is { } position)
                output.Add(position);
        }
    }

    public string UsePower(string kind, string targetPeerId, string byPeerId, string byName,
        TeleportDestination? destination = null)
    {
        // This runs before every kind, copy_rocket included.
        if (ShieldsHost(targetPeerId, byPeerId)) return Loc.Wire("The host cannot be targeted.");
        if (kind == "copy_rocket")
            return targetPeerId == byPeerId
                ? Loc.Wire("That is already your rocket.")
                : CopyRocket(targetPeerId, byPeerId, byName);
        var id = ActiveVesselIdOf(targetPeerId);
        // With no craft, a journey explanation takes precedence over the generic no-craft wording.
        if (id == null) return JourneyAwayReason(targetPeerId, null) ?? NoCraftRefusal(targetPeerId);
        // A host who has taken the rocket is PLAY: no ledger power aimed at them. Tested
        // here throughout UsePower because a menu entry only SHOWS the host no menu; a scene
        // already open, a ledger received late, this same code for every caller.
        if (CarriesHostAgainst(id, byPeerId)) return HostAboardPowerRefusal;
        var away = JourneyAwayReason(targetPeerId, id);
        if (away != null) return away;
        // The world an effect acts on must be the one the occupant is flying RIGHT NOW. The
        // planet scene's world belongs to whoever rides there; a remote craft that crossed
        // into this bubble has no WorldState until some player lands, while the bubble that
        // simulates it is already live. Acting on the scene-seeded vessel of an occupied
        // system would be overwritten by the bubble a moment later, or run its onboard
        // systems from a standstill. The scene is still where the result is shown.
        var moves = MovesCraft(kind);
        var domain = AuthorityRuntimeForVessel(id);
        // Only moving powers may fall back to the bubble world, and only when that bubble is not
        // on a journey. Any other power on a craft with no authority domain ends at the "another
        // clock" refusal.
        var world = domain?.Encounter.State ?? (moves
            && _bubbleVessels.TryGetValue(id, out var owning) && owning.Journey == null
                ? owning.World : null);
        if (world == null) return Loc.Wire("That player's craft is on another clock.");
        // Earlier queued moves for this target are dropped before this one may be parked below, so
        // only the latest move waits for the scene.
        if (moves) SupersedeWaitingMoves(targetPeerId);
        // Any power that would move the craft opens a system if that is where the move
        // ends up: the vacuum scene a jump lands in is not live anywhere but here, so the
        // effect waits for the scene, and the BYER sees the scene and steers the craft the
        // way they aimed it. Effects do not reach a craft until Welcome, so doing this
        // first writes nothing to anyone.
        var opens = PowerOpensSystem(kind, world, destination);
        // When AwaitSystem parks the call, this returns null as accepted. The same arguments run
        // through UsePower again once the scene is live.
        if (opens != null && AwaitSystem(opens, PeerById(byPeerId), () => UsePower(
            kind, targetPeerId, byPeerId, byName, destination), null, targetPeerId, null))
            return null;
        // A craft deferred into a bubble catches up before a power is applied to it: an
        // effect applies to a synced craft and no other, and the player whose bubble owns
        // the craft only gets their own pose pushed back at a ledger boundary, so leaving
        // the victim behind would strand their view inside a bubble forever and, at the end
        // of this method, overwrite the effect with the stale previous state.
        if (moves && EnsureSynced(id, Loc.Wire("{0} brought you back in sync.", byName)))
        {
            // Syncing can hand the craft to a domain, so domain and world are read again. The
            // bubble world from above is no longer used after this.
            domain = AuthorityRuntimeForVessel(id);
            world = domain?.Encounter.State;
        }
        var vessel = world?.ById(id);
        // Every effect below needs an authority domain. The bubble-world fallback above only lets
        // the system and sync steps run; a craft still held only by a bubble is refused here.
        if (domain == null || world == null || vessel == null)
            return Loc.Wire("That player's craft is on another clock.");
        switch (kind)
        {
            case "fill_fuel":
                Mutate(domain, vessel, v => { VesselFuel.TopOffAllTanks(v); v.RebuildPhysics(); });
                Tell(targetPeerId, Loc.Wire("{0} filled your tanks.", byName));
                return null;
            case "drain_fuel":
                Mutate(domain, vessel, v => VesselFuel.Drain(v, double.MaxValue));
                Tell(targetPeerId, Loc.Wire("{0} stole all your fuel.", byName));
                return null;
            case "spin":
                Mutate(domain, vessel, v => v.State.AngularVelocity += (_powerRandom.Next(2) == 0 ? -1 : 1) * 6.0);
                Tell(targetPeerId, Loc.Wire("{0} put you through the spin cycle.", byName));
                return null;
            case "stage":
                var fired = false;
                // Mutate runs the edit straight away, so fired is already set when it is read
                // below.
                Mutate(domain, vessel, v => fired = PilotCommandResolver.FireNextStage(world, v));
                if (!fired) return Loc.Wire("Their craft has no stage left to fire.");
                Tell(targetPeerId, Loc.Wire("{0} fired your next stage.", byName));
                return null;
            case "solid":
                MakeSolid(id);
                Tell(targetPeerId, Loc.Wire("{0} switched off your safe zone.", byName));
                return null;
            case "paint":
                var blueprint = vessel.Blueprint;
                if (blueprint == null) return Loc.Wire("That craft cannot be painted.");
                var painted = RocketRepaint.Apply(blueprint, _powerRandom);
                // Nothing to paint: preset parts (the headlight) wear a fixed skin and do
                // not change, so a craft of preset parts has no colour to choose. Say so
                // rather than layering the ledger for an identical craft.
                if (ReferenceEquals(painted, blueprint))
                    return Loc.Wire("That craft has nothing to paint.");
                Mutate(domain, vessel, v => v.SetBlueprint(painted));
                Tell(targetPeerId, Loc.Wire("{0} repainted your rocket.", byName));
                return null;
            case "teleport_to":
                if (destination == null) return Loc.Wire("Pick where to send them.");
                // The next system's scene is live by now (the park above), so a move that
                // crosses systems happens outright. The notice travels with the move only
                // when it crosses systems; within a system it is told here.
                var otherSystem = SystemOfBody(destination.BodyId)
                    != world.Galaxy.CurrentSystemId;
                var teleport = PlaceAtDestination(domain, vessel, destination,
                    otherSystem ? Loc.Wire("{0} moved your craft.", byName) : null, byName, true);
                if (teleport != TeleportOutcome.Placed)
                    return TakeCrossSystemRefusal() ?? GameSession.TeleportRefusal(teleport);
                if (!otherSystem) Tell(targetPeerId, Loc.Wire("{0} moved your craft.", byName));
                return null;
            case "deep_space":
                var system = world.SolarSystem;
                var position = TeleportPlacement.DeepSpacePosition(system,
                    _powerRandom.NextDouble() * Math.PI * 2);
                Mutate(domain, vessel, v => TeleportPlacement.PlaceAt(world, v, system.Sun, position, Vec2D.Zero, v.State.Angle));
                Tell(targetPeerId, Loc.Wire("{0} flung you into deep space.", byName));
                return null;
            case "earth_core":
                // Dead center of the Earth. Craft held a system away are caught up first
                // (EnsureSynced above) so the drop is made on the authoritative craft.
                var earth = world.SolarSystem.TryById("earth");
                if (earth == null)
                {
                    // In Sol a missing Earth is final. Elsewhere the craft is moved to Sol's
                    // domain and placed there.
                    if (world.Galaxy.CurrentSystemId == "sol")
                        return Loc.Wire("This world has no Earth.");
                    // Earth is in another system: the craft is handed to Sol's domain and
                    // the drop is made there.
                    return !MoveCraftToDomain(domain, vessel, LiveSystemRuntime("sol"),
                        "sol", (sol, craft) =>
                    {
                        var core = sol.SolarSystem.TryById("earth");
                        if (core == null) return false;
                        TeleportPlacement.PlaceAt(sol, craft, core, new Vec2D(1, 0), Vec2D.Zero, 0);
                        return true;
                    }, Loc.Wire("{0} dropped you at the center of the Earth.", byName), byName)
                        ? TakeCrossSystemRefusal()
                        ?? Loc.Wire("That craft could not be moved to Earth.")
                        : null;
                }
                Mutate(domain, vessel, v => TeleportPlacement.PlaceAt(world, v, earth, new Vec2D(1, 0), Vec2D.Zero, 0));
                Tell(targetPeerId, Loc.Wire("{0} dropped you at the center of the Earth.", byName));
                return null;
            case "eva":
                return ForceEva(domain, world, vessel, targetPeerId, byName);
            case "castaway":
                return Castaway(domain, world, vessel, targetPeerId, byName);
            case "strike":
                return CallStrike(id, targetPeerId, byName);
            default:
                return Loc.Wire("That power is not available.");
        }
    }

    /// <summary>
    /// The refusal when the target rides no craft of their own. Shaped around whose craft
    /// they are riding and whether it is on a journey, because those are the options the
    /// caller has.
    /// </summary>
    private string NoCraftRefusal(string targetPeerId)
    {
        var name = NameOf(targetPeerId);
        var peer = PeerById(targetPeerId);
        var craft = peer == null ? null : RiddenCraftOf(peer) ?? peer.ActiveVesselId;
        // The property overrides the lease on purpose: a spectator's ledger slot can hold
        // another player's lease on the craft the spectator holds this property for, and
        // "riding" must not read that lease and contradict the next clause about taking.
        var rides = peer is { RidingJourneyOf: not null, WatchingPeerId: null }
            ? peer.RidingJourneyOf
            : craft == null ? null : LeaseOwner(craft);
        // A ride resolving to the target themself counts as having no craft.
        if (rides == null || rides == targetPeerId)
            return Loc.Wire("{0} has no craft in the world.", name);
        var rider = NameOf(rides!);
        // Only a rider whose craft is not away on a journey can be pointed at its owner.
        return peer!.RidingJourneyOf == null
            && JourneyAwayReason(rides!, craft) == null
            ? Loc.Wire("{0} is riding {1}'s craft. Use it on {1} instead.", name, rider)
            : Loc.Wire("{0} is riding {1}'s craft, which is on a journey. "
                + "Try again after {1} arrives and SYNCs.", name, rider);
    }

    /// <summary>
    /// Acts on the targeted player's own craft. Frozen pins it until released; Summon brings
    /// it to the host's craft, wherever it is; Meteor drops a rock on it; Blow Up works
    /// through the same severance the player's own systems use.
    /// </summary>
    public string UseCraftPower(string kind, string targetPeerId, string toVesselId,
        string byName, string? byPeerId = null)
    {
        var name = NameOf(targetPeerId);
        // Leased first now that leases outlive departures: the scene property names the
        // vessel the peer ACTIVELY flies, which is null once the craft left on its own.
        var id = ActiveVesselIdOf(targetPeerId) ??
            (kind == "summon" && PeerById(targetPeerId) is { RidingJourneyOf: null } riding
                ? RiddenCraftOf(riding) : null);
        if (id == null) return JourneyAwayReason(targetPeerId, null) ?? NoCraftRefusal(targetPeerId);
        // The host-aboard check applies only when the caller is named. Calls without byPeerId skip
        // it.
        if (byPeerId != null && CarriesHostAgainst(id, byPeerId)) return HostAboardPowerRefusal;
        // Journeys first here too, and ahead of summon's own target check: without it the
        // vessel read above is the craft the peer left home, and summon passed every check
        // and brought it straight out of the journey that was carrying it.
        var away = JourneyAwayReason(targetPeerId, id);
        if (away != null) return away;
        // Summon needs a craft to pull to, checked only after the journey test above.
        if (kind == "summon" && toVesselId == null) return NoCraftToPullToRefusal;
        switch (kind)
        {
            case "freeze":
            case "unfreeze":
                var freeze = kind == "freeze";
                if (!SetFrozen(id, freeze, byName))
                {
                    // SetFrozen failed. The craft's current flag is read again to tell "already in
                    // that state" apart from a real failure.
                    var current = (AuthorityRuntimeForVessel(id)?.Encounter.State ?? _session.World).ById(id);
                    if (current != null && current.FrozenByHost == freeze)
                        return Loc.Wire(freeze ? "{0} is already frozen." : "{0} is not frozen.", name);
                    return Loc.Wire(freeze
                        ? "{0}'s craft could not be frozen." : "{0}'s craft could not be released.", name);
                }
                return null;
            case "meteor":
                return DropMeteor(id, byName) != null ? null
                    : Loc.Wire("No meteor could be dropped on {0}'s craft.", name);
            case "blowup":
                return BlowUp(id, byName) ? null : Loc.Wire("There is nothing to blow up on that craft.");
            case "summon":
            {
                if (toVesselId == id) return Loc.Wire("{0} is already aboard your craft.", name);
                if (IsJourneyVessel(toVesselId)) return SummonDuringJourneyRefusal;
                // A refusal the teleport could itself give is shown verbatim; anything else
                // (a craft gone between the menu and the click) falls back to the one line.
                return Teleport(id, toVesselId, byName) ? null
                    : TakeCrossSystemRefusal() ?? Loc.Wire("{0} could not be brought over to you.", name);
            }
            default:
                return Loc.Wire("That power is not available.");
        }
    }

    internal static string HostAboardPowerRefusal => Loc.Wire("The host is aboard that craft.");

    // "Ownership" is three different things here: a lease, a ride, and a crew seat or part
    // somebody occupies. The host driving a bubble holds no craft lease of their own, so
    // checking the lease alone let every one of these powers be turned on the host's craft.
    private bool CarriesHostAgainst(string vesselId, string byPeerId)
    {
        // The hosting player is never refused by this check.
        if (IsHostingPlayer(byPeerId)) return false;
        var vessel = (AuthorityRuntimeForVessel(vesselId)?.Encounter.State ?? _session.World).ById(vesselId);
        // On a dedicated server there is no host player, and only joined local owners are checked.
        if (!Dedicated && Carries(vesselId, vessel, HostPeerId)) return true;
        for (var i = 0; i < _peers.Count; i++)
            if (_peers[i].Joined && IsLocalOwner(_peers[i])
                && Carries(vesselId, vessel, _peers[i].Id)) return true;
        return false;
    }

    // The peer's craft, any way one reads: a lease, a ridden craft, a crew seat, or a part
    // somebody occupies. Ridden matters beyond crew seats: forcing the host off their own
    // craft is the same PLAY. Contested-aware because of the ferry.
    private bool Carries(string vesselId, Vessel? vessel, string peerId)
    {
        // The lease is tested before the vessel null check, so a lease counts even when the craft
        // cannot be found.
        if (LeaseOwner(vesselId) == peerId) return true;
        if (vessel == null) return false;
        if (RidesAboard(vessel, peerId)) return true;
        if (vessel.State.Astronaut is { } mobile && CrewOwner(mobile.CrewMemberId) == peerId) return true;
        if (vessel.Blueprint is not { } blueprint) return false;
        var contested = ContestedPartKeys(vessel);
        foreach (var part in blueprint.Parts)
            if (TryOwnerOfPart(vessel, part.InstanceId, contested, out var owner) && owner == peerId)
                return true;
        return false;
    }

    /// <summary>
    /// The edit runs first. Rails are then cleared and the craft woken, so the simulation continues
    /// from the edited state instead of a stored path or a sleeping pose. Membership is committed
    /// before pilots follow it.
    /// </summary>
    private void Mutate(AuthorityDomainRuntime runtime, Vessel vessel, Action<Vessel> edit)
    {
        edit(vessel);
        vessel.Rails = null;
        vessel.Sleeping = false;
        CommitExternalMembership(runtime);
        FollowAuthorityPilots();
    }

    private static bool MovesCraft(string kind) =>
        kind is "teleport_to" or "deep_space"
            or "earth_core" or "castaway";

    /// <summary>
    /// Yields a system only when the move lands outside the world's current system; a move inside
    /// it needs no wait.
    /// </summary>
    private static string? PowerOpensSystem(string kind, WorldState world,
        TeleportDestination? destination) => kind switch
    {
        "teleport_to" when destination != null => SystemOfBody(destination.BodyId),
        "earth_core" when world.SolarSystem.TryById("earth") == null => "sol",
        _ => null
    } is { } system && system != world.Galaxy.CurrentSystemId ? system : null;

    // A power acts on the craft; the TELLING goes to whoever is at it. The host is its own
    // notice paper.
    private void Tell(string peerId, string text)
    {
        // A peer no longer present gets no notice, and no error.
        if (peerId == HostPeerId) { NotifyHost(text); return; }
        if (PeerById(peerId) is { } peer) Notify(peer, text);
    }

    // The throw-a-player-out power: step one eligible occupant out the hatch and hand them
    // the craft they left, or refuse with the same "nobody could step out" a blocked hatch
    // gets.
    private string ForceEva(AuthorityDomainRuntime runtime, WorldState world, Vessel vessel,
        string targetPeerId, string byName)
    {
        // Seats are seeded first so a craft with crew not yet placed still has crew lists to read.
        CrewSeats.SeedIfNeeded(vessel, world);
        foreach (var (part, crew) in vessel.State.CrewByPart)
        {
            if (crew.Count == 0) continue;
            var remembered = world.ActiveVesselId;
            // Only the first crew member of each part is tried. A refused exit moves on to the
            // next part.
            var released = EvaResolver.Exit(world, vessel, part, crew[0].Id);
            if (released == null) continue;
            // The exit moved the peer's active property to the craft they just left; put it
            // back BEFORE HandOver, which is what moves it to the crosser. Otherwise, with a
            // surviving guest still aboard (no bubble poses the property), the pressed peer
            // would read as still flying their old craft: a second power then acts on it in
            // place, ResetAfterExternalMutation wipes this state, and LeaseOwner stays on the
            // released part, which BubbleConsent hands to the pilot a moment later: two
            // missions on one vessel.
            world.ActiveVesselId = remembered;
            runtime.Encounter.ResetAfterExternalMutation();
            HandOver(runtime, world, released, targetPeerId);
            FollowAuthorityPilots();
            Tell(targetPeerId, Loc.Wire("{0} pushed {1} out of the hatch.", byName, released.Name));
            // Null reports success, as with the other powers.
            return null!;
        }
        return Loc.Wire("Nobody aboard could step out (no crew, no power, or a blocked hatch).");
    }
}
