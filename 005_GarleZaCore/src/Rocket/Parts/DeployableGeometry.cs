using System.Runtime.CompilerServices;
using Clipper2Lib;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Rocket.Parts;

/// <summary>
/// Resolves a <see cref="DeployableSpec"/> into world-space piece quads — the
/// shared geometry for rendering and colliders. Stateless and deterministic:
/// the same spec and fraction always give the same geometry.
///
/// <para>
/// Each authored corner point is scaled and rotated about the piece
/// <c>pivot</c>, then translated. An attached piece is then moved onto its
/// parent's attach anchor (walking <c>AttachTo</c> ids, arbitrary depth). With
/// <c>InheritRotation</c>, it is also rotated about that anchor by the parent's
/// world rotation. The piece's own <c>Scale</c>/<c>Translate</c>/<c>RotationRad</c>
/// entries are local to it. A child inherits its ancestors' transforms only
/// through the attach link.
/// </para>
/// </summary>
public static partial class DeployableGeometry
{
    // Area floor for closed collider polygons, also used as the rect-axis-length
    // floor when mapping authored points.
    private const double MinClosedPolygonAreaSquareMetres = 1e-9;
    /// <summary>
    /// One resolved piece, in world metres. It holds the four rect corners with
    /// the piece transform applied, its origin (pivot or attach anchor), tip,
    /// center and world rotation.
    /// </summary>
    public readonly record struct ResolvedPiece(
        string Id,
        Vec2D TopLeft,
        Vec2D TopRight,
        Vec2D BottomRight,
        Vec2D BottomLeft,
        Vec2D Origin,
        Vec2D Tip,
        Vec2D Center,
        double WorldRotation,
        /// <summary>A mirroredArt twin: draws the mirrored asset.</summary>
        bool MirroredArt = false,
        /// <summary>Action opacity (1 = opaque).</summary>
        double Opacity = 1.0,
        /// <summary>Action UV scroll for a tiling surface.</summary>
        double ScrollU = 0,
        double ScrollV = 0);

    // The resolved list per spec is memoised for stowed, deployed and the last
    // fraction. The cache dies with the spec (ConditionalWeakTable).
    private static readonly ConditionalWeakTable<DeployableSpec, Memo> Cache = new();

    // The stowed-rest collider, memoised per spec.
    private static readonly ConditionalWeakTable<DeployableSpec, RestSolid> RestSolidCache = new();

    /// <summary>
    /// Shared by Resolve, EffectivePieces and EffectiveCollision. Resolved lists are indexed like
    /// Expanded, which ClosedCollider relies on.
    /// </summary>
    private sealed class Memo
    {
        public IReadOnlyList<ResolvedPiece>? Stowed, Deployed, Last;
        public IReadOnlyList<DeployablePieceSpec>? Expanded;
        public IReadOnlyList<DeployableCollisionSpec>? ExpandedCollision;
        /// <summary>
        /// NaN so that no fraction matches before the first mid-fraction resolve.
        /// </summary>
        public double LastT = double.NaN;
    }

    /// <summary>
    /// The resolved piece list at fraction <paramref name="t"/>. It is memoised
    /// per spec for the stowed state, the deployed state and the last fraction.
    /// </summary>
    public static IReadOnlyList<ResolvedPiece> Resolve(DeployableSpec spec, double t)
    {
        if (EffectivePieces(spec).Count == 0)
            return Array.Empty<ResolvedPiece>();
        var memo = Cache.GetValue(spec, _ => new Memo());
        // Exact 0 and 1 have their own slots, so alternating between an end state and one mid
        // fraction evicts nothing. -0.0 equals 0.0 and shares the stowed slot.
        if (t == 0.0 && memo.Stowed is { } s) return s;
        if (t == 1.0 && memo.Deployed is { } dep) return dep;
        if (t == memo.LastT && memo.Last is { } last) return last;

        // The cached list is handed to every later caller with the same spec and fraction.
        var result = ResolveUncached(spec, t);
        if (t == 0.0) memo.Stowed = result;
        else if (t == 1.0) memo.Deployed = result;
        else { memo.LastT = t; memo.Last = result; }
        return result;
    }

    private static IReadOnlyList<ResolvedPiece> ResolveUncached(DeployableSpec spec, double t)
    {
        // A fresh workspace is needed because the memo keeps the returned array. A reused
        // workspace would overwrite a cached list.
        return ResolveReusable(spec, t, new Workspace());
    }

    // ----------------------------------------------------------------
    // Mirrored twins.
    // ----------------------------------------------------------------

    /// <summary>
    /// The pieces with mirrored twins expanded. The list is memoised per spec,
    /// so every resolve sees the same list.
    /// </summary>
    public static IReadOnlyList<DeployablePieceSpec> EffectivePieces(DeployableSpec spec)
    {
        var memo = Cache.GetValue(spec, _ => new Memo());
        // With no MirrorX piece this is the spec's own Pieces list.
        return memo.Expanded ??= ExpandMirrors(spec.Pieces);
    }

    /// <summary>
    /// The collision entries with mirrored twins expanded; memoised per spec.
    /// </summary>
    public static IReadOnlyList<DeployableCollisionSpec> EffectiveCollision(DeployableSpec spec)
    {
        var memo = Cache.GetValue(spec, _ => new Memo());
        return memo.ExpandedCollision ??= ExpandCollisionMirrors(spec);
    }

    /// <summary>
    /// Each mirrorX piece keeps its authored identity and gains an implicit twin.
    /// The twin id derives from the authored id as <c>{id}_m</c>. A numeric suffix
    /// is added, deterministically, when that id is already taken.
    /// </summary>
    private static Dictionary<string, string> BuildTwinIdMap(
        IReadOnlyList<DeployablePieceSpec> pieces)
    {
        var ids = new HashSet<string>();
        foreach (var piece in pieces)
            ids.Add(piece.Id);
        var twinOf = new Dictionary<string, string>();
        // Seeded with every authored id, so a twin never takes an authored id. Example: with "a_m"
        // authored, the twin of "a" becomes "a_m2", then "a_m3".
        var used = new HashSet<string>(ids);
        // List order decides the suffixes. Piece and collision expansion both call this on
        // spec.Pieces, so their twin ids agree.
        foreach (var piece in pieces)
        {
            if (!piece.MirrorX)
            {
                continue;
            }
            string twinId = piece.Id + "_m";
            int i = 2;
            while (used.Contains(twinId))
            {
                twinId = $"{piece.Id}_m" + i++;
            }
            used.Add(twinId);
            twinOf[piece.Id] = twinId;
        }
        return twinOf;
    }

    private static IReadOnlyList<DeployablePieceSpec> ExpandMirrors(IReadOnlyList<DeployablePieceSpec> pieces)
    {
        bool any = false;
        for (int i = 0; i < pieces.Count; i++)
            if (pieces[i].MirrorX) { any = true; break; }
        if (!any)
        {
            return pieces;
        }
        var twinOf = BuildTwinIdMap(pieces);
        // Each twin goes directly after its source, so authored pieces keep their relative order
        // but their indices shift.
        var output = new List<DeployablePieceSpec>(pieces.Count * 2);
        for (int i = 0; i < pieces.Count; i++)
        {
            output.Add(pieces[i]);
            if (pieces[i].MirrorX)
            {
                output.Add(MirrorPiece(pieces[i], twinOf));
            }
        }
        return output;
    }

    private static DeployablePieceSpec MirrorPiece(
        DeployablePieceSpec p,
        Dictionary<string, string> twinIds)
    {
        var rect = p.Rect;
        // Mirrors about x = 0. Example: X=1, W=2 spans 1..3; the twin gets X=-3, spanning -3..-1.
        var mirroredRect = new PartLocalRect(-(rect.X + rect.W), rect.Y, rect.W, rect.H);

        Vec2D? mirroredPivot = p.Pivot is { } pv ? new Vec2D(-pv.X, pv.Y) : null;

        // Mirroring reverses the sense of rotation, so angles and mid keys are negated while key
        // positions stay.
        DeployableLerpScalar? mirroredRotation = p.RotationRad is { } r
            ? new DeployableLerpScalar(-r.Stowed, -r.Deployed)
                {
                    Mids = MirrorScalarKeys(r.Mids)
                }
            : null;
        // Translate is x-mirrored too, so the twin moves the mirrored way.
        DeployableLerpVec2? mirroredTranslate = p.Translate is { } tr
            ? new DeployableLerpVec2(new Vec2D(-tr.Stowed.X, tr.Stowed.Y),
                new Vec2D(-tr.Deployed.X, tr.Deployed.Y))
                {
                    Mids = MirrorVecKeysX(tr.Mids)
                }
            : null;

        // The twin hangs from its parent's twin when the parent is mirrored, otherwise from the
        // same parent.
        string? mirroredAttachTo = p.AttachTo;
        if (mirroredAttachTo != null && twinIds.TryGetValue(mirroredAttachTo, out string? twinId))
        {
            mirroredAttachTo = twinId;
        }

        // MirrorX is false so the twin is never mirrored again; MirroredArt selects the mirrored
        // asset.
        return new DeployablePieceSpec
        {
            Id = twinIds[p.Id],
            Texture = p.Texture,
            Rect = mirroredRect,
            Pivot = mirroredPivot,
            RotationRad = mirroredRotation,
            Scale = p.Scale,
            Translate = mirroredTranslate,
            AttachTo = mirroredAttachTo,
            AttachAt = p.AttachAt,
            InheritRotation = p.InheritRotation,
            Easing = p.Easing,
            Delay = p.Delay,
            Duration = p.Duration,
            MirrorX = false,
            MirroredArt = true,
            Motions = p.Motions
        };
    }

    private static IReadOnlyList<DeployableScalarKey>? MirrorScalarKeys(
        IReadOnlyList<DeployableScalarKey>? mids)
    {
        if (mids == null || mids.Count == 0)
        {
            return mids;
        }
        var mirrored = new DeployableScalarKey[mids.Count];
        for (int i = 0; i < mids.Count; i++)
            mirrored[i] = new DeployableScalarKey(mids[i].At, -mids[i].Value);
        return mirrored;
    }

    private static IReadOnlyList<DeployableVec2Key>? MirrorVecKeysX(
        IReadOnlyList<DeployableVec2Key>? mids)
    {
        if (mids == null || mids.Count == 0)
        {
            return mids;
        }
        var mirrored = new DeployableVec2Key[mids.Count];
        for (int i = 0; i < mids.Count; i++)
            mirrored[i] = new DeployableVec2Key(mids[i].At, new Vec2D(-mids[i].Value.X, mids[i].Value.Y));
        return mirrored;
    }

    private static IReadOnlyList<DeployableCollisionSpec> ExpandCollisionMirrors(DeployableSpec spec)
    {
        bool any = false;
        foreach (var piece in spec.Pieces)
            if (piece.MirrorX) { any = true; break; }
        if (!any)
        {
            return spec.Collision;
        }
        var twinOf = BuildTwinIdMap(spec.Pieces);
        var output = new List<DeployableCollisionSpec>(spec.Collision.Count * 2);
        foreach (var entry in spec.Collision)
        {
            output.Add(entry);
            // Only entries of mirrored pieces gain a twin entry, with outlines x-negated to match
            // the mirrored rect.
            if (twinOf.TryGetValue(entry.Piece, out string? twin))
            {
                output.Add(new DeployableCollisionSpec
                {
                    Piece = twin,
                    Shape = entry.Shape,
                    ThicknessMetres = entry.ThicknessMetres,
                    Polygons = MirrorPolygons(entry.Polygons)
                });
            }
        }
        return output;
    }

    private static IReadOnlyList<PartColliderPolygon>? MirrorPolygons(
        IReadOnlyList<PartColliderPolygon>? polygons)
    {
        // Null stays null, so a twin entry keeps its source's fallback to the rect outline.
        if (polygons == null)
        {
            return null;
        }
        var mirrored = new List<PartColliderPolygon>(polygons.Count);
        foreach (var poly in polygons)
        {
            var points = new List<Vec2D>(poly.Points.Count);
            foreach (var p in poly.Points)
                points.Add(new Vec2D(-p.X, p.Y));
            mirrored.Add(new PartColliderPolygon { Points = points });
        }
        return mirrored;
    }

    // ----------------------------------------------------------------
    // Authored points → world positions.
    // ----------------------------------------------------------------

    /// <summary>
    /// Maps a point authored in the piece rect onto its resolved world shape.
    /// The point's normalised (u,v) in the rect is applied along the quad's top
    /// edge and left edge from its top-left corner.
    /// </summary>
    public static Vec2D MapAuthoredPoint(
        PartLocalRect rect,
        in ResolvedPiece piece,
        Vec2D point)
    {
        // Axis lengths under 1e-9 are replaced by +1e-9 to avoid division by zero. This also drops
        // the sign of a tiny negative length.
        double wValue = Math.Abs(rect.W) < MinClosedPolygonAreaSquareMetres
            ? MinClosedPolygonAreaSquareMetres
            : rect.W;
        double hValue = Math.Abs(rect.H) < MinClosedPolygonAreaSquareMetres
            ? MinClosedPolygonAreaSquareMetres
            : rect.H;

        // Example: rect X=0, W=2 and point X=1 give u=0.5, midway along the top edge. Points
        // outside the rect extrapolate.
        double u = (point.X - rect.X) / wValue;
        double v = (point.Y - rect.Y) / hValue;
        var uAxis = new Vec2D(
            piece.TopRight.X - piece.TopLeft.X,
            piece.TopRight.Y - piece.TopLeft.Y);
        var vAxis = new Vec2D(
            piece.BottomLeft.X - piece.TopLeft.X,
            piece.BottomLeft.Y - piece.TopLeft.Y);
        // Every resolve step is affine, so the quad is a parallelogram. Top and left edges
        // therefore map the point exactly.
        return new Vec2D(
            piece.TopLeft.X + uAxis.X * u + vAxis.X * v,
            piece.TopLeft.Y + uAxis.Y * u + vAxis.Y * v);
    }

    // ----------------------------------------------------------------
    // Colliders.
    // ----------------------------------------------------------------

    /// <summary>
    /// The combined closed collider at the stowed rest (fraction 0). Each
    /// <see cref="DeployableCollisionSpec"/>'s outline is resolved through its
    /// owning piece's transform and merged into one <see cref="PartColliderSpec"/>.
    /// The result is null when no polygon results.
    /// </summary>
    public static PartColliderSpec? ClosedCollider(DeployableSpec spec)
    {
        var pieces = EffectivePieces(spec);
        var collision = EffectiveCollision(spec);
        if (pieces.Count == 0 || collision.Count == 0)
            return null;

        // resolved and pieces both follow EffectivePieces order, so pieceIndex addresses both.
        var resolved = Resolve(spec, 0.0);
        var polygons = new List<PartColliderPolygon>();
        foreach (var entry in collision)
        {
            // First piece with a matching id wins.
            int pieceIndex = -1;
            for (int i = 0; i < pieces.Count; i++)
            {
                if (pieces[i].Id == entry.Piece)
                {
                    pieceIndex = i;
                    break;
                }
            }
            // Entries naming no known piece are skipped.
            if (pieceIndex < 0)
                continue;
            var rect = pieces[pieceIndex].Rect;
            if (entry.HasPolygons)
            {
                foreach (var p in entry.Polygons!)
                    AddClosedPolygon(polygons, rect, resolved[pieceIndex], p.Points);
            }
            else
            {
                // Without polygons, the piece's whole rect is the outline.
                AddClosedPolygon(polygons, rect, resolved[pieceIndex],
                    new[]
                    {
                        new Vec2D(rect.X, rect.Y),
                        new Vec2D(rect.X + rect.W, rect.Y),
                        new Vec2D(rect.X + rect.W, rect.Y + rect.H),
                        new Vec2D(rect.X, rect.Y + rect.H),
                    });
            }
        }
        return polygons.Count > 0 ? new PartColliderSpec { Polygons = polygons } : null;
    }

    private sealed class RestSolid
    {
        public PartColliderSpec? Shape;
    }

    /// <summary>
    /// <see cref="ClosedCollider"/> at the stowed rest, memoised per spec.
    /// It is null for a spec that has motion but is not a solid body, and for a
    /// spec that declares no collision.
    /// </summary>
    public static PartColliderSpec? RestSolidCollider(DeployableSpec spec)
    {
        // Returns before the cache, so a moving non-solid spec never stores an entry.
        if (spec.HasMotion && !spec.SolidBody)
            return null;
        if (spec.Collision.Count == 0)
            return null;
        // The wrapper lets a null collider be memoised too, so ClosedCollider runs once per spec.
        return RestSolidCache.GetValue(spec, s => new RestSolid { Shape = ClosedCollider(s) }).Shape;
    }

    private static void AddClosedPolygon(
        List<PartColliderPolygon> polygons,
        PartLocalRect rect,
        in ResolvedPiece piece,
        IReadOnlyList<Vec2D> authored)
    {
        // Fewer than three points cannot enclose an area.
        if (authored.Count < 3)
        {
            return;
        }
        var points = new Vec2D[authored.Count];
        double signedDoubleArea = 0.0;
        for (int i = 0; i < points.Length; i++)
        {
            var w = MapAuthoredPoint(rect, piece, authored[i]);
            // Y is flipped for collider space, which also flips the winding sign.
            points[i] = new Vec2D(w.X, -w.Y);
        }
        for (int i = 0; i < points.Length; i++)
        {
            var a = points[i];
            var b = points[(i + 1) % points.Length];
            // Shoelace sum, twice the signed area. Example: unit square (0,0),(1,0),(1,1),(0,1)
            // gives 2, so area 1.
            signedDoubleArea += a.X * b.Y - b.X * a.Y;
        }
        // Skip numerically degenerate (near-zero area) polygons.
        if (Math.Abs(signedDoubleArea) * 0.5 < MinClosedPolygonAreaSquareMetres)
        {
            return;
        }
        // Either winding is kept; the area test uses the absolute value.
        polygons.Add(new PartColliderPolygon { Points = points });
    }

    // ----------------------------------------------------------------
    // The shared render + placement math.
    // ----------------------------------------------------------------

    /// <summary>
    /// The authored tip point of a piece. It is the middle of the rect edge on
    /// the far side from the pivot, along the rect's longer axis.
    /// </summary>
    private static Vec2D TipPointAuthored(DeployablePieceSpec piece)
    {
        var rect = piece.Rect;
        var centerUpright = new Vec2D(rect.X + rect.W * 0.5, rect.Y + rect.H * 0.5);
        var pivot = piece.Pivot ?? centerUpright;
        // Square rects take this branch. Example: rect (0,0,1,4) with pivot (0.5,4): center y is
        // 2, so the tip is (0.5,0). A pivot exactly at center picks the rect.Y edge.
        if (rect.H >= rect.W)
        {
            double y = pivot.Y >= centerUpright.Y ? rect.Y : rect.Y + rect.H;
            return new Vec2D(centerUpright.X, y);
        }

        double x = pivot.X >= centerUpright.X ? rect.X : rect.X + rect.W;
        return new Vec2D(x, centerUpright.Y);
    }
}
