using System;
using System.Collections.Generic;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Core.Rocket.Decal.Paint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Engine;
using GarleZa.Engine.Audio;
using Godot;
using static GarleZa.Loc;
using Decal = GarleZa.Core.Rocket.Decal.Decal;

namespace GarleZa.UI;

internal sealed partial class BuilderController
{
    private bool HandlePaintShortcut(Key key)
    {
        var tools = PaintTools;
        switch (key)
        {
            case Key.B: SetPaintTool(PaintTool.Brush); return true;
            case Key.E: SetPaintTool(PaintTool.Eraser); return true;
            case Key.G: SetPaintTool(PaintTool.Fill); return true;
            case Key.R: SetPaintTool(PaintTool.Rectangle); return true;
            case Key.L: SetPaintTool(PaintTool.Line); return true;
            case Key.O: SetPaintTool(PaintTool.Ellipse); return true;
            case Key.P: SetPaintTool(PaintTool.Curve); return true;
            case Key.I: SetPaintTool(PaintTool.Eyedropper); return true;
            case Key.X: SwapPaintColors(); return true;
            // Brush size nudges only mark the prefs dirty. The colour picker and closing the
            // studio flush them.
            case Key.Bracketleft: tools.NudgeBrushSize(-1); SyncDrawToolbar(); MarkPaintPrefsDirty(); _canvas?.QueueRedraw(); return true;
            case Key.Bracketright: tools.NudgeBrushSize(1); SyncDrawToolbar(); MarkPaintPrefsDirty(); _canvas?.QueueRedraw(); return true;
            case Key.Enter:
            case Key.KpEnter:
                // Enter applies a curve once it has two or more anchors. Otherwise it ends the
                // whole session.
                if (tools.Tool == PaintTool.Curve && _paint.PenPath.Count >= 2)
                    _paint.ApplyCurve();
                else
                    FinishDrawSession();
                return true;
            case Key.Backspace:
                if (tools.Tool == PaintTool.Curve && _paint.HasCurve)
                {
                    _paint.RemoveLastAnchor();
                    return true;
                }
                // With no anchor to remove the key is reported unhandled, so other handlers still
                // see it.
                return false;
            default: return false;
        }
    }

    private void OpenPaintColorPicker()
    {
        var tools = PaintTools;
        BuilderColorPicker.Open(_host, T("Paint color"), tools.Color, allowClear: false,
            onPicked: argb =>
            {
                // A null colour leaves the colour and the recents unchanged.
                if (argb == null) return;
                tools.Color = argb.Value;
                tools.CommitColorToRecents();
                _paint.RefreshCurvePreview();   // live curve takes the edited colour
                FlushPaintPrefs();              // the colour should outlive the session
                SyncDrawToolbar();
                _canvas?.QueueRedraw();
            },
            allowOpacity: false,
            onEyedropper: ArmEyedropper);
    }

    // ====== Brush studio ======

    /// <summary>
    /// Controls that only steer the brush, all in one popup.
    /// </summary>
    private void ToggleBrushStudioPopup()
    {
        if (_brushStudioPopup != null)
        {
            CloseBrushStudioPopup();
            return;
        }
        OpenBrushStudioPopup();
    }

    private void OpenBrushStudioPopup()
    {
        CloseBrushStudioPopup();
        // Only one of the two popups is open at a time.
        CloseDecalSettingsPopup();

        int width = AppTheme.IsMobile
            ? (AppTheme.IsPortrait ? 320 : 300)
            : 380;
        var popup = OpenPartInspector(T("BRUSH STUDIO"), width);
        _brushStudioRoot = popup.Content;
        _brushStudioPopup = popup;
        popup.Closing += () =>
        {
            // The guard stops an old popup's Closing from clearing the fields of a newer popup
            // that replaced it.
            if (ReferenceEquals(_brushStudioPopup, popup))
            {
                _brushStudioPopup = null;
                _brushStudioRoot = null;
                FlushPaintPrefs();   // closing is a natural save point
                if (IsDecalDrawModeActive)
                    RebuildPalette();   // clear the brush button's active outline
            }
            popup.Hide();
        };

        BrushStudio.Build(popup.Content, _host, PaintTools,
            onChanged: OnBrushStudioChanged,
            rebuild: RebuildBrushStudioPopup,
            toast: PaintToast,
            PaintLayer.PixelsPerCell,
            SetPaintResolution);
        if (IsDecalDrawModeActive)
            RebuildPalette();
    }

    private void CloseBrushStudioPopup()
    {
        _brushStudioPopup?.Close();
        _brushStudioPopup = null;
        _brushStudioRoot = null;
    }

    private void RebuildBrushStudioPopup()
    {
        if (_brushStudioRoot == null) return;
        foreach (var child in _brushStudioRoot.GetChildren())
        {
            // Each child is detached before QueueFree, because the free is deferred and the
            // rebuilt controls would otherwise sit beside the old ones until then.
            _brushStudioRoot.RemoveChild(child);
            child.QueueFree();
        }
        BrushStudio.Build(_brushStudioRoot, _host, PaintTools,
            onChanged: OnBrushStudioChanged,
            rebuild: RebuildBrushStudioPopup,
            toast: PaintToast,
            PaintLayer.PixelsPerCell,
            SetPaintResolution);
        SyncDrawToolbar();
    }

    /// <summary>Changes the canvas resolution and keeps it as the preferred one.</summary>
    private void SetPaintResolution(int pixelsPerCell)
    {
        var layer = PaintLayer;
        layer.SetResolution(pixelsPerCell);
        // The value the layer ended up with is stored, not the requested one.
        layer.Tools.Prefs.CanvasPixelsPerCell = layer.PixelsPerCell;
        MarkPaintPrefsDirty();
        _canvas?.QueueRedraw();
    }

    private void OnBrushStudioChanged()
    {
        MarkPaintPrefsDirty();
        SyncDrawToolbar();
        _paint?.RefreshCurvePreview();   // a changed texture shows on the live curve
        _canvas?.QueueRedraw();
    }

    /// <summary>Small message card, for the studio's failures.</summary>
    private void PaintToast(string message)
    {
        var card = UiModal.Open(_host, T("Drawing"), LayerSettingsCardWidth);
        card.Content.AddChild(UiKit.BodyLabel(message));
        card.AddAction(T("OK"), card.Close, primary: true);
    }

    /// <summary>
    /// Deposits the session as a decal over the painted area, with the drawing as its
    /// <see cref="Decal.CustomPngBase64"/>. A new drawing takes <see cref="DrawDecalAssetId"/>;
    /// a reopened one keeps its own settings.
    /// <para>
    /// Returns false when something is painted that could not be committed. The caller must
    /// then stay in the session, so the drawing is not lost.
    /// </para>
    /// </summary>
    private bool CommitDrawDecal()
    {
        var p = _paint;
        if (p == null) return true;
        // A locked import blocks the commit even when nothing is painted, as long as a reopened
        // drawing is lifted, so the lifted decal is not dropped.
        if (HasLockedImports && (p.HasContent || p.HasCurve || _editingDrawTemplate != null))
        {
            RejectLockedImportEdit();
            return false;
        }

        // Order matters: the gesture is cancelled and the curve applied before HasContent is read,
        // so a curve with nothing else painted still counts as content.
        if (p.IsGestureActive) p.CancelGesture();         // half a stroke is not committed
        if (p.HasCurve) p.ApplyCurve();                   // the tool is done with it
        if (!p.HasContent)
        {
            _editingDrawTemplate = null;
            _editStartBlueprint = null;
            p.ClearCurve();
            return true;                                  // nothing painted is nothing made
        }
        // A failed flatten returns false, so the caller keeps the session and the drawing.
        if (!p.TryFlatten(out var flat, out var area, out long gx, out long gy, out int wc, out int hc))
            return false;

        var commit = new PaintCommit { Area = area, MaxEdge = 2048 };
        var reopened = _editingDrawTemplate;
        Decal d;
        if (reopened != null)
        {
            // The flatten covers whole cells starting at gx, gy, so the sub-cell offset and free
            // size of the old placement no longer apply.
            d = new Decal(reopened)
            {
                InstanceId = "d" + _decalCounter++,
                GridX = gx,
                GridY = gy,
                WidthCells = wc,
                HeightCells = hc,
                SubX = 0,
                SubY = 0,
                FreeW = null,
                FreeH = null
            };
            // Keep an explicit target binding when one came with it.
            if (reopened.TargetPartInstanceIds == null)
                d = CapturePlacementTargets(d);
        }
        else
        {
            d = new Decal
            {
                InstanceId = "d" + _decalCounter++,
                AssetId = DrawDecalAssetId,
                SurfaceShading = true,
                GridX = gx,
                GridY = gy,
                WidthCells = wc,
                HeightCells = hc
            };
            d = CapturePlacementTargets(d);
        }

        // Bound to parts: only the pixels over those parts' surface are kept, and the decal
        // shrinks to the cells they reach.
        if (d.TargetPartInstanceIds is { Count: > 0 })
        {
            // The probe carries the finished art before Coverage or Crop is set. Only Area and
            // MaxEdge are in the commit here.
            var flatForMask = PaintedDecalArt.Finish(flat, commit);
            var probe = new Decal(d)
            {
                CustomPngBase64 = DecalAuthoring.PngBase64(Image.CreateFromData(
                    flatForMask.Width, flatForMask.Height, false, Image.Format.Rgba8, flatForMask.Rgba))
            };
            var onSurface = TrimDrawnDecalToVisible(probe, flat);
            // None of the drawing lands on a part, so it would not show. Saying so beats
            // quietly committing that.
            if (onSurface == null)
            {
                PaintToast(T("None of the drawing is on a part, so it would not show. Draw over the rocket, or discard it."));
                return false;
            }
            var (maskOnly, vis, trimmedGx, trimmedGy, trimmedW, trimmedH) = onSurface.Value;
            commit = commit with { Coverage = maskOnly, Crop = vis };
            d = new Decal(d) { GridX = trimmedGx, GridY = trimmedGy, WidthCells = trimmedW, HeightCells = trimmedH };
        }

        // At this point commit carries the coverage mask and crop when the decal is bound to
        // parts, and only Area and MaxEdge when it is not.
        d = new Decal(d) { CustomPngBase64 = DrawingArtwork(p, commit, flat) };

        // The undo step is pushed before the blueprint changes, so undo gives back the state
        // before this commit.
        PushUndo();
        var list = new List<Decal>(_blueprint.Decals);
        if (reopened != null && _editStartIndex >= 0)
        {
            // Back where it was, so stacked decals come out the way they went in.
            list.Insert(Math.Clamp(_editStartIndex, 0, list.Count), d);
        }
        else
        {
            list.Add(d);
        }
        _blueprint = _blueprint.With(decals: list);
        _editingDrawTemplate = null;
        _editStartBlueprint = null;
        // The layer is cleared only after the decal is in the blueprint.
        p.Clear();                                        // this drawing stays
        SelectDecal(d.InstanceId);                        // the page is what shows the result
        UiAudio.Instance?.PlayClack();
        FlushPaintPrefs();
        return true;
    }

    /// <summary>
    /// What to keep for a committed drawing, of the fewest bytes. The same flatten gets
    /// put away twice, once as a PNG and once as a recipe to rebuild it. Whichever is less
    /// is kept, because this is what a saved rocket carries, for every copy made of it.
    /// </summary>
    private static string DrawingArtwork(BuilderPaintLayer layer, PaintCommit commit, FlatImage flat)
    {
        var map = PaintedDecalArt.Finish(flat, commit);
        string pngBase64 = DecalAuthoring.PngBase64(Image.CreateFromData(
            map.Width, map.Height, false, Image.Format.Rgba8, map.Rgba));

        var recipe = layer.BuildRecipe(commit);
        if (recipe == null) return pngBase64;
        string recipeBase64 = PaintRecipeCodec.EncodeBase64(recipe);
        // On a tie the PNG is kept, because it needs no cached flatten to show.
        if (recipeBase64.Length >= pngBase64.Length) return pngBase64;

        // The flatten is remembered under the recipe, so showing it needs no rebuild.
        PaintedDecalArt.Remember(recipeBase64, map);
        return recipeBase64;
    }

    /// <summary>
    /// Works out which of the drawing's pixels land on the rocket's actual surface, by baking
    /// the decal onto the parts and rasterising their geometry, and the whole cells those
    /// pixels reach. Null when none of it is on a part.
    /// </summary>
    private (byte[] Coverage, PixelRect Crop, long Gx, long Gy, int W, int H)? TrimDrawnDecalToVisible(
        Decal decal, FlatImage image)
    {
        // Only this decal is baked, so every part slice found below belongs to the drawing.
        var baked = DecalBake.BakeDecalsToParts(new GridBlueprint
        {
            Name = _blueprint.Name,
            Parts = _blueprint.Parts,
            Frames = _blueprint.Frames,
            DockBonds = _blueprint.DockBonds,
            Decals = new[] { decal }
        });
        // Each part's own taper, so the mask is tested against the part that is actually there.
        var tapers = TankTaperResolver.Resolve(_blueprint);
        var fairingTapers = FairingVisualTaperResolver.Resolve(_blueprint);

        int pw = image.Width, ph = image.Height;
        if (pw <= 0 || ph <= 0) return null;

        var coverage = new byte[pw * ph];
        var uvs = new List<float>();
        bool any = false;
        foreach (var p in baked.Parts)
        {
            if (p.Decals.Count == 0) continue;
            var def = PartCatalog.Resolve(p);
            if (def == null) continue;

            double effW = p.Precise ? PartOrientation.EffectiveMetres(def, p).Item1 : (p.WidthMetres ?? def.Width);
            double effH = p.Precise ? PartOrientation.EffectiveMetres(def, p).Item2 : (p.HeightMetres ?? def.Height);
            tapers.TryGetValue(p.InstanceId, out var taper);
            // For fairings the fairing's own visual taper takes the place of the tank taper.
            if (def.Category == PartCategory.Fairing)
                fairingTapers.TryGetValue(p.InstanceId, out taper);
            var part = new DecalPartScope { p = p, def = def, effW = effW, effH = effH, taper = taper, owner = this };

            foreach (var slice in p.Decals)
            {
                // While capturing, the clipped path records the slice's meshes instead of drawing them.
                foreach (var captured in DecalDraw.CaptureGeometry(new DecalSliceScope { slice = slice, part = part }.Draw))
                {
                    // A mesh with fewer than three indices has no triangle to rasterise.
                    if (captured.Indices.Length < 3) continue;
                    // The list is reused across meshes. The span from AsSpan points at its backing
                    // array, so the list must not grow while the span is in use.
                    uvs.Clear();
                    foreach (var uv in captured.Uvs) { uvs.Add(uv.X); uvs.Add(uv.Y); }
                    DecalCoverage.RasterizeTriangles(coverage, pw, ph,
                        System.Runtime.InteropServices.CollectionsMarshal.AsSpan(uvs),
                        captured.Indices);
                    any = true;
                }
            }
        }
        if (!any) return null;

        // Trim works on a copy, so the pixels of image are left as they are for the artwork made
        // after this.
        var vis0 = DecalCoverage.Trim((byte[])image.Rgba.Clone(), pw, ph, coverage);
        if (vis0 == null) return null;
        // The whole cells the kept pixels reach, at the resolution the rocket is made at.
        int cols = (int)Math.Clamp(decal.WidthCells, 1, int.MaxValue);
        int rows = (int)Math.Clamp(decal.HeightCells, 1, int.MaxValue);
        double cellX = (double)pw / cols, cellY = (double)ph / rows;
        // Example: 256 px over 4 columns gives cellX 64. Kept pixels at x 70, width 60 give ccLeft
        // floor(70/64) = 1 and ccRight ceil(130/64) = 3, so the crop is px 64 to 192 and two cells
        // wide.
        int ccLeft = Math.Clamp((int)Math.Floor(vis0.Value.Item1 / cellX), 0, cols - 1);
        // The clamp keeps at least one cell, even for a zero-width kept rectangle.
        int ccRight = Math.Clamp((int)Math.Ceiling((vis0.Value.Item1 + vis0.Value.Item3) / cellX), ccLeft + 1, cols);
        int ccTop = Math.Clamp((int)Math.Floor(vis0.Value.Item2 / cellY), 0, rows - 1);
        int ccBottom = Math.Clamp((int)Math.Ceiling((vis0.Value.Item2 + vis0.Value.Item4) / cellY), ccTop + 1, rows);
        int px0 = (int)Math.Round(ccLeft * cellX);
        int px1 = Math.Min(pw, (int)Math.Round(ccRight * cellX));
        int py0 = (int)Math.Round(ccTop * cellY);
        int py1 = Math.Min(ph, (int)Math.Round(ccBottom * cellY));
        if (px1 <= px0 || py1 <= py0) return null;

        // Pixel rows run top-down and grid Y runs the other way. ccBottom = 1 of 4 rows gives Gy =
        // GridY + 3.
        return (coverage,
            new PixelRect(px0, py0, px1 - px0, py1 - py0),
            decal.GridX + ccLeft,
            decal.GridY + rows - ccBottom,
            ccRight - ccLeft,
            ccBottom - ccTop);
    }

    /// <summary>
    /// A drawing the editor knows how to open: plain artwork in a box no bigger than what the
    /// tool draws on, not turned, warped or cut from part of its image.
    /// </summary>
    private static bool CanEditDrawing(Decal d)
    {
        return d.CustomPngBase64 != null
            && d.WidthCells <= MaxEditableDrawingCells
            && d.HeightCells <= MaxEditableDrawingCells
            && d.Text == null
            && d.Rotation == 0
            && Math.Abs(d.FreeAngleDeg) < 1e-9
            && !d.Warped
            && d.SrcU0 == 0 && d.SrcV0 == 0
            && d.SrcU1 == 1 && d.SrcV1 == 1;
    }

    /// <summary>
    /// Lifts the selected drawing off the rocket and back onto the paint layer, so it can be
    /// painted on again. Its place in the stack is remembered for the commit.
    /// </summary>
    private void EditSelectedDrawDecal()
    {
        if (HasLockedImports)
        {
            RejectLockedImportEdit();
            return;
        }
        var decal = SelectedDecal();
        if (decal == null || !CanEditDrawing(decal)) return;
        // The artwork is opened before any state changes, so a failure leaves the blueprint and
        // the selection untouched.
        if (!TryOpenDrawing(decal.CustomPngBase64, out var raster, out var recipe, out var png))
            return;

        CommitPendingDrawStrokes();
        SetActiveTab(BuilderPaletteTab.Decals);
        SelectDecalCategory(3);
        // Undo is pushed before the decal is lifted, so undo puts it back on the rocket.
        PushUndo();
        _editStartBlueprint = _blueprint;
        var kept = new List<Decal>(_blueprint.Decals.Count);
        // The index stays -1 if the decal is not found, and the commit then appends the decal
        // instead.
        _editStartIndex = -1;
        for (int i = 0; i < _blueprint.Decals.Count; i++)
        {
            var other = _blueprint.Decals[i];
            if (other.InstanceId == decal.InstanceId)
                _editStartIndex = i;
            else
                kept.Add(other);
        }
        _blueprint = _blueprint.With(decals: kept);
        _editLiftedBlueprint = _blueprint;
        ClearSelection();
        _editingDrawTemplate = decal;

        var layer = PaintLayer;
        layer.Tools.Tool = PaintTool.Brush;
        layer.LoadDrawing(raster, decal.GridX, decal.GridY, (int)decal.WidthCells, (int)decal.HeightCells, recipe, png);
        RebuildPalette();
        RefreshAll();
        _canvas?.QueueRedraw();
    }

    /// <summary>
    /// Reads a drawing's artwork back into pixels to paint on: a recipe through the flatten
    /// already made for it, a PNG from its bytes. False when it cannot be opened.
    /// </summary>
    private bool TryOpenDrawing(string artwork, out FlatImage raster, out PaintRecipe recipe, out byte[] png)
    {
        raster = null;
        recipe = null;
        png = null;

        // A recipe opens only through the flatten already cached for it. Nothing is rebuilt here.
        if (PaintedDecalArt.IsRecipe(artwork))
        {
            recipe = PaintRecipeCodec.TryDecodeBase64(artwork);
            // A recipe that does not decode never reaches TryGet, and reads as failed.
            var state = PaintedArtState.Failed;
            var pixels = recipe == null ? null : PaintedDecalArt.TryGet(artwork, out state);
            if (pixels == null)
            {
                // A pending flatten gets its own message, since trying again later can work.
                PaintToast(state == PaintedArtState.Pending
                    ? T("This drawing is still loading. Try again in a moment.")
                    : T("This drawing could not be opened."));
                return false;
            }
            raster = pixels;    // the flatten the app shows
            return true;
        }

        byte[] bytes;
        try
        {
            bytes = Convert.FromBase64String(artwork);
        }
        catch (FormatException)
        {
            // Artwork that is not valid base64 fails quietly, with no toast.
            return false;
        }
        if (!DecalPngHeader.Allows(bytes)) return false;

        int windowW;
        int windowH;
        // The direct decoder is tried first. Only this path hands the PNG bytes on to the layer.
        var direct = PngRgba.TryDecode(bytes, out windowW, out windowH);
        if (direct != null)
        {
            raster = new FlatImage(direct, windowW, windowH, 1.0);
            png = bytes;
            return true;
        }

        using var img = new Image();
        if (img.LoadPngFromBuffer(bytes) != Error.Ok)
            return false;
        // Converted so the data is always four bytes per pixel, the layout FlatImage is given.
        if (img.GetFormat() != Image.Format.Rgba8)
            img.Convert(Image.Format.Rgba8);
        int imgW = img.GetWidth();
        int imgH = img.GetHeight();
        var pixelData = img.GetData();
        raster = new FlatImage(pixelData, imgW, imgH, 1.0);
        return true;
    }

    // ====== Selection ======

    public void SelectAllDecals()
    {
        if (_blueprint.Decals.Count == 0) return;
        ClearSelection();
        foreach (var d in _blueprint.Decals)
        {
            if (IsSectionDecal(d) || IsDecalHidden(d)) continue;   // section is not a free decal
            _selectedDecalInstanceIds.Add(d.InstanceId);
            // The first decal kept becomes the primary selection.
            _selectedDecalInstanceId ??= d.InstanceId;
        }
        // When every decal is a section decal or hidden, the selection stays cleared and the UI is
        // not refreshed.
        if (_selectedDecalInstanceId == null) return;
        _decalDistortMode = false;
        RefreshSelectionUi();
        _canvas.QueueRedraw();
    }

    // Select all: the decals on the decal tab or while decals are selected, otherwise every part.
    private void SelectAllForShortcut()
    {
        if (_activeTab == BuilderPaletteTab.Decals || _selectedDecalInstanceIds.Count > 0)
        {
            SelectAllDecals();
            return;
        }
        SelectAllParts();
    }

    private void SelectAllParts()
    {
        var ids = new List<string>(_blueprint.Parts.Count);
        foreach (var p in _blueprint.Parts)
            if (!IsPartHidden(p)) ids.Add(p.InstanceId);
        SelectMany(ids);
    }

    /// <summary>Free decals overlapping the dragged rectangle, in grid cells.</summary>
    public bool SelectDecalsTouchingCells(double minX, double minY, double maxX, double maxY,
        BuilderLassoMode mode = BuilderLassoMode.Replace)
    {
        var ids = new List<string>();
        foreach (var d in _blueprint.Decals)
        {
            if (IsSectionDecal(d) || IsDecalHidden(d)) continue;
            double x0 = d.GridX + d.SubX, y0 = d.GridY + d.SubY;
            double x1 = x0 + d.GridEffW, y1 = y0 + d.GridEffH;
            // The overlap is strict, so a decal whose edge only touches the rectangle is not
            // selected.
            if (x1 <= minX || x0 >= maxX || y1 <= minY || y0 >= maxY) continue;
            ids.Add(d.InstanceId);
        }
        return SelectLassoDecals(ids, mode);
    }

    // ====== Flip ======

    public bool FlipSelectedDecals(bool vertical)
    {
        if (HasLockedImports)
        {
            RejectLockedImportEdit();
            return false;
        }
        var group = SelectedDecals();
        // When the transform fails, the popup is not rebuilt and no sound plays.
        if (!ApplyDecalGroupTransform(group,
                DecalGroupTransform.Flip(group, vertical))) return false;
        RebuildDecalSettingsPopup();
        UiAudio.Instance?.PlayClick();
        return true;
    }
}
