using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using GarleZa.Core;
using GarleZa.Core.Codec;
using GarleZa.Core.Sim;
using GarleZa.Net.Authority;
using GarleZa.Net.Transport;

namespace GarleZa.Net;

public sealed partial class SessionHost
{
	/// <summary>
	/// Order matters: every step before FlushPeerBatches queues traffic for this tick, and the
	/// flush runs last so all of it leaves in the same batch.
	/// </summary>
	public void AfterTick()
	{
		using (HostProfile.Measure("After.PruneControl"))
			PruneControlRequests();
		using (HostProfile.Measure("After.ExpireDebris"))
			ExpireDebris();
		using (HostProfile.Measure("After.PadClutter"))
			SweepPadClutter();
		using (HostProfile.Measure("After.ForwardInputs"))
			ForwardPilotInputs();
		using (HostProfile.Measure("After.PublishAuthority"))
			PublishAuthority();
		using (HostProfile.Measure("After.ProgramLogs"))
			PublishProgramLogs();
		using (HostProfile.Measure("After.LogFollowers"))
			FlushLogFollowers();
		using (HostProfile.Measure("After.Strikes"))
			AdvanceStrikes();
		using (HostProfile.Measure("After.LateEffects"))
			PublishLateEffects();
		using (HostProfile.Measure("After.FlushBatches"))
			FlushPeerBatches();
	}

	/// <summary>Out to the wire once the tick's worth of traffic is in hand. Peers only: a co-host
	/// is this process.</summary>
	private void FlushPeerBatches()
	{
		foreach (Peer peer in _peers)
			if (peer.Link is BatchingLink batched)
				batched.FlushDue(Now, false);
	}

	/// <summary>
	/// With nobody connected or synchronizing, this only keeps the hull table current and marks
	/// provenance dirty. Nothing is broadcast, and stale entries are dropped silently. Once peers
	/// exist, new or changed hulls are announced and vanished ones produce vessel_removed.
	/// </summary>
	private void PublishHostTopology(WorldState world)
	{
		if (ConnectedPeerCount == 0 && !AnyPeerSynchronizing())
		{
			// A dedicated domain can absorb or split before the first pilot lands.
			// Any one live world has already been proven safe inside the shared
			// close-subsystem transaction; diverged worlds must not compare.
			_scratchIds.Clear();
			foreach (string id in _publishedHulls.Keys)
				if (AuthorityRuntimeForVessel(id) == null && !IsBubbleVessel(id))
					_scratchIds.Add(id);
			foreach (string id in _scratchIds)
			{
				_publishedHulls.Remove(id);
				_publishedHullWorlds.Remove(id);
			}
			foreach (Vessel vessel in world.Vessels)
			{
				if (vessel.Remote) continue;
				if (_publishedHulls.TryGetValue(vessel.Id, out VesselWire.HullKey known)
					&& known.Matches(vessel))
				{
					// A known, unchanged hull that has moved to another world has only its
					// recorded world updated, without marking provenance dirty.
					if (!_publishedHullWorlds.TryGetValue(vessel.Id, out WorldState recorded)
						|| recorded != world)
						_publishedHullWorlds[vessel.Id] = world;
				}
				else
				{
					_provenanceDirty = true;
					_publishedHulls[vessel.Id] = new VesselWire.HullKey(vessel);
					_publishedHullWorlds[vessel.Id] = world;
				}
			}
			return;
		}
		int localHulls = 0;
		foreach (Vessel vessel in world.Vessels)
		{
			if (vessel.Remote) continue;
			localHulls++;
			if (_publishedHulls.TryGetValue(vessel.Id, out VesselWire.HullKey known)
				&& known.Matches(vessel)) continue;
			_publishedHulls[vessel.Id] = new VesselWire.HullKey(vessel);
			_publishedHullWorlds[vessel.Id] = world;
			_provenanceDirty = true;
			// Unleased hulls wait for PublishChangedHostHulls to settle an owner. Leased ones are
			// announced at once with their lease.
			if (LeaseOwner(vessel.Id) == null)
				_changedHostHulls.Add(vessel);
			else
				BroadcastVesselAdded(vessel, true, world);
		}
		if (_changedHostHulls.Count > 0)
			PublishChangedHostHulls(world);
		// Only the published entries this world's local hulls cannot account for need a check.
		// When the table holds no more entries than this world has local hulls, the scan for
		// vanished hulls is skipped.
		if (_publishedHulls.Count <= localHulls) return;
		_scratchIds.Clear();
		foreach (string id in _publishedHulls.Keys)
			if (AuthorityRuntimeForVessel(id) == null && !IsBubbleVessel(id))
				_scratchIds.Add(id);
		foreach (string id in _scratchIds)
		{
			_publishedHulls.Remove(id);
			// The lease goes quietly because the vessel_removed below already tells every peer the
			// vessel is gone.
			if (_leases.ContainsKey(id)) ReleaseLease(id, false);
			var removed = NetProtocol.Message("vessel_removed");
			removed["id"] = id;
			// The one death that is not a death. Someone docked this vessel and it is gone from
			// the world list; the guest client still holds it and would sit there holding a ghost
			// for everyone. They cannot tell why it left.
			string into = DockedInto(world, id);
			if (into != null) { removed["into"] = into; removed["dock"] = true; }
			Broadcast(removed, null, id);
		}
	}

	/// <summary>Who absorbed this vessel. It moves between worlds here and there, so its current
	/// world's event list may not be holding a record of it.</summary>
	private string DockedInto(WorldState world, string absorbedId)
	{
		// This world's events are searched first, then every other authority domain's, with the
		// first match winning.
		string here = DockedInto(world.SimEvents, absorbedId);
		if (here != null) return here;
		for (int i = 0; i < _authorityDomains.Count; i++)
		{
			WorldState domain = _authorityDomains[i].Encounter.State;
			if (ReferenceEquals(domain, world)) continue;
			string there = DockedInto(domain.SimEvents, absorbedId);
			if (there != null) return there;
		}
		return null;
	}

	private static string DockedInto(List<SimEvent> events, string absorbedId)
	{
		for (int i = 0; i < events.Count; i++)
			if (events[i] is DockedEvent d && d.GuestVesselId == absorbedId) return d.HostVesselId;
		return null;
	}

	private void PublishEffects(WorldState world)
	{
		if (ConnectedPeerCount == 0) return;
		var events = world.SimEvents;
		for (int i = 0; i < events.Count; i++) PublishEffect(events[i], world);
	}

	private void PublishEffect(SimEvent ev, WorldState world)
	{
		if (ConnectedPeerCount == 0) return;
		// Fidelity has already corrected the destroyed vessel while preserving
		// the peer lease. In particular, a remote path may have moved the
		// effect to its parent world; relying on the current event-list world
		// would lose the contract its categories provide.
		if (ev is VesselShatteredEvent { Replicated: true } or PartsCrushedEvent { Replicated: true }
			or NukeDetonatedEvent { Replicated: true }
			or DigCarvedEvent { Replicated: true }
			or TerrainRestoredEvent { Replicated: true }) return;
		// Shattered and signal-lost craft are recorded as destroyed even when the effect has no
		// wire encoding.
		if (ev is VesselShatteredEvent death) _destroyedCraft.Add(death.OriginVesselId);
		else if (ev is VesselSignalLostEvent lost) _destroyedCraft.Add(lost.VesselId);
		var msg = VesselWire.EncodeFx(ev);
		if (msg != null) Broadcast(msg, world: world);
	}

	private void PublishChangedHostHulls(WorldState world)
	{
		for (int i = 0; i < _changedHostHulls.Count; i++)
		{
			Vessel previous = _changedHostHulls[i];
			// A queued vessel that has left this world since it was queued is skipped.
			if (world.ById(previous.Id) == null) continue;
			string owner = OwnerByProvenance(previous, HostPeerId);
			// A vessel built under a name is that pilot's not the host's., EXCEPT the one still at the
			// controls and the one that has just come away from us: the old rule left the host's name be on
			// both for an instant, and a client that absorbed the removal in the moment between the two
			// packets took the remote vessel for free air.
			if (owner == HostPeerId || previous.Remote
				|| IsAtTheControls(previous.Id) || world.ActiveVesselId == previous.Id
				|| ForeignOwnerKey(previous, PlayerKey(owner)) != null
				|| UndockedThisTick(world, previous.Id)
					&& !VesselKindPolicy.HasCrewAboard(previous) && HoldsDockClaimOf(previous, PlayerKey(owner)))
			{
				TagUntaggedParts(previous, HostPeerId);
				TagUntaggedCrew(previous, HostPeerId);
				BroadcastVesselAdded(previous, false, world);
				continue;
			}
			TagUntaggedCrew(previous, owner);
			// Crew is tagged and the lease granted before the vessel_added and lease_changed go
			// out, so both messages carry the new owner.
			GrantLease(previous, owner);
			BroadcastVesselAdded(previous, false, world);
			var e = NetProtocol.Message("lease_changed");
			e["vessel"] = previous.Id;
			e["owner"] = owner;
			Broadcast(e);
		}
		// Entries are consumed even when skipped, so a vessel missing from this world is not
		// retried next tick unless its hull changes again.
		_changedHostHulls.Clear();
	}

	/// <summary>A craft that has just taken another's part claims, and is NOT necessarily the original maker of
	/// that part -- the vessel path asserts the whole craft is the assimilator's, who has never heard of them and so
	/// tagged nothing, which left the vessel ownerless for a tick and handed it to the host (2026-06-14, seq 7317).</summary>
	private static bool HoldsDockClaimOf(Vessel vessel, string key)
	{
		foreach (string owner in vessel.State.ControlClaimByPart.Values) if (owner == key) return true;
		return false;
	}

	private static bool UndockedThisTick(WorldState world, string vesselId)
	{
		var events = world.SimEvents;
		for (int i = 0; i < events.Count; i++)
			if (events[i] is UndockedEvent u && (u.SourceVesselId == vesselId || u.FreedVesselId == vesselId)) return true;
		return false;
	}

	private bool IsAtTheControls(string vesselId)
	{
		AuthorityDomainRuntime domain = AuthorityRuntimeForVessel(vesselId);
		if (domain == null) return false;
		IReadOnlyList<EncounterPilot> pilots = domain.Encounter.Pilots;
		for (int i = 0; i < pilots.Count; i++)
			if (pilots[i].HasControl && pilots[i].VesselId == vesselId) return true;
		return false;
	}

	/// <summary>
	/// Rounds to whole seconds, then to the nearest minute: 89 s gives "1m", 90 s gives "2m", 3599
	/// s gives "1h 00m", and 100000 s gives "1.2 days". A negative input falls through as seconds,
	/// e.g. "-5s".
	/// </summary>
	public static string FormatTimeGap(double seconds)
	{
		var whole = (long)Math.Round(seconds);
		if (whole < 60) return whole + "s";
		long minutes = (whole + 30) / 60;
		if (minutes < 60) return minutes + "m";
		if (minutes < 60 * 24) return (minutes / 60) + "h " + (minutes % 60).ToString("00") + "m";
		return (seconds / 86400.0).ToString("0.0") + " days";
	}

	/// <summary>The one pilot a craft answers to, by the same rule WatchSummary counts
	/// hulls. Null when she has dropped or launched another; the panel then announces
	/// a fleet she no longer speaks for.</summary>
	public Peer PilotOf(string vesselId)
	{
		// Null unless the lease holder is a joined peer currently flying this very craft.
		string id = LeaseOwner(vesselId);
		if (id == null) return null;
		Peer peer = PeerById(id);
		return peer != null && peer.Joined && peer.ActiveVesselId == vesselId ? peer : null;
	}

	public double PeerRttSeconds(string peerId)
	{
		Peer peer = PeerById(peerId);
		// NaN means no pong has arrived yet. It does not mean zero lag.
		return peer == null || !peer.HasRtt ? double.NaN : peer.RttSeconds;
	}

	/// <summary>
	/// HashCode is seeded per process, so these signatures compare only within one run. A roster
	/// field that should trigger a resend when it changes must be added here as well as to
	/// ClockMessage.
	/// </summary>
	internal long ClockListSignature()
	{
		var signature = new HashCode();
		foreach (Peer peer in _peers)
		{
			// Lag is measured continuously, and a value rounding past two decimals
			// otherwise rebroadcast the whole roster at ~25Hz with nothing else
			// changed (measured: 97KB/s at zero gameplay events).
			if (!peer.Joined) continue;
			signature.Add(peer.Id);
			signature.Add(peer.Name);
			signature.Add(peer.CoHost);
			signature.Add(peer.Away);
			signature.Add(IsLocalOwner(peer));
			signature.Add(peer.ActiveVesselId);
			signature.Add(peer.WatchingPeerId);
			signature.Add(peer.WatchReturnVesselId);
			signature.Add(peer.InSystemWatchHome);
			signature.Add(peer.InSystemWatching);
			signature.Add(peer.InBuilder);
			if (_bubbles.TryGetValue(peer.Id, out Bubble bubble))
			{
				signature.Add(bubble.Clock);
				signature.Add(bubble.Rate);
			}
			else signature.Add(-1);
		}
		return signature.ToHashCode();
	}

	private JsonObject ClockMessage(string recipientPeerId, bool withList = true)
	{
		// Sim time and domain come from the recipient's own authority domain, not the host's.
		AuthorityDomainRuntime domain = AuthorityRuntimeForPeer(recipientPeerId);
		WorldState world = domain.Encounter.State;
		var clock = NetProtocol.Message("clock");
		clock["sim"] = world.SimTime;
		clock["domain"] = domain.Domain.Id;
		clock["ping"] = RealTime();
		if (ClockSkips > 0) clock["skips"] = ClockSkips;   // diagnostic: ticks the server author refused to wait for
		clock["ha"] = Dedicated ? null : _session.World.ActiveVesselId;
		if (!Dedicated && _session.IsSpectating && !_session.SpectatingAcrossSystems)
		{
			clock["hw"] = true;
			clock["hh"] = _session.SpectateReturnVesselId;
		}
		clock["dedicated"] = Dedicated;
		clock["hb"] = _session.InBuilder;
		// Without the list, only the clock header is sent, with no bubble times or roster.
		if (!withList) return clock;

		var bubbles = new JsonArray();
		foreach (Peer peer in _peers)
		{
			if (!peer.Joined) continue;
			var bubble = new JsonObject { ["id"] = peer.Id };
			if (_bubbles.TryGetValue(peer.Id, out Bubble b))
			{
				bubble["clock"] = b.Clock;
				bubble["bt"] = b.BubbleTime;
				bubble["rate"] = b.Rate;
			}
			if (peer.ActiveVesselId != null) bubble["v"] = peer.ActiveVesselId;
			string home = OwnCraftOf(peer);
			if (home != null && home != peer.ActiveVesselId) bubble["home"] = home;
			if (IsWatching(peer)) bubble["watch"] = true;
			bubble["building"] = peer.InBuilder;    // here but not in the world: the ledger renders it that way
			if (peer.HasRtt) bubble["rtt"] = Math.Round(peer.RttSeconds, 3);
			bubbles.Add(bubble);
		}
		clock["pt"] = bubbles;

		var peers = new JsonArray();
		foreach (Peer peer in _peers)
		{
			if (!peer.Joined) continue;
			var item = new JsonObject
			{
				["id"] = peer.Id, ["name"] = peer.Name,
				["cohost"] = peer.CoHost, ["away"] = peer.Away,
				["key"] = PlayerKey(peer.Id),
			};
			if (IsLocalOwner(peer)) item["hosting"] = true;
			AotJson.Add(peers, item);
		}
		clock["peers"] = peers;
		return clock;
	}

	/// <summary>A freshly admitted session refreshes while delta memory shrinks. A stale pull after
	/// completion must refresh the world first, so its reply rides the original stream.</summary>
	private static bool ClockExchangeOnRoute(Peer peer)
	{
		// On-route replies need a native packet route, no environment refresh yet, and a session
		// that can play.
		return peer.PacketRouteNative && peer.EnvironmentRefreshGeneration == 0
			&& peer.PacketSession?.CanPlay == true;
	}

	private void SendClockReply(Peer peer, JsonObject reply)
	{
		// The pilot's side of the ongoing exchange rides the application datagram its
		// request arrived in, so neither direction answers on a wait wheel's clock
		// while a fast UDP loss recovery is simultaneously blocked. The initial
		// admission exchange stays off-route, while a handle remains live: its ack may
		// still be the packet that revokes that handle.
		if (_handlingRouted && ClockExchangeOnRoute(peer))
			SendOnRoute(peer, reply);
		else peer.Link.Send(reply.ToJsonString());
	}

	/// <summary>A control reply at a datagram's own destination, so a caller holding
	/// the socket's read turn never touches the wire (PacketSession.SerializeOnly).
	/// The batcher keeps the ordering an echo might otherwise carry, and the route
	/// must be current enough for the lane to use: a reply broken by one prepend is
	/// unguaranteed and would be dropped after queueing, falling back to that same
	/// prepend -- which is exactly what an answer caught in a handover must do.</summary>
	internal void SendOnRoute(Peer peer, JsonObject message)
	{
		// When the control lane refuses the message, it goes straight down the link instead. When
		// it accepts, it is pumped now and counted as an on-route exchange.
		if (!peer.PacketMessages.TryQueue(PacketLane.Control, message))
			peer.Link.Send(message.ToJsonString());
		else
		{
			// At the wall, not at the caller's tick edge: a tick is 33 ms and a
			// handling reads no timer of its own, so a sweep held across one burst
			// its datagrams at once and a second packets later -- a 441 ms one-way
			// spike just after the port-0 audit, which logged it (2026-12-14).
			peer.PacketMessages.Pump(peer.PacketSession);
			peer.ClockExchangesOnRoute++;
		}
	}

	public double ClockOffsetOf(string peerId)
	{
		return PeerById(peerId)?.Clock.Offset ?? double.NaN;
	}

	private void PublishAuthorityWorldItems()
	{
		// A spectated system needs drops, ropes, and thrown rocks exactly as much as
		// the active solar system -- each republish is signature-compared, so an
		// idle system costs a comparison rather than a datagram.
		for (int i = 0; i < _authorityDomains.Count; i++)
			PublishWorldItems(_authorityDomains[i].Encounter.State);
	}

	private void PublishWorldItems(WorldState world)
	{
		if (!_environmentPublications.TryGetValue(world, out EnvironmentPublication publication))
			_environmentPublications.Add(world, publication = new EnvironmentPublication());
		// With no one listening, every signature is reset and the thrown set emptied. The first
		// peer to connect then receives the full item, rope, survey, stock and owner state and
		// every thrown rock in flight.
		if (ConnectedPeerCount == 0)
		{
			publication.Items = long.MinValue;
			publication.Ropes = long.MinValue;
			publication.Survey = long.MinValue;
			publication.ColonyStocks = long.MinValue;
			publication.ColonyStocksSentAt = double.NegativeInfinity;
			publication.Owners = 0L;
			publication.OwnersShape = long.MinValue;
			publication.Thrown.Clear();
			return;
		}
		long itemSignature = VesselWire.ItemsSignature(world);
		long ropeSignature = VesselWire.RopesSignature(world);
		long surveySignature = VesselWire.SurveySignature(world);
		long stockSignature = VesselWire.ColonyStockSignature(world);
		// Stock changes go out at most every 0.5 s of Now, except the first send after a reset. A
		// change at 10.2 s after a send at 10.0 s waits until 10.5 s or later.
		bool stocks = stockSignature != publication.ColonyStocks
			&& (publication.ColonyStocks == long.MinValue
				|| Now - publication.ColonyStocksSentAt >= 0.5);
		JsonObject changedOwners = ChangedColonyOwners(world, publication);
		// The placement count deliberately does not join this predicate: the full
		// item snapshot can be close to the UDP ceiling in a harvested colony, and a
		// correct placement correction that rides a snapshot sent because an
		// unrelated drop moved would then fail to encode outside the simulation.
		bool items = itemSignature != publication.Items;
		if (items || ropeSignature != publication.Ropes
			|| surveySignature != publication.Survey || stocks || changedOwners != null)
		{
			// A rope-only tick used to resend every abandoned drop inventory and
			// harvest carry. A survey-only tick used to resend all ropes, durable
			// placements, and stockpiles. The compatibility default below keeps
			// older fixtures meaning "absent unless named" (SurveyWireState.Absent);
			// absent and present replicate independently. Decode merges absent
			// parts and applies them in one publication token.
			JsonObject message = VesselWire.EncodeWorldItems(world, items, ropeSignature != publication.Ropes,
							surveySignature != publication.Survey, changedOwners, stocks);
			Broadcast(message, world: world);
			// Signatures advance only after a broadcast, so a part that did not ship is resent on
			// its next change.
			publication.Items = itemSignature;
			publication.Ropes = ropeSignature;
			publication.Survey = surveySignature;
			if (stocks)
			{
				publication.ColonyStocks = stockSignature;
				publication.ColonyStocksSentAt = Now;
			}
		}
		publication.Scratch.Clear();
		CollectThrown(world, publication);
		// else a thrown rock that never landed, was recovered, or scattered leaves forever
		if (publication.Thrown.Count > publication.Scratch.Count)
			publication.Thrown.RemoveWhere(id => !publication.Scratch.Contains(id));
	}

	private JsonObject ChangedColonyOwners(WorldState world, EnvironmentPublication publication)
	{
		long shape = VesselWire.ColonyOwnersShape(world, PartOwners);
		if (shape == publication.OwnersShape)
		{
			// An unchanged shape re-encodes owners only every ColonyOwnersRecheckTicks ticks. A
			// null return means there is nothing new to send.
			if (++publication.OwnersAge < ColonyOwnersRecheckTicks) return null;
		}
		publication.OwnersShape = shape;
		publication.OwnersAge = 0;
		var changed = VesselWire.EncodeColonyOwners(world, PartOwners);
		long signature = VesselWire.ColonyOwnersSignature(changed);
		if (signature == publication.Owners) return null;
		publication.Owners = signature;
		return changed;
	}

	private void CollectThrown(WorldState world, EnvironmentPublication publication)
	{
		for (int i = 0; i < world.ThrownRocks.Count; i++)
		{
			ThrownRock rock = world.ThrownRocks[i];
			string id = rock.Sample.Id;
			publication.Scratch.Add(id);
			// Each rock is broadcast once, on the first tick its id appears.
			if (publication.Thrown.Add(id))
				Broadcast(VesselWire.EncodeThrownRock(in rock), world: world);
		}
	}

	public void MakeSolid(string vesselId)
	{
		// Falls back to the session's world when no authority domain holds the vessel.
		WorldState world = AuthorityRuntimeForVessel(vesselId)?.Encounter.State ?? _session.World;
		_session.SafeZones.Release(world, vesselId);
		BroadcastSolid(vesselId);
	}

	private void BroadcastSolid(string vesselId)
	{
		var solid = NetProtocol.Message("solid");
		solid["vessel"] = vesselId;
		Broadcast(solid);
	}

	private void BroadcastInheritedSolid()
	{
		while (_session.SafeZones.TakeInherited(out string vesselId)) BroadcastSolid(vesselId);
	}

	private static bool AnyAnchor(Vessel other) => true;

	private void HandleVesselOperation(Peer peer, JsonObject message)
	{
		var result = NetProtocol.Message("vessel_operation_result");
		result["req"] = NetProtocol.Str(message, "req");
		string operation = NetProtocol.Str(message, "operation");
		result["operation"] = operation;
		string vesselId = NetProtocol.Str(message, "vessel");
		result["vessel"] = vesselId;
		if (InBubble(peer.Id))
		{
			// A peer inside a bubble is refused before any lookup. Every path replies on the
			// control lane with the request id echoed.
			result["error"] = OutOfSyncRefusal;
			SendPeerMessage(peer, result, PacketLane.Control);
			return;
		}
		if (operation.StartsWith("fleet-", StringComparison.Ordinal))
		{
			// The operation name without its "fleet-" prefix goes to the recovered-craft handler.
			string fleetError = HandleRecoveredCraftOperation(peer, message,
				operation.Substring(6), vesselId);
			if (fleetError != null) result["error"] = fleetError;
			SendPeerMessage(peer, result, PacketLane.Control);
			return;
		}
		// Deleted on the host, alive on your screen: you would have clicked a live
		// outline, and the refusal below would tell you only that she is "no longer
		// there" -- from a game whose every fault reports as a wait. Make it current
		// before refusing, and let the next broadcast carry the removal. The host's own
		// pilot is the server's person at the controls, not this peer's.
		if (peer.CoHost && LeaseOwner(vesselId) != peer.Id)
			EnsureSynced(vesselId, Loc.Wire("{0} removed your craft.", peer.Name));
		Vessel vessel = AuthorityRuntimeForVessel(vesselId)?.Encounter.State.ById(vesselId);
		string error = vessel == null
			? Loc.Wire("That craft is no longer there.", Array.Empty<object>())
			: PerformVesselOperation(peer, vessel, operation);
		if (error != null) result["error"] = error;
		SendPeerMessage(peer, result, PacketLane.Control);
	}

	private string PerformVesselOperation(Peer peer, Vessel vessel, string operation)
	{
		if (operation != "delete" && operation != "rebuild" && operation != "recover")
			return Loc.Wire("Unknown craft operation.", Array.Empty<object>());
		// Only the lease holder may act on a craft. The one exception is a co-host deleting it.
		if (LeaseOwner(vessel.Id) != peer.Id
			&& (operation != "delete" || !peer.CoHost))
			return GameSession.OnlyYourOwnCraft;
		// The atmosphere pilot is driven at every control's hardware --
		// internal controls included (the 2026-07-20 retarget rewrite) -- so
		// her own craft is spared deletion until the hand-back empties that.
		string handedControl = _authorityPilots.TryGetValue(peer.Id, out PilotAuthorityBinding binding)
			? binding.Pilot.VesselId : peer.ActiveVesselId;
		// A co-host delete skips the active-craft check and the crew-aboard check below.
		bool verifiedModerator = operation == "delete" && peer.CoHost;
		if (operation == "delete" && !verifiedModerator
			&& handedControl == vessel.Id)
			return Loc.Wire("Switch to another craft first.", Array.Empty<object>());
		WorldState vesselWorld = AuthorityRuntimeForVessel(vessel.Id)?.Encounter.State ?? _session.World;
		if (operation == "recover" && HasPartsOfAnotherKey(vessel, PlayerKey(peer.Id)))
			return Loc.Wire("Recover each player's hardware separately before storing it.", Array.Empty<object>());
		if (operation == "recover"
			&& !RecoveryAssessment.CanRecover(vesselWorld, vessel, LaunchBodyOf(peer.Id), PlayerKey(peer.Id)))
			return Loc.Wire("That craft cannot be recovered where it is.", Array.Empty<object>());
		if (!verifiedModerator)
		{
			string crew = OtherPlayersCrewAboard(vessel, peer.Id);
			if (crew != null)
				return Loc.Wire("{0}'s crew is aboard.", NameOf(crew));
		}
		if (operation == "rebuild") { if (RebuildRefusal(vessel, peer.Id) is string refusal) return refusal; }
		// Service sequences are shared both before and after the recovery.
		if (operation == "recover") ShareRecoveredServiceSequences();
		// Recovery must enter storage before RemoveVessel runs. A refusal here returns early and
		// leaves the craft in the world.
		if (operation == "recover" && !vesselWorld.TryRecoverCraft(vessel,
			LaunchBodyOf(peer.Id), PlayerKey(peer.Id), out _))
			return Loc.Wire("That craft could not enter storage.", Array.Empty<object>());
		// Held items are cleaned up only on delete. Rebuild and recover keep them.
		RemoveVessel(vessel, operation == "delete", peer.Name);
		if (operation == "recover")
		{
			ShareRecoveredServiceSequences();
			PublishWorldItems(vesselWorld);
		}
		return null;
	}

	private string NameOf(string peerId)
	{
		// The host id resolves to HostName. A peer with an empty name, or one no longer listed,
		// shows as its id.
		if (peerId == HostPeerId) return HostName;
		Peer peer = PeerById(peerId);
		return peer?.Name.Length > 0 ? peer.Name : peerId;
	}

	private Peer PeerById(string id)
	{
		if (id == null) return null;
		for (int i = 0; i < _peers.Count; i++)
			if (_peers[i].Id == id) return _peers[i];
		return null;
	}

	/// <summary>One ping's round trip folded into the peer's smoothed lag: a fifth of the way
	/// to the new sample per pong, so a single slow one shows as a blip and a sustained one
	/// as itself. The wire carries a seconds value; 0 before the first reply means unknown,
	/// which is why richer state rides an HasRtt flag instead of a sentinel.</summary>
	private static void NotePong(Peer peer, double sentAt, double now)
	{
		// Exponential smoothing with weight 0.2: at 0.100 s with a 0.200 s sample the lag becomes
		// 0.120 s. A negative gap counts as 0, and the first sample is taken whole.
		double sample = Math.Max(0, now - sentAt);
		if (!peer.HasRtt) { peer.RttSeconds = sample; peer.HasRtt = true; }
		else peer.RttSeconds += (sample - peer.RttSeconds) * 0.2;
	}

	private void Handle(Peer peer, JsonObject message)
	{
		// A measurement scope is opened only while a profiling sink is attached. Disposing the
		// null otherwise does nothing.
		using var measured = HostProfile.Sink is null ? (IDisposable)null : HostProfile.Measure("Msg." + NetProtocol.TypeOf(message));
		HandleCore(peer, message);
	}
}
