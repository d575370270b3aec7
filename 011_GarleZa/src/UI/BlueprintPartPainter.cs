using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Core.Rocket.Parts;
using GMath = System.Math;

namespace GarleZa.UI;
/// <summary>
/// Paints one blueprint part the way play (the flight map + static renderer) paints the same part — its body through one
/// rotation+reflection basis, its surface terms through the same colour settlement and procedural shading, its attached
/// decals within the shared union mask. Migrated from <c>Paint/BlueprintPartPainter.cs</c>: it is
/// substrate rendering along with the part visual, so it lives in the Rendering project it always depended on —
/// the paint service stays data (<c>PartVisualResolver</c>), differential-tested against this byte equality —
/// with its decal side crossing the same Engine seam as player rendering. This is the builder's paint.
/// </summary>
public static class BlueprintPartPainter
{
    /// <summary>
    /// The fairing band's headroom fade: the upright-fairing family is drawn part-faded in the builder, so a
    /// tapered fairing's headroom ring reads translucent — the band wins display opacity over the fairing's
    /// static art alpha. Sleeves carry the same fade, scaled by their fairing.
    /// </summary>
    public const float FairingAlpha = 0.62f;

    /// <summary>
    /// The engine part's optional nozzle-skirt / heat-shield nose sleeve paints at a translucent
    /// <c>0.5</c> SEPARATELY, after the engine body, so the glow + preview show through. The enum sleeves re-author
    /// ~0.58 same-hue fills that would otherwise mask the sim controls' exhaust / session-effect readback,
    /// and a barrel-descendant sleeve can span the engine body itself.
    /// </summary>
    public const float EngineSleeveAlpha = 0.5f;

    /// <summary>
    /// The opacity the design screen paints a part's body at, independent of what survives the player's layering:
    /// a fully faded part stays traceable — ghosted outline, readable decals — for re-tinting, restyling, or
    /// re-editing, rather than vanishing while part of the option.
    /// </summary>
    public const float MinEditingOpacity = 0.15f;

    /// <summary>
    /// The warped-part raster's resolution bounds: at least the label font's own texture floor, at most
    /// the signed GPU standard texture height the builder's warped part actually needs, not a 4096 that exists
    /// only as a texture-surface maximum. The old 115 px/m cap coarsened the part and its painted features
    /// together, so a busy builder part warped into a visible pixel grid.
    /// </summary>
    internal const float WarpedRasterMinPxPerMetre = 40f;
    /// <summary>
    /// Math.Clamp in PaintBody throws when the minimum exceeds the maximum, so this must stay at or
    /// above WarpedRasterMinPxPerMetre.
    /// </summary>
    internal const float WarpedRasterMaxPxPerMetre = 1200f;

    /// <summary>
    /// The opacity the editing surfaces paint a part's body at. Body paint sits beneath the decal bands on a
    /// cross-slot layer chooses, so fading a fully faded part can leave the canvas edit view unsaved out in the
    /// empty and beneath the other parts rather than on top of them, and a part already faded below the editing
    /// floor is wholly unclickable; either way the tile dies while it still owns its slot. Drawing the body at the
    /// floor keeps the tile clickable from the canvas, the layer tree, and the 3D view alongside decals and sleeves.
    /// </summary>
    public static float EditingOpacity(GridPart part) =>
        GMath.Max((float)part.EffectiveOpacity, MinEditingOpacity);

    /// <summary>
    /// The whole-part opacity a preview draws at: a fairing family is always the translucent ghost; every other
    /// part is opaque.
    /// </summary>
    public static float BodyAlpha(PartDef def) =>
        def.Category == PartCategory.Fairing ? FairingAlpha : 1f;

    /// <summary>
    /// A part's local→screen transformation: unit +x → the part's long axis (<b>local +y</b>), unit +y → the short
    /// axis (<b>local +x</b>), scaled by the canvas zoom and translated to <paramref name="centre"/>. This is the
    /// §3.5 turn-then-reflect of a placed part, applied to the preview body and decals alike — a <paramref name="mirrored"/>
    /// part flips about its centreline (negate the short axis) while still rotating *about* its centre.
    /// </summary>
    public static Transform2D PartBasis(Vector2 centre, int rotation, double freeAngleDeg, bool mirrored, float pxPerMetre)
    {
        // Quarter-turn steps plus a free angle in degrees, all in radians: rotation 1 with 30°
        // gives π/2 + π/6 ≈ 2.094.
        float theta = rotation * Mathf.Pi / 2f + (float)(freeAngleDeg * Math.PI / 180.0);
        float c = (float)Math.Cos(theta), s = (float)Math.Sin(theta);
        // The flip scales only the first column, so local x is negated before the turn and the
        // part mirrors about its own centreline. Rotation 1, no free angle, 10 px/m: local (1,0)
        // lands 10 px along -y from the centre when mirrored and 10 px along +y when not.
        float flip = mirrored ? -1f : 1f;
        return new Transform2D(
            new Vector2(c * pxPerMetre * flip, s * pxPerMetre * flip),
            new Vector2(-s * pxPerMetre, c * pxPerMetre),
            centre);
    }

    /// <summary>
    /// The authored local rectangle a blueprint part paints into: centred at the origin (so the §3.5 basis pivots on
    /// the part's placed centre), its world dimensions in metres.
    /// </summary>
    public static Rect2 AuthoredRect(float widthMetres, float heightMetres) =>
        new(-widthMetres * 0.5f, -heightMetres * 0.5f, widthMetres, heightMetres);

    /// <summary>
    /// A part's player layer, counted from the rocket bottom — the <i>whole</i> vehicle's, so a band already holding
    /// another session's gear (left over from an explicit first-stage choice) is not where this design's parts belong.
    /// </summary>
    public static bool InBand(PartDef def, GridPart part, int minLayer, int maxLayerExclusive,
        int? playerLayer) =>
        BuilderPaintSequence.InBand(def, part, minLayer, maxLayerExclusive, playerLayer);

    /// <summary>
    /// A tank/fairing part's real top–base half-widths — the tile's own face and the authored face, each the real
    /// length's profile across ITS width — or null for a part that isn't a taper or whose family the preview can
    /// never draw.
    /// </summary>
    public static TankTaper TaperFor(GridPart part, PartDef def,
        IReadOnlyDictionary<string, TankTaper> tankTapers,
        IReadOnlyDictionary<string, TankTaper> fairingTapers)
    {
        // Fairings read the fairing table and every other category reads the tank table. A part
        // missing from its table gets a null taper and paints untapered.
        IReadOnlyDictionary<string, TankTaper> tapers = def.Category == PartCategory.Fairing ? fairingTapers : tankTapers;
        return tapers.TryGetValue(part.InstanceId, out TankTaper taper) ? taper : null;
    }

    /// <summary>
    /// Walk the paint passes in <b>render</b> order — bottom stage first, topmost last — handing each slot's player
    /// layer, exactly as the flight renderer draws (§3.2): per pass its body band; after FULL gears also the slot's
    /// engine sleeves. Parts shape the picture BOTH ways: a fairing is a backplate (its surface art above its own
    /// sleeves and everything at or below, e.g. a payload it still hides on its half) and a payload sits over its own
    /// fairing's skin (the same-width halves share one tile of the same art, so without this a rendered key-art
    /// fairing paints over it). Ahead of an explicit first stage only the whole vehicle's top band is this session's
    /// (the trunk paints above its header, its gear riding where the old choice left it): the tiers between paint as
    /// one pass, because a part's player layer counts the WHOLE vehicle from the bottom and says nothing about
    /// staging, so an old session's orphan stage gear sits on those same layers AND an orphan torque emitter (a
    /// condition's undo pipeline) can ride the topmost own stage's layer — a cut between differs by its gear's WORLD
    /// height. Sleeves ride their own pass after FULL gears too, keyed off the session's stages rather than their
    /// separator: when the topmost own stage's layer also carries old/foreign gear, an orphan can sit one layer
    /// higher than the stage the sleeves attach to — gating on the separator's slot would key their pass off
    /// the orphan, painting them at its altitude and holding them over the whole of a foreign payload on those
    /// layers; the separator's slot must still match the sleeve's layer so edits framed mid-session still paint.
    /// </summary>
    /// <param name="layerSource">The design to bucket into paint passes — the session's current options.</param>
    /// <param name="paintBand">Paints every part of this design whose player layer is in <c>[minLayer, maxLayerExclusive)</c> (bottom-up within the band).</param>
    /// <param name="paintSleeves">After FULL gears: paints the engine sleeves of the slot whose player layer is given. Null skips the call (nothing to paint there).</param>
    public static void PaintInRenderOrder(GridBlueprint layerSource,
        Action<int, int, int?> paintBand, Action<int?> paintSleeves)
    {
        // Passes are rebuilt on every call, so they always follow the layers of the current
        // layerSource.
        var passes = new List<BuilderPaintSequence.Pass>();
        BuilderPaintSequence.Passes(layerSource, passes);
        foreach (BuilderPaintSequence.Pass pass in passes)
        {
            paintBand(pass.MinLayer, pass.MaxLayerExclusive, pass.PlayerLayer);
            // A null paintSleeves skips only the sleeves; every band still paints.
            if (pass.SleevesAfter && paintSleeves != null)
                paintSleeves(pass.PlayerLayer);
        }
    }

    /// <summary>
    /// Paints a part's body into the current canvas space. One colour through the maths, on the flat body where
    /// there is one — the caller sets the transform first.
    /// </summary>
    /// <param name="huge">
    /// The part's placed in-view geometry when the part is huge on screen (the builder's view), so a part
    /// filling the view paints the true portion instead of a coarse fallback. Only a warped part is refused
    /// (<see cref="Engine.HugePartRaster"/>). Play (the static renderer / PlayerRenderer) passes null here.
    /// </param>
    /// <param name="impostors">See <see cref="Engine.PartImpostors.ScreenPxPerUnit"/>; the builder and the flight map pass
    /// true where the atlas is built and the sim turns it on, the preview pickers leave it off.</param>
    /// <returns>Whether the body went to a raster — the part's decals must then draw inside it, under the
    /// gimballed transform — and where it went.</returns>
    public static PaintBodyResult PaintBody(CanvasItem target, Transform2D basis, Rect2 authoredRect,
        PartDef def, float alpha, TankTaper taper,
        in BlueprintPartPaint paint,
        IReadOnlyList<double> cornerOffsets = null,
        string rasterScope = null, string rasterKey = null,
        HugePartView? huge = null,
        bool impostors = false)
    {
        // The huge-part raster is taken only with a raster key, no warp, and a part large enough
        // on screen to need it. A warped part falls through to the warped raster below.
        if (huge is { } view && rasterKey != null
            && !PartWarp.HasWarp(cornerOffsets)
            && Engine.HugePartRaster.Needed(authoredRect.Size.X, authoredRect.Size.Y, view.Basis.PixelsPerMetre))
        {
            // Lambdas cannot capture an in parameter, so the paint is copied into a local the tile
            // callback can close over.
            BlueprintPartPaint p = paint;
            // This pins the taper the closure sees, since taper may be reassigned further down.
            TankTaper hugeTaper = taper;
            // HashCode.Combine takes at most eight values, so the key nests. The fractions are
            // rounded to 3 places and the gimbal to 4, so tiny float drift reuses the cached
            // raster instead of rebuilding it.
            int key = HashCode.Combine(def.Id, p.SkinId, p.TintRgb, p.MarkingStyleId, p.SurfaceStyleId, p.BaseStyleId,
                Math.Round(p.DeployFraction, 3),
                HashCode.Combine(Math.Round(p.CabinLitFraction, 3), p.HideFairingCentreSeam,
                    taper, authoredRect.Size.X, authoredRect.Size.Y, p.SolidGrain,
                    HashCode.Combine(p.SeatOccupied, p.Mirrored, p.SeatAlien, Math.Round(p.GimbalAngleRad, 4),
                        p.PistonTravelMetres)));
            // The "huge:" prefix keeps these cache entries apart from warped entries under the
            // same rasterKey. Tiles are drawn at alpha 1 and faded as one image through the
            // modulate colour.
            Engine.HugePartRaster.Draw(target, view.Basis, authoredRect.Size.X, authoredRect.Size.Y, view.Visible,
                rasterScope + "huge:" + rasterKey, key,
                Colors.White with { A = alpha },
                (tile, tileRect) => PartPreviewDrawing.DrawPartPreview(
                    tile, tileRect, def, 1f, hugeTaper, p.SkinId, p.DeployFraction, p.TintRgb,
                    p.MarkingStyleId, p.SurfaceStyleId, p.BaseStyleId, p.HideFairingCentreSeam,
                    p.CabinLitFraction, p.SolidGrain, p.PistonTravelMetres, p.SeatOccupied, p.Mirrored,
                    p.SeatAlien, p.GimbalAngleRad));
            // Direct tells the caller the decals go through the ordinary path, not into the
            // raster.
            return PaintBodyResult.Direct;
        }
        // Only an opaque body is scaled to close seams, since the overlap between two translucent
        // bodies would blend twice and show as a darker strip.
        if (alpha >= 1f && Engine.PartSeamOverlap.Fits(def))
            basis = basis * Engine.PartSeamOverlap.ScaleAbout(authoredRect);
        // The transform is left set on return. The caller resets it, as PaintDecal does for
        // decals.
        target.DrawSetTransformMatrix(basis);
        // A trapezoid warp becomes a taper and draws live. The else-if keeps such a part out of
        // the warped raster.
        if (Engine.WarpTrapezoidTaper.For(def, cornerOffsets) is { } warped)
            taper = warped;
        else if (rasterKey != null
            // A warped part's own turn+reflect canvas draw at sub-texel scale aliases orthogonal material
            // edges into diagonal ones. Bake it once with the operator's exact warp mapping, then view it crisply.
            // The warped part is a single piston-less view with no per-frame inputs.
            && cornerOffsets != null
            && PartWarp.HasWarp(cornerOffsets))
        {
            // Same copy as above, because lambdas cannot capture in parameters.
            BlueprintPartPaint p = paint;
            // The key leaves out piston travel, and the tile callback draws without it too.
            int key = HashCode.Combine(def.Id, p.SkinId, p.TintRgb, p.MarkingStyleId, p.SurfaceStyleId, p.BaseStyleId,
                Math.Round(p.DeployFraction, 3),
                HashCode.Combine(Math.Round(p.CabinLitFraction, 3), p.HideFairingCentreSeam,
                    taper, authoredRect.Size.X, authoredRect.Size.Y, p.SolidGrain,
                    HashCode.Combine(p.SeatOccupied, p.Mirrored, p.SeatAlien, Math.Round(p.GimbalAngleRad, 4))));
            // The first column's length is the pixels per metre, including any seam scale applied
            // above. At 20 px/m this clamps to 40, and at 3000 px/m it clamps to 1200.
            float scale = Math.Clamp(basis.X.Length(), WarpedRasterMinPxPerMetre, WarpedRasterMaxPxPerMetre);
            Engine.WarpedPartRaster.Draw(target, authoredRect,
                Engine.WarpedPartRaster.LocalCorners(authoredRect, cornerOffsets),
                rasterScope + rasterKey, key, scale, WarpedRasterMaxSidePx,
                Colors.White with { A = alpha },
                (tile, tileRect) => PartPreviewDrawing.DrawPartPreview(
                    tile, tileRect, def, 1f, taper, p.SkinId, p.DeployFraction, p.TintRgb,
                    p.MarkingStyleId, p.SurfaceStyleId, p.BaseStyleId, p.HideFairingCentreSeam,
                    p.CabinLitFraction, p.SolidGrain, seatOccupied: p.SeatOccupied,
                    mirrored: p.Mirrored, seatAlien: p.SeatAlien, gimbalAngleRad: p.GimbalAngleRad));
            // Raster tells the caller to draw the decals inside this raster under the gimballed
            // transform.
            return PaintBodyResult.Raster;
        }
        // The scale is 0 when impostors are off.
        float impostorScale = impostors
            ? Engine.PartImpostors.ScreenPxPerUnit(target, basis) : 0f;
        // A false return from DrawPartPreview maps to Direct, and a true return maps to Impostor.
        if (!PartPreviewDrawing.DrawPartPreview(target, authoredRect, def, alpha, taper, paint.SkinId, paint.DeployFraction,
                paint.TintRgb, paint.MarkingStyleId, paint.SurfaceStyleId, paint.BaseStyleId, paint.HideFairingCentreSeam,
                paint.CabinLitFraction, paint.SolidGrain, paint.PistonTravelMetres, paint.SeatOccupied,
                paint.Mirrored, paint.SeatAlien, paint.GimbalAngleRad,
                impostorScale))
            return PaintBodyResult.Direct;
        return PaintBodyResult.Impostor;
    }

    /// <summary>
    /// Paints one of a part's decals through the part's basis and taper, with the part's surface shading where the
    /// decal asks for it, then resets the canvas transform.
    /// </summary>
    public static void PaintDecal(CanvasItem target, Transform2D basis, GridPart part, PartDef def, PartDecal decal,
        float widthMetres, float heightMetres, float alpha,
        TankTaper taper)
    {
        // Surface shading is resolved only for decals that ask for it and is null otherwise. The
        // corner offsets let the decal follow the part's warp.
        Engine.DecalDraw.DrawPartDecal(target, decal, def, decal.ClipToPartShape, widthMetres, heightMetres, basis, alpha,
            taper,
            decal.SurfaceShading ? Engine.PartVisualRenderer.ResolveSurfaceShading(def, part) : null,
            part.CornerOffsetsMetres);
        // This resets so later draws on the target are not placed in this part's basis.
        target.DrawSetTransformMatrix(Transform2D.Identity);
    }

    /// <summary>
    /// Paints the engine part's nose-sleeve art AFTER the engine body, at a translucent <see cref="EngineSleeveAlpha"/>,
    /// so the flight glow and the preview's thrust animation + gimbal readback show through the worn skirt/nose.
    /// </summary>
    public static void PaintEngineSleeves(CanvasItem target, GridBlueprint bp,
        IReadOnlyList<EngineSleeveResolver.Sleeve> sleeves, Transform2D gridToCanvas,
        float alpha, int? playerLayer,
        HashSet<string> faded = null, float fadedAlphaScale = 1f, string onlySeparator = null,
        int onlyIndex = -1,
        GarleZa.Core.Maths.Vec2D gridOrigin = default)
    {
        // With onlyIndex set, at most that one sleeve is visited.
        int start = onlyIndex >= 0 ? onlyIndex : 0;
        // An onlyIndex past the end leaves count at or below start, so nothing paints. With 3
        // sleeves, onlyIndex 1 visits one sleeve and onlyIndex 5 visits none.
        int count = onlyIndex >= 0 ? Math.Min(onlyIndex + 1, sleeves.Count) : sleeves.Count;
        for (int i = start; i < count; i++)
        {
            EngineSleeveResolver.Sleeve sleeve = sleeves[i];
            if (onlySeparator != null && sleeve.SeparatorInstanceId != onlySeparator) continue;
            // A sleeve whose separator is gone from the blueprint is skipped.
            GridPart separator = bp.ByInstanceId(sleeve.SeparatorInstanceId);
            if (separator == null) continue;
            PartDef separatorDef = PartCatalog.Resolve(separator);
            // This skips a part that no longer resolves, or whose definition no longer acts as a
            // separator.
            if (separatorDef?.ActsAsSeparator != true) continue;
            // A null playerLayer paints sleeves on every layer.
            if (playerLayer != null
                && PartRenderOrder.PlayerLayerOf(separator) != playerLayer)
                continue;
            // The fade scale applies only to listed separators, then the separator's own opacity
            // multiplies in. 0.5 × 0.62 × 0.8 gives 0.248.
            float sleeveAlpha = (faded != null && faded.Contains(separator.InstanceId)
                ? alpha * fadedAlphaScale : alpha) * (float)separator.EffectiveOpacity;
            // A fully transparent sleeve is skipped before any art is resolved.
            if (sleeveAlpha <= 0f) continue;
            Engine.PartVisualRenderer.EngineSleeveArt? art = Engine.PartVisualRenderer.ResolveEngineSleeveArt(
                separatorDef, separator.SkinId, separator.MarkingStyleId,
                separator.SurfaceStyleId, separator.TintRgb, sleeveAlpha, separator.Mirrored);
            // A separator with no sleeve art for its skin draws nothing.
            if (art is not { } sleeveArt) continue;
            Engine.PartVisualRenderer.DrawEngineSleeve(target, sleeve, gridToCanvas, gridOrigin, sleeveArt);
        }
    }

    /// <summary>
    /// The builder's warped-raster pixel ceiling, lower on mobile devices.
    /// </summary>
    private static readonly int WarpedRasterMaxSidePx =
        Engine.WarpedRasterSize.BuilderMaxSidePx(OS.HasFeature("mobile"));
}
