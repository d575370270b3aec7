using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Rocket.Blueprint;

/// <summary>
/// Which placed parts of a blueprint touch: every pair, on one frame or across frames, that shares a stretch
/// of face or overlaps, with the world faces involved (0 up, 1 right, 2 down, 3 left, each on its part's
/// frame), whether the shared stretch lies where both parts may attach (<see cref="FaceBonds"/>), and the
/// payloads a welding fairing shell wraps. Built once per blueprint; all geometry is in grid cells, and the
/// pairs are tested with each part placed through its frame's pose.
/// </summary>
public sealed class BlueprintContactGraph
{
    /// <summary>One placed part with its resolved definition and its footprint.</summary>
    public readonly struct PartInfo
    {
        public PartInfo(GridPart part, PartDef? def, long width, long height, Vec2D[]? outline, Vec2D[][]? polygons)
        {
            Part = part; Def = def; Width = width; Height = height; Outline = outline; Polygons = polygons;
        }

        public GridPart Part { get; }
        /// <summary>Null for a part the catalog cannot resolve; such a part touches nothing.</summary>
        public PartDef? Def { get; }
        /// <summary>Occupied grid bounds in cells, rotation applied.</summary>
        public long Width { get; }
        public long Height { get; }
        /// <summary>The body outline (warped or precise), or null for the plain grid rectangle.</summary>
        public Vec2D[]? Outline { get; }
        /// <summary>Placed collider pieces, or null where the outline is the hull.</summary>
        public Vec2D[][]? Polygons { get; }
        public Vec2D[] OutlineOrRect => Outline ?? PartFootprint.RectOutline(Part, Width, Height);
    }

    /// <summary>Two parts that touch: <see cref="AFace"/> is A's world face towards B and <see cref="BFace"/> the
    /// opposite one. <see cref="Overlap"/> when the bodies overlap instead of meeting at a face, and
    /// <see cref="Clipped"/> when their hulls really do.</summary>
    public readonly record struct Contact(int A, int B, int AFace, int BFace, bool Overlap, bool Clipped);

    /// <summary>A fairing shell (<see cref="Fairing"/>) that welds the payload part it encloses.</summary>
    public readonly record struct FairingWrap(int Fairing, int Payload);

    private static readonly BlueprintMemo<BlueprintContactGraph> Cache = new(Build, shareGeometry: true, sameBondsAndSpares: false);

    private readonly PartInfo[] _parts;
    private readonly List<Contact> _contacts = new();
    private readonly List<bool> _faceBonds = new();
    private readonly List<FairingWrap> _wraps = new();
    private readonly int[][] _byPart;
    private PartBoundsIndex? _boundsIndex;

    public IReadOnlyList<PartInfo> Parts => _parts;
    public IReadOnlyList<Contact> Contacts => _contacts;
    public IReadOnlyList<FairingWrap> FairingWraps => _wraps;
    public IReadOnlyDictionary<string, int> IndexById { get; }
    /// <summary>Spatial index over <see cref="Parts"/>, built on first use.</summary>
    internal PartBoundsIndex BoundsIndex => _boundsIndex ??= new PartBoundsIndex(_parts);

    /// <summary>The contact graph of <paramref name="blueprint"/>, memoized per blueprint.</summary>
    public static BlueprintContactGraph Of(GridBlueprint blueprint) => Cache.Get(blueprint);

    /// <summary>The graph on the parts' own bodies, before any tank taper: the one <see cref="Of"/> returns, since
    /// the graph never carries resolved tapers (they are derived from it).</summary>
    public static BlueprintContactGraph OfUntapered(GridBlueprint blueprint) => Of(blueprint);

    /// <summary>The indices into <see cref="Contacts"/> of every contact of part <paramref name="partIndex"/>.</summary>
    public int[] ContactIndicesForPart(int partIndex) => _byPart[partIndex];

    /// <summary>Whether the contact bonds: an overlap always; a face contact when its shared stretch lies within
    /// both parts' attach reach and neither part has that face disconnected.</summary>
    public bool FaceBonds(int contactIndex) => _faceBonds[contactIndex];

    /// <summary>Whether a fairing shell welds what it encloses (until it is spent).</summary>
    public static bool WeldsContents(GridPart shell) => shell.FairingWeldsContents && !shell.FairingSpent;

    /// <summary>Whether the two hulls overlap once A is moved by (<paramref name="dxA"/>, <paramref name="dyA"/>) and
    /// B by (<paramref name="dxB"/>, <paramref name="dyB"/>) cells.</summary>
    public static bool HullsOverlap(in PartInfo a, in PartInfo b, double dxA, double dyA, double dxB, double dyB)
    {
        var aOutline = a.OutlineOrRect;
        var aPolygons = a.Polygons;
        if (dxA != 0 || dyA != 0)
        {
            aOutline = PartFootprint.Translated(aOutline, dxA, dyA);
            aPolygons = aPolygons?.Select(p => PartFootprint.Translated(p, dxA, dyA)).ToArray();
        }
        return PartFootprint.HullsOverlap(aOutline, aPolygons, b.OutlineOrRect, b.Polygons, dxB, dyB);
    }

    private BlueprintContactGraph(GridBlueprint blueprint)
    {
        var parts = blueprint.Parts;
        int n = parts.Count;
        _parts = new PartInfo[n];
        var index = new Dictionary<string, int>(n);
        var outlines = new Vec2D[n][];
        var poses = new FramePose[n];
        var bounds = new (double MinX, double MinY, double MaxX, double MaxY)[n];
        for (int i = 0; i < n; i++)
        {
            var part = parts[i];
            var def = PartCatalog.Resolve(part);
            index.TryAdd(part.InstanceId, i);
            if (def is null) { _parts[i] = new PartInfo(part, null, 0, 0, null, null); continue; }
            var (w, h) = PartOrientation.CellSize(part, def);
            var outline = part.Precise ? PartFootprint.Outline(def, part, w, h) : PartFootprint.WarpedOutline(def, part, w, h);
            _parts[i] = new PartInfo(part, def, w, h, outline, PartFootprint.ColliderPolygons(def, part, w, h));
            poses[i] = blueprint.PoseOf(part).InCells();
            outlines[i] = _parts[i].OutlineOrRect.Select(poses[i].Apply).ToArray();
            bounds[i] = PartFootprint.Bounds(outlines[i]);
        }
        IndexById = index;

        var byPart = new List<int>[n];
        for (int i = 0; i < n; i++)
        {
            if (_parts[i].Def is null) continue;
            for (int j = i + 1; j < n; j++)
            {
                if (_parts[j].Def is null) continue;
                double eps = PartFootprint.EpsilonAt(Math.Max(Math.Abs(bounds[i].MaxX), Math.Abs(bounds[i].MaxY)));
                if (bounds[i].MinX > bounds[j].MaxX + eps || bounds[j].MinX > bounds[i].MaxX + eps
                    || bounds[i].MinY > bounds[j].MaxY + eps || bounds[j].MinY > bounds[i].MaxY + eps) continue;
                if (!TryContact(i, j, outlines[i], outlines[j], poses[i], poses[j], out var contact, out bool bonds)) continue;
                int ci = _contacts.Count;
                _contacts.Add(contact);
                _faceBonds.Add(bonds);
                (byPart[i] ??= new()).Add(ci);
                (byPart[j] ??= new()).Add(ci);
            }
        }
        _byPart = new int[n][];
        for (int i = 0; i < n; i++) _byPart[i] = byPart[i]?.ToArray() ?? [];

        // A payload inside a shell that welds its contents rides with that shell. The shells are read
        // straight off the parts (FairingEnclosure itself needs this graph, through the tapers).
        var shells = new List<FairingHalves.ShellRect>();
        FairingHalves.CollectShellRects(parts, shells);
        foreach (var shell in shells)
        {
            if (!WeldsContents(shell.Wall) || !index.TryGetValue(shell.Wall.InstanceId, out int fairing)) continue;
            const double tol = 1e-4;
            for (int i = 0; i < n; i++)
            {
                var info = _parts[i];
                if (info.Def is null || info.Def.Category == PartCategory.Fairing || info.Part.AboveFairings
                    || info.Part.FrameId != shell.Wall.FrameId) continue;
                var r = FairingHalves.RectOf(info.Part, info.Def);
                if (r.X0 >= shell.Rect.X0 - tol && r.X1 <= shell.Rect.X1 + tol
                    && r.Y0 >= shell.Rect.Y0 - tol && r.Y1 <= shell.Rect.Y1 + tol)
                    _wraps.Add(new FairingWrap(fairing, i));
            }
        }
    }

    private static BlueprintContactGraph Build(GridBlueprint blueprint) => new(blueprint);

    private bool TryContact(int i, int j, Vec2D[] a, Vec2D[] b, FramePose poseA, FramePose poseB, out Contact contact, out bool bonds)
    {
        var pa = _parts[i].Part;
        var pb = _parts[j].Part;
        // The quarter turns from A's frame to B's: A's face d meets B's face d + 2 + turn.
        int turn = (int)Math.Round((poseA.AngleDeg - poseB.AngleDeg) / 90);
        if (PartFootprint.Overlaps(a, b))
        {
            // The face towards the other part's centre, for callers that read one off an overlap.
            var ca = Centre(a);
            var cb = Centre(b);
            double dx = cb.X - ca.X, dy = cb.Y - ca.Y;
            int dir = Math.Abs(dy) >= Math.Abs(dx) ? (dy >= 0 ? PartOrientation.Up : PartOrientation.Down)
                : dx >= 0 ? PartOrientation.Right : PartOrientation.Left;
            dir = (dir - (int)Math.Round(poseA.AngleDeg / 90)) & 3;
            bool clipped = PartFootprint.HullsOverlap(a, _parts[i].Polygons?.Select(p => p.Select(poseA.Apply).ToArray()).ToArray(),
                b, _parts[j].Polygons?.Select(p => p.Select(poseB.Apply).ToArray()).ToArray());
            contact = new Contact(i, j, dir, (dir + 2 + turn) & 3, true, clipped);
            bonds = true;
            return true;
        }

        // The world face of A whose edge shares the longest stretch with B's opposite face.
        int best = -1;
        double bestLength = PartFootprint.Epsilon;
        (Vec2D A0, Vec2D A1, Vec2D B0, Vec2D B1) edges = default;
        for (int d = 0; d < 4; d++)
        {
            var (a0, a1) = PartFootprint.FaceEdge(a, PartOrientation.LocalDirOfWorldFace(pa.Rotation, pa.Mirrored, d));
            var (b0, b1) = PartFootprint.FaceEdge(b, PartOrientation.LocalDirOfWorldFace(pb.Rotation, pb.Mirrored, (d + 2 + turn) & 3));
            double length = PartFootprint.SharedLength(a0, a1, b0, b1);
            if (length > bestLength) { best = d; bestLength = length; edges = (a0, a1, b0, b1); }
        }
        if (best < 0) { contact = default; bonds = false; return false; }

        int opposite = (best + 2 + turn) & 3;
        contact = new Contact(i, j, best, opposite, false, false);
        // The shared stretch, as A's edge parameters, then mapped onto each face.
        var (s0, s1) = SharedStretch(edges.A0, edges.A1, edges.B0, edges.B1);
        bonds = !pa.DisconnectsWorldFace(best) && !pb.DisconnectsWorldFace(opposite)
            && Reaches(_parts[i].Def!, PartOrientation.LocalDirOfWorldFace(pa.Rotation, pa.Mirrored, best), edges.A0, edges.A1, s0, s1)
            && Reaches(_parts[j].Def!, PartOrientation.LocalDirOfWorldFace(pb.Rotation, pb.Mirrored, opposite), edges.B0, edges.B1, s0, s1);
        return true;
    }

    private static Vec2D Centre(Vec2D[] outline)
    {
        var (minX, minY, maxX, maxY) = PartFootprint.Bounds(outline);
        return new Vec2D((minX + maxX) * 0.5, (minY + maxY) * 0.5);
    }

    /// <summary>The part of edge a0→a1 that b0→b1 covers, as two points on a's edge.</summary>
    private static (Vec2D, Vec2D) SharedStretch(Vec2D a0, Vec2D a1, Vec2D b0, Vec2D b1)
    {
        var edge = a1 - a0;
        double length = edge.Length;
        var dir = edge / length;
        double t0 = dir.Dot(b0 - a0), t1 = dir.Dot(b1 - a0);
        double lo = Math.Max(0, Math.Min(t0, t1)), hi = Math.Min(length, Math.Max(t0, t1));
        return (a0 + dir * lo, a0 + dir * hi);
    }

    /// <summary>Whether the stretch s0–s1 of the face edge e0→e1 (local face <paramref name="localFace"/>) meets
    /// a stretch where the part lets neighbours attach.</summary>
    private static bool Reaches(PartDef def, int localFace, Vec2D e0, Vec2D e1, Vec2D s0, Vec2D s1)
    {
        var reach = PartAttachReach.Of(def);
        if (reach.IsWhole(localFace)) return true;
        var edge = e1 - e0;
        double lengthSquared = edge.Dot(edge);
        if (lengthSquared <= 0) return false;
        double f0 = edge.Dot(s0 - e0) / lengthSquared, f1 = edge.Dot(s1 - e0) / lengthSquared;
        double lo = Math.Min(f0, f1), hi = Math.Max(f0, f1);
        foreach (var (sLo, sHi) in reach.StretchesOf(localFace))
            if (Math.Min(hi, sHi) - Math.Max(lo, sLo) > 1e-6)
                return true;
        return false;
    }
}
