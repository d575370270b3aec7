/*
 * Draws a dark, textured scorch overlay on a vessel's scorched parts as one triangle batch, and
 * also loads the seated-occupant art for each species. Draw compares the vessel, the blueprint and
 * five version counters with the values stored at the last build. Only when one differs does it
 * call Rebuild, which filters the ordered parts and has AppendPart add each part's surface
 * triangles to reused work lists before they are copied into the arrays Draw submits.
 * ClippedRegions and its helpers turn a part's alpha mask, holes and optional taper into convex
 * polygons, cached statically until the catalog generation or silhouette version changes.
 */
namespace GarleZa.Engine;

using Godot;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

internal sealed class ScorchOverlayMesh
{
    /// <summary>
    /// Mask texture sampled by every overlay triangle, read through the Texture property.
    /// </summary>
    private static readonly LazyResource<Texture2D> TextureResource = new("res://assets/effects/scorch_mask.svg");
    /// <summary>
    /// Shared by every instance: polygons produced by ClippedRegions, keyed by part definition,
    /// size and taper insets. The whole cache is cleared when either stamp below goes stale.
    /// </summary>
    private static readonly Dictionary<GeometryKey, Vector2[][]> GeometryCache = new();
    /// <summary>
    /// Catalog generation and silhouette version the cache contents were built against; -1 forces a
    /// clear on the first lookup.
    /// </summary>
    private static int _geometryCatalogGeneration = -1;
    private static int _geometrySilhouetteVersion = -1;
    /// <summary>
    /// Inputs the current mesh arrays were built from, which Draw compares with the live values to
    /// decide whether to rebuild; the -1 starting values force the first build.
    /// </summary>
    private Vessel? _vessel;
    private GridBlueprint? _blueprint;
    private int _catalogGeneration = -1;
    private int _silhouetteVersion = -1;
    private int _scorchVersion = -1;
    private int _selectionVersion = -1;
    private int _surfaceVersion = -1;
    /// <summary>
    /// Scratch lists reused across rebuilds, so filling them does not allocate once their capacity
    /// has grown.
    /// </summary>
    private readonly List<Vector2> _pointWork = new();
    private readonly List<Vector2> _uvWork = new();
    private readonly List<Color> _colorWork = new();
    private readonly List<int> _indexWork = new();
    /// <summary>
    /// Final arrays handed to the rendering server; each is replaced only when its length changes.
    /// </summary>
    private Vector2[] _points = Array.Empty<Vector2>();
    private Vector2[] _uvs = Array.Empty<Vector2>();
    private Color[] _colors = Array.Empty<Color>();
    private int[] _indices = Array.Empty<int>();

    private static Texture2D Texture => TextureResource.Value!;

    /// <summary>
    /// Parts outside [minLayer, maxLayerExclusive) or off playerLayer are left out, doorsCovering
    /// switches visibility to the door rule, and group turns off the per-part pose. Changing only
    /// these arguments does not by itself trigger a rebuild, because the check below covers just
    /// the vessel, the blueprint and the version counters.
    /// </summary>
    public void Draw(
        CanvasItem canvas,
        RocketSprite host,
        Vessel vessel,
        IReadOnlyList<GridPart> orderedParts,
        int minLayer,
        int maxLayerExclusive,
        bool group,
        bool guests,
        int selectionVersion,
        bool? doorsCovering = null,
        int? playerLayer = null)
    {
        var blueprint = vessel.Blueprint;
        // With no blueprint or no scorch entries nothing is drawn, and the stored arrays and
        // stamps are left untouched.
        if (blueprint is null || vessel.State.PartScorch.Count == 0)
            return;
        var silhouettes = PartAlphaSilhouettes.Instance;
        // The surface version joins the rebuild check, so a change in surface geometry regenerates
        // the mesh.
        var surfaces = VesselSurfaceGeometry.For(vessel, host, null);
        // The reference checks catch a swapped vessel or blueprint object even when every version
        // counter matches.
        if (!ReferenceEquals(_vessel, vessel)
            || !ReferenceEquals(_blueprint, blueprint)
            || _catalogGeneration != PartCatalog.Generation
            || _silhouetteVersion != silhouettes.Version
            || _scorchVersion != vessel.State.PartScorchVisualVersion
            || _selectionVersion != selectionVersion
            || _surfaceVersion != surfaces.Version)
        {
            Rebuild(host, vessel, orderedParts, minLayer, maxLayerExclusive, group, guests, surfaces,
                    doorsCovering, playerLayer);
            // Stamps are written only after Rebuild returns, so if Rebuild throws, the next Draw
            // tries again.
            _vessel = vessel;
            _blueprint = blueprint;
            _catalogGeneration = PartCatalog.Generation;
            _silhouetteVersion = silhouettes.Version;
            _scorchVersion = vessel.State.PartScorchVisualVersion;
            _selectionVersion = selectionVersion;
            _surfaceVersion = surfaces.Version;
        }
        // Fewer than three indices means there is no complete triangle, for example when every
        // part was filtered out.
        if (_indices.Length < 3) return;
        // One call submits all parts' triangles with the scorch mask texture; a count of -1 uses
        // every index.
        RenderingServer.CanvasItemAddTriangleArray(canvas.GetCanvasItem(), _indices, _points, _colors, _uvs, null, null, Texture.GetRid(), -1);
    }

    private void Rebuild(
        RocketSprite host,
        Vessel vessel,
        IReadOnlyList<GridPart> orderedParts,
        int minLayer,
        int maxLayerExclusive,
        bool group,
        bool guests,
        VesselSurfaceGeometry surfaces,
        bool? doorsCovering,
        int? playerLayer)
    {
        // The reused work lists are emptied here because AppendPart only appends to them.
        var points = _pointWork;
        var uvs = _uvWork;
        var colors = _colorWork;
        var indices = _indexWork;
        points.Clear();
        uvs.Clear();
        colors.Clear();
        indices.Clear();
        var blueprint = vessel.Blueprint;
        var tapers = TankTaperResolver.Resolve(blueprint!);
        var fairingTapers = FairingVisualTaperResolver.Resolve(blueprint!);
        for (var i = 0; i < orderedParts.Count; i++)
        {
            var part = orderedParts[i];
            // A part contributes only if it has a scorch entry, looked up by instance id, whose
            // IsVisible is set.
            if (!vessel.State.PartScorch.TryGetValue(part.InstanceId, out var scorch) || !scorch.IsVisible)
                continue;
            var def = PartCatalog.Resolve(part);
            if (def is null) continue;
            // The band test is half-open, so a band equal to maxLayerExclusive is skipped.
            var order = PartRenderOrder.BandOf(def, part);
            if (order < minLayer || order >= maxLayerExclusive) continue;
            // When playerLayer is given, a part must also sit on that player layer.
            if (playerLayer is { } layer && PartRenderOrder.PlayerLayerOf(part) != layer)
                continue;
            // A non-null doorsCovering selects the host's door visibility rule; otherwise the
            // general part rule with group and guests applies.
            var visible = doorsCovering is { } covering
                ? host.ShouldDrawScorchDoor(blueprint!, part, covering)
                : host.ShouldDrawScorchPart(blueprint!, part, group, guests);
            if (!visible)
                continue;
            tapers.TryGetValue(part.InstanceId, out var taper);
            if (def.Category == PartCategory.Fairing) fairingTapers.TryGetValue(part.InstanceId, out taper);
            // The surfaces lookup by instance id supplies this part's geometry, and !group is
            // passed as applyPose to the host's basis.
            AppendPart(host, part, def, surfaces[part.InstanceId], scorch, applyPose: !group, points, uvs, colors, indices);
        }
        // Each array ends up exactly as long as its list.
        CopyTo(points, ref _points);
        CopyTo(uvs, ref _uvs);
        CopyTo(colors, ref _colors);
        CopyTo(indices, ref _indices);
    }

    private static void CopyTo<T>(List<T> source, ref T[] target)
    {
        // For example, 30 points last build and 30 now reuses the array, while 36 now allocates a
        // new one.
        if (target.Length != source.Count) target = new T[source.Count];
        source.CopyTo(target);
    }

    /// <summary>
    /// Adds one part's triangles. Positions come from the posed Points and mask UVs from the
    /// matching RestPoints, so the scorch streak stays fixed to the part as it moves. Indices are
    /// offset by the vertex count before this part because all parts share one vertex array.
    /// </summary>
    private static void AppendPart(
        RocketSprite host,
        GridPart part,
        PartDef def,
        PartSurfaceGeometry geometry,
        PartScorchState scorch,
        bool applyPose,
        List<Vector2> points,
        List<Vector2> uvs,
        List<Color> colors,
        List<int> indices)
    {
        var (widthMetres, heightMetres) = PartOrientation.EffectiveMetres(def, part);
        // A part with zero or negative effective size adds nothing.
        if (widthMetres <= 0.0 || heightMetres <= 0.0) return;
        var width = (float)widthMetres;
        var height = (float)heightMetres;
        var direction = scorch.DirectionUnit;
        var downslopeX = (float)direction.X;
        var downslopeY = (float)direction.Y;
        // The cross-slope axis is the downslope direction turned a quarter turn, (x, y) to (-y,
        // x).
        var crossslopeX = -downslopeY;
        var crossslopeY = downslopeX;
        // Half-extents of the part's box along each axis set the UV range, so the mask spans the
        // whole part in any direction.
        ProjectionBounds(width, height, downslopeX, downslopeY, out var downslopeMin, out var downslopeMax);
        ProjectionBounds(width, height, crossslopeX, crossslopeY, out var crossslopeMin, out var crossslopeMax);
        // The floor of 0.00001 keeps the UV divisions finite when a span collapses.
        var downslopeSpan = Math.Max(downslopeMax - downslopeMin, 0.00001f);
        var crossslopeSpan = Math.Max(crossslopeMax - crossslopeMin, 0.00001f);
        var basis = host.ScorchPartBasis(part, def, applyPose);
        // Opacity rises quickly and then levels off: intensity 0.5 gives 0.64 × 0.5^0.62 ≈ 0.42,
        // intensity 1 or more gives 0.64, and zero or less gives 0.
        var alpha = (float)(0.64 * Math.Pow(Math.Clamp(scorch.Intensity, 0.0, 1.0), 0.62));
        var tint = new Color(0.11f, 0.055f, 0.028f, alpha);
        // The lowest bit of Pattern mirrors the mask across the cross-slope axis.
        var reverseBand = (scorch.Pattern & 1) != 0;
        var firstVertex = points.Count;
        for (var pointIndex = 0; pointIndex < geometry.Points.Count; pointIndex++)
        {
            points.Add(basis * geometry.Points[pointIndex]);
            var restPoint = geometry.RestPoints[pointIndex];
            // Rest positions, not transformed ones, are projected, so the UVs depend only on the
            // part's shape and the scorch direction.
            var down = restPoint.X * downslopeX + restPoint.Y * downslopeY;
            var cross = restPoint.X * crossslopeX + restPoint.Y * crossslopeY;
            var v = (cross - crossslopeMin) / crossslopeSpan;
            if (reverseBand) v = 1.0f - v;
            // U is 0 at the far downslope edge and 1 at the far upslope edge; with bounds ±2.2, a
            // point at down 1.1 gets U = (2.2 − 1.1) / 4.4 = 0.25.
            uvs.Add(new Vector2((downslopeMax - down) / downslopeSpan, v));
            colors.Add(tint);
        }
        for (var triangleIndex = 0; triangleIndex < geometry.Indices.Count; triangleIndex++)
            indices.Add(firstVertex + geometry.Indices[triangleIndex]);
    }

    /// <summary>
    /// Returns a part definition's visible area at the given size as convex polygons, trimmed to
    /// the taper quad when one is given. Results are cached by definition id, size and the four
    /// insets, and every caller gets the same array on a hit.
    /// </summary>
    internal static Vector2[][] ClippedRegions(
        PartDef def,
        float width,
        float height,
        TankTaper? taper)
    {
        var silhouettes = PartAlphaSilhouettes.Instance;
        var mask = silhouettes.TryGetMask(def);
        // Any catalog or silhouette change drops the whole cache before the lookup, so shapes
        // built for an older version are not returned.
        if (_geometryCatalogGeneration != PartCatalog.Generation
            || _geometrySilhouetteVersion != silhouettes.Version)
        {
            GeometryCache.Clear();
            _geometryCatalogGeneration = PartCatalog.Generation;
            _geometrySilhouetteVersion = silhouettes.Version;
        }
        var key = new GeometryKey(
            def.Id,
            width,
            height,
            taper?.TopLeftInset ?? 0.0,
            taper?.TopRightInset ?? 0.0,
            taper?.BottomRightInset ?? 0.0,
            taper?.BottomLeftInset ?? 0.0);
        if (GeometryCache.TryGetValue(key, out var cached)) return cached;
        var regions = RegionsFromMask(mask, width, height, (float)def.Width, (float)def.Height);
        // The taper quad moves its top corners inward by the top insets at y = -height/2 and its
        // bottom corners by the bottom insets at y = +height/2.
        if (taper is not null)
        {
            var clip = new[]
            {
                new Vector2(-width * 0.5f + (float)taper.TopLeftInset, -height * 0.5f),
                new Vector2(width * 0.5f - (float)taper.TopRightInset, -height * 0.5f),
                new Vector2(width * 0.5f - (float)taper.BottomRightInset, height * 0.5f),
                new Vector2(-width * 0.5f + (float)taper.BottomLeftInset, height * 0.5f),
            };
            // Winding decides which side is inside: with width 2, height 2 and no insets the
            // signed area is +4, so the left side (cross ≥ 0) is kept.
            var clipLeft = SignedArea(clip) >= 0.0f;
            // Walking backwards lets RemoveAt drop a region without shifting the ones still to be
            // visited.
            for (var i = regions.Count - 1; i >= 0; i--)
            {
                var clipped = ClipConvex(regions[i], clip, clipLeft, true);
                // A result with fewer than three vertices has no area and is dropped.
                if (clipped.Length < 3) regions.RemoveAt(i);
                else regions[i] = clipped;
            }
        }
        var result = regions.ToArray();
        GeometryCache[key] = result;
        return result;
    }

    /// <summary>
    /// Without a mask the whole part is one rectangle centred on the origin. Otherwise the authored
    /// regions are scaled from the definition's size to the requested one. Each hole is then cut
    /// from every region whose box meets the hole's box, and regions clear of it pass through
    /// unchanged.
    /// </summary>
    internal static List<Vector2[]> RegionsFromMask(
        PartAlphaMask? mask,
        float width,
        float height,
        float authoredWidth,
        float authoredHeight)
    {
        var regions = new List<Vector2[]>();
        if (mask is null)
        {
            regions.Add(new[]
            {
                new Vector2(-width * 0.5f, -height * 0.5f),
                new Vector2(width * 0.5f, -height * 0.5f),
                new Vector2(width * 0.5f, height * 0.5f),
                new Vector2(-width * 0.5f, height * 0.5f),
            });
            return regions;
        }
        var scaleX = width / authoredWidth;
        var scaleY = height / authoredHeight;
        foreach (var region in mask.Regions)
            regions.Add(Scale(region, scaleX, scaleY));
        var clipBuffer = new List<Vector2[]>();
        for (var i = 0; i < mask.Holes.Length; i++)
        {
            var bounds = Scale(mask.HoleBounds[i], scaleX, scaleY);
            var hole = Scale(mask.Holes[i], scaleX, scaleY);
            var keepLeft = mask.HoleKeepLeft[i];
            clipBuffer.Clear();
            for (var j = 0; j < regions.Count; j++)
            {
                var region = regions[j];
                if (!BoundsOf(region).Intersects(bounds))
                {
                    clipBuffer.Add(region);
                    continue;
                }
                SubtractConvex(region, hole, keepLeft, clipBuffer);
            }
            (regions, clipBuffer) = (clipBuffer, regions);
        }
        return regions;
    }

    private static Vector2[] Scale(Vector2[] source, float sx, float sy)
    {
        var result = new Vector2[source.Length];
        for (var i = 0; i < source.Length; i++)
            result[i] = new Vector2(source[i].X * sx, source[i].Y * sy);
        return result;
    }

    /// <summary>
    /// Min and Max re-normalise the corners, so a negative scale still yields a positive size:
    /// (1,2)-(3,4) with sx = -1 becomes position (-3,2), size (2,2).
    /// </summary>
    private static Rect2 Scale(Rect2 source, float sx, float sy)
    {
        var a = new Vector2(source.Position.X * sx, source.Position.Y * sy);
        var b = new Vector2(source.End.X * sx, source.End.Y * sy);
        var position = a.Min(b);
        return new Rect2(position, a.Max(b) - position);
    }

    /// <summary>
    /// Axis-aligned bounds of a polygon, which must hold at least one point.
    /// </summary>
    private static Rect2 BoundsOf(Vector2[] polygon)
    {
        var min = polygon[0];
        var max = polygon[0];
        for (var i = 1; i < polygon.Length; i++)
        {
            min = min.Min(polygon[i]);
            max = max.Max(polygon[i]);
        }
        return new Rect2(min, max - min);
    }

    /// <summary>
    /// Cuts a convex hole out of a convex polygon. For each hole edge, the part beyond that edge is
    /// emitted as a new piece and the rest is carried on. What remains after the last edge lies
    /// inside the hole and is discarded, so the pieces are convex and do not overlap.
    /// </summary>
    private static void SubtractConvex(Vector2[] polygon, Vector2[] hole, bool holeKeepLeft, List<Vector2[]> output)
    {
        var current = polygon;
        for (var i = 0; i < hole.Length && current.Length >= 3; i++)
        {
            var edgeA = hole[i];
            var edgeB = hole[(i + 1) % hole.Length];
            var outside = ClipHalfPlane(current, edgeA, edgeB, !holeKeepLeft);
            if (outside.Length >= 3) output.Add(outside);
            current = ClipHalfPlane(current, edgeA, edgeB, holeKeepLeft);
        }
    }

    /// <summary>
    /// Intersects a polygon with each clip edge's half-plane in turn, and with keepInside false
    /// keeps the opposite side of every edge instead. It stops early once the result has fewer than
    /// three points.
    /// </summary>
    private static Vector2[] ClipConvex(Vector2[] polygon, Vector2[] clip, bool keepLeft, bool keepInside)
    {
        var current = polygon;
        var retainHalfPlane = keepInside ? keepLeft : !keepLeft;
        for (var i = 0; i < clip.Length && current.Length >= 3; i++)
            current = ClipHalfPlane(current, clip[i], clip[(i + 1) % clip.Length], retainHalfPlane);
        return current;
    }

    /// <summary>
    /// One Sutherland–Hodgman step: walks the edges starting from the last vertex, adding a
    /// crossing point whenever the side changes and each vertex on the kept side. Points exactly on
    /// the line (cross 0) count as kept for either choice of side.
    /// </summary>
    private static Vector2[] ClipHalfPlane(Vector2[] polygon, Vector2 edgeA, Vector2 edgeB, bool keepLeft)
    {
        if (polygon.Length == 0) return Array.Empty<Vector2>();
        var result = new List<Vector2>(polygon.Length + 1);
        var edge = edgeB - edgeA;
        var previous = polygon[^1];
        var previousCross = edge.Cross(previous - edgeA);
        var previousInside = keepLeft ? previousCross >= 0.0f : previousCross <= 0.0f;
        for (var i = 0; i < polygon.Length; i++)
        {
            var point = polygon[i];
            var cross = edge.Cross(point - edgeA);
            var inside = keepLeft ? cross >= 0.0f : cross <= 0.0f;
            if (inside != previousInside)
            {
                // The crossing lies at t = previousCross / (previousCross − cross), so
                // previousCross 2 and cross −6 give t = 0.25 along previous→point. A near-zero
                // denominator falls back to the previous vertex.
                var denominator = previousCross - cross;
                var amount = Math.Abs(denominator) < 0.000000000001f
                    ? 0.0f
                    : Math.Clamp(previousCross / denominator, 0.0f, 1.0f);
                result.Add(previous.Lerp(point, amount));
            }
            if (inside) result.Add(point);
            previous = point;
            previousCross = cross;
            previousInside = inside;
        }
        return result.ToArray();
    }

    /// <summary>
    /// Shoelace formula; only its sign is used, to tell the clip polygon's winding.
    /// </summary>
    private static float SignedArea(Vector2[] polygon)
    {
        var sum = 0.0f;
        for (var i = 0; i < polygon.Length; i++)
        {
            var a = polygon[i];
            var b = polygon[(i + 1) % polygon.Length];
            sum += a.X * b.Y - b.X * a.Y;
        }
        return sum * 0.5f;
    }

    /// <summary>
    /// Projects a centred width×height box onto direction (x, y), giving a radius of |x|·w/2 +
    /// |y|·h/2. For w 2, h 4 and direction (0.6, 0.8) the range is ±2.2.
    /// </summary>
    private static void ProjectionBounds(
        float width,
        float height,
        float x,
        float y,
        out float min,
        out float max)
    {
        var radius = Math.Abs(x) * width * 0.5f + Math.Abs(y) * height * 0.5f;
        min = -radius;
        max = radius;
    }

    /// <summary>
    /// Equality compares all fields exactly, so sizes that differ only by float rounding get
    /// separate cache entries.
    /// </summary>
    private readonly record struct GeometryKey(
        string DefId,
        float Width,
        float Height,
        double TopLeftInset,
        double TopRightInset,
        double BottomRightInset,
        double BottomLeftInset);
}

/// <summary>
/// The occupant glyph drawn for an occupied seat. Loaded with <c>CacheMode.Reuse</c>
/// and resolved once per species.
/// </summary>
public static class SeatedOccupantArt
{
    /// <summary>
    /// Slot 0 holds the astronaut texture and slot 1 the alien, matching the order of AllPaths.
    /// </summary>
    private static readonly Texture2D?[] Textures = new Texture2D?[2];
    private static readonly bool[] Resolved = new bool[2];

    private static string PathFor(string species) => $"res://assets/parts/{species}/frames/seated_0.png";

    /// <summary>The astronaut occupant's seated frame.</summary>
    public static Texture2D? Texture => TextureFor(alien: false);

    /// <summary>
    /// Every art path <see cref="TextureFor"/> can resolve.
    /// A species without a seated frame draws the seat empty (and warns once).
    /// </summary>
    public static readonly string[] AllPaths = [PathFor("astronaut"), PathFor("alien")];

    /// <summary>
    /// Same path as the astronaut entry of AllPaths.
    /// </summary>
    public static readonly string FramePath = PathFor("astronaut");

    public static Texture2D? TextureFor(bool alien)
    {
        var index = alien ? 1 : 0;
        if (Resolved[index]) return Textures[index];
        // The slot is marked resolved before loading, so a missing frame warns once and later
        // calls return null without retrying the load.
        Resolved[index] = true;
        var path = AllPaths[index];
        Textures[index] = ResourceLoader.Exists(path)
            ? ResourceLoader.Load<Texture2D>(path, cacheMode: ResourceLoader.CacheMode.Reuse)
            : null;
        if (Textures[index] is null)
            GD.PushWarning($"SeatedOccupantArt: seated frame missing at {path}; occupied seats draw empty.");
        return Textures[index];
    }
}
