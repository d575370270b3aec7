/*
 * Handles the builder's "don't connect" side marks, the part category picker bar and the custom
 * decal palette. Toggling a side rewrites the whole blueprint once, with an undo step, then
 * redraws. The category bar is rebuilt only when the active tab, UI scale or tab list changes;
 * otherwise it is only laid out again. Custom decals load once on a worker task shared through
 * `_customDecalLoad`, and are cached in `_customDecalLibrary`. Each design's texture is then
 * turned into a palette asset and kept by design id in `_customDecalAssets`. Save and manage
 * modals write to that library and rebuild the palette.
 */
#nullable disable
using System.Collections.Generic;
using System.Linq;
using Godot;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Engine.Audio;

namespace GarleZa.UI;

/// <summary>"Don't connect" side marks on the selected parts, the part category picker, and the remembered custom decals of the palette.</summary>
internal sealed partial class BuilderController
{
    /// <summary>Whether the selected parts all already disconnect this side, drives the picker's lit state.</summary>
    private bool SelectedSideDisconnected(int gridDir) => SelectedPartFlagEnabled(
        _selectedInstanceIds, DisconnectApplies, p => p.DisconnectsWorldFace(gridDir));

    /// <summary>
    /// Returns true as soon as any selected part has any side marked. Unlike
    /// SelectedSideDisconnected it looks at every side and skips the DisconnectApplies filter. Ids
    /// that no longer resolve to a part are ignored.
    /// </summary>
    private bool AnySelectedSideDisconnected()
    {
        foreach (string id in _selectedInstanceIds)
        {
            GridPart part = FindByInstanceId(id);
            if (part is not null && part.DisconnectedFaces != PartFaces.None) return true;
        }
        return false;
    }

    /// <summary>Marks or clears &quot;don't connect&quot; on one side of the selected parts, their compound groups and their mirror
    /// counterparts. Returns false when nothing changed.</summary>
    public bool ToggleSelectedDisconnectedSide(int gridDir)
    {
        // With nothing selected, nothing changes and no undo step is pushed.
        if (_selectedInstanceIds.Count == 0) return false;
        var clicked = new HashSet<string>(_selectedInstanceIds);
        // `clicked` goes to ExpandSelection with the blueprint. Parts that end up in `clicked` get
        // the clicked side; the other targets get the mirrored side.
        CompoundParts.ExpandSelection(_blueprint, clicked);
        // Mirror twins disconnect in step with their counterpart.
        var targets = ExpandPartIdsWithMirrorCounterparts(clicked);
        // The direction is chosen once for every target. If all selected parts already disconnect
        // this side, the bit is cleared everywhere; otherwise it is set everywhere, so a mixed
        // selection becomes all-disconnected.
        bool allDisconnected = !SelectedSideDisconnected(gridDir);
        bool changed = false;
        // The full part list is rebuilt in blueprint order. Untouched parts are reused as the same
        // objects.
        var parts = new List<GridPart>(_blueprint.Parts.Count);
        foreach (GridPart part in _blueprint.Parts)
        {
            // Only targeted parts resolve a definition; every other part gets null and is copied
            // through.
            PartDef def = targets.Contains(part.InstanceId) ? PartCatalog.Resolve(part) : null;
            if (def is null || !DisconnectApplies(def)) { parts.Add(part); continue; }
            // The counterpart marks the mirrored world side.
            int side = clicked.Contains(part.InstanceId) ? gridDir : MirroredGridDir(gridDir);
            // The world side is turned into the part's local direction using its rotation and
            // mirroring, so the stored bit is in part-local terms.
            PartFaces bit = PartFacesExtensions.OfLocalDir(PartOrientation.LocalDirOfWorldFace(part.Rotation, part.Mirrored, side));
            PartFaces faces = allDisconnected ? part.DisconnectedFaces | bit : part.DisconnectedFaces & ~bit;
            // A part that already has the wanted state does not count as a change. Toggling a side
            // every target already matches therefore returns false.
            if (faces == part.DisconnectedFaces) { parts.Add(part); continue; }
            changed = true;
            parts.Add(new GridPart(part) { DisconnectedFaces = faces });
        }
        if (!changed) return false;
        // The undo push happens before `_blueprint` is replaced, so it runs while the old
        // blueprint is still current.
        PushUndo();
        _blueprint = _blueprint.With(parts: parts);
        RefreshAll();
        _canvas.QueueRedraw();
        return true;
    }

    /// <summary>"Don't connect": a grid of side chips for the selected parts, with empty spacer cells. Returns the number of sections added.</summary>
    private int AddConnectionsSection(VBoxContainer root)
    {
        // When no selected part takes side marks, the section is left out and 0 is reported to the
        // caller's section count.
        if (FirstSelectedPartWhere(DisconnectApplies) is null) return 0;
        VBoxContainer section = AddDockSection(root, Loc.T("DON'T CONNECT"), "ConnectionsSection");
        section.TooltipText = Loc.T("Sides that never join the parts they touch");
        var cells = new GridContainer
        {
            Name = "DisconnectedSides", Columns = 4,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        int sep = Mathf.RoundToInt(AppTheme.S(4));
        cells.AddThemeConstantOverride("h_separation", sep);
        cells.AddThemeConstantOverride("v_separation", sep);
        // Null entries in ConnectionPickerCells become spacers, which lets the four-column grid
        // place side chips in fixed positions.
        foreach ((int, string)? cell in ConnectionPickerCells)
        {
            // A spacer fills its cell but ignores the mouse, so clicks in the gap hit nothing.
            if (cell is not { } pair) { cells.AddChild(new Control { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Ignore }); continue; }
            (int dir, string label) = pair;
            // The lit state is read once when the chip is built. After a toggle, the popup is
            // rebuilt so the chips show the new state.
            Button side = UiKit.Chip(Loc.T(label), SelectedSideDisconnected(dir), () =>
            {
                UiAudio.Instance?.PlayClick();
                ToggleSelectedDisconnectedSide(dir);
                RebuildPartSettingsPopup();
            }, 14f);
            // The node name uses the untranslated label, so it stays the same in every language.
            side.Name = "Disconnect" + label;
            side.CustomMinimumSize = AppTheme.TouchMin(new Vector2(0f, FabSideTight));
            side.TooltipText = Loc.F("The {0} side never joins the part it touches", Loc.T(label).ToLowerInvariant());
            cells.AddChild(side);
        }
        cells.TooltipText = Loc.T("Chosen sides sit flush without joining (red on the canvas)");
        section.AddChild(cells);
        return 1;
    }

    private void RefreshCategoryContext()
    {
        if (_builderContextBar is null) return;
        // Outside mobile the bar is always forced closed here.
        if (!AppTheme.IsMobile) _categoryBarOpen = false;

        // Decal draw mode hides the bar without clearing `_categoryBarOpen`, so the bar shows
        // again on the next refresh after draw mode ends.
        bool open = _categoryBarOpen && !IsDecalDrawModeActive;
        _builderContextBar.Visible = open;
        // In portrait the open picker covers the stats row: made transparent rather than hidden, so the row keeps its height.
        bool taperControlActive = open && AppTheme.IsPortrait;
        _launchStatsRow.Modulate = taperControlActive ? Colors.Transparent : Colors.White;
        _sasCalibrationButton.MouseFilter = taperControlActive ? Control.MouseFilterEnum.Ignore : Control.MouseFilterEnum.Stop;
        if (_categoryIcon is not null)
        {
            _categoryIcon.AddUiColorOverride("font_color", open ? AppTheme.Accent : AppTheme.TextPrimary);
        }
        // A closed bar keeps its old tiles; only its visibility changed above.
        if (!open) return;

        // These three values act as a cache key for the built tiles. If none has changed, only the
        // column count and bar size are recomputed.
        if (_categoryGrid is not null && _categoryStripTab == _activeTab
            && _categoryStripScale == AppTheme.UiScale && _categoryStripTabs.SequenceEqual(_categoryPopupTabs))
        { LayoutCategoryContext(); return; }

        // The scroll offset is read before the old scroll container is freed. It is restored,
        // deferred, once the new grid is in place.
        int scroll = _categoryScroll?.ScrollVertical ?? 0;
        // Removing each child before QueueFree takes the old panel out of the tree at once, so it
        // never sits beside the new one until it is freed.
        foreach (Node child in _builderContextBar.GetChildren(includeInternal: false))
        { _builderContextBar.RemoveChild(child); child.QueueFree(); }

        // The tab list is copied, so later changes to `_categoryPopupTabs` show up as a mismatch
        // in the SequenceEqual check above.
        var tabs = _categoryPopupTabs.ToArray();
        _categoryStripTab = _activeTab;
        _categoryStripScale = AppTheme.UiScale;
        _categoryStripTabs = tabs;
        _categoryPanel = new PanelContainer { Name = "PartCategories" };
        _categoryPanel.AddUiStyleboxOverride("panel", EditorTopBarChrome.DockStyle(EditorTopBarChrome.DockEdge.Bottom));
        _categoryPanel.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _builderContextBar.AddChild(_categoryPanel);
        _categoryScroll = new DragScroll { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled, VerticalScrollMode = ScrollContainer.ScrollMode.Auto, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        _categoryPanel.AddChild(_categoryScroll);
        _categoryGrid = new GridContainer { Name = "CategoryTiles", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        int gap = Mathf.RoundToInt(AppTheme.S(8));
        _categoryGrid.AddThemeConstantOverride("h_separation", gap);
        _categoryGrid.AddThemeConstantOverride("v_separation", gap);
        _categoryScroll.AddChild(_categoryGrid);

        // Each tile is sized to its label; the layout pass fits as many columns of the widest tile as the canvas holds.
        _categoryTileWidth = 0f;
        _categoryTileHeight = 0f;
        foreach (PaletteTab tab in tabs)
        {
            PaletteTab t = tab;
            // A tile press clears the open flag before switching tabs.
            Button b = UiKit.DialogButton("", () =>
            {
                _categoryBarOpen = false;
                SetActiveTab(t);
            }, selected: tab == _activeTab);
            b.TooltipText = PortraitCategoryPopupText(tab);
            var stack = new VBoxContainer { Name = "TileContents", MouseFilter = Control.MouseFilterEnum.Ignore };
            stack.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
            stack.Alignment = BoxContainer.AlignmentMode.Center;
            stack.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));
            b.AddChild(stack);
            UiColor foreground = tab == _activeTab ? AppTheme.AccentBright : AppTheme.TextPrimary;
            Label icon = UiKit.IconLabel(IconFor(tab), 18, foreground);
            icon.HorizontalAlignment = HorizontalAlignment.Center;
            icon.MouseFilter = Control.MouseFilterEnum.Ignore;
            stack.AddChild(icon);
            var label = new Label { Text = LabelFor(tab), HorizontalAlignment = HorizontalAlignment.Center, MouseFilter = Control.MouseFilterEnum.Ignore };
            label.AddThemeFontOverride("font", AppTheme.HudBoldFont);
            label.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(11));
            label.AddUiColorOverride("font_color", foreground);
            stack.AddChild(label);
            // Tile width is the label's measured width rounded up, plus S(16) padding. For
            // example, a 53.2 px label at scale 1 gives 54 + 16 = 70. Height comes from the touch
            // minimum for 64.
            float labelWidth = AppTheme.HudBoldFont.GetStringSize(label.Text, HorizontalAlignment.Left, -1,
                AppTheme.FontSize(11)).X;
            var tileSize = new Vector2(Mathf.Ceil(labelWidth) + AppTheme.S(16),
                AppTheme.TouchMin(new Vector2(0, 64)).Y);
            b.CustomMinimumSize = tileSize;
            // The widest and tallest tiles decide the column width and row height in
            // LayoutCategoryContext.
            _categoryTileWidth = Mathf.Max(_categoryTileWidth, tileSize.X);
            _categoryTileHeight = Mathf.Max(_categoryTileHeight, tileSize.Y);
            b.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            _categoryGrid.AddChild(b);
        }
        LayoutCategoryContext();
        _categoryScroll.SetDeferred(ScrollContainer.PropertyName.ScrollVertical, scroll);
    }

    private void LayoutCategoryContext()
    {
        if (!_categoryBarOpen || _categoryPanel is null || _categoryGrid is null) return;
        Rect2 host = _canvasColumn.GetGlobalRect();
        float edge = AppTheme.S(8);
        int gap = Mathf.RoundToInt(edge);
        float scrollbar = _categoryScroll.GetVScrollBar().GetCombinedMinimumSize().X;
        // Usable width is the host width minus both edges and the scrollbar, with a floor of 1.
        // Adding one gap before dividing by (tile + gap) reflects that n tiles need only n−1 gaps.
        // Example: host 400, edge 8, scrollbar 8 gives 376; with tiles of 70 and a gap of 8,
        // (376+8)/78 = 4.9, so 4 columns. The result is clamped to 1–8.
        int columns = Mathf.Clamp(Mathf.FloorToInt((Mathf.Max(1, host.Size.X - 2 * edge - scrollbar) + gap)
            / (_categoryTileWidth + gap)), 1, 8);
        _categoryGrid.Columns = columns;
        int rows = Mathf.CeilToInt(_categoryStripTabs.Length / (float)columns);
        // The natural height covers all rows, the gaps between them and both edges, capped at 60%
        // of the canvas host height. Anything taller scrolls. Example: 10 tabs in 4 columns make 3
        // rows.
        float natural = rows * _categoryTileHeight + Mathf.Max(0, rows - 1) * gap + 2 * edge;
        float height = Mathf.Min(natural, _canvasHost.Size.Y * 0.6f);
        // The bar is placed at the canvas column's global top-left and spans its full width.
        _builderContextBar.GlobalPosition = host.Position;
        _builderContextBar.Size = new Vector2(host.Size.X, height);
    }

    /// <summary>
    /// Throws until the background load has finished. Callers must check `_customDecalLibrary`
    /// first, as AddCustomDecalPalette does; the manage button that reaches OpenManageCustomDecals
    /// only exists after loading.
    /// </summary>
    private GarleZa.Persistence.CustomDecalLibrary CustomDecals =>
        _customDecalLibrary ?? throw new System.InvalidOperationException("Custom decals are still loading.");

    private async System.Threading.Tasks.Task<GarleZa.Persistence.CustomDecalLibrary> LoadCustomDecalsAsync()
    {
        // Every caller shares one task, so the library is constructed only once, on the thread
        // pool.
        _customDecalLoad ??= System.Threading.Tasks.Task.Run(() =>
            new GarleZa.Persistence.CustomDecalLibrary(GarleZa.Persistence.AppPaths.Root));
        // The first completed await stores the library; later calls return it without awaiting.
        return _customDecalLibrary ??= await _customDecalLoad;
    }

    /// <summary>
    /// The flag stops repeated palette rebuilds from stacking up overlapping loads. Exceptions are
    /// caught inside because this is async void.
    /// </summary>
    private async void LoadCustomPalette()
    {
        if (_customPaletteLoading) return;
        _customPaletteLoading = true;
        try
        {
            await LoadCustomDecalsAsync();
            // The host may have been freed or the user may have moved on while loading. The
            // palette is rebuilt only if the decals tab is still showing the same category value
            // that a save selects.
            if (GodotObject.IsInstanceValid(_host) && _host.IsInsideTree()
                && _activeTab == BuilderPaletteTab.Decals && _selectedDecalCategory == 6)
                RebuildPalette();
        }
        catch (System.Exception ex)
        {
            if (GodotObject.IsInstanceValid(_host) && _host.IsInsideTree()) FlashIssues(ex.Message);
        }
        finally { _customPaletteLoading = false; }
    }
    /// <summary>
    /// Returns the id without the palette prefix, or null for ids that lack the prefix. Matching is
    /// ordinal.
    /// </summary>
    private static string CustomDecalId(string id)
        => id.StartsWith(CustomPalettePrefix, System.StringComparison.Ordinal) ? id[CustomPalettePrefix.Length..] : null;
    private GarleZa.Engine.DecalAsset CustomDecalAsset(string id)
    {
        // Assets are cached by design id. A texture that fails to resolve is not cached, so it is
        // tried again on the next call.
        if (_customDecalAssets.TryGetValue(id, out var asset)) return asset;
        var design = CustomDecals.Designs.FirstOrDefault(d => d.Id == id);
        if (design is null || GarleZa.Engine.DecalCustomTextures.Resolve(design.Composite.CustomPngBase64)
            is not Texture2D t) return null;
        // The asset id gets the prefix back, so CustomDecalId can strip it again to find the
        // design.
        asset = new GarleZa.Engine.DecalAsset(CustomPalettePrefix + id, design.Name, t,
            (int)design.Composite.WidthCells, (int)design.Composite.HeightCells, 0, 0, 0);
        _customDecalAssets[id] = asset;
        return asset;
    }
    private void AddCustomDecalPalette(BoxContainer row)
    {
        // On first display this starts the background load. The loading text stays until
        // LoadCustomPalette rebuilds the palette.
        if (_customDecalLibrary is null)
        {
            // Custom decals come off disk on a worker so a slow disk cannot stall frames; until they land the category says so.
            row.AddChild(UiKit.BodyLabel(Loc.T("Loading custom decals"), 11, AppTheme.TextSecondary));
            LoadCustomPalette();
            return;
        }
        bool portrait = AppTheme.IsPortrait;
        var save = portrait ? MakeIconFab(LucideIcons.Save, Loc.T("Save selected decals as a custom decal"), OpenSaveCustomDecal)
            : UiKit.OutlinedButton(Loc.T("SAVE SELECTION"), OpenSaveCustomDecal, icon: LucideIcons.Save);
        // The button is kept in a field so RefreshCustomSelectionAction can update its enabled
        // state when the decal selection changes.
        save.Disabled = _selectedDecalInstanceIds.Count == 0;
        _customSaveSelectionButton = save;
        save.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
        save.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        AddCustomPaletteAction(row, save, Loc.T("SAVE"));
        // Manage is offered only when at least one design exists.
        if (CustomDecals.Designs.Count > 0)
        {
            var manage = portrait ? MakeIconFab(LucideIcons.Pencil, Loc.T("Manage custom decals"), OpenManageCustomDecals)
                : UiKit.OutlinedButton(Loc.T("MANAGE"), OpenManageCustomDecals, icon: LucideIcons.Pencil);
            manage.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
            manage.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            AddCustomPaletteAction(row, manage, Loc.T("MANAGE"));
        }
        // A load error takes priority over the hint, and the hint shows only when the library is
        // empty.
        string message = CustomDecals.LoadError ?? (CustomDecals.Designs.Count == 0
            ? Loc.T("Select decals, then Save selection to reuse the artwork as one decal.") : null);
        if (message is not null)
        {
            var label = UiKit.BodyLabel(message, 11, AppTheme.TextSecondary);
            label.CustomMinimumSize = AppTheme.Size(portrait ? 64f : ColonyNoteMinWidth, 0);
            row.AddChild(label);
        }
        foreach (var design in CustomDecals.Designs)
            if (CustomDecalAsset(design.Id) is { } asset) row.AddChild(BuildDecalPaletteTile(asset));
    }
    private static void AddCustomPaletteAction(BoxContainer row, Button button, string caption)
    {
        // In landscape the button goes straight into the row. In portrait it is stacked above a
        // small caption.
        if (!AppTheme.IsPortrait)
        {
            row.AddChild(button);
            return;
        }
        var stack = new VBoxContainer
        {
            CustomMinimumSize = AppTheme.Size(64, 0),
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter,
        };
        stack.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));
        stack.AddChild(button);
        var label = UiKit.SansLabel(caption, 11, AppTheme.TextSecondary);
        label.HorizontalAlignment = HorizontalAlignment.Center;
        stack.AddChild(label);
        row.AddChild(stack);
    }
    private void AddSaveCustomDecalAction(VBoxContainer root)
    {
        var save = UiKit.OutlinedButton(Loc.T("SAVE AS CUSTOM"), OpenSaveCustomDecal, icon: LucideIcons.Save);
        save.Name = "SaveCustomDecal";
        save.TooltipText = Loc.T("Save the selected artwork as one reusable decal; keep its editable sources");
        // Disabled when the selection spans more than one frame. An empty selection leaves it
        // enabled, and OpenSaveCustomDecal then simply returns.
        save.Disabled = SelectedDecals().Select(d => d.FrameId).Distinct().Count() > 1;
        root.AddChild(save);
    }
    private void OpenSaveCustomDecal()
    {
        var sources = SelectedDecals();
        if (sources.Count == 0) return;
        // Every source must share one FrameId; a mixed selection only flashes a message.
        if (sources.Select(d => d.FrameId).Distinct().Count() != 1)
        { FlashIssues(Loc.T("Select decals on the same grid")); return; }
        var modal = UiModal.Open(_host, Loc.T("SAVE CUSTOM DECAL"), 440f, true, null, null, null, UiModal.Placement.Center);
        modal.Content.AddChild(UiKit.BodyLabel(Loc.T("Save the artwork as one reusable decal in CUSTOM. These decals stay editable on the rocket. Part clipping and lighting apply where the new decal is placed."), 13, AppTheme.TextSecondary));
        var name = new LineEdit { Text = Loc.T("Custom decal"), SelectAllOnFocus = true };
        UiKit.ApplyLineEdit(name, new Vector2(0, FabSideTouch), 14);
        modal.Content.AddChild(name);
        Label status = UiKit.BodyLabel("", 11, AppTheme.TextSecondary);
        modal.Content.AddChild(status);
        modal.AddAction(Loc.T("CANCEL"), modal.Close);
        Button save = modal.AddAction(Loc.T("SAVE"), null, primary: true);
        // The button disables itself to stop double saves. After each await it checks that the
        // modal still exists and is not closing, because the user can cancel mid-save.
        save.Pressed += async () =>
        {
            if (save.Disabled) return;
            save.Disabled = true;
            status.Text = Loc.T("Preparing artwork");
            try
            {
                DecalCompositeBaker.Result baked = await DecalCompositeBaker.Bake(_host, sources);
                if (!GodotObject.IsInstanceValid(modal) || modal.IsClosing) return;
                // The library is awaited here too, so saving works even if the custom palette was
                // never opened.
                var library = await LoadCustomDecalsAsync();
                if (!GodotObject.IsInstanceValid(modal) || modal.IsClosing) return;
                status.Text = Loc.T("Saving custom decal");
                await library.SaveAsync(name.Text, baked.Composite, baked.Sources);
                if (!GodotObject.IsInstanceValid(modal) || modal.IsClosing) return;
                modal.Close();
                CloseDecalSettingsPopup();
                // Switching to the custom category on the decals tab makes the new design visible
                // right after saving.
                _selectedDecalCategory = 6;
                SetActiveTab(BuilderPaletteTab.Decals);
                RebuildPalette();
                FlashIssues(Loc.T("Saved to CUSTOM. The original decals are still editable."));
            }
            catch (System.Exception ex)
            {
                if (!GodotObject.IsInstanceValid(modal) || modal.IsClosing) return;
                // On failure the error is shown in the modal and the button is enabled again so
                // the user can retry.
                status.Text = ex.Message;
                save.Disabled = false;
            }
        };
    }
    private void OpenManageCustomDecals()
    {
        var modal = UiModal.Open(_host, Loc.T("CUSTOM DECALS"), 500f);
        // Iterates over a snapshot of the designs.
        foreach (var design in CustomDecals.Designs.ToArray())
        {
            modal.Content.AddChild(UiKit.SectionLabel(design.Name, false));
            BoxContainer actions = AppTheme.IsPortrait ? new VBoxContainer() : new HBoxContainer();
            actions.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
            Button place = UiKit.OutlinedButton(Loc.T("PLACE EDITABLE COPY"), () =>
            {
                modal.Close();
                GarleZa.Core.Maths.Vec2D c = _canvas.CentreCell();
                // The copies are assigned a fresh group id: a GUID in "N" format, which is 32 hex
                // digits with no dashes.
                var copies = GarleZa.Core.Rocket.Decal.DecalGroups.Assign(
                    design.Sources, design.Sources.Select(d => d.InstanceId), System.Guid.NewGuid().ToString("N"));
                // Shifts the copies so the composite is centred on the canvas centre cell. For
                // example, centre (10,10) with a 4×2 design gives an offset of (8,9).
                PasteDecalsShifted(copies, c.X - design.Composite.WidthCells / 2d, c.Y - design.Composite.HeightCells / 2d);
                OpenDecalSettingsPopup();
            });
            actions.AddChild(place);
            place.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            Button delete = UiKit.OutlinedButton(Loc.T("DELETE"), () => ShowConfirm(
                Loc.F("Delete custom decal \"{0}\"? Placed decals keep their artwork.", design.Name), () =>
            {
                // After removal, the cached asset is dropped and the manager is closed and
                // reopened, so its list matches the library.
                try { CustomDecals.Remove(design.Id); _customDecalAssets.Remove(design.Id); modal.Close(); RebuildPalette(); OpenManageCustomDecals(); }
                catch (System.Exception ex) { FlashIssues(ex.Message); }
            }), destructive: true);
            actions.AddChild(delete);
            modal.Content.AddChild(actions);
        }
    }
    private void RefreshCustomSelectionAction()
    {
        // The button is replaced whenever the palette rebuilds, so the old one may already be
        // freed.
        if (_customSaveSelectionButton is not null && GodotObject.IsInstanceValid(_customSaveSelectionButton))
            _customSaveSelectionButton.Disabled = _selectedDecalInstanceIds.Count == 0;
    }
}
