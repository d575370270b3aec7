/*
 * Handles the builder's reference image, selection of parts and decals, deletion, and rotation of
 * decals. The reference image is loaded from blueprint PNG bytes, checked and stored in controller
 * fields, and read back into a blueprint object. Part selection is kept in `_selectedInstanceIds`
 * with `_selectedInstanceId` as its primary. Decal selection is kept in
 * `_selectedDecalInstanceIds` with `_selectedDecalInstanceId` as its primary. Each selecting path
 * here that sets one kind clears the other, and ends by refreshing the selection UI and queuing a
 * canvas redraw. Edits call `PushUndo` before replacing the immutable `_blueprint`, and return
 * early without a change when nothing is removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using Decal = GarleZa.Core.Rocket.Decal.Decal;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Mods;
using Godot;

namespace GarleZa.UI;

internal sealed partial class BuilderController
{
    /// <summary>
    /// Loads a blueprint's embedded reference image into the controller fields. It checks the PNG
    /// header size before decoding, then checks the decoded image again. Any failure leaves the
    /// image cleared and only pushes a warning.
    /// </summary>
    private void RestoreReferenceImage(BlueprintReferenceImage reference)
    {
        // Clearing first means a missing or rejected image leaves no stale texture or placement
        // from an earlier blueprint.
        ClearReferenceImage();
        if (reference?.PngBytes is not { Length: > 0 })
            return;
        // The size is read from the PNG header before `LoadPngFromBuffer`, so an image whose width
        // or height passes 16384, or whose pixel count passes the limit, is refused without being
        // decoded.
        if (!ModAssetPathPolicy.TryReadPngDimensions(reference.PngBytes, out int w, out int h)
            || w > 16384 || h > 16384 || (long)w * h > 67108864L)
        {
            GD.PushWarning("embedded blueprint reference image dimensions are invalid");
            return;
        }

        Image img = new();
        var ok = img.LoadPngFromBuffer(reference.PngBytes);
        // The decoded size is checked again in `long` arithmetic, because the texture is built
        // from the decoded image and not from the header values.
        long pixels = (long)img.GetWidth() * img.GetHeight();
        if (ok != Error.Ok || img.IsEmpty() || pixels > 67108864L)
        {
            GD.PushWarning("embedded blueprint reference image is invalid");
            return;
        }

        // The raw bytes are kept next to the texture so `CaptureReferenceImage` can write back the
        // same PNG without re-encoding it.
        _referenceImageTexture = ImageTexture.CreateFromImage(img);
        _referenceImagePngBytes = reference.PngBytes;
        // A restored image cancels any earlier explicit removal. `ClearReferenceImage` itself
        // leaves this flag alone.
        _referenceImageExplicitlyRemoved = false;
        _referenceImagePixelSize = new Vector2I(img.GetWidth(), img.GetHeight());
        // Puts a floor of 1/60 on the scale. A stored scale of 0 or a negative value becomes about
        // 0.0167, while 0.5 stays 0.5.
        _referenceImageScale = Math.Max(1.0 / 60, reference.Scale);
        _referenceImageOffsetXCells = reference.OffsetXCells;
        _referenceImageOffsetYCells = reference.OffsetYCells;
        // Opacity is narrowed to float and clamped: 1.7 becomes 1 and -0.2 becomes 0.
        _referenceImageOpacity = Mathf.Clamp((float)reference.Opacity, 0f, 1f);
        _referenceImageAboveRocket = reference.AboveRocket;
        _referenceImageRotationDeg = WrapReferenceImageRotation(reference.RotationDeg);
    }

    /// <summary>
    /// Resets every placement field to its default: scale 1, no offset, opacity 0.3, drawn below
    /// the rocket, no rotation.
    /// </summary>
    private void ClearReferenceImage()
    {
        _referenceImageTexture = null;
        _referenceImagePngBytes = null;
        _referenceImagePixelSize = Vector2I.Zero;
        _referenceImageScale = 1;
        _referenceImageOffsetXCells = 0;
        _referenceImageOffsetYCells = 0;
        _referenceImageOpacity = 0.3f;
        _referenceImageAboveRocket = false;
        _referenceImageRotationDeg = 0;
    }

    /// <summary>
    /// Returns null unless both a texture and non-empty bytes are present. A blueprint saved after
    /// a clear therefore carries no image. Opacity is rounded to four places, so a float value of
    /// 0.30000001 is stored as 0.3.
    /// </summary>
    private BlueprintReferenceImage CaptureReferenceImage()
    {
        return _referenceImageTexture == null || _referenceImagePngBytes is not { Length: > 0 }
            ? null
            : new BlueprintReferenceImage
            {
                PngBytes = _referenceImagePngBytes,
                Scale = _referenceImageScale,
                OffsetXCells = _referenceImageOffsetXCells,
                OffsetYCells = _referenceImageOffsetYCells,
                Opacity = Math.Round(_referenceImageOpacity, 4),
                AboveRocket = _referenceImageAboveRocket,
                RotationDeg = _referenceImageRotationDeg,
            };
    }

    /// <summary>
    /// A null id clears both selections. A non-null id that `CanSelectEmbeddedPart` refuses leaves
    /// the current selection untouched.
    /// </summary>
    public void Select(string instanceId)
    {
        if (instanceId != null && !CanSelectEmbeddedPart(instanceId, notify: true))
            return;
        // `SetSingleSelection` grows the id into its compound and imported group before decals are
        // cleared.
        SetSingleSelection(instanceId);
        _selectedDecalInstanceId = null;
        _selectedDecalInstanceIds.Clear();
        ActivateFrameOfSelection();
        RefreshSelectionUi();
        _canvas.QueueSelectionRedraw();
    }

    /// <summary>
    /// Adds or removes the clicked part's whole group. An id not in the blueprint, or one refused
    /// for embedded selection, changes nothing.
    /// </summary>
    public void ToggleSelect(string instanceId)
    {
        if (FindByInstanceId(instanceId) == null)
            return;
        if (!CanSelectEmbeddedPart(instanceId, notify: true))
            return;
        HashSet<string> clicked = new() { instanceId };
        // The clicked set is expanded the same way a single selection is, so a group is always
        // toggled as a unit.
        CompoundParts.ExpandSelection(_blueprint, clicked);
        ExpandImportedSelection(clicked);
        HashSet<string> reachable = EmbeddedReachableParts();
        // A null reachable set means no reach limit applies; otherwise group members out of reach
        // are dropped before the toggle.
        if (reachable != null)
            clicked.RemoveWhere(id => !reachable.Contains(id));
        // The direction depends only on whether the clicked id itself is selected. If it is, the
        // whole expanded group is removed, even members that were selected some other way.
        if (_selectedInstanceIds.Contains(instanceId))
            _selectedInstanceIds.ExceptWith(clicked);
        else
            _selectedInstanceIds.UnionWith(clicked);

        _selectedDecalInstanceId = null;
        _selectedDecalInstanceIds.Clear();
        // Re-expands the set and picks a new primary if the old one was just removed.
        SyncPrimarySelection();
        ActivateFrameOfSelection();
        RefreshSelectionUi();
        _canvas.QueueSelectionRedraw();
    }

    /// <summary>
    /// Selects every part in the first partition from `VesselPartitioner.Partition` that holds the
    /// id. Returns false when the id is unknown, refused, or in no partition.
    /// </summary>
    public bool SelectConnectedVessel(string instanceId)
    {
        if (FindByInstanceId(instanceId) == null || !CanSelectEmbeddedPart(instanceId, notify: true))
            return false;
        foreach (HashSet<string> vessel in VesselPartitioner.Partition(_blueprint, VesselPartitioner.MechanicalPair))
        {
            if (!vessel.Contains(instanceId))
                continue;
            SelectMany(vessel);
            // Has effect only if the clicked part survived the reach filter inside `SelectMany`.
            PromoteSelectionPrimary(instanceId);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Selects one decal and its group, replacing any part selection. Locked imports block a
    /// non-null id, but null may still clear. An id with no matching decal leaves nothing selected.
    /// </summary>
    public void SelectDecal(string instanceId)
    {
        if (instanceId != null && HasLockedImports)
        {
            RejectLockedImportEdit();
            return;
        }

        // Distort mode belongs to the primary decal, so it is switched off whenever the primary
        // changes.
        if (instanceId != _selectedDecalInstanceId)
            _decalDistortMode = false;
        ClearSelection();
        if (instanceId != null && FindDecalByInstanceId(instanceId) != null)
        {
            _selectedDecalInstanceId = instanceId;
            _selectedDecalInstanceIds.UnionWith(
                DecalGroups.Expand(_blueprint.Decals, new[] { instanceId }));
        }

        RefreshSelectionUi();
        _canvas.QueueSelectionRedraw();
    }

    /// <summary>
    /// Toggles a decal's group in the decal selection and clears any part selection. Locked imports
    /// block it even for removal.
    /// </summary>
    public void ToggleSelectDecal(string instanceId)
    {
        if (HasLockedImports)
        {
            RejectLockedImportEdit();
            return;
        }

        if (FindDecalByInstanceId(instanceId) == null)
            return;
        _selectedInstanceIds.Clear();
        _selectedInstanceId = null;
        HashSet<string> clicked =
            DecalGroups.Expand(_blueprint.Decals, new[] { instanceId });

        if (_selectedDecalInstanceIds.Contains(instanceId))
        {
            _selectedDecalInstanceIds.ExceptWith(clicked);
            // When the removed group held the primary, the first id the set enumerates becomes the
            // new primary, or null when the set is now empty.
            if (_selectedDecalInstanceId != null && clicked.Contains(_selectedDecalInstanceId))
            {
                _decalDistortMode = false;
                _selectedDecalInstanceId = null;
                foreach (string id in _selectedDecalInstanceIds)
                {
                    _selectedDecalInstanceId = id;
                    break;
                }
            }
        }
        else
        {
            // Adding makes the clicked decal the primary.
            _selectedDecalInstanceIds.UnionWith(clicked);
            if (_selectedDecalInstanceId != instanceId)
                _decalDistortMode = false;
            _selectedDecalInstanceId = instanceId;
        }

        RefreshSelectionUi();
        _canvas.QueueSelectionRedraw();
    }

    /// <summary>
    /// Only an already selected decal can become primary; otherwise nothing changes.
    /// </summary>
    public void PromoteDecalSelectionPrimary(string instanceId)
    {
        if (!_selectedDecalInstanceIds.Contains(instanceId))
            return;
        if (_selectedDecalInstanceId != instanceId)
            _decalDistortMode = false;
        _selectedDecalInstanceId = instanceId;
        RefreshSelectionUi();
    }

    /// <summary>
    /// Collects decals lying fully inside the cell rectangle, skipping section and hidden decals.
    /// With GridX 3, SubX 0.5 and GridEffW 2 a decal spans 3.5 to 5.5, so a maxX of 5 excludes it.
    /// </summary>
    public bool SelectDecalsWithinCells(double minX, double minY, double maxX, double maxY,
        BuilderLassoMode mode = BuilderLassoMode.Replace)
    {
        List<string> hits = new();
        foreach (Decal d in _blueprint.Decals)
        {
            if (IsSectionDecal(d) || IsDecalHidden(d))
                continue;
            double left = d.GridX + d.SubX;
            double top = d.GridY + d.SubY;
            if (left < minX || top < minY || left + d.GridEffW > maxX || top + d.GridEffH > maxY)
                continue;
            hits.Add(d.InstanceId);
        }

        return SelectLassoDecals(hits, mode);
    }

    /// <summary>
    /// Returns false, with no change, when imports are locked or nothing was hit. Hits are grown by
    /// decal group before the mode is applied.
    /// </summary>
    private bool SelectLassoDecals(List<string> hits, BuilderLassoMode mode)
    {
        if (HasLockedImports)
            return false;

        if (hits.Count == 0)
            return false;
        hits = DecalGroups.Expand(_blueprint.Decals, hits).ToList();

        if (mode == BuilderLassoMode.Subtract)
            return DeselectLassoDecals(hits);

        // Add mode keeps the current decal selection only when no parts are selected. With parts
        // selected, Add replaces them with the hit decals.
        List<string> carriedDecalSelection =
            mode == BuilderLassoMode.Add && _selectedInstanceIds.Count == 0
                ? new List<string>(_selectedDecalInstanceIds) : null;
        string priorPrimary =
            carriedDecalSelection == null ? null : _selectedDecalInstanceId;

        ClearSelection();
        if (carriedDecalSelection != null)
            foreach (string id in carriedDecalSelection)
                _selectedDecalInstanceIds.Add(id);
        foreach (string id in hits)
            _selectedDecalInstanceIds.Add(id);
        // A kept primary survives an Add. Otherwise the first hit becomes primary.
        _selectedDecalInstanceId = priorPrimary ?? hits[0];
        _decalDistortMode = false;
        RefreshSelectionUi();
        _canvas.QueueSelectionRedraw();
        return true;
    }

    /// <summary>
    /// Removes the hit decals from the selection. Returns false when nothing is selected or no hit
    /// was selected.
    /// </summary>
    private bool DeselectLassoDecals(List<string> hits)
    {
        if (_selectedDecalInstanceIds.Count == 0)
            return false;

        string priorPrimary = _selectedDecalInstanceId;
        List<string> remaining = new(_selectedDecalInstanceIds);
        foreach (string id in hits)
            remaining.Remove(id);
        if (remaining.Count == _selectedDecalInstanceIds.Count)
            return false;

        ClearSelection();
        foreach (string id in remaining)
            _selectedDecalInstanceIds.Add(id);
        // The old primary is kept if it survived, else the first remaining id. When nothing
        // remains, the primary stays null after `ClearSelection`.
        if (remaining.Count > 0)
            _selectedDecalInstanceId = priorPrimary != null && remaining.Contains(priorPrimary)
                ? priorPrimary
                : remaining[0];
        if (_selectedDecalInstanceId != priorPrimary)
            _decalDistortMode = false;
        RefreshSelectionUi();
        _canvas.QueueSelectionRedraw();
        return true;
    }

    /// <summary>
    /// Replaces the part selection with the given ids that exist in the blueprint. Ids out of reach
    /// are dropped with a toast.
    /// </summary>
    public void SelectMany(IEnumerable<string> instanceIds)
    {
        HashSet<string> ids = new(instanceIds);
        HashSet<string> reachable = EmbeddedReachableParts();
        if (reachable != null && ids.RemoveWhere(id => !reachable.Contains(id)) > 0)
            ShowReachToast(Loc.T("Too far away to select. Move closer."), false);
        // `_selectedInstanceId` is not cleared here, so `SyncPrimarySelection` keeps the previous
        // primary when it is still in the new set.
        _selectedInstanceIds.Clear();
        foreach (GridPart p in _blueprint.Parts)
        {
            if (ids.Contains(p.InstanceId))
                _selectedInstanceIds.Add(p.InstanceId);
        }

        SyncPrimarySelection();
        _selectedDecalInstanceId = null;
        _selectedDecalInstanceIds.Clear();
        ActivateFrameOfSelection();
        RefreshSelectionUi();
        _canvas.QueueSelectionRedraw();
    }

    /// <summary>
    /// Applies a lasso hit list to the part selection after growing it by imported groups.
    /// </summary>
    private void SelectLassoParts(List<string> ids, BuilderLassoMode mode)
    {
        HashSet<string> expanded = new(ids);
        ExpandImportedSelection(expanded);
        ids = expanded.ToList();
        // Replace always goes through `SelectMany`, so an empty hit list clears the selection.
        if (mode == BuilderLassoMode.Replace)
        {
            SelectMany(ids);
            return;
        }

        if (ids.Count == 0)
            return;

        string oldPrimary = _selectedInstanceId;
        // Subtract does nothing when the selection is empty or no hit was selected; otherwise the
        // remainder becomes the new selection.
        if (mode == BuilderLassoMode.Subtract)
        {
            if (_selectedInstanceIds.Count == 0)
                return;
            List<string> remaining = new(_selectedInstanceIds);
            foreach (string id in ids)
                remaining.Remove(id);
            if (remaining.Count == _selectedInstanceIds.Count)
                return;
            ids = remaining;
        }
        else
            ids.AddRange(_selectedInstanceIds);

        SelectMany(ids);
        // Restores the old primary only if it is still selected after `SelectMany`.
        if (oldPrimary != null)
            PromoteSelectionPrimary(oldPrimary);
    }

    public void PromoteSelectionPrimary(string instanceId)
    {
        if (!_selectedInstanceIds.Contains(instanceId))
            return;
        _selectedInstanceId = instanceId;
        RefreshSelectionUi();
    }

    /// <summary>
    /// While stage assignment is active, a lasso assigns parts to stages instead of selecting them.
    /// </summary>
    private void CommitLassoParts(List<string> ids, BuilderLassoMode mode)
    {
        if (StagingAssignActive)
        {
            AssignStageParts(ids, mode);
            return;
        }

        SelectLassoParts(ids, mode);
    }

    /// <summary>
    /// Collects visible parts with a resolvable definition that lie fully inside the rectangle.
    /// </summary>
    public void LassoPartsWithinCells(double minX, double minY, double maxX, double maxY,
        BuilderLassoMode mode = BuilderLassoMode.Replace)
    {
        List<string> withinIds = new();
        foreach (GridPart p in _blueprint.Parts)
        {
            if (IsPartHidden(p))
                continue;
            PartDef def = PartCatalog.Resolve(p);
            if (def == null)
                continue;
            // A section part is tested by the axis-aligned bounds of its outline mapped onto the
            // active grid. Other parts use `BuilderLassoSelection.PartWithin`.
            if (IsSectionPart(p))
            {
                (double bl, double bt, double br, double bb) = PlacedBoundsOnActiveGrid(p, def);
                if (bl < minX || bt < minY || br > maxX || bb > maxY)
                    continue;
                withinIds.Add(p.InstanceId);
                continue;
            }

            if (!BuilderLassoSelection.PartWithin(def, p, minX, minY, maxX, maxY))
                continue;
            withinIds.Add(p.InstanceId);
        }

        CommitLassoParts(withinIds, mode);
    }

    /// <summary>
    /// Collects visible, resolvable parts that overlap the rectangle. The tests are strict, so a
    /// part spanning x 0 to 2 does not count as touching a rectangle starting at minX 2.
    /// </summary>
    public void LassoPartsTouchingCells(double minX, double minY, double maxX, double maxY,
        BuilderLassoMode mode = BuilderLassoMode.Replace)
    {
        List<string> touchingIds = new();
        foreach (GridPart p in _blueprint.Parts)
        {
            if (IsPartHidden(p))
                continue;
            PartDef def = PartCatalog.Resolve(p);
            if (def == null)
                continue;
            if (IsSectionPart(p))
            {
                // Section parts are tested polygon against rectangle, using their outline mapped
                // onto the active grid.
                if (PartFootprint.Overlaps(PlacedOutlineOnActiveGrid(p, def), CellRectOutline(minX, minY, maxX, maxY)))
                    touchingIds.Add(p.InstanceId);
                continue;
            }
            (long spanX, long spanY) = RotatedCellSize(p, def);
            // Precise parts are tested by their cell rectangle from `PartPlacement.RectCells`,
            // with no outline refinement.
            if (p.Precise)
            {
                (double relX, double relY, double w, double h) = PartPlacement.RectCells(def, p);
                if (relX + w <= minX || relX >= maxX || relY + h <= minY || relY >= maxY)
                    continue;
                touchingIds.Add(p.InstanceId);
                continue;
            }

            // Grid parts first get a cheap box test using their rotated cell span.
            if (p.GridX + spanX <= minX || p.GridX >= maxX || p.GridY + spanY <= minY || p.GridY >= maxY)
                continue;
            Vec2D[] warped = PartFootprint.WarpedOutline(def, p, spanX, spanY);
            // A null warped outline means the box test alone decides. Otherwise the outline must
            // actually overlap the rectangle.
            if (warped != null && !PartFootprint.Overlaps(warped, CellRectOutline(minX, minY, maxX, maxY)))
                continue;
            touchingIds.Add(p.InstanceId);
        }

        CommitLassoParts(touchingIds, mode);
    }

    /// <summary>
    /// Maps the four corners of the part's cell rectangle into active-frame grid cells. It applies
    /// the part's pose, then the inverse of the active frame's pose.
    /// </summary>
    private Vec2D[] PlacedOutlineOnActiveGrid(GridPart part, PartDef def)
    {
        (double relX, double relY, double w, double h) =
            PartPlacement.RectCells(def, part);
        FramePose toGrid = _blueprint.PoseOfFrame(_activeFrameId).Inverse()
            .After(_blueprint.PoseOf(part))
            .InCells();
        return new[]
        {
            toGrid.Apply(new Vec2D(relX, relY)),
            toGrid.Apply(new Vec2D(relX + w, relY)),
            toGrid.Apply(new Vec2D(relX + w, relY + h)),
            toGrid.Apply(new Vec2D(relX, relY + h)),
        };
    }

    /// <summary>
    /// Axis-aligned bounds of the mapped outline. Corners (0,0), (1,1), (0,2) and (-1,1) give left
    /// -1, top 0, right 1, bottom 2.
    /// </summary>
    private (double x, double y, double right, double bottom) PlacedBoundsOnActiveGrid(GridPart part, PartDef def)
    {
        Vec2D[] outline = PlacedOutlineOnActiveGrid(part, def);
        double left = outline[0].X;
        double top = outline[0].Y;
        double right = left;
        double bottom = top;
        for (int i = 1; i < outline.Length; i++)
        {
            left = Math.Min(left, outline[i].X);
            top = Math.Min(top, outline[i].Y);
            right = Math.Max(right, outline[i].X);
            bottom = Math.Max(bottom, outline[i].Y);
        }

        return (left, top, right, bottom);
    }

    private GridPart FindByInstanceId(string id) => _blueprint.ByInstanceId(id);

    public GridPart FindPartForInfo(string id) => FindByInstanceId(id);

    /// <summary>
    /// Linear scan of the decal list. Returns null when no decal has the id.
    /// </summary>
    private Decal FindDecalByInstanceId(string id)
    {
        foreach (Decal d in _blueprint.Decals)
        {
            if (d.InstanceId == id)
                return d;
        }

        return null;
    }

    /// <summary>
    /// The primary is set only if the clicked id survives group expansion and the embedded filter.
    /// Otherwise the rest of the group may stay selected with no primary.
    /// </summary>
    private void SetSingleSelection(string instanceId)
    {
        _selectedInstanceIds.Clear();
        _selectedInstanceId = null;
        if (instanceId == null || FindByInstanceId(instanceId) == null)
            return;
        _selectedInstanceIds.Add(instanceId);
        CompoundParts.ExpandSelection(_blueprint, _selectedInstanceIds);
        ExpandImportedSelection(_selectedInstanceIds);
        FilterEmbeddedSelection(notify: false);
        if (_selectedInstanceIds.Contains(instanceId))
            _selectedInstanceId = instanceId;
    }

    /// <summary>
    /// Empties both selections but leaves decal distort mode as it was.
    /// </summary>
    private void ClearSelection()
    {
        _selectedInstanceIds.Clear();
        _selectedInstanceId = null;
        _selectedDecalInstanceId = null;
        _selectedDecalInstanceIds.Clear();
    }

    /// <summary>
    /// After the blueprint changes, drops selected ids that no longer exist and re-picks either
    /// primary if it is gone. Any open settings popup is rebuilt so it cannot show a removed item.
    /// </summary>
    private void PruneSelectionToBlueprint()
    {
        _selectedInstanceIds.RemoveWhere(id => FindByInstanceId(id) == null);
        SyncPrimarySelection();

        _selectedDecalInstanceIds.RemoveWhere(id => FindDecalByInstanceId(id) == null);
        if (_selectedDecalInstanceId != null &&
            !_selectedDecalInstanceIds.Contains(_selectedDecalInstanceId))
        {
            _selectedDecalInstanceId = null;
            foreach (string id in _selectedDecalInstanceIds)
            {
                _selectedDecalInstanceId = id;
                break;
            }
        }

        if (_partSettingsPopup != null)
            RebuildPartSettingsPopup();
        if (_decalSettingsPopup != null)
            RebuildDecalSettingsPopup();
    }

    /// <summary>
    /// Re-expands and filters the part selection, then keeps the primary if it is still selected
    /// and present. If not, the first existing id becomes primary, or null when none exists.
    /// </summary>
    private void SyncPrimarySelection()
    {
        CompoundParts.ExpandSelection(_blueprint, _selectedInstanceIds);
        ExpandImportedSelection(_selectedInstanceIds);
        FilterEmbeddedSelection(notify: false);
        if (_selectedInstanceId != null &&
            _selectedInstanceIds.Contains(_selectedInstanceId) &&
            FindByInstanceId(_selectedInstanceId) != null)
        {
            return;
        }

        _selectedInstanceId = null;
        foreach (string id in _selectedInstanceIds)
        {
            if (FindByInstanceId(id) != null)
            {
                _selectedInstanceId = id;
                return;
            }
        }
    }

    /// <summary>
    /// An unknown id returns false. Otherwise the shared delete path runs, which also removes
    /// mirror counterparts.
    /// </summary>
    private bool DeletePart(string instanceId)
    {
        if (FindByInstanceId(instanceId) == null)
            return false;
        return DeleteParts(new[] { instanceId });
    }

    /// <summary>
    /// Returns true when removal must be refused. Any id out of reach refuses the whole set first.
    /// After that, the first non-null message from the embedded refusal callback is flashed and
    /// refuses the set.
    /// </summary>
    private bool EmbeddedRemovalRefused(IEnumerable<string> instanceIds)
    {
        HashSet<string> reachable = EmbeddedReachableParts();
        if (reachable != null)
            foreach (string id in instanceIds)
                if (!reachable.Contains(id))
                {
                    ShowReachToast(Loc.T("Too far away to delete. Move closer."));
                    return true;
                }

        var refusal = Embedded?.RemovalRefusal;
        if (refusal == null)
            return false;
        foreach (string id in instanceIds)
        {
            string message = refusal(id);
            if (message != null)
            {
                FlashIssues(message);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Grows the ids by mirror counterparts and imported groups, so one delete removes a whole
    /// linked set. The embedded rules are checked before anything changes.
    /// </summary>
    private bool DeleteParts(IEnumerable<string> instanceIds)
    {
        HashSet<string> gone = ExpandPartIdsWithMirrorCounterparts(instanceIds);
        ExpandImportedSelection(gone);
        if (EmbeddedRemovalRefused(gone))
            return false;
        GridBlueprint after = _blueprint.WithoutParts(gone);
        // `WithoutParts` returns the same instance when nothing matched, so no undo entry is
        // pushed in that case.
        if (ReferenceEquals(after, _blueprint))
            return false;

        var before = _blueprint;
        PushUndo();
        _blueprint = after;
        if (ReferenceEquals(before, _blueprint))
        {
            DropUnusedUndo();
            return false;
        }
        // Only removed ids leave the selection. The primary is re-picked only if it was one of
        // them.
        foreach (string id in gone)
            _selectedInstanceIds.Remove(id);
        if (_selectedInstanceId != null && gone.Contains(_selectedInstanceId))
            SyncPrimarySelection();
        DropStagesEmptiedBy(gone);
        RefreshAll();
        _canvas.QueueRedraw();
        return true;
    }

    /// <summary>
    /// A decal selection takes precedence over parts, and the mirror twins of the selected decals
    /// are deleted with it.
    /// </summary>
    private void DeleteSelected()
    {
        if (_selectedDecalInstanceIds.Count > 0)
        {
            HashSet<string> gone = new(_selectedDecalInstanceIds);
            foreach ((string _, string twinId) in MirrorTwinsOfSelectedDecals())
                gone.Add(twinId);
            DeleteDecals(gone);
            return;
        }

        if (_selectedInstanceIds.Count == 0)
            return;

        // A single selected part goes through `DeletePart`, which plays the delete sound only on
        // success.
        if (_selectedInstanceIds.Count == 1 && _selectedInstanceId != null)
        {
            if (DeletePart(_selectedInstanceId))
                GarleZa.Engine.Audio.UiAudio.Instance?.PlayDelete();
            return;
        }

        // Several parts are expanded and checked the same way `DeleteParts` does before the undo
        // entry is pushed.
        HashSet<string> allGone = ExpandPartIdsWithMirrorCounterparts(_selectedInstanceIds);
        ExpandImportedSelection(allGone);
        if (EmbeddedRemovalRefused(allGone))
            return;
        GarleZa.Engine.Audio.UiAudio.Instance?.PlayDelete();
        var before = _blueprint;
        PushUndo();
        _blueprint = _blueprint.WithoutParts(allGone);
        // If nothing was removed, the undo entry just pushed is dropped so undo does not replay a
        // no-op.
        if (ReferenceEquals(before, _blueprint))
        {
            DropUnusedUndo();
            return;
        }
        // After a multi-part delete the whole selection is cleared, not just the removed ids.
        ClearSelection();
        DropStagesEmptiedBy(allGone);
        RefreshAll();
        _canvas.QueueRedraw();
    }

    /// <summary>
    /// Keeps every decal not in the set, in its original order. Returns false with no undo, sound
    /// or selection change when none matched.
    /// </summary>
    private bool DeleteDecals(IEnumerable<string> instanceIds)
    {
        HashSet<string> gone = new(instanceIds);
        List<Decal> next = new();
        foreach (Decal d in _blueprint.Decals)
        {
            if (!gone.Contains(d.InstanceId))
                next.Add(d);
        }

        if (next.Count == _blueprint.Decals.Count)
            return false;

        GarleZa.Engine.Audio.UiAudio.Instance?.PlayDelete();
        PushUndo();
        _blueprint = _blueprint.With(decals: next);
        ClearSelection();
        RefreshAll();
        _canvas.QueueRedraw();
        return true;
    }

    /// <summary>
    /// A primary decal routes rotation to the decal group; otherwise the part selection is
    /// transformed.
    /// </summary>
    public bool RotateSelected()
    {
        if (_selectedDecalInstanceId != null)
            return RotateSelectedDecal(clockwise: true);
        return TransformSelection(SelectionTransformKind.RotateClockwise);
    }

    public bool RotateSelectedCounterClockwise()
    {
        if (_selectedDecalInstanceId != null)
            return RotateSelectedDecal(clockwise: false);
        return TransformSelection(SelectionTransformKind.RotateCounterClockwise);
    }

    /// <summary>
    /// Turns every selected decal a quarter turn as one group.
    /// </summary>
    private bool RotateSelectedDecal(bool clockwise)
    {
        List<Decal> sources = SelectedDecals();
        if (sources.Count == 0)
            return false;
        return ApplyDecalGroupTransform(sources,
            DecalGroupTransform.TurnQuarter(sources, clockwise));
    }

    /// <summary>
    /// Replaces each source decal with its transformed counterpart; `transformed[i]` must
    /// correspond to `sources[i]`. Each result is reattached to its targets, and targets are
    /// recaptured only where the source's targets were automatic.
    /// </summary>
    private bool ApplyDecalGroupTransform(IReadOnlyList<Decal> sources,
        IReadOnlyList<Decal> transformed)
    {
        if (sources.Count == 0)
            return false;

        PushUndo();
        Dictionary<string, Decal> byId = new(sources.Count);
        for (int i = 0; i < sources.Count; i++)
        {
            Decal o = DecalTargets.Reattach(_blueprint, transformed[i],
                recapture: DecalTargetsAreAuto(sources[i]));
            byId[sources[i].InstanceId] = o;
        }
        // Mirror twins are re-reflected from their original's state before and after the change,
        // so a twin keeps following its original.
        foreach ((string orig, string twinId) in MirrorTwinsOfSelectedDecals())
        {
            if (!byId.TryGetValue(orig, out Decal updatedOrig))
                continue;
            // This reads the unchanged decal, because `_blueprint` is only replaced after every
            // twin is computed.
            Decal origPre = FindDecalByInstanceId(orig);
            if (origPre == null)
                continue;
            Decal twinIn = FindDecalByInstanceId(twinId);
            if (twinIn == null)
                continue;
            Decal twinOut = DecalMirrorTwin.Reflect(twinIn, origPre, updatedOrig, MirrorPlacementAxisX);
            byId[twinId] =
                DecalTargets.Reattach(_blueprint, twinOut, recapture: DecalTargetsAreAuto(twinIn));
        }

        // Rebuilds the full decal list in its original order, swapping in updated decals by id.
        List<Decal> nextAll = new(_blueprint.Decals.Count);
        foreach (Decal d in _blueprint.Decals)
            nextAll.Add(byId.TryGetValue(d.InstanceId, out Decal u) ? u : d);
        _blueprint = _blueprint.With(decals: nextAll);
        RefreshAll();
        _canvas.QueueRedraw();
        return true;
    }
}
