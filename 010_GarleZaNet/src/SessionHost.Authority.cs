using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using GarleZa.Core.Bodies;
using GarleZa.Core.Career;
using GarleZa.Core.Rocket;
using GarleZa.Core.Sim;
using GarleZa.Core.Missions;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Scripting;
using GarleZa.Net.Authority;
using GarleZa.Net.Transport;

namespace GarleZa.Net
{
    public sealed partial class SessionHost
    {
        /// <summary>
        /// Returns a refusal text, or null once the swap has happened, even if no surface spot was
        /// found. The target's craft is replaced by a single astronaut owned by the target, and the
        /// old vessel is removed and announced as gone.
        /// </summary>
        private string Castaway(AuthorityDomainRuntime runtime, WorldState world, Vessel vessel, string targetPeerId, string byName)
        {
            Peer? target = PeerById(targetPeerId);
            // The host has no Peer entry, so only a non-host id with no peer counts as having
            // left.
            if (targetPeerId != HostPeerId && target == null)
                return Loc.Wire("That player left the world.");
            if (OtherPlayersCrewAboard(vessel, targetPeerId) != null)
                return Loc.Wire("Other players' crew are aboard their craft.");
            if (HasConnectedOtherPlayersParts(vessel, targetPeerId))
                return Loc.Wire("Another player's craft is docked to theirs.");
            // Every refusal is checked before anything changes, so a refused call leaves the world
            // untouched.
            List<CelestialBody> worlds = TeleportPlacement.SolidWorlds(world.SolarSystem);
            if (worlds.Count == 0) return Loc.Wire("This system has no world to stand on.");
            // Seeding first lets FirstCrew find someone in seats with no recorded crew. If all
            // seats are still empty, a new member is minted; the post-increment means ordinal 7
            // yields "crew-7" and leaves the counter at 8.
            CrewSeats.SeedIfNeeded(vessel, world);
            CrewMember heir = FirstCrew(vessel) ?? new CrewMember($"crew-{world.NextCrewOrdinal++}", NameOf(targetPeerId), false, "astronaut");
            Vessel astronaut = EvaResolver.NewAstronaut(world, heir, vessel.PrimaryBody);
            // The astronaut starts at the craft's exact position and velocity, which it keeps if
            // no placement succeeds.
            astronaut.InheritLaunchLineage(vessel);
            astronaut.State.PrecisePosition = vessel.State.PrecisePosition;
            astronaut.State.Velocity = vessel.State.Velocity;
            // Only the heir leaves their seat: they go on as the astronaut.
            foreach (string part in new List<string>(vessel.State.CrewByPart.Keys))
            {
                IReadOnlyList<CrewMember> seat = vessel.State.CrewByPart[part];
                var remaining = new List<CrewMember>(seat.Count);
                foreach (CrewMember m in seat)
                    if (m.Id != heir.Id) remaining.Add(m);
                vessel.State.CrewByPart[part] = remaining;
            }
            // Added before HandOver so the astronaut exists in the world when it is announced.
            world.AddVessel(astronaut);
            // Tells the encounter that its world was changed outside its own stepping; repeated
            // after each later batch of direct changes.
            runtime.Encounter.ResetAfterExternalMutation();
            HandOver(runtime, world, astronaut, targetPeerId);
            // A remote target gets focus through the authority path. For the host, the world's
            // active vessel is set directly and the focus signal is marked.
            if (target != null) CommitAuthorityFocus(target, astronaut.Id);
            else { world.ActiveVesselId = astronaut.Id; _session.FocusSignal.Mark(astronaut.Id); }
            // The id is captured before the vessel is removed from the world.
            string goneId = vessel.Id;
            ReleaseLease(goneId, false);
            _publishedHulls.Remove(goneId);
            world.RemoveVessel(vessel);
            JsonObject removed = NetProtocol.Message("vessel_removed");
            removed["id"] = goneId;
            removed["into"] = astronaut.Id;
            // "into" lets receivers link the removed craft to the astronaut that replaced it.
            Broadcast(removed, except: null, changedVesselId: goneId, world: world);
            runtime.Encounter.ResetAfterExternalMutation();
            // Membership is committed again because the old vessel has now left the domain.
            _authorityScheduler.CommitMembership(runtime.Domain, Now);
            SynchronizeAuthorityPilots();
            FollowAuthorityPilots();
            bool standing = false;
            // At most 8 tries, each with a random solid world and a random start angle in [0, 2π).
            // Only a Placed outcome counts. If all fail, the astronaut keeps the old craft's
            // position and velocity.
            for (int attempt = 0; attempt < 8 && !standing; attempt++)
            {
                // Worlds are drawn with replacement, so the same world can be tried more than
                // once.
                CelestialBody spot = worlds[_powerRandom.Next(worlds.Count)];
                // The random angle is only a starting point; FlattestDryAngle returns the angle
                // actually used.
                double angle = SurfaceSpawnSite.FlattestDryAngle(spot, _powerRandom.NextDouble() * (Math.PI * 2.0));
                standing = TeleportPlacement.PlaceOnSurfaceAt(world, astronaut, spot, angle) == TeleportOutcome.Placed;
            }
            runtime.Encounter.ResetAfterExternalMutation();
            FollowAuthorityPilots();
            // Both endings return null; only the message to the target differs.
            if (!standing)
            {
                Tell(targetPeerId, Loc.Wire("{0} took your rocket away.", byName));
                return null;
            }
            Tell(targetPeerId, Loc.Wire("{0} left you stranded on {1}.", byName, astronaut.PrimaryBody.DisplayName));
            return null;
        }

        /// <summary>
        /// Whether a craft holds parts owned by a player other than the given
        /// one. On a dedicated server the host's own parts do not count.
        /// </summary>
        private bool HasConnectedOtherPlayersParts(Vessel vessel, string peerId)
        {
            // Without a blueprint there are no parts to contest.
            GridBlueprint? design = vessel.Blueprint;
            if (design == null) return false;
            HashSet<string> contested = ContestedPartKeys(vessel);
            foreach (GridPart part in design.Parts)
            {
                // Parts whose owner can't be resolved are skipped rather than counted as someone
                // else's.
                if (!TryOwnerOfPart(vessel, part.InstanceId, contested, out string owner)) continue;
                if (owner == peerId) continue;
                if (owner == HostPeerId && Dedicated) continue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the first member of the first non-empty seat, in the collection's enumeration
        /// order, or null when every seat is empty.
        /// </summary>
        private static CrewMember? FirstCrew(Vessel vessel)
        {
            foreach ((string _, IReadOnlyList<CrewMember> seat) in vessel.State.CrewByPart)
                if (seat.Count > 0) return seat[0];
            return null;
        }

        /// <summary>
        /// Changes who owns a vessel at its current instant: relabeling its
        /// parts, handing over its pilot lease, and announcing it again.
        /// Nothing about the craft's state changes here — callers build that first.
        /// </summary>
        private void HandOver(AuthorityDomainRuntime runtime, WorldState world, Vessel vessel, string peerId)
        {
            // Membership is committed at the current instant before parts and crew are retagged to
            // the new owner.
            _authorityScheduler.CommitMembership(runtime.Domain, Now);
            TagParts(vessel, peerId, false);
            TagCrew(vessel, peerId);
            // A host-owned vessel gets no lease grant and no lease_changed message, only the
            // vessel_added announcement.
            if (peerId != HostPeerId)
            {
                GrantLease(vessel, peerId);
                JsonObject lease = NetProtocol.Message("lease_changed");
                lease["vessel"] = vessel.Id;
                lease["owner"] = peerId;
                Broadcast(lease);
            }
            BroadcastVesselAdded(vessel, replaceOwnerCopy: false, world);
            // Records the hull key of the vessel just announced under its id. Castaway drops the
            // old vessel's entry.
            _publishedHulls[vessel.Id] = new VesselWire.HullKey(vessel);
        }

        /// <summary>
        /// Copies another player's rocket onto the caller's own craft (their
        /// active vessel): the same hull, staging, and propellant, so the caller
        /// flies it straight away. The target keeps their rocket. Refused while
        /// another player's crew is aboard the caller's craft.
        /// </summary>
        private string CopyRocket(string targetPeerId, string byPeerId, string byName)
        {
            // Both crafts are looked up in their own authority domains.
            string? source = CraftOfPlayer(targetPeerId);
            if (source == null)
                return Loc.Wire("That player has no craft in the world.");
            // The destination uses a different lookup from the source.
            string? destination = CraftAtOf(byPeerId);
            if (destination == null) return Loc.Wire("Fly a craft of your own first.");
            // Each craft is found in its own domain. A null at any step collapses into the single
            // refusal below.
            Vessel? sourceCraft = AuthorityRuntimeForVessel(source)?.Encounter.State.ById(source);
            AuthorityDomainRuntime? destinationRuntime = AuthorityRuntimeForVessel(destination);
            WorldState? world = destinationRuntime?.Encounter.State;
            Vessel? craft = world?.ById(destination);
            GridBlueprint? design = sourceCraft?.Blueprint;
            if (design == null || destinationRuntime == null || world == null || craft == null)
                return Loc.Wire("That craft could not be copied.");
            // An astronaut has no hull to rebuild.
            if (craft.Kind == VesselKind.Astronaut)
                return Loc.Wire("Board a craft first: an astronaut cannot become a rocket.");
            if (OtherPlayersCrewAboard(craft, byPeerId) != null)
                return Loc.Wire("Other players' crew are aboard your craft.");

            // Rebuild the caller's craft in place with the target's hull,
            // staging, tank fuel and battery charge.
            Mutate(destinationRuntime, craft, v =>
            {
                // Pruning against an empty set keeps no old part state, so no tank, battery or
                // seat entry of the old hull is left behind.
                VesselRuntimeState.Prune(v.State, new HashSet<string>()); // none of its old hardware survives
                v.SetBlueprint(design, true);
                // A new list is made so the two crafts don't share one stage list; the stage
                // entries themselves are the same objects.
                v.Stages = new List<StageSpec>(sourceCraft.Stages);
                // Only ids present in the source are written. Because the state was pruned first,
                // these are the only fuel and charge entries left.
                foreach ((string tankId, double fuel) in sourceCraft.State.TankFuelKg)
                    v.State.TankFuelKg[tankId] = fuel;
                foreach ((string batteryId, double charge) in sourceCraft.State.BatteryChargeKwh)
                    v.State.BatteryChargeKwh[batteryId] = charge;
                CrewSeats.SeedIfNeeded(v, world);
                // Physics is rebuilt last, after the hull, stages and fuel are all in place.
                v.RebuildPhysics();
            });

            // Retagged after the rebuild so the new parts and seeded crew are labelled as the
            // caller's.
            TagParts(craft, byPeerId, false);
            TagCrew(craft, byPeerId);
            Tell(byPeerId, Loc.Wire("Your rocket is now a copy of {0}'s.", NameOf(targetPeerId)));
            return null;
        }

        /// <summary>
        /// An orbital strike: a five-second telegraph, then a fiery removal of
        /// the player's vessel.
        /// </summary>
        private string CallStrike(string vesselId, string targetPeerId, string byName)
        {
            // Only one pending strike per vessel id; a second call while one is queued is refused.
            foreach (PendingStrike pending in _strikes)
                if (pending.VesselId == vesselId)
                    return Loc.Wire("A strike is already on its way to them.");
            // FireAt is Now + 5: called at 100.0, it fires on the first AdvanceStrikes where now
            // is at least 105.0.
            _strikes.Add(new PendingStrike(vesselId, byName, Now + 5.0));
            JsonObject aim = NetProtocol.Message("strike");
            aim["vessel"] = vesselId;
            aim["phase"] = "aim";
            aim["secs"] = 5.0;
            // The aim message goes to the world of the vessel's domain, or to the session world if
            // no domain holds it.
            Broadcast(aim, world: AuthorityRuntimeForVessel(vesselId)?.Encounter.State ?? _session.World);
            // The host's own client shows the crosshair too.
            _session.AddStrikeAim(vesselId, 5.0);
            Tell(targetPeerId, Loc.Wire("{0} called an orbital strike on you. Five seconds.", byName));
            return null;
        }

        /// <summary>
        /// Fires strikes whose five seconds are up: the craft is blown away
        /// wherever it is, same as the host's own button.
        /// </summary>
        private void AdvanceStrikes()
        {
            // Nothing queued means nothing to do.
            if (_strikes.Count == 0) return;
            double now = Now;
            // Walks backwards so RemoveAt never shifts an entry that hasn't been visited yet.
            for (int i = _strikes.Count - 1; i >= 0; i--)
            {
                PendingStrike pending = _strikes[i];
                if (now < pending.FireAt) continue;
                // The entry is removed before the lookup, so a strike whose vessel is gone is
                // dropped without a message.
                _strikes.RemoveAt(i);
                WorldState? world = AuthorityRuntimeForVessel(pending.VesselId)?.Encounter.State;
                Vessel? vessel = world?.ById(pending.VesselId);
                if (world == null || vessel == null) continue;
                // Arm it exactly as the host's own strike button does.
                world.PendingStrikes.Add(vessel.Id);
                JsonObject fire = NetProtocol.Message("strike");
                fire["vessel"] = vessel.Id;
                fire["phase"] = "fire";
                fire["b"] = vessel.PrimaryBody.Id;
                fire["x"] = vessel.State.Position.X;
                fire["y"] = vessel.State.Position.Y;
                Broadcast(fire, world: world);
                // Everyone sees the flash, the host's own client included.
                _session.AddStrikeFire(vessel.Id, vessel.PrimaryBody.Id, vessel.State.Position);
                Log?.Invoke(pending.By + " struck " + vessel.Name + " from orbit");
            }
        }

        /// <summary>
        /// Stamps the snapshot with the world's current sim time as its measured-at instant.
        /// </summary>
        internal static JsonObject PrepareVesselAdded(WorldState world, Vessel vessel,
                                                      bool replaceOwnerCopy, string owner, ulong domain,
                                                      IReadOnlyDictionary<string, string> crewOwners,
                                                      out VesselArtWire.EncodedVessel art)
            => BuildVesselAddedSnapshot(world, vessel, replaceOwnerCopy, world.SimTime, owner, domain, crewOwners, out art);

        private static JsonObject BuildVesselAddedSnapshot(WorldState world, Vessel vessel,
                                                           bool replaceOwnerCopy, double measuredAt,
                                                           string owner, ulong domain,
                                                           IReadOnlyDictionary<string, string> provenance,
                                                           out VesselArtWire.EncodedVessel art)
        {
            // A vessel is only ever announced whole: its design package plus
            // its live registers.
            JsonObject message = NetProtocol.Message("vessel_added");
            // The encoded art goes out through the parameter so the caller can index it, as
            // IndexPreparedVesselArt does.
            art = VesselWire.EncodeSnapshotWithArt(world, vessel);
            message["vessel"] = art.Vessel;
            // The instant the records above were cut from, on the sender's
            // clock.
            message["st"] = measuredAt;
            message["owner"] = owner;
            // "from" is written only when SplitSourceId holds a string.
            if (vessel.SplitSourceId is string from) message["from"] = from;
            if (vessel.SplitStaged) message["staged"] = true;
            // Who owns each crew member, not just the hull around them, so
            // every copy of the craft is built with the same owners.
            var crewOwners = new JsonObject();
            // Only crew whose id is in the provenance map get an entry. An empty object is still
            // sent when none match.
            foreach ((string _, IReadOnlyList<CrewMember> seat) in vessel.State.CrewByPart)
                foreach (CrewMember crew in seat)
                    if (provenance.TryGetValue(crew.Id, out string? seatOwner))
                        crewOwners[crew.Id] = seatOwner;
            // An astronaut's own crew member isn't in a seat, so it is added separately.
            AstronautRuntimeState? eva = vessel.State.Astronaut;
            if (eva != null && provenance.TryGetValue(eva.CrewMemberId, out string? evaOwner))
                crewOwners[eva.CrewMemberId] = evaOwner;
            message["crewOwners"] = crewOwners;
            // Domain 0 is left out of the message entirely.
            if (domain != 0)
                message["domain"] = domain;
            // When the receiver may already hold the id, the new blueprint
            // must overwrite the stale copy, not be skipped.
            if (replaceOwnerCopy)
                message["replace"] = true;
            return message;
        }

        internal void IndexPreparedVesselArt(string vesselId, VesselArtWire.EncodedVessel art)
            => ArtIndex.Index(vesselId, art);

        /// <summary>
        /// Since &amp;&amp; binds tighter than ||, this throws when the type is neither
        /// vessel_added nor vessel_removed, or the revision is missing, zero, or ahead of the
        /// committed one. Revision 5 with 4 committed throws.
        /// </summary>
        internal void DeliverPreparedStructure(JsonObject message, Peer? except,
                                               string? changedVesselId, WorldState world,
                                               VesselArtWire.EncodedVessel? art = null)
        {
            if (NetProtocol.TypeOf(message) != "vessel_added"
                && NetProtocol.TypeOf(message) != "vessel_removed"
                || !ReadAuthorityCounter(message, "structureRevision", out ulong revision)
                || revision == 0
                || revision > _authorityStructureRevision)
                throw new InvalidOperationException("Prepared structural publication has no committed revision.");
            DeliverBroadcast(message, except, changedVesselId, art, world, structure: true);
        }

        /// <summary>
        /// The opposite rule: structural types are rejected here and everything else is delivered
        /// with no changed vessel, art or world.
        /// </summary>
        internal void DeliverPreparedJourneyMessage(JsonObject message, Peer? except = null)
        {
            string type = NetProtocol.TypeOf(message);
            if (type == "vessel_added" || type == "vessel_removed")
                throw new InvalidOperationException(
                    "Structural publications require their committed revision and environment.");
            DeliverBroadcast(message, except, null, null, null, structure: false);
        }

        private void CloseFailedPreparedRecipient(Peer peer, Exception error)
        {
            // The link is closed before logging, so a logging failure can't leave it open.
            CloseFailedJourneyLink(peer);
            try
            {
                Log?.Invoke($"Prepared publication to {peer.Id} failed; reconnect required: {error.GetType().Name}: {error.Message}");
            }
            catch (Exception)
            {
                // A failing diagnostics callback must not stop delivery to
                // every other recipient.
            }
        }

        /// <summary>
        /// Close errors are swallowed so one bad link never interrupts the caller's loop.
        /// </summary>
        private static void CloseFailedJourneyLink(Peer peer)
        {
            try
            {
                peer.Link.Close();
            }
            catch (Exception)
            {
                // Already-closed links reject close; delivery continues.
            }
        }

        /// <summary>
        /// Wraps its arguments into a route, passing false and null for the last two constructor
        /// values.
        /// </summary>
        internal PreparedAuthorityRoute PrepareAuthorityRoute(
            Peer peer, EncounterSimulator finalCheckpointView,
            EncounterCheckpointAddress address,
            uint generation, ulong structureRevision,
            string? activeVesselId, ulong focusRevision)
            => new PreparedAuthorityRoute(
                this, peer, finalCheckpointView, address, generation, structureRevision,
                activeVesselId, focusRevision,
                false, null);

        private void BeginProgramAuthorityFrame()
        {
            WorldState world = _session.World;
            var state = world.Progression.Program;
            // With no program, or with research, funding and contracts all off, the canonical
            // state is cleared and nothing is published.
            if (state == null ||
                (!state.Rules.Research && !state.Rules.Funding && !state.Rules.Contracts))
            {
                _canonicalProgram = null;
                _canonicalProgramProof = null;
                return;
            }
            // Adopts the root's program only when none is held yet or the root still holds the
            // canonical reference. Otherwise the canonical copy wins and is written back over the
            // root below.
            if (_canonicalProgram == null || ReferenceEquals(world.Progression.Program, _canonicalProgram))
            {
                _canonicalProgram = world.Progression.Program;
                _canonicalProgramProof = world.MissionStates;
            }
            PublishCanonicalProgramToRoot();
        }

        /// <summary>
        /// Gives a domain world its own snapshot of the canonical program before it steps, so the
        /// step can't change the canonical copy directly.
        /// </summary>
        private void PrepareProgramAuthorityStep(WorldState world)
        {
            if (_canonicalProgram == null) return;
            // Finds the domain owning this world. Replay is on while its tick is behind its
            // published tick: tick 40 with 42 published replays.
            foreach (AuthorityDomainRuntime runtime in _authorityDomains)
                if (ReferenceEquals(runtime.Encounter.State, world))
                {
                    runtime.Encounter.SetProgramReplay(
                        runtime.Encounter.Tick < runtime.PublishedTick);
                    break;
                }
            world.Progression.Program = _canonicalProgram.Snapshot();
            // Missions are derivative of tracking evidence, not an authority
            // domain. Even an empty canonical proof must reset a root copy left
            // behind by an older complete domain.
            world.MissionStates = _canonicalProgramProof;
        }

        private void CommitProgramAuthorityStep(WorldState accepted)
        {
            // Nothing is taken back when there is no canonical program or the accepted world lost
            // its program.
            if (_canonicalProgram == null || accepted.Progression.Program == null) return;
            // A snapshot is kept so later steps on the accepted world can't change the canonical
            // copy.
            _canonicalProgram = accepted.Progression.Program.Snapshot();
            _canonicalProgramProof = accepted.MissionStates;
            // A domain world other than the root merges its progression into the root
            // monotonically; the root itself needs no merge.
            if (!ReferenceEquals(accepted, _session.World))
                _session.World.Progression.MergeMonotonicFrom(accepted.Progression);
            PublishCanonicalProgramToRoot();
        }

        private void PublishCanonicalProgramToRoot()
        {
            if (_canonicalProgram == null || _canonicalProgramProof == null) return;
            // The root gets the canonical reference itself, not a snapshot.
            _session.World.Progression.Program = _canonicalProgram;
            _session.World.MissionStates = _canonicalProgramProof;
        }

        private void PublishProgramAuthorityState(bool force = false)
        {
            if (_canonicalProgram == null || _canonicalProgramProof == null) return;
            // Drops recipients who are no longer present and joined, so a peer who rejoins counts
            // as new.
            _programRecipients.RemoveWhere(id => !_peers.Any(p => p.Id == id && p.Joined));
            // Any joined peer not yet sent the program forces a send below.
            bool newJoiners = _peers.Any(p => p.Joined && !_programRecipients.Contains(p.Id));
            // With no connected peers nothing is broadcast, and the stamp and revision stay
            // unchanged.
            if (ConnectedPeerCount == 0) return;
            var state = _canonicalProgram;
            // The stamp sums up visible program changes through funds, science, debt, counts and
            // the proof. An equal stamp means nothing worth resending.
            var stamp = new ProgramPublicationStamp(
                state.Economy.Funds,
                state.Economy.Science,
                state.Economy.AdvanceDebt,
                state.Economy.Transactions.Count,
                state.Economy.ResearchedTechnologyIds.Count,
                state.Contracts.NextSequence,
                state.Contracts.Active.Count(),
                state.Contracts.PinnedInstanceId,
                state.Milestones.Completed.Count,
                _canonicalProgramProof);
            // Unforced sends with no new joiners need a changed stamp and at least 0.5 s since the
            // last send. Published at 10.0 with funds changed at 10.3, the send waits until 10.5.
            if (!force && !newJoiners &&
                (stamp == _publishedProgramStamp || Now - _programPublishedAt < 0.5))
                return;
            // checked makes a revision past the ulong maximum throw before anything is sent. The
            // stored counter moves only after the broadcast.
            ulong revision = checked(_programPublicationRevision + 1UL);
            var message = ProgramWire.Encode(
                state, _canonicalProgramProof, _authoritySessionId, revision);
            Broadcast(message);
            _programPublicationRevision = revision;
            _publishedProgramStamp = stamp;
            _programPublishedAt = Now;
            // Every joined peer is marked as having the current program.
            foreach (Peer peer in _peers)
                if (peer.Joined) _programRecipients.Add(peer.Id);
        }

        public static string ProgramPermissionRefusal
            => Loc.Wire("Only the host or a co-host can change the shared program.");

        /// <summary>
        /// Runs one program action on the host's own behalf.
        /// </summary>
        public ProgramActionOutcome ExecuteProgramActionAsHost(ProgramActionKind action, string? target)
            => ExecuteProgramAction(_session.World, action, target);

        /// <summary>
        /// Applies one action to a fresh snapshot in the given world, letting the action see
        /// vessels across every domain.
        /// </summary>
        private ProgramActionOutcome ExecuteProgramAction(WorldState context, ProgramActionKind action, string? target)
        {
            BeginProgramAuthorityFrame();
            if (_canonicalProgram == null)
                return new ProgramActionOutcome(action, target, false,
                    Loc.Wire("This world has no enabled program systems."), null);
            context.Progression.Program = _canonicalProgram.Snapshot();
            context.MissionStates = _canonicalProgramProof;
            ProgramActionOutcome outcome = ProgramActions.Apply(
                context, action, target, _authorityDomains.SelectMany(runtime => runtime.Encounter.State.Vessels));
            if (outcome.Succeeded)
            {
                // On success the result becomes canonical and is broadcast at once, bypassing the
                // throttle.
                CommitProgramAuthorityStep(context);
                PublishProgramAuthorityState(force: true);
                return outcome;
            }
            // On failure the canonical program is unchanged, and the root gets the canonical
            // reference back in place of the snapshot.
            PublishCanonicalProgramToRoot();
            return outcome;
        }

        /// <summary>
        /// A client asking for an action on the shared program. The reply rides
        /// the control lane, so a copy is not lost to a full datagram queue.
        /// </summary>
        private bool HandleProgramAction(Peer peer, JsonObject message)
        {
            if (NetProtocol.TypeOf(message) != "program_action") return false;
            // Messages from peers not yet joined are consumed without a reply.
            if (!peer.Joined) return true;
            ProgramActionKind action = default;
            string? target = NetProtocol.OptStr(message, "target");
            // The parse result is kept and checked only after the request id is recorded, so a bad
            // action still uses up its id.
            bool actionKind = System.Enum.TryParse(NetProtocol.Str(message, "action"), out action) &&
                              System.Enum.IsDefined(action);
            // A missing or zero request id, or a session that is not this one, is answered with
            // sequence 0.
            if (!ReadAuthorityCounter(message, "req", out ulong sequence) || sequence == 0 ||
                !Guid.TryParseExact(NetProtocol.Str(message, "session"), "N", out Guid session) ||
                session != _authoritySessionId)
            {
                SendProgramActionResult(peer, 0, new ProgramActionOutcome(
                    action, target, false,
                    Loc.Wire("This program request belongs to an expired session."), null));
                return true;
            }
            // The fingerprint covers the raw action text and target and tells a resend apart from
            // a different request that reuses an id.
            string fingerprint;
            try
            {
                using var content = new ContentHashWriter();
                content.String(NetProtocol.Str(message, "action"));
                content.String(target);
                fingerprint = content.Finish();
            }
            catch (EncoderFallbackException)
            {
                // Text that can't be encoded is refused under its sequence before the request is
                // recorded.
                SendProgramActionResult(peer, sequence, new ProgramActionOutcome(
                    action, null, false,
                    Loc.Wire("Invalid program action text."), null));
                return true;
            }
            // Each peer's record is made on first use; making one also drops records of peers who
            // are no longer joined.
            if (!_programRequests.TryGetValue(peer, out ProgramRequests? requests))
            {
                foreach (Peer old in _programRequests.Keys.Where(p => !p.Joined).ToArray())
                    _programRequests.Remove(old);
                _programRequests.Add(peer, requests = new ProgramRequests());
            }
            // Ids must increase. With Last 7, a resent 7 with the same text gets the cached reply,
            // a 7 with other text is refused, and 6 is refused as already processed.
            if (sequence <= requests.Last)
            {
                if (sequence == requests.Last && requests.Fingerprint != fingerprint)
                    SendProgramActionResult(peer, sequence, new ProgramActionOutcome(
                        action, target, false,
                        Loc.Wire("This request id was already used for a different program action."), null));
                else if (sequence == requests.Last && requests.Result is { } cached)
                    SendProgramReply(peer, cached);
                else
                    SendProgramActionResult(peer, sequence, new ProgramActionOutcome(
                        action, target, false,
                        Loc.Wire("This program request has already been processed."), null));
                return true;
            }
            // The id is recorded before the permission and validity checks, so refused requests
            // also use it up.
            requests.Last = sequence;
            requests.Fingerprint = fingerprint;
            ProgramActionOutcome outcome;
            // Checked in order: co-host permission, a valid action and a target of at most 140
            // chars, being in sync, then a loaded domain.
            if (!peer.CoHost)
                outcome = new ProgramActionOutcome(action, target, false, ProgramPermissionRefusal, null);
            else if (!actionKind || (target != null && target.Length > 140))
                outcome = new ProgramActionOutcome(
                    action, null, false,
                    Loc.Wire("Invalid program action."), null);
            else if (InBubble(peer.Id))
                outcome = new ProgramActionOutcome(action, target, false, OutOfSyncRefusal, null);
            else
            {
                // The action runs against the world of the requesting peer's own domain.
                AuthorityDomainRuntime? runtime = AuthorityRuntimeForPeer(peer.Id);
                if (runtime == null)
                    outcome = new ProgramActionOutcome(
                        action, target, false,
                        Loc.Wire("The shared program is unavailable while this star system is loading."), null);
                else outcome = ExecuteProgramAction(
                    runtime.Encounter.State, action, target);
            }
            // The reply is cached so a resend of the same id gets the same answer.
            requests.Result = ProgramWire.ActionResult(
                outcome, _authoritySessionId, sequence);
            SendProgramReply(peer, requests.Result);
            return true;
        }

        private void SendProgramActionResult(Peer peer, ulong sequence,
                                             ProgramActionOutcome result)
            => SendProgramReply(peer, ProgramWire.ActionResult(
                result, _authoritySessionId, sequence));

        private void SendProgramReply(Peer peer, JsonObject message)
        {
            // The probe sees each reply before it is sent.
            ProgramActionReplyProbe?.Invoke(message);
            SendPeerMessage(peer, message, PacketLane.Control);
        }

        /// <summary>
        /// Sends each remote pilot the log of the flight program running on
        /// their craft whenever it changes, at most four times a second.
        /// </summary>
        private void PublishProgramLogs()
        {
            // With no log records and no pilots there is nothing to send or prune.
            if (_programLogSent.Count == 0 && _authorityPilots.Count == 0) return;
            double now = Now;
            if (now < _nextProgramLogs) return;
            // At most one pass every 0.25 s, whether or not anything is sent.
            _nextProgramLogs = now + 0.25;
            // Records of peers no longer piloting are collected into a reused list first, so the
            // dictionary isn't changed while it is being enumerated.
            _programLogStale.Clear();
            foreach (string peerId in _programLogSent.Keys)
                if (!_authorityPilots.ContainsKey(peerId)) _programLogStale.Add(peerId);
            foreach (string peerId in _programLogStale) _programLogSent.Remove(peerId);
            foreach ((string peerId, PilotAuthorityBinding binding) in _authorityPilots)
            {
                // The host and pilots without control are skipped, as are pilots whose automation
                // isn't a flight program.
                if (peerId == HostPeerId || !binding.Pilot.HasControl) continue;
                if (binding.Pilot.Automation is not FlightProgramRunner runner) continue;
                Peer? peer = PeerById(peerId);
                if (peer == null || !peer.Joined) continue;
                // Resends only when the runner instance changed or its log version moved since the
                // last send.
                if (_programLogSent.TryGetValue(peerId, out (FlightProgramRunner Runner, int Version) sent) &&
                    ReferenceEquals(sent.Runner, runner) && sent.Version == runner.LogVersion)
                    continue;
                _programLogSent[peerId] = (runner, runner.LogVersion);
                SendPeerMessage(peer, NetProtocol.ProgramLogMessage(binding.Pilot.VesselId, runner), PacketLane.Control);
            }
        }

        /// <summary>
        /// Runs the recovered-craft operation under the host's own peer id.
        /// </summary>
        public bool OperateRecoveredCraftAsHost(
            string id, long revision, string operation,
            GridBlueprint? design, out string refusal)
            => OperateRecoveredCraft(HostPeerId, id, revision, operation, design,
                                     out refusal);

        /// <summary>
        /// Raises the root and every domain to the highest next recovered-service revision among
        /// them: root 12 with domains 9 and 15 all become 15.
        /// </summary>
        private void ShareRecoveredServiceSequences()
        {
            long sequence = _session.World.NextRecoveredServiceRevision;
            foreach (AuthorityDomainRuntime runtime in _authorityDomains)
                sequence = Math.Max(sequence, runtime.Encounter.State.NextRecoveredServiceRevision);
            _session.World.RestoreRecoveredServiceSequence(sequence);
            foreach (AuthorityDomainRuntime runtime in _authorityDomains)
                runtime.Encounter.State.RestoreRecoveredServiceSequence(sequence);
        }

    }
}
