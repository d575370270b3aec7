using System;
using System.Collections.Generic;
using System.Linq;

using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Rocket.Blueprint;

/// <summary>
/// Fairing halves: generated fitting parts that are one half of a stock fairing shell.
/// Each half has an outer wall and a split edge; two halves whose split edges meet glue
/// back into the full part. This class answers the pairing questions, the shell
/// rectangles a fairing or glued pair covers, and the exact split and merge of parts.
/// </summary>
public static class FairingHalves
{
    /// <summary>
    /// Appended to a fairing part's catalogue id to name its half: <c>fairing_mid_w2_half</c>
    /// is the half of <c>fairing_mid_w2</c>.
    /// </summary>
    public const string IdSuffix = "_half";

    /// <summary>The local face the half's outer wall stands on.</summary>
    public const int OuterWallLocalFace = 3;

    /// <summary>The local face the half's split edge is on.</summary>
    public const int SplitEdgeLocalFace = 1;

    const double Tol = 1e-4;

    public static bool IsHalf(PartDef def) => PartCatalog.IsGeneratedFairingHalf(def);

    public static bool IsHalf(GridPart part)
    {
        var def = PartCatalog.Resolve(part);

        return def != null && IsHalf(def);
    }

    /// <summary>
    /// Whether the seam between this piece and its partner is hidden: a cargo bay hides it
    /// when it has a single door, any other fairing when it stays together.
    /// </summary>
    public static bool HidesCentreSeam(GridPart piece) =>

        piece.FairingIsCargoBay ? piece.CargoBayHasSingleDoor : piece.FairingStaysTogether;

    /// <summary>
    /// The half of a full fairing part, or <c>null</c> for a non-fairing or a part that is
    /// already a half. A resolved part gets its generated half; otherwise the catalogue is
    /// asked for the id with <see cref="IdSuffix"/> appended.
    /// </summary>
    public static PartDef? HalfDefOf(PartDef full)
    {
        if (full.Category != PartCategory.Fairing || IsHalf(full)) return null;

        if (full.IsResolved)
            return PartCatalog.GeneratedFairingHalf(full);

        var def = PartCatalog.TryById(full.Id + IdSuffix);

        return def != null && IsHalf(def) ? def : null;
    }

    /// <summary>
    /// The full fairing part a half resolves against — its id's stem at twice the half's
    /// width — or <c>null</c> when the part is not a half.
    /// </summary>
    public static PartDef? FullDefOf(PartDef half)
    {
        if (!IsHalf(half)) return null;

        var id = half.Id;

        return PartCatalog.AtSize(id[..^IdSuffix.Length], half.Width * 2, half.Height, half.VariantKey);
    }

    /// <summary>
    /// A placed half as its full-size part, twice as wide at the same height; any other
    /// part is returned unchanged.
    /// </summary>
    public static GridPart AsFullSize(GridPart placed, PartDef def)
    {
        if (!IsHalf(def) || FullDefOf(def) is not { } fullDef) return placed;

        var (width, height) = PartOrientation.EffectiveMetres(def, placed);

        return new GridPart(placed)
        {
            CatalogId = fullDef.Id,
            WidthMetres = width * 2,
            HeightMetres = height
        };
    }

    /// <summary>
    /// The stem a half part's id carries — the id of the full part it was split from — or
    /// <c>null</c> for a part that is not a half.
    /// </summary>
    public static string? SourceIdOf(string partId) =>
        partId.EndsWith(IdSuffix, StringComparison.Ordinal)
        && PartCatalog.TryById(partId) is { } def && IsHalf(def)
            ? partId[..^IdSuffix.Length]
            : null;

    /// <summary>
    /// True when the part can be toggled between half and full: a half whose full part
    /// resolves, or a full fairing that has a half.
    /// </summary>
    public static bool SupportsHalfMode(PartDef def)
    {
        if (IsHalf(def))
            return FullDefOf(def) != null;

        return HalfDefOf(def) != null;
    }

    /// <summary>
    /// The world face the half's outer wall is on (<see cref="OuterWallLocalFace"/>).
    /// </summary>
    public static int OuterWallDir(GridPart half) =>
        PartOrientation.WorldDirOfLocalFace(half.Rotation, half.Mirrored, OuterWallLocalFace);

    /// <summary>
    /// The world face the half's split edge is on (<see cref="SplitEdgeLocalFace"/>).
    /// </summary>
    public static int SplitEdgeDir(GridPart half) =>
        PartOrientation.WorldDirOfLocalFace(half.Rotation, half.Mirrored, SplitEdgeLocalFace);

    /// <summary>A piece's footprint in grid cells. Fractional values are allowed.</summary>
    public readonly record struct CellRect(double X0, double Y0, double X1, double Y1);

    /// <summary>
    /// A half's layout: the outer and split directions, the lines they lie on, the span
    /// along the split edge and the footprint.
    /// </summary>
    public readonly record struct HalfGeometry(
        int OuterDir,
        int SplitDir,
        double OuterLine,
        double SplitLine,
        double SpanLo,
        double SpanHi,
        CellRect Rect)
    {
        /// <summary>True when the split direction is an odd one, so the span runs along y.</summary>
        public bool SplitIsVertical => (SplitDir & 1) == 1;
    }

    /// <summary>
    /// A fairing shell's rectangle: the wall part it belongs to, its cell rectangle, whether
    /// it is a cargo bay and whether it lies sideways.
    /// </summary>
    public readonly record struct ShellRect(GridPart Wall, CellRect Rect, bool IsCargoBay, bool Sideways);

    /// <summary>
    /// The piece's cell span, with each bound cleaned by <see cref="PartPlacement.CleanCells"/>.
    /// </summary>
    public static CellRect RectOf(GridPart piece, PartDef def)
    {
        var (x0, y0, x1, y1) = PartPlacement.CellSpan(def, piece);

        return new CellRect(
            PartPlacement.CleanCells(x0),
            PartPlacement.CleanCells(y0),
            PartPlacement.CleanCells(x1),
            PartPlacement.CleanCells(y1));
    }

    public static HalfGeometry GeometryOf(GridPart half, PartDef def)
    {
        var rect = RectOf(half, def);
        int splitDir = SplitEdgeDir(half);
        // Outer and split faces are opposite: adding 2 and masking to 0..3 turns split 1 into
        // outer 3, matching the two face constants.
        int outerDir = (splitDir + 2) & 3;

        // An odd split direction spans along y, an even one along x.
        bool vertical = (splitDir & 1) == 1;
        var (spanLo, spanHi) = vertical ? (rect.Y0, rect.Y1) : (rect.X0, rect.X1);

        return new HalfGeometry(outerDir, splitDir, LineOf(rect, outerDir), LineOf(rect, splitDir), spanLo, spanHi, rect);
    }

    /// <summary>
    /// The coordinate of the rect edge that faces direction dir: 0 and 2 are the y bounds, 1 and 3
    /// the x bounds.
    /// </summary>
    static double LineOf(CellRect r, int dir) => dir switch
    {
        0 => r.Y1,
        1 => r.X1,
        2 => r.Y0,
        _ => r.X0
    };

    /// <summary>
    /// The rectangle two halves cover together, when they pair: both are unspent halves
    /// with the same rotation and opposite mirror states, their split edges face each other
    /// on the same line, and their spans overlap by more than the tolerance. The rectangle
    /// is clipped to the shared span.
    /// </summary>
    public static bool TryPairRect(GridPart a, PartDef aDef, GridPart b, PartDef bDef, out CellRect rect)
    {
        rect = default;

        if (a.InstanceId == b.InstanceId) return false;
        if (a.FairingSpent || b.FairingSpent) return false;
        if (!IsHalf(aDef) || !IsHalf(bDef)) return false;

        // Same rotation, opposite mirror states.
        if (((a.Rotation ^ b.Rotation) & 3) != 0 || a.Mirrored == b.Mirrored) return false;

        var ga = GeometryOf(a, aDef);
        var gb = GeometryOf(b, bDef);

        // The split edges face each other on the same line.
        if (gb.SplitDir != ((ga.SplitDir + 2) & 3)) return false;
        if (Math.Abs(ga.SplitLine - gb.SplitLine) > Tol) return false;

        // The spans must overlap by a real length.
        double lo = Math.Max(ga.SpanLo, gb.SpanLo);
        double hi = Math.Min(ga.SpanHi, gb.SpanHi);

        // Spans that only touch at an end, or overlap by no more than Tol, do not pair.
        if (hi - lo <= Tol) return false;

        // Both footprints across the split, the shared span along it.
        rect = ga.SplitIsVertical
            ? new CellRect(Math.Min(ga.Rect.X0, gb.Rect.X0), lo, Math.Max(ga.Rect.X1, gb.Rect.X1), hi)
            : new CellRect(lo, Math.Min(ga.Rect.Y0, gb.Rect.Y0), hi, Math.Max(ga.Rect.Y1, gb.Rect.Y1));

        return true;
    }

    /// <summary>The pair decision without the rect.</summary>
    public static bool ArePartners(GridPart a, PartDef aDef, GridPart b, PartDef bDef)
        => TryPairRect(a, aDef, b, bDef, out _);

    /// <summary>
    /// True when the two halves pair and cover exactly the same span.
    /// </summary>
    public static bool IsMatchedPair(GridPart a, PartDef aDef, GridPart b, PartDef bDef)
    {
        if (!TryPairRect(a, aDef, b, bDef, out _)) return false;

        var ga = GeometryOf(a, aDef);
        var gb = GeometryOf(b, bDef);

        return Math.Abs(ga.SpanLo - gb.SpanLo) <= Tol && Math.Abs(ga.SpanHi - gb.SpanHi) <= Tol;
    }

    /// <summary>
    /// Add every part of <paramref name="chunk"/> that pairs with <paramref name="half"/>.
    /// </summary>
    public static void PartnersOf(GridBlueprint chunk, GridPart half, List<GridPart> into)
    {
        var def = PartCatalog.Resolve(half);
        if (def == null || !IsHalf(def)) return;

        var parts = chunk.Parts;

        for (int i = 0; i < parts.Count; i++)
        {
            var other = parts[i];
            var otherDef = PartCatalog.Resolve(other);

            if (otherDef != null && ArePartners(half, def, other, otherDef))
                into.Add(other);
        }
    }

    /// <summary>
    /// The half's partner: among the parts that pair with it, the one whose shared span is
    /// the longest. <c>null</c> when none pairs.
    /// </summary>
    public static GridPart? PartnerOf(GridBlueprint chunk, GridPart half)
    {
        var def = PartCatalog.Resolve(half);
        if (def == null || !IsHalf(def)) return null;

        GridPart? best = null;
        double bestOverlap = 0;

        var parts = chunk.Parts;

        for (int i = 0; i < parts.Count; i++)
        {
            var other = parts[i];
            var otherDef = PartCatalog.Resolve(other);

            if (otherDef == null || !TryPairRect(half, def, other, otherDef, out var rect)) continue;

            // The shared length along the split. It is always more than Tol after TryPairRect, so
            // the first pairing part beats the starting 0; among equal overlaps the earliest in
            // the list wins.
            double overlap = GeometryOf(half, def).SplitIsVertical ? rect.Y1 - rect.Y0 : rect.X1 - rect.X0;

            if (overlap > bestOverlap) { best = other; bestOverlap = overlap; }
        }

        return best;
    }

    /// <summary>
    /// Collect the shell rectangles of every unspent fairing in <paramref name="parts"/>:
    /// a whole fairing on its own, a half only together with each later part it pairs with.
    /// </summary>
    public static void CollectShellRects(IReadOnlyList<GridPart> parts, List<ShellRect> into,
        IReadOnlyDictionary<string, TankTaper>? tapers = null)
    {
        for (int i = 0; i < parts.Count; i++)
        {
            var p = parts[i];
            if (p.FairingSpent) continue;

            var def = PartCatalog.Resolve(p);
            if (def == null || def.Category != PartCategory.Fairing) continue;

            bool sideways = (p.Rotation & 1) == 1;

            if (!IsHalf(def))
            {
                AddShell(p, RectOf(p, def), sideways, p, def, null, null, tapers, into);
                continue;
            }

            // Each pair is judged once, from its earlier half. A cargo-bay partner owns
            // the shell of a pair with a plain half.
            for (int j = i + 1; j < parts.Count; j++)
            {
                var o = parts[j];

                var odef = PartCatalog.Resolve(o);
                if (odef == null) continue;

                if (!TryPairRect(p, def, o, odef, out var rect)) continue;

                var owner = o.FairingIsCargoBay && !p.FairingIsCargoBay ? o : p;
                // The sideways flag always comes from the earlier half p, even when the partner
                // owns the shell.
                AddShell(owner, rect, sideways, p, def, o, odef, tapers, into);
            }
        }
    }

    /// <summary>
    /// Add a shell's rectangles. A cargo bay, or a shell with no warped or tapered piece, is
    /// one rectangle. Otherwise the shell is walked cell by cell along its length, and each
    /// run of cells with the same cross extent becomes one rectangle; a warped shell is
    /// snapped to whole cells.
    /// </summary>
    static void AddShell(GridPart wall, CellRect rect, bool sideways, GridPart a, PartDef aDef,
        GridPart? b, PartDef? bDef, IReadOnlyDictionary<string, TankTaper>? tapers, List<ShellRect> into)
    {
        bool bay = wall.FairingIsCargoBay;

        var taperA = TaperOf(a, tapers);
        var taperB = b == null ? null : TaperOf(b, tapers);
        bool warped = a.Warped || (b != null && b.Warped);

        if (bay || (!warped && taperA == null && taperB == null))
        {
            into.Add(new ShellRect(wall, rect, bay, sideways));
            return;
        }

        // Sideways shells run along x, upright ones along y; p0..p1 is the length that gets
        // walked.
        double p0 = sideways ? rect.X0 : rect.Y0;
        double p1 = sideways ? rect.X1 : rect.Y1;

        // A warped shell is trimmed inward to whole cells, so 2.3..5.7 becomes 3..5. Tol keeps
        // 2.99995 from rounding up to 4.
        double lo = warped ? Math.Ceiling(p0 - Tol) : p0;
        double end = warped ? Math.Floor(p1 + Tol) : p1;

        bool any = false;
        double runLo = lo, outLo = 0, outHi = 0;

        while (true)
        {
            // Past the end, hi equals lo and ok is false, so this pass only closes the run that is
            // still open.
            bool more = lo < end - Tol;
            // Each step goes up to the next whole cell boundary, clamped to end, so 2.3..5.7
            // unwarped steps 2.3, 3, 4, 5, 5.7. The Tol inside Floor stops a lo just below a
            // boundary from making a near-zero step.
            double hi = more ? Math.Min(end, Math.Floor(lo + Tol) + 1) : lo;
            double wlo = 0, whi = 0;

            // A step counts only if the first piece covers it, the partner joins it edge to edge,
            // and something is left after snapping.
            bool ok = more && PieceRun(a, aDef, taperA, sideways, lo, hi, out double olo, out double ohi)
                && (b == null || JoinPartner(b, bDef!, taperB, sideways, lo, hi, ref olo, ref ohi))
                && Run(olo, ohi, warped, out wlo, out whi);   // whole cells when warped

            // The last step, past the end, closes the open run.
            if (any && (!ok || Math.Abs(wlo - outLo) > Tol || Math.Abs(whi - outHi) > Tol))
            {
                into.Add(new ShellRect(wall,
                    sideways ? new CellRect(runLo, outLo, lo, outHi) : new CellRect(outLo, runLo, outHi, lo),
                    bay, sideways));
                any = false;
            }

            // A new run starts at this step. It is also the step that just closed a run when the
            // extent changed.
            if (ok && !any) { any = true; runLo = lo; outLo = wlo; outHi = whi; }

            if (!more) return;

            lo = hi;
        }
    }

    static TankTaper? TaperOf(GridPart piece, IReadOnlyDictionary<string, TankTaper>? tapers)
        => tapers != null && tapers.TryGetValue(piece.InstanceId, out var taper) ? taper : null;

    /// <summary>
    /// Extend the first piece's cross extent by the second piece's, when the two meet end to
    /// end within the tolerance; false when they do not meet.
    /// </summary>
    static bool JoinPartner(
        GridPart b, PartDef bDef, TankTaper? bTaper,
        bool sideways, double s0, double s1,
        ref double lo, ref double hi)
    {
        if (!PieceRun(b, bDef, bTaper, sideways, s0, s1, out double blo, out double bhi))
            return false;

        // The partner must start where the first piece ends, or end where it starts. Pieces that
        // overlap or leave a gap fail, and that step is dropped from the shell.
        if (Math.Abs(blo - hi) <= Tol) { hi = bhi; return true; }
        if (Math.Abs(bhi - lo) <= Tol) { lo = blo; return true; }

        return false;
    }

    /// <summary>
    /// The run between <paramref name="from"/> and <paramref name="to"/>, shrunk to whole
    /// cells when asked; false when nothing of it is left.
    /// </summary>
    static bool Run(double from, double to, bool wholeCells, out double lo, out double hi)
    {
        // Snapping shrinks inward, so 1.2..3.8 becomes 2..3; a run under one cell wide can vanish.
        lo = wholeCells ? Math.Ceiling(from - Tol) : from;
        hi = wholeCells ? Math.Floor(to + Tol) : to;

        return hi - lo > Tol;
    }

    /// <summary>
    /// The piece's extent across the fairing wall between the sections <paramref name="s0"/>
    /// and <paramref name="s1"/>: its cells for an upright, untapered piece, otherwise the
    /// tightest range its warped or tapered outline covers at both sections, snapped to
    /// whole cells unless the piece is precise.
    /// </summary>
    static bool PieceRun(GridPart piece, PartDef def, TankTaper? taper, bool sideways,
        double s0, double s1, out double lo, out double hi)
    {
        var cell = RectOf(piece, def);
        lo = sideways ? cell.Y0 : cell.X0;
        hi = sideways ? cell.Y1 : cell.X1;

        // Both unwarped and untapered: the whole cell span, whatever s0 and s1 are.
        if (!piece.Warped && taper == null) return true;   // on grid and upright: the cells

        var (cw, ch) = PartOrientation.CellSize(piece, def);
        Vec2D p0, p1, p2, p3;

        if (!(piece.Warped
            ? PartFootprint.TryWarpedOutline(def, piece, cw, ch, out p0, out p1, out p2, out p3)
            : PartFootprint.TryTaperedOutline(def, piece, cw, ch, taper!, out p0, out p1, out p2, out p3)))
            return false;

        if (!Section(p0, p1, p2, p3, sideways, s0, out double lo0, out double hi0)
         || !Section(p0, p1, p2, p3, sideways, s1, out double lo1, out double hi1))
            return false;

        // Only the range covered at both sections is kept, the inner of the two ranges.
        double slo = Math.Max(lo0, lo1);
        double shi = Math.Min(hi0, hi1);

        // Snapping shrinks inward, like Run.
        if (!piece.Precise)
        {
            slo = Math.Ceiling(slo - Tol);
            shi = Math.Floor(shi + Tol);
        }

        // The result never reaches beyond the piece's own cells.
        lo = Math.Max(lo, slo);
        hi = Math.Min(hi, shi);

        // Strictly positive width; an empty or inverted range gives false.
        return lo < hi;
    }

    /// <summary>
    /// The range the quadrilateral covers across the wall at <paramref name="v"/> along it
    /// (in cells).
    /// </summary>
    static bool Section(Vec2D p0, Vec2D p1, Vec2D p2, Vec2D p3,
        bool sideways, double v, out double lo, out double hi)
    {
        // Starting at the infinities means lo stays above hi when no edge reaches v, so Section
        // returns false.
        lo = double.PositiveInfinity;
        hi = double.NegativeInfinity;

        Cut(p0, p1, sideways, v, ref lo, ref hi);
        Cut(p1, p2, sideways, v, ref lo, ref hi);
        Cut(p2, p3, sideways, v, ref lo, ref hi);
        Cut(p3, p0, sideways, v, ref lo, ref hi);

        return lo <= hi;
    }

    static void Cut(Vec2D a, Vec2D b, bool sideways, double v, ref double lo, ref double hi)
    {
        // Closed interval: a zero-thickness edge meeting another edge at their shared
        // bound should still contribute.
        const double eps = Tol;

        double av = sideways ? a.X : a.Y;
        double au = sideways ? a.Y : a.X;
        double bv = sideways ? b.X : b.Y;
        double bu = sideways ? b.Y : b.X;

        // v may be up to eps outside the edge's own range and still count.
        if (v < Math.Min(av, bv) - eps || v > Math.Max(av, bv) + eps) return;

        double dv = bv - av;
        // An edge almost parallel to the section has no single crossing point, so both of its ends
        // are taken.
        if (Math.Abs(dv) < eps) { Take(au, ref lo, ref hi); Take(bu, ref lo, ref hi); return; }

        // The clamp keeps a v that lies just past an end, within eps, from extrapolating beyond
        // the edge.
        double t = Math.Clamp((v - av) / dv, 0, 1);

        Take(au + (bu - au) * t, ref lo, ref hi);
    }

    static void Take(double u, ref double lo, ref double hi)
    {
        if (u < lo) lo = u;
        if (u > hi) hi = u;
    }

    /// <summary>
    /// The grid offset of the slice <paramref name="x0"/>..<paramref name="x1"/> of a part
    /// <paramref name="width"/> wide, under the part's rotation and mirror state. Mirrored,
    /// the slice is taken from the other end.
    /// </summary>
    public static (long X, long Y) SliceOffset(int rotation, bool mirrored, long x0, long x1, long width)
    {
        // Mirroring reflects the slice within the width: slice 0..2 of width 4 becomes 2..4.
        if (mirrored) (x0, x1) = (width - x1, width - x0);

        // For width 4 and slice 0..2 unmirrored: rotation 0 gives (0,0), 1 gives (0,2), 2 gives
        // (2,0), 3 gives (0,0).
        return (rotation & 3) switch
        {
            0 => (x0, 0),
            1 => (0, width - x1),
            2 => (width - x1, 0),
            _ => (0, x0)
        };
    }

    /// <summary>
    /// Replace the targeted parts with their halves (<paramref name="half"/> on) or full
    /// fairings (off), in place. A half that has a matching partner merges with it, and
    /// decals bound to the merged-away partner are retargeted to the surviving part; a lone
    /// half grows back to a full part. Returns <c>null</c> when nothing changes.
    /// </summary>
    public static GridBlueprint? WithHalfMode(
        GridBlueprint blueprint,
        IReadOnlySet<string> targetIds,
        bool half)
    {
        var replaced = new Dictionary<string, GridPart>();
        var removed = new HashSet<string>(); // merged-away partners
        Dictionary<string, string>? retarget = null;  // merged-away partner -> surviving part

        foreach (var p in blueprint.Parts)
        {
            // A partner merged away earlier, or a part already rewritten, is not processed again
            // when its own turn comes.
            if (!targetIds.Contains(p.InstanceId) || removed.Contains(p.InstanceId) || replaced.ContainsKey(p.InstanceId))
                continue;

            var def = PartCatalog.Resolve(p);
            if (def == null) continue;

            if (half)
            {
                // A fairing with no half, or a part that is already a half, stays as it is.
                if (HalfDefOf(def) is { } halfDef)
                    replaced[p.InstanceId] = p.Precise ? ToHalfExact(p, def, halfDef) : ToHalf(p, def, halfDef);

                continue;
            }

            // In full mode only halves with a resolvable full part change.
            if (!IsHalf(def)) continue;
            if (FullDefOf(def) is not { } fullDef) continue;

            // The partner does not need to be in targetIds.
            var partner = MergePartner(blueprint, p, def, replaced, removed);

            if (partner == null)
            {
                replaced[p.InstanceId] = p.Precise ? ToFullExact(p, def, fullDef) : ToFull(p, def, fullDef);
                continue;
            }

            // The merged part keeps the targeted unmirrored piece; the other is removed and
            // its decals are retargeted to the survivor.
            var keep = p.Mirrored && targetIds.Contains(partner.InstanceId) ? partner : p;
            var other = ReferenceEquals(keep, p) ? partner : p;

            replaced[keep.InstanceId] = keep.Precise || other.Precise
                ? MergeExact(keep, other, def, fullDef)
                : Merge(keep, other, def, fullDef);
            // Adding it to removed keeps it out of later MergePartner calls and out of the result.
            removed.Add(other.InstanceId);
            (retarget ??= [])[other.InstanceId] = keep.InstanceId;
        }

        // No replacement at all means an unchanged blueprint, signalled by null.
        if (replaced.Count == 0) return null;

        var parts = new List<GridPart>(blueprint.Parts.Count);

        // Merged-away parts are dropped, and the rest keep their order.
        foreach (var part in blueprint.Parts.Where(part => !removed.Contains(part.InstanceId)))
            parts.Add(replaced.TryGetValue(part.InstanceId, out var sub) ? sub : part);

        // Decals are rewritten only when a merge took place.
        return blueprint.With(parts: parts, decals: retarget == null ? null : RetargetDecals(blueprint.Decals, retarget));
    }

    /// <summary>
    /// The partner a half merges with: a part of the same catalogue id and the same width,
    /// not already replaced or removed, that forms a matched pair with it — exactly when
    /// either piece is precise.
    /// </summary>
    static GridPart? MergePartner(
        GridBlueprint blueprint,
        GridPart half,
        PartDef def,
        Dictionary<string, GridPart> replaced,
        HashSet<string> removed)
    {
        // Both widths are measured with the first half's def. The first qualifying part in
        // blueprint order wins.
        foreach (var part in blueprint.Parts.Where(part =>
                     part.CatalogId == half.CatalogId &&
                     !removed.Contains(part.InstanceId) &&
                     !replaced.ContainsKey(part.InstanceId) &&
                     Math.Abs(PartOrientation.EffectiveMetres(def, part).Width - PartOrientation.EffectiveMetres(def, half).Width) <= Tol))
        {
            // If either piece is precise the test uses metres; otherwise it uses cells with Tol.
            if (half.Precise || part.Precise ? IsExactMatchedPair(half, part, def) : IsMatchedPair(half, def, part, def))
                return part;
        }

        return null;
    }

    /// <summary>
    /// The matched-pair test on exact placement in metres: same rotation, opposite mirror
    /// states, the split edges on the same line, and the same start and length along them.
    /// </summary>
    static bool IsExactMatchedPair(GridPart a, GridPart b, PartDef def)
    {
        if (a.InstanceId == b.InstanceId) return false;
        if (a.FairingSpent || b.FairingSpent) return false;

        if (((a.Rotation ^ b.Rotation) & 3) != 0 || a.Mirrored == b.Mirrored) return false;

        // The split line is a's edge on its split side against b's opposite edge. The span runs
        // along x for an even split and along y for an odd one.
        var (aMinX, aMinY, aSizeX, aSizeY) = PartPlacement.RectMetres(def, a);
        var (bMinX, bMinY, bSizeX, bSizeY) = PartPlacement.RectMetres(def, b);
        int aSplit = SplitEdgeDir(a);

        var (aSplitLine, bSplitLine) = aSplit switch
        {
            0 => (aMinY + aSizeY, bMinY),
            1 => (aMinX + aSizeX, bMinX),
            2 => (aMinY, bMinY + bSizeY),
            _ => (aMinX, bMinX + bSizeX)
        };

        var (aSpanLo, aSpanLength, bSpanLo, bSpanLength) = (aSplit & 1) != 1
            ? (aMinX, aSizeX, bMinX, bSizeX)
            : (aMinY, aSizeY, bMinY, bSizeY);

        // This tolerance is tighter than Tol.
        const double tol = 2e-5;

        return Math.Abs(aSplitLine - bSplitLine) <= tol
            && Math.Abs(aSpanLo - bSpanLo) <= tol
            && Math.Abs(aSpanLength - bSpanLength) <= tol;
    }

    /// <summary>
    /// A full part's half on the grid: half the free width, the outer warp corners, the first
    /// half of its decals, placed at the slice its rotation and mirror state select.
    /// </summary>
    static GridPart ToHalf(GridPart p, PartDef fullDef, PartDef halfDef)
    {
        const double scale = 0.2;
        // Widths are taken both before and after WidthMetres is halved. The half's cell width must
        // come from h, not from p.
        long fullWidthCells = PartOrientation.EffectiveCells(fullDef, p).Width;
        double fullWidth = PartOrientation.EffectiveMetres(fullDef, p).Width / scale;

        var h = new GridPart(p)
        {
            CatalogId = halfDef.Id,
            WidthMetres = p.WidthMetres == null ? null : p.WidthMetres.Value * 0.5,
            CornerOffsetsMetres = OuterCorners(p.CornerOffsetsMetres)
        };

        long halfWidthCells = PartOrientation.EffectiveCells(halfDef, h).Width;
        double halfWidth = PartOrientation.EffectiveMetres(halfDef, h).Width / scale;

        // Split keeps only the first half's decals. ToHalfExact divides by the same constant, so
        // both paths pass the same units.
        IReadOnlyList<PartDecal> decals = p.Decals.Count == 0
            ? p.Decals
            : FairingDecalSplit.Split(p, fullWidth, halfWidth).Item1;

        // The half takes slice 0..halfWidth of the full part; under mirroring that is the other
        // end.
        var (dx, dy) = SliceOffset(p.Rotation, p.Mirrored, 0, halfWidthCells, fullWidthCells);

        return new GridPart(h)
        {
            GridX = p.GridX + dx,
            GridY = p.GridY + dy,
            Decals = decals
        };
    }

    /// <summary>
    /// A lone half grown back to its full part on the grid.
    /// </summary>
    static GridPart ToFull(GridPart h, PartDef halfDef, PartDef fullDef)
    {
        long halfWidthCells = PartOrientation.EffectiveCells(halfDef, h).Width;

        var f = new GridPart(h)
        {
            CatalogId = fullDef.Id,
            WidthMetres = h.WidthMetres == null ? null : h.WidthMetres.Value * 2,
            CornerOffsetsMetres = OuterCorners(h.CornerOffsetsMetres),
            Decals = Unclipped(h.Decals)
        };

        long fullWidthCells = PartOrientation.EffectiveCells(fullDef, f).Width;
        // This is the same slice offset ToHalf adds, here subtracted, so a half made by ToHalf
        // grows back to its old grid position.
        var (dx, dy) = SliceOffset(h.Rotation, h.Mirrored, 0, halfWidthCells, fullWidthCells);

        return new GridPart(f)
        {
            GridX = h.GridX - dx,
            GridY = h.GridY - dy
        };
    }

    static GridPart ToFullExact(GridPart h, PartDef halfDef, PartDef fullDef)
    {
        double halfWidthMetres = PartOrientation.EffectiveMetres(halfDef, h).Width;
        double fullWidthMetres = halfWidthMetres * 2;

        var (dx, dy) = SliceOffsetExact(h.Rotation, h.Mirrored, 0, halfWidthMetres, fullWidthMetres);

        // The position goes into the metre offsets with the grid set to zero, and Normalize is
        // left to recombine them.
        return PartPlacement.Normalize(new GridPart(h)
        {
            CatalogId = fullDef.Id,
            WidthMetres = ExactFreeWidth(h, fullWidthMetres),
            CornerOffsetsMetres = OuterCorners(h.CornerOffsetsMetres),
            Decals = Unclipped(h.Decals),
            GridX = 0,
            GridY = 0,
            OffsetXMetres = h.OriginXMetres - dx,
            OffsetYMetres = h.OriginYMetres - dy
        });
    }

    /// <summary>
    /// Like ToHalf, but the position is carried in metres from the origin.
    /// </summary>
    static GridPart ToHalfExact(GridPart p, PartDef fullDef, PartDef halfDef)
    {
        const double scale2 = 0.2;
        double fullWidthMetres = PartOrientation.EffectiveMetres(fullDef, p).Width;
        double halfWidthMetres = fullWidthMetres * 0.5;
        IReadOnlyList<PartDecal> decals = p.Decals.Count == 0
            ? p.Decals
            : FairingDecalSplit.Split(p, fullWidthMetres / scale2, halfWidthMetres / scale2).Item1;
        var (dx, dy) = SliceOffsetExact(p.Rotation, p.Mirrored, 0, halfWidthMetres, fullWidthMetres);

        return PartPlacement.Normalize(new GridPart(p)
        {
            CatalogId = halfDef.Id,
            WidthMetres = ExactFreeWidth(p, halfWidthMetres),
            CornerOffsetsMetres = OuterCorners(p.CornerOffsetsMetres),
            Decals = decals,
            GridX = 0,
            GridY = 0,
            OffsetXMetres = p.OriginXMetres + dx,
            OffsetYMetres = p.OriginYMetres + dy
        });
    }

    static GridPart MergeExact(GridPart keep, GridPart other, PartDef halfDef, PartDef fullDef)
    {
        var (keepMinX, keepMinY, _, _) = PartPlacement.RectMetres(halfDef, keep);
        var (otherMinX, otherMinY, _, _) = PartPlacement.RectMetres(halfDef, other);

        return PartPlacement.Normalize(new GridPart(keep)
        {
            CatalogId = fullDef.Id,
            WidthMetres = keep.WidthMetres == null && other.WidthMetres == null
                ? null
                : PartOrientation.EffectiveMetres(halfDef, keep).Width + PartOrientation.EffectiveMetres(halfDef, other).Width,
            CornerOffsetsMetres = MergedCorners(keep.CornerOffsetsMetres, other.CornerOffsetsMetres),
            Decals = Unclipped(keep.Decals),
            Precise = true,
            GridX = 0,
            GridY = 0,
            OffsetXMetres = Math.Min(keepMinX, otherMinX),
            OffsetYMetres = Math.Min(keepMinY, otherMinY)
        });
    }

    static (double X, double Y) SliceOffsetExact(int rotation, bool mirrored, double x0, double x1, double width)
    {
        if (mirrored) (x0, x1) = (width - x1, width - x0);

        return (rotation & 3) switch
        {
            0 => (x0, 0),
            1 => (0, width - x1),
            2 => (width - x1, 0),
            _ => (0, x0)
        };
    }

    static double? ExactFreeWidth(GridPart p, double widthMetres) => p.WidthMetres != null ? widthMetres : null;

    /// <summary>
    /// Two halves merged into their full part on the grid, at the lower corner of the two.
    /// The free width is the sum of both halves' widths when either has one.
    /// </summary>
    static GridPart Merge(GridPart keep, GridPart other, PartDef halfDef, PartDef fullDef)
    {
        bool free = keep.WidthMetres != null || other.WidthMetres != null;

        return new GridPart(keep)
        {
            CatalogId = fullDef.Id,
            GridX = Math.Min(keep.GridX, other.GridX),
            GridY = Math.Min(keep.GridY, other.GridY),
            WidthMetres = !free ? null : PartOrientation.EffectiveMetres(halfDef, keep).Width + PartOrientation.EffectiveMetres(halfDef, other).Width,
            CornerOffsetsMetres = MergedCorners(keep.CornerOffsetsMetres, other.CornerOffsetsMetres),
            Decals = Unclipped(keep.Decals)
        };
    }

    /// <summary>
    /// Keep only the outer corners of a warp; the corners at the split are reset to zero.
    /// <c>null</c> when no warp is left.
    /// </summary>
    static IReadOnlyList<double>? OuterCorners(IReadOnlyList<double>? offsets)
    {
        if (!PartWarp.HasWarp(offsets)) return null;

        var o = offsets!;
        // Offsets are four corner (x, y) pairs. Indices 0-1 and 6-7 are the outer corners, 2-5 the
        // split corners. At least eight values are assumed.
        var outer = new double[]
        {
            o[0], o[1],   // the first outer corner
            0, 0, 0, 0,   // the split corners
            o[6], o[7]    // the second outer corner
        };

        // If only the split corners were warped, nothing is left, and the result is null.
        return PartWarp.HasWarp(outer) ? outer : null;
    }

    /// <summary>
    /// Two halves' warps merged into one: the kept half's outer corners stay in place, the
    /// other half's outer corners become the remaining corners, mirrored in x.
    /// </summary>
    static IReadOnlyList<double>? MergedCorners(IReadOnlyList<double>? keep, IReadOnlyList<double>? other)
    {
        bool hasKeep = PartWarp.HasWarp(keep);
        bool hasOther = PartWarp.HasWarp(other);
        if (!hasKeep && !hasOther) return null;

        var merged = new double[8];

        if (hasKeep) { merged[0] = keep![0]; merged[1] = keep[1]; merged[6] = keep[6]; merged[7] = keep[7]; }
        // The other half's outer corners, 0-1 and 6-7, go to the split slots 2-3 and 4-5, with x
        // negated. This reverses SplitCorners: a B value of -o[2] becomes o[2] again. A half with
        // no warp leaves zeros in its slots.
        if (hasOther) { merged[2] = -other![0]; merged[3] = other[1]; merged[4] = -other[6]; merged[5] = other[7]; }

        return PartWarp.HasWarp(merged) ? merged : null;
    }

    /// <summary>
    /// Split a warp into two halves at <paramref name="splitFraction"/> along its width: the
    /// split corners are interpolated between the outer corners, and the second half is
    /// mirrored in x.
    /// </summary>
    public static (IReadOnlyList<double>? A, IReadOnlyList<double>? B) SplitCorners(
        IReadOnlyList<double>? offsets, double splitFraction)
    {
        if (!PartWarp.HasWarp(offsets)) return (null, null);

        var o = offsets!;
        double t = splitFraction;

        // The split corners lie at fraction t along the top and bottom edges. With t = 0.5, s0 is
        // midway between corners 0 and 1.
        double s0x = o[0] + (o[2] - o[0]) * t, s0y = o[1] + (o[3] - o[1]) * t;
        double s1x = o[6] + (o[4] - o[6]) * t, s1y = o[7] + (o[5] - o[7]) * t;

        double[] lo = [o[0], o[1], s0x, s0y, s1x, s1y, o[6], o[7]];
        // The second half's corners are its own outer corners from o[2..5] plus the two split
        // corners, with every x negated.
        double[] hi = [-o[2], o[3], -s0x, s0y, -s1x, s1y, -o[4], o[5]];

        return (PartWarp.Normalize(lo), PartWarp.Normalize(hi));
    }

    /// <summary>
    /// The decals with <see cref="PartDecal.ClipAtPartRightEdge"/> cleared, so a merged or
    /// grown part shows them whole.
    /// </summary>
    static IReadOnlyList<PartDecal> Unclipped(IReadOnlyList<PartDecal> decals)
    {
        if (decals.Count == 0) return decals;

        var open = new PartDecal[decals.Count];
        for (int i = 0; i < decals.Count; i++)
        {
            var d = decals[i];
            // Decals without the clip flag are reused as the same instances.
            open[i] = d.ClipAtPartRightEdge ? new PartDecal(d) { ClipAtPartRightEdge = false } : d;
        }

        return open;
    }

    /// <summary>
    /// Move decal bindings off merged-away parts: the anchor and every target found in
    /// <paramref name="retarget"/> is replaced by the surviving part, and duplicate targets
    /// are dropped. Decals that did not change are kept as they are.
    /// </summary>
    static IReadOnlyList<Decal.Decal> RetargetDecals(
        IReadOnlyList<Decal.Decal> decals, Dictionary<string, string> retarget)
    {
        var out_ = new List<Decal.Decal>(decals.Count);

        foreach (var d in decals)
        {
            // An anchor that is not in retarget is kept as it is, null included.
            var anchor = d.AnchorPartInstanceId is { } id && retarget.TryGetValue(id, out var to) ? to : d.AnchorPartInstanceId;
            var targets = d.TargetPartInstanceIds;
            var changed = anchor != d.AnchorPartInstanceId;

            if (targets != null)
            {
                var list = new List<string>(targets.Count);

                foreach (var t in targets)
                {
                    var to_ = retarget.TryGetValue(t, out var t2) ? t2 : t;

                    if (to_ != t) changed = true;
                    // When two targets map to the same survivor, for example a pair that were both
                    // targets, only one is kept, and the decal counts as changed.
                    if (!list.Contains(to_)) list.Add(to_);
                    else changed = true;
                }

                targets = list;
            }

            // Unchanged decals are kept as the same instances.
            out_.Add(changed ? d.WithAttachment(targets, anchor) : d);
        }

        return out_;
    }
}
