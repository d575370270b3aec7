/*
 * Serves the host side of a multiplayer session with four jobs: one-line peer diagnostics,
 * preparation of authority environment refresh messages, gating and attribution of EVA build
 * actions, and the host's own EVA draft commits. For each peer EVA action, EvaBuildForbidden
 * decides whether it may proceed, and StampEvaBuildPayer binds the sender's player key into Place
 * and Weld commands. Refusals are queued as events through RefuseEvaBuild. Allowed actions record
 * the suit-to-peer mapping in _evaBuilders, and TagEvaBuiltParts later reads that mapping to
 * attribute placed or dropped parts to an owner. The three CommitLocal methods apply the same
 * suit, lease and limit checks for the host before calling EvaDraftConstruction and publishing the
 * result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using GarleZa.Core;
using GarleZa.Core.Colony;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;
using GarleZa.Net.Authority;
using GarleZa.Net.Transport;

namespace GarleZa.Net
{
    // ───────────────────────────────────────────────── SessionHost

    public sealed partial class SessionHost
    {
        /// <summary>
        /// Appends space-separated key=value tokens for one peer to text, with journey and
        /// pilot-binding details only when those exist. It has one side effect: when diagnostics is
        /// given and the binding's command Trace is unset, it installs a tracer that writes "cmd"
        /// lines tagged with the peer name.
        /// </summary>
        void DescribePeer(Peer peer, StringBuilder text, NetDiagnostics diagnostics)
        {
            var packetSession = peer.PacketSession;
            text.Append("peer=").Append(peer.Name);
            text.Append(peer.Away ? " away" : string.Empty);
            // Shows round-trip time in whole milliseconds, or "?" before any sample; an RttSeconds
            // of 0.0424 prints "rtt=42ms".
            text.Append(CultureInfo.InvariantCulture, $" rtt={(peer.HasRtt ? (peer.RttSeconds * 1000.0).ToString("0") : "?")}ms");
            text.Append(" route=").Append(peer.PacketRouteNative ? "webrtc" : "relay");
            // A peer with no packet session reports a route delay of 0ms and can_play=0 instead of
            // failing.
            text.Append(CultureInfo.InvariantCulture, $" route_delay={((packetSession?.RouteDelaySeconds ?? 0.0) * 1000.0):0}ms");
            text.Append(" can_play=").Append((packetSession?.CanPlay ?? false) ? 1 : 0);
            // NaN marks a route that has not been lost; otherwise the token gives the seconds
            // elapsed since the loss, to one decimal.
            if (!double.IsNaN(peer.RouteLostAt))
            {
                text.Append(CultureInfo.InvariantCulture,
                    $" route_lost={Now - peer.RouteLostAt:0.0}s fallbacks={peer.RouteLostFallbacks} worlds={peer.RouteLostWorlds}");
            }
            text.Append(" motion_held=").Append((packetSession?.MotionHeld ?? false) ? 1 : 0);
            text.Append(" held_total=").Append(packetSession?.HeldMotionPackets ?? 0);
            text.Append(" motion_dropped=").Append(packetSession?.DroppedMotionPackets ?? 0);
            text.Append(" link_queue=").Append(peer.Link.QueuedSendCharacters);
            text.Append(" msg_backlog=").Append(peer.PacketMessages.QueuedBytes);
            text.Append(" cmd_dropped=").Append(peer.DroppedCommands);
            text.Append(" late=").Append(peer.InputArrival.Late).Append('/').Append(peer.InputArrival.Samples);
            text.Append(" leases=").Append(peer.Leases.Count);
            text.Append(" focus=").Append(peer.ActiveVesselId ?? "-");
            // Journey tokens appear only for a peer whose bubble has a journey world; the focused
            // craft may be missing, and then only the general journey tokens are written.
            if (_bubbles.TryGetValue(peer.Id, out Bubble bubble))
            {
                WorldState bubbleWorld = bubble.Journey?.World;
                if (bubbleWorld != null)
                {
                    var focused = bubbleWorld.ById(bubbleWorld.ActiveVesselId);
                    text.Append(CultureInfo.InvariantCulture,
                        $" journey_system={bubbleWorld.Galaxy.CurrentSystemId} journey_craft={bubbleWorld.Vessels.Count} journey_local={bubbleWorld.SimTime:R} journey_universe_hi={bubbleWorld.UniverseTime.Hi:R} journey_universe_lo={bubbleWorld.UniverseTime.Lo:R} journey_shape={bubble.Journey.Shape}");
                    // Interstellar figures are added only when TryFor succeeds for the focused
                    // craft, and journey_between=1 marks that case.
                    if (focused != null &&
                        InterstellarReadout.TryFor(bubbleWorld, focused, out InterstellarReadout readout))
                    {
                        text.Append(CultureInfo.InvariantCulture,
                            $" journey_between=1 gamma={readout.Gamma:R} ship_elapsed={readout.ShipElapsedSeconds:R} position_ly={bubbleWorld.Galaxy.StateFor(focused.Id).PositionLightYears}");
                    }
                }
            }
            if (_authorityPilots.TryGetValue(peer.Id, out PilotAuthorityBinding binding))
            {
                if (diagnostics != null)
                {
                    string traced = peer.Name;
                    // Because of ??=, the first diagnostics sink to describe this binding keeps
                    // the tracer and later calls leave it in place; the peer name is copied into a
                    // local before the lambda captures it.
                    binding.Commands.Trace ??= line => diagnostics.Line("cmd", $"peer={traced} {line}");
                }
                text.Append(" pilot_vessel=").Append(binding.Pilot.VesselId);
                text.Append(" control=").Append(binding.Pilot.HasControl ? 1 : 0);
                text.Append(" revoked=").Append(binding.Revoked ? 1 : 0);
                text.Append(" topology=").Append(binding.Commands.TopologyRevision);
                text.Append(" cmd_done=").Append(binding.CompletedCommand);
                text.Append(" stale_hull=").Append(binding.Commands.LastStaleHullRefusal);
                text.Append(" silence_resumes=").Append(binding.Inputs.SilenceResumes);
                text.Append(" inputs_too_old=").Append(binding.Inputs.TooOldFrames);
                text.Append(" neutralized=").Append(binding.Neutralized ? 1 : 0);
            }
            else text.Append(" no_binding");
        }

        /// <summary>
        /// Pairs an encounter view with its checkpoint address so the same checkpoint can serve
        /// several peer refreshes.
        /// </summary>
        internal PreparedEnvironmentCheckpoint PrepareAuthorityEnvironmentCheckpoint(EncounterSimulator view, EncounterCheckpointAddress address)
            => new(view, address);

        /// <summary>
        /// Convenience overload that wraps view and address in a fresh checkpoint and delegates to
        /// the overload below.
        /// </summary>
        internal PreparedAuthorityRoute PrepareAuthorityEnvironmentRefresh(
            Peer peer,
            EncounterSimulator view,
            EncounterCheckpointAddress address,
            ulong structureRevision,
            uint generation)
            => PrepareAuthorityEnvironmentRefresh(peer, new PreparedEnvironmentCheckpoint(view, address),
                structureRevision, generation);

        /// <summary>
        /// Freezes the peer's current focus vessel and focus revision into the route; generation is
        /// passed before structureRevision in the constructor, the reverse of this method's
        /// parameter order.
        /// </summary>
        internal PreparedAuthorityRoute PrepareAuthorityEnvironmentRefresh(
            Peer peer,
            PreparedEnvironmentCheckpoint checkpoint,
            ulong structureRevision,
            uint generation)
            => new(this, peer, checkpoint.View, checkpoint.Address, generation, structureRevision, peer.ActiveVesselId,
                peer.AuthorityFocusRevision, true, checkpoint);

        /// <summary>
        /// Returns a deep-cloned snapshot of the peer's pending structure entries, so later changes
        /// to the peer's list cannot alter it. When refresh is set, a second, independent clone of
        /// each entry is appended to retained. A null pending list yields an empty array and leaves
        /// retained untouched.
        /// </summary>
        static JsonObject[] CapturePendingRefreshMetadata(
            Peer peer,
            List<JsonObject> retained,
            bool refresh)
        {
            if (peer.PendingStructure == null) return [];
            var captured = new JsonObject[peer.PendingStructure.Count];
            for (int i = 0; i < captured.Length; i++)
            {
                JsonObject original = peer.PendingStructure[i];
                captured[i] = (JsonObject)original.DeepClone();
                if (refresh) retained.Add((JsonObject)original.DeepClone());
            }
            return captured;
        }

        /// <summary>
        /// Treats a null pending list like an empty one, so it matches an empty snapshot. Entries
        /// are compared by position with JSON deep equality, so a reordering counts as a change.
        /// </summary>
        static bool PendingRefreshMetadataUnchanged(List<JsonObject> pending, JsonObject[] before)
        {
            if ((pending?.Count ?? 0) != before.Length) return false;
            for (int i = 0; i < before.Length; i++)
            {
                if (!System.Text.Json.Nodes.JsonNode.DeepEquals(pending[i], before[i]))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Builds the authority_environment_refresh message, which addresses a checkpoint by
        /// session, domain, epoch and environment together with packet generation, system, coverage
        /// floor and safe zones.
        /// </summary>
        static string BuildEnvironmentRefreshDescriptor(
            Peer peer,
            EncounterCheckpointAddress address,
            uint generation,
            string system,
            ulong floor,
            JsonObject safeZones)
        {
            var message = NetProtocol.Message("authority_environment_refresh");
            // The "N" format writes the session GUID as 32 hex digits with no hyphens.
            message["packetSession"] = address.Session.ToString("N");
            message["checkpointDomain"] = address.Domain;
            message["checkpointEpoch"] = address.Epoch;
            message["checkpointEnvironment"] = address.Environment;
            message["packetGeneration"] = generation;
            message["system"] = system;
            message["coverageFloor"] = floor;
            message["safeZones"] = safeZones;
            return message.ToJsonString();
        }

        /// <summary>
        /// A peer receives an environment only when its authority world is in the same star system
        /// as the given world, compared ordinally.
        /// </summary>
        bool ReceivesEnvironment(Peer peer, WorldState world)
            => string.Equals(AuthorityWorldForPeer(peer.Id).Galaxy.CurrentSystemId, world.Galaxy.CurrentSystemId,
                StringComparison.Ordinal);

        /// <summary>
        /// Same system test as above, applied to the host session's own world.
        /// </summary>
        bool ReceivesEnvironmentForHost(WorldState world)
            => string.Equals(_session.World.Galaxy.CurrentSystemId, world.Galaxy.CurrentSystemId, StringComparison.Ordinal);

        /// <summary>
        /// Returns true when the action is refused, after queuing a refusal event; returns false
        /// when it is allowed, after recording the pilot's suit as built by this peer. The pilot's
        /// own suit follows a separate path from actions on any other craft.
        /// </summary>
        bool EvaBuildForbidden(
            string id,
            PilotAuthorityBinding binding,
            AuthorityDomainRuntime runtime,
            PilotAction action)
        {
            string targetId = action.TargetId;
            if (string.Equals(targetId, binding.Pilot.VesselId, StringComparison.Ordinal))
            {
                // A build on the pilot's own suit is allowed unless a Weld plan reaches
                // another craft the peer may not touch. Entries on a context nut, with no craft
                // reference, naming the suit itself, or naming a part planned in the same draft
                // (PlannedIndex ≥ 0) are skipped.
                if (EvaBuildCommand.TryDecode(targetId, action.SubjectId, out EvaBuildCommand planned)
                    && planned.Op == EvaBuildOp.Weld && WeldPlan.TryDecode(planned.ItemId, out List<WeldEntry> plansPlanned))
                {
                    // The first forbidden weld entry refuses the whole action and reports the
                    // plan's weld sequence.
                    foreach (WeldEntry entry in plansPlanned)
                    {
                        if (entry.Mount != WeldMount.Craft || entry.VesselRef == null
                            || string.Equals(entry.VesselRef, targetId, StringComparison.Ordinal)
                            || WeldEntry.PlannedIndex(entry.VesselRef) >= 0)
                            continue;
                        if (CraftForbidden(id, entry.VesselRef, runtime, out EvaBuildRefusal leasedRefusal))
                            return RefuseEvaBuild(id, binding, runtime, EvaBuildOp.Weld, leasedRefusal, planned.WeldSequence);
                    }
                }
                // Remembers which peer drove this suit so that parts it later places or drops are
                // attributed to that peer.
                RecordEvaBuilder(binding.Pilot.VesselId, id);
                return false;
            }

            // The decode result only selects the per-part lock gate and the refusal label; the
            // craft-level check runs whether or not decoding succeeded.
            bool decoded = EvaBuildCommand.TryDecode(targetId, action.SubjectId, out EvaBuildCommand command);
            if (!CraftForbidden(id, targetId, runtime, out EvaBuildRefusal refusal))
            {
                // A locked vessel still gates Take and Toggle per part: the part's lineage owner is
                // the one who may act on it, anyone else is refused here where the suit is known. The gate
                // reads the craft the action currently names.
                if (decoded
                    && command.Op is EvaBuildOp.Take or EvaBuildOp.Toggle
                    && command.PartId is { } partId
                    && !HasHostPowers(id)
                    && runtime.Encounter.State.ById(targetId) is { } leased
                    && CraftLockPolicy.IsLockable(leased)
                    && CraftLockPolicy.PartLockedBy(PartOwnerKey(leased, partId), leased.UnlockedBy,
                        PlayerKey(id)) != null)
                {
                    return RefuseEvaBuild(id, binding, runtime, command.Op,
                        EvaBuildRefusal.VesselDockingLocked);
                }
                RecordEvaBuilder(binding.Pilot.VesselId, id);
                return false;
            }
            // If the command could not be decoded, the refusal is still reported, labelled as
            // Take.
            return RefuseEvaBuild(id, binding, runtime,
                decoded ? command.Op : EvaBuildOp.Take, refusal);
        }

        /// <summary>
        /// Returns null when the action is refused and the action otherwise. The payer is always
        /// the sender's own player key, replacing any PayerKey the client supplied. Limits are 128
        /// UTF-8 bytes for the key and 800 for the re-encoded command, so an encoding of 801 bytes
        /// is refused as OversizedDraft.
        /// </summary>
        PilotAction? StampEvaBuildPayer(
            string id,
            PilotAuthorityBinding binding,
            AuthorityDomainRuntime runtime,
            PilotAction action)
        {
            // Only Place and Weld are charged to a payer; every other action passes through
            // unchanged.
            if (!EvaBuildCommand.TryDecode(action.TargetId, action.SubjectId, out EvaBuildCommand command)
                || command.Op is not (EvaBuildOp.Place or EvaBuildOp.Weld))
                return action;
            string payer = PlayerKey(id);
            var stamped = command with { PayerKey = payer };
            string encoded = stamped.Encode();
            if (Encoding.UTF8.GetByteCount(payer) > 128 || Encoding.UTF8.GetByteCount(encoded) > 800)
            {
                RefuseEvaBuild(id, binding, runtime, command.Op, EvaBuildRefusal.OversizedDraft, command.WeldSequence);
                return null;
            }
            // Only SubjectId is rewritten; the target and the rest of the action pass through as
            // sent.
            return action with { SubjectId = encoded };
        }

        /// <summary>
        /// Always returns true so callers can return it directly as a "forbidden" result. The event
        /// is queued with the encounter state for delivery between frames. WasActive is set only
        /// when the refused id is the host's.
        /// </summary>
        bool RefuseEvaBuild(string id, PilotAuthorityBinding binding, AuthorityDomainRuntime runtime,
            EvaBuildOp op, EvaBuildRefusal refusal, int sequence = 0)
        {
            _betweenFrameEffects.Add((runtime.Encounter.State, new EvaBuildRefusedEvent
            {
                VesselId = binding.Pilot.VesselId,
                Op = op,
                Refusal = refusal,
                Sequence = sequence,
                WasActive = id == HostPeerId,
            }));
            return true;
        }

        void RecordEvaBuilder(string suitId, string peerId)
        {
            // Pruning runs once 64 suits are recorded, and it removes only suits that no authority
            // runtime still holds, so the map can grow past 64 while every suit remains live. A
            // suit's entry is overwritten by the newest builder.
            if (_evaBuilders.Count >= 64) PruneEvaBuilders();
            _evaBuilders[suitId] = peerId;
        }

        void PruneEvaBuilders()
        {
            // Stale keys are collected first because removing from the dictionary while
            // enumerating its Keys would throw.
            var stale = new List<string>();
            foreach (string suitId in _evaBuilders.Keys)
                if (AuthorityRuntimeForVessel(suitId)?.Encounter.State.ById(suitId) == null) stale.Add(suitId);
            foreach (string suitId in stale) _evaBuilders.Remove(suitId);
        }

        /// <summary>
        /// True when some part of the vessel, under any of its launch lineages, has a recorded
        /// owner other than key and other than the host's key. Contested addresses are ignored, and
        /// a vessel with no blueprint returns false. Outside dedicated mode this delegates to
        /// HasPartsOfAnotherKey.
        /// </summary>
        bool HasPartsOfAnotherPlayer(Vessel vessel, string key)
        {
            if (!Dedicated) return HasPartsOfAnotherKey(vessel, key);
            GridBlueprint blueprint = vessel.Blueprint;
            if (blueprint == null) return false;
            string host = PlayerKey(HostPeerId);
            HashSet<string> contested = ContestedPartKeys(vessel);
            foreach (string lineageId in vessel.LaunchLineageIds)
                foreach (GridPart part in blueprint.Parts)
                {
                    string address = PartKey(lineageId, part.InstanceId);
                    if (!contested.Contains(address) && PartOwners.TryGetValue(address, out string owner)
                        && owner != key && owner != host)
                        return true;
                }
            return false;
        }

        /// <summary>
        /// Scans this frame's sim events. A drop tags every part of the loose vessel, and a
        /// placement that is not a move tags the one placed part. Welds only collect the suit and
        /// supply vessel ids, which are published once after the scan. Events whose vessel is no
        /// longer found are skipped.
        /// </summary>
        void TagEvaBuiltParts(WorldState domainWorld)
        {
            List<SimEvent> events = domainWorld.SimEvents;
            HashSet<string> draftParents = null;
            for (int i = 0; i < events.Count; i++)
                switch (events[i])
                {
                    case EvaPartDroppedEvent dropped
                        when domainWorld.ById(dropped.LooseVesselId) is { } drop:
                        TagParts(drop, EvaBuilder(domainWorld, dropped.VesselId), false);
                        break;
                    case EvaPartPlacedEvent placed when !placed.Moved
                        && domainWorld.ById(placed.TargetVesselId) is { } target:
                        TagPart(target, placed.PartInstanceId, EvaBuilder(domainWorld, placed.VesselId));
                        break;
                    case EvaWeldedEvent welded:
                        // Allocated lazily, so frames without a weld allocate nothing and skip
                        // publishing.
                        draftParents ??= new HashSet<string>(StringComparer.Ordinal);
                        draftParents.Add(welded.VesselId);
                        foreach (string supplyId in welded.SupplyVesselIds) draftParents.Add(supplyId);
                        break;
                }
            if (draftParents != null) PublishEvaDraftChanges(domainWorld, draftParents);
        }

        /// <summary>
        /// Attribution falls back in order: the recorded builder, then for an astronaut the crew
        /// owner, then the lease owner, then the host. A non-astronaut suit skips the crew step.
        /// </summary>
        string EvaBuilder(WorldState world, string suitId)
            => _evaBuilders.TryGetValue(suitId, out string owner)
                ? owner
                : (world.ById(suitId)?.State.Astronaut is { } astronaut
                    ? (CrewOwner(astronaut.CrewMemberId) ?? LeaseOwner(suitId) ?? HostPeerId)
                    : (LeaseOwner(suitId) ?? HostPeerId));

        /// <summary>
        /// Records the builder on the vessel, then writes the part's owner tag under each launch
        /// lineage, leaving contested addresses unchanged; NoteOwnersChanged is called once per
        /// lineage.
        /// </summary>
        void TagPart(Vessel vessel, string instanceId, string owner)
        {
            // A vessel with no lineage ids gets its launch lineage replaced with an empty list
            // before the tagging loop.
            if (vessel.LaunchLineageIds.Count == 0)
                vessel.ReplaceLaunchLineage([]);
            string key = PlayerKey(owner);
            SetBuilder(vessel, instanceId, key);
            HashSet<string> contested = ContestedPartKeys(vessel);
            foreach (string lineageId in vessel.LaunchLineageIds)
            {
                string address = PartKey(lineageId, instanceId);
                NoteOwnersChanged();
                if (!contested.Contains(address)) WritePartTag(address, key);
            }
        }

        /// <summary>
        /// Commits several draft operations for the host's own suit. The runtime falls back to the
        /// root authority runtime. The suit must exist, must be the host's active vessel and must
        /// not be leased to another peer. Every operation is checked before anything is committed,
        /// so one failing operation refuses the whole batch.
        /// </summary>
        public EvaDraftConstruction.BatchResult CommitLocalEvaDraftBatch(
            string suitId,
            IReadOnlyList<EvaDraftConstruction.BatchOperation> operations)
        {
            AuthorityDomainRuntime runtime = AuthorityRuntimeForVessel(suitId) ?? _rootAuthorityRuntime;
            Vessel suit = runtime != null ? runtime.Encounter.State.ById(suitId) : null;
            if (suit == null || _session.World.ActiveVesselId != suitId
                || (LeaseOwner(suitId) is { } lessee && lessee != HostPeerId))
                return RefusedEvaBatch(EvaBuildRefusal.NotYourSuit);

            foreach (EvaDraftConstruction.BatchOperation operation in operations)
            {
                // An operation with an empty draft skips the shared craft limit check.
                if (operation.Draft.Parts.Count > 0 && SharedCraftLimits.Refusal(operation.Draft) != null)
                    return RefusedEvaBatch(EvaBuildRefusal.CraftLimitExceeded);
                string targetId = operation.TargetVesselId;
                // Operations without a target vessel skip the permission and original checks.
                if (targetId == null) continue;
                if (CraftForbidden(HostPeerId, targetId, runtime, out EvaBuildRefusal refusal))
                    return RefusedEvaBatch(refusal);
                Vessel target = runtime.Encounter.State.ById(targetId);
                // The operation's original must still resolve, through its wire key, to the
                // target's current blueprint; a missing target, missing blueprint or missing
                // original reports DraftOriginalStale.
                if (target == null || target.Blueprint == null || operation.Original == null
                    || EvaDraftOriginal(EvaDraftWire.Of(operation.Original).Key, target) == null)
                    return RefusedEvaBatch(EvaBuildRefusal.DraftOriginalStale);
            }

            // The staged callback turns any checkpoint refusal of the staged result into
            // CraftLimitExceeded, so a batch that would break checkpoint limits is rejected inside
            // the commit.
            EvaDraftConstruction.BatchResult result = EvaDraftConstruction.CommitBatch(
                runtime.Encounter.State, suit, operations, PlayerKey(HostPeerId),
                staged => EvaBatchCheckpointRefusal(staged) == null
                    ? EvaBuildRefusal.None
                    : EvaBuildRefusal.CraftLimitExceeded);
            // Only a successful batch is published, attributed to the host peer.
            if (result.Refusal == EvaBuildRefusal.None)
                PublishEvaDraftBatch(runtime, result, operations, HostPeerId);
            return result;
        }

        /// <summary>
        /// Builds a refused batch result with an all-zero quote carrying the refusal and empty id
        /// arrays.
        /// </summary>
        static EvaDraftConstruction.BatchResult RefusedEvaBatch(EvaBuildRefusal refusal)
            => new(refusal,
                new EvaDraftConstruction.DraftQuote(default(MaterialBill), default(MaterialBill), default(MaterialBill),
                    default(MaterialBill), 0, refusal),
                Array.Empty<string>(),
                Array.Empty<string>());

        /// <summary>
        /// Commits an edit that replaces original with draft on an existing target craft for the
        /// host's suit, using the same suit and lease gates as the batch commit.
        /// </summary>
        public EvaDraftConstruction.DraftResult CommitLocalEvaDraftEdit(
            string suitId,
            string targetId,
            GridBlueprint original,
            GridBlueprint draft)
        {
            AuthorityDomainRuntime runtime = AuthorityRuntimeForVessel(suitId) ?? _rootAuthorityRuntime;
            Vessel suit = runtime != null ? runtime.Encounter.State.ById(suitId) : null;
            Vessel target = suit != null && _session.World.ActiveVesselId == suitId
                && !(LeaseOwner(suitId) is { } lessee && lessee != HostPeerId)
                ? runtime.Encounter.State.ById(targetId)
                : null;
            // A missing suit, a suit that is not the host's active vessel, a suit leased to
            // another peer, and a missing target all report NotYourSuit.
            if (target == null)
                return new EvaDraftConstruction.DraftResult(EvaBuildRefusal.NotYourSuit, null, default);
            if (CraftForbidden(HostPeerId, targetId, runtime, out EvaBuildRefusal refusal))
                return new EvaDraftConstruction.DraftResult(refusal, null, default);
            // An empty draft bypasses both the shared limits and the hosting-player launch check.
            if (draft.Parts.Count > 0
                && (SharedCraftLimits.Refusal(draft) != null || HostingPlayerLaunchRefusal(draft, null) != null))
                return new EvaDraftConstruction.DraftResult(EvaBuildRefusal.CraftLimitExceeded, null, default);

            // Commit-time checkpoint limits are enforced through the same staged callback as the
            // batch path.
            EvaDraftConstruction.DraftResult result = EvaDraftConstruction.CommitEdit(
                runtime.Encounter.State, suit, target, original, draft, PlayerKey(HostPeerId),
                staged => EvaBatchCheckpointRefusal(staged) == null
                    ? EvaBuildRefusal.None
                    : EvaBuildRefusal.CraftLimitExceeded);
            // The edit is published only when the commit succeeded, together with the original for
            // the receiving side.
            if (result.Refusal == EvaBuildRefusal.None)
                PublishEvaDraftEdit(runtime, result, suitId, targetId, original, HostPeerId);
            return result;
        }

        /// <summary>
        /// Commits a new blueprint positioned by an offset and angle relative to the host's suit.
        /// Unlike the edit path, the blueprint is always checked against both limits, even when it
        /// has no parts.
        /// </summary>
        public EvaDraftConstruction.DraftResult CommitLocalEvaDraft(
            string suitId,
            GridBlueprint blueprint,
            Vec2D relativeOffset,
            double relativeAngle)
        {
            AuthorityDomainRuntime runtime = AuthorityRuntimeForVessel(suitId) ?? _rootAuthorityRuntime;
            Vessel suit = runtime != null ? runtime.Encounter.State.ById(suitId) : null;
            if (suit == null || _session.World.ActiveVesselId != suitId
                || (LeaseOwner(suitId) is { } lessee && lessee != HostPeerId))
                return new EvaDraftConstruction.DraftResult(EvaBuildRefusal.NotYourSuit, null, default);
            if (SharedCraftLimits.Refusal(blueprint) != null || HostingPlayerLaunchRefusal(blueprint, null) != null)
                return new EvaDraftConstruction.DraftResult(EvaBuildRefusal.CraftLimitExceeded, null, default);

            EvaDraftConstruction.DraftResult result = EvaDraftConstruction.Commit(
                runtime.Encounter.State, suit, blueprint, relativeOffset, relativeAngle, PlayerKey(HostPeerId),
                default(Vec2D),
                staged => EvaBatchCheckpointRefusal(staged) == null
                    ? EvaBuildRefusal.None
                    : EvaBuildRefusal.CraftLimitExceeded);
            // A refused draft is returned without publishing anything.
            if (result.Refusal == EvaBuildRefusal.None)
                PublishEvaDraft(runtime, result, HostPeerId);
            return result;
        }
    }
}
