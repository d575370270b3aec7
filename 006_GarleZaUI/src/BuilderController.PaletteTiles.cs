/*
 * Builds and refreshes the builder's part palette: switching tabs, filling the tile strip with
 * part or decal tiles, marking the active and tour-highlighted tab, and passing palette drags to
 * the canvas. SetActiveTab drives the flow. It leaves draw mode when moving off decals, records
 * the tab, crossfades if the shown tab changed, then rebuilds tiles and restyles the tab buttons.
 * Part lists come from PartPalette, filtered by progression locks and an optional embedded
 * allowance, with payload parts sorted by fairing kind. The drag methods share _embeddedCarried to
 * decide whether the embedded grid follows the pointer.
 */
using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Engine;
using GarleZa.Engine.Audio;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using GarleZa.Core.Career;

namespace GarleZa.UI;

/// <summary>The vehicle builder: live 2D silhouette, a tabbed part palette, tap-to-place onto the grid
/// grow path, tap-to-select edit/remove and skin instances, and hull decals.</summary>
internal sealed partial class BuilderController
{
    /// <summary>
    /// Lays a screenshot of the current palette area over its parent and fades it out over 0.12s
    /// while the real palette fades in from transparent over 0.16s, so old and new tiles blend. It
    /// returns without animating when the scroll is gone, hidden or not parented by a Control, or
    /// when the capture yields no overlay.
    /// </summary>
    private void CrossfadePalette()
    {
        if (_paletteScroll == null || !GodotObject.IsInstanceValid(_paletteScroll) || !_paletteScroll.IsVisibleInTree()) return;
        if (_paletteScroll.GetParent() is not Control host) return;
        var snapshot = ScreenSnapshot.Capture(_paletteScroll.GetViewport());
        // The overlay is cropped to the scroll's global rect, so it covers exactly the tiles being
        // replaced.
        var overlay = snapshot?.Overlay("PaletteFadeOut", _paletteScroll.GetGlobalRect(), out _);
        if (overlay == null) return;
        host.AddChild(overlay);
        Tween fade = overlay.CreateTween();
        fade.TweenProperty(overlay, "modulate:a", 0f, 0.12f);
        // Freeing the overlay when its fade ends keeps rapid tab switches from stacking stale
        // screenshots.
        fade.TweenCallback(Callable.From(overlay.QueueFree));
        // Killing the previous fade-in stops two tweens from fighting over the palette's alpha
        // when tabs change quickly.
        _paletteFade?.Kill();
        _palette.Modulate = new Color(1f, 1f, 1f, 0f);
        _paletteFade = _palette.CreateTween();
        _paletteFade.TweenProperty(_palette, "modulate:a", 1f, 0.16f);
    }

    /// <summary>
    /// The order matters: the crossfade captures the screen before RebuildPalette replaces the
    /// tiles, so the snapshot still shows the old tab.
    /// </summary>
    void SetActiveTab(PaletteTab tab)
    {
        HidePartInfo();
        // Leaving the decals tab while drawing commits the pending strokes first and then exits
        // draw mode, so unsaved strokes are not dropped.
        if (IsDecalDrawModeActive && tab != (PaletteTab)BuilderPaletteTab.Decals)
        {
            CommitPendingDrawStrokes();
            LeaveDrawMode();
        }
        _activeTab = tab;
        // A decal-only selection is cleared on any tab change.
        if (DecalOnlySelection && SelectedInstanceId != null) SelectDecal(null);
        if (_guidance != null) _builderGuidanceVisitedTabs.Add(tab);
        RefreshPortraitCategoryCue();
        // Reselecting the tab already shown rebuilds the palette without a crossfade.
        bool crossfade = _shownPaletteTab != tab;
        _shownPaletteTab = tab;
        if (crossfade) CrossfadePalette();
        RebuildPalette();
        HighlightActiveTab();
        RevealActiveTab();
    }

    /// <summary>
    /// The available tabs depend on the palette catalog and on whether any decal images are
    /// registered.
    /// </summary>
    System.Collections.Generic.List<PaletteTab> ActiveTabs() =>
        PartPalette.ActiveTabs(PartCatalog.Palette, DecalImageRegistry.HasAny);

    internal static string LabelFor(PaletteTab tab) => PartPalette.Label(tab);

    /// <summary>
    /// Any stock tab not listed here falls back to the puzzle icon.
    /// </summary>
    internal static string IconFor(PaletteTab tab) => tab.Stock switch
    {
        BuilderPaletteTab.Commands => LucideIcons.Rocket,
        BuilderPaletteTab.Tanks => LucideIcons.Fuel,
        BuilderPaletteTab.Engines => LucideIcons.Flame,
        BuilderPaletteTab.Safety => LucideIcons.Shield,
        BuilderPaletteTab.Control => LucideIcons.ArrowUpDown,
        BuilderPaletteTab.Structures => LucideIcons.Layers,
        BuilderPaletteTab.Fins => LucideIcons.Triangle,
        BuilderPaletteTab.Payload => LucideIcons.Package,
        BuilderPaletteTab.Separators => LucideIcons.Gauge,
        BuilderPaletteTab.Land => LucideIcons.Mountain,
        BuilderPaletteTab.Station => LucideIcons.Satellite,
        BuilderPaletteTab.Electricity => LucideIcons.Zap,
        BuilderPaletteTab.Military => LucideIcons.Bomb,
        BuilderPaletteTab.AirAndWater => LucideIcons.Droplet,
        BuilderPaletteTab.Decals => LucideIcons.Brush,
        BuilderPaletteTab.Colony => LucideIcons.Construction,
        _ => LucideIcons.Puzzle
    };

    PaletteTab PortraitCategoryButtonTab()
    {
        // While a tour highlight points at a tab other than the active one, the portrait button
        // shows that target tab; otherwise it shows the active tab.
        return _highlightTab is { } tourTab && tourTab != _activeTab ? tourTab : _activeTab;
    }

    string PortraitCategoryButtonText()
    {
        PaletteTab tab = PortraitCategoryButtonTab();
        return IconFor(tab);
    }

    string PortraitCategoryPopupText(PaletteTab tab)
    {
        string label = LabelFor(tab);
        // Only the highlighted target tab, and only when it is not already active, gets the arrow
        // prefix in the popup.
        return _highlightTab == tab && _highlightTab != _activeTab ? $"▸ {label}" : label;
    }

    void RefreshPortraitCategoryCue()
    {
        if (_categoryButton != null)
        {
            if (_categoryIcon != null) _categoryIcon.Text = PortraitCategoryButtonText();
            _categoryButton.TooltipText = Loc.F("Part category: {0}", LabelFor(PortraitCategoryButtonTab()));
        }
        RefreshCategoryContext();
        // The refresh stops here unless the popup exists and its first child is the tab
        // GridContainer.
        if (_categoryPopup == null || _categoryPopup.Content.GetChildCount() == 0 || _categoryPopup.Content.GetChild(0) is not GridContainer grid) return;
        // Taking the smaller count keeps the index valid if the grid's buttons and the stored
        // popup tabs differ in number.
        int rows = Math.Min(grid.GetChildCount(), _categoryPopupTabs.Count);
        for (int i = 0; i < rows; i++) grid.GetChild<Button>(i).Text = PortraitCategoryPopupText(_categoryPopupTabs[i]);
    }

    void RebuildPalette()
    {
        // Removing each child before QueueFree takes the old tiles out of layout at once, rather
        // than at frame end.
        foreach (Node child in _palette.GetChildren())
        {
            _palette.RemoveChild(child);
            child.QueueFree();
        }
        // This list holds only tiles built in this pass, because the old ones are being freed.
        _embeddedCostTiles.Clear();

        // Portrait stacks tiles vertically and landscape lays them out in a row, with slightly
        // tighter spacing in portrait.
        BoxContainer cache = AppTheme.IsPortrait ? new VBoxContainer() : new HBoxContainer();
        cache.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(AppTheme.IsPortrait ? 4f : 6f)));
        if (AppTheme.IsPortrait)
        {
            cache.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
        }
        else
        {
            cache.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            cache.Alignment = BoxContainer.AlignmentMode.Begin;
        }
        _palette.AddChild(cache);

        if (_activeTab == (PaletteTab)BuilderPaletteTab.Decals)
        {
            Control chips = BuildChipRow(DecalCategoryChips, _selectedDecalCategory, SelectDecalCategory);
            if (AppTheme.IsMobile && !AppTheme.IsPortrait) TightenChipPadding(chips);
            // In mobile draw mode the chip row is built but freed, so the drawing tools keep the
            // space.
            if (IsDecalDrawModeActive && AppTheme.IsMobile) chips.QueueFree();
            else cache.AddChild(chips);

            // Categories 3 to 6 each replace image tiles with a dedicated pane and return early.
            // Categories 1 and 2 list registered images under "flag" and "shapes". Any other
            // category passes null to ByCategory.
            if (_selectedDecalCategory == 3)
            {
                cache.AddChild(BuildDrawToolsPane());
                // Focus is disabled on every return path, so tiles never take keyboard focus.
                UiFocus.DisableForTree(_palette);
                return;
            }

            if (_selectedDecalCategory == 4)
            {
                cache.AddChild(BuildTextDecalPane());
                UiFocus.DisableForTree(_palette);
                return;
            }

            if (_selectedDecalCategory == 5)
            {
                AddImportedDecalPalette(cache);
                UiFocus.DisableForTree(_palette);
                return;
            }

            if (_selectedDecalCategory == 6)
            {
                AddCustomDecalPalette(cache);
                UiFocus.DisableForTree(_palette);
                return;
            }

            // The shapes category puts a tint swatch ahead of its shape tiles.
            if (_selectedDecalCategory == 2)
                cache.AddChild(BuildShapeTintSwatch());

            var assets = DecalImageRegistry.ByCategory(_selectedDecalCategory switch
            {
                1 => "flag",
                2 => "shapes",
                _ => null
            });
            foreach (var asset in assets) cache.AddChild(BuildDecalPaletteTile(asset));
            UiFocus.DisableForTree(_palette);
            return;
        }

        List<PartDef> parts;
        // Each phase is timed separately, so a slow query can be told apart from slow tile
        // creation.
        using (PerfProbe.Measure("Builder.Palette.Query"))
            parts = PartsForTab(_activeTab);
        using (PerfProbe.Measure("Builder.Palette.Tiles"))
        {
            foreach (PartDef def in parts)
                cache.AddChild(BuildPaletteTile(def));
            // On mobile a non-interactive spacer of 12 scaled units follows the last tile along
            // the scroll axis, so the final tile is not flush with the edge.
            if (AppTheme.IsMobile && parts.Count > 0)
            {
                float breathing = AppTheme.S(12f);
                cache.AddChild(new Control { MouseFilter = Control.MouseFilterEnum.Ignore, CustomMinimumSize = AppTheme.IsPortrait ? new Vector2(0f, breathing) : new Vector2(breathing, 0f) });
            }
        }
        using (PerfProbe.Measure("Builder.Palette.Focus"))
            UiFocus.DisableForTree(_palette);
        // Highlights are reapplied because the tiles they marked were just recreated.
        if (_highlightPartId != null) ApplyPaletteHighlight();
        ApplyFoundHighlight();
    }

    /// <summary>
    /// Makes one toggle button per (label, cells) pair and marks active the one whose cells equals
    /// selectedCells. Pressing a chip calls select with that chip's value and then rebuilds the
    /// palette, so the chip states are redrawn from the new selection.
    /// </summary>
    private Control BuildChipRow(IReadOnlyList<(string Label, int Cells)> chipDefs, int selectedCells, Action<int> select)
    {
        BoxContainer row = AppTheme.IsPortrait ? new VBoxContainer() : new HBoxContainer();
        row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(2f)));
        for (int i = 0; i < chipDefs.Count; i++)
        {
            (string label, int cells) = chipDefs[i];
            bool active = cells == selectedCells;
            // The label is localized first, and then any " M" is removed from the result.
            var chip = new Button { Text = Loc.T(label).Replace(" M", ""), Flat = true, ToggleMode = true, ButtonPressed = active };
            chip.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(AppTheme.IsPortrait ? 11 : 12));
            UiThemeBinding.AddUiColorOverride(chip, "font_color", active ? AppTheme.Accent : AppTheme.MutedText);
            // In landscape the active chip drops its flat look and uses the underline bar style
            // for all four states.
            if (active && !AppTheme.IsPortrait)
            {
                chip.Flat = false;
                chip.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
                UiStyleBox bar = DecalCategoryBar();
                foreach (string name in new[] { "normal", "hover", "pressed", "hover_pressed" })
                    UiThemeBinding.AddUiStyleboxOverride(chip, name, bar);
            }
            int captured = cells;
            // Each handler uses the cells value of its own iteration.
            chip.Pressed += () => { UiAudio.Instance?.PlayClick(); select(captured); RebuildPalette(); };
            row.AddChild(chip);
        }
        return row;
    }

    /// <summary>Transparent style with an accent underline for the active decal category chip.</summary>
    private static UiStyleBox DecalCategoryBar()
    {
        // Only the bottom border width is set afterwards, so the accent border shows as an
        // underline, thicker on mobile.
        UiStyleBox box = AppTheme.Box(Colors.Transparent, AppTheme.Accent, 0, 0, 8f, 4f);
        ((StyleBoxFlat)box).BorderWidthBottom = Mathf.RoundToInt(AppTheme.S(AppTheme.IsMobile ? 4f : 3f));
        return box;
    }

    /// <summary>
    /// Used for mobile landscape. It narrows every chip's left and right content margins to 4
    /// scaled units, including the disabled state, while the pressed chip keeps its underline.
    /// </summary>
    private static void TightenChipPadding(Control chips)
    {
        float pad = AppTheme.S(4f);
        foreach (Node child in chips.GetChildren())
        {
            if (child is not Button chip) continue;
            StyleBox box = chip.ButtonPressed ? DecalCategoryBar() : AppTheme.Empty();
            if (chip.ButtonPressed) chip.Flat = false;
            box.ContentMarginLeft = pad;
            box.ContentMarginRight = pad;
            foreach (string name in new[] { "normal", "hover", "pressed", "hover_pressed", "disabled" })
                UiThemeBinding.AddUiStyleboxOverride(chip, name, box);
        }
    }

    /// <summary>
    /// Queries the catalog for the tab at the current size step, then removes parts the embedded
    /// host disallows. Only the payload tab is re-sorted.
    /// </summary>
    List<PartDef> PartsForTab(PaletteTab tab)
    {
        List<PartDef> parts = PartPalette.PartsForTab(PartCatalog.Palette, tab, _sizeStep,
            def => !IsPartLocked(def));
        var allowed = Embedded?.IsPartAllowed;
        if (allowed != null) parts.RemoveAll(def => !allowed(def));
        if (tab != (PaletteTab)BuilderPaletteTab.Payload) return parts;

        // Payload order is nose or cone first, then body, then base or adapter, then others, then
        // height, then ordinal Id. For example, a "nose" part precedes a taller or shorter "body"
        // part. The checks run in that order, so an Id containing both "nose" and "base" ranks 0.
        parts.Sort((a, b) =>
        {
            int kind = FairingKindRank(a).CompareTo(FairingKindRank(b));
            if (kind != 0) return kind;
            int height = a.Height.CompareTo(b.Height);
            return height != 0 ? height : string.CompareOrdinal(a.Id, b.Id);
        });
        return parts;
    }

    /// <summary>Lock a palette part that is not yet earned by the current save.</summary>
    public bool IsPartLocked(PartDef def)
    {
        // An embedded disallow locks a part whatever its progression state.
        var allowed = Embedded?.IsPartAllowed;
        if (allowed != null && !allowed(def)) return true;
        return !_progressionState.IsPartAvailable(def);
    }

    public bool IsPlacedPartLocked(GridPart part, PartDef def)
    {
        // Parts already built in an embedded context stay usable even if their progression gate is
        // in the future. New placements still use the normal palette lock.
        if (Embedded?.BuiltPartIds?.Invoke().Contains(part.InstanceId) == true) return false;
        // This runs only for parts the embedded context did not build, so a built part skips both
        // the allowance and the progression check.
        var allowed = Embedded?.IsPartAllowed;
        if (allowed != null && !allowed(def)) return true;
        return !_progressionState.IsPlacedPartAvailable(part, def);
    }

    /// <summary>
    /// IsPartLocked reads the cached state, so palette locks reflect the last snapshot until this
    /// runs again.
    /// </summary>
    private void RefreshProgressionState() { _progressionState = _progression.ToProgressionState(); }
    public ProgressionSnapshot Progression => _progression;

    private Control BuildPaletteTile(PartDef def)
    {
        var tile = new PaletteTile
        {
            Def = def, Builder = this, Locked = IsPartLocked(def)
        };
        if (tile.Locked)
        {
            // With no unlock source the tooltip says none is assigned. A source ending in
            // "research" says "reach" and any other says "complete", with the source upper-cased.
            string? source = CareerCatalog.Stock.Progression.UnlockSourceTitle(PartChoice.From(def), _progressionState);
            tile.TooltipText = source == null ? Loc.T("Locked: no mission unlock assigned yet")
                : source.EndsWith("research", StringComparison.Ordinal) ? Loc.F("Locked: reach {0} to unlock", source.ToUpperInvariant())
                : Loc.F("Locked: complete {0} to unlock", source.ToUpperInvariant());
        }
        else if (AppTheme.IsDesktop) tile.TooltipText = Loc.T(PartPalette.DisplayName(def)) + "\n" + PartPalette.TileMetricLabel(def);
        // Embedded tiles show a material cost and are tracked in _embeddedCostTiles, which
        // RebuildPalette clears on every rebuild.
        if (Embedded != null)
        {
            tile.MaterialCost = EmbeddedPartCost(def);
            tile.TextureFilter = CanvasItem.TextureFilterEnum.LinearWithMipmaps;
            _embeddedCostTiles.Add(tile);
            if (AppTheme.IsDesktop)
                tile.TooltipText += Loc.F("\nMaterials: {0}", EmbeddedPartCostDetail(def));
        }
        // Embedded tiles use a fixed embedded width and extra height for the cost. Otherwise the
        // width is 64 in portrait or the landscape base width.
        tile.CustomMinimumSize = AppTheme.Size(Embedded != null ? EmbeddedPaletteTileWidth
            : AppTheme.IsPortrait ? 64f : PaletteTileBaseWidthLandscape,
            PaletteTileBaseHeight + (Embedded != null ? EmbeddedPaletteExtraHeight : 0f));
        tile.SizeFlagsHorizontal = AppTheme.IsPortrait ? Control.SizeFlags.ShrinkBegin : Control.SizeFlags.ShrinkCenter;
        return tile;
    }

    /// <summary>
    /// These fairing tests are ordinal, case-sensitive substring checks on the part Id.
    /// </summary>
    private static bool IsFairingNoseOrConePart(PartDef def) => def.Id.Contains("nose", StringComparison.Ordinal) || def.Id.Contains("cone", StringComparison.Ordinal);

    private static bool IsFairingShellBodyPart(PartDef def) => def.Id.Contains("body", StringComparison.Ordinal);

    private static bool IsFairingBasePart(PartDef def) => def.Id.Contains("base", StringComparison.Ordinal) || def.Id.Contains("adapter", StringComparison.Ordinal);

    private static int FairingKindRank(PartDef def)
    {
        if (IsFairingNoseOrConePart(def)) return 0;
        if (IsFairingShellBodyPart(def)) return 1;
        if (IsFairingBasePart(def)) return 2;
        return 3;
    }

    private static PaletteTab TabOf(PartDef def) => PartPalette.HomeTab(def);

    /// <summary>The rotation a part starts with when it is placed from the palette.</summary>
    public static int DefaultPlacementRotation(PartDef def) => PartPalette.DefaultPlacementRotation(def);

    /// <summary>
    /// Without a tab strip, as in portrait, only the category button is tinted: warning when a tour
    /// target differs from the active tab, accent while the bar is open, primary otherwise.
    /// _targetTabButton points at whichever button the tour should mark.
    /// </summary>
    void HighlightActiveTab()
    {
        if (_tabs == null)
        {
            RefreshPortraitCategoryCue();
            if (_categoryButton != null)
            {
                bool found = _highlightTab is { } foundTab && foundTab != _activeTab;
                if (_categoryIcon != null) UiThemeBinding.AddUiColorOverride(_categoryIcon, "font_color", found ? AppTheme.WarningBright : _categoryBarOpen ? AppTheme.Accent : AppTheme.TextPrimary);
                _targetTabButton = found ? _categoryButton : null;
            }
            else _targetTabButton = null;
            UpdateProcessEnabled();
            return;
        }
        var tabs = ActiveTabs();
        int activeIdx = ActiveTabIndex();
        int buttonIdx = 0;
        _targetTabButton = null;
        UiStyleBox activeStyle = PaletteTabStyle(true), idleStyle = PaletteTabStyle(false);
        // Non-button children are skipped without advancing buttonIdx, so the n-th button maps to
        // the n-th active tab.
        for (int i = 0; i < _tabs.GetChildCount(); i++)
        {
            if (_tabs.GetChild(i) is not Button button) continue;
            var name = LabelForButtonIndex(buttonIdx, tabs);
            // A tour target tab gets the arrow prefix, becomes _targetTabButton and always uses
            // the idle style.
            bool isFound = buttonIdx < tabs.Count && _highlightTab == tabs[buttonIdx] && _highlightTab != _activeTab;
            if (isFound) { button.Text = "▸ " + name; _targetTabButton = button; }
            else { button.Text = name; UiThemeBinding.AddUiColorOverride(button, "font_color", buttonIdx == activeIdx ? AppTheme.TextPrimary : AppTheme.TextSecondary); }
            var style = buttonIdx == activeIdx && !isFound ? activeStyle : idleStyle;
            foreach (Node c in button.GetChildren())
                if (c is DeckSelectionFace face) face.Selected = buttonIdx == activeIdx && !isFound;
            UiThemeBinding.AddUiStyleboxOverride(button, "normal", style);
            UiThemeBinding.AddUiStyleboxOverride(button, "hover", style);
            UiThemeBinding.AddUiStyleboxOverride(button, "pressed", style);
            UiThemeBinding.AddUiColorOverride(button, "font_hover_color", AppTheme.TextPrimary);
            buttonIdx++;
        }
        // Runs after _targetTabButton changes, since per-frame processing depends on whether a
        // target exists.
        UpdateProcessEnabled();
    }

    /// <summary>
    /// Buttons beyond the tab list get an empty label.
    /// </summary>
    private static string LabelForButtonIndex(int idx, List<PaletteTab> tabs) =>
        idx < tabs.Count ? LabelFor(tabs[idx]) : "";

    /// <summary>Begin dragging a palette part: pick it up under the pointer.</summary>
    public void BeginPalettePartDrag(PartDef def, Vector2 globalPos)
    {
        // Clears the found-part mark, the selection and the prior markers before the pickup, so
        // the drag starts from a clean canvas.
        ClearFoundPalettePart();
        ClearSelection();       // clear any selection
        RefreshAll();           // repaint off any prior markers
        // A carried part makes UpdatePaletteDrag steer the embedded grid. Decal drags clear it
        // below.
        _embeddedCarried = def;
        UiAudio.Instance?.PlayClick();
        _canvas.BeginPalettePartDrag(def, globalPos);
    }

    public void BeginPaletteDecalDrag(string assetId, Vector2 globalPos)
    {
        ClearSelection();
        RefreshAll();
        _embeddedCarried = null;
        UiAudio.Instance?.PlayClick();
        _canvas.BeginPaletteDecalDrag(assetId, globalPos);
    }

    /// <summary>Pointer moved while a palette/decal drag is in progress: update the preview under it.</summary>
    public void UpdatePaletteDrag(Vector2 globalPos)
    {
        _canvas.UpdatePaletteDrag(globalPos);
        // Embedded-grid drags follow the pointer; refresh the preview if the frame or blueprint changed.
        if (_embeddedCarried != null)
        {
            // The frame and blueprint are saved first. If following the pointer switched either
            // one, the canvas preview is updated again against the new grid.
            string? priorFrame = _activeFrameId;
            GridBlueprint? priorBlueprint = _blueprint;
            FollowEmbeddedGrid(_embeddedCarried, ReachBoundedPaletteAnchor(_canvas.Controller.PaletteFollowAnchorGlobal(globalPos)));
            if (priorFrame != _activeFrameId || priorBlueprint != _blueprint)
                _canvas.UpdatePaletteDrag(globalPos);
        }
    }

    /// <summary>The drag ended: drop it.</summary>
    public bool EndPaletteDrag(Vector2 globalPos)
    {
        UiAudio.Instance?.PlayClack();
        if (_embeddedCarried == null) return _canvas.EndPaletteDrag(globalPos);
        // A mouse-up carries no motion event, so the final position is applied while the part is
        // still carried, then cleared.
        UpdatePaletteDrag(globalPos);   // final pointer position (mouse-up skips the motion event)
        _embeddedCarried = null;
        return _canvas.EndPaletteDrag(globalPos);
    }

    /// <summary>
    /// Both helpers use the first selected part that has texture styles.
    /// </summary>
    private PartDef? SelectedTextureStyleDef() => FirstSelectedDefWhere(def => def.TextureStyles.Count > 0);

    private string? SelectedBaseStyleId() => FirstSelectedPartWhere(def => def.TextureStyles.Count > 0)?.BaseStyleId;

    /// <summary>The untinted skin of the first stylable selected part, or null once any stylable selected
    /// part is lamp glass or has a missing or tinted skin.</summary>
    private PartSkinDef? MaterialSkinOverridingBaseStyles()
    {
        // Parts that cannot be found or have no styles are skipped. The first untinted skin is
        // kept; later untinted skins are neither compared with it nor allowed to replace it.
        PartSkinDef? material = null;
        foreach (string id in _selectedInstanceIds)
        {
            GridPart? part = FindByInstanceId(id);
            if (part == null) continue;
            PartDef? def = PartCatalog.Resolve(part);
            if (def == null || def.TextureStyles.Count == 0) continue;
            // Lamp glass never shares a material skin.
            if (def.LampGlassRef != null) return null;
            PartSkinDef? skin = PartVisualRenderer.AppliedSkin(def, part.SkinId);
            // This pattern matches both a null skin and a skin with a tint, so either one ends the
            // search with null.
            if (skin is not { TintRgb: null }) return null;
            material ??= skin;
        }
        return material;
    }

    /// <summary>
    /// Mobile swatches are larger and more widely spaced, for touch.
    /// </summary>
    static float SwatchMinSide => AppTheme.IsMobile ? 40f : 28f;
    static float SwatchGap => AppTheme.IsMobile ? 6f : 4f;

    /// <summary>Refit a swatch grid so its swatches fill the width without leftover space.</summary>
    static void FitSwatchGrid(HFlowContainer grid)
    {
        // Resizes swatches on each width change. Repeated equal widths are ignored. Hidden
        // children are skipped. The slot cycles over the columns, so the first `wide` swatches of
        // each row are one pixel wider, and each swatch's height equals the base width.
        int gap = Mathf.RoundToInt(AppTheme.S(SwatchGap));
        grid.AddThemeConstantOverride("h_separation", gap);
        grid.AddThemeConstantOverride("v_separation", gap);
        int fittedWidth = -1;
        grid.Resized += () =>
        {
            int width = Mathf.FloorToInt(grid.Size.X);
            if (width <= 0 || width == fittedWidth) return;
            fittedWidth = width;
            (int columns, int per, int wide) = SwatchGridColumns(width, gap, AppTheme.S(SwatchMinSide));
            int slot = 0;
            foreach (Node node in grid.GetChildren())
            {
                if (node is not Control swatch || !swatch.Visible) continue;
                int w = slot < wide ? per + 1 : per;
                swatch.CustomMinimumSize = new Vector2(w, per);
                slot = (slot + 1) % columns;
            }
        };
    }

    /// <summary>How many swatch columns fit an integer width, the per-column width they leave, and how
    /// many columns take one extra pixel.</summary>
    internal static (int Columns, int Per, int Wide) SwatchGridColumns(int width, int gap, float minSide)
    {
        // For width 203, gap 4 and minSide 28: columns = floor(207/32) = 6, open = 203 - 20 = 183,
        // per = 30, wide = 3. Three 31s plus three 30s plus 20 of gaps makes 203. The Max calls
        // keep at least one column and at least one pixel per column on narrow widths.
        int columns = Math.Max(1, (int)Math.Floor((width + gap) / (minSide + gap)));
        int open = Math.Max(columns, width - gap * (columns - 1));
        int per = open / columns;
        return (columns, per, open - per * columns);
    }

    /// <summary>
    /// The selected swatch gets a 2-pixel accent border. Others get a 1-pixel border in 60% primary
    /// on hover or 45% dim text otherwise.
    /// </summary>
    static StyleBoxFlat SwatchStyle(bool selected, bool hover)
        => UiKit.RoundBox(Colors.Transparent,
            selected ? AppTheme.Accent : hover ? AppTheme.WithA(AppTheme.TextPrimary, 0.6f) : AppTheme.WithA(AppTheme.TextDim, 0.45f),
            selected ? 2 : 1);
}
