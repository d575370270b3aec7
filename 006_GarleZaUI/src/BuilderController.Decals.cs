/*
 * Handles decals in the builder: placing custom designs with an optional mirror twin, sending
 * double taps to the right editor, grouping decals, and scaling a multi-selection as one box. It
 * also resolves bundled, custom and imported picture assets, caching decoded imports by id, and
 * builds the import, manage and text palette controls. Each edit pushes undo and then swaps
 * `_blueprint` for a new copy made with `With`. Group scaling is a gesture: `BeginDecalGroupScale`
 * captures a snapshot, then `ScaleDecalGroupLive` runs on each drag step, then
 * `EndDecalGroupScale` keeps the result or `CancelDecalGroupScale` rolls it back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Godot;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Engine;
using GarleZa.Engine.Audio;
using GarleZa.Persistence;
using Decal = GarleZa.Core.Rocket.Decal.Decal;

namespace GarleZa.UI;

internal sealed partial class BuilderController
{
    /// <summary>
    /// Returns false without touching undo or the counter when no design has this id. Instance ids
    /// come from `_decalCounter`. With the counter at 7, the placed decal gets "d7" and the counter
    /// becomes 8. The twin is offered "d8", but the counter only advances to 9 if the twin is
    /// actually created, so a failed mirror wastes no id.
    /// </summary>
    private bool PlaceCustomDecal(string id, long x, long y, double subX, double subY)
    {
        CustomDecalLibrary.Design? design = CustomDecals.Designs.FirstOrDefault(d => d.Id == id);
        if (design == null) return false;
        var decal = new Decal(design.Composite)
        {
            InstanceId = $"d{_decalCounter++}",
            GridX = x, GridY = y, SubX = subX, SubY = subY, FrameId = _activeFrameId, GroupId = null,
        };
        // Both the placed decal and any twin go through CapturePlacementTargets before being
        // stored, so they are stored as it returns them rather than as first built.
        var placed = CapturePlacementTargets(decal);
        // Undo is pushed before the blueprint is replaced, so one undo removes the decal and its
        // twin together.
        PushUndo();
        var decals = new List<Decal>(_blueprint.Decals) { placed };
        if (_mirrorMode && DecalMirrorPlacement.TryCreateTwin(placed, MirrorPlacementAxisX, $"d{_decalCounter}", out var twin))
        {
            _decalCounter++;
            decals.Add(CapturePlacementTargets(twin));
        }
        _blueprint = _blueprint.With(decals: decals);
        // Only the original decal is selected, never the mirrored twin.
        SelectDecal(placed.InstanceId);
        return true;
    }

    private bool SelectedDecalIsEditable()
    {
        // Editing needs exactly one selected decal: a text decal, or one whose drawing
        // CanEditDrawing accepts.
        if (_selectedDecalInstanceIds.Count != 1) return false;
        var d = SelectedDecal();
        return d != null && (d.Text != null || CanEditDrawing(d));
    }

    /// Reopen the appropriate editor for the selected decal.
    private void EditSelectedDecal()
    {
        var decal = SelectedDecal();
        if (decal == null) return;
        // The click plays whenever a decal is selected, even if neither editor applies to it.
        UiAudio.Instance?.PlayClick();
        if (decal.Text != null) EditSelectedTextDecal();
        else if (CanEditDrawing(decal)) EditSelectedDrawDecal();
    }

    /// Route double tap/click by the tapped decal. A grouped decal opens the
    /// decal settings; otherwise returns true only for decals with an editor.
    internal bool TryEditDecalOnDoubleTap(string instanceId)
    {
        Decal? tapped = FindDecalByInstanceId(instanceId);
        // A grouped decal opens the settings popup even when it is text or an editable drawing;
        // grouping takes priority over the editor.
        if (tapped?.GroupId != null)
        {
            SelectDecal(instanceId);
            OpenDecalSettingsPopup();
            return true;
        }
        // Returning false for an unknown id or a decal with no editor lets the caller treat the
        // double tap some other way.
        if (tapped == null || (tapped.Text == null && !CanEditDrawing(tapped))) return false;
        SelectDecal(instanceId);
        RefreshSelectionUi();
        EditSelectedDecal();
        return true;
    }

    /// <summary>Two or more selected decals, none of them a section decal,
    /// scale as one group outside distort mode.</summary>
    public bool DecalGroupScaleHandlesActive
    {
        get
        {
            // Selected ids that no longer exist in the blueprint are not counted. With three ids
            // selected but only two present, the result is still true. A single section decal
            // among them disables group scaling.
            if (_selectedDecalInstanceIds.Count < 2 || _decalDistortMode) return false;
            int shapes = 0;
            foreach (var decal in _blueprint.Decals)
            {
                if (!_selectedDecalInstanceIds.Contains(decal.InstanceId)) continue;
                if (IsSectionDecal(decal)) return false;
                shapes++;
            }
            return shapes >= 2;
        }
    }

    /// <summary>Stretching is unavailable while any selected decal has a
    /// free rotation angle.</summary>
    public bool DecalGroupStretchAvailable
    {
        get
        {
            // An empty selection counts as stretchable.
            foreach (var decal in _blueprint.Decals)
                if (_selectedDecalInstanceIds.Contains(decal.InstanceId) && decal.FreeAngleDeg != 0) return false;
            return true;
        }
    }

    public bool TryDecalGroupBox(out (double MinX, double MinY, double MaxX, double MaxY) box)
    {
        // On false, `box` is left at its default of all zeros.
        box = default;
        var selected = SelectedDecals();
        if (selected.Count == 0) return false;
        box = DecalGroupTransform.Bounds(selected);
        return true;
    }

    public bool BeginDecalGroupScale()
    {
        // The count is checked again after the property because the property counts blueprint
        // decals, while SelectedDecals may return a different set.
        if (!DecalGroupScaleHandlesActive) return false;
        var selected = SelectedDecals();
        if (selected.Count < 2) return false;
        // Undo is not pushed here. It is deferred to the first live step that actually changes
        // something, so a tap on a handle leaves no undo entry.
        _decalGroupScaleStart = _blueprint;
        _decalGroupScaleUndoPushed = false;
        _decalGroupScaleBox = DecalGroupTransform.Bounds(selected);
        (_decalGroupScaleMinX, _decalGroupScaleMinY) = DecalGroupTransform.MinScale(selected, 0.05);
        return true;
    }

    public bool ScaleDecalGroupLive(int hx, int hy, double dragDx, double dragDy, double toleranceCells)
    {
        // Each step rescales from the snapshot taken at Begin, not from the current blueprint, so
        // repeated drag events don't compound their factors.
        var snapshot = _decalGroupScaleStart;
        if (snapshot == null) return false;
        var (minX, minY, maxX, maxY) = _decalGroupScaleBox;
        var (candidateX, candidateY) = SelectionScale.FromDrag(
            minX, minY, maxX, maxY, hx, hy, dragDx, dragDy, _decalGroupScaleMinX, _decalGroupScaleMinY);
        (candidateX, candidateY) = SnapDecalGroupScale(
            hx, hy, candidateX, candidateY, maxX - minX, maxY - minY, toleranceCells);
        // A factor of 1 on both axes is a no-op only while the blueprint is still the snapshot.
        // Once an earlier step changed it, scale 1 still rebuilds the list so the drag can return
        // the decals to their original size.
        if (candidateX == 1 && candidateY == 1 && ReferenceEquals(_blueprint, snapshot)) return false;
        // Undo is pushed at most once per gesture; the flag is cleared by EndDecalGroupScale.
        if (!_decalGroupScaleUndoPushed)
        {
            PushUndo();
            _decalGroupScaleUndoPushed = true;
        }
        var (anchorX, anchorY) = SelectionScale.Anchor(minX, minY, maxX, maxY, hx, hy);
        var decals = new List<Decal>(snapshot.Decals.Count);
        foreach (var decal in snapshot.Decals)
            decals.Add(_selectedDecalInstanceIds.Contains(decal.InstanceId)
                ? DecalGroupTransform.Scale(decal, anchorX, anchorY, candidateX, candidateY)
                : decal);
        // The rebuilt list goes through ReflectOntoDecalTwins before being stored, so any twin
        // handling sees the scaled decals.
        ReflectOntoDecalTwins(decals);
        _blueprint = snapshot.With(decals: decals);
        _canvas!.QueueRedraw();
        return true;
    }

    /// <summary>
    /// Snaps the scale along one major axis. The axis is horizontal when the handle moves in x and
    /// either it doesn't move in y or the box is at least as wide as it is tall. Example: a
    /// 4-cell-wide box, an x-only handle, candidateX 1.05 and tolerance 0.25 give a rendered width
    /// of 4.2. Since |4.2 − 4| ≤ 0.25, the factor snaps back to 1.
    /// </summary>
    private (double X, double Y) SnapDecalGroupScale(
        int hx, int hy, double candidateX, double candidateY, double boxW, double boxH,
        double toleranceCells)
    {
        bool horizontal = hx != 0 && (hy == 0 || boxW >= boxH);
        double major = horizontal ? boxW : boxH;
        double factor = horizontal ? candidateX : candidateY;
        // The negated comparison also returns early when the extent is NaN, so only positive
        // extents reach the division.
        if (!(major > 0)) return (candidateX, candidateY);
        double rendered = major * factor;
        // Snap is treated as on unless DecalSnap is explicitly false, so a null setting snaps. The
        // snapped extent is divided back into a factor and clamped to that axis's minimum scale.
        if (System.Math.Abs(rendered - major) <= toleranceCells) factor = 1;
        else if (DecalSnap != false)
            factor = System.Math.Max(SnapDecalExtentCells(rendered) / major,
                horizontal ? _decalGroupScaleMinX : _decalGroupScaleMinY);
        // Corner handles scale uniformly. They use the larger of the two minimum scales so that
        // neither axis shrinks below its own floor.
        if (hx != 0 && hy != 0)
        {
            factor = System.Math.Max(factor, System.Math.Max(_decalGroupScaleMinX, _decalGroupScaleMinY));
            return (factor, factor);
        }
        return horizontal ? (factor, candidateY) : (candidateX, factor);
    }

    public void CancelDecalGroupScale()
    {
        var snapshot = _decalGroupScaleStart;
        // The snapshot is restored and the pushed undo dropped only when a step actually changed
        // the blueprint. Otherwise there is nothing to roll back.
        if (snapshot != null && _decalGroupScaleUndoPushed)
        {
            RestoreGestureStart(snapshot);
            DropUnusedUndo();
        }
        EndDecalGroupScale();
    }

    public void EndDecalGroupScale()
    {
        // Ending keeps whatever the live steps wrote and only clears the gesture state.
        _decalGroupScaleStart = null;
        _decalGroupScaleUndoPushed = false;
    }

    private void AddDecalGroupActions(VBoxContainer root)
    {
        var selected = SelectedDecals();
        // Counts as grouped only when more than one decal is selected and all of them share the
        // first one's non-null group id. A mixed selection offers GROUP instead.
        bool grouped = selected.Count > 1 && selected[0].GroupId != null
                       && selected.All(d => d.GroupId == selected[0].GroupId);
        if (selected.Count > 1)
        {
            var button = UiKit.OutlinedButton(grouped ? Loc.T("UNGROUP") : Loc.T("GROUP DECALS"),
                () => SetSelectedDecalGroup(grouped ? null : Guid.NewGuid().ToString("N")));
            button.Name = "DecalGroupAction";
            // Grouping is disabled, with an explanatory tooltip, when the selection spans more
            // than one FrameId.
            button.Disabled = selected.Select(d => d.FrameId).Distinct().Count() > 1;
            button.TooltipText = button.Disabled ? Loc.T("Select decals on the same grid to group them")
                : grouped ? Loc.T("Keep every decal editable separately") : Loc.T("Select, move and resize these decals together");
            root.AddChild(button);
        }
        else if (selected.Count == 1 && selected[0].GroupId != null)
            root.AddChild(UiKit.OutlinedButton(Loc.T("UNGROUP"), () => SetSelectedDecalGroup(null)));
        AddSaveCustomDecalAction(root);
    }

    private void SetSelectedDecalGroup(string? group)
    {
        // DecalGroups.Assign returning the same list reference means nothing changed. In that case
        // no undo is pushed and the UI is not rebuilt.
        if (_selectedDecalInstanceIds.Count == 0) return;
        var decals = DecalGroups.Assign(_blueprint.Decals, _selectedDecalInstanceIds, group);
        if (ReferenceEquals(decals, _blueprint.Decals)) return;
        PushUndo();
        _blueprint = _blueprint.With(decals: decals);
        // The selection is unioned with the ids DecalGroups.Expand returns for the new list.
        _selectedDecalInstanceIds.UnionWith(DecalGroups.Expand(decals, _selectedDecalInstanceIds));
        RebuildDecalSettingsPopup();
        RefreshSelectionUi();
        _canvas!.QueueSelectionRedraw();
        FlashIssues(group == null ? Loc.T("Decals ungrouped") : Loc.T("Decals grouped"));
    }

    /// <summary>The device-local store of imported pictures, opened at first use.</summary>
    private DecalLibrary ImportedDecals => _decalLibrary ??= new DecalLibrary(AppPaths.Root);

    /// <summary>The store's id an imported decal's builder asset id names, for the cases that work from the stored picture rather than a bundled one; null otherwise.</summary>
    internal static string? ImportedImageId(string assetId) =>
        assetId != null && assetId.StartsWith(ImportedPalettePrefix, System.StringComparison.Ordinal)
            ? assetId[ImportedPalettePrefix.Length..]
            : null;

    /// <summary>The asset for whichever picture an id names, bundled or imported; null when an imported one can't be read any more.</summary>
    internal DecalAsset? ResolveDecalAsset(string assetId)
    {
        // Lookup order matters: custom design ids first, then imported ids, and only then the
        // bundled registry.
        var custom = CustomDecalId(assetId);
        if (custom != null) return CustomDecalAsset(custom);
        var imported = ImportedImageId(assetId);
        return imported == null ? DecalImageRegistry.ById(assetId) : ImportedAsset(imported);
    }

    /// <summary>The stored picture as a decal asset, decoded once and kept.</summary>
    private DecalAsset? ImportedAsset(string imageId)
    {
        // Only successful decodes are cached. A missing record, an undecodable texture or a read
        // error returns null without caching, so the next call tries again.
        if (_importedAssets.TryGetValue(imageId, out var cached)) return cached;
        var stored = ImportedDecals.Images.FirstOrDefault(i => i.Id == imageId);
        if (stored == null) return null;
        try
        {
            // The PNG bytes are passed to DecalCustomTextures.Resolve as base64.
            var texture = DecalCustomTextures.Resolve(Convert.ToBase64String(ImportedDecals.ReadPng(stored)));
            if (texture == null) return null;
            // The default cell size comes from the stored width in cells plus the picture's pixel
            // dimensions, via DecalImportRules.Cells.
            var (w, h) = DecalImportRules.Cells(
                stored.WidthCells, stored.PixelWidth, stored.PixelHeight);
            // Imported pictures form their own palette category.
            var asset = new DecalAsset(ImportedPalettePrefix + stored.Id, stored.Name, texture, w, h, 0, 0, 0)
            {
                Category = "imported",
            };
            _importedAssets[imageId] = asset;
            return asset;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            GD.PushWarning($"imported decal {imageId} could not be read: {exception.Message}");
            return null;
        }
    }

    /// <summary>Drops a cached asset once its picture has been deleted or edited.</summary>
    private void ForgetImportedAsset(string imageId) => _importedAssets.Remove(imageId);

    /// <summary>One stored picture as base64, ready to carry on a decal, or null when its file cannot be read.</summary>
    private string? ImportedPngBase64(string imageId)
    {
        // Same lookup and error handling as ImportedAsset, but the bytes are re-read on every call
        // and nothing is cached.
        var stored = ImportedDecals.Images.FirstOrDefault(i => i.Id == imageId);
        if (stored == null) return null;
        try { return Convert.ToBase64String(ImportedDecals.ReadPng(stored)); }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            GD.PushWarning($"imported decal {imageId} could not be read: {exception.Message}");
            return null;
        }
    }

    /// <summary>
    /// The palette's imported pictures with their import controls: icon buttons in portrait, text buttons
    /// otherwise, a manage button once any picture is stored, and a note while the store is empty or unreadable.
    /// </summary>
    private void AddImportedDecalPalette(BoxContainer row)
    {
        bool portrait = AppTheme.IsPortrait;
        var library = ImportedDecals;
        Button import = portrait
            ? MakeIconFab(LucideIcons.Upload, Loc.T("Import image"), OpenImportPicker)
            : UiKit.OutlinedButton(Loc.T("IMPORT IMAGE"), OpenImportPicker, icon: LucideIcons.Upload);
        import.SizeFlagsHorizontal = Godot.Control.SizeFlags.ShrinkCenter;
        import.SizeFlagsVertical = Godot.Control.SizeFlags.ShrinkCenter;
        row.AddChild(import);
        if (library.Images.Count > 0)
        {
            Button manage = portrait
                ? MakeIconFab(LucideIcons.Pencil, Loc.T("Manage imported images"), OpenManageImportedDecals)
                : UiKit.OutlinedButton(Loc.T("MANAGE"), OpenManageImportedDecals, icon: LucideIcons.Pencil);
            manage.SizeFlagsHorizontal = Godot.Control.SizeFlags.ShrinkCenter;
            manage.SizeFlagsVertical = Godot.Control.SizeFlags.ShrinkCenter;
            row.AddChild(manage);
        }
        // A load error from the store takes precedence over the empty-store explanation. When
        // pictures exist and loading succeeded, no note is shown.
        string? note = library.LoadError ?? (library.Images.Count == 0
            ? Loc.T("Import a PNG, WebP or JPEG picture to use it as a decal. Pictures stay on this device, "
                    + "and rockets that use them can't be uploaded to the Hangar.")
            : null);
        if (note != null)
        {
            var label = UiKit.SansLabel(note, 11, AppTheme.TextSecondary);
            label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            label.VerticalAlignment = VerticalAlignment.Center;
            label.CustomMinimumSize = AppTheme.Size(portrait ? 64f : NameEditMaxWidth, 0f);
            row.AddChild(label);
        }
        // A picture whose asset can't be resolved is skipped silently, so the palette may show
        // fewer tiles than the store holds.
        foreach (var image in library.Images)
        {
            var asset = ImportedAsset(image.Id);
            if (asset != null) row.AddChild(BuildDecalPaletteTile(asset));
        }
    }

    private void OpenImportPicker()
    {
        UiAudio.Instance?.PlayClick();
        // A picked image goes on to the import dialog, and a picker failure message is flashed
        // instead.
        NativeFilePicker.OpenImage(_host!, Loc.T("Choose a picture to import"),
            (name, bytes) => OpenImportDecalDialog(name, bytes), message => FlashIssues(message), true);
    }

    private void OpenManageImportedDecals()
    {
        UiAudio.Instance?.PlayClick();
        var modal = UiModal.Open(_host!, Loc.T("Imported decals"), AppTheme.IsCompact ? 320 : 460);
        var list = new VBoxContainer();
        list.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
        modal.Content.AddChild(list);
        // One row per imported picture, with EDIT and a confirmed DELETE; the section rebuilds
        // itself after each change.
        RebuildImportedDecalsSection(list, modal);
        modal.AddAction(Loc.T("DONE"), modal.Close, primary: true);
    }

    private void OpenEditImportedDecal(DecalLibrary.Image image, System.Action refreshList)
    {
        var modal = UiModal.Open(_host!, Loc.T("Edit picture"), AppTheme.IsCompact ? 320 : 400);
        var name = new LineEdit { Text = image.Name, MaxLength = 60, FocusMode = Godot.Control.FocusModeEnum.All };
        UiKit.ApplyLineEdit(name, new Vector2(0, 46), 14);
        // The slider writes into this captured local, and SAVE reads it. Cancelling discards the
        // slider change along with the name edit.
        int widthCells = image.WidthCells;
        var form = new VBoxContainer();
        form.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(10f)));
        form.AddChild(UiKit.SansLabel(Loc.T("Name"), 12, AppTheme.TextSecondary));
        form.AddChild(name);
        form.AddChild(UiKit.RangedSliderRow(Loc.T("Default width"), widthCells, 1, PistonSliderTrackMetres, v => widthCells = (int)System.Math.Round(v), 1,
            v => Loc.F("{0} cells", (int)System.Math.Round(v))));
        modal.Content.AddChild(form);
        modal.AddAction(Loc.T("CANCEL"), modal.Close);
        modal.AddAction(Loc.T("SAVE"), () =>
        {
            try
            {
                // The cached asset is forgotten after the store update and before the palette
                // rebuild. That way the rebuilt tiles decode the picture again with its new name
                // and width.
                ImportedDecals.Update(image.Id, name.Text, widthCells);
                ForgetImportedAsset(image.Id);
                modal.Close();
                refreshList();
                RebuildPalette();
            }
            catch (Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException)
            {
                FlashIssues(Loc.T("PICTURE COULD NOT BE SAVED"));
            }
        }, primary: true);
    }

    /// <summary>
    /// Whether taps select only decals: true while the decals tab is open outside the staging
    /// editor and the device-local setting allows it.
    /// </summary>
    public bool DecalOnlySelection =>
        IsDecalsTabActive && !StagingEditorOpen && (FrontendHost.Current?.Settings.BuilderDecalOnlySelection ?? true);

    private void AddDecalOnlySelectionToggle(VBoxContainer root)
    {
        var toggle = UiToggle.Labeled(Loc.T("Only select decals"), FrontendHost.Current?.Settings.BuilderDecalOnlySelection ?? true);
        toggle.Name = "DecalOnlySelection";
        toggle.TooltipText = Loc.T("While the Decals category is open, taps and selection areas leave rocket parts locked. Switch to a part category to edit parts again.");
        // The new value is written to the settings and persisted immediately. With no current host
        // the toggle has no effect.
        toggle.Toggled += enabled => { var host = FrontendHost.Current; if (host == null) return;
            host.Settings.BuilderDecalOnlySelection = enabled; host.SaveSettings(); };
        root.AddChild(toggle);
    }

    private Godot.Control BuildDecalPaletteTile(DecalAsset asset) => new DecalPaletteTile
    {
        Asset = asset,
        Builder = this,
        CustomMinimumSize = AppTheme.Size(AppTheme.IsPortrait ? 64f : PaletteTileBaseWidthLandscape, PaletteTileBaseHeight),
        SizeFlagsHorizontal = Godot.Control.SizeFlags.ShrinkCenter,
    };

    private Godot.Control BuildShapeTintSwatch()
    {
        var tint = new ColorSwatchButton { Argb = _shapeTintArgb, TooltipText = Loc.T("Shape color") };
        UiKit.ApplyButton(tint, AppTheme.TextPrimary, new Vector2(FabSideTouch, FabSideTouch), 14);
        tint.SizeFlagsHorizontal = Godot.Control.SizeFlags.ShrinkCenter;
        tint.SizeFlagsVertical = Godot.Control.SizeFlags.ShrinkCenter;
        // The picker doesn't allow clearing, but a null result still falls back to
        // DefaultShapeTintArgb. The palette is then rebuilt and the canvas redrawn.
        tint.Pressed += () => BuilderColorPicker.Open(_host!, Loc.T("Shape color"), _shapeTintArgb, allowClear: false,
            argb => { _shapeTintArgb = argb ?? DefaultShapeTintArgb; RebuildPalette(); _canvas?.QueueRedraw(); });
        return tint;
    }

    private Godot.Control BuildTextDecalPane()
    {
        bool portrait = AppTheme.IsPortrait;
        // Portrait stacks an icon button over a short hint in a vertical box; landscape puts a
        // text button beside a longer hint.
        Godot.BoxContainer layout = portrait ? new VBoxContainer() : new HBoxContainer();
        layout.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(portrait ? 8f : 12f)));
        layout.Alignment = Godot.BoxContainer.AlignmentMode.Center;
        layout.CustomMinimumSize = portrait
            ? AppTheme.Size(64f, 0f)
            : AppTheme.Size(0f, 64f);
        Button add = portrait
            ? MakeIconFab(LucideIcons.Plus, Loc.T("Add text"), () => OpenTextDecalDialog(null))
            : UiKit.OutlinedButton(Loc.T("ADD TEXT"), () => OpenTextDecalDialog(null), LucideIcons.Plus);
        add.SizeFlagsHorizontal = Godot.Control.SizeFlags.ShrinkCenter;
        add.SizeFlagsVertical = Godot.Control.SizeFlags.ShrinkCenter;
        layout.AddChild(add);
        // The hint names a double-tap on mobile and a double-click elsewhere.
        string gesture = AppTheme.IsMobile ? Loc.T("Double-tap") : Loc.T("Double-click");
        var hint = UiKit.SansLabel(portrait ? Loc.F("{0} text to edit", gesture)
            : Loc.F("{0} a placed text to edit it.", gesture), 11, AppTheme.TextSecondary);
        hint.HorizontalAlignment = HorizontalAlignment.Center;
        hint.VerticalAlignment = VerticalAlignment.Center;
        hint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        hint.CustomMinimumSize = AppTheme.Size(portrait ? 64f : StatsBaseWidth, 0f);
        layout.AddChild(hint);
        return layout;
    }
}
