/*
 * Carries out the host's admin and moderation actions for a shared session: editing, blowing up,
 * freezing and meteor-striking craft, removing, retiring and recovering craft, clearing debris,
 * restoring terrain, renaming, kicking and banning. Most craft actions follow one pattern: refuse
 * journey vessels, call EnsureSynced with the notice the affected player will see, find the craft
 * in its authority runtime's world or fall back to the session world, change it, then commit
 * membership changes and broadcast or notify. HandleAdmin is where peer requests enter; it checks
 * co-host status and the host shield before choosing a branch by the "kind" string. Meteors in
 * flight are kept in _meteors and advanced by SteerMeteors until they hit, lose their rock or
 * target, or pass 20 seconds of sim time. Terrain restore runs in two steps: RestoreAllTerrain
 * sets a pending flag and remembers the asker, and AnnounceTerrainRestore reports once the world
 * has posted the matching event.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json.Nodes;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;
using GarleZa;
using Vec2 = GarleZa.Core.Maths.Vec2D;

namespace GarleZa.Net
{
    public sealed partial class SessionHost
    {
        /// <summary>Apply an edit to a craft in its authority world and wake it.</summary>
        internal bool MutateAuthorityVessel(string vesselId, Action<Vessel> edit)
        {
            // Journey vessels are refused before EnsureSynced runs, so a refused request changes
            // nothing and sends no notice.
            if (IsJourneyVessel(vesselId)) return false;
            // The bool that EnsureSynced returns is not used here, because no later notice to the
            // pilot could be skipped.
            EnsureSynced(vesselId,
                Loc.Wire("The host changed your craft.", Array.Empty<object>()));
            var runtime = AuthorityRuntimeForVessel(vesselId);
            var vessel = runtime?.Encounter.State.ById(vesselId);
            // Either lookup can fail: the craft may have no authority runtime, or may be missing
            // from that runtime's world. In both cases nothing is edited.
            if (runtime == null || vessel == null) return false;
            edit(vessel);
            // Rails and Sleeping are cleared after the edit so the craft goes back under active
            // simulation and the change is not held by a stored path or a sleep state.
            vessel.Rails = null;
            vessel.Sleeping = false;
            // The encounter is told that its state changed outside its own step.
            // FollowAuthorityPilots then runs, after the world has been reset.
            runtime.Encounter.ResetAfterExternalMutation();
            FollowAuthorityPilots();
            return true;
        }

        /// <summary>Blow up a craft, telling whoever flies it or is aboard.</summary>
        public bool BlowUp(string vesselId, string byName)
        {
            if (IsJourneyVessel(vesselId)) return false;
            // The same text goes to EnsureSynced and to the pilot notice further down. When
            // EnsureSynced returns true, that later notice is skipped, so the pilot is not told
            // twice.
            bool quiet = EnsureSynced(vesselId,
                Loc.Wire("You were blown up by {0}.", byName));
            var runtime = AuthorityRuntimeForVessel(vesselId);
            // A craft with no authority runtime is looked up in the session world instead.
            var world = runtime?.Encounter.State ?? _session.World;
            var vessel = world.ById(vesselId);
            if (vessel == null) return false;
            // The pilot, whether the host is flying, the craft phrase and who is aboard are all
            // read before Detonate, so the notices below describe the craft as it was before it
            // was destroyed.
            string pilot = LeaseOwner(vesselId);
            bool hostFlying = world.ActiveVesselId == vesselId;
            string phrase = CraftPhrase(vesselId);
            var aboard = OthersAboard(vessel);
            // When Detonate fails, nothing is committed and no one is told.
            if (!HostDetonation.Detonate(world, vessel)) return false;
            // Membership changes are committed to the runtime that holds the craft. When the
            // session world was used because there was no runtime, they go to the root runtime.
            CommitExternalMembership(runtime ?? _rootAuthorityRuntime);
            // The host's own notice does not depend on quiet; it depends only on whether the host
            // was flying the craft.
            if (hostFlying)
                NotifyHost(Loc.Wire("You were blown up by {0}.", byName));
            if (!quiet && pilot != null)
            {
                // The pilot is a lease owner's peer id. If that peer has already left, PeerById
                // finds no one and no notice is sent.
                var peer = PeerById(pilot);
                if (peer != null)
                    Notify(peer, Loc.Wire("You were blown up by {0}.", byName));
            }
            // TellOthersAboard gets two texts: one for players who are aboard themselves and one
            // for players whose crew is aboard.
            TellOthersAboard(aboard, byName,
                Loc.Wire("{0} blew up {1} with you aboard.", byName, phrase),
                Loc.Wire("{0} blew up {1} with your crew aboard.", byName, phrase));
            return true;
        }

        /// <summary>Freeze or release a craft in place.</summary>
        public bool SetFrozen(string vesselId, bool on, string byName)
        {
            if (IsJourneyVessel(vesselId)) return false;
            // EnsureSynced runs only when freezing. A release never forces a sync, and quiet stays
            // false for it.
            bool quiet = on && EnsureSynced(vesselId,
                Loc.Wire("{0} froze your craft, which brought you back in sync.", byName));
            var world = AuthorityRuntimeForVessel(vesselId)?.Encounter.State ?? _session.World;
            var vessel = world.ById(vesselId);
            // A request for the state the craft is already in returns false and broadcasts
            // nothing, so repeated freezes stay silent.
            if (vessel == null || vessel.FrozenByHost == on) return false;
            vessel.FrozenByHost = on;
            BroadcastFreeze(vesselId, on, byName, quiet);
            // The host is told only when the craft is the host's active craft and no guest holds
            // its lease; otherwise the leasing pilot hears about it through the broadcast.
            if (!quiet && world.ActiveVesselId == vesselId && LeaseOwner(vesselId) == null)
                NotifyHost(on
                    ? Loc.Wire("{0} froze your craft.", byName)
                    : Loc.Wire("{0} released your craft.", byName));
            string phrase = CraftPhrase(vesselId);
            // The last argument is null, so freeze and release have only the with-you-aboard text,
            // with no separate text for crew.
            TellOthersAboard(OthersAboard(vessel), byName, on
                ? Loc.Wire("{0} froze {1}, with you aboard.", byName, phrase)
                : Loc.Wire("{0} released {1}, with you aboard.", byName, phrase), null);
            return true;
        }

        /// <summary>
        /// Sends the freeze state to every peer. The "quiet" key is written only when it is true,
        /// so it is missing from the message otherwise.
        /// </summary>
        void BroadcastFreeze(string vesselId, bool on, string byName, bool quiet)
        {
            var message = NetProtocol.Message("freeze");
            message["vessel"] = vesselId;
            message["on"] = on;
            message["by"] = byName;
            if (quiet) message["quiet"] = true;
            Broadcast(message);
        }

        /// <summary>Bring every peer back in sync with the host.</summary>
        public int SyncEveryone(string byName)
        {
            // The value returned is whatever EndAllBubbles counts, given with the announcement
            // text naming the admin.
            return EndAllBubbles(Loc.Wire("{0} synced everyone.", byName));
        }

        /// <summary>
        /// Called once per tick. Each meteor in flight is steered toward its target until it hits,
        /// its rock or target disappears, or it times out.
        /// </summary>
        void SteerMeteors()
        {
            if (_meteors.Count == 0) return;
            // The wall-clock step is scaled by the effective warp rate, so steering follows sim
            // time. For example, a 0.02 s frame at 10x warp steers by 0.2 s.
            double warpDt = _session.LastWallDt * _session.Sim.TimeWarp.EffectiveRate;
            // The loop runs backwards so that RemoveAt does not shift entries that have not been
            // visited yet.
            for (int i = _meteors.Count - 1; i >= 0; i--)
            {
                var flight = _meteors[i];
                var targetRuntime = AuthorityRuntimeForVessel(flight.TargetId);
                var world = targetRuntime?.Encounter.State ?? _session.World;
                var rock = world.ById(flight.RockId);
                var target = world.ById(flight.TargetId);
                // The timeout is measured in the target world's sim time from the moment the rock
                // was released: 20 seconds.
                if (rock == null || target == null || world.SimTime - flight.ReleasedAt > 20.0)
                { // Ended without hitting, or the craft it chased no longer exists, so there is nothing left to remove.
                    _meteors.RemoveAt(i);
                    continue;
                }
                // The flight is removed before BlowUp is called, so it is never handled twice. It
                // stays removed even if BlowUp then refuses the target.
                if (MeteorStrike.HasHit(rock, target))
                {
                    _meteors.RemoveAt(i);
                    // Notices from the blast name the admin recorded in flight.By, not the host.
                    BlowUp(target.Id, flight.By);
                    continue;
                }
                MeteorStrike.Steer(rock, target, warpDt);
            }
        }

        /// <summary>Let the host drop a meteor on someone's craft, in play or parked.</summary>
        public Vessel DropMeteor(string targetVesselId, string byName)
        {
            if (IsJourneyVessel(targetVesselId)) return null;
            bool quiet = EnsureSynced(targetVesselId,
                Loc.Wire("{0} dropped a meteor on you. Look up.", byName));
            // Unlike BlowUp, the root runtime is used as a fallback here, so
            // CommitExternalMembership below still gets a runtime when the target has none of its
            // own.
            var targetRuntime = AuthorityRuntimeForVessel(targetVesselId)
                ?? _rootAuthorityRuntime;
            var world = targetRuntime?.Encounter.State ?? _session.World;
            var target = world.ById(targetVesselId);
            if (target == null) return null;
            // Pre-incrementing gives each rock a new ordinal, starting at 1. A failed drop still
            // uses up its number.
            var rock = MeteorStrike.Drop(world, target, ++_meteorOrdinal);
            if (rock == null) return null;
            CommitExternalMembership(targetRuntime);
            // The release time is recorded so SteerMeteors can expire the flight 20 sim seconds
            // later.
            _meteors.Add(new MeteorFlight(rock.Id, targetVesselId, byName, world.SimTime));
            // The rock's parts are tagged as the host's and its hull key is recorded before the
            // broadcast, so guests receive the new rock already attributed.
            TagParts(rock, HostPeerId, false);
            _publishedHulls[rock.Id] = new VesselWire.HullKey(rock);
            BroadcastVesselAdded(rock, false, world);
            // Only the craft's owner is skipped when quiet; players aboard are still told below.
            if (!quiet)
                NotifyOwnerOf(targetVesselId,
                    Loc.Wire("{0} dropped a meteor on you. Look up.", byName));
            TellOthersAboard(OthersAboard(target), byName,
                Loc.Wire("{0} dropped a meteor on {1}, with you aboard. Look up.",
                    byName, CraftPhrase(targetVesselId)), null);
            Log?.Invoke(byName + " dropped a meteor on " + target.Name);
            return rock;
        }

        /// <summary>Clear every piece of debris with no one aboard or at the controls.</summary>
        public int ClearAllDebris()
        {
            // Only the session world is cleared. The craft that joined guests are flying are
            // passed in as held, so they are kept alongside the CanClearAsDebris test.
            var world = _session.World;
            int begun = world.BeginClearDebris(CanClearAsDebris, GuestActiveCraft());
            if (world.ClearDebrisInProgress)
            {
                int before = world.ClearDebrisRemovedCount;
                // int.MaxValue finishes the whole clear within this call instead of spreading it
                // over later batches.
                world.ProcessClearDebrisBatch(int.MaxValue);
                // Membership is committed only when something was actually removed, found by
                // comparing the removed count before and after.
                if (world.ClearDebrisRemovedCount != before)
                    CommitExternalMembership(_rootAuthorityRuntime);
            }
            return begun;
        }

        /// <summary>
        /// Only queues the restore. The world does the work on a later tick, and
        /// AnnounceTerrainRestore reports it.
        /// </summary>
        public void RestoreAllTerrain(string byPeerId, string byName)
        {
            var rootRuntime = _rootAuthorityRuntime;
            // Without a root runtime there is no shared world to restore, so the asker is told and
            // nothing is queued.
            if (rootRuntime == null)
            {
                Tell(byPeerId, Loc.Wire("The terrain could not be restored: the shared world is not running.", Array.Empty<object>()));
                return;
            }
            var world = rootRuntime.Encounter.State;

            world.PendingTerrainRestore = true;
            // Storing a new asker replaces any earlier one that has not been announced yet, so
            // only the latest asker is told.
            _terrainRestoreBy = byPeerId;
            _terrainRestoreByName = byName;
        }

        /// <summary>Say to the asker, and tell the host of, how many worlds were restored, on the tick the work ran.</summary>
        void AnnounceTerrainRestore(WorldState world)
        {
            var asker = _terrainRestoreBy;
            // There is nothing to do unless a restore is waiting to be announced.
            if (asker == null) return;
            // Only a non-replicated TerrainRestoredEvent counts. The first one found ends the
            // search, whether or not it restored anything.
            foreach (var item in world.SimEvents)
                if (item is TerrainRestoredEvent done && !done.Replicated)
                { // The host's own restore event comes back from every guest; say it only once.
                    // The asker is cleared before reporting, so later ticks, or the same event
                    // coming back, announce nothing more.
                    _terrainRestoreBy = null;
                    int worlds = done.BodyIds.Length;
                    // When no body was restored, only the asker is told; nothing is logged or
                    // shared.
                    if (worlds == 0)
                    {
                        Tell(asker, Loc.Wire("The terrain is already original.", Array.Empty<object>()));
                        return;
                    }
                    // Loc.P chooses the singular or plural text by count for the log. With worlds
                    // = 1 it reads "on 1 world".
                    string line = Loc.P(worlds,
                                "{1} restored the original terrain on {0} world.",
                                "{1} restored the original terrain on {0} worlds.",
                                _terrainRestoreByName);
                    Log?.Invoke(line);
                    // The notice sent to players makes the same singular or plural choice by hand.
                    var notice = worlds == 1
                        ? Loc.Wire("{1} restored the original terrain on {0} world.", worlds, _terrainRestoreByName)
                        : Loc.Wire("{1} restored the original terrain on {0} worlds.", worlds, _terrainRestoreByName);
                    // A dedicated host has no local player, so only joined peers are notified.
                    if (!Dedicated) NotifyHost(notice);
                    foreach (var other in _peers)
                        if (other.Joined) Notify(other, notice);
                    return;
                }
        }

        /// <summary>Show one peer's marker to everyone else.</summary>
        public void BroadcastMarker(string peerId, string name, Vec2 position, string bodyId,
            Peer except)
        {
            // Overload that only reorders the arguments and passes them on to the version below.
            BroadcastMarker(peerId, name, bodyId, position, except);
        }

        /// <summary>Relay a gesture to the peers in the shared world that is
        /// actually being displayed.</summary>
        public void BroadcastMarker(string peerId, string name, string bodyId,
            Vec2 position, Peer except)
        {
            var message = NetProtocol.Message("mark");
            message["id"] = peerId;
            message["name"] = name;
            message["b"] = bodyId;
            message["x"] = position.X;
            message["y"] = position.Y;
            // Delivery is limited to peers in the authority world of the marker's owner, and skips
            // the except peer.
            Broadcast(message, except, null, null, AuthorityWorldForPeer(peerId));
        }

        void HandleMark(Peer peer, JsonObject message)
        {
            string bodyId = NetProtocol.Str(message, "b");
            // A marker with no body id is dropped and not relayed.
            if (bodyId.Length == 0) return;       // nothing to show it against
            var position = new Vec2(NetProtocol.Num(message, "x"), NetProtocol.Num(message, "y"));
            // The host shows the marker locally only when it receives the environment of the
            // sender's world.
            if (ReceivesEnvironmentForHost(AuthorityWorldForPeer(peer.Id)))
                _session.AddMarker(peer.Id, peer.Name, bodyId, position);
            // The sender is excluded from the relay, since it already shows its own marker.
            BroadcastMarker(peer.Id, peer.Name, bodyId, position, peer);
        }

        void HandleTeleport(Peer peer, JsonObject message)
        {
            // When teleporting is turned off, co-hosts may still teleport; everyone else is
            // refused here.
            if (!Rules.AllowTeleport && !peer.CoHost)
            {
                Notify(peer, Loc.Wire("The host has not allowed teleporting.", Array.Empty<object>()));
                return;
            }
            string vesselId = NetProtocol.Str(message, "vessel");
            // A rider may command their transport; their own control is
            // changed only through an explicit disembark.
            if (peer.RidingJourneyOf != null)
            {
                Notify(peer, RideRefusal(peer));
                return;
            }
            // Only the craft that is flying moves — a peer does not steer another's.
            if (LeaseOwner(vesselId) != peer.Id)
            {
                Notify(peer, Loc.Wire("You can only teleport your own craft.", Array.Empty<object>()));
                return;
            }

            // A peer that is out of sync is refused until they are back in sync.
            if (InBubble(peer.Id))
            {
                Notify(peer, OutOfSyncRefusal);
                return;
            }
            // This check only matters when teleporting is off, which after the first check means a
            // co-host. It keeps their craft from being moved while it carries the host.
            if (!Rules.AllowTeleport && CarriesHostAgainst(vesselId, peer.Id))
            {
                Notify(peer, Loc.Wire("The host is aboard your craft.", Array.Empty<object>()));
                return;
            }
            // Moves already waiting for this peer are superseded before a new one starts.
            SupersedeWaitingMoves(peer.Id);
            if (message.ContainsKey("lift"))
            {
                // A lift request ends here whether it succeeds or fails. The NaN default is passed
                // straight on to LiftUp.
                if (!LiftUp(vesselId, NetProtocol.Num(message, "lift", double.NaN)))
                {
                    Notify(peer, Loc.Wire("Could not move your craft.", Array.Empty<object>()));
                }
                return;
            }

            var destination = NetProtocol.ReadDestination(message);
            if (destination != null)
            {
                // When the destination body is in another system, AwaitSystem can take the request
                // and run HandleTeleport again there with the same message. A true result means
                // the request was handed off.
                if (AwaitSystem(SystemOfBody(destination.BodyId), peer,
                        () => HandleTeleport(peer, message), null, peer.Id))
                    return;          // the trip was sent; now it runs there
                var outcome = TeleportTo(vesselId, destination);
                if (outcome != TeleportOutcome.Placed)
                {
                    // A refusal left over from a cross-system attempt is shown first; otherwise
                    // the refusal text that matches the outcome is shown.
                    Notify(peer, TakeCrossSystemRefusal()
                        ?? GameSession.TeleportRefusal(outcome));
                    return;
                }
                // The orbit altitude is written in whole kilometres using the invariant culture.
                // For example, 75000 m is logged as "75 km".
                LogTeleport(peer, vesselId, destination.IsOrbit
                    ? FormattableString.Invariant($"into a {destination.Orbit.AltitudeMetres / 1000.0:0} km orbit of {destination.BodyId}")
                    : "to " + (destination.StructureId ?? "the surface") + " on " + destination.BodyId);
                return;
            }

            string to = NetProtocol.Str(message, "to");
            string toPeer = NetProtocol.OptStr(message, "toPeer");
            // Naming a player replaces "to". An unknown player turns into an empty target, which
            // Teleport then refuses.
            if (toPeer != null)
            {
                // Name a player, and the host works out where their craft actually is.
                to = CraftBesideOf(toPeer) ?? "";
            }
            if (!Teleport(vesselId, to, peer.Name))
            {
                Notify(peer,
                    TakeCrossSystemRefusal()
                    ?? Loc.Wire("Could not place your craft there.", Array.Empty<object>()));
                return;
            }
            LogTeleport(peer, vesselId, "beside " + to);
        }

        void LogTeleport(Peer peer, string vesselId, string where)
        {
            // " (co-host)" is added when teleporting is off, since only co-hosts get this far in
            // that case.
            Log?.Invoke($"Teleport: {peer.Name} moved {vesselId} {where}"
                + (Rules.AllowTeleport ? "" : " (co-host)"));
        }

        void HandleAdmin(Peer peer, JsonObject message)
        {
            // Moving or removing another player's craft is limited to the host and to peers the host has made a co-host — never to players, who could otherwise kick or strand each other.
            if (!peer.CoHost)
            {
                Notify(peer, Loc.Wire("Only the host or a co-host can do that.", Array.Empty<object>()));
                return;
            }

            string kind = NetProtocol.Str(message, "kind");
            string target = NetProtocol.OptStr(message, "target");
            // The host shield is checked before any branch, including the community admin actions.
            if (ShieldsHost(target, peer.Id))
            {
                Notify(peer, Loc.Wire("The host cannot be targeted.", Array.Empty<object>()));
                return;
            }
            // Community admin kinds are handled first. A true result means the request was dealt
            // with and nothing below runs.
            if (HandleCommunityAdmin(peer, kind, target, message)) return;

            switch (kind)
            {
                case "kick":
                    // An admin cannot kick no one, themselves, or the hosting player.
                    if (target == null || target == peer.Id || IsHostingPlayer(target))
                    {
                        Notify(peer, Loc.Wire("You cannot remove that player.", Array.Empty<object>()));
                        return;
                    }
                    Kick(target, Loc.Wire("You were removed from this world by {0}.", peer.Name));
                    return;
                case "summon":
                case "blowup":
                case "freeze":
                case "meteor":
                case "unfreeze":
                    if (target == null) return;
                    // Only a summon gets a destination, which is the spot beside the admin's own
                    // craft. The other powers pass null.
                    var refusal = UseCraftPower(kind, target,
                        kind is "summon" ? CraftBesideOf(peer.Id) : null,
                        peer.Name, peer.Id);
                    if (refusal != null) Notify(peer, refusal);
                    return;
                case "summon_all":
                {
                    // Bring every pilot to the admin and report the craft that
                    // could not be moved.
                    var taken = new List<string>();
                    int moved = SummonEveryone(peer.Id, peer.Name, taken);
                    Notify(peer, SummonEveryoneReport(moved, taken));
                    return;
                }
                case "sync":
                    // Bring every peer's craft to them and let them know.
                    SyncEveryone(peer.Name);
                    return;
                case "rules":
                    // Each missing flag keeps its current value, so a partial message changes only
                    // the rules it names.
                    SetRules(
                        NetProtocol.Bool(message, "drills", Rules.AllowDrills),
                        NetProtocol.Bool(message, "bombs", Rules.AllowBombs),
                        NetProtocol.Bool(message, "takeover", Rules.AllowTakeover),
                        NetProtocol.Bool(message, "teleport", Rules.AllowTeleport),
                        peer.Name);
                    return;
                case "allowed_cheats":
                    var cheats = NetProtocol.ReadCheats(message, "cheats");
                    // When the cheats field cannot be read, the request is ignored without a
                    // reply.
                    if (cheats.HasValue) SetAllowedCheats(cheats.Value, peer.Name);
                    return;
                case "debris_lifetime":
                    // A missing value keeps the current setting; the same applies to hinge speed
                    // below.
                    SetDebrisLifetime(NetProtocol.Num(message, "seconds", Rules.DebrisLifetimeSeconds));
                    return;
                case "max_hinge_speed":
                    SetMaxHingeSpeed(NetProtocol.Num(message, "radPerSec", Rules.MaxHingeSpeedRadPerSec));
                    return;
                case "comm_network":
                    if (!SetCommNetwork(NetProtocol.Bool(message, "on", Rules.CommNetwork), peer.Name))
                        Notify(peer, Loc.Wire("This world cannot switch the communication network.", Array.Empty<object>()));
                    return;
                case "clear_debris":
                    ClearAllDebris();
                    break;
                case "restore_terrain":
                    RestoreAllTerrain(peer.Id, peer.Name);
                    break;
                case "everyone_cohost":
                case "no_everyone_cohost":
                    // Offered only on a dedicated host.
                    if (!Dedicated) break;
                    SetEveryoneCoHost(kind == "everyone_cohost", peer.Name);
                    break;
                // Any other kind that PlayerPowers recognises is run as a player power on the
                // target, with an optional destination.
                case var power when PlayerPowers.Find(power) != null:
                    if (target == null) return;
                    string result = UsePower(power, target, peer.Id, peer.Name,
                        NetProtocol.ReadDestination(message));
                    if (result != null) Notify(peer, result);
                    break;
                case "cohost":
                case "uncohost":
                    // Granting or removing co-host status is possible only on a dedicated host,
                    // and never for oneself.
                    if (!Dedicated || target == null || target == peer.Id) return;
                    // The first player to join a dedicated world owns it, so the
                    // host cannot be stranded and have to close and restart.
                    if (!SetCoHost(target, kind == "cohost")
                        && kind == "uncohost" && IsCoHost(target))
                        Notify(peer, Loc.Wire("The first player to join this server stays a co-host.", Array.Empty<object>()));
                    break;
            }
        }

        /// <summary>What the host is told after pulling everyone up, with
        /// the craft that were not there to be moved in the same sentence.
        /// Said somewhere, even when there was nobody to move, so a request
        /// never seems to have vanished.</summary>
        public static string SummonEveryoneReport(
            int moved, IReadOnlyList<string> unreached)
        {
            // The count picks the opening sentence. Each reason is then appended after a space.
            // For example, moved = 2 with one reason gives "Pulled 2 craft over to you. " followed
            // by that reason.
            string line = moved switch
            {
                0 => Loc.Wire("Nobody could be pulled over to you.", Array.Empty<object>()),
                1 => Loc.Wire("Pulled 1 craft over to you.", Array.Empty<object>()),
                _ => Loc.Wire("Pulled {0} craft over to you.", moved),
            };
            foreach (var reason in unreached)
                line = Loc.Wire("{0} {1}", line, reason);
            return line;
        }

        /// <summary>Send the host's current rules to everyone.</summary>
        void BroadcastRules()
        {
            // The rules are applied to the domains before being broadcast, so the host runs under
            // them before peers hear of them.
            ApplyRulesToDomains();
            Broadcast(RulesMessage());
        }

        /// <summary>Let the host change the name the players with them see.</summary>
        public bool RenameHost(string name)
        {
            // The name is cleaned first. A name that is empty after cleaning, or equal to the
            // current name, changes nothing and returns false.
            string cleared = PlayerNames.Clean(name);
            if (cleared.Length == 0 || cleared == HostName) return false;
            // _hostKey is set only the first time, from IdentityId or else from the name before
            // the change, so it does not follow later renames.
            _hostKey ??= IdentityId ?? HostName;
            HostName = cleared;
            RenameColonySharing(HostKey, cleared);
            // CraftLocksRevision is bumped so anything that compares revisions sees that owner
            // names changed.
            CraftLocksRevision++;
            var message = NetProtocol.Message("peer_renamed");
            message["id"] = HostPeerId;
            message["name"] = HostName;
            Broadcast(message);
            return true;
        }

        void HandleRename(Peer peer, JsonObject message)
        {
            string name = PlayerNames.Clean(NetProtocol.OptStr(message, "name"));
            // Empty or unchanged names are ignored before the throttle, so they do not use up the
            // rename window.
            if (name.Length == 0 || name == peer.Name) return;
            if (NameTaken(name, peer))
            {
                Notify(peer, Loc.Wire("Another player already uses that name.", Array.Empty<object>()));
                return;
            }
            // Renames by one peer must be at least 2 seconds apart, measured by Now.
            if (Now - peer.LastRenameAt < 2.0)
            {
                Notify(peer, Loc.Wire("Wait a moment before changing your name again.", Array.Empty<object>()));
                return;
            }
            peer.LastRenameAt = Now;
            peer.Name = name;
            // Colony sharing is renamed under the peer's player key, and the owner name is
            // remembered, before everyone is told of the new name.
            RenameColonySharing(PlayerKey(peer.Id), name);
            RememberOwnerName(peer);
            var announce = NetProtocol.Message("peer_renamed");
            announce["id"] = peer.Id;
            announce["name"] = name;
            Broadcast(announce);
            Log?.Invoke(peer.Id + " is now called " + name);
        }

        /// <summary>The name to use for someone joining, adjusted until no one already here has it, ignoring the peer asking and comparing without case.</summary>
        string UniqueJoinName(string name, Peer peer)
        {
            if (!NameTaken(name, peer)) return name;
            // Suffixes " 2" through " 999" are tried in order. For example, if "Ada" and "Ada 2"
            // are taken, the result is "Ada 3".
            for (int tries = 2; tries < 1000; tries++)
            {
                string candidate = PlayerNames.WithSuffix(name, " " + tries.ToString(CultureInfo.InvariantCulture));
                if (!NameTaken(candidate, peer)) return candidate;
            }
            // When every suffix is taken, the peer's own id is used, which stands apart from
            // chosen names.
            return peer.Id;   // every name was taken, so use something no one else can use

        }

        bool NameTaken(string name, Peer asking)
        {
            // A dedicated host has no player of their own, so nothing there to shadow.
            if (!Dedicated && string.Equals(HostName, name, StringComparison.OrdinalIgnoreCase)) return true;
            foreach (var other in _peers)
                if (other != asking && string.Equals(other.Name, name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>Whether a piece of debris may be destroyed to make room, counting where people are.</summary>
        public bool CanClearAsDebris(Vessel vessel)
        {
            // A craft in an out-of-sync bubble is never cleared.
            if (IsBubbleVessel(vessel.Id)) return false;
            for (int i = 0; i < _peers.Count; i++)
            {
                var peer = _peers[i];
                // A craft that any joined peer is flying is kept.
                if (peer.Joined && peer.ActiveVesselId == vessel.Id) return false;
            }
            // Thrown craft are cleared without the lease and crew checks; all other craft must
            // pass CanRemove.
            if (vessel.Kind == VesselKind.Thrown) return true;
            return CanRemove(vessel.Id, out _);
        }

        /// <summary>The craft the joined guests are flying, which debris
        /// clearing leaves alone.</summary>
        public List<Vessel> GuestActiveCraft()
        {
            var held = new List<Vessel>();
            var world = _session.World;
            for (int i = 0; i < _peers.Count; i++)
            {
                var peer = _peers[i];
                // Peers that have not joined, or are flying nothing, are skipped. Ids missing from
                // the session world are dropped.
                if (!peer.Joined || peer.ActiveVesselId == null) continue;
                var vessel = world.ById(peer.ActiveVesselId);
                if (vessel != null) held.Add(vessel);
            }
            return held;
        }

        /// <summary>Disconnect a player, telling them so their computer does not reconnect.</summary>
        public bool Kick(string peerId, string reason = null)
        {
            // With no reason given, the default text naming the host is used.
            reason ??= Loc.Wire("You were removed from this world by the host.", Array.Empty<object>());
            var peer = PeerById(peerId);
            if (peer == null) return false;
            var message = NetProtocol.Message("reject");
            message["code"] = KickedCode;
            message["reason"] = reason;
            // The reject message with KickedCode is sent before Drop, so the client receives it
            // before the link closes.
            peer.Link.Send(message.ToJsonString());
            Drop(peer, "was removed by the host");
            return true;
        }

        /// <summary>Turn away a player for good, under the machine address and the player's name.</summary>
        public bool Ban(string peerId)
        {
            var peer = PeerById(peerId);
            if (peer == null) return false;
            // The ban is recorded under identity, name, remote address and the peer's ban keys
            // before the kick, while the peer and its link can still be looked up.
            Bans.Add(peer.IdentityId, peer.Name, peer.Link.RemoteAddress, BanKeysOf(peer));
            bool kicked = Kick(peerId,
                Loc.Wire("You were banned from this world by the host.", Array.Empty<object>()));
            // BansChanged is raised after the kick, whatever Kick returned.
            BansChanged?.Invoke();
            return kicked;
        }

        /// <summary>Whether a craft may be removed, with the reason when it may not.</summary>
        public bool CanRemove(string vesselId, out string reason)
        {
            reason = null;
            // Having a pilot blocks removal only while a lease owner also exists.
            if (IsPiloted(vesselId, out string pilotName) && LeaseOwner(vesselId) != null)
            {
                reason = Loc.Wire("{0} is flying it.", pilotName);
                return false;
            }
            // The crew check runs only when the craft is found in an authority world. Otherwise
            // removal is allowed.
            var vessel = AuthorityRuntimeForVessel(vesselId)?.Encounter.State.ById(vesselId);
            if (vessel != null)
            {
                string crew = OtherPlayersCrewAboard(vessel, HostPeerId);
                if (crew != null)
                {
                    reason = Loc.Wire("{0}'s crew is aboard.", NameOf(crew));
                    return false;
                }
            }
            return true;
        }

        /// <summary>Why a craft may not be cleared away for a rebuild, or null when it may.</summary>
        string RebuildRefusal(Vessel vessel, string peerId)
        {
            // A craft that has flown is kept, whoever built it.
            if (vessel.HasFlown)
                return Loc.Wire("That craft stays until your new rocket launches.", Array.Empty<object>());
            // Removal is refused if the craft traces back to another owner, holds another player's
            // parts, or has parts built under another colony key.
            if (OwnerByProvenance(vessel, peerId) != peerId
                || HasOtherPlayersParts(vessel, peerId)
                || HasPartsOfAnotherKey(vessel, PlayerKey(peerId)))
                return Loc.Wire("Someone else built part of that craft, so it stays in the shared world.", Array.Empty<object>());
            return null;
        }

        /// <summary>Whether any part of the craft was built under another colony key.</summary>
        bool HasPartsOfAnotherKey(Vessel vessel, string key)
        {
            var blueprint = vessel.Blueprint;
            // A craft with no blueprint has no parts to check and counts as having no foreign
            // parts.
            if (blueprint == null) return false;
            foreach (var part in blueprint.Parts)
                if (vessel.State.BuilderByPart.TryGetValue(part.InstanceId, out var builder) && builder != key)
                    return true;
            var contested = ContestedPartKeys(vessel);
            // Second pass: parts with no recorded builder are looked up by lineage and instance id
            // in PartOwners for every launch lineage. Contested keys are skipped.
            foreach (string lineage in vessel.LaunchLineageIds)
                foreach (var part in blueprint.Parts)
                {
                    if (vessel.State.BuilderByPart.ContainsKey(part.InstanceId)) continue;
                    string partKey = PartKey(lineage, part.InstanceId);
                    if (!contested.Contains(partKey)
                        && PartOwners.TryGetValue(partKey, out var owner) && owner != key)
                        return true;
                }
            return false;
        }

        public bool RebuildRemoveAsHost(Vessel vessel)
        {
            // RebuildRefusal is checked first. The removal itself goes through RemoveVesselAsHost
            // with deletion off, which checks CanRemove again.
            return RebuildRefusal(vessel, HostPeerId) == null && RemoveVesselAsHost(vessel, false);
        }

        public void RetireDebrisAsHost(IReadOnlyList<Vessel> shed)
        {
            RetireDebris(shed, HostPeerId);
        }

        /// <summary>Remove the shed pieces that belong to the player alone.</summary>
        void RetireDebris(IReadOnlyList<Vessel> shed, string peerId)
        {
            string key = PlayerKey(peerId);
            for (int i = 0; i < shed.Count; i++)
            {
                var vessel = shed[i];
                // Shed pieces that are journey vessels or no longer in an authority world are
                // skipped.
                if (IsJourneyVessel(vessel.Id)) continue;
                if (AuthorityRuntimeForVessel(vessel.Id)?.Encounter.State.ById(vessel.Id) == null) continue;
                string pilot = LeaseOwner(vessel.Id);
                // A piece leased by another pilot is left alone. One that is unleased or leased by
                // this player may go on.
                if (pilot != null && pilot != peerId) continue;
                // Only pieces with no foreign parts, no other player's crew and no removal
                // objection are removed, as non-deletions.
                if (!HasPartsOfAnotherKey(vessel, key)
                    && OtherPlayersCrewAboard(vessel, peerId) == null
                    && CanRemove(vessel.Id, out _))
                    RemoveVessel(vessel, false);
            }
        }

        public bool RemoveVesselAsHost(Vessel vessel, bool deletion = true)
        {
            if (IsJourneyVessel(vessel.Id)) return false;
            EnsureSynced(vessel.Id,
                Loc.Wire("The host removed your craft.", Array.Empty<object>()));
            var current = AuthorityRuntimeForVessel(vessel.Id)?.Encounter.State.ById(vessel.Id);
            if (current == null) return false;
            // A deletion skips CanRemove, but a non-deletion must pass it.
            if (!deletion && !CanRemove(vessel.Id, out _)) return false;
            // The host's name is passed only for deletions.
            RemoveVessel(current, deletion, deletion ? HostName : null);
            return true;
        }

        /// <summary>Whether the host may put a craft into storage, with the
        /// reason when it may not.</summary>
        public bool CanRecoverVesselAsHost(
            Vessel vessel,
            out string? reason)
        {
            reason = null;
            var world = _session.World;
            // The check compares object identity with the session world's current instance, so a
            // stale copy of the craft is refused even if its id still exists.
            if (world.ById(vessel.Id) != vessel)
            {
                reason = Loc.Wire(
                    "That craft is no longer in the world.",
                    Array.Empty<object>());
                return false;
            }
            string? pilot = LeaseOwner(vessel.Id);
            // A craft that the host itself is leasing may be recovered; one leased by a guest may
            // not.
            if (pilot != null && pilot != HostPeerId)
            {
                reason = Loc.Wire(
                    "{0} is flying it.",
                    NameOf(pilot));
                return false;
            }
            // Recovery under one colony key would destroy another player's
            // goals for the same lineage; recover one player's hardware at a
            // time.
            if (HasPartsOfAnotherKey(vessel, HostKey))
            {
                reason = Loc.Wire(
                    "Recover each player's hardware separately before storing it.",
                    Array.Empty<object>());
                return false;
            }
            string? crew = OtherPlayersCrewAboard(vessel, HostPeerId);
            if (crew != null)
            {
                reason = Loc.Wire(
                    "{0}'s crew is aboard.",
                    NameOf(crew));
                return false;
            }
            // After the ownership and crew checks, the recovery assessment decides by location,
            // using the host's launch body and key.
            if (!GarleZa.Core.Sim.RecoveryAssessment.CanRecover(
                    world,
                    vessel,
                    LaunchBodyOf(HostPeerId),
                    HostKey))
            {
                reason = Loc.Wire(
                    "That craft cannot be recovered where it is.",
                    Array.Empty<object>());
                return false;
            }
            return true;
        }

        public bool RecoverVesselAsHost(Vessel vessel, out string? reason)
        {
            if (!CanRecoverVesselAsHost(vessel, out reason)) return false;
            // Recovery runs in the craft's authority world when there is one, which may differ
            // from the session world that CanRecoverVesselAsHost checked.
            var world = AuthorityRuntimeForVessel(vessel.Id)?.Encounter.State ?? _session.World;
            // ShareRecoveredServiceSequences runs both before and after the recovery attempt.
            ShareRecoveredServiceSequences();
            if (!world.TryRecoverCraft(vessel,
                LaunchBodyOf(HostPeerId),
                HostKey,
                out var archived))
            {
                reason = Loc.Wire(
                    "That craft could not enter storage.",
                    Array.Empty<object>());
                return false;
            }
            ShareRecoveredServiceSequences();
            // The craft is removed from the world only after it has entered storage, as a
            // non-deletion, and the world's items are then published.
            RemoveVessel(vessel, false);
            PublishWorldItems(world);
            return true;
        }

        /// <summary>
        /// The host always uses the start body. A guest uses the body of their recorded launch
        /// site, or the start body if none is recorded.
        /// </summary>
        string LaunchBodyOf(string peerId) =>
            peerId != HostPeerId
            && _session.PlayerLaunchSites.TryGetValue(
                PlayerKey(peerId), out var view)
                ? view.BodyId
                : _session.StartBodyId;
    }
}
