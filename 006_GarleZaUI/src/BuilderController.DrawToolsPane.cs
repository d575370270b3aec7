/*
 * Builds the Draw workspace's paint dock, mirrors and pastes decals, and offers dev entry points
 * that set up a fixture rocket and a paint session. BuildDrawToolsPane puts the tool plate, color
 * well, brush chip, optional sliders and symmetry key into one dock. It stores the widgets it will
 * update later in a PaintDockRefs held in _paintDock, which RefreshBrushChip reads to update
 * captions and the preview. Tool keys are toggle buttons whose pressed look is pinned to a value
 * fixed when the key is made, so a click runs an action instead of flipping the button. Blueprint
 * edits are refused while locked imports exist; otherwise _blueprint is replaced through With, and
 * the selection and canvas are refreshed afterwards.
 */
using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Core.Rocket.Decal.Paint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Engine.Audio;
using GarleZa.UI;

namespace GarleZa.UI;

internal sealed partial class BuilderController
{
    /// <summary>
    /// Appends mirrored copies of the selected decals and makes those copies the new selection.
    /// Returns false and changes nothing when imports are locked or nothing is selected.
    /// </summary>
    public bool DuplicateSelectedDecalsMirrored()
    {
        if (HasLockedImports)
        {
            RejectLockedImportEdit();
            return false;
        }
        var selected = SelectedDecals();
        if (selected.Count == 0)
            return false;
        // The undo snapshot is pushed only after both guards pass, so a refused call leaves no
        // undo entry.
        PushUndo();
        // The new list starts with every existing decal, so the originals stay in place and the
        // copies are appended after them.
        var decals = new List<GarleZa.Core.Rocket.Decal.Decal>(_blueprint.Decals);
        var ids = new List<string>(selected.Count);
        // Copies whose group already exists on the blueprint get a fresh group id.
        foreach (var source in DecalGroups.RemapCopies(
            selected,
            _blueprint.Decals))
        {
            // Each copy is mirrored about MirrorPlacementAxisX and gets a new id from the counter.
            // For example, a counter of 7 gives "d7" and leaves the counter at 8.
            var copy = DecalMirror.MirrorAcrossVerticalAxis(
                source,
                MirrorPlacementAxisX,
                $"d{_decalCounter++}");
            // Part targets are captured again because the mirrored copy sits at a new position.
            copy = CapturePlacementTargets(copy);
            decals.Add(copy);
            ids.Add(copy.InstanceId);
        }
        // A single With call swaps in the whole decal list, so the blueprint never holds only some
        // of the copies.
        _blueprint = _blueprint.With(decals: decals);
        // Clearing first deselects the originals. The copies' ids are then added, and the first
        // copy becomes the primary selection.
        ClearSelection();
        foreach (var id in ids)
            _selectedDecalInstanceIds.Add(id);
        _selectedDecalInstanceId = ids[0];
        _decalDistortMode = false;
        RefreshSelectionUi();
        _canvas!.QueueRedraw();
        UiAudio.Instance?.PlayClack();
        return true;
    }

    // Dev-only: open the brush studio popup over the draw workspace.
    public void DevOpenBrushStudio()
    {
        // The draw workspace and paint session are set up before the popup opens over them.
        DevOpenDrawTools();
        OpenBrushStudioPopup();
    }

    // Dev-only: open the Draw workspace on the fixture rocket with one brush
    // stroke laid down. With pen set, a pen path is left in flight with its
    // curve preview showing.
    public void DevOpenDrawTools(bool pen = false)
    {
        // Rebuilding the fixture empties the decal list, so every run starts from the same blank
        // rocket.
        DevBuildPaintFixtureRocket();
        SetActiveTab(BuilderPaletteTab.Decals);
        SelectDecalCategory(3);
        RebuildPalette();
        var p = PaintLayer;
        // The session is prepared before the brush, size, color and tool are set on it.
        PreparePaintSession();
        p.Tools.SelectBrush("hard_round");
        p.Tools.SetBrushSize(0.5);
        p.Tools.Color = 0xFFD8483Cu;
        p.Tools.Tool = PaintTool.Brush;
        // The stroke goes down at (-4,14) and moves in 16 steps of 0.5 in x, reaching 4 at i = 16.
        // A sine of amplitude 1.2 wobbles y. The last argument of each move grows by 16 per step,
        // reaching 256 before PointerUp passes 300.
        p.PointerDown(new Vector2(-4f, 14f), 1.0, 0.0, 24.0);
        for (int i = 1; i <= 16; ++i)
            p.PointerMove(new Vector2(-4f + i * 0.5f, 14f + (float)Math.Sin(i * 0.6) * 1.2f), 1.0, i * 16);
        p.PointerUp(new Vector2(4f, 14f), 1.0, 300.0);
        if (pen)
        {
            // The three anchors form an arch whose peak is at (0,24). The preview is refreshed but
            // the path is not applied, so it stays in flight.
            p.Tools.Tool = PaintTool.Curve;
            p.PenPath.Anchors.Add((-3.0, 20.0));
            p.PenPath.Anchors.Add(( 0.0, 24.0));
            p.PenPath.Anchors.Add(( 3.0, 20.0));
            p.RefreshCurvePreview();
        }
        // The palette is rebuilt again so it shows the state left by the stroke and tool changes.
        RebuildPalette();
        _canvas?.RequestFrameBlueprintInView();
        _canvas?.QueueRedraw();
    }

    // Dev-only: open the draw workspace and commit the session.
    public void DevFinishDrawing()
    {
        DevOpenDrawTools();
        FinishDrawSession();
    }

    // Dev-only: open the draw workspace, then the shape menu on a deferred call.
    public void DevOpenShapeMenu()
    {
        DevOpenDrawTools();
        // The shape menu opens on a deferred call, after the current call and the layout changes
        // it queued have finished.
        Callable.From(OpenShapeMenu).CallDeferred();
    }

    // Dev-only: build the fixture rocket at the given cell origin, enter the
    // Draw tab with a brush ready, and return the origin as "x,y".
    public string DevOpenDrawToolsAt(long cellX, long cellY)
    {
        // Unlike DevOpenDrawTools, this neither prepares a paint session nor lays down a stroke;
        // it only selects the brush.
        DevBuildPaintFixtureRocket(cellX, cellY);
        SetActiveTab(BuilderPaletteTab.Decals);
        SelectDecalCategory(3);
        RebuildPalette();
        var p = PaintLayer;
        p.Tools.SelectBrush("hard_round");
        p.Tools.SetBrushSize(0.5);
        p.Tools.Color = 0xFFD8483Cu;
        p.Tools.Tool = PaintTool.Brush;
        _canvas?.QueueRedraw();
        return $"{cellX},{cellY}";
    }

    // Dev-only: commit the current draw session and report the paint origin
    // and where each decal landed.
    public string DevFinishDrawingNow()
    {
        // The origin is read before the commit, so the report shows the origin that the session
        // painted at.
        var origin = PaintLayer.Origin;
        FinishDrawSession();
        var sb = new System.Text.StringBuilder($"origin={origin.Item1},{origin.Item2}");
        foreach (var d in _blueprint.Decals)
            sb.Append($" decal {d.InstanceId} at {d.GridX},{d.GridY} size {d.WidthCells}x{d.HeightCells} targets {string.Join("/", d.TargetPartInstanceIds ?? Array.Empty<string>())}");
        return sb.ToString();
    }

    // Dev-only: a fixed rocket stacked upward from the given origin and
    // centred on its x, so the paint origin and every part cell are stable.
    private void DevBuildPaintFixtureRocket(long originX = 0, long originY = 0)
    {
        var choices = new[]
        {
            new PartChoice("engine_hawk",   null, 1.6, 2.0),
            new PartChoice("fuel_tank",     null, 2.4, 2.4),
            new PartChoice("fuel_tank",     null, 2.4, 2.4),
            new PartChoice("fairing_nosecone", null, 2.4, 3.6),
        };
        var parts = new List<GridPart>();
        long y = 0;
        foreach (var c in choices)
        {
            var def = PartCatalog.Resolve(c);
            // A choice the catalog cannot resolve is skipped. It adds no height and takes no index
            // in the "fixture" names.
            if (def is null) continue;
            long w = WidthCells(def);
            // Integer division centres each part on originX. For example, width 3 at originX 0
            // starts at -1 and covers -1..1. Width 2 starts at -1 and covers -1..0.
            parts.Add(PartVariants.NewPart(def, $"fixture{parts.Count}", originX - w / 2, originY + y));
            // Each part starts where the part below ends, so the cells stay stable for a given
            // origin.
            y += HeightCells(def);
        }
        _blueprint = _blueprint.With("Livery Test", parts,
            decals: Array.Empty<GarleZa.Core.Rocket.Decal.Decal>());
        // The instance counter is moved past the fixture parts so later parts get new numbers.
        _instanceCounter = parts.Count + 1;
        ClearSelection();
        RefreshAll();
    }

    /// <summary>
    /// Pastes the clipboard centred on the hovered cell, or falls back to PasteSelection when no
    /// cell is hovered. Decals on the clipboard take precedence over parts. Refused while imports
    /// are locked.
    /// </summary>
    private bool PasteSelectionAtPointer()
    {
        if (HasLockedImports)
        {
            RejectLockedImportEdit();
            return false;
        }
        Vec2D? hover = _canvas?.Controller.HoverCell();
        if (hover is not { } cell)
            return PasteSelection();
        if (_decalClipboard.Count > 0)
        {
            // These starting extremes are replaced by the first decal; the loop always runs at
            // least once because the clipboard is not empty.
            double minX = double.MaxValue, minY = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue;
            foreach (var d in _decalClipboard)
            {
                // The bounds use the grid cell plus the sub-cell offset, and the far edges add the
                // effective width and height.
                minX = Math.Min(minX, d.GridX + d.SubX);
                minY = Math.Min(minY, d.GridY + d.SubY);
                maxX = Math.Max(maxX, d.GridX + d.SubX + d.GridEffW);
                maxY = Math.Max(maxY, d.GridY + d.SubY + d.GridEffH);
            }
            // The shift moves the centre of the clipboard's box onto the cell. For example, decals
            // spanning x from 2 to 6 have centre 4, so hovering at x = 10 gives sx = 6.
            double sx = cell.X - (minX + maxX) * 0.5, sy = cell.Y - (minY + maxY) * 0.5;
            // With snap and fine mode on, the shift goes through SnapDecalCells; otherwise it is
            // rounded to whole cells.
            if (DecalSnap && FineMode)
                return PasteDecalsShifted(_decalClipboard, SnapDecalCells(sx), SnapDecalCells(sy));
            return PasteDecalsShifted(_decalClipboard, Math.Round(sx), Math.Round(sy));
        }
        return PasteParts(_partClipboard, _partClipboardFrames, _partClipboardDecals,
            cell, _partClipboardPicked);
    }

    // ===== Paint inspector =====
    private Control BuildDrawToolsPane()
    {
        // While imports are locked, a hint replaces the dock entirely.
        if (HasLockedImports)
            return PartSettingsHint(Loc.T("Confirm imported rockets before painting."));
        var tools = PaintTools;
        var refs = new PaintDockRefs();
        // _paintDock is set before any child is built, because BuildBrushChip calls
        // RefreshBrushChip, which reads it.
        _paintDock = refs;
        bool portrait = AppTheme.IsPortrait;
        BoxContainer dock = portrait ? new VBoxContainer() : new HBoxContainer();
        // Only non-portrait, non-mobile shells get the rail: wider spacing, dividers and the
        // inline sliders.
        bool landscapeRail = !portrait && !AppTheme.IsMobile;
        dock.AddThemeConstantOverride("separation", Mathf.RoundToInt(
            AppTheme.S(landscapeRail ? 12 : 8)));
        dock.Alignment = BoxContainer.AlignmentMode.Center;
        // In portrait the dock is at least 64 wide; otherwise it is at least 64 tall.
        dock.CustomMinimumSize = portrait ? AppTheme.Size(64, 0) : AppTheme.Size(0, 64);
        // The tool keys float on one shared plate.
        dock.AddChild(BuildPaintToolPlate(tools, portrait));
        if (landscapeRail)
            dock.AddChild(PaintDockDivider());
        // Paint color well: the front swatch opens the picker, the back one swaps.
        var well = new PaintColorWell
        {
            Primary = tools.Color,
            Secondary = tools.SecondaryColor,
            TooltipText = TooltipKeys.Compose(Loc.T("Paint color. Tap the back swatch to swap"), "X"),
            CustomMinimumSize = AppTheme.Size(FabSideTouch, FabSideTouch),
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter
        };
        well.PrimaryPressed += OpenPaintColorPicker;
        well.SwapPressed += SwapPaintColors;
        refs.Well = well;
        dock.AddChild(well);
        // The brush chip's caption carries the brush name and size.
        dock.AddChild(BuildBrushChip(tools, refs, portrait));
        // The desktop landscape rail also gets inline size and opacity sliders
        // while the brush studio is closed.
        if (landscapeRail && _brushStudioPopup == null)
            dock.AddChild(PaintSlider(Loc.T("SIZE"), PaintToolState.SliderFromSize(tools.Brush.SizeCells),
                0.0, 1.0, 0.002, PaintToolState.SizeInputLabel(tools.Brush.SizeCells),
                v =>
                {
                    // After the size changes, the pen preview and the chip are refreshed so the
                    // curve in flight and the caption show the new size.
                    tools.SetBrushSize(PaintToolState.SizeFromSlider(v));
                    _paint.RefreshCurvePreview();
                    RefreshBrushChip();
                    return PaintToolState.SizeInputLabel(tools.Brush.SizeCells);
                }, out refs.Size, out refs.SizeValue,
                toInput: PaintToolState.SizeMetresFromSlider, fromInput: PaintToolState.SliderFromMetres),
                false);
        // The opacity slider runs from 0.01 to 1 in steps of 0.01 and shows a rounded percent, so
        // 0.37 is shown as "37%".
        if (landscapeRail && _brushStudioPopup == null)
            dock.AddChild(PaintSlider(Loc.T("OPACITY"), tools.Brush.Opacity, 0.01, 1.0, 0.01,
                $"{Math.Round(tools.Brush.Opacity * 100.0)}%",
                v => { tools.SetBrushOpacity(v); _paint.RefreshCurvePreview();
                       RefreshBrushChip(); return $"{Math.Round(v * 100.0)}%"; }, out refs.Opacity, out refs.OpacityValue, 100.0), false);
        if (landscapeRail)
            dock.AddChild(PaintDockDivider());
        BoxContainer commonActions = portrait ? new VBoxContainer() : new HBoxContainer();
        commonActions.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));
        commonActions.Alignment = BoxContainer.AlignmentMode.Center;
        // The symmetry key shows as active when any mode other than Off is set, and pressing it
        // opens the menu instead of toggling.
        var symmetryKey = PaintToolKey(LucideIcons.FlipHorizontal2, SymmetryLabel(tools.Prefs.Symmetry),
            tools.Prefs.Symmetry != SymmetryMode.Off, OpenSymmetryMenu);
        symmetryKey.Name = "SymmetryKey";
        symmetryKey.AddChild(new CornerCaret());
        commonActions.AddChild(symmetryKey);
        dock.AddChild(commonActions);
        return dock;
    }

    // The tool keys on one shared plate: brush, eraser, fill, the current
    // shape tool (which opens the shape menu), pen and color picker.
    private Control BuildPaintToolPlate(PaintToolState tools, bool portrait)
    {
        var keys = (portrait ? (BoxContainer)new VBoxContainer() : new HBoxContainer());
        keys.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(2)));
        var plate = new PanelContainer { SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
        float pr = AppTheme.S(3);
        UiThemeBinding.AddUiStyleboxOverride(plate, "panel", UiKit.RoundBox(AppTheme.SurfaceLow,
            AppTheme.EdgeColor(0.14f, 0.2f), 1, pr, pr, default, 0.0f, 4.0f));
        plate.AddChild(keys);
        // Each tool key gets a fixed node name per tool, with "ToolKey" for any tool not listed,
        // and shows as pressed when it is the current tool.
        void key(PaintTool t, string icon, string tip)
        { var b = PaintToolKey(icon, tip, tools.Tool == t, () => SetPaintTool(t));
          b.Name = t switch { PaintTool.Brush => "BrushKey", PaintTool.Eraser => "EraserKey",
              PaintTool.Fill => "FillKey", PaintTool.Line => "LineKey",
              PaintTool.Rectangle => "RectKey",
              PaintTool.Ellipse => "EllipseKey", PaintTool.Curve => "PenKey",
              PaintTool.Eyedropper => "PickerKey", _ => "ToolKey" };
          keys.AddChild(b); }
        key(PaintTool.Brush, LucideIcons.Brush, Loc.T("Brush (B)"));
        key(PaintTool.Eraser, LucideIcons.Eraser, Loc.T("Eraser (E)"));
        key(PaintTool.Fill, LucideIcons.PaintBucket, Loc.T("Fill (G)"));
        // The shape key shows the current shape's icon when a shape tool is active, otherwise the
        // last shape used. It opens the menu rather than choosing a tool.
        bool shapeTool = tools.Tool is PaintTool.Line or PaintTool.Rectangle or PaintTool.Ellipse;
        var shapeKey = PaintToolKey(ShapeIcon(shapeTool ? tools.Tool : _lastShapeTool),
            Loc.T("Shapes: line (L), rectangle (R), ellipse (O)"), shapeTool, () => OpenShapeMenu());
        shapeKey.Name = "ShapeTool";
        shapeKey.AddChild(new CornerCaret());
        keys.AddChild(shapeKey);
        key(PaintTool.Curve, LucideIcons.PenTool, Loc.T("Pen: place points, then apply (P)"));
        key(PaintTool.Eyedropper, LucideIcons.Pipette, Loc.T("Pick a color (I)"));
        return plate;
    }

    /// <summary>
    /// Line and Ellipse have their own glyphs; Rectangle and any other tool fall back to the
    /// square.
    /// </summary>
    private static string ShapeIcon(PaintTool tool) => tool switch
    {
        PaintTool.Line => LucideIcons.Slash,
        PaintTool.Ellipse => LucideIcons.Circle,
        _ => LucideIcons.Square // Rect — the square reads as a rectangle
    };

    // A flat toggle key with a glyph; its pressed state follows active, not clicks.
    private static Button PaintToolKey(string icon, string tooltip, bool active, Action onPressed)
    {
        var key = new Button { Text = icon, TooltipText = tooltip, ToggleMode = true,
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
            CustomMinimumSize = new Vector2(AppTheme.S(40), AppTheme.S(40)) };
        // The starting state is set without emitting Toggled, so the guard below does not run
        // during setup.
        key.SetPressedNoSignal(active);
        key.AddThemeFontOverride("font", LucideIcons.Font);
        key.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(18));
        UiThemeBinding.AddUiColorOverride(key, "font_color", AppTheme.TextSecondary);
        UiThemeBinding.AddUiColorOverride(key, "font_hover_color", AppTheme.TextPrimary);
        UiThemeBinding.AddUiColorOverride(key, "font_pressed_color", AppTheme.AccentBright);
        UiThemeBinding.AddUiColorOverride(key, "font_hover_pressed_color", AppTheme.AccentBright);
        UiThemeBinding.AddUiColorOverride(key, "font_disabled_color", AppTheme.DisabledColor(
            AppTheme.TextSecondary, 0.35f));
        ApplyPaintKeyFaces(key, (Color)AppTheme.SurfaceLow);
        // Any click-driven toggle is reverted to the active value given at build time, while
        // Pressed still runs the action.
        key.Toggled += pressed => { if ((pressed) != active) key.SetPressedNoSignal(active); };
        key.Pressed += onPressed;
        return key;
    }

    // Shared key faces: a clear normal face, a raised hover face and an
    // accent-edged pressed face.
    private static void ApplyPaintKeyFaces(Button key, Color ground)
    {
        // Normal and disabled share a face whose fill and edge are the ground color at zero alpha.
        UiStyleBox flat = UiKit.RoundBox((UiColor)AppTheme.WithA(ground, 0.0f), (UiColor)AppTheme.WithA(ground, 0.0f), 0, 0, 0, default, 0.0f, 2.0f);
        UiStyleBox hover = UiKit.RoundBox(AppTheme.SurfaceBright,
            AppTheme.EdgeColor(0.2f, 0.26f), 1, 0, 0, default, 0.0f, 2.0f);
        UiStyleBox pressed = UiKit.RoundBox(FabOnFill,
            AppTheme.WithA(AppTheme.Accent, 0.85f), 1, 0, 0, default, 0.0f, 2.0f);
        UiThemeBinding.AddUiStyleboxOverride(key, "normal", flat);
        UiThemeBinding.AddUiStyleboxOverride(key, "disabled", flat);
        UiThemeBinding.AddUiStyleboxOverride(key, "hover", hover);
        UiThemeBinding.AddUiStyleboxOverride(key, "pressed", pressed);
        UiThemeBinding.AddUiStyleboxOverride(key, "hover_pressed", pressed);
        // The focus face is empty and focus is turned off, so the key shows no focus ring.
        UiThemeBinding.AddUiStyleboxOverride(key, "focus", AppTheme.EmptyFocus());
        UiFocus.DisableFor(key);
    }

    // An embedded action key: a caption under the glyph, on the paint-key faces.
    private static Button CaptionKey(string icon, string caption, string tooltip,
        bool active, Action onPressed, Color ground)
    {
        // Unlike PaintToolKey, the active value is kept in node metadata, so SetCaptionKeyActive
        // can change it later and the Toggled guard reads the current value.
        var key = new Button { TooltipText = tooltip, ToggleMode = true,
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
            CustomMinimumSize = AppTheme.Size(64, EmbeddedBagIconSize) };
        ApplyPaintKeyFaces(key, ground);
        var col = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore,
            Alignment = BoxContainer.AlignmentMode.Center };
        col.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        col.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(2)));
        // The column must stay the key's last child, because SetCaptionKeyActive finds it by the
        // last child index. Inside it, the icon is child 0 and the caption is child 1.
        key.AddChild(col);
        var icon_ = UiKit.IconLabel(icon, 16, AppTheme.TextPrimary);
        icon_.HorizontalAlignment = HorizontalAlignment.Center;
        col.AddChild(icon_);
        var cap = UiKit.MonoLabel(caption, 11, AppTheme.TextSecondary);
        cap.HorizontalAlignment = HorizontalAlignment.Center;
        cap.MouseFilter = Control.MouseFilterEnum.Ignore;
        col.AddChild(cap);
        key.Toggled += pressed => { if (pressed != (bool)key.GetMeta(CaptionKeyActiveMeta)) key.SetPressedNoSignal((bool)key.GetMeta(CaptionKeyActiveMeta)); };
        key.Pressed += onPressed;
        // This is called last, once the column exists and the guard is attached, because it
        // recolors the column's labels.
        SetCaptionKeyActive(key, active);
        return key;
    }

    private static void SetCaptionKeyActive(Button key, bool active)
    {
        // The metadata is written before the pressed state, so the Toggled guard always compares
        // against the new value.
        key.SetMeta(CaptionKeyActiveMeta, active);
        key.SetPressedNoSignal(active);
        var col = key.GetChild<VBoxContainer>(key.GetChildCount() - 1);
        // A disabled key dims both labels. An active key turns both accent; otherwise the icon
        // uses primary text and the caption uses secondary text.
        var iconTip = key.Disabled ? AppTheme.DisabledColor(AppTheme.TextSecondary, 0.35f)
            : active ? AppTheme.AccentBright : AppTheme.TextPrimary;
        UiThemeBinding.AddUiColorOverride(col.GetChild<Label>(0), "font_color", iconTip);
        UiThemeBinding.AddUiColorOverride(col.GetChild<Label>(1), "font_color",
            key.Disabled ? iconTip
            : active ? AppTheme.AccentBright : AppTheme.TextSecondary);
    }

    // The landscape rail's hairline between groups.
    private static Control PaintDockDivider() => new ColorRect
    {
        Color = (Color)AppTheme.EdgeColor(0.14f, 0.2f),
        CustomMinimumSize = new Vector2(Mathf.Max(1, Mathf.Round(AppTheme.S(1))), AppTheme.S(32)),
        SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        MouseFilter = Control.MouseFilterEnum.Ignore
    };

    // The brush chip: a preview of the current brush with its size caption;
    // wide shells add the brush name. Pressing it toggles the brush studio.
    private Button BuildBrushChip(PaintToolState tools, PaintDockRefs refs, bool portrait)
    {
        // Portrait, mobile, or an open studio gives the 60-wide strip chip with no name label and
        // a centred size. Otherwise the chip is 160 wide with the name on the left and the size on
        // the right.
        bool chipStrip = portrait || AppTheme.IsMobile || _brushStudioPopup != null;
        var chip = new Button { TooltipText = Loc.T("Brushes and brush settings"),
            ClipContents = true, Name = "BrushChip" };
        UiKit.ApplyButton(chip, AppTheme.TextPrimary,
            new Vector2(chipStrip ? 60f : 160f, FabSideTouch), 11);
        chip.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
        chip.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        // Every child ignores the mouse so presses reach the chip button.
        var pack = new MarginContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        pack.SetAnchorsPreset(Control.LayoutPreset.FullRect, false);
        int hm = Mathf.RoundToInt(AppTheme.S(chipStrip ? 4 : 8));
        int vm = Mathf.RoundToInt(AppTheme.S(4));
        pack.AddThemeConstantOverride("margin_left", hm);
        pack.AddThemeConstantOverride("margin_right", hm);
        pack.AddThemeConstantOverride("margin_top", vm);
        pack.AddThemeConstantOverride("margin_bottom", vm);
        chip.AddChild(pack);
        var col = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        col.AddThemeConstantOverride("separation", 0);
        pack.AddChild(col);
        var rendition = new TextureRect
        {
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        col.AddChild(rendition);
        refs.BrushPreview = rendition;
        var captionRow = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        captionRow.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));
        col.AddChild(captionRow);
        if (!chipStrip)
        {
            var nameLabel = UiKit.SansLabel(string.Empty, 11, AppTheme.TextPrimary);
            nameLabel.ClipText = true;
            nameLabel.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            nameLabel.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            nameLabel.MouseFilter = Control.MouseFilterEnum.Ignore;
            captionRow.AddChild(nameLabel);
            refs.BrushName = nameLabel;
        }
        var sizeLabel = UiKit.MonoLabel(string.Empty, 11, AppTheme.TextSecondary);
        sizeLabel.MouseFilter = Control.MouseFilterEnum.Ignore;
        sizeLabel.HorizontalAlignment = chipStrip ? HorizontalAlignment.Center : HorizontalAlignment.Right;
        if (chipStrip)
            sizeLabel.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        captionRow.AddChild(sizeLabel);
        refs.BrushSize = sizeLabel;
        chip.Pressed += ToggleBrushStudioPopup;
        chip.AddChild(new CornerCaret());
        // The references are filled before the refresh, so the first call can fill the captions
        // and preview. In strip mode BrushName stays null and is skipped.
        refs.BrushChip = chip;
        RefreshBrushChip();
        return chip;
    }

    // Cheap caption refresh: name + size, while the preview re-renders only
    // when the opaque color or the brush changes.
    private void RefreshBrushChip()
    {
        var refs = _paintDock;
        // Without a dock or a paint layer there is nothing to update.
        if (refs is null || _paint is null)
            return;
        var tools = _paint.Tools;
        // IsInstanceValid skips labels that have already been freed, such as those from a dock
        // that was rebuilt.
        if (refs.BrushName is { } brushName && GodotObject.IsInstanceValid(brushName))
        {
            string name = tools.Brush.Name.ToUpperInvariant();
            // Text is written only when it differs, which avoids needless relayout during slider
            // drags.
            if (brushName.Text != name)
                brushName.Text = name;
        }
        if (refs.BrushSize is { } brushCaption && GodotObject.IsInstanceValid(brushCaption))
        {
            string size = PaintToolState.SizeLabel(tools.Brush.SizeCells);
            if (brushCaption.Text != size)
                brushCaption.Text = size;
        }
        if (refs.BrushPreview is not { } preview || !GodotObject.IsInstanceValid(preview))
            return;
        // OR-ing in the top byte sets the alpha to opaque, so colors that differ only in alpha
        // share one preview.
        uint argb = tools.Color | 0xFF000000u;
        // The cached color and brush let an unchanged state skip the 120×28 render.
        if (refs.PreviewArgb == argb && refs.PreviewBrush == tools.Brush)
            return;
        refs.PreviewArgb = argb;
        refs.PreviewBrush = tools.Brush;
        preview.Texture = BrushStudio.RenderPreview(tools.Brush, argb, 120, 28, false);
    }

}
