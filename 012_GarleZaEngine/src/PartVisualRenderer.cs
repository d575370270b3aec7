/*
 * Draws one rocket part, or one engine sleeve, onto a Godot CanvasItem. Draw is the entry point
 * for parts: it tries interior art, then a piston assembly, then a static sprite with any
 * deployable pieces, and otherwise falls back by category to a tank, layered engine or propeller,
 * wheel, aero surface or a placeholder; most paths then layer appearance styles, lamp and lit
 * overlays and a seated occupant on top. Texture and tint choice goes through ResolveInstanceArt
 * (skin, tint, base style, then intrinsic art). Tiled, tapered and sleeve geometry is written into
 * one shared quad-mesh scratch from QuadMeshFor and submitted by AddQuadMesh, and the four-corner
 * paths share static scratch arrays, so each buffer must be drawn before the next method refills
 * it. Sleeves are drawn by calling ResolveEngineSleeveArt and passing its result to
 * DrawEngineSleeve.
 */
using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Maths;
using GarleZa.Mods;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Engine;

public static class PartVisualRenderer
{
    /// <summary>
    /// Fill and outline colours for the placeholder drawn when a part has no usable art; A
    /// multiplies their alpha by the state's alpha before use.
    /// </summary>
    static readonly Color MissingFill = new(1f, 0f, 0.75f, 0.42f);
    static readonly Color MissingStroke = new(1f, 0.1f, 0.9f, 0.95f);
    /// <summary>
    /// Part ids that have already produced a missing-texture warning, so each id warns at most once
    /// while this static class lives; the set only grows.
    /// </summary>
    static readonly System.Collections.Generic.HashSet<string> MissingTextureWarnings = new();
    /// <summary>
    /// Shared four-corner buffers that DrawPieceQuad, the layered propeller and rotor paths and
    /// DrawEngineSleeve refill for each quad; whatever they hold is overwritten on the next use, so
    /// they must be passed to a draw call before another method writes them.
    /// </summary>
    internal static readonly Vector2[] ScratchQuadPts = new Vector2[4];
    internal static readonly Vector2[] ScratchQuadUvs = new Vector2[4];
    internal static readonly Color[] ScratchQuadColors = new Color[4];

    /// <summary>
    /// A separate buffer set for the clipped main frame in DrawLayeredRotorAndFrame: the rotor quad
    /// already sits in ScratchQuadPts when DrawMain runs, and with rotorOnTop the rotor is drawn
    /// after the main, so reusing ScratchQuadPts here would overwrite the rotor corners.
    /// </summary>
    static readonly Vector2[] ScratchLayerMainPts = new Vector2[4];
    static readonly Vector2[] ScratchLayerMainUvs = new Vector2[4];
    static readonly Color[] ScratchLayerMainColors = new Color[4];
    /// <summary>
    /// Written by FillSleeveStripUvs for one strip and then read, and possibly U-mirrored in place,
    /// by DrawEngineSleeve before the next strip refills it.
    /// </summary>
    internal static readonly Vector2[] ScratchSleeveUvs = new Vector2[4];

    /// <summary>Shared 2x2 unit-square UVs (TL,TR,BR,BL), index-aligned with
    /// <c>ScratchQuadPts</c>. Callers must treat these as read-only.</summary>
    internal static readonly Vector2[] ScratchUnitUvs =
    [new(0f, 0f), new(1f, 0f), new(1f, 1f), new(0f, 1f)];

    /// <summary>Unit-square UVs with the horizontal axis reversed
    /// (TR,TL,BL,BR), matching the old draw -> HorizontalFlip mirror.</summary>
    internal static readonly Vector2[] ScratchMirrorUvs =
    [new(1f, 0f), new(0f, 0f), new(0f, 1f), new(1f, 1f)];

    internal const int SleeveTextureMarginCells = 2;

    /// <summary>
    /// Piston stage widths as fractions of the part width: stage 0 is 0.70, and each later stage is
    /// 0.08 narrower with a floor of 0.34, giving 0.70, 0.62, 0.54, 0.46, 0.38, 0.34 across the six
    /// allowed stages. The overlap factor treats each stage as covering 0.9 of the barrel height
    /// when the stage count is worked out.
    /// </summary>
    private const float PistonRodWidthFraction = 0.7f;
    private const float PistonStageNarrowing = 0.08f;
    private const float PistonMinStageWidthFraction = 0.34f;
    private const float PistonStageOverlap = 0.9f;
    private const int PistonMaxStages = 6;

    /// <summary>
    /// One repeat of rope art covers 0.2 m of rope length.
    /// </summary>
    private const float RopeArtRepeatMetres = 0.2f;
    /// <summary>
    /// Default number of mesh rows per vertical texture tile on a tapered tank; a higher count
    /// bends the texture more smoothly along slanted sides.
    /// </summary>
    private const int DefaultTaperRowsPerTile = 6;

    /// <summary>
    /// Stretch sleeve mesh density: 24 columns across, 3 rows per strip cell, and no more than 600
    /// rows however long the sleeve is.
    /// </summary>
    private const int StretchSleeveColumns = 24;
    private const int StretchSleeveRowsPerCell = 3;
    private const int StretchSleeveMaxRows = 600;

    /// <summary>
    /// Propeller blur ramps linearly with spin speed: none at 6 rad/s or below, full at 22 rad/s or
    /// above, so 14 rad/s gives half blur.
    /// </summary>
    private const double PropellerBlurStartRadPerSec = 6.0;
    private const double PropellerBlurFullRadPerSec = 22.0;

    /// <summary>Forces the old Polygon path for A/B comparison in the overlay
    /// dev panel.</summary>
    internal static bool DevPolygonQuads;

    /// <summary>Draws a quad as a primitive, or as a polygon when
    /// <see cref="DevPolygonQuads"/> is set.</summary>
    internal static void DrawQuad(CanvasItem c, Vector2[] points, Color[] colors, Vector2[] uvs, Texture2D texture)
    {
        // The dev flag sends every quad through DrawPolygon; counters record which path ran so the
        // overlay panel can compare costs.
        if (DevPolygonQuads)
        {
            DevCounters.Polygons++;
            c.DrawPolygon(points, colors, uvs, texture);
            return;
        }
        DevCounters.Primitives++;
        c.DrawPrimitive(points, colors, uvs, texture);
    }

    /// <summary>A quad whose corners are (near) collinear has no interior. The
    /// fan triangulation's cross-product sum is proportional to the signed area
    /// of the quad, which is zero when the four points are collinear. It is
    /// compared against the squared extent of the quad's own bounds, so a real
    /// but tiny quad is never dropped.</summary>
    internal static bool QuadIsEmpty(Vector2 a, Vector2 b, Vector2 cc, Vector2 d)
    {
        // Shoelace sum over the four edges, equal to twice the signed area. For the unit square
        // (0,0),(1,0),(1,1),(0,1) the terms are 0, 1, 1, 0, so cross is 2.
        float cross = a.X * b.Y - b.X * a.Y
            + b.X * cc.Y - cc.X * b.Y
            + cc.X * d.Y - d.X * cc.Y
            + d.X * a.Y - a.X * d.Y;
        float minX = MathF.Min(MathF.Min(a.X, b.X), MathF.Min(cc.X, d.X));
        float maxX = MathF.Max(MathF.Max(a.X, b.X), MathF.Max(cc.X, d.X));
        float minY = MathF.Min(MathF.Min(a.Y, b.Y), MathF.Min(cc.Y, d.Y));
        float maxY = MathF.Max(MathF.Max(a.Y, b.Y), MathF.Max(cc.Y, d.Y));
        // The larger side of the bounding box; squaring it makes the threshold scale with area, so
        // the test does not depend on the canvas units.
        float extent = MathF.Max(maxX - minX, maxY - minY);
        // For the unit square the threshold is 1e-6 against |cross| = 2, so it is kept; four
        // points on one line give cross 0 and are reported empty.
        return MathF.Abs(cross) <= 1e-6f * extent * extent;
    }

    public static void Draw(CanvasItem c, Rect2 r, PartDef def,
        PartRenderState? state = null)
    {
        // A null state draws with the editor defaults.
        state ??= PartRenderState.Editor;
        // Interior view (hidden UI option): a part with interior art renders
        // that art instead of its normal face.
        if (state.InteriorView && TryDrawInterior(c, r, def, state)) return;
        // Pistons take over only when the state carries a positive built length and every piston
        // piece loaded; a false return from DrawPiston lets the ordinary sprite path run instead.
        // Both this and the interior path return without the overlays drawn below.
        if (def.Piston != null && state.PistonBuiltLength > 0 && DrawPiston(c, r, def, state)) return;
        // The static sprite is drawn first so deployable pieces land on top of it.
        bool drewArt = DrawPartSpriteIfStatic(c, def, r, state);
        bool hasDeployable = def.Deploy is { Pieces.Count: > 0 };
        if (hasDeployable)
            DrawDeployable(c, r, def, state);
        // Either a sprite or deployable pieces counts as art, and the category fallbacks are
        // skipped; the overlays still run in the same order as below.
        if (drewArt | hasDeployable)
        {
            DrawAppearanceStyles(c, r, def, state);
            DrawCabinLightsOverlay(c, r, def, state);
            DrawSeatedOccupant(c, r, def, state);
            return;
        }

        // Category fallback when no static sprite or deployable drew. Fuel and fairing parts go
        // through the tank path, which also handles tapering; separators and unknown categories
        // get the placeholder.
        switch (def.Category)
        {
            case PartCategory.Fuel:
            case PartCategory.Fairing:
                DrawFuelTank(c, r, def, state);
                break;
            case PartCategory.Propulsion:
                DrawEngine(c, r, def, state);
                break;
            case PartCategory.Separator:
                DrawMissingPartTexture(c, r, def, state);
                break;
            case PartCategory.Wheel:
                DrawWheel(c, r, def, state);
                break;
            case PartCategory.Aero:
                DrawAeroSurface(c, r, def, state);
                break;
            default:
                DrawMissingPartTexture(c, r, def, state);
                break;
        }
        // Overlays are stacked in a fixed order: appearance styles over the body, then the
        // untinted face, lamp glass and lit art, and the seated occupant last so nothing covers
        // it.
        DrawAppearanceStyles(c, r, def, state);
        DrawCabinLightsOverlay(c, r, def, state);
        DrawSeatedOccupant(c, r, def, state);
    }

    private static bool DrawPiston(CanvasItem c, Rect2 r, PartDef def, PartRenderState state)
    {
        // Height the texture would have at this width with its aspect kept: a 64×128 texture drawn
        // 1 unit wide is 2 units tall.
        static float NaturalHeight(Texture2D t, float width) => width * t.GetHeight() / t.GetWidth();

        float width = r.Size.X;
        float builtLength = (float)state.PistonBuiltLength;
        if (width <= 0f || builtLength <= 0f) return false;

        // Every PistonArtCache lookup below takes this flag, which is true for part widths of 0.6
        // or more, so it chooses between two sets of piston art.
        bool small = width >= 0.6f;
        Texture2D baseTex = PistonArtCache.For(PistonArtCache.Piece.Base, small);
        Texture2D barrel = PistonArtCache.For(PistonArtCache.Piece.Barrel, small);
        Texture2D rod = PistonArtCache.For(PistonArtCache.Piece.Rod, small);
        Texture2D collar = PistonArtCache.For(PistonArtCache.Piece.Collar, small);
        Texture2D head = PistonArtCache.For(PistonArtCache.Piece.Head, small);
        // Any missing piece returns false so Draw falls back to the part's ordinary sprite.
        if (baseTex == null || barrel == null || rod == null || collar == null || head == null)
            return false;

        // The part rect's height stands for the built length. With a 200-pixel rect and a 2 m
        // built length this is 100 pixels per metre.
        float pixelsPerMetre = r.Size.Y / builtLength;
        // Drawn height includes the current extension, clamped at zero: with the example above, an
        // extension of 0.5 m gives 250 pixels.
        float totalHeight = MathF.Max(0f, (float)(builtLength + state.PistonExtension)) * pixelsPerMetre;
        float builtPixels = (float)state.PistonTravelLength * pixelsPerMetre;
        // The base, barrel and head assembly takes the shorter of the built and travel lengths, or
        // the built length when travel is zero or less. With built 2 m and travel 3 m at 100 px/m,
        // the assembly is 200 and travelPixels is 100; with travel 1 m, the assembly is 100 and
        // travelPixels is again 100.
        float assemblyPixels = MathF.Min(
            builtLength * pixelsPerMetre,
            builtPixels > 0f ? builtPixels : builtLength * pixelsPerMetre);
        float travelPixels = MathF.Max(builtLength * pixelsPerMetre, builtPixels) - assemblyPixels;

        // Base and head each keep their natural height but never more than 30% of the assembly,
        // and the barrel takes what remains, clamped at zero.
        float baseHeight = MathF.Min(NaturalHeight(baseTex, width), assemblyPixels * 0.30f);
        float headHeight = MathF.Min(NaturalHeight(head, width), assemblyPixels * 0.30f);
        float barrelHeight = MathF.Max(0f, assemblyPixels - baseHeight - headHeight);
        // Whatever drawn height lies beyond the assembly is rod, shared equally between the
        // stages.
        float rodReserve = MathF.Max(0f, totalHeight - assemblyPixels);
        // Stage count is the travel divided by 90% of the barrel height, rounded up and capped at
        // six: travel 100 over barrel 80 gives 100 / 72 ≈ 1.39, so 2 stages. No travel or no
        // barrel means no stages.
        int stageCount = travelPixels <= 0.0001f || barrelHeight <= 0.0001f
            ? 0
            : Math.Min(PistonMaxStages,
                (int)MathF.Ceiling(travelPixels / (barrelHeight * PistonStageOverlap)));

        // Only the colour of the instance art is used here: the tint or skin colour already
        // multiplied by the state's shade.
        Color shade = ResolveInstanceArt(def, state).Item2;
        // The unpainted pieces are modulated by a grey of the state's shade, so pistons darken the
        // same way as other parts without picking up tint colour.
        Color whitePaint = new(state.Shade, state.Shade, state.Shade, state.Alpha);

        // Optional tint overlays: the art's visible pattern stays in its original
        // white/cool tone and the overlay is multiplied by the chosen tint colour,
        // so a painted build keeps that pattern but not its base colour. Without
        // all four pieces the plain art is drawn.
        Texture2D barrelTint = PistonArtCache.For(PistonArtCache.Piece.BarrelTint, small);
        // Painting needs a tint or applicable skin and all four overlay pieces; if any overlay is
        // missing the plain barrel and head are drawn.
        Texture2D barrelFixed = PistonArtCache.For(PistonArtCache.Piece.BarrelFixed, small);
        Texture2D headTint = PistonArtCache.For(PistonArtCache.Piece.HeadTint, small);
        Texture2D headFixed = PistonArtCache.For(PistonArtCache.Piece.HeadFixed, small);
        bool painted = IsPainted(def, state)
            && barrelTint != null && barrelFixed != null && headTint != null && headFixed != null;

        // The base is the ground-end piece and owns the diagram seat. The head is
        // the load-bearing top plate.
        float bottom = state.PistonHeadFixed ? r.Position.Y + totalHeight : r.End.Y;
        // The bottom line everything is measured up from: with a fixed head it sits totalHeight
        // below the rect's top, so the head stays at the top and extension moves the base down;
        // otherwise the base stays on the rect's bottom. Span turns a from/to distance above that
        // line into a rect of the given width, centred horizontally, remembering that canvas Y
        // grows downward.
        Rect2 Span(float from, float to, float spanWidth)
        {
            float y = bottom - to;
            return new Rect2(r.Position.X + (width - spanWidth) * 0.5f, y,
                spanWidth, to - from);
        }

        // The barrel starts on top of the base and fills the assembly's middle.
        Rect2 barrelRect = Span(baseHeight, baseHeight + barrelHeight, width);
        if (painted)
        {
            // The fixed layer is drawn grey and the tint layer over it in the paint colour, so the
            // pattern in the fixed art survives painting.
            DrawAlongAxis(c, barrelFixed, barrelRect, whitePaint);
            DrawAlongAxis(c, barrelTint, barrelRect, shade);
        }
        else
        {
            DrawAlongAxis(c, barrel, barrelRect, whitePaint);
        }

        // Rod stages stack upward from the top of the barrel.
        float stageBottom = baseHeight + barrelHeight;
        float collarHeight = NaturalHeight(collar, width);
        for (int stage = 0; stage < stageCount; stage++)
        {
            float stageWidthFraction = MathF.Max(PistonMinStageWidthFraction,
                PistonRodWidthFraction - PistonStageNarrowing * stage);
            float stageWidth = width * stageWidthFraction;
            // Each stage gets an equal share of the rod height; with no extension beyond the
            // assembly the share is zero, no rod is drawn, and only the collars appear.
            float stageHeight = rodReserve / stageCount;
            if (stageHeight > 0.0001f)
                DrawAlongAxis(c, rod, Span(stageBottom, stageBottom + stageHeight, stageWidth), whitePaint);
            // A collar matches the width of the piece it sits on: the full-width barrel for stage
            // 0, otherwise the previous stage's width, e.g. 0.62 of the width for stage 2.
            float moduleWidth = stage == 0
                ? width
                : width * MathF.Max(PistonMinStageWidthFraction,
                    PistonRodWidthFraction - PistonStageNarrowing * (stage - 1));
            // The collar's natural height at full width is scaled by its width ratio so its aspect
            // stays constant as stages narrow.
            float collarOverhang = collarHeight * moduleWidth / width;
            // The collar hangs just below the stage's bottom, over the top of the piece beneath,
            // which covers the joint between them.
            c.DrawTextureRect(collar,
                Span(stageBottom - collarOverhang,
                    stageBottom,
                    moduleWidth),
                false, whitePaint);
            stageBottom += stageHeight;
        }
        // With no stages a single full-width collar still caps the barrel.
        if (stageCount == 0)
            c.DrawTextureRect(collar,
                Span(stageBottom - collarHeight,
                    stageBottom,
                    width), false, whitePaint);
        // Base and head are drawn last so they cover any rod or collar overlap at the two ends.
        c.DrawTextureRect(baseTex, Span(0f, baseHeight, width), false, whitePaint);
        // The head's top is at totalHeight, the full extended length above the bottom line.
        Rect2 headRect = Span(totalHeight - headHeight, totalHeight, width);
        if (painted)
        {
            c.DrawTextureRect(headFixed, headRect, false, whitePaint);
            c.DrawTextureRect(headTint, headRect, false, shade);
        }
        else
        {
            c.DrawTextureRect(head, headRect, false, whitePaint);
        }
        return true;
    }

    /// <summary>Stretches a piston member over its rect; a span with no height
    /// draws nothing.</summary>
    private static void DrawAlongAxis(CanvasItem c, Texture2D texture, Rect2 r, Color modulate)
    {
        if (r.Size.Y <= 0f) return;
        c.DrawTextureRect(texture, r, false, modulate);
    }

    /// <summary>
    /// Lamp and lit layering for any part: the untinted face over the paint, then lamp glass, then
    /// the lit art faded by the state's lit fraction.
    /// </summary>
    private static void DrawCabinLightsOverlay(CanvasItem c, Rect2 r, PartDef def, PartRenderState state)
    {
        // The intrinsic (untinted) part, drawn OVER the pour so a painted lamp
        // keeps its unpainted face/shine instead of reading as solid tinted
        // plastic.
        if (def.TextureUntintedRef != null && IsPainted(def, state))
        {
            // The untinted art is drawn at full white so its shine keeps the unpainted colours.
            Texture2D tint = PartUntintedOverlaySpriteCache.TextureFor(PartArtKey.For(def));
            if (tint != null)
                c.DrawTextureRect(tint, r, false, new Color(1f, 1f, 1f, state.Alpha));
        }

        if (def.LampGlassRef != null)
            DrawLampGlass(c, r, def, state);

        // Nothing is lit when the lit fraction is zero or the part declares no lit art.
        if (state.CabinLitFraction <= 0 || def.TextureLitRef == null) return;
        Texture2D lit = LitOverlayTexture(def, state.BaseStyleId);
        if (lit == null) return;
        // The lit art fades with both the lit fraction and the part alpha: 0.5 lit at alpha 0.8
        // gives 0.4.
        float alpha = (float)state.CabinLitFraction * state.Alpha;
        // Lamp lit overlays take the lamp colour; other lit art stays white.
        Color artTint = def.LampGlassRef != null ? LampColor(state) : new Color(1f, 1f, 1f);
        // Lamps colour their lit overlay with the lamp colour; other parts use white.
        c.DrawTextureRect(lit, r, false, new Color(artTint.R, artTint.G, artTint.B, alpha));
    }

    /// <summary>True when something is poured onto the part — the persisted
    /// tint or an applicable skin.</summary>
    private static bool IsPainted(PartDef def, PartRenderState state) =>
        state.TintRgb is not null
        || state.SkinId != null && PartSkinCatalog.TryById(state.SkinId) is { } skin && SkinAppliesTo(skin, def);

    /// <summary>The painted lit art for a part: a per-style overlay when the
    /// level supplies one for this base style, else the always-authored default.</summary>
    internal static Texture2D LitOverlayTexture(PartDef def, string? baseStyleId)
    {
        // A part without lit art gets no overlay even if a style supplies one.
        if (def.TextureLitRef == null) return null;
        if (baseStyleId != null)
        {
            // A style with lit art whose cache returns no texture falls through to the default lit
            // overlay.
            var ts = PartTextureStyleRef.ById(def.TextureStyles, baseStyleId);
            if (ts?.TextureLit != null)
            {
                var styled = PartStyleLitSpriteCache.TextureFor(PartArtKey.For(def), ts.Id);
                if (styled != null) return styled;
            }
        }

        return PartLitOverlaySpriteCache.TextureFor(PartArtKey.For(def));
    }

    private static Color LampColor(PartRenderState state)
    {
        // A tint is unpacked as 0xRRGGBB bytes, e.g. 0x336699 gives (0.2, 0.4, 0.6); without a
        // tint a fixed fallback RGB is used.
        int rgb = state.TintRgb ?? 0xFF2A2A;
        return new Color(
            ((rgb >> 16) & 0xFF) / 255f,
            ((rgb >> 8) & 0xFF) / 255f,
            (rgb & 0xFF) / 255f);
    }

    /// <summary>Standalone frosted lens: the lens art in the lamp colour, then
    /// the pure-white shine.</summary>
    private static void DrawLampGlass(CanvasItem c, Rect2 r, PartDef def, PartRenderState state)
    {
        // A part without glass art draws nothing here, not even the shine.
        Texture2D glass = PartLampGlassSpriteCache.TextureFor(PartArtKey.For(def));
        if (glass == null) return;
        Color color = LampColor(state);
        // The glass takes the lamp colour; the shine drawn after stays white so the highlight is
        // not coloured.
        c.DrawTextureRect(glass, r, false, new Color(color.R, color.G, color.B, state.Alpha));
        Texture2D shine = PartLampShineSpriteCache.TextureFor(PartArtKey.For(def));
        if (shine != null)
            c.DrawTextureRect(shine, r, false, new Color(1f, 1f, 1f, state.Alpha));
    }

    private static void DrawSeatedOccupant(CanvasItem c, Rect2 r, PartDef def, PartRenderState state)
    {
        // Only occupied open seats show an occupant.
        if (!state.SeatOccupied || def.Crew is not { OpenSeat: true }) return;
        Texture2D occupantTexture = SeatedOccupantArt.TextureFor(state.SeatAlien);
        // Zero or negative part dimensions are skipped because they are the divisors in the
        // pixels-per-metre scales passed to FrameRect.
        if (occupantTexture == null || def.Width <= 0 || def.Height <= 0) return;
        // The occupant frame size in metres lets FrameRect place it at the part's scale.
        var frame = AstronautVisual.FrameSizeMetres(occupantTexture);
        (double left, double top, double width, double height) = SeatedOccupant.FrameRect(
            def, r.Size.X / def.Width, r.Size.Y / def.Height, frame.X, frame.Y);
        // FrameRect's left and top are added to the rect's centre, so they are offsets from the
        // part's centre in pixels.
        var center = r.Position + r.Size * 0.5f;
        c.DrawTextureRect(occupantTexture, new Rect2(
            center.X + (float)left, center.Y + (float)top,
            (float)width, (float)height), false,
            new Color(1f, 1f, 1f, state.Alpha));
    }

    private static bool TryDrawInterior(CanvasItem c, Rect2 r, PartDef def, PartRenderState state)
    {
        // A part counts as a generated half here whenever its id ends with "_half", in any
        // category; IsGeneratedFairingHalf also requires the Fairing category.
        bool generated = def.Id.EndsWith("_half", StringComparison.Ordinal);
        Texture2D interior = PartInteriorSpriteCache.TextureFor(PartArtKey.For(def));
        if (interior == null) return false;
        Color modulate = new(1f, 1f, 1f, state.Alpha);
        // A generated half samples its own half of the interior art.
        Rect2 uv = new(0f, 0f, 1f, 1f);
        // For a half, ShellHalfUv narrows the UV window to one half of the shell art and says
        // whether U runs reversed.
        bool reverseU = false;
        if (generated) (uv, reverseU) = ShellHalfUv(uv, state);
        if (!HasNoTaper(state.TankTaper))
        {
            // Tapered parts draw the interior on the taper mesh with six rows, stretched once with
            // no vertical tiling. ReversedU puts U at the window's far edge with a negative width,
            // so (0.5, 0, 0.5, 1) becomes (1, 0, -0.5, 1) and U runs from 1 back to 0.5.
            DrawTaperedTexturedTank(c, r, def, state, interior, modulate, false,
                reverseU ? ReversedU(uv) : uv, verticalSegmentsPerTile: 6);
            return true;
        }
        if (reverseU)
        {
            // UVs run end->start horizontally with the vertical axis
            // unchanged: the horizontal-flip technique, not a rect resort.
            DrawTextureTileGrid(c, interior, r, modulate, 1, 1, uv, reverseU: true);
            return true;
        }
        // DrawTextureRectRegion wants a source rect in pixels, so the UV window is scaled by the
        // texture size; the final true clips sampling to that region.
        if (generated)
        {
            // The UVs select the half; draw it unflipped over the whole part rect.
            var region = interior.GetSize();
            c.DrawTextureRectRegion(interior, r,
                new Rect2(uv.Position * region, uv.Size * region),
                modulate, false, true);
            return true;
        }
        // A full part's interior is stretched over the whole rect.
        c.DrawTextureRect(interior, r, false, modulate);
        return true;
    }

    private static void DrawAppearanceStyles(CanvasItem c, Rect2 r, PartDef def, PartRenderState state)
    {
        // Paint and Surface Detail are independent styles and may overlay.
        DrawAppearanceStyle(c, r, def, state, state.MarkingStyleId, PartAppearanceChannel.Marking);
        // Surface detail draws after marking, so it lands on top where both apply.
        DrawAppearanceStyle(c, r, def, state,
            state.SurfaceStyleId, PartAppearanceChannel.Surface);
        // The solid-case cue draws only when the state asks for it.
        if (state.SolidGrain) DrawSolidCaseCue(c, r, def, state);
    }

    private static void DrawSolidCaseCue(CanvasItem c, Rect2 r, PartDef def, PartRenderState state)
    {
        // The cue is only for fuel parts with no taper object at all (zero insets still count as
        // one) and whose tank, if defined, does not set AutoTaper to false.
        if (def.Category != PartCategory.Fuel || state.TankTaper != null
            || def.Tank is { AutoTaper: false }) return;
        // The list is created once per thread and reused. SolidCaseCue.Build lays out pieces from
        // the rect's pixel size, with positions relative to the rect's top-left.
        var items = _cueItems ?? (_cueItems = new System.Collections.Generic.List<
            SolidCaseCue.Item>());
        SolidCaseCue.Build(r.Size.X, r.Size.Y, items);
        if (items.Count == 0) return;
        Texture2D band = SolidCaseCueTextures.Band, rivet = SolidCaseCueTextures.Rivet;
        // The cue fades and darkens with the part: alpha is alpha times shade, and band and rivet
        // art keep their own colours under a white modulate.
        float alpha = state.Alpha * state.Shade;
        Color gold = new(1f, 1f, 1f, alpha);
        Vector2 at = r.Position;
        for (int i = 0; i < items.Count; i++)
        {
            var it = items[i];
            var card = new Rect2(at.X + it.X, at.Y + it.Y, it.W, it.H);
            switch (it.Piece)
            {
                case SolidCaseCue.Piece.Band:
                    c.DrawTextureRect(band, card, false, gold);
                    break;
                case SolidCaseCue.Piece.Rivet:
                    c.DrawTextureRect(rivet, card, false, gold);
                    break;
                // Charring: a flat stained wash, no texture, so it cannot blur
                // at scale.
                default:
                    // Other pieces are flat rects in the item's own colour with its alpha scaled
                    // by the part's.
                    c.DrawRect(card, new Color(it.R, it.G, it.B, it.A * alpha));
                    break;
            }
        }
    }

    /// <summary>Reused per draw so steady-state drawing allocates nothing.</summary>
    [ThreadStatic] private static System.Collections.Generic.List<SolidCaseCue.Item> _cueItems;

    private static void DrawAppearanceStyle(
        CanvasItem c, Rect2 r,
        PartDef def, PartRenderState state,
        string styleId,
        PartAppearanceChannel expectedChannel)
    {
        // Styles apply only to parts with a skin tag.
        if (styleId == null || def.SkinTag == null) return;
        PartAppearanceStyleDef style = PartAppearanceStyleCatalog.TryById(styleId);
        // A style id from the wrong channel draws nothing, so a marking id in the surface slot is
        // ignored.
        if (style == null || style.Channel != expectedChannel) return;

        // The style applies only if one of its tags equals the part's skin tag exactly.
        bool applies = false;
        foreach (string tag in style.Tags)
        {
            if (tag == def.SkinTag)
            {
                applies = true;
                break;
            }
        }
        if (!applies) return;

        Texture2D overlay = PartAppearanceStyleSpriteCache.TextureFor(style.Id);
        if (overlay == null) return;
        Color modulate = new(1f, 1f, 1f, state.Alpha);
        // A generated fairing half measures its overlay against a rect twice its width, i.e. the
        // full shell, so aspect cropping matches the whole shell before one half is selected.
        bool generatedHalf = IsGeneratedFairingHalf(def);
        // The doubled rect is only used to compute the UV crop; drawing still uses the part's own
        // rect.
        Rect2 overlayRect = generatedHalf
            ? new Rect2(r.Position, new Vector2(r.Size.X * 2f, r.Size.Y))
            : r;
        // Aspect-preserving styles sample a centred crop of the overlay; others stretch the whole
        // texture.
        Rect2 overlayUv = style.PreserveAspect
            ? AspectPreservingUvRegion(overlayRect, overlay)
            : new Rect2(0f, 0f, 1f, 1f);

        // Generated halves select their physical half through UVs; full-shell
        // parts keep the full overlay.
        bool reverseU = false;
        // For a half, the window is narrowed to one half of the (possibly cropped) UV window.
        if (generatedHalf) (overlayUv, reverseU) = ShellHalfUv(overlayUv, state);

        // Surface overlays are masked by the same base art's alpha, so the
        // highlight follows the body silhouette instead of drawing a floating
        // rectangle. Windows (per-cell art) fall back to the full sheet.
        if (def.TextureCellSize == null)
        {
            // Per-cell windowed art skips masking. Otherwise the overlay is masked with the same
            // base art and UV window the body itself was drawn with.
            var (baseTex, baseUv) = AppearanceStyleArt(def, state);
            if (baseTex != null)
            {
                var masked = AppearanceStyleMaskCache.MaskedStyle(style, overlay, baseTex, baseUv, overlayUv);
                if (masked != null)
                {
                    // The masked texture is built from the overlay UV window, so it is drawn with
                    // the full window; reverseU still applies below.
                    overlay = masked;
                    overlayUv = new Rect2(0f, 0f, 1f, 1f);
                }
            }
        }

        // Tapered fuel and fairing parts draw the overlay on the taper mesh with the style's own
        // column and row counts, stretched once without vertical tiling.
        if ((def.Category == PartCategory.Fuel || def.Category == PartCategory.Fairing)
            && !HasNoTaper(state.TankTaper))
        {
            DrawTaperedTexturedTank(c, r, def, state, overlay, modulate,
                false, reverseU ? ReversedU(overlayUv) : overlayUv,
                style.TaperMeshColumns, style.TaperMeshRows);
        }
        else if (reverseU)
        {
            // Reversed U goes through the tile grid, which can swap U per quad.
            DrawTextureTileGrid(c, overlay, r, modulate, 1, 1, overlayUv, reverseU: true);
        }
        else if (overlayUv != new Rect2(0f, 0f, 1f, 1f))
        {
            var region = overlay.GetSize();
            // Cropped or half windows are drawn as a pixel source region with UV clipping.
            c.DrawTextureRectRegion(overlay, r,
                new Rect2(overlayUv.Position * region, overlayUv.Size * region),
                modulate, false, true);
        }
        else
        {
            c.DrawTextureRect(overlay, r, false, modulate);
        }
    }

    /// <summary>The base art an opaque surface overlay is masked with: the same
    /// instance resolution <see cref="ResolveInstanceArt(PartDef, PartRenderState)"/>
    /// uses (per-part skin, base style, intrinsic), so the shading matches what
    /// is under it. Generated fairing halves UV-select a half of the full shell
    /// body exactly as their own draw does.</summary>
    private static (Texture2D texture, Rect2 uv) AppearanceStyleArt(
        PartDef def, PartRenderState state)
    {
        // Fairing halves resolve art from their full definition, as their own draw does.
        Texture2D texture = ResolveInstanceArt(ArtSourceOf(def), state).Item1;
        if (!IsGeneratedFairingHalf(def))
            return (texture, new Rect2(0f, 0f, 1f, 1f));
        // Only the UV window is taken; whether the half is reversed does not affect the mask
        // source.
        return (texture, ShellHalfUv(new Rect2(0f, 0f, 1f, 1f), state).region);
    }

    private static bool IsGeneratedFairingHalf(PartDef def) =>
        def.Category == PartCategory.Fairing && def.Id.EndsWith("_half", StringComparison.Ordinal);

    /// <summary>
    /// Falls back to the half's own definition when no full definition is found.
    /// </summary>
    private static PartDef ArtSourceOf(PartDef def) =>
        IsGeneratedFairingHalf(def) ? FairingHalves.FullDefOf(def) ?? def : def;

    /// <summary>UV window + reversed-U flag for a generated half's shell art:
    /// the right half is read when the part is flagged RIGHT_HALF or mirrored,
    /// and U runs reversed when it is mirrored or flagged to reverse.</summary>
    private static (Rect2 region, bool reverseU) ShellHalfUv(Rect2 region,
        PartRenderState state)
    {
        // Mirroring both selects the right half and reverses U. A part flagged for the right half
        // but not mirrored reads the right half unreversed unless it is also flagged to reverse.
        return (TextureHalf(region, state.RightTextureHalf || state.Mirrored),
                state.Mirrored || state.ReverseTextureHalf);
    }

    /// <summary>The half of a horizontal texture region the draw paths sample:
    /// RIGHT_HALF reads the region's right half, LEFT_HALF its left half.</summary>
    private static Rect2 TextureHalf(Rect2 region, bool rightHalf)
    {
        // Halves the width from the window's left edge: (0, 0, 1, 1) becomes (0.5, 0, 0.5, 1) for
        // the right half and (0, 0, 0.5, 1) for the left.
        float halfWidth = region.Size.X * 0.5f;
        return new Rect2(
            region.Position.X + (rightHalf ? halfWidth : 0f),
            region.Position.Y,
            halfWidth,
            region.Size.Y);
    }

    /// <summary>Horizontal reverse of a UV window (the mirror draw's axis):
    /// position = the far corner, size = negated width.</summary>
    private static Rect2 ReversedU(Rect2 uv)
        => new(uv.End.X, uv.Position.Y, -uv.Size.X, uv.Size.Y);

    /// <summary>
    /// Centre-crops the texture's UVs to the destination's aspect so the art fills the rect without
    /// stretching. A 200×100 destination over a 100×100 texture keeps V from 0.25 to 0.75; a
    /// 100×200 destination keeps U from 0.25 to 0.75. A zero-height destination or texture falls
    /// back to the full window.
    /// </summary>
    private static Rect2 AspectPreservingUvRegion(Rect2 destination, Texture2D texture)
    {
        Vector2 textureSize = texture.GetSize();
        if (destination.Size.Y <= 0f || textureSize.Y <= 0f) return new Rect2(0f, 0f, 1f, 1f);
        float destinationAspect = destination.Size.X / destination.Size.Y;
        float textureAspect = textureSize.X / textureSize.Y;
        if (destinationAspect >= textureAspect)
        {
            float height = textureAspect / destinationAspect;
            return new Rect2(0f, (1f - height) * 0.5f, 1f, height);
        }

        float width = destinationAspect / textureAspect;
        return new Rect2((1f - width) * 0.5f, 0f, width, 1f);
    }

    /// <summary>Draws the part body/plating art only (no streak, thrust flame, or visual animation).</summary>
    internal static bool DrawBaseArt(CanvasItem c, Rect2 r, PartDef def)
        => DrawPartSpriteIfStatic(c, def, r, PartRenderState.Editor);

    private static bool DrawPartSpriteIfStatic(CanvasItem c, PartDef def, Rect2 r,
        PartRenderState state)
    {
        // Generated fairing halves have their own draw and return first.
        if (TryDrawGeneratedFairingHalfSprite(c, def, r, state)) return true;
        (Texture2D texture, Color modulate) = ResolveInstanceArt(def, state);
        // Expended parachutes and mated docking ports swap only the texture; the tint from
        // ResolveInstanceArt still applies.
        if (state.ParachuteExpended
            && ParachuteExpendedArtCache.For(PartArtKey.For(def)) is { } expended)
        {
            texture = expended;
        }
        // A mated docking port swaps to its mated art when one exists.
        if (state.DockMated
            && DockingMatedArtCache.For(PartArtKey.For(def)) is { } mated)
        {
            // When a part is both expended and mated, the mated art wins because it is checked
            // second.
            texture = mated;
        }
        // True for tapered fuel and fairing parts.
        bool tankTapered = (def.Category == PartCategory.Fuel || def.Category == PartCategory.Fairing)
            && !HasNoTaper(state.TankTaper);
        // Engines/wheels/aero surfaces with layered art have layered or animated
        // draw paths; the flat sprite branch here must not win over them.
        bool reserveForAnimatedEngine = LayeredEngineArtCache.For(PartArtKey.For(def)) != null;
        // Fuel parts are never drawn here and go to DrawFuelTank; tapered fairings and layered
        // propulsion, wheel or aero parts are left to their own paths. A false return sends Draw
        // to the category switch.
        if (texture != null
            && def.Category != PartCategory.Fuel
            && !tankTapered
            && !(reserveForAnimatedEngine
                && (def.Category == PartCategory.Propulsion
                    || def.Category == PartCategory.Wheel
                    || def.Category == PartCategory.Aero)))
        {
            // Fairings may drop their centre seam, ropes repeat along their length, and everything
            // else stretches or tiles by cell size.
            if (state.HideFairingCentreSeam && def.Category == PartCategory.Fairing)
                DrawTextureWithoutCentreSeamMaybeTiled(c, texture, r, def, modulate);
            else if (def.Rope != null)
                DrawRopeTextureTiled(c, texture, r, def, modulate);
            else
                DrawTextureRectMaybeTiled(c, texture, r, def, modulate);
            return true;
        }

        return false;
    }

    /// <summary>Generated fairing halves draw the full shell's art through a
    /// half-width UV window (reversed when mirrored); tapered halves use the
    /// tapered mesh with vertical tiling.</summary>
    private static bool TryDrawGeneratedFairingHalfSprite(CanvasItem c, PartDef def,
        Rect2 r, PartRenderState state)
    {
        // Only fairing parts whose id ends with "_half" take this path.
        if (!IsGeneratedFairingHalf(def)) return false;
        (Texture2D texture, Color modulate) = ResolveInstanceArt(ArtSourceOf(def), state);
        // With no art the half falls through to the ordinary sprite path, which resolves art from
        // the half's own definition.
        if (texture == null) return false;
        // The shell art's full UV window is narrowed to the half this instance shows.
        var (region, reverseU) =
            ShellHalfUv(new Rect2(0f, 0f, 1f, 1f), state);
        // Tapered halves use one column and tile vertically on the taper mesh, with U reversed
        // when the half is.
        if (!HasNoTaper(state.TankTaper))
        {
            DrawTaperedTexturedTank(c, r, def, state, texture,
                modulate, true,
                reverseU ? ReversedU(region) : region, 1);
        }
        else
        {
            DrawTextureHalfMaybeTiled(c, texture, r, def, modulate, region,
                reverseU);
        }
        return true;
    }

    private static void DrawRopeTextureTiled(CanvasItem c, Texture2D texture, Rect2 r, PartDef def, Color modulate)
    {
        // Ropes that are taller than wide, narrower than 0.4 m, or have zero height are stretched
        // once instead of tiled.
        if (def.Width < def.Height || def.Width < 0.4f || def.Height <= 0.0 || r.Size.Y <= 0f)
        {
            c.DrawTextureRect(texture, r, false, modulate);
            return;
        }

        // Holds the rect height divided by the part height in metres, i.e. pixels per metre.
        float metresPerPixel = r.Size.Y / (float)def.Height;
        // Tile count is the rope's length in metres divided by the 0.2 m repeat: a 400-pixel rope
        // at 200 px/m is 2 m, giving 10 tiles before ClampTiles.
        int tiles = PartTextureTiling.ClampTiles((int)Math.Round(r.Size.X / metresPerPixel / RopeArtRepeatMetres));
        const int tileRows = 1;
        // Each tile samples one 0.2 m slice of the art, taken from the second slice: for a 2 m
        // rope, U runs from 0.1 to 0.2.
        float uWidth = RopeArtRepeatMetres / (float)def.Width;
        DrawTextureTileGrid(c, texture, r, modulate, tiles, tileRows, new Rect2(uWidth, 0f, uWidth, 1f));
    }

    private static void DrawTextureRectMaybeTiled(CanvasItem c, Texture2D texture, Rect2 r, PartDef def, Color modulate)
    {
        // Without a cell size the texture is stretched once over the whole rect.
        if (def.TextureCellSize is not (int cellW, int cellH))
        {
            c.DrawTextureRect(texture, r, false, modulate);
            return;
        }

        // Horizontal and vertical counts come from the part's cell layout, the vertical one
        // possibly lowered by VerticalTilesFor.
        var tileCounts = TileCounts(def, r, (cellW, cellH), texture, new Rect2(0f, 0f, 1f, 1f));
        int tilesX = tileCounts.tilesX;
        int tilesY = tileCounts.tilesY;
        DrawTextureTileGrid(c, texture, r, modulate, tilesX, tilesY, new Rect2(0f, 0f, 1f, 1f));
    }

    private static void DrawTextureWithoutCentreSeamMaybeTiled(
        CanvasItem c, Texture2D texture, Rect2 r, PartDef def, Color modulate)
    {
        (int tilesX, int tilesY) = (1, 1);
        // Without a cell size the seamless draw still runs as one left/right pair.
        if (def.TextureCellSize is (int cellW, int cellH))
        {
            var tileCounts = TileCounts(def, r, (cellW, cellH), texture, new Rect2(0f, 0f, 1f, 1f));
            tilesX = tileCounts.tilesX;
            tilesY = tileCounts.tilesY;
        }

        // The strip removed is a few texels either side of the texture's centre line.
        float halfSeamU = CentreSeamHalfWidthU(texture);
        float leftEnd = 0.5f - halfSeamU;
        float rightStart = 0.5f + halfSeamU;
        // Each tile is split into two columns: the left half stops just before the seam and the
        // right half starts just after it, so the seam texels are never sampled.
        DrawTextureTileGrid(c, texture, r, modulate, tilesX, tilesY,
            new Rect2(0f, 0f, leftEnd, 1f),
            new Rect2(rightStart, 0f, 1f - rightStart, 1f));
    }

    private static float CentreSeamHalfWidthU(Texture2D texture)
    {
        float textureWidth = texture.GetSize().X;
        // Half the seam is one texel per 420 texels of width, rounded and clamped to 1–4: an
        // 840-wide texture gives 2 texels (U 2/840), a 100-wide one 1, and a 4200-wide one 4.
        float halfSeamPx = Godot.Mathf.Clamp(Godot.Mathf.Round(textureWidth / 420f), 1f, 4f);
        return halfSeamPx / textureWidth;
    }

    private static (int tilesX, int tilesY) TileCounts(
        PartDef def, Rect2 r, (int X, int Y) cellSize, Texture2D texture, Rect2 uv)
    {
        // Vertical tiles are measured against the width of one horizontal tile.
        int tilesX = PartTextureTiling.HorizontalTiles(def);
        int tilesY = VerticalTilesFor(texture, uv, PartTextureTiling.VerticalTiles(def, r.Size.Y),
            r.Size.X / tilesX, r.Size.Y);
        return (tilesX, tilesY);
    }

    /// <summary>Bracket art is sharp only while each tile holds a whole number
    /// of the source tile's rows: then every bracket-row boundary lands on a
    /// texel boundary and nearest sampling replays the source frame tile for
    /// tile. For row-uniform art the count snaps down to the uniform count.</summary>
    private static int VerticalTilesFor(Texture2D texture, Rect2 uv, int cellTiles,
        float tileWidth, float height)
    {
        // Pixel size of the sampled UV window; Abs handles reversed windows with negative width.
        var region = uv.Size.Abs() * texture.GetSize();
        int uniform = PartTextureTiling.UniformArtVerticalTiles(cellTiles,
            tileWidth, height, region.X, region.Y);
        // The lower count is used only when it is lower and the texture is row-uniform; otherwise
        // the cell count stands.
        return uniform < cellTiles && TextureRowUniformity.IsUniform(texture)
            ? uniform
            : cellTiles;
    }

    private static void DrawTextureHalfMaybeTiled(CanvasItem c, Texture2D texture, Rect2 r, PartDef def, Color modulate,
        Rect2 uv, bool reverseU)
    {
        // A half without a cell size is drawn once, with U reversal through the tile grid when
        // needed.
        if (def.TextureCellSize is not (int cellW, int cellH))
        {
            if (reverseU)
            {
                // Reversed U with the vertical axis unchanged.
                DrawTextureTileGrid(c, texture, r, modulate, 1, 1, uv, reverseU: true);
            }
            else
            {
                // Plain source->rect mapping of the selected half.
                var region = texture.GetSize();
                // The half's UVs are scaled to a pixel source region of the texture.
                c.DrawTextureRectRegion(texture, r,
                    new Rect2(uv.Position * region, uv.Size * region), modulate);
            }
            return;
        }

        // Tile counts use the half window, so the art's region size is that of the half.
        var tileCounts = TileCounts(def, r, (cellW, cellH), texture, uv);
        int tilesX = tileCounts.tilesX;
        int tilesY = tileCounts.tilesY;
        DrawTextureTileGrid(c, texture, r, modulate, tilesX, tilesY, uv, reverseU: reverseU);
    }

    private static void DrawTextureTileGrid(CanvasItem c, Texture2D texture, Rect2 r, Color modulate,
        int tilesX, int tilesY, Rect2 uv, Rect2? rightHalfUv = null,
        bool reverseU = false)
    {
        // With a second UV window every tile becomes two columns, alternating left then right: two
        // tiles give the columns L, R, L, R.
        int alternatingUvCount = rightHalfUv is null ? 1 : 2;
        int columns = tilesX * alternatingUvCount;

        // The shared mesh is sized to exactly one quad per column per row.
        var mesh = QuadMeshFor(columns * tilesY);
        // Half a texel in UV units for this texture.
        var halfTexel = new Vector2(0.5f, 0.5f) / texture.GetSize();
        // Only window edges that fall inside the texture are pulled in, so filtering at a cut does
        // not pick up texels from beyond the window.
        var leftUv = InsetInteriorUvEdges(uv, halfTexel);
        var rightUv = rightHalfUv is { } rightUnsafe
            ? InsetInteriorUvEdges(rightUnsafe, halfTexel)
            : leftUv;

        float y0 = r.Position.Y;
        for (int ty = 0; ty < tilesY; ty++)
        {
            // The last row and column end exactly at the rect's edge, so rounding in the fractions
            // cannot leave a gap.
            float y1 = ty == tilesY - 1 ? r.End.Y : r.Position.Y + r.Size.Y * (ty + 1f) / tilesY;
            float x0 = r.Position.X;
            for (int tx = 0; tx < columns; tx++)
            {
                float x1 = tx == columns - 1 ? r.End.X : r.Position.X + r.Size.X * (tx + 1f) / columns;
                Rect2 tileUv = tx % alternatingUvCount == 0 ? leftUv : rightUv;
                // Reversal swaps the two U values of each tile, mirroring within that tile's
                // window.
                float u0 = reverseU ? tileUv.End.X : tileUv.Position.X;
                float u1 = reverseU ? tileUv.Position.X : tileUv.End.X;
                // Each quad owns four consecutive vertices: TL, TR, BR, BL.
                int o = (ty * columns + tx) * 4;
                mesh.points[o]     = new Vector2(x0, y0);
                mesh.points[o + 1] = new Vector2(x1, y0);
                mesh.points[o + 2] = new Vector2(x1, y1);
                mesh.points[o + 3] = new Vector2(x0, y1);
                mesh.uvs[o]     = new Vector2(u0, tileUv.Position.Y);
                mesh.uvs[o + 1] = new Vector2(u1, tileUv.Position.Y);
                mesh.uvs[o + 2] = new Vector2(u1, tileUv.End.Y);
                mesh.uvs[o + 3] = new Vector2(u0, tileUv.End.Y);
                mesh.colors[o]     = modulate;
                mesh.colors[o + 1] = modulate;
                mesh.colors[o + 2] = modulate;
                mesh.colors[o + 3] = modulate;
                x0 = x1;
            }
            y0 = y1;
        }
        AddQuadMesh(c, mesh, texture);
    }

    private static Rect2 InsetInteriorUvEdges(Rect2 uv, Vector2 halfTexel)
    {
        // An edge moves inward by half a texel only when it lies strictly inside 0..1. For a
        // 256-wide texture a left edge at 0.5 moves to about 0.50195, while an edge at 0 or 1
        // stays, since nothing lies beyond the texture there.
        float left = uv.Position.X > 0f ? uv.Position.X + halfTexel.X : uv.Position.X;
        float top = uv.Position.Y > 0f ? uv.Position.Y + halfTexel.Y : uv.Position.Y;
        float right = uv.End.X < 1f ? uv.End.X - halfTexel.X : uv.End.X;
        float bottom = uv.End.Y < 1f ? uv.End.Y - halfTexel.Y : uv.End.Y;
        return new Rect2(left, top, right - left, bottom - top);
    }

    private static (Texture2D, Color) ResolveInstanceArt(PartDef def, PartRenderState s)
        => ResolveInstanceArt(def, s.SkinId, s.BaseStyleId, s.TintRgb, s.Alpha, s.Shade);

    /// <summary>
    /// Surface shading profile for a placed part: layered art for engines, wheels and aero
    /// surfaces that have it, else the resolved instance texture (one half of it for generated
    /// fairing halves).
    /// </summary>
    internal static PartSurfaceShadingProfile ResolveSurfaceShading(
        PartDef def, GridPart part)
    {
        // Propulsion, wheel and aero parts with layered art shade from that art; control surfaces
        // also get their resolved body texture.
        bool surfaceCarrier = def.Category is PartCategory.Propulsion
            or PartCategory.Wheel or PartCategory.Aero;
        if (surfaceCarrier && LayeredEngineArtCache.For(PartArtKey.For(def)) is { } layered)
        {
            // Instance art is resolved at full alpha and shade so the profile sees the unfaded
            // texture.
            return layered.Kind == LayeredPartKind.ControlSurface
                ? PartSurfaceShadingProfile.For(layered,
                    ResolveInstanceArt(def, part.SkinId, part.BaseStyleId,
                        part.TintRgb, 1f, 1f).Item1)
                : PartSurfaceShadingProfile.For(layered);
        }
        Texture2D texture = ResolveInstanceArt(def, part.SkinId, part.BaseStyleId,
            part.TintRgb, 1f, 1f).Item1;
        // A part with no resolvable texture has no profile.
        if (texture == null) return null;
        var profile = PartSurfaceShadingProfile.For(texture);
        // Generated fairing halves shade from one half of the shell profile, chosen by the part's
        // mirror flag.
        return IsGeneratedFairingHalf(def) ? profile.ShellHalf(part.Mirrored) : profile;
    }

    /// <summary>
    /// Shipped/live skins (tags + TintRgb) win over <see cref="PartDef.TextureStyles"/>; both fall
    /// back to intrinsic Base when the pour has no art (gradient Tinted-only, or multi-rect sheets).
    /// </summary>
    private static (Texture2D, Color) ResolveInstanceArt(
        PartDef def,
        string? skinId,
        string? baseStyleId,
        int? tintRgb,
        float alpha,
        float shade)
    {
        // White modulate at the requested alpha unless a skin or tint colours it.
        Color modulate = new(1f, 1f, 1f, alpha);
        Texture2D baseTex = null;

        // Lamps keep their authored face: skins, base styles and tints are ignored.
        if (def.LampGlassRef != null)
        {
            // Clearing the three inputs leaves lamps on their base style-free intrinsic art.
            skinId = null;
            baseStyleId = null;
            tintRgb = null;
        }

        // Whatever ById returns for this id; a null result turns off every style branch below.
        var styleRef = PartTextureStyleRef.ById(def.TextureStyles, baseStyleId);

        // A skin counts only when it exists and one of its tags matches the part's skin tag.
        if (skinId != null && PartSkinCatalog.TryById(skinId) is { } skin && SkinAppliesTo(skin, def))
        {
            if (skin.TintRgb is { } skinRgb)
            {
                // The skin's packed RGB becomes the modulate, e.g. 0x336699 gives (0.2, 0.4, 0.6).
                modulate = new Color(
                    ((skinRgb >> 16) & 0xFF) / 255f,
                    ((skinRgb >> 8) & 0xFF) / 255f,
                    (skinRgb & 0xFF) / 255f,
                    alpha);

                // Solid poured tints: style pour first, then the shipped full skin, then
                // Base+modulate.
                if (styleRef != null)
                    baseTex = PartBaseStyleSpriteCache.TextureFor(PartArtKey.For(def), styleRef.Id, true);
                // Each fallback runs only when the one before gave no texture; the last is the
                // tint-base art that takes the modulate colour.
                if (baseTex == null)
                    baseTex = PartSkinSpriteCache.TextureFor(skin.Id);
                if (baseTex == null)
                    baseTex = PartTintBaseSpriteCache.TextureFor(PartArtKey.For(def));
            }
            else
            {
                // An untinted skin supplies its own sprite and leaves the modulate white; a
                // missing sprite falls through to the later fallbacks.
                baseTex = PartSkinSpriteCache.TextureFor(skin.Id);
            }
        }

        // A persisted tint replaces any skin colour in the modulate but keeps a texture a skin
        // already chose.
        if (tintRgb is { } r)
        {
            modulate = new Color(
                ((r >> 16) & 0xFF) / 255f,
                ((r >> 8) & 0xFF) / 255f,
                (r & 0xFF) / 255f,
                alpha);

            // Style tint art comes first, then the generic tint-base art.
            if (baseTex == null && styleRef != null)
                baseTex = PartBaseStyleSpriteCache.TextureFor(PartArtKey.For(def), styleRef.Id, true);
            if (baseTex == null)
                baseTex = PartTintBaseSpriteCache.TextureFor(PartArtKey.For(def));
        }

        // An untinted style uses its plain style art (false flag) when nothing else has been
        // picked.
        if (baseTex == null && styleRef != null)
            baseTex = PartBaseStyleSpriteCache.TextureFor(PartArtKey.For(def), styleRef.Id, false);

        // Intrinsic art is the last fallback; the returned texture can still be null, which
        // callers check.
        baseTex ??= PartSpriteCache.TextureFor(PartArtKey.For(def));

        // Shade darkens RGB only and keeps alpha: tint 0x336699 at shade 0.5 gives (0.1, 0.2,
        // 0.3).
        if (shade < 1f)
            modulate = new Color(modulate.R * shade, modulate.G * shade, modulate.B * shade, modulate.A);

        return (baseTex, modulate);
    }

    /// <summary>Shipped skin for an engine's separator sleeve, using the same tag/tint rules as
    /// the engine draw path (<see cref="ResolveInstanceArt(PartDef, PartRenderState)"/>).</summary>
    internal static PartSkinDef AppliedSkin(PartDef def, string skinId)
    {
        // Null part or id means no skin.
        if (def == null || skinId == null) return null;
        var skin = PartSkinCatalog.TryById(skinId);
        return skin != null && SkinAppliesTo(skin, def) ? skin : null;
    }

    private static bool SkinAppliesTo(PartSkinDef skin, PartDef def)
    {
        // Untagged parts never take skins; tags are compared as exact, case-sensitive strings.
        if (def.SkinTag == null) return false;
        IReadOnlyList<string> tags = skin.Tags;
        for (int i = 0; i < tags.Count; i++)
            if (tags[i] == def.SkinTag) return true;
        return false;
    }

    private static void DrawFuelTank(
        CanvasItem c, Rect2 r, PartDef def, PartRenderState s)
    {
        // Tanks use the instance art and fall back to the placeholder when none resolves.
        var (texture, modulate) = ResolveInstanceArt(def, s);
        if (texture == null)
        {
            DrawMissingPartTexture(c, r, def, s);
            return;
        }

        // Untapered tanks stretch or tile by cell size like other sprites.
        if (HasNoTaper(s.TankTaper))
        {
            DrawTextureRectMaybeTiled(c, texture, r, def, modulate);
            return;
        }

        // A fairing uses two columns so the mesh has a column boundary on the centre line, where
        // the seam gap can be skipped; fuel tanks use one column.
        bool wholeFairingSeam = def.Category == PartCategory.Fairing;
        int horizontalSegments = wholeFairingSeam ? 2 : 1;
        // The gap is the seam half width plus half a texel, so filtering at the cut stays clear of
        // the seam; without seam hiding it is zero.
        float centreGapU = wholeFairingSeam && s.HideFairingCentreSeam
            ? CentreSeamHalfWidthU(texture) + 0.5f / texture.GetSize().X
            : 0f;
        DrawTaperedTexturedTank(c, r, def, s, texture, modulate,
            horizontalSegments: horizontalSegments, centreGapU: centreGapU);
    }

    /// <summary>Draws a texture over a tapered tank outline as a quad mesh.
    /// Columns on the right half skip the centre gap; rows repeat the UV window
    /// once per vertical tile.</summary>
    private static void DrawTaperedTexturedTank(CanvasItem c, Rect2 r, PartDef def, PartRenderState s,
        Texture2D texture, Color modulate, bool tileVertically = true, Rect2? uvRegion = null,
        int horizontalSegments = 1, int verticalSegmentsPerTile = DefaultTaperRowsPerTile,
        float centreGapU = 0f)
    {
        // Column count is kept between 1 and 256.
        horizontalSegments = Math.Clamp(horizontalSegments, 1, 256);
        // An odd column count has no boundary on the centre line, so the gap is dropped.
        if (horizontalSegments % 2 != 0) centreGapU = 0f;
        // spanU is the share of U actually sampled across the width; the left half reads
        // 0..0.5−gap and the right half 0.5+gap..1. With gap 0.01 that is 0..0.49 and 0.51..1.
        float spanU = 1f - 2f * centreGapU;
        Rect2 uv = uvRegion ?? new Rect2(0f, 0f, 1f, 1f);
        int tilesY = 1;
        if (tileVertically)
        {
            // Vertical tiling follows the cell layout, possibly lowered for row-uniform art.
            int cellTiles = PartTextureTiling.VerticalTiles(def, r.Size.Y);
            tilesY = VerticalTilesFor(texture, uv, cellTiles, r.Size.X, r.Size.Y);
            // Rows per tile are scaled up when the tile count drops, rounding up, to keep the
            // overall row density: 6 rows for 4 cells drawn as 2 tiles gives (24 + 1) / 2 = 12.
            verticalSegmentsPerTile = (verticalSegmentsPerTile * cellTiles + tilesY - 1) / tilesY;
        }
        // PartTextureTiling then has the final say on rows per tile for this tile count.
        verticalSegmentsPerTile = PartTextureTiling.TaperRowsPerTile(tilesY, verticalSegmentsPerTile);
        int rows = tilesY * verticalSegmentsPerTile;
        var mesh = QuadMeshFor(horizontalSegments * rows);
        float rowStep = 1f / rows;
        float tileRowStep = 1f / verticalSegmentsPerTile;
        float columnStep = 1f / horizontalSegments;
        for (int row = 0; row < rows; row++)
        {
            float y0 = row * rowStep;
            float y1 = (row + 1) * rowStep;
            // V restarts at the window's top for each tile, so the art repeats once per tile.
            float t0 = row % verticalSegmentsPerTile * tileRowStep;
            float t1 = t0 + tileRowStep;
            float v0 = uv.Position.Y + uv.Size.Y * t0;
            float v1 = uv.Position.Y + uv.Size.Y * t1;
            for (int col = 0; col < horizontalSegments; col++)
            {
                float x0 = col * columnStep;
                float x1 = (col + 1) * columnStep;
                // Right-half columns are shifted by 2 × gap, which together with the spanU scale
                // places them after the gap; left columns are unshifted.
                float shift = col * 2 >= horizontalSegments ? 0.5f + centreGapU - 0.5f * spanU : 0f;
                float u0 = uv.Position.X + uv.Size.X * (x0 * spanU + shift);
                float u1 = uv.Position.X + uv.Size.X * (x1 * spanU + shift);
                int o = (row * horizontalSegments + col) * 4;
                // TankPoint maps the row and column fractions onto the tapered outline, so the
                // same UVs bend with the slanted sides.
                mesh.points[o]     = TankPoint(r, s.TankTaper, y0, x0);
                mesh.points[o + 1] = TankPoint(r, s.TankTaper, y0, x1);
                mesh.points[o + 2] = TankPoint(r, s.TankTaper, y1, x1);
                mesh.points[o + 3] = TankPoint(r, s.TankTaper, y1, x0);
                mesh.uvs[o]     = new Vector2(u0, v0);
                mesh.uvs[o + 1] = new Vector2(u1, v0);
                mesh.uvs[o + 2] = new Vector2(u1, v1);
                mesh.uvs[o + 3] = new Vector2(u0, v1);
                mesh.colors[o]     = modulate;
                mesh.colors[o + 1] = modulate;
                mesh.colors[o + 2] = modulate;
                mesh.colors[o + 3] = modulate;
            }
        }
        AddQuadMesh(c, mesh, texture);
    }

    /// <summary>Shared scratch for per-quad meshes (non-reentrant by design;
    /// callers must consume the points before the next request).</summary>
    private static (Vector2[] points, Color[] colors, Vector2[] uvs, int[] indices)
        _quadMeshScratch;

    private static (Vector2[] points, Color[] colors, Vector2[] uvs, int[] indices) QuadMeshFor(int quadCount)
    {
        // Arrays are reallocated only when the vertex count changes; otherwise the same arrays
        // return with the previous caller's contents, so every caller writes all four points, UVs
        // and colours of each quad.
        int vertexCount = quadCount * 4;
        if (_quadMeshScratch.points == null || _quadMeshScratch.points.Length != vertexCount)
        {
            var indices = new int[quadCount * 6];
            for (int q = 0; q < quadCount; q++)
            {
                // Each quad is two triangles sharing the TL-BR diagonal: quad 1 uses vertices 4–7
                // and indices 4, 5, 6, 4, 6, 7.
                int v = q * 4, o = q * 6;
                indices[o] = v; indices[o + 1] = v + 1; indices[o + 2] = v + 2;
                indices[o + 3] = v; indices[o + 4] = v + 2; indices[o + 5] = v + 3;
            }

            _quadMeshScratch = (new Vector2[vertexCount], new Color[vertexCount],
                new Vector2[vertexCount], indices);
        }

        return _quadMeshScratch;
    }

    /// <summary>Batches up to this many quads stay on the direct DrawPrimitive
    /// path; larger batches are submitted as one triangle array.</summary>
    internal const int MaxPrimitiveMeshQuads = 16;

    /// <summary>Submits a quad batch: small batches as one DrawPrimitive per
    /// quad, larger ones (or any batch while <see cref="DevPolygonQuads"/> is
    /// set) as a single triangle array on the canvas item.</summary>
    private static void AddQuadMesh(CanvasItem c,
        (Vector2[] points, Color[] colors, Vector2[] uvs, int[] indices) mesh,
        Texture2D texture)
    {
        // QuadMeshFor sizes the arrays exactly, so the array length gives the quad count that was
        // requested.
        int quadCount = mesh.points.Length / 4;
        if (quadCount <= MaxPrimitiveMeshQuads && !DevPolygonQuads)
        {
            DevCounters.MeshPrimitiveQuads += quadCount;
            for (int q = 0; q < quadCount; q++)
            {
                int o = q * 4;
                for (int i = 0; i < 4; i++)
                {
                    // DrawPrimitive takes whole arrays, so each quad's four vertices are copied
                    // into four-element buffers.
                    ScratchMeshPts[i] = mesh.points[o + i];
                    ScratchMeshUvs[i] = mesh.uvs[o + i];
                    ScratchMeshCols[i] = mesh.colors[o + i];
                }
                c.DrawPrimitive(ScratchMeshPts, ScratchMeshCols, ScratchMeshUvs, texture);
            }
            return;
        }
        DevCounters.MeshArrays++;
        DevCounters.MeshArrayQuads += quadCount;
        // One triangle-array submission on the item's RID draws the whole batch with the shared
        // indices; the two nulls leave out bones and weights.
        RenderingServer.CanvasItemAddTriangleArray(c.GetCanvasItem(),
            mesh.indices, mesh.points, mesh.colors, mesh.uvs,
            null, null, texture.GetRid());
    }

    /// <summary>
    /// Kept apart from the ScratchQuad buffers so a mesh submission cannot overwrite a quad another
    /// method has filled but not yet drawn.
    /// </summary>
    private static readonly Vector2[] ScratchMeshPts = new Vector2[4];
    private static readonly Vector2[] ScratchMeshUvs = new Vector2[4];
    private static readonly Color[] ScratchMeshCols = new Color[4];

    /// <summary>Dev-panel counters for the mesh cost probe: primitive and
    /// polygon quads, skipped empty quads, and triangle-array submissions.</summary>
    internal static class DevCounters
    {
        /// <summary>
        /// Cumulative counts read by the dev panel and cleared by Reset.
        /// </summary>
        public static long Primitives, Polygons, EmptySkipped;
        public static long MeshArrays, MeshArrayQuads, MeshPrimitiveQuads;

        public static void Reset() =>
            Primitives = Polygons = EmptySkipped =
            MeshArrays = MeshArrayQuads = MeshPrimitiveQuads = 0;
    }

    /// <summary>
    /// UVs for each sub-quad of a scrolled piece in DrawPieceQuad.
    /// </summary>
    private static readonly Vector2[] ScratchScrollUvs = new Vector2[4];

    /// <summary>Fills <see cref="ScratchSleeveUvs"/> for strip <paramref name="dy"/>: a U window centred
    /// on the texture that follows the strip's cross-section at its near and far depths, and a V span
    /// of the strip's depth.</summary>
    internal static void FillSleeveStripUvs(EngineSleeveResolver.Sleeve sleeve, int dy)
    {
        // Length has a tiny floor so a zero-length sleeve does not divide by zero.
        double length = Math.Max(1e-6, sleeve.LengthCells);
        // Cross-section widths at the base and at the top.
        double cross0 = Math.Abs(sleeve.Cross1 - sleeve.Cross0);
        double topCross0 = Math.Abs(sleeve.TopCross1 - sleeve.TopCross0);
        double stripCells = sleeve.StripCells;
        // The U window is the cross-section as a share of the base width plus four strip widths,
        // centred on 0.5: base width 4 with strip 1 gives 8, so U runs from 0.25 to 0.75.
        double baseCross = Math.Max(1e-6, cross0 + 4.0 * stripCells);
        (double nearDepth, double farDepth) = sleeve.StripDepths(dy);
        // The strip's near and far depths as fractions of the sleeve length.
        double t0 = nearDepth / length;
        double t1 = farDepth / length;
        // The cross-section widens or narrows linearly from base to top, so each strip end gets
        // its own width.
        double cross0At = cross0 + (topCross0 - cross0) * t0;
        double cross1At = cross0 + (topCross0 - cross0) * t1;
        // Half-widths are clamped to 0..0.5 so the window never leaves the texture.
        float du0 = Mathf.Clamp((float)(cross0At / (2.0 * baseCross)), 0f, 0.5f);
        float du1 = Mathf.Clamp((float)(cross1At / (2.0 * baseCross)), 0f, 0.5f);
        // A full strip spans V 0..1; a shorter strip samples only its share.
        float dv = (float)Math.Clamp((farDepth - nearDepth) / stripCells, 0.0, 1.0);
        // Vertices 0 and 1 take the far-depth width at V 0, and 2 and 3 the near width at V dv,
        // matching StripQuad's corner order.
        ScratchSleeveUvs[0] = new Vector2(0.5f - du1, 0f); ScratchSleeveUvs[1] = new Vector2(0.5f + du1, 0f);
        ScratchSleeveUvs[2] = new Vector2(0.5f + du0, dv); ScratchSleeveUvs[3] = new Vector2(0.5f - du0, dv);
    }

    /// <summary>
    /// Everything DrawEngineSleeve needs, resolved once: body and cap textures, the base colour,
    /// each overlay style and texture, the overlay colour, whether the sleeve stretches, and
    /// whether the art is mirrored.
    /// </summary>
    internal readonly record struct EngineSleeveArt(
        Texture2D Texture,
        Texture2D CapTexture,
        Texture2D ShortCapTexture,
        Color BaseModulate,
        PartAppearanceStyleDef Marking,
        Texture2D MarkingTexture,
        PartAppearanceStyleDef Surface,
        Texture2D SurfaceTexture,
        Color OverlayModulate,
        bool Stretch,
        bool MirroredArt = false);

    internal static EngineSleeveArt? ResolveEngineSleeveArt(PartDef separatorDef,
        string skinId, string markingStyleId, string surfaceStyleId,
        int? tintRgb, float alpha, bool mirrored = false)
    {
        // Without a separator or body art there is no sleeve to draw.
        if (separatorDef == null) return null;

        // Start with the intrinsic (untinted) sprite.
        Texture2D texture = EngineSleeveTextureCache.For(PartArtKey.For(separatorDef));
        if (texture == null) return null;
        // The cap textures may be null; draws fall back to the body texture.
        Texture2D capTexture = EngineSleeveTextureCache.CapFor(PartArtKey.For(separatorDef));
        Texture2D shortCapTexture = EngineSleeveTextureCache.CapShortFor(PartArtKey.For(separatorDef));

        // Default to intrinsic colors.
        Color baseModulate = new(1f, 1f, 1f, alpha);

        // Apply shipped skin tint if the skin applies to this part type.
        int? skinTint = AppliedSkin(separatorDef, skinId)?.TintRgb;
        // An explicit tint wins over the skin's tint; only the skin's colour is used here, never a
        // skin sprite.
        int? effectiveTint = tintRgb ?? skinTint;

        // A tint switches to the white variants of body and caps so the colour multiplies cleanly,
        // keeping the intrinsic art where no white variant exists.
        if (effectiveTint is { } rgb)
        {
            baseModulate = new Color(
                ((rgb >> 16) & 0xFF) / 255f,
                ((rgb >> 8) & 0xFF) / 255f,
                (rgb & 0xFF) / 255f,
                alpha);
            texture = EngineSleeveTextureCache.WhiteFor(PartArtKey.For(separatorDef)) ?? texture;
            capTexture = EngineSleeveTextureCache.CapWhiteFor(PartArtKey.For(separatorDef)) ?? capTexture;
            shortCapTexture = EngineSleeveTextureCache.CapShortWhiteFor(PartArtKey.For(separatorDef)) ?? shortCapTexture;
        }

        // Resolve Paint and Surface Detail independently.
        (PartAppearanceStyleDef markingStyle, Texture2D markingTexture) = AppliedAppearanceStyle(separatorDef,
            markingStyleId, PartAppearanceChannel.Marking);
        (PartAppearanceStyleDef surfaceStyle, Texture2D surfaceTexture) = AppliedAppearanceStyle(separatorDef,
            surfaceStyleId, PartAppearanceChannel.Surface);

        // Stretching is a property of the separator definition.
        bool stretch = separatorDef.Separator?.SleeveStretch ?? false;

        // Overlays keep their own colours: their modulate is white at the part's alpha.
        return new EngineSleeveArt(
            texture,
            capTexture,
            shortCapTexture,
            baseModulate,
            markingStyle,
            markingTexture,
            surfaceStyle,
            surfaceTexture,
            new Color(1f, 1f, 1f, alpha),
            stretch,
            mirrored);
    }

    /// <summary>Returns a style's matching overlay only when it applies to the attached base tag and
    /// has sprite art. Marking and Surface selections ask for their own channel and may stack.</summary>
    private static (PartAppearanceStyleDef style, Texture2D texture) AppliedAppearanceStyle(
        PartDef def,
        string styleId,
        PartAppearanceChannel channel)
    {
        // Same gating as DrawAppearanceStyle: a style id and a skin tag are both needed.
        if (styleId == null || def.SkinTag == null) return (null, null);

        var style = PartAppearanceStyleCatalog.TryById(styleId);
        // A style for the other channel resolves to nothing.
        if (style == null || style.Channel != channel) return (null, null);

        // Check if the attached part matches any of the style's tags.
        for (int i = 0; i < style.Tags.Count; i++)
            if (style.Tags[i] == def.SkinTag)
            {
                var tex = PartAppearanceStyleSpriteCache.TextureFor(style.Id);
                if (tex != null) return (style, tex);
                // A matching tag with no art still returns nothing.
                return (null, null);
            }

        // No tag matched.
        return (null, null);
    }

    /// <summary>
    /// Grid coordinates are taken relative to gridOrigin, with grid Z going into canvas Y, before
    /// the transform.
    /// </summary>
    private static Vector2 MapSleevePoint(Transform2D gridToCanvas, Vec2D gridOrigin, (double X, double Z) point)
        => gridToCanvas * new Vector2((float)(point.X - gridOrigin.X), (float)(point.Z - gridOrigin.Y));

    internal static void DrawEngineSleeve(CanvasItem canvas,
        EngineSleeveResolver.Sleeve sleeve,
        Transform2D gridToCanvas,
        Vec2D gridOrigin,
        EngineSleeveArt art)
    {
        // Stretch sleeves draw a smooth mesh; overlays then go on top in the same order as the
        // strip path.
        if (art.Stretch)
        {
            DrawStretchedSleeve(canvas, sleeve, gridToCanvas, gridOrigin, art);
            DrawEngineSleeveAppearance(canvas, sleeve, gridToCanvas, gridOrigin,
                art.Marking, art.MarkingTexture, art.OverlayModulate, art.MirroredArt);
            DrawEngineSleeveAppearance(canvas, sleeve, gridToCanvas, gridOrigin,
                art.Surface, art.SurfaceTexture, art.OverlayModulate, art.MirroredArt);
            return;
        }

        // The body uses the shared quad buffers, which DrawQuad consumes before the next strip
        // refills them.
        var quad = ScratchQuadPts;
        var colors = ScratchQuadColors;
        // One colour for every strip, so the buffer is filled once outside the loop.
        colors[0] = colors[1] = colors[2] = colors[3] = art.BaseModulate;
        int strips = sleeve.StripCount;
        for (int dy = 0; dy < strips; dy++)
        {
            // StripQuad gives the strip's four corners in grid coordinates.
            var (p00, p10, p11, p01) = sleeve.StripQuad(dy);
            quad[0] = MapSleevePoint(gridToCanvas, gridOrigin, p00);
            quad[1] = MapSleevePoint(gridToCanvas, gridOrigin, p10);
            quad[2] = MapSleevePoint(gridToCanvas, gridOrigin, p11);
            quad[3] = MapSleevePoint(gridToCanvas, gridOrigin, p01);
            // ScratchSleeveUvs is refilled for every strip, so mirroring it in place affects only
            // this strip.
            var uvs = ScratchSleeveUvs;
            FillSleeveStripUvs(sleeve, dy);
            // Mirrored art flips U about the texture centre.
            if (art.MirroredArt)
                for (int i = 0; i < 4; i++) uvs[i] = new Vector2(1f - uvs[i].X, uvs[i].Y);
            // Bottom (nearest) strip uses the cap variant; the rest use the body sprite.
            bool isBottomStrip = dy == strips - 1;
            // Body art unless this is the last strip.
            Texture2D drawTex = art.Texture;
            // Sleeves shorter than three strips use the short cap variant.
            Texture2D drawCapTex = strips < 3
                ? (art.ShortCapTexture ?? art.Texture)
                : (art.CapTexture ?? art.Texture);
            // The last strip takes the cap; two strips, for instance, give one body strip and one
            // short cap.
            if (isBottomStrip)
            {
                drawTex = drawCapTex;
            }
            DrawQuad(canvas, quad, colors, uvs, drawTex);
        }
        // Marking then surface overlays, each as its own mesh over the full sleeve.
        DrawEngineSleeveAppearance(canvas, sleeve, gridToCanvas, gridOrigin,
            art.Marking, art.MarkingTexture, art.OverlayModulate, art.MirroredArt);
        DrawEngineSleeveAppearance(canvas, sleeve, gridToCanvas, gridOrigin,
            art.Surface, art.SurfaceTexture, art.OverlayModulate, art.MirroredArt);
    }

    /// <summary>The stretch sleeve draws smooth quad meshes (24 columns, 3 rows
    /// per cell, at most 600 rows): the body over the full length, then the
    /// cap over the last strip. The U window matches
    /// <see cref="FillSleeveStripUvs"/>'s base span.</summary>
    private static void DrawStretchedSleeve(CanvasItem canvas,
        EngineSleeveResolver.Sleeve sleeve, Transform2D gridToCanvas,
        Vec2D gridOrigin, EngineSleeveArt art)
    {
        // At least one strip cell is used.
        int cells = Math.Max(1, sleeve.StripCount);
        double cross0 = Math.Abs(sleeve.Cross1 - sleeve.Cross0);
        // Same base U half-width as FillSleeveStripUvs, but unclamped.
        float du = (float)(cross0 / (2.0 * (cross0 + 4.0 * sleeve.StripCells)));
        // MirroredArt reverses the U window.
        float uA = art.MirroredArt ? 0.5f + du : 0.5f - du;
        // Mirrored art swaps the window's ends.
        float uB = art.MirroredArt ? 0.5f - du : 0.5f + du;
        // The body spans the whole length with V running from 1 down to 0 along it.
        DrawSleeveGrid(canvas, sleeve, gridToCanvas, gridOrigin, art.Texture,
            art.BaseModulate, 0.0, 1.0, uA, uB, 1f, 0f, cells);
        // Fewer than three cells use the short cap.
        Texture2D capTex = cells < 3 ? (art.ShortCapTexture ?? art.Texture)
            : (art.CapTexture ?? art.Texture);
        // The cap covers the last strip's length: length 10 with strip 1 gives a span from 0.9 to
        // 1.
        double fromBase = Math.Max(0.0, (sleeve.LengthCells - sleeve.StripCells)
            / sleeve.LengthCells);
        // The cap is drawn as a single-cell grid over the body.
        DrawSleeveGrid(canvas, sleeve, gridToCanvas, gridOrigin, capTex,
            art.BaseModulate, fromBase, 1.0, uA, uB, 1f, 0f, 1);
    }

    private static void DrawSleeveGrid(CanvasItem canvas,
        EngineSleeveResolver.Sleeve sleeve, Transform2D gridToCanvas,
        Vec2D gridOrigin, Texture2D texture, Color modulate,
        double t0, double t1, float uLeft, float uRight, float vNear,
        float vFar, int cells)
    {
        // Three rows per cell, clamped to 1..600: 5 cells give 15 rows, 250 cells give 600.
        int rows = Math.Clamp(cells * StretchSleeveRowsPerCell, 1, StretchSleeveMaxRows);
        // With 24 columns every row is more than the 16-quad limit, so these meshes go through the
        // triangle-array path unless the dev flag is set.
        var mesh = QuadMeshFor(StretchSleeveColumns * rows);
        double length = sleeve.LengthCells;
        for (int qy = 0; qy < rows; qy++)
        {
            // Row bounds as fractions of sleeve length between t0 and t1.
            double row0 = t0 + (t1 - t0) * qy / rows;
            double row1 = t0 + (t1 - t0) * (qy + 1) / rows;
            // Each cross edge is interpolated between its base and top values at both ends of the
            // row, so the mesh follows a tapering sleeve.
            double rowCross0 = SleeveLerp(sleeve.Cross0, sleeve.TopCross0, row0);
            double rowCross1 = SleeveLerp(sleeve.Cross1, sleeve.TopCross1, row0);
            double rowCross0Bottom = SleeveLerp(sleeve.Cross0, sleeve.TopCross0, row1);
            double rowCross1Bottom = SleeveLerp(sleeve.Cross1, sleeve.TopCross1, row1);
            // V runs linearly from vNear to vFar over the rows.
            float v0 = vNear + (vFar - vNear) * qy / rows;
            float v1 = vNear + (vFar - vNear) * (qy + 1) / rows;
            for (int qx = 0; qx < StretchSleeveColumns; qx++)
            {
                // Column fractions across the cross-section; U follows them from uLeft to uRight.
                double c0 = (double)qx / StretchSleeveColumns, c1 = (double)(qx + 1) / StretchSleeveColumns;
                float u0 = uLeft + (uRight - uLeft) * (float)c0;
                float u1 = uLeft + (uRight - uLeft) * (float)c1;
                // PointAt takes a cross-section position and a depth in cells.
                var topLeft = sleeve.PointAt(SleeveLerp(rowCross0, rowCross1, c0), row0 * length);
                var topRight = sleeve.PointAt(SleeveLerp(rowCross0, rowCross1, c1), row0 * length);
                var bottomRight = sleeve.PointAt(SleeveLerp(rowCross0Bottom, rowCross1Bottom, c1), row1 * length);
                var bottomLeft = sleeve.PointAt(SleeveLerp(rowCross0Bottom, rowCross1Bottom, c0), row1 * length);
                // Same quad layout as the other meshes: TL, TR, BR, BL.
                int o = (qy * StretchSleeveColumns + qx) * 4;
                mesh.points[o] = MapSleevePoint(gridToCanvas, gridOrigin, topLeft);
                mesh.points[o + 1] = MapSleevePoint(gridToCanvas, gridOrigin, topRight);
                mesh.points[o + 2] = MapSleevePoint(gridToCanvas, gridOrigin, bottomRight);
                mesh.points[o + 3] = MapSleevePoint(gridToCanvas, gridOrigin, bottomLeft);
                mesh.uvs[o] = new Vector2(u0, v0); mesh.uvs[o + 1] = new Vector2(u1, v0);
                mesh.uvs[o + 2] = new Vector2(u1, v1); mesh.uvs[o + 3] = new Vector2(u0, v1);
                mesh.colors[o] = mesh.colors[o + 1] = mesh.colors[o + 2] = mesh.colors[o + 3] = modulate;
            }
        }
        // The whole grid goes out as one batch.
        AddQuadMesh(canvas, mesh, texture);
    }

    private static void DrawEngineSleeveAppearance(CanvasItem canvas,
        EngineSleeveResolver.Sleeve sleeve, Transform2D gridToCanvas,
        Vec2D gridOrigin, PartAppearanceStyleDef style, Texture2D texture, Color modulate,
        bool mirrored)
    {
        // Nothing is drawn for a missing style, missing texture or non-positive length.
        if (style == null || texture == null || sleeve.LengthCells <= 0.0) return;
        // The style's mesh density, clamped to 1..256 on both axes.
        int columns = Math.Clamp(style.TaperMeshColumns, 1, 256);
        int rows = Math.Clamp(style.TaperMeshRows, 1, 256);
        var mesh = QuadMeshFor(columns * rows);
        // The source rect is the sleeve's size in cells, so aspect-preserving styles crop to the
        // sleeve's shape.
        var sourceRect = new Rect2(0f, 0f,
            (float)Math.Abs(sleeve.Cross1 - sleeve.Cross0), (float)sleeve.LengthCells);
        Rect2 sourceUv = style.PreserveAspect ? AspectPreservingUvRegion(sourceRect, texture) : new Rect2(0f, 0f, 1f, 1f);
        for (int qy = 0; qy < rows; qy++)
        {
            // Overlay rows run from the far end toward the base.
            float fromFraction = (float)qy / rows;
            float toFraction = (float)(qy + 1) / rows;
            // Distance counts down from the full length: with 4 rows over 8 cells, row 0 covers 8
            // to 6 and the last row 2 to 0, so V 0 lies at the far end.
            double fromDistance = sleeve.LengthCells * (1.0 - fromFraction);
            double toDistance = sleeve.LengthCells * (1.0 - toFraction);
            // T here equals 1 minus the row fraction.
            double fromT = fromDistance / sleeve.LengthCells;
            double toT = toDistance / sleeve.LengthCells;
            // Cross edges are interpolated at both row ends as in DrawSleeveGrid.
            double fromCross0 = SleeveLerp(sleeve.Cross0, sleeve.TopCross0, fromT);
            double fromCross1 = SleeveLerp(sleeve.Cross1, sleeve.TopCross1, fromT);
            double toCross0 = SleeveLerp(sleeve.Cross0, sleeve.TopCross0, toT);
            double toCross1 = SleeveLerp(sleeve.Cross1, sleeve.TopCross1, toT);
            // V follows the row fraction within the cropped window.
            float v0 = sourceUv.Position.Y + sourceUv.Size.Y * fromFraction;
            float v1 = sourceUv.Position.Y + sourceUv.Size.Y * toFraction;
            for (int qx = 0; qx < columns; qx++)
            {
                float fromColumn = (float)qx / columns;
                float toColumn = (float)(qx + 1) / columns;
                // Mirroring reverses U inside the window rather than over the whole texture.
                float u0 = sourceUv.Position.X + sourceUv.Size.X * (mirrored ? 1f - fromColumn : fromColumn);
                float u1 = sourceUv.Position.X + sourceUv.Size.X * (mirrored ? 1f - toColumn : toColumn);
                // Corners are placed by cross-section position at the row's two distances.
                var topLeft = sleeve.PointAt(SleeveLerp(fromCross0, fromCross1, fromColumn), fromDistance);
                var topRight = sleeve.PointAt(SleeveLerp(fromCross0, fromCross1, toColumn), fromDistance);
                var bottomRight = sleeve.PointAt(SleeveLerp(toCross0, toCross1, toColumn), toDistance);
                var bottomLeft = sleeve.PointAt(SleeveLerp(toCross0, toCross1, fromColumn), toDistance);
                int o = (qy * columns + qx) * 4;
                mesh.points[o] = MapSleevePoint(gridToCanvas, gridOrigin, topLeft);
                mesh.points[o + 1] = MapSleevePoint(gridToCanvas, gridOrigin, topRight);
                mesh.points[o + 2] = MapSleevePoint(gridToCanvas, gridOrigin, bottomRight);
                mesh.points[o + 3] = MapSleevePoint(gridToCanvas, gridOrigin, bottomLeft);
                mesh.uvs[o] = new Vector2(u0, v0); mesh.uvs[o + 1] = new Vector2(u1, v0);
                mesh.uvs[o + 2] = new Vector2(u1, v1); mesh.uvs[o + 3] = new Vector2(u0, v1);
                mesh.colors[o] = mesh.colors[o + 1] = mesh.colors[o + 2] = mesh.colors[o + 3] = modulate;
            }
        }
        // Each overlay is one batch.
        AddQuadMesh(canvas, mesh, texture);
    }

    private static double SleeveLerp(double a, double b, double t) => a + (b - a) * t;

    /// <summary>
    /// A taper whose four insets are all within 1e-6 of zero is treated as no taper.
    /// </summary>
    private static bool HasNoTaper(TankTaper taper)
        => taper == null
        || (Math.Abs(taper.TopLeftInset) <= 1e-6
            && Math.Abs(taper.TopRightInset) <= 1e-6
            && Math.Abs(taper.BottomLeftInset) <= 1e-6
            && Math.Abs(taper.BottomRightInset) <= 1e-6);

    private static Vector2 TankPoint(
        Rect2 r,
        TankTaper taper,
        float yFraction,
        float xFraction)
    {
        // Fractions are clamped so points never leave the tapered outline.
        yFraction = Math.Clamp(yFraction, 0f, 1f);
        xFraction = Math.Clamp(xFraction, 0f, 1f);

        // Insets are applied in the rect's own units: left insets move the edge right, right
        // insets move it left.
        float topLeftX = r.Position.X + (float)(taper?.TopLeftInset ?? 0);
        float topRightX = r.Position.X + r.Size.X - (float)(taper?.TopRightInset ?? 0);
        float bottomLeftX = r.Position.X + (float)(taper?.BottomLeftInset ?? 0);
        float bottomRightX = r.Position.X + r.Size.X - (float)(taper?.BottomRightInset ?? 0);

        // Each side slides linearly from its top to its bottom x as y goes down.
        float xAtLeft = topLeftX + (bottomLeftX - topLeftX) * yFraction;
        float xAtRight = topRightX + (bottomRightX - topRightX) * yFraction;
        // With rect (0, 0, 100, 200), top insets 20 each and no bottom insets, the point at y 0.5
        // and x 0.5 is (50, 100) and the left edge there is at 10.
        float x = xAtLeft + (xAtRight - xAtLeft) * xFraction;
        float y = r.Position.Y + r.Size.Y * yFraction;
        return new Vector2(x, y);
    }

    private static void DrawEngine(CanvasItem c, Rect2 r, PartDef def, PartRenderState s)
    {
        // Only propulsion parts look up layered art here.
        var layered = def.Category switch
        {
            PartCategory.Propulsion => LayeredEngineArtCache.For(PartArtKey.For(def)),
            _ => null,
        };
        if (layered != null)
        {
            // Propeller art gets the spin-and-blur path; any other layered kind is treated as a
            // gimballed engine.
            if (layered.Kind == LayeredPartKind.PropellerSpin)
            {
                DrawLayeredPropeller(c, r, layered, s);
                return;
            }

            DrawLayeredEngine(c, r, layered, s);
            return;
        }

        // A propulsion part with no layered art gets the placeholder.
        DrawMissingPartTexture(c, r, def, s);
    }

    private static void DrawLayeredPropeller(
        CanvasItem c,
        Rect2 r,
        LayeredPartArt art,
        PartRenderState s)
    {
        float x = r.Position.X;
        float y = r.Position.Y;
        float w = r.Size.X;
        float h = r.Size.Y;
        // The rotor rect in pixels, from its normalised position inside the part rect.
        float rrX = x + w * art.RotorRect.Position.X;
        float rrY = y + h * art.RotorRect.Position.Y;
        float rrW = w * art.RotorRect.Size.X;
        float rrH = h * art.RotorRect.Size.Y;
        // Only the pivot's X is needed because spin squashes horizontally.
        float pivotX = rrX + rrW * art.RotorPivot.X;

        // The rotor is drawn in the art's own position, and every spin is a
        // horizontal cosine squash of that in-place rotor about its pivot.
        // With spin speed, fainter trailing blades crossfade in as motion blur
        // behind the live sweep; the main frame draws over the rotor.
        void BladeQuad(double angle, float alpha)
        {
            // Blades too faint to see are skipped.
            if (alpha <= 0.004f) return;
            // The squash is the cosine of the angle, so a blade edge-on at π/2 would vanish.
            float scaleX = (float)Math.Cos(angle);
            // The squash is kept at least 0.04 wide with its sign, so an edge-on blade still shows
            // a thin sliver.
            if (MathF.Abs(scaleX) < 0.04f) scaleX = scaleX < 0f ? -0.04f : 0.04f;
            // Both sides are scaled about the pivot; a negative scale flips the blade to the other
            // side.
            float leftX = pivotX + (rrX - pivotX) * scaleX;
            float rightX = pivotX + (rrX + rrW - pivotX) * scaleX;
            ScratchQuadPts[0] = new Vector2(leftX, rrY);
            ScratchQuadPts[1] = new Vector2(rightX, rrY);
            ScratchQuadPts[2] = new Vector2(rightX, rrY + rrH);
            ScratchQuadPts[3] = new Vector2(leftX, rrY + rrH);
            Color tint = new(1f, 1f, 1f, alpha * s.Alpha);
            ScratchQuadColors[0] = tint; ScratchQuadColors[1] = tint;
            ScratchQuadColors[2] = tint; ScratchQuadColors[3] = tint;
            DrawQuad(c, ScratchQuadPts, ScratchQuadColors, ScratchUnitUvs, art.RotorTexture);
        }

        // Blur amount from the absolute spin rate, so either direction blurs.
        float blurAmount = (float)Math.Clamp((Math.Abs(s.PropellerSpinRate) - PropellerBlurStartRadPerSec)
            / (PropellerBlurFullRadPerSec - PropellerBlurStartRadPerSec), 0.0, 1.0);
        double sweepAngle = s.PropellerSpinAngle;
        // Three ghost blades fade in with blur: one at rest angle 0 and two trailing the live
        // blade by 0.9 and 0.45 rad, each more opaque as it nears the live blade.
        if (blurAmount > 0f)
        {
            BladeQuad(0.0, 0.16f * blurAmount);
            BladeQuad(sweepAngle - 0.9, 0.2f * blurAmount);
            BladeQuad(sweepAngle - 0.45, 0.30f * blurAmount);
        }
        // The live blade fades to 0.45 at full blur so the ghosts show through.
        BladeQuad(sweepAngle, 1f - 0.55f * blurAmount);
        // The main frame is drawn over every blade.
        c.DrawTextureRect(art.MainTexture, r, false, new Color(1f, 1f, 1f, s.Alpha));
    }

    private static void DrawLayeredEngine(
        CanvasItem c,
        Rect2 r,
        LayeredPartArt art,
        PartRenderState s)
    {
        // Gimbal tilt turns the rotor about its pivot. Grid Y and canvas Y run
        // opposite, so the canvas angle is -theta; Mirror negates it again.
        double mirror = s.Mirrored ? -1.0 : 1.0;
        // Positive grid angles turn the other way on the canvas, so the angle is negated, and
        // mirroring negates it again.
        DrawLayeredRotorAndFrame(c, r, art, s, -s.GimbalAngle * mirror);
    }

    /// <summary>Spinning wheel: the rotor rides the suspension, lifted by the
    /// visible compression, and draws over the main frame, which is clipped at
    /// the rotor's bottom. A lost strut draws only the spinning rotor.</summary>
    private static void DrawLayeredWheel(
        CanvasItem c,
        Rect2 r,
        PartDef def,
        LayeredPartArt art,
        PartRenderState s)
    {
        // Same mirror rule as the engine gimbal.
        double mirror = s.Mirrored ? -1.0 : 1.0;
        // A wheel without its strut draws only the spinning rotor, with no suspension offset.
        if (s.WheelStrutLost)
        {
            DrawLayeredRotorAndFrame(c, r, art, s, -s.WheelSpinAngle * mirror,
                mainHidden: true);
            return;
        }
        // Part height in metres after the state's height scale.
        double heightMetres = def.Height * s.HeightScale;
        // WheelHubMount decides how much compression is visible at this height scale.
        double compressionMetres = WheelHubMount.VisibleCompression(
            def, s.WheelCompression, s.HeightScale);
        // Compression lifts the rotor by its fraction of the part height.
        float rotorOffsetY = heightMetres > 0.0
            ? -(float)(compressionMetres / heightMetres * r.Size.Y) : 0f;
        // Compression lifts the rotor by its share of the part height: 0.1 m on a 0.5 m part drawn
        // 100 pixels tall gives −20, i.e. 20 pixels up. The main frame is then clipped to the
        // rotor's bottom.
        DrawLayeredRotorAndFrame(c, r, art, s, -s.WheelSpinAngle * mirror,
            rotorOffsetY: rotorOffsetY, rotorOnTop: true, clipMainToRotorBottom: true);
    }

    private static void DrawAeroSurface(
        CanvasItem c,
        Rect2 r,
        PartDef def,
        PartRenderState s)
    {
        // Control-surface deflection; Mirror negates it.
        double mirror = s.Mirrored ? -1.0 : 1.0;
        // Only aero parts with control-surface art take the layered path.
        var layered = def.Category == PartCategory.Aero
            ? LayeredEngineArtCache.For(PartArtKey.For(def))
            : null;
        // Any other aero part gets the placeholder.
        if (layered == null || layered.Kind != LayeredPartKind.ControlSurface)
        {
            DrawMissingPartTexture(c, r, def, s);
            return;
        }

        (Texture2D bodyTexture, Color bodyModulate) = ResolveInstanceArt(def, s);
        // The body comes from the instance art, and its tint is passed as the main modulate, which
        // also colours the rotor. Deflection is used as given, not negated like the gimbal angle.
        DrawLayeredRotorAndFrame(
            c,
            r,
            layered,
            s,
            s.ControlDeflection * mirror,
            bodyTexture,
            bodyModulate,
            rotorOnTop: true);
    }

    /// <summary>
    /// Vertex map for <see cref="DrawLayeredRotorAndFrame"/>'s rigid rotor move:
    /// inverse-turn the actual pivot point onto the unrotated pivot. This
    /// preserves drawn geometry even when a hand-authored rotor pivot is not at
    /// the visual rectangle's center.
    /// </summary>
    internal static Transform2D LayeredRotorTransform(
        Rect2 rect, LayeredPartArt art, double angle, float offsetY)
    {
        // The rotor rect in canvas space, from its normalised place in the part rect.
        var rotorRect = new Rect2(
            rect.Position + rect.Size * art.RotorRect.Position,
            rect.Size * art.RotorRect.Size);
        // The vertical offset for suspension lift.
        var spinOffset = new Vector2(0f, offsetY);
        // The pivot after lift.
        var pivot = rotorRect.Position + rotorRect.Size * art.RotorPivot
            + spinOffset;
        // Rotation about the canvas origin, with the origin corrected below.
        var transform = new Transform2D((float)angle, Vector2.Zero);
        // The origin is chosen so the unlifted pivot maps onto the lifted one: T(pivot − offset) =
        // pivot, and other points rotate about it. At angle 0 this is just a shift of (0,
        // offsetY).
        transform.Origin = pivot - transform * pivot + transform * spinOffset;
        return transform;
    }

    /// <summary>
    /// Shared two-layer part art: a still (or overridden) main with a rigid
    /// turn of its rotor rect about the pivot. Aero surfaces swap in the
    /// skin-tinted body and give the rotor the body's tint; wheels float the
    /// rotor on a damper with <paramref name="rotorOffsetY"/> and can clip the
    /// main frame to the rotor's bottom.
    /// </summary>
    private static void DrawLayeredRotorAndFrame(
        CanvasItem c,
        Rect2 r,
        LayeredPartArt art,
        PartRenderState s,
        double rotorAngle,
        Texture2D mainOverride = null,
        Color? mainModulate = null,
        float rotorOffsetY = 0f,
        bool rotorOnTop = false,
        bool clipMainToRotorBottom = false,
        bool mainHidden = false)
    {
        // Part rect components, used by both the rotor and the clipped main frame.
        float x = r.Position.X;
        float y = r.Position.Y;
        float w = r.Size.X;
        float h = r.Size.Y;
        // A supplied tint keeps its own alpha times the part alpha; otherwise white at the part
        // alpha. Rotor and main share it.
        Color drawModulate = mainModulate is { } tint
            ? new Color(tint.R, tint.G, tint.B, tint.A * s.Alpha)
            : new Color(1f, 1f, 1f, s.Alpha);
        // The rotor rect in pixels, lifted by the suspension offset.
        float rrX = x + w * art.RotorRect.Position.X;
        float rrY = y + h * art.RotorRect.Position.Y + rotorOffsetY;
        float rrW = w * art.RotorRect.Size.X;
        float rrH = h * art.RotorRect.Size.Y;

        var transform = LayeredRotorTransform(r, art, rotorAngle, rotorOffsetY);
        // The corners are taken unlifted because the transform itself adds the offset.
        float rotorY = rrY - rotorOffsetY;
        // Rotor corners are transformed once, before either layer draws.
        ScratchQuadPts[0] = transform * new Vector2(rrX, rotorY);
        ScratchQuadPts[1] = transform * new Vector2(rrX + rrW, rotorY);
        ScratchQuadPts[2] = transform * new Vector2(rrX + rrW, rotorY + rrH);
        ScratchQuadPts[3] = transform * new Vector2(rrX, rotorY + rrH);
        ScratchQuadColors[0] = drawModulate;
        ScratchQuadColors[1] = drawModulate;
        ScratchQuadColors[2] = drawModulate;
        ScratchQuadColors[3] = drawModulate;

        // The rotor always draws from ScratchQuadPts, so nothing may overwrite it before this
        // runs.
        void DrawRotor()
        {
            DrawQuad(c, ScratchQuadPts, ScratchQuadColors, ScratchUnitUvs, art.RotorTexture);
        }

        // Draws the override texture when given, else the art's main texture.
        void DrawMain()
        {
            Texture2D mainTexture = mainOverride ?? art.MainTexture;
            // Unclipped when clipping is off or the rotor already reaches the rect's bottom.
            if (!clipMainToRotorBottom || rrY + rrH >= r.End.Y)
            {
                c.DrawTextureRect(mainTexture, r, false, drawModulate);
                return;
            }

            // The main frame is cut off at the rotor's lifted bottom.
            float visibleHeight = Math.Max(0f, rrY + rrH - y);
            if (visibleHeight <= 0f) return;
            // V is cut by the same fraction so the art is cropped, not squashed: a part 100 tall
            // with the rotor bottom at 70 samples V 0..0.7.
            float vEnd = visibleHeight / h;
            // Uses the layer-main buffers so the rotor quad stays intact.
            ScratchLayerMainPts[0] = new Vector2(x, y);
            ScratchLayerMainPts[1] = new Vector2(x + w, y);
            ScratchLayerMainPts[2] = new Vector2(x + w, y + visibleHeight);
            ScratchLayerMainPts[3] = new Vector2(x, y + visibleHeight);
            ScratchLayerMainUvs[0] = Vector2.Zero;
            ScratchLayerMainUvs[1] = Vector2.Right;
            ScratchLayerMainUvs[2] = new Vector2(1f, vEnd);
            ScratchLayerMainUvs[3] = new Vector2(0f, vEnd);
            ScratchLayerMainColors[0] = drawModulate;
            ScratchLayerMainColors[1] = drawModulate;
            ScratchLayerMainColors[2] = drawModulate;
            ScratchLayerMainColors[3] = drawModulate;
            DrawQuad(c, ScratchLayerMainPts, ScratchLayerMainColors,
                ScratchLayerMainUvs, mainTexture);
        }

        // A hidden main draws only the rotor; otherwise rotorOnTop picks which layer is drawn
        // last.
        if (mainHidden)
        {
            DrawRotor();
        }
        else if (rotorOnTop)
        {
            DrawMain();
            DrawRotor();
        }
        else
        {
            DrawRotor();
            DrawMain();
        }
    }

    /// <summary>
    /// Draws a part's deployable pieces at their resolved quads for the current
    /// deploy fraction, using the part's motion rig when it belongs to the same
    /// spec. Pieces without art, or fully transparent, are skipped.
    /// </summary>
    private static void DrawDeployable(CanvasItem c, Rect2 r, PartDef def, PartRenderState s)
    {
        // Parts without deploy pieces or piece textures draw nothing.
        var spec = def.Deploy;
        if (spec == null || spec.Pieces.Count == 0) return;
        var textures = DeployableArtCache.For(PartArtKey.For(def));
        if (textures == null) return;
        // Piece coordinates are in metres from the part's centre; these scale them to pixels,
        // falling back to 1 for zero dimensions.
        float sx = def.Width > 0 ? r.Size.X / (float)def.Width : 1f;
        float sy = def.Height > 0 ? r.Size.Y / (float)def.Height : 1f;
        // The rect's centre is the pieces' origin.
        float cx = r.Position.X + r.Size.X * 0.5f;
        float cy = r.Position.Y + r.Size.Y * 0.5f;
        // The deploy fraction is clamped to 0..1.
        double fraction = Math.Clamp(s.DeployableFraction, 0.0, 1.0);
        var rig = s.MotionRig;
        // The state's motion rig is used only when it was built for this very spec object;
        // otherwise the pieces are resolved directly from the spec.
        IEnumerable<DeployableGeometry.ResolvedPiece> frame = rig != null && ReferenceEquals(rig.Spec, spec)
            ? rig.Resolve(fraction)
            : DeployableGeometry.Resolve(spec, fraction);
        foreach (var p in frame)
        {
            // Pieces at or below 0.002 opacity are skipped.
            if (p.Opacity <= 0.002) continue;
            // A piece with no texture is skipped.
            if (!textures.TryGetValue(p.Id, out var tex)) continue;
            var tl = new Vector2(cx + (float)p.TopLeft.X * sx, cy + (float)p.TopLeft.Y * sy);
            var tr = new Vector2(cx + (float)p.TopRight.X * sx, cy + (float)p.TopRight.Y * sy);
            var bl = new Vector2(cx + (float)p.BottomLeft.X * sx, cy + (float)p.BottomLeft.Y * sy);
            var br = new Vector2(cx + (float)p.BottomRight.X * sx, cy + (float)p.BottomRight.Y * sy);
            // Piece opacity is capped at 1 and multiplied by the part alpha.
            var modulate = new Color(1f, 1f, 1f, s.Alpha * (float)Math.Min(1.0, p.Opacity));
            // Mirroring and scroll are passed through for each piece.
            DrawPieceQuad(c, tex, tl, tr, br, bl, modulate, p.MirroredArt,
                (float)p.ScrollU, (float)p.ScrollV);
        }
    }

    /// <summary>
    /// Repeat-scrolls a piece quad: offsets its U/V source coordinates by the accumulated scroll, then
    /// draws each whole repeat span as its own quad — reducing the scroll into [0,1) only at the seam,
    /// so a scrolling piece reads as one continuous strip instead of mid-quad jump lines. Mirrored art
    /// reverses the source U.
    /// </summary>
    internal static void DrawPieceQuad(CanvasItem c, Texture2D tex,
        Vector2 tl, Vector2 tr, Vector2 br, Vector2 bl,
        Color color, bool mirrored, float scrollU, float scrollV)
    {
        // An empty quad (collinear corners, e.g. a piece frozen at zero
        // length) has no interior to fill, so its draw is skipped.
        if (QuadIsEmpty(tl, tr, br, bl))
        {
            // Empty quads are counted for the dev panel and not drawn.
            DevCounters.EmptySkipped++;
            return;
        }

        // All sub-quads share one colour, set once.
        ScratchQuadColors[0] = color;
        ScratchQuadColors[1] = color;
        ScratchQuadColors[2] = color;
        ScratchQuadColors[3] = color;
        // Unmirrored pieces scroll U the opposite way so the art moves the same way on screen
        // either way.
        float su = mirrored ? scrollU : -scrollU;
        // The fractional part in 0..1: scrollU 0.3 unmirrored gives su −0.3 and u0 0.7.
        float u0 = su - Mathf.Floor(su);
        // V is reduced the same way, using the negated scroll.
        float v0 = -scrollV - Mathf.Floor(-scrollV);
        // With no fractional offset the texture lines up with the quad, so one quad is drawn.
        if (u0 < 1e-5f && v0 < 1e-5f)
        {
            // No seam crossed: the mirror's U reverse uses the cached mirrored
            // UVs instead of four fresh Vector2s per piece per frame. The
            // shared UV arrays are only read, never stored.
            ScratchQuadPts[0] = tl; ScratchQuadPts[1] = tr;
            // The shared UV arrays are passed as they are; the quad corners are copied into the
            // scratch buffer.
            ScratchQuadPts[2] = br; ScratchQuadPts[3] = bl;
            DrawQuad(c, ScratchQuadPts, ScratchQuadColors,
                mirrored ? ScratchMirrorUvs : ScratchUnitUvs, tex);
            return;
        }
        // The cut is where the source wraps: u0 0.7 puts it at 0.3 of the width, so the first part
        // samples U 0.7..1 and the second 0..0.7. Without a U offset the cut sits at the far edge.
        float uCut = u0 < 1e-5f ? 1f : 1f - u0;
        float vCut = v0 < 1e-5f ? 1f : 1f - v0;
        // Up to two V bands times two U parts give at most four quads.
        for (int pass = 0; pass < 2; pass++)
        {
            // Each band's span along the quad.
            float vFrom = pass == 0 ? 0f : vCut;
            float vTo = pass == 0 ? vCut : 1f;
            // A band with no height is skipped.
            if (vTo - vFrom < 1e-5f) continue;
            // The first band starts at the scrolled V, the second wraps to 0.
            float vSrc0 = pass == 0 ? v0 : 0f;
            float vSrc1 = vSrc0 + (vTo - vFrom);
            // Same split across U within the band.
            for (int h = 0; h < 2; h++)
            {
                float uFrom = h == 0 ? 0f : uCut;
                float uTo = h == 0 ? uCut : 1f;
                if (uTo - uFrom < 1e-5f) continue;
                // The first part starts at the scrolled U, the second wraps to 0.
                float uSrc0 = h == 0 ? u0 : 0f;
                float uSrc1 = uSrc0 + (uTo - uFrom);
                // Sub-quad corners are placed on the bilinear surface of the piece quad, so a
                // skewed piece keeps its shape.
                ScratchQuadPts[0] = Bilerp(tl, tr, br, bl, uFrom, vFrom);
                ScratchQuadPts[1] = Bilerp(tl, tr, br, bl, uTo, vFrom);
                ScratchQuadPts[2] = Bilerp(tl, tr, br, bl, uTo, vTo);
                ScratchQuadPts[3] = Bilerp(tl, tr, br, bl, uFrom, vTo);
                // Mirroring reverses the source U of each sub-quad.
                float uA = mirrored ? 1f - uSrc0 : uSrc0;
                float uB = mirrored ? 1f - uSrc1 : uSrc1;
                ScratchScrollUvs[0] = new Vector2(uA, vSrc0);
                ScratchScrollUvs[1] = new Vector2(uB, vSrc0);
                ScratchScrollUvs[2] = new Vector2(uB, vSrc1);
                ScratchScrollUvs[3] = new Vector2(uA, vSrc1);
                DrawQuad(c, ScratchQuadPts, ScratchQuadColors, ScratchScrollUvs, tex);
            }
        }
    }

    /// <summary>Point on the bilinear quad surface at normalized (t, v).</summary>
    private static Vector2 Bilerp(Vector2 tl, Vector2 tr, Vector2 br, Vector2 bl, float t, float v)
    {
        // Interpolate along the top and bottom edges, then between them.
        var top = tl + (tr - tl) * t;
        var bottom = bl + (br - bl) * t;
        return top + (bottom - top) * v;
    }

    private static void DrawWheel(CanvasItem c, Rect2 r, PartDef def, PartRenderState s)
    {
        // Only wheel parts look up layered art here.
        var layered = def.Category switch
        {
            PartCategory.Wheel => LayeredEngineArtCache.For(PartArtKey.For(def)),
            _ => null,
        };
        // Only spinning-wheel art takes the suspension path; anything else gets the placeholder.
        if (layered != null && layered.Kind == LayeredPartKind.WheelSpin)
        {
            DrawLayeredWheel(c, r, def, layered, s);
            return;
        }

        DrawMissingPartTexture(c, r, def, s);
    }

    /// <summary>
    /// Multiplies a colour's alpha by the part alpha.
    /// </summary>
    private static Color A(Color c, PartRenderState s)
        => new(c.R, c.G, c.B, c.A * s.Alpha);

    private static void DrawMissingPartTexture(CanvasItem c, Rect2 r, PartDef def, PartRenderState s)
    {
        // Warns only when the part names a texture that did not resolve, and once per part id.
        if (!string.IsNullOrEmpty(def.TextureRef) && MissingTextureWarnings.Add(def.Id))
        {
            GD.PushWarning(
                $"PartVisualRenderer: missing registered texture for "
                + $"part '{def.Id}' ({def.Name}). Procedural part "
                + "fallbacks are disabled.");
        }

        // Placeholder colours faded with the part.
        Color fill = A(MissingFill, s);
        Color stroke = A(MissingStroke, s);
        // Stroke widths follow the shorter side of the rect.
        float shortSide = Math.Min(r.Size.X, r.Size.Y);
        // Outline is 6% of the short side, at least 0.03 but never over 20%: 100 gives 6; 0.1
        // gives 0.02 because the 20% cap wins.
        float strokeWidth = Math.Min(
            Math.Max(0.03f, shortSide * 0.06f),
            shortSide * 0.2f);
        float diagonalWidth = Math.Min(
            Math.Max(0.025f, shortSide * 0.04f),
            shortSide * 0.2f);
        // Filled body, then outline, then both diagonals as a cross.
        c.DrawRect(r, fill, filled: true);
        c.DrawRect(r, stroke, filled: false, width: strokeWidth);
        // The first diagonal runs from top-left to bottom-right; the second from top-right to
        // bottom-left.
        c.DrawLine(r.Position, r.Position + r.Size, stroke, diagonalWidth);
        c.DrawLine(
            new Vector2(r.Position.X + r.Size.X, r.Position.Y),
            new Vector2(r.Position.X, r.Position.Y + r.Size.Y),
            stroke,
            diagonalWidth);
    }
}
