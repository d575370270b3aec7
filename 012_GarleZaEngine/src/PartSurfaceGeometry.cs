using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Godot;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Mods;
using Transform2D = Godot.Transform2D;

namespace GarleZa.Engine;

/// <summary>The exact textured surface of one placed part.</summary>
internal sealed class PartSurfaceGeometry
{
    private readonly record struct PoseKey(
        double Gimbal,
        double WheelSpin,
        double Control,
        double Propeller,
        double Compression,
        double Deploy,
        double Cargo);

    /// <summary>
    /// This starts null, so the first Refresh always builds.
    /// </summary>
    private PoseKey? _key;
    private GridPart? _part;
    private PartDef? _def;
    private (double, double, double, double) _taper;

    /// <summary>Disables outline sharing between parts.</summary>
    internal static bool DevNoSharing;

    // Completed outlines depend only on their definition, dimensions, mirror,
    // strut state, quantized pose/deploy/cargo and taper. Warped parts always
    // build their own outline; the shared pool is bounded.
    private readonly record struct SharedKey(
        PartDef Def,
        double W,
        double H,
        bool Mirrored,
        bool StrutLost,
        PoseKey Pose,
        (double, double, double, double) Taper)
    {
        /// <summary>
        /// Def is matched by instance and hashed by identity, so two equal-valued definitions never
        /// share an outline.
        /// </summary>
        public bool Equals(SharedKey other)
            => ReferenceEquals(Def, other.Def) && W == other.W && H == other.H
                && Mirrored == other.Mirrored && StrutLost == other.StrutLost
                && Pose == other.Pose && Taper == other.Taper;

        public override int GetHashCode()
            => HashCode.Combine(RuntimeHelpers.GetHashCode(Def), W, H, Mirrored, StrutLost, Pose, Taper);
    }

    private sealed record Outline(
        Vector2[] Points,
        Vector2[] RestPoints,
        int[] Indices,
        int[] Edges);

    private static class SharedOutlines
    {
        private const int MaxEntries = 4096;
        private static readonly Dictionary<SharedKey, Outline> Entries = new();
        /// <summary>
        /// The pool starts empty, so the first Validate only records the versions.
        /// </summary>
        private static int _generation = -1, _silhouettes = -1;

        public static bool TryGet(SharedKey key, out Outline outline)
        {
            Validate();
            return Entries.TryGetValue(key, out outline!);
        }

        public static void Put(SharedKey key, Outline outline)
        {
            Validate();
            // Simple deterministic bound: clearing is safe because outlines
            // are immutable and are rebuilt on demand.
            if (Entries.Count >= MaxEntries) Entries.Clear();
            Entries[key] = outline;
        }

        private static void Validate()
        {
            int silhouettes = PartAlphaSilhouettes.Instance.Version;
            // Outlines depend on both the catalog generation and the silhouette version. A change
            // in either drops the whole pool.
            if (_generation == PartCatalog.Generation && _silhouettes == silhouettes) return;
            Entries.Clear();
            _generation = PartCatalog.Generation;
            _silhouettes = silhouettes;
        }
    }

    internal readonly List<Vector2> Points = [];
    internal readonly List<Vector2> RestPoints = [];
    internal readonly List<int> Indices = [];
    internal readonly List<int> Edges = [];
    private readonly DeployableGeometry.Workspace _deploy = new();
    private Vector2[] _clipA = new Vector2[256], _clipB = new Vector2[256];

    // ── Warp ────────────────────────────────────────────────────────────
    // On a warped part every silhouette boundary point is mapped through the
    // bilinear corner quad and each edge is subdivided into straight chords,
    // so the mapped outline follows the warp. Rigid parts never enter this
    // path and are unchanged.
    private const float WarpSegmentFraction = 0.25f;     // of the part's width/height per chord
    private readonly Vector2[] _warpCorners = new Vector2[4];
    private Rect2 _warpRect;
    private bool _warped;

    private Texture2D? _frameTexture;
    private bool _frameFlipped;
    private Vector2 _frameSize;

    /// <summary>
    /// Refreshes the clip for a whole-texture frame. Nothing is rebuilt while
    /// the texture instance, flip and size stay the same.
    /// </summary>
    /// <returns>Whether the in-place Points were rebuilt.</returns>
    internal bool RefreshFrame(Texture2D texture, bool flipped, Vector2 size)
    {
        if (ReferenceEquals(_frameTexture, texture) && _frameFlipped == flipped
            && _frameSize == size)
            return false;
        // The frame path never warps. A stale true would push these points through old corners.
        _warped = false;

        _frameTexture = texture;
        _frameFlipped = flipped;
        // Points now hold a frame outline, so the next part Refresh must rebuild.
        _key = null;
        _frameSize = size;
        Points.Clear();
        RestPoints.Clear();
        Indices.Clear();
        Edges.Clear();
        // A null texture leaves an empty outline but still counts as rebuilt.
        if (texture == null) return true;

        // The size supplies the UV-to-local mapping. The flip mirrors only the
        // live basis; this reflection reverses the polygon winding.
        var rect = new Transform2D(new Vector2(size.X, 0), new Vector2(0, size.Y),
            Vector2.Zero);
        var live = rect;
        // Only the live x axis is negated; rest stays unflipped.
        if (flipped) live.X = -live.X;
        AddTexture(texture, live, rect);
        return true;
    }

    /// <summary>
    /// Refreshes the clip for one placed part and pose. False means the
    /// current clip is still valid.
    /// </summary>
    internal bool Refresh(GridPart part, PartDef def, PartRenderState state, TankTaper? taper,
        double cargoFraction)
    {
        // Pose values are quantized to 1/2048 steps, so tiny jitter reuses the clip. A gimbal of
        // 0.1 gives 204.8, which rounds to 205. The outline is built from the first unrounded
        // state in a step and reused for the rest of that step.
        var key = new PoseKey(
            Math.Round(state.GimbalAngle * 2048),
            Math.Round(state.WheelSpinAngle * 2048),
            Math.Round(state.ControlDeflection * 2048),
            Math.Round(state.PropellerSpinAngle * 2048),
            Math.Round(state.WheelCompression * 2048),
            Math.Round(state.DeployableFraction * 2048),
            Math.Round(cargoFraction * 2048));
        (double, double, double, double) tier = taper == null
            ? default
            : (taper.TopLeftInset, taper.TopRightInset, taper.BottomRightInset, taper.BottomLeftInset);
        if (_key == key && ReferenceEquals(_part, part) && ReferenceEquals(_def, def)
            && _taper == tier)
            return false;
        _key = key;
        _part = part;
        _def = def;
        _taper = tier;
        // Points now hold a part outline, so the next RefreshFrame must rebuild.
        _frameTexture = null;
        _frameSize = new Vector2(float.NaN, float.NaN);
        Points.Clear();
        RestPoints.Clear();
        Indices.Clear();
        Edges.Clear();

        var (w, h) = PartOrientation.EffectiveMetres(def, part);
        if (w <= 0 || h <= 0) return true;
        // Unwarped parts with the same definition, size and pose share one
        // outline. Warped parts and open cargo bays build their own.
        bool share = DevNoSharing == false
            && ((part.CornerOffsetsMetres is not { } warp || !PartWarp.HasWarp(warp))
                && (cargoFraction <= 0 || !CargoBays.IsCargoBayPart(part, def)));
        var sharedKey = new SharedKey(
            def, w, h, part.Mirrored, state.WheelStrutLost, key, tier);
        // The hit is copied into this instance's lists, so a later Clear never touches the shared
        // arrays. Shared outlines are never warped.
        if (share && SharedOutlines.TryGet(sharedKey, out var outline))
        {
            _warped = false;
            Points.AddRange(outline.Points);
            RestPoints.AddRange(outline.RestPoints);
            Indices.AddRange(outline.Indices);
            Edges.AddRange(outline.Edges);
            return true;
        }
        BuildOutline(part, def, state, taper, cargoFraction, w, h);
        if (share)
            SharedOutlines.Put(sharedKey,
                new Outline([.. Points], [.. RestPoints], [.. Indices], [.. Edges]));
        return true;
    }

    private void BuildOutline(GridPart part, PartDef def, PartRenderState state,
        TankTaper? taper, double cargoFraction, double w, double h)
    {
        var rect = new Rect2(-(float)w / 2f, -(float)h / 2f, (float)w, (float)h);
        // The warp state must be set before any region is added, because AddRegion reads it.
        _warped = part.CornerOffsetsMetres is { } warpCorners && PartWarp.HasWarp(warpCorners);
        if (_warped)
        {
            _warpRect = rect;
            WarpedPartRaster.LocalCorners(rect, part.CornerOffsetsMetres).CopyTo(_warpCorners, 0);
        }
        if (def.Deploy is not { Pieces.Count: > 0 }
            && LayeredEngineArtCache.For(PartArtKey.For(def)) is { } layered)
        {
            // Mirroring flips the rotation's sign so it matches the mirrored art.
            int mirror = part.Mirrored ? -1 : 1;
            double angle = layered.Kind switch
            {
                LayeredPartKind.EngineGimbal => -state.GimbalAngle * mirror,
                LayeredPartKind.WheelSpin => -state.WheelSpinAngle * mirror,
                LayeredPartKind.ControlSurface => state.ControlDeflection * mirror,
                _ => 0d
            };
            // Suspension shortens the wheel's local connection (downward on
            // the art), the same convention as the domain visual transform.
            // Only visible wheels compress; hidden/lost wheels preserve rest.
            float extent = layered.Kind == LayeredPartKind.WheelSpin && !state.WheelStrutLost
                ? -(float)WheelHubMount.VisibleCompression(
                    def, state.WheelCompression, def.Height > 0 ? h / def.Height : 1d)
                : 0f;
            Rect2 rotor = new(
                rect.Position + rect.Size * layered.RotorRect.Position,
                rect.Size * layered.RotorRect.Size);
            // Use the exact raster basis that will be applied when filling
            // these triangles.
            var rotorBasis = RectBasis(rotor);
            var rotorLive = PartVisualRenderer.LayeredRotorTransform(rect, layered, angle, extent);
            if (layered.Kind == LayeredPartKind.PropellerSpin)
            {
                // A spinning propeller is squashed horizontally by cos(angle),
                // held at a visible 4% sliver when nearly edge-on.
                float scale = (float)Math.Cos(state.PropellerSpinAngle);
                // The clamp keeps the sign, so a flipped face stays flipped. An angle of 1.55
                // gives cos ≈ 0.021, which becomes 0.04.
                if (Math.Abs(scale) < .04f) scale = scale < 0 ? -.04f : .04f;
                // Squash about the rotor's pivot so it stays concentric with
                // its hub.
                float centerX = rotor.Position.X + rotor.Size.X * layered.RotorPivot.X;
                // This replaces the layered rotor transform. Each x maps to scale * x + centerX *
                // (1 - scale), which leaves the pivot fixed: with centerX 0.5 and scale 0.5, 0.5
                // maps to 0.25 + 0.25 = 0.5.
                rotorLive = new Transform2D(new Vector2(scale, 0), Vector2.Down,
                    new Vector2(centerX * (1 - scale), 0));
            }
            AddTexture(layered.RotorTexture, rotorLive * rotorBasis, rotorBasis);
            // The main texture is clipped at the compressed rotor's bottom.
            if (state.WheelStrutLost) return;
            // maxY is in the main texture's unit space (-0.5..0.5). With the rect from -1 to 1, a
            // rotor end of 0.6 and an extent of -0.2, it is (0.4 + 1) / 2 - 0.5 = 0.2.
            float maxY = layered.Kind == LayeredPartKind.WheelSpin
                ? Math.Clamp((rotor.End.Y + extent - rect.Position.Y) / rect.Size.Y - .5f,
                    -.5f, .5f)
                : .5f;
            var rim = RectBasis(rect);
            AddTexture(layered.MainTexture, rim, rim, maxY);
            return;
        }
        if (def.Deploy is { Pieces.Count: > 0 } deploy)
        {
            // The full frame is drawn first (when there is no layered art),
            // then each piece at its posed placement; rest placements use the
            // undeployed pose. Piece coordinates are scaled from the
            // definition size to the effective size.
            if (LayeredEngineArtCache.For(PartArtKey.For(def)) == null
                && PartSpriteCache.TextureFor(PartArtKey.For(def)) is { } frame)
                AddTexture(frame, RectBasis(rect), RectBasis(rect));
            // Without piece textures, only the frame is drawn.
            if (DeployableArtCache.For(PartArtKey.For(def)) is not { } pieceTextures) return;
            var posed = DeployableGeometry.ResolveReusable(deploy, state.DeployableFraction,
                _deploy);
            // Rest placements are resolved at fraction 0 and are matched to posed pieces by index.
            var rest = DeployableGeometry.Resolve(deploy, 0);
            for (int i = 0; i < posed.Length; i++)
            {
                var piece = posed[i];
                if (!pieceTextures.TryGetValue(piece.Id, out var tex)) continue;
                AddTexture(tex,
                    PieceBasis(piece, w / def.Width, h / def.Height),
                    PieceBasis(rest[i], w / def.Width, h / def.Height));
            }
            return;
        }

        var clipped = ScorchOverlayMesh.ClippedRegions(def, (float)w, (float)h, taper);
        if (cargoFraction > 0 && CargoBays.IsCargoBayPart(part, def))
        {
            float width = (float)CargoDoorGeometry.WidthFactor(cargoFraction);
            // The door style decides how the open bay is carved: a one-sided
            // door squashes its half toward the centre line, a single door
            // squashes toward the left edge, and otherwise the bay splits into
            // two halves squashed toward each end.
            var doorStyle = CargoBays.DoorStyleOf(part, def);
            if (doorStyle == CargoBays.DoorStyle.OneSide)
            {
                float sideWidth = (float)CargoDoorGeometry.OneSideWidthFactor(cargoFraction);
                // A zero translation squashes toward the centre line x = 0.
                var half = new Transform2D(new Vector2(sideWidth, 0), Vector2.Down, Vector2.Zero);
                foreach (var region in clipped)
                {
                    if (CargoBays.OneSideDoorOnLocalRight(part))
                    {
                        // When the door is on the right, the squashed copy keeps x >= 0 and the
                        // unscaled copy keeps x <= 0. The other branch mirrors this.
                        AddRegion(region, half, Transform2D.Identity, 0);
                        AddRegion(region, Transform2D.Identity, Transform2D.Identity,
                            float.NegativeInfinity, 0);
                    }
                    else
                    {
                        AddRegion(region, half, Transform2D.Identity,
                            float.NegativeInfinity, 0);
                        AddRegion(region, Transform2D.Identity, Transform2D.Identity, 0);
                    }
                }
            }
            else if (doorStyle != CargoBays.DoorStyle.Split)
            {
                float offset = -(float)w / 2f;
                // This squashes toward the left edge, which maps to itself. With w = 2 and width
                // 0.5, x = 1 goes to 0.5 - 0.5 = 0.
                var door = new Transform2D(new Vector2(width, 0), Vector2.Down,
                    new Vector2(offset * (1 - width), 0));
                foreach (var region in clipped)
                    AddRegion(region, door, Transform2D.Identity, float.NegativeInfinity);
            }
            else
            {
                foreach (var region in clipped)
                {
                    // The halves are chosen before squashing. Aft keeps x <= 0 and shrinks toward
                    // -w/2, while fore keeps x >= 0 and shrinks toward w/2.
                    var aft = new Transform2D(new Vector2(width, 0), Vector2.Down,
                        new Vector2(-(float)w / 2f * (1 - width), 0));
                    var fore = new Transform2D(new Vector2(width, 0), Vector2.Down,
                        new Vector2((float)w / 2f * (1 - width), 0));
                    AddRegion(region, aft, Transform2D.Identity, float.NegativeInfinity, 0);
                    AddRegion(region, fore, Transform2D.Identity, 0);
                }
            }
        }
        else
        {
            foreach (var region in clipped)
                AddRegion(region, Transform2D.Identity, Transform2D.Identity);
        }
    }

    /// <summary>
    /// Maps the unit square -0.5..0.5 onto the rect. For the rect (-1, -0.5, 2, 1), (0.5, 0.5) maps
    /// to (1, 0.5).
    /// </summary>
    private static Transform2D RectBasis(Rect2 rect)
        => new(new Vector2(rect.Size.X, 0), new Vector2(0, rect.Size.Y), rect.GetCenter());

    /// <summary>
    /// Maps the unit square centred on the origin onto the piece's corners. MirroredArt swaps left
    /// and right, which reverses the texture's x axis. Coordinates are scaled from definition size
    /// to effective size: a def width of 2 drawn at 4 gives sx = 2.
    /// </summary>
    private static Transform2D PieceBasis(DeployableGeometry.ResolvedPiece p, double sx, double sy)
    {
        var a = p.MirroredArt ? p.TopRight : p.TopLeft;
        var b = p.MirroredArt ? p.TopLeft : p.TopRight;
        var c = p.MirroredArt ? p.BottomRight : p.BottomLeft;
        var xAxis = new Vector2((float)((b.X - a.X) * sx), (float)((b.Y - a.Y) * sy));
        var yAxis = new Vector2((float)((c.X - a.X) * sx), (float)((c.Y - a.Y) * sy));
        var origin = new Vector2((float)(a.X * sx), (float)(a.Y * sy));
        return new Transform2D(xAxis, yAxis, origin + (xAxis + yAxis) / 2);
    }

    /// <summary>Adds exact alpha silhouettes transformed by basis; rest coordinates use the rest basis.</summary>
    private void AddTexture(Texture2D texture, Transform2D live, Transform2D rest, float maxY = .5f)
    {
        foreach (var region in PartAlphaSilhouettes.RegionsForTexture(texture))
            AddRegion(region, live, rest,
                maxY: maxY);
    }

    /// <summary>Clips a convex local region to the given bounds and appends a triangle fan.</summary>
    private void AddRegion(
        Vector2[] region, Transform2D live, Transform2D rest,
        float minX = float.NegativeInfinity, float maxX = float.PositiveInfinity,
        float maxY = float.PositiveInfinity)
    {
        // A convex region gains at most one vertex per clip, so three clips need at most three
        // more slots; the 8 of headroom covers that. Both buffers must stay the same size because
        // Clip swaps them.
        if (_clipA.Length < region.Length + 8)
        {
            Array.Resize(ref _clipA, region.Length + 8);
            Array.Resize(ref _clipB, region.Length + 8);
        }
        // Clip bounds are applied in region space before the live transform. For texture regions
        // that is the unit square -0.5..0.5, and for scorch regions it is local metres.
        region.CopyTo(_clipA, 0);
        int n = Clip(region.Length, minX, 0, lower: true);
        n = Clip(n, maxX, 0, lower: false);
        n = Clip(n, maxY, 1, lower: false);
        if (n < 3) return;   // clipped away

        // Chord lengths are measured after the live basis, but points are split before it.
        if (_warped) n = SubdivideForWarp(n, live);
        int start = Points.Count;
        for (int i = 0; i < n; i++)
        {
            // Only live points are warped; rest points keep the unwarped shape.
            Points.Add(_warped ? Warp(live * _clipA[i]) : live * _clipA[i]);
            RestPoints.Add(rest * _clipA[i]);
            // Edges form a closed loop stored as index pairs.
            Edges.Add(start + i);
            Edges.Add(start + (i + 1) % n);
        }
        // Fan triangulation gives n - 2 triangles and is valid only for convex polygons.
        for (int i = 1; i < n - 1; i++)
        {
            Indices.Add(start);
            Indices.Add(start + i);
            Indices.Add(start + i + 1);
        }
    }

    /// <summary>
    /// Splits each edge into chords of at most WarpSegmentFraction of the part's
    /// width/height (up to 8 per edge); returns the new count.
    /// </summary>
    private int SubdivideForWarp(int count, Transform2D live)
    {
        // Each edge yields at most 8 points. Array.Resize keeps the current vertices in _clipA.
        if (_clipB.Length < count * 8)
        {
            Array.Resize(ref _clipA, count * 8);
            Array.Resize(ref _clipB, count * 8);
        }
        int n = 0;
        for (int i = 0; i < count; i++)
        {
            var a = _clipA[i];
            var b = _clipA[(i + 1) % count];
            var edge = live.BasisXform(b - a);
            // An edge spanning 0.6 of the width needs 0.6 / 0.25 = 2.4 chords, rounded up to 3.
            // The count is clamped to 1..8.
            int segments = Math.Clamp((int)Math.Ceiling(
                Math.Max(Math.Abs(edge.X) / _warpRect.Size.X, Math.Abs(edge.Y) / _warpRect.Size.Y)
                / WarpSegmentFraction), 1, 8);
            for (int s = 0; s < segments; s++)
                _clipB[n++] = a.Lerp(b, s / (float)segments);
        }
        (_clipA, _clipB) = (_clipB, _clipA);
        return n;
    }

    /// <summary>
    /// Bilinear through the part's corners (order TopLeft, TopRight, BottomRight,
    /// BottomLeft).
    /// </summary>
    private Vector2 Warp(Vector2 point)
    {
        // u and v run from 0 to 1 inside the rect. The rect is never zero-sized here, because
        // Refresh returns early when w or h is not positive.
        float u = (point.X - _warpRect.Position.X) / _warpRect.Size.X;
        float v = (point.Y - _warpRect.Position.Y) / _warpRect.Size.Y;
        var top = _warpCorners[0].Lerp(_warpCorners[1], u);
        var bottom = _warpCorners[3].Lerp(_warpCorners[2], u);
        return top.Lerp(bottom, v);
    }

    /// <summary>Clips the polygon to one side of an axis-aligned boundary; infinite boundaries are no-ops.</summary>
    private int Clip(int count, float boundary, int axis, bool lower)
    {
        // An empty polygon or an infinite boundary leaves the buffers unswapped.
        if (count == 0 || float.IsInfinity(boundary)) return count;
        int n = 0;
        var previous = _clipA[count - 1];
        float previousDeltaY = previous[axis] - boundary;
        for (int i = 0; i < count; i++)
        {
            var current = _clipA[i];
            float currentDeltaY = current[axis] - boundary;
            bool currentInside = lower ? currentDeltaY >= 0 : currentDeltaY <= 0;
            // Sutherland–Hodgman step: an edge crossing the boundary adds its crossing point
            // before the inside vertex. With deltas 2 and -1 the crossing sits at t = 2 / (2 - -1)
            // = 2/3. The two deltas lie on opposite sides here, so the divisor is never zero.
            if (currentInside != (lower ? previousDeltaY >= 0 : previousDeltaY <= 0))
                _clipB[n++] = previous.Lerp(current, previousDeltaY / (previousDeltaY - currentDeltaY));
            if (currentInside) _clipB[n++] = current;
            previous = current;
            previousDeltaY = currentDeltaY;
        }
        (_clipA, _clipB) = (_clipB, _clipA);
        return n;
    }
}
