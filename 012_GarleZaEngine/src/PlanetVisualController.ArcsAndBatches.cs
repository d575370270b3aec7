using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Engine;

/// <summary>
/// Owns the planet body drawing helpers and dig bookkeeping for
/// <see cref="PlanetVisual"/>.
/// </summary>
/// <remarks>
/// Deliberately NOT a CanvasItem itself: batched geometry is submitted to the
/// host PlanetVisual's canvas item.
/// </remarks>
internal sealed partial class PlanetVisualController
{
    /// <summary>
    /// Builds the sample-angle lattice for a body arc. Unsnapped returns the regular
    /// lattice starting at <c>thetaStart</c>; snapped uses absolute cell-index multiples
    /// of the step. When the body has digs, extra stations at
    /// <c>DigDetailStepMetres</c> spacing are inserted over each dig's span (capped at
    /// 800 detail steps), then track-mouth events are merged in.
    /// </summary>
    private double[] BuildArcAngleLattice(
        bool useSnapped, double thetaStart, double step,
        int firstK, int sampleCount, double stepMetres, double radius)
    {
        double AngleAt(int cx) =>
            useSnapped ? (firstK + cx) * step : thetaStart + cx * step;

        CelestialBody body = Body;

        // Digs are only refined on the snapped lattice. Every other case returns the plain regular
        // lattice.
        if (body == null || !useSnapped || !body.HasDigs
            || stepMetres <= ExcavationChunkMinScreenRadiusPixels)
        {
            // Only the snapped path draws from the spare buffer. The unsnapped lattice is always a
            // fresh array.
            double[] plain = useSnapped
                ? TakeSpare(ref _spareAngles, sampleCount)
                : new double[sampleCount];
            for (int cx = 0; cx < sampleCount; cx++) plain[cx] = AngleAt(cx);
            return InsertTrackMouthEvents(plain, radius);
        }

        double start = AngleAt(0);
        double end = AngleAt(sampleCount - 1);
        double centre = 0.5 * (start + end);
        // Pads each dig span by 2/radius rad, about 2 m of arc on each side (radius 1000 gives
        // 0.002 rad). The radius floor of 1 avoids dividing by zero.
        double centreAlpha = (2d / Math.Max(radius, 1d));

        var digs = body.Digs;
        List<(double Lo, double Hi)> holes = null;
        double detailSteps = 0d;
        for (int d = 0; d < digs.Count; d++)
        {
            DigSite dig = digs[d];
            // Wraps the dig's centre to within π of the lattice centre. A dig stored on the other
            // branch of the wrap (for example 0.1 versus 0.1 + 2π) still lands on this arc.
            double cyw = centre + Angles.WrapPi((dig.StartAngle + dig.SpanRad * 0.5) - centre);
            double lo = Math.Max(cyw - (dig.SpanRad * 0.5) - centreAlpha, start);
            double hi = Math.Min(cyw + (dig.SpanRad * 0.5) + centreAlpha, end);
            // The span is clipped to [start, end], so digs wholly off the visible arc end up empty
            // and are skipped.
            if (hi <= lo) continue;
            (holes ??= new List<(double, double)>()).Add((lo, hi));
            // This is the total angular width of the clipped holes in radians, not a count of
            // steps.
            detailSteps += hi - lo;
        }
        // No dig overlaps the arc, so a fresh plain lattice is used and the spare buffer is left
        // untouched.
        if (holes == null)
        {
            double[] plain = new double[sampleCount];
            for (int cx = 0; cx < sampleCount; cx++) plain[cx] = AngleAt(cx);
            return InsertTrackMouthEvents(plain, radius);
        }

        // Holes are visited in ascending Lo order, so extras within one segment come out ascending
        // wherever holes do not overlap.
        holes.Sort((a, b) => a.Lo.CompareTo(b.Lo));

        double detailStep = DigDetailStepMetres / Math.Max(radius, 1d);
        const double MaxDetailSteps = 800d;
        // Caps the inserted stations near 800. For example, a total width of 0.1 rad with a 0.0001
        // rad step would need 1000 stations, so the step widens to 0.1 / 800 = 0.000125 rad.
        if (detailSteps / detailStep > MaxDetailSteps)
            detailStep = detailSteps / MaxDetailSteps;

        var angles = new List<double>(sampleCount + (int)(detailSteps / detailStep) + holes.Count * 2);
        for (int cx = 0; cx < sampleCount; cx++)
        {
            double ang = AngleAt(cx);
            angles.Add(ang);
            // The last lattice point has no following segment to fill.
            if (cx == sampleCount - 1) break;

            double segHi = ang + step;
            for (int h = 0; h < holes.Count; h++)
            {
                (double Lo, double Hi) hole = holes[h];
                if (hole.Hi <= ang || hole.Lo >= segHi) continue;

                double fromA = Math.Max(hole.Lo, ang);
                double toA = Math.Min(hole.Hi, segHi);
                // First detail index j whose station hole.Lo + j * detailStep is at or past fromA.
                // The 1e-9 slack stops a station that sits exactly on fromA from rounding up one
                // step because of floating-point error.
                int interiorFrom = (int)Math.Ceiling(
                    (fromA - hole.Lo) / detailStep - 1e-9);
                // Stations are fixed multiples of detailStep from hole.Lo, so they line up across
                // every lattice segment the hole spans. toA is exclusive, so the next segment's
                // start is not added twice.
                for (int j = interiorFrom; hole.Lo + j * detailStep < toA;
                     j++)
                {
                    double extra = hole.Lo + j * detailStep;
                    // Any extra that is not more than detailStep *
                    // ExcavationChunkMinScreenRadiusPixels above the last angle added is dropped.
                    // This keeps the output strictly ascending, even where holes overlap, and
                    // avoids near-duplicate stations beside lattice points.
                    if (extra - angles[angles.Count - 1]
                        <= detailStep * ExcavationChunkMinScreenRadiusPixels)
                        continue;
                    angles.Add(extra);
                }
            }
        }

        return InsertTrackMouthEvents(angles.ToArray(), radius);
    }

    /// <summary>
    /// Hands back the spare buffer (clearing the slot) when its length matches,
    /// otherwise a fresh array.
    /// </summary>
    private static double[] TakeSpare(ref double[] spare, int length)
    {
        double[] buffer = spare;
        if (buffer != null && buffer.Length == length)
        {
            // Clearing the slot means one buffer is never handed to two callers. On a length
            // mismatch the spare stays in place.
            spare = null;
            return buffer;
        }
        return new double[length];
    }

    /// <summary>
    /// Merges the body's track-mouth event angles into the lattice; returns the
    /// input unchanged when no body is set.
    /// </summary>
    private double[] InsertTrackMouthEvents(double[] baseAngles, double radius)
    {
        return Body is { } b
            ? SurfaceChain.InsertTrackMouthEvents(b.SolidField, radius, baseAngles)
            : baseAngles;
    }

    /// <summary>
    /// Quantizes a terrain supersample step up to the smallest power of two that is
    /// at least <c>max(DigDetailStepMetres, desired)</c>.
    /// </summary>
    private static double QuantizedTerrainStepMetres(double desired)
    {
        // Non-finite or non-positive requests yield 0. Otherwise, with DigDetailStepMetres below
        // 5, desired 5 gives log2 = 2.32, which rounds up to 3, so the step is 8.
        if (!double.IsFinite(desired) || desired <= 0d) return 0d;
        // Smallest pow2 ≥ max(DigDetailStepMetres, desired).
        double exp = Math.Ceiling(Math.Log(Math.Max(DigDetailStepMetres, desired), 2d));
        return Math.Pow(2d, exp);
    }

    /// <summary>
    /// With an authored count, the step starts at circumference / count and halves while it is
    /// above desired and the half stays at or above DigDetailStepMetres. The result always divides
    /// the circumference evenly and can stay above desired. For example, radius 1000 and count 64
    /// give 98.17, and desired 30 then gives 49.09, then 24.54 (if the floor allows).
    /// </summary>
    internal static double ArcStepMetres(double desired, int authoredSampleCount, double radius)
    {
        if (authoredSampleCount <= 0)
            return QuantizedTerrainStepMetres(desired);
        if (!double.IsFinite(desired) || desired <= 0d) return 0d;
        double authored = 2d * Math.PI * Math.Max(radius, 1d) / authoredSampleCount;
        while (authored > desired && authored * 0.5 >= DigDetailStepMetres)
            authored *= 0.5;
        return authored;
    }

    // ---------------------------------------------------------------- batching buffers

    private sealed class SurfaceStripBuffers
    {
        public Vector2[] Vertices = System.Array.Empty<Vector2>();
        public Color[] Colors = System.Array.Empty<Color>();
        public Vector2[] Uvs = System.Array.Empty<Vector2>();
        public int[] Indices = System.Array.Empty<int>();
    }
    /// <summary>
    /// Arrays are sized exactly to one batch, because the renderer call takes whole arrays.
    /// </summary>
    private sealed class ColoredBatchBuffers
    {
        public Vector2[] Vertices = System.Array.Empty<Vector2>();
        public Color[] Colors = System.Array.Empty<Color>();
        public int[] Indices = System.Array.Empty<int>();
    }

    /// <summary>
    /// The camera's global position, or the origin when no camera is in the tree.
    /// </summary>
    private Godot.Vector2 CameraLocalPosition() =>
        Camera != null && Camera.IsInsideTree()
            ? Camera.GlobalPosition
            : Vector2.Zero;

    /// <summary>
    /// The viewport's corners and edge midpoints (padded 8 px past the edges) in the
    /// host's local space. Without a camera in the tree, a centred box sized by the
    /// current zoom is used instead.
    /// </summary>
    private Vector2[] ViewportWorldPoints()
    {
        Vector2 size = _host.GetViewportRect().Size;
        float pad = 8f;
        // Shared scratch arrays are overwritten on every call. The returned array is only valid
        // until the next call.
        Vector2[] screen = _viewportScreenScratch;
        screen[0] = new Vector2(-pad, -pad);
        screen[1] = new Vector2(size.X * 0.5f, -pad);
        screen[2] = new Vector2(size.X + pad, -pad);
        screen[3] = new Vector2(size.X + pad, size.Y * 0.5f);
        screen[4] = new Vector2(size.X + pad, size.Y + pad);
        screen[5] = new Vector2(size.X * 0.5f, size.Y + pad);
        screen[6] = new Vector2(-pad, size.Y + pad);
        screen[7] = new Vector2(-pad, size.Y * 0.5f);

        if (Camera == null || !Camera.IsInsideTree())
        {
            // The zoom is floored at 1e-4 so a zero zoom cannot blow the box up to infinity.
            Vector2 half = size * (0.5f / (float)Math.Max(CameraZoom, 1e-4f));
            Vector2[] box = _viewportWorldScratch;
            box[0] = new Vector2(-half.X, -half.Y);
            box[1] = new Vector2(0f, -half.Y);
            box[2] = new Vector2(half.X, -half.Y);
            box[3] = new Vector2(half.X, 0f);
            box[4] = new Vector2(half.X, half.Y);
            box[5] = new Vector2(0f, half.Y);
            box[6] = new Vector2(-half.X, half.Y);
            box[7] = new Vector2(-half.X, 0f);
            return box;
        }

        // The inverse canvas transform maps viewport pixels into the host's local space.
        Transform2D toLocal = _host.GetGlobalTransformWithCanvas().AffineInverse();
        Vector2[] world = _viewportWorldScratch;
        for (int j = 0; j < screen.Length; j++)
            world[j] = toLocal * screen[j];
        return world;
    }

    /// <summary>
    /// Half-angle (about <paramref name="upAngle"/>) that covers every viewport point
    /// seen from the body centre, never below 1.2× the fallback window, plus the
    /// surface angular margin and a small step allowance.
    /// </summary>
    private double HorizonHalfAngleForViewport(
        Vector2[] viewportWorld, Vec2D bodyOffset, double upAngle,
        double radius, double fallbackWindowAngular)
    {
        // Starts at 1.2 times the fallback window, so a viewport hidden behind the body never
        // narrows the arc below that.
        double halfAngle = fallbackWindowAngular * 1.2;
        foreach (Vector2 point in viewportWorld)
        {
            double delta = AbsAngleDelta(
                Math.Atan2(point.Y - bodyOffset.Y, point.X - bodyOffset.X), upAngle);
            if (delta > halfAngle) halfAngle = delta;
        }
        double windowMetres = fallbackWindowAngular * radius;
        double margin = PlanetSurfaceGeometry.AngularMargin(_paintedDist, windowMetres, CameraZoom);
        return halfAngle + margin + fallbackWindowAngular * ExcavationChunkMinScreenRadiusPixels;
    }

    /// <summary>Absolute difference of two angles, wrapped into [0, π].</summary>
    private static double AbsAngleDelta(double a, double b)
    {
        // For example, a = 3.0 and b = -3.0 give 6.0, which wraps to -0.283, so the result is
        // 0.283.
        double delta = a - b;
        while (delta > Math.PI) delta -= 2d * Math.PI;
        while (delta < -Math.PI) delta += 2d * Math.PI;
        return Math.Abs(delta);
    }

    private static Vector2 PointAt(double theta, double radius, Vec2D bodyOffset)
    {
        // Computed in double and narrowed to float only at the end.
        Vec2D point = new Vec2D(Math.Cos(theta) * radius, Math.Sin(theta) * radius) + bodyOffset;
        return new Vector2((float)point.X, (float)point.Y);
    }

    /// <summary>Raises the ground to sea level where the body has water and the spot is not a dry crater.</summary>
    private double GroundWithWater(double ground, double angle)
    {
        var water = Body.Water;
        if (water != null)
        {
            double seaRadius = Body.Radius + water.SeaLevel;
            // A dry crater keeps ground below sea level instead of being flooded.
            if (seaRadius > ground && !Body.CraterDryBelowSeaAt(angle))
                return seaRadius;
        }
        return ground;
    }

    /// <summary>
    /// Ground radius at <paramref name="theta"/>: interpolated along the built chain
    /// when it has at least two stations, otherwise sampled from the terrain.
    /// </summary>
    private double GroundRadiusAt(double theta)
    {
        int count = _chainCount;
        // With fewer than two stations there is nothing to interpolate, so the terrain is sampled
        // directly.
        if (count < 2)
            return GroundWithWater(Body.Radius + Body.Terrain.HeightAt(theta, _paintMinPeriodRad), theta);

        // BinarySearch returns the complement of the insertion point when there is no exact hit.
        // ~index - 1 is the station just before theta, clamped to [0, count - 2].
        int index = System.Array.BinarySearch(_chainAngles, 0, count, theta);
        if (index < 0) index = ~index - 1;
        if (index < 0) index = 0;
        else if (index > count - 2) index = count - 2;

        double a0 = _chainAngles[index];
        double a1 = _chainAngles[index + 1];
        // Coincident stations give t = 0 instead of dividing by zero. The clamp holds the end
        // value for theta outside the chain rather than extrapolating.
        double t = a1 > a0 ? Math.Clamp((theta - a0) / (a1 - a0), 0d, 1d) : 0d;
        double g0 = _chain.DecorationGroundAt(index);
        double ground = g0 + (_chain.DecorationGroundAt(index + 1) - g0) * t;
        return GroundWithWater(ground, theta);
    }

    private void DrawGradientQuad(
        Vector2 a, Vector2 b, Vector2 c, Vector2 d,
        Color ca, Color cb, Color cc, Color cd)
    {
        // Splits the quad along the a–c diagonal. Corners must be given in winding order a, b, c,
        // d.
        DrawTriangle(a, b, c, ca, cb, cc);
        DrawTriangle(a, c, d, ca, cc, cd);
    }

    private void DrawTriangle(Vector2 a, Vector2 b, Vector2 c, Color ca, Color cb, Color cc)
    {
        // Rejected triangles add nothing, so the vertex, colour and index lists stay in step.
        if (!ValidTriangle(a, b, c)) return;
        int first = _batchVerts.Count;
        _batchVerts.Add(a);
        _batchVerts.Add(b);
        _batchVerts.Add(c);
        _batchCols.Add(ca);
        _batchCols.Add(cb);
        _batchCols.Add(cc);
        _batchIdx.Add(first);
        _batchIdx.Add(first + 1);
        _batchIdx.Add(first + 2);
    }

    /// <summary>
    /// Submits the pending coloured triangles as one triangle array to
    /// <paramref name="canvas"/> (or the host's canvas item), reusing a buffer slot
    /// whose sizes match, then clears the batch.
    /// </summary>
    private void FlushColoredBatch(Rid canvas = default)
    {
        int vertexCount = _batchVerts.Count;
        if (vertexCount == 0) return;
        int indexCount = _batchIdx.Count;

        ColoredBatchBuffers buffers = null;
        // Reuses a slot only when both the vertex and index sizes match exactly, because the whole
        // arrays are submitted.
        for (int s = 0; s < _coloredBatchBufferSlots.Length; s++)
        {
            ColoredBatchBuffers candidate = _coloredBatchBufferSlots[s];
            if (candidate != null && candidate.Vertices.Length == vertexCount
                && candidate.Indices.Length == indexCount)
            {
                buffers = candidate;
                break;
            }
        }
        if (buffers == null)
        {
            // With no match, the next slot in round-robin order is overwritten with freshly sized
            // arrays.
            int slotIndex = _nextColoredBatchBufferSlot++ % _coloredBatchBufferSlots.Length;
            ref ColoredBatchBuffers slot = ref _coloredBatchBufferSlots[slotIndex];
            buffers = slot ??= new ColoredBatchBuffers();
            buffers.Vertices = new Vector2[vertexCount];
            buffers.Colors = new Color[vertexCount];
            buffers.Indices = new int[indexCount];
        }

        _batchVerts.CopyTo(buffers.Vertices);
        _batchCols.CopyTo(buffers.Colors);
        _batchIdx.CopyTo(buffers.Indices);
        RenderingServer.CanvasItemAddTriangleArray(
            canvas.IsValid ? canvas : _host.GetCanvasItem(),
            buffers.Indices, buffers.Vertices, buffers.Colors);
        // Indices are absolute positions in _batchVerts, so all three lists must be cleared
        // together to restart at 0.
        _batchVerts.Clear();
        _batchCols.Clear();
        _batchIdx.Clear();
    }

    private void AddTexturedTriangle(
        Vector2 a, Vector2 b, Vector2 c,
        Vector2 uva, Vector2 uvb, Vector2 uvc,
        Color ca, Color cb, Color cc)
    {
        if (!ValidTriangle(a, b, c)) return;
        int first = _texVerts.Count;
        _texVerts.Add(a);
        _texVerts.Add(b);
        _texVerts.Add(c);
        _texUvs.Add(uva);
        _texUvs.Add(uvb);
        _texUvs.Add(uvc);
        _texCols.Add(ca);
        _texCols.Add(cb);
        _texCols.Add(cc);
        _texIdx.Add(first);
        _texIdx.Add(first + 1);
        _texIdx.Add(first + 2);
    }

    /// <summary>True when all corners are finite and the triangle is not degenerate.</summary>
    private static bool ValidTriangle(Vector2 a, Vector2 b, Vector2 c)
    {
        if (!double.IsFinite(a.X) || !double.IsFinite(a.Y)
            || !double.IsFinite(b.X) || !double.IsFinite(b.Y)
            || !double.IsFinite(c.X) || !double.IsFinite(c.Y))
            return false;
        // Twice the signed area, computed in double. Triangles with area at or below 0.0005 square
        // units are treated as degenerate and dropped.
        return Math.Abs((double)(b.X - a.X) * (c.Y - a.Y)
                        - (double)(b.Y - a.Y) * (c.X - a.X)) > 0.001;
    }

    internal static int DevPlumeSolo { get; set; } = -1;

    private static readonly StringName DetailInvPeriod = new("inv_period");
    private static readonly StringName DetailWeights = new("weights");
    private static readonly StringName DetailOffX = new("off_x");
    private static readonly StringName DetailOffY = new("off_y");
    private static readonly StringName DetailValueAmp = new("value_amp");
    private static readonly StringName DetailReliefAmp = new("relief_amp");
    private static readonly StringName DetailLightCentre = new("light_centre");
    private static readonly StringName DetailLightInvRadius = new("light_inv_radius");
    /// <summary>
    /// These environment switches are read once, at type initialisation. Changing them at runtime
    /// has no effect.
    /// </summary>
    private static readonly bool DetailDisabled =
        System.Environment.GetEnvironmentVariable("RF_NO_PLANET_DETAIL") == "1";
    private static readonly bool TilesDisabled =
        System.Environment.GetEnvironmentVariable("RF_NO_PLANET_TILES") == "1";

    /// <summary>
    /// These caches are static, so they are shared by every controller. A null value marks a path
    /// known to be missing.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> SurfaceTextureCache = new();
    private static readonly HashSet<string> PendingSurfaceTextures = new();

    /// <summary>The whole-picture region — constant, hoisted.</summary>
    private static readonly PlanetTileRect WholePicture = new(0, 0, 1);

    /// <summary>Sagitta (1 − cos) of the far picture's disc angle.</summary>
    private static readonly double FarPictureDiscSag =
        1.0 - Math.Cos(0.02454369260617026);

    /// <summary>Index list for the far picture, built once and shared.</summary>
    private static readonly int[] FarPictureIndices = BuildFarPictureIndices();

    private static readonly bool DebugSolidBoundary =
        System.Environment.GetEnvironmentVariable("RF_DEBUG_TERRAIN") == "1";
    private static readonly Color EnvelopeDebugColor =
        new(0.2f, 1f, 0.3f, 0.9f);
    private static readonly Color FloorDebugColor =
        new(1f, 0.25f, 0.25f, 0.9f);
    private static readonly Color RoofDebugColor =
        new(0.3f, 0.6f, 1f, 0.9f);
    private static readonly Color WallDebugColor =
        new(1f, 0.9f, 0.2f, 0.9f);
    /// <summary>Eight rock outline polygons in unit space, each resting on y = 0.</summary>
    private static readonly Vector2[][] RockShapes = new[]
    {
        new[]
        {
            new Vector2(-0.5f, 0.0f), new Vector2(-0.55f, 0.35f),
            new Vector2(-0.2f, 0.62f), new Vector2(0.3f, 0.55f),
            new Vector2(0.55f, 0.25f), new Vector2(0.5f, 0.0f),
        },
        new[]
        {
            new Vector2(-0.45f, 0.0f), new Vector2(-0.5f, 0.4f),
            new Vector2(-0.1f, 0.75f), new Vector2(0.35f, 0.6f),
            new Vector2(0.45f, 0.0f),
        },
        new[]
        {
            new Vector2(-0.35f, 0.0f), new Vector2(-0.4f, 0.3f),
            new Vector2(0.0f, 0.5f), new Vector2(0.38f, 0.28f),
            new Vector2(0.35f, 0.0f),
        },
        new[]
        {
            new Vector2(-0.6f, 0.0f), new Vector2(-0.5f, 0.28f),
            new Vector2(0.15f, 0.38f), new Vector2(0.6f, 0.2f),
            new Vector2(0.55f, 0.0f),
        },
        new[]
        {
            new Vector2(-0.3f, 0.0f), new Vector2(-0.35f, 0.45f),
            new Vector2(-0.05f, 0.9f), new Vector2(0.25f, 0.5f),
            new Vector2(0.3f, 0.0f),
        },
        new[]
        {
            new Vector2(-0.55f, 0.0f), new Vector2(-0.5f, 0.4f),
            new Vector2(-0.15f, 0.5f), new Vector2(0.05f, 0.32f),
            new Vector2(0.3f, 0.55f), new Vector2(0.5f, 0.0f),
        },
        new[]
        {
            new Vector2(-0.3f, 0.0f), new Vector2(-0.28f, 0.35f),
            new Vector2(0.05f, 0.45f), new Vector2(0.3f, 0.3f),
            new Vector2(0.28f, 0.0f),
        },
        new[]
        {
            new Vector2(-0.4f, 0.0f), new Vector2(-0.2f, 0.55f),
            new Vector2(0.15f, 0.7f), new Vector2(0.3f, 0.35f),
            new Vector2(0.4f, 0.0f),
        },
    };
    /// <summary>Per-art mean-colour cache.</summary>
    private static readonly Dictionary<ulong, Color> ArtMeanCache = new();

    private static string SurfaceTexturePath(BodySurfaceTexture cfg)
        => SurfaceTextureDir + SurfaceTextureFamily.Resolve(cfg.Style) + ".png";

    private static Texture2D SurfaceTextureFor(BodySurfaceTexture cfg)
    {
        string path = SurfaceTexturePath(cfg);
        if (SurfaceTextureCache.TryGetValue(path, out var cached)) return cached;

        Texture2D loaded;
        if (PendingSurfaceTextures.Contains(path))
        {
            // Still loading in the background: don't block the frame.
            var status = ResourceLoader.LoadThreadedGetStatus(path);
            // Null here means the texture is still loading. The caller gets nothing this frame and
            // must ask again.
            if (status == ResourceLoader.ThreadLoadStatus.InProgress) return null;
            PendingSurfaceTextures.Remove(path);
            loaded = status == ResourceLoader.ThreadLoadStatus.Loaded
                ? ResourceLoader.LoadThreadedGet(path) as Texture2D
                : null;
        }
        else
        {
            // A path that was never requested in the background is loaded synchronously here.
            loaded = ResourceLoader.Exists(path)
                ? ResourceLoader.Load<Texture2D>(path, null, ResourceLoader.CacheMode.Reuse)
                : null;
        }
        // Missing and failed textures are cached as null just below, so this warning is issued
        // once per path.
        if (loaded == null) GD.PushWarning($"PlanetVisual: surface texture '{cfg.Style}' missing: {path}");
        // Missing textures are cached as null so the lookup isn't repeated.
        SurfaceTextureCache[path] = loaded;
        return loaded;
    }

    private static void RequestSurfaceTexture(BodySurfaceTexture cfg)
    {
        string path = SurfaceTexturePath(cfg);
        // Skips paths already cached (including cached nulls), already pending, or absent from the
        // resource system.
        if (SurfaceTextureCache.ContainsKey(path) || PendingSurfaceTextures.Contains(path)
            || !ResourceLoader.Exists(path)) return;
        // A rejected request is not marked pending, so a later SurfaceTextureFor falls back to a
        // synchronous load.
        if (ResourceLoader.LoadThreadedRequest(path) == Error.Ok) PendingSurfaceTextures.Add(path);
    }

    private static bool CollectSettledSurfaceTextures()
    {
        string settled = null;
        // Removing from a HashSet while enumerating it throws, so the loop only picks one settled
        // path and the removal happens afterwards. At most one texture settles per call.
        foreach (string path in PendingSurfaceTextures)
        {
            if (ResourceLoader.LoadThreadedGetStatus(path)
                != ResourceLoader.ThreadLoadStatus.InProgress)
            { settled = path; break; }
        }
        // False means nothing settled this call. True means one path moved into the cache.
        if (settled == null) return false;
        var status = ResourceLoader.LoadThreadedGetStatus(settled);
        PendingSurfaceTextures.Remove(settled);
        var loaded = status == ResourceLoader.ThreadLoadStatus.Loaded
            ? ResourceLoader.LoadThreadedGet(settled) as Texture2D : null;
        if (loaded == null) GD.PushWarning($"PlanetVisual: surface texture failed to load: {settled}");
        SurfaceTextureCache[settled] = loaded;
        return true;
    }

    /// <summary>Process-stable FNV-1a hash of a style id (string hash codes are
    /// randomized per process in .NET).</summary>
    private static int StableStyleSeed(string style)
    {
        uint hash = 2166136261u;
        foreach (char c in style)
        {
            // FNV-1a is applied to UTF-16 code units rather than bytes. The int cast can be
            // negative.
            hash = unchecked(hash ^ c);
            hash = unchecked(hash * 16777619u);
        }
        return unchecked((int)hash);
    }

    /// <summary>
    /// Canonical ARGB (top byte = alpha) → <c>Godot.Color</c> RGBA.
    /// </summary>
    internal static Color ColorFromAARRGGBB(uint argb)
    {
        // For example, 0x80FF0000 gives a ≈ 0.502, r = 1, g = 0, b = 0.
        float a = ((argb >> 24) & 0xFFu) / 255.0f;
        float r = ((argb >> 16) & 0xFFu) / 255.0f;
        float g = ((argb >> 8) & 0xFFu) / 255.0f;
        float b = (argb & 0xFFu) / 255.0f;
        return new Color(r, g, b, a);
    }


    /// <summary>Linear interpolation between two colours, factor <paramref name="t"/> in [0,1].</summary>
    private static Color LerpColor(Color a, Color b, float t)
        => new(
            a.R + (b.R - a.R) * t,
            a.G + (b.G - a.G) * t,
            a.B + (b.B - a.B) * t,
            a.A + (b.A - a.A) * t);
}
