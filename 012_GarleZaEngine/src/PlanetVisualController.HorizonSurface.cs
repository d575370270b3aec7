using System;
using System.Runtime.InteropServices;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Bodies.Structures;
using GarleZa.Core.Maths;

namespace GarleZa.Engine
{
    /// <summary>
    /// Translated code-behind for Celestials/PlanetVisual.cs.
    /// The visual node keeps scene methods thin and delegates here.
    /// </summary>
    internal sealed partial class PlanetVisualController
    {
        /// <summary>A body's height as the drawn rim sits — the shared world-frame
        /// contour field read at <c>_chainAngles[idx]</c>, which is exactly the
        /// angle at which <c>_vertexRadius[idx]</c> was placed.</summary>
        private double GroundRadiusAt(int idx)
        {
            double g = _chain.DecorationGroundAt(idx);
            return GroundWithWater(g, _chainAngles[idx]);
        }
        /// <summary>
        /// Draws one already-split span of the texture quad: two ground samples and the
        /// matching portion of the picture, fading to transparent at the inner edge.
        /// </summary>
        private void DrawSurfaceTextureQuad(double angle0, double angle1,
            double u0, double u1, int texW, double depthMetres,
            float vBottom, Color modulate, Vec2D bodyOffset)
        {
            double r0 = GroundRadiusAt(angle0);
            double r1 = GroundRadiusAt(angle1);
            Vector2 outer0 = PointAt(angle0, r0, bodyOffset);
            Vector2 outer1 = PointAt(angle1, r1, bodyOffset);
            Vector2 inner1 = PointAt(angle1, r1 - depthMetres, bodyOffset);
            Vector2 inner0 = PointAt(angle0, r0 - depthMetres, bodyOffset);

            // The outer rim keeps the full modulate colour and the inner edge gets alpha 0, so the
            // picture fades out over depthMetres below the ground.
            Color lit = modulate;
            Color unlit = new Color(modulate.R, modulate.G,
                modulate.B, 0.0f);

            // U runs along the picture in pixels, normalised by its width: u0 = 256 on a
            // 1024-pixel-wide texture gives 0.25. The name says v, but the value is placed in the
            // X (U) slot.
            float vA = (float)(u0 / texW);
            float vB = (float)(u1 / texW);
            // These two triangles split the quad outer0-outer1-inner1-inner0 along the
            // outer0-inner1 diagonal, so both outer vertices stay lit in both triangles.
            AddTexturedTriangle(outer0, outer1, inner1,
                new Vector2(vA, 0f), new Vector2(vB, 0f), new Vector2(vB, vBottom),
                lit, lit, unlit);
            AddTexturedTriangle(outer0, inner1, inner0,
                new Vector2(vA, 0f), new Vector2(vB, vBottom), new Vector2(vA, vBottom),
                lit, unlit, unlit);
        }

        /// <summary>
        /// The picture-local x at which the repeating surface texture begins: a fixed
        /// pseudo-random per-planet seed so different planets do not all show the same
        /// stretch of art.
        /// </summary>
        private double SurfaceTextureUOffset(int texW)
            => PositiveMod(StableStyleSeed(Body.Id), texW);

        private static double PositiveMod(double value, double modulus)
        {
            // C#'s % keeps the sign of the dividend, so -3 % 10 is -3. Adding the modulus once
            // brings it to 7, giving a result in [0, modulus).
            double r = value % modulus;
            return r < 0 ? r + modulus : r;
        }

        /// <summary>
        /// Every contour vertex's radius, computed once per contour shape: from the chain's
        /// decoration ground (with its open flag) when the chain matches the point count,
        /// otherwise measured from the drawn point.
        /// </summary>
        private void EnsureVertexRadii(Vector2[] pts, Vec2D bodyOffset, int n)
        {
            // The cache is keyed only on the point count. A new contour with the same count reuses
            // the old radii unless _vertexRadiusCount is reset first.
            if (_vertexRadiusCount == n) return;
            // The arrays only ever grow, so they may be longer than n. Only the first n entries
            // are meaningful.
            if (_vertexRadius.Length < n)
            {
                _vertexRadius = new double[n];
                _vertexOpen = new bool[n];
            }
            // The measured branch below never sets the open flags, so they must start false.
            Array.Clear(_vertexOpen, 0, n);
            // Chain data is index-aligned with the points only when both have the same count.
            // Otherwise each radius is measured from the drawn point itself.
            bool havePason = _chainCount == n;
            for (int i = 0; i < n; i++)
            {
                if (havePason)
                {
                    _vertexRadius[i] = GroundWithWater(_chain.DecorationGroundAt(i),_chainAngles[i]);
                    _vertexOpen[i] = _chain.IsOpenAt(i);
                }
                else
                {
                    double dx = pts[i].X - bodyOffset.X, dy = pts[i].Y - bodyOffset.Y;
                    _vertexRadius[i] = Math.Sqrt(dx * dx + dy * dy);
                }
            }
            _vertexRadiusCount = n;
        }

        /// <summary>
        /// Per-vertex arc distance (m) to the nearest sea sample (0 at a sea vertex), the
        /// nearer of a forward and a backward pass; infinite when no sample is sea. Built on
        /// the shared per-angle ground coverage.
        /// </summary>
        private void EnsureCoastDistances(double[] angles, int n)
        {
            // Sea coverage must be current for these angles before either pass reads it.
            EnsureGroundCoverage(angles, n);
            if (_coastDistance.Length < n)
                _coastDistance = new double[n];
            double R = Body.Radius;
            // forward: arc distance accumulated since the last sea vertex
            double acc = double.PositiveInfinity;
            for (int i = 0; i < n; i++)
            {
                // Arc length is the angle step times the radius: a step of 0.01 rad on R = 1000
                // adds 10 m. Adding to infinity keeps it infinite.
                if (i > 0) acc += (angles[i] - angles[i - 1]) * R;
                // Coverage is stored as exactly 0 or 1, so 0.5 splits the two values.
                if (_groundCoverage2[i] > 0.5f) acc = 0.0;
                _coastDistance[i] = acc;
            }
            // backward: keep the nearer of the two directions
            acc = double.PositiveInfinity;
            for (int i = n - 1; i >= 0; i--)
            {
                if (i < n - 1) acc += (angles[i + 1] - angles[i]) * R;
                if (_groundCoverage2[i] > 0.5f) acc = 0.0;
                if (acc < _coastDistance[i]) _coastDistance[i] = acc;
            }
        }

        /// <summary>Per-angle cache for the shared physical-ground coverage predicate:
        /// 1.0 where the sea covers, 0.0 where land does (all 0.0 on a body without water).</summary>
        private void EnsureGroundCoverage(double[] angles, int n)
        {
            // Like the vertex radii, this cache is keyed only on the count n.
            if (_groundCoverageCount == n) return;
            if (_groundCoverage2.Length < n)
                _groundCoverage2 = new float[n];
            if (Body.Water == null)
                Array.Clear(_groundCoverage2, 0, n);
            else
                for (int k = 0; k < n; k++)
                    _groundCoverage2[k] = Body.IsOceanAt(angles[k]) ? 1.0f : 0.0f;
            _groundCoverageCount = n;
        }

        private static Color RingColorAt(Color[] ring, double angle)
        {
            int n = ring.Length;
            // f is a fractional index into the ring. With 8 colours, an angle of π/2 gives f = 2,
            // so the blend uses colours 2 and 3 with weight 0. The ring must hold at least one
            // colour, because % n throws when n is 0.
            double f = PositiveMod(angle, Math.Tau) / Math.Tau * n;
            // % n catches f rounding up to exactly n just below τ.
            int i = (int)f % n;
            // The last colour blends back into the first, so the ring closes.
            int j = (i + 1) % n;
            return LerpColor(ring[i], ring[j], (float)(f - Math.Floor(f)));
        }

        /// <summary>The 16-block rock atlas (rock_atlas.png), shared across planets — loaded
        /// once per process. Null when the asset is missing.
        /// Tried at most once: a missing asset costs one disk hit, not one per visual.</summary>
        private static Texture2D RockAtlas()
        {
            if (!_rockAtlasTried)
            {
                // The flag is set before loading, so a missing or failing asset is never retried
                // and the warning shows once.
                _rockAtlasTried = true;
                if (ResourceLoader.Exists(RockAtlasPath))
                    _rockAtlas = GD.Load<Texture2D>(RockAtlasPath);
                if (_rockAtlas == null)
                    GD.PushWarning($"rock atlas missing: {RockAtlasPath}");
            }
            return _rockAtlas;
        }

        /// <summary>
        /// Footprints (angular centre, reserved half-width) of every structure on this body.
        ///
        /// Cached per body: the catalogue scan and the width-to-angle conversion
        /// are not per-chunk-build costs.
        /// </summary>
        private void EnsureStructureSpans()
        {
            // The cache is keyed on the Body reference alone. Setting StructureCatalogOverride
            // later does not rebuild the spans while Body stays the same object.
            if (ReferenceEquals(_structSpansBody, Body)) return;
            _structSpansBody = Body;
            _structSpans.Clear();
            foreach (StructureDef def in (this.StructureCatalogOverride ?? GarleZa.Mods.Catalogs.Structures).ByBody(Body.Id))
            {
                // Structures with no width reserve no arc.
                if (def.Width <= 0) continue;
                // The half-width plus a 4 m margin is turned into radians: width 20 on radius 1000
                // gives (10 + 4) / 1000 = 0.014 rad.
                _structSpans.Add((def.Angle, (def.Width * 0.5 + 4.0) / Body.Radius));
            }
        }

        public StructureCatalog StructureCatalogOverride { get; set; }

        private bool InStructureSpan(double angle)
        {
            // WrapAngle makes a span that straddles the 0/τ seam still match. This is a linear
            // scan over every span.
            for (int k = 0; k < _structSpans.Count; k++)
                if (Math.Abs(WrapAngle(angle - _structSpans[k].Angle)) < _structSpans[k].Half)
                    return true;
            return false;
        }

        /// <summary>
        /// One rock segment as an atlas-cell quad, axis-rotated to the local up (and
        /// mirrored horizontally when <paramref name="flip"/> is negative, so the art
        /// keeps reading upright on the flipped side).
        /// </summary>
        private unsafe void EmitRockQuad(double px, double py,
            double tx, double ty, double ux, double uy,
            double cp, double sp, double x0, double x1, double y0, double y1,
            int shape, float flip, Color col)
        {
            // A NaN/inf position would poison the quad's vertices and the canvas item's
            // bounds; skip the quad outright.
            if (!double.IsFinite(px) || !double.IsFinite(py)) return;

            // The atlas is 4×4, addressed as (shape % 4, shape / 4) in 0.25 steps
            float au = (shape % 4) * 0.25f, av = (shape / 4) * 0.25f;
            // A negative flip swaps the left and right U edges of the cell, mirroring the art.
            float uL = flip < 0 ? au + 0.25f : au;
            float uR = flip < 0 ? au : au + 0.25f;
            // Indices below are relative to the vertex count before this quad is appended.
            int baseV = _texVerts.Count;
            // Local quad coords: (x0,y0) bottom-left .. (x1,y1) top-right (y up = +rad)
            Span<(double lx, double ly, float u, float v)> loc = stackalloc[]
            {
                (x0, y0, uL, av + 0.25f), (x1, y0, uR, av + 0.25f),
                (x1, y1, uR, av),         (x0, y1, uL, av),
            };
            for (int i = 0; i < 4; i++)
            {
                // First rotate the local corner by (cp, sp). Then map it into the world frame,
                // with (tx, ty) as local x and (ux, uy) as local up.
                double vx = loc[i].lx * cp - loc[i].ly * sp;
                double vy = loc[i].lx * sp + loc[i].ly * cp;
                _texVerts.Add(new Vector2((float)(px + tx * vx + ux * vy),
                    (float)(py + ty * vx + uy * vy)));
                _texUvs.Add(new Vector2(loc[i].u, loc[i].v));
                _texCols.Add(col);
            }
            // Two triangles, 0-1-2 and 0-2-3, cover the quad.
            _texIdx.Add(baseV); _texIdx.Add(baseV + 1); _texIdx.Add(baseV + 2);
            _texIdx.Add(baseV); _texIdx.Add(baseV + 2); _texIdx.Add(baseV + 3);
        }

        /// <summary>
        /// Issues the accumulated textured tris (rock-atlas quads and terrain decoration
        /// quads alike) in one draw, then clears; no-op when empty. The canvas-item overload
        /// lets a pass draw onto its own canvas item.
        /// </summary>
        private void FlushTexturedBatch(Texture2D texture)
            => FlushTexturedBatch(texture, _host.GetCanvasItem());

        private void FlushTexturedBatch(Texture2D texture, Rid canvasItem)
        {
            if (_texVerts.Count == 0) return;
            // The lists are copied into the arrays the draw call takes, and cleared only
            // afterwards.
            RenderingServer.CanvasItemAddTriangleArray(canvasItem,
                _texIdx.ToArray(),
                _texVerts.ToArray(),
                _texCols.ToArray(),
                _texUvs.ToArray(), texture: texture.GetRid());
            // Clearing keeps each list's capacity, so later batches reuse the storage.
            _texVerts.Clear(); _texCols.Clear(); _texUvs.Clear(); _texIdx.Clear();
        }

        /// <summary>
        /// Fade weight for the body's flight photograph at its current drawn size
        /// (radius times camera zoom). Null picture ⇒ 1.
        /// </summary>
        private float BodyPictureAlpha(BodyPicture picture, double radius)
        {
            if (picture == null) return 1.0f;
            // Radius times zoom is the body's on-screen size, which is what the fade policy
            // judges.
            return (float)PictureFadePolicy.FlightPictureAlpha(picture, radius * CameraZoom);
        }


        private (Vector2[], double[]) DrawHorizonArc(Vec2D toCamera, double R, Vec2D bodyOffset,
            double windowAngular, Color fill, bool drawFill = true)
        {
            // Bounded perf scope around the per-frame horizon arc build.
            using var _perfArc = PerfProbe.Measure("PlanetVisual.HorizonArc");
            double cameraAngle = Math.Atan2(toCamera.Y, toCamera.X);

            var vp = ViewportWorldPoints();
            double halfAlpha = WaterPlanetGeometry.ArcHalfAngle(
                HorizonHalfAngleForViewport(vp, bodyOffset, cameraAngle, R, windowAngular),
                _boundedSurfaceDepth);

            var (arcPts, arcAngles) = BuildHorizonArcSamples(
                cameraAngle - halfAlpha, cameraAngle + halfAlpha, R, bodyOffset);
            // With fewer than two samples there is no span to fill. The samples are still returned
            // to the caller.
            if (arcPts.Length < 2)
                return (arcPts, arcAngles);

            var center = new Vector2((float)bodyOffset.X, (float)bodyOffset.Y);

            // Fill: a bounded strip on solid-contour surfaces, a fan otherwise.
            if (drawFill)
            {
                // Solid-contour bodies get a strip of fixed radial depth; any other body is filled
                // as a fan down to the centre.
                if (_useBoundedSurface) DrawBoundedHorizonStrip(arcPts, arcAngles, bodyOffset, fill);
                else DrawHorizonFan(arcPts, center, fill);
            }

            return (arcPts, arcAngles);
        }

        /// <summary>The reusable fan mesh behind <see cref="DrawHorizonFan"/>.</summary>
        private void EnsureFanBuffers(int arcPointCount)
        {
            // The arc points plus the centre give n + 1 vertices and n - 1 triangles. Five points
            // give 6 vertices, 4 triangles and 12 indices.
            int vertexCount = arcPointCount + 1;
            int triangleCount = arcPointCount - 1;
            int indexCount = triangleCount * 3;
            // Buffers are reallocated only when the count changes. The indices depend only on the
            // count, so they are built once per size.
            if (_fanVerts.Length != vertexCount)
            {
                _fanVerts = new Vector2[vertexCount];
                _fanCols = new Color[vertexCount];
                _fanUvs = new Vector2[vertexCount];
            }
            if (_fanIndices.Length != indexCount)
            {
                _fanIndices = new int[indexCount];
                int w = 0;
                for (int i = 0; i < triangleCount; i++)
                {
                    // Vertex 0 is the centre, and every triangle fans from it.
                    _fanIndices[w++] = 0;
                    _fanIndices[w++] = i + 1;
                    _fanIndices[w++] = i + 2;
                }
            }
        }

        /// <summary>
        /// Fans the horizon arc back to its centre as one CPU-coloured mesh — the fast path
        /// every uniform-fill caller shares, replacing per-triangle <c>DrawTriangle</c>
        /// calls with a single allocation-free mesh upload.
        /// </summary>
        private void DrawHorizonFan(Vector2[] arcPts, Vector2 centre, Color fill)
        {
            int n = arcPts.Length;
            if (n < 2) return;

            EnsureFanBuffers(n);
            _fanVerts[0] = centre;
            _fanCols[0] = fill;
            for (int i = 0; i < n; i++)
            {
                _fanVerts[i + 1] = arcPts[i];
                _fanCols[i + 1] = fill;
            }

            RenderingServer.CanvasItemAddTriangleArray(_host.GetCanvasItem(), _fanIndices, _fanVerts, _fanCols);
        }
        private void EnsureSurfaceStripBuffers(int pointCount)
        {
            // Each point has two vertices: the outer one at an even index and the inner one at the
            // following odd index. Three points give 6 vertices and 2 × 6 = 12 indices.
            int vertexCount = pointCount * 2;
            int indexCount = Math.Max(0, pointCount - 1) * 6;
            SurfaceStripBuffers buffers = null;

            // Any cached slot whose sizes match is reused as is, indices included.
            for (int i = 0; i < _surfaceStripBufferSlots.Length; i++)
            {
                var candidate = _surfaceStripBufferSlots[i];
                if (candidate != null
                    && candidate.Vertices.Length == vertexCount
                    && candidate.Indices.Length == indexCount)
                {
                    buffers = candidate;
                    break;
                }
            }

            if (buffers == null)
            {
                // With no match, slots are overwritten in rotation, so several strip sizes can
                // stay cached at once.
                int slot = _nextSurfaceStripBufferSlot++ % _surfaceStripBufferSlots.Length;
                ref var buffer = ref _surfaceStripBufferSlots[slot];
                // A slot is created on first use. Its arrays are then replaced at the new sizes.
                buffers = (buffer ??= new SurfaceStripBuffers());
                buffers.Vertices = new Vector2[vertexCount];
                buffers.Colors = new Color[vertexCount];
                buffers.Uvs = new Vector2[vertexCount];
                buffers.Indices = new int[indexCount];
                int write = 0;
                for (int i = 0; i < pointCount - 1; i++)
                {
                    int outer = i * 2;
                    int inner = outer + 1;
                    int nextOuter = outer + 2;
                    int nextInner = outer + 3;
                    // Each segment is covered by outer-nextOuter-nextInner and
                    // outer-nextInner-inner.
                    buffers.Indices[write++] = outer;
                    buffers.Indices[write++] = nextOuter;
                    buffers.Indices[write++] = nextInner;
                    buffers.Indices[write++] = outer;
                    buffers.Indices[write++] = nextInner;
                    buffers.Indices[write++] = inner;
                }
            }

            // The chosen slot becomes the current strip that FillSurfaceStripVertices and the draw
            // calls use.
            _surfaceStripVerts = buffers.Vertices;
            _surfaceStripCols = buffers.Colors;
            _surfaceStripUvs = buffers.Uvs;
            _surfaceStripIndices = buffers.Indices;
        }

        private void FillSurfaceStripVertices(Vector2[] arcPts, double[] angles, Vec2D bodyOffset)
        {
            int n = arcPts.Length;
            EnsureSurfaceStripBuffers(n);
            // The radii must be built for the same n as the strip buffers.
            EnsureVertexRadii(arcPts, bodyOffset, n);
            for (int i = 0; i < n; i++)
            {
                int k = i * 2;
                var column = PlanetSurfaceGeometry.ColumnAt(_vertexRadius[i], _paintedDist,
                    _boundedSurfaceDepth);
                _surfaceStripVerts[k] = PointAt(angles[i], column.Outer, bodyOffset);
                _surfaceStripVerts[k + 1] = PointAt(angles[i], column.Inner, bodyOffset);
            }
        }

        /// <summary>Solid fill for a chunk boundary strip. Its vertices are still the
        /// real contour, but its depth is an exact radial band, not the arbitrary designer rim width.</summary>
        private void DrawBoundedHorizonStrip(Vector2[] arcPts, double[] angles, Vec2D bodyOffset, Color fill)
        {
            int n = arcPts.Length;
            // Angles must pair one-to-one with the points.
            if (n < 2 || angles.Length != n) return;
            FillSurfaceStripVertices(arcPts, angles, bodyOffset);
            Array.Fill(_surfaceStripCols, fill);
            RenderingServer.CanvasItemAddTriangleArray(_host.GetCanvasItem(),
                _surfaceStripIndices, _surfaceStripVerts, _surfaceStripCols);
        }

        /// <summary>Depth-shaded back walls of the voids along the contour chain, darker
        /// further below the envelope; skipped once the material field has edits.</summary>
        private void DrawTrackInteriors(Vec2D bodyOffset, Color rock)
        {
            var field = Body?.MaterialField;
            // Once the field has edits, the material-cut path draws the interiors instead.
            // DrawMaterialCuts returns early in the opposite case.
            if (field != null && field.HasEdits) return;
            if (Body.SolidField.IsEmpty || _chainCount < 2) return;

            // The cave shades are forced opaque whatever the alpha of rock.
            Color shallow = rock.Darkened(CaveShallowShade); shallow.A = 1.0f;
            Color deep = rock.Darkened(CaveDeepShade); deep.A = 1.0f;

            for (int i = 0; i < _chainCount - 1; i++)
            {
                int cntA = _chain.VoidCountAt(i), cntB = _chain.VoidCountAt(i + 1);
                // A mismatch means one sample has voids and its neighbour has none. Exactly one
                // band is drawn, from the other side's last void to a pinch point on the empty
                // side.
                bool mismatch = (cntA == 0) != (cntB == 0);
                // Otherwise voids are paired by index up to the smaller count. Extra voids on the
                // busier side get no quad.
                int bands = mismatch ? 1 : Math.Min(cntA, cntB);
                for (int k = 0; k < bands; k++)
                {
                    double outA, inA, outB, inB;
                    bool aVoid;
                    if (cntA == 0) { outA = inA = EdgePinch(i + 1, cntB); aVoid = true; }
                    else _chain.GetVoid(i, mismatch ? cntA - 1 : k, out inA, out outA, out aVoid);
                    bool bVoid;
                    if (cntB == 0) { outB = inB = EdgePinch(i, cntA); bVoid = true; }
                    else _chain.GetVoid(i + 1, mismatch ? cntB - 1 : k, out inB, out outB, out bVoid);
                    // Both ends must be real voids for a back wall.
                    if (!aVoid || !bVoid) continue;
                    double ea = _chain.EnvelopeAt(i), eb = _chain.EnvelopeAt(i + 1);
                    // Shade comes from depth below the local envelope: envelope minus radius at
                    // each corner.
                    DrawGradientQuad(
                        PointAt(_chainAngles[i], outA, bodyOffset),
                        PointAt(_chainAngles[i + 1], outB, bodyOffset),
                        PointAt(_chainAngles[i + 1], inB, bodyOffset),
                        PointAt(_chainAngles[i], inA, bodyOffset),
                        CaveShade(shallow, deep, ea - outA), CaveShade(shallow, deep, eb - outB),
                        CaveShade(shallow, deep, eb - inB), CaveShade(shallow, deep, ea - inA));
                }
            }
            // Funnel walls join the same coloured batch before the single flush.
            DrawFunnelBackWalls(bodyOffset, shallow, deep);
            FlushColoredBatch();
        }

        private void DrawMaterialCuts(Vec2D bodyOffset, Texture2D bodyTexture, BodyPicture picture,
            float pictureAlpha, Color backing)
        {
            var field = Body?.MaterialField;
            if (field == null || !field.HasEdits) return;
            Color cut = new(backing.R * ExcavationTextureFactor,
                backing.G * ExcavationTextureFactor,
                backing.B * ExcavationTextureFactor, backing.A);
            var cameraPosition = CameraLocalPosition();
            // The zoom is floored so the divisions below never divide by zero.
            double zoom = Math.Max(CameraZoom, 1e-9);
            // This is half the viewport diagonal in world units. A 1920×1080 view at zoom 2 covers
            // about 2203 / 2 / 2 ≈ 551.
            double visibleRadius = ((CanvasItem)_host).GetViewportRect().Size.Length() * 0.5 / zoom;
            // A 4-pixel overlap, converted to world units.
            double exteriorOverlap = 4.0 / zoom;
            bool drawBodyPicture = bodyTexture != null && picture != null && pictureAlpha > 0.0f;
            // The flat cut colour is drawn underneath whenever the picture cannot fully cover it.
            // That happens with no picture, a partly faded picture, or a base mask.
            bool mapChunkFallback = !drawBodyPicture || pictureAlpha < 0.999f || field.BaseMask != null;
            if (mapChunkFallback)
            {
                int chunkCount = field.EditedContourChunkCount;
                for (int chunk = 0; chunk < chunkCount; chunk++)
                {
                    if (!MaterialChunkVisible(field, chunk, bodyOffset, cameraPosition, visibleRadius)) continue;
                    var triangles = field.CutTriangleChunkAt(chunk);
                    for (int t = 0; t < triangles.Length; t++)
                    {
                        var source = triangles[t];
                        ExpandCutTriangle(source, exteriorOverlap, Body,
                            ExcavationExteriorOverlapPixels / zoom, _paintMinPeriodRad,
                            out var localA, out var localB, out var localC);
                        var a = ToScreen(localA, bodyOffset);
                        var b = ToScreen(localB, bodyOffset);
                        var c = ToScreen(localC, bodyOffset);
                        DrawTriangle(a, b, c, cut, cut, cut);
                    }
                }
                FlushColoredBatch();
            }
            if (drawBodyPicture)
            {
                DrawMaterialCutPicture(field, bodyOffset, cameraPosition, visibleRadius,
                    bodyTexture, picture, pictureAlpha, exteriorOverlap, cut);
            }
        }

        private void DrawMaterialCutPicture(MaterialField2D field, Vec2D bodyOffset, Vector2 cameraPosition,
            double visibleRadius, Texture2D bodyTexture, BodyPicture picture, float pictureAlpha,
            double overlap, Color fallback)
        {
            float surfaceBlend = 0.0f;
            Texture2D surfaceTexture = null;
            if (picture.HasSurfacePicture)
            {
                surfaceTexture = SurfacePictureTexture();
                if (surfaceTexture != null)
                {
                    surfaceBlend = SurfacePictureBlend(picture);
                }
            }
            if (surfaceTexture != null && surfaceBlend > 0.0f)
            {
                // The surface picture goes first at the full picture alpha. The body picture then
                // goes over it at alpha × (1 − blend), so a blend of 0.25 leaves the body picture
                // at 75%.
                AddMaterialCutPictureTriangles(field, bodyOffset, cameraPosition, visibleRadius,
                    picture, pictureAlpha, overlap, fallback);
                FlushTexturedBatch(surfaceTexture, _excavationCutCanvas.GetCanvasItem());
            }
            // At full blend the body picture would be invisible, so it is skipped.
            if (surfaceBlend >= 1.0f) return;

            AddMaterialCutPictureTriangles(field, bodyOffset, cameraPosition, visibleRadius,
                picture, pictureAlpha * (1.0f - surfaceBlend), overlap, fallback);
            FlushTexturedBatch(bodyTexture, _excavationCutCanvas.GetCanvasItem());
        }

        private void AddMaterialCutPictureTriangles(MaterialField2D field, Vec2D bodyOffset, Vector2 cameraPosition,
            double visibleRadius, BodyPicture picture, float alpha, double overlap, Color fallback)
        {
            if (alpha <= 0.0f) return;
            Color modulate = new(fallback.R, fallback.G, fallback.B, alpha);
            // A non-finite or non-positive cutout falls back to 1. Otherwise it is clamped to
            // [1e-6, 1]. Half of it is the UV radius k.
            double cutout = double.IsFinite(picture.Cutout) && picture.Cutout > 0.0
                ? Math.Clamp(picture.Cutout, 1e-6, 1.0)
                : 1.0;
            double k = 0.5 * cutout;
            // The angle is negated to undo the picture's own rotation.
            double cos = Math.Cos(-picture.RotationRad);
            double sin = Math.Sin(-picture.RotationRad);
            // A floor of 1 keeps the planar divide finite.
            double radius = Math.Max(Body.MaxSurfaceRadius, 1.0);

            int chunkCount = field.EditedContourChunkCount;
            for (int chunk = 0; chunk < chunkCount; chunk++)
            {
                if (!MaterialChunkVisible(field, chunk, bodyOffset, cameraPosition, visibleRadius)) continue;
                var triangles = field.CutTriangleChunkAt(chunk);
                for (int t = 0; t < triangles.Length; t++)
                {
                    ExpandCutTriangle(triangles[t], overlap, Body,
                        ExcavationExteriorOverlapPixels / Math.Max(CameraZoom, 1e-9), _paintMinPeriodRad,
                        out var a, out var b, out var c);
                    AddTexturedTriangle(ToScreen(a, bodyOffset), ToScreen(b, bodyOffset), ToScreen(c, bodyOffset),
                        MaterialCutPictureUv(a, picture, k, cos, sin, radius),
                        MaterialCutPictureUv(b, picture, k, cos, sin, radius),
                        MaterialCutPictureUv(c, picture, k, cos, sin, radius),
                        modulate, modulate, modulate);
                }
            }
        }

        /// <summary>
        /// Grows the triangle away from its centroid (each axis by <paramref name="amount"/>)
        /// rather than along each vertex's radius, then clamps every vertex back inside the
        /// local terrain surface plus the exterior overlap, so an expanded cut never pokes
        /// past the rim.
        /// </summary>
        internal static void ExpandCutTriangle(MaterialTriangle2D triangle, double amount,
            CelestialBody body, double exteriorOverlap, double minTerrainPeriodRad,
            out Vec2D a, out Vec2D b, out Vec2D c)
        {
            // Expansion is measured from the centroid, so each vertex moves away from the
            // triangle's interior.
            Vec2D centre = (triangle.A + triangle.B + triangle.C) / 3.0;
            a = ExpandCutVertex(triangle.A, centre, amount);
            b = ExpandCutVertex(triangle.B, centre, amount);
            c = ExpandCutVertex(triangle.C, centre, amount);
            // Clamping comes after expansion, so the growth can never carry a vertex past the rim.
            a = ClampCutVertexToSurface(body, a, exteriorOverlap, minTerrainPeriodRad);
            b = ClampCutVertexToSurface(body, b, exteriorOverlap, minTerrainPeriodRad);
            c = ClampCutVertexToSurface(body, c, exteriorOverlap, minTerrainPeriodRad);
        }

        private static Vec2D ExpandCutVertex(Vec2D vertex, Vec2D centre, double amount)
        {
            // Each axis moves independently, and a coordinate equal to the centre's does not move.
            // With (0,0), (3,0), (0,3) and amount 0.5, the centre is (1,1) and the results are
            // (-0.5,-0.5), (3.5,-0.5), (-0.5,3.5).
            double x = vertex.X < centre.X ? vertex.X - amount
                : vertex.X > centre.X ? vertex.X + amount : vertex.X;
            double y = vertex.Y < centre.Y ? vertex.Y - amount
                : vertex.Y > centre.Y ? vertex.Y + amount : vertex.Y;
            return new Vec2D(x, y);
        }

        /// <summary>
        /// Pulls a vertex back to the local surface radius (plus the exterior overlap) when it
        /// lies outside it. Points inside the body's lowest possible surface radius skip the
        /// terrain query.
        /// </summary>
        private static Vec2D ClampCutVertexToSurface(CelestialBody body, Vec2D point,
            double exteriorOverlap, double minTerrainPeriodRad)
        {
            double distanceSquared = point.LengthSquared;
            // A point at the origin has no direction, so it is returned before Atan2 and the
            // divide.
            if (distanceSquared <= 1e-12) return point;
            // This is the lowest radius the surface can reach, less the overlap. With R = 1000, a
            // height bound of 50 and overlap 2, anything within 948 skips the terrain query.
            double provenInside = body.Radius - body.Terrain.MaxAbsHeightUpperBound - exteriorOverlap;
            if (provenInside > 0.0 && distanceSquared <= provenInside * provenInside) return point;
            double distance = Math.Sqrt(distanceSquared);
            double angle = Math.Atan2(point.Y, point.X);
            double local = body.Radius + body.Terrain.HeightAt(angle, minTerrainPeriodRad)
                + exteriorOverlap;
            if (distance <= local) return point;
            // The point is scaled radially onto the local limit, so its angle is kept.
            return point * (local / distance);
        }

        private Vector2 MaterialCutPictureUv(Vec2D point, BodyPicture picture, double k,
            double cosine, double sine, double planarRadius)
        {
            double x = point.X * cosine - point.Y * sine;
            double y = point.X * sine + point.Y * cosine;
            // Planar mapping scales by one fixed radius for the whole body.
            if (picture.UsesPlanarMapping)
                return new Vector2((float)(0.5 + k * x / planarRadius), (float)(0.5 + k * y / planarRadius));

            double angle = Math.Atan2(point.Y, point.X);
            // Otherwise the point is scaled by the local surface radius at its angle, so a point
            // on the rim lands on the circle of radius k.
            double radius = Body.Radius + Body.Terrain.HeightAt(angle, _paintMinPeriodRad);
            double inverseRadius = 1.0 / Math.Max(radius, 1.0);
            return new Vector2((float)(0.5 + k * x * inverseRadius), (float)(0.5 + k * y * inverseRadius));
        }

        private static bool MaterialChunkVisible(MaterialField2D field, int chunk,
            Vec2D bodyOffset, Vector2 cameraPosition, double visibleRadius)
        {
            field.EditedContourChunkBoundsAt(chunk, out double minX, out double minY, out double maxX, out double maxY);
            // Chunk bounds are body-local and are offset into the camera's frame here.
            Vec2D centre = new(bodyOffset.X + 0.5 * (minX + maxX), bodyOffset.Y + 0.5 * (minY + maxY));
            double halfWidth = 0.5 * (maxX - minX);
            double halfHeight = 0.5 * (maxY - minY);
            // Conservative test: a chunk counts as visible when its bounding circle can touch the
            // visible circle.
            double limit = visibleRadius + Math.Sqrt(halfWidth * halfWidth + halfHeight * halfHeight);
            double dx = centre.X - cameraPosition.X;
            double dy = centre.Y - cameraPosition.Y;
            return dx * dx + dy * dy <= limit * limit;
        }

        /// <summary>Solid bands of the contour chain between adjacent samples: a
        /// backing-coloured quad per band, overlaid with the body picture when a texture
        /// is given.</summary>
        private void DrawSolidStrips(Vec2D bodyOffset, Texture2D texture, BodyPicture picture,
            float alpha, Color backing)
        {
            if (Body.SolidField.IsEmpty) return;
            double planarRadius = Math.Max(Body.MaxSurfaceRadius, 1.0);
            // A null picture acts as cutout 1. The stored value is already halved, so k is 0.5.
            double cutout = 0.5 * Math.Clamp(picture?.Cutout ?? 1.0, 1e-6, 1.0);
            double rot = picture?.RotationRad ?? 0.0;
            // White modulate keeps the texture's colours and applies only the fade.
            Color modulate = new(1f, 1f, 1f, alpha);

            if (_chainCount < 2) return;
            for (int i = 0; i < _chainCount - 1; i++)
            {
                int cA = _chain.VoidCountAt(i), cB = _chain.VoidCountAt(i + 1);
                bool mismatch = (cA == 0) != (cB == 0);
                int bands = mismatch ? 1 : Math.Min(cA, cB);
                for (int k = 0; k < bands; k++)
                {
                    double rinA = 0, rA = 0, rinB = 0, rB = 0;
                    // A side with no voids runs its band from the pinch point up to the envelope.
                    if (cA == 0) { rinA = EdgePinch(i + 1, cB); rA = _chain.EnvelopeAt(i); }
                    else if (!_chain.TryGetBand(i, mismatch ? cA - 1 : k, out rinA, out rA))
                    {
                        // When a band lookup fails, only the last band falls back to a zero-height
                        // band at the envelope. Earlier bands are skipped.
                        if (k != bands - 1) continue;
                        rinA = rA = _chain.EnvelopeAt(i);
                    }
                    if (cB == 0) { rinB = EdgePinch(i, cA); rB = _chain.EnvelopeAt(i + 1); }
                    else if (!_chain.TryGetBand(i + 1, mismatch ? cB - 1 : k, out rinB, out rB))
                    {
                        if (k != bands - 1) continue;
                        rinB = rB = _chain.EnvelopeAt(i + 1);
                    }
                    // A band with no height at both ends draws nothing.
                    if (rA <= rinA && rB <= rinB) continue;
                    // Matching bands thinner than three pixels at both ends are skipped;
                    // a mismatch always draws.
                    if (!mismatch
                        && (rA - rinA) * CameraZoom < 3.0
                        && (rB - rinB) * CameraZoom < 3.0)
                        continue;
                    double a0 = _chainAngles[i], a1 = _chainAngles[i + 1];
                    var inA = PointAt(a0, rinA, bodyOffset);
                    var inB = PointAt(a1, rinB, bodyOffset);
                    var outA = PointAt(a0, rA, bodyOffset);
                    var outB = PointAt(a1, rB, bodyOffset);
                    // The backing quad is always drawn. The picture triangles go to a separate
                    // textured batch.
                    DrawGradientQuad(outA, outB, inB, inA, backing, backing, backing, backing);
                    if (texture != null && alpha > 0.0f)
                    {
                        var uvO0 = BandUv(a0, rA, picture, cutout, rot, planarRadius);
                        var uvO1 = BandUv(a1, rB, picture, cutout, rot, planarRadius);
                        var uvI0 = BandUv(a0, rinA, picture, cutout, rot, planarRadius);
                        var uvI1 = BandUv(a1, rinB, picture, cutout, rot, planarRadius);
                        AddTexturedTriangle(outA, outB, inB, uvO0, uvO1, uvI1, modulate, modulate, modulate);
                        AddTexturedTriangle(outA, inB, inA, uvO0, uvI1, uvI0, modulate, modulate, modulate);
                    }
                }
            }
            // The coloured batch is flushed before the textured one, so the picture draws over the
            // backing.
            FlushColoredBatch();

            if (texture != null && alpha > 0.0f)
                FlushTexturedBatch(texture);
        }

        /// <summary>
        /// The body photograph's UV for a precomputed unit-direction ground point.
        /// Angular mappers use the direction alone, as in
        /// <see cref="BandUv(double, double, BodyPicture, double, double, double)"/>;
        /// planar mappers use the point at the given radius.
        /// </summary>
        private static Vector2 BandUvFromUnit(double ux, double uy, double rMetres,
            BodyPicture picture, double k, double rot, double planarRadius)
        {
            // Unlike BandUv, a null picture here takes the angular path.
            if (picture == null || !picture.UsesPlanarMapping)
            {
                // This rotates the direction by −rot. The UV then lies on a circle of radius k
                // around the picture centre.
                double ca = ux * Math.Cos(rot) + uy * Math.Sin(rot);
                double sa = uy * Math.Cos(rot) - ux * Math.Sin(rot);
                double theta = Math.Atan2(sa, ca);
                return new Vector2((float)(0.5 + k * Math.Cos(theta)),
                    (float)(0.5 + k * Math.Sin(theta)));
            }
            return PlanarUv(ux * rMetres, uy * rMetres, k, rot, planarRadius, 0.0);
        }

        /// <summary>Picture UV of a displayed band. An angular mapper places the point on
        /// the picture's circle by its angle alone; a planar mapper (or no picture) maps the
        /// point itself at its radius.</summary>
        private static Vector2 BandUv(double theta, double r, BodyPicture picture,
            double k, double rot, double planarRadius)
        {
            if (picture != null && !picture.UsesPlanarMapping)
            {
                double a = theta - rot;
                return new Vector2(
                    (float)(0.5 + k * Math.Cos(a)),
                    (float)(0.5 + k * Math.Sin(a)));
            }
            return PlanarUv(Math.Cos(theta) * r, Math.Sin(theta) * r,
                k, rot, planarRadius, 0.0);
        }

        private static Vector2 PlanarUv(double x, double y, double k, double rot,
            double planarRadius, double rimInsetUv)
        {
            double ca = Math.Cos(-rot), sa = Math.Sin(-rot);
            double xLocal = x * ca - y * sa;
            double yLocal = x * sa + y * ca;
            // Shrink radially by the rim inset, measured in UV units.
            double radialUv = k * Math.Sqrt(xLocal * xLocal + yLocal * yLocal) / planarRadius;
            // The point is pulled toward the centre by rimInsetUv. With radialUv 0.5 and inset
            // 0.05, scale is 0.9. At the origin the scale is 0, which avoids dividing by zero.
            double scale = radialUv > rimInsetUv ? (radialUv - rimInsetUv) / radialUv : 0.0;
            return new Vector2((float)(0.5 + k * scale * xLocal / planarRadius),
                (float)(0.5 + k * scale * yLocal / planarRadius));
        }

        /// <summary>
        /// Weight of the surface photograph against the body photograph, from the body's
        /// projected radius; zero for a non-finite or non-positive zoom.
        /// </summary>
        private float SurfacePictureBlend(BodyPicture picture)
        {
            // A zero, negative or NaN zoom gives a blend of 0, so only the body picture draws.
            if (!double.IsFinite(CameraZoom) || CameraZoom <= 0.0) return 0.0f;
            return (float)PictureFadePolicy.SurfaceBlend(
                picture, Body.Radius * CameraZoom);
        }

        /// <summary>Draws the textured horizon fan: the surface photograph weighted by
        /// <see cref="SurfacePictureBlend"/>, then the body photograph for the remaining
        /// share.</summary>
        private void DrawPictureFans(Vector2[] points, double[] angles, Vec2D bodyOffset,
            Texture2D bodyTexture, BodyPicture picture, float alpha)
        {
            float surfaceBlend = 0.0f;
            Texture2D surfaceTexture = null;
            if (picture?.HasSurfacePicture == true)
            {
                surfaceTexture = SurfacePictureTexture();
                if (surfaceTexture != null)
                {
                    surfaceBlend = SurfacePictureBlend(picture);
                }
            }

            // This is the same crossfade as the cut pictures: surface first, then body at alpha ×
            // (1 − blend).
            if (surfaceTexture != null && surfaceBlend > 0.0f)
                DrawTexturedHorizonFan(points, angles, bodyOffset, surfaceTexture, picture, alpha);
            if (surfaceBlend < 1.0f)
                DrawTexturedHorizonFan(points, angles, bodyOffset, bodyTexture, picture, alpha * (1.0f - surfaceBlend));
        }
    }
}
