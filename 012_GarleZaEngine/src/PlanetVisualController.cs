/*
 * Renders one celestial body for its PlanetVisual host node. It builds child canvases and, for
 * generated pictures, adds a shader-drawn noise overlay and swaps in sharper tiles of the picture
 * at high zoom. The overlay works in two steps: ArmDetail turns PlanetDetailMath.Ladder's periods
 * and weights into shader parameters and sets _detailArmed, then SubmitDetail draws the caller's
 * triangle array into the overlay canvas only while armed. Tiles flow from ResolveTile or
 * ResolveFarTile, which compute a visible UV box, through ArmTile, which picks the tile and
 * requests it without blocking from PlanetTileCache, to NoteTileDrawn and RemapToTile. ArmDetail
 * takes the tile width that the latest ArmTile left in _tileEquivalentPx in place of the texture's
 * width. Ready must run before the overlay canvas is made, because that canvas is placed at the
 * rock canvas's index.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using Vec2D = GarleZa.Core.Maths.Vec2D;

namespace GarleZa.Engine;

internal sealed partial class PlanetVisualController
{
    /// <summary>
    /// Overlay canvas, made on first use by EnsureDetailCanvas; it stays null until the first
    /// successful ArmDetail.
    /// </summary>
    private Node2D _detailCanvas;
    /// <summary>
    /// True only between a successful ArmDetail and the next ArmDetail or ClearDetail; SubmitDetail
    /// draws nothing otherwise.
    /// </summary>
    private bool _detailArmed;
    /// <summary>
    /// Up to four noise octaves are read from a repeating texture at the vertex position times
    /// inv_period plus a wrapped offset, and any octave with weight at or below 0.002 is skipped.
    /// Red adds value and green adds relief scaled by the land mask. For example, blue exceeding
    /// red and green by 0.1 gives water 0.6 and land 0.46. The sum is doubled and clamped to ±0.35:
    /// lum 0.1 adds 0.2 of the picture colour times daylight at alpha 0, while lum −0.1 gives alpha
    /// 0.2, which darkens what is beneath by 20%.
    /// </summary>
    private const string DetailShaderCode =
        "shader_type canvas_item;\n"
        + "render_mode unshaded, blend_premul_alpha;\n\n"
        + "#include \"res://assets/shaders/planet_light.gdshaderinc\"\n\n"
        + "uniform sampler2D detail_noise : filter_linear_mipmap, repeat_enable;\n"
        + "uniform vec4 inv_period;\n"
        + "uniform vec4 weights;\n"
        + "uniform vec4 off_x;\n"
        + "uniform vec4 off_y;\n"
        + "uniform float value_amp = 0.5;\n"
        + "uniform float relief_amp = 1.0;\n"
        + "const float DETAIL_GAIN = 2.0;\n"
        + "// Body centre (painted coordinates) and 1 / radius: the day/night\n"
        + "// light's position, world frame (light_dir is unrotated).\n"
        + "uniform vec2 light_centre;\n"
        + "uniform float light_inv_radius;\n"
        + "varying vec2 local_m;\n"
        + "varying vec2 light_p;\n\n"
        + "void vertex() {\n"
        + "    local_m = VERTEX;\n"
        + "    light_p = (VERTEX - light_centre) * light_inv_radius;\n"
        + "}\n\n"
        + "vec2 octave(float inv, float ox, float oy) {\n"
        + "    return texture(detail_noise, local_m * inv + vec2(ox, oy)).rg - 0.5;\n"
        + "}\n\n"
        + "void fragment() {\n"
        // Per-pixel ocean/land from the generator's own colour bands: blue
        // clearly dominant = water, where relief fades to a tenth.
        + "    vec4 pic = texture(TEXTURE, UV);\n"
        + "    float water = clamp((pic.b - max(pic.r, pic.g)) * 6.0, 0.0, 1.0);\n"
        + "    float land = 1.0 - 0.9 * water;\n"
        + "    float lum = 0.0;\n"
        + "    if (weights.x > 0.002) {\n"
        + "        vec2 n = octave(inv_period.x, off_x.x, off_y.x);\n"
        + "        lum += weights.x * (n.x * value_amp + n.y * relief_amp * land);\n"
        + "    }\n"
        + "    if (weights.y > 0.002) {\n"
        + "        vec2 n = octave(inv_period.y, off_x.y, off_y.y);\n"
        + "        lum += weights.y * (n.x * value_amp + n.y * relief_amp * land);\n"
        + "    }\n"
        + "    if (weights.z > 0.002) {\n"
        + "        vec2 n = octave(inv_period.z, off_x.z, off_y.z);\n"
        + "        lum += weights.z * (n.x * value_amp + n.y * relief_amp * land);\n"
        + "    }\n"
        + "    if (weights.w > 0.002) {\n"
        + "        vec2 n = octave(inv_period.w, off_x.w, off_y.w);\n"
        + "        lum += weights.w * (n.x * value_amp + n.y * relief_amp * land);\n"
        + "    }\n"
        + "    float shade = clamp(lum * DETAIL_GAIN, -0.35, 0.35);\n"
        + "    // Premultiplied: darkens by dst * (1 - a), brightens by adding picture colour.\n"
        + "    // The brightening adds picture colour, so it fades with the light;\n"
        + "    // the darkening scales what is under it and needs nothing.\n"
        + "    COLOR = vec4("
        + "pic.rgb * (max(shade, 0.0) * day_factor(light_p)), "
        + "max(-shade, 0.0)) * (pic.a * COLOR.a);\n"
        + "}";

    /// <summary>
    /// Made together with the overlay canvas; ArmDetail rewrites its parameters every time it arms.
    /// </summary>
    private ShaderMaterial _detailMaterial;
    private readonly PlanetLightUniforms _detailLight = new();

    /// <summary>
    /// Builds the canvas only once. Moving it to the rock canvas's index puts it just before the
    /// rocks, so it draws beneath them. _rockCanvas comes from Ready.
    /// </summary>
    private void EnsureDetailCanvas()
    {
        if (_detailCanvas != null)
        {
            return;
        }

        // The shared noise texture is bound once, at creation; later arming changes only the
        // numeric parameters.
        _detailMaterial = new ShaderMaterial { Shader = new Shader { Code = DetailShaderCode } };
        _detailMaterial.SetShaderParameter("detail_noise", PlanetDetailNoise.Texture);
        _detailCanvas = new Node2D
        {
            Name = "PlanetDetail",
            TextureFilter = CanvasItem.TextureFilterEnum.LinearWithMipmaps,
            Material = _detailMaterial,
        };
        _host.AddChild(_detailCanvas, forceReadableName: false,
            @internal: Node.InternalMode.Disabled);
        _host.MoveChild(_detailCanvas, _rockCanvas.GetIndex());
    }

    /// <summary>
    /// Disarms the overlay and wipes its queued draw commands but keeps the canvas and material for
    /// reuse.
    /// </summary>
    private void ClearDetail()
    {
        _detailArmed = false;
        if (_detailCanvas != null)
        {
            RenderingServer.CanvasItemClear(_detailCanvas.GetCanvasItem());
        }
    }

    // Returns false (detail draws nothing this frame) unless the picture is
    // generated art with a detail profile and PlanetDetailMath.Ladder is
    // active; when it is, leaves the shader parameters set for SubmitDetail.
    private bool ArmDetail(BodyPicture picture, Texture2D texture, Vec2D bodyOffset)
    {
        // Reset first so that every early return leaves SubmitDetail disabled.
        _detailArmed = false;
        // A null picture also fails here, because the null-conditional yields null, which is not
        // equal to "generated:".
        if (DetailDisabled || picture?.Texture != "generated:")
        {
            return false;
        }

        BodyGeneratedArt art = Body?.Appearance.GeneratedArt;
        // While a tile is drawn, its equivalent width stands in for the texture width. Otherwise
        // the texture's width is read, so the texture must be non-null on that path.
        int textureEquivalentPx = _tileEquivalentPx > 0
            ? _tileEquivalentPx
            : texture.GetWidth();
        if (art == null || textureEquivalentPx <= 0)
        {
            return false;
        }

        // A style whose profile has no positive strength gets no overlay at all.
        PlanetDetailMath.Profile profile = PlanetDetailMath.ProfileFor(art.Style);
        if (profile.Strength <= 0)
        {
            return false;
        }

        PlanetDetailMath.LadderResult ladder;

        // A cutout of zero or less is treated as 1, the whole picture.
        double cutout = picture.Cutout > 0 ? picture.Cutout : 1d;
        // The ladder gets the texture's extent in metres, the metres per screen pixel (1 /
        // CameraZoom) and whether this is a mobile build. It decides whether the overlay is active
        // and gives four periods and weights.
        ladder = PlanetDetailMath.Ladder(
            PlanetDetailMath.TextureMetres(
                Body.Radius, cutout, textureEquivalentPx),
            1d / CameraZoom,
            OS.HasFeature("mobile"));
        if (!ladder.Active)
        {
            return false;
        }

        EnsureDetailCanvas();
        Vector4 invPeriod = default;
        Vector4 weightVector = default;
        Vector4 offsetX = default;
        Vector4 offsetY = default;
        // Each offset keeps only the fractional part of −bodyOffset / period. The noise repeats
        // every whole unit, so the sample is unchanged while the float stays small. For example, X
        // 12345.6 with period 100 gives −123.456, which becomes 0.544.
        for (int k = 0; k < 4; k++)
        {
            double period = ladder.Periods[k];
            double ox = -bodyOffset.X / period;
            double oy = -bodyOffset.Y / period;
            invPeriod[k] = (float)(1d / period);
            weightVector[k] = (float)(ladder.Weights[k] * profile.Strength);
            offsetX[k] = (float)(ox - Math.Floor(ox));
            offsetY[k] = (float)(oy - Math.Floor(oy));
        }

        _detailMaterial.SetShaderParameter(DetailInvPeriod, invPeriod);
        _detailMaterial.SetShaderParameter(DetailWeights, weightVector);
        _detailMaterial.SetShaderParameter(DetailOffX, offsetX);
        _detailMaterial.SetShaderParameter(DetailOffY, offsetY);
        _detailMaterial.SetShaderParameter(
            DetailValueAmp, (float)profile.Value);
        _detailMaterial.SetShaderParameter(
            DetailReliefAmp, (float)profile.Relief);
        // The light centre and inverse radius let the vertex shader express each vertex in body
        // radii from the body's centre, in the same frame as bodyOffset.
        _detailMaterial.SetShaderParameter(
            DetailLightCentre, new Vector2((float)bodyOffset.X, (float)bodyOffset.Y));
        _detailMaterial.SetShaderParameter(
            DetailLightInvRadius, (float)(1d / Body.Radius));
        _detailLight.Apply(_detailMaterial, _light, 0d);

        // Set to armed only after every parameter has been written.
        _detailArmed = true;
        return true;
    }

    /// <summary>
    /// Draws the same triangles as the picture. The texture must be the picture being painted,
    /// because the shader reads it for its water mask and alpha, and the vertices double as noise
    /// coordinates.
    /// </summary>
    private void SubmitDetail(
        int[] indices,
        Vector2[] vertices,
        Color[] colors,
        Vector2[] uvs,
        Texture2D texture)
    {
        if (!_detailArmed || _detailCanvas == null)
        {
            return;
        }

        RenderingServer.CanvasItemAddTriangleArray(
            _detailCanvas.GetCanvasItem(), indices, vertices, colors,
            uvs, null, null, texture.GetRid(), -1);
    }

    // ---- finite high-zoom tile presentation ----
    //
    // A tile request is non-blocking: while it is outstanding the current
    // tile is kept.
    private Texture2D _tileTexture;
    /// <summary>
    /// The tile now shown, together with _tileTexture; it is kept while a different tile is still
    /// loading.
    /// </summary>
    private PlanetTileRect? _tileRect;
    /// <summary>
    /// A tile that has been requested but is not yet loaded; WatchTile polls it.
    /// </summary>
    private PlanetTileRect? _tileWanted;
    /// <summary>
    /// A reusable buffer returned by RemapToTile. It only grows, and each call overwrites it.
    /// </summary>
    private Vector2[] _tileUvs = Array.Empty<Vector2>();
    // Equivalent texture width of the tile now drawn; the detail ladder uses
    // it in place of the picture's own width.
    private int _tileEquivalentPx;

    // Slack on the viewport's half-diagonal visibility radius.
    private const double TileViewMargin = 1.15;
    // Padding of the visible UV box, as a fraction of its larger side.
    private const double TileBoxPadding = 0.1;
    // Tiles must lie inside the picture's rim circle, with a 4% margin.
    private const double TileRimSafety = 0.96;

    public Vec2D BodyWorldPos { get; set; } = Vec2D.Zero;
    public Vec2D WorldOrigin { get; set; } = Vec2D.Zero;
    /// <summary>
    /// Screen pixels per metre; the tile code divides viewport pixel sizes by it to get metres.
    /// </summary>
    public double CameraZoom { get; set; } = 18.0;
    public bool SkyShellEnabled { get; set; } = true;
    public bool BodyPictureVisible { get; set; } = true;
    public bool InteriorFillVisible { get; set; } = true;
    public int PlumePreviewIndex { get; set; } = -1;

    public CelestialBody Body { get; set; }
    public float SkyFill { get; set; }

    /// <summary>
    /// Resets only the equivalent width; the current tile rect and texture stay.
    /// </summary>
    private void ClearTile() => _tileEquivalentPx = 0;

    /// <summary>
    /// Polls the pending request. When the cache can supply it, a repaint is forced so that the
    /// next ArmTile, which requests the tile again, picks it up.
    /// </summary>
    private void WatchTile()
    {
        if (_tileWanted is not { } rect || Body == null)
        {
            return;
        }

        if (PlanetTileCache.Request(
            Body.Appearance, BodyArtBinder.CoastFor(Body), rect,
            Godot.Engine.GetFramesDrawn()) != null)
        {
            InvalidateRepaint();
        }
    }

    /// <summary>
    /// Screen pixels per UV unit. Half the cutout in UV spans spanRadius metres, so radius 1000,
    /// cutout 1 and zoom 2 give 2 × 1000 / 0.5 = 4000.
    /// </summary>
    private double PicturePixelsPerUv(BodyPicture picture)
    {
        double spanRadius = picture.UsesPlanarMapping
            ? Math.Max(Body.MaxSurfaceRadius, 1d)
            : Math.Max(Body.Radius, 1d);
        double visibleFraction =
            0.5 * Math.Clamp(picture.Cutout, 1e-6, 1d);
        return CameraZoom * spanRadius / visibleFraction;
    }

    // Picks, loads and resolves the tile for this frame's visible surface.
    // False whenever tiling does not apply or the loaded tile does not cover
    // the visible part of the surface: the caller then keeps drawing the
    // whole picture.  The caller supplies its visible extents in UVs.
    private bool ArmTile(
        BodyPicture picture,
        Texture2D baseTexture,
        double minU,
        double minV,
        double maxU,
        double maxV)
    {
        // Cleared up front so that any false return makes the overlay fall back to the texture
        // width.
        _tileEquivalentPx = 0;
        if (TilesDisabled
            || picture?.Texture != "generated:"
            || picture.UsesPlanarMapping
            || Body == null)
        {
            return false;
        }

        int textureDim = baseTexture.GetWidth();
        if (textureDim <= 0 || Body.Appearance.GeneratedArt == null)
        {
            return false;
        }

        // Keep the already-drawn picture until the art has settled.
        if (!ProceduralBodyArtCache.Settled(Body.Appearance))
        {
            return false;
        }

        // Pads each side by a tenth of the larger extent; a 0.2 × 0.1 box grows by 0.02 on every
        // side.
        double padding = Math.Max(maxU - minU, maxV - minV) * TileBoxPadding;
        PlanetTileRect? chosen = PlanetDetailTiles.Choose(
            minU - padding,
            minV - padding,
            maxU + padding,
            maxV + padding,
            PicturePixelsPerUv(picture),
            PlanetTileCache.TileSizePx,
            textureDim,
            _tileRect,
            PlanetTileCache.MaximumLevel);
        // With no tile chosen, all tile state is dropped and the whole picture is drawn.
        if (chosen is not { } wanted)
        {
            _tileWanted = null;
            _tileRect = null;
            _tileTexture = null;
            return false;
        }

        // The largest allowed distance from the picture centre in UV; cutout 1 gives 0.48.
        double rim = 0.5 * Math.Clamp(picture.Cutout, 1e-6, 1d) * TileRimSafety;
        if (!InsideRim(wanted, rim))
        {
            // Out-of-rim choices are not requested. The tile already held is still checked below
            // on its own merits.
            _tileWanted = null;
        }
        else
        {
            // The request does not block, and a null result means it is still pending. The choice
            // is then remembered for WatchTile while any older tile keeps serving.
            Texture2D tex = PlanetTileCache.Request(
                Body.Appearance, BodyArtBinder.CoastFor(Body), wanted,
                Godot.Engine.GetFramesDrawn());
            if (tex != null)
            {
                _tileRect = wanted;
                _tileTexture = tex;
                _tileWanted = null;
            }
            else
            {
                _tileWanted = wanted;
            }
        }

        // The tile in hand, which may be older than the choice just made, is used only if it still
        // covers the unpadded box and lies within the rim.
        if (_tileRect is not { } allowed
            || _tileTexture == null
            || !allowed.Contains(minU, minV, maxU, maxV)
            || !InsideRim(allowed, rim))
        {
            return false;
        }

        _tileEquivalentPx = PlanetDetailTiles.EquivalentSize(allowed, PlanetTileCache.TileSizePx);
        return true;
    }

    /// <summary>
    /// Tests the tile's corner farthest from the centre (0.5, 0.5) against the rim circle. A tile
    /// at 0.4, 0.4 with size 0.2 has 0.1² + 0.1² = 0.02, which is inside a rim of 0.48 (0.2304).
    /// </summary>
    private static bool InsideRim(PlanetTileRect tile, double rim)
    {
        double horizontal = Math.Max(
            Math.Abs(tile.U0 - 0.5), Math.Abs(tile.U0 + tile.Size - 0.5));
        double vertical = Math.Max(
            Math.Abs(tile.V0 - 0.5), Math.Abs(tile.V0 + tile.Size - 0.5));
        return horizontal * horizontal + vertical * vertical <= rim * rim;
    }

    // The UV bounding box of the vertices inside the view's visibility
    // circle.  False when fewer than two vertices survive the cull.
    private bool VisibleUvBox(
        Vector2[] vertices,
        Vector2[] uvs,
        int from,
        int to,
        out double minU,
        out double minV,
        out double maxU,
        out double maxV)
    {
        // Sentinel bounds; they are never used because fewer than two kept vertices returns false.
        minU = minV = double.MaxValue;
        maxU = maxV = double.MinValue;

        // Vertices are in metres; the gate is the visibility radius at the
        // current zoom.
        double gate =
            _host.GetViewportRect().Size.Length() * 0.5
            / Math.Max(CameraZoom, 1e-12) * TileViewMargin;
        float gateSquared = (float)(gate * gate);
        int visible = 0;
        // Only vertices in the range from (inclusive) to to (exclusive) are considered.
        for (int i = from; i < to; i++)
        {
            if (vertices[i].LengthSquared() > gateSquared)
            {
                continue;
            }

            Vector2 uv = uvs[i];
            minU = Math.Min(minU, uv.X);
            maxU = Math.Max(maxU, uv.X);
            minV = Math.Min(minV, uv.Y);
            maxV = Math.Max(maxV, uv.Y);
            visible++;
        }

        return visible >= 2;
    }

    // Returns the texture to draw and the UVs it wants, remapped into the
    // tile when one applies: the same texture and UVs otherwise.
    private (Texture2D TileTexture, Vector2[] TileUvs) ResolveTile(
        BodyPicture picture,
        Texture2D texture,
        Vector2[] vertices,
        Vector2[] uvs,
        int from,
        int to,
        int count)
    {
        _tileEquivalentPx = 0;
        // Short-circuits, so ArmTile runs only when a usable box exists.
        if (!VisibleUvBox(
                vertices, uvs, from, to,
                out double minU, out double minV, out double maxU, out double maxV)
            || !ArmTile(picture, texture, minU, minV, maxU, maxV))
        {
            return (texture, uvs);
        }

        NoteTileDrawn();
        return (_tileTexture, RemapToTile(uvs, count));
    }

    // The far-zoom counterpart: the visible box is the view's visibility
    // circle mapped into the picture, clamped to the picture's own square.
    private (Texture2D TileTexture, Vector2[] TileUvs) ResolveFarTile(
        BodyPicture picture,
        Texture2D texture,
        Vec2D bodyOffset,
        Vector2[] uvs)
    {
        _tileEquivalentPx = 0;

        double radiusWorld = Math.Max(Body.Radius, 1d);
        double visibleFraction =
            0.5 * Math.Clamp(picture.Cutout, 1e-6, 1d);

        // The view centre is rotated into the picture's frame and mapped to
        // UVs; the picture's centre maps to (0.5, 0.5).
        double visibleRadius = _host.GetViewportRect().Size.Length() * 0.5
            / Math.Max(CameraZoom, 1e-12) * TileViewMargin;

        // Undoes the picture's rotation. Since bodyOffset places the body relative to the view,
        // its negation is the view centre relative to the body.
        double cos = Math.Cos(-picture.RotationRad);
        double sin = Math.Sin(-picture.RotationRad);
        double lx = -bodyOffset.X;
        double ly = -bodyOffset.Y;
        // The scale is visibleFraction / radius UV per metre. Radius 1000 and cutout 1 give
        // 0.0005, so a view 200 m to the right without rotation has centreU 0.6.
        double centreU = 0.5 + visibleFraction / radiusWorld * (lx * cos - ly * sin);
        double centreV = 0.5 + visibleFraction / radiusWorld * (lx * sin + ly * cos);
        double halfUv = visibleFraction / radiusWorld * visibleRadius;

        // The box is clamped to the picture's visible square, which is centred at 0.5 with a
        // half-size equal to visibleFraction.
        double clampLow = 0.5 - visibleFraction;
        double clampHigh = 0.5 + visibleFraction;
        double minU = Math.Max(centreU - halfUv, clampLow);
        double minV = Math.Max(centreV - halfUv, clampLow);
        double maxU = Math.Min(centreU + halfUv, clampHigh);
        double maxV = Math.Min(centreV + halfUv, clampHigh);

        if (!ArmTile(picture, texture, minU, minV, maxU, maxV))
        {
            return (texture, uvs);
        }

        NoteTileDrawn();
        // All UVs are remapped here, not a vertex range.
        return (_tileTexture, RemapToTile(uvs, uvs.Length));
    }

    // Records the tile as the picture drawn from now on.
    private void NoteTileDrawn()
    {
        _drawnPicture = _tileTexture;
        _drawnRect = _tileRect.Value;
        _paintedTileSize = new Vector2I(
            _tileTexture.GetWidth(), _tileTexture.GetHeight());
    }

    // Rebases picture UVs into the tile's own 0..1 range.
    private Vector2[] RemapToTile(Vector2[] uvs, int count)
    {
        PlanetTileRect rect = _tileRect.Value;
        if (_tileUvs.Length < count)
        {
            _tileUvs = new Vector2[count];
        }

        double scale = 1d / rect.Size;
        for (int i = 0; i < count; i++)
        {
            _tileUvs[i] = new Vector2(
                (float)((uvs[i].X - rect.U0) * scale),
                (float)((uvs[i].Y - rect.V0) * scale));
        }

        return _tileUvs;
    }

    private readonly PlanetVisual _host;

    /// <summary>
    /// Discards texels with alpha below 0.5. Fully opaque texels (alpha of 0.999 or more) show the
    /// texture darkened by texture_factor, while partly opaque ones keep the vertex tint. The
    /// output alpha is always the tint's alpha.
    /// </summary>
    private const string ExcavationCutShaderCode =
        "shader_type canvas_item;\n"
        + "render_mode unshaded;\n"
        + "uniform float texture_factor = 0.2;\n\n"
        + "void fragment() {\n"
        + "    vec4 tint = COLOR;\n"
        + "    vec4 source = texture(TEXTURE, UV);\n"
        + "    if (source.a < 0.5) {\n"
        + "        discard;\n"
        + "    }\n"
        + "    vec3 dark_texture = source.rgb * texture_factor;\n"
        + "    float opaque_texel = step(0.999, source.a);\n"
        + "    COLOR = vec4(\n"
        + "        mix(tint.rgb, dark_texture, opaque_texel), tint.a);\n"
        + "}";

    public const int HorizonSamples = 256;
    internal const double DesiredTerrainPixelsPerSample = 4d;
    private const double CoastBandFadeDepths = 2d;
    private const int MaxArcSamples = 1200;
    private const int FallbackArcSamples = 256;
    internal const float ExcavationOverlayOpacity = 0.8f;
    private const float CaveShallowShade = 0.66f;
    private const float CaveDeepShade = 0.9f;
    private const double CaveShadeDepthMetres = 1000d;
    internal const float ExcavationTextureFactor = 0.19999999f;
    internal const double ExcavationSeamOverlapPixels = 4d;
    internal const double ExcavationExteriorOverlapPixels = 0.75;
    internal const double ExcavationChunkMinScreenRadiusPixels = 0.25;
    internal const double SolidStripMinScreenThicknessPixels = 3d;
    private const double SlideBudgetPx = 32d;
    private const double ZoomSlideRatio = 1.1;
    private const double HaloQuadMargin = 1.05;
    private const double CloudFadeZoomFactor = 2d;
    private const double HazeMinCameraZoom = 0.012;
    private const int CloudCoverZIndex = 1;
    internal const double FarPictureReliefErrorPx = 1.25;
    internal const int FarPictureDiscSegments = 128;
    private const float PlumeMinBodyRadiusPx = 30f;
    private const float RingMinOuterRadiusPx = 6f;
    private const int RingFrontZIndex = 4;
    private const string RockAtlasPath = "res://assets/terrain/rock_atlas.png";
    private const int RockAtlasGrid = 4;
    private const float RockArtBaselineFrac = 0.18f;
    private const float RockArtHeightFrac = 0.62f;
    private const float RockMinPx = 1.3f;
    private const float RockFullPx = 3f;
    private const int MaxRocksPerPaint = 500;
    private const double StrokeOutwardFraction = 0.35;
    private const double DefaultStrokeMaskPixels = 2.5;
    private const float StrokeMinScreenPx = 0.6f;
    private const double StrokeMaxScreenPx = 7d;
    private const double BackingDepthMaskPixels = 4d;
    private const double StrokeSpanTargetPx = 3d;
    internal const double RimFringeInsetTexels = 0d;
    private const double DigDetailStepMetres = 0.125;
    private const int MaxDigDetailSamples = 800;
    private const double DigDetailPadMetres = 2d;
    private const int ArcLengthQuantum = 32;
    private const string SurfaceTextureDir = "res://assets/terrain/surface/";

    private double[] _cachedSampleAngles;
    private double[] _cachedSurfaceR;
    private double[] _drawnArcAngles;
    private double[] _drawnArcRadii;
    private CelestialBody _drawnArcBody;
    private int _drawnArcVersion;
    private static int _lastDrawnArcVersion;
    private RadialViewportRange _viewportRadialRange;
    private int _cachedFirstK;
    private CelestialBody _cachedBody;
    private bool _useBoundedSurface;
    private double _boundedSurfaceDepth;
    private CelestialBody _materialMeshBody;
    private Node2D _excavationCutCanvas;
    private Node2D _rockCanvas;
    private StarPainter _star;
    private BlackHoleVisual _blackHole;
    private AccretionDiskVisual _accretionDisk;
    private AtmosphereHaloVisual _atmoHalo;
    private double _atmoHaloInner;
    private double _atmoHaloConfiguredInner;
    private CelestialBody _atmoHaloInnerBody;
    private CelestialBody _atmoHaloBody;
    private PlanetLimbMaterial _limbMaterial;
    private Node2D _ringCanvas;
    private Node2D _ringShadowCanvas;
    private Node2D _ringFrontCanvas;
    private bool _ringsSubmitted;
    private BodyRings _paintedRings;
    private Vector2 _paintedRingCentre;
    private float _paintedRingRadius;
    private PlanetSkyVisual _skyShell;
    private CelestialBody _skyShellBody;
    private int _skyShellTerrainVersion;
    private CelestialBody _cloudLayersBody;
    private CelestialBody _hazeLayersBody;
    private WaterPlanetVisual _waterPlanet;
    private bool _hasPainted;
    private Vec2D _paintedBodyOffset;
    private double _paintedZoom;
    private double _paintedDist;
    private double _paintedUpAngle;
    private Vector2 _paintedView;
    private bool _paintedZoomTolerant;
    private BodyAppearance _gradientLookAppearance;
    private AtmosphereGradientLook _gradientLook;
    private Texture2D _drawnPicture;
    private Color _paintedFlatColour;
    private SurfacePlumeLayer _plumeLayer;
    private CloudCoverLayer _cloudCover;
    private Texture2D _paintedGeneratedArt;
    private CelestialBody _structSpansBody;
    private static Texture2D _rockAtlas;
    private static bool _rockAtlasTried;
    public static Func<string, HashSet<long>> CollectedRockCellsProvider;
    private int _nextSurfaceStripBufferSlot;
    private double[] _spareAngles;
    private double[] _spareSurfaceR;
    private double _paintMinPeriodRad;
    private int _chainCount;
    private int _nextColoredBatchBufferSlot;

    private Vector2[] _arcPointScratch = Array.Empty<Vector2>();
    private readonly Vector2[] _viewportScreenScratch = new Vector2[8];
    private readonly Vector2[] _viewportWorldScratch = new Vector2[8];
    private readonly Vec2D[] _viewportRadialScratch = new Vec2D[8];
    private readonly Vec2D[] _viewportParallaxScratch = new Vec2D[8];
    private double _skyParallax = 1d;
    private int _cachedSamples = -1;
    private double _cachedStep = double.NaN;
    private double _materialMeshRotation = double.NaN;
    private Vec2D[] _materialMeshLocal = Array.Empty<Vec2D>();
    private Vector2[] _materialMeshVertices = Array.Empty<Vector2>();
    private Vector2[] _materialMeshUvs = Array.Empty<Vector2>();
    private Color[] _materialMeshColors = Array.Empty<Color>();
    private int[] _materialMeshIndices = Array.Empty<int>();
    private float _materialMeshAlpha = float.NaN;
    /// <summary>
    /// Initialised to NaN so that no real value compares equal to them.
    /// </summary>
    private Vec2D _lastWorldOrigin = new Vec2D(double.NaN, double.NaN);
    private Vec2D _lastBodyWorldPos = new Vec2D(double.NaN, double.NaN);
    private double _lastZoom = double.NaN;
    private Vector2 _lastCamPos = new Vector2(float.NaN, float.NaN);
    private float _lastCamRot = float.NaN;
    private Vector2 _lastViewSize = new Vector2(float.NaN, float.NaN);
    private int _atmoHaloTerrainVersion = -1;
    private readonly AirFogTint _airFogTint = new();
    private readonly RingPainter _ringPainter = new();
    private readonly List<CloudLayerVisual> _cloudLayers = new();
    private readonly List<AtmosphericHazeVisual> _hazeLayers = new();
    private BodyLightState _light = BodyLightState.Unlit;
    /// <summary>
    /// −1 sizes so that no real texture size matches them.
    /// </summary>
    private Vector2I _paintedPictureSize = new Vector2I(-1, -1);
    private Vector2I _paintedTileSize = new Vector2I(-1, -1);
    private readonly PictureSwapFade _swapFade = new();
    /// <summary>
    /// Starts as WholePicture until NoteTileDrawn records a tile.
    /// </summary>
    private PlanetTileRect _drawnRect = WholePicture;
    private double _plumeLastWall = double.NaN;
    private readonly Stopwatch _paintClock = new();
    /// <summary>
    /// One entry more than the segment count, 129 in all.
    /// </summary>
    private readonly Vector2[] _farPictureVertices = new Vector2[FarPictureDiscSegments + 1];
    private readonly Vector2[] _farPictureUvs = new Vector2[FarPictureDiscSegments + 1];
    private readonly Color[] _farPictureColors = new Color[FarPictureDiscSegments + 1];
    private double[] _vertexRadius = Array.Empty<double>();
    private bool[] _vertexOpen = Array.Empty<bool>();
    private int _vertexRadiusCount = -1;
    private float[] _groundCoverage2 = Array.Empty<float>();
    private double[] _coastDistance = Array.Empty<double>();
    private int _groundCoverageCount = -1;
    private readonly List<(double Angle, double Half)> _structSpans = new();
    private readonly List<Vector2> _texVerts = new();
    private readonly List<Color> _texCols = new();
    private readonly List<Vector2> _texUvs = new();
    private readonly List<int> _texIdx = new();
    private Vector2[] _fanVerts = Array.Empty<Vector2>();
    private Color[] _fanCols = Array.Empty<Color>();
    private Vector2[] _fanUvs = Array.Empty<Vector2>();
    private int[] _fanIndices = Array.Empty<int>();
    private Vector2[] _surfaceStripVerts = Array.Empty<Vector2>();
    private Color[] _surfaceStripCols = Array.Empty<Color>();
    private Vector2[] _surfaceStripUvs = Array.Empty<Vector2>();
    private int[] _surfaceStripIndices = Array.Empty<int>();
    private readonly SurfaceStripBuffers[] _surfaceStripBufferSlots = new SurfaceStripBuffers[4];
    private readonly SurfaceChain _chain = new();
    private double[] _chainAngles = Array.Empty<double>();
    private readonly List<Vector2> _batchVerts = new();
    private readonly List<Color> _batchCols = new();
    private readonly List<int> _batchIdx = new();
    private readonly ColoredBatchBuffers[] _coloredBatchBufferSlots = new ColoredBatchBuffers[8];

    public PlanetVisualController(PlanetVisual host)
    {
        _host = host;
    }

    /// <summary>
    /// Canvases are added in order, the excavation composite first and then the rocks. The overlay
    /// canvas is later placed at the rocks' index.
    /// </summary>
    public void Ready()
    {
        _host.TextureFilter = CanvasItem.TextureFilterEnum.LinearWithMipmaps;
        ShaderMaterial excavationMaterial = new ShaderMaterial
        {
            Shader = new Shader { Code = ExcavationCutShaderCode },
        };
        // Overrides the shader's default factor of 0.2.
        excavationMaterial.SetShaderParameter("texture_factor", ExcavationTextureFactor);
        _excavationCutCanvas = new Node2D
        {
            Name = "ExcavationCutComposite",
            TextureFilter = CanvasItem.TextureFilterEnum.LinearWithMipmaps,
            Material = excavationMaterial,
        };
        _host.AddChild(_excavationCutCanvas, forceReadableName: false,
            @internal: Node.InternalMode.Disabled);
        // Draws with the host's material rather than having one of its own.
        _rockCanvas = new Node2D
        {
            Name = "SurfaceRocks",
            UseParentMaterial = true,
        };
        _host.AddChild(_rockCanvas, forceReadableName: false,
            @internal: Node.InternalMode.Disabled);
    }

    /// <summary>
    /// Calls the relevant caches ahead of the flight view so they are filled before the first
    /// paint; the returned values are discarded.
    /// </summary>
    public void PrewarmForFlightView(bool includeSurfaceDetails)
    {
        CelestialBody body = Body;
        if (body == null)
        {
            return;
        }

        BodySurfaceTexture surfaceTexture = body.Appearance.SurfaceTexture;
        if (surfaceTexture != null && includeSurfaceDetails)
        {
            RequestSurfaceTexture(surfaceTexture);
        }

        // The size hint is the body's radius in screen pixels at the current zoom.
        BodyArtBinder.PictureTextureFor(body, body.Radius * CameraZoom);
        if (body.Appearance.Picture?.HasSurfacePicture ?? false)
        {
            BodyArtBinder.SurfacePictureTextureFor(body.Id, body.Appearance.Picture);
        }

        if (includeSurfaceDetails)
        {
            BodyRocks rocks = body.Appearance.Rocks;
            if (rocks != null && rocks.IsDrawable)
            {
                GroundColorRingCache.For(body);
            }
        }

        if (includeSurfaceDetails && body.AuthoredMaterialMask != null)
        {
            // Bodies with water pass in render geometry at 1 / CameraZoom metres per pixel; the
            // others pass only the body.
            if (body.Water != null)
            {
                MaterialChainColorCache.For(
                    body, MaterialRenderGeometry2D.For(body, 1d / CameraZoom));
            }
            else
            {
                MaterialChainColorCache.For(body);
            }
        }
    }
}
