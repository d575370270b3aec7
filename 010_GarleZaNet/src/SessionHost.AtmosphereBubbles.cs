using System.Text.Json.Nodes;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;
using GarleZa.Net.Transport;
using GarleZa.Persistence;

namespace GarleZa.Net;

public sealed partial class SessionHost {
    public Func<string> BugReportProcessFacts { get; set; }

    /// <summary>Someone's bubble of in-atmosphere physics: their craft, simulated on their own end.</summary>
    private void HandleBubbleHull(Bubble bubble, JsonObject message) {
        if (bubble.Journey != null) return;
        if (message["vessel"] is not JsonObject node) return;
        string id = NetProtocol.Str(node, "id");
        // A bubble only changes craft it is already answering for: its own, or one in the group it was admitted with.
        if (!bubble.Check.KnowsVessel(id)) return;
        // The budget on both ends: a hull too large for the server to hold is refused before it is restored, exactly as
        // the client has long decoded with the same limit.
        if (!JsonShape.Within(node, MaximumHullNodes, MaximumHullArray)) {
            Log?.Invoke("Ignored a hull from " + bubble.Owner.Name + ": larger than any craft a shared world accepts");
            return;
        }
        Vessel vessel = RestoreBubbleVessel(bubble, message, node);
        // A hull that rebuilds under a different id than the one checked above is dropped, so
        // KnowsVessel always judged the craft that lands.
        if (vessel == null || vessel.Id != id) return;
        WorldState world = bubble.World;
        Vessel replacing = world.ById(id);
        // A craft already in the world that this bubble does not hold is not this bubble's to replace.
        if (replacing != null && !bubble.Vessels.Contains(id)) return;
        _bubbleScratch.Clear();
        // The refusal check sees the group as it would stand after this hull: the bubble's other
        // held craft plus the new one in place of any old copy.
        List<Vessel> prospective = new();
        foreach (string bubbleVessel in bubble.Vessels) {
            if (bubbleVessel == id) continue;
            Vessel kept = world.ById(bubbleVessel);
            if (kept != null) prospective.Add(kept);
        }
        prospective.Add(vessel);
        string refusal = bubble.Check.Refusal(prospective, BubbleFuelUnbounded(bubble));
        if (refusal != null) {
            Log?.Invoke("Ignored a hull from " + bubble.Owner.Name + ": " + Loc.Show(refusal));
            return;
        }
        double hullBubbleTime = NetProtocol.Num(message, "bt", bubble.BubbleTime);
        vessel.Remote = true;
        vessel.Ghost = true;
        // A hull clock outside the window is not refused; it falls back to the bubble's last
        // clock.
        vessel.TimelineTime = BubbleClockInWindow(bubble, hullBubbleTime) ? hullBubbleTime : bubble.BubbleTime;
        vessel.LeaseOwnerId = LeaseOwner(id);
        bool persistent = replacing == null || !VesselWire.SameHull(replacing, vessel);
        if (replacing != null) world.ReplaceVessel(replacing, vessel);
        else world.AddVessel(vessel);
        // Only a newly added craft can start a lease; a replacement keeps whatever lease it had.
        if (replacing == null && VesselKindPolicy.IsControllable(vessel) && HasCrewOf(vessel, bubble.Owner.Id)) {
            _leases[id] = bubble.Owner.Id;
            bubble.Owner.Leases.Add(id);
        }
        vessel.LeaseOwnerId = LeaseOwner(id);
        bubble.Vessels.Add(id);
        _bubbleVessels[id] = bubble;
        // The owner may have corrected it to where it is now; the thrust they applied that moment must not be spread
        // forwards across the warp from an older position.
        if (replacing != null && bubble.Motion.ContainsKey(id)) {
            // No anchor, so the next relay starts from the corrected position at its own clock.
            bubble.Motion[id] = (vessel.TimelineTime, null);
            // End a held cruise: a correction is a position of its own, not one more report of the last.
            bubble.MotionReceivedAt[id] = Now;
        }
        // A repeat of what the world already holds is a motion update for its peers, but no reason to store a hull.
        if (!persistent) return;
        VesselArtWire.EncodedVessel hullArt;
        JsonObject hull = BuildVesselAdded(vessel, false, world, out hullArt);
        AttachOwners(hull, vessel, true);
        // Peers get the hull stamped with the bubble's clock domain and time, not the world's.
        hull["domain"] = bubble.Clock;
        hull["st"] = vessel.TimelineTime;
        Broadcast(hull, bubble.Owner, id, hullArt, world);
    }

    /// <summary>Rebuilds a craft from a hull its client sent, or null. Never throws: a hull that cannot be rebuilt is dropped.</summary>
    /// <remarks>
    /// A craft-art hash counts only if the message carries the exact body it names, or the host already holds it;
    /// any other hash makes the whole hull unreadable.
    /// </remarks>
    private Vessel RestoreBubbleVessel(Bubble bubble, JsonObject message, JsonObject node) {
        try {
            IReadOnlyList<string> hashes = null;
            if (message["art"] is JsonArray art) {
                JsonObject sent = message["artData"] as JsonObject;
                var adopted = new string[art.Count];
                for (int i = 0; i < adopted.Length; i++) {
                    // Any malformed or unresolvable hash refuses the whole hull, not just that
                    // entry; adopted keeps the art list's order.
                    if (art[i] is not JsonValue value || !value.TryGetValue<string>(out string hash) || !VesselArtWire.IsHash(hash)) return null;
                    // Unless the folder arrived with that exact body, such an entry is only a claim about content already on
                    // our side.
                    if (sent?[hash] is JsonValue body && body.TryGetValue<string>(out string bytes) && string.Equals(VesselArtWire.Hash(bytes), hash, StringComparison.Ordinal)) adopted[i] = bytes;
                    else if (!ArtIndex.TryGet(hash, out string held)) return null;
                    else adopted[i] = held;
                }
                hashes = adopted;
            }
            VesselSnapshot snapshot = VesselWire.DecodeSnapshot(node, hashes);
            WorldState world = bubble.World;
            // Built once per bubble and reused for every later hull.
            bubble.Template ??= SavegameAdapter.ToSavegame(world, "bubble", world.SolarSystem.Sun.Id, GridBlueprint.Empty, _session.StartStructureId, false);
            List<Vessel> restored = SavegameAdapter.RestoreVessels(world, bubble.Template, new[] { snapshot });
            // Anything but exactly one restored craft counts as unreadable.
            return restored.Count == 1 ? restored[0] : null;
        } catch (Exception error) when (error is not OutOfMemoryException) {
            Log?.Invoke("Ignored an unreadable bubble craft: " + error.Message);
            return null;
        }
    }

    /// <summary>Takes one of a player's bubble craft out of the server's world and, if asked, off everyone's screen.</summary>
    private void RemoveBubbleProjection(Bubble bubble, string id, bool publish = true) {
        bubble.Vessels.Remove(id);
        bubble.Motion.Remove(id);
        bubble.MotionReceivedAt.Remove(id);
        bubble.MotionRate.Remove(id);
        _bubbleVessels.Remove(id);
        Vessel vessel = bubble.World.ById(id);
        // A projection is transient: one that was this client's to keep already crossed the world boundary.
        if (vessel is { Remote: true }) bubble.World.RemoveVessel(vessel);
        // The lease may be held by a peer other than this bubble's owner, so it is cleared from
        // whoever holds it.
        if (_leases.Remove(id, out string leased)) PeerById(leased)?.Leases.Remove(id);
        if (!publish) return;
        JsonObject removed = NetProtocol.Message("vessel_removed");
        removed["id"] = id;
        Broadcast(removed, bubble.Owner, id, null, bubble.World);
    }

    /// <summary>A player's bubble answered: the craft it is simulating become this host's, and the ship drew from its own fuel.</summary>
    private void HandleBubbleSync(Bubble bubble, JsonObject message) {
        if (NetProtocol.Bool(message, "abandon", false)) {
            AbandonBubbleGrant(bubble, message);
            return;
        }
        if (bubble.Journey != null) return;
        // Ordering is a transaction identity, not a target clock.
        if (!ReadAuthorityCounter(message, "seq", out ulong sequence) || sequence == 0) return;
        if (sequence <= bubble.SyncSequence) {
            Log?.Invoke($"Ignored a repeated SYNC from {bubble.Owner.Name} (seq {sequence}, last {bubble.SyncSequence})");
            return;
        }
        // The sequence is recorded before any check, so a refused sync still uses up its number
        // and a resend under the same sequence is ignored as a repeat.
        bubble.SyncSequence = sequence;
        // A missing clock reads as NaN, so it has to pass the same window check as any reported
        // value.
        double reported = NetProtocol.Num(message, "bt", double.NaN);
        if (!BubbleClockInWindow(bubble, reported)) {
            RefuseBubbleSync(bubble, sequence,
                $"its clock {reported.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)} is outside {bubble.BubbleTime.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)} (the clock it last reported) to {BubbleClockCeiling(bubble, Now).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}",
                BubbleSyncClockRefusedNotice);
            return;
        }
        // More than 512 craft refuses the sync outright.
        if (message["vessels"] is not JsonArray nodes || nodes.Count > 512) {
            RefuseBubbleSync(bubble, sequence, "its craft list is missing or too long");
            return;
        }
        var synced = new List<Vessel>(nodes.Count);
        foreach (JsonNode item in nodes) {
            // One unreadable craft refuses the whole sync, unlike a craft outside the group, which
            // is only skipped.
            if (item is not JsonObject wrapper || wrapper["vessel"] is not JsonObject node
                || RestoreBubbleVessel(bubble, wrapper, node) is not { } vessel) {
                RefuseBubbleSync(bubble, sequence, "a craft in it could not be read");
                return;
            }
            // A node this bubble never answered for is not part of the claim: taking it would let one client extend
            // another's lease.
            if (!bubble.Check.KnowsVessel(vessel.Id)) {
                Log?.Invoke($"Left {vessel.Id} out of the sync of {bubble.Owner.Name}: it is not part of their group");
                continue;
            }
            synced.Add(vessel);
        }
        string why = bubble.Check.Refusal(synced, BubbleFuelUnbounded(bubble));
        if (why != null) {
            RefuseBubbleSync(bubble, sequence, why);
            return;
        }
        List<RopePair> ropes;
        // Unreadable ropes do not refuse the sync; the craft commit with none, so every rope
        // touching them is removed.
        try { ropes = new List<RopePair>(SavegameCodec.DecodeRopePairs(message["ropes"])); }
        catch (Exception error) when (error is not OutOfMemoryException) { ropes = new List<RopePair>(); }
        double delta = CommitBubble(bubble, synced, reported, ropes);
        JsonObject reply = NetProtocol.Message(BubbleSynced);
        reply["seq"] = sequence;
        reply["time"] = bubble.World.SimTime;
        reply["delta"] = delta;
        SendPeerMessage(bubble.Owner, reply, PacketLane.Control);
        Log?.Invoke($"{bubble.Owner.Name} synced {synced.Count} craft ({FormatTimeGap(Math.Abs(delta))} back)");
    }

    internal static string BubbleGrantAbandonedNotice =>
        Loc.Wire("Your craft could not be loaded here, so it stayed where it was.");

    /// <summary>The client could not take its warp grant. Put the entry back, as for any refused sync.</summary>
    private void AbandonBubbleGrant(Bubble bubble, JsonObject message) {
        ReadAuthorityCounter(message, "seq", out ulong sequence);
        if (bubble.Journey != null) return;
        Log?.Invoke(bubble.Owner.Name + " could not take their warp grant; their craft stay where they left sync");
        RestoreBubbleEntry(bubble, sequence, BubbleGrantAbandonedNotice);
    }

    /// <summary>Puts a bubble's craft back to how they were before it went physical, and puts it back on everyone's screen.</summary>
    private void RefuseBubbleSync(Bubble bubble, ulong sequence, string why, string notice = null) {
        notice ??= BubbleSyncRefusedNotice;
        Log?.Invoke("Refused the sync of " + bubble.Owner.Name + ": " + why);
        RestoreBubbleEntry(bubble, sequence, notice);
    }

    internal static string JourneyStartFailedNotice =>
        Loc.Wire("The journey could not start here. Try again in a moment.");

    internal static string BubbleSyncRefusedNotice =>
        Loc.Wire("Your craft could not be synced and was put back where it left sync.");

    internal static string BubbleSyncClockRefusedNotice =>
        Loc.Wire("Your craft could not be synced: its warp clock did not match the server's record of your warp, so it was put back where it left sync.");

    /// <summary>Turns a bubble's craft into the server's, at the clock they were reported at, and announces that fact.</summary>
    private double CommitBubble(Bubble bubble, List<Vessel> vessels, double bubbleTime, List<RopePair> ropes, bool deferPublication = false) {
        WorldState world = bubble.World;
        AuthorityDomainRuntime domain = bubble.Runtime;
        // Every craft's clock is rebased onto the shared timeline.
        double delta = world.SimTime - bubbleTime;
        KeepEntryLocks(vessels, bubble.Entry, PlayerKey(bubble.Owner.Id));
        var kept = new HashSet<string>(StringComparer.Ordinal);
        foreach (Vessel vessel in vessels) kept.Add(vessel.Id);
        // Anything that was a ghost of them a moment ago but is not in this sync is not theirs any more.
        foreach (string stale in new List<string>(bubble.Vessels)) if (!kept.Contains(stale)) RemoveBubbleProjection(bubble, stale, !deferPublication);

        foreach (Vessel vessel in vessels) {
            WorldState.RelabelVessel(vessel, delta);
            // NaN marks the craft as off any bubble clock once it is on the shared timeline.
            vessel.TimelineTime = double.NaN;
            vessel.Remote = false;
            vessel.Ghost = true; // so it cannot strike anything until it no longer overlaps — nor can anything strike it
            vessel.FrozenByHost = false;
            vessel.LeaseOwnerId = LeaseOwner(vessel.Id);
            Vessel replacing = world.ById(vessel.Id);
            bool persistent = replacing == null || !VesselWire.SameHull(replacing, vessel);
            if (replacing != null) world.ReplaceVessel(replacing, vessel);
            else world.AddVessel(vessel);
            // A lease is granted only when nobody holds one, so syncing never takes a craft away
            // from another player.
            if (replacing == null && LeaseOwner(vessel.Id) == null && VesselKindPolicy.IsControllable(vessel) && HasCrewOf(vessel, bubble.Owner.Id)) {
                _leases[vessel.Id] = bubble.Owner.Id;
                bubble.Owner.Leases.Add(vessel.Id);
                vessel.LeaseOwnerId = bubble.Owner.Id;
            }
            // Recorded even when publication is deferred, so the published-hull books match the
            // world.
            _publishedHulls[vessel.Id] = new VesselWire.HullKey(vessel);
            _publishedHullWorlds[vessel.Id] = world;
            _syncGhosts.Add(vessel.Id);
            if (persistent && !deferPublication) {
                JsonObject hull = BuildVesselAdded(vessel, false, world, out VesselArtWire.EncodedVessel hullArt);
                AttachOwners(hull, vessel, true);
                Broadcast(hull, bubble.Owner, vessel.Id, hullArt, world);
            }
        }
        // Ropes touching a synced craft are replaced by the ones the bubble reported, where both ends are kept.
        world.RopePairs.RemoveAll(pair => kept.Contains(pair.VesselIdA) || kept.Contains(pair.VesselIdB));
        foreach (RopePair pair in ropes) {
            if (kept.Contains(pair.VesselIdA) && kept.Contains(pair.VesselIdB) && RopeLooksPhysical(pair)) world.RopePairs.Add(new RopePair(pair));
        }
        // Everyone hears who holds each synced craft now.
        foreach (Vessel vessel in vessels) {
            // With deferred publication no lease message is sent at all.
            if (deferPublication) break;
            string owner = LeaseOwner(vessel.Id);
            if (owner != null) {
                JsonObject leased = NetProtocol.Message("lease_changed");
                leased["vessel"] = vessel.Id;
                leased["owner"] = owner;
                Broadcast(leased, null, null, null, null);
            }
        }

        // Runs after every craft is in the world, and removes the bubble from _bubbles before the
        // scheduler commits membership.
        ForgetBubble(bubble, !deferPublication);
        domain.Encounter.ResetAfterExternalMutation();
        _authorityScheduler.CommitMembership(domain.Domain, Now);
        if (!deferPublication) ReturnPiecesSplitOffClock(bubble.Owner, world, vessels, bubble.Entry, null);
        if (!deferPublication) SynchronizeAuthorityPilots();
        // Checked at once, so craft that overlap nothing become solid in this same call.
        RefreshSyncGhosts();
        PublishClocksNow();
        return delta;
    }

    /// <summary>Only a rope with finite, in-range measures is kept from a bubble sync.</summary>
    private static bool RopeLooksPhysical(RopePair pair) {
        const double extensionLimitMetres = MaximumReportedRopeMetres;
        // Length must be in (0, limit]; stiffness and damping may be absent, but if present must
        // be finite and non-negative.
        return double.IsFinite(pair.MaxLength) && pair.MaxLength is > 0 and <= extensionLimitMetres &&
            (pair.Stiffness is not { } stiffness || (double.IsFinite(stiffness) && stiffness >= 0)) &&
            (pair.Damping is not { } damping || (double.IsFinite(damping) && damping >= 0)) &&
            double.IsFinite(pair.AnchorLocalA.X) && double.IsFinite(pair.AnchorLocalA.Y) &&
            double.IsFinite(pair.AnchorLocalB.X) && double.IsFinite(pair.AnchorLocalB.Y);
    }

    /// <summary>Drops a bubble from the host's books once its craft are back in the shared world.</summary>
    private void ForgetBubble(Bubble bubble, bool notify = true) {
        LogBubbleRate(bubble, true);
        if (notify) OperatorLine($"{bubble.Owner.Name} is back in sync with {bubble.Vessels.Count} craft (clock {bubble.Clock})");
        foreach (string id in bubble.Vessels) _bubbleVessels.Remove(id);
        bubble.Vessels.Clear();
        bubble.Motion.Clear();
        bubble.MotionRate.Clear();
        _bubbles.Remove(bubble.Owner.Id);
        // New bubbles for this player are held off for half a second after this one ends.
        _bubbleCooldown[bubble.Owner.Id] = Now + 0.5;
        bubble.Owner.BubbleEndedAt = Now;
    }

    /// <summary>Commits the craft as they were when the bubble began, and tells the owner they were put back.</summary>
    private void RestoreBubbleEntry(Bubble bubble, ulong sequence, string reason) {
        // Callers check Journey first; reaching here with a journey is a logic error.
        if (bubble.Journey != null) throw new InvalidOperationException("An admitted journey must not be replaced by its old physical entry.");
        var entry = new List<Vessel>(bubble.Entry.Count);
        foreach (Vessel vessel in bubble.Entry) entry.Add(bubble.World.CloneEncounterVessel(vessel));
        // Committed at the entry clock with no ropes; the owner then gets each craft with a fresh
        // structure revision.
        double delta = CommitBubble(bubble, entry, bubble.EntryTime, new List<RopePair>());
        foreach (Vessel vessel in entry) {
            JsonObject added = BuildVesselAdded(vessel, true, bubble.World, out VesselArtWire.EncodedVessel art);
            DeliverStructureTo(bubble.Owner, added, art);
        }
        JsonObject ended = NetProtocol.Message(BubbleEnded);
        ended["seq"] = sequence;
        ended["time"] = bubble.World.SimTime;
        ended["delta"] = delta;
        ended["restored"] = true;
        ended["reason"] = reason;
        SendPeerMessage(bubble.Owner, ended, PacketLane.Control);
    }

    /// <summary>Ends a bubble from the host's side: its craft are kept where they are if they pass, otherwise put back.</summary>
    private void EndBubble(Bubble bubble, string reason) {
        if (bubble.Journey != null) {
            HoldJourney(bubble, false, reason);
            return;
        }
        WorldState world = bubble.World;
        var leaving = new List<Vessel>(bubble.Vessels.Count);
        foreach (string id in bubble.Vessels) {
            Vessel vessel = world.ById(id);
            // Only remote projections leave; a held id with no remote craft is dropped by the
            // commit as stale.
            if (vessel is { Remote: true }) leaving.Add(world.CloneEncounterVessel(vessel));
        }
        // One failing craft puts the whole group back at its entry.
        if (bubble.Check.Refusal(leaving, BubbleFuelUnbounded(bubble)) != null) {
            RestoreBubbleEntry(bubble, 0, reason ?? Loc.Wire("Your craft was put back where it left sync."));
            return;
        }
        double delta = CommitBubble(bubble, leaving, bubble.BubbleTime, CollectRopes(world, leaving));
        // The commit stands even if the owner has left; only the messages to them are skipped.
        if (!bubble.Owner.Joined || !_peers.Contains(bubble.Owner)) return;
        foreach (Vessel vessel in leaving) {
            JsonObject added = BuildVesselAdded(world.ById(vessel.Id), true, world, out VesselArtWire.EncodedVessel art);
            DeliverStructureTo(bubble.Owner, added, art);
        }
        JsonObject ended = NetProtocol.Message(BubbleEnded);
        ended["time"] = world.SimTime;
        ended["delta"] = delta;
        if (reason != null) ended["reason"] = reason;
        SendPeerMessage(bubble.Owner, ended, PacketLane.Control);
    }

    /// <summary>Sends one craft's structure to a player under a fresh structure revision.</summary>
    private void DeliverStructureTo(Peer peer, JsonObject message, VesselArtWire.EncodedVessel art) {
        // Checked, so an exhausted revision counter throws rather than wrapping to an older
        // revision.
        message["structureRevision"] = checked(++_authorityStructureRevision);
        peer.AuthorityMotionPublished.Remove(NetProtocol.Str((JsonObject)message["vessel"], "id"));
        DeliverStructure(peer, message, art);
    }

    /// <summary>The world's ropes whose both ends are among the given craft.</summary>
    private static List<RopePair> CollectRopes(WorldState world, List<Vessel> vessels) {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (Vessel vessel in vessels) ids.Add(vessel.Id);
        var ropes = new List<RopePair>();
        foreach (RopePair pair in world.RopePairs) {
            if (ids.Contains(pair.VesselIdA) && ids.Contains(pair.VesselIdB)) ropes.Add(pair);
        }
        return ropes;
    }

    /// <summary>Ends the bubble holding a craft, if any and not on a journey; true when one was ended.</summary>
    internal bool EnsureSynced(string vesselId, string reason) {
        if (!_bubbleVessels.TryGetValue(vesselId, out Bubble bubble)) return false;
        if (bubble.Journey != null) return false;
        EndBubble(bubble, reason);
        return true;
    }

    /// <summary>Ends every bubble that is not on a journey, and says how many.</summary>
    internal int EndAllBubbles(string reason) {
        int ended = 0;
        // A copy, because EndBubble removes the bubble from _bubbles; bubbles on a journey are
        // neither ended nor counted.
        foreach (Bubble bubble in new List<Bubble>(_bubbles.Values)) {
            if (bubble.Journey != null) continue;
            EndBubble(bubble, reason);
            ended++;
        }
        return ended;
    }

    private void EndBubbleOf(Peer peer, string reason) {
        if (_bubbles.TryGetValue(peer.Id, out Bubble bubble)) EndBubble(bubble, reason);
    }

    /// <summary>Lets a freshly synced craft collide again once it no longer overlaps anything solid.</summary>
    private void RefreshSyncGhosts() {
        if (_syncGhosts.Count == 0) return;
        _bubbleScratch.Clear();
        foreach (string id in _syncGhosts) {
            WorldState world = AuthorityRuntimeForVessel(id)?.Encounter.State;
            Vessel vessel = world?.ById(id);
            // A vanished or again-remote craft stops being tracked without its Ghost flag being
            // touched.
            if (vessel is null || vessel.Remote) {
                _bubbleScratch.Add(id);
            } else if (!Overlaps(world, vessel)) {
                vessel.Ghost = false;
                _bubbleScratch.Add(id);
            }
        }
        // Removed after the loop so _syncGhosts is not changed while it is enumerated.
        foreach (string id in _bubbleScratch) _syncGhosts.Remove(id);
    }

    private bool Overlaps(WorldState world, Vessel vessel) => Overlaps(world.Vessels, _syncGhosts, vessel);

    private static bool Overlaps(IReadOnlyList<Vessel> vessels, IReadOnlySet<string> ghosts, Vessel vessel) {
        if (!VesselKindPolicy.ParticipatesInVesselContact(vessel)) return false;
        for (int i = 0; i < vessels.Count; i++) {
            Vessel other = vessels[i];
            // Other fresh ghosts are ignored, so two synced craft overlapping each other do not
            // keep each other ghosted.
            if (ReferenceEquals(other, vessel) || other.Remote || ghosts.Contains(other.Id) || !VesselKindPolicy.ParticipatesInVesselContact(other)) continue;
            // Two sleeping craft are not tested against each other.
            if (vessel.Sleeping && other.Sleeping) continue;
            // Penetration up to 0.05 is tolerated as touching.
            if (OrbitalContactResolver.HullPenetration(vessel, other) > 0.05) return true;
        }
        return false;
    }

    /// <summary>Notes how far out of sync the player is while they remain out of sync.</summary>
    private void LogBubbleRate(Bubble bubble, bool flush = false) {
        // A flush skips the 5 s limit but still writes nothing when no change is unlogged.
        if (bubble.RateChangesUnlogged == 0 || (!flush && Now - bubble.RateLoggedAt < 5)) return;
        string how = bubble.RateChangesUnlogged > 1 ? $" ({bubble.RateChangesUnlogged} changes)" : "";
        // Out of sync for another minute at one clock is worth knowing. Sixty changes a second is an oscillation —
        // which is what this line exists to show, and is why it is rate-limited rather than removed.
        OperatorLine(bubble.Rate == bubble.RateLogged
            ? $"Warp: {bubble.Owner.Name} out of sync, rate {bubble.Rate:0.#}x{how}"
            : $"Warp: {bubble.Owner.Name} out of sync, rate {bubble.RateLogged:0.#}x -> {bubble.Rate:0.#}x{how}");
        bubble.RateLogged = bubble.Rate;
        bubble.RateLoggedAt = Now;
        bubble.RateChangesUnlogged = 0;
    }

    /// <summary>Every bubble, at the end of the tick, so a rate that persisted below the pause threshold is still said.</summary>
    private void LogSettledBubbleRates() { foreach (Bubble bubble in _bubbles.Values) LogBubbleRate(bubble); }

    private void AddBubbleMotionCandidates() {
        foreach (Bubble bubble in _bubbles.Values) {
            foreach (string vesselId in bubble.Vessels) {
                if (!bubble.Motion.ContainsKey(vesselId)) continue;
                Vessel vessel = bubble.World.ById(vesselId);
                if (vessel is null || !vessel.Remote) continue;
                _authorityMotionCandidates.Add(new AuthorityMotionCandidate(null, vessel, true, bubble.Owner.Id, null));
            }
        }
    }

    /// <summary>
    /// Negative infinity when nothing was received, so it compares older than any real time.
    /// </summary>
    private double BubbleMotionReceivedAt(string vesselId) =>
        _bubbleVessels.TryGetValue(vesselId, out Bubble? bubble)
        && bubble.MotionReceivedAt.TryGetValue(vesselId, out double receivedAt)
            ? receivedAt
            : double.NegativeInfinity;

    private (int AbsoluteCount, int RelativeCount) AppendRelayedBubbleMotion(Vessel projection, ulong topology, ulong sequence) {
        // Throws unless the craft is held by a bubble with motion recorded;
        // AddBubbleMotionCandidates only offers such craft.
        Bubble bubble = _bubbleVessels[projection.Id];
        (double gameTime, MotionAnchor? anchor) = bubble.Motion[projection.Id];
        return _motionWriter.Append(
            projection,
            gameTime,
            anchor,
            new MotionTags(
                false,
                bubble.Clock,
                false,
                topology,
                sequence,
                null,
                bubble.MotionRate.TryGetValue(projection.Id, out double rate) ? rate : bubble.Rate));
    }
    /// <summary>
    /// How long the running process has run, falling back to the host's measurement of itself on the platforms where
    /// the process start time is unsupported or cannot be read.
    /// </summary>
    internal TimeSpan ProcessUptime() {
        try {
            TimeSpan measured = DateTime.Now - System.Diagnostics.Process.GetCurrentProcess().StartTime;
            // A non-positive result, e.g. after the wall clock was set back, is treated as
            // unreadable.
            if (measured > TimeSpan.Zero) return measured;
        } catch (Exception error) when (error is InvalidOperationException or PlatformNotSupportedException
            or NotSupportedException or System.ComponentModel.Win32Exception) {
        }
        return HostUptime();
    }

    /// <summary>How long this host object has been running, measured on its own tick -- the fallback when the operating system will not say when the process began.</summary>
    internal TimeSpan HostUptime() => TimeSpan.FromMilliseconds(Environment.TickCount64 - _hostStartedMs);
}
