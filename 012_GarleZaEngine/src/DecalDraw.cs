/*
 * Draws decal images onto Godot canvas items by two routes. Unclipped draws set a canvas transform
 * and emit a textured rect, a bilinear warped patch or a shaded grid mesh. Clipped draws move the
 * image quad into part space, cut its triangles against a rect, side edges, a taper or
 * warped-outline quad, and alpha-mask regions minus their holes, then fan the pieces into one
 * triangle batch. That pipeline runs on static scratch buffers and static clip state, which
 * DrawClippedImageSpace arms before clipping and clears in its finally block, so calls must not
 * interleave. Some clipped meshes are cached by an input key, and CaptureGeometry can divert
 * submitted meshes into a list.
 */
using System.Runtime.CompilerServices;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Core.Rocket.Parts;
using Godot;
using Decal = GarleZa.Core.Rocket.Decal.Decal;

namespace GarleZa.Engine;

/// <summary>
/// Paints decal images: on the vehicle canvas in grid space, and on parts in
/// part space. An image is placed, optionally rotated 90°×<see cref="Decal.Rotation"/>
/// plus a free angle, mirrored, warped and tinted, and may be clipped to the
/// part's rect, taper, warped outline or alpha silhouette. Shapes use
/// ready-made textures; saved custom images resolve to image data at use.
/// </summary>
public static class DecalDraw
{
    /// <summary>
    /// One submitted triangle mesh: vertex positions, matching texture coordinates and triangle
    /// indices into both arrays.
    /// </summary>
    public readonly record struct CapturedMesh(Vector2[] Points, Vector2[] Uvs, int[] Indices);

    /// <summary>
    /// Non-null only while CaptureGeometry runs on this thread. Its meshes are appended here
    /// instead of being sent to the RenderingServer. Being thread-static, a capture on one thread
    /// does not divert draws made on another.
    /// </summary>
    [ThreadStatic]
    private static List<CapturedMesh>? _capture;

    /// <summary>
    /// Runs the draw callback with capture switched on and returns every mesh it produced. Only the
    /// warped-patch, cached-mesh and clip-batch submissions are captured; the plain textured-rect
    /// and surface-shaded-rect paths still draw to the canvas.
    /// </summary>
    public static List<CapturedMesh> CaptureGeometry(Action draw)
    {
        var captured = new List<CapturedMesh>();
        // The previous capture list is saved and restored in finally, so nested captures each get
        // their own list and an exception in draw still ends this capture.
        var saved = _capture;
        _capture = captured;
        try { draw(); }
        finally { _capture = saved; }
        return captured;
    }

    /// <summary>
    /// A decal ON the rocket, from the vehicle canvas in GRID space: gridRectFor
    /// gives the face grid its anchor cell falls on, and the decal's sub-cell
    /// offset and effective cell size place the image within that face.
    /// </summary>
    public static void DrawTopLevel(CanvasItem canvas, Decal decal,
        Func<long, long, long, long, Rect2> gridRectFor)
    {
        // A custom image resolved from the decal's saved data wins over the registry asset's
        // texture; the asset is still kept for its offsets and default tint.
        var asset = DecalImageRegistry.ById(decal.AssetId);
        var texture = DecalCustomTextures.Resolve(decal.CustomPngBase64) ?? asset?.Texture;
        if (texture == null) return;

        Rect2 faceGrid = gridRectFor(decal.GridX, decal.GridY,
            decal.GridWidthCells, decal.GridHeightCells);
        // Per-cell pixel size on the face. A zero GridWidthCells or GridHeightCells here gives an
        // infinite or NaN size, since float division does not throw.
        float cellW = faceGrid.Size.X / decal.GridWidthCells;
        float cellH = faceGrid.Size.Y / decal.GridHeightCells;
        // The sub-cell offset is Y-up but canvas Y points down, so the top gap is the face height
        // minus the image height minus SubY. Example: GridHeightCells 4, GridEffH 2, SubY 1 gives
        // (4 - 2 - 1) = 1 cell from the top.
        Rect2 gridRect = new(
            faceGrid.Position + new Vector2(
                (float)(decal.SubX * cellW),
                (float)((decal.GridHeightCells - decal.GridEffH - decal.SubY) * cellH)),
            new Vector2((float)(decal.GridEffW * cellW), (float)(decal.GridEffH * cellH)));
        DrawImageSpace(canvas, texture, asset, gridRect,
            decal.EffW, decal.EffH, decal.Rotation, decal.FreeAngleDeg, decal.MirrorX,
            decal.SrcU0, decal.SrcV0, decal.SrcU1, decal.SrcV1, TintFor(decal.TintArgb, asset, 1f), Transform2D.Identity,
            decal.CornerOffsets, decal.TextureScale);
    }

    /// <summary>A part label, in PART space — centred at the part origin, in
    /// 0.2-m grid cells: the decal's image rect at its placed offset.</summary>
    public static void DrawPartDecal(CanvasItem canvas, PartDecal decal,
        double partWidthMetres, double partHeightMetres)
        => DrawPartDecal(canvas, decal, partWidthMetres, partHeightMetres,
            Transform2D.Identity, 1f);

    /// <summary>
    /// A part decal through its placed part transform: the decal's authored
    /// part-local image rect is drawn in part space, then <paramref name="partBasis"/>
    /// places that frame on the flight canvas. With <paramref name="clipToSilhouette"/>
    /// the part's alpha silhouette, taper and corner warp clip the image.
    /// </summary>
    public static void DrawPartDecal(CanvasItem canvas, PartDecal decal,
        PartDef part, bool clipToSilhouette,
        double partWidthMetres, double partHeightMetres,
        Transform2D partBasis, float alpha = 1f,
        TankTaper? taper = null,
        PartSurfaceShadingProfile? surfaceShading = null,
        IReadOnlyList<double>? partCornerOffsets = null)
        => DrawPartDecal(canvas, decal, partWidthMetres, partHeightMetres,
            partBasis, alpha,
            clipToSilhouette ? PartAlphaSilhouettes.Instance.TryGetMask(part) : null,
            part.Width, part.Height,
            clipToPartBounds: clipToSilhouette || Decal.HasWarp(partCornerOffsets),
            taper: clipToSilhouette ? taper : null,
            surfaceShading: surfaceShading,
            partCornerOffsets: clipToSilhouette ? partCornerOffsets : null);

    /// <summary>A part decal with an explicit alpha silhouette.</summary>
    public static void DrawPartDecal(CanvasItem canvas, PartDecal decal,
        double partWidthMetres, double partHeightMetres,
        Transform2D partBasis, float alpha = 1f,
        PartAlphaMask? alphaMask = null,
        double authoredPartWidthMetres = 0d,
        double authoredPartHeightMetres = 0d,
        bool clipToPartBounds = true,
        TankTaper? taper = null,
        PartSurfaceShadingProfile? surfaceShading = null,
        IReadOnlyList<double>? partCornerOffsets = null)
    {
        var texture = ResolveTexture(decal, out var asset);
        if (texture == null) return;
        // A decal that does not opt in to surface shading ignores any profile the caller passes,
        // so every later branch sees null and uses the flat tint.
        if (!decal.SurfaceShading) surfaceShading = null;

        // The image rect in part space, centred on the part origin with Y flipped to the canvas.
        Rect2 gridRect = PartLocalGridRect(decal, partWidthMetres, partHeightMetres);
        // Clipping is needed only when clipToPartBounds holds and some input could put image
        // pixels outside the part: a decal warp, a mask, a taper, a part warp, any free angle
        // above 1e-9 degrees, or a rect that overhangs the part by more than the 1 mm tolerance.
        bool needsClip = clipToPartBounds
            && (Decal.HasWarp(decal.CornerOffsets) || alphaMask != null || taper != null
                || PartWarp.HasWarp(partCornerOffsets) || Math.Abs(decal.FreeAngleDeg) > 1e-9
                || Overhangs(gridRect, partWidthMetres, partHeightMetres));
        // The cheap path draws straight through DrawImageSpace. It is skipped whenever a capture
        // is active, so captured geometry always comes from the clip pipeline in part space.
        if (!decal.ClipAtPartRightEdge && !needsClip && _capture == null)
        {
            DrawImageSpace(canvas, texture, asset, gridRect,
                decal.EffW, decal.EffH, decal.Rotation, decal.FreeAngleDeg,
                decal.MirrorX, decal.SrcU0, decal.SrcV0, decal.SrcU1, decal.SrcV1,
                TintFor(decal.TintArgb, asset, alpha), partBasis, decal.CornerOffsets,
                decal.TextureScale, surfaceShading, partWidthMetres,
                decal.MirrorAssetOffsetX ? -1d : 1d, partHeightMetres);
            return;
        }
        // The clip rect is the full part rect centred on the origin. Part corner offsets are
        // forwarded only when clipping is needed, so clipToPartBounds alone with an in-bounds rect
        // does not arm the warped-outline clip.
        DrawClippedImageSpace(canvas, texture, asset, gridRect,
            decal.EffW, decal.EffH, decal.Rotation, decal.FreeAngleDeg,
            decal.MirrorX, decal.SrcU0, decal.SrcV0, decal.SrcU1, decal.SrcV1,
            TintFor(decal.TintArgb, asset, alpha), partBasis,
            new Rect2(-(float)partWidthMetres * 0.5f, -(float)partHeightMetres * 0.5f,
                (float)partWidthMetres, (float)partHeightMetres),
            decal.CornerOffsets, alphaMask, authoredPartWidthMetres, authoredPartHeightMetres,
            decal.TextureScale, taper, surfaceShading, partWidthMetres, clipToPartBounds,
            decal.ClipAtPartRightEdge, decal.MirrorAssetOffsetX ? -1d : 1d,
            partCornerOffsets: needsClip ? partCornerOffsets : null,
            surfacePartHeightMetres: partHeightMetres);
    }

    /// <summary>
    /// A part decal clipped to an explicit rect. With a silhouette part, its
    /// alpha mask and taper clip the image over the full part rect; otherwise
    /// a clip rect narrower than the part bounds the image at its sides.
    /// </summary>
    public static void DrawPartDecalClipped(CanvasItem canvas, PartDecal decal,
        double partWidthMetres, double partHeightMetres,
        Transform2D partBasis, Rect2 clipRect, float alpha = 1f,
        PartSurfaceShadingProfile? surfaceShading = null,
        PartDef? silhouettePart = null, TankTaper? taper = null)
    {
        // Same texture rules as DrawPartDecal: nothing is drawn when neither a custom image nor an
        // asset texture resolves.
        var texture = ResolveTexture(decal, out var asset);
        if (texture == null) return;
        if (!decal.SurfaceShading) surfaceShading = null;

        Rect2 gridRect = PartLocalGridRect(decal, partWidthMetres, partHeightMetres);
        // minimumX and maximumX limit the image only when the decal is not clipped to the part
        // shape and the clip rect's side lies more than 1e-6 m inside the part edge. Example: part
        // width 2 and clip rect starting at X -0.5 gives -0.5 > -1 + 1e-6, so minimumX is -0.5.
        DrawClippedImageSpace(canvas, texture, asset, gridRect,
            decal.EffW, decal.EffH, decal.Rotation, decal.FreeAngleDeg,
            decal.MirrorX, decal.SrcU0, decal.SrcV0, decal.SrcU1, decal.SrcV1,
            TintFor(decal.TintArgb, asset, alpha), partBasis, clipRect,
            decal.CornerOffsets,
            silhouettePart == null ? null
                : PartAlphaSilhouettes.Instance.TryGetMask(silhouettePart),
            silhouettePart?.Width ?? 0d, silhouettePart?.Height ?? 0d,
            decal.TextureScale, silhouettePart == null ? null : taper,
            surfaceShading, surfacePartWidthMetres: partWidthMetres,
            clipToPartBounds: decal.ClipToPartShape,
            clipAtPartRightEdge: decal.ClipAtPartRightEdge,
            assetOffsetXSign: decal.MirrorAssetOffsetX ? -1d : 1d,
            silhouetteRect: silhouettePart != null
                ? new Rect2(-(float)partWidthMetres * 0.5f, -(float)partHeightMetres * 0.5f,
                    (float)partWidthMetres, (float)partHeightMetres)
                : null,
            minimumX: decal.ClipToPartShape || clipRect.Position.X <= -partWidthMetres * 0.5 + 1e-6
                ? null
                : clipRect.Position.X,
            maximumX: decal.ClipToPartShape || clipRect.End.X >= partWidthMetres * 0.5 - 1e-6
                ? null
                : clipRect.End.X,
            surfacePartHeightMetres: partHeightMetres);
    }

    /// <summary>
    /// Returns the custom image texture when the decal's saved image resolves, otherwise the
    /// registry asset's texture, or null when neither exists. asset is set in every case.
    /// </summary>
    internal static Texture2D? ResolveTexture(PartDecal decal, out DecalAsset? asset)
    {
        asset = DecalImageRegistry.ById(decal.AssetId);
        return DecalCustomTextures.Resolve(decal.CustomPngBase64) ?? asset?.Texture;
    }

    /// <summary>
    /// Decal cells are 0.2 m and counted Y-up from the part's bottom-left corner; the result is a
    /// Godot rect, Y down, centred on the part. Example: part 1 × 2 m, LocalX 1, GridEffW 2 gives
    /// centre X (1 + 1) × 0.2 - 0.5 = -0.1 and X range -0.3 to 0.1; LocalY 0, GridEffH 1 gives
    /// centre Y 0.1 - 1.0 = -0.9, drawn at Y 0.8 to 1.0, the part's bottom edge.
    /// </summary>
    private static Rect2 PartLocalGridRect(PartDecal decal,
        double partWidthMetres, double partHeightMetres)
    {
        const float metersPerCell = 0.2f;
        float centerX =
            (float)(decal.LocalX + decal.SubX + decal.GridEffW * 0.5) * metersPerCell
            - (float)partWidthMetres * 0.5f;
        float centerY =
            (float)(decal.LocalY + decal.SubY + decal.GridEffH * 0.5) * metersPerCell
            - (float)partHeightMetres * 0.5f;
        return new Rect2(
            new Vector2(
                centerX - (float)decal.GridEffW * metersPerCell * 0.5f,
                -centerY - (float)decal.GridEffH * metersPerCell * 0.5f),
            new Vector2(
                (float)decal.GridEffW * metersPerCell,
                (float)decal.GridEffH * metersPerCell));
    }

    /// <summary>
    /// A rect may exceed the part by up to 1 mm on any side before it counts as overhanging, so
    /// float rounding on a flush decal does not force the clip path.
    /// </summary>
    private const float OverhangToleranceMetres = 0.001f;

    /// <summary>
    /// True when any side of the rect passes the part's half extents plus tolerance. Example: part
    /// width 1 gives halfW 0.501, so a rect ending at X 0.5005 does not overhang.
    /// </summary>
    private static bool Overhangs(Rect2 gridRect,
        double partWidthMetres, double partHeightMetres)
    {
        float halfW = (float)partWidthMetres * 0.5f + OverhangToleranceMetres;
        float halfH = (float)partHeightMetres * 0.5f + OverhangToleranceMetres;
        return gridRect.Position.X < -halfW || gridRect.End.X > halfW
            || gridRect.Position.Y < -halfH || gridRect.End.Y > halfH;
    }

    /// <summary>
    /// The decal-editor footprint preview, drawn into a LOCAL rect (the editor
    /// canvas): fits the image (imageWidthCells × imageHeightCells, rotated)
    /// with <b>uniform</b> scaling and centres it in gridRect. The image fits,
    /// never stretches; area beyond it stays transparent.
    /// </summary>
    public static void DrawPreview(CanvasItem canvas, DecalAsset asset,
        Rect2 gridRect, int imageWidthCells, int imageHeightCells, int rotation,
        float alpha = 1f, uint? tintArgb = null, bool mirrorX = false)
    {
        var texture = asset.Texture;
        if (texture == null) return;
        // Odd rotations swap the footprint's axes, and each side is at least one cell. Example:
        // image 4 × 1 cells, rotation 1, gridRect 100 × 50 gives w 1, h 4, ppc min(100, 12.5) =
        // 12.5, a 12.5 × 50 rect placed 43.75 px from the left.
        int w = Math.Max(1, (rotation & 1) == 1 ? imageHeightCells : imageWidthCells);
        int h = Math.Max(1, (rotation & 1) == 1 ? imageWidthCells : imageHeightCells);
        float ppc = Mathf.Min(gridRect.Size.X / w, gridRect.Size.Y / h);
        Vector2 size = new(w * ppc, h * ppc);
        Rect2 fitted = new(gridRect.Position + (gridRect.Size - size) * 0.5f, size);
        DrawImageSpace(canvas, texture, asset, fitted,
            imageWidthCells, imageHeightCells, rotation, 0, mirrorX, 0, 0, 1, 1,
            TintFor(tintArgb, asset, alpha), Transform2D.Identity);
    }

    /// <summary>
    /// A 0xAARRGGBB colour, as a Godot.Color.
    /// </summary>
    public static Color ColorFromArgb(uint argb) => new(
        ((argb >> 16) & 0xFFu) / 255f, ((argb >> 8) & 0xFFu) / 255f,
        (argb & 0xFFu) / 255f, ((argb >> 24) & 0xFFu) / 255f);

    /// <summary>
    /// A Godot.Color as 0xAARRGGBB, each channel clamped to [0, 1].
    /// </summary>
    public static uint ArgbFromColor(Color c) =>
        ((uint)Math.Round(Math.Clamp(c.A, 0f, 1f) * 255f) << 24)
        | ((uint)Math.Round(Math.Clamp(c.R, 0f, 1f) * 255f) << 16)
        | ((uint)Math.Round(Math.Clamp(c.G, 0f, 1f) * 255f) << 8)
        | (uint)Math.Round(Math.Clamp(c.B, 0f, 1f) * 255f);

    /// <summary>
    /// An explicit instance tint wins over the asset's default; with neither, the tint is opaque
    /// white. The caller's alpha multiplies the tint's own alpha, so a half-transparent tint at
    /// alpha 0.5 ends at 0.25.
    /// </summary>
    private static Color TintFor(uint? instanceTint, DecalAsset? asset, float alpha)
    {
        var colorValue = instanceTint ?? asset?.DefaultTintArgb;
        var color = colorValue.HasValue
            ? ColorFromArgb(colorValue.Value) : Colors.White;
        color.A *= alpha;
        return color;
    }

    /// <param name="imageHeightCells">Rotation 0 extent; odd rotations swap axes.</param>
    private static void DrawImageSpace(CanvasItem canvas, Texture2D texture,
        DecalAsset? asset, Rect2 gridRect,
        double imageWidthCells, double imageHeightCells, int rotation,
        double freeAngleDeg, bool mirrorX,
        double srcU0, double srcV0, double srcU1, double srcV1,
        Color tint, Transform2D parentBasis,
        IReadOnlyList<double>? warp = null,
        double textureScale = 1d,
        PartSurfaceShadingProfile? surfaceShading = null,
        double surfacePartWidthMetres = 0d,
        double assetOffsetXSign = 1d,
        double surfacePartHeightMetres = 0d)
    {
        // A texture scale other than 1 rescales the UV window. When the window then leaves [0, 1],
        // the draw switches to a repeating wrapper so the extra area tiles instead of clamping.
        if (ScaleTextureUvs(texture, imageWidthCells, imageHeightCells, textureScale,
            ref srcU0, ref srcV0, ref srcU1, ref srcV1))
            texture = RepeatTexture(texture);
        // gridRect is the rotated footprint, so for odd rotations its width holds the image's
        // height cells. The 1e-6 floor keeps the divisions below finite when a cell count is zero.
        double imageW = Math.Max(1e-6, (rotation & 1) == 1 ? imageHeightCells : imageWidthCells);
        double imageH = Math.Max(1e-6, (rotation & 1) == 1 ? imageWidthCells : imageHeightCells);
        // Asset offsets are in image cells and are scaled by the footprint's pixels per cell. Y is
        // negated for the Y-down canvas, and X follows assetOffsetXSign so a mirrored placement
        // can flip it.
        Vector2 center = gridRect.Position + gridRect.Size * 0.5f +
            new Vector2((float)((asset?.OffsetX ?? 0) * assetOffsetXSign * gridRect.Size.X / imageW),
                -(float)((asset?.OffsetY ?? 0) * gridRect.Size.Y / imageH));
        double pxPerCellX = gridRect.Size.X / imageW, pxPerCellY = gridRect.Size.Y / imageH;
        // The unrotated image, centred on the local origin. Example: image 4 × 1 cells, rotation
        // 1, gridRect 20 × 80 px gives pxPerCellX = pxPerCellY = 20, so imageRect is 80 × 20 and
        // the 90° turn makes it fill the 20 × 80 footprint.
        Rect2 imageRect = new(
            -(float)(imageWidthCells * pxPerCellX * 0.5), -(float)(imageHeightCells * pxPerCellY * 0.5),
            (float)(imageWidthCells * pxPerCellX), (float)(imageHeightCells * pxPerCellY));

        // Quarter turns plus the free angle in radians, translated to the image centre. Every
        // geometry path below draws in this image-local frame.
        var decalTransform = new Transform2D(rotation * Mathf.Pi * 0.5f +
            (float)(freeAngleDeg * Math.PI / 180.0), center);
        // Right-multiplying applies the X flip in image space before the rotation, so a mirrored
        // image keeps its position and turns the same way.
        if (mirrorX)
            decalTransform *= new Transform2D(new Vector2(-1, 0), new Vector2(0, 1), Vector2.Zero);
        // The parent basis goes outermost, placing the decal frame onto the part or canvas.
        canvas.DrawSetTransformMatrix(parentBasis * decalTransform);

        // Any non-zero decal warp draws an 8 × 8 bilinear patch, and shading for it uses the decal
        // transform to reach part-local points.
        if (Decal.HasWarp(warp))
        {
            var (tl, tr, br, bl) = WarpedCorners(imageRect, warp!, pxPerCellX, pxPerCellY);
            DrawWarpedPatch(canvas, texture,
                tl, tr, br, bl,
                srcU0, srcV0, srcU1, srcV1, tint, null,
                surfaceShading: surfaceShading, surfaceBasis: decalTransform,
                surfacePartWidthMetres: surfacePartWidthMetres,
                surfacePartHeightMetres: surfacePartHeightMetres);
        }
        else if (surfaceShading != null && surfacePartWidthMetres > 0d)
        {
            // Shading without a warp still needs a vertex grid, because a single textured rect
            // carries only one colour.
            DrawSurfaceShadedRectPatch(canvas, texture, imageRect,
                srcU0, srcV0, srcU1, srcV1, tint, surfaceShading,
                decalTransform, surfacePartWidthMetres,
                surfacePartHeightMetres);
        }
        else
            DrawStretchedTextureRegion(canvas, texture, imageRect,
                srcU0, srcV0, srcU1, srcV1, tint);
        // Resets the canvas transform so later draws on the same canvas item are not placed in the
        // decal frame.
        canvas.DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
    }

    /// <summary>
    /// The warped "rect", returned straight: the four corners as
    /// (corner + offset) px, scaling each offset by the per-axis px-per-cell
    /// factor, with the Y negate flipping the offset's up-positive Y to Godot.
    /// </summary>
    internal static (Vector2 TopLeft, Vector2 TopRight, Vector2 BottomRight, Vector2 BottomLeft)
        WarpedCorners(Rect2 imageRect, IReadOnlyList<double> warp,
            double pxPerCellX, double pxPerCellY)
    {
        // Offsets come in the order top-left, top-right, bottom-right, bottom-left as (x, y)
        // pairs. Example: warp[1] 0.5 at 20 px per cell moves the top-left corner 10 px up, to Y -
        // 10.
        Vector2 tl = imageRect.Position + new Vector2(
            (float)(warp[0] * pxPerCellX), (float)(-warp[1] * pxPerCellY));
        Vector2 tr = new Vector2(imageRect.End.X, imageRect.Position.Y) + new Vector2(
            (float)(warp[2] * pxPerCellX), (float)(-warp[3] * pxPerCellY));
        Vector2 br = imageRect.End + new Vector2(
            (float)(warp[4] * pxPerCellX), (float)(-warp[5] * pxPerCellY));
        Vector2 bl = new Vector2(imageRect.Position.X, imageRect.End.Y) + new Vector2(
            (float)(warp[6] * pxPerCellX), (float)(-warp[7] * pxPerCellY));
        return (tl, tr, br, bl);
    }

    /// <summary>
    /// Fills a shared static patch with a 17-column vertex grid over the rect, shading each vertex
    /// at its part-local position, and submits it as one textured triangle array. The buffers are
    /// overwritten on every call.
    /// </summary>
    private static void DrawSurfaceShadedRectPatch(CanvasItem canvas, Texture2D texture,
        Rect2 rect, double srcU0, double srcV0, double srcU1, double srcV1,
        Color tint, PartSurfaceShadingProfile profile, Transform2D surfaceBasis,
        double partWidthMetres, double partHeightMetres)
    {
        // A profile with more than one mesh row uses the 16-row patch so shading also varies along
        // the part; otherwise the 1-row patch varies it only across.
        var patch = profile.MeshRows > 1 ? TallSurfacePatch : FlatSurfacePatch;
        const int columns = SurfacePatchColumns;
        int rowCount = columns + 1;
        for (int row = 0; row <= patch.Rows; row++)
        {
            float v = row / (float)patch.Rows;
            float y = Mathf.Lerp(rect.Position.Y, rect.End.Y, v);
            float uv = Mathf.Lerp((float)srcV0, (float)srcV1, v);
            for (int column = 0; column <= columns; column++)
            {
                float u = column / (float)columns;
                var point = new Vector2(Mathf.Lerp(rect.Position.X, rect.End.X, u), y);
                int index = row * rowCount + column;
                patch.Points[index] = point;
                patch.Uvs[index] = new Vector2(
                    Mathf.Lerp((float)srcU0, (float)srcU1, u), uv);
                // Points are image-local, so the decal transform maps each one into the part frame
                // that the shading profile is laid out in.
                patch.Colors[index] = SurfaceShadeColor(
                    tint, profile, surfaceBasis * point,
                    partWidthMetres, partHeightMetres);
            }
        }
        // Submits directly to the RenderingServer under the canvas transform set by the caller.
        RenderingServer.CanvasItemAddTriangleArray(
            canvas.GetCanvasItem(), patch.Indices, patch.Points,
            patch.Colors, patch.Uvs, texture: texture.GetRid());
    }

    /// <summary>
    /// Index list for a cells × cells vertex grid with cells + 1 vertices per row. Example: cells 8
    /// gives 81 vertices and 8 × 8 × 6 = 384 indices.
    /// </summary>
    private static int[] BuildPatchIndices(int cells)
    {
        int rowCount = cells + 1;
        var indices = new int[cells * cells * 6];
        int k = 0;
        for (int row = 0; row < cells; row++)
        for (int column = 0; column < cells; column++)
        {
            int a = row * rowCount + column;
            int b = a + 1;
            int c = a + rowCount;
            int d = c + 1;
            // a, b, c, d are a cell's top-left, top-right, bottom-left and bottom-right, so both
            // triangles share the a–d diagonal.
            indices[k++] = a; indices[k++] = b; indices[k++] = d;
            indices[k++] = a; indices[k++] = d; indices[k++] = c;
        }
        return indices;
    }

    /// <summary>
    /// A warped quad as a WarpPatchN × WarpPatchN bilinear patch. Without any
    /// clipping it is submitted straight from the shared patch buffers;
    /// otherwise every cell's two triangles go through the clip pipeline.
    /// </summary>
    private static void DrawWarpedPatch(CanvasItem canvas, Texture2D texture,
        Vector2 tl, Vector2 tr, Vector2 br, Vector2 bl,
        double srcU0, double srcV0, double srcU1, double srcV1,
        Color tint, Rect2? clipRect, bool clipToAlphaMask = false,
        AlphaClipMeshKey? alphaClipKey = null,
        PartSurfaceShadingProfile? surfaceShading = null,
        Transform2D? surfaceBasis = null,
        double surfacePartWidthMetres = 0d,
        double surfacePartHeightMetres = 0d)
    {
        // Bilinear point at (u, v) on the warped quad: the top and bottom edges are interpolated
        // by u, then blended by v. Uv is the matching linear map into the source window.
        Vector2 Point(double u, double v) =>
            tl.Lerp(tr, (float)u).Lerp(bl.Lerp(br, (float)u), (float)v);
        Vector2 Uv(double u, double v) => new(
            (float)(srcU0 + (srcU1 - srcU0) * u), (float)(srcV0 + (srcV1 - srcV0) * v));

        // The shared-buffer path is taken only when no rect, mask, taper, side edge or multi-span
        // shading is armed. Those static flags are set only inside DrawClippedImageSpace.
        if (clipRect == null && !clipToAlphaMask && !_clipToTaper
            && _clipRightEdge == null && _clipLeftEdge == null && _shadeSpans <= 1)
        {
            bool shaded = surfaceShading != null && surfacePartWidthMetres > 0d;
            for (int row = 0; row <= WarpPatchN; row++)
            {
                double v = row / (double)WarpPatchN;
                Vector2 left = tl.Lerp(bl, (float)v);
                Vector2 right = tr.Lerp(br, (float)v);
                float uvY = (float)(srcV0 + (srcV1 - srcV0) * v);
                for (int column = 0; column <= WarpPatchN; column++)
                {
                    double u = column / (double)WarpPatchN;
                    int index = row * (WarpPatchN + 1) + column;
                    PatchPoints[index] = left.Lerp(right, (float)u);
                    PatchUvs[index] = new Vector2((float)(srcU0 + (srcU1 - srcU0) * u), uvY);
                    if (shaded)
                    {
                        Vector2 partLocal = surfaceBasis is Transform2D basis
                            ? basis * PatchPoints[index] : PatchPoints[index];
                        PatchColors[index] = SurfaceShadeColor(tint, surfaceShading!,
                            partLocal, surfacePartWidthMetres, surfacePartHeightMetres);
                    }
                }
            }
            // Unshaded patches pass the one-element colour array, which Godot applies to every
            // vertex; the tint is written into it just before submission.
            var colors = shaded ? PatchColors : SubmitColour;
            if (colors == SubmitColour) SubmitColour[0] = tint;
            // Patch buffers are reused by the next draw, so a captured mesh takes copies of all
            // three arrays.
            if (_capture != null)
            {
                _capture.Add(new CapturedMesh((Vector2[])PatchPoints.Clone(),
                    (Vector2[])PatchUvs.Clone(), (int[])PatchIndices.Clone()));
                return;
            }
            RenderingServer.CanvasItemAddTriangleArray(
                canvas.GetCanvasItem(), PatchIndices, PatchPoints, colors, PatchUvs,
                texture: texture.GetRid());
            return;
        }

        // Counts are zeroed first so the batch holds only this patch's pieces, and zeroed again in
        // finally so a throw leaves no half-built batch for the next draw.
        _clipVertexCount = 0; _clipIndexCount = 0;
        try
        {
            for (int row = 0; row < WarpPatchN; row++)
            {
                double v0 = row / (double)WarpPatchN, v1 = (row + 1) / (double)WarpPatchN;
                for (int column = 0; column < WarpPatchN; column++)
                {
                    double u0 = column / (double)WarpPatchN, u1 = (column + 1) / (double)WarpPatchN;
                    Vector2 p00 = Point(u0, v0);
                    Vector2 p10 = Point(u1, v0);
                    Vector2 p11 = Point(u1, v1);
                    Vector2 p01 = Point(u0, v1);
                    // Each cell of the 8 × 8 grid is split along its p00–p11 diagonal and both
                    // triangles go through AppendClippedTriangle with their own UVs.
                    AppendClippedTriangle(clipRect, clipToAlphaMask, p00, p10, p11,
                        Uv(u0, v0), Uv(u1, v0), Uv(u1, v1));
                    AppendClippedTriangle(clipRect, clipToAlphaMask, p00, p11, p01,
                        Uv(u0, v0), Uv(u1, v1), Uv(u0, v1));
                }
            }
            FlushClippedBatch(canvas, texture, tint, alphaClipKey,
                surfaceShading, surfacePartWidthMetres, surfacePartHeightMetres);
        }
        finally { _clipVertexCount = 0; _clipIndexCount = 0; }
    }

    /// <summary>
    /// A reusable vertex grid of SurfacePatchColumns + 1 columns and rows + 1 rows, with its index
    /// list built once. Points, UVs and colours are refilled on each draw.
    /// </summary>
    private sealed class SurfacePatch
    {
        public SurfacePatch(int rows)
        {
            Rows = rows;
            int rowCount = SurfacePatchColumns + 1;
            int count = rowCount * (rows + 1);
            Points = new Vector2[count];
            Uvs = new Vector2[count];
            Colors = new Color[count];
            Indices = new int[SurfacePatchColumns * rows * 6];
            int k = 0;
            for (int row = 0; row < rows; row++)
            for (int column = 0; column < SurfacePatchColumns; column++)
            {
                int a = row * rowCount + column;
                int b = a + 1;
                // c is the vertex directly below a, one row of SurfacePatchColumns + 1 vertices
                // further on, giving the same two-triangle split as BuildPatchIndices.
                int c = a + SurfacePatchColumns + 1;
                int d = c + 1;
                Indices[k++] = a; Indices[k++] = b; Indices[k++] = d;
                Indices[k++] = a; Indices[k++] = d; Indices[k++] = c;
            }
        }

        public int Rows { get; }
        public Vector2[] Points { get; }
        public Vector2[] Uvs { get; }
        public Color[] Colors { get; }
        public int[] Indices { get; }
    }

    /// <summary>
    /// One-row and sixteen-row grids, shared by every shaded rect draw.
    /// </summary>
    private static readonly SurfacePatch FlatSurfacePatch = new(1);
    private static readonly SurfacePatch TallSurfacePatch = new(16);

    /// <summary>
    /// Scratch buffers for the unclipped warp patch: 9 × 9 = 81 vertices with a fixed index list.
    /// </summary>
    private static readonly Vector2[] PatchPoints = new Vector2[(WarpPatchN + 1) * (WarpPatchN + 1)];
    private static readonly Vector2[] PatchUvs = new Vector2[(WarpPatchN + 1) * (WarpPatchN + 1)];
    private static readonly Color[] PatchColors = new Color[(WarpPatchN + 1) * (WarpPatchN + 1)];
    private static readonly int[] PatchIndices = BuildPatchIndices(WarpPatchN);

    /// <summary>
    /// The growing output batch of the clip pipeline. EnsureClipCapacity doubles these as pieces
    /// are appended.
    /// </summary>
    private static Vector2[] _clipPoints = new Vector2[1024];
    private static Vector2[] _clipUvs = new Vector2[1024];
    private static int[] _clipIndices = new int[1536];
    /// <summary>
    /// Working polygon buffers: ClipA holds the current polygon and each half-plane clip writes
    /// into ClipB, then copies back into ClipA.
    /// </summary>
    private static readonly Vector2[] ClipA = new Vector2[512];
    private static readonly Vector2[] ClipB = new Vector2[512];
    // Recursive hole subtraction retains several complete candidate lists at
    // once; size comes from the admitted holes, never a decal-wide maximum.
    private static Vector2[][] _subtractSaved = Array.Empty<Vector2[]>();
    /// <summary>
    /// Index lists filled by the mask's grid queries, passed by ref so a query can replace them
    /// with larger arrays.
    /// </summary>
    private static int[] _regionCandidates = new int[64], _holeCandidates = new int[64];
    private static int _clipVertexCount, _clipIndexCount;
    /// <summary>
    /// The mask armed for this draw and the factors mapping its authored coordinates into drawn
    /// part space.
    /// </summary>
    private static PartAlphaMask? _alphaMask;
    private static float _alphaMaskScaleX, _alphaMaskScaleY;
    private static int _holeCandidateCount;
    /// <summary>
    /// The four corners, top-left, top-right, bottom-right, bottom-left, of the taper or warped
    /// part outline; also read by Warp and Unwarp.
    /// </summary>
    private static readonly Vector2[] TaperClip = new Vector2[4];
    private static bool _clipToTaper;
    // With a warped part outline and an alpha mask, pieces are clipped in the
    // unwarped rect and warped back afterwards.
    private static bool _maskWarp;
    private static Rect2 _maskWarpRect;
    private static readonly Vector2[] UnwarpedPiece = new Vector2[16];
    /// <summary>
    /// Optional vertical clip lines in part X: pieces are kept at X ≤ right edge and X ≥ left edge.
    /// </summary>
    private static float? _clipRightEdge;
    private static float? _clipLeftEdge;
    /// <summary>
    /// An extra rect applied to mask pieces when a silhouette frame differs from the clip rect.
    /// </summary>
    private static Rect2? _alphaBoundsRect;
    // Which side of each taper edge is inside, from the quad's winding.
    private static bool _taperKeepLeft;
    /// <summary>
    /// Number of across-width shading spans that pieces are split at; 0 or 1 means no splitting.
    /// </summary>
    private static int _shadeSpans;
    private static float _shadePartWidth;
    private static readonly Vector2[] ShadeSplitSource = new Vector2[512];
    /// <summary>
    /// Subdivision of warped patches per side, and the fixed column count of shaded meshes.
    /// </summary>
    private const int WarpPatchN = 8;
    private const int SurfacePatchColumns = 16;

    /// <summary>
    /// Clipped-mesh cache budget of 32 MiB, counted from array sizes by MeshBytes.
    /// </summary>
    private const long AlphaClipMeshCacheByteLimit = 32L * 1024 * 1024;
    private static long _alphaClipMeshCacheBytes;
    private static readonly Dictionary<AlphaClipMeshKey, AlphaClipMesh> AlphaClipMeshCache = new();
    /// <summary>
    /// Keys in insertion order. Eviction removes the oldest first, and cache hits do not move a
    /// key.
    /// </summary>
    private static readonly Queue<AlphaClipMeshKey> AlphaClipMeshOrder = new();
    /// <summary>
    /// The catalog generation the cache was built against; -1 forces a clear on first use.
    /// </summary>
    private static int _alphaClipMeshCatalogGeneration = -1;

    /// <summary>
    /// One repeating wrapper per source texture, held weakly so the wrapper is released along with
    /// its texture.
    /// </summary>
    private static readonly ConditionalWeakTable<Texture2D, CanvasTexture> RepeatTextures = new();

    /// <summary>
    /// Submits the cached mesh for key and returns true, or counts a miss and returns false. A
    /// change in the part catalog's generation first empties the whole cache, since masks and
    /// shapes may have changed.
    /// </summary>
    private static bool TryDrawCachedAlphaClip(CanvasItem canvas, Texture2D texture, Color tint,
        AlphaClipMeshKey key, PartSurfaceShadingProfile? surfaceShading,
        double surfacePartWidthMetres, double surfacePartHeightMetres)
    {
        if (_alphaClipMeshCatalogGeneration != PartCatalog.Generation)
        {
            AlphaClipMeshCache.Clear();
            AlphaClipMeshOrder.Clear();
            _alphaClipMeshCacheBytes = 0;
            _alphaClipMeshCatalogGeneration = PartCatalog.Generation;
        }
        if (!AlphaClipMeshCache.TryGetValue(key, out var mesh))
        {
            AlphaClipMeshCacheMisses++;
            return false;
        }
        AlphaClipMeshCacheHits++;
        SubmitAlphaClipMesh(canvas, texture, tint, mesh, surfaceShading,
            surfacePartWidthMetres, surfacePartHeightMetres);
        return true;
    }

    /// <summary>
    /// Copies the current clip batch into exact-length arrays. The mesh is cached unless it alone
    /// exceeds the budget; it is returned either way, so the caller can submit it.
    /// </summary>
    private static AlphaClipMesh StoreAlphaClipMesh(AlphaClipMeshKey key)
    {
        var points = new Vector2[_clipVertexCount];
        var uvs = new Vector2[_clipVertexCount];
        var indices = new int[_clipIndexCount];
        Array.Copy(_clipPoints, points, _clipVertexCount);
        Array.Copy(_clipUvs, uvs, _clipVertexCount);
        Array.Copy(_clipIndices, indices, _clipIndexCount);
        var mesh = new AlphaClipMesh(points, uvs, indices);
        long meshBytes = MeshBytes(mesh);
        if (meshBytes > AlphaClipMeshCacheByteLimit) return mesh;
        // Evicts oldest entries until the new mesh fits or the queue is empty. A key missing from
        // the dictionary is dequeued without changing the byte count.
        while (_alphaClipMeshCacheBytes + meshBytes > AlphaClipMeshCacheByteLimit
            && AlphaClipMeshOrder.Count > 0)
        {
        var evicted = AlphaClipMeshOrder.Dequeue();
        if (AlphaClipMeshCache.Remove(evicted, out var old))
            _alphaClipMeshCacheBytes -= MeshBytes(old);
        }
        AlphaClipMeshCache[key] = mesh;
        AlphaClipMeshOrder.Enqueue(key);
        _alphaClipMeshCacheBytes += meshBytes;
        return mesh;
    }

    /// <summary>
    /// Points and UVs cost 8 bytes per element and indices 4. Example: 100 vertices and 300 indices
    /// give 200 × 8 + 300 × 4 = 2800 bytes.
    /// </summary>
    private static long MeshBytes(AlphaClipMesh mesh) =>
        (mesh.Points.Length + mesh.Uvs.Length) * sizeof(float) * 2L
        + mesh.Indices.Length * (long)sizeof(int);

    /// <summary>
    /// A mesh with fewer than three indices has no triangle and is skipped. Under capture the mesh
    /// arrays are added as they are; otherwise colours are built and the mesh is submitted.
    /// </summary>
    private static void SubmitAlphaClipMesh(CanvasItem canvas, Texture2D texture,
        Color tint, AlphaClipMesh mesh, PartSurfaceShadingProfile? surfaceShading,
        double surfacePartWidthMetres, double surfacePartHeightMetres)
    {
        if (mesh.Indices.Length < 3) return;
        if (_capture != null)
        {
            _capture.Add(new CapturedMesh(mesh.Points, mesh.Uvs, mesh.Indices));
            return;
        }
        var colors = SubmitColors(mesh.Points, tint,
            surfaceShading, surfacePartWidthMetres, surfacePartHeightMetres);
        RenderingServer.CanvasItemAddTriangleArray(
            canvas.GetCanvasItem(), mesh.Indices, mesh.Points, colors, mesh.Uvs,
            texture: texture.GetRid());
    }

    /// <summary>
    /// Arms the mask only when it has regions and a positive authored size. Scales map authored
    /// metres onto the drawn frame: a mask authored 1 m wide over a 2 m frame gives scale X 2.
    /// </summary>
    private static void PrepareAlphaMask(PartAlphaMask mask,
        double authoredWidth, double authoredHeight,
        double effectiveWidth, double effectiveHeight)
    {
        if (mask.Regions.Length == 0 || authoredWidth <= 0 || authoredHeight <= 0)
        {
            _alphaMask = null;
            return;
        }
        _alphaMask = mask;
        _alphaMaskScaleX = (float)(effectiveWidth / authoredWidth);
        _alphaMaskScaleY = (float)(effectiveHeight / authoredHeight);
    }

    /// <summary>
    /// Finds the holes whose grid cells meet the current polygon in ClipA, in authored space. With
    /// fewer than three vertices, no mask or no holes, the count is zero and
    /// AppendPolygonMinusHoles appends the piece unchanged.
    /// </summary>
    private static void GatherHoleCandidates(int count)
    {
        _holeCandidateCount = 0;
        var mask = _alphaMask;
        if (count < 3 || mask == null || mask.Holes.Length == 0) return;
        Vector2 min = ClipA[0], max = ClipA[0];
        for (int i = 1; i < count; i++) { min = min.Min(ClipA[i]); max = max.Max(ClipA[i]); }
        AuthoredRange(ref min, ref max);
        _holeCandidateCount = mask.HoleGrid.Query(min, max, ref _holeCandidates);
        // The saved-state table grows to at least the candidate count, doubling otherwise, and
        // existing rows are kept.
        if (_subtractSaved.Length < _holeCandidateCount)
        {
            int old = _subtractSaved.Length;
            Array.Resize(ref _subtractSaved, Math.Max(_holeCandidateCount, old * 2));
            // Each saved row must hold a complete clip polygon.
            for (int i = old; i < _subtractSaved.Length; i++)
                _subtractSaved[i] = new Vector2[ClipA.Length];
        }
    }

    private static void AuthoredRange(ref Vector2 min, ref Vector2 max)
    {
        // A zero or degenerate scale has no inverse into authored space, so
        // keep every candidate; infinite transforms would otherwise evaluate
        // as NaN under the minimum and maximum searches.
        if (!(_alphaMaskScaleX > 0f) || !(_alphaMaskScaleY > 0f)
            || !float.IsFinite(_alphaMaskScaleX) || !float.IsFinite(_alphaMaskScaleY))
        {
            min = new Vector2(float.NegativeInfinity, float.NegativeInfinity);
            max = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
            return;
        }
        // A small relative margin keeps candidates that sit on the query
        // boundary after the scale round trip.
        Vector2 localMin = new(min.X / _alphaMaskScaleX, min.Y / _alphaMaskScaleY),
            localMax = new(max.X / _alphaMaskScaleX, max.Y / _alphaMaskScaleY);
        // Example: a local extreme of 10 gives margin 0.0001 + 0.00001 × 10 = 0.0002 m on every
        // side of the query box.
        float margin = 0.0001f + 0.00001f * MathF.Max(
            MathF.Max(MathF.Abs(localMin.X), MathF.Abs(localMin.Y)),
            MathF.Max(MathF.Abs(localMax.X), MathF.Abs(localMax.Y)));
        min = localMin - new Vector2(margin, margin);
        max = localMax + new Vector2(margin, margin);
    }

    /// <summary>
    /// Clips ClipA to one region polygon, scaled into the drawn frame, keeping the side the
    /// region's winding marks as inside.
    /// </summary>
    private static int ClipToAlphaRegion(int count, int regionIndex)
    {
        var mask = _alphaMask!;
        return ClipToMaskPolygon(count, mask.Regions[regionIndex],
            mask.KeepLeft[regionIndex], true);
    }

    /// <summary>
    /// Clips ClipA by each of the four quad edges in turn when a taper or warp quad is armed,
    /// stopping early once the polygon is empty.
    /// </summary>
    private static int ClipToTaper(int count)
    {
        if (!_clipToTaper) return count;
        for (int edge = 0; edge < TaperClip.Length && count > 0; edge++)
        {
            count = ClipHalfPlane(count, TaperClip[edge],
                TaperClip[(edge + 1) % TaperClip.Length], _taperKeepLeft);
        }
        return count;
    }

    /// <summary>
    /// The result is the intersection of every edge's half-plane, which equals the polygon's
    /// interior only when that polygon is convex. keepInside false flips the kept side, giving the
    /// outside of one edge.
    /// </summary>
    private static int ClipToMaskPolygon(int count, Vector2[] polygon, bool keepLeft, bool keepInside)
    {
        if (!keepInside) keepLeft = !keepLeft;
        for (int edge = 0; edge < polygon.Length && count > 0; edge++)
        {
            Vector2 a = polygon[edge], b = polygon[(edge + 1) % polygon.Length];
            // Authored coordinates have their origin at the normalized centre.
            Vector2 edgeA = new(a.X * _alphaMaskScaleX, a.Y * _alphaMaskScaleY);
            Vector2 edgeB = new(b.X * _alphaMaskScaleX, b.Y * _alphaMaskScaleY);
            count = ClipHalfPlane(count, edgeA, edgeB, keepLeft);
        }
        return count;
    }

    /// <summary>
    /// One Sutherland–Hodgman pass against the line through edgeA and edgeB; the kept side is where
    /// the cross product of the edge with point - edgeA is ≥ 0 (keepLeft) or ≤ 0. A triangle with
    /// one vertex outside comes back as a quadrilateral.
    /// </summary>
    private static int ClipHalfPlane(int count, Vector2 edgeA, Vector2 edgeB, bool keepLeft)
    {
        if (count == 0) return 0;
        Vector2 edge = edgeB - edgeA;
        int outCount = 0;
        Vector2 previous = ClipA[count - 1];
        float previousSide = edge.Cross(previous - edgeA);
        // Points exactly on the edge stay inside, so two adjacent polygons
        // leave no sliver between them.
        bool previousInside = keepLeft ? previousSide >= 0f : previousSide <= 0f;
        for (int current = 0; current < count; current++)
        {
            Vector2 point = ClipA[current];
            float side = edge.Cross(point - edgeA);
            bool inside = keepLeft ? side >= 0f : side <= 0f;
            if (inside != previousInside)
            {
                // The crossing lies where the signed side value is zero, at t = previousSide /
                // (previousSide - side). A near-zero denominator snaps to the previous vertex, and
                // the clamp keeps the point on the segment.
                float denominator = previousSide - side;
                float t = MathF.Abs(denominator) < 1e-12f
                    ? 0f : Math.Clamp(previousSide / denominator, 0f, 1f);
                ClipB[outCount++] = previous.Lerp(point, t);
            }
            if (inside) ClipB[outCount++] = point;
            previous = point;
            previousSide = side;
            previousInside = inside;
        }
        // The result becomes the new ClipA, so chained clips need no buffer swapping by callers.
        Array.Copy(ClipB, ClipA, outCount);
        return outCount;
    }

    /// <summary>
    /// Clips one source triangle and appends the pieces to the batch: against
    /// each candidate alpha region (minus its holes) when a mask applies,
    /// otherwise against the clip rect; then against the side edges and taper.
    /// </summary>
    private static void AppendClippedTriangle(Rect2? clipRect, bool clipToAlphaMask,
        Vector2 a, Vector2 b, Vector2 c, Vector2 uvA, Vector2 uvB, Vector2 uvC)
    {
        // Mask path: the triangle is clipped against each candidate region separately and each
        // region's pieces are appended on their own.
        if (clipToAlphaMask && _alphaMask != null)
        {
            int pieceCount = 3;
            if (_maskWarp)
            {
                // Clip to the warped outline, then map the piece back into the
                // unwarped rect where the mask is laid out.
                ClipA[0] = a; ClipA[1] = b; ClipA[2] = c;
                pieceCount = ClipToTaper(3);
                if (pieceCount < 3) return;
                for (int i = 0; i < pieceCount; i++) UnwarpedPiece[i] = Unwarp(ClipA[i]);
            }
            // Query bounds come from the unwarped piece under a part warp, since the mask is laid
            // out in the unwarped rect.
            Vector2 min = _maskWarp ? UnwarpedPiece[0] : a.Min(b).Min(c);
            Vector2 max = _maskWarp ? UnwarpedPiece[0] : a.Max(b).Max(c);
            for (int i = 1; _maskWarp && i < pieceCount; i++)
            {
                min = min.Min(UnwarpedPiece[i]); max = max.Max(UnwarpedPiece[i]);
            }
            var bounds = _alphaMask.RegionBounds;
            Vector2 queryMin = min, queryMax = max;
            AuthoredRange(ref queryMin, ref queryMax);
            // The grid query narrows regions to those whose cells meet the bounds; the exact
            // bounds test below then drops regions whose scaled rect does not overlap.
            int candidates = _alphaMask.RegionGrid.Query(
                queryMin, queryMax, ref _regionCandidates);
            for (int i = 0; i < candidates; i++)
            {
                int regionIndex = _regionCandidates[i];
                if (!MayOverlapMaskBounds(min, max, bounds[regionIndex]))
                    continue;
                if (_maskWarp) Array.Copy(UnwarpedPiece, ClipA, pieceCount);
                else { ClipA[0] = a; ClipA[1] = b; ClipA[2] = c; }
                // ClipA is reloaded for each region because the previous region's clipping
                // overwrote it.
                int count = ClipToAlphaRegion(pieceCount, regionIndex);
                if (_alphaBoundsRect is Rect2 boundsRect)
                    count = ClipTriangleToRect(boundsRect, count);
                if (_clipRightEdge is float edge)
                    count = ClipHalfPlane(count, 0, edge, false);
                if (_clipLeftEdge is float left)
                    count = ClipHalfPlane(count, 0, left, true);
                if (!_maskWarp) count = ClipToTaper(count);
                // Under a part warp the taper quad was already applied before unwarping, so it is
                // skipped here; the side edges still apply in the unwarped frame.
                GatherHoleCandidates(count);
                AppendPolygonMinusHoles(count, 0, a, b, c, uvA, uvB, uvC);
            }
            return;
        }
        // Non-mask path: the optional rect, then the side edges, then the taper quad.
        ClipA[0] = a; ClipA[1] = b; ClipA[2] = c;
        int vertexCount = clipRect is Rect2 rect
            ? ClipTriangleToRect(rect, 3) : 3;
        if (_clipRightEdge is float rightEdge)
            vertexCount = ClipHalfPlane(vertexCount, 0, rightEdge, false);
        if (_clipLeftEdge is float leftEdge)
            vertexCount = ClipHalfPlane(vertexCount, 0, leftEdge, true);
        vertexCount = ClipToTaper(vertexCount);
        AppendClippedPolygon(vertexCount, a, b, c, uvA, uvB, uvC);
    }

    /// <summary>
    /// Subtracts each candidate hole in turn. For every hole edge, the part of the polygon outside
    /// that edge lies outside the hole and recurses to the next hole; the part inside carries on to
    /// the next edge. What remains after the last edge lies inside the hole and is dropped. This is
    /// exact for convex holes.
    /// </summary>
    private static void AppendPolygonMinusHoles(int count, int candidate,
        Vector2 a, Vector2 b, Vector2 c, Vector2 uvA, Vector2 uvB, Vector2 uvC)
    {
        if (count < 3) return;
        var mask = _alphaMask;
        if (mask == null || candidate >= _holeCandidateCount)
        {
            AppendClippedPolygon(count, a, b, c, uvA, uvB, uvC);
            return;
        }

        int holeIndex = _holeCandidates[candidate];
        var hole = mask.Holes[holeIndex];
        if (!MayOverlapHole(count, mask.HoleBounds[holeIndex]))
        {
            AppendPolygonMinusHoles(count, candidate + 1, a, b, c, uvA, uvB, uvC);
            return;
        }
        bool holeKeepLeft = mask.HoleKeepLeft[holeIndex];
        // Every candidate owns a distinct saved state — sharing it would
        // corrupt the less-nested recursion levels above it.
        var saved = _subtractSaved[candidate];
        for (int sideIndex = 0; sideIndex < hole.Length
            && count >= 3; sideIndex++)
        {
            Array.Copy(ClipA, saved, count);
            Vector2 holeSideA = hole[sideIndex], holeSideB = hole[(sideIndex + 1) % hole.Length];
            Vector2 edgeA = new(holeSideA.X * _alphaMaskScaleX, holeSideA.Y * _alphaMaskScaleY);
            Vector2 edgeB = new(holeSideB.X * _alphaMaskScaleX, holeSideB.Y * _alphaMaskScaleY);
            // Clipping overwrites ClipA and so does the recursion, so the polygon is saved before
            // the outside piece is taken and restored before the inside piece is taken.
            int outside = ClipHalfPlane(count, edgeA, edgeB, !holeKeepLeft);
            AppendPolygonMinusHoles(outside, candidate + 1, a, b, c, uvA, uvB, uvC);
            Array.Copy(saved, ClipA, count);
            count = ClipHalfPlane(count, edgeA, edgeB, holeKeepLeft);
        }
    }

    private static bool MayOverlapHole(int count, Rect2 authoredBounds)
    {
        Vector2 min = ClipA[0], max = ClipA[0];
        for (int i = 1; i < count; i++) { min = min.Min(ClipA[i]); max = max.Max(ClipA[i]); }
        return MayOverlapMaskBounds(min, max, authoredBounds);
    }

    /// <summary>
    /// Overlap test between a drawn-space box and authored bounds scaled into the drawn frame.
    /// Strict comparisons treat boxes that only touch as not overlapping.
    /// </summary>
    private static bool MayOverlapMaskBounds(Vector2 min, Vector2 max, Rect2 authoredBounds)
    {
        Vector2 a = new(authoredBounds.Position.X * _alphaMaskScaleX,
            authoredBounds.Position.Y * _alphaMaskScaleY);
        Vector2 b = new(authoredBounds.End.X * _alphaMaskScaleX,
            authoredBounds.End.Y * _alphaMaskScaleY);
        Vector2 boundsMin = a.Min(b), boundsMax = a.Max(b);
        return max.X > boundsMin.X && min.X < boundsMax.X
            && max.Y > boundsMin.Y && min.Y < boundsMax.Y;
    }

    /// <summary>
    /// Finishes a clipped piece. Under a part warp it is first mapped from the unwarped rect onto
    /// the quad; under multi-span shading it is cut at span boundaries so each piece's vertices
    /// carry the shade of its own span.
    /// </summary>
    private static void AppendClippedPolygon(int count,
        Vector2 a, Vector2 b, Vector2 c, Vector2 uvA, Vector2 uvB, Vector2 uvC)
    {
        if (count < 3) return;
        if (_maskWarp)
            for (int i = 0; i < count; i++) ClipA[i] = Warp(ClipA[i]);
        if (_shadeSpans <= 1)
        {
            AppendFinalPolygon(count, a, b, c, uvA, uvB, uvC);
            return;
        }
        // Split the piece at every shading span boundary it crosses, so the
        // per-vertex shade follows the part's across-width profile.
        float minX = ClipA[0].X, maxX = minX;
        for (int i = 1; i < count; i++)
        {
            minX = Math.Min(minX, ClipA[i].X);
            maxX = Math.Max(maxX, ClipA[i].X);
        }
        // Example: part width 1 and 4 spans give spanWidth 0.25 and firstEdge -0.5. A piece from X
        // -0.1 to 0.3 gives firstSpan floor(1.6) + 1 = 2 and lastSpan ceil(3.2) - 1 = 3, so it is
        // cut at X 0.0 and 0.25 into three pieces.
        float spanWidth = _shadePartWidth / _shadeSpans;
        float firstEdge = -_shadePartWidth * 0.5f;
        int firstSpan = Math.Max(0, (int)MathF.Floor((minX - firstEdge) / spanWidth) + 1);
        int lastSpan = Math.Min(_shadeSpans,
            (int)MathF.Ceiling((maxX - firstEdge) / spanWidth) - 1);
        if (firstSpan > lastSpan)
        {
            AppendFinalPolygon(count, a, b, c, uvA, uvB, uvC);
            return;
        }
        Array.Copy(ClipA, ShadeSplitSource, count);
        // Each pass restores the unsplit piece, keeps X ≥ the previous boundary except on the
        // first pass, and X ≤ the next boundary except on the last pass.
        for (int span = firstSpan; span <= lastSpan + 1; span++)
        {
            Array.Copy(ShadeSplitSource, ClipA, count);
            int splitCount = count;
            if (span > firstSpan)
                splitCount = ClipHalfPlane(splitCount, 0,
                    firstEdge + (span - 1) * spanWidth, true);
            if (span <= lastSpan)
                splitCount = ClipHalfPlane(splitCount, 0,
                    firstEdge + span * spanWidth, false);
            AppendFinalPolygon(splitCount, a, b, c, uvA, uvB, uvC);
        }
    }

    /// <summary>
    /// Interpolates each vertex's UV from the source triangle and fans the polygon from its first
    /// vertex: n vertices give n - 2 triangles, so a pentagon adds 3 triangles and 9 indices.
    /// </summary>
    private static void AppendFinalPolygon(int count,
        Vector2 a, Vector2 b, Vector2 c, Vector2 uvA, Vector2 uvB, Vector2 uvC)
    {
        if (count < 3) return;
        // Clipping never leaves the source triangle, so the barycentric
        // denominators belong to that ORIGINAL triangle — evaluated once per
        // source triangle instead of once per vertex.
        Vector2 ab = b - a, ac = c - a;
        float denominator = ab.X * ac.Y - ac.X * ab.Y;
        float source2 = ab.LengthSquared() + ac.LengthSquared();
        // The area test is relative to the triangle's size; a degenerate source gives v = w = 0,
        // and every vertex takes uvA.
        bool sourceHasArea = Math.Abs(denominator)
            > 1e-12 * Math.Max((double)source2, 1e-6);
        int baseVertex = _clipVertexCount;
        EnsureClipCapacity(count, (count - 2) * 3);
        for (int i = 0; i < count; i++)
        {
            // Barycentric coordinates against the source triangle; the
            // polygon is fanned from its first vertex.
            Vector2 point = ClipA[i];
            double v = 0, w = 0;
            if (sourceHasArea)
            {
                Vector2 ap = point - a;
                v = (ap.X * ac.Y - ac.X * ap.Y) / denominator;
                w = (ab.X * ap.Y - ap.X * ab.Y) / denominator;
            }
            _clipPoints[baseVertex + i] = point;
            _clipUvs[baseVertex + i] = uvA + (uvB - uvA) * (float)v + (uvC - uvA) * (float)w;
        }
        for (int i = 1; i < count - 1; i++)
        {
            _clipIndices[_clipIndexCount++] = baseVertex;
            _clipIndices[_clipIndexCount++] = baseVertex + i;
            _clipIndices[_clipIndexCount++] = baseVertex + i + 1;
        }
        _clipVertexCount += count;
    }

    /// <summary>
    /// Doubles each buffer until the next piece fits, keeping existing contents; vertex and index
    /// arrays grow independently.
    /// </summary>
    private static void EnsureClipCapacity(int vertices, int indices)
    {
        if (_clipVertexCount + vertices > _clipPoints.Length)
        {
            int capacity = _clipPoints.Length * 2;
            while (capacity < _clipVertexCount + vertices) capacity *= 2;
            Array.Resize(ref _clipPoints, capacity);
            Array.Resize(ref _clipUvs, capacity);
        }
        if (_clipIndexCount + indices > _clipIndices.Length)
        {
            int capacity = _clipIndices.Length * 2;
            while (capacity < _clipIndexCount + indices) capacity *= 2;
            Array.Resize(ref _clipIndices, capacity);
        }
    }

    /// <summary>
    /// Turns the clip batch into one submission. A cache key stores the mesh and submits it; under
    /// capture the batch is copied out; otherwise it is drawn. The batch counts are zeroed
    /// afterwards in every branch.
    /// </summary>
    private static void FlushClippedBatch(CanvasItem canvas, Texture2D texture, Color tint,
        AlphaClipMeshKey? alphaClipKey = null,
        PartSurfaceShadingProfile? surfaceShading = null,
        double surfacePartWidthMetres = 0d, double surfacePartHeightMetres = 0d)
    {
        if (alphaClipKey is AlphaClipMeshKey key)
        {
            var mesh = StoreAlphaClipMesh(key);
            SubmitAlphaClipMesh(canvas, texture, tint, mesh, surfaceShading,
                surfacePartWidthMetres, surfacePartHeightMetres);
            _clipVertexCount = 0; _clipIndexCount = 0;
            return;
        }
        if (_clipIndexCount >= 3 && _capture != null)
        {
            var points = new Vector2[_clipVertexCount];
            var uvs = new Vector2[_clipVertexCount];
            var indices = new int[_clipIndexCount];
            Array.Copy(_clipPoints, points, _clipVertexCount);
            Array.Copy(_clipUvs, uvs, _clipVertexCount);
            Array.Copy(_clipIndices, indices, _clipIndexCount);
            _capture.Add(new CapturedMesh(points, uvs, indices));
        }
        else if (_clipIndexCount >= 3)
        {
            // The triangle array call takes whole arrays, so vertices and indices are copied into
            // arrays whose lengths match the counts, reused per length instead of allocated on
            // each draw.
            if (!SubmitVertexCache.TryGetValue(_clipVertexCount, out var vertices))
            {
                vertices = (new Vector2[_clipVertexCount], new Vector2[_clipVertexCount]);
                SubmitVertexCache[_clipVertexCount] = vertices;
            }
            if (!SubmitIndexCache.TryGetValue(_clipIndexCount, out var indices))
            {
                indices = new int[_clipIndexCount];
                SubmitIndexCache[_clipIndexCount] = indices;
            }
            Array.Copy(_clipPoints, vertices.Points, _clipVertexCount);
            Array.Copy(_clipUvs, vertices.Uvs, _clipVertexCount);
            Array.Copy(_clipIndices, indices, _clipIndexCount);
            var colors = SubmitColors(vertices.Points, tint,
                surfaceShading, surfacePartWidthMetres, surfacePartHeightMetres);
            RenderingServer.CanvasItemAddTriangleArray(
                canvas.GetCanvasItem(), indices, vertices.Points, colors, vertices.Uvs,
                texture: texture.GetRid());
        }
        _clipVertexCount = 0; _clipIndexCount = 0;
    }

    /// <summary>
    /// Per-length submission arrays. These dictionaries have no eviction and keep one entry for
    /// each distinct length seen.
    /// </summary>
    private static readonly Dictionary<int, (Vector2[] Points, Vector2[] Uvs)> SubmitVertexCache = new();
    private static readonly Dictionary<int, int[]> SubmitIndexCache = new();
    private static readonly Dictionary<int, Color[]> SubmitColorCache = new();
    private static readonly Color[] SubmitColour = new Color[1];

    /// <summary>
    /// Value copy of an eight-offset corner warp for use in cache keys; the default, with Present
    /// false, stands for no warp.
    /// </summary>
    private readonly record struct WarpKey(
        bool Present, double X0, double Y0, double X1, double Y1,
        double X2, double Y2, double X3, double Y3)
    {
        public static WarpKey From(IReadOnlyList<double>? warp) =>
            Decal.HasWarp(warp) ? new(true,
                warp![0], warp[1], warp[2], warp[3],
                warp[4], warp[5], warp[6], warp[7]) : default;
    }

    private readonly record struct TaperClipKey(
        bool Present, float TopLeftInset, float TopRightInset,
        float BottomLeftInset, float BottomRightInset);

    // Every input that can change the clipped mesh's topology or coordinates.
    // The texture, tint and surface profile remain submission state, so those
    // edits reuse the cached mesh.
    private readonly record struct AlphaClipMeshKey(
        PartAlphaMask? Mask, Vector2 Centre, Vector2 HalfSize,
        Vector2 PixelsPerCell, float RotationRadians, bool MirrorX,
        double SrcU0, double SrcV0, double SrcU1, double SrcV1,
        Rect2 ClipRect, double AuthoredPartWidth, double AuthoredPartHeight,
        TaperClipKey Taper, WarpKey Warp, WarpKey PartCornerWarp,
        int SurfaceMeshRows, int SurfaceSpans, float SurfacePartWidth,
        bool ClipToPartBounds, bool ClipAtPartRightEdge,
        Rect2? SilhouetteRect, float? MinimumX, float? MaximumX);

    private sealed record AlphaClipMesh(
        Vector2[] Points, Vector2[] Uvs, int[] Indices);

    /// <summary>
    /// Running totals of cache lookups, counted in TryDrawCachedAlphaClip.
    /// </summary>
    internal static long AlphaClipMeshCacheHits { get; private set; }
    internal static long AlphaClipMeshCacheMisses { get; private set; }

    /// <summary>
    /// Unshaded draws use the single-element tint array. Shaded draws fill a per-length colour
    /// array in place, so the returned array is only valid until the next call with the same vertex
    /// count.
    /// </summary>
    private static Color[] SubmitColors(Vector2[] points, Color tint,
        PartSurfaceShadingProfile? surfaceShading,
        double surfacePartWidthMetres,
        double surfacePartHeightMetres)
    {
        if (surfaceShading == null || surfacePartWidthMetres <= 0)
        {
            SubmitColour[0] = tint;
            return SubmitColour;
        }
        if (!SubmitColorCache.TryGetValue(points.Length, out var colors))
        {
            colors = new Color[points.Length];
            SubmitColorCache[points.Length] = colors;
        }
        for (int i = 0; i < points.Length; i++)
            colors[i] = SurfaceShadeColor(tint, surfaceShading,
                points[i], surfacePartWidthMetres, surfacePartHeightMetres);
        return colors;
    }

    /// <summary>
    /// The tint darkened by the part's surface shading at a part-local point.
    /// </summary>
    private static Color SurfaceShadeColor(Color tint,
        PartSurfaceShadingProfile profile, Vector2 partLocal,
        double partWidthMetres, double partHeightMetres)
    {
        // Part-local X maps to 0..1 across the part, and Y to 0..1 from top to bottom. Example: X
        // -0.25 on a 1 m part gives acrossU 0.25. A zero or negative height uses 0.5 along the
        // part.
        float acrossU = (float)(partLocal.X / partWidthMetres + 0.5);
        float alongU = partHeightMetres > 0
            ? (float)(partLocal.Y / partHeightMetres + 0.5) : 0.5f;
        float shade = profile.At(acrossU, alongU);
        return new Color(tint.R * shade, tint.G * shade, tint.B * shade, tint.A);
    }

    /// <summary>
    /// A rectangle is exactly four axis half-planes.
    /// </summary>
    private static int ClipTriangleToRect(Rect2 rect, int count)
    {
        // Works on any polygon in ClipA, not only triangles: the left, right, top and bottom
        // bounds are clipped in that order.
        count = ClipHalfPlane(count, 0, (float)rect.Position.X, true);
        count = ClipHalfPlane(count, 0, (float)rect.End.X, false);
        count = ClipHalfPlane(count, 1, (float)rect.Position.Y, true);
        return ClipHalfPlane(count, 1, (float)rect.End.Y, false);
    }

    /// <summary>
    /// Axis-aligned clipping pass: axis 0 tests X, 1 tests Y, and the kept side is coordinate ≥
    /// bound or ≤ bound. Crossing points are placed exactly on the bound, so neighbouring pieces
    /// meet without gaps.
    /// </summary>
    private static int ClipHalfPlane(int count, int axis,
        float bound, bool keepGreater)
    {
        if (count == 0) return 0;
        int outCount = 0;
        Vector2 previous = ClipA[count - 1];
        float previousCoordinate = axis == 0 ? previous.X : previous.Y;
        bool previousInside = keepGreater
            ? previousCoordinate >= bound : previousCoordinate <= bound;
        for (int current = 0; current < count; current++)
        {
            Vector2 point = ClipA[current];
            float coordinate = axis == 0 ? point.X : point.Y;
            bool inside = keepGreater
                ? coordinate >= bound : coordinate <= bound;
            if (inside != previousInside)
            {
                // With no extent along the axis there is no crossing to
                // interpolate; the boundary point takes the previous vertex.
                float delta = coordinate - previousCoordinate;
                // t is the fraction from the previous vertex to the bound, clamped to the segment.
                float t = delta == 0f ? 0f : Math.Clamp((bound - previousCoordinate) / delta, 0f, 1f);
                ClipB[outCount++] = axis == 0
                    ? new Vector2(bound, Mathf.Lerp(previous.Y, point.Y, t))
                    : new Vector2(Mathf.Lerp(previous.X, point.X, t), bound);
            }
            if (inside) ClipB[outCount++] = point;
            previous = point;
            previousCoordinate = coordinate;
            previousInside = inside;
        }
        Array.Copy(ClipB, ClipA, outCount);
        return outCount;
    }

    private static void DrawStretchedTextureRegion(CanvasItem canvas, Texture2D texture,
        Rect2 rect, double srcU0, double srcV0, double srcU1, double srcV1, Color tint)
    {
        int textureW = texture.GetWidth(), textureH = texture.GetHeight();
        // The UV window becomes a pixel source rect. Example: a 256-px-wide texture with U 0.25 to
        // 0.75 gives X 64 and width 128.
        Rect2 source = new(
            (float)(srcU0 * textureW), (float)(srcV0 * textureH),
            (float)((srcU1 - srcU0) * textureW), (float)((srcV1 - srcV0) * textureH));
        // A reversed or empty window gives a non-positive size and draws nothing.
        if (source.Size.X <= 0f || source.Size.Y <= 0f) return;
        canvas.DrawTextureRectRegion(texture, rect, source, tint);
    }

    private static void DrawClippedImageSpace(CanvasItem canvas, Texture2D texture, DecalAsset? asset,
        Rect2 gridRect,
        double imageWidthCells, double imageHeightCells, int rotation,
        double freeAngleDeg, bool mirrorX,
        double srcU0, double srcV0, double srcU1, double srcV1,
        Color tint, Transform2D parentBasis, Rect2 clipRect,
        IReadOnlyList<double>? warp = null, PartAlphaMask? alphaMask = null,
        double authoredPartWidthMetres = 0, double authoredPartHeightMetres = 0,
        double textureScale = 1d, TankTaper? taper = null,
        PartSurfaceShadingProfile? surfaceShading = null,
        double surfacePartWidthMetres = 0,
        bool clipToPartBounds = true, bool clipAtPartRightEdge = false,
        double assetOffsetXSign = 1d,
        Rect2? silhouetteRect = null, float? minimumX = null, float? maximumX = null,
        IReadOnlyList<double>? partCornerOffsets = null,
        double surfacePartHeightMetres = 0d)
    {
        // Same UV scaling, footprint axes and asset offsets as DrawImageSpace.
        if (ScaleTextureUvs(texture, imageWidthCells, imageHeightCells, textureScale,
            ref srcU0, ref srcV0, ref srcU1, ref srcV1))
            texture = RepeatTexture(texture);
        double imageW = Math.Max(1e-6, (rotation & 1) == 1 ? imageHeightCells : imageWidthCells);
        double imageH = Math.Max(1e-6, (rotation & 1) == 1 ? imageWidthCells : imageHeightCells);
        Vector2 center = gridRect.Position + gridRect.Size * 0.5f +
            new Vector2((float)((asset?.OffsetX ?? 0) * assetOffsetXSign * gridRect.Size.X / imageW),
                -(float)((asset?.OffsetY ?? 0) * gridRect.Size.Y / imageH));
        // Pixels per cell as floats; the image size in pixels uses the unrotated cell counts,
        // because the transform turns it into the footprint.
        float ppcX = gridRect.Size.X / (float)imageW;
        float ppcY = gridRect.Size.Y / (float)imageH;
        float imageWidthPixels = (float)(imageWidthCells * ppcX);
        float imageHeightPixels = (float)(imageHeightCells * ppcY);

        // Unlike DrawImageSpace, this transform is applied to the quad's vertices rather than set
        // on the canvas, so clipping happens in part space against part-space rects and masks.
        var decalTransform = new Transform2D(rotation * Mathf.Pi * 0.5f +
            (float)(freeAngleDeg * Math.PI / 180.0), center);
        if (mirrorX)
            decalTransform *= new Transform2D(new Vector2(-1, 0), new Vector2(0, 1), Vector2.Zero);
        var imageHalf = new Vector2(imageWidthPixels, imageHeightPixels) * 0.5f;

        bool useMask = alphaMask != null;
        // The silhouette rect, when given, is the frame the mask, taper and
        // part warp are laid over; otherwise the clip rect is.
        Rect2 maskRect = silhouetteRect ?? clipRect;
        // A mask that PrepareAlphaMask rejects, with no regions or no authored size, turns the
        // mask path off.
        if (useMask)
        {
            PrepareAlphaMask(alphaMask!, authoredPartWidthMetres, authoredPartHeightMetres,
                maskRect.Size.X, maskRect.Size.Y);
            useMask = _alphaMask != null;
        }
        // A convex part warp arms the quad clip and takes the place of the taper, since both share
        // the TaperClip corners. When the warp is absent or not convex, the taper is armed
        // instead.
        var partCornerWarp = PreparePartWarpClip(partCornerOffsets, maskRect);
        var cornerTaperClip = partCornerWarp.Present
            ? default : PrepareTaperClip(taper, maskRect);
        // The right clip line comes from maximumX, or from the clip rect's right side when
        // clipAtPartRightEdge is set.
        _clipRightEdge = maximumX ?? (clipAtPartRightEdge ? clipRect.End.X : (float?)null);
        _clipLeftEdge = minimumX;
        // Mask pieces also get the clip rect only when the mask is laid over a separate silhouette
        // rect and part-bounds clipping is on.
        _alphaBoundsRect = silhouetteRect.HasValue && clipToPartBounds
            ? clipRect : (Rect2?)null;
        // The rect used by the non-mask path; without part-bounds clipping, only the side edges
        // and taper can cut the image.
        Rect2? underlayRect = clipToPartBounds ? clipRect : null;
        // Span splitting needs a positive part width; the width is stored even when splitting is
        // off.
        _shadeSpans = surfaceShading != null && surfacePartWidthMetres > 0
            ? surfaceShading.AcrossSpans : 0;
        _shadePartWidth = (float)surfacePartWidthMetres;
        // Under a part warp the rect grows to the quad's bounding box, so the quad clip alone
        // trims the warped outline. With a mask, pieces are unwarped into maskRect, where the mask
        // is laid out.
        if (partCornerWarp.Present && clipToPartBounds)
        {
            underlayRect = QuadBounds();
            _maskWarp = useMask;
            _maskWarpRect = maskRect;
        }

        // Only draws with a mask, shading, or a side-edge limit get a cache key; other clipped
        // draws are rebuilt every time.
        var alphaClipKey = !useMask && surfaceShading == null && !clipAtPartRightEdge
            && minimumX == null && maximumX == null
            ? (AlphaClipMeshKey?)null
            : new AlphaClipMeshKey(
                alphaMask, center, imageHalf, new Vector2(ppcX, ppcY),
                rotation * Mathf.Pi * 0.5f +
                    (float)(freeAngleDeg * Math.PI / 180.0),
                mirrorX, srcU0, srcV0, srcU1, srcV1, clipRect,
                authoredPartWidthMetres, authoredPartHeightMetres,
                cornerTaperClip, WarpKey.From(warp), partCornerWarp,
                surfaceShading?.MeshRows ?? 0, _shadeSpans, _shadePartWidth,
                clipToPartBounds, clipAtPartRightEdge, silhouetteRect,
                minimumX, maximumX);
        // Under capture the canvas transform is left untouched, so captured vertices stay in part
        // space.
        if (_capture == null)
            canvas.DrawSetTransformMatrix(parentBasis);
        try
        {
            // A cached mesh with the same key is submitted as is and skips the clip work; the
            // finally block still clears the armed state.
            if (alphaClipKey is AlphaClipMeshKey cacheKey
                && TryDrawCachedAlphaClip(canvas, texture, tint, cacheKey,
                    surfaceShading, surfacePartWidthMetres, surfacePartHeightMetres))
                return;

            // A warped image is pre-transformed corner by corner into part space and drawn as a
            // clipped patch, which clears the batch counts itself.
            if (Decal.HasWarp(warp))
            {
                var (tl, tr, br, bl) = WarpedCorners(
                    new Rect2(-imageHalf, new Vector2(imageWidthPixels, imageHeightPixels)),
                    warp!, ppcX, ppcY);
                DrawWarpedPatch(canvas, texture, decalTransform * tl, decalTransform * tr,
                    decalTransform * br, decalTransform * bl, srcU0, srcV0, srcU1, srcV1,
                    tint, underlayRect, useMask, alphaClipKey, surfaceShading,
                    surfaceBasis: null,
                    surfacePartWidthMetres: surfacePartWidthMetres,
                    surfacePartHeightMetres: surfacePartHeightMetres);
                return;
            }

            // Counts are cleared here because AppendClippedQuad appends to whatever the batch
            // already holds.
            _clipVertexCount = 0; _clipIndexCount = 0;
            if (surfaceShading != null && surfacePartWidthMetres > 0)
            {
                // The image is split into SurfacePatchColumns columns so the
                // shading varies across the part.
                int meshRows = Math.Max(_maskWarp ? WarpPatchN : 1, surfaceShading.MeshRows);
                // The image is split into 16 columns so shading varies across the part. Rows are
                // at least the profile's mesh rows, or 8 under a masked part warp so unwarped
                // pieces follow the quad's curve.
                for (int column = 0; column < SurfacePatchColumns; column++)
                {
                    float u0 = column / 16f, u1 = (column + 1) / 16f;
                    float x0 = Mathf.Lerp(-imageHalf.X, imageHalf.X, u0);
                    float x1 = Mathf.Lerp(-imageHalf.X, imageHalf.X, u1);
                    Vector2 bottomA = decalTransform * new Vector2(x0, -imageHalf.Y);
                    Vector2 bottomB = decalTransform * new Vector2(x1, -imageHalf.Y);
                    Vector2 topB = decalTransform * new Vector2(x1, imageHalf.Y);
                    Vector2 topA = decalTransform * new Vector2(x0, imageHalf.Y);
                    // The column's U range within the source window; V spans the whole window on
                    // every column.
                    float v0 = Mathf.Lerp((float)srcU0, (float)srcU1, u0);
                    float v1 = Mathf.Lerp((float)srcU0, (float)srcU1, u1);
                    var bottomUvA = new Vector2(v0, (float)srcV0);
                    var bottomUvB = new Vector2(v1, (float)srcV0);
                    var topUvB = new Vector2(v1, (float)srcV1);
                    var topUvA = new Vector2(v0, (float)srcV1);
                    AppendClippedQuad(underlayRect, useMask,
                        bottomA, bottomB, topB, topA,
                        bottomUvA, bottomUvB, topUvB, topUvA,
                        1, meshRows);
                }
            }
            else
            {
                var bottomA = decalTransform * new Vector2(-imageHalf.X, -imageHalf.Y);
                var bottomB = decalTransform * new Vector2(imageHalf.X, -imageHalf.Y);
                var topB = decalTransform * new Vector2(imageHalf.X, imageHalf.Y);
                var topA = decalTransform * new Vector2(-imageHalf.X, imageHalf.Y);
                var bottomUvA = new Vector2((float)srcU0, (float)srcV0);
                var bottomUvB = new Vector2((float)srcU1, (float)srcV0);
                var topUvB = new Vector2((float)srcU1, (float)srcV1);
                var topUvA = new Vector2((float)srcU0, (float)srcV1);
                // One cell is enough for a plain rect, but a masked part warp needs 8 × 8 cells,
                // because Warp moves only vertices and straight edges would cut across the
                // bilinear outline.
                int cells = _maskWarp ? WarpPatchN : 1;
                AppendClippedQuad(underlayRect, useMask, bottomA, bottomB, topB, topA,
                    bottomUvA, bottomUvB, topUvB, topUvA, cells, cells);
            }
            // Submits, captures or caches the whole batch once, after all pieces are appended.
            FlushClippedBatch(canvas, texture, tint, alphaClipKey,
                surfaceShading, surfacePartWidthMetres, surfacePartHeightMetres);
        }
        finally
        {
            // All armed clip state is cleared here, even after an early return or a throw, so the
            // next draw does not inherit this draw's mask, quad, edges or span settings.
            _clipVertexCount = 0;
            _clipIndexCount = 0;
            _alphaMask = null;
            _clipToTaper = false;
            _maskWarp = false;
            _clipRightEdge = null;
            _clipLeftEdge = null;
            _alphaBoundsRect = null;
            _shadeSpans = 0;
            if (_capture == null)
                canvas.DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
        }
    }

    /// <summary>
    /// Builds the tapered quad from the rect corners moved inward horizontally by each inset.
    /// Example: rect X -0.5 to 0.5 with top-left inset 0.1 gives a top-left corner at X -0.4. No
    /// taper, or every inset within 1e-6 of zero, disarms the quad clip and returns the default
    /// key.
    /// </summary>
    private static TaperClipKey PrepareTaperClip(TankTaper? taper, Rect2 clipRect)
    {
        if (taper == null)
        {
            _clipToTaper = false;
            return default;
        }
        float topLeft = (float)taper.TopLeftInset, topRight = (float)taper.TopRightInset,
            bottomLeft = (float)taper.BottomLeftInset, bottomRight = (float)taper.BottomRightInset;
        // A taper within 1e-6 on every corner is drawn with no taper clip.
        if (Math.Abs(topLeft) <= 1e-6f && Math.Abs(topRight) <= 1e-6f
            && Math.Abs(bottomLeft) <= 1e-6f && Math.Abs(bottomRight) <= 1e-6f)
        {
            _clipToTaper = false;
            return default;
        }
        // Corners go in the order top-left, top-right, bottom-right, bottom-left, which
        // ArmQuadClip, Warp and Unwarp all rely on.
        TaperClip[0] = new(clipRect.Position.X + topLeft, clipRect.Position.Y);
        TaperClip[1] = new(clipRect.End.X - topRight, clipRect.Position.Y);
        TaperClip[2] = new(clipRect.End.X - bottomRight, clipRect.End.Y);
        TaperClip[3] = new(clipRect.Position.X + bottomLeft, clipRect.End.Y);
        ArmQuadClip();
        return new(true, topLeft, topRight, bottomLeft, bottomRight);
    }

    private static WarpKey PreparePartWarpClip(
        IReadOnlyList<double>? partCornerOffsets, Rect2 clipRect)
    {
        if (!PartWarp.HasWarp(partCornerOffsets)) return default;
        var c = partCornerOffsets!;
        float left = clipRect.Position.X, top = clipRect.Position.Y,
            right = clipRect.End.X, bottom = clipRect.End.Y;
        // Corner offsets are Y-up; Godot's local Y is negated.
        TaperClip[0] = new(left + (float)c[0], top - (float)c[1]);
        TaperClip[1] = new(right + (float)c[2], top - (float)c[3]);
        TaperClip[2] = new(right + (float)c[4], bottom - (float)c[5]);
        TaperClip[3] = new(left + (float)c[6], bottom - (float)c[7]);
        // Clipping by edge half-planes is exact only for a convex quad, so a non-convex result
        // returns the default key and the caller falls back to the taper.
        if (!PartFootprint.IsConvexQuad(ToVec2D(TaperClip[0]), ToVec2D(TaperClip[1]),
            ToVec2D(TaperClip[2]), ToVec2D(TaperClip[3])))
            return default;
        ArmQuadClip();
        return WarpKey.From(partCornerOffsets);
    }

    private static Vec2D ToVec2D(Vector2 v) => new(v.X, v.Y);

    /// <summary>Arms the quad in the taper array as the clip, with its
    /// interior side taken from the quad's winding.</summary>
    private static void ArmQuadClip()
    {
        const int edgeCount = 4;
        // Shoelace sum of the quad's signed area; its sign decides which side of each edge is
        // inside. Example: corners (-1,-1), (1,-1), (1,1), (-1,1) give 2 + 2 + 2 + 2 = 8, so the
        // left side is kept.
        float signedArea = 0f;
        for (int i = 0; i < edgeCount; i++)
        {
            Vector2 a = TaperClip[i], b = TaperClip[(i + 1) % edgeCount];
            signedArea += a.X * b.Y - b.X * a.Y;
        }
        _taperKeepLeft = signedArea >= 0f;
        _clipToTaper = true;
    }

    /// <summary>
    /// Axis-aligned bounds of the armed quad, used as the clip rect under a part warp.
    /// </summary>
    private static Rect2 QuadBounds()
    {
        Vector2 min = TaperClip[0], max = TaperClip[0];
        for (int i = 1; i < TaperClip.Length; i++)
        { min = min.Min(TaperClip[i]); max = max.Max(TaperClip[i]); }
        return new(min, max - min);
    }

    // Bilinear map from the unwarped rect onto the armed quad.
    private static Vector2 Warp(Vector2 p)
    {
        Rect2 r = _maskWarpRect;
        // u and v are the point's fractions across the unwarped rect. Example: the rect centre
        // gives u = v = 0.5, which maps to the average of the four quad corners.
        float u = (p.X - r.Position.X) / r.Size.X, v = (p.Y - r.Position.Y) / r.Size.Y;
        Vector2 top = TaperClip[0].Lerp(TaperClip[1], u);
        Vector2 bottom = TaperClip[3].Lerp(TaperClip[2], u);
        return top.Lerp(bottom, v);
    }

    /// <summary>
    /// Maps a point on the armed quad back to the unwarped rect, the inverse of Warp. Results that
    /// are not finite fall back to 0 on that axis.
    /// </summary>
    private static Vector2 Unwarp(Vector2 p)
    {
        double ax = TaperClip[0].X, ay = TaperClip[0].Y;
        double abx = TaperClip[1].X - ax, aby = TaperClip[1].Y - ay;
        double acx = TaperClip[3].X - ax, acy = TaperClip[3].Y - ay;
        double abcx = ax - TaperClip[1].X + TaperClip[2].X - TaperClip[3].X;
        double abcy = ay - TaperClip[1].Y + TaperClip[2].Y - TaperClip[3].Y;
        double px = p.X - ax, py = p.Y - ay;
        // Inverse bilinear: solve the quadratic in v and take the root
        // closest to the middle of the quad, then recover u.
        double a = abcx * acy - abcy * acx;
        double b = abx * acy - aby * acx + px * abcy - py * abcx;
        double c = px * aby - py * abx;
        double root = Math.Sqrt(Math.Max(0, b * b - 4 * c * a));
        // q uses the numerically stable form of the quadratic formula; the two roots are c / q and
        // q / a, and a = 0 (parallel sides) leaves only c / q.
        double q = -0.5 * (b + (b >= 0 ? root : -root));
        double roots = q != 0 ? c / q : 0, rootsV = a != 0 ? q / a : double.PositiveInfinity;
        // Of the two roots, the one nearer 0.5 is taken, which picks the solution inside the quad.
        double v = Math.Abs(roots - 0.5) <= Math.Abs(rootsV - 0.5) ? roots : rootsV;
        double du = abx + abcx * v, dv = aby + abcy * v;
        // u is recovered from whichever axis has the larger derivative, avoiding a division by a
        // near-zero component.
        double u = Math.Abs(du) >= Math.Abs(dv) ? (px - acx * v) / du : (py - acy * v) / dv;
        if (!double.IsFinite(u)) u = 0;
        if (!double.IsFinite(v)) v = 0;
        Rect2 r = _maskWarpRect;
        return new(r.Position.X + (float)u * r.Size.X, r.Position.Y + (float)v * r.Size.Y);
    }

    /// <summary>
    /// A quad split into columns × rows bilinear cells, each as two clipped
    /// triangles.
    /// </summary>
    private static void AppendClippedQuad(Rect2? clipRect, bool clipToAlphaMask,
        Vector2 tl, Vector2 tr, Vector2 br,
        Vector2 bl, Vector2 uvTl, Vector2 uvTr, Vector2 uvBr, Vector2 uvBl,
        int columns, int rows)
    {
        // Each cell is bilinear in both position and UV, and its two triangles split along the
        // (u0,v0)–(u1,v1) diagonal.
        for (int row = 0; row < rows; row++)
        {
            float v0 = row / (float)rows, v1 = (row + 1) / (float)rows;
            for (int column = 0; column < columns; column++)
            {
                float u0 = column / (float)columns, u1 = (column + 1) / (float)columns;
                Vector2 p00 = Lerp2(tl, tr, br, bl, u0, v0);
                Vector2 p10 = Lerp2(tl, tr, br, bl, u1, v0);
                Vector2 p11 = Lerp2(tl, tr, br, bl, u1, v1);
                Vector2 p01 = Lerp2(tl, tr, br, bl, u0, v1);
                AppendClippedTriangle(clipRect, clipToAlphaMask, p00, p10, p11,
                    Lerp2(uvTl, uvTr, uvBr, uvBl, u0, v0), Lerp2(uvTl, uvTr, uvBr, uvBl, u1, v0),
                    Lerp2(uvTl, uvTr, uvBr, uvBl, u1, v1));
                AppendClippedTriangle(clipRect, clipToAlphaMask, p00, p11, p01,
                    Lerp2(uvTl, uvTr, uvBr, uvBl, u0, v0), Lerp2(uvTl, uvTr, uvBr, uvBl, u1, v1),
                    Lerp2(uvTl, uvTr, uvBr, uvBl, u0, v1));
            }
        }
    }

    /// <summary>
    /// Bilinear interpolation: the tl→tr edge and the bl→br edge at u, blended by v.
    /// </summary>
    private static Vector2 Lerp2(Vector2 tl, Vector2 tr, Vector2 br, Vector2 bl, float u, float v)
        => tl.Lerp(tr, u).Lerp(bl.Lerp(br, u), v);

    // Scaled texture coordinates can leave [0, 1]; those draws use a
    // repeating CanvasTexture wrapper, one per source texture.
    private static Texture2D RepeatTexture(Texture2D texture)
    {
        // Reuses the wrapper made earlier for this texture; a new wrapper draws the same image
        // with texture repeat enabled.
        if (RepeatTextures.TryGetValue(texture, out var repeat)) return repeat;
        repeat = new CanvasTexture
        {
            DiffuseTexture = texture,
            TextureRepeat = CanvasItem.TextureRepeatEnum.Enabled,
        };
        RepeatTextures.Add(texture, repeat);
        return repeat;
    }

    private static bool ScaleTextureUvs(Texture2D texture,
        double imageWidthCells, double imageHeightCells, double textureScale,
        ref double u0, ref double v0, ref double u1, ref double v1)
    {
        // A non-finite scale counts as 1, and the rest is clamped to 0.25 through 4. A result
        // within 1e-9 of 1 leaves the UVs unchanged and reports no repeat.
        if (!double.IsFinite(textureScale)) textureScale = 1;
        textureScale = Math.Clamp(textureScale, 0.25, 4.0);
        if (Math.Abs(textureScale - 1) < 1e-9) return false;
        // U scales by 1/textureScale; V scales so texture pixels stay square
        // on the image. Both are scaled about the UV centre.
        double uvW = Math.Abs(u1 - u0), uvH = Math.Abs(v1 - v0);
        double pixelsPerImageU = imageWidthCells / Math.Max(uvW, 1e-9);
        double pixelsPerImageV = imageHeightCells / Math.Max(uvH, 1e-9);
        double imageAspect = pixelsPerImageU / Math.Max(pixelsPerImageV, 1e-9);
        double pixelsPerTextureU = (double)texture.GetWidth()
            / Math.Max(1, texture.GetHeight());
        double uvScale = 1 / textureScale;
        // V is scaled so texture pixels stay square on the image. Example: a 256 × 256 texture on
        // a 2 × 1-cell image at scale 2 gives imageAspect 2, uvScale 0.5 and vScale 0.25, so 128
        // px over 2 cells and 64 px over 1 cell, 64 px per cell either way.
        double vScale = uvScale * pixelsPerTextureU / Math.Max(imageAspect, 1e-9);
        u0 = 0.5 + (u0 - 0.5) * uvScale;
        v0 = 0.5 + (v0 - 0.5) * vScale;
        u1 = 0.5 + (u1 - 0.5) * uvScale;
        v1 = 0.5 + (v1 - 0.5) * vScale;
        // True when the scaled window leaves [0, 1]. Example: U 0 to 1 at scale 0.5 becomes -0.5
        // to 1.5, so the caller switches to the repeating texture; at scale 2 it becomes 0.25 to
        // 0.75 and stays unwrapped.
        return Math.Min(u0, u1) < 0 || Math.Max(u0, u1) > 1
            || Math.Min(v0, v1) < 0 || Math.Max(v0, v1) > 1;
    }
}
