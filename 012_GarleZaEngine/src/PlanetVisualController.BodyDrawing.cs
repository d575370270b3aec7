/*
 * Paints one celestial body each repaint, choosing one path from what the body is and what it
 * carries. The paths are a star with its disk or swarm, a body culled as out of view, a water
 * planet, a planar material picture, a far fixed picture disc, an opaque picture over the ground
 * arc, or a flat surface that blends towards the picture as it fades in. DrawBody first clears
 * every canvas and resets the _painted* fields, then records the camera geometry it painted with.
 * Rings go through _ringPainter and are re-lit or re-submitted between repaints by WatchRingLight,
 * with _ringsSubmitted tracking whether the ring canvases currently hold geometry.
 * WatchGeneratedArt compares the texture last drawn with the binder's current one and asks for a
 * repaint when they differ.
 */
using System;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GodotColor = Godot.Color;
using GodotRect2 = Godot.Rect2;
using GodotVector2 = Godot.Vector2;
using GodotVector2I = Godot.Vector2I;

namespace GarleZa.Engine;

internal sealed partial class PlanetVisualController
{
    /// <summary>
    /// Runs once per repaint and is the only caller of the path-specific draw methods here. Each
    /// path returns early, so everything a path needs must be prepared before its branch, and
    /// anything left over from the previous paint must already be cleared.
    /// </summary>
    private void DrawBody()
    {
        using var perf = PerfProbe.Measure("PlanetVisual._Draw");
        // Every canvas is cleared up front because several branches below return without touching
        // some canvases; without this, stale geometry from the previous paint would stay on
        // screen.
        RenderingServer.CanvasItemClear(_excavationCutCanvas.GetCanvasItem());
        RenderingServer.CanvasItemClear(_rockCanvas.GetCanvasItem());
        if (_ringCanvas != null) RenderingServer.CanvasItemClear(_ringCanvas.GetCanvasItem());
        if (_ringShadowCanvas != null) RenderingServer.CanvasItemClear(_ringShadowCanvas.GetCanvasItem());
        if (_ringFrontCanvas != null) RenderingServer.CanvasItemClear(_ringFrontCanvas.GetCanvasItem());
        // The ring canvases were just cleared, so nothing is submitted, and WatchRingLight must
        // not re-light rings until a ring path records them again.
        _ringsSubmitted = false;
        _paintedRings = null;
        ClearDetail();
        ClearTile();
        if (Body == null)
        {
            // The water surface is drawn by its own node, so it has to be hidden explicitly.
            if (_waterPlanet?.Visible == true) _waterPlanet.Visible = false;
            return;
        }

        // A count of -1 cannot match any real arc length, so the per-vertex radius and ground
        // coverage caches are rebuilt for this paint.
        _vertexRadiusCount = -1;
        _groundCoverageCount = -1;
        double radius = Body.Radius;
        GodotColor bodyColor;
        {
            // The flat fill is the interior colour when authored, else the ocean colour.
            uint? interiorColor = Body.Appearance.InteriorColor;
            // InteriorColor is optional; when it is null the ocean colour fills the body instead.
            bodyColor = ColorFromAARRGGBB(interiorColor ?? Body.Appearance.OceanColor);
            _paintedFlatColour = bodyColor;
        }
        _drawnPicture = null;
        _drawnRect = WholePicture;
        // (-1, -1) marks that no tile has been painted yet this frame.
        _paintedTileSize = new GodotVector2I(-1, -1);
        // toCam points from the body centre to the camera in the same local frame as bodyOffset.
        var bodyOffset = BodyWorldPos - WorldOrigin;
        var camPos = CameraLocalPosition();
        var toCam = new Vec2D(camPos.X - bodyOffset.X, camPos.Y - bodyOffset.Y);
        var distFromCentre = toCam.Length;
        // The distance is floored at 1 m, so it stays positive even with the camera at the body's
        // centre.
        if (distFromCentre < 1d) distFromCentre = 1d;

        _hasPainted = true;
        _paintedBodyOffset = bodyOffset;
        // Zoom is floored at 1e-9 so the stored value stays positive for later comparison.
        _paintedZoom = CameraZoom > 1e-9 ? CameraZoom : 1e-9;
        _paintedDist = distFromCentre;
        // The stored up angle is the direction from the body centre towards the camera.
        _paintedUpAngle = Math.Atan2(toCam.Y, toCam.X);
        _paintedView = _host.GetViewportRect().Size;
        // Only the water path sets this back to true.
        _paintedZoomTolerant = false;

        var viewSize = _host.GetViewportRect().Size;
        // The visible extent is the world distance from the screen centre to a corner. For
        // example, a 1920x1080 view has a half diagonal of about 1101 px, which at zoom 0.01 px/m
        // gives about 110,000 m.
        var viewportHalfDiag = viewSize.Length() * 0.5;
        var visibleExtent = viewportHalfDiag / CameraZoom;
        UpdateLimbMaterial();
        // This is the ratio of the visible extent to the body radius, passed to the horizon arc
        // walk.
        var kWorst = visibleExtent / radius;
        _boundedSurfaceDepth = PlanetSurfaceGeometry.ClosureDepth(
            distFromCentre, visibleExtent, radius, CameraZoom);
        // The bounded surface is used only when the closure depth comes back positive.
        _useBoundedSurface = _boundedSurfaceDepth > 0d;
        PerfProbe.Count("PlanetVisual.boundedSurface", _useBoundedSurface ? 1 : 0);

        // Stars take their own path. A dust disk with content is drawn as rings, any other ring
        // data as a swarm, and then the star itself on the host canvas, so none of the planet
        // surface paths run.
        if (IsStar)
        {
            if (_waterPlanet?.Visible == true) _waterPlanet.Visible = false;
            var disk = Body.Appearance.Rings;
            if (disk is { DustDisk: true, HasContent: true })
                DrawStarDisk(disk, radius, bodyOffset, distFromCentre, visibleExtent);
            else
                DrawSwarmRings(radius, bodyOffset, distFromCentre, visibleExtent, camPos);
            DrawStar(bodyOffset, camPos, visibleExtent);
            return;
        }

        // Rings are drawn before the body so the planet hides the part behind it.
        var rings = Body.Appearance.Rings is { HasContent: true } r ? r : null;
        // Reach is the farthest the body or its rings extend from the centre. For example, with
        // the camera 5e6 m away, a reach of 1e6 m and a visible extent of 3e6 m, the nearest edge
        // lies 4e6 m away, so the body is culled.
        var reach = Body.MaxSurfaceRadiusUpperBound;
        if (rings != null) reach = Math.Max(reach, radius * rings.ResolvedOuter);
        if (distFromCentre - reach > visibleExtent)
        {
            if (_waterPlanet?.Visible == true) _waterPlanet.Visible = false;
            ForgetDrawnGroundArc();
            return;
        }

        // Full detail only when the band is big enough to see.
        if (rings != null && radius * CameraZoom * rings.ResolvedOuter >= 6d)
            using (PerfProbe.Measure("PlanetVisual.Rings"))
                DrawRings(rings, radius, bodyOffset);

        var mainTexture = BodyPictureVisible ? MainPictureTexture() : null;
        // (-1, -1) marks that no main picture was drawn.
        _paintedPictureSize = mainTexture is null ? new GodotVector2I(-1, -1) : new GodotVector2I(mainTexture.GetWidth(), mainTexture.GetHeight());
        _drawnPicture = mainTexture; // remember what was drawn, and only when it was built
        // With a texture override set, the authored appearance picture supplies the mapping
        // settings; otherwise the binder chooses the picture.
        var picture = PictureTextureOverride != null ? Body.Appearance.Picture : BodyArtBinder.PictureFor(Body);
        // Water bodies hand the surface to a separate child node, created on the first water paint
        // and reused after that. The horizon arc is still walked here because its points and
        // angles feed both the water node and the surface band.
        if (Body.Water != null)
        {
            if (_waterPlanet == null)
            {
                _waterPlanet = new WaterPlanetVisual { Name = "MappedTerrainAndWater", ShowBehindParent = true, ForegroundWater = true };
                _host.AddChild(_waterPlanet);
            }
            if (!_waterPlanet.Visible) _waterPlanet.Visible = true;
            var geometry = DrawHorizonArc(toCam, radius, bodyOffset, kWorst, bodyColor, false);
            _waterPlanet.Paint(Body, mainTexture,
                geometry.Item2, _chain, bodyOffset,
                _boundedSurfaceDepth, toCam, visibleExtent, 1d / CameraZoom, 1d, 0d, default, -1);
            // Only the non-mesh water surface is marked as tolerant of later zoom changes.
            _paintedZoomTolerant = !WaterPlanetGeometry.UsesMaterialMesh(Body);
            var surfaceTexture = picture?.HasSurfacePicture == true ? SurfacePictureTexture() : null;
            _waterPlanet.SetSurfacePicture(surfaceTexture,
                surfaceTexture != null ? SurfacePictureBlend(picture) : 0f);
            _waterPlanet.SetView(WaterPlanetGeometry.CameraDepth(Body, toCam), visibleExtent);
            _waterPlanet.SetLight(_light);
            _waterPlanet.SetLimbView(visibleExtent, SkyFill, _airFogTint.For(Body, visibleExtent));
            _waterPlanet.SetTime(SimulationTime);
            // Material-mesh water bodies draw their surface from the material geometry at the
            // current metres-per-pixel, so the walked ground arc is forgotten and the arc-based
            // band and rocks are skipped.
            if (WaterPlanetGeometry.UsesMaterialMesh(Body))
            {
                ForgetDrawnGroundArc();
                var materialGeometry = MaterialRenderGeometry2D.For(Body, 1d / CameraZoom);
                var materialSurfaceColors = MaterialChainColorCache.For(Body, materialGeometry);
                DrawMaterialSurfaceTextureBand(bodyOffset, materialSurfaceColors, materialGeometry);
                DrawMaterialSurfaceStroke(bodyOffset, materialSurfaceColors,
                    mainTexture is null ? 0f : 1f, materialGeometry);
                return;
            }
            // PerfProbe.Hidden lets the band and rocks be switched off by name.
            if (!PerfProbe.Hidden("surfaceband")) DrawSurfaceTextureBand(geometry.Item1, geometry.Item2, bodyOffset);
            if (!PerfProbe.Hidden("rocks")) DrawSurfaceRocks(geometry.Item1, geometry.Item2, bodyOffset);
            return;
        }
        if (_waterPlanet?.Visible == true) _waterPlanet.Visible = false;
        var pictureAlpha = mainTexture is null ? 0f : BodyPictureAlpha(picture, radius);
        // A planar picture over a material mask is layered in order: backing band, picture,
        // texture band, stroke, then cuts, each drawn over the one before.
        if (Body.MaterialField?.BaseMask is not null && mainTexture is not null &&
            picture?.UsesPlanarMapping == true)
        {
            ForgetDrawnGroundArc();
            var materialSurfaceColors = MaterialChainColorCache.For(Body);
            var backingColor = ArtMeanColor(mainTexture,
                ColorFromAARRGGBB(Body.Appearance.SurfaceColor));
            DrawMaterialBackingBand(bodyOffset, backingColor, materialSurfaceColors,
                pictureAlpha);
            DrawPlanarMaterialPicture(bodyOffset, mainTexture, picture, pictureAlpha);
            DrawMaterialSurfaceTextureBand(bodyOffset, materialSurfaceColors, null);
            DrawMaterialSurfaceStroke(bodyOffset, materialSurfaceColors, pictureAlpha, null);
            DrawMaterialCuts(bodyOffset, mainTexture, picture, pictureAlpha, backingColor);
            if (DebugSolidBoundary) DrawSolidBoundaryDebug(bodyOffset);
            return;
        }
        // A fully opaque picture on a body without free space, far enough away that one
        // fixed disc fan stays within the relief error budget.
        if (pictureAlpha >= 1f && mainTexture != null && picture != null && !Body.HasFreeSpace &&
            FarPictureDiscFits(Body, CameraZoom))
        {
            // This path replaces the walked ground arc with one fixed fan, so the arc state is
            // forgotten.
            PerfProbe.Count("PlanetVisual.farPictureDisc", 1d);
            ForgetDrawnGroundArc();
            DrawFarPictureDisc(bodyOffset, mainTexture, picture);
            return;
        }
        // The interior backing is drawn only for bodies without a material mask.
        var surfaceBackingVisible = Body.MaterialField?.BaseMask == null && InteriorFillVisible;
        // A fully opaque picture hides the flat fill, so the fill uses the picture's mean colour
        // at this on-screen size, keeping gaps and cuts from showing a different colour.
        if (pictureAlpha >= 1f)
        {
            // Flat backing is the picture's mean drawn colour, not the flat surface colour.
            var flatColor = BlendedArtMean(Body.Id, picture, mainTexture,
                (float)(Body.Radius * CameraZoom),
                ColorFromAARRGGBB(Body.Appearance.SurfaceColor));
            var paintedGeometry = DrawHorizonArc(toCam, radius, bodyOffset, kWorst, flatColor,
                surfaceBackingVisible);
            DrawPictureFans(paintedGeometry.Item1, paintedGeometry.Item2, bodyOffset, mainTexture,
                picture, 1f);
            DrawMaterialCuts(bodyOffset, mainTexture, picture, pictureAlpha, flatColor);
            DrawTrackInteriors(bodyOffset, flatColor);
            DrawSolidStrips(bodyOffset, mainTexture, picture, 1f, flatColor);
            using (PerfProbe.Measure("PlanetVisual.SurfaceTextureBand"))
                DrawSurfaceTextureBand(paintedGeometry.Item1, paintedGeometry.Item2, bodyOffset);
            DrawSurfaceRocks(paintedGeometry.Item1, paintedGeometry.Item2, bodyOffset);
            if (DebugSolidBoundary) DrawSolidBoundaryDebug(bodyOffset);
            return;
        }

        // The walked ground arc + its flat-colour fill + the picture fans.
        var arc = DrawHorizonArc(toCam, radius, bodyOffset, kWorst, bodyColor,
            surfaceBackingVisible);
        // The picture fans are drawn only when the picture is at least partly visible.
        if (pictureAlpha > 0f)
            DrawPictureFans(arc.Item1, arc.Item2, bodyOffset, mainTexture,
                picture, pictureAlpha);

        // The surface colour blends towards the picture's mean colour as the picture fades in.
        var surface = ColorFromAARRGGBB(Body.Appearance.SurfaceColor);
        // For example, a picture alpha of 0.25 moves the surface colour a quarter of the way
        // towards the picture's mean colour.
        if (mainTexture != null && pictureAlpha > 0f)
            surface = surface.Lerp(BlendedArtMean(Body.Id, picture, mainTexture,
                (float)(Body.Radius * CameraZoom), surface), pictureAlpha);
        DrawMaterialCuts(bodyOffset, mainTexture, picture, pictureAlpha, surface);
        DrawTrackInteriors(bodyOffset, surface);
        DrawSolidStrips(bodyOffset, mainTexture, picture, pictureAlpha, surface);
        using (PerfProbe.Measure("PlanetVisual.SurfaceTextureBand"))
        {
            DrawSurfaceTextureBand(arc.Item1, arc.Item2, bodyOffset);
            // Flushes the queued coloured geometry inside the same measured span as the band.
            FlushColoredBatch();
        }
        DrawSurfaceRocks(arc.Item1, arc.Item2, bodyOffset);
        if (DebugSolidBoundary) DrawSolidBoundaryDebug(bodyOffset);
    }

    /// <summary>
    /// Draws a star's ring bands as a swarm on the behind-parent ring canvas. The first band
    /// supplies the inner edge and the last band the outer edge.
    /// </summary>
    private void DrawSwarmRings(double radius,
        Vec2D bodyOffset, double distFromCentre, double visibleExtent, GodotVector2 cameraPos)
    {
        var rings = Body.Appearance.Rings;
        if (rings?.Bands is not { Count: > 0 }) return;
        var outer = radius * rings.Bands[rings.Bands.Count - 1].OuterRadiusFraction;
        var inner = radius * rings.Bands[0].InnerRadiusFraction;
        // Skipped when the camera is beyond the outer edge, or inside the inner hole, by more than
        // the visible extent.
        if (distFromCentre - outer > visibleExtent || inner - distFromCentre > visibleExtent) return;
        if (_ringCanvas == null)
        {
            _ringCanvas = new Node2D { Name = "PlanetRings", ShowBehindParent = true };
            _host.AddChild(_ringCanvas);
        }
        // The ring canvas may still carry the ring material set by DrawRings, which the swarm does
        // not use.
        if (_ringCanvas.Material != null) _ringCanvas.Material = null;
        using var perf = PerfProbe.Measure("PlanetVisual.Rings");
        // The clip rectangle is a square of side twice the visible extent, centred on the camera.
        // A true result from SwarmArt.Draw schedules another repaint.
        if (SwarmArt.Draw(
                _ringCanvas.GetCanvasItem(), Body,
                new GodotVector2((float)bodyOffset.X, (float)bodyOffset.Y),
                outer, CameraZoom, SimulationTime,
                new GodotRect2(
                    (float)(cameraPos.X - visibleExtent), (float)(cameraPos.Y - visibleExtent),
                    (float)(2.0 * visibleExtent), (float)(2.0 * visibleExtent))))
        {
            InvalidateRepaint();
        }
    }

    /// <summary>
    /// Draws a star's dust disk through the shared ring path once it spans 6 px on screen and lies
    /// within view.
    /// </summary>
    private void DrawStarDisk(
        BodyRings disk, double radius,
        Vec2D bodyOffset, double distFromCentre, double visibleExtent)
    {
        var outer = radius * disk.ResolvedOuter;
        var inner = radius * disk.ResolvedInner;
        if (outer * CameraZoom < 6d ||
            distFromCentre - outer > visibleExtent ||
            inner - distFromCentre > visibleExtent)
        {
            // Clearing the canvases and forgetting _paintedRings stops WatchRingLight from
            // re-submitting a disk that is no longer drawn.
            if (_ringsSubmitted) ClearRingCanvases();
            _paintedRings = null;
            return;
        }

        using var perf = PerfProbe.Measure("PlanetVisual.Rings");
        DrawRings(disk, radius, bodyOffset);
    }

    /// <summary>
    /// Paints the star with its shader on the host canvas item. The painter is created once and its
    /// material is assigned only when it differs.
    /// </summary>
    private void DrawStar(Vec2D bodyOffset, GodotVector2 cameraPos, double visibleExtent)
    {
        _star ??= new StarPainter();
        if (_host.Material != _star.Material) _host.Material = _star.Material;
        var picture = Body.Appearance.Picture;
        _star.Configure(StarPainter.LookFor(Body), StarPhotoTexture(), picture?.Cutout ?? 1d,
            picture?.RotationRad ?? 0.0);
        _star.SetShift(RelativisticSky.SurfaceStops(Body.Mu, Body.Radius));
        // The painted area covers the visible extent plus a fixed 64 px margin.
        var halfSide = visibleExtent + 64d / CameraZoom;
        var center = new Vec2D(cameraPos.X, cameraPos.Y);
        _star.Paint(_host.GetCanvasItem(), Body.Radius, bodyOffset, 1d, 0d, 1d / CameraZoom,
            new Vec2D(center.X - halfSide, center.Y - halfSide),
            new Vec2D(center.X + halfSide, center.Y + halfSide), 1f);
    }

    /// <summary>
    /// Builds a triangle fan with vertex 0 at the centre and rim vertices 1 to N, where the last
    /// triangle wraps back to vertex 1. For example, N = 4 gives (0,1,2), (0,2,3), (0,3,4) and
    /// (0,4,1).
    /// </summary>
    private static int[] BuildFarPictureIndices()
    {
        var indices = new int[FarPictureDiscSegments * 3];
        for (var segment = 0; segment < FarPictureDiscSegments; segment++)
        {
            int offset = segment * 3;
            indices[offset] = 0;
            indices[offset + 1] = segment + 1;
            indices[offset + 2] = (segment + 1) % FarPictureDiscSegments + 1;
        }
        return indices;
    }

    /// <summary>Whether the fixed disc fan, including its projected relief and chord sag,
    /// stays within <see cref="FarPictureReliefErrorPx"/> at this zoom.</summary>
    internal static bool FarPictureDiscFits(CelestialBody body, double pxPerMetre) =>
        ProjectedReliefPixels(body, pxPerMetre) +
        body.MaxSurfaceRadiusUpperBound * FarPictureDiscSag * pxPerMetre <=
            FarPictureReliefErrorPx;

    /// <summary>
    /// Projected relief in pixels: the larger of the terrain's height bound and the
    /// magnitude of the sea level.
    /// </summary>
    internal static double ProjectedReliefPixels(CelestialBody body, double pxPerMetre) =>
        Math.Max(
            body.Terrain.MaxAbsHeightUpperBound,
            body.Water is { } water ? Math.Abs(water.SeaLevel) : 0d) * pxPerMetre;

    /// <summary>
    /// One full fan carrying the body's picture, blended with the surface picture when one
    /// is present.
    /// </summary>
    private void DrawFarPictureDisc(Vec2D bodyOffset, Texture2D mainTexture,
        BodyPicture picture)
    {
        // Planar pictures span the largest surface radius, other pictures the base radius. Both
        // are floored at 1 m.
        var discRadius = picture.UsesPlanarMapping
            ? Math.Max(Body.MaxSurfaceRadius, 1d)
            : Math.Max(Body.Radius, 1d);
        // The cutout is clamped to the range 1e-6 to 1 and then halved for BandUv.
        var cutoutHalf = Math.Clamp(picture.Cutout, 1e-06, 1.0) * 0.5;
        // The centre vertex samples the middle of the picture.
        _farPictureVertices[0] = new GodotVector2((float)bodyOffset.X, (float)bodyOffset.Y);
        _farPictureUvs[0] = new GodotVector2(0.5f, 0.5f);
        for (var segment = 0; segment < FarPictureDiscSegments; segment++)
        {
            var angle = Math.Tau * segment / (double)FarPictureDiscSegments;
            var ox = Math.Cos(angle) * discRadius;
            var oy = Math.Sin(angle) * discRadius;
            _farPictureVertices[segment + 1] = new GodotVector2(
                (float)(bodyOffset.X + ox), (float)(bodyOffset.Y + oy));
            _farPictureUvs[segment + 1] = BandUv(angle, discRadius, picture, cutoutHalf,
                picture.RotationRad, discRadius);
        }

        // When a surface picture blends in, it is drawn fully opaque underneath and the main
        // picture goes on top at 1 minus the blend. For example, a blend of 0.3 draws the main
        // picture at 0.7.
        var surfaceBlend = 0f;
        Texture2D surfaceTexture = null;
        if (picture.HasSurfacePicture)
        {
            surfaceTexture = SurfacePictureTexture();
            if (surfaceTexture != null) surfaceBlend = FarPictureSurfaceBlendAt(picture);
        }
        if (surfaceTexture != null && surfaceBlend > 0f)
            DrawFarPictureDiscLayer(surfaceTexture, 1f);

        var drawnTexture = mainTexture;
        var drawnUvs = _farPictureUvs;
        // A tile texture and its UVs are resolved only when no surface layer is blended in.
        if (surfaceBlend <= 0f)
        {
            var tile = ResolveFarTile(picture, mainTexture, bodyOffset, _farPictureUvs);
            drawnTexture = tile.Item1;
            drawnUvs = tile.Item2;
        }
        if (surfaceBlend < 1f) DrawFarPictureDiscLayer(drawnTexture, 1f - surfaceBlend, drawnUvs);
        // Detail is only added when the surface layer is not blended in.
        if (surfaceBlend <= 0f && ArmDetail(picture, drawnTexture, bodyOffset))
            SubmitDetail(FarPictureIndices, _farPictureVertices, _farPictureColors, drawnUvs,
                drawnTexture);
    }

    private float FarPictureSurfaceBlendAt(BodyPicture picture) =>
        (float)PictureFadePolicy.SurfaceBlend(picture, Body.Radius * CameraZoom);

    /// <summary>
    /// The main picture texture: the explicit override when set, otherwise the binder's
    /// texture for the current on-screen size, remembered as the generated art drawn.
    /// </summary>
    private Texture2D MainPictureTexture()
    {
        // An override is returned without being recorded in _paintedGeneratedArt;
        // WatchGeneratedArt skips overridden bodies anyway.
        if (PictureTextureOverride is not null)
        {
            return PictureTextureOverride;
        }
        var texture = BodyArtBinder.PictureTextureFor(Body, Body.Radius * CameraZoom);
        // The texture is recorded so WatchGeneratedArt can compare by reference later.
        _paintedGeneratedArt = texture;
        return texture;
    }

    private Texture2D StarPhotoTexture()
    {
        if (PictureTextureOverride is not null) return PictureTextureOverride;
        // Only an authored photo is drawn over the shaded star.
        if (!StarPainter.HasAuthoredPhoto(Body)) return null;
        var texture = BodyArtBinder.AuthoredPictureTextureFor(Body, Body.Radius * CameraZoom, out _);
        _paintedGeneratedArt = texture;
        return texture;
    }

    /// <summary>
    /// Repaints when deferred art for the body has since produced a different texture than
    /// the one last drawn.
    /// </summary>
    private void WatchGeneratedArt()
    {
        // Reached between repaints and checks tile changes first. Only non-overridden, visible,
        // deferred pictures are compared against the art last drawn.
        WatchTile();
        if (PictureTextureOverride is not null || !BodyPictureVisible ||
            !BodyArtBinder.HasDeferredPicture(Body))
        {
            return;
        }
        if (!ReferenceEquals(BodyArtBinder.PictureTextureFor(Body,
                Body.Radius * CameraZoom), _paintedGeneratedArt))
        {
            InvalidateRepaint();
        }
    }

    private Texture2D SurfacePictureTexture() =>
        SurfacePictureTextureOverride ?? BodyArtBinder.SurfacePictureTextureFor(
            Body.Id, Body.Appearance.Picture);

    /// <summary>
    /// Reuses the vertex positions that DrawFarPictureDisc filled, so it must run after them; only
    /// the tint alpha changes per layer.
    /// </summary>
    private void DrawFarPictureDiscLayer(Texture2D texture, float alpha,
        GodotVector2[] uvs = null)
    {
        if (alpha <= 0f) return;
        var tint = new GodotColor(1f, 1f, 1f, alpha);
        for (var vertex = 0; vertex < _farPictureColors.Length; vertex++)
            _farPictureColors[vertex] = tint;
        RenderingServer.CanvasItemAddTriangleArray(
            _host.GetCanvasItem(), FarPictureIndices, _farPictureVertices, _farPictureColors,
            uvs ?? _farPictureUvs, null, null, texture.GetRid());
    }

    private void WatchRingLight(double delta)
    {
        if (_paintedRings == null || Body == null) return;
        var fade = RingFadeNow(_paintedRings);
        // The negated comparison also treats a NaN fade as hidden.
        if (!(fade > 0.0))
        {
            if (_ringsSubmitted) ClearRingCanvases();
            return;
        }
        // Lighting is updated every frame, but the geometry is re-submitted only when the canvases
        // were cleared since the last submission.
        _ringPainter.SetFrame(fade, RingLighting.For(_paintedRings, Body, true, _light));
        if (!_ringsSubmitted) SubmitRings();
    }

    private double RingFadeNow(BodyRings rings)
    {
        var viewSize = _host.GetViewportRect().Size;
        var bodyOffset = BodyWorldPos - WorldOrigin;
        var camPos = CameraLocalPosition();
        var toCam = new Vec2D(camPos.X - bodyOffset.X, camPos.Y - bodyOffset.Y);
        // The altitude is the camera's distance from the centre minus the body radius.
        var altBody = toCam.Length - Body.Radius;
        return RingView.Fade(rings, Body.Radius, Body.AtmosphereTopAltitude,
            altBody, Body.Radius * CameraZoom, Math.Max(viewSize.X, viewSize.Y));
    }

    private void ClearRingCanvases()
    {
        if (_ringCanvas != null) RenderingServer.CanvasItemClear(_ringCanvas.GetCanvasItem());
        if (_ringShadowCanvas != null) RenderingServer.CanvasItemClear(_ringShadowCanvas.GetCanvasItem());
        if (_ringFrontCanvas != null) RenderingServer.CanvasItemClear(_ringFrontCanvas.GetCanvasItem());
        _ringsSubmitted = false;
    }

    /// <summary>
    /// The canvases are cleared before submitting so geometry is never doubled. All three ring
    /// canvases must already exist, which DrawRings ensures.
    /// </summary>
    private void SubmitRings()
    {
        ClearRingCanvases();
        _ringPainter.Submit(_ringCanvas.GetCanvasItem(), _ringShadowCanvas.GetCanvasItem(),
            _ringFrontCanvas.GetCanvasItem(), _paintedRingCentre, _paintedRingRadius, 0f);
        _ringsSubmitted = true;
    }

    /// <summary>
    /// Creates the three ring canvases on first use, then configures the painter. It records the
    /// rings, centre and radius so WatchRingLight can later re-light and re-submit them without a
    /// full repaint.
    /// </summary>
    private void DrawRings(BodyRings rings, double radius, Vec2D bodyOffset)
    {
        if (_ringCanvas == null || _ringShadowCanvas == null || _ringFrontCanvas == null)
        {
            _ringCanvas ??= AddRingCanvas("PlanetRings", behind: true);
            _ringShadowCanvas = AddRingCanvas("PlanetRingsShadow", behind: false);
            _ringFrontCanvas ??= AddRingCanvas("PlanetRingsFront", behind: false);
            // The front canvas is moved to sit directly after the shadow canvas, so it draws above
            // the shadow.
            _host.MoveChild(_ringFrontCanvas, _ringShadowCanvas.GetIndex() + 1);
        }
        // When configuration fails, nothing is recorded and no rings are drawn.
        if (!_ringPainter.Configure(rings, Body.Id, Body.Appearance.SurfaceColor))
        {
            return;
        }
        if (_ringCanvas.Material != _ringPainter.RingMaterial)
            _ringCanvas.Material = _ringPainter.RingMaterial;
        if (_ringFrontCanvas.Material != _ringPainter.RingMaterial)
            _ringFrontCanvas.Material = _ringPainter.RingMaterial;
        if (_ringShadowCanvas.Material != _ringPainter.ShadowMaterial)
            _ringShadowCanvas.Material = _ringPainter.ShadowMaterial;
        _paintedRings = rings;
        _paintedRingCentre = new GodotVector2((float)bodyOffset.X, (float)bodyOffset.Y);
        _paintedRingRadius = (float)radius;
        var fade = RingFadeNow(rings);
        // The rings are recorded even when faded out, so WatchRingLight can submit them once the
        // fade rises above zero.
        if (!(fade > 0.0)) return;
        _ringPainter.SetFrame(fade, RingLighting.For(rings, Body, true, _light));
        SubmitRings();
    }

    private Node2D AddRingCanvas(string name, bool behind)
    {
        // Behind canvases sit behind the host at z 0; the others draw over it at z 4.
        var canvas = new Node2D { Name = name, ShowBehindParent = behind,
            ZIndex = behind ? 0 : 4 };
        // A redraw of the node clears its canvas item, including geometry submitted through
        // RenderingServer, so the flag is reset and WatchRingLight submits again.
        canvas.Draw += () => _ringsSubmitted = false;
        _host.AddChild(canvas);
        return canvas;
    }

    /// <summary>
    /// Wraps the body's surface texture around the horizon arc as a band of quads, faded
    /// by zoom, by horizon locality and near coasts, and skipped over open space.
    /// </summary>
    private void DrawSurfaceTextureBand(GodotVector2[] arcPts, double[] angles, Vec2D bodyOffset)
    {
        var tex = Body?.Appearance.SurfaceTexture;
        if (tex is null) return;
        // Each arc point needs a matching angle, and at least two points are needed to form a
        // segment.
        if (arcPts.Length < 2 || angles.Length != arcPts.Length) return;
        if (CameraZoom < tex.MinCameraZoom) return;
        if (tex.DepthMetres <= 0.0 || tex.TileWidthMetres <= 0.0) return;
        var fade = HorizonLocalityFade() * SurfaceBandZoomFade(tex);
        if (fade <= 0f) return;
        var texture = SurfaceTextureFor(tex);
        if (texture == null) return;

        var texW = texture.GetWidth();
        var texH = texture.GetHeight();
        if (texW <= 0 || texH <= 0) return;

        // Metres per texel along the circumference.
        var pixelWidth = tex.TileWidthMetres / texW;
        // The band's lower texture coordinate is derived from the depth and the tile width.
        var vBottom = (float)GarleZa.Core.Bodies.SurfaceTextureFamily.BandBottomV(
            tex.DepthMetres, tex.TileWidthMetres);
        var uOffset = SurfaceTextureUOffset(texW);
        var f = Math.Clamp(tex.Alpha, 0f, 1f) * fade;
        var col = new GodotColor(1f, 1f, 1f, f);
        EnsureVertexRadii(arcPts, bodyOffset, arcPts.Length);
        // The fade distance is twice the texture depth. For example, a 2 m depth gives a 4 m band,
        // so land 1 m from the water fades to 0.25.
        var band = tex.DepthMetres * 2d;
        var oceanCoast = Body.Water is { Map: null };
        if (oceanCoast) EnsureCoastDistances(angles, arcPts.Length);
        var terrainMap = Body.Water?.Map;
        // Beyond bandLimit below the map surface, the crest check is skipped and only the distance
        // fade applies.
        var bandLimit = terrainMap is null
            ? 0d
            : band + (terrainMap.Detail is { IsEnabled: true } mapped
                ? mapped.BandMetres
                : terrainMap.MetresPerPixel);
        var terrainCrest = -1;
        var terrainCrestAltitude = 0d;
        for (var i = 0; i < arcPts.Length - 1; i++)
        {
            var mid = 0.5 * (angles[i] + angles[i + 1]);
            var depthFade = 1d;
            if (terrainMap is not null)
            {
                // The map's signed distance is the negated land altitude, so a positive value
                // means the midpoint is not on land, and the segment is skipped.
                var dist = terrainMap.DistanceAtAngle(mid);
                if (dist > 0d) continue;
                depthFade = Math.Clamp(-dist / band, 0d, 1d);
                if (-dist < bandLimit)
                {
                    // The previous segment's end-vertex altitude is reused as this segment's
                    // start, so each shared vertex is evaluated once.
                    var first = terrainCrest == i
                        ? terrainCrestAltitude
                        : LandAtBandVertex(terrainMap, angles[i], _vertexRadius[i]);
                    terrainCrestAltitude = LandAtBandVertex(
                        terrainMap, angles[i + 1], _vertexRadius[i + 1]);
                    terrainCrest = i + 1;
                    var crest = Math.Min(first, terrainCrestAltitude);
                    // A segment is dropped when either end sits at or below the map surface.
                    if (crest <= 0d) continue;
                    depthFade = Math.Min(depthFade, Math.Clamp(crest / band, 0d, 1d));
                }
            }
            else if (oceanCoast)
            {
                // Fade the band out towards the coast; skip ocean.
                var coast = Math.Min(_coastDistance[i], _coastDistance[i + 1]);
                if (coast <= 0d || Body.IsOceanAt(mid)) continue;
                depthFade = Math.Clamp(coast / band, 0d, 1d);
            }
            // The arc length of the segment is its angle span times the radius at its start
            // vertex.
            var du = (angles[i + 1] - angles[i]) * _vertexRadius[i];
            // Steep segments fade out.
            var surfaceDuv = du > 1e-9
                ? Math.Abs(_vertexRadius[i + 1] - _vertexRadius[i]) / du
                : double.PositiveInfinity;
            // A slope ratio of 2 or more drops the quad, and lower slopes fade in over
            // TileViewMargin.
            var edgeFade = (float)(Math.Clamp((2.0 - surfaceDuv) / TileViewMargin, 0.0, 1.0) *
                depthFade);
            if (edgeFade <= 0f) continue;
            // Quads touching a vertex that lies off the body are skipped.
            if (_vertexOpen[i] || _vertexOpen[i + 1]) continue;
            // On a dug body, skip quads that sit below the undug terrain surface.
            if (Body.HasDigs)
            {
                var alMidR = Body.Radius + Body.Terrain.HeightAt(angles[i], _paintMinPeriodRad);
                var alNextR = Body.Radius + Body.Terrain.HeightAt(angles[i + 1], _paintMinPeriodRad);
                var alMid = 0.5 * (alMidR + alNextR);
                var quadR = 0.5 * (_vertexRadius[i] + _vertexRadius[i + 1]);
                // A 0.01 m tolerance keeps quads that sit essentially on the undug surface.
                if (quadR < alMid - 0.01) continue;
            }
            var color = edgeFade >= 1f
                ? col
                : new GodotColor(1f, 1f, 1f, f * edgeFade);
            DrawSurfaceTextureSegment(angles[i], angles[i + 1], texW, pixelWidth, uOffset,
                tex.DepthMetres, vBottom, color, bodyOffset);
        }
        // All the quads queued in the loop are submitted with the texture in one batch.
        FlushTexturedBatch(texture);
    }

    /// <summary>Land altitude at the point <paramref name="radius"/> out along
    /// <paramref name="angle"/>: the negated signed distance of the water map there.</summary>
    private static double LandAtBandVertex(WaterMapProjection map, double angle, double radius)
    {
        // The point is body-local, at the given radius along the given angle.
        var x = Math.Cos(angle) * radius;
        var y = Math.Sin(angle) * radius;
        return -map.DistanceAt(new Vec2D(x, y));
    }

    /// <summary>
    /// Converts the arc length into texels along u and emits one quad per contiguous u run, so no
    /// quad spans the wrap from texW back to 0.
    /// </summary>
    private void DrawSurfaceTextureSegment(double angle0, double angle1, int texW,
        double metresPerTexel, double uOffset, double depthMetres, float vBottom,
        GodotColor modulate, Vec2D bodyOffset)
    {
        if (angle1 <= angle0 || metresPerTexel <= 0) return;
        // Split the segment where the texture wraps, so each quad maps a contiguous u range.
        for (var a = angle0; a < angle1 - 1e-12;)
        {
            // For example, with radius 1000 m, 0.5 m per texel, texW 256 and a = 0.1 rad, u0 is
            // 200 and the remaining 56 texels reach a boundary at 0.128 rad. The next run starts
            // again at u = 0.
            var u0 = PositiveMod(a * Body.Radius / metresPerTexel + uOffset, texW);
            // A u0 within 1e-5 of texW is snapped to 0, so a near-empty quad is not emitted before
            // the wrap.
            if (texW - u0 < 1e-05) u0 = 0d;
            // The remainder is floored at 1e-6 texels so the loop always advances.
            var remainderTexels = Math.Max(texW - u0, 1e-06);
            var angleToBoundary = remainderTexels * metresPerTexel / Body.Radius;
            var a1 = Math.Min(angle1, a + angleToBoundary);
            if (a1 <= a) break;
            var u1 = u0 + (a1 - a) * Body.Radius / metresPerTexel;
            DrawSurfaceTextureQuad(a, a1, u0, u1, texW, depthMetres, vBottom, modulate,
                bodyOffset);
            a = a1;
        }
    }
}
