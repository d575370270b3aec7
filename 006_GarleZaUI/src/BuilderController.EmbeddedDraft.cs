/*
 * Runs the builder inside a host context that supplies callbacks, including the EVA build. Drafts
 * pushed from outside are taken into `_blueprint`, the undo/redo stacks, stage drafts, SAS
 * calibration and the instance counters. Imported drafts are merged through the host's callback,
 * and a draft is checked before the host positions it. The top bar also gains the EVA title, an
 * icon and an optional new-build button. Anything that diffs against the current `_blueprint` must
 * run before `RestoreEmbeddedSnapshot` replaces it.
 */
using System;
using System.Linq;
using Godot;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using GarleZa.Persistence;

namespace GarleZa.UI;

internal sealed partial class BuilderController
{
    /// <summary>
    /// When `addedPartIds` is null, the added set is every incoming part whose instance id the
    /// current `_blueprint` lacks. For example, current p1,p2 and incoming p1,p2,p3 give {p3}. This
    /// diff and the history augmentation both read the old `_blueprint`, so they must run before
    /// the snapshot is restored.
    /// </summary>
    internal void UpdateEmbeddedDraft(GridBlueprint blueprint,
        System.Collections.Generic.IReadOnlySet<string> addedPartIds)
    {
        if (Embedded == null)
            return;

        var added = addedPartIds ?? blueprint.Parts
            .Where(part => _blueprint.ByInstanceId(part.InstanceId) == null)
            .Select(part => part.InstanceId)
            .ToHashSet();
        if (added.Count > 0)
        {
            // Keep the embedded build's undo/redo history valid after a world-grid part is added.
            AugmentEmbeddedHistory(_undoStack, blueprint, added);
            AugmentEmbeddedHistory(_redoStack, blueprint, added);
        }

        RestoreEmbeddedSnapshot(blueprint);
        // A new list is built, so later stage edits don't write into the incoming blueprint's
        // stage collection.
        _stageDrafts = new System.Collections.Generic.List<StageSpec>(blueprint.Stages);
        _sasCalibration = blueprint.SasCalibration;
        RefreshEmbeddedInstanceCounters();
        RefreshAll();
        _canvas.QueueRedraw();
    }

    /// <summary>
    /// Only the pose snapshot changes; history, stages and counters are left alone. If the checked
    /// blueprint was the current one, the mark moves to the posed version so it carries across the
    /// pose change.
    /// </summary>
    internal void UpdateEmbeddedPose(GridBlueprint posed)
    {
        if (Embedded == null || posed == _blueprint)
            return;
        if (_embeddedCheckedBlueprint == _blueprint)
            _embeddedCheckedBlueprint = posed;
        RestoreEmbeddedSnapshot(posed);
        SyncExternalWorldView();
        _canvas.QueueRedraw();
    }

    /// <summary>
    /// First gathers everything in `incoming` tied to the added parts. These are frames used by the
    /// added parts plus any frame the current `_blueprint` lacks, bonds touching an added part,
    /// decals on those frames or anchored to or targeting added parts, stage rows filtered to added
    /// ids, and spares held by added parts. Each history entry then gets only the items it is
    /// missing, so entries that already hold a part gain no duplicates.
    /// </summary>
    private void AugmentEmbeddedHistory(
        System.Collections.Generic.LinkedList<CraftBlueprint> history,
        GridBlueprint incoming,
        System.Collections.Generic.IReadOnlySet<string> added)
    {
        var addedParts = incoming.Parts
            .Where(part => added.Contains(part.InstanceId))
            .ToArray();
        var frameIds = addedParts
            .Where(part => part.FrameId != null)
            .Select(part => part.FrameId)
            .ToHashSet();
        foreach (var frame in incoming.Frames)
            if (!_blueprint.Frames.Any(known => known.Id == frame.Id))
                frameIds.Add(frame.Id);
        var frames = incoming.Frames.Where(frame => frameIds.Contains(frame.Id)).ToArray();
        var bonds = incoming.DockBonds
            .Where(bond => added.Contains(bond.A) || added.Contains(bond.B))
            .ToArray();
        var decals = incoming.Decals.Where(decal =>
            (decal.FrameId != null && frameIds.Contains(decal.FrameId))
            || (decal.AnchorPartInstanceId != null && added.Contains(decal.AnchorPartInstanceId))
            || (decal.TargetPartInstanceIds != null && decal.TargetPartInstanceIds.Any(added.Contains)))
            .ToArray();
        // Keep historical entries consistent by adding any stage rows referencing the imported parts.
        var stages = StageOps.FilterTo(incoming.Stages.Where(stage =>
                stage.PartIds.Any(added.Contains)).ToArray(),
            added.ToHashSet(), keepEmpty: false);
        var spares = incoming.Spares
            .Where(spare => added.Contains(spare.HolderPartId))
            .ToArray();
        for (var node = history.First; node != null; node = node.Next)
        {
            var entry = node.Value;
            var blueprint = entry.Blueprint;
            var knownParts = blueprint.Parts.Select(part => part.InstanceId).ToHashSet();
            var knownFrames = blueprint.Frames.Select(frame => frame.Id).ToHashSet();
            var knownDecals = blueprint.Decals.Select(decal => decal.InstanceId).ToHashSet();
            // These are the added parts this entry lacks. Bonds, stages and spares are keyed to
            // these ids, while decals and frames are deduplicated by their own ids.
            var newIds = addedParts
                .Where(part => !knownParts.Contains(part.InstanceId))
                .Select(part => part.InstanceId)
                .ToHashSet();
            // Layer names already in the entry are kept, and incoming names only fill keys it
            // doesn't have.
            var layerNames = new System.Collections.Generic.Dictionary<int, string>();
            foreach (var pair in blueprint.LayerNames)
                layerNames[pair.Key] = pair.Value;
            foreach (var pair in incoming.LayerNames)
                layerNames.TryAdd(pair.Key, pair.Value);
            var mergedBlueprint = blueprint.With(
                null,
                blueprint.Parts.Concat(
                    addedParts.Where(part => !knownParts.Contains(part.InstanceId))).ToArray(),
                blueprint.DockBonds.Concat(
                    bonds.Where(bond => newIds.Contains(bond.A) || newIds.Contains(bond.B)))
                    .ToArray(),
                blueprint.Decals.Concat(
                    decals.Where(decal => !knownDecals.Contains(decal.InstanceId))).ToArray(),
                blueprint.Stages.Concat(
                    StageOps.FilterTo(stages, newIds, false)).ToArray(),
                null,
                false,
                null,
                blueprint.Frames.Concat(
                    frames.Where(frame => !knownFrames.Contains(frame.Id))).ToArray(),
                blueprint.Spares.Concat(
                    spares.Where(spare => newIds.Contains(spare.HolderPartId))).ToArray(),
                layerNames);
            // The with-expression yields a new entry value. The pose map and both clear-rocket
            // markers are keyed by the old entry, so they are re-pointed here; otherwise they
            // would stop matching the node.
            node.Value = entry with { Blueprint = mergedBlueprint };
            if (_embeddedHistoryPoses.TryGetValue(entry, out var pose))
                _embeddedHistoryPoses.AddOrUpdate(node.Value, pose);
            if (_clearRocketUndoEntry == entry)
                _clearRocketUndoEntry = node.Value;
            if (_clearRocketRedoEntry == entry)
                _clearRocketRedoEntry = node.Value;
        }
    }

    /// <summary>
    /// Returns false and changes nothing when the host offers no merge callback. The draft is
    /// captured with automatic decal targets before merging. Added ids are the merged parts whose
    /// ids the captured draft lacks. Undo is pushed before the snapshot is restored, so one undo
    /// returns to the pre-import draft.
    /// </summary>
    private bool MergeEmbeddedImport(GridBlueprint loaded)
    {
        var merge = Embedded?.MergeImportedDraft;
        if (merge == null)
            return false;

        var current = DecalTargets.CaptureAutomatic(CaptureEmbeddedDraft());
        var merged = merge(current, loaded);
        var known = current.Parts.Select(part => part.InstanceId).ToHashSet();
        var added = merged.Parts
            .Where(part => !known.Contains(part.InstanceId))
            .Select(part => part.InstanceId)
            .ToArray();
        PushUndo();
        RestoreEmbeddedSnapshot(merged);
        _stageDrafts = new System.Collections.Generic.List<StageSpec>(merged.Stages);
        _sasCalibration = merged.SasCalibration;
        RefreshEmbeddedInstanceCounters();
        // The active frame is cleared before the imported parts are selected.
        ActivateFrame(null);
        SelectMany(added);
        RefreshAll();
        _canvas.QueueRedraw();
        return true;
    }

    private void RefreshEmbeddedInstanceCounters()
    {
        // If the counter was 12 and the refresh recomputes 9 because parts were removed, it stays
        // 12.
        var instanceCounter = _instanceCounter;
        var decalCounter = _decalCounter;
        RefreshInstanceCounters();
        // Never let a refresh lower the counters below values already handed out.
        _instanceCounter = Math.Max(instanceCounter, _instanceCounter);
        _decalCounter = Math.Max(decalCounter, _decalCounter);
    }

    /// <summary>
    /// The context's body is used both as the spawn body and as the career launch body, and
    /// mission, launch-only and from-flight state are reset. Decals are unbaked to top level before
    /// the snapshot is restored. Winch cables are then refreshed on the result. Counters are
    /// recomputed without the keep-the-maximum rule used elsewhere in embedded mode.
    /// </summary>
    private void InitializeEmbedded(BuilderEmbeddedContext context)
    {
        _progression = context.Progression;
        _storyMode = _progression.StoryMode;
        _activeMissionId = null;
        _launchOnly = false;
        _openedFromFlight = false;
        _spawnBodyId = context.BodyId;
        _careerLaunchBodyId = context.BodyId;
        RefreshProgressionState();
        RestoreEmbeddedSnapshot(DecalBake.UnbakeToTopLevel(context.InitialBlueprint));
        _blueprint = CompoundParts.RefreshWinchCables(_blueprint);
        SeedStageDrafts(context.InitialBlueprint.SasCalibration);
        RefreshInstanceCounters();
    }

    /// <summary>
    /// Returns null when the draft is acceptable, otherwise a localized message.
    /// </summary>
    private string EmbeddedDraftProblem(GridBlueprint blueprint)
    {
        // An empty draft is only a problem when nothing has been built yet either.
        if (blueprint.Parts.Count == 0 && (Embedded?.BuiltPartIds?.Invoke().Count ?? 0) == 0)
            return Loc.T("Choose a part to start building.");
        // Parts are checked only when the host supplies `IsPartAllowed`; the first unresolvable or
        // disallowed part decides the message. Without `ValidateDraft` the result is null.
        var allowed = Embedded?.IsPartAllowed;
        if (allowed != null)
            foreach (var part in blueprint.Parts)
            {
                var def = PartCatalog.Resolve(part);
                if (def == null)
                    return EvaBuildRefusals.Text(EvaBuildRefusal.MissingPart);
                if (!allowed(def))
                    return Loc.F("{0} is unavailable during EVA.", Loc.T(def.Name));
            }
        return Embedded?.ValidateDraft?.Invoke(blueprint);
    }

    private void PositionEmbeddedDraft()
    {
        var context = Embedded;
        if (context == null)
            return;

        // Commit pending strokes so the captured draft includes them.
        CommitPendingDrawStrokes();
        var draft = CaptureEmbeddedDraft();
        // On a problem the message is flashed and the host's `PositionDraft` is not called.
        var problem = EmbeddedDraftProblem(draft);
        if (problem != null)
        {
            FlashIssues(problem);
            return;
        }
        context.PositionDraft(draft);
    }

    private void BuildEmbeddedChrome()
    {
        var context = Embedded;
        if (context == null)
            return;

        _embeddedTitle = UiKit.SansLabel(Loc.T("EVA BUILD"), 14, AppTheme.TextPrimary);
        _embeddedTitle.AddThemeFontOverride(
            "font", AppTheme.HeadingFont);
        _embeddedTitle.VerticalAlignment = VerticalAlignment.Center;
        _embeddedTitleIcon = EvaIcons.Create(EvaIcons.Symbol.Hammer, 32f);
        _topBarRow.AddChild(_embeddedTitleIcon);
        // The icon goes right after the back button and the title right after the icon.
        _topBarRow.MoveChild(_embeddedTitleIcon, _backButton.GetIndex() + 1);
        _topBarRow.AddChild(_embeddedTitle);
        _topBarRow.MoveChild(_embeddedTitle, _embeddedTitleIcon.GetIndex() + 1);

        // Offer a separate new build only when the context provides one and does not
        // return to the world grid.
        if (context.ReturnToWorldGrid == null && context.NewDraft is { } newDraft)
        {
            _embeddedNewKey = UiKit.DialogButton(
                AppTheme.IsMobile ? Loc.T("NEW") : Loc.T("NEW BUILD"),
                newDraft,
                primary: false,
                selected: false);
            _embeddedNewKey.TooltipText = Loc.T("Start a separate build on the world grid");
            _topBarRow.AddChild(_embeddedNewKey);
            // Moving the button to the load button's current index places it just before that
            // button.
            _topBarRow.MoveChild(_embeddedNewKey, _loadButton.GetIndex());
        }
        ApplyEmbeddedChrome();
        // Runs last so the overflow accounts for the controls added above.
        RefreshTopBarOverflow();
    }
}
