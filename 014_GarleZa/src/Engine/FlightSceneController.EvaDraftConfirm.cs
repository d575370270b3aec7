/*
 * Runs the EVA build workspace inside the flight scene, and also plays queued blast sounds. Nearby
 * editable player craft are pulled into the workspace by screen selection, and their rail sprites
 * are hidden while they are included. The workspace draft is turned into batch operations: edits
 * to each included vessel, plus one free new craft. Those operations are quoted, and the temporary
 * bag is worked out. Quote and bag results are cached by blueprint reference and reset by
 * ResetEvaWorkspaceState. Confirming may first raise a discard warning. The warning re-enters
 * ConfirmEvaUnifiedDraft and then submits through a confirmation closure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;
using GarleZa.Persistence;
using GarleZa.UI;

namespace GarleZa.Engine;

internal sealed partial class FlightSceneController
{
    /// <summary>
    /// Includes each player vessel around the suit's primary body that is not yet included, that
    /// touches the screen rectangle and that EvaConstruction.Editable accepts. Touching means a
    /// collision-polygon vertex lies inside the rectangle or the polygon intersects it, tested in
    /// canvas coordinates.
    /// </summary>
    void IncludeEvaCraftInRect(Rect2 screenRect)
    {
        // Selection is ignored while no workspace is open or a submitted draft is still waiting.
        if (_evaWorkspace == null || _evaDraftWaiting)
            return;
        var suit = _world.ById(_evaDraftSuit ?? "");
        if (suit == null)
            return;
        Transform2D view = _worldRoot.GetGlobalTransformWithCanvas();
        // The rectangle's four corners in winding order, so Geometry2D can treat the selection as
        // a polygon.
        Vector2[] selection = new[]
        {
            screenRect.Position, new Vector2(screenRect.End.X, screenRect.Position.Y),
            screenRect.End, new Vector2(screenRect.Position.X, screenRect.End.Y),
        };
        // Walks a snapshot of the vessel list, so including a craft cannot disturb the
        // enumeration.
        foreach (var candidate in _world.Vessels.ToArray())
        {
            if (candidate.Kind != VesselKind.Player ||
                candidate.Blueprint == null ||
                candidate.PrimaryBody != suit.PrimaryBody ||
                _evaIncludedTargets.Contains(candidate.Id))
                continue;
            bool touches = false;
            foreach (var polygon in VesselCollisionGeometry.BuildWorldPolygons(
                         candidate, candidate.State.Position, candidate.State.Angle))
            {
                var corners = polygon.Vertices.Select(point => view * new Vector2(
                    (float)point.X, (float)point.Y)).ToArray();
                if (polygon.Vertices.Any(point => screenRect.HasPoint(view * new Vector2(
                        (float)point.X, (float)point.Y))) ||
                    Geometry2D.IntersectPolygons(corners, selection).Count > 0)
                {
                    touches = true; break;
                }
            }
            // Geometry only picks candidates; a craft that Editable refuses is never pulled in.
            if (touches && EvaConstruction.Editable(_world, suit, candidate) ==
                EvaBuildRefusal.None)
                IncludeEvaCraft(candidate);
        }
    }

    /// <summary>
    /// Drops any embedded selection and activates no frame, which leaves the workspace on the plain
    /// world grid.
    /// </summary>
    void ReturnToEvaWorldGrid()
    {
        if (_evaWorkspace == null || _evaDraftWaiting)
            return;
        _evaWorkspace.Controller.ClearEmbeddedWorldSelection();
        _evaWorkspace.ActivateEmbeddedFrame(null);
    }

    /// <summary>
    /// Hides the rail sprite of every included craft, so each one appears only as workspace parts;
    /// freed sprites are skipped.
    /// </summary>
    void SyncEvaIncludedCraft()
    {
        if (_evaWorkspace == null)
            return;
        foreach (string vesselId in _evaIncludedTargets)
            if (_railsSprites.TryGetValue(vesselId, out var sprite) &&
                GodotObject.IsInstanceValid(sprite))
                sprite.Visible = false;
    }

    /// <summary>
    /// Restores visibility from the vessel's PresentationHidden flag rather than forcing it on, so
    /// craft hidden for other reasons stay hidden.
    /// </summary>
    void RestoreEvaIncludedCraft()
    {
        foreach (string vesselId in _evaIncludedTargets)
            if (_railsSprites.TryGetValue(vesselId, out var sprite) &&
                GodotObject.IsInstanceValid(sprite))
                sprite.Visible = !sprite.Vessel.PresentationHidden;
    }

    /// <summary>
    /// Observe must run before Extract. An empty result means the draft changes nothing, which
    /// RequestCancelEvaWorkspace uses to skip its prompt.
    /// </summary>
    IReadOnlyList<EvaDraftConstruction.BatchOperation> EvaWorkspaceOperations(
        GridBlueprint draft, Vessel suit)
    {
        _evaWorldWorkspace.Observe(draft);
        var extraction = _evaWorldWorkspace.Extract(draft);
        var operations = new List<EvaDraftConstruction.BatchOperation>();
        foreach (var edit in extraction.TargetDrafts)
        {
            // Compares encoded forms, so an edit that rebuilds an equal blueprint still counts as
            // unchanged and yields no operation.
            if (BlueprintCodec.Encode(edit.Original) == BlueprintCodec.Encode(edit.Draft))
                continue;
            var live = _world.ById(edit.TargetId);
            var rebased = EvaDraftConstruction.AgainstLive(live, edit.Original, edit.Draft);
            // Target edits stay on their existing vessel, so they carry zero offset, angle and
            // velocity.
            operations.Add(WithImportGroups(new EvaDraftConstruction.BatchOperation(
                edit.TargetId, rebased.Snapshot, rebased.Draft, Vec2D.Zero, 0.0, Vec2D.Zero)));
        }
        // Parts not belonging to any included vessel become one new craft, posed relative to the
        // suit.
        if (extraction.FreeDraft.Parts.Count > 0)
        {
            var free = extraction.FreeDraft;
            string? importName = ImportedName(free);
            if (importName != null)
                free = free.With(importName);
            var pose = DraftPose(suit, free);
            operations.Add(WithImportGroups(new EvaDraftConstruction.BatchOperation(
                null, null, free, pose.Offset, pose.Angle, EvaDraftVelocityFromSuit(suit))));
        }
        return operations;
    }

    /// <summary>
    /// Maps each draft part instance id to its import group id. The map stays null when no part
    /// belongs to a group, and Add throws if an instance id repeats.
    /// </summary>
    EvaDraftConstruction.BatchOperation WithImportGroups(
        EvaDraftConstruction.BatchOperation operation)
    {
        Dictionary<string, string>? groups = null;
        foreach (var part in operation.Draft.Parts)
        {
            var workspacePart = _evaWorldWorkspace.WorkspacePartFor(
                operation.TargetVesselId, part.InstanceId);
            if (_evaWorldWorkspace.ImportGroups.TryGroup(
                    workspacePart, out var group))
                (groups ??= new Dictionary<string, string>(StringComparer.Ordinal))
                    .Add(part.InstanceId, group.Id);
        }
        return operation with { ImportGroupByPart = groups };
    }

    /// <summary>
    /// Returns the new craft's velocity relative to the suit. With drift, it is the drift velocity
    /// at the current sim time minus the suit's. With no anchor, it is the negated suit velocity,
    /// so suit velocity plus this is zero. Anchored to the suit, or to a vessel no longer found, it
    /// is zero.
    /// </summary>
    Vec2D EvaDraftVelocityFromSuit(Vessel suit)
    {
        if (_evaDraftDrift != null)
            return _evaDraftDrift.At(_world.SimTime).Velocity - suit.State.Velocity;
        if (string.IsNullOrEmpty(_evaDraftAnchor.VesselId))
            return -suit.State.Velocity;
        if (_evaDraftAnchor.VesselId == suit.Id)
            return Vec2D.Zero;
        var anchor = _world.ById(_evaDraftAnchor.VesselId);
        return anchor == null ? Vec2D.Zero : anchor.State.Velocity - suit.State.Velocity;
    }

    /// <summary>
    /// Picks the import name carried by most free parts. Ties keep the first name to reach the
    /// count, because the test is strictly greater. For parts from A, B, A: A leads at 1, B only
    /// ties, then A reaches 2. Returns null when no part came from an import.
    /// </summary>
    string? ImportedName(GridBlueprint free)
    {
        if (_evaImportNames.Count == 0)
            return null;
        string? result = null;
        int best = 0;
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var part in free.Parts)
        {
            if (!_evaImportNames.TryGetValue(part.InstanceId, out string? name))
                continue;
            int count = counts[name] = counts.GetValueOrDefault(name) + 1;
            if (count > best)
            {
                result = name;
                best = count;
            }
        }
        return result;
    }

    void RequestCancelEvaWorkspace()
    {
        if (_evaDraftWaiting || _evaWorkspace == null)
            return;
        // A discard prompt that is already open absorbs repeated cancel requests.
        if (_evaDiscardModal != null &&
            GodotObject.IsInstanceValid(_evaDiscardModal))
            return;
        var suit = _world.ById(_evaDraftSuit ?? "");
        // With the suit gone or nothing changed, cancelling needs no confirmation.
        if (suit == null || EvaWorkspaceOperations(
                _evaWorkspace.CaptureEmbeddedDraft(), suit).Count == 0)
        {
            CancelEvaUnifiedDraft();
            return;
        }
        _evaDiscardModal = UiModal.Confirm(_hudLayer, Loc.T("Discard changes?"),
            Loc.T("Leave BUILD and undo every change made here. " +
                  "Nothing has been built yet."), Loc.T("DISCARD"),
            CancelEvaUnifiedDraft, true);
    }

    /// <summary>
    /// Recomputes only when the workspace blueprint object, or the given draft if no workspace
    /// exists, differs by reference from the last quoted one. Otherwise it returns the cached
    /// quote.
    /// </summary>
    EvaDraftConstruction.DraftQuote EvaWorkspaceQuote(
        GridBlueprint draft, Vessel suit)
    {
        var source = _evaWorkspace?.Controller.Blueprint ?? draft;
        if (!ReferenceEquals(source, _evaQuoteSource))
        {
            _evaQuote = EvaDraftConstruction.BatchQuote(
                _world, suit, EvaWorkspaceOperations(draft, suit));
            _evaQuoteSource = source;
            // When an accepted quote reuses scrap parts, the workspace preview is updated to show
            // the reused form of those parts.
            if (_evaQuote.Refusal == EvaBuildRefusal.None &&
                _evaQuote.ReusedPlacements.Count > 0)
            {
                var replacements = new Dictionary<string, GridPart>(StringComparer.Ordinal);
                foreach (var reused in _evaQuote.ReusedPlacements)
                {
                    string part = _evaWorldWorkspace.WorkspacePartFor(
                        reused.TargetVesselId, reused.Part.InstanceId);
                    // Reused placements whose workspace part is no longer in the source are
                    // skipped.
                    if (source.ByInstanceId(part) is not { } liveScrap)
                        continue;
                    var displayed = EvaDraftConstruction.ReusePart(reused.Part, liveScrap);
                    // Only parts whose template actually changes are replaced, so an unchanged
                    // preview is not pushed back into the workspace.
                    if (!PartTemplateComparer.Same(liveScrap, displayed))
                        replacements.Add(part, displayed);
                }
                if (replacements.Count > 0)
                {
                    var workspace = _evaWorkspace;
                    var preview = source.With(parts: source.Parts
                        .Select(part => replacements.GetValueOrDefault(
                            part.InstanceId) ?? part).ToArray());
                    // Runs later via CallDeferred; by then the workspace or its blueprint may have
                    // changed.
                    Callable.From(() =>
                    {
                        // The preview applies only if the same workspace still shows the same
                        // blueprint; otherwise it would overwrite newer edits.
                        if (workspace == null || !ReferenceEquals(_evaWorkspace, workspace) ||
                            !ReferenceEquals(workspace.Controller.Blueprint, source))
                            return;
                        // Clearing the cache key forces the next call to requote against the
                        // updated preview.
                        _evaQuoteSource = null;
                        workspace.UpdateEmbeddedDraft(preview);
                    }).CallDeferred();
                }
            }
            // An overlap with an editable player craft that is not yet included pulls that craft
            // into the workspace on a deferred call. The cache is then cleared so the quote is
            // recomputed with it.
            if (_evaQuote.Refusal == EvaBuildRefusal.Overlaps &&
                _world.ById(_evaQuote.BlockingVesselId ?? "") is { } blocker &&
                blocker.Kind == VesselKind.Player &&
                !_evaIncludedTargets.Contains(blocker.Id) &&
                EvaConstruction.Editable(_world, suit, blocker) == EvaBuildRefusal.None)
                Callable.From(() =>
                {
                    IncludeEvaCraft(blocker);
                    _evaQuoteSource = null;
                }).CallDeferred();
        }
        return _evaQuote;
    }

    /// <summary>
    /// Maps a workspace part to its vessel and local part. It returns the CrewAboard text when that
    /// part holds any crew, and null otherwise or when the part or vessel is unknown.
    /// </summary>
    string? EvaRemovalRefusal(string workspacePartId)
    {
        if (!_evaWorldWorkspace.TryLocalPart(workspacePartId,
                out string vesselId, out string partId) ||
            _world.ById(vesselId) is not { } target)
            return null;
        return target.State.CrewByPart.TryGetValue(partId, out var crew) &&
            crew.Count > 0
                ? EvaBuildRefusals.Text(EvaBuildRefusal.CrewAboard)
                : null;
    }

    /// <summary>
    /// Collects the parts to highlight: deleted and restored far edits, plus the clashing parts for
    /// ground, overlap or holds-together refusals that carry a clash.
    /// </summary>
    IReadOnlySet<string> EvaErrorPartIds()
    {
        if (_evaWorkspace == null || _world.ById(_evaDraftSuit ?? "") is not { } suit)
            return EvaNoErrorParts;
        var draft = _evaWorkspace.Controller.Blueprint;
        HashSet<string>? result = null;
        var farEdits = EvaFarEdits(draft);
        if (farEdits is { Changed: true })
        {
            result = new HashSet<string>(farEdits.DeletedPartIds, StringComparer.Ordinal);
            result.UnionWith(farEdits.RestoredPartIds);
        }
        var quote = EvaWorkspaceQuote(draft, suit);
        if (quote.Refusal is EvaBuildRefusal.InTheGround or
            EvaBuildRefusal.Overlaps or EvaBuildRefusal.HoldsCraftTogether &&
            quote.Clash is { } clash)
        {
            // A clash on a vessel outside the workspace is looked up with a null target, as for
            // the free draft.
            string? targetId = clash.DraftVesselId is { } id &&
                _evaWorldWorkspace.Includes(id) ? id : null;
            var parts = result ?? new HashSet<string>(StringComparer.Ordinal);
            // Uses all sunk parts when given, else the single clashing part.
            foreach (string draftPartId in clash.SunkPartIds ?? [clash.DraftPartId])
            {
                string workspacePart = _evaWorldWorkspace.WorkspacePartFor(
                    targetId, draftPartId);
                // Only ids still present in the draft are highlighted.
                if (draft.ByInstanceId(workspacePart) != null)
                    parts.Add(workspacePart);
            }
            if (parts.Count > 0)
                return parts;
            return EvaNoErrorParts;
        }
        return result ?? EvaNoErrorParts;
    }

    /// <summary>
    /// An overlap names the blocking vessel when it still exists; any other refusal uses its
    /// standard text.
    /// </summary>
    string EvaRefusalText(EvaDraftConstruction.DraftQuote quote) =>
        quote.Refusal == EvaBuildRefusal.Overlaps &&
        _world.ById(quote.BlockingVesselId ?? "") is { } vessel
            ? Loc.F("Build overlaps {0}. Move it clear.", vessel.Name)
            : EvaBuildRefusals.Text(quote.Refusal);

    /// <summary>
    /// Returns the quote's temporary bag when the quote accepts. Otherwise it builds the real suit
    /// bag plus a pending item for each part removed from an included vessel, minus the items that
    /// new parts consume. That result is cached by draft and real-bag reference. pendingOnly
    /// returns just the unconsumed pending items.
    /// </summary>
    IReadOnlyList<InventoryItem> EvaWorkspaceBag(bool pendingOnly = false)
    {
        if (_world.ById(_evaDraftSuit ?? "") is not { } suit)
            return [];
        var draft = _evaWorkspace?.Controller.Blueprint ?? _evaDraft;
        if (draft != null && !pendingOnly)
        {
            var quoted = EvaWorkspaceQuote(draft, suit);
            if (quoted.Refusal == EvaBuildRefusal.None)
                return quoted.TemporaryBag;
        }
        var realBag = SuitInventory.Bag(suit);
        if (draft != null &&
            (!ReferenceEquals(draft, _evaBagDraftSource) ||
             !ReferenceEquals(realBag, _evaBagRealSource)))
        {
            _evaWorldWorkspace.Observe(draft);
            var pending = new List<InventoryItem>();
            var shadow = _evaWorldWorkspace.Extract(draft);
            foreach (var edit in shadow.TargetDrafts)
            {
                if (_world.ById(edit.TargetId) is not { } target)
                    continue;
                // An original part missing from its edited draft becomes a pending item with id
                // "pending-<vessel>-<part>", holding one unit of that part's template.
                foreach (var previous in edit.Original.Parts)
                    if (edit.Draft.ByInstanceId(previous.InstanceId) == null)
                        pending.Add(InventoryItem.Of(
                            "pending-" + edit.TargetId + "-" + previous.InstanceId,
                            EvaConstruction.TemplateOf(target, previous), 1));
            }
            IReadOnlyList<InventoryItem> available = realBag.Concat(pending).ToArray();
            // The pure workspace coordinator decides which temporary bag items
            // the draft consumes; the scene only applies that answer.
            string[] consumedSuitBagIds = EvaDraftConstruction
                .MatchTemporaryParts([.. shadow.TargetDrafts.SelectMany(edit =>
                    edit.Draft.Parts.Where(part =>
                        edit.Original.ByInstanceId(part.InstanceId) == null)),
                    .. shadow.FreeDraft.Parts], available)
                .Where(index => index >= 0).Select(index => available[index].Id)
                .ToArray();
            // The matcher returns -1 for parts it could not match, and those were filtered out
            // above. Each matched id removes one item, and a consumed pending id also leaves the
            // pending list.
            foreach (string itemId in consumedSuitBagIds)
            {
                available = SuitInventory.RemoveOne(available, itemId, out _);
                if (itemId.StartsWith("pending-", StringComparison.Ordinal))
                    pending.RemoveAll(item => item.Id == itemId);
            }
            _evaPendingBag = pending;
            _evaCombinedBag = available;
            _evaBagDraftSource = draft;
            _evaBagRealSource = realBag;
        }
        return pendingOnly ? _evaPendingBag : _evaCombinedBag;
    }

    /// <summary>
    /// Seats the incoming blueprint as if it were the draft, only to learn the origin and angle it
    /// would take. The finally block restores anchor, drift and angles even if seating throws. The
    /// incoming parts are then appended as free parts with the resulting offset.
    /// </summary>
    GridBlueprint MergeEvaWorldImport(GridBlueprint current, GridBlueprint incoming)
    {
        var oldAnchor = _evaDraftAnchor;
        var oldDrift = _evaDraftDrift;
        double oldAnchorAngle = _evaDraftAnchorAngle;
        double oldRider = _evaDraftRiderAngle;
        var oldOrigin = DraftWorldOrigin;
        double oldAngle = DraftWorldAngle;
        Vec2D after;
        double afterAngle;
        try
        {
            SeatImportedEvaDraft(incoming);
            after = DraftWorldOrigin;
            afterAngle = DraftWorldAngle;
        }
        finally
        {
            _evaDraftAnchor = oldAnchor;
            _evaDraftDrift = oldDrift;
            _evaDraftAnchorAngle = oldAnchorAngle;
            _evaDraftRiderAngle = oldRider;
        }
        // The origin shift is expressed in the old draft frame. Y is negated for the frame pose,
        // and an angle change of π/2 becomes 90 degrees.
        var localOffset = (after - oldOrigin).Rotated(-oldAngle);
        var result = _evaWorldWorkspace.AppendFree(current, incoming, FramePose.Of(
            (afterAngle - oldAngle) * 180.0 / Math.PI,
            localOffset.X,
            -localOffset.Y));
        // Records each added part's import name, which ImportedName later tallies; blank names are
        // not recorded.
        if (!string.IsNullOrWhiteSpace(incoming.Name))
            foreach (string part in result.AddedPartIds)
                _evaImportNames[part] = incoming.Name;
        return result.Blueprint;
    }

    public bool DevEvaConfirmDiscardWarningOpen =>
        _evaConfirmDiscardModal != null &&
        GodotObject.IsInstanceValid(_evaConfirmDiscardModal);

    /// <summary>
    /// Both fields are read into locals first. Invoking the action closes the modal, and the
    /// modal's Closed handler clears both fields.
    /// </summary>
    public void DevAcceptEvaDiscardWarning()
    {
        var action = _evaConfirmDiscardAction;
        var modal = _evaConfirmDiscardModal;
        action?.Invoke();
        modal?.Close();
    }

    void ConfirmEvaUnifiedDraft(GridBlueprint draft, bool discardConfirmed = false)
    {
        // Nothing happens while a submission waits or the suit is gone. An open discard warning
        // also blocks confirming again.
        if (_evaDraftWaiting ||
            _world.ById(_evaDraftSuit ?? "") is not { } suit)
            return;
        if (DevEvaConfirmDiscardWarningOpen)
            return;

        if (!discardConfirmed)
        {
            // Leftover temporary-bag items or far removals would be deleted silently, so the first
            // confirm shows a warning instead.
            if (EvaWorkspaceBag().Count > 0 ||
                EvaFarEdits(draft) is { FarRemovedCount: > 0 })
            {
                var workspace = _evaWorkspace;
                UiModal? modal = null;
                Action confirm = () =>
                {
                    // A modal already freed means this confirm is stale.
                    if (!GodotObject.IsInstanceValid(modal)) return;
                    modal!.Close();
                    // The draft is recaptured from the workspace that was open when the warning
                    // appeared, so edits made before confirming are included.
                    ConfirmEvaUnifiedDraft(
                        workspace!.CaptureEmbeddedDraft(),
                        discardConfirmed: true);
                };
                _evaConfirmDiscardAction = confirm;
                modal = UiModal.Confirm(_hudLayer,
                    Loc.T("Discard unused parts?"),
                    Loc.T("Parts you removed and did not reuse, including any left in your " +
                          "temporary bag, will be permanently deleted when you confirm " +
                          "this build. No materials will be returned."),
                    Loc.T("CONFIRM BUILD"), confirm, destructive: true);
                _evaConfirmDiscardModal = modal;
                modal.Closed += () =>
                {
                    // Clears the fields only if this modal is still the current one, so a newer
                    // warning's state is not wiped.
                    if (!ReferenceEquals(_evaConfirmDiscardModal, modal)) return;
                    _evaConfirmDiscardModal = null;
                    _evaConfirmDiscardAction = null;
                };
                return;
            }
        }

        _evaDraft = draft;
        // Captured so the submission targets the workspace open at confirm time. When
        // OfferSyncFirst returns false, the submit runs right away; otherwise the callback is
        // handed to it.
        var confirming = _evaWorkspace;
        if (!OfferSyncFirst(Loc.T("your astronaut confirms the construction"),
                () => SubmitEvaDraft(confirming)))
            SubmitEvaDraft(confirming);
    }

    /// <summary>Commits the draft of <paramref name="confirming"/> for the suit it was opened for.</summary>
    void SubmitEvaDraft(BuilderScene confirming)
    {
        if (_world.ById(_evaDraftSuit ?? "") is not { } suit)
            return;
        // The closure carries the controller, workspace and suit into Confirm.
        new EvaDraftConfirmClosure { controller = this, confirming = confirming, suit = suit }.Confirm();
    }

    /// <summary>
    /// Cancelling is ignored while a submission waits. The workspace is closed before its state is
    /// reset.
    /// </summary>
    void CancelEvaUnifiedDraft()
    {
        if (_evaDraftWaiting)
            return;
        CloseEvaWorkspace();
        ResetEvaWorkspaceState();
    }

    /// <summary>
    /// Replaces the world workspace with a fresh instance and clears the quote and bag cache keys,
    /// so the next workspace starts with no included craft, names or cached results.
    /// </summary>
    void ResetEvaWorkspaceState()
    {
        _evaFarShown.Clear();
        _evaFarRemovedShown = 0;
        _evaDraft = null;
        _evaWorldWorkspace = new EvaWorldWorkspace();
        _evaIncludedTargets.Clear();
        _evaImportNames.Clear();
        _evaBagDraftSource = null; _evaBagRealSource = null;
        _evaQuoteSource = null;
        _evaPendingBag = []; _evaCombinedBag = [];
    }

    /// <summary>
    /// Iterates backwards so RemoveAt does not skip entries. Blasts whose sim time has not yet come
    /// stay queued.
    /// </summary>
    void DrainPendingBlastSounds()
    {
        for (int index = _pendingBlastSounds.Count - 1; index >= 0; index--)
        {
            if (_world.SimTime < _pendingBlastSounds[index].AtSimTime)
                continue;
            var blast = _pendingBlastSounds[index];
            _pendingBlastSounds.RemoveAt(index);
            GarleZa.Engine.Audio.UiAudio.Instance?.PlayNukeBlast(
                blast.Atmospheric, blast.Loudness, blast.Distant);
            _nukeShakeStartSim = _world.SimTime;
            // Atmospheric blasts shake harder: loudness 0.5 gives 15 px peak, against 4.5 px in
            // vacuum. When several blasts fall due in one call, the last one processed sets the
            // shake.
            _nukeShakePeakPx =
                (blast.Atmospheric ? 30.0 : 9.0) *
                blast.Loudness;
        }
    }
}
