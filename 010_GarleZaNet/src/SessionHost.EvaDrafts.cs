/*
 * Handles astronaut build confirmations and flag picture uploads sent by peers to the session
 * host. A build request takes one of three paths. An "ops" array commits a batch of workspace
 * craft. A "target" edits one existing craft. Otherwise a new draft is placed. Each path checks
 * control, ownership, part locks and craft-count limits, commits through EvaDraftConstruction, and
 * then publishes: it tags the builder on new parts, records the built craft, broadcasts the
 * changes, releases the launch measurement and resets the encounter. Flag pictures from every
 * domain are merged into one session store, which is then installed back into each domain.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Persistence;
using GarleZa.Net.Authority;
using GarleZa.Net.Transport;

namespace GarleZa.Net;

public sealed partial class SessionHost
{
    /// <summary>
    /// Every reply goes through Finish and is cached under the peer and request id, so a resent
    /// confirmation gets its first answer back. A refusal is cached too, so a retry with the same
    /// id gets the same refusal even if the world has changed since.
    /// </summary>
    void HandleEvaDraft(Peer peer, JsonObject message)
    {
        string request = NetProtocol.Str(message, "req");
        // A request id outside 1–64 characters is dropped with no reply, because there would be no
        // safe receipt key for it.
        if (request.Length is < 1 or > 64) return;
        // The key includes the peer id, so two peers may reuse the same request string without
        // colliding.
        string receiptKey = peer.Id + ":" + request;
        if (_evaDraftReceipts.TryGetValue(receiptKey, out var stored))
        {
            // The stored reply is resent and nothing is rebuilt, so a repeated confirm never
            // commits twice.
            SendPeerMessage(peer, stored, PacketLane.Control);
            return;
        }
        JsonObject result = NetProtocol.Message("eva_draft_result");
        result["req"] = request;
        // On success the reply gets "ok" set to an empty string; on failure it gets "reason".
        // Before storing, entries are removed from the front of the key enumeration until fewer
        // than 128 remain. The same result object is cached and sent, so fields such as "vessel"
        // must be set before calling this.
        void Finish(string error = null)
        {
            result[error == null ? "ok" : "reason"] = error ?? string.Empty;
            while (_evaDraftReceipts.Count >= 128)
                _evaDraftReceipts.Remove(_evaDraftReceipts.Keys.First());
            _evaDraftReceipts[receiptKey] = result;
            SendPeerMessage(peer, result, PacketLane.Control);
        }
        string suitId = NetProtocol.Str(message, "suit");
        if (InBubble(peer.Id)) { Finish(OutOfSyncRefusal); return; }
        // The peer must hold an unrevoked pilot binding that has control and is flying exactly the
        // suit named in the message.
        if (!_authorityPilots.TryGetValue(peer.Id, out var bound) ||
            bound.Revoked || !bound.Pilot.HasControl || bound.Pilot.VesselId != suitId)
        { Finish(Loc.Wire("Take control of this astronaut before building.")); return; }
        var runtime = AuthorityRuntimeForPeer(peer.Id);
        var state = runtime.Encounter.State;
        var suit = state.ById(suitId);
        if (suit is null) { Finish(Loc.Wire("This astronaut is no longer here.")); return; }
        string wireBlueprint = NetProtocol.Str(message, "bp");
        // The top-level design string is capped at 262144 characters before any decoding. On the
        // batch path this field is otherwise unused.
        if (wireBlueprint.Length > 262144) { Finish(Loc.Wire("This design is too large to send.")); return; }
        // An oversized batch is refused before a launch measurement is taken.
        if (message["ops"] is JsonArray batchOperations && batchOperations.Count > 64)
        { Finish(Loc.Wire("This workspace holds too many craft to confirm at once.")); return; }
        // When no launch measurement can be taken, the request is refused with a wait message.
        // Each publish routine releases the measurement through ForgetLaunchMeasurement.
        if (!TakeLaunchMeasurement(peer)) { Finish(Loc.Wire("Several builds are being confirmed. Wait a moment and try again.")); return; }
        try
        {
            // Batch path: every operation is decoded and checked first, and nothing is committed
            // until the whole list passes.
            if (message["ops"] is JsonArray operations)
            {
                var committedOperations = new List<EvaDraftConstruction.BatchOperation>(operations.Count);
                int createdCraft = 0;
                // The budget is passed by ref to every decode, so it caps the total decoded size
                // of the whole batch, not each operation.
                long batchBudget = EvaDraftMaxDecodedBytesPerMessage;
                // A craft may be targeted by only one operation. A second operation on the same id
                // refuses the whole batch.
                var acceptedTargets = new HashSet<string>(StringComparer.Ordinal);
                foreach (var node in operations)
                {
                    if (node is not JsonObject operation) { Finish("This workspace could not be read."); return; }
                    string opBp = NetProtocol.Str(operation, "bp");
                    if (opBp.Length > 262144)
                    { Finish(Loc.Wire("This workspace is too large to send.")); return; }
                    var newBlueprint = DecodeLaunchDesign(opBp, ref batchBudget);
                    // An empty decoded design is not checked against the shared limits, and on a
                    // target it adds no pieces to the count.
                    if (newBlueprint.Parts.Count > 0)
                    {
                        string refusal = SharedCraftLimits.Refusal(newBlueprint);
                        if (refusal != null) { Finish(refusal); return; }
                    }
                    string targetId = NetProtocol.OptStr(operation, "target");
                    GridBlueprint original = null;
                    if (targetId is not null)
                    {
                        if (!acceptedTargets.Add(targetId)) { Finish(Loc.Wire("This workspace could not be read.")); return; }
                        if (CraftForbidden(peer.Id, targetId, runtime, out var referenceRefusal)) { Finish(EvaBuildRefusals.Text(referenceRefusal)); return; }
                        var target = state.ById(targetId);
                        if (target is null || target.Blueprint is null ||
                            (original = EvaDraftOriginal(NetProtocol.Str(operation, "base"), target)) is null)
                        { Finish(Loc.Wire("A craft changed while you were editing. Reopen the workspace before confirming.")); return; }
                        if (EvaDraftTakesLockedPart(peer.Id, target, original, newBlueprint)) { Finish(EvaBuildRefusals.Text(EvaBuildRefusal.PartLocked)); return; }
                        // An edited target keeps one craft, so only extra pieces count. For
                        // example, a design that partitions into 3 pieces adds 2. A new craft with
                        // no target counts all of its pieces.
                        if (newBlueprint.Parts.Count > 0)
                            createdCraft += Math.Max(0, VesselPartitioner.Partition(newBlueprint, VesselPartitioner.MechanicalPair).Count - 1);
                    }
                    else createdCraft += VesselPartitioner.Partition(newBlueprint, VesselPartitioner.MechanicalPair).Count;
                    Dictionary<string, string> imports = null;
                    // When "imports" is present it must be an object whose values are non-empty
                    // strings of at most 128 characters. Any bad entry refuses the batch.
                    if (operation.ContainsKey("imports"))
                    {
                        if (operation["imports"] is not JsonObject groups)
                        { Finish(Loc.Wire("This workspace's imported groups could not be read.")); return; }
                        imports = new Dictionary<string, string>(StringComparer.Ordinal);
                        foreach ((string importId, var importNode) in groups)
                        {
                            if (importNode is not JsonValue value ||
                                !value.TryGetValue<string>(out string sourceId) ||
                                string.IsNullOrEmpty(sourceId) || sourceId.Length > 128)
                            { Finish(Loc.Wire("This workspace's imported groups could not be read.")); return; }
                            imports.Add(importId, sourceId);
                        }
                    }
                    // Position, angle and velocity are read per operation. The committed operation
                    // keeps the verified original for later tagging.
                    committedOperations.Add(new EvaDraftConstruction.BatchOperation(targetId, original, newBlueprint,
                        new Vec2D(NetProtocol.Num(operation, "x"), NetProtocol.Num(operation, "y")),
                        NetProtocol.Num(operation, "angle"),
                        new Vec2D(NetProtocol.Num(operation, "vx"), NetProtocol.Num(operation, "vy")))
                    { ImportGroupByPart = imports });
                }
                // There is a cap of 60 craft per player: held, plus still-tracked astronaut-built,
                // plus new pieces. For example, 50 + 8 + 3 = 61 is refused.
                if (createdCraft > 0 && HeldCraftCount(peer) + EvaBuiltCraftCount(peer) + createdCraft > 60)
                { Finish(Loc.Wire("Recover or remove some craft before building these separate pieces.")); return; }
                // The checkpoint callback runs against the staged world. It captures its refusal
                // text so the reply shows that text instead of the generic LimitReached message.
                string workspaceCheckpointError = null;
                var batch = EvaDraftConstruction.CommitBatch(state, suit, committedOperations, PlayerKey(peer.Id),
                    staged => { workspaceCheckpointError = EvaBatchCheckpointRefusal(staged); return workspaceCheckpointError is null ? EvaBuildRefusal.None : EvaBuildRefusal.LimitReached; });
                if (batch.Refusal != EvaBuildRefusal.None) { Finish(workspaceCheckpointError ?? EvaBuildRefusals.Text(batch.Refusal)); return; }
                // Finish() runs even when publishing throws, because the commit has already
                // happened. PublishCommittedEvaDraft handles the cleanup in that case.
                PublishCommittedEvaDraft(runtime, () => PublishEvaDraftBatch(runtime, batch, committedOperations, peer.Id));
                Finish();
                return;
            }
            // Single-design path. The decode here takes no shared budget argument.
            var blueprint = DecodeLaunchDesign(wireBlueprint);
            string editing = NetProtocol.OptStr(message, "target");
            // Edit path: the design replaces an existing craft.
            if (editing is not null)
            {
                var target = state.ById(editing);
                if (target is null)
                {
                    Finish(Loc.Wire("That craft is no longer here.")); return;
                }
                if (CraftForbidden(peer.Id, editing, runtime, out var editReferenceRefusal))
                { Finish(EvaBuildRefusals.Text(editReferenceRefusal)); return; }
                string sentBase = NetProtocol.Str(message, "base");
                // The sent base must match the craft's current blueprint or its live baseline.
                // Null means the client edited a stale copy.
                GridBlueprint trusted = target.Blueprint is null ? null : EvaDraftOriginal(sentBase, target);
                if (trusted is null)
                {
                    Finish(Loc.Wire("That craft changed while you were editing. Reopen it before confirming.")); return;
                }
                if (EvaDraftTakesLockedPart(peer.Id, target, trusted, blueprint))
                { Finish(EvaBuildRefusals.Text(EvaBuildRefusal.PartLocked)); return; }
                // An empty design skips the limit checks. In a non-empty design, only pieces
                // beyond the first count toward the cap. For example, a design that stays one
                // piece adds 0.
                if (blueprint.Parts.Count > 0)
                {
                    string satelliteLimit = SharedCraftLimits.Refusal(blueprint);
                    if (satelliteLimit is not null) { Finish(satelliteLimit); return; }
                    int splitCraft = Math.Max(0, VesselPartitioner.Partition(blueprint, VesselPartitioner.MechanicalPair).Count - 1);
                    if (splitCraft > 0 && HeldCraftCount(peer) + EvaBuiltCraftCount(peer) + splitCraft > 60)
                    { Finish(Loc.Wire("Recover or remove some craft before building these separate pieces.")); return; }
                }
                if (blueprint.Parts.Count > 0)
                {
                    // The live encounter is checked here, before committing. The callback then
                    // checks again on the staged world.
                    string checkpoint = LaunchCheckpointRefusal(runtime.Encounter, null, blueprint, null, out _, out _);
                    if (checkpoint is not null) { Finish(checkpoint); return; }
                }
                string editCheckpointError = null;
                var edit = EvaDraftConstruction.CommitEdit(state, suit, target, trusted, blueprint, PlayerKey(peer.Id),
                    staged => { editCheckpointError = EvaBatchCheckpointRefusal(staged); return editCheckpointError is null ? EvaBuildRefusal.None : EvaBuildRefusal.LimitReached; });
                if (edit.Refusal != EvaBuildRefusal.None) { Finish(editCheckpointError ?? EvaBuildRefusals.Text(edit.Refusal)); return; }
                PublishCommittedEvaDraft(runtime, () => PublishEvaDraftEdit(runtime, edit, suitId, editing, trusted, peer.Id));
                // The reply carries the vessel id that the commit reports.
                result["vessel"] = edit.VesselId;
                Finish(); return;
            }
            // New-draft path: a player already at 60 is refused before the design is partitioned.
            string satelliteRefusal = SharedCraftLimits.Refusal(blueprint);
            if (satelliteRefusal is not null) { Finish(satelliteRefusal); return; }
            int existing = HeldCraftCount(peer) + EvaBuiltCraftCount(peer);
            if (existing >= 60) { Finish(Loc.Wire("Recover or remove a craft before building another.")); return; }
            int newCraft = VesselPartitioner.Partition(blueprint, VesselPartitioner.MechanicalPair).Count;
            // For example, 58 existing craft plus a design that splits into 3 pieces makes 61,
            // which is refused.
            if (existing + newCraft > 60)
            { Finish(Loc.Wire("Recover or remove some craft before building these separate pieces.")); return; }
            string draftCheckpoint = LaunchCheckpointRefusal(runtime.Encounter, null, blueprint, null, out _, out _);
            if (draftCheckpoint is not null) { Finish(draftCheckpoint); return; }
            var pos = new Vec2D(NetProtocol.Num(message, "x"), NetProtocol.Num(message, "y"));
            double angle = NetProtocol.Num(message, "angle");
            string draftCheckpointError = null;
            var draft = EvaDraftConstruction.Commit(state, suit, blueprint, pos, angle, PlayerKey(peer.Id), default,
                staged => { draftCheckpointError = EvaBatchCheckpointRefusal(staged); return draftCheckpointError is null ? EvaBuildRefusal.None : EvaBuildRefusal.LimitReached; });
            if (draft.Refusal != EvaBuildRefusal.None) { Finish(draftCheckpointError ?? EvaBuildRefusals.Text(draft.Refusal)); return; }
            PublishCommittedEvaDraft(runtime, () => PublishEvaDraft(runtime, draft, peer.Id));
            result["vessel"] = draft.VesselId;
            Finish();
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or FormatException or InvalidDataException or JsonException)
        { Finish(Loc.Wire("The design could not be built: {0}", ex.Message)); }
        catch (Exception ex)
        {
            Log?.Invoke($"EVA build from {peer.Name} ({peer.Id}) failed: {ex.GetType().Name}: {ex.Message}");
            Finish(Loc.Wire("The design could not be built."));
        }
    }

    /// <summary>
    /// If publishing throws, the same cleanup that ends each publish routine runs here instead. The
    /// launch measurement is released and the encounter is reset either way.
    /// </summary>
    void PublishCommittedEvaDraft(AuthorityDomainRuntime runtime, Action publish)
    {
        try
        {
            publish();
        }
        catch (Exception ex)
        {
            Log?.Invoke($"Publishing an EVA build failed: {ex.GetType().Name}: {ex.Message}");
            ForgetLaunchMeasurement();
            runtime.Encounter.ResetAfterExternalMutation();
        }
    }

    /// <summary>
    /// Returns the craft's current blueprint, or failing that its live baseline,
    /// when the sent base matches it; null otherwise.
    /// </summary>
    static GridBlueprint EvaDraftOriginal(string sent, Vessel craft)
    {
        GridBlueprint existing = craft.Blueprint;
        // A craft without a blueprint can never be edited.
        if (existing is null) return null;
        if (EvaDraftBaseMatches(sent, existing)) return existing;
        // When the baseline is the same instance as the current blueprint it already failed the
        // comparison, so it is rejected without a second check.
        var baseline = EvaDraftConstruction.LiveBaseline(craft);
        return ReferenceEquals(baseline, existing) || !EvaDraftBaseMatches(sent, baseline) ? null : baseline;
    }

    static bool EvaDraftBaseMatches(string sent, GridBlueprint current)
    {
        // An empty base never matches. A 64-character base is compared with the published Key, and
        // any other length with the published Code.
        if (sent.Length == 0) return false;
        var published = EvaDraftWire.Of(current);
        return sent.Length == 64 ? sent == published.Key : sent == published.Code;
    }

    /// <summary>
    /// True when the draft moves, changes or removes a part, or changes a spare store,
    /// that is locked against the acting player.
    /// </summary>
    bool EvaDraftTakesLockedPart(string peerId, Vessel craft,
        GridBlueprint original, GridBlueprint draft)
    {
        // Host powers, or a craft that is not lockable, mean no part lock can apply.
        if (HasHostPowers(peerId) || !CraftLockPolicy.IsLockable(craft)) return false;
        string actor = PlayerKey(peerId);
        // Parts kept at the same place with the same settings are skipped. Parts that are moved,
        // changed, or missing from the draft are checked for a lock. Parts that exist only in the
        // draft are never checked.
        foreach (var before in original.Parts)
        {
            var after = draft.ByInstanceId(before.InstanceId);
            if (after is not null && EvaDraftConstruction.SamePlace(original, before, draft, after)
                && EvaDraftConstruction.SameSettingsAtPose(before, after)) continue;
            if (CraftLockPolicy.PartLockedBy(PartOwnerKey(craft, before.InstanceId), craft.UnlockedBy, actor) is not null) return true;
        }
        // Stores are gathered from both versions, so a spare store that was added or removed is
        // compared as well.
        var stores = new HashSet<string>(StringComparer.Ordinal);
        foreach (var spare in original.Spares) stores.Add(spare.HolderPartId);
        foreach (var spare in draft.Spares) stores.Add(spare.HolderPartId);
        foreach (string host in stores)
        {
            if (EvaDraftConstruction.SameStore(original.Spares, draft.Spares, host)) continue;
            if (CraftLockPolicy.PartLockedBy(PartOwnerKey(craft, host), craft.UnlockedBy, actor) is not null) return true;
        }
        return false;
    }

    /// <summary>
    /// Stale ids are pruned from the stored set before counting. An id is dropped when its craft is
    /// gone from every domain, is an astronaut, or has a lease owner.
    /// </summary>
    int EvaBuiltCraftCount(Peer peer)
    {
        if (!_evaBuiltCraft.TryGetValue(PlayerKey(peer.Id), out var ids)) return 0;
        ids.RemoveWhere(id =>
        {
            var owner = AuthorityRuntimeForVessel(id);
            var craft = owner?.Encounter.State.ById(id);
            return craft is null || craft.Kind == VesselKind.Astronaut || LeaseOwner(id) is not null;
        });
        return ids.Count;
    }

    /// <summary>
    /// Builds by the host are not tracked. Ids in the existing set are skipped, so only newly made
    /// craft count toward the player's cap.
    /// </summary>
    void RecordEvaBuiltCraft(string builder, IEnumerable<string> vesselIds,
        IReadOnlySet<string> existing)
    {
        if (builder == HostPeerId) return;
        string key = PlayerKey(builder);
        foreach (string id in vesselIds)
            if (!existing.Contains(id))
            {
                if (!_evaBuiltCraft.TryGetValue(key, out var set))
                    _evaBuiltCraft[key] = set = new HashSet<string>(StringComparer.Ordinal);
                set.Add(id);
            }
    }

    /// <summary>
    /// The check runs with no encounter, against the staged world and a new empty blueprint named
    /// for it, so only the staged world state decides the result.
    /// </summary>
    string EvaBatchCheckpointRefusal(WorldState staged) =>
        LaunchCheckpointRefusal(null, staged,
            new GridBlueprint { Name = "Workspace boundary check" },
            null, out _, out _);

    void PublishEvaDraftBatch(AuthorityDomainRuntime runtime, EvaDraftConstruction.BatchResult result,
        IReadOnlyList<EvaDraftConstruction.BatchOperation> operations, string builder)
    {
        var world = runtime.Encounter.State;
        // Maps each edited target id to its verified original, to tell new parts from kept ones.
        var originals = new Dictionary<string, GridBlueprint>(StringComparer.Ordinal);
        foreach (var operation in operations)
            if (operation.TargetVesselId is not null && operation.Original is not null)
                originals.Add(operation.TargetVesselId, operation.Original);
        foreach (string id in result.VesselIds)
        {
            var craft = world.ById(id);
            if (craft is null) continue;
            originals.TryGetValue(id, out var before);
            // A piece split off an edited target inherits that target's original.
            if (before is null && craft.SplitSourceId is string source)
                originals.TryGetValue(source, out before);
            // A craft with no original is wholly new, so all of its parts are tagged. Otherwise
            // only parts missing from the original are tagged. For example, original A,B and craft
            // A,B,C tags only C.
            if (before is null) { TagParts(craft, builder, false); continue; }
            foreach (var part in craft.Blueprint.Parts)
                if (before.ByInstanceId(part.InstanceId) is null) TagPart(craft, part.InstanceId, builder);
        }
        // Edited targets count as existing, so only fresh craft and split-off pieces are recorded
        // as built.
        RecordEvaBuiltCraft(builder, result.VesselIds,
            new HashSet<string>(originals.Keys, StringComparer.Ordinal));
        PublishEvaDraftChanges(world, result.ChangedVesselIds);
        // Each vessel the batch removed is announced to peers.
        foreach (string id in result.RemovedVesselIds)
        {
            var removed = NetProtocol.Message("vessel_removed");
            removed["id"] = id;
            Broadcast(removed, null, id, null, world);
        }
        // The launch measurement is released and the encounter is reset after every change has
        // been broadcast.
        ForgetLaunchMeasurement();
        runtime.Encounter.ResetAfterExternalMutation();
    }

    /// <summary>
    /// Share code of the blueprint with its layer names cleared; a sent edit base is compared with it.
    /// </summary>
    static string EvaDraftWireCode(GridBlueprint blueprint)
        => BlueprintShareCode.Encode(blueprint.With(null, null, null, null, null, null, true, null, null, null, GridBlueprint.NoLayerNames));

    void PublishEvaDraftEdit(AuthorityDomainRuntime runtime, EvaDraftConstruction.DraftResult result,
        string suitId, string targetId, GridBlueprint original, string builder)
    {
        var world = runtime.Encounter.State;
        // Only parts absent from the verified original are tagged with the builder.
        foreach (string id in result.VesselIds)
        {
            var craft = world.ById(id);
            if (craft is null) continue;
            foreach (var part in craft.Blueprint.Parts)
                if (original.ByInstanceId(part.InstanceId) is null) TagPart(craft, part.InstanceId, builder);
        }
        // The edited target is excluded, so only pieces split off from it are recorded as built.
        RecordEvaBuiltCraft(builder, result.VesselIds,
            new HashSet<string>(StringComparer.Ordinal) { targetId });
        // If the edit left the target with no vessel in the world, peers are told it was removed.
        if (world.ById(targetId) is null)
        {
            var removed = NetProtocol.Message("vessel_removed");
            removed["id"] = targetId;
            Broadcast(removed, null, targetId, null, world);
        }
        PublishEvaDraftChanges(world, result.ChangedVesselIds);
        ForgetLaunchMeasurement();
        runtime.Encounter.ResetAfterExternalMutation();
    }

    void PublishEvaDraft(AuthorityDomainRuntime runtime,
        EvaDraftConstruction.DraftResult committed, string builder)
    {
        var world = runtime.Encounter.State;
        // Every part of a newly placed draft is tagged with the builder, and all of its vessels
        // are recorded as built.
        foreach (string id in committed.VesselIds)
        {
            var craft = world.ById(id);
            if (craft is not null) TagParts(craft, builder, false);
        }
        RecordEvaBuiltCraft(builder, committed.VesselIds, new HashSet<string>(StringComparer.Ordinal));
        PublishEvaDraftChanges(world, committed.ChangedVesselIds);
        ForgetLaunchMeasurement();
        runtime.Encounter.ResetAfterExternalMutation();
    }

    void PublishEvaDraftChanges(WorldState world, IEnumerable<string> vesselIds)
    {
        // Duplicate ids are sent once. Ids whose craft no longer exists are skipped.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (string id in vesselIds)
        {
            if (!seen.Add(id)) continue;
            var craft = world.ById(id);
            if (craft is not null) BroadcastVesselAdded(craft, true, world);
        }
    }

    void HandleFlagPicture(Peer peer, JsonObject message)
    {
        // The counter rises on every upload, including refused ones. After 64, further uploads are
        // ignored without a reply.
        if (++peer.FlagPictureUploads > 64)
            return;
        string hash = NetProtocol.OptStr(message, "hash");
        // A fresh session-wide store is built from every domain. The new picture is then added,
        // claimed against all planted flags.
        if (!TryCollectSessionFlagPictures(out var pictures, out var flags, out string error) ||
            !pictures.TryAddClaimed(hash, NetProtocol.OptStr(message, "png"), flags, out error))
        {
            Notify(peer, error ?? Loc.Wire("That flag picture was refused."));
            return;
        }
        // The merged store is copied into every domain's picture store.
        foreach (var runtime in _authorityDomains)
            InstallFlagPictures(runtime.Encounter.State.FlagPictures, pictures);
        // The hash is recorded as sent by this peer only after the install succeeds.
        peer.SentFlagPictures.Add(hash);
    }

    /// <summary>
    /// Gathers every domain's planted flags and flag pictures into one store;
    /// false with an error when a picture cannot be added.
    /// </summary>
    bool TryCollectSessionFlagPictures(
        out FlagPictureStore pictures, out List<PlantedFlag> flags, out string error)
    {
        pictures = new FlagPictureStore();
        flags = new List<PlantedFlag>();
        error = null;
        // For each newly added picture, a flag carrying that picture's decal id is appended. This
        // growing list is passed as the claims, so each picture is claimed by at least that flag.
        var missing = new List<PlantedFlag>();
        foreach (var runtime in _authorityDomains)
        {
            var world = runtime.Encounter.State;
            flags.AddRange(world.PlantedFlags);
            foreach (string hash in world.FlagPictures.Hashes)
            {
                // A picture already taken from an earlier domain is not added again.
                if (pictures.Contains(hash)) continue;
                missing.Add(new PlantedFlag { FlagDecalId = FlagPictureStore.IdFor(hash) });
                if (!world.FlagPictures.TryGet(hash, out string png) ||
                    !pictures.TryAddClaimed(hash, png, missing, out error))
                {
                    // A specific error from TryAddClaimed is kept. The generic text is used only
                    // when none was set, such as when the picture could not be read.
                    error ??= Loc.Wire("The session's flag picture budget is unavailable.");
                    return false;
                }
            }
        }
        return true;
    }

    static void InstallFlagPictures(FlagPictureStore target, FlagPictureStore source)
    {
        // When the counts match and every source hash is already present, the target is left
        // unchanged.
        bool same = target.Count == source.Count;
        foreach (string hash in source.Hashes) same &= target.Contains(hash);
        if (same) return;
        // Otherwise the target is cleared and refilled from the source with no claims.
        target.Clear();
        foreach (string hash in source.Hashes)
            if (source.TryGet(hash, out string png))
                target.TryAddClaimed(hash, png, Array.Empty<PlantedFlag>(), out _);
    }
}
