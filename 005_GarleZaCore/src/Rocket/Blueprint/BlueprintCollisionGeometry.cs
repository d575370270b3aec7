using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Rocket.Blueprint;

/// <summary>
/// Blueprint-local collision polygons for the static SAT world, memoized on the blueprint and
/// in pure math: tank taper outlines, fairing outlines, wheel circles, authored hitboxes and
/// plain rectangles. Transform helpers only here – the runner builds the actual world-space
/// SAT polygons from these.
/// </summary>
public static class BlueprintCollisionGeometry
{
    /// <summary>Segments of the circle approximating a wheel's round tread.</summary>
    private const int WheelCircleSegments = 24;

    /// <summary>Extra margin added around each cover outline, in metres.</summary>
    private const double CoverSkinMetres = 0.005;

    /// <summary>How close the collider bottom must be to the silhouette bottom to snap to it, in metres.</summary>
    private const double StandingBottomSlackMeters = 0.005;

    /// <summary>
    /// One blueprint-local collision polygon and the part it belongs to, plus its local-space
    /// bounds, centroid and bounding radius. <c>IsWheel</c> flags a wheel's polygon,
    /// <c>IsCircularWheel</c> its generated round tread and <c>IsRestPiece</c> a deployable's
    /// rest hull appended after the part's own polygons.
    /// </summary>
    public sealed class LocalPolygon
    {
        public string PartInstanceId { get; }
        public IReadOnlyList<Vec2D> Vertices { get; }
        public double MinX { get; }
        public double MaxX { get; }
        public double MinY { get; }
        public double MaxY { get; }

        /// <summary>Polygon centroid (signed-area weighted), local space.</summary>
        public Vec2D Centroid { get; }

        /// <summary>Max vertex distance from the blueprint-local origin.</summary>
        public double BoundingRadius { get; }

        public bool IsWheel { get; }
        public bool IsCircularWheel { get; }
        public bool IsRestPiece { get; }

        public LocalPolygon(
            string partInstanceId,
            IReadOnlyList<Vec2D> vertices,
            bool isWheel = false,
            bool isCircularWheel = false,
            bool isRestPiece = false)
        {
            PartInstanceId = partInstanceId;
            Vertices = vertices;
            IsWheel = isWheel;
            IsCircularWheel = isCircularWheel;
            IsRestPiece = isRestPiece;

            // An empty vertex list leaves the bounds at these infinite seeds and the radius at
            // zero.
            var minX = double.PositiveInfinity;
            var maxX = double.NegativeInfinity;
            var minY = double.PositiveInfinity;
            var maxY = double.NegativeInfinity;
            var maxLenSq = 0.0;
            for (var i = 0; i < vertices.Count; i++)
            {
                var v = vertices[i];
                if (v.X < minX)
                    minX = v.X;
                if (v.X > maxX)
                    maxX = v.X;
                if (v.Y < minY)
                    minY = v.Y;
                if (v.Y > maxY)
                    maxY = v.Y;
                // Radius is measured from the blueprint-local origin, not from the centroid, so a
                // circle about the origin bounds every polygon.
                var lenSq = v.LengthSquared;
                if (lenSq > maxLenSq)
                    maxLenSq = lenSq;
            }

            MinX = minX;
            MaxX = maxX;
            MinY = minY;
            MaxY = maxY;
            Centroid = PolygonCentroid(vertices);
            BoundingRadius = Math.Sqrt(maxLenSq);
        }
    }

    /// <summary>
    /// Every collision polygon for <paramref name="blueprint"/> in blueprint-local coordinates
    /// (origin at the build's grid-AABB centre, in metres). Memoized on the blueprint. Every part
    /// has a collidable body: its authored hitbox, else its tank/fairing taper outline, the
    /// wheel's tread as a 24-segment circle, or a rectangle transformed by rotation then mirror.
    /// One part can carry several convex polygons.
    /// </summary>
    public static IReadOnlyList<LocalPolygon> StaticPolygons(GridBlueprint blueprint) => StaticPolygons(blueprint, null);

    /// <summary>Static polygons with explicit user silhouette overrides; the result is cached per
    /// override map and version, so stale versions are rebuilt.</summary>
    public static IReadOnlyList<LocalPolygon> StaticPolygons(GridBlueprint blueprint, IPartSilhouetteOverrides? overrides)
    {
        if (overrides is null)
            return Cache.Get(blueprint);

        // The cached result matches only by reference and Version. An override map changed without
        // bumping Version keeps serving the old polygons.
        return OverrideCache.Get<IPartSilhouetteOverrides>(
            blueprint,
            overrides,
            static (cached, o) => ReferenceEquals(cached.Overrides, o) && cached.Version == o.Version,
            static (bp, o) => new OverrideResult(o, o.Version, BuildStatic(bp, o))).Polygons;
    }

    /// <summary>
    /// The cached aero body: the same per-part polygons as <see cref="StaticPolygons(GridBlueprint, IPartSilhouetteOverrides?)"/>,
    /// except that every separator with a closed sleeve gets one convex hull of its own polygons
    /// and its projected cover outline, replacing that part's polygons in this body only.
    /// Separators whose sleeve is open (<see cref="SeparatorSpec.SleeveOpen"/>) are left as they are.
    /// </summary>
    /// <param name="blueprint">The source blueprint.</param>
    /// <param name="overrides">Optional user silhouette overrides.</param>
    public static IReadOnlyList<LocalPolygon> AeroPolygons(GridBlueprint blueprint, IPartSilhouetteOverrides? overrides)
    {
        if (overrides is null)
            return AeroCache.Get(blueprint);

        // The aero body is built from the override-aware statics, so it follows the same Version
        // rule.
        return AeroOverrideCache.Get<IPartSilhouetteOverrides>(
            blueprint,
            overrides,
            static (cached, o) => ReferenceEquals(cached.Overrides, o) && cached.Version == o.Version,
            static (bp, o) => new OverrideResult(o, o.Version, BuildAero(bp, StaticPolygons(bp, o)))).Polygons;
    }

    /// <summary>
    /// The length scale a separator's closed sleeve stretches it by (1 + sleeve length over the
    /// separator's size along the sleeve), when <paramref name="partInstanceId"/> has one.
    /// </summary>
    public static bool TryCoverScale(GridBlueprint blueprint, string partInstanceId, out double scale)
    {
        scale = 1.0;
        var scales = CoverScaleCache.Get(blueprint);
        // Read scale only when this returns true. On a miss in a non-null map, TryGetValue
        // overwrites the 1.0 with the default value.
        return scales is not null && scales.TryGetValue(partInstanceId, out scale);
    }

    private static Dictionary<string, double>? BuildCoverScales(GridBlueprint blueprint)
    {
        var sleeves = EngineSleeveResolver.Resolve(blueprint);
        Dictionary<string, double>? scales = null;
        foreach (var sleeve in sleeves)
        {
            // Sleeves with zero or negative length produce no scale.
            if (sleeve.LengthCells <= 0) continue;
            var sep = blueprint.ByInstanceId(sleeve.SeparatorInstanceId);
            var sepDef = sep is null ? null : PartCatalog.Resolve(sep);
            // Skips separators that are unresolved, have no separator spec, or have an open
            // sleeve.
            if (sep is null || sepDef?.Separator is not { SleeveOpen: false })
                continue;
            var (_, _, widthCells, heightCells) = PartPlacement.RectCells(sepDef, sep);
            // Directions 0 and 2 run along Y, so the base is the separator's height. Directions 1
            // and 3 run along X and use its width.
            var along = sleeve.Direction is 0 or 2;
            var baseCells = along ? heightCells : widthCells;
            // A zero base is skipped so the division stays finite. Example: a sleeve 4 cells long
            // on a separator 2 cells tall gives 1 + 4 / 2 = 3. A later sleeve for the same
            // separator overwrites the earlier scale.
            if (baseCells <= 0) continue;
            (scales ??= new Dictionary<string, double>())[sleeve.SeparatorInstanceId] = 1.0 + sleeve.LengthCells / baseCells;
        }

        return scales;
    }

    /// <summary>
    /// One ring set per hollow fairing shell: the drag walls of the shell in blueprint-local
    /// coordinates. Each ring comes from the shell's outline bands (see <see cref="FairingShellWalls"/>).
    /// Cached on the blueprint.
    /// </summary>
    public static IReadOnlyList<LocalPolygon> ShellWallPolygons(GridBlueprint blueprint) => WallsCache.Get(blueprint);

    /// <summary>
    /// The joint-preview collider world: the static polygons with the shell walls substituted
    /// for each shell's own polygons.
    /// </summary>
    public static IReadOnlyList<LocalPolygon> JointSweepPolygons(GridBlueprint blueprint) => JointSweepCache.Get(blueprint);

    /// <summary>
    /// The lowest collider bottom of the blueprint, in the same frame as the silhouette extents:
    /// the minimum polygon bottom over all parts (collider-disabled parts skipped unless every
    /// part is disabled; a non-circular wheel measured by its tread circle). Snaps to the
    /// silhouette bottom when within 5 mm of it; falls back to it when there are no polygons.
    /// </summary>
    /// <param name="blueprint">The blueprint to characterize.</param>
    public static double StandingBottom(GridBlueprint blueprint) {
        // Item2 is the silhouette bottom, used both as the fallback and as the snap target.
        var fallback = GridBlueprintPhysics.SilhouetteExtents(blueprint).Item2;
        var polys = StaticPolygons(blueprint);
        var physics = GridBlueprintPhysics.Of(blueprint);
        var halfW = (physics.BboxMin.Item1 + physics.BboxMax.Item1) * 0.5;
        var halfH = (physics.BboxMin.Item2 + physics.BboxMax.Item2) * 0.5;
        // This starts true only when there are parts, so an empty blueprint never counts as
        // all-disabled.
        var allDisabled = blueprint.Parts.Count > 0;
        foreach (var p in blueprint.Parts) allDisabled &= p.ColliderDisabled;
        var minBottom = double.PositiveInfinity;
        for (var i = 0; i < polys.Count; i++) {
            var pl = polys[i];
            // A disabled part's polygons drop out unless every part is disabled.
            var disabled = blueprint.ByInstanceId(pl.PartInstanceId);
            if (!allDisabled && disabled is not null && disabled.ColliderDisabled) continue;
            var pbottom = pl.MinY;
            // A wheel's rest pieces are never flagged circular, so they are measured by the tread
            // circle too. A wheel whose strut is lost is not flagged as a wheel and keeps its own
            // polygon bottom.
            if (pl.IsWheel && !pl.IsCircularWheel && disabled is not null) {
                // A wheel with an authored collider still stands on its round tread.
                var def = PartCatalog.Resolve(disabled);
                if (def is not null) {
                    var verts = WheelCirclePolygon(disabled, def, halfW, halfH);
                    pbottom = double.PositiveInfinity;
                    for (var k = 0; k < verts.Count; k++)
                        if (verts[k].Y < pbottom) pbottom = verts[k].Y;
                }
            }
            if (pbottom < minBottom) minBottom = pbottom;
        }
        // An infinite minimum means no polygon was counted.
        if (!double.IsFinite(minBottom)) return fallback;
        // Polygons are centred on the bbox midpoint, so adding it back returns to the silhouette
        // frame. Example: a bbox spanning Y 0 to 4 gives 2, and a polygon bottom of -2 gives 0. A
        // true bottom of 0.003 against a silhouette bottom of 0 snaps to 0; a true bottom of 0.02
        // is kept.
        var trueBottom = halfH + minBottom;
        // Snap to the silhouette bottom when the collider bottom is within 5 mm of it;
        // any real gap keeps the true bottom.
        return Math.Abs(trueBottom - fallback) <= StandingBottomSlackMeters ? fallback : trueBottom;
    }

    /// <summary>
    /// The joint-sweep world: the static collider world with shell walls substituted for their
    /// owner's polygons. Cargo bays keep their static polygons.
    /// </summary>
    private static IReadOnlyList<LocalPolygon> BuildJointSweep(GridBlueprint blueprint) {
        var statics = StaticPolygons(blueprint);
        var walls = ShellWallPolygons(blueprint);
        HashSet<string>? wallOwners = null;
        for (var i = 0; i < walls.Count; i++) {
            var owner = blueprint.ByInstanceId(walls[i].PartInstanceId);
            var def = owner is null ? null : PartCatalog.Resolve(owner);
            // Cargo bays and unresolved owners never become wall owners. They keep their static
            // polygons, and their walls are left out.
            if (owner is null || def is null || CargoBays.IsCargoBayPart(owner, def)) continue;
            (wallOwners ??= new HashSet<string>()).Add(owner.InstanceId);
        }
        // With no wall owner, the cached static list itself is returned and shared with the static
        // cache.
        if (wallOwners is null) return statics;
        var result = new List<LocalPolygon>(statics.Count + walls.Count);
        // A wall owner loses every static polygon, rest pieces included. The remaining statics
        // come first and the walls after them.
        for (var i = 0; i < statics.Count; i++)
            if (!wallOwners.Contains(statics[i].PartInstanceId)) result.Add(statics[i]);
        for (var i = 0; i < walls.Count; i++)
            if (wallOwners.Contains(walls[i].PartInstanceId)) result.Add(walls[i]);
        return result;
    }

    /// <summary>
    /// Whether the part is a hollow-shell fairing covered by this module.
    /// Single predicate for the part category.
    /// </summary>
    public static bool IsHollowShell(PartDef def) => def.Category == PartCategory.Fairing;

    /// <summary>Blueprint-local drag-wall rings for every hollow shell (cached per blueprint).</summary>
    private static IReadOnlyList<LocalPolygon> BuildShellWalls(GridBlueprint blueprint) {
        if (blueprint.Parts.Count == 0) return Array.Empty<LocalPolygon>();
        List<LocalPolygon>? walls = null;
        (double Item1, double Item2) midpoint = default;
        IReadOnlyDictionary<string, TankTaper>? fairingTapers = null;
        foreach (var part in blueprint.Parts) {
            var def = PartCatalog.Resolve(part);
            if (def is null || !IsHollowShell(def)) continue;
            // Physics and fairing tapers are resolved once, when the first shell is met. A
            // blueprint without fairings never resolves them.
            if (fairingTapers is null) {
                var physics = GridBlueprintPhysics.Of(blueprint);
                midpoint = ((physics.BboxMin.Item1 + physics.BboxMax.Item1) * 0.5, (physics.BboxMin.Item2 + physics.BboxMax.Item2) * 0.5);
                fairingTapers = FairingVisualTaperResolver.Resolve(blueprint);
            }
            var (width, height) = PartOrientation.EffectiveMetres(def, part);
            // Each band becomes a separate counter-clockwise polygon owned by the shell part.
            foreach (var local in FairingShellWalls.Bands(FairingLocalOutlines(part, def, fairingTapers, width, height), width, height, FairingHalves.IsHalf(def))) {
                (walls ??= new List<LocalPolygon>()).Add(new LocalPolygon(
                    part.InstanceId,
                    NormalizeCounterClockwise(EffectiveLocalToBlueprint(part, def, local, midpoint.Item1, midpoint.Item2))));
            }
        }
        return walls ?? (IReadOnlyList<LocalPolygon>)Array.Empty<LocalPolygon>();
    }

    /// <summary>The polygon outline(s) a fairing shell is built from: its authored collider
    /// polygons (scaled from the definition size to the rendered size), else its tapered
    /// rectangle footprint. Each polygon becomes a wall ring on its own.</summary>
    private static IReadOnlyList<IReadOnlyList<Vec2D>> FairingLocalOutlines(
        GridPart part, PartDef def, IReadOnlyDictionary<string, TankTaper> fairingTapers, double width, double height) {
        var outlines = new List<IReadOnlyList<Vec2D>>();
        var collider = def.Collider;
        if (collider is not null && collider.HasGeometry) {
            // Authored points are in definition size, and scaling them to the rendered size keeps
            // them on the shell. A zero definition size keeps a scale of 1. Example: definition
            // width 1 rendered at 1.5 gives sx 1.5.
            var sx = def.Width > 0 ? width / def.Width : 1;
            var sy = def.Height > 0 ? height / def.Height : 1;
            foreach (var poly in collider.Polygons) {
                if (poly.Points.Count < 3) continue;
                var scaled = new Vec2D[poly.Points.Count];
                for (var i = 0; i < scaled.Length; i++) scaled[i] = new Vec2D(poly.Points[i].X * sx, poly.Points[i].Y * sy);
                outlines.Add(scaled);
            }
            // When every authored polygon has fewer than three points, the tapered rectangle is
            // used instead.
            if (outlines.Count > 0) return outlines;
        }
        var halfW = width * 0.5;
        var halfH = height * 0.5;
        var taper = fairingTapers.TryGetValue(part.InstanceId, out var t) ? t : null;
        // Insets pull each corner toward the centre line. Order is counter-clockwise from
        // bottom-left. Example: width 2 with a bottom-left inset of 0.3 puts that corner at x =
        // -0.7.
        outlines.Add(new Vec2D[] {
            new(-halfW + (taper?.BottomLeftInset ?? 0.0), -halfH),
            new( halfW - (taper?.BottomRightInset ?? 0.0), -halfH),
            new( halfW - (taper?.TopRightInset ?? 0.0),     halfH),
            new(-halfW + (taper?.TopLeftInset ?? 0.0),      halfH),
        });
        return outlines;
    }

    /// <summary>A part-local outline mapped to blueprint-LOCAL metres (centred on the bbox midpoint):
    /// warp when the part is warped, then the part's orientation transform.</summary>
    private static IReadOnlyList<Vec2D> EffectiveLocalToBlueprint(
        GridPart part, PartDef def, IReadOnlyList<Vec2D> local, double bboxMidX, double bboxMidY) {
        var (w, h) = PartOrientation.EffectiveMetres(def, part);
        // An odd quarter turn swaps the footprint, so the centre sits half the swapped size from
        // the origin. Example: origin (1.0, 2.0), size 0.4 by 0.8 and rotation 1 give a centre of
        // (1.4, 2.2) before the midpoint is subtracted.
        var rotated = (part.Rotation & 1) == 1;
        var effW = rotated ? h : w;
        var effH = rotated ? w : h;
        var originX = part.OriginXMetres + effW * 0.5 - bboxMidX;
        var originY = part.OriginYMetres + effH * 0.5 - bboxMidY;
        var verts = new Vec2D[local.Count];
        for (var i = 0; i < local.Count; i++) {
            var px = local[i].X;
            var py = local[i].Y;
            if (part.Warped) {
                var q = PartWarp.MapLocal(def, part, px, py);
                px = q.X;
                py = q.Y;
            }
            var r = TransformLocalPoint(px, py, part.Rotation, part.Mirrored);
            verts[i] = new Vec2D(r.X + originX, r.Y + originY);
        }
        return verts;
    }

    private static IReadOnlyList<LocalPolygon> BuildStatic(GridBlueprint blueprint, IPartSilhouetteOverrides? overrides)
    {
        if (blueprint.Parts.Count == 0)
            return Array.Empty<LocalPolygon>();

        var physics = GridBlueprintPhysics.Of(blueprint);
        var halfW = (physics.BboxMin.Item1 + physics.BboxMax.Item1) * 0.5;
        var halfH = (physics.BboxMin.Item2 + physics.BboxMax.Item2) * 0.5;
        var tankTapers = TankTaperResolver.Resolve(blueprint);
        var fairingTapers = FairingVisualTaperResolver.Resolve(blueprint);
        var polygons = new List<LocalPolygon>();

        foreach (var part in blueprint.Parts)
        {
            var def = PartCatalog.Resolve(part);
            // A part whose definition does not resolve gets no polygons at all.
            if (def is null)
                continue;

            var own = CollisionPolygonsForPart(
                part, def, tankTapers, fairingTapers,
                halfW, halfH, overrides, out var ownCount);
            for (var vi = 0; vi < own.Count; vi++)
            {
                var verts = own[vi];
                // Polygons under three points are dropped, but vi still counts them. This keeps vi
                // aligned with ownCount, which was taken over the same list.
                if (verts.Count < 3)
                    continue;

                // Only the part's own leading polygons can be the round tread; the deployable's
                // rest hull follows them.
                polygons.Add(new LocalPolygon(
                    part.InstanceId,
                    verts,
                    isWheel: def.Category == PartCategory.Wheel && !part.WheelStrutLost,
                    isCircularWheel: vi < ownCount && def.Category == PartCategory.Wheel && !part.WheelStrutLost && def.Collider is not { HasGeometry: true },
                    isRestPiece: vi >= ownCount));
            }
        }

        return polygons;
    }

    /// <summary>One part's body polygons: its own collider polygons (tank taper, fairing
    /// taper, wheel circle, hitbox, rectangle - <see cref="GridAlignedPolygonsForPart"/>),
    /// followed by a deployable's rest collider polygons, all rigid-rotated about the part's
    /// own centre when its free angle is nonzero.</summary>
    /// <param name="ownCount">How many leading polygons are the part's own; the deployable's rest hull appends after them.</param>
    private static IReadOnlyList<IReadOnlyList<Vec2D>> CollisionPolygonsForPart(
        GridPart part,
        PartDef def,
        IReadOnlyDictionary<string, TankTaper> tankTapers,
        IReadOnlyDictionary<string, TankTaper> fairingTapers,
        double bboxMidX,
        double bboxMidY,
        IPartSilhouetteOverrides? overrides,
        out int ownCount)
    {
        var local = GridAlignedPolygonsForPart(part, def, tankTapers, fairingTapers, bboxMidX, bboxMidY, overrides);
        ownCount = local.Count;
        if (def.Deploy is { } deployable && DeployableGeometry.RestSolidCollider(deployable) is { } rest)
            foreach (var poly in rest.Polygons)
                if (poly.Points.Count >= 3)
                    local.Add(NormalizeCounterClockwise(TransformPartLocalPolygon(part, def, poly.Points, bboxMidX, bboxMidY)));
        // An angle of exactly zero returns the list as built. Any other angle rotates the rest
        // pieces together with the part.
        if (part.FreeAngleDeg == 0) return local;
        // Rotate about THIS part's own centre by -(freeAngleDeg·π/180) radians.
        var (w, h) = PartOrientation.EffectiveMetres(def, part);
        var quarter = (part.Rotation & 1) == 1;
        var effW = quarter ? h : w;
        var effH = quarter ? w : h;
        var originX = part.OriginXMetres + effW * 0.5 - bboxMidX;
        var originY = part.OriginYMetres + effH * 0.5 - bboxMidY;
        var angle = part.FreeAngleDeg * Math.PI / 180;
        var cos = Math.Cos(angle);
        var sin = Math.Sin(angle);
        var rotated = new List<IReadOnlyList<Vec2D>>(local.Count);
        foreach (var poly in local)
        {
            var world = new Vec2D[poly.Count];
            for (var i = 0; i < world.Length; i++)
            {
                var dx = poly[i].X - originX;
                var dy = poly[i].Y - originY;
                // A positive angle turns clockwise in Y-up. At 90° an offset of (1, 0) lands at
                // (0, -1), matching quarter turn 1 of TransformLocalPoint. Rotation keeps the
                // winding, so no re-normalization is needed.
                world[i] = new Vec2D(
                    originX + dx * cos + dy * sin,
                    originY - dx * sin + dy * cos);
            }

            rotated.Add(world);
        }

        return rotated;
    }

    /// <summary>A part's body polygons without its free angle: its collider hitbox, tank or
    /// fairing taper outline, wheel circle, silhouette override or rectangle, mapped from
    /// part-local to blueprint-local with the orientation transform and bbox centring.</summary>
    private static List<IReadOnlyList<Vec2D>> GridAlignedPolygonsForPart(
        GridPart part,
        PartDef def,
        IReadOnlyDictionary<string, TankTaper> tankTapers,
        IReadOnlyDictionary<string, TankTaper> fairingTapers,
        double bboxMidX,
        double bboxMidY,
        IPartSilhouetteOverrides? overrides = null)
    {
        // Priority is authored hitbox, fuel taper, fairing taper, wheel circle, silhouette
        // override, then rectangle. The first source with geometry wins, so an override never
        // reaches a wheel or a part with a hitbox or taper.
        var result = new List<IReadOnlyList<Vec2D>>();
        var collider = def.Collider;
        if (collider is not null && collider.HasGeometry)
        {
            foreach (var poly in collider.Polygons)
                if (poly.Points.Count >= 3)
                    result.Add(NormalizeCounterClockwise(
                        TransformPartLocalPolygon(part, def, poly.Points, bboxMidX, bboxMidY)));
            // Falls through when every authored polygon has fewer than three points.
            if (result.Count > 0) return result;
        }

        if (def.Category == PartCategory.Fuel && tankTapers.TryGetValue(part.InstanceId, out var taper))
        {
            // Taper vertices are already in the blueprint frame, so only the midpoint is
            // subtracted. Warp and orientation are not applied again.
            result.Add(NormalizeCounterClockwise(OffsetBlueprintVertices(taper.VerticesWorld, bboxMidX, bboxMidY)));
            return result;
        }

        if (def.Category == PartCategory.Fairing && fairingTapers.TryGetValue(part.InstanceId, out var fairingTaper))
        {
            result.Add(NormalizeCounterClockwise(OffsetBlueprintVertices(fairingTaper.VerticesWorld, bboxMidX, bboxMidY)));
            return result;
        }

        // A wheel's round tread is a real circle, not a rectangle, so the body has no
        // square collider corners hanging off the tyre.
        if (def.Category == PartCategory.Wheel)
        {
            result.Add(WheelCirclePolygon(part, def, bboxMidX, bboxMidY));
            return result;
        }

        // Per-part silhouette override replaces the rectangle collider.
        var overrideVertices = overrides?.TryGet(def);
        if (overrideVertices is not null && overrideVertices.Count >= 3)
        {
            result.Add(NormalizeCounterClockwise(TransformPartLocalPolygon(part, def, overrideVertices, bboxMidX, bboxMidY)));
            return result;
        }

        result.Add(RectangleColliderPolygon(part, def, bboxMidX, bboxMidY));
        return result;
    }

    /// <summary>Part-local vertices (centre at origin, local metres) mapped by the effective
    /// orientation transform + centred on the blueprint's grid-AABB midpoint.</summary>
    private static IReadOnlyList<Vec2D> TransformPartLocalPolygon(
        GridPart part,
        PartDef def,
        IReadOnlyList<Vec2D> localVerts,
        double bboxMidX,
        double bboxMidY)
    {
        var (w, h) = PartOrientation.EffectiveMetres(def, part);
        var rotated = (part.Rotation & 1) == 1;
        var effW = rotated ? h : w;
        var effH = rotated ? w : h;
        var originX = part.OriginXMetres + effW * 0.5 - bboxMidX;
        var originY = part.OriginYMetres + effH * 0.5 - bboxMidY;

        var result = new Vec2D[localVerts.Count];
        for (var i = 0; i < localVerts.Count; i++)
        {
            // Per-vertex warp before the orientation turn.
            var src = PartWarp.PlacedLocal(def, part, localVerts[i]);
            var p = TransformLocalPoint(src.X, src.Y, part.Rotation, part.Mirrored);
            result[i] = new Vec2D(p.X + originX, p.Y + originY);
        }

        return result;
    }

    private static IReadOnlyList<Vec2D> OffsetBlueprintVertices(
        IReadOnlyList<Vec2D> vertices,
        double bboxMidX,
        double bboxMidY)
    {
        var result = new Vec2D[vertices.Count];
        for (var i = 0; i < vertices.Count; i++)
            result[i] = new Vec2D(vertices[i].X - bboxMidX, vertices[i].Y - bboxMidY);

        return result;
    }

    // Axis-aligned footprint in the part's own pose: the part's bounding rectangle transformed by
    // its orientation (rotation, then mirror) and centred on the rocket's grid AABB, wound CCW.
    private static IReadOnlyList<Vec2D> RectangleColliderPolygon(
        GridPart part,
        PartDef def,
        double bboxMidX,
        double bboxMidY)
        => NormalizeCounterClockwise(TransformPartLocalPolygon(part, def, PartLocalBox(def), bboxMidX, bboxMidY));

    private static IReadOnlyList<Vec2D> PartLocalBox(PartDef def)
    {
        // The plain part bounding box, centred on the origin.
        var halfW = def.Width * 0.5;
        var halfH = def.Height * 0.5;
        return new Vec2D[]
        {
            new(-halfW, -halfH),
            new(halfW, -halfH),
            new(halfW, halfH),
            new(-halfW, halfH),
        };
    }

    /// <summary>Wheel treads are round: a 24-segment circle of the part's scaled wheel radius
    /// (never below half the free-placement size floor), centred one radius above the bottom of
    /// the part's box so the tyre bottom is flush with it, transformed by the part's orientation
    /// (rotation then mirror) and centred on the rocket's grid-aligned AABB.</summary>
    private static IReadOnlyList<Vec2D> WheelCirclePolygon(
        GridPart part,
        PartDef def,
        double bboxMidX,
        double bboxMidY)
    {
        // Example: a wheel radius of 0.25 at a Y scale of 1.2 gives 0.3, unless half the size
        // floor is larger. The Y scale is used whatever the rotation.
        var sy = PartOrientation.ScaleFactors(def, part).Item2;
        // Scale with the wheel, but never below the free-placement size floor.
        var radius = Math.Max(def.WheelRadius * sy, GridPart.FreeSizeFloorMetres(part.Precise) * 0.5);
        var (pw, ph) = PartOrientation.EffectiveMetres(def, part);
        var halfH = ph * 0.5;
        var rotated = (part.Rotation & 1) == 1;
        var effW = rotated ? ph : pw;
        var effH = rotated ? pw : ph;
        var originX = part.OriginXMetres + effW * 0.5 - bboxMidX;
        var originY = part.OriginYMetres + effH * 0.5 - bboxMidY;
        // Centre one radius above the box bottom in local Y-up, so the tyre bottom
        // sits at the box bottom.
        var c = TransformLocalPoint(0, -(halfH - radius), part.Rotation, part.Mirrored);
        // Example: a box height of 1.0 with radius 0.3 puts the centre at local y = -0.2, so the
        // tread's lowest point is -0.5, the box bottom.
        var cx = originX + c.X;
        var cy = originY + c.Y;
        var verts = new Vec2D[WheelCircleSegments];
        for (var i = 0; i < WheelCircleSegments; i++)
        {
            // Vertices are laid out after the transform with increasing angle. The circle is
            // therefore counter-clockwise and unaffected by mirroring, and needs no winding fix.
            var angle = 2 * Math.PI * i / WheelCircleSegments;
            verts[i] = new Vec2D(cx + Math.Cos(angle) * radius, cy + Math.Sin(angle) * radius);
        }

        return verts;
    }

    private static IReadOnlyList<Vec2D> NormalizeCounterClockwise(IReadOnlyList<Vec2D> verts)
    {
        if (verts.Count < 3)
            return verts;

        // Zero area is kept as given. Only a negative area is reversed; otherwise the same
        // instance is returned.
        if (SignedArea(verts) >= 0)
            return verts;

        var reversed = new Vec2D[verts.Count];
        for (var i = 0; i < verts.Count; i++)
            reversed[i] = verts[verts.Count - 1 - i];

        return reversed;
    }

    private static double SignedArea(IReadOnlyList<Vec2D> verts)
    {
        var area = 0.0;
        for (var i = 0; i < verts.Count; i++)
        {
            var a = verts[i];
            var b = verts[(i + 1) % verts.Count];
            // Shoelace term: a counter-clockwise polygon in Y-up gives a positive area. For
            // example, the unit square gives 1.
            area += a.X * b.Y - b.X * a.Y;
        }

        return area * 0.5;
    }

    /// <summary>Apply an optional horizontal <paramref name="mirrored"/> flip, then a quarter-turn
    /// <paramref name="rotation"/>, to a part-local point in Y-up units: rotation matrices
    /// R(0)=I, R(1)=(x,y)->(y,-x), R(2)=(x,y)->(-x,-y), R(3)=(x,y)->(-y,x); mirror negates X first.</summary>
    private static Vec2D TransformLocalPoint(double x, double y, int rotation, bool mirrored)
    {
        // Mirroring reverses a polygon's winding, so polygon builders normalize after this
        // transform.
        if (mirrored)
            x = -x;

        // Masking with 3 keeps any integer on a quarter turn; for example 4 acts as 0 and -1 acts
        // as 3. Case 1 is a clockwise quarter turn in Y-up: (1, 0) goes to (0, -1).
        return (rotation & 3) switch
        {
            1 => new Vec2D(y, -x),
            2 => new Vec2D(-x, -y),
            3 => new Vec2D(-y, x),
            _ => new Vec2D(x, y),
        };
    }

    /// <summary>Centroid of a simple (possibly concave) polygon's area. Degenerate (zero signed
    /// area → collinear/duplicate points) falls back to the vertex-bounds centre.</summary>
    private static Vec2D PolygonCentroid(IReadOnlyList<Vec2D> verts)
    {
        var signedArea = 0.0;
        var cx = 0.0;
        var cy = 0.0;
        for (var i = 0; i < verts.Count; i++)
        {
            var a = verts[i];
            var b = verts[(i + 1) % verts.Count];
            var cross = a.X * b.Y - b.X * a.Y;
            signedArea += cross;
            cx += (a.X + b.X) * cross;
            cy += (a.Y + b.Y) * cross;
        }

        // The sum is twice the signed area, so the threshold applies to 2A, and dividing by 3
        // times the sum equals dividing by 6A. Example: the square from 0 to 2 sums to 8 and has
        // its centroid at (1, 1).
        if (Math.Abs(signedArea) < 1e-12)
        {
            // Degenerate (collinear / coincident) - bounds centre keeps the result finite.
            var minX = double.PositiveInfinity;
            var maxX = double.NegativeInfinity;
            var minY = double.PositiveInfinity;
            var maxY = double.NegativeInfinity;
            foreach (var v in verts)
            {
                minX = Math.Min(minX, v.X);
                maxX = Math.Max(maxX, v.X);
                minY = Math.Min(minY, v.Y);
                maxY = Math.Max(maxY, v.Y);
            }

            return new Vec2D((minX + maxX) * 0.5, (minY + maxY) * 0.5);
        }

        return new Vec2D(cx / (3 * signedArea), cy / (3 * signedArea));
    }

    /// <summary>
    /// The static cache without overrides; the aero and joint-sweep caches build on it.
    /// </summary>
    private static readonly BlueprintMemo<IReadOnlyList<LocalPolygon>> Cache = new(static bp => BuildStatic(bp, null));

    /// <summary>Last override-aware static snapshot: rebuilt only when the silhouette map or its
    /// version changes.</summary>
    private static readonly BlueprintMemo<OverrideResult> OverrideCache = new();
    private sealed record OverrideResult(IPartSilhouetteOverrides? Overrides, int Version, IReadOnlyList<LocalPolygon> Polygons);

    /// <summary>The cached shell wall polygons (<see cref="ShellWallPolygons"/>).</summary>
    private static readonly BlueprintMemo<IReadOnlyList<LocalPolygon>> WallsCache = new(BuildShellWalls);

    /// <summary>The cached joint-preview collider world (<see cref="JointSweepPolygons"/>).</summary>
    private static readonly BlueprintMemo<IReadOnlyList<LocalPolygon>> JointSweepCache = new(BuildJointSweep);

    /// <summary>The cached aero body without silhouette overrides.</summary>
    private static readonly BlueprintMemo<IReadOnlyList<LocalPolygon>> AeroCache = new(bp => BuildAero(bp, Cache.Get(bp)));

    /// <summary>Last aero snapshot for the override-aware overload, keyed on the silhouette map
    /// and its version.</summary>
    private static readonly BlueprintMemo<OverrideResult> AeroOverrideCache = new();

    /// <summary>The cached cover scales per separator (<see cref="TryCoverScale"/>).</summary>
    private static readonly BlueprintMemo<Dictionary<string, double>?> CoverScaleCache = new(BuildCoverScales);

    /// <summary>
    /// Merge the cover outlines into a pre-built static polygon list: for every separator with a
    /// closed sleeve, all of that separator's polygons are replaced by one convex hull of those
    /// polygons together with its cover outline. All other parts are passed through unchanged.
    /// </summary>
    private static IReadOnlyList<LocalPolygon> BuildAero(GridBlueprint blueprint, IReadOnlyList<LocalPolygon> statics)
    {
        var sleeves = EngineSleeveResolver.Resolve(blueprint);
        // With nothing to cover, the input list itself is returned.
        if (sleeves.Count == 0)
            return statics;

        (double X, double Y) covMidpoint = default;
        var covMidpointLoaded = false;
        Dictionary<string, Vec2D[]>? coverPolys = null;
        // A later sleeve for the same separator replaces an earlier cover outline.
        foreach (var sleeve in sleeves)
        {
            if (sleeve.LengthCells <= 0) continue;
            var sep = blueprint.ByInstanceId(sleeve.SeparatorInstanceId);
            if (sep is null || PartCatalog.Resolve(sep)?.Separator is not { SleeveOpen: false })
                continue;
            // The midpoint is computed once, and only when the first closed sleeve is found.
            if (!covMidpointLoaded)
            {
                var physics = GridBlueprintPhysics.Of(blueprint);
                covMidpoint = ((physics.BboxMin.Item1 + physics.BboxMax.Item1) * 0.5, (physics.BboxMin.Item2 + physics.BboxMax.Item2) * 0.5);
                covMidpointLoaded = true;
            }
            (coverPolys ??= new Dictionary<string, Vec2D[]>())[sleeve.SeparatorInstanceId] = CoverOutline(sleeve, covMidpoint.X, covMidpoint.Y);
        }
        if (coverPolys is null)
            return statics;

        var result = new List<LocalPolygon>(statics.Count);
        var covered = new List<Vec2D>();
        HashSet<string>? emittedCover = null;
        for (var i = 0; i < statics.Count; i++)
        {
            var poly = statics[i];
            if (!coverPolys.TryGetValue(poly.PartInstanceId, out var cover))
            {
                result.Add(poly);
                continue;
            }

            // Only a covered separator's first polygon emits anything. The loop below gathers
            // every later polygon of the same part, so those are dropped here, and the hull takes
            // the first polygon's slot in the output order.
            if (!(emittedCover ??= new HashSet<string>()).Add(poly.PartInstanceId))
                continue;

            // The cover outline plus every polygon of the same separator.
            covered.Clear();
            covered.AddRange(cover);
            for (var j = i; j < statics.Count; j++)
            {
                if (statics[j].PartInstanceId != poly.PartInstanceId)
                    continue;
                covered.AddRange(statics[j].Vertices);
            }

            // The hull takes the winding of this separator's first polygon. Statics are built
            // counter-clockwise, so a clockwise hull only follows from a first polygon with
            // negative area.
            var hull = ConvexHull(covered, clockwise: SignedArea(poly.Vertices) < 0);
            // With fewer than three hull points the separator gives no aero polygon at all. The
            // hull polygon carries no wheel or rest-piece flags.
            if (hull.Length >= 3)
                result.Add(new LocalPolygon(poly.PartInstanceId, hull));
        }

        return result;
    }

    /// <summary>
    /// The sleeve's cover outline: a quad from the cut seam (cross range <c>Cross0..Cross1</c>
    /// at <c>Edge</c>) to the tip (cross range <c>TopCross0..TopCross1</c>, <c>LengthCells</c>
    /// further out), widened by a small skin, mapped from grid cells to blueprint metres about
    /// <paramref name="midX"/>,<paramref name="midY"/>.
    /// </summary>
    private static Vec2D[] CoverOutline(EngineSleeveResolver.Sleeve sleeve, double midX, double midY)
    {
        const double cell = 0.2;   // metres per grid cell
        // Directions 0 and 1 grow toward higher cell indices; directions 2 and 3 grow toward lower
        // ones.
        var outward = sleeve.Direction is 0 or 1 ? 1.0 : -1.0;
        var tipEdge = sleeve.Edge + outward * sleeve.LengthCells;
        var along = sleeve.Direction is 0 or 2;
        Vec2D At(double cross, double edge)
        {
            return along
                ? new Vec2D(cross * cell - midX, edge * cell - midY)
                : new Vec2D(edge * cell - midX, cross * cell - midY);
        }

        // The skin widens both cross sides and pushes the tip outward, while the seam edge stays
        // where it is. Example: 0.005 m is 0.025 cells, so an edge at 10 with length 3 outward
        // puts the tip at 13.025 cells, 2.605 m before the midpoint.
        var skinCells = CoverSkinMetres / cell;
        tipEdge += outward * skinCells;
        // The winding of this quad depends on direction. The hull in BuildAero reorders it.
        return new[] {
            At(sleeve.Cross0 - skinCells, sleeve.Edge),
            At(sleeve.Cross1 + skinCells, sleeve.Edge),
            At(sleeve.TopCross1 + skinCells, tipEdge),
            At(sleeve.TopCross0 - skinCells, tipEdge),
        };
    }

    /// <summary>
    /// Convex hull (monotone chain), reversed when <paramref name="clockwise"/> is set. Sorts
    /// <paramref name="points"/> in place. Collinear/duplicate input can yield fewer than three
    /// points - callers must tolerate.
    /// </summary>
    private static Vec2D[] ConvexHull(List<Vec2D> points, bool clockwise)
    {
        if (points.Count == 0) return Array.Empty<Vec2D>();
        // This sorts the caller's list in place, so its order is lost after the call.
        points.Sort(static (a, b) => a.X != b.X ? a.X.CompareTo(b.X) : a.Y.CompareTo(b.Y));
        static double Cross(Vec2D o, Vec2D a, Vec2D b) => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
        var hull = new List<Vec2D>(points.Count + 1);
        for (var pass = 0; pass < 2; pass++)
        {
            var start = hull.Count;
            for (var idx = 0; idx < points.Count; idx++)
            {
                var p = pass == 0 ? points[idx] : points[points.Count - 1 - idx];
                // Collinear points and right turns are popped, so each pass keeps only strict left
                // turns and the hull has no collinear vertices.
                while (hull.Count - start >= 2 && Cross(hull[^2], hull[^1], p) <= 1e-12)
                    hull.RemoveAt(hull.Count - 1);
                hull.Add(p);
            }

            // Each pass ends on the point the next pass starts from, so dropping it avoids a
            // duplicate vertex. A single input point is dropped by both passes and gives an empty
            // hull.
            hull.RemoveAt(hull.Count - 1);
        }

        if (clockwise) hull.Reverse();
        return hull.ToArray();
    }
}
