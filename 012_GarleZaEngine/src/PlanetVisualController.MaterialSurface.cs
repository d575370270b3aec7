/*
 * Draws a planet body's material field onto the host canvas item and samples the horizon arc it is
 * drawn along. A textured fill mesh is built from the field's base fill triangles and cached by
 * body, rotation and vertex count. Three passes walk the field's boundary segments: a backing band
 * inward of the edge, a tiled surface-texture band, and a feathered stroke. Each pass culls
 * segments against a circle around the camera and queues geometry, then flushes it once at the
 * end. Average picture colours are cached per texture RID in `ArtMeanCache`.
 * `BuildHorizonArcSamples` keeps an angle lattice cache that the horizon fan and strip methods
 * draw from.
 */
using System;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Engine
{
    internal sealed partial class PlanetVisualController
    {
        /// <summary>
        /// Does nothing when alpha is zero or below, when there is no field or mask, or when there
        /// are no fill triangles. Vertices are re-offset on every call because bodyOffset moves
        /// even when the cached mesh does not. The surface picture goes first at full alpha, then
        /// the base texture at alpha*(1-blend) over it. For example, blend 0.25 and alpha 0.8 draw
        /// the surface at 0.8 and the base at 0.6. With blend 1 only the surface is drawn, and with
        /// no surface texture only the base is drawn.
        /// </summary>
        private void DrawPlanarMaterialPicture(
            Vec2D bodyOffset,
            Texture2D texture,
            BodyPicture picture,
            float alpha)
        {
            if (alpha <= 0f)
                return;
            MaterialField2D? field = Body.MaterialField;
            MaterialMask2D? mask = field?.BaseMask;
            if (field == null || mask == null)
                return;
            ReadOnlySpan<MaterialTriangle2D> triangles = field.BaseFillTriangles;
            if (triangles.Length == 0)
                return;

            // This must run before the loop below because it may reallocate all the mesh arrays to
            // triangles.Length*3 entries.
            EnsureMaterialPictureMesh(triangles, mask, picture);
            for (int i = 0; i < _materialMeshLocal.Length; i++)
                _materialMeshVertices[i] = ToScreen(_materialMeshLocal[i], bodyOffset);

            float blend = 0f;
            Texture2D? surfaceTexture = null;
            if (picture.HasSurfacePicture)
            {
                surfaceTexture = SurfacePictureTexture();
                if (surfaceTexture != null)
                    blend = SurfacePictureBlend(picture);
            }
            if (surfaceTexture != null && blend > 0f)
                SubmitMaterialPictureMesh(surfaceTexture, alpha);
            if (blend < 1f)
                SubmitMaterialPictureMesh(texture, alpha * (1f - blend));
        }

        /// <summary>
        /// The colour array is refilled only when alpha differs from the last value used. The two
        /// submits in one frame can carry different alphas, and then each submit refills it.
        /// </summary>
        private void SubmitMaterialPictureMesh(Texture2D texture, float alpha)
        {
            if (_materialMeshAlpha != alpha)
            {
                _materialMeshAlpha = alpha;
                System.Array.Fill(
                    _materialMeshColors,
                    new Color(1f, 1f, 1f, alpha));
            }
            // The indices are sequential, so each consecutive vertex triple is one triangle. No
            // normals or bone data are passed.
            RenderingServer.CanvasItemAddTriangleArray(
                _host.GetCanvasItem(),
                _materialMeshIndices,
                _materialMeshVertices,
                _materialMeshColors,
                _materialMeshUvs,
                null,
                null,
                texture.GetRid());
        }

        /// <summary>
        /// The rebuild is keyed only on body reference, picture rotation and vertex count.
        /// Otherwise the local positions, UVs and indices from the last build are kept as they are.
        /// </summary>
        private void EnsureMaterialPictureMesh(
            ReadOnlySpan<MaterialTriangle2D> triangles,
            MaterialMask2D mask,
            BodyPicture picture)
        {
            int vertexCount = triangles.Length * 3;
            if (ReferenceEquals(_materialMeshBody, Body)
                && _materialMeshRotation == picture.RotationRad
                && _materialMeshLocal.Length == vertexCount)
                return;
            _materialMeshBody = Body;
            _materialMeshRotation = picture.RotationRad;
            // NaN compares unequal to every float, so the next SubmitMaterialPictureMesh always
            // fills the colour array.
            _materialMeshAlpha = float.NaN;
            _materialMeshLocal = new Vec2D[vertexCount];
            _materialMeshVertices = new Vector2[vertexCount];
            _materialMeshUvs = new Vector2[vertexCount];
            _materialMeshColors = new Color[vertexCount];
            _materialMeshIndices = new int[vertexCount];
            // Rotating by the negative picture angle brings body-local points into the picture's
            // unrotated frame before they are scaled to UVs.
            double c = System.Math.Cos(-picture.RotationRad);
            double s = System.Math.Sin(-picture.RotationRad);
            // The mask spans Width*MetresPerPixel metres, so invW turns metres into a fraction of
            // its width. For example, 512 px at 0.5 m/px is 256 m, and a point 128 m along adds
            // 0.5 to u.
            double invW = 1d / (mask.MetresPerPixel * mask.Width);
            double invH = 1d / (mask.MetresPerPixel * mask.Height);
            // This is the mask's origin pixel as a UV fraction, so the body origin maps to it.
            double u0 = mask.OriginPixelX / mask.Width;
            double v0 = mask.OriginPixelY / mask.Height;
            for (int i = 0; i < triangles.Length; i++)
            {
                MaterialTriangle2D tri = triangles[i];
                int v = i * 3;
                _materialMeshLocal[v] = tri.A;
                _materialMeshLocal[v + 1] = tri.B;
                _materialMeshLocal[v + 2] = tri.C;
                _materialMeshUvs[v] = PlanarMaskUv(
                    tri.A, c, s, invW, invH, u0, v0);
                _materialMeshUvs[v + 1] = PlanarMaskUv(
                    tri.B, c, s, invW, invH, u0, v0);
                _materialMeshUvs[v + 2] = PlanarMaskUv(
                    tri.C, c, s, invW, invH, u0, v0);
                // Vertices are not shared between triangles, so each triangle's indices are simply
                // its own three vertex slots.
                _materialMeshIndices[v] = v;
                _materialMeshIndices[v + 1] = v + 1;
                _materialMeshIndices[v + 2] = v + 2;
            }
        }

        /// <summary>
        /// Rotates p by the angle whose cosine and sine are c and s, scales to UV units and adds
        /// the origin. For example, c=1, s=0, p=(64,-32), invW=invH=1/256 and u0=v0=0.5 give (0.75,
        /// 0.375).
        /// </summary>
        private static Vector2 PlanarMaskUv(
            Vec2D p,
            double c,
            double s,
            double invW,
            double invH,
            double u0,
            double v0)
        {
            double rx = p.X * c - p.Y * s;
            double ry = p.X * s + p.Y * c;
            return new Vector2(
                (float)(u0 + rx * invW),
                (float)(v0 + ry * invH));
        }

        /// <summary>
        /// Draws a backing band four mask pixels deep inward of the material
        /// boundary, merging runs shorter than a few screen pixels.
        /// </summary>
        private void DrawMaterialBackingBand(
            Vec2D bodyOffset,
            Color backing,
            Color[]? chainColors,
            float alpha)
        {
            // A band that is zero alpha, has no field, mask or boundaries, or has an invalid zoom
            // produces nothing.
            if (alpha <= 0f)
                return;
            MaterialField2D? field = Body?.MaterialField;
            MaterialMask2D? mask = field?.BaseMask;
            if (field == null || mask == null)
                return;
            ReadOnlySpan<MaterialBoundary2D> boundaries = field.Boundaries;
            if (boundaries.Length == 0)
                return;
            double viewZoom = CameraZoom;
            if (!double.IsFinite(viewZoom) || viewZoom <= 0)
                return;

            // Four mask pixels in metres. If that is under half a screen pixel the band is
            // skipped: 0.25 m/px gives 1 m, which at zoom 0.4 is 0.4 px.
            double width = 4d * mask.MetresPerPixel;
            if (width * viewZoom < 0.5)
                return;

            // The camera is moved into body-local metres. radius is half the viewport diagonal in
            // metres and minRun is three screen pixels in metres; both are used for culling and
            // merging below.
            Vector2 cam = CameraLocalPosition();
            Vec2D local = new Vec2D(cam.X, cam.Y) - bodyOffset;
            Rect2 view = _host.GetViewportRect();
            Vector2 viewSize = view.Size;
            double radius = viewSize.Length() * 0.5 / viewZoom;
            double minRun = 3d / viewZoom;
            bool patched = field.HasEdits;
            Color opaque = backing;
            opaque.A = alpha;
            Color outerBacking = opaque;
            bool useChainColors = chainColors != null
                && chainColors.Length == boundaries.Length;

            // Consecutive segments whose endpoints match exactly are merged until the run reaches
            // minRun or the chain breaks. For example, with minRun 3 and joined segments of 1, 1
            // and 1.5 m, the run is 1, then 2, then 3.5, so one quad covers all three.
            for (int first = 0; first < boundaries.Length;)
            {
                MaterialBoundary2D b = boundaries[first];
                MaterialBoundary2D last = b;
                double runLength = (b.B - b.A).Length;
                int next = first;
                while (next + 1 < boundaries.Length && runLength < minRun)
                {
                    MaterialBoundary2D follower = boundaries[next + 1];
                    if (follower.A.X != last.B.X || follower.A.Y != last.B.Y)
                        break;
                    runLength += (follower.B - follower.A).Length;
                    last = follower;
                    next++;
                }
                Vec2D differencedA = b.A;
                Vec2D differencedB = last.B;
                Vec2D mid = (differencedA + differencedB) * 0.5;
                double half = radius + runLength + width;
                // A run is skipped when its midpoint lies farther than radius+runLength+width from
                // the camera. When the field has edits, it is also skipped where an edit replaced
                // the base boundary. first still advances past every merged segment.
                if ((mid - local).LengthSquared > half * half
                    || (patched && field.BaseBoundaryReplacedAt(mid)))
                {
                    first = next + 1;
                    continue;
                }

                // The end normals are averaged with neighbouring segments, so adjacent quads meet
                // along the same inward edge.
                Vec2D outA = VertexNormal(boundaries, first);
                Vec2D outB = VertexNormalEnd(boundaries, next);
                Color featherOuter = outerBacking;
                Color featherInner = outerBacking;
                // The start colour comes from the run's first segment and the end colour from its
                // last merged one. outerBacking keeps the plain backing colour for runs without
                // chain colours.
                if (useChainColors)
                {
                    opaque = chainColors![first];
                    opaque.A = alpha;
                    featherOuter = opaque;
                    opaque = chainColors![next];
                    opaque.A = alpha;
                    featherInner = opaque;
                }
                // Subtracting normal*width pushes the far edge inward. The two near corners take
                // the start colour and the two far corners the end colour of the run.
                DrawGradientQuad(
                    ToScreen(differencedA, bodyOffset),
                    ToScreen(differencedB, bodyOffset),
                    ToScreen(differencedB - outB * width, bodyOffset),
                    ToScreen(differencedA - outA * width, bodyOffset),
                    featherOuter,
                    featherInner,
                    featherInner,
                    featherOuter);
                first = next + 1;
            }
            // Every quad queued in the loop is flushed here in one call.
            FlushColoredBatch(default(Rid));
        }

        /// <summary>
        /// Gives each channel of local as a ratio to baseColor, so chain colours tint an authored
        /// texture. The divisor is floored at 0.08 and the result is clamped to 0.35–1.8. For
        /// example, 0.6/0.4 gives 1.5, and 0.6 against a base of 0.02 uses 0.08, giving 7.5, which
        /// is clamped to 1.8.
        /// </summary>
        private static Color RatioTint(Color local, Color baseColor)
        {
            return new Color(
                Mathf.Clamp(local.R / System.Math.Max(baseColor.R, 0.08f), 0.35f, 1.8f),
                Mathf.Clamp(local.G / System.Math.Max(baseColor.G, 0.08f), 0.35f, 1.8f),
                Mathf.Clamp(local.B / System.Math.Max(baseColor.B, 0.08f), 0.35f, 1.8f),
                1f);
        }

        /// <summary>
        /// Tiles the configured surface texture along each boundary segment, with no run merging. U
        /// continues across segments by arc length. V runs from 0 at the boundary to bottomV at
        /// DepthMetres inward, and alpha fades to zero at that depth. Nothing is drawn without a
        /// configured texture, a mask, enough zoom, positive depth and tile width, a positive fade,
        /// boundaries, or a texture with non-zero size.
        /// </summary>
        private void DrawMaterialSurfaceTextureBand(
            Vec2D bodyOffset,
            Color[]? chainColors,
            MaterialRenderGeometry2D? geometry = null)
        {
            BodySurfaceTexture? configured = Body?.Appearance.SurfaceTexture;
            if (configured == null)
                return;
            MaterialField2D? field = Body.MaterialField;
            if (field?.BaseMask == null)
                return;
            if (CameraZoom < configured.MinCameraZoom)
                return;
            if (configured.DepthMetres <= 0 || configured.TileWidthMetres <= 0)
                return;
            float fade = HorizonLocalityFade() * SurfaceBandZoomFade(configured);
            if (fade <= 0f)
                return;
            // Boundaries from the supplied geometry take the place of the field's own boundaries.
            // chainColors must then match that count.
            ReadOnlySpan<MaterialBoundary2D> boundaries = geometry == null
                ? field.Boundaries
                : geometry.Boundaries;
            if (boundaries.Length == 0)
                return;
            Texture2D? texture = SurfaceTextureFor(configured);
            if (texture == null)
                return;
            int textureWidth = texture.GetWidth();
            if (textureWidth <= 0 || texture.GetHeight() <= 0)
                return;
            // Metres spanned by one texel column. For example, an 8 m tile on a 256-px texture
            // gives 0.03125 m.
            double metresPerTexturePixel = configured.TileWidthMetres / textureWidth;
            float bottomV = (float)SurfaceTextureFamily.BandBottomV(
                configured.DepthMetres,
                configured.TileWidthMetres);
            double uOffset = SurfaceTextureUOffset(textureWidth);
            float blendAlpha = System.Math.Clamp(configured.Alpha, 0f, 1f) * fade;
            Color fullAlpha = new Color(1f, 1f, 1f, blendAlpha);
            Color zeroAlpha = new Color(1f, 1f, 1f, 0f);
            Vector2 cam = CameraLocalPosition();
            Vec2D local = new Vec2D(cam.X, cam.Y) - bodyOffset;
            Rect2 view = _host.GetViewportRect();
            Vector2 viewSize = view.Size;
            double radius = viewSize.Length() * 0.5 / CameraZoom;
            bool patched = field.HasEdits;
            double outward = configured.DepthMetres;
            Color authoredTint = ColorFromAARRGGBB(configured.BaseColor);
            bool useChainColors = chainColors != null
                && chainColors.Length == boundaries.Length;
            // Arc length so far. It advances before the skip checks, so culled and degenerate
            // segments still shift U for the ones after them and the pattern does not slide as
            // culling changes.
            double metresCovered = 0d;
            for (int first = 0; first < boundaries.Length; first++)
            {
                MaterialBoundary2D source = boundaries[first];
                double runLength = (source.B - source.A).Length;
                double runStart = metresCovered;
                metresCovered += runLength;
                // Degenerate segments are dropped here, which also keeps the division by runLength
                // below away from zero.
                if (runLength < 1e-9)
                    continue;
                Vec2D mid = (source.A + source.B) * 0.5;
                double half = radius + runLength + outward;
                if ((mid - local).LengthSquared > half * half
                    || (patched && field.BaseBoundaryReplacedAt(mid)))
                    continue;
                Vec2D outA = VertexNormal(boundaries, first);
                // Without merging, both end normals belong to the same segment index.
                Vec2D outB = VertexNormalEnd(boundaries, first);
                Color paintTint = authoredTint;
                Color paintTop = fullAlpha;
                Color paintBottom = zeroAlpha;
                if (useChainColors)
                {
                    paintTint = RatioTint(chainColors![first], authoredTint);
                    paintTop = new Color(
                        paintTint.R,
                        paintTint.G,
                        paintTint.B,
                        blendAlpha);
                    paintBottom = new Color(
                        paintTint.R,
                        paintTint.G,
                        paintTint.B,
                        0f);
                }
                // Walks the segment as a 0..1 fraction and cuts it wherever U wraps past the
                // texture width. For example, with width 256, 0.03125 m/texel, runStart 7 m,
                // runLength 2 m and uOffset 0: the first piece starts at column 224, has 32 texels
                // (1 m) left, ends at 0.5 and gets U 0.875–1. The second piece starts at column 0
                // and runs to 1 with U 0–0.125.
                double tileCursor = 0d;
                // The bound just under 1 stops a sub-epsilon final piece.
                while (tileCursor < 0.999999999)
                {
                    double columns = PositiveMod(
                        (runStart + tileCursor * runLength) / metresPerTexturePixel + uOffset,
                        textureWidth);
                    // A start that is a hair below the width is snapped to column 0, so no piece
                    // is a near-zero sliver.
                    if (textureWidth - columns < 1e-5)
                        columns = 0d;
                    // The span floor keeps the cursor moving. The break below stops the loop if
                    // rounding still fails to advance it.
                    double span = System.Math.Max(textureWidth - columns, 1e-6);
                    double tileEnd = System.Math.Min(
                        1d,
                        tileCursor + span * metresPerTexturePixel / runLength);
                    if (tileEnd <= tileCursor)
                        break;
                    double columnEnd = columns + (tileEnd - tileCursor)
                        * runLength / metresPerTexturePixel;
                    Vec2D pieceA = source.A + (source.B - source.A) * tileCursor;
                    Vec2D pieceB = source.A + (source.B - source.A) * tileEnd;
                    Vec2D depthA = outA + (outB - outA) * tileCursor;
                    Vec2D depthB = outA + (outB - outA) * tileEnd;
                    float leftU = (float)(columns / textureWidth);
                    float rightU = (float)(columnEnd / textureWidth);

                    // The two triangles form one quad. The boundary edge has V=0 and paintTop, and
                    // the edge DepthMetres inward along the interpolated normal has bottomV and
                    // paintBottom.
                    AddTexturedTriangle(
                        ToScreen(pieceA, bodyOffset),
                        ToScreen(pieceB, bodyOffset),
                        ToScreen(pieceB - depthB * outward, bodyOffset),
                        new Vector2(leftU, 0f),
                        new Vector2(rightU, 0f),
                        new Vector2(rightU, bottomV),
                        paintTop,
                        paintTop,
                        paintBottom);
                    AddTexturedTriangle(
                        ToScreen(pieceA, bodyOffset),
                        ToScreen(pieceB - depthB * outward, bodyOffset),
                        ToScreen(pieceA - depthA * outward, bodyOffset),
                        new Vector2(leftU, 0f),
                        new Vector2(rightU, bottomV),
                        new Vector2(leftU, bottomV),
                        paintTop,
                        paintBottom,
                        paintBottom);
                    tileCursor = tileEnd;
                }
            }
            // The whole band is flushed with this one texture.
            FlushTexturedBatch(texture);
        }

        /// <summary>
        /// Feathered stroke along the material boundary in the body's surface
        /// colour, or in the chain colours when they match the boundary count.
        /// </summary>
        private void DrawMaterialSurfaceStroke(
            Vec2D bodyOffset,
            Color[]? chainColors,
            float alpha,
            MaterialRenderGeometry2D? geometry = null)
        {
            // Zero alpha, no field, mask or boundaries, or an invalid zoom each draw nothing.
            if (alpha <= 0f)
                return;
            MaterialField2D? field = Body?.MaterialField;
            MaterialMask2D? mask = field?.BaseMask;
            if (field == null || mask == null)
                return;
            ReadOnlySpan<MaterialBoundary2D> boundaries = geometry == null
                ? field.Boundaries
                : geometry.Boundaries;
            if (boundaries.Length == 0)
                return;

            // A positive authored stroke width wins. Otherwise the width is
            // DefaultStrokeMaskPixels mask pixels converted to metres.
            double width = Body.Appearance.SurfaceStrokeMetres > 0
                ? Body.Appearance.SurfaceStrokeMetres
                : DefaultStrokeMaskPixels * mask.MetresPerPixel;
            double viewZoom = CameraZoom;
            if (!double.IsFinite(viewZoom) || viewZoom <= 0)
                return;
            // Strokes thinner than StrokeMinScreenPx are dropped, and strokes wider than 7 px are
            // capped at 7 screen pixels. For example, 5 m at zoom 2 is 10 px, so the width becomes
            // 3.5 m.
            float strokeScreenPixels = (float)(width * viewZoom);
            if (strokeScreenPixels < StrokeMinScreenPx)
                return;
            if (strokeScreenPixels > 7d)
                width = 7d / viewZoom;
            Vector2 cam = CameraLocalPosition();
            Vec2D local = new Vec2D(cam.X, cam.Y) - bodyOffset;
            Rect2 view = _host.GetViewportRect();
            Vector2 viewSize = view.Size;
            double radius = viewSize.Length() * 0.5 / viewZoom;
            double minRun = 3d / viewZoom;
            bool patched = field.HasEdits;
            Color opaque = ColorFromAARRGGBB(Body.Appearance.SurfaceColor);
            opaque.A = alpha;
            bool useChainColors = chainColors != null
                && chainColors.Length == boundaries.Length;
            // StrokeOutwardFraction of the width lies outside the boundary and the rest inside, so
            // the two sum to width.
            double outward = width * StrokeOutwardFraction;
            double inward = width - outward;

            for (int first = 0; first < boundaries.Length;)
            {
                MaterialBoundary2D b = boundaries[first];
                MaterialBoundary2D last = b;
                double runLength = (b.B - b.A).Length;
                int next = first;
                while (next + 1 < boundaries.Length && runLength < minRun)
                {
                    MaterialBoundary2D follower = boundaries[next + 1];
                    if (follower.A.X != last.B.X || follower.A.Y != last.B.Y)
                        break;
                    runLength += (follower.B - follower.A).Length;
                    last = follower;
                    next++;
                }
                Vec2D differencedA = b.A;
                Vec2D differencedB = last.B;
                Vec2D mid = (differencedA + differencedB) * 0.5;
                // Unlike the backing band, the cull radius here does not add the stroke width.
                double half = radius + runLength;
                if ((mid - local).LengthSquared > half * half
                    || (patched && field.BaseBoundaryReplacedAt(mid)))
                {
                    first = next + 1;
                    continue;
                }

                Vec2D outA = VertexNormal(boundaries, first);
                Vec2D outB = VertexNormalEnd(boundaries, next);
                Color featherOuter = opaque;
                Color featherInner = opaque;
                if (useChainColors)
                {
                    opaque = chainColors![first];
                    opaque.A = alpha;
                    featherOuter = opaque;
                    opaque = chainColors![next];
                    opaque.A = alpha;
                    featherInner = opaque;
                }
                Color transparentOuter = featherOuter;
                transparentOuter.A = 0f;
                Color transparentInner = featherInner;
                transparentInner.A = 0f;
                Vector2 outerStart = ToScreen(
                    differencedA + outA * outward,
                    bodyOffset);
                Vector2 outerEnd = ToScreen(
                    differencedB + outB * outward,
                    bodyOffset);
                Vector2 innerStart = ToScreen(differencedA, bodyOffset);
                Vector2 innerEnd = ToScreen(differencedB, bodyOffset);
                Vector2 innerBackingStart = ToScreen(
                    differencedA - outA * inward,
                    bodyOffset);
                Vector2 innerBackingEnd = ToScreen(
                    differencedB - outB * inward,
                    bodyOffset);
                // The outer quad runs from transparent at the outer edge to full colour on the
                // boundary. The inner quad below runs from full colour back to transparent, so the
                // stroke is most opaque exactly on the boundary.
                DrawGradientQuad(
                    outerStart,
                    outerEnd,
                    innerEnd,
                    innerStart,
                    transparentOuter,
                    transparentInner,
                    featherInner,
                    featherOuter);
                DrawGradientQuad(
                    innerStart,
                    innerEnd,
                    innerBackingEnd,
                    innerBackingStart,
                    featherOuter,
                    featherInner,
                    transparentInner,
                    transparentOuter);
                first = next + 1;
            }
            FlushColoredBatch(default(Rid));
        }

        /// <summary>
        /// Normal at the start of segment index. If the previous segment ends exactly at this
        /// start, the two normals are summed and normalised, so (0,1) and (1,0) give about
        /// (0.707,0.707). At index 0, at a gap, or where the normals cancel, the segment's own
        /// normal is used.
        /// </summary>
        private static Vec2D VertexNormal(
            ReadOnlySpan<MaterialBoundary2D> chain,
            int index)
        {
            MaterialBoundary2D here = chain[index];
            if (index > 0)
            {
                MaterialBoundary2D before = chain[index - 1];
                if (before.B.X == here.A.X && before.B.Y == here.A.Y)
                {
                    Vec2D joined = before.Normal + here.Normal;
                    if (joined.LengthSquared > 1e-12)
                        return joined.Normalized();
                }
            }
            return here.Normal;
        }

        /// <summary>
        /// The mirror of VertexNormal for the end of segment index, averaging with the next segment
        /// when it starts exactly here.
        /// </summary>
        private static Vec2D VertexNormalEnd(
            ReadOnlySpan<MaterialBoundary2D> chain,
            int index)
        {
            MaterialBoundary2D here = chain[index];
            if (index + 1 < chain.Length)
            {
                MaterialBoundary2D after = chain[index + 1];
                if (after.A.X == here.B.X && after.A.Y == here.B.Y)
                {
                    Vec2D joined = here.Normal + after.Normal;
                    if (joined.LengthSquared > 1e-12)
                        return joined.Normalized();
                }
            }
            return here.Normal;
        }

        /// <summary>
        /// Translation only, with a narrowing to float. No scale or rotation is applied here.
        /// </summary>
        private static Vector2 ToScreen(Vec2D bodyLocal, Vec2D bodyOffset)
            => new Vector2(
                (float)(bodyLocal.X + bodyOffset.X),
                (float)(bodyLocal.Y + bodyOffset.Y));

        /// <summary>
        /// Drops every remembered blend mean.
        /// </summary>
        internal static void ClearArtMeanCache() => ArtMeanCache.Clear();

        /// <summary>
        /// Remembers an already measured mean for a texture, so it is not
        /// sampled again.
        /// </summary>
        internal static void SeedArtMean(Texture2D texture, Color mean)
            => ArtMeanCache[texture.GetRid().Id] = mean;

        /// <summary>
        /// Mean of the main picture, blended toward the surface picture's mean
        /// by the surface blend weight at the given body radius in pixels.
        /// </summary>
        internal static Color BlendedArtMean(
            string bodyId, BodyPicture picture, Texture2D mainTexture, float bodyRadiusPx, Color fallback)
        {
            // If the surface texture cannot be read, its mean falls back to the main mean. A
            // weight of 0.3 then gives 0.7*main + 0.3*surface.
            Color main = ArtMeanColor(mainTexture, fallback);
            if (picture?.HasSurfacePicture == true)
            {
                Texture2D? surface = BodyArtBinder.SurfacePictureTextureFor(bodyId, picture);
                if (surface != null)
                {
                    float weight = (float)PictureFadePolicy.SurfaceBlend(picture, bodyRadiusPx);
                    if (weight > 0f)
                        main = main.Lerp(ArtMeanColor(surface, main), weight);
                }
            }
            return main;
        }

        /// <summary>
        /// Mean opaque RGB of a picture whose alpha is the silhouette, cached per
        /// texture. Without a readable image or any opaque pixel it is
        /// <paramref name="fallback" />.
        /// </summary>
        internal static Color ArtMeanColor(Texture2D texture, Color fallback)
        {
            // The cache is keyed by the texture's RID id. Fallback results are stored too, so an
            // unreadable texture is not read again.
            ulong key = texture.GetRid().Id;
            if (ArtMeanCache.TryGetValue(key, out Color hit))
                return hit;
            Image? image = BodyArtSamplingImage.Read(
                texture, 256);
            if (image == null)
            {
                ArtMeanCache[key] = fallback;
                return fallback;
            }
            using Image src = image;
            double sumR = 0, sumG = 0, sumB = 0;
            long opaque = 0;
            int width = image.GetWidth();
            int height = image.GetHeight();
            // The sampling stride is the larger side divided by FarPictureDiscSegments, never
            // below 1. About that many samples are taken along the larger side.
            int step = System.Math.Max(1, System.Math.Max(width, height)
                / FarPictureDiscSegments);
            for (int y = 0; y < height; y += step)
            for (int x = 0; x < width; x += step)
            {
                Color p = image.GetPixel(x, y);
                if (p.A < 0.5f)
                    continue; // space does not count toward the body's mean
                sumR += p.R;
                sumG += p.G;
                sumB += p.B;
                opaque++;
            }
            // If no pixel reaches half alpha, fallback is used. Otherwise the mean is the average
            // RGB of opaque samples with alpha set to 1.
            Color mean = opaque > 0
                ? new Color((float)(sumR / opaque), (float)(sumG / opaque),
                    (float)(sumB / opaque), 1f)
                : fallback;
            ArtMeanCache[key] = mean;
            return mean;
        }

        /// <summary>
        /// The disc arc as fan triangles from the centre, textured by the body
        /// picture with planar or radial mapping. A bounded surface draws a
        /// strip instead.
        /// </summary>
        private void DrawTexturedHorizonFan(
            Vector2[] arcPts,
            double[] angles,
            Vec2D bodyOffset,
            Texture2D texture,
            BodyPicture picture,
            float alpha)
        {
            int n = arcPts.Length;
            // Fewer than two arc points or zero alpha draws nothing.
            if (n < 2 || alpha <= 0f) return;
            double cutout = picture?.Cutout ?? 1.0;
            // A non-finite or non-positive cutout counts as 1. uvExtent is half the clamped
            // cutout, so a cutout of 0.6 keeps UVs within 0.3 of the centre (0.5, 0.5).
            if (!double.IsFinite(cutout) || cutout <= 0) cutout = 1.0;
            double uvExtent = 0.5 * System.Math.Clamp(cutout, 1e-6, 1.0);
            double normalRot = picture?.RotationRad ?? 0.0;
            var fullAlpha = new Color(1f, 1f, 1f, alpha);
            var vTop = new Vector2((float)bodyOffset.X, (float)bodyOffset.Y);
            bool planarMapping = picture?.UsesPlanarMapping ?? false;
            double radius = System.Math.Max(Body.MaxSurfaceRadius, 1.0);
            double uvPerMetre = 0.0 / System.Math.Max(texture.GetWidth(), 1);
            // With a bounded surface the strip is drawn instead of the fan, and the fan buffers
            // are not touched.
            if (_useBoundedSurface)
            {
                DrawTexturedHorizonStrip(
                    arcPts, angles, bodyOffset, texture, picture, alpha,
                    uvExtent, normalRot, radius, rimInsetUv: 0.0);
                return;
            }
            // Slot 0 is the body centre with UV (0.5, 0.5). Arc point i goes in slot i+1, so the
            // fan has n+1 vertices.
            EnsureFanBuffers(n);
            _fanVerts[0] = vTop;
            _fanCols[0] = fullAlpha;
            _fanUvs[0] = new Vector2(0.5f, 0.5f);
            for (int i = 0; i < n; i++)
            {
                _fanVerts[i + 1] = arcPts[i];
                _fanCols[i + 1] = fullAlpha;
                if (planarMapping)
                {
                    Vector2 local = arcPts[i] - vTop;
                    _fanUvs[i + 1] = PlanarUv(
                        local.X, local.Y, uvExtent, normalRot, radius, uvPerMetre);
                }
                else
                {
                    // Radial mapping places each arc point on a UV circle at its angle minus the
                    // picture rotation. For example, angle π/2, rotation 0 and uvR 0.5 give (0.5,
                    // 1.0).
                    double uvAngle = angles[i] - normalRot;
                    double uvR = System.Math.Max(uvExtent - uvPerMetre, 0.0);
                    _fanUvs[i + 1] = new Vector2(
                        (float)(0.5 + uvR * System.Math.Cos(uvAngle)),
                        (float)(0.5 + uvR * System.Math.Sin(uvAngle)));
                }
            }

            (Texture2D drawTexture, Vector2[] drawUvs) = ResolveTile(
                picture, texture, _fanVerts, _fanUvs, 1, n + 1, n + 1);

            // The fan is submitted with whatever texture and UVs ResolveTile returned.
            RenderingServer.CanvasItemAddTriangleArray(
                _host.GetCanvasItem(), _fanIndices, _fanVerts, _fanCols, drawUvs, null, null, drawTexture.GetRid());

            // The optional detail pass reuses the same vertices, colours and UVs.
            if (ArmDetail(picture, drawTexture, bodyOffset))
                SubmitDetail(_fanIndices, _fanVerts, _fanCols, drawUvs, drawTexture);
        }

        /// <summary>
        /// The arc as a strip of outer and inner surface columns, textured by
        /// the body picture with planar or radial mapping.
        /// </summary>
        private void DrawTexturedHorizonStrip(
            Vector2[] arcPts,
            double[] angles,
            Vec2D bodyOffset,
            Texture2D texture,
            BodyPicture picture,
            float alpha,
            double uvExtent,
            double normalRot,
            double planarRadius,
            double rimInsetUv)
        {
            int n = arcPts.Length;
            // A mismatch between point and angle counts draws nothing.
            if (angles.Length != n) return;
            // This fills the shared strip vertex arrays before UVs are written for the same slots.
            FillSurfaceStripVertices(arcPts, angles, bodyOffset);

            bool planarMapping = picture?.UsesPlanarMapping ?? false;
            double rimRadius = System.Math.Max(uvExtent - rimInsetUv, 0.0);
            for (int i = 0; i < n; i++)
            {
                // Each sample owns two vertices: the even slot is the outer column edge and the
                // odd slot the inner one.
                int vi = i * 2;
                var fullAlpha = new Color(1f, 1f, 1f, alpha);
                _surfaceStripCols[vi] = fullAlpha;
                _surfaceStripCols[vi + 1] = fullAlpha;
                double angle = angles[i];
                // The column at this vertex radius gives the outer and inner radii used for both
                // UV mappings.
                var cachedColumn = PlanetSurfaceGeometry.ColumnAt(
                    _vertexRadius[i],
                    _paintedDist,
                    _boundedSurfaceDepth);
                if (planarMapping)
                {
                    _surfaceStripUvs[vi] = PlanarUv(
                        System.Math.Cos(angle) * cachedColumn.Outer,
                        System.Math.Sin(angle) * cachedColumn.Outer,
                        uvExtent, normalRot, planarRadius, rimInsetUv);
                    _surfaceStripUvs[vi + 1] = PlanarUv(
                        System.Math.Cos(angle) * cachedColumn.Inner,
                        System.Math.Sin(angle) * cachedColumn.Inner,
                        uvExtent, normalRot, planarRadius, rimInsetUv);
                }
                else
                {
                    double uvAngle = angle - normalRot;
                    double cosA = System.Math.Cos(uvAngle);
                    double sinA = System.Math.Sin(uvAngle);
                    // In radial mapping, UV radius follows the column depth relative to the vertex
                    // radius. For example, radius 1000 with outer 1000, inner 950 and rimRadius
                    // 0.5 gives UV radii 0.5 and 0.475.
                    double outerScale = cachedColumn.Outer
                        / System.Math.Max(_vertexRadius[i], 1.0);
                    double innerScale = cachedColumn.Inner
                        / System.Math.Max(_vertexRadius[i], 1.0);
                    _surfaceStripUvs[vi] = new Vector2(
                        (float)(0.5 + rimRadius * outerScale * cosA),
                        (float)(0.5 + rimRadius * outerScale * sinA));
                    _surfaceStripUvs[vi + 1] = new Vector2(
                        (float)(0.5 + rimRadius * innerScale * cosA),
                        (float)(0.5 + rimRadius * innerScale * sinA));
                }
            }

            (Texture2D drawTexture, Vector2[] drawUvs) = ResolveTile(
                picture, texture, _surfaceStripVerts, _surfaceStripUvs, 0, n * 2, n * 2);

            // The strip is submitted with the texture and UVs chosen by ResolveTile.
            RenderingServer.CanvasItemAddTriangleArray(
                _host.GetCanvasItem(), _surfaceStripIndices, _surfaceStripVerts, _surfaceStripCols, drawUvs, null, null, drawTexture.GetRid());

            // The detail pass draws the same strip again when ArmDetail allows it.
            if (ArmDetail(picture, drawTexture, bodyOffset))
                SubmitDetail(_surfaceStripIndices, _surfaceStripVerts, _surfaceStripCols, drawUvs, drawTexture);
        }

        /// <summary>
        /// Samples the ground arc between two body angles on the body's absolute
        /// angular grid, reusing the cached lattice while it still covers the
        /// window.
        /// </summary>
        private (Vector2[] Points, double[] Angles) BuildHorizonArcSamples(
            double thetaStart,
            double thetaEnd,
            double radius,
            Vec2D bodyOffset)
        {
            using PerfProbe.Scope profile = PerfProbe.Measure("PlanetVisual.BuildArcSamples");
            // This cap bounds every lattice, including the slack and rounding added below.
            const int maximumHorizonSamples = 1201;
            // The sweep floor keeps the uniform fallback step positive even for an empty or
            // reversed window.
            double sweep = System.Math.Max(thetaEnd - thetaStart, 1e-9);
            double zoom = System.Math.Max(CameraZoom, 1e-6f);
            // Sample on the body's absolute angular grid (multiples of one
            // step), so the sample cloud stays identical from frame to frame.
            double metresRad = ArcStepMetres(
                4d / zoom,
                Body.Terrain.AuthoredSampleCount,
                radius);
            // A non-positive arc step means the uniform fallback of 257 samples across the sweep
            // is used.
            bool useArc = metresRad > 0;
            double step = sweep / 256.0;
            int first = 0;
            int count = 257;
            if (useArc)
            {
                // For example, radius 1000 and 1 m give a step of 0.001 rad. A 0..2 rad window
                // then needs 2001 samples, so the step becomes 2 m (0.002 rad) and 1001 samples.
                while (true)
                {
                    step = metresRad / System.Math.Max(radius, 1.0);
                    first = (int)System.Math.Floor(thetaStart / step);
                    int last = (int)System.Math.Ceiling(thetaEnd / step);
                    count = System.Math.Max(2, last - first + 1);
                    if (count <= maximumHorizonSamples)
                        break;
                    // Too fine for so wide a window; halve the detail instead,
                    // which doubles the spacing on the same grid.
                    metresRad *= 2.0;
                }
            }

            // The fallback path resets the lattice, since the loop above may have left arc values.
            if (!useArc)
            {
                first = 0;
                count = 257;
                step = sweep / 256.0;
            }
            else if (_cachedSampleAngles != null && _cachedBody == Body
                && _cachedStep != step)
            {
                // Reuse the cached lattice when its step is one rung finer or
                // coarser and it still covers the window.
                if (_cachedStep == step * 2 || _cachedStep * 2 == step)
                {
                    // The cached lattice one rung away is adopted only if it fits the cap, covers
                    // the window, and holds no more than about 1.5×count+2 samples.
                    int firstAtStep = (int)System.Math.Floor(thetaStart / _cachedStep);
                    int lastAtStep = (int)System.Math.Ceiling(thetaEnd / _cachedStep);
                    int countAtStep = System.Math.Max(2, lastAtStep - firstAtStep + 1);
                    if (countAtStep <= maximumHorizonSamples
                        && _cachedFirstK <= firstAtStep
                        && _cachedFirstK + _cachedSamples >= firstAtStep + countAtStep
                        && _cachedSamples <= countAtStep + countAtStep / 2 + 2)
                    {
                        step = _cachedStep;
                        metresRad = step * System.Math.Max(radius, 1.0);
                        first = firstAtStep;
                        count = countAtStep;
                    }
                }
            }

            // The paint period is two lattice steps. It is passed to the chain build below.
            _paintMinPeriodRad = step * 2.0;

            // Reuse needs the arc path, the same body and step, a cached lattice that covers the
            // window, and one that is not oversized.
            bool reuseCache = useArc && _cachedSampleAngles != null && _cachedSurfaceR != null
                && _cachedStep == step
                && _cachedFirstK <= first && _cachedFirstK + _cachedSamples >= first + count
                && _cachedSamples <= (count + count / 2 + 2)
                && _cachedBody == Body;
            // A rebuilt lattice gets slack past the window, rounded up to the
            // arc-length quantum.
            if (useArc && !reuseCache)
            {
                const int quantum = ArcLengthQuantum;
                // A fresh lattice grows by count/quantum samples on each side, within the cap. It
                // is grown only while the whole lattice stays under π radians, and then rounded up
                // to a multiple of the quantum if that still fits.
                int slack = System.Math.Min(count / quantum, (maximumHorizonSamples - count) / 2);
                if (slack > 0 && (count + 2 * slack + quantum) * step < System.Math.PI)
                {
                    first -= slack;
                    count += 2 * slack;
                    int rounded = (count + quantum - 1) / quantum * quantum;
                    if (rounded <= maximumHorizonSamples) count = rounded;
                }
            }
            double[] angles, surfaceR;
            if (reuseCache)
            {
                angles = _cachedSampleAngles!;
                surfaceR = _cachedSurfaceR!;
            }
            else
            {
                // On a rebuild the chain is recomputed for the new angles, and surface radii go
                // into a recycled spare buffer.
                angles = BuildArcAngleLattice(
                    useArc, thetaStart, step, first, count, metresRad, radius);
                _chain.Build(Body, angles, angles.Length, _paintMinPeriodRad);
                _chainAngles = angles;
                _chainCount = angles.Length;
                surfaceR = TakeSpare(ref _spareSurfaceR, angles.Length);
                for (int i = 0; i < angles.Length; i++)
                    surfaceR[i] = GroundWithWater(_chain.GroundAt(i), angles[i]);
                if (useArc)
                {
                    // The previous cached arrays become spares, so alternating rebuilds can reuse
                    // them.
                    if (!ReferenceEquals(_cachedSampleAngles, angles))
                        _spareAngles = _cachedSampleAngles;
                    if (!ReferenceEquals(_cachedSurfaceR, surfaceR))
                        _spareSurfaceR = _cachedSurfaceR;
                    _cachedSampleAngles = angles;
                    _cachedSurfaceR = surfaceR;
                    _cachedSamples = count;
                    _cachedStep = step;
                    _cachedFirstK = first;
                    _cachedBody = Body;
                }
            }

            // A bump tells the drawn-arc version that the arrays or body changed, or that the
            // lattice was rebuilt.
            if (angles != _drawnArcAngles || surfaceR != _drawnArcRadii || !reuseCache
                || _drawnArcBody != Body)
            {
                _drawnArcAngles = angles;
                _drawnArcRadii = surfaceR;
                _drawnArcBody = Body;
                BumpDrawnArcVersion();
            }
            // The point buffer is reallocated only when the length changes. The returned array is
            // overwritten on the next call.
            if (_arcPointScratch.Length != angles.Length)
                _arcPointScratch = new Vector2[angles.Length];
            var scratch = _arcPointScratch;
            for (int i = 0; i < angles.Length; i++)
                scratch[i] = PointAt(angles[i], surfaceR[i], bodyOffset);
            PerfProbe.Count("PlanetVisual.arcSamples", angles.Length);
            return (scratch, angles);
        }
    }
}
