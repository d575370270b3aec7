namespace GarleZa.Core.Sim;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using Decal = GarleZa.Core.Rocket.Decal;

/// <summary>
/// Merges tracked target crafts into one editable workspace.
///
/// Each target is placed under its own root frame and pose, so its parts move
/// together. An edited workspace is split back into one draft per target and a
/// free draft (see <see cref="Extract"/>); an incoming craft can also be added
/// as a free frame on the pad (see <see cref="AppendFree"/>, the Add mode).
/// </summary>
public sealed class EvaWorldWorkspace
{
    private readonly Dictionary<string, Target> _targets = new(StringComparer.Ordinal);
    /// <summary>
    /// _partOwners and _frameOwners map workspace ids to target ids. _newOwners holds the owners
    /// Observe found for untracked parts.
    /// </summary>
    private readonly Dictionary<string, string> _partOwners = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _frameOwners = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _newOwners = new(StringComparer.Ordinal);
    private readonly HashSet<string> _builtPartIds = new(StringComparer.Ordinal);
    /// <summary>
    /// These are empty stages remembered from targets, kept out of the free draft.
    /// </summary>
    private readonly HashSet<StageSpec> _targetEmptyStages = [];
    public EvaImportGroups ImportGroups { get; } = new();
    private int _ordinal;
    private int _poseVersion;
    /// <summary>
    /// -1 never equals a version, so the first Originals call builds the cache.
    /// </summary>
    private int _originalsVersion = -1;
    private GridBlueprint? _originals;
    private Maths.Vec2D _oldReachCentre;
    private double _oldReachRadius = double.NaN;
    private HashSet<string>? _oldReachable;

    /// <summary>Ids of parts belonging to loaded targets.</summary>
    public IReadOnlySet<string> BuiltPartIds => _builtPartIds;

    /// <summary>Workspace frame that leads and stores a registered target.</summary>
    public string RootFrameId(string targetId) => _targets[targetId].Root;

    /// <summary>Is this target already part of the workspace?</summary>
    public bool Includes(string targetId) => _targets.ContainsKey(targetId);

    /// <summary>The target and original part behind a moved workspace part.</summary>
    public bool TryLocalPart(string workspacePartId, out string targetId,
        out string partId)
    {
        if (
            _partOwners.TryGetValue(workspacePartId, out var owner) &&
            _targets[owner].LocalParts.TryGetValue(workspacePartId, out var local)
        )
        {
            targetId = owner;
            partId = local;
            return true;
        }
        targetId = partId = "";
        return false;
    }

    /// <summary>Workspace id for an original part inside a registered target.</summary>
    public string WorkspacePartId(string targetId, string originalPartId)
        => _targets[targetId].Parts[originalPartId];

    /// <summary>Original source for a live draft part; unchanged for new draft parts.</summary>
    public string WorkspacePartFor(string? targetId, string draftPartId)
        => targetId != null && _targets.TryGetValue(targetId, out var target) &&
           (target.Parts.TryGetValue(draftPartId, out var part) ||
            target.NewParts.TryGetValue(draftPartId, out part))
            ? part
            : draftPartId;

    public sealed record AppendResult(
        GridBlueprint Blueprint,
        IReadOnlyList<string> AddedPartIds,
        // The root frame the incoming craft was placed under on the pad.
        string RootFrameId);

    /// <summary>
    /// Adds an incoming craft as one free, unpinned frame on the pad. The Add
    /// mode; <paramref name="pose"/> carries the pad's offset and turn.
    /// </summary>
    public AppendResult AppendFree(GridBlueprint workspace, GridBlueprint incoming,
        FramePose pose)
    {
        // The incoming craft goes through a throwaway workspace, so it is not tracked here and its
        // parts stay free. The ordinal is copied in and back so prefixes stay unique across
        // imports.
        var pad = new EvaWorldWorkspace { _ordinal = _ordinal };
        incoming = Decal.DecalTargets.CaptureAutomatic(incoming);
        var appended = pad.IncludeTarget(workspace, "free-import", incoming, pose,
            pin: false);
        _ordinal = pad._ordinal;
        // When the workspace is empty, the incoming SAS calibration and layer names come along.
        if (workspace.Parts.Count == 0)
            appended = appended.With(sasCalibration: incoming.SasCalibration,
                layerNames: incoming.LayerNames);

        // Every imported item is tagged by one action.
        var fresh = pad.BuiltPartIds.ToArray();
        // Decals count as imported when their ids were not in the workspace before the merge.
        var beforeDecals = workspace.Decals.Select(d => d.InstanceId).ToHashSet(
            StringComparer.Ordinal);
        var importDecals = appended.Decals.Where(d => !beforeDecals.Contains(d.InstanceId))
            .Select(d => d.InstanceId);
        ImportGroups.Register(fresh, importDecals);
        return new AppendResult(appended, fresh, pad.RootFrameId("free-import"));
    }

    /// <summary>Merges one original craft into a workspace under the given pose.</summary>
    public GridBlueprint IncludeTarget(
        GridBlueprint workspace,
        string targetId,
        GridBlueprint original,
        FramePose pose,
        bool pin = true)
    {
        // An already included target leaves the workspace unchanged, even if the original or pose
        // differ.
        if (_targets.ContainsKey(targetId)) return workspace;
        if (string.IsNullOrEmpty(targetId))
            throw new ArgumentException("A target requires an identity.", nameof(targetId));
        // The ordinal rises until no part, decal or unpinned frame id starts with the prefix. The
        // trailing dot keeps "ew1." from matching ids under "ew10.".
        string prefix;
        do
            prefix = "ew" + (++_ordinal).ToString(CultureInfo.InvariantCulture) + ".";
        while (workspace.Parts.Any(p => p.InstanceId.StartsWith(prefix, StringComparison.Ordinal)) ||
               workspace.Frames.Any(f => PartFrames.Unpinned(f.Id).StartsWith(prefix, StringComparison.Ordinal)) ||
               workspace.Decals.Any(d => d.InstanceId.StartsWith(prefix, StringComparison.Ordinal)));
        var target = new Target
        {
            Id = targetId,
            Prefix = prefix,
            Original = original,
            Pose = pose,
            IncludedPose = pose,
            Pinned = pin
        };
        foreach (var part in original.Parts)
        {
            var id = prefix + "p." + part.InstanceId;
            target.Parts.Add(part.InstanceId, id);
            target.LocalParts.Add(id, part.InstanceId);
        }
        // The "" key stands for unframed space and maps to the root.
        var frames = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [""] = target.Root
        };
        // The root maps back to no frame in the original.
        target.LocalFrames[target.Root] = null;
        target.Phase = LatticePhase(original);
        // Phase rides the root; children keep their original joints below it.
        var resultFrames = new List<BlueprintFrame>(workspace.Frames) { Frame(target.Root, pose.After(target.Phase)) };
        foreach (var frame in original.Frames)
        {
            // Frame ids use FramePrefix, so they gain the pin marker when pinned.
            var id = target.FramePrefix + "f." + frame.Id;
            frames.Add(frame.Id, id);
            target.LocalFrames.Add(id, frame.Id);
            // Original frames are placed by the target pose alone, without the phase, so parts on
            // them need no shift.
            resultFrames.Add(Frame(id, pose.After(frame.Pose)));
        }
        var resultParts = new List<GridPart>(workspace.Parts);
        foreach (var part in original.Parts)
        {
            var draftPart = RemapPart(part, target.Parts,
                frames.GetValueOrDefault(part.FrameId ?? "", target.Root),
                id => prefix + "d." + id);
            // Unframed parts land on the root, which carries the phase, so shifting them by minus
            // the phase keeps their pad position. Example: a phase offset of 0.05 m in x moves the
            // root by +0.05 and each unframed part by −0.05.
            resultParts.Add(part.FrameId == null
                ? ShiftedPart(draftPart, -target.Phase.OffsetX, -target.Phase.OffsetY)
                : draftPart);
        }
        var resultDecals = new List<Decal.Decal>(workspace.Decals);
        foreach (var decal in original.Decals)
        {
            var draftDecal = RemapDecal(decal, target.Parts, prefix + "d." + decal.InstanceId,
                frames.GetValueOrDefault(decal.FrameId ?? "", target.Root));
            resultDecals.Add(decal.FrameId == null
                ? ShiftedDecal(draftDecal, -target.Phase.OffsetX, -target.Phase.OffsetY)
                : draftDecal);
        }
        var bonds = workspace.DockBonds
            .Concat(RemapBonds(original.DockBonds, target.Parts))
            .ToArray();
        var stages = StageOps.Remap(original.Stages, target.Parts);
        // Remember a target's empty stages so a free draft does not pick them up.
        foreach (var spec in stages)
            if (spec.PartIds.Count == 0) _targetEmptyStages.Add(spec);

        var resultStages = workspace.Stages.Concat(stages).ToArray();
        var resultSpares = workspace.Spares.Concat(
            RemapSpares(original.Spares, target.Parts)).ToArray();
        // Ownership tables are filled only after every merged list is built.
        _targets.Add(targetId, target);
        // The version bump makes the cached originals rebuild on the next far-edit cleanup.
        _poseVersion++;
        foreach (var id in target.LocalParts.Keys)
        {
            _partOwners.Add(id, targetId);
            _builtPartIds.Add(id);
        }
        foreach (var id in target.LocalFrames.Keys)
            _frameOwners.Add(id, targetId);
        return workspace.With(frames: resultFrames, parts: resultParts,
            dockBonds: bonds, decals: resultDecals, stages: resultStages,
            spares: resultSpares);
    }

    /// <summary>The tracked target a workspace part currently belongs to, or <c>null</c> for a free edit.</summary>
    public string? TargetForPart(GridBlueprint workspace, GridPart part)
    {
        // Ownership is looked up in this order: own id, compound root, frame owner, another
        // tracked part on the same frame, then the owner remembered by Observe. An untracked
        // unframed part is always free.
        if (_partOwners.TryGetValue(part.InstanceId, out var target)) return target;
        var root = part.CompoundRootId;
        if (root != null && _partOwners.TryGetValue(root, out target)) return target;
        // A part on a frame belongs to whoever owns that frame or its other parts.
        if (part.FrameId == null) return null;
        if (_frameOwners.TryGetValue(part.FrameId, out target)) return target;
        foreach (var other in workspace.Parts)
            if (other.FrameId == part.FrameId && _partOwners.TryGetValue(other.InstanceId, out target))
                return target;
        return _newOwners.GetValueOrDefault(part.InstanceId);
    }

    /// <summary>Remembers ownership for new parts added into carried frames.</summary>
    public void Observe(GridBlueprint workspace)
    {
        foreach (var part in workspace.Parts)
        {
            if (_partOwners.ContainsKey(part.InstanceId)) continue;
            var owner = TargetForPart(workspace, part);
            // A framed part with no owner has no remembered entry, since TargetForPart would have
            // returned it. Only unframed parts can hold a stale entry to clear.
            if (owner != null) _newOwners[part.InstanceId] = owner;
            else if (part.FrameId == null) _newOwners.Remove(part.InstanceId);
        }
    }

    /// <summary>
    /// Moves a target's parts from its recorded pose to a new pose and records
    /// that pose. Changes within <paramref name="toleranceMetres"/> are ignored.
    /// </summary>
    public GridBlueprint UpdateTargetPose(GridBlueprint workspace, string targetId,
        FramePose pose, double toleranceMetres = 0)
    {
        var target = _targets[targetId];
        // added is the delta from the recorded pose to the new one.
        var added = pose.After(target.Pose.Inverse());
        // The tolerance check below counts the turn as the arc it sweeps at 100 metres. For
        // example, 0.001° is about 1.7e-5 rad, or 1.7 mm. A zero tolerance skips the check.
        if (Near(pose, target.Pose)) return workspace;
        // An unchanged roll can carry a trace of float wander; do not amend for that.
        if (toleranceMetres > 0 &&
            Math.Abs(pose.OffsetX - target.Pose.OffsetX) < toleranceMetres &&
            Math.Abs(pose.OffsetY - target.Pose.OffsetY) < toleranceMetres &&
            Math.Abs(FramePose.NormalizeDeg(pose.AngleDeg - target.Pose.AngleDeg))
                * Math.PI / 180.0 * 100.0 < toleranceMetres)
            return workspace;
        // Observe runs first so parts newly built on carried frames count as the target's and move
        // with it.
        Observe(workspace);
        var ids = workspace.Parts.Where(p => TargetForPart(workspace, p) == targetId)
                           .Select(p => p.InstanceId).ToHashSet(StringComparer.Ordinal);
        // Add parts built on carried frames join the group so the whole island turns.
        var placed = PartFrameOps.Place(workspace, ids, added);
        // The pose is recorded only after the move. The version bump makes the cached originals
        // rebuild.
        target.Pose = pose;
        _poseVersion++;
        return placed;
    }

    /// <summary>The live pose of every loaded target, for persisting layout.</summary>
    public IReadOnlyDictionary<string, FramePose> PoseSnapshot()
    {
        var snapshot = new Dictionary<string, FramePose>(_targets.Count, StringComparer.Ordinal);
        foreach (var target in _targets.Values)
            snapshot.Add(target.Id, target.Pose);
        return snapshot;
    }

    /// <summary>
    /// Moves each target in a snapshot from its live pose to the given pose.
    /// A target with no entry goes back to its included pose.
    /// </summary>
    public GridBlueprint Realign(GridBlueprint snapshot,
        IReadOnlyDictionary<string, FramePose>? poses)
    {
        var result = snapshot;
        foreach (var target in _targets.Values)
        {
            // A null pose map, or a target missing from it, uses the pose the target was included
            // with.
            var wanted = poses != null && poses.TryGetValue(target.Id, out var pose)
                ? pose : target.IncludedPose;
            if (Near(wanted, target.Pose)) continue;
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var part in result.Parts)
                if (TargetForPart(result, part) == target.Id) ids.Add(part.InstanceId);
            // Ownership is read from the partly realigned result, so each target sees the moves
            // already made. The applied transform is the live pose after the inverse of the wanted
            // pose. The recorded pose is not changed here.
            result = PartFrameOps.Place(result, ids, target.Pose.After(wanted.Inverse()));
        }
        return result;
    }

    /// <summary>Splits a changed live workspace back into original targets and their separate free draft.</summary>
    public Extraction Extract(GridBlueprint workspace)
    {
        // Observe runs first so parts built on carried frames since the last call get an owner.
        Observe(workspace);
        var owners = new Dictionary<string, string?>(StringComparer.Ordinal);
        foreach (var part in workspace.Parts) owners.Add(part.InstanceId, TargetForPart(workspace, part));
        // Parts cut off from their target go free; free groups then join the target they touch most.
        foreach (var target in _targets.Values) ReleaseUnattached(workspace, owners, target);
        AttachTouching(workspace, owners);
        var drafts = new List<TargetDraft>(_targets.Count);
        foreach (var target in _targets.Values)
            drafts.Add(new TargetDraft(target.Id, target.Original, ExtractGroup(workspace, owners, target)));
        return new Extraction(drafts, ExtractGroup(workspace, owners, target: null));
    }

    /// <summary>
    /// Drops parts grown in free space off a target they no longer attach to, so
    /// they become part of the free draft instead of folding into it.
    /// </summary>
    private static void ReleaseUnattached(GridBlueprint workspace,
        Dictionary<string, string?> owners, Target target)
    {
        // Only parts with a catalog definition are partitioned; unresolved parts keep their owner.
        var locals = workspace.Parts.Where(p => owners[p.InstanceId] == target.Id
                && PartCatalog.Resolve(p) != null).ToArray();
        // Nothing is released when every owned part is an original one.
        if (!locals.Any(p => !target.LocalParts.ContainsKey(p.InstanceId))) return;
        var ids = new HashSet<string>(locals.Select(p => p.InstanceId), StringComparer.Ordinal);
        var component = workspace.With(
            parts: locals,
            dockBonds: workspace.DockBonds.Where(b => ids.Contains(b.A) && ids.Contains(b.B)).ToArray(),
            stages: StageOps.FilterTo(workspace.Stages, ids));
        // Only mechanical pairs split a target; a pass-along-face kiss is an ordinary
        // boundary between components and must not mark the scooped part free.
        foreach (var group in
            VesselPartitioner.Partition(component, VesselPartitioner.MechanicalPair))
        {
            // A group that reaches any target part still joins it; only a pure scoop detaches.
            if (group.Any(target.LocalParts.ContainsKey)) continue;
            foreach (var id in group) owners[id] = null;
        }
    }

    private void AttachTouching(GridBlueprint workspace, Dictionary<string, string?> owners)
    {
        // There is nothing to attach without targets or without free parts.
        if (_targets.Count == 0 || !owners.Values.Any(owner => owner == null)) return;
        var locals = workspace.Parts.Where(part => PartCatalog.Resolve(part) != null).ToArray();
        var ids = new HashSet<string>(locals.Select(p => p.InstanceId), StringComparer.Ordinal);
        var component = workspace.With(
            parts: locals,
            dockBonds: workspace.DockBonds.Where(b => ids.Contains(b.A) && ids.Contains(b.B)).ToArray(),
            stages: StageOps.FilterTo(workspace.Stages, ids));
        foreach (var group in
            VesselPartitioner.Partition(component, VesselPartitioner.MechanicalPair))
        {
            if (!group.Any(id => owners[id] == null)) continue;
            string? best = null;
            var bestCount = 0;
            foreach (var target in _targets.Values)
            {
                // The target with the most of its own parts in the group wins.
                var count = group.Count(target.LocalParts.ContainsKey);
                // The comparison is strict, so ties keep the earlier target in enumeration, and a
                // group with no original parts stays free.
                if (count <= bestCount) continue;
                best = target.Id;
                bestCount = count;
            }
            if (best == null) continue;
            // Tracked parts keep their owner; only untracked free parts are reassigned.
            foreach (var id in group)
                if (owners[id] == null && !_partOwners.ContainsKey(id))
                    owners[id] = best;
        }
    }

    private GridBlueprint ExtractGroup(GridBlueprint workspace,
        IReadOnlyDictionary<string, string?> owners, Target? target)
    {
        // owners holds null for free parts, so a null target selects the free draft.
        var parts = workspace.Parts.Where(p => owners[p.InstanceId] == target?.Id).ToArray();
        var ids = new Dictionary<string, string>(StringComparer.Ordinal);
        // Keep every loaded mapping, including parts without geometry or connections.
        var taken = target != null
            ? new HashSet<string>(target.LocalParts.Values, StringComparer.Ordinal)
            : new HashSet<string>(StringComparer.Ordinal);
        // NewParts is rebuilt on every extraction. WorkspacePartFor reads it to map renamed draft
        // parts back.
        target?.NewParts.Clear();
        foreach (var part in parts)
            if (target != null && target.LocalParts.TryGetValue(part.InstanceId, out var local))
                ids.Add(part.InstanceId, local);
        foreach (var part in parts)
            if (!ids.ContainsKey(part.InstanceId))
            {
                // A live part keeps its own id when no original target claims it.
                var id = SuitInventory.UniqueId(taken.Contains, part.InstanceId, "new");
                ids.Add(part.InstanceId, id);
                taken.Add(id);
                // Only renamed ids are recorded; a new part that kept its id needs no mapping.
                if (target != null && id != part.InstanceId) target.NewParts[id] = part.InstanceId;
            }
        var frames = new List<BlueprintFrame>();
        var frameIds = new Dictionary<string, string?>(StringComparer.Ordinal);
        var frameTaken = new HashSet<string>(StringComparer.Ordinal);
        if (target != null)
            foreach (var frame in target.Original.Frames)
                frameTaken.Add(frame.Id); // A new root pose must not reuse a kept joint's id.
        // Workspace poses are read back relative to the target's pose.
        var inverse = target?.Pose.Inverse() ?? FramePose.Identity;
        var rephased = false;
        // FrameFor memoises by frame id, using "" for unframed space. Each workspace frame
        // therefore maps to one draft frame and is added to frames at most once. Its first call
        // for the root also decides rephased.
        string? FrameFor(string? id)
        {
            var key = id ?? "";
            if (frameIds.TryGetValue(key, out var existing)) return existing;
            var pose = inverse.After(workspace.PoseOfFrame(id));
            string? mapped;
            // The free draft keeps frame ids without the pin marker. For a target, a frame it did
            // not import reads as unframed when it sits at the target's pose, and otherwise as
            // "world-" plus its id.
            if (target == null)
                mapped = id == null ? null : PartFrames.Unpinned(id);
            else if (target.LocalFrames.TryGetValue(key, out var local))
            {
                var original = target.Original.PoseOfFrame(local);
                // A joint the live lattice phase introduced reads back as the phase.
                if (local == null && !target.Phase.IsIdentity && Near(pose, target.Phase))
                {
                    // The root takes the original's unframed pose, and parts on it are shifted
                    // back by the phase below.
                    pose = original;
                    rephased = true;
                }
                else if (Near(pose, original)) pose = original;

                // A root that is still off the target's pose after phase and drift snapping
                // becomes an explicit "world-root" frame. Without it, the root would merge into
                // unframed space. Original child frames keep their own id.
                mapped = local == null && !pose.IsIdentity ? "world-root" : local;
            }
            else
                mapped = pose.IsIdentity ? null : "world-" + PartFrames.Unpinned(key);
            if (mapped != null)
            {
                var original = target != null && target.LocalFrames.TryGetValue(key, out var source) && source != null
                    ? target.Original.Frames.FirstOrDefault(f => f.Id == source) : null;
                if (original == null)
                {
                    // A frame not taken from the original gets a free id. A clash with an original
                    // frame id or an earlier one adds "-2", then "-3", e.g. "world-root-2".
                    var candidate = mapped;
                    for (var suffix = 2; !frameTaken.Add(mapped); suffix++)
                        mapped = candidate + "-" + suffix;
                }
                // An original frame still at its saved pose is reused as is. Otherwise a new frame
                // keeps the mapped id at the read-back pose.
                frames.Add(original != null && Near(pose, original.Pose) ? original
                    : Frame(mapped, pose));
            }
            frameIds.Add(key, mapped);
            return mapped;
        }
        // Strip the target's own decal prefix from ids it issued.
        string DecalId(string id) => target != null && id.StartsWith(target.Prefix + "d.", StringComparison.Ordinal)
            ? id[(target.Prefix.Length + 2)..] : id;
        var mapped = parts.Select(p =>
        {
            var remapped = RemapPart(p, ids, FrameFor(p.FrameId), DecalId);
            // FrameFor runs before rephased is read in this lambda, so the flag is already set
            // when the first root part is checked. The +phase shift undoes the −phase shift made
            // at import, because the root pose was just replaced by the original's.
            return rephased && p.FrameId == target!.Root
                ? ShiftedPart(remapped, target.Phase.OffsetX, target.Phase.OffsetY)
                : remapped;
        }).ToList();
        var decals = new List<Decal.Decal>();
        foreach (var decal in workspace.Decals)
        {
            // A decal with a part list belongs to every draft that keeps one of those parts, and
            // an empty list matches no draft. An anchored decal follows its anchor. Any other
            // decal goes by DecalOwner.
            var owned = decal.TargetPartInstanceIds is { } many
                ? many.Any(ids.ContainsKey)
                : decal.AnchorPartInstanceId is { } one
                    ? ids.ContainsKey(one)
                    : DecalOwner(workspace, decal) == target?.Id;
            if (!owned) continue;
            var remapped = RemapDecal(decal, ids, DecalId(decal.InstanceId), FrameFor(decal.FrameId));
            decals.Add(rephased && decal.FrameId == target!.Root
                ? ShiftedDecal(remapped, target.Phase.OffsetX, target.Phase.OffsetY)
                : remapped);
        }
        // Carry every original joint still in the workspace, even one no kept part uses.
        if (target != null)
            foreach (var frame in workspace.Frames)
                if (target.LocalFrames.TryGetValue(frame.Id, out var source) && source != null)
                    FrameFor(frame.Id);
        var selected = new HashSet<string>(ids.Keys, StringComparer.Ordinal);
        // Only the free draft keeps empty stages, and only those not remembered from a target.
        var retained = workspace.Stages
            .Where(s => s.PartIds.Any(selected.Contains) ||
                target == null && s.PartIds.Count == 0 && !_targetEmptyStages.Contains(s))
            .ToArray();
        // FilterTo works on workspace ids before Remap moves them to draft ids. Example for the
        // reinsertion below: original stages [A, empty, B] and extracted [A', B'] give [A', empty,
        // B']. An index past the end appends.
        var extracted = StageOps.Remap(StageOps.FilterTo(retained, selected), ids);
        // A target draft drops the empty stages it gathered here...
        if (target != null) extracted.RemoveAll(s => s.PartIds.Count == 0);
        // ...and gets its own empty stages back at their original positions.
        if (target != null)
            for (var i = 0; i < target.Original.Stages.Count; i++)
                if (target.Original.Stages[i].PartIds.Count == 0)
                    extracted.Insert(Math.Min(i, extracted.Count), target.Original.Stages[i]);
        // A target draft starts from its original, so fields not set here carry over from it; the
        // free draft starts from the workspace. Bonds need both ends kept because RemapBonds looks
        // each end up directly.
        var candidate = (target?.Original ?? workspace).With(
            null,
            parts: mapped,
            dockBonds: RemapBonds(workspace.DockBonds.Where(
                b => ids.ContainsKey(b.A) && ids.ContainsKey(b.B)).ToArray(), ids),
            decals: decals,
            stages: extracted,
            null,
            target == null,
            null,
            frames: frames,
            // Targets retain spares only for parts they still carry.
            spares: RemapSpares(workspace.Spares.Where(
                s => ids.ContainsKey(s.HolderPartId)), ids),
            null);
        // Unbroken placements and joints replay their saved integers.
        return target != null ? KeepUntouchedPlacements(candidate, target) : candidate;
    }

    /// <summary>
    /// Restores the saved placements and joints of draft parts that are otherwise
    /// untouched, so the draft differs from the original as a small edit rather
    /// than a full rewrite.
    /// </summary>
    private static GridBlueprint KeepUntouchedPlacements(GridBlueprint draft, Target target)
    {
        // Copies are made only on the first change, so a draft with nothing to restore is returned
        // as is.
        GridPart[]? parts = null;
        List<BlueprintFrame>? frames = null;
        for (var i = 0; i < draft.Parts.Count; i++)
        {
            var part = draft.Parts[i];
            var original = target.Original.ByInstanceId(part.InstanceId);
            // Only a part that moved but is otherwise untouched gets its saved placement back.
            if (original == null || SamePlacement(part, original)
                || !EvaDraftConstruction.Untouched(target.Original, original, draft, part)) continue;
            if (original.FrameId != null)
            {
                var source = target.Original.Frames.FirstOrDefault(f => f.Id == original.FrameId);
                if (source == null) continue;
                // frames may already hold original joints added for earlier parts, so it is
                // searched first.
                var current = (frames ?? draft.Frames).FirstOrDefault(f => f.Id == source.Id);
                // A joint moved since the import keeps the draft placement.
                if (current != null && !Near(current.Pose, source.Pose)) continue;
                // A frame unused in the workspace is still the original's joint;
                // keep it so the retained part can stay attached to its base.
                if (current == null) (frames ??= [.. draft.Frames]).Add(source);
            }
            (parts ??= [.. draft.Parts])[i] = new GridPart(part)
            {
                GridX = original.GridX,
                GridY = original.GridY,
                FrameId = original.FrameId,
                Precise = original.Precise,
                OffsetXMetres = original.OffsetXMetres,
                OffsetYMetres = original.OffsetYMetres,
                Rotation = original.Rotation,
                Mirrored = original.Mirrored,
                FreeAngleDeg = original.FreeAngleDeg
            };
        }
        if (parts == null) return draft;
        var kept = frames != null
            ? draft.With(parts: parts, frames: frames)
            : draft.With(parts: parts);
        // Replaced placements can leave frames unused, and those are dropped.
        return PartFrames.DropUnused(kept);
    }

    /// <summary>
    /// The comparisons are exact, so any float drift counts as a different placement.
    /// </summary>
    private static bool SamePlacement(GridPart a, GridPart b)
        => a.GridX == b.GridX && a.GridY == b.GridY && a.FrameId == b.FrameId &&
           a.Precise == b.Precise && a.OffsetXMetres == b.OffsetXMetres &&
           a.OffsetYMetres == b.OffsetYMetres && a.Rotation == b.Rotation &&
           a.Mirrored == b.Mirrored && a.FreeAngleDeg == b.FreeAngleDeg;

    private string? DecalOwner(GridBlueprint workspace, Decal.Decal decal)
    {
        // The stamp prefix decides a printed decal, so copies cannot misattribute.
        foreach (var target in _targets.Values)
            if (decal.InstanceId.StartsWith(target.Prefix + "d.", StringComparison.Ordinal))
                return target.Id;
        // Without a stamp prefix, the frame's owner decides; otherwise the decal is free.
        if (decal.FrameId != null && _frameOwners.TryGetValue(decal.FrameId, out var owner))
            return owner;
        return null;
    }

    /// <summary>
    /// Decal references without a source id are left as they are.
    /// </summary>
    private static GridPart RemapPart(
        GridPart part, IReadOnlyDictionary<string, string> ids, string? frame,
        Func<string, string?> decalId) =>
        new GridPart(CompoundParts.RemapId(part, ids))
        {
            FrameId = frame,
            Decals = [.. part.Decals.Select(d => d.SourceDecalInstanceId == null
                ? d : new Decal.PartDecal(d) { SourceDecalInstanceId = decalId(d.SourceDecalInstanceId) })]
        };

    private static Decal.Decal RemapDecal(Decal.Decal decal,
        IReadOnlyDictionary<string, string> ids, string id, string? frame) => new Decal.Decal(decal)
        {
            InstanceId = id,
            AnchorPartInstanceId = decal.AnchorPartInstanceId is { } partId &&
                ids.TryGetValue(partId, out var part)
                    ? part : null,
            TargetPartInstanceIds = decal.TargetPartInstanceIds?.Where(ids.ContainsKey)
                .Select(p => ids[p])
                .ToArray(),
            FrameId = frame
        };

    /// <summary>
    /// Both bond ends must be in the map or the lookup throws. An unmapped posed port becomes null.
    /// </summary>
    private static DockBond[] RemapBonds(IEnumerable<DockBond> bonds,
        IReadOnlyDictionary<string, string> ids) => [.. bonds.Select(b => new DockBond
        {
            A = ids[b.A],
            B = ids[b.B],
            PosedPort = b.PosedPort != null && ids.TryGetValue(b.PosedPort, out var port)
                ? port : null,
            AngleRad = b.AngleRad,
            OffsetX = b.OffsetX,
            OffsetY = b.OffsetY
        })];

    /// <summary>
    /// Every holder must be in the map or the lookup throws; ExtractGroup filters spares first.
    /// </summary>
    private static PackedSpare[] RemapSpares(
        IEnumerable<PackedSpare> spares, IReadOnlyDictionary<string, string> ids) => [.. spares.Select(s => new PackedSpare
        {
            HolderPartId = ids[s.HolderPartId],
            CatalogId = s.CatalogId,
            VariantId = s.VariantId,
            WidthMetres = s.WidthMetres,
            HeightMetres = s.HeightMetres,
            Count = s.Count
        })];

    /// <summary>
    /// The lattice phase of a craft in metres: the sub-cell offset shared by the
    /// largest area of unframed, unrotated parts, normalised to <c>[0, cell)</c>,
    /// or identity when that offset is zero.
    /// </summary>
    private static FramePose LatticePhase(GridBlueprint craft)
    {
        const double cell = 0.2;
        static double Fraction(double metres)
        {
            // For example, 1.05 gives 0.05, and −0.15 also gives 0.05 because Math.Floor rounds
            // down. A value within 1e-6 of 0 or of the cell counts as 0.
            var f = metres - Math.Floor(metres / cell) * cell;
            return f < 1e-6 || f > cell - 1e-6 ? 0 : f;
        }
        // (fraction-x, fraction-y, area), coalesced up to wander tolerance.
        var classes = new List<(double X, double Y, double Area)>();
        foreach (var part in craft.Parts)
        {
            // Framed parts, freely turned parts and parts without a definition do not set the
            // phase.
            if (part.FrameId != null || part.FreeAngleDeg != 0) continue;
            var def = PartCatalog.Resolve(part);
            if (def == null) continue;
            var (x, y, width, height) = PartPlacement.RectMetres(def, part);
            var fx = Fraction(x);
            var fy = Fraction(y);
            var merged = false;
            for (var i = 0; i < classes.Count; i++)
                if (Math.Abs(classes[i].X - fx) <= 1e-6 && Math.Abs(classes[i].Y - fy) <= 1e-6)
                {
                    classes[i] = (classes[i].X, classes[i].Y, classes[i].Area + width * height);
                    merged = true;
                    break;
                }
            if (!merged) classes.Add((fx, fy, width * height));
        }
        if (classes.Count == 0) return FramePose.Identity;
        var best = classes[0];
        foreach (var c in classes) if (c.Area > best.Area) best = c; // Ties take the earlier class.
        // The phase is an offset only, never a turn.
        return best.X != 0 || best.Y != 0 ? FramePose.Of(0, best.X, best.Y) : FramePose.Identity;
    }

    private static GridPart ShiftedPart(GridPart part, double dx, double dy)
    {
        // A zero shift returns the same instance.
        if (dx == 0 && dy == 0) return part;
        var def = PartCatalog.Resolve(part);
        return def == null
            ? PartPlacement.Translated(part, null, dx, dy)
            : PartPlacement.PlacedAt(part, def, part.OriginXMetres + dx, part.OriginYMetres + dy);
    }

    private static Decal.Decal ShiftedDecal(Decal.Decal decal, double dx, double dy)
        => dx == 0 && dy == 0 ? decal : PartFrameOps.TranslatedDecal(decal, dx, dy);

    private static BlueprintFrame Frame(string id, FramePose pose) => new()
    {
        Id = id,
        AngleDeg = pose.AngleDeg,
        OffsetXMetres = pose.OffsetX,
        OffsetYMetres = pose.OffsetY
    };

    /// <summary>
    /// The tolerance is 1e-9 in both degrees and metres, with the angle difference normalised
    /// first.
    /// </summary>
    private static bool Near(FramePose a, FramePose b)
        => Math.Abs(FramePose.NormalizeDeg(a.AngleDeg - b.AngleDeg)) < 1e-9 &&
           Math.Abs(a.OffsetX - b.OffsetX) < 1e-9 &&
           Math.Abs(a.OffsetY - b.OffsetY) < 1e-9;

    /// <summary>One target's portion of a changed workspace, located for independent application.</summary>
    public sealed record TargetDraft(
        string TargetId, GridBlueprint Original, GridBlueprint Draft);

    /// <summary>Owned target drafts and the remaining free draft.</summary>
    public sealed record Extraction(IReadOnlyList<TargetDraft> TargetDrafts, GridBlueprint FreeDraft);

    /// <summary>
    /// Parts maps original to workspace part ids and LocalParts the reverse. LocalFrames maps
    /// workspace frame ids to original ones, with the root mapped to null. NewParts maps renamed
    /// draft ids to workspace ids.
    /// </summary>
    private sealed class Target
    {
        public required string Id, Prefix;
        public required GridBlueprint Original;
        public FramePose Pose, IncludedPose;
        public bool Pinned;
        /// <summary>
        /// Only frame ids carry the "pin:" marker; part and decal ids use Prefix alone.
        /// </summary>
        public string FramePrefix => (Pinned ? "pin:" : "") + Prefix;
        public string Root => FramePrefix + "root";
        public readonly Dictionary<string, string> Parts = new(StringComparer.Ordinal);
        public readonly Dictionary<string, string> LocalParts = new(StringComparer.Ordinal);
        public readonly Dictionary<string, string?> LocalFrames = new(StringComparer.Ordinal);
        public readonly Dictionary<string, string> NewParts = new(StringComparer.Ordinal);
        /// <summary>The lattice phase folded into the root frame.</summary>
        public FramePose Phase = FramePose.Identity;
    }

    /// <summary>
    /// Removes new parts that lie beyond the reach radius and restores changed
    /// original parts that are out of reach to their saved state.
    /// </summary>
    /// <param name="workspace">The edited workspace.</param>
    /// <param name="centreMetres">The reach centre in pad metres.</param>
    /// <param name="radiusMetres">The reach radius from the centre.</param>
    public EvaWorldWorkspace.FarEditCleanup DiscardFarEdits(
        GridBlueprint workspace, Maths.Vec2D centreMetres, double radiusMetres)
    {
        // Observe runs first so new parts on carried frames count as owned and are not deleted.
        Observe(workspace);
        var reachable = EvaWorkspaceReach.ReachableParts(
            workspace, centreMetres, radiusMetres, ImportGroups);
        // originals is each target's saved craft at its current pose, under workspace ids, so it
        // lines up with the workspace.
        var originals = Originals();
        var oldReachable = OldReachable(originals, centreMetres, radiusMetres);
        var deleted = new HashSet<string>(StringComparer.Ordinal);
        var restored = new HashSet<string>(StringComparer.Ordinal);
        foreach (var part in workspace.Parts)
        {
            var original = originals.ByInstanceId(part.InstanceId);
            if (original != null)
            {
                // An original part out of reach, now or in the saved craft, goes
                // back to its saved state when it was changed.
                if (reachable.Contains(part.InstanceId) && oldReachable.Contains(part.InstanceId))
                    continue;
                // A part out of reach is restored only when its settings or surroundings changed.
                if (
                    !EvaDraftConstruction.Untouched(originals, original, workspace, part) ||
                    !EvaDraftConstruction.SameSettingsAtPose(original, part)
                )
                    restored.Add(part.InstanceId);
            }
            else if (
                TargetForPart(workspace, part) == null &&
                !reachable.Contains(part.InstanceId)
            )
                deleted.Add(part.InstanceId);
        }

        // A deleted part takes the rest of its compound with it.
        if (deleted.Count > 0)
        {
            var deletedRoots = new HashSet<string>(StringComparer.Ordinal);
            // A part with no compound root is its own root.
            foreach (var part in workspace.Parts)
                if (deleted.Contains(part.InstanceId))
                    deletedRoots.Add(part.CompoundRootId ?? part.InstanceId);
            foreach (var part in workspace.Parts)
            {
                // Tracked parts never join the deletion.
                if (_partOwners.ContainsKey(part.InstanceId)) continue;
                if (!deletedRoots.Contains(part.InstanceId)
                    && !deletedRoots.Contains(part.CompoundRootId ?? ""))
                    continue;
                deleted.Add(part.InstanceId);
            }
            // An imported item goes as a whole.
            ImportGroups.ExpandSelection(workspace, deleted);
            // A tracked part is never deletable, whatever reached it.
            deleted.RemoveWhere(_partOwners.ContainsKey);
        }

        // This counts original parts already gone from the workspace that were out of reach in the
        // saved craft. It is counted even when nothing else changes.
        var discarded = 0;
        foreach (var part in originals.Parts)
            if (workspace.ByInstanceId(part.InstanceId) == null && !oldReachable.Contains(part.InstanceId))
                discarded++;

        if (deleted.Count == 0 && restored.Count == 0)
            return new EvaWorldWorkspace.FarEditCleanup(
                workspace, deleted, restored, discarded);
        var cleaned = workspace;
        if (restored.Count > 0)
        {
            // RestoredFrame appends to this list, so entries past the workspace's own frames are
            // new. UsedFrames keeps every old frame and only the new ones in use.
            var frames = new List<BlueprintFrame>(workspace.Frames);
            var parts = new GridPart[workspace.Parts.Count];
            for (var i = 0; i < parts.Length; i++)
            {
                var part = workspace.Parts[i];
                parts[i] = restored.Contains(part.InstanceId)
                    ? Restored(part.InstanceId, frames) : part;
            }
            cleaned = cleaned.With(parts: parts, frames: UsedFrames(frames, parts, workspace));
        }
        // Restoring runs before deleting, over the same part order.
        if (deleted.Count > 0) cleaned = cleaned.WithoutParts(deleted);
        return new EvaWorldWorkspace.FarEditCleanup(
            cleaned, deleted, restored, discarded);
    }

    private GridBlueprint Originals()
    {
        // The cache is rebuilt only when a target was added or moved. A rebuild also drops the
        // cached old reach, which depends on it.
        if (_originals != null && _originalsVersion == _poseVersion) return _originals;
        var frames = new List<BlueprintFrame>();
        var parts = new List<GridPart>();
        foreach (var target in _targets.Values)
            foreach (var part in target.Original.Parts)
                parts.Add(RemapPart(part, target.Parts,
                    RestoredFrame(target, part.FrameId, frames),
                    decal => target.Prefix + "d." + decal));
        _originals = new GridBlueprint { Name = "Included craft", Parts = parts, Frames = frames };
        _originalsVersion = _poseVersion;
        _oldReachable = null;
        return _originals;
    }

    private HashSet<string> OldReachable(GridBlueprint originals,
        Maths.Vec2D centreMetres, double radiusMetres)
    {
        // The cache is keyed by exact centre and radius. The starting NaN radius never compares
        // equal, so the first call computes.
        if (_oldReachable != null && _oldReachCentre.Equals(centreMetres)
            && _oldReachRadius == radiusMetres)
            return _oldReachable;
        _oldReachable = originals.Parts.Count > 0
            ? EvaWorkspaceReach.ReachableParts(originals, centreMetres, radiusMetres, null)
            : new HashSet<string>(StringComparer.Ordinal);
        _oldReachCentre = centreMetres;
        _oldReachRadius = radiusMetres;
        return _oldReachable;
    }

    private GridPart Restored(string workspacePartId, List<BlueprintFrame> frames)
    {
        // Only tracked parts reach here, and their original part is taken to exist.
        var target = _targets[_partOwners[workspacePartId]];
        var original = target.Original.ByInstanceId(target.LocalParts[workspacePartId])!;
        return RemapPart(original, target.Parts,
            RestoredFrame(target, original.FrameId, frames),
            decal => target.Prefix + "d." + decal);
    }

    private static string? RestoredFrame(Target target, string? originalFrameId,
        List<BlueprintFrame> frames)
    {
        // desired is the target's current pose after the saved frame pose.
        var desired = target.Pose.After(target.Original.PoseOfFrame(originalFrameId));
        // Reuse a frame already at the desired pose, preferring the target's own
        // id; otherwise add a fresh frame at that pose.
        var id = originalFrameId is null
            ? target.Root
            : target.FramePrefix + "f." + originalFrameId;
        string? fallback = null;
        foreach (var frame in frames)
            if (Near(frame.Pose, desired))
            {
                // A frame at the desired pose with the target's own id wins; otherwise the first
                // matching frame is reused.
                if (frame.Id == id) return id;
                fallback ??= frame.Id;
            }
        if (fallback != null) return fallback;
        var used = new HashSet<string>(StringComparer.Ordinal);
        foreach (var frame in frames) used.Add(frame.Id);
        string unique;
        // Fresh frames are numbered from 1, e.g. FramePrefix plus "r.1", skipping ids already
        // present. The new frame is appended to frames.
        for (var suffix = 1; !used.Add(unique = target.FramePrefix + "r." + suffix.ToString(CultureInfo.InvariantCulture)); suffix++) { }
        frames.Add(Frame(unique, desired));
        return unique;
    }

    private static List<BlueprintFrame> UsedFrames(
        List<BlueprintFrame> frames, GridPart[] parts, GridBlueprint workspace)
    {
        var used = new HashSet<string>(StringComparer.Ordinal);
        foreach (var part in parts)
            if (part.FrameId != null) used.Add(part.FrameId);
        var kept = new List<BlueprintFrame>(frames.Count);
        // Indexes below the workspace frame count are the workspace's own frames and always stay.
        for (var i = 0; i < frames.Count; i++)
            if (i < workspace.Frames.Count || used.Contains(frames[i].Id))
                kept.Add(frames[i]);
        return kept;
    }

    public sealed record FarEditCleanup(
        GridBlueprint Blueprint,
        IReadOnlySet<string> DeletedPartIds,
        IReadOnlySet<string> RestoredPartIds,
        int FarRemovedCount)
    {
        /// <summary>Any change, removals and restorations alike.</summary>
        public bool Changed => DeletedPartIds.Count > 0 || RestoredPartIds.Count > 0;

        /// <summary>Same as <see cref="Changed"/>.</summary>
        public bool Any => Changed;
    }
}
