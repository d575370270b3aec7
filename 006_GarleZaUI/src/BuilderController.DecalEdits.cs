using System;
using System.Collections.Generic;
using GarleZa.Core.Rocket.Decal;

namespace GarleZa.UI;

internal sealed partial class BuilderController
{
    public bool ResizeSelectedDecal(long gridX, long gridY, long gridW, long gridH)
    {
        // The odd bit of Rotation marks a quarter turn, so gridW and gridH arrive in screen axes
        // and are swapped into the decal's own axes. For example, with Rotation 1, gridW 3 and
        // gridH 2, the stored width is 2 cells and the stored height is 3. PushUndo is not called
        // here, unlike the tint and restack edits.
        if (_selectedDecalInstanceId == null) return false;
        var original = FindDecalByInstanceId(_selectedDecalInstanceId);
        if (original == null) return false;
        var right90 = (original.Rotation & 1) == 1;
        long widthCells = right90 ? gridH : gridW;
        long heightCells = right90 ? gridW : gridH;
        if (widthCells < 1L || heightCells < 1L) return false;
        // This only counts as a no-op if the cells match and the decal already has no free size
        // and no sub-cell offset. A free-sized decal with the same cells is still rewritten,
        // snapping it back to whole cells.
        if (original.GridX == gridX && original.GridY == gridY && original.WidthCells == widthCells && original.HeightCells == heightCells && !original.FreeW.HasValue && !original.FreeH.HasValue && original.SubX == 0.0 && original.SubY == 0.0)
            return false;
        // SubX and SubY are set to 0.0 and WithFreeSize(null, null) drops any fractional size, so
        // the result sits exactly on the grid.
        var resized = original.With(null, gridX, gridY, widthCells, heightCells, null, null, null, null, null, 0.0, 0.0).WithFreeSize(null, null);
        // The edit goes into a copy of the decal list, and the copy is installed through
        // _blueprint.With. If the decal's InstanceId is no longer in the list, nothing is
        // committed and false is returned.
        var list = new List<Decal>(_blueprint.Decals);
        int index = list.FindIndex(q => q.InstanceId == original.InstanceId);
        if (index < 0) return false;
        list[index] = resized;
        // Twins are updated in the same copied list before it is committed, so the original and
        // its twins change in one blueprint swap.
        ReflectOntoDecalTwins(list, original.InstanceId);
        _blueprint = _blueprint.With(null, null, null, list);
        _canvas.QueueRedraw();
        return true;
    }

    /// <summary>
    /// Position is split into a whole cell plus a fractional offset. For example, gridX 2.4 gives
    /// GridX 2 and SubX of about 0.4, and gridX -0.3 gives GridX -1 and SubX 0.7.
    /// </summary>
    public bool ResizeSelectedDecalFree(double gridX, double gridY, double gridW, double gridH)
    {
        if (_selectedDecalInstanceId == null) return false;
        var original = FindDecalByInstanceId(_selectedDecalInstanceId);
        if (original == null) return false;
        var right90 = (original.Rotation & 1) == 1;
        double trueW = right90 ? gridH : gridW;
        double trueH = right90 ? gridW : gridH;
        var floorX = (long)System.Math.Floor(gridX);
        var floorY = (long)System.Math.Floor(gridY);
        // Cell counts are the ceiling of the exact size minus 1e-9, with a minimum of 1. So 2.3
        // gives 3 cells, exactly 2.0 stays 2, and 0.4 gives 1. The exact size is kept through
        // WithFreeSize. There is no no-op check, so a found decal always returns true.
        var resized = original.With(null, floorX, floorY, System.Math.Max(1, (int)System.Math.Ceiling(trueW - 1e-9)), System.Math.Max(1, (int)System.Math.Ceiling(trueH - 1e-9)), null, null, null, null, null, gridX - floorX, gridY - floorY).WithFreeSize(trueW, trueH);
        var list = new List<Decal>(_blueprint.Decals);
        int index = list.FindIndex(q => q.InstanceId == original.InstanceId);
        if (index < 0) return false;
        list[index] = resized;
        ReflectOntoDecalTwins(list, original.InstanceId);
        _blueprint = _blueprint.With(null, null, null, list);
        _canvas.QueueRedraw();
        return true;
    }

    public bool ResizeSelectedDecalAroundCentre(double centreX, double centreY, double gridW, double gridH, bool snapExtents = true)
    {
        if (_selectedDecalInstanceId == null) return false;
        var original = FindDecalByInstanceId(_selectedDecalInstanceId);
        if (original == null) return false;
        // Extents are kept at 0.05 or more before the optional snap. The swap into the decal's
        // axes happens after snapping, so snapping acts on screen-axis extents.
        gridW = System.Math.Max(gridW, 0.05);
        gridH = System.Math.Max(gridH, 0.05);
        if (snapExtents)
        {
            gridW = SnapDecalExtentCells(gridW);
            gridH = SnapDecalExtentCells(gridH);
        }
        var right90 = (original.Rotation & 1) == 1;
        double trueW = right90 ? gridH : gridW;
        double trueH = right90 ? gridW : gridH;
        // The top-left corner uses the screen-axis extents. For example, centreX 5 with gridW 3
        // gives topLeftX 3.5, which is stored as GridX 3 with SubX 0.5.
        var topLeftX = centreX - gridW * 0.5;
        var topLeftY = centreY - gridH * 0.5;
        // Adding 1e-9 before flooring keeps a value such as 2.9999999999 at cell 3 with a sub
        // offset near zero, instead of cell 2 with an offset near 1.
        var intTopLeftX = (int)System.Math.Floor(topLeftX + 1e-9);
        var intTopLeftY = (int)System.Math.Floor(topLeftY + 1e-9);
        var resized = original.With(null, intTopLeftX, intTopLeftY, System.Math.Max(1, (int)System.Math.Ceiling(trueW - 1e-9)), System.Math.Max(1, (int)System.Math.Ceiling(trueH - 1e-9)), null, null, null, null, null, topLeftX - intTopLeftX, topLeftY - intTopLeftY).WithFreeSize(trueW, trueH);
        var list = new List<Decal>(_blueprint.Decals);
        int index = list.FindIndex(q => q.InstanceId == original.InstanceId);
        if (index < 0) return false;
        list[index] = resized;
        ReflectOntoDecalTwins(list, original.InstanceId);
        _blueprint = _blueprint.With(null, null, null, list);
        _canvas.QueueRedraw();
        return true;
    }

    public bool SetSelectedDecalFreeAngle(double angleDeg)
    {
        if (_selectedDecalInstanceId == null) return false;
        var original = FindDecalByInstanceId(_selectedDecalInstanceId);
        if (original == null) return false;
        var normalized = original.WithFreeAngle(angleDeg);
        // The angle returned by WithFreeAngle is compared with the current one. An input that ends
        // up at the same stored angle, within 1e-9, changes nothing and returns false.
        if (System.Math.Abs(normalized.FreeAngleDeg - original.FreeAngleDeg) < 1e-9) return false;
        var list = new List<Decal>(_blueprint.Decals);
        int index = list.FindIndex(q => q.InstanceId == original.InstanceId);
        if (index < 0) return false;
        list[index] = normalized;
        ReflectOntoDecalTwins(list, original.InstanceId);
        _blueprint = _blueprint.With(null, null, null, list);
        _canvas.QueueRedraw();
        return true;
    }

    public bool DecalDistortMode => _decalDistortMode;

    public bool SetSelectedDecalCornerOffsets(double[] offsets)
    {
        if (_selectedDecalInstanceId == null) return false;
        var original = FindDecalByInstanceId(_selectedDecalInstanceId);
        if (original == null) return false;
        // An offsets array for which Decal.HasWarp is false is stored as null rather than kept.
        // This method has no no-op check and calls RefreshFabVisibility, which the resize methods
        // do not.
        var next = original.WithCornerOffsets(Decal.HasWarp(offsets) ? offsets : null);
        var list = new List<Decal>(_blueprint.Decals);
        int index = list.FindIndex(q => q.InstanceId == original.InstanceId);
        if (index < 0) return false;
        list[index] = next;
        ReflectOntoDecalTwins(list, original.InstanceId);
        _blueprint = _blueprint.With(null, null, null, list);
        RefreshFabVisibility();
        _canvas.QueueRedraw();
        return true;
    }

    /// <summary>
    /// This snapshots, per selected InstanceId, whether the decal's targets are automatic.
    /// RecaptureSelectedDecalTargets takes this map back as autoAtStart.
    /// </summary>
    public Dictionary<string, bool> SelectedDecalAutoTargets()
    {
        var result = new Dictionary<string, bool>();
        foreach (var decal in SelectedDecals())
            result[decal.InstanceId] = DecalTargetsAreAuto(decal);
        return result;
    }

    private bool DecalTargetsAreAuto(Decal d) => DecalTargets.TargetsAreAuto(_blueprint, d);

    public void RecaptureSelectedDecalTargets(IReadOnlyDictionary<string, bool> autoAtStart)
    {
        // The map starts from the mirror-follower entries. Each selected id then takes its
        // start-of-edit state, and an id missing from autoAtStart counts as false.
        var effectiveAuto = new Dictionary<string, bool>(_decalMirrorFollowers);
        foreach (var selectedId in _selectedDecalInstanceIds)
            effectiveAuto[selectedId] = autoAtStart.TryGetValue(selectedId, out bool auto) && auto;
        // Followers are cleared before reattaching, so they are used once even when ReattachEach
        // returns null and the blueprint stays unchanged.
        _decalMirrorFollowers.Clear();
        var updated = DecalTargets.ReattachEach(_blueprint, effectiveAuto);
        if (updated == null) return;
        _blueprint = _blueprint.With(null, null, null, updated);
        RefreshAll();
        _canvas.QueueRedraw();
    }

    public void ResetSelectedDecalDistortion()
    {
        if (_selectedDecalInstanceId == null) return;
        var d = FindDecalByInstanceId(_selectedDecalInstanceId);
        if (d == null || !d.Warped) return;
        // Undo is pushed here because SetSelectedDecalCornerOffsets does not push it itself. This
        // only runs when the decal is currently Warped.
        PushUndo();
        SetSelectedDecalCornerOffsets(new double[8]);
    }

    public void SetSelectedDecalTint(uint? argb)
    {
        if (_selectedDecalInstanceIds.Count == 0) return;
        var edits = SelectedDecalIdsWithMirrorTwins();
        var list = new List<Decal>(_blueprint.Decals);
        bool changed = false;
        // The loop covers the selection plus mirror twins. A decal is skipped if it already has
        // this tint. Setting a colour also skips decals that don't support tint, while clearing to
        // null applies to all of them.
        for (int i = 0; i < list.Count; i++)
        {
            var d = list[i];
            if (!edits.Contains(d.InstanceId)) continue;
            if (d.TintArgb == argb) continue;
            if (argb.HasValue && !DecalSupportsTint(d)) continue;
            list[i] = d.WithTint(argb);
            changed = true;
        }
        if (!changed) return;
        // Undo is pushed only when at least one decal changed, and before the new list replaces
        // the blueprint.
        PushUndo();
        _blueprint = _blueprint.With(null, null, null, list);
        _canvas.QueueRedraw();
    }

    /// <summary>
    /// The update delegate returns null to mean that a decal is unchanged. The copy is made only on
    /// the first real change, so an edit that changes nothing returns false without pushing undo.
    /// Indexes line up because the copy is taken from the same list that is being walked.
    /// </summary>
    private bool UpdateSelectedDecals(Func<Decal, Decal> update)
    {
        var edits = SelectedDecalIdsWithMirrorTwins();
        List<Decal> list = null;
        for (int i = 0; i < _blueprint.Decals.Count; i++)
        {
            var d = _blueprint.Decals[i];
            if (!edits.Contains(d.InstanceId)) continue;
            var next = update(d);
            if (next == null) continue;
            list ??= new List<Decal>(_blueprint.Decals);
            list[i] = next;
        }
        if (list == null) return false;
        PushUndo();
        _blueprint = _blueprint.With(null, null, null, list);
        _canvas.QueueRedraw();
        return true;
    }

    public void SetSelectedDecalTextureScale(double textureScale)
    {
        // Out-of-range input is clamped, not rejected: 10 becomes 4.0 and 0.1 becomes 0.25.
        textureScale = System.Math.Clamp(textureScale, 0.25, 4.0);
        UpdateSelectedDecals(d => System.Math.Abs(d.TextureScale - textureScale) < 1e-9 ? null : d.WithTextureScale(textureScale));
    }

    public void SetSelectedDecalSurfaceShading(bool enabled)
        => UpdateSelectedDecals(d => d.SurfaceShading == enabled ? null : d.WithSurfaceShading(enabled));

    public void SetSelectedDecalShapeClip(bool enabled)
        => UpdateSelectedDecals(d =>
        {
            if (d.ClipToPartShape == enabled) return null;
            var next = d.WithClipToPartShape(enabled);
            // Turning the clip off freezes the currently visible coverage as the decal's explicit targets.
            if (!enabled && next.TargetPartInstanceIds == null)
            {
                // If nothing is visible, the targets stay null.
                var visible = DecalTargets.CaptureVisible(_blueprint, next);
                if (visible.Count > 0) next = next.WithTargetParts(visible);
            }
            return next;
        });

    public bool RestackSelectedDecals(bool forward, bool toExtreme)
    {
        if (_selectedDecalInstanceIds.Count == 0) return false;
        var edits = SelectedDecalIdsWithMirrorTwins();
        var reordered = toExtreme
            ? DecalStackOrder.ToExtreme(_blueprint.Decals, edits, forward)
            : DecalStackOrder.Step(_blueprint.Decals, edits, forward);
        // The reorder helpers return null when nothing moves, and then no undo is pushed.
        if (reordered == null) return false;
        PushUndo();
        _blueprint = _blueprint.With(null, null, null, reordered);
        // RefreshAll is called here, not only a redraw, because the decal order in the blueprint
        // has changed.
        RefreshAll();
        _canvas.QueueRedraw();
        return true;
    }

    private bool DecalIsOnAPart(Decal decal)
    {
        var ids = decal.TargetPartInstanceIds;
        // Decals without explicit targets count as being on a part when their visible coverage is
        // not empty. With an explicit list, the decal counts if any listed id still resolves to a
        // part, so an empty list gives false.
        if (ids == null) return DecalTargets.CaptureVisible(_blueprint, decal).Count > 0;
        for (int i = 0; i < ids.Count; i++)
            if (FindByInstanceId(ids[i]) != null) return true;
        return false;
    }

    private void OpenSelectedDecalColorPicker()
    {
        var decal = SelectedDecal();
        if (decal == null) return;
        // The picker starts from the current tint and reports back through SetSelectedDecalTint,
        // which handles tint support and undo.
        BuilderColorPicker.Open(_host, GarleZa.Loc.T("Decal color"), decal.TintArgb, true, SetSelectedDecalTint);
    }

    private void EditSelectedTextDecal()
    {
        var decal = SelectedDecal();
        // Only text decals open the dialog.
        if (decal?.Text == null) return;
        OpenTextDecalDialog(decal, null);
    }

    private void UpdateDecalSettingsPopupState()
    {
        var selectionKey = DecalSettingsSelectionKey();

        // The surface popup closes whenever the selection key differs from the one it was opened
        // for, including when the key becomes null.
        if (_decalSurfacePopup != null && _decalSurfacePopupSelectionKey != selectionKey)
            CloseDecalSurfacePopup();

        if (_decalSettingsFab == null) return;
        if (selectionKey == null)
        {
            CloseDecalSettingsPopup();
            return;
        }
        // An open settings popup for an older selection is rebuilt in place instead of being
        // closed.
        if (_decalSettingsPopup != null && _decalSettingsPopupSelectionKey != selectionKey)
            RebuildDecalSettingsPopup();
    }

    /// <summary>
    /// The key joins the primary id with the selected ids sorted ordinally, so the same set in any
    /// order gives the same key. For example, primary "b" with selection [c, b] gives "b|b,c". The
    /// key is null when there is no primary decal.
    /// </summary>
    private string DecalSettingsSelectionKey()
    {
        if (_selectedDecalInstanceId == null) return null;
        var ids = new List<string>(_selectedDecalInstanceIds);
        ids.Sort(StringComparer.Ordinal);
        return _selectedDecalInstanceId + "|" + string.Join(",", ids);
    }

    private void ToggleDecalSettingsPopup()
    {
        if (_decalSettingsPopup != null) { CloseDecalSettingsPopup(); return; }
        OpenDecalSettingsPopup();
    }

    private void OpenDecalSettingsPopup()
    {
        if (SelectedDecal() == null) return;
        // Both popups are closed first, so at most one settings or surface popup stays open after
        // this call.
        CloseDecalSurfacePopup();
        CloseDecalSettingsPopup();
        var popup = OpenPartInspector(GarleZa.Loc.T("DECAL SETTINGS"), 340f);
        _decalSettingsPopupRoot = popup.Content;
        _decalSettingsPopup = popup;
        _decalSettingsPopupSelectionKey = DecalSettingsSelectionKey();
        // The fields are cleared only if this popup is still the current one. A stale popup that
        // closes late then cannot wipe the state of a newer one.
        popup.Closing += () =>
        {
            if (_decalSettingsPopup == popup)
            {
                _decalSettingsPopup = null;
                _decalSettingsPopupRoot = null;
                _decalSettingsPopupSelectionKey = null;
            }
            popup.Hide();
        };
        BuildDecalSettingsPopupContent(popup.Content);
    }

    private void CloseDecalSettingsPopup()
    {
        // The fields are cleared here as well, because the Closing handler only clears them while
        // its popup is still current.
        _decalSettingsPopup?.Close();
        _decalSettingsPopup = null;
        _decalSettingsPopupRoot = null;
        _decalSettingsPopupSelectionKey = null;
    }

    private void RebuildDecalSettingsPopup()
    {
        if (_decalSettingsPopupRoot == null) return;
        // Each child is detached before QueueFree, so the rebuilt content never sits next to old
        // controls that are still waiting to be freed.
        foreach (var child in _decalSettingsPopupRoot.GetChildren())
        {
            _decalSettingsPopupRoot.RemoveChild(child);
            child.QueueFree();
        }
        BuildDecalSettingsPopupContent(_decalSettingsPopupRoot);
        _decalSettingsPopupSelectionKey = DecalSettingsSelectionKey();
    }
}
