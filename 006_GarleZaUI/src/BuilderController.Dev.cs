namespace GarleZa.UI;

using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using Decal = GarleZa.Core.Rocket.Decal.Decal;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Engine;
using GarleZa.Persistence;

/// <summary>
/// Development fixtures for screenshots and reviews. None of these run in normal play.
/// </summary>
internal sealed partial class BuilderController
{
    /// <summary>
    /// Two tanks side by side, each with a flag decal: the left one flat, the right one with
    /// surface shading. Opens the decal settings popup for the shaded flag.
    /// </summary>
    public void DevShowDecalSurfaceShadingPreview()
    {
        PartDef? tank = PartCatalog.AtSize("fuel_tank", 2.4d, 4.8d);
        DecalAsset? flag = DecalImageRegistry.ById("United States");
        // If either asset is missing, the fixture warns and leaves the blueprint untouched.
        if (tank == null || flag == null)
        {
            GD.PushWarning("Decal surface-lighting fixture is unavailable");
            return;
        }
        long w = WidthCells(tank);
        long h = HeightCells(tank);
        // The flat tank sits left of the origin with a 2-cell gap and the lit tank starts 2 cells
        // to the right. For example, with w = 6 the flat tank spans -8..-2, leaving 4 cells
        // between them.
        long flatX = -w - 2;
        int litX = 2;
        // This centres the tanks vertically. Integer division truncates, so h = 7 gives -3.
        long tankY = -h / 2;
        _blueprint = new GridBlueprint
        {
            Name = "Decal Surface Lighting",
            Parts =
            [
                new GridPart { InstanceId = "flat-tank", CatalogId = tank.Id, WidthMetres = tank.Width, HeightMetres = tank.Height, GridX = flatX, GridY = tankY },
                new GridPart { InstanceId = "lit-tank", CatalogId = tank.Id, WidthMetres = tank.Width, HeightMetres = tank.Height, GridX = litX, GridY = tankY }
            ],
            Decals =
            [
                new Decal { InstanceId = "flat-flag", AssetId = flag.Id, GridX = flatX + 1, GridY = -3,
                    WidthCells = w - 2, HeightCells = 6, TargetPartInstanceIds = ["flat-tank"],
                    AnchorPartInstanceId = "flat-tank" },
                new Decal { InstanceId = "lit-flag", AssetId = flag.Id, GridX = litX + 1, GridY = -3,
                    WidthCells = w - 2, HeightCells = 6, TargetPartInstanceIds = ["lit-tank"],
                    AnchorPartInstanceId = "lit-tank", SurfaceShading = true }
            ]
        };
        // The counters match the number of parts and decals just created, so ids generated later
        // continue after them.
        _instanceCounter = 2;
        _decalCounter = 2;
        SelectDecal("lit-flag");
        SelectDecalCategory(1);
        SetActiveTab((PaletteTab)BuilderPaletteTab.Decals);
        _canvas.DevSetZoom(PaletteEdgeFadeTiles);
        RefreshAll();
        _canvas.QueueRedraw();
        OpenDecalSettingsPopup();
        // If the immediate open left no popup, this retries once on a short timer. The null check
        // stops a second popup when the first one opened.
        GetTree().CreateTimer(0.01).Timeout += () =>
        {
            if (_decalSettingsPopup == null)
            {
                OpenDecalSettingsPopup();
            }
        };
    }

    /// <summary>
    /// A staggered engine cluster plus a turned, a mirrored and a gimballed engine, and a row of
    /// other parts, each group under one flag decal with surface shading on or off.
    /// </summary>
    public void DevShowEngineClusterDecalShading(bool lit)
    {
        DecalAsset? flag = DecalImageRegistry.ById("United States");
        PartDef? raptor = PartCatalog.TryById("engine_raptor");
        if (flag == null || raptor == null)
        {
            return;
        }
        long w = WidthCells(raptor);
        long h = HeightCells(raptor);
        List<GridPart> parts = [];
        List<string> engines = [];
        var cluster = new EngineClusterVerification { Parts = parts, Raptor = raptor, Engines = engines };
        // This is a staggered cluster. Row 0 has four engines at x = -4w + i*w, row 1 has three
        // shifted by w/2, and row 2 has two shifted by w. For example, with w = 4 row 0 is at -16,
        // -12, -8, -4, row 1 at -14, -10, -6, and row 2 at -12, -8.
        for (int i = 0; i < 4; i++)
        {
            Add($"e0-{i}", -4 * w + i * w, 0, 0, 0, false, 0d, ref cluster);
        }
        for (int i = 0; i < 3; i++)
        {
            Add($"e1-{i}", -4 * w + w / 2 + i * w, 2, 1, 0, false, 0d, ref cluster);
        }
        for (int i = 0; i < 2; i++)
        {
            Add($"e2-{i}", -4 * w + w + i * w, 4, 2, 0, false, 0d, ref cluster);
        }
        // The three single-variant engines sit in their own row below the cluster, one width
        // apart, under "lower-flag".
        Add("e-turned", -4 * w, -h - 4, 0, 2, false, 0d, ref cluster);
        Add("e-mirrored", -3 * w, -h - 4, 0, 0, true, 0d, ref cluster);
        Add("e-gimbal", -2 * w, -h - 4, 0, 0, false, 0.25d, ref cluster);
        List<string> others = [];
        // The other parts start at x = 6 with a 2-cell gap after each, so otherX ends 2 cells past
        // the last part. That is why "parts-flag" is otherX - 8 wide: it runs from 6 to the right
        // edge of the last part. Unknown ids are skipped, and the row and its flag only cover
        // parts that exist.
        long otherX = 6;
        foreach (string id in new[] { "command_vesta", "nosecone", "fuel_tank", "fin" })
        {
            PartDef? other = PartCatalog.TryById(id);
            if (other == null)
            {
                continue;
            }
            parts.Add(new GridPart { InstanceId = "o-" + id, CatalogId = other.Id, WidthMetres = other.Width, HeightMetres = other.Height, GridX = otherX, GridY = 0 });
            others.Add("o-" + id);
            otherX += WidthCells(other) + 2;
        }
        _blueprint = new GridBlueprint
        {
            Name = "Engine Cluster Decal Shading",
            Parts = parts.ToArray(),
            Decals =
            [
                new Decal { InstanceId = "cluster-flag", AssetId = flag.Id, GridX = -4 * w, GridY = 2,
                    WidthCells = 4 * w, HeightCells = h, TargetPartInstanceIds = engines.ToArray(),
                    AnchorPartInstanceId = "e0-0", SurfaceShading = lit },
                new Decal { InstanceId = "lower-flag", AssetId = flag.Id, GridX = -4 * w, GridY = -h - 2,
                    WidthCells = 3 * w, HeightCells = h - 4, TargetPartInstanceIds = engines.ToArray(),
                    AnchorPartInstanceId = "e-turned", SurfaceShading = lit },
                new Decal { InstanceId = "parts-flag", AssetId = flag.Id, GridX = 6, GridY = 1,
                    WidthCells = otherX - 8, HeightCells = 6, TargetPartInstanceIds = others.ToArray(),
                    AnchorPartInstanceId = others.Count > 0 ? others[0] : null, SurfaceShading = lit }
            ]
        };
        // Parts may be skipped above, so the counter follows the actual count.
        _instanceCounter = parts.Count;
        _decalCounter = 3;
        _canvas.DevSetZoom(0.35f);
        _canvas?.RequestFrameBlueprintInView();
        RefreshAll();
        _canvas.QueueRedraw();
    }

    /// <summary>
    /// Two surface-shaded flag decals on the paint fixture rocket, the second one warped, with the
    /// camera focused on them, followed by a text decal.
    /// </summary>
    public void DevBuildMirrorLiveryFixture()
    {
        DevBuildPaintFixtureRocket(0, 0);
        DecalAsset? us = DecalImageRegistry.ById("United States");
        if (us == null)
        {
            return;
        }
        _blueprint = _blueprint.With(decals:
        [
            CapturePlacementTargets(new Decal { InstanceId = $"d{_decalCounter++}", AssetId = us.Id,
                SurfaceShading = true, GridX = -6, GridY = 12, WidthCells = 6, HeightCells = 4 }),
            CapturePlacementTargets(new Decal { InstanceId = $"d{_decalCounter++}", AssetId = us.Id,
                SurfaceShading = true, GridX = -3, GridY = 24, WidthCells = 8, HeightCells = 6,
                CornerOffsets = [0d, 0d, 2d, 1.5d, 0d, 0d, -1d, 0d] })
        ]);
        // The focus cell lies between the two decals so both are in view.
        _canvas.Controller.DevFocusCell(new Vector2(0, 18), 1f);
        RefreshAll();
        DevAddTextDecal("ARES ONE");
    }

    /// <summary>
    /// A ring and a wordmark decal on the paint fixture rocket, then a text decal. With decalsTab
    /// the Decals tab is opened as well.
    /// </summary>
    public void DevBuildDecalPickFixture(bool decalsTab)
    {
        DevBuildPaintFixtureRocket(0, 0);
        List<Decal> decals = [];
        // Each decal takes the next counter value as its id, so ids stay distinct across calls.
        void Add(string assetId, int gx, int gy, int w, int h)
            => decals.Add(CapturePlacementTargets(new Decal { InstanceId = $"d{_decalCounter++}", AssetId = assetId, GridX = gx, GridY = gy, WidthCells = w, HeightCells = h }));
        var pick = new DecalPickingVerification { Decals = decals };
        AddVerificationDecal("ring", -4, 12, 8, 8, ref pick);
        AddVerificationDecal("SOLVENAR (wordmark)", -5, 25, 10, 3, ref pick);
        _blueprint = _blueprint.With(decals: decals);
        if (decalsTab)
        {
            SetActiveTab((PaletteTab)BuilderPaletteTab.Decals);
        }
        _canvas.Controller.DevFocusCell(new Vector2(0, 21), 1.2f);
        RefreshAll();
        DevAddTextDecal("ARES ONE");
    }

    /// <summary>
    /// Returns the canvas controller's decal pick map for the given card layout.
    /// </summary>
    public string DevDecalPickMap(int index, int cols, int rows, bool touch)
    {
        return _canvas.Controller.DevDecalPickMap(index, cols, rows, touch);
    }

    /// <summary>
    /// One step of the mirrored-decal review: a mirrored flag that is then edited, a text decal
    /// placed in mirror mode, dragging it, or flipping its twin and re-rasterizing the source text.
    /// </summary>
    public void DevMirrorTwinStep(string step)
    {
        // "text-drag" and "text-sameway" act on the current selection, so they expect "text" to
        // have run just before them. An unknown step does nothing.
        switch (step)
        {
            case "flag":
                DevBuildPaintFixtureRocket(0, 0);
                DevPlaceMirroredDecal("United States", 2, 13);
                Decal? flag = SelectedDecal();
                if (flag == null)
                {
                    return;
                }
                // Each edit is applied after a mirrored placement to see how the twin follows.
                SetSelectedDecalTint(0xffff8040u);
                ResizeSelectedDecal(flag.GridX, flag.GridY, flag.WidthCells + 1, flag.HeightCells + 1);
                SetSelectedDecalFreeAngle(SharedRocketAnswerSeconds);
                SetSelectedDecalCornerOffsets([0d, 0d, 1d, 1d, 0d, 0d, 0d, 0d]);
                FlipSelected();
                RefreshAll();
                break;

            case "text":
                DevBuildPaintFixtureRocket(0, 0);
                SetMirrorMode(true);
                // This keeps the button's pressed state in step with mirror mode.
                if (_mirrorFab != null)
                {
                    _mirrorFab.ButtonPressed = true;
                }
                _canvas.Controller.DevFocusCell(new Vector2(4, 16), 1f);
                RefreshAll();
                DevAddTextDecal("ARES");
                break;

            case "text-drag":
                DevDragSelectedDecal(2);
                break;

            case "text-sameway":
                Decal? source = SelectedDecal();
                if (source == null)
                {
                    return;
                }
                Decal? twin = DecalMirrorTwin.Find(source, _blueprint.Decals, MirrorPlacementAxisX);
                if (twin == null)
                {
                    GD.PushWarning("DevMirrorTwinStep: no twin");
                    return;
                }
                // Mirror mode is off during the flip so that the twin alone is flipped. The mode
                // and the source selection are then restored before the source text is
                // re-rasterized.
                SetMirrorMode(false);
                SelectDecal(twin.InstanceId);
                FlipSelected();
                SetMirrorMode(true);
                SelectDecal(source.InstanceId);
                // The source id is captured before the async call, so the new raster lands on the
                // source even if the selection changes first. A null image, or a controller no
                // longer in the tree, leaves everything as it was.
                DecalAuthoring.RasterizeTextAsync(_host, "ARES TWO", true, image =>
                {
                    if (image == null || !IsInsideTree())
                    {
                        return;
                    }
                    ApplyTextDecalRaster(source.InstanceId, "ARES TWO", 0xffefd76cu, true, false, image);
                    RefreshAll();
                });
                break;
        }
    }

    /// <summary>
    /// Two stacked tanks under one tiled decal at half texture scale, for reviewing the seam
    /// between them.
    /// </summary>
    public void DevShowDecalTextureScaleSeamPreview()
    {
        PartDef? tank = PartCatalog.AtSize("fuel_tank", 2.4d, 2.4d);
        DecalAsset? pattern = DecalImageRegistry.ById("heatshield_hex");
        if (tank == null || pattern == null)
        {
            return;
        }
        long w = WidthCells(tank);
        long h = HeightCells(tank);
        string[] bodyIds = ["lower", "upper"];
        _blueprint = new GridBlueprint
        {
            Name = "Repeated Decal Seam",
            Parts =
            [
                new GridPart { InstanceId = "lower", CatalogId = tank.Id, WidthMetres = tank.Width, HeightMetres = tank.Height, GridX = -w / 2, GridY = -h },
                new GridPart { InstanceId = "upper", CatalogId = tank.Id, WidthMetres = tank.Width, HeightMetres = tank.Height, GridX = -w / 2, GridY = 0 }
            ],
            Decals = [new Decal { InstanceId = "tiles", AssetId = pattern.Id, GridX = -w / 2, GridY = -h,
                WidthCells = w, HeightCells = h * 2, TintArgb = 0xff454b55u, TextureScale = 0.5d,
                TargetPartInstanceIds = bodyIds, AnchorPartInstanceId = "lower" }]
        };
        _instanceCounter = 2;
        _decalCounter = 1;
        SelectDecal("tiles");
        SelectDecalCategory(2);
        SetActiveTab((PaletteTab)BuilderPaletteTab.Decals);
        _canvas.DevSetZoom(0.5f);
        RefreshAll();
        _canvas.QueueRedraw();
    }

    /// <summary>
    /// Saves the baked blueprint under the given name.
    /// </summary>
    public void DevSaveBlueprintAs(string name)
    {
        // The baked form is what gets saved, under the given name.
        GridBlueprint saved = BakedBlueprint(true);
        new BlueprintStore().Save(saved.With(name: name));
    }

    /// <summary>
    /// Seeds draw strokes and commits them as a decal.
    /// </summary>
    public void DevAddDrawDecal()
    {
        DevSeedDrawStrokes();
        CommitDrawDecal();
    }

    /// <summary>
    /// The returned count lets the harness see whether the paste added a decal.
    /// </summary>
    public int DevCopyPasteSelectedDecal()
    {
        CopySelection();
        PasteSelection();
        return _blueprint.Decals.Count;
    }

    /// <summary>
    /// The decal selection is cleared so the delete acts only on parts. The primary part selection
    /// is the first part, or null on an empty blueprint. The returned decal count shows what
    /// remains after every part is deleted.
    /// </summary>
    public int DevSelectAllAndDelete()
    {
        _selectedDecalInstanceId = null;
        _selectedInstanceIds.Clear();
        foreach (GridPart part in _blueprint.Parts)
        {
            _selectedInstanceIds.Add(part.InstanceId);
        }
        _selectedInstanceId = _blueprint.Parts.Count > 0 ? _blueprint.Parts[0].InstanceId : null;
        DeleteSelected();
        return _blueprint.Decals.Count;
    }

    /// <summary>
    /// Seeds draw strokes in the draw category, then switches to shapes — the strokes must
    /// survive the switch.
    /// </summary>
    public void DevDrawThenSwitchToShapes()
    {
        // Category 3 is draw and 2 is shapes, matching the mapping used in DevShowDecalInfo.
        SelectDecalCategory(3);
        SetActiveTab((PaletteTab)BuilderPaletteTab.Decals);
        DevSeedDrawStrokes();
        SelectDecalCategory(2);
        RebuildPalette();
    }

    /// <summary>
    /// Paints two strokes from code: a zig-zag with a thin brush and a single dab with a wider one.
    /// </summary>
    private void DevSeedDrawStrokes()
    {
        BuilderPaintLayer layer = PaintLayer;
        layer.Tools.Tool = PaintTool.Brush;
        layer.Tools.SelectBrush("hard_round");
        layer.Tools.SetBrushSize(0.6d);
        layer.Tools.Color = 0xffd8483cu;
        // The session is prepared after the tool, brush, size and colour are set and before the
        // first pointer event.
        PreparePaintSession();
        // The third argument rises through the stroke: 0 at down, step multiples during the moves,
        // 400 at up, then 500 and 520 for the second stroke.
        layer.PointerDown(new Godot.Vector2(1f, 13f), 1d, 0d, 24d);
        for (int step = 1; step <= 12; step++)
        {
            // This draws a zig-zag. x advances 0.5 per step from 1 to 7, and y is 15.5 on odd
            // steps and 13 on even ones. Step 12 ends at (7, 13), matching the PointerUp position.
            layer.PointerMove(new Godot.Vector2(1f + step * 0.5f, 13f + (step % 2 == 0 ? 0f : 2.5f)),
                1d, step * RevealFoundTryLimit);
        }
        layer.PointerUp(new Godot.Vector2(7f, 13f), 1d, 400d);
        layer.Tools.SetBrushSize(ReferenceImageScaleStep);
        layer.Tools.Color = 0xff40ccecu;
        // Down and up at the same point with no move in between give a single dab.
        layer.PointerDown(new Godot.Vector2(4f, 20f), 1d, 500d, 24d);
        layer.PointerUp(new Godot.Vector2(4f, 20f), 1d, 520d);
        _canvas.QueueRedraw();
    }

    /// <summary>
    /// Opens the decal detail for the first registry entry whose id starts with
    /// <paramref name="idPrefix"/>.
    /// </summary>
    public void DevShowDecalInfo(string idPrefix)
    {
        // The comparison is ordinal and ignores case. The first match in registry order wins.
        foreach (DecalAsset candidate in DecalImageRegistry.All)
        {
            if (candidate.Id.StartsWith(idPrefix, StringComparison.OrdinalIgnoreCase))
            {
                // Flags map to category 1 and shapes to 2; every other category falls back to 0.
                SelectDecalCategory(candidate.Category == "flag" ? 1
                    : candidate.Category == "shapes" ? 2 : 0);
                SetActiveTab((PaletteTab)BuilderPaletteTab.Decals);
                DecalAsset asset = candidate;
                // The call is deferred so the detail opens after the category and tab switch above
                // have been applied. It is centred in the viewport.
                Callable.From(() => ShowDecalInfo(asset, GetViewportRect().Size * 0.5f)).CallDeferred();
                return;
            }
        }
        GD.PushWarning($"DevShowDecalInfo: no decal matching '{idPrefix}'");
    }

    /// <summary>
    /// Opens the part detail for one catalogue id.
    /// </summary>
    public void DevShowPartInfo(string catalogId)
    {
        PartDef? part = PartCatalog.TryById(catalogId);
        if (part == null)
        {
            GD.PushWarning($"DevShowPartInfo: unknown part '{catalogId}'");
            return;
        }
        ShowPartInfo(part, GetViewportRect().Size * 0.5f);
    }

    /// <summary>
    /// Puts one part alone on the pad with its palette tab open. Zoom is fixed so the harnesses
    /// cannot race a layout pass.
    /// </summary>
    public void DevPreviewPart(string catalogId)
    {
        PartDef? part = PartCatalog.TryById(catalogId);
        if (part == null)
        {
            GD.PushWarning($"DevPreviewPart: unknown part '{catalogId}'");
            return;
        }
        _blueprint = new GridBlueprint { Name = "Part Preview", Parts = [] };
        _instanceCounter = 1;
        TryPlaceCatalogCenteredAt(catalogId, Vec2D.Zero, null);
        SetActiveTab(TabOf(part));
        _canvas.DevSetZoom(1.6f);
        // The selection is cleared so the preview shows the part unselected.
        ClearSelection();
        _canvas.QueueRedraw();
    }

    /// <summary>
    /// An RCS module over a tank, with a registry decal centred on the origin at its default size
    /// and rotation, for reviewing how decals layer with RCS modules.
    /// </summary>
    public void DevShowRcsDecalLayerPreview()
    {
        PartDef? tank = PartCatalog.AtSize("fuel_tank", 2.4d, 9.6d);
        DecalAsset? flag = DecalImageRegistry.ById("SOLVENAR");
        if (tank == null || flag == null)
        {
            GD.PushWarning("RCS/decal fixture assets are unavailable");
            return;
        }
        long w = WidthCells(tank);
        long h = HeightCells(tank);
        // An odd DefaultRotation swaps the displayed width and height. Centring uses this
        // displayed size, while the decal still stores the unrotated defaults. For example, a
        // default of 8x3 at rotation 1 shows as 3x8, giving GridX -1 and GridY -4; integer
        // division truncates toward zero.
        int displayedW = (flag.DefaultRotation & 1) == 1 ? flag.DefaultHeightCells : flag.DefaultWidthCells;
        int displayedH = (flag.DefaultRotation & 1) == 1 ? flag.DefaultWidthCells : flag.DefaultHeightCells;
        _blueprint = new GridBlueprint
        {
            Name = "RCS Decal Layer",
            Parts =
            [
                new GridPart { InstanceId = "rcs", CatalogId = "rcs_4_4", GridX = -2, GridY = -2, WidthMetres = 0.8d, HeightMetres = 0.8d },
                new GridPart { InstanceId = "tank", CatalogId = tank.Id, WidthMetres = tank.Width, HeightMetres = tank.Height, GridX = -w / 2, GridY = -h / 2 }
            ],
            Decals = [new Decal { InstanceId = "decal", AssetId = flag.Id, GridX = -displayedW / 2,
                GridY = -displayedH / 2, WidthCells = flag.DefaultWidthCells,
                HeightCells = flag.DefaultHeightCells, Rotation = flag.DefaultRotation }]
        };
        _instanceCounter = 2;
        _decalCounter = 1;
        SetActiveTab((PaletteTab)BuilderPaletteTab.Decals);
        _canvas.DevSetZoom(1.25f);
        SelectDecal("decal");
        RefreshAll();
        _canvas.QueueRedraw();
    }

    /// <summary>
    /// A warped square decal on a tank, selected, with distort mode on.
    /// </summary>
    public void DevShowDecalWarpGizmo() => DevShowDecalWarpGizmo(true);

    /// <summary>
    /// As above, with the distort mode chosen by the harness.
    /// </summary>
    public void DevShowDecalWarpGizmo(bool distortMode)
    {
        PartDef? tank = PartCatalog.AtSize("fuel_tank", 2.4d, 9.6d);
        DecalAsset? square = DecalImageRegistry.ById("square");
        if (tank == null || square == null)
        {
            GD.PushWarning("Decal warp fixture assets are unavailable");
            return;
        }
        long tankW = WidthCells(tank);
        long tankH = HeightCells(tank);
        _blueprint = new GridBlueprint
        {
            Name = "Decal Warp",
            Parts =
            [
                new GridPart { InstanceId = "tank", CatalogId = tank.Id, WidthMetres = tank.Width, HeightMetres = tank.Height, GridX = -tankW / 2, GridY = -tankH / 2 }
            ],
            Decals =
            [
                new Decal { InstanceId = "warped", AssetId = "square", GridX = -3, GridY = -3,
                    WidthCells = 6, HeightCells = 6, TintArgb = 0xffe07e2au,
                    CornerOffsets = [0d, 0d, 4.5d, 0d, 4.5d, 0d, 0d, 0d] }
            ]
        };
        _instanceCounter = 1;
        _decalCounter = 1;
        SetActiveTab((PaletteTab)BuilderPaletteTab.Decals);
        _canvas.DevSetZoom(1.4f);
        SelectDecal("warped");
        // The distort flag is set directly, so the fab visibility is refreshed to match it.
        _decalDistortMode = distortMode;
        RefreshFabVisibility();
        _canvas.QueueRedraw();
    }

    /// <summary>
    /// Probes the resize handles on the warped fixture decal, on the same decal rotated by -28°,
    /// and on a rotated decal with its warp cleared as a control. Purely diagnostic, never run
    /// unless asked.
    /// </summary>
    public void DevProbeWarpedDecalResize()
    {
        // Each probe rebuilds the fixture first, so a rotation or warp from the previous probe
        // does not carry over.
        DevShowDecalWarpGizmo(distortMode: false);
        _canvas.DevProbeWarpedResizeNoMove();
        DevShowDecalWarpGizmo(distortMode: false);
        SetSelectedDecalFreeAngle(-28.0);
        GD.Print("-- rotated (-28 deg) --");
        _canvas.DevProbeWarpedResizeNoMove();
        // Control: same shape and angle with the warp cleared.
        DevShowDecalWarpGizmo(distortMode: false);
        // The warp is cleared before the rotation, so the control differs from the rotated case
        // only in the warp.
        SetSelectedDecalCornerOffsets(new double[8]);
        SetSelectedDecalFreeAngle(-28.0);
        GD.Print("-- rotated, NOT warped (control) --");
        _canvas.DevProbeWarpedResizeNoMove();
    }
}
